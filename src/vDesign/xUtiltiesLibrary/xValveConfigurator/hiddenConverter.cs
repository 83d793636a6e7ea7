/*
 * A WPF value converter that returns its input unchanged in both directions, from Convert and from
 * ConvertBack alike.
 */
using System.Globalization;
using System.Windows.Data;

namespace xUtiltiesLibrary.xValveConfigurator
{
    public class hiddenConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
