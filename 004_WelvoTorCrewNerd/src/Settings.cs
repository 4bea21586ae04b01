/*
 * Wraps Android's default shared preferences as typed properties. Each getter reads the key named
 * after its calling property and falls back to a default written inline, and each setter writes
 * and commits at once. Enum settings are stored as ints. The static members turn the current unit
 * choice into display labels, which the Row tab and others use. They reach the one Settings
 * instance through Model.Instance.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Android.App;
using Android.Content;
using Android.Preferences;
using WelvoTor.CrewNerd.Common;

namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// The user's settings. Each one lives in the app's shared preferences under its property name,
	/// and every change is saved at once.
	/// </summary>
	public partial class Settings
	{
		/// <summary>
		/// Opened from the application context, so the preferences do not depend on any activity.
		/// </summary>
		readonly ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Application.Context);

		/// <summary>
		/// Not a saved preference, so that no setting passes the subscription check.
		/// </summary>
		public bool AppIsFree => false;

		/// <summary>
		/// Enums are stored as their int values, so renumbering an enum changes what saved settings
		/// mean. A stored number that matches no enum member still casts without error.
		/// </summary>
		public ActivityType ActivityType { get => (ActivityType)GetInt((int)ActivityType.Row); set => SetInt((int)value); }
		public bool AutoPauseEnabled { get => GetBool(false); set => SetBool(value); }
		// In g: Sensors.cs compares it with the forward acceleration after dividing by 9.81.
		public float AutoStartThreshold { get => GetFloat(0.2f); set => SetFloat(value); }
		public string BleHrmDeviceAddress { get => GetString(string.Empty); set => SetString(value); }
		public float ChartSpeedSmoothing { get => GetFloat(50.0f); set => SetFloat(value); }
		public int ChartStrokeRateSmoothing { get => GetInt(3); set => SetInt(value); }
		public bool CoachModeEnabled { get => GetBool(false); set => SetBool(value); }
		public bool DebugInAppReview { get => GetBool(false); set => SetBool(value); }
		/// <summary>
		/// A flags value whose default is GPX and SummaryCSV together, stored as their combined
		/// int.
		/// </summary>
		public ExportFormats ExportFormats { get => (ExportFormats)GetInt((int)(ExportFormats.GPX | ExportFormats.SummaryCSV)); set => SetInt((int)value); }
		public bool HideStatus { get => GetBool(false); set => SetBool(value); }
		/// <summary>
		/// A long setting reads 0 until a value has been saved.
		/// </summary>
		public long LastReviewTime { get => GetLong(0); set => SetLong(value); }
		public bool LiveTrackingEnabled { get => GetBool(false); set => SetBool(value); }
		public LockOrientation LockOrientation { get => (LockOrientation)GetInt((int)LockOrientation.Never); set => SetInt((int)value); }
		public bool LockScreenEnabled { get => GetBool(false); set => SetBool(value); }
		public string PendingPurchaseToken { get => GetString(string.Empty); set => SetString(value); }
		public bool RequireManualUnlock { get => GetBool(false); set => SetBool(value); }
		public bool ShouldStrokeCountBeDoubled { get => GetBool(false); set => SetBool(value); }
		/// <summary>
		/// Stored as a float although the property is a double, so the setter narrows the value and
		/// any precision beyond a float is lost on saving.
		/// </summary>
		public double SmoothingWindow { get => GetFloat(20.0f); set => SetFloat((float)value); }
		public bool SoundsEnabled { get => GetBool(true); set => SetBool(value); }
		public bool SpeechEnabled { get => GetBool(true); set => SetBool(value); }
		public bool SpeechCountdownEnabled { get => GetBool(true); set => SetBool(value); }
		public string SportlyzerUserName { get => GetString(string.Empty); set => SetString(value); }
		public string SportlyzerPassword { get => GetString(string.Empty); set => SetString(value); }
		public float StrokeThreshold { get => GetFloat(1.0f); set => SetFloat(value); }
		public long SubscriptionExpirationInTicks { get => GetLong(0); set => SetLong(value); }
		public bool SunlightDisplay { get => GetBool(false); set => SetBool(value); }
		// Evaluation mode grants an hour and nothing grants more, so no saved value passes that.
		public float TrackingHours { get => Math.Min(GetFloat(0.0f), 1.0f); set => SetFloat(value); }
		public string TrackingGroupName { get => GetString(string.Empty); set => SetString(value); }
		public string TrackingPrivateId { get => GetString(string.Empty); set => SetString(value); }
		public string TrackingUnitName { get => GetString(string.Empty); set => SetString(value); }
		/// <summary>
		/// Meters is the default, and the unit labels below all derive from this setting.
		/// </summary>
		public Units Units { get => (Units)GetInt((int)Units.Meters); set => SetInt((int)value); }
		public bool UnlockWithVolumeButtons { get => GetBool(false); set => SetBool(value); }
		public bool UseDevCloud { get => GetBool(false); set => SetBool(value); }
		public bool UserFacingBow { get => GetBool(false); set => SetBool(value); }
		public string VaakaDeviceAddress { get => GetString(string.Empty); set => SetString(value); }
		public bool VelocityAsSpeed { get => GetBool(false); set => SetBool(value); }
		public bool VideoSyncEnabled { get => GetBool(false); set => SetBool(value); }

		/// <summary>Label of the current distance unit.</summary>
		public static string DistanceUnits => UnitsToDistanceUnits(Model.Instance.Settings.Units);

		/// <summary>Speed or pace label, as VelocityAsSpeed chooses.</summary>
		public static string VelocityUnits => UnitsToVelocityUnits(Model.Instance.Settings.Units);

		/// <summary>
		/// Gives the speed label whatever VelocityAsSpeed says.
		/// </summary>
		public static string SpeedUnits => UnitsToSpeedUnits(Model.Instance.Settings.Units);

		/// <summary>
		/// Gives the pace label whatever VelocityAsSpeed says.
		/// </summary>
		public static string PaceUnits => UnitsToPaceUnits(Model.Instance.Settings.Units);

		public static string HeartRateUnits => "bpm";

		/// <summary>Says when the Vaaka sensor gives the stroke rate.</summary>
		public static string StrokeRateUnits => Model.Instance.IsVaakaConnected ? "spm (Vaaka)" : "spm";

		/// <summary>
		/// Meters, and any value not listed, fall through to "m".
		/// </summary>
		public static string UnitsToDistanceUnits(Units units)
		{
			switch (units)
			{
				case Units.Kilometers: return "km";
				case Units.Miles: return "mi";
				case Units.NauticalMiles: return "nmi";
				default: return "m";
			}
		}

		/// <summary>
		/// With Kilometers, VelocityAsSpeed on gives "km/h" and off gives "/km". With Meters it
		/// gives "m/s" or "/500m".
		/// </summary>
		public static string UnitsToVelocityUnits(Units units) =>
			Model.Instance.Settings.VelocityAsSpeed ? UnitsToSpeedUnits(units) : UnitsToPaceUnits(units);

		/// <summary>
		/// Kilometers, miles and nautical miles map to per-hour speeds, and meters fall through to
		/// "m/s".
		/// </summary>
		static string UnitsToSpeedUnits(Units units)
		{
			switch (units)
			{
				case Units.Kilometers: return "km/h";
				case Units.Miles: return "mph";
				case Units.NauticalMiles: return "kn";
				default: return "m/s";
			}
		}

		// Pace in metres is per 500 m, as rowers count it; the other units use their whole unit.
		static string UnitsToPaceUnits(Units units) => "/" + (units == Units.Meters ? "500m" : UnitsToDistanceUnits(units));

		/// <summary>
		/// CallerMemberName fills in the property's name as the key. Renaming a property therefore
		/// moves its setting to a new key, and the old value is no longer read. Reading a key that
		/// holds another type throws, so a setting's stored type must stay the same.
		/// </summary>
		bool GetBool(bool defaultValue, [CallerMemberName] string key = null) => prefs.GetBoolean(key, defaultValue);
		int GetInt(int defaultValue, [CallerMemberName] string key = null) => prefs.GetInt(key, defaultValue);
		long GetLong(long defaultValue, [CallerMemberName] string key = null) => prefs.GetLong(key, defaultValue);
		float GetFloat(float defaultValue, [CallerMemberName] string key = null) => prefs.GetFloat(key, defaultValue);
		string GetString(string defaultValue, [CallerMemberName] string key = null) => prefs.GetString(key, defaultValue);

		/// <summary>
		/// Commit writes to storage before returning, and each setter opens its own editor, so
		/// every assignment is a separate write.
		/// </summary>
		void SetBool(bool value, [CallerMemberName] string key = null) => prefs.Edit().PutBoolean(key, value).Commit();
		void SetInt(int value, [CallerMemberName] string key = null) => prefs.Edit().PutInt(key, value).Commit();
		void SetLong(long value, [CallerMemberName] string key = null) => prefs.Edit().PutLong(key, value).Commit();
		void SetFloat(float value, [CallerMemberName] string key = null) => prefs.Edit().PutFloat(key, value).Commit();
		/// <summary>
		/// A null string is stored as empty, so the string settings, whose defaults are also empty,
		/// read back as empty and never as null.
		/// </summary>
		void SetString(string value, [CallerMemberName] string key = null) => prefs.Edit().PutString(key, value ?? string.Empty).Commit();
	}
}
