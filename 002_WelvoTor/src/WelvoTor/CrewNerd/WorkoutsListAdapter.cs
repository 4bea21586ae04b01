using System;
using Android.App;
using Android.Views;
using Android.Widget;

namespace WelvoTor.CrewNerd
{
    /// <summary>
    /// The workouts of a practice, one row each with the workout's name and summary. Corrupted
    /// workouts are listed too; the list's owner ignores taps on them.
    /// </summary>
    public class WorkoutsListAdapter : BaseAdapter<Workout>
    {
        private readonly WorkoutList items;
        private readonly Activity context;

        public WorkoutsListAdapter(Activity context, WorkoutList items)
        {
            this.context = context;
            this.items = items;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override Workout this[int position]
        {
            get { return items[position]; }
        }

        public override int Count
        {
            get { return items.Count; }
        }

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
            var view = convertView; // re-use an existing view, if one is available
            if (view == null) // otherwise create a new one
            {
                view = context.LayoutInflater.Inflate(Android.Resource.Layout.SimpleListItem1, null);
                view.ImportantForAccessibility = ImportantForAccessibility.Yes;
                view.SetAccessibilityDelegate(new View.AccessibilityDelegate());
            }
            var item = items[position];
            view.FindViewById<TextView>(Android.Resource.Id.Text1).Text = item.Provider.Name + "\n" + item.Summary;
            return view;
        }
    }
}
