// The device's `replay <file>` command: delivers timed sensor, GPS and Bluetooth rows from a file.
namespace Device
{
	public static class Replay
	{
		public static void Run(string path)
		{
			System.Console.WriteLine("replay: not wired yet");
		}
	}
}
