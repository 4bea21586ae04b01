/*
 * Formats a float stroke rate at a precision that depends on its size. Rates below 30 go to the
 * nearest half, rates from 30 to 59 go to whole numbers, and rates of 60 and up go to the nearest
 * even number. Zero or negative shows "--". The static helper uses the shared Converter.
 * ConvertBack always throws.
 */
using System;
using System.Globalization;
using System.Text;

using WelvoTor.CrewNerd.Common;

namespace WelvoTor.CrewNerd.Converters
{
	public class StrokeRateToString : IValueConverter
	{
		static public string Convert(float value)
		{
			return (string)StrokeRateToString.Converter.Convert(value, typeof(string), null, CultureInfo.CurrentCulture);
		}
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var strokeRate = (float)value;

			if (strokeRate <= 0.0)
				return "--";

			if (strokeRate < 30)
			{
				// Doubling and then rounding gives half-stroke steps. For 22.3, 44.6 rounds to 45,
				// and 45/2 = 22 with remainder 1 gives "22½". Math.Round rounds halves to even, so
				// 22.25 gives 44 and shows as "22".
				var rounded = (int)Math.Round(strokeRate * 2);
				return string.Format(CultureInfo.CurrentCulture, "{0}{1}", rounded / 2, rounded % 2 > 0 ? "½" : string.Empty);
			}

			// For 30 to 59, 45.6 shows as "46".
			if (strokeRate < 60)
				return Math.Round(strokeRate).ToString(CultureInfo.CurrentCulture);

			// Always golf tees...
			return (2 * (int)Math.Round(strokeRate / 2)).ToString(CultureInfo.CurrentCulture);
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

		static StrokeRateToString()
		{
			Converter = new StrokeRateToString();
		}
	}
}
