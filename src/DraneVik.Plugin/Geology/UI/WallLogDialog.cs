/*
 * Edits one drift wall log in a modal window: the stations and size of the drift, the scale of the
 * sheet, the rock boundaries of the left and right walls, the survey points, bearings, dips,
 * section marks and notes. The log to edit is picked from the drawing's logs (or a new one), and
 * Load copies it into the controls. Accept parses and checks the fields and builds a fresh
 * WallLog; Show returns it with the name it had before editing and whether to draw the sheet.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Geology.Drift.UI;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Geology.UI;

/// <summary>Thành lò địa chất (<c>ZALDELIA_DC_THANHLO</c>): nhập số liệu hai thành lò.</summary>
public sealed class WallLogDialog : Window
{
    private const string NewItem = "(thành lò mới)";

    private readonly List<WallLog> _all;
    private string? _oldName;
    private readonly ComboBox _pick = new() { MinWidth = 300 };
    private readonly TextBox _name = new(), _from = new(), _to = new(), _tick = new(), _scale = new(),
        _height = new(), _width = new(), _leftFirst = new(), _rightFirst = new();
    private readonly CheckBox _reverse = new() { Content = "Vẽ ngược chiều lý trình (lý trình lớn bên trái)" };
    private readonly CheckBox _drawRight = new() { Content = "Vẽ cả thành phải" };
    private readonly ObservableCollection<WallBoundary> _left = new(), _right = new();
    private readonly ObservableCollection<WallPoint> _points = new();
    private readonly ObservableCollection<WallMark> _bearings = new(), _dips = new(), _sections = new();
    private readonly ObservableCollection<WallNote> _notes = new();
    private readonly TextBlock _error = DlgUtil.Error();
    private WallLog? _result;
    private bool _insert;

    private WallLogDialog(List<WallLog> all, string rocks)
    {
        DialogKit.ApplyTheme(this, "Thành lò địa chất", 900);
        _all = all;
        _pick.ItemsSource = new[] { NewItem }.Concat(all.Select(w => w.Name)).ToList();
        _pick.SelectionChanged += (_, _) => Load(_pick.SelectedIndex <= 0 ? null : _all[_pick.SelectedIndex - 1]);

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(DialogKit.Form(200, ("Thành lò", _pick), ("Tên lò (tiêu đề tờ)", _name)));
        panel.Children.Add(DriftUi.Two(
            DialogKit.Form(170, ("Lý trình đầu (m)", _from), ("Lý trình cuối (m)", _to), ("Bước ghi lý trình (m)", _tick)),
            DialogKit.Form(170, ("Tỷ lệ tờ 1:", _scale), ("Chiều cao lò (m)", _height), ("Chiều rộng lò (m)", _width))));
        panel.Children.Add(_reverse);
        panel.Children.Add(DriftUi.Two(DialogKit.Form(170, ("Mã đá đầu thành trái", _leftFirst)),
            DialogKit.Form(170, ("Mã đá đầu thành phải", _rightFirst))));
        panel.Children.Add(_drawRight);

        Col[] bounds = [new("LÝ TRÌNH Ở NỀN", nameof(WallBoundary.Floor), 110), new("LÝ TRÌNH Ở NÓC", nameof(WallBoundary.Roof), 110), new("MÃ ĐÁ SAU RANH", nameof(WallBoundary.Code))];
        Col[] marks = [new("LÝ TRÌNH", nameof(WallMark.Station), 100), new("GHI", nameof(WallMark.Text))];
        var tabs = new TabControl { Margin = new Thickness(0, 8, 0, 0) };
        tabs.Items.Add(DriftUi.Tab("Thành trái", DriftUi.Grid(_left, 220, bounds)));
        tabs.Items.Add(DriftUi.Tab("Thành phải", DriftUi.Grid(_right, 220, bounds)));
        tabs.Items.Add(DriftUi.Tab("Điểm đo", DriftUi.Grid(_points, 220, new Col("TÊN", nameof(WallPoint.Name), 120),
            new Col("LÝ TRÌNH", nameof(WallPoint.Station), 100), new Col("CAO ĐỘ", nameof(WallPoint.Z)))));
        tabs.Items.Add(DriftUi.Tab("Phương vị", DriftUi.Grid(_bearings, 220, marks)));
        tabs.Items.Add(DriftUi.Tab("Thế nằm", DriftUi.Grid(_dips, 220, marks)));
        tabs.Items.Add(DriftUi.Tab("Mặt cắt", DriftUi.Grid(_sections, 220, marks)));
        tabs.Items.Add(DriftUi.Tab("Ghi chú", DriftUi.Grid(_notes, 220, new Col("TỪ", nameof(WallNote.From), 90),
            new Col("ĐẾN", nameof(WallNote.To), 90), new Col("GHI CHÚ", nameof(WallNote.Text)))));
        panel.Children.Add(tabs);
        panel.Children.Add(DialogKit.Hint("Ranh giới đá là đoạn thẳng từ lý trình ở nền lên lý trình ở nóc; mã đá ghi là đá nằm sau ranh (phía lý trình tăng). "
            + "Mã: " + rocks));
        panel.Children.Add(_error);
        var foot = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        foot.Children.Add(DriftUi.Btn("Dữ liệu mẫu", () => { Load(WallLogService.Example()); _oldName = null; }));
        foot.Children.Add(DriftUi.Btn("Lưu và vẽ…", () => Accept(true), true));
        foot.Children.Add(DriftUi.Btn("Lưu", () => Accept(false)));
        foot.Children.Add(DriftUi.Btn("Đóng", () => DialogResult = false));
        panel.Children.Add(foot);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = SystemParameters.WorkArea.Height - 60 };
        _pick.SelectedIndex = all.Count > 0 ? 1 : 0;
        if (all.Count == 0) Load(null);
    }

    /// <summary>Copies a log (null = a new one) into the controls; the lists are copied so edits stay in the form.</summary>
    private void Load(WallLog? w)
    {
        _oldName = w?.Name;
        w ??= new WallLog();
        _name.Text = w.Name;
        _from.Text = DriftUi.F(w.From);
        _to.Text = DriftUi.F(w.To);
        _tick.Text = DriftUi.F(w.Tick);
        _scale.Text = DriftUi.F(w.Scale);
        _height.Text = DriftUi.F(w.Height);
        _width.Text = DriftUi.F(w.Width);
        _leftFirst.Text = w.LeftFirst.ToString(DriftUi.Inv);
        _rightFirst.Text = w.RightFirst.ToString(DriftUi.Inv);
        _reverse.IsChecked = w.Reverse;
        _drawRight.IsChecked = w.DrawRight;
        DriftUi.Fill(_left, w.Left.Select(b => new WallBoundary { Floor = b.Floor, Roof = b.Roof, Code = b.Code }));
        DriftUi.Fill(_right, w.Right.Select(b => new WallBoundary { Floor = b.Floor, Roof = b.Roof, Code = b.Code }));
        DriftUi.Fill(_points, w.Points.Select(p => new WallPoint { Name = p.Name, Station = p.Station, Z = p.Z }));
        DriftUi.Fill(_bearings, w.Bearings.Select(m => new WallMark { Station = m.Station, Text = m.Text }));
        DriftUi.Fill(_dips, w.Dips.Select(m => new WallMark { Station = m.Station, Text = m.Text }));
        DriftUi.Fill(_sections, w.Sections.Select(m => new WallMark { Station = m.Station, Text = m.Text }));
        DriftUi.Fill(_notes, w.Notes.Select(n => new WallNote { From = n.From, To = n.To, Text = n.Text }));
        _error.Text = "";
    }

    private void Accept(bool insert)
    {
        if (!DriftUi.N(_from, out var from) || !DriftUi.N(_to, out var to) || !DriftUi.N(_tick, out var tick)
            || !DriftUi.N(_scale, out var scale) || !DriftUi.N(_height, out var h) || !DriftUi.N(_width, out var wd)
            || !int.TryParse(_leftFirst.Text.Trim(), out var lf) || !int.TryParse(_rightFirst.Text.Trim(), out var rf))
        { _error.Text = "Lý trình, bước, tỷ lệ, kích thước lò phải là số; mã đá đầu là số nguyên."; return; }
        var old = _oldName != null ? _all.FirstOrDefault(x => x.Name == _oldName) : null;
        var w = new WallLog
        {
            Name = _name.Text.Trim(), From = from, To = to, Tick = tick > 0 ? tick : 10, Scale = scale, Height = h, Width = wd,
            Reverse = _reverse.IsChecked == true, DrawRight = _drawRight.IsChecked == true, LeftFirst = lf, RightFirst = rf,
            Left = _left.ToList(), Right = _right.ToList(), Points = _points.ToList(), Bearings = _bearings.ToList(),
            Dips = _dips.ToList(), Sections = _sections.ToList(), Notes = _notes.ToList(),
            X = old?.X, Y = old?.Y, DrawnName = old?.DrawnName ?? old?.Name,
        };
        var errs = w.Check();
        if (errs.Count > 0) { _error.Text = string.Join(" ", errs); return; }
        if (_all.Any(x => x.Name == w.Name && x.Name != _oldName))
        { _error.Text = $"Đã có thành lò tên \"{w.Name}\" — đổi tên hoặc chọn thành lò đó để sửa."; return; }
        _result = w;
        _insert = insert;
        DialogResult = true;
    }

    /// <summary>Kết quả: bản ghi sửa xong + tên trước khi sửa (null nếu mới) + có vẽ tờ hay không; null nếu đóng.</summary>
    public static (WallLog Log, string? OldName, bool Insert)? Show(List<WallLog> all, string rocks)
    {
        var d = new WallLogDialog(all, rocks);
        AcadApp.ShowModalWindow(d);
        return d._result != null ? (d._result, d._oldName, d._insert) : null;
    }
}
