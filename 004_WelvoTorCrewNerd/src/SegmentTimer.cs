/*
 * Times one segment in integer milliseconds through start, stop, restart and end, and ElapsedTime
 * leaves out the gaps between a stop and the next start. The *At methods take an explicit time,
 * while Start, Stop and End pass Model.Instance.Now.
 */
using System.Runtime.Serialization;
using System;

namespace WelvoTor.CrewNerd
{
	[DataContract]
	public class SegmentTimer
	{
		[DataMember]
		public int PauseTime { get; set; }

		[DataMember]
		public int TimeOfLastStateChange { get; set; }
		
		[DataMember]
		public int StartTime { get; set; }	

		[DataMember]
		public int EndTime { get; set; }

		/// <summary>
		/// Not a data member, so the running state is not persisted with the four times.
		/// </summary>
		public bool IsRunning { get; private set; }

		public TimeSpan ElapsedTime
		{
			get
			{
				// StopAt and EndAt both set EndTime, so a stopped timer takes this branch, and
				// StartAt clears it again. For example, StartAt(1000), StopAt(4000) and
				// StartAt(6000) add 2000 to PauseTime, and EndAt(9000) gives 9000-1000-2000 = 6000
				// ms.
				if (EndTime != 0)
				{
					return TimeSpan.FromMilliseconds((EndTime - StartTime - PauseTime));
				}
				else if (IsRunning)
				{
					return TimeSpan.FromMilliseconds((Model.Instance.Now - StartTime -PauseTime));
				}
				else // Stopped
				{
					return TimeSpan.FromMilliseconds(TimeOfLastStateChange - StartTime - PauseTime);
				}
			}
		}

		public SegmentTimer()
		{
			StartTime = 0;
			EndTime = 0;
			IsRunning = false;
			TimeOfLastStateChange = 0;
			PauseTime = 0;
		}

		public void Start()
		{
			StartAt(Model.Instance.Now);
		}

		public void Stop()
		{
			StopAt(Model.Instance.Now);
		}

		public void End()
		{
			EndAt(Model.Instance.Now);
		}

		public void StartAt(int when)
		{
			if (Model.Instance.LocationMonitor != null)
			{
				Model.Instance.LocationMonitor.ClearLocationQueue();
			}
			// Only the first start sets StartTime; later starts add the paused gap since the last
			// stop to PauseTime, and a start while running adds nothing.
			if (StartTime == 0)
			{
				StartTime = when;
			}
			else if (!IsRunning)
			{
				PauseTime += (when - TimeOfLastStateChange);
			}
			EndTime = 0;
			TimeOfLastStateChange = when;
			IsRunning = true;
		}

		public void StopAt(int when)
		{
			EndTime = TimeOfLastStateChange = when;
			IsRunning = false;
		}

		public void EndAt(int when)
		{
			if (IsRunning)
			{
				IsRunning = false;
			}
			// A timer that was already stopped keeps its stop time as the end.
			if (EndTime == 0)
			{
				EndTime = TimeOfLastStateChange = when;
			}
		}
	}
}
