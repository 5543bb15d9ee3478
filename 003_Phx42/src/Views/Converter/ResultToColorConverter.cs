using System;
using System.Globalization;
using Phx42.Resources;
using Xamarin.Forms;

namespace Phx42.Views.Converter
{
    /// <summary>
    /// Colours a process step by its localized result text: passed or complete green, failed red,
    /// still running gray.
    /// </summary>
    public class ResultToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var result = value as string;
            if (result == AppResources.Passed || result == AppResources.Complete)
            {
                return Color.Green;
            }

            return result == AppResources.Failed ? Color.Red : Color.Gray;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
