/*
 * Edits a tunnel survey project in a modal three-tab WPF window. The constructor builds the pages,
 * Fill copies the project into the inputs, and Collect parses them back, writing to the project
 * only when every field parses. Compute runs the forecast, face-tracking and actual-error
 * calculations in that order. Each one is guarded so a failing tab does not stop the others, and
 * the open tab's checks are published to the reference catalogue. The buttons reuse Compute:
 * notices are appended to the project, BuildSheet fills Title2 and Sheet for the open tab, and
 * Excel or the insert action consumes them. Show returns the chosen action and the dialog, so the
 * caller can read Result, Sheet and Signers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Reference;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Đào lò đối hướng (7.4): 3 thẻ. Thẻ 1 dự báo & phương án, thẻ 2 theo dõi hai gương (khoảng cách 50/20/7/3 m, thông báo), thẻ 3 sai số thực tế sau khi thông.</summary>
public sealed class HoleThroughDialog : Window
{
  /// <summary>
  /// Heading for the exported or inserted table. Only BuildSheet sets it, and it appends today's
  /// date only when rows were built.
  /// </summary>
  public string Title2 { get; private set; } = "";
  /// <summary>
  /// Table rows for the open tab, rebuilt by each BuildSheet call; an empty list means there is
  /// nothing to export.
  /// </summary>
  public List<SheetBlock> Sheet { get; private set; } = [];
  /// <summary>Thẻ đang mở.</summary>
  public int CurrentTab => _tabs.SelectedIndex;
  /// <summary>
  /// Known control points used to fill coordinates by name, matched by Cat ignoring case after
  /// trimming.
  /// </summary>
  private readonly IReadOnlyList<ControlPoint> _catalog;
  private readonly IReadOnlyList<Drift> _drifts;

  private readonly TabControl _tabs = new();
  private readonly TextBox _name = new() { Width = 220 };
  /// <summary>
  /// Shared status line for parse errors, calculation errors and button feedback; Compute clears it
  /// before each run.
  /// </summary>
  private readonly TextBlock _status = DlgUtil.Error();
  private readonly TextBox _calc = new() { Width = 200 }, _checker = new() { Width = 200 }, _chief = new() { Width = 200 };

  // ---- thẻ 1 -------------------------------------------------------------
  private readonly ComboBox _d1 = new() { Width = 160 }, _d2 = new() { Width = 160 };
  private readonly TextBox _kh = new() { Width = 80, ToolTip = "Cao độ điểm gặp nhau (không bắt buộc)" };
  /// <summary>
  /// Picker for the meeting point K, seeded from the catalogue with the saved K name; Collect reads
  /// its N and E boxes as the K coordinates.
  /// </summary>
  private readonly KnownPointRow _k;
  /// <summary>
  /// Axis azimuth at K, parsed as an angle by GridKit.Ang; when the parse yields null, AxisAt
  /// derives the axis instead.
  /// </summary>
  private readonly TextBox _axis = new() { Width = 100 };
  /// <summary>
  /// Accuracy inputs: angle error, distance error constant, distance ppm part, and height error per
  /// root kilometre. When GridKit.Num yields null, Collect uses 15, 3, 2 and 7.5.
  /// </summary>
  private readonly TextBox _mb = new() { Width = 40 }, _da = new() { Width = 40 }, _dppm = new() { Width = 40 }, _mh = new() { Width = 40 };
  private readonly TextBox _b1Name = new() { Width = 140 }, _b2Name = new() { Width = 140 };
  private readonly TextBox _b1a = new() { Width = 50 }, _b2a = new() { Width = 50 };
  /// <summary>
  /// Editable traverse rows for each branch. X and Y stay as text so catalogue-filled values can be
  /// written back into the grid.
  /// </summary>
  private readonly ObservableCollection<PtRow> _br1 = [], _br2 = [];
  /// <summary>
  /// Error-source rows in millimetres, rebuilt by each ComputeForecast with a final combined-M row.
  /// </summary>
  private readonly ObservableCollection<SrcRow> _src = [];
  private readonly ObservableCollection<GridKit.CheckRow> _fcChecks = [];
  private readonly TextBlock _fcSummary = GridKit.Summary();
  /// <summary>
  /// Latest forecast result; it is null until ComputeForecast succeeds. ComputeActual and the
  /// actual-error sheet read it for comparison.
  /// </summary>
  private HtForecast? _fc;

  // ---- thẻ 2 -------------------------------------------------------------
  private readonly ObservableCollection<MarkRow> _marks = [];
  /// <summary>
  /// Display copy of _p.Notices, refilled on every ComputeTrack run.
  /// </summary>
  private readonly ObservableCollection<NoticeRow> _notices = [];
  private readonly ObservableCollection<GridKit.CheckRow> _trChecks = [];
  private readonly TextBlock _trSummary = GridKit.Summary();
  private readonly TextBox _noticeNote = new() { Width = 300 };
  /// <summary>
  /// Latest tracking result; AddNotice reads its Distance, and the notice sheet reads its Current.
  /// </summary>
  private HtTrack? _tr;

  // ---- thẻ 3 -------------------------------------------------------------
  private readonly TextBox _p1n = new() { Width = 110 }, _p1e = new() { Width = 110 }, _p1h = new() { Width = 80 };
  private readonly TextBox _p2n = new() { Width = 110 }, _p2e = new() { Width = 110 }, _p2h = new() { Width = 80 };
  /// <summary>
  /// Breakthrough date; it is accepted only when DlgUtil.TryDate parses it, and a blank box clears
  /// the date.
  /// </summary>
  private readonly TextBox _date = new() { Width = 90 };
  private readonly ObservableCollection<GridKit.CheckRow> _acChecks = [];
  private readonly TextBlock _acSummary = GridKit.Summary();
  /// <summary>
  /// Actual misclosure result; it stays null until both sides have N and E.
  /// </summary>
  private HtActual? _ac;

  /// <summary>
  /// Limits looked up by key. They supply the notice distances and are passed into every
  /// HoleThrough calculation.
  /// </summary>
  private readonly ShaftLimits _lim;
  /// <summary>
  /// The project is edited in place: Collect writes into it, and Result returns this same instance.
  /// </summary>
  private readonly HoleThroughProject _p;
  /// <summary>
  /// Set by Done just before the dialog closes; Show reads it only when the modal result is true.
  /// </summary>
  private HoleThroughAction _action;
  public HoleThroughProject Result => _p;
  /// <summary>Tên hồ sơ lúc mở — đổi thì dọn hồ sơ của tên cũ khi <b>Ghi vào bản vẽ</b>.</summary>
  public string OldName { get; }
  /// <summary>
  /// Rebuilt from the three trimmed text boxes on every read; Done saves it through
  /// VolumeCheckService.
  /// </summary>
  public VolumeSigners Signers => new()
  {
    Calculator = _calc.Text.Trim(), Checker = _checker.Text.Trim(), Chief = _chief.Text.Trim(),
  };
  /// <summary>
  /// Pages are built before Fill so the row collections and boxes exist when project data is copied
  /// in. The first Compute waits for Loaded and runs without showing errors.
  /// </summary>
  private HoleThroughDialog(HoleThroughProject p, IReadOnlyList<ControlPoint> catalog,
                            IReadOnlyList<Drift> drifts, ShaftLimits lim, int tab)
  {
    DialogKit.ApplyTheme(this, "Đào lò đối hướng — " + p.Name, 1120);
    // Turns off content sizing so the fixed 800 height applies, while the user can still resize
    // down to 560.
    SizeToContent = SizeToContent.Manual; Height = 800; MinHeight = 560; ResizeMode = ResizeMode.CanResize;
    _p = p; OldName = p.Name; _catalog = catalog; _drifts = drifts; _lim = lim;
    _k = GridKit.Point(catalog, p.KName);

    _tabs.Items.Add(new TabItem { Header = "Phương án & dự báo", Content = ForecastPage() });
    _tabs.Items.Add(new TabItem { Header = "Theo dõi & thông báo", Content = TrackPage() });
    _tabs.Items.Add(new TabItem { Header = "Khi thông lò", Content = ActualPage() });

    var top = GridKit.Wrap(DialogKit.Label("Hồ sơ "), _name, GridKit.Gap(), DialogKit.Label("Lò 1 "), _d1,
                           DialogKit.Label("   Lò 2 "), _d2);
    top.Margin = new Thickness(0, 0, 0, 6);
    _name.Text = p.Name;
    // Both drift boxes list the same declared names but stay editable. A saved name that matches
    // no drift still shows; DriftOf then returns null and the tracking tab asks for a drift.
    var names = drifts.Select(d => d.Name).ToList();
    _d1.ItemsSource = names; _d2.ItemsSource = names;
    _d1.Text = p.Drift1; _d2.Text = p.Drift2;
    _d1.IsEditable = _d2.IsEditable = true;
    var foot = GridKit.Wrap(DialogKit.Label("Người tính "), _calc, DialogKit.Label("   Người kiểm tra "), _checker,
                            DialogKit.Label("   Trắc địa trưởng "), _chief);
    // Signer names come through VolumeCheckService rather than from the project, and Done writes
    // them back there.
    var sg = VolumeCheckService.LoadSigners();
    _calc.Text = sg.Calculator; _checker.Text = sg.Checker; _chief.Text = sg.Chief;

    var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                   Margin = new Thickness(0, 10, 0, 0) };
    // The reference panel is attached under the same key that Compute uses when it publishes live
    // checks.
    actions.Children.Add(ReferenceWindow.Button(ReferenceWindow.Attach(this, "td.doihuong")));
    actions.Children.Add(GridKit.Btn("Tính", () => Compute(true)));
    actions.Children.Add(GridKit.Btn("Xuất Excel…", Excel));
    // Inserting closes the dialog only when BuildSheet produced rows for the open tab; otherwise
    // the status line explains why and the dialog stays open.
    actions.Children.Add(GridKit.Btn("Chèn bảng vào bản vẽ", () => { if (BuildSheet()) Done(HoleThroughAction.Insert); }));
    var close = DialogKit.Styled(new Button { Content = "Lưu và đóng", Padding = new Thickness(16, 6, 16, 6),
      Margin = new Thickness(0, 0, 8, 0) }, "Zaldelia.Primary");
    close.Click += (_, _) => Done(HoleThroughAction.Close);
    actions.Children.Add(close);
    // IsCancel ends the modal loop with a non-true result, which Show turns into Close with no
    // dialog; Done is not run.
    actions.Children.Add(new Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });

    var footStack = new StackPanel();
    footStack.Children.Add(foot);
    footStack.Children.Add(_status);
    footStack.Children.Add(actions);
    var root = new DockPanel { Margin = new Thickness(12) };
    DockPanel.SetDock(top, Dock.Top);
    DockPanel.SetDock(footStack, Dock.Bottom);
    root.Children.Add(top);
    root.Children.Add(footStack);
    // The tab control is added last, so the DockPanel gives it the space left between the docked
    // top bar and the footer.
    root.Children.Add(_tabs);
    Content = root;
    // Fill needs the pages and _k to exist. The tab is selected afterwards and clamped to 0–2, so
    // the first Compute reports on the requested tab.
    Fill();
    _tabs.SelectedIndex = Polyfills.Polyfill.Clamp(tab, 0, 2);
    Loaded += (_, _) => Compute(false);
  }

  /// <summary>
  /// Any close other than a true result yields Close and a null dialog, so callers must check for
  /// null before reading Result, Sheet or Title2.
  /// </summary>
  public static (HoleThroughAction Action, HoleThroughDialog? Dialog) Show(HoleThroughProject p,
    IReadOnlyList<ControlPoint> catalog, IReadOnlyList<Drift> drifts, ShaftLimits lim, int tab = 0)
  {
    var d = new HoleThroughDialog(p, catalog, drifts, lim, tab);
    if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d) != true)
      return (HoleThroughAction.Close, null);
    return (d._action, d);
  }

  /// <summary>
  /// Closes only if Collect succeeds; otherwise the parse errors stay in the status line. Setting
  /// DialogResult ends ShowModalWindow.
  /// </summary>
  private void Done(HoleThroughAction a)
  {
    if (!Collect()) return;
    _action = a;
    VolumeCheckService.SaveSigners(Signers);
    DialogResult = true;
  }

  // ---- Thẻ 1: dự báo -----------------------------------------------------
  private UIElement ForecastPage()
  {
    // Builds one branch: its name and starting-azimuth error across the top, with the editable
    // point table filling the rest.
    UIElement Branch(TextBox name, TextBox f, ObservableCollection<PtRow> rows)
    {
      var dock = new DockPanel();
      var head = GridKit.Wrap(name, DialogKit.Label("  m_α₀ (\") "), f);
      DockPanel.SetDock(head, Dock.Top);
      dock.Children.Add(head);
      dock.Children.Add(GridKit.Table(rows, false, ("ĐIỂM", nameof(PtRow.Name), 90), ("X", nameof(PtRow.X), 120),
                                      ("Y", nameof(PtRow.Y), 0)));
      return dock;
    }

    var panel = new StackPanel();
    panel.Children.Add(DialogKit.Hint(
      "Mỗi nhánh: các điểm đường chuyền đo góc từ đầu cạnh định hướng P₀ tới điểm gần gương nhất (cạnh cuối nối " +
      "tới điểm gặp nhau K). Gõ tên mốc có trong danh mục thì tự điền X, Y. m_α₀ = sai số phương vị cạnh khởi đầu " +
      "(giếng / con quay); 2 nhánh chung một cạnh định hướng thì để 0 (triệt tiêu). Sai số dự kiến = 3·M so với " +
      "sai số cho phép (7.4.2)."));
    panel.Children.Add(GridKit.Wrap(DialogKit.Label("Điểm gặp nhau K "), _k.Panel,
      DialogKit.Label(" H "), _kh, DialogKit.Label("   Phương vị trục tại K "), _axis));
    _axis.ToolTip = "Trống = theo trục thiết kế lò 1 (hoặc hướng nối 2 gương)";
    panel.Children.Add(GridKit.Wrap(DialogKit.Label("Sai số đo: m_β (\") "), _mb, DialogKit.Label("   m_S = "),
      _da, DialogKit.Label(" mm + "), _dppm, DialogKit.Label(" ppm   ·   độ cao "), _mh, DialogKit.Label(" mm/√km")));

    var grid = new Grid();
    grid.ColumnDefinitions.Add(new ColumnDefinition());
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
    grid.ColumnDefinitions.Add(new ColumnDefinition());
    // Branch 2 goes into column 2 so the 8-unit column keeps a gap; branch 1 stays in the default
    // column 0.
    var branch2 = Branch(_b2Name, _b2a, _br2);
    Grid.SetColumn(branch2, 2);
    grid.Children.Add(Branch(_b1Name, _b1a, _br1));
    grid.Children.Add(branch2);

    var bottom = new Grid();
    bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
    bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
    bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    var src = GridKit.Table(_src, true, ("NGUỒN SAI SỐ", nameof(SrcRow.Name), 0), ("x' NGANG mm", nameof(SrcRow.X), 90),
                            ("y' DỌC mm", nameof(SrcRow.Y), 80), ("z CAO mm", nameof(SrcRow.Z), 80));
    var sum = new ScrollViewer { Content = _fcSummary, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    Grid.SetColumn(sum, 2);
    bottom.Children.Add(src);
    bottom.Children.Add(sum);

    return GridKit.Page(panel, GridKit.Stack3(grid, bottom, GridKit.CheckTable(_fcChecks)));
  }

  // ---- Thẻ 2: theo dõi ---------------------------------------------------
  private UIElement TrackPage()
  {
    var panel = new StackPanel();
    panel.Children.Add(DialogKit.Hint(
      "Khoảng cách 2 gương lấy theo lần đo gương cuối của 2 lò (qua điểm gặp nhau K nếu có). ≤ 50 m: mốc cho hướng " +
      "2 phía phải có X, Y, Z (7.4.4). ≤ 20 m, 7 m, 3 m: báo bằng văn bản kèm bản đồ cho quản đốc công trường và " +
      "phó giám đốc kỹ thuật (7.4.5) — \"Xuất Excel…\" / \"Chèn bảng\" lập thông báo lần đang tới."));
    panel.Children.Add(_trSummary);
    panel.Children.Add(GridKit.Wrap(GridKit.Btn("Ghi đã báo mốc hiện tại", AddNotice), DialogKit.Label("Ghi chú "),
      _noticeNote, GridKit.Gap(12), GridKit.Btn("Xóa lần báo cuối", () =>
      {
        // Removes only the most recent notice, then recomputes so the notice table and checks
        // reflect it; with no notices it does nothing.
        if (_p.Notices.Count > 0) { _p.Notices.RemoveAt(_p.Notices.Count - 1); Compute(false); }
      })));

    var grid = new Grid();
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
    var notices = GridKit.Table(_notices, true, ("MỐC", nameof(NoticeRow.Mark), 60), ("NGÀY BÁO", nameof(NoticeRow.Date), 90),
                                ("KHOẢNG CÁCH", nameof(NoticeRow.Distance), 90), ("GHI CHÚ", nameof(NoticeRow.Note), 0));
    Grid.SetColumn(notices, 2);
    grid.Children.Add(GridKit.Table(_marks, true, ("MỐC 2 GƯƠNG", nameof(MarkRow.Mark), 100),
                                    ("ĐÃ TỚI", nameof(MarkRow.Reached), 70), ("VIỆC PHẢI LÀM", nameof(MarkRow.Notice), 0)));
    grid.Children.Add(notices);

    return GridKit.Page(panel, GridKit.Split(grid, GridKit.CheckTable(_trChecks), 1, 1));
  }

  // ---- Thẻ 3: khi thông lò -----------------------------------------------
  private UIElement ActualPage()
  {
    var panel = new StackPanel();
    panel.Children.Add(DialogKit.Hint(
      "Sau khi thông: đo toạ độ, độ cao một điểm chung từ đường chuyền phía lò 1 và phía lò 2 → sai số chập theo " +
      "hướng ngang, dọc, độ cao; so với cho phép và với dự kiến của phương án (thực tế > dự kiến phải đo lại — " +
      "7.4.3). Sau đó đo khép đường chuyền qua chỗ thông, bình sai, lập hồ sơ (7.4.6)."));
    panel.Children.Add(GridKit.Wrap(DialogKit.Label("Phía lò 1: X "), _p1n, DialogKit.Label(" Y "), _p1e,
      DialogKit.Label(" H "), _p1h));
    panel.Children.Add(GridKit.Wrap(DialogKit.Label("Phía lò 2: X "), _p2n, DialogKit.Label(" Y "), _p2e,
      DialogKit.Label(" H "), _p2h, DialogKit.Label("    Ngày thông "), _date));
    panel.Children.Add(_acSummary);
    return GridKit.Page(panel, GridKit.CheckTable(_acChecks));
  }

  // ---- Hồ sơ ↔ ô nhập ----------------------------------------------------
  private void Fill()
  {
    // Copies one branch into its name, azimuth-error and row inputs. Rows are appended, so Fill
    // expects the collections to start empty.
    void B(HtBranch branch, TextBox name, TextBox alpha, ObservableCollection<PtRow> rows)
    {
      name.Text = branch.Name;
      alpha.Text = GridKit.S(branch.MAlpha0Sec, 1);
      foreach (var pt in branch.Points)
        rows.Add(new PtRow { Name = pt.Name, X = GridKit.S(pt.N, 3), Y = GridKit.S(pt.E, 3) });
    }

    _kh.Text = GridKit.S(_p.KH, 3);
    // K coordinates are written only when both exist, so a half-set K leaves both boxes unchanged.
    if (_p.KN is { } kn && _p.KE is { } ke)
    {
      _k.N.Text = DialogKit.F(kn, 3);
      _k.E.Text = DialogKit.F(ke, 3);
    }
    _axis.Text = GridKit.Dotted(_p.AxisAzimuth);
    _mb.Text = GridKit.S(_p.Options.MBeta, 1);
    _da.Text = GridKit.S(_p.Options.DistA, 1);
    _dppm.Text = GridKit.S(_p.Options.DistPpm, 1);
    _mh.Text = GridKit.S(_p.Options.MhPerSqrtKm, 1);
    // Pads the project to two branches so both fixed editors have a model. Branches beyond the
    // second are not shown, and Collect later replaces the list with exactly two.
    while (_p.Branches.Count < 2)
      _p.Branches.Add(new HtBranch { Name = $"Nhánh lò {_p.Branches.Count + 1}" });
    B(_p.Branches[0], _b1Name, _b1a, _br1);
    B(_p.Branches[1], _b2Name, _b2a, _br2);
    _p1n.Text = GridKit.S(_p.P1N, 3); _p1e.Text = GridKit.S(_p.P1E, 3); _p1h.Text = GridKit.S(_p.P1H, 3);
    _p2n.Text = GridKit.S(_p.P2N, 3); _p2e.Text = GridKit.S(_p.P2E, 3); _p2h.Text = GridKit.S(_p.P2H, 3);
    _date.Text = _p.ThroughDate?.ToString("dd.MM.yyyy", GridKit.Inv) ?? "";
  }

  /// <summary>
  /// When several catalogue names match, the first one wins.
  /// </summary>
  private ControlPoint? Cat(string name) =>
    _catalog.FirstOrDefault(c => string.Equals(c.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

  /// <summary>Đọc các ô nhập vào hồ sơ; có lỗi thì hiện tối đa 4 lỗi đầu và không đổi hồ sơ.</summary>
  private bool Collect()
  {
    // Reading continues after a failure, so several field errors can be reported together.
    var errors = new List<string>();

    HtBranch Read(TextBox name, TextBox alpha, ObservableCollection<PtRow> rows)
    {
      var points = new List<HtPoint>();
      foreach (var row in rows)
      {
        // A row with neither a name nor an X value counts as blank and is dropped, even if Y holds
        // text.
        if (row.Name.Trim().Length == 0 && row.X.Trim().Length == 0) continue;
        var n = GridKit.Num(row.X, "X " + row.Name, errors);
        var e = GridKit.Num(row.Y, "Y " + row.Name, errors);
        // If either coordinate is missing and the name is in the catalogue, both coordinates are
        // replaced by catalogue values and written back to the row. Rows with two parsed numbers
        // keep them.
        if ((n is null || e is null) && Cat(row.Name) is { } cp)
        {
          n = cp.N; e = cp.E;
          row.X = DialogKit.F(cp.N, 3);
          row.Y = DialogKit.F(cp.E, 3);
        }
        // Points with no coordinates are still kept, carrying null N or E, and passed on
        // unchanged.
        points.Add(new HtPoint { Name = row.Name.Trim(), N = n, E = e });
      }
      // A starting-azimuth error that yields null becomes 0, the value the hint gives for branches
      // that share one orientation side.
      return new HtBranch { Name = name.Text.Trim(), MAlpha0Sec = GridKit.Num(alpha.Text, name.Text + " m_α₀", errors) ?? 0,
                            Points = points };
    }

    if (_name.Text.Trim().Length == 0) errors.Add("Chưa đặt tên hồ sơ");
    var b1 = Read(_b1Name, _b1a, _br1);
    var b2 = Read(_b2Name, _b2a, _br2);
    var options = new HtOptions
    {
      MBeta = GridKit.Num(_mb.Text, "m_β", errors) ?? 15,
      DistA = GridKit.Num(_da.Text, "m_S a", errors) ?? 3,
      DistPpm = GridKit.Num(_dppm.Text, "m_S ppm", errors) ?? 2,
      MhPerSqrtKm = GridKit.Num(_mh.Text, "m_h", errors) ?? 7.5,
    };
    var kn = GridKit.Num(_k.N.Text, "X điểm gặp", errors);
    var ke = GridKit.Num(_k.E.Text, "Y điểm gặp", errors);
    var kh = GridKit.Num(_kh.Text, "H điểm gặp", errors);
    var axis = GridKit.Ang(_axis.Text, "Phương vị trục", errors);
    var p1n = GridKit.Num(_p1n.Text, "X phía 1", errors);
    var p1e = GridKit.Num(_p1e.Text, "Y phía 1", errors);
    var p1h = GridKit.Num(_p1h.Text, "H phía 1", errors);
    var p2n = GridKit.Num(_p2n.Text, "X phía 2", errors);
    var p2e = GridKit.Num(_p2e.Text, "Y phía 2", errors);
    var p2h = GridKit.Num(_p2h.Text, "H phía 2", errors);
    DateTime? date = null;
    if (_date.Text.Trim().Length > 0)
    {
      if (DlgUtil.TryDate(_date.Text, out var d)) date = d;
      else errors.Add("Ngày thông lò dạng dd.mm.yyyy");
    }
    // Only the first four errors are shown. Returning before any assignment leaves the project
    // unchanged, so a bad field never half-updates it.
    if (errors.Count > 0) { _status.Text = string.Join("; ", errors.Take(4)); return false; }

    _p.Name = _name.Text.Trim();
    _p.Drift1 = _d1.Text.Trim();
    _p.Drift2 = _d2.Text.Trim();
    _p.KName = _k.Name.Text.Trim().Length > 0 ? _k.Name.Text.Trim() : "K";
    _p.KN = kn; _p.KE = ke; _p.KH = kh;
    _p.AxisAzimuth = axis;
    _p.Options = options;
    // The branch list is replaced with exactly the two edited branches.
    _p.Branches = [b1, b2];
    _p.P1N = p1n; _p.P1E = p1e; _p.P1H = p1h;
    _p.P2N = p2n; _p.P2E = p2e; _p.P2H = p2h;
    _p.ThroughDate = date;
    return true;
  }

  /// <summary>
  /// Matches the name exactly, ignoring case but without trimming; Collect has already trimmed the
  /// stored drift names.
  /// </summary>
  private Drift? DriftOf(string name) =>
    _drifts.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

  /// <summary>Phương vị trục tại K: nhập tay; nếu trống thì theo trục thiết kế lò 1 (tại hình chiếu của K, hoặc
  /// cuối trục khi chưa có K); không có trục thiết kế thì theo hướng nối 2 gương (trùng nhau thì hướng nối 2 cửa lò).</summary>
  public static double AxisAt(HoleThroughProject p, Drift? d1, Drift? d2)
  {
    if (p.AxisAzimuth is { } a) return a;
    if (d1?.DesignAxis is { Count: >= 2 } && p.K is { } k)
      return TunnelDrive.AzimuthAt(d1.DesignAxis, TunnelDrive.Project(d1.DesignAxis, k).S);
    if (d1?.DesignAxis is { Count: >= 2 })
      return TunnelDrive.AzimuthAt(d1.DesignAxis, TunnelDrive.Length(d1.DesignAxis));
    if (d1 is not null && d2 is not null)
    {
      var a1 = HoleThrough.Face(d1).P;
      var a2 = HoleThrough.Face(d2).P;
      // Faces closer than 0.01 give no usable direction, so the line between the two drift starts
      // is used instead. For example, faces 0.005 apart fall through to the start points.
      return SurveyMath.Distance(a1, a2) > 0.01 ? SurveyMath.Azimuth(a1, a2) : SurveyMath.Azimuth(d1.Start, d2.Start);
    }
    // With no manual value, no design axis and either drift missing, the axis defaults to 0.
    return 0;
  }

  /// <summary>
  /// Collects the inputs, then always runs all three calculations so every tab stays current. Only
  /// the open tab decides the return value and which error is shown.
  /// </summary>
  private bool Compute(bool showErrors)
  {
    _status.Text = "";
    if (!Collect()) return false;
    var d1 = DriftOf(_p.Drift1);
    var d2 = DriftOf(_p.Drift2);
    var axis = AxisAt(_p, d1, d2);
    string? err = null;
    bool ok = false;
    var tab = _tabs.SelectedIndex;
    // ok becomes true only if the open tab's step finishes without throwing. Only
    // ArgumentException is caught, and other tabs' messages are dropped; for example, a missing K
    // stays silent while tab 2 is open.
    void Step(int t, Action a)
    {
      try { a(); ok |= t == tab; }
      catch (ArgumentException e) { if (t == tab) err = e.Message; }
    }
    // The forecast runs before the actual step so ComputeActual compares against this run's _fc,
    // or against null if the forecast threw.
    Step(0, () => ComputeForecast(axis));
    Step(1, () => ComputeTrack(d1, d2));
    Step(2, () => ComputeActual(axis));
    if (err is not null && showErrors) _status.Text = err;

    (List<DirectionCheck>, List<string>) show = tab switch
    {
      0 when _fc is not null => (_fc.Checks, _fcSummary.Text.Split('\n').ToList()),
      1 when _tr is not null => (_trChecks.Select(ToCheck).ToList(), _trSummary.Text.Split('\n').ToList()),
      2 when _ac is not null => (_ac.Checks, _acSummary.Text.Split('\n').ToList()),
      _ => ([], []),
    };
    // Publishes the open tab's checks and summary lines. Tab 1 rebuilds DirectionChecks from its
    // displayed rows, and a tab with no result publishes empty lists.
    RefCatalog.Publish("td.doihuong", _p.Name,
      show.Item1.Select(c => new RefLive(c.Item, c.Value, c.Limit, c.Pass, c.Clause)), show.Item2);
    return ok;
  }

  /// <summary>
  /// The two recognised verdict texts become true or false; any other text becomes null.
  /// </summary>
  private static DirectionCheck ToCheck(GridKit.CheckRow c) => new(
    c.Item, c.Value, c.Limit, c.Verdict == "Đạt" ? true : c.Verdict == "Không đạt" ? false : null, c.Clause);

  /// <summary>
  /// Clears earlier output first, so a thrown ArgumentException leaves the tab empty with _fc null
  /// instead of stale results.
  /// </summary>
  private void ComputeForecast(double axis)
  {
    _fc = null; _src.Clear(); _fcChecks.Clear(); _fcSummary.Text = "";
    // This is not an error: with no points in either branch it only shows a prompt, and Step still
    // counts it as a success.
    if (_p.Branches.All(b => b.Points.Count == 0)) { _fcSummary.Text = "Nhập điểm đường chuyền của 2 nhánh rồi bấm Tính."; return; }
    var k = _p.K ?? throw new ArgumentException("Nhập toạ độ điểm gặp nhau K (chọn từ danh mục hoặc gõ X, Y).");
    var fc = HoleThrough.Forecast(_p.Branches, k, axis, _p.Options, _lim);
    _fc = fc;
    foreach (var s in fc.Sources)
      _src.Add(new SrcRow(s.Name, GridKit.S(s.X * 1000), GridKit.S(s.Y * 1000), GridKit.S(s.Z * 1000)));
    _src.Add(new SrcRow("TỔNG HỢP M", GridKit.S(fc.Mx * 1000), GridKit.S(fc.My * 1000), GridKit.S(fc.Mz * 1000)));
    // The factor prints with at most one decimal, so 3 shows as "3·M" and 2.5 as "2.5·M". Expected
    // errors print as whole millimetres.
    List<string> lines =
    [
      $"Trục tại K: phương vị {Angle.ToDms(axis)}" + (_p.AxisAzimuth is null ? " (tự lấy)" : ""),
      $"Sai số tổng hợp M: ngang {fc.Mx * 1000:0.0} · dọc {fc.My * 1000:0.0} · cao {fc.Mz * 1000:0.0} mm",
      $"Sai số dự kiến {fc.Factor:0.#}·M: ngang {fc.Ex * 1000:0} · dọc {fc.Ey * 1000:0} · cao {fc.Ez * 1000:0} mm",
    ];
    lines.AddRange(fc.Warnings.Select(w => "⚠ " + w));
    _fcSummary.Text = string.Join("\n", lines);
    GridKit.Fill(_fcChecks, fc.Checks);
  }

  // ---- Thẻ 2: theo dõi & thông báo ---------------------------------------
  /// <summary>Mốc 2 gương của một lò = mốc cuối cùng trong sổ đo (mỗi ngày 1 mốc) + toạ độ trong danh mục.</summary>
  private (string Mark, ControlPoint? Point) MarkOf(Drift d)
  {
    // The station of the last direction entry is taken as the face mark. A drift with no entries
    // gives an empty mark and no catalogue point.
    var mark = d.Directions.LastOrDefault()?.Station ?? "";
    return (mark, mark.Length > 0 ? Cat(mark) : null);
  }

  private void ComputeTrack(Drift? d1, Drift? d2)
  {
    // Notice rows are refilled from the project before the drift check, so recorded notices still
    // show when no drifts are chosen.
    _tr = null; _marks.Clear(); _notices.Clear(); _trChecks.Clear();
    foreach (var notice in _p.Notices)
      _notices.Add(new NoticeRow($"{notice.Mark:0} m", notice.Date.ToString("dd.MM.yyyy", GridKit.Inv), $"{notice.Distance:0.0} m", notice.Note));
    if (d1 is null || d2 is null) { _trSummary.Text = "Chọn lò 1 và lò 2 (đường lò đã khai báo, có đo gương)."; return; }
    var tr = HoleThrough.Track(d1, d2, _p.K, _lim);
    _tr = tr;
    // Task texts are paired with tr.Marks by index: the first mark gets the X, Y, Z requirement
    // and the next three get the three notices.
    var needed = new[] { "Mốc cho hướng 2 phía phải có X, Y, Z (7.4.4)",
      "Báo lần 1 bằng văn bản (7.4.5)", "Báo lần 2 (7.4.5)", "Báo lần 3 (7.4.5)" };
    for (int i = 0; i < tr.Marks.Count; i++)
      _marks.Add(new MarkRow($"≤ {tr.Marks[i].Mark:0} m", tr.Marks[i].Done ? "Đã tới" : "", needed[i]));
    // For example, a distance of 12.4 with Next 7 prints "mốc kế tiếp 7 m (còn 5.4 m)". A null
    // Next prints that the last mark is passed.
    _trSummary.Text = $"Gương {d1.Name}: {tr.Date1?.ToString("dd.MM.yyyy", GridKit.Inv) ?? "chưa đo"} · gương {d2.Name}: {tr.Date2?.ToString("dd.MM.yyyy", GridKit.Inv) ?? "chưa đo"}" +
                      $"\nHai gương cách nhau {tr.Distance:0.0} m" + (_p.K is not null ? $" (qua {_p.KName})" : "") +
                      (tr.Next is { } n ? $" · mốc kế tiếp {n:0} m (còn {tr.Distance - n:0.0} m)" : " · đã qua mốc 3 m");
    // The checks receive each drift's last station with its catalogue point, plus every recorded
    // notice.
    GridKit.Fill(_trChecks, HoleThrough.TrackChecks(tr, MarkOf(d1), MarkOf(d2), _p.Notices, _lim));
  }

  private void ComputeActual(double axis)
  {
    _ac = null; _acChecks.Clear(); _acSummary.Text = "";
    // All four plan coordinates must be present; heights are optional and passed on as nullable
    // values.
    if (_p.P1N is not { } a1 || _p.P1E is not { } b1 || _p.P2N is not { } a2 || _p.P2E is not { } b2)
    { _acSummary.Text = "Nhập toạ độ điểm chung đo từ 2 phía rồi bấm Tính."; return; }
    var ac = HoleThrough.Actual(new NE(a1, b1), _p.P1H, new NE(a2, b2), _p.P2H, axis, _fc, _lim);
    _ac = ac;
    // Differences are side 1 minus side 2 in millimetres with an explicit sign, so -0.004 m prints
    // as -4. Height appears only when Dz has a value.
    _acSummary.Text = $"Chênh (phía 1 − phía 2): ngang {ac.Dx * 1000:+0;-0} mm · dọc {ac.Dy * 1000:+0;-0} mm" +
      (ac.Dz is { } z ? $" · cao {z * 1000:+0;-0} mm" : "") +
      (_fc is not null ? $"\nDự kiến của phương án: ngang {_fc.Ex * 1000:0} · dọc {_fc.Ey * 1000:0} · cao {_fc.Ez * 1000:0} mm"
                       : "\nChưa có phương án dự báo (thẻ 1) để so sánh.");
    GridKit.Fill(_acChecks, ac.Checks);
  }

  /// <summary>Ghi đã báo cho mọi mốc đã tới mà chưa được ghi (khoảng cách 20/7/3 m) — ghi vào hồ sơ, gắn với hồ sơ
  /// đang cập nhật (7.4.5). Không còn mốc nào đang chờ thì báo để người đo khỏi tưởng nút không làm gì.</summary>
  private void AddNotice()
  {
    // The button sits on the tracking tab, so Compute's result here is the tracking step's own
    // success.
    if (!Compute(true) || _tr is null) { _status.Text = "Chưa tính được khoảng cách 2 gương."; return; }
    // A mark is due once the distance is within it (1e-9 tolerance) and no notice has that mark
    // (1e-6 match). For example, with marks 20, 7 and 3, distance 6.5 and only 20 logged, 7 is
    // due. At 2.9 with nothing logged, all three are recorded at once.
    var due = new[] { _lim["dt.m20"], _lim["dt.m7"], _lim["dt.m3"] }
      .Where(m => _tr.Distance <= m + 1e-9 &&
                  !_p.Notices.Any(n => Math.Abs(n.Mark - m) < 1e-6)).ToList();
    if (due.Count == 0) { _status.Text = "Không có mốc báo nào đang chờ (chưa tới 20 m, hoặc các mốc đã tới đều đã ghi báo)."; return; }
    foreach (var mark in due)
      _p.Notices.Add(new HtNotice { Mark = mark, Date = DateTime.Today, Distance = Math.Round(_tr.Distance, 1),
        Note = _noticeNote.Text.Trim() });
    Compute(false);
    _status.Text = "Đã ghi báo mốc " + string.Join(", ", due.Select(m => $"{m:0} m")) + " (lưu khi bấm Lưu và đóng).";
  }

  // ---- Phiếu chèn --------------------------------------------------------
  /// <summary>Xây <see cref="SheetBlock"/> cho thẻ đang mở. Trả <c>false</c> nếu thẻ chưa có kết quả (thẻ 2: hai
  /// gương chưa tới mốc báo 20 m).</summary>
  private bool BuildSheet()
  {
    // The open tab's calculation must succeed; that tab's result then decides which sheet is
    // built.
    if (!Compute(true)) return false;
    Title2 = ""; Sheet = [];
    switch (_tabs.SelectedIndex)
    {
      case 0 when _fc is not null:
        Title2 = "PHƯƠNG ÁN ĐÀO LÒ ĐỐI HƯỚNG " + _p.Drift1.ToUpperInvariant() + " ↔ " + _p.Drift2.ToUpperInvariant();
        Sheet = HoleThrough.ForecastSheet(_p, _fc);
        break;
      case 1:
      {
        // The notice sheet uses tr.Current rather than Distance, and needs it within the dt.m20
        // limit.
        if (_tr?.Current is not { } cur || cur > _lim["dt.m20"] + 1e-9)
        { _status.Text = "Hai gương chưa tới mốc báo 20 m — chưa lập thông báo."; return false; }
        // The level follows the smallest limit reached. With limits 20, 7 and 3, a Current of 15
        // gives level 1, 5 gives level 2, and 2.5 gives level 3.
        int level = cur <= _lim["dt.m3"] + 1e-9 ? 3 : cur <= _lim["dt.m7"] + 1e-9 ? 2 : 1;
        Title2 = $"THÔNG BÁO LẦN {level} — LÒ ĐÀO ĐỐI HƯỚNG {_p.Drift1.ToUpperInvariant()} ↔ {_p.Drift2.ToUpperInvariant()}";
        Sheet = HoleThrough.NoticeSheet(_p, _tr, cur, level);
        break;
      }
      case 2 when _ac is not null:
        Title2 = "SAI SỐ THÔNG LÒ ĐỐI HƯỚNG " + _p.Drift1.ToUpperInvariant() + " ↔ " + _p.Drift2.ToUpperInvariant();
        Sheet = HoleThrough.ActualSheet(_p, _ac, _fc);
        break;
    }
    // A tab with no result leaves Sheet empty and stops here; this includes tab 0 or 2 when their
    // guards fail.
    if (Sheet.Count == 0) { _status.Text = "Thẻ này chưa có kết quả — nhập số liệu rồi bấm Tính."; return false; }
    Title2 += $" · NGÀY {DateTime.Today:dd.MM.yyyy}";
    return true;
  }

  /// <summary>Xuất phiếu của thẻ đang mở ra Excel.</summary>
  private void Excel()
  {
    // The sheet is built first, so a failed build never opens the save dialog.
    if (!BuildSheet()) return;
    var dlg = new Microsoft.Win32.SaveFileDialog
    {
      Title = "Xuất phiếu đối hướng", Filter = "Excel (*.xlsx)|*.xlsx",
      FileName = "Đối hướng " + string.Concat(_p.Name.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".xlsx",
    };
    if (dlg.ShowDialog(this) != true) return;
    try { SheetWriter.WriteExcel(dlg.FileName, Title2,
      "Căn cứ: TCVN 10673:2015 Trắc địa mỏ, điều 7.4 (đào lò đối hướng)", Sheet, Signers); _status.Text = "Đã lưu " + dlg.FileName; }
    catch (System.IO.IOException e) { _status.Text = "Không lưu được (file đang mở trong Excel?): " + e.Message; }
  }

  // ---- Dòng bảng ---------------------------------------------------------
  public sealed class PtRow
  {
    /// <summary>
    /// Settable so grid edits land here, and so Collect can write catalogue coordinates back into X
    /// and Y.
    /// </summary>
    public string Name { get; set; } = "";
    public string X { get; set; } = "";
    public string Y { get; set; } = "";
  }

  /// <summary>
  /// Error-source display row; its values are already formatted as millimetres.
  /// </summary>
  public sealed record SrcRow(string Name, string X, string Y, string Z);

  /// <summary>
  /// Marks-table row: the distance label, the reached text, and the task due at that mark.
  /// </summary>
  public sealed record MarkRow(string Mark, string Reached, string Notice);

  /// <summary>
  /// Display row for a recorded notice, with every field preformatted as text.
  /// </summary>
  public sealed record NoticeRow(string Mark, string Date, string Distance, string Note);
}
