using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Bluetooth;
using Android.Graphics;
using Android.Hardware;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using WelvoTor.CrewNerd.Common;

namespace WelvoTor.CrewNerd
{
    /// <summary>
    /// Detects and keeps track of stroke events from an accelerometer sensor. Implements a specialized
    /// low-pass filter to reduce noise, image drift compensation, workout timer updates and stroke
    /// completion/quality computations.
    /// </summary>
    public class StrokeMonitor : Java.Lang.Object, ISensorEventListener
    {
        struct Vector3
        {
            public float X;
            public float Y;
            public float Z;
            public Vector3(float x, float y, float z)
            {
                X = x;
                Y = y;
                Z = z;
            }
        }
        class AccelerometerSample
        {
            public Vector3 Acceleration { get; set; }
            public int Timestamp { get; set; }
        }

        // Minimum interval for calls to the timer callback (since timer callbacks are driven off of
        // the sensor event queue); stops the timer display updates from being too jumpy
        private const int kMinTimerCallbackInterval = 100;

        // Sensor sampling period in microseconds (50Hz)
        private const int SamplingPeriodMicroseconds = 20000;

        private const double sampleRate = 50.0;
        private bool isStarted;
        private SensorManager sensorManager;
        private readonly Action<int> strokeCallback;
        private readonly Action<int> timerCallback;

        #region Image drift compensation code

        // Accelerometer orientations
        const SurfaceOrientation PortraitOrientation = SurfaceOrientation.Rotation0;
        const SurfaceOrientation LandscapeOrientation = SurfaceOrientation.Rotation90;
        const SurfaceOrientation UpsideDownOrientation = SurfaceOrientation.Rotation180;
        const SurfaceOrientation ReverseLandscapeOrientation = SurfaceOrientation.Rotation270;

        // Units are g, where 1g = 9.81 m/s^2
        class AccBucket
        {
            public double XAxisAccum { get; set; }
            public double YAxisAccum { get; set; }
            public int NumSamples { get; set; }
        }

        // Number of 30-second buckets to hold
        private const int NumBuckets = 2;

        // Angle scale factor. Used to scale things such as slope up for greater precision before
        // converting to int.
        private const float SlopeScale = 50.0f;

        // Variables used to store the various accumulators for calculating the gravity angle offset
        private List<AccBucket> buckets;
        private int currentBucket = 0;
        private int slopeTimesScale = 0;
        private int gravityAngleTimesScale = 0;

        // Sine and cosine of the compensation angle. These are used to derotate the accelerometer
        // data such that it is aligned with an imaginary level phone, meaning one that was level
        // with the earth. Another useful simile of what these do is that given accelerometer values
        // with the phone on a level surface, the output values would all be zero after being
        // derotated. They start at an angle of 0, as the quantised slope and angle do.
        private double cosCompensationAngle = 1;
        private double sinCompensationAngle = 0;

        #endregion

        #region Stroke monitor code

        private const float FilterFactor = 0.1f;

        // We're averaging five of the quality metrics, horizontalQualityPast and verticalQualityPast
        private const int NumQualityStrokes = 5;

        // Variables used to compute the vertical quality of the stroke
        private int numStrokeSamples = 0;
        private float verticalQualityAccumulator = 0.0f;
        private readonly float[] verticalQualityPast = new float[NumQualityStrokes];

        // Variables used to compute the horizontal quality of the stroke
        private float ai = 0;
        private float qi = 0;
        private float numRecoverySamples = 0;
        private float ei = 0;
        private readonly float[] horizontalQualityPast = new float[NumQualityStrokes];

        private int nextQualityIndex = 0;

        // Low pass filter parameters
        readonly double[] aCoef = new double[4];
        readonly double[] bCoef = new double[4];
        private float yLPF = 0;

        // Values used in the low pass filter calculation
        double in0 = 0, in1 = 0, in2 = 0, in3 = 0;
        double out0 = 0, out1 = 0, out2 = 0, out3 = 0;

        // Stroke detection parameters
        private double strokeThreshold = 0;
        private double d1;
        private double d2;
        private double lastMin = 0;
        private double lastMax = 0;

        #endregion

        private int lastPeakTime = 0;

        public StrokeMonitor(Action<int> strokeCallback, Action<int> timerCallback)
        {
            this.strokeCallback = strokeCallback;
            this.timerCallback = timerCallback;

            LastTimerCallback = 0;
            isStarted = false;
            Reset();
            sensorManager = (SensorManager)Application.Context.GetSystemService(Context.SensorService);
        }

