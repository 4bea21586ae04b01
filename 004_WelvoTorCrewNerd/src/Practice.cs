using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;

namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// One outing: the workouts rowed since the app started, with the boat, athletes and notes.
	/// Each practice is one file in Model.PracticeDirectoryPath, named by its start time. The
	/// start time has offset zero, so that its Ticks (History's matching) and UtcTicks (the
	/// workout file names) agree.
	/// </summary>
	[DataContract]
	public class Practice : IComparable<Practice>, IComparable
	{
		// The fields are the data members, so that reloading does not run the saving setters.
		[DataMember] DateTimeOffset practiceStartTime;
		[DataMember] DateTimeOffset practiceEndTime;
		[DataMember] List<long> workoutTimes;
		[DataMember] float totalDistance;
		[DataMember] string boatName;
		[DataMember] string athleteNames;
		[DataMember] string description;

		WorkoutList workouts;

		public Practice(DateTimeOffset start)
		{
			practiceStartTime = start;
			practiceEndTime = start;
		}

		public DateTimeOffset PracticeStartTime => practiceStartTime;

		public DateTimeOffset PracticeEndTime
		{
			get { return practiceEndTime; }
			set { practiceEndTime = value; }
		}

		/// <summary>
		/// Workout start ticks, the second number of each workout file name, oldest first.
		/// </summary>
		public IList<long> WorkoutTimes => workoutTimes ??= new List<long>();

		public WorkoutList Workouts => workouts ??= new WorkoutList(this);

		/// <summary>
		/// Metres rowed in the whole practice; 0 means no GPS data.
		/// </summary>
		public float TotalDistance
		{
			get { return totalDistance; }
			set { totalDistance = value; }
		}

		// PracticeActivity sets these on every keystroke and has no save step, so each change is saved.
		public string BoatName
		{
			get { return boatName ?? string.Empty; }
			set { boatName = value; Save(); }
		}

		public string AthleteNames
		{
			get { return athleteNames ?? string.Empty; }
			set { athleteNames = value; Save(); }
		}

		public string Description
		{
			get { return description ?? string.Empty; }
			set { description = value; Save(); }
		}

		string FilePath => Path.Combine(Model.Instance.PracticeDirectoryPath,
			string.Format(CultureInfo.InvariantCulture, "{0:X}.xml", practiceStartTime.UtcTicks));

		/// <summary>
		/// Adds a workout by its start time. History adds every workout file it finds, also those
		/// already listed, so a time already present is ignored.
		/// </summary>
		public void AddWorkout(DateTimeOffset workoutTime)
		{
			if (WorkoutTimes.Contains(workoutTime.Ticks))
				return;
			int i = 0;
			while (i < WorkoutTimes.Count && WorkoutTimes[i] < workoutTime.Ticks)
				i++;
			WorkoutTimes.Insert(i, workoutTime.Ticks);
		}

		public void Save()
		{
			using (FileStream stream = File.Open(FilePath, FileMode.Create, FileAccess.Write))
			{
				new DataContractSerializer(typeof(Practice)).WriteObject(stream, this);
			}
		}

		/// <summary>
		/// Deletes the practice file and every workout file of this practice.
		/// </summary>
		public void RemovePractice()
		{
			Workouts.RemoveAllWorkouts();
			if (File.Exists(FilePath))
				File.Delete(FilePath);
		}

		/// <summary>
		/// Newest first, as the history lists them.
		/// </summary>
		public int CompareTo(Practice other)
		{
			return other == null ? -1 : other.practiceStartTime.CompareTo(practiceStartTime);
		}

		public int CompareTo(object obj)
		{
			return CompareTo(obj as Practice);
		}

		/// <summary>
		/// ISO 8601 time for the XML exports: with the time's own offset, or as UTC with a "Z".
		/// A DateTime passed here keeps its clock time (it is read as local time, which the "Z"
		/// form does not change).
		/// </summary>
		public static string FormatXmlTime(DateTimeOffset time, bool includeOffset, bool includeMilliseconds)
		{
			string format = includeMilliseconds ? "yyyy-MM-ddTHH:mm:ss.fff" : "yyyy-MM-ddTHH:mm:ss";
			if (includeOffset)
				return time.ToString(format + "zzz", CultureInfo.InvariantCulture);
			return time.DateTime.ToString(format, CultureInfo.InvariantCulture) + "Z";
		}
	}
}
