/*
 * Lets the user enter a single distance on five digit pickers and returns it as an Ok result
 * carrying the Distance type and the entered value. Every digit change recomputes Value so Save is
 * enabled only while the number is above zero, and up navigation finishes with Canceled instead.
 */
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
    [Activity(Label = "Set distance", Exported = false)]
    public class EditSingleDistanceIntervalActivity : AppCompatActivity
    {
        private readonly string TAG = typeof(EditSingleDistanceIntervalActivity).Name;

        /// <summary>
        /// Most significant digit first, pickerDigit5 through pickerDigit1, matching the fold in
        /// Value.
        /// </summary>
        NumberPicker[] digits;
        Button btnSave;

        /// <summary>
        /// Reads the digits as one decimal number, e.g. 0,1,5,0,0 gives 1500; no scaling is applied
        /// here, whether or not the decimal marker is shown.
        /// </summary>
        int Value
        {
            get
            {
                int value = 0;
                foreach (NumberPicker digit in digits)
                    value = value * 10 + digit.Value;
                return value;
            }
        }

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
            Android.Util.Log.Info(TAG, "EditSingleDistanceIntervalActivity: OnCreate");
            base.OnCreate(bundle);

            if (Model.Instance.Settings.HideStatus)
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // Set our view from the "interval edit distance" layout resource
            SetContentView(Resource.Layout.interval_edit_single_distance);

            digits = new NumberPicker[]
            {
                FindViewById<NumberPicker>(Resource.Id.pickerDigit5),
                FindViewById<NumberPicker>(Resource.Id.pickerDigit4),
                FindViewById<NumberPicker>(Resource.Id.pickerDigit3),
                FindViewById<NumberPicker>(Resource.Id.pickerDigit2),
                FindViewById<NumberPicker>(Resource.Id.pickerDigit1)
            };

            btnSave = FindViewById<Button>(Resource.Id.btnSave);
            foreach (NumberPicker digit in digits)
            {
                digit.MinValue = 0;
                digit.MaxValue = 9;
                // Each wheel wraps between 0 and 9, so the total ranges from 0 to 99999.
                digit.WrapSelectorWheel = true;
                digit.DescendantFocusability = DescendantFocusability.BlockDescendants;
                digit.ValueChanged += (s, a) =>
                {
                    btnSave.Enabled = Value > 0;
                };
            }

            // Change the units if required
            FindViewById<TextView>(Resource.Id.tvDecimal).Visibility = Model.Instance.Settings.Units == WelvoTor.CrewNerd.Common.Units.Meters ? ViewStates.Gone : ViewStates.Visible;
            FindViewById<TextView>(Resource.Id.tvUnits).Text = Settings.DistanceUnits;

            // Handle the save button
            btnSave.Click += delegate
            {
                PostResult();
            };

            // Disable until they enter something
            btnSave.Enabled = Value > 0;
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnumAttribute] Permission[] grantResults)
        {
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Uses the same IntervalResult extras as EditIntervalActivity, but DurationType is fixed
        /// to Distance and no Rest extra is sent.
        /// </summary>
        private void PostResult()
        {
            Intent data = new Intent("IntervalResult");
            data.PutExtra("DurationType", (int)WelvoTor.CrewNerd.Common.DurationType.Distance);
            data.PutExtra("Duration", Value);
            SetResult(Result.Ok, data);
            Finish();
        }
    }
}
