// Stand-in for Android.Bluetooth: the phone's Bluetooth radio, LE scans, GATT clients and classic
// RFCOMM sockets. The devices nearby are the device stand-in's (Radio.cs): a GATT connection waits
// until its device is switched on nearby, and the app's callbacks arrive on the radio's binder
// thread, as on a phone.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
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

		internal BluetoothAdapter() { }

		public static BluetoothAdapter DefaultAdapter => BluetoothManager.Default.Adapter;

		public bool IsEnabled { get; private set; } = true;

		/// <summary>New peers on each read, as on a phone; none while the radio is off.</summary>
		public ICollection<BluetoothDevice> BondedDevices
		{
			get
			{
				lock (peers)
					return peers.Values.Where(p => p.Bonded && IsEnabled).Select(p => new BluetoothDevice(p.Address)).ToList();
			}
		}

		public BluetoothDevice GetRemoteDevice(byte[] address) =>
			new BluetoothDevice(string.Join(":", address.Select(b => b.ToString("X2", CultureInfo.InvariantCulture))));

		/// <summary>Devices nearby that advertise one of the services are reported, those already on first.</summary>
		public bool StartLeScan(UUID[] serviceUuids, ILeScanCallback callback)
		{
			List<Peer> near;
			lock (peers)
			{
				if (!IsEnabled)
					return false;
				scans[callback] = serviceUuids;
				near = peers.Values.Where(p => p.InRange).ToList();
			}
			Post(() => near.ForEach(p => Advertise(p, callback)));
			return true;
		}

		public void StopLeScan(ILeScanCallback callback)
		{
			lock (peers)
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

		/// <summary>Null until the phone has seen the device, as on a phone.</summary>
		public string Name => BluetoothAdapter.DefaultAdapter.NameOf(Address);

		/// <summary>Every caller asks for autoConnect: the connection is made once the device is nearby.</summary>
		public BluetoothGatt ConnectGatt(Android.Content.Context context, bool autoConnect, BluetoothGattCallback callback) =>
			BluetoothAdapter.DefaultAdapter.Connect(new BluetoothGatt(this, callback));

		public BluetoothGatt ConnectGatt(Android.Content.Context context, bool autoConnect, BluetoothGattCallback callback, BluetoothTransports transport) =>
			BluetoothAdapter.DefaultAdapter.Connect(new BluetoothGatt(this, callback));

		/// <summary>Asks the device for its services; GetUuids answers from what the phone knows.</summary>
		public bool FetchUuidsWithSdp() => BluetoothAdapter.DefaultAdapter.IsEnabled;

		public Android.OS.ParcelUuid[] GetUuids() => BluetoothAdapter.DefaultAdapter.UuidsOf(Address);

		/// <summary>The hidden createRfcommSocket(int), which the app reaches through JNIEnv.</summary>
		internal BluetoothSocket CreateRfcommSocket(int channel) => new BluetoothSocket(this);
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

		// Under the adapter's lock: linked, and still wanting a link (until Disconnect or Close).
		internal bool connected, wanted = true;

		public IList<BluetoothGattService> Services { get; internal set; } = new List<BluetoothGattService>();

		/// <summary>False while not connected; otherwise OnServicesDiscovered follows.</summary>
		public bool DiscoverServices() => BluetoothAdapter.DefaultAdapter.Discover(this);

		public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
		{
			if (characteristic == null)
				return false;
			characteristic.notifying = enable;
			return true;
		}

		/// <summary>Writing a characteristic's configuration descriptor turns its notifications on or off.</summary>
		public bool WriteDescriptor(BluetoothGattDescriptor descriptor) => BluetoothAdapter.DefaultAdapter.Write(this, descriptor);

		public void Disconnect() => BluetoothAdapter.DefaultAdapter.Disconnect(this);

		/// <summary>No callback follows.</summary>
		public void Close() => BluetoothAdapter.DefaultAdapter.Close(this);
	}

	public abstract class BluetoothGattCallback : Java.Lang.Object
	{
		public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) { }
		public virtual void OnConnectionStateChange(BluetoothGatt gatt, [Android.Runtime.GeneratedEnum] GattStatus status, [Android.Runtime.GeneratedEnum] ProfileState newState) { }
		public virtual void OnServicesDiscovered(BluetoothGatt gatt, [Android.Runtime.GeneratedEnum] GattStatus status) { }
	}

	public class BluetoothGattService : Java.Lang.Object
	{
		internal BluetoothGattService(UUID uuid) { Uuid = uuid; }
		public virtual UUID Uuid { get; }
		public virtual IList<BluetoothGattCharacteristic> Characteristics { get; } = new List<BluetoothGattCharacteristic>();
	}

	public class BluetoothGattCharacteristic : Java.Lang.Object
	{
		static readonly UUID ClientCharacteristicConfig = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");

		readonly BluetoothGattDescriptor config;

		/// <summary>A characteristic that notifies, with the descriptor that turns that on.</summary>
		internal BluetoothGattCharacteristic(UUID uuid)
		{
			Uuid = uuid;
			config = new BluetoothGattDescriptor(ClientCharacteristicConfig) { Characteristic = this };
		}

		public virtual UUID Uuid { get; }

		/// <summary>The bytes of the last notification.</summary>
		public byte[] Value { get; internal set; } = new byte[0];

		// A notification reaches the callback once both are set: the app's local subscription, and
		// the device's, by the configuration descriptor's write.
		internal bool notifying, subscribed;

		public virtual BluetoothGattDescriptor GetDescriptor(UUID uuid) => config.Uuid.CompareTo(uuid) == 0 ? config : null;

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
		internal BluetoothGattDescriptor(UUID uuid) { Uuid = uuid; }

		public UUID Uuid { get; }

		internal BluetoothGattCharacteristic Characteristic { get; init; }

		public static IList<byte> EnableNotificationValue => new byte[] { 1, 0 };

		public byte[] Value { get; private set; }

		public virtual bool SetValue(byte[] value)
		{
			Value = value;
			return true;
		}
	}

	/// <summary>A classic RFCOMM link. Reads wait for the device's bytes, and fail once the link is down.</summary>
	public sealed class BluetoothSocket : Java.Lang.Object
	{
		readonly Queue<byte> received = new Queue<byte>();
		bool closed;

		internal BluetoothSocket(BluetoothDevice device)
		{
			Device = device;
			InputStream = new SocketStream(this);
		}

		internal BluetoothDevice Device { get; }

		public bool IsConnected { get; private set; }

		public Stream InputStream { get; }

		/// <summary>Throws Java.IO.IOException when Bluetooth is off or the device is not nearby.</summary>
		public void Connect()
		{
			BluetoothAdapter.DefaultAdapter.Open(this);
			IsConnected = true;
		}

		public void Close()
		{
			BluetoothAdapter.DefaultAdapter.Closed(this);
			lock (received)
			{
				IsConnected = false;
				closed = true;
				Monitor.PulseAll(received);
			}
		}

		internal void Receive(byte[] bytes)
		{
			lock (received)
			{
				foreach (var b in bytes)
					received.Enqueue(b);
				Monitor.PulseAll(received);
			}
		}

		int Read(byte[] buffer, int offset, int count)
		{
			lock (received)
			{
				while (received.Count == 0)
				{
					if (closed)
						throw new IOException("bt socket closed, read return: -1");
					Monitor.Wait(received);
				}
				int n = 0;
				while (n < count && received.Count > 0)
					buffer[offset + n++] = received.Dequeue();
				return n;
			}
		}

		sealed class SocketStream : Stream
		{
			readonly BluetoothSocket socket;

			public SocketStream(BluetoothSocket socket) { this.socket = socket; }

			public override bool CanRead => true;
			public override bool CanSeek => false;
			public override bool CanWrite => false;
			public override long Length => throw new NotSupportedException();
			public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
			public override int Read(byte[] buffer, int offset, int count) => socket.Read(buffer, offset, count);
			public override void Flush() { }
			public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
			public override void SetLength(long value) => throw new NotSupportedException();
			public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
		}
	}
}

namespace Android.OS
{
	public sealed class ParcelUuid : Java.Lang.Object
	{
		public ParcelUuid(UUID uuid) { Uuid = uuid; }
		public UUID Uuid { get; }
	}
}

namespace Java.IO
{
	public class IOException : Java.Lang.Exception
	{
		public IOException(string message) : base(message) { }
	}
}
