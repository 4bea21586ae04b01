/*
 * Shows one recorded practice, picked by the "PracticeIndex" intent extra, as a list of its
 * workouts between an editable header and footer. The header holds the date, the start and end
 * times, the total distance and the boat name, and the footer holds the notes and the athlete
 * names. Each edit box writes straight back into the shared practice object on every change. The
 * options menu offers map, export and delete, and tapping a workout row opens its intervals
 * screen. activeDialog holds whichever alert is currently open so OnPause can dismiss it, and
 * OnPostResume may ask for a store review.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using AndroidX.AppCompat.App;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace WelvoTor.CrewNerd
{
    [Activity(Label = "Practice data",
                Icon="@drawable/crewnerdicon",
                ConfigurationChanges = ConfigChanges.ScreenSize|ConfigChanges.Orientation, Exported = false)]
    public class PracticeActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        /// <summary>
        /// Menu item IDs that OnCreateOptionsMenu registers and OnOptionsItemSelected switches on,
        /// so the two methods must stay in step.
        /// </summary>
        private const int MapCommand = 100;
        private const int ExportCommand = 101;
        private const int DeletePracticeCommand = 102;
        readonly string TAG = typeof(PracticeActivity).Name;
        /// <summary>
        /// The practice shown on screen. OnCreate reads it from the history list once and then
        /// keeps it for the life of the activity.
        /// </summary>
        Practice practice;
        /// <summary>
        /// Position of the practice in Model.Instance.History.Practices. Other screens get this
        /// index, not the practice itself, and look it up again.
        /// </summary>
        int practiceIndex;
        /// <summary>
        /// The one dialog currently shown, or null. Every path that closes a dialog resets it so
        /// OnPause never dismisses a stale one.
        /// </summary>
        AlertDialog activeDialog = null;

        protected override void OnCreate(Bundle bundle)
        {
            Log.Info(TAG, "PracticeActivity: OnCreate");
            base.OnCreate(bundle);

            if (Model.Instance.Settings.HideStatus)
                this.Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);

            // A missing extra gives -1, and nothing here checks the index before the lookup, so
            // the caller must pass a valid position.
            practiceIndex = Intent.GetIntExtra("PracticeIndex", -1);
            practice = Model.Instance.History.Practices[practiceIndex];

            this.SetContentView(Resource.Layout.PracticeActivity);

            SupportActionBar.NavigationMode = AndroidX.AppCompat.App.ActionBar.NavigationModeStandard;
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
         
            View header = LayoutInflater.Inflate(Resource.Layout.PracticeEditBlock, null);
            // Hides the header and all its children from accessibility services. The footer below
            // is treated the same way.
            header.ImportantForAccessibility = ImportantForAccessibility.NoHideDescendants;
            header.SetAccessibilityDelegate(new View.AccessibilityDelegate());

            View footer = LayoutInflater.Inflate(Resource.Layout.PracticeNotesBlock, null);
            footer.ImportantForAccessibility = ImportantForAccessibility.NoHideDescendants;
            footer.SetAccessibilityDelegate(new View.AccessibilityDelegate());

            // Start and end times are shown in local time, for example a long date with short
            // start and end times.
            header.FindViewById<TextView>(Resource.Id.Date).Text = practice.PracticeStartTime.LocalDateTime.ToLongDateString();
            header.FindViewById<TextView>(Resource.Id.StartTime).Text = practice.PracticeStartTime.LocalDateTime.ToShortTimeString();
            header.FindViewById<TextView>(Resource.Id.EndTime).Text = practice.PracticeEndTime.LocalDateTime.ToShortTimeString();

            header.FindViewById<TextView>(Resource.Id.OverallDistance).Text = Converters.DistanceToString.Convert(practice.TotalDistance);
            header.FindViewById<TextView>(Resource.Id.OverallDistanceUnits).Text = Settings.DistanceUnits;

            var tbBoat = header.FindViewById<EditText>(Resource.Id.BoatName);
            tbBoat.Text = practice.BoatName;
            // Each keystroke updates the practice in memory. Nothing in this class saves it, so
            // the update lasts only as long as the shared object does.
            tbBoat.TextChanged += (s, e) => practice.BoatName = tbBoat.Text;

            var tbNotes = footer.FindViewById<EditText>(Resource.Id.Notes);
            tbNotes.Text = practice.Description;
            tbNotes.TextChanged += (s, e) => practice.Description = tbNotes.Text;

            var tbAthletes = footer.FindViewById<EditText>(Resource.Id.Athletes);
            tbAthletes.Text = practice.AthleteNames;
            tbAthletes.TextChanged += (s, e) => practice.AthleteNames = tbAthletes.Text;


            TextView labelDateTime = header.FindViewById<TextView>(Resource.Id.LabelDateTime);
            TextView labelNotes = header.FindViewById<TextView>(Resource.Id.LabelNotes);
            LinearLayout dateTimeLine = header.FindViewById<LinearLayout>(Resource.Id.DateTimeLine);

            TextView labelAthletes = footer.FindViewById<TextView>(Resource.Id.LabelAthletes);
            TextView labelDescription = footer.FindViewById<TextView>(Resource.Id.LabelDescription);
            LinearLayout notesLine = footer.FindViewById<LinearLayout>(Resource.Id.NotesLine);

            // The same colour marks both the header labels and the divider lines of the header and
            // the footer.
            Color headerColor = Android.Graphics.Color.Goldenrod;
            labelDateTime.SetTextColor(headerColor);
            labelNotes.SetTextColor(headerColor);
            labelAthletes.SetTextColor(headerColor);            
            labelDescription.SetTextColor(headerColor);
            dateTimeLine.SetBackgroundColor(headerColor);
            notesLine.SetBackgroundColor(headerColor);
            ListView listView = FindViewById<ListView>(Resource.Id.ListView);
            // The header and footer are added before the adapter is set, which older Android
            // versions require. Because of the header, list positions are shifted by one relative
            // to practice.Workouts.
            listView.AddHeaderView(header);
            listView.AddFooterView(footer);
            listView.Adapter = new WorkoutsListAdapter(this, practice.Workouts);
            listView.RequestFocus();
            listView.ItemClick += ListItemClick;         
        }

        // This method is overridden so the call through to Essentials can be added, since
        // it's Java.
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Passes the permission result to Xamarin.Essentials before the base handling, so
            // Essentials permission requests can complete.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnPause()
        {
            base.OnPause();

            // dismiss the dialog when Activity loses focus
            if (activeDialog != null && activeDialog.IsShowing)
            {
                activeDialog.Dismiss();
                activeDialog = null;
            }
        }

        protected override void OnPostResume()
        {
            base.OnPostResume();

            // A review prompt is forced in debug mode. Otherwise it needs more than 8 saved
            // practices, plus either no earlier prompt (LastReviewTime 0) or more than 31 days
            // since the last one. Example: with 9 practices and a last prompt 40 days ago, 40 days
            // of ticks exceeds 31 days of ticks, so the prompt is shown.
            bool promptReview = false;
            if (Model.Instance.Settings.DebugInAppReview)
            {
                promptReview = true;
            }
            else if (Model.Instance.History.Practices.Count > 8)  
            {
                if (Model.Instance.Settings.LastReviewTime == 0)
                {
                    promptReview = true;
                }
                // Only prompt once per month
                else if (DateTime.Now.Ticks - Model.Instance.Settings.LastReviewTime > TimeSpan.FromDays(31).Ticks)
                {
                    promptReview = true;
                }
            }

            if (promptReview)
            {
                // The time is stored before the request. This starts the 31-day wait whether or
                // not the store actually shows its review dialog.
                Model.Instance.Settings.LastReviewTime = DateTime.Now.Ticks;
                Model.Instance.MixpanelAPI?.Track("RequestReview");
                Plugin.StoreReview.CrossStoreReview.Current.RequestReview(false);
            }
        }

        /// <summary>
        /// Both up-navigation paths record the same event and simply close the screen.
        /// </summary>
        public override bool OnSupportNavigateUp()
        {
            Model.Instance.MixpanelAPI?.Track("ViewPracticeDone");
            Finish();
            return true;
        }
        public override bool OnNavigateUp()
        {
            Model.Instance.MixpanelAPI?.Track("ViewPracticeDone");
            Finish();
            return true;
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // Order values 1 to 3 set the display order. IfRoom places each item in the action bar
            // when it fits and in the overflow menu otherwise.
            menu.Add(0, MapCommand, 1, "Map").SetIcon(Android.Resource.Drawable.IcMenuMapmode).SetShowAsAction(ShowAsAction.IfRoom);            
            menu.Add(0, ExportCommand, 2, "Export").SetIcon(Android.Resource.Drawable.IcMenuSave).SetShowAsAction(ShowAsAction.IfRoom);
            menu.Add(0, DeletePracticeCommand, 3, "Delete").SetIcon(Android.Resource.Drawable.IcMenuDelete).SetShowAsAction(ShowAsAction.IfRoom);
            return true;
        }
           
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Unknown IDs, such as the home/up item, go to the base class. Handled items return
            // true to mark the selection as consumed.
            switch (item.ItemId)
            {
                case MapCommand:
                    MapPractice();
                    break;
                case DeletePracticeCommand:
                    DeletePractice();
                    break;
                case ExportCommand:
                    // The export screen also gets only the index and looks the practice up itself.
                    Intent intent = new Intent(this, typeof(SelectExportTypeActivity));
                    intent.PutExtra("PracticeIndex", practiceIndex);
                    StartActivity(intent);
                    break;
                default:
                    return base.OnOptionsItemSelected(item);             
            }   
            return true;
        }

        void MapPractice()
        {
            Model.Instance.MixpanelAPI?.Track("ShowMap");

            if (practice.TotalDistance > 0)   // 0 means no GPS data available, can't map
            {
                Intent intent = new Intent(this, typeof(MapActivity));
                intent.PutExtra("PracticeIndex", practiceIndex);   // cannot pass whole practice due to max xfer of 1M
                StartActivity(intent);
            }
            else
            {
                // The alert is not a blocking call, so the code continues past Show while the
                // dialog stays open.
                var alert = new AlertDialog.Builder(this).SetTitle("Map view unavailable")
                                                         .SetMessage("No location data is available for this practice.")
                                                         .SetIcon(Resource.Drawable.ic_dialog_alert)
                                                         .SetPositiveButton("OK", (s, e) =>
                                                         {
                                                             activeDialog = null;
                                                         })
                                                         .SetCancelable(true)
                                                         .Create();

                // Cancel, dismiss and the OK button all clear activeDialog, so the field never
                // points at a closed dialog.
                alert.CancelEvent += (s, e) => activeDialog = null;
                alert.DismissEvent += (s, e) => activeDialog = null;

                // The window feature is requested before Show because window features must be set
                // before the dialog content is created.
                alert.RequestWindowFeature(65);
                alert.Show();
                activeDialog = alert;
            }
        }

        void DeletePractice()
        {
            // Nothing is deleted until the user taps Yes. No and cancel only clear activeDialog.
            var alert = new AlertDialog.Builder(this).SetTitle("Delete practice?")
                                                     .SetMessage("Are you sure you want to delete all of the recorded data for this practice?")
                                                     .SetIcon(Resource.Drawable.ic_dialog_alert)
                                                     .SetPositiveButton("Yes", (s, e) =>
                                                     {
                                                         activeDialog = null;
                                                         // Removes the practice only when the index is still
                                                         // inside the list. Finish runs in either case, so
                                                         // the screen always closes after Yes.
                                                         if (Model.Instance.History.Practices.Count > practiceIndex)
                                                         {
                                                             // The event records the practice start time before
                                                             // the practice leaves the history list.
                                                             Model.Instance.MixpanelAPI?.TrackMap("DeletePractice", new Dictionary<string, Java.Lang.Object>
                                                             {
                                                                 { "StartTime", practice.PracticeStartTime.ToString() },
                                                             });

                                                             // Removal shifts every later practice down by one,
                                                             // so indexes held by other screens can then point at
                                                             // a different practice.
                                                             Model.Instance.History.Practices.RemoveAt(practiceIndex);
                                                             View header = LayoutInflater.Inflate(Resource.Layout.PracticeEditBlock, null);
                                                             View footer = LayoutInflater.Inflate(Resource.Layout.PracticeNotesBlock, null);

                                                             ListView listView = FindViewById<ListView>(Resource.Id.ListView);
                                                             listView.AddHeaderView(header);                                      
                                                             listView.AddFooterView(footer);                                          
                                                             listView.Adapter = new WorkoutsListAdapter(this, practice.Workouts);
                                                         }
                                                         Finish();
                                                     }
                                                     )
                                                     .SetNegativeButton("No", (s, e) => { activeDialog = null; })
                                                     .SetCancelable(true)
                                                     .Create();
            alert.CancelEvent += (s, e) => activeDialog = null;
            alert.Show();
            activeDialog = alert;
        }

        /// <summary>
        /// Opens the intervals screen for the tapped workout. Position counts the header row, so
        /// position 1 is workout 0; the header and footer rows open nothing.
        /// </summary>
        void ListItemClick(object sender, Android.Widget.AdapterView.ItemClickEventArgs e)
        {
            // Ignore taps on the header and footer rows and on corrupted workouts
            if (e.Position >= 1 && e.Position <= practice.Workouts.Count && !practice.Workouts[e.Position - 1].IsCorrupted)
            {
                // For example, a tap at position 3 selects practice.Workouts[2].
                var workout = practice.Workouts[e.Position - 1];

                // The event records how many segments the workout has and which provider type
                // built it.
                var eventProperties = new Dictionary<string, Java.Lang.Object>();
                eventProperties.Add("NumSegments", workout.Segments.Count);
                eventProperties.Add("Provider", workout.Provider.ToString());
                Model.Instance.MixpanelAPI?.TrackMap("ViewWorkout", eventProperties);

                Intent intent = new Intent(this, typeof(IntervalsActivity));
                intent.PutExtra("PracticeIndex", practiceIndex);   
                // Passes indexes rather than the workout object, in the same way the map and
                // export screens receive the practice.
                intent.PutExtra("WorkoutIndex", e.Position-1);
                StartActivity(intent);
            }
        }
    }
}
