/*
 * WPF value converter that widens a bound width by 10, so 64 becomes 74.0. Converting back throws
 * NotImplementedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Zalrazo.Converters
{
    public class SmallerRectWidthToMediumRectWidth : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (System.Convert.ToDouble(value) + 10);
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
