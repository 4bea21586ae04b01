/*
 * Subclasses SwitchPreference under the Java name com.crewnerd.CustomSwitchPreference and adds no
 * behaviour. The shorter constructors chain to the three-argument one and default to the platform
 * switch preference style. The IntPtr constructor wraps an existing Java object.
 */
using System;

using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Preferences;

namespace com.crewnerd
{
	[Register("com.crewnerd.CustomSwitchPreference")]
	public class CustomSwitchPreference : SwitchPreference
	{
		public CustomSwitchPreference(Context context) :
			this(context, null)
		{
		}

		public CustomSwitchPreference(Context context, IAttributeSet attrs) :
			this(context, attrs, Android.Resource.Attribute.SwitchPreferenceStyle)
		{
		}

		public CustomSwitchPreference(Context context, IAttributeSet attrs, int defStyle) :
			base(context, attrs, defStyle)
		{
		}

		protected CustomSwitchPreference(IntPtr javaReference, JniHandleOwnership transfer) 
			: base(javaReference, transfer)
		{
		}
	}
}
