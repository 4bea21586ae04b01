// Stand-in for AndroidX ViewPager: the view group that pages between the fragments its adapter
// gives, showing one page at a time. Every page is hosted (created and resumed) from the start.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Util;
using Android.Views;

namespace AndroidX.ViewPager.Widget
{
	public abstract class PagerAdapter : Java.Lang.Object
	{
		public abstract int Count { get; }
	}

	public class ViewPager : ViewGroup
	{
		readonly List<AndroidX.Fragment.App.Fragment> pages = new List<AndroidX.Fragment.App.Fragment>();
		PagerAdapter adapter;
		int currentItem;

		public ViewPager(Context context) : base(context) { }

		public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public PagerAdapter Adapter
		{
			get => adapter;
			set
			{
				adapter = value;
				pages.Clear();
				var host = (Android.App.Activity)Context;
				for (var i = 0; i < adapter.Count; i++)
				{
					// Only a FragmentPagerAdapter works here, any other adapter fails this cast,
					// and a null adapter throws. ViewPager accepts any PagerAdapter and null.
					var page = ((AndroidX.Fragment.App.FragmentPagerAdapter)adapter).GetItem(i);
					pages.Add(page);
					host.Add(page, "android:switcher:" + Id + ":" + i, this);
				}
			}
		}

		public int CurrentItem
		{
			get => currentItem;
			set
			{
				// An index outside the pages is ignored here, while ViewPager clamps it to the
				// first or last page.
				if (value == currentItem || value < 0 || value >= pages.Count)
					return;
				currentItem = value;
				PageSelected?.Invoke(this, new PageSelectedEventArgs(value));
			}
		}

		public event EventHandler<PageSelectedEventArgs> PageSelected;

		internal override IEnumerable<View> Children =>
			currentItem < pages.Count && pages[currentItem].View != null ? new[] { pages[currentItem].View } : new View[0];

		internal override View FindViewTraversal(int id)
		{
			if (id == Id)
				return this;
			foreach (var page in pages)
				if (page.View?.FindViewTraversal(id) is View found)
					return found;
			return null;
		}

		public class PageSelectedEventArgs : EventArgs
		{
			public PageSelectedEventArgs(int position) { Position = position; }
			public int Position { get; }
		}
	}
}
