/*
 * Tests of the Workouts tab in evaluation mode with the trial limit lifted. SaveLibraryWith writes
 * workouts into the stored library just after entry 0 before the app starts, and OpenCourses
 * writes a course KML, marks loaded courses stale and taps Load Courses. The tests cover adding a
 * single-distance workout, a countdown start, Move to top, timing a course between its gates,
 * courses nested in an outer folder, and the parser error for a bad start gate.
 */
using System;
using System.IO;
using Android.Speech.Tts;
using Device;
using WelvoTor.CrewNerd;
using WelvoTor.CrewNerd.Common;
using Xunit;

namespace WelvoTor.Tests
{
	public class WorkoutsTabTests : EngineTest
	{
		/// <summary>Starts the app in evaluation mode and shows the Workouts tab.</summary>
		static void OpenWorkoutsTab()
		{
			Phone.Start();
			Phone.Tap("btnEvaluate");
			Phone.PressDialogButton("Let's Go!");
			// No evaluation limit here: an earlier test may have used it up.
			Model.IsTrial = false;
			Phone.Tap("Workouts");
		}

		static void SaveLibraryWith(ISegmentProvider provider)
		{
			// Reloading first makes the insert apply to the library as currently stored. Inserting
			// at 1 keeps entry 0 first, and each call pushes earlier inserts down one place.
			Model.ReloadWorkoutLibrary();
			Model.WorkoutLibrary.WorkoutList.Insert(1, provider);
			Model.SaveWorkoutLibrary();
		}

		[Fact]
		public void NewSingleDistanceComesRightAfterEntry0()
		{
			OpenWorkoutsTab();
			Phone.Menu("Add workout");
			Phone.Tap("singleDistanceButton");
			// Save is refused while every digit is still zero.
			Assert.Throws<InvalidOperationException>(() => Phone.Tap("btnSave"));

			// Picking 5 on pickerDigit3 makes the distance 500 m, as the row text checked below
			// shows.
			Phone.Pick("pickerDigit3", "5");
			Phone.Tap("btnSave");

			Assert.IsType<MainActivity>(Phone.Foreground);
			// List rows are one ahead of library entries, so entry 1 is shown in row [2].
			Assert.Contains("[2] workoutName TextView \"500 m\"", Phone.Screen());
			var added = Assert.IsType<SingleProvider>(Model.WorkoutLibrary.WorkoutList[1]);
			Assert.Equal(DurationType.Distance, added.WorkType);
		}

		[Fact]
		public void CountdownRunsIntoTheFirstPiece()
		{
			SaveLibraryWith(new SingleProvider(DurationType.Distance, 500));
			OpenWorkoutsTab();

			Phone.Item("listWorkouts", 2);
			Assert.Equal("500 m", Phone.Dialog.Title);
			// Choosing a 15-second countdown loads the workout onto the Row tab with the interval
			// shown as Start....
			Phone.PressDialogButton("15 seconds");

			Assert.Equal("500 m", Model.WorkoutName);
			Assert.Equal("Start...", Model.IntervalNumber);
			Assert.Equal("Row", ((AndroidX.AppCompat.App.AppCompatActivity)Phone.Foreground).SupportActionBar.SelectedTab.Text);
			Phone.Tap("button_start");
			// Sixteen still seconds outlast the 15 s countdown, so interval 1 is running and "Go"
			// has been spoken.
			Still(TimeSpan.FromSeconds(16));
			Assert.Equal("1", Model.IntervalNumber);
			Assert.Equal(TimerState.Running, Model.TimerState);
			Assert.Contains("Go", TextToSpeech.Said);
		}

