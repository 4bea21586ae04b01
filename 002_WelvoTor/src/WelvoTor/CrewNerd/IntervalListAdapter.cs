/*
 * Turns an array of Segment records into list rows, one row per segment, filled from the
 * interval-row layout with order, duration type, distance, elapsed time, stroke count, velocity,
 * stroke rates and optional heart rate. The list asks Count and the indexer, then calls GetView
 * for each visible position, passing a recycled row when one is available. Units and the velocity
 * label are read from settings each time a row is bound.
 */
using Android.Graphics;
using Android.Views;
using Android.Widget;
using System;
using System.Text;

namespace WelvoTor.CrewNerd
{
    public class IntervalListAdapter : BaseAdapter<Segment>
    {
        /// <summary>
        /// The array is kept by reference, so Count and the indexer read it directly and each
        /// position maps to the same array index.
        /// </summary>
        readonly Segment[] items;
        readonly Android.App.Activity context;

        public IntervalListAdapter(Android.App.Activity context, Segment[] items)
            : base()
        {
            this.context = context;
            this.items = items;
        }
        /// <summary>
        /// The position doubles as the id, so an id matches a segment only while the array order
        /// stays the same.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }
        public override Segment this[int position]
        {
            get { return items[position]; }
        }
        public override int Count
        {
            get { return items.Length; }
        }
        /// <summary>
        /// Any exception from the base check marks the row disabled instead of propagating.
        /// </summary>
        public override bool IsEnabled(int position)
        {
            try
            {
                return base.IsEnabled(position);
            }
            catch (Exception)
            {
                return false;
            }
        }
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // A recycled row may still hold another segment's values, so every field below is
            // rewritten on each call.
            var view = convertView;

            if (view == null) // otherwise create a new one
            {
                view = context.LayoutInflater.Inflate(Resource.Layout.LayIntervalRow, null);
                view.ImportantForAccessibility = ImportantForAccessibility.Yes;
                view.SetAccessibilityDelegate(new View.AccessibilityDelegate());
            }
            // The displayed order is one-based: position 0 shows as 1.
            Segment item = items[position];

            // set text values
            view.FindViewById<TextView>(Resource.Id.textOrder).Text = (position+1).ToString();
            view.FindViewById<TextView>(Resource.Id.textDurationType).Text = item.DurationTypeName;

            view.FindViewById<TextView>(Resource.Id.textDistance).Text = Converters.DistanceToString.Convert(item.Distance);
            view.FindViewById<TextView>(Resource.Id.textDistanceUnits).Text = Settings.DistanceUnits;
            view.FindViewById<TextView>(Resource.Id.elapsedTime).Text = Converters.ElapsedTimeToString.Convert(item.Timer.ElapsedTime);

            view.FindViewById<TextView>(Resource.Id.textStrokeCount).Text = item.StrokeCount.ToString();

            view.FindViewById<TextView>(Resource.Id.textVelocity).Text = Converters.SpeedToVelocityString.Convert(item.AverageSpeed);
            view.FindViewById<TextView>(Resource.Id.textVelocityUnits).Text = Settings.VelocityUnits;
            // F1 keeps one decimal, so 27.46 shows as 27.5; Math.Round rounds halves to even by
            // default, so a max rate of 28.5 shows as 28.
            view.FindViewById<TextView>(Resource.Id.textAvgStrokeRate).Text = item.AvgStrokeRate.ToString("F1");
            view.FindViewById<TextView>(Resource.Id.textMaxStrokeRate).Text = Math.Round(item.MaxStrokeRate, 0).ToString();

            // The heart-rate row is shown only for a positive average; otherwise Gone hides it and
            // frees its space, and a recycled row gets reset either way.
            if (item.AvgHR > 0)
            {
                view.FindViewById<TableRow>(Resource.Id.tableRow5).Visibility = ViewStates.Visible;
                view.FindViewById<TextView>(Resource.Id.textAvgHR).Text = item.AvgHR.ToString();
                view.FindViewById<TextView>(Resource.Id.textMaxHR).Text = item.MaxHR.ToString();
            }
            else
            {
                view.FindViewById<TableRow>(Resource.Id.tableRow5).Visibility = ViewStates.Gone;
            }
            Color color = Color.Goldenrod;
            view.FindViewById<TextView>(Resource.Id.textOrderLabel).SetTextColor(color);
            view.FindViewById<TextView>(Resource.Id.textDistanceLabel).SetTextColor(color);
            view.FindViewById<TextView>(Resource.Id.textDurationTypeLabel).SetTextColor(color);
            TextView velocityLabel = view.FindViewById<TextView>(Resource.Id.textVelocityLabel);
            velocityLabel.SetTextColor(color);
            // The label follows the VelocityAsSpeed setting at bind time.
            velocityLabel.Text = Model.Instance.Settings.VelocityAsSpeed ? "speed" : "pace";

            view.FindViewById<TextView>(Resource.Id.textAvgHRLabel).SetTextColor(color);
            view.FindViewById<TextView>(Resource.Id.textStrokeCountLabel).SetTextColor(color);

            return view;
        }
    }
}
