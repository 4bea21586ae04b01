// Stand-in for Android.Runtime.JNIEnv and JValue: the reflection-style calls the app makes to
// reach a hidden Java method (look the method up on a class, then call it on an object), mapped
// onto the stand-in's own methods. A Java method name maps to the stand-in method of the same
// name with its first letter capitalised, hidden ones included.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Android.Runtime
{
	public struct JValue
	{
		internal readonly object Value;

		public JValue(int i) { Value = i; }
	}

	public static class JNIEnv
	{
		// A method id is its place in this list, plus one.
		static readonly List<MethodInfo> methods = new List<MethodInfo>();

		public static IntPtr GetMethodID(IntPtr kls, string name, string signature)
		{
			var type = Java.Lang.Object.GetObject<Java.Lang.Class>(kls, JniHandleOwnership.DoNotTransfer).Type;
			var method = type.GetMethod(char.ToUpperInvariant(name[0]) + name.Substring(1), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				?? throw new Java.Lang.RuntimeException("NoSuchMethodError: " + name + signature);
			lock (methods)
			{
				if (!methods.Contains(method))
					methods.Add(method);
				return (IntPtr)(methods.IndexOf(method) + 1);
			}
		}

		/// <summary>Returns the handle of the object the method returned, as a local reference.</summary>
		public static IntPtr CallObjectMethod(IntPtr jobject, IntPtr jmethod, params JValue[] parms)
		{
			MethodInfo method;
			lock (methods)
				method = methods[(int)jmethod - 1];
			var target = Java.Lang.Object.GetObject<Java.Lang.Object>(jobject, JniHandleOwnership.DoNotTransfer);
			var result = (Java.Lang.Object)method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, parms.Select(p => p.Value).ToArray(), null);
			return result?.Handle ?? IntPtr.Zero;
		}
	}
}
