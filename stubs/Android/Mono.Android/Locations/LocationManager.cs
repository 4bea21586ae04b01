// Stand-in for Android.Locations.LocationManager and its listener: the phone's GPS receiver. The
// device (or a test) hands it fixes with Deliver; registered listeners get them on the GPS thread,
// not the UI thread, as on a phone.
using System.Collections.Generic;
using Android.Runtime;

namespace Android.Locations
{
	public enum Availability
	{
		OutOfService = 0,
		TemporarilyUnavailable = 1,
		Available = 2,
	}

	public interface ILocationListener : IJavaObject
	{
		void OnLocationChanged(Location location);
		void OnProviderDisabled(string provider);
		void OnProviderEnabled(string provider);
		void OnStatusChanged(string provider, Availability status, Android.OS.Bundle extras);
	}

	public partial class LocationManager : Java.Lang.Object
	{
		public static readonly LocationManager Default = new LocationManager();

		public const string GpsProvider = "gps";

		readonly List<ILocationListener> listeners = new List<ILocationListener>();
		readonly Android.Hardware.SensorThread thread = new Android.Hardware.SensorThread("GPS");

		public virtual void RequestLocationUpdates(string provider, long minTimeMs, float minDistanceM, ILocationListener listener)
		{
			if (provider != GpsProvider)
				throw new Java.Lang.IllegalArgumentException("provider doesn't exist: " + provider);
			lock (listeners)
				if (!listeners.Contains(listener))
					listeners.Add(listener);
		}

		public virtual void RemoveUpdates(ILocationListener listener)
		{
			lock (listeners)
				listeners.Remove(listener);
		}

		/// <summary>
		/// The device's side: one GPS fix, handed to each listener on the GPS thread. Returns once
		/// the listeners have had it. Each listener gets its own copy, as each would on a phone.
		/// </summary>
		public void Deliver(Location fix)
		{
			ILocationListener[] targets;
			lock (listeners)
				targets = listeners.ToArray();
			thread.Run(() =>
			{
				foreach (var listener in targets)
					listener.OnLocationChanged(new Location(fix));
			});
		}
	}
}
