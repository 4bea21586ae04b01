// Stand-in for Mono.Android's Java.Lang and Java.Interop peers: plain .NET objects, no JNI.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Java.Interop
{
	public interface IJavaPeerable : IDisposable { }

	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	public sealed class JavaTypeParametersAttribute : Attribute
	{
		public JavaTypeParametersAttribute(string[] typeParameters) { }
	}
}

namespace Java.Lang
{
	public interface ICharSequence : Android.Runtime.IJavaObject { }

	public sealed class String : Object, ICharSequence
	{
		readonly string text;

		public String(string text) { this.text = text; }

		public override string ToString() => text;
	}

	public class Object : Android.Runtime.IJavaObject
	{
		// A boxed .NET value, for the implicit conversions the app relies on.
		object value;

		public Object() { }

		public Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { }

		// The handle JNIEnv and GetObject turn back into this object; zero once disposed, as a
		// peer's is on a phone.
		static readonly object handles = new object();
		GCHandle handle;
		bool disposed;

		public IntPtr Handle
		{
			get
			{
				lock (handles)
				{
					if (disposed)
						return IntPtr.Zero;
					if (!handle.IsAllocated)
						handle = GCHandle.Alloc(this);
					return GCHandle.ToIntPtr(handle);
				}
			}
		}

		public Class Class => Class.Of(GetType());

		public object Value => value;

		public void Dispose()
		{
			Dispose(true);
			lock (handles)
			{
				if (handle.IsAllocated)
					handle.Free();
				disposed = true;
			}
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) { }

		public static T GetObject<T>(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) where T : class =>
			handle == IntPtr.Zero ? null : (T)GCHandle.FromIntPtr(handle).Target;

		public override string ToString() => value?.ToString() ?? base.ToString();

		/// <summary>
		/// Every conversion gives a plain Object holding the value. Mono.Android gives the matching
		/// Java type, such as a Java.Lang.String for a string, so type tests on the result differ.
		/// </summary>
		static Object Wrap(object v) => new Object { value = v };

		public static implicit operator Object(string value) => value == null ? null : Wrap(value);
		public static implicit operator Object(int value) => Wrap(value);
		public static implicit operator Object(bool value) => Wrap(value);
		public static implicit operator Object(double value) => Wrap(value);
		public static implicit operator Object(string[] value) => value == null ? null : Wrap(value);
		public static explicit operator int(Object value) => Convert.ToInt32(value.value);
	}

	public sealed class Class : Object
	{
		static readonly ConcurrentDictionary<Type, Class> classes = new ConcurrentDictionary<Type, Class>();

		public Class(Type type) { Type = type; }

		/// <summary>One per type, as a class is in Java, so its handle stays valid.</summary>
		internal static Class Of(Type type) => classes.GetOrAdd(type, t => new Class(t));

		public Type Type { get; }
		/// <summary>
		/// This is the .NET full name, not the Java class name that getName gives on Android.
		/// </summary>
		public string Name => Type.FullName;
		public override string ToString() => "class " + Name;
	}

	public class Enum : Object
	{
		protected Enum() { }
	}

	public abstract class Number : Object { }

	public sealed class Integer : Number
	{
		readonly int value;
		public Integer(int value) { this.value = value; }
		public static implicit operator int(Integer value) => value.value;
		public override string ToString() => value.ToString();
	}

	public class Throwable : System.Exception
	{
		public Throwable() { }
		public Throwable(string message) : base(message) { }
	}

	public class Exception : Throwable
	{
		public Exception() { }
		public Exception(string message) : base(message) { }
	}

	public class RuntimeException : Exception
	{
		public RuntimeException() { }
		public RuntimeException(string message) : base(message) { }
	}

	public class IllegalArgumentException : RuntimeException
	{
		public IllegalArgumentException() { }
		public IllegalArgumentException(string message) : base(message) { }
	}

	public sealed class JavaSystem : Object
	{
		/// <summary>
		/// Only two names give a value, one fixed and one read from this machine. Any other name
		/// gives null, where Java returns whatever the VM has set.
		/// </summary>
		public static string GetProperty(string name) => name switch
		{
			"http.agent" => "Dalvik/2.1.0 (Linux; U; Android 13; stand-in device)",
			"os.version" => Environment.OSVersion.VersionString,
			_ => null,
		};
	}
}
