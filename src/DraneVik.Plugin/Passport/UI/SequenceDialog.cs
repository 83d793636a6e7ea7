/*
 * The window of the support-erection sequence command: names of the new and old drift, set code,
 * beam steel, first sheet and first section numbers, the template sheets to draw, and whether the
 * next run takes its names from the last junction sheet. Show writes the answers into the given
 * settings and returns true only when they were confirmed and valid.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Passport.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Passport.UI;

/// <summary>Hộp thoại trình tự dựng vì.</summary>
public sealed class SequenceDialog : Window
{
    static readonly string[] SheetTitles =
    [
        "Vì bắt mép (vì số 1)", "Vì số 2", "Chu kỳ có dầm conson (tờ 1)", "Chu kỳ có dầm conson (tờ 2)",
        "Gương lở rời — khoan nổ mìn phần hông", "Gương lở rời — căn cuốc thủ công",
    ];

    readonly SequenceSettings _s;
    readonly TextBox _newName = new(), _oldName = new(), _setCode = new(), _beamSteel = new(), _firstSheet = new(), _firstSection = new();
    readonly CheckBox[] _sheets;
    readonly CheckBox _fromJunction = new() { Content = "Lần sau lấy tên lò, mã bộ, số tờ theo tờ ngã ba vừa vẽ", Margin = new Thickness(0, 6, 0, 0) };
    readonly TextBlock _error = DlgUtil.Error();
    bool _ok;

    SequenceDialog(SequenceSettings s)
    {
        DialogKit.ApplyTheme(this, "Trình tự dựng vì", 520);
        _s = s;
        _newName.Text = s.NewName;
        _oldName.Text = s.OldName;
        _setCode.Text = s.SetCode;
        _beamSteel.Text = s.BeamSteel;
        _firstSheet.Text = s.FirstSheet > 0 ? s.FirstSheet.ToString() : "";
        _firstSection.Text = s.FirstSection > 0 ? s.FirstSection.ToString() : "";
        _sheets = SheetTitles.Select((t, i) => new CheckBox
        {
            Content = $"Tờ {i + 1}: {t}", IsChecked = s.Sheets.Count == 0 || s.Sheets.Contains(i + 1), Margin = new Thickness(0, 2, 0, 2)
        }).ToArray();
        _fromJunction.IsChecked = s.FromJunction;
        foreach (var c in _sheets.Append(_fromJunction)) c.SetResourceReference(Control.ForegroundProperty, "Zaldelia.Text");

        var panel = new StackPanel { Margin = new Thickness(14, 6, 14, 14) };
        panel.Children.Add(DialogKit.Section("BỘ HỘ CHIẾU"));
        panel.Children.Add(DialogKit.Form(150,
            ("Tên lò mới", _newName), ("Tên lò cũ", _oldName), ("Mã bộ", _setCode),
            ("Thép xà (trống = CBII-22)", _beamSteel), ("Số tờ đầu", _firstSheet), ("Số mặt cắt đầu", _firstSection)));
        panel.Children.Add(DialogKit.Section("CÁC TỜ CẦN VẼ"));
        foreach (var c in _sheets) panel.Children.Add(c);
        panel.Children.Add(_fromJunction);
        panel.Children.Add(_error);
        var (okBtn, _, buttons) = DlgUtil.Buttons("Vẽ");
        okBtn.Click += (_, _) => Accept();
        panel.Children.Add(buttons);
        Content = panel;
    }

    void Accept()
    {
        var sheets = Enumerable.Range(1, _sheets.Length).Where(i => _sheets[i - 1].IsChecked == true).ToList();
        if (!int.TryParse(_firstSheet.Text.Trim(), out int sheet) || sheet < 1) { _error.Text = "Số tờ đầu phải là số nguyên dương."; return; }
        if (!int.TryParse(_firstSection.Text.Trim(), out int section) || section < 1) { _error.Text = "Số mặt cắt đầu phải là số nguyên dương."; return; }
        if (sheets.Count == 0) { _error.Text = "Tích ít nhất một tờ."; return; }
        _s.NewName = _newName.Text.Trim();
        _s.OldName = _oldName.Text.Trim();
        _s.SetCode = _setCode.Text.Trim();
        _s.BeamSteel = _beamSteel.Text.Trim();
        _s.FirstSheet = sheet;
        _s.FirstSection = section;
        _s.Sheets = sheets;
        _s.FromJunction = _fromJunction.IsChecked == true;
        _ok = true;
        DialogResult = true;
    }

    /// <summary>Sửa <paramref name="s"/> theo hộp thoại; false nếu hủy.</summary>
    public static bool Show(SequenceSettings s)
    {
        var dlg = new SequenceDialog(s);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
        return dlg._ok;
    }
}
