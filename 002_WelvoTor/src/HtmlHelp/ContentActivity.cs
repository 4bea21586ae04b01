/*
 * Shows one help page in a WebView filling the activity. The page HTML, the action bar title and a
 * status-bar flag arrive as intent extras from HtmlHelpActivity or SubsectionActivity. The up
 * button just finishes the activity, returning to whichever list opened it.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using AndroidX.AppCompat.App;
using Xamarin.Essentials;

namespace HtmlHelp
{
    [Activity(Label = "Help", Exported = false)]
    public class ContentActivity : AppCompatActivity
    {
        bool hideStatus;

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

            // Defaults to false when the extra is absent, but Extras itself must exist, so this
            // activity expects to be started with extras.
            hideStatus = Intent.Extras.GetBoolean("HideStatus", false);
            var content = Intent.Extras.GetString("Content");

            // hide app status bar
            if (hideStatus)
            {
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            }

            SupportActionBar.Title = Intent.Extras.GetString("Title");
            SupportActionBar.NavigationMode = AndroidX.AppCompat.App.ActionBar.NavigationModeStandard;
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            var webView = new WebView(this) { ImportantForAccessibility = ImportantForAccessibility.Yes };
            webView.SetAccessibilityDelegate(new View.AccessibilityDelegate());
            // The content is a whole page already built by GetSectionHtml, so it is loaded from a
            // string rather than from a URL.
            webView.LoadDataWithBaseURL(null, content, "text/html", "utf-8", null);
            SetContentView(webView);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Forwards the result to Xamarin.Essentials so that its permission requests can
            // complete.
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
