// Stand-in for Android.Util.Log: prints "tag: message" lines to standard error and keeps them for
// `logcat -d` (Java.Lang.Runtime.Exec).
using System;
using System.Collections.Generic;

namespace Android.Util
{
	public enum ComplexUnitType
	{
		Px = 0,
		Sp = 2,
	}

	public static class Log
	{
		static readonly List<string> lines = new List<string>();

		public static IReadOnlyList<string> Lines { get { lock (lines) return lines.ToArray(); } }

		static int Write(char level, string tag, string msg)
		{
			var line = $"{DateTime.Now:MM-dd HH:mm:ss.fff} {Environment.ProcessId,5} {Environment.CurrentManagedThreadId,5} {level} {tag}: {msg}";
			lock (lines)
				lines.Add(line);
			Console.Error.WriteLine($"{tag}: {msg}");
			// A null message is logged as empty here and gives 0. Android's Log throws
			// NullPointerException for it.
			return msg?.Length ?? 0;
		}

		public static int Debug(string tag, string msg) => Write('D', tag, msg);
		public static int Debug(string tag, string format, params object[] args) => Write('D', tag, string.Format(format, args));
		public static int Info(string tag, string msg) => Write('I', tag, msg);
		public static int Info(string tag, string format, params object[] args) => Write('I', tag, string.Format(format, args));
		public static int Warn(string tag, string msg) => Write('W', tag, msg);
		public static int Error(string tag, string msg) => Write('E', tag, msg);
	}
}
