/*
 * Wraps a Java in-app notification object so managed code can read its title, colors, buttons and
 * type, and can construct it from a Parcel. Calls from managed code go through _members, which
 * looks up each Java method by a "name.signature" id and invokes it on the wrapped handle. Calls
 * from Java go the other way: each Get…Handler lazily builds and caches a delegate around a static
 * n_ method. That method finds the managed peer for the native handle and reads the matching
 * virtual member, so a managed override answers Java callers. Returned Java references are taken
 * over with TransferLocalRef, so the wrapper owns each returned local reference.
 */
using Android.Runtime;
using Java.Interop;
using System;
using System.Text;
using Xam.Plugin.Mixpanel.Android.MPMetrics;

namespace Xam.Plugin.Mixpanel.Android.MPMetrics
{
    // Metadata.xml XPath class reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='TakeoverInAppNotification']"
    [global::Android.Runtime.Register ("com/mixpanel/android/mpmetrics/TakeoverInAppNotification", DoNotGenerateAcw=true)]
    public class TakeoverInAppNotification : InAppNotification {
        /// <summary>
        /// Every member below shares this table to resolve fields, methods and constructors of the
        /// named Java class, keyed by "name.signature" ids.
        /// </summary>
        static readonly JniPeerMembers _members = new XAPeerMembers ("com/mixpanel/android/mpmetrics/TakeoverInAppNotification", typeof (TakeoverInAppNotification));

        [global::Android.Runtime.Register ("CREATOR")]
        public static global::Android.OS.IParcelableCreator? Creator {
        	get {
        		const string __id = "CREATOR.Landroid/os/Parcelable$Creator;";
        		// Reads the static CREATOR field on each access; nothing is cached, so every
        		// access makes a fresh JNI field read.
        		var __v = _members.StaticFields.GetObjectValue (__id);
        		return global::Java.Lang.Object.GetObject<global::Android.OS.IParcelableCreator> (__v.Handle, JniHandleOwnership.TransferLocalRef);
        	}
        }

        internal static new IntPtr class_ref {
        	// Hides the inherited class_ref with the handle of this Java class, taken from
        	// _members.
        	get { return _members.JniPeerType.PeerReference.Handle; }
        }

