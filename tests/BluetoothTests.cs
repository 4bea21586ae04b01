using System;
using System.Linq;
using System.Threading;
using Android.Bluetooth;
using Android.OS;
using Android.StandIn;
using Android.Util;
using Android.Widget;
using Device;
using WelvoTor.CrewNerd;
using Xunit;

namespace WelvoTor.Tests
{
	/// <summary>
	/// The sensors as Model starts them from the settings, fed by devices near the phone. Leaving
	/// the main screen (Model.Stop) ends each sensor's thread.
	/// </summary>
	public class BluetoothTests : EngineTest
	{
		static BluetoothAdapter Radio => BluetoothAdapter.DefaultAdapter;

		[Fact]
		public void PairedBleStrapGivesTheHeartRateAndReconnects()
		{
			const string strap = "C0:FF:EE:00:00:01";
			Model.Settings.BleHrmDeviceAddress = strap;
			int established = Count("HeartRateSensorBle: connection established");
			try
			{
				Model.Start();
				Radio.Announce(strap, "Polar H10 1A2B3C4D", "180d/2a37");
				// Heart Rate Measurement: flags, then the rate in one byte (flag bit 0 clear) or two.
				Until(() => Model.HeartRate == 140, () => Radio.Notify(strap, "2a37", new byte[] { 0, 140 }));

				// Switched off mid-way, once the sensor's thread has seen the link (it looks every
				// 2 s), and on again: the sensor connects anew.
				Until(() => Count("HeartRateSensorBle: connection established") > established);
				Radio.Gone(strap);
				Radio.Announce(strap, "Polar H10 1A2B3C4D", "180d/2a37");
				Until(() => Model.HeartRate == 150, () => Radio.Notify(strap, "2a37", new byte[] { 1, 150, 0 }));

				StopEndsThread("HeartRateSensorBle: normal termination");
				Assert.Equal(0, Model.HeartRate);
			}
			finally
			{
				Model.Stop();
				Model.Settings.BleHrmDeviceAddress = string.Empty;
				Radio.Gone(strap);
			}
		}

		[Fact]
		public void StrapPickedInTheSettingsIsSavedAndUsedByTheMainScreen()
		{
			const string strap = "C0:FF:EE:00:00:01", other = "C0:FF:EE:00:00:04";
			Radio.Announce(strap, "Polar H10 1A2B3C4D", "180d/2a37");
			Radio.Announce(other, "TICKR 5E6F", "180d/2a37");
			try
			{
				Phone.Start();
				Phone.Tap("btnEvaluate");
				Phone.PressDialogButton("Let's Go!");
				Phone.Menu("Heart rate monitor");
				Phone.Tap("buttonScan");
				Until(() => Phone.Screen().Contains("TICKR 5E6F"));
				Phone.Item("listDevices", 0);
				Assert.Equal(strap, Model.Settings.BleHrmDeviceAddress);
				Until(() => Phone.View<TextView>(Resource.Id.textDeviceStatus).Text == "Connected (Success)");

				// Back on the main screen, the engine connects to the saved strap.
				Phone.Back();
				Until(() => Model.HeartRate == 140, () => Radio.Notify(strap, "2a37", new byte[] { 0, 140 }));
			}
			finally
			{
				Activities.CloseAll();
				Model.Settings.BleHrmDeviceAddress = string.Empty;
				Radio.Gone(strap);
				Radio.Gone(other);
			}
		}

