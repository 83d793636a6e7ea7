/*
 * The hatch-pattern tool window: choose to build a pattern from a cell drawn in the drawing, to
 * take the pattern of an existing hatch, or to fill strips along lines, and set the strip's
 * pattern, side, width, angle, scale, border and layer. Ok checks the numbers and the layer name
 * and builds new settings; Show returns the action with them, or no value when cancelled.
 */
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.Utilities.Logic;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using static DraneVik.Plugin.Features.Utilities.UI.TKit;
using static DraneVik.Plugin.Features.Utilities.UI.UKit;

namespace DraneVik.Plugin.Features.Utilities.UI;

/// <summary>Việc chọn trong hộp thoại mẫu tô.</summary>
public enum PatternAction { CreateFromDrawing, CaptureHatch, Strip }

/// <summary>Mẫu tô: tạo từ ô mẫu, lấy từ hatch, tô dải dọc đường.</summary>
public sealed class PatternDialog : Window
{
    private PatternToolSettings _result;
    private readonly RadioButton _create = Radio("Tạo mẫu mới từ ô mẫu vẽ trên bản vẽ", "a");
    private readonly RadioButton _capture = Radio("Lấy mẫu của một hatch có sẵn vào thư viện", "a");
    private readonly RadioButton _strip = Radio("Tô dải mẫu dọc theo đường (hành lang)", "a");
    private readonly ComboBox _pattern = Editable(Patterns(), "ANSI31", 200);
    private readonly RadioButton _both = Radio("Hai bên", "s");
    private readonly RadioButton _left = Radio("Bên trái", "s");
    private readonly RadioButton _right = Radio("Bên phải", "s");
    private readonly TextBox _width = Box("2", 70);
    private readonly TextBox _angle = Box("0", 70);
    private readonly TextBox _scale = Box("1", 70);
    private readonly CheckBox _boundary = Check("Vẽ polyline biên dải");
    private readonly TextBox _layer = Box("GC-TO_MAU", 200);

    private PatternDialog(PatternToolSettings s)
    {
        DialogKit.ApplyTheme(this, "Mẫu tô", 520);
        _result = s;
        _strip.IsChecked = true;
        _pattern.Text = s.Pattern;
        (s.Side == StripSide.Left ? _left : s.Side == StripSide.Right ? _right : _both).IsChecked = true;
        _width.Text = F(s.Width);
        _angle.Text = F(s.Angle);
        _scale.Text = F(s.Scale);
        _boundary.IsChecked = s.StripBoundary;
        _layer.Text = s.Layer;
        var panel = new StackPanel();
        panel.Children.Add(DialogKit.Section("VIỆC CẦN LÀM"));
        panel.Children.Add(_create);
        panel.Children.Add(_capture);
        panel.Children.Add(_strip);
        panel.Children.Add(DialogKit.Section("TÔ DẢI"));
        panel.Children.Add(DialogKit.Form(170,
            ("Mẫu tô", _pattern),
            ("Phía", Wrap(_both, _left, _right)),
            ("Bề rộng dải (đv)", _width),
            ("Tỷ lệ / góc mẫu (°)", Wrap(_scale, Gap(8), _angle)),
            ("Layer", _layer)));
        panel.Children.Add(_boundary);
        panel.Children.Add(DialogKit.Hint("Ô mẫu: polyline chữ nhật kín, các nét mẫu vẽ bên trong; mẫu lưu thành tệp .pat dùng được ở mọi lệnh tô."));
        Frame(this, panel, "Tiếp tục", Ok);
    }

    public PatternAction Action => _create.IsChecked == true ? PatternAction.CreateFromDrawing
        : _capture.IsChecked == true ? PatternAction.CaptureHatch : PatternAction.Strip;

    private bool Ok(TextBlock status)
    {
        if (!Num(_width, out double w) || w <= 0 || !Num(_scale, out double sc) || sc <= 0 || !Num(_angle, out double ang))
        { status.Text = "Bề rộng, tỷ lệ phải là số dương; góc là số."; return false; }
        if (BadLayer(_layer.Text.Trim())) { status.Text = "Tên layer không hợp lệ."; return false; }
        string pattern = _pattern.Text.Trim().ToUpperInvariant();
        if (Action == PatternAction.Strip && pattern.Length == 0) { status.Text = "Chọn hoặc gõ tên mẫu tô."; return false; }
        _result = new PatternToolSettings
        {
            Pattern = pattern,
            Side = _left.IsChecked == true ? StripSide.Left : _right.IsChecked == true ? StripSide.Right : StripSide.Both,
            Width = w, Angle = ang, Scale = sc,
            StripBoundary = _boundary.IsChecked == true,
            Layer = _layer.Text.Trim(),
            LastFolder = _result.LastFolder,
        };
        return true;
    }

    /// <summary>Việc chọn và thiết lập; không có giá trị nếu hủy.</summary>
    public static (PatternAction, PatternToolSettings)? Show(PatternToolSettings s)
    {
        var dlg = new PatternDialog(s);
        return Application.ShowModalWindow(dlg) == true ? (dlg.Action, dlg._result) : null;
    }
}
