// Stand-in for AndroidX DocumentFile: a folder the user picked through the open-document-tree
// request (a file:// address on this phone) and the files created in it.
using System.IO;

namespace AndroidX.DocumentFile.Provider
{
	public abstract class DocumentFile : Java.Lang.Object
	{
		public abstract Android.Net.Uri Uri { get; }

		public abstract DocumentFile CreateFile(string mimeType, string displayName);

		public static DocumentFile FromTreeUri(Android.Content.Context context, Android.Net.Uri treeUri) => new TreeFile(treeUri.Path);

		sealed class TreeFile : DocumentFile
		{
			readonly string path;

			public TreeFile(string path) { this.path = path; }

			public override Android.Net.Uri Uri => Android.Net.Uri.FromFile(new Java.IO.File(path));

			/// <summary>A new empty file of that name in this folder.</summary>
			public override DocumentFile CreateFile(string mimeType, string displayName)
			{
				var file = Path.Combine(path, displayName);
				File.WriteAllBytes(file, new byte[0]);
				return new TreeFile(file);
			}
		}
	}
}
