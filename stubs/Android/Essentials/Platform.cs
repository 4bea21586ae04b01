// Stand-in for Xamarin.Essentials' Android platform hooks: Init remembers the current activity,
// and permission results are handed on to the requests Essentials is waiting for (none here).
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
	public static class Platform
	{
		public static Activity CurrentActivity { get; private set; }

		public static void Init(Activity activity, Bundle bundle)
		{
			CurrentActivity = activity;
		}

		public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
		{
		}
	}
}
