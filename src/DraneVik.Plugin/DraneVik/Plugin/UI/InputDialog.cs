/*
 * Builds a small WPF window in code with a label, a text box and two buttons, and shows it modally
 * through AutoCAD. Once the window has closed, it reads the box's text and returns it trimmed, but
 * only if the user confirmed and the text is not blank.
 */
namespace DraneVik.Plugin.UI;

using System.Windows;
using System.Windows.Controls;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// Hộp nhập một dòng kiểu hộp thoại Revit — thay cho PromptStringOptions, vốn bắt người dùng
/// nhập ngay trên dòng lệnh (vd. tên tỷ lệ in).
/// </summary>
public static class InputDialog
{
    /// <summary>
    /// Hiện hộp thoại có ô nhập; trả về văn bản đã nhập (đã bỏ khoảng trắng hai đầu), hoặc
    /// null khi bấm Hủy / để trống.
    /// </summary>
    public static string? Ask(string title, string label, string initial)
    {
        var box = new TextBox { Text = initial, Margin = new Thickness(0, 6, 0, 10), MinWidth = 320 };
        // IsDefault lets Enter press this button, and IsCancel on the next one lets Escape close
        // the window with a false result.
        var ok = new Button { Content = "Đồng ý", IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 6, 0) };
        var cancel = new Button { Content = "Hủy", IsCancel = true, MinWidth = 80 };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        var content = new StackPanel { Margin = new Thickness(12) };
        content.Children.Add(new TextBlock { Text = label });
        content.Children.Add(box);
        content.Children.Add(buttons);
        var window = new Window
        {
            Title = title,
            Content = content,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false,
        };
        // Setting DialogResult to true closes the modal window, and true becomes the value
        // ShowModalWindow returns.
        ok.Click += (_, _) => { window.DialogResult = true; };
        // Selecting all on load means typing replaces the initial value instead of appending to
        // it.
        window.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };

        var result = Application.ShowModalWindow(window);
        // The box keeps its text after the window closes; for example "  A1  " gives "A1", while "
        // " or a cancelled dialog gives null.
        var text = box.Text.Trim();
        return result == true && text.Length > 0 ? text : null;
    }
}
