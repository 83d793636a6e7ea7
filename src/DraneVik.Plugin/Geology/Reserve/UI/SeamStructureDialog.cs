/*
 * Edits one seam's set of structure columns and turns it into a StructSet for drawing or Excel
 * export. Each work (column) and each of its layers is held as text in WorkRow and LayerRow
 * objects, so bad input stays visible in the grid until it is fixed. Every edit, paste, formula
 * read or reorder ends in Recalc. Recalc refreshes rock names, has Collect parse all rows into a
 * StructSet, then fills the summary grid, an average row and the problem notes from SeamStructure.
 * The _loading flag mutes the handlers while Load pushes a set into the controls, and _fromFloor
 * records the order in which every work's layers are currently listed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using Polyfills;

namespace DraneVik.Plugin.Features.Geology.Reserve.UI;

/// <summary>Cấu tạo vỉa than — bộ cột dọc <b>dán/gõ tay</b> hoặc từ dự án địa chất.</summary>
public sealed class SeamStructureDialog : Window
{
    /// <summary>
    /// Invariant culture is used for all number text, so the decimal separator is always '.'
    /// whatever the Windows locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Scale denominators in the same order as the items of _scale; Collect maps the selected index
    /// back through this array.
    /// </summary>
    private static readonly int[] Scales = { 50, 100, 200 };
    /// <summary>
    /// The order must match the StructDatum values, because Load casts the enum to an index and
    /// Collect casts the index back.
    /// </summary>
    private static readonly string[] DatumNames = { "Trụ vỉa thẳng hàng", "Vách vỉa thẳng hàng", "Cao độ thật" };
    /// <summary>
    /// Index 0 means layers are listed from floor to roof (_fromFloor true), and index 1 means from
    /// roof to floor.
    /// </summary>
    private static readonly string[] OrderNames = { "Từ trụ lên vách", "Từ vách xuống trụ" };

    /// <summary>
    /// Null when the drawing has no geology project; the project button is then disabled and a
    /// different hint is shown.
    /// </summary>
    private readonly GeoProject? _p;
    private readonly RockTable _rocks;
    /// <summary>
    /// Sets already saved in the drawing, matched by seam name ignoring case; LoadSeam reopens them
    /// and Draw copies their X/Y.
    /// </summary>
    private readonly List<StructSet> _saved;
    /// <summary>
    /// The first rock code flagged as coal, or 10 when the table flags none; used by "+ Than" and
    /// by the table and formula parsers.
    /// </summary>
    private readonly int _coal;
    /// <summary>
    /// Set only by Draw and returned by Show.
    /// </summary>
    private StructSet? _result;

    private readonly ObservableCollection<WorkRow> _works = new();
    /// <summary>
    /// Cleared and rebuilt on every successful Recalc.
    /// </summary>
    private readonly ObservableCollection<SumRow> _sums = new();
    private readonly DataGrid _wGrid;
    private readonly DataGrid _lGrid;
    private readonly DataGrid _sGrid;
    /// <summary>
    /// Editable, so a new seam name can be typed; only a selection from the list triggers LoadSeam.
    /// </summary>
    private readonly ComboBox _seam = new() { Width = 150, IsEditable = true, Margin = new Thickness(6, 0, 12, 0) };
    private readonly ComboBox _order = new() { Width = 140, ItemsSource = OrderNames, SelectedIndex = 0, Margin = new Thickness(6, 0, 12, 0) };
    /// <summary>
    /// Items read "code — name"; PartingCode parses the number before the first space.
    /// </summary>
    private readonly ComboBox _parting = new() { Width = 150, Margin = new Thickness(6, 0, 0, 0) };
    private readonly ComboBox _scale = new() { Width = 80, ItemsSource = Scales.Select(s => "1:" + s).ToList(), Margin = new Thickness(6, 0, 12, 0) };
    private readonly ComboBox _datum = new() { Width = 160, ItemsSource = DatumNames, Margin = new Thickness(6, 0, 12, 0) };
    /// <summary>
    /// Text height in mm; Collect uses 2 when this is empty, not a number, or not above zero.
    /// </summary>
    private readonly TextBox _text = new() { Width = 50, Margin = new Thickness(6, 0, 12, 0) };
    private readonly TextBox _formula = new() { Width = 260, Margin = new Thickness(0, 0, 6, 0) };
    private readonly CheckBox _linkPartings = new() { Content = "Nối lớp kẹp giữa các cột", Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly CheckBox _table = new() { Content = "Vẽ bảng tổng hợp", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _current = DialogKit.Hint("");
    private readonly TextBlock _error = DlgUtil.Error();
    private readonly TextBox _notes = new()
    {
        IsReadOnly = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Height = 60,
    };
    /// <summary>
    /// True while Load writes the controls, so the SelectionChanged handlers and Recalc do nothing
    /// halfway through a load.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Current listing direction of every WorkRow.Layers; SetOrder reverses the lists when this
    /// changes.
    /// </summary>
    private bool _fromFloor = true;

    /// <summary>
    /// Builds the whole layout, fills the seam list from the project and the saved sets, then calls
    /// Load; Load runs last, so Recalc only sees fully built grids.
    /// </summary>
    private SeamStructureDialog(GeoProject? p, string path, RockTable rocks, List<StructSet> saved, string seam)
    {
        DialogKit.ApplyTheme(this, "Cấu tạo vỉa than", 1180);
        _p = p;
        _rocks = rocks;
        _saved = saved;
        _coal = rocks.Codes.FirstOrDefault(c => c.Coal)?.Code ?? 10;
        List<string> partings = rocks.Codes.Where(c => !c.Coal).Select(c => $"{c.Code} — {c.Name}").ToList();
        _parting.ItemsSource = partings;
        _wGrid = new()
        {
            ItemsSource = _works, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            Height = 250, HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Single,
        };
        _wGrid.Columns.Add(Col("CÔNG TRÌNH", nameof(WorkRow.Name), 95));
        _wGrid.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "LOẠI", ItemsSource = SeamStructure.KindNames, Width = new DataGridLength(80),
            SelectedItemBinding = new System.Windows.Data.Binding(nameof(WorkRow.Kind)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
        });
        _wGrid.Columns.Add(Col("KÝ HIỆU", nameof(WorkRow.Tag), 55, "Ghi sau tên, vd (K) theo khoan, (VL) theo vật lý"));
        _wGrid.Columns.Add(Col("Z VÁCH", nameof(WorkRow.RoofZ), 65, "Cao độ vách vỉa (m) — trống thì không ghi"));
        _wGrid.Columns.Add(Col("Z TRỤ", nameof(WorkRow.FloorZ), 65, "Cao độ trụ vỉa (m) — trống thì = vách − chiều dày chung"));
        _wGrid.Columns.Add(Col("DÀY TL TAY", nameof(WorkRow.Reserve), 70, "Chiều dày tính trữ lượng nhập tay (thay số tính)"));
        _wGrid.Columns.Add(Col("Ak VỈA", nameof(WorkRow.Ash), 60, "Độ tro vỉa đã có (kế hoạch 27 / nhập tay) — thay Ak bình quân theo lớp"));
        _wGrid.SelectionChanged += (_, _) => ShowLayers();
        // CellEditEnding fires before the edited value reaches the row, so Recalc is queued
        // through Later and runs after the commit.
        _wGrid.CellEditEnding += (_, _) => Later();
        WrapPanel workBar = Bar(
            Btn("Thêm", () =>
            {
                // The default name counts the current rows: with 3 works the new one is CT4, and
                // names can repeat after deletions.
                _works.Add(new WorkRow { Name = $"CT{_works.Count + 1}" });
                _wGrid.SelectedIndex = _works.Count - 1;
                Recalc();
            }),
            Btn("Xóa", RemoveWork),
            Btn("▲", () => Move(_works, _wGrid, -1)),
            Btn("▼", () => Move(_works, _wGrid, 1)),
            Btn("Lấy từ dự án .thgdc", FromProject, enabled: p != null));
        var left = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
        left.Children.Add(DialogKit.Section("CÔNG TRÌNH (thứ tự cột từ trái sang phải)"));
        left.Children.Add(_wGrid);
        left.Children.Add(workBar);

        // bảng lớp — dán từ Excel
        _lGrid = new()
        {
            AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            Height = 250, HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        _lGrid.Columns.Add(Col("MÃ ĐÁ", nameof(LayerRow.Code), 55, "Mã nham thạch theo bảng mã (mã tick THAN là than)"));
        _lGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "TÊN", Binding = new System.Windows.Data.Binding(nameof(LayerRow.Rock)), Width = new DataGridLength(90), IsReadOnly = true,
        });
        _lGrid.Columns.Add(Col("DÀY (m)", nameof(LayerRow.Thickness), 65));
        _lGrid.Columns.Add(Col("Ak (%)", nameof(LayerRow.Ash), 55));
        _lGrid.Columns.Add(Col("GHI CHÚ", nameof(LayerRow.Note), 0));
        _lGrid.CellEditEnding += (_, _) => Later();
        _lGrid.PreviewKeyDown += (_, e) =>
        {
            // Ctrl+V is taken over only when the clipboard looks like a multi-cell table (tab or
            // newline) or a formula ('('); a plain value pastes into the cell as usual.
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && Clipboard.ContainsText())
            {
                var text = Clipboard.GetText();
                if (text.Contains('\n') || text.Contains('\t') || text.Contains('('))
                    e.Handled = Paste(text);
            }
        };
        WrapPanel rows = Bar(
            Btn("+ Than", () => AddLayer(_coal)),
            Btn("+ Kẹp", () => AddLayer(PartingCode())),
            Btn("Xóa", RemoveLayer),
            Btn("▲", () => MoveLayer(-1)),
            Btn("▼", () => MoveLayer(1)),
            Btn("Dán bảng", () => { if (Clipboard.ContainsText()) Paste(Clipboard.GetText()); }));
        var formulaRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        formulaRow.Children.Add(_formula);
        formulaRow.Children.Add(Btn("Đọc công thức", ReadFormula));
        var right = new StackPanel();
        right.Children.Add(DialogKit.Section("CÁC LỚP CỦA CÔNG TRÌNH ĐANG CHỌN"));
        right.Children.Add(_lGrid);
        right.Children.Add(rows);
        right.Children.Add(formulaRow);
        right.Children.Add(_current);
        // Works grid on a fixed 560 px left column, and the layers panel takes the rest of the
        // width.
        var lists = new Grid();
        lists.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(560) });
        lists.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(right, 1);
        lists.Children.Add(left);
        lists.Children.Add(right);

        // tổng hợp theo công trình + hàng bình quân
        _sGrid = new()
        {
            ItemsSource = _sums, AutoGenerateColumns = false, IsReadOnly = true,
            Height = 130, HeadersVisibility = DataGridHeadersVisibility.Column, CanUserAddRows = false,
        };
        // A width of 0 makes the column star-sized, so the formula column fills the remaining
        // space.
        foreach ((string h, string prop, double w) in new[]
        {
            ("CÔNG TRÌNH", nameof(SumRow.Name), 110), ("DÀY CHUNG m_c", nameof(SumRow.Total), 95), ("THAN m_t", nameof(SumRow.Coal), 75),
            ("KẸP m_k / n_k", nameof(SumRow.Parting), 95), ("DÀY TÍNH TL", nameof(SumRow.Reserve), 85), ("HỆ SỐ K", nameof(SumRow.Ratio), 65),
            ("Ak (%)", nameof(SumRow.Ash), 60), ("CHỈ TIÊU KHÁC", nameof(SumRow.Extra), 150), ("CÔNG THỨC CẤU TẠO", nameof(SumRow.Formula), 0),
        })
            _sGrid.Columns.Add(new DataGridTextColumn
            {
                Header = h, Binding = new System.Windows.Data.Binding(prop),
                Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        WrapPanel r1 = Row(DialogKit.Label("Vỉa"), _seam, DialogKit.Label("Thứ tự lớp"), _order, DialogKit.Label("Mã kẹp mặc định"), _parting);
        WrapPanel r2 = Row(DialogKit.Label("Tỷ lệ cột"), _scale, DialogKit.Label("Đường chuẩn"), _datum, DialogKit.Label("Cao chữ (mm)"), _text, _linkPartings, _table);
        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        buttons.Children.Add(Btn("Xuất Excel…", ExportExcel));
        buttons.Children.Add(Btn("Vẽ cột cấu tạo…", Draw, primary: true));
        buttons.Children.Add(Btn("Đóng", Close));
        StackPanel content = new() { Margin = new Thickness(14) };
        content.Children.Add(DialogKit.Hint(p != null
            ? $"Dự án: {path} — {p.Holes.Count} lỗ khoan, {p.Exploration.Pits.Count} giếng, {p.Exploration.Trenches.Count} hào, {p.Samples.Count} mẫu phân tích."
            : "Bản vẽ chưa có dự án địa chất (.thgdc) — nhập các lớp bằng tay / dán bảng; gương lò, công trình khác luôn nhập tay."));
        content.Children.Add(r1);
        content.Children.Add(lists);
        content.Children.Add(DialogKit.Section("TỔNG HỢP"));
        content.Children.Add(_sGrid);
        content.Children.Add(DialogKit.Section("VẼ"));
        content.Children.Add(r2);
        content.Children.Add(_notes);
        content.Children.Add(_error);
        content.Children.Add(buttons);
        Content = content;
        // Project seam names come first, then saved set names; blanks are dropped and duplicates
        // removed ignoring case, keeping the first spelling.
        List<string> seamNames = (p != null
            ? GeologyService.SeamNames(p, rocks)
            : (List<string>)new())
            .Concat(saved.Select(s => s.Seam))
            .Where(s => s.Trim().Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        _seam.ItemsSource = seamNames;
        _seam.SelectionChanged += (_, _) => { if (!_loading && _seam.SelectedItem is string name) LoadSeam(name); };
        _order.SelectionChanged += (_, _) => { if (!_loading) SetOrder(_order.SelectedIndex == 0); };
        foreach (var box in new[] { _scale, _datum, _parting })
            box.SelectionChanged += (_, _) => { if (!_loading) Recalc(); };
        // Initial seam: the argument if it is not blank, else the first saved set, else the first
        // known name, else empty; a saved set with that name is loaded, or a new one with the
        // default parting code.
        string first = seam.Trim().Length > 0 ? seam : saved.FirstOrDefault()?.Seam ?? seamNames.FirstOrDefault() ?? "";
        StructSet current = saved.FirstOrDefault(s => Same(s.Seam, first))
            ?? new StructSet { Seam = first, PartingCode = DefaultParting() };
        Load(current);
    }

    /// <summary>
    /// With a tooltip the header becomes a TextBlock; the PropertyChanged trigger writes cell text
    /// into the row on each keystroke, and a width of 0 means star-sized.
    /// </summary>
    private static DataGridTextColumn Col(string header, string prop, double width, string? tip = null) => new()
    {
        Header = tip != null ? new TextBlock { Text = header, ToolTip = tip } : header,
        Binding = new System.Windows.Data.Binding(prop) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
        Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star),
    };

    /// <summary>
    /// Wraps the action in a Click handler; primary buttons get the "Zaldelia.Primary" style.
    /// </summary>
    private static Button Btn(string text, Action click, bool primary = false, bool enabled = true)
    {
        Button b = new() { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0), IsEnabled = enabled };
        if (primary) DialogKit.Styled(b, "Zaldelia.Primary");
        b.Click += (_, _) => click();
        return b;
    }

    private static WrapPanel Bar(params UIElement[] items)
    {
        WrapPanel p = new() { Margin = new Thickness(0, 6, 0, 0) };
        foreach (UIElement item in items) p.Children.Add(item);
        return p;
    }

    private static WrapPanel Row(params FrameworkElement[] items)
    {
        WrapPanel p = new() { Margin = new Thickness(0, 6, 0, 8) };
        foreach (FrameworkElement item in items) { item.VerticalAlignment = VerticalAlignment.Center; p.Children.Add(item); }
        return p;
    }

    /// <summary>
    /// Compares after trimming and ignoring case, so " Seam 1" equals "seam 1".
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Formats with up to three decimals in invariant culture: 1.2 gives "1.2" and 0.12345 gives
    /// "0.123".
    /// </summary>
    private static string F(double v, string fmt = "0.###") => v.ToString(fmt, Inv);

    /// <summary>
    /// Null gives an empty string, which Num reads back as null, so blank optional values survive a
    /// load/collect round trip.
    /// </summary>
    private static string F(double? v, string fmt = "0.###") => v?.ToString(fmt, Inv) ?? "";

    /// <summary>
    /// Joins "key value" pairs with " · ", with values rounded to two decimals, e.g. {S: 1.234}
    /// gives "S 1.23".
    /// </summary>
    private static string ExtraText(IReadOnlyDictionary<string, double> e) =>
        string.Join(" · ", e.Select(kv => kv.Key + " " + kv.Value.ToString("0.##", Inv)));

    /// <summary>
    /// Queues Recalc at Background priority, so it runs after the pending grid edit has been
    /// written to its row.
    /// </summary>
    private void Later() => Dispatcher.BeginInvoke(new Action(Recalc), DispatcherPriority.Background);

    /// <summary>
    /// Uses code 6 when the table has it and it is not coal, otherwise the first non-coal code,
    /// otherwise 6.
    /// </summary>
    private int DefaultParting()
    {
        RockCode? kep = _rocks.Find(6);
        return kep is { Coal: false } ? 6 : _rocks.Codes.FirstOrDefault(c => !c.Coal)?.Code ?? 6;
    }

    /// <summary>
    /// Reads the leading number of the selected item ("6 — …" gives 6); with no selection or
    /// unparsable text it falls back to DefaultParting.
    /// </summary>
    private int PartingCode() =>
        _parting.SelectedItem is string s && int.TryParse(s.Split(' ')[0], NumberStyles.Integer, Inv, out int code) ? code : DefaultParting();

    private WorkRow? Current => _wGrid.SelectedItem as WorkRow;

    /// <summary>
    /// _fromFloor is set before ToRow so the layers are listed in the loaded set's direction;
    /// _loading is cleared before the first work is selected, so ShowLayers and Recalc then run
    /// once on the new data.
    /// </summary>
    private void Load(StructSet s)
    {
        _loading = true;
        _seam.Text = s.Seam;
        _fromFloor = s.FromFloor;
        _order.SelectedIndex = s.FromFloor ? 0 : 1;
        // A scale not in Scales gives IndexOf -1, which is clamped to 0 (1:50).
        _scale.SelectedIndex = Math.Max(0, Array.IndexOf(Scales, s.Scale));
        _datum.SelectedIndex = (int)s.Datum;
        _text.Text = F(s.TextHeight);
        _linkPartings.IsChecked = s.LinkPartings;
        _table.IsChecked = s.DrawTable;
        // Matches on the code followed by a space, so code 6 does not match an item starting "60
        // "; with no match the selection is null and PartingCode falls back.
        _parting.SelectedItem = (_parting.ItemsSource as List<string>)?.FirstOrDefault(x => x.StartsWith(s.PartingCode.ToString(Inv) + " ", StringComparison.Ordinal));
        _works.Clear();
        foreach (StructWork w in s.Works) _works.Add(ToRow(w));
        _loading = false;
        _wGrid.SelectedIndex = _works.Count > 0 ? 0 : -1;
        ShowLayers();
        Recalc();
    }

    /// <summary>
    /// Turns stored numbers into text through F (null becomes empty) and lists the layers in the
    /// current direction; each layer's Extra is copied into a new dictionary.
    /// </summary>
    private WorkRow ToRow(StructWork w)
    {
        WorkRow r = new()
        {
            Name = w.Name, Kind = SeamStructure.KindName(w.Kind), Tag = w.Tag,
            RoofZ = F(w.RoofZ), FloorZ = F(w.FloorZ), Reserve = F(w.ThicknessOverride), Ash = F(w.AshOverride, "0.##"),
            Note = w.Note, Origin = w.Origin,
        };
        foreach (StructLayer l in SeamStructure.Ordered(w.Layers, _fromFloor))
            r.Layers.Add(new LayerRow
            {
                Code = l.Code.ToString(Inv), Rock = _rocks.NameOf(l.Code), Thickness = F(l.Thickness),
                Ash = F(l.Ash, "0.##"), Note = l.Note, Extra = new Dictionary<string, double>(l.Extra),
            });
        return r;
    }

    /// <summary>
    /// A saved set with this name replaces the rows, asking first only when works are already
    /// entered; declining keeps the current rows under the new name.
    /// </summary>
    private void LoadSeam(string seam)
    {
        StructSet? s = _saved.FirstOrDefault(x => Same(x.Seam, seam));
        if (s != null)
        {
            if (_works.Count > 0 && MessageBox.Show(this, $"Mở bộ cột cấu tạo vỉa {seam} đã lưu trong bản vẽ ({s.Works.Count} công trình)? Bảng đang nhập sẽ được thay.", "ZALDELIA CAD", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            Load(s);
            return;
        }
        Recalc();
    }

    /// <summary>
    /// Needs a seam name; when the project yields no works the problems go to the error line,
    /// otherwise they are passed to Recalc and listed in the notes after the rows are replaced.
    /// </summary>
    private void FromProject()
    {
        if (_p == null) return;
        string seam = _seam.Text.Trim();
        if (seam.Length == 0) { _error.Text = "Chọn / gõ tên vỉa trước."; return; }
        (List<StructWork> works, List<string> problems) = SeamStructure.FromProject(_p, _rocks, seam);
        if (works.Count == 0) { _error.Text = string.Join(" ", problems); return; }
        if (_works.Count > 0 && MessageBox.Show(this, $"Thay {_works.Count} công trình đang có bằng {works.Count} công trình gặp vỉa {seam} trong dự án?", "ZALDELIA CAD", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        _works.Clear();
        foreach (StructWork w in works) _works.Add(ToRow(w));
        _wGrid.SelectedIndex = 0;
        _error.Text = "";
        Recalc(problems);
    }

    /// <summary>
    /// Reverses the layers of every work, not just the selected one; the pending edit is committed
    /// first so the edited value moves with its row.
    /// </summary>
    private void SetOrder(bool fromFloor)
    {
        if (fromFloor == _fromFloor) return;
        _lGrid.CommitEdit(DataGridEditingUnit.Row, true);
        foreach (WorkRow w in _works)
        {
            // Enumerable.Reverse is materialized with ToList before Clear; without the copy,
            // clearing would empty the sequence being read.
            List<LayerRow> reversed = w.Layers.Reverse().ToList();
            w.Layers.Clear();
            foreach (LayerRow l in reversed) w.Layers.Add(l);
        }
        _fromFloor = fromFloor;
        Recalc();
    }

    /// <summary>
    /// Commits any edit to the previously shown work before switching the grid's source; with no
    /// work selected an empty, disabled grid is shown.
    /// </summary>
    private void ShowLayers()
    {
        _lGrid.CommitEdit(DataGridEditingUnit.Row, true);
        _lGrid.ItemsSource = Current?.Layers ?? new ObservableCollection<LayerRow>();
        _lGrid.IsEnabled = Current != null;
        Recalc();
    }

    private void RemoveWork()
    {
        WorkRow? w = Current;
        if (w == null) return;
        if (MessageBox.Show(this, $"Xóa công trình {w.Name} khỏi bộ cột?", "ZALDELIA CAD", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        _works.Remove(w);
        Recalc();
    }

    /// <summary>
    /// Swaps the selected row with its neighbour and keeps it selected; no selection (i = -1) or a
    /// move past either end does nothing, e.g. i = 0 with dir -1 gives j = -1.
    /// </summary>
    private static void Move<T>(ObservableCollection<T> list, DataGrid g, int dir)
    {
        int i = g.SelectedIndex, j = i + dir;
        if (i < 0 || j < 0 || j >= list.Count) return;
        g.CommitEdit(DataGridEditingUnit.Row, true);
        list.Move(i, j);
        g.SelectedIndex = j;
    }

    private void AddLayer(int code)
    {
        WorkRow? w = Current;
        if (w == null) { _error.Text = "Chọn hoặc thêm một công trình trước."; return; }
        _lGrid.CommitEdit(DataGridEditingUnit.Row, true);
        LayerRow l = new() { Code = code.ToString(Inv), Rock = _rocks.NameOf(code) };
        // Inserts after the selected layer, or appends when none is selected: with layer 1 of 3
        // selected, the new layer goes to index 2.
        int at = _lGrid.SelectedIndex >= 0 ? _lGrid.SelectedIndex + 1 : w.Layers.Count;
        w.Layers.Insert(at, l);
        _lGrid.SelectedItem = l;
        Recalc();
    }

    private void RemoveLayer()
    {
        WorkRow? w = Current;
        if (w == null) return;
        // The selection is copied with ToList first, because removing layers changes SelectedItems
        // while it is being enumerated.
        foreach (LayerRow l in _lGrid.SelectedItems.OfType<LayerRow>().ToList())
            w.Layers.Remove(l);
        Recalc();
    }

    private void MoveLayer(int dir)
    {
        WorkRow? w = Current;
        if (w != null) Move(w.Layers, _lGrid, dir);
        // Recalc runs even when nothing was moved.
        Recalc();
    }

    /// <summary>
    /// Returns true when the paste was handled (even if nothing could be read) and false only when
    /// no work is selected; on an empty result only the first three problems are shown.
    /// </summary>
    private bool Paste(string text)
    {
        WorkRow? w = Current;
        if (w == null) { _error.Text = "Chọn hoặc thêm một công trình trước khi dán."; return false; }
        (List<StructLayer> layers, List<string> problems) = SeamStructure.ParseTable(text, _rocks, _coal, PartingCode());
        if (layers.Count == 0) { _error.Text = "Không đọc được lớp nào: " + string.Join(" ", problems.Take(3)); return true; }
        Replace(w, layers, problems, "Dán");
        return true;
    }

    private void ReadFormula()
    {
        WorkRow? w = Current;
        if (w == null) { _error.Text = "Chọn hoặc thêm một công trình trước."; return; }
        (List<StructLayer> layers, List<string> problems) = SeamStructure.ParseFormula(_formula.Text, _coal, PartingCode());
        if (layers.Count == 0) { _error.Text = string.Join(" ", problems); return; }
        Replace(w, layers, problems, "Công thức");
    }

    /// <summary>
    /// Asks before overwriting existing layers; parsed layers are added with an empty Extra, and
    /// each problem is prefixed with its source label before going to the notes.
    /// </summary>
    private void Replace(WorkRow w, List<StructLayer> layers, List<string> problems, string what)
    {
        if (w.Layers.Count > 0 && MessageBox.Show(this, $"Thay {w.Layers.Count} lớp của {w.Name} bằng {layers.Count} lớp vừa đọc?", "ZALDELIA CAD", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        _lGrid.CommitEdit(DataGridEditingUnit.Row, true);
        w.Layers.Clear();
        foreach (StructLayer l in layers)
            w.Layers.Add(new LayerRow { Code = l.Code.ToString(Inv), Rock = _rocks.NameOf(l.Code), Thickness = F(l.Thickness), Ash = F(l.Ash, "0.##"), Note = l.Note });
        _error.Text = "";
        Recalc(problems.Select(x => what + ": " + x).ToList());
    }

    /// <summary>
    /// Commits both grids, then parses every row; at the first invalid cell it writes the message
    /// to the error line and returns null, so Recalc, ExportExcel and Draw stop there.
    /// </summary>
    private StructSet? Collect()
    {
        _wGrid.CommitEdit(DataGridEditingUnit.Row, true);
        _lGrid.CommitEdit(DataGridEditingUnit.Row, true);
        StructSet s = new()
        {
            Seam = _seam.Text.Trim(), Scale = Scales[Math.Max(0, _scale.SelectedIndex)],
            Datum = (StructDatum)Math.Max(0, _datum.SelectedIndex), FromFloor = _fromFloor,
            LinkPartings = _linkPartings.IsChecked == true, DrawTable = _table.IsChecked == true,
            PartingCode = PartingCode(),
            TextHeight = AshSampleFile.Num(_text.Text, out double th) && th > 0 ? th : 2,
        };
        foreach (WorkRow wr in _works)
        {
            // The placeholder name is only used in messages; the StructWork keeps the trimmed name
            // even when it is empty.
            string name = wr.Name.Trim().Length > 0 ? wr.Name.Trim() : "(chưa tên)";
            // Checks stop at the first bad cell; the manual reserve thickness must be at least 0,
            // and Ak must be between 0 and 100.
            if (!Num(wr.RoofZ, "cao độ vách", name, out double? roof) || !Num(wr.FloorZ, "cao độ trụ", name, out double? floor)
                || !Num(wr.Reserve, "dày tính TL nhập tay", name, out double? tl, 0, double.MaxValue)
                || !Num(wr.Ash, "Ak vỉa", name, out double? seamAsh, 0, 100))
                return null;
            StructWork w = new()
            {
                Name = wr.Name.Trim(), Kind = SeamStructure.KindOf(wr.Kind), Tag = wr.Tag.Trim(),
                RoofZ = roof, FloorZ = floor, ThicknessOverride = tl, AshOverride = seamAsh,
                Note = wr.Note.Trim(), Origin = wr.Origin,
            };
            // The counter also counts skipped blank rows, so the row numbers in messages match the
            // grid.
            int row = 0;
            List<StructLayer> layers = new();
            foreach (LayerRow r in wr.Layers)
            {
                row++;
                // A row whose code, thickness and Ak are all blank is skipped, even if it has a
                // note.
                if (new[] { r.Code, r.Thickness, r.Ash }.All(x => x.Trim().Length == 0)) continue;
                if (SeamStructure.CodeOf(r.Code, _rocks, _coal, s.PartingCode) is not { } code)
                { _error.Text = $"{name} lớp {row}: mã đá \"{r.Code}\" không nhận ra."; return null; }
                // Thickness is required and must be above 0, so "0" or an empty cell next to a
                // code is rejected.
                if (!AshSampleFile.Num(r.Thickness, out double t) || t <= 0)
                { _error.Text = $"{name} lớp {row}: chiều dày phải là số > 0."; return null; }
                if (!Num(r.Ash, "Ak", $"{name} lớp {row}", out double? a, 0, 100)) return null;
                layers.Add(new StructLayer { Code = code, Thickness = t, Ash = a, Note = r.Note.Trim(), Extra = new(r.Extra) });
            }
            // SeamStructure.Ordered arranges the parsed layers using the current direction, the
            // same call ToRow uses when loading.
            w.Layers = SeamStructure.Ordered(layers, _fromFloor);
            s.Works.Add(w);
        }
        _error.Text = "";
        return s;
    }

    /// <summary>
    /// A blank cell is valid and gives null; a number inside [min, max] is returned; anything else,
    /// e.g. Ak "105" with max 100, sets the error text and returns false.
    /// </summary>
    private bool Num(string cell, string what, string name, out double? v, double min = double.MinValue, double max = double.MaxValue)
    {
        v = null;
        if (cell.Trim().Length == 0) return true;
        if (AshSampleFile.Num(cell, out double x) && x >= min && x <= max) { v = x; return true; }
        _error.Text = $"{name}: {what} \"{cell}\" không hợp lệ.";
        return false;
    }

    private void Recalc() => Recalc(null);

    /// <summary>
    /// Does nothing while loading; when Collect fails, the summaries from the last good pass stay
    /// and the error line explains why.
    /// </summary>
    private void Recalc(List<string>? extra)
    {
        if (_loading) return;
        // Rock names are refreshed from each code first (LayerRow raises PropertyChanged for
        // Rock); an unrecognized code keeps its previous name.
        foreach (WorkRow r in _works)
            foreach (LayerRow l in r.Layers)
                if (SeamStructure.CodeOf(l.Code, _rocks, _coal, PartingCode()) is { } code)
                    l.Rock = _rocks.NameOf(code);
        StructSet? s = Collect();
        if (s == null) return;
        _sums.Clear();
        List<StructSummary> sums = s.Works.Select(w => SeamStructure.Summarize(w, _rocks.IsCoal, s.FromFloor)).ToList();
        foreach (StructSummary r in sums)
            _sums.Add(new SumRow
            {
                Name = r.Name, Total = F(r.Total, "0.00"), Coal = F(r.Coal, "0.00"),
                Parting = $"{F(r.Parting, "0.00")} / {r.PartingCount}", Reserve = F(r.Reserve, "0.00"),
                Ratio = F(r.Ratio, "0.00"), Ash = F(r.Ash, "0.0"), Formula = r.Formula, Extra = ExtraText(r.Extra),
            });
        // The average row is added only when SeamStructure.Average returns a value, and its
        // formula column shows the number of works.
        if (SeamStructure.Average(sums) is { } avg)
            _sums.Add(new SumRow
            {
                Name = "Bình quân", Total = F(avg.Total, "0.00"), Coal = F(avg.Coal, "0.00"),
                Parting = F(avg.Parting, "0.00"), Reserve = F(avg.Reserve, "0.00"), Ratio = F(avg.K, "0.00"),
                Ash = F(avg.Ak, "0.0"), Formula = $"{sums.Count} công trình", Extra = ExtraText(SeamStructure.AverageExtra(sums)),
            });
        // The selected work's index also indexes sums, because Collect adds one work per row in
        // grid order and Summarize one summary per work.
        int sel = _wGrid.SelectedIndex;
        _current.Text = sel >= 0 && sel < sums.Count && sums[sel].Formula.Length > 0
            ? "Cấu tạo (" + (_fromFloor ? "trụ → vách" : "vách → trụ") + "): " + sums[sel].Formula
            : "Mỗi dòng một lớp (mã đá · dày · Ak). Dán bảng Excel (Ctrl+V) hoặc gõ công thức than(kẹp)than…, vd 0,85(0,12)1,40 rồi bấm \"Đọc công thức\".";
        // Messages from the caller (project or parser problems) come first, then the checks on
        // each work and on the whole set.
        List<string> problems = new();
        if (extra != null) problems.AddRange(extra);
        foreach (StructWork w in s.Works)
        {
            if (w.Layers.Count == 0) problems.Add(w.Name + ": chưa có lớp.");
            foreach (int c in w.Layers.Select(l => l.Code).Distinct().Where(c => _rocks.Find(c) == null))
                problems.Add($"{w.Name}: mã {c} không có trong bảng mã nham thạch.");
            if (w.Layers.Count > 0 && !w.Layers.Any(l => _rocks.IsCoal(l.Code)))
                problems.Add(w.Name + ": không có lớp than nào.");
        }
        // The true-elevation datum needs a roof Z for each work; a missing one is reported here.
        if (s.Datum == StructDatum.Elevation && s.Works.Any(w => w.RoofZ == null))
            problems.Add("Đường chuẩn cao độ thật: công trình chưa có Z vách đặt vách ở đường chuẩn.");
        if (s.Seam.Length == 0) problems.Add("Chưa có tên vỉa.");
        _notes.Text = problems.Count == 0 ? "Không có lỗi." : string.Join("\n", problems.Select(x => "• " + x));
    }

    /// <summary>
    /// Exports the same set Collect builds; a UserException from the writer is shown on the error
    /// line, and a successful export is reported in the notes.
    /// </summary>
    private void ExportExcel()
    {
        StructSet? s = Collect();
        if (s == null) return;
        if (s.Works.Count == 0) { _error.Text = "Chưa có công trình nào."; return; }
        Microsoft.Win32.SaveFileDialog dlg = new()
        {
            Title = "Xuất cấu tạo vỉa", Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = ("Cau tao via " + s.Seam + ".xlsx").Replace("  ", " "),
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            SeamStructureExcel.Write(dlg.FileName, s, _rocks);
            _error.Text = "";
            _notes.Text = "Đã xuất " + dlg.FileName;
        }
        catch (UserException ex) { _error.Text = ex.Message; }
    }

    /// <summary>
    /// Rejects a blank seam name or a set with no layers; X and Y are taken from the saved set with
    /// the same seam name (null when there is none), and setting DialogResult closes the modal
    /// window.
    /// </summary>
    private void Draw()
    {
        StructSet? s = Collect();
        if (s == null) return;
        if (s.Seam.Length == 0) { _error.Text = "Gõ tên vỉa trước khi vẽ."; return; }
        if (!s.Works.Any(w => w.Layers.Count > 0)) { _error.Text = "Chưa có công trình nào có lớp để vẽ."; return; }
        StructSet? old = _saved.FirstOrDefault(x => Same(x.Seam, s.Seam));
        s.X = old?.X;
        s.Y = old?.Y;
        _result = s;
        DialogResult = true;
    }

    /// <summary>
    /// Shows the dialog modally through AutoCAD and returns the collected set only when it was
    /// closed by Draw.
    /// </summary>
    public static StructSet? Show(GeoProject? p, string path, RockTable rocks, List<StructSet> saved, string seam)
    {
        SeamStructureDialog dlg = new(p, path, rocks, saved, seam);
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg) == true ? dlg._result : null;
    }

    /// <summary>Dựng nhanh một bộ cột cấu tạo để tự nghiệm (không hiển thị trên màn hình).</summary>
    internal static List<string> Probe(StructSet s, RockTable rocks)
    {
        // The constructor's Load already runs Recalc, so _sums holds the summaries at once,
        // including the average row when there is one.
        SeamStructureDialog dlg = new(null!, "", rocks, new List<StructSet> { s }, s.Seam);
        List<string> formulas = dlg._sums.Select(x => x.Formula).ToList();
        dlg.Close();
        return formulas;
    }

    /// <summary>
    /// Grid row for one work; every value stays as text until Collect parses it, and Origin passes
    /// through unchanged.
    /// </summary>
    public sealed class WorkRow
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = SeamStructure.KindNames[0];
        public string Tag { get; set; } = "";
        public string RoofZ { get; set; } = "";
        public string FloorZ { get; set; } = "";
        public string Reserve { get; set; } = "";
        public string Ash { get; set; } = "";
        public string Note { get; set; } = "";
        public string Origin { get; set; } = "nhập tay";
        public ObservableCollection<LayerRow> Layers { get; } = new();
    }

    /// <summary>
    /// Only Rock raises PropertyChanged, because Recalc changes it from code; the other properties
    /// are changed through the grid itself.
    /// </summary>
    public sealed class LayerRow : INotifyPropertyChanged
    {
        private string _rock = "";
        public string Code { get; set; } = "";
        public string Rock
        {
            get => _rock;
            set { _rock = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Rock))); }
        }
        public string Thickness { get; set; } = "";
        public string Ash { get; set; } = "";
        public string Note { get; set; } = "";
        /// <summary>
        /// Carried from loaded layers into StructLayer by Collect; layers from a paste or a formula
        /// start with it empty.
        /// </summary>
        public Dictionary<string, double> Extra { get; set; } = new();
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Summary values already formatted as text for the read-only summary grid.
    /// </summary>
    public sealed class SumRow
    {
        public string Name { get; set; } = "";
        public string Total { get; set; } = "";
        public string Coal { get; set; } = "";
        public string Parting { get; set; } = "";
        public string Reserve { get; set; } = "";
        public string Ratio { get; set; } = "";
        public string Ash { get; set; } = "";
        public string Formula { get; set; } = "";
        public string Extra { get; set; } = "";
    }
}
