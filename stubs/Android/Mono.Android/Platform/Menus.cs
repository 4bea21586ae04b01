// Stand-in for Android.Views' menus (the options menu of an activity, the context menu of a view
// registered for one) and the hardware keys. The device opens a menu by asking its owner to fill
// it, then picks an item by its title.
using System;
using System.Collections.Generic;
using Android.Runtime;

namespace Android.Views
{
	public enum ShowAsAction
	{
		Never = 0,
		IfRoom = 1,
		Always = 2,
	}

	public interface IMenuItem : IJavaObject
	{
		int ItemId { get; }
		string TitleFormatted { get; }
		IMenuItem SetIcon(int iconRes);
		void SetShowAsAction([GeneratedEnum] ShowAsAction actionEnum);
	}

	public interface IMenu : IJavaObject
	{
		IMenuItem Add(int groupId, int itemId, int order, string title);
	}

	public interface IContextMenu : IMenu
	{
	}

	public interface IContextMenuContextMenuInfo : IJavaObject
	{
	}

	public enum Keycode
	{
		Back = 4,
		VolumeUp = 24,
		VolumeDown = 25,
	}

	public class KeyEvent : Java.Lang.Object
	{
		public KeyEvent(int action, Keycode code) { KeyCode = code; }

		public Keycode KeyCode { get; }
	}
}

namespace Android
{
	public sealed partial class Resource
	{
		// The platform's menu icons; a menu item's icon is not shown on this screen.
		public static partial class Drawable
		{
			public const int IcMenuDelete = 17301564;
			public const int IcMenuMapmode = 17301572;
			public const int IcMenuSave = 17301582;
		}
	}
}

namespace Android.StandIn
{
	using Android.Views;

	/// <summary>A menu as its owner filled it: the items in the order they were added.</summary>
	public sealed class Menu : Java.Lang.Object, IContextMenu
	{
		public readonly List<Item> Items = new List<Item>();

		public IMenuItem Add(int groupId, int itemId, int order, string title)
		{
			var item = new Item(itemId, title);
			Items.Add(item);
			return item;
		}

		public Item Find(string title) =>
			Items.Find(i => string.Equals(i.TitleFormatted, title, StringComparison.OrdinalIgnoreCase))
			?? throw new InvalidOperationException($"the menu has no item \"{title}\"");

		public sealed class Item : Java.Lang.Object, IMenuItem
		{
			internal Item(int id, string title) { ItemId = id; TitleFormatted = title; }

			public int ItemId { get; }

			public string TitleFormatted { get; }

			public IMenuItem SetIcon(int iconRes) => this;

			public void SetShowAsAction(ShowAsAction actionEnum) { }
		}
	}
}
