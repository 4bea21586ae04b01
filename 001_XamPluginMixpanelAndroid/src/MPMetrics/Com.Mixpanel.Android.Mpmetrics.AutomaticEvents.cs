using Android.Runtime;

namespace Xam.Plugin.Mixpanel.Android.MPMetrics {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='AutomaticEvents']"
	[Register ("com/mixpanel/android/mpmetrics/AutomaticEvents", DoNotGenerateAcw=true)]
	public partial class AutomaticEvents : global::Java.Lang.Object {

	}
}
