// Stand-in for Android.OS.Build.VERSION: the platform level, which the Bluetooth code reads to
// pick its GATT connect call. The stand-in phone is Android 13.
namespace Android.OS
{
	public enum BuildVersionCodes
	{
		M = 23,
		Tiramisu = 33,
	}

	public partial class Build : Java.Lang.Object
	{
		public partial class VERSION : Java.Lang.Object
		{
			public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
		}
	}
}
