// Stand-in for the parts of Android.Content, Android.Content.PM and Android.OS that activities
// use: intents with their extras, starting activities, dialog clicks, permissions and the package
// manager's view of the app.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Android.Content
{
	public abstract partial class Context
	{
		public virtual void StartActivity(Intent intent) => Android.StandIn.Activities.Start(intent, this as Android.App.Activity, -1);

		public void StartActivity(Type type) => StartActivity(new Intent(this, type));

		public virtual Android.Content.PM.PackageManager PackageManager => new Android.Content.PM.PackageManager();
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

	[Flags]
	public enum PackageInfoFlags
	{
	}

	public class PackageInfo : Java.Lang.Object
	{
		public string VersionName { get; set; }
	}

	public class PackageManager : Java.Lang.Object
	{
		internal PackageManager() { }

		/// <summary>The installed package, as the AndroidManifest.xml beside the app declares it.</summary>
		public virtual PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
		{
			var folder = System.IO.Path.GetDirectoryName(Android.StandIn.AppResources.App.Location);
			var manifest = XDocument.Load(System.IO.Path.Combine(folder, "AndroidManifest.xml")).Root;
			if ((string)manifest.Attribute("package") != packageName)
				throw new ArgumentException("package not installed: " + packageName);
			XNamespace android = "http://schemas.android.com/apk/res/android";
			return new PackageInfo { VersionName = (string)manifest.Attribute(android + "versionName") };
		}
	}
}
