using System;
using System.IO;
using System.Linq;
using WelvoTor.CrewNerd;
using WelvoTor.CrewNerd.Common;
using Xunit;

namespace WelvoTor.Tests
{
	public class EngineTests : EngineTest
	{
		[Fact]
		public void DistancePieceEndsByItself()
		{
			Model.StartWorkout(new Workout(new SingleProvider(DurationType.Distance, 200)));
			Model.StartStopPressed();
			Assert.Equal(TimerState.Running, Model.TimerState);

			Feed(Rowing);

			var piece = Model.CurrentWorkout.CurrentSegment;
			Assert.True(piece.HasFinished);
			Assert.Equal(TimerState.Stopped, Model.TimerState);
			Assert.InRange(piece.Distance, 200f, 205f);
			// 200 m at 4 m/s.
			Assert.InRange(piece.Timer.ElapsedTime.TotalSeconds, 49, 52);
			Assert.Equal("Repeat", Model.SkipButtonText);
		}

		[Fact]
		public void StrokesGiveTheStrokeRate()
		{
			Model.StartWorkout(new Workout(new JustRowProvider()));
			Model.StartStopPressed();

			Feed(Rowing);

			var segment = Model.CurrentWorkout.CurrentSegment;
			Assert.InRange(segment.StrokeCount, 29, 31);
			Assert.InRange(Model.StrokeRate, 29f, 31f);
			Assert.InRange(segment.Distance, 235f, 245f);
		}

		[Fact]
		public void StoppedWorkoutReloadsThroughHistory()
		{
			Model.StartWorkout(new Workout(new JustRowProvider()));
			Model.StartStopPressed();
			Feed(Rowing, 0, 30000);
			// A stop in the middle: rowing on while stopped counts nothing.
			Model.StartStopPressed();
			Feed(Rowing, 30000, 40000);
			Model.StartStopPressed();
			Feed(Rowing, 40000, 60000);
			Model.StartStopPressed();
			var rowed = Model.CurrentWorkout.CurrentSegment;

			// What a restarted app reads.
			var history = new History();
			var practice = history.GetPracticeAtTime(Model.PracticeStartTime.Ticks);
			Assert.NotNull(practice);
			var workout = practice.Workouts[practice.Workouts.Count - 1];
			Assert.False(workout.IsCorrupted);
			var segment = workout.Segments.Single();
			Assert.Equal(rowed.StrokeCount, segment.StrokeCount);
			Assert.InRange(segment.Timer.ElapsedTime.TotalSeconds, 49, 51);
			Assert.InRange(segment.Distance, 190f, 205f);
			Assert.True(practice.TotalDistance >= segment.Distance);

			// Notes typed on the practice screen are kept without a save step.
			practice.BoatName = "Quad";
			Assert.Equal("Quad", new History().GetPracticeAtTime(Model.PracticeStartTime.Ticks).BoatName);
		}

		[Fact]
		public void EvaluationLimitStopsTheTimerOnlyInEvaluationMode()
		{
			Model.StartWorkout(new Workout(new JustRowProvider()));
			Model.StartStopPressed();
			Still(TimeSpan.FromMinutes(10.5));
			Assert.True(Model.TrialUseExpired);
			Assert.Equal(TimerState.Running, Model.TimerState);

			Model.IsTrial = true;
			Still(TimeSpan.FromSeconds(1));
			Assert.Equal(TimerState.Stopped, Model.TimerState);
			Model.StartStopPressed();
			Still(TimeSpan.FromSeconds(1));
			Assert.Equal(TimerState.Stopped, Model.TimerState);
		}

		[Fact]
		public void CoursesFileWithATriangleStartKeepsTheParsersError()
		{
			var path = GeographicProvider.CoursesPath;
			File.WriteAllText(path, @"<?xml version=""1.0"" encoding=""UTF-8""?>
<kml xmlns=""http://www.opengis.net/kml/2.2""><Document><Folder><name>Lake 500</name>
<Placemark><name>start</name><Polygon><outerBoundaryIs><LinearRing><coordinates>
-0.1200,51.5000 -0.1190,51.5000 -0.1195,51.5005
</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark>
<Placemark><name>finish</name><Polygon><outerBoundaryIs><LinearRing><coordinates>
-0.1200,51.5045 -0.1190,51.5045 -0.1190,51.5050 -0.1200,51.5050 -0.1200,51.5045
</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark>
</Folder></Document></kml>");
			try
			{
				GeographicProvider.LoadedCoursesStale = true;
				Assert.Empty(Model.CustomCourses);
				var error = Assert.IsType<InvalidDataException>(Model.CustomCoursesException);
				Assert.Contains("Not enough points in the 'start' polygon", error.Message);
			}
			finally
			{
				File.Delete(path);
			}

			GeographicProvider.LoadedCoursesStale = true;
			Assert.Empty(Model.CustomCourses);
			Assert.Null(Model.CustomCoursesException);
		}

		[Fact]
		public void CoachTapsCountAsStrokes()
		{
			Model.Settings.CoachModeEnabled = true;
			try
			{
				Model.StartWorkout(new Workout(new JustRowProvider()));
				Model.StartStopPressed();
				// The phone's own strokes are ignored in coach mode.
				Feed(Rowing, 0, 10000);
				for (int i = 0; i < 12; i++)
				{
					Android.OS.SystemClock.Advance(TimeSpan.FromSeconds(2.5));
					Model.StrokeDetected(Model.Now);
				}

				Assert.Equal(12, Model.CurrentWorkout.CurrentSegment.StrokeCount);
				Assert.InRange(Model.StrokeRate, 23.9f, 24.1f);
			}
			finally
			{
				Model.Settings.CoachModeEnabled = false;
			}
		}

		[Fact]
		public void CoursePieceRunsFromTheStartGateToTheFinishGate()
		{
			// Gates across the replay's line due north: the start around its first fixes, the
			// finish about 190 m on.
			var course = CoursesParser.GetCoursesFromString(@"<kml><Folder><name>Lake 200</name>
<Placemark><name>start</name><Polygon><coordinates>-0.1205,51.4999 -0.1195,51.4999 -0.1195,51.5001 -0.1205,51.5001 -0.1205,51.4999</coordinates></Polygon></Placemark>
<Placemark><name>finish</name><Polygon><coordinates>-0.1205,51.5017 -0.1195,51.5017 -0.1195,51.5020 -0.1205,51.5020 -0.1205,51.5017</coordinates></Polygon></Placemark>
</Folder></kml>").Single();

			Model.StartWorkout(new Workout(course.Clone()));
			Model.StartStopPressed();
			Assert.Equal(TimerState.Paused, Model.TimerState);

			Feed(Rowing);

			var piece = Model.CurrentWorkout.CurrentSegment;
			Assert.True(piece.HasFinished);
			Assert.Equal(TimerState.Stopped, Model.TimerState);
			// Started on the second fix in the start gate, ended on the second in the finish gate.
			Assert.InRange(piece.Timer.ElapsedTime.TotalSeconds, 47, 49);
		}
	}
}
