// Stand-in for Android.OS's clock and for the device's data folder, which holds every folder the
// app writes to. DEVICE_DATA names that folder; it defaults to device-data/ in the working folder.
using System;
using System.Diagnostics;
using System.IO;

namespace Android.OS
{
	public static class DeviceData
	{
		public static string Root
		{
			get
			{
				var root = System.Environment.GetEnvironmentVariable("DEVICE_DATA");
				return Path.GetFullPath(string.IsNullOrEmpty(root) ? "device-data" : root);
			}
		}

		public static Java.IO.File Folder(string relative)
		{
			var path = Path.Combine(Root, relative);
			Directory.CreateDirectory(path);
			return new Java.IO.File(path);
		}
	}

	public static class SystemClock
	{
		static readonly Stopwatch clock = Stopwatch.StartNew();
		static long offset;

		/// <summary>Milliseconds since boot, monotonic, including deep sleep.</summary>
		public static long ElapsedRealtime() => clock.ElapsedMilliseconds + System.Threading.Interlocked.Read(ref offset);

		/// <summary>
		/// Moves the clock on without waiting. Only tests call this, so that a rule measured in
		/// minutes need not take minutes.
		/// </summary>
		public static void Advance(TimeSpan by) => System.Threading.Interlocked.Add(ref offset, (long)by.TotalMilliseconds);

		/// <summary>
		/// Stops the clock running by itself, so that only Advance moves it. Only tests call this.
		/// </summary>
		public static void Freeze() => clock.Stop();
	}
}

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
		public File(File dir, string name) : this(System.IO.Path.Combine(dir.AbsolutePath, name)) { }
		public File(string dir, string name) : this(System.IO.Path.Combine(dir, name)) { }
		public string AbsolutePath { get; }
		public string Path => AbsolutePath;
		public string Name => System.IO.Path.GetFileName(AbsolutePath);
		public bool Exists() => System.IO.File.Exists(AbsolutePath) || Directory.Exists(AbsolutePath);

		/// <summary>A new empty file named prefix, a random number and suffix (".tmp" when null).</summary>
		public static File CreateTempFile(string prefix, string suffix, File directory)
		{
			if (prefix.Length < 3)
				throw new Java.Lang.IllegalArgumentException("Prefix string too short");
			var path = System.IO.Path.Combine(directory.AbsolutePath, prefix + (ulong)Random.Shared.NextInt64() + (suffix ?? ".tmp"));
			using (new FileStream(path, FileMode.CreateNew)) { }
			return new File(path);
		}

		/// <summary>Only the read permission of the owner, or of everyone, which this phone doesn't tell apart.</summary>
		public bool SetReadable(bool readable, bool ownerOnly) => Exists();

		public void DeleteOnExit() => AppDomain.CurrentDomain.ProcessExit += (s, e) => System.IO.File.Delete(AbsolutePath);

		public override string ToString() => AbsolutePath;
	}
}