        public int LastTimerCallback { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Start()
        {
            if (isStarted)
            {
                throw new InvalidOperationException("StrokeMonitor already started");
            }
            sensorManager.RegisterListener(this, sensorManager.GetDefaultSensor(SensorType.Accelerometer), (SensorDelay)SamplingPeriodMicroseconds);
            isStarted = true;
        }

        public void Stop()
        {
            if (!isStarted)
            {
                throw new InvalidOperationException("StrokeMonitor not started");
            }
            sensorManager.UnregisterListener(this);
            isStarted = false;
        }

        public void OnAccuracyChanged(Android.Hardware.Sensor sensor, SensorStatus accuracy)
        {
        }

        public void OnSensorChanged(SensorEvent e)
        {
            // NOTE: Acceleration is in m/s^2, divide by 9.81 (gravity) to get values in g's.
            // We invert the values here as the fixed orientation is different from what the rest
            // of the processing expects.
            var sample = new AccelerometerSample
                         {
                             Acceleration = new Vector3(-e.Values[0]/9.81f, -e.Values[1]/9.81f, -e.Values[2]/9.81f),
                             Timestamp =	Model.Instance.Now
                         };
            ProcessSample(sample);
        }

        internal void Reset()
        {
            buckets = new List<AccBucket> {new AccBucket(), new AccBucket()};
            currentBucket = 0;
            slopeTimesScale = 0;
            gravityAngleTimesScale = 0;
            verticalQualityAccumulator = 0;
            numStrokeSamples = 0;
            for (var i=0; i<NumQualityStrokes; i++)
            {
                horizontalQualityPast[i] = verticalQualityPast[i] = -1;
            }
            HorizontalQuality = VerticalQuality = -1;
            ResetFilterParameters();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && sensorManager != null)
            {
                sensorManager.UnregisterListener(this);
                sensorManager.Dispose();
                sensorManager = null;
            }
        }

        private static void CheckAutoStart(AccelerometerSample sample)
        {
            // Our accelerometer has its X axis pointed up the length of the phone, so acceleration
            // PULLING DOWN creates a POSITIVE X axis value. We therefore invert the X axis
            // and then do a less than comparison
            if (Model.Instance.Settings.AutoPauseEnabled &&
                -sample.Acceleration.X > Model.Instance.Settings.AutoStartThreshold &&
                Model.Instance.CurrentWorkout.CurrentSegment.IsTimerPaused)
            {
                Model.Instance.CurrentWorkout.CurrentSegment.StartRequested = true;
            }
        }

        /// <summary>
        /// Remaps the sample axes for the current screen orientation and for a rower facing the bow.
        /// </summary>
        /// <param name="sample">Sample.</param>
        private static void AdjustOrientation(AccelerometerSample sample)
        {
            float x, y, z;
            switch (Model.Instance.CurrentOrientation)
            {
                case PortraitOrientation:
                    x = sample.Acceleration.Z;
                    y = sample.Acceleration.Y;
                    z = sample.Acceleration.X;
                    break;
                case LandscapeOrientation:
                    x = sample.Acceleration.Z;
                    y = sample.Acceleration.X;
                    z = -sample.Acceleration.Y;
                    break;
                case UpsideDownOrientation:
                    x = sample.Acceleration.Z;
                    y = -sample.Acceleration.Y;
                    z = -sample.Acceleration.X;
                    break;
                case ReverseLandscapeOrientation:
                    x = sample.Acceleration.Z;
                    y = -sample.Acceleration.X;
                    z = sample.Acceleration.Y;
                    break;

                default:
                    x = sample.Acceleration.Z;
                    y = sample.Acceleration.Y;
                    z = sample.Acceleration.X;
                    break;
            }

            // Invert the forward and vertical axes when the rower faces the bow
            if (Model.Instance.Settings.UserFacingBow)
            {
                x = -x;
                z = -z;
            }

            sample.Acceleration = new Vector3(x, y, z);
        }