        [global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
        public override global::Java.Interop.JniPeerMembers JniPeerMembers {
        	// Returning this class's own member table makes base-class lookups resolve against
        	// TakeoverInAppNotification rather than InAppNotification.
        	get { return _members; }
        }

        [global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override IntPtr ThresholdClass {
        	// Handle of the Java class the runtime checks against; it is the same handle class_ref
        	// returns.
        	get { return _members.JniPeerType.PeerReference.Handle; }
        }

        [global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override global::System.Type ThresholdType {
        	// The managed type the runtime compares against when the actual object is a managed
        	// subclass, which affects how virtual calls are dispatched.
        	get { return _members.ManagedPeerType; }
        }

        /// <summary>
        /// Wraps an existing Java reference without running any Java constructor; transfer says
        /// whether this wrapper takes ownership of it.
        /// </summary>
        protected TakeoverInAppNotification (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
        {
        }

        [global::Android.Runtime.Register (".ctor", "(Landroid/os/Parcel;)V", "")]
        public unsafe TakeoverInAppNotification (global::Android.OS.Parcel? @in) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
        {
        	const string __id = "(Landroid/os/Parcel;)V";

        	// A non-zero handle here means the base constructor already bound this peer to a Java
        	// object, so no second Java instance is created.
        	if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
        		return;

        	try {
        		JniArgumentValue* __args = stackalloc JniArgumentValue [1];
        		// A null parcel is passed to Java as a null reference (IntPtr.Zero).
        		__args [0] = new JniArgumentValue ((@in == null) ? IntPtr.Zero : ((global::Java.Lang.Object) @in).Handle);
        		var __r = _members.InstanceMethods.StartCreateInstance (__id, ((object) this).GetType (), __args);
        		// The new local reference is bound to this peer before FinishCreateInstance
        		// completes construction with the same arguments.
        		SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
        		_members.InstanceMethods.FinishCreateInstance (__id, this, __args);
        	} finally {
        		// Keeps the parcel wrapper reachable until the JNI calls have returned, so its
        		// handle is not released while Java may still be using it.
        		global::System.GC.KeepAlive (@in);
        	}
        }

        static Delegate? cb_getCloseColor;
        static Delegate GetGetCloseColorHandler ()
        {
        	// The delegate is created on first request and then reused; the Register attribute on
        	// CloseColor names this method as its connector.
        	if (cb_getCloseColor == null)
        		cb_getCloseColor = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_I (n_GetCloseColor));
        	return cb_getCloseColor;
        }

        static int n_GetCloseColor (IntPtr jnienv, IntPtr native__this)
        {
        	// DoNotTransfer: the reference belongs to the Java caller, so the peer lookup must not
        	// take or release it.
        	var __this = global::Java.Lang.Object.GetObject<TakeoverInAppNotification> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
        	// Reads the virtual property, so a managed override supplies the value when Java calls
        	// getCloseColor.
        	return __this.CloseColor;
        }

        public virtual unsafe int CloseColor {
        	// Metadata.xml XPath method reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='TakeoverInAppNotification']/method[@name='getCloseColor' and count(parameter)=0]"
        	[global::Android.Runtime.Register ("getCloseColor", "()I", "GetGetCloseColorHandler")]
        	get {
        		// The id pairs the Java method name with its JNI signature, here no arguments and
        		// an int result; the null below means no arguments are passed.
        		const string __id = "getCloseColor.()I";
        		return _members.InstanceMethods.InvokeVirtualInt32Method (__id, this, null);
        	}
        }

        static Delegate? cb_hasTitle;
        static Delegate GetHasTitleHandler ()
        {
        	if (cb_hasTitle == null)
        		cb_hasTitle = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_Z (n_HasTitle));
        	return cb_hasTitle;
        }

        static bool n_HasTitle (IntPtr jnienv, IntPtr native__this)
        {
        	var __this = global::Java.Lang.Object.GetObject<TakeoverInAppNotification> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
        	// Same pattern as n_GetCloseColor, for the boolean hasTitle; the Java boolean maps to
        	// bool.
        	return __this.HasTitle;
        }

        public virtual unsafe bool HasTitle {
        	// Metadata.xml XPath method reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='TakeoverInAppNotification']/method[@name='hasTitle' and count(parameter)=0]"
        	[global::Android.Runtime.Register ("hasTitle", "()Z", "GetHasTitleHandler")]
        	get {
        		const string __id = "hasTitle.()Z";
        		return _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
        	}
        }

        static Delegate? cb_GetNotificationType;
#pragma warning disable 0169
        static Delegate GetGetNotificationTypeHandler ()
        {
        	if (cb_GetNotificationType == null)
        		cb_GetNotificationType = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_L (n_GetNotificationType));
        	return cb_GetNotificationType;
        }

        static IntPtr n_GetNotificationType (IntPtr jnienv, IntPtr native__this)
        {
        	var __this = global::Java.Lang.Object.GetObject<TakeoverInAppNotification> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
        	// Java receives a new local reference to the enum object that the managed getter
        	// returns.
        	return JNIEnv.ToLocalJniHandle (__this.NotificationType);
        }

        /// <summary>
        /// Overrides the base member but is bound to the Java getType method; the result is wrapped
        /// as an InAppNotification.Type and asserted non-null.
        /// </summary>
        public override unsafe InAppNotification.Type NotificationType {
        	[global::Android.Runtime.Register ("getType", "()Lcom/mixpanel/android/mpmetrics/InAppNotification$Type;", "GetGetNotificationTypeHandler")]
        	get {
            const string __id = "getType.()Lcom/mixpanel/android/mpmetrics/InAppNotification$Type;";
			var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
			return global::Java.Lang.Object.GetObject<InAppNotification.Type> (__rm.Handle, JniHandleOwnership.TransferLocalRef)!;
        	}
        }
#pragma warning restore 0169

        static Delegate? cb_getNumButtons;
        static Delegate GetGetNumButtonsHandler ()
        {
        	if (cb_getNumButtons == null)
        		cb_getNumButtons = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_I (n_GetNumButtons));
        	return cb_getNumButtons;
        }

        static int n_GetNumButtons (IntPtr jnienv, IntPtr native__this)
        {
        	var __this = global::Java.Lang.Object.GetObject<TakeoverInAppNotification> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
        	// Same pattern as n_GetCloseColor, forwarding Java's getNumButtons call to the managed
        	// NumButtons property.
        	return __this.NumButtons;
        }

        public virtual unsafe int NumButtons {
        	// Metadata.xml XPath method reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='TakeoverInAppNotification']/method[@name='getNumButtons' and count(parameter)=0]"
        	[global::Android.Runtime.Register ("getNumButtons", "()I", "GetGetNumButtonsHandler")]
        	get {
        		const string __id = "getNumButtons.()I";
        		return _members.InstanceMethods.InvokeVirtualInt32Method (__id, this, null);
        	}
        }

        static Delegate? cb_getTitle;
        static Delegate GetGetTitleHandler ()
        {
        	if (cb_getTitle == null)
        		cb_getTitle = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_L (n_GetTitle));
        	return cb_getTitle;
        }

