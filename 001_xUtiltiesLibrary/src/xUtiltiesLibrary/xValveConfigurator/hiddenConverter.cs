/*
 * A WPF value converter that passes the value through unchanged in both directions and ignores the
 * target type, parameter and culture.
 */
using System;
using System.Windows.Data;

namespace xUtiltiesLibrary.xValveConfigurator
{
    public class hiddenConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
