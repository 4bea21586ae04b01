// Analytics stand-in for the members of the Mixpanel binding's MixpanelAPI that the app calls.
// Each call logs one line and does nothing else.
using System.Collections.Generic;
using System.Linq;

namespace Xam.Plugin.Mixpanel.Android.MPMetrics
{
	public partial class MixpanelAPI
	{
		const string Tag = "Mixpanel";
		static readonly Dictionary<string, MixpanelAPI> instances = new Dictionary<string, MixpanelAPI>();
		readonly string token;

		MixpanelAPI(string token) { this.token = token; }

		public static MixpanelAPI GetInstance(global::Android.Content.Context context, string token)
		{
			lock (instances)
			{
				if (!instances.TryGetValue(token, out var api))
					instances[token] = api = new MixpanelAPI(token);
				return api;
			}
		}

		public void Track(string eventName)
		{
			// Only writes a log line here, while the real MixpanelAPI queues the event and sends
			// it to Mixpanel's servers.
			global::Android.Util.Log.Info(Tag, $"track {eventName}");
		}

		public void TrackMap(string eventName, IDictionary<string, Java.Lang.Object> properties)
		{
			var shown = properties == null ? "" : string.Join(", ", properties.Select(p => $"{p.Key}={Show(p.Value)}"));
			global::Android.Util.Log.Info(Tag, $"track {eventName} {{{shown}}}");
		}

		static string Show(Java.Lang.Object value) => value?.Value is string[] list ? "[" + string.Join(",", list) + "]" : value?.ToString();
	}
}
