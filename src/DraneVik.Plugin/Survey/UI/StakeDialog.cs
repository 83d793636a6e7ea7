/*
 * Stakeout-element dialog that gathers the station, backsight, station height, instrument and
 * target heights and a grid of target points, computes one stake row per target with
 * OpenPitSurvey.Stake, and shows the results beside the input. Collect rebuilds State from the
 * controls, and Compute always runs Collect first, then rebuilds _rows and the output grid. Every
 * export and the insert action run Compute before writing, so files and the drawing table match
 * the grid on screen. Done records the chosen action and closes the window, and Show hands that
 * action and the dialog back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;

namespace DraneVik.Plugin.Features.Survey.UI;

using System.Text; using DraneVik.Plugin.Features.Survey.Logic; using DraneVik.Plugin.Features.OpenPit; using DraneVik.Plugin.Features.OpenPit.Logic; using Microsoft.Win32;

/// <summary>Dialog cắm điểm theo tọa độ: nhập trạm máy / định hướng / cao máy / cao gương trên bảng tra mốc (tự điền X-Y), chọn điểm cần cắm trên bản vẽ hoặc từ tệp; tính; xuất bảng hoặc chèn bảng vào bản vẽ.</summary>
public sealed class StakeDialog : Window
{
    /// <summary>
    /// Station height text. It is seeded from the saved state, or from the catalog when the saved
    /// value is null.
    /// </summary>
    private readonly TextBox _sh = new TextBox { Width = 80 };
    private readonly TextBox _hi = new TextBox { Width = 50 };
    private readonly TextBox _ht = new TextBox { Width = 50 };
    private readonly KnownPointRow _st; private readonly KnownPointRow _bk;
    private readonly ObservableCollection<XyzRow> _in = new();
    private readonly ObservableCollection<OutRow> _out = new();
    private readonly TextBlock _status;
    private readonly IReadOnlyList<ControlPoint> _catalog;
    /// <summary>
    /// Rows from the last Compute. Sheet and Csv read them, so they are only current after a
    /// successful Compute.
    /// </summary>
    private List<StakeRow> _rows = new();
    private StakeAction _action;
    public StakeState State { get; private set; }
    public List<SheetBlock> Sheet => OpenPitSurvey.StakeSheet(State.Station, State.Back, _rows);

    private StakeDialog(StakeState s, IReadOnlyList<ControlPoint> catalog)
    {
        DialogKit.ApplyTheme(this, "Cắm mốc — yếu tố bố trí", 1000);
        SizeToContent = SizeToContent.Manual; Height = 680; ResizeMode = ResizeMode.CanResize;
        State = s; _catalog = catalog;
        _st = GridKit.Point(catalog, s.Station);
        _bk = GridKit.Point(catalog, s.Back);
        _sh.Text = GridKit.S(s.StationH, 3);
        // This fallback matches the station name exactly, while the LostFocus handler below
        // ignores case.
        if (s.StationH is null &&
            catalog.FirstOrDefault(c => c.Name == s.Station)?.H is { } g)
            _sh.Text = DialogKit.F(g, 3);
        // Leaving the station name field overwrites H with the catalog height of a
        // case-insensitive match, even if one was typed. With no match, or a match without H, the
        // text is left as is.
        _st.Name.LostFocus += (_, _) =>
            { if (catalog.FirstOrDefault(c => string.Equals(c.Name, _st.Name.Text.Trim(), StringComparison.OrdinalIgnoreCase))?.H is { } hh)
                  _sh.Text = DialogKit.F(hh, 3); };
        _hi.Text = GridKit.S(s.Hi, 3); _ht.Text = GridKit.S(s.Ht, 3);
        // Saved targets are string arrays ordered Name, X, Y, H, Code. Missing positions become
        // empty strings, so shorter arrays load without error.
        foreach (var r in s.Targets)
            _in.Add(new XyzRow { Name = r.ElementAtOrDefault(0) ?? "", X = r.ElementAtOrDefault(1) ?? "", Y = r.ElementAtOrDefault(2) ?? "", H = r.ElementAtOrDefault(3) ?? "", Code = r.ElementAtOrDefault(4) ?? "" });
        var controls = new StackPanel();
        controls.Children.Add(DialogKit.Hint("Trạm máy và điểm định hướng lấy từ danh mục mốc. Điểm cần cắm: bấm trên bản vẽ, gõ / dán từ Excel (Tên X Y H Mã), mở tệp, hoặc gõ tên mốc có trong danh mục (tự điền X, Y). Góc = góc bằng quay phải từ hướng định hướng tới điểm; Δh = H điểm − H trạm − cao máy + cao gương."));
        controls.Children.Add(GridKit.Wrap(DialogKit.Label("Trạm máy "), _st.Panel, DialogKit.Label(" H "), _sh,
            DialogKit.Label("   Định hướng "), _bk.Panel, DialogKit.Label("   Cao máy "), _hi, DialogKit.Label(" Cao gương "), _ht));
        // Picking first needs a valid Collect so that State holds the current input when the
        // dialog closes with Pick.
        controls.Children.Add(GridKit.Wrap(GridKit.Btn("Bấm điểm trên bản vẽ…", () => { if (Collect()) Done(StakeAction.Pick); }), GridKit.Btn("Mở tệp điểm…", OpenFile), GridKit.Btn("Xóa hết điểm", _in.Clear)));
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The output table goes in column 2 because column 1 is an 8-pixel spacer. The input table
        // stays in the default column 0.
        var outRows = GridKit.Table(_out, true, ("ĐIỂM", nameof(OutRow.Name), 70), ("PHƯƠNG VỊ", nameof(OutRow.Az), 95), ("GÓC TỪ ĐH", nameof(OutRow.Angle), 95), ("CẠNH BẰNG", nameof(OutRow.Dist), 80), ("Δh", nameof(OutRow.Dh), 0));
        Grid.SetColumn(outRows, 2);
        grid.Children.Add(GridKit.Table(_in, false, ("ĐIỂM", nameof(XyzRow.Name), 70), ("X", nameof(XyzRow.X), 110), ("Y", nameof(XyzRow.Y), 100), ("H", nameof(XyzRow.H), 70), ("MÃ", nameof(XyzRow.Code), 0)));
        grid.Children.Add(outRows);
        (var controlStrip, var actions, var status) = SurveyDialogKit.Foot(this, "td.cammoc"); _status = status;
        actions.Children.Add(GridKit.Btn("Tính", () => Compute()));
        actions.Children.Add(GridKit.Btn("Xuất Excel…", Excel));
        actions.Children.Add(GridKit.Btn("Xuất tệp cho máy…", Csv));
        actions.Children.Add(GridKit.Btn("Chèn bảng vào bản vẽ", () => { if (Compute()) Done(StakeAction.Insert); }));
        actions.Children.Add(SurveyDialogKit.Primary("Lưu và đóng", () => { if (Collect()) Done(StakeAction.Close); }));
        actions.Children.Add(new Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
        Content = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(controls, Dock.Top); DockPanel.SetDock(controlStrip, Dock.Bottom);
        ((DockPanel)Content).Children.Add(controls); ((DockPanel)Content).Children.Add(controlStrip); ((DockPanel)Content).Children.Add(grid);
        // On load the output is filled silently, with no status messages.
        Loaded += (_, _) => Compute(false);
    }

    public static (StakeAction Action, StakeDialog? Dialog) Show(StakeState s, IReadOnlyList<ControlPoint> catalog)
    {
        var w = new StakeDialog(s, catalog);
        // Any result other than true, such as Cancel or the close box, returns a null dialog,
        // which is how the caller tells cancelling apart from Close.
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w) == true ? (w._action, w) : (StakeAction.Close, null);
    }
    /// <summary>
    /// Setting DialogResult closes the modal window, so _action must be set first.
    /// </summary>
    private void Done(StakeAction a) { _action = a; DialogResult = true; }

    private bool Collect()
    {
        var errs = new List<string>();
        // Rows with a name but a blank X are filled in place from a case-insensitive catalog
        // match: N goes to X and E goes to Y. H is filled only when the catalog has one.
        foreach (var r in _in) if (r.Name.Trim().Length > 0 && r.X.Trim().Length == 0)
            { var cp = _catalog.FirstOrDefault(c => string.Equals(c.Name, r.Name.Trim(), StringComparison.OrdinalIgnoreCase)); if (cp is not null) { r.X = DialogKit.F(cp.N, 3); r.Y = DialogKit.F(cp.E, 3); if (cp.H is { } hh) r.H = DialogKit.F(hh, 3); } }
        // Hi and Ht fall back to 0 when Num yields null, while StationH stays nullable and is
        // passed on as is.
        var s = new StakeState
        {
            Station = _st.Name.Text.Trim(), Back = _bk.Name.Text.Trim(),
            StationH = GridKit.Num(_sh.Text, "H trạm", errs), Hi = GridKit.Num(_hi.Text, "Cao máy", errs) ?? 0, Ht = GridKit.Num(_ht.Text, "Cao gương", errs) ?? 0,
            Targets = _in.Where(r => r.Name.Trim().Length > 0 || r.X.Trim().Length > 0).Select(r => new[] { r.Name.Trim(), r.X.Trim(), r.Y.Trim(), r.H.Trim(), r.Code.Trim() }).ToList(),
        };
        // State is replaced even when errors exist, so it always reflects the latest input.
        State = s;
        if (errs.Count > 0) { _status.Text = string.Join("; ", errs); return false; }
        return true;
    }

    private bool Compute(bool show = true)
    {
        _status.Text = "";
        if (!Collect()) return false;
        // Both points must resolve. Because of short-circuiting, the backsight is not read when
        // the station fails.
        if (!_st.TryGet(out var stn, out var e1) || !_bk.TryGet(out var bk, out var e2))
        { if (show) _status.Text = "Nhập toạ độ trạm máy và điểm định hướng."; return false; }
        var errs = new List<string>(); _rows = new();
        foreach (var r in State.Targets)
        {
            var x = GridKit.Num(r[1], "X " + r[0], errs); var y = GridKit.Num(r[2], "Y " + r[0], errs); var h = GridKit.Num(r[3], "H " + r[0], errs);
            // X becomes the northing and Y the easting. A missing H is passed as null, and the
            // point is still staked.
            if (x is not null && y is not null) _rows.Add(OpenPitSurvey.Stake(stn, State.StationH, bk, r[0], new NE(x.Value, y.Value), h, State.Hi, State.Ht, r[4]));
            else errs.Add("Điểm " + r[0] + " thiếu X, Y");
        }
        _out.Clear();
        foreach (var r in _rows)
            _out.Add(new OutRow(r.Name, Angle.ToDms(r.Azimuth), Angle.ToDms(r.Angle), DialogKit.F(r.Distance, 3), r.Dh is { } v ? DialogKit.F(v, 3) : ""));
        // Only the first three errors are shown. An empty result below replaces them with its own
        // message.
        if (errs.Count > 0 && show) _status.Text = string.Join("; ", errs.Take(3));
        if (_rows.Count == 0) { if (show) _status.Text = "Chưa có điểm cần cắm."; return false; }
        return true;
    }

    private void OpenFile()
    {
        var dlg = new OpenFileDialog { Title = "Tệp điểm cần cắm", Filter = "Tệp điểm (*.txt;*.csv)|*.txt;*.csv|Mọi tệp (*.*)|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        // Loaded points are appended, not replacing existing rows. The parser's Y goes into the X
        // (northing) column and its X into the Y column, matching the grid's N/E order.
        try { foreach (var p in PointFileParser.ParseFile(dlg.FileName).Points) _in.Add(new XyzRow { Name = p.Name, X = DialogKit.F(p.Y, 3), Y = DialogKit.F(p.X, 3), H = DialogKit.F(p.Z, 3), Code = p.Code }); Compute(false); }
        catch (IOException ex) { _status.Text = "Không đọc được tệp: " + ex.Message; }
    }

    private void Excel()
    {
        // Cancelling the save dialog gives null and nothing is written. The sheet title carries
        // today's date as dd.MM.yyyy.
        if (!Compute() || SurveyDialogKit.SaveFile(this, "Xuất yếu tố cắm mốc", "Cam moc " + State.Station, "Excel (*.xlsx)|*.xlsx") is not { } p) return;
        try { SheetWriter.WriteExcel(p, "YẾU TỐ CẮM MỐC · NGÀY " + DateTime.Today.ToString("dd.MM.yyyy"), "Bố trí điểm từ trạm máy", Sheet, VolumeCheckService.LoadSigners()); _status.Text = "Đã lưu " + p; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _status.Text = "Không lưu được (file đang mở?): " + ex.Message; }
    }

    private void Csv()
    {
        if (!Compute() || SurveyDialogKit.SaveFile(this, "Tệp toạ độ cho máy", "Cam moc " + State.Station, "CSV (*.csv)|*.csv") is not { } p) return;
        // Each CSV record holds the name, target coordinates, H and code taken from the computed
        // rows.
        try { SurveyDialogKit.WriteCsv(p, _rows.Select(r => (r.Name, r.Target, r.H, r.Code))); _status.Text = "Đã lưu " + p; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _status.Text = "Không lưu được: " + ex.Message; }
    }

    /// <summary>Một dòng bảng yếu tố bố trí.</summary>
    public sealed record OutRow(string Name, string Az, string Angle, string Dist, string Dh);
}
