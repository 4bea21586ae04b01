using System;
using System.Runtime.Serialization;
using Android.Locations;

namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// Marks in a segment's event list. The timer events bracket the running stretches that the
	/// exports count.
	/// </summary>
	[Flags]
	public enum ControlEvents
	{
		SegmentStart = 1,
		SegmentEnd = 2,
		TimerStart = 4,
		TimerStop = 8,
	}

	/// <summary>
	/// One timed entry of a segment's track. The time is kept as the DateTime ticks of the
	/// practice clock (offset zero, like the practice start), the same convention as Location.Time.
	/// </summary>
	[DataContract]
	public class EventBase
	{
		/// <summary>
		/// The time is in milliseconds since the practice start (Model.Now).
		/// </summary>
		public EventBase(int time)
		{
			Timestamp = Model.Instance.PracticeStartTime + TimeSpan.FromMilliseconds(time);
		}

		[DataMember]
		public long TimestampDateTimeTicks { get; protected set; }

		public DateTimeOffset Timestamp
		{
			get { return new DateTimeOffset(TimestampDateTimeTicks, TimeSpan.Zero); }
			private set { TimestampDateTimeTicks = value.UtcTicks; }
		}
	}

	[DataContract]
	public class ControlEvent : EventBase
	{
		public ControlEvent(int time, ControlEvents events)
			: base(time)
		{
			Events = events;
		}

		[DataMember]
		public ControlEvents Events { get; private set; }
	}

	[DataContract]
	public class LocationEvent : EventBase
	{
		/// <summary>
		/// The location's Time is already on the practice clock (LocationMonitor stamps it).
		/// </summary>
		public LocationEvent(Location location)
			: base(0)
		{
			TimestampDateTimeTicks = location.Time;
			Latitude = location.Latitude;
			Longitude = location.Longitude;
		}

		[DataMember]
		public double Latitude { get; private set; }

		[DataMember]
		public double Longitude { get; private set; }
	}

	[DataContract]
	public class StrokeEvent : EventBase
	{
		/// <summary>
		/// A stroke rate and doubling flag come only with strokes from a cadence sensor.
		/// </summary>
		public StrokeEvent(int time, byte check, byte bounce, byte heartRate, byte? strokeRate, bool? isDoubleStroke)
			: base(time)
		{
			Check = check;
			Bounce = bounce;
			HeartRate = heartRate;
			StrokeRate = strokeRate;
			IsDoubleStroke = isDoubleStroke;
		}

		[DataMember]
		public int Check { get; private set; }

		[DataMember]
		public int Bounce { get; private set; }

		[DataMember]
		public int HeartRate { get; private set; }

		[DataMember]
		public byte? StrokeRate { get; private set; }

		[DataMember]
		public bool? IsDoubleStroke { get; private set; }
	}
}
