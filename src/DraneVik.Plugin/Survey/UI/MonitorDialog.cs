/*
 * Edits a ground-movement monitoring project inside AutoCAD. Survey epochs hold benchmark
 * coordinates that are typed, pasted or imported, and these are computed into per-point
 * displacements, checks and a summary. The project passed to Show is edited in place. CommitObs
 * writes the coordinate grid back into the epoch at _cur before any step that changes the
 * selection or the epoch list, and Collect adds the header fields. Compute runs Collect, keeps the
 * result in _res and refills both result tables, so drawing, Excel export and table insertion all
 * recompute first.
 */
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Reference;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DraneVik.Plugin.Features.Survey.UI;

public sealed class MonitorDialog : Window
{
    private readonly Autodesk.AutoCAD.ApplicationServices.Document _doc;
    /// <summary>
    /// The caller's project instance; epochs and header fields are written straight into it, and
    /// Result returns this same object.
    /// </summary>
    private readonly DraneVik.Plugin.Features.Survey.Logic.MonitorProject _p;
    private readonly TextBox _name = new() { Width = 200 };
    private readonly TextBox _fixed = new() { Width = 200 };
    private readonly TextBox _warn = new() { Width = 50 }, _alarm = new() { Width = 50 }, _ex = new() { Width = 60 };
    private readonly TextBox _date = new() { Width = 90 }, _note = new() { Width = 180 };
    /// <summary>
    /// Read-only mirror of _p.Epochs in the same order, so a grid row index is also an index into
    /// _p.Epochs.
    /// </summary>
    private readonly ObservableCollection<EpochRow> _ep = new();
    private readonly ObservableCollection<XyzRow> _obs = new();
    private readonly ObservableCollection<DispRow> _disp = new();
    private readonly ObservableCollection<GridKit.CheckRow> _checks = new();
    private readonly TextBlock _summary = GridKit.Summary();
    private readonly TextBlock _status;
    private readonly DataGrid _epGrid;
    /// <summary>
    /// Index of the epoch whose observations are loaded in _obs, or -1 when none is loaded;
    /// CommitObs writes only to this index.
    /// </summary>
    private int _cur = -1;
    /// <summary>
    /// Last computed result; it stays null until Compute succeeds in Collect, and Sheet and
    /// DrawVectors depend on it.
    /// </summary>
    private MonResult? _res;
    private MonitorAction _action;

