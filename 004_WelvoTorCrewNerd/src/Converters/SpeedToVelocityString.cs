/*
 * Turns a float speed into velocity text by handing it to UIHelpers.VelocityStringFromSpeed. The
 * binding parameter picks the display form or the voice-readable form. The static Convert(float)
 * helper goes through the shared Converter with a null parameter, so it always gets the display
 * form. ConvertBack always throws.
 */
using System;
using System.Globalization;
using System.Text;

using WelvoTor.CrewNerd.Common;

namespace WelvoTor.CrewNerd.Converters
{
	public class SpeedToVelocityString : IValueConverter
	{
		static public string Convert(float value)
		{
			return (string)SpeedToVelocityString.Converter.Convert(value, typeof(string), null, CultureInfo.CurrentCulture);
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Any non-null parameter selects the voice-readable form, whatever its value.
			var voiceReadable = (parameter != null);
			var speed = (float)value;

			// The culture argument is not used. Formatting is left entirely to UIHelpers.
			return UIHelpers.VelocityStringFromSpeed(speed, voiceReadable);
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

		static SpeedToVelocityString()
		{
			Converter = new SpeedToVelocityString();
		}
	}
}