		[Fact]
		public void SensorTappedAgainInTheSettingsStaysPickedAndConnected()
		{
			var sensors = new[] { ("Heart rate monitor", "C0:FF:EE:00:00:01", "Polar H10 1A2B3C4D", "180d/2a37"), ("Vaaka sensor", "C0:FF:EE:00:00:02", "Vaaka 2A3B", "1816/2a5b") };
			try
			{
				Phone.Start();
				Phone.Tap("btnEvaluate");
				Phone.PressDialogButton("Let's Go!");
				foreach (var (screen, address, name, service) in sensors)
				{
					Radio.Announce(address, name, service);
					Phone.Menu(screen);
					Phone.Tap("buttonScan");
					Until(() => Phone.Screen().Contains(name));
					Phone.Item("listDevices", 0);
					Until(() => Phone.View<TextView>(Resource.Id.textDeviceStatus).Text.StartsWith("Connected (Success)"));
					Phone.Item("listDevices", 0);
					Assert.Equal(address, Phone.View<TextView>(Resource.Id.textDeviceAddress).Text);
					Assert.Contains(name, Phone.Screen());
					Until(() => Phone.View<TextView>(Resource.Id.textDeviceStatus).Text.StartsWith("Connected (Success)"));
					Phone.Back();
				}
			}
			finally
			{
				Activities.CloseAll();
				Model.Settings.BleHrmDeviceAddress = Model.Settings.VaakaDeviceAddress = string.Empty;
				foreach (var sensor in sensors)
					Radio.Gone(sensor.Item2);
			}
		}

		[Fact]
		public void LeavingTheSettingsScreensStopsTheirScans()
		{
			const string strap = "C0:FF:EE:00:00:05", vaaka = "C0:FF:EE:00:00:06";
			try
			{
				Phone.Start();
				Phone.Tap("btnEvaluate");
				Phone.PressDialogButton("Let's Go!");
				foreach (var screen in new[] { "Heart rate monitor", "Vaaka sensor" })
				{
					Phone.Menu(screen);
					Phone.Tap("buttonScan");
					Phone.Back();
				}

				// Switched on once both screens are gone: no scan of theirs sees them.
				Radio.Announce(strap, "TICKR 7A8B", "180d/2a37");
				Radio.Announce(vaaka, "Vaaka 7C8D", "1816/2a5b");
				Assert.DoesNotContain(Log.Lines, l => l.EndsWith("addr=" + strap) || l.EndsWith("addr=" + vaaka));
			}
			finally
			{
				Activities.CloseAll();
				Radio.Gone(strap);
				Radio.Gone(vaaka);
			}
		}

		[Fact]
		public void PairedHxmStrapGivesTheHeartRateAndABadPacketZero()
		{
			const string hxm = "00:07:80:00:00:03";
			Radio.Pair(hxm, "HXM012345");
			try
			{
				Model.Start();
				Until(() => Model.HeartRate == 140, () => Radio.Send(hxm, HxmPacket(140)));

				var bad = HxmPacket(150);
				bad[bad.Length - 2] ^= 0xff;
				Radio.Send(hxm, bad);
				Until(() => Model.HeartRate == 0);

				// The bad packet's end fails the next frame, and the sensor connects anew.
				Until(() => Model.HeartRate == 150, () => Radio.Send(hxm, HxmPacket(150)));
				StopEndsThread("HeartRateSensorZephyr: Normal termination of Zephyr read thread");
			}
			finally
			{
				Model.Stop();
				Radio.Unpair(hxm);
				Radio.Gone(hxm);
			}
		}

