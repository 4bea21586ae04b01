// Stand-in for the parts of Android.Content, Android.Content.PM and Android.OS that activities
// use: intents with their extras, starting activities, dialog clicks, permissions and the package
// manager's view of the app.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Android.Content
{
	public abstract partial class Context
	{
		public virtual void StartActivity(Intent intent) => Android.StandIn.Activities.Start(intent, this as Android.App.Activity, -1);

		public void StartActivity(Type type) => StartActivity(new Intent(this, type));
	}

	/// <summary>An activity class to start, or an action for the system to answer, with its extras.</summary>
	public partial class Intent
	{
		public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
		public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionChooser = "android.intent.action.CHOOSER";
		public const string CategoryOpenable = "android.intent.category.OPENABLE";
		public const string ExtraEmail = "android.intent.extra.EMAIL";
		public const string ExtraIntent = "android.intent.extra.INTENT";
		public const string ExtraStream = "android.intent.extra.STREAM";
		public const string ExtraSubject = "android.intent.extra.SUBJECT";
		public const string ExtraText = "android.intent.extra.TEXT";
		public const string ExtraTitle = "android.intent.extra.TITLE";

		public Intent() { }

		public Intent(string action) { Action = action; }

		public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }

		/// <summary>
		/// The context is ignored here, so the intent names only the class; in Android the
		/// component's package is taken from the context.
		/// </summary>
		public Intent(Context packageContext, Type type) { Component = type; }

		/// <summary>The activity class the intent names.</summary>
		internal Type Component { get; }

		public virtual string Action { get; set; }

		public virtual Android.Net.Uri Data { get; set; }

		public virtual string Type { get; private set; }

		public List<string> Categories { get; } = new List<string>();

		public ActivityFlags Flags { get; private set; }

		public virtual Android.OS.Bundle Extras { get; } = new Android.OS.Bundle();

		/// <summary>
		/// Setting the type leaves Data as it was here, whereas Android's SetType clears any data
		/// set before.
		/// </summary>
		public virtual Intent SetType(string type) { Type = type; return this; }

		public virtual Intent AddCategory(string category) { Categories.Add(category); return this; }

		public virtual Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }

		public virtual Intent PutExtra(string name, bool value) => Put(name, value);
		public virtual Intent PutExtra(string name, int value) => Put(name, value);
		public virtual Intent PutExtra(string name, string value) => Put(name, value);
		public virtual Intent PutExtra(string name, string[] value) => Put(name, value);
		public virtual Intent PutExtra(string name, Android.OS.IParcelable value) => Put(name, value);
		public virtual Intent PutStringArrayListExtra(string name, IList<string> value) => Put(name, value);
		public virtual Intent PutParcelableArrayListExtra(string name, IList<Android.OS.IParcelable> value) => Put(name, value);

		Intent Put(string name, object value)
		{
			Extras.values[name] = value;
			return this;
		}

		public virtual int GetIntExtra(string name, int defaultValue) => Extras.GetInt(name, defaultValue);

		public static Intent CreateChooser(Intent target, string title) =>
			new Intent(ActionChooser).Put(ExtraIntent, target).Put(ExtraTitle, title);

		public override string ToString() => "Intent { " + (Component != null ? "cmp=" + Component.FullName : "act=" + Action) + " }";
	}

	[Flags]
	public enum ActivityFlags
	{
		NewTask = 268435456,
	}

	public class IntentFilter : Java.Lang.Object
	{
		public IntentFilter(string action) { Actions.Add(action); }

		public List<string> Actions { get; } = new List<string>();
	}

	public class ActivityNotFoundException : Java.Lang.RuntimeException
	{
		public ActivityNotFoundException(string message) : base(message) { }
	}

	public enum DialogButtonType
	{
		Positive = -1,
		Negative = -2,
		Neutral = -3,
	}

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges
	{
		Orientation = 128,
		ScreenSize = 1024,
	}

	public enum Permission
	{
		Denied = -1,
		Granted = 0,
	}

	public enum ScreenOrientation
	{
		Unspecified = -1,
		Landscape = 0,
		Portrait = 1,
		Nosensor = 5,
		ReverseLandscape = 8,
	}
}

namespace Android.Content
{
	public abstract partial class Context
	{
		/// <summary>The app's own attributes of a layout element, in the order the styleable lists them.</summary>
		public Android.Content.Res.TypedArray ObtainStyledAttributes(Android.Util.IAttributeSet set, int[] attrs) =>
			new Android.Content.Res.TypedArray(set as Android.StandIn.XmlAttributes, attrs);
	}
}

namespace Android.Content.Res
{
	public class TypedArray : Java.Lang.Object
	{
		// Pixels per dp and sp on this 1080 × 1920 screen.
		const float Density = 3f;
		readonly Android.StandIn.XmlAttributes values;
		readonly int[] attrs;

		internal TypedArray(Android.StandIn.XmlAttributes values, int[] attrs)
		{
			this.values = values;
			this.attrs = attrs;
		}

		/// <summary>A dimension in pixels: "12sp", "12dp" or "12px".</summary>
		public float GetDimension(int index, float defValue)
		{
			var text = values?["app:" + Android.StandIn.AppResources.Name("Attribute", attrs[index])];
			if (string.IsNullOrEmpty(text))
				return defValue;
			var unit = text.TrimStart("0123456789.-".ToCharArray());
			var number = float.Parse(text.Substring(0, text.Length - unit.Length), System.Globalization.CultureInfo.InvariantCulture);
			// Every unit other than px, including pt, in and mm, is multiplied by the fixed
			// density of 3, and sp ignores font scale; Android converts each unit by its own
			// factor and uses the device's metrics.
			return unit == "px" ? number : number * Density;
		}

		public void Recycle() { }
	}
}

namespace Android.OS
{
	public interface IParcelable : Android.Runtime.IJavaObject
	{
	}

	public sealed partial class Bundle
	{
		internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public object Get(string key) => values.TryGetValue(key, out var v) ? v : null;

		public bool GetBoolean(string key, bool defaultValue) => Get(key) is bool b ? b : defaultValue;

		public int GetInt(string key) => GetInt(key, 0);

		public int GetInt(string key, int defaultValue) => Get(key) is int i ? i : defaultValue;

		public string GetString(string key) => Get(key) as string;

		public IList<string> GetStringArrayList(string key) => Get(key) as IList<string>;
	}
}

namespace Android.Net
{
	/// <summary>A file:// or content:// address; the device's answers to file requests are file:// ones.</summary>
	public class Uri : Java.Lang.Object, Android.OS.IParcelable
	{
		readonly string text;

		Uri(string text) { this.text = text; }

		public static Uri Parse(string uriString) => new Uri(uriString);

		public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);

		/// <summary>
		/// With no colon in the text this gives an empty string, while Android's Uri gives null for
		/// a missing scheme.
		/// </summary>
		public string Scheme => text.Substring(0, Math.Max(text.IndexOf(':'), 0));

		/// <summary>The path part: for a file:// address, the file's path on this machine.</summary>
		public string Path => System.Uri.UnescapeDataString(new System.Uri(text).AbsolutePath);

		public override string ToString() => text;
	}
}

namespace Android.Content.Res
{
	public sealed class Configuration : Java.Lang.Object
	{
	}
}
