// Stand-in for the Android.Widget views that the app's layouts and code use, and for the
// Android.Graphics colours and drawables they are given.
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public class TextView : View
	{
		public TextView(Context context) : base(context) { }

		public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			Text = (attrs as Android.StandIn.XmlAttributes)?["text"] ?? "";
		}

		public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs) { }

		protected TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public virtual string Text { get; set; } = "";
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context) { }

		public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public abstract class CompoundButton : Button
	{
		protected CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public virtual bool Checked { get; set; }
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }

		public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }

		public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context) : base(context) { }

		public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}
}

namespace Android.Graphics
{
	public struct Color
	{
		readonly int argb;

		public Color(int argb) { this.argb = argb; }

		public static Color Black => new Color(unchecked((int)0xFF000000));

		public int ToArgb() => argb;

		public override string ToString() => "#" + argb.ToString("X8");
	}
}

namespace Android.Graphics.Drawables
{
	public abstract class Drawable : Java.Lang.Object
	{
	}

	public class ColorDrawable : Drawable
	{
		public ColorDrawable(Android.Graphics.Color color) { Color = color; }

		public Android.Graphics.Color Color { get; }
	}
}
