// The stand-in phone's own machinery, which Android keeps out of the app's sight: the one UI
// thread (the main looper) with its SynchronizationContext, and the app's resources (the Resource
// class and the layout files beside the app). The device and the tests drive the phone through
// this namespace.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Android.StandIn
{
	/// <summary>
	/// The UI thread. Activity lifecycle calls, view events, dialog buttons, RunOnUiThread and the
	/// continuations of awaits made on it all run here, one at a time.
	/// </summary>
	public static class UiThread
	{
		static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		static readonly List<Exception> crashes = new List<Exception>();
		static readonly Thread thread;
		static long posted, done, requests;

		static UiThread()
		{
			thread = new Thread(Loop) { IsBackground = true, Name = "main" };
			thread.Start();
			DiagnosticListener.AllListeners.Subscribe(new HttpRequests());
		}

		public static bool IsCurrent => Thread.CurrentThread == thread;

		/// <summary>Exceptions that escaped to the looper; on a phone each would end the app.</summary>
		public static IReadOnlyList<Exception> Crashes { get { lock (crashes) return crashes.ToArray(); } }

		static void Loop()
		{
			SynchronizationContext.SetSynchronizationContext(new Context());
			foreach (var action in queue.GetConsumingEnumerable())
			{
				try { action(); }
				catch (Exception e)
				{
					lock (crashes)
						crashes.Add(e);
					Android.Util.Log.Error("AndroidRuntime", "FATAL EXCEPTION: main " + e);
				}
				Interlocked.Increment(ref done);
			}
		}

		public static void Post(Action action)
		{
			Interlocked.Increment(ref posted);
			queue.Add(action);
		}

		/// <summary>Runs the action on the UI thread and waits for it; an exception is rethrown here.</summary>
		public static void Invoke(Action action) => Invoke<object>(() => { action(); return null; });

		public static T Invoke<T>(Func<T> func)
		{
			if (IsCurrent)
				return func();
			T result = default;
			ExceptionDispatchInfo error = null;
			using var finished = new ManualResetEventSlim();
			Post(() =>
			{
				try { result = func(); }
				catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
				finally { finished.Set(); }
			});
			finished.Wait();
			error?.Throw();
			return result;
		}

		/// <summary>
		/// Waits until the UI thread has had nothing to do for quietMs, and no HTTP request or async
		/// handler is on its way (the app awaits them), or until timeoutMs has passed (a running practice keeps
		/// it busy for good).
		/// </summary>
		public static void WaitIdle(int quietMs = 50, int timeoutMs = 5000)
		{
			var deadline = Environment.TickCount64 + timeoutMs;
			while (Environment.TickCount64 < deadline)
			{
				var before = Interlocked.Read(ref posted);
				if (Interlocked.Read(ref done) == before && Interlocked.Read(ref requests) == 0)
				{
					Thread.Sleep(quietMs);
					if (Interlocked.Read(ref posted) == before && Interlocked.Read(ref done) == before && Interlocked.Read(ref requests) == 0)
						return;
				}
				else
					Thread.Sleep(2);
			}
		}

		/// <summary>Counts the HTTP requests (HttpClient, WebRequest, WebClient) on their way.</summary>
		sealed class HttpRequests : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
		{
			public void OnNext(DiagnosticListener listener)
			{
				if (listener.Name == "HttpHandlerDiagnosticListener")
					listener.Subscribe(this);
			}

			public void OnNext(KeyValuePair<string, object> e)
			{
				if (e.Key == "System.Net.Http.HttpRequestOut.Start")
					Interlocked.Increment(ref requests);
				else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
					Interlocked.Decrement(ref requests);
			}

			public void OnCompleted() { }

			public void OnError(Exception error) { }
		}

		sealed class Context : SynchronizationContext
		{
			public override void Post(SendOrPostCallback d, object state) => UiThread.Post(() => d(state));

			public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

			public override SynchronizationContext CreateCopy() => this;

			// An async void method on the UI thread (an event handler) counts as work on its way
			// until it returns, as its awaits may leave the UI thread quiet for a while.
			public override void OperationStarted() => Interlocked.Increment(ref requests);

			public override void OperationCompleted() => Interlocked.Decrement(ref requests);
		}
	}

	/// <summary>
	/// The app's compiled resources: the Resource class of the app assembly (ids by name and back)
	/// and the layout files under Resources/layout beside it.
	/// </summary>
	public static class AppResources
	{
		static Assembly app;
		static Dictionary<string, Dictionary<string, int>> byKind;
		static Dictionary<int, string> idNames;

		/// <summary>The app assembly: the one that holds the [Application] class.</summary>
		public static Assembly App
		{
			get
			{
				return app ??= AppDomain.CurrentDomain.GetAssemblies()
					.FirstOrDefault(a => !a.IsDynamic && SafeTypes(a).Any(t => t.IsDefined(typeof(Android.App.ApplicationAttribute), false)));
			}
			set { app = value; byKind = null; idNames = null; }
		}

		static Type[] SafeTypes(Assembly a)
		{
			try { return a.GetTypes(); }
			catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
		}

		static void Load()
		{
			if (byKind != null)
				return;
			var resource = SafeTypes(App).First(t => t.Name == "Resource" && t.GetNestedType("Layout") != null);
			byKind = resource.GetNestedTypes().ToDictionary(t => t.Name, t => t.GetFields(BindingFlags.Public | BindingFlags.Static)
				.Where(f => f.FieldType == typeof(int)).ToDictionary(f => f.Name, f => (int)f.GetValue(null)));
			idNames = byKind["Id"].ToDictionary(kv => kv.Value, kv => kv.Key);
		}

		public static int Id(string name)
		{
			Load();
			return byKind["Id"].TryGetValue(name, out var id) ? id : throw new ArgumentException("no such id: " + name);
		}

		public static string IdName(int id)
		{
			Load();
			return idNames.TryGetValue(id, out var name) ? name
				: id == Android.Resource.Id.Text1 ? "text1" : id == Android.Resource.Id.Text2 ? "text2" : null;
		}

		/// <summary>The name of a resource of one kind (Raw, Drawable, Attribute…), or null.</summary>
		public static string Name(string kind, int id)
		{
			Load();
			return byKind.TryGetValue(kind, out var names) ? names.FirstOrDefault(kv => kv.Value == id).Key : null;
		}

		public static string LayoutName(int layoutId)
		{
			Load();
			return byKind["Layout"].FirstOrDefault(kv => kv.Value == layoutId).Key;
		}

		/// <summary>The folder that holds Resources/ and Assets/: beside the program, or beside the app.</summary>
		public static string Folder(string name)
		{
			foreach (var dir in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(App.Location) })
				if (Directory.Exists(Path.Combine(dir, name)))
					return Path.Combine(dir, name);
			throw new DirectoryNotFoundException(name + " not found beside the app");
		}

		public static string LayoutFile(int layoutId)
		{
			var name = LayoutName(layoutId) ?? throw new ArgumentException("no such layout: " + layoutId);
			var folder = Path.Combine(Folder("Resources"), "layout");
			return Directory.GetFiles(folder, "*.xml").FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase))
				?? throw new FileNotFoundException("layout file missing: " + name);
		}
	}
}
