/*
 * Reads heart rate from a paired classic-Bluetooth strap over an RFCOMM socket on a background
 * thread and reports changes through a callback. Start stores the callback and starts Reader.
 * Reader waits while Bluetooth is off, picks the first bonded device whose name starts with "HXM",
 * opens the socket, and then parses framed packets with ReadPacket until the socket drops or a
 * read fails. Each failure closes the socket, disposes the device wrapper and, after two seconds,
 * retries. Stop interrupts the thread, which the catch blocks turn into an exit, and sends a zero
 * reading.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Bluetooth;
using Android.OS;
using Android.Runtime;
using Android.Util;

namespace WelvoTor.CrewNerd
{
    public sealed class HeartRateSensorZephyr : IHeartRateSensor, IDisposable
	{
		private static readonly string TAG = typeof(HeartRateSensorZephyr).Name;
		/// <summary>
		/// Last reported value; Reader compares new readings against it so only changed rates reach
		/// the callback, and Stop resets it to 0.
		/// </summary>
		private int lastHeartRate = 0;
		/// <summary>
		/// Non-null from Start until Stop; Start reuses an existing thread rather than starting a
		/// second one.
		/// </summary>
		private Thread readerThread = null;
		private Action<HeartRateChangedEventData> onHeartRateChanged;

		public int HeartRate { get { return this.lastHeartRate; } }

		public void Stop()
		{
			this.lastHeartRate = 0;
			if (this.readerThread != null)
			{
				if (this.readerThread.IsAlive)
				{
					// Interrupting wakes the reader from blocking reads and sleeps; its catch blocks
					// close the socket and exit.
					this.readerThread.Interrupt();
				}
				this.readerThread = null;
			}

			// The zero reading is sent even when no thread was running, using the callback from
			// the last Start.
			this.onHeartRateChanged(new HeartRateChangedEventData() { HeartRate = 0, Timestamp = DateTimeOffset.Now });
		}

		public void Start(Action<HeartRateChangedEventData> onHeartRateChanged)
		{
			this.onHeartRateChanged = onHeartRateChanged;
			if (this.readerThread == null)
			{
				this.readerThread = new System.Threading.Thread(this.Reader);
				this.readerThread.Start();
			}
		}

		public void Dispose()
		{
			// Stop is skipped when no thread exists, so a Dispose after Stop sends no second zero
			// reading.
			if (this.readerThread != null)
			{
				this.Stop();
			}
		}

		/// <summary>
		/// Thread body; it returns only on a ThreadInterruptedException, whichever of its three
		/// catch paths sees it.
		/// </summary>
		private void Reader()
		{
            while (true)
            {
				try
				{
					// This entire body is encompassed in closing exception. Any unknown exception breaks the connection,
					// and re-establishes it...(phone restart to close) 

					BluetoothAdapter btAdapter = BluetoothAdapter.DefaultAdapter;
					BluetoothDevice hrmDevice = null;
					BluetoothSocket btSocket = null;

					try
					{
						// An interrupt during the sleep below goes to the catch that follows,
						// which leaves the loop.
						if (!btAdapter.IsEnabled)
						{
							// Bluetooth is disabled; sleep and check again in a bit.
							Android.Util.Log.Info(TAG, "Zephyr reader loop - BT turned off; sleeping...");
							System.Threading.Thread.Sleep(5000);
							continue;
						}

						// Only already-bonded devices are considered. When none matches, btSocket
						// stays null, so the read loop and the cleanup below are skipped.
						hrmDevice = btAdapter.BondedDevices.Where(d => !string.IsNullOrEmpty(d.Name) && d.Name.StartsWith("HXM")).FirstOrDefault();
						if (hrmDevice != null)
						{
							hrmDevice.FetchUuidsWithSdp();
							ParcelUuid[] uuids = hrmDevice.GetUuids();

							Android.Util.Log.Info(TAG, "HeartRateSensorZephyr: Connecting");

							// Looks up createRfcommSocket(int) through JNI and calls it with
							// channel 1, so the socket uses a fixed channel rather than a service
							// UUID; TransferLocalRef hands the returned local reference to the
							// managed wrapper.
							IntPtr createRfcommSocketMethod = JNIEnv.GetMethodID(hrmDevice.Class.Handle, "createRfcommSocket", "(I)Landroid/bluetooth/BluetoothSocket;");
							btSocket = Java.Lang.Object.GetObject<BluetoothSocket>(JNIEnv.CallObjectMethod(hrmDevice.Handle, createRfcommSocketMethod, new JValue(1)), JniHandleOwnership.TransferLocalRef);
							// Blocks until the link is up; if it throws, the exception goes to the
							// catch below.
							btSocket.Connect();

							Android.Util.Log.Info(TAG, "HeartRateSensorZephyr: Connected ({0})", btSocket.IsConnected);
							Model.Instance.MixpanelAPI?.TrackMap("HrmConnected", new System.Collections.Generic.Dictionary<string, Java.Lang.Object>() {{ "Model", "Zephyr" }});
						}
					}
					catch (Exception ex)
					{
						// Errors from Close are ignored, but Dispose and clearing the field always
						// run through the finally.
						if (btSocket != null)
						{
							try {
								try {
									btSocket.Close();
								} catch(IOException) {
								} catch(Java.IO.IOException) {
								}
							} finally {
								btSocket.Dispose();
								btSocket = null;
							}
						}
						if (hrmDevice != null)
						{
							hrmDevice.Dispose();
							hrmDevice = null;
						}					

						if(ex is System.Threading.ThreadInterruptedException)
						{
							Android.Util.Log.Info(TAG, "HeartRateSensorZephyr: Normal termination of Zephyr read thread");
							break;
						}

						Android.Util.Log.Info(TAG, "HeartRateSensorZephyr: Can't open Zephyr device: {0}, retrying...", ex.Message);
						// An interrupt during this sleep escapes to the outer catch, which also
						// ends the loop.
						System.Threading.Thread.Sleep( 2000 );
						continue;
					}

					while (btSocket != null && btSocket.IsConnected)
					{
						// read until we can't anymore.
						try
						{
							// Blocks until a whole frame has been read; a framing error throws and
							// leads to a reconnect.
							int hr = this.ReadPacket(btSocket.InputStream);
							// Example: readings 72, 72, 73 give callbacks for 72 and 73 only; 72
							// is reported because lastHeartRate starts at 0.
							if (hr != this.lastHeartRate)
							{
								this.onHeartRateChanged(new HeartRateChangedEventData() { HeartRate = hr, Timestamp = DateTimeOffset.Now });
								this.lastHeartRate = hr;
							}
						}
						catch (Exception ex)
						{
							if (btSocket != null)
							{
								try
								{
									try
									{
										btSocket.Close();
									}
									catch (IOException)
									{
									}
									catch (Java.IO.IOException)
									{
									}
								}
								finally
								{
									btSocket.Dispose();
									btSocket = null;
								}
							}
							if (hrmDevice != null)
							{
								hrmDevice.Dispose();
								hrmDevice = null;
							}					

							if(ex is System.Threading.ThreadInterruptedException)
							{
								Android.Util.Log.Info(TAG, "HeartRateSensorZephyr: Normal termination of Zephyr read thread");
								return;
							}

							Android.Util.Log.Info(TAG, "Error in Zephyr reader loop - restarting connection");
							// After this sleep btSocket is null, so the read loop ends and the
							// outer loop reconnects.
							System.Threading.Thread.Sleep(2000);
						}
					}

					// Cleanup for a socket that reported disconnected without a read exception.
					if (btSocket != null)
					{
						try
						{
							try
							{
								btSocket.Close();
							}
							catch (IOException)
							{
							}
							catch (Java.IO.IOException)
							{
							}
						}
						finally
						{
							btSocket.Dispose();
							btSocket = null;
						}
					}
					if (hrmDevice != null)
					{
						hrmDevice.Dispose();
						hrmDevice = null;
					}
				}
				catch(Exception ex)
				{
					// Catch-all so no exception ends the thread; only an interrupt (here, from a
					// retry's sleep) leaves the loop.
					if (ex is System.Threading.ThreadInterruptedException)
						break;
					Android.Util.Log.Info(TAG, "HeartRateSensorZephyr: Fail-safe exception handler reached! {0}", ex.Message);
				}
			}
		}

		/// <summary>
		/// Parses one frame: 0x02, message id 0x26, a length byte, that many payload bytes, one CRC
		/// byte over the payload, then 0x03. It returns payload byte 9 as the rate, or 0 when the
		/// CRC differs, and in that case the trailing byte is not read here.
		/// </summary>
		private int ReadPacket(Stream stream)
		{
			if (stream.ReadByte() != 0x02)
				throw new InvalidOperationException("missing STX");

			// message id: should be 0x26 = general msg
			if (stream.ReadByte() != 0x26)
				throw new InvalidOperationException("missing message id");

			var msgLen = stream.ReadByte();

			// read the message, then CRC and ETX
			var buffer = new byte[msgLen];
			int offset = 0;
			// Stream.Read may return fewer bytes than asked for, so it is repeated until the
			// payload is full; a result of 0 or less stops early and leaves the rest as zeros.
			while (offset < msgLen)
			{
				int count = stream.Read(buffer, offset, msgLen - offset);
				if (count <= 0)
					break;
				offset += count;
			}
			var crc = stream.ReadByte();
			var computedCrc = this.ComputeCrc(buffer);
			if (crc != computedCrc)
			{
				return 0;
			}
			else
			{
				if (stream.ReadByte() != 0x03)
					throw new InvalidOperationException("missing etx");
			}

			return buffer[9];
		}

		/// <summary>
		/// Folds one byte into an 8-bit CRC: the byte is XORed in, then for each of 8 bits the CRC
		/// shifts right and is XORed with 0x8c when the bit shifted out was 1. Example: crc 0 with
		/// data 0x01 steps through 0x8c, 0x46, 0x23, 0x9d, 0xc2, 0x61, 0xbc to 0x5e.
		/// </summary>
		private void Crc8PushByte(ref byte crc, byte data)
		{
			crc = (byte)(crc ^ data);
			for (byte i = 0; i < 8; i++)
			{
				if ((crc & 0x01) != 0)
				{
					crc = (byte)((crc >> 1) ^ 0x8c);
				}
				else
				{
					crc = (byte)(crc >> 1);
				}
			}
		}

		/// <summary>
		/// Starts at 0 and covers only the payload, not the id or length bytes; an empty payload
		/// gives 0.
		/// </summary>
		private byte ComputeCrc(byte[] buffer)
		{
			byte crc = 0;

			foreach (var dataByte in buffer)
			{
				this.Crc8PushByte(ref crc, dataByte);
			}

			return crc;
		}
	}
}
