// Stand-in for Microsoft App Center and its Crashes module: each call prints one log line and
// does nothing else.
using System;
using System.Linq;

namespace Microsoft.AppCenter
{
	public static class AppCenter
	{
		public static void Start(string appSecret, params Type[] services)
		{
			Android.Util.Log.Info("AppCenter", $"Start {appSecret} [{string.Join(", ", services.Select(s => s.Name))}]");
		}
	}
}

namespace Microsoft.AppCenter.Crashes
{
	public class Crashes
	{
	}
}
