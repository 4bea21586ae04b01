/*
 * Two converters map a TimerState to UI values: a color name string and the Start/Stop button
 * label. Only Stopped and Paused are singled out, and every other state falls to the default
 * branch. Unlike the other converters, neither class has a shared static Converter instance, so
 * each use creates its own. ConvertBack always throws in both.
 */
using System;
using System.Globalization;

using WelvoTor.CrewNerd.Common;

namespace WelvoTor.CrewNerd.Converters
{
	public class TimerStateToColor : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The unboxing cast throws if value is null or is not a boxed TimerState.
			TimerState state = (TimerState)value;

			// Every state other than Stopped and Paused maps to Green.
			return state == TimerState.Stopped ? "Red" : (state == TimerState.Paused ? "DarkOrange" : "Green");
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
	}

	/// <summary>
	/// The label only tells Stopped from all other states, so it flips to "Start" only once the
	/// timer is fully stopped.
	/// </summary>
	public class TimerStateToButtonText : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Every state other than Stopped shows "Stop", so Paused counts as running.
			return (TimerState)value == TimerState.Stopped ? "Start" : "Stop";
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
	}
}