    private MonitorDialog(Autodesk.AutoCAD.ApplicationServices.Document doc, DraneVik.Plugin.Features.Survey.Logic.MonitorProject p)
    {
        DialogKit.ApplyTheme(this, "Quan trắc dịch chuyển — " + p.Name, 1100);
        SizeToContent = SizeToContent.Manual; Height = 760; ResizeMode = ResizeMode.CanResize;
        _doc = doc; _p = p;
        // Captured before any edit so the caller can compare it with Result.Name to detect a
        // rename.
        OldName = p.Name;

        _name.Text = p.Name;
        _fixed.Text = string.Join(", ", p.FixedPoints);
        _warn.Text = GridKit.S(p.WarnVelocity, 3); _alarm.Text = GridKit.S(p.AlarmVelocity, 3);
        _ex.Text = GridKit.S(p.Exaggeration, 3);
        _date.Text = DateTime.Today.ToString("dd.MM.yyyy", GridKit.Inv);

        var top = new StackPanel();
        top.Children.Add(DialogKit.Hint(
            "Mỗi chu kỳ: ngày đo + toạ độ, độ cao các mốc (gõ, dán từ Excel, hoặc nhập tệp). Dịch chuyển so chu kỳ trước: ξ = √(ΔX² + ΔY²) (45), hướng α (46), η = ΔH (40), b = √(ξ² + η²) (41), tốc độ V = b / ΔT mm/ngđ (44); tổng so chu kỳ đầu. " +
            "Mốc cố định kiểm ổn định (≤ 10 mm). Ngưỡng tốc độ cảnh báo / nguy hiểm do phòng chốt."));
        top.Children.Add(GridKit.Wrap(DialogKit.Label("Tuyến / khu "), _name, DialogKit.Label("   Mốc cố định "), _fixed,
            DialogKit.Label("   Cảnh báo ≥ "), _warn, DialogKit.Label(" nguy hiểm ≥ "), _alarm, DialogKit.Label(" mm/ngđ   phóng đại véc tơ "), _ex));
        _fixed.ToolTip = "Tên các mốc cố định (gốc), cách nhau dấu phẩy";

        // Chu kỳ + toạ độ
        var epPanel = new DockPanel { Width = 330 };
        var addBar = GridKit.Wrap(DialogKit.Label("Ngày "), _date, DialogKit.Label(" ghi chú "), _note);
        var epBtns = GridKit.Wrap(GridKit.Btn("Thêm chu kỳ", AddEpoch),
            GridKit.Btn("Nhập tệp…", ImportEpoch), GridKit.Btn("Xóa", DeleteEpoch));
        DockPanel.SetDock(addBar, Dock.Top); DockPanel.SetDock(epBtns, Dock.Top);
        epPanel.Children.Add(addBar); epPanel.Children.Add(epBtns);
        _epGrid = GridKit.Table(_ep, true, ("CHU KỲ (NGÀY)", "Date", 100), ("GHI CHÚ", "Note", 0), ("MỐC", "Count", 50));
        _epGrid.SelectionChanged += (_, _) => SelectEpoch(_epGrid.SelectedIndex);
        epPanel.Children.Add(_epGrid);

        var left = new DockPanel();
        DockPanel.SetDock(epPanel, Dock.Left);
        left.Children.Add(epPanel);
        left.Children.Add(GridKit.Table(_obs, false, ("MỐC", "Name", 80), ("X", "X", 120), ("Y", "Y", 120), ("H", "H", 0)));

        var right = new DockPanel();
        DockPanel.SetDock(_summary, Dock.Top);
        right.Children.Add(_summary);
        right.Children.Add(GridKit.Split(
            GridKit.Table(_disp, true,
                ("MỐC", "Point", 70), ("NGÀY", "Date", 80), ("ξ mm", "Xi", 60), ("η mm", "Eta", 60),
                ("b mm", "B", 60), ("HƯỚNG α", "Az", 80), ("GÓC δ", "Dip", 60), ("V mm/ngđ", "V", 70),
                ("b TỔNG", "TotalB", 60), ("MỨC", "Level", 0)),
            GridKit.CheckTable(_checks), 1.4, 1));

        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "Chu kỳ đo", Content = left });
        tabs.Items.Add(new TabItem { Header = "Dịch chuyển", Content = right });

        var (helpPanel, footPanel, status) = SurveyDialogKit.Foot(this, "td.quantrac");
        _status = status;
        // Switches to the displacement tab only when at least one displacement row was produced.
        footPanel.Children.Add(GridKit.Btn("Tính", () => { if (Compute()) tabs.SelectedIndex = 1; }));
        footPanel.Children.Add(GridKit.Btn("Vẽ véc tơ", DrawVectors));
        footPanel.Children.Add(GridKit.Btn("Xuất Excel…", Excel));
        // Closes with the Insert action only after a successful Compute, so the caller gets a
        // fresh Sheet.
        footPanel.Children.Add(GridKit.Btn("Chèn bảng vào bản vẽ", () => { if (Compute()) Done(MonitorAction.Insert); }));
        // Saving validates and stores inputs through Collect but does not compute.
        footPanel.Children.Add(SurveyDialogKit.Primary("Lưu và đóng", () => { if (Collect()) Done(MonitorAction.Close); }));
        footPanel.Children.Add(new Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });

        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(helpPanel, Dock.Bottom);
        root.Children.Add(top); root.Children.Add(helpPanel); root.Children.Add(tabs);
        Content = root;

        FillEpochs();
        // Selecting the last row raises SelectionChanged, which loads that epoch's coordinates
        // through SelectEpoch; with _cur still -1, nothing is committed first.
        if (_ep.Count > 0) _epGrid.SelectedIndex = _ep.Count - 1;
        // Runs with show set to false so that a project with fewer than two epochs opens without
        // an error message in the status bar.
        Loaded += (_, _) => Compute(show: false);   // tính mẫu để bảng dịch chuyển có số
    }

    public MonitorProject Result => _p;
    public string OldName { get; }

    /// <summary>Bảng quan trắc dịch chuyển — dùng cho bản in / báo cáo.
    /// Lấy kết quả TÍNH ĐƯỢC (<see cref="Compute"/>, tự tính khi mở hộp thoại).</summary>
    public System.Collections.Generic.List<SheetBlock> Sheet =>
        _res is null ? new() : OpenPitSurvey.MonitorSheet(_p, _res);

    public static (MonitorAction Action, MonitorDialog? Dialog) Show(Autodesk.AutoCAD.ApplicationServices.Document doc,
        DraneVik.Plugin.Features.Survey.Logic.MonitorProject p)
    {
        var d = new MonitorDialog(doc, p);
        bool? ok = Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d);
        // Any result other than true, including the Hủy button (IsCancel), yields Close with a
        // null dialog, so a null dialog means cancelled.
        return ok != true ? (MonitorAction.Close, null) : (d._action, d);
    }

    private void Done(MonitorAction a) { _action = a; DialogResult = true; }

    /// <summary>Dòng đọc của bảng chu kỳ.</summary>
    public sealed class EpochRow : INotifyPropertyChanged
    {
        private string _count = "";
        public string Date { get; set; } = ""; public string Note { get; set; } = "";
        public string Count { get => _count; set { _count = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count))); } }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>Dòng bảng dịch chuyển.</summary>
    public sealed record DispRow(string Point, string Date, string Xi, string Eta, string B, string Az, string Dip, string V, string TotalB, string Level);

    /// <summary>
    /// Rebuilds the epoch rows from _p.Epochs; clearing _ep can raise SelectionChanged, which is
    /// why callers set _cur to -1 first.
    /// </summary>
    private void FillEpochs()
    {
        _ep.Clear();
        foreach (var e in _p.Epochs)
            _ep.Add(new EpochRow { Date = e.Date.ToString("dd.MM.yyyy", GridKit.Inv), Note = e.Note, Count = e.Obs.Count.ToString() });
    }

    /// <summary>Ghi bảng toạ độ đang mở về chu kỳ đang chọn.</summary>
    private bool CommitObs()
    {
        // With no loaded epoch there is nothing to write, so this counts as success.
        if (_cur < 0 || _cur >= _p.Epochs.Count) return true;
        var errs = new System.Collections.Generic.List<string>();
        var obs = new System.Collections.Generic.List<MonObs>();
        foreach (var r in _obs)
        {
            // Rows with a blank name are dropped silently, so clearing a name removes that
            // benchmark from the epoch.
            if (r.Name.Trim().Length == 0) continue;
            // Because of the ||, Y is not parsed when X fails; either failure skips the row, while
            // H may stay null.
            if (GridKit.Num(r.X, "X " + r.Name, errs) is not { } x || GridKit.Num(r.Y, "Y " + r.Name, errs) is not { } y) continue;
            obs.Add(new MonObs { Point = r.Name.Trim(), N = x, E = y, H = GridKit.Num(r.H, "H " + r.Name, errs) });
        }
        // Any parse error leaves the stored epoch untouched and shows only the first three
        // messages.
        if (errs.Count > 0) { _status.Text = string.Join("; ", errs.Take(3)); return false; }
        // MonEpoch is replaced through a with expression, so the list element is swapped rather
        // than mutated.
        _p.Epochs[_cur] = _p.Epochs[_cur] with { Obs = obs };
        if (_cur < _ep.Count) _ep[_cur].Count = obs.Count.ToString();
        return true;
    }

    private void SelectEpoch(int i)
    {
        // Re-selecting the same row must not reload the grid, which would discard unsaved edits.
        if (i == _cur) return;
        // When the current grid has bad numbers, the switch is refused, _cur and _obs keep the old
        // epoch, the grid selection returns to that epoch, and the status shows the errors.
        if (!CommitObs()) { _epGrid.SelectedIndex = _cur; return; }
        _cur = i;
        _obs.Clear();
        if (i < 0 || i >= _p.Epochs.Count) return;
        foreach (var o in _p.Epochs[i].Obs)
            _obs.Add(new XyzRow { Name = o.Point, X = DialogKit.F(o.N, 3), Y = DialogKit.F(o.E, 3), H = GridKit.S(o.H, 3) });
    }

    private void AddEpoch()
    {
        if (!CommitObs()) return;
        if (!DlgUtil.TryDate(_date.Text, out var d)) { _status.Text = "Ngày dạng dd.mm.yyyy"; return; }
        // The latest epoch by date is used, not the last in list order.
        var last = _p.Epochs.OrderBy(x => x.Date).LastOrDefault();
        // Chép toạ độ của chu kỳ trước làm khởi điểm (người dùng sửa thành số đo mới)
        _p.Epochs.Add(new MonEpoch { Date = d, Note = _note.Text.Trim(), Obs = last?.Obs.Select(o => o with { }).ToList() ?? new() });
        _p.Epochs = _p.Epochs.OrderBy(x => x.Date).ToList();
        // The list has just been re-sorted, so the old index may now point at another epoch;
        // resetting it stops SelectEpoch from committing the grid into that epoch.
        _cur = -1;
        FillEpochs();
        // When two epochs share a date, FindIndex selects the first of them.
        _epGrid.SelectedIndex = _p.Epochs.FindIndex(x => x.Date == d);
        _status.Text = last != null ? "Đã thêm chu kỳ (chép toạ độ chu kỳ trước — sửa thành số đo mới)." : "Đã thêm chu kỳ đầu.";
    }

    private void ImportEpoch()
    {
        if (!CommitObs()) return;
        if (!DlgUtil.TryDate(_date.Text, out var d)) { _status.Text = "Nhập ngày đo của tệp (dd.mm.yyyy) trước."; return; }
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Tệp toạ độ mốc của chu kỳ", Filter = "Tệp điểm (*.txt;*.csv)|*.txt;*.csv|Mọi tệp (*.*)|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var res = PointFileParser.ParseFile(dlg.FileName);
            // Importing replaces any epoch already on the same date instead of adding a duplicate.
            _p.Epochs.RemoveAll(x => x.Date == d);
            _p.Epochs.Add(new MonEpoch
            {
                Date = d, Note = Path.GetFileName(dlg.FileName),
                Obs = res.Points.Select(q => new MonObs { Point = q.Name, N = q.Y, E = q.X, H = q.Z }).ToList()
            });
            _p.Epochs = _p.Epochs.OrderBy(x => x.Date).ToList();
            _cur = -1;
            FillEpochs();
            _epGrid.SelectedIndex = _p.Epochs.FindIndex(x => x.Date == d);
            _status.Text = $"Đã nhập {res.Points.Count} mốc cho chu kỳ {d:dd.MM.yyyy}.";
        }
        catch (IOException ex) { _status.Text = "Không đọc được tệp: " + ex.Message; }
    }

    private void DeleteEpoch()
    {
        if (_cur < 0 || _cur >= _p.Epochs.Count || !Dialogs.Ask($"Xóa chu kỳ {_p.Epochs[_cur].Date:dd.MM.yyyy}?")) return;
        _p.Epochs.RemoveAt(_cur);
        // The grid is cleared without committing because its epoch no longer exists.
        _cur = -1; _obs.Clear();
        FillEpochs();
    }

    /// <summary>Thu thập tham số (có kiểm tra).</summary>
    private bool Collect()
    {
        if (!CommitObs()) return false;
        var errs = new System.Collections.Generic.List<string>();
        // Each field is parsed on its own so that every bad entry appears in the error list at
        // once.
        double? wn = GridKit.Num(_warn.Text, "Ngưỡng cảnh báo", errs), an = GridKit.Num(_alarm.Text, "Ngưỡng nguy hiểm", errs);
        double? ex = GridKit.Num(_ex.Text, "Phóng đại", errs);
        if (errs.Count > 0) { _status.Text = string.Join("; ", errs); return false; }
        if (_name.Text.Trim().Length == 0) { _status.Text = "Chưa đặt tên tuyến / khu quan trắc."; return false; }
        _p.Name = _name.Text.Trim();
        // Names may be separated by a comma or a semicolon.
        _p.FixedPoints = TextSplit.SplitTrim(_fixed.Text, ',', ';').ToList();
        // A null parsed value falls back to warning 1, danger 10 and exaggeration 200.
        _p.WarnVelocity = wn ?? 1; _p.AlarmVelocity = an ?? 10; _p.Exaggeration = ex ?? 200;
        return true;
    }

    /// <summary>Tính và đưa vào bảng. <paramref name="show"/>=false: tính mẫu lúc mở.</summary>
    private bool Compute(bool show = true)
    {
        _status.Text = "";
        // Collect also commits the open coordinate grid, so the computation sees the latest edits.
        if (!Collect()) return false;
        _res = OpenPitSurvey.Compute(_p);
        _disp.Clear();
        foreach (var r in _res.Rows)
            _disp.Add(new DispRow(
                r.Point + (r.Fixed ? " (cố định)" : ""), r.Date.ToString("dd.MM.yyyy", GridKit.Inv),
                DialogKit.F(r.Xi, 1), r.Eta is double e ? DialogKit.F(e, 1) : "",
                DialogKit.F(r.B, 1), Angle.ToDms(r.Azimuth),
                r.Dip is double d ? $"{d:0.0}°" : "",
                double.IsNaN(r.Velocity) ? "—" : DialogKit.F(r.Velocity, 2),
                DialogKit.F(r.TotalB, 1), Lv(r.Level)));
        GridKit.Fill(_checks, _res.Checks);
        _summary.Text = _res.Rows.Count == 0
            ? string.Join("\n", _res.Warnings)
            : $"Tốc độ lớn nhất chu kỳ cuối {_res.MaxVelocity:0.00} mm/ngđ → đề xuất đo lại sau ≈ {_res.NextIntervalDays:0} ngày (12.2.3.2)." +
              $"  Mốc nguy hiểm: {string.Join(", ", _res.Rows.Where(r => r.Date == _p.Epochs.Max(x => x.Date) && r.Level == 2).Select(r => r.Point).DefaultIfEmpty("không"))}.";
        // Publishes the checks under the key td.quantrac, the same key passed to SurveyDialogKit.Foot.
        RefCatalog.Publish("td.quantrac", _p.Name,
            _res.Checks.Select(c => new RefLive(c.Item, c.Value, c.Limit, c.Pass, c.Clause)), new[] { _summary.Text });
        if (_res.Rows.Count == 0 && show) _status.Text = "Cần ít nhất 2 chu kỳ đo.";
        // True only when displacement rows exist, which needs at least two epochs.
        return _res.Rows.Count > 0;

        // Level 2 maps to danger, 1 to warning, and any other value to an empty cell.
        static string Lv(int i) => i == 2 ? "NGUY HIỂM" : i == 1 ? "Cảnh báo" : "";
    }

    private void DrawVectors()
    {
        // Recomputing first guarantees _res is set, which the ! below relies on.
        if (!Compute()) return;
        int n;
        // The database write happens under a document lock, and n keeps the count for the message
        // after the lock is released.
        using (_doc.LockDocument())
        {
            var db = _doc.Database;
            n = OpenPitSurveyService.DrawVectors(db, _p, _res!, SurveySettings.Load());
        }
        _status.Text = $"Đã vẽ véc tơ dịch chuyển {n} mốc (layer TD-QUAN_TRAC, phóng đại {_p.Exaggeration:0}×). Đóng hộp thoại để xem.";
    }

    private void Excel()
    {
        // Recomputing first means Sheet reflects the current inputs.
        if (!Compute()) return;
        var path = SurveyDialogKit.SaveFile(this, "Xuất kết quả quan trắc", "Quan trac " + _p.Name, "Excel (*.xlsx)|*.xlsx");
        if (path is null) return;
        try
        {
            SheetWriter.WriteExcel(path, $"QUAN TRẮC DỊCH CHUYỂN · NGÀY {DateTime.Today:dd.MM.yyyy}",
                "Căn cứ: TCVN 10673:2015 điều 12.2", Sheet, DraneVik.Plugin.Features.OpenPit.VolumeCheckService.LoadSigners());
            _status.Text = "Đã lưu " + path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _status.Text = "Không lưu được (file đang mở?): " + ex.Message; }
    }
}
