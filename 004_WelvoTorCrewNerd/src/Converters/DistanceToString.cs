/*
 * Formats a distance held in meters as text in the unit chosen in Model.Instance.Settings. The
 * static Convert(float) helper and bindings both reach the same instance Convert through the
 * shared Converter. ConvertBack always throws.
 */
using System;
using System.Globalization;
using System.Text;

using WelvoTor.CrewNerd.Common;

namespace WelvoTor.CrewNerd.Converters
{
	public class DistanceToString : IValueConverter
	{
		static public string Convert(float value)
		{
			// This boxes the float, passes it through the shared instance with the current
			// culture, and casts the object result back to string.
			return (string)DistanceToString.Converter.Convert(value, typeof(string), null, CultureInfo.CurrentCulture);
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var distance = (float)value;

			// Make things simple and return integer meters
			if (Model.Instance.Settings.Units == Units.Meters)
				return string.Format(culture, "{0}", (int)Math.Round(distance));

			// Other units are converted from the metric standard
			var convertedDistance = UIHelpers.MetersToDistance(distance);
			// Rounding to three places before the F3 format gives a fixed width, so a converted
			// value of 1.23456 prints as "1.235" and 2 prints as "2.000".
			return string.Format(culture, "{0:F3}", Math.Round(convertedDistance, 3));
	}

		public object Convert(object value, Type targetType, object parameter, string language)
		{
			return this.Convert(value, targetType, parameter, CultureInfo.CurrentUICulture);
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

		static DistanceToString()
		{
			Converter = new DistanceToString();
		}
	}
}
