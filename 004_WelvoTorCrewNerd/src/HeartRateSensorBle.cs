/*
 * Connects to a Bluetooth LE heart-rate strap at the address stored in settings and passes each
 * reading to a caller-supplied callback. Start stores the callback and launches a background retry
 * thread. That thread waits for Bluetooth and permission, opens an auto-connecting GATT
 * connection, polls IsConnected and isGattClosed every two seconds until the link ends, and then
 * tries again. The nested BleCallback handles the GATT events Android reports: it sets
 * IsConnected, closes failed GATT objects, subscribes to heart-rate notifications after service
 * discovery and parses each notification. Stop and Dispose interrupt the retry thread and
 * disconnect, and the isClosing flag tells the callback to dispose the shared deviceGatt and
 * hrmDevice when that disconnect arrives.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Android.Bluetooth;
using Android.OS;
using Android.Util;
using Java.Util;

namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// Payload passed to the heart-rate callback of both sensor classes; a HeartRate of 0 is sent
	/// on Stop to mark the end of readings.
	/// </summary>
	public class HeartRateChangedEventData : EventArgs
	{
		public int HeartRate { get; internal set; }
		public DateTimeOffset Timestamp { get; internal set; }
	}

	public sealed class HeartRateSensorBle : IHeartRateSensor, IDisposable
	{
		private static readonly string TAG = typeof(HeartRateSensorBle).Name;
		/// <summary>
		/// Service searched for in OnServicesDiscovered; the two UUIDs below identify the
		/// characteristic whose notifications are parsed and the descriptor written to enable them.
		/// </summary>
		private static readonly UUID HeartRateService = UUID.FromString("0000180d-0000-1000-8000-00805f9b34fb");
		private static readonly UUID HeartRateCharacteristic = UUID.FromString("00002a37-0000-1000-8000-00805f9b34fb");
		private static readonly UUID ClientCharacteristicConfig = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");
		
		/// <summary>
		/// Device and GATT handle of the current attempt, set by the retry thread and disposed and
		/// cleared by BleCallback.CloseConnection while isClosing is set.
		/// </summary>
		private BluetoothDevice hrmDevice;
		private BluetoothGatt deviceGatt;
		/// <summary>
		/// Set by ReleaseResources and cleared when the retry loop starts; while it is set, a
		/// disconnect callback also disposes deviceGatt and hrmDevice.
		/// </summary>
		private bool isClosing = false;
		/// <summary>
		/// Set when the callback closes the GATT object of an attempt, so the retry thread stops
		/// waiting on it.
		/// </summary>
		private bool isGattClosed;
		private System.Threading.Thread retryBluetoothThread;
		private Action<HeartRateChangedEventData> onHeartRateChanged;
		/// <summary>
		/// Written by BleCallback and by Start and Stop, and polled every two seconds by the retry
		/// thread to see when a connection starts and ends.
		/// </summary>
		private bool isConnected;

		public HeartRateSensorBle()
		{
		}

		public static bool IsBluetoothOn
		{
			// False both when the device has no adapter (DefaultAdapter is null) and when
			// Bluetooth is switched off.
			get	{ var ba = BluetoothAdapter.DefaultAdapter; return ba != null && ba.IsEnabled; }
		}

		public int HeartRate {
			get; private set;
		}

		public bool IsConnected
		{
			get
			{
				return this.isConnected;
			}
			private set
			{
				this.isConnected = value;
				// Each assignment of true reports an HrmConnected analytics event, even a repeated
				// true while already connected; false is only stored.
				if (value)
				{
                    string deviceName = "??";
                    try {
                        // The Name getter can throw, so a failure is recorded as "<exception>"
                        // instead of escaping from the connection callback that sets this
                        // property.
                        deviceName = this.hrmDevice?.Name;
                    } catch {
                        deviceName = "<exception>";
                    }

                    if (deviceName != null) // trim a hex suffix from the device name
						{
                        // Example: "Strap-12AB" splits into ["Strap", "12AB"], and the last part
                        // is four or more hex digits, so the tracked model is "Strap". A one-part
                        // name, or one whose last part isn't such a hex run, is kept as is; the
                        // remaining parts are rejoined with spaces, so "A-B-1234" becomes "A B".
                        var components = deviceName.Split(new char[] { ' ', '-' });
						if (components.Length > 1 && new Regex("^[0-9a-fA-F]{4,}$").IsMatch(components.Last()))
							{
							deviceName = string.Join(' ', components.SkipLast(1));
							}
						}
					// When Name returned null, the model is reported as "??".
					Model.Instance.MixpanelAPI?.TrackMap("HrmConnected", new System.Collections.Generic.Dictionary<string, Java.Lang.Object>() { { "Model", deviceName ?? "??" } });
				}
			}
		}

		public void Start(Action<HeartRateChangedEventData> onHeartRateChanged)
		{
			this.onHeartRateChanged = onHeartRateChanged;

			HeartRate = 0;
			// Cleared before the thread starts so the retry loop's first wait does not see a
			// connection left over from an earlier run.
			this.IsConnected = false;

			// While a retry thread exists, Start only replaces the callback, and the running
			// thread keeps its loop.
			if (this.retryBluetoothThread == null)
			{
				// An interrupt during a sleep outside the loop's own catch (after a failed attempt)
				// ends the thread too.
				this.retryBluetoothThread = new System.Threading.Thread(() => { try { this.RetryUntilStarted(); } catch (System.Threading.ThreadInterruptedException) { } });
				this.retryBluetoothThread.Start();
			}
		}

		public void Stop()
		{
			this.ReleaseResources();
			HeartRate = 0;
			this.IsConnected = false;
			this.onHeartRateChanged(new HeartRateChangedEventData() { HeartRate = 0, Timestamp = DateTimeOffset.Now });
		}

		public void Dispose()
		{
			this.ReleaseResources();
		}

		private void ReleaseResources()
		{
			// Copied to a local so the null check, the IsAlive check and Interrupt all act on the
			// same thread object.
			var rbt = this.retryBluetoothThread;
			if (rbt != null)
			{
				if (rbt.IsAlive)
				{
					// Stops the retry loop; the loop catches ThreadInterruptedException to exit.
					rbt.Interrupt();
				}
				retryBluetoothThread = null;
			}
			
			if(this.deviceGatt != null)
			{
				// Tells BleCallback.CloseConnection to dispose deviceGatt and hrmDevice when the
				// disconnect callback arrives.
				this.isClosing = true;
				// A connection still pending gets no callback, so its GATT object is closed here.
				if (!this.IsConnected)
				{
					this.deviceGatt.Close();
				}
				// On an established link this leads to a Disconnected callback, which closes the
				// GATT object through CloseConnection.
				this.deviceGatt.Disconnect();
			}
		}

		/// <summary>
		/// Body of the retry thread: each pass of the loop is one connection attempt, and the loop
		/// ends only on a ThreadInterruptedException caused by Stop or Dispose.
		/// </summary>
		private void RetryUntilStarted()
		{
			var btAdapter = BluetoothAdapter.DefaultAdapter;
			// Reset here so that, during this run's attempts, a disconnect closes only the
			// attempt's GATT object and does not dispose the shared fields.
			this.isClosing = false;
			while (true)
			{
				// Permission is checked on every pass, so granting it later lets the loop go on
				// without restarting the thread.
				if (!btAdapter.IsEnabled || !Model.Instance.HaveBluetoothPermission)
				{
					try
					{
						// Bluetooth is disabled; sleep and check again in a bit.
						Android.Util.Log.Info(TAG, "BLE starter loop - BT turned off; sleeping...");
						System.Threading.Thread.Sleep(5000);
					}
					catch (System.Threading.ThreadInterruptedException)
					{
						try
						{
							Android.Util.Log.Info(TAG, "Normal termination of BLE starter thread");
						}
						catch { }
						return;
					}
					continue;
				}

				var bleAddress = Model.Instance.Settings.BleHrmDeviceAddress;

				if (!string.IsNullOrEmpty(bleAddress))
				{
					try
					{
						Android.Util.Log.Info(TAG, "attempting to connect");

						// The address is six colon-separated hex pairs, each parsed into one byte,
						// e.g. the part "1A" gives 0x1A. A non-hex part throws FormatException,
						// which the general catch logs before sleeping five seconds.
						byte[] addr = bleAddress.Split(':').Select(s => byte.Parse(s, System.Globalization.NumberStyles.HexNumber)).ToArray();
						this.hrmDevice = btAdapter.GetRemoteDevice(addr);
						// Reset before connecting so the wait loop below reacts only to this
						// attempt's failure.
						this.isGattClosed = false;

						if ((int)Build.VERSION.SdkInt >= 23)
						{
							// With autoConnect set to true, the stack keeps trying to reach the
							// device in the background; from API 23 on, the LE transport is
							// requested explicitly.
							this.deviceGatt = this.hrmDevice.ConnectGatt(Model.Instance.Activity, true, new BleCallback(this), BluetoothTransports.Le);
						}
						else
						{
							this.deviceGatt = this.hrmDevice.ConnectGatt(Model.Instance.Activity, true, new BleCallback(this));
						}

						Android.Util.Log.Info(TAG, "listener started");

						// idle until we lose the connection, or the attempt's GATT object is closed
						// without one
						while (!this.IsConnected && !this.isGattClosed)
						{
							System.Threading.Thread.Sleep(2000);
						}
						// Also reached after a failure close; IsConnected is then false, the next
						// loop is skipped and a new attempt starts.
						Android.Util.Log.Info(TAG, "connection established");
						while (this.IsConnected)
						{
							System.Threading.Thread.Sleep(2000);
						}

						Android.Util.Log.Info(TAG, "connection lost (retrying)");
					}
					catch (System.Threading.ThreadInterruptedException)
					{
						try
						{
							Android.Util.Log.Info(TAG, "normal termination");
						}
						catch { }
						// An interrupt from ReleaseResources during one of the two-second polls
						// ends the thread here.
						break;
					}
					catch(Exception ex)
					{
						Android.Util.Log.Info(TAG, "exception on connecting (retrying) - " + ex.Message);
						System.Threading.Thread.Sleep(5000);
					}
				}
			}
		}

		/// <summary>
		/// Receives GATT events for one connection attempt and updates the owning sensor's fields;
		/// each ConnectGatt call creates a new instance.
		/// </summary>
		private class BleCallback : BluetoothGattCallback
		{
			private HeartRateSensorBle parent;

			public BleCallback(HeartRateSensorBle parent)
			{
				this.parent = parent;
			}


			public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
			{
				if (characteristic.Uuid.CompareTo(HeartRateSensorBle.HeartRateCharacteristic) == 0)
				{
					// Bit 0 of the first (flags) byte sets the width of the rate at offset 1: with
					// flags 0x01 it is read as 16 bits, with 0x00 as one byte, so the bytes 0x00
					// 0x48 give 72.
					var format = ((int)characteristic.GetIntValue(GattFormat.Uint8, 0) & 0x01) != 0
						? GattFormat.Uint16
						: GattFormat.Uint8;
					var heartRate = (int)characteristic.GetIntValue(format, 1);
					this.parent.HeartRate = heartRate;

					// Runs on the GATT callback thread, not the thread that called Start, and
					// every notification is passed on, including an unchanged rate.
					this.parent.onHeartRateChanged(new HeartRateChangedEventData() { HeartRate = heartRate, Timestamp = (DateTimeOffset)DateTime.Now });
				}
			}


			public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
			{
				Android.Util.Log.Info(HeartRateSensorBle.TAG, $"OnConnectionStateChange - status={status}, state={newState}");

				try
				{
					if (status == GattStatus.Success)
					{
						if (newState == ProfileState.Connected)
						{
							// Discovery is requested before IsConnected is set, and the
							// subscription follows later in OnServicesDiscovered.
							gatt.DiscoverServices();
							this.parent.IsConnected = true;
						}
						else if (newState == ProfileState.Disconnected)
						{
							// Covers a normal disconnect, including the one requested by
							// ReleaseResources.
							this.CloseConnection(gatt);
						}
					}
					else
					{
						// There was some kind of failure - we get here even on applicaton close. Either case, just
						// close out the connection.

						if (newState == ProfileState.Disconnected)
						{
							this.CloseConnection(gatt);
						}
						else
						{
							// A failure that isn't a disconnect still closes this GATT object, and
							// the retry thread reconnects.
							this.parent.IsConnected = false;
							gatt.Close();
							this.parent.isGattClosed = true;
						}
					}
				}
				catch(ObjectDisposedException)
				{
					// A callback may arrive for a GATT object whose wrapper has been disposed; the
					// event is then dropped.
					Android.Util.Log.Warn(HeartRateSensorBle.TAG, "BleCallback: OnConnectionStateChange - ignoring disposed BluetoothGatt object");
				}
			}

			/// <summary>
			/// Closes the GATT object named by the event and signals the retry thread; during
			/// shutdown it also disposes the parent's shared handles.
			/// </summary>
			private void CloseConnection(BluetoothGatt gatt)
			{
				// Clearing this lets the retry thread leave its wait and reconnect, unless it has
				// been interrupted.
				this.parent.IsConnected = false;
				gatt.Close();
				this.parent.isGattClosed = true;

				if (this.parent.isClosing)
				{
					// release unmanged resources
					if (this.parent.deviceGatt != null)
					{
						// deviceGatt may be the same object closed just above; it is closed and
						// disposed, and the field is cleared so a later ReleaseResources skips it.
						this.parent.deviceGatt.Close();
						this.parent.deviceGatt.Dispose();
						this.parent.deviceGatt = null;
					}

					if (this.parent.hrmDevice != null)
					{
						this.parent.hrmDevice.Dispose();
						this.parent.hrmDevice = null;
					}
				}
			}

			public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
			{
				if (status == GattStatus.Success)
				{
					// Only the first matching service and characteristic are used; if either is
					// missing, nothing is subscribed and no readings arrive while the link stays
					// up.
					var hrService = gatt.Services.FirstOrDefault(s => s.Uuid.CompareTo(HeartRateSensorBle.HeartRateService) == 0);
					BluetoothGattCharacteristic hrCharacteristic = null;
					if (hrService != null)
					{
                        Android.Util.Log.Info(HeartRateSensorBle.TAG, $"OnServicesDiscovered(HR) - status={status}");

                        hrCharacteristic = hrService.Characteristics.FirstOrDefault(c => c.Uuid.CompareTo(HeartRateSensorBle.HeartRateCharacteristic) == 0);
					}

					if (hrCharacteristic != null)
					{
						// Both steps are needed: enabling notification locally routes updates to
						// OnCharacteristicChanged, and writing the descriptor asks the device to
						// send them.
						gatt.SetCharacteristicNotification(hrCharacteristic, true);

						var configDescriptor = hrCharacteristic.GetDescriptor(HeartRateSensorBle.ClientCharacteristicConfig);
						configDescriptor.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
						gatt.WriteDescriptor(configDescriptor);
					}
				}
			}
		}
	}
}
