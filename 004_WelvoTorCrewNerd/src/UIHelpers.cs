using System;
using System.Globalization;
using WelvoTor.CrewNerd.Common;

namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// Unit conversion and display text for the current Settings.Units. A distance duration is
	/// the whole number from the five digit pickers: metres when the unit is metres, otherwise
	/// thousandths of the unit (the pickers then show a decimal marker, "dd.ddd").
	/// </summary>
	public static class UIHelpers
	{
		static Units CurrentUnits => Model.Instance.Settings.Units;

		static double MetersPerUnit(Units units)
		{
			switch (units)
			{
				case Units.Kilometers: return 1000.0;
				case Units.Miles: return 1609.344;
				case Units.NauticalMiles: return 1852.0;
				default: return 1.0;
			}
		}

		// Pace is per 500 m when the unit is metres, otherwise per whole unit.
		static double PaceMeters => CurrentUnits == Units.Meters ? 500.0 : MetersPerUnit(CurrentUnits);

		public static float DurationToMeters(int duration)
		{
			if (CurrentUnits == Units.Meters)
				return duration;
			return (float)(duration / 1000.0 * MetersPerUnit(CurrentUnits));
		}

		public static string FormatDuration(int duration)
		{
			if (CurrentUnits == Units.Meters)
				return duration.ToString(CultureInfo.CurrentCulture);
			return (duration / 1000.0).ToString("F3", CultureInfo.CurrentCulture);
		}

		public static string DurationTypeName(DurationType durationType)
		{
			switch (durationType)
			{
				case DurationType.Distance: return "Distance";
				case DurationType.Time: return "Time";
				case DurationType.Strokes: return "Strokes";
				default: return "Just Go";
			}
		}

		public static double MetersToDistance(float meters)
		{
			return meters / MetersPerUnit(CurrentUnits);
		}

		/// <summary>
		/// m/s in the speed unit of Settings.SpeedUnits: m/s, km/h, mph or knots.
		/// </summary>
		public static double MpsToSpeedUnits(float mps)
		{
			if (CurrentUnits == Units.Meters)
				return mps;
			return mps * 3600.0 / MetersPerUnit(CurrentUnits);
		}

		public static float SpeedUnitsToMps(float value)
		{
			if (CurrentUnits == Units.Meters)
				return value;
			return (float)(value * MetersPerUnit(CurrentUnits) / 3600.0);
		}

		/// <summary>
		/// Pace as m:ss.t (or m:ss without tenths). No movement, or a pace slower than an hour,
		/// shows "--:--" unless capSlow, which shows the slowest pace instead (chart axes need a
		/// number for every value).
		/// </summary>
		public static string PaceStringFromSpeed(double mps, bool withTenths, bool capSlow, bool voiceReadable)
		{
			double seconds = PaceMeters / mps;
			if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0 || seconds >= 3600)
			{
				if (!capSlow)
					return voiceReadable ? "no pace" : "--:--";
				seconds = 3599.9;
			}

			if (voiceReadable)
			{
				int whole = (int)Math.Round(seconds);
				return string.Format(CultureInfo.CurrentCulture, "{0} {1:D2}", whole / 60, whole % 60);
			}

			if (withTenths)
			{
				int tenths = (int)Math.Round(seconds * 10);
				return string.Format(CultureInfo.CurrentCulture, "{0}:{1:D2}.{2}", tenths / 600, tenths / 10 % 60, tenths % 10);
			}

			int secs = (int)Math.Round(seconds);
			return string.Format(CultureInfo.CurrentCulture, "{0}:{1:D2}", secs / 60, secs % 60);
		}

		public static string SpeedStringFromSpeed(double mps)
		{
			if (double.IsNaN(mps) || double.IsInfinity(mps))
				mps = 0;
			return MpsToSpeedUnits((float)mps).ToString("F1", CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Speed or pace, as Settings.VelocityAsSpeed chooses; voiceReadable gives text for speech.
		/// </summary>
		public static string VelocityStringFromSpeed(float speed, bool voiceReadable)
		{
			if (Model.Instance.Settings.VelocityAsSpeed)
			{
				var text = SpeedStringFromSpeed(speed);
				return voiceReadable ? text + " " + Settings.SpeedUnits : text;
			}

			return PaceStringFromSpeed(speed, !voiceReadable, false, voiceReadable);
		}
	}
}
