using System;

namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// A heart-rate strap. Stop reports a heart rate of 0 through the callback.
	/// </summary>
	public interface IHeartRateSensor
	{
		int HeartRate { get; }
		void Start(Action<HeartRateChangedEventData> onHeartRateChanged);
		void Stop();
	}
}
