/*
 * Shows the live workout screen as a table of up to five data rows, with a coloured title bar,
 * Start/Stop and Skip buttons, and a pinch-or-broadcast screen lock. BuildView inflates the layout
 * and wires every widget. It creates one DataRowBinder per entry in Model.Instance.DataRows and
 * gives each a height weight. Between OnResume and OnPause the fragment listens to
 * Model.Instance.PropertyChanged and an "unlock-screen" local broadcast. Timer, workout and row
 * changes then flow into the title bar, the buttons, the row visibility, the lock overlay and the
 * sound playback. Long-pressing a row opens a dialog whose choices are written back into that
 * row's DataRow and saved through the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AndroidX.Fragment.App;
using Android.Views;
using AndroidX.LocalBroadcastManager.Content;
using Xam.Plugin.Mixpanel.Android;
using Android.Media;
using Android.Graphics.Drawables;

namespace WelvoTor.CrewNerd.Fragments
{
	public class RowTabFragment : Fragment, ScaleGestureDetector.IOnScaleGestureListener
	{
		readonly string TAG = typeof(RowTabFragment).Name;

		/// <summary>
		/// Fixed number of row slots in the layout; rows, horizontalRules and rowIds are all sized
		/// to match it.
		/// </summary>
		private const int AbsoluteMaxRows = 5;
		/// <summary>
		/// One binder per model row currently drawn; rebuilt on every BuildView.
		/// </summary>
		private List<Controls.DataRowBinder> rowBinders;
		private LayoutInflater inflater;
		private ViewGroup container;
		private Android.Widget.TableLayout table;
        private Android.Widget.TableRow[] rows;
        private View[] horizontalRules;

        private Android.Widget.RelativeLayout titleBar;
        private Android.Widget.Button btnStart;
        private Android.Widget.Button btnSkip;
        private Android.Widget.TextView textTitle;
		private Android.Widget.ImageView imageUpload;

        private Android.Widget.TextView touchOverlay;
        private ScaleGestureDetector scaleGestureDetector;
        /// <summary>
        /// Product of the ScaleFactor values seen during the current pinch gesture; reset to 1 when
        /// a gesture begins.
        /// </summary>
        private float cumulativePinchScale = 1.0f;
        private UnlockEventReceiver unlockEventReceiver;

        private SoundPool soundPool;
        private int warningSoundId;
        private int stopSoundId;

		private readonly ColorDrawable darkYellow = new ColorDrawable(Android.Graphics.Color.DarkOrange);
        private readonly ColorDrawable darkRed = new ColorDrawable(Android.Graphics.Color.DarkRed);
        private readonly ColorDrawable darkGreen = new ColorDrawable(Android.Graphics.Color.DarkGreen);

        /// <summary>
        /// Layout ids of the five TableRow slots, in display order; index i here becomes the row's
        /// Tag and its index into Model.Instance.DataRows.
        /// </summary>
        private readonly int[] rowIds = { Resource.Id.tableRow1, Resource.Id.tableRow2, Resource.Id.tableRow3, Resource.Id.tableRow4, Resource.Id.tableRow5 };

        public class UnlockEventReceiver : Android.Content.BroadcastReceiver {
            private Action onReceiveHandler;

            /// <summary>
            /// The handler runs on every broadcast the receiver is registered for; the fragment
            /// registers it only for "unlock-screen" while resumed.
            /// </summary>
            public UnlockEventReceiver(Action receiveHandler) {
                onReceiveHandler = receiveHandler;
            }

            public override void OnReceive(Android.Content.Context context, Android.Content.Intent intent) {
                onReceiveHandler.Invoke();
            }
        }

        /// <summary>
        /// Prepares state that outlives the view: a two-stream SoundPool with the warning and stop
        /// sounds, and the unlock receiver. The receiver's handler does nothing unless the overlay
        /// is currently showing.
        /// </summary>
        public override void OnCreate(Android.OS.Bundle savedInstanceState)
		{
			Android.Util.Log.Info(TAG, "RowTabTabFragment: OnCreate");
			base.OnCreate(savedInstanceState);

            soundPool = new SoundPool.Builder().SetMaxStreams(2).Build();
            warningSoundId = soundPool.Load(Activity, Resource.Raw.warning, 1);
            stopSoundId = soundPool.Load(Activity, Resource.Raw.stop, 1);

            unlockEventReceiver = new UnlockEventReceiver(() => {
                if (IsScreenLocked) {
                    UnlockScreen();
                }
            });
        }

        /// <summary>
        /// Keeps the inflater and container in fields because BuildView and PrepareRowConfigView
        /// use them outside this callback.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Android.OS.Bundle savedInstanceState)
		{
			Android.Util.Log.Info(TAG, "RowTabFragment: OnCreateView");
			this.inflater = inflater;
			this.container = container;

            View v = BuildView();
            v.ImportantForAccessibility = ImportantForAccessibility.No;
            v.SetAccessibilityDelegate(new View.AccessibilityDelegate());

			return v;
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
			base.OnConfigurationChanged(newConfig);
            // Records the display rotation in the shared model after each configuration change.
            Model.Instance.CurrentOrientation = Activity.WindowManager.DefaultDisplay.Rotation;
        }

		/// <summary>
		/// Reattaches to the model and syncs every piece of UI to the current model state. Changes
		/// made while paused raised no events, so the UI must catch up here.
		/// </summary>
		public override void OnResume()
		{
			base.OnResume();

			Android.Util.Log.Info(TAG, "RowTabFragment: OnResume");

			// The screen is kept awake only while this fragment is resumed; OnPause clears the
			// flag again.
			Activity.Window.AddFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
			Model.Instance.PropertyChanged += ModelPropertyChanged;

			SetRowVisibility();
			SetButtonState();
			SetTitleBarState();
            // Runs after the row and button updates so that the rows' long-click state is set last
            // by the lock logic.
            SetLockedState();
            LocalBroadcastManager.GetInstance(Activity).RegisterReceiver(unlockEventReceiver, new Android.Content.IntentFilter("unlock-screen"));

            // The upload icon is shown if either kind of tracking is on and removed from layout
            // otherwise; ModelPropertyChanged keeps it current.
            imageUpload.Visibility = (Model.Instance.LiveTrackingEnabled || Model.Instance.ICrewTrackingEnabled) ? ViewStates.Visible : ViewStates.Gone;
		}

		/// <summary>
		/// Undoes OnResume's registrations, so no model events or unlock broadcasts reach this
		/// fragment while it is paused.
		/// </summary>
		public override void OnPause()
		{
            LocalBroadcastManager.GetInstance(Activity).UnregisterReceiver(unlockEventReceiver);

			base.OnPause();

			Android.Util.Log.Info(TAG, "RowTabFragment: OnPause");

            Activity.Window.ClearFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
			Model.Instance.PropertyChanged -= ModelPropertyChanged;
		}

		/// <summary>
		/// Inflates the layout and looks up all five row slots and rules. Only the first
		/// DataRows.Count slots get a binder and a visible rule inserted into the table. Any
		/// earlier binders are disposed first, so a rebuilt view leaves no binder bound to a stale
		/// row.
		/// </summary>
		private View BuildView()
		{
			View v = inflater.Inflate(Resource.Layout.view_main_rows_fragment, container, false);
            v.ImportantForAccessibility = ImportantForAccessibility.No;
            v.SetAccessibilityDelegate(new View.AccessibilityDelegate());

            imageUpload = v.FindViewById<Android.Widget.ImageView>(Resource.Id.imageView_import);

            btnStart = v.FindViewById<Android.Widget.Button>(Resource.Id.button_start);
			// After the model toggles start/stop, the button state is refreshed at once rather
			// than waiting for a model event.
			btnStart.Click += delegate (object sender, EventArgs e)
			{
				Model.Instance.StartStopPressed();
                SetButtonState();
            };

			btnSkip = v.FindViewById<Android.Widget.Button>(Resource.Id.button_skip);
			btnSkip.Click += delegate (object sender, EventArgs e) {
				SkipClicked();
			};

            titleBar = v.FindViewById<Android.Widget.RelativeLayout>(Resource.Id.titleBar);

            textTitle = v.FindViewById<Android.Widget.TextView>(Resource.Id.textView_title);

            // Create table
            table = v.FindViewById<Android.Widget.TableLayout>(Resource.Id.tablelayout_main);

            Android.Graphics.Point size = new Android.Graphics.Point();
			Activity.WindowManager.DefaultDisplay.GetSize(size);
			int screenWidth = size.X;

            // The table width is pinned to the display width in pixels measured at build time; a
            // later rotation needs a rebuild to change it.
            table.LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(screenWidth, Android.Widget.LinearLayout.LayoutParams.MatchParent);
            table.Click += (object sender, EventArgs e) => {
                HandleCoachModeTap();
            };

            touchOverlay = v.FindViewById<Android.Widget.TextView>(Resource.Id.text_touch_overlay);
            // Every touch on the overlay is passed to the scale detector; while the overlay is
            // visible it covers the table, so a pinch is the only gesture acted on.
            touchOverlay.Touch += (object sender, View.TouchEventArgs e) => {
                scaleGestureDetector.OnTouchEvent(e.Event);
            };

            scaleGestureDetector = new ScaleGestureDetector(Activity, this);

            touchOverlay.Visibility = ViewStates.Gone;

            rows = new Android.Widget.TableRow[AbsoluteMaxRows];
            horizontalRules = new View[AbsoluteMaxRows];
			// The binders of an earlier view stop following their rows before new ones are made.
			rowBinders?.ForEach(rowBinder => rowBinder.Dispose());
			rowBinders = new List<Controls.DataRowBinder>();
			// All five slots are wired, even those beyond DataRows.Count, so SetRowVisibility can
			// later show or hide any of them.
			for (int i = 0; i < rows.Length; i++)
			{
                // Create row
                rows[i] = v.FindViewById<Android.Widget.TableRow>(rowIds[i]);
				// The slot index stored as Tag is how ShowRowConfig, PrepareRowConfigView and
				// SaveRowSettings find the matching DataRow.
				rows[i].Tag = i;
				rows[i].LongClick += (object sender, View.LongClickEventArgs args) => {
					ShowRowConfig(sender, args);
				};
                rows[i].Click += (object sender, EventArgs e) => {
                    HandleCoachModeTap();
                };

				horizontalRules[i] = inflater.Inflate(Resource.Layout.view_horizontal_rule, container, false);
                horizontalRules[i].ImportantForAccessibility = ImportantForAccessibility.No;
                horizontalRules[i].SetAccessibilityDelegate(new View.AccessibilityDelegate());
                horizontalRules[i].Click += (object sender, EventArgs e) => {
                    HandleCoachModeTap();
                };
				// Rules are black when SunlightDisplay is on and white otherwise; the colour is
				// read only here, so a settings change shows after a rebuild.
				Android.Graphics.Color ruleColor = Model.Instance.Settings.SunlightDisplay ? Android.Graphics.Color.Black : Android.Graphics.Color.White;
				horizontalRules[i].FindViewById<Android.Widget.LinearLayout>(Resource.Id.left).SetBackgroundColor(ruleColor);
                horizontalRules[i].FindViewById<Android.Widget.LinearLayout>(Resource.Id.center).SetBackgroundColor(ruleColor);
                horizontalRules[i].FindViewById<Android.Widget.LinearLayout>(Resource.Id.right).SetBackgroundColor(ruleColor);
            }

            // Create layouts
            float totalWeight = 0f;
			float totalItems = 0f;
			for (int i = 0; i < Model.Instance.DataRows.Count; i++)
			{
				// Double-height rows count 1 item and single rows count 1.3. For three rows with
				// one double: totalItems = 1 + 1.3 + 1.3 = 3.6.
				totalItems += Model.Instance.DataRows[i].DoubleHeight ? 1f : 1.3f;
				totalWeight += Model.Instance.DataRows[i].DoubleHeight ? 2 : 1;
			}
            // Scales the weights so they sum to the row count. With the example above, normWeight
            // = 3 / 3.6 ≈ 0.833.
            float normWeight = (Model.Instance.DataRows.Count) / totalItems;

            for (int i = 0; i < Model.Instance.DataRows.Count; i++)
			{
				// Continuing the example, the double row gets weight 0.833 and each single row
				// gets 1.083, giving a total of 3.0.
				float weight = Model.Instance.DataRows[i].DoubleHeight ? 1f * normWeight : 1.3f * normWeight;
				Controls.DataRowBinder rowBinder = new Controls.DataRowBinder(Activity, inflater, Model.Instance.DataRows[i], rows[i], weight);
				rowBinders.Add(rowBinder);
				// Rows sit at even child positions, so index i*2+1 puts rule i right after row i.
				// For i = 0 the rule goes at position 1; once it is in, row 2 is at position 2, so
				// rule 1 goes at position 3.
				table.AddView(horizontalRules[i], i * 2 + 1);
			}

			return v;
        }

        /// <summary>
        /// The product drops below 1 as the fingers move together. For factors 0.8, 0.7 and 0.6 the
        /// product is 0.336, which is below 0.4 and unlocks. When volume-button unlocking is set,
        /// pinches never unlock.
        /// </summary>
        public bool OnScale(ScaleGestureDetector detector) {
            cumulativePinchScale *= detector.ScaleFactor;
            // zoom in - unlock
            if (!Model.Instance.Settings.UnlockWithVolumeButtons && cumulativePinchScale < 0.4) {
                UnlockScreen();
            }
            return true;
        }

        public bool OnScaleBegin(ScaleGestureDetector detector) {
            // Each new gesture starts from 1 so earlier pinches don't add up toward the threshold.
            cumulativePinchScale = 1.0f;
            return true;
        }

        public void OnScaleEnd(ScaleGestureDetector detector) {

        }

        /// <summary>
        /// Locking hides the action bar, stops page swiping and shows the overlay; the visible
        /// overlay is itself the locked flag read by IsScreenLocked.
        /// </summary>
        private void LockScreen() {
            ((MainActivity)Activity).SupportActionBar.Hide();
            ((MainActivity)Activity).ViewPager.IsLocked = true;
            touchOverlay.Visibility = ViewStates.Visible;
            SetRowsClickable(false);
        }

        private void UnlockScreen() {
            ((MainActivity)Activity).SupportActionBar.Show();
            ((MainActivity)Activity).ViewPager.IsLocked = false;
            touchOverlay.Visibility = ViewStates.Gone;
            SetRowsClickable(true);
        }

        /// <summary>
        /// Sets the overlay hint first, then applies three rules in order. With the lock feature
        /// off, the screen is always unlocked. A running timer locks. Any other timer state unlocks
        /// unless a manual unlock is required.
        /// </summary>
        private void SetLockedState() {
            touchOverlay.Text = Model.Instance.Settings.UnlockWithVolumeButtons ? "Press volume up/down to unlock" : "Pinch anywhere to unlock screen";
            if (!(Model.Instance.Settings.LockScreenEnabled)) {
                UnlockScreen();
                return;
            }
            if (!IsScreenLocked && Model.Instance.TimerState == Common.TimerState.Running) {
                LockScreen();
            }
            if (IsScreenLocked && Model.Instance.TimerState != Common.TimerState.Running && !Model.Instance.Settings.RequireManualUnlock) {
                UnlockScreen();
            }
        }

        public bool IsScreenLocked {
            get {
                // Reports false until BuildView has created the overlay, so the unlock receiver
                // does nothing before then.
                return touchOverlay != null && touchOverlay.Visibility == ViewStates.Visible;
            }
        }

        /// <summary>
        /// Coach mode forces long-click on, so rows stay configurable even while locked.
        /// </summary>
        private void SetRowsClickable(bool isClickable) {
            // can't be clickable while screen is locked or everything is busted. flex that extra logic 
            if (Model.Instance.Settings.CoachModeEnabled) {
                isClickable = true;
            }
            for (int i = 0; i < rows.Length; i++) {
                rows[i].LongClickable = isClickable;
            }
        }

        /// <summary>
        /// In coach mode a tap on the table, a row or a rule is reported to the model as a stroke
        /// at the model's current time.
        /// </summary>
        private void HandleCoachModeTap() {
            if (Model.Instance.Settings.CoachModeEnabled) {
                Model.Instance.StrokeDetected(Model.Instance.Now);
            }
        }

		public void SetRowVisibility()
		{
            // Returns early until BuildView has filled the arrays, since model events or OnResume
            // may come first.
            if (rows == null || horizontalRules == null) {
                return;
            }
			for (int i = 0; i < rows.Length; i++)
			{
                // A slot is shown only when a model row exists for it; its rule gets the same
                // state. With three model rows, slots 0 to 2 are visible and 3 and 4 are gone.
                ViewStates newVis = i < Model.Instance.DataRows.Count ? ViewStates.Visible : ViewStates.Gone;
                rows[i].Visibility = newVis;
                horizontalRules[i].Visibility = newVis;
            }
		}

		/// <summary>
		/// Routes each model property change to the parts of the UI that depend on it. Property
		/// names not listed here are ignored.
		/// </summary>
		private void ModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(Model.TimerState):
                    SetTitleBarState();
                    SetButtonState();
                    SetLockedState();
                    break;
                case nameof(Model.WorkoutName):
                    SetTitleBarState();
                    break;
				case nameof(Model.ICrewTrackingEnabled):
				case nameof(Model.LiveTrackingEnabled):
                    imageUpload.Visibility = (Model.Instance.LiveTrackingEnabled || Model.Instance.ICrewTrackingEnabled) ? ViewStates.Visible : ViewStates.Gone;
                    break;
				case nameof(Model.IntervalNumber):
					SetButtonState();
					break;
				// Only visibility is refreshed on a row count change; binders are not rebuilt
				// here, so rows beyond the bound ones show unbound content until the view is
				// rebuilt.
				case nameof(Model.DataRows):
					SetRowVisibility();
					break;
                case nameof(Model.PlayWarningSound):
                    if (Model.Instance.Settings.SoundsEnabled) {
                        // Plays at full volume on both channels, priority 1, with no loop and
                        // normal rate, and only when sounds are enabled.
                        soundPool.Play(warningSoundId, 1, 1, 1, 0, 1);
                    }
                    break;
                case nameof(Model.PlayStopSound):
                    if (Model.Instance.Settings.SoundsEnabled) {
                        soundPool.Play(stopSoundId, 1, 1, 1, 0, 1);
                    }
                    break;
			}
		}

		/// <summary>
		/// Colours the title bar by timer state: darkYellow (dark orange) when paused, dark green
		/// when running and dark red when stopped. It then shows the workout name.
		/// </summary>
		private void SetTitleBarState()
		{
			switch (Model.Instance.TimerState)
			{
				case Common.TimerState.Paused:
					titleBar.Background = darkYellow;
                    // With LockOrientation.TimerActive, rotation is frozen while paused or running and
                    // released again when stopped.
                    if (Model.Instance.Settings.LockOrientation == Common.LockOrientation.TimerActive) {
                        Activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Nosensor;
                    }
					break;
				case Common.TimerState.Running:
					titleBar.Background = darkGreen;
                    if (Model.Instance.Settings.LockOrientation == Common.LockOrientation.TimerActive) {
                        Activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Nosensor;
                    }
                    break;
				case Common.TimerState.Stopped:
					titleBar.Background = darkRed;
                    if (Model.Instance.Settings.LockOrientation == Common.LockOrientation.TimerActive) {
                        Activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Unspecified;
                    }
                    break;
			}
			textTitle.Text = Model.Instance.WorkoutName;
		}

		/// <summary>
		/// The start button reads "Start" only when stopped. A segment that has finished with
		/// nothing left to advance to disables Start and leaves Skip as the only action.
		/// </summary>
		private void SetButtonState()
		{
			if (Model.Instance.TimerState == Common.TimerState.Stopped)
			{
				btnStart.Text = "Start";
			}
			else
			{
				btnStart.Text = "Stop";
			}

			bool hasSegmentFinished = Model.Instance.CurrentWorkout.CurrentSegment.HasFinished && !Model.Instance.CurrentWorkout.CanAdvanceSegment;
			btnStart.Enabled = !hasSegmentFinished;

			// Skip is enabled whenever advancing is possible or the segment is finished; its label
			// comes from the model and decides what SkipClicked does.
			btnSkip.Enabled = Model.Instance.CurrentWorkout.CanAdvanceSegment || hasSegmentFinished;
			btnSkip.Text = Model.Instance.SkipButtonText;
		}

        /// <summary>
        /// "Reset" and "Skip" go straight to the model. Any other label offers to repeat the
        /// current workout after a chosen countdown of 0, 15 or 30 seconds.
        /// </summary>
        private void SkipClicked()
        {
            if (btnSkip.Text == "Reset" || btnSkip.Text == "Skip") {
                Model.Instance.SkipPressed();
                return;
            }

            AndroidX.AppCompat.App.AlertDialog countdownDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(Activity)
                .SetTitle(Model.Instance.CurrentWorkout.Provider.Name)
                .SetIcon(Resource.Drawable.icon)
                .SetMessage("Select countdown for workout...")
                .SetNeutralButton("None", (s, e) => { RepeatWorkout(0); })
                .SetNegativeButton("15 seconds", (s, e) => { RepeatWorkout(15); })
                .SetPositiveButton("30 seconds", (s, e) => { RepeatWorkout(30); })
                .SetCancelable(true)
                .Create();

            countdownDialog.Show();

            // The dialog's buttons are looked up after Show and enlarged to 28.
            countdownDialog.GetButton((int)Android.Content.DialogButtonType.Neutral).TextSize = 28;
            countdownDialog.GetButton((int)Android.Content.DialogButtonType.Negative).TextSize = 28;
            countdownDialog.GetButton((int)Android.Content.DialogButtonType.Positive).TextSize = 28;
        }

        /// <summary>
        /// Starts a new Workout from a clone of the current provider with the chosen countdown in
        /// seconds. The tracking event is sent first and is skipped when there is no Mixpanel
        /// instance.
        /// </summary>
        private void RepeatWorkout(int countdown)
        {
            // Copy the workout from the one we're executing to restart it
            ISegmentProvider repeater = Model.Instance.CurrentWorkout.Provider.Clone();

            Model.Instance.MixpanelAPI?.TrackMap("StartWorkout", new Dictionary<string, Java.Lang.Object> {
                        { "WorkoutName", repeater.Name },
                        { "Countdown", countdown },
                        { "IsCustomCourse", false },
                        { "IsDefault", false },
                        { "IsRepeat", true },
                        { "LocationAccuracy", Model.Instance.Location?.Accuracy ?? -1d },
                        { "Orientation", Model.Instance.IsPortrait ? "Portrait" : "Landscape" },
                        { "NumRows", Model.Instance.DataRows.Count },
                        { "DataCells", Model.Instance.DataCellTypes.ToArray() }
                    });

            Workout repeatedWorkout = new Workout(repeater, countdown);
            Model.Instance.StartWorkout(repeatedWorkout);
        }

		/// <summary>
		/// Opens the settings dialog for the long-pressed row. Cancel discards the edits; Save
		/// passes the same row and dialog view to SaveRowSettings.
		/// </summary>
		private void ShowRowConfig(object sender, View.LongClickEventArgs args)
		{
            Model.Instance.MixpanelAPI?.Track("ShowRowConfig");

            // Get the row
            Android.Widget.TableRow row = (Android.Widget.TableRow)sender;
            View rowDialogView = PrepareRowConfigView(row);

			AndroidX.AppCompat.App.AlertDialog rowDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(Activity)
				   .SetView(rowDialogView)
				   .SetTitle("Row settings")
				   .SetIcon(Resource.Drawable.icon)
				   .SetPositiveButton("Save", (s, e) => { SaveRowSettings(row, rowDialogView); })
				   .SetNegativeButton("Cancel", (s, e) => { })
				   .SetCancelable(true)
			       .Create();
            rowDialog.RequestWindowFeature(65);
            rowDialog.Show();
		}

        /// <summary>
        /// Builds the dialog content from the row's current settings. The left picker shows
        /// DataRow.DataNames and uses the CellContents value directly as its index. The right
        /// picker has "None" inserted at index 0, so every entry is shifted by one.
        /// </summary>
        private View PrepareRowConfigView(Android.Widget.TableRow tableRow)
        {
			int index = (int)tableRow.Tag;
			DataRow row = Model.Instance.DataRows[index];

            View rowDialogView = inflater.Inflate(Resource.Layout.view_rowconfig, null, false);
            rowDialogView.ImportantForAccessibility = ImportantForAccessibility.No;
            rowDialogView.SetAccessibilityDelegate(new View.AccessibilityDelegate());
            Android.Widget.NumberPicker numLeftPicker = rowDialogView.FindViewById<Android.Widget.NumberPicker>(Resource.Id.numberPicker_left);
            Android.Widget.NumberPicker numRightPicker = rowDialogView.FindViewById<Android.Widget.NumberPicker>(Resource.Id.numberPicker_right);

            // select current row configuration
            rowDialogView.FindViewById<Android.Widget.RadioButton>(Resource.Id.radioButton_single).Checked = !row.DoubleHeight;
            rowDialogView.FindViewById<Android.Widget.RadioButton>(Resource.Id.radioButton_double).Checked = row.DoubleHeight;

            // NumberPicker requires String[] for displayed values
            List<string> options = new List<string>(DataRow.DataNames);
            numLeftPicker.SetDisplayedValues(options.ToArray());

            numLeftPicker.MinValue = 0;
            numLeftPicker.MaxValue = options.Count - 1;
            numLeftPicker.WrapSelectorWheel = true;
            numLeftPicker.DescendantFocusability = DescendantFocusability.BlockDescendants; // disable keyboard input

            // And set the default value
            numLeftPicker.Value = (int)row.LeftContents;

            List<string> rightOptions = new List<string>(DataRow.DataNames);
            rightOptions.Insert(0, "None");
            numRightPicker.SetDisplayedValues(rightOptions.ToArray());
            numRightPicker.MinValue = 0;
            numRightPicker.MaxValue = rightOptions.Count - 1;
            numRightPicker.WrapSelectorWheel = true;

            numRightPicker.DescendantFocusability = DescendantFocusability.BlockDescendants; // disable keyboard input

            // And set the default value
            if (row.TwoColumn)
            {
                // The +1 skips the "None" slot: a RightContents value of 2 selects picker position
                // 3.
                numRightPicker.Value = 1 + (int)row.RightContents;
                return rowDialogView;
            }

            // Single-column rows select "None".
            numRightPicker.Value = 0;
            return rowDialogView;
        }

        /// <summary>
        /// Writes the dialog choices back into the model row and saves. The slot index is checked
        /// against the row count first, since rows may have been removed while the dialog was open.
        /// </summary>
        private void SaveRowSettings(Android.Widget.TableRow tableRow, View rowConfigView)
		{
            Model.Instance.MixpanelAPI?.Track("UpdateRowConfig");

			// Get the row index
			int index = (int)tableRow.Tag;
			if (index >= Model.Instance.DataRows.Count)
			{
				return;
			}

			DataRow row = Model.Instance.DataRows[index];
			bool hadDoubleHeight = row.DoubleHeight;

            Android.Widget.NumberPicker numLeftPicker = rowConfigView.FindViewById<Android.Widget.NumberPicker>(Resource.Id.numberPicker_left);
            Android.Widget.NumberPicker numRightPicker = rowConfigView.FindViewById<Android.Widget.NumberPicker>(Resource.Id.numberPicker_right);
            Android.Widget.RadioButton RadButton_single = rowConfigView.FindViewById<Android.Widget.RadioButton>(Resource.Id.radioButton_single);
            
            row.DoubleHeight = !RadButton_single.Checked;
            row.LeftContents = (CellContents)numLeftPicker.Value;

            // Undoes the offset from PrepareRowConfigView: position 3 stores CellContents 2.
            // Position 0 only clears TwoColumn and leaves RightContents as it was.
            if (numRightPicker.Value > 0) {
                row.RightContents = (CellContents)(numRightPicker.Value - 1);
                row.TwoColumn = true;
            }
            else {
                row.TwoColumn = false;
            }

			// Settings are saved before any redraw, so the redraw works from the stored values.
			Model.Instance.SaveRowSettings();

			// redraw entire table if we switch row from single to double (or vice versa)
			if (hadDoubleHeight != row.DoubleHeight)
			{
				((MainActivity)Activity).RunTableRedrawHack();
				// A height change alters every row's weight in BuildView, so the whole table goes
				// through the activity's redraw. Left or right content changes take no redraw
				// here.
				return;
			}
		}
	}
}
