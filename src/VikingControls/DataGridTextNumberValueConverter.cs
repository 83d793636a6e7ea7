using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VikingControls
{
    /// <summary>
    /// Shows a number in a read-only data grid column with a fixed format; FEET is the one for
    /// values in feet (lengths, and the cubic feet of the system volume window), two decimals.
    /// </summary>
    public sealed class DataGridTextNumberValueConverter : IValueConverter
    {
        public static readonly DataGridTextNumberValueConverter FEET = new DataGridTextNumberValueConverter("N2");

        private readonly string format;

        private DataGridTextNumberValueConverter(string format)
        {
            this.format = format;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || value == DBNull.Value || value == DependencyProperty.UnsetValue)
            {
                return string.Empty;
            }
            return value is IFormattable number ? number.ToString(format, culture ?? CultureInfo.CurrentCulture) : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return double.TryParse(value?.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, culture ?? CultureInfo.CurrentCulture, out double parsed)
                ? parsed
                : DependencyProperty.UnsetValue;
        }
    }
}
