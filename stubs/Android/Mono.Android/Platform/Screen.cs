// The stand-in phone's screen: what the activity in front shows (its title, its visible views,
// its open dialog), and the user's touches on it. Every read and touch runs on the UI thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Views;
using Android.Widget;

namespace Android.StandIn
{
	public static class Screen
	{
		/// <summary>The screen as text: title, then one line per visible view, then the dialog.</summary>
		public static string Describe() => UiThread.Invoke(() =>
		{
			var text = new StringBuilder();
			var activity = Activities.Foreground;
			if (activity == null)
				return "(home screen: the app has no activity)\n";
			var bar = (activity as AndroidX.AppCompat.App.AppCompatActivity)?.SupportActionBar;
			text.Append($"== {activity.GetType().Name}: {bar?.Title ?? activity.Declaration.Label}");
			if (bar?.NavigationMode == AndroidX.AppCompat.App.ActionBar.NavigationModeTabs)
				text.Append("  [tabs]");
			text.AppendLine();
			if (activity.content != null)
				Describe(activity.content, 1, text);
			foreach (var dialog in Activities.Dialogs)
				DescribeDialog(dialog, text);
			return text.ToString();
		});

		static void Describe(View view, int depth, StringBuilder text)
		{
			if (view.Visibility != ViewStates.Visible)
				return;
			text.Append(new string(' ', depth * 2)).Append(IdName(view) ?? "-").Append(' ').Append(view.GetType().Name);
			if (view is TextView tv && !string.IsNullOrEmpty(tv.Text))
				text.Append(" \"").Append(Quote(tv.Text)).Append('"');
			if (view is CompoundButton cb)
				text.Append(cb.Checked ? " [checked]" : " [unchecked]");
			if (!view.Enabled)
				text.Append(" [disabled]");
			text.AppendLine();
			foreach (var child in view.Children)
				Describe(child, depth + 1, text);
		}

		static void DescribeDialog(Dialog dialog, StringBuilder text)
		{
			text.AppendLine($"  ## dialog: {Quote(dialog.title)}{(dialog.cancelable ? "" : " [not cancelable]")}");
			if (dialog is AndroidX.AppCompat.App.AlertDialog alert)
			{
				if (alert.message != null)
					text.AppendLine($"     message: {Quote(alert.message)}");
				for (var i = 0; i < alert.items.Count; i++)
					text.AppendLine($"     item {i}: {Quote(alert.items[i])}");
				if (alert.buttons.Count > 0)
					text.AppendLine("     buttons: " + string.Join(" | ", alert.buttons.Select(b => $"[{b.text}]")));
			}
		}

		static string Quote(string s) => s?.Replace("\n", "\\n");

		static string IdName(View view) => view.Id == View.NoId ? null : AppResources.IdName(view.Id) ?? view.Id.ToString();

		static IEnumerable<View> Visible(View view)
		{
			if (view == null || view.Visibility != ViewStates.Visible)
				yield break;
			yield return view;
			foreach (var child in view.Children)
				foreach (var v in Visible(child))
					yield return v;
		}

		/// <summary>
		/// Taps the visible view named by its id, or else by its text (whole, or a part of it
		/// when only one view's text holds that part). A dialog in front takes every touch.
		/// </summary>
		public static void Tap(string idOrText) => UiThread.Invoke(() =>
		{
			var activity = Activities.Foreground ?? throw new InvalidOperationException("no activity in front");
			if (Activities.Dialogs.Count > 0)
				throw new InvalidOperationException("a dialog is in front: " + Activities.Dialogs.Last().title);
			var views = Visible(activity.content).ToList();
			var matches = views.Where(v => IdName(v) == idOrText).ToList();
			if (matches.Count == 0)
				matches = views.Where(v => v is TextView t && string.Equals(t.Text, idOrText, StringComparison.OrdinalIgnoreCase)).ToList();
			if (matches.Count == 0)
				matches = views.Where(v => v is TextView t && t.Text.Contains(idOrText, StringComparison.OrdinalIgnoreCase)).ToList();
			if (matches.Count != 1)
				throw new InvalidOperationException(matches.Count == 0 ? "no visible view: " + idOrText : "more than one view matches: " + idOrText);
			var view = matches[0];
			if (!view.Enabled)
				throw new InvalidOperationException("view is disabled: " + idOrText);
			if (view is CompoundButton cb)
				cb.Checked = !cb.Checked;
			view.PerformClick();
		});

		/// <summary>The newest open dialog of the activity in front, or null.</summary>
		public static OpenDialog Dialog() => UiThread.Invoke(() =>
		{
			var dialog = Activities.Dialogs.LastOrDefault();
			if (dialog == null)
				return null;
			var alert = dialog as AndroidX.AppCompat.App.AlertDialog;
			return new OpenDialog(dialog.title, alert?.message, alert?.items.ToArray() ?? new string[0],
				alert?.buttons.Select(b => b.text).ToArray() ?? new string[0], dialog.cancelable);
		});

		/// <summary>Presses the button of the newest dialog whose text is given.</summary>
		public static void PressDialogButton(string text) => UiThread.Invoke(() =>
		{
			var dialog = Activities.Dialogs.LastOrDefault() as AndroidX.AppCompat.App.AlertDialog
				?? throw new InvalidOperationException("no dialog with buttons is open");
			var button = dialog.buttons.FirstOrDefault(b => string.Equals(b.text, text, StringComparison.OrdinalIgnoreCase));
			if (button.text == null)
				throw new InvalidOperationException($"the dialog has no button \"{text}\"");
			dialog.Press(button.which);
		});
	}

	public sealed record OpenDialog(string Title, string Message, string[] Items, string[] Buttons, bool Cancelable);
}
