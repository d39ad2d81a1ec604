/*
 * WPF value converter that narrows a bound width by 36, so 100 becomes 64.0. Converting back
 * throws, so it only suits one-way bindings.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Zalrazo.Converters
{
    public class HiddenBookCoverWidthToSmallerRectWidth : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (System.Convert.ToDouble(value) - 36);
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
