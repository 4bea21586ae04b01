using System;
using System.Collections.Generic;
using System.IO;
using Android.OS;
using Device;
using WelvoTor.CrewNerd;
using Xunit;

// Model is one per process, so the tests share it and run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelvoTor.Tests
{
	/// <summary>
	/// Starts the engine as the main screen does, and feeds it replay rows through the phone's GPS
	/// receiver and accelerometer, moving the clock on instead of waiting.
	/// </summary>
	public abstract class EngineTest
	{
		protected EngineTest()
		{
			UseFreshDeviceFolder();
			// Only the rows move the clock, however long delivering them takes.
			SystemClock.Freeze();
			Model.Start();
			Model.IsTrial = false;
			// Well apart from what earlier tests fed, so stroke and GPS queues start afresh.
			SystemClock.Advance(TimeSpan.FromSeconds(60));
		}

		/// <summary>
		/// A fresh device folder, unless an earlier test of this process already chose one: Model
		/// keeps the folder it first saw.
		/// </summary>
		public static void UseFreshDeviceFolder()
		{
			if (string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("DEVICE_DATA")))
				System.Environment.SetEnvironmentVariable("DEVICE_DATA", Path.Combine(Path.GetTempPath(), "welvotor-tests-" + Guid.NewGuid().ToString("N")));
		}

		protected static Model Model => Model.Instance;

		/// <summary>
		/// 60 s of rowing at 30 strokes/min and 4 m/s due north from 51.5 N 0.12 W: a GPS fix each
		/// second, and the accelerometer at 50 Hz. The boat's forward acceleration is a stroke-rate
		/// sine with a second harmonic and a little noise; the phone lies flat, screen up, top toward
		/// the stern, so it reads as -y.
		/// </summary>
		protected static List<Replay.Row> Rowing { get; } = MakeRowing();

		static List<Replay.Row> MakeRowing()
		{
			var random = new Random(7);
			var rows = new List<Replay.Row>();
			for (int ms = 0; ms <= 60000; ms += 20)
			{
				if (ms % 1000 == 0)
					rows.Add(new Replay.Row { Time = ms, Kind = "gps", Values = new[] { 51.5 + 4.0 * ms / 1000 / 111257.0, -0.12, 5, 4.0 } });
				double x = Math.PI * ms / 1000.0;
				double g = 0.30 * Math.Sin(x) + 0.08 * Math.Sin(2 * x) + (random.NextDouble() - 0.5) * 0.02;
				rows.Add(new Replay.Row { Time = ms, Kind = "accel", Values = new[] { 0, -g * 9.81, 9.81 } });
			}
			return rows;
		}

		/// <summary>
		/// Delivers the rows timed from fromMs up to toMs, moving the clock to each row's time.
		/// </summary>
		protected static void Feed(IEnumerable<Replay.Row> rows, int fromMs = 0, int toMs = int.MaxValue)
		{
			int last = fromMs;
			foreach (var row in rows)
			{
				if (row.Time < fromMs || row.Time > toMs)
					continue;
				SystemClock.Advance(TimeSpan.FromMilliseconds(row.Time - last));
				last = row.Time;
				Replay.Deliver(row);
			}
		}

		/// <summary>Moves the clock on with the phone lying still, so the timer ticks.</summary>
		protected static void Still(TimeSpan time)
		{
			for (var t = TimeSpan.Zero; t < time; t += TimeSpan.FromSeconds(1))
			{
				SystemClock.Advance(TimeSpan.FromSeconds(1));
				Replay.Deliver(new Replay.Row { Kind = "accel", Values = new[] { 0, 0, 9.81 } });
			}
		}
	}
}
