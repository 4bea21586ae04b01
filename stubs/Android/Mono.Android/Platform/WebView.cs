// Stand-in for Android.Webkit.WebView: keeps the page it was given, which the screen prints.
using System.Collections.Generic;
using Android.Content;

namespace Android.Webkit
{
	public class WebView : Android.Views.ViewGroup
	{
		public WebView(Context context) : base(context) { }

		/// <summary>The HTML last loaded.</summary>
		internal string html;

		public virtual void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) => html = data;

		internal override IEnumerable<string> Details => html == null ? new string[0] : new[] { "html: \"" + html + "\"" };
	}
}
