// Stand-in for Org.Json.JSONObject: only named in the 001 binding's signatures.
namespace Org.Json
{
	public class JSONObject : Java.Lang.Object
	{
	}
}
