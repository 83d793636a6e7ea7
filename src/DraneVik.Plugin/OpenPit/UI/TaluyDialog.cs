/*
 * Builds a modal WPF settings window for comb-style slope marks. It fills its controls from a
 * TaluyOptions and, on OK, turns them back into a new, validated TaluyOptions. Show builds the
 * dialog, the constructor lays out the controls and calls Load, and Ok parses and checks the input
 * before storing _result and closing. The reset button and the fixed-length checkbox both reuse
 * Load and Sync, so the trim checkbox is enabled only when fixed length is on.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>
/// Thiết lập ký hiệu taluy răng lược — sườn dùng chung SurveyDialogKit/DialogKit (theme + chân
/// trang thiết kế).
/// </summary>
public sealed class TaluyDialog : Window
{
    /// <summary>Dựng cửa sổ mẫu cho test.</summary>
    internal static Window Build(TaluyOptions o) => new TaluyDialog(o);

    /// <summary>
    /// Load formats numbers with the invariant culture and Ok parses the integer counts with it, so
    /// the text is read the same way whatever the user's locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly TextBlock _status;
    /// <summary>
    /// Only Ok sets this, after validation passes. It stays null on cancel, which is why Show
    /// returns null then.
    /// </summary>
    private TaluyOptions? _result;

    private readonly TextBox _step = new() { Width = 70 };
    private readonly TextBox _long = new() { Width = 70 };
    private readonly TextBox _short = new() { Width = 70 };
    private readonly TextBox _ratio = new() { Width = 70 };
    private readonly TextBox _fixedLen = new() { Width = 70 };
    /// <summary>
    /// The item order matters: Load and Ok cast SelectedIndex to and from TaluyDirection, so index
    /// 0 and index 1 must match that enum's values.
    /// </summary>
    private readonly ComboBox _dir = new()
    {
        ItemsSource = new[] { "Tới điểm gần nhất trên đường chân (như cũ)",
            "Vuông góc với đường mép" }
    };
    private readonly CheckBox _useFixed = new()
    {
        Content = "Vạch dài có chiều dài cố định (không kéo tới đường chân)",
        Margin = new Thickness(0, 4, 0, 0)
    };

    private readonly CheckBox _trim = new()
    {
        Content = "Cắt vạch tại đường chân (vạch dài cố định không thò qua chân ở chỗ tầng hẹp)",
        Margin = new Thickness(0, 4, 0, 0)
    };

    private readonly CheckBox _reverse = new()
    {
        Content = "Đảo chiều: vạch mọc từ đường chân về phía mép"
                  + " (không chọn chân: vạch sang bên kia đường mép)",
        Margin = new Thickness(0, 4, 0, 0)
    };

    private readonly TextBox _batchMax = new() { Width = 70 };
    private readonly CheckBox _batchFixed = new()
    {
        Content = "Đường mép không tìm được chân: vẫn kẻ vạch dài cố định (bỏ tick = bỏ qua,"
                  + " chỉ báo)",
        Margin = new Thickness(0, 4, 0, 0)
    };

    private TaluyDialog(TaluyOptions o)
    {
        DialogKit.ApplyTheme(this, "Thiết lập taluy", 560);
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(DialogKit.Hint("Ký hiệu taluy răng lược: vạch dài xen vạch ngắn"
            + " dọc đường mép tầng. Để mặc định thì kết quả như bản trước (1 dài xen 1 ngắn,"
            + " ngắn = 0,5 dài, vạch tới điểm gần nhất trên chân tầng)."));
        panel.Children.Add(DialogKit.Section("Nhịp vạch"));
        panel.Children.Add(DialogKit.Form(230,
            ("Khoảng cách vạch (m)", _step),
            ("Số vạch dài liên tiếp", _long),
            ("Số vạch ngắn xen giữa (0 = không có)", _short),
            ("Tỷ lệ vạch ngắn / dài", _ratio)));
        panel.Children.Add(DialogKit.Section("Hướng và chiều dài vạch"));
        panel.Children.Add(DialogKit.Form(230, ("Hướng vạch", _dir)));
        panel.Children.Add(_useFixed);
        panel.Children.Add(DialogKit.Form(230, ("Chiều dài vạch dài cố định (m)", _fixedLen)));
        panel.Children.Add(DialogKit.Hint("Chiều dài cố định cũng dùng khi không chọn"
            + " đường chân (Enter ở bước chọn chân): vạch vuông góc đường mép, sang bên"
            + " phải chiều vẽ."));
        panel.Children.Add(_trim);
        panel.Children.Add(_reverse);
        panel.Children.Add(DialogKit.Section("Hàng loạt (gõ H ở bước chọn đường mép)"));
        panel.Children.Add(DialogKit.Form(230,
            ("Khoảng cách mép – chân tối đa (m)", _batchMax)));
        panel.Children.Add(DialogKit.Hint("0 = tự động: 3 × bề rộng sườn điển hình"
            + " (trung vị khoảng cách mép – chân gần nhất). Cặp xa hơn không ghép."));
        panel.Children.Add(_batchFixed);

        // SurveyDialogKit.Foot returns the footer, its right-hand button panel and a status text block. The
        // status block is kept so that Ok can show parse and validation errors in it.
        var (foot, right, status) = SurveyDialogKit.Foot(this, "lt.thietke");
        _status = status;
        right.Children.Add(SurveyDialogKit.Primary("OK", Ok));
        var reset = new Button
        {
            Content = "Mặc định", Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 0)
        };
        // Reset loads a fresh TaluyOptions, so the defaults come from that type's own initial
        // values. Because Load ends with Sync, the trim checkbox's enabled state follows the
        // reloaded value.
        reset.Click += (_, _) => Load(new TaluyOptions());
        right.Children.Add(reset);
        right.Children.Add(new Button
        {
            Content = "Hủy", IsCancel = true, Padding = new Thickness(16, 6, 16, 6)
        });
        panel.Children.Add(foot);
        Content = panel;

        // Both events are hooked because Checked does not fire on uncheck. Load also calls Sync
        // directly, which covers the initial state.
        _useFixed.Checked += (_, _) => Sync();
        _useFixed.Unchecked += (_, _) => Sync();
        Load(o);
    }

    /// <summary>Cắt vạch tại đường chân chỉ bật khi vạch dài có chiều dài cố định.</summary>
    private void Sync() => _trim.IsEnabled = _useFixed.IsChecked == true;

    /// <summary>
    /// Copies every option into its control and overwrites whatever the user typed. The constructor
    /// uses it for the incoming options and the reset button uses it for defaults.
    /// </summary>
    private void Load(TaluyOptions o)
    {
        // The "0.###" format keeps at most three decimals, so 2.5 shows as "2.5" and 1.23456 shows
        // as "1.235". Pressing OK then saves the rounded value.
        _step.Text = o.Step.ToString("0.###", Inv);
        _long.Text = o.LongCount.ToString(Inv);
        _short.Text = o.ShortCount.ToString(Inv);
        _ratio.Text = o.ShortRatio.ToString("0.###", Inv);
        _dir.SelectedIndex = (int)o.Direction;
        _useFixed.IsChecked = o.UseFixedLength;
        _fixedLen.Text = o.FixedLength.ToString("0.###", Inv);
        _trim.IsChecked = o.TrimAtToe;
        _reverse.IsChecked = o.Reverse;
        _batchMax.Text = o.BatchMaxDistance.ToString("0.###", Inv);
        _batchFixed.IsChecked = o.BatchUnpairedFixed;
        Sync();
    }

    /// <summary>
    /// Runs from the OK button. Any failure leaves the dialog open with a message in the status
    /// line.
    /// </summary>
    private void Ok()
    {
        // The checks stop at the first field that fails, and one shared message covers all six
        // fields. The two counts are trimmed and parsed with NumberStyles.Integer, so "3.0" or
        // "1,000" are rejected.
        if (!DialogKit.Num(_step, out var step)
            || !DialogKit.Num(_ratio, out var ratio)
            || !DialogKit.Num(_fixedLen, out var fixedLen)
            || !DialogKit.Num(_batchMax, out var batchMax)
            || !int.TryParse(_long.Text.Trim(), System.Globalization.NumberStyles.Integer,
                Inv, out var count)
            || !int.TryParse(_short.Text.Trim(), System.Globalization.NumberStyles.Integer,
                Inv, out var shortCount))
        {
            _status.Text = "Khoảng cách, tỷ lệ, chiều dài là số;"
                           + " số vạch là số nguyên.";
            return;
        }

        var o = new TaluyOptions
        {
            Step = step,
            LongCount = count,
            ShortCount = shortCount,
            ShortRatio = ratio,
            Direction = (TaluyDirection)Math.Max(0, _dir.SelectedIndex),
            UseFixedLength = _useFixed.IsChecked == true,
            FixedLength = fixedLen,
            TrimAtToe = _trim.IsChecked == true,
            Reverse = _reverse.IsChecked == true,
            BatchMaxDistance = batchMax,
            BatchUnpairedFixed = _batchFixed.IsChecked == true
        };
        // Range rules live in TaluyOptions.Validate. A non-null result is an error message to
        // show, and null means the options are accepted.
        var error = o.Validate();
        if (error != null)
        {
            _status.Text = error;
            return;
        }

        _result = o;
        // Setting DialogResult on a modal window closes it and makes ShowModalWindow return true.
        DialogResult = true;
    }

    public static TaluyOptions? Show(TaluyOptions o)
    {
        var dialog = new TaluyDialog(o);
        // The Cancel button (IsCancel) or closing the window gives a result other than true, so a
        // null return means the user dismissed the dialog.
        return Application.ShowModalWindow(dialog) == true ? dialog._result : null;
    }
}
