/*
 * Lets the user split a rectangular area, given by two corners, into square sheets of a fixed
 * ground size and tick which sheets to draw. A SheetState object fills the controls on opening.
 * Collect writes the controls back into it before the window closes, so the caller gets the scale,
 * sheet size, option flags and unticked sheet names along with the corners it already held. Fill
 * recomputes the sheet list through MapSheets.Cover whenever the scale or size changes, and
 * re-ticks rows from the saved Off set. Each action button validates through Collect, then Done
 * records which action closed the dialog, and Show returns that action with the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Trạng thái khung/tỷ lệ — giữ lại giữa các lần mở hộp thoại.</summary>
public sealed class SheetState
{
    /// <summary>
    /// Corner coordinates of the area. While any of the four is null, Fill shows a prompt and lists
    /// no sheets.
    /// </summary>
    public double? N0 { get; set; }
    public double? E0 { get; set; }
    public double? N1 { get; set; }
    public double? E1 { get; set; }
    /// <summary>
    /// Denominator of the scale, e.g. 1000 for 1:1000. Collect falls back to 1000 when no scale
    /// item is selected.
    /// </summary>
    public int Scale { get; set; } = 1000;
    public double Size { get; set; } = 500;
    public bool Grid { get; set; } = true;
    public bool Index { get; set; } = true;
    /// <summary>
    /// Names of the sheets the user unticked. Fill ticks every sheet whose name is not here, so the
    /// choices survive a recompute and a reopening.
    /// </summary>
    public HashSet<string> Off { get; set; } = new();
}

/// <summary>Mảnh bản đồ theo lưới km — vẽ khung + lưới toạ độ + ghi chú + sơ đồ ghép.</summary>
public sealed class MapSheetDialog : Window
{
    private readonly SheetState _s;
    private readonly TextBox _size = new() { Width = 70 };
    private readonly TextBlock _status;
    /// <summary>
    /// Items are strings made of "1:" followed by the denominator. The handlers strip the first two
    /// characters to get the number back.
    /// </summary>
    private readonly ComboBox _scale = new()
    {
        Width = 90,
        ItemsSource = SheetSpec.Scales.Select(x => "1:" + x).ToList(),
    };
    private readonly CheckBox _grid = new() { Content = "Lưới toạ độ (dấu + mỗi 10 cm giấy) + ghi chú", Margin = new Thickness(0, 0, 12, 0) };
    private readonly CheckBox _index = new() { Content = "Sơ đồ ghép mảnh" };
    private readonly System.Collections.ObjectModel.ObservableCollection<Row> _rows = new();
    /// <summary>
    /// Sheets from the last successful Cover call. Collect matches them to rows by name.
    /// </summary>
    private List<MapSheet> _all = new();
    private readonly TextBlock _info = GridKit.Summary();
    /// <summary>
    /// Action that closed the dialog. It is only set through Done, together with a true
    /// DialogResult.
    /// </summary>
    private SheetAction _action;
    public SheetState State => _s;
    /// <summary>Hộp thoại trả về khi nhấn nút — mảnh đã bỏ đánh dấu nằm ở <see cref="SheetState.Off"/>.</summary>
    public List<MapSheet> Chosen { get; } = new();

    private MapSheetDialog(SheetState s)
    {
        DialogKit.ApplyTheme(this, "Mảnh bản đồ — khung, lưới km", 780);
        SizeToContent = SizeToContent.Manual;
        Height = 640;
        ResizeMode = ResizeMode.CanResize;
        _s = s;
        // This is set before the SelectionChanged handler is attached. Opening therefore keeps the
        // saved size instead of the scale default, and Fill is not called before _status exists.
        _scale.SelectedItem = "1:" + s.Scale;
        _size.Text = GridKit.S(s.Size, 3);
        _grid.IsChecked = s.Grid;
        _index.IsChecked = s.Index;
        _scale.SelectionChanged += (_, _) =>
        {
            if (_scale.SelectedItem is string t)
            {
                // A scale change resets the side to that scale's default, e.g. "1:2000" gives
                // SheetSpec.Default(2000), and then recomputes the sheets.
                _size.Text = GridKit.S(SheetSpec.Default(int.Parse(t.Substring(2))).Size, 3);
                Fill();
            }
        };

        var head = new StackPanel();
        head.Children.Add(DialogKit.Hint(
            "Mảnh vuông theo lưới toạ độ, mặc định 50 × 50 cm trên giấy " +
            "(1:500 = 250 m … 1:5000 = 2,5 km), tên mảnh = toạ độ km góc Tây Nam. Danh pháp chuẩn " +
            "Thông tư 68/2015 chưa làm — chờ phòng cho cách đánh số. Khung trong là polyline kín " +
            "(layer TD-KHUNG_MANH) — dùng được cho In ấn."));
        head.Children.Add(GridKit.Wrap(
            DialogKit.Label("Tỷ lệ "), _scale, DialogKit.Label("   Cạnh mảnh ngoài thực địa (m) "), _size, GridKit.Gap(),
            GridKit.Btn("Tính lại", Fill)));
        head.Children.Add(GridKit.Wrap(
            GridKit.Btn("Chọn vùng (2 góc)…", () => { if (Collect()) Done(SheetAction.PickArea); }),
            GridKit.Btn("Theo phạm vi bản vẽ", () => { if (Collect()) Done(SheetAction.Extents); }),
            GridKit.Gap(), _grid, _index));
        head.Children.Add(_info);

        var grid = new DataGrid
        {
            ItemsSource = _rows, AutoGenerateColumns = false, CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        // PropertyChanged makes a tick reach Row.Use at once, without leaving the cell, so Collect
        // sees it.
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "VẼ", Binding = new System.Windows.Data.Binding(nameof(Row.Use)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = 40 });
        grid.Columns.Add(new DataGridTextColumn { Header = "TÊN MẢNH", Binding = new System.Windows.Data.Binding(nameof(Row.Name)), IsReadOnly = true, Width = 160 });
        grid.Columns.Add(new DataGridTextColumn { Header = "X GÓC TÂY NAM", Binding = new System.Windows.Data.Binding(nameof(Row.N0)), IsReadOnly = true, Width = 140 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Y GÓC TÂY NAM", Binding = new System.Windows.Data.Binding(nameof(Row.E0)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

        // status is the shared message line, and feet is the right-aligned button row that this
        // dialog appends to.
        var (foot, feet, status) = SurveyDialogKit.Foot(this, "td.manhbando");
        _status = status;
        // Row raises no change notifications, so the grid must be refreshed to show the new ticks.
        feet.Children.Add(GridKit.Btn("Chọn hết", () => { foreach (var r in _rows) r.Use = true; grid.Items.Refresh(); }));
        feet.Children.Add(GridKit.Btn("Bỏ hết", () => { foreach (var r in _rows) r.Use = false; grid.Items.Refresh(); }));
        feet.Children.Add(SurveyDialogKit.Primary("Vẽ khung các mảnh đã chọn", () =>
        {
            // Draw closes the dialog only when at least one row is ticked.
            if (!Collect()) return;
            if (Chosen.Count > 0) Done(SheetAction.Draw);
            else _status.Text = "Chưa chọn mảnh nào.";
        }));
        feet.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });

        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        // The grid is added last so the DockPanel gives it all the space left between head and
        // foot.
        root.Children.Add(head); root.Children.Add(foot); root.Children.Add(grid);
        Content = root;
        Fill();
    }

    /// <summary>Mở hộp thoại; trả về thao tác đã chọn cùng hộp thoại (null khi đóng).</summary>
    public static (SheetAction Action, MapSheetDialog? Dialog) Show(SheetState s)
    {
        var w = new MapSheetDialog(s);
        // The Close button or the window frame leaves DialogResult not true, which maps to
        // SheetAction.Close with no dialog.
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w) != true ? (SheetAction.Close, null) : (w._action, w);
    }

    private void Done(SheetAction a)
    {
        _action = a;
        // Setting DialogResult closes the modal window.
        DialogResult = true;
    }
    private void Fill()
    {
        _status.Text = "";
        var b = new List<string>();
        // Parse errors from GridKit.Num collect in b, and a null result falls back to 500 m.
        double size = GridKit.Num(_size.Text, "Cạnh mảnh", b) ?? 500;
        // On a bad size the previous rows stay on screen.
        if (b.Count > 0 || size <= 0) { _status.Text = "Cạnh mảnh không hợp lệ."; return; }
        if (_s.N0 is not { } n0 || _s.E0 is not { } e0 || _s.N1 is not { } n1 || _s.E1 is not { } e1)
        {
            _info.Text = "Chưa có vùng — bấm \"Chọn vùng (2 góc)…\" hoặc \"Theo phạm vi bản vẽ\".";
            _rows.Clear(); return;
        }
        // The message of Cover's ArgumentException is shown, and the previous rows remain.
        try { _all = MapSheets.Cover(n0, e0, n1, e1, size); }
        catch (ArgumentException x) { _status.Text = x.Message; return; }
        _rows.Clear();
        foreach (var m in _all)
            _rows.Add(new Row { Use = !_s.Off.Contains(m.Name), Name = m.Name, N0 = DialogKit.F(m.N0, 1), E0 = DialogKit.F(m.E0, 1) });
        _info.Text = $"Vùng X {n0:0} – {n1:0}, Y {e0:0} – {e1:0} → {_all.Count} mảnh {size:0} × {size:0} m.";
    }
    private bool Collect()
    {
        var b = new List<string>();
        double size = GridKit.Num(_size.Text, "Cạnh mảnh", b) ?? 500;
        if (b.Count > 0 || size <= 0) { _status.Text = b.Count > 0 ? string.Join("; ", b) : "Cạnh mảnh không hợp lệ."; return false; }
        _s.Scale = _scale.SelectedItem is string t ? int.Parse(t.Substring(2)) : 1000;
        _s.Size = size; _s.Grid = _grid.IsChecked == true; _s.Index = _index.IsChecked == true;
        // Off is replaced as a whole, so unticked names from an earlier area are dropped.
        _s.Off = _rows.Where(r => !r.Use).Select(r => r.Name).ToHashSet();
        Chosen.Clear();
        // Keeps the order of _all. A sheet with no row of the same name is left out.
        Chosen.AddRange(_all.Where(m => _rows.FirstOrDefault(r => r.Name == m.Name)?.Use == true));
        return true;
    }

    /// <summary>Dòng bảng mảnh.</summary>
    public sealed class Row
    {
        public bool Use { get; set; } = true;
        public string Name { get; set; } = "";
        public string N0 { get; set; } = "";
        public string E0 { get; set; } = "";
    }
}
