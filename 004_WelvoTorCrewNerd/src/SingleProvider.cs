/*
 * Yields one work segment of a given type and duration, then nothing. The argument constructor
 * builds the segment at once, while the parameterless constructor and deserialization of WorkType
 * and WorkDuration leave it to be built on the first peek. The segmentConstructed flag keeps that
 * segment to a single build, so after a pop every peek returns null.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace WelvoTor.CrewNerd
{
    [DataContract]
    public class SingleProvider : ISegmentProvider
    {
        public SingleProvider()
        {
        }

        public SingleProvider(Common.DurationType type, int duration)
        {
            WorkType = type;
            WorkDuration = duration;
            segment = new Segment(WorkType, WorkDuration);
            segmentConstructed = true;
        }

        public bool IsJustRow
        {
            get { return false; }
        }

        [DataMember(Name = "WorkType")]
        public Common.DurationType WorkType { get; set; }

        [DataMember(Name = "WorkDuration")]
        public int WorkDuration { get; set; }

        public string Name
        {
            get 
            {
                // Time is split by 60 into m:ss, e.g. 90 gives "1:30"; Strokes shows the count
                // with an "s" suffix, and Distance is formatted with the distance unit.
                switch (WorkType)
                {
                    case Common.DurationType.Distance:
                        return string.Format(CultureInfo.CurrentCulture, "{0} {1}", 
                            UIHelpers.FormatDuration(WorkDuration),
                            Settings.DistanceUnits
                        );
                    case Common.DurationType.Strokes:
                        return string.Format(CultureInfo.CurrentCulture, "{0}s", WorkDuration);
                    case Common.DurationType.Time:
                        return string.Format(CultureInfo.CurrentCulture, "{0}:{1:D2}", WorkDuration / 60, WorkDuration % 60);
                }
                return "???";
            }
        }

        public int Length { get { return 1; } }

        public bool IsNextSegmentRest { get { return true; } }

        public ISegmentProvider Clone()
        {
            // Builds a fresh provider with its segment already made, so cloning a used provider
            // gives one that can yield its segment again.
            return new SingleProvider(WorkType, WorkDuration);
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public override string ToString()
        {
            return Name;
        }

        public Segment PeekNextSegment()
        {
            if (!segmentConstructed)
            {
                segment = new Segment(WorkType, WorkDuration);
                segmentConstructed = true;
            }

            return segment;
        }

        public Segment PopNextSegment()
        {
            Segment returnSegment = PeekNextSegment();
            // The flag stays true, so clearing the segment here ends the sequence instead of
            // letting peek rebuild it.
            segment = null;
            return returnSegment;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (segment != null)
                {
                    segment.Dispose();
                    segment = null;
                }
            }
        }

        Segment segment;
        bool segmentConstructed;
    }
}
