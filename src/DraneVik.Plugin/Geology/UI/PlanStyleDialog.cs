/*
 * Collects the settings for drawing boreholes on a plan map in a modal window and returns them as
 * a new GeoPlanStyle, or null when the window is closed without a valid OK. The constructor copies
 * the incoming style into text boxes, a seam combo box and check boxes, lays them out in one
 * vertical panel, and wires the OK button to validate the input and build the result. Show creates
 * the window, runs it modally through AutoCAD and then reads the stored result. The style passed
 * in is only read, never modified, so the caller keeps its old settings when the dialog is
 * cancelled.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;
using static DraneVik.Plugin.Features.Survey.UI.DialogKit;
using static DraneVik.Plugin.Features.Survey.UI.DlgUtil;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Geology.UI;

/// <summary>Hộp thoại vẽ lỗ khoan lên bình đồ: bán kính ký hiệu, cao chữ, vỉa ghi,
/// các tùy chọn ghi chú và trạng thái lỗ khoan cần vẽ (đã khoan / thi công / phương án).</summary>
public sealed class PlanStyleDialog : Window
{
    /// <summary>
    /// Stays null until OK passes validation, so cancelling or closing the window makes Show return
    /// null.
    /// </summary>
    private GeoPlanStyle? _result;
    private readonly TextBox _r = new();
    private readonly TextBox _h = new();
    private readonly ComboBox _seam = new();
    private readonly CheckBox _bottom = new()
    {
        Content = "Không chọn vỉa: dưới gạch ghi cao độ đáy lỗ khoan", Margin = new Thickness(0, 4, 0, 4)
    };
    private readonly CheckBox _trace = new()
    {
        Content = "Vẽ vết thân lỗ khoan cong (hình chiếu bằng)", Margin = new Thickness(0, 4, 0, 4)
    };
    private readonly CheckBox _seams = new()
    {
        Content = "Ghi vỉa gặp: tên, cao độ vách / trụ, chiều dày theo lỗ", Margin = new Thickness(0, 4, 0, 4)
    };
    private readonly CheckBox _drilled = new() { Content = "Đã khoan", Margin = new Thickness(0, 4, 16, 4) };
    private readonly CheckBox _progress = new() { Content = "Đang thi công", Margin = new Thickness(0, 4, 16, 4) };
    private readonly CheckBox _planned = new() { Content = "Phương án (dự kiến)", Margin = new Thickness(0, 4, 16, 4) };
    private readonly TextBlock _error = Error();

    private PlanStyleDialog(GeoPlanStyle s, int holes, string project, IReadOnlyList<string> seams)
    {
        ApplyTheme(this, "Vẽ lỗ khoan lên bình đồ", 520);
        _r.Text = DialogKit.F(s.Radius, 2);
        _h.Text = DialogKit.F(s.TextHeight, 2);
        _bottom.IsChecked = s.ShowBottom;
        _trace.IsChecked = s.ShowTrace;
        _seams.IsChecked = s.ShowSeams;
        _drilled.IsChecked = s.ShowDrilled;
        _progress.IsChecked = s.ShowInProgress;
        _planned.IsChecked = s.ShowPlanned;
        // The placeholder sits at index 0 ahead of the real seam names, and the OK handler relies
        // on that: index 0, or -1 when nothing is selected, gives an empty Seam. For example,
        // seams V1 and V2 give the list placeholder, V1, V2, and choosing V2 gives index 2 and
        // Seam "V2".
        _seam.ItemsSource = new[] { "(không ghi)" }.Concat(seams).ToList();
        // The match ignores case but selects the list's own spelling, so a stored "v11" selects
        // "V11" and is saved back as "V11". A stored seam that is not in the list falls back to
        // the placeholder, so pressing OK clears it.
        _seam.SelectedItem = seams.FirstOrDefault(x => string.Equals(x, s.Seam,
            System.StringComparison.OrdinalIgnoreCase)) ?? "(không ghi)";

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(Hint($"{holes} lỗ khoan · dự án {project}. Vẽ lại thì thay đúng hình cũ của từng lỗ khoan (layer DC-LO_KHOAN, DC-NHAN_LO_KHOAN)."));
        panel.Children.Add(Form(220,
            ("Bán kính ký hiệu (m)", _r), ("Cao chữ tên (m)", _h), ("Vỉa đang vẽ", _seam)));
        panel.Children.Add(Hint("Chọn vỉa: dưới gạch ghi cao độ TRỤ vỉa, dưới tên ghi chiều dày TÍNH TRỮ LƯỢNG (chiều dày chung − lớp kẹp) — như bình đồ vỉa của phòng. Lỗ khoan không gặp vỉa chỉ ghi tên và cao độ miệng."));
        panel.Children.Add(_bottom);
        panel.Children.Add(_trace);
        panel.Children.Add(_seams);
        panel.Children.Add(Label("Vẽ lỗ khoan có trạng thái (bỏ tick = không vẽ, xóa hình cũ):"));
        var states = new StackPanel { Orientation = Orientation.Horizontal };
        states.Children.Add(_drilled);
        states.Children.Add(_progress);
        states.Children.Add(_planned);
        panel.Children.Add(states);
        panel.Children.Add(Hint("Ký hiệu: đã khoan — vòng tròn; đang thi công — vòng tròn + tam giác, ghi \"TC năm\" (như bảng chỉ dẫn \"Lỗ khoan thi công 2026\"); phương án — vòng tròn nét đứt + chữ thập, ghi \"PA\" (layer DC-LO_KHOAN_THI_CONG, DC-LO_KHOAN_PHUONG_AN)."));
        panel.Children.Add(_error);
        // Only the first and third items returned by Buttons are used. The OK button gets the
        // handler below, and the third item is the element added to the panel.
        var (ok, _, buttons) = Buttons("Vẽ");
        ok.Click += (_, _) =>
        {
            // Checks run in order and stop at the first failure: radius is parsed and checked
            // before height. Zero, negative and unparsable values are all rejected, and the window
            // stays open showing the message.
            if (!Num(_r, out var r) || r <= 0 || !Num(_h, out var h) || h <= 0)
            { _error.Text = "Bán kính, cao chữ phải là số > 0."; return; }
            _result = new GeoPlanStyle
            {
                Radius = r, TextHeight = h,
                ShowBottom = _bottom.IsChecked == true, ShowTrace = _trace.IsChecked == true,
                ShowSeams = _seams.IsChecked == true,
                Seam = _seam.SelectedIndex <= 0 ? "" : _seam.SelectedItem as string ?? "",
                ShowDrilled = _drilled.IsChecked == true, ShowInProgress = _progress.IsChecked == true,
                ShowPlanned = _planned.IsChecked == true
            };
            // The result must be assigned before this line, because setting DialogResult closes
            // the modal window and Show reads _result straight afterwards.
            DialogResult = true;
        };
        panel.Children.Add(buttons);
        Content = panel;
    }

    public static GeoPlanStyle? Show(GeoPlanStyle s, int holes, string project,
        IReadOnlyList<string> seams)
    {
        var d = new PlanStyleDialog(s, holes, project, seams);
        // Blocks until the window closes.
        Application.ShowModalWindow(d);
        return d._result;
    }

    /// <summary>Chỉ để kiểm thử giao diện — KHÔNG gọi khi chạy.</summary>
    internal static Window Build() =>
        new PlanStyleDialog(new GeoPlanStyle(), 5, "(thử)", new[] { "V1" });
}
