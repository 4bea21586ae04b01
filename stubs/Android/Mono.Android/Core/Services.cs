// Stand-in for the system services that belong to the UI side of Android.Content.Context.
namespace Android.Content
{
	public abstract partial class Context
	{
		Java.Lang.Object GetUiService(string name) => name switch
		{
			LayoutInflaterService => new Android.Views.LayoutInflater(this),
			_ => null,
		};
	}
}
