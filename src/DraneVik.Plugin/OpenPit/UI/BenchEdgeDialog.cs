/*
 * Shows a modal WPF window for bench-edge planning settings, prefilled from a caller-owned
 * BenchEdgeOptions object and a separate TaluyOptions value. The constructor builds the form with
 * the DialogKit and SurveyDialogKit helpers, then loads every control from the options. A TextChanged
 * handler on the period field keeps the surface name tracking the period until the user types
 * their own name. Show runs the window modally, and Ok checks all input on a fresh
 * BenchEdgeOptions before copying it into the caller's object. Nothing is written on cancel or on
 * invalid input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Layers.Logic;
using AutocadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>
/// Hộp thoại vẽ bờ tầng kế hoạch khai thác — mép và chân tầng.
/// H và α luôn do người dùng nhập, không bao giờ bị tự đặt.
/// </summary>
public sealed class BenchEdgeDialog : Window
{
    /// <summary>
    /// Numbers are formatted with the invariant culture, so decimals always use a dot, whatever the
    /// machine's regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    readonly ComboBox _terrain = new();
    /// <summary>
    /// The item order must match the BenchEdgeKind values, because the selected index is cast
    /// straight to and from that enum.
    /// </summary>
    readonly ComboBox _kind = new()
    {
        ItemsSource = new[]
        {
            "Mép tầng (mép trên) — chân tầng tự lùi H / tan α",
            "Chân tầng — mép tầng tự lùi H / tan α",
        },
    };
    readonly TextBox _z = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
    readonly TextBox _h = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
    readonly TextBox _alpha = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// The item order maps by index onto BenchSide in both the constructor and Ok.
    /// </summary>
    readonly ComboBox _side = new()
    {
        ItemsSource = new[]
        {
            "Tự động — chân tầng về phía địa hình thấp hơn",
            "Bên trái chiều vẽ đường đã chọn",
            "Bên phải chiều vẽ đường đã chọn",
        },
    };
    /// <summary>
    /// The item order maps by index onto ComposeMode in both the constructor and Ok.
    /// </summary>
    readonly ComboBox _mode = new()
    {
        ItemsSource = new[]
        {
            "Đào — moong (lấy mặt thấp hơn)",
            "Đắp — bãi thải (lấy mặt cao hơn)",
            "Cả hai — thay địa hình trong vùng thiết kế",
        },
    };
    readonly TextBox _period = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
    readonly TextBox _name = new();
    readonly CheckBox _extend = new()
    {
        Content = "Kéo sườn tầng trên cùng (và mặt tầng dưới cùng của đường hở) tới gặp địa hình",
        Margin = new Thickness(0, 4, 0, 0),
    };
    readonly CheckBox _taluy = new()
    {
        Content = "Vẽ ký hiệu taluy giữa mép và chân (cắt tại biên khai thác)",
        Margin = new Thickness(0, 4, 0, 0),
    };
    /// <summary>
    /// This field is not readonly because the taluy settings button replaces it. Show returns it
    /// next to the bench options.
    /// </summary>
    TaluyOptions _taluyOpt;
    readonly CheckBox _labels = new()
    {
        Content = "Ghi nhãn cao độ mép / chân tầng, cao chữ",
        VerticalAlignment = VerticalAlignment.Center,
    };
    readonly TextBox _textH = new() { Width = 60, Margin = new Thickness(8, 0, 0, 0) };
    /// <summary>
    /// This is assigned in the constructor from the footer that SurveyDialogKit.Foot returns. Ok writes its
    /// error messages here.
    /// </summary>
    readonly TextBlock _status;

    /// <summary>
    /// This is the caller's own options object. It changes only when Ok succeeds, and Show returns
    /// this same instance.
    /// </summary>
    readonly BenchEdgeOptions _o;
    /// <summary>
    /// Holds the default surface name for the period currently typed. It lets the period handler
    /// tell an auto-filled name from one the user typed.
    /// </summary>
    string _autoName;
    /// <summary>
    /// Becomes true only after all checks pass and the settings are copied. Show needs both this
    /// and a true DialogResult.
    /// </summary>
    bool _ok;

    /// <summary>
    /// zeroLines counts the chosen lines still at elevation 0, and lineCount counts all chosen
    /// lines. Both feed the hint texts, and zeroLines also decides whether the elevation box is
    /// used.
    /// </summary>
    BenchEdgeDialog(BenchEdgeOptions o, TaluyOptions taluy, IReadOnlyList<string> surfaces,
        int zeroLines, int lineCount)
    {
        _o = o;
        _taluyOpt = taluy;

        DialogKit.ApplyTheme(this, "Vẽ bờ tầng kế hoạch", 620);

        var panel = new StackPanel { Margin = new Thickness(14) };

        panel.Children.Add(DialogKit.Hint(
            $"Đã chọn {lineCount} đường. Bề mặt kế hoạch = thiết kế bờ tầng ghép với địa hình gốc ở phần không đụng tới; "
            + "giao tuyến thiết kế – địa hình là biên khai thác kế hoạch. Khối lượng kế hoạch = địa hình gốc → bề mặt kế hoạch."));

        panel.Children.Add(DialogKit.Section("Địa hình và đường đã chọn"));
        _terrain.ItemsSource = surfaces;
        panel.Children.Add(DialogKit.Form(220,
            ("Bề mặt địa hình gốc (đầu kỳ)", _terrain),
            ("Đường đã chọn là", _kind),
            ("Cao độ đường vẽ ở cao độ 0 (m)", _z)));
        panel.Children.Add(DialogKit.Hint(zeroLines == 0
            ? "Mọi đường đã có cao độ riêng (cao độ polyline / Z polyline 3D) — ô trên không dùng."
            : $"{zeroLines}/{lineCount} đường ở cao độ 0 — dùng cao độ nhập ở trên (gợi ý sẵn theo địa hình dọc đường)."));

        panel.Children.Add(DialogKit.Section("Thông số tầng"));
        panel.Children.Add(DialogKit.Form(220,
            ("Chiều cao tầng H (m)", _h),
            ("Góc sườn tầng α (độ)", _alpha),
            ("Phía đường còn lại", _side),
            ("Kiểu", _mode)));
        panel.Children.Add(DialogKit.Hint(
            "H và α lấy theo hộ chiếu / thiết kế được duyệt — ZALDELIA không tự đặt. "
            + "Sườn tầng rộng H / tan α trên bình đồ."));
        panel.Children.Add(_extend);

        panel.Children.Add(DialogKit.Section("Kết quả"));
        panel.Children.Add(DialogKit.Form(220,
            ("Kỳ (layer KH-…-<kỳ>)", _period),
            ("Tên bề mặt kế hoạch", _name)));
        panel.Children.Add(DialogKit.Hint(
            "Vẽ lên KH-MEP_TANG / KH-CHAN_TANG / KH-TALUY / KH-BIEN_KHAI_THAC-<kỳ>; "
            + "đường gãy 3D dựng bề mặt ở KH-BO_TANG_3D-<kỳ> (tắt sẵn). Chạy lại cùng kỳ thì thay bộ cũ — chọn đủ mọi đường của kỳ trong một lần."));

        var taluyRow = new StackPanel { Orientation = Orientation.Horizontal };
        taluyRow.Children.Add(_taluy);
        var taluyBtn = new Button
        {
            Content = "Thiết lập taluy…", Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(12, 2, 0, 0),
        };
        // If the taluy dialog returns null, the earlier settings are kept. A result only replaces
        // _taluyOpt and does not change the _taluy checkbox.
        taluyBtn.Click += (_, _) =>
        {
            var opts = TaluyDialog.Show(_taluyOpt);
            if (opts != null) _taluyOpt = opts;
        };
        taluyRow.Children.Add(taluyBtn);
        panel.Children.Add(taluyRow);
        var labelRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        labelRow.Children.Add(_labels);
        labelRow.Children.Add(_textH);
        panel.Children.Add(labelRow);

        var (foot, actions, status) = SurveyDialogKit.Foot(this, "lt.thietke");
        _status = status;
        actions.Children.Add(SurveyDialogKit.Primary("Vẽ và dựng bề mặt", Ok));
        actions.Children.Add(new Button
        {
            Content = "Hủy", IsCancel = true, Padding = new Thickness(16, 6, 16, 6),
        });
        panel.Children.Add(foot);
        Content = panel;

        // A saved terrain name that is missing from the list falls back to the first surface, or
        // to null for an empty list. Ok rejects a null selection.
        _terrain.SelectedItem = surfaces.Contains(o.Terrain) ? o.Terrain : surfaces.FirstOrDefault();
        _kind.SelectedIndex = (int)o.Kind;
        _z.Text = o.DefaultZ.ToString("0.###", Inv);
        // Ok reads IsEnabled to decide whether the elevation box is parsed and checked at all.
        _z.IsEnabled = zeroLines > 0;
        _h.Text = o.Height.ToString("0.###", Inv);
        _alpha.Text = o.FaceAngle.ToString("0.##", Inv);
        _side.SelectedIndex = (int)o.Side;
        _mode.SelectedIndex = (int)o.Mode;
        _period.Text = o.Period;
        // This is set before the TextChanged handler is attached, so the period text assigned at
        // 161 does not fire the handler.
        _autoName = BenchEdgeOptions.DefaultSurfaceName(o.Period);
        _name.Text = o.EffectiveSurfaceName;
        // For example, if the period changes from 2026Q4 to 2027 while the name still equals the
        // 2026Q4 default, the name becomes the 2027 default. A name the user typed is left alone,
        // but _autoName always follows the new period.
        _period.TextChanged += (_, _) =>
        {
            var p = _period.Text.Trim().ToUpperInvariant();
            // Tên còn là tên tự đặt → đổi theo kỳ mới (tránh tên "...-2027" mà kỳ là 2026Q4).
            if (_name.Text.Trim() == _autoName) _name.Text = BenchEdgeOptions.DefaultSurfaceName(p);
            _autoName = BenchEdgeOptions.DefaultSurfaceName(p);
        };
        _extend.IsChecked = o.ExtendToTerrain;
        _taluy.IsChecked = o.Taluy;
        _labels.IsChecked = o.Labels;
        _textH.Text = o.TextHeight.ToString("0.##", Inv);
    }

    /// <summary>Xem trước giao diện với dữ liệu mẫu.</summary>
    internal static Window Build(BenchEdgeOptions o) => new BenchEdgeDialog(o, new(), ["Địa hình"], 1, 3);

    /// <summary>Mở hộp thoại; <c>null</c> nếu hủy.</summary>
    public static (BenchEdgeOptions, TaluyOptions)? Show(BenchEdgeOptions o, TaluyOptions taluy,
        IReadOnlyList<string> surfaces, int zeroLines, int lineCount)
    {
        var w = new BenchEdgeDialog(o, taluy, surfaces, zeroLines, lineCount);
        // A closed window, Cancel, or Escape all return null. On success, the tuple holds the
        // caller's own object, now updated.
        return AutocadApp.ShowModalWindow(w) == true && w._ok ? (w._o, w._taluyOpt) : null;
    }

    /// <summary>
    /// The first failing check writes a message to the status line and returns, leaving the window
    /// open.
    /// </summary>
    void Ok()
    {
        // Xét toàn bộ đầu vào trước, rồi mới ghi vào _o: hủy hoặc nhập sai thì không làm
        // hỏng cấu hình mà lệnh lần sau sẽ dùng lại.
        if (_terrain.SelectedItem is not string terrain) { _status.Text = "Chọn bề mặt địa hình gốc."; return; }
        // The || chain stops at the first field that fails to parse, so one shared message covers
        // H, α and text height.
        if (!DialogKit.Num(_h, out var h) || !DialogKit.Num(_alpha, out var alpha)
            || !DialogKit.Num(_textH, out var textH)) { _status.Text = "H, α, cao chữ phải là số."; return; }
        // When the box is disabled, z keeps the saved DefaultZ instead of being parsed.
        var z = _o.DefaultZ;
        // Ô cao độ chỉ dùng khi còn đường ở cao độ 0; ô bị tắt thì giữ giá trị cũ.
        if (_z.IsEnabled && !DialogKit.Num(_z, out z))
            { _status.Text = "Cao độ phải là số."; return; }
        // A value within 1e-9 of zero is treated as still unset, because those lines need a real
        // elevation.
        if (_z.IsEnabled && Math.Abs(z) < 1e-9)
            { _status.Text = "Nhập cao độ cho các đường đang ở cao độ 0."; return; }
        // The period is trimmed and upper-cased the same way as in the TextChanged handler, so
        // both produce the same default name.
        var period = _period.Text.Trim().ToUpperInvariant();
        if (!LayerStandard.IsPeriod(period)) { _status.Text = "Kỳ không hợp lệ (vd 2027, 2026Q4, 2027T03)."; return; }
        var name = _name.Text.Trim();
        // A blank name falls back to the default for the period, and that default is also checked
        // against the terrain name.
        if (name.Length == 0) name = BenchEdgeOptions.DefaultSurfaceName(period);
        if (name == terrain) { _status.Text = "Tên bề mặt kế hoạch trùng bề mặt địa hình gốc."; return; }

        // Math.Max(0, …) turns a missing selection (−1) into the first enum value. A name equal to
        // the period default is stored as empty in SurfaceName.
        var next = new BenchEdgeOptions
        {
            Terrain = terrain,
            Kind = (BenchEdgeKind)Math.Max(0, _kind.SelectedIndex),
            DefaultZ = z,
            Height = h,
            FaceAngle = alpha,
            Side = (BenchSide)Math.Max(0, _side.SelectedIndex),
            Mode = (ComposeMode)Math.Max(0, _mode.SelectedIndex),
            Period = period,
            ExtendToTerrain = _extend.IsChecked == true,
            Taluy = _taluy.IsChecked == true,
            Labels = _labels.IsChecked == true,
            TextHeight = textH,
            SurfaceName = name == BenchEdgeOptions.DefaultSurfaceName(period) ? "" : name,
        };
        // Validate returns an error message or null. On a message, _o stays untouched and the
        // dialog remains open.
        if (next.Validate() is { } msg) { _status.Text = msg; return; }

        // The values are copied into the existing object instead of replacing it, so any code
        // holding a reference to _o sees them.
        CopyTo(next, _o);
        _ok = true;
        DialogResult = true;
    }

    /// <summary>
    /// This copies every setting property one by one. A new property on BenchEdgeOptions must be
    /// added here too, or its value will be lost when settings are saved.
    /// </summary>
    static void CopyTo(BenchEdgeOptions s, BenchEdgeOptions d)
    {
        d.Terrain = s.Terrain;
        d.Kind = s.Kind;
        d.DefaultZ = s.DefaultZ;
        d.Height = s.Height;
        d.FaceAngle = s.FaceAngle;
        d.Side = s.Side;
        d.Mode = s.Mode;
        d.Period = s.Period;
        d.ExtendToTerrain = s.ExtendToTerrain;
        d.Taluy = s.Taluy;
        d.Labels = s.Labels;
        d.TextHeight = s.TextHeight;
        d.SurfaceName = s.SurfaceName;
    }
}
