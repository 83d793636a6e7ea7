/*
 * Builds a modal WPF form for choosing a volume chart: by elevation bench, by cross-section line
 * set, or by reporting period. The form's lists come from a ChartSources snapshot, and its
 * starting values come from a ChartSettings object. The constructor lays out the controls, and
 * Load fills in the selections. Sync shows the panel for the chosen kind and sets the status hint
 * whenever the kind radio or the period source changes. Ok parses and checks the fields, then
 * fills a copy of the initial settings and sets DialogResult. Show returns that copy only when the
 * dialog ends with true, and null otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Lệnh ZALDELIA_LT_BIEUDO — hộp thoại biểu đồ khối lượng theo mức / mặt cắt / kỳ.</summary>
public sealed class ChartDialog : Window
{
    /// <summary>
    /// Numbers are formatted and colour codes parsed with the invariant culture, so the decimal
    /// mark stays a dot whatever the system locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The three radio buttons share GroupName "kind", so checking one unchecks the others; Kind
    /// reads them in a fixed order.
    /// </summary>
    readonly RadioButton _levels = new() { Content = "Khối lượng theo mức", GroupName = "kind", Margin = new(0, 2, 0, 2) };
    readonly RadioButton _sections = new() { Content = "Diện tích / khối lượng theo mặt cắt", GroupName = "kind", Margin = new(0, 2, 0, 2) };
    readonly RadioButton _periods = new() { Content = "Khối lượng theo kỳ", GroupName = "kind", Margin = new(0, 2, 0, 2) };
    /// <summary>
    /// _source and _item are bound to label lists, so their SelectedIndex maps by position back to
    /// src.PeriodSources and src.ForecastItems; the other three bind their strings directly.
    /// </summary>
    readonly ComboBox _before = new(), _after = new(), _set = new(), _source = new(), _item = new();
    readonly StackPanel _pLevels = new(), _pSections = new(), _pPeriods = new();
    readonly TextBox _width = new() { Width = 80 }, _height = new() { Width = 80 }, _text = new() { Width = 80 }, _title = new(), _colors = new();
    readonly CheckBox _labels = new() { Content = "Ghi số ở đầu cột / thanh", Margin = new(0, 4, 0, 0) };
    readonly CheckBox _grid = new() { Content = "Đường lưới mờ theo vạch chia", Margin = new(0, 4, 0, 0) };
    readonly CheckBox _cum = new()
    {
        Content = "Đường lũy kế trên trục phải (mặt cắt: V đào — V đắp nếu đắp là chính; theo kỳ: lũy kế năm)",
        Margin = new(0, 4, 0, 0),
    };
    /// <summary>
    /// Assigned from the footer that SurveyDialogKit.Foot builds, before Load runs, because Sync writes to
    /// it.
    /// </summary>
    readonly TextBlock _status;
    readonly ChartSources _src;
    /// <summary>
    /// Kept so Ok can start from a copy that still carries the fields this dialog does not edit.
    /// </summary>
    readonly ChartSettings _initial;
    /// <summary>
    /// Stays null until Ok passes every check.
    /// </summary>
    ChartSettings _result;

    ChartDialog(ChartSettings s, ChartSources src)
    {
        DialogKit.ApplyTheme(this, "Biểu đồ khối lượng", width: 620);
        _src = src;
        _initial = s;
        _before.ItemsSource = src.Surfaces;
        _after.ItemsSource = src.Surfaces;
        _set.ItemsSource = src.Sets;
        _source.ItemsSource = src.PeriodSources.Select(p => p.Label).ToList();
        _item.ItemsSource = src.ForecastItems.Select(i => i.Label).ToList();

        var body = new StackPanel { Margin = new Thickness(14) };
        body.Children.Add(DialogKit.Hint(
            "Vẽ biểu đồ vào bản vẽ (layer KL-BIEU_DO) tại điểm bấm — góc dưới trái khung. Vẽ lại cùng " +
            "biểu đồ (cùng cặp bề mặt / hệ tuyến / nguồn kỳ) thì thay bản cũ. Kích thước theo đơn vị bản vẽ " +
            "(m): mặc định hợp bản đồ 1:1000."));

        body.Children.Add(DialogKit.Section("Loại biểu đồ"));
        body.Children.Add(_levels);
        body.Children.Add(_sections);
        body.Children.Add(_periods);

        body.Children.Add(DialogKit.Section("Số liệu"));
        _pLevels.Children.Add(DialogKit.Form(190, ("Bề mặt TRƯỚC (hiện trạng)", _before),
            ("Bề mặt SAU (kế hoạch / đo mới)", _after)));
        _pLevels.Children.Add(DialogKit.Hint(
            "Tính lại như lệnh Khối lượng với thông số lần tính gần nhất của bản vẽ (chia mức, ranh giới, vật " +
            "liệu); chỉ đổi cặp bề mặt. Thanh đỏ = đào, xanh = đắp từng dải mức; tổng ghi ở chú giải."));
        _pSections.Children.Add(DialogKit.Form(190, ("Hệ tuyến", _set)));
        _pSections.Children.Add(DialogKit.Hint(
            "Cột = diện tích đào / đắp từng mặt cắt đặt đúng lý trình; đường = khối đào cộng dồn (cùng phép " +
            "tính bảng khối lượng theo mặt cắt, kể cả khối ven rìa nếu hệ bật). Bề mặt trước / sau theo hệ tuyến."));
        _pPeriods.Children.Add(DialogKit.Form(190, ("Nguồn số liệu", _source), ("Hạng mục (dự kiến)", _item)));
        _pPeriods.Children.Add(DialogKit.Hint(src.PeriodSources.Count == 0
            ? "Bản vẽ chưa có số liệu theo kỳ — lưu kỳ bằng \"Phép tính theo kỳ\" (ZALDELIA_LT_KYTINH), \"Dự kiến " +
              "khối lượng\" (ZALDELIA_LT_DUKIEN) hoặc \"Nghiệm thu TT 34\" (ZALDELIA_LT_NGHIEMTHU) rồi vẽ lại biểu đồ."
            : "Dự kiến: cột dự kiến / thực hiện của hạng mục; Phép tính theo kỳ: đào / đắp; Nghiệm thu: đất " +
              "đá bóc / than của kỳ. Lũy kế cộng lại từ đầu mỗi năm."));
        body.Children.Add(_pLevels);
        body.Children.Add(_pSections);
        body.Children.Add(_pPeriods);

        body.Children.Add(DialogKit.Section("Trình bày"));
        body.Children.Add(DialogKit.Form(190,
            ("Rộng × cao khung (m)", Row(_width, new TextBlock { Text = " × ", VerticalAlignment = VerticalAlignment.Center }, _height)),
            ("Cao chữ (m)", _text),
            ("Tiêu đề (trống = tự đặt)", _title),
            ("Màu ACI: " + string.Join(" ; ", ChartSettings.ColorNames), _colors)));
        body.Children.Add(_labels);
        body.Children.Add(_grid);
        body.Children.Add(_cum);

        // The footer must exist before Load(s) at the end of the constructor, since Sync sets
        // _status.Text.
        var (footer, right, status) = SurveyDialogKit.Foot(this, "lt.bieudo");
        _status = status;
        right.Children.Add(SurveyDialogKit.Primary("Vẽ", Ok));
        var reset = new Button { Content = "Mặc định", Padding = new Thickness(12, 6, 12, 6), Margin = new(0, 0, 8, 0) };
        // Reset replaces only the layout fields with defaults; the chart kind and the surface, set
        // and source choices stay as they are.
        reset.Click += (_, _) => LoadLayout(new ChartSettings());
        right.Children.Add(reset);
        right.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
        body.Children.Add(footer);
        Content = body;

        // Both events call Sync, so a switch of kind recomputes the panels from the current state,
        // whichever event arrives first.
        foreach (var rb in new[] { _levels, _sections, _periods })
        {
            rb.Checked += (_, _) => Sync();
            rb.Unchecked += (_, _) => Sync();
        }
        _source.SelectionChanged += (_, _) => Sync();
        // Load runs last, once every control and _status exist.
        Load(s);
    }

    /// <summary>Thử nghiệm: dựng form, không mở Window.</summary>
    internal static Window Build(ChartSettings s, ChartSources src)
    {
        return new ChartDialog(s, src);
    }

    /// <summary>Hộp thoại biểu đồ: trả settings hoặc null.</summary>
    public static ChartSettings Show(ChartSettings s, ChartSources src)
    {
        var dlg = new ChartDialog(s, src);
        // The == true test makes both false and null (closed without a result) return null.
        return WindowPlace.ShowModalCentered(dlg) == true ? dlg._result : null;
    }

    static StackPanel Row(params UIElement[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var item in items) p.Children.Add(item);
        return p;
    }

    /// <summary>
    /// Levels is the fallback when neither of the other two buttons is checked.
    /// </summary>
    ChartKind Kind => _sections.IsChecked == true ? ChartKind.Sections
        : _periods.IsChecked == true ? ChartKind.Periods : ChartKind.Levels;

    /// <summary>
    /// This is null when nothing is selected (index -1) or the source list is empty.
    /// </summary>
    ChartPeriodSource? Source => _source.SelectedIndex >= 0 && _source.SelectedIndex < _src.PeriodSources.Count
        ? _src.PeriodSources[_source.SelectedIndex].Source : null;

    void Sync()
    {
        _pLevels.Visibility = Kind == ChartKind.Levels ? Visibility.Visible : Visibility.Collapsed;
        _pSections.Visibility = Kind == ChartKind.Sections ? Visibility.Visible : Visibility.Collapsed;
        _pPeriods.Visibility = Kind == ChartKind.Periods ? Visibility.Visible : Visibility.Collapsed;
        // The item list matters only for forecast data, so it is enabled just for that source and
        // only when items exist.
        _item.IsEnabled = Source == ChartPeriodSource.Forecast && _src.ForecastItems.Count > 0;
        // The cumulative line does not apply to bench charts, but its checked state is still saved
        // by Ok.
        _cum.IsEnabled = Kind != ChartKind.Levels;
        // Only the message for the current kind is shown; an empty string clears any earlier
        // error.
        _status.Text = Kind == ChartKind.Periods && _src.PeriodSources.Count == 0
            ? "Bản vẽ chưa có số liệu theo kỳ — lưu kỳ bằng \"Phép tính theo kỳ\" (ZALDELIA_LT_KYTINH), " +
              "\"Dự kiến khối lượng\" (ZALDELIA_LT_DUKIEN) hoặc \"Nghiệm thu TT 34\" (ZALDELIA_LT_NGHIEMTHU) rồi " +
              "vẽ lại biểu đồ."
            : Kind == ChartKind.Sections && _src.Sets.Count == 0
                ? "Bản vẽ chưa có hệ tuyến mặt cắt — tạo hệ tuyến (ZALDELIA_LT_TUYEN) trước."
                : Kind == ChartKind.Levels && _src.Surfaces.Count < 2
                    ? "Cần ít nhất 2 bề mặt (ZALDELIA_LT_TAO) và một lần tính khối lượng (ZALDELIA_LT_KHOILUONG)." : "";
    }

    /// <summary>
    /// With an empty list, nothing is selected. Otherwise an exact match wins, or else the fallback
    /// is clamped to the last index. For example, with one surface and fallback 1, Min(1, 0) gives
    /// 0, so Ok's Count &lt; 2 test then stops the draw.
    /// </summary>
    static void Pick(ComboBox c, IReadOnlyList<string> items, string want, int fallback)
    {
        if (items.Count == 0) return;
        var i = items.ToList().IndexOf(want);
        c.SelectedIndex = i >= 0 ? i : Math.Min(fallback, items.Count - 1);
    }

    void Load(ChartSettings s)
    {
        _levels.IsChecked = s.Kind == ChartKind.Levels;
        _sections.IsChecked = s.Kind == ChartKind.Sections;
        _periods.IsChecked = s.Kind == ChartKind.Periods;
        // Passes the saved pair and the drawing's last computed pair to SurfacePairGuess.First as
        // candidates.
        var (before, after) = SurfacePairGuess.First(_src.Surfaces,
            (s.Before, s.After),
            (_src.LastBefore, _src.LastAfter));
        Pick(_before, _src.Surfaces, before, 0);
        Pick(_after, _src.Surfaces, after, 1);
        Pick(_set, _src.Sets, s.SectionSet, 0);
        var src = _src.PeriodSources.ToList().FindIndex(p => p.Source == s.PeriodSource);
        // FindIndex gives -1 when the saved source is absent, and Math.Max turns that into 0, the
        // first source.
        if (_src.PeriodSources.Count > 0) _source.SelectedIndex = Math.Max(0, src);
        var it = _src.ForecastItems.ToList().FindIndex(i => i.Key == s.PeriodItem);
        if (_src.ForecastItems.Count > 0) _item.SelectedIndex = Math.Max(0, it);
        // Layout fields are loaded after the selections, and Sync runs last. The radio events
        // fired while the combos were still empty, so this call brings the panels and status up to
        // date.
        LoadLayout(s);
        Sync();
    }

    void LoadLayout(ChartSettings s)
    {
        // The format "0.###" keeps up to three decimals and drops trailing zeros, so 120.50 shows
        // as "120.5".
        _width.Text = s.Width.ToString("0.###", Inv);
        _height.Text = s.Height.ToString("0.###", Inv);
        _text.Text = s.TextHeight.ToString("0.###", Inv);
        _title.Text = s.Title;
        // One number is written per default colour slot, so the count always matches what Ok
        // requires.
        _colors.Text = string.Join("; ", Enumerable.Range(0, ChartSettings.DefaultColors.Length).Select(i => s.Color(i).ToString(Inv)));
        _labels.IsChecked = s.ValueLabels;
        _grid.IsChecked = s.Grid;
        _cum.IsChecked = s.Cumulative;
    }

    void Ok()
    {
        // The JSON round-trip makes a separate copy, so a cancelled dialog leaves the caller's
        // object untouched. Properties not set below keep their earlier values, and a null
        // deserialization falls back to fresh defaults.
        var s = JsonSerializer.Deserialize<ChartSettings>(JsonSerializer.Serialize(_initial)) ?? new ChartSettings();
        // Because || stops at the first failing field, any of the three bad entries gives one
        // shared message.
        if (!DialogKit.Num(_width, out var w) || !DialogKit.Num(_height, out var h) || !DialogKit.Num(_text, out var th))
        {
            _status.Text = "Rộng, cao, cao chữ phải là số (dấu chấm thập phân).";
            return;
        }
        // Splitting on ';', ',' and space accepts "1; 3, 5" as [1, 3, 5]. A token that does not
        // parse becomes -1, so it fails the range check below.
        var colors = _colors.Text.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => int.TryParse(t.Trim(), NumberStyles.Integer, Inv, out var v) ? v : -1).ToList();
        // Both the count and the 1–255 range must hold, so a missing or extra entry is rejected
        // just like an out-of-range code.
        if (colors.Count != ChartSettings.DefaultColors.Length || colors.Any(c => c < 1 || c > 255))
        {
            _status.Text = $"Màu: {ChartSettings.DefaultColors.Length} số ACI 1 – 255 cách nhau bằng dấu ; ({string.Join(" ; ", ChartSettings.ColorNames)}).";
            return;
        }
        s.Kind = Kind;
        s.Width = w; s.Height = h; s.TextHeight = th;
        s.Title = _title.Text.Trim();
        s.Colors = colors;
        s.ValueLabels = _labels.IsChecked == true;
        s.Grid = _grid.IsChecked == true;
        s.Cumulative = _cum.IsChecked == true;
        // Validate runs before the kind-specific fields below are written, so it sees the new
        // layout values together with the data fields copied from _initial.
        var err = s.Validate();
        if (err is not null) { _status.Text = err; return; }
        switch (s.Kind)
        {
            case ChartKind.Levels:
                // A missing choice calls Sync, which shows the status message for the current
                // kind.
                if (_src.Surfaces.Count < 2 || _before.SelectedItem is not string before || _after.SelectedItem is not string after)
                { Sync(); return; }
                if (after == before) { _status.Text = "Bề mặt trước và sau phải khác nhau."; return; }
                s.Before = before; s.After = after;
                break;
            case ChartKind.Sections:
                if (_set.SelectedItem is not string set) { Sync(); return; }
                s.SectionSet = set;
                break;
            default:
                // The default branch handles Periods.
                if (Source is not { } src) { Sync(); return; }
                s.PeriodSource = src;
                // PeriodItem changes only for a forecast source with a valid item index; otherwise
                // the copied value stays.
                if (src == ChartPeriodSource.Forecast && _item.SelectedIndex >= 0 && _item.SelectedIndex < _src.ForecastItems.Count)
                    s.PeriodItem = _src.ForecastItems[_item.SelectedIndex].Key;
                break;
        }
        _result = s;
        // Setting DialogResult closes the modal window, and Show then reads _result.
        DialogResult = true;
    }
}
