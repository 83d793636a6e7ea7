/*
 * Shows a modal WPF dialog for coordinate-grid settings and for the grids already in the drawing,
 * and hands the user's choice back through a shared CoordGridState and a returned CoordGridAction.
 * The caller fills the state with settings, grid rows, frame names and a status line. The
 * constructor builds the form, copies the settings in with Fill and re-selects the earlier grid.
 * Every edit runs Changed, which re-reads the form through Read to refresh the hints and errors. A
 * button runs Finish, which writes the selection, the frame and, when the input is valid, the
 * settings back into the state, then records the action and closes the dialog.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Cartography.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.UI;

/// <summary>Một dòng trong danh sách "Lưới trong bản vẽ".</summary>
public sealed class CoordGridRow
{
    /// <summary>
    /// Matched against CoordGridState.Selected to restore the selected row and to report it back;
    /// the other text fields are only shown in the list columns.
    /// </summary>
    public string Id { get; init; } = "";
    public string Area { get; init; } = "";
    public string Step { get; init; } = "";
    public string Scale { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Labels { get; init; } = "";
    public int Lines { get; init; }
    /// <summary>
    /// A row whose Spec is null cannot be loaded by LoadFromGrid.
    /// </summary>
    public GridSpec? Spec { get; init; }  // thông số (cho "Nạp thông số")
}

/// <summary>Khung trao đổi dữ liệu với Feature.</summary>
public sealed class CoordGridState
{
    /// <summary>
    /// Read by Fill when the dialog opens. Finish replaces it only when the form has no input
    /// errors, so bad input leaves the caller's previous settings in place.
    /// </summary>
    public CoordGridSettings S { get; set; } = new();
    public List<CoordGridRow> Grids { get; set; } = new();
    public List<string> Frames { get; set; } = new();       // tên khung theo vùng của bản vẽ
    /// <summary>
    /// Used both ways: the row with this Id is re-selected on open, and every Finish writes it
    /// back, including calls that then stop on an error.
    /// </summary>
    public string? Selected { get; set; }                   // id lưới được chọn trong danh sách
    public string Frame { get; set; } = "";                 // khung đang chọn
    public string Status { get; set; } = "";                // hướng dẫn/kết quả phiên trước
}

/// <summary>Hộp thoại lưới toạ độ: lưới theo bước, theo vùng; phóng tới, vẽ lại & xoá lưới đã có.</summary>
public sealed class CoordGridWindow : Window
{
    private readonly CoordGridState _st;
    /// <summary>
    /// Only Finish assigns this, so closing with Đóng or the window's close box leaves it at
    /// CoordGridAction's default value.
    /// </summary>
    private CoordGridAction _action;
    private readonly TextBlock _status;
    private readonly DataGrid _list;
    private readonly ObservableCollection<CoordGridRow> _grids;
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Combo indexes are cast straight to and from GridKind and GridLabelMode, so the order of
    /// these names must follow the enum values.
    /// </summary>
    private static readonly string[] KindNames = { "Dấu + tại nút lưới", "Đường liền", "Đường mảnh xám + dấu +" };
    private static readonly string[] LabelNames = { "Không ghi", "Ghi ở mép trái (X) + mép dưới (Y)", "Ghi cạnh mọi dấu +" };

    /// <summary>Hiển thị modal; Feature thực hiện tiếp HÀNH ĐỘNG trả về.</summary>
    public static CoordGridAction Show(CoordGridState st)
    {
        var w = new CoordGridWindow(st);
        // Blocks until the window closes; Finish closes it by setting DialogResult.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w);
        return w._action;
    }

    internal static Window Build() => new CoordGridWindow(new CoordGridState());

    /// <summary>
    /// Items are "1:" plus the scale number; Read strips the first two characters to get the number
    /// back, e.g. "1:500" gives 500, and falls back to 1000 when nothing is selected.
    /// </summary>
    private readonly ComboBox _scale = new()
    {
        Width = 100,
        HorizontalAlignment = HorizontalAlignment.Left,
        ItemsSource = SheetSpec.Scales.Select(x => "1:" + x).ToList(),
    };
    private readonly ComboBox _kind = new()
    {
        Width = 240,
        HorizontalAlignment = HorizontalAlignment.Left,
        ItemsSource = KindNames,
    };
    private readonly ComboBox _labels = new()
    {
        Width = 260,
        HorizontalAlignment = HorizontalAlignment.Left,
        ItemsSource = LabelNames,
    };

    private static TextBox N(double w = 80) => new() { Width = w, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _step = N(), _cross = N(), _text = N();
    /// <summary>
    /// The checked index is the stored Area value: 3 shows the frame picker and 4 shows the corner
    /// coordinate boxes.
    /// </summary>
    private readonly RadioButton[] _area =
    {
        new() { Content = "Bấm 2 góc trên bản vẽ", GroupName = "a" },
        new() { Content = "Cả phạm vi bản vẽ", GroupName = "a" },
        new() { Content = "Chọn polyline (lấy hình bao)", GroupName = "a" },
        new() { Content = "Theo khung theo vùng đã có", GroupName = "a" },
        new() { Content = "Nhập toạ độ 2 góc", GroupName = "a" },
    };
    private readonly TextBox _n0 = N(120), _e0 = N(120), _n1 = N(120), _e1 = N(120);
    private readonly CheckBox _round = new()
        { Content = "Làm tròn vùng ra bội số bước lưới", Margin = new Thickness(0, 4, 0, 0) };
    private readonly ComboBox _frame = new() { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly StackPanel _frameRow = new();
    private readonly StackPanel _coordRow = new();
    private readonly TextBlock _info = DialogKit.Hint("");

    private CoordGridWindow(CoordGridState st)
    {
        _st = st ?? new CoordGridState();
        DialogKit.ApplyTheme(this, "Lưới toạ độ", width: 1060);
        SizeToContent = SizeToContent.Manual;  // có danh sách lưới — người dùng kéo co giãn
        // Uses the smaller of 640 and the work area height less 40, e.g. a 600-pixel work area
        // gives 560.
        const double Want = 640;               // chiều cao ban đầu, không vượt vùng làm việc
        var wa = SystemParameters.WorkArea;
        Height = Math.Min(Want, wa.Height - 40);
        ResizeMode = ResizeMode.CanResize;
        _grids = new(_st.Grids);
        var left = new StackPanel { Width = 520 };
        left.Children.Add(DialogKit.Section("LƯỚI"));
        left.Children.Add(DialogKit.Form(200,
            ("Tỷ lệ bản đồ", _scale),
            ("Bước lưới (m)", GridKit.Wrap(_step, DialogKit.Label("   0 = 10 cm giấy"))),
            ("Kiểu lưới", _kind),
            ("Cạnh dấu + (mm giấy)", _cross),
            ("Ghi toạ độ", _labels),
            ("Cỡ chữ toạ độ (mm giấy)", _text)));
        left.Children.Add(DialogKit.Section("VÙNG"));
        foreach (var r in _area)
        {
            r.Margin = new Thickness(0, 3, 0, 3);
            r.SetResourceReference(Control.ForegroundProperty, "Zaldelia.Text");
            r.Checked += (_, _) => Changed();
            left.Children.Add(r);
        }
        _frame.ItemsSource = _st.Frames;
        _frameRow.Children.Add(DialogKit.Form(200, ("Khung", _frame)));
        _coordRow.Children.Add(DialogKit.Form(200,
            ("Góc dưới trái  X (Bắc) / Y (Đông)", GridKit.Wrap(_n0, DialogKit.Label("  "), _e0)),
            ("Góc trên phải  X (Bắc) / Y (Đông)", GridKit.Wrap(_n1, DialogKit.Label("  "), _e1))));
        foreach (var row in new StackPanel[] { _frameRow, _coordRow })
        {
            row.Margin = new Thickness(22, 2, 0, 4);
            left.Children.Add(row);
        }
        left.Children.Add(_round);
        left.Children.Add(_info);
        left.Children.Add(DialogKit.Hint("Chạy lại trên cùng vùng thì thay lưới cũ. "
            + "Dấu + màu đen layer TD-LUOI_KM, chữ toạ độ layer TD-KHUNG_GHICHU."));

        // Danh sách lưới đã vẽ
        var right = new DockPanel { Margin = new Thickness(14, 0, 0, 0) };
        var lt = DialogKit.Section($"LƯỚI TRONG BẢN VẼ ({_grids.Count})");
        DockPanel.SetDock(lt, Dock.Top);
        right.Children.Add(lt);
        var bar = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // List actions pass needGrid true, so Finish refuses them until a row is selected.
        bar.Children.Add(GridKit.Btn("Phóng tới", () => Finish(CoordGridAction.Zoom, true)));
        bar.Children.Add(GridKit.Btn("Nạp thông số", LoadFromGrid));
        bar.Children.Add(SurveyDialogKit.Primary("Vẽ lại với thông số đang nhập", () => Finish(CoordGridAction.Redraw, true)));
        bar.Children.Add(GridKit.Btn("Xóa", () => Finish(CoordGridAction.Delete, true)));
        DockPanel.SetDock(bar, Dock.Bottom);
        right.Children.Add(bar);
        _list = new DataGrid
        {
            ItemsSource = _grids, AutoGenerateColumns = false, IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        // A width of 0 marks the area column, which fills the remaining space as a star column;
        // the other columns have fixed pixel widths.
        foreach (var (head, path, width) in new[]
        {
            ("VÙNG (m)", "Area", 0.0), ("BƯỚC", "Step", 55.0), ("TỶ LỆ", "Scale", 60.0),
            ("KIỂU", "Kind", 80.0), ("GHI", "Labels", 55.0), ("NÉT", "Lines", 50.0),
        })
            _list.Columns.Add(new DataGridTextColumn
            {
                Header = head, Binding = new System.Windows.Data.Binding(path),
                Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        _list.MouseDoubleClick += (_, _) => { if (_list.SelectedItem != null) Finish(CoordGridAction.Zoom, true); };
        right.Children.Add(_list);

        var (footer, stack, statusBlock) = SurveyDialogKit.Foot(this, "td.khungxien");
        _status = statusBlock;
        _status.Text = _st.Status;
        stack.Children.Add(GridKit.Btn("Hướng dẫn", () => Finish(CoordGridAction.Guide, false)));
        stack.Children.Add(GridKit.Btn("Lưu", () => Finish(CoordGridAction.Save, false)));
        stack.Children.Add(SurveyDialogKit.Primary("Vẽ lưới", () => Finish(CoordGridAction.Draw, false)));
        // The cancel button closes the window without calling Finish, so _action and the state are
        // left untouched.
        stack.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });

        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        root.Children.Add(right);
        Content = root;

        Fill(_st.S);
        if (_st.Selected is not null)
        {
            var g = _grids.FirstOrDefault(x => x.Id == _st.Selected);
            if (g is not null) _list.SelectedItem = g;
        }
        // Text and scale handlers are attached only after Fill, so loading values does not run
        // Changed once per box. The radio handlers attached earlier still fire when Fill checks
        // one, and the final Changed covers the rest.
        foreach (var t in new[] { _step, _cross, _text, _n0, _e0, _n1, _e1 })
            t.TextChanged += (_, _) => Changed();
        _scale.SelectionChanged += (_, _) => Changed();
        Changed();
    }

    /// <summary>
    /// Up to three decimals with a dot separator whatever the user's locale, e.g. 0.12345 becomes
    /// "0.123".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", Inv);

    private void Fill(CoordGridSettings s)
    {
        _scale.SelectedItem = "1:" + s.Scale;
        _step.Text = F(s.StepM);
        // A stored None kind is shown as Cross.
        _kind.SelectedIndex = (int)(s.Kind == GridKind.None ? GridKind.Cross : s.Kind);
        _cross.Text = F(s.CrossMm);
        _labels.SelectedIndex = (int)s.Labels;
        _text.Text = F(s.TextMm);
        // Clamping to 0–4 means an out-of-range Area still checks a radio button.
        _area[Math.Max(0, Math.Min(4, s.Area))].IsChecked = true;
        // Keeps the saved frame if the drawing still has it, otherwise takes the first frame, or
        // nothing when there are no frames.
        _frame.SelectedItem = _st.Frames.Contains(_st.Frame) ? _st.Frame : _st.Frames.FirstOrDefault();
        (_n0.Text, _e0.Text, _n1.Text, _e1.Text) = (F(s.N0), F(s.E0), F(s.N1), F(s.E1));
        _round.IsChecked = s.Round;
    }

    /// <summary>
    /// Always returns complete settings. Each problem is appended to errors and its field keeps a
    /// default, so the caller decides whether to use the result.
    /// </summary>
    private CoordGridSettings Read(List<string> errors)
    {
        double D(TextBox t, string what, double def)
        {
            // A blank box quietly means the default, and only non-numeric text adds an error, e.g.
            // "abc" in the cross box adds an error and uses 10.
            if (t.Text.Trim().Length == 0) return def;
            if (Numbers.TryParse(t.Text, out var v)) return v;
            errors.Add(what + ": nhập số.");
            return def;
        }
        var s = new CoordGridSettings
        {
            Scale = (_scale.SelectedItem as string) is { } sc ? int.Parse(sc.Substring(2), Inv) : 1000,
            StepM = D(_step, "Bước lưới", 0),
            Kind = (GridKind)Math.Max(0, _kind.SelectedIndex),
            CrossMm = D(_cross, "Cạnh dấu +", 10),
            Labels = (GridLabelMode)Math.Max(0, _labels.SelectedIndex),
            TextMm = D(_text, "Cỡ chữ", 2),
            Area = Math.Max(0, Array.FindIndex(_area, r => r.IsChecked == true)),
            N0 = D(_n0, "X dưới", 0), E0 = D(_e0, "Y trái", 0),
            N1 = D(_n1, "X trên", 0), E1 = D(_e1, "Y phải", 0),
            Round = _round.IsChecked == true,
        };
        if (s.StepM < 0) errors.Add("Bước lưới ≥ 0.");
        if (s.CrossMm is < 1 or > 50) errors.Add("Cạnh dấu + 1 … 50 mm.");
        if (s.TextMm is < 0.5 or > 10) errors.Add("Cỡ chữ 0,5 … 10 mm.");
        // Equal corner values also fail, so typed corners must enclose a positive width and
        // height.
        if (s.Area == 4 && (s.N1 <= s.N0 || s.E1 <= s.E0))
            errors.Add("Toạ độ: góc trên phải phải lớn hơn góc dưới trái.");
        // With area 3 and no frames, Fill leaves the combo empty, so this error blocks drawing
        // until another area mode is picked.
        if (s.Area == 3 && _frame.SelectedItem is null) errors.Add("Bản vẽ chưa có khung theo vùng — chọn cách khác.");
        return s;
    }

    private void Changed()
    {
        if (_info is null) return;
        var errs = new List<string>();
        var s = Read(errs);
        _frameRow.Visibility = s.Area == 3 ? Visibility.Visible : Visibility.Collapsed;
        _coordRow.Visibility = s.Area == 4 ? Visibility.Visible : Visibility.Collapsed;
        // Converts paper millimetres to ground metres by scale/1000: a 10 mm cross at 1:1000 is 10
        // m, and 2 mm text at 1:500 is 1 m. The step shown is s.Step, not the raw StepM.
        _info.Text = $"Bước {F(s.Step)} m · cạnh dấu + {F(s.CrossMm * s.Scale / 1000)} m · "
            + $"chữ {F(s.TextMm * s.Scale / 1000)} m ngoài thực địa (1:{s.Scale}).";
        // Errors replace the status line while they last, and once they are fixed the caller's
        // status comes back.
        _status.Text = errs.Count > 0 ? string.Join("  ", errs) : _st.Status;
    }

    /// <summary>Nạp thông số của lưới đang chọn vào các ô (để sửa rồi "Vẽ lại" cùng vùng).</summary>
    private void LoadFromGrid()
    {
        if (_list.SelectedItem is not CoordGridRow row || row.Spec is not { } p)
        { _status.Text = "Chọn một lưới trong danh sách."; return; }
        // Forces area mode 4 with the grid's own corners, so a later draw covers the same extents.
        // Round keeps the settings' default and the frame choice is unchanged.
        var s = new CoordGridSettings
        {
            Scale = p.Scale, StepM = p.Step, Kind = p.Kind, CrossMm = p.CrossMm,
            Labels = p.Labels, TextMm = p.TextMm,
            Area = 4, N0 = p.N0, E0 = p.E0, N1 = p.N1, E1 = p.E1,
        };
        Fill(s);
        Changed();
        // Set after Changed, which would otherwise overwrite the status line.
        _status.Text = "Đã nạp thông số của lưới vào các ô — sửa rồi bấm \"Vẽ lại với thông số đang nhập\" "
            + "(cùng vùng) hoặc \"Vẽ lưới\" (vùng theo ô).";
    }

    private void Finish(CoordGridAction a, bool needGrid)
    {
        var errs = new List<string>();
        var s = Read(errs);
        // Stored before any check, so the selection and frame reach the caller even when this call
        // stops early.
        _st.Selected = (_list.SelectedItem as CoordGridRow)?.Id;
        _st.Frame = _frame.SelectedItem as string ?? "";
        if (needGrid && _st.Selected is null)
        { _status.Text = "Chọn một lưới trong danh sách trước."; return; }
        // Only Draw, Save and Redraw need valid input. Zoom, Delete and Guide go ahead despite
        // errors and keep the previous _st.S.
        if ((a is CoordGridAction.Draw or CoordGridAction.Save or CoordGridAction.Redraw) && errs.Count > 0)
        { _status.Text = string.Join("  ", errs); return; }
        if (errs.Count == 0) _st.S = s;
        _action = a;
        // Closes the modal window, and Show returns _action.
        DialogResult = true;
    }
}
