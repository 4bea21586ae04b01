// Stand-in for Android.Bluetooth.BluetoothManager: the phone's Bluetooth radio, fed by the device.
namespace Android.Bluetooth
{
	public sealed partial class BluetoothManager : Java.Lang.Object
	{
		public static readonly BluetoothManager Default = new BluetoothManager();
	}
}
