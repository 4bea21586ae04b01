using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.OS;
using Device;
using Newtonsoft.Json.Linq;
using Services;
using WelvoTor.CrewNerd;
using WelvoTor.CrewNerd.Common;
using Xunit;

namespace WelvoTor.Tests
{
	/// <summary>Live tracking of a practice to the services' table, run in this process.</summary>
	public class TrackingTests : EngineTest, IDisposable
	{
		static readonly Server services;

		// Before the test's first https request.
		static TrackingTests()
		{
			services = LocalServices.Server;
		}

		public void Dispose()
		{
			// The other tests row untracked.
			Model.Settings.LiveTrackingEnabled = false;
		}

		/// <summary>Tracking asked for under this boat's name, then evaluation mode chosen.</summary>
		static void EvaluateWithTracking(string boat)
		{
			Model.Settings.LiveTrackingEnabled = true;
			Model.Settings.TrackingUnitName = boat;
			Model.Settings.TrackingGroupName = "Club";
			Model.Settings.TrackingPrivateId = "7;9";
			Phone.Start();
			Phone.Tap("btnEvaluate");
			Phone.PressDialogButton("Let's Go!");
			// A new start of the app, which an earlier test's evaluation limit does not outlast.
			Model.TrialUseExpired = false;
			Assert.True(Model.LiveTrackingEnabled);
		}

		/// <summary>
		/// Rows the replay's first seconds, a tenth of a real second apart: the client sends data
		/// at most once a real second.
		/// </summary>
		static void Row(int seconds)
		{
			for (int ms = 0; ms < seconds * 1000; ms += 1000)
			{
				Feed(Rowing, ms, ms + 999);
				SystemClock.Advance(TimeSpan.FromMilliseconds(20));
				Thread.Sleep(100);
			}
		}

		/// <summary>The table's records for the boat, once the session's end (common fields only) is there.</summary>
		static List<JObject> Table(string boat)
		{
			var path = Path.Combine(services.Data, "telemetry", "crewnerd_table.jsonl");
			for (int i = 0; ; i++)
			{
				var records = File.Exists(path) ? File.ReadAllLines(path).Select(JObject.Parse).Where(r => (string)r["BoatName"] == boat).ToList() : new List<JObject>();
				if (records.Any(r => r.Count == 5) || i == 100)
					return records;
				Thread.Sleep(100);
			}
		}

		[Fact]
		public void PracticeRecordsReachTheTable()
		{
			EvaluateWithTracking("Eight");
			var twoIntervals = new CustomProvider { Name = "2 x 20 s", Intervals = { new IntervalProvider(DurationType.Time, 20, 0), new IntervalProvider(DurationType.Time, 20, 0) } };
			Model.StartWorkout(new Workout(twoIntervals));
			Model.StartStopPressed();
			Row(30);
			Model.StartStopPressed();

			var records = Table("Eight");
			Assert.Single(records, r => r.ContainsKey("Activity"));
			Assert.Single(records, r => (string)r["WorkoutName"] == "2 x 20 s");
			Assert.Equal(new[] { 1, 2 }, records.Where(r => r.ContainsKey("IsRestInterval")).Select(r => (int)r["IntervalNumber"]).OrderBy(n => n));
			Assert.Contains(records, r => r.ContainsKey("IsTimerRunning"));
			Assert.Single(records, r => r.ContainsKey("AverageHeartRate"));
			Assert.Single(records, r => r.Count == 5);
			Assert.All(records, r => Assert.Equal("Club;7:9", (string)r["GroupPassword"]));
			Assert.All(records, r => Assert.Equal(Model.PracticeStartTime, (DateTimeOffset)r["PracticeStartTime"]));
		}

		[Fact]
		public void SessionTimeComesOffTheAllowance()
		{
			EvaluateWithTracking("Pair");
			Assert.Equal(1.0f, Model.Settings.TrackingHours);
			Model.StartWorkout(new Workout(new JustRowProvider()));
			Model.StartStopPressed();
			Row(5);
			Model.StartStopPressed();

			// Seconds of rowing cost the one-minute minimum.
			Assert.Equal(1.0 - 1.0 / 60, Model.Settings.TrackingHours, 4);
			Assert.True(Model.LiveTrackingEnabled);
		}

		[Fact]
		public void UsedUpAllowanceTurnsTrackingOff()
		{
			EvaluateWithTracking("Single");
			var changed = new List<string>();
			System.ComponentModel.PropertyChangedEventHandler handler = (s, e) => changed.Add(e.PropertyName);
			Model.PropertyChanged += handler;
			// Less than the minute a session costs at least.
			Model.Settings.TrackingHours = 0.01f;
			Model.StartWorkout(new Workout(new JustRowProvider()));
			Model.StartStopPressed();
			Row(5);
			Model.StartStopPressed();
			Phone.Settle();
			Model.PropertyChanged -= handler;

			Assert.Equal(0f, Model.Settings.TrackingHours);
			Assert.False(Model.LiveTrackingEnabled);
			Assert.Contains(nameof(Model.LiveTrackingEnabled), changed);
		}
	}
}
