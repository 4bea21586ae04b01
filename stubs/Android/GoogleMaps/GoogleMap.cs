// Stand-in for Google Play services Maps (Android.Gms.Maps): the map fragment hands its one map
// to whoever asks; the map keeps its markers (with their info-window title and snippet),
// polylines and camera, and its view shows them on the screen.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.Gms.Maps
{
	public interface IOnMapReadyCallback : IJavaObject
	{
		void OnMapReady(GoogleMap googleMap);
	}

	public sealed class GoogleMapOptions : Java.Lang.Object
	{
		internal int mapType = GoogleMap.MapTypeNormal;

		public GoogleMapOptions InvokeMapType(int mapType)
		{
			this.mapType = mapType;
			return this;
		}
	}

	public sealed class GoogleMap : Java.Lang.Object
	{
		public const int MapTypeNormal = 1;
		public const int MapTypeHybrid = 4;

		internal readonly int mapType;
		internal readonly List<MarkerOptions> markers = new List<MarkerOptions>();
		internal readonly List<PolylineOptions> polylines = new List<PolylineOptions>();
		internal CameraPosition camera;

		internal GoogleMap(int mapType) { this.mapType = mapType; }

		public Marker AddMarker(MarkerOptions options)
		{
			// The options object itself is kept, so setters called on it after AddMarker still
			// change this marker. On Maps the marker takes its values when it is added.
			markers.Add(options);
			return new Marker();
		}

		public Polyline AddPolyline(PolylineOptions options)
		{
			polylines.Add(options);
			return new Polyline();
		}

		public void MoveCamera(CameraUpdate update) => camera = update.position;

		/// <summary>Removes every marker and polyline; the camera stays.</summary>
		public void Clear()
		{
			markers.Clear();
			polylines.Clear();
		}
	}

	public sealed class CameraUpdate : Java.Lang.Object
	{
		internal CameraPosition position;
	}

	public sealed class CameraUpdateFactory : Java.Lang.Object
	{
		public static CameraUpdate NewCameraPosition(CameraPosition cameraPosition) => new CameraUpdate { position = cameraPosition };
	}

	public class SupportMapFragment : AndroidX.Fragment.App.Fragment
	{
		GoogleMap map;

		public static SupportMapFragment NewInstance(GoogleMapOptions options) =>
			new SupportMapFragment { map = new GoogleMap(options.mapType) };

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) =>
			new MapSurface(container.Context, map);

		/// <summary>The map is ready at once; the callback runs on the UI thread, as on a phone.</summary>
		public virtual void GetMapAsync(IOnMapReadyCallback callback) =>
			Android.StandIn.UiThread.Post(() => callback.OnMapReady(map));

		/// <summary>The map's view: each overlay and the camera, one line each.</summary>
		sealed class MapSurface : View
		{
			readonly GoogleMap map;

			public MapSurface(Context context, GoogleMap map) : base(context) { this.map = map; }

			internal override IEnumerable<string> Details
			{
				get
				{
					yield return $"map: {(map.mapType == GoogleMap.MapTypeHybrid ? "hybrid" : "normal")}, camera {(map.camera == null ? "not moved" : $"at {Show(map.camera.target)} zoom {map.camera.zoom}")}";
					foreach (var m in map.markers)
						yield return $"marker {Hue(m.icon?.hue)} \"{m.title}\" at {Show(m.Position)}{(m.snippet != null ? $" info \"{m.snippet}\"" : "")}";
					foreach (var p in map.polylines)
						yield return p.points.Count == 0 ? $"polyline #{p.color:X8} with no points"
							: $"polyline #{p.color:X8} {p.points.Count} points from {Show(p.points[0])} to {Show(p.points.Last())}";
				}
			}

			static string Hue(float? hue) => hue == BitmapDescriptorFactory.HueGreen ? "green" : hue == BitmapDescriptorFactory.HueRed ? "red" : "default";

			static string Show(LatLng p) => p == null ? "-" : string.Format(CultureInfo.InvariantCulture, "{0:F6},{1:F6}", p.latitude, p.longitude);
		}
	}
}

namespace Android.Gms.Maps.Model
{
	public sealed class LatLng : Java.Lang.Object
	{
		internal readonly double latitude, longitude;

		public LatLng(double latitude, double longitude)
		{
			// Values are stored as given. The Maps LatLng clamps latitude to -90..90 and wraps
			// longitude into -180..180.
			this.latitude = latitude;
			this.longitude = longitude;
		}
	}

	public sealed class BitmapDescriptor : Java.Lang.Object
	{
		internal float hue;
	}

	public sealed class BitmapDescriptorFactory : Java.Lang.Object
	{
		public const float HueRed = 0;
		public const float HueGreen = 120;

		public static BitmapDescriptor DefaultMarker(float hue) => new BitmapDescriptor { hue = hue };
	}

	public sealed class MarkerOptions : Java.Lang.Object
	{
		internal string title, snippet;
		internal BitmapDescriptor icon;

		public LatLng Position { get; private set; }

		public MarkerOptions SetPosition(LatLng latlng) { Position = latlng; return this; }

		public MarkerOptions SetTitle(string title) { this.title = title; return this; }

		public MarkerOptions SetSnippet(string snippet) { this.snippet = snippet; return this; }

		public MarkerOptions SetIcon(BitmapDescriptor icon) { this.icon = icon; return this; }
	}

	public sealed class Marker : Java.Lang.Object
	{
	}

	public sealed class PolylineOptions : Java.Lang.Object
	{
		internal readonly List<LatLng> points = new List<LatLng>();
		internal int color = unchecked((int)0xFF000000);

		public PolylineOptions Add(params LatLng[] points) { this.points.AddRange(points); return this; }

		public PolylineOptions InvokeColor(int color) { this.color = color; return this; }
	}

	public sealed class Polyline : Java.Lang.Object
	{
	}

	public sealed class CameraPosition : Java.Lang.Object
	{
		internal LatLng target;
		internal float zoom;

		public static Builder InvokeBuilder() => new Builder();

		public sealed class Builder : Java.Lang.Object
		{
			readonly CameraPosition position = new CameraPosition();

			public Builder Target(LatLng location) { position.target = location; return this; }

			public Builder Zoom(float zoom) { position.zoom = zoom; return this; }

			/// <summary>
			/// Every call returns the same object, so later builder calls change a position already
			/// built. The Maps builder returns a new, immutable CameraPosition each time.
			/// </summary>
			public CameraPosition Build() => position;
		}
	}
}
