using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.Serialization;
using Android.Util;

namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// List of practices from storage together with the ability to read in practices from persistent storage
	/// </summary>
	public class History
	{
		private static readonly string TAG = typeof(History).Name;

		private ObservableCollection<Practice> practices;

		/// <summary>
		/// Initializes a new instance of the <see cref="History"/> class.
		/// </summary>
		public History()
		{
		}

		/// <summary>
		/// Gets the list of practices.
		/// </summary>
		/// <value>
		/// The list of practices.
		/// </value>
		public ObservableCollection<Practice> Practices
		{
			get
			{
				// Loading is lazy: the first read hits storage, and later reads reuse the list
				// until it is unloaded.
				if (practices == null)
				{
					// In the designer no storage is read; an empty list is used instead.
					if (Model.IsInDesigner)
					{
						practices = new ObservableCollection<Practice>();
						practices.CollectionChanged +=
							new NotifyCollectionChangedEventHandler(PracticesCollectionChanged);
					}
					else
					{
						LoadFromDisk();
					}
				}

				return practices;
			}
		}

		/// <summary>
		/// Refreshes practice and workout list from storage
		/// </summary>
		public void Refresh()
		{
			Unload();
			LoadFromDisk();
		}

		/// <summary>
		/// Unloads practices and workouts
		/// </summary>
		public void Unload()
		{
			if (practices != null)
			{
				// Detaching the handler stops a dropped collection from deleting data or reloading
				// this history.
				practices.CollectionChanged -= new NotifyCollectionChangedEventHandler(PracticesCollectionChanged);
				practices = null;
			}
		}

		/// <summary>
		/// Gets the Practice object with the specified time
		/// </summary>
		/// <param name="ticks">
		/// Time the practice began
		/// </param>
		/// <returns>
		/// The Practice object
		/// </returns>
		public Practice GetPracticeAtTime(long ticks)
		{
			foreach (Practice practice in Practices)
			{
				// Matching is by exact ticks, so the offset is ignored; the first match wins and
				// null means none was found.
				if (practice.PracticeStartTime.Ticks == ticks)
				{
					return practice;
				}
			}

			return null;
		}

		/// <summary>
		/// Gets a Workout object at the specified time
		/// </summary>
		/// <param name="practiceTime">
		/// Practice start time
		/// </param>
		/// <param name="workoutTime">
		/// Workout start time
		/// </param>
		/// <returns>
		/// The Workout object
		/// </returns>
		public Workout GetWorkoutAtTime(long practiceTime, long workoutTime)
		{
			Practice practice = GetPracticeAtTime(practiceTime);

			if (practice != null)
			{
				for (int i = 0; i < practice.Workouts.Count; i++)
				{
					if (practice.Workouts[i].WorkoutStartTime.Ticks == workoutTime)
					{
						return practice.Workouts[i];
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Loads practice and workout data from storage
		/// </summary>
		private void LoadFromDisk()
		{
			List<Practice> practiceList = new List<Practice>();

			foreach (string file in Directory.EnumerateFiles(Model.Instance.PracticeDirectoryPath, "*.xml"))
			{
				using (FileStream stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					try
					{
						DataContractSerializer xmlSerializer = new DataContractSerializer(typeof(Practice));
						Practice practice = (Practice)xmlSerializer.ReadObject(stream);

						practiceList.Add(practice);
					}
					catch (Exception e)
					{
						// An unreadable practice file is logged and skipped so one bad file does
						// not stop the load.
						Log.Debug(TAG, "Skipping unreadable file: {0} ({1})", file, e.Message);
					}
				}
			}

			// Workout files are named as two hex tick values joined by an underscore, e.g.
			// "8D9..._8D9...", practice start first, workout start second.
			foreach (string file in Directory.EnumerateFiles(Model.Instance.WorkoutDirectoryPath, "*_*.xml"))
			{
				string[] parts = Path.GetFileNameWithoutExtension(file).Split('_');

				try
				{
					long practiceTicks = long.Parse(
						parts[0],
						System.Globalization.NumberStyles.HexNumber,
						System.Globalization.CultureInfo.InvariantCulture);

					long workoutTicks = long.Parse(
						parts[1],
						System.Globalization.NumberStyles.HexNumber,
						System.Globalization.CultureInfo.InvariantCulture);

					// A workout whose practice file is missing or unreadable still gets a
					// practice, created from the ticks in its file name.
					AddWorkout(practiceList, practiceTicks, workoutTicks, false);
				}
				catch (Exception e)
				{
					Log.Debug(TAG, "Skipping unreadable file: {0} ({1})", file, e.Message);
				}
			}

			// Sort the records
			practiceList.Sort();

			practices = new ObservableCollection<Practice>(practiceList);
			// The handler is attached only after the list is filled, so loading never triggers
			// delete-and-reload.
			practices.CollectionChanged += new NotifyCollectionChangedEventHandler(PracticesCollectionChanged);
		}

		/// <summary>
		/// Handle events from the containing collection
		/// </summary>
		private void PracticesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Remove:
				case NotifyCollectionChangedAction.Replace:
					// Removing or replacing a practice deletes its stored data; the whole list is
					// then rebuilt from storage.
					foreach (Practice practice in e.OldItems)
					{
						practice.RemovePractice();
					}

					// Refresh builds a new collection, so callers holding the old Practices
					// instance will not see later changes.
					Refresh();

					break;
			}
		}

		/// <summary>
		/// Add a new workout to a list of practices
		/// </summary>
		private void AddWorkout(
			List<Practice> practiceList,
			long practiceTimeTicks,
			long workoutTimeTicks,
			bool fromIsolatedStorage)
		{
			// Search for the practice first
			foreach (Practice practice in practiceList)
			{
				if (practice.PracticeStartTime.Ticks == practiceTimeTicks)
				{
					// The workout takes the offset of its practice, because the file name carries
					// only ticks.
					practice.AddWorkout(
						new DateTimeOffset(
							workoutTimeTicks,
							practice.PracticeStartTime.Offset));

					return;
				}
			}

			// A practice made this way has a zero offset, so its workouts also get a zero offset.
			Practice newPracticeItem = new Practice(new DateTimeOffset(practiceTimeTicks, TimeSpan.FromMinutes(0)));

			newPracticeItem.AddWorkout(
				new DateTimeOffset(
					workoutTimeTicks,
					newPracticeItem.PracticeStartTime.Offset));

			practiceList.Add(newPracticeItem);
		}
	}
}