        static IntPtr n_GetTitle (IntPtr jnienv, IntPtr native__this)
        {
        	var __this = global::Java.Lang.Object.GetObject<TakeoverInAppNotification> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
        	// NewString copies the managed title into a new Java string for the caller.
        	return JNIEnv.NewString (__this.Title);
        }

        public virtual unsafe string? Title {
        	// Metadata.xml XPath method reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='TakeoverInAppNotification']/method[@name='getTitle' and count(parameter)=0]"
        	[global::Android.Runtime.Register ("getTitle", "()Ljava/lang/String;", "GetGetTitleHandler")]
        	get {
        		const string __id = "getTitle.()Ljava/lang/String;";
        		var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
        		// GetString copies the Java string into a managed one and takes over the local
        		// reference; a null Java result yields null.
        		return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
        	}
        }

        static Delegate? cb_getTitleColor;
        static Delegate GetGetTitleColorHandler ()
        {
        	if (cb_getTitleColor == null)
        		cb_getTitleColor = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_I (n_GetTitleColor));
        	return cb_getTitleColor;
        }

        static int n_GetTitleColor (IntPtr jnienv, IntPtr native__this)
        {
        	var __this = global::Java.Lang.Object.GetObject<TakeoverInAppNotification> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
        	// Same forwarding pattern as n_GetCloseColor, for getTitleColor.
        	return __this.TitleColor;
        }

        public virtual unsafe int TitleColor {
        	// Metadata.xml XPath method reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='TakeoverInAppNotification']/method[@name='getTitleColor' and count(parameter)=0]"
        	[global::Android.Runtime.Register ("getTitleColor", "()I", "GetGetTitleColorHandler")]
        	get {
        		const string __id = "getTitleColor.()I";
        		// Invoked virtually on the Java object with no arguments, returning the Java int
        		// unchanged.
        		return _members.InstanceMethods.InvokeVirtualInt32Method (__id, this, null);
        	}
        }

        static Delegate? cb_getButton_I;
        static Delegate GetGetButton_IHandler ()
        {
        	if (cb_getButton_I == null)
        		cb_getButton_I = JNINativeWrapper.CreateDelegate (new _JniMarshal_PPI_L (n_GetButton_I));
        	return cb_getButton_I;
        }

        static IntPtr n_GetButton_I (IntPtr jnienv, IntPtr native__this, int index)
        {
        	var __this = global::Java.Lang.Object.GetObject<TakeoverInAppNotification> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
        	// Java passes the index as an int; the button that the managed GetButton returns is
        	// handed back as a new local reference.
        	return JNIEnv.ToLocalJniHandle (__this.GetButton (index));
        }

        // Metadata.xml XPath method reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='TakeoverInAppNotification']/method[@name='getButton' and count(parameter)=1 and parameter[1][@type='int']]"
        [global::Android.Runtime.Register ("getButton", "(I)Lcom/mixpanel/android/mpmetrics/InAppButton;", "GetGetButton_IHandler")]
        public virtual unsafe InAppButton? GetButton (int index)
        {
        	const string __id = "getButton.(I)Lcom/mixpanel/android/mpmetrics/InAppButton;";
        	JniArgumentValue* __args = stackalloc JniArgumentValue [1];
        	// The index goes in as the one int argument named by the (I) signature.
        	__args [0] = new JniArgumentValue (index);
        	var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
        	// A null Java result becomes a null InAppButton; otherwise the wrapper takes over the
        	// local reference.
        	return global::Java.Lang.Object.GetObject<InAppButton> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
        }

        static Delegate? cb_setShouldShowShadow;
        static Delegate GetSetShouldShowShadowHandler ()
        {
        	// Reuses the boolean, no-argument marshaller used for hasTitle because
        	// setShouldShowShadow has the same ()Z shape.
        	if (cb_setShouldShowShadow == null)
        		cb_setShouldShowShadow = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_Z (n_SetShouldShowShadow));
        	return cb_setShouldShowShadow;
        }

        static bool n_SetShouldShowShadow (IntPtr jnienv, IntPtr native__this)
        {
        	var __this = global::Java.Lang.Object.GetObject<TakeoverInAppNotification> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
        	return __this.SetShouldShowShadow ();
        }

        // Metadata.xml XPath method reference: path="/api/package[@name='com.mixpanel.android.mpmetrics']/class[@name='TakeoverInAppNotification']/method[@name='setShouldShowShadow' and count(parameter)=0]"
        [global::Android.Runtime.Register ("setShouldShowShadow", "()Z", "GetSetShouldShowShadowHandler")]
        public virtual unsafe bool SetShouldShowShadow ()
        {
        	const string __id = "setShouldShowShadow.()Z";
        	// Despite the Set prefix, the Java method takes no arguments and returns a boolean,
        	// which is passed straight back.
        	return _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
        }

    }
}
