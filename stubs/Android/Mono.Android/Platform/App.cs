// Stand-in for Android.App: activities and their lifecycle, the attributes that declare the app's
// parts in its manifest, the activity lifecycle callbacks and the platform Dialog. The activity
// stack itself is Android.StandIn.Activities.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
	public enum Result
	{
		Canceled = 0,
		Ok = -1,
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public ConfigChanges ConfigurationChanges { get; set; }
		public bool Exported { get; set; }
		public string Icon { get; set; }
		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
		public string Theme { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ApplicationAttribute : Attribute
	{
		public bool Debuggable { get; set; }
		public string Icon { get; set; }
		public string Label { get; set; }
		public string Theme { get; set; }
		public bool UsesCleartextTraffic { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class MetaDataAttribute : Attribute
	{
		public MetaDataAttribute(string name) { Name = name; }
		public string Name { get; }
		public string Resource { get; set; }
		public string Value { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class UsesLibraryAttribute : Attribute
	{
		public UsesLibraryAttribute(string name, bool required) { Name = name; Required = required; }
		public string Name { get; }
		public bool Required { get; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ContentProviderAttribute : Attribute
	{
		public ContentProviderAttribute(string[] authorities) { Authorities = authorities; }
		public string[] Authorities { get; }
		public bool Exported { get; set; }
		public bool GrantUriPermissions { get; set; }
	}

	public partial class Application
	{
		public interface IActivityLifecycleCallbacks : IJavaObject
		{
			void OnActivityCreated(Activity activity, Bundle savedInstanceState);
			void OnActivityDestroyed(Activity activity);
			void OnActivityPaused(Activity activity);
			void OnActivityResumed(Activity activity);
			void OnActivitySaveInstanceState(Activity activity, Bundle outState);
			void OnActivityStarted(Activity activity);
			void OnActivityStopped(Activity activity);
		}

		readonly List<IActivityLifecycleCallbacks> lifecycleCallbacks = new List<IActivityLifecycleCallbacks>();

		public virtual void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
		{
			lock (lifecycleCallbacks)
				lifecycleCallbacks.Add(callback);
		}

		public virtual void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
		{
			lock (lifecycleCallbacks)
				lifecycleCallbacks.Remove(callback);
		}

		internal void Dispatch(Action<IActivityLifecycleCallbacks> call)
		{
			IActivityLifecycleCallbacks[] targets;
			lock (lifecycleCallbacks)
				targets = lifecycleCallbacks.ToArray();
			foreach (var target in targets)
				call(target);
		}
	}

	public partial class Activity
	{
		Window window;
		LayoutInflater inflater;
		internal View content;
		internal Activity caller;
		internal AndroidX.Fragment.App.Fragment callerFragment;
		internal int requestCode = -1;
		internal Result resultCode = Result.Canceled;
		internal Intent resultData;
		internal bool resumed, started;
		internal readonly List<AndroidX.Fragment.App.Fragment> fragments = new List<AndroidX.Fragment.App.Fragment>();

		public virtual Intent Intent { get; set; }

		public virtual Window Window => window ??= new Window();

		public virtual LayoutInflater LayoutInflater => inflater ??= new LayoutInflater(this);

		public virtual bool IsFinishing { get; private set; }

		public virtual bool IsDestroyed { get; private set; }

		internal ActivityAttribute Declaration =>
			(ActivityAttribute)Attribute.GetCustomAttribute(GetType(), typeof(ActivityAttribute)) ?? new ActivityAttribute();

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnStart() { }
		protected virtual void OnRestart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPostResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }

		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

		public virtual void OnBackPressed() => Finish();

		public virtual bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
		{
			if (keyCode != Keycode.Back)
				return false;
			OnBackPressed();
			return true;
		}

		public virtual bool OnCreateOptionsMenu(IMenu menu) => true;

		public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

		public virtual void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo) { }

		public virtual bool OnContextItemSelected(IMenuItem item) => false;

		public virtual bool OnNavigateUp() => false;

		/// <summary>A long press on the view opens the context menu that this activity fills.</summary>
		public virtual void RegisterForContextMenu(View view) =>
			view.contextMenu = ((menu, info) => OnCreateContextMenu(menu, view, info), OnContextItemSelected);

		public virtual Android.Content.PM.ScreenOrientation RequestedOrientation { get; set; } = Android.Content.PM.ScreenOrientation.Unspecified;

		public virtual IWindowManager WindowManager => Android.StandIn.Display.WindowManager;

		public Application Application => App;

		public virtual void SetContentView(int layoutResID) => SetContentView(LayoutInflater.Inflate(layoutResID, null));

		public virtual void SetContentView(View view) => content = view;

		public T FindViewById<T>(int id) where T : View => (T)content?.FindViewTraversal(id);

		public void RunOnUiThread(Action action)
		{
			if (Android.StandIn.UiThread.IsCurrent)
				action();
			else
				Android.StandIn.UiThread.Post(action);
		}

		public virtual void StartActivityForResult(Intent intent, int requestCode) =>
			Android.StandIn.Activities.Start(intent, this, requestCode);

		public void SetResult(Result resultCode) => SetResult(resultCode, null);

		public void SetResult(Result resultCode, Intent data)
		{
			this.resultCode = resultCode;
			resultData = data;
		}

		/// <summary>Closes the activity once the current UI message is done, as Android does.</summary>
		public virtual void Finish()
		{
			if (IsFinishing)
				return;
			IsFinishing = true;
			Android.StandIn.UiThread.Post(() => Android.StandIn.Activities.Close(this));
		}

		static Application App => Application.Context as Application;

		internal void PerformCreate()
		{
			OnCreate(null);
			App?.Dispatch(c => c.OnActivityCreated(this, null));
		}

		internal void PerformStart(bool restart)
		{
			if (started)
				return;
			if (restart)
				OnRestart();
			OnStart();
			started = true;
			App?.Dispatch(c => c.OnActivityStarted(this));
		}

		internal void PerformResume()
		{
			if (resumed)
				return;
			OnResume();
			resumed = true;
			foreach (var fragment in fragments.ToArray())
				fragment.PerformResume();
			App?.Dispatch(c => c.OnActivityResumed(this));
			OnPostResume();
		}

		internal void PerformPause()
		{
			if (!resumed)
				return;
			foreach (var fragment in fragments.ToArray())
				fragment.PerformPause();
			OnPause();
			resumed = false;
			App?.Dispatch(c => c.OnActivityPaused(this));
		}

		internal void PerformStop()
		{
			if (!started)
				return;
			OnStop();
			started = false;
			App?.Dispatch(c => c.OnActivityStopped(this));
		}

		internal void PerformDestroy()
		{
			IsFinishing = true;
			OnDestroy();
			IsDestroyed = true;
			App?.Dispatch(c => c.OnActivityDestroyed(this));
		}

		internal void DeliverResult(int code, Result result, Intent data) => OnActivityResult(code, result, data);
	}

	public partial class Dialog : Java.Lang.Object
	{
		internal readonly Context context;
		internal string title;
		internal bool cancelable = true;

		public Dialog(Context context) { this.context = context; }

		public event EventHandler CancelEvent;

		public event EventHandler DismissEvent;

		public virtual bool IsShowing { get; private set; }

		public void SetTitle(string title) => this.title = title;

		public bool RequestWindowFeature(int featureId) => true;

		public virtual void SetCancelable(bool flag) => cancelable = flag;

		public virtual void Show()
		{
			if (IsShowing)
				return;
			IsShowing = true;
			Android.StandIn.Activities.Shown(this);
		}

		public virtual void Dismiss()
		{
			if (!IsShowing)
				return;
			IsShowing = false;
			Android.StandIn.Activities.Hidden(this);
			DismissEvent?.Invoke(this, EventArgs.Empty);
		}

		internal void PerformCancel()
		{
			CancelEvent?.Invoke(this, EventArgs.Empty);
			Dismiss();
		}
	}
}
