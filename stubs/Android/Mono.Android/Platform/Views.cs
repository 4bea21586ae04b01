// Stand-in for Android.Views (views, view groups, the layout inflater, the window, touch events)
// and Android.Util.IAttributeSet. Views keep their state in plain fields; a view tree comes from
// a layout file through LayoutInflater, which builds the classes the elements name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Util
{
	public interface IAttributeSet : IJavaObject
	{
	}
}

namespace Android.Views
{
	public enum ViewStates
	{
		Visible = 0,
		Invisible = 4,
		Gone = 8,
	}

	public enum ImportantForAccessibility
	{
		Auto = 0,
		Yes = 1,
		No = 2,
		NoHideDescendants = 4,
	}

	public partial class View : Java.Lang.Object
	{
		public const int NoId = -1;

		internal ViewGroup parent;

		public View(Context context) { Context = context; }

		public View(Context context, IAttributeSet attrs) : this(context)
		{
			if (attrs is Android.StandIn.XmlAttributes xml)
			{
				var id = xml["id"];
				if (id != null)
					Id = Android.StandIn.AppResources.Id(id.Substring(id.IndexOf('/') + 1));
				Visibility = xml["visibility"] switch
				{
					"gone" => ViewStates.Gone,
					"invisible" => ViewStates.Invisible,
					_ => ViewStates.Visible,
				};
			}
		}

		public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs) { }

		protected View(IntPtr javaReference, JniHandleOwnership transfer) { }

		public Context Context { get; }

		public virtual int Id { get; set; } = NoId;

		public virtual ViewStates Visibility { get; set; }

		public virtual bool Enabled { get; set; } = true;

		public virtual ImportantForAccessibility ImportantForAccessibility { get; set; }

		public event EventHandler Click;

		public event EventHandler<LongClickEventArgs> LongClick;

		/// <summary>Fills the context menu of a view registered for one (position: an adapter row or -1).</summary>
		internal (Action<IContextMenu, IContextMenuContextMenuInfo> fill, Func<IMenuItem, bool> select) contextMenu;

		public event EventHandler<TouchEventArgs> Touch;

		public virtual bool LongClickable { get; set; } = true;

		public virtual Java.Lang.Object Tag { get; set; }

		public virtual Android.Graphics.Drawables.Drawable Background { get; set; }

		public virtual ViewGroup.LayoutParams LayoutParameters { get; set; }

		public virtual void SetBackgroundColor(Android.Graphics.Color color) => Background = new Android.Graphics.Drawables.ColorDrawable(color);

		public bool RequestFocus() => true;

		public int Width => 0;

		public int Height => 0;

		public virtual int PaddingLeft => 0;

		public virtual int PaddingTop => 0;

		public virtual int PaddingRight => 0;

		public virtual int PaddingBottom => 0;

		protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }

		/// <summary>A long press: the LongClick handlers run when the view takes long presses.</summary>
		public virtual bool PerformLongClick()
		{
			if (!LongClickable)
				return false;
			var args = new LongClickEventArgs(true);
			LongClick?.Invoke(this, args);
			return LongClick != null && args.Handled || ShowContextMenu(null);
		}

		/// <summary>Opens the context menu of a view registered for one, when its owner adds items.</summary>
		internal bool ShowContextMenu(IContextMenuContextMenuInfo info)
		{
			if (contextMenu.fill == null)
				return false;
			var menu = new Android.StandIn.Menu();
			contextMenu.fill(menu, info);
			if (menu.Items.Count == 0)
				return false;
			Android.StandIn.Activities.ContextMenu = (menu, contextMenu.select);
			return true;
		}

		/// <summary>A touch: the Touch handlers see it first, then the view's own OnTouchEvent.</summary>
		public virtual bool DispatchTouchEvent(MotionEvent e)
		{
			if (Touch != null)
			{
				var args = new TouchEventArgs(true, e);
				Touch(this, args);
				if (args.Handled)
					return true;
			}
			return OnTouchEvent(e);
		}

		public class LongClickEventArgs : EventArgs
		{
			public LongClickEventArgs(bool handled) { Handled = handled; }
			public bool Handled { get; set; }
		}

		public class TouchEventArgs : EventArgs
		{
			public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
			public bool Handled { get; set; }
			public MotionEvent Event { get; }
		}

		public virtual bool PerformClick()
		{
			if (Click == null)
				return false;
			Click(this, EventArgs.Empty);
			return true;
		}

		public virtual bool OnTouchEvent(MotionEvent e) => false;

		public void SetAccessibilityDelegate(AccessibilityDelegate @delegate) { }

		public T FindViewById<T>(int id) where T : View => (T)FindViewTraversal(id);

		internal virtual View FindViewTraversal(int id) => id == Id ? this : null;

		internal virtual IEnumerable<View> Children => Enumerable.Empty<View>();

		/// <summary>What a view draws that is not a child view (a map's overlays), one line each, for the screen print.</summary>
		internal virtual IEnumerable<string> Details => Enumerable.Empty<string>();

		public class AccessibilityDelegate : Java.Lang.Object
		{
		}
	}

	public abstract partial class ViewGroup : View
	{
		internal readonly List<View> children = new List<View>();

		protected ViewGroup(Context context) : base(context) { }

		protected ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }

		protected ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

		protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public virtual bool OnInterceptTouchEvent(MotionEvent ev) => false;

		public virtual DescendantFocusability DescendantFocusability { get; set; }

		public virtual void AddView(View child) => Add(child);

		public virtual void AddView(View child, int index) => Add(child, index);

		public virtual void RemoveAllViews()
		{
			foreach (var child in children)
				child.parent = null;
			children.Clear();
		}

		public virtual void RemoveView(View view)
		{
			if (children.Remove(view))
				view.parent = null;
		}

		internal void Add(View child, int index = -1)
		{
			child.parent?.children.Remove(child);
			child.parent = this;
			children.Insert(index < 0 ? children.Count : index, child);
		}

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int WrapContent = -2;

			public int Width;
			public int Height;

			public LayoutParams(int width, int height) { Width = width; Height = height; }
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height) { }
		}

		internal override View FindViewTraversal(int id) =>
			base.FindViewTraversal(id) ?? children.Select(c => c.FindViewTraversal(id)).FirstOrDefault(v => v != null);

		internal override IEnumerable<View> Children => children;
	}

	public enum DescendantFocusability
	{
		BeforeDescendants = 131072,
		AfterDescendants = 262144,
		BlockDescendants = 393216,
	}

	/// <summary>
	/// A touch at one point of the view, in pixels. A pinch is one event that carries how much
	/// the two fingers' span changed (below 1 when they close).
	/// </summary>
	public sealed class MotionEvent : Java.Lang.Object
	{
		readonly float x, y;
		internal readonly float spanChange;

		internal MotionEvent(float x, float y, float spanChange = 1f) { this.x = x; this.y = y; this.spanChange = spanChange; }

		public float GetX() => x;

		public float GetY() => y;
	}

	public class LayoutInflater : Java.Lang.Object
	{
		static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
		static readonly XNamespace AppNs = "http://schemas.android.com/apk/res-auto";
		readonly Context context;

		internal LayoutInflater(Context context) { this.context = context; }

		public virtual View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

		/// <summary>Builds the view tree of a layout file; the root element gives the returned view.</summary>
		public virtual View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			var view = BuiltIn(resource) ?? Build(XDocument.Load(Android.StandIn.AppResources.LayoutFile(resource)).Root);
			if (root != null && attachToRoot)
			{
				root.Add(view);
				return root;
			}
			return view;
		}

		/// <summary>The platform's own list rows (Android.Resource.Layout), which have no layout file here.</summary>
		View BuiltIn(int resource)
		{
			switch (resource)
			{
				case Android.Resource.Layout.SimpleListItem1:
					return new Android.Widget.TextView(context) { Id = Android.Resource.Id.Text1 };
				case Android.Resource.Layout.SimpleListItemChecked:
					return new Android.Widget.CheckedTextView(context) { Id = Android.Resource.Id.Text1 };
				case Android.Resource.Layout.SimpleListItem2:
					var item = new Android.Widget.TwoLineListItem(context);
					item.Add(new Android.Widget.TextView(context) { Id = Android.Resource.Id.Text1 });
					item.Add(new Android.Widget.TextView(context) { Id = Android.Resource.Id.Text2 });
					return item;
				default:
					return null;
			}
		}

		View Build(XElement element)
		{
			// android: attributes by their name; the app's own (res-auto) attributes as "app:name".
			var attrs = new Android.StandIn.XmlAttributes(element.Attributes()
				.Where(a => a.Name.Namespace == AndroidNs || a.Name.Namespace == AppNs)
				.ToDictionary(a => (a.Name.Namespace == AppNs ? "app:" : "") + a.Name.LocalName, a => a.Value));
			var type = Android.StandIn.XmlAttributes.ViewClass(element.Name.LocalName);
			var view = (View)Activator.CreateInstance(type, context, attrs);
			if (view is ViewGroup group)
				foreach (var child in element.Elements())
					group.Add(Build(child));
			return view;
		}
	}

	[Flags]
	public enum WindowManagerFlags
	{
		KeepScreenOn = 128,
		Fullscreen = 1024,
	}

	public enum WindowFeatures
	{
		// Asked for by RestoreActivity's dialogs; a window feature has no effect on this screen.
		Title = 1,
	}

	public class Window : Java.Lang.Object
	{
		internal WindowManagerFlags flags;

		internal Window() { }

		public virtual void SetFlags([GeneratedEnum] WindowManagerFlags flags, [GeneratedEnum] WindowManagerFlags mask) =>
			this.flags = (this.flags & ~mask) | (flags & mask);

		public virtual void AddFlags([GeneratedEnum] WindowManagerFlags flags) => this.flags |= flags;

		public virtual void ClearFlags([GeneratedEnum] WindowManagerFlags flags) => this.flags &= ~flags;
	}
}

