/*
 * Shows one recorded practice on a hybrid Google map. Each workout segment gets a green start
 * marker, a red finish marker that carries elapsed time, distance and average stroke rate, and a
 * route line that is yellow for rest intervals and blue otherwise. OnCreate looks up the practice
 * in the shared model history using an index passed in the launching intent, then finds or creates
 * the map fragment. Every OnPostResume asks that fragment for its map asynchronously, and
 * OnMapReady stores the map and redraws everything from scratch. The practice and the fragment
 * must be set in OnCreate before any resume reaches GetMapAsync.
 */
using System;
using System.Text;

using Android;
using Android.App;
using Android.Content.PM;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;

using WelvoTor.CrewNerd.Converters;

using DColor = System.Drawing.Color;

namespace WelvoTor.CrewNerd
{
    /// <summary>
    /// Rotation and screen-size changes do not recreate the activity, so the loaded practice and
    /// the map fragment survive them.
    /// </summary>
    [Activity(Label = "Practice map",
              Icon = "@drawable/crewnerdicon",
              ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation,
              Exported = false)]
    public class MapActivity : AppCompatActivity, IOnMapReadyCallback
    {
        /// <summary>
        /// Used as the log tag for every Log call in this class.
        /// </summary>
        private readonly string TAG = typeof(MapActivity).Name;
        private Practice practice;
        private int practiceIndex;
        private GoogleMap map;
        private SupportMapFragment mapFragment;


        protected override void OnCreate(Bundle bundle)
        {
            Log.Info(TAG, "MapActivity: OnCreate");
            base.OnCreate(bundle);

            if (Model.Instance.Settings.HideStatus)
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // The launching intent must carry a PracticeIndex that is valid for the history list,
            // because the value is used directly as an index in the next line.
            practiceIndex = Intent.GetIntExtra("PracticeIndex", -1);
            practice = Model.Instance.History.Practices[practiceIndex];

            SetContentView(Resource.Layout.MapView);

            InitMapFragment();
        }


        /// <summary>
        /// Results go to Xamarin.Essentials first so any permission request it started can
        /// complete, then to the base activity.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }


        protected override void OnPostResume()
        {
            Log.Info(TAG, "MapActivity: OnPostResume");
            base.OnPostResume();
            // This runs on every resume, so OnMapReady, and with it DrawPractice, runs again each
            // time the user comes back to this screen.
            mapFragment.GetMapAsync(this);
        }


        public void OnMapReady(GoogleMap googleMap)
        {
            map = googleMap;
            DrawPractice();
        }


        void InitMapFragment()
        {
            // After the activity is recreated, the fragment manager restores its fragments under
            // their tags, so looking up "map" first avoids stacking a second map fragment.
            mapFragment = SupportFragmentManager.FindFragmentByTag("map") as SupportMapFragment;

            if (mapFragment == null)
            {
                // The hybrid map type is applied only when the fragment is newly created; a
                // restored fragment keeps its own options.
                GoogleMapOptions mapOptions = new GoogleMapOptions()
                    .InvokeMapType(GoogleMap.MapTypeHybrid);
                FragmentTransaction transaction = SupportFragmentManager.BeginTransaction();
                mapFragment = SupportMapFragment.NewInstance(mapOptions);
                transaction.Add(Resource.Id.map_container, mapFragment, "map");
                transaction.Commit();
            }
        }


        /// <summary>
        /// Both up paths simply finish, so the user returns to whatever activity launched this one.
        /// </summary>
        public override bool OnSupportNavigateUp()
        {
            Finish();
            return true;
        }

        /// <summary>
        /// Handles up navigation that arrives through the framework activity path rather than the
        /// support action bar.
        /// </summary>
        public override bool OnNavigateUp()
        {
            Finish();
            return true;
        }


        private void DrawPractice()
        {
            // Each resume draws again, so what an earlier draw added is removed first.
            map.Clear();

            // Stays null until the first marker with valid coordinates is placed.
            LatLng cameraTarget = null;

            for (int index = 0; index < practice.Workouts.Count; ++index)
            {
                Workout workout = practice.Workouts[index];

                foreach (Segment segment in workout.Segments)
                {
                    // A missing location or a NaN coordinate skips only this marker, not the rest
                    // of the segment.
                    if ((segment.FirstTimedLocation != null) &&
                        !double.IsNaN(segment.FirstTimedLocation.Latitude) && !double.IsNaN(segment.FirstTimedLocation.Longitude))
                    {
                        MarkerOptions startMarker = new MarkerOptions();
                        startMarker.SetPosition(new LatLng(
                            segment.FirstTimedLocation.Latitude,
                            segment.FirstTimedLocation.Longitude));
                        // For example, workout index 0 and rest interval 3 give the title "Workout
                        // 1, Interval 3R Start".
                        startMarker.SetTitle($"Workout {index + 1}, Interval {segment.IntervalNumber}{(segment.IsRest ? "R" : "")} Start");
                        startMarker.SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueGreen));
                        map.AddMarker(startMarker);

                        if (cameraTarget == null)
                            cameraTarget = startMarker.Position;
                    }
                    if ((segment.LastTimedLocation != null) &&
                        !double.IsNaN(segment.LastTimedLocation.Latitude) && !double.IsNaN(segment.LastTimedLocation.Longitude))
                    {
                        MarkerOptions endMarker = new MarkerOptions();
                        endMarker.SetPosition(new LatLng(
                            segment.LastTimedLocation.Latitude,
                            segment.LastTimedLocation.Longitude));
                        endMarker.SetTitle($"Workout {index + 1}, Interval {segment.IntervalNumber}{(segment.IsRest ? "R" : "")} Finish");
                        // The snippet joins the converted elapsed time, the distance with its unit
                        // and the stroke rate to one decimal, for example "… , 24.5 spm" if the
                        // unit setting is spm.
                        endMarker.SetSnippet($"{ElapsedTimeToString.Convert(segment.Timer.ElapsedTime)}, {DistanceToString.Convert(segment.Distance)}{Settings.DistanceUnits}, {segment.AvgStrokeRate:F1} {Settings.StrokeRateUnits}");
                        endMarker.SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueRed));
                        map.AddMarker(endMarker);

                        if (cameraTarget == null)
                            cameraTarget = endMarker.Position;
                    }

                    // cameraTarget is set only by the first valid marker of the whole practice, so from
                    // then on every segment draws its route, even one without valid markers, and
                    // each camera move goes back to that same point.
                    if (cameraTarget != null)
                    {
                        PolylineOptions polyline = new PolylineOptions();
                        // Rest segments are drawn in yellow and work segments in blue.
                        polyline.InvokeColor(segment.IsRest ? DColor.Yellow.ToArgb() : DColor.Blue.ToArgb());

                        foreach (EventBase evt in segment.SegmentEvents)
                        {
                            LocationEvent location = evt as LocationEvent;

                            // Only location events add points; other event types and NaN
                            // coordinates are ignored, so a segment with none of them yields an
                            // empty polyline.
                            if ((location != null) && !double.IsNaN(location.Latitude) && !double.IsNaN(location.Longitude))
                                polyline.Add(new LatLng(location.Latitude, location.Longitude));
                        }

                        map.AddPolyline(polyline);

                        CameraPosition.Builder position = CameraPosition.InvokeBuilder();
                        position.Target(cameraTarget);
                        // Zoom 18 gives a close, street-level view around the first marker.
                        position.Zoom(18);
                        map.MoveCamera(CameraUpdateFactory.NewCameraPosition(position.Build()));
                    }
                }
            }
        }
    }
}
