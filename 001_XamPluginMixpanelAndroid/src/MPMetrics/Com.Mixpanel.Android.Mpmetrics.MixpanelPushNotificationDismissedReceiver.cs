using Android.Runtime;

namespace Xam.Plugin.Mixpanel.Android.MPMetrics {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='MixpanelPushNotificationDismissedReceiver']"
	[global::Android.Runtime.Register ("com/mixpanel/android/mpmetrics/MixpanelPushNotificationDismissedReceiver", DoNotGenerateAcw=true)]
	public partial class MixpanelPushNotificationDismissedReceiver : global::Android.Content.BroadcastReceiver {
	}
}
