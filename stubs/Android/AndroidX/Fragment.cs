// Stand-in for AndroidX Fragment: fragments hosted by an activity (created, given their view,
// resumed and paused with it), the fragment manager's transactions, and the pager adapter that
// hands a ViewPager its pages.
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;

namespace AndroidX.Fragment.App
{
	public class Fragment : Java.Lang.Object
	{
		internal FragmentActivity activity;
		internal string tag;
		internal ViewGroup container;
		bool resumed;

		public FragmentActivity Activity => activity;

		public virtual View View { get; private set; }

		public virtual void OnCreate(Bundle savedInstanceState) { }

		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;

		public virtual void OnResume() { }

		public virtual void OnPause() { }

		public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }

		public virtual void OnActivityResult(int requestCode, int resultCode, Intent data) { }

		public virtual void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo) { }

		public virtual bool OnContextItemSelected(IMenuItem item) => false;

		public virtual void RegisterForContextMenu(View view) =>
			view.contextMenu = ((menu, info) => OnCreateContextMenu(menu, view, info), OnContextItemSelected);

		/// <summary>Starts an activity whose result comes back to this fragment's OnActivityResult.</summary>
		public virtual void StartActivityForResult(Intent intent, int requestCode) =>
			Android.StandIn.Activities.Start(intent, activity, requestCode, this);

		internal void Attach(FragmentActivity host, ViewGroup container)
		{
			activity = host;
			this.container = container;
			OnCreate(null);
			CreateView();
		}

		/// <summary>Builds the fragment's view again and puts it where the old one was.</summary>
		internal void CreateView()
		{
			var old = View;
			View = OnCreateView(activity.LayoutInflater, container, null);
			if (container is AndroidX.ViewPager.Widget.ViewPager)
				return;
			var index = old == null ? -1 : container.children.IndexOf(old);
			if (old != null)
				container.RemoveView(old);
			if (View != null)
				container.Add(View, index);
		}

		internal void PerformResume()
		{
			if (resumed)
				return;
			resumed = true;
			OnResume();
		}

		internal void PerformPause()
		{
			if (!resumed)
				return;
			resumed = false;
			OnPause();
		}
	}

	public class FragmentActivity : Android.App.Activity
	{
		FragmentManager fragmentManager;

		public virtual FragmentManager SupportFragmentManager => fragmentManager ??= new FragmentManager(this);
	}

	public class FragmentManager : Java.Lang.Object
	{
		readonly FragmentActivity host;

		internal FragmentManager(FragmentActivity host) { this.host = host; }

		public Fragment FindFragmentByTag(string tag) => host.fragments.LastOrDefault(f => f.tag == tag);

		public FragmentTransaction BeginTransaction() => new FragmentTransaction(host);
	}

	/// <summary>Adds fragments to a container view, or rebuilds their views (detach pauses, attach builds and resumes), on Commit.</summary>
	public class FragmentTransaction : Java.Lang.Object
	{
		readonly FragmentActivity host;
		readonly List<System.Action> steps = new List<System.Action>();

		internal FragmentTransaction(FragmentActivity host) { this.host = host; }

		public virtual FragmentTransaction Add(int containerViewId, Fragment fragment, string tag)
		{
			steps.Add(() => host.Add(fragment, tag, host.FindViewById<ViewGroup>(containerViewId)));
			return this;
		}

		public virtual FragmentTransaction Detach(Fragment fragment)
		{
			steps.Add(fragment.PerformPause);
			return this;
		}

		/// <summary>The fragment builds its view again, and resumes when its activity is resumed.</summary>
		public virtual FragmentTransaction Attach(Fragment fragment)
		{
			steps.Add(() =>
			{
				fragment.CreateView();
				if (host.resumed)
					fragment.PerformResume();
			});
			return this;
		}

		public int Commit()
		{
			foreach (var step in steps)
				step();
			return 0;
		}
	}

	/// <summary>Gives a ViewPager one fragment per page.</summary>
	public abstract class FragmentPagerAdapter : AndroidX.ViewPager.Widget.PagerAdapter
	{
		protected FragmentPagerAdapter(FragmentManager fm) { }

		public abstract Fragment GetItem(int position);
	}
}

namespace Android.App
{
	public partial class Activity
	{
		/// <summary>Hosts a fragment: it is created, builds its view in the container, and resumes with this activity.</summary>
		internal void Add(AndroidX.Fragment.App.Fragment fragment, string tag, ViewGroup container)
		{
			fragment.tag = tag;
			fragments.Add(fragment);
			fragment.Attach((AndroidX.Fragment.App.FragmentActivity)this, container);
			if (resumed)
				fragment.PerformResume();
		}
	}
}