        /// <summary>
        /// Corrects for gravity offset at the given pitch by averaging data over a 60s period.
        /// </summary>
        /// <param name="sample">Sample.</param>
        private void TiltCompensation(AccelerometerSample sample)
        {
            // Add the current sample to the current bucket
            buckets[currentBucket].XAxisAccum += sample.Acceleration.X;
            buckets[currentBucket].YAxisAccum += sample.Acceleration.Y;
            buckets[currentBucket].NumSamples++;

            // If this bucket is full, switch to the next one and erase what was previously
            // stored there
            if (buckets[currentBucket].NumSamples >= 30*sampleRate)
            {
                // The write bucket rotates every 30*sampleRate = 1500 samples (30 s at 50 Hz). The
                // next bucket is cleared before use, so the two buckets together always hold
                // between 30 and 60 seconds of history.
                var nextBucket = (currentBucket + 1) % NumBuckets;
                buckets[nextBucket].XAxisAccum = 0.0;
                buckets[nextBucket].YAxisAccum = 0.0;
                buckets[nextBucket].NumSamples = 0;
                currentBucket = nextBucket;
            }

            double xAxisSum = 0.0;
            double yAxisSum = 0.0;
            int numSamples = 0;

            // Accumulate total gravity force on each axis and number of samples over all buckets
            for (int i = 0; i < NumBuckets; i++)
            {
                xAxisSum += buckets[i].XAxisAccum;
                yAxisSum += buckets[i].YAxisAccum;
                numSamples += buckets[i].NumSamples;
            }

            // This keeps the slope division bounded when the summed X gravity is near zero.
            // Without it, a phone held with almost no X gravity component would produce an
            // enormous or infinite slope.
            if (Math.Abs(xAxisSum) < 1.0) {
            	xAxisSum = 1.0;
            }
            // The slope Y/X is scaled by sampleRate (50) and rounded, so it is quantised in steps
            // of 1/50. For example, sums of X=1500 and Y=300 give 0.2*50 = 10.
            var newSlopeTimesScale = (int)Math.Round(yAxisSum * sampleRate / xAxisSum);

            // The trig below is only recomputed when the quantised slope or angle actually
            // changes. This keeps the compensation angle steady against small sample-to-sample
            // noise.
            if (newSlopeTimesScale != slopeTimesScale)
            {
                slopeTimesScale = newSlopeTimesScale;
                // atan(slopeTimesScale/50) is in radians and is also quantised to 1/50 rad. For
                // example, a slope of 10 gives atan(0.2) = 0.1974 rad, which becomes round(9.87) =
                // 10, so the angle is 0.2 rad.
                var newGravityAngleTimesScale =
                    (int) Math.Round(Math.Atan(slopeTimesScale/sampleRate)*sampleRate);
                if (newGravityAngleTimesScale != gravityAngleTimesScale)
                {
                    gravityAngleTimesScale = newGravityAngleTimesScale;
                    var gravityAngle = gravityAngleTimesScale/sampleRate;
                    // We need to derotate clockwise by the gravity angle, and the gravity angle
                    // is the negative of the compensation angle
                    cosCompensationAngle = Math.Cos(gravityAngle);
                    sinCompensationAngle = Math.Sin(gravityAngle);
                }
            }

            // Do phone tilt (pitch) compensation
            var newX = (float) (sample.Acceleration.X*sinCompensationAngle -
                                sample.Acceleration.Y*cosCompensationAngle);
            var newY = (float) (sample.Acceleration.X*cosCompensationAngle +
                                sample.Acceleration.Y*sinCompensationAngle);
            sample.Acceleration = new Vector3(newX, newY, sample.Acceleration.Z);
        }

        public int VerticalQuality { get; private set; }
        public int HorizontalQuality { get; private set; }

        private void AccumulateQualityMeasures(AccelerometerSample sample)
        {
            // Must be recovery segment
            if (sample.Acceleration.X > 0)
            {
                numRecoverySamples = numRecoverySamples + 1;
                qi = qi + ((numRecoverySamples - 1)*(sample.Acceleration.X - ai)*
                           (sample.Acceleration.X - ai)/numRecoverySamples);
                ai = ai + ((sample.Acceleration.X - ai)/numRecoverySamples);
                ei = ei + sample.Acceleration.X*sample.Acceleration.X;
            }

            // A low pass filter that provides the 6Hz high pass for vertical quality measures
            yLPF = sample.Acceleration.Y*FilterFactor + (yLPF*(1-FilterFactor));

            // First compute the "DELTA" we need for the QUALITY computation
            float delta = yLPF - sample.Acceleration.Y;

            // Take the absolute value
            float absDelta = (delta >= 0.0) ? delta : -delta;

            // Now compute the gating function:
            if (absDelta > 0.05)
            {
                absDelta = (float)(absDelta - 0.04);
                verticalQualityAccumulator = verticalQualityAccumulator + (float)Math.Pow((double)absDelta, 2.0);
            }

            numStrokeSamples++;
        }

        private void LowPassFilterX(AccelerometerSample sample)
        {
            // Filter X
            in3 = in2;
            in2 = in1;
            in1 = in0;
            in0 = sample.Acceleration.X;
            out3 = out2;
            out2 = out1;
            out1 = out0;
            // This is the third-order IIR difference equation. bCoef[0] is 1 and is never applied,
            // so out0 is the normalised output.
            out0 = aCoef[0]*in0 + (aCoef[1]*in1 - bCoef[1]*out1) + (aCoef[2]*in2 - bCoef[2]*out2) +
                   (aCoef[3]*in3 - bCoef[3]*out3);

            sample.Acceleration = new Vector3((float) out0, sample.Acceleration.Y, sample.Acceleration.Z);
        }

