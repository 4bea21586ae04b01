/*
 * Shows a fixed list of strings as rows built from Android's stock one-line list item layout. The
 * strings are copied once, when the adapter is built, and each row's id is its position. Rows are
 * reused through convertView and given their colours again on every GetView call.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using WelvoTor.CrewNerd;

namespace HtmlHelp
{
	public class SectionListAdapter : BaseAdapter<string>
	{
		readonly List<string> items;

		public SectionListAdapter (IEnumerable<string> items)
		{
			// Copies the sequence, so later changes to the caller's collection do not reach the
			// rows.
			this.items = new List<string> (items);
		}

		public override int Count {
			get { return items.Count; }
		}

		public override string this [int position] {
			get { return items [position]; }
		}

		public override long GetItemId (int position)
		{
			// The id is the position, so the third row has id 2.
			return position;
		}

		public override bool IsEnabled (int position)
		{
			// If the base check throws, the row is reported as disabled and the exception does not
			// propagate.
			try {
				return base.IsEnabled( position );
			}
			catch (Exception) {
				return false;
			}

		}

		public override View GetView (int position, View convertView, ViewGroup parent)
		{
			var view = convertView;
			if (view == null) {
				view = (Application.Context.GetSystemService(Context.LayoutInflaterService) as LayoutInflater).Inflate(global::Android.Resource.Layout.SimpleListItem1, null);
				// Rows are read out by accessibility services, so a section can be heard and chosen.
				view.ImportantForAccessibility = ImportantForAccessibility.Yes;
				view.SetAccessibilityDelegate( new View.AccessibilityDelegate( ) );
			}

			// Reused rows are styled again here, so every row gets a white background and black
			// text whether it is new or recycled.
			view.Background = new ColorDrawable(Color.White);

			TextView textView = view.FindViewById<TextView> (Android.Resource.Id.Text1);
			textView.SetTextColor(Color.Black);
			textView.Text = items [position];

			return view;
		}
	}
}
