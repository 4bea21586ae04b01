/*
 * Collects one interval's work duration and rest time and returns them to the caller as an Ok
 * result. The DurationType extra picks the input: Time shows a minutes picker and a five-second
 * picker, while other types show five single-digit pickers read as a whole number. Two radio
 * buttons switch between the duration panel and the rest panel, which starts hidden. Every picker
 * change re-evaluates Duration so Save is enabled only above zero, and PostResult sends the type,
 * duration and rest back as extras.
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
using Java.Lang;
using ZXing.Common;
using Result = Android.App.Result;
using View = Android.Views.View;
using AndroidX.AppCompat.App;

namespace WelvoTor.CrewNerd
{
    [Activity(Label = "Edit interval", Exported = false)]
    public class EditIntervalActivity : AppCompatActivity
    {
        private readonly string TAG = typeof(EditIntervalActivity).Name;

        /// <summary>
        /// Holds whichever of the digit layout or the minutes/seconds layout matches the duration
        /// type; the radio handlers swap it with restLayout.
        /// </summary>
        LinearLayout durationLayout;
        LinearLayout restLayout;
        /// <summary>
        /// Ordered most significant first, pickerDigit5 down to pickerDigit1, which the fold in
        /// Duration relies on.
        /// </summary>
        NumberPicker[] digits;
        NumberPicker pickerRestMinutes;
        NumberPicker pickerRestSeconds;
        NumberPicker pickerWorkMinutes;
        NumberPicker pickerWorkSeconds;
        Button btnSave;
        DurationType durationType;

        /// <summary>
        /// Time is in seconds: minutes times 60 plus the seconds picker index times 5, so 2 minutes
        /// and index 6 (shown as "30") give 150. Other types fold the digits left to right, so
        /// 0,2,0,0,0 gives 2000.
        /// </summary>
        int Duration
        {
            get
            {
                if (durationType == DurationType.Time)
                {
                    return pickerWorkMinutes.Value * 60 + pickerWorkSeconds.Value * 5;
                }else
                {

                    int value = 0;
                    foreach (NumberPicker digit in digits)
                        value = value * 10 + digit.Value;
                    return value;
                }
            }
        }
        /// <summary>
        /// Rest uses the same seconds scheme as a Time duration and is read on save whether or not
        /// the rest panel was ever opened.
        /// </summary>
        int RestTime { get { return pickerRestMinutes.Value * 60 + pickerRestSeconds.Value * 5; } }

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
            Android.Util.Log.Info(TAG, "EditIntervalActivity: OnCreate");
            base.OnCreate(bundle);

            if (Model.Instance.Settings.HideStatus)
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // Set our view from the "edit interval" layout resource
            SetContentView(Resource.Layout.interval_edit);

            RadioButton rbDuration = FindViewById<RadioButton>(Resource.Id.rbDuration);
            RadioButton rbRest = FindViewById<RadioButton>(Resource.Id.rbRest);
            LinearLayout digitsLayout = FindViewById<LinearLayout>(Resource.Id.durationLayout);
            LinearLayout workTimeLayout = FindViewById<LinearLayout>(Resource.Id.restTimeLayout);
            restLayout = FindViewById<LinearLayout>(Resource.Id.restLayout);

            // Reads the type sent by the caller; the layout for the other input type stays gone
            // for the life of the activity.
            durationType = (DurationType)Intent.Extras.GetInt("DurationType");
            if (durationType == DurationType.Time)
            {
                // Time is entered in minutes and 5 second steps
                durationLayout = workTimeLayout;
                digitsLayout.Visibility = ViewStates.Gone;
            }else
            {
                durationLayout = digitsLayout;
                workTimeLayout.Visibility = ViewStates.Gone;
            }
            // The duration panel shows first; the rest panel appears only after the rest radio
            // button is clicked.
            restLayout.Visibility = ViewStates.Gone;
            rbDuration.Click += (s, a) =>
            {
                // Both buttons' checked states are set by hand so exactly one is on, and the
                // matching panel is swapped in.
                rbDuration.Checked = true;
                rbRest.Checked = false;
                durationLayout.Visibility = ViewStates.Visible;
                restLayout.Visibility = ViewStates.Gone;
            };
            rbRest.Click += (s, a) =>
            {
                rbRest.Checked = true;
                rbDuration.Checked = false;
                durationLayout.Visibility = ViewStates.Gone;
                restLayout.Visibility = ViewStates.Visible;
            };

            // Change the units
            TextView tvDurationTitle = FindViewById<TextView>(Resource.Id.tvDurationTitle);
            TextView tvDurationUnits = FindViewById<TextView>(Resource.Id.tvUnits);
            TextView tvDecimal = FindViewById<TextView>(Resource.Id.tvDecimal);
            // Time has no case here, so its title and units stay as the layout defines them.
            switch(durationType)
            {
                case DurationType.Distance:
                    tvDurationTitle.Text = "Distance";
                    tvDurationUnits.Text = Settings.DistanceUnits;
                    // The decimal marker is hidden for meters. Either way the digits still
                    // combine into a plain integer.
                    tvDecimal.Visibility = Model.Instance.Settings.Units == WelvoTor.CrewNerd.Common.Units.Meters ? ViewStates.Gone : ViewStates.Visible;
                    break;
                case DurationType.Strokes:
                    tvDurationTitle.Text = "Strokes";
                    tvDurationUnits.Text = "Str";
                    tvDecimal.Visibility = ViewStates.Gone;
                    break;
            }

            btnSave = FindViewById<Button>(Resource.Id.btnSave);
            btnSave.Click += delegate
            {
                PostResult();
            };

            // Rest time pickers
            pickerRestMinutes = FindViewById<NumberPicker>(Resource.Id.pickerRestMinutes);
            pickerRestSeconds = FindViewById<NumberPicker>(Resource.Id.pickerRestSeconds);
            pickerRestMinutes.MinValue = 0;
            pickerRestMinutes.MaxValue = 60;
            pickerRestMinutes.DescendantFocusability = DescendantFocusability.BlockDescendants;
            // The seconds picker's value is an index into these labels, 0 to 11, so the index
            // times 5 equals the seconds shown.
            pickerRestSeconds.SetDisplayedValues(new string[] { "0", "5", "10", "15", "20", "25", "30", "35", "40", "45", "50", "55" });
            pickerRestSeconds.MinValue = 0;
            // MaxValue is set after SetDisplayedValues and equals the label count minus one, 11.
            pickerRestSeconds.MaxValue = pickerRestSeconds.GetDisplayedValues().Length - 1;
            pickerRestSeconds.DescendantFocusability = DescendantFocusability.BlockDescendants;

            // Work time pickers
            pickerWorkMinutes = FindViewById<NumberPicker>(Resource.Id.pickerWorkMinutes);
            pickerWorkSeconds = FindViewById<NumberPicker>(Resource.Id.pickerWorkSeconds);
            pickerWorkMinutes.MinValue = 0;
            pickerWorkMinutes.MaxValue = 60;
            pickerWorkMinutes.DescendantFocusability = DescendantFocusability.BlockDescendants;
            // The work pickers and every digit picker recheck Duration on change, so Save follows
            // the current entry.
            pickerWorkMinutes.ValueChanged += (s, a) =>
                {
                    btnSave.Enabled = Duration > 0;
                };
            pickerWorkSeconds.SetDisplayedValues(new string[] { "0", "5", "10", "15", "20", "25", "30", "35", "40", "45", "50", "55" });
            pickerWorkSeconds.MinValue = 0;
            pickerWorkSeconds.MaxValue = pickerWorkSeconds.GetDisplayedValues().Length - 1;
            pickerWorkSeconds.DescendantFocusability = DescendantFocusability.BlockDescendants;
            pickerWorkSeconds.ValueChanged += (s, a) =>
            {
                btnSave.Enabled = Duration > 0;
            };

            digits = new NumberPicker[]
            {
                FindViewById<NumberPicker>(Resource.Id.pickerDigit5),
                FindViewById<NumberPicker>(Resource.Id.pickerDigit4),
                FindViewById<NumberPicker>(Resource.Id.pickerDigit3),
                FindViewById<NumberPicker>(Resource.Id.pickerDigit2),
                FindViewById<NumberPicker>(Resource.Id.pickerDigit1)
            };

            // Each digit runs 0 to 9 and wraps, so the combined value ranges from 0 to 99999.
            foreach (NumberPicker digit in digits)
            {
                digit.MinValue = 0;
                digit.MaxValue = 9;
                digit.WrapSelectorWheel = true;
                digit.DescendantFocusability = DescendantFocusability.BlockDescendants;
                digit.ValueChanged += (s, a) =>
                {
                    btnSave.Enabled = Duration > 0;
                };
            }

            // Disable the Save button until a duration is entered
            btnSave.Enabled = Duration > 0;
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
        /// The extra names DurationType, Duration and Rest are the ones ProcessResult in
        /// EditCustomWorkoutActivity reads back.
        /// </summary>
        private void PostResult()
        {
            Intent data = new Intent("IntervalResult");
            data.PutExtra("DurationType", (int)durationType);
            data.PutExtra("Duration", Duration);
            data.PutExtra("Rest", RestTime);
            SetResult(Result.Ok, data);
            Finish();
        }
    }
}
