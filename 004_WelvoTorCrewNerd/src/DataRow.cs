/*
 * Models one configurable line of the Row tab. It records which figure each of its one or two
 * cells shows, whether the row is double height, and the text the cells currently show. The four
 * layout choices are the data-contract members, so they are what gets saved. Refresh rebuilds the
 * title and subtitle texts from the model's current segment and the settings. It gathers every
 * text that changed and raises them together through Model.Instance.Post, whereas each layout
 * setter raises its own change at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

using WelvoTor.CrewNerd.Converters;

namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// What a cell of the Row tab shows. The values are the row-settings picker's positions, in the
	/// order of DataRow.DataNames.
	/// </summary>
	public enum CellContents
	{
		ElapsedTime, Distance, Velocity, StrokeRate, StrokeCount, HeartRate, Check, Bounce, MetersPerStroke,
		Projected, Course, GpsSignalStrength, AverageVelocity, AverageStrokeRate, Interval
	}

	/// <summary>
	/// One row of the Row tab: one or two cells, each a formatted value (the title) over its label
	/// or unit (the subtitle). Model refreshes the titles after each engine step; changes are
	/// raised on the UI thread.
	/// </summary>
	[DataContract]
	public class DataRow : INotifyPropertyChanged
	{
		[DataMember] CellContents leftContents;
		[DataMember] CellContents rightContents;
		[DataMember] bool doubleHeight;
		[DataMember] bool twoColumn;

		/// <summary>
		/// The texts start empty, and only Refresh changes them.
		/// </summary>
		string leftTitle = string.Empty, leftSubtitle = string.Empty, rightTitle = string.Empty, rightSubtitle = string.Empty;
		/// <summary>
		/// These two hold the values seen at the previous Refresh, so that Refresh can tell when
		/// freeze mode or the GPS strength has changed.
		/// </summary>
		bool wasFrozen;
		int lastGpsSignalStrength;

		public DataRow(CellContents left, CellContents? right = null, bool doubleHeight = false)
		{
			leftContents = left;
			// A row with no right cell still holds ElapsedTime as its right contents, and setting
			// TwoColumn to true later would show it. twoColumn alone records whether a right cell
			// was passed.
			rightContents = right ?? CellContents.ElapsedTime;
			twoColumn = right != null;
			this.doubleHeight = doubleHeight;
		}

		public static IEnumerable<string> DataNames { get; } = new[]
		{
			"Time", "Distance", "Speed/Pace", "Stroke Rate", "Stroke Count", "Heart Rate", "Check", "Bounce", "Meters/Stroke",
			"Projected", "Course", "GPS Strength", "Avg Speed/Pace", "Avg Stroke Rate", "Interval"
		};

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Each setter raises its change only when the value differs. The texts follow only at the
		/// next Refresh.
		/// </summary>
		public CellContents LeftContents { get => leftContents; set => Set(ref leftContents, value); }
		public CellContents RightContents { get => rightContents; set => Set(ref rightContents, value); }
		public bool DoubleHeight { get => doubleHeight; set => Set(ref doubleHeight, value); }
		public bool TwoColumn { get => twoColumn; set => Set(ref twoColumn, value); }

		public string LeftTitle => leftTitle;
		public string LeftSubtitle => leftSubtitle;
		public string RightTitle => rightTitle;
		public string RightSubtitle => rightSubtitle;

		/// <summary>
		/// Reads the cells' figures again. A title is raised again when freeze mode changes, so that
		/// its colour follows.
		/// </summary>
		internal void Refresh(Model model)
		{
			// For example, entering freeze mode while the left time is unchanged still raises
			// LeftTitle, because recolour forces it. Subtitles are never forced.
			var changed = new List<string>();
			bool frozen = model.IsInFreezeMode;
			bool recolour = frozen != wasFrozen;
			wasFrozen = frozen;
			Update(ref leftTitle, Title(model, leftContents), nameof(LeftTitle), recolour, changed);
			Update(ref leftSubtitle, Subtitle(leftContents), nameof(LeftSubtitle), false, changed);
			// A one-column row never refreshes its right texts, so they keep whatever they last
			// held.
			if (twoColumn)
			{
				Update(ref rightTitle, Title(model, rightContents), nameof(RightTitle), recolour, changed);
				Update(ref rightSubtitle, Subtitle(rightContents), nameof(RightSubtitle), false, changed);
			}

			// The strength has no text of its own. A change is raised under the name
			// GpsSignalStrength only when one of this row's cells shows the strength. The last
			// value is stored either way, so a row that starts showing the strength later waits
			// for the next change.
			int strength = model.GpsSignalStrength;
			if (strength != lastGpsSignalStrength && (leftContents == CellContents.GpsSignalStrength || twoColumn && rightContents == CellContents.GpsSignalStrength))
				changed.Add("GpsSignalStrength");
			lastGpsSignalStrength = strength;

			// All names go out in one posted call, and nothing is posted when nothing changed.
			if (changed.Count > 0)
				Raise(changed.ToArray());
		}

		static string Title(Model model, CellContents contents)
		{
			// Most figures come from the current workout's current segment. Speed, heart rate,
			// check, bounce, course and the interval number come from the model.
			var segment = model.CurrentWorkout.CurrentSegment;
			var culture = CultureInfo.CurrentCulture;
			switch (contents)
			{
				case CellContents.ElapsedTime: return ElapsedTimeToString.Convert(segment.DisplayElapsedTime);
				case CellContents.Distance: return DistanceToString.Convert(segment.DisplayDistance);
				case CellContents.Velocity: return SpeedToVelocityString.Convert(model.Speed);
				case CellContents.StrokeRate: return StrokeRateToString.Convert(segment.StrokeRate);
				case CellContents.StrokeCount: return segment.DisplayStrokeCount.ToString(culture);
				case CellContents.HeartRate: return (string)QualityToString.Converter.Convert(model.HeartRate, typeof(string), null, culture);
				case CellContents.Check: return (string)QualityToString.Converter.Convert(model.Check, typeof(string), null, culture);
				case CellContents.Bounce: return (string)QualityToString.Converter.Convert(model.Bounce, typeof(string), null, culture);
				case CellContents.MetersPerStroke: return segment.MetersPerStroke;
				case CellContents.Projected: return segment.ProjectedString;
				// When LocationMonitor is null, the converter gets -1 in place of a course.
				case CellContents.Course: return (string)CourseToString.Converter.Convert(model.LocationMonitor?.Course ?? -1, typeof(string), null, culture);
				case CellContents.AverageVelocity: return SpeedToVelocityString.Convert(segment.AverageSpeed);
				case CellContents.AverageStrokeRate: return StrokeRateToString.Convert(segment.AvgStrokeRate);
				case CellContents.Interval: return model.IntervalNumber;
				// The GPS strength is shown by the cell's icon.
				default: return string.Empty;
			}
		}

		static string Subtitle(CellContents contents)
		{
			switch (contents)
			{
				case CellContents.ElapsedTime: return "time";
				// Unit labels are read from Settings on every Refresh, so a change of units, of
				// speed or pace, or of the Vaaka connection shows at the next Refresh.
				case CellContents.Distance: return Settings.DistanceUnits;
				case CellContents.Velocity: return Settings.VelocityUnits;
				case CellContents.StrokeRate: return Settings.StrokeRateUnits;
				case CellContents.StrokeCount: return "strokes";
				case CellContents.HeartRate: return Settings.HeartRateUnits;
				case CellContents.Check: return "check";
				case CellContents.Bounce: return "bounce";
				case CellContents.MetersPerStroke: return "m/stroke";
				case CellContents.Projected: return "projected";
				case CellContents.Course: return "course";
				case CellContents.GpsSignalStrength: return "GPS";
				case CellContents.AverageVelocity: return "avg " + Settings.VelocityUnits;
				case CellContents.AverageStrokeRate: return "avg " + Settings.StrokeRateUnits;
				case CellContents.Interval: return "interval";
				default: return string.Empty;
			}
		}

		static void Update(ref string field, string value, string name, bool force, List<string> changed)
		{
			// force makes an unchanged text count as changed. A null value is stored as empty but
			// compared as null, so a title that keeps coming back null is raised on every Refresh.
			if (field == value && !force)
				return;
			field = value ?? string.Empty;
			changed.Add(name);
		}

		void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
		{
			// EqualityComparer<T>.Default compares these enums and bools by value, so assigning
			// the current value raises nothing.
			if (EqualityComparer<T>.Default.Equals(field, value))
				return;
			field = value;
			Raise(name);
		}

		void Raise(params string[] names)
		{
			// Names are raised in the order Refresh added them: left title, left subtitle, right
			// title, right subtitle, then the GPS strength.
			Model.Instance.Post(() =>
			{
				foreach (var name in names)
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			});
		}
	}
}