        private bool CheckForPeak(AccelerometerSample sample)
        {
            bool isStroke = false;
            // The filtered X is negated so that peaks in -X are what count as strokes. Repeated
            // equal values return early, so a flat plateau neither moves the history nor registers
            // a peak.
            var nextD1 = -sample.Acceleration.X;
            if (nextD1 == d1)
            {
                return false;
            }

            // Find local max (peak detect)
            if((d2<d1)&&(d1>nextD1))
            {
                lastMax=d1;
                if ((lastMax-lastMin) > (strokeThreshold * Model.Instance.Settings.StrokeThreshold))
                {
                    if (Model.Instance.Settings.AutoPauseEnabled &&
                        Model.Instance.CurrentWorkout.CurrentSegment.IsTimerPaused) {
                            Model.Instance.CurrentWorkout.CurrentSegment.StartRequested = true;
                    }
                    strokeCallback(sample.Timestamp);
                    isStroke = true;
                }
            }
            else
            {
                // Find local min (valley detect)
                if((d2>d1) && (d1<nextD1))
                {
                    lastMin=d1;
                }
            }

            // Story history so that we can find local maxima and minima
            d2 = d1;
            d1 = nextD1;

            return isStroke;
        }

        /// <summary>
        /// Sets up the various filter parameters used to find strokes. Although this originated
        /// from code specific to the basic rowing mount position using the curved foam is facing
        /// down, it appears to do a good job with other positions.
        /// </summary>
        private void ResetFilterParameters()
        {
            // Each activity type selects its own filter coefficients and base threshold. If an
            // activity type is not listed, the previous coefficients and threshold are kept, and
            // the threshold is still scaled by 0.9 again.
            switch (Model.Instance.Settings.ActivityType)
            {
                case ActivityType.Indoor:
                    // With 8hz 2nd order
                    aCoef[0] = 8.20004212332315E-06;
                    aCoef[1] = 2.460012636996944E-05;
                    aCoef[2] = 2.460012636996944E-05;
                    aCoef[3] = 8.20004212332315E-06;

                    bCoef[0] = 1;
                    bCoef[1] = -2.916230310882048;
                    bCoef[2] = 2.835932599900607;
                    bCoef[3] = -0.9196317769695463;
                    strokeThreshold = 0.025;
                    break;
                case ActivityType.Row:
                case ActivityType.Android:
                    // With 50hz 2nd order
                    aCoef[0] = 0.001587714895262425;
                    aCoef[1] = 0.004763144685787275;
                    aCoef[2] = 0.004763144685787275;
                    aCoef[3] = 0.001587714895262425;

                    bCoef[0] = 1;
                    bCoef[1] = -2.4986083446911778;
                    bCoef[2] = 2.115254127003159;
                    bCoef[3] = -0.6041096995072749;
                    strokeThreshold = .19;
                    break;
                case ActivityType.ErgIndoor:
                    // With 20hz 2nd order
                    aCoef[0] = 0.00037396974582621685;
                    aCoef[1] = 0.0011219092374786506;
                    aCoef[2] = 0.0011219092374786506;
                    aCoef[3] = 0.00037396974582621685;

                    bCoef[0] = 1;
                    bCoef[1] = -2.6986876695342215;
                    bCoef[2] = 2.441079708544682;
                    bCoef[3] = -0.7394265720160762;
                    strokeThreshold = .1;
                    break;
            }
            // This applies a fixed 10% reduction to the threshold. For example, Row goes from
            // 0.19 to 0.171.
            strokeThreshold *= 0.9f;

            // Clearing the filter taps and the peak history avoids a false stroke from stale state
            // after the coefficients change.
            in0 = in1 = in2 = in3 = 0;
            out0 = out1 = out2 = out3 = 0;
            d1 = d2 = lastMin = lastMax = 0;
            VerticalQuality = -1;
            VerticalQuality = -1;
        }

        private void ProcessSample(AccelerometerSample sample)
        {
            var isStroke = false;

            // In coach mode, no sensor processing happens and no strokes are detected. Only the
            // timer callback still runs.
            if (!Model.Instance.Settings.CoachModeEnabled)
            {
                AdjustOrientation(sample);
                TiltCompensation(sample);
                CheckAutoStart(sample);
                AccumulateQualityMeasures(sample);
                LowPassFilterX(sample);
                isStroke = CheckForPeak(sample);
            }

            if (isStroke)
            {
                ProcessStroke(sample);
            }
            else if (sample.Timestamp - LastTimerCallback > kMinTimerCallbackInterval)
            {
                timerCallback(sample.Timestamp);
                LastTimerCallback = sample.Timestamp;
            }
        }

