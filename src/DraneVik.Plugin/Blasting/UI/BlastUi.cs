/*
 * Builds the WPF pieces the blasting dialogs share: the themed window, labels, boxes, button rows,
 * grids over observable collections, number formatting and parsing with the invariant culture,
 * and the Excel export of a site's tables.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ClosedXML.Excel;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.Blasting.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Blasting.UI;

/// <summary>Hỗ trợ dựng hộp thoại Bãi nổ (theme Zaldelia.*, lưới, nút, số, xuất Excel).</summary>
internal static class BlastUi
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Cửa sổ theo theme, kéo giãn được, cỡ ban đầu width × height.</summary>
    public static void Theme(Window w, string title, double width, double height)
    {
        DialogKit.ApplyTheme(w, title, width);
        w.SizeToContent = SizeToContent.Manual;
        w.Height = height;
        w.ResizeMode = ResizeMode.CanResize;
    }

    public static TextBox Box(double width, string text = "") => new() { Width = width, Text = text, VerticalAlignment = VerticalAlignment.Center };
    public static TextBlock Lbl(string text) => DialogKit.Label(text);
    public static TextBlock Hint(string text) => DialogKit.Hint(text);
    public static TextBlock Section(string text) => DialogKit.Section(text);
    public static TextBlock Status() => DlgUtil.Error();

    /// <summary>Một hàng ngang các điều khiển.</summary>
    public static StackPanel Row(params UIElement[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var i in items) p.Children.Add(i);
        return p;
    }

    /// <summary>Hàng nút cuối hộp thoại, căn phải.</summary>
    public static StackPanel Bar(params UIElement[] buttons)
    {
        var p = Row(buttons);
        p.HorizontalAlignment = HorizontalAlignment.Right;
        p.Margin = new Thickness(0, 10, 0, 0);
        return p;
    }

    /// <summary>Khung hộp thoại: top ở trên, bottom ở dưới, fill chiếm phần giữa.</summary>
    public static void Layout(Window w, UIElement top, UIElement bottom, UIElement fill)
    {
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(bottom);
        root.Children.Add(fill);
        w.Content = root;
    }

    public static Button Btn(string text, Action click, string? tip = null)
    {
        var b = new Button { Content = text, ToolTip = tip, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(8, 0, 0, 0) };
        b.Click += (_, _) => click();
        return b;
    }

    public static Button Primary(string text, Action click) => DialogKit.Styled(Btn(text, click), "Zaldelia.Primary");

    public static Button Cancel() => new() { Content = "Hủy", IsCancel = true, Padding = new Thickness(18, 5, 18, 5), Margin = new Thickness(8, 0, 0, 0) };

    /// <summary>Lưới nhiều dòng chọn; thêm / xoá dòng bằng nút của hộp thoại.</summary>
    public static DataGrid MakeGrid<T>(ObservableCollection<T> rows, bool readOnly) => new()
    {
        ItemsSource = rows,
        AutoGenerateColumns = false,
        IsReadOnly = readOnly,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        SelectionMode = DataGridSelectionMode.Extended,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        Margin = new Thickness(0, 6, 0, 0),
    };

    /// <summary>Cột chữ; width 0 = chia phần còn lại.</summary>
    public static void Col(DataGrid g, string header, string prop, double width = 0, bool readOnly = false, string? tip = null) =>
        g.Columns.Add(new DataGridTextColumn
        {
            Header = Header(header, tip),
            Binding = new Binding(prop) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
            Width = Width(width),
            IsReadOnly = readOnly,
        });

    public static void Check(DataGrid g, string header, string prop, double width, string? tip = null) =>
        g.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = Header(header, tip),
            Binding = new Binding(prop) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
            Width = Width(width),
        });

    private static object Header(string text, string? tip) => tip == null ? text : new TextBlock { Text = text, ToolTip = tip };

    private static DataGridLength Width(double w) => w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star);

    /// <summary>Số theo InvariantCulture; null → chuỗi rỗng.</summary>
    public static string F(double? v, string fmt = "0.###") => v?.ToString(fmt, Inv) ?? "";

    /// <summary>
    /// Đọc số ở ô: ô trống trả <paramref name="old"/>; không đọc được thì thêm lỗi và trả
    /// <paramref name="old"/> — keepOnError giữ chữ đã gõ để sửa, không thì ô về lại số cũ.
    /// </summary>
    public static double Num(TextBox box, string name, double old, List<string> errors, bool keepOnError = false)
    {
        var t = box.Text.Trim();
        if (t.Length == 0) return old;
        if (BlastPaste.Num(t, out var v)) return v;
        errors.Add($"{name}: \"{t}\" không phải số");
        if (!keepOnError) box.Text = F(old);
        return old;
    }

    /// <summary>
    /// Xuất bảng của bãi nổ ra Excel (một sheet, các bảng xếp dọc): "Lỗ khoan", "Thứ tự nổ",
    /// "Thiết kế – thực hiện", "Lượng thuốc nổ". Trả dòng trạng thái; rỗng khi huỷ chọn tệp.
    /// </summary>
    public static string ExportExcel(Window owner, BlastSite s, string what)
    {
        var path = SurveyDialogKit.SaveFile(owner, "Xuất Excel — " + what, $"{s.Name} - {what}.xlsx", "Excel (*.xlsx)|*.xlsx");
        if (path == null) return "";
        List<BlastTable> tables = what switch
        {
            "Thứ tự nổ" => BlastTables.Timing(s, BlastTiming.Compute(s), BlastCharge.Compute(s)),
            "Thiết kế – thực hiện" => BlastTables.Depth(s),
            "Lượng thuốc nổ" => BlastTables.Charge(s, BlastCharge.Compute(s)),
            _ => [Holes(s)],
        };
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet(what);
        int r = 1;
        foreach (var t in tables)
        {
            ws.Cell(r, 1).Value = t.Title;
            ws.Cell(r, 1).Style.Font.Bold = true;
            ws.HeaderRow(r + 1, t.Header);
            for (int i = 0; i < t.Rows.Count; i++)
                for (int c = 0; c < t.Rows[i].Length; c++) ws.Cell(r + 2 + i, c + 1).Value = t.Rows[i][c];
            ws.Grid(r + 1, r + 1 + t.Rows.Count, t.Header.Length);
            r += t.Rows.Count + 2;
            if (t.Note != null) ws.Cell(r++, 1).Value = t.Note;
            r++;
        }
        wb.Save(path);
        return "Đã xuất " + path;
    }

    /// <summary>Danh sách lỗ theo cột dán (tiêu đề nhận lại được khi dán ngược vào bãi nổ).</summary>
    private static BlastTable Holes(BlastSite s)
    {
        HoleField[] cols = [.. BlastPaste.DefaultOrder, HoleField.Row, HoleField.InHole];
        return new BlastTable("DANH SÁCH LỖ KHOAN · BÃI NỔ " + s.Name.ToUpperInvariant(),
            cols.Select(BlastPaste.Title).ToArray(),
            s.Holes.Select(h => { var row = HoleRow.From(h); return cols.Select(row.Get).ToArray(); }).ToList(), null);
    }
}
