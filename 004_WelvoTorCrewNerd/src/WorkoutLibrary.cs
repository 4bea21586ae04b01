using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Android.Util;

namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// The saved workout plans, kept in WorkoutLibrary.xml. Entry 0 is always the open-ended
	/// workout; the screens never move, edit or delete it, and insert new plans at index 1.
	/// The known types are those of Workout, since a plan is saved through its interface.
	/// </summary>
	[DataContract, KnownType(typeof(JustRowProvider)), KnownType(typeof(SingleProvider)), KnownType(typeof(IntervalProvider)),
	KnownType(typeof(CustomProvider)), KnownType(typeof(GeographicProvider))]
	public class WorkoutLibrary
	{
		private static readonly string TAG = typeof(WorkoutLibrary).Name;

		[DataMember]
		public List<ISegmentProvider> WorkoutList { get; private set; }

		public IEnumerable<string> WorkoutListNames
		{
			get { return WorkoutList.Select(p => p.Name); }
		}

		/// <summary>
		/// A missing or unreadable file gives a library holding only entry 0.
		/// </summary>
		public static WorkoutLibrary Load(string path)
		{
			WorkoutLibrary library = null;
			if (File.Exists(path))
			{
				try
				{
					using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						library = (WorkoutLibrary)new DataContractSerializer(typeof(WorkoutLibrary)).ReadObject(stream);
					}
				}
				catch (Exception e)
				{
					Log.Warn(TAG, "Unreadable workout library, starting a new one: " + e.Message);
				}
			}

			library ??= new WorkoutLibrary();
			library.WorkoutList ??= new List<ISegmentProvider>();
			if (library.WorkoutList.Count == 0 || !library.WorkoutList[0].IsJustRow)
				library.WorkoutList.Insert(0, new JustRowProvider());
			return library;
		}

		public void Save(string path)
		{
			using (FileStream stream = File.Open(path, FileMode.Create, FileAccess.Write))
			{
				new DataContractSerializer(typeof(WorkoutLibrary)).WriteObject(stream, this);
			}
		}
	}
}
