/*
 * Rows interval workouts through the engine and drives the phone from History to the practice's
 * export menu. There it picks a format and workouts, then parses what the GPX, KML, TCX and CSV
 * exports write. Track, lap and row counts are compared with the rowed workout. The helpers all
 * read the model's current practice, so RowIntervals runs before ChooseWorkouts. AllButNewest is
 * both the newest workout's index and the number of earlier rows to untick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Android.OS;
using Android.StandIn;
using Android.Widget;
using Device;
using WelvoTor.CrewNerd;
using Xunit;
using Intent = Android.Content.Intent;

namespace WelvoTor.Tests
{
	/// <summary>
	/// The export screens, opened as the practice screen's Export opens them, on workouts rowed
	/// through the engine. The practice also holds earlier tests' workouts, so each export keeps
	/// only the newest workout ticked.
	/// </summary>
	public class ExportTests : EngineTest
	{
		public ExportTests()
		{
			Phone.Start();
			Phone.Tap("btnEvaluate");
			Phone.PressDialogButton("Let's Go!");
			// In evaluation mode the trial limit would stop the timer, so the tests row as a full
			// user.
			Model.IsTrial = false;
		}

		/// <summary>
		/// Rows a minute of 20 s pieces with 10 s rests (work, rest, work, rest).
		/// </summary>
		internal static Workout RowIntervals()
		{
			// This gives two 20 s work segments, which TCX and CSV count as the intervals. GPX and
			// KML also count the two rests as segments.
			Model.StartWorkout(new Workout(new IntervalProvider(CrewNerd.Common.DurationType.Time, 20, 10)));
			Model.StartStopPressed();
			Feed(Rowing);
			Model.StartStopPressed();
			// Count − 1 indexes the newest workout, the one just rowed.
			return Model.History.GetPracticeAtTime(Model.PracticeStartTime.Ticks).Workouts[AllButNewest];
		}

		/// <summary>
		/// Each LocationEvent is one GPS fix, so this is the number of track points an export
		/// should hold.
		/// </summary>
		internal static int Fixes(Workout workout) => workout.Segments.Sum(s => s.SegmentEvents.OfType<LocationEvent>().Count());

		/// <summary>The export menu, as PracticeActivity starts it.</summary>
		internal static void OpenExportMenu()
		{
			var practices = Model.History.Practices;
			// The practice's row in the history list, taken at its index in History.Practices.
			var index = practices.IndexOf(Model.History.GetPracticeAtTime(Model.PracticeStartTime.Ticks));
			Phone.Tap("History");
			Phone.Item("listPractices", index);
			Phone.Menu("Export");
		}

		/// <summary>The export menu with a format chosen and the first rows unticked.</summary>
		internal static void ChooseWorkouts(string format, int untick)
		{
			OpenExportMenu();
			Phone.Tap(format);
			// Rows follow the workouts' order, so unticking the first Count − 1 leaves only the
			// newest ticked.
			for (int i = 0; i < untick; i++)
				Phone.Item("workoutList", i);
		}

		internal static int AllButNewest => Model.History.GetPracticeAtTime(Model.PracticeStartTime.Ticks).Workouts.Count - 1;

		/// <summary>Exports to a new folder, as USB does, and returns the files written there by name.</summary>
		static Dictionary<string, string> ToFolder()
		{
			Phone.Tap("btnStartExport");
			Phone.PressDialogButton("USB");
			// A new GUID-named folder holds only this export's files, so the returned dictionary
			// has nothing from earlier tests.
			var folder = Directory.CreateDirectory(Path.Combine(DeviceData.Root, "exports", Guid.NewGuid().ToString("N"))).FullName;
			Phone.Answer(folder);
			Assert.Equal("Export completed", Phone.Dialog.Title);
			Phone.PressDialogButton("Dismiss");
			Assert.IsType<PracticeActivity>(Phone.Foreground);
			return Directory.GetFiles(folder).ToDictionary(Path.GetFileName, File.ReadAllText);
		}

		internal static XmlNamespaceManager Load(string xml, string uri, out XmlDocument doc)
		{
			doc = new XmlDocument();
			doc.LoadXml(xml);
			var ns = new XmlNamespaceManager(doc.NameTable);
			// XPath needs a prefix for a default namespace, so callers write x: for the format's
			// own elements.
			ns.AddNamespace("x", uri);
			return ns;
		}

		[Fact]
		public void GpxHasATrackSegmentPerSegmentAndEveryFix()
		{
			var workout = RowIntervals();
			ChooseWorkouts("GPX", AllButNewest);
			var file = Assert.Single(ToFolder());
			Assert.EndsWith(".gpx", file.Key);
			var ns = Load(file.Value, "http://www.topografix.com/GPX/1/1", out var gpx);
			ns.AddNamespace("gpxdata", "http://www.cluetrust.com/XML/GPXDATA/1/0");
			Assert.Equal(1, gpx.SelectNodes("//x:trk", ns).Count);
			Assert.Equal(4, gpx.SelectNodes("//x:trkseg", ns).Count);
			Assert.Equal(Fixes(workout), gpx.SelectNodes("//x:trkseg/x:trkpt", ns).Count);
			// The last cadence is 30, the rate the Rowing replay gives.
			Assert.Equal("30", gpx.SelectSingleNode("(//gpxdata:cadence)[last()]", ns).InnerText);
		}

		[Fact]
		public void KmlHasALinePerSegment()
		{
			var workout = RowIntervals();
			ChooseWorkouts("KML", AllButNewest);
			var ns = Load(Assert.Single(ToFolder()).Value, "http://www.opengis.net/kml/2.2", out var kml);
			var lines = kml.SelectNodes("//x:Placemark/x:MultiGeometry/x:LineString/x:coordinates", ns).Cast<XmlNode>().ToList();
			Assert.Equal(4, lines.Count);
			// Each coordinates text is whitespace-separated tuples, one per fix, so the tokens add
			// up to the workout's fixes.
			Assert.Equal(Fixes(workout), lines.Sum(l => l.InnerText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length));
		}

		[Fact]
		public void TcxByEmailHasALapPerWorkSegmentAndNoPositionWithoutGps()
		{
			var workout = RowIntervals();
			// A piece rowed without GPS, saved as a second workout.
			Model.StartWorkout(new Workout(new JustRowProvider()));
			Model.StartStopPressed();
			// Only the accelerometer rows of the first 10 s are fed, so the piece has strokes but
			// no fixes.
			Feed(Rowing.Where(r => r.Kind == "accel"), 0, 10000);
			Model.StartStopPressed();
			// Unticking one row fewer leaves the two newest ticked: the intervals and the GPS-less
			// piece.
			ChooseWorkouts("TCX", AllButNewest - 1);
			Phone.Tap("btnStartExport");
			Phone.PressDialogButton("Email");

			// The app starts a chooser, and its ExtraIntent is the send intent that carries the
			// attachment.
			var mail = (Intent)Activities.Request.Intent.Extras.Get(Intent.ExtraIntent);
			Assert.Equal(Intent.ActionSendMultiple, mail.Action);
			var attachment = Assert.Single((IList<IParcelable>)mail.Extras.Get(Intent.ExtraStream));
			string text;
			using (var reader = new StreamReader(Android.App.Application.Context.ContentResolver.OpenInputStream((Android.Net.Uri)attachment)))
				text = reader.ReadToEnd();
			Phone.Answer("ok");
			Assert.IsType<PracticeActivity>(Phone.Foreground);

			var ns = Load(text, "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2", out var tcx);
			var laps = tcx.SelectNodes("//x:Lap", ns).Cast<XmlNode>().ToList();
			// The two work segments give a lap each and the GPS-less piece gives the third. Rests
			// add no lap, so the first two laps' distances, within 0.1 m, sum to the work
			// distance.
			Assert.Equal(3, laps.Count);
			Assert.Equal(workout.WorkSegments.Sum(s => s.Distance), laps.Take(2).Sum(l => double.Parse(l["DistanceMeters"].InnerText, CultureInfo.InvariantCulture)), 0.1);
			// A trackpoint a second: 20 s pieces give 21 each.
			Assert.Equal(21, laps[0].SelectNodes("x:Track/x:Trackpoint", ns).Count);
			Assert.Null(laps[2].SelectSingleNode(".//x:Position", ns));
			Assert.DoesNotContain("NaN", text);
		}

		[Fact]
		public void CsvHasARowPerIntervalAndAFileForEach()
		{
			RowIntervals();
			// The 1-based number of the newest workout, which the CSV file names and rows carry.
			var number = AllButNewest + 1;
			ChooseWorkouts("CSV", AllButNewest);
			var files = ToFolder();
			var name = Model.History.GetPracticeAtTime(Model.PracticeStartTime.Ticks).ExportedFileName;
			Assert.Equal(new[] { name + ".csv", $"{name}_W{number}Int1.csv", $"{name}_W{number}Int2.csv" }, files.Keys.Order(StringComparer.Ordinal));
			var rows = files[name + ".csv"].Split(System.Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
			// A header, then one row per work interval.
			Assert.Equal(3, rows.Length);
			Assert.StartsWith("Workout;Name;Interval;Type;Start;Distance (m);Time;Strokes", rows[0]);
			var second = rows[2].Split(';');
			// Columns 0, 2, 3, 5 and 6 are Workout, Interval, Type, Distance and Time. 80 m is 20
			// s at 4 m/s.
			Assert.Equal(new[] { number.ToString(), "2", "Time (0:20)", "80", "0:20" }, new[] { second[0], second[2], second[3], second[5], second[6] });
		}

		[Fact]
		public void WorkoutRowsAreThereForAScreenReader()
		{
			RowIntervals();
			ChooseWorkouts("GPX", 0);
			Assert.All(Phone.View<ListView>(CrewNerd.Resource.Id.workoutList).Rows, row => Assert.Equal(Android.Views.ImportantForAccessibility.Yes, row.ImportantForAccessibility));
		}

		[Fact]
		public void NothingTickedDisablesTheExportButForCsv()
		{
			RowIntervals();
			// Unticking every row, the newest too, leaves nothing ticked.
			ChooseWorkouts("GPX", AllButNewest + 1);
			Assert.False(Phone.View<Button>(CrewNerd.Resource.Id.btnStartExport).Enabled);
			// Backing out of the workout chooser leaves the export menu open.
			Phone.Back();
			Assert.IsType<SelectExportTypeActivity>(Phone.Foreground);
			// Two more Backs leave the export screens, so that ChooseWorkouts can open the menu
			// afresh from History.
			Phone.Back();
			Phone.Back();
			ChooseWorkouts("CSV", AllButNewest + 1);
			// CSV stays exportable with nothing ticked, unlike GPX.
			Assert.True(Phone.View<Button>(CrewNerd.Resource.Id.btnStartExport).Enabled);
		}
	}
}
