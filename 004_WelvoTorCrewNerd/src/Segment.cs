/*
 * Records one interval of a practice. The live callbacks ProcessTimer, ProcessStroke and
 * ProcessLocation update the timer, distance, stroke and heart-rate figures and append control,
 * stroke and location events to SegmentEvents; each of them, or the caller, can close the segment
 * through EndSegment. The timer can be started by the TimerEnabled setting, a start request, a
 * GeoHelper start area or TransferStateFromSegment, and each start and stop is logged as a control
 * event. Display properties derive countdowns, averages and projections from that state, reading
 * speed, settings, sound flags and the clock from the shared Model.Instance. The export methods
 * replay SegmentEvents from the start with fresh rolling queues, counting only the spans between
 * TimerStart and TimerStop. They produce chart series, CSV, JSON points, KML, TCX, GPX, PWX and
 * waypoint text, and the TCX export keeps its progress in instance fields between
 * GenerateTrackpoints calls.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Android.Locations;
using Newtonsoft.Json.Linq;
using WelvoTor.CrewNerd.Common;
using System.Security;
using System.Collections.Generic;
using System.Text;
using WelvoTor.CrewNerd.Converters;
using System.Globalization;

namespace WelvoTor.CrewNerd
{
    /// <summary>
    /// The KnownType list lets the data contract serializer round-trip SegmentEvents, whose items
    /// are declared as EventBase but hold the three derived event kinds. Only DataMember members
    /// are saved, so the stroke queue, one-shot flags, LastLocation, hasStarted, timerEnabled and
    /// the pending export fields start over after a reload.
    /// </summary>
    [DataContract]
    [KnownType(typeof(EventBase))]
    [KnownType(typeof(ControlEvent))]
    [KnownType(typeof(LocationEvent))]
    [KnownType(typeof(StrokeEvent))]
    public class Segment : IDisposable
    {
        /// <summary>
        /// One-shot flags for the rest countdown: the warning sound and the three spoken cues. Each
        /// is set when its cue fires and is never cleared, so each cue plays at most once per
        /// segment.
        /// </summary>
        private bool warningPlayed;
        private bool readyPlayed;
        private bool attentionPlayed;
        private bool goPlayed;
        /// <summary>
        /// Ten-stroke rolling queue fed on every stroke, running or not; MetersPerStroke reads its
        /// size and rate.
        /// </summary>
        private readonly StrokeQueue longAvgStrokeQueue;
        /// <summary>
        /// Caches for FirstTimedLocation and LastTimedLocation. Null means not yet found, which
        /// makes those getters scan SegmentEvents again.
        /// </summary>
        private Location firstTimedLocation;
        private Location lastTimedLocation;
        private float strokeRate;
        /// <summary>
        /// Whether the timer is enabled. This is separate from Timer.IsRunning, which auto-pause
        /// and the GeoHelper areas can leave off while this stays true.
        /// </summary>
        private bool timerEnabled;
        /// <summary>
        /// Set by the first StartAt call, or by TransferStateFromSegment, so SegmentStart is logged
        /// only once per segment.
        /// </summary>
        private bool hasStarted;
        /// <summary>
        /// Values carried between events during ExportTcxTrackpoints. GenerateTrackpoint writes
        /// whatever was stored last, so each one-second trackpoint repeats the latest known
        /// reading.
        /// </summary>
        private int pendingSr;
        private int pendingCheck;
        private int pendingBounce;
        private int pendingHr;
        private double pendingLat;
        private double pendingLon;
        private double pendingDist;
        /// <summary>
        /// Origin of the TCX trackpoint clock, set to the first TimerStart rounded to a whole
        /// second.
        /// </summary>
        private DateTimeOffset segmentStartTime;
        /// <summary>
        /// Offset in whole seconds from segmentStartTime of the next trackpoint to write;
        /// GenerateTrackpoint advances it by one.
        /// </summary>
        private int nextTrackpointTime;
        private double pendingSpeed;
        private double pendingAvgSpeed;
        private double pendingMetersPerStroke;
        /// <summary>
        /// Cached heart-rate results. -1 means not yet computed, which makes AvgHR and MaxHR scan
        /// the stroke events.
        /// </summary>
        private int avgHR = -1;
        private int maxHR = -1;

        public Segment()
        {
        }

        /// <summary>
        /// Sets up an unstarted segment. Duration is read according to DurationType: seconds for
        /// Time (TypeString splits it into minutes and seconds), a stroke count for Strokes, and a
        /// value passed through UIHelpers.DurationToMeters for Distance.
        /// </summary>
        public Segment(DurationType durationType, int duration = 0, bool isRest = false)
        {
            DurationType = durationType;
            Duration = duration;
            IsRest = isRest;
            HasFinished = false;
            warningPlayed = false;
            readyPlayed = false;
            attentionPlayed = false;
            goPlayed = false;
            Timer = new SegmentTimer();
            // A 10-stroke window; MetersPerStroke shows a countdown until the window holds ten
            // strokes.
            longAvgStrokeQueue = new StrokeQueue { AverageOverStrokes = 10 };
            SegmentEvents = new Collection<EventBase>();
        }

        [DataMember]
        public DurationType DurationType { get; set; }

        [DataMember]
        public int Duration { get; set; }

        [DataMember]
        public bool IsRest { get; set; }

        [DataMember]
        public float Distance { get; set; }

        public int IntervalNumber { get; set; }

        public string DurationTypeName
        {
            get { return UIHelpers.DurationTypeName(DurationType); }
        }

        public string TypeString
        {
            get
            {
                // Label for the segment. Time segments show Duration as minutes:seconds: 90 gives
                // "Time (1:30)", or "Rest (1:30)" when IsRest. Unknown types fall back to "Just
                // Go".
                switch (DurationType)
                {
                    case DurationType.Time:
                        return IsRest ? string.Format("Rest ({0:D}:{1:D2})", Duration / 60, Duration % 60) : string.Format("Time ({0:D}:{1:D2})", Duration / 60, Duration % 60);
                    case DurationType.Distance:
                        return string.Format("Distance ({0} {1})", UIHelpers.FormatDuration(Duration), Settings.DistanceUnits);
                    case DurationType.Strokes:
                        return string.Format("Strokes ({0})", Duration);
                    case DurationType.JustGo:
                        return string.Format("Just Go");
                    default:
                        return "Just Go";
                }
            }
        }

        public float DisplayDistance { get
            {
                // In a Distance segment this counts down the meters left, clamped at zero: a 1000
                // m target with 1020 m covered shows 0. Other types show the distance covered.
                if (DurationType == DurationType.Distance)
                {
                    var distRemaining = UIHelpers.DurationToMeters(Duration) - Distance;
                    if (distRemaining >= 0.0f)
                    {
                        return distRemaining;
                    }
                    else
                    {
                        return 0.0f;
                    }
                }
                else
                {
                    return Distance;
                }
            }
        }

        [DataMember]
        public TimeSpan DistanceTime { get; set; }

        [DataMember]
        public int StrokeCount { get; set; }

        public int DisplayStrokeCount
        {
            get
            {
                // Counts down the strokes left in a Strokes segment; other types count up.
                if (DurationType == DurationType.Strokes)
                {
                    return Duration - StrokeCount;
                }
                else
                {
                    return StrokeCount;
                }
            }
        }

        /// <summary>
        /// Each set may raise MaxStrokeRate, but only while the timer runs, so rates seen before
        /// the start or while paused do not count. With no Timer assigned, the maximum follows
        /// every higher value.
        /// </summary>
        [DataMember]
        public float StrokeRate
        {
            get { return strokeRate; }
            set
            {
                strokeRate = value;
                if (strokeRate > MaxStrokeRate)
                {
                    if (Timer == null || Timer.IsRunning)
                    {
                        MaxStrokeRate = strokeRate;
                    }
                }
            }
        }

        /// <summary>
        /// Strokes per minute over the running time, so 150 strokes in 5 minutes gives 30. The zero
        /// check avoids dividing by zero before the timer has run.
        /// </summary>
        public float AvgStrokeRate
        {
            get
            {
                if (Timer.ElapsedTime.TotalSeconds == 0)
                {
                    return 0;
                }

                return (float)(StrokeCount / Timer.ElapsedTime.TotalMinutes);
            }
        }

        public string DistanceUnits { get; set; }
        public string VelocityUnits { get; set; }

        [DataMember]
        public float MaxStrokeRate { get; set; }

        [DataMember]
        public bool HasFinished { get; set; }

        [DataMember]
        public SegmentTimer Timer { get; set; }

        /// <summary>
        /// Time segments count down from Duration to zero; other types show the elapsed running
        /// time.
        /// </summary>
        public TimeSpan DisplayElapsedTime
        {
            get
            {
                if (DurationType == DurationType.Time)
                {
                    return TimeSpan.FromSeconds(Duration) - Timer.ElapsedTime;
                }
                else
                {
                    return Timer.ElapsedTime;
                }
            }
        }

        /// <summary>
        /// Predicts the finish from the current speed. It gives the finish time for Distance
        /// segments and the final distance for Time segments. Other types get "n/a", and a dash
        /// placeholder is shown while the timer is stopped.
        /// </summary>
        public string ProjectedString
        {
            get
            {
                string projected;

                switch (DurationType)
                {
                    case DurationType.Distance:
                        if (!Timer.IsRunning)
                        {
                            return "--:--";
                        }
                        else
                        {
                            try
                            {
                                // Remaining meters divided by the current speed gives the seconds
                                // to go, so 400 m left at 4 m/s adds 100 s to the elapsed time. A
                                // zero speed makes the quotient infinite, TimeSpan.FromSeconds
                                // then throws OverflowException, and the catch shows "--:--".
                                var timeToMeters = Math.Max(UIHelpers.DurationToMeters(Duration) - Distance, 0.0f) / Model.Instance.LocationMonitor.Speed;
                                var timeToFinish = Timer.ElapsedTime + TimeSpan.FromSeconds(timeToMeters);
                                projected = ElapsedTimeToString.Converter.Convert(timeToFinish, typeof(string), null, CultureInfo.InvariantCulture) as string;
                            }
                            catch (OverflowException)
                            {
                                projected = "--:--";
                            }
                        }
                        break;
                    case DurationType.Time:
                        if (!Timer.IsRunning)
                        {
                            return "--";
                        }
                        else
                        {
                            // Remaining seconds times the current speed is added to the distance
                            // so far: 600 m done with 120 s left at 4 m/s gives 1080 m. The result
                            // is clamped at zero, which matters once elapsed time passes Duration
                            // and the remaining time turns negative.
                            var timeRemaining = TimeSpan.FromSeconds(Duration) - Timer.ElapsedTime;
                            var distanceToFinish = (float)(timeRemaining.TotalSeconds * Model.Instance.LocationMonitor.Speed);
                            var totalDistance = Math.Max(Distance + distanceToFinish, 0.0f);
                            projected = DistanceToString.Converter.Convert(totalDistance, typeof(string), null, CultureInfo.InvariantCulture) as string;
                        }
                        break;
                    default:
                        projected = "n/a";
                        break;
                }

                return projected;
            }
        }

        /// <summary>
        /// Copy of the first fix this segment received, set in ProcessLocation and saved through
        /// the two coordinate properties below.
        /// </summary>
        public Location FirstValidLocation { get; set; }

        /// <summary>
        /// Lets the serializer store the Location as plain doubles. The getter returns NaN when
        /// there is no location. The setter creates a "gps" Location on first use, so restoring
        /// latitude and then longitude fills one object.
        /// </summary>
        [DataMember]
        public double FirstValidLocationLatitude
        {
            get
            {
                if (FirstValidLocation == null)
                {
                    return Double.NaN;
                }
                else
                {
                    return FirstValidLocation.Latitude;
                }
            }
            set
            {
                if (FirstValidLocation == null)
                {
                    FirstValidLocation = new Location("gps");
                }
                FirstValidLocation.Latitude = value;
            }
        }

        [DataMember]
        public double FirstValidLocationLongitude
        {
            get
            {
                if (FirstValidLocation == null)
                {
                    return Double.NaN;
                }
                else
                {
                    return FirstValidLocation.Longitude;
                }
            }
            set
            {
                if (FirstValidLocation == null)
                {
                    FirstValidLocation = new Location("gps");
                }
                FirstValidLocation.Longitude = value;
            }
        }

        /// <summary>
        /// Copy of the latest fix. ProcessLocation replaces it on each call, and it is saved the
        /// same way as FirstValidLocation.
        /// </summary>
        public Location LastValidLocation { get; set; }

        [DataMember]
        public double LastValidLocationLatitude
        {
            get
            {
                if (LastValidLocation == null)
                {
                    return Double.NaN;
                }
                else
                {
                    return LastValidLocation.Latitude;
                }
            }
            set
            {
                if (LastValidLocation == null)
                {
                    LastValidLocation = new Location("gps");
                }
                LastValidLocation.Latitude = value;
            }
        }

        [DataMember]
        public double LastValidLocationLongitude
        {
            get
            {
                if (LastValidLocation == null)
                {
                    return Double.NaN;
                }
                else
                {
                    return LastValidLocation.Longitude;
                }
            }
            set
            {
                if (LastValidLocation == null)
                {
                    LastValidLocation = new Location("gps");
                }
                LastValidLocation.Longitude = value;
            }
        }

        /// <summary>
        /// The previous fix, used to measure movement in ProcessLocation; TransferStateFromSegment
        /// carries it into the next segment. Stop clears it, so the jump from the stopping point to
        /// the first later fix adds no distance.
        /// </summary>
        public Location LastLocation { get; set; }

        public Location FirstTimedLocation
        {
            get
            {
                if (firstTimedLocation == null)
                {
                    // FirstTimedLocation is the first fix after a TimerStart. Once found it is
                    // cached. If none exists it stays null, and the events are scanned again on
                    // each read.
                    var timerRunning = false;
                    foreach (var trackEvent in SegmentEvents)
                    {
                        if (trackEvent is LocationEvent locationEvent)
                        {
                            if (timerRunning)
                            {
                                firstTimedLocation = new Location("gps")
                                {
                                    Latitude = locationEvent.Latitude,
                                    Longitude = locationEvent.Longitude,
                                    Time = locationEvent.TimestampDateTimeTicks
                                };
                                break;
                            }
                        }
                        else if (trackEvent as ControlEvent != null)
                        {
                            var controlEvent = trackEvent as ControlEvent;
                            // Events is a flags value; if an event carries both bits, TimerStart
                            // wins because it is tested first.
                            if ((controlEvent.Events & ControlEvents.TimerStart) != 0)
                            {
                                timerRunning = true;
                            }
                            else if ((controlEvent.Events & ControlEvents.TimerStop) != 0)
                            {
                                timerRunning = false;
                            }
                        }
                    }
                }

                return firstTimedLocation;
            }
            set
            {
                firstTimedLocation = value;
            }
        }

        /// <summary>
        /// The getter goes through FirstTimedLocation and so may scan the events. The setter writes
        /// the backing field directly, which restores a saved value without scanning.
        /// </summary>
        [DataMember]
        public double FirstTimedLocationLatitude
        {
            get
            {
                if (FirstTimedLocation == null)
                {
                    return Double.NaN;
                }
                else
                {
                    return FirstTimedLocation.Latitude;
                }
            }
            set
            {
                if (firstTimedLocation == null)
                {
                    firstTimedLocation = new Location("gps");
                }
                firstTimedLocation.Latitude = value;
            }
        }

        [DataMember]
        public double FirstTimedLocationLongitude
        {
            get
            {
                if (FirstTimedLocation == null)
                {
                    return Double.NaN;
                }
                else
                {
                    return FirstTimedLocation.Longitude;
                }
            }
            set
            {
                if (firstTimedLocation == null)
                {
                    firstTimedLocation = new Location("gps");
                }
                firstTimedLocation.Longitude = value;
            }
        }

        /// <summary>
        /// Lowest positive heart rate among the stroke events; readings of 0 are skipped as
        /// missing. The start value of 500 also works as a marker: if nothing lowered it there were
        /// no readings, and 0 is returned.
        /// </summary>
        public int MinHR
        {
            get
            {
                var min = 500;
                foreach (var ev in SegmentEvents)
                {
                    if (ev is StrokeEvent strokeEvent)
                    {
                        if (strokeEvent.HeartRate > 0 && strokeEvent.HeartRate < min)
                        {
                            min = strokeEvent.HeartRate;
                        }
                    }
                }
                if (min == 500)
                    return 0;
                else
                    return min;
            }
        }

        /// <summary>
        /// Scanned lazily from the stroke events while the cache is -1. With no stroke events it
        /// stays -1 and the scan runs on every read. HeartRateChanged and the AvgHR scan can also
        /// raise it.
        /// </summary>
        public int MaxHR
        {
            get
            {
                if (maxHR < 0)
                {
                    foreach (var ev in SegmentEvents)
                    {
                        if (ev is StrokeEvent strokeEvent)
                        {
                            if (strokeEvent.HeartRate > maxHR)
                            {
                                maxHR = strokeEvent.HeartRate;
                            }
                        }
                    }
                }

                return maxHR;
            }
            set
            {
                maxHR = value;
            }
        }

        /// <summary>
        /// Integer mean over all stroke events, zero readings included: 120, 121 and 0 give 241 / 3
        /// = 80. The same pass raises maxHR. The result is cached, so events added after the first
        /// read do not change it unless -1 is stored through the setter.
        /// </summary>
        public int AvgHR
        {
            get
            {
                if (avgHR < 0)
                {
                    var totalHR = 0;
                    var count = 0;

                    foreach (var ev in SegmentEvents)
                    {
                        if (ev is StrokeEvent strokeEvent)
                        {
                            if (strokeEvent.HeartRate > maxHR)
                            {
                                maxHR = strokeEvent.HeartRate;
                            }

                            totalHR += strokeEvent.HeartRate;
                            count++;
                        }
                    }

                    if (count > 0)
                    {
                        avgHR = totalHR / count;
                    }
                    else
                    {
                        avgHR = 0;
                    }
                }

                return avgHR;
            }
            set
            {
                avgHR = value;
            }
        }

        /// <summary>
        /// True when the average is 0, meaning there are no stroke events or every reading was 0.
        /// </summary>
        public bool NoHrData
        {
            get
            {
                return AvgHR == 0;
            }
        }

        /// <summary>
        /// Scans all events and keeps the last fix logged while the timer ran, tracking TimerStart
        /// and TimerStop as FirstTimedLocation does. A found value is cached and returned on later
        /// reads without a rescan. If none is found, the scan repeats on each read.
        /// </summary>
        public Location LastTimedLocation
        {
            get
            {
                if (lastTimedLocation == null)
                {
                    var timerRunning = false;
                    foreach (var trackEvent in SegmentEvents)
                    {
                        if (trackEvent is LocationEvent locationEvent)
                        {
                            if (timerRunning)
                            {
                                lastTimedLocation = new Location("gps")
                                {
                                    Latitude = locationEvent.Latitude,
                                    Longitude = locationEvent.Longitude,
                                    Time = locationEvent.TimestampDateTimeTicks
                                };
                            }
                        }
                        else if (trackEvent as ControlEvent != null)
                        {
                            var controlEvent = trackEvent as ControlEvent;
                            if ((controlEvent.Events & ControlEvents.TimerStart) != 0)
                            {
                                timerRunning = true;
                            }
                            else if ((controlEvent.Events & ControlEvents.TimerStop) != 0)
                            {
                                timerRunning = false;
                            }
                        }
                    }
                }

                return lastTimedLocation;
            }
        }

        /// <summary>
        /// Log of control, stroke and location events in the order they were added. Every export
        /// method replays it from the start, using TimerStart and TimerStop to decide which events
        /// count.
        /// </summary>
        [DataMember]
        public Collection<EventBase> SegmentEvents { get; set; }

        /// <summary>
        /// Set from outside to ask ProcessTimer to start the timer on its next call, which it does
        /// only when there is no GeoHelper.
        /// </summary>
        public bool StartRequested { get; set; }

        /// <summary>
        /// Meters per second over DistanceTime, the running time at the last counted move. Before
        /// any movement DistanceTime is zero, the quotient is NaN or infinite, and 0 is returned
        /// instead.
        /// </summary>
        public float AverageSpeed
        {
            get
            {
                var averageSpeed = (float)(Distance / DistanceTime.TotalSeconds);
                if (float.IsInfinity(averageSpeed) || float.IsNaN(averageSpeed))
                {
                    return 0.0f;
                }
                else
                {
                    return averageSpeed;
                }
            }
        }

        /// <summary>
        /// Until the 10-stroke queue is full this returns a countdown, such as "-3-" with seven
        /// strokes queued. After that it divides the current speed by strokes per second and rounds
        /// to the nearest 0.05 m. For 3.9 m/s at 28 spm that is 0.4667 strokes/s, then 8.357 m,
        /// then (int)(167.14 + 0.5) / 20 = 8.35.
        /// </summary>
        public string MetersPerStroke
        {
            get
            {
                if (longAvgStrokeQueue.Size < longAvgStrokeQueue.AverageOverStrokes)
                {
                    return string.Format(CultureInfo.CurrentCulture, "-{0}-", longAvgStrokeQueue.AverageOverStrokes - longAvgStrokeQueue.Size);
                }
                else if (Model.Instance.LocationMonitor == null)
                {
                    return "---";
                }
                else
                {
                    var speedMps = Model.Instance.LocationMonitor.Speed; // meters/second
                    var strokesPerSec = longAvgStrokeQueue.StrokeRate / 60.0; // strokes/sec
                    var metersPerStroke = speedMps / strokesPerSec; // meters/stroke
                    metersPerStroke = (int)(metersPerStroke * 20 + 0.5) / 20.0;
                    if (metersPerStroke < 0)
                    {
                        return "---";
                    }

                    return string.Format(CultureInfo.CurrentCulture, "{0:F2}", metersPerStroke);
                }
            }
        }

        public bool IsTimerRunning
        {
            get { return Timer.IsRunning; }
        }

        /// <summary>
        /// Paused means the timer is enabled but not running, for example after auto-pause or while
        /// waiting for the start area.
        /// </summary>
        public bool IsTimerPaused
        {
            get { return timerEnabled && !Timer.IsRunning; }
        }

        public bool TimerEnabled
        {
            get
            {
                return timerEnabled;
            }
            // Enabling starts the timer at once only when auto-pause is off and there is no
            // GeoHelper. Otherwise starting is left to ProcessTimer through StartRequested, or to
            // ProcessLocation's start area. Disabling stops a running timer through Stop, which
            // logs a TimerStop.
            set
            {
                timerEnabled = value;

                if (timerEnabled)
                {
                    if (!Model.Instance.Settings.AutoPauseEnabled && GeoHelper == null)
                    {
                        if (!Timer.IsRunning)
                        {
                            Start();
                        }
                    }
                }
                else
                {
                    if (Timer.IsRunning)
                    {
                        Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Start and finish areas. When set, ProcessLocation starts and ends the timer by position,
        /// and ProcessTimer neither auto-pauses nor acts on StartRequested.
        /// </summary>
        public GeoHelper GeoHelper { get; set; }

        /// <summary>
        /// now uses the same clock as Model.Instance.Now. The first call logs SegmentStart and
        /// tells live tracking an interval began. Every call logs a TimerStart, so each resume adds
        /// one and the exports split the running spans there.
        /// </summary>
        public void StartAt(int now)
        {
            if (!hasStarted)
            {
                this.SegmentEvents.Add(new ControlEvent(now, ControlEvents.SegmentStart));
                hasStarted = true;

                if (Model.Instance.LiveTrackingEnabled)
                {
                    Model.Instance.LiveTrackingClient.StartInterval(DurationType, Duration, IsRest);
                }
            }

            this.SegmentEvents.Add(new ControlEvent(now, ControlEvents.TimerStart));
            Timer.StartAt(now);
        }

        public void Start()
        {
            StartAt(Model.Instance.Now);
        }

        /// <summary>
        /// Logs a TimerStop at the current time and stops the timer at that same time. Clearing
        /// LastLocation means the first fix after this adds no distance measured from the stopping
        /// point.
        /// </summary>
        public void Stop()
        {
            var stopTime = Model.Instance.Now;
            LastLocation = null;
            SegmentEvents.Add(new ControlEvent(stopTime, ControlEvents.TimerStop));
            Timer.StopAt(stopTime);
        }

        /// <summary>
        /// Ends the segment only once; later calls return at once because of HasFinished. The sound
        /// choice reads Timer.IsRunning, so it must run before the timer is stopped below. A stop
        /// sound plays if a rest follows, otherwise the warning sound. Rest and Just Go segments,
        /// and a stopped timer, play neither.
        /// </summary>
        public void EndSegment()
        {
            if (HasFinished)
            {
                return;
            }

            var finishTime = Model.Instance.Now;

            if (!IsRest && DurationType != DurationType.JustGo && Timer.IsRunning && Model.Instance.Settings.SoundsEnabled)
            {
                if (Model.Instance.CurrentWorkout.Provider.IsNextSegmentRest)
                {
                    Model.Instance.PlayStopSound = true;
                }
                else
                {
                    Model.Instance.PlayWarningSound = true;
                }
            }

            if (Timer.IsRunning)
            {
                Timer.StopAt(finishTime);
            }

            HasFinished = true;
            // SegmentEnd is logged after the timer stops, at the same finishTime.
            SegmentEvents.Add(new ControlEvent(finishTime, ControlEvents.SegmentEnd));

            if (Model.Instance.LiveTrackingEnabled)
            {
                Model.Instance.LiveTrackingClient.IntervalEnd();
            }

            if (Model.Instance.SpeechManager != null)
            {
                Model.Instance.SpeechManager.Reset();
            }
        }

        /// <summary>
        /// Hands over from the previous segment so this one begins where that one ended, copying
        /// its last fix and stroke rate. lastEndTime is read before the start/stop below, so this
        /// segment starts at the previous timer's recorded end.
        /// </summary>
        public void TransferStateFromSegment(Segment lastSegment)
        {
            if (lastSegment == null)
            {
                return;
            }

            var lastEndTime = lastSegment.Timer.EndTime;

            LastLocation = lastSegment.LastLocation;
            StrokeRate = lastSegment.StrokeRate;

            if (lastSegment.Timer.ElapsedTime.TotalSeconds == 0)
            {
                lastSegment.Start();    // this sets the segment timer start time so we don't end up with -1 seconds elapsed for this segment
                lastSegment.Stop();
            }

            // Segments other than Just Go, and a Just Go that follows a rest, start running at
            // once at lastEndTime. hasStarted is set first, so StartAt skips its own SegmentStart
            // event and the live-tracking start. The field is assigned instead of TimerEnabled,
            // which bypasses the setter's start/stop logic.
            if (DurationType != DurationType.JustGo || (DurationType == DurationType.JustGo && lastSegment.IsRest))  // don't copy data to the last segment if it's just go
            {
                SegmentEvents.Add(new ControlEvent(lastEndTime, ControlEvents.SegmentStart));
                hasStarted = true;

                // automatically start for action plans and simple segments
                StartAt(lastEndTime);
                timerEnabled = true;
            }
        }

        /// <summary>
        /// Called periodically. It handles inactivity, a requested start, rest countdown cues and
        /// the end of Time segments, then feeds live tracking and spoken announcements. Returns
        /// true when it ended the segment.
        /// </summary>
        public bool ProcessTimer(int lastStrokeTime)
        {
            var endSegment = false;
            var lastTime = lastStrokeTime;

            // Inactivity is measured from the later of the last stroke and the last timer start or
            // stop, so a fresh start is not paused at once because of strokes that came long
            // before it.
            if (Timer.TimeOfLastStateChange > lastTime)
            {
                lastTime = Timer.TimeOfLastStateChange;
            }

            // More than 10000 without a stroke or timer change (for example, last stroke at 50000
            // and callback at 60500) zeroes the shown rate. For non-rest segments with auto-pause
            // on and no GeoHelper it also pauses the timer. Timer.Stop is called directly, so
            // unlike Stop() no TimerStop event is logged and LastLocation is kept.
            if ((Model.Instance.StrokeMonitor.LastTimerCallback - lastTime) > 10000)
            {
                if (StrokeRate > 0.0f)
                {
                    StrokeRate = 0.0f;
                }

                if (!IsRest && Timer.IsRunning && Model.Instance.Settings.AutoPauseEnabled && GeoHelper == null)
                {
                    Timer.Stop();
                }
            }

            if (StartRequested && GeoHelper == null)
            {
                StartRequested = false;

                if (!Timer.IsRunning)
                {
                    Start();
                }
            }

            if (Timer.IsRunning)
            {
                // Any running segment past 10 minutes of elapsed time sets TrialUseExpired on the
                // model.
                if (Timer.ElapsedTime.TotalMinutes > 10.0d)
                {
                    Model.Instance.TrialUseExpired = true;
                }

                // Rests of 30 s or more get one warning once fewer than 17 whole seconds remain.
                // With a 60 s rest, 60 - 44 = 16, so it fires at 44 s.
                if (IsRest && Duration >= 30)
                {
                    if (!warningPlayed)
                    {
                        if (Duration - (int)Timer.ElapsedTime.TotalSeconds < 17)
                        {
                            if (Model.Instance.Settings.SoundsEnabled)
                            {
                                Model.Instance.PlayWarningSound = true;
                            }
                            warningPlayed = true;
                        }
                    }
                }

                // Countdown cues at 3.5, 2.5 and 1.5 s left. The else-if chain plays at most one
                // cue per tick, and each flag stops its cue from repeating, so with sparse ticks a
                // cue can come a tick after its threshold.
                if (IsRest && Model.Instance.Settings.SpeechEnabled && Model.Instance.Settings.SpeechCountdownEnabled)
                {
                    var secondsLeft = Duration - Timer.ElapsedTime.TotalSeconds;

                    if (secondsLeft < 3.5 && !readyPlayed)
                    {
                        readyPlayed = true;
                        Model.Instance.SpeechManager.SayReady();
                    }
                    else if (secondsLeft < 2.5 && !attentionPlayed)
                    {
                        attentionPlayed = true;
                        Model.Instance.SpeechManager.SayAttention();
                    }
                    else if (secondsLeft < 1.5 && !goPlayed)
                    {
                        goPlayed = true;
                        Model.Instance.SpeechManager.SayGo();
                    }
                }

                // Time segments end once the elapsed seconds reach Duration. EndSegment is
                // deferred to the end of the method so live tracking and announcements still run
                // for this tick.
                if (DurationType == DurationType.Time)
                {
                    if (Timer.ElapsedTime.TotalSeconds >= Duration)
                    {
                        endSegment = true;
                    }
                }
            }

            if (Model.Instance.LiveTrackingEnabled)
            {
                Model.Instance.LiveTrackingClient.IntervalData();
            }

            Model.Instance.SpeechManager.SpeakAnnouncement(Timer.ElapsedTime.TotalSeconds);

            if (endSegment)
            {
                EndSegment();
            }

            return endSegment;
        }

        /// <summary>
        /// Returns true only when the timer runs and hr sets a new maximum. Reading MaxHR here may
        /// first scan the events to fill the cache.
        /// </summary>
        public bool HeartRateChanged(int hr)
        {
            if (Timer.IsRunning && hr > MaxHR)
            {
                MaxHR = hr;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Called for each detected stroke with the shared stroke queue, and returns true when it
        /// ended a Strokes segment. While the timer runs it logs a StrokeEvent, storing the
        /// readings as bytes. When LastStrokeFromVaaka is true the event also stores the queue's
        /// rate and the doubling setting; otherwise both are null.
        /// </summary>
        public bool ProcessStroke(StrokeQueue strokeQueue)
        {
            var endSegment = false;
            var lastTime = strokeQueue.LastStrokeTime;

            if (Timer.IsRunning)
            {
                if (strokeQueue.LastStrokeFromVaaka)
                {
                    this.SegmentEvents.Add(new StrokeEvent(lastTime,
                        (byte)Model.Instance.StrokeMonitor.HorizontalQuality,
                        (byte)Model.Instance.StrokeMonitor.VerticalQuality,
                        (byte)Model.Instance.HeartRate,
                        (byte)strokeQueue.StrokeRate,
                        Model.Instance.Settings.ShouldStrokeCountBeDoubled
                        ));
                }
                else
                {
                    this.SegmentEvents.Add(new StrokeEvent(lastTime,
                        (byte)Model.Instance.StrokeMonitor.HorizontalQuality,
                        (byte)Model.Instance.StrokeMonitor.VerticalQuality,
                        (byte)Model.Instance.HeartRate,
                        null,
                        null
                        ));
                }
            }

            // The 10-stroke average is fed on every stroke, paused or not, so MetersPerStroke is
            // current even before the timer starts.
            if (strokeQueue.LastStrokeFromVaaka)
            {
                longAvgStrokeQueue.EnqueueVaakaStroke(lastTime, strokeQueue.LastStrokeRateFromVaaka);
            }
            else
            {
                longAvgStrokeQueue.EnqueueStroke(lastTime);
            }

            StrokeRate = strokeQueue.StrokeRate;

            // Strokes count only while running, and with the doubling setting a
            // LastStrokeFromVaaka stroke counts twice. The >= test covers that jump: with Duration
            // 100, a count going from 99 to 101 still ends the segment.
            if (Timer.IsRunning)
            {
                StrokeCount++;

                if (strokeQueue.LastStrokeFromVaaka && Model.Instance.Settings.ShouldStrokeCountBeDoubled)
                {
                    StrokeCount++;
                }

                if (DurationType == DurationType.Strokes && StrokeCount >= Duration)
                {
                    EndSegment();
                    endSegment = true;
                }
            }

            return endSegment;
        }

        /// <summary>
        /// Called for each new fix with the location monitor. It may start or finish the timer by
        /// GeoHelper areas, adds movement to the practice and segment distances, logs the fix while
        /// running, and ends a Distance segment at its target. Returns true when it ended the
        /// segment; a null monitor or fix returns false with nothing changed.
        /// </summary>
        public bool ProcessLocation(LocationMonitor locationMonitor)
        {
            if (locationMonitor == null)
            {
                return false;
            }

            var endSegment = false;
            var currentLocation = locationMonitor.LastLocation;

            if (currentLocation == null)
            {
                return false;
            }

            // Starting and finishing each need two consecutive fixes inside the area, the current
            // one and LastLocation. Finishing is also ignored during the first 20 s of running
            // time.
            if (GeoHelper != null && timerEnabled)
            {
                if (!Timer.IsRunning)
                {
                    if (GeoHelper.IsInStart(currentLocation) && GeoHelper.IsInStart(LastLocation))
                    {
                        Start();
                    }
                }
                else
                {
                    if (GeoHelper.IsInFinish(currentLocation) && GeoHelper.IsInFinish(LastLocation))
                    {
                        if (Timer.ElapsedTime > TimeSpan.FromSeconds(20))
                        {
                            endSegment = true;
                        }
                    }
                }
            }

            // Update practice total distance
            float distanceTraveled = 0;

            if (LastLocation != null)
            {
                distanceTraveled = this.LastLocation.DistanceTo(currentLocation);
            }

            // Moves at or below 1 / SampleRate meters count as no movement, for example 0.2 m at a
            // sample rate of 5. The practice total adds only moves below 10 m, running or not. The
            // segment adds larger moves too, scaled by GpsDistanceAdjustment.
            var minimumMovement = 1.0f / locationMonitor.SampleRate;

            if (distanceTraveled > minimumMovement && distanceTraveled < 10)
            {
                Model.Instance.PracticeTotalDistance += distanceTraveled;
            }

            // Update segment
            if (Timer.IsRunning)
            {
                // Every fix is logged while running, even fixes too close to add distance.
                // DistanceTime marks the running time of the last counted move, for AverageSpeed.
                SegmentEvents.Add(new LocationEvent(currentLocation));
                if (distanceTraveled > minimumMovement)   // this gets rid of a lot of wandering on the screen when standing still
                {
                    Distance += (distanceTraveled * LocationMonitor.GpsDistanceAdjustment);
                    DistanceTime = Timer.ElapsedTime;

                    if (DurationType == DurationType.Distance)
                    {
                        // Distance is truncated before the comparison, so 999.9 m against a 1000 m
                        // target does not end the segment.
                        if ((int)Distance >= UIHelpers.DurationToMeters(Duration))
                        {
                            endSegment = true;
                        }
                    }
                }
            }

            if (Model.Instance.LiveTrackingEnabled)
            {
                Model.Instance.LiveTrackingClient.IntervalData();
            }

            if (endSegment)
            {
                EndSegment();
            }

            // LastLocation is updated only after the checks above, which compare against the
            // previous fix. The valid locations are copies, so disposing them in Dispose leaves
            // the monitor's object alone.
            LastLocation = currentLocation;

            if (FirstValidLocation == null)
            {
                FirstValidLocation = new Location(LastLocation);
            }

            LastValidLocation = new Location(LastLocation);

            return endSegment;
        }
        /// <summary>
        /// Releases the Location objects this segment holds. No finalizer is declared in this
        /// class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Disposes and clears the four cached or copied Location objects; LastLocation and the
        /// event list are left alone. A later read of FirstTimedLocation scans the events again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (firstTimedLocation != null)
                {
                    firstTimedLocation.Dispose();
                    firstTimedLocation = null;
                }
                if (lastTimedLocation != null)
                {
                    lastTimedLocation.Dispose();
                    lastTimedLocation = null;
                }
                if (FirstValidLocation != null)
                {
                    FirstValidLocation.Dispose();
                    FirstValidLocation = null;
                }
                if (LastValidLocation != null)
                {
                    LastValidLocation.Dispose();
                    LastValidLocation = null;
                }
            }
        }

        /// <summary>
        /// Rebuilds chart series by replaying SegmentEvents. Each emitted row adds one value to all
        /// seven lists, so the lists stay the same length. Rows come from location events while the
        /// timer runs. Stroke events add rows only when the segment has no valid first location,
        /// and those rows have zero speed and distance.
        /// </summary>
        public void ExportDataValues(out List<System.DateTime> timeValues, out List<double> speedValues, out List<double> srValues, out List<int> hrValues, out List<int> checkValues, out List<int> bounceValues, out List<int> distanceValues)
        {
            timeValues = new List<System.DateTime>();
            speedValues = new List<double>();
            srValues = new List<double>();
            hrValues = new List<int>();
            checkValues = new List<int>();
            bounceValues = new List<int>();
            distanceValues = new List<int>();

            var strokeQueue = new StrokeQueue();
            var locationQueue = new LocationQueue();

            // Smoothing windows come from the chart settings and are separate from the live
            // display queues.
            strokeQueue.AverageOverStrokes = Model.Instance.Settings.ChartStrokeRateSmoothing;
            locationQueue.SmoothingWindow = Model.Instance.Settings.ChartSpeedSmoothing;

            Location lastLocation = null;
            var distance = 0.0f;
            var timerRunning = false;

            var heartRate = 0;
            var check = 0;
            var bounce = 0;
            var time = TimeSpan.FromSeconds(0);

            DateTimeOffset? lastEventTime = null;
            DateTimeOffset? segmentStartTime = null;

            // time adds only the gaps that end while the timer runs. The gap up to a TimerStart is
            // skipped because timerRunning is still false when that event is processed, and the
            // gap up to a TimerStop is counted.
            foreach (var trackEvent in SegmentEvents)
            {
                if (timerRunning)
                {
                    if (lastEventTime != null)
                    {
                        time += trackEvent.Timestamp - (DateTimeOffset)lastEventTime;
                    }
                }

                lastEventTime = trackEvent.Timestamp;

                if (trackEvent is StrokeEvent strokeEvent)
                {
                    heartRate = strokeEvent.HeartRate;
                    check = strokeEvent.Check;
                    bounce = strokeEvent.Bounce;

                    // Heart rate is floored at 50 for the chart, so missing readings (0) plot as
                    // 50.
                    if (heartRate < 50)
                    {
                        heartRate = 50;
                    }

                    // The stroke queue is timed by running time in milliseconds, so pauses add no
                    // time between strokes.
                    strokeQueue.EnqueueStroke((int)time.TotalMilliseconds, strokeEvent);

                    if (FirstValidLocation == null || Double.IsNaN(FirstValidLocation.Latitude) || Double.IsNaN(FirstValidLocation.Longitude))
                    {
                        // no location events processed yet, so don't show any results
                        if (timerRunning)
                        {
                            if (segmentStartTime == null)
                            {
                                segmentStartTime = trackEvent.Timestamp;
                            }

                            // X values are DateTime objects holding the ticks since the first
                            // emitted row, so the first row is at tick 0. Unlike time, this
                            // wall-clock offset includes pauses.
                            timeValues.Add(new System.DateTime(trackEvent.Timestamp.Ticks - ((DateTimeOffset)segmentStartTime).Ticks));
                            speedValues.Add(0);
                            srValues.Add(strokeQueue.StrokeRate);
                            hrValues.Add(heartRate);
                            checkValues.Add(check);
                            bounceValues.Add(bounce);
                            distanceValues.Add(0);
                        }
                    }
                }
                else if (trackEvent is LocationEvent locationEvent)
                {
                    var location = new Location("gps")
                    {
                        Time = locationEvent.Timestamp.Ticks,
                        Latitude = locationEvent.Latitude,
                        Longitude = locationEvent.Longitude
                    };

                    if (lastLocation != null)
                    {
                        if (timerRunning)
                        {
                            distance += location.DistanceTo(lastLocation) * LocationMonitor.GpsDistanceAdjustment;
                        }
                    }

                    locationQueue.EnqueueLocation(location);

                    var speed = (float)locationQueue.Speed;

                    // Speeds below 0.1 m/s plot as zero; conversion to display units happens
                    // afterwards.
                    if (speed < 0.1)
                    {
                        speed = 0.0f;
                    }

                    if (timerRunning)
                    {
                        if (segmentStartTime == null)
                        {
                            segmentStartTime = trackEvent.Timestamp;
                        }

                        var sr = strokeQueue.StrokeRate;

                        timeValues.Add(new System.DateTime(trackEvent.Timestamp.Ticks - ((DateTimeOffset)segmentStartTime).Ticks));
                        speedValues.Add(UIHelpers.MpsToSpeedUnits(speed));
                        srValues.Add(sr);
                        hrValues.Add(heartRate);
                        checkValues.Add(check);
                        bounceValues.Add(bounce);
                        distanceValues.Add((int)Math.Round(distance));
                    }

                    lastLocation = location;
                }
                else if (trackEvent is ControlEvent)
                {
                    var controlEvent = trackEvent as ControlEvent;
                    if ((controlEvent.Events & ControlEvents.TimerStart) != 0)
                    {
                        timerRunning = true;
                    }
                    else if ((controlEvent.Events & ControlEvents.TimerStop) != 0)
                    {
                        timerRunning = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a semicolon-separated table with a header and one row per location event logged
        /// while the timer ran, formatting numbers with the current culture. Distance and stroke
        /// totals grow only while running, and time is running time as in ExportDataValues. Speed,
        /// rate and meters per stroke come from rolling queues rebuilt during the replay.
        /// </summary>
        public string ExportCsv(DateTimeOffset practiceStart)
        {
            var buffer = new System.Text.StringBuilder();

            var strokeQueue = new StrokeQueue();
            var longStrokeQueue = new StrokeQueue();
            var locationQueue = new LocationQueue();

            longStrokeQueue.AverageOverStrokes = 10;

            // Header labels carry the unit names from Settings; the 15 columns match the 15 values
            // of each row below.
            buffer.AppendFormat(CultureInfo.CurrentCulture, "Time;Distance ({0});Speed ({1});Pace ({2});Avg Speed ({3});Avg Pace ({4});Strokes;Stroke Rate (SPM);Lat;Lon;Check;Bounce;HR ({5});Practice Elapsed Time (s);m/str", Settings.DistanceUnits, Settings.SpeedUnits, Settings.PaceUnits, Settings.SpeedUnits, Settings.PaceUnits, Settings.HeartRateUnits);
            buffer.AppendLine();

            Location lastLocation = null;
            double totalDistance = 0;
            int totalStrokes = 0;
            bool timerRunning = false;

            var heartRate = 0;
            var check = 0;
            var bounce = 0;
            var time = TimeSpan.FromSeconds(0);
            DateTimeOffset? lastEventTime = null;
            DateTimeOffset? segmentStartTime = null;
            float lastMetersPerStroke = 0;

            foreach (var trackEvent in SegmentEvents)
            {
                if (timerRunning)
                {
                    if (lastEventTime != null)
                    {
                        time += trackEvent.Timestamp - (DateTimeOffset)lastEventTime;
                    }
                }

                lastEventTime = trackEvent.Timestamp;

                if (trackEvent is StrokeEvent strokeEvent)
                {
                    // Both stroke queues are timed in wall-clock milliseconds from the first
                    // stroke, pauses included.
                    if (segmentStartTime == null)
                    {
                        segmentStartTime = strokeEvent.Timestamp;
                    }

                    heartRate = strokeEvent.HeartRate;
                    check = strokeEvent.Check;
                    bounce = strokeEvent.Bounce;

                    if (timerRunning)
                    {
                        // A stroke with IsDoubleStroke true counts 2; null or false counts 1.
                        totalStrokes += strokeEvent.IsDoubleStroke.GetValueOrDefault() ? 2 : 1;
                    }

                    strokeQueue.EnqueueStroke((int)Math.Round((strokeEvent.Timestamp - (DateTimeOffset)segmentStartTime).TotalMilliseconds), strokeEvent);
                    longStrokeQueue.EnqueueStroke((int)Math.Round((strokeEvent.Timestamp - (DateTimeOffset)segmentStartTime).TotalMilliseconds), strokeEvent);

                    // Meters per stroke stays 0 until ten running strokes are counted, and after
                    // that it also needs a previous fix. It is recomputed only on strokes, so each
                    // row shows the value from the latest stroke before it, rounded to 0.05 m as
                    // in MetersPerStroke.
                    if (totalStrokes < longStrokeQueue.AverageOverStrokes)
                    {
                        lastMetersPerStroke = 0.0f;
                    }
                    else if (lastLocation != null)
                    {
                        var strokesPerSec = longStrokeQueue.StrokeRate / 60.0f;
                        lastMetersPerStroke = (float)(locationQueue.Speed / strokesPerSec);
                        lastMetersPerStroke = (int)(lastMetersPerStroke * 20 + 0.5f) / 20f;
                    }
                }
                else if (trackEvent is LocationEvent locationEvent)
                {
                    var location = new Location("gps")
                    {
                        Time = locationEvent.Timestamp.Ticks,
                        Latitude = locationEvent.Latitude,
                        Longitude = locationEvent.Longitude
                    };

                    if (lastLocation != null)
                    {
                        if (timerRunning)
                        {
                            totalDistance += (location.DistanceTo(lastLocation) * LocationMonitor.GpsDistanceAdjustment);
                        }
                    }

                    locationQueue.EnqueueLocation(location);

                    // Average speed is running distance over running time; the practice elapsed
                    // column instead measures wall time from practiceStart.
                    var avgSpeed = totalDistance / time.TotalSeconds;

                    if (timerRunning)
                    {
                        buffer.AppendFormat(CultureInfo.CurrentCulture, "{0};{1};{2};{3};{4};{5};{6};{7:F1};{8};{9};{10};{11};{12};{13};{14:F2}",
                            ElapsedTimeToString.Convert(time),
                            DistanceToString.Convert((float)totalDistance),
                            UIHelpers.SpeedStringFromSpeed(locationQueue.Speed),
                            UIHelpers.PaceStringFromSpeed(locationQueue.Speed, true, false, false),
                            UIHelpers.SpeedStringFromSpeed(avgSpeed),
                            UIHelpers.PaceStringFromSpeed(avgSpeed, true, false, false),
                            totalStrokes,
                            strokeQueue.StrokeRate,
                            location.Latitude,
                            location.Longitude,
                            check,
                            bounce,
                            heartRate,
                            (locationEvent.Timestamp - practiceStart).TotalSeconds,
                            lastMetersPerStroke);
                        buffer.AppendLine();
                    }

                    lastLocation = location;
                }
                else if (trackEvent is ControlEvent)
                {
                    var controlEvent = trackEvent as ControlEvent;
                    if ((controlEvent.Events & ControlEvents.TimerStart) != 0)
                    {
                        timerRunning = true;
                    }
                    else if ((controlEvent.Events & ControlEvents.TimerStop) != 0)
                    {
                        timerRunning = false;
                    }
                }
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Builds one JSON object per stroke logged while the timer ran, after a leading all-zero
        /// point. Each object holds running time, the running distance at the latest fix before the
        /// stroke, pace from the rolling speed, rounded stroke rate, and heart rate when nonzero.
        /// </summary>
        public List<JObject> GetConcept2StrokeData()
        {
            var data = new List<JObject>();

            var strokeQueue = new StrokeQueue();
            var locationQueue = new LocationQueue();

            Location lastLocation = null;
            double distance = 0;
            bool timerRunning = false;

            TimeSpan time = TimeSpan.FromSeconds(0);
            DateTimeOffset? lastEventTime = null;
            DateTimeOffset? segmentStartTime = null;

            dynamic first = new JObject();
            first.t = 0;
            first.d = 0;
            first.p = 0;
            first.spm = 0;

            data.Add(first);

            foreach (var trackEvent in SegmentEvents)
            {
                if (timerRunning)
                {
                    if (lastEventTime != null)
                    {
                        time += trackEvent.Timestamp - (DateTimeOffset)lastEventTime;
                    }
                }

                lastEventTime = trackEvent.Timestamp;

                if (trackEvent is StrokeEvent)
                {
                    var strokeEvent = trackEvent as StrokeEvent;

                    if (segmentStartTime == null)
                    {
                        segmentStartTime = strokeEvent.Timestamp;
                    }

                    var hr = strokeEvent.HeartRate;
                    strokeQueue.EnqueueStroke((int)Math.Round((strokeEvent.Timestamp - (DateTimeOffset)segmentStartTime).TotalMilliseconds), strokeEvent);

                    if (timerRunning)
                    {
                        dynamic point = new JObject();
                        point.t = (int)Math.Round(time.TotalSeconds * 10);
                        point.d = (int)Math.Round(distance * 10);
                        // Pace is tenths of a second per 500 m. For example, 4 m/s gives 125 s,
                        // written as 1250. t and d are likewise in tenths of a second and tenths
                        // of a meter. With no speed yet the pace is 0.
                        point.p = locationQueue.Speed > 0 ? (int)Math.Round(10.0 * (500.0 / locationQueue.Speed)) : 0;  // sec / 500m paddling pace * 10
                        point.spm = (int)Math.Round(strokeQueue.StrokeRate);

                        if (hr != 0)
                        {
                            point.hr = hr;
                        }

                        data.Add(point);
                    }
                }
                else if (trackEvent is LocationEvent)
                {
                    LocationEvent locationEvent = trackEvent as LocationEvent;

                    var location = new Location("gps")
                    {
                        Time = locationEvent.Timestamp.Ticks,
                        Latitude = locationEvent.Latitude,
                        Longitude = locationEvent.Longitude
                    };

                    if (lastLocation != null)
                    {
                        if (timerRunning)
                        {
                            distance += location.DistanceTo(lastLocation) * LocationMonitor.GpsDistanceAdjustment;
                        }
                    }

                    locationQueue.EnqueueLocation(location);

                    lastLocation = location;
                }
                else if (trackEvent is ControlEvent)
                {
                    var controlEvent = trackEvent as ControlEvent;
                    if ((controlEvent.Events & ControlEvents.TimerStart) != 0)
                    {
                        timerRunning = true;
                    }
                    else if ((controlEvent.Events & ControlEvents.TimerStop) != 0)
                    {
                        timerRunning = false;
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Writes each running span as its own LineString of longitude,latitude pairs, the order
        /// KML coordinates use, with the invariant culture so decimals use a dot. A TimerStart
        /// while a string is open closes that string first, and a string still open after the loop
        /// is closed there.
        /// </summary>
        public void ExportKmlPoints(StringBuilder kml, out double firstTimedLat, out double firstTimedLong)
        {
            firstTimedLat = firstTimedLong = 0;
            bool timerRunning = false;

            foreach (var trackEvent in SegmentEvents)
            {
                if (trackEvent is LocationEvent locationEvent)
                {
                    if (timerRunning)
                    {
                        kml.AppendFormat(CultureInfo.InvariantCulture, "{0},{1}", locationEvent.Longitude, locationEvent.Latitude);
                        kml.AppendLine();
                        // The out values keep the first point written, or 0 if there was none.
                        if (firstTimedLat == 0 && firstTimedLong == 0)
                        {
                            firstTimedLat = locationEvent.Latitude;
                            firstTimedLong = locationEvent.Longitude;
                        }
                    }
                }
                else if (trackEvent is ControlEvent controlEvent)
                {
                    if ((controlEvent.Events & ControlEvents.TimerStart) != 0)
                    {
                        if (timerRunning)
                        {
                            kml.AppendLine("</coordinates></LineString>");
                        }
                        kml.AppendLine("<LineString><coordinates>");
                        timerRunning = true;
                    }
                    else if ((controlEvent.Events & ControlEvents.TimerStop) != 0)
                    {
                        if (timerRunning)
                        {
                            kml.AppendLine("</coordinates></LineString>");
                            timerRunning = false;
                        }
                    }
                }
            }

            if (timerRunning)
            {
                kml.AppendLine("</coordinates></LineString>");
            }
        }

        /// <summary>
        /// Writes one TCX trackpoint per whole second, starting at the first TimerStart (rounded).
        /// Events only update the pending fields. Each GenerateTrackpoints call writes every second
        /// up to that event's time using the values stored so far, so seconds without a new event
        /// repeat the last reading.
        /// </summary>
        public void ExportTcxTrackpoints(StringBuilder tcx, bool isForStrava)
        {
            var locationQueue = new LocationQueue();
            var strokeQueue = new StrokeQueue { AverageOverStrokes = 2 };
            var longStrokeQueue = new StrokeQueue { AverageOverStrokes = 10 };
            DateTimeOffset? firstStrokeTime = null;
            var timerRunning = false;
            var strokeCount = 0;
            var firstTrackpointGenerated = false;
            var lastLocationTime = DateTimeOffset.MinValue;        // of location event
            var lastEventTime = DateTimeOffset.MinValue;
            var timerElapsedTime = TimeSpan.Zero;
            Location lastLocation = null;
            double distance = 0.0;
            double timerDist = 0.0;
            // Only these four are reset per export. The other pending fields keep their earlier
            // values until overwritten, and segmentStartTime is set at the first TimerStart.
            pendingSpeed = 0;
            pendingDist = 0;
            pendingMetersPerStroke = 0;
            nextTrackpointTime = 0;

            foreach (var trackEvent in SegmentEvents)
            {
                // Sums running time between consecutive events of any kind. The average speed
                // below divides by this.
                if (timerRunning && lastEventTime != DateTimeOffset.MinValue)
                {
                    timerElapsedTime += trackEvent.Timestamp - lastEventTime;
                }

                lastEventTime = trackEvent.Timestamp;

                if (trackEvent is StrokeEvent strokeEvent)
                {
                    if (firstStrokeTime == null)
                    {
                        firstStrokeTime = strokeEvent.Timestamp;
                    }

                    var currentTime = (int)Math.Round((strokeEvent.Timestamp - (DateTimeOffset)firstStrokeTime).TotalMilliseconds);
                    strokeQueue.EnqueueStroke(currentTime, strokeEvent);
                    longStrokeQueue.EnqueueStroke(currentTime, strokeEvent);

                    // Stroke values are taken only when no valid location exists at all (a reloaded
                    // segment without fixes holds a NaN one), or once a location event has been
                    // seen. Strokes between the timer start and the first fix are skipped otherwise.
                    if (FirstValidLocation == null || Double.IsNaN(FirstValidLocation.Latitude) || lastLocationTime != DateTimeOffset.MinValue)
                    {
                        if (timerRunning)
                        {
                            strokeCount += strokeEvent.IsDoubleStroke == true ? 2 : 1;
                        }

                        pendingHr = strokeEvent.HeartRate;
                        pendingSr = (int)Math.Round((double)strokeQueue.StrokeRate);
                        pendingCheck = strokeEvent.Check;
                        pendingBounce = strokeEvent.Bounce;

                        // Meters per stroke divides the speed from the latest fix by the 10-stroke
                        // rate and rounds to 0.05 m. It stays 0 until ten running strokes are
                        // counted.
                        var strokesPerSec = (double)longStrokeQueue.StrokeRate / 60;
                        var metersPerStroke = pendingSpeed / strokesPerSec;
                        metersPerStroke = Math.Round(metersPerStroke * 20) / 20.0f;
                        pendingMetersPerStroke = (strokeCount < longStrokeQueue.AverageOverStrokes) ? 0.0f : metersPerStroke;
                    }
                }
                else if (trackEvent is LocationEvent locationEvent)
                {
                    lastLocationTime = locationEvent.Timestamp;

                    pendingLat = locationEvent.Latitude;
                    pendingLon = locationEvent.Longitude;

                    // Trackpoints up to this fix's second already get its position, but distance
                    // and speed still come from the previous fix, because pendingDist and
                    // pendingSpeed are updated after the call.
                    GenerateTrackpoints(tcx, locationEvent.Timestamp, isForStrava);

                    var location = new Location("gps")
                    {
                        Time = locationEvent.Timestamp.Ticks,
                        Latitude = locationEvent.Latitude,
                        Longitude = locationEvent.Longitude
                    };

                    if(lastLocation != null)
                    {
                        // distance sums every fix and becomes DistanceMeters; timerDist counts
                        // only running moves and feeds the average speed.
                        var distanceDiff = (location.DistanceTo(lastLocation) * LocationMonitor.GpsDistanceAdjustment);
                        distance += distanceDiff;
                        if (timerRunning)
                        {
                            timerDist += distanceDiff;
                        }
                    }

                    locationQueue.EnqueueLocation(location);

                    pendingDist = distance;

                    pendingSpeed = locationQueue.Speed;  // m/s

                    pendingAvgSpeed = timerElapsedTime.Ticks > 0 ? (timerDist / timerElapsedTime.TotalSeconds) : 0;  // m/s

                    lastLocation = location;
                }
                else if (trackEvent is ControlEvent controlEvent)
                {
                    if (controlEvent.Events.HasFlag(ControlEvents.TimerStart))
                    {
                        timerRunning = true;

                        if (!firstTrackpointGenerated)
                        {
                            // Only the first TimerStart anchors the trackpoint clock. This assigns
                            // the segmentStartTime field that GenerateTrackpoints reads, not the
                            // local firstStrokeTime used to time strokes. Later resumes leave the
                            // clock alone, so paused seconds still get trackpoints.
                            firstTrackpointGenerated = true;
                            // this gives us a fresh set of data starting @ 0 sec
                            segmentStartTime = RoundToNearestSecond(controlEvent.Timestamp);

                            // The first trackpoints take the first timed fix's position and the
                            // segment's average rate and heart rate, because the replay has not
                            // reached the running part yet.
                            if (FirstTimedLocation != null && !Double.IsNaN(FirstTimedLocation.Latitude))
                            {
                                pendingLat = FirstTimedLocation.Latitude;
                                pendingLon = FirstTimedLocation.Longitude;
                            }

                            pendingSr = (int)Math.Round(AvgStrokeRate);
                            pendingHr = AvgHR;

                            GenerateTrackpoints(tcx, controlEvent.Timestamp, isForStrava);
                        }
                    }
                    else if (controlEvent.Events.HasFlag(ControlEvents.TimerStop))
                    {
                        timerRunning = false;
                    }
                }
            }

            // Writes any seconds still missing up to the start plus the rounded running time;
            // 125.4 s elapsed gives start + 125 s.
            GenerateTrackpoints(tcx, this.segmentStartTime + TimeSpan.FromSeconds((int)Math.Round(Timer.ElapsedTime.TotalSeconds)), isForStrava);

        }

        /// <summary>
        /// Rounds half up: adding 0.5 s and then dropping the millisecond part turns 12.499 s into
        /// 12 s and 12.5 s into 13 s.
        /// </summary>
        static DateTimeOffset RoundToNearestSecond(DateTimeOffset dt)
        {
            dt = dt.AddSeconds(0.5);
            return dt - TimeSpan.FromMilliseconds(dt.Millisecond);
        }

        /// <summary>
        /// Writes every pending second whose offset from segmentStartTime is at or before atTime,
        /// rounded. With nextTrackpointTime at 3 and atTime at start + 5.4 s, it writes seconds 3,
        /// 4 and 5 and leaves 6 for a later call.
        /// </summary>
        void GenerateTrackpoints(StringBuilder tcx, DateTimeOffset atTime, bool isForStrava)
        {
            var endTime = RoundToNearestSecond(atTime);

            while (endTime >= segmentStartTime + TimeSpan.FromSeconds(nextTrackpointTime))
            {
                GenerateTrackpoint(tcx, isForStrava);
            }
        }

        void GenerateTrackpoint(StringBuilder tcx, bool isForStrava)
        {
            var culture = CultureInfo.InvariantCulture;
            tcx.AppendLine("          <Trackpoint>");
            tcx.AppendFormat(culture, "            <Time>{0}</Time>", Practice.FormatXmlTime((segmentStartTime + TimeSpan.FromSeconds(nextTrackpointTime)).DateTime, false, true));
            tcx.AppendLine();
            nextTrackpointTime++;

            // Position and DistanceMeters are written only when both coordinates are nonzero, so
            // trackpoints before any fix carry only time and the other values.
            if (pendingLat != 0 && pendingLon != 0)
            {
                tcx.AppendLine("            <Position>");
                tcx.AppendFormat(culture, "              <LatitudeDegrees>{0}</LatitudeDegrees>", pendingLat);
                tcx.AppendLine();
                tcx.AppendFormat(culture, "              <LongitudeDegrees>{0}</LongitudeDegrees>", pendingLon);
                tcx.AppendLine();
                tcx.AppendLine("            </Position>");
                tcx.AppendFormat(culture, "            <DistanceMeters>{0}</DistanceMeters>", pendingDist);
                tcx.AppendLine();
            }

            // A heart rate of 0 means no reading and is left out.
            if (pendingHr != 0)
            {
                tcx.AppendLine("            <HeartRateBpm xsi:type=\"HeartRateInBeatsPerMinute_t\">");
                tcx.AppendFormat("                <Value>{0}</Value>", pendingHr);
                tcx.AppendLine();
                tcx.AppendLine("            </HeartRateBpm>");
            }

            // Strava seems to ignore values over 254
            tcx.AppendFormat("            <Cadence>{0}</Cadence>", (pendingSr <= 254) ? pendingSr : 254);

            // With isForStrava true the extension block is skipped and no newline follows Cadence,
            // so the closing tag lands on the same line.
            if (!isForStrava)
            {
                tcx.AppendLine();
                tcx.AppendLine("            <Extensions>");
                tcx.AppendLine("              <ax:ActivityTrackpointExtension>");
                tcx.AppendLine("                <Extensions>");
                tcx.AppendFormat("                  <Check>{0}</Check>", pendingCheck);
                tcx.AppendLine();
                tcx.AppendFormat("                  <Bounce>{0}</Bounce>", pendingBounce);
                tcx.AppendLine();
                tcx.AppendFormat(culture, "                  <Speed>{0:F2}</Speed>", pendingSpeed);
                tcx.AppendLine();
                tcx.AppendFormat(culture, "                  <AvgSpeed>{0:F2}</AvgSpeed>", pendingAvgSpeed);
                tcx.AppendLine();
                tcx.AppendFormat(culture, "                  <Mps>{0:F2}</Mps>", pendingMetersPerStroke);
                tcx.AppendLine();
                tcx.AppendLine("                </Extensions>");
                tcx.AppendLine("              </ax:ActivityTrackpointExtension>");
                tcx.AppendLine("            </Extensions>");
            }

            tcx.AppendLine("          </Trackpoint>");
        }

        /// <summary>
        /// Writes a GPX trkpt for every logged fix, with invariant-culture coordinates and local
        /// time. The trkseg tags open at each TimerStart and close at TimerStop, so points logged
        /// while stopped fall between segments. Heart rate and cadence are the latest stroke's
        /// values, and each is omitted when 0.
        /// </summary>
        public void ExportGpxTrackpoints(StringBuilder gpx)
        {
            var strokeQueue = new StrokeQueue { AverageOverStrokes = 2 };
            DateTimeOffset? segmentStartTime = null;
            var heartRate = 0;
            var timerRunning = false;

            foreach (var trackEvent in SegmentEvents)
            {
                if (trackEvent is LocationEvent locationEvent)
                {
                    gpx.AppendFormat(CultureInfo.InvariantCulture, "    <trkpt lat=\"{0}\" lon=\"{1}\">", locationEvent.Latitude, locationEvent.Longitude);
                    gpx.AppendLine();
                    gpx.AppendFormat(CultureInfo.InvariantCulture, "      <time>{0}</time>", Practice.FormatXmlTime(((DateTimeOffset)locationEvent.Timestamp.LocalDateTime), true, true));
                    gpx.AppendLine();
                    var strokeRate = (int)strokeQueue.StrokeRate;
                    if (heartRate > 0 || strokeRate > 0)
                    {
                        gpx.AppendLine("        <extensions>");
                        if (heartRate > 0)
                        {
                            gpx.AppendFormat("            <gpxdata:hr>{0}</gpxdata:hr>", heartRate);
                            gpx.AppendLine();
                        }

                        if (strokeRate > 0)
                        {
                            gpx.AppendFormat("            <gpxdata:cadence>{0}</gpxdata:cadence>", strokeRate);
                            gpx.AppendLine();
                        }
                        gpx.AppendLine("        </extensions>");
                    }
                    gpx.AppendLine("    </trkpt>");
                }
                else if (trackEvent is StrokeEvent strokeEvent)
                {
                    if (segmentStartTime == null)
                    {
                        segmentStartTime = strokeEvent.Timestamp;
                    }

                    strokeQueue.EnqueueStroke((int)Math.Round((strokeEvent.Timestamp - (DateTimeOffset)segmentStartTime).TotalMilliseconds), strokeEvent);
                    heartRate = strokeEvent.HeartRate;
                }
                else if (trackEvent is ControlEvent controlEvent)
                {
                    if ((controlEvent.Events & ControlEvents.TimerStart) != 0)
                    {
                        if (timerRunning)
                        {
                            gpx.AppendLine("  </trkseg>");
                        }
                        gpx.AppendLine("  <trkseg>");
                        timerRunning = true;
                    }
                    else if ((controlEvent.Events & ControlEvents.TimerStop) != 0)
                    {
                        // TimerStop closes the segment tag whether or not one is open.
                        gpx.AppendLine("  </trkseg>");
                        timerRunning = false;
                    }
                }
            }

            if (timerRunning)
            {
                gpx.AppendLine("  </trkseg>");
            }
        }

        /// <summary>
        /// Writes this segment's summary. Single-interval workouts and Just Go segments are named
        /// by TypeString alone; others put the escaped workout name first. beginning is the timer
        /// start relative to the first segment, in seconds: 125000 ms minus 5000 ms gives 120.0.
        /// Segments without a positive average heart rate get no hr element.
        /// </summary>
        public void ExportPwxSegmentForWorkout(StringBuilder pwx, string workoutName, int firstSegmentStartInMs, bool singleInterval)
        {
            pwx.AppendLine("<segment>");

            if (singleInterval)
            {
                pwx.AppendFormat("<name>{0}</name>\n", TypeString);
            }
            else
            {
                if (DurationType == DurationType.JustGo)
                {
                    pwx.AppendFormat("<name>{0}</name>\n", TypeString);
                }
                else
                {
                    pwx.AppendFormat("<name>{0} / {1}</name>\n", SecurityElement.Escape(workoutName), TypeString);
                }
            }

            pwx.AppendLine("<summarydata>");
            pwx.AppendFormat(CultureInfo.InvariantCulture, "<beginning>{0:F1}</beginning>\n", TimeSpan.FromMilliseconds(Timer.StartTime - firstSegmentStartInMs).TotalSeconds);
            pwx.AppendFormat(CultureInfo.InvariantCulture, "<duration>{0:F1}</duration>\n", Timer.ElapsedTime.TotalSeconds);
            pwx.AppendFormat(CultureInfo.InvariantCulture, "<dist>{0:F1}</dist>\n", Distance);
            if (AvgHR > 0)
            {
                pwx.AppendFormat("<hr max=\"{0}\" min=\"{1}\" avg=\"{2}\" />\n", MaxHR, MinHR, AvgHR);
            }
            pwx.AppendLine("</summarydata>");
            pwx.AppendLine("</segment>");
        }

        /// <summary>
        /// Writes one sample per fix logged while the timer runs. The offset is in seconds from
        /// firstSegmentStart, so samples from all segments share one timeline. Speed below 0.1 m/s
        /// is written as 0, cadence is the rounded two-stroke rate, and hr is omitted when the
        /// latest stroke had no reading.
        /// </summary>
        public void ExportPwxSamples(StringBuilder pwx, DateTimeOffset firstSegmentStart)
        {
            var locationQueue = new LocationQueue();
            var strokeQueue = new StrokeQueue { AverageOverStrokes = 2 };
            DateTimeOffset? segmentStartTime = null;
            var heartRate = 0;
            Location lastLocation = null;
            double distance = 0;
            bool timerRunning = false;

            foreach (var trackEvent in SegmentEvents)
            {
                if (trackEvent is LocationEvent locationEvent)
                {
                    var location = new Location("gps")
                    {
                        Time = locationEvent.Timestamp.Ticks,
                        Latitude = locationEvent.Latitude,
                        Longitude = locationEvent.Longitude
                    };

                    if (lastLocation != null)
                    {
                        if (timerRunning)
                        {
                            distance += (location.DistanceTo(lastLocation) * LocationMonitor.GpsDistanceAdjustment);
                        }
                    }

                    locationQueue.EnqueueLocation(location);

                    var speed = locationQueue.Speed;

                    if (speed < 0.1)
                    {
                        speed = 0.0;
                    }

                    if (timerRunning)
                    {
                        var offset = locationEvent.Timestamp - firstSegmentStart;
                        pwx.AppendLine("<sample>");
                        pwx.AppendFormat(CultureInfo.InvariantCulture, "<timeoffset>{0:F1}</timeoffset>\n", offset.TotalSeconds);
                        if (heartRate > 0)
                        {
                            pwx.AppendFormat(CultureInfo.InvariantCulture, "<hr>{0}</hr>\n", heartRate);
                        }
                        pwx.AppendFormat(CultureInfo.InvariantCulture, "<spd>{0:F2}</spd>\n", speed);
                        pwx.AppendFormat(CultureInfo.InvariantCulture, "<cad>{0}</cad>\n", Math.Round(strokeQueue.StrokeRate));
                        pwx.AppendFormat(CultureInfo.InvariantCulture, "<lat>{0}</lat>\n", location.Latitude);
                        pwx.AppendFormat(CultureInfo.InvariantCulture, "<lon>{0}</lon>\n", location.Longitude);
                        pwx.AppendLine("</sample>");
                    }

                    lastLocation = location;
                }
                else if (trackEvent is StrokeEvent strokeEvent)
                {
                    if (segmentStartTime == null)
                    {
                        segmentStartTime = strokeEvent.Timestamp;
                    }

                    strokeQueue.EnqueueStroke((int)Math.Round((strokeEvent.Timestamp - (DateTimeOffset)segmentStartTime).TotalMilliseconds), strokeEvent);
                    heartRate = strokeEvent.HeartRate;
                }
                else if (trackEvent is ControlEvent controlEvent)
                {
                    if ((controlEvent.Events & ControlEvents.TimerStart) != 0)
                    {
                        timerRunning = true;
                    }
                    else if ((controlEvent.Events & ControlEvents.TimerStop) != 0)
                    {
                        timerRunning = false;
                    }
                }
            }
        }

        /// <summary>
        /// Appends one array per logged fix, ignoring timer state: Unix seconds, latitude,
        /// longitude, 0, heart rate and the rounded two-stroke rate. Only the first waypoint of the
        /// first segment has no leading comma, so the output of consecutive segments joins into one
        /// comma-separated list. DateTimeOffset subtraction compares instants, so ToLocalTime does
        /// not change the seconds.
        /// </summary>
        public void ExportSportlyzerWaypoints(StringBuilder data, bool firstSegment)
        {
            var epoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
            var strokeQueue = new StrokeQueue { AverageOverStrokes = 2 };
            DateTimeOffset? segmentStartTime = null;
            var heartRate = 0;
            var firstCoordinates = true;

            foreach (var trackEvent in SegmentEvents)
            {
                if (trackEvent is LocationEvent locationEvent)
                {
                    if (!firstSegment || !firstCoordinates)
                    {
                        data.Append(",");
                    }

                    var timestamp = Convert.ToInt64(Math.Round((locationEvent.Timestamp.ToLocalTime() - epoch).TotalSeconds));
                    data.AppendFormat(CultureInfo.InvariantCulture, "[{0},{1},{2},0,{3},{4}]", timestamp, locationEvent.Latitude, locationEvent.Longitude, heartRate, (int)Math.Round(strokeQueue.StrokeRate));

                    firstCoordinates = false;
                }
                else if (trackEvent is StrokeEvent strokeEvent)
                {
                    if (segmentStartTime == null)
                    {
                        segmentStartTime = strokeEvent.Timestamp;
                    }

                    strokeQueue.EnqueueStroke((int)Math.Round((strokeEvent.Timestamp - (DateTimeOffset)segmentStartTime).TotalMilliseconds), strokeEvent);
                    heartRate = strokeEvent.HeartRate;
                }
            }
        }

    }
}
