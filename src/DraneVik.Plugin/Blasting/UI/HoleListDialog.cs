/*
 * Shows the holes of a blast site in an editable grid and writes edits back into the same
 * BlastSite object the caller passed in. Every action button first calls Collect, which checks the
 * boxes and grid and rebuilds the site's hole list from the rows. The action then changes the
 * site: design import, clipboard paste, row ordering, bulk assign, add or delete. Reload then
 * rebuilds the rows and the summary line from the site. Buttons that need the drawing (pick
 * points, pick face, draw labels) close the dialog through Done and hand the chosen action back to
 * the caller.
 */
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Blasting.Logic;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DataGrid = System.Windows.Controls.DataGrid;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace DraneVik.Plugin.Features.Blasting.UI
{
    /// <summary>Dialog danh sách lỗ: lấy lỗ từ bãi nổ thiết kế / đồ hoạ, sửa bảng thông số (toạ độ, độ cao,
    /// đường kính / chiều sâu TK-TT / H / W / a / b / f / cột nước / kíp trong lỗ / ghi chú…), gán trị cho lỗ
    /// chọn, xếp lại hàng…</summary>
    public sealed class HoleListDialog : Window
    {
        private readonly BlastSite _s;
        /// <summary>
        /// Import callback: receives the site and the selected design grid name, updates the site
        /// and returns the status text to show.
        /// </summary>
        private readonly Func<BlastSite, string, string> _import;
        /// <summary>
        /// Name check: receives a trimmed site name and returns a conflicting existing name, or
        /// null when the name is free; may itself be null.
        /// </summary>
        private readonly Func<string, string> _nameTaken;
        private readonly ObservableCollection<HoleRow> _rows = new();
        private readonly TextBox _name = BlastUi.Box(170, "");
        private readonly DataGrid _grid;
        private readonly TextBox _d = BlastUi.Box(50, ""), _h = BlastUi.Box(50, ""), _w = BlastUi.Box(50, "");
        private readonly TextBox _a = BlastUi.Box(50, ""), _b = BlastUi.Box(50, ""), _f = BlastUi.Box(45, "");
        private readonly ComboBox _source = new() { Width = 200 };
        private readonly ComboBox _field = new() { Width = 130 };
        private readonly TextBox _value = BlastUi.Box(110, "");
        private readonly ComboBox _scale = new() { Width = 70, IsEditable = true };
        private readonly TextBlock _info = BlastUi.Hint("");
        private readonly TextBlock _status = BlastUi.Status();
        /// <summary>
        /// Set only by Done; stays at its default when the dialog is cancelled.
        /// </summary>
        private HoleListAction _action;

        /// <summary>Cột bảng danh sách lỗ, theo thứ tự cột dán Excel (xem <see cref="BlastPaste"/>).</summary>
        private static readonly HoleField[] Columns =
        [
            HoleField.Name, HoleField.Row, HoleField.N, HoleField.E, HoleField.Z,
            HoleField.D, HoleField.DepthDesign, HoleField.DepthActual, HoleField.H, HoleField.W, HoleField.A, HoleField.B, HoleField.F,
            HoleField.Water, HoleField.InHole, HoleField.Note
        ];

        /// <summary>Cột có thể gán hàng loạt cho các lỗ đang chọn.</summary>
        private static readonly HoleField[] Editable =
        [
            HoleField.D, HoleField.DepthDesign, HoleField.DepthActual, HoleField.H, HoleField.W, HoleField.A, HoleField.B, HoleField.F,
            HoleField.Water, HoleField.Z, HoleField.InHole, HoleField.Note, HoleField.Row
        ];

        /// <summary>
        /// Builds the grid columns, the shared-default boxes, the toolbars and the layout, then
        /// fills the rows through Reload; the grid columns follow the same order as Columns.
        /// </summary>
        private HoleListDialog(BlastSite s, IReadOnlyList<string> blasts,
            Func<BlastSite, string, string> import, Func<string, string> nameTaken)
        {
            _s = s;
            _import = import;
            _nameTaken = nameTaken;
            BlastUi.Theme(this, "Bãi nổ — danh sách lỗ khoan", 1280, 760);
            _grid = BlastUi.MakeGrid(_rows, false);
            BlastUi.Col(_grid, "TÊN LỖ", nameof(HoleRow.Name), 70);
            BlastUi.Col(_grid, "HÀNG", nameof(HoleRow.Row), 45, false, "1 = hàng ngoài (sát mặt tự do); để trống = tự xếp hàng");
            BlastUi.Col(_grid, "X (BẮC)", nameof(HoleRow.N), 95);
            BlastUi.Col(_grid, "Y (ĐÔNG)", nameof(HoleRow.E), 90);
            BlastUi.Col(_grid, "CAO MIỆNG", nameof(HoleRow.Z), 70);
            BlastUi.Col(_grid, "d (mm)", nameof(HoleRow.D), 50, false, "Đường kính lỗ; trống = trị số chung");
            BlastUi.Col(_grid, "SÂU TK (m)", nameof(HoleRow.Ltk), 62, false, "Chiều sâu (chiều dài) lỗ thiết kế");
            BlastUi.Col(_grid, "SÂU TT (m)", nameof(HoleRow.Ltt), 62, false, "Chiều sâu lỗ đo sau khi khoan");
            BlastUi.Col(_grid, "H (m)", nameof(HoleRow.H), 50, false, "Chiều cao tầng; trống = trị số chung");
            BlastUi.Col(_grid, "W (m)", nameof(HoleRow.W), 48, false, "Đường cản chân tầng (lỗ hàng ngoài); trống = trị số chung");
            BlastUi.Col(_grid, "a (m)", nameof(HoleRow.A), 45, false, null);
            BlastUi.Col(_grid, "b (m)", nameof(HoleRow.B), 45, false, null);
            BlastUi.Col(_grid, "f", nameof(HoleRow.F), 38, false, "Độ cứng đất đá (Protodiakonov)");
            BlastUi.Col(_grid, "NƯỚC (m)", nameof(HoleRow.Water), 58, false, "Chiều cao cột nước trong lỗ; trống / 0 = lỗ khô");
            BlastUi.Col(_grid, "KÍP TRONG LỖ", nameof(HoleRow.InHole), 80, false, "Tên kíp trong danh mục kíp (ZALDELIA_NM_VISAI); trống = kíp trong lỗ mặc định");
            BlastUi.Check(_grid, "NGOÀI TK", nameof(HoleRow.Extra), 50, "Lỗ khoan thêm ngoài thiết kế (lỗ thừa)");
            BlastUi.Col(_grid, "GHI CHÚ", nameof(HoleRow.Note));
            // The note column is given no width, so this minimum keeps it readable when the window
            // is narrow.
            _grid.Columns[^1].MinWidth = 120;
            _name.Text = s.Name;
            _source.Items.Add("(không)");
            foreach (string b in blasts) _source.Items.Add(b);
            // Keeps the site's own source if it is still in the list; otherwise a site with no
            // holes preselects the last listed grid (for example, with grids "B1", "B2" and no
            // holes it picks "B2"); otherwise the placeholder item is selected.
            _source.SelectedItem = s.Source.Length > 0 && blasts.Contains(s.Source) ? s.Source
                : blasts.Count > 0 && s.Holes.Count == 0 ? blasts[^1] : "(không)";
            _d.Text = BlastUi.F(s.D);
            _h.Text = BlastUi.F(s.H);
            _w.Text = BlastUi.F(s.W);
            _a.Text = BlastUi.F(s.A);
            _b.Text = BlastUi.F(s.B);
            // A hardness of zero or less is shown as an empty box rather than "0".
            _f.Text = s.F > 0 ? BlastUi.F(s.F) : "";
            foreach (int v in new[] { 200, 250, 500, 1000, 2000 }) _scale.Items.Add(v.ToString());
            _scale.Text = s.Scale.ToString();
            _scale.ToolTip = "Mẫu số tỷ lệ bản vẽ — cỡ ký hiệu, chữ nhãn lỗ / sơ đồ (mm giấy × tỷ lệ)";
            foreach (var f in Editable)
                _field.Items.Add(new ComboBoxItem { Content = BlastPaste.Title(f), Tag = f });
            _field.SelectedIndex = 0;

            var top = new StackPanel();
            top.Children.Add(BlastUi.Section("DANH SÁCH LỖ KHOAN BÃI NỔ"));
            top.Children.Add(BlastUi.Hint("Lấy lưới lỗ từ bãi nổ thiết kế (ZALDELIA Khối lượng → Thiết kế mỏ → mục Nổ mìn → Lưới lỗ khoan),"
                + " chọn điểm trên bản vẽ hoặc dán bảng từ Excel (có dòng tiêu đề thì nhận cột theo tên; không có thì theo thứ tự cột bảng dưới)."
                + " Ô lỗ để trống thì dùng trị số chung. X = Bắc, Y = Đông."));
            top.Children.Add(BlastUi.Row(
                BlastUi.Lbl("Bãi nổ "), _name,
                BlastUi.Lbl("   Lưới lỗ thiết kế "), _source,
                BlastUi.Btn("Lấy lưới lỗ", ImportDesign, "Lấy / cập nhật lỗ theo bãi nổ thiết kế ZALDELIA_TD_KHOANNO (giữ chiều sâu thực, nước, ghi chú của lỗ trùng tên)"),
                BlastUi.Btn("Lấy điểm trên bản vẽ…",
                    () => Done(HoleListAction.PickPoints), "Chọn POINT / CIRCLE / block lỗ khoan (+ chữ tên lỗ) trên bản vẽ"),
                BlastUi.Btn("Dán từ Excel", Paste, "Dán bảng lỗ đã sao chép (Ctrl+C) trong Excel: thêm lỗ mới, lỗ trùng tên cập nhật các cột có trong bảng")));
            top.Children.Add(BlastUi.Row(
                BlastUi.Lbl("Trị số chung:  d "), _d, BlastUi.Lbl("mm   H "), _h, BlastUi.Lbl("m   W "), _w, BlastUi.Lbl("m   a "), _a,
                BlastUi.Lbl("m   b "), _b, BlastUi.Lbl("m   f "), _f, BlastUi.Lbl("   tỷ lệ 1:"), _scale,
                BlastUi.Btn("Bấm hướng mặt tự do…", () => Done(HoleListAction.PickFace), "Bấm một điểm phía mép tầng (mặt tự do): xác định hàng 1 và xếp lại hàng"),
                BlastUi.Btn("Xếp lại hàng", Rerow, "Xếp hàng lại theo hướng mặt tự do (hàng 1 sát mặt tự do)")));
            top.Children.Add(BlastUi.Row(
                BlastUi.Lbl("Sửa các lỗ đang chọn:  cột "), _field, BlastUi.Lbl(" = "), _value,
                BlastUi.Btn("Gán", Assign, "Gán giá trị cho mọi lỗ đang chọn trong bảng (Ctrl / Shift để chọn nhiều; ô trống = bỏ trị số riêng)"),
                BlastUi.Btn("Thêm lỗ", AddHole),
                BlastUi.Btn("Xóa lỗ chọn", DeleteHoles)));
            top.Children.Add(_info);
            var bottom = new StackPanel();
            bottom.Children.Add(_status);
            bottom.Children.Add(BlastUi.Bar(
                BlastUi.Btn("Xuất Excel…", () => { if (Collect()) _status.Text = BlastUi.ExportExcel(this, _s, "Lỗ khoan"); }),
                BlastUi.Btn("Vẽ nhãn lỗ", () => Done(HoleListAction.Draw),
                    "Vẽ lại nhãn lỗ tại chỗ: vòng tròn, tên, chiều sâu TK/TT, cột nước (layer TK-NO_MIN_LO, TK-NO_MIN_NHAN)"),
                BlastUi.Primary("Lưu và đóng", () => Done(HoleListAction.Close)),
                BlastUi.Cancel()));
            var root = new DockPanel { Margin = new Thickness(14) };
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(top);
            root.Children.Add(bottom);
            root.Children.Add(_grid);
            Content = root;
            Reload();
        }

        public static (HoleListAction Action, BlastSite? Site) Show(BlastSite s, IReadOnlyList<string> blasts,
            Func<BlastSite, string, string> import, Func<string, string>? nameTaken = null)
        {
            // The caller's site object is edited in place, so changes already applied by buttons
            // that called Collect stay on it even if the dialog is later cancelled; only the
            // returned Site is null then.
            var dlg = Build(s, blasts, import, nameTaken);
            // ShowModalWindow returns a nullable bool, and only an explicit true (set by Done)
            // counts as success.
            bool ok = Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg) == true;
            return (dlg._action, ok ? dlg.Result : null);
        }

        public BlastSite Result => _s;

        /// <summary>
        /// Creates the dialog without showing it, so a caller can host or show it itself.
        /// </summary>
        public static HoleListDialog Build(BlastSite s, IReadOnlyList<string> blasts,
            Func<BlastSite, string, string> import, Func<string, string>? nameTaken = null)
            => new(s, blasts, import, nameTaken);

        /// <summary>
        /// Rebuilds every grid row from the site's holes, so edits not yet passed through Collect
        /// are lost when this runs.
        /// </summary>
        private void Reload()
        {
            _rows.Clear();
            foreach (var h in _s.Holes) _rows.Add(HoleRow.From(h));
            // Counts distinct positive row numbers, so unassigned holes (row 0) do not add a row;
            // for example, rows 1, 1, 2, 0 give 2.
            int rows = _s.Holes.Select(h => h.Row).Where(r => r > 0).Distinct().Count();
            // A hole counts as wet only when its water height is above 1e-9, so null and 0 both
            // mean dry.
            int water = _s.Holes.Count(h => h.Water is > 1e-9);
            var frame = BlastLayout.Frame(_s);
            _info.Text = $"{_s.Holes.Count} lỗ · {rows} hàng · {water} lỗ có nước · {_s.Holes.Count(h => h.Extra)} lỗ ngoài thiết kế · " +
                (frame.Known ? $"hướng mặt tự do {BlastUi.F(frame.FaceAngle, "0")}° (từ trục X, ngược chiều kim đồng hồ)"
                 : rows > 0 ? BlastLayout.GuessNote(_s) + " (bấm \"Bấm hướng mặt tự do…\")"
                 : "chưa xác định hướng mặt tự do (bấm để chọn)") +
                (_s.Source.Length > 0 ? $" · lưới lỗ từ \"{_s.Source}\"" : "");
        }

        /// <summary>
        /// Returns false and shows up to four errors without replacing the hole list. The name,
        /// source, shared defaults and scale are written before the holes are checked, so they may
        /// already have changed on failure.
        /// </summary>
        public bool Collect()
        {
            var errs = new List<string>();
            // Commits a cell still being edited so its typed value reaches the HoleRow before it
            // is read.
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            string nm = _name.Text.Trim();
            if (nm.Length == 0) errs.Add("Nhập tên bãi nổ");
            else if (_nameTaken?.Invoke(nm) is { } taken)
                errs.Add($"Đã có bãi nổ tên \"{taken}\" — đặt tên khác (lưu sẽ ghi đè bãi nổ đó)");
            else _s.Name = nm;
            // Choosing the placeholder item keeps the existing source instead of clearing it.
            _s.Source = _source.SelectedItem is string s && s != "(không)" ? s : _s.Source;
            _s.D = BlastUi.Num(_d, "d", _s.D, errs, false);
            _s.H = BlastUi.Num(_h, "H", _s.H, errs, false);
            _s.W = BlastUi.Num(_w, "W", _s.W, errs, true);
            _s.A = BlastUi.Num(_a, "a", _s.A, errs, false);
            _s.B = BlastUi.Num(_b, "b", _s.B, errs, false);
            // Unlike the other defaults, the fallback passed here is 0 rather than the current
            // site value.
            _s.F = BlastUi.Num(_f, "f", 0, errs, true);
            // The scale must be a whole number from 10 to 100000; otherwise the previous scale is
            // kept and an error is added.
            if (int.TryParse(_scale.Text.Trim(), out int sc) && sc is >= 10 and <= 100000) _s.Scale = sc;
            else errs.Add($"Tỷ lệ \"{_scale.Text}\" không hợp lệ");
            var built = new List<BlastHoleRec>();
            var renames = new List<(string From, string To)>();
            // Every row is rebuilt as a new record through TrySet for each column, so a bad cell
            // gives one error per cell, prefixed with the hole name.
            foreach (var r in _rows)
            {
                var h = new BlastHoleRec { Extra = r.Extra };
                foreach (var col in Columns)
                    if (!BlastPaste.TrySet(h, col, r.Get(col), out string? err))
                        errs.Add($"Lỗ {r.Name}: {BlastPaste.Title(col)} — {err}");
                // Uses an ordinal comparison, so a change in letter case alone is recorded as a
                // rename; rows with an empty original name (never saved) are not.
                if (r.OrigName.Length > 0 && !string.Equals(r.OrigName, h.Name, StringComparison.Ordinal))
                    renames.Add((r.OrigName, h.Name));
                built.Add(h);
            }
            // Duplicate names are found ignoring case, so "L1" and "l1" clash; at most eight are
            // listed.
            var dups = built.GroupBy(h => h.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (dups.Count > 0) errs.Add("Tên lỗ trùng: " + string.Join(", ", dups.Take(8)));
            // With no errors this sets the status to an empty string, clearing any earlier
            // message.
            _status.Text = string.Join("; ", errs.Take(4)) + (errs.Count > 4 ? $" (+{errs.Count - 4} lỗi)" : "");
            if (errs.Count > 0) return false;
            // Hàng đổi (nhập tay) → chưa xác định lại hướng mặt tự do, xếp lại sẽ suy ra
            var oldRow = _s.Holes.GroupBy(h => h.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Row, StringComparer.OrdinalIgnoreCase);
            // Pairs rows with built records by position. The face direction is marked as no longer
            // guessed only when a hole's saved row is known, its new row is positive and the two
            // differ. For example, L5 going from row 2 to 1 counts, but clearing a row to empty
            // does not.
            if (_rows.Zip(built, (r, h) => oldRow.TryGetValue(r.OrigName, out int o) && h.Row > 0 && o != h.Row).Any(x => x))
                _s.FaceGuessed = false;
            // Order matters: the new list is stored first, then renames are applied to it, links
            // are pruned, and rows are assigned last.
            _s.Holes = built;
            foreach (var (From, To) in renames) _s.Rename(From, To);
            _s.PruneLinks();
            BlastLayout.AssignRows(_s);
            // Updates each row's original name to the saved name, so the next Collect compares
            // against it and does not record the same rename again.
            foreach (var (r, h) in _rows.Zip(built, (r, h) => (r, h))) r.OrigName = h.Name;
            return true;
        }

        private void ImportDesign()
        {
            // Saves current edits first so the import works on them; a failed check stops the
            // import.
            if (!Collect()) return;
            if (_source.SelectedItem is not string blast || blast == "(không)")
            { _status.Text = "Chọn bãi nổ thiết kế (ZALDELIA_TD_KHOANNO) trước."; return; }
            try
            {
                // The import may change the shared defaults, so d, H, W, a and b are shown again
                // before the rows are rebuilt.
                _status.Text = _import(_s, blast);
                _d.Text = BlastUi.F(_s.D);
                _h.Text = BlastUi.F(_s.H);
                _w.Text = BlastUi.F(_s.W);
                _a.Text = BlastUi.F(_s.A);
                _b.Text = BlastUi.F(_s.B);
                Reload();
            }
            catch (Exception e) when (e is UserException or ArgumentException) { _status.Text = e.Message; }
        }

        /// <summary>Dán bảng lỗ từ Excel (có hoặc không có dòng tiêu đề) từ bộ nhớ tạm:
        /// lỗ mới thêm vào, lỗ trùng tên cập nhật theo cột có trong bảng, rồi xếp lại hàng
        /// (<see cref="BlastLayout.AssignRows"/>).</summary>
        private void Paste()
        {
            if (!Collect()) return;
            string text;
            // Reading the clipboard can throw, for example while another program holds it open, so
            // the error is shown instead.
            try { text = System.Windows.Clipboard.GetText(); }
            catch (Exception e) { _status.Text = "Không đọc được bộ nhớ tạm: " + e.Message; return; }
            if (text.Trim().Length == 0) { _status.Text = "Bộ nhớ tạm trống — chọn vùng bảng trong Excel rồi Ctrl+C trước."; return; }
            var r = BlastPaste.Parse(text);
            var (added, updated, errs) = BlastPaste.Merge(_s, r);
            // Row order is reset only when the pasted table has a row column and at least one
            // pasted hole has a positive row.
            if (r.Fields.Contains(HoleField.Row))        // hàng do bảng: không còn chắc hướng mặt tự do là hàng đang gán
                if (r.Holes.Any(h => h.Row > 0)) _s.FaceGuessed = false;
            BlastLayout.AssignRows(_s);
            Reload();
            // Shows the recognized column titles when the paste has a header row, and the first
            // three merge errors, if any.
            _status.Text = $"Dán {r.Holes.Count} dòng ({(r.HasHeader ? $"nhận cột theo tiêu đề: " + string.Join(", ", r.Fields.Select(BlastPaste.Title)) : "theo thứ tự cột bảng")}): " +
                $"thêm {added}, cập nhật {updated}." + (errs.Count > 0 ? " Lỗi: " + string.Join("; ", errs.Take(3)) : "");
        }

        private void Rerow()
        {
            if (!Collect()) return;
            // The returned count of rows is used only for the status message.
            int rows = BlastLayout.AssignRows(_s, false);
            Reload();
            _status.Text = $"Đã xếp {rows} hàng theo hướng mặt tự do.";
        }

        private void Assign()
        {
            // Selected rows are taken before Collect and looked up by the names Collect saved for
            // them, so renamed rows are found under their new names.
            var sel = _grid.SelectedItems.Cast<HoleRow>().ToList();
            if (sel.Count == 0) { _status.Text = "Chọn các lỗ trong bảng trước (Ctrl / Shift để chọn nhiều)."; return; }
            if (!Collect()) return;
            if (_field.SelectedItem is not ComboBoxItem { Tag: HoleField col }) return;
            int n = 0;
            foreach (string name in sel.Select(r => r.OrigName).ToList())
            {
                var h = _s.FindHole(name);
                // Names that are no longer in the site are skipped and not counted in n.
                if (h is null) continue;
                // Stops at the first value TrySet rejects and shows its error; holes already set
                // before it keep the new value.
                if (!BlastPaste.TrySet(h, col, _value.Text, out string? err))
                { _status.Text = $"{BlastPaste.Title(col)}: {err}"; return; }
                n++;
            }
            Reload();
            _status.Text = $"Đã gán {BlastPaste.Title(col)} = \"{_value.Text.Trim()}\" cho {n} lỗ.";
        }

        private void AddHole()
        {
            if (!Collect()) return;
            var last = _s.Holes.LastOrDefault();
            _s.Holes.Add(new BlastHoleRec
            {
                Name = BlastPaste.NextName(_s, "L"), X = last?.X ?? 0, Y = last?.Y ?? 0, Z = last?.Z,
                Extra = _s.Holes.Any(h => h.DepthDesign.HasValue)
            });
            Reload();
            // Uses the rows rebuilt by Reload, whose last row is the new hole.
            _grid.ScrollIntoView(_rows[^1]);
            _status.Text = "Đã thêm lỗ cuối bảng — sửa tên, toạ độ.";
        }

        /// <summary>Xóa lỗ chọn trong bảng cùng các đoạn đấu nối liên quan (<see cref="BlastSite.PruneLinks"/>).</summary>
        private void DeleteHoles()
        {
            var selRows = _grid.SelectedItems.Cast<HoleRow>().ToList();
            if (selRows.Count == 0) { _status.Text = "Chọn các lỗ cần xóa trong bảng."; return; }
            if (!Collect()) return;
            var sel = selRows.Select(r => r.OrigName).ToList();
            // Holes are matched to the selection ignoring case, and n is how many were removed.
            int n = _s.Holes.RemoveAll(h => sel.Contains(h.Name, StringComparer.OrdinalIgnoreCase));
            // PruneLinks returns how many connection segments were removed, shown in the status
            // only when nonzero.
            int links = _s.PruneLinks();
            Reload();
            _status.Text = $"Đã xóa {n} lỗ" + (links > 0 ? $" và {links} đoạn đấu nối của chúng." : ".");
        }

        private void Done(HoleListAction a)
        {
            if (!Collect()) return;
            _action = a;
            // Setting DialogResult closes the modal window, and Show then returns the action with
            // the site.
            DialogResult = true;
        }
    }
}
