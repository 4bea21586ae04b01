/*
 * An ISegmentProvider with no workout content: it reports zero length, returns null from both peek
 * and pop, and shows its fixed name as its string form.
 */
using System;
using System.Runtime.Serialization;
using Android.Locations;

namespace WelvoTor.CrewNerd
{
    [DataContract]
    public class CorruptedProvider : ISegmentProvider
    {
        public bool IsJustRow
        {
            get { return false; }
        }

        public string Name => "Corrupted workout data";

        public int Length => 0;

        public bool IsNextSegmentRest => true;

        public ISegmentProvider Clone()
        {
            return new CorruptedProvider();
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

        /// <summary>
        /// Always null, and pop below matches it, so the provider is empty from the very first
        /// call.
        /// </summary>
        public Segment PeekNextSegment()
        {
            return null;
        }

        public Segment PopNextSegment()
        {
            return null;
        }

        protected virtual void Dispose(bool disposing) { }

    }
}
