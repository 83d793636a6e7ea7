// Hộp Bình đồ mức cao: vỉa, bề mặt (vách / trụ vỉa / cả hai), mức từ-đến-bước,
// cao chữ, nhãn / bảng / Excel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Geology.Mapping.UI;

/// <summary>
/// Modal form that turns a LevelPlanStyle into an edited copy; the constructor copies the style
/// into the controls, Ok validates them and builds _result, and Show returns that result only after
/// a successful Ok.
/// </summary>
public sealed class LevelPlanDialog : Window
{
    readonly Func<string, string> _source;
    /// <summary>
    /// Optional callback that takes a seam name and a level step and suggests a From/To elevation
    /// range, or returns null for no suggestion; when the callback itself is null, the From/To
    /// boxes keep the values from the style.
    /// </summary>
    readonly Func<string, double, (double From, double To)?>? _range;
    /// <summary>
    /// Assigned only in Ok, just before DialogResult becomes true, and Show reads it only when the
    /// modal result is true, so the null placeholder never reaches a caller.
    /// </summary>
    LevelPlanStyle _result = null!;
    readonly ComboBox _seam = new(), _sides = new();
    readonly TextBox _from = new(), _to = new(), _step = new(), _h = new();
    readonly CheckBox _labels = new() { Content = "Ghi nhãn mức trên từng đường (\"V11 trụ −100\")",
        Margin = new Thickness(0, 4, 0, 4) };
    readonly CheckBox _table = new() { Content = "Chèn bảng chiều dài đường vỉa theo mức (bấm điểm đặt)",
        Margin = new Thickness(0, 4, 0, 4) };
    readonly CheckBox _excel = new() { Content = "Xuất Excel bảng theo mức", Margin = new Thickness(0, 4, 0, 4) };
    readonly TextBlock _info = DialogKit.Hint("");
    readonly TextBlock _error = DlgUtil.Error();

    LevelPlanDialog(LevelPlanStyle s, IReadOnlyList<string> seams, Func<string, string> source,
        Func<string, double, (double From, double To)?>? range)
    {
        _source = source; _range = range;
        DialogKit.ApplyTheme(this, "Bình đồ mức cao", 580);
        _seam.ItemsSource = seams;
        _seam.SelectedItem = seams.FirstOrDefault(x => string.Equals(x, s.Seam, StringComparison.OrdinalIgnoreCase))
            ?? seams.FirstOrDefault();
        _sides.ItemsSource = new[] { "Vách vỉa", "Trụ vỉa", "Cả vách và trụ" };
        // Clamps the stored side index to the three items, so a stored 5 selects index 2 and -1
        // selects index 0.
        _sides.SelectedIndex = Math.Max(0, Math.Min(2, s.Sides));
        _from.Text = DialogKit.F(s.From, 2);
        _to.Text = DialogKit.F(s.To, 2);
        _step.Text = DialogKit.F(s.Step, 2);
        _h.Text = DialogKit.F(s.TextHeight, 2);
        _labels.IsChecked = s.Labels;
        _table.IsChecked = s.Table;
        _excel.IsChecked = s.Excel;
        // Changing the seam refreshes the info text and asks _range for a new range, which
        // overwrites any From/To the user has typed.
        _seam.SelectionChanged += (_, _) =>
        {
            _info.Text = _seam.SelectedItem is string n ? _source(n) : "";
            FillRange();
        };

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(DialogKit.Hint(
            "Đường vỉa trên mức = giao bề mặt vách / trụ vỉa (ZALDELIA_DC_BEMATVIA; chưa có thì dựng tạm từ lỗ khoan) với mặt phẳng nằm ngang z = mức. Polyline mang cao độ đúng mức; vẽ lại cùng vỉa thì thay bộ cũ."));
        panel.Children.Add(DialogKit.Form(200,
            ("Vỉa", _seam), ("Bề mặt", _sides), ("Từ mức (m)", _from), ("Đến mức (m)", _to),
            ("Bước mức (m)", _step), ("Cao chữ (m bản vẽ)", _h)));
        panel.Children.Add(_info);
        foreach (var cb in new[] { _labels, _table, _excel })
            panel.Children.Add(cb);
        panel.Children.Add(_error);
        var (ok, _, br) = DlgUtil.Buttons("Vẽ");
        ok.Click += (_, _) => Ok();
        panel.Children.Add(br);
        Content = panel;

        // SelectedItem was set before the handler was attached, so the info text is filled here by
        // hand; with no seams it shows the empty-project message instead.
        _info.Text = _seam.SelectedItem is string cur ? _source(cur) : "Dự án chưa có vỉa nào.";
        // A range is suggested at open only when the preselected seam differs from the saved one,
        // for example when the saved seam is missing from the list, so a saved range for the same
        // seam is kept.
        if (_seam.SelectedItem is string cur2 && !string.Equals(cur2, s.Seam, StringComparison.OrdinalIgnoreCase))
            FillRange();
    }

    void FillRange()
    {
        if (_range is null || _seam.SelectedItem is not string n) return;
        // If the step box is not a positive number, for example "0" or blank, a step of 10 is used
        // for the suggestion.
        double step = DialogKit.Num(_step, out double v) && v > 0 ? v : 10;
        // A null suggestion leaves both boxes unchanged.
        if (_range(n, step) is not (var f, var to)) return;
        _from.Text = DialogKit.F(f, 2);
        _to.Text = DialogKit.F(to, 2);
    }

    void Ok()
    {
        // This happens only when the seam list is empty.
        if (_seam.SelectedItem is not string n) { _error.Text = "Chọn vỉa."; return; }
        if (!DialogKit.Num(_from, out double f) || !DialogKit.Num(_to, out double t)
            || !DialogKit.Num(_step, out double step) || step <= 0
            || !DialogKit.Num(_h, out double h) || h <= 0)
        {
            _error.Text = "Mức từ / đến là số; bước, cao chữ > 0."; return;
        }
        // Limits the number of levels; from -300 to 100 with step 0.1 gives 4000 levels and is
        // rejected, while step 10 gives 40. Abs lets From lie above To.
        if (Math.Abs(t - f) / step > 2000)
        {
            _error.Text = "Quá nhiều mức (> 2000) — tăng bước."; return;
        }
        _result = new LevelPlanStyle { Seam = n, Sides = _sides.SelectedIndex, From = f, To = t,
            Step = step, TextHeight = h,
            Labels = _labels.IsChecked == true, Table = _table.IsChecked == true, Excel = _excel.IsChecked == true };
        DialogResult = true;
    }

    public static LevelPlanStyle? Show(LevelPlanStyle s, IReadOnlyList<string> seams,
        Func<string, string> source, Func<string, double, (double From, double To)?>? range = null)
    {
        var w = new LevelPlanDialog(s, seams, source, range);
        return Application.ShowModalWindow(w) == true ? w._result : null;
    }

    /// <summary>Dựng cửa sổ không trao đổi (kiểm thử trên bản vẽ trống).</summary>
    internal static Window Build() => new LevelPlanDialog(new LevelPlanStyle(), new[] { "V1" }, _ => "", null);
}
