/*
 * Holds the settings window for converting curve types. The constructor copies an incoming
 * CurveConvertSettings into radio buttons, combos, text boxes and checkboxes, lays them out, and
 * hands Ok to Frame as the confirm step. Ok parses the controls, builds a fresh settings object
 * and runs its Validate. Only after every check passes does it replace Result; otherwise it writes
 * the error into the status text block. Show runs the window through AutoCAD's modal host and
 * returns Result only on a true dialog result, otherwise null, while Build returns the same window
 * without showing it.
 */
using System.Windows;
using System.Windows.Controls;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.Utilities.Logic;
using static DraneVik.Plugin.Features.Utilities.UI.TKit;
using static DraneVik.Plugin.Features.Utilities.UI.UKit;

namespace DraneVik.Plugin.Features.Utilities.UI;

/// <summary>Đổi kiểu đường: spline/cung/3DPOLY ⇄ polyline, điểm → đường qua điểm.</summary>
public sealed class CurveConvertDialog : Window
{
    /// <summary>
    /// Starts as the settings passed in and is replaced only when Ok succeeds, so a rejected
    /// attempt never leaves half-read values here.
    /// </summary>
    public CurveConvertSettings Result { get; private set; }

    /// <summary>
    /// All five mode buttons pass the same key "m". The constructor checks exactly one of them, and
    /// Ok reads them back in the same priority order.
    /// </summary>
    private readonly RadioButton _spline = Radio("Spline → polyline (theo sai số)", "m");
    private readonly RadioButton _arc = Radio("Cung / tròn → đoạn thẳng (ARC, CIRCLE, đoạn cung polyline)", "m");
    private readonly RadioButton _to2d = Radio("3DPOLY → polyline 2D (một cao độ)", "m");
    private readonly RadioButton _to3d = Radio("Polyline 2D → 3DPOLY (Z = Elevation)", "m");
    private readonly RadioButton _through = Radio("Đường đi qua các điểm (POINT, điểm cos, block) theo thứ tự", "m");

    private readonly TextBox _tol = Box("0.05", 80);
    private readonly TextBox _arcVal = Box("0.05", 80);
    private readonly TextBox _smooth = Box("8", 60);
    private readonly TextBox _layer = Box("", 200);
    /// <summary>
    /// Item order is tied to the explicit index mapping in the constructor and Ok: 0 is Sagitta, 1
    /// is MaxChord and 2 is Count.
    /// </summary>
    private readonly ComboBox _arcMode = Combo(new[] { "Độ võng tối đa (sai số)", "Dây cung tối đa", "Số đoạn mỗi cung" }, 0, 230);
    private readonly ComboBox _elev = Combo(new[] { "Trung bình các đỉnh", "Đỉnh đầu", "Đỉnh cuối", "Thấp nhất", "Cao nhất" }, 0, 230);
    private readonly ComboBox _order = Combo(new[] { "Bấm lần lượt từng điểm", "Quét chọn → nối điểm gần nhất kế tiếp", "Quét chọn → theo số thứ tự (STT điểm cos)" }, 0, 230);
    private readonly ComboBox _output = Combo(new[] { "Spline (đường cong trơn qua điểm)", "Polyline trơn (rải điểm, đi qua điểm)", "Polyline gãy khúc" }, 0, 230);
    private readonly CheckBox _force2d = Check("Ép spline 3D thành polyline 2D (cao độ theo lựa chọn dưới)");
    private readonly CheckBox _delete = Check("Xóa đường gốc", true);
    private readonly CheckBox _closed = Check("Khép kín");

