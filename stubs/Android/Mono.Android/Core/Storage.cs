// Stand-in for Android's ContentResolver (streams of file:// addresses and of the app's
// FileProvider content:// addresses), AssetManager (the files in Assets/ beside the app) and
// Environment's shared storage (always mounted, under the device data folder).
using System.IO;

namespace Android.Content
{
	public abstract partial class Context
	{
		public virtual ContentResolver ContentResolver => ContentResolver.Default;

		public virtual Android.Content.Res.AssetManager Assets => Android.Content.Res.AssetManager.Default;
	}

	public class ContentResolver : Java.Lang.Object
	{
		internal static readonly ContentResolver Default = new ContentResolver();

		public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(PathOf(uri));

		/// <summary>Mode "w": the file is written afresh.</summary>
		public Stream OpenOutputStream(Android.Net.Uri uri, string mode) => new FileStream(PathOf(uri), FileMode.Create, FileAccess.Write);

		static string PathOf(Android.Net.Uri uri) => uri.Scheme == "content" ? AndroidX.Core.Content.FileProvider.PathOf(uri) : uri.Path;
	}
}

namespace Android.Content.Res
{
	public sealed class AssetManager : Java.Lang.Object
	{
		internal static readonly AssetManager Default = new AssetManager();

		public Stream Open(string fileName) => File.OpenRead(Path.Combine(Android.StandIn.AppResources.Folder("Assets"), fileName));
	}
}

namespace Android.OS
{
	public static class Environment
	{
		public const string MediaMounted = "mounted";

		public static string ExternalStorageState => MediaMounted;

		public static Java.IO.File GetExternalStoragePublicDirectory(string type) =>
			new Java.IO.File(Path.Combine(DeviceData.Root, "external", "public", type));
	}
}
