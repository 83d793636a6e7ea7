/*
 * Shows a modal WPF dialog inside AutoCAD that edits default trench and pit sizes, table text
 * height and three option flags, starting from an existing ExpVolumeSettings. The constructor
 * copies the settings into text boxes as invariant-culture numbers, lays out the form and wires
 * the OK button. The OK button checks every field and, only if all pass, stores a new settings
 * object with the table and Excel flags in _result and closes the dialog. Show runs the dialog
 * modally through AutoCAD and returns _result, which stays null when the user cancels or closes
 * the window.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.Geology.Exploration.Logic;

namespace DraneVik.Plugin.Features.Geology.Exploration.UI;

/// <summary>F-C-09: kích thước hào/giếng mặc định + cờ xuất.</summary>
public sealed class ExpVolumeDialog : Window
{
    /// <summary>
    /// Stays null until the OK button's checks pass, so a null return from Show means the user
    /// cancelled.
    /// </summary>
    private (ExpVolumeSettings S, bool Table, bool Excel)? _result;
    /// <summary>
    /// _b holds trench bottom width, _m the trench slope factor, _a and _bb the pit sides and _h
    /// the table text height, matching the order in which the constructor fills them.
    /// </summary>
    private readonly TextBox _b = new(), _m = new(), _a = new(), _bb = new(), _h = new();
    private readonly CheckBox _planned = new()
    { Content = "Tính cả lỗ khoan phương án (mét khoan dự kiến, cộng riêng)", Margin = new Thickness(0, 4, 0, 4) };
    private readonly CheckBox _table = new()
    { Content = "Chèn bảng vào bản vẽ (bấm điểm đặt)", Margin = new Thickness(0, 4, 0, 4), IsChecked = true };
    private readonly CheckBox _excel = new() { Content = "Xuất Excel (có công thức)", Margin = new Thickness(0, 4, 0, 4) };
    private readonly TextBlock _error = DlgUtil.Error();

    private ExpVolumeDialog(ExpVolumeSettings s, string info)
    {
        DialogKit.ApplyTheme(this, "Khối lượng công trình thăm dò", 560);
        // Invariant culture with "0.###" drops trailing zeros and always uses a dot, so 2.0 shows
        // as "2" and 1.25 as "1.25" on any system locale.
        var c = CultureInfo.InvariantCulture;
        _b.Text = s.TrenchWidth.ToString("0.###", c);
        _m.Text = s.TrenchSlope.ToString("0.###", c);
        _a.Text = s.PitA.ToString("0.###", c);
        _bb.Text = s.PitB.ToString("0.###", c);
        _h.Text = s.TextHeight.ToString("0.##", c);
        _planned.IsChecked = s.IncludePlanned;

        var body = new StackPanel { Margin = new Thickness(14) };
        body.Children.Add(DialogKit.Hint(info));
        body.Children.Add(DialogKit.Hint(
            "Mét khoan = chiều sâu đáy lỗ khoan. Hào: F = (b + m·h)·h, V = F·L. " +
            "Giếng: V = a·b·h. Kích thước dưới đây chỉ dùng cho công trình CHƯA ghi riêng " +
            "(cột rộng đáy / hệ số mái của hào, a × b của giếng trong ZALDELIA_DC_THAMDO) — " +
            "đề xuất ZALDELIA, sửa theo thiết kế / hộ chiếu thi công được duyệt."));
        body.Children.Add(DialogKit.Form(250,
            ("Bề rộng đáy hào mặc định b (m)", (UIElement)_b),
            ("Hệ số mái hào mặc định m", _m),
            ("Giếng mặc định a (m)", _a),
            ("Giếng mặc định b (m)", _bb),
            ("Cao chữ bảng (m bản vẽ)", _h)));
        foreach (CheckBox cb in new[] { _planned, _table, _excel }) body.Children.Add(cb);
        body.Children.Add(_error);
        var (ok, _, btns) = DlgUtil.Buttons("Tính");
        ok.Click += delegate
        {
            // The chain stops at the first bad field. Slope may be zero because F = (b + m·h)·h
            // then reduces to a rectangle, for example b = 1 and h = 2 gives F = 2. All the other
            // values must be strictly positive.
            if (!DialogKit.Num(_b, out double w) || w <= 0
                || !DialogKit.Num(_m, out double m) || m < 0
                || !DialogKit.Num(_a, out double a) || a <= 0
                || !DialogKit.Num(_bb, out double b) || b <= 0
                || !DialogKit.Num(_h, out double h) || h <= 0)
            { _error.Text = "Kích thước > 0, hệ số mái ≥ 0, cao chữ > 0."; return; }
            // The table and Excel choices travel beside the settings object rather than inside it,
            // while IncludePlanned is saved into the settings.
            _result = (new ExpVolumeSettings
            {
                TrenchWidth = w, TrenchSlope = m, PitA = a, PitB = b, TextHeight = h,
                IncludePlanned = _planned.IsChecked == true,
            }, _table.IsChecked == true, _excel.IsChecked == true);
            // Setting DialogResult closes the modal window, so Show then reads _result.
            DialogResult = true;
        };
        body.Children.Add(btns);
        Content = body;
    }

    public static (ExpVolumeSettings settings, bool insert, bool excel)? Show(ExpVolumeSettings s, string info)
    {
        var dlg = new ExpVolumeDialog(s, info);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
        return dlg._result;
    }

    /// <summary>
    /// Builds the dialog with default settings and placeholder info without showing it.
    /// </summary>
    internal static Window Build() => new ExpVolumeDialog(new ExpVolumeSettings(), "(thử)");
}
