// Stand-in for AndroidX ViewPager: the view group that pages between its children.
using Android.Content;
using Android.Util;
using Android.Views;

namespace AndroidX.ViewPager.Widget
{
	public class ViewPager : ViewGroup
	{
		public ViewPager(Context context) : base(context) { }

		public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}
}
