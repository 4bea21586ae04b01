// Stand-in for Android.Hardware.SensorManager: the phone's accelerometer, fed by the device.
namespace Android.Hardware
{
	public partial class SensorManager : Java.Lang.Object
	{
		public static readonly SensorManager Default = new SensorManager();
	}
}
