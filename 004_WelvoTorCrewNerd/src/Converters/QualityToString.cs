/*
 * Shows a boxed int quality as text. Zero and negative values show "--". ConvertBack always
 * throws, and one shared instance is built in the static constructor.
 */
using System;
using System.Globalization;

using WelvoTor.CrewNerd.Common;

namespace WelvoTor.CrewNerd.Converters
{
	public class QualityToString : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var quality = (int)value;

			// Unlike the course converter, zero also counts as no value here.
			if (quality <= 0)
				return "--";

			// Formatting uses the current culture, not the culture argument.
			return string.Format(CultureInfo.CurrentCulture, "{0}", quality);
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

		static QualityToString()
		{
			Converter = new QualityToString();
		}
	}
}
