using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Diagnostics;
using System.IO;
using System.Globalization;

using WelvoTor.CrewNerd.Common;

namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// Every concrete provider type must be listed here, because Provider is serialized through its
	/// interface and the data contract serializer can only reload the types it is told about.
	/// </summary>
	[DataContract, KnownType(typeof(JustRowProvider)), KnownType(typeof(SingleProvider)), KnownType(typeof(IntervalProvider)),
	KnownType(typeof(CustomProvider)), KnownType(typeof(GeographicProvider))]
	public class Workout
	{
		#region Constructors

		/// <summary>
		/// Needed to support data contract reload.
		/// </summary>
		public Workout()
		{
			// Segments is created here because the data contract reload does not run this
			// constructor, and IsDirty counts on the collection existing.
			this.Segments = new Collection<Segment>();
		}

		/// <summary>
		/// Constructor for a Workout using this provider.
		/// </summary>
		public Workout(ISegmentProvider provider, int countdownDuration)
		{
			this.Provider = provider;

			// A countdown is only created for a positive duration, and it is consumed by the first
			// AdvanceSegment call below, so it is never added to Segments.
			if (countdownDuration > 0)
				this.CountdownSegment = new Segment(DurationType.Time, countdownDuration, true);

			this.Segments = new Collection<Segment>();
			this.WorkSegmentNumber = 0;
			// PracticeStartTime is read before AdvanceSegment runs because WorkoutStartTime and
			// the saved filename are offsets from it.
			this.PracticeStartTime = Model.Instance.PracticeStartTime;
			this.Activity = Model.Instance.Settings.ActivityType;
			this.Units = Model.Instance.Settings.Units;

			// Setup the first segment (needed to default current segment).
			AdvanceSegment(false);
		}

		public Workout(ISegmentProvider provider)
			: this(provider, 0)
		{
		}

		#endregion

		#region Public Interface

		/// <summary>
		/// Summary string for the workout - a default.
		/// </summary>
		public string Summary
		{
			get
			{
				if (this.IsCorrupted)
					return "Data for this workout is corrupted and can't be loaded";

				// The plural test is "> 1", so zero intervals reads as "0 interval".
				return string.Format(CultureInfo.CurrentCulture, "{0} interval{1} starting at {2}",
					this.WorkSegmentNumber, 
					this.WorkSegmentNumber > 1 ? "s" : string.Empty,
					this.WorkoutStartTime.LocalDateTime.ToShortTimeString());
			}
		}

		/// <summary>
		/// The time when this rowing practice was started.
		/// </summary>
		[DataMember] public DateTimeOffset PracticeStartTime { get; set; }

		/// <summary>   
		/// Row or ergometer
		/// </summary>
		[DataMember] public ActivityType Activity { get; set; }

		/// <summary>
		/// The actual provider for segments.
		/// </summary>
		[DataMember] public ISegmentProvider Provider { get; set; }

		/// <summary>
		/// The Units the user preference was at the time of the workout.
		/// </summary>
		[DataMember] public Units Units { get; set; }

		public string DistanceUnits
		{
			get { return Settings.UnitsToDistanceUnits(this.Units); }
		}

		public string VelocityUnits
		{
			get { return Settings.UnitsToVelocityUnits(this.Units); }
		}

		/// <summary>
		/// The segments within this work out.
		/// </summary>
		[DataMember] public Collection<Segment> Segments { get; set; }

		/// <summary>
		/// The actual work segments (not rest).
		/// </summary>
		public IEnumerable<Segment> WorkSegments
		{
			get { return from s in Segments where s.IsRest == false select s; }
		}

		/// <summary>
		/// The segment number for this segment (at zero this is either the segment being setup or the only one).
		/// </summary>
		public int SegmentNumber
		{
			// This is -1 while Segments is empty, so callers must not index with it before the
			// first segment has been added.
			get { return Segments.Count - 1; }
		}

		/// <summary>
		/// A string of the interval number - where one represents the first work interval.
		/// </summary>
		public string IntervalNumber
		{
			get
			{
				if (CurrentSegment.IsRest)
				{
					// A rest segment with no entries in Segments is the countdown, which is never
					// added to the list.
					if (Segments.Count == 0)
						return "Start...";

					return string.Format(CultureInfo.CurrentCulture, "{0} r", this.WorkSegmentNumber);
				}

				return string.Format(CultureInfo.CurrentCulture, "{0}", this.WorkSegmentNumber);
			}
		}

		/// <summary>
		/// The interval number of the active segment (zero if there isn't one).
		/// </summary>
		[DataMember] public int WorkSegmentNumber { get; set; }

		/// <summary>
		/// True if the Provider can return more segments.
		/// </summary>
		public bool CanAdvanceSegment
		{
			get { return this.Provider.PeekNextSegment() != null; }
		}

		public bool IsDirty
		{
			get
			{
				switch (this.Segments.Count)
				{
					case 0: return false;
					// A single segment whose timer has never run is only the setup segment, so
					// there is nothing worth saving yet.
					case 1: return this.CurrentSegment.Timer.ElapsedTime.TotalSeconds > 0;
					default: return true;
				}
			}
		}

		public bool IsCorrupted
		{
			get { return this.Provider is CorruptedProvider; }
		}

		/// <summary>
		/// The CrewNerd model's current segment (read only for external interface).
		/// </summary>
		public Segment CurrentSegment
		{
			get { return this.currentSegment; }
			private set { this.currentSegment = value; }
		}

		/// <summary>
		/// The CrewNerd model's prior segment (read only for external interface).
		/// </summary>
		public Segment PriorSegment { get; private set; }

		/// <summary>
		/// The time when the first segment of the workout was started.
		/// </summary>
		public DateTimeOffset WorkoutStartTime
		{
			get
			{
				if (this.IsCorrupted)
					return this.PracticeStartTime;

				// This indexes Segments[0], so a workout that is not corrupted must hold at least
				// one segment. Timer.StartTime is in milliseconds from the practice start.
				return this.PracticeStartTime + TimeSpan.FromMilliseconds(this.Segments[0].Timer.StartTime);
			}
		}

		/// <summary>
		/// The countdown segment run before the first segment (null once used or when there is none).
		/// </summary>
		public Segment CountdownSegment { get; private set; }

		#region Workout Database - Load

		/// <summary>
		/// Any failure while opening or reading the file returns a workout with a CorruptedProvider
		/// instead of throwing. Callers test IsCorrupted rather than null.
		/// </summary>
		static public Workout LoadWorkout(long practiceTimeTicks, long workoutTimeTicks)
		{
			string filename = Workout.WorkoutFilename(practiceTimeTicks, workoutTimeTicks);
			DataContractSerializer serializer = new DataContractSerializer(typeof(Workout));
			Workout workout = null;

			try
			{
				using (FileStream fileStream = File.Open(Path.Combine(Model.Instance.WorkoutDirectoryPath, filename), FileMode.Open, FileAccess.Read))
				{
					workout = (Workout)serializer.ReadObject(fileStream);
				}
			}
			catch (Exception )
			{
				// Something must not have been here or something is writeblocked.
				return new Workout(new CorruptedProvider());
			}

			// This is different than the original live workout.
			workout.InitializeLoadedWorkout();

			return workout;
		}

		private void InitializeLoadedWorkout()
		{
			// Interval numbers count work segments only. A rest segment takes the number of the
			// next work interval, so work, rest, work gives 1, 2, 2.
			int interval = 0;

			for (int i = 0; i < this.Segments.Count; i++)
			{
				// Heart rate values are reset to -1 on reload.
				this.Segments[i].AvgHR = this.Segments[i].MaxHR = -1;
				this.Segments[i].IntervalNumber = interval + 1;
				if (Segments[i].IsRest == false)
					interval++;
				this.Segments[i].VelocityUnits = this.VelocityUnits;
				this.Segments[i].DistanceUnits = this.DistanceUnits;
			}

			// We always save the segment we're on, but the timer isn't run so it can't be seen to be active.
			var lastSegment = this.Segments.Last();
			// The last segment is dropped only when it never ran and it is not the only segment.
			// If it was a work segment, WorkSegmentNumber is decremented so the count still
			// matches the segments that are kept.
			if (lastSegment.Timer.ElapsedTime == TimeSpan.Zero && this.Segments.Count > 1)
			{
				this.Segments.Remove(lastSegment);
				if (lastSegment.IsRest == false)
					this.WorkSegmentNumber -= 1; // revert to the segment we're actually on
			}
		}
		#endregion

		/// <summary>
		/// This override helps when unit testing with the type string.
		/// </summary>
		public override string ToString()
		{
			return this.Provider.Name;
		}

		/// <summary>
		/// Advance the segments provider, and CrewNerd engine.
		/// </summary>
		public void AdvanceSegment(bool isSegmentStarting)
		{
			// Get the next segment...
			Segment nextSegment;
			bool isCountdown = false;

			// So that the resting speech will start from "starting"...
			if (Model.Instance.SpeechManager != null)
				Model.Instance.SpeechManager.Reset();

			if (this.CountdownSegment != null)
			{
				// The countdown is taken once and then cleared, so the next advance pops a segment
				// from the provider.
				nextSegment = this.CountdownSegment;
				this.CountdownSegment = null;
				isCountdown = true;
			}
			else
				nextSegment = this.Provider.PopNextSegment();

			// Update current up with the new segment...
			if (nextSegment != null)
			{
				// State is carried over from the current segment before CurrentSegment is
				// replaced. Here CurrentSegment may still be null on the first advance.
				nextSegment.TransferStateFromSegment(this.CurrentSegment);

				if (isCountdown == false)
					Segments.Add(nextSegment);

				this.PriorSegment = this.CurrentSegment;
				this.CurrentSegment = nextSegment;

				if (this.CurrentSegment.IsRest == false)
					this.WorkSegmentNumber++;

				// Only advances that start a segment are sent to live tracking. The advance made
				// in the constructor passes false.
				if (Model.Instance.LiveTrackingEnabled != false && isSegmentStarting != false)
				{
					// Send the interval to the live tracking service...
					Model.Instance.LiveTrackingClient.StartInterval(nextSegment.DurationType, nextSegment.Duration, nextSegment.IsRest);
				}
			}
			else
			{
				// When the provider is exhausted, the current segment stays current with its timer
				// disabled.
				if (this.CurrentSegment != null)
					this.CurrentSegment.TimerEnabled = false;
			}
		}

		public void ManualSegmentAdvance()
		{
			if (this.CanAdvanceSegment != false)
			{
				// If there's some remaining time and it's a rest segment ask, otherwise just do it.
				TimeSpan remainingTime = TimeSpan.FromSeconds(this.CurrentSegment.Duration) -
					this.CurrentSegment.Timer.ElapsedTime;
				// A rest with more than 16 s left is not ended. It stops the timer and cuts the
				// duration so about 15.9 s remain, e.g. 40.2 s elapsed gives 56 s.
				if (this.CurrentSegment.IsRest != false && remainingTime.TotalSeconds > 16)
				{
					// This makes the request dialog appear.
					Model.Instance.TimerEnabled = false;
					// Alter the segment to be the correct duration since we're stopped.
					// use half open interval on the time to give more time to confirm.
					this.CurrentSegment.Duration = (int)(this.CurrentSegment.Timer.ElapsedTime.TotalSeconds + 15.9);
				}
				else
				{
					this.CurrentSegment.EndSegment();
					AdvanceSegment(true);
				}
			}
		}

		public bool ProcessLocation(LocationMonitor locationMonitor)
		{
			bool segmentEnded = this.CurrentSegment.ProcessLocation(locationMonitor);
			if (segmentEnded != false)
				this.AdvanceSegment(true);

			return segmentEnded;
		}

		public bool ProcessStroke(StrokeQueue strokeQueue)
		{
			bool segmentEnded = this.CurrentSegment.ProcessStroke(strokeQueue);
			if (segmentEnded != false)
				this.AdvanceSegment(true);

			return segmentEnded;
		}

		public bool ProcessTimer(int lastStrokeTime)
		{
			bool segmentEnded = this.CurrentSegment.ProcessTimer(lastStrokeTime);
			if (segmentEnded != false)
				this.AdvanceSegment(true);

			return segmentEnded;
		}

		/// <summary>
		/// Handle to database for practice.
		/// </summary>
		public void SaveWorkout()
		{
			// The filename is derived from both start times, so LoadWorkout below reads back
			// exactly the file that was just written.
			string filename = Workout.WorkoutFilename(this.PracticeStartTime.UtcTicks, this.WorkoutStartTime.UtcTicks);

			string workoutFilePath = Path.Combine(Model.Instance.WorkoutDirectoryPath, filename);

			bool error = false;
			// There are at most 5 attempts. When all of them fail, the method gives up without
			// signalling the failure.
			int retryCount = 5;

			//	Just to make sure, there's some chance of corruption here on some devices...
			do
			{
				error = false;

				try
				{
					using (FileStream fileStream = File.Open(workoutFilePath, FileMode.Create, FileAccess.Write))
					{
						DataContractSerializer serializer = new DataContractSerializer(typeof(Workout));
						serializer.WriteObject(fileStream, this);
					}

					//	Rigth after we write the file let's read it back and try to decide if the write *actually* worked...
					Workout testWorkout = Workout.LoadWorkout(this.PracticeStartTime.UtcTicks, this.WorkoutStartTime.UtcTicks);
					if (testWorkout.IsCorrupted != false)
					{
						error = true;
						retryCount--;
					}
				}

				//	The iPad can actually raise an exception rather than just corrupt the file - but if the disk is full it countionally does not
				catch (Exception)
				{
					error = true;
					retryCount--;
				}
			}
			while (error != false && retryCount > 0);
		}

		#endregion

		#region Private Interface

		private Segment currentSegment;

		#endregion

		#region Static Interface

		/// <summary>
		/// Iternal database - builds a workout filename on the database - internal for testing.
		/// </summary>
		static internal string WorkoutFilename(long practiceTimeTicks, long workoutTimeTicks)
		{
			// The filename holds both tick counts in uppercase hex with the invariant culture, so
			// it does not change with the locale.
			return string.Format(CultureInfo.InvariantCulture, "{0:X}_{1:X}.xml", practiceTimeTicks, workoutTimeTicks);
		}

		#endregion
	}
}
