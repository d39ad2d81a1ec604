/*
 * WPF value converter that shrinks a bound size by a fixed 45, so a height of 200 comes out as
 * 155.0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Zalrazo.Converters
{
    public class GridItemHeightToHiddenBookCoverHeight : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (System.Convert.ToDouble(value) - 45);
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings work, because pushing a value back to the source throws here.
            throw new NotImplementedException();
        }
    }
}
