/*
 * Drives the rowing engine through EngineTest's shared Model with replayed sensor rows. It checks
 * how pieces end, how strokes are counted, how a workout is saved to history, the trial limit and
 * SegmentTimer's arithmetic. Each test starts a workout and presses start/stop as a rower would.
 * It then feeds rows and reads the results off the model, or off a History loaded afresh from
 * storage.
 */
using System;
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
			// The piece ends only after a row takes it past 200 m, so the distance may overshoot a
			// little.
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
			// The bounds take the Rowing replay as about a minute at 4 m/s and 30 strokes a
			// minute. That gives 30 strokes, a rate of 30 and about 240 m.
			Assert.InRange(segment.StrokeCount, 29, 31);
			Assert.InRange(Model.StrokeRate, 29f, 31f);
			Assert.InRange(segment.Distance, 235f, 245f);
		}

		[Fact]
		public void StrokesCountAfterThePhoneLayStillAtTheStart()
		{
			// A new practice starts the accelerometer afresh, and the phone lies flat for 30 s
			// before the rowing, at 50 Hz as it reports.
			Model.StartPractice();
			// 1500 rows 20 ms apart make the 30 s. They carry gravity alone, 9.81 on the third
			// axis, so there is no stroke in them.
			Feed(Enumerable.Range(0, 1500).Select(i => new Device.Replay.Row { Time = i * 20, Kind = "accel", Values = new[] { 0, 0, 9.81 } }));
			Model.StartWorkout(new Workout(new JustRowProvider()));
			Model.StartStopPressed();

			Feed(Rowing);

			Assert.InRange(Model.CurrentWorkout.CurrentSegment.StrokeCount, 29, 31);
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
			// Only the running time counts: 30 s plus 20 s is 50 s, which at 4 m/s is about 200 m.
			// The 10 s while stopped is left out.
			Assert.InRange(segment.Timer.ElapsedTime.TotalSeconds, 49, 51);
			Assert.InRange(segment.Distance, 190f, 205f);
			Assert.True(practice.TotalDistance >= segment.Distance);
		}

		[Fact]
		public void EvaluationLimitStopsTheTimerOnlyInEvaluationMode()
		{
			Model.StartWorkout(new Workout(new JustRowProvider()));
			Model.StartStopPressed();
			// 10.5 minutes is past the evaluation limit. While IsTrial is false, that only sets
			// TrialUseExpired.
			Still(TimeSpan.FromMinutes(10.5));
			Assert.True(Model.TrialUseExpired);
			Assert.Equal(TimerState.Running, Model.TimerState);

			Model.IsTrial = true;
			Still(TimeSpan.FromSeconds(1));
			Assert.Equal(TimerState.Stopped, Model.TimerState);
			// After the limit, start does not restart the timer.
			Model.StartStopPressed();
			Still(TimeSpan.FromSeconds(1));
			Assert.Equal(TimerState.Stopped, Model.TimerState);
		}

		[Fact]
		public void TimerResumedAfterItsEndCountsOnlyTheGapAsPaused()
		{
			var timer = new SegmentTimer();
			timer.StartAt(1000);
			// Times are in milliseconds. The timer runs from 1000 to 5000, the 5000 to 7000 gap is
			// paused, and it runs again from 7000 to 10000.
			timer.EndAt(5000);
			timer.StartAt(7000);
			timer.StopAt(10000);
			// 4 s before the end and 3 s after the resume.
			Assert.Equal(TimeSpan.FromSeconds(7), timer.ElapsedTime);
		}
	}
}
