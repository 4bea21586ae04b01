// Stand-in for AndroidX Core's FileProvider, the content provider that shares the app's files.
namespace AndroidX.Core.Content
{
	public class FileProvider : Android.Content.ContentProvider
	{
	}
}

namespace Android.Content
{
	public abstract class ContentProvider : Java.Lang.Object
	{
	}
}
