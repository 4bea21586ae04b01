// Stand-in for Java.Lang.Runtime.Exec and Process, for the commands the app runs: logcat (the
// lines Android.Util.Log kept) and cat (files of this machine).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Java.Lang
{
	public class Runtime : Object
	{
		static readonly Runtime runtime = new Runtime();

		public static Runtime GetRuntime() => runtime;

		public Process Exec(string command)
		{
			var args = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			var output = System.IO.Path.GetFileName(args[0]) switch
			{
				"logcat" => Logcat(args.Skip(1)),
				"cat" => string.Concat(args.Skip(1).Select(File.ReadAllText)),
				_ => throw new IOException("Cannot run program \"" + args[0] + "\""),
			};
			return new Process(output);
		}

		/// <summary>
		/// logcat -d -v threadtime [tag:priority…]: the kept lines (already in threadtime form)
		/// at or above their tag's priority; a tag with no rule takes the "*" rule, else verbose.
		/// </summary>
		static string Logcat(IEnumerable<string> args)
		{
			const string levels = "VDIWEFS";
			var rules = new Dictionary<string, int>();
			foreach (var spec in args.Where(a => a.Contains(':')))
			{
				var colon = spec.LastIndexOf(':');
				rules[spec.Substring(0, colon)] = Math.Max(0, levels.IndexOf(char.ToUpperInvariant(spec[colon + 1])));
			}
			var text = new StringBuilder();
			foreach (var line in Android.Util.Log.Lines)
			{
				// date, time, pid, tid, level, "tag: message"
				var fields = line.Split(' ', 6, StringSplitOptions.RemoveEmptyEntries);
				var tag = fields[5].Substring(0, fields[5].IndexOf(": "));
				if (levels.IndexOf(fields[4][0]) >= (rules.TryGetValue(tag, out var min) || rules.TryGetValue("*", out min) ? min : 0))
					text.AppendLine(line);
			}
			return text.ToString();
		}
	}

	public class Process : Object
	{
		internal Process(string output) { InputStream = new MemoryStream(Encoding.UTF8.GetBytes(output)); }

		public Stream InputStream { get; }

		public int WaitFor() => 0;
	}
}
