/*
 * Shows the workout library as a list under a header with a load-courses button, lets the user
 * reorder, edit or delete entries through a long-press context menu, and starts workouts. Data
 * lives in Model.Instance.WorkoutLibrary; each menu action changes WorkoutList directly, saves the
 * library and rebuilds the list adapter. Because the header takes list position 0, every position
 * is shifted down by one to get a WorkoutList index, and the long-press handler stores that index
 * in selectedWorkout for the menu callbacks. Tapping a workout asks for a countdown, while picking
 * a custom course from the courses dialog starts it with none; both paths record a StartWorkout
 * analytics event and switch to the first tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.OS;
using AndroidX.Fragment.App;
using AndroidX.AppCompat.App;
using static AndroidX.AppCompat.App.AlertDialog;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace WelvoTor.CrewNerd.Fragments
{
    public class WorkoutsTabFragment : AndroidX.Fragment.App.Fragment
    {
        /// <summary>
        /// Log tag: the class name.
        /// </summary>
        private readonly string TAG = typeof(WorkoutsTabFragment).Name;
        
        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Android.Util.Log.Info(TAG, "WorkoutsTabFragment: OnCreateView");

            base.OnCreateView(inflater, container, savedInstanceState);

            Android.Views.View view = inflater.Inflate(Resource.Layout.WorkoutsTab, container, false);
            view.ImportantForAccessibility = ImportantForAccessibility.Yes;
            view.SetAccessibilityDelegate(new View.AccessibilityDelegate());

            listWorkouts = view.FindViewById<ListView>(Resource.Id.listWorkouts);

            Android.Views.View header = inflater.Inflate(Resource.Layout.CoursesListHeader, container, false);
            header.ImportantForAccessibility = ImportantForAccessibility.Yes;
            header.SetAccessibilityDelegate(new View.AccessibilityDelegate());
            header.LayoutParameters = new AbsListView.LayoutParams(AbsListView.LayoutParams.WrapContent, AbsListView.LayoutParams.WrapContent);

            Button loadCourses = header.FindViewById<Button>(Resource.Id.btnLoadCourses);
            loadCourses.Click += ShowCoursesList;

            listWorkouts.AddHeaderView(header);

            listWorkouts.SetFooterDividersEnabled(false);

            // Long-pressing an item opens the menu built in OnCreateContextMenu.
            RegisterForContextMenu(listWorkouts);

            // The adapter holds its own copy of the names, so later library changes only show
            // after a new adapter is set, as RefreshWorkoutList does.
            ArrayAdapter<string> adapter = new ArrayAdapter<string>(
                AppCompatActivity,
                Resource.Layout.WorkoutsListItem,
                Resource.Id.workoutName,
                new List<string>(Model.Instance.WorkoutLibrary.WorkoutListNames));
            listWorkouts.Adapter = adapter;

            listWorkouts.ItemClick += List_ItemClick;
            // Stores the index before the context menu opens; the header gives -1. Leaving Handled
            // false lets the long press go on to open the context menu.
            listWorkouts.ItemLongClick += (s, e) => { selectedWorkout = e.Position - 1; e.Handled = false; };

            return view;
        }

        private AppCompatActivity AppCompatActivity { get => (AppCompatActivity)Activity; }
        /// <summary>
        /// Request code checked in OnActivityResult.
        /// </summary>
        private const int EDIT_CUSTOM_WORKOUT = 0;

        /// <summary>
        /// Item ids built in OnCreateContextMenu and matched in OnContextItemSelected.
        /// </summary>
        private const int MENU_MOVE_TO_TOP = 0;
        private const int MENU_MOVE_UP = 1;
        private const int MENU_MOVE_DOWN = 2;
        private const int MENU_MOVE_TO_BOTTOM = 3;
        private const int MENU_EDIT = 4;
        private const int MENU_DELETE = 5;

        /// <summary>
        /// WorkoutList index of the last long-pressed item; both context-menu callbacks depend on
        /// it.
        /// </summary>
        private int selectedWorkout;

        private ListView listWorkouts;

        public override void OnResume()
        {
            Android.Util.Log.Info(TAG, "WorkoutsTabFragment: OnResume");

            base.OnResume();

            // Rebuilds the list on every resume so that changes made elsewhere are shown.
            RefreshWorkoutList();
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            Android.Util.Log.Info(TAG, "WorkoutsTabFragment: OnActivityResult");

            // Only a successful return from the edit screen refreshes; a cancelled edit leaves the
            // list as it was.
            if (resultCode == (int)Android.App.Result.Ok && requestCode == EDIT_CUSTOM_WORKOUT)
            {
                RefreshWorkoutList();
            }
        }

        /// <summary>
        /// Asks the model to reload the library, then replaces the adapter; the UI part is skipped
        /// while the fragment has no view.
        /// </summary>
        public void RefreshWorkoutList()
        {
            Model.Instance.ReloadWorkoutLibrary();
            if (View != null)
            {
                ListView listWorkouts = View.FindViewById<ListView>(Resource.Id.listWorkouts);
                ArrayAdapter<string> adapter = new ArrayAdapter<string>(
                    AppCompatActivity,
                    Resource.Layout.WorkoutsListItem,
                    Resource.Id.workoutName,
                    new List<string>(Model.Instance.WorkoutLibrary.WorkoutListNames));
                listWorkouts.Adapter = adapter;
            }
        }

        public override void OnCreateContextMenu(IContextMenu menu, Android.Views.View v, IContextMenuContextMenuInfo menuInfo)
        {
            // No menu for the header (-1) or the first workout (0), so the first entry can't be
            // moved, edited or deleted from here.
            if (selectedWorkout <= 0)
            {
                return;
            }
            
            // Top and up appear only from index 2, since index 1 is already the highest movable
            // slot; down and bottom appear only when the item is not last, e.g. with 5 workouts
            // index 4 gets neither.
            if (selectedWorkout > 1)
            {
                menu.Add(0, MENU_MOVE_TO_TOP, 0, "Move to top");
                menu.Add(0, MENU_MOVE_UP, 0, "Move up");
            }

            if (selectedWorkout < Model.Instance.WorkoutLibrary.WorkoutList.Count - 1)
            {
                menu.Add(0, MENU_MOVE_DOWN, 0, "Move down");
                menu.Add(0, MENU_MOVE_TO_BOTTOM, 0, "Move to bottom");
            }
            
            // Only CustomProvider entries offer Edit.
            if (Model.Instance.WorkoutLibrary.WorkoutList[selectedWorkout] is CustomProvider)
            {
                menu.Add(0, MENU_EDIT, 0, "Edit");
            }
            
            menu.Add(0, MENU_DELETE, 0, "Delete");
        }

        public override bool OnContextItemSelected(IMenuItem item)
        {
            // Read before the switch because each move removes the entry first and then reinserts
            // this reference.
            ISegmentProvider selected = Model.Instance.WorkoutLibrary.WorkoutList[selectedWorkout];

            switch (item.ItemId)
            {
                // Move to top
                case MENU_MOVE_TO_TOP:
                    Model.Instance.WorkoutLibrary.WorkoutList.RemoveAt(selectedWorkout);
                    // Index 1, not 0, is the top for moves, keeping the first entry in place.
                    Model.Instance.WorkoutLibrary.WorkoutList.Insert(1, selected);
                    break;

                // Move up
                case MENU_MOVE_UP:
                    Model.Instance.WorkoutLibrary.WorkoutList.RemoveAt(selectedWorkout);
                    Model.Instance.WorkoutLibrary.WorkoutList.Insert(selectedWorkout - 1, selected);
                    break;

                // Move down
                case MENU_MOVE_DOWN:
                    // After the removal, later items shift down one, so inserting at index + 1
                    // places it after its old neighbour: [A,B,C,D] with B selected becomes
                    // [A,C,B,D].
                    Model.Instance.WorkoutLibrary.WorkoutList.RemoveAt(selectedWorkout);
                    Model.Instance.WorkoutLibrary.WorkoutList.Insert(selectedWorkout + 1, selected);
                    break;

                // Move to bottom
                case MENU_MOVE_TO_BOTTOM:
                    Model.Instance.WorkoutLibrary.WorkoutList.RemoveAt(selectedWorkout);
                    Model.Instance.WorkoutLibrary.WorkoutList.Add(selected);
                    break;

                // Delete
                case MENU_DELETE:
                    Model.Instance.WorkoutLibrary.WorkoutList.RemoveAt(selectedWorkout);
                    break;

                // Edit
                case MENU_EDIT:
                    Intent intent = new Intent(AppCompatActivity, typeof(EditCustomWorkoutActivity));
                    // The editor gets the WorkoutList index; its OK result triggers another
                    // refresh through OnActivityResult.
                    intent.PutExtra("WorkoutIndex", selectedWorkout);
                    StartActivityForResult(intent, EDIT_CUSTOM_WORKOUT);
                    break;

                default:
                    break;
            }

            // Every choice, Edit and unmatched ids included, saves the library and rebuilds the
            // list.
            Model.Instance.SaveWorkoutLibrary();
            RefreshWorkoutList();

            return base.OnContextItemSelected(item);
        }

        private void List_ItemClick(object sender, AdapterView.ItemClickEventArgs args)
        {
            // The header row gives -1 and opens no dialog.
            int workoutIndex = args.Position - 1;
            if (workoutIndex < 0)
            {
                return;
            }

            // Each button starts the workout with its countdown in seconds: None is 0, then 15 or
            // 30.
            AlertDialog alertDialog = new Builder(AppCompatActivity)
                .SetTitle(Model.Instance.WorkoutLibrary.WorkoutList[workoutIndex].Name)
                .SetIcon(Resource.Drawable.favicon)
                .SetMessage("Select countdown for workout...")
                .SetNeutralButton("None", (s, e) => LaunchWorkout(workoutIndex, 0))
                .SetNegativeButton("15 seconds", (s, e) => LaunchWorkout(workoutIndex, 15))
                .SetPositiveButton("30 seconds", (s, e) => LaunchWorkout(workoutIndex, 30))
                .SetCancelable(true)
                .Create();
            alertDialog.Show();

            // Text sizes are set after Show, since the dialog's buttons only exist once it has
            // been shown.
            TextView btnNone = alertDialog.GetButton((int)DialogButtonType.Neutral);
            btnNone.TextSize = 28;
            TextView btnFifteenSeconds = alertDialog.GetButton((int)DialogButtonType.Negative);
            btnFifteenSeconds.TextSize = 28;
            TextView btnThirtySeconds = alertDialog.GetButton((int)DialogButtonType.Positive);
            btnThirtySeconds.TextSize = 28;
        }

        private void LaunchWorkout(int index, int countdown)
        {
            ISegmentProvider provider = Model.Instance.WorkoutLibrary.WorkoutList[index];

            // The analytics call is skipped when no Mixpanel client exists; LocationAccuracy is
            // sent as -1 without a location.
            Model.Instance.MixpanelAPI?.TrackMap("StartWorkout", new Dictionary<string, Java.Lang.Object>() {
                { "WorkoutName", provider.Name },
                { "Countdown", countdown },
                { "IsCustomCourse", false },
                { "IsDefault", false },
                { "IsRepeat", false },
                { "LocationAccuracy", Model.Instance.Location?.Accuracy ?? -1d },
                { "Orientation", Model.Instance.IsPortrait ? "Portrait" : "Landscape" },
                { "NumRows", Model.Instance.DataRows.Count },
                { "DataCells", Model.Instance.DataCellTypes.ToArray() }
            });

            LaunchWorkout(provider, countdown);
        }

        void LaunchWorkout(ISegmentProvider provider, int countdown)
        {
            // The workout is built on provider.Clone() rather than the library entry itself, then
            // the action bar moves to its first tab.
            Model.Instance.StartWorkout(new Workout(provider.Clone(), countdown));
            AppCompatActivity.SupportActionBar.SelectTab(
                AppCompatActivity.SupportActionBar.GetTabAt(0));
        }

        private void ShowCoursesList(object sender, EventArgs args)
        {
            AlertDialog alertDialog = new Builder(AppCompatActivity)
                .SetIcon(Resource.Drawable.favicon)
                .SetCancelable(true)
                .Create();

            // Returns either the error view or the course list, and isError then picks the
            // dialog's title and button text.
            Android.Views.View coursesView = PrepareCoursesList(alertDialog, out bool isError);

            alertDialog.SetView(coursesView);

            if (isError)
            {
                alertDialog.SetTitle("Failed to load courses!");
                alertDialog.SetButton((int)DialogButtonType.Negative, "Dismiss",
                    (s, e) => { });
            }
            else
            {
                alertDialog.SetTitle("Select a custom course");
                alertDialog.SetButton((int)DialogButtonType.Negative, "Cancel",
                    (s, e) => { });
            }
            alertDialog.RequestWindowFeature(65);
            alertDialog.Show();
        }

        private Android.Views.View PrepareCoursesList(AlertDialog ad, out bool isError)
        {
            isError = false;

            Android.Views.View coursesView;
            List<GeographicProvider> customCourses = Model.Instance.CustomCourses;

            // A stored load exception takes priority: the error layout shows its message, the
            // error label is coloured goldenrod, and no list is built.
            if (Model.Instance.CustomCoursesException != null)
            {
                coursesView = AppCompatActivity.LayoutInflater.Inflate(Resource.Layout.CoursesListError, null);
                coursesView.ImportantForAccessibility = ImportantForAccessibility.Yes;
                coursesView.SetAccessibilityDelegate(new View.AccessibilityDelegate());
                
                TextView tvErrorType = coursesView.FindViewById<TextView>(Resource.Id.txtError);
                TextView tvErrorMessage = coursesView.FindViewById<TextView>(Resource.Id.txtErrorMessage);
                Android.Graphics.Color clrHighlight = Android.Graphics.Color.Goldenrod;
                tvErrorType.SetTextColor(clrHighlight);
                tvErrorMessage.Text = Model.Instance.CustomCoursesException.Message;

                isError = true;
            }
            else
            {
                coursesView = AppCompatActivity.LayoutInflater.Inflate(Resource.Layout.CoursesListView, null);
                coursesView.ImportantForAccessibility = ImportantForAccessibility.Yes;
                coursesView.SetAccessibilityDelegate(new View.AccessibilityDelegate());
                ListView lv = coursesView.FindViewById<ListView>(Resource.Id.lstCourses);
                // The adapter wraps the model's course list itself, not a copy.
                lv.Adapter = new CoursesListAdapter(AppCompatActivity, customCourses);
                // This list has no header, so positions index CustomCourses directly; the dialog
                // closes before the course starts with a countdown of 0.
                lv.ItemClick += (s, e) =>
                {
                    ad.Dismiss();

                    GeographicProvider course = Model.Instance.CustomCourses[e.Position];

                    // Log Mixpanel workout event
                    Model.Instance.MixpanelAPI?.TrackMap("StartWorkout", new Dictionary<string, Java.Lang.Object>() {
                        { "WorkoutName", course.Name },
                        { "Countdown", 0 },
                        { "IsCustomCourse", true },
                        { "IsDefault", false },
                        { "IsRepeat", false },
                        { "LocationAccuracy", Model.Instance.Location?.Accuracy ?? -1d },
                        { "Orientation", Model.Instance.IsPortrait ? "Portrait" : "Landscape" },
                        { "NumRows", Model.Instance.DataRows.Count },
                        { "DataCells", Model.Instance.DataCellTypes.ToArray() }
                    });

                    LaunchWorkout(course, 0);
                };
            }

            return coursesView;
        }

        /// <summary>
        /// Shows each course as a two-line row, name above description.
        /// </summary>
        private class CoursesListAdapter : BaseAdapter<GeographicProvider>
        {
            private readonly List<GeographicProvider> items;
            private readonly AppCompatActivity context;

            public CoursesListAdapter(AppCompatActivity context, List<GeographicProvider> items)
            {
                this.context = context;
                this.items = items;
            }

            public override int Count { get => items.Count; }

            public override GeographicProvider this[int position] => items[position];

            /// <summary>
            /// The position doubles as the item id.
            /// </summary>
            public override long GetItemId(int position) => position;

            /// <summary>
            /// If the base check throws, the row is reported as disabled instead.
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

            public override Android.Views.View GetView(int position, Android.Views.View convertView, ViewGroup parent)
            {
                Android.Views.View view = convertView;

                // Reuses a recycled row when one is passed in and only inflates SimpleListItem2
                // otherwise.
                if (view == null)
                {
                    view = context.LayoutInflater.Inflate(Android.Resource.Layout.SimpleListItem2, null);
                    view.ImportantForAccessibility = ImportantForAccessibility.Yes;
                    view.SetAccessibilityDelegate(new View.AccessibilityDelegate());
                }

                GeographicProvider provider = items[position];
                view.FindViewById<TextView>(Android.Resource.Id.Text1).Text = provider.Name;
                view.FindViewById<TextView>(Android.Resource.Id.Text2).Text = provider.Description;

                return view;
            }
        }
    }
}
