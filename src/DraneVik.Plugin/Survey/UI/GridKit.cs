/*
 * Builds the WPF pieces that survey tabs assemble: data grids, layout grids, point pickers and
 * text parsers. Table creates bound text-column grids, and only editable ones get EditKeys, which
 * handles Tab wrapping and multi-cell paste. RunTable and CheckTable are fixed-column versions of
 * Table. Angles, Nums, Num and Ang turn user text into numbers, append a message to the caller's
 * error list for each bad entry, and keep going. S, Join, JoinAng and Dotted format values back to
 * text. Point and HeightPoint copy coordinates or heights from a control-point catalog when a
 * typed or chosen name matches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;
using TextBox = System.Windows.Controls.TextBox;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>
/// Bộ dựng giao diện WPF dùng chung cho các tab đo đạc: lưới nhập liệu, bảng kiểm tra, ô chọn điểm.
/// </summary>
internal static class GridKit
{
    /// <summary>
    /// Formatting with the invariant culture makes the decimal separator always '.', which the
    /// trimming in S relies on.
    /// </summary>
    public static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static Button Btn(string text, Action click)
    {
        var b = new Button
        {
            Content = text,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 0),
        };
        // The handler ignores sender and event args and just runs the callback.
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Lưới có cột định sẵn; khi cho sửa thì gắn phím Tab/Ctrl+V.</summary>
    public static DataGrid Table<T>(ObservableCollection<T> rows, bool ro, params (string Header, string Prop, double Width)[] cols)
    {
        // A Width of zero or less gives a star column that shares the leftover space.
        // PropertyChanged binding writes each keystroke to the row object, not only when the cell
        // loses focus.
        var g = new DataGrid
        {
            ItemsSource = rows,
            AutoGenerateColumns = false,
            IsReadOnly = ro,
            CanUserAddRows = !ro, CanUserDeleteRows = !ro,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        if (!ro) EditKeys(g, rows);
        foreach (var (h, p, w) in cols)
            g.Columns.Add(new DataGridTextColumn
            {
                Header = h,
                Binding = new Binding(p) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        return g;
    }

    /// <summary>
    /// Điều hướng và dán cho lưới:
    ///  • Tab ở ô cuối dòng → chuyển sang ô đầu của dòng sau
    ///  • Ctrl+V với nhiều dòng/cột (Excel, Notepad) → dán theo tab và xuống dòng, thêm dòng khi thiếu
    /// </summary>
    private static void EditKeys<T>(DataGrid g, ObservableCollection<T> rows)
    {
        // Scrolling and UpdateLayout come first so the target row's cells exist. Otherwise
        // GetCellContent can return null for a row that was scrolled out of view, and focus would
        // not move.
        void Goto(object item, int col)
        {
            g.ScrollIntoView(item); g.UpdateLayout();
            g.SelectedItem = item;
            g.CurrentCell = new DataGridCellInfo(item, g.Columns[col]);
            if (g.Columns[col].GetCellContent(item)?.Parent is DataGridCell cell) cell.Focus();
        }
        g.PreviewKeyDown += (_, e) =>
        {
            var mods = Keyboard.Modifiers;
            if (e.Key == Key.Tab && mods == ModifierKeys.None
                && g.CurrentCell.Column is { } cc && cc.DisplayIndex == g.Columns.Count - 1
                && g.CurrentCell.Item is { } cur)
            {
                // Commits the pending row edit so typed values reach the source before the cursor
                // leaves the row.
                g.CommitEdit(DataGridEditingUnit.Row, true);
                int i = g.Items.IndexOf(cur);
                // If the new-row placeholder is not found, it counts as the slot after the last
                // data row. Tab on the final row then has nowhere to go, but the key is still
                // swallowed.
                if (i < 0 && cur == CollectionView.NewItemPlaceholder) i = g.Items.Count - 2;
                if (i >= 0 && i + 1 < g.Items.Count) Goto(g.Items[i + 1], g.Columns.IndexOf(g.ColumnFromDisplayIndex(0)));
                e.Handled = true; return;
            }
            if (e.Key == Key.V && mods == ModifierKeys.Control && Clipboard.ContainsText())
            {
                string text = Clipboard.GetText();
                if (!text.Contains('\n') && !text.Contains('\t')) return;   // một ô: để DataGrid tự dán
                // The pending edit is committed first so it cannot overwrite pasted values
                // afterwards.
                g.CommitEdit(DataGridEditingUnit.Row, true);
                // DisplayIndex can be -1, so it is clamped to the first column.
                int start = Math.Max(0, g.CurrentCell.Column?.DisplayIndex ?? 0);
                var cols = g.Columns.OrderBy(x => x.DisplayIndex).ToList();
                // Starting on the placeholder or on an unknown item makes the paste begin at the
                // end, appending rows.
                int r0 = g.CurrentCell.Item is T a ? rows.IndexOf(a) : rows.Count;
                if (r0 < 0) r0 = rows.Count;
                // Example: at row 2, column 1, the text "a\tb\nc" writes a and b into row 2
                // columns 1–2 and c into row 3 column 1. Blank lines are dropped, and cells past
                // the last column are ignored.
                var lines = text.Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).ToList();
                for (int li = 0; li < lines.Count; li++)
                {
                    // Appending relies on T having a parameterless constructor.
                    if (r0 + li >= rows.Count) { if (!g.CanUserAddRows) break; rows.Add(Activator.CreateInstance<T>()); }
                    var row = rows[r0 + li];
                    var vals = lines[li].Split('\t');
                    // Only writable string properties behind editable text columns receive values.
                    // The read-only check runs at paste time, so columns made read-only after
                    // Table returns are skipped too.
                    for (int c = 0; c < vals.Length && start + c < g.Columns.Count; c++)
                        if (cols[start + c] is DataGridTextColumn tc && !tc.IsReadOnly && tc.Binding is Binding b
                            && typeof(T).GetProperty(b.Path.Path) is { } p && p.CanWrite && p.PropertyType == typeof(string))
                            p.SetValue(row, vals[c].Trim());
                }
                // Refresh redraws the rows, so values written through reflection appear even when
                // T raises no change notifications.
                g.Items.Refresh();
                e.Handled = true;
            }
        };
    }

    /// <summary>Lưới 3 cột ĐẠI LƯỢNG / LẦN 1 / LẦN 2; cột đầu chỉ đọc, không thêm/xoá dòng.</summary>
    public static DataGrid RunTable(ObservableCollection<QRow> rows)
    {
        var g = Table(rows, ro: false, ("ĐẠI LƯỢNG", "Label", 330), ("LẦN 1", "V1", 0), ("LẦN 2", "V2", 0));
        // The rows are a fixed set supplied by the caller, so the user cannot add or delete them.
        g.CanUserAddRows = g.CanUserDeleteRows = false;
        g.Columns[0].IsReadOnly = true;
        return g;
    }

    /// <summary>
    /// Unlike Nums, these separators leave out the space.
    /// </summary>
    private static string[] Tokens(string s) => TextSplit.SplitTrim(s ?? "", new[] { ';', '|', '\n', '\r', '\t' }, true);

    public static List<double> Angles(string s, string what, List<string> err)
    {
        var list = new List<double>();
        foreach (var t in Tokens(s))
        {
            if (Angle.TryParse(t, out var v)) list.Add(v);
            else err.Add(what + ": góc \"" + t + "\" không đọc được");
        }
        return list;
    }

    /// <summary>
    /// Space also separates numbers here. Each token that CoordSystemDialog.Num rejects adds one
    /// message, and the number is skipped.
    /// </summary>
    public static List<double> Nums(string s, string what, List<string> err)
    {
        var list = new List<double>();
        foreach (var t in TextSplit.SplitTrim(s ?? "", new[] { ';', '|', ' ', '\n', '\r', '\t' }, true))
        {
            if (CoordSystemDialog.Num(t, out var v)) list.Add(v);
            else err.Add(what + ": số \"" + t + "\" không đọc được");
        }
        return list;
    }

    public static double? Num(string s, string what, List<string> err)
    {
        // Blank input means "not given": it returns null without an error. Invalid input also
        // returns null, but it adds a message, so callers tell the two cases apart by the error
        // list.
        if ((s ?? "").Trim().Length == 0) return null;
        if (CoordSystemDialog.Num(s, out var v)) return v;
        err.Add(what + ": \"" + s + "\" không phải số");
        return null;
    }

    public static double? Ang(string s, string what, List<string> err)
    {
        if ((s ?? "").Trim().Length == 0) return null;
        if (Angle.TryParse(s, out var v)) return v;
        err.Add(what + ": góc \"" + s + "\" không đọc được");
        return null;
    }

    /// <summary>Số với tối đa d chữ số thập phân, bỏ số 0 thừa; rỗng khi không có giá trị.</summary>
    public static string S(double? v, int d = 3)
    {
        if (v is not { } x) return "";
        // Example: 12.5 with d=3 formats as "12.500" and trims to "12.5". 7 gives "7.000", then
        // "7.", then "7". A d below 1 still keeps one decimal place before trimming.
        var t = x.ToString("0." + new string('0', Math.Max(1, d)), Inv);
        return t.Contains('.') ? t.TrimEnd('0').TrimEnd('.') : t;
    }

    /// <summary>
    /// Numbers are joined with "; ", which is one of the separators Tokens and Nums split on.
    /// </summary>
    public static string Join(IEnumerable<double> v, int d = 4) => string.Join("; ", v.Select(x => S(x, d)));

    public static string JoinAng(IEnumerable<double> v) => string.Join("; ", v.Select(x => Angle.ToDotted(x, 1)));

    public static string Dotted(double? v) => v is { } x ? Angle.ToDotted(x, 1) : "";

    /// <summary>Bảng kết quả kiểm tra: CHỈ TIÊU | TRỊ THỰC | GIỚI HẠN | KẾT LUẬN | CĂN CỨ.</summary>
    public static DataGrid CheckTable(ObservableCollection<CheckRow> rows)
    {
        // Read-only, so EditKeys is not attached and no rows can be added.
        var g = Table(rows, ro: true,
            ("CHỈ TIÊU", "Item", 0), ("TRỊ THỰC", "Value", 150), ("GIỚI HẠN", "Limit", 150), ("KẾT LUẬN", "Verdict", 75), ("CĂN CỨ", "Clause", 130));
        g.Columns[0].MinWidth = 300;
        return g;
    }

    /// <summary>Trên: ô nhập bên trái, tóm tắt bên phải; dưới: bảng kiểm tra.</summary>
    public static Grid InputSummaryChecks(UIElement input, TextBlock summary, UIElement checks)
    {
        // Column 0 holds the input, because it has no column set. There is an 8 px gap, and the
        // summary scrolls in column 2 at a width ratio of 1.1 to 1.
        var top = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(8) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            },
        };
        var sv = new ScrollViewer { Content = summary, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(sv, 2);
        top.Children.Add(input);
        top.Children.Add(sv);
        // The top area gets 1.25 parts of the height for each part the check table gets.
        return Split(top, checks, topStar: 1.25, bottomStar: 1);
    }

    /// <summary>3 hàng xếp dọc, cách nhau 6px.</summary>
    public static Grid Stack3(UIElement a, UIElement b, UIElement c)
    {
        var g = new Grid();
        // Zero entries become 6 px spacer rows. a stays in row 0, with b and c in the star rows 2
        // and 4.
        foreach (var r in new[] { 1.0, 0, 0.9, 0, 0.9 })
            g.RowDefinitions.Add(new RowDefinition { Height = r > 0 ? new GridLength(r, GridUnitType.Star) : new GridLength(6) });
        Grid.SetRow(b, 2);
        Grid.SetRow(c, 4);
        g.Children.Add(a);
        g.Children.Add(b);
        g.Children.Add(c);
        return g;
    }

    /// <summary>Nạp kết quả kiểm tra vào bảng.</summary>
    public static void Fill(ObservableCollection<CheckRow> rows, IEnumerable<DirectionCheck> checks)
    {
        // Clearing first means each call replaces the previous results rather than adding to them.
        rows.Clear();
        foreach (var c in checks)
            rows.Add(new CheckRow(c.Item, c.Value, c.Limit, c.Verdict, c.Clause.Replace("TCVN 10673:2015 ", "")));
    }

    // Nhập điểm toạ độ: combo danh mục + tự điền N/E

    public static KnownPointRow Point(IReadOnlyList<ControlPoint> catalog, string name)
    {
        var r = new KnownPointRow(catalog);
        r.Name.Text = name;
        // The name is trimmed and matched ignoring case. With no match, N and E keep whatever
        // KnownPointRow set.
        if (catalog.FirstOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)) is { } c)
        {
            r.N.Text = DialogKit.F(c.N, 3); r.E.Text = DialogKit.F(c.E, 3);
        }
        return r;
    }

    /// <summary>Điểm độ cao: combo tên điểm + ô độ cao, tự điền độ cao khi điểm có trong danh mục.</summary>
    public static (ComboBox Name, TextBox H) HeightPoint(IReadOnlyList<ControlPoint> catalog, string name, double? h)
    {
        var cb = new ComboBox
        {
            IsEditable = true, Width = 120,
            ItemsSource = catalog.Select(c => c.Name).ToList(), Text = name,
        };
        var tb = new TextBox
        {
            Width = 90, Text = S(h, 3), ToolTip = "Độ cao (m)",
        };
        // This local helper overwrites the height only when the matched catalog point has one.
        // Otherwise the typed height stays.
        void Fill(string? n)
        {
            if (catalog.FirstOrDefault(x => string.Equals(x.Name, n?.Trim(), StringComparison.OrdinalIgnoreCase))?.H is { } z)
                tb.Text = DialogKit.F(z, 3);
        }
        cb.SelectionChanged += (_, _) => Fill(cb.SelectedItem as string);
        // Lost focus also covers names typed into the editable box without choosing from the list.
        cb.LostFocus += (_, _) => Fill(cb.Text);
        return (cb, tb);
    }

    public static WrapPanel Wrap(params UIElement[] items)
    {
        var w = new WrapPanel { Margin = new Thickness(0, 3, 0, 3) };
        foreach (var i in items) w.Children.Add(i);
        return w;
    }
    public static TextBlock Gap(double w = 12) => new() { Width = w };
    public static TextBlock Summary() => DialogKit.Styled(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) }, "Zaldelia.Label");

    public static Grid Split(UIElement top, UIElement bottom, double topStar = 1, double bottomStar = 1)
    {
        // Row 1 is a fixed 6 px gap. top stays in row 0 by default.
        var g = new Grid { RowDefinitions = { new RowDefinition { Height = new GridLength(topStar, GridUnitType.Star) }, new RowDefinition { Height = new GridLength(6) }, new RowDefinition { Height = new GridLength(bottomStar, GridUnitType.Star) } } };
        Grid.SetRow(bottom, 2);
        g.Children.Add(top);
        g.Children.Add(bottom);
        return g;
    }

    public static DockPanel Page(UIElement head, UIElement body)
    {
        var d = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(head, Dock.Top);
        d.Children.Add(head);
        // body is added last, so it fills the space left under the docked header.
        d.Children.Add(body);
        return d;
    }

    /// <summary>1 dòng đại lượng đo hai lần</summary>
    public sealed class QRow { public string Label { get; set; } = ""; public string V1 { get; set; } = ""; public string V2 { get; set; } = ""; }
    /// <summary>1 dòng kết quả kiểm tra</summary>
    public sealed record CheckRow(string Item, string Value, string Limit, string Verdict, string Clause);
}
