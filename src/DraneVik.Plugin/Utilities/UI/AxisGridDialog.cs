/*
 * Shows a modal form that edits the axis grid settings and returns a new settings object only when
 * the user confirms. The constructor copies the incoming settings into the controls. It also wires
 * edits of the spacing and start-name boxes and the swap/skip check boxes to Preview, which builds
 * the layout through AxisGrid.Build and lists the axis labels and total lengths. Read turns the
 * controls back into settings and checks sizes, scale and layers. Ok then also runs
 * AxisGrid.Build, so spacing and name errors keep the dialog open before Result is replaced.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.Utilities.Logic;

namespace DraneVik.Plugin.Features.Utilities.UI;

/// <summary>Dialog for the axis grid: spacings, names, sizes, layers, live preview.</summary>
public sealed class AxisGridDialog : Window
{
    /// <summary>
    /// Holds the object passed in until Ok succeeds; Show hands it back only when the modal window
    /// returns true.
    /// </summary>
    public AxisGridSettings Result { get; private set; }

    private readonly TextBox _sx = UKit.Box(""), _sy = UKit.Box("");
    private readonly TextBox _first1 = UKit.Box("1", 60), _firstA = UKit.Box("A", 60);
    private readonly TextBox _bubble = UKit.Box("8", 60), _text = UKit.Box("3.5", 60);
    private readonly TextBox _over = UKit.Box("20", 60), _dimOff = UKit.Box("7", 60);
    private readonly TextBox _axisLayer = UKit.Box("KC-TRUC_DINH_VI", 200), _dimLayer = UKit.Box("GC-KICH_THUOC", 200);
    /// <summary>
    /// Editable, so any scale can be typed; Read parses the text, not the selected item.
    /// </summary>
    private readonly ComboBox _scale = TKit.Editable(["50", "100", "200", "500", "1000", "2000"], "100");
    /// <summary>
    /// Index 0 maps to Millimeter = true, and any other index maps to false.
    /// </summary>
    private readonly ComboBox _unit = TKit.Combo(["milimét (bản vẽ xây dựng)", "mét (bản đồ mỏ)"], 0);
    /// <summary>
    /// Item order must match the AxisBubbleEnds values, because the selected index is cast straight
    /// to the enum; index 2 is the default.
    /// </summary>
    private readonly ComboBox _ends = TKit.Combo(["Đầu dưới / trái", "Đầu trên / phải", "Cả hai đầu"], 2, 160);
    private readonly CheckBox _swap = UKit.Check("Trục dọc đánh chữ, trục ngang đánh số");
    private readonly CheckBox _skip = UKit.Check("Bỏ chữ I, O, Z (dễ nhầm 1, 0, 2)", true);
    private readonly CheckBox _dims = UKit.Check("Ghi kích thước (từng nhịp + tổng)", true);
    private readonly TextBlock _preview = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap }.Styled("Zaldelia.Label");

    private AxisGridDialog(AxisGridSettings s)
    {
        DialogKit.ApplyTheme(this, "Lưới trục định vị", width: 580);
        Result = s;
        _sx.Text = s.SpacingX;
        _sy.Text = s.SpacingY;
        _first1.Text = s.FirstNumber;
        _firstA.Text = s.FirstLetter;
        _bubble.Text = UKit.F(s.BubbleMm);
        _text.Text = UKit.F(s.TextMm);
        _over.Text = UKit.F(s.OverhangMm);
        _dimOff.Text = UKit.F(s.DimOffsetMm);
        _axisLayer.Text = s.AxisLayer;
        _dimLayer.Text = s.DimLayer;
        _scale.Text = UKit.F(s.Scale);
        _unit.SelectedIndex = s.Millimeter ? 0 : 1;
        _ends.SelectedIndex = (int)s.Bubbles;
        _swap.IsChecked = s.Swap;
        _skip.IsChecked = s.SkipConfusing;
        _dims.IsChecked = s.Dimensions;

        var body = new StackPanel();
        body.Children.Add(DialogKit.Section("KHOẢNG CÁCH TRỤC (đơn vị bản vẽ)"));
        body.Children.Add(DialogKit.Form(200,
            ("Trục dọc — theo X", _sx),
            ("Trục ngang — theo Y", _sy)));
        body.Children.Add(DialogKit.Hint("Ghi \"6000x3; 4500\" = ba nhịp 6000 rồi một nhịp 4500. Ngăn cách bằng ; hoặc dấu cách."));
        body.Children.Add(DialogKit.Section("TÊN TRỤC"));
        body.Children.Add(DialogKit.Form(200,
            ("Trục số bắt đầu / trục chữ bắt đầu", UKit.Wrap(_first1, TKit.Gap(), _firstA))));
        body.Children.Add(UKit.Wrap(_swap, _skip));
        body.Children.Add(DialogKit.Section("CỠ (mm trên giấy)"));
        body.Children.Add(DialogKit.Form(200,
            ("Đơn vị bản vẽ", _unit),
            ("Tỷ lệ 1 :", _scale),
            ("Bóng trục Ø / cao chữ", UKit.Wrap(_bubble, TKit.Gap(), _text)),
            ("Trục thò ra / khoảng kích thước", UKit.Wrap(_over, TKit.Gap(), _dimOff)),
            ("Bóng trục ở", _ends)));
        body.Children.Add(_dims);
        body.Children.Add(DialogKit.Form(200,
            ("Layer trục", _axisLayer),
            ("Layer kích thước", _dimLayer)));
        body.Children.Add(DialogKit.Hint("Cỡ bóng trục, chữ theo đề xuất ZALDELIA (Ø8, chữ 3,5 mm) — sửa theo quy định bản vẽ của đơn vị. Gốc lưới = giao trục đầu; lưới xoay theo UCS hiện hành."));
        body.Children.Add(_preview);

        // Only these four boxes and the two check boxes below re-run the preview; size, scale,
        // unit, layer and dimension edits do not.
        foreach (var f in new[] { _sx, _sy, _first1, _firstA }) f.TextChanged += (_, _) => Preview();
        _swap.Click += (_, _) => Preview();
        _skip.Click += (_, _) => Preview();
        // Runs once so the preview matches the loaded settings before any edit.
        Preview();
        UKit.Frame(this, body, "Chọn điểm gốc", Ok);
    }

    /// <summary>
    /// A null status means a silent check, which is how Preview calls it; Ok passes the frame's
    /// status line. Overhang may be zero, but scale, bubble, text height and dimension offset must
    /// be positive. Spacing and name text is only trimmed here, not parsed; AxisGrid.Build checks
    /// it.
    /// </summary>
    private AxisGridSettings? Read(TextBlock status)
    {
        if (!Numbers.TryParse(_scale.Text, out var scale) || scale <= 0) { if (status != null) status.Text = "Tỷ lệ phải dương."; return null; }
        if (!UKit.Num(_bubble, out var bb) || bb <= 0 || !UKit.Num(_text, out var txt) || txt <= 0
            || !UKit.Num(_over, out var over) || over < 0 || !UKit.Num(_dimOff, out var off) || off <= 0)
        { if (status != null) status.Text = "Kiểm lại các ô cỡ (số dương)."; return null; }
        if (TKit.BadLayer(_axisLayer.Text.Trim()) || TKit.BadLayer(_dimLayer.Text.Trim()))
        { if (status != null) status.Text = "Tên layer không hợp lệ."; return null; }
        return new AxisGridSettings
        {
            SpacingX = _sx.Text.Trim(), SpacingY = _sy.Text.Trim(),
            FirstNumber = _first1.Text.Trim(), FirstLetter = _firstA.Text.Trim(),
            Swap = _swap.IsChecked == true, SkipConfusing = _skip.IsChecked == true,
            Millimeter = _unit.SelectedIndex == 0, Scale = scale,
            BubbleMm = bb, TextMm = txt, OverhangMm = over, DimOffsetMm = off,
            Bubbles = (AxisBubbleEnds)_ends.SelectedIndex,
            Dimensions = _dims.IsChecked == true,
            AxisLayer = _axisLayer.Text.Trim(), DimLayer = _dimLayer.Text.Trim()
        };
    }

    private void Preview()
    {
        // If any size field is invalid, Read returns null and the preview falls back to a new
        // settings object, so labels still update mid-edit. The lines below then write the current
        // text into that object.
        var s = Read(null) ?? new AxisGridSettings();
        // Untrimmed text is used here, unlike Read, so the preview follows exactly what is typed.
        s.SpacingX = _sx.Text; s.SpacingY = _sy.Text;
        s.FirstNumber = _first1.Text; s.FirstLetter = _firstA.Text;
        s.Swap = _swap.IsChecked == true; s.SkipConfusing = _skip.IsChecked == true;
        // On failure layout is null and err holds the message shown after the warning sign.
        var layout = AxisGrid.Build(s, out var err);
        _preview.Text = layout == null
            ? "⚠ " + err
            : $"Trục dọc: {string.Join(", ", layout.Vertical.Select(a => a.Label))} — dài tổng {UKit.F(layout.Width)}."
              + $"\nTrục ngang: {string.Join(", ", layout.Horizontal.Select(a => a.Label))} — dài tổng {UKit.F(layout.Height)}.";
    }

    /// <summary>
    /// Returning false keeps the dialog open with the message in status. Result is replaced only
    /// after both the field checks and a successful AxisGrid.Build.
    /// </summary>
    private bool Ok(TextBlock status)
    {
        var s = Read(status);
        if (s == null) return false;
        if (AxisGrid.Build(s, out var err) == null) { status.Text = err; return false; }
        Result = s;
        return true;
    }

    public static AxisGridSettings? Show(AxisGridSettings s)
    {
        var dlg = new AxisGridDialog(s);
        // Any result other than true yields null, leaving the caller's settings as they were.
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg) == true ? dlg.Result : null;
    }

    /// <summary>
    /// Creates the window without showing it or reading a result.
    /// </summary>
    internal static Window Build(AxisGridSettings s) => new AxisGridDialog(s);
}
