/*
 * Turns a list of IntervalProvider entries into one sequence of segments. Each interval yields its
 * work segment and then its rest segment, and a rest of zero or less is skipped. The entries are
 * read only for WorkType, WorkDuration and RestTime, and their own peek/pop state is never used.
 * Progress lives in intervalIndex, createRestNext and a cached nextSegment, which PeekNextSegment
 * fills and PopNextSegment empties.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace WelvoTor.CrewNerd
{
    [DataContract]
    public class CustomProvider : ISegmentProvider
    {
        public CustomProvider()
        {
            Intervals = [];
            intervalIndex = 0;
            nextSegment = null;
            createRestNext = false;
        }

        [DataMember(Name = "Name")]
        public string Name
        {
            get
            {
                // With no explicit name, the label is built from the first interval plus the
                // interval count, e.g. Time work 90, rest 30 and four intervals gives "c 1:30 /
                // 0:30 rest ... 4". An empty Intervals makes Intervals[0] throw
                // ArgumentOutOfRangeException.
                if (string.IsNullOrEmpty(name))
                {
                    var firstInterval = Intervals[0];
                    switch (firstInterval.WorkType)
                    {
                        case Common.DurationType.Distance:
                            if (firstInterval.RestTime > 0)
                            {
                                return string.Format(CultureInfo.CurrentCulture, "c {0} {1} / {2}:{3:D2} rest ... {4}",
                                    UIHelpers.FormatDuration(firstInterval.WorkDuration),
                                    Settings.DistanceUnits,
                                    firstInterval.RestTime / 60,
                                    firstInterval.RestTime % 60,
                                    Intervals.Count);
                            }
                            return string.Format(CultureInfo.CurrentCulture, "c {0} {1} ... {2}",
                                UIHelpers.FormatDuration(firstInterval.WorkDuration),
                                Settings.DistanceUnits,
                                Intervals.Count);
                        case Common.DurationType.Strokes:
                            if (firstInterval.RestTime > 0)
                            {
                                return string.Format(CultureInfo.CurrentCulture, "c {0} str / {1}:{2:D2} rest ... {3}",
                                    firstInterval.WorkDuration,
                                    firstInterval.RestTime / 60,
                                    firstInterval.RestTime % 60,
                                    Intervals.Count);
                            }
                            return string.Format(CultureInfo.CurrentCulture, "c {0} str ... {1}",
                                firstInterval.WorkDuration,
                                Intervals.Count);
                        case Common.DurationType.Time:
                            if (firstInterval.RestTime > 0)
                            {
                                return string.Format(CultureInfo.CurrentCulture, "c {0}:{1:D2} / {2}:{3:D2} rest ... {4}",
                                    firstInterval.WorkDuration / 60,
                                    firstInterval.WorkDuration % 60,
                                    firstInterval.RestTime / 60,
                                    firstInterval.RestTime % 60,
                                    Intervals.Count);
                            }
                            return string.Format(CultureInfo.CurrentCulture, "c {0}:{1:D2} ... {2}",
                                firstInterval.WorkDuration / 60,
                                firstInterval.WorkDuration % 60,
                                Intervals.Count);
                    }
                    // Reached for any WorkType other than Distance, Strokes or Time.
                    return "???";
                }
                return name;
            }
            set
            {
                name = value;
            }
        }

        /// <summary>
        /// Counts intervals, not segments: two intervals with rest produce four segments but Length
        /// is 2.
        /// </summary>
        public int Length
        {
            get { return Intervals.Count; }
        }

        public bool IsJustRow
        {
            get { return false; }
        }

        public bool IsNextSegmentRest
        {
            get
            {
                // Peeking may move intervalIndex past rest-free intervals but does not consume the
                // segment. A null result, meaning the list is exhausted, is reported as rest.
                Segment nextSegment = PeekNextSegment();
                return nextSegment == null || nextSegment.IsRest;
            }
        }

        [DataMember(Name = "Intervals")]
        public Collection<IntervalProvider> Intervals { get; set; }

        /// <summary>
        /// Index into Intervals of the interval being emitted; it moves on only when that
        /// interval's rest phase is reached.
        /// </summary>
        int intervalIndex;
        Segment nextSegment;
        /// <summary>
        /// False when the work half of Intervals[intervalIndex] comes next, true when its rest half
        /// does.
        /// </summary>
        bool createRestNext;
        /// <summary>
        /// Explicit name; null or empty makes Name fall back to the generated summary.
        /// </summary>
        string name;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public ISegmentProvider Clone()
        {
            // Assigning Name copies the getter's value, so an unnamed source gives the clone its
            // generated summary as a fixed name. The clone shares the same IntervalProvider
            // references and starts from the first interval.
            CustomProvider customCopy = new CustomProvider
            {
                Name = Name
            };
            foreach (IntervalProvider intervalProvider in Intervals)
            {
                customCopy.Intervals.Add(intervalProvider);
            }
            return customCopy;
        }

        public Segment PeekNextSegment()
        {
            // Loops because a rest phase with RestTime of zero or less yields nothing and only
            // advances. Example: (Time 60, rest 30) and (Distance 500, rest 0) yield work 60, rest
            // 30, work 500, then null.
            while (nextSegment == null)
            {
                if (intervalIndex >= Intervals.Count)
                {
                    return null;
                }
                IntervalProvider interval = Intervals[intervalIndex];
                if (createRestNext)
                {
                    // The index moves on even when the rest is skipped, so each interval is
                    // visited exactly once.
                    intervalIndex++;
                    if (interval.RestTime > 0)
                    {
                        nextSegment = new Segment(Common.DurationType.Time, interval.RestTime, true);
                    }
                }
                else
                {
                    nextSegment = new Segment(interval.WorkType, interval.WorkDuration);
                }
                createRestNext = !createRestNext;
            }
            return nextSegment;
        }

        public Segment PopNextSegment()
        {
            Segment segment = PeekNextSegment();
            // Clearing the cache makes the next peek generate the following segment, and Dispose
            // no longer sees the popped one.
            nextSegment = null;
            return segment;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (nextSegment != null)
                {
                    nextSegment.Dispose();
                    nextSegment = null;
                }
            }
        }
    }
}
