/*
 * Tests of the History tab that run on the shared Model from EngineTest. RowPractice records each
 * practice and returns its start ticks as a key, and Find maps those ticks back to History's
 * Practice. OpenPractice drives the Phone into evaluation mode and taps that practice's row, so
 * list positions come from History.Practices order rather than fixed numbers. The tests then check
 * the list rows, the detail fields, that edits persist, the intervals screen, the map, and that
 * Delete removes the stored files.
 */
using System;
using System.IO;
using System.Linq;
using Android.Widget;
using Device;
using WelvoTor.CrewNerd;
using DurationType = WelvoTor.CrewNerd.Common.DurationType;
using TimerState = WelvoTor.CrewNerd.Common.TimerState;
using Xunit;

namespace WelvoTor.Tests
{
	public class HistoryTests : EngineTest
	{
		/// <summary>
		/// Rows a practice of its own, as after the video-sync notice's Start Practice: the
		/// workout runs over the replay up to toMs, or over coach-mode taps with no GPS, and stops.
		/// </summary>
		static long RowPractice(ISegmentProvider plan, int toMs = 60000, bool coachTaps = false)
		{
			// A new practice is started before the workout so the workout is recorded under it,
			// and StartStopPressed then starts the timer.
			Model.StartPractice();
			Model.StartWorkout(new Workout(plan));
			Model.StartStopPressed();
			if (coachTaps)
			{
				// Coach mode is on only while tapping and is turned off again afterwards, because
				// Settings belong to the shared Model and later practices would otherwise inherit
				// it.
				Model.Settings.CoachModeEnabled = true;
				// Twelve taps 2.5 s apart advance the clock 30 s, giving strokes with no GPS
				// fixes, which is what makes the map refuse this practice later.
				for (int i = 0; i < 12; i++)
				{
					Android.OS.SystemClock.Advance(TimeSpan.FromSeconds(2.5));
					Model.StrokeDetected(Model.Now);
				}
				Model.Settings.CoachModeEnabled = false;
			}
			else
				Feed(Rowing, 0, toMs);
			// A plan can stop on its own during the replay, so the timer is pressed only if it has
			// not already stopped.
			if (Model.TimerState != TimerState.Stopped)
				Model.StartStopPressed();
			return Model.PracticeStartTime.Ticks;
		}

		/// <summary>
		/// Returns null once the practice is deleted, as DeleteRemovesTheFiles asserts.
		/// </summary>
		static Practice Find(long ticks) => Model.History.GetPracticeAtTime(ticks);

		/// <summary>Starts the app, chooses evaluation, and opens the practice from the History tab.</summary>
		static void OpenPractice(long ticks)
		{
			Phone.Start();
			Phone.Tap("btnEvaluate");
			Phone.PressDialogButton("Let's Go!");
			Phone.Tap("History");
			// The row index is looked up in History's current order, so it stays right however
			// many earlier practices exist.
			Phone.Item("listPractices", Model.History.Practices.IndexOf(Find(ticks)));
		}

		static string Text(int id) => Phone.View<TextView>(id).Text;

		[Fact]
		public void PracticeListOpensAPractice()
		{
			// Ten 100 m distance intervals rowed over the default 60 s of replay, so the overall
			// distance checked below reflects how far the replay gets, not 1000 m.
			var intervals = RowPractice(new IntervalProvider(DurationType.Distance, 100, 10));
			var open = RowPractice(new JustRowProvider(), 30000);

			OpenPractice(intervals);

			// One row per practice, in History's order.
			var rows = ((MainActivity)Model.Activity).FindViewById<ListView>(Resource.Id.listPractices).Rows;
			Assert.Equal(Model.History.Practices.Count, rows.Count);
			var openRow = ((TextView)rows[Model.History.Practices.IndexOf(Find(open))]).Text;
			// Each row ends with a newline followed by the practice's total distance rounded to
			// whole metres.
			Assert.EndsWith($"\n{Math.Round(Find(open).TotalDistance)} m", openRow);

			Assert.IsType<PracticeActivity>(Phone.Foreground);
			var start = Find(intervals).PracticeStartTime.LocalDateTime;
			// Date and time are shown in the device's local time, so the expected values are
			// formatted from LocalDateTime.
			Assert.Equal(start.ToLongDateString(), Text(Resource.Id.Date));
			Assert.Equal(start.ToShortTimeString(), Text(Resource.Id.StartTime));
			Assert.InRange(int.Parse(Text(Resource.Id.OverallDistance)), 230, 245);
			Assert.Equal("m", Text(Resource.Id.OverallDistanceUnits));
		}

