/*
 * Height transfer (ZALDELIA_TD_CHUYENCAO) in a three-tab window, one tab per method: down a vertical
 * shaft with a steel tape or a distance meter, trigonometric there-and-back along an inclined
 * drift, and geometric levelling. The open tab is the project's method. Compute reduces that tab
 * with HeightTransfer and fills its checks, the heights it gives and the result sheet. The window
 * closes with ToCatalog (write the heights to the control-point catalogue), Insert (the sheet) or
 * Close; the caller reads Result, OldName, Heights, Title2, Sheet and Signers.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core.Reference;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Chuyền độ cao qua giếng đứng / lượng giác / thủy chuẩn (TCVN 10673:2015 mục 10).</summary>
public sealed class HeightTransferDialog : Window
{
    /// <summary>Một cạnh lượng giác đi – về (góc đứng theo thiên đỉnh hoặc góc nghiêng).</summary>
    public sealed class TrigRow
    {
        public string From { get; set; } = "";
        public string To { get; set; } = "";
        public string SlopeF { get; set; } = "";
        public string VertF { get; set; } = "";
        public string HiF { get; set; } = "";
        public string HtF { get; set; } = "";
        public string SlopeB { get; set; } = "";
        public string VertB { get; set; } = "";
        public string HiB { get; set; } = "";
        public string HtB { get; set; } = "";
    }

    /// <summary>Một trạm thủy chuẩn: số đọc mia sau / trước hai lần, khoảng cách máy – mia.</summary>
    public sealed class LevelRow
    {
        public string From { get; set; } = "";
        public string To { get; set; } = "";
        public string S1 { get; set; } = "";
        public string T1 { get; set; } = "";
        public string S2 { get; set; } = "";
        public string T2 { get; set; } = "";
        public string DistB { get; set; } = "";
        public string DistF { get; set; } = "";
    }

    /// <summary>Row order of the shaft run table; Collect reads the rows by index.</summary>
    private static readonly string[] RunLabels =
    {
        "Số đọc mia trên mốc mặt đất a (m)", "Số đọc mia trên mốc dưới hầm b (m)",
        "Số đọc thước phía trên (các lần, cách nhau ;)", "Số đọc thước phía dưới / chiều dài máy đo xa (các lần)",
        "Nhiệt độ trên t1 (°C)", "Nhiệt độ dưới t2 (°C)",
    };

    private readonly HeightTransferProject _p;
    private readonly ShaftLimits _lim;
    private readonly TabControl _tabs = new();
    private readonly TextBox _name = new() { Width = 220 };
    private readonly TextBlock _status;
    private HeightAction _action;

    // thẻ 1: giếng đứng
    private readonly ComboBox _top, _lvStart, _lvEnd, _trStart;
    private readonly TextBox _topH, _lvStartH, _lvEndH, _trStartH;
    private readonly TextBox _bottom = new() { Width = 120 };
    private readonly ComboBox _mode = new() { Width = 160, ItemsSource = new[] { "Thước thép", "Máy đo xa" } };
    private readonly TextBox _calib = new() { Width = 70 }, _exp = new() { Width = 90 }, _t0 = new() { Width = 60 }, _depth = new() { Width = 80 };
    private readonly ObservableCollection<GridKit.QRow> _runs = new();
    // thẻ 2: lượng giác
    private readonly CheckBox _zenith = new() { Content = "Góc đứng là góc thiên đỉnh" };
    private readonly TextBox _vacc = new() { Width = 60 }, _read = new() { Width = 60 }, _mo = new() { Width = 200 };
    private readonly ObservableCollection<TrigRow> _trig = new();
    // thẻ 3: thủy chuẩn
    private readonly TextBox _back = new() { Width = 90 };
    private readonly ObservableCollection<LevelRow> _level = new();

    private readonly ObservableCollection<GridKit.CheckRow> _checks = new();
    private readonly TextBlock _summary = GridKit.Summary();
    private readonly TextBox _calc = new() { Width = 200 }, _checker = new() { Width = 200 }, _chief = new() { Width = 200 };

    public HeightTransferProject Result => _p;
    public string? OldName { get; }
    /// <summary>Độ cao đã xử lý của thẻ đang mở (tên điểm, H).</summary>
    public List<(string Name, double H)> Heights { get; } = new();
    public string Title2 { get; private set; } = "";
    public List<SheetBlock> Sheet { get; private set; } = new();
    public VolumeSigners Signers => new() { Calculator = _calc.Text.Trim(), Checker = _checker.Text.Trim(), Chief = _chief.Text.Trim() };

    private HeightTransferDialog(HeightTransferProject p, IReadOnlyList<ControlPoint> catalog, ShaftLimits lim)
    {
        DialogKit.ApplyTheme(this, "Chuyền độ cao — " + p.Name, 1060);
        _p = p; _lim = lim; OldName = p.Name;
        (_top, _topH) = GridKit.HeightPoint(catalog, p.TopMark ?? "", p.TopH);
        (_trStart, _trStartH) = GridKit.HeightPoint(catalog, p.TrigStart ?? "", p.TrigStartH);
        (_lvStart, _lvStartH) = GridKit.HeightPoint(catalog, p.LevelStart ?? "", p.LevelStartH);
        (_lvEnd, _lvEndH) = GridKit.HeightPoint(catalog, p.LevelEnd ?? "", p.LevelEndH);
        _name.Text = p.Name ?? "";

        var shaft = new StackPanel();
        shaft.Children.Add(DialogKit.Form(230,
            ("Mốc mặt đất (tên, độ cao)", GridKit.Wrap(_top, GridKit.Gap(6), _topH)),
            ("Mốc dưới hầm (tên)", _bottom),
            ("Đo chiều dài bằng", _mode),
            ("Số hiệu chỉnh thước (mm/100 m) · α · T₀ (°C)", GridKit.Wrap(_calib, GridKit.Gap(6), _exp, GridKit.Gap(6), _t0)),
            ("Độ sâu giếng (m)", _depth)));
        var runs = GridKit.RunTable(_runs);
        runs.Height = 190;
        shaft.Children.Add(runs);
        _tabs.Items.Add(new TabItem { Header = "Qua giếng đứng", Content = shaft });

        var trig = new DockPanel();
        var trigHead = new StackPanel();
        trigHead.Children.Add(DialogKit.Form(230,
            ("Điểm đầu (tên, độ cao)", GridKit.Wrap(_trStart, GridKit.Gap(6), _trStartH)),
            ("Độ chính xác máy đo góc đứng (\") · số đọc (\")", GridKit.Wrap(_vacc, GridKit.Gap(6), _read, GridKit.Gap(12), _zenith)),
            ("MO các lần kiểm (\", cách nhau ;)", _mo)));
        DockPanel.SetDock(trigHead, Dock.Top);
        trig.Children.Add(trigHead);
        var trigGrid = GridKit.Table(_trig, false, ("TỪ", nameof(TrigRow.From), 70), ("TỚI", nameof(TrigRow.To), 70),
            ("S ĐI", nameof(TrigRow.SlopeF), 80), ("V ĐI", nameof(TrigRow.VertF), 90), ("i ĐI", nameof(TrigRow.HiF), 60), ("l ĐI", nameof(TrigRow.HtF), 60),
            ("S VỀ", nameof(TrigRow.SlopeB), 80), ("V VỀ", nameof(TrigRow.VertB), 90), ("i VỀ", nameof(TrigRow.HiB), 60), ("l VỀ", nameof(TrigRow.HtB), 0));
        trigGrid.Height = 200;
        trig.Children.Add(trigGrid);
        _tabs.Items.Add(new TabItem { Header = "Lượng giác", Content = trig });

        var lev = new DockPanel();
        var levHead = DialogKit.Form(230,
            ("Điểm đầu (tên, độ cao)", GridKit.Wrap(_lvStart, GridKit.Gap(6), _lvStartH)),
            ("Điểm cuối (tên, độ cao — nếu khép)", GridKit.Wrap(_lvEnd, GridKit.Gap(6), _lvEndH)),
            ("Tổng chênh cao đo về (m, nếu đo đi – về)", _back));
        DockPanel.SetDock(levHead, Dock.Top);
        lev.Children.Add(levHead);
        var levGrid = GridKit.Table(_level, false, ("TỪ", nameof(LevelRow.From), 80), ("TỚI", nameof(LevelRow.To), 80),
            ("SAU 1", nameof(LevelRow.S1), 80), ("TRƯỚC 1", nameof(LevelRow.T1), 80), ("SAU 2", nameof(LevelRow.S2), 80),
            ("TRƯỚC 2", nameof(LevelRow.T2), 80), ("KC SAU (m)", nameof(LevelRow.DistB), 90), ("KC TRƯỚC (m)", nameof(LevelRow.DistF), 0));
        levGrid.Height = 220;
        lev.Children.Add(levGrid);
        _tabs.Items.Add(new TabItem { Header = "Thủy chuẩn", Content = lev });

        Fill();
        var (foot, buttons, status) = SurveyDialogKit.Foot(this, "td.chuyencao");
        _status = status;
        buttons.Children.Add(GridKit.Btn("Tính", () => Compute(true)));
        buttons.Children.Add(GridKit.Btn("Ghi độ cao vào danh mục mốc", () => { if (Compute(true)) Done(HeightAction.ToCatalog); }));
        buttons.Children.Add(SurveyDialogKit.Primary("Chèn phiếu vào bản vẽ", () => { if (Compute(true)) Done(HeightAction.Insert); }));
        buttons.Children.Add(GridKit.Btn("Lưu và đóng", () => { if (Collect(new List<string>())) Done(HeightAction.Close); }));
        buttons.Children.Add(new Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
        var sg = VolumeCheckService.LoadSigners();
        (_calc.Text, _checker.Text, _chief.Text) = (sg.Calculator, sg.Checker, sg.Chief);
        var checks = GridKit.CheckTable(_checks);
        checks.Height = 150;
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(GridKit.Wrap(DialogKit.Label("Hồ sơ "), _name));
        root.Children.Add(_tabs);
        root.Children.Add(_summary);
        root.Children.Add(checks);
        root.Children.Add(GridKit.Wrap(DialogKit.Label("Người tính "), _calc, DialogKit.Label("   Người kiểm tra "), _checker,
            DialogKit.Label("   Trắc địa trưởng "), _chief));
        root.Children.Add(foot);
        Content = root;
        _tabs.SelectedIndex = Math.Max(0, Math.Min(2, p.Method));
        _tabs.SelectionChanged += (_, e) => { if (e.Source == _tabs) Compute(false); };
        Loaded += (_, _) => Compute(false);
    }

    /// <summary>Null dialog when closed without a choice (Hủy, Esc).</summary>
    public static (HeightAction Action, HeightTransferDialog? Dialog) Show(HeightTransferProject p, IReadOnlyList<ControlPoint> catalog, ShaftLimits lim)
    {
        var w = new HeightTransferDialog(p, catalog, lim);
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w) != true) return (HeightAction.Close, null);
        return (w._action, w);
    }

    private void Fill()
    {
        var o = _p.Shaft ?? new ShaftHeightOptions();
        _bottom.Text = _p.BottomMark ?? "";
        _mode.SelectedIndex = (int)o.Mode;
        (_calib.Text, _exp.Text, _t0.Text, _depth.Text) = (GridKit.S(o.CalibMmPer100, 2), GridKit.S(o.Expansion, 8), GridKit.S(o.T0, 1), GridKit.S(o.Depth, 2));
        var rs = _p.ShaftRuns ?? new List<ShaftHeightRun>();
        ShaftHeightRun R(int i) => i < rs.Count ? rs[i] : new ShaftHeightRun();
        for (int i = 0; i < RunLabels.Length; i++)
        {
            string V(ShaftHeightRun r) => i switch
            {
                0 => GridKit.S(r.RodTop, 4), 1 => GridKit.S(r.RodBottom, 4), 2 => GridKit.Join(r.Top), 3 => GridKit.Join(r.Bottom),
                4 => GridKit.S(r.T1, 1), _ => GridKit.S(r.T2, 1),
            };
            _runs.Add(new GridKit.QRow { Label = RunLabels[i], V1 = V(R(0)), V2 = V(R(1)) });
        }
        _zenith.IsChecked = _p.Zenith;
        (_vacc.Text, _read.Text) = (GridKit.S(_p.VertAccuracy, 1), GridKit.S(_p.ReadPrecision, 1));
        _mo.Text = GridKit.Join(_p.MO ?? new List<double>(), 1);
        foreach (var l in _p.Trig ?? new List<TrigLeg>())
            _trig.Add(new TrigRow
            {
                From = l.From, To = l.To, SlopeF = GridKit.S(l.SlopeF, 4), VertF = GridKit.Dotted(l.VertF), HiF = GridKit.S(l.HiF), HtF = GridKit.S(l.HtF),
                SlopeB = GridKit.S(l.SlopeB, 4), VertB = GridKit.Dotted(l.VertB), HiB = GridKit.S(l.HiB), HtB = GridKit.S(l.HtB),
            });
        _back.Text = GridKit.S(_p.LevelBack, 4);
        foreach (var l in _p.Level ?? new List<LevelLeg>())
            _level.Add(new LevelRow
            {
                From = l.From, To = l.To, S1 = GridKit.S(l.S1, 4), T1 = GridKit.S(l.T1, 4), S2 = GridKit.S(l.S2, 4), T2 = GridKit.S(l.T2, 4),
                DistB = GridKit.S(l.DistB, 2), DistF = GridKit.S(l.DistF, 2),
            });
    }

    /// <summary>Parses every tab back into the project; the project changes only when nothing fails.</summary>
    private bool Collect(List<string> err)
    {
        double? N(string s, string what) => GridKit.Num(s, what, err);
        var o = new ShaftHeightOptions
        {
            Mode = _mode.SelectedIndex == 1 ? ShaftLengthMode.Edm : ShaftLengthMode.TapeSteel,
            CalibMmPer100 = N(_calib.Text, "Số hiệu chỉnh thước") ?? 0, Expansion = N(_exp.Text, "Hệ số giãn nở") ?? 1.2e-5,
            T0 = N(_t0.Text, "Nhiệt độ tiêu chuẩn") ?? 20, Depth = N(_depth.Text, "Độ sâu giếng") ?? 0,
        };
        ShaftHeightRun Run(Func<GridKit.QRow, string> v, string label) => new()
        {
            RodTop = N(v(_runs[0]), label + " a"), RodBottom = N(v(_runs[1]), label + " b"),
            Top = GridKit.Nums(v(_runs[2]), label + " thước trên", err), Bottom = GridKit.Nums(v(_runs[3]), label + " thước dưới", err),
            T1 = N(v(_runs[4]), label + " t1"), T2 = N(v(_runs[5]), label + " t2"),
        };
        var runs = new List<ShaftHeightRun> { Run(r => r.V1, "Lần 1"), Run(r => r.V2, "Lần 2") };
        var trig = _trig.Where(r => (r.From + r.To).Trim().Length > 0).Select(r => new TrigLeg
        {
            From = r.From.Trim(), To = r.To.Trim(), SlopeF = N(r.SlopeF, "S đi"), VertF = GridKit.Ang(r.VertF, "V đi", err),
            HiF = N(r.HiF, "i đi"), HtF = N(r.HtF, "l đi"), SlopeB = N(r.SlopeB, "S về"), VertB = GridKit.Ang(r.VertB, "V về", err),
            HiB = N(r.HiB, "i về"), HtB = N(r.HtB, "l về"),
        }).ToList();
        var level = _level.Where(r => (r.From + r.To).Trim().Length > 0).Select(r => new LevelLeg
        {
            From = r.From.Trim(), To = r.To.Trim(), S1 = N(r.S1, "Sau 1"), T1 = N(r.T1, "Trước 1"), S2 = N(r.S2, "Sau 2"),
            T2 = N(r.T2, "Trước 2"), DistB = N(r.DistB, "KC sau"), DistF = N(r.DistF, "KC trước"),
        }).ToList();
        double? topH = N(_topH.Text, "Độ cao mốc mặt đất"), trH = N(_trStartH.Text, "Độ cao điểm đầu"),
            lvH = N(_lvStartH.Text, "Độ cao điểm đầu"), lvEndH = N(_lvEndH.Text, "Độ cao điểm cuối"), back = N(_back.Text, "Tổng chênh cao đo về"),
            vacc = N(_vacc.Text, "Độ chính xác góc đứng"), read = N(_read.Text, "Số đọc");
        var mo = GridKit.Nums(_mo.Text, "MO", err);
        if (_name.Text.Trim().Length == 0) err.Add("Chưa có tên hồ sơ.");
        if (err.Count > 0) { _status.Text = string.Join("  ", err.Take(6)); return false; }
        _p.Name = _name.Text.Trim();
        _p.Method = _tabs.SelectedIndex;
        (_p.TopMark, _p.BottomMark, _p.TopH, _p.Shaft, _p.ShaftRuns) = (_top.Text.Trim(), _bottom.Text.Trim(), topH, o, runs);
        (_p.TrigStart, _p.TrigStartH, _p.Zenith, _p.VertAccuracy, _p.ReadPrecision, _p.MO, _p.Trig) =
            (_trStart.Text.Trim(), trH, _zenith.IsChecked == true, vacc, read, mo, trig);
        (_p.LevelStart, _p.LevelStartH, _p.LevelEnd, _p.LevelEndH, _p.LevelBack, _p.Level) =
            (_lvStart.Text.Trim(), lvH, _lvEnd.Text.Trim(), lvEndH, back, level);
        return true;
    }

    /// <summary>Reduces the open tab; its checks, heights and sheet replace the previous ones.</summary>
    private bool Compute(bool show)
    {
        _checks.Clear();
        Heights.Clear();
        Sheet = new();
        _summary.Text = "";
        if (!Collect(new List<string>())) { if (!show) _status.Text = ""; return false; }
        IEnumerable<DirectionCheck> checks;
        try
        {
            switch (_p.Method)
            {
                case 0:
                    var s = HeightTransfer.Shaft(_p.ShaftRuns!, _p.Shaft!, _p.TopH, _lim);
                    checks = s.Checks;
                    if (s.HBottom is { } hb && _p.BottomMark!.Length > 0) Heights.Add((_p.BottomMark, hb));
                    Sheet = HeightTransfer.ShaftSheet(s, _p.Shaft!, _p.TopMark!, _p.BottomMark!, _p.TopH);
                    _summary.Text = $"Chênh cao Δh = {s.Dh:0.0000} m" + (s.HBottom is { } h ? $"; độ cao mốc dưới hầm {_p.BottomMark} = {h:0.000} m" : "")
                        + (s.Warnings.Count > 0 ? "\n⚠ " + string.Join("\n⚠ ", s.Warnings) : "");
                    break;
                case 1:
                    var t = HeightTransfer.Trigonometric(_p.Trig!, _p.Zenith, _p.TrigStartH, _p.VertAccuracy, _p.MO!, _p.ReadPrecision, _lim);
                    checks = t.Checks;
                    Heights.AddRange(t.Heights.Select(x => (x.To, x.H)));
                    Sheet = HeightTransfer.TrigSheet(t);
                    _summary.Text = $"Chênh cao toàn tuyến {t.Dh:0.0000} m" + (t.Heights.Count > 0 ? $"; độ cao {t.Heights[^1].To} = {t.Heights[^1].H:0.000} m" : "")
                        + (t.Warnings.Count > 0 ? "\n⚠ " + string.Join("\n⚠ ", t.Warnings) : "");
                    break;
                default:
                    var l = HeightTransfer.Leveling(_p.Level!, _p.LevelStartH, _p.LevelEndH, _p.LevelBack, _lim);
                    checks = l.Checks;
                    if (_p.LevelStartH is not null) Heights.AddRange(l.Legs.Select(x => (x.To, x.HTo)));
                    Sheet = HeightTransfer.LevelSheet(l);
                    _summary.Text = $"Tổng chênh cao Σh = {l.Sum:0.0000} m, tuyến dài {l.LengthKm:0.000} km"
                        + (l.ClosureMm is { } c ? $"; sai số khép {c:+0.0;-0.0} mm (giới hạn ±{l.LimitMm:0.0} mm)" : "")
                        + (l.Warnings.Count > 0 ? "\n⚠ " + string.Join("\n⚠ ", l.Warnings) : "");
                    break;
            }
        }
        catch (ArgumentException ex)
        {
            if (show) _status.Text = ex.Message;
            return false;
        }
        var list = checks.ToList();
        GridKit.Fill(_checks, list);
        Title2 = $"PHIẾU CHUYỀN ĐỘ CAO — {_p.Name} · NGÀY {DateTime.Today:dd.MM.yyyy}";
        RefCatalog.Publish("td.chuyencao", _p.Name ?? "", list.Select(c => new RefLive(c.Item, c.Value, c.Limit, c.Pass, c.Clause)));
        _status.Text = "";
        return true;
    }

    private void Done(HeightAction a)
    {
        _action = a;
        VolumeCheckService.SaveSigners(Signers);
        DialogResult = true;
    }
}
