// Stand-in for AndroidX AppCompat and Fragment's activity classes (AppCompatActivity,
// FragmentActivity), the support action bar and AppCompat's AlertDialog with its Builder.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics.Drawables;

namespace AndroidX.AppCompat.App
{
	public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity
	{
		ActionBar actionBar;

		/// <summary>
		/// This stub always creates a bar, whereas AppCompat gives null when the activity's theme
		/// has no action bar.
		/// </summary>
		public virtual ActionBar SupportActionBar => actionBar ??= new ActionBar(Declaration.Label);

		/// <summary>
		/// Always false in this stub. AppCompat's version navigates to a declared parent activity
		/// and returns true when one exists.
		/// </summary>
		public virtual bool OnSupportNavigateUp() => false;

		// The progress spinner in the bar; nothing shows it on this screen.
		public virtual void SetSupportProgressBarIndeterminate(bool indeterminate) { }

		public virtual void SetSupportProgressBarIndeterminateVisibility(bool visible) { }
	}

	/// <summary>The bar at the top: its title, display options and navigation mode.</summary>
	public class ActionBar : Java.Lang.Object
	{
		public const int NavigationModeStandard = 0;
		public const int NavigationModeTabs = 2;
		public const int DisplayShowHome = 2;
		public const int DisplayShowTitle = 8;

		internal int displayOptions = DisplayShowHome | DisplayShowTitle;
		internal Drawable background;

		internal ActionBar(string title) { Title = title; }

		public virtual string Title { get; set; }

		public virtual int NavigationMode { get; set; }

		public virtual void SetDisplayOptions(int options, int mask) => displayOptions = (displayOptions & ~mask) | (options & mask);

		public virtual void SetBackgroundDrawable(Drawable d) => background = d;

		public virtual bool IsShowing { get; private set; } = true;

		public virtual void Hide() => IsShowing = false;

		public virtual void Show() => IsShowing = true;

		internal bool homeAsUp;

		public virtual void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => homeAsUp = showHomeAsUp;

		internal readonly List<Tab> tabs = new List<Tab>();

		public virtual Tab SelectedTab { get; private set; }

		public virtual Tab NewTab() => new Tab(this);

		/// <summary>Adds a tab; the first one added is selected.</summary>
		public virtual void AddTab(Tab tab)
		{
			tab.Position = tabs.Count;
			tabs.Add(tab);
			if (SelectedTab == null)
				SelectTab(tab);
		}

		public virtual Tab GetTabAt(int index) => tabs[index];

		public virtual void SelectTab(Tab tab)
		{
			// Selecting the selected tab again raises nothing in this stub, and the tab left
			// behind gets no event. AppCompat's bar raises reselected and unselected events in
			// these cases.
			if (tab == SelectedTab)
				return;
			SelectedTab = tab;
			tab.OnSelected();
		}

		public virtual void SetSelectedNavigationItem(int position) => SelectTab(tabs[position]);

		public class Tab : Java.Lang.Object
		{
			readonly ActionBar bar;

			internal Tab(ActionBar bar) { this.bar = bar; }

			public virtual string Text { get; private set; }

			public virtual int Position { get; internal set; } = -1;

			public virtual Tab SetText(string text) { Text = text; return this; }

			public virtual void Select() => bar.SelectTab(this);

			public event EventHandler<TabEventArgs> TabSelected;

			internal void OnSelected() => TabSelected?.Invoke(this, new TabEventArgs());

			public class TabEventArgs : EventArgs
			{
			}
		}
	}

	public class AppCompatDialog : Android.App.Dialog
	{
		public AppCompatDialog(Context context) : base(context) { }
	}

	public class AlertDialog : AppCompatDialog
	{
		internal string message;
		internal int icon;
		internal readonly List<(int which, string text, EventHandler<DialogClickEventArgs> handler)> buttons =
			new List<(int, string, EventHandler<DialogClickEventArgs>)>();
		internal readonly List<string> items = new List<string>();
		internal EventHandler<DialogClickEventArgs> itemHandler;
		internal int checkedItem = -1;
		internal bool singleChoice;
		internal Android.Views.View view;
		readonly Dictionary<int, Android.Widget.Button> buttonViews = new Dictionary<int, Android.Widget.Button>();

