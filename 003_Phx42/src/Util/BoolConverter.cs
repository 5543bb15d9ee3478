/*
 * Binding converter that shows the opposite of a boolean; it only converts one way.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Phx42.Util
{
    public class BoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value stays null through the negation and becomes true. A value that is not a
            // bool fails the cast and throws.
            return !((bool?)value) ?? true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
