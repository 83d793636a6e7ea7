/*
 * Edits one forecast period in a modal WPF window hosted by AutoCAD. Each grid row holds the typed
 * text for one work item: planned volume, tolerance band and actual volume. After every edit the
 * rows are parsed back into ForecastItem objects and passed to ForecastMath.Evaluate, and the
 * results are written into the row's read-only display columns. The rows are the only working
 * state, because Current rebuilds the model from them each time. Buttons fill numbers from a saved
 * VolumePeriod, export to Excel, or close with an action that Show returns to the caller together
 * with the collected period.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ResourceDictionary = System.Windows.ResourceDictionary;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;

namespace DraneVik.Plugin.Features.OpenPit.UI;

public sealed class ForecastDialog : Window
{
    /// <summary>
    /// The index in this array is cast to and from ForecastTolerance in ToRow and Read, so the
    /// entries must stay in the enum's order. The strings themselves are what the combo column
    /// stores in Row.Mode.
    /// </summary>
    public static readonly string[] Modes = ["± % của DK", "± theo đơn vị", "Cận dưới … cận trên"];

    /// <summary>
    /// Inputs are kept as strings so that partial or oddly formatted numbers never cause binding
    /// errors, and parsing is left to Read. Band, Diff, Pct, Done, Cum and Verdict are outputs that
    /// Recalc overwrites. Row raises no change notifications, so the grid shows new values only
    /// after Items.Refresh.
    /// </summary>
    public sealed class Row
    {
        public string Name { get; set; } = ""; public string Unit { get; set; } = "m³";
        public string Planned { get; set; } = "";
        public string Mode { get; set; } = Modes[0];
        public string Low { get; set; } = ""; public string High { get; set; } = "";
        public string Actual { get; set; } = "";
        public string YearPlan { get; set; } = "";
        public string PlannedSource { get; set; } = "";
        public string ActualSource { get; set; } = "";
        public string Note { get; set; } = "";
        public string Band { get; set; } = ""; public string Diff { get; set; } = ""; public string Pct { get; set; } = "";
        public string Done { get; set; } = ""; public string Cum { get; set; } = ""; public string Verdict { get; set; } = "";
        /// <summary>
        /// An empty source is shown as the hand-typed label. This property is computed, so its
        /// column is bound one-way.
        /// </summary>
        public string Sources => "DK: " + (PlannedSource.Length > 0 ? PlannedSource : "gõ tay")
            + " · TH: " + (ActualSource.Length > 0 ? ActualSource : "gõ tay");
        /// <summary>
        /// Holds the exact text last filled in from a volume period. Read keeps the source label
        /// only while the cell still equals this text, so any hand edit drops the attribution.
        /// </summary>
        public string PlannedFill { get; set; } = ""; public string ActualFill { get; set; } = "";
    }
    private readonly DataGrid _grid;
    private readonly ObservableCollection<Row> _rows = [];
    public ForecastPeriod Result { get; private set; }
    /// <summary>
    /// Every saved forecast period. It is used by Evaluate for year-to-date totals and by the
    /// duplicate-name check in Collect.
    /// </summary>
    private readonly IReadOnlyList<ForecastPeriod> _all;
    private readonly IReadOnlyList<VolumePeriod> _periods;
    private readonly TextBox _name = new() { Width = 220 };
    private readonly TextBox _basis = new() { Width = 560 };
    private readonly TextBox _note = new() { Width = 560 };
    private readonly DatePicker _date = new() { Width = 130, Language = System.Windows.Markup.XmlLanguage.GetLanguage("vi-VN") };
    private readonly System.Windows.Controls.ComboBox _period = new() { Width = 260 };
    private readonly TextBlock _cite = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    /// <summary>
    /// Re-entrancy guard, because Recalc is triggered by grid and text events and then refreshes
    /// the grid itself.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Stays at its default unless Delete or Insert sets it, so a plain save returns the default
    /// action.
    /// </summary>
    private ForecastAction _action;
    /// <summary>
    /// The name at opening, so that keeping the same name is not reported as a clash with the
    /// period itself.
    /// </summary>
    private readonly string _openedName;

    private ForecastDialog(ForecastPeriod p, IReadOnlyList<ForecastPeriod> all, IReadOnlyList<VolumePeriod> periods)
    {
        Result = p; _openedName = p.Name;
        _all = all; _periods = periods;
        Title = "ZALDELIA CAD - Dự kiến khối lượng và sai lệch";
        Width = 1440; Height = 720; MinWidth = 960; MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI"); FontSize = 12.5;
        // The theme must be merged before the resource references below and before the
        // FindResource call for the combo style, which throws if the key is missing.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative) });
        SetResourceReference(BackgroundProperty, "Zaldelia.Bg");
        _status.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Warn");
        _cite.SetResourceReference(StyleProperty, "Zaldelia.Hint");

        // New rows the user adds start blank, and Read skips rows that have no name, planned value
        // or actual value.
        _grid = new DataGrid { ItemsSource = _rows, AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true, HeadersVisibility = DataGridHeadersVisibility.Column };
        Col("HẠNG MỤC", nameof(Row.Name), 130, tip: "Vd Đất đá bóc, Than nguyên khai, Đất đá công trường Bắc…");
        Col("ĐƠN VỊ", nameof(Row.Unit), 45);
        Col("DỰ KIẾN (DK)", nameof(Row.Planned), 80, tip: "Khối lượng kế hoạch / dự kiến của kỳ");
        _grid.Columns.Add(new DataGridComboBoxColumn { Header = "CÁCH NHẬP NGƯỠNG", ItemsSource = Modes, SelectedItemBinding = new Binding(nameof(Row.Mode)), Width = 120, EditingElementStyle = (Style)FindResource(typeof(System.Windows.Controls.ComboBox)) });
        Col("− THẤP / CẬN DƯỚI", nameof(Row.Low), 70, tip: "± %: phần trăm cho phép thiếu; ± đơn vị: số m³ / tấn cho phép thiếu; cận: số nhỏ nhất. 0 / 0 = chưa nhập ngưỡng");
        Col("+ CAO / CẬN TRÊN", nameof(Row.High), 70, tip: "± %: phần trăm cho phép vượt; ± đơn vị: số cho phép vượt; cận: số lớn nhất");
        Col("THỰC HIỆN (TH)", nameof(Row.Actual), 85, tip: "Khối lượng đo tính của kỳ (gõ tay hoặc lấy từ kỳ tính)");
        Col("KH NĂM", nameof(Row.YearPlan), 70, tip: "Kế hoạch cả năm của hạng mục — để tính % hoàn thành lũy kế (để trống = không theo dõi)");
        Col("KHOẢNG CHO PHÉP", nameof(Row.Band), 110, ro: true);
        Col("LỆCH", nameof(Row.Diff), 65, ro: true);
        Col("LỆCH %", nameof(Row.Pct), 55, ro: true);
        Col("HOÀN THÀNH %", nameof(Row.Done), 60, ro: true);
        Col("LŨY KẾ NĂM / % KH", nameof(Row.Cum), 105, ro: true, tip: "Cộng số thực hiện các kỳ dự kiến cùng năm có ngày cuối kỳ trước kỳ này");
        Col("KẾT LUẬN", nameof(Row.Verdict), 120, ro: true);
        Col("NGUỒN DK / TH", nameof(Row.Sources), 0, ro: true);
        _grid.Columns[^1].MinWidth = 170;
        // Recalc is posted at Background priority because the edited value is not yet in the Row
        // when CellEditEnding fires. The queued call runs after the commit has pushed the value.
        _grid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(Recalc), System.Windows.Threading.DispatcherPriority.Background);
        _grid.RowEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(Recalc), System.Windows.Threading.DispatcherPriority.Background);

        // Values are loaded before the TextChanged and SelectedDateChanged handlers are attached,
        // so filling the fields does not start a Recalc on a half-built window.
        foreach (ForecastItem i in p.Items) _rows.Add(ToRow(i));
        _name.Text = p.Name;
        _date.SelectedDate = p.Date;
        _basis.Text = p.Basis;
        _note.Text = p.Note;
        _basis.TextChanged += (_, _) => Recalc();
        _date.SelectedDateChanged += (_, _) => Recalc();
        // Items are added in the same order as periods, so SelectedIndex indexes _periods directly
        // in FromPeriod.
        foreach (VolumePeriod v in periods) _period.Items.Add($"{v.Name} ({v.Date:dd/MM/yyyy}) · {v.Request.Before} → {v.Request.After}");
        // Preselects the last period in the list.
        if (periods.Count > 0) _period.SelectedIndex = periods.Count - 1;

        var top = new StackPanel();
        top.Children.Add(Section("DỰ KIẾN KHỐI LƯỢNG VÀ KHOẢNG SAI LỆCH CHO PHÉP"));
        top.Children.Add(Hint("Mỗi dòng một hạng mục: số dự kiến (kế hoạch), khoảng sai lệch cho phép, số thực hiện. Ngưỡng do phòng quy định — nhập tay; ghi số, ngày văn bản vào ô Căn cứ (để trống thì bảng / Excel ghi \"chưa có căn cứ văn bản\"). Đối chiếu số đo với số thống kê theo TCVN 10673:2015 làm ở lệnh Đối chiếu (ZALDELIA_LT_DOICHIEU)."));
        var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(Label("Kỳ ")); row.Children.Add(_name);
        row.Children.Add(Label("   Ngày cuối kỳ ")); row.Children.Add(_date);
        top.Children.Add(row);
        var row2 = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        row2.Children.Add(Label("Căn cứ ngưỡng ")); row2.Children.Add(_basis);
        _basis.ToolTip = "Vd: Quyết định số …/QĐ-ZALDELIA ngày … của Giám đốc Công ty về giao kế hoạch và mức sai lệch cho phép";
        top.Children.Add(row2);
        var row3 = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        row3.Children.Add(Label("Lấy số từ kỳ tính khối lượng ")); row3.Children.Add(_period);
        row3.Children.Add(Btn("→ Dự kiến", () => FromPeriod(true), "Điền số dự kiến của các hạng mục mặc định (đất đá = đào − than; than m³ / tấn; đắp) từ kỳ tính — vd kỳ tính từ bề mặt đầu kỳ tới bề mặt kế hoạch"));
        row3.Children.Add(Btn("→ Thực hiện", () => FromPeriod(false), "Điền số thực hiện từ kỳ tính khối lượng đo (ZALDELIA_LT_KYTINH)"));
        if (periods.Count == 0) row3.Children.Add(Label("  (bản vẽ chưa có kỳ tính — lưu kỳ ở hộp Khối lượng)"));
        top.Children.Add(row3);

        var bottom = new StackPanel();
        var row4 = new WrapPanel();
        row4.Children.Add(Label("Ghi chú ")); row4.Children.Add(_note);
        bottom.Children.Add(row4);
        bottom.Children.Add(Section("CĂN CỨ, CÔNG THỨC (ghi dưới bảng / Excel)"));
        bottom.Children.Add(new ScrollViewer { Content = _cite, MaxHeight = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        bottom.Children.Add(_status);
        var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        // Delete skips Collect, so Result stays the period passed in and invalid input in the grid
        // does not block deletion.
        btns.Children.Add(Btn("Xóa kỳ", () => { if (MessageBox.Show(this, "Xóa kỳ dự kiến \"" + Result.Name + "\" khỏi bản vẽ?", "ZALDELIA CAD", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return; _action = ForecastAction.Delete; DialogResult = true; }));
        btns.Children.Add(Btn("Xuất Excel…", Excel));
        btns.Children.Add(Btn("Chèn bảng vào bản vẽ", () => { if (Collect()) { _action = ForecastAction.Insert; DialogResult = true; } }));
        var save = new System.Windows.Controls.Button { Content = "Lưu và đóng", Padding = new Thickness(16, 6, 16, 6) };
        save.SetResourceReference(StyleProperty, "Zaldelia.Primary");
        save.Click += (_, _) => { if (Collect()) DialogResult = true; };
        btns.Children.Add(save);
        // IsCancel closes with DialogResult false on Esc as well, which makes Show return a null
        // period.
        btns.Children.Add(new System.Windows.Controls.Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(8, 0, 0, 0), ToolTip = "Đóng, không lưu (Esc)" });
        bottom.Children.Add(btns);

        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(top); root.Children.Add(bottom);
        _grid.Margin = new Thickness(0, 8, 0, 0);
        root.Children.Add(_grid);
        Content = root;
        // The first pass fills the output columns and the basis text for the rows that were
        // loaded.
        Recalc();
    }

    /// <summary>Mở hộp thoại; trả về hành động (lưu / chèn bảng / xóa / hủy) và kỳ.</summary>
    public static (ForecastAction Action, ForecastPeriod? Period) Show(ForecastPeriod p, IReadOnlyList<ForecastPeriod> all, IReadOnlyList<VolumePeriod> periods)
    {
        var dlg = new ForecastDialog(p, all, periods);
        // A null dialog result is treated the same as cancel.
        bool ok = Application.ShowModalWindow(dlg) ?? false;
        // The action is returned even when the dialog was cancelled, in which case it is the
        // default. After Delete, DialogResult is true, so the period returned is the one passed
        // in.
        return (dlg._action, ok ? dlg.Result : null);
    }

    // ---------------- bảng <-> mô hình ----------------
    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Zero planned, low, high and non-positive year-plan values show as blank cells so they read
    /// as not entered. Actual is nullable, so a stored zero actual still shows as "0". The Fill
    /// fields get the same text as the cells, so unedited cells keep their sources through Read.
    /// </summary>
    private static Row ToRow(ForecastItem i) => new()
    {
        Name = i.Name, Unit = i.Unit,
        Planned = i.Planned != 0 ? F(i.Planned) : "",
        Mode = Modes[(int)i.Mode],
        Low = i.Low != 0 ? F(i.Low) : "", High = i.High != 0 ? F(i.High) : "",
        Actual = i.Actual is { } a ? F(a) : "",
        YearPlan = i.YearPlan > 0 ? F(i.YearPlan) : "",
        PlannedSource = i.PlannedSource, ActualSource = i.ActualSource, Note = i.Note,
        PlannedFill = i.Planned != 0 ? F(i.Planned) : "", ActualFill = i.Actual is { } b ? F(b) : ""
    };

    /// <summary>
    /// Parses numbers typed in either local or invariant style. For example, "56.598" and
    /// "12.345.678" match the thousands pattern and become 56598 and 12345678, while "12,5" does
    /// not match and becomes 12.5. A value such as "1.234" is always read as 1234.
    /// </summary>
    private static bool Num(string s, out double v)
    {
        string t = (s ?? "").Trim().Replace(" ", "").Replace(" ", "");
        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^-?\d{1,3}([.,]\d{3})+$"))
            t = t.Replace(".", "").Replace(",", "");           // 56.598 / 12.345.678 → hàng nghìn
        // NumberStyles.Float allows a sign, a decimal point and an exponent but no group
        // separators, which is why groups are stripped first.
        return double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }
    /// <summary>
    /// Returns null for a blank row and otherwise always returns an item, even when parse errors
    /// were added to err.
    /// </summary>
    private static ForecastItem? Read(Row r, List<string> err, int no)
    {
        // This blank-row test must match the one in Recalc, or results are paired with the wrong
        // rows.
        if ((r.Name ?? "").Trim().Length == 0 && (r.Planned ?? "").Trim().Length == 0 && (r.Actual ?? "").Trim().Length == 0) return null;
        var f = new ForecastItem
        {
            Name = (r.Name ?? "").Trim(), Unit = (r.Unit ?? "").Trim(),
            Planned = n(r.Planned, "dự kiến"),
            Mode = (ForecastTolerance)Math.Max(0, Array.IndexOf(Modes, r.Mode)),
            Low = n(r.Low, "ngưỡng thấp"), High = n(r.High, "ngưỡng cao"),
            YearPlan = n(r.YearPlan, "KH năm"), Note = r.Note ?? ""
        };
        f.PlannedSource = (r.Planned ?? "").Trim() == r.PlannedFill ? (r.PlannedSource ?? "") : "";
        f.ActualSource = (r.Actual ?? "").Trim() == r.ActualFill ? (r.ActualSource ?? "") : "";
        // Actual stays null when the cell is blank, which tells "not measured" apart from zero,
        // whereas a blank Planned becomes 0.
        if ((r.Actual ?? "").Trim().Length > 0) f.Actual = n(r.Actual, "thực hiện");
        // Only the two ± modes reject negative values; in Range mode Low and High are the bounds
        // themselves and may be negative.
        if (f.Mode != ForecastTolerance.Range && (f.Low < 0 || f.High < 0)) err.Add($"Dòng {no}: ngưỡng ± phải dương");
        return f;
        // A blank cell returns 0 silently. Unparseable text returns 0 and adds an error naming the
        // field and the row.
        double n(string? s, string what) { if ((s ?? "").Trim().Length == 0) return 0; if (Num(s!, out double v)) return v; err.Add($"Dòng {no}: {what} \"{s}\" không phải số"); return 0; }
    }

    private ForecastPeriod Current(List<string> err)
    {
        var items = new List<ForecastItem>();
        int no = 0;
        // no counts every row, blank ones included, so error messages give the row's position in
        // the grid.
        foreach (Row r in _rows.ToList()) if (Read(r, err, ++no) is { } i) items.Add(i);
        // A missing date falls back to today.
        return new ForecastPeriod { Name = _name.Text.Trim(), Date = _date.SelectedDate ?? DateTime.Today, Items = items, Basis = _basis.Text.Trim(), Note = _note.Text.Trim() };
    }

    private void Recalc()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var err = new List<string>();
            ForecastPeriod p = Current(err);
            // Recalc pairs the results with the non-blank rows by position, which assumes Evaluate
            // returns one result per item in item order.
            List<ForecastResult> rs = ForecastMath.Evaluate(p, _all);
            int i = 0;
            foreach (Row r in _rows.ToList())
            {
                if ((r.Name ?? "").Trim().Length == 0 && (r.Planned ?? "").Trim().Length == 0 && (r.Actual ?? "").Trim().Length == 0) continue;
                if (i >= rs.Count) break;
                ForecastResult x = rs[i++];
                r.Band = x.Item.HasTolerance ? VolumeService.N(x.Lo) + " … " + VolumeService.N(x.Hi) : "chưa nhập ngưỡng";
                // Rounded to whole units with an explicit sign, for example 1234.6 becomes
                // "+1,235" with the separators of VolumeService.Num. Zero prints as "0".
                r.Diff = x.Diff is { } d ? d.ToString("+#,##0;-#,##0;0", VolumeService.Num) : "";
                r.Pct = x.DiffPercent is { } q ? q.ToString("+0.00;-0.00;0.00", VolumeService.Num) : "";
                r.Done = x.Completion is { } c ? c.ToString("0.0", VolumeService.Num) : "";
                r.Cum = x.Cumulative is { } cu ? VolumeService.N(cu) + (x.YearCompletion is { } yp ? " / " + yp.ToString("0.0", VolumeService.Num) + " %" : "") : "";
                r.Verdict = x.VerdictText;
                // Read cleared any source whose cell no longer matches its fill text, so writing
                // it back makes the Sources column show hand-typed for edited cells.
                r.PlannedSource = x.Item.PlannedSource; r.ActualSource = x.Item.ActualSource;
            }
            // Needed because Row has no change notification.
            _grid.Items.Refresh();
            _cite.Text = string.Join("\n", ForecastMath.Basis(p).Select(l => "• " + l));
            int bad = rs.Count(x => x.Verdict is ForecastVerdict.Over or ForecastVerdict.Under);
            // Parse errors take priority over the out-of-band warning, and at most three are
            // shown.
            _status.Text = err.Count > 0 ? string.Join("; ", err.Take(3)) : bad > 0 ? $"⚠ {bad} hạng mục NGOÀI khoảng cho phép." : "";
        }
        catch (InvalidOperationException) { } // view đang đổi — bỏ qua lần kéo đó
        finally { _busy = false; }
    }

    private void FromPeriod(bool planned)
    {
        // Commits any open cell edit first, so a pending value is in the Row before it is
        // overwritten.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        if (_period.SelectedIndex < 0 || _period.SelectedIndex >= _periods.Count) { _status.Text = "Chưa có kỳ tính khối lượng trong bản vẽ."; return; }
        VolumePeriod v = _periods[_period.SelectedIndex];
        Dictionary<string, double> vals = ForecastService.FromPeriod(v);
        int n = 0;
        foreach ((string Name, string Unit) in ForecastMath.Standard)
        {
            string key = ForecastMath.Key(Name, Unit);
            // Rows are matched by ForecastMath.Key of name and unit, and a standard item with no
            // matching row gets a new row at the end.
            Row? r = _rows.FirstOrDefault(x => ForecastMath.Key(x.Name, x.Unit) == key);
            if (r is null) { r = new Row { Name = Name, Unit = Unit }; _rows.Add(r); }
            // The value is rounded to two decimals and printed with an invariant '.', which Num
            // parses back to the same value.
            string fill = F(Math.Round(vals[key], 2));
            // The Fill text is set to the same string as the cell so that Read keeps this source
            // until the user edits the cell.
            if (planned) { r.Planned = r.PlannedFill = fill; r.PlannedSource = "Kỳ tính: " + v.Name; }
            else { r.Actual = r.ActualFill = fill; r.ActualSource = "Kỳ tính: " + v.Name; }
            n++;
        }
        Recalc();
        if (_status.Text.Length == 0) _status.Text = $"Đã điền {(planned ? "dự kiến" : "thực hiện")} {n} hạng mục từ kỳ tính \"{v.Name}\".";
    }

    /// <summary>
    /// Result is replaced only when validation passes, so a failed save leaves the previous Result
    /// in place.
    /// </summary>
    private bool Collect()
    {
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        var err = new List<string>();
        ForecastPeriod p = Current(err);
        // Name errors are inserted at the front so they are among the three messages shown.
        if (p.Name.Length == 0) err.Insert(0, "Nhập tên kỳ");
        else if (InputChecks.NameClash(p.Name, _openedName, _all.Select(x => x.Name)) is { } clash)
            err.Insert(0, "Đã có kỳ dự kiến \"" + clash + "\" — đặt tên khác (lưu sẽ ghi đè số liệu kỳ đó)");
        if (err.Count > 0) { _status.Text = string.Join("; ", err.Take(3)); return false; }
        Result = p;
        return true;
    }

    private void Excel()
    {
        if (!Collect()) return;
        // Characters that are invalid in file names are replaced with '_' in the suggested name.
        var dlg = new SaveFileDialog { Title = "Xuất bảng dự kiến khối lượng", Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = "Dự kiến khối lượng " + string.Concat(Result.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".xlsx" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Exports the freshly collected Result, and passes all saved periods along with it.
            ForecastService.WriteExcel(dlg.FileName, Result, _all);
            _status.Text = "Đã lưu " + dlg.FileName;
        }
        catch (Exception ex) { Log.Error("Lỗi xuất Excel dự kiến khối lượng", ex); _status.Text = "Không lưu được (file đang mở trong Excel?): " + ex.Message; }
    }

    private static TextBlock Section(string t) { var b = new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap }; b.SetResourceReference(StyleProperty, "Zaldelia.Section"); return b; }
    private static TextBlock Hint(string t) { var b = new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap }; b.SetResourceReference(StyleProperty, "Zaldelia.Hint"); return b; }
    private static TextBlock Label(string t) { var b = new TextBlock { Text = t, VerticalAlignment = VerticalAlignment.Center }; b.SetResourceReference(StyleProperty, "Zaldelia.Label"); return b; }
    /// <summary>
    /// The click action is wrapped in the event handler, so callers pass a plain delegate.
    /// </summary>
    private static System.Windows.Controls.Button Btn(string text, Action click, string? tip = null)
    {
        var b = new System.Windows.Controls.Button { Content = text, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0), ToolTip = tip };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// A width of 0 makes the column star-sized. Read-only columns bind one-way, and editable ones
    /// bind two-way with LostFocus so the Row is updated when the edit commits.
    /// </summary>
    private void Col(string h, string prop, double w, bool ro = false, string? tip = null) => _grid.Columns.Add(new DataGridTextColumn
    {
        Header = new TextBlock { Text = h, ToolTip = tip, TextWrapping = TextWrapping.Wrap },
        IsReadOnly = ro,
        Binding = new Binding(prop) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus, Mode = ro ? BindingMode.OneWay : BindingMode.TwoWay },
        Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star)
    });
}
