/*
 * Shows a modal window that edits a site's drawing scale, title and basis, and six on/off choices
 * for what the blast diagram contains. The constructor fills the controls from the site and
 * options passed in. Nothing is written back until Done accepts the scale; then every value is
 * copied into those same objects and the window closes. Show returns that pair when the window is
 * accepted and null when it is cancelled.
 */
using System.Windows;
using System.Windows.Controls;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DraneVik.Plugin.Features.Blasting.Logic;

namespace DraneVik.Plugin.Features.Blasting.UI;

/// Sơ đồ — drawing sheet options: scale, title, basis and the parts to draw.
public sealed class DiagramDialog : Window
{
    private readonly BlastSite _s;
    private readonly DiagramOptions _o;
    /// <summary>
    /// Editable, so a scale outside the preset list can be typed; Done parses the text, not the
    /// selected item.
    /// </summary>
    private readonly ComboBox _scale = new() { Width = 80, IsEditable = true };
    private readonly TextBox _title = BlastUi.Box(420), _basis = BlastUi.Box(420);
    private readonly CheckBox _rotate = new() { Content = "Xoay cho hàng lỗ nằm ngang, mặt tự do ở dưới" },
        _timing = new() { Content = "Đấu nối kíp + thời điểm nổ (ms)" },
        _depth = new() { Content = "Chiều sâu lỗ dưới tên lỗ" }, _dims = new() { Content = "Kích thước a, b, W" },
        _legend = new() { Content = "Chú giải" }, _params = new() { Content = "Bảng thông số bãi nổ (d, H, a × b, W, q, thuốc, kíp)" };
    private readonly TextBlock _status = BlastUi.Status();
    /// <summary>
    /// Returns the same instances that were passed in, so the caller's objects already hold the
    /// edits.
    /// </summary>
    public (BlastSite, DiagramOptions) Result => (_s, _o);

    private DiagramDialog(BlastSite s, DiagramOptions o)
    {
        _s = s; _o = o;
        BlastUi.Theme(this, "Bãi nổ — sơ đồ", 640, 470);
        // Height follows the content while the width stays at the themed value, and the window
        // can't be resized.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // The presets are only suggestions; the stored scale is shown even when it is not among
        // them.
        foreach (var p in new[] { 200, 250, 500, 1000 }) _scale.Items.Add(p.ToString());
        _scale.Text = s.Scale.ToString();
        // An empty stored title gets a default heading in the box; if the user clears the box,
        // Done stores an empty title.
        _title.Text = s.Title.Length == 0 ? "SƠ ĐỒ BỐ TRÍ LỖ KHOAN VÀ ĐẤU NỐI VI SAI" : s.Title;
        _basis.Text = s.Basis;
        _basis.ToolTip = "Số, ngày hộ chiếu nổ mìn được duyệt (ghi trong bảng thông số)";
        _rotate.IsChecked = o.Rotate; _timing.IsChecked = o.Timing; _depth.IsChecked = o.Depth;
        _dims.IsChecked = o.Dims; _legend.IsChecked = o.Legend; _params.IsChecked = o.Params;

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(BlastUi.Section("SƠ ĐỒ BÃI NỔ " + s.Name.ToUpperInvariant()));
        panel.Children.Add(BlastUi.Hint(
            "Sơ đồ theo mẫu hộ chiếu: khung, tiêu đề, lỗ theo hàng, dim a / b / W, hướng mặt tự do, " +
            "đấu nối + thời điểm nổ (nếu đã lập ở ZALDELIA_NM_VISAI), chú giải, thông số, dòng ký. " +
            "Vẽ lại thay sơ đồ cũ của bãi nổ."));
        panel.Children.Add(BlastUi.Row(BlastUi.Lbl("Tỷ lệ 1:"), _scale,
            BlastUi.Lbl("   (cỡ chữ, ký hiệu theo mm giấy)")));
        panel.Children.Add(BlastUi.Row(BlastUi.Lbl("Tiêu đề  "), _title));
        panel.Children.Add(BlastUi.Row(BlastUi.Lbl("Căn cứ   "), _basis));
        foreach (var c in new[] { _rotate, _timing, _depth, _dims, _legend, _params })
        {
            c.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(c);
        }
        panel.Children.Add(_status);
        panel.Children.Add(BlastUi.Bar(BlastUi.Primary("Đặt sơ đồ…", Done), BlastUi.Cancel()));
        Content = panel;
    }

    public static (BlastSite, DiagramOptions)? Show(BlastSite s, DiagramOptions o)
    {
        var d = Build(s, o);
        return Application.ShowModalWindow(d) == true ? d.Result : null;
    }

    public static DiagramDialog Build(BlastSite s, DiagramOptions o) => new(s, o);

    private void Done()
    {
        // Accepts whole numbers from 10 to 100000 after trimming: " 750 " passes, while "5",
        // "1:500" and "abc" fail and keep the window open.
        if (!int.TryParse(_scale.Text.Trim(), out var sc) || sc < 10 || sc > 100000)
        {
            _status.Text = "Tỷ lệ \"" + _scale.Text + "\" không hợp lệ";
            return;
        }
        // The writes come only after the scale check passes, so a rejected Done changes neither
        // object.
        _s.Scale = sc;
        _s.Title = _title.Text.Trim();
        _s.Basis = _basis.Text.Trim();
        // IsChecked is nullable; comparing it with true turns an indeterminate state into false.
        _o.Rotate = _rotate.IsChecked == true; _o.Timing = _timing.IsChecked == true;
        _o.Depth = _depth.IsChecked == true; _o.Dims = _dims.IsChecked == true;
        _o.Legend = _legend.IsChecked == true; _o.Params = _params.IsChecked == true;
        DialogResult = true;
    }
}
