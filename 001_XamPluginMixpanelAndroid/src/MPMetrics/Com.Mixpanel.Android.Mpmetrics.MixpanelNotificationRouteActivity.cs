using Android.Runtime;

namespace Xam.Plugin.Mixpanel.Android.MPMetrics {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='MixpanelNotificationRouteActivity']"
	[global::Android.Runtime.Register ("com/mixpanel/android/mpmetrics/MixpanelNotificationRouteActivity", DoNotGenerateAcw=true)]
	public partial class MixpanelNotificationRouteActivity : global::Android.App.Activity {
	}
}
