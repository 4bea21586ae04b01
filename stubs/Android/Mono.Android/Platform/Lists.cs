// Stand-in for Android.Widget's adapter views and adapters (ListView with header and footer
// views, BaseAdapter, ArrayAdapter) and for the platform's own list-row layouts. A list's rows
// are what its adapter's GetView gives, asked again each time the list is read, with the row
// view it gave before, as a scrolling list does.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android
{
	public sealed partial class Resource
	{
		public static partial class Id
		{
			public const int Home = 16908332;
			public const int Text1 = 16908308;
			public const int Text2 = 16908309;
		}

		public static partial class Layout
		{
			public const int SimpleListItem1 = 17367043;
			public const int SimpleListItem2 = 17367044;
			public const int SimpleListItemChecked = 17367045;
		}
	}
}

namespace Android.Widget
{
	public interface IAdapter : Android.Runtime.IJavaObject
	{
		int Count { get; }
		long GetItemId(int position);
		View GetView(int position, View convertView, ViewGroup parent);
	}

	public interface IListAdapter : IAdapter
	{
		bool IsEnabled(int position);
	}

	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
	{
		public abstract int Count { get; }

		public abstract long GetItemId(int position);

		public abstract View GetView(int position, View convertView, ViewGroup parent);

		public virtual bool IsEnabled(int position) => true;

		/// <summary>The lists read their rows afresh on each look, so nothing is held to drop.</summary>
		public virtual void NotifyDataSetChanged() { }
	}

	public abstract class BaseAdapter<T> : BaseAdapter
	{
		public abstract T this[int position] { get; }
	}

	/// <summary>One row per object: the layout's text view with that id shows the object's text.</summary>
	public class ArrayAdapter<T> : BaseAdapter<T>
	{
		readonly Context context;
		readonly int resource, textViewResourceId;
		readonly IList<T> objects;

		public ArrayAdapter(Context context, int resource, int textViewResourceId, IList<T> objects)
		{
			this.context = context;
			this.resource = resource;
			this.textViewResourceId = textViewResourceId;
			this.objects = objects;
		}

		public override int Count => objects.Count;

		public override T this[int position] => objects[position];

		public override long GetItemId(int position) => position;

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			var view = convertView ?? new LayoutInflater(context).Inflate(resource, parent, false);
			view.FindViewById<TextView>(textViewResourceId).Text = objects[position]?.ToString() ?? "";
			return view;
		}
	}

	public abstract class AdapterView : ViewGroup
	{
		protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public event EventHandler<ItemClickEventArgs> ItemClick;

		public event EventHandler<ItemLongClickEventArgs> ItemLongClick;

		public abstract int Count { get; }

		/// <summary>A tap on the row at this position.</summary>
		public bool PerformItemClick(View view, int position, long id)
		{
			if (ItemClick == null)
				return false;
			ItemClick(this, new ItemClickEventArgs(this, view, position, id));
			return true;
		}

		/// <summary>
		/// A long press on the row at this position: the ItemLongClick handlers run, and unless
		/// one handles it, the context menu of a list registered for one opens.
		/// </summary>
		internal void PerformItemLongClick(View view, int position)
		{
			var args = new ItemLongClickEventArgs(true, this, view, position, position);
			ItemLongClick?.Invoke(this, args);
			if (ItemLongClick == null || !args.Handled)
				ShowContextMenu(new AdapterContextMenuInfo(view, position, position));
		}

		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
			{
				Parent = parent;
				View = view;
				Position = position;
				Id = id;
			}

			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}

		public class ItemLongClickEventArgs : EventArgs
		{
			public ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id)
			{
				Handled = handled;
				Parent = parent;
				View = view;
				Position = position;
				Id = id;
			}

			public bool Handled { get; set; }
			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}

		public class AdapterContextMenuInfo : Java.Lang.Object, IContextMenuContextMenuInfo
		{
			public AdapterContextMenuInfo(View targetView, int position, long id)
			{
				TargetView = targetView;
				Position = position;
				Id = id;
			}

			public View TargetView { get; }
			public int Position { get; }
			public long Id { get; }
		}
	}

	public abstract class AbsListView : AdapterView
	{
		protected AbsListView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public new class LayoutParams : ViewGroup.LayoutParams
		{
			public LayoutParams(int w, int h) : base(w, h) { }
		}
	}

	/// <summary>Header views, then one row per adapter position, then footer views.</summary>
	public class ListView : AbsListView
	{
		readonly List<View> headers = new List<View>(), footers = new List<View>();
		readonly List<View> rows = new List<View>();
		IListAdapter adapter;

		public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public IListAdapter Adapter
		{
			get => adapter;
			set
			{
				adapter = value;
				rows.Clear();
			}
		}

		public virtual void AddHeaderView(View v) => headers.Add(v);

		public virtual void AddFooterView(View v) => footers.Add(v);

		public virtual void SetFooterDividersEnabled(bool footerDividersEnabled) { }

		public override int Count => headers.Count + (adapter?.Count ?? 0) + footers.Count;

		/// <summary>Every row of the list, headers and footers included, in position order.</summary>
		public IReadOnlyList<View> Rows
		{
			get
			{
				var count = adapter?.Count ?? 0;
				if (rows.Count > count)
					rows.RemoveRange(count, rows.Count - count);
				for (var i = 0; i < count; i++)
				{
					var row = adapter.GetView(i, i < rows.Count ? rows[i] : null, this);
					if (i < rows.Count)
						rows[i] = row;
					else
						rows.Add(row);
				}
				return headers.Concat(rows).Concat(footers).ToList();
			}
		}

		/// <summary>Whether the row at this position takes taps: headers and footers do, adapter rows as the adapter says.</summary>
		public bool IsRowEnabled(int position)
		{
			var index = position - headers.Count;
			return index < 0 || index >= (adapter?.Count ?? 0) || adapter.IsEnabled(index);
		}

		internal override IEnumerable<View> Children => Rows;

		internal override View FindViewTraversal(int id) =>
			id == Id ? this : headers.Concat(footers).Select(v => v.FindViewTraversal(id)).FirstOrDefault(v => v != null);
	}

	/// <summary>The platform's two-line list row: text1 above text2.</summary>
	public class TwoLineListItem : RelativeLayout
	{
		public TwoLineListItem(Context context) : base(context) { }
	}
}
