// Stand-in for the phone's screen as the window manager and the display manager report it
// (Android.Views.Display, IWindowManager, DisplayManager, DisplayMetrics, Android.Graphics.Point):
// a 1080 × 1920 pixel screen held upright.
namespace Android.Views
{
	public interface IWindowManager : Android.Runtime.IJavaObject
	{
		Display DefaultDisplay { get; }
	}

	public sealed class Display : Java.Lang.Object
	{
		internal const int WidthPixels = 1080, HeightPixels = 1920;

		internal Display() { }

		/// <summary>
		/// The rotation never changes here, whatever orientation an activity asks for; Android
		/// reports the current one.
		/// </summary>
		public SurfaceOrientation Rotation => SurfaceOrientation.Rotation0;

		/// <summary>
		/// This gives the whole panel, as GetRealMetrics does; Android's GetSize leaves out system
		/// decorations.
		/// </summary>
		public void GetSize(Android.Graphics.Point outSize)
		{
			outSize.X = WidthPixels;
			outSize.Y = HeightPixels;
		}

		/// <summary>The whole panel: 480 dpi, 3 pixels a dp, font scale 1.</summary>
		public void GetRealMetrics(Android.Util.DisplayMetrics outMetrics)
		{
			outMetrics.WidthPixels = WidthPixels;
			outMetrics.HeightPixels = HeightPixels;
			outMetrics.DensityDpi = Android.Util.DisplayMetricsDensity.Xxhigh;
			outMetrics.Density = 3f;
			outMetrics.ScaledDensity = 3f;
		}
	}
}

namespace Android.Graphics
{
	public class Point : Java.Lang.Object
	{
		public int X;
		public int Y;

		public Point() { }

		public Point(int x, int y) { X = x; Y = y; }
	}
}

namespace Android.StandIn
{
	public static class Display
	{
		sealed class Manager : Java.Lang.Object, Android.Views.IWindowManager
		{
			public Android.Views.Display DefaultDisplay { get; } = new Android.Views.Display();
		}

		public static readonly Android.Views.IWindowManager WindowManager = new Manager();
	}
}

namespace Android.Hardware.Display
{
	public sealed class DisplayManager : Java.Lang.Object
	{
		internal static readonly DisplayManager Default = new DisplayManager();

		public Android.Views.Display[] GetDisplays() => new[] { Android.StandIn.Display.WindowManager.DefaultDisplay };
	}
}

namespace Android.Util
{
	public enum DisplayMetricsDensity
	{
		Xxhigh = 480,
	}

	public class DisplayMetrics : Java.Lang.Object
	{
		public DisplayMetricsDensity DensityDpi { get; set; }

		public float Density { get; set; }

		public float ScaledDensity { get; set; }

		public int HeightPixels { get; set; }

		public int WidthPixels { get; set; }
	}
}
