using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Android.OS;
using Device;
using WelvoTor.CrewNerd;
using Xunit;

namespace WelvoTor.Tests
{
	/// <summary>
	/// Model is one per process, so the engine tests share it and run alone, one after another.
	/// </summary>
	[CollectionDefinition("Engine", DisableParallelization = true)]
	public class EngineCollection
	{
	}

	/// <summary>
	/// Starts the engine as the main screen does, and feeds it replay rows through the phone's GPS
	/// receiver and accelerometer, moving the clock on instead of waiting.
	/// </summary>
	public abstract class EngineTest
	{
		protected EngineTest()
		{
			// A fresh device folder, unless an earlier test of this process already chose one.
			if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DEVICE_DATA")))
				Environment.SetEnvironmentVariable("DEVICE_DATA", Path.Combine(Path.GetTempPath(), "welvotor-tests-" + Guid.NewGuid().ToString("N")));
			Model.Start();
			Model.IsTrial = false;
			// Well apart from what earlier tests fed, so stroke and GPS queues start afresh.
			SystemClock.Advance(TimeSpan.FromSeconds(60));
		}

		protected static Model Model => Model.Instance;

		protected static List<Replay.Row> Rowing { get; } = Replay.Parse(DataPath("rowing-60s.txt"));

		protected static string DataPath(string name, [CallerFilePath] string here = null) =>
			Path.Combine(Path.GetDirectoryName(here), "data", name);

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
