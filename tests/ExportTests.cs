using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using WelvoTor.CrewNerd;
using WelvoTor.CrewNerd.Common;
using Xunit;

namespace WelvoTor.Tests
{
	/// <summary>
	/// The practice's exports, of workouts rowed through the engine and reloaded as History reads
	/// them. The practice also holds earlier tests' workouts, so each test selects its own.
	/// </summary>
	public class ExportTests : EngineTest
	{
		/// <summary>
		/// Rows a minute of 20 s pieces with 10 s rests (work, rest, work, rest), then selects only it.
		/// </summary>
		static Practice RowIntervals(out List<bool> selected, out Workout workout)
		{
			Model.StartWorkout(new Workout(new IntervalProvider(DurationType.Time, 20, 10)));
			Model.StartStopPressed();
			Feed(Rowing);
			Model.StartStopPressed();
			var practice = new History().GetPracticeAtTime(Model.PracticeStartTime.Ticks);
			var count = practice.Workouts.Count;
			selected = Enumerable.Range(0, count).Select(i => i == count - 1).ToList();
			workout = practice.Workouts[count - 1];
			return practice;
		}

		static int Fixes(Workout workout) => workout.Segments.Sum(s => s.SegmentEvents.OfType<LocationEvent>().Count());

		static XmlNamespaceManager Load(string xml, string uri, out XmlDocument doc)
		{
			doc = new XmlDocument();
			doc.LoadXml(xml);
			var ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("x", uri);
			return ns;
		}

		[Fact]
		public void GpxHasATrackSegmentPerSegmentAndEveryFix()
		{
			var practice = RowIntervals(out var selected, out var workout);
			var ns = Load(practice.ExportGpx(selected), "http://www.topografix.com/GPX/1/1", out var gpx);
			ns.AddNamespace("gpxdata", "http://www.cluetrust.com/XML/GPXDATA/1/0");
			Assert.Equal(1, gpx.SelectNodes("//x:trk", ns).Count);
			Assert.Equal(4, gpx.SelectNodes("//x:trkseg", ns).Count);
			Assert.Equal(Fixes(workout), gpx.SelectNodes("//x:trkseg/x:trkpt", ns).Count);
			Assert.Equal("30", gpx.SelectSingleNode("(//gpxdata:cadence)[last()]", ns).InnerText);
		}

		[Fact]
		public void KmlHasALinePerSegment()
		{
			var practice = RowIntervals(out var selected, out var workout);
			var ns = Load(practice.ExportKml(selected), "http://www.opengis.net/kml/2.2", out var kml);
			var lines = kml.SelectNodes("//x:Placemark/x:MultiGeometry/x:LineString/x:coordinates", ns).Cast<XmlNode>().ToList();
			Assert.Equal(4, lines.Count);
			Assert.Equal(Fixes(workout), lines.Sum(l => l.InnerText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length));
		}

		[Fact]
		public void TcxHasALapPerWorkSegmentAndNoPositionWithoutGps()
		{
			var practice = RowIntervals(out var selected, out var workout);
			// A piece rowed without GPS, saved as a second workout.
			Model.StartWorkout(new Workout(new JustRowProvider()));
			Model.StartStopPressed();
			Feed(Rowing.Where(r => r.Kind == "accel"), 0, 10000);
			Model.StartStopPressed();
			practice = new History().GetPracticeAtTime(Model.PracticeStartTime.Ticks);
			selected.Add(true);

			var text = practice.ExportTcx(selected);
			var ns = Load(text, "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2", out var tcx);
			var laps = tcx.SelectNodes("//x:Lap", ns).Cast<XmlNode>().ToList();
			Assert.Equal(3, laps.Count);
			Assert.Equal(workout.WorkSegments.Sum(s => s.Distance), laps.Take(2).Sum(l => double.Parse(l["DistanceMeters"].InnerText, CultureInfo.InvariantCulture)), 0.1);
			// A trackpoint a second: 20 s pieces give 21 each.
			Assert.Equal(21, laps[0].SelectNodes("x:Track/x:Trackpoint", ns).Count);
			Assert.Null(laps[2].SelectSingleNode(".//x:Position", ns));
			Assert.DoesNotContain("NaN", text);
		}

		[Fact]
		public void SummaryCsvHasARowPerInterval()
		{
			var practice = RowIntervals(out var selected, out var workout);
			var rows = practice.ExportCsv(selected).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal(3, rows.Length);
			Assert.StartsWith("Workout;Name;Interval;Type;Start;Distance (m);Time;Strokes", rows[0]);
			var second = rows[2].Split(';');
			Assert.Equal(new[] { selected.Count.ToString(), "2", "Time (0:20)", "80", "0:20" }, new[] { second[0], second[2], second[3], second[5], second[6] });
		}

		[Fact]
		public void Concept2ResultHoldsTheWorkTotalsAndIntervals()
		{
			var practice = RowIntervals(out var selected, out var workout);
			var result = (JObject)JToken.Parse(practice.ExportConcept2(selected).ToString()).Single();
			Assert.Equal("water", (string)result["type"]);
			Assert.Equal("VariableInterval", (string)result["workout_type"]);
			Assert.Equal((int)Math.Round(workout.WorkSegments.Sum(s => s.Distance)), (int)result["distance"]);
			Assert.InRange((int)result["time"], 395, 405);
			var intervals = result["workout"]["intervals"];
			Assert.Equal(2, intervals.Count());
			Assert.InRange((int)intervals[0]["rest_time"], 95, 105);
			// Strokes before a speed is known carry no pace, not an overflowed one.
			Assert.All(result["stroke_data"], p => Assert.InRange((int)p["p"], 0, 1300));
		}

		[Fact]
		public void PwxHasEverySegmentAndARunningSampleForEachFix()
		{
			var practice = RowIntervals(out var selected, out var workout);
			var ns = Load(practice.ExportPwx(selected), "http://www.peaksware.com/PWX/1/0", out var pwx);
			Assert.Equal(4, pwx.SelectNodes("/x:pwx/x:workout/x:segment", ns).Count);
			Assert.Equal(Fixes(workout), pwx.SelectNodes("/x:pwx/x:workout/x:sample", ns).Count);
			// The second piece begins after the first piece and its rest.
			Assert.InRange(double.Parse(pwx.SelectSingleNode("/x:pwx/x:workout/x:segment[3]/x:summarydata/x:beginning", ns).InnerText, CultureInfo.InvariantCulture), 29.5, 30.5);
		}

		[Fact]
		public void SportlyzerWorkoutHoldsEveryFix()
		{
			var practice = RowIntervals(out var selected, out var workout);
			var json = JObject.Parse(practice.ExportSportlyzer(selected).Single());
			Assert.Equal(Fixes(workout), json["waypoints"].Count());
			Assert.Equal(6, json["waypoints"][0].Count());
		}

		[Fact]
		public void OnlySelectedWorkoutsAreExported()
		{
			var practice = RowIntervals(out var selected, out _);
			Model.StartWorkout(new Workout(new JustRowProvider()));
			Model.StartStopPressed();
			Feed(Rowing, 0, 10000);
			Model.StartStopPressed();
			practice = new History().GetPracticeAtTime(Model.PracticeStartTime.Ticks);
			selected.Add(false);

			Assert.Single(practice.ExportConcept2(selected));
			Assert.Single(practice.ExportSportlyzer(selected));
			Assert.DoesNotContain("Just Row", practice.ExportGpx(selected));
			Assert.Contains("Just Row", practice.ExportGpx());
		}
	}
}
