/*
 * Shows a modal window that edits a blast site's depth tolerance, pump limit, water-resistant
 * explosive and basis text. It lists every hole with its designed and measured depth, their
 * difference, a verdict, the water column and water-handling advice. Every action first runs
 * Collect, which writes the input fields straight into the site object and reports numbers it
 * cannot parse in the status line. Refresh then rebuilds the grid and the summary from the site's
 * comparison and water-hole results. Paste merges measured depths into the site by hole name
 * before refreshing.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DraneVik.Plugin.Features.Blasting.Logic;

namespace DraneVik.Plugin.Features.Blasting.UI;

/// <summary>
/// Which button accepted the dialog; Done records it before closing.
/// </summary>
public enum DepthTableAction { Close, Insert }

/// Chiều sâu TK–TT holes + water-hole list; table insert into the drawing or Excel export.
public sealed class DepthTableDialog : Window
{
    /// <summary>
    /// One display row per compared hole, all as preformatted strings, so Refresh can leave a cell
    /// empty, such as RowNo for row 0 or Diff when no difference exists.
    /// </summary>
    public sealed class DepthRow
    {
        public string Name { get; set; } = "";
        public string RowNo { get; set; } = "";
        public string Design { get; set; } = "";
        public string Actual { get; set; } = "";
        public string Diff { get; set; } = "";
        public string Verdict { get; set; } = "";
        public string Water { get; set; } = "";
        public string Action { get; set; } = "";
    }

    private readonly BlastSite _s;
    private readonly ObservableCollection<DepthRow> _rows = new();
    private readonly DataGrid _grid;
    private readonly TextBox _tol = BlastUi.Box(55, "");
    private readonly TextBox _pump = BlastUi.Box(55, "");
    private readonly TextBox _basis = BlastUi.Box(560);
    private readonly ComboBox _wet = new() { Width = 200 };
    private readonly TextBlock _info = BlastUi.Hint(""), _cite = BlastUi.Hint("");
    private readonly TextBlock _status = BlastUi.Status();
    private DepthTableAction _action;
    public BlastSite Result => _s;

    private DepthTableDialog(BlastSite s)
    {
        _s = s;
        BlastUi.Theme(this, "Bãi nổ — bảng thiết kế – thực hiện", 1060, 720);
        _grid = BlastUi.MakeGrid(_rows, true);
        BlastUi.Col(_grid, "LỖ", nameof(DepthRow.Name), 70, true);
        BlastUi.Col(_grid, "HÀNG", nameof(DepthRow.RowNo), 45, true);
        BlastUi.Col(_grid, "SÂU TK (m)", nameof(DepthRow.Design), 75, true);
        BlastUi.Col(_grid, "SÂU TT (m)", nameof(DepthRow.Actual), 75, true);
        BlastUi.Col(_grid, "CHÊNH (m)", nameof(DepthRow.Diff), 70, true, "Thực hiện − thiết kế");
        BlastUi.Col(_grid, "KẾT LUẬN", nameof(DepthRow.Verdict), 200, true);
        BlastUi.Col(_grid, "NƯỚC (m)", nameof(DepthRow.Water), 65, true);
        BlastUi.Col(_grid, "XỬ LÝ NƯỚC", nameof(DepthRow.Action), 0, true);
        // The last column is passed width 0 above, and this minimum keeps the advice text at least
        // 200 wide.
        _grid.Columns[^1].MinWidth = 200;

        _tol.Text = BlastUi.F(s.DepthTolerance, "0.##");
        _tol.ToolTip = "Sai lệch chiều sâu cho phép ± (m) — theo hộ chiếu khoan nổ mìn được duyệt (mặc định 0,5 m là đề xuất ZALDELIA)";
        _pump.Text = BlastUi.F(s.PumpLimit, "0.##");
        _pump.ToolTip = "Cột nước ≤ giới hạn này: bơm khô rồi nạp thuốc thường; lớn hơn: dùng thuốc chịu nước (đề xuất ZALDELIA 1 m — theo hộ chiếu)";
        foreach (var e in s.Explosives) _wet.Items.Add(e.Name);
        _wet.SelectedItem = s.FindExplosive(s.WaterExplosive)?.Name;
        _basis.Text = s.Basis;
        _basis.ToolTip = "Số, ngày hộ chiếu khoan nổ mìn được duyệt";
        // Recomputes when a field loses focus rather than on each keystroke, so a half-typed
        // number is parsed only after the user leaves the box.
        _tol.LostFocus += (_, _) => Refresh();
        _pump.LostFocus += (_, _) => Refresh();
        _wet.SelectionChanged += (_, _) => Refresh();

        var input = new StackPanel();
        input.Children.Add(BlastUi.Section("CHIỀU SÂU LỖ KHOAN THIẾT KẾ – THỰC HIỆN · LỖ CÓ NƯỚC"));
        input.Children.Add(BlastUi.Hint(
            "Chiều sâu thực đo sau khi khoan nhập ở bảng lỗ (ZALDELIA_NM_LOKHOAN) hoặc dán ở đây " +
            "(cột Tên lỗ + Sâu TT, có dòng tiêu đề). Sai lệch cho phép và giới hạn bơm nước lấy theo hộ " +
            "chiếu — ZALDELIA chỉ đề xuất số ban đầu."));
        input.Children.Add(BlastUi.Row(
            BlastUi.Lbl("Sai lệch cho phép ± "), _tol, BlastUi.Lbl("m   giới hạn bơm nước "), _pump,
            BlastUi.Lbl("m   thuốc chịu nước "), _wet,
            BlastUi.Btn("Dán chiều sâu thực (Excel)", Paste, "Dán bảng có cột Tên lỗ, Sâu TT (và Nước nếu có) — " +
                "cập nhật theo tên lỗ"),
            BlastUi.Btn("Tính lại", Refresh)));
        input.Children.Add(BlastUi.Row(BlastUi.Lbl("Căn cứ (hộ chiếu) "), _basis));
        input.Children.Add(_info);

        var bottom = new StackPanel();
        bottom.Children.Add(BlastUi.Section("CĂN CỨ (ghi dưới bảng / Excel)"));
        bottom.Children.Add(new ScrollViewer { Content = _cite, MaxHeight = 80,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        bottom.Children.Add(_status);
        bottom.Children.Add(BlastUi.Bar(
            BlastUi.Btn("Xuất Excel…", () => { if (Collect()) _status.Text = BlastUi.ExportExcel(this, _s, "Thiết kế – thực hiện"); }),
            BlastUi.Btn("Chèn bảng", () => Done(DepthTableAction.Insert),
                "Chèn bảng thiết kế – thực hiện + bảng lỗ có nước (ACAD_TABLE, layer TK-NO_MIN_BANG); chèn lại thay bảng cũ"),
            BlastUi.Primary("Lưu và đóng", () => Done(DepthTableAction.Close)), BlastUi.Cancel()));

        var panel = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(input, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(input);
        panel.Children.Add(bottom);
        // Added last, the grid is the DockPanel's fill child and takes the space between the input
        // and button areas.
        panel.Children.Add(_grid);
        Content = panel;
        Refresh();
    }

    public static (DepthTableAction, BlastSite?) Show(BlastSite s)
    {
        var d = Build(s);
        bool ok = Application.ShowModalWindow(d) == true;
        return (d._action, ok ? d.Result : null);
    }

    public static DepthTableDialog Build(BlastSite s) => new(s);

    /// <summary>
    /// Parses both numbers with the current site values passed as fallback arguments and copies the
    /// explosive and trimmed basis into the site. A null selection leaves the stored explosive
    /// unchanged. The issues are shown joined by "; ", so an empty status means success.
    /// </summary>
    private bool Collect()
    {
        var issues = new List<string>();
        _s.DepthTolerance = BlastUi.Num(_tol, "Sai lệch cho phép", _s.DepthTolerance, issues);
        _s.PumpLimit = BlastUi.Num(_pump, "Giới hạn bơm", _s.PumpLimit, issues);
        if (_wet.SelectedItem is string e) _s.WaterExplosive = e;
        _s.Basis = _basis.Text.Trim();
        _status.Text = string.Join("; ", issues);
        return issues.Count == 0;
    }

    private void Refresh()
    {
        // Invalid input stops here, leaving the previous rows and summary on screen with the
        // errors shown.
        if (!Collect()) return;
        _rows.Clear();
        // Advice is looked up by hole name, ignoring case; ToDictionary throws if two water holes
        // have names that differ only in case.
        var handling = BlastCharge.WaterHoles(_s).ToDictionary(x => x.Hole.Name, x => x.Remedy,
            StringComparer.OrdinalIgnoreCase);
        var rs = BlastCharge.Compare(_s);
        foreach (var c in rs)
        {
            // The Diff format has an explicit sign and uses the invariant culture: 0.35 gives
            // "+0.35", -0.2 gives "-0.20", and a value that rounds to zero uses the third section,
            // "0.00".
            _rows.Add(new DepthRow
            {
                Name = c.Hole.Name, RowNo = c.Hole.Row > 0 ? c.Hole.Row.ToString() : "",
                Design = BlastUi.F(c.Design, "0.00"), Actual = BlastUi.F(c.Actual, "0.00"),
                Diff = c.Diff.HasValue ? c.Diff.Value.ToString("+0.00;-0.00;0.00",
                    System.Globalization.CultureInfo.InvariantCulture) : "",
                Verdict = c.Verdict, Water = BlastUi.F(c.Hole.Water, "0.0#"),
                Action = handling.TryGetValue(c.Hole.Name, out var a) ? a : ""
            });
        }
        // Counts match the verdict texts exactly; the not-drilled count takes any verdict that
        // begins with that prefix.
        var ok = rs.Count(c => c.Verdict == "Đạt");
        var shallow = rs.Count(c => c.Verdict == "Thiếu sâu");
        var deep = rs.Count(c => c.Verdict == "Quá sâu");
        var drilled = rs.Count(c => c.Verdict.StartsWith("Chưa khoan", StringComparison.Ordinal));
        var extra = rs.Count(c => c.Hole.Extra);
        // Missing depths add 0 to the totals: design depths 10 and 12 with measured 10.2 and one
        // hole unmeasured give TK 22.0 m and TT 10.2 m.
        _info.Text = $"{rs.Count} lỗ: đạt {ok} · thiếu sâu {shallow} · quá sâu {deep} · lỗ thiếu (chưa khoan / chưa đo) {drilled} · lỗ thừa {extra} · " +
            $"tổng mét TK {rs.Sum(c => c.Design ?? 0):0.0} m, TT {rs.Sum(c => c.Actual ?? 0):0.0} m · lỗ có nước {handling.Count}";
        _cite.Text = string.Join("\n", BlastCharge.DepthBasis(_s).Select(l => "• " + l));
    }

    /// Parse a pasted Excel range (tab-separated): recognized header columns
    /// (Tên lỗ, Sâu TT, Nước, …) match by name; a paste without a header
    /// is rejected; rows merged by name.
    private void Paste()
    {
        // Saves pending field edits first; bad input aborts the paste.
        if (!Collect()) return;
        string text;
        // Clipboard access can throw when another process holds the clipboard, so the error is
        // shown in the status line and not propagated.
        try { text = Clipboard.GetText(); }
        catch (Exception ex) { _status.Text = "Không đọc được bộ nhớ tạm: " + ex.Message; return; }
        var grid = BlastPaste.Parse(text);
        if (!grid.HasHeader)
        {
            _status.Text = "Bảng dán cần dòng tiêu đề (vd: Tên lỗ | Sâu TT | Nước) để nhận cột.";
            return;
        }
        var (added, updated, issues) = BlastPaste.Merge(_s, grid);
        // Refresh runs Collect, which overwrites the status line, so the merge summary is written
        // after it and lists at most three issues.
        Refresh();
        _status.Text = $"Cập nhật {updated} lỗ, thêm {added} lỗ." +
                       (issues.Any() ? " Lỗi: " + string.Join("; ", issues.Take(3)) : "");
    }

    private void Done(DepthTableAction a)
    {
        // Invalid input keeps the window open; setting DialogResult closes the modal window.
        if (!Collect()) return;
        _action = a;
        DialogResult = true;
    }
}
