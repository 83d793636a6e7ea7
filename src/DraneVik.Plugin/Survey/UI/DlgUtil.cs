/*
 * Shared helpers for the drift and face dialogs: one culture-independent date parser, a
 * right-aligned OK/Cancel button row, and a themed error line that each dialog fills in when
 * validation fails. The dialogs wire their own handlers to the returned OK button.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Tiện ích dựng form dùng chung giữa các hộp thoại đường lò.</summary>
internal static class DlgUtil
{
    /// <summary>
    /// Formats and parses numbers with the invariant culture, so the decimal separator is always
    /// '.' whatever the machine's regional settings are.
    /// </summary>
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Cũng nhận d/m/yyyy không số 0 đầu — viết tay trên hiện trường hay gõ "4.9.2026".
    public static bool TryDate(string s, out DateTime d) => DateTime.TryParseExact(
        s.Trim(), ["d.M.yyyy", "d/M/yyyy", "d-M-yyyy", "yyyy-M-d"], Inv, DateTimeStyles.None, out d);

    public static (Button Ok, Button Cancel, StackPanel Row) Buttons(string okText)
    {
        // IsDefault lets Enter trigger this button's Click, but closing and saving are left to the
        // caller's handler.
        var ok = DialogKit.Styled(new Button
        {
            Content = okText, Padding = new Thickness(16, 6, 16, 6), IsDefault = true, Margin = new Thickness(0, 0, 8, 0),
        }, "Zaldelia.Primary");
        // IsCancel makes Esc or this button close the modal window without a result, so the
        // dialog's Show returns null.
        var cancel = new Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(18, 6, 18, 6) };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        row.Children.Add(ok);
        row.Children.Add(cancel);
        return (ok, cancel, row);
    }

    public static TextBlock Error()
    {
        var error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
        };
        // A resource reference rather than a fixed brush, so the text follows the theme's warning
        // colour if the resource changes.
        error.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Warn");
        return error;
    }
}
