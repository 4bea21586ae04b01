// Android.Graphics must exist for Sensors.cs's `using Android.Graphics;` (it uses nothing from it).
// This internal marker makes the namespace exist until the view stand-ins add its real types.
namespace Android.Graphics
{
	internal static class NamespaceMarker
	{
	}
}