		[Fact]
		public void MoveToTopKeepsEntry0First()
		{
			// After both inserts the library is just-row, 1:30, 2:30, so list row 1 is entry 0 and
			// row 3 is 2:30.
			SaveLibraryWith(new SingleProvider(DurationType.Time, 150));
			SaveLibraryWith(new SingleProvider(DurationType.Time, 90));
			OpenWorkoutsTab();

			Phone.LongItem("listWorkouts", 1);
			// Entry 0 offers no Move to top, so choosing it throws.
			Assert.Throws<InvalidOperationException>(() => Phone.Context("Move to top"));

			Phone.LongItem("listWorkouts", 3);
			Phone.Context("Move to top");

			// Moving 2:30 to the top puts it at index 1, after the entry that stays first, and
			// 1:30 drops to index 2.
			Assert.True(Model.WorkoutLibrary.WorkoutList[0].IsJustRow);
			Assert.Equal("2:30", Model.WorkoutLibrary.WorkoutList[1].Name);
			Assert.Equal("1:30", Model.WorkoutLibrary.WorkoutList[2].Name);
		}

		/// <summary>
		/// The {0} placeholder takes the start gate's coordinates; the finish gate is a fixed
		/// closed ring of five points.
		/// </summary>
		const string CourseKml = @"<kml><Folder><name>Lake 200</name>
<Placemark><name>start</name><Polygon><coordinates>{0}</coordinates></Polygon></Placemark>
<Placemark><name>finish</name><Polygon><coordinates>-0.1205,51.5017 -0.1195,51.5017 -0.1195,51.5020 -0.1205,51.5020 -0.1205,51.5017</coordinates></Polygon></Placemark>
</Folder></kml>";

		const string StartGate = "-0.1205,51.4999 -0.1195,51.4999 -0.1195,51.5001 -0.1205,51.5001 -0.1205,51.4999";

		static void OpenCourses(string startPolygon, string outerFolder = null)
		{
			var kml = string.Format(CourseKml, startPolygon);
			// Map tools often export the courses inside a folder of their own.
			if (outerFolder != null)
				kml = kml.Replace("<kml>", "<kml><Folder><name>" + outerFolder + "</name>").Replace("</kml>", "</Folder></kml>");
			File.WriteAllText(GeographicProvider.CoursesPath, kml);
			// The stale flag makes the next load read the file again instead of reusing earlier
			// courses.
			GeographicProvider.LoadedCoursesStale = true;
			OpenWorkoutsTab();
			Phone.Tap("btnLoadCourses");
			// Read once: the dialog keeps what was loaded.
			File.Delete(GeographicProvider.CoursesPath);
		}

		[Fact]
		public void CourseTimesItselfBetweenTheGates()
		{
			// The start gate lies around the replay's first fixes, the finish about 190 m north.
			OpenCourses(StartGate);
			Assert.Equal("Select a custom course", Phone.Dialog.Title);
			Phone.Item("lstCourses", 0);
			Assert.Null(Phone.Dialog);
			Assert.Equal("Lake 200", Model.WorkoutName);

			Phone.Tap("button_start");
			// Start leaves the timer paused: timing begins only when the boat crosses the start
			// gate.
			Assert.Equal(TimerState.Paused, Model.TimerState);
			Feed(Rowing);

			Assert.True(Model.CurrentWorkout.CurrentSegment.HasFinished);
			// The elapsed time is the time between the two gates over the replay, checked within a
			// small range.
			Assert.InRange(Model.CurrentWorkout.CurrentSegment.Timer.ElapsedTime.TotalSeconds, 47, 49);
		}

		[Fact]
		public void CoursesInsideAnOuterFolderAreListed()
		{
			OpenCourses(StartGate, "My courses");
			Assert.Equal("Select a custom course", Phone.Dialog.Title);
			Assert.Equal("Lake 200", Assert.Single(Model.CustomCourses).Name);
		}

		[Fact]
		public void TriangleStartGateShowsTheParsersError()
		{
			// Three points that do not close the ring are too few for the start polygon, and the
			// parser's message is shown in the dialog.
			OpenCourses("-0.1200,51.5000 -0.1190,51.5000 -0.1195,51.5005");

			Assert.Equal("Failed to load courses!", Phone.Dialog.Title);
			Assert.Contains("Not enough points in the 'start' polygon for course 'Lake 200'", Phone.Screen());
		}
	}
}
