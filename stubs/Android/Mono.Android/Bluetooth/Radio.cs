// The stand-in phone's Bluetooth surroundings, which Android keeps out of the app's sight: the
// devices nearby, the binder thread on which the radio calls the app, and the device's side of it
// all. The device console and the tests switch the radio and devices on and off, pair devices, and
// make them send GATT notifications or RFCOMM bytes. Each event returns once the app's callbacks
// that it led to have run.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Java.Util;

namespace Android.Bluetooth
{
	public sealed partial class BluetoothAdapter
	{
		/// <summary>What Android reports when a link drops (GATT_CONN_TIMEOUT).</summary>
		const GattStatus LinkLost = (GattStatus)8;

		sealed class Peer
		{
			public string Address, Name;
			public bool InRange, Bonded;
			public List<(UUID Service, UUID Characteristic)> Services = new List<(UUID, UUID)>();
		}

		// All under lock (peers).
		readonly Dictionary<string, Peer> peers = new Dictionary<string, Peer>();
		readonly Dictionary<ILeScanCallback, UUID[]> scans = new Dictionary<ILeScanCallback, UUID[]>();
		readonly List<BluetoothGatt> gatts = new List<BluetoothGatt>();
		readonly List<BluetoothSocket> sockets = new List<BluetoothSocket>();

		static readonly BlockingCollection<Action> binder = new BlockingCollection<Action>();
		static int pending;

		static BluetoothAdapter()
		{
			new Thread(() =>
			{
				foreach (var action in binder.GetConsumingEnumerable())
				{
					try { action(); }
					catch (Exception e)
					{
						// An exception in a Bluetooth callback ends the app, as on a phone.
						Android.StandIn.UiThread.Post(() => ExceptionDispatchInfo.Capture(e).Throw());
					}
					Interlocked.Decrement(ref pending);
				}
			}) { IsBackground = true, Name = "Binder:bluetooth" }.Start();
			// The phone's enable prompt: "ok" switches the radio on before the app hears the answer.
			Android.StandIn.Activities.Answered += (intent, result) =>
			{
				if (intent.Action == ActionRequestEnable && result == Android.App.Result.Ok)
					DefaultAdapter.Enable();
			};
		}

		static void Post(Action action)
		{
			Interlocked.Increment(ref pending);
			binder.Add(action);
		}

		/// <summary>Runs a device event on the binder thread and waits until the callbacks it led to have run.</summary>
		static void Run(Action action)
		{
			Post(action);
			while (Volatile.Read(ref pending) > 0)
				Thread.Sleep(1);
		}

		/// <summary>A 16-bit UUID ("180d") within the Bluetooth base UUID, or a full one.</summary>
		static UUID Uuid(string text) =>
			UUID.FromString(text.Length <= 4 ? "0000" + text.PadLeft(4, '0') + "-0000-1000-8000-00805f9b34fb" : text);

		static bool Same(string address, string other) => string.Equals(address, other, StringComparison.OrdinalIgnoreCase);

		Peer Find(string address) => peers.TryGetValue(address.ToUpperInvariant(), out var peer) ? peer : null;

		Peer Add(string address, string name)
		{
			var peer = Find(address) ?? (peers[address.ToUpperInvariant()] = new Peer { Address = address.ToUpperInvariant() });
			peer.Name = name;
			return peer;
		}

		#region The device's side

		/// <summary>
		/// A device nearby switches on: scans see it, and the GATT connections waiting for it are
		/// made. Each service is "service/characteristic", with 16-bit or full UUIDs.
		/// </summary>
		public void Announce(string address, string name, params string[] services) => Run(() =>
		{
			Peer peer;
			lock (peers)
			{
				peer = Add(address, name);
				peer.InRange = true;
				peer.Services = services.Select(s => s.Split('/')).Select(p => (Uuid(p[0]), Uuid(p[1]))).ToList();
			}
			Advertise(peer, null);
			ConnectWaiting(peer);
		});

		/// <summary>The device switches off or goes out of range: its links drop.</summary>
		public void Gone(string address) => Run(() =>
		{
			lock (peers)
			{
				var peer = Find(address);
				if (peer != null)
					peer.InRange = false;
			}
			Drop(a => Same(a, address));
		});

		/// <summary>Pairs the phone with a device that is switched on, as the phone's Bluetooth settings do.</summary>
		public void Pair(string address, string name)
		{
			lock (peers)
			{
				var peer = Add(address, name);
				peer.Bonded = peer.InRange = true;
			}
		}

		public void Unpair(string address)
		{
			lock (peers)
			{
				var peer = Find(address);
				if (peer != null)
					peer.Bonded = false;
			}
		}

		/// <summary>A GATT notification, to the clients that turned the characteristic's notifications on.</summary>
		public void Notify(string address, string characteristic, byte[] value) => Run(() =>
		{
			var uuid = Uuid(characteristic);
			List<(BluetoothGatt Gatt, BluetoothGattCharacteristic Characteristic)> targets;
			lock (peers)
				targets = gatts.Where(g => g.connected && Same(g.Device.Address, address))
					.SelectMany(g => g.Services.SelectMany(s => s.Characteristics)
						.Where(c => c.notifying && c.subscribed && c.Uuid.CompareTo(uuid) == 0).Select(c => (g, c)))
					.ToList();
			foreach (var target in targets)
			{
				target.Characteristic.Value = value;
				target.Gatt.Callback.OnCharacteristicChanged(target.Gatt, target.Characteristic);
			}
		});

