/*
 * Application class whose attributes set the icon, theme, map and Play Services metadata, and the
 * legacy HTTP library. On creation it registers itself for activity lifecycle callbacks and starts
 * App Center crash reporting. On termination it records an "AppTerminate" event through the shared
 * model's Mixpanel client and then unregisters. All seven lifecycle callbacks have empty bodies.
 */
using System;
using Android.Runtime;
using Android.OS;
using System.Security;
using Android.App;
using Xamarin.Essentials;

namespace WelvoTor.CrewNerd
{
	[Application( Icon = "@drawable/ic_launcher", Label = "CrewNerd", Debuggable = false, Theme = "@style/AppTheme", UsesCleartextTraffic = true )]
    [MetaData( "com.google.android.maps.v2.API_KEY", Value = "YOUR_GOOGLE_MAPS_API_KEY" )]
    [MetaData( "com.google.android.gms.version", Value = "@integer/google_play_services_version" )]
    [UsesLibrary( "org.apache.http.legacy", false )]
    public class CrewNerdApp : Application, Application.IActivityLifecycleCallbacks
	{
		private const string AppCenterAppId = "YOUR_APPCENTER_APP_ID";

		/// <summary>
		/// Xamarin uses this handle-and-ownership constructor to build the managed peer of the Java
		/// application object.
		/// </summary>
		public CrewNerdApp( IntPtr javaReference, JniHandleOwnership transfer ) : base( javaReference, transfer )
		{
			PreventLinkerFromStrippingCommonLocalizationReferences( );
		}

		[SecuritySafeCritical]
		public override void OnCreate( )
		{
			base.OnCreate( );

			// This registration is matched by the unregister call in OnTerminate.
			RegisterActivityLifecycleCallbacks( this );

			Microsoft.AppCenter.AppCenter.Start( AppCenterAppId, typeof( Microsoft.AppCenter.Crashes.Crashes ) );
		}

		public override void OnTerminate( )
		{
			base.OnTerminate( );

			// The null-conditional call means no event is sent when the Mixpanel client has not
			// been set.
			Model.Instance.MixpanelAPI?.Track( "AppTerminate" );

			UnregisterActivityLifecycleCallbacks( this );
		}

		public void OnActivityCreated( Activity activity, Bundle savedInstanceState )
		{
		}

		public void OnActivityDestroyed( Activity activity )
		{
		}

		public void OnActivityPaused( Activity activity )
		{
		}

		public void OnActivityResumed( Activity activity )
		{
		}

		public void OnActivitySaveInstanceState( Activity activity, Bundle outState )
		{
		}

		public void OnActivityStarted( Activity activity )
		{
		}

		public void OnActivityStopped( Activity activity )
		{
		}

		/// <summary>
		/// Creating one instance of each calendar keeps these types referenced, so the linker does
		/// not strip them. The locals are never read, which is why warning 219 is turned off.
		/// </summary>
		static void PreventLinkerFromStrippingCommonLocalizationReferences()
		{
			#pragma warning disable 219

			var gregorian = new System.Globalization.GregorianCalendar();
			var persian = new System.Globalization.PersianCalendar();
			var umAlQura = new System.Globalization.UmAlQuraCalendar();
			var thaiBuddhist = new System.Globalization.ThaiBuddhistCalendar();

			#pragma warning restore 219
		}

	}
}
