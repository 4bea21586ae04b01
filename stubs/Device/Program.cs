// The stand-in phone's console: starts the app as a launcher would, prints the screen, then reads
// commands one per line from standard input (typed, or piped from a script) until quit or EOF.
using System;
using System.Threading;
using Device;

var echo = Console.IsInputRedirected;
Phone.Start();
// A phone's accelerometer reports also while it lies still: at rest, 50 times a second, whenever no replay feeds it.
new Thread(() => { for (;; Thread.Sleep(20)) if (Volatile.Read(ref Replay.Playing) == 0) Android.Hardware.SensorManager.Default.Deliver(0, 0, 9.81f); }) { IsBackground = true, Name = "Accelerometer" }.Start();
Console.Write(Phone.Screen());
if (Android.StandIn.UiThread.Crashes.Count > 0)
{
	Console.WriteLine("app crashed: " + Android.StandIn.UiThread.Crashes[0].Message);
	return 1;
}
string line;
while ((line = Console.ReadLine()) != null)
{
	line = line.Trim();
	if (line.Length == 0 || line.StartsWith("#"))
		continue;
	if (echo)
		Console.WriteLine("> " + line);
	var space = line.IndexOf(' ');
	var command = space < 0 ? line : line.Substring(0, space);
	var arg = space < 0 ? "" : line.Substring(space + 1).Trim();
	try
	{
		switch (command)
		{
			case "quit":
				// The app's task is removed, as at the end of input: the main screen's OnDestroy stops the sensors.
				Android.StandIn.Activities.CloseAll();
				return 0;
			case "screen":
				Console.Write(Phone.Screen());
				break;
			case "tap":
				Phone.Tap(arg);
				break;
			case "dialog":
				Phone.PressDialogButton(arg);
				break;
			case "longtap":
				Phone.LongTap(arg);
				break;
			case "check":
				Phone.Tap(arg);
				break;
			case "item":
			case "longitem":
				var at = arg.LastIndexOf(' ');
				if (at < 0)
					throw new ArgumentException($"usage: {command} <list-id> <position>");
				if (command == "item")
					Phone.Item(arg.Substring(0, at), int.Parse(arg.Substring(at + 1)));
				else
					Phone.LongItem(arg.Substring(0, at), int.Parse(arg.Substring(at + 1)));
				break;
			case "menu":
				var items = Phone.Menu(arg);
				if (items != null)
					Console.WriteLine(items);
				break;
			case "context":
				Phone.Context(arg);
				break;
			case "type":
			case "pick":
			case "pinch":
				var two = arg.Split(' ', 2, StringSplitOptions.TrimEntries);
				if (two.Length != 2)
					throw new ArgumentException($"usage: {command} <id> <{(command == "pinch" ? "scale" : command == "type" ? "text" : "value")}>");
				if (command == "type")
					Phone.Type(two[0], two[1]);
				else if (command == "pick")
					Phone.Pick(two[0], two[1]);
				else
					Phone.Pinch(two[0], float.Parse(two[1], System.Globalization.CultureInfo.InvariantCulture));
				break;
			case "volume":
				Phone.Key(arg == "up" ? Android.Views.Keycode.VolumeUp : arg == "down" ? Android.Views.Keycode.VolumeDown
					: throw new ArgumentException("usage: volume up|down"));
				break;
			case "up":
				Phone.Up();
				break;
			case "answer":
				Phone.Answer(arg);
				break;
			case "back":
				Phone.Back();
				break;
			case "pref":
				var parts = arg.Split(' ', 2, StringSplitOptions.TrimEntries);
				if (parts.Length != 2)
					throw new ArgumentException("usage: pref <name> <value>");
				Phone.SetPreference(parts[0], parts[1]);
				break;
			case "restart":
				Phone.Start();
				break;
			case "wait":
				Thread.Sleep(int.Parse(arg));
				Phone.Settle();
				break;
			case "replay":
				Replay.Run(arg);
				Phone.Settle();
				break;
			case "bluetooth":
				var bt = arg.Split(' ', 3, StringSplitOptions.TrimEntries);
				var radio = Android.Bluetooth.BluetoothAdapter.DefaultAdapter;
				if (bt[0] == "on")
					radio.Enable();
				else if (bt[0] == "off")
					radio.Disable();
				else if (bt[0] == "pair" && bt.Length == 3)
					radio.Pair(bt[1], bt[2]);
				else
					throw new ArgumentException("usage: bluetooth on|off|pair <address> <name>");
				Phone.Settle();
				break;
			default:
				Console.WriteLine("unknown command: " + command + " (screen, tap, longtap, check, item, longitem, menu, context, type, pick, pinch, volume, up, answer, dialog, back, pref, restart, wait, replay, bluetooth, quit)");
				break;
		}
	}
	catch (Exception e) when (e is InvalidOperationException || e is ArgumentException || e is FormatException || e is System.IO.IOException)
	{
		Console.WriteLine("error: " + e.Message);
	}
	// An exception that reached the UI thread's looper ends the app, as on a phone.
	if (Android.StandIn.UiThread.Crashes.Count > 0)
	{
		Console.WriteLine("app crashed: " + Android.StandIn.UiThread.Crashes[0].Message);
		return 1;
	}
}
Android.StandIn.Activities.CloseAll();
return 0;