        private void ProcessStroke(AccelerometerSample sample)
        {
            // Reset quality averaging if we've been paused for a while
            if (sample.Timestamp > lastPeakTime + 6000)
            {
                nextQualityIndex = 0;
                for (int i = 0; i < NumQualityStrokes; i++)
                {
                   horizontalQualityPast[i] = verticalQualityPast[i] = -1;
                }
            }

            // This is the sample variance of recovery X, qi/(n-1). With fewer than two recovery
            // samples the divisor is 0 or negative.
            float recoveryVariance = qi / (numRecoverySamples - 1);

            // Horizontal quality is the number of G's per sqrt(acceleration) from the negative
            // acceleration area.
            horizontalQualityPast[nextQualityIndex] = recoveryVariance*2000/(float) Math.Sqrt(ei);

            // Add up the horizontal quality stroke metrics to create the HorizontalQuality value
            float horizontalQualitySum = 0;
            int numStrokes = 0;
            // Slots holding -1 are empty and are skipped. The result is therefore the mean of the
            // up to five most recent strokes.
            for (int i = 0; i < NumQualityStrokes; i++)
            {
                if (horizontalQualityPast[i] >= 0)
                {
                    numStrokes++;
                    horizontalQualitySum = horizontalQualitySum + horizontalQualityPast[i];
                }
            }
            HorizontalQuality = (int) Math.Round((horizontalQualitySum/numStrokes));

            // Clear some quality values related to the recovery segment
            numRecoverySamples = 0;
            qi = 0;
            ai = 0;
            ei = 0;

            // Compute the vertical quality and average it with past measurements
            verticalQualityPast[nextQualityIndex] =
                (float) (Math.Sqrt(200000*verticalQualityAccumulator/numStrokeSamples));

            // Add up the vertical quality stroke metrics for the VerticalQuality value
            float verticalQualitySum = 0;
            numStrokes = 0;
            for (int i = 0; i < NumQualityStrokes; i++)
            {
                if (verticalQualityPast[i] >= 0)
                {
                    numStrokes++;
                    verticalQualitySum = verticalQualitySum + verticalQualityPast[i];
                }
            }
            VerticalQuality = (int) Math.Round((verticalQualitySum/numStrokes));

            // Clear some quality values related to the recovery segment
            verticalQualityAccumulator = 0;
            numStrokeSamples = 0;
            // This writes into a ring buffer of NumQualityStrokes = 5 slots.
            nextQualityIndex = (nextQualityIndex + 1)%NumQualityStrokes;

            lastPeakTime = sample.Timestamp;
        }
    }

    /// <summary>
    /// Keeps track of stroke times and computes approximate stroke rates.
    /// </summary>
    public class StrokeQueue
    {
        private readonly List<int> queue;
        private int averageOverStrokes = 0;
        private int lastCadenceAt = 0;
        private readonly List<float> cadenceQueue;
		private DateTime lastCadenceDataReceivedAt;

        public StrokeQueue()
        {
            queue = new List<int>(4);
            cadenceQueue = new List<float>(4);
            MaxStrokeRate = 0;
            lastCadenceAt = 0;
	        lastCadenceDataReceivedAt = DateTime.MinValue;
        }

        public bool LastStrokeFromVaaka { get; private set; }

        /// <summary>
        /// Most recent stroke rate reported by the cadence sensor.
        /// </summary>
        public float LastStrokeRateFromVaaka { get { return cadenceQueue.LastOrDefault(); } }

	    public float MaxStrokeRate { get; private set; }

        public int AverageOverStrokes
        {
            get
            {
                if (averageOverStrokes > 0)
                {
                    return averageOverStrokes; // Something else set it
                }
                // The default window is 2 strokes for Row with phone strokes, and 1 otherwise.
                // Any positive value that is set overrides this default.
                return (Model.Instance.Settings.ActivityType == ActivityType.Row) ? (LastStrokeFromVaaka ? 1 : 2) : 1;
            }
            set { averageOverStrokes = value; }
        }

        public int Size
        {
            get { return (LastStrokeFromVaaka) ? cadenceQueue.Count : queue.Count; }
        }

        public float StrokeRate
        {
            get
            {
                // A rate needs at least two entries. For cadence entries this means the mean of
                // the queued reported rates, not an interval between them.
                if (Size < 2)
                {
                    return 0.0f;
                }
                if (LastStrokeFromVaaka)
                {
                    return cadenceQueue.Sum() / Size;
                }
                else
                {
                    // The rate is 60 divided by the mean interval. For example, 3 timestamps
                    // spanning 4000 ms give 2 s per stroke, which is 30 spm.
                    var elapsed = TimeSpan.FromMilliseconds(LastStrokeTime - FirstStrokeTime);
                    var strokeTimeSec = elapsed.TotalSeconds / (Size - 1);
                    return (float) (60.0 / strokeTimeSec);
                }
            }
        }

