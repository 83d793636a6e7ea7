/*
 * Holds the settings window for labelling polyline segments. The constructor copies a
 * SegmentLabelSettings into two radio pairs, an editable scale combo, text boxes and checkboxes,
 * and Ok turns them back into a new settings object. All rules live in Ok itself, with no separate
 * Validate call. The first failing check writes its message to the status block and keeps Result
 * unchanged. Show returns Result only when AutoCAD's modal host reports true, otherwise null, and
 * Build returns the window unshown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.Utilities.Logic;
using static DraneVik.Plugin.Features.Utilities.UI.TKit;
using static DraneVik.Plugin.Features.Utilities.UI.UKit;

namespace DraneVik.Plugin.Features.Utilities.UI;

/// <summary>Ghi kích thước độ dài/phương vị từng đoạn polyline với tỷ lệ bản vẽ.</summary>
public sealed class SegmentLabelDialog : Window
{
    public SegmentLabelSettings Result { get; private set; }

    /// <summary>
    /// The mode buttons share key "k" and the side buttons share "s". The constructor checks one of
    /// each, so mode and side are kept as separate choices.
    /// </summary>
    private readonly RadioButton _text = Radio("Chữ song song đoạn (đọc xuôi)", "k");
    private readonly RadioButton _dim = Radio("Kích thước AutoCAD (DIMALIGNED)", "k");
    private readonly RadioButton _above = Radio("Phía trên đoạn", "s");
    private readonly RadioButton _below = Radio("Phía dưới đoạn", "s");
    /// <summary>
    /// The list offers ScaleBarSettings.CommonScales, but any typed text is accepted if Ok can
    /// parse it as a positive number.
    /// </summary>
    private readonly ComboBox _scale = Editable(ScaleBarSettings.CommonScales.Select(x => x.ToString(Inv)), "1000", 110);
    private readonly TextBox _textMm = Box("2", 60);
    private readonly TextBox _gapMm = Box("1", 60);
    private readonly TextBox _min = Box("0", 70);
    private readonly TextBox _prefix = Box("", 80);
    private readonly TextBox _suffix = Box("", 80);
    private readonly TextBox _layer = Box("GC-KICH_THUOC", 200);
    /// <summary>
    /// The item index equals the number of decimals, so Ok stores SelectedIndex directly as
    /// Decimals.
    /// </summary>
    private readonly ComboBox _dec = Combo(new[] { "0", "1", "2", "3" }, 2, 60);
    private readonly CheckBox _len = Check("Chiều dài", true);
    private readonly CheckBox _az = Check("Phương vị (độ ° phút ' giây \", từ Bắc theo chiều kim đồng hồ)");
    private readonly CheckBox _slope = Check("Độ dốc % (3DPOLY)");
    private readonly CheckBox _slopeLen = Check("Dài theo mặt nghiêng (3DPOLY)");
    private readonly CheckBox _comma = Check("Dấu thập phân phẩy (12,50)", true);
    private readonly CheckBox _replace = Check("Ghi lại (xóa nhãn ZALDELIA cũ của đường đó)", true);

    private SegmentLabelDialog(SegmentLabelSettings s)
    {
        DialogKit.ApplyTheme(this, "Ghi kích thước theo polyline", 580);
        Result = s;
        (s.Mode == SegmentLabelMode.Dimension ? _dim : _text).IsChecked = true;
        (s.Side == SegmentLabelSide.Below ? _below : _above).IsChecked = true;
        // Scale, text height and gap stay in the dialog's own units (the 1:N denominator and paper
        // millimetres). No conversion to drawing units happens in this file.
        _scale.Text = F(s.Scale);
        _textMm.Text = F(s.TextMm);
        _gapMm.Text = F(s.GapMm);
        _min.Text = F(s.MinLength);
        _prefix.Text = s.Prefix;
        _suffix.Text = s.Suffix;
        _layer.Text = s.Layer;
        // Clamps stored decimals into the combo's 0 to 3 range: a value of 5 becomes index 3, and
        // -1 becomes index 0.
        _dec.SelectedIndex = Math.Max(0, Math.Min(3, s.Decimals));
        _len.IsChecked = s.Length;
        _az.IsChecked = s.Azimuth;
        _slope.IsChecked = s.Slope;
        _slopeLen.IsChecked = s.SlopeLength;
        _comma.IsChecked = s.CommaDecimal;
        _replace.IsChecked = s.Replace;

        var panel = new StackPanel();
        panel.Children.Add(DialogKit.Section("KIỂU GHI"));
        panel.Children.Add(Wrap(_text, _dim));
        panel.Children.Add(Wrap(_above, _below));
        panel.Children.Add(DialogKit.Section("NỘI DUNG"));
        panel.Children.Add(Wrap(_len, _slope));
        panel.Children.Add(_az);
        panel.Children.Add(_slopeLen);
        panel.Children.Add(DialogKit.Form(200,
            ("Số lẻ", _dec),
            ("Tiền tố / hậu tố", Wrap(_prefix, Gap(8), _suffix)),
            ("Bỏ đoạn ngắn hơn (m)", _min)));
        panel.Children.Add(_comma);
        panel.Children.Add(DialogKit.Section("CỠ CHỮ (mm trên giấy)"));
        panel.Children.Add(DialogKit.Form(200,
            ("Tỷ lệ 1 :", _scale), ("Cao chữ (mm)", _textMm), ("Cách đoạn (mm)", _gapMm), ("Layer", _layer)));
        panel.Children.Add(_replace);
        panel.Children.Add(DialogKit.Hint(
            "Đơn vị bản vẽ là mét: cao chữ trong bản vẽ = mm × tỷ lệ / 1000 (2 mm ở 1:1000 = 2 m)."
            + " Đoạn cung ghi chiều dài cung bằng chữ (kể cả khi chọn kích thước)."));
        Frame(this, panel, "Chọn đường", Ok);
    }

    private bool Ok(TextBlock status)
    {
        // The scale is a combo's free text, so it goes through Numbers.TryParse rather than Num.
        // Zero or negative denominators are refused.
        if (!Numbers.TryParse(_scale.Text, out double sc) || sc <= 0) { status.Text = "Tỷ lệ phải là số dương."; return false; }
        // Text height must be strictly positive, while the gap and the minimum length may be 0.
        if (!Num(_textMm, out double tm) || tm <= 0) { status.Text = "Cao chữ phải dương."; return false; }
        if (!Num(_gapMm, out double gp) || gp < 0) { status.Text = "Khoảng cách tới đoạn phải ≥ 0."; return false; }
        if (!Num(_min, out double mn) || mn < 0) { status.Text = "Chiều dài nhỏ nhất phải ≥ 0."; return false; }
        // The layer is trimmed before BadLayer and stored trimmed. The prefix and suffix are
        // stored exactly as typed, spaces included.
        if (TKit.BadLayer(_layer.Text.Trim())) { status.Text = "Tên layer không hợp lệ."; return false; }
        // SlopeLength does not count toward this check, so ticking only the sloped-length box is
        // rejected with this message.
        if (_len.IsChecked != true && _az.IsChecked != true && _slope.IsChecked != true)
        { status.Text = "Chọn ít nhất một nội dung ghi."; return false; }
        // A new object is built instead of editing the incoming one, so the caller's settings stay
        // untouched when the dialog is cancelled.
        Result = new SegmentLabelSettings
        {
            Mode = _dim.IsChecked == true ? SegmentLabelMode.Dimension : SegmentLabelMode.Text,
            Side = _below.IsChecked == true ? SegmentLabelSide.Below : SegmentLabelSide.Above,
            Scale = sc, TextMm = tm, GapMm = gp, MinLength = mn,
            Decimals = _dec.SelectedIndex,
            Prefix = _prefix.Text, Suffix = _suffix.Text,
            Length = _len.IsChecked == true, Azimuth = _az.IsChecked == true,
            Slope = _slope.IsChecked == true, SlopeLength = _slopeLen.IsChecked == true,
            CommaDecimal = _comma.IsChecked == true, Replace = _replace.IsChecked == true,
            Layer = _layer.Text.Trim(),
        };
        return true;
    }

    /// <summary>Hộp thoại ghi kích thước polyline; null nếu hủy.</summary>
    public static SegmentLabelSettings Show(SegmentLabelSettings s)
    {
        var dlg = new SegmentLabelDialog(s);
        // Only a true modal result returns Result; cancelling or closing the window gives null.
        return Application.ShowModalWindow(dlg) == true ? dlg.Result : null;
    }

    internal static Window Build(SegmentLabelSettings s) => new SegmentLabelDialog(s);
}
