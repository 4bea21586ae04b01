// Stand-in for AndroidX AppCompat and Fragment's activity classes (AppCompatActivity,
// FragmentActivity), the support action bar and AppCompat's AlertDialog with its Builder.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics.Drawables;

namespace AndroidX.Fragment.App
{
	public class FragmentActivity : Android.App.Activity
	{
	}
}

namespace AndroidX.AppCompat.App
{
	public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity
	{
		ActionBar actionBar;

		public virtual ActionBar SupportActionBar => actionBar ??= new ActionBar(Declaration.Label);

		public virtual bool OnSupportNavigateUp() => false;
	}

	/// <summary>The bar at the top: its title, display options and navigation mode.</summary>
	public class ActionBar : Java.Lang.Object
	{
		public const int NavigationModeStandard = 0;
		public const int NavigationModeTabs = 2;
		public const int DisplayShowHome = 2;
		public const int DisplayHomeAsUp = 4;
		public const int DisplayShowTitle = 8;

		internal int displayOptions = DisplayShowHome | DisplayShowTitle;
		internal Drawable background;

		internal ActionBar(string title) { Title = title; }

		public virtual string Title { get; set; }

		public virtual int NavigationMode { get; set; }

		public virtual void SetDisplayOptions(int options, int mask) => displayOptions = (displayOptions & ~mask) | (options & mask);

		public virtual void SetBackgroundDrawable(Drawable d) => background = d;

		public virtual void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => SetDisplayOptions(showHomeAsUp ? DisplayHomeAsUp : 0, DisplayHomeAsUp);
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

		protected AlertDialog(Context context) : base(context) { }

		/// <summary>A button press: the handler runs, then the dialog closes.</summary>
		internal void Press(int which)
		{
			var button = buttons.Find(b => b.which == which);
			button.handler?.Invoke(this, new DialogClickEventArgs(which));
			Dismiss();
		}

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

			Builder SetButton(int which, string text, EventHandler<DialogClickEventArgs> handler)
			{
				dialog.buttons.RemoveAll(b => b.which == which);
				dialog.buttons.Add((which, text, handler));
				return this;
			}

			public virtual AlertDialog Create() => dialog;

			public virtual AlertDialog Show()
			{
				dialog.Show();
				return dialog;
			}
		}
	}
}
