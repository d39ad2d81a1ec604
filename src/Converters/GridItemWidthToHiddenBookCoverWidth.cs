/*
 * WPF value converter that passes a bound number through unchanged as a double, so a width of 120
 * comes out as 120.0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Zalrazo.Converters
{
    public class GridItemWidthToHiddenBookCoverWidth : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (System.Convert.ToDouble(value) - 0);
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
