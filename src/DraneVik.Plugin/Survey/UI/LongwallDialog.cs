/*
 * Edits longwall faces and their surveys in a modal WPF window that works on a JSON deep copy of
 * the caller's faces, and returns that copy only when the user saves or draws. Load copies the
 * current face and survey into the input controls, and Commit writes them back. Switching face or
 * survey, importing, exporting and calculating all commit first, so typed values stay on the item
 * being left. The shared _loading flag is raised while code fills the controls, so selection and
 * tab events do not commit half-filled inputs. Compute passes the committed survey to
 * Longwall.Compute and fills the result table, summary and issue list; Excel export and drawing
 * stop unless it returns a valid result. File reads and writes run through Guard, which shows user
 * and I/O errors on the status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices.Core;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.UI;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>
/// Trắc dọc lò chợ: số liệu đo (điểm từ đầu chợ đến cuối chợ: tên, khoảng cách, nền, góc dốc, chiều cao khấu,
/// ghi chú đứt gãy), bảng kết quả và kiểm tra, trình bày khi vẽ. Lò có nhiều lần đo theo thời gian;
/// số liệu đọc / ghi bằng tệp txt / csv hoặc Excel. Bấm Lưu / Vẽ thì trả kết quả cho nơi gọi.
/// </summary>
public sealed class LongwallDialog : Window
{
    /// <summary>
    /// Invariant culture for numbers written into the inputs and result cells, so a value such as
    /// 2.5 shows with a point whatever the Windows regional setting.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Display-only row of the result table. Every value is pre-formatted text built in Compute, so
    /// a blank cell means the value does not exist for that station, not that it is zero.
    /// </summary>
    public sealed class ResRow
    {
        public string Name { get; init; } = "";
        public string Step { get; init; } = "";
        public string Chain { get; init; } = "";
        public string StepH { get; init; } = "";
        public string ChainH { get; init; } = "";
        public string Floor { get; init; } = "";
        public string Height { get; init; } = "";
        public string Roof { get; init; } = "";
        public string Angle { get; init; } = "";
        public string Note { get; init; } = "";
    }

    /// <summary>
    /// Sentinel labels added after the real entries in the two combo boxes. Choosing one gives an
    /// index equal to the list count, which the change handlers treat as a request to create a new
    /// face or survey.
    /// </summary>
    private const string NewFace = "(lò chợ mới)";
    private const string NewSurvey = "(lần đo mới)";

    /// <summary>
    /// Working copy of all faces, owned by this window and returned whole in the result.
    /// </summary>
    readonly List<LongwallFace> _faces;
    /// <summary>
    /// The face and survey whose values the inputs currently show; Commit writes into them and Load
    /// reads from them.
    /// </summary>
    LongwallFace _face;
    LongwallSurvey _survey;
    /// <summary>
    /// Raised while code fills the controls, so the SelectionChanged handlers and the tab handler
    /// skip their Commit and Compute. Without it, filling the combo boxes would commit empty or
    /// stale inputs into the model.
    /// </summary>
    bool _loading;
    /// <summary>
    /// Stays null unless Done passes its checks; Show returns it, so Cancel or closing the window
    /// yields null.
    /// </summary>
    LongwallDialogResult? _result;

    readonly ComboBox _faceBox = new() { Width = 230 };
    readonly ComboBox _surveyBox = new() { Width = 150 };
    readonly TabControl _tabs = new();
    readonly TextBox _name = new() { Width = 230 }, _seam = new() { Width = 120 }, _date = new() { Width = 110 },
        _head = new() { Width = 230 }, _tail = new() { Width = 230 }, _design = new() { Width = 90 };
    /// <summary>
    /// Each radio pair maps to one boolean of the survey (slope distance, cumulative chainage,
    /// height normal to the seam); the GroupName keeps the pairs independent.
    /// </summary>
    readonly RadioButton _distSlope = new() { Content = "Nghiêng (theo nền chợ)", Margin = new Thickness(0, 0, 14, 0), GroupName = "lcd" }, _distHor = new() { Content = "Bằng", Margin = new Thickness(0, 0, 14, 0), GroupName = "lcd" };
    readonly RadioButton _cum = new() { Content = "Cộng dồn từ đầu chợ", Margin = new Thickness(0, 0, 14, 0), GroupName = "lcc" }, _step = new() { Content = "Lẻ từ điểm trước", Margin = new Thickness(0, 0, 14, 0), GroupName = "lcc" };
    readonly RadioButton _hNormal = new() { Content = "Vuông góc vỉa (nóc = nền + m / cos α)", Margin = new Thickness(0, 0, 14, 0), GroupName = "lch" }, _hVert = new() { Content = "Thẳng đứng (nóc = nền + m)", Margin = new Thickness(0, 0, 14, 0), GroupName = "lch" };
    /// <summary>
    /// Editable copy of the survey rows, bound to the input table; Commit drops empty rows and
    /// trims the rest before storing them.
    /// </summary>
    readonly ObservableCollection<LongwallRow> _rows = [];
    readonly ObservableCollection<ResRow> _res = [];
    readonly TextBlock _summary = GridKit.Summary(), _issues = GridKit.Summary(), _status = GridKit.Summary();
    readonly TextBox _hScale = new() { Width = 70 }, _vScale = new() { Width = 70 }, _grid = new() { Width = 60 },
        _textMm = new() { Width = 50 }, _valueMm = new() { Width = 50 }, _titleMm = new() { Width = 50 },
        _rowMm = new() { Width = 50 }, _labelMm = new() { Width = 50 }, _numWidth = new() { Width = 50 },
        _coalScale = new() { Width = 60 }, _gateW = new() { Width = 50 }, _gateH = new() { Width = 50 };
    /// <summary>
    /// Editable combos: the lists are only suggestions, and any font or hatch pattern name typed in
    /// is taken through Text.
    /// </summary>
    readonly ComboBox _numFont = new() { Width = 170, IsEditable = true, ItemsSource = new[] { "isocp.shx", "romans.shx", "simplex.shx", "Times New Roman", "Arial" } };
    readonly ComboBox _coal = new() { Width = 120, IsEditable = true, ItemsSource = new[] { "SOLID", "ANSI31", "ANSI37", "AR-CONC" } };
    readonly CheckBox _rowRoof = new() { Content = "Hàng cao độ nóc" }, _rowHor = new() { Content = "Hàng khoảng cách bằng cộng dồn" };
    readonly CheckBox _newInsert = new() { Content = "Chọn lại điểm chèn khi vẽ" };

    /// <summary>
    /// Picks the face by id, falling back to the face whose newest survey was saved last. Picks the
    /// survey by id, falling back to that face's most recently saved survey. A missing face or
    /// survey is created first, so both fields get a value.
    /// </summary>
    private LongwallDialog(List<LongwallFace> faces, string? faceId, string? surveyId)
    {
        DialogKit.ApplyTheme(this, "Trắc dọc lò chợ", 1040);
        SizeToContent = SizeToContent.Manual;
        Height = 780;
        MinHeight = 560;
        ResizeMode = ResizeMode.CanResize;
        _faces = faces;
        if (_faces.Count == 0) _faces.Add(CreateFace(null));
        // DefaultIfEmpty lets a face without surveys take part in the ordering with the default
        // Saved value, so Max never sees an empty sequence.
        _face = _faces.FirstOrDefault(f => f.Id == faceId) ?? _faces.OrderByDescending(f => f.Surveys.Select(s => s.Saved).DefaultIfEmpty().Max()).First();
        if (_face.Surveys.Count == 0) _face.Surveys.Add(new LongwallSurvey());
        _survey = _face.Surveys.FirstOrDefault(s => s.Id == surveyId) ?? _face.Surveys.OrderByDescending(s => s.Saved).First();

        _faceBox.SelectionChanged += (_, _) => FaceChanged();
        _surveyBox.SelectionChanged += (_, _) => SurveyChanged();
        var deleteSurvey = GridKit.Btn("Xóa lần đo", DeleteSurvey);
        deleteSurvey.ToolTip = "Xóa lần đo đang chọn khỏi bản vẽ (cả hình đã vẽ) khi bấm Lưu / Vẽ.";
        var pickRow = GridKit.Wrap(
            DialogKit.Label("Lò chợ "), _faceBox, GridKit.Gap(16),
            DialogKit.Label("Lần đo "), _surveyBox, GridKit.Gap(8), deleteSurvey);
        pickRow.Margin = new Thickness(0, 0, 0, 6);

        _tabs.Items.Add(new TabItem { Header = "Số liệu đo", Content = DataPage() });
        _tabs.Items.Add(new TabItem { Header = "Kết quả & kiểm tra", Content = ResultPage() });
        _tabs.Items.Add(new TabItem { Header = "Trình bày", Content = StylePage() });
        // SelectionChanged bubbles up from combo boxes and tables inside the tab pages, so only
        // events raised by the tab control itself trigger a recalculation. Every real tab switch
        // refreshes the results from the current inputs.
        _tabs.SelectionChanged += (_, e) => { if (!_loading && e.Source == _tabs) Compute(); };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        buttons.Children.Add(ReferenceWindow.Button(ReferenceWindow.Attach(this, "td.locho")));
        // Switching to the result tab already recomputes through the tab handler, but no event
        // fires when that tab is already selected, so Compute is also called directly.
        buttons.Children.Add(GridKit.Btn("Tính lại", () => { _tabs.SelectedIndex = 1; Compute(); }));
        buttons.Children.Add(GridKit.Btn("Xuất Excel…", Excel));
        var draw = DialogKit.Styled(new Button
        {
            Content = "Vẽ trắc dọc",
            Padding = new Thickness(16, 6, 16, 6),
            Margin = new Thickness(0, 0, 8, 0),
        }, "Zaldelia.Primary");
        draw.Click += (_, _) => Done(LongwallAction.Draw);
        buttons.Children.Add(draw);
        buttons.Children.Add(GridKit.Btn("Lưu và đóng", () => Done(LongwallAction.Save)));
        // IsCancel closes the window on Esc or click without touching _result, so Show returns
        // null.
        buttons.Children.Add(new Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });

        var bottom = new StackPanel();
        bottom.Children.Add(_status);
        bottom.Children.Add(buttons);

        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(pickRow, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(pickRow);
        root.Children.Add(bottom);
        root.Children.Add(_tabs);
        Content = root;

        // Order matters: the combo boxes are filled under _loading before Load copies the chosen
        // face and survey into the inputs and runs the first Compute.
        RefreshBoxes();
        Load();
    }

    /// <summary>Mở hộp thoại trên bản sao của danh sách lò chợ; trả kết quả Lưu / Vẽ cho nơi gọi, hoặc null nếu hủy.</summary>
    public static LongwallDialogResult? Show(IReadOnlyList<LongwallFace> faces, string? faceId, string? surveyId)
    {
        // Deep copy by a JSON round trip: edits made in the dialog touch only the copy, so
        // cancelling leaves the caller's faces unchanged. Only what System.Text.Json serializes is
        // carried across.
        var copy = faces.Select(f => JsonSerializer.Deserialize<LongwallFace>(JsonSerializer.Serialize(f))!).ToList();
        var window = new LongwallDialog(copy, faceId, surveyId);
        // Blocks until the window closes; _result is set only by Done.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(window);
        return window._result;
    }

    // ===== Lò chợ / lần đo ===================================================

    private LongwallFace CreateFace(LongwallFace? like)
    {
        // Builds a face with one empty survey and a name not yet used, ignoring case. For example,
        // with "Lò chợ mới" and "Lò chợ mới (2)" taken, the loop tries (2) and settles on "Lò chợ
        // mới (3)".
        var f = new LongwallFace { Name = "Lò chợ mới" };
        // The style is cloned through JSON rather than shared, so later edits to the new face's
        // presentation do not change the face it was modelled on.
        if (like is not null) f.Style = JsonSerializer.Deserialize<LongwallStyle>(JsonSerializer.Serialize(like.Style))!;
        var taken = new HashSet<string>(_faces.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
        for (int n = 2; taken.Contains(f.Name); n++) f.Name = $"Lò chợ mới ({n})";
        f.Surveys.Add(new LongwallSurvey());
        return f;
    }

    // ===== Thẻ 1: Số liệu đo (các điểm + có thể đọc file) =====

    private UIElement DataPage()
    {
        // Two equal star columns put the face details on the left and the gate names and design
        // length on the right.
        var info = new Grid();
        info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = DialogKit.Form(150, ("Tên lò chợ", _name), ("Vỉa", _seam), ("Ngày đo", _date));
        var right = DialogKit.Form(190, ("Lò đầu chợ (vận tải, dưới)", _head), ("Lò cuối chợ (thông gió, trên)", _tail), ("Chiều dài chợ thiết kế (m)", _design));
        Grid.SetColumn(right, 1);
        info.Children.Add(left);
        info.Children.Add(right);

        var bar = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        bar.Children.Add(info);
        bar.Children.Add(GridKit.Wrap(
            DialogKit.Label("Khoảng cách: "), _distSlope, _distHor, GridKit.Gap(10), _cum, _step));
        bar.Children.Add(GridKit.Wrap(DialogKit.Label("Chiều cao khấu đo: "), _hNormal, _hVert));
        bar.Children.Add(GridKit.Wrap(
            GridKit.Btn("Đọc tệp txt / csv…", ImportText),
            GridKit.Btn("Đọc Excel…", ImportExcel),
            GridKit.Btn("Excel mẫu trống…", SaveTemplate),
            GridKit.Btn("Ghi tệp txt…", ExportText)));
        bar.Children.Add(DialogKit.Hint(
            "Mỗi dòng một điểm đo từ đầu chợ (lò vận tải) lên cuối chợ (lò thông gió). Ô cao độ nền có số thì dùng số đó; " +
            "trống thì tính từ góc dốc đoạn (độ: 25 hoặc 25.30.00; ‰; %; âm = đi xuống). Điểm đầu phải có cao độ nền. " +
            "Ghi chú \"đứt gãy …\" / \"F1\" vẽ nét đứt gãy. Dán từ Excel: chọn ô đầu rồi Ctrl+V."));
        DockPanel.SetDock(bar, Dock.Top);

        // Columns bind to LongwallRow by property name. The table is the last DockPanel child, so
        // it fills the space left under the top bar.
        var table = GridKit.Table(_rows, false,
            ("TÊN ĐIỂM", nameof(LongwallRow.Name), 100),
            ("KHOẢNG CÁCH (m)", nameof(LongwallRow.Distance), 120),
            ("CAO ĐỘ NỀN (m)", nameof(LongwallRow.Floor), 120),
            ("GÓC DỐC ĐOẠN", nameof(LongwallRow.Slope), 110),
            ("CHIỀU CAO KHẤU (m)", nameof(LongwallRow.Height), 130),
            ("GHI CHÚ (đứt gãy, lớp kẹp…)", nameof(LongwallRow.Note), 0));
        table.MinHeight = 220;
        return new DockPanel { Margin = new Thickness(4), Children = { bar, table } };
    }

    // ===== Thẻ 2: Kết quả =====

    private UIElement ResultPage()
    {
        var table = GridKit.Table(_res, true,
            ("TÊN", nameof(ResRow.Name), 80),
            ("LẺ NGHIÊNG", nameof(ResRow.Step), 90),
            ("CỘNG DỒN", nameof(ResRow.Chain), 90),
            ("LẺ BẰNG", nameof(ResRow.StepH), 80),
            ("CD BẰNG", nameof(ResRow.ChainH), 80),
            ("NỀN", nameof(ResRow.Floor), 85),
            ("CAO KHẤU", nameof(ResRow.Height), 80),
            ("NÓC", nameof(ResRow.Roof), 85),
            ("GÓC DỐC", nameof(ResRow.Angle), 80),
            ("GHI CHÚ", nameof(ResRow.Note), 0));
        var top = new StackPanel();
        top.Children.Add(_summary);
        DockPanel.SetDock(top, Dock.Top);
        // The issue list scrolls past 150 px so a long list cannot push the result table off the
        // page; the table, added last, takes the remaining height.
        var issues = new ScrollViewer { Content = _issues, MaxHeight = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(issues, Dock.Bottom);
        return new DockPanel { Margin = new Thickness(4), Children = { top, issues, table } };
    }

    // ===== Thẻ 3: Trình bày =====

    private UIElement StylePage()
    {
        // Every input here maps one-to-one to a LongwallStyle field in Load and Commit; the page
        // is wrapped in a scroll viewer because it can be taller than the window.
        var panel = new StackPanel { Margin = new Thickness(4) };
        panel.Children.Add(DialogKit.Section("TỶ LỆ"));
        panel.Children.Add(GridKit.Wrap(
            DialogKit.Label("Ngang 1:"), _hScale, GridKit.Gap(16),
            DialogKit.Label("Đứng 1:"), _vScale, GridKit.Gap(16),
            DialogKit.Label("Bước lưới cao độ (m, 0 = tự chọn) "), _grid));
        panel.Children.Add(DialogKit.Hint("Mặc định 1:200 cả hai trục — gương chợ là mặt nghiêng thật, không phóng đứng. Muốn phóng đứng thì cho tỷ lệ đứng lớn hơn (vd ngang 1:500, đứng 1:200)."));
        panel.Children.Add(DialogKit.Section("CHỮ VÀ BẢNG (mm trên giấy)"));
        panel.Children.Add(GridKit.Wrap(
            DialogKit.Label("Chữ "), _textMm, GridKit.Gap(12),
            DialogKit.Label("Số "), _valueMm, GridKit.Gap(12),
            DialogKit.Label("Tiêu đề "), _titleMm, GridKit.Gap(12),
            DialogKit.Label("Cao hàng "), _rowMm, GridKit.Gap(12),
            DialogKit.Label("Cột tên hàng "), _labelMm));
        panel.Children.Add(GridKit.Wrap(
            DialogKit.Label("Font số liệu "), _numFont, GridKit.Gap(12),
            DialogKit.Label("Hệ số rộng "), _numWidth));
        panel.Children.Add(GridKit.Wrap(_rowRoof, GridKit.Gap(16), _rowHor));
        panel.Children.Add(DialogKit.Section("VỈA THAN, LÒ ĐẦU / CUỐI CHỢ"));
        panel.Children.Add(GridKit.Wrap(
            DialogKit.Label("Mẫu tô than "), _coal, GridKit.Gap(12),
            DialogKit.Label("Tỷ lệ mẫu "), _coalScale, GridKit.Gap(16),
            DialogKit.Label("Ký hiệu lò: rộng (m) "), _gateW, GridKit.Gap(8),
            DialogKit.Label("cao (m) "), _gateH));
        panel.Children.Add(DialogKit.Hint("Layer: lưới / nền / nóc / chữ theo nhóm MC-TRACDOC_*, tô than MC-LOCHO_THAN, lò đầu / cuối + ghi chú MC-LOCHO_LO, đứt gãy DC-DUT_GAY. Rộng hoặc cao ký hiệu lò = 0: không vẽ."));
        panel.Children.Add(DialogKit.Section("VẼ"));
        panel.Children.Add(_newInsert);
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private void RefreshBoxes()
    {
        // Rebuilds both combo lists from the model and selects the current face and survey, which
        // also replaces a selected sentinel entry with the item just created. _loading keeps the
        // handlers from reacting to these selections made by code.
        _loading = true;
        _faceBox.ItemsSource = _faces.Select(f => f.Name).Append(NewFace).ToList();
        _faceBox.SelectedIndex = _faces.IndexOf(_face);
        // A survey without a date is listed under a placeholder, so its entry is never blank.
        _surveyBox.ItemsSource = _face.Surveys.Select(s => s.Date.Length > 0 ? s.Date : "(chưa ghi ngày)").Append(NewSurvey).ToList();
        _surveyBox.SelectedIndex = _face.Surveys.IndexOf(_survey);
        _loading = false;
    }

    /// <summary>Chép lần đo + lò chợ ra ô nhập và tính lại.</summary>
    private void Load()
    {
        // Copies the model to the screen. Compute runs only after _loading is cleared, and it
        // commits the just-loaded values straight back in trimmed form.
        _loading = true;
        var s = _face.Style;
        _name.Text = _face.Name;
        _seam.Text = _face.Seam;
        _head.Text = _face.HeadGate;
        _tail.Text = _face.TailGate;
        // An unset design length shows as an empty box, which Commit reads back as null.
        _design.Text = _face.DesignLength is { } dl ? dl.ToString("0.###", Inv) : "";
        _date.Text = _survey.Date;
        (_survey.SlopeDistance ? _distSlope : _distHor).IsChecked = true;
        (_survey.Cumulative ? _cum : _step).IsChecked = true;
        (_survey.HeightNormal ? _hNormal : _hVert).IsChecked = true;
        _rows.Clear();
        // Rows are copied into new objects, so grid edits reach the survey only through Commit.
        foreach (var r in _survey.Rows) _rows.Add(new LongwallRow
        {
            Name = r.Name, Distance = r.Distance, Floor = r.Floor, Slope = r.Slope, Height = r.Height, Note = r.Note,
        });

        // Formats with up to three decimals and no trailing zeros: 200 becomes "200", 2.5 becomes
        // "2.5" and 0.12345 becomes "0.123".
        string F(double v) => v.ToString("0.###", Inv);
        _hScale.Text = F(s.HScale);
        _vScale.Text = F(s.VScale);
        _grid.Text = F(s.GridStep);
        _textMm.Text = F(s.TextMm);
        _valueMm.Text = F(s.ValueMm);
        _titleMm.Text = F(s.TitleMm);
        _rowMm.Text = F(s.RowMm);
        _labelMm.Text = F(s.LabelMm);
        _numFont.Text = s.NumberFont;
        _numWidth.Text = F(s.NumberWidth);
        _coal.Text = s.CoalPattern;
        _coalScale.Text = F(s.CoalScale);
        _gateW.Text = F(s.GateWidth);
        _gateH.Text = F(s.GateHeight);
        _rowRoof.IsChecked = s.RowRoof;
        _rowHor.IsChecked = s.RowHorizontal;
        _loading = false;
        Compute();
    }

    /// <summary>Lần đo + lò chợ trên ô nhập → file. Trả chuỗi lỗi (rỗng = ổn).</summary>
    private List<string> Commit()
    {
        // Copies the screen into the current face, survey and style. An invalid number leaves the
        // model's previous value in place and only adds a message, so callers can still compute
        // with the last good values.
        var err = new List<string>();
        var s = _face.Style;
        _face.Name = _name.Text.Trim();
        _face.Seam = _seam.Text.Trim();
        _face.HeadGate = _head.Text.Trim();
        _face.TailGate = _tail.Text.Trim();
        // A blank design length clears it. A number must be above zero, so 0 or text is reported
        // and the old value is kept.
        if (_design.Text.Trim().Length == 0) _face.DesignLength = null;
        else if (DialogKit.Num(_design, out var dl) && dl > 0) _face.DesignLength = dl;
        else err.Add("Chiều dài thiết kế phải là số > 0 (hoặc để trống).");

        _survey.Date = _date.Text.Trim();
        _survey.SlopeDistance = _distSlope.IsChecked == true;
        _survey.Cumulative = _cum.IsChecked == true;
        _survey.HeightNormal = _hNormal.IsChecked == true;
        // Empty rows are discarded and every cell trimmed; new row objects keep the model separate
        // from the grid's bound items.
        _survey.Rows = _rows.Where(r => !r.IsEmpty).Select(r => new LongwallRow
        {
            Name = r.Name.Trim(), Distance = r.Distance.Trim(), Floor = r.Floor.Trim(), Slope = r.Slope.Trim(), Height = r.Height.Trim(), Note = r.Note.Trim(),
        }).ToList();

        // Pos stores a value only when it parses and is positive, or zero where zeroOk allows it.
        // A grid step of 0 is accepted as automatic, while a scale of 0 is refused.
        void Pos(TextBox t, string what, Action<double> set, bool zeroOk = false)
        {
            if (DialogKit.Num(t, out var v) && (v > 0 || (zeroOk && v == 0))) set(v);
            else err.Add($"{what} phải là số {(zeroOk ? "≥" : ">")} 0.");
        }
        Pos(_hScale, "Tỷ lệ ngang", v => s.HScale = v);
        Pos(_vScale, "Tỷ lệ đứng", v => s.VScale = v);
        Pos(_grid, "Bước lưới cao độ", v => s.GridStep = v, zeroOk: true);
        Pos(_textMm, "Cỡ chữ", v => s.TextMm = v);
        Pos(_valueMm, "Cỡ số", v => s.ValueMm = v);
        Pos(_titleMm, "Cỡ tiêu đề", v => s.TitleMm = v);
        Pos(_rowMm, "Cao hàng bảng", v => s.RowMm = v);
        Pos(_labelMm, "Cột tên hàng", v => s.LabelMm = v);
        Pos(_numWidth, "Hệ số rộng font số", v => s.NumberWidth = v);
        Pos(_coalScale, "Tỷ lệ mẫu tô", v => s.CoalScale = v);
        Pos(_gateW, "Rộng ký hiệu lò", v => s.GateWidth = v, zeroOk: true);
        Pos(_gateH, "Cao ký hiệu lò", v => s.GateHeight = v, zeroOk: true);
        // A blank font or pattern falls back to isocp.shx or SOLID. Pattern names are upper-cased,
        // so a typed ansi31 matches ANSI31.
        s.NumberFont = _numFont.Text.Trim().Length > 0 ? _numFont.Text.Trim() : "isocp.shx";
        s.CoalPattern = _coal.Text.Trim().Length > 0 ? _coal.Text.Trim().ToUpperInvariant() : "SOLID";
        s.RowRoof = _rowRoof.IsChecked == true;
        s.RowHorizontal = _rowHor.IsChecked == true;
        // Only Compute and Done act on the returned list; the other callers commit just to keep
        // what was typed.
        return err;
    }

    /// <summary>Sang lò chợ khác; chọn dòng (lò chợ mới) thì tạo lò chợ mới theo trình bày của lò đang mở.</summary>
    private void FaceChanged()
    {
        if (_loading) return;
        // Commits first, so values typed for the face being left are stored on it before the
        // switch.
        Commit();
        var i = _faceBox.SelectedIndex;
        if (i < 0) return;
        // The sentinel row sits at index _faces.Count: create a face styled like the current one
        // and add it to the working list.
        if (i >= _faces.Count)
        {
            var f = CreateFace(_face);
            _faces.Add(f);
            _face = f;
        }
        else _face = _faces[i];
        if (_face.Surveys.Count == 0) _face.Surveys.Add(new LongwallSurvey());
        // Opens the newest saved survey of the chosen face, not the one last viewed.
        _survey = _face.Surveys.OrderByDescending(s => s.Saved).First();
        RefreshBoxes();
        Load();
    }

    /// <summary>Sang lần đo khác; chọn dòng (lần đo mới) thì tạo lần đo mới giữ cách đo của lần đo đang mở.</summary>
    private void SurveyChanged()
    {
        if (_loading) return;
        Commit();
        var i = _surveyBox.SelectedIndex;
        if (i < 0) return;
        if (i >= _face.Surveys.Count)
        {
            // A new survey copies only the three measurement-mode flags from the open one; nothing
            // else is carried over.
            var s = new LongwallSurvey { SlopeDistance = _survey.SlopeDistance, Cumulative = _survey.Cumulative, HeightNormal = _survey.HeightNormal };
            _face.Surveys.Add(s);
            _survey = s;
        }
        else _survey = _face.Surveys[i];
        RefreshBoxes();
        Load();
    }

    private void DeleteSurvey()
    {
        // Removes the open survey from the working copy only after a Yes answer, and Cancel later
        // discards the removal with every other edit. An empty survey replaces the last one
        // removed, and the newest remaining survey is opened.
        if (MessageBox.Show(this, $"Xóa lần đo ngày {_survey.Date} của lò chợ \"{_face.Name}\"? " +
                "(hình đã vẽ của lần đo này cũng bị xóa khi bấm Lưu / Vẽ)",
                "ZALDELIA CAD", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Commit();
        _face.Surveys.Remove(_survey);
        if (_face.Surveys.Count == 0) _face.Surveys.Add(new LongwallSurvey());
        _survey = _face.Surveys.OrderByDescending(s => s.Saved).First();
        RefreshBoxes();
        Load();
    }

    /// <summary>Tính, đổ kết quả ra thẻ 2; trả null khi ô nhập có lỗi.</summary>
    private LongwallResult? Compute()
    {
        // Commits first, so the calculation sees the current inputs. It runs even when some inputs
        // are invalid, using their last good values, but then returns null so Excel export and
        // drawing stop.
        var err = Commit();
        _res.Clear();
        var res = Longwall.Compute(_survey, _face.DesignLength);
        foreach (var s in res.Stations)
            _res.Add(new ResRow
            {
                Name = s.Name,
                Step = s.AngleDeg is null ? "" : s.StepSlope.ToString("0.000", Inv),
                Chain = s.ChainSlope.ToString("0.000", Inv),
                StepH = s.AngleDeg is null ? "" : s.StepH.ToString("0.000", Inv),
                ChainH = s.ChainH.ToString("0.000", Inv),
                Floor = s.Floor.ToString("0.000", Inv),
                Height = s.Height is { } h ? h.ToString("0.00", Inv) : "",
                Roof = s.Roof is { } r ? r.ToString("0.000", Inv) : "",
                Angle = s.AngleDeg is { } a ? Longwall.AngleText(a) : "",
                Note = s.Note,
            });
        if (res.Ok)
        {
            // The signed format puts an explicit plus on a rise: 2.5 gives "+2.500", -1.2 gives
            // "-1.200" and zero gives "0". The design comparison is added only when a design
            // length is set.
            _summary.Text = $"Chiều dài chợ thực (nghiêng) {res.LengthSlope:0.000} m · bằng {res.LengthH:0.000} m · " +
                $"chênh cao đầu – cuối {res.Rise:+0.000;-0.000;0} m" +
                (res.DesignLength is { } dline ? $" · thiết kế {dline:0.00} m, chênh {res.DesignDiff:+0.00;-0.00;0.00} m ({res.DesignDiffPercent:+0.0;-0.0;0.0} %)" : "") +
                $"\nChiều cao khấu trung bình (gia quyền theo chiều dài) {(res.MeanHeight is { } mh ? mh.ToString("0.00", Inv) + " m" : "—")} · " +
                $"góc dốc trung bình {Longwall.AngleText(res.MeanAngleDeg)} · dây cung đầu – cuối {Longwall.AngleText(res.ChordAngleDeg)} · " +
                $"{res.Stations.Count} điểm";
            // Each issue line gets the point name and the standard's clause only when those fields
            // are non-empty.
            _issues.Text = res.Issues.Count == 0
                ? "Không có điều cần xem lại."
                : "Cần xem lại:\n" + string.Join("\n", res.Issues.Select(i =>
                    "• " + (i.Point.Length > 0 ? $"Điểm {i.Point}: " : "") + i.Message + (i.Clause.Length > 0 ? $" (TCVN 10673:2015 điều {i.Clause})" : "")));
        }
        else
        {
            _summary.Text = "Chưa tính được:";
            // At most 12 errors are listed, so the scrolled box stays readable.
            _issues.Text = string.Join("\n", res.Errors.Take(12).Select(e => "• " + e));
        }
        // Input errors go to the status line, kept apart from the calculation errors in the issue
        // box.
        _status.Text = err.Count > 0 ? string.Join(" ", err) : "";
        return err.Count == 0 ? res : null;
    }

    /// <summary>Áp kết quả đọc file và nạp lại lên màn.</summary>
    private void Imported(LongwallImport im, string file)
    {
        // Commits first, so typed edits are kept whether or not the import is applied. A file with
        // no data rows changes nothing and reports its first error.
        Commit();
        if (im.Rows.Count == 0)
        {
            _status.Text = Path.GetFileName(file) + ": không có dòng số liệu nào." + (im.Errors.Count > 0 ? " " + im.Errors[0] : "");
            return;
        }
        // Apply writes the imported data into the open face and survey; the boxes and inputs are
        // then rebuilt from the model, and Load recomputes.
        Longwall.Apply(im, _face, _survey);
        RefreshBoxes();
        Load();
        // Reports how many points were read and, when lines were skipped, how many with the first
        // reason.
        _status.Text = $"Đã đọc {Path.GetFileName(file)}: {im.Rows.Count} điểm" +
            (im.Errors.Count > 0 ? $"; {im.Errors.Count} dòng bỏ qua — {im.Errors[0]}" : ".");
    }

    private void Guard(Action action)
    {
        // Only UserException and IOException become a status message; any other exception passes
        // through.
        try { action(); }
        catch (UserException ex) { _status.Text = ex.Message; }
        catch (IOException ex) { _status.Text = ex.Message; }
    }

    private void ImportText()
    {
        var dlg = new OpenFileDialog { Title = "Đọc số liệu lò chợ (txt / csv)", Filter = "Số liệu lò chợ (*.txt;*.csv)|*.txt;*.csv|Tất cả (*.*)|*.*" };
        // Cancelling the file dialog does nothing. The read and apply run inside Guard, so a bad
        // file leaves the dialog open with a message.
        if (dlg.ShowDialog(this) == true) Guard(() => Imported(LongwallService.ReadText(dlg.FileName), dlg.FileName));
    }

    private void ImportExcel()
    {
        var dlg = new OpenFileDialog { Title = "Đọc số liệu lò chợ (Excel mẫu ZALDELIA)", Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog(this) == true) Guard(() => Imported(LongwallService.ReadExcel(dlg.FileName), dlg.FileName));
    }

    private void SaveTemplate()
    {
        var dlg = new SaveFileDialog { Title = "Excel mẫu số liệu lò chợ", FileName = "Mẫu số liệu lò chợ ZALDELIA.xlsx", Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog(this) == true) Guard(() =>
        {
            LongwallService.WriteTemplate(dlg.FileName);
            _status.Text = "Đã ghi " + Path.GetFileName(dlg.FileName);
        });
    }

    /// <summary>
    /// Replaces each character listed by Path.GetInvalidFileNameChars with '-', so "A/B" becomes
    /// "A-B", then trims the result.
    /// </summary>
    private static string SafeName(string s) =>
        new string(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray()).Trim();

    private void ExportText()
    {
        // Commits so the file holds the grid as typed; unlike Excel export, it needs no successful
        // calculation.
        Commit();
        var dlg = new SaveFileDialog { Title = "Ghi số liệu lò chợ", FileName = SafeName($"Lò chợ {_face.Name} {_survey.Date}") + ".txt", Filter = "Số liệu lò chợ (*.txt;*.csv)|*.txt;*.csv|Tất cả (*.*)|*.*" };
        if (dlg.ShowDialog(this) == true) Guard(() =>
        {
            LongwallService.WriteText(dlg.FileName, _face, _survey);
            _status.Text = "Đã ghi " + Path.GetFileName(dlg.FileName);
        });
    }

    private void Excel()
    {
        var res = Compute();
        // Export needs error-free inputs and a successful calculation. Otherwise the result tab is
        // shown so the reasons are visible.
        if (res is null || !res.Ok) { _tabs.SelectedIndex = 1; return; }
        var dlg = new SaveFileDialog { Title = "Xuất trắc dọc lò chợ ra Excel", FileName = SafeName($"Trắc dọc lò chợ {_face.Name} {_survey.Date}") + ".xlsx", Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog(this) == true) Guard(() =>
        {
            LongwallService.WriteExcel(dlg.FileName, _face, _survey, res);
            _status.Text = "Đã xuất " + Path.GetFileName(dlg.FileName);
        });
    }

    private void Done(LongwallAction action)
    {
        // Gathers every message before showing any: input errors, a blank face name, a name shared
        // with another face ignoring case, and for Draw a failed calculation.
        var err = Commit();
        if (_face.Name.Length == 0) err.Add("Nhập tên lò chợ.");
        // The current face is itself in the list, so a count above one means another face has the
        // same name.
        if (_faces.Count(f => string.Equals(f.Name, _face.Name, StringComparison.OrdinalIgnoreCase)) > 1)
            err.Add($"Đã có lò chợ tên \"{_face.Name}\" trong bản vẽ.");
        if (action == LongwallAction.Draw)
        {
            // Compute commits again, which changes nothing here; on failure the result tab is
            // selected so the reasons can be read.
            var res = Compute();
            if (res is null || !res.Ok)
            {
                err.Add("Số liệu chưa tính được — xem thẻ Kết quả & kiểm tra.");
                _tabs.SelectedIndex = 1;
            }
        }
        if (err.Count > 0) { _status.Text = string.Join(" ", err); return; }

        // Drops surveys with no filled row before returning. All is true for an empty list, so
        // surveys with no rows at all are removed too.
        foreach (var f in _faces)
            f.Surveys.RemoveAll(s => s.Rows.All(r => r.IsEmpty));
        // Returns the whole working list with the ids of the open face and survey, so the caller
        // knows which one to save or draw.
        _result = new LongwallDialogResult
        {
            Action = action,
            Faces = _faces,
            FaceId = _face.Id,
            SurveyId = _survey.Id,
            NewInsert = _newInsert.IsChecked == true,
        };
        // Setting DialogResult closes the modal window, and Show then returns _result.
        DialogResult = true;
    }
}
