// Stand-in for Android.Media.SoundPool: instead of playing, it prints "sound: <raw resource name>"
// and keeps what it played for the screen print and tests.
using System;
using System.Collections.Generic;

namespace Android.Media
{
	public class SoundPool : Java.Lang.Object
	{
		static readonly List<string> played = new List<string>();

		/// <summary>Every sound played since the app started, oldest first.</summary>
		public static IReadOnlyList<string> Played { get { lock (played) return played.ToArray(); } }

		readonly List<string> loaded = new List<string>();

		SoundPool() { }

		/// <summary>The sound's id is its place in this pool, counted from 1 as on a phone.</summary>
		public virtual int Load(Android.Content.Context context, int resId, int priority)
		{
			loaded.Add(Android.StandIn.AppResources.Name("Raw", resId));
			return loaded.Count;
		}

		public int Play(int soundID, float leftVolume, float rightVolume, int priority, int loop, float rate)
		{
			if (soundID < 1 || soundID > loaded.Count)
				return 0;
			var name = loaded[soundID - 1];
			lock (played)
				played.Add(name);
			Console.WriteLine("sound: " + name);
			return played.Count;
		}

		public class Builder : Java.Lang.Object
		{
			public virtual Builder SetMaxStreams(int maxStreams) => this;
			public virtual SoundPool Build() => new SoundPool();
		}
	}
}
