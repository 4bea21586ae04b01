// Stand-in for Android.OS.Build: the stand-in phone's plain device values, and VERSION, the
// platform level, which the Bluetooth code reads to pick its GATT connect call. The stand-in
// phone is Android 13.
namespace Android.OS
{
	public enum BuildVersionCodes
	{
		M = 23,
		Tiramisu = 33,
	}

	public partial class Build : Java.Lang.Object
	{
		public static string Manufacturer => "Stand-in";
		public static string Brand => "standin";
		public static string Model => "Stand-in phone";
		public static string Device => "standin";
		public static string Product => "standin";
		public static string Hardware => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
		public static string Host => System.Environment.MachineName;
		public static string Id => "STANDIN.13";
		public static string Display => "standin-13 STANDIN.13";
		public static string Tags => "release-keys";

		public partial class VERSION : Java.Lang.Object
		{
			public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
			public static string Release => "13";
			public static string Codename => "REL";
		}
	}
}
