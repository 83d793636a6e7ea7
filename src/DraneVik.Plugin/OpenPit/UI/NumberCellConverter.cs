/*
 * Shows double cells through InputChecks.FormatCell, with the binding parameter as a string
 * argument. Other values show via ToString, and null shows as "". Edited text is parsed back into
 * a double.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Ô số: định dạng khi hiển thị, đọc lại số khi gõ.</summary>
public sealed class NumberCellConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is double d ? InputChecks.FormatCell(d, parameter as string) : value?.ToString() ?? "";

    /// <summary>
    /// Text that cannot be parsed yields UnsetValue, so WPF does not write to the source.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => InputChecks.TryParseCell(value as string ?? value?.ToString(), out double d)
            ? d
            : System.Windows.DependencyProperty.UnsetValue;
}
