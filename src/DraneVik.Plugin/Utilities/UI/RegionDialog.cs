/*
 * Holds the settings window for building closed areas. The constructor fills radio buttons,
 * checkboxes, text boxes and an editable pattern combo from a RegionSettings, and Ok reads them
 * back into a new object. Ok checks the number formats and both layer names itself, then hands the
 * remaining rules to the settings' Validate. It replaces Result only when every check passes. Show
 * returns Result on a true modal result and null otherwise, and Build returns the window unshown.
 */
using System.Windows;
using System.Windows.Controls;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.Utilities.Logic;
using static DraneVik.Plugin.Features.Utilities.UI.TKit;
using static DraneVik.Plugin.Features.Utilities.UI.UKit;

namespace DraneVik.Plugin.Features.Utilities.UI;

/// <summary>Tạo vùng kín: bấm điểm bên trong / chọn đường giao nhau + polyline bao + tô mẫu.</summary>
public sealed class RegionDialog : Window
{
    public RegionSettings Result { get; private set; }

    /// <summary>
    /// Both mode buttons pass key "m" and the constructor checks exactly one of them. In Ok,
    /// anything other than _lines is read as Pick.
    /// </summary>
    private readonly RadioButton _pick = Radio("Bấm điểm bên trong từng vùng (dò biên như BOUNDARY)", "m");
    private readonly RadioButton _lines = Radio("Chọn các đường giao nhau → mọi vùng kín nhỏ nhất", "m");
    private readonly CheckBox _boundary = Check("Tạo polyline biên", true);
    private readonly CheckBox _hatch = Check("Tô mẫu (hatch)", true);
    private readonly CheckBox _islands = Check("Trừ đảo (vùng kín nằm trong)", true);
    private readonly TextBox _layer = Box("GC-VUNG_KIN", 200);
    private readonly TextBox _hLayer = Box("GC-TO_MAU", 200);
    private readonly TextBox _scale = Box("1", 70);
    private readonly TextBox _angle = Box("0", 70);
    /// <summary>
    /// Ok only checks that the colour parses as an integer, so any further limit on it belongs to
    /// Validate.
    /// </summary>
    private readonly TextBox _color = Box("256", 60);
    private readonly TextBox _min = Box("0", 80);
    private readonly TextBox _tol = Box("0.001", 80);
    /// <summary>
    /// The combo lists TKit.Patterns(), but a typed name that is not in the list is still accepted
    /// and is upper-cased in Ok.
    /// </summary>
    private readonly ComboBox _pattern = Editable(TKit.Patterns(), "ANSI31", 200);

    private RegionDialog(RegionSettings s)
    {
        DialogKit.ApplyTheme(this, "Tạo vùng kín hàng loạt", 560);
        Result = s;
        (s.Mode == RegionMode.CrossingLines ? _lines : _pick).IsChecked = true;
        _boundary.IsChecked = s.Boundary;
        _hatch.IsChecked = s.Hatch;
        _islands.IsChecked = s.Islands;
        _layer.Text = s.Layer;
        _hLayer.Text = s.HatchLayer;
        _pattern.Text = s.Pattern;
        _scale.Text = F(s.PatternScale);
        _angle.Text = F(s.PatternAngle);
        _color.Text = s.Color.ToString(Inv);
        _min.Text = F(s.MinArea);
        _tol.Text = F(s.Tolerance);
        var panel = new StackPanel();
        panel.Children.Add(DialogKit.Section("CÁCH TẠO"));
        panel.Children.Add(_pick);
        panel.Children.Add(_lines);
        panel.Children.Add(DialogKit.Section("KẾT QUẢ"));
        panel.Children.Add(Wrap(_boundary, _hatch, _islands));
        panel.Children.Add(DialogKit.Form(200,
            ("Layer polyline biên", _layer),
            ("Mẫu tô", _pattern),
            ("Tỷ lệ / góc mẫu (°)", Wrap(_scale, Gap(8), _angle)),
            ("Màu tô (256 = theo layer)", _color),
            ("Layer mảng tô", _hLayer)));
        panel.Children.Add(DialogKit.Section("CHỌN ĐƯỜNG"));
        panel.Children.Add(DialogKit.Form(200,
            ("Bỏ vùng nhỏ hơn (đv²)", _min), ("Gộp đầu mút cách ≤ (đv)", _tol)));
        panel.Children.Add(DialogKit.Hint(
            "Bấm điểm: vùng phải hiện trên màn hình (AutoCAD dò theo hình đang thấy); bấm nhiều vùng liên tiếp, Enter để dừng."
            + " Chọn đường: các đường thò quá giao điểm tự bỏ phần thừa; đầu mút hở nhỏ hơn khoảng gộp coi như nối."));
        Frame(this, panel, "Bắt đầu", Ok);
    }

    private bool Ok(TextBlock status)
    {
        // All five numeric fields are parsed in one short-circuit condition. The first bad field
        // stops parsing, and one shared message is shown without naming that field.
        if (!Num(_scale, out double sc) || !Num(_angle, out double ang) || !Int(_color, out int color)
            || !Num(_min, out double mn) || !Num(_tol, out double tol))
        { status.Text = "Kiểm lại các ô số."; return false; }
        // Both layer names are checked trimmed, and they are stored trimmed with their case
        // unchanged.
        if (TKit.BadLayer(_layer.Text.Trim()) || TKit.BadLayer(_hLayer.Text.Trim()))
        { status.Text = "Tên layer không hợp lệ."; return false; }
        // Pattern is trimmed and upper-cased, so " ansi31" is stored as "ANSI31".
        var s = new RegionSettings
        {
            Mode = _lines.IsChecked == true ? RegionMode.CrossingLines : RegionMode.Pick,
            Boundary = _boundary.IsChecked == true,
            Hatch = _hatch.IsChecked == true,
            Islands = _islands.IsChecked == true,
            Layer = _layer.Text.Trim(),
            HatchLayer = _hLayer.Text.Trim(),
            Pattern = _pattern.Text.Trim().ToUpperInvariant(),
            PatternScale = sc, PatternAngle = ang, Color = color,
            MinArea = mn, Tolerance = tol,
        };
        // A non-null string from Validate is shown as is, and Result keeps its previous value.
        string bad = s.Validate();
        if (bad != null) { status.Text = bad; return false; }
        Result = s;
        return true;
    }

    /// <summary>Hộp thoại tạo vùng kín; null nếu hủy.</summary>
    public static RegionSettings Show(RegionSettings s)
    {
        var dlg = new RegionDialog(s);
        // Only a true modal result returns Result; any other outcome gives null.
        return Application.ShowModalWindow(dlg) == true ? dlg.Result : null;
    }

    internal static Window Build(RegionSettings s) => new RegionDialog(s);
}
