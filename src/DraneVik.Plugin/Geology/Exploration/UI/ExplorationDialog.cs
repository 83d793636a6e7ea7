/*
 * Manages the exploration works of the linked geology project: trenches, pits, outcrops, portals
 * and survey lines. They come in through the ZALDELIA Excel template (a blank one can be written)
 * or as pits from borehole text files, go out to Excel, are checked against the rock table and
 * saved with the project. The dialog edits the caller's project in place and closes to draw the
 * works on the plan, to pick a trench axis on the drawing, or just to close; Show returns that
 * with the project path, the trench to pick and the last Excel file used.
 */
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Geology.Drift.UI;
using DraneVik.Plugin.Features.Geology.Exploration.Logic;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.UI;
using DraneVik.Plugin.Features.Survey.UI;
using Microsoft.Win32;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Geology.Exploration.UI;

/// <summary>Công trình thăm dò (<c>ZALDELIA_DC_THAMDO</c>): nhập Excel mẫu ZALDELIA, lấy trục hào, lưu dự án.</summary>
public sealed class ExplorationDialog : Window
{
    /// <summary>One line of the works list.</summary>
    public sealed record Row(string Kind, string Name, string Info);

    private readonly GeoProject _p;
    private readonly string _suggested;
    private readonly RockTable _rocks;
    private string _path;
    private string? _excel;
    private bool _dirty;
    private readonly DataGrid _works = new()
    {
        AutoGenerateColumns = false, IsReadOnly = true, Height = 280, HeadersVisibility = DataGridHeadersVisibility.Column,
    };
    private readonly ComboBox _trench = new() { Width = 160, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBox _log = DriftUi.Messages(110);
    private readonly TextBlock _file = DialogKit.Hint("");
    private readonly TextBlock _status = DlgUtil.Error();
    private ExpAction _action = ExpAction.Close;

    private ExplorationDialog(GeoProject p, string path, string suggested, RockTable rocks, IReadOnlyList<string> logs, string filter, string? excel)
    {
        DialogKit.ApplyTheme(this, "Công trình thăm dò", 900);
        _p = p;
        _path = path;
        _suggested = suggested ?? "";
        _rocks = rocks;
        _excel = excel;
        foreach (var (h, prop, w) in new[] { ("LOẠI", nameof(Row.Kind), 90.0), ("TÊN", nameof(Row.Name), 120), ("THÔNG SỐ", nameof(Row.Info), 0) })
            _works.Columns.Add(new DataGridTextColumn
            {
                Header = h, Binding = new System.Windows.Data.Binding(prop),
                Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(_file);
        root.Children.Add(DialogKit.Hint("Nhập bằng Excel mẫu ZALDELIA (sheet Hào, Trục hào, Lớp hào, Giếng, Lớp giếng, Thế nằm, Điểm lộ vỉa, Cửa lò, Tuyến); "
            + "trùng tên thì thay. Trục hào vẽ trên bình đồ lấy bằng \"Lấy trục hào…\"."));
        root.Children.Add(_works);
        root.Children.Add(GridKit.Wrap(
            DriftUi.Btn("Excel mẫu trống…", Template), DriftUi.Btn("Nhập Excel…", ImportExcel), DriftUi.Btn("Xuất Excel…", ExportExcel),
            DriftUi.Btn("Giếng từ tệp lỗ khoan…", PitsFromFiles), DriftUi.Btn("Kiểm tra", Check)));
        root.Children.Add(GridKit.Wrap(DialogKit.Label("Hào  "), _trench, DriftUi.Btn("Lấy trục hào trên bản vẽ…", PickAxis)));
        root.Children.Add(DialogKit.Section("Thông báo"));
        root.Children.Add(_log);
        root.Children.Add(_status);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        bar.Children.Add(DriftUi.Btn("Lưu dự án", () => Save()));
        bar.Children.Add(DriftUi.Btn("Vẽ lên bình đồ", () => Leave(ExpAction.Draw), true));
        bar.Children.Add(DriftUi.Btn("Đóng", () => Leave(ExpAction.Close)));
        root.Children.Add(bar);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = SystemParameters.WorkArea.Height - 60 };
        Refresh();
        _trench.SelectedItem = _p.Exploration.Trenches.Select(t => t.Name)
            .FirstOrDefault(n => string.Equals(n, filter, StringComparison.OrdinalIgnoreCase)) ?? _trench.Items.OfType<string>().FirstOrDefault();
        _log.Text = string.Join("\n", logs);
    }

    private static string F(double v) => DriftUi.F(v);

    private void Refresh()
    {
        var e = _p.Exploration;
        _file.Text = "Dự án: " + (_path.Length > 0 ? _path : "(chưa lưu)")
            + $" · {e.Trenches.Count} hào, {e.Pits.Count} giếng, {e.Outcrops.Count} điểm lộ vỉa, {e.Portals.Count} cửa lò, {e.Lines.Count} tuyến";
        _works.ItemsSource = e.Trenches.Select(t => new Row("Hào", t.Name, $"trục {t.Axis.Count} đỉnh, dài {F(t.Length)} m, sâu {F(t.Depth)} m, {t.Layers.Count} lớp"))
            .Concat(e.Pits.Select(x => new Row("Giếng", x.Name, $"X {F(x.X)}, Y {F(x.Y)}, Z {F(x.Z)}, sâu {F(x.Bottom)} m, {x.Layers.Count} lớp")))
            .Concat(e.Outcrops.Select(x => new Row("Điểm lộ vỉa", x.Name, $"X {F(x.X)}, Y {F(x.Y)}, vỉa {x.Seam}, dốc {F(x.Dip)}° / {F(x.DipAzimuth)}°")))
            .Concat(e.Portals.Select(x => new Row("Cửa lò", x.Name, $"X {F(x.X)}, Y {F(x.Y)}, Z {F(x.Z)}, vỉa {x.Seam}")))
            .Concat(e.Lines.Select(x => new Row("Tuyến", x.Name, $"{x.Points.Count} điểm, dài {F(x.Length)} m"))).ToList();
        var sel = _trench.SelectedItem;
        _trench.ItemsSource = e.Trenches.Select(t => t.Name).ToList();
        _trench.SelectedItem = sel;
    }

    private void Run(Action work) => DriftUi.Run(_status, work);

    private void Merge(ExplorationSet incoming, IEnumerable<string> notes, string what)
    {
        var (added, replaced) = _p.Exploration.Merge(incoming);
        _dirty |= added + replaced > 0;
        Refresh();
        _log.Text = string.Join("\n", notes);
        _status.Text = $"{what}: thêm {added}, thay {replaced} công trình.";
    }

    private string? Excel(bool save, string title, string name)
    {
        FileDialog d = save ? new SaveFileDialog { FileName = name } : new OpenFileDialog();
        d.Title = title;
        d.Filter = "Excel (*.xlsx)|*.xlsx";
        var dir = Path.GetDirectoryName(_excel ?? _path);
        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) d.InitialDirectory = dir;
        if (d.ShowDialog(this) != true) return null;
        return _excel = d.FileName;
    }

    private void Template()
    {
        var path = Excel(true, "Excel mẫu công trình thăm dò", "Cong trinh tham do.xlsx");
        if (path != null) Run(() => { ExplorationService.WriteExcel(path, ExplorationTable.Sheets(new ExplorationSet())); _status.Text = "Đã ghi " + path; });
    }

    private void ExportExcel()
    {
        var path = Excel(true, "Xuất công trình thăm dò", "Cong trinh tham do.xlsx");
        if (path != null) Run(() => { ExplorationService.WriteExcel(path, ExplorationTable.Sheets(_p.Exploration, _rocks, _p.Canon)); _status.Text = "Đã xuất " + path; });
    }

    private void ImportExcel()
    {
        var path = Excel(false, "Nhập công trình thăm dò", "");
        if (path == null) return;
        Run(() =>
        {
            var (exp, problems) = ExplorationService.ReadExcel(path);
            Merge(exp, problems.Select(x => (x.Error ? "LỖI " : "") + x), Path.GetFileName(path));
        });
    }

    private void PitsFromFiles()
    {
        var d = new OpenFileDialog { Title = "Giếng thăm dò từ tệp lỗ khoan", Filter = "Tệp lỗ khoan (*.txt;*.csv)|*.txt;*.csv|Mọi tệp|*.*", Multiselect = true };
        if (d.ShowDialog(this) != true) return;
        var (holes, problems) = GeologyService.ReadFiles(d.FileNames, _p.SwapXY);
        var (pits, notes) = ExplorationService.PitsFromBoreholes(holes);
        Merge(new ExplorationSet { Pits = pits }, problems.Select(x => (x.Error ? "LỖI " : "") + x).Concat(notes), $"Đọc {d.FileNames.Length} tệp");
    }

    private void Check()
    {
        var issues = _p.Exploration.Check(_rocks, _p);
        _log.Text = string.Join("\n", issues);
        _status.Text = issues.Count == 0 ? "Số liệu thăm dò hợp lệ." : $"{issues.Count} mục cần xem (ở khung thông báo).";
    }

    private void PickAxis()
    {
        if (_trench.SelectedItem is not string) { _status.Text = "Chọn hào cần lấy trục."; return; }
        Leave(ExpAction.PickAxis);
    }

    private bool Save()
    {
        var path = BoreholeDialog.SaveProject(this, _p, _path, _suggested, false, _status);
        if (path == null) return false;
        _path = path;
        _dirty = false;
        Refresh();
        return true;
    }

    private void Leave(ExpAction a)
    {
        if (_dirty && a != ExpAction.PickAxis)
        {
            var r = MessageBox.Show(this, "Dự án có thay đổi chưa lưu — lưu trước?", "ZALDELIA CAD", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel || (r == MessageBoxResult.Yes && !Save())) return;
        }
        _action = a;
        DialogResult = true;
    }

    public static (ExpAction Action, string Path, string Trench, string? Excel) Show(GeoProject p, string path, string suggested,
        RockTable rocks, IReadOnlyList<string> logs, string filter, string? excel)
    {
        var d = new ExplorationDialog(p, path, suggested, rocks, logs, filter, excel);
        AcadApp.ShowModalWindow(d);
        return (d._action, d._path, d._trench.SelectedItem as string ?? "", d._excel);
    }
}