		protected AlertDialog(Context context) : base(context) { }

		/// <summary>A button press: the handler runs, then the dialog closes, unless the button is disabled.</summary>
		internal void Press(int which)
		{
			if (buttonViews.TryGetValue(which, out var view) && !view.Enabled)
				throw new InvalidOperationException("button is disabled: " + view.Text);
			var button = buttons.Find(b => b.which == which);
			button.handler?.Invoke(this, new DialogClickEventArgs(which));
			Dismiss();
		}

		/// <summary>A tap on a list item: a single-choice list checks it and stays open, a plain list closes.</summary>
		internal void PressItem(int position)
		{
			if (position < 0 || position >= items.Count)
				throw new InvalidOperationException("the dialog has no item " + position);
			itemHandler?.Invoke(this, new DialogClickEventArgs(position));
			if (singleChoice)
				checkedItem = position;
			else
				Dismiss();
		}

		/// <summary>The view of a button; its text and Enabled state are what the dialog shows.</summary>
		public virtual Android.Widget.Button GetButton(int whichButton)
		{
			var button = buttons.Find(b => b.which == whichButton);
			if (button.text == null)
				return null;
			if (!buttonViews.TryGetValue(whichButton, out var view))
				buttonViews[whichButton] = view = new Android.Widget.Button(context) { Text = button.text };
			return view;
		}

		internal bool IsEnabled(int which) => !buttonViews.TryGetValue(which, out var view) || view.Enabled;

		public void SetButton(int whichButton, string text, EventHandler<DialogClickEventArgs> handler)
		{
			buttons.RemoveAll(b => b.which == whichButton);
			buttons.Add((whichButton, text, handler));
		}

		/// <summary>A new message; one given to a showing (progress) dialog is printed, as it may change before the screen is read.</summary>
		public void SetMessage(string message)
		{
			this.message = message;
			if (IsShowing)
				Console.WriteLine($"dialog \"{title}\": {message}");
		}

		public void SetView(Android.Views.View view) => this.view = view;

		public class Builder : Java.Lang.Object
		{
			readonly AlertDialog dialog;

			public Builder(Context context) { dialog = new AlertDialog(context); }

			public virtual Builder SetTitle(string title) { dialog.SetTitle(title); return this; }

			public virtual Builder SetMessage(string message) { dialog.message = message; return this; }

			public virtual Builder SetIcon(int iconId) { dialog.icon = iconId; return this; }

			public virtual Builder SetCancelable(bool cancelable) { dialog.SetCancelable(cancelable); return this; }

			public virtual Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) =>
				SetButton((int)DialogButtonType.Positive, text, handler);

			public virtual Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) =>
				SetButton((int)DialogButtonType.Negative, text, handler);

			public virtual Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) =>
				SetButton((int)DialogButtonType.Neutral, text, handler);

			Builder SetButton(int which, string text, EventHandler<DialogClickEventArgs> handler)
			{
				dialog.SetButton(which, text, handler);
				return this;
			}

			public virtual Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
			{
				dialog.items.Clear();
				dialog.items.AddRange(items);
				dialog.itemHandler = handler;
				return this;
			}

			public virtual Builder SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler)
			{
				SetItems(items, handler);
				dialog.checkedItem = checkedItem;
				dialog.singleChoice = true;
				return this;
			}

			public virtual Builder SetView(Android.Views.View view)
			{
				dialog.SetView(view);
				return this;
			}

			/// <summary>
			/// Create hands back the same dialog on every call in this stub, whereas AppCompat's
			/// Create builds a new dialog each time.
			/// </summary>
			public virtual AlertDialog Create() => dialog;

			public virtual AlertDialog Show()
			{
				dialog.Show();
				return dialog;
			}
		}
	}
}
