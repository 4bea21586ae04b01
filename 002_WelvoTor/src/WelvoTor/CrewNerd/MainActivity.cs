/*
 * Hosts the main screen. It has three tabs, and each tab's fragment is built on demand by a
 * factory in the tabs table. The fragments are shown in a LockableViewPager and mirrored by
 * action-bar tabs. The pager and the bar are kept in step in both directions: a swipe selects the
 * bar's tab, and a tap on a tab moves the pager. The activity registers itself with the model
 * before starting it, starts the sensors again on every resume, and stops the model when it is
 * destroyed. The options menu opens the settings, help and account-link screens. Volume keys can
 * send the unlock broadcast.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using AndroidX.LocalBroadcastManager.Content;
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
        // The tabs in their order; the Workouts tab selects tab 0 to show a launched workout.
        private readonly (string Title, Func<Fragment> Create)[] tabs =
        {
            ("Row", () => new Fragments.RowTabFragment()),
            ("Workouts", () => new Fragments.WorkoutsTabFragment()),
            ("History", () => new Fragments.HistoryTabFragment()),
        };

        // Options-menu item ids.
        private const int RestoreCommand = 1, SendLogsCommand = 2, HelpCommand = 3, AddWorkoutCommand = 4;
        /// <summary>
        /// The ids only need to differ from each other. All items share order 0, so the menu lists
        /// them in the order OnCreateOptionsMenu adds them, not in id order.
        /// </summary>
        private const int HeartRateMonitorCommand = 20, VaakaSensorCommand = 21;
        private const int Concept2Command = 10, StravaCommand = 11, TrainingPeaksCommand = 12;

        /// <summary>
        /// Set once in OnCreate. RunTableRedrawHack uses its Id to find the Row fragment.
        /// </summary>
        public LockableViewPager ViewPager { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Set before Model.Instance.Start, so the model already has the activity when it
            // starts.
            Model.Instance.Activity = this;

            if (Model.Instance.Settings.HideStatus)
            {
                // Turn off the status bar
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            }

            SetContentView(Resource.Layout.Main);
            ViewPager = FindViewById<LockableViewPager>(Resource.Id.pager);
            // Tabs mode makes the bar show the tabs that are added at the end of OnCreate.
            SupportActionBar.NavigationMode = AndroidX.AppCompat.App.ActionBar.NavigationModeTabs;

            Model.Instance.Start();

            // The adapter calls a tab's factory when the pager asks for that position, so the tabs
            // array fixes both the pages and their order.
            ViewPager.Adapter = new TabsAdapter(SupportFragmentManager, tabs);
            // This handler and the TabSelected handler below keep the pager and the bar in step in
            // both directions.
            ViewPager.PageSelected += (s, e) => SupportActionBar.SetSelectedNavigationItem(e.Position);
            foreach (var (title, _) in tabs)
            {
                var tab = SupportActionBar.NewTab().SetText(title);
                // Position is read when the event fires, after AddTab has assigned it. Each lambda
                // captures its own tab, because foreach declares a new variable on every pass.
                tab.TabSelected += (s, e) => ViewPager.CurrentItem = tab.Position;
                SupportActionBar.AddTab(tab);
            }
        }

        /// <summary>
        /// Builds the Row tab's view again, so that a changed row configuration is laid out
        /// afresh.
        /// </summary>
        public void RunTableRedrawHack()
        {
            // FragmentPagerAdapter tags each fragment it adds as "android:switcher:" plus the
            // pager id, a colon and the item id. The default item id is the position, so this
            // finds the Row tab at position 0. Detaching and attaching in one transaction rebuilds
            // the fragment's view but keeps the fragment itself.
            Fragment rowTab = SupportFragmentManager.FindFragmentByTag("android:switcher:" + ViewPager.Id + ":0");
            SupportFragmentManager.BeginTransaction().Detach(rowTab).Attach(rowTab).Commit();
        }

        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            // The Row tab's locked screen says to press a volume key to unlock when this is set.
            if (Model.Instance.Settings.UnlockWithVolumeButtons && (keyCode == Keycode.VolumeUp || keyCode == Keycode.VolumeDown))
            {
                LocalBroadcastManager.GetInstance(this).SendBroadcast(new Intent("unlock-screen"));
                return true;
            }
            return base.OnKeyDown(keyCode, e);
        }

        /// <summary>
        /// Items are added each time the menu is built. Returning true makes the menu show.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            menu.Add(0, AddWorkoutCommand, 0, "Add workout");
            menu.Add(0, RestoreCommand, 0, "Restore");
            menu.Add(0, SendLogsCommand, 0, "Send logs");
            menu.Add(0, HelpCommand, 0, "Help");
            menu.Add(0, HeartRateMonitorCommand, 0, "Heart rate monitor");
            menu.Add(0, VaakaSensorCommand, 0, "Vaaka sensor");
            // Each link screen unlinks its account when opened while linked.
            menu.Add(0, Concept2Command, 0, "Concept2 Logbook");
            menu.Add(0, StravaCommand, 0, "Strava");
            menu.Add(0, TrainingPeaksCommand, 0, "TrainingPeaks");
            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case AddWorkoutCommand:
                    StartActivity(typeof(SelectWorkoutTypeActivity));
                    return true;
                case RestoreCommand:
                    StartActivity(typeof(RestoreActivity));
                    return true;
                case SendLogsCommand:
                    StartActivity(typeof(SendLogsActivity));
                    return true;
                case HelpCommand:
                    // Help receives the status-bar setting, so the help screen can hide the status
                    // bar in the same way.
                    HtmlHelp.HtmlHelpActivity.Activate(this, "help.html", Model.Instance.Settings.HideStatus);
                    return true;
                case HeartRateMonitorCommand:
                    StartActivity(typeof(BleSettingsActivity));
                    return true;
                case VaakaSensorCommand:
                    StartActivity(typeof(VaakaSettingsActivity));
                    return true;
                case Concept2Command:
                    StartActivity(typeof(Concept2Auth));
                    return true;
                case StravaCommand:
                    StartActivity(typeof(StravaAuth));
                    return true;
                case TrainingPeaksCommand:
                    StartActivity(typeof(TrainingPeaksAuth));
                    return true;
            }
            // Any other item id is left to the base class.
            return base.OnOptionsItemSelected(item);
        }

        protected override void OnResume()
        {
            base.OnResume();
            // A strap or Vaaka paired in the settings screens is taken up on return.
            Model.Instance.StartSensors();
        }

        protected override void OnDestroy()
        {
            // This activity declares no ConfigurationChanges, so a rotation destroys and recreates
            // it. The model is stopped here and started again by the new instance's OnCreate.
            Model.Instance.Stop();
            base.OnDestroy();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Xamarin.Essentials needs the permission results forwarded, so that its own
            // permission requests can complete.
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// FragmentPagerAdapter keeps the fragments it has created in the fragment manager. It
        /// calls GetItem only for a position that has no fragment yet, so each factory normally
        /// runs once per position.
        /// </summary>
        private class TabsAdapter : FragmentPagerAdapter
        {
            private readonly (string Title, Func<Fragment> Create)[] tabs;

            public TabsAdapter(AndroidX.Fragment.App.FragmentManager fm, (string, Func<Fragment>)[] tabs) : base(fm)
            {
                this.tabs = tabs;
            }

            public override int Count => tabs.Length;

            public override Fragment GetItem(int position) => tabs[position].Create();
        }
    }
}
