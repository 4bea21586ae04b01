// Stand-in for Android.Views.SurfaceOrientation: the screen rotation, which the accelerometer
// code uses to remap its axes.
namespace Android.Views
{
	public enum SurfaceOrientation
	{
		Rotation0 = 0,
		Rotation90 = 1,
		Rotation180 = 2,
		Rotation270 = 3,
	}
}