        private int FirstStrokeTime
        {
            get { return queue.Count == 0 ? 0 : queue[0]; }
        }

        public int LastStrokeTime
        {
            get { return LastStrokeFromVaaka ? lastCadenceAt : (queue.Count == 0 ? 0 : queue[queue.Count - 1]); }
        }

        public void EnqueueStroke(int strokeTime)
        {
            LastStrokeFromVaaka = false;

            // If there has been a significant gap between strokes, reset the queue
            var span = TimeSpan.FromMilliseconds(strokeTime - LastStrokeTime);
            if (span.TotalSeconds > 10)
            {
                queue.Clear();
            }

            queue.Add(strokeTime);
            // The queue keeps AverageOverStrokes+1 timestamps, which gives AverageOverStrokes
            // intervals.
            while (queue.Count > AverageOverStrokes+1)
            {
                queue.RemoveAt(0);
            }

            var strokeRate = StrokeRate;
            if (strokeRate > MaxStrokeRate)
            {
                MaxStrokeRate = strokeRate;
            }
        }

        public void EnqueueVaakaStroke(int strokeTime, float strokeRate)
        {
            LastStrokeFromVaaka = true;

            // If there has been a significant gap between strokes, reset the queue
            var span = TimeSpan.FromMilliseconds(strokeTime - LastStrokeTime);
            if (span.TotalSeconds > 10)
            {
                cadenceQueue.Clear();
            }

            cadenceQueue.Add(strokeRate);
	        while (cadenceQueue.Count > AverageOverStrokes+1)
	        {
                cadenceQueue.RemoveAt(0);
	        }

	        lastCadenceAt = strokeTime;
	        lastCadenceDataReceivedAt = DateTime.Now;
            if (strokeRate > MaxStrokeRate)
	        {
                MaxStrokeRate = strokeRate;
	        }
        }

	    public void EnqueueStroke(int strokeTime, StrokeEvent ev)
	    {
	        // A stroke event carrying a rate goes to the cadence path. Otherwise only its time is
	        // used.
	        if (ev.StrokeRate != null)
	        {
	            EnqueueVaakaStroke(strokeTime, ev.StrokeRate.Value);
	        }
	        else
	        {
	            EnqueueStroke(strokeTime);
	        }
	    }
    }

    /// <summary>
    /// Uses Bluetooth LE to read the cadence data sent by a Vaaka sensor, parses it and then
    /// updates the rest of the app with instantaneous cadence info.
    /// </summary>
    public sealed class VaakaCadenceSensor
    {
        #region Bluetooth UUIDs and service signatures
        private static readonly string TAG = typeof(VaakaCadenceSensor).Name;
        private static readonly Java.Util.UUID CadenceService = Java.Util.UUID.FromString("00001816-0000-1000-8000-00805f9b34fb");
        private static readonly Java.Util.UUID CadenceCharacteristic = Java.Util.UUID.FromString("00002a5b-0000-1000-8000-00805f9b34fb");
        private static readonly Java.Util.UUID ClientCharacteristicConfig = Java.Util.UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");
        #endregion

        private BluetoothDevice cadenceDevice;
        private BluetoothGatt deviceGatt;
        private bool isClosing = false;
        // Set when the callback closes the gatt of an attempt, so that the retry thread stops
        // waiting on it.
        private bool isGattClosed;
        private System.Threading.Thread retryBluetoothThread;
        private readonly Action<float> strokeCallback;
        private readonly Action<bool> connectionCallback;

        public VaakaCadenceSensor(Action<float> onStrokeRateChanged, Action<bool> onConnectionStatusChanged)
        {
            strokeCallback = onStrokeRateChanged;
            connectionCallback = onConnectionStatusChanged;
        }

        public static bool IsBluetoothOn { get { return BluetoothAdapter.DefaultAdapter != null && BluetoothAdapter.DefaultAdapter.IsEnabled; } }

	    private class BleCallback : BluetoothGattCallback
        {
            private readonly VaakaCadenceSensor parent;

            public BleCallback(VaakaCadenceSensor parent)
            {
                this.parent = parent;
            }

            private const float TicksPerSecond = 1024.0f;

            // -1 until the connection's first notification gives the baseline.
            private int lastStrokeCount = -1;
            private int lastStrokeTime;

