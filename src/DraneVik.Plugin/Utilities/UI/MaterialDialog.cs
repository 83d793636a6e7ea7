/*
 * Shows a modal takeoff dialog over a set of selected blocks. The constructor fills the controls
 * from a settings object. Regroup rebuilds the grid rows by asking BlockCount to group the blocks
 * under the chosen attribute, and the grid then edits those row objects directly. On OK, Ok
 * validates the inputs, writes them back into that same settings object and merges edited names
 * and units into its alias table. Show then returns the object with every row, ticked or not; a
 * cancel returns null.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.Utilities.Logic;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Utilities.UI;

/// <summary>
/// Thống kê vật tư từ block: đếm block chọn được, gọi tên, rồi đưa ra bảng hoặc Excel.
/// </summary>
public sealed class MaterialDialog : Window
{
    private readonly IReadOnlyList<BlockItem> _items;
    private readonly MaterialSettings _s;
    private readonly ObservableCollection<MaterialRow> _rows = new();
    /// <summary>
    /// Sentinel shown as the first combo entry. KeyTag turns it into an empty tag, which means rows
    /// are grouped by block name only.
    /// </summary>
    private const string NoKey = "(không — chỉ theo tên block)";

    private readonly ComboBox _key = new() { Width = 220 };
    private readonly TextBox _title = UKit.Box("", 300), _height = UKit.Box("2.5", 70), _unit = UKit.Box("cái", 70);
    private readonly CheckBox _table = UKit.Check("Chèn bảng vào bản vẽ", false);
    private readonly CheckBox _excel = UKit.Check("Xuất Excel", false), _open = UKit.Check("Mở Excel sau khi xuất", false);
    private readonly TextBlock _sum = DialogKit.Styled(new TextBlock { Margin = new Thickness(0, 4, 0, 0) }, "Zaldelia.Label");

    /// <summary>Kết quả sau OK: thiết lập đã chỉnh + các dòng.</summary>
    public MaterialSettings Result => _s;
    /// <summary>
    /// Holds every row, including unticked ones, so callers must filter on Use themselves.
    /// </summary>
    public IReadOnlyList<MaterialRow> Rows => _rows;

    private MaterialDialog(IReadOnlyList<BlockItem> items, MaterialSettings s)
    {
        DialogKit.ApplyTheme(this, "Thống kê vật tư (block)", 760);
        _items = items;
        _s = s;
        var tags = BlockCount.Tags(items);
        _key.Items.Add(NoKey);
        foreach (var t in tags) _key.Items.Add(t);
        // A stored tag is matched without regard to case. If no selected block carries it, the
        // combo falls back to the sentinel.
        _key.SelectedItem = tags.FirstOrDefault(t => string.Equals(t, s.KeyTag, StringComparison.OrdinalIgnoreCase)) ?? NoKey;
        _title.Text = s.Title;
        // A stored height of zero or less is replaced by 2.5 so the field starts with a positive
        // value.
        _height.Text = UKit.F(s.TextHeight > 0 ? s.TextHeight : 2.5);
        _unit.Text = string.IsNullOrWhiteSpace(s.DefaultUnit) ? "cái" : s.DefaultUnit;
        _table.IsChecked = s.InsertTable;
        _excel.IsChecked = s.ExportExcel;
        _open.IsChecked = s.OpenExcel;

        var head = new StackPanel();
        head.Children.Add(DialogKit.Hint($"{items.Count} block đã chọn. Tick dòng cần đưa vào bảng; sửa tên hiển thị, đơn vị, ghi chú ngay trong bảng (tên / đơn vị được nhớ cho lần sau)."));
        head.Children.Add(DialogKit.Form(200, ("Gom thêm theo thuộc tính", _key), ("Đơn vị mặc định", _unit)));

        var grid = new DataGrid
        {
            ItemsSource = _rows, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column, Height = 300, Margin = new Thickness(0, 6, 0, 0),
        };
        grid.Columns.Add(Col(new DataGridCheckBoxColumn(), "✓", nameof(MaterialRow.Use), 34));
        grid.Columns.Add(Col(new DataGridTextColumn(), "BLOCK", nameof(MaterialRow.Block), 120, true));
        grid.Columns.Add(Col(new DataGridTextColumn(), "KHÓA", nameof(MaterialRow.Key), 80, true));
        grid.Columns.Add(Col(new DataGridTextColumn(), "TÊN HIỂN THỊ", nameof(MaterialRow.Display), 0));
        grid.Columns.Add(Col(new DataGridTextColumn(), "ĐƠN VỊ", nameof(MaterialRow.Unit), 70));
        grid.Columns.Add(Col(new DataGridTextColumn(), "SỐ LƯỢNG", nameof(MaterialRow.Count), 75, true));
        grid.Columns.Add(Col(new DataGridTextColumn(), "GHI CHÚ", nameof(MaterialRow.Note), 120));

        var all = new Button { Content = "Tick hết", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 4, 6, 0) };
        var none = new Button { Content = "Bỏ tick hết", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 4, 6, 0) };
        all.Click += (_, _) => SetAll(true);
        none.Click += (_, _) => SetAll(false);
        var bar = UKit.Wrap(all, none, _sum);

        var foot = new StackPanel();
        foot.Children.Add(DialogKit.Section("ĐẦU RA"));
        foot.Children.Add(DialogKit.Form(200, ("Tiêu đề bảng", _title), ("Cao chữ bảng (đv bản vẽ)", _height)));
        foot.Children.Add(UKit.Wrap(_table, _excel, _open));

        var body = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        body.Children.Add(head);
        body.Children.Add(foot);
        body.Children.Add(bar);
        body.Children.Add(grid);

        // The handler is attached after the initial selection is set, so that assignment does not
        // regroup. The explicit call below builds the first rows exactly once.
        _key.SelectionChanged += (_, _) => Regroup();
        Regroup();
        // Ok is passed as the confirm callback; it reports each problem through the status text
        // block it receives and returns false to reject.
        UKit.Frame(this, body, "Đồng ý", Ok);
    }

    private string KeyTag => _key.SelectedItem is string k && k != NoKey ? k : "";

    /// <summary>Tính lại các dòng từ block đã chọn theo thuộc tính gom thêm.</summary>
    private void Regroup()
    {
        _rows.Clear();
        // Rebuilding discards edits typed into the grid, since rows come fresh from
        // BlockCount.Group with the stored aliases. A blank default unit falls back to cái. The
        // unit is read here and in Ok only, so changing it affects rows only on the next regroup.
        foreach (var r in BlockCount.Group(_items, KeyTag, _s.Aliases, _unit.Text.Trim().Length > 0 ? _unit.Text.Trim() : "cái"))
            _rows.Add(r);
        // Example: three rows counting 4, 2 and 1 show 3 rows and a total of 7 blocks.
        _sum.Text = $"   {_rows.Count} dòng, tổng {_rows.Sum(r => r.Count)} block.";
    }

    private void SetAll(bool on)
    {
        // Removing and re-adding the same row objects makes the grid rebuild its rows and re-read
        // each Use flag. Names, units and notes typed earlier stay on the objects.
        var list = _rows.ToList();
        foreach (var r in list) r.Use = on;
        _rows.Clear();
        foreach (var r in list) _rows.Add(r);
    }

    private bool Ok(TextBlock status)
    {
        // All checks run before any setting is written, so a rejected OK leaves the settings
        // object as it was.
        if (!UKit.Num(_height, out double h) || h <= 0) { status.Text = "Cao chữ bảng phải là số dương."; return false; }
        if (_table.IsChecked != true && _excel.IsChecked != true) { status.Text = "Chọn ít nhất một đầu ra: chèn bảng hoặc xuất Excel."; return false; }
        if (!_rows.Any(r => r.Use)) { status.Text = "Chưa tick dòng nào."; return false; }
        _s.KeyTag = KeyTag;
        _s.Title = _title.Text.Trim();
        _s.TextHeight = h;
        _s.DefaultUnit = _unit.Text.Trim().Length > 0 ? _unit.Text.Trim() : "cái";
        _s.InsertTable = _table.IsChecked == true;
        _s.ExportExcel = _excel.IsChecked == true;
        _s.OpenExcel = _open.IsChecked == true;
        // Nhớ tên / đơn vị người dùng sửa để lần sau chọn cùng tên ra đúng cách viết đó.
        var aliases = new Dictionary<string, MaterialAlias>(StringComparer.OrdinalIgnoreCase);
        if (_s.Aliases != null) foreach (var kv in _s.Aliases) aliases[kv.Key] = kv.Value;
        BlockCount.Remember(_rows, aliases, _s.DefaultUnit);
        _s.Aliases = aliases;
        return true;
    }

    /// <summary>Mở hộp thoại; trả các dòng kèm thiết lập, hoặc null nếu huỷ.</summary>
    public static (MaterialSettings S, List<MaterialRow> Rows)? Show(IReadOnlyList<BlockItem> items, MaterialSettings s)
    {
        var dlg = new MaterialDialog(items, s);
        // The window result must be exactly true; false and null both count as cancel and give
        // null.
        return AcApp.ShowModalWindow(dlg) == true ? (dlg.Result, dlg.Rows.ToList()) : null;
    }

    internal static DataGridBoundColumn Col(DataGridBoundColumn c, string h, string p, double w, bool ro = false)
    {
        c.Header = h;
        // The binding pushes each edit to the row as it is typed, so values in a cell still being
        // edited are already on the row when Ok reads them.
        c.Binding = new System.Windows.Data.Binding(p) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged };
        // A width of zero or less gives a star column that takes the remaining space, as the
        // display-name column does.
        c.Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star);
        c.IsReadOnly = ro;
        return c;
    }
}
