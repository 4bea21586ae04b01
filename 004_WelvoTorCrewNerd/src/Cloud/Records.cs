/*
 * Describes the records sent to the Azure mobile service for live tracking. The DataTable
 * attribute maps every record type to the same table, and each type inherits the boat name, group
 * password and time stamps from CommonData. The types mark the stages of a session: its start, the
 * chosen workout, an interval's start, interval data, an interval's end, and the session's end.
 * IntervalData and IntervalEnd share their position and performance fields through IntervalValues.
 */
using System;
using Microsoft.WindowsAzure.MobileServices;

namespace WelvoTor.CrewNerd.Cloud
{
	/// <summary>
	/// The fields every live-tracking record carries. All record types go to the one table
	/// "crewnerd_table"; the Id is assigned by the service.
	/// </summary>
	public abstract class CommonData
	{
		public string Id { get; set; }
		public string BoatName { get; set; }
		public string GroupPassword { get; set; }
		public DateTimeOffset Timestamp { get; set; }
		public DateTimeOffset PracticeStartTime { get; set; }
	}

	[DataTable("crewnerd_table")]
	public class SessionStart : CommonData
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		/// <summary>
		/// Stored as a plain int.
		/// </summary>
		public int Activity { get; set; }
	}

	[DataTable("crewnerd_table")]
	public class SessionEnd : CommonData
	{
	}

	[DataTable("crewnerd_table")]
	public class WorkoutSelect : CommonData
	{
		public string WorkoutName { get; set; }
	}

	[DataTable("crewnerd_table")]
	public class IntervalStart : CommonData
	{
		public int IntervalNumber { get; set; }
		public int IntervalType { get; set; }
		public int IntervalLength { get; set; }
		public bool IsRestInterval { get; set; }
	}

	/// <summary>
	/// Where the boat is and how the current interval is going.
	/// </summary>
	public abstract class IntervalValues : CommonData
	{
		public float Speed { get; set; }
		public int HeartRate { get; set; }
		public int Check { get; set; }
		public int Bounce { get; set; }
		public float StrokeRate { get; set; }
		/// <summary>
		/// A string, unlike the other figures, because the segment's MetersPerStroke in DataRow is
		/// already formatted text.
		/// </summary>
		public string MetersPerStroke { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public float Distance { get; set; }
		public float ElapsedTime { get; set; }
		public float DistanceTime { get; set; }
		public int StrokeCount { get; set; }
	}

	[DataTable("crewnerd_table")]
	public class IntervalData : IntervalValues
	{
		/// <summary>
		/// IntervalData adds only the timer state to the shared values, while IntervalEnd adds the
		/// interval's averages and maxima.
		/// </summary>
		public bool IsTimerRunning { get; set; }
	}

	[DataTable("crewnerd_table")]
	public class IntervalEnd : IntervalValues
	{
		public int AverageHeartRate { get; set; }
		public int MaxHeartRate { get; set; }
		public float AverageStrokeRate { get; set; }
		public float MaxStrokeRate { get; set; }
	}
}
