/*
 * A modal WPF window gathers tunnel-axis, scan-file and design-profile inputs into a shared
 * ScanSectionState. It slices one or two point clouds into cross-sections and lists them as
 * formatted rows. Collect copies every control back into that state and validates the numbers.
 * Compute then runs each scan file through Run, fills Sections and Sections2, and rebuilds the
 * table, pairing second-scan sections with first-scan ones by chainage. Excel export reads those
 * same rows. Drawing and axis picking close the window with a ScanAction, which Show returns along
 * with the dialog so the caller can use State and Sections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Mặt cắt lò từ đám mây điểm scan: quét theo lát dọc trục đường lò, tính đường bao thực tế.
/// Có thể thêm lần quét thứ hai để tính độ hội tụ.</summary>
public sealed class ScanSectionDialog : Window
{
    /// <summary>
    /// Positions matter: the combo's SelectedIndex is cast straight to ProfileShape, so this order
    /// must follow that enum's values.
    /// </summary>
    static readonly string[] Shapes = { "vòm", "hình thang", "chữ nhật" };
    public ScanSectionState State => _s;
    /// <summary>
    /// Filled by Compute from the first scan and read by the caller after Show; Sections2 holds the
    /// second scan and stays empty when that file does not exist.
    /// </summary>
    public List<ScanSection> Sections { get; } = [];
    public List<ScanSection> Sections2 { get; } = [];
    /// <summary>
    /// The same state object the caller passed in; Collect overwrites its fields in place.
    /// </summary>
    readonly ScanSectionState _s;
    readonly IReadOnlyList<Drift> _drifts;
    readonly ComboBox _drift = new() { Width = 180 };
    readonly ComboBox _shape = new() { Width = 100, ItemsSource = Shapes };
    readonly TextBox _f1 = new() { Width = 420, IsReadOnly = true }, _f2 = new() { Width = 420, IsReadOnly = true },
        _step = new() { Width = 50 }, _thick = new() { Width = 50 }, _off = new() { Width = 50 },
        _b = new() { Width = 50 }, _h = new() { Width = 50 }, _top = new() { Width = 50 }, _f = new() { Width = 50 };
    readonly CheckBox _useDesign = new() { Content = "So với mặt cắt thiết kế" };
    readonly CheckBox _floorAxis = new() { Content = "Cos nền theo trục thiết kế (bỏ tick: thấp nhất của lát)",
        Margin = new Thickness(12, 0, 0, 0) };
    readonly TextBlock _status;
    readonly ObservableCollection<SecRow> _rows = [];
    readonly TextBlock _info = GridKit.Summary();

    /// <summary>Một dòng bảng mặt cắt: dạng chuỗi đã định dạng. Lần 2 và hội tụ để rỗng nếu không có.</summary>
    public sealed record SecRow(string S, string N, string Area, string Design, string Over, string Under,
        string W, string H, string Area2, string DArea, string DW, string DH);

    /// <summary>Số rỗng thì để trống.</summary>
    internal static string OrEmpty(double? v, int d = 2) => v.HasValue ? DialogKit.F(v.GetValueOrDefault(), d) : "";

    ScanSectionDialog(ScanSectionState s, IReadOnlyList<Drift> drifts)
    {
        DialogKit.ApplyTheme(this, "Mặt cắt lò từ đám mây điểm", 1100);
        SizeToContent = SizeToContent.Manual;
        Height = 720;
        ResizeMode = ResizeMode.CanResize;
        _s = s; _drifts = drifts;
        // The first entry is a placeholder for the polyline axis. Only drifts with at least two
        // design-axis vertices are listed, so every real entry yields a usable axis in Axis.
        _drift.ItemsSource = new[] { "(trục chọn từ polyline)" }
            .Concat(drifts.Where(d => d.DesignAxis.Count >= 2).Select(d => d.Name)).ToList();
        // A saved drift name that no longer has a usable design axis falls back to the
        // placeholder.
        _drift.SelectedItem = drifts.Any(d => d.Name == s.Drift && d.DesignAxis.Count >= 2)
            ? s.Drift : "(trục chọn từ polyline)";
        _f1.Text = s.File1; _f2.Text = s.File2;
        _step.Text = GridKit.S(s.Step, 3); _thick.Text = GridKit.S(s.Thickness, 3);
        _off.Text = GridKit.S(s.MaxOffset, 3); _useDesign.IsChecked = s.UseDesign;
        _floorAxis.IsChecked = s.FloorFromAxis;
        // The cast relies on ProfileShape values matching the positions in Shapes.
        _shape.SelectedIndex = (int)s.Design.Shape;
        _b.Text = GridKit.S(s.Design.Width, 3); _h.Text = GridKit.S(s.Design.Height, 3);
        _top.Text = GridKit.S(s.Design.TopWidth, 3); _f.Text = GridKit.S(s.Design.Rise, 3);

        var top = new StackPanel();
        top.Children.Add(DialogKit.Hint("Trục lò: trục thiết kế của đường lò (Cho hướng) hoặc chọn polyline. "
            + "Mỗi bước lấy lát dày t quanh lý trình → đường bao mặt cắt theo 72 tia từ tâm → diện tích, rộng, cao. "
            + "So mặt cắt thiết kế: đào lẹm / đào thiếu (m²) theo tia. "
            + "Lần quét 2 (không bắt buộc): hội tụ lò = chênh diện tích, rộng, cao giữa 2 lần."));
        top.Children.Add(GridKit.Wrap(
            DialogKit.Label("Trục "), _drift, GridKit.Gap(6), GridKit.Btn("Chọn polyline trục…", () => { if (Collect()) Done(ScanAction.PickAxis); }), _info));
        top.Children.Add(GridKit.Wrap(
            DialogKit.Label("Lần quét 1 "), _f1, GridKit.Gap(6), GridKit.Btn("Mở…", () => Pick(_f1))));
        top.Children.Add(GridKit.Wrap(
            DialogKit.Label("Lần quét 2 "), _f2, GridKit.Gap(6),
            GridKit.Btn("Mở…", () => Pick(_f2)), GridKit.Btn("Bỏ", () => _f2.Text = "")));
        top.Children.Add(GridKit.Wrap(
            DialogKit.Label("Bước (m) "), _step, DialogKit.Label("  dày lát (m) "), _thick,
            DialogKit.Label("  lệch trục tối đa (m) "), _off));
        top.Children.Add(GridKit.Wrap(
            _useDesign, GridKit.Gap(12), DialogKit.Label("dạng "), _shape,
            DialogKit.Label("  rộng nền B "), _b, DialogKit.Label("  cao tường h / cao H "), _h,
            DialogKit.Label("  rộng nóc b "), _top, DialogKit.Label("  cao vòm f "), _f, _floorAxis));

        var grid = GridKit.Table<SecRow>(_rows, true,
            ("LÝ TRÌNH", "S", 70), ("SỐ ĐIỂM", "N", 70), ("S THỰC TẾ m²", "Area", 90),
            ("S THIẾT KẾ", "Design", 80), ("ĐÀO LẸM", "Over", 70), ("ĐÀO THIẾU", "Under", 70),
            ("RỘNG m", "W", 60), ("CAO m", "H", 60),
            ("S LẦN 2", "Area2", 70), ("ΔS m²", "DArea", 60), ("Δ RỘNG", "DW", 60), ("Δ CAO", "DH", 0));

        var (foot, acts, status) = SurveyDialogKit.Foot(this, "td.matcatscan");
        _status = status;
        acts.Children.Add(GridKit.Btn("Tính", () => Compute()));
        acts.Children.Add(GridKit.Btn("Xuất Excel…", Excel));
        // Existing sections are reused as they are; Compute runs only when there are none. The
        // dialog closes with Draw only when at least one section exists.
        acts.Children.Add(SurveyDialogKit.Primary("Vẽ mặt cắt vào bản vẽ", () => { if (Sections.Count > 0 || Compute()) Done(ScanAction.Draw); }));
        // IsCancel lets Esc close the window without setting DialogResult to true, so Show reports
        // Close.
        acts.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });

        var dock = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(foot, Dock.Bottom);
        // The grid is added last, so the DockPanel's default last-child fill gives it the space
        // between the top panel and the footer.
        dock.Children.Add(top); dock.Children.Add(foot); dock.Children.Add(grid);
        Content = dock;
        ShowAxis();
    }

    public static (ScanAction Action, ScanSectionDialog? Dialog) Show(ScanSectionState s, IReadOnlyList<Drift> drifts)
    {
        var d = new ScanSectionDialog(s, drifts);
        // Only Done sets DialogResult to true. Closing the window any other way returns Close and
        // no dialog.
        if (AcApp.ShowModalWindow(d) != true) return (ScanAction.Close, null);
        return (d._action, d);
    }

    ScanAction _action;
    void Done(ScanAction a) { _action = a; DialogResult = true; }

    void Pick(TextBox t)
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Tệp quét lò",
            Filter = "Đám mây điểm (*.las;*.xyz;*.txt;*.csv;*.pts)|*.las;*.xyz;*.txt;*.csv;*.pts|Mọi tệp (*.*)|*.*",
        };
        if (d.ShowDialog(this) == true) t.Text = d.FileName;
    }

    List<AxisVertex> Axis()
    {
        var name = _drift.SelectedItem as string;
        var d = _drifts.FirstOrDefault(x => x.Name == name);
        // A listed drift's design axis takes precedence. With the placeholder selected, the
        // state's Axis is used, and it may have fewer than two vertices.
        return d is { DesignAxis.Count: >= 2 } ? d.DesignAxis : _s.Axis;
    }

    void ShowAxis()
    {
        var ax = Axis();
        // The elevation note appears only when every vertex carries an H value.
        _info.Text = ax.Count >= 2
            ? $"  trục dài {TunnelDrive.Length(ax):0.0} m, {ax.Count} đỉnh" + (ax.All(v => v.H != null) ? ", có cao độ nền"
                : ", chưa có cao độ")
            : "  chưa có trục";
    }

    bool Collect()
    {
        var e = new List<string>();
        // Placeholder entries start with '(' and are stored as an empty drift name.
        _s.Drift = _drift.SelectedItem is string n && !n.StartsWith('(') ? n : "";
        _s.File1 = _f1.Text; _s.File2 = _f2.Text;
        // Each field falls back to a default when Num yields null: step 5 m, slice 0.3 m, offset 6
        // m, B 4.5, h 1.8, b 3.5 and f 1.5. Any message Num adds to e makes Collect fail.
        _s.Step = GridKit.Num(_step.Text, "Bước", e) ?? 5;
        _s.Thickness = GridKit.Num(_thick.Text, "Dày lát", e) ?? 0.3;
        _s.MaxOffset = GridKit.Num(_off.Text, "Lệch trục", e) ?? 6;
        _s.UseDesign = _useDesign.IsChecked == true;
        _s.FloorFromAxis = _floorAxis.IsChecked == true;
        _s.Design = new DesignProfile
        {
            Shape = (ProfileShape)Math.Max(0, _shape.SelectedIndex),
            Width = GridKit.Num(_b.Text, "B", e) ?? 4.5, Height = GridKit.Num(_h.Text, "h", e) ?? 1.8,
            TopWidth = GridKit.Num(_top.Text, "b", e) ?? 3.5, Rise = GridKit.Num(_f.Text, "f", e) ?? 1.5,
        };
        // The state fields are already overwritten even when this returns false; the errors are
        // joined with "; ".
        if (e.Count > 0) { _status.Text = string.Join("; ", e); return false; }
        return true;
    }

    /// <summary>Quét một tệp: cắt đám mây điểm thành lát theo trục lò rồi dựng mặt cắt từng lát.</summary>
    List<ScanSection> Run(string file, List<AxisVertex> ax)
    {
        var cloud = CloudReader.Read(file);
        // Slice returns point groups keyed by step index; ordering by key lists the sections by
        // increasing chainage.
        var slices = ScanSections.Slice(cloud, ax, _s.Step, _s.Thickness, _s.MaxOffset);
        var list = new List<ScanSection>();
        foreach (var (i, pts) in slices.OrderBy(x => x.Key))
        {
            // Chainage is index × step, so index 3 with a 5 m step gives s = 15 m.
            var s = i * _s.Step;
            // The floor level comes from the design axis only when that box is ticked. Otherwise
            // null is passed, which the checkbox label describes as using the slice's lowest
            // point.
            var floor = _s.FloorFromAxis ? TunnelDrive.FloorAt(ax, s) : null;
            // The design profile is passed only when comparing against it. A slice for which Build
            // returns null is dropped.
            var sec = ScanSections.Build(s, pts, floor, _s.UseDesign ? _s.Design : null);
            if (sec != null) list.Add(sec);
        }
        return list;
    }

    bool Compute()
    {
        _status.Text = "";
        if (!Collect()) return false;
        // Refreshes the axis summary, since the drift selection may have changed since the window
        // opened.
        ShowAxis();
        var ax = Axis();
        if (ax.Count < 2)
        {
            _status.Text = "Chọn đường lò có trục thiết kế hoặc chọn polyline trục.";
            return false;
        }
        if (!File.Exists(_s.File1))
        {
            _status.Text = "Chọn tệp lần quét 1.";
            return false;
        }
        try
        {
            // The finally block restores the cursor even when an exception is not caught here.
            Mouse.OverrideCursor = Cursors.Wait;
            // If the first Run throws, Sections stays empty. If the second throws, Sections keeps
            // the scan-1 results and Sections2 is empty.
            Sections.Clear();
            Sections.AddRange(Run(_s.File1, ax));
            Sections2.Clear();
            // The second scan is optional; an empty or missing path simply skips it.
            if (File.Exists(_s.File2)) Sections2.AddRange(Run(_s.File2, ax));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException)
        {
            // Only I/O, data-format and argument errors are reported here; any other exception
            // propagates.
            _status.Text = ex.Message;
            return false;
        }
        finally { Mouse.OverrideCursor = null; }

        _rows.Clear();
        foreach (var x in Sections)
        {
            // Both scans are sliced with the same axis and step, so a shared index gives the same
            // chainage, and 1e-6 m absorbs rounding. Differences are scan 1 minus scan 2: areas of
            // 12.40 and 12.15 give ΔS 0.25.
            var s2 = Sections2.FirstOrDefault(z => Math.Abs(z.S - x.S) < 1e-6);
            _rows.Add(new SecRow(
                DialogKit.F(x.S, 1), x.Count.ToString(), DialogKit.F(x.Area, 2),
                OrEmpty(x.DesignArea, 2), OrEmpty(x.Over, 2), OrEmpty(x.Under, 2),
                DialogKit.F(x.Width, 2), DialogKit.F(x.Height, 2),
                OrEmpty(s2?.Area, 2), s2 != null ? DialogKit.F(x.Area - s2.Area, 2) : "",
                s2 != null ? DialogKit.F(x.Width - s2.Width, 3) : "",
                s2 != null ? DialogKit.F(x.Height - s2.Height, 3) : ""));
        }
        // Checked after the rows are cleared, so an empty result also empties the table.
        if (Sections.Count == 0)
        {
            _status.Text = "Không có lát nào đủ điểm — kiểm trục (đúng hệ toạ độ?), bề dày lát, lệch trục tối đa.";
            return false;
        }
        // Missing over- or under-break values count as 0 in the averages: over-break values of
        // 0.4, none and 0.2 average to 0.20.
        _status.Text = $"{Sections.Count} mặt cắt" + (Sections2.Count > 0 ? $", lần 2: {Sections2.Count}" : "")
            + (_s.UseDesign ? $" · tổng đào lẹm trung bình {Sections.Average(x => x.Over ?? 0):0.00} m², "
                + $"đào thiếu {Sections.Average(x => x.Under ?? 0):0.00} m²" : "");
        return true;
    }

    void Excel()
    {
        // Computes only when no sections exist yet; otherwise the current results are exported as
        // they are.
        if (Sections.Count == 0 && !Compute()) return;
        var file = SurveyDialogKit.SaveFile(this, "Xuất mặt cắt lò từ scan", "Mat cat scan", "Excel (*.xlsx)|*.xlsx");
        if (file == null) return;
        // The sheet is built from the table's formatted strings, so the cells match the grid's
        // decimals and column order.
        var block = new SheetBlock("MẶT CẮT LÒ TỪ ĐÁM MÂY ĐIỂM",
            new[] { "Lý trình", "Số điểm", "S thực tế", "S thiết kế", "Đào lẹm", "Đào thiếu", "Rộng", "Cao",
                "S lần 2", "ΔS", "Δ rộng", "Δ cao" },
            _rows.Select(r => new[] { r.S, r.N, r.Area, r.Design, r.Over, r.Under, r.W, r.H,
                r.Area2, r.DArea, r.DW, r.DH }).ToList());
        try
        {
            // The title carries today's date, and the signer list is loaded from
            // VolumeCheckService for the sheet.
            SheetWriter.WriteExcel(file, $"MẶT CẮT LÒ TỪ SCAN · NGÀY {DateTime.Today:dd.MM.yyyy}",
                "Mặt cắt theo trục lò, so thiết kế, hội tụ giữa 2 lần quét", [block], VolumeCheckService.LoadSigners());
            // Only IOException and UnauthorizedAccessException are caught; the message suggests the
            // target file may be open elsewhere.
            _status.Text = "Đã lưu " + file;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _status.Text = "Không lưu được (file đang mở?): " + ex.Message; }
    }
}
