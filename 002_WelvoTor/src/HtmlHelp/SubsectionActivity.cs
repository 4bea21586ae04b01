/*
 * Lists the subsections of one help section and opens a ContentActivity for the one tapped.
 * HtmlHelpActivity supplies the headers and the fully built HTML pages as two string lists, plus
 * the section title and the status-bar flag, so no parsing happens here.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using WelvoTor.CrewNerd;
using System.Collections.Generic;
using Xamarin.Essentials;

namespace HtmlHelp
{
    [Activity(Label = "Help", Exported = false)]
    public class SubsectionActivity : AppCompatActivity
    {
        /// <summary>
        /// Must equal HtmlHelpActivity.HideStatusKey, because the flag is read under this key and
        /// passed on under it.
        /// </summary>
        const string HideStatusKey = "HideStatus";

        bool hideStatus;
        IList<string> subsections;
        IList<string> contents;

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
            base.OnCreate(bundle);

            hideStatus = Intent.Extras.GetBoolean(HideStatusKey, false);

            // hide app status bar
            if (hideStatus)
            {
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            }

            // The two lists are parallel: entry i of contents is the page for header i of
            // subsections.
            subsections = Intent.Extras.GetStringArrayList("Sections");
            contents = Intent.Extras.GetStringArrayList("Contents");
            SupportActionBar.Title = Intent.Extras.GetString("Title");
            SupportActionBar.NavigationMode = AndroidX.AppCompat.App.ActionBar.NavigationModeStandard;
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            var view = LayoutInflater.Inflate(Resource.Layout.list, null, false);
            view.ImportantForAccessibility = ImportantForAccessibility.Yes;
            view.SetAccessibilityDelegate(new View.AccessibilityDelegate());
            var listView = view.FindViewById<ListView>(Resource.Id.list);
            listView.SetFooterDividersEnabled(false);
            listView.ItemClick += ListItemClick;
            listView.Adapter = new SectionListAdapter(subsections);
            SetContentView(view);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        private void ListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            var intent = new Intent(this, typeof(ContentActivity));
            // The full-screen choice is forwarded so that it carries through every level of the
            // help.
            intent.PutExtra(HideStatusKey, hideStatus);
            // e.Position indexes both lists, because the adapter was built from subsections in the
            // same order.
            intent.PutExtra("Content", contents[e.Position]);
            intent.PutExtra("Title", subsections[e.Position]);
            StartActivity(intent);
        }
    }
}
