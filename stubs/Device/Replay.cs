// The device's `replay <file>` command: feeds timed GPS fixes, accelerometer samples and Bluetooth
// devices' doings from a plain text file to the phone's GPS receiver, accelerometer and Bluetooth
// radio, each at its time.
//
// Replay file format: one row per line; blank lines and lines starting with '#' are skipped.
// Numbers use '.' for decimals. The time is milliseconds from the start of the replay, and rows
// must be in time order.
//
//   <ms> gps <latitude> <longitude> <accuracy m> [speed m/s]
//   <ms> accel <x> <y> <z>
//   <ms> announce <address> <name> [<service>/<characteristic> ...]
//   <ms> gone <address>
//   <ms> notify <address> <characteristic> <hex bytes>
//   <ms> rfcomm <address> <hex bytes>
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
// announce: a Bluetooth device switches on nearby, with its GATT services and their notifying
// characteristics as 16-bit ("180d/2a37") or full UUIDs; a name with spaces is written in double
// quotes. gone: it switches off or leaves, and its links drop. notify: it sends a GATT notification
// with these bytes. rfcomm: it sends these bytes on its classic (RFCOMM) link. Bytes are in hex,
// spaces allowed. Example: a heart-rate strap at 140 and then 150 beats/min.
//
//   0 announce C0:FF:EE:00:00:01 "Polar H10 1A2B3C4D" 180d/2a37
//   1000 notify C0:FF:EE:00:00:01 2a37 00 8c
//   2000 notify C0:FF:EE:00:00:01 2a37 00 96
//
// The command returns at once; the rows go on arriving in the background (use `wait <ms>` to let
// them play) and "replay: done" is printed after the last one. The phone delivers each row to the
// app on its GPS, sensor or Bluetooth thread, as a phone does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Android.Bluetooth;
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
			/// <summary>A Bluetooth row's address and what follows it, bytes excepted.</summary>
			public string[] Args { get; set; }
			public byte[] Bytes { get; set; }
		}

		/// <summary>How many replays are playing; the console's resting accelerometer waits for none.</summary>
		public static int Playing;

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
			Interlocked.Increment(ref Playing);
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
				Interlocked.Decrement(ref Playing);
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

				var parts = Regex.Matches(text, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToArray();
				var kind = parts.Length > 1 ? parts[1] : null;
				int count = parts.Length - 2;
				var bluetooth = kind switch { "announce" => 2, "gone" => 1, "notify" => 3, "rfcomm" => 2, _ => 0 };
				if (!((kind == "gps" && (count == 3 || count == 4)) || (kind == "accel" && count == 3) || (bluetooth > 0 && count >= bluetooth)))
					throw new FormatException($"{path}:{lineNumber}: expected '<ms> gps <lat> <lon> <accuracy> [speed]', '<ms> accel <x> <y> <z>', " +
						"'<ms> announce <address> <name> [<service>/<characteristic> ...]', '<ms> gone <address>', " +
						"'<ms> notify <address> <characteristic> <hex bytes>' or '<ms> rfcomm <address> <hex bytes>'");

				var row = new Row { Kind = kind, Values = new double[bluetooth > 0 ? 0 : count] };
				bool ok = int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var time);
				row.Time = time;
				for (int i = 0; i < row.Values.Length; i++)
					ok &= double.TryParse(parts[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out row.Values[i]);
				if (kind == "notify" || kind == "rfcomm")
				{
					row.Args = parts.Skip(2).Take(bluetooth - 1).ToArray();
					try { row.Bytes = Convert.FromHexString(string.Concat(parts.Skip(bluetooth + 1))); }
					catch (FormatException) { ok = false; }
				}
				else if (bluetooth > 0)
				{
					row.Args = parts.Skip(2).ToArray();
					ok &= row.Args.Skip(2).All(service => Regex.IsMatch(service, "^[0-9a-fA-F-]+/[0-9a-fA-F-]+$"));
				}
				if (!ok)
					throw new FormatException($"{path}:{lineNumber}: not a number, hex bytes or service in '{text}'");
				if (rows.Count > 0 && row.Time < rows[rows.Count - 1].Time)
					throw new FormatException($"{path}:{lineNumber}: rows must be in time order");
				rows.Add(row);
			}
			return rows;
		}

		/// <summary>Hands one row to the phone's GPS receiver, accelerometer or Bluetooth radio, now.</summary>
		public static void Deliver(Row row)
		{
			var radio = BluetoothAdapter.DefaultAdapter;
			var a = row.Args;
			if (row.Kind == "announce")
				radio.Announce(a[0], a[1], a.Skip(2).ToArray());
			else if (row.Kind == "gone")
				radio.Gone(a[0]);
			else if (row.Kind == "notify")
				radio.Notify(a[0], a[1], row.Bytes);
			else if (row.Kind == "rfcomm")
				radio.Send(a[0], row.Bytes);
			else if (row.Kind == "gps")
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
