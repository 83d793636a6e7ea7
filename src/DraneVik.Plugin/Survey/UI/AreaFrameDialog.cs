/*
 * Shows a modal WPF window, through the AutoCAD host, for editing a shared AreaFrameSettings
 * object in place. The constructor copies the settings into the controls. Both action buttons run
 * Collect, which parses and validates every field and writes and saves the settings only when
 * there are no errors. Show then reports which button closed the window.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.Logic;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Lưới + khung: thông số tạo mới (nút "Chọn vùng và tạo").</summary>
public sealed class AreaFrameDialog : Window
{
    /// <summary>
    /// Shared settings object supplied by the caller. Collect writes into it directly, so the
    /// caller sees the new values after Show returns.
    /// </summary>
    readonly AreaFrameSettings _s;
    readonly TextBlock _status;
    /// <summary>
    /// Set only by the "create" button, so a plain save leaves it false.
    /// </summary>
    public bool Create { get; private set; }

    readonly ComboBox _scale = new() { Width = 90, ItemsSource = SheetSpec.Scales.Select(x => "1:" + x).ToList() };
    readonly TextBox _step = new() { Width = 80 };
    readonly TextBox _w = new() { Width = 80 }, _h = new() { Width = 80 };
    readonly TextBox _band = new() { Width = 80 }, _text = new() { Width = 80 }, _cross = new() { Width = 80 };
    readonly ComboBox _labels = new() { Width = 330, ItemsSource = new[]
        { "Hai dòng: km trên, 3 số cuối dưới (32 / 100 = 32 100)", "Như mẫu T9: 3 số cuối, km ở ô góc" } };
    readonly CheckBox _round = new() { Content = "Làm tròn góc khung ra bội số bước lưới (4 góc nằm trên lưới, số trên viền chẵn)" };

    AreaFrameDialog(AreaFrameSettings s)
    {
        DialogKit.ApplyTheme(this, "Lưới & khung — thông số", 590);
        _s = s;
        _scale.SelectedItem = "1:" + s.Scale;
        _step.Text = GridKit.S(s.StepM, 2);
        _w.Text = GridKit.S(s.FrameW, 2);
        _h.Text = GridKit.S(s.FrameH, 2);
        _band.Text = GridKit.S(s.BandMm, 1);
        _text.Text = GridKit.S(s.TextMm, 1);
        _cross.Text = GridKit.S(s.CrossMm, 1);
        // Index 1 means Sample and any other style maps to 0. This must follow the item order of
        // _labels and the reverse mapping in Collect.
        _labels.SelectedIndex = s.Labels == FrameLabelStyle.Sample ? 1 : 0;
        _round.IsChecked = s.Round;

        var body = new StackPanel();
        body.Children.Add(DialogKit.Hint(
            "Khung + lưới + toạ độ khung như mẫu bản đồ của phòng: Model có đường khung mảnh + dấu + lưới, Layout có khung đẹp + toạ độ và chỉ in vùng khung. " +
            "Bảng tên tự dán (block) vào Layout. Dời / kéo khung ở Model thì toạ độ trên Layout tự cập nhật."));
        body.Children.Add(DialogKit.Form(230,
            ("Tỷ lệ bản đồ", _scale),
            ("Bước lưới (m, 0 = 10 cm giấy)", GridKit.Wrap(_step, DialogKit.Label("   1:1000 → 100 m"))),
            ("Kích thước khung rộng × cao (m)",
             GridKit.Wrap(_w, DialogKit.Label("  ×  "), _h, DialogKit.Label("   0 = bấm 2 góc"))),
            ("Dải khung trong – ngoài (mm giấy)", _band),
            ("Cỡ chữ toạ độ (mm giấy)", _text),
            ("Cạnh dấu + (mm giấy)", _cross),
            ("Ghi toạ độ trên viền", _labels)));
        body.Children.Add(_round);

        var (footer, right, status) = SurveyDialogKit.Foot(this, "td.khungxien");
        _status = status;
        right.Children.Add(GridKit.Btn("Mặc định", Defaults));
        right.Children.Add(SurveyDialogKit.Primary("Chọn vùng và tạo", () => { if (Collect()) { Create = true; DialogResult = true; } }));
        right.Children.Add(GridKit.Btn("Lưu", () => { if (Collect()) DialogResult = true; }));
        right.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
        Content = new StackPanel { Margin = new Thickness(12), Children = { body, footer } };
    }

    void Defaults()
    {
        // Keeps the scale the user selected, parsing "1:1000" from index 2 to get 1000, and falls
        // back to 1000 when nothing is selected. Every other field is reset from a fresh settings
        // object. Nothing is written to _s here.
        var d = new AreaFrameSettings { Scale = (_scale.SelectedItem as string) is { } x ? int.Parse(x[2..]) : 1000 };
        _step.Text = GridKit.S(d.StepM, 2);
        _w.Text = GridKit.S(d.FrameW, 2);
        _h.Text = GridKit.S(d.FrameH, 2);
        _band.Text = GridKit.S(d.BandMm, 1);
        _text.Text = GridKit.S(d.TextMm, 1);
        _cross.Text = GridKit.S(d.CrossMm, 1);
        _labels.SelectedIndex = 0;
        _round.IsChecked = d.Round;
    }

    bool Collect()
    {
        var errs = new List<string>();
        // When the parser returns null, a fallback is used. For example, an unreadable band gives
        // 10, matching the default style in AreaFrameRow.
        double step = GridKit.Num(_step.Text, "Bước lưới", errs) ?? 0;
        double w = GridKit.Num(_w.Text, "Rộng khung", errs) ?? 0;
        double h = GridKit.Num(_h.Text, "Cao khung", errs) ?? 0;
        double band = GridKit.Num(_band.Text, "Dải khung", errs) ?? 10;
        double text = GridKit.Num(_text.Text, "Cỡ chữ", errs) ?? 3;
        double cross = GridKit.Num(_cross.Text, "Cạnh dấu +", errs) ?? 10;
        var labels = _labels.SelectedIndex == 1 ? FrameLabelStyle.Sample : FrameLabelStyle.TwoLines;
        // Width and height must both be positive or both be zero. Zero for both means the user
        // picks two corners. For example, 500 × 0 fails, and so does -1 × -1.
        if (w < 0 || h < 0 || ((w > 0) != (h > 0)))
            errs.Add("Kích thước khung: nhập cả rộng và cao (> 0), hoặc để 0 cả hai để bấm 2 góc.");
        errs.AddRange(new FrameStyle(step, band, text, cross, labels).Validate());
        // All errors are joined into the status line and the window stays open. Because _s is
        // assigned only after this check, a failed attempt leaves the settings untouched.
        if (errs.Count > 0) { _status.Text = string.Join("  ", errs); return false; }
        _s.Scale = (_scale.SelectedItem as string) is { } x ? int.Parse(x[2..]) : 1000;
        _s.StepM = step; _s.FrameW = w; _s.FrameH = h; _s.BandMm = band; _s.TextMm = text; _s.CrossMm = cross;
        _s.Labels = labels; _s.Round = _round.IsChecked == true;
        _s.Save();
        return true;
    }

    public static bool? Show(AreaFrameSettings s)
    {
        var dlg = new AreaFrameDialog(s);
        // Returns true when the user chose to create, false when the user saved only, and null
        // when the window was closed without a valid save.
        return Application.ShowModalWindow(dlg) == true ? dlg.Create : null;
    }
}
