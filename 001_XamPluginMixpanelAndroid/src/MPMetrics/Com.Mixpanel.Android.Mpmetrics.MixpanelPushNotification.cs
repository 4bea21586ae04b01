using Android.Runtime;

namespace Xam.Plugin.Mixpanel.Android.MPMetrics {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='MixpanelPushNotification']"
	[global::Android.Runtime.Register ("com/mixpanel/android/mpmetrics/MixpanelPushNotification", DoNotGenerateAcw=true)]
	public partial class MixpanelPushNotification : global::Java.Lang.Object {
	}
}
