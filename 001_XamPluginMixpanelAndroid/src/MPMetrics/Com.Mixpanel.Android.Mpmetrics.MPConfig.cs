using Android.Runtime;

namespace Xam.Plugin.Mixpanel.Android.MPMetrics {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='MPConfig']"
	[Register ("com/mixpanel/android/mpmetrics/MPConfig", DoNotGenerateAcw=true)]
	public partial class MPConfig : global::Java.Lang.Object {
	}
}
