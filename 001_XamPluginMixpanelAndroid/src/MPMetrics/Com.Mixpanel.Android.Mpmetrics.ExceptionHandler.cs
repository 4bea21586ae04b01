using Android.Runtime;

namespace Xam.Plugin.Mixpanel.Android.MPMetrics {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='ExceptionHandler']"
	[global::Android.Runtime.Register ("com/mixpanel/android/mpmetrics/ExceptionHandler", DoNotGenerateAcw=true)]
	public partial class ExceptionHandler : global::Java.Lang.Object {

	}
}
