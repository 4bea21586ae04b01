// Stand-in for Android.OS.Bundle, as far as the GPS listener's status call needs it (the extras,
// which the stand-in never sends). Partial, so that the activity stand-ins can add their members.
namespace Android.OS
{
	public sealed partial class Bundle : Java.Lang.Object
	{
	}
}
