/*
 * Presents a practice's workouts as an indexed, lazily loaded collection whose order and count
 * come from the parent's WorkoutTimes list. The indexer loads a workout on first access and caches
 * it by its time key. Segment lookups, enumeration and removal all go through that indexer or key.
 * Removal deletes the workout's file and drops it from both the cache and the time list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WelvoTor.CrewNerd
{
    public class WorkoutList : IEnumerable
    {
        readonly Practice parent;

        /// <summary>
        /// Cache keyed by workout time; an entry stays until RemoveWorkoutAt removes it.
        /// </summary>
        readonly Dictionary<long, Workout> loadedWorkouts;

        internal WorkoutList(Practice parent)
        {
            this.parent = parent;
            loadedWorkouts = new Dictionary<long, Workout>();
        }

        public int Count => parent.WorkoutTimes.Count;
        public Workout this[int index]
        {
            get
            {
                // The key is the time value, so two equal times in WorkoutTimes would share one
                // cached workout.
                if (!loadedWorkouts.TryGetValue(parent.WorkoutTimes[index], out var workout))
                {
                    workout = Workout.LoadWorkout(parent.PracticeStartTime.UtcTicks, parent.WorkoutTimes[index]);
                    loadedWorkouts.Add(parent.WorkoutTimes[index], workout);
                }
                return workout;
            }
        }

        public Segment GetFirstSegment(IList<bool> selectedWorkouts)
        {
            for (var i = 0; i < Count; i++)
            {
                // Indexes past the end of selectedWorkouts count as unselected. Workouts with no
                // segments are skipped, and null is returned if no workout qualifies.
                if ((i < selectedWorkouts.Count) && selectedWorkouts[i])
                {
                    var segment = this[i].Segments.FirstOrDefault();
                    if (segment != null)
                    {
                        return segment;
                    }
                }
            }
            return null;
        }

        public Segment GetLastSegment(IList<bool> selectedWorkouts)
        {
            for (var i = Count - 1; i >= 0; i--)
            {
                if ((i < selectedWorkouts.Count) && selectedWorkouts[i])
                {
                    var segment = this[i].Segments.LastOrDefault();
                    if (segment != null)
                    {
                        return segment;
                    }
                }
            }
            return null;
        }

        public IEnumerator GetEnumerator()
        {
            // Every workout is loaded into a list before enumeration starts.
            var workouts = new List<Workout>();

            for (var i = 0; i < Count; i++)
            {
                workouts.Add(this[i]);
            }
            return workouts.GetEnumerator();
        }

        internal void RemoveWorkoutAt(int i)
        {
            // Both tick values are written in hex, so start ticks 255 and workout time 16 give
            // "FF_10.xml".
            var filename = string.Format(CultureInfo.InvariantCulture, "{0:X}_{1:X}.xml", parent.PracticeStartTime.UtcTicks, parent.WorkoutTimes[i]);
            var path = Path.Combine(Model.Instance.WorkoutDirectoryPath, filename);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            // The cache key is read from WorkoutTimes[i], so this must run before that entry is
            // removed from the list.
            loadedWorkouts.Remove(parent.WorkoutTimes[i]);
            parent.WorkoutTimes.RemoveAt(i);
        }

        internal void RemoveAllWorkouts()
        {
            while (Count > 0)
            {
                // Each removal shifts the remaining workouts down, so repeatedly removing index 0
                // empties the list.
                RemoveWorkoutAt(0);
            }
        }
    }
}
