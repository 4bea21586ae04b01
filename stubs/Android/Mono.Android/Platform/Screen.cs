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
			if (bar != null && !bar.IsShowing)
				text.Append("  [bar hidden]");
			else if (bar?.NavigationMode == AndroidX.AppCompat.App.ActionBar.NavigationModeTabs)
				text.Append("  tabs: " + string.Join(" | ", bar.tabs.Select(t => t == bar.SelectedTab ? $"[{t.Text}]" : t.Text)));
			text.AppendLine();
			if (activity.content != null)
				Describe(activity.content, 1, text);
			foreach (var dialog in Activities.Dialogs)
				DescribeDialog(dialog, text);
			if (Activities.ContextMenu.menu != null)
				text.AppendLine("  ## context menu: " + string.Join(" | ", Activities.ContextMenu.menu.Items.Select(i => i.TitleFormatted)));
			if (Activities.Request != null)
				DescribeRequest(Activities.Request.Intent, text);
			return text.ToString();
		});

		static void Describe(View view, int depth, StringBuilder text, string prefix = "")
		{
			if (view.Visibility != ViewStates.Visible)
				return;
			text.Append(new string(' ', depth * 2)).Append(prefix).Append(IdName(view) ?? "-").Append(' ').Append(view.GetType().Name);
			if (view is TextView tv && !string.IsNullOrEmpty(tv.Text))
				text.Append(" \"").Append(Quote(tv.Text)).Append('"');
			if (view is CompoundButton cb)
				text.Append(cb.Checked ? " [checked]" : " [unchecked]");
			if (view is CheckedTextView ctv)
				text.Append(ctv.Checked ? " [checked]" : " [unchecked]");
			if (view is NumberPicker picker)
				text.Append($" = \"{Quote(picker.Shown)}\"");
			if (view is ImageView image && image.ImageResource != 0)
				text.Append(" image=" + (AppResources.Name("Drawable", image.ImageResource) ?? image.ImageResource.ToString()));
			if (view.Background is Android.Graphics.Drawables.ColorDrawable background)
				text.Append(" background=" + background.Color);
			if (!view.Enabled)
				text.Append(" [disabled]");
			text.AppendLine();
			foreach (var line in view.Details)
				text.Append(new string(' ', depth * 2 + 2)).AppendLine(Quote(line));
			var rows = view is ListView list ? list.Rows : null;
			var position = 0;
			foreach (var child in rows ?? view.Children)
				Describe(child, depth + 1, text, rows != null ? $"[{position++}] " : "");
		}

		static void DescribeDialog(Dialog dialog, StringBuilder text)
		{
			text.AppendLine($"  ## dialog: {Quote(dialog.title)}{(dialog.cancelable ? "" : " [not cancelable]")}");
			if (dialog is AndroidX.AppCompat.App.AlertDialog alert)
			{
				if (alert.message != null)
					text.AppendLine($"     message: {Quote(alert.message)}");
				for (var i = 0; i < alert.items.Count; i++)
					text.AppendLine($"     item {i}: {Quote(alert.items[i])}{(i == alert.checkedItem ? " (chosen)" : "")}");
				if (alert.view != null)
					Describe(alert.view, 3, text);
				if (alert.buttons.Count > 0)
					text.AppendLine("     buttons: " + string.Join(" | ", alert.buttons.Select(b => $"[{b.text}]{(alert.IsEnabled(b.which) ? "" : " (disabled)")}")));
			}
		}

		/// <summary>A system screen over the app: a chooser and what it would send, or a picker.</summary>
		static void DescribeRequest(Android.Content.Intent intent, StringBuilder text)
		{
			var title = intent.Extras.GetString(Android.Content.Intent.ExtraTitle);
			if (intent.Action == Android.Content.Intent.ActionChooser)
			{
				text.AppendLine($"  ## chooser: {Quote(title)}");
				intent = (Android.Content.Intent)intent.Extras.Get(Android.Content.Intent.ExtraIntent);
				text.AppendLine($"     action: {intent.Action}");
			}
			else
				text.AppendLine($"  ## system request: {intent.Action}{(title != null ? " \"" + Quote(title) + "\"" : "")}");
			if (intent.Type != null)
				text.AppendLine($"     type: {intent.Type}");
			if (intent.Data != null)
				text.AppendLine($"     data: {intent.Data}");
			foreach (var key in intent.Extras.values.Keys.Where(k => k != Android.Content.Intent.ExtraTitle))
			{
				var value = intent.Extras.values[key];
				var name = key.Substring(key.LastIndexOf('.') + 1).ToLowerInvariant();
				// Attachments one a line, each with the size of the file it stands for.
				var uris = (value as IEnumerable<Android.OS.IParcelable>)?.OfType<Android.Net.Uri>().ToList();
				if (uris?.Count > 0)
				{
					text.AppendLine($"     {name}: {uris.Count} file(s)");
					foreach (var uri in uris)
					{
						var file = new System.IO.FileInfo(uri.Scheme == "content" ? AndroidX.Core.Content.FileProvider.PathOf(uri) : uri.Path);
						text.AppendLine($"       {uri} ({(file.Exists ? file.Length + " bytes" : "missing")})");
					}
					continue;
				}
				var shown = value is string s ? s : value is System.Collections.IEnumerable items
					? string.Join(", ", items.Cast<object>()) : value?.ToString();
				text.AppendLine($"     {name}: {Quote(shown)}");
			}
			text.AppendLine("     (answer <path|ok|cancel>)");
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
		/// <summary>
		/// The visible view named by its id, or else by its text (whole, or a part of it when only
		/// one view's text holds that part), in the newest dialog's view or else the activity.
		/// </summary>
		static View Find(string idOrText, bool enabled = true)
		{
			var activity = Activities.Foreground ?? throw new InvalidOperationException("no activity in front");
			if (Activities.Request != null || Activities.ContextMenu.menu != null)
				throw new InvalidOperationException("a system screen or menu is in front");
			var dialog = Activities.Dialogs.LastOrDefault();
			if (dialog != null && (dialog as AndroidX.AppCompat.App.AlertDialog)?.view == null)
				throw new InvalidOperationException("a dialog is in front: " + dialog.title);
			var views = Visible(dialog != null ? ((AndroidX.AppCompat.App.AlertDialog)dialog).view : activity.content).ToList();
			var matches = views.Where(v => IdName(v) == idOrText).ToList();
			if (matches.Count == 0)
				matches = views.Where(v => v is TextView t && string.Equals(t.Text, idOrText, StringComparison.OrdinalIgnoreCase)).ToList();
			if (matches.Count == 0)
				matches = views.Where(v => v is TextView t && t.Text.Contains(idOrText, StringComparison.OrdinalIgnoreCase)).ToList();
			if (matches.Count != 1)
				throw new InvalidOperationException(matches.Count == 0 ? "no visible view: " + idOrText : "more than one view matches: " + idOrText);
			if (enabled && !matches[0].Enabled)
				throw new InvalidOperationException("view is disabled: " + idOrText);
			return matches[0];
		}

		/// <summary>Taps a view (a check box or radio button changes its state first), or an action-bar tab by its text.</summary>
		public static void Tap(string idOrText) => UiThread.Invoke(() =>
		{
			var bar = (Activities.Foreground as AndroidX.AppCompat.App.AppCompatActivity)?.SupportActionBar;
			var tab = bar?.NavigationMode == AndroidX.AppCompat.App.ActionBar.NavigationModeTabs && bar.IsShowing && Activities.Dialogs.Count == 0
				? bar.tabs.FirstOrDefault(t => string.Equals(t.Text, idOrText, StringComparison.OrdinalIgnoreCase)) : null;
			if (tab != null)
			{
				bar.SelectTab(tab);
				return;
			}
			var view = Find(idOrText);
			if (view is RadioButton radio)
				radio.Checked = true;
			else if (view is CompoundButton cb)
				cb.Checked = !cb.Checked;
			view.PerformClick();
		});

		public static void LongTap(string idOrText) => UiThread.Invoke(() =>
		{
			if (!Find(idOrText).PerformLongClick())
				throw new InvalidOperationException("the view takes no long press: " + idOrText);
		});

		/// <summary>Types into an edit field: its whole text becomes the given text.</summary>
		public static void Type(string id, string text) => UiThread.Invoke(() =>
		{
			if (Find(id) is not EditText edit)
				throw new InvalidOperationException("not an edit field: " + id);
			edit.Text = text;
		});

		/// <summary>Turns a number picker's wheel to a value, given as a number or as the text the wheel shows.</summary>
		public static void Pick(string id, string value) => UiThread.Invoke(() =>
		{
			if (Find(id) is not NumberPicker picker)
				throw new InvalidOperationException("not a number picker: " + id);
			var shown = picker.GetDisplayedValues();
			var index = shown == null ? -1 : Array.IndexOf(shown, value);
			picker.Pick(index >= 0 ? picker.MinValue + index : int.Parse(value));
		});

		/// <summary>A pinch on a view: below 1 the fingers close, above 1 they spread.</summary>
		public static void Pinch(string id, float scale) => UiThread.Invoke(() =>
			Find(id).DispatchTouchEvent(new MotionEvent(0, 0, scale)));

		/// <summary>A tap (or long press) on the row at a position of a list, headers counted.</summary>
		public static void Item(string listId, int position, bool longPress) => UiThread.Invoke(() =>
		{
			if (Find(listId) is not ListView list)
				throw new InvalidOperationException("not a list: " + listId);
			var rows = list.Rows;
			if (position < 0 || position >= rows.Count)
				throw new InvalidOperationException($"the list has no row {position}");
			if (longPress)
				list.PerformItemLongClick(rows[position], position);
			else if (list.IsRowEnabled(position))
				list.PerformItemClick(rows[position], position, position);
		});

		/// <summary>The options menu's item titles, or a press on the one with that title.</summary>
		public static string Menu(string title) => UiThread.Invoke(() =>
		{
			var activity = Activities.Foreground ?? throw new InvalidOperationException("no activity in front");
			var menu = new Menu();
			activity.OnCreateOptionsMenu(menu);
			if (string.IsNullOrEmpty(title))
				return "menu: " + string.Join(" | ", menu.Items.Select(i => i.TitleFormatted));
			activity.OnOptionsItemSelected(menu.Find(title));
			return null;
		});

		/// <summary>Picks an item of the open context menu.</summary>
		public static void ContextItem(string title) => UiThread.Invoke(() =>
		{
			var (menu, select) = Activities.ContextMenu;
			if (menu == null)
				throw new InvalidOperationException("no context menu is open");
			var item = menu.Find(title);
			Activities.ContextMenu = default;
			select(item);
		});

		/// <summary>The up arrow of the action bar.</summary>
		public static void Up() => UiThread.Invoke(() =>
		{
			var activity = Activities.Foreground as AndroidX.AppCompat.App.AppCompatActivity;
			if (activity == null || !activity.SupportActionBar.homeAsUp)
				throw new InvalidOperationException("the screen has no up arrow");
			if (!activity.OnOptionsItemSelected(new Menu().Add(0, Android.Resource.Id.Home, 0, "up")))
				activity.OnSupportNavigateUp();
		});

		/// <summary>A hardware key press, as the activity in front receives it.</summary>
		public static void Key(Keycode key) => UiThread.Invoke(() =>
			Activities.Foreground?.OnKeyDown(key, new KeyEvent(0, key)));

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
			var item = dialog.items.FindIndex(i => string.Equals(i, text, StringComparison.OrdinalIgnoreCase));
			if (button.text != null)
				dialog.Press(button.which);
			else if (item >= 0)
				dialog.PressItem(item);
			else
				throw new InvalidOperationException($"the dialog has no button or item \"{text}\"");
		});
	}

	public sealed record OpenDialog(string Title, string Message, string[] Items, string[] Buttons, bool Cancelable);
}
