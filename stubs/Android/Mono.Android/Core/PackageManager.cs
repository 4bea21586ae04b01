// Stand-in for Android.Content.PM.PackageManager: the app's package as its AndroidManifest.xml,
// beside the app's Resources folder, declares it.
using System.IO;
using System.Xml.Linq;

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
				var file = Path.Combine(Path.GetDirectoryName(Android.StandIn.AppResources.Folder("Resources")), "AndroidManifest.xml");
				var manifest = XDocument.Load(file).Root;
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
