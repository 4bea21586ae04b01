// Stand-in for Android.App.ActivityManager's memory figures: this machine's /proc/meminfo.
using System.IO;
using System.Linq;

namespace Android.App
{
	public class ActivityManager : Java.Lang.Object
	{
		internal static readonly ActivityManager Default = new ActivityManager();

		public virtual void GetMemoryInfo(MemoryInfo outInfo)
		{
			// Lines such as "MemTotal:       16314568 kB".
			var bytes = File.ReadLines("/proc/meminfo").Select(l => l.Split(':')).Where(p => p.Length == 2)
				.ToDictionary(p => p[0], p => long.Parse(p[1].Trim().Split(' ')[0]) * 1024);
			// The call fails here where /proc/meminfo or its MemAvailable line is missing.
			outInfo.TotalMem = bytes["MemTotal"];
			outInfo.AvailMem = bytes["MemAvailable"];
		}

		public class MemoryInfo : Java.Lang.Object
		{
			public long AvailMem { get; set; }

			public long TotalMem { get; set; }
		}
	}
}
