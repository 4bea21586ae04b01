/*
 * Lets the user pick a single time as minutes plus five-second steps and returns it in seconds as
 * an Ok result of type Time. Both pickers recompute Value on change so Save stays disabled at
 * zero, and up navigation finishes with Canceled.
 */
using WelvoTor.CrewNerd.Common;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Speech;
using Android.Runtime;
using Xamarin.Essentials;
using RadioButton = Android.Widget.RadioButton;
using ZXing;
using ZXing.Common;
using Result = Android.App.Result;
using View = Android.Views.View;
using AndroidX.AppCompat.App;

namespace WelvoTor.CrewNerd
{
    [Activity(Label = "Set time", Exported = false)]
    public class EditSingleTimeIntervalActivity : AppCompatActivity
    {
        private readonly string TAG = typeof(EditSingleTimeIntervalActivity).Name;

        NumberPicker pickerMinutes;
        NumberPicker pickerSeconds;
        Button btnSave;

        /// <summary>
        /// Total seconds: minutes times 60 plus the seconds index times 5, so 4 minutes and index 9
        /// (shown as "45") give 285; the largest, 60 minutes and index 11, gives 3655.
        /// </summary>
        int Value { get { return pickerMinutes.Value * 60 + pickerSeconds.Value * 5; } }

        public override bool OnSupportNavigateUp()
        {
            SetResult(Result.Canceled);       // cancel
            Finish();
            return true;
        }

        public override bool OnNavigateUp()
        {
            SetResult(Result.Canceled);       // cancel
            Finish();
            return true;
        }

        protected override void OnCreate(Bundle bundle)
        {
            Android.Util.Log.Info(TAG, "EditSingleTimeIntervalActivity: OnCreate");
            base.OnCreate(bundle);

            if (Model.Instance.Settings.HideStatus)
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // Set our view from the "interval edit" layout resource
            SetContentView(Resource.Layout.interval_edit_single_time);

            pickerMinutes = FindViewById<NumberPicker>(Resource.Id.pickerMinutes);
            pickerSeconds = FindViewById<NumberPicker>(Resource.Id.pickerSeconds);
            btnSave = FindViewById<Button>(Resource.Id.btnSave);

            // Setup the minutes picker
            pickerMinutes.MinValue = 0;
            pickerMinutes.MaxValue = 60;
            pickerMinutes.DescendantFocusability = DescendantFocusability.BlockDescendants;
            pickerMinutes.ValueChanged += (s, a) =>
            {
                btnSave.Enabled = Value > 0;
            };

            // Setup the seconds picker (5 second steps)
            pickerSeconds.SetDisplayedValues(new string[] { "0", "5", "10", "15", "20", "25", "30", "35", "40", "45", "50", "55" });
            pickerSeconds.MinValue = 0;
            // The picker value is an index from 0 to 11 into the labels above, not a number of
            // seconds.
            pickerSeconds.MaxValue = pickerSeconds.GetDisplayedValues().Length - 1;
            pickerSeconds.DescendantFocusability = DescendantFocusability.BlockDescendants;
            pickerSeconds.ValueChanged += (s, a) =>
            {
                btnSave.Enabled = Value > 0;
            };

            // Handle the save button
            btnSave.Click += delegate
            {
                PostResult();
            };

            // Disable until they enter something
            btnSave.Enabled = Value > 0;
        }

        /// <summary>
        /// Forwards permission results to Xamarin.Essentials before the base handler.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnumAttribute] Permission[] grantResults)
        {
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Sends only DurationType and Duration, with no Rest extra, under the same IntervalResult
        /// action as the other interval editors.
        /// </summary>
        private void PostResult()
        {
            Intent data = new Intent("IntervalResult");
            data.PutExtra("DurationType", (int)DurationType.Time);
            data.PutExtra("Duration", Value);
            SetResult(Result.Ok, data);
            Finish();
        }
    }
}
