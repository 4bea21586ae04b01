// The stand-in phone's activity manager: the back stack of activities, their lifecycle order, the
// results they hand back, and the dialogs they show. Every step runs on the UI thread.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;

namespace Android.StandIn
{
	public static class Activities
	{
		static readonly List<Activity> stack = new List<Activity>();
		static readonly List<Dialog> dialogs = new List<Dialog>();

		/// <summary>The activity in front, or null when the app has no activity left.</summary>
		public static Activity Foreground => UiThread.Invoke(() => stack.LastOrDefault());

		/// <summary>The showing dialogs of the activity in front, the newest last.</summary>
		public static IReadOnlyList<Dialog> Dialogs => UiThread.Invoke(() =>
		{
			var top = stack.LastOrDefault();
			return dialogs.Where(d => d.context == top).ToArray();
		});

		/// <summary>Queues the start of an activity, as startActivity does.</summary>
		internal static void Start(Intent intent, Activity caller, int requestCode)
		{
			if (intent.Component == null)
				throw new ActivityNotFoundException("No Activity found to handle " + intent);
			UiThread.Post(() => Launch(intent, caller, requestCode));
		}

		static void Launch(Intent intent, Activity caller, int requestCode)
		{
			var below = stack.LastOrDefault();
			below?.PerformPause();
			var activity = (Activity)Activator.CreateInstance(intent.Component);
			activity.Intent = intent;
			activity.caller = caller;
			activity.requestCode = requestCode;
			stack.Add(activity);
			activity.PerformCreate();
			activity.PerformStart(false);
			activity.PerformResume();
			if (below != null)
			{
				below.PerformStop();
				// A NoHistory activity leaves the stack as soon as another one covers it.
				if (below.Declaration.NoHistory && !below.IsFinishing)
					below.Finish();
			}
		}

		internal static void Close(Activity activity)
		{
			if (!stack.Contains(activity))
				return;
			var wasTop = stack.Last() == activity;
			activity.PerformPause();
			stack.Remove(activity);
			foreach (var dialog in dialogs.Where(d => d.context == activity).ToArray())
				dialogs.Remove(dialog);
			if (wasTop && stack.Count > 0)
			{
				var below = stack.Last();
				if (activity.requestCode >= 0 && activity.caller == below)
					below.DeliverResult(activity.requestCode, activity.resultCode, activity.resultData);
				below.PerformStart(true);
				below.PerformResume();
			}
			activity.PerformStop();
			activity.PerformDestroy();
		}

		internal static void Shown(Dialog dialog)
		{
			dialogs.Remove(dialog);
			dialogs.Add(dialog);
		}

		internal static void Hidden(Dialog dialog) => dialogs.Remove(dialog);

		/// <summary>
		/// The back key: cancels the newest dialog when it may be cancelled (a dialog that may not
		/// ignores it), otherwise goes back from the activity in front.
		/// </summary>
		public static void Back() => UiThread.Invoke(() =>
		{
			var dialog = Dialogs.LastOrDefault();
			if (dialog != null)
			{
				if (dialog.cancelable)
					dialog.PerformCancel();
				return;
			}
			stack.LastOrDefault()?.OnBackPressed();
		});

		/// <summary>Starts an activity as the launcher does, with a fresh intent.</summary>
		public static void Launch(Type activity) =>
			UiThread.Invoke(() => Start(new Intent(Application.Context, activity), null, -1));

		/// <summary>Closes every activity, as when the app's task is removed.</summary>
		public static void CloseAll() => UiThread.Invoke(() =>
		{
			foreach (var activity in stack.ToArray().Reverse())
				Close(activity);
			dialogs.Clear();
		});
	}
}
