// Stand-in for Android.Content's Context, ContextWrapper and shared preferences. Every folder the
// app asks for lies under the device data folder (Android.OS.DeviceData.Root).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Android.Content
{
	public enum FileCreationMode
	{
		Private = 0,
	}

	public abstract partial class Context : Java.Lang.Object
	{
		public const string ActivityService = "activity";
		public const string BluetoothService = "bluetooth";
		public const string DisplayService = "display";
		public const string LayoutInflaterService = "layout_inflater";
		public const string LocationService = "location";
		public const string SensorService = "sensor";

		public virtual Java.IO.File FilesDir => Android.OS.DeviceData.Folder("files");

		public virtual Java.IO.File CacheDir => Android.OS.DeviceData.Folder("cache");

		public virtual Java.IO.File GetExternalFilesDir(string type) =>
			Android.OS.DeviceData.Folder(type == null ? "external/files" : Path.Combine("external/files", type));

		/// <summary>
		/// The name is fixed here, while Android returns the running app's package name.
		/// </summary>
		public virtual string PackageName => "com.welvotor.crewnerd";

		public virtual Context ApplicationContext => Android.App.Application.Context;

		public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Open(name);

		/// <summary>The phone's one instance of each system service the app asks for.</summary>
		public virtual Java.Lang.Object GetSystemService(string name) => name switch
		{
			LocationService => Android.Locations.LocationManager.Default,
			SensorService => Android.Hardware.SensorManager.Default,
			BluetoothService => Android.Bluetooth.BluetoothManager.Default,
			ActivityService => Android.App.ActivityManager.Default,
			DisplayService => Android.Hardware.Display.DisplayManager.Default,
			_ => GetUiService(name),
		};
	}

	public partial class ContextWrapper : Context
	{
	}

	public interface ISharedPreferences
	{
		IDictionary<string, object> All { get; }
		bool Contains(string key);
		bool GetBoolean(string key, bool defValue);
		float GetFloat(string key, float defValue);
		int GetInt(string key, int defValue);
		long GetLong(string key, long defValue);
		string GetString(string key, string defValue);
		ISharedPreferencesEditor Edit();
	}

	public interface ISharedPreferencesEditor
	{
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor PutFloat(string key, float value);
		ISharedPreferencesEditor PutInt(string key, int value);
		ISharedPreferencesEditor PutLong(string key, long value);
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor Remove(string key);
		bool Commit();
		void Apply();
	}

	/// <summary>
	/// A preferences file in Android's own XML form (shared_prefs/NAME.xml), read when first
	/// opened and written on every commit.
	/// </summary>
	sealed class SharedPreferences : ISharedPreferences
	{
		static readonly Dictionary<string, SharedPreferences> open = new Dictionary<string, SharedPreferences>();
		readonly string path;
		readonly Dictionary<string, object> values = new Dictionary<string, object>();

		internal static SharedPreferences Open(string name)
		{
			var path = Path.Combine(Android.OS.DeviceData.Folder("shared_prefs").AbsolutePath, name + ".xml");
			lock (open)
			{
				if (!open.TryGetValue(path, out var prefs))
					open[path] = prefs = new SharedPreferences(path);
				return prefs;
			}
		}

		SharedPreferences(string path)
		{
			this.path = path;
			if (!File.Exists(path))
				return;
			foreach (var e in XDocument.Load(path).Root.Elements())
			{
				var key = (string)e.Attribute("name");
				var v = (string)e.Attribute("value");
				values[key] = e.Name.LocalName switch
				{
					"boolean" => bool.Parse(v),
					"int" => int.Parse(v),
					"long" => long.Parse(v),
					"float" => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture),
					_ => e.Value,
				};
			}
		}

		public IDictionary<string, object> All { get { lock (values) return new Dictionary<string, object>(values); } }

		public bool Contains(string key) { lock (values) return values.ContainsKey(key); }

		T Get<T>(string key, T defValue)
		{
			lock (values)
				return values.TryGetValue(key, out var v) ? (T)Convert.ChangeType(v, typeof(T), System.Globalization.CultureInfo.InvariantCulture) : defValue;
		}

		public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
		public float GetFloat(string key, float defValue) => Get(key, defValue);
		public int GetInt(string key, int defValue) => Get(key, defValue);
		public long GetLong(string key, long defValue) => Get(key, defValue);
		public string GetString(string key, string defValue) => Get(key, defValue);

		public ISharedPreferencesEditor Edit() => new Editor(this);

		void Save()
		{
			XElement root;
			lock (values)
			{
				root = new XElement("map", values.Select(kv => kv.Value switch
				{
					bool b => new XElement("boolean", new XAttribute("name", kv.Key), new XAttribute("value", b ? "true" : "false")),
					int i => new XElement("int", new XAttribute("name", kv.Key), new XAttribute("value", i)),
					long l => new XElement("long", new XAttribute("name", kv.Key), new XAttribute("value", l)),
					float f => new XElement("float", new XAttribute("name", kv.Key), new XAttribute("value", f.ToString("R", System.Globalization.CultureInfo.InvariantCulture))),
					_ => new XElement("string", new XAttribute("name", kv.Key), kv.Value?.ToString()),
				}));
			}
			new XDocument(root).Save(path);
		}

		sealed class Editor : ISharedPreferencesEditor
		{
			readonly SharedPreferences prefs;
			readonly Dictionary<string, object> changes = new Dictionary<string, object>();
			readonly HashSet<string> removals = new HashSet<string>();

			public Editor(SharedPreferences prefs) { this.prefs = prefs; }

			/// <summary>
			/// On Android, putting a null string removes the key. Here the key is kept with a null
			/// value, and Contains still finds it.
			/// </summary>
			ISharedPreferencesEditor Put(string key, object value) { changes[key] = value; return this; }
			public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
			public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);
			public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
			public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
			public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
			public ISharedPreferencesEditor Remove(string key) { removals.Add(key); return this; }

			public bool Commit()
			{
				lock (prefs.values)
				{
					// Removals are applied first, so a key both removed and put in one edit keeps
					// the put whatever the order of the calls. On Android the later of the two
					// calls wins.
					foreach (var key in removals)
						prefs.values.Remove(key);
					foreach (var kv in changes)
						prefs.values[kv.Key] = kv.Value;
				}
				prefs.Save();
				return true;
			}

			/// <summary>
			/// The file is written at once, on the caller's thread, while Android applies the
			/// change in memory and writes the file in the background.
			/// </summary>
			public void Apply() => Commit();
		}
	}
}

namespace Android.Preferences
{
	public static partial class PreferenceManager
	{
		public static Android.Content.ISharedPreferences GetDefaultSharedPreferences(Android.Content.Context context) =>
			context.GetSharedPreferences(context.PackageName + "_preferences", Android.Content.FileCreationMode.Private);
	}
}

namespace Android.Content
{
	public abstract partial class BroadcastReceiver : Java.Lang.Object
	{
		// Abstract on Android; the binding's Java receivers implement it on the Java side.
		public virtual void OnReceive(Context context, Intent intent) { }
	}

	public partial class Intent : Java.Lang.Object
	{
	}
}