    private CurveConvertDialog(CurveConvertSettings s)
    {
        DialogKit.ApplyTheme(this, "Đổi kiểu đường", 600);
        // Result holds the caller's object until Ok replaces it. The chain that follows checks one
        // mode button, and SplineToPoly or any mode not listed falls back to _spline.
        Result = s;
        (s.Mode == CurveConvertMode.ArcToSegments ? _arc
            : s.Mode == CurveConvertMode.Poly3dTo2d ? _to2d
            : s.Mode == CurveConvertMode.Poly2dTo3d ? _to3d
            : s.Mode == CurveConvertMode.ThroughPoints ? _through : _spline).IsChecked = true;
        _tol.Text = F(s.Tolerance);
        _arcVal.Text = F(s.ArcValue);
        // This is an explicit mapping, not a cast: MaxChord gives 1, Count gives 2, and anything
        // else (Sagitta) gives 0. Ok applies the inverse mapping.
        _arcMode.SelectedIndex = s.ArcMode == ArcSplitMode.MaxChord ? 1 : s.ArcMode == ArcSplitMode.Count ? 2 : 0;
        // These three plain casts, and the reverse casts in Ok, assume ElevationPick, PointOrder
        // and ThroughOutput start at 0 and follow the combo item order. Reordering either side
        // shifts every stored choice.
        _elev.SelectedIndex = (int)s.Elevation;
        _order.SelectedIndex = (int)s.Order;
        _output.SelectedIndex = (int)s.Output;
        _smooth.Text = s.SmoothSegments.ToString(Inv);
        _layer.Text = s.Layer;
        _force2d.IsChecked = s.Force2D;
        _delete.IsChecked = s.DeleteSource;
        _closed.IsChecked = s.Closed;

        // Controls are grouped by section, but every control is shown whatever mode is chosen,
        // because nothing here enables, disables or hides them.
        var panel = new StackPanel();
        panel.Children.Add(DialogKit.Section("KIỂU ĐỔI"));
        foreach (RadioButton r in new[] { _spline, _arc, _to2d, _to3d, _through }) panel.Children.Add(r);
        panel.Children.Add(DialogKit.Section("THÔNG SỐ"));
        panel.Children.Add(DialogKit.Form(200,
            ("Sai số spline (đv bản vẽ)", Wrap(_tol, Note("đường gãy khúc lệch spline không quá giá trị này"))),
            ("Chia cung theo", _arcMode),
            ("Giá trị chia cung", Wrap(_arcVal, Note("độ võng / dây cung (đv bản vẽ) hoặc số đoạn"))),
            ("Cao độ polyline 2D", _elev)));
        panel.Children.Add(_force2d);
        panel.Children.Add(_delete);
        panel.Children.Add(DialogKit.Section("ĐƯỜNG QUA ĐIỂM"));
        panel.Children.Add(DialogKit.Form(200,
            ("Thứ tự nối", _order),
            ("Loại đường", _output),
            ("Số đoạn mỗi nhịp (polyline trơn)", _smooth),
            ("Layer (trống = hiện hành)", _layer)));
        panel.Children.Add(_closed);
        panel.Children.Add(DialogKit.Hint(
            "Điểm lấy cả cao độ Z (điểm cos ZALDELIA: Z = cao độ). Các điểm cùng cao độ → polyline 2D có Elevation; khác cao độ"
            + " → spline / 3DPOLY 3D. Đường mới giữ layer, màu, kiểu nét của đường gốc; cả lần đổi hoàn tác bằng một lần U."));
        // Ok is handed to Frame with the panel. It receives a status TextBlock for its messages
        // and returns whether the input was accepted.
        Frame(this, panel, "Chọn đối tượng", Ok);
    }

    private bool Ok(TextBlock status)
    {
        // Checks run top to bottom and stop at the first failure, so only one message shows at a
        // time. For example, a non-numeric tolerance is reported even when the arc value is also
        // bad.
        if (!Num(_tol, out var tol)) { status.Text = "Sai số phải là số."; return false; }
        if (!Num(_arcVal, out var av)) { status.Text = "Giá trị chia cung phải là số."; return false; }
        if (!Int(_smooth, out var seg)) { status.Text = "Số đoạn mỗi nhịp phải là số nguyên."; return false; }
        // An empty layer skips the BadLayer check and is stored as an empty string. A non-empty
        // name is stored trimmed.
        string layer = _layer.Text.Trim();
        if (layer.Length > 0 && TKit.BadLayer(layer)) { status.Text = "Tên layer không hợp lệ."; return false; }
        // Mode is read in the same order the constructor sets it, and if no button were checked
        // the chain would end at SplineToPoly.
        var s = new CurveConvertSettings
        {
            Mode = _arc.IsChecked == true ? CurveConvertMode.ArcToSegments
                : _to2d.IsChecked == true ? CurveConvertMode.Poly3dTo2d
                : _to3d.IsChecked == true ? CurveConvertMode.Poly2dTo3d
                : _through.IsChecked == true ? CurveConvertMode.ThroughPoints : CurveConvertMode.SplineToPoly,
            Tolerance = tol, ArcValue = av,
            ArcMode = _arcMode.SelectedIndex == 1 ? ArcSplitMode.MaxChord : _arcMode.SelectedIndex == 2 ? ArcSplitMode.Count : ArcSplitMode.Sagitta,
            Elevation = (ElevationPick)_elev.SelectedIndex,
            Order = (PointOrder)_order.SelectedIndex,
            Output = (ThroughOutput)_output.SelectedIndex,
            SmoothSegments = seg,
            Layer = layer,
            Force2D = _force2d.IsChecked == true,
            DeleteSource = _delete.IsChecked == true,
            Closed = _closed.IsChecked == true,
        };
        // Validate carries the remaining value rules. A non-null return is shown as the message
        // and leaves Result unchanged.
        string bad = s.Validate();
        if (bad != null) { status.Text = bad; return false; }
        Result = s;
        return true;
    }

    /// <summary>Hộp thoại đổi kiểu đường; null nếu hủy.</summary>
    public static CurveConvertSettings Show(CurveConvertSettings s)
    {
        var dlg = new CurveConvertDialog(s);
        // ShowModalWindow returns a nullable bool, and only true yields Result. Any other outcome
        // gives null even though Result was preset in the constructor.
        return Application.ShowModalWindow(dlg) == true ? dlg.Result : null;
    }

    /// <summary>
    /// Builds the window without showing it, so the null-on-cancel handling of Show does not apply
    /// to callers that use this.
    /// </summary>
    internal static Window Build(CurveConvertSettings s) => new CurveConvertDialog(s);
}
