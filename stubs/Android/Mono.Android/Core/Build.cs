// Stand-in for Android.OS.Build and Build.VERSION: the platform level, which the Bluetooth code
// reads to pick its GATT connect call, and the device names sent with uploads. The stand-in phone
// is Android 13.
namespace Android.OS
{
	public enum BuildVersionCodes
	{
		M = 23,
		Tiramisu = 33,
	}

	public partial class Build : Java.Lang.Object
	{
		public static string Brand => "standin";
		public static string Manufacturer => "Stand-in";
		public static string Model => "Stand-in Phone";

		public partial class VERSION : Java.Lang.Object
		{
			public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
			public static string Codename => "REL";
			public static string Release => "13";
		}
	}
}
