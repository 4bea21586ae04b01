/*
 * Serves as the launcher entry point. It initialises Xamarin.Essentials and then hands off to
 * SubscriptionActivity, either directly or after a video-sync prompt. NoHistory removes it from
 * the back stack once the user leaves it.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Widget;

using AndroidX.AppCompat.App;
using Xamarin.Essentials;

using Model = WelvoTor.CrewNerd.Model;

namespace WelvoTor.CrewNerd
{
    [Activity(Label = "CrewNerd",
    Theme = "@style/Theme.Splash",
    Icon="@drawable/crewnerdicon",
    MainLauncher = true,
    NoHistory = true,
    ScreenOrientation = ScreenOrientation.Portrait,
    Exported = true
    )]
                

    // Splash Activity implementation followed guidance & code sample here:
    // https://docs.microsoft.com/en-us/xamarin/android/user-interface/splash-screen
    public class SplashActivity : AppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
          
            // Essentials must be initialised with this activity before any of its APIs are used,
            // including the permission forwarding below.
            Platform.Init(this, bundle);

            if (!Model.Instance.Settings.VideoSyncEnabled)
            {
                this.StartActivity(typeof(SubscriptionActivity));
                // We must return here to avoid executing the code below
                return;
            }

            // The dialog cannot be cancelled, so the only way forward is the button. That button
            // starts the practice at the moment of the tap and only then opens
            // SubscriptionActivity.
            new AndroidX.AppCompat.App.AlertDialog.Builder(this).SetTitle("Video Sync")
                 .SetMessage("To synchronize with video, start your video camera and record your entire practice. Record yourself pressing 'Start Practice'. This sets your official start time in exported CSV data.")
                 .SetIcon(Resource.Drawable.ic_dialog_alert)
                 .SetPositiveButton("Start Practice", (s, e) =>
                 {
                     Model.Instance.StartPractice();
                     this.StartActivity(typeof(SubscriptionActivity));
                 }
                 )
                 .SetCancelable(false)
                 .Create().Show();
        }

        // This method is overridden so the call through to Essentials can be added, since
        // it's Java.
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Passes permission results to Xamarin.Essentials before the base handling.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
