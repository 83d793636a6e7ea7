/*
 * Converts between an integer and a boolean for WPF bindings. Any nonzero value reads as true;
 * true writes back as 1, and anything else writes back as 0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace vList.ReportManager
{
    public class IntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return false;
            if (value is int)
            {
                return ((int)value) != 0;
            }
            // Non-int values go through Convert.ToInt32. For example, "3" gives true, 0.4 rounds
            // to 0 and gives false, and "abc" throws and yields false.
            try
            {
                return System.Convert.ToInt32(value) != 0;
            }
            catch
            {
                return false;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return 0;
            if (value is bool)
            {
                return ((bool)value) ? 1 : 0;
            }
            return 0;
        }
    }
}