            public override void OnCharacteristicChanged(BluetoothGatt gatt,
              BluetoothGattCharacteristic characteristic)
            {
                if (characteristic.Uuid.CompareTo(CadenceCharacteristic) == 0)
                {
                    int offset = 0;
                    // The first byte is the flags byte. Bit 0 means a 6-byte field is present, and
                    // it is skipped. Bit 1 means a uint16 count and a uint16 time in 1/1024 s
                    // follow.
                    int flags = (int)characteristic.GetIntValue(GattFormat.Uint8, offset);
                    offset += 1;
                    if ((flags & 0x01) != 0)
                    {
                        offset += 6;
                    }
		            if ((flags & 0x02) != 0)
                    {
                        int strokeCount = (int)characteristic.GetIntValue(GattFormat.Uint16, offset);
                        offset += 2;
                        int strokeTime = (int)characteristic.GetIntValue(GattFormat.Uint16, offset);
                        offset += 2;
                        // A repeated count is ignored, so duplicate notifications do not
                        // re-report. Both counters wrap at 65536, which the differences handle.
                        // For example, a count going from 65535 to 1 is 2 strokes. The first
                        // notification only sets the baseline, as the counts before it are unknown.
                        if (lastStrokeCount < 0)
                        {
                            lastStrokeCount = strokeCount;
                            lastStrokeTime = strokeTime;
                        }
                        else if (strokeCount != lastStrokeCount)
                        {
                            var strokes = strokeCount > lastStrokeCount ? strokeCount - lastStrokeCount : strokeCount + 65536 - lastStrokeCount;
                            var totalTime = strokeTime > lastStrokeTime ? strokeTime - lastStrokeTime : strokeTime + 65536 - lastStrokeTime;
                            // For example, 2048 ticks over 2 strokes gives 1 s per stroke, which
                            // is 60 spm.
                            var secondsPerStroke = totalTime/TicksPerSecond/strokes;
                            var spm = 60/secondsPerStroke;
                            lastStrokeCount = strokeCount;
                            lastStrokeTime = strokeTime;
                            parent.StrokeRate = spm;
                            parent.strokeCallback(spm);
                        }
                    }
                }
            }

            public override void OnConnectionStateChange(BluetoothGatt gatt,
              [GeneratedEnum]
        GattStatus status, [GeneratedEnum] ProfileState newState)
            {
                Log.Info(TAG, string.Format("VaakaCadenceSensor: OnConnectionStateChange - status={0}, state={1}", status, newState));
                try
                {
                    if (status == GattStatus.Success)
                    {
                        if (newState == ProfileState.Connected)
                        {
                            // The connected state is published once service discovery is started.
                            // Notifications are enabled later, in OnServicesDiscovered.
                            gatt.DiscoverServices();
                            parent.IsConnected = true;
                        }
                        else if (newState == ProfileState.Disconnected)
                        {
                            CloseConnection(gatt);
                        }
                    }
                    else
                    {
                        if (newState == ProfileState.Disconnected)
                        {
                            CloseConnection(gatt);
                        }
                        // On a failed status the connection is always closed, even when the state
                        // is not Disconnected, and the retry loop reconnects.
                        gatt.Close();
                        parent.IsConnected = false;
                        parent.isGattClosed = true;
                    }
                }
                catch (ObjectDisposedException)
                {
                    Log.Warn(TAG, "VaakaCadenceSensor: OnConnectionStateChange - ignoring disposed BluetoothGatt object");
                }
            }

            private void CloseConnection(BluetoothGatt gatt)
            {
                parent.IsConnected = false;
                gatt.Close();
                parent.isGattClosed = true;
                // The parent's gatt and device are released only when Stop or Dispose requested
                // the close. On an unrequested disconnect they are kept, and the retry loop
                // reconnects.
                if (parent.isClosing)
                {
                    // Terminate connection at request
                    if (parent.deviceGatt != null)
                    {
                        parent.deviceGatt.Close();
                        parent.deviceGatt.Dispose();
                        parent.deviceGatt = null;
                    }

                    if (parent.cadenceDevice != null)
                    {
                        parent.cadenceDevice.Dispose();
                        parent.cadenceDevice = null;
                    }
                }
            }

            public override void OnServicesDiscovered(BluetoothGatt gatt, [GeneratedEnum] GattStatus status)
            {
                if (status == GattStatus.Success)
                {
                    var service = gatt.Services.FirstOrDefault(s => s.Uuid.CompareTo(CadenceService) == 0);
                    BluetoothGattCharacteristic measurement = null;
                    if (service != null)
                    {
                        Log.Info(TAG, string.Format("VaakaCadenceSensor: OnServicesDiscovered(HR) - status={0}", status));
                        measurement = service.Characteristics.FirstOrDefault(c => c.Uuid.CompareTo(CadenceCharacteristic) == 0);
                    }
                    if (measurement != null)
                    {
                        // Enabling local notification alone does not make the peripheral send. The
                        // CCCD descriptor must also be written with the enable value.
                        gatt.SetCharacteristicNotification(measurement, true);
                        var descriptor = measurement.GetDescriptor(ClientCharacteristicConfig);
                        descriptor.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
                        gatt.WriteDescriptor(descriptor);
                    }
                }
            }
        }

