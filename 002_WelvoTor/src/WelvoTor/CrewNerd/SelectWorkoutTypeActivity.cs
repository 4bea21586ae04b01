/*
 * Lets the user choose a kind of workout and opens the matching editor screen for a result, tagged
 * with a request code. The three interval buttons share one request code and one editor, and tell
 * the editor what to measure through a DurationType extra. When an editor returns OK,
 * OnActivityResult passes the result on to this screen's caller. ProcessResult then builds a
 * segment provider from the returned extras, inserts it into the workout library at position 1 and
 * saves the library before this screen closes. The public key constants are the extras that the
 * editors and this class exchange.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using AndroidX.AppCompat.App;
using Android.Widget;
using Android.Locations;

using WelvoTor.CrewNerd.Common;

namespace WelvoTor.CrewNerd
{
    [Activity(Label = "Select workout type",
         Icon ="@drawable/crewnerdicon",
                Exported = false)]
    public class SelectWorkoutTypeActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        readonly string TAG = typeof(SelectWorkoutTypeActivity).Name;

        /// <summary>
        /// Request codes passed to StartActivityForResult and matched again in ProcessResult. Each
        /// workout kind needs a distinct value, because ProcessResult's switch relies on it.
        /// </summary>
        public const int CREATE_SINGLE_DISTANCE_WORKOUT = 1;
        public const int CREATE_SINGLE_TIME_WORKOUT = 2;
        public const int CREATE_INTERVAL_WORKOUT = 3;
        public const int CREATE_CUSTOM_WORKOUT = 4;
                
        public const string IntervalResultIntentAction = "IntervalResult";
        /// <summary>
        /// Extra keys read from each editor's result. DurationTypeKey is also sent to
        /// EditIntervalActivity to choose distance, time or stroke intervals.
        /// </summary>
        public const string DurationTypeKey = "DurationType";
        public const string DurationKey = "Duration";
        public const string RestKey = "Rest";

        public override bool OnSupportNavigateUp()
        {
            Finish();
            return true;
        }
        public override bool OnNavigateUp()
        {
            Finish();
            return true;
        }
            
        protected override void OnCreate(Bundle bundle)
        {
            Log.Info(TAG, "SelectWorkoutTypeActivityActivity: OnCreate");
            base.OnCreate(bundle);

            if (Model.Instance.Settings.HideStatus)
                this.Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);

            this.SetContentView(Resource.Layout.SelectWorkoutTypeActivity);

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);    

            Button singleDistanceButton= FindViewById<Button>(Resource.Id.singleDistanceButton);
            Button singleTimeButton = FindViewById<Button>(Resource.Id.singleTimeButton);
            Button createDistanceIntervalButton = FindViewById<Button>(Resource.Id.createDistanceIntervalButton);
            Button createTimeIntervalButton = FindViewById<Button>(Resource.Id.createTimeIntervalButton);
            Button createStrokeIntervalButton = FindViewById<Button>(Resource.Id.createStrokeIntervalButton);
            Button createCustomWorkoutButton = FindViewById<Button>(Resource.Id.createCustomWorkoutButton);

            singleDistanceButton.Click += (object sender, EventArgs args) =>
            {
                Intent intent = new Intent(this, typeof(EditSingleDistanceIntervalActivity));
                this.StartActivityForResult(intent, CREATE_SINGLE_DISTANCE_WORKOUT);
            };

            singleTimeButton.Click += (object sender, EventArgs args) =>
            {
                Intent intent = new Intent(this, typeof(EditSingleTimeIntervalActivity));
                this.StartActivityForResult(intent, CREATE_SINGLE_TIME_WORKOUT);
            };

            createDistanceIntervalButton.Click += (object sender, EventArgs args) =>
            {
                Intent intent = new Intent(this, typeof(EditIntervalActivity));
                // The enum is sent as an int, and ProcessResult casts it back to DurationType from
                // the result.
                intent.PutExtra(DurationTypeKey,(int)DurationType.Distance);
                this.StartActivityForResult(intent, CREATE_INTERVAL_WORKOUT);
            };

            createTimeIntervalButton.Click += (object sender, EventArgs args) =>
            {
                Intent intent = new Intent(this, typeof(EditIntervalActivity));
                intent.PutExtra(DurationTypeKey, (int)DurationType.Time);
                this.StartActivityForResult(intent, CREATE_INTERVAL_WORKOUT);
            };

            createStrokeIntervalButton.Click += (object sender, EventArgs args) =>
            {
                Intent intent = new Intent(this, typeof(EditIntervalActivity));
                intent.PutExtra(DurationTypeKey, (int)DurationType.Strokes);
                this.StartActivityForResult(intent, CREATE_INTERVAL_WORKOUT);
            };

            createCustomWorkoutButton.Click += (object sender, EventArgs args) =>
            {
                Intent intent = new Intent(this, typeof(EditCustomWorkoutActivity));
                this.StartActivityForResult(intent, CREATE_CUSTOM_WORKOUT);
            };
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            Log.Info(TAG, "SelectWorkoutTypeActivityActivity: OnActivityResult");
    
            // The editor's result code is copied to this screen's own result even when it is not
            // OK, so the caller sees a cancel. In that case this screen stays open so the user can
            // choose again.
            base.SetResult(resultCode);
            if (resultCode == Result.Ok)
            {
                // The new workout is stored before Finish, so the caller sees the updated library
                // when it resumes.
                ProcessResult(requestCode, data);
                Finish();
            }
        }

        // This method is overridden so the call through to Essentials can be added, since
        // it's Java.
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        void ProcessResult(int requestCode, Intent data)
        {
            ISegmentProvider newSegmentProvider = null;
            switch(requestCode)
            {
                case CREATE_SINGLE_DISTANCE_WORKOUT:
                case CREATE_SINGLE_TIME_WORKOUT:
                    // Single distance and single time build the same provider. The duration type
                    // comes from the returned extras, not from the request code, and only the
                    // analytics label uses the request code.
                    newSegmentProvider = new SingleProvider((DurationType)data.Extras.GetInt(DurationTypeKey),
                                                            data.Extras.GetInt(DurationKey));

                    Model.Instance.MixpanelAPI?.TrackMap("CreateWorkout",
                        new Dictionary<string, Java.Lang.Object>
                        {
                            { "WorkoutType", requestCode == CREATE_SINGLE_TIME_WORKOUT ? "Single time" : "Single Distance" }
                        });
                    break;

                case CREATE_INTERVAL_WORKOUT:
                    // The editor returns the duration type it was given. It picks the analytics
                    // label, and any value other than the three known types is labelled unknown.
                    DurationType intervalDurationType = (DurationType)data.Extras.GetInt(DurationTypeKey);
                    newSegmentProvider = new IntervalProvider(intervalDurationType,
                                                              data.Extras.GetInt(DurationKey),
                                                              data.Extras.GetInt(RestKey));
                    Model.Instance.MixpanelAPI?.TrackMap("CreateWorkout",
                        new Dictionary<string, Java.Lang.Object>
                        {
                            { "WorkoutType", intervalDurationType == DurationType.Distance? "Interval distance" : 
                                   intervalDurationType == DurationType.Time ? "Interval time" : 
                                   intervalDurationType == DurationType.Strokes? "Interval strokes": "Interval (unknown)" }
                        });
                    break;
                case CREATE_CUSTOM_WORKOUT:
                    // No provider is built for a custom workout here, so the null check below
                    // skips the insert and save.
                    break;

                default:
                    // Any request code outside the four constants is an error rather than being
                    // ignored.
                    throw new InvalidOperationException("Unknown request code");
            }

            if(newSegmentProvider != null)
            {
                // Inserting at index 1 leaves the entry at index 0 first and puts the new workout
                // directly after it. This assumes the library already holds at least one entry.
                Model.Instance.WorkoutLibrary.WorkoutList.Insert(1, newSegmentProvider);
                Model.Instance.SaveWorkoutLibrary();
            }
        }
    }
}
