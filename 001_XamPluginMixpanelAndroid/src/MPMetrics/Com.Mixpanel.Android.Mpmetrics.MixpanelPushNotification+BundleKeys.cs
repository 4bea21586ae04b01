using Android.Runtime;

namespace Xam.Plugin.Mixpanel.Android.MPMetrics {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='MixpanelPushNotification']"
	partial class MixpanelPushNotification {
		// Metadata.xml XPath interface reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/interface[@name='MixpanelPushNotification.BundleKeys']"
		[global::Android.Runtime.Register ("com/mixpanel/android/mpmetrics/MixpanelPushNotification$BundleKeys", "", "Xam.Plugin.Mixpanel.Android.MPMetrics.MixpanelPushNotification/IBundleKeysInvoker")]
		public partial interface IBundleKeys : global::Android.Runtime.IJavaObject {
		}
	}
}
