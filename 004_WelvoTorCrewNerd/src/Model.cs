using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Locations;
using Android.OS;
using Android.Util;
using Android.Views;
using WelvoTor.CrewNerd.Cloud;
using WelvoTor.CrewNerd.Common;
using Xam.Plugin.Mixpanel.Android.MPMetrics;

namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// The app's state: settings, the running workout and the sensors that feed it. Sensor
	/// callbacks arrive on their own threads and screen calls on the UI thread, so every step of
	/// the workout engine runs under one lock; PropertyChanged is raised on the UI thread.
	/// </summary>
	public class Model : INotifyPropertyChanged
	{
		private static readonly string TAG = typeof(Model).Name;

		static Model instance;
		static readonly object instanceLock = new object();

		public static Model Instance
		{
			get
			{
				lock (instanceLock)
				{
					if (instance == null)
					{
						instance = new Model();
						instance.Initialize();
					}
					return instance;
				}
			}
		}

		public static bool IsInDesigner => false;

		readonly object engineLock = new object();
		SynchronizationContext uiContext;
		long clockBase;
		Workout currentWorkout;
		List<GeographicProvider> customCourses;
		string dataRowsPath;
		bool playWarningSound;
		bool playStopSound;
		IHeartRateSensor heartRateSensor;
		VaakaCadenceSensor vaakaSensor;
		bool liveTrackingEnabled;
		bool iCrewTrackingEnabled;
		bool trackingSession;

		// What the screens were last told, so that only changes are raised.
		TimerState lastTimerState = TimerState.Stopped;
		string lastWorkoutName;
		string lastIntervalNumber;

		// Settings come first: much of what Model builds reads them through Instance.
		Model()
		{
			Settings = new Settings();
		}

		/// <summary>
		/// Runs once Instance is set, because the workout and the queues read it.
		/// </summary>
		void Initialize()
		{
			var filesDir = Application.Context.FilesDir.AbsolutePath;
			WorkoutLibraryPath = Path.Combine(filesDir, "WorkoutLibrary.xml");
			PracticeDirectoryPath = Path.Combine(filesDir, "Practices");
			WorkoutDirectoryPath = Path.Combine(filesDir, "Workouts");
			dataRowsPath = Path.Combine(filesDir, "DataRows.xml");
			Directory.CreateDirectory(PracticeDirectoryPath);
			Directory.CreateDirectory(WorkoutDirectoryPath);

			SpeechManager = new SpeechManager();
			History = new History();
			WorkoutLibrary = WorkoutLibrary.Load(WorkoutLibraryPath);
			StartPractice();
			lastWorkoutName = WorkoutName;
			lastIntervalNumber = IntervalNumber;
		}

		/// <summary>
		/// Starts the practice now, with the open-ended workout. The video-sync notice calls it when
		/// "Start Practice" is pressed, which is the official start time in the exported data.
		/// </summary>
		public void StartPractice()
		{
			lock (engineLock)
			{
				// The practice clock starts at 1 ms, because the segment timer reads 0 as "not set".
				clockBase = SystemClock.ElapsedRealtime() - 1;
				PracticeStartTime = new DateTimeOffset(DateTime.UtcNow.Ticks, TimeSpan.Zero);
				PracticeTotalDistance = 0;
				currentWorkout = new Workout(WorkoutLibrary.WorkoutList[0].Clone());
				// Strokes, fixes and timer ticks taken so far are on the earlier practice's clock.
				StrokeQueue = new StrokeQueue();
				if (StrokeMonitor != null)
				{
					StrokeMonitor.Stop();
					LocationMonitor.Stop();
					StartMonitors();
				}
			}
		}

		/// <summary>
		/// Starts the sensors that feed the running workout and reads the row settings back. The
		/// main screen calls it when it starts, on the UI thread, whose context then carries
		/// PropertyChanged.
		/// </summary>
		public void Start()
		{
			lock (engineLock)
			{
				uiContext = SynchronizationContext.Current;
				if (StrokeMonitor == null)
					StartMonitors();
				StartSensors();
				DataRows = LoadDataRows();
				RefreshRows();
				RaisePropertyChanged(nameof(DataRows));
			}
		}

		/// <summary>
		/// Starts the Bluetooth sensors that the settings name and that are not running yet; the
		/// main screen calls it again when it resumes, so that a newly paired sensor is taken up.
		/// </summary>
		public void StartSensors()
		{
			lock (engineLock)
			{
				// The manifest declares the Bluetooth permissions, and the phone grants what it declares.
				HaveBluetoothPermission = true;
				if (heartRateSensor == null)
				{
					heartRateSensor = CreateHeartRateSensor();
					heartRateSensor?.Start(e => HeartRate = e.HeartRate);
				}
				if (vaakaSensor == null && !string.IsNullOrEmpty(Settings.VaakaDeviceAddress))
				{
					vaakaSensor = new VaakaCadenceSensor(VaakaStrokeRateChanged, VaakaConnectionChanged);
					vaakaSensor.Start();
				}

				// Live tracking is asked for in the settings and runs while the allowance lasts; a
				// session under way keeps its client.
				if (!trackingSession)
				{
					bool tracking = Settings.LiveTrackingEnabled && Settings.TrackingHours > 0;
					LiveTrackingClient = tracking ? new AzureClient(Settings.TrackingUnitName, Settings.TrackingGroupName, Settings.TrackingPrivateId, TrackingFailed) : null;
					LiveTrackingEnabled = tracking;
				}
			}
		}

		/// <summary>A record did not reach the table; rowing goes on without it.</summary>
		void TrackingFailed() => Log.Warn(TAG, "Live tracking: a record was not sent");

		/// <summary>
		/// Stops the Bluetooth sensors that Start started; the main screen calls it when it goes away.
		/// </summary>
		public void Stop()
		{
			lock (engineLock)
			{
				heartRateSensor?.Stop();
				heartRateSensor = null;
				vaakaSensor?.Stop();
				vaakaSensor = null;
			}
		}

		/// <summary>
		/// The BLE strap paired in the settings, or else a Zephyr HXM paired with the phone, or none:
		/// without its device either sensor's loop would spin.
		/// </summary>
		IHeartRateSensor CreateHeartRateSensor()
		{
			if (!string.IsNullOrEmpty(Settings.BleHrmDeviceAddress))
				return new HeartRateSensorBle();
			if (BluetoothAdapter.DefaultAdapter?.BondedDevices.Any(d => d.Name?.StartsWith("HXM") == true) == true)
				return new HeartRateSensorZephyr();
			return null;
		}

		void StartMonitors()
		{
			StrokeMonitor = new StrokeMonitor(StrokeDetected, TimerTick);
			LocationMonitor = new LocationMonitor { LocationCallback = LocationChanged };
			StrokeMonitor.Start();
			LocationMonitor.Start();
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public Settings Settings { get; }

		public MixpanelAPI MixpanelAPI { get; set; }

		public Activity Activity { get; set; }

		/// <summary>The app's version, as its package declares it.</summary>
		public string Version => Application.Context.PackageManager.GetPackageInfo(Application.Context.PackageName, 0).VersionName;

		/// <summary>Evaluation mode, set by the subscription check.</summary>
		public bool IsTrial { get; set; }

		/// <summary>The monthly or annual product id, when one of those is the active subscription.</summary>
		public string RecurringSubscriptionSku { get; set; }

		/// <summary>
		/// Set by a segment that has run for more than 10 minutes. In evaluation mode the timer is
		/// then stopped and stays stopped until the app is started again.
		/// </summary>
		public bool TrialUseExpired { get; set; }

		#region Storage

		public string WorkoutLibraryPath { get; private set; }
		public string PracticeDirectoryPath { get; private set; }
		public string WorkoutDirectoryPath { get; private set; }

		public WorkoutLibrary WorkoutLibrary { get; private set; }

		public History History { get; private set; }

		/// <summary>
		/// Re-reads the library, dropping edits that were never saved.
		/// </summary>
		public void ReloadWorkoutLibrary()
		{
			WorkoutLibrary = WorkoutLibrary.Load(WorkoutLibraryPath);
		}

		public void SaveWorkoutLibrary()
		{
			WorkoutLibrary.Save(WorkoutLibraryPath);
		}

		/// <summary>
		/// The courses from courses.kml; read again when GeographicProvider.LoadedCoursesStale is set.
		/// </summary>
		public List<GeographicProvider> CustomCourses
		{
			get
			{
				if (customCourses == null || GeographicProvider.LoadedCoursesStale)
				{
					GeographicProvider.LoadedCoursesStale = false;
					CustomCoursesException = null;
					try
					{
						// No file means no courses.
						customCourses = File.Exists(GeographicProvider.CoursesPath) ? GeographicProvider.LoadCourses() : new List<GeographicProvider>();
					}
					catch (Exception e)
					{
						Log.Warn(TAG, "Courses not loaded: " + e.Message);
						customCourses = new List<GeographicProvider>();
						CustomCoursesException = e;
					}
				}
				return customCourses;
			}
		}

		/// <summary>
		/// Why courses.kml could not be read, or null.
		/// </summary>
		public Exception CustomCoursesException { get; private set; }

		/// <summary>
		/// The Row tab's rows, at most 5, kept in DataRows.xml.
		/// </summary>
		public IList<DataRow> DataRows { get; private set; }

		/// <summary>
		/// The rows as saved, or the default rows when there is no readable file.
		/// </summary>
		List<DataRow> LoadDataRows()
		{
			if (File.Exists(dataRowsPath))
			{
				try
				{
					using (FileStream stream = File.Open(dataRowsPath, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						return (List<DataRow>)new DataContractSerializer(typeof(List<DataRow>)).ReadObject(stream);
					}
				}
				catch (Exception e)
				{
					Log.Warn(TAG, "Unreadable row settings, using the default rows: " + e.Message);
				}
			}
			return new List<DataRow>
			{
				new DataRow(CellContents.ElapsedTime),
				new DataRow(CellContents.Velocity),
				new DataRow(CellContents.StrokeRate, CellContents.Distance),
				new DataRow(CellContents.StrokeCount, CellContents.GpsSignalStrength),
			};
		}

		public void SaveRowSettings()
		{
			lock (engineLock)
			{
				using (FileStream stream = File.Open(dataRowsPath, FileMode.Create, FileAccess.Write))
				{
					new DataContractSerializer(typeof(List<DataRow>)).WriteObject(stream, DataRows);
				}
				RefreshRows();
			}
		}

		/// <summary>The contents of every shown cell, for analytics.</summary>
		public IEnumerable<string> DataCellTypes =>
			DataRows.SelectMany(r => r.TwoColumn ? new[] { r.LeftContents, r.RightContents } : new[] { r.LeftContents }).Select(c => c.ToString());

		/// <summary>
		/// While the timer of a piece that has run is not running, its totals stay as they were;
		/// the cells that show them are drawn in the freeze colour.
		/// </summary>
		public bool IsInFreezeMode => TimerState != TimerState.Running && CurrentWorkout.CurrentSegment.Timer.ElapsedTime > TimeSpan.Zero;

		public static bool ContentFreezes(CellContents contents) =>
			contents == CellContents.ElapsedTime || contents == CellContents.Distance || contents == CellContents.StrokeCount
			|| contents == CellContents.AverageVelocity || contents == CellContents.AverageStrokeRate;

		void RefreshRows()
		{
			foreach (var row in DataRows)
				row.Refresh(this);
		}

		#endregion

		#region Practice clock and sensors

		public DateTimeOffset PracticeStartTime { get; private set; }

		/// <summary>
		/// Milliseconds since the practice started, from the monotonic clock.
		/// </summary>
		public int Now => (int)(SystemClock.ElapsedRealtime() - clockBase);

		public StrokeMonitor StrokeMonitor { get; private set; }
		public LocationMonitor LocationMonitor { get; private set; }
		public StrokeQueue StrokeQueue { get; private set; }
		public SpeechManager SpeechManager { get; private set; }

		public SurfaceOrientation CurrentOrientation { get; set; }
		public bool IsPortrait { get; set; } = true;
		public bool HaveBluetoothPermission { get; set; }


		public float PracticeTotalDistance { get; set; }

		public Location Location { get; private set; }
		public float Speed => LocationMonitor?.Speed ?? 0;
		public int HeartRate { get; set; }
		public int Check => StrokeMonitor?.HorizontalQuality ?? -1;
		public int Bounce => StrokeMonitor?.VerticalQuality ?? -1;
		public float StrokeRate => CurrentWorkout.CurrentSegment.StrokeRate;
		public string MetersPerStroke => CurrentWorkout.CurrentSegment.MetersPerStroke;

		/// <summary>
		/// Whether the Vaaka cadence sensor is connected; then it counts the strokes, and the
		/// stroke-rate units say so.
		/// </summary>
		public bool IsVaakaConnected { get; private set; }

		/// <summary>
		/// 1 (no usable fix) to 6 (within 5 m), from the accuracy of the last fix.
		/// </summary>
		public int GpsSignalStrength
		{
			get
			{
				float accuracy = LocationMonitor == null || LocationMonitor.LastLocation == null ? float.PositiveInfinity : LocationMonitor.LastAccuracy;
				if (accuracy <= 5) return 6;
				if (accuracy <= 10) return 5;
				if (accuracy <= 20) return 4;
				if (accuracy <= 40) return 3;
				if (accuracy <= 60) return 2;
				return 1;
			}
		}

		/// <summary>
		/// A stroke from the accelerometer, or a coach-mode tap at the given practice time.
		/// </summary>
		public void StrokeDetected(int time)
		{
			lock (engineLock)
			{
				// The Vaaka's strokes would be counted twice.
				if (IsVaakaConnected)
					return;
				StrokeQueue.EnqueueStroke(time);
				CurrentWorkout.ProcessStroke(StrokeQueue);
				Update();
			}
		}

		/// <summary>
		/// One stroke from the Vaaka sensor, now, at the rate it measured. Its Stop reports 0, which
		/// is no stroke.
		/// </summary>
		void VaakaStrokeRateChanged(float strokeRate)
		{
			if (strokeRate <= 0)
				return;
			lock (engineLock)
			{
				StrokeQueue.EnqueueVaakaStroke(Now, strokeRate);
				CurrentWorkout.ProcessStroke(StrokeQueue);
				Update();
			}
		}

		/// <summary>The sensor reports on every assignment; the screens hear of changes only.</summary>
		void VaakaConnectionChanged(bool connected)
		{
			if (connected == IsVaakaConnected)
				return;
			IsVaakaConnected = connected;
			RaisePropertyChanged(nameof(IsVaakaConnected));
		}

		void TimerTick(int time)
		{
			lock (engineLock)
			{
				CurrentWorkout.ProcessTimer(StrokeQueue.LastStrokeTime);
				Update();
			}
		}

		void LocationChanged()
		{
			lock (engineLock)
			{
				Location = LocationMonitor.LastLocation;
				CurrentWorkout.ProcessLocation(LocationMonitor);
				Update();
			}
		}

		#endregion

		#region Workout

		public Workout CurrentWorkout
		{
			get { lock (engineLock) return currentWorkout; }
		}

		public TimerState TimerState
		{
			get
			{
				var segment = CurrentWorkout.CurrentSegment;
				if (segment.Timer.IsRunning)
					return TimerState.Running;
				return segment.IsTimerPaused ? TimerState.Paused : TimerState.Stopped;
			}
		}

		/// <summary>
		/// Setting it to false stops the timer (a long rest that the rower asked to skip waits
		/// stopped for confirmation).
		/// </summary>
		public bool TimerEnabled
		{
			get { return CurrentWorkout.CurrentSegment.TimerEnabled; }
			set
			{
				lock (engineLock)
				{
					CurrentWorkout.CurrentSegment.TimerEnabled = value;
					Update();
				}
			}
		}

		public string WorkoutName => CurrentWorkout.Provider.Name;

		public string IntervalNumber => CurrentWorkout.IntervalNumber;

		/// <summary>
		/// "Repeat" once the workout has nothing left, "Reset" (a new piece) for the open-ended
		/// workout, otherwise "Skip".
		/// </summary>
		public string SkipButtonText
		{
			get
			{
				var workout = CurrentWorkout;
				if (workout.CurrentSegment.HasFinished && !workout.CanAdvanceSegment)
					return "Repeat";
				return workout.Provider.IsJustRow ? "Reset" : "Skip";
			}
		}

		public bool LiveTrackingEnabled
		{
			get { return liveTrackingEnabled; }
			set { if (value != liveTrackingEnabled) { liveTrackingEnabled = value; RaisePropertyChanged(); } }
		}

		/// <summary>The other tracking service's flag; nothing in the app turns it on.</summary>
		public bool ICrewTrackingEnabled
		{
			get { return iCrewTrackingEnabled; }
			set { if (value != iCrewTrackingEnabled) { iCrewTrackingEnabled = value; RaisePropertyChanged(); } }
		}

		public AzureClient LiveTrackingClient { get; set; }

		/// <summary>
		/// Makes the given workout current; the one it replaces is stopped and saved.
		/// </summary>
		public void StartWorkout(Workout workout)
		{
			lock (engineLock)
			{
				if (currentWorkout.CurrentSegment.Timer.IsRunning)
					currentWorkout.CurrentSegment.TimerEnabled = false;
				SaveWorkout(currentWorkout);
				currentWorkout = workout;
				Update();
			}
		}

		public void StartStopPressed()
		{
			lock (engineLock)
			{
				var segment = currentWorkout.CurrentSegment;
				if (TimerState == TimerState.Stopped)
				{
					if (IsTrial && TrialUseExpired)
						Log.Info(TAG, "Evaluation time used up: the timer stays stopped until the app is started again");
					else if (!segment.HasFinished)
					{
						// A tracking session runs from Start until the timer stops.
						if (LiveTrackingEnabled)
						{
							LiveTrackingClient.StartSession();
							LiveTrackingClient.SelectWorkout(WorkoutName);
							trackingSession = true;
						}
						segment.TimerEnabled = true;
					}
				}
				else
				{
					segment.TimerEnabled = false;
				}
				Update();
			}
		}

		public void SkipPressed()
		{
			lock (engineLock)
			{
				// A new piece of the open-ended workout only makes sense once this one has run.
				if (currentWorkout.Provider.IsJustRow && currentWorkout.CurrentSegment.Timer.ElapsedTime == TimeSpan.Zero)
					return;
				currentWorkout.ManualSegmentAdvance();
				Update();
			}
		}

		public bool PlayWarningSound
		{
			get { return playWarningSound; }
			set { playWarningSound = value; if (value) RaisePropertyChanged(); }
		}

		public bool PlayStopSound
		{
			get { return playStopSound; }
			set { playStopSound = value; if (value) RaisePropertyChanged(); }
		}

		/// <summary>
		/// After each engine step: holds the evaluation limit, saves a workout whose timer has
		/// stopped, and tells the screens what changed.
		/// </summary>
		void Update()
		{
			var segment = currentWorkout.CurrentSegment;
			if (IsTrial && TrialUseExpired && (segment.TimerEnabled || segment.Timer.IsRunning))
			{
				Log.Info(TAG, "Evaluation time used up: stopping the timer");
				segment.TimerEnabled = false;
			}

			var timerState = TimerState;
			if (timerState != lastTimerState)
			{
				if (timerState == TimerState.Stopped)
				{
					SaveWorkout(currentWorkout);
					// The session's time comes off the allowance; tracking ends when it is used up.
					if (trackingSession)
					{
						trackingSession = false;
						if (LiveTrackingClient.EndSession())
							LiveTrackingEnabled = false;
					}
				}
				lastTimerState = timerState;
				RaisePropertyChanged(nameof(TimerState));
			}

			if (WorkoutName != lastWorkoutName)
			{
				lastWorkoutName = WorkoutName;
				RaisePropertyChanged(nameof(WorkoutName));
			}

			if (IntervalNumber != lastIntervalNumber)
			{
				lastIntervalNumber = IntervalNumber;
				RaisePropertyChanged(nameof(IntervalNumber));
			}

			RefreshRows();
		}

		/// <summary>
		/// Saves a workout that holds something, and its practice, so that History lists both.
		/// </summary>
		void SaveWorkout(Workout workout)
		{
			if (!workout.IsDirty)
				return;
			workout.SaveWorkout();

			var practice = History.GetPracticeAtTime(PracticeStartTime.Ticks);
			bool isNew = practice == null;
			practice ??= new Practice(PracticeStartTime);
			practice.AddWorkout(workout.WorkoutStartTime);
			practice.TotalDistance = PracticeTotalDistance;
			practice.PracticeEndTime = PracticeStartTime + TimeSpan.FromMilliseconds(Now);
			practice.Save();
			if (isNew)
				History.Refresh();
		}

		void RaisePropertyChanged([CallerMemberName] string name = null)
		{
			var args = new PropertyChangedEventArgs(name);
			Post(() => PropertyChanged?.Invoke(this, args));
		}

		/// <summary>Runs the action on the UI thread, or at once before the main screen has started.</summary>
		internal void Post(Action action)
		{
			var context = uiContext;
			if (context == null)
				action();
			else
				context.Post(_ => action(), null);
		}

		#endregion
	}
}
