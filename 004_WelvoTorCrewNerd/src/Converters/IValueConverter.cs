using System;
using System.Globalization;

namespace WelvoTor.CrewNerd.Converters
{
	/// <summary>
	/// Display conversion of one value, in the shape of the XAML value converters.
	/// </summary>
	public interface IValueConverter
	{
		object Convert(object value, Type targetType, object parameter, CultureInfo culture);
		object Convert(object value, Type targetType, object parameter, string language);
		object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
		object ConvertBack(object value, Type targetType, object parameter, string language);
	}
}
