/*
 * Shows a modal dialog that edits one blast project, lays out its designed holes, and compares
 * drilled holes against them. Every button first runs Collect, which validates the text boxes and
 * writes the values into the shared BlastProject. Most buttons then run Compute, which rebuilds
 * the hole list and the table from the stored boundary and bench-edge points. Picking in the
 * drawing and inserting the table are not done here. The dialog closes and returns a BlastAction,
 * and the caller acts on the drawing using Result and Sheet.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using Microsoft.Win32;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>
/// Tells the caller why the dialog closed; the caller only receives a non-Close value after a
/// confirming button, never after cancel.
/// </summary>
public enum BlastAction { Close, PickBoundary, PickFront, Insert }

/// <summary>Bãi nổ mìn: biên, mép tầng sẵn có; hàng lỗ cắt theo sân cuốc, tính cos miệng (mặt lộ thiên hoặc nhập), vẽ lỗ khoan, so với lỗ thực tế.</summary>
public sealed class BlastDialog : Window
{
    /// <summary>
    /// Returns the same project instance the dialog was given, as changed by Collect, not a copy.
    /// </summary>
    public BlastProject Result => _p;
    /// <summary>
    /// Captured before any edits, so the caller can compare it with Result.Name to detect a rename.
    /// </summary>
    public string OldName { get; }
    readonly Document _doc;
    readonly BlastProject _p;
    /// <summary>
    /// Maps a surface name to an elevation lookup that may return null at a point; it is only
    /// invoked when a surface is selected.
    /// </summary>
    readonly Func<string, Func<NE, double?>> _surface;
    readonly TextBox _name = new() { Width = 200 }, _w = new() { Width = 50 }, _a = new() { Width = 50 },
        _b = new() { Width = 50 }, _edge = new() { Width = 40 }, _floor = new() { Width = 70 },
        _sub = new() { Width = 40 }, _incl = new() { Width = 40 }, _collar = new() { Width = 70 },
        _prefix = new() { Width = 50 }, _rows = new() { Width = 40 };
    readonly CheckBox _stag = new() { Content = "So le", Margin = new Thickness(8, 0, 8, 0) };
    readonly ComboBox _surf = new() { Width = 180 };
    readonly TextBlock _info = GridKit.Summary(), _status;
    /// <summary>
    /// Holds the holes from the last successful Compute; draw, export and compare all read this
    /// list rather than recomputing separately.
    /// </summary>
    List<BlastHole> _list = [];
    BlastAction _action = BlastAction.Close;
    /// <summary>
    /// Rebuilt on every access from the current project and hole list, so it reflects the latest
    /// Compute.
    /// </summary>
    public List<SheetBlock> Sheet => OpenPitSurvey.BlastSheet(_p, _list);
    readonly ObservableCollection<HoleRow> _holes = [];
    readonly ObservableCollection<DevRow> _dev = [];

    BlastDialog(Document doc, BlastProject p, IReadOnlyList<string> surfaces, Func<string, Func<NE, double?>> surface)
    {
        DialogKit.ApplyTheme(this, "Mạng lỗ khoan nổ mìn — " + p.Name, 1060);
        SizeToContent = SizeToContent.Manual;
        Height = 740;
        ResizeMode = ResizeMode.CanResize;
        _doc = doc;
        _p = p;
        OldName = p.Name;
        _surface = surface;
        _name.Text = p.Name;
        var o = p.Options;
        _w.Text = GridKit.S(o.Burden, 3);
        _a.Text = GridKit.S(o.Spacing, 3);
        _b.Text = GridKit.S(o.RowSpacing, 3);
        _edge.Text = GridKit.S(o.EdgeMin, 3);
        _floor.Text = GridKit.S(o.FloorZ, 3);
        _sub.Text = GridKit.S(o.Subdrill, 3);
        _incl.Text = GridKit.S(o.Inclination, 3);
        _collar.Text = GridKit.S(o.CollarZ, 3);
        _prefix.Text = o.Prefix;
        // A stored MaxRows of 0 or less is shown as an empty box, and Collect turns an empty entry
        // back into 0.
        _rows.Text = o.MaxRows > 0 ? o.MaxRows.ToString() : "";
        _stag.IsChecked = o.Staggered;
        _surf.ItemsSource = new[] { "(cos nhập tay)" }.Concat(surfaces).ToList();
        // Falls back to the manual-elevation entry when the saved surface is not among the
        // available surfaces.
        _surf.SelectedItem = surfaces.Contains(p.Surface) ? p.Surface : "(cos nhập tay)";

        var root = new StackPanel();
        root.Children.Add(DialogKit.Hint(
            "Chọn polyline kín biên bãi nổ và 2 điểm trên mép tầng (hướng hàng lỗ). Hàng 1 cách mép tầng một đường cản W, các hàng sau cách b, lỗ cách a. "
            + "Cos miệng lỗ lấy từ bề mặt Lộ thiên (hoặc nhập); chiều sâu = cos miệng − cos đáy tầng + khoan thêm; lỗ nghiêng: chiều dài = chiều sâu / sin(góc). Không tính thuốc nổ."));
        root.Children.Add(GridKit.Wrap(
            DialogKit.Label("Bãi nổ "), _name, GridKit.Gap(12),
            GridKit.Btn("Chọn biên bãi nổ…", () => { if (Collect()) Done(BlastAction.PickBoundary); }),
            GridKit.Btn("Chọn mép tầng (2 điểm)…", () => { if (Collect()) Done(BlastAction.PickFront); })));
        root.Children.Add(GridKit.Wrap(
            DialogKit.Label("W (m) "), _w, DialogKit.Label("  a (m) "), _a, DialogKit.Label("  b (m) "), _b, _stag,
            DialogKit.Label("cách biên ≥ "), _edge, DialogKit.Label("  số hàng tối đa "), _rows, DialogKit.Label("  tiền tố tên "), _prefix));
        root.Children.Add(GridKit.Wrap(
            DialogKit.Label("Cos miệng: "), _surf, DialogKit.Label(" hoặc "), _collar, DialogKit.Label("   Cos đáy tầng "), _floor,
            DialogKit.Label("  khoan thêm "), _sub, DialogKit.Label("  góc nghiêng ° "), _incl));
        root.Children.Add(_info);

        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "Lỗ thiết kế", Content = GridKit.Table(_holes, true,
            ("LỖ", nameof(HoleRow.Name), 70), ("HÀNG", nameof(HoleRow.Row), 50), ("X", nameof(HoleRow.X), 110),
            ("Y", nameof(HoleRow.Y), 110), ("COS MIỆNG", nameof(HoleRow.Z), 80), ("SÂU (m)", nameof(HoleRow.Depth), 70),
            ("DÀI KHOAN (m)", nameof(HoleRow.Len), 0)) });
        var d = new DockPanel();
        var tb = GridKit.Wrap(GridKit.Btn("Mở tệp lỗ thực tế…", Actual),
            DialogKit.Hint("  Tệp Tên X Y [chiều sâu]: khớp theo tên, không có tên thì lỗ gần nhất trong 3 m."));
        DockPanel.SetDock(tb, Dock.Top);
        d.Children.Add(tb);
        d.Children.Add(GridKit.Table(_dev, true, ("LỖ THỰC TẾ", nameof(DevRow.Actual), 100),
            ("LỖ THIẾT KẾ", nameof(DevRow.Design), 100), ("LỆCH VỊ TRÍ (m)", nameof(DevRow.DPos), 120),
            ("LỆCH SÂU (m)", nameof(DevRow.DDepth), 0)));
        tabs.Items.Add(new TabItem { Header = "So lỗ thực tế", Content = d });

        var (foot, bar, s) = SurveyDialogKit.Foot(this, "td.khoanno");
        _status = s;
        bar.Children.Add(GridKit.Btn("Tính", () => Compute()));
        bar.Children.Add(GridKit.Btn("Vẽ lỗ khoan", DrawHoles));
        bar.Children.Add(GridKit.Btn("Xuất Excel…", Excel));
        bar.Children.Add(GridKit.Btn("Tệp cho GNSS…", Csv));
        bar.Children.Add(GridKit.Btn("Chèn bảng vào bản vẽ", () => { if (Compute()) Done(BlastAction.Insert); }));
        bar.Children.Add(SurveyDialogKit.Primary("Lưu và đóng", () => { if (Collect()) Done(BlastAction.Close); }));
        bar.Children.Add(new Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
        DockPanel.SetDock(root, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        var main = new DockPanel { Margin = new Thickness(12) };
        main.Children.Add(root); main.Children.Add(foot); main.Children.Add(tabs);
        Content = main;
        // Runs silently on open, so a project with no boundary yet fills the summary without
        // showing an error in the status bar.
        Loaded += (_, _) => Compute(false);
    }

    public static (BlastAction Action, BlastDialog? Dialog) Show(Document doc, BlastProject p, IReadOnlyList<string> surfaces, Func<string, Func<NE, double?>> surface)
    {
        var d = new BlastDialog(doc, p, surfaces, surface);
        // A true result only comes from Done; Cancel or closing the window yields (Close, null),
        // so callers must not use the dialog in that case.
        return Application.ShowModalWindow(d) == true ? (d._action, d) : (BlastAction.Close, null);
    }
    void Done(BlastAction a) { _action = a; DialogResult = true; }

    /// <summary>
    /// Builds a fresh BlastOptions from every box, collecting all parse errors before reporting
    /// any. The project is only modified when there are no errors and the name is not blank. Empty
    /// fields fall back to W 6, a 6, b 5, edge 1, subdrill 0, inclination 90 and no row limit,
    /// while floor and collar elevations stay null.
    /// </summary>
    bool Collect()
    {
        var err = new List<string>();
        var o = new BlastOptions
        {
            Burden = GridKit.Num(_w.Text, "W", err) ?? 6, Spacing = GridKit.Num(_a.Text, "a", err) ?? 6,
            RowSpacing = GridKit.Num(_b.Text, "b", err) ?? 5, Staggered = _stag.IsChecked == true,
            EdgeMin = GridKit.Num(_edge.Text, "cách biên", err) ?? 1, FloorZ = GridKit.Num(_floor.Text, "cos đáy", err),
            Subdrill = GridKit.Num(_sub.Text, "khoan thêm", err) ?? 0, Inclination = GridKit.Num(_incl.Text, "góc nghiêng", err) ?? 90,
            CollarZ = GridKit.Num(_collar.Text, "cos miệng", err), Prefix = _prefix.Text.Trim(), MaxRows = (int)(GridKit.Num(_rows.Text, "số hàng", err) ?? 0)
        };
        if (err.Count > 0) { _status.Text = string.Join("; ", err); return false; }
        if (_name.Text.Trim().Length == 0) { _status.Text = "Chưa đặt tên bãi nổ."; return false; }
        _p.Name = _name.Text.Trim();
        _p.Options = o;
        // The manual-entry item is the only one starting with '(', so choosing it clears the
        // stored surface name.
        _p.Surface = _surf.SelectedItem is string s && !s.StartsWith('(') ? s : "";
        return true;
    }

    /// <summary>
    /// Returns true only when at least one hole was produced. When show is false, missing picks
    /// leave the status bar empty.
    /// </summary>
    bool Compute(bool show = true)
    {
        _status.Text = "";
        if (!Collect()) return false;
        _info.Text = "Biên: " + (_p.Boundary.Count >= 3 ? $"{_p.Boundary.Count} đỉnh" : "chưa chọn") + " · mép tầng: "
                     + (_p.FrontA is { } fa && _p.FrontB is { } fb ? "phương vị " + SurveyMath.Azimuth(new NE(fa[0], fa[1]), new NE(fb[0], fb[1])).ToDms(0) : "chưa chọn");
        // The boundary needs at least three vertices to form an area, and both bench-edge points
        // are needed to give the row direction.
        if (_p.Boundary.Count < 3 || _p.FrontA == null || _p.FrontB == null) { if (show) _status.Text = "Chọn biên bãi nổ và mép tầng trước."; return false; }
        try
        {
            // A null lookup tells Pattern to rely on the typed collar elevation instead of a
            // surface.
            var z = _p.Surface.Length > 0 ? _surface(_p.Surface) : null;
            _list = OpenPitSurvey.Pattern(_p.Boundary.Select(x => new NE(x[0], x[1])).ToList(),
                new NE(_p.FrontA[0], _p.FrontA[1]), new NE(_p.FrontB[0], _p.FrontB[1]), _p.Options, z);
        }
        catch (Exception ex) when (ex is ArgumentException or Core.UserException) { _status.Text = ex.Message; return false; }
        _holes.Clear();
        foreach (var h in _list)
            _holes.Add(new HoleRow(h.Name, h.Row.ToString(), DialogKit.F(h.Pos.N, 3), DialogKit.F(h.Pos.E, 3),
                h.CollarZ is { } cz ? DialogKit.F(cz, 2) : "", h.Depth is { } dp ? DialogKit.F(dp, 2) : "",
                h.Length is { } len ? DialogKit.F(len, 2) : ""));
        // Holes with no collar elevation are counted as outside the surface and reported in the
        // summary.
        var outside = _list.Count(h => h.CollarZ == null);
        // The nullable cast makes Max return null on an empty list, shown as 0 rows. Holes without
        // a length add 0 to the drilled total.
        _info.Text += $" · {_list.Count} lỗ, {_list.Max(h => (int?)h.Row) ?? 0} hàng, tổng {_list.Sum(h => h.Length ?? 0):0.0} m khoan"
            + (outside > 0 ? $" · {outside} lỗ ngoài bề mặt (chưa có cos miệng)" : "") + (_p.Options.FloorZ == null ? " · chưa nhập cos đáy tầng" : "");
        return _list.Count > 0;
    }

    void DrawHoles()
    {
        if (!Compute()) return;
        int n;
        // The document is locked while DrawHoles writes to its database, because the call comes
        // from a modal window rather than a command.
        using (_doc.LockDocument()) n = OpenPitSurveyService.DrawHoles(_doc.Database, _p, _list);
        _status.Text = $"Đã vẽ {n} lỗ khoan (layer TD-LO_KHOAN). Đóng hộp thoại để xem.";
    }

    void Excel()
    {
        // Nothing is written unless Compute succeeds and the user picks a path.
        if (!Compute() || SurveyDialogKit.SaveFile(this, "Xuất bảng lỗ khoan", "Bai no " + _p.Name, "Excel (*.xlsx)|*.xlsx") is not { } path) return;
        try
        {
            SheetWriter.WriteExcel(path, $"MẠNG LỖ KHOAN NỔ MÌN · NGÀY {DateTime.Today:dd.MM.yyyy}",
                "Bố trí lỗ khoan theo thông số bãi nổ", Sheet, VolumeCheckService.LoadSigners());
            _status.Text = "Đã lưu " + path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _status.Text = "Không lưu được (file đang mở?): " + ex.Message; }
    }
    void Csv()
    {
        if (!Compute() || SurveyDialogKit.SaveFile(this, "Tệp lỗ khoan cho GNSS", "Lo khoan " + _p.Name, "CSV (*.csv)|*.csv") is not { } path) return;
        // Each hole is written with its name, position, collar elevation (possibly null) and the
        // fixed code "LN".
        try { SurveyDialogKit.WriteCsv(path, _list.Select(h => (h.Name, h.Pos, h.CollarZ, "LN"))); _status.Text = "Đã lưu " + path; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _status.Text = "Không lưu được: " + ex.Message; }
    }

    void Actual()
    {
        // Compute runs first so the comparison uses the current design rather than a stale list.
        if (!Compute()) return;
        var dlg = new OpenFileDialog { Title = "Tệp lỗ khoan thực tế", Filter = "Tệp điểm (*.txt;*.csv)|*.txt;*.csv|Mọi tệp (*.*)|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var pts = PointFileParser.ParseFile(dlg.FileName, null).Points;
            // A file elevation within 1e-9 of zero is treated as missing, so no depth deviation is
            // computed for that hole.
            var dev = OpenPitSurvey.Compare(_list, pts.Select(p => (p.Name, new NE(p.Y, p.X), Math.Abs(p.Z) > 1e-9 ? p.Z : (double?)null)).ToList());
            _dev.Clear();
            foreach (var d in dev) _dev.Add(new DevRow(d.Actual, d.Matched ? d.Name : "không khớp",
                d.Matched ? DialogKit.F(d.DPos, 2) : "", d.DDepth is { } dd ? DialogKit.F(dd, 2) : ""));
            // DefaultIfEmpty makes the maximum 0.00 when no hole matched, instead of throwing on
            // an empty sequence.
            _status.Text = $"{dev.Count(x => x.Matched)} / {dev.Count} lỗ khớp thiết kế; lệch vị trí lớn nhất {dev.Where(x => x.Matched).Select(x => x.DPos).DefaultIfEmpty().Max():0.00} m.";
        }
        catch (IOException ex) { _status.Text = "Không đọc được tệp: " + ex.Message; }
    }
    /// <summary>
    /// Values are preformatted strings so the tables show blanks where collar, depth or length are
    /// missing.
    /// </summary>
    public sealed record HoleRow(string Name, string Row, string X, string Y, string Z, string Depth, string Len);
    /// <summary>
    /// Design reads "không khớp" and DPos is blank for drilled holes that matched no design hole.
    /// </summary>
    public sealed record DevRow(string Actual, string Design, string DPos, string DDepth);
}
