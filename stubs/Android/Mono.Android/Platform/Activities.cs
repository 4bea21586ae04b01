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

		/// <summary>The open context menu and where its chosen item goes; closed by a pick or by back.</summary>
		public static (Menu menu, Func<Android.Views.IMenuItem, bool> select) ContextMenu { get; internal set; }

		/// <summary>The activity in front, or null when the app has no activity left.</summary>
		public static Activity Foreground => UiThread.Invoke(() => stack.LastOrDefault());

		/// <summary>The showing dialogs of the activity in front, the newest last.</summary>
		public static IReadOnlyList<Dialog> Dialogs => UiThread.Invoke(() =>
		{
			var top = stack.LastOrDefault();
			return dialogs.Where(d => d.context == top).ToArray();
		});

		/// <summary>Queues the start of an activity, as startActivity does.</summary>
		internal static void Start(Intent intent, Activity caller, int requestCode, AndroidX.Fragment.App.Fragment fragment = null)
		{
			if (intent.Component == null)
			{
				if (intent.Action == null)
					throw new ActivityNotFoundException("No Activity found to handle " + intent);
				// A system action (chooser, file or folder picker, Bluetooth, a web page) waits for
				// the user's answer on the device.
				UiThread.Post(() => Request = new SystemRequest(intent, caller, requestCode, fragment));
				return;
			}
			UiThread.Post(() => Launch(intent, caller, requestCode, fragment));
		}

		static void Launch(Intent intent, Activity caller, int requestCode, AndroidX.Fragment.App.Fragment fragment = null)
		{
			var below = stack.LastOrDefault();
			below?.PerformPause();
			ContextMenu = default;
			var activity = (Activity)Activator.CreateInstance(intent.Component);
			activity.Intent = intent;
			activity.caller = caller;
			activity.requestCode = requestCode;
			activity.callerFragment = fragment;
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
					Deliver(below, activity.callerFragment, activity.requestCode, activity.resultCode, activity.resultData);
				below.PerformStart(true);
				below.PerformResume();
			}
			activity.PerformStop();
			activity.PerformDestroy();
		}

		/// <summary>The system action waiting for the user's answer, or null.</summary>
		public static SystemRequest Request { get; private set; }

		/// <summary>
		/// Answers the waiting system action: "cancel", "ok", or a file or folder path, which comes
		/// back as the result's file:// Data. The result goes to the activity or fragment that asked.
		/// </summary>
		public static void Answer(string answer) => UiThread.Invoke(() =>
		{
			var request = Request ?? throw new InvalidOperationException("nothing is waiting for an answer");
			Request = null;
			var result = answer == "cancel" ? Result.Canceled : Result.Ok;
			Intent data = null;
			if (answer != "cancel" && answer != "ok")
				data = new Intent { Data = Android.Net.Uri.FromFile(new Java.IO.File(answer)) };
			Answered?.Invoke(request.Intent, result);
			if (request.RequestCode >= 0 && request.Caller != null && stack.Contains(request.Caller))
				Deliver(request.Caller, request.Fragment, request.RequestCode, result, data);
		});

		/// <summary>A result for the activity that asked, or for its fragment when a fragment asked.</summary>
		static void Deliver(Activity caller, AndroidX.Fragment.App.Fragment fragment, int requestCode, Result result, Intent data)
		{
			if (fragment != null)
				fragment.OnActivityResult(requestCode, (int)result, data);
			else
				caller.DeliverResult(requestCode, result, data);
		}

		/// <summary>Tells the stand-ins that a system action was answered (before the app hears of it).</summary>
		public static event Action<Intent, Result> Answered;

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
			if (ContextMenu.menu != null)
			{
				ContextMenu = default;
				return;
			}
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

namespace Android.StandIn
{
	public sealed record SystemRequest(Intent Intent, Activity Caller, int RequestCode, AndroidX.Fragment.App.Fragment Fragment);
}
