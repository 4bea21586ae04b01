/*
 * Receives GPS fixes from Android's LocationManager and keeps the latest fix, plus speed, course
 * and sample rate smoothed over a queue of recent fixes. Start registers this object for GPS
 * updates. Each OnLocationChanged skips fixes whose accuracy is above 60, restamps the fix with
 * the practice clock, appends it to the queue, trims old entries and recomputes the derived values
 * before calling LocationCallback. Provider outages set LastAccuracy to infinity, Stop
 * unregisters, and Dispose releases the LocationManager wrapper.
 */
using Android.App;
using Android.Content;
using Android.Locations;
using Android.Runtime;
using Android.Util;
using System;
using System.Collections.Generic;

namespace WelvoTor.CrewNerd
{
    /// <summary>
    /// The LastLocation property contains the full GPS location data. Speed and Course are derived from a queue of
    /// recent locations, which is better for determining distances and boat speed.
    /// </summary>
    public class LocationMonitor : Java.Lang.Object, Android.Locations.ILocationListener
	{
		private readonly string TAG = typeof(LocationMonitor).Name;

		public const float GpsDistanceAdjustment = 1f;

		private LocationManager locationManager;
		/// <summary>
		/// Fixes in arrival order, oldest first; OnLocationChanged keeps them within 40 s and
		/// SmoothingWindow metres of the newest fix, and ClearLocationQueue empties it.
		/// </summary>
		private List<Location> locationQueue;

		public Action LocationCallback { get; set; } = null;

