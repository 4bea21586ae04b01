/*
 * Turns a boxed int course into display text for bindings and shows "--" for negative values. The
 * string-language overload forwards to the CultureInfo overload. ConvertBack always throws. The
 * static constructor creates one shared instance for reuse.
 */
using System;
using System.Globalization;

using WelvoTor.CrewNerd.Common;

namespace WelvoTor.CrewNerd.Converters
{
	/// <summary>
	/// Formats an int course in degrees. Any negative value is shown as "--".
	/// </summary>
	public class CourseToString : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The unboxing cast throws if value is null or is not a boxed int.
			var course = (int)value;

			if (course < 0)
				return "--";

			// This uses the current culture and ignores the culture argument. So 0 prints as "0"
			// and 275 as "275".
			return string.Format(CultureInfo.CurrentCulture, "{0}", course);
		}

		public object Convert(object value, Type targetType, object parameter, string language)
		{
			return Convert(value, targetType, parameter, CultureInfo.CurrentUICulture);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		public object ConvertBack(object value, Type targetType, object parameter, string language)
		{
			throw new NotImplementedException();
		}

		public static IValueConverter Converter { get; private set; }

		static CourseToString()
		{
			Converter = new CourseToString();
		}
	}
}
