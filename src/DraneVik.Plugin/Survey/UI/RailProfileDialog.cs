/*
 * A modal WPF window that edits one rail profile project in place. The constructor builds three
 * tabs (peg data, design and checks, drawing style), and Fill copies the project into the
 * controls. Collect copies the controls back into the same project object, so every action that
 * reads the project calls it first. Compute then runs the project's own calculation, rebuilds the
 * result grid, summary and issue list, and publishes the check counts to the reference catalog.
 * Done validates, records the chosen action and closes the window, and Show hands that action back
 * only when the window closed with a true result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Reference;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>
/// Only Show can create this window, because the constructor is private; every button handler works
/// on the shared project field and the status text in the footer.
/// </summary>
public sealed class RailProfileDialog : System.Windows.Window
{
    /// <summary>
    /// Numbers written to cells and messages use a dot decimal separator whatever the Windows
    /// regional settings are.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly TabControl _tabs = new();
    /// <summary>
    /// Editable grid source holding raw cell text; nothing here is parsed until Collect passes the
    /// rows to RailProfile.FromCells.
    /// </summary>
    private readonly ObservableCollection<PegRow> _pegs = [];
    /// <summary>
    /// Result rows are cleared and rebuilt on every Compute, so editing them has no lasting effect.
    /// </summary>
    private readonly ObservableCollection<ResRow> _res = [];

    private readonly TextBox _name = new() { Width = 200 }, _title = new() { Width = 260 }, _date = new() { Width = 100 };
    private readonly TextBox _designH = new() { Width = 100 }, _designG = new() { Width = 300 };
    private readonly CheckBox _checkRail = new() { Content = "Kiểm độ dốc đỉnh ray trong khoảng", VerticalAlignment = System.Windows.VerticalAlignment.Center };
    private readonly TextBox _railMin = new() { Width = 50 }, _railMax = new() { Width = 50 }, _drainMin = new() { Width = 50 };
    /// <summary>
    /// The selected index is tied to the order of FlowNames: 0 is automatic, 1 is toward the last
    /// peg, 2 is toward the first; FillSettings and Collect convert it to DrainFlow 0, 1 or -1.
    /// </summary>
    private readonly ComboBox _flow = new() { Width = 220, ItemsSource = FlowNames };
    /// <summary>
    /// _summary and _issues sit on the check page; _status in the footer shows validation errors
    /// and the outcome of each file action.
    /// </summary>
    private readonly System.Windows.Controls.TextBlock _summary = GridKit.Summary(), _issues = GridKit.Summary(), _status = GridKit.Summary();

    private readonly TextBox _hScale = new() { Width = 70 }, _vScale = new() { Width = 70 }, _textMm = new() { Width = 50 };
    private readonly TextBox _valueMm = new() { Width = 50 }, _titleMm = new() { Width = 50 }, _rowMm = new() { Width = 50 };
    private readonly TextBox _labelMm = new() { Width = 50 }, _gridStep = new() { Width = 50 }, _tickStep = new() { Width = 50 };
    private readonly TextBox _numWidth = new() { Width = 50 };
    private readonly ComboBox _numFont = new() { Width = 170, IsEditable = true, ItemsSource = new[] { "isocp.shx", "romans.shx", "simplex.shx", "Times New Roman", "Arial" } };
    /// <summary>
    /// Filled by StylePage under fixed keys; FillSettings and Collect index those same keys
    /// directly, so a key renamed in one place throws KeyNotFoundException in the others.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _rows = [];
    private readonly CheckBox _arrows = new() { Content = "Ô độ dốc có mũi tên chiều dốc (bỏ = ghi dấu + / −)" };
    private readonly CheckBox _newInsert = new() { Content = "Chọn lại điểm chèn khi vẽ" };

    /// <summary>
    /// The caller's project object itself: every Collect writes into it, including calls made by
    /// tab switches before the user presses Cancel.
    /// </summary>
    private readonly RailProfileProject _p;
    /// <summary>
    /// Stays Close unless Done sets it just before DialogResult becomes true.
    /// </summary>
    private RailAction _action = RailAction.Close;

    private RailProfileDialog(RailProfileProject p)
    {
        DialogKit.ApplyTheme(this, $"Trắc dọc đỉnh ray – mặt cống — {p.Name}", 1060);
        // Manual sizing lets the fixed height apply, so a long peg list scrolls inside the grid.
        SizeToContent = System.Windows.SizeToContent.Manual;
        Height = 720;
        MinHeight = 500;
        ResizeMode = ResizeMode.CanResize;
        _p = p;

        _tabs.Items.Add(new TabItem { Header = "Số liệu cọc", Content = DataPage() });
        _tabs.Items.Add(new TabItem { Header = "Thiết kế & kiểm tra", Content = CheckPage() });
        _tabs.Items.Add(new TabItem { Header = "Trình bày", Content = StylePage() });
        // SelectionChanged is a routed event that also bubbles up from the grids and combo boxes
        // inside the tabs; the Source check makes only a real tab switch trigger a recompute.
        _tabs.SelectionChanged += (_, e) => { if (e.Source == _tabs) Compute(); };

        var head = GridKit.Wrap(DialogKit.Label("Hồ sơ "), _name, GridKit.Gap(16),
            DialogKit.Label("Tên lò (tiêu đề) "), _title, GridKit.Gap(16),
            DialogKit.Label("Ngày "), _date);
        head.Margin = new System.Windows.Thickness(0, 0, 0, 6);

        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 10, 0, 0) };
        // The reference window is attached under the same key that Compute publishes its live
        // checks to.
        bar.Children.Add(ReferenceWindow.Button(ReferenceWindow.Attach(this, "td.dinhray")));
        bar.Children.Add(GridKit.Btn("Tính lại", Compute));
        bar.Children.Add(GridKit.Btn("Xuất Excel…", Excel));
        var draw = DialogKit.Styled(new Button { Content = "Vẽ trắc dọc", Padding = new System.Windows.Thickness(16, 6, 16, 6), Margin = new System.Windows.Thickness(0, 0, 8, 0) }, "Zaldelia.Primary");
        draw.Click += (_, _) => Done(RailAction.Draw);
        bar.Children.Add(draw);
        bar.Children.Add(GridKit.Btn("Lưu và đóng", () => Done(RailAction.Close)));
        // IsCancel closes the modal window with a false result, so Show returns Close and no
        // dialog.
        bar.Children.Add(new Button { Content = "Hủy", IsCancel = true, Padding = new System.Windows.Thickness(16, 6, 16, 6) });

        var foot = new StackPanel();
        foot.Children.Add(_status);
        foot.Children.Add(bar);

        // The DockPanel fills its last child, so the tabs must be added after the docked header
        // and footer to take the remaining space.
        var panel = new DockPanel { Margin = new System.Windows.Thickness(12) };
        DockPanel.SetDock(head, System.Windows.Controls.Dock.Top);
        DockPanel.SetDock(foot, System.Windows.Controls.Dock.Bottom);
        panel.Children.Add(head);
        panel.Children.Add(foot);
        panel.Children.Add(_tabs);
        Content = panel;

        // Controls are filled at once, but the first Compute waits for Loaded so results appear
        // only after the window exists.
        Fill();
        Loaded += (_, _) => Compute();
    }

    public RailProfileProject Result => _p;
    /// <summary>
    /// Reflects the checkbox; when the project has no insertion point, Fill forces it checked and
    /// locks it.
    /// </summary>
    public bool NewInsert => _newInsert.IsChecked == true;

    /// <summary>
    /// Returns the dialog only when it closed with a true result; otherwise the tuple carries Close
    /// and a null dialog, which the caller must not touch.
    /// </summary>
    public static (RailAction action, RailProfileDialog dlg) Show(RailProfileProject p)
    {
        var dlg = new RailProfileDialog(p);
        return Application.ShowModalWindow(dlg) == true ? (dlg._action, dlg) : (RailAction.Close, null!);
    }

    // ---- trang số liệu: dán từ Excel, nhập tay ----
    private UIElement DataPage()
    {
        // "Clear all" asks for confirmation only when there is at least one row.
        var bar = GridKit.Wrap(
            GridKit.Btn("Mở tệp TXT / CSV…", OpenText),
            GridKit.Btn("Lưu ra tệp…", SaveText),
            GridKit.Btn("Lấy từ Excel…", OpenExcel),
            GridKit.Btn("Tạo Excel mẫu…", MakeTemplate),
            GridKit.Btn("Xóa hết", () => { if (_pegs.Count == 0 || Dialogs.Ask("Xóa hết các cọc?")) _pegs.Clear(); }));
        bar.Margin = new System.Windows.Thickness(0, 6, 0, 6);

        var grid = GridKit.Table(_pegs, false,
            ("TÊN CỌC", nameof(PegRow.Name), 90), ("LÝ TRÌNH (m)", nameof(PegRow.Chain), 100),
            ("KC LẺ (m)", nameof(PegRow.Step), 80), ("ĐỈNH RAY (m)", nameof(PegRow.Rail), 110),
            ("MẶT CỐNG (m)", nameof(PegRow.Drain), 110), ("NỀN (m)", nameof(PegRow.Floor), 100),
            ("GHI CHÚ", nameof(PegRow.Note), 0));
        // Lets several rows be selected at once.
        grid.SelectionMode = DataGridSelectionMode.Extended;
        return GridKit.Page(new StackPanel
        {
            Children =
            {
                DialogKit.Hint("Mỗi dòng một cọc thủy chuẩn theo chiều lý trình tăng. Ghi Lý trình (vd 125.5 hoặc Km0+125.5) hoặc Khoảng cách lẻ tới cọc trước. Ô trống = không đo (đường nối vượt qua cọc đó). Chép bảng trong Excel rồi bấm vào ô đầu và Ctrl+V để dán nhiều dòng."),
                bar,
            },
        }, grid);
    }

    // ---- trang thiết kế & kiểm tra ----
    private UIElement CheckPage()
    {
        var top = new StackPanel();
        top.Children.Add(DialogKit.Section("Thiết kế đỉnh ray (tuỳ chọn)"));
        // The grade box takes either one number for the whole line or "chain:grade" pairs
        // separated by semicolons; Collect checks the text with LongProfile.ParseGrades.
        top.Children.Add(DialogKit.Form(280,
            ("Cao độ đỉnh ray thiết kế tại cọc đầu (m)", _designH),
            ("Độ dốc thiết kế ‰ (dương = lên theo lý trình)", _designG)));
        top.Children.Add(GridKit.Wrap(
            GridKit.Btn("Đề xuất từ số liệu đo", Suggest),
            DialogKit.Hint("Một số = cả tuyến; nhiều đoạn: \"lý trình:‰\" cách nhau dấu chấm phẩy, vd \"0:4; 250:3\". Để trống cao độ = không có thiết kế.")));
        top.Children.Add(DialogKit.Section("Kiểm tra"));
        top.Children.Add(GridKit.Wrap(_checkRail, GridKit.Gap(6), _railMin, DialogKit.Label(" ‰ – "), _railMax, DialogKit.Label(" ‰ (trị tuyệt đối)")));
        top.Children.Add(GridKit.Wrap(DialogKit.Label("Nước trong cống chảy "), _flow,
            GridKit.Gap(16), DialogKit.Label("độ dốc cống tối thiểu theo chiều chảy "), _drainMin, DialogKit.Label(" ‰ (0 = chỉ báo dốc ngược / bằng)")));
        top.Children.Add(DialogKit.Hint("Mặc định 3‰ – 5‰ là đề xuất cho lò vận tải đường ray — sửa theo hộ chiếu / thiết kế được duyệt; thiết lập ghi lên bảng vẽ và Excel. Đoạn ray ngoài khoảng, đoạn cống dốc ngược hoặc bằng (nước không chảy) được tô đỏ."));
        top.Children.Add(_summary);

        var grid = GridKit.Table(_res, true, ("CỌC", nameof(ResRow.Name), 70), ("LÝ TRÌNH", nameof(ResRow.Chain), 80),
            ("KC LẺ", nameof(ResRow.Step), 66), ("ĐỈNH RAY", nameof(ResRow.Rail), 84), ("MẶT CỐNG", nameof(ResRow.Drain), 84),
            ("THIẾT KẾ", nameof(ResRow.Design), 84), ("NÂNG/HẠ mm", nameof(ResRow.Shift), 84),
            ("DỐC RAY ‰", nameof(ResRow.RailG), 78), ("DỐC CỐNG ‰", nameof(ResRow.DrainG), 84), ("KIỂM TRA", nameof(ResRow.Check), 0));
        var issues = new ScrollViewer { Content = _issues, MaxHeight = 120, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        return GridKit.Page(top, GridKit.Split(grid, issues, 3, 1));
    }

    /// <summary>
    /// All cells are strings so partly typed or invalid input survives editing. Cells returns them
    /// in the fixed order name, chain, step, rail, drain, floor, note, which is the order FromCells
    /// reads.
    /// </summary>
    public sealed class PegRow
    {
        public string Name { get; set; } = "";
        public string Chain { get; set; } = "";
        public string Step { get; set; } = "";
        public string Rail { get; set; } = "";
        public string Drain { get; set; } = "";
        public string Floor { get; set; } = "";
        public string Note { get; set; } = "";
        public string[] Cells() => [Name, Chain, Step, Rail, Drain, Floor, Note];
        /// <summary>
        /// Null values become blank cells and others keep up to three decimals, e.g. 125.5 becomes
        /// "125.5" and 12.34567 becomes "12.346", so an unmeasured level comes back as an empty
        /// cell.
        /// </summary>
        public static PegRow From(RailPeg p) => new()
        {
            Name = p.Name, Chain = N(p.Chain), Step = N(p.Step),
            Rail = N(p.Rail), Drain = N(p.Drain), Floor = N(p.Floor), Note = p.Note,
        };
    }

    /// <summary>
    /// Display-only text for one station, built once per Compute with init-only properties.
    /// </summary>
    public sealed class ResRow
    {
        public string Name { get; init; } = "";
        public string Chain { get; init; } = "";
        public string Step { get; init; } = "";
        public string Rail { get; init; } = "";
        public string Drain { get; init; } = "";
        public string Design { get; init; } = "";
        public string Shift { get; init; } = "";
        public string RailG { get; init; } = "";
        public string DrainG { get; init; } = "";
        public string Check { get; init; } = "";
    }

    // ---- trang trình bày ----
    private UIElement StylePage()
    {
        var cols = new WrapPanel { Margin = new System.Windows.Thickness(0, 4, 0, 8) };
        // Each key here must match the keys read by FillSettings and Collect; the array order sets
        // the order of the checkboxes on screen.
        foreach ((string key, string title) in new[]
        {
            ("Rail", "Cao độ đỉnh ray"), ("Drain", "Cao độ mặt cống"), ("Floor", "Cao độ nền"),
            ("Design", "Cao độ ray thiết kế"), ("Shift", "Nâng / hạ ray (mm)"), ("RailGrade", "Độ dốc đỉnh ray"),
            ("DrainGrade", "Độ dốc mặt cống"), ("Step", "Khoảng cách lẻ"), ("Chain", "Lý trình"),
            ("Name", "Tên cọc"), ("Note", "Ghi chú"),
        })
        {
            var c = new CheckBox { Content = title, Margin = new System.Windows.Thickness(0, 2, 16, 2), MinWidth = 200 };
            _rows[key] = c;
            cols.Children.Add(c);
        }

        var style = new StackPanel();
        style.Children.Add(DialogKit.Section("Hàng của bảng (từ trên xuống; hàng không có số liệu tự ẩn)"));
        style.Children.Add(cols);
        style.Children.Add(_arrows);
        style.Children.Add(DialogKit.Section("Tỉ lệ và kích thước (mm trên giấy)"));
        style.Children.Add(GridKit.Wrap(DialogKit.Label("Tỉ lệ ngang 1: "), _hScale,
            GridKit.Gap(12), DialogKit.Label("tỉ lệ đứng 1: "), _vScale,
            DialogKit.Hint("   vd 1:1000 / 1:100 = cao độ phóng đại 10 lần")));
        style.Children.Add(GridKit.Wrap(DialogKit.Label("Chữ tên hàng "), _textMm, GridKit.Gap(12),
            DialogKit.Label("chữ số liệu "), _valueMm, GridKit.Gap(12), DialogKit.Label("tiêu đề "), _titleMm,
            GridKit.Gap(12), DialogKit.Label("cao hàng "), _rowMm, GridKit.Gap(12), DialogKit.Label("rộng cột tên "), _labelMm));
        style.Children.Add(GridKit.Wrap(DialogKit.Label("Bước lưới cao độ (m, 0 = tự chọn) "), _gridStep, GridKit.Gap(12),
            DialogKit.Label("bước thước lý trình (m) "), _tickStep));
        style.Children.Add(GridKit.Wrap(DialogKit.Label("Font số liệu "), _numFont, GridKit.Gap(12),
            DialogKit.Label("hệ số rộng "), _numWidth));
        style.Children.Add(_newInsert);

        style.Children.Add(DialogKit.Section("Mẫu dùng chung"));
        style.Children.Add(GridKit.Wrap(GridKit.Btn("Lưu làm mẫu mặc định", SaveTemplate),
            GridKit.Btn("Xuất mẫu…", ExportTemplate), GridKit.Btn("Nhập mẫu…", ImportTemplate)));
        style.Children.Add(DialogKit.Hint("Mẫu gồm ngưỡng kiểm tra, chiều chảy cống, tỉ lệ, cỡ chữ, hàng bảng — trắc dọc đỉnh ray mới tự dùng mẫu mặc định. Xuất mẫu để cả phòng dùng chung."));
        return new ScrollViewer { Content = style, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
    }

    // ---- trường ↔ mô hình ----
    private void Fill()
    {
        _name.Text = _p.Name;
        _title.Text = _p.Title;
        _date.Text = _p.Date;
        _pegs.Clear();
        foreach (RailPeg p in _p.Pegs)
            _pegs.Add(PegRow.From(p));
        FillSettings();
        // A missing design start shows as an empty box, which Collect reads back as null.
        _designH.Text = _p.DesignStart is { } d ? DialogKit.F(d, 3) : "";
        _designG.Text = _p.DesignGrades;
        // With no stored insertion point the option is forced on and cannot be cleared; it can be
        // unchecked only once the project has a point.
        _newInsert.IsChecked = _p.Insert is null;
        _newInsert.IsEnabled = _p.Insert is not null;
    }

    private void FillSettings()
    {
        RailSettings s = _p.Settings;
        RailStyle t = s.Style;
        _checkRail.IsChecked = s.CheckRail;
        _railMin.Text = DialogKit.F(s.RailMin, 1);
        _railMax.Text = DialogKit.F(s.RailMax, 1);
        // Maps the sign of DrainFlow to the combo index: positive gives 1, negative gives 2, zero
        // gives 0; Collect applies the reverse mapping.
        _flow.SelectedIndex = s.DrainFlow > 0 ? 1 : s.DrainFlow < 0 ? 2 : 0;
        _drainMin.Text = DialogKit.F(s.DrainMin, 1);
        _rows["Rail"].IsChecked = t.RowRail;
        _rows["Drain"].IsChecked = t.RowDrain;
        _rows["Floor"].IsChecked = t.RowFloor;
        _rows["Design"].IsChecked = t.RowDesign;
        _rows["Shift"].IsChecked = t.RowShift;
        _rows["RailGrade"].IsChecked = t.RowRailGrade;
        _rows["DrainGrade"].IsChecked = t.RowDrainGrade;
        _rows["Step"].IsChecked = t.RowStep;
        _rows["Chain"].IsChecked = t.RowChain;
        _rows["Name"].IsChecked = t.RowName;
        _rows["Note"].IsChecked = t.RowNote;
        _arrows.IsChecked = t.Arrows;
        _hScale.Text = DialogKit.F(t.HScale, 0);
        _vScale.Text = DialogKit.F(t.VScale, 0);
        _textMm.Text = DialogKit.F(t.TextMm, 1);
        _valueMm.Text = DialogKit.F(t.ValueMm, 1);
        _titleMm.Text = DialogKit.F(t.TitleMm, 1);
        _rowMm.Text = DialogKit.F(t.RowMm, 1);
        _labelMm.Text = DialogKit.F(t.LabelMm, 1);
        _gridStep.Text = DialogKit.F(t.GridStep, 2);
        _tickStep.Text = DialogKit.F(t.TickStep, 1);
        _numFont.Text = t.NumberFont;
        _numWidth.Text = DialogKit.F(t.NumberWidth, 2);
    }

    /// <summary>
    /// Writes every field into the project even when validation fails, so after a false return the
    /// project holds fallback values. With pegsStrict false, rows that cannot be parsed are left
    /// out of Pegs without adding errors, so saving and exporting still work while the peg table is
    /// incomplete.
    /// </summary>
    private bool Collect(bool pegsStrict = true)
    {
        var err = new List<string>();
        if (_name.Text.Trim().Length == 0) err.Add("Chưa có tên hồ sơ.");
        _p.Name = _name.Text.Trim();
        _p.Title = _title.Text.Trim();
        _p.Date = _date.Text.Trim();
        var errs = new List<string>();
        // Pegs is replaced on every call with only the rows that parsed; their errors go to a
        // separate list.
        _p.Pegs = RailProfile.FromCells(_pegs.Select(r => r.Cells()), errs);
        if (pegsStrict) err.AddRange(errs);

        RailSettings s = _p.Settings;
        RailStyle t = s.Style;
        s.CheckRail = _checkRail.IsChecked == true;
        // A bad entry is reported and replaced by the range minimum, e.g. "abc" for the minimum
        // rail grade stores 0.
        s.RailMin = NumberInRange(_railMin, "Độ dốc ray nhỏ nhất", 0, 100, err);
        s.RailMax = NumberInRange(_railMax, "Độ dốc ray lớn nhất", 0, 200, err);
        // The order of the rail limits is enforced only while the rail check is on.
        if (s.CheckRail && s.RailMax < s.RailMin) err.Add("Độ dốc ray lớn nhất phải ≥ nhỏ nhất.");
        s.DrainFlow = _flow.SelectedIndex switch { 1 => 1, 2 => -1, _ => 0 };
        s.DrainMin = NumberInRange(_drainMin, "Độ dốc cống tối thiểu", 0, 100, err);
        t.RowRail = _rows["Rail"].IsChecked == true;
        t.RowDrain = _rows["Drain"].IsChecked == true;
        t.RowFloor = _rows["Floor"].IsChecked == true;
        t.RowDesign = _rows["Design"].IsChecked == true;
        t.RowShift = _rows["Shift"].IsChecked == true;
        t.RowRailGrade = _rows["RailGrade"].IsChecked == true;
        t.RowDrainGrade = _rows["DrainGrade"].IsChecked == true;
        t.RowStep = _rows["Step"].IsChecked == true;
        t.RowChain = _rows["Chain"].IsChecked == true;
        t.RowName = _rows["Name"].IsChecked == true;
        t.RowNote = _rows["Note"].IsChecked == true;
        t.Arrows = _arrows.IsChecked == true;
        t.HScale = NumberInRange(_hScale, "Tỉ lệ ngang", 50, 50000, err);
        t.VScale = NumberInRange(_vScale, "Tỉ lệ đứng", 5, 50000, err);
        t.TextMm = NumberInRange(_textMm, "Chữ tên hàng", 0.5, 20, err);
        t.ValueMm = NumberInRange(_valueMm, "Chữ số liệu", 0.5, 20, err);
        t.TitleMm = NumberInRange(_titleMm, "Chữ tiêu đề", 0.5, 50, err);
        t.RowMm = NumberInRange(_rowMm, "Cao hàng", 3, 100, err);
        t.LabelMm = NumberInRange(_labelMm, "Rộng cột tên", 10, 300, err);
        t.GridStep = NumberInRange(_gridStep, "Bước lưới cao độ", 0, 500, err);
        t.TickStep = NumberInRange(_tickStep, "Bước thước lý trình", 1, 1000, err);
        // An empty font entry falls back to isocp.shx.
        t.NumberFont = _numFont.Text.Trim().Length > 0 ? _numFont.Text.Trim() : "isocp.shx";
        t.NumberWidth = NumberInRange(_numWidth, "Hệ số rộng font số liệu", 0.3, 2, err);

        // An empty box clears the design; a non-numeric entry adds an error and leaves the earlier
        // DesignStart in place.
        if (_designH.Text.Trim().Length == 0) _p.DesignStart = null;
        else if (DialogKit.Num(_designH, out double h)) _p.DesignStart = h;
        else err.Add("Cao độ thiết kế đầu không phải số.");
        _p.DesignGrades = _designG.Text.Trim();
        // Called here only so that errors in the grade text are added to the error list.
        LongProfile.ParseGrades(_p.DesignGrades, err);

        if (err.Count > 0)
        {
            // At most eight messages are shown; with 11 errors the status shows eight lines and
            // then "… và 3 lỗi khác.".
            _status.Text = string.Join("\n", err.Take(8)) + (err.Count > 8 ? $"\n… và {err.Count - 8} lỗi khác." : "");
            return false;
        }
        _status.Text = "";
        return true;
    }

    /// <summary>
    /// Accepts the inclusive range min..max and returns min on failure, so the setting always gets
    /// an in-range value. For example, "20" for the horizontal scale (50–50000) adds an error and
    /// returns 50. The bounds in the message are formatted with the current culture.
    /// </summary>
    private static double NumberInRange(TextBox t, string what, double min, double max, List<string> err)
    {
        if (DialogKit.Num(t, out double v) && v >= min && v <= max) return v;
        err.Add(string.Format("{0} phải là số trong khoảng {1} – {2}.", what, min, max));
        return min;
    }

    /// <summary>
    /// Runs after each tab switch, after "Tính lại", and after every import or suggestion.
    /// </summary>
    private void Compute()
    {
        // On invalid input the previous results stay on screen, and Collect has already written
        // the error list to the status.
        if (!Collect()) return;
        var err = new List<string>();
        // Calculation errors are kept apart from the result's own issues and listed ahead of them
        // in the issue panel.
        RailResult r = _p.Compute(err);
        _res.Clear();
        // Groups the messages of failing segments from both lines by their end station. A rail
        // segment and a drain segment that both fail from station 2 to 3 are joined with "; " on
        // row 3.
        var checks = r.Segments.Where(x => x.Bad).GroupBy(x => x.To).ToDictionary(g => g.Key, g => g.Select(x => x.Message).ToList());
        for (int i = 0; i < r.Stations.Count; i++)
        {
            RailStation s = r.Stations[i];
            _res.Add(new ResRow
            {
                Name = s.Name, Chain = DialogKit.F(s.Chain, 3), Step = i > 0 ? DialogKit.F(s.Step, 3) : "",
                Rail = N3(s.Peg.Rail), Drain = N3(s.Peg.Drain), Design = N3(s.Design),
                Shift = s.Shift is { } sh ? RailProfile.ShiftText(sh) : "",
                RailG = Grade(RailLine.Rail, i), DrainG = Grade(RailLine.Drain, i),
                Check = checks.TryGetValue(i, out List<string> m) ? string.Join("; ", m) : "",
            });
        }

        // Finds the segment of the given line that ends at station i. The cell stays empty for the
        // first station and for stations no segment ends at, such as an unmeasured peg the line
        // skips over; failing segments get " ✗".
        string Grade(RailLine line, int i)
        {
            RailSegment? s = r.Of(line).FirstOrDefault(x => x.To == i);
            return s is null ? "" : RailProfile.GradeText(s.Grade, true) + (s.Bad ? " ✗" : "");
        }

        // A positive Flow means water runs toward the last peg, a negative one toward the first,
        // and zero leaves the direction undetermined.
        string flow = r.Flow > 0 ? "về cọc cuối" : r.Flow < 0 ? "về cọc đầu" : "chưa xác định";
        // Shifts are in metres, so the absolute value is multiplied by 1000. For shifts of -0.012
        // and 0.008 the summary shows 12 mm, and DefaultIfEmpty gives 0 when no station has a
        // shift.
        _summary.Text = $"{r.Stations.Count} cọc, dài {r.Length:0.000} m · nước trong cống chảy {flow} · vi phạm: {r.BadRail} đoạn ray, {r.BadDrain} đoạn cống"
            + (r.HasDesign ? $" · nâng / hạ lớn nhất {r.Stations.Where(x => x.Shift.HasValue).Select(x => Math.Abs(x.Shift!.Value) * 1_000).DefaultIfEmpty(0).Max():0} mm" : "") + ".";

        List<string> all = [.. err, .. r.Issues];
        _issues.Text = all.Count == 0 ? "Kiểm tra: đạt — không có điều cần xem lại." : "Cần xem lại:\n" + string.Join("\n", all.Select(x => "• " + x));

        var settings = _p.Settings;
        // The rail check is published only while it is enabled, and the drain check only when a
        // drain segment exists; each passes when its count is zero.
        List<RefLive> live = [];
        if (settings.CheckRail)
            live.Add(new RefLive("Đoạn ray ngoài ngưỡng độ dốc", r.BadRail.ToString(Inv),
                $"{RailProfile.Fmt(settings.RailMin)}‰ ≤ |i| ≤ {RailProfile.Fmt(settings.RailMax)}‰ → 0 đoạn", r.BadRail == 0, "Thiết lập"));
        if (r.Of(RailLine.Drain).Any())
            live.Add(new RefLive("Đoạn cống bằng / dốc ngược", r.BadDrain.ToString(Inv), "0 đoạn", r.BadDrain == 0, "Thiết lập"));
        RefCatalog.Publish("td.dinhray", _p.Name, live, [_summary.Text]);
    }

    /// <summary>bấm Đề xuất: điền cao độ + độ dốc của đường thẳng sát đỉnh ray đo rồi tính lại — người dùng vẫn sửa được ô tuỳ ý.</summary>
    private void Suggest()
    {
        if (!Collect()) return;
        // The project is computed without an error list just to get stations; a null suggestion,
        // which this message links to fewer than two rail levels, leaves the design boxes
        // unchanged.
        if (RailProfile.SuggestDesign(_p.Compute(null).Stations, _p.Settings) is not var (start, grade))
        { _status.Text = "Cần ít nhất 2 cọc có cao độ đỉnh ray để đề xuất thiết kế."; return; }
        _designH.Text = DialogKit.F(start, 3);
        // One decimal in invariant culture, so Collect and ParseGrades read the number straight
        // back.
        _designG.Text = grade.ToString("0.0", Inv);
        // Compute runs Collect again, which moves the suggested values from the boxes into the
        // project. It also clears the status on success, so the message is set afterwards.
        Compute();
        _status.Text = $"Đề xuất: đường thẳng sát số liệu nhất, độ dốc {grade:0.0}‰ (kẹp vào ngưỡng kiểm tra nếu vượt), cao độ đầu {start:0.000} m — sửa được.";
    }

    /// <summary>
    /// Replaces all rows, recomputes, and only then writes the status, because Compute would
    /// otherwise clear it. The count covers the pegs read; skipped lines are counted from err, and
    /// the first one is quoted.
    /// </summary>
    private void SetPegs(List<RailPeg> pegs, List<string> err, string src)
    {
        _pegs.Clear();
        foreach (RailPeg p in pegs) _pegs.Add(PegRow.From(p));
        Compute();
        _status.Text = $"Đã đọc {pegs.Count} cọc từ {src}" + (err.Count > 0 ? $" — bỏ {err.Count} dòng lỗi, vd {err[0]}" : ".");
    }

    private void OpenText()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Mở số liệu cọc (TXT / CSV)", Filter = "Số liệu cọc (*.txt;*.csv)|*.txt;*.csv|Tất cả (*.*)|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        // Only input, file and permission errors are turned into a status message; any other
        // exception propagates.
        try { var err = new List<string>(); SetPegs(RailProfileService.ReadText(dlg.FileName, err), err, Path.GetFileName(dlg.FileName)); }
        catch (Exception ex) when (ex is UserException or IOException or UnauthorizedAccessException) { _status.Text = ex.Message; }
    }

    private void SaveText()
    {
        // The result is ignored: the file gets whatever pegs parsed, even if other fields are
        // invalid.
        Collect(pegsStrict: false);
        var dlg = new Microsoft.Win32.SaveFileDialog { Title = "Lưu số liệu cọc", FileName = "Đỉnh ray " + _p.Name, Filter = "Tệp chữ Tab (*.txt)|*.txt|CSV dấu phẩy (*.csv)|*.csv" };
        if (dlg.ShowDialog(this) != true) return;
        try { RailProfileService.WriteText(dlg.FileName, _p.Pegs); _status.Text = $"Đã lưu {_p.Pegs.Count} cọc ra {Path.GetFileName(dlg.FileName)}."; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _status.Text = "Không ghi được tệp (đang mở?): " + ex.Message; }
    }

    private void OpenExcel()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Lấy số liệu cọc từ Excel (mẫu ZALDELIA)", Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog(this) != true) return;
        try { var err = new List<string>(); SetPegs(RailProfileService.ReadExcel(dlg.FileName, err), err, Path.GetFileName(dlg.FileName)); }
        catch (Exception ex) when (ex is UserException or IOException or InvalidDataException or UnauthorizedAccessException) { _status.Text = "Không đọc được Excel: " + ex.Message; }
    }

    private void MakeTemplate()
    {
        // The current parsable pegs are written into the new workbook along with its layout.
        Collect(pegsStrict: false);
        var dlg = new Microsoft.Win32.SaveFileDialog { Title = "Tạo Excel mẫu nhập số liệu cọc", FileName = "Mẫu số liệu đỉnh ray", Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog(this) != true) return;
        try { RailProfileService.WriteTemplate(dlg.FileName, _p.Pegs); _status.Text = "Đã tạo " + Path.GetFileName(dlg.FileName) + " — nhập số liệu vào trang \"Số liệu cọc\" rồi bấm \"Lấy từ Excel…\"."; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _status.Text = "Không ghi được tệp (đang mở trong Excel?): " + ex.Message; }
    }

    private void Excel()
    {
        // A full check, peg errors included, must pass before export; only UserException is shown
        // as a message.
        if (!Collect()) return;
        try { RailProfileService.SaveExcel(_p); _status.Text = "Đã xuất Excel."; }
        catch (UserException ex) { _status.Text = ex.Message; }
    }

    private void SaveTemplate()
    {
        // Peg errors do not block saving the template, but invalid settings do, so no out-of-range
        // values are stored as the default.
        if (!Collect(pegsStrict: false)) return;
        SettingsStore.Save("dinhray-mau", _p.Settings);
        _status.Text = "Đã lưu làm mẫu mặc định — trắc dọc đỉnh ray mới sẽ dùng mẫu này.";
    }

    private void ExportTemplate()
    {
        if (!Collect(pegsStrict: false)) return;
        var dlg = new Microsoft.Win32.SaveFileDialog { Title = "Xuất mẫu trắc dọc đỉnh ray", FileName = "Mẫu trắc dọc đỉnh ray", Filter = "Mẫu ZALDELIA (*.json)|*.json" };
        if (dlg.ShowDialog(this) != true) return;
        // Only the settings object is written, not pegs or design data.
        try { File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(_p.Settings, Json)); _status.Text = "Đã xuất mẫu " + Path.GetFileName(dlg.FileName); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _status.Text = "Không ghi được: " + ex.Message; }
    }

    private void ImportTemplate()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Nhập mẫu trắc dọc đỉnh ray", Filter = "Mẫu ZALDELIA (*.json)|*.json" };
        if (dlg.ShowDialog(this) != true) return;
        // The imported object replaces Settings as a whole. FillSettings shows it, and Compute's
        // Collect then runs it through the same range checks, so out-of-range values appear as
        // errors. A JSON literal null is turned into a JsonException so it reaches the same catch.
        try { _p.Settings = JsonSerializer.Deserialize<RailSettings>(File.ReadAllText(dlg.FileName)) ?? throw new JsonException("tệp trống"); FillSettings(); Compute(); _status.Text = "Đã áp dụng mẫu " + Path.GetFileName(dlg.FileName) + " (bấm Lưu làm mẫu mặc định để dùng cho trắc dọc mới)."; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { _status.Text = "Mẫu không đọc được: " + ex.Message; }
    }

    /// <summary>
    /// Closing only needs Collect to pass. Drawing also needs a calculation without errors and at
    /// least two stations, otherwise the window stays open with a message.
    /// </summary>
    private void Done(RailAction a)
    {
        if (!Collect()) return;
        if (a == RailAction.Draw)
        {
            var errs = new List<string>();
            RailResult r = _p.Compute(errs);
            // Only the first six calculation errors are listed.
            if (errs.Count > 0) { _status.Text = string.Join("\n", errs.Take(6)); return; }
            if (r.Stations.Count < 2) { _status.Text = "Cần ít nhất 2 cọc có lý trình để vẽ trắc dọc."; return; }
        }
        _action = a;
        // Setting DialogResult on a modal window closes it, and Show then returns the stored
        // action.
        DialogResult = true;
    }

    /// <summary>
    /// N drops trailing zeros and N3 always shows three decimals, e.g. 100.5 gives "100.5" and
    /// "100.500"; both return an empty string for null.
    /// </summary>
    private static string N(double? v) => v is { } x ? x.ToString("0.###", Inv) : "";
    private static string N3(double? v) => v is { } x ? x.ToString("0.000", Inv) : "";
    /// <summary>
    /// The order of these entries is the index mapping used by FillSettings and Collect, so
    /// reordering them changes the meaning of stored DrainFlow values.
    /// </summary>
    private static readonly string[] FlowNames = ["Tự động (về phía cống thấp)", "Về phía cọc cuối", "Về phía cọc đầu"];
}