		public LocationMonitor()
			: base()
		{
			this.locationManager = (LocationManager)Application.Context.GetSystemService(Context.LocationService);
			this.locationQueue = new List<Location>(32);
			this.LastLocation = null;
			this.LastAccuracy = 0;
			this.LastDistance = 0;
			this.Speed = 0;
			this.SampleRate = 1; // this is set to some sane value after a couple OnLocatoinChanged calls.
			// -1 means no course, used whenever speed is at or below 1 m/s or fewer than two fixes
			// are queued.
			this.Course = -1;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LocationMonitor"/> class.
		/// </summary>
		/// <param name="javaReference">Java reference.</param>
		/// <param name="transfer">Transfer.</param>
		public LocationMonitor(IntPtr javaReference, JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{
		}

		public Location LastLocation { get; private set; }

		public float LastDistance { get; private set; }
		public float LastAccuracy { get; private set; }
		public float Speed { get; private set; }
		public float SampleRate { get; private set; }
		public int Course{ get; private set; }

		public void OnLocationChanged(Location location)
		{
			// Records how far the method got, so a caught NullReferenceException can report the
			// step where it occurred.
			int checkpoint = 0;
			try
			{
				// Set before the accuracy check, so a skipped fix still updates LastAccuracy while
				// LastLocation and the queue keep the previous fix.
				this.LastAccuracy = location.Accuracy;
				checkpoint = 1;
				if (this.LastAccuracy > 60)
				{
					// ignore really bad locations
					return;
				}

				checkpoint = 2;
				if (this.LastLocation != null)
				{
					// Distance in metres from the previously kept fix, or 0 for the first one.
					LastDistance = this.LastLocation.DistanceTo(location);
				}
				else
				{
					this.LastDistance = 0;
				}

				checkpoint = 3;
				// Time is overwritten with date ticks (100 ns units) from the practice clock, and
				// the queue arithmetic below reads them back with TimeSpan.FromTicks.
				location.Time = (Model.Instance.PracticeStartTime + TimeSpan.FromMilliseconds(Model.Instance.Now)).Ticks;

				checkpoint = 4;
				this.LastLocation = location;

				checkpoint = 5;
				// add to queue
				this.locationQueue.Add(location);
				checkpoint = 6;
				// trim stale points
				TimeSpan sampleTime = TimeSpan.FromSeconds(0);
				double sampleDistance = 0;
				Location oldLocation = null;
				checkpoint = 7;
				// Drops the oldest fix until it lies within 40 s and SmoothingWindow metres of the
				// newest. Example with SmoothingWindow 100: of fixes 50 s, 30 s and 10 s old, all
				// in range, only the first is removed. After the break, sampleTime and
				// sampleDistance describe queue[0] against the newest fix.
				while (this.locationQueue.Count >= 2)
				{
					checkpoint = 8;
					oldLocation = this.locationQueue[0];
					checkpoint = 9;
					sampleTime = TimeSpan.FromTicks(this.LastLocation.Time - oldLocation.Time);
					checkpoint = 10;
					sampleDistance = this.LastLocation.DistanceTo(oldLocation);
					checkpoint = 11;
					if (sampleTime.TotalSeconds <= 40 && sampleDistance <= Model.Instance.Settings.SmoothingWindow)
					{
						// no more stale data
						break;
					}
					checkpoint = 12;
					this.locationQueue.RemoveAt(0);
				}

				// we need at least two data points to get a speed
				checkpoint = 13;
				if (this.locationQueue.Count >= 2)
				{
					checkpoint = 14;
					// Average over the window: 40 m in 10 s gives 4 m/s. SampleRate is fixes per
					// second over the same span, so 11 fixes over 10 s gives 1.1.
					this.Speed = (float)(sampleDistance / sampleTime.TotalSeconds);
					checkpoint = 15;
					this.SampleRate = (float)(locationQueue.Count / sampleTime.TotalSeconds);
					if (Speed > 1)
					{
						// compute course
						checkpoint = 16;
						if (this.locationQueue.Count > 10)
						{
							// |--------------|-------------|
							// ^old location    ^mid-location 
							checkpoint = 17;
							// With more than 10 fixes the middle entry is used, e.g. index 5 of
							// 11; otherwise oldLocation is still queue[0] from the trimming loop.
							oldLocation = locationQueue[(locationQueue.Count - 1) / 2];
						}

						// compute course
						checkpoint = 18;
						double dx = this.LastLocation.Longitude - oldLocation.Longitude;
						// Latitude and longitude differences are treated as plane coordinates, and
						// 90 minus the angle gives a compass bearing. Due east gives angle 0 and
						// course 90, due north gives course 0, and due west gives angle 180 and
						// course -90, wrapped to 270.
						double angle = Math.Atan2(this.LastLocation.Latitude - oldLocation.Latitude, dx) * 180 / Math.PI;
						this.Course = (int)(90.0 - angle);
						if (this.Course < 0) this.Course += 360;
					}
					else
					{
						this.Course = -1;
					}
				}
				else
				{
					this.Speed = 0;
					this.Course = -1;
					this.SampleRate = 1;
				}

				checkpoint = 19;
				// Called for each kept fix; if LocationCallback is unset, the
				// NullReferenceException is reported with checkpoint 19.
				this.LocationCallback();
			}
			catch (NullReferenceException)
			{
                // Null references are reported as an analytics event and the fix is dropped; any
                // other exception type propagates.
                Model.Instance.MixpanelAPI?.TrackMap("NREignored", new System.Collections.Generic.Dictionary<string, Java.Lang.Object>() { { "Message", $"LocationMonitor:OnLocationChanged - NRE after checkpoint {checkpoint}" } });
            }
		}

		public void OnProviderDisabled(string provider)
		{
			// Infinity makes LastAccuracy compare worse than any real value until the next fix
			// sets it.
			this.LastAccuracy = Single.PositiveInfinity;
		}

		public void OnProviderEnabled(string provider)
		{
		}

		public void OnStatusChanged(string provider, Availability status, Android.OS.Bundle extras)
		{
            // Only GPS provider status changes LastAccuracy; other providers are ignored.
            if (provider == LocationManager.GpsProvider)
            {
                if (status != Availability.Available)
                {
                    this.LastAccuracy = Single.PositiveInfinity;
                }
            }
        }

		public void Dispose()
		{
			this.Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		internal void ClearLocationQueue()
		{
			this.locationQueue.Clear();
		}

		/// <summary>
		/// starts us listening for location updates
		/// </summary>
		public void Start()
		{
			Log.Info(TAG, "Starting");

            try
            {
                // Asks for updates at most every 80 ms with no minimum distance, with this object
                // as the listener.
                this.locationManager.RequestLocationUpdates(LocationManager.GpsProvider, 80, 0f, this);
            }
            catch(Java.Lang.IllegalArgumentException)
            {
                // Thrown when the device has no GPS provider, in which case the monitor receives
                // no fixes.
                Log.Warn(TAG, "No GPS location provider available on this device!!");
            }
		}

		public void Stop()
		{
			Log.Info(TAG, "Stopping");
			this.locationManager.RemoveUpdates(this);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this.locationManager != null)
				{
					this.locationManager.Dispose();
					this.locationManager = null;
				}
			}
		}
	}
}
