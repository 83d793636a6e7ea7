/*
 * Collects the options for a planned trench drawn from one selected bottom edge. The caller passes
 * current options, slope-symbol options, the surface names, the edge length, whether the edge
 * already carries elevations, and a lookup from period to bench surface name. The constructor
 * builds the form, loads the values and wires every mode, elevation and period edit to Refresh.
 * Refresh enables the fields the chosen elevation mode uses, previews the resulting grade or end
 * elevation, and points the merge box at that period's bench. Ok parses and checks the input, runs
 * Validate on a fresh TrenchOptions, and only then copies it into the caller's object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>
/// Dựng hào kế hoạch (xem <see cref="TrenchDesign"/>): chọn mép chân + cách lấy cos + B + α
/// (+ kỳ; + tùy chọn ghép vào bề mặt Bờ tầng kế hoạch CÙNG kỳ).
/// </summary>
public sealed class TrenchDialog : Window
{
    /// <summary>Kiểu chuẩn (Window) cho host trợ lý.</summary>
    internal static Window Build(TrenchOptions o) =>
        new TrenchDialog(o, new TaluyOptions(), new[] { "Địa hình" }, 120, false, _ => null);

    /// <summary>
    /// Gives null unless Ok finished successfully; on success the first item is the same
    /// TrenchOptions instance passed in, now updated, and the second is the slope-symbol options,
    /// replaced if the setup dialog returned a value.
    /// </summary>
    public static (TrenchOptions, TaluyOptions)? Show(
        TrenchOptions o, TaluyOptions taluy, IReadOnlyList<string> surfaces, double length,
        bool hasOwnCos, Func<string, string?> benchOf)
    {
        var dlg = new TrenchDialog(o, taluy, surfaces, length, hasOwnCos, benchOf);
        // Cancel or closing the window gives false or null here, and _ok must also be set, so only
        // a completed Ok yields a result.
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg) == true && dlg._ok
            ? (dlg._o, dlg._taluyOpt)
            : null;
    }

    /// <summary>
    /// Numbers are loaded with a dot decimal separator whatever the user's regional settings are.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// The caller's options object, written only at the end of Ok once every check has passed.
    /// </summary>
    private readonly TrenchOptions _o;
    private readonly double _length;
    private readonly bool _hasOwn;
    /// <summary>
    /// Maps a trimmed, upper-cased period to the name of that period's planned bench surface, or
    /// null when there is none.
    /// </summary>
    private readonly Func<string, string?> _benchOf;
    /// <summary>
    /// Replaced whole, not edited in place, when the setup dialog returns a value.
    /// </summary>
    private TaluyOptions _taluyOpt;
    private bool _ok;

    private readonly ComboBox _terrain = new();
    /// <summary>
    /// The item index and TrenchCosMode are cast to each other directly, so this list must stay in
    /// enum order; index 0 is the start-plus-end mode that Refresh falls back to.
    /// </summary>
    private readonly ComboBox _mode = new()
    {
        ItemsSource = new[]
        {
            "Cos đầu + cos cuối (nội suy đều theo chiều dài)",
            "Cos đầu + độ dốc i",
            "Theo cos sẵn của đường (đỉnh 3D / Đỉnh & cos)",
        },
    };
    private readonly TextBox _z0 = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _z1 = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _grade = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _info = new() { Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _width = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _alpha = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _period = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly CheckBox _merge = new() { Margin = new Thickness(0, 4, 0, 0) };
    /// <summary>
    /// Remembers the user's merge choice while the box is disabled for a period without a bench,
    /// and Ok falls back to it then.
    /// </summary>
    private bool _mergePref = true;
    private readonly CheckBox _taluy = new()
    {
        Content = "Vẽ ký hiệu taluy giữa giao tuyến và chân hào",
        Margin = new Thickness(0, 4, 0, 0),
    };
    private readonly CheckBox _labels = new()
    {
        Content = "Ghi nhãn cos đầu / cuối và độ dốc, cao chữ",
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBox _textH = new() { Width = 60, Margin = new Thickness(8, 0, 0, 0) };
    private readonly TextBlock _status;

    private TrenchDialog(TrenchOptions o, TaluyOptions taluy, IReadOnlyList<string> surfaces,
        double length, bool hasOwnCos, Func<string, string?> benchOf)
    {
        _o = o;
        _taluyOpt = taluy;
        _length = length;
        _hasOwn = hasOwnCos;
        _benchOf = benchOf;
        DialogKit.ApplyTheme(this, "Hào kế hoạch", 600);

        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(DialogKit.Hint(
            "Đường đã chọn là MỘT mép chân hào; chân bên kia lùi B về phía đã bấm. Sườn hai bên góc α kéo lên tới mặt nền → giao tuyến; bề mặt kế hoạch = hào ghép (Đào) trên bề mặt nền ở phần không đụng tới."));

        root.Children.Add(DialogKit.Section("Cos đáy hào"));
        _terrain.ItemsSource = surfaces;
        root.Children.Add(DialogKit.Form(200,
            ("Bề mặt địa hình đầu kỳ", _terrain),
            ("Cách lấy cos", _mode),
            ("Cos đầu hào (m)", _z0),
            ("Cos cuối hào (m)", _z1),
            ("Độ dốc i (‰, + = đi lên)", _grade)));
        root.Children.Add(_info);

        root.Children.Add(DialogKit.Section("Mặt cắt hào"));
        root.Children.Add(DialogKit.Form(200,
            ("Chiều rộng lòng hào B (m)", _width),
            ("Góc sườn hào α (độ)", _alpha)));
        root.Children.Add(DialogKit.Hint(
            "B và α theo thiết kế / hộ chiếu được duyệt — ZALDELIA không tự đặt. Hai sườn cùng góc α."));

        root.Children.Add(DialogKit.Section("Kết quả"));
        root.Children.Add(DialogKit.Form(200,
            ("Kỳ (layer KH-…-<kỳ>)", _period)));
        root.Children.Add(_merge);
        root.Children.Add(DialogKit.Hint(
            "Vẽ lên KH-CHAN_HAO / KH-TALUY / KH-BIEN_KHAI_THAC-<kỳ>; đường gãy 3D ở KH-HAO_3D-<kỳ> (tắt sẵn). Chạy lại cùng đường chân thì thay bộ cũ; một kỳ vẽ được nhiều hào (chung bề mặt \"KH hào <kỳ>\")."));

        var taluyRow = new StackPanel { Orientation = Orientation.Horizontal };
        taluyRow.Children.Add(_taluy);
        var taluySetup = new Button
        {
            Content = "Thiết lập taluy…",
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(12, 2, 0, 0),
        };
        taluySetup.Click += (_, _) =>
        {
            var v = TaluyDialog.Show(_taluyOpt);
            if (v is not null) _taluyOpt = v;
        };
        taluyRow.Children.Add(taluySetup);
        root.Children.Add(taluyRow);
        var labelsRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0),
        };
        labelsRow.Children.Add(_labels);
        labelsRow.Children.Add(_textH);
        root.Children.Add(labelsRow);

        var (footer, actions, status) = SurveyDialogKit.Foot(this, "lt.thietke");
        _status = status;
        actions.Children.Add(SurveyDialogKit.Primary("Vẽ hào và dựng bề mặt", Ok));
        actions.Children.Add(new Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
        root.Children.Add(footer);

        Content = root;

        // Nạp giá trị.
        _terrain.SelectedItem = surfaces.Contains(o.Terrain) ? o.Terrain : surfaces.FirstOrDefault();
        // Existing mode needs elevations on the edge; without them the dialog starts in EndPoints
        // instead of the stored mode.
        _mode.SelectedIndex = (int)(o.CosMode == TrenchCosMode.Existing && !hasOwnCos
            ? TrenchCosMode.EndPoints
            : o.CosMode);
        _z0.Text = o.StartZ.ToString("0.###", Inv);
        _z1.Text = o.EndZ.ToString("0.###", Inv);
        _grade.Text = o.Grade.ToString("0.##", Inv);
        _width.Text = o.Width.ToString("0.###", Inv);
        _alpha.Text = o.FaceAngle.ToString("0.##", Inv);
        _period.Text = o.Period;
        _mergePref = o.MergeBench;
        // Chỉ bật/tắt khi ô đang dùng được mới đổi lựa chọn của người dùng; Refresh đặt lại ô theo kỳ.
        _merge.Checked += (_, _) => { if (_merge.IsEnabled) _mergePref = true; };
        _merge.Unchecked += (_, _) => { if (_merge.IsEnabled) _mergePref = false; };
        _taluy.IsChecked = o.Taluy;
        _labels.IsChecked = o.Labels;
        _textH.Text = o.TextHeight.ToString("0.##", Inv);
        // The handlers are attached after all values are loaded, and the explicit call below
        // builds the initial state. Width, angle and text height are not wired because the info
        // line does not use them.
        _mode.SelectionChanged += (_, _) => Refresh();
        _z0.TextChanged += (_, _) => Refresh();
        _z1.TextChanged += (_, _) => Refresh();
        _grade.TextChanged += (_, _) => Refresh();
        _period.TextChanged += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>
    /// A SelectedIndex of -1 (no selection) maps to index 0.
    /// </summary>
    private TrenchCosMode Mode => (TrenchCosMode)Math.Max(0, _mode.SelectedIndex);

    private void Refresh()
    {
        // Setting SelectedIndex raises SelectionChanged, which runs Refresh again before this call
        // continues with the new mode.
        if (Mode == TrenchCosMode.Existing && !_hasOwn)
            _mode.SelectedIndex = 0;                       // đường chưa có cos sẵn thì quay về cos đầu + cos cuối
        // The start elevation is used in both typed modes, the end elevation only in EndPoints,
        // and the grade only in Grade.
        _z0.IsEnabled = Mode != TrenchCosMode.Existing;
        _z1.IsEnabled = Mode == TrenchCosMode.EndPoints;
        _grade.IsEnabled = Mode == TrenchCosMode.Grade;

        // Dòng info: chiều dài chân hào và hệ quả của cách lấy cos.
        var len = FormattableString.Invariant($"Chân hào dài {_length:0.#} m");
        // A field that does not parse leaves only the length shown. The difference format always
        // carries a sign: 3 shows as +3, -2.5 as -2.5, and 0 as 0.
        if (Mode == TrenchCosMode.Existing)
            _info.Text = $"{len} — cos lấy theo các đỉnh có cos của đường (đỉnh chưa có cos nội suy theo chiều dài).";
        else if (DialogKit.Num(_z0, out var z0) && Mode == TrenchCosMode.EndPoints &&
                 DialogKit.Num(_z1, out var z1))
            _info.Text = len + FormattableString.Invariant(
                $" · chênh {z1 - z0:+0.##;-0.##;0} m · dốc i = {TrenchDesign.GradeOf(z0, z1, _length):0.#} ‰");
        else if (DialogKit.Num(_z0, out var zz0) && Mode == TrenchCosMode.Grade &&
                 DialogKit.Num(_grade, out var g))
            _info.Text = len + FormattableString.Invariant($" · cos cuối = {TrenchDesign.EndZ(zz0, g, _length):0.##} m");
        else
            _info.Text = len;

        // Tùy chọn "ghép vào bề mặt Bờ tầng KH cùng kỳ" trỏ ĐÚNG cái sẽ được ghép.
        var bench = _benchOf(_period.Text.Trim().ToUpperInvariant());
        // The period is normalised the same way as in Ok, so the label names the bench the drawing
        // will merge into.
        _merge.Content = bench is not null
            ? $"Ghép trên bề mặt Bờ tầng KH \"{bench}\" (một bề mặt kế hoạch chung tầng + hào)"
            : "Ghép trên bề mặt Bờ tầng KH cùng kỳ — kỳ này chưa có, hào ghép thẳng trên địa hình đầu kỳ";
        // IsEnabled is set before IsChecked, so the forced uncheck when no bench exists does not
        // overwrite _mergePref, and the stored preference comes back once a bench exists again.
        _merge.IsEnabled = bench is not null;
        _merge.IsChecked = bench is not null && _mergePref;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure; the message goes to the footer status and
    /// the dialog stays open.
    /// </summary>
    private void Ok()
    {
        if (_terrain.SelectedItem is not string terrain)
        { _status.Text = "Chọn bề mặt địa hình đầu kỳ."; return; }
        // Values the current mode does not read keep the caller's previous values and pass into
        // the result unchanged.
        var z0 = _o.StartZ;
        var z1 = _o.EndZ;
        var grade = _o.Grade;
        if (Mode != TrenchCosMode.Existing && !DialogKit.Num(_z0, out z0))
        { _status.Text = "Cos đầu phải là số."; return; }
        if (Mode == TrenchCosMode.EndPoints && !DialogKit.Num(_z1, out z1))
        { _status.Text = "Cos cuối phải là số."; return; }
        if (Mode == TrenchCosMode.Grade && !DialogKit.Num(_grade, out grade))
        { _status.Text = "Độ dốc phải là số (‰)."; return; }
        // A start and an end both within 1e-9 of zero count as no bottom elevation entered. In
        // Grade mode the end here is the stored EndZ, not a typed one.
        if (Mode != TrenchCosMode.Existing && Math.Abs(z0) < 1e-9 && Math.Abs(z1) < 1e-9)
        { _status.Text = "Nhập cos đáy hào."; return; }
        // All three must parse even when labels are off, so the text height must always be
        // numeric.
        if (!DialogKit.Num(_width, out var width) || !DialogKit.Num(_alpha, out var alpha) ||
            !DialogKit.Num(_textH, out var textH))
        { _status.Text = "B, α, cao chữ phải là số."; return; }
        // For example, " 2026q4 " becomes "2026Q4" before LayerStandard.IsPeriod checks it.
        var period = _period.Text.Trim().ToUpperInvariant();
        if (!LayerStandard.IsPeriod(period))
        { _status.Text = "Kỳ không hợp lệ (vd 2027, 2026Q4, 2027T03)."; return; }
        // A separate object is built and validated so that a Validate error leaves _o untouched.
        // MergeBench takes the checkbox when a bench exists and otherwise the remembered
        // preference.
        var o = new TrenchOptions
        {
            Terrain = terrain, Period = period, CosMode = Mode,
            StartZ = z0, EndZ = z1, Grade = grade,
            Width = width, FaceAngle = alpha,
            MergeBench = _merge.IsEnabled ? _merge.IsChecked == true : _mergePref,
            Taluy = _taluy.IsChecked == true, Labels = _labels.IsChecked == true, TextHeight = textH,
        };
        var error = o.Validate();
        if (error is not null) { _status.Text = error; return; }
        // The values are copied field by field into the caller's instance, which Show returns, so
        // the caller's existing reference sees them.
        _o.Terrain = o.Terrain; _o.Period = o.Period; _o.CosMode = o.CosMode;
        _o.StartZ = o.StartZ; _o.EndZ = o.EndZ; _o.Grade = o.Grade;
        _o.Width = o.Width; _o.FaceAngle = o.FaceAngle;
        _o.MergeBench = o.MergeBench;
        _o.Taluy = o.Taluy; _o.Labels = o.Labels; _o.TextHeight = o.TextHeight;
        // _ok is set before DialogResult because setting DialogResult closes the window, and Show
        // requires both.
        _ok = true;
        DialogResult = true;
    }
}