		/// <summary>Bytes from the device over RFCOMM, to the sockets connected to it.</summary>
		public void Send(string address, byte[] bytes)
		{
			List<BluetoothSocket> open;
			lock (peers)
				open = sockets.Where(s => Same(s.Device.Address, address)).ToList();
			open.ForEach(s => s.Receive(bytes));
		}

		/// <summary>Switches the phone's radio on; the GATT connections waiting for a device nearby are made.</summary>
		public bool Enable()
		{
			Run(() =>
			{
				List<Peer> near;
				lock (peers)
				{
					IsEnabled = true;
					near = peers.Values.Where(p => p.InRange).ToList();
				}
				near.ForEach(ConnectWaiting);
			});
			return true;
		}

		/// <summary>Switches the phone's radio off: scans stop and every link drops.</summary>
		public bool Disable()
		{
			Run(() =>
			{
				lock (peers)
				{
					IsEnabled = false;
					scans.Clear();
				}
				Drop(a => true);
			});
			return true;
		}

		#endregion

		#region The radio (on the binder thread)

		void Advertise(Peer peer, ILeScanCallback only)
		{
			List<ILeScanCallback> seeing;
			lock (peers)
				seeing = scans.Where(s => (only == null || s.Key == only)
					&& (s.Value == null || s.Value.Length == 0 || s.Value.Any(f => peer.Services.Any(p => p.Service.CompareTo(f) == 0))))
					.Select(s => s.Key).ToList();
			foreach (var scan in seeing)
				scan.OnLeScan(new BluetoothDevice(peer.Address), -60, new byte[0]);
		}

		void ConnectWaiting(Peer peer)
		{
			List<BluetoothGatt> waiting;
			lock (peers)
			{
				waiting = gatts.Where(g => IsEnabled && peer.InRange && g.wanted && !g.connected && Same(g.Device.Address, peer.Address)).ToList();
				waiting.ForEach(g => g.connected = true);
			}
			foreach (var gatt in waiting)
				gatt.Callback.OnConnectionStateChange(gatt, GattStatus.Success, ProfileState.Connected);
		}

		/// <summary>Drops the links to the devices at the matching addresses.</summary>
		void Drop(Func<string, bool> address)
		{
			List<BluetoothGatt> lost;
			List<BluetoothSocket> open;
			lock (peers)
			{
				lost = gatts.Where(g => g.connected && address(g.Device.Address)).ToList();
				lost.ForEach(g => g.connected = false);
				open = sockets.Where(s => address(s.Device.Address)).ToList();
			}
			open.ForEach(s => s.Close());
			foreach (var gatt in lost)
				gatt.Callback.OnConnectionStateChange(gatt, LinkLost, ProfileState.Disconnected);
		}

		#endregion

		#region What the Android types ask of it

		internal string NameOf(string address)
		{
			lock (peers)
				return Find(address)?.Name;
		}

		internal Android.OS.ParcelUuid[] UuidsOf(string address)
		{
			lock (peers)
			{
				var peer = Find(address);
				return peer == null || peer.Services.Count == 0 ? null
					: peer.Services.Select(s => s.Service.ToString()).Distinct().Select(s => new Android.OS.ParcelUuid(UUID.FromString(s))).ToArray();
			}
		}

		internal BluetoothGatt Connect(BluetoothGatt gatt)
		{
			Peer peer;
			lock (peers)
			{
				gatts.Add(gatt);
				peer = Find(gatt.Device.Address);
			}
			if (peer != null)
				Post(() => ConnectWaiting(peer));
			return gatt;
		}

		internal bool Discover(BluetoothGatt gatt)
		{
			lock (peers)
			{
				if (!gatt.connected)
					return false;
			}
			Post(() =>
			{
				lock (peers)
				{
					if (!gatt.connected)
						return;
					gatt.Services = Find(gatt.Device.Address).Services.GroupBy(s => s.Service.ToString()).Select(g =>
					{
						var service = new BluetoothGattService(g.First().Service);
						foreach (var s in g)
							service.Characteristics.Add(new BluetoothGattCharacteristic(s.Characteristic));
						return service;
					}).ToList();
				}
				gatt.Callback.OnServicesDiscovered(gatt, GattStatus.Success);
			});
			return true;
		}

		internal bool Write(BluetoothGatt gatt, BluetoothGattDescriptor descriptor)
		{
			lock (peers)
			{
				if (!gatt.connected || descriptor?.Characteristic == null)
					return false;
				descriptor.Characteristic.subscribed = descriptor.Value?.Length > 0 && (descriptor.Value[0] & 1) != 0;
				return true;
			}
		}

		internal void Disconnect(BluetoothGatt gatt)
		{
			lock (peers)
			{
				gatt.wanted = false;
				if (!gatt.connected)
					return;
			}
			Post(() =>
			{
				lock (peers)
				{
					if (!gatt.connected)
						return;
					gatt.connected = false;
				}
				gatt.Callback.OnConnectionStateChange(gatt, GattStatus.Success, ProfileState.Disconnected);
			});
		}

		internal void Close(BluetoothGatt gatt)
		{
			lock (peers)
			{
				gatt.connected = gatt.wanted = false;
				gatts.Remove(gatt);
			}
		}

		internal void Open(BluetoothSocket socket)
		{
			lock (peers)
			{
				var peer = Find(socket.Device.Address);
				if (!IsEnabled || peer == null || !peer.InRange)
					throw new Java.IO.IOException("read failed, socket might closed or timeout, read ret: -1");
				sockets.Add(socket);
			}
		}

		internal void Closed(BluetoothSocket socket)
		{
			lock (peers)
				sockets.Remove(socket);
		}

		#endregion
	}
}
