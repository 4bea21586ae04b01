// Stand-in for Android.Preferences' switch preference (a settings-screen row with an on/off
// switch) and for the framework attribute id of its default style.
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Preferences
{
	public abstract class Preference : Java.Lang.Object
	{
		protected Preference(Context context, IAttributeSet attrs, int defStyleAttr) { }

		protected Preference(IntPtr javaReference, JniHandleOwnership transfer) { }
	}

	public abstract class TwoStatePreference : Preference
	{
		protected TwoStatePreference(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

		protected TwoStatePreference(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
	}

	public class SwitchPreference : TwoStatePreference
	{
		public SwitchPreference(Context c, IAttributeSet a, int d) : base(c, a, d) { }

		protected SwitchPreference(IntPtr j, JniHandleOwnership t) : base(j, t) { }
	}
}

namespace Android
{
	public sealed partial class Resource
	{
		public static partial class Attribute
		{
			public const int SwitchPreferenceStyle = 16843629;
		}
	}
}
