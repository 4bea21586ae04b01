/*
 * Maps a Java interface with one boolean query onto a managed read-only property, registered so
 * that Java-side implementations are wrapped by the named invoker type.
 */
using Android.Runtime;

namespace Xam.Plugin.Mixpanel.Android.Util
{
    // Metadata.xml XPath interface reference: path="/api/package[@name='com.mixpanel.android.util']/interface[@name='OfflineMode']"
    [global::Android.Runtime.Register ("com/mixpanel/android/util/OfflineMode", "", "Xam.Plugin.Mixpanel.Android.Util.IOfflineModeInvoker")]
	public partial interface IOfflineMode : global::Android.Runtime.IJavaObject
	{
		bool IsOffline { // method (not property): isOffline
			// Java declares isOffline()Z as a method; only this getter is registered against it.
			[global::Android.Runtime.Register ("isOffline", "()Z", "GetIsOfflineHandler:Xam.Plugin.Mixpanel.Android.Util.IOfflineModeInvoker, Xam.Plugin.Mixpanel.Android")]
				get;
		}

	}
}
