/*
 * Builds or edits a custom interval workout as a list of intervals shown in a ListView. Intervals
 * are added one at a time through EditIntervalActivity, and a long-press context menu moves or
 * deletes them. When launched with a WorkoutIndex extra, OnCreate loads that workout's name and
 * intervals from the shared workout library into the local list. OnActivityResult passes only Ok
 * results to ProcessResult, which rebuilds an interval from the returned extras. SaveWorkout
 * writes a new CustomProvider into the library, persists it and reports an analytics event, while
 * up navigation finishes with Canceled and leaves the library alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using Java.Lang;
using WelvoTor.CrewNerd.Common;
using ZXing;
using ZXing.Common;
using Result = Android.App.Result;
using Xam.Plugin.Mixpanel.Android;
using MPMetrics = Xam.Plugin.Mixpanel.Android.MPMetrics;

namespace WelvoTor.CrewNerd
{
    [Activity(Label = "Edit custom interval", Icon = "@drawable/crewnerdicon", Exported = false)]
    public class EditCustomWorkoutActivity : AppCompatActivity
    {
        private readonly string TAG = typeof(EditCustomWorkoutActivity).Name;

        /// <summary>
        /// Request code passed to StartActivityForResult by every add-interval button;
        /// ProcessResult throws for any other code.
        /// </summary>
        const int IntervalRequest = 3;

        EditText tbName;
        Button btnSave;
        Button btnCopy;
        /// <summary>
        /// Working copy of the workout's intervals; it backs the list adapter and is copied into a
        /// fresh CustomProvider only on save.
        /// </summary>
        List<IntervalProvider> intervals;
        ListView listIntervals;
        ArrayAdapter<IntervalProvider> listAdapter;
        /// <summary>
        /// Position of the last long-pressed row, set by the ItemLongClick handler before the
        /// context menu opens and read by both context-menu callbacks.
        /// </summary>
        int selectedInterval;
        /// <summary>
        /// Library index of the workout being edited, or -1 when creating a new one; SaveWorkout
        /// uses its sign to choose between insert and replace.
        /// </summary>
        int editWorkoutAtIndex = -1;

        /// <summary>
        /// Up navigation discards edits: the result is Canceled and nothing is written to the
        /// library.
        /// </summary>
        public override bool OnSupportNavigateUp()
        {
            SetResult(Result.Canceled);       // cancel
            Finish();
            return true;
        }

        public override bool OnNavigateUp()
        {
            SetResult(Result.Canceled);       // cancel
            Finish();
            return true;
        }

        /// <summary>
        /// Move up is offered only when the row is not first and Move down only when it is not
        /// last, so the handlers never shift an interval out of range; item ids 0, 1 and 2 are
        /// matched in OnContextItemSelected.
        /// </summary>
        public override void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
        {
            if (selectedInterval > 0)
                menu.Add(0, 0, 0, "Move up");
            if (selectedInterval < listIntervals.Count - 1)
                menu.Add(0, 1, 0, "Move down");
            menu.Add(0, 2, 0, "Delete");
        }

        public override bool OnContextItemSelected(IMenuItem item)
        {
            // The interval is captured before removal so it can be reinserted; e.g. moving index 2
            // up removes it and inserts it at 1, swapping it with the row above.
            IntervalProvider interval = intervals[selectedInterval];

            switch (item.ItemId)
            {
                case 0: // up
                    intervals.RemoveAt(selectedInterval);
                    intervals.Insert(selectedInterval - 1, interval);
                    break;
                case 1: // down
                    intervals.RemoveAt(selectedInterval);
                    intervals.Insert(selectedInterval + 1, interval);
                    break;
                case 2: // delete
                    intervals.RemoveAt(selectedInterval);
                    break;
            }

            // Deleting the last interval disables Save and Copy, since both need at least one
            // interval.
            btnSave.Enabled = intervals.Count > 0;
            btnCopy.Enabled = intervals.Count > 0;
            // A new adapter over the same list is set after each change so the ListView redraws
            // the new order.
            listAdapter = new ArrayAdapter<IntervalProvider>(this, Resource.Layout.rounded_listview_item, Resource.Id.text1, intervals);
            listIntervals.Adapter = listAdapter;

            return base.OnContextItemSelected(item);
        }

        protected override void OnCreate(Bundle bundle)
        {
            Android.Util.Log.Info(TAG, "EditCustomWorkoutActivity: OnCreate");
            base.OnCreate(bundle);

            if (Model.Instance.Settings.HideStatus)
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // Set our view from the "interval custom" layout resource
            SetContentView(Resource.Layout.interval_edit_custom);

            tbName = FindViewById<EditText>(Resource.Id.tbName);
            btnSave = FindViewById<Button>(Resource.Id.btnSave);
            btnCopy = FindViewById<Button>(Resource.Id.btnCopy);
            Button btnAddDistanceInterval = FindViewById<Button>(Resource.Id.btnAddDistanceInterval);
            Button btnAddTimeInterval = FindViewById<Button>(Resource.Id.btnAddTimeInterval);
            Button btnAddStrokesInterval = FindViewById<Button>(Resource.Id.btnAddStrokesInterval);

            listIntervals = FindViewById<ListView>(Resource.Id.listIntervals);
            listIntervals.SetFooterDividersEnabled(false);
            RegisterForContextMenu(listIntervals);

            intervals = new List<IntervalProvider>();

            // If we are editing an existing workout, load it
            if (Intent.Extras != null)
                editWorkoutAtIndex = Intent.Extras.GetInt("WorkoutIndex", -1);

            // Only an index above zero loads an existing workout; a missing extra leaves -1 and
            // starts from an empty list.
            if(editWorkoutAtIndex > 0)
            {
                // The library entry is cast to CustomProvider, so the index must name a custom
                // interval workout. Its intervals are copied into the local list so reorders and
                // deletes change the local list, not the stored workout's list.
                CustomProvider workout = (CustomProvider)(Model.Instance.WorkoutLibrary.WorkoutList[editWorkoutAtIndex]);
                tbName.Text = workout.Name;
                foreach (IntervalProvider interval in workout.Intervals)
                    intervals.Add(interval);
            }

            listAdapter = new ArrayAdapter<IntervalProvider>(this, Resource.Layout.rounded_listview_item, Resource.Id.text1, intervals);
            listIntervals.Adapter = listAdapter;
            // Records the pressed row; e.Handled stays false so the long press still opens the
            // context menu registered above.
            listIntervals.ItemLongClick += (s, e) =>
            {
                selectedInterval = e.Position;
                e.Handled = false;
            };

            // Button Click Handlers
            btnSave.Click += delegate { SaveWorkout(); };
            btnAddDistanceInterval.Click += delegate
            {
                // The DurationType extra tells EditIntervalActivity which pickers to show, and the
                // same type comes back in the result.
                Intent i = (new Intent(this, typeof(EditIntervalActivity))).PutExtra("DurationType", (int)DurationType.Distance);
                StartActivityForResult(i, IntervalRequest);
            };
            btnAddTimeInterval.Click += delegate
            {
                Intent i = (new Intent(this, typeof(EditIntervalActivity))).PutExtra("DurationType", (int)DurationType.Time);
                StartActivityForResult(i, IntervalRequest);
            };
            btnAddStrokesInterval.Click += delegate
            {
                Intent i = (new Intent(this, typeof(EditIntervalActivity))).PutExtra("DurationType", (int)DurationType.Strokes);
                StartActivityForResult(i, IntervalRequest);
            };

            btnCopy.Click += delegate
            {
                // Copy appends a new IntervalProvider with the last interval's type, work duration
                // and rest time; it needs a non-empty list, which the enable checks keep true
                // while Copy is enabled.
                IntervalProvider copyInterval = intervals[intervals.Count - 1];
                IntervalProvider newInterval = new IntervalProvider(copyInterval.WorkType, copyInterval.WorkDuration, copyInterval.RestTime);
                intervals.Add(newInterval);
                listAdapter = new ArrayAdapter<IntervalProvider>(this, Resource.Layout.rounded_listview_item, Resource.Id.text1, intervals);
                listIntervals.Adapter = listAdapter;
            };

            // Disable the Save button, there are no intervals yet
            btnSave.Enabled = listIntervals.Count > 0;
            btnCopy.Enabled = listIntervals.Count > 0;

            listIntervals.RequestFocus();
        }

        /// <summary>
        /// Canceled results, such as up navigation in EditIntervalActivity, are ignored so the list
        /// stays unchanged.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            Android.Util.Log.Info(TAG, "EditCustomWorkoutActivity: OnActivityResult");
            if (resultCode == Result.Ok)
                ProcessResult(requestCode, data);
        }

        /// <summary>
        /// Forwards permission results to Xamarin.Essentials before the base handler.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnumAttribute] Android.Content.PM.Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Reads the DurationType, Duration and Rest extras posted by
        /// EditIntervalActivity.PostResult and appends one interval; e.g. Time, 150 and 60 become a
        /// 2:30 work time with 1:00 rest.
        /// </summary>
        private void ProcessResult(int requestCode, Intent data)
        {
            IntervalProvider interval;

            if (requestCode == IntervalRequest)
            {
                DurationType ivType = (DurationType)data.Extras.GetInt("DurationType");
                int duration = data.Extras.GetInt("Duration");
                int rest = data.Extras.GetInt("Rest");
                interval = new IntervalProvider(ivType, duration, rest);
            }else
                throw new InvalidOperationException("Unknown request code");

            if(interval != null)
            {
                intervals.Add(interval);

                listAdapter = new ArrayAdapter<IntervalProvider>(this, Resource.Layout.rounded_listview_item, Resource.Id.text1, intervals);
                listIntervals.Adapter = listAdapter;
            }
            btnSave.Enabled = intervals.Count > 0;
            btnCopy.Enabled = intervals.Count > 0;
        }

        /// <summary>
        /// With at least one interval, builds a new CustomProvider from the name box and the local
        /// list and stores it; the activity then finishes with Ok in every case.
        /// </summary>
        private void SaveWorkout()
        {
            if (intervals.Count > 0)
            {
                CustomProvider newWorkout = new CustomProvider() { Name = tbName.Text };
                foreach (IntervalProvider interval in intervals)
                    newWorkout.Intervals.Add(interval);

                // New workouts go in at index 1, ahead of earlier custom workouts; edits replace
                // the entry at its own index so the library order is kept.
                if(editWorkoutAtIndex < 0)
                    Model.Instance.WorkoutLibrary.WorkoutList.Insert(1, newWorkout);    // the [0] slot is reserved for the single workout
                else
                {
                    Model.Instance.WorkoutLibrary.WorkoutList.RemoveAt(editWorkoutAtIndex);
                    Model.Instance.WorkoutLibrary.WorkoutList.Insert(editWorkoutAtIndex, newWorkout);
                }
                // Persists the library after the list has changed.
                Model.Instance.SaveWorkoutLibrary();

                // Analytics are sent only when a Mixpanel client exists; the event carries the
                // workout type, name and interval count.
                MPMetrics.MixpanelAPI mixpanel = Model.Instance.MixpanelAPI;
                if(mixpanel != null)
                {
                    string mpMessage = $"CreateWorkout";
                    Dictionary<string, Java.Lang.Object> properties = new Dictionary<string, Java.Lang.Object>();
                    properties.Add("WorkoutType", "Custom Interval");
                    properties.Add("WorkoutName", newWorkout.Name);
                    properties.Add("NumIntervals", newWorkout.Intervals.Count);

                    mixpanel.TrackMap(mpMessage, properties);
                }
            }

            SetResult(Result.Ok);
            Finish();
        }
    }
}
