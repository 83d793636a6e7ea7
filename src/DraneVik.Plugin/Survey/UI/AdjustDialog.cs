/*
 * A modal WPF dialog that edits one adjustment project kept in the drawing, using ten tabs:
 * points, eight observation grids (some optional), settings and results. Every grid row holds raw
 * text; Build parses those rows and the settings boxes into an AdjProject, and Fill/Append do the
 * reverse. Compute builds strictly, runs AdjustRun.Run, keeps the outcome together with the
 * project that produced it, shows both through ShowResult and then auto-saves. Export, drawing and
 * catalogue writing all require that stored pair. _current and _savedName track the open project
 * and the name it is stored under; switching, creating or closing calls AutoSave first so edits
 * stay in the drawing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Reference;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.UI;
using Polyfills;
using DataGrid = System.Windows.Controls.DataGrid;
using HAlign = System.Windows.HorizontalAlignment;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Bình sai lưới khống chế / độ cao: bảng số liệu đầy đủ, Thiết lập hằng số, Tính, báo cáo Excel, vẽ sơ đồ, ghi danh mục mốc.</summary>
public sealed class AdjustDialog : Window
{
    /// <summary>
    /// The member order must match the order in which the constructor adds tabs, because PageTab
    /// and OpenPage index _tabs.Items with (int)Page. Result is the tenth item, which is
    /// _resultTab.
    /// </summary>
    public enum Page
    {
        Points, Angles, Directions, Distances, Slopes, Azimuths, Heights, Sequence, Settings, Result
    }

    /// <summary>Thẻ trị đo ÍT dùng: ẩn cho gọn, tự hiện khi đã có số liệu, bấm nút "＋" để thêm loại khác.</summary>
    private static readonly Page[] OptionalPages = new[] { Page.Directions, Page.Slopes, Page.Azimuths, Page.Sequence };

    private readonly Document _doc;
    private readonly IReadOnlyList<ControlPoint> _catalog;
    private AdjProject _current;                 // hồ sơ đang mở (nhớ chặng thông qua / đi thẳng)
    private string _savedName;                   // tên hồ sơ đang có trong bản vẽ (null = chưa lưu)
    /// <summary>
    /// _outcome and _computed are always set together by Compute/ShowResult and cleared together by
    /// ClearResult. NeedResult checks both, so export, drawing and catalogue actions use the
    /// project that was actually adjusted, not whatever the grids hold after later edits.
    /// </summary>
    private AdjustOutcome _outcome;
    private AdjProject _computed;
    /// <summary>
    /// Raised while RefreshProjectList rebuilds the dropdown, so the SelectionChanged handler does
    /// not treat that programmatic selection as the user switching projects.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Loaded once when the dialog is created and replaced only by EditTolerances. The same table
    /// feeds the grade combos and is passed to AdjustRun.Run, so the hint text and the checks
    /// agree.
    /// </summary>
    private ToleranceTable _tol = ToleranceStore.Load();

    /// <summary>
    /// Input rows bound two-way to the editable grids; values stay as text until Build parses them,
    /// so a half-typed cell never throws.
    /// </summary>
    private readonly ObservableCollection<PtRow> _pts = new();
    private readonly ObservableCollection<AngRow> _angles = new();
    private readonly ObservableCollection<DistRow> _dists = new();
    private readonly ObservableCollection<AzRow> _azs = new();
    private readonly ObservableCollection<DirRow> _dirs = new();
    private readonly ObservableCollection<SlopeRow> _slopes = new();
    private readonly ObservableCollection<HRow> _hs = new();
    private readonly ObservableCollection<SeqRow> _seq = new();
    /// <summary>
    /// Result-side collections, filled only by ShowResult and emptied by ClearResult; they back
    /// read-only grids on the result tab.
    /// </summary>
    private readonly ObservableCollection<ResRow> _res = new();
    private readonly ObservableCollection<ObsRow> _obs = new();
    private readonly ObservableCollection<CheckRow> _checks = new();
    private readonly ObservableCollection<TravRow> _trav = new();

    // điều khiển nhập số liệu trung tâm
    private readonly ComboBox _project = new() { Width = 240 };      // dropdown hồ sơ trong bản vẽ
    /// <summary>
    /// Build takes the project name from here and falls back to a default name when it is blank.
    /// AutoSave may put the stored name back if the edited name clashes with another project in the
    /// drawing.
    /// </summary>
    private readonly TextBox _name = new();                           // tên hồ sơ sửa tại thẻ Thiết lập
    private readonly TextBox _note = new();
    /// <summary>
    /// Accuracy and reduction settings parsed in Build. Each field has its own rule for a blank or
    /// invalid entry (error, default, or silent default), so check Build before changing what an
    /// empty box means.
    /// </summary>
    private readonly TextBox _mBeta = new(), _distA = new(), _distPpm = new(), _mAz = new(), _grid = new();
    private readonly TextBox _meanH = new() { Text = "0" };
    private readonly TextBox _cI = new() { Width = 70 }, _cT = new() { Width = 70 }, _iso = new() { Width = 60 }, _sets = new() { Width = 40 }, _mDir = new(), _gyroK = new();
    private readonly TextBox _prism = new() { Width = 70 }, _ppm = new() { Width = 70 }, _temp = new() { Text = "25", Width = 50 }, _press = new() { Text = "1013", Width = 60 };
    private readonly ComboBox _reduce = new();
    /// <summary>
    /// Maps to AdjProject.ThreeD in Build and back in Fill.
    /// </summary>
    private readonly CheckBox _three = new() { Content = "Bình sai 3D kết hợp: X, Y, H cùng lúc (khi có cạnh nghiêng – góc thiên đỉnh)" };
    private readonly TextBox _k = new(), _mZ = new(), _mH = new(), _mLev = new();
    /// <summary>Hệ số phóng đại elip sai số khi VẼ — vẽ theo tỉ lệ cho khuất thì không thấy.</summary>
    private readonly TextBox _ellScale = new() { Text = "1000", Width = 70 };
    /// <summary>
    /// Both grade combos list ToleranceGrade objects and expose Key as SelectedValue, so Fill,
    /// Build and EditTolerances pass grades as key strings rather than as objects.
    /// </summary>
    private readonly ComboBox _planGrade = new() { DisplayMemberPath = "Name", SelectedValuePath = "Key" };
    private readonly ComboBox _heightGrade = new() { DisplayMemberPath = "Name", SelectedValuePath = "Key" };
    private readonly ComboBox _angleKind = new();
    private readonly ComboBox _hWeight = new();
    /// <summary>
    /// Choices for the azimuth grid's kind column. Build turns the chosen text back into a kind
    /// with AdjustFile.KindOf and uses the enum default when the text is not recognised.
    /// </summary>
    private static readonly string[] AzKinds = { "Lưới", "Con quay", "Hiệu chuẩn" };
    private readonly CheckBox _useApprox = new()
    {
        Content = "Lấy kết quả bình sai gần đúng (chỉ đường chuyền đơn — lưới đo vẽ, theo 4.3.7.6)",
        Margin = new Thickness(0, 6, 0, 0)
    };
    /// <summary>Cấp hạng đã chọn và các hạn sai của nó — hiện ở thẻ Thiết lập.</summary>
    private readonly TextBlock _gradeHint = DialogKit.Hint("");
    /// <summary>
    /// Multi-line summary written by ShowResult and reset to the "not computed" text by
    /// ClearResult.
    /// </summary>
    private readonly TextBlock _summary = DialogKit.Styled(
        new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) }, "Zaldelia.Label");
    /// <summary>
    /// Single status line for every message; each Say call overwrites the previous text.
    /// </summary>
    private readonly TextBlock _status = DlgUtil.Error();

    /// <summary>
    /// Its items are indexed by Page value, so tabs may be hidden but never removed or reordered.
    /// </summary>
    private readonly TabControl _tabs = new();
    private readonly TabItem _resultTab = new() { Header = "Kết quả" };
    /// <summary>
    /// Optional pages the user explicitly opened. Membership keeps such a tab visible even while
    /// its grid is empty; nothing in this class removes an entry.
    /// </summary>
    private readonly HashSet<Page> _opened = new();
    private readonly Button _morePages = new() { Content = "＋ Thêm loại trị đo", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 4) };

    /// <summary>
    /// Builds every tab, wires events, then loads the starting project. The steps run in a fixed
    /// order so the dropdown, the grids and _savedName agree before the first page is shown.
    /// </summary>
    private AdjustDialog(Document doc, AdjProject start, IReadOnlyList<ControlPoint> catalog, Page page)
    {
        // The theme sets the title and width. Sizing is then switched to manual with a fixed
        // height, so the star-sized grid columns and the scrolling settings page have a bounded
        // area to fill.
        DialogKit.ApplyTheme(this, "Bình sai", 1040);
        SizeToContent = SizeToContent.Manual; Height = 720;
        MinWidth = 860; MinHeight = 560; ResizeMode = ResizeMode.CanResize;
        _doc = doc;
        _catalog = catalog;
        _current = start;

        // Item order matters: Fill and Build map index 1 to AngleKind.Right and anything else to
        // Left.
        _angleKind.Items.Add("Góc trái — đo theo chiều kim đồng hồ từ hướng sau sang hướng trước");
        _angleKind.Items.Add("Góc phải — đo theo chiều kim đồng hồ từ hướng trước sang hướng sau");
        // Index 1 means HeightWeight.Stations in Fill and Build; index 0 means weighting by route
        // length.
        _hWeight.Items.Add("Trọng số 1/L — cột L là chiều dài tuyến (km)");
        _hWeight.Items.Add("Trọng số 1/n — cột L là số trạm máy");
        // These handlers also fire on programmatic changes from Fill and EditTolerances, which
        // keeps the grade hint current after loading or editing the tolerance table.
        _planGrade.SelectionChanged += (_, _) => UpdateGradeHint();
        _heightGrade.SelectionChanged += (_, _) => UpdateGradeHint();
        // Fires on every selection change. SwitchProject filters out changes made while _loading
        // and reselections of the current project's own name.
        _project.SelectionChanged += (_, _) => SwitchProject();

        // Tabs are added in exactly the Page enum order; inserting a tab elsewhere would shift
        // every (int)Page lookup.
        _tabs.Items.Add(Tab("Điểm gốc", PointsPage()));
        _tabs.Items.Add(Tab("Góc", AnglesPage()));
        // thẻ trị đo ít dùng (Hướng, cạnh nghiêng, phương vị, đường chuyền theo sổ) hiện khi có số liệu hoặc khi bấm nút "＋"
        _tabs.Items.Add(Tab("Hướng", DirPage()));
        _tabs.Items.Add(Tab("Cạnh", DistPage()));
        _tabs.Items.Add(Tab("Cạnh nghiêng – góc đứng", SlopePage()));
        _tabs.Items.Add(Tab("Phương vị", AzPage()));
        _tabs.Items.Add(Tab("Chênh cao", HeightPage()));
        _tabs.Items.Add(Tab("Đường chuyền theo sổ", SeqPage()));
        _tabs.Items.Add(Tab("Thiết lập", SettingsPage()));
        _resultTab.Content = ResultPage();            // Kết quả ra sau Thiết lập
        _tabs.Items.Add(_resultTab);
        // có số liệu Hướng / Cạnh nghiêng / Phương vị / dãy thì thẻ tương ứng hiện ra ngay
        _dirs.CollectionChanged += (_, _) => UpdateTabs();
        _slopes.CollectionChanged += (_, _) => UpdateTabs();
        _azs.CollectionChanged += (_, _) => UpdateTabs();
        _seq.CollectionChanged += (_, _) => UpdateTabs();
        _morePages.Click += (_, _) => ShowMorePages();
        // In a DockPanel the last child fills the remaining space, so the top bar and bottom bar
        // are added before _tabs.
        var grid = new DockPanel { Margin = new Thickness(12) };
        var top = TopBar();
        DockPanel.SetDock(top, Dock.Top);
        grid.Children.Add(top);

        var (compute, close, btnbar) = DlgUtil.Buttons("Tính");
        // With IsDefault off, pressing Enter while editing a grid cell does not start a
        // computation.
        compute.IsDefault = false;
        compute.Click += (_, _) => Compute();
        close.Content = "Đóng";
        // The reference-window button goes first in the button bar. Its tag matches the tag
        // ShowResult publishes check results under.
        btnbar.Children.Insert(0, ReferenceWindow.Button(ReferenceWindow.Attach(this, "td.binhsai")));
        var bottom = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(btnbar, Dock.Right);
        bottom.Children.Add(btnbar);
        // Added after the right-docked buttons, so the status text takes whatever width the
        // buttons leave.
        bottom.Children.Add(_status);
        DockPanel.SetDock(bottom, Dock.Bottom);
        grid.Children.Add(bottom);
        grid.Children.Add(_tabs);
        Content = grid;

        // Passing false when the starting project is not yet stored makes RefreshProjectList
        // insert its name into the list, so the dropdown can show it. _current already equals
        // start, so the selection change this causes is ignored by SwitchProject.
        RefreshProjectList(start.Name, SurveyStore.FindAdjust(doc.Database, start.Name) != null);
        Fill(start);
        // _savedName is set only when the drawing really holds a project of this name;
        // DeleteProject and AutoSave rely on null meaning "never stored".
        _savedName = SurveyStore.FindAdjust(doc.Database, start.Name) != null ? start.Name : null;
        // Runs after Fill so UpdateTabs sees the loaded rows when deciding which optional tabs to
        // show.
        OpenPage(page);
        // số liệu tự lưu vào bản vẽ khi đóng hộp thoại — đổi công cụ là về, không mất
        Closing += (_, _) => AutoSave();
    }

    /// <summary>
    /// The cast assumes item (int)p is a TabItem, which the constructor's add order guarantees.
    /// </summary>
    private TabItem PageTab(Page p) => (TabItem)_tabs.Items[(int)p];

    /// <summary>
    /// Only the optional pages depend on row counts; every other page counts as having data.
    /// UpdateTabs only calls this for OptionalPages.
    /// </summary>
    private bool HasData(Page p) => p switch
    {
        Page.Directions => _dirs.Count > 0,
        Page.Slopes => _slopes.Count > 0,
        Page.Azimuths => _azs.Count > 0,
        Page.Sequence => _seq.Count > 0,
        _ => true
    };

    /// <summary>Ẩn thẻ trị đo ít dùng khi chưa có số liệu và chưa mở — bảng Góc / Cạnh / Độ cao luôn hiện.</summary>
    private void UpdateTabs()
    {
        // An optional tab is shown when its grid has rows or the user opened it. For example, with
        // no direction rows and Directions never opened, that tab collapses and hasHidden turns
        // true, so the "＋" button stays visible.
        var hasHidden = false;
        foreach (var p in OptionalPages)
        {
            var show = HasData(p) || _opened.Contains(p);
            PageTab(p).Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            hasHidden |= !show;
        }

        _morePages.Visibility = hasHidden ? Visibility.Visible : Visibility.Collapsed;
        // A collapsed tab can still be selected (for example after Fill empties its grid), so
        // selection falls back to the first tab.
        if (_tabs.SelectedItem is TabItem { Visibility: not Visibility.Visible })
            _tabs.SelectedIndex = 0;
    }

    /// <summary>
    /// Shows a tab and selects it. An optional page is marked opened before UpdateTabs runs;
    /// otherwise its tab would still be collapsed when selected and UpdateTabs would move the
    /// selection away on its next run.
    /// </summary>
    private void OpenPage(Page p)
    {
        if (OptionalPages.Contains(p))
            _opened.Add(p);
        UpdateTabs();
        _tabs.SelectedIndex = (int)p;
    }

    /// <summary>Thêm loại trị đo ít dùng (hướng, cạnh nghiêng, phương vị, đường chuyền theo sổ).</summary>
    private void ShowMorePages()
    {
        // Lists only the optional tabs that are currently hidden. Choosing one calls OpenPage,
        // which keeps the tab visible for the rest of the session even if its grid stays empty.
        var menu = new ContextMenu { PlacementTarget = _morePages, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var p in OptionalPages.Where(p => PageTab(p).Visibility != Visibility.Visible))
        {
            var item = new MenuItem { Header = PageTab(p).Header };
            item.Click += (_, _) => OpenPage(p);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Blocks until the dialog closes. Any input is saved to the drawing by the Closing handler
    /// before control returns.
    /// </summary>
    public static void Show(Document doc, AdjProject project, IReadOnlyList<ControlPoint> catalog, Page page = Page.Points)
    {
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(new AdjustDialog(doc, project, catalog, page));
    }

    private static TabItem Tab(string header, UIElement content) => new() { Header = header, Content = content };

    private UIElement TopBar()
    {
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        row.Children.Add(DialogKit.Label("Hồ sơ trong bản vẽ: "));
        row.Children.Add(_project);
        row.Children.Add(Btn("Mới", NewProject, "Tạo hồ sơ tính mới (hồ sơ đang mở được lưu vào bản vẽ)."));
        row.Children.Add(Btn("Xóa hồ sơ", DeleteProject, "Xóa hồ sơ đang mở khỏi bản vẽ (cả sơ đồ lưới đã vẽ)."));
        row.Children.Add(Btn("Mở tệp số liệu…", OpenFile,
            "Tệp bình sai dạng khối cũ (.txt: DIEM / GOC / CANH / PHUONGVI hoặc chênh cao), hồ sơ ZALDELIA (.thgbs) hoặc Excel theo mẫu."));
        row.Children.Add(Btn("Lưu ra tệp…", SaveFile, "Lưu hồ sơ ra tệp .thgbs (gửi người khác) hoặc tệp dạng khối .txt."));
        row.Children.Add(Btn("Tải mẫu Excel…", SaveTemplate,
            "Tạo tệp Excel mẫu (các sheet Điểm gốc, Góc, Cạnh, Phương vị, Chênh cao, Đường chuyền) để điền rồi mở lại."));
        _morePages.ToolTip = "Hiện thẻ trị đo ít dùng: Hướng, Cạnh nghiêng – góc đứng, Phương vị, Đường chuyền theo sổ (thẻ có số liệu tự hiện).";
        row.Children.Add(_morePages);
        return row;
    }

    /// <summary>
    /// Shared button factory for the toolbar and the input pages; the tooltip may be null.
    /// </summary>
    private static Button Btn(string text, Action click, string tip = null)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 4), ToolTip = tip };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// The list comes from the drawing. A name that is not stored yet is put first when
    /// existsInDrawing is false, e.g. a fresh "Hồ sơ 2". Matching is case-insensitive; an unmatched
    /// name leaves the dropdown with no selection.
    /// </summary>
    private void RefreshProjectList(string select, bool existsInDrawing = true)
    {
        _loading = true;
        var names = SurveyStore.ListAdjust(_doc.Database).Select(x => x.Name).ToList();
        if (!existsInDrawing && !names.Contains(select, StringComparer.OrdinalIgnoreCase))
            names.Insert(0, select);
        _project.ItemsSource = names;
        _project.SelectedItem = names.FirstOrDefault(n => n.Equals(select, StringComparison.OrdinalIgnoreCase));
        _loading = false;
    }

    /// <summary>Đổi dropdown = chuyển hồ sơ: lưu bài đang làm trước, rồi nạp hồ sơ kia.</summary>
    private void SwitchProject()
    {
        // Ignores refresh-driven changes and a reselection of the open project; comparing
        // case-insensitively matches how names are treated in the store.
        if (_loading || _project.SelectedItem is not string name || name.Equals(_current.Name, StringComparison.OrdinalIgnoreCase)) return;
        // Stores the current input under its own name before _current is replaced; doing it later
        // would save the old grids under the new project.
        AutoSave();
        var p = SurveyStore.FindAdjust(_doc.Database, name);
        // If the chosen name is not stored (for example an unsaved name placed in the list),
        // nothing is loaded and the form keeps the current project.
        if (p == null) return;
        _current = p;
        _savedName = p.Name;
        Fill(p);
        ClearResult();
        Say($"Đã mở hồ sơ \"{p.Name}\".");
    }

    private void NewProject()
    {
        AutoSave();
        // Picks the first free numbered name. With "Hồ sơ 1" and "Hồ sơ 3" stored, i stops at 2;
        // the check ignores case, like the other name lookups.
        var names = SurveyStore.ListAdjust(_doc.Database).Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var i = 1;
        while (names.Contains($"Hồ sơ {i}")) i++;
        var p = new AdjProject { Name = $"Hồ sơ {i}" };
        _current = p;
        _savedName = null;   // hồ sơ mới chưa có trong bản vẽ
        Fill(p);
        ClearResult();
        RefreshProjectList(p.Name, false);   // hồ sơ mới chưa có trong bản vẽ cho đến khi được lưu
        OpenPage(Page.Points);
        Say("Hồ sơ mới — nhập số liệu rồi bấm Tính.");
    }

    private void DeleteProject()
    {
        if (_savedName == null)                // hồ sơ mới chưa lưu: chỉ việc tạo lại trống
        {
            NewProject();
            return;
        }
        if (!Dialogs.Ask($"Xóa hồ sơ \"{_savedName}\" khỏi bản vẽ?\n\nXóa luôn sơ đồ lưới đã vẽ của hồ sơ này."))
            return;
        // The stored record and the network drawn for it (found by AdjustService.Tag of the name)
        // are removed under one document lock.
        using (_doc.LockDocument())
        {
            SurveyStore.DeleteAdjust(_doc.Database, _savedName);
            DrawHelper.Clear(_doc.Database, AdjustService.Tag(_savedName));
        }

        var removed = _savedName;
        _savedName = null;
        // After deleting, the first remaining stored project is opened, or a blank project when
        // none is left. _savedName follows so a later AutoSave writes to the right record.
        var next = SurveyStore.ListAdjust(_doc.Database).FirstOrDefault();
        _current = next ?? new AdjProject();
        _savedName = next?.Name;
        Fill(_current);
        ClearResult();
        RefreshProjectList(_current.Name, next != null);
        Say($"Đã xóa hồ sơ \"{removed}\".");
    }

    /// <summary>Lưu hồ sơ đang nhập vào bản vẽ trong im lặng (khi đổi hồ sơ, tính xong, đóng hộp thoại).</summary>
    private void AutoSave()
    {
        // Builds leniently so bad cells are dropped instead of blocking the save. A form with no
        // plan or height observations and no control points is not written.
        var p = Build(out _, lenient: true);
        if (!p.HasPlan && !p.HasHeight && p.Points.Count == 0) return;   // chưa nhập gì thì khỏi lưu
        // đổi sang tên đã có của hồ sơ khác trong bản vẽ thì giữ tên cũ
        if (_savedName != null && !_savedName.Equals(p.Name, StringComparison.OrdinalIgnoreCase)
                              && SurveyStore.FindAdjust(_doc.Database, p.Name) != null)
            p.Name = _savedName;
        // The record gets a timestamp and is handed to the store together with the name it was
        // last stored under, which is null for a project never saved.
        p.Saved = DateTime.Now;
        try
        {
            using (_doc.LockDocument())
                SurveyStore.SaveAdjust(_doc.Database, p, _savedName);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        {
            // bản vẽ không ghi được: ghi log và báo người dùng trên dòng trạng thái
            Log.Error($"Không lưu được hồ sơ bình sai \"{p.Name}\" vào bản vẽ", ex);
            Say($"Không lưu được hồ sơ \"{p.Name}\" vào bản vẽ (bản vẽ chỉ đọc?). Hãy xuất .thgbs để giữ số liệu.");
            return;
        }
        // Runs only when the write succeeded; after a failure _savedName and _current keep their
        // earlier values, so a later save tries again under the same name.
        _savedName = p.Name;
        _current = p;
    }

    /// <summary>
    /// Overload for grids without angle columns: packed-angle conversion on paste is skipped.
    /// </summary>
    private DataGrid Grid<T>(ObservableCollection<T> rows, Func<string[], T> fromCells, params (string Header, string Prop, double Width)[] cols)
        where T : class, new() => Grid(Array.Empty<int>(), rows, fromCells, cols);

    /// <summary>Bảng nhập có dán từ Excel. <paramref name="angleCols"/>: các cột góc — số dạng gói (114.3221) được đổi theo độ.phútgiây khi dán.</summary>
    private DataGrid Grid<T>(int[] angleCols, ObservableCollection<T> rows, Func<string[], T> fromCells, params (string Header, string Prop, double Width)[] cols)
        where T : class, new()
    {
        // CanUserAddRows shows a blank row for typing new entries; the DataGrid builds it with T's
        // parameterless constructor, which the new() constraint guarantees.
        var grid = new DataGrid
        {
            ItemsSource = rows, AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true,
            HeadersVisibility = DataGridHeadersVisibility.All, RowHeaderWidth = 14,
            SelectionUnit = DataGridSelectionUnit.FullRow
        };
        foreach (var (header, prop, width) in cols)
        {
            // The column type depends only on the bound property name: any row type with an "Off"
            // property gets a checkbox, a "Kind" property gets the kind combo, and everything else
            // a text column. Width 0 makes a star column that fills the rest.
            if (prop == nameof(AngRow.Off))
                grid.Columns.Add(new DataGridCheckBoxColumn { Header = header, Binding = new Binding(prop) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = width });
            else if (prop == nameof(AzRow.Kind))   // cột LOẠI chọn từ danh sách, không gõ tay
                grid.Columns.Add(new DataGridComboBoxColumn
                {
                    Header = header, ItemsSource = AzKinds,
                    SelectedItemBinding = new Binding(prop) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                    Width = width, EditingElementStyle = (Style)FindResource(typeof(ComboBox))
                });
            else
                grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(prop) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = width > 0 ? width : new DataGridLength(1, DataGridLengthUnitType.Star) });
        }

        // Only multi-cell clipboard text (containing a newline or tab) is taken over; a single
        // value falls through so the cell editor pastes it normally.
        grid.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control || !Clipboard.ContainsText()) return;
            var text = Clipboard.GetText();
            if (!text.Contains('\n') && !text.Contains('\t')) return;   // ô đơn: để TextBox tự dán 1 ô
            // Commits any open row edit before new rows are appended, so the collection does not
            // change under an edit in progress.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            Paste();
            e.Handled = true;
        };

        // AdjustFile.Rows splits the clipboard into cell arrays. Each array goes through the
        // page's fromCells parser; a null result is counted as skipped, like a header or short
        // row. A non-empty result from PackedAngles.ConvertColumns only adds the packed-angle
        // notice to the message.
        void Paste()
        {
            var text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            var added = 0; // dòng dán được
            var bad = 0;   // bỏ qua (tiêu đề, dòng thiếu cột, không đọc được)
            var lines = AdjustFile.Rows(text);
            var packed = PackedAngles.ConvertColumns(lines, angleCols).Count > 0;
            foreach (var cells in lines)
            {
                var row = fromCells(cells);
                if (row != null) { rows.Add(row); added++; }
                else bad++;
            }

            Say($"Đã dán {added} dòng" + (bad > 0 ? $" (bỏ {bad} dòng tiêu đề / không đọc được)." : ".")
                + (packed ? " Cột góc là số dạng gói → đọc theo độ.phútgiây (114.3221 = 114°32'21\"); nếu là độ thập phân hãy sửa lại." : ""));
        }

        var menu = new ContextMenu();
        var paste = new MenuItem { Header = "Dán từ Excel / tệp chữ (Ctrl+V)" };
        paste.Click += (_, _) => Paste();
        var removeSelected = new MenuItem { Header = "Xóa dòng đang chọn (Delete)" };
        removeSelected.Click += (_, _) =>
        {
            // Takes a snapshot of the selection with ToList, because removing rows changes
            // SelectedItems during the loop. OfType<T> drops the new-row placeholder, which is not
            // a T.
            foreach (var item in grid.SelectedItems.OfType<T>().ToList())
                rows.Remove(item);
        };
        var clearAll = new MenuItem { Header = "Xóa hết bảng" };
        clearAll.Click += (_, _) =>
        {
            // Confirmation is asked only when there is something to delete.
            if (rows.Count == 0 || Dialogs.Ask("Xóa hết các dòng của bảng này?"))
                rows.Clear();
        };
        menu.Items.Add(paste);
        menu.Items.Add(removeSelected);
        menu.Items.Add(clearAll);
        grid.ContextMenu = menu;
        return grid;
    }

    /// <summary>Trang nhập: grid ở giữa, nút nhỏ ở mép trên.</summary>
    private static DockPanel GridPage(DataGrid grid, string hint, params UIElement[] extra)
    {
        // The hint and an optional row of buttons are docked at the top; the grid is added last so
        // it fills the rest of the page.
        var panel = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var top = new StackPanel();
        top.Children.Add(DialogKit.Hint(hint));
        if (extra.Length > 0)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
            foreach (var u in extra) row.Children.Add(u);
            top.Children.Add(row);
        }

        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(top);
        panel.Children.Add(grid);
        return panel;
    }

    /// <summary>
    /// Returns an empty string past the end, so short pasted rows give blank cells rather than an
    /// index error.
    /// </summary>
    private static string Cell(string[] c, int i) => i < c.Length ? c[i] : "";

    /// <summary>Các ô từ cột i trở đi ghép lại bằng dấu cách — góc dán từ Excel có thể nằm ở nhiều ô (114 · 32 · 21).</summary>
    private static string TailCells(string[] c, int i) => string.Join(" ", c.Skip(i)).Trim();

    // ---- các trang nhập ----

    private UIElement PointsPage()
    {
        // Paste parser for control points. Two cells mean name and height: "M1 · 12.345" gives H =
        // 12.345 and blank X. A row with no number in X or H is treated as a header and skipped; Y
        // is left for Build to check.
        var grid = Grid(_pts, c =>
        {
            if (c.Length < 2) return null;
            var a = Cell(c, 1); var b = Cell(c, 2); var d = Cell(c, 3);
            if (c.Length == 2) { d = a; a = ""; }                // dán Tên + H (2 cột)
            if (!AdjustFile.Num(a, out _) && !AdjustFile.Num(d, out _)) return null;   // không có số nào — dòng tiêu đề
            return new PtRow { Name = c[0], X = a, Y = b, H = d };
        }, ("TÊN ĐIỂM", nameof(PtRow.Name), 140), ("X (BẮC)", nameof(PtRow.X), 160), ("Y (ĐÔNG)", nameof(PtRow.Y), 160), ("H", nameof(PtRow.H), 120));
        return GridPage(grid,
            "Điểm gốc: có X, Y = gốc mặt bằng; có H = gốc độ cao (để trống ô không có). Điểm không có trong bảng này là điểm cần tìm. Dán thẳng từ Excel (Ctrl+V): các cột Tên · X · Y · H.",
            Btn("Lấy điểm gốc từ danh mục mốc", FromCatalog, "Thêm các mốc trong danh mục bản vẽ có tên trùng với tên điểm trong các trị đo."));
    }

    private UIElement AnglesPage()
    {
        // Column 3 is the angle column for packed conversion. The angle may span several cells, so
        // "114 · 32 · 21" is joined into "114 32 21" before parsing.
        return GridPage(Grid(new[] { 3 }, _angles, c =>
        {
            if (c.Length < 4 || !Angle.TryParse(TailCells(c, 3), out _)) return null;
            return new AngRow { Back = c[0], At = c[1], Fore = c[2], Value = TailCells(c, 3) };
        }, ("ĐIỂM SAU", nameof(AngRow.Back), 120), ("ĐIỂM ĐỨNG MÁY", nameof(AngRow.At), 120),
            ("ĐIỂM TRƯỚC", nameof(AngRow.Fore), 120), ("GÓC ĐO", nameof(AngRow.Value), 0), ("BỎ", nameof(AngRow.Off), 44)),
            "Góc bằng tại điểm đứng máy, từ hướng điểm sau sang hướng điểm trước. Ghi góc kiểu nào cũng được: " +
            "114.32.21 · 114°32'21\" · 114 32 21 · 114d32'21\" · 114.539 (độ). " +
            "Kiểu góc trái / phải chọn ở thẻ Thiết lập. Tick BỎ để tạm không dùng trị đo đó.");
    }

    private UIElement DistPage()
    {
        // A row is accepted only if its third cell is a number; the remaining checks, such as a
        // positive length, are done in Build.
        return GridPage(Grid(_dists, c =>
        {
            if (c.Length < 3 || !AdjustFile.Num(c[2], out _)) return null;
            return new DistRow { From = c[0], To = c[1], Value = c[2] };
        }, ("TỪ", nameof(DistRow.From), 140), ("ĐẾN", nameof(DistRow.To), 140), ("CẠNH BẰNG (m)", nameof(DistRow.Value), 0), ("BỎ", nameof(DistRow.Off), 44)),
            "Cạnh bằng (đã hiệu chỉnh nghiêng). Đo đi và đo về cùng một cạnh thì nhập cả hai dòng — bình sai tự lấy cả hai. Cần đưa cạnh về mặt chiếu VN-2000: đặt hệ số ở thẻ Thiết lập.");
    }

    private UIElement AzPage()
    {
        // Reuses the file parser by passing an extra first line and the row joined with tabs. The
        // row is kept only when exactly one azimuth comes back, and its value and kind are then
        // rewritten in the grid's own text formats.
        return GridPage(Grid(new[] { 2 }, _azs, c =>
        {
            var o = AdjustFile.ParseAzimuths("x\n" + string.Join("\t", c)).Item1;
            if (o.Count != 1) return null;
            return new AzRow
            {
                From = o[0].From, To = o[0].To, Value = Angle.ToDotted(o[0].Deg, 2),
                Kind = AdjustFile.KindName(o[0].Kind)
            };
        }, ("TỪ", nameof(AzRow.From), 140), ("ĐẾN", nameof(AzRow.To), 140), ("PHƯƠNG VỊ / SỐ ĐỌC", nameof(AzRow.Value), 0),
            ("LOẠI", nameof(AzRow.Kind), 110), ("BỎ", nameof(AzRow.Off), 44)),
            "LOẠI = Lưới: phương vị lưới (GNSS, phương vị gốc). Con quay: số đọc la bàn con quay — plugin cộng hằng số máy + độ hội tụ kinh tuyến γ tại điểm đặt máy (theo hệ toạ độ bản vẽ). Hiệu chuẩn: số đọc con quay trên cạnh gốc đã biết (hai đầu là điểm gốc) → tự tính hằng số máy. Mỗi cạnh nên đo 2 lần (TCVN 9.5.4: chênh ≤ 2'). Dán từ Excel: Từ · Đến · Số đọc · Loại (L / CQ / HC).");
    }
    private UIElement SlopePage()
    {
        // Needs a numeric slope distance and a readable zenith angle; instrument and target
        // heights are optional and become blank cells.
        return GridPage(Grid(new[] { 3 }, _slopes, c =>
        {
            if (c.Length < 4 || !AdjustFile.Num(c[2], out _) || !Angle.TryParse(c[3], out _)) return null;
            return new SlopeRow
            {
                From = c[0], To = c[1], SD = c[2], Z = c[3], HI = Cell(c, 4), HT = Cell(c, 5)
            };
        }, ("TỪ (TRẠM)", nameof(SlopeRow.From), 110), ("ĐẾN", nameof(SlopeRow.To), 110), ("CẠNH NGHIÊNG (m)", nameof(SlopeRow.SD), 120),
            ("GÓC THIÊN ĐỈNH", nameof(SlopeRow.Z), 0), ("CAO MÁY i", nameof(SlopeRow.HI), 80), ("CAO GƯƠNG v", nameof(SlopeRow.HT), 90),
            ("BỎ", nameof(SlopeRow.Off), 44)),
            "Cạnh nghiêng và góc thiên đỉnh (trung bình thuận – đảo) từ tâm máy tới tâm gương. Trong lò, máy / gương treo nóc thì nhập cao máy / cao gương ÂM. Bình sai 3D (Thiết lập) dùng thẳng các trị đo này; không chọn 3D thì plugin đổi ra cạnh bằng + chênh cao lượng giác (có cong Trái Đất, khúc xạ k). Dán 6 cột: Từ · Đến · S · Z · i · v. Số liệu từ máy: dùng lệnh Sổ đo → Đưa sang bình sai.");
    }

    private UIElement DirPage()
    {
        // A direction row needs station, set, target and a readable reading, which may span
        // several cells like angles. Build turns a blank set into "1".
        return GridPage(Grid(new[] { 3 }, _dirs, c =>
        {
            if (c.Length < 4 || !Angle.TryParse(TailCells(c, 3), out _)) return null;
            return new DirRow { At = c[0], Set = c[1], To = c[2], Value = TailCells(c, 3) };
        }, ("TRẠM MÁY", nameof(DirRow.At), 130), ("NHÓM", nameof(DirRow.Set), 70), ("ĐIỂM NGẮM", nameof(DirRow.To), 130),
            ("SỐ ĐỌC HƯỚNG", nameof(DirRow.Value), 0), ("BỎ", nameof(DirRow.Off), 44)),
            "Đo hướng toàn vòng: mỗi dòng một hướng — Trạm · Nhóm (lần đặt máy / vòng đo: 1, 2…) · Điểm ngắm · Số đọc trung bình thuận đảo. Mỗi nhóm có một ẩn định hướng nên các hướng chung một trạm không bị tính trùng như khi tách thành góc (cách của STAR*NET). Dùng thay cho bảng Góc ở trạm có ≥ 3 hướng.");
    }

    private UIElement HeightPage()
    {
        // Rows with six or more cells are first run through ParseHeights with k = 0.13 to get a
        // trigonometric height difference, written back at four decimals. When that does not give
        // exactly one result, the plain three- or four-column reading is used.
        return GridPage(Grid(_hs, c =>
        {
            // dán 6 cột (Từ · Đến · S nghiêng · góc thiên đỉnh · cao máy i · cao gương v) → Δh lượng giác.
            // 3–4 cột vẫn dán thẳng.
            if (c.Length >= 6)
            {
                var parsed = AdjustFile.ParseHeights(string.Join("\t", c), 0.13).Item1;
                if (parsed.Count == 1)
                    return new HRow { From = c[0], To = c[1], Dh = parsed[0].Dh.ToString("0.0000", Inv), Len = parsed[0].Length.ToString("0.0000", Inv) };
            }
            if (c.Length < 3 || !AdjustFile.Num(c[2], out _)) return null;
            return new HRow { From = c[0], To = c[1], Dh = c[2], Len = Cell(c, 3) };
        }, ("TỪ", nameof(HRow.From), 140), ("ĐẾN", nameof(HRow.To), 140), ("CHÊNH CAO Δh (m)", nameof(HRow.Dh), 160),
            ("L (km) / SỐ TRẠM", nameof(HRow.Len), 0), ("BỎ", nameof(HRow.Off), 44)),
            "Chênh cao từ điểm đầu tới điểm cuối mỗi đoạn (thủy chuẩn hình học hoặc lượng giác). Trong lò: tính Δh theo quy ước TCVN 10673:2015 điều 6.3.1.7 (số đọc mia treo mang dấu âm). Dán 6 cột Từ · Đến · S nghiêng · góc thiên đỉnh Z · cao máy i · cao gương v → tự tính Δh lượng giác (k = 0,13, có cong Trái Đất).");
    }

    private UIElement SeqPage()
    {
        // Any row with at least a name is accepted, since the first and last stations of a
        // traverse carry no angle; only column 1 is converted from packed angles.
        return GridPage(Grid(new[] { 1 }, _seq, c =>
        {
            if (c.Length == 0) return null;
            return new SeqRow { Name = c[0], Angle = Cell(c, 1), Dist = Cell(c, 2) };
        }, ("ĐIỂM", nameof(SeqRow.Name), 160),
            ("GÓC ĐO TẠI ĐIỂM", nameof(SeqRow.Angle), 200), ("CẠNH TỚI ĐIỂM KẾ (m)", nameof(SeqRow.Dist), 0)),
            "Nhập đường chuyền đơn đúng như sổ: mỗi dòng một điểm theo thứ tự đi. Dòng đầu = điểm định hướng gốc (không góc), dòng cuối = điểm định hướng khép (bỏ nếu không có). Bấm nút dưới để sinh các dòng Góc và Cạnh.",
            Btn("Đưa vào bảng Góc và Cạnh", SeqToObs));
    }

    private void SeqToObs()
    {
        // FromSequence turns the ordered stations into angle and distance observations plus notes.
        // When nothing is produced, the first note explains why.
        var (angles, dists, notes) = AdjustFile.FromSequence(_seq.Select(r => (r.Name, r.Angle, r.Dist)).ToList());
        if (angles.Count + dists.Count == 0) { Say("Chưa có góc / cạnh nào trong dãy." + (notes.Count > 0 ? " " + notes[0] : "")); return; }
        // Yes replaces both grids; No keeps the existing rows and appends the generated ones after
        // them.
        if (_angles.Count > 0 || _dists.Count > 0)
        {
            // Không = thêm vào sau
            if (Dialogs.Ask("Bảng Góc / Cạnh đang có số liệu. Thay bằng số liệu của dãy?\n\n(Không = thêm vào sau)"))
            { _angles.Clear(); _dists.Clear(); }
        }
        foreach (var o in angles)
            _angles.Add(new AngRow { Back = o.Back, At = o.At, Fore = o.Fore, Value = Angle.ToDotted(o.Deg, 2) });
        foreach (var o in dists)
            _dists.Add(new DistRow { From = o.From, To = o.To, Value = o.Dist.ToString("0.####", Inv) });
        Say($"Đã sinh {angles.Count} góc, {dists.Count} cạnh." + (notes.Count > 0 ? " Lưu ý: " + string.Join("; ", notes) : ""));
    }

    /// <summary>Điền điểm gốc từ danh mục mốc: mốc có tên trùng tên điểm trong trị đo; điểm đã có trong bảng thì bỏ qua.</summary>
    private void FromCatalog()
    {
        // Collects every point name used by angles, distances, azimuths, heights, directions and
        // slopes, trimmed and case-insensitive; the sequence grid is not included.
        var names = _angles.SelectMany(r => new[] { r.Back, r.At, r.Fore })
            .Concat(_dists.SelectMany(r => new[] { r.From, r.To })).Concat(_azs.SelectMany(r => new[] { r.From, r.To }))
            .Concat(_hs.SelectMany(r => new[] { r.From, r.To }))
            .Concat(_dirs.SelectMany(r => new[] { r.At, r.To }))
            .Concat(_slopes.SelectMany(r => new[] { r.From, r.To }))
            .Select(n => n.Trim()).Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var have = _pts.Select(p => p.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = 0;
        // Adds catalogue points whose names match an observed name and are not already in the
        // point grid. A catalogue point without height gets a blank H cell.
        foreach (var c in _catalog.Where(c => names.Contains(c.Name) && !have.Contains(c.Name)))
        {
            _pts.Add(new PtRow { Name = c.Name, X = F(c.N), Y = F(c.E), H = c.H == null ? "" : F(c.H.Value) });
            added++;
        }

        Say(added > 0 ? $"Đã thêm {added} điểm gốc từ danh mục mốc. Xóa dòng nào không phải điểm gốc (điểm cần tính lại)."
                      : names.Count == 0 ? "Nhập trị đo trước để biết tên điểm cần lấy." : "Danh mục mốc không có điểm nào trùng tên với trị đo.");
    }

    private UIElement SettingsPage()
    {
        // The combos get copies of the grade lists; EditTolerances replaces them when the table
        // changes.
        _planGrade.ItemsSource = _tol.Plan.ToList();
        _heightGrade.ItemsSource = _tol.Heights.ToList();
        var calc = Btn("Tính hệ số", CalcGridFactor, "k của phép chiếu tại giữa lưới × R / (R + H trung bình).");
        var gridRow = new StackPanel { Orientation = Orientation.Horizontal };
        _grid.Width = 120;
        _meanH.Width = 80;
        gridRow.Children.Add(_grid);
        gridRow.Children.Add(DialogKit.Label("   H trung bình (m) "));
        gridRow.Children.Add(_meanH);
        gridRow.Children.Add(calc);
        var editTol = Btn("Bảng hạn sai…", EditTolerances, "Xem / sửa bảng hạn sai các cấp hạng (lưu dùng chung).");
        editTol.HorizontalAlignment = HAlign.Left;

        // Accuracy settings on one line each. Inline places the boxes, labels and compute buttons
        // side by side.
        var mbRow = Inline(_iso, DialogKit.Label("\" × "), _sets, DialogKit.Label(" lần đo "), Btn("→ m_β", IsoToMBeta, "m_β = √2·σ_ISO/√n (ISO 17123-3). TCVN Bảng 6: máy 1–2\" đo 4 lần, 3–5\" đo 6 lần."));
        var centerRow = Inline(DialogKit.Label("máy "), _cI, DialogKit.Label("   gương "), _cT);
        var ppmRow = Inline(_ppm, DialogKit.Label("   từ nhiệt độ (°C) "), _temp, DialogKit.Label(" áp suất (hPa) "), _press, Btn("Tính ppm", CalcPpm, "Công thức Barrel–Sears (dạng Leica), độ ẩm 60 %."));

        // Item order matters: index 1 means ReduceMode.PerLine in Fill and Build, anything else
        // SingleFactor.
        _reduce.Items.Add("Nhân hệ số chung bên dưới");
        _reduce.Items.Add("Theo từng cạnh: k giữa cạnh × R/(R+H) — H lấy từ độ cao điểm (gốc / bình sai độ cao), thiếu thì H trung bình");

        var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(DialogKit.Form(300,
            ("Tên hồ sơ", _name),
            ("Ghi chú (tên lưới, khu vực, người đo...)", _note),
            ("Cấp hạng lưới mặt bằng", _planGrade),
            ("Cấp hạng độ cao", _heightGrade)));

        panel.Children.Add(DialogKit.Section("ĐỘ CHÍNH XÁC ĐO (TRỌNG SỐ)"));
        panel.Children.Add(DialogKit.Form(300,
            ("Sai số đo góc m_β (\") — ngắm + đọc", _mBeta),
            ("hoặc tính từ máy: σ_ISO 17123-3 (\") × số lần đo", mbRow),
            ("Sai số định tâm (mm)", centerRow),
            ("Sai số một hướng (\") — 0 = m_β/√2", _mDir),
            ("Sai số đo cạnh: a (mm)", _distA),
            ("Sai số đo cạnh: b (ppm)", _distPpm),
            ("Sai số phương vị con quay / GNSS (\")", _mAz),
            ("Hằng số máy con quay (\") — khi không có cạnh hiệu chuẩn", _gyroK),
            ("Kiểu góc", _angleKind),
            ("Trọng số độ cao", _hWeight)));
        panel.Children.Add(DialogKit.Hint("Sai số định tâm cộng vào sai số góc / hướng / cạnh theo chiều dài cạnh (cạnh càng ngắn ảnh hưởng càng lớn — quan trọng trong lò). TCVN 10673:2015 điều 4.2.1.10: định tâm ≤ 2 mm, cạnh ngắn ≤ 1 mm. Tệp bình sai cũ (MG, MC đã là sai số tổng) nhập vào thì định tâm = 0."));

        panel.Children.Add(DialogKit.Section("BÌNH SAI 3D"));
        panel.Children.Add(_three);
        panel.Children.Add(DialogKit.Form(300,
            ("Hệ số khúc xạ k", _k),
            ("Sai số góc thiên đỉnh (\") — 0 = m_β", _mZ),
            ("Sai số đo cao máy / cao gương (mm)", _mH),
            ("Sai số thủy chuẩn (mm/√km) — trọng số chênh cao", _mLev)));

        panel.Children.Add(DialogKit.Section("HIỆU CHỈNH CẠNH"));
        panel.Children.Add(DialogKit.Form(300,
            ("Hằng số gương (mm)", _prism),
            ("Hiệu chỉnh khí tượng (ppm) — 0 nếu máy đã tự hiệu chỉnh", ppmRow),
            ("Đưa cạnh về mặt chiếu VN-2000", _reduce),
            ("Hệ số chung (1 = giữ nguyên)", gridRow)));

        panel.Children.Add(_useApprox);
        panel.Children.Add(_gradeHint);
        panel.Children.Add(editTol);
        // thẻ cao hơn khung thì cuộn trong thẻ
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private void IsoToMBeta()
    {
        // Rejects a σ that is zero or negative and a set count below 1. The result is written into
        // the m_β box to two decimals at most, and the status line shows the inputs used.
        if (!DialogKit.Num(_iso, out var sigma) || sigma <= 0 || !int.TryParse(_sets.Text.Trim(), out var n) || n < 1)
        { Say("Nhập σ_ISO (giây) và số lần đo (≥ 1)."); return; }
        _mBeta.Text = AdjProject.AngleSigmaFromIso(sigma, n).ToString("0.0#", Inv);
        Say($"m_β = √2 × {sigma:0.#}\" / √{n} = {_mBeta.Text}\".");
    }

    private void CalcPpm()
    {
        // Pressure below 500 hPa is rejected as a likely unit mistake; relative humidity is fixed
        // at 60 % for the correction.
        if (!DialogKit.Num(_temp, out var t) || !DialogKit.Num(_press, out var p) || p < 500)
        { Say("Nhập nhiệt độ (°C) và áp suất (hPa)."); return; }
        var ppm = AdjProject.AtmosphericPpm(t, p, 60);
        _ppm.Text = ppm.ToString("0.0", Inv);
        Say($"Hiệu chỉnh khí tượng {t:0.#} °C, {p:0} hPa → {_ppm.Text} ppm (chỉ dùng khi máy chưa đặt ppm lúc đo).");
    }

    /// <summary>
    /// Writes one line per selected grade, plan first, so the hint follows either combo.
    /// </summary>
    private void UpdateGradeHint()
    {
        var lines = new List<string>();
        if (_planGrade.SelectedItem is ToleranceGrade g) lines.Add(Describe(g));
        if (_heightGrade.SelectedItem is ToleranceGrade h) lines.Add(Describe(h));
        _gradeHint.Text = string.Join("\n", lines);
    }

    /// <summary>
    /// Lists only the limits a grade defines. For example, MBeta = 5 and SideRelT = 5000 give
    /// "Name: m_β ≤ 5\", m_l/l ≤ 1/5000 — clause". The per-station levelling limit is added only
    /// when a per-√km limit also exists, and provisional grades append their note.
    /// </summary>
    private static string Describe(ToleranceGrade g)
    {
        var parts = new List<string>();
        if (g.MBeta is { } mb) parts.Add($"m_β ≤ {mb:0.#}\"");
        if (g.SideRelT is { } t) parts.Add($"m_l/l ≤ 1/{t:0}");
        if (g.FBetaFactor is { } f) parts.Add($"f_β ≤ {f:0.#}\"√n" + (g.FBetaK == null ? " (thông lệ 2·m_β·√n)" : ""));
        if (g.RelClosureClosedT is { } c) parts.Add($"f_S/[S] khép kín ≤ 1/{c:0}");
        if (g.RelClosureT is { } r) parts.Add($"f_S/[S]{(g.RelClosureClosedT != null ? " phù hợp" : "")} ≤ 1/{r:0}" + (g.RelClosurePractice ? " (thông lệ)" : ""));
        if (g.PredictClosure) parts.Add("f_S ≤ 2·M dự báo (thông lệ)");
        if (g.MinSide is { } mn) parts.Add($"cạnh ≥ {mn:0} m");
        if (g.MaxSide is { } mx) parts.Add($"cạnh ≤ {mx:0} m");
        if (g.MaxLengthKm is { } lk) parts.Add($"dài ≤ {lk:0.#} km");
        if (g.MaxPointError is { } pe) parts.Add($"m_P ≤ {pe * 100:0.#} cm");
        if (g.Height)
        {
            var fh = g.FhFormula(HeightWeight.Length);
            if (!string.IsNullOrEmpty(fh)) parts.Add("f_h ≤ " + fh);
        }
        if (g.FhPerSqrtN is { } k && g.FhPerSqrtKm is not null) parts.Add($"theo số trạm {k:0.#}√n mm");
        return g.Name + ": " + string.Join(", ", parts) + " — " + g.Clause + (g.Provisional ? " (có giá trị tạm: " + g.Note + ")" : "");
    }

    /// <summary>
    /// Uses the mean position of control points with numeric X and Y. Commas are swapped for dots
    /// before invariant parsing, so "1234,5" reads as 1234.5.
    /// </summary>
    private void CalcGridFactor()
    {
        var pts = _pts.Where(r => AdjustFile.Num(r.X, out _) && AdjustFile.Num(r.Y, out _)).ToList();
        if (pts.Count == 0) { Say("Cần điểm gốc có X, Y để biết vị trí lưới."); return; }
        if (!DialogKit.Num(_meanH, out var h)) { Say("H trung bình không hợp lệ."); return; }
        var n = pts.Average(r => double.Parse(r.X.Replace(',', '.'), Inv));
        var e = pts.Average(r => double.Parse(r.Y.Replace(',', '.'), Inv));
        var cs = SurveyStore.GetSystem(_doc.Database);
        var k = AdjustService.GridFactor(cs, new NE(n, e), h);
        _grid.Text = k.ToString("0.0000000", Inv);
        // The status shows the projection scale, the final factor and its size in mm/km. For
        // example, k = 0.9999 gives (k − 1)·10⁶ = −100.0 mm/km.
        Say($"Hệ số = k {cs.Projection.ScaleFactor(new NE(n, e)):0.0000000} × R/(R+H) → {k:0.0000000} ({(k - 1) * 1e6:+0.0;-0.0} mm/km). Hệ toạ độ: {cs.Describe()}.");
    }

    /// <summary>Sửa bảng hạn sai; Hủy thì giữ bảng cũ.</summary>
    private void EditTolerances()
    {
        // A null result means the tolerance dialog was cancelled, so the current table stays in
        // use.
        var t = ToleranceDialog.Show(_tol);
        if (t == null) return;
        _tol = t;                                     // áp ngay → UpdateGradeHint thấy bảng mới
        // gán ItemsSource mới làm mất chọn — giữ lại cấp đang chọn
        var keyP = _planGrade.SelectedValue as string; var keyH = _heightGrade.SelectedValue as string;
        _planGrade.ItemsSource = _tol.Plan.ToList(); _heightGrade.ItemsSource = _tol.Heights.ToList();
        // The saved keys are put back. A key missing from the new table leaves that combo
        // unselected, and Build then falls back to its default key.
        _planGrade.SelectedValue = keyP;
        _heightGrade.SelectedValue = keyH;
        Say("Đã lưu bảng hạn sai.");
    }

    // ---- bảng kết quả + bảng tính ----

    private UIElement ResultPage()
    {
        // The tolerance-check grid is capped in height so the result tables below always keep some
        // room.
        var checks = ReadOnlyGrid(_checks,
            ("CHỈ TIÊU", nameof(CheckRow.Item), 0), ("TRỊ THỰC", nameof(CheckRow.Value), 170),
            ("HẠN SAI", nameof(CheckRow.Limit), 150), ("KẾT LUẬN", nameof(CheckRow.Verdict), 80),
            ("CĂN CỨ", nameof(CheckRow.Clause), 200));
        checks.MaxHeight = 210;
        var tabs = new TabControl { Margin = new Thickness(0, 6, 0, 0) };
        tabs.Items.Add(Tab("Toạ độ / độ cao", ReadOnlyGrid(_res,
            ("ĐIỂM", nameof(ResRow.Name), 90), ("X (m)", nameof(ResRow.X), 120), ("Y (m)", nameof(ResRow.Y), 110), ("H (m)", nameof(ResRow.H), 90),
            ("m_X mm", nameof(ResRow.MX), 65), ("m_Y mm", nameof(ResRow.MY), 65), ("m_P / m_H mm", nameof(ResRow.MP), 90),
            ("ELIP 95 % a · b · φ (mm)", nameof(ResRow.Ell), 170), ("GHI CHÚ", nameof(ResRow.Note), 0))));
        tabs.Items.Add(Tab("Trị đo, số hiệu chỉnh, độ tin cậy", ReadOnlyGrid(_obs,
            ("LOẠI", nameof(ObsRow.Kind), 70), ("TRỊ ĐO", nameof(ObsRow.Label), 170), ("ĐO", nameof(ObsRow.Measured), 110),
            ("V", nameof(ObsRow.V), 70), ("BÌNH SAI", nameof(ObsRow.Adjusted), 110), ("W", nameof(ObsRow.W), 50),
            ("σ (có định tâm)", nameof(ObsRow.Sigma), 80), ("MDB", nameof(ObsRow.Mdb), 70), ("ẢNH HƯỞNG TOẠ ĐỘ", nameof(ObsRow.Ext), 120),
            ("GHI CHÚ", nameof(ObsRow.Note), 0))));
        tabs.Items.Add(Tab("Bảng tính đường chuyền", ReadOnlyGrid(_trav,
            ("ĐIỂM", nameof(TravRow.Name), 70), ("GÓC β (HIỆU CHỈNH)", nameof(TravRow.Beta), 130), ("V_β\"", nameof(TravRow.VBeta), 50),
            ("PHƯƠNG VỊ", nameof(TravRow.Az), 110), ("CẠNH (m)", nameof(TravRow.Dist), 80),
            ("ΔX", nameof(TravRow.DX), 80), ("V_X mm", nameof(TravRow.VX), 60), ("ΔY", nameof(TravRow.DY), 80), ("V_Y mm", nameof(TravRow.VY), 60),
            ("X (m)", nameof(TravRow.X), 110), ("Y (m)", nameof(TravRow.Y), 0))));

        // These actions all go through NeedResult, so they stay inactive until Compute has stored
        // a result.
        var buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        buttons.Children.Add(Btn("Xuất báo cáo Excel…", ExportExcel));
        buttons.Children.Add(Btn("Vẽ sơ đồ lưới", DrawNet, "Vẽ cạnh đo, điểm gốc / điểm mới, tên điểm, elip sai số phóng đại (layer TD-LUOI_BS, TD-ELIP_BS). Vẽ lại không nhân đôi."));
        buttons.Children.Add(DialogKit.Label("   phóng đại elip ×"));
        buttons.Children.Add(_ellScale);
        buttons.Children.Add(Btn("Ghi vào danh mục mốc", ToCatalog, "Thêm / cập nhật toạ độ, độ cao các điểm mới vào danh mục mốc của bản vẽ và vẽ mốc."));

        // Docked children are added before the inner tab control so that the tabs take the
        // remaining height.
        var root = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // tóm tắt + bảng chỉ tiêu ở trên, nút ở dưới, các bảng kết quả chiếm phần còn lại
        var topBlock = new StackPanel();
        topBlock.Children.Add(_summary);
        topBlock.Children.Add(checks);
        DockPanel.SetDock(topBlock, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(topBlock);
        root.Children.Add(buttons);
        root.Children.Add(tabs);
        return root;
    }

    /// <summary>
    /// Empties every result table and forgets the stored result, so result actions cannot act on
    /// data that no longer matches the input.
    /// </summary>
    private void ClearResult()
    {
        _outcome = null;
        _computed = null;
        _res.Clear();
        _obs.Clear();
        _checks.Clear();
        _trav.Clear();
        _summary.Text = "Chưa tính.";
    }

    /// <summary>Kiểm số liệu, bình sai, hiện kết quả và lưu hồ sơ vào bản vẽ.</summary>
    private void Compute()
    {
        // A strict build lists at most six errors and counts the rest; nine errors show six then
        // "… (+3)". Returning early keeps the previous result on screen.
        var p = Build(out var errors);
        if (errors.Count > 0)
        {
            Say("Số liệu chưa đúng: " + string.Join("; ", errors.Take(6)) + (errors.Count > 6 ? $" … (+{errors.Count - 6})" : ""));
            return;                                   // không xóa kết quả cũ — sửa ô lỗi rồi bấm Tính lại
        }

        if (!p.HasPlan && !p.HasHeight) { Say("Chưa có trị đo (góc, cạnh, phương vị hoặc chênh cao)."); return; }
        // The run receives the tolerance table, the approximate-traverse choice and the drawing's
        // coordinate system.
        var outcome = AdjustRun.Run(p, _tol, _useApprox.IsChecked == true, SurveyStore.GetSystem(_doc.Database));
        _outcome = outcome;
        _computed = p;
        ShowResult(p, outcome);
        // After the result is stored, the project is saved and the dropdown refreshed, so a
        // project saved for the first time now shows as stored.
        AutoSave();                                   // hồ sơ tự lưu vào bản vẽ, đóng hay đổi công cụ đều không mất
        RefreshProjectList(_current.Name);
        _tabs.SelectedItem = _resultTab;
        // Any plan or height error text takes precedence over the pass/fail message.
        var stop = string.Join(" ", new[] { outcome.PlanError, outcome.HeightError }.Where(x => x != null));
        Say(stop.Length > 0 ? "Lỗi: " + stop : outcome.AllPass ? "Tính xong — các chỉ tiêu đạt hạn sai." : "Tính xong — CÓ CHỈ TIÊU KHÔNG ĐẠT, xem bảng đánh giá.");
    }

    /// <summary>Đổ toàn bộ kết quả lên các bảng kết quả.</summary>
    private void ShowResult(AdjProject p, AdjustOutcome outcome)
    {
        // ClearResult nulls _outcome and _computed, so they are set again straight after it.
        ClearResult();
        _outcome = outcome;
        _computed = p;

        var msg = new List<string>();
        // m₀ and the iteration count appear only when there is redundancy; with none the summary
        // says the network has no check.
        if (outcome.Plan is { } plan)
            msg.Add($"Mặt bằng — bình sai chặt: {plan.Points.Count(x => x.Fixed)} điểm gốc, {plan.Points.Count(x => !x.Fixed)} điểm mới, {plan.ObservationCount} trị đo, {plan.Redundancy} trị đo thừa, "
                 + (plan.Redundancy > 0
                    ? $"m₀ = {plan.M0:0.0}\" (tiên nghiệm {plan.Sigma0:0.0}\"), {plan.Iterations} lần lặp."
                    : "không có kiểm tra."));
        if (outcome.PlanError != null) msg.Add("Mặt bằng: " + outcome.PlanError);
        // The gyro constant is reported as coming from calibration lines when any calibration
        // azimuth exists, otherwise as entered by hand; γ is converted from degrees to seconds for
        // display.
        if (outcome.Plan is { } pr && pr.GyroConstant is { } k)
            msg.Add($"Con quay: hằng số máy Δ = {k:0.0}\" ({(pr.Gyro.Any(g => g.Kind == AzimuthKind.GyroCalibration) ? "từ cạnh hiệu chuẩn" : "nhập tay")}); "
                    + string.Join("; ", pr.Gyro.Where(g => g.Kind == AzimuthKind.Gyro).Select(g => $"{g.From}→{g.To}: γ = {g.Convergence * 3600:0.0}\", α lưới = {Angle.ToDms(g.GridAzimuth, 1)}")));
        if (outcome.Plan is { DirectionSets: > 0 } withSets) msg.Add($"Nhóm hướng: {withSets.DirectionSets} nhóm (mỗi nhóm 1 ẩn định hướng).");
        // Traverse closure parts are left out when the corresponding value is NaN.
        if (outcome.Traverse is { } t)
            msg.Add($"{t.TypeName}: {t.AngleCount} góc, {t.Sides} cạnh, [S] = {t.SumS:0.000} m"
                    + (double.IsNaN(t.FBeta) ? "" : $", f_β = {t.FBeta:0.0}\"")
                    + (double.IsNaN(t.FN) ? "" : $", f_S = {t.FS * 1000:0.0} mm (1/{t.RelT:0})")
                    + ".");
        else if (p.HasPlan && outcome.TraverseNote.Length > 0) msg.Add("Bình sai gần đúng: không áp dụng — " + outcome.TraverseNote);
        if (outcome.Height is { } h)
            msg.Add($"Độ cao: {h.Points.Count(x => x.Fixed)} điểm gốc, {h.Points.Count(x => !x.Fixed)} điểm mới, {h.Redundancy} trị đo thừa" +
                    (h.Redundancy > 0 ? $", μ = {h.Mu:0.00} mm/√{(h.Weight == HeightWeight.Length ? "km" : "trạm")}." : "."));
        if (outcome.HeightError != null) msg.Add("Độ cao: " + outcome.HeightError);
        msg.AddRange((outcome.Warnings.Concat(outcome.Plan?.Warnings ?? new()).Concat(outcome.Height?.Warnings ?? new())).Select(w => "⚠ " + w));
        _summary.Text = string.Join("\n", msg);

        // Checks are listed plan first, then traverse, then height, and the same list is published
        // below.
        var checks = outcome.PlanChecks.Concat(outcome.TraverseChecks).Concat(outcome.HeightChecks).ToList();
        foreach (var c in checks)
            _checks.Add(new CheckRow(c.Item, c.Value, c.Limit, c.Verdict, c.Clause + (c.Provisional ? " (tạm)" : "")));
        // công bố kết quả kiểm tra hạn sai cho cửa sổ tra cứu
        string refTag = "td.binhsai"; string refSub = p.Name;
        var refRows = checks.Select(c => new RefLive(c.Item, c.Value, c.Limit, c.Pass, c.Clause + (c.Provisional ? " (tạm)" : "")));
        string[] extra =
        {
            outcome.PlanGrade != null ? "Cấp mặt bằng: " + outcome.PlanGrade.Name : "",
            outcome.HeightGrade != null ? "Cấp độ cao: " + outcome.HeightGrade.Name : ""
        };
        // Published under the same tag the reference button was attached with, keyed by project
        // name, together with the grade names and the summary lines.
        RefCatalog.Publish(refTag, refSub, refRows, extra.Where(s => s.Length > 0).Concat(msg));

        // Heights are looked up by point name ignoring case, so plan and height results for "a1"
        // and "A1" join on one row.
        var heightOf = outcome.Height?.Points.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    ?? new Dictionary<string, HeightPointResult>();
        var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // In approximate mode the coordinates come from the traverse rows and the error and
        // ellipse columns stay blank, because no point errors exist.
        if (outcome.UseApprox && outcome.Traverse is { } tResult)
        {
            // bình sai gần đúng: không có sai số vị trí điểm
            foreach (var r in tResult.Rows)
            {
                heightOf.TryGetValue(r.Name, out var hh);
                _res.Add(new ResRow(r.Name, F(r.Pos.N), F(r.Pos.E), hh != null ? F(hh.H) : "", "", "", "", "",
                    r.Known ? "điểm gốc" : "gần đúng"));
                shown.Add(r.Name);
            }
        }
        else if (outcome.Plan is { } planResult)
            foreach (var r in planResult.Points)
            {
                heightOf.TryGetValue(r.Name, out var hh);
                _res.Add(new ResRow(r.Name, F(r.Pos.N), F(r.Pos.E), hh != null ? F(hh.H) : "",
                    r.Fixed ? "" : F(r.MN, 1), r.Fixed ? "" : F(r.ME, 1), r.Fixed ? "" : F(r.MP, 1),
                    r.Fixed ? "" : $"{F(r.EllA95, 1)} · {F(r.EllB95, 1)} · {Angle.ToDms(r.EllAz, 0)}",
                    r.Fixed ? "điểm gốc" : ""));
                shown.Add(r.Name);
            }
        // Points that appear only in the height adjustment are added last with blank X and Y;
        // their m_H goes in the m_P column, blank for fixed points or NaN.
        foreach (var hp in heightOf.Values.Where(x => !shown.Contains(x.Name)))
            _res.Add(new ResRow(hp.Name, "", "", F(hp.H), "", "", hp.Fixed || double.IsNaN(hp.MH) ? "" : F(hp.MH, 1), "",
                hp.Fixed ? "điểm gốc độ cao" : ""));

        // bảng trị đo — thấy trị đo nào bị sửa nhiều
        foreach (var o in (outcome.Plan?.Obs ?? new()).Concat(outcome.Height?.Obs ?? new()))
        {
            // Distances, heights and slope distances show metres with corrections in mm; other
            // kinds show DMS with corrections in seconds.
            var line = o.Kind is ObsKind.Distance or ObsKind.Height or ObsKind.SlopeDistance;
            var unit = line ? " mm" : "\"";
            _obs.Add(new ObsRow(AdjustService.KindName(o.Kind), o.Label,
                line ? F(o.Measured) : Angle.ToDms(o.Measured, 1),
                $"{o.V:0.0}{unit}",
                line ? F(o.Adjusted) : Angle.ToDms(o.Adjusted, 1),
                o.Controlled ? o.W.ToString("0.00", Inv) : "",
                DoubleCompat.IsFinite(o.Sigma) ? $"{o.Sigma:0.0}{unit}" : "",
                DoubleCompat.IsFinite(o.Mdb) ? $"{o.Mdb:0.0}{unit}" : "",
                DoubleCompat.IsFinite(o.External) ? $"{o.External:0.0} mm ({o.ExternalPoint})" : "",
                o.Suspect ? "⚠ NGHI SAI SỐ THÔ" : (o.Controlled ? "" : "không có kiểm tra")));
        }

        // One row per traverse station; cells whose values are null stay blank.
        if (outcome.Traverse is { } tr)
            foreach (var r in tr.Rows)
                _trav.Add(new TravRow(r.Name, r.BetaAdj is { } b ? Angle.ToDms(b, 1) : "", r.Beta != null ? r.VBeta.ToString("0.0", Inv) : "",
                    r.Az is { } a ? Angle.ToDms(a, 1) : "", r.Dist is { } d ? F(d) : "", r.DN is { } dn ? F(dn) : "", r.DN != null ? r.VN.ToString("0.0", Inv) : "",
                    r.DE is { } de ? F(de) : "", r.DE != null ? r.VE.ToString("0.0", Inv) : "", F(r.Pos.N), F(r.Pos.E)));
    }

    /// <summary>
    /// A usable result needs an outcome reporting some result and the project it came from;
    /// otherwise the user is asked to compute first.
    /// </summary>
    private bool NeedResult()
    {
        if (_outcome is { AnyResult: true } && _computed != null) return true;
        Say("Bấm Tính trước.");
        return false;
    }

    private void ExportExcel()
    {
        if (!NeedResult()) return;
        // The default file name comes from the computed project's name, not from the name box,
        // which may have been edited since.
        var dlg = new Microsoft.Win32.SaveFileDialog { Title = "Xuất báo cáo bình sai", FileName = "Bình sai " + _computed!.Name, Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog(this) != true) return;
        try { AdjustService.WriteExcel(dlg.FileName, _computed, _outcome!); Say($"Đã xuất {Path.GetFileName(dlg.FileName)}."); }
        catch (UserException ex) { Say(ex.Message); }
    }

    private void DrawNet()
    {
        if (!NeedResult()) return;
        // Any non-negative scale is accepted, zero included.
        if (!DialogKit.Num(_ellScale, out var scale) || scale < 0) { Say("Hệ số phóng đại elip không hợp lệ."); return; }
        try
        {
            int n;
            using (_doc.LockDocument())
                n = AdjustService.DrawNetwork(_doc.Database, _computed!, _outcome!, SurveySettings.Load(), scale);
            Say($"Đã vẽ sơ đồ lưới {n} điểm (layer TD-LUOI_BS, TD-ELIP_BS). Đóng hộp thoại để xem.");
        }
        catch (UserException ex) { Say(ex.Message); }
    }

    private void ToCatalog()
    {
        if (!NeedResult()) return;
        // If any check failed, the user must confirm before coordinates go into the catalogue.
        if (!_outcome!.AllPass && !Dialogs.Ask("Có chỉ tiêu KHÔNG ĐẠT hạn sai. Vẫn ghi kết quả vào danh mục mốc?")) return;
        (int, int, int, List<ControlPoint>) saved;
        // The catalogue update and drawing of the returned points happen under one lock; the
        // controller refresh runs after the lock is released.
        using (_doc.LockDocument())
        {
            saved = AdjustService.SaveToCatalog(_doc.Database, _computed!, _outcome);
            if (saved.Item4.Count > 0)
                ControlPointDrawer.Draw(_doc.Database, saved.Item4, SurveySettings.Load());
        }
        SurveyController.Instance.Refresh(_doc);
        var (added, updated, skipped, _) = saved;
        Say($"Danh mục mốc: thêm {added}, cập nhật {updated}"
            + (skipped > 0 ? $", bỏ qua {skipped} điểm chỉ có độ cao (chưa có trong danh mục)" : "") + " — đã vẽ mốc.");
    }

    // ---- file ----

    private void OpenFile()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Mở số liệu bình sai",
            Filter = "Mọi số liệu (*.txt;*.thgbs;*.xlsx)|*.txt;*.thgbs;*.xlsx|Tệp bình sai dạng khối (*.txt)|*.txt|Hồ sơ ZALDELIA (*.thgbs)|*.thgbs|Excel theo mẫu (*.xlsx)|*.xlsx|Tất cả (*.*)|*.*"
        };
        if (dlg.ShowDialog(this) != true) return;
        AdjProject p;
        List<string> errors = new();
        try
        {
            // The extension picks the reader; a .thgbs project returns no per-line errors, so
            // errors stays empty.
            var ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
            if (ext == ".thgbs") p = AdjustFile.Load(dlg.FileName);
            else if (ext == ".xlsx")
                (p, errors) = AdjustService.ReadExcel(dlg.FileName);
            else
                (p, errors) = AdjustFile.ReadBlockFile(dlg.FileName);
        }
        catch (Exception ex) when (ex is IOException or FormatException or JsonException or UserException)
        { Say("Không đọc được tệp: " + ex.Message); return; }

        // The sequence grid is not counted, so a form with only sequence rows is replaced without
        // asking.
        var hasData = _pts.Count + _angles.Count + _dirs.Count + _slopes.Count + _dists.Count + _azs.Count + _hs.Count > 0;
        // Yes replaces the input with Fill, keeping the current settings when the source is Excel.
        // No appends the rows and the file's routes to the open project.
        if (!hasData || Dialogs.Ask("Hồ sơ đang mở có số liệu.\n\nCó = thay toàn bộ bằng số liệu của tệp.\nKhông = thêm số liệu của tệp vào hồ sơ đang mở."))
            Fill(p, Path.GetExtension(dlg.FileName).Equals(".xlsx", StringComparison.OrdinalIgnoreCase));
        else
            Append(p, merge: true);
        ClearResult();
        Say($"Đã đọc {Path.GetFileName(dlg.FileName)}: {p.Points.Count} điểm gốc, {p.Angles.Count} góc, {p.Distances.Count} cạnh, {p.Azimuths.Count} phương vị, {p.Heights.Count} chênh cao."
            + (errors.Count > 0 ? $" Có {errors.Count} dòng lỗi: " + string.Join("; ", errors.Take(3)) : ""));
    }

    /// <summary>
    /// Builds leniently, so an unfinished form can still be written. FilterIndex is 1-based: 1
    /// saves a project file, 2 a plan block file, 3 a height block file.
    /// </summary>
    private void SaveFile()
    {
        var p = Build(out var errors, lenient: true);
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Lưu hồ sơ bình sai", FileName = p.Name,
            Filter = "Hồ sơ ZALDELIA (*.thgbs)|*.thgbs|Tệp bình sai dạng khối — mặt bằng (*.txt)|*.txt|Tệp bình sai dạng khối — độ cao (*.txt)|*.txt"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            if (dlg.FilterIndex == 1) AdjustFile.Save(dlg.FileName, p);
            else
                File.WriteAllText(dlg.FileName, AdjustFile.FormatBlock(p, dlg.FilterIndex == 3), new UTF8Encoding(true));
            Say($"Đã lưu {Path.GetFileName(dlg.FileName)}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Say("Không ghi được tệp: " + ex.Message); }
    }

    /// <summary>Tạo file Excel mẫu để nhập số liệu — đúng form bảng nhập trong chương trình, người dùng điền vào rồi mở lại.</summary>
    private void SaveTemplate()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Tệp Excel mẫu nhập số liệu bình sai", FileName = "Mẫu số liệu bình sai ZALDELIA",
            Filter = "Excel (*.xlsx)|*.xlsx"
        };
        if (dlg.ShowDialog(this) != true) return;
        try { AdjustService.WriteTemplate(dlg.FileName); Say($"Đã tạo {Path.GetFileName(dlg.FileName)} — điền số liệu rồi bấm \"Mở tệp số liệu…\"."); }
        catch (UserException ex) { Say(ex.Message); }
    }

    /// <summary>Đổ hồ sơ lên bảng nhập. keepSettings: chỉ thay số liệu, tên và ghi chú, giữ nguyên thẻ Thiết lập.</summary>
    private void Fill(AdjProject p, bool keepSettings = false)
    {
        // Clearing every input grid, sequence included, fires CollectionChanged, so optional tabs
        // collapse before Append refills them.
        _pts.Clear(); _angles.Clear(); _dirs.Clear(); _slopes.Clear(); _dists.Clear(); _azs.Clear(); _hs.Clear(); _seq.Clear();
        Append(p);
        _name.Text = p.Name;
        _note.Text = p.Note;
        // With keepSettings, only rows, name and note change.
        if (keepSettings) return;                        // giữ Thiết lập hiện hành

        // A stored grade key missing from the current table leaves index −1, so the first grade is
        // selected instead.
        _planGrade.SelectedValue = p.PlanGrade;
        if (_planGrade.SelectedIndex < 0) _planGrade.SelectedIndex = 0;
        _heightGrade.SelectedValue = p.HeightGrade;
        if (_heightGrade.SelectedIndex < 0) _heightGrade.SelectedIndex = 0;
        _mBeta.Text = p.MBeta.ToString("0.##", Inv);
        _distA.Text = p.DistA.ToString("0.##", Inv); _distPpm.Text = p.DistPpm.ToString("0.##", Inv);
        _mAz.Text = p.MAzimuth.ToString("0.##", Inv);
        _angleKind.SelectedIndex = p.AngleKind == AngleKind.Right ? 1 : 0;
        _hWeight.SelectedIndex = p.HeightWeight == HeightWeight.Stations ? 1 : 0;
        // Up to eight decimals keep a factor such as 0.99990000 exact.
        _grid.Text = p.GridFactor.ToString("0.0#######", Inv);
        _useApprox.IsChecked = p.UseApprox;
        _cI.Text = p.CenterInstrumentMm.ToString("0.##", Inv);
        _cT.Text = p.CenterTargetMm.ToString("0.##", Inv);
        // A σ_ISO of 0 is shown as an empty box rather than "0".
        _iso.Text = p.IsoSec > 0 ? p.IsoSec.ToString("0.##", Inv) : "";
        _sets.Text = p.Sets.ToString(Inv);
        _mDir.Text = p.MDirection.ToString("0.##", Inv);
        _gyroK.Text = p.GyroConstantSec.ToString("0.##", Inv);
        _prism.Text = p.PrismMm.ToString("0.##", Inv);
        _ppm.Text = p.AtmPpm.ToString("0.##", Inv);
        _reduce.SelectedIndex = p.Reduce == ReduceMode.PerLine ? 1 : 0;
        _meanH.Text = p.MeanH.ToString("0.##", Inv);
        _three.IsChecked = p.ThreeD;
        _k.Text = p.RefractionK.ToString("0.###", Inv);
        _mZ.Text = p.MZenith.ToString("0.##", Inv); _mH.Text = p.MHeightMm.ToString("0.##", Inv); _mLev.Text = p.MLevelPerKm.ToString("0.##", Inv);
        UpdateGradeHint();
    }

    private void Append(AdjProject p, bool merge = false)
    {
        foreach (var q in p.Points)
            _pts.Add(new PtRow { Name = q.Name, X = q.N is { } n ? F(n) : "", Y = q.E is { } e ? F(e) : "", H = q.H is { } h ? F(h) : "" });
        foreach (var a in p.Angles)
            _angles.Add(new AngRow { Back = a.Back, At = a.At, Fore = a.Fore, Value = Angle.ToDotted(a.Deg, 2), Off = a.Off });
        foreach (var d in p.Distances)
            _dists.Add(new DistRow { From = d.From, To = d.To, Value = d.Dist.ToString("0.####", Inv), Off = d.Off });
        foreach (var z in p.Azimuths)
            _azs.Add(new AzRow { From = z.From, To = z.To, Value = Angle.ToDotted(z.Deg, 2), Off = z.Off,
                                 Kind = AdjustFile.KindName(z.Kind) });
        foreach (var d in p.Directions)
            _dirs.Add(new DirRow
            {
                At = d.At, Set = d.Set, To = d.To, Value = Angle.ToDotted(d.Deg, 2), Off = d.Off
            });
        foreach (var s in p.Slopes)
            _slopes.Add(new SlopeRow
            {
                From = s.From, To = s.To, SD = s.SD.ToString("0.####", Inv), Z = Angle.ToDotted(s.Zenith, 2),
                HI = s.HI.ToString("0.###", Inv), HT = s.HT.ToString("0.###", Inv), Off = s.Off
            });
        foreach (var h in p.Heights)
            _hs.Add(new HRow { From = h.From, To = h.To, Dh = h.Dh.ToString("0.0###", Inv), Len = h.Length.ToString("0.###", Inv), Off = h.Off });

        if (merge)
        {
            if (p.Routes.Count > 0) _current.Routes = _current.Routes.Concat(p.Routes).ToList();
        }
        else _current.Routes = p.Routes;
    }

    /// <summary>Đọc form → hồ sơ. <paramref name="lenient"/>: bỏ qua ô sai/thiếu thay vì báo lỗi (dùng khi tự lưu nháp).</summary>
    private AdjProject Build(out List<string> errors, bool lenient = false)
    {
        // E records an error only in strict mode; in lenient mode invalid values fall back
        // silently. The checks that call errors.Add directly test !lenient themselves.
        var err = errors = new List<string>();
        void E(string what) { if (!lenient) err.Add(what); }

        // số > 0; sai hoặc trống thì dùng mặc định
        double Positive(TextBox t, string what, double def)
        {
            if (DialogKit.Num(t, out var v) && v > 0) return v;
            E(what + " phải là số > 0");
            return def;
        }

        // số ≥ 0; trống thì dùng mặc định
        double NonNegative(TextBox t, string what, double def)
        {
            if (t.Text.Trim().Length == 0) return def;
            if (DialogKit.Num(t, out var v) && v >= 0) return v;
            E(what + " phải là số ≥ 0");
            return def;
        }

        // số bất kỳ; trống = 0
        double Number(TextBox t, string what)
        {
            if (t.Text.Trim().Length == 0) return 0;
            if (DialogKit.Num(t, out var v)) return v;
            E(what + " không phải số");
            return 0;
        }

        // The grade keys fall back to fixed defaults when a combo has nothing selected. Routes are
        // copied from _current because no control here edits them, so they persist between
        // computations.
        var p = new AdjProject
        {
            Name = _name.Text.Trim().Length > 0 ? _name.Text.Trim() : "Hồ sơ 1",
            Note = _note.Text.Trim(),
            PlanGrade = _planGrade.SelectedValue as string ?? "hamlo1",
            HeightGrade = _heightGrade.SelectedValue as string ?? "tc_hamlo1",
            AngleKind = _angleKind.SelectedIndex == 1 ? AngleKind.Right : AngleKind.Left,
            HeightWeight = _hWeight.SelectedIndex == 1 ? HeightWeight.Stations : HeightWeight.Length,
            UseApprox = _useApprox.IsChecked == true,
            Routes = _current.Routes               // nhớ đi thẳng / chặng thông qua giữa các lần tính
        };
        p.MBeta = Positive(_mBeta, "m_β", 15);
        // Distance error terms never raise an error: blank, unreadable or negative input silently
        // becomes 3 mm and 2 ppm.
        p.DistA = DialogKit.Num(_distA, out var A) && A >= 0 ? A : 3;
        p.DistPpm = DialogKit.Num(_distPpm, out var ppm) && ppm >= 0 ? ppm : 2;
        p.MAzimuth = Positive(_mAz, "Sai số phương vị", 10);
        p.GridFactor = Positive(_grid, "Hệ số nhân cạnh", 1);
        // The factor must lie between 0.99 and 1.01; 1.02 is reported in strict mode but kept in
        // lenient mode.
        if ((p.GridFactor < 0.99 || p.GridFactor > 1.01) && !lenient) errors.Add("Hệ số nhân cạnh phải gần 1 (0,99 – 1,01)");
        p.CenterInstrumentMm = NonNegative(_cI, "Định tâm máy", 1); p.CenterTargetMm = NonNegative(_cT, "Định tâm gương", 1);
        // An unreadable or non-positive set count falls back to 2.
        p.IsoSec = NonNegative(_iso, "σ_ISO", 0); p.Sets = int.TryParse(_sets.Text.Trim(), out var sets) && sets > 0 ? sets : 2;
        p.MDirection = NonNegative(_mDir, "Sai số hướng", 0); p.GyroConstantSec = Number(_gyroK, "Hằng số con quay");
        p.PrismMm = Number(_prism, "Hằng số gương"); p.AtmPpm = Number(_ppm, "Hiệu chỉnh khí tượng");
        p.Reduce = _reduce.SelectedIndex == 1 ? ReduceMode.PerLine : ReduceMode.SingleFactor;
        p.MeanH = Number(_meanH, "H trung bình");
        p.ThreeD = _three.IsChecked == true;
        // A blank box means k = 0.13; anything else goes through Number, so a negative k is
        // accepted.
        p.RefractionK = _k.Text.Trim().Length == 0 ? 0.13 : Number(_k, "Hệ số khúc xạ");
        p.MZenith = NonNegative(_mZ, "Sai số góc thiên đỉnh", 0); p.MHeightMm = NonNegative(_mH, "Sai số cao máy / gương", 1);
        // NonNegative allows 0, which is then replaced with 10, so the levelling weight never
        // divides by zero.
        p.MLevelPerKm = NonNegative(_mLev, "Sai số thủy chuẩn", 10);
        if (p.MLevelPerKm <= 0) p.MLevelPerKm = 10;
        if (Math.Abs(p.AtmPpm) > 100 && !lenient) errors.Add("Hiệu chỉnh khí tượng quá lớn (> 100 ppm) — kiểm tra lại");

        // The counter also counts blank rows, so row numbers in messages match the 1-based
        // position in the grid.
        var row = 0;
        foreach (var r in _pts)
        {
            row++;
            if (Blank(r.Name, r.X, r.Y, r.H)) continue;    // dòng trắng
            double? n = AdjustFile.Num(r.X, out var nv) ? nv : null, e = AdjustFile.Num(r.Y, out var en) ? en : null,
                    h = AdjustFile.Num(r.H, out var hv) ? hv : null;
            // A valid row needs a name, X and Y both present or both absent, coordinates or H, and
            // any non-empty X or H must be numeric. A named row that fails is still added with
            // what parsed (X = "100", Y blank gives no N, E or H); only nameless rows are dropped.
            if (r.Name.Trim().Length == 0 || n.HasValue != e.HasValue || (n == null && h == null)
                || (r.X.Trim().Length > 0 && n == null) || (r.H.Trim().Length > 0 && h == null))
            { E($"Điểm gốc dòng {row}: cần Tên và (X, Y) và / hoặc H dạng số"); if (r.Name.Trim().Length == 0) continue; }
            // Name comparison goes through AdjProject.Same; the first row with a name wins and
            // later duplicates are reported and skipped.
            if (p.Points.Any(q => AdjProject.Same(q.Name, r.Name))) { E($"Điểm gốc {r.Name} trùng tên"); continue; }
            p.Points.Add(new AdjPoint
            {
                Name = r.Name.Trim(),
                N = n.HasValue && e.HasValue ? n : null,
                E = n.HasValue && e.HasValue ? e : null,
                H = h
            });
        }

        row = 0;
        foreach (var r in _angles)
        {
            row++;
            if (Blank(r.Back, r.At, r.Fore, r.Value)) continue;
            // A partly filled angle row is an error; a fully blank row was already skipped, so
            // trailing empty grid rows never cause errors.
            if (Blank(r.Back) || Blank(r.At) || Blank(r.Fore) || !Angle.TryParse(r.Value, out var deg))
            { E($"Góc dòng {row}: thiếu tên điểm hoặc góc \"{r.Value}\" không đọc được"); continue; }
            p.Angles.Add(new AngleObs { Back = r.Back.Trim(), At = r.At.Trim(), Fore = r.Fore.Trim(), Deg = deg, Off = r.Off });
        }

        row = 0;
        foreach (var r in _dists)
        {
            row++;
            if (Blank(r.From, r.To, r.Value)) continue;
            // A distance must be positive; zero or negative lengths are reported and dropped.
            if (Blank(r.From) || Blank(r.To) || !AdjustFile.Num(r.Value, out var d) || d <= 0)
            { E($"Cạnh dòng {row}: thiếu tên hoặc cạnh \"{r.Value}\" không hợp lệ"); continue; }
            p.Distances.Add(new DistObs { From = r.From.Trim(), To = r.To.Trim(), Dist = d, Off = r.Off });
        }

        row = 0;
        foreach (var r in _azs)
        {
            row++;
            if (Blank(r.From, r.To, r.Value)) continue;
            if (Blank(r.From) || Blank(r.To) || !Angle.TryParse(r.Value, out var deg))
            { E($"Phương vị dòng {row}: không đọc được"); continue; }
            p.Azimuths.Add(new AzimuthObs
            {
                From = r.From.Trim(), To = r.To.Trim(), Deg = deg, Off = r.Off,
                Kind = AdjustFile.KindOf(r.Kind).GetValueOrDefault()
            });
        }

        // cạnh nghiêng + góc thiên đỉnh (0–180°)
        row = 0;
        foreach (var r in _slopes)
        {
            row++;
            if (Blank(r.From, r.To, r.SD, r.Z)) continue;
            // The zenith angle must be strictly between 0° and 180°, so a horizontal sight of 90°
            // passes but 0° or 180° is rejected.
            if (Blank(r.From) || Blank(r.To) || !AdjustFile.Num(r.SD, out var sd) || sd <= 0
                || !Angle.TryParse(r.Z, out var zen) || zen <= 0 || zen >= 180)
            { E($"Cạnh nghiêng dòng {row}: thiếu tên, cạnh ≤ 0 hoặc góc thiên đỉnh ngoài 0–180°"); continue; }
            p.Slopes.Add(new SlopeObs
            {
                From = r.From.Trim(), To = r.To.Trim(), SD = sd, Zenith = zen, Off = r.Off,
                HI = AdjustFile.Num(r.HI, out var hi) ? hi : 0,   // để trống = đo tâm→tâm
                HT = AdjustFile.Num(r.HT, out var ht) ? ht : 0
            });
        }

        row = 0;
        foreach (var r in _dirs)
        {
            row++;
            if (Blank(r.At, r.To, r.Value)) continue;
            if (Blank(r.At) || Blank(r.To) || !Angle.TryParse(r.Value, out var deg))
            { E($"Hướng dòng {row}: thiếu tên hoặc số đọc không đọc được"); continue; }
            // Directions with no set label all go into set "1", which gives them one shared
            // orientation unknown per station.
            p.Directions.Add(new DirectionObs { At = r.At.Trim(), Set = r.Set.Trim().Length > 0 ? r.Set.Trim() : "1", To = r.To.Trim(), Deg = deg, Off = r.Off });
        }

        row = 0;
        foreach (var r in _hs)
        {
            row++;
            if (Blank(r.From, r.To, r.Dh, r.Len)) continue;
            if (Blank(r.From) || Blank(r.To) || !AdjustFile.Num(r.Dh, out var dh))
            { E($"Chênh cao dòng {row}: thiếu tên hoặc Δh không đọc được"); continue; }
            // L trống / không đọc được ⇒ 1
            double len = AdjustFile.Num(r.Len, out var lv) && lv > 0 ? lv : 1;
            if (r.Len.Trim().Length == 0 && !lenient) errors.Add($"Chênh cao dòng {row}: thiếu L (km hoặc số trạm) — dùng để tính trọng số");
            p.Heights.Add(new HeightObs { From = r.From.Trim(), To = r.To.Trim(), Dh = dh, Length = len, Off = r.Off });
        }

        return p;
    }

    private void Say(string s) => _status.Text = s;

    /// <summary>
    /// Shared number formatting, three decimals unless dec is given.
    /// </summary>
    private static string F(double v, int dec = 3) => DialogKit.F(v, dec);
    /// <summary>
    /// Invariant culture keeps the decimal separator a dot in stored and displayed values whatever
    /// the Windows locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // các điều khiển xếp ngang trên một dòng
    internal static StackPanel Inline(params UIElement[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var u in items) p.Children.Add(u);
        return p;
    }

    // bảng kết quả chỉ đọc
    internal static DataGrid ReadOnlyGrid<T>(ObservableCollection<T> rows, params (string Header, string Prop, double Width)[] cols)
    {
        // Read-only result grid with no new-row placeholder; a width of 0 makes a star column that
        // fills the rest.
        var g = new DataGrid
        {
            ItemsSource = rows, AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column
        };
        foreach (var (header, prop, width) in cols)
            g.Columns.Add(new DataGridTextColumn
            {
                Header = header, Binding = new Binding(prop), Width = width > 0 ? width : new DataGridLength(1, DataGridLengthUnitType.Star)
            });
        return g;
    }

    /// <summary>Mọi ô đều trống.</summary>
    internal static bool Blank(params string[] s) => s.All(x => x.Trim().Length == 0);
}
