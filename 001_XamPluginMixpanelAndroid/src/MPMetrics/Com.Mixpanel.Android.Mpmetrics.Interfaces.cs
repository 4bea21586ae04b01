/*
 * Declares managed counterparts of four Java callback and value interfaces. Each is bound by its
 * Register attribute to a Java interface name and to an invoker type that wraps Java-side
 * implementations. Each method's Register entry pairs the Java method name and JNI signature with
 * a connector that lets Java call a managed implementation.
 */
using System;
using System.Collections.Generic;

namespace Xam.Plugin.Mixpanel.Android.MPMetrics
{
	// Metadata.xml XPath interface reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/interface[@name='OnMixpanelTweaksUpdatedListener']"
	[global::Android.Runtime.Register ("com/mixpanel/android/mpmetrics/OnMixpanelTweaksUpdatedListener", "", "Xam.Plugin.Mixpanel.Android.MPMetrics.IOnMixpanelTweaksUpdatedListenerInvoker")]
	public partial interface IOnMixpanelTweaksUpdatedListener : global::Android.Runtime.IJavaObject {
		/// <summary>
		/// The Java signature takes a java.util.Set and returns void; the set arrives here as a
		/// collection of strings and may be null.
		/// </summary>
		[global::Android.Runtime.Register ("onMixpanelTweakUpdated", "(Ljava/util/Set;)V", "GetOnMixpanelTweakUpdated_Ljava_util_Set_Handler:Xam.Plugin.Mixpanel.Android.MPMetrics.IOnMixpanelTweaksUpdatedListenerInvoker, Xam.Plugin.Mixpanel.Android")]
		void OnMixpanelTweakUpdated (global::System.Collections.Generic.ICollection<string>? p0);

	}

	// Metadata.xml XPath interface reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/interface[@name='OnMixpanelUpdatesReceivedListener']"
	[global::Android.Runtime.Register ("com/mixpanel/android/mpmetrics/OnMixpanelUpdatesReceivedListener", "", "Xam.Plugin.Mixpanel.Android.MPMetrics.IOnMixpanelUpdatesReceivedListenerInvoker")]
	public partial interface IOnMixpanelUpdatesReceivedListener : global::Android.Runtime.IJavaObject {
		/// <summary>
		/// Per the ()V signature this takes no arguments and returns nothing, so the call carries
		/// no data.
		/// </summary>
		[global::Android.Runtime.Register ("onMixpanelUpdatesReceived", "()V", "GetOnMixpanelUpdatesReceivedHandler:Xam.Plugin.Mixpanel.Android.MPMetrics.IOnMixpanelUpdatesReceivedListenerInvoker, Xam.Plugin.Mixpanel.Android")]
		void OnMixpanelUpdatesReceived ();

	}

	// Metadata.xml XPath interface reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/interface[@name='SuperPropertyUpdate']"
	[global::Android.Runtime.Register ("com/mixpanel/android/mpmetrics/SuperPropertyUpdate", "", "Xam.Plugin.Mixpanel.Android.MPMetrics.ISuperPropertyUpdateInvoker")]
	public partial interface ISuperPropertyUpdate : global::Android.Runtime.IJavaObject {
		/// <summary>
		/// Receives a JSONObject and returns one; both may be null, and the returned object is what
		/// the Java caller gets back.
		/// </summary>
		[global::Android.Runtime.Register ("update", "(Lorg/json/JSONObject;)Lorg/json/JSONObject;", "GetUpdate_Lorg_json_JSONObject_Handler:Xam.Plugin.Mixpanel.Android.MPMetrics.ISuperPropertyUpdateInvoker, Xam.Plugin.Mixpanel.Android")]
		global::Org.Json.JSONObject? Update (global::Org.Json.JSONObject? p0);

	}

	// Metadata.xml XPath interface reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/interface[@name='Tweak']"
	[global::Android.Runtime.Register ("com/mixpanel/android/mpmetrics/Tweak", "", "Xam.Plugin.Mixpanel.Android.MPMetrics.ITweakInvoker")]
	[global::Java.Interop.JavaTypeParameters (new string [] {"T"})]
	public partial interface ITweak : global::Android.Runtime.IJavaObject {
		// The Java type parameter T is erased in the signature, so the value comes back as
		// Java.Lang.Object and the caller must convert it.
		[global::Android.Runtime.Register ("get", "()Ljava/lang/Object;", "GetGetHandler:Xam.Plugin.Mixpanel.Android.MPMetrics.ITweakInvoker, Xam.Plugin.Mixpanel.Android")]
		global::Java.Lang.Object? Get ();

	}
}