namespace Android.StandIn
{
	/// <summary>The android: attributes of one layout element.</summary>
	public sealed class XmlAttributes : Java.Lang.Object, IAttributeSet
	{
		readonly Dictionary<string, string> values;

		internal XmlAttributes(Dictionary<string, string> values) { this.values = values; }

		public string this[string name] => values.TryGetValue(name, out var v) ? v : null;

		/// <summary>
		/// The class a layout element names: a short name is a platform view (Android.Widget,
		/// Android.Views), a full name is the app's own view or a library's.
		/// </summary>
		internal static Type ViewClass(string name)
		{
			var platform = typeof(XmlAttributes).Assembly;
			var type = name.Contains('.')
				? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null)
				: platform.GetType("Android.Widget." + name) ?? platform.GetType("Android.Views." + name);
			return type ?? throw new InvalidOperationException("Error inflating class " + name);
		}
	}
}

namespace Android.Views
{
	/// <summary>Reads a pinch from touch events: begin, one scale step by the span's change, end.</summary>
	public class ScaleGestureDetector : Java.Lang.Object
	{
		readonly IOnScaleGestureListener listener;

		public ScaleGestureDetector(Context context, IOnScaleGestureListener listener) { this.listener = listener; }

		public virtual float ScaleFactor { get; private set; } = 1f;

		public virtual bool OnTouchEvent(MotionEvent e)
		{
			if (e.spanChange == 1f || !listener.OnScaleBegin(this))
				return false;
			ScaleFactor = e.spanChange;
			listener.OnScale(this);
			listener.OnScaleEnd(this);
			ScaleFactor = 1f;
			return true;
		}

		public interface IOnScaleGestureListener : IJavaObject
		{
			bool OnScale(ScaleGestureDetector detector);
			bool OnScaleBegin(ScaleGestureDetector detector);
			void OnScaleEnd(ScaleGestureDetector detector);
		}
	}
}
