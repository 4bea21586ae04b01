using Android.Runtime;

namespace Xam.Plugin.Mixpanel.Android.MPMetrics {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='InAppNotification']"
	partial class InAppNotification {
		// Metadata.xml XPath class reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='InAppNotification.Type']"
		[global::Android.Runtime.Register ("com/mixpanel/android/mpmetrics/InAppNotification$Type", DoNotGenerateAcw=true)]
		public sealed partial class Type : global::Java.Lang.Enum {

		}
	}
}
