using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace WelvoTor.CrewNerd.Fragments
{
    /// <summary>
    /// Fragment for the history tab: one row per saved practice, newest first, with its date,
    /// start time and distance. A tap opens the practice.
    /// </summary>
    public class HistoryTabFragment : AndroidX.Fragment.App.Fragment
    {
        private readonly string TAG = typeof(HistoryTabFragment).Name;

        private ListView listPractices;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Android.Util.Log.Info(TAG, "HistoryTabFragment: OnCreateView");

            base.OnCreateView(inflater, container, savedInstanceState);

            View view = inflater.Inflate(Resource.Layout.HistoryTab, container, false);
            listPractices = view.FindViewById<ListView>(Resource.Id.listPractices);

            // Rows are in History's order, so the position is the practice's index.
            listPractices.ItemClick += (s, e) =>
            {
                Intent intent = new Intent(Activity, typeof(PracticeActivity));
                intent.PutExtra("PracticeIndex", e.Position);
                Activity.StartActivity(intent);
            };

            // A practice saved while another tab was in front shows once this tab is selected.
            ((MainActivity)Activity).ViewPager.PageSelected += (s, e) => RefreshPracticeList();

            return view;
        }

        public override void OnResume()
        {
            base.OnResume();

            // Back from a practice that was deleted, the list no longer holds it.
            RefreshPracticeList();
        }

        void RefreshPracticeList()
        {
            var rows = Model.Instance.History.Practices
                .Select(p => p.PracticeStartTime.LocalDateTime.ToLongDateString() + " " + p.PracticeStartTime.LocalDateTime.ToShortTimeString()
                    + "\n" + Converters.DistanceToString.Convert(p.TotalDistance) + " " + Settings.DistanceUnits)
                .ToList();
            listPractices.Adapter = new ArrayAdapter<string>(Activity, Android.Resource.Layout.SimpleListItem1, Android.Resource.Id.Text1, rows);
        }
    }
}
