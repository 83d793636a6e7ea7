/*
 * Runs a modal six-tab window that edits one orientation project in place. The constructor builds
 * every tab, and Fill copies the project into text boxes and grid rows. Every action button goes
 * through Collect, which parses all tabs back into _p and stops while any parse error remains.
 * Compute then recalculates every tab, each in its own try block, but only the selected tab's
 * error is shown and only its success sets the return value. AddRecord, ToCatalog and BuildSheet
 * call Compute first and then read the cached results (_one, _two, _gyro) of the selected tab.
 * Done validates again, stores the signer names and closes with an OrientAction, which the caller
 * reads together with Result, CatalogPoints, Title2 and Sheet.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core.Reference;
using DraneVik.Plugin.UI;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;

using Microsoft.Win32;
using Polyfills;
using System.IO;
using System.Linq;
using System;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Dialog Định hướng qua giếng / lò bằng: 6 thẻ tương ứng 9.2 – 9.5 và 6.4.5 – 6.4.7.</summary>
public sealed class OrientDialog : Window
{
    /// <summary>
    /// The values follow the order in which the constructor adds the TabItems, so casting
    /// SelectedIndex to Tab is correct only while both orders match; Current, the switches and
    /// Clamp(0, 5) all depend on this.
    /// </summary>
    enum Tab
    {
        One,
        Plumb,
        Two,
        Gyro,
        Adit,
        Log
    }

    readonly TabControl _tabs = new();
    readonly TextBox _name = new() { Width = 220 };

    /// <summary>
    /// Known-point rows need the catalog, so the constructor builds them instead of initialising
    /// them inline. Their Panel is placed on a page, their Name box is read by Collect, and TryGet
    /// resolves the coordinates when a tab is computed.
    /// </summary>
    readonly KnownPointRow _c;
    readonly KnownPointRow _d;
    readonly TextBox _c2 = new() { Width = 110 };
    readonly TextBox _d2 = new() { Width = 110 };
    readonly TextBox _depth = new() { Width = 60 };
    readonly TextBox _mg = new() { Width = 50 };
    readonly TextBox _proj = new() { Width = 50 };
    readonly TextBox _levels = new() { Width = 40 };
    readonly TextBlock _status = DlgUtil.Error();
    readonly TextBox _calc = new() { Width = 200 };
    readonly TextBox _checker = new() { Width = 200 };
    readonly TextBox _chief = new() { Width = 200 };
    /// <summary>
    /// One row per RunLabels entry (13 rows). V1 holds the first independent run and V2 the second.
    /// Run reads the rows by index 0–12, so the row order is fixed.
    /// </summary>
    readonly ObservableCollection<GridKit.QRow> _runRows = new();
    readonly ObservableCollection<GridKit.CheckRow> _oneChecks = new();
    readonly TextBlock _oneSummary = GridKit.Summary();

    /// <summary>
    /// Swing rows are edited directly in the grid; ComputePlumb writes the derived G column back
    /// into them.
    /// </summary>
    readonly ObservableCollection<SwingRow> _swing = new();
    readonly TextBox _p1n = new() { Width = 110 };
    readonly TextBox _p1e = new() { Width = 110 };
    readonly TextBox _p2n = new() { Width = 110 };
    readonly TextBox _p2e = new() { Width = 110 };
    readonly ObservableCollection<GridKit.CheckRow> _plumbChecks = new();
    readonly TextBlock _plumbSummary = GridKit.Summary();

    /// <summary>
    /// Known points for the two wires; their resolved coordinates become TwoShaftInput.A and B in
    /// Collect.
    /// </summary>
    readonly KnownPointRow _wa;
    readonly KnownPointRow _wb;
    readonly TextBox _ma = new() { Width = 50 };
    readonly TextBox _mb = new() { Width = 50 };
    readonly TextBox _mBeta = new() { Width = 40 };
    readonly TextBox _da = new() { Width = 40 };
    readonly TextBox _dppm = new() { Width = 40 };
    readonly RadioButton _left = new() { Content = "Góc trái", IsChecked = true, Margin = new Thickness(0, 0, 10, 0) };
    readonly RadioButton _right = new() { Content = "Góc phải" };
    readonly ObservableCollection<TravRow> _trav = new();
    readonly ObservableCollection<PointOut> _travOut = new();
    readonly ObservableCollection<GridKit.CheckRow> _twoChecks = new();
    readonly TextBlock _twoSummary = GridKit.Summary();

    /// <summary>
    /// Gyro instrument constant in seconds, passed unchanged to ShaftOrientation.Gyro and
    /// GyroSheet.
    /// </summary>
    readonly TextBox _gyroConst = new() { Width = 70 };
    readonly ObservableCollection<GyroIn> _gyroIn = new();
    readonly ObservableCollection<GyroOut> _gyroOut = new();
    readonly ObservableCollection<GridKit.CheckRow> _gyroChecks = new();

    readonly KnownPointRow _approach;
    readonly KnownPointRow _portal;
    readonly CheckBox _grade1 = new() { Content = "Mốc tiệm cận có độ chính xác tương đương lưới khu vực cấp 1 (6.1.4, 6.1.5)" };
    readonly TextBox _incline = new() { Width = 60 };
    readonly TextBox _sub1 = new() { Width = 110 };
    readonly TextBox _sub2 = new() { Width = 110 };
    readonly TextBox _subN = new() { Width = 40 };
    readonly ObservableCollection<GridKit.CheckRow> _aditChecks = new();
    readonly TextBlock _aditSummary = GridKit.Summary();

    /// <summary>
    /// Display rows rebuilt from _p.Records by FillLog. Row i always mirrors record i, and the
    /// delete button relies on that.
    /// </summary>
    readonly ObservableCollection<LogRow> _log = new();
    readonly TextBlock _logSummary = GridKit.Summary();
    /// <summary>
    /// Assigned only in LogPage, which the constructor calls, so the delete handler's null check
    /// covers the time before that.
    /// </summary>
    DataGrid _logGrid;

    /// <summary>
    /// Inputs kept from Show for the whole dialog: the catalog feeds Pos and the point rows, the
    /// convergence function goes to the gyro computation, and the limits go to every check.
    /// </summary>
    IReadOnlyList<ControlPoint> _catalog;
    Func<NE, double> _convergence;
    ShaftLimits _lim;
    OrientProject _p;

    /// <summary>
    /// The same project object that was passed to Show; Collect overwrites its fields, so the
    /// caller sees edits even from a failed partial write.
    /// </summary>
    public OrientProject Result => _p;
    public string OldName { get; }
    /// <summary>
    /// A new object is built on each read from the current text of the three boxes, so it reflects
    /// edits made after the dialog opened.
    /// </summary>
    public VolumeSigners Signers => new()
    {
        Calculator = _calc.Text.Trim(),
        Checker = _checker.Text.Trim(),
        Chief = _chief.Text.Trim()
    };

    /// <summary>
    /// Filled only by ToCatalog, just before it closes the dialog with OrientAction.ToCatalog.
    /// </summary>
    public List<ControlPoint> CatalogPoints { get; } = new();
    public string Title2 { get; private set; } = "";
    /// <summary>
    /// Set by BuildSheet; Title2 gets the date suffix only when Sheet is not empty.
    /// </summary>
    public List<SheetBlock> Sheet { get; private set; } = new();

    /// <summary>
    /// Cached results of the last Compute. Each Compute method resets its own result to null first,
    /// so a tab that failed or has no input leaves null here.
    /// </summary>
    LinkResult _one;

    TwoShaftResult _two;

    GyroResult _gyro;
    /// <summary>
    /// Stays at its default until Done sets it; Show returns it only when the dialog closed with
    /// DialogResult true.
    /// </summary>
    OrientAction _action;

    private OrientDialog(OrientProject p, IReadOnlyList<ControlPoint> catalog,
                          Func<NE, double> convergence, ShaftLimits lim, int tab)
    {
        DialogKit.ApplyTheme(this, "Định hướng qua giếng — " + p.Name, 1120);
        SizeToContent = SizeToContent.Manual;
        Height = 820;
        MinHeight = 600;
        ResizeMode = ResizeMode.CanResize;
        _p = p;
        OldName = p.Name;
        _catalog = catalog;
        _convergence = convergence;
        _lim = lim;
        // The point rows must exist before the page builders run, because OnePage, TwoPage and
        // AditPage place their Panel controls.
        _c = GridKit.Point(catalog, p.TopStation);
        _d = GridKit.Point(catalog, p.TopTarget);
        _wa = GridKit.Point(catalog, p.WireA);
        _wb = GridKit.Point(catalog, p.WireB);
        _approach = GridKit.Point(catalog, p.Approach);
        _portal = GridKit.Point(catalog, p.Portal);

        // The order of the tabs must match the Tab enum, because Current casts SelectedIndex
        // straight to Tab.
        _tabs.Items.Add(new TabItem { Header = "Một giếng (tam giác liên hệ)", Content = OnePage() });
        _tabs.Items.Add(new TabItem { Header = "Dây dọi", Content = PlumbPage() });
        _tabs.Items.Add(new TabItem { Header = "Hai giếng", Content = TwoPage() });
        _tabs.Items.Add(new TabItem { Header = "Con quay", Content = GyroPage() });
        _tabs.Items.Add(new TabItem { Header = "Lò bằng · phân tầng", Content = AditPage() });
        _tabs.Items.Add(new TabItem { Header = "Sổ định hướng", Content = LogPage() });

        var head = GridKit.Wrap(DialogKit.Label("Hồ sơ (giếng / khu vực) "), _name);
        _name.Text = p.Name;
        head.Margin = new Thickness(0, 0, 0, 6);

        var signers = GridKit.Wrap(DialogKit.Label("Người tính "), _calc, DialogKit.Label("   Người kiểm tra "), _checker, DialogKit.Label("   Trắc địa trưởng "), _chief);
        // Signer names are pre-filled from the stored values; Done writes them back through
        // SaveSigners when the dialog closes successfully.
        var saved = VolumeCheckService.LoadSigners();
        _calc.Text = saved.Calculator;
        _checker.Text = saved.Checker;
        _chief.Text = saved.Chief;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        // The reference window is attached under "td.dinhhuong", the same key under which
        // PublishLive sends the live check results.
        buttons.Children.Add(ReferenceWindow.Button(ReferenceWindow.Attach(this, "td.dinhhuong")));
        buttons.Children.Add(GridKit.Btn("Tính", () => Compute(true)));
        buttons.Children.Add(GridKit.Btn("Ghi vào sổ", AddRecord));
        buttons.Children.Add(GridKit.Btn("Ghi vào danh mục mốc", ToCatalog));
        buttons.Children.Add(GridKit.Btn("Xuất Excel…", Excel));
        // The insert action closes the dialog only if BuildSheet produced a sheet for the current
        // tab.
        buttons.Children.Add(GridKit.Btn("Chèn bảng vào bản vẽ", () =>
        {
            if (BuildSheet()) Done(OrientAction.Insert);
        }));
        var save = DialogKit.Styled(new Button
        {
            Content = "Lưu và đóng",
            Padding = new Thickness(16, 6, 16, 6),
            Margin = new Thickness(0, 0, 8, 0)
        }, "Zaldelia.Primary");
        // Collect runs here and again inside Done; the first call only prevents Done from running
        // on invalid input.
        save.Click += (_, _) => { if (Collect(out _)) Done(OrientAction.Close); };
        buttons.Children.Add(save);
        // IsCancel closes with DialogResult false, so Show returns (OrientAction.Close, null) and
        // the caller gets no dialog to read.
        buttons.Children.Add(new Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });

        var bottom = new StackPanel();
        bottom.Children.Add(signers);
        bottom.Children.Add(_status);
        bottom.Children.Add(buttons);
        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(head);
        root.Children.Add(bottom);
        root.Children.Add(_tabs);
        Content = root;
        // Fill must come after the pages are built, because it adds rows to the collections the
        // grids are bound to.
        Fill();
        // A stored tab index outside 0–5 is clamped, so the Tab casts never see an undefined
        // value.
        _tabs.SelectedIndex = tab.Clamp(0, 5);
        // The first calculation runs once the window is shown, with showErrors false, so inputs
        // that are missing on opening give no error message.
        Loaded += (_, _) => Compute(false);
    }

    public static (OrientAction, OrientDialog) Show(OrientProject p,
                                                     IReadOnlyList<ControlPoint> catalog,
                                                     Func<NE, double> convergence, ShaftLimits lim, int tab = 0)
    {
        var d = new OrientDialog(p, catalog, convergence, lim, tab);
        // ShowModalWindow comes from the AutoCAD host, so the window is modal to the drawing
        // editor. Any result other than true maps to Close with a null dialog.
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d) == true ? (d._action, d) : (OrientAction.Close, null);
    }

    public int CurrentTab => _tabs.SelectedIndex;

    /// <summary>
    /// Shared exit for save, insert, catalog and adjust. It validates again, so no path closes with
    /// unparsed input.
    /// </summary>
    void Done(OrientAction a)
    {
        if (!Collect(out _)) return;
        _action = a;
        VolumeCheckService.SaveSigners(Signers);
        // Setting DialogResult closes the window and makes ShowModalWindow return true.
        DialogResult = true;
    }

    // ------------------------------------------------------------------ Tab 1: một giếng

    UIElement OnePage()
    {
        var root = new StackPanel();
        root.Children.Add(DialogKit.Hint("Trạm C đặt máy gần đường nối 2 dây dọi A, B (góc γ, góc nhỏ ≤ 2° – 3°); góc quay phải. a = C → dây B, b = C → dây A, c = dây A → dây B (đo ≥ 5 lần, đọc đến mm). Góc gõ dạng 0.01.30 (độ.phút.giây = 0°01'30\") hoặc 0°01'30\" — số chỉ có 1 dấu chấm là độ thập phân; nhiều trị ngăn bằng dấu ;. Hai lần định hướng độc lập ở 2 cột."));
        root.Children.Add(GridKit.Wrap(DialogKit.Label("Mặt đất: trạm C "), _c.Panel, DialogKit.Label("   định hướng D "), _d.Panel));
        root.Children.Add(GridKit.Wrap(DialogKit.Label("Dưới hầm: trạm C' "), _c2, DialogKit.Label("   điểm định hướng D' "), _d2,
            DialogKit.Label("   Sâu giếng (m) "), _depth, DialogKit.Label("  m_γ tiên nghiệm \" "), _mg,
            DialogKit.Label("  Sai số chiếu dây dọi (mm) "), _proj, DialogKit.Label("  Số mức n "), _levels));
        _depth.ToolTip = "Định hướng qua 1 giếng chỉ khi giếng ≤ 500 m (9.2.2); hạn sai 2 lần chuyền cao cũng dùng";
        _mg.ToolTip = "Dùng khi góc γ mới đo 1 vòng";
        _proj.ToolTip = "Sai số vị trí dây dọi khi chiếu (mm) — đưa vào SSTP chuyền phương vị; 0 = không xét";
        _levels.ToolTip = "Định hướng nối tiếp n mức: 2 lần lệch ≤ 3'/√n (9.1.2)";
        // The page layout is input run table, then the summary text, then the check table;
        // ComputeOne fills the last two.
        return GridKit.Page(root, GridKit.InputSummaryChecks(GridKit.RunTable(_runRows), _oneSummary, GridKit.CheckTable(_oneChecks)));
    }

    // ------------------------------------------------------------------ Tab 2: dây dọi

    UIElement PlumbPage()
    {
        var root = new StackPanel();
        root.Children.Add(DialogKit.Hint("Quan trắc dao động dây dọi: mỗi dòng số đọc biên độ trái t và phải p trên thang → G = ½(t + p) (23), vị trí đứng yên a = ΣG / n (24). Vị trí dây dọi theo 2 lần chiếu độc lập lệch ≤ 5 cm, toạ độ chính thức = trung bình (9.1.4)."));
        root.Children.Add(GridKit.Wrap(DialogKit.Label("Lần chiếu 1: X "), _p1n, DialogKit.Label(" Y "), _p1e,
            DialogKit.Label("    Lần chiếu 2: X "), _p2n, DialogKit.Label(" Y "), _p2e));

        var swing = GridKit.Table(_swing, false,
            ("t (TRÁI)", "T", 120.0), ("p (PHẢI)", "P", 120.0), ("G = ½(t + p)", "G", 0.0));
        // G is computed, not typed; ComputePlumb overwrites it on every Compute.
        swing.Columns[2].IsReadOnly = true;

        var rightPanel = new DockPanel();
        DockPanel.SetDock(_plumbSummary, Dock.Top);
        rightPanel.Children.Add(_plumbSummary);
        rightPanel.Children.Add(GridKit.CheckTable(_plumbChecks));

        var split = new Grid();
        // A fixed 380-pixel swing table, an 8-pixel gap, and the rest for the summary and checks;
        // the other tabs repeat this three-column pattern.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        split.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(rightPanel, 2);
        split.Children.Add(swing);
        split.Children.Add(rightPanel);
        return GridKit.Page(root, split);
    }

    // ------------------------------------------------------------------ Tab 3: hai giếng

    UIElement TwoPage()
    {
        var root = new StackPanel();
        root.Children.Add(DialogKit.Hint("Toạ độ 2 dây dọi trên mặt đất (từ đường chuyền mặt đất đã bình sai) + đường chuyền dưới hầm nối 2 dây: dòng đầu là dây A (chỉ cạnh tới điểm kế), các điểm giữa có góc đo + cạnh, dòng cuối là dây B. Tính trong hệ giả định → xoay theo phương vị AB, phân bố sai số khép theo chiều dài cạnh (9.3.3). Dự báo 9.3.2: SSTP phương vị AB ≤ 1', cạnh định hướng đầu ≤ 20\"."));
        root.Children.Add(GridKit.Wrap(DialogKit.Label("Dây A "), _wa.Panel, DialogKit.Label("   Dây B "), _wb.Panel));
        root.Children.Add(GridKit.Wrap(DialogKit.Label("m_A (m) "), _ma, DialogKit.Label(" m_B (m) "), _mb, GridKit.Gap(20),
            _left, _right, GridKit.Gap(20), DialogKit.Label("Dưới hầm: m_β \" "), _mBeta,
            DialogKit.Label("  m_S = "), _da, DialogKit.Label(" mm + "), _dppm, DialogKit.Label(" ppm"), GridKit.Gap(12), _twoSummary));

        var trav = GridKit.Table(_trav, false,
            ("ĐIỂM", "Name", 90.0), ("GÓC ĐO TẠI ĐIỂM", "Angle", 130.0), ("CẠNH TỚI ĐIỂM KẾ (m)", "Dist", 0.0));
        var outGrid = GridKit.Table(_travOut, true,
            ("ĐIỂM", "Name", 70.0), ("CỘNG DỒN", "Cum", 80.0), ("x GIẢ ĐỊNH", "X0", 100.0), ("y GIẢ ĐỊNH", "Y0", 100.0),
            ("X", "X", 110.0), ("Y", "Y", 0.0));
        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        split.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(outGrid, 2);
        split.Children.Add(trav);
        split.Children.Add(outGrid);
        return GridKit.Page(root, GridKit.Split(split, GridKit.CheckTable(_twoChecks), 1.4, 1));
    }

    // ------------------------------------------------------------------ Tab 4: con quay

    UIElement GyroPage()
    {
        var root = new StackPanel();
        root.Children.Add(DialogKit.Hint("Phương vị lưới = số đọc con quay + hằng số máy Δ + độ hội tụ kinh tuyến γ (tự tính theo hệ toạ độ bản vẽ, điểm đầu cạnh lấy từ danh mục mốc). Mỗi cạnh 2 lần độc lập lệch ≤ 2' (9.5.4); mỗi mức ≥ 2 cạnh cách nhau 300 – 500 m (9.5.2). Bình sai lưới có cạnh con quay: dùng Bình sai (thẻ Phương vị)."));
        root.Children.Add(GridKit.Wrap(DialogKit.Label("Hằng số máy Δ (giây) "), _gyroConst));
        var tIn = GridKit.Table(_gyroIn, false,
            ("MỨC", "Level", 70.0), ("TỪ", "From", 80.0), ("ĐẾN", "To", 80.0),
            ("SỐ ĐỌC LẦN 1", "R1", 110.0), ("SỐ ĐỌC LẦN 2", "R2", 0.0));
        var tOut = GridKit.Table(_gyroOut, true,
            ("MỨC", "Level", 60.0), ("CẠNH", "Side", 90.0), ("γ", "Conv", 70.0),
            ("PV LẦN 1", "G1", 100.0), ("PV LẦN 2", "G2", 100.0), ("LỆCH", "Diff", 60.0), ("TRUNG BÌNH", "Mean", 0.0));
        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(440) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        split.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(tOut, 2);
        split.Children.Add(tIn);
        split.Children.Add(tOut);
        return GridKit.Page(root, GridKit.Split(split, GridKit.CheckTable(_gyroChecks), 1.0, 1));
    }

    // ------------------------------------------------------------------ Tab 5: lò bằng + phân tầng

    UIElement AditPage()
    {
        var root = new StackPanel();
        root.Children.Add(DialogKit.Section("QUA LÒ BẰNG / GIẾNG NGHIÊNG (9.4)"));
        root.Children.Add(DialogKit.Hint("Đường chuyền kinh vĩ liên tục từ mốc tiệm cận ngoài cửa lò vào lò — tính bằng Bình sai (cấp hầm lò). Ở đây kiểm điều kiện: mốc tiệm cận cách cửa lò ≤ 300 m (6.1.3), độ chính xác tương đương lưới khu vực cấp 1; giếng nghiêng dốc > 70° không định hướng bằng đường chuyền qua giếng (9.5.1)."));
        root.Children.Add(GridKit.Wrap(DialogKit.Label("Mốc tiệm cận "), _approach.Panel, DialogKit.Label("   Cửa lò / miệng giếng "),
            _portal.Panel, DialogKit.Label("   Dốc giếng nghiêng (°) "), _incline));
        root.Children.Add(_grade1);
        // This button closes the dialog with OpenAdjust, so the traverse is computed elsewhere
        // after this project is saved.
        root.Children.Add(GridKit.Wrap(GridKit.Btn("Mở Bình sai để tính đường chuyền…",
                                                  () => Done(OrientAction.OpenAdjust))));
        root.Children.Add(DialogKit.Section("ĐỊNH HƯỚNG LƯỚI ĐO VẼ PHÂN TẦNG (6.4.5 – 6.4.7)"));
        root.Children.Add(DialogKit.Hint("Qua 2 giếng mù, 1 giếng mù (dây dọi) hoặc lò thượng; mốc khởi điểm là mốc lưới khống chế cơ sở / đo vẽ loại 1. 2 lần độc lập lệch ≤ 14'; nối tiếp n phân tầng: 14'/√n (20)."));
        root.Children.Add(GridKit.Wrap(DialogKit.Label("Phương vị cạnh lần 1 "), _sub1, DialogKit.Label("   lần 2 "), _sub2,
            DialogKit.Label("   Số phân tầng n "), _subN));
        root.Children.Add(_aditSummary);
        return GridKit.Page(root, GridKit.CheckTable(_aditChecks));
    }

    // ------------------------------------------------------------------ Tab 6: sổ

    UIElement LogPage()
    {
        var root = new StackPanel();
        root.Children.Add(DialogKit.Hint("Mỗi lần định hướng bấm \"Ghi vào sổ\" ở thẻ tương ứng. Cùng một cạnh có ≥ 2 dòng → so 2 lần gần nhất theo hạn sai của phương pháp (giếng đứng 3', con quay 2', phân tầng 14')."));
        root.Children.Add(GridKit.Wrap(GridKit.Btn("Xóa dòng đang chọn", () =>
        {
            // The index is checked against Records, not the grid, because _log is rebuilt from
            // Records in the same order. FillLog then refreshes both the rows and the summary.
            if (_logGrid?.SelectedIndex is int i && i >= 0 && i < _p.Records.Count)
            {
                _p.Records.RemoveAt(i);
                FillLog();
            }
        })));
        root.Children.Add(_logSummary);
        _logGrid = GridKit.Table(_log, true,
            ("NGÀY", "Date", 80.0), ("PHƯƠNG PHÁP", "Method", 170.0), ("CẠNH", "Side", 110.0),
            ("PHƯƠNG VỊ", "Azimuth", 110.0), ("X ĐẦU CẠNH", "X", 110.0), ("Y ĐẦU CẠNH", "Y", 110.0),
            ("GHI CHÚ", "Note", 0.0));
        return GridKit.Page(root, _logGrid);
    }

    // ------------------------------------------------------------------

    void Fill()
    {
        // Builds the 13 display strings in the exact order of RunLabels and of the indexes read by
        // Run. Changing one of the three orders without the others shifts values into the wrong
        // fields.
        string[] V(LinkRun r) =>
        [
            GridKit.Dotted(r.Top.Delta), GridKit.Dotted(r.Top.Epsilon), GridKit.JoinAng(r.Top.Gamma),
            GridKit.Join(r.Top.SideA, 4), GridKit.Join(r.Top.SideB, 4), GridKit.Join(r.Top.SideC, 4),
            GridKit.Dotted(r.Bottom.Delta), GridKit.Dotted(r.Bottom.Epsilon), GridKit.JoinAng(r.Bottom.Gamma),
            GridKit.Join(r.Bottom.SideA, 4), GridKit.Join(r.Bottom.SideB, 4), GridKit.Join(r.Bottom.SideC, 4),
            GridKit.S(r.TargetDist, 3)
        ];

        _c2.Text = _p.BottomStation;
        _d2.Text = _p.BottomTarget;
        // A depth of zero or less is shown as an empty box; Collect turns an empty box back into
        // 0.
        _depth.Text = _p.Options.Depth > 0 ? GridKit.S(_p.Options.Depth, 3) : "";
        _mg.Text = GridKit.S(_p.Options.MGammaPrior, 3);
        _proj.Text = GridKit.S(_p.Options.ProjectionMm, 3);
        _levels.Text = _p.Options.Levels.ToString(GridKit.Inv);
        while (_p.Runs.Count < 2) _p.Runs.Add(new LinkRun());
        var r1 = V(_p.Runs[0]);
        var r2 = V(_p.Runs[1]);
        for (var i = 0; i < RunLabels.Length; i++) _runRows.Add(new GridKit.QRow { Label = RunLabels[i], V1 = r1[i], V2 = r2[i] });
        // ElementAtOrDefault turns a stored pair shorter than two values into 0 instead of
        // throwing.
        foreach (var s in _p.Swing) _swing.Add(new SwingRow { T = GridKit.S(s.ElementAtOrDefault(0), 4), P = GridKit.S(s.ElementAtOrDefault(1), 4) });
        // Coordinates are shown only for a stored pair of exactly two values; anything else leaves
        // the boxes blank.
        if (_p.Plumb1 is { Length: 2 }) { _p1n.Text = DialogKit.F(_p.Plumb1[0], 3); _p1e.Text = DialogKit.F(_p.Plumb1[1], 3); }
        if (_p.Plumb2 is { Length: 2 }) { _p2n.Text = DialogKit.F(_p.Plumb2[0], 3); _p2e.Text = DialogKit.F(_p.Plumb2[1], 3); }
        _ma.Text = GridKit.S(_p.Two.MA, 3);
        _mb.Text = GridKit.S(_p.Two.MB, 3);
        _mBeta.Text = GridKit.S(_p.Two.MBeta, 3);
        _da.Text = GridKit.S(_p.Two.DistA, 3);
        _dppm.Text = GridKit.S(_p.Two.DistPpm, 3);
        // Left is the default from the field initialiser, so only the right-angle case needs
        // setting.
        if (_p.Two.Kind == AngleKind.Right) _right.IsChecked = true;
        foreach (var t in _p.Two.Rows)
            _trav.Add(new TravRow { Name = t.Name, Angle = GridKit.Dotted(t.Angle), Dist = GridKit.S(t.Dist, 4) });
        _gyroConst.Text = GridKit.S(_p.GyroConstantSec, 1);
        foreach (var r in _p.Gyro)
            _gyroIn.Add(new GyroIn { Level = r.Level, From = r.From, To = r.To, R1 = GridKit.Dotted(r.Read1), R2 = GridKit.Dotted(r.Read2) });
        _grade1.IsChecked = _p.ApproachGrade1;
        _incline.Text = GridKit.S(_p.InclineDeg, 1);
        _sub1.Text = GridKit.Dotted(_p.Sub1);
        _sub2.Text = GridKit.Dotted(_p.Sub2);
        _subN.Text = _p.SubLevels.ToString(GridKit.Inv);
        FillLog();
    }

    bool Collect(out List<string> err)
    {
        err = [];
        if (_name.Text.Trim().Length == 0) err.Add("Chưa đặt tên hồ sơ");
        // The two runs come from columns V1 and V2 of the same rows; each parse error is labelled
        // "Lần 1" or "Lần 2" so the user can find it.
        var runs = new List<LinkRun> { Run(r => r.V1, "Lần 1", err), Run(r => r.V2, "Lần 2", err) };
        var opts = new LinkOptions
        {
            Depth = GridKit.Num(_depth.Text, "Sâu giếng", err) ?? 0,
            MGammaPrior = GridKit.Num(_mg.Text, "m_γ", err) ?? 5,
            ProjectionMm = GridKit.Num(_proj.Text, "Sai số chiếu", err) ?? 0,
            Levels = (int)Math.Max(1, GridKit.Num(_levels.Text, "Số mức", err) ?? 1)
        };
        var swing = new List<double[]>();
        foreach (var s in _swing)
        {
            // Rows with both readings blank are skipped without an error. A row where either value
            // fails to parse is dropped; what Num records in err stops the save at the first gate.
            if (s.T.Trim().Length == 0 && s.P.Trim().Length == 0) continue;
            if (GridKit.Num(s.T, "t", err) is not { } t || GridKit.Num(s.P, "p", err) is not { } p) continue;
            swing.Add([t, p]);
        }
        var traverse = new List<ShaftTraverseRow>();
        foreach (var t in _trav)
        {
            // Rows without a point name are skipped, so the grid's empty new-row line never
            // reaches the traverse.
            if (t.Name.Trim().Length == 0) continue;
            traverse.Add(new ShaftTraverseRow
            {
                Name = t.Name.Trim(),
                Angle = GridKit.Ang(t.Angle, "Góc tại " + t.Name, err),
                Dist = GridKit.Num(t.Dist, "Cạnh từ " + t.Name, err)
            });
        }
        var gyro = new List<GyroRow>();
        foreach (var g in _gyroIn)
        {
            // A gyro row counts only if it has a From or To name; both readings of the row are
            // labelled with From in error messages.
            if (g.From.Trim().Length == 0 && g.To.Trim().Length == 0) continue;
            gyro.Add(new GyroRow
            {
                Level = g.Level.Trim(),
                From = g.From.Trim(),
                To = g.To.Trim(),
                Read1 = GridKit.Ang(g.R1, "Con quay " + g.From, err),
                Read2 = GridKit.Ang(g.R2, "Con quay " + g.From, err)
            });
        }

        // The TryGet results are not checked here; ComputeTwo checks both wires again and throws
        // when either is missing.
        _wa.TryGet(out var a, out _);
        _wb.TryGet(out var b, out _);
        // First gate: parse errors from the runs, swing, traverse and gyro grids stop the method
        // before anything is written into _p. At most four messages are shown.
        if (err.Count > 0)
        {
            _status.Text = string.Join("; ", err.Take(4));
            return false;
        }

        _p.Name = _name.Text.Trim();
        _p.TopStation = _c.Name.Text.Trim();
        _p.TopTarget = _d.Name.Text.Trim();
        _p.BottomStation = _c2.Text.Trim();
        _p.BottomTarget = _d2.Text.Trim();
        _p.Runs = runs;
        _p.Options = opts;
        _p.Swing = swing;
        // ReadPair returns null unless both X and Y parse, so the plumb coordinates are stored
        // only as complete pairs.
        _p.Plumb1 = ReadPair(_p1n, _p1e, "Lần chiếu 1", err);
        _p.Plumb2 = ReadPair(_p2n, _p2e, "Lần chiếu 2", err);
        _p.WireA = _wa.Name.Text.Trim();
        _p.WireB = _wb.Name.Text.Trim();
        _p.Two = new TwoShaftInput
        {
            A = a,
            B = b,
            MA = GridKit.Num(_ma.Text, "m_A", err) ?? 0.01,
            MB = GridKit.Num(_mb.Text, "m_B", err) ?? 0.01,
            Rows = traverse,
            Kind = _right.IsChecked == true ? AngleKind.Right : AngleKind.Left,
            MBeta = GridKit.Num(_mBeta.Text, "m_β", err) ?? 15,
            DistA = GridKit.Num(_da.Text, "m_S a", err) ?? 3,
            DistPpm = GridKit.Num(_dppm.Text, "m_S ppm", err) ?? 2
        };
        _p.GyroConstantSec = GridKit.Num(_gyroConst.Text, "Hằng số máy", err) ?? 0;
        _p.Gyro = gyro;
        _p.Approach = _approach.Name.Text.Trim();
        _p.Portal = _portal.Name.Text.Trim();
        _p.ApproachGrade1 = _grade1.IsChecked == true;
        // The incline stays nullable; AditChecks receives null when the box is blank.
        _p.InclineDeg = GridKit.Num(_incline.Text, "Dốc giếng", err);
        _p.Sub1 = GridKit.Ang(_sub1.Text, "Phân tầng lần 1", err);
        _p.Sub2 = GridKit.Ang(_sub2.Text, "Phân tầng lần 2", err);
        _p.SubLevels = (int)Math.Max(1, GridKit.Num(_subN.Text, "Số phân tầng", err) ?? 1);
        // Second gate, for errors raised by fields parsed while writing back into _p.
        if (err.Count > 0)
        {
            _status.Text = string.Join("; ", err.Take(4));
            return false;
        }
        return true;
    }

    /// <summary>
    /// SelectedIndex is -1 when no tab is selected; Max maps that to Tab.One so the cast stays
    /// valid.
    /// </summary>
    Tab Current => (Tab)Math.Max(0, _tabs.SelectedIndex);

    /// <summary>
    /// Returns true only when the selected tab computed without an ArgumentException, or when the
    /// Log tab is selected. It returns false at once if Collect fails.
    /// </summary>
    bool Compute(bool showErrors)
    {
        _status.Text = "";
        if (!Collect(out _)) return false;
        var shows = false;
        string firstErr = null;
        // Every tab is computed each time so the cached results stay current. An ArgumentException
        // from a tab that is not selected is dropped; other exception types are not caught.
        void Try(Tab t, Action a)
        {
            try { a(); shows |= t == Current; }
            catch (ArgumentException ex) { if (t == Current) firstErr = ex.Message; }
        }

        Try(Tab.One, ComputeOne);
        Try(Tab.Plumb, ComputePlumb);
        Try(Tab.Two, ComputeTwo);
        Try(Tab.Gyro, ComputeGyro);
        Try(Tab.Adit, ComputeAdit);
        if (Current == Tab.Log) shows = true;
        // The log summary is refreshed after the tabs, so a comparison also reflects records added
        // since the last Compute.
        FillLog();
        // Errors go into the status line only for button-driven computes, not for the quiet first
        // compute on Loaded.
        if (firstErr is not null && showErrors) _status.Text = firstErr;
        // Publishing comes last so that it reads the summaries and checks just produced.
        PublishLive();
        return shows;
    }

    void ComputeOne()
    {
        _one = null;
        _oneChecks.Clear();
        _oneSummary.Text = "";
        // When every run is empty the tab is left blank without an error; the point check below
        // would otherwise report missing coordinates.
        if (_p.Runs.All(r => r.IsEmpty)) return;
        if (!_c.TryGet(out var c, out _) || !_d.TryGet(out var d, out _))
            throw new ArgumentException("Nhập toạ độ trạm mặt đất C và điểm định hướng D (chọn từ danh mục mốc).");
        // Blank underground names fall back to C' and D', and these labels reach the summary.
        var c2 = _p.BottomStation.Length > 0 ? _p.BottomStation : "C'";
        var d2 = _p.BottomTarget.Length > 0 ? _p.BottomTarget : "D'";
        var r = ShaftOrientation.OneShaft(c, d, _p.Runs, _p.Options, _lim, c2, d2);
        _one = r;
        var lines = new List<string>
        {
            $"Phương vị cạnh khởi tính {c2} → {d2} = {r.Azimuth.ToDms(1)}"
            + (r.DiffSec is { } dd ? $"  (2 lần lệch {Math.Abs(dd):0.0}\")" : "  (1 lần)"),
            $"{c2}: X {DialogKit.F(r.C2.N, 3)}  Y {DialogKit.F(r.C2.E, 3)}" + (r.D2 is { } q ? $"   ·   {d2}: X {DialogKit.F(q.N, 3)}  Y {DialogKit.F(q.E, 3)}" : "")
        };
        lines.AddRange(r.Runs.Select((x, i) => $"Lần {i + 1}: α_AB = {x.AlphaAB.ToDms(1)}, góc nhỏ mặt đất {x.Top.Small.ToDms(1)} / dưới hầm {x.Bottom.Small.ToDms(1)}, " +
            $"SSTP chuyền phương vị {x.MTransfer:0.0}\""));
        lines.AddRange(r.Warnings.Select(w => "⚠ " + w));
        _oneSummary.Text = string.Join("\n", lines);
        GridKit.Fill(_oneChecks, r.Checks);
    }

    void ComputePlumb()
    {
        _plumbChecks.Clear();
        _plumbSummary.Text = "";
        var lines = new List<string>();
        var checks = new List<DirectionCheck>();
        // G is computed from the grid text, not from _p.Swing, so a row that failed to parse still
        // shows blank instead of a stale value. For example, t = 12.4 and p = 13.0 give G =
        // 12.7000.
        for (var i = 0; i < _swing.Count; i++)
            _swing[i].G = CoordSystemDialog.Num(_swing[i].T, out var t) && CoordSystemDialog.Num(_swing[i].P, out var p)
                ? GridKit.S((t + p) / 2, 4) : "";
        // The rest position uses the parsed pairs stored by Collect; rows that were blank or
        // dropped there are not part of the ΣG / n mean.
        if (_p.Swing.Count > 0)
        {
            var (g, rest) = ShaftOrientation.RestPosition(_p.Swing.Select(s => (s[0], s[1])).ToList());
            lines.Add($"Vị trí đứng yên a = ΣG / n = {rest:0.0000} ({g.Count} cặp số đọc) — (23), (24)");
        }
        // The check and the mean position are produced only when both projections are complete
        // pairs.
        if (_p.Plumb1 is { } a1 && _p.Plumb2 is { } a2)
        {
            var (chk, pos) = ShaftOrientation.PlumbTwice(new NE(a1[0], a1[1]), new NE(a2[0], a2[1]), _lim);
            checks.Add(chk);
            lines.Add($"Toạ độ dây dọi chính thức (trung bình 2 lần chiếu): X {DialogKit.F(pos.N, 3)}  Y {DialogKit.F(pos.E, 3)}");
        }
        _plumbSummary.Text = lines.Count > 0 ? string.Join("\n", lines) : "Nhập số đọc dao động và / hoặc toạ độ dây dọi 2 lần chiếu.";
        GridKit.Fill(_plumbChecks, checks);
        // SwingRow raises no change notifications, so clearing and re-adding the same row objects
        // makes the grid re-read the new G values.
        var keep = _swing.ToList();
        _swing.Clear();
        foreach (var s in keep) _swing.Add(s);
    }

    void ComputeTwo()
    {
        _two = null;
        _travOut.Clear();
        _twoChecks.Clear();
        _twoSummary.Text = "";
        // No traverse rows means nothing to compute; the cleared grid, checks and summary stay
        // empty without an error.
        if (_p.Two.Rows.Count == 0) return;
        {
            if (!_wa.TryGet(out _, out _) || !_wb.TryGet(out _, out _))
                throw new ArgumentException("Nhập toạ độ 2 dây dọi A, B trên mặt đất.");
            var r = ShaftOrientation.TwoShafts(_p.Two, _lim);
            _two = r;
            foreach (var q in r.Points)
                _travOut.Add(new PointOut(q.Name, GridKit.S(q.Cum, 2), DialogKit.F(q.Local.N, 3), DialogKit.F(q.Local.E, 3),
                    DialogKit.F(q.Final.N, 3), DialogKit.F(q.Final.E, 3)));
            // The first side is always Points[0] → Points[1]. FS is multiplied by 1000 to show
            // millimetres, so 0.0123 appears as 12.3 mm.
            _twoSummary.Text = $"Cạnh đầu {r.Points[0].Name} → {r.Points[1].Name}: {r.FirstAzimuth.ToDms(1)}   ·   f_S = {r.FS * 1000:0.0} mm   ·   M_αK = {r.MK:0.0}\"";
            GridKit.Fill(_twoChecks, r.Checks);
        }
    }

    /// <summary>
    /// Looks up a catalog point by name, ignoring case, and takes the first match. It returns null
    /// when the name is absent, and it is passed to the gyro computation as the source of the start
    /// point of each side.
    /// </summary>
    NE? Pos(string name)
    {
        var c = _catalog.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        return c is null ? null : c.Pos;
    }

    void ComputeGyro()
    {
        _gyro = null;
        _gyroOut.Clear();
        _gyroChecks.Clear();
        if (_p.Gyro.Count == 0) return;
        {
            var r = ShaftOrientation.Gyro(_p.Gyro, _p.GyroConstantSec, Pos, _convergence, _lim);
            _gyro = r;
            foreach (var s in r.Sides)
                _gyroOut.Add(new GyroOut(s.Level, s.From + " → " + s.To, $"{s.Convergence * 3600:+0.0;-0.0}\"",
                    s.Grid1?.ToDms(1) ?? "", s.Grid2?.ToDms(1) ?? "",
                    s.DiffSec is { } dd ? $"{Math.Abs(dd):0.0}\"" : "", s.Mean?.ToDms(1) ?? ""));
            // Warnings are appended as check rows with a null pass value, so they appear in the
            // same table without a verdict.
            GridKit.Fill(_gyroChecks, r.Checks.Concat(r.Warnings.Select(w =>
                new DirectionCheck("Lưu ý: " + w, "", "", null, ""))));
        }
    }

    void ComputeAdit()
    {
        // The approach distance is measured only when both the approach point and the portal
        // resolve; otherwise AditChecks receives null.
        double? len = _approach.TryGet(out var a, out _) && _portal.TryGet(out var b, out _)
            ? SurveyMath.Distance(a, b) : null;
        var checks = ShaftOrientation.AditChecks(len, _p.ApproachGrade1, _p.InclineDeg, _lim);
        var lines = new List<string>();
        // The sublevel comparison runs when at least one azimuth is given, so a single reading
        // still produces a check row.
        if (_p.Sub1 is not null || _p.Sub2 is not null)
        {
            // The limit key "dh.sublevel" and SubLevels give the allowed difference; the third
            // value of the tuple is not used.
            var (chk, off, _) = ShaftOrientation.TwoRuns("Định hướng phân tầng 2 lần độc lập lệch nhau", _p.Sub1, _p.Sub2, _p.SubLevels, "dh.sublevel", _lim);
            checks.Add(chk);
            // The mean line is added only when TwoRuns returns a mean.
            if (off is { } m)
                lines.Add("Phương vị chính thức (trung bình): " + m.ToDms(1));
        }
        _aditSummary.Text = string.Join("\n", lines);
        GridKit.Fill(_aditChecks, checks);
    }

    void FillLog()
    {
        _log.Clear();
        foreach (var r in _p.Records)
            _log.Add(new LogRow(DriftMath.Date(r.Date), r.Method, r.From + " → " + r.To, r.Azimuth.ToDms(1),
                GridKit.S(r.N, 3), GridKit.S(r.E, 3), r.Note));
        var notes = new List<string>();
        // Records are grouped by side, with names upper-cased so that "c1" and "C1" match, and by
        // method; only groups with two or more entries are compared.
        foreach (var g in _p.Records.GroupBy(r => (r.From.ToUpperInvariant(), r.To.ToUpperInvariant(), r.Method)).Where(g => g.Count() >= 2))
        {
            // TakeLast(2) takes the two most recently added records, because Records keeps
            // insertion order.
            var two = g.TakeLast(2).ToList();
            // A method missing from MethodLimit falls back to the "dh.two" limit with one level.
            var (key, levels) = MethodLimit.TryGetValue(g.Key.Item3, out var l) ? l : ("dh.two", 1);
            // The comparison uses the same TwoRuns check as the sublevel tab, with an empty item
            // label because the side name is put in front of it below.
            var (chk, mean, _) = ShaftOrientation.TwoRuns("", two[0].Azimuth, two[1].Azimuth, levels, key, _lim);
            notes.Add(two[0].From + " → " + two[0].To + " (" + g.Key.Item3 + "): 2 lần gần nhất lệch " +
                chk.Value + " (" + chk.Limit + ") — " + chk.Verdict + "; trung bình " + (mean ?? 0).ToDms(1));
        }
        _logSummary.Text = notes.Count > 0 ? string.Join("\n", notes) : "Chưa có cạnh nào ghi đủ 2 lần.";
    }

    /// <summary>
    /// Row captions for _runRows, in the same order as V in Fill and the indexes in Run.
    /// </summary>
    static readonly string[] RunLabels =
    [
        "Mặt đất δ: góc tại C từ D tới dây A", "Mặt đất ε: góc tại C từ D tới dây B (kiểm ε − δ − γ)",
        "Mặt đất γ: góc A → B, các vòng đo (ngăn ;)", "Mặt đất a = C → dây B (m), các lần đo (ngăn ;)",
        "Mặt đất b = C → dây A (m), các lần đo", "Mặt đất c = dây A → dây B (m), các lần đo",
        "Dưới hầm δ': góc tại C' từ D' tới dây A", "Dưới hầm ε': góc tại C' từ D' tới dây B",
        "Dưới hầm γ': góc A → B, các vòng đo", "Dưới hầm a' = C' → dây B (m), các lần đo",
        "Dưới hầm b' = C' → dây A (m), các lần đo", "Dưới hầm c' = dây A → dây B (m), các lần đo",
        "Cạnh C' → D' (m) — để tính toạ độ D'"
    ];

    /// <summary>
    /// Maps a log method name to its limit key and level count. The keys must match the Method
    /// strings written by AddRecord exactly, or FillLog uses its fallback.
    /// </summary>
    static readonly Dictionary<string, (string, int)> MethodLimit = new()
    {
        ["Giếng đứng — tam giác liên hệ"] = ("dh.two", 1),
        ["Hai giếng đứng"] = ("dh.two", 1),
        ["Con quay"] = ("dh.gyro_two", 1),
        ["Phân tầng"] = ("dh.sublevel", 1)
    };

    /// <summary>
    /// Builds one run from a single column: rows 0–5 are the surface triangle, rows 6–11 the
    /// underground one, and row 12 the C'→D' distance. Gamma and the sides accept several values
    /// separated by semicolons.
    /// </summary>
    LinkRun Run(Func<GridKit.QRow, string> v, string lan, List<string> e) => new()
    {
        Top = new LinkLevelObs
        {
            Station = _c.Name.Text.Trim(),
            Target = _d.Name.Text.Trim(),
            Delta = GridKit.Ang(v(_runRows[0]), lan + " δ", e),
            Epsilon = GridKit.Ang(v(_runRows[1]), lan + " ε", e),
            Gamma = GridKit.Angles(v(_runRows[2]), lan + " γ", e),
            SideA = GridKit.Nums(v(_runRows[3]), lan + " a", e),
            SideB = GridKit.Nums(v(_runRows[4]), lan + " b", e),
            SideC = GridKit.Nums(v(_runRows[5]), lan + " c", e)
        },
        Bottom = new LinkLevelObs
        {
            Station = _c2.Text.Trim(),
            Target = _d2.Text.Trim(),
            Delta = GridKit.Ang(v(_runRows[6]), lan + " δ'", e),
            Epsilon = GridKit.Ang(v(_runRows[7]), lan + " ε'", e),
            Gamma = GridKit.Angles(v(_runRows[8]), lan + " γ'", e),
            SideA = GridKit.Nums(v(_runRows[9]), lan + " a'", e),
            SideB = GridKit.Nums(v(_runRows[10]), lan + " b'", e),
            SideC = GridKit.Nums(v(_runRows[11]), lan + " c'", e)
        },
        TargetDist = GridKit.Num(v(_runRows[12]), lan + " cạnh C'D'", e)
    };

    /// <summary>
    /// Short-circuits: if X fails to parse, Y is not parsed at all, so only the X error is
    /// recorded.
    /// </summary>
    double[] ReadPair(TextBox n, TextBox ee, string what, List<string> e)
    {
        return GridKit.Num(n.Text, what + " X", e) is not { } a || GridKit.Num(ee.Text, what + " Y", e) is not { } b
            ? null : [a, b];
    }

    /// <summary>
    /// Sends the selected tab's checks and summary lines to the reference catalog. Tabs without a
    /// cached result, including Log, publish empty lists.
    /// </summary>
    void PublishLive()
    {
        var (checks, extra) = Current switch
        {
            Tab.One when _one is { } r => (r.Checks, _oneSummary.Text.Split('\n').ToList()),
            Tab.Two when _two is { } r => (r.Checks, (List<string>)[_twoSummary.Text]),
            Tab.Gyro when _gyro is { } r => (r.Checks, r.Warnings),
            Tab.Plumb => ((List<DirectionCheck>)[.._plumbChecks.Select(c => new DirectionCheck(c.Item, c.Value, c.Limit,
                                                                    c.Verdict == "Đạt" ? true : c.Verdict == "Không đạt" ? false : null, c.Clause))],
                          _plumbSummary.Text.Split('\n').ToList()),
            Tab.Adit => ([.._aditChecks.Select(c => new DirectionCheck(c.Item, c.Value, c.Limit,
                                                                    c.Verdict == "Đạt" ? true : c.Verdict == "Không đạt" ? false : null, c.Clause))],
                         _aditSummary.Text.Split('\n').ToList()),
            _ => ([], [])
        };
        // Published under the same key as the reference button in the constructor, tagged with the
        // project name.
        RefCatalog.Publish("td.dinhhuong", _p.Name, checks.Select(c => new RefLive(c.Item, c.Value, c.Limit, c.Pass, c.Clause)), extra);
    }

    void AddRecord()
    {
        // Recomputes first, so the record holds values from the current inputs and not from an
        // earlier Compute.
        if (!Compute(true)) return;
        var rec = Current switch
        {
            Tab.One when _one is { } r => new OrientRecord
            {
                Date = DateTime.Today,
                Method = "Giếng đứng — tam giác liên hệ",
                From = _one.Station2,
                To = _one.Target2,
                Azimuth = _one.Azimuth,
                N = _one.C2.N,
                E = _one.C2.E,
                Note = _one.Runs.Count > 1 ? "Trung bình 2 lần" : "1 lần"
            },
            Tab.Two when _two is { } r => new OrientRecord
            {
                Date = DateTime.Today,
                Method = "Hai giếng đứng",
                From = _two.Points[0].Name,
                To = _two.Points[1].Name,
                Azimuth = _two.FirstAzimuth,
                N = _two.Points[0].Final.N,
                E = _two.Points[0].Final.E,
                Note = $"f_S {_two.FS * 1000:0.0} mm"
            },
            Tab.Adit when _p.Sub1 is { } a => new OrientRecord
            {
                Date = DateTime.Today,
                Method = "Phân tầng",
                From = "?",
                To = "?",
                Azimuth = _p.Sub2 is { } b ? Angle.Norm360(a + Angle.Norm180(b - a) / 2) : a,
                Note = _p.Sub2 is not null ? "Trung bình 2 lần" : "1 lần"
            },
            _ => null
        };
        // The Gyro tab has no case in the switch, so rec is null here. One record is added for
        // each side that has a mean, and the method returns before the null-record message.
        if (Current == Tab.Gyro && _gyro is not null)
        {
            foreach (var s in _gyro.Sides.Where(s => s.Mean is not null))
                _p.Records.Add(new OrientRecord
                {
                    Date = DateTime.Today,
                    Method = "Con quay",
                    From = s.From,
                    To = s.To,
                    Azimuth = s.Mean.Value,
                    Note = "Mức " + s.Level
                });
            FillLog();
            _status.Text = "Đã ghi các cạnh con quay vào sổ (lưu khi bấm Lưu và đóng).";
            return;
        }
        // Reached for Plumb, for Log, and for tabs whose result is null after Compute.
        if (rec is null)
        {
            _status.Text = "Thẻ này chưa có kết quả để ghi vào sổ (bấm Tính ở thẻ Một giếng / Hai giếng / Con quay / Lò bằng · phân tầng).";
            return;
        }
        // Records only change in memory; they are saved only when the dialog later closes through
        // Done.
        _p.Records.Add(rec);
        FillLog();
        _status.Text = $"Đã ghi {rec.From} → {rec.To} = {rec.Azimuth.ToDms(1)} vào sổ định hướng (lưu khi bấm Lưu và đóng).";
    }

    void ToCatalog()
    {
        if (!Compute(true)) return;
        // Cleared so that only the points of this call reach the caller.
        CatalogPoints.Clear();
        var note = $"Định hướng {_p.Name} {DateTime.Today:dd.MM.yyyy}";
        if (Current == Tab.One && _one is not null)
        {
            CatalogPoints.Add(new ControlPoint { Name = _one.Station2, N = _one.C2.N, E = _one.C2.E, Kind = "Trong lò", Note = note });
            // D' is added only when its coordinates were computed.
            if (_one.D2 is { } d2)
                CatalogPoints.Add(new ControlPoint { Name = _one.Target2, N = d2.N, E = d2.E, Kind = "Trong lò", Note = note });
        }
        else if (Current == Tab.Two && _two is not null)
        {
            // The first and last traverse points are the wires A and B, whose coordinates were
            // inputs, so only the intermediate underground points are written.
            foreach (var q in _two.Points.Skip(1).SkipLast(1))
                CatalogPoints.Add(new ControlPoint { Name = q.Name, N = q.Final.N, E = q.Final.E, Kind = "Trong lò", Note = note + " (2 giếng)" });
        }
        // Other tabs and tabs without results leave the list empty and keep the dialog open.
        if (CatalogPoints.Count == 0)
        {
            _status.Text = "Chỉ thẻ Một giếng / Hai giếng có toạ độ để ghi vào danh mục mốc — bấm Tính trước.";
            return;
        }
        Done(OrientAction.ToCatalog);
    }

    /// <summary>
    /// Chooses a title and result blocks for the selected tab. It returns false, with a message,
    /// when nothing is available; Plumb always takes the empty default case.
    /// </summary>
    bool BuildSheet()
    {
        if (!Compute(true)) return false;
        (Title2, Sheet) = Current switch
        {
            Tab.One when _one is not null => ("ĐỊNH HƯỚNG QUA GIẾNG ĐỨNG " + _p.Name.ToUpperInvariant() + " — TAM GIÁC LIÊN HỆ",
                                              ShaftOrientation.OneShaftSheet(_one, _p.TopStation, _p.TopTarget)),
            Tab.Two when _two is not null => ("ĐỊNH HƯỚNG QUA 2 GIẾNG ĐỨNG — " + _p.Name.ToUpperInvariant(),
                                              ShaftOrientation.TwoShaftSheet(_two)),
            Tab.Gyro when _gyro is not null => ("ĐỊNH HƯỚNG BẰNG CON QUAY — " + _p.Name.ToUpperInvariant(),
                                                ShaftOrientation.GyroSheet(_gyro, _p.GyroConstantSec)),
            Tab.Adit => ("ĐỊNH HƯỚNG QUA LÒ BẰNG / PHÂN TẦNG — " + _p.Name.ToUpperInvariant(),
                         [new SheetBlock("KIỂM TRA THEO TCVN 10673:2015", ShaftOrientation.CheckHeader,
                             _aditChecks.Select(c => new[] { c.Item, c.Value, c.Limit, c.Verdict, c.Clause }).ToList())]),
            Tab.Log => ("SỔ ĐỊNH HƯỚNG — " + _p.Name.ToUpperInvariant(),
                        [new SheetBlock("CÁC LẦN ĐỊNH HƯỚNG", ["Ngày", "Phương pháp", "Cạnh", "Phương vị", "X đầu cạnh", "Y đầu cạnh", "Ghi chú"],
                            _log.Select(l => new[] { l.Date, l.Method, l.Side, l.Azimuth, l.X, l.Y, l.Note }).ToList())]),
            _ => ("", [])
        };
        if (Sheet.Count == 0)
        {
            _status.Text = "Thẻ này chưa có kết quả — nhập số liệu rồi bấm Tính.";
            return false;
        }
        // The date suffix is added only after the check, so a failed call leaves Title2 without
        // it.
        Title2 += $" · NGÀY {DateTime.Today:dd.MM.yyyy}";
        return true;
    }

    void Excel()
    {
        // BuildSheet also runs Compute, so the exported sheet reflects the current inputs.
        if (!BuildSheet()) return;
        var dlg = new SaveFileDialog
        {
            Title = "Xuất phiếu định hướng",
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = "Định hướng " + new string(_p.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".xlsx"
        };
        // Cancelling the save dialog leaves the status line unchanged.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            SheetWriter.WriteExcel(dlg.FileName, Title2, "Căn cứ: TCVN 10673:2015 Trắc địa mỏ, chương 9 (định hướng), 6.4.5 – 6.4.7", Sheet, Signers);
            _status.Text = "Đã lưu " + dlg.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _status.Text = "Không lưu được (file đang mở trong Excel?): " + ex.Message;
        }
    }

    /// <summary>
    /// Plain properties without change notification, which is why ComputePlumb re-adds the rows to
    /// refresh the grid.
    /// </summary>
    public sealed class SwingRow
    {
        public string T { get; set; } = "";
        public string P { get; set; } = "";
        public string G { get; set; } = "";
    }

    public sealed class TravRow
    {
        public string Name { get; set; } = "";
        public string Angle { get; set; } = "";
        public string Dist { get; set; } = "";
    }

    /// <summary>
    /// An immutable display row for the two-shaft output grid: local coordinates X0/Y0 next to
    /// final X/Y, all pre-formatted as text.
    /// </summary>
    public sealed record PointOut(string Name, string Cum, string X0, string Y0, string X, string Y);

    /// <summary>
    /// The gyro input grid row; all values stay text until Collect parses R1 and R2 as angles.
    /// </summary>
    public sealed class GyroIn
    {
        public string Level { get; set; } = "";
        public string From { get; set; } = "";
        public string To { get; set; } = "";
        public string R1 { get; set; } = "";
        public string R2 { get; set; } = "";
    }

    /// <summary>
    /// A pre-formatted output row for one gyro side, rebuilt on every ComputeGyro.
    /// </summary>
    public sealed record GyroOut(string Level, string Side, string Conv, string G1, string G2, string Diff, string Mean);

    /// <summary>
    /// A pre-formatted row of the orientation log; BuildSheet copies its fields in this order into
    /// the log sheet.
    /// </summary>
    public sealed record LogRow(string Date, string Method, string Side, string Azimuth, string X, string Y, string Note);
}