		[Fact]
		public void VaakaStrokesGiveTheStrokeRate()
		{
			const string vaaka = "C0:FF:EE:00:00:02";
			Model.Settings.VaakaDeviceAddress = vaaka;
			try
			{
				Radio.Announce(vaaka, "Vaaka 2A3B", "1816/2a5b");
				Model.StartWorkout(new Workout(new JustRowProvider()));
				Model.StartStopPressed();
				Model.Start();
				Until(() => Model.IsVaakaConnected);
				Assert.Equal("spm (Vaaka)", Settings.StrokeRateUnits);

				// A stroke every 2 s. Crank data: flags 0x02, then the stroke count and the time of
				// the last stroke in 1/1024 s. Switched on earlier, it has counted 200 strokes: the
				// first notification is only the baseline.
				Radio.Notify(vaaka, "2a5b", new byte[] { 2, 200, 0, 0x40, 0x9c });
				for (int stroke = 1; stroke <= 10; stroke++)
				{
					SystemClock.Advance(TimeSpan.FromSeconds(2));
					int ticks = 40000 + stroke * 2048;
					Radio.Notify(vaaka, "2a5b", new byte[] { 2, (byte)(200 + stroke), 0, (byte)ticks, (byte)(ticks >> 8) });
				}
				Assert.InRange(Model.StrokeRate, 29.5f, 30.5f);
				Assert.InRange(Model.CurrentWorkout.CurrentSegment.MaxStrokeRate, 29.5f, 30.5f);
				Assert.Equal(10, Model.CurrentWorkout.CurrentSegment.StrokeCount);

				StopEndsThread("VaakaCadenceSensor: normal termination");
				Assert.False(Model.IsVaakaConnected);
			}
			finally
			{
				Model.Stop();
				Model.Settings.VaakaDeviceAddress = string.Empty;
				Radio.Gone(vaaka);
			}
		}

		[Fact]
		public void SensorLinksLostAtOnceAreMadeAgain()
		{
			const string strap = "C0:FF:EE:00:00:01", vaaka = "C0:FF:EE:00:00:02";
			Model.Settings.BleHrmDeviceAddress = strap;
			Model.Settings.VaakaDeviceAddress = vaaka;
			int strapStarted = Count("HeartRateSensorBle: listener started"), vaakaStarted = Count("VaakaCadenceSensor: listener started");
			try
			{
				Model.Start();
				Until(() => Count("HeartRateSensorBle: listener started") > strapStarted && Count("VaakaCadenceSensor: listener started") > vaakaStarted);
				// Each link drops as soon as it is made, before the sensor's thread (it looks every
				// 2 s) has seen it; the device is back at once.
				foreach (var (address, name, service) in new[] { (strap, "Polar H10 1A2B3C4D", "180d/2a37"), (vaaka, "Vaaka 2A3B", "1816/2a5b") })
				{
					Radio.Announce(address, name, service);
					Radio.Gone(address);
					Radio.Announce(address, name, service);
				}
				Until(() => Model.IsVaakaConnected);
				Until(() => Model.HeartRate == 140, () => Radio.Notify(strap, "2a37", new byte[] { 0, 140 }));
			}
			finally
			{
				Model.Stop();
				Model.Settings.BleHrmDeviceAddress = Model.Settings.VaakaDeviceAddress = string.Empty;
				Radio.Gone(strap);
				Radio.Gone(vaaka);
			}
		}

		/// <summary>Stops the sensors as leaving the main screen does, and waits for the thread's last word.</summary>
		static void StopEndsThread(string lastWord)
		{
			int before = Count(lastWord);
			Model.Stop();
			Until(() => Count(lastWord) > before);
		}

		static int Count(string logLine) => Log.Lines.Count(l => l.EndsWith(logLine));

		/// <summary>Waits up to 10 s, doing the action meanwhile (a strap sends again and again).</summary>
		static void Until(Func<bool> condition, Action meanwhile = null)
		{
			var deadline = DateTime.UtcNow.AddSeconds(10);
			while (!condition())
			{
				Assert.True(DateTime.UtcNow < deadline, "timed out");
				meanwhile?.Invoke();
				Thread.Sleep(20);
			}
		}

		/// <summary>An HXM general data packet: STX, id 0x26, 55 payload bytes with the heart rate at 9, CRC-8, ETX.</summary>
		static byte[] HxmPacket(int heartRate)
		{
			var payload = new byte[55];
			payload[9] = (byte)heartRate;
			byte crc = 0;
			foreach (var b in payload)
			{
				crc ^= b;
				for (int i = 0; i < 8; i++)
					crc = (byte)((crc & 1) != 0 ? (crc >> 1) ^ 0x8c : crc >> 1);
			}
			return new byte[] { 2, 0x26, 55 }.Concat(payload).Concat(new byte[] { crc, 3 }).ToArray();
		}
	}
}
