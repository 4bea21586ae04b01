/*
 * Wraps a named course, given as lists of start and finish locations, as a provider that yields at
 * most one JustGo segment carrying a GeoHelper built from those lists. Courses are loaded through
 * CoursesParser from a courses.kml file in the app's files directory. A createdSegment flag stops
 * a second segment from being built after the first is popped.
 */
using System;
using Android.App;
using System.Collections.Generic;
using Android.Locations;
using System.IO;
using System.Runtime.Serialization;

namespace WelvoTor.CrewNerd
{
    [DataContract]
    public class GeographicProvider : ISegmentProvider
    {
        [DataMember(Name = "Description")]
        public string Description { get; private set; }

        [DataMember(Name = "Name")]
        public string Name { get; private set; }
        public int Length => 1;

        public bool IsNextSegmentRest => false;

        public bool IsJustRow => false;

        public const string CoursesFile = "courses.kml";
        public static string CoursesPath => Path.Combine(Application.Context.FilesDir.AbsolutePath, CoursesFile);
        public static List<GeographicProvider> LoadCourses()
        {
            return CoursesParser.GetCoursesFromPath(CoursesPath);
        }
        /// <summary>
        /// Plain static flag; this class neither sets nor reads it.
        /// </summary>
        public static bool LoadedCoursesStale
        {
            get; set;
        }

        Segment nextSegment;
        /// <summary>
        /// Set only by the four-argument constructor; the parameterless constructor and
        /// deserialization leave them null, and that null is what reaches GeoHelper.
        /// </summary>
        readonly List<Location> startPoints;
        readonly List<Location> finishPoints;
        bool createdSegment;

        public GeographicProvider()
        {
        }

        public GeographicProvider(string name, string description, List<Location> startPoints, List<Location> finishPoints)
        {
            Name = name;
            Description = description;
            this.startPoints = startPoints;
            this.finishPoints = finishPoints;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public Segment PeekNextSegment()
        {
            // After the first segment is popped, nextSegment is null but createdSegment is true,
            // so later calls return null.
            if (nextSegment == null && !createdSegment)
            {
                createdSegment = true;
                nextSegment = new Segment(Common.DurationType.JustGo, 0)
                {
                    GeoHelper = new(startPoints, finishPoints)
                };
            }
            return nextSegment;
        }

        public Segment PopNextSegment()
        {
            Segment segment = PeekNextSegment();
            nextSegment = null;
            return segment;
        }

        public ISegmentProvider Clone()
        {
            // The clone shares the same location lists and starts with no segment created.
            return new GeographicProvider(Name, Description, startPoints, finishPoints);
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
