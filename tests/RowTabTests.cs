using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Graphics.Drawables;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Widget;
using Device;
using WelvoTor.CrewNerd;
using DurationType = WelvoTor.CrewNerd.Common.DurationType;
using Xunit;

namespace WelvoTor.Tests
{
	public class RowTabTests : EngineTest
	{
		/// <summary>
		/// The app started afresh in evaluation mode, showing the Row tab with a new workout.
		/// </summary>
		static void StartRowTab(ISegmentProvider workout)
		{
			Model.StartWorkout(new Workout(workout));
			Phone.Start();
			Phone.Tap("btnEvaluate");
			Phone.PressDialogButton("Let's Go!");
			// An earlier test may have used up the evaluation time.
			Model.TrialUseExpired = false;
		}

		static string TitleBarColor => ((ColorDrawable)Phone.View<RelativeLayout>(Resource.Id.titleBar).Background).Color.ToString();

		static string StartButton => Phone.View<Button>(Resource.Id.button_start).Text;

		/// <summary>Row 2 as the screen prints it: its cells' values and subtitles.</summary>
		static string SecondRowOnScreen
		{
			get
			{
				var screen = Phone.Screen();
				var start = screen.IndexOf("tableRow2 TableRow");
				return screen.Substring(start, screen.IndexOf("tableRow3", start) - start);
			}
		}

		[Fact]
		public void StartAndStopFlipTheTitleBarAndTheButton()
		{
			// 20 s pieces with 30 s rests, as the Workouts tab would start them.
			StartRowTab(new IntervalProvider(DurationType.Time, 20, 30));
			Assert.Equal(("DarkRed", "Start"), (TitleBarColor, StartButton));
			var played = SoundPool.Played.Count;

			Phone.Tap("button_start");
			Assert.Equal(("DarkGreen", "Stop"), (TitleBarColor, StartButton));

			// The piece ends before a rest (stop sound); the rest warns with 16 s left.
			Feed(Rowing, 0, 40000);
			Phone.Settle();
			Assert.Equal(new[] { "stop", "warning" }, SoundPool.Played.Skip(played));

			Phone.Tap("button_start");
			Assert.Equal(("DarkRed", "Start"), (TitleBarColor, StartButton));
		}

		[Fact]
		public void SavedRowConfigurationIsShownAndReadBack()
		{
			StartRowTab(new JustRowProvider());
			try
			{
				Phone.LongTap("tableRow2");
				Phone.Tap("radioButton_double");
				Phone.Pick("numberPicker_left", "Stroke Rate");
				Phone.Pick("numberPicker_right", "Heart Rate");
				Phone.PressDialogButton("Save");
				Assert.Matches("(?s)\"spm\".*\"bpm\"", SecondRowOnScreen);

				var saved = Model.DataRows[1];
				StartRowTab(new JustRowProvider());
				var row = Model.DataRows[1];
				Assert.NotSame(saved, row);
				Assert.Equal((true, CellContents.StrokeRate, true, CellContents.HeartRate), (row.DoubleHeight, row.LeftContents, row.TwoColumn, row.RightContents));
				Assert.Matches("(?s)\"spm\".*\"bpm\"", SecondRowOnScreen);
			}
			finally
			{
				File.Delete(Path.Combine(Android.App.Application.Context.FilesDir.AbsolutePath, "DataRows.xml"));
			}
		}

		[Fact]
		public void RowsOfAnEarlierRedrawStopFollowingTheirDataRow()
		{
			StartRowTab(new JustRowProvider());
			try
			{
				var before = Phone.View<TableRow>(Resource.Id.tableRow2);
				// A change of height redraws the tab with new rows.
				Phone.LongTap("tableRow2");
				Phone.Tap("radioButton_double");
				Phone.PressDialogButton("Save");
				Assert.NotSame(before, Phone.View<TableRow>(Resource.Id.tableRow2));
				var subtitle = before.FindViewById<TextView>(Resource.Id.Subtitle).Text;

				// A change of contents alone keeps the rows.
				Phone.LongTap("tableRow2");
				Phone.Pick("numberPicker_left", "Stroke Count");
				Phone.PressDialogButton("Save");
				Assert.Contains("\"strokes\"", SecondRowOnScreen);
				Assert.Equal(subtitle, before.FindViewById<TextView>(Resource.Id.Subtitle).Text);
			}
			finally
			{
				File.Delete(Path.Combine(Android.App.Application.Context.FilesDir.AbsolutePath, "DataRows.xml"));
			}
		}

		/// <summary>A data cell's title, fitted to a laid-out size as a size change fits it.</summary>
		class FittedTitle : AutoSizeTest.AutoResizeTextView
		{
			public FittedTitle() : base(Android.App.Application.Context) { }

			public bool Fit(string text, int height, int width) =>
				Task.Run(() => RefitText(text, height, width)).Wait(TimeSpan.FromSeconds(10));
		}

		[Fact]
		public void TitleFitEndsInALowCellAndAtTheMinimumSizeInANarrowOne()
		{
			var title = new FittedTitle();
			Assert.True(title.Fit("1:23.4", 23, 400));
			Assert.Equal(16f, title.TextSize);
			Assert.True(title.Fit("1:23:45.6", 100, 40));
			Assert.Equal(title.MinTextSize, title.TextSize);
		}

		[Fact]
		public void PinchOrVolumeKeyUnlocksTheScreen()
		{
			Model.Settings.LockScreenEnabled = true;
			try
			{
				StartRowTab(new JustRowProvider());
				var overlay = Phone.View<TextView>(Resource.Id.text_touch_overlay);

				Phone.Tap("button_start");
				Assert.Equal(ViewStates.Visible, overlay.Visibility);
				Assert.False(Phone.View<TableRow>(Resource.Id.tableRow2).LongClickable);
				Phone.Pinch("text_touch_overlay", 0.3f);
				Assert.Equal(ViewStates.Gone, overlay.Visibility);

				Phone.Tap("button_start");
				Model.Settings.UnlockWithVolumeButtons = true;
				Phone.Tap("button_start");
				// The overlay now asks for a volume key, and a pinch no longer unlocks.
				Phone.Pinch("text_touch_overlay", 0.3f);
				Assert.Equal(ViewStates.Visible, overlay.Visibility);
				Phone.Key(Keycode.VolumeUp);
				Assert.Equal(ViewStates.Gone, overlay.Visibility);
				Assert.True(((MainActivity)Phone.Foreground).SupportActionBar.IsShowing);
			}
			finally
			{
				Model.Settings.LockScreenEnabled = false;
				Model.Settings.UnlockWithVolumeButtons = false;
			}
		}

		[Fact]
		public void CoachModeTapCountsAStroke()
		{
			Model.Settings.CoachModeEnabled = true;
			try
			{
				StartRowTab(new JustRowProvider());
				Phone.Tap("button_start");

				Phone.Tap("tablelayout_main");
				SystemClock.Advance(TimeSpan.FromSeconds(2));
				Phone.Tap("tableRow1");
				Assert.Equal(2, Model.CurrentWorkout.CurrentSegment.StrokeCount);
			}
			finally
			{
				Model.Settings.CoachModeEnabled = false;
			}
		}
	}
}
