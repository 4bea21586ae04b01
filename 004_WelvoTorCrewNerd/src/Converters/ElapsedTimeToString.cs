/*
 * Renders a TimeSpan as compact clock text. Whole seconds are kept, and leading zero hours and
 * leading zeros in the first field are dropped. The static Convert(TimeSpan) helper goes through
 * the shared Converter instance, so code and bindings format the same way. ConvertBack always
 * throws.
 */
using System;
using System.Globalization;

using WelvoTor.CrewNerd.Common;

namespace WelvoTor.CrewNerd.Converters
{
	public class ElapsedTimeToString : IValueConverter
	{
		static public string Convert(TimeSpan value)
		{
			return (string)ElapsedTimeToString.Converter.Convert(value, typeof(string), null, CultureInfo.CurrentCulture);
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var totalTime = (TimeSpan)value;

			// By converting to integer seconds and back we produce simpler (TimeSpan) results...
			TimeSpan timeValue = TimeSpan.FromSeconds((int)totalTime.TotalSeconds);

			// TimeSpan.ToString gives "hh:mm:ss", with a "d." prefix once a day or more has
			// passed.
			string elapsedTime = timeValue.ToString();

			// Drops a zero hour field, so 65 seconds goes from "00:01:05" to "01:05".
			if (elapsedTime.StartsWith("00:", StringComparison.InvariantCultureIgnoreCase))
				elapsedTime = elapsedTime.Substring(3, elapsedTime.Length - 3);

			// Leaves one zero when minutes are zero, so 5 seconds goes from "00:05" to "0:05".
			if (elapsedTime.StartsWith("00", StringComparison.InvariantCultureIgnoreCase))
				elapsedTime = elapsedTime.Substring(1, elapsedTime.Length - 1);

			// The colon check keeps the lone zero in "0:05". Otherwise "01:05" becomes "1:05", and
			// 1 hour 2 minutes ("01:02:00") becomes "1:02:00".
			if (elapsedTime.StartsWith("0", StringComparison.InvariantCultureIgnoreCase) && elapsedTime[1] != ':')
				elapsedTime = elapsedTime.Substring(1, elapsedTime.Length - 1);

			return elapsedTime;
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

		static ElapsedTimeToString()
		{
			Converter = new ElapsedTimeToString();
		}
	}
}
