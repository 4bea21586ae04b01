using Android.Runtime;

namespace Xam.Plugin.Mixpanel.Android.MPMetrics {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='InAppButton']"
	[Register ("com/mixpanel/android/mpmetrics/InAppButton", DoNotGenerateAcw=true)]
	public partial class InAppButton : global::Java.Lang.Object {

	}
}
