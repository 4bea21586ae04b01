/*
 * Shows the segments of one workout as a list. OnCreate reads the practice and workout indices
 * from the intent extras, looks them up in the model's history, and hands the workout's segments
 * to an IntervalListAdapter. Both ways of navigating up simply close the screen.
 */
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;

namespace WelvoTor.CrewNerd
{
    /// <summary>
    /// The intervals of one workout of a practice, one row per segment. Like the practice screen,
    /// it is given indices and looks the workout up in the history.
    /// </summary>
    [Activity(Label = "Workout intervals",
              Icon = "@drawable/crewnerdicon",
              ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation,
              Exported = false)]
    public class IntervalsActivity : AppCompatActivity
    {
        private readonly string TAG = typeof(IntervalsActivity).Name;

        protected override void OnCreate(Bundle bundle)
        {
            Log.Info(TAG, "IntervalsActivity: OnCreate");
            base.OnCreate(bundle);

            // The status-bar setting is read only here, so a change takes effect the next time
            // this screen opens.
            if (Model.Instance.Settings.HideStatus)
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // The lookup depends on the caller setting both extras, because the default of -1 is
            // no valid position.
            Practice practice = Model.Instance.History.Practices[Intent.GetIntExtra("PracticeIndex", -1)];
            Workout workout = practice.Workouts[Intent.GetIntExtra("WorkoutIndex", -1)];

            SetContentView(Resource.Layout.IntervalsActivity);
            FindViewById<ListView>(Resource.Id.listIntervals).Adapter = new IntervalListAdapter(this, workout.Segments.ToArray());
        }

        /// <summary>
        /// The action-bar up arrow returns to whatever started this screen, without building a
        /// parent activity.
        /// </summary>
        public override bool OnSupportNavigateUp()
        {
            Finish();
            return true;
        }

        /// <summary>
        /// Platform up navigation closes the screen in the same way as the arrow.
        /// </summary>
        public override bool OnNavigateUp()
        {
            Finish();
            return true;
        }
    }
}
