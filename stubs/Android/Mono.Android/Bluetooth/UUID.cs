// Stand-in for Java.Util.UUID, which the Bluetooth code uses to name services and characteristics.
using System;

namespace Java.Util
{
	public sealed class UUID : Java.Lang.Object, IComparable<UUID>
	{
		readonly Guid value;

		UUID(Guid value) { this.value = value; }

		public static UUID FromString(string name) => new UUID(Guid.Parse(name));

		public int CompareTo(Java.Lang.Object o) => CompareTo(o as UUID);

		public int CompareTo(UUID other) => other == null ? 1 : string.CompareOrdinal(ToString(), other.ToString());

		public override string ToString() => value.ToString("D");
	}
}
