using Android.Runtime;

namespace Xam.Plugin.Mixpanel.Android.Util {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.mixpanel.android.util']/class[@name='MPLog']"
	partial class MPLog {

	}
}
