// Stand-in for AndroidX LocalBroadcastManager: intents sent inside the app reach the receivers
// registered for their action, on the UI thread.
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace AndroidX.LocalBroadcastManager.Content
{
	public sealed class LocalBroadcastManager : Java.Lang.Object
	{
		static readonly LocalBroadcastManager instance = new LocalBroadcastManager();
		readonly List<(BroadcastReceiver receiver, IntentFilter filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();
		Context context;

		public static LocalBroadcastManager GetInstance(Context context)
		{
			instance.context = context.ApplicationContext ?? context;
			return instance;
		}

		public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
		{
			lock (receivers)
				receivers.Add((receiver, filter));
		}

		public void UnregisterReceiver(BroadcastReceiver receiver)
		{
			lock (receivers)
				receivers.RemoveAll(r => r.receiver == receiver);
		}

		public bool SendBroadcast(Intent intent)
		{
			BroadcastReceiver[] targets;
			// Only the filter's actions are matched. AndroidX also checks the intent's type,
			// scheme, data and categories against the filter.
			lock (receivers)
				targets = receivers.Where(r => r.filter.Actions.Contains(intent.Action)).Select(r => r.receiver).ToArray();
			foreach (var receiver in targets)
				Android.StandIn.UiThread.Post(() => receiver.OnReceive(context, intent));
			return targets.Length > 0;
		}
	}
}
