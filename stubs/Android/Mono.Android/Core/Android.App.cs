// Stand-in for Android.App's Application. The device creates the [Application] class through its
// (IntPtr, JniHandleOwnership) constructor; Application.Context is that instance.
using System;
using System.Collections.Generic;
using Android.Runtime;

namespace Android.App
{
	public partial class Application : Android.Content.ContextWrapper
	{
		static Application current;

		protected Application(IntPtr javaReference, JniHandleOwnership transfer)
		{
			current = this;
		}

		public Application() : this(IntPtr.Zero, JniHandleOwnership.DoNotTransfer) { }

		public static Android.Content.Context Context => current ??= new Application();

		public virtual void OnCreate() { }

		public virtual void OnTerminate() { }
	}

	public partial class Activity : Android.Content.ContextWrapper
	{
	}
}
