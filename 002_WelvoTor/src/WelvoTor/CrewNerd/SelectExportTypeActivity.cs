using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using Xamarin.Essentials;

namespace WelvoTor.CrewNerd
{
    /// <summary>
    /// Rotation and screen size changes don't recreate the activity, so OnCreate isn't rerun and
    /// practiceIndex and the button wiring are kept.
    /// </summary>
    [Activity(Label = "Select export type", Icon = "@drawable/crewnerdicon", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, Exported = false)]
    public class SelectExportTypeActivity : AppCompatActivity
    {

        readonly string TAG = typeof(SelectExportTypeActivity).Name;
        private int practiceIndex;

        /// <summary>
        /// Up navigation simply closes this menu and returns to the existing previous screen.
        /// </summary>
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
            // For some reason without this bit of logging the transparent splash screen
            // is not  disabled after a fresh install of the app from the app store.
            //
            // To reproduce, I used Android Studio to manually remove all versions of the
            // app from my phone and then downloaded and installed the latest version from
            // the app store. With the logging here, everything is fine. Without the logging,
            // the transparent blue splash screen stays around and the user interface is locked
            // up. After a fresh re-install, everything is fine with this logging statement
            // present.
            Log.Info(TAG, "SelectExportTypeActivityActivity: OnCreate");

            base.OnCreate(bundle);

            if (Model.Instance.Settings.HideStatus)
            {
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            }

            // -1 when the caller gave no index. It is passed on to the workout chooser unchanged.
            practiceIndex = Intent.GetIntExtra("PracticeIndex", -1);

            SetContentView(Resource.Layout.export_menu);

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            var uploadHeading = FindViewById<TextView>(Resource.Id.titleTextView);
            var exportToFileHeading = FindViewById<TextView>(Resource.Id.toTitleTextView);
            var color = Android.Graphics.Color.Goldenrod;
            uploadHeading.SetTextColor(color);
            exportToFileHeading.SetTextColor(color);

            // upload buttons
            var concept2Button = FindViewById<Button>(Resource.Id.concept2Button);
            var sportlyzerButton = FindViewById<Button>(Resource.Id.sportlyzerButton);
            var trainingPeaksButton = FindViewById<Button>(Resource.Id.trainingPeaksButton);
            var stravaButton = FindViewById<Button>(Resource.Id.stravaButton);

            // file format buttons
            var tcxButton = FindViewById<Button>(Resource.Id.toTcxButton);
            var kmlButton = FindViewById<Button>(Resource.Id.toKmlButton);
            var gpxButton = FindViewById<Button>(Resource.Id.toGpxButton);
            var csvButton = FindViewById<Button>(Resource.Id.toCsvButton);
            var allFilesButton = FindViewById<Button>(Resource.Id.toAllFilesButton);

            // disable upload buttons based on setting and linking
            sportlyzerButton.Enabled = !string.IsNullOrEmpty(Model.Instance.Settings.SportlyzerUserName) && !string.IsNullOrEmpty(Model.Instance.Settings.SportlyzerPassword);
            trainingPeaksButton.Enabled = TrainingPeaksAuth.GetAccount(this) != null;
            concept2Button.Enabled = Concept2Auth.GetAccount(this) != null;
            stravaButton.Enabled = StravaAuth.GetAccount(this) != null;

            stravaButton.Click += (sender, args) => StartSelectWorkoutsActivity(ExportType.Strava);
            concept2Button.Click += (sender, args) => StartSelectWorkoutsActivity(ExportType.Concept2);
            sportlyzerButton.Click += (sender, args) => StartSelectWorkoutsActivity(ExportType.Sportlyzer);
            trainingPeaksButton.Click += (sender, args) => StartSelectWorkoutsActivity(ExportType.TrainingPeaks);
            tcxButton.Click += (sender, args) => StartSelectWorkoutsActivity(ExportType.TCX);
            kmlButton.Click += (sender, args) => StartSelectWorkoutsActivity(ExportType.KML);
            gpxButton.Click += (sender, args) => StartSelectWorkoutsActivity(ExportType.GPX);
            csvButton.Click += (sender, args) => StartSelectWorkoutsActivity(ExportType.CSV);
            allFilesButton.Click += (sender, args) => StartSelectWorkoutsActivity(ExportType.AllFiles);
        }

        private void StartSelectWorkoutsActivity(ExportType exportType)
        {
            var exportWorkoutsActivity = new Intent(this, typeof(SelectWorkoutsActivity));
            exportWorkoutsActivity.PutExtra("PracticeIndex", practiceIndex);
            // The export type travels as its int value, so the chooser has to cast it back to the
            // same enum.
            exportWorkoutsActivity.PutExtra("ExportType", (int)exportType);
            // OnActivityResult ignores the request code, so this 0 is never checked.
            StartActivityForResult(exportWorkoutsActivity, 0);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            Log.Info(TAG, "SelectExportTypeActivityActivity: OnActivityResult");

            // Passes the chooser's result code on to whoever started this menu, so a caller sees
            // success or cancellation whether or not this menu closes.
            SetResult(resultCode);

            // Only Ok closes the menu. A cancelled or failed export leaves it open so another
            // export type can be picked.
            if (resultCode is Result.Ok)
            {
                // Something was successfully exported, so close this menu
                Finish();
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Forwards permission results to Xamarin.Essentials so its pending permission requests
            // can complete.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
