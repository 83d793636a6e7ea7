/*
 * Builds a modal WPF window that shows the drawing's survey line sets and returns the action the
 * user picked; it never changes the drawing itself. The caller passes set rows (each carrying its
 * own lines, parameter text and summary), step counts, the set and line to preselect, a tab index
 * and a status text. Selecting a set runs ShowSet, which refills the shared line collection and
 * enables or disables every button registered through NeedSet. Every action button goes through
 * Finish, which stores the action and closes the window; the caller then reads Action, SetName,
 * LineNames and Tab from the returned dialog.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.AutoCAD.ApplicationServices;

using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Một hàng = một hệ tuyến (tuyến theo trục / nhóm tuyến lẻ).</summary>
public sealed class ManagerSetRow
{
    /// <summary>
    /// All display values arrive as ready-made strings; the grid binds to them by property name and
    /// does no formatting of its own.
    /// </summary>
    public string Name { get; init; } = "";
    public Brush Color { get; init; } = Brushes.Gray;
    public string Kind { get; init; } = "";
    public int Count { get; init; }
    public string Spacing { get; init; } = "";
    public string Drawn { get; init; } = "";
    public string Stale { get; init; } = "";
    public bool HasAxis { get; init; }
    public string Summary { get; init; } = "";
    public string Params { get; init; } = "";
    /// <summary>
    /// ShowSet copies these rows into the line grid when this set is selected, so a set with an
    /// empty list shows an empty line grid.
    /// </summary>
    public List<ManagerLineRow> Lines { get; init; } = new();
}

/// <summary>Một hàng = một tuyến. Đúp = phóng tới tuyến trên bản vẽ.</summary>
public sealed class ManagerLineRow
{
    /// <summary>
    /// Name is what the constructor's line argument is matched against and what LineNames returns,
    /// so it has to be unique within a set for both to work.
    /// </summary>
    public string Name { get; init; } = "";
    public string Station { get; init; } = "";
    public string Length { get; init; } = "";
    public string Azimuth { get; init; } = "";
    public string Drawn { get; init; } = "";
    public string Plan { get; init; } = "";
    public string Source { get; init; } = "";
}

/// <summary>Trạng thái bước quy trình — số mục đã có ở mỗi bước.</summary>
public sealed record ManagerSteps(
    int Surfaces,
    int Sets,
    int Drawn,
    int Plans,
    int Tables);

/// <summary>
/// Quản lý hệ tuyến & mặt cắt: hệ tuyến trong bản vẽ theo hàng (mỗi hệ 1 màu) + thẻ 5 bước
/// nối tiếp bề mặt → hệ tuyến → mặt cắt → kế hoạch trên MC → khối lượng & bảng.
/// Mỗi nút đóng dialog và trả về thao tác đã chọn.
/// </summary>
public sealed class SectionManagerDialog : Window
{
    /// <summary>
    /// Filled once from a copy of the caller's list and never changed afterwards, so adding or
    /// removing sets means reopening the dialog with new rows.
    /// </summary>
    private readonly ObservableCollection<ManagerSetRow> _sets;
    /// <summary>
    /// Shared between ShowSet and the line grid: the grid uses it as ItemsSource, so Clear and Add
    /// in ShowSet update what the grid shows.
    /// </summary>
    private readonly ObservableCollection<ManagerLineRow> _lines = new();
    private readonly DataGrid _setGrid;
    private readonly DataGrid _lineGrid;
    /// <summary>
    /// ShowSet overwrites this text and _summary on every selection change.
    /// </summary>
    private readonly TextBlock _params = DialogKit.Styled(new TextBlock { TextWrapping = TextWrapping.Wrap }, "Zaldelia.Label");
    private readonly TextBlock _summary = DialogKit.Styled(new TextBlock { TextWrapping = TextWrapping.Wrap }, "Zaldelia.Label");
    private readonly TabControl _tabs = new() { Margin = new Thickness(12, 0, 0, 0) };
    /// <summary>
    /// Holds every button that needs a selected set; it has to be complete before the first ShowSet
    /// call, or a later-created button would stay enabled with no set.
    /// </summary>
    private readonly List<Button> _needSet = new();
    private readonly TextBlock _status;

    /// <summary>
    /// If the window is closed through the cancel button, Finish never runs and this keeps the
    /// enum's default value, so callers should check DialogResult first.
    /// </summary>
    public ManagerAction Action { get; private set; }
    /// <summary>Hệ tuyến đang chọn (null = chưa chọn).</summary>
    public string? SetName => (_setGrid.SelectedItem as ManagerSetRow)?.Name;
    /// <summary>
    /// Returns the selected line names in selection order, or an empty list when no line is
    /// selected.
    /// </summary>
    public List<string> LineNames => _lineGrid.SelectedItems.OfType<ManagerLineRow>().Select(l => l.Name).ToList();
    /// <summary>
    /// Lets the caller pass the same index back to reopen the dialog on the same tab.
    /// </summary>
    public int Tab => _tabs.SelectedIndex;

    private SectionManagerDialog(List<ManagerSetRow> sets, ManagerSteps? steps, string? select, string? line, int tab, string status)
    {
        // A missing steps record counts as all zeros, so none of the five cards gets a check mark.
        steps ??= new ManagerSteps(0, 0, 0, 0, 0);
        DialogKit.ApplyTheme(this, "Hệ tuyến & mặt cắt", width: 1080);
        // cao theo màn hình, cho phép resize
        SizeToContent = SizeToContent.Manual;
        // Caps the height at 720 but keeps 40 units free on small screens: a 700-high work area
        // gives 660, a 1040-high one gives 720.
        Height = System.Math.Min(720, SystemParameters.WorkArea.Height - 40);
        ResizeMode = ResizeMode.CanResize;
        MinWidth = 900; MinHeight = 520;
        _sets = new ObservableCollection<ManagerSetRow>(sets);

        var dock = new DockPanel { Margin = new Thickness(14) };

        // ---- thẻ 5 bước ----
        var wiz = new UniformGrid { Columns = 5, Margin = new Thickness(0, 0, 0, 10) };
        // A card counts as done when its count is above zero, e.g. Surfaces 2 gives a checked
        // first card with the text "2" plus its label.
        Step(wiz, "1. Bề mặt", steps.Surfaces > 0, $"{steps.Surfaces} bề mặt", "Tạo bề mặt từng kỳ (nguyên thổ, hiện trạng, kế hoạch)", ManagerAction.Surfaces);
        Step(wiz, "2. Hệ tuyến", steps.Sets > 0, $"{steps.Sets} hệ", "Tạo hệ tuyến theo trục hoặc nhóm tuyến lẻ", ManagerAction.NewAxis);
        Step(wiz, "3. Vẽ mặt cắt", steps.Drawn > 0, $"{steps.Drawn} hệ đã vẽ", "Chọn bề mặt trước / sau, trình bày, tờ in → vẽ", ManagerAction.DrawSections);
        Step(wiz, "4. Kế hoạch trên MC", steps.Plans > 0, $"{steps.Plans} mặt cắt có KH", "Vẽ đường kế hoạch ngay trên mặt cắt (nếu không có bề mặt kế hoạch)", ManagerAction.PlanOnSection);
        Step(wiz, "5. Khối lượng & bảng", steps.Tables > 0, $"{steps.Tables} bảng", "Khối lượng giữa 2 bề mặt (TIN), đối chiếu mặt cắt, bộ bảng + Excel", ManagerAction.Volume);
        DockPanel.SetDock(wiz, Dock.Top);
        dock.Children.Add(wiz);

        // The footer's hint text block becomes the status line, so the status text passed in shows
        // there.
        var (foot, right, hint) = SurveyDialogKit.Foot(this, "lt.matcat");
        _status = hint;
        _status.Text = status;
        right.Children.Add(GridKit.Btn("Hướng dẫn", () => Finish(ManagerAction.Guide)));
        // IsCancel closes the window without calling Finish, which is the only way out that leaves
        // Action unset.
        right.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
        DockPanel.SetDock(foot, Dock.Bottom);
        dock.Children.Add(foot);

        // ---- trái: danh sách hệ tuyến ----
        var left = new DockPanel { Width = 430 };
        var lh = DialogKit.Section("HỆ TUYẾN TRONG BẢN VẼ");
        DockPanel.SetDock(lh, Dock.Top);
        left.Children.Add(lh);
        var add = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        add.Children.Add(SurveyDialogKit.Primary("＋ Hệ theo trục…", () => Finish(ManagerAction.NewAxis)));
        add.Children.Add(GridKit.Btn("＋ Tuyến lẻ…", () => Finish(ManagerAction.NewLoose)));
        // Rename and delete go through NeedSet because they act on the selected set; the two
        // create buttons stay enabled even in an empty drawing.
        add.Children.Add(NeedSet(GridKit.Btn("Đổi tên", () => Finish(ManagerAction.RenameSet))));
        add.Children.Add(NeedSet(GridKit.Btn("Xóa hệ", () => Finish(ManagerAction.DeleteSet))));
        DockPanel.SetDock(add, Dock.Bottom);
        left.Children.Add(add);

        // Single selection keeps SetName to exactly one set or null.
        _setGrid = new DataGrid
        {
            ItemsSource = _sets,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        // Colour-swatch column: a 12×12 rectangle filled by binding to each row's Color brush.
        var markCol = new DataGridTemplateColumn { Header = "", Width = new DataGridLength(22) };
        var markTpl = new FrameworkElementFactory(typeof(Rectangle));
        markTpl.SetValue(FrameworkElement.WidthProperty, 12.0);
        markTpl.SetValue(FrameworkElement.HeightProperty, 12.0);
        markTpl.SetBinding(Shape.FillProperty, new System.Windows.Data.Binding("Color"));
        markCol.CellTemplate = new DataTemplate { VisualTree = markTpl };
        _setGrid.Columns.Add(markCol);
        // A width of 0 makes AddCol use a star column, so the name column takes the width left
        // over by the fixed columns.
        AddCol(_setGrid, "TÊN", "Name", 0);
        AddCol(_setGrid, "LOẠI", "Kind", 70);
        AddCol(_setGrid, "TUYẾN", "Count", 50);
        AddCol(_setGrid, "CÁCH", "Spacing", 50);
        AddCol(_setGrid, "ĐÃ VẼ", "Drawn", 55);
        AddCol(_setGrid, "CŨ", "Stale", 34);
        // Any selection change rebuilds the line list, the two text panels and the enabled state
        // of the set-dependent buttons.
        _setGrid.SelectionChanged += (_, _) => ShowSet();
        // The null and row checks keep a double-click on an empty area, a header or the scrollbar
        // from returning EditSet.
        _setGrid.MouseDoubleClick += (_, e) => { if (_setGrid.SelectedItem != null && ItemsControl.ContainerFromElement(_setGrid, e.OriginalSource as DependencyObject) is DataGridRow) Finish(ManagerAction.EditSet); };
        left.Children.Add(_setGrid);
        DockPanel.SetDock(left, Dock.Left);
        dock.Children.Add(left);

        // ---- phải: tabs nối tiếp quy trình ----
        var linesTab = new DockPanel { Margin = new Thickness(6) };
        var lactions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        lactions.Children.Add(NeedSet(GridKit.Btn("Phóng tới", () => Finish(ManagerAction.ZoomLine))));
        lactions.Children.Add(NeedSet(GridKit.Btn("＋ Thêm tuyến lẻ…", () => Finish(ManagerAction.AddLine))));
        lactions.Children.Add(NeedSet(GridKit.Btn("Xóa tuyến", () => Finish(ManagerAction.DeleteLine))));
        lactions.Children.Add(NeedSet(GridKit.Btn("Đổi tên tuyến", () => Finish(ManagerAction.RenameLine))));
        lactions.Children.Add(NeedSet(GridKit.Btn("Đánh số lại", () => Finish(ManagerAction.Renumber))));
        lactions.Children.Add(NeedSet(GridKit.Btn("Đảo chiều", () => Finish(ManagerAction.Reverse))));
        DockPanel.SetDock(lactions, Dock.Bottom);
        linesTab.Children.Add(lactions);
        var lhint = DialogKit.Hint("Chọn một hoặc nhiều tuyến (Ctrl / Shift) rồi bấm nút. Nháy đúp = phóng tới tuyến trên bản vẽ. Kéo sửa / xóa polyline tuyến trên bình đồ cũng được — mặt cắt cập nhật bằng \"Cập nhật MC\".");
        DockPanel.SetDock(lhint, Dock.Top);
        linesTab.Children.Add(lhint);
        // Extended selection allows Ctrl/Shift multi-select, which LineNames reports back.
        _lineGrid = new DataGrid
        {
            ItemsSource = _lines,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Extended,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        AddCol(_lineGrid, "TÊN", "Name", 80);
        AddCol(_lineGrid, "LÝ TRÌNH (m)", "Station", 90);
        AddCol(_lineGrid, "DÀI (m)", "Length", 70);
        AddCol(_lineGrid, "PHƯƠNG VỊ", "Azimuth", 80);
        AddCol(_lineGrid, "MẶT CẮT", "Drawn", 70);
        AddCol(_lineGrid, "KẾ HOẠCH", "Plan", 70);
        AddCol(_lineGrid, "NGUỒN", "Source", 0);
        // Double-clicking a line returns ZoomLine; the selected line is then available through
        // LineNames. As for the sets, a double-click on a header or the scrollbar returns nothing.
        _lineGrid.MouseDoubleClick += (_, e) => { if (_lineGrid.SelectedItem != null && ItemsControl.ContainerFromElement(_lineGrid, e.OriginalSource as DependencyObject) is DataGridRow) Finish(ManagerAction.ZoomLine); };
        linesTab.Children.Add(_lineGrid);
        _tabs.Items.Add(new TabItem { Header = "Tuyến", Content = linesTab });

        var paramsTab = new StackPanel { Margin = new Thickness(8) };
        paramsTab.Children.Add(DialogKit.Section("THÔNG SỐ HỆ"));
        paramsTab.Children.Add(_params);
        var pacts = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        pacts.Children.Add(NeedSet(SurveyDialogKit.Primary("Sửa thông số / dựng lại tuyến…", () => Finish(ManagerAction.EditSet))));
        paramsTab.Children.Add(pacts);
        paramsTab.Children.Add(DialogKit.Hint("Hệ theo trục: đổi khoảng cách, bề rộng, lý trình, cách đặt tên rồi dựng lại — tuyến cùng tên giữ kế hoạch vẽ trên mặt cắt, mặt cắt vẽ lại tại chỗ cũ. Kéo sửa polyline trục trên bình đồ rồi dựng lại thì tuyến đi theo trục mới. Nhóm tuyến lẻ: đổi tên nhóm, cách đặt tên tuyến mới, tỷ lệ."));
        _tabs.Items.Add(new TabItem { Header = "Thông số hệ", Content = paramsTab });

        var sectTab = new StackPanel { Margin = new Thickness(8) };
        sectTab.Children.Add(DialogKit.Section("MẶT CẮT & KHỐI LƯỢNG"));
        sectTab.Children.Add(_summary);
        var sacts = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        sacts.Children.Add(NeedSet(SurveyDialogKit.Primary("Vẽ mặt cắt…", () => Finish(ManagerAction.DrawSections))));
        sacts.Children.Add(NeedSet(GridKit.Btn("Cập nhật MC đã cũ", () => Finish(ManagerAction.UpdateStale))));
        sacts.Children.Add(NeedSet(GridKit.Btn("Phóng tới mặt cắt", () => Finish(ManagerAction.ZoomSections))));
        sacts.Children.Add(NeedSet(GridKit.Btn("Bảng tham số MC", () => Finish(ManagerAction.ParamTable))));
        sectTab.Children.Add(sacts);
        var sacts2 = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // These two buttons are not registered through NeedSet, so they stay usable with no set,
        // just like the step cards.
        sacts2.Children.Add(GridKit.Btn("Kế hoạch trên MC", () => Finish(ManagerAction.PlanOnSection)));
        sacts2.Children.Add(GridKit.Btn("Khối lượng (TIN)…", () => Finish(ManagerAction.Volume)));
        sectTab.Children.Add(sacts2);
        sectTab.Children.Add(DialogKit.Hint("\"Vẽ mặt cắt\" mở hộp chọn bề mặt trước / sau, trình bày, tờ in (khung theo khổ giấy như mẫu T9, ô diện tích, bảng chi tiết, bảng theo mức, Layout từng tờ). \"Cập nhật MC đã cũ\" vẽ lại tại chỗ các mặt cắt có tuyến / bề mặt / kế hoạch đã đổi."));
        _tabs.Items.Add(new TabItem { Header = "Mặt cắt & khối lượng", Content = sectTab });
        // Added last and without a dock side, so the tab control fills the space left after the
        // cards, the footer and the left panel; the order of adding children decides the layout.
        dock.Children.Add(_tabs);

        Content = dock;
        // Clamps the requested tab to the three existing tabs: 5 becomes 2, -1 becomes 0.
        _tabs.SelectedIndex = System.Math.Max(0, System.Math.Min(2, tab));
        // Falls back to the first set when no name matches, and to null when there are no sets.
        _setGrid.SelectedItem = _sets.FirstOrDefault(s => s.Name == select) ?? _sets.FirstOrDefault();
        // Called explicitly because with no sets the selection never changes, so SelectionChanged
        // would not fire and the empty-drawing text and disabled buttons would not be applied.
        ShowSet();
        // This must come after ShowSet, because only then does _lines hold the selected set's
        // lines to match against.
        if (line != null)
        {
            var l = _lines.FirstOrDefault(l => l.Name == line);
            if (l != null)
            {
                _lineGrid.SelectedItem = l;
                _lineGrid.ScrollIntoView(l);
            }
        }
    }

    /// <summary>
    /// Opens the dialog modally through the AutoCAD application and returns it after it closes, so
    /// the caller can read the chosen action and selection.
    /// </summary>
    public static SectionManagerDialog Show(List<ManagerSetRow> sets, ManagerSteps? steps, string? select, string? line, int tab, string status)
    {
        var dlg = new SectionManagerDialog(sets, steps, select, line, tab, status);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
        return dlg;
    }

    /// <summary>
    /// Builds the window with one sample set of two lines and step counts of two surfaces and one
    /// set, without showing it.
    /// </summary>
    internal static Window Build() => new SectionManagerDialog(
        new List<ManagerSetRow> { new() { Name = "Hệ tuyến 1", Kind = "theo trục", Count = 2, Lines = new() { new() { Name = "1" }, new() { Name = "2" } } } },
        new(2, 1, 0, 0, 0), null, null, 0, "");

    /// <summary>
    /// Returns the same button so registration can be chained inline while the button is being
    /// added to its panel.
    /// </summary>
    private Button NeedSet(Button b) { _needSet.Add(b); return b; }

    private static void AddCol(DataGrid g, string header, string prop, double width) =>
        g.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Binding = new System.Windows.Data.Binding(prop),
            Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star),
        });

    /// <summary>
    /// Adds one clickable workflow card to the grid; the card shows a check mark and the
    /// "Zaldelia.Ok" colour when done, and clicking it returns the card's action.
    /// </summary>
    private void Step(UniformGrid g, string title, bool done, string info, string tip, ManagerAction a)
    {
        var b = new Button
        {
            Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 6, 0),
            ToolTip = tip, HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        var p = new StackPanel();
        var t = new TextBlock { Text = (done ? "✓ " : "") + title, FontWeight = FontWeights.SemiBold };
        // Uses a resource reference rather than a fixed brush, so the colour comes from the theme
        // resources at runtime.
        t.SetResourceReference(TextBlock.ForegroundProperty, done ? "Zaldelia.Ok" : "Zaldelia.Text");
        p.Children.Add(t);
        p.Children.Add(DialogKit.Hint(info));
        b.Content = p;
        b.Click += (_, _) => Finish(a);
        g.Children.Add(b);
    }

    /// <summary>
    /// Brings the right-hand side in line with the current set selection; it runs on every
    /// selection change and once at the end of the constructor.
    /// </summary>
    private void ShowSet()
    {
        _lines.Clear();
        var s = _setGrid.SelectedItem as ManagerSetRow;
        // Enables the set-dependent buttons exactly when a set is selected.
        foreach (var b in _needSet) b.IsEnabled = s != null;
        if (s == null)
        {
            _params.Text = "Bản vẽ chưa có hệ tuyến. Bấm \"＋ Hệ theo trục…\" (tuyến vuông góc trục, cách đều) hoặc \"＋ Tuyến lẻ…\".";
            _summary.Text = "";
            return;
        }
        // The grid shows the set's own row objects, not copies.
        foreach (var l in s.Lines) _lines.Add(l);
        _params.Text = s.Params;
        _summary.Text = s.Summary;
    }

    /// <summary>
    /// Records the chosen action and closes the window.
    /// </summary>
    private void Finish(ManagerAction a)
    {
        Action = a;
        // Assigning DialogResult on a modal window closes it, so Action has to be set first to be
        // in place when the caller reads it.
        DialogResult = true;
    }
}
