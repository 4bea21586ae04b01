// Stand-in for Mono.Android's Android.Runtime: the binding attributes and handle types, without JNI.
using System;

namespace Android.Runtime
{
	public enum JniHandleOwnership
	{
		DoNotTransfer = 0,
		TransferLocalRef = 1,
		TransferGlobalRef = 2,
	}

	public interface IJavaObject : IDisposable, Java.Interop.IJavaPeerable
	{
		IntPtr Handle { get; }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Constructor | AttributeTargets.Struct)]
	public sealed class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name) { Name = name; }
		/// <summary>
		/// The signature and connector are dropped; only the name is kept, unlike Mono.Android's
		/// attribute.
		/// </summary>
		public RegisterAttribute(string name, string signature, string connector) { Name = name; }
		public string Name { get; }
		public bool DoNotGenerateAcw { get; set; }
	}

	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class GeneratedEnumAttribute : Attribute { }

	public static class ResourceIdManager
	{
		public static void UpdateIdValues() { }
	}
}
