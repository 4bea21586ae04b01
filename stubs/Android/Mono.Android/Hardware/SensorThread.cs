// The thread on which a stand-in radio or sensor calls the app, as a phone does off the UI thread.
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Android.Hardware
{
	sealed class SensorThread
	{
		readonly BlockingCollection<(Action action, ManualResetEventSlim done, Exception[] error)> queue =
			new BlockingCollection<(Action, ManualResetEventSlim, Exception[])>();

		public SensorThread(string name)
		{
			new Thread(Loop) { IsBackground = true, Name = name }.Start();
		}

		void Loop()
		{
			foreach (var (action, done, error) in queue.GetConsumingEnumerable())
			{
				try { action(); }
				catch (Exception e) { error[0] = e; }
				done.Set();
			}
		}

		/// <summary>Runs the action on this thread and waits for it; an exception is rethrown here.</summary>
		public void Run(Action action)
		{
			using var done = new ManualResetEventSlim();
			var error = new Exception[1];
			queue.Add((action, done, error));
			done.Wait();
			if (error[0] != null)
				ExceptionDispatchInfo.Capture(error[0]).Throw();
		}
	}
}
