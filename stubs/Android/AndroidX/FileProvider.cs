// Stand-in for AndroidX Core's FileProvider, the content provider that shares the app's files:
// content://<authority>/<root name>/<path> addresses for the files under the roots that the
// provider's paths file (its FILE_PROVIDER_PATHS meta-data, in Resources/xml) names.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;

namespace AndroidX.Core.Content
{
	public class FileProvider : Android.Content.ContentProvider
	{
		public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file)
		{
			foreach (var (name, root) in Roots(context, authority))
			{
				// Paths are made absolute but symbolic links are not resolved. AndroidX compares
				// canonical paths, so here a file reached through a link into a root may find no
				// root.
				var relative = Path.GetRelativePath(root, file.AbsolutePath);
				if (relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar) && !Path.IsPathRooted(relative))
					return Android.Net.Uri.Parse($"content://{authority}/{name}/{string.Join("/", relative.Split(Path.DirectorySeparatorChar).Select(System.Uri.EscapeDataString))}");
			}
			throw new Java.Lang.IllegalArgumentException("Failed to find configured root that contains " + file.AbsolutePath);
		}

		/// <summary>The file a content:// address of the app's provider stands for.</summary>
		internal static string PathOf(Android.Net.Uri uri)
		{
			var address = new System.Uri(uri.ToString());
			var parts = address.AbsolutePath.TrimStart('/').Split('/', 2);
			var root = Roots(Application.Context, address.Host).FirstOrDefault(r => r.name == parts[0]).root
				?? throw new FileNotFoundException("no root " + parts[0] + " in " + uri);
			return Path.Combine(root, System.Uri.UnescapeDataString(parts[1]));
		}

		static IEnumerable<(string name, string root)> Roots(Android.Content.Context context, string authority)
		{
			var provider = Android.StandIn.AppResources.App.GetTypes()
				.FirstOrDefault(t => t.GetCustomAttribute<ContentProviderAttribute>()?.Authorities.Contains(authority) == true)
				?? throw new Java.Lang.IllegalArgumentException("Couldn't find meta-data for provider with authority " + authority);
			var paths = provider.GetCustomAttributes<MetaDataAttribute>().First(m => m.Name == "android.support.FILE_PROVIDER_PATHS").Resource;
			var file = Path.Combine(Android.StandIn.AppResources.Folder("Resources"), "xml", paths.Substring("@xml/".Length) + ".xml");
			foreach (var element in XDocument.Load(file).Root.Elements())
			{
				// Only files-path, cache-path and external-files-path elements give roots in this
				// stub. AndroidX FileProvider also maps external-path, external-cache-path,
				// root-path and the other path elements, and all of those are skipped here.
				var folder = element.Name.LocalName switch
				{
					"files-path" => context.FilesDir,
					"cache-path" => context.CacheDir,
					"external-files-path" => context.GetExternalFilesDir(null),
					_ => null,
				};
				if (folder != null)
					yield return ((string)element.Attribute("name"), Path.GetFullPath(Path.Combine(folder.AbsolutePath, (string)element.Attribute("path") ?? "")));
			}
		}
	}
}

namespace Android.Content
{
	public abstract class ContentProvider : Java.Lang.Object
	{
	}
}
