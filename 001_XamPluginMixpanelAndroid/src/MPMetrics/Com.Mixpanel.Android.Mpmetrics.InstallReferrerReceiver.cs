using Android.Runtime;

namespace Xam.Plugin.Mixpanel.Android.MPMetrics {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='InstallReferrerReceiver']"
	[global::Android.Runtime.Register ("com/mixpanel/android/mpmetrics/InstallReferrerReceiver", DoNotGenerateAcw=true)]
	public partial class InstallReferrerReceiver : global::Android.Content.BroadcastReceiver {

	}
}
