/*
 * Sends rowing session telemetry to an Azure Mobile Services table. Each public or internal entry
 * point builds a record from the state held by Model.Instance and hands it to SendRecord.
 * SendRecord stamps the shared identity and timestamp fields, then inserts the record
 * asynchronously. busyCount counts inserts in flight so that periodic interval data can be dropped
 * while another insert is pending. sessionStartedAt is set by StartSession and read by EndSession,
 * so EndSession relies on StartSession having run first. Insert failures are reported through
 * failureAction rather than thrown to callers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices;
using Android.Locations;
using WelvoTor.CrewNerd.Common;

namespace WelvoTor.CrewNerd.Cloud
{
    public class AzureClient
    {
        private const string TableName = "crewnerd_table";
        private string unitName;
        private string groupName;
        private string privateId;
        private Action failureAction;
        private DateTime sessionStartedAt;
        /// <summary>
        /// Inserts currently in flight, changed with Interlocked around each insert and read to
        /// skip IntervalData records while any insert is pending.
        /// </summary>
        private int busyCount;
        /// <summary>
        /// Extra query parameters passed with every insert.
        /// </summary>
        private Dictionary<string, string> insertParams;
        /// <summary>
        /// Starts at DateTime.MinValue so the first IntervalData call is never throttled.
        /// </summary>
        private DateTime lastUpdateTime = DateTime.MinValue;


        #region Setup

        [System.Security.SecuritySafeCritical]
        internal AzureClient(string unitName, string groupName, string privateId, Action failureAction)
        {
            MobileService = new MobileServiceClient(
                "https://rowing-telemetry.example/",
                "YOUR_APPLICATION_KEY");
            this.failureAction = failureAction;
            this.unitName = unitName;
            // Semicolons are swapped out because SetCommonData joins these two values with ';',
            // which keeps that separator unambiguous.
            this.groupName = groupName.Replace(';', ':');
            this.privateId = privateId.Replace(';', ':');
            insertParams = new Dictionary<string, string>();
            insertParams["D087E8EB_115D_4718_BDB7_EB8E5FF61DBC"] = "YOUR_INSERT_TOKEN";
        }

        private MobileServiceClient mobileService;
        /// <summary>
        /// The setter is private, so only the constructor assigns the client.
        /// </summary>
        public MobileServiceClient MobileService
        {
            [System.Security.SecuritySafeCritical]
            get { return mobileService; }
            [System.Security.SecuritySafeCritical]
            private set { mobileService = value; }
        }

        #endregion

        #region Record Sending

        public void StartSession()
        {
            var location = Model.Instance.Location;
            // EndSession measures the session from this moment.
            sessionStartedAt = DateTime.Now;
            var startRecord = new SessionStart
                {
                    Latitude = location?.Latitude ?? double.NaN,
                    Longitude = location?.Longitude ?? double.NaN,
                    Activity = (int) Model.Instance.Settings.ActivityType
                };
            SendRecord(startRecord);
        }

        public bool EndSession()
        {
            bool resetDefaultActivity = false;
            var sessionDuration = DateTime.Now - sessionStartedAt; // practice time
            // Enforce 1-minute minimum
            if (sessionDuration.TotalMinutes < 1)
                sessionDuration = TimeSpan.FromMinutes(1);
            // Example: with 2.0 tracking hours and a 30-second session clamped to 1 minute, the
            // result is 2.0 - 0.0167 = 1.983 hours. With 0.5 hours and a 45-minute session, the
            // result is -0.25, which is clamped below.
            float remainingTime = Model.Instance.Settings.TrackingHours -
                                  (float) sessionDuration.TotalHours;
            // Once the allowance is used up, it is pinned at zero and the caller is told, through
            // the return value, to reset the default activity.
            if (remainingTime <= 0)
            {
                remainingTime = 0;
                resetDefaultActivity = true;
            }
            // Writes the reduced allowance back to settings before the end record is sent.
            Model.Instance.Settings.TrackingHours = remainingTime;
            SendRecord(new SessionEnd());
            return resetDefaultActivity;
        }

        /// <summary>
        /// Sends only the end record, without charging tracking hours, and returns the task so the
        /// caller can await the insert.
        /// </summary>
        public Task EndSessionAsync()
        {
            return SendRecord(new SessionEnd());
        }

        internal void SelectWorkout(string workoutName)
        {
            SendRecord(new WorkoutSelect {WorkoutName = workoutName});
        }

        internal void StartInterval(DurationType intervalType, int intervalDuration, bool isRest)
        {
            var record = new IntervalStart
            {
                IntervalNumber = Model.Instance.CurrentWorkout.WorkSegmentNumber,
                IntervalType = (int) intervalType,
                IntervalLength = intervalDuration,
                IsRestInterval = isRest
            };
            SendRecord(record);
        }

        internal void IntervalData()
        {
            var model = Model.Instance;
            var segment = model.CurrentWorkout.CurrentSegment;
            // Example: a call 0.4 s after the last sent record returns here without building a
            // record.
            if ((DateTime.Now - lastUpdateTime).TotalSeconds < 1)
                return; // only send data for the boat about every second
            var location = model.Location;
            var record = new IntervalData
            {
                Speed = model.Speed,
                HeartRate = model.HeartRate,
                Check = model.Check,
                Bounce = model.Bounce,
                StrokeRate = model.StrokeRate,
                MetersPerStroke = model.MetersPerStroke,
                Latitude = location?.Latitude ?? double.NaN,
                Longitude = location?.Longitude ?? double.NaN,
                Distance = segment.Distance,
                ElapsedTime = (float)segment.Timer.ElapsedTime.TotalSeconds,
                DistanceTime = (float)segment.DistanceTime.TotalSeconds,
                StrokeCount = segment.StrokeCount,
                IsTimerRunning = segment.IsTimerRunning
            };
            // Set before sending, so a record that SendRecord drops because an insert is busy
            // still restarts the one-second window.
            lastUpdateTime = DateTime.Now;
            SendRecord(record);
        }

        internal void IntervalEnd()
        {
            var model = Model.Instance;
            var segment = model.CurrentWorkout.CurrentSegment;
            var location = model.Location;
            var record = new IntervalEnd
            {
                Speed = model.Speed,
                HeartRate = model.HeartRate,
                Check = model.Check,
                Bounce = model.Bounce,
                StrokeRate = model.StrokeRate,
                MetersPerStroke = model.MetersPerStroke,
                Latitude = location?.Latitude ?? double.NaN,
                Longitude = location?.Longitude ?? double.NaN,
                Distance = segment.Distance,
                ElapsedTime = (float)segment.Timer.ElapsedTime.TotalSeconds,
                DistanceTime = (float)segment.DistanceTime.TotalSeconds,
                StrokeCount = segment.StrokeCount,
                AverageHeartRate = segment.AvgHR,
                MaxHeartRate = segment.MaxHR,
                AverageStrokeRate = segment.AvgStrokeRate,
                MaxStrokeRate = segment.MaxStrokeRate
            };
            SendRecord(record);
        }

        private void SetCommonData(CommonData common)
        {
            common.BoatName = unitName;
            // With group "A" and private id "B", this is "A;B".
            common.GroupPassword = groupName + ";" + privateId;
            common.Timestamp = DateTimeOffset.Now;
            common.PracticeStartTime = Model.Instance.PracticeStartTime;
        }

        /// <summary>
        /// Callers that do not await this method fire and forget; exceptions never escape because
        /// they are caught here.
        /// </summary>
        private async Task SendRecord<T>(T record) where T : CommonData
        {
            if (record is IntervalData && busyCount > 0) return; // never wait - race conditions are OK
            try
            {
                SetCommonData(record);
                // Counted only after the common fields are set, just before the insert begins.
                Interlocked.Increment(ref busyCount);
                await MobileService.GetTable<T>().InsertAsync(record, insertParams);
            }
            catch (Exception)
            {
                // Any exception from stamping or inserting is handed to the caller-supplied
                // action.
                failureAction();
            }
            finally
            {
                Interlocked.Decrement(ref busyCount);
            }
        }
        #endregion

    }
}