		[Fact]
		public void PracticeEditsAreKept()
		{
			var ticks = RowPractice(new JustRowProvider(), 30000);
			OpenPractice(ticks);
			Phone.Type("BoatName", "Quad");
			Phone.Type("Athletes", "Ann, Bea");
			Phone.Type("Notes", "Windy");
			Phone.Back();

			OpenPractice(ticks);
			Assert.Equal("Quad", Text(Resource.Id.BoatName));
			Assert.Equal("Ann, Bea", Text(Resource.Id.Athletes));
			// What a restarted app reads from storage.
			Assert.Equal("Windy", new History().GetPracticeAtTime(ticks).Description);
		}

		[Fact]
		public void IntervalsScreenListsTheSegments()
		{
			var ticks = RowPractice(new IntervalProvider(DurationType.Distance, 100, 10));
			OpenPractice(ticks);

			// The header and footer rows open nothing.
			Phone.Item("ListView", 0);
			// The list has a header at 0 and a footer at Workouts.Count + 1, so tapping either
			// must leave PracticeActivity in front.
			Phone.Item("ListView", Find(ticks).Workouts.Count + 1);
			Assert.IsType<PracticeActivity>(Phone.Foreground);

			// Row 0 is the header, so row 1 is the first workout.
			Phone.Item("ListView", 1);

			Assert.IsType<IntervalsActivity>(Phone.Foreground);
			var segments = Find(ticks).Workouts[0].Segments;
			var rows = Phone.View<ListView>(Resource.Id.listIntervals).Rows;
			Assert.Equal(segments.Count, rows.Count);
			Assert.True(rows.Count >= 3);
			// The first segment is one of the 100 m intervals, so its distance cell reads 100.
			Assert.Equal("100", rows[0].FindViewById<TextView>(Resource.Id.textDistance).Text);
			Assert.Equal(segments[1].DurationTypeName, rows[1].FindViewById<TextView>(Resource.Id.textDurationType).Text);
			Assert.Equal(segments[0].StrokeCount.ToString(), rows[0].FindViewById<TextView>(Resource.Id.textStrokeCount).Text);
		}

		[Fact]
		public void MapDrawsTheTrackOrRefusesWithoutGps()
		{
			var rowed = RowPractice(new JustRowProvider(), 30000);
			var tapped = RowPractice(new JustRowProvider(), coachTaps: true);

			OpenPractice(rowed);
			Phone.Menu("Map");
			Assert.IsType<MapActivity>(Phone.Foreground);
			var screen = Phone.Screen();
			Assert.Contains("marker green \"Workout 1, Interval 1 Start\" at 51.500", screen);
			Assert.Contains("marker red \"Workout 1, Interval 1 Finish\"", screen);
			Assert.Contains("polyline #FF0000FF", screen);

			OpenPractice(tapped);
			Phone.Menu("Map");
			// Without GPS the map screen never opens; the practice screen stays in front and shows
			// a dialog.
			Assert.IsType<PracticeActivity>(Phone.Foreground);
			Assert.Equal("Map view unavailable", Phone.Dialog.Title);
		}

		[Fact]
		public void DeleteRemovesTheFiles()
		{
			var ticks = RowPractice(new JustRowProvider(), 30000);
			// Stored files are named from the practice's UTC start ticks in hex: the practice file
			// in PracticeDirectoryPath and workout files as that name plus an underscore in
			// WorkoutDirectoryPath.
			var name = string.Format("{0:X}", Find(ticks).PracticeStartTime.UtcTicks);
			Func<int> files = () => Directory.GetFiles(Model.PracticeDirectoryPath, name + "*").Length
				+ Directory.GetFiles(Model.WorkoutDirectoryPath, name + "_*").Length;
			// One practice file and one workout file make 2.
			Assert.Equal(2, files());
			OpenPractice(ticks);

			Phone.Menu("Delete");
			// Answering No leaves both files in place.
			Phone.PressDialogButton("No");
			Assert.Equal(2, files());

			Phone.Menu("Delete");
			Phone.PressDialogButton("Yes");
			Assert.Equal(0, files());
			Assert.IsType<MainActivity>(Phone.Foreground);
			Assert.Null(Find(ticks));
			// The main list is rebuilt after a delete, so its row count again matches History.
			Assert.Equal(Model.History.Practices.Count, ((MainActivity)Model.Activity).FindViewById<ListView>(Resource.Id.listPractices).Count);
		}
	}
}
