/*
 * Drift long profile (ZALDELIA_TD_TRACDOC) in a three-tab window over one LongProfileProject:
 * the measured points and their floor / roof roles, the axis and design line, and the drawing
 * style. Every tab switch and "Tính lại" reads the inputs back into the project and recomputes the
 * profile, whose stations and issues are listed below; a note typed on a station is kept in the
 * project. The window closes with Draw, one of the drawing picks (axis polyline, straight axis,
 * walls), or Close; the caller reads Result, CurrentTab and NewInsert.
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
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Trắc dọc đường lò (TCVN 10673:2015).</summary>
public sealed class LongProfileDialog : Window
{
    /// <summary>Role names in PointRole order.</summary>
    public static readonly List<string> Roles = ["Khác", "Nền", "Nóc", "Bỏ qua"];

    public sealed class PointRowView(ProfilePoint p)
    {
        public ProfilePoint Model { get; } = p;
        public string Name => Model.Name;
        public string E => Model.E.ToString("0.000", CultureInfo.InvariantCulture);
        public string N => Model.N.ToString("0.000", CultureInfo.InvariantCulture);
        public string H => Model.H.ToString("0.000", CultureInfo.InvariantCulture);
        public string Source => Model.Source;
        /// <summary>Choosing a role by hand fixes it against later reclassification.</summary>
        public string Role
        {
            get => Roles[(int)Model.Role];
            set { if (Roles.IndexOf(value) is var i and >= 0) { Model.Role = (PointRole)i; Model.RoleSet = true; } }
        }
    }

    public sealed class StationView(ProfileStation s, Dictionary<string, string> notes)
    {
        private static string F(double? v, string f = "0.000") => v?.ToString(f, CultureInfo.InvariantCulture) ?? "";
        public string Name => s.Name;
        public string Chain => F(s.Chain, "0.00");
        public string Floor => F(s.Floor);
        public string Roof => F(s.Roof);
        public string Height => F(s.Height, "0.00");
        public string Grade => F(s.Grade, "0.0");
        public string Width => F(s.Width, "0.00");
        public string Design => F(s.Design);
        /// <summary>Ghi chú của người đo (rỗng = bỏ, trở lại ghi chú tự động).</summary>
        public string Note
        {
            get => s.Note;
            set { s.Note = value.Trim(); if (value.Trim().Length > 0) notes[s.Name] = value.Trim(); else notes.Remove(s.Name); }
        }
    }

    private readonly LongProfileProject _p;
    private ProfileAction _action;
    private readonly TabControl _tabs = new();
    private readonly TextBox _name = new() { Width = 200 }, _title = new() { Width = 260 }, _date = new() { Width = 100 };
    private readonly ObservableCollection<PointRowView> _points = new();
    private readonly ObservableCollection<StationView> _stations = new();
    private readonly TextBox _floorPat = new() { Width = 120 }, _roofPat = new() { Width = 120 }, _otherPat = new() { Width = 140 };
    private readonly CheckBox _pair = new() { Content = "Ghép nền – nóc theo số hiệu" };
    private readonly RadioButton[] _axis =
    {
        new() { Content = "Tự động theo điểm nền", GroupName = "axis" },
        new() { Content = "Theo polyline trục đã chọn", GroupName = "axis" },
        new() { Content = "Gióng thẳng 2 điểm", GroupName = "axis" },
    };
    private readonly TextBox _corridor = new() { Width = 70 }, _pairTol = new() { Width = 70 }, _halfW = new() { Width = 70 },
        _designH = new() { Width = 100 }, _designG = new() { Width = 260 };
    private readonly CheckBox _renumber = new() { Content = "Đánh lại số trạm 01, 02…" };
    private readonly TextBox _scale = new() { Width = 70 }, _textMm = new() { Width = 50 }, _valueMm = new() { Width = 50 }, _titleMm = new() { Width = 50 },
        _rowMm = new() { Width = 50 }, _labelMm = new() { Width = 50 }, _gridStep = new() { Width = 60 }, _tickStep = new() { Width = 60 },
        _numFont = new() { Width = 110 }, _numWidth = new() { Width = 50 };
    private readonly ComboBox _gradeUnit = new() { Width = 120, ItemsSource = new[] { "Tự động", "‰", "Độ" } };
    private readonly Dictionary<string, CheckBox> _rows = new();
    private readonly CheckBox _signed = new() { Content = "Độ dốc có dấu (+ lên, − xuống)" };
    private readonly CheckBox _planLabels = new() { Content = "Ghi tên trạm trên bình đồ" }, _planPoints = new() { Content = "Vẽ điểm đo trên bình đồ" };
    private readonly CheckBox _newInsert = new() { Content = "Chọn lại điểm chèn khi vẽ", Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _summary = GridKit.Summary();
    private readonly TextBlock _status;

    public LongProfileProject Result => _p;
    public int CurrentTab => _tabs.SelectedIndex;
    public bool NewInsert => _newInsert.IsChecked == true;

    private LongProfileDialog(LongProfileProject p, int tab)
    {
        DialogKit.ApplyTheme(this, "Trắc dọc đường lò — " + p.Name, 1100);
        SizeToContent = SizeToContent.Manual;
        Height = 760;
        ResizeMode = ResizeMode.CanResize;
        _p = p;

        var pointGrid = new DataGrid { ItemsSource = _points, AutoGenerateColumns = false, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, Height = 250 };
        foreach (var (h, path) in new[] { ("ĐIỂM", "Name"), ("X (ĐÔNG)", "E"), ("Y (BẮC)", "N"), ("H", "H"), ("TỆP", "Source") })
            pointGrid.Columns.Add(new DataGridTextColumn { Header = h, Binding = new System.Windows.Data.Binding(path), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        pointGrid.Columns.Add(new DataGridComboBoxColumn { Header = "VAI TRÒ", ItemsSource = Roles, SelectedItemBinding = new System.Windows.Data.Binding("Role"), Width = 90 });
        var pts = new StackPanel();
        pts.Children.Add(GridKit.Wrap(GridKit.Btn("Thêm tệp điểm…", AddFiles), GridKit.Btn("Phân loại lại theo mẫu tên", Reclassify)));
        pts.Children.Add(DialogKit.Form(230,
            ("Mẫu tên điểm nền · nóc · khác (regex)", GridKit.Wrap(_floorPat, GridKit.Gap(6), _roofPat, GridKit.Gap(6), _otherPat, GridKit.Gap(), _pair))));
        pts.Children.Add(pointGrid);
        _tabs.Items.Add(new TabItem { Header = "1. Điểm đo", Content = pts });

        var ax = new StackPanel();
        foreach (var r in _axis) { r.Margin = new Thickness(0, 3, 0, 3); ax.Children.Add(r); }
        ax.Children.Add(GridKit.Wrap(GridKit.Btn("Chọn polyline trục…", () => Done(ProfileAction.PickAxis)),
            GridKit.Btn("Gióng thẳng 2 điểm…", () => Done(ProfileAction.PickStraight)),
            GridKit.Btn("Chọn 2 biên lò…", () => Done(ProfileAction.PickWalls)),
            GridKit.Btn("Bỏ biên lò", () => { _p.Walls = new(); Compute(); })));
        ax.Children.Add(DialogKit.Form(260,
            ("Hành lang lấy điểm hai bên trục (m)", _corridor), ("Dung sai ghép nền – nóc (m)", _pairTol),
            ("Nửa bề rộng lò lớn nhất (m)", _halfW), ("Cao độ nền thiết kế đầu tuyến (m)", _designH),
            ("Độ dốc thiết kế ‰ (hoặc \"lý trình:‰; …\")", _designG)));
        ax.Children.Add(_renumber);
        _tabs.Items.Add(new TabItem { Header = "2. Trục & thiết kế", Content = ax });

        var st = new StackPanel();
        var rows = new WrapPanel();
        foreach (var (key, text) in new[] { ("Floor", "Cos nền"), ("Roof", "Cos nóc"), ("Height", "Cao lò"), ("Width", "Rộng lò"), ("Design", "Cos thiết kế"),
            ("Deviation", "Chênh thiết kế"), ("Grade", "Độ dốc"), ("Step", "Khoảng cách lẻ"), ("Chain", "Cộng dồn"), ("Name", "Tên trạm"), ("Note", "Ghi chú") })
        {
            var c = new CheckBox { Content = text, MinWidth = 150, Margin = new Thickness(0, 2, 12, 2) };
            _rows[key] = c;
            rows.Children.Add(c);
        }
        st.Children.Add(DialogKit.Section("Hàng của bảng"));
        st.Children.Add(rows);
        st.Children.Add(GridKit.Wrap(_signed, GridKit.Gap(), DialogKit.Label("Đơn vị độ dốc "), _gradeUnit));
        st.Children.Add(DialogKit.Section("Tỉ lệ và kích thước (mm trên giấy)"));
        st.Children.Add(GridKit.Wrap(DialogKit.Label("Tỉ lệ 1: "), _scale, DialogKit.Label("  chữ nhãn "), _textMm, DialogKit.Label("  chữ số "), _valueMm,
            DialogKit.Label("  tiêu đề "), _titleMm, DialogKit.Label("  cao hàng "), _rowMm, DialogKit.Label("  rộng cột nhãn "), _labelMm));
        st.Children.Add(GridKit.Wrap(DialogKit.Label("Bước lưới cao độ (m) "), _gridStep, DialogKit.Label("  bước thước khoảng cách (m) "), _tickStep,
            DialogKit.Label("  font số "), _numFont, DialogKit.Label("  hệ số rộng "), _numWidth));
        st.Children.Add(GridKit.Wrap(_planLabels, GridKit.Gap(), _planPoints));
        st.Children.Add(GridKit.Wrap(GridKit.Btn("Lưu làm mẫu mặc định", SaveTemplate)));
        _tabs.Items.Add(new TabItem { Header = "3. Trình bày", Content = st });
        _tabs.SelectionChanged += (_, e) => { if (e.Source == _tabs) Compute(); };

        var result = new DataGrid { ItemsSource = _stations, AutoGenerateColumns = false, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, Height = 170 };
        foreach (var (h, path) in new[] { ("TRẠM", "Name"), ("CỘNG DỒN", "Chain"), ("NỀN", "Floor"), ("NÓC", "Roof"), ("CAO", "Height"),
            ("DỐC ‰", "Grade"), ("RỘNG", "Width"), ("THIẾT KẾ", "Design") })
            result.Columns.Add(new DataGridTextColumn { Header = h, Binding = new System.Windows.Data.Binding(path), IsReadOnly = true, Width = 85 });
        result.Columns.Add(new DataGridTextColumn { Header = "GHI CHÚ", Binding = new System.Windows.Data.Binding("Note") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus }, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

        var (foot, buttons, status) = SurveyDialogKit.Foot(this, "td.tracdoc");
        _status = status;
        buttons.Children.Add(GridKit.Btn("Tính lại", Compute));
        buttons.Children.Add(GridKit.Btn("Xuất Excel…", Excel));
        buttons.Children.Add(SurveyDialogKit.Primary("Vẽ trắc dọc", () => Done(ProfileAction.Draw)));
        buttons.Children.Add(GridKit.Btn("Lưu và đóng", () => Done(ProfileAction.Close)));
        buttons.Children.Add(new Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
        var head = GridKit.Wrap(DialogKit.Label("Hồ sơ "), _name, GridKit.Gap(), DialogKit.Label("Tên lò (tiêu đề) "), _title, GridKit.Gap(), DialogKit.Label("Ngày "), _date);
        var bottom = new StackPanel();
        bottom.Children.Add(_summary);
        bottom.Children.Add(result);
        bottom.Children.Add(_newInsert);
        bottom.Children.Add(foot);
        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(head);
        root.Children.Add(bottom);
        root.Children.Add(_tabs);
        Content = root;
        Fill();
        _tabs.SelectedIndex = Math.Max(0, Math.Min(2, tab));
        Loaded += (_, _) => Compute();
    }

    /// <summary>Null dialog when closed without a choice (Hủy, Esc).</summary>
    public static (ProfileAction Action, LongProfileDialog? Dialog) Show(LongProfileProject p, int tab)
    {
        var w = new LongProfileDialog(p, tab);
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w) != true) return (ProfileAction.Close, null);
        return (w._action, w);
    }

    private static string S(double v) => GridKit.S(v, 3);

    private void Fill()
    {
        (_name.Text, _title.Text, _date.Text) = (_p.Name, _p.Title, _p.Date);
        FillPoints();
        (_floorPat.Text, _roofPat.Text, _otherPat.Text, _pair.IsChecked) = (_p.Rules.FloorPattern, _p.Rules.RoofPattern, _p.Rules.OtherPattern, _p.Rules.PairNumbers);
        _axis[(int)_p.Axis].IsChecked = true;
        (_corridor.Text, _pairTol.Text, _halfW.Text) = (S(_p.Corridor), S(_p.PairTol), S(_p.MaxHalfWidth));
        (_designH.Text, _designG.Text, _renumber.IsChecked) = (GridKit.S(_p.DesignStart), _p.DesignGrades, _p.Renumber);
        var s = _p.Style;
        (_scale.Text, _textMm.Text, _valueMm.Text, _titleMm.Text, _rowMm.Text) = (S(s.Scale), S(s.TextMm), S(s.ValueMm), S(s.TitleMm), S(s.RowMm));
        (_labelMm.Text, _gridStep.Text, _tickStep.Text, _numFont.Text, _numWidth.Text) = (S(s.LabelMm), S(s.GridStep), S(s.TickStep), s.NumberFont, S(s.NumberWidth));
        foreach (var (key, on) in new[] { ("Floor", s.RowFloor), ("Roof", s.RowRoof), ("Height", s.RowHeight), ("Width", s.RowWidth), ("Design", s.RowDesign),
            ("Deviation", s.RowDeviation), ("Grade", s.RowGrade), ("Step", s.RowStep), ("Chain", s.RowChain), ("Name", s.RowName), ("Note", s.RowNote) })
            _rows[key].IsChecked = on;
        (_signed.IsChecked, _gradeUnit.SelectedIndex, _planLabels.IsChecked, _planPoints.IsChecked) = (s.GradeSigned, Math.Max(0, Math.Min(2, s.GradeUnit)), s.PlanLabels, s.PlanPoints);
        _newInsert.IsChecked = _p.Insert is null;
        _newInsert.IsEnabled = _p.Insert is not null;
    }

    private void FillPoints()
    {
        _points.Clear();
        foreach (var x in _p.Points) _points.Add(new PointRowView(x));
    }

    /// <summary>Reads every input into the project; false (errors shown) leaves the bad fields as they were.</summary>
    private bool Collect()
    {
        var err = new List<string>();
        double D(TextBox t, string what, double min, double old) { if (Numbers.TryParse(t.Text, out var v) && v >= min) return v; err.Add($"{what}: nhập số ≥ {min}."); return old; }
        if (_name.Text.Trim().Length == 0) err.Add("Chưa có tên hồ sơ.");
        else _p.Name = _name.Text.Trim();
        (_p.Title, _p.Date) = (_title.Text.Trim(), _date.Text.Trim());
        _p.Rules = new RoleRules
        {
            FloorPattern = _floorPat.Text.Trim(), RoofPattern = _roofPat.Text.Trim(), OtherPattern = _otherPat.Text.Trim(), PairNumbers = _pair.IsChecked == true,
            RoofGap = _p.Rules.RoofGap, RoofSearch = _p.Rules.RoofSearch,
        };
        _p.Axis = (AxisMode)Math.Max(0, Array.FindIndex(_axis, r => r.IsChecked == true));
        _p.Corridor = D(_corridor, "Hành lang", 0.1, _p.Corridor);
        _p.PairTol = D(_pairTol, "Dung sai ghép", 0, _p.PairTol);
        _p.MaxHalfWidth = D(_halfW, "Nửa bề rộng lò", 0.1, _p.MaxHalfWidth);
        _p.Renumber = _renumber.IsChecked == true;
        if (_designH.Text.Trim().Length == 0) _p.DesignStart = null;
        else if (Numbers.TryParse(_designH.Text, out var dh)) _p.DesignStart = dh;
        else err.Add("Cao độ thiết kế đầu tuyến không phải số.");
        _p.DesignGrades = _designG.Text.Trim();
        LongProfile.ParseGrades(_p.DesignGrades, err);
        var s = _p.Style;
        s.Scale = D(_scale, "Tỉ lệ", 10, s.Scale);
        (s.TextMm, s.ValueMm, s.TitleMm) = (D(_textMm, "Chữ nhãn", 0.5, s.TextMm), D(_valueMm, "Chữ số", 0.5, s.ValueMm), D(_titleMm, "Tiêu đề", 0.5, s.TitleMm));
        (s.RowMm, s.LabelMm) = (D(_rowMm, "Cao hàng", 3, s.RowMm), D(_labelMm, "Rộng cột nhãn", 10, s.LabelMm));
        (s.GridStep, s.TickStep, s.NumberWidth) = (D(_gridStep, "Bước lưới", 0.1, s.GridStep), D(_tickStep, "Bước thước", 1, s.TickStep), D(_numWidth, "Hệ số rộng", 0.3, s.NumberWidth));
        s.NumberFont = _numFont.Text.Trim().Length > 0 ? _numFont.Text.Trim() : "isocp.shx";
        (s.RowFloor, s.RowRoof, s.RowHeight, s.RowWidth) = (On("Floor"), On("Roof"), On("Height"), On("Width"));
        (s.RowDesign, s.RowDeviation, s.RowGrade, s.RowStep) = (On("Design"), On("Deviation"), On("Grade"), On("Step"));
        (s.RowChain, s.RowName, s.RowNote) = (On("Chain"), On("Name"), On("Note"));
        (s.GradeSigned, s.GradeUnit, s.PlanLabels, s.PlanPoints) = (_signed.IsChecked == true, _gradeUnit.SelectedIndex, _planLabels.IsChecked == true, _planPoints.IsChecked == true);
        _status.Text = string.Join("  ", err.Take(6));
        return err.Count == 0;

        bool On(string key) => _rows[key].IsChecked == true;
    }

    private ProfileResult? Compute(bool publish)
    {
        if (!Collect()) return null;
        var err = new List<string>();
        var r = _p.Compute(err);
        _stations.Clear();
        foreach (var s in r.Stations) _stations.Add(new StationView(s, _p.Notes));
        _summary.Text = $"{_p.Points.Count} điểm, {r.Stations.Count} trạm, dài {r.Length:0.00} m"
            + (r.OutOfCorridor > 0 ? $"; {r.OutOfCorridor} điểm nền ngoài hành lang trục (bỏ)" : "")
            + (err.Count + r.Issues.Count > 0 ? "\nCần xem lại: " + string.Join("; ", err.Concat(r.Issues.Take(8).Select(i => $"trạm {i.Station}: {i.Message}"))) : "");
        if (publish)
            RefCatalog.Publish("td.tracdoc", _p.Name, Array.Empty<RefLive>(), [_summary.Text]);
        return r;
    }

    private void Compute() => Compute(true);

    private void AddFiles()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Thêm tệp điểm đo", Filter = LongProfileService.FileFilter, Multiselect = true };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            int n = dlg.FileNames.Sum(f => LongProfileService.AddFile(_p, f));
            FillPoints();
            Compute();
            _status.Text = $"Đã thêm {n} điểm từ {dlg.FileNames.Length} tệp.";
        }
        catch (Exception ex) when (ex is UserException or FormatException or System.IO.IOException) { _status.Text = ex.Message; }
    }

    private void Reclassify()
    {
        if (!Collect()) return;
        foreach (var x in _p.Points) x.RoleSet = false;
        LongProfile.Classify(_p.Points, _p.Rules, _p.Setups.ToHashSet(StringComparer.OrdinalIgnoreCase));
        FillPoints();
        Compute();
    }

    private void Excel()
    {
        if (Compute(false) is not { } r) return;
        try { LongProfileService.SaveExcel(_p, r); }
        catch (UserException ex) { _status.Text = ex.Message; }
    }

    private void SaveTemplate()
    {
        if (!Collect()) return;
        SettingsStore.Save(LongProfileService.TemplateName, _p.ToTemplate());
        _status.Text = "Đã lưu làm mẫu mặc định — trắc dọc mới sẽ dùng mẫu này.";
    }

    private void Done(ProfileAction a)
    {
        if (!Collect()) return;
        if (a == ProfileAction.Draw && Compute(false) is { } r && r.Stations.Count < 2)
        { _status.Text = "Chưa đủ 2 trạm để vẽ trắc dọc — kiểm tra vai trò điểm (nền / nóc) và trục."; return; }
        _action = a;
        DialogResult = true;
    }
}
