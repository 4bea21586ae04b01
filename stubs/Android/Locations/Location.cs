// Stand-in for Android.Locations.Location: one GPS fix.
namespace Android.Locations
{
	public partial class Location : Java.Lang.Object
	{
	}
}

namespace Android.Locations
{
	public partial class LocationManager : Java.Lang.Object
	{
		public static readonly LocationManager Default = new LocationManager();
	}
}
