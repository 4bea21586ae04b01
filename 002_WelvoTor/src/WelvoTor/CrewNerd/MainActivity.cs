using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.App;
using com.crewnerd;
using Xamarin.Essentials;

namespace WelvoTor.CrewNerd
{
    /// <summary>
    /// The main screen: action-bar tabs over a pager whose swiping the Row tab can lock.
    /// </summary>
    [Activity(Label = "CrewNerd", Icon = "@drawable/crewnerdicon", Exported = false)]
    public class MainActivity : AppCompatActivity
    {
        public LockableViewPager ViewPager { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Model.Instance.Activity = this;

            if (Model.Instance.Settings.HideStatus)
            {
                // Turn off the status bar
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            }

            SetContentView(Resource.Layout.Main);
            ViewPager = FindViewById<LockableViewPager>(Resource.Id.pager);
            SupportActionBar.NavigationMode = AndroidX.AppCompat.App.ActionBar.NavigationModeTabs;

            Model.Instance.Start();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
