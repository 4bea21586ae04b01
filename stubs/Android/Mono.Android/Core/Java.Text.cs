// Stand-in for Java.Text's number formats and Java.Lang's StringBuffer: a DecimalFormat with the
// default pattern (#,##0.###) that appends to a buffer, for a formatter to override.
using System.Globalization;
using System.Text;

namespace Java.Lang
{
	public sealed class StringBuffer : Object
	{
		internal readonly StringBuilder text = new StringBuilder();

		public StringBuffer AppendCodePoint(int codePoint)
		{
			text.Append(char.ConvertFromUtf32(codePoint));
			return this;
		}

		public override string ToString() => text.ToString();
	}
}

namespace Java.Text
{
	public sealed class FieldPosition : Java.Lang.Object
	{
	}

	public abstract class Format : Java.Lang.Object
	{
	}

	public abstract class NumberFormat : Format
	{
		public abstract Java.Lang.StringBuffer Format(double number, Java.Lang.StringBuffer toAppendTo, FieldPosition pos);
	}

	public class DecimalFormat : NumberFormat
	{
		public override Java.Lang.StringBuffer Format(double number, Java.Lang.StringBuffer toAppendTo, FieldPosition pos)
		{
			toAppendTo.text.Append(number.ToString("#,##0.###", CultureInfo.InvariantCulture));
			return toAppendTo;
		}
	}
}
