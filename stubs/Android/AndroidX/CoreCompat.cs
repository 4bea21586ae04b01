// Stand-in for AndroidX Core's ContextCompat and ActivityCompat permission calls: the phone grants
// each permission the app's manifest declares and refuses the others.
using System.Linq;
using Android.Content.PM;

namespace AndroidX.Core.Content
{
	public class ContextCompat : Java.Lang.Object
	{
		public static Permission CheckSelfPermission(Android.Content.Context context, string permission) =>
			Android.Manifest.Declares(permission) ? Permission.Granted : Permission.Denied;
	}
}

namespace AndroidX.Core.App
{
	public class ActivityCompat : Java.Lang.Object
	{
		/// <summary>The answer comes back to the activity once the current UI message is done.</summary>
		public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode) =>
			Android.StandIn.UiThread.Post(() => activity.OnRequestPermissionsResult(requestCode, permissions,
				permissions.Select(p => Content.ContextCompat.CheckSelfPermission(activity, p)).ToArray()));
	}
}
