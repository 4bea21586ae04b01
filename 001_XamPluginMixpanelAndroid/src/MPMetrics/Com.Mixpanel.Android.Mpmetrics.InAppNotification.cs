using Android.Runtime;

namespace Xam.Plugin.Mixpanel.Android.MPMetrics {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='InAppNotification']"
	[global::Android.Runtime.Register ("com/mixpanel/android/mpmetrics/InAppNotification", DoNotGenerateAcw=true)]
	public abstract partial class InAppNotification : global::Java.Lang.Object {

	}
}
