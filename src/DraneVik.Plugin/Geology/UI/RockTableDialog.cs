/*
 * Edits the rock code table in a grid and returns a new validated RockTable, or null if the user
 * cancels. Fill turns a RockTable into string RockRows, sorted by code, for the grid. Read turns
 * the grid back into a RockTable, applying defaults for blank cells and checking ranges. The
 * table's own Check runs last. Save and Export both go through Read, so an invalid grid can
 * neither be saved nor written to disk. Default and Import go through Fill, so each one replaces
 * the whole grid.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using Microsoft.Win32;

namespace DraneVik.Plugin.Features.Geology.UI;

/// <summary>Dialog bảng mã nham thạch: lưới sửa ngay (mã, tên, mẫu tô, tỷ lệ, góc, màu ACI, tỷ
/// trọng, cờ than, hệ số nhân) + mặc định / nhập / xuất tệp JSON.</summary>
public sealed class RockTableDialog : Window
{
    /// <summary>
    /// Every field is a string so that invalid text can sit in the grid until Read; the initial
    /// values match the fallbacks Read uses for blank cells.
    /// </summary>
    public sealed class RockRow
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Pattern { get; set; } = "";
        public string Scale { get; set; } = "1";
        public string Angle { get; set; } = "0";
        public string Color { get; set; } = "7";
        public string Density { get; set; } = "";
        public bool Coal { get; set; }
        public string Factor { get; set; } = "1";
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    private readonly ObservableCollection<RockRow> _rows = [];
    private readonly DataGrid _grid;
    private readonly TextBlock _error = DlgUtil.Error();
    /// <summary>
    /// Set only when Save passes Read; Show returns it, so any other way of closing the window
    /// yields null.
    /// </summary>
    private RockTable? _result;

    private RockTableDialog(RockTable t)
    {
        DialogKit.ApplyTheme(this, "Bảng mã nham thạch", 960);
        // Fill runs before the grid is built; the grid binds to _rows afterwards and sees the rows
        // already filled.
        Fill(t);

        _grid = new DataGrid
        {
            ItemsSource = _rows, AutoGenerateColumns = false,
            CanUserAddRows = true, CanUserDeleteRows = true, Height = 340,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        // Each tuple is (header, bound property, width); a width of 0 means a star column that
        // takes the remaining space.
        foreach (var (header, p, w) in new[]
        {
            ("MÃ", nameof(RockRow.Code), 50.0),
            ("TÊN", nameof(RockRow.Name), 0),
            ("MẪU TÔ (pattern)", nameof(RockRow.Pattern), 130),
            ("TỶ LỆ", nameof(RockRow.Scale), 60),
            ("GÓC", nameof(RockRow.Angle), 50),
            ("MÀU (ACI)", nameof(RockRow.Color), 75),
            ("TỶ TRỌNG (t/m³)", nameof(RockRow.Density), 110),
            ("HỆ SỐ NHÂN k", nameof(RockRow.Factor), 95),
        })
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = header, Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star),
                Binding = new System.Windows.Data.Binding(p) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            });
        _grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "THAN", Width = 55,
            Binding = new System.Windows.Data.Binding(nameof(RockRow.Coal)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
        });

        var tools = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 10, 0, 0) };
        // Replaces every row with the defaults without any check; nothing reaches _result until
        // Save.
        tools.Children.Add(Btn("Mặc định", () => Fill(RockTable.Default())));
        tools.Children.Add(Btn("Nhập tệp…", Import));
        tools.Children.Add(Btn("Xuất tệp…", Export));
        var (ok, _, buttons) = DlgUtil.Buttons("Lưu");
        // Leaves the dialog open when Read returns null; Read has already put the message in
        // _error.
        ok.Click += (_, _) =>
        {
            var t = Read();
            if (t is null) return;
            _result = t;
            DialogResult = true;
        };

        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(DialogKit.Hint("Mã dùng trong tệp lỗ khoan (cột 4). Mẫu tô là tên pattern AutoCAD (SOLID, ANSI31, AR-SAND, GRAVEL…) — dùng khi tô nham thạch trên mặt cắt (ZALDELIA_DC_TONHAMTHACH, thiết đồ lỗ khoan). Tỷ trọng để tính tấn; để trống tới khi phòng có số liệu. Tick THAN cho các mã tính vào chiều dày than của vỉa. Hệ số nhân k (mặc định 1): khối lượng vỉa / nham thạch giữa các mặt cắt (ZALDELIA_DC_KLVIA) = V · k — vd hệ số quy đổi / tổn thất theo thiết kế được duyệt."));
        root.Children.Add(_grid);
        root.Children.Add(_error);
        var dock = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(tools, Dock.Left);
        dock.Children.Add(tools);
        dock.Children.Add(buttons);
        root.Children.Add(dock);
        Content = root;
    }

    /// <summary>
    /// Builds a toolbar button; the right margin spaces the buttons apart.
    /// </summary>
    private static Button Btn(string text, Action click)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Clears and reloads the rows in code order. A density of 0 is shown as blank, and Read maps a
    /// blank density back to 0, so the value round-trips.
    /// </summary>
    private void Fill(RockTable t)
    {
        _rows.Clear();
        foreach (var c in t.Codes.OrderBy(c => c.Code))
            _rows.Add(new RockRow
            {
                Code = c.Code.ToString(Inv), Name = c.Name, Pattern = c.Pattern,
                Scale = c.Scale.ToString("0.###", Inv), Angle = c.Angle.ToString("0.###", Inv),
                Color = c.Color.ToString(Inv), Density = c.Density > 0 ? c.Density.ToString("0.###", Inv) : "",
                Coal = c.Coal, Factor = c.Factor.ToString("0.####", Inv),
            });
    }

    private static bool N(string s, out double v) => Numbers.TryParse(s, out v);

    /// <summary>
    /// Builds the table from the grid, returning null with a message at the first bad row.
    /// </summary>
    private RockTable? Read()
    {
        // Commits the cell still being edited; otherwise its last value would be missing from
        // _rows.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        var t = new RockTable();
        // Counts every row, including skipped ones, so "Dòng 3" names the third row in the grid.
        var i = 0;
        foreach (var r in _rows)
        {
            i++;
            // A row with both code and name blank is skipped, such as a newly added row left
            // empty.
            if (r.Code.Trim().Length == 0 && r.Name.Trim().Length == 0) continue;
            if (!int.TryParse(r.Code.Trim(), NumberStyles.Integer, Inv, out var code))
            {
                _error.Text = $"Dòng {i}: mã phải là số nguyên.";
                return null;
            }
            var density = 0d;
            // Blank cells fall back to scale 1, angle 0 and colour 7. Colour must parse as a short
            // in 0–256, and density is optional but must be ≥ 0 when given. For example, scale "0"
            // fails, and colour "300" fails the range test.
            if (!N(r.Scale.Length == 0 ? "1" : r.Scale, out var scale) || scale <= 0
                || !N(r.Angle.Length == 0 ? "0" : r.Angle, out var angle)
                || !short.TryParse(r.Color.Trim().Length == 0 ? "7" : r.Color.Trim(), NumberStyles.Integer, Inv, out var color) || color is < 0 or > 256
                || (r.Density.Trim().Length > 0 && (!N(r.Density, out density) || density < 0)))
            {
                _error.Text = $"Mã {code}: tỷ lệ > 0, góc là số, màu 0–256, tỷ trọng ≥ 0.";
                return null;
            }
            // A blank factor means 1; zero and negative factors are rejected.
            if (!N(r.Factor.Trim().Length == 0 ? "1" : r.Factor, out var factor) || factor <= 0)
            {
                _error.Text = $"Mã {code}: hệ số nhân phải là số > 0 (mặc định 1).";
                return null;
            }
            t.Codes.Add(new RockCode
            {
                Code = code, Name = r.Name.Trim(),
                Pattern = r.Pattern.Trim().Length > 0 ? r.Pattern.Trim().ToUpperInvariant() : "SOLID",
                Scale = scale, Angle = angle, Color = color, Density = density, Coal = r.Coal,
                Factor = factor,
            });
        }
        // Runs the table-wide Check after all rows pass, and shows all of its messages at once,
        // joined by spaces.
        var errs = t.Check();
        if (errs is { Count: > 0 })
        {
            _error.Text = string.Join(" ", errs);
            return null;
        }
        return t;
    }

    /// <summary>
    /// On success the file's table replaces the grid; a file that gives null or no codes leaves the
    /// grid as it was.
    /// </summary>
    private void Import()
    {
        var o = new OpenFileDialog { Title = "Nhập bảng mã nham thạch", Filter = "Bảng mã ZALDELIA (*.json)|*.json" };
        if (o.ShowDialog(this) != true) return;
        try
        {
            var t = JsonSerializer.Deserialize<RockTable>(File.ReadAllText(o.FileName));
            if (t is null || t.Codes.Count == 0) { _error.Text = "Tệp không có mã nào."; return; }
            Fill(t);
            _error.Text = "";
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _error.Text = "Không đọc được tệp: " + ex.Message;
        }
    }

    private void Export()
    {
        // Exports what is in the grid now, and only when it passes the same checks as Save.
        var t = Read();
        if (t is null) return;
        var d = new SaveFileDialog { Title = "Xuất bảng mã nham thạch", Filter = "Bảng mã ZALDELIA (*.json)|*.json",
            FileName = "Bang ma nham thach.json" };
        if (d.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(d.FileName, JsonSerializer.Serialize(t,
                new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _error.Text = "Không ghi được: " + ex.Message;
        }
    }

    /// <summary>
    /// Opens the dialog modally on the table it is given; that table is only read through Fill, and
    /// edits come back only as the returned table.
    /// </summary>
    public static RockTable? Show(RockTable t)
    {
        var d = new RockTableDialog(t);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d);
        return d._result;
    }
}
