using ControlLib;

using Newtonsoft.Json;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using static System.Windows.Data.Binding;



using ZenbeRel;

namespace BelsaVia
{
    public sealed class PressureValueConverter : MarkupExtension, IValueConverter
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Handle null, DBNull.Value, or DependencyProperty.UnsetValue
            if (value == null || value == DBNull.Value || value == DependencyProperty.UnsetValue)
            {
                return string.Empty;
            }

            try
            {
                // Strings are parsed with the binding culture, so "1,5" is 1.5 under a
                // comma-decimal culture.
                double pressure = System.Convert.ToDouble(value, culture ?? CultureInfo.CurrentCulture);

                // Format the value using ConvertMetricImperial.formatPressure
                // Use the format string from the parameter if provided, otherwise default to "N2"
                string format = parameter as string ?? "N2";
                return ConvertMetricImperial.formatPressure(pressure, format);
            }
            catch (FormatException)
            {
                // If value is not a valid number, return it as is
                return value;
            }
            catch (InvalidCastException)
            {
                // If value cannot be cast to double, return it as is
                return value;
            }
        }

        public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                // UnsetValue tells the binding to leave the source property unchanged.
                return DependencyProperty.UnsetValue;
            }

            // Thousands separators are allowed so text like "1,234.5" round-trips from the N2
            // display; any units text appended by formatPressure makes the parse fail.
            if (double.TryParse(value.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, culture ?? CultureInfo.CurrentCulture, out var parsedValue))
            {
                return parsedValue;
            }
            return DependencyProperty.UnsetValue;
        }
    }// end class PressureValueConverter : IValueConverter


}//end namespace
