using System;
using Android.Views;
using Android.Util;
using Android.Content;
using AndroidX.ViewPager.Widget;

namespace com.crewnerd
{
	/// <summary>
	/// ViewPager whose swiping can be turned off with IsLocked. While it is locked, both touch
	/// handlers return false, so the base pager never sees the event. Exceptions from the base
	/// handlers are caught and treated as unhandled touches.
	/// </summary>
	public class LockableViewPager : ViewPager
	{
		public LockableViewPager( Context context ) : base( context )
		{
		}

		public bool IsLocked { get; set; }

		public LockableViewPager( Context context, IAttributeSet attrs ) : base( context, attrs )
		{
		}

		public override bool OnInterceptTouchEvent( MotionEvent ev )
		{
			if (IsLocked)
				return false;

			try {
				return base.OnInterceptTouchEvent( ev );
			}
			catch (Exception)
			{
				return false;
			}
		}

		public override bool OnTouchEvent( MotionEvent e )
		{
			if (IsLocked)
				return false;

			// Touches with a negative X or Y are dropped before they reach the base pager.
			if (e.GetX( ) < 0 || e.GetY( ) < 0)
				return false;

			try {
				return base.OnTouchEvent( e );
			}
			catch (Exception)
			{
				return false;
			}
		}

	}
}
