// Stand-in for Android.Content.PM.PackageManager and Android.Manifest: the app's package and
// permissions as its AndroidManifest.xml, beside the app's Resources folder, declares them.
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Android
{
	public sealed class Manifest : Java.Lang.Object
	{
		public static class Permission
		{
			public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
		}

		internal static XElement Root =>
			XDocument.Load(Path.Combine(Path.GetDirectoryName(Android.StandIn.AppResources.Folder("Resources")), "AndroidManifest.xml")).Root;

		internal static bool Declares(string permission) =>
			Root.Elements("uses-permission").Any(e => (string)e.Attribute(XNamespace.Get("http://schemas.android.com/apk/res/android") + "name") == permission);
	}
}

namespace Android.Content
{
	public abstract partial class Context
	{
		public virtual Android.Content.PM.PackageManager PackageManager => Android.Content.PM.PackageManager.Default;
	}
}

namespace Android.Content.PM
{
	public enum PackageInfoFlags
	{
	}

	public class PackageInfo : Java.Lang.Object
	{
		public string VersionName { get; set; }
	}

	public abstract class PackageManager : Java.Lang.Object
	{
		internal static readonly PackageManager Default = new Manifest();

		public abstract PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags);

		sealed class Manifest : PackageManager
		{
			public override PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
			{
				var manifest = Android.Manifest.Root;
				// Only the app's own package is known here, and any other name throws, even one
				// that is installed on a phone.
				if ((string)manifest.Attribute("package") != packageName)
					throw new NameNotFoundException(packageName);
				return new PackageInfo { VersionName = (string)manifest.Attribute(XNamespace.Get("http://schemas.android.com/apk/res/android") + "versionName") };
			}
		}

		public class NameNotFoundException : Java.Lang.Exception
		{
			public NameNotFoundException(string name) : base(name) { }
		}
	}
}
