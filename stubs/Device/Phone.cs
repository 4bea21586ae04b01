// The stand-in phone's plain C# face, for the console and for tests: start the app as a launcher
// would, touch the screen, press dialog buttons, go back and read what the screen shows. Each
// touch waits until the UI thread has settled.
using System;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Runtime;
using Android.StandIn;

namespace Device
{
	public static class Phone
	{
		static readonly object gate = new object();

		public static Application App { get; private set; }

		/// <summary>The app's assembly (the app is the part that holds the [Application] class).</summary>
		public static Assembly AppAssembly => AppResources.App ??= Assembly.Load("WelvoTor");

		/// <summary>
		/// Starts the app: creates its [Application] class once per process and calls OnCreate,
		/// then starts the main launcher activity on a fresh back stack.
		/// </summary>
		public static void Start()
		{
			lock (gate)
			{
				if (App == null)
				{
					var type = AppAssembly.GetTypes().Single(t => t.IsDefined(typeof(ApplicationAttribute), false));
					UiThread.Invoke(() =>
					{
						App = (Application)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
							null, new object[] { IntPtr.Zero, JniHandleOwnership.DoNotTransfer }, null);
						App.OnCreate();
					});
				}
			}
			Activities.CloseAll();
			var launcher = AppAssembly.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			Activities.Launch(launcher);
			Settle();
		}

		public static Activity Foreground => Activities.Foreground;

		public static string Screen() => Android.StandIn.Screen.Describe();

		/// <summary>The view with this id in the activity in front, or null.</summary>
		public static T View<T>(int id) where T : Android.Views.View => UiThread.Invoke(() => Foreground?.FindViewById<T>(id));

		/// <summary>The newest open dialog of the activity in front, or null.</summary>
		public static OpenDialog Dialog => Android.StandIn.Screen.Dialog();

		public static void Tap(string idOrText)
		{
			Android.StandIn.Screen.Tap(idOrText);
			Settle();
		}

		public static void PressDialogButton(string text)
		{
			Android.StandIn.Screen.PressDialogButton(text);
			Settle();
		}

		public static void Back()
		{
			Activities.Back();
			Settle();
		}

		public static void LongTap(string idOrText) => Touch(() => Android.StandIn.Screen.LongTap(idOrText));

		public static void Item(string listId, int position) => Touch(() => Android.StandIn.Screen.Item(listId, position, false));

		public static void LongItem(string listId, int position) => Touch(() => Android.StandIn.Screen.Item(listId, position, true));

		/// <summary>Presses the options-menu item with that title; with no title, returns the items.</summary>
		public static string Menu(string title = null)
		{
			var items = Android.StandIn.Screen.Menu(title);
			Settle();
			return items;
		}

		public static void Context(string title) => Touch(() => Android.StandIn.Screen.ContextItem(title));

		public static void Type(string id, string text) => Touch(() => Android.StandIn.Screen.Type(id, text));

		public static void Pick(string id, string value) => Touch(() => Android.StandIn.Screen.Pick(id, value));

		public static void Pinch(string id, float scale) => Touch(() => Android.StandIn.Screen.Pinch(id, scale));

		public static void Key(Android.Views.Keycode key) => Touch(() => Android.StandIn.Screen.Key(key));

		public static void Up() => Touch(Android.StandIn.Screen.Up);

		/// <summary>Answers the waiting chooser or picker: a path, "ok" or "cancel".</summary>
		public static void Answer(string answer) => Touch(() => Activities.Answer(answer));

		static void Touch(Action touch)
		{
			touch();
			Settle();
		}

		/// <summary>
		/// Writes one saved preference into the app's default shared preferences, keeping the
		/// type the key already has there; a new key is a boolean, a whole number, a decimal
		/// number or a string, by its looks.
		/// </summary>
		public static void SetPreference(string name, string value)
		{
			var prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Application.Context);
			var edit = prefs.Edit();
			var old = prefs.All.TryGetValue(name, out var v) ? v : null;
			var inv = System.Globalization.CultureInfo.InvariantCulture;
			if (old is bool || old == null && bool.TryParse(value, out _))
				edit.PutBoolean(name, bool.Parse(value));
			else if (old is int || old == null && int.TryParse(value, System.Globalization.NumberStyles.Integer, inv, out _))
				edit.PutInt(name, int.Parse(value, inv));
			else if (old is long)
				edit.PutLong(name, long.Parse(value, inv));
			else if (old is float || old == null && float.TryParse(value, System.Globalization.NumberStyles.Float, inv, out _))
				edit.PutFloat(name, float.Parse(value, inv));
			else
				edit.PutString(name, value);
			edit.Commit();
		}

		/// <summary>Waits until the UI thread has had nothing to do for a moment.</summary>
		public static void Settle() => UiThread.WaitIdle();
	}
}
