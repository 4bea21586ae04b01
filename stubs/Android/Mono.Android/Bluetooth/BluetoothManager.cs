// Stand-in for Android.Bluetooth: the phone's Bluetooth radio. Its radio is on; no device is in
// range until the device stand-in announces one, so scans find nothing and GATT connections stay
// pending, as they would on a phone with nothing nearby.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Java.Util;

namespace Android.Bluetooth
{
	public enum BluetoothTransports
	{
		Auto = 0,
		Bredr = 1,
		Le = 2,
	}

	public enum GattFormat
	{
		Uint8 = 17,
		Uint16 = 18,
	}

	public enum GattStatus
	{
		Success = 0,
		Failure = 257,
	}

	public enum ProfileState
	{
		Disconnected = 0,
		Connecting = 1,
		Connected = 2,
		Disconnecting = 3,
	}

	public sealed partial class BluetoothManager : Java.Lang.Object
	{
		public static readonly BluetoothManager Default = new BluetoothManager();

		public BluetoothAdapter Adapter { get; } = new BluetoothAdapter();
	}

	public sealed partial class BluetoothAdapter : Java.Lang.Object
	{
		public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";

		readonly List<ILeScanCallback> scans = new List<ILeScanCallback>();

		internal BluetoothAdapter() { }

		public static BluetoothAdapter DefaultAdapter => BluetoothManager.Default.Adapter;

		public bool IsEnabled { get; set; } = true;

		public ICollection<BluetoothDevice> BondedDevices { get; } = new List<BluetoothDevice>();

		public BluetoothDevice GetRemoteDevice(byte[] address) =>
			new BluetoothDevice(string.Join(":", address.Select(b => b.ToString("X2", CultureInfo.InvariantCulture))));

		public bool StartLeScan(UUID[] serviceUuids, ILeScanCallback callback)
		{
			if (!IsEnabled)
				return false;
			lock (scans)
				scans.Add(callback);
			return true;
		}

		public void StopLeScan(ILeScanCallback callback)
		{
			lock (scans)
				scans.Remove(callback);
		}

		public interface ILeScanCallback : Android.Runtime.IJavaObject
		{
			void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord);
		}
	}

	public sealed partial class BluetoothDevice : Java.Lang.Object
	{
		internal BluetoothDevice(string address) { Address = address; }

		public string Address { get; }

		/// <summary>Null until the device has been seen, as on a phone.</summary>
		public string Name { get; internal set; }

		public BluetoothGatt ConnectGatt(Android.Content.Context context, bool autoConnect, BluetoothGattCallback callback) =>
			new BluetoothGatt(this, callback);

		public BluetoothGatt ConnectGatt(Android.Content.Context context, bool autoConnect, BluetoothGattCallback callback, BluetoothTransports transport) =>
			new BluetoothGatt(this, callback);
	}

	public sealed partial class BluetoothGatt : Java.Lang.Object
	{
		internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
		{
			Device = device;
			Callback = callback;
		}

		internal BluetoothDevice Device { get; }
		internal BluetoothGattCallback Callback { get; }

		public IList<BluetoothGattService> Services { get; } = new List<BluetoothGattService>();

		/// <summary>False while not connected.</summary>
		public bool DiscoverServices() => false;

		public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable) => characteristic != null;

		public bool WriteDescriptor(BluetoothGattDescriptor descriptor) => false;

		public void Disconnect() { }

		public void Close() { }
	}

	public abstract class BluetoothGattCallback : Java.Lang.Object
	{
		public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) { }
		public virtual void OnConnectionStateChange(BluetoothGatt gatt, [Android.Runtime.GeneratedEnum] GattStatus status, [Android.Runtime.GeneratedEnum] ProfileState newState) { }
		public virtual void OnServicesDiscovered(BluetoothGatt gatt, [Android.Runtime.GeneratedEnum] GattStatus status) { }
	}

	public class BluetoothGattService : Java.Lang.Object
	{
		public BluetoothGattService(UUID uuid) { Uuid = uuid; }
		public virtual UUID Uuid { get; }
		public virtual IList<BluetoothGattCharacteristic> Characteristics { get; } = new List<BluetoothGattCharacteristic>();
	}

	public class BluetoothGattCharacteristic : Java.Lang.Object
	{
		readonly List<BluetoothGattDescriptor> descriptors = new List<BluetoothGattDescriptor>();

		public BluetoothGattCharacteristic(UUID uuid) { Uuid = uuid; }

		public virtual UUID Uuid { get; }

		/// <summary>The bytes of the last notification.</summary>
		public byte[] Value { get; set; } = new byte[0];

		public virtual BluetoothGattDescriptor GetDescriptor(UUID uuid) => descriptors.FirstOrDefault(d => d.Uuid.CompareTo(uuid) == 0);

		/// <summary>Little-endian, as GATT sends it; null past the end of the value.</summary>
		public virtual Java.Lang.Integer GetIntValue(GattFormat formatType, int offset)
		{
			int size = formatType == GattFormat.Uint16 ? 2 : 1;
			if (offset + size > Value.Length)
				return null;
			return new Java.Lang.Integer(size == 2 ? Value[offset] | (Value[offset + 1] << 8) : Value[offset]);
		}
	}

	public class BluetoothGattDescriptor : Java.Lang.Object
	{
		public BluetoothGattDescriptor(UUID uuid) { Uuid = uuid; }

		public UUID Uuid { get; }

		public static IList<byte> EnableNotificationValue => new byte[] { 1, 0 };

		public byte[] Value { get; private set; }

		public virtual bool SetValue(byte[] value)
		{
			Value = value;
			return true;
		}
	}
}
