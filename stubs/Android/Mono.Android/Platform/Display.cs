// Stand-in for the phone's screen as the window manager reports it (Android.Views.Display,
// IWindowManager, Android.Graphics.Point): a 1080 × 1920 pixel screen held upright.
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

		public SurfaceOrientation Rotation => SurfaceOrientation.Rotation0;

		public void GetSize(Android.Graphics.Point outSize)
		{
			outSize.X = WidthPixels;
			outSize.Y = HeightPixels;
		}
	}
}

namespace Android.Graphics
{
	public class Point : Java.Lang.Object
	{
		public int X;
		public int Y;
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
