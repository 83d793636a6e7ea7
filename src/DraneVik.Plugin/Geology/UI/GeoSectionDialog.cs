/*
 * Collects the options for drawing geological cross-sections in a modal WPF window and returns
 * them as a new style together with the chosen section set and lines. The constructor seeds every
 * control from the previous style. Its last step selects a set, which fires FillLines to fill the
 * tick grid for that set's lines. Show opens the window through AutoCAD and hands back whatever
 * Accept stored. Accept checks the numeric fields and requires at least one ticked line. Only then
 * does it build the result and close the window, so a cancelled or failed dialog yields null.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices.Core;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCheckBoxColumn = System.Windows.Controls.DataGridCheckBoxColumn;
using DataGridLength = System.Windows.Controls.DataGridLength;
using DataGridLengthUnitType = System.Windows.Controls.DataGridLengthUnitType;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using UserControl = System.Windows.Controls.UserControl;

namespace DraneVik.Plugin.Features.Geology.UI;

/// <summary>Hộp mặt cắt địa chất — tuyến lấy từ hệ tuyến thiết kế (ZALDELIA_LT_TUYEN / ZALDELIA_LT_TUYENLE); phóng đứng + chiếu lỗ khoan cong là ở Logic.</summary>
public sealed class GeoSectionDialog : Window
{
    /// <summary>
    /// Kept in the same order as the combo items built from it, so FillLines and Accept can index
    /// it directly with _set.SelectedIndex.
    /// </summary>
    private readonly IReadOnlyList<SectionSet> _sets;
    /// <summary>
    /// The previous style, used only to seed controls and to decide which lines start ticked;
    /// Accept builds a new style rather than changing this one.
    /// </summary>
    private readonly GeoSectionStyle _s;

    private readonly ComboBox _set = new() { MinWidth = 220 };
    private readonly ComboBox _surface = new() { MinWidth = 220 };
    /// <summary>
    /// These text boxes hold numbers in invariant format and are parsed and range-checked only in
    /// Accept.
    /// </summary>
    private readonly TextBox _offset = new();
    private readonly TextBox _grid = new();
    private readonly TextBox _vert = new();
    private readonly TextBox _cw = new();
    private readonly TextBox _cols = new();
    private readonly TextBox _dh = new();
    // Hai việc khác hẳn về độ chín: Faults/Exploration thì thuần vẽ (đã làm); còn tô/nối vách vẫn chỉ là bản nháp —
    // tick sẵn tự nối là tự dựng ranh giới mọi lớp cứng luôn, tưởng xong rồi thôi. Đưa hai tick đó xuống "Nâng cao".
    private readonly CheckBox _auto = new() { Content = "Tự nối vách / trụ vỉa giữa các lỗ khoan (bản nháp — thường để tắt, người làm tự vẽ SPLINE rồi Tô nham thạch)", Margin = new Thickness(0, 4, 0, 4) };
    private readonly CheckBox _drifts = new() { Content = "Vẽ đường lò Trắc địa ZALDELIA cắt qua tuyến, cho vỉa bao lấy lò", Margin = new Thickness(0, 4, 0, 4) };
    // Default OFF: on a second pass a bad synth would drag hand corrections back. Opt-in.
    private readonly CheckBox _reset = new() { Content = "Dựng lại vỉa từ lỗ khoan (bỏ đường vỉa đã chỉnh tay)", Margin = new Thickness(0, 4, 0, 4) };
    private readonly CheckBox _exp = new() { Content = "Chiếu hào, giếng thăm dò, điểm lộ vỉa (cùng khoảng cách) + vạch góc dốc biểu kiến", Margin = new Thickness(0, 4, 0, 4) };
    private readonly CheckBox _faults = new() { Content = "Vẽ đường đứt gãy của dự án (ZALDELIA_DC_DUTGAY) cắt qua tuyến — không nối vỉa / tô tự động qua đứt gãy", Margin = new Thickness(0, 4, 0, 4) };
    private readonly CheckBox _autoRocks = new() { Content = "Tô nham thạch tự động giữa các lỗ khoan (nối lớp cùng mã — bản nháp, thường để TẮT: nối ranh giới lớp là việc người làm)", Margin = new Thickness(0, 4, 0, 4) };
    private readonly CheckBox _planned = new() { Content = "Vẽ lỗ khoan phương án (nét đứt, không tô lớp)", Margin = new Thickness(0, 4, 0, 4) };
    /// <summary>
    /// Bound to the grid and rebuilt wholesale by FillLines whenever the selected set changes.
    /// </summary>
    private readonly ObservableCollection<LineRow> _rows = [];
    private readonly TextBlock _error = DlgUtil.Error();

    /// <summary>Bề mặt chọn được; không có lớp bề mặt địa hình thì lớp đặc biệt "không vẽ đường mặt đất".</summary>
    private GeoSectionDialog(IReadOnlyList<SectionSet> sets, IReadOnlyList<string> surfaces,
        GeoSectionStyle s, int holes, string project)
    {
        DialogKit.ApplyTheme(this, "Mặt cắt địa chất", 620);
        _sets = sets; _s = s;
        // Must be set before the set selection at the end of the constructor, because that
        // selection runs FillLines, which reads this flag.
        _cwAuto = !s.ColumnWidthSet;        // format này lưu "có lưu chiều rộng" thay vì tick "tự theo tỉ lệ"
        _set.ItemsSource = sets.Select(x => x.Name).ToList();
        _set.SelectionChanged += (_, _) => FillLines();
        // The no-surface entry always sits at index 0, which is why Accept treats SelectedIndex <=
        // 0 as no surface.
        _surface.ItemsSource = new[] { NoSurface }.Concat(surfaces).ToList();
        // A saved surface name that still exists wins; otherwise the sole surface is preselected
        // unless the style asked for none. Example: surfaces ["A"], Surface "", SurfaceNone false
        // gives "A"; two surfaces and no match give the no-surface entry.
        _surface.SelectedItem = surfaces.FirstOrDefault(x => x == s.Surface)
            ?? (s.SurfaceNone || surfaces.Count != 1 ? NoSurface : surfaces[0]);
        // Formatted with the invariant culture so the decimal separator is '.' whatever the system
        // locale, e.g. 2.5 shows as "2.5" and 10 as "10".
        _offset.Text = s.MaxOffset.ToString("0.##", Inv);
        _grid.Text = s.GridZ.ToString("0.##", Inv);
        _vert.Text = s.Vertical.ToString("0.##", Inv);
        _cw.Text = s.ColumnWidth.ToString("0.##", Inv);
        _cols.Text = s.Columns.ToString(Inv);
        _dh.Text = s.DriftHeight.ToString("0.##", Inv);
        _drifts.IsChecked = s.Drifts;
        _auto.IsChecked = s.AutoSeams;
        _exp.IsChecked = s.Exploration;
        _faults.IsChecked = s.Faults;
        _autoRocks.IsChecked = s.AutoRocks;
        _planned.IsChecked = s.PlannedHoles;

        // Fixed height keeps the form size stable however many lines a set has; longer lists
        // scroll inside the grid.
        var grid = new DataGrid
        {
            ItemsSource = _rows, AutoGenerateColumns = false, CanUserAddRows = false,
            CanUserDeleteRows = false, Height = 170,
            HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column,
        };
        // PropertyChanged makes each tick write LineRow.Use at once, so Accept sees the current
        // ticks without the cell edit being committed first.
        grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "VẼ", Width = 45,
            Binding = new System.Windows.Data.Binding(nameof(LineRow.Use))
            { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "TUYẾN", IsReadOnly = true, Binding = new System.Windows.Data.Binding(nameof(LineRow.Name)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
        });
        // Length is a preformatted string from FillLines, so this column shows text, not a number.
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "DÀI (m)", IsReadOnly = true, Binding = new System.Windows.Data.Binding(nameof(LineRow.Length)), Width = 90,
        });

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(DialogKit.Hint(
            $"{holes} lỗ khoan · dự án {project}. Tuyến lấy từ hệ tuyến ZALDELIA (ZALDELIA_LT_TUYEN / ZALDELIA_LT_TUYENLE); lỗ khoan cong chiếu theo quỹ đạo."));
        panel.Children.Add(DialogKit.Form(230, ("Hệ tuyến", _set)));
        panel.Children.Add(grid);
        panel.Children.Add(DialogKit.Form(230,
            ("Bề mặt địa hình", _surface),
            ("Lấy lỗ khoan cách tuyến ≤ (m)", _offset),
            ("Bước lưới / thước cao độ (m)", _grid),
            ("Phóng đứng (1 = tỷ lệ ngang bằng đứng)", _vert)));
        panel.Children.Add(_drifts);
        panel.Children.Add(_exp);
        panel.Children.Add(_faults);
        panel.Children.Add(_planned);
        // Widths, layout and the draft options sit in a collapsed Expander below the main form.
        var adv = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        adv.Children.Add(DialogKit.Form(230,
            ("Độ rộng cột thiết đồ (m)", _cw),
            ("Số mặt cắt mỗi hàng", _cols),
            ("Chiều cao lò vẽ trên mặt cắt (m)", _dh)));
        adv.Children.Add(_auto);
        adv.Children.Add(_autoRocks);
        adv.Children.Add(_reset);
        var advBox = new Expander { Header = "Nâng cao", Content = adv, IsExpanded = false, Margin = new Thickness(0, 6, 0, 2) };
        // A resource reference rather than a fixed brush, so the header colour follows the theme
        // resource.
        advBox.SetResourceReference(Control.ForegroundProperty, "Zaldelia.SubText");
        panel.Children.Add(advBox);
        panel.Children.Add(DialogKit.Hint(
            "Nối vỉa là nội suy địa chất: tự vẽ SPLINE vách / trụ (bắt điểm Node tại vách / trụ trên lỗ khoan), "
            + "rồi \"Tô nham thạch\" bấm vào trong vùng. Tuyến đã có mặt cắt ZALDELIA được vẽ lại đúng chỗ cũ (giữ vùng tô, đường vỉa đã có — không hỏi điểm); "
            + "tuyến mới mới hỏi điểm đặt (Enter = cạnh mặt cắt đã có). Đổi phóng đứng thì phải đặt lại."));
        panel.Children.Add(_error);
        var (ok, _, buttons) = DlgUtil.Buttons("Vẽ…");
        // Accept sets DialogResult only when every check passes, so invalid input leaves the
        // window open with the message shown.
        ok.Click += (_, _) => Accept();
        panel.Children.Add(buttons);
        Content = panel;
        // With no sets the index is -1 and the grid stays empty; otherwise the saved set is
        // chosen, and Max clamps a not-found -1 to 0. Example: sets [A, B] and saved set "C" give
        // index 0. This assignment runs last so FillLines sees every control already seeded.
        var first = sets.Count == 0 ? -1 : Math.Max(0, sets.ToList().FindIndex(x => x.Name == s.Set));
        _set.SelectedIndex = first;
    }

    /// <summary>Hệ tuyến, các tuyến được chọn và kiểu vẽ; null nếu hủy.</summary>
    public static (SectionSet Set, List<SectionLine> Lines, GeoSectionStyle Style)? Show(
        IReadOnlyList<SectionSet> sets, IReadOnlyList<string> surfaces, GeoSectionStyle s, int holes, string project)
    {
        // ShowModalWindow blocks until the window closes; _result stays null unless Accept
        // succeeded.
        var dlg = new GeoSectionDialog(sets, surfaces, s, holes, project);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
        return dlg._result;
    }

    private void FillLines()
    {
        // Cleared first so rows from the previously selected set never mix with the new ones.
        _rows.Clear();
        if (_set.SelectedIndex < 0)
            return;
        var sel = _sets[_set.SelectedIndex];
        // Same set as last time and some of its tuyến were drawn then: tick just those; otherwise tick all.
        var prev = sel.Name == _s.Set && _s.Lines.Count > 0 && sel.Lines.Any(l => _s.Lines.Contains(l.Name))
            ? new HashSet<string>(_s.Lines) : null;
        // Rows are listed by Station, which can differ from the order of sel.Lines that Accept
        // later returns.
        foreach (var l in sel.Lines.OrderBy(l => l.Station))
            _rows.Add(new LineRow
            {
                Name = l.Name,
                Use = prev == null || prev.Contains(l.Name),      // a different scale means other tuyến — re-tick all
                Length = GeoSection.Length(l.Xy()).ToString("0.0", Inv),
            });
        // Độ rộng cột chưa lưu trong kiểu vẽ: điền mặc định theo tỷ lệ của hệ tuyến.
        if (_cwAuto)
            _cw.Text = GeoSectionStyle.DefaultColumnWidth(sel.Scale).ToString("0.##", Inv);
    }

    private void Accept()
    {
        if (_set.SelectedIndex < 0) { _error.Text = "Chọn hệ tuyến."; return; }
        // Each field is parsed and then checked to be positive, and the columns field must be an
        // integer of at least 1; the first failure shows one shared message. Example: grid "0" or
        // columns "1.5" is rejected.
        if (!DialogKit.Num(_offset, out var off) || off <= 0 || !DialogKit.Num(_grid, out var grid) || grid <= 0
            || !DialogKit.Num(_vert, out var vert) || vert <= 0
            || !DialogKit.Num(_cw, out var cw) || cw <= 0 || !int.TryParse(_cols.Text.Trim(), out var cols) || cols < 1
            || !DialogKit.Num(_dh, out var dh) || dh <= 0)
        { _error.Text = "Khoảng cách, bước lưới, phóng đứng, độ rộng cột, chiều cao lò phải là số > 0; số mặt cắt mỗi hàng ≥ 1."; return; }
        var sel = _sets[_set.SelectedIndex];
        // Ticked names are matched back to sel.Lines, so the returned lines keep the set's own
        // order; if two lines share a name, ticking one returns both.
        var names = _rows.Where(r => r.Use).Select(r => r.Name).ToHashSet();
        var lines = sel.Lines.Where(l => names.Contains(l.Name)).ToList();
        if (lines.Count == 0) { _error.Text = "Tick ít nhất một tuyến."; return; }
        // Example: a scale default of 5 with 5 left in the box gives false, so next time the width
        // again follows the chosen set's scale; 6 gives true and the width is kept as typed.
        var widthSet = Math.Abs(cw - GeoSectionStyle.DefaultColumnWidth(sel.Scale)) > 1e-6;
        _result = (sel, lines, new GeoSectionStyle
        {
            MaxOffset = off, GridZ = grid, Vertical = vert, ColumnWidth = cw, ColumnWidthSet = widthSet,
            Columns = cols, DriftHeight = dh,
            Set = sel.Name, Lines = lines.Select(l => l.Name).ToList(),
            Surface = _surface.SelectedIndex <= 0 ? "" : _surface.SelectedItem as string ?? "", SurfaceNone = _surface.SelectedIndex <= 0,
            Drifts = _drifts.IsChecked == true, ResetSeams = _reset.IsChecked == true, AutoSeams = _auto.IsChecked == true,
            Exploration = _exp.IsChecked == true, Faults = _faults.IsChecked == true, AutoRocks = _autoRocks.IsChecked == true,
            PlannedHoles = _planned.IsChecked == true,
        });
        // Setting DialogResult closes the modal window; Show then returns the _result just stored.
        DialogResult = true;
    }

    private (SectionSet Set, List<SectionLine> Lines, GeoSectionStyle Style)? _result;
    // Độ rộng cột chưa lưu trong kiểu vẽ → điền theo tỷ lệ của hệ tuyến được chọn.
    private bool _cwAuto;
    /// <summary>
    /// Shown as the first surface choice; it is identified by its index, not by this text.
    /// </summary>
    private const string NoSurface = "(không vẽ đường mặt đất)";

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>One tuyến row; <c>Use</c> is the state that drives which tuyến get drawn.</summary>
    public sealed class LineRow
    {
        /// <summary>
        /// Defaults to ticked, though FillLines always sets it explicitly.
        /// </summary>
        public bool Use { get; set; } = true;
        public string Name { get; set; } = "";
        public string Length { get; set; } = "";
    }
}
