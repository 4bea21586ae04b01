/*
 * Computes a smoothed speed from a sliding window of location fixes, using the same trimming rule
 * as LocationMonitor but with a SmoothingWindow that can be changed after construction. Each
 * EnqueueLocation appends the fix, trims the window and recomputes Speed.
 */
using System.Collections.Generic;
using Android.Locations;

namespace WelvoTor.CrewNerd
{
    public class LocationQueue
    {
        private readonly List<Location> locationQueue;

        public LocationQueue()
        {
            this.locationQueue = new List<Location>();
            // Read once from settings; later settings changes take effect only if this property is
            // set.
            this.SmoothingWindow = Model.Instance.Settings.SmoothingWindow;
        }

        public Location LastLocation { get; private set; }
        public double Speed { get; private set; }
        public double SmoothingWindow { get; set; }

        public void EnqueueLocation(Location newLocation)
        {
            this.LastLocation = newLocation;
            this.locationQueue.Add(newLocation);

            // trim stale points
            var sampleTime = System.TimeSpan.FromSeconds(0);
            double sampleDistance = 0;

            while (this.locationQueue.Count >= 2)
            {
                var oldLocation = this.locationQueue[0];
                // Location.Time is read as ticks, the unit LocationMonitor writes into each fix.
                sampleTime = System.TimeSpan.FromTicks(this.LastLocation.Time - oldLocation.Time);
                sampleDistance = this.LastLocation.DistanceTo(oldLocation);
                if (sampleTime.TotalSeconds <= 40 && sampleDistance <= SmoothingWindow)
                {
                    // no more stale data
                    break;
                }
                this.locationQueue.RemoveAt(0);
            }

            // we need at least two data points to get a speed
            if (this.locationQueue.Count >= 2)
            {
                // Metres per second between the oldest kept fix and the newest; 0 when only one
                // fix remains.
                this.Speed = sampleDistance / sampleTime.TotalSeconds;
            }
            else
            {
                this.Speed = 0;
            }
        }
    }
}
