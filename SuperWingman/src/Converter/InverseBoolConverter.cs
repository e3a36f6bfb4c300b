/*
 * Xamarin.Forms value converter that negates a bool in both directions, so a binding can show the
 * opposite of a property.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace SuperWingman.Converter
{
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxing throws if value is null or not a bool.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
