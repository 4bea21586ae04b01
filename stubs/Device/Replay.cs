// The device's `replay <file>` command: feeds timed GPS fixes and accelerometer samples from a
// plain text file to the phone's GPS receiver and accelerometer, each at its time.
//
// Replay file format: one row per line; blank lines and lines starting with '#' are skipped.
// Numbers use '.' for decimals. The time is milliseconds from the start of the replay, and rows
// must be in time order.
//
//   <ms> gps <latitude> <longitude> <accuracy m> [speed m/s]
//   <ms> accel <x> <y> <z>
//
// accel is the accelerometer reading in m/s² on the phone's axes, gravity included: a phone
// lying flat with the screen up reads 0 0 9.81. Mounted flat with its top toward the stern (the
// rower faces the stern), the boat's forward acceleration reads as a negative y.
// Example: 4 m/s due north with a fix every second, and samples at 50 Hz:
//
//   0 gps 51.500000 -0.120000 5 4.0
//   0 accel 0 -1.47 9.81
//   20 accel 0 -2.31 9.81
//   ...
//   1000 gps 51.500036 -0.120000 5 4.0
//
// The command returns at once; the rows go on arriving in the background (use `wait <ms>` to let
// them play) and "replay: done" is printed after the last one. The phone delivers each row to the
// app on its GPS or sensor thread, as a phone does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Android.Hardware;
using Android.Locations;

namespace Device
{
	public static class Replay
	{
		/// <summary>One row of a replay file.</summary>
		public sealed class Row
		{
			public int Time { get; set; }
			public string Kind { get; set; }
			public double[] Values { get; set; }
		}

		public static void Run(string path)
		{
			List<Row> rows;
			try
			{
				rows = Parse(path);
			}
			catch (Exception e) when (e is IOException || e is FormatException || e is UnauthorizedAccessException)
			{
				Console.WriteLine("replay: " + e.Message);
				return;
			}

			Console.WriteLine($"replay: {rows.Count} rows over {(rows.Count == 0 ? 0 : rows[rows.Count - 1].Time) / 1000.0:F1} s");
			new Thread(() =>
			{
				var clock = Stopwatch.StartNew();
				foreach (var row in rows)
				{
					var wait = row.Time - clock.ElapsedMilliseconds;
					if (wait > 0)
						Thread.Sleep((int)wait);
					Deliver(row);
				}
				Console.WriteLine("replay: done");
			}) { IsBackground = true, Name = "Replay" }.Start();
		}

		public static List<Row> Parse(string path)
		{
			var rows = new List<Row>();
			int lineNumber = 0;
			foreach (var line in File.ReadLines(path))
			{
				lineNumber++;
				var text = line.Trim();
				if (text.Length == 0 || text.StartsWith("#", StringComparison.Ordinal))
					continue;

				var parts = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				var kind = parts.Length > 1 ? parts[1] : null;
				int count = parts.Length - 2;
				if (!((kind == "gps" && (count == 3 || count == 4)) || (kind == "accel" && count == 3)))
					throw new FormatException($"{path}:{lineNumber}: expected '<ms> gps <lat> <lon> <accuracy> [speed]' or '<ms> accel <x> <y> <z>'");

				var row = new Row { Kind = kind, Values = new double[count] };
				bool ok = int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var time);
				row.Time = time;
				for (int i = 0; i < count; i++)
					ok &= double.TryParse(parts[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out row.Values[i]);
				if (!ok)
					throw new FormatException($"{path}:{lineNumber}: not a number in '{text}'");
				if (rows.Count > 0 && row.Time < rows[rows.Count - 1].Time)
					throw new FormatException($"{path}:{lineNumber}: rows must be in time order");
				rows.Add(row);
			}
			return rows;
		}

		/// <summary>Hands one row to the phone's GPS receiver or accelerometer, now.</summary>
		public static void Deliver(Row row)
		{
			if (row.Kind == "gps")
			{
				var fix = new Location(LocationManager.GpsProvider)
				{
					Latitude = row.Values[0],
					Longitude = row.Values[1],
					Accuracy = (float)row.Values[2],
					Speed = row.Values.Length > 3 ? (float)row.Values[3] : 0,
					Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
				};
				LocationManager.Default.Deliver(fix);
			}
			else
			{
				SensorManager.Default.Deliver((float)row.Values[0], (float)row.Values[1], (float)row.Values[2]);
			}
		}
	}
}
