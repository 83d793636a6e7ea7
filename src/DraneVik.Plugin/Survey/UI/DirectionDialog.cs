/*
 * Drift direction setting-out (ZALDELIA_TD_CHOHUONG) in a two-tab window. The first tab edits the
 * drift's design axis (or asks for a polyline to be picked); the second takes station A, backsight
 * B and the method, works out β_L with TunnelDrive.Setup and shows the result, its checks and the
 * axis and grade marks. The window closes with PickAxis, Insert (the sheet; the setting-out is
 * recorded on the drift) or Close (save only); the caller reads Result, the station and backsight
 * names, Computed and Signers.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Reference;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Cho hướng lò theo TCVN 10673:2015 (7.2, 7.3).</summary>
public sealed class DirectionDialog : Window
{
    /// <summary>Một đỉnh trục thiết kế (X = Bắc, Y = Đông, H nền; trống = chưa rõ).</summary>
    public sealed class AxisRow
    {
        public string X { get; set; } = "";
        public string Y { get; set; } = "";
        public string H { get; set; } = "";
    }

    public sealed record MarkRow(string Name, string S, string X, string Y, string H);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private Drift _d;
    private readonly TabControl _tabs = new();
    private readonly ObservableCollection<AxisRow> _axis = new();
    private readonly KnownPointRow _a, _b;
    private readonly ComboBox _method = new() { Width = 220, ItemsSource = new[] { "Máy chiếu la-ze", "Kinh vĩ + dây dọi" }, SelectedIndex = 0 };
    private readonly TextBox _spacing = new() { Width = 70 }, _count = new() { Width = 70 }, _gradeStep = new() { Width = 70 },
        _pairs = new() { Width = 70 }, _markH = new() { Width = 70 }, _laserH = new() { Width = 70 }, _face = new() { Width = 90 };
    private readonly CheckBox _rock = new() { Content = "Lò đá (đào nổ mìn)" };
    private readonly TextBox _calc = new() { Width = 200 }, _checker = new() { Width = 200 }, _chief = new() { Width = 200 };
    private readonly TextBlock _summary = GridKit.Summary();
    private readonly ObservableCollection<GridKit.CheckRow> _checks = new();
    private readonly ObservableCollection<MarkRow> _marks = new();
    private readonly TextBlock _status;
    private DirectionAction _action;

    public Drift Result => _d;
    public string StationName => _a.Name.Text.Trim();
    public string BacksightName => _b.Name.Text.Trim();
    /// <summary>Kết quả tính gần nhất; null nếu chưa tính được.</summary>
    public DirectionResult? Computed { get; private set; }
    public VolumeSigners Signers => new() { Calculator = _calc.Text.Trim(), Checker = _checker.Text.Trim(), Chief = _chief.Text.Trim() };

    private DirectionDialog(Drift d, IReadOnlyList<ControlPoint> catalog, string? station, string? back, int tab)
    {
        DialogKit.ApplyTheme(this, "Cho hướng lò — " + d.Name, 1000);
        _d = d;
        foreach (var v in d.DesignAxis) _axis.Add(new AxisRow { X = F(v.N), Y = F(v.E), H = v.H is { } h ? F(h) : "" });
        var last = d.Directions.LastOrDefault();
        _a = GridKit.Point(catalog, station ?? last?.Station ?? "");
        _b = GridKit.Point(catalog, back ?? last?.Backsight ?? "");
        var o = new DirectionOptions();
        _method.SelectedIndex = last?.Method == DirectionMethod.Plumb ? 1 : 0;
        (_spacing.Text, _count.Text, _gradeStep.Text) = (F(o.Spacing, 1), o.Count.ToString(Inv), F(o.GradeStep, 1));
        (_pairs.Text, _markH.Text, _laserH.Text) = (o.GradePairs.ToString(Inv), F(o.MarkAboveFloor, 2), F(o.LaserAboveFloor, 2));
        _rock.IsChecked = d.InRock;
        if (d.Faces.Count > 0 && d.DesignAxis.Count >= 2) _face.Text = F(TunnelDrive.Project(d.DesignAxis, d.Faces[^1].Pos).S, 2);
        var sg = VolumeCheckService.LoadSigners();
        (_calc.Text, _checker.Text, _chief.Text) = (sg.Calculator, sg.Checker, sg.Chief);

        var axisPage = new DockPanel();
        var axisHead = new StackPanel();
        axisHead.Children.Add(DialogKit.Hint("Đỉnh trục thiết kế theo chiều đào (X = Bắc, Y = Đông, H = cao độ nền thiết kế; trống = chưa có). Dán được từ Excel."));
        axisHead.Children.Add(GridKit.Wrap(GridKit.Btn("Chọn polyline trục trên bản vẽ…", () => Done(DirectionAction.PickAxis))));
        DockPanel.SetDock(axisHead, Dock.Top);
        axisPage.Children.Add(axisHead);
        var axisGrid = GridKit.Table(_axis, false, ("X (BẮC)", nameof(AxisRow.X), 150), ("Y (ĐÔNG)", nameof(AxisRow.Y), 150), ("H NỀN", nameof(AxisRow.H), 0));
        axisGrid.Height = 330;
        axisPage.Children.Add(axisGrid);
        _tabs.Items.Add(new TabItem { Header = "1. Trục thiết kế", Content = axisPage });

        var setPage = new StackPanel();
        setPage.Children.Add(DialogKit.Form(230,
            ("Trạm máy A (tên, X, Y)", _a.Panel), ("Điểm định hướng B (tên, X, Y)", _b.Panel), ("Cách cho hướng", _method),
            ("Mốc kiểm: cách nhau (m) / số mốc", GridKit.Wrap(_spacing, DialogKit.Label("  "), _count, GridKit.Gap(), _rock)),
            ("Mốc độ dốc: bước (m) / số cặp", GridKit.Wrap(_gradeStep, DialogKit.Label("  "), _pairs)),
            ("Mốc / tâm la-ze trên nền (m)", GridKit.Wrap(_markH, DialogKit.Label("  "), _laserH)),
            ("Lý trình gương trên trục (m)", GridKit.Wrap(_face, DialogKit.Label("  trống = không tính phần còn lại")))));
        setPage.Children.Add(GridKit.Wrap(GridKit.Btn("Tính", () => Compute(true))));
        setPage.Children.Add(_summary);
        var checks = GridKit.CheckTable(_checks);
        checks.Height = 140;
        setPage.Children.Add(checks);
        var marks = GridKit.Table(_marks, true, ("MỐC", nameof(MarkRow.Name), 90), ("LÝ TRÌNH (m)", nameof(MarkRow.S), 100),
            ("X", nameof(MarkRow.X), 120), ("Y", nameof(MarkRow.Y), 120), ("CAO ĐỘ NỀN (m)", nameof(MarkRow.H), 0));
        marks.Height = 140;
        setPage.Children.Add(marks);
        _tabs.Items.Add(new TabItem { Header = "2. Cho hướng", Content = setPage });
        _tabs.SelectedIndex = Math.Max(0, Math.Min(1, tab));

        var (foot, buttons, status) = SurveyDialogKit.Foot(this, "td.chohuong");
        _status = status;
        buttons.Children.Add(GridKit.Btn("Xuất Excel…", Excel));
        buttons.Children.Add(SurveyDialogKit.Primary("Chèn phiếu vào bản vẽ", () => { if (Compute(true)) Done(DirectionAction.Insert); }));
        buttons.Children.Add(GridKit.Btn("Lưu và đóng", () => Done(DirectionAction.Close)));
        buttons.Children.Add(new Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(_tabs);
        root.Children.Add(GridKit.Wrap(DialogKit.Label("Người tính "), _calc, DialogKit.Label("   Người kiểm tra "), _checker,
            DialogKit.Label("   Trắc địa trưởng "), _chief));
        root.Children.Add(foot);
        Content = root;
        Loaded += (_, _) => Compute(false);
    }

    /// <summary>Null dialog when closed without a choice (Hủy, Esc).</summary>
    public static (DirectionAction Action, DirectionDialog? Dialog) Show(Drift d, IReadOnlyList<ControlPoint> catalog,
        string? station, string? back, int tab)
    {
        var w = new DirectionDialog(d, catalog, station, back, tab);
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w) != true) return (DirectionAction.Close, null);
        return (w._action, w);
    }

    private static string F(double v, int d = 3) => v.ToString("0." + new string('0', d), Inv);

    /// <summary>Reads the axis table into the drift; false (with the message shown) on a bad cell.</summary>
    private bool CollectAxis()
    {
        var axis = new List<AxisVertex>();
        foreach (var r in _axis.Where(r => (r.X + r.Y + r.H).Trim().Length > 0))
        {
            if (!Numbers.TryParse(r.X, out var n) || !Numbers.TryParse(r.Y, out var e)) { _status.Text = "Đỉnh trục: X, Y phải là số."; return false; }
            double? h = null;
            if (r.H.Trim().Length > 0) { if (!Numbers.TryParse(r.H, out var hv)) { _status.Text = "Đỉnh trục: H phải là số hoặc để trống."; return false; } h = hv; }
            axis.Add(new AxisVertex { N = n, E = e, H = h });
        }
        _d = _d with { DesignAxis = axis, InRock = _rock.IsChecked == true };
        return true;
    }

    private bool Compute(bool show)
    {
        Computed = null;
        _checks.Clear();
        _marks.Clear();
        _summary.Text = "";
        if (!CollectAxis()) return false;
        bool Fail(string m) { if (show) _status.Text = m; return false; }
        if (!_a.TryGet(out var a, out _) || !_b.TryGet(out var b, out _)) return Fail("Nhập toạ độ trạm máy A và điểm định hướng B (chọn từ danh mục mốc hoặc gõ X, Y).");
        if (!Numbers.TryParse(_spacing.Text, out var sp) || sp <= 0 || !int.TryParse(_count.Text, out var cnt) || cnt < 1
            || !Numbers.TryParse(_gradeStep.Text, out var gs) || gs <= 0 || !int.TryParse(_pairs.Text, out var pairs) || pairs < 0
            || !Numbers.TryParse(_markH.Text, out var mh) || !Numbers.TryParse(_laserH.Text, out var lh))
            return Fail("Thông số mốc phải là số (khoảng cách > 0, số mốc ≥ 1).");
        double? face = null;
        if (_face.Text.Trim().Length > 0) { if (!Numbers.TryParse(_face.Text, out var f)) return Fail("Lý trình gương phải là số."); face = f; }
        var o = new DirectionOptions
        {
            Method = _method.SelectedIndex == 1 ? DirectionMethod.Plumb : DirectionMethod.Laser, Spacing = sp, Count = cnt,
            Rock = _rock.IsChecked == true, GradeStep = gs, GradePairs = pairs, MarkAboveFloor = mh, LaserAboveFloor = lh, FaceChainage = face,
        };
        DirectionResult r;
        try { r = TunnelDrive.Setup(_d.DesignAxis, a, b, o); }
        catch (ArgumentException ex) { return Fail(ex.Message); }
        // 7.2.4: the same mark set out again from the same station must turn the same angle.
        var prev = _d.Directions.LastOrDefault(x => string.Equals(x.Station, StationName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Backsight ?? "", BacksightName, StringComparison.OrdinalIgnoreCase));
        if (prev?.BetaA is { } oldA && r.BetaA is { } newA) r.Checks.Add(TunnelDrive.CheckMarkStability(oldA, newA));
        Computed = r;
        _summary.Text = $"β_L = {Angle.ToDms(r.BetaL, 0)} tại L (lý trình {F(r.ChainageL, 2)} m), ngắm {(r.BacksightAtL == "A" ? StationName : BacksightName)} quay phải; "
            + $"α₀ = {Angle.ToDms(r.Alpha0, 0)}" + (r.Grade is { } g ? $"; độ dốc {g * 1000:0.0} ‰" : "")
            + (r.Warnings.Count > 0 ? "\n⚠ " + string.Join("\n⚠ ", r.Warnings) : "");
        GridKit.Fill(_checks, r.Checks);
        foreach (var m in DirectionService.PointRows(r)) _marks.Add(new MarkRow(m[0], m[1], m[2], m[3], m.Length > 4 ? m[4] : ""));
        RefCatalog.Publish("td.chohuong", _d.Name, r.Checks.Select(c => new RefLive(c.Item, c.Value, c.Limit, c.Pass, c.Clause)));
        _status.Text = "";
        return true;
    }

    private void Excel()
    {
        if (!Compute(true) || Computed is null) return;
        var path = SurveyDialogKit.SaveFile(this, "Xuất phiếu cho hướng", "Cho huong " + _d.Name.Replace("/", "-"), "Excel (*.xlsx)|*.xlsx");
        if (path is null) return;
        try { DirectionService.WriteExcel(path, _d, Computed, StationName, BacksightName, Signers); _status.Text = "Đã xuất " + System.IO.Path.GetFileName(path); }
        catch (System.IO.IOException ex) { _status.Text = "Không ghi được (tệp đang mở?): " + ex.Message; }
    }

    private void Done(DirectionAction a)
    {
        if (!CollectAxis()) return;
        if (a == DirectionAction.Insert && Computed is { } r)
            _d = _d with
            {
                Directions = [.. _d.Directions, new DirectionRecord
                {
                    Date = DateTime.Today, Method = r.Method, Station = StationName, Backsight = BacksightName, BetaA = r.BetaA,
                    BetaL = r.BetaL, DistAL = r.DistAL, Alpha0 = r.Alpha0, ChainageL = r.ChainageL,
                    ChainageFace = Numbers.TryParse(_face.Text, out var fc) ? fc : null, Points = string.Join(", ", r.Points.Select(p => p.Name)),
                }],
            };
        _action = a;
        VolumeCheckService.SaveSigners(Signers);
        DialogResult = true;
    }
}
