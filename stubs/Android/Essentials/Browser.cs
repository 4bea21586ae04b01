// Stand-in for Xamarin.Essentials' Browser: the page opens in the phone's browser through a
// view-URL intent, which the device shows as a system request.
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace Xamarin.Essentials
{
	public enum BrowserLaunchMode
	{
		SystemPreferred = 0,
	}

	public static class Browser
	{
		public static Task OpenAsync(string uri, BrowserLaunchMode launchMode)
		{
			Application.Context.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri)));
			return Task.CompletedTask;
		}
	}
}