        public float StrokeRate { get; private set; }

        private bool isConnected;
        public bool IsConnected
        {
            get { return isConnected; }
            private set
            {
                isConnected = value;
                // The callback fires on every assignment, even when the value has not changed.
                // Start and Stop therefore always report false.
                connectionCallback(value);
                if (value)
                {
                    Model.Instance.MixpanelAPI?.Track("VaakaConnected");
                }
            }
        }

        private void RetryUntilStarted()
        {
            var adapter = BluetoothAdapter.DefaultAdapter;
            isClosing = false;
            while (true)
            {
                // This thread polls forever until it is interrupted. It waits 5 s while Bluetooth is
                // off, permission is missing or no address is set, and 5 s after a failed attempt.
                if (adapter.IsEnabled && Model.Instance.HaveBluetoothPermission)
		        {
		            var address = Model.Instance.Settings.VaakaDeviceAddress;
                    if (!String.IsNullOrEmpty(address))
                    {
                        try {
                            Log.Info(TAG, "VaakaCadenceSensor: attempting to connect");
                            // The address is parsed as colon-separated hex octets. A malformed
                            // part throws, which falls through to the retry catch.
                            var addressParts = address.Split(':').Select(s => Byte.Parse(s, System.Globalization.NumberStyles.HexNumber)).ToArray();
                            cadenceDevice = adapter.GetRemoteDevice(addressParts);
                            isGattClosed = false;
                            // The transport argument is only passed on API 23 and later, where it
                            // forces an LE connection.
                            if ((int) Build.VERSION.SdkInt >= 23)
                            {
                                deviceGatt = cadenceDevice.ConnectGatt(Model.Instance.Activity, true,
                                    new BleCallback(this), BluetoothTransports.Le);
                            }
                            else
                            {
                                deviceGatt = cadenceDevice.ConnectGatt(Model.Instance.Activity, true,
                                    new BleCallback(this));
                            }
                            Log.Info(TAG, "VaakaCadenceSensor: listener started");

                            // This blocks until the callback reports a connection, or closes the
                            // gatt without one, and then until it reports a loss. Polling every 2 s
                            // means a loss is noticed up to 2 s late before reconnecting.
                            while (!IsConnected && !isGattClosed)
                            {
                                System.Threading.Thread.Sleep(2000);
                            }

                            while (IsConnected)
                            {
                                System.Threading.Thread.Sleep(2000);
                            }

                            Log.Info(TAG, "VaakaCadenceSensor: connection lost (retrying)");
                        }
                        catch (System.Threading.ThreadInterruptedException)
                        {
                            Log.Info(TAG, "VaakaCadenceSensor: normal termination");
                            break;
                        }
                        catch (Exception ex)
                        {
                            Log.Info(TAG, "VaakaCadenceSensor: exception on connecting (retrying) - " + ex.Message);
                            System.Threading.Thread.Sleep(5000);
                        }
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(5000);
                    }
                }
                else
                {
                    try
                    {
                        Log.Info(TAG, "BLE starter loop - BT turned off; sleeping...");
                        System.Threading.Thread.Sleep(5000);
                    }
                    catch (System.Threading.ThreadInterruptedException)
                    {
                        Log.Info(TAG, "VaakaCadenceSensor: Normal termination of BLE starter thread");
                        return;
                    }
                }
            }
        }

        public void Start()
        {
            StrokeRate = 0;
            IsConnected = false;
            // Only one retry thread is created. Calling Start again while it exists just resets
            // the reported state.
            if (retryBluetoothThread == null)
            {
                // An interrupt during a sleep outside the loop's own catches (no address, or after
                // a failed attempt) ends the thread too.
                retryBluetoothThread = new System.Threading.Thread(() => { try { RetryUntilStarted(); } catch (System.Threading.ThreadInterruptedException) { } });
                retryBluetoothThread.Start();
            }
        }

        public void Stop()
        {
            ReleaseResources();
            StrokeRate = 0;
            IsConnected = false;
            strokeCallback(0);
        }

        public void Dispose()
        {
            ReleaseResources();
        }

        private void ReleaseResources()
        {
            if (retryBluetoothThread != null)
            {
                // Interrupt the retry thread so that it stops using objects that are about to be released
                if (retryBluetoothThread.IsAlive)
                {
                    retryBluetoothThread.Interrupt();
                }
                retryBluetoothThread = null;
            }

            if (deviceGatt != null)
            {
                // isClosing must be set before Disconnect, so that the resulting callback releases
                // the gatt and the device instead of leaving them for a retry.
                isClosing = true;
                // A connection still pending gets no callback, so its gatt is closed here.
                if (!IsConnected)
                {
                    deviceGatt.Close();
                }
                deviceGatt.Disconnect();
            }
        }

    }
}
