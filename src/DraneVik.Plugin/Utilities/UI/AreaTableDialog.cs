/*
 * Collects the options for an area table built from an already made selection of closed shapes,
 * and hands them back as a new AreaTableSettings. The constructor copies an existing settings
 * object into the controls and lays them out in three sections: filter and names, figures, and
 * outputs. UKit.Frame receives Ok as the confirm callback. Ok validates the controls and only then
 * replaces Result. Show returns that Result when the modal window reports true, and null
 * otherwise.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.Utilities.Logic;
using Autodesk.AutoCAD.EditorInput;

namespace DraneVik.Plugin.Features.Utilities.UI;

/// <summary>Hộp thoại cho ZALDELIA_BANG_DIEN_TICH (chọn vùng tự xử lý trước).</summary>
public sealed class AreaTableDialog : Window
{
    /// <summary>
    /// Starts as the settings passed in, so it is never null, and Ok overwrites it with a fresh
    /// object only after every check passes.
    /// </summary>
    public AreaTableSettings Result { get; private set; } = null!;

    private readonly TextBox _filter = UKit.Box("", 260), _textFilter = UKit.Box("", 260), _title = UKit.Box("BẢNG DIỆN TÍCH", 300),
        _defName = UKit.Box("Vùng", 120), _textMm = UKit.Box("2.5", 60), _labelLayer = UKit.Box("GC-DIEN_TICH", 200);
    private readonly ComboBox _scale = TKit.Editable(ScaleBarSettings.CommonScales.Select(x => x.ToString(UKit.Inv)), "1000", 110),
        _unit = TKit.Combo(new[] { "m²", "ha" }, 0, 80), _dec = TKit.Combo(new[] { "0", "1", "2", "3", "4" }, 2, 60),
        _order = TKit.Combo(new[] { "Vị trí (trên → dưới, trái → phải)", "Tên (A → Z, số tự nhiên)", "Diện tích lớn → nhỏ" }, 0, 230),
        _drawUnit = TKit.Combo(new[] { "mét", "milimét" }, 0, 100);
    private readonly CheckBox _nameText = UKit.Check("Tên vùng = chữ nằm trong vùng", true), _per = UKit.Check("Cột chu vi", true),
        _layerCol = UKit.Check("Cột layer", true), _table = UKit.Check("Chèn bảng vào bản vẽ", true), _excel = UKit.Check("Xuất Excel", false),
        _open = UKit.Check("Mở Excel sau khi xuất", true), _label = UKit.Check("Ghi nhãn diện tích vào giữa vùng", false), _labelName = UKit.Check("kèm tên vùng", true);

    private AreaTableDialog(AreaTableSettings s, int count)
    {
        DialogKit.ApplyTheme(this, "Bảng diện tích nhiều vùng", 600);
        Result = s;
        _filter.Text = s.LayerFilter;
        _textFilter.Text = s.TextLayerFilter;
        _title.Text = s.Title;
        _defName.Text = s.DefaultName;
        _textMm.Text = UKit.F(s.TextMm);
        _labelLayer.Text = s.LabelLayer;
        _scale.Text = UKit.F(s.Scale);
        // The cast relies on the AreaUnit values lining up with the combo items, so m² is index 0
        // and ha is index 1.
        _unit.SelectedIndex = (int)s.Unit;
        // Clamps the stored decimal count to the five combo entries, so 7 becomes 4 and -1 becomes
        // 0.
        _dec.SelectedIndex = Math.Max(0, Math.Min(4, s.Decimals));
        // Like Unit, this relies on the AreaOrder values matching the three sort entries in the
        // order they are listed.
        _order.SelectedIndex = (int)s.Order;
        // The true/false flag maps to the second combo entry (milimét) or the first (mét), and Ok
        // reads it back with the same index 1 test.
        _drawUnit.SelectedIndex = s.DrawingMillimeter ? 1 : 0;
        _nameText.IsChecked = s.NameFromText;
        _per.IsChecked = s.Perimeter;
        _layerCol.IsChecked = s.LayerColumn;
        _table.IsChecked = s.InsertTable;
        _excel.IsChecked = s.ExportExcel;
        _open.IsChecked = s.OpenExcel;
        _label.IsChecked = s.Label;
        _labelName.IsChecked = s.LabelName;

        StackPanel panel = new();
        // The count is used only in this hint text.
        panel.Children.Add(DialogKit.Hint($"{count} đối tượng đã chọn (polyline kín, tròn, elip / spline kín, hatch, region được đo; đối tượng khác bỏ qua)."));
        panel.Children.Add(DialogKit.Section("LỌC & TÊN"));
        panel.Children.Add(DialogKit.Form(210, ("Chỉ layer (vd DC-*;KH-*)", _filter), ("Layer chữ làm tên (trống = mọi)", _textFilter), ("Tên mặc định", _defName),
            ("Sắp xếp", _order)));
        panel.Children.Add(_nameText);
        panel.Children.Add(DialogKit.Section("SỐ LIỆU"));
        panel.Children.Add(DialogKit.Form(210, ("Đơn vị bản vẽ", _drawUnit), ("Đơn vị diện tích / số lẻ", UKit.Wrap(_unit, TKit.Gap(8), _dec))));
        panel.Children.Add(UKit.Wrap(_per, _layerCol));
        panel.Children.Add(DialogKit.Section("ĐẦU RA"));
        panel.Children.Add(DialogKit.Form(210, ("Tiêu đề bảng", _title), ("Tỷ lệ 1 : / cao chữ (mm)", UKit.Wrap(_scale, TKit.Gap(8), _textMm)), ("Layer nhãn", _labelLayer)));
        panel.Children.Add(UKit.Wrap(_table, _excel, _open));
        panel.Children.Add(UKit.Wrap(_label, _labelName));
        panel.Children.Add(DialogKit.Hint("Diện tích hình chiếu bằng. Dòng \"Tổng cộng\" có công thức SUM — sửa số trong bảng rồi gõ ZALDELIA_CC_TINHBANG để tính lại. Excel ghi căn cứ cách tính."));

        UKit.Frame(this, panel, "Đồng ý", Ok);
    }

    /// <summary>
    /// Runs the checks in order and reports only the first failure, by putting its message in
    /// status and returning false. Returning true means Result now holds the values from the
    /// controls.
    /// </summary>
    private bool Ok(TextBlock status)
    {
        // The scale comes from editable combo text, so any typed value is accepted as long as it
        // parses to a number above zero.
        if (!Numbers.TryParse(_scale.Text, out double scale) || scale <= 0) { status.Text = "Tỷ lệ phải là số dương."; return false; }
        if (!UKit.Num(_textMm, out double textMm) || textMm <= 0) { status.Text = "Cao chữ phải dương."; return false; }
        // At least one of table, Excel or labels must be on. Ticking only "open Excel" does not
        // count as an output.
        if (!(_table.IsChecked == true || _excel.IsChecked == true || _label.IsChecked == true)) { status.Text = "Chọn ít nhất một đầu ra."; return false; }
        // The label layer name is checked only when labels are on. Otherwise whatever text is in
        // the box is saved unchecked.
        if (_label.IsChecked == true && TKit.BadLayer(_labelLayer.Text.Trim())) { status.Text = "Tên layer nhãn không hợp lệ."; return false; }
        // All text fields are trimmed, and the enum values are cast straight from the combo
        // indices.
        Result = new AreaTableSettings
        {
            LayerFilter = _filter.Text.Trim(),
            TextLayerFilter = _textFilter.Text.Trim(),
            Title = _title.Text.Trim(),
            DefaultName = _defName.Text.Trim(),
            TextMm = textMm,
            Scale = scale,
            Unit = (AreaUnit)_unit.SelectedIndex,
            Decimals = _dec.SelectedIndex,
            Order = (AreaOrder)_order.SelectedIndex,
            DrawingMillimeter = _drawUnit.SelectedIndex == 1,
            NameFromText = _nameText.IsChecked == true,
            Perimeter = _per.IsChecked == true,
            LayerColumn = _layerCol.IsChecked == true,
            InsertTable = _table.IsChecked == true,
            ExportExcel = _excel.IsChecked == true,
            OpenExcel = _open.IsChecked == true,
            Label = _label.IsChecked == true,
            LabelName = _labelName.IsChecked == true,
            LabelLayer = _labelLayer.Text.Trim()
        };
        return true;
    }

    /// <summary>
    /// Returns null when the window is cancelled or closed without confirming, so callers can tell
    /// a cancel apart from accepted settings.
    /// </summary>
    public static AreaTableSettings? Show(AreaTableSettings s, int count)
    {
        AreaTableDialog dialog = new(s, count);
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dialog) == true ? dialog.Result : null;
    }

    /// <summary>
    /// Builds the window without showing it, with a selection count of zero in the hint.
    /// </summary>
    internal static Window Build(AreaTableSettings s) => new AreaTableDialog(s, 0);
}
