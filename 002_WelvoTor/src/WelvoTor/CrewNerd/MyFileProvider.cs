/*
 * Shares app files as content URIs under this authority; because it is not exported, other apps
 * reach them only through granted URI permissions.
 */
using Android.App;
using Android.Content;
using AndroidX.Core.Content;

namespace WelvoTor.CrewNerd
{
    [ContentProvider( new[] { "com.welvotor.crewnerd.provider" }, Exported = false, GrantUriPermissions = true )]
    [MetaData( "android.support.FILE_PROVIDER_PATHS", Resource = "@xml/filepaths" )]
    public class MyFileProvider : FileProvider { }
}
