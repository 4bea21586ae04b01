/*
 * Describes one interval of work with optional rest and, used on its own, repeats it without end:
 * peeks alternate between a work segment and a timed rest segment, cached in nextSegment until
 * PopNextSegment clears it. WorkType, WorkDuration and RestTime are the serialized data, and
 * CustomProvider reads them directly from its list of these.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace WelvoTor.CrewNerd
{
    [DataContract]
    public class IntervalProvider : ISegmentProvider
    {
        public IntervalProvider()
        {
        }

        public IntervalProvider(Common.DurationType workType, int workDuration, int restTime)
        {
            WorkType = workType;
            WorkDuration = workDuration;
            RestTime = restTime;
        }

        public bool IsJustRow
        {
            get { return false; }
        }

        [DataMember(Name = "WorkType")]
        public Common.DurationType WorkType { get; set; }

        [DataMember(Name = "WorkDuration")]
        public int WorkDuration { get; set; }

        [DataMember(Name = "RestTime")]
        public int RestTime { get; set; }

        public string Name
        {
            get
            {
                // Appends " ..." to ShortName, e.g. "2:00 / 1:00 rest ...".
                return ShortName + " ...";
            }
        }

        public string ShortName
        {
            get
            {
                // Time values are split by 60 into m:ss, so WorkDuration 125 with RestTime 60
                // gives "2:05 / 1:00 rest"; Distance goes through UIHelpers.FormatDuration plus
                // the distance unit, and Strokes shows the raw count.
                switch (WorkType)
                {
                    case Common.DurationType.Distance:
                        if (RestTime > 0)
                        {
                            return string.Format(CultureInfo.CurrentCulture, "{0} {1} / {2}:{3:D2} rest",
                                UIHelpers.FormatDuration(WorkDuration),
                                Settings.DistanceUnits,
                                RestTime / 60,
                                RestTime % 60
                            );
                        }
                        return string.Format(CultureInfo.CurrentCulture, "{0} {1}",
                            UIHelpers.FormatDuration(WorkDuration),
                            Settings.DistanceUnits
                        );
                    case Common.DurationType.Strokes:
                        if (RestTime > 0)
                        {
                            return string.Format(CultureInfo.CurrentCulture, "{0} str / {1}:{2:D2} rest",
                                WorkDuration,
                                RestTime / 60,
                                RestTime % 60
                            );
                        }
                        return string.Format(CultureInfo.CurrentCulture, "{0} str",
                            WorkDuration
                        );
                    case Common.DurationType.Time:
                        if (RestTime > 0)
                        {
                            return string.Format(CultureInfo.CurrentCulture, "{0}:{1:D2} / {2}:{3:D2} rest",
                                WorkDuration / 60,
                                WorkDuration % 60,
                                RestTime / 60,
                                RestTime % 60
                            );
                        }
                        return string.Format(CultureInfo.CurrentCulture, "{0}:{1:D2}",
                            WorkDuration / 60,
                            WorkDuration % 60
                        );
                }
                return "???";
            }
        }

        /// <summary>
        /// -1 here, as in JustRowProvider, whose sequence also never ends.
        /// </summary>
        public int Length { get { return -1; } }

        public bool IsNextSegmentRest
        {
            get
            {
                // PeekNextSegment never returns null here, but it may build and cache the next
                // segment as a side effect.
                return PeekNextSegment().IsRest;
            }
        }

        public ISegmentProvider Clone()
        {
            // Copies only the configuration; the clone starts again with a work segment.
            return new IntervalProvider(WorkType, WorkDuration, RestTime);
        }

        public override string ToString()
        {
            return ShortName;
        }

        public Segment PeekNextSegment()
        {
            if (nextSegment == null)
            {
                // A rest segment is made only on rest turns with a nonzero RestTime; otherwise the
                // work segment is built. The flag still toggles, so with RestTime 0 every segment
                // is work, and with RestTime 30 the order is work, rest 30, work, rest 30, and so
                // on.
                if (createRestNext && RestTime != 0)
                {
                    nextSegment = new Segment(Common.DurationType.Time,
                        RestTime, true);
                }
                else
                {
                    nextSegment = new Segment(WorkType, WorkDuration);
                }
                createRestNext = !createRestNext;
            }
            return nextSegment;
        }

        public Segment PopNextSegment()
        {
            Segment nextSeg = PeekNextSegment();
            // Clearing the cache lets the next peek build the following segment; the popped one is
            // no longer disposed by this provider.
            nextSegment = null;
            return nextSeg;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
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

        /// <summary>
        /// True when the next generated segment should be the rest half; it starts false, so the
        /// first segment is always work.
        /// </summary>
        bool createRestNext;
        Segment nextSegment;
    }
}
