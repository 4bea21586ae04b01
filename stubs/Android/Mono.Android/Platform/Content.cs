// Stand-in for the parts of Android.Content, Android.Content.PM and Android.OS that activities
// use: intents with their extras, starting activities, dialog clicks and permissions.
using System;
using System.Collections.Generic;

namespace Android.Content
{
	public abstract partial class Context
	{
		public virtual void StartActivity(Intent intent) => Android.StandIn.Activities.Start(intent, this as Android.App.Activity, -1);

		public void StartActivity(Type type) => StartActivity(new Intent(this, type));
	}

	public partial class Intent
	{
		public Intent() { }

		public Intent(Context packageContext, Type type) { Component = type; }

		/// <summary>The activity class the intent names.</summary>
		internal Type Component { get; }

		public override string ToString() => "Intent { cmp=" + Component?.FullName + " }";
	}

	public class ActivityNotFoundException : Java.Lang.RuntimeException
	{
		public ActivityNotFoundException(string message) : base(message) { }
	}

	public enum DialogButtonType
	{
		Positive = -1,
		Negative = -2,
		Neutral = -3,
	}

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}
}

namespace Android.Content.PM
{
	public enum Permission
	{
		Granted = 0,
	}

	public enum ScreenOrientation
	{
		Portrait = 1,
	}
}
