/*
 * Supplies an endless run of zero-duration JustGo segments: PeekNextSegment creates one when none
 * is cached and PopNextSegment clears it, so each pop yields a fresh segment and the sequence
 * never ends.
 */
using System;

namespace WelvoTor.CrewNerd
{
    public class JustRowProvider : ISegmentProvider
    {
        public JustRowProvider()
        {
        }

        public bool IsJustRow
        {
            get { return true; }
        }

        public string Name
        {
            get
            {
                // Read from the shared settings on each access, so the label follows the current
                // activity type.
                if (Model.Instance.Settings.ActivityType == Common.ActivityType.Row)
                {
                    return "Just Row";
                }
                return "Just Go";
            }
        }

        public int Length
        {
            // -1, as the sequence has no end.
            get { return -1; }
        }

        public bool IsNextSegmentRest
        {
            get
            {
                return false;
            }
        }

        public ISegmentProvider Clone()
        {
            return new JustRowProvider();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public Segment PeekNextSegment()
        {
            if (nextSegment == null)
            {
                nextSegment = new Segment(Common.DurationType.JustGo, 0);
            }
            return nextSegment;
        }

        public Segment PopNextSegment()
        {
            Segment segment = PeekNextSegment();
            // The popped segment is no longer held, so Dispose only disposes one that was peeked
            // and not popped.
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

        Segment nextSegment;
    }
}
