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

		internal void Add(View child)
		{
			child.parent?.children.Remove(child);
			child.parent = this;
			children.Add(child);
		}

		internal override View FindViewTraversal(int id) =>
			base.FindViewTraversal(id) ?? children.Select(c => c.FindViewTraversal(id)).FirstOrDefault(v => v != null);

		internal override IEnumerable<View> Children => children;
	}

	/// <summary>A touch at one point of the view, in pixels.</summary>
	public sealed class MotionEvent : Java.Lang.Object
	{
		readonly float x, y;

		internal MotionEvent(float x, float y) { this.x = x; this.y = y; }

		public float GetX() => x;

		public float GetY() => y;
	}

	public class LayoutInflater : Java.Lang.Object
	{
		static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
		readonly Context context;

		internal LayoutInflater(Context context) { this.context = context; }

		public virtual View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

		/// <summary>Builds the view tree of a layout file; the root element gives the returned view.</summary>
		public virtual View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			var xml = XDocument.Load(Android.StandIn.AppResources.LayoutFile(resource));
			var view = Build(xml.Root);
			if (root != null && attachToRoot)
			{
				root.Add(view);
				return root;
			}
			return view;
		}

		View Build(XElement element)
		{
			var attrs = new Android.StandIn.XmlAttributes(element.Attributes()
				.Where(a => a.Name.Namespace == AndroidNs)
				.ToDictionary(a => a.Name.LocalName, a => a.Value));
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
		Fullscreen = 1024,
	}

	public class Window : Java.Lang.Object
	{
		internal WindowManagerFlags flags;

		internal Window() { }

		public virtual void SetFlags([GeneratedEnum] WindowManagerFlags flags, [GeneratedEnum] WindowManagerFlags mask) =>
			this.flags = (this.flags & ~mask) | (flags & mask);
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
