/*
 * Manages the borehole project linked to the drawing: opens or starts a project file, reads
 * borehole text files and the borehole Excel table into it, writes them back out, edits the seam
 * name aliases, checks the data and saves the project. The dialog edits the caller's project in
 * place (a project opened from file is copied into it) and closes to draw the boreholes on the
 * plan, to edit the rock table, or just to close; Show returns that with the project path.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Drift.UI;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using Microsoft.Win32;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Geology.UI;

/// <summary>Dự án lỗ khoan (<c>ZALDELIA_DC_LOKHOAN</c>): mở / lưu tệp .thgdc, nhập tệp lỗ khoan, tên vỉa.</summary>
public sealed class BoreholeDialog : Window
{
    /// <summary>One row of the seam name table: the name as in the files, its layer count and the standard name.</summary>
    public sealed class AliasRow
    {
        public string Name { get; set; } = "";
        public int Count { get; set; }
        public string Standard { get; set; } = "";
    }

    private const string ProjectFilter = "Dự án địa chất ZALDELIA (*.thgdc)|*.thgdc";

    private readonly GeoProject _p;
    private readonly string _suggested;
    private readonly RockTable _rocks;
    private string _path;
    private bool _dirty;
    private readonly TextBox _name = new() { Width = 320 };
    private readonly CheckBox _deviation = new() { Content = "Tính theo độ lệch thân lỗ khoan (khi tệp có đo nghiêng)" };
    private readonly CheckBox _swap = new() { Content = "Tệp txt ghi Y (Đông) trước X (Bắc)" };
    private readonly DataGrid _holes = new()
    {
        AutoGenerateColumns = false, IsReadOnly = true, Height = 260, HeadersVisibility = DataGridHeadersVisibility.Column,
        SelectionMode = DataGridSelectionMode.Extended,
    };
    private readonly ObservableCollection<AliasRow> _aliases = new();
    private readonly TextBox _log = DriftUi.Messages(110);
    private readonly TextBlock _file = DialogKit.Hint("");
    private readonly TextBlock _status = DlgUtil.Error();
    private GeoAction _action = GeoAction.Close;

    private BoreholeDialog(GeoProject p, string path, string suggested, RockTable rocks, IReadOnlyList<string> notes)
    {
        DialogKit.ApplyTheme(this, "Lỗ khoan — dự án địa chất", 980);
        _p = p;
        _path = path;
        _suggested = suggested ?? "";
        _rocks = rocks;
        foreach (var (h, prop, w) in new[] { ("TÊN", "Name", 110.0), ("X (BẮC)", "X", 110), ("Y (ĐÔNG)", "Y", 110), ("Z MIỆNG", "Z", 80),
            ("ĐÁY (m)", "Bottom", 80), ("TRẠNG THÁI", "Status", 100), ("NĂM", "Year", 60), ("TỆP NGUỒN", "Source", 0) })
            _holes.Columns.Add(new DataGridTextColumn
            {
                Header = h, Binding = new System.Windows.Data.Binding(prop) { ConverterCulture = DriftUi.Inv },
                Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        var aliasGrid = DriftUi.Grid(_aliases, 260, new Col("TÊN VỈA TRONG TỆP", nameof(AliasRow.Name), 200),
            new Col("SỐ LỚP", nameof(AliasRow.Count), 70), new Col("TÊN CHUẨN (trống = giữ tên)", nameof(AliasRow.Standard)));
        aliasGrid.CanUserAddRows = false;
        aliasGrid.Columns[0].IsReadOnly = aliasGrid.Columns[1].IsReadOnly = true;

        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(_file);
        root.Children.Add(DialogKit.Form(160, ("Tên dự án", _name)));
        root.Children.Add(_deviation);
        root.Children.Add(_swap);
        var tabs = new TabControl { Margin = new Thickness(0, 8, 0, 0) };
        var holeTab = new StackPanel();
        holeTab.Children.Add(_holes);
        holeTab.Children.Add(GridKit.Wrap(
            DriftUi.Btn("Nhập tệp lỗ khoan (txt)…", ImportTxt), DriftUi.Btn("Nhập Excel…", ImportExcel),
            DriftUi.Btn("Xuất Excel lỗ khoan…", ExportExcel), DriftUi.Btn("Xuất tệp txt…", ExportTxt),
            DriftUi.Btn("Báo cáo Excel…", Report), DriftUi.Btn("Đổi X ↔ Y lỗ khoan từ txt", SwapXY), DriftUi.Btn("Xóa lỗ chọn", Remove)));
        tabs.Items.Add(DriftUi.Tab("Lỗ khoan", holeTab));
        var aliasTab = new StackPanel();
        aliasTab.Children.Add(aliasGrid);
        aliasTab.Children.Add(GridKit.Wrap(DriftUi.Btn("Gợi ý tên chuẩn (V + số vỉa)", SuggestAliases)));
        tabs.Items.Add(DriftUi.Tab("Tên vỉa", aliasTab));
        root.Children.Add(tabs);
        root.Children.Add(DialogKit.Section("Thông báo"));
        root.Children.Add(_log);
        root.Children.Add(_status);
        var bar = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        bar.Children.Add(DriftUi.Btn("Dự án mới", NewProject));
        bar.Children.Add(DriftUi.Btn("Mở dự án…", OpenProject));
        bar.Children.Add(DriftUi.Btn("Lưu", () => Save(false)));
        bar.Children.Add(DriftUi.Btn("Lưu thành…", () => Save(true)));
        bar.Children.Add(DriftUi.Btn("Kiểm tra", Check));
        bar.Children.Add(DriftUi.Btn("Bảng mã nham thạch…", () => Leave(GeoAction.Rocks)));
        bar.Children.Add(DriftUi.Btn("Vẽ bình đồ lỗ khoan…", () => Leave(GeoAction.Draw), true));
        bar.Children.Add(DriftUi.Btn("Đóng", () => Leave(GeoAction.Close)));
        root.Children.Add(bar);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = SystemParameters.WorkArea.Height - 60 };
        Refresh();
        _log.Text = string.Join("\n", notes);
    }

    /// <summary>Shows the project in the controls.</summary>
    private void Refresh()
    {
        _file.Text = "Tệp dự án: " + (_path.Length > 0 ? _path : "(chưa lưu" + (_suggested.Length > 0 ? " — gợi ý " + _suggested : "") + ")")
            + $" · {_p.Holes.Count} lỗ khoan";
        _name.Text = _p.Name;
        _deviation.IsChecked = _p.UseDeviation;
        _swap.IsChecked = _p.SwapXY;
        _holes.ItemsSource = null;
        _holes.ItemsSource = _p.Holes;
        DriftUi.Fill(_aliases, _p.RawSeamNames().Select(x => new AliasRow
        {
            Name = x.Name, Count = x.Count, Standard = _p.SeamAliases.TryGetValue(x.Name, out var v) ? v : "",
        }));
    }

    /// <summary>Copies the form (name, options, aliases) into the project.</summary>
    private void Read()
    {
        var aliases = _aliases.Where(a => (a.Standard ?? "").Trim().Length > 0)
            .ToDictionary(a => a.Name, a => a.Standard.Trim(), StringComparer.OrdinalIgnoreCase);
        _dirty |= _p.Name != _name.Text.Trim() || _p.UseDeviation != (_deviation.IsChecked == true) || _p.SwapXY != (_swap.IsChecked == true)
            || aliases.Count != _p.SeamAliases.Count || aliases.Any(a => !_p.SeamAliases.TryGetValue(a.Key, out var v) || v != a.Value);
        _p.Name = _name.Text.Trim();
        _p.UseDeviation = _deviation.IsChecked == true;
        _p.SwapXY = _swap.IsChecked == true;
        _p.SeamAliases = aliases;
    }

    private void Log(IEnumerable<string> lines) => _log.Text = string.Join("\n", lines);

    private void Run(Action work) => DriftUi.Run(_status, work);

    private void Merge(List<Borehole> holes, List<BoreProblem> problems, string what)
    {
        Read();
        var (added, replaced) = _p.Merge(holes);
        _dirty |= added + replaced > 0;
        Refresh();
        Log(problems.Select(x => (x.Error ? "LỖI " : "") + x));
        _status.Text = $"{what}: thêm {added}, thay {replaced} lỗ khoan" + (problems.Any(x => x.Error) ? "; tệp lỗi bị bỏ (xem thông báo)." : ".");
    }

    private void ImportTxt()
    {
        var d = new OpenFileDialog { Title = "Nhập tệp lỗ khoan", Filter = "Tệp lỗ khoan (*.txt;*.csv)|*.txt;*.csv|Mọi tệp|*.*", Multiselect = true };
        if (d.ShowDialog(this) != true) return;
        Run(() =>
        {
            Read();
            var (holes, problems) = GeologyService.ReadFiles(d.FileNames, _p.SwapXY);
            Merge(holes, problems, $"Đọc {d.FileNames.Length} tệp");
        });
    }

    private void ImportExcel()
    {
        var d = new OpenFileDialog { Title = "Nhập bảng lỗ khoan Excel", Filter = "Excel (*.xlsx)|*.xlsx" };
        if (d.ShowDialog(this) != true) return;
        Run(() =>
        {
            var (holes, problems) = GeologyService.ReadBoreholeExcel(d.FileName);
            Merge(holes, problems, Path.GetFileName(d.FileName));
        });
    }

    private void ExportExcel()
    {
        var path = SurveyDialogKit.SaveFile(this, "Xuất bảng lỗ khoan (mẫu Excel)", "Lo khoan.xlsx", "Excel (*.xlsx)|*.xlsx");
        if (path != null) Run(() => { GeologyService.WriteBoreholeExcel(path, _p.Holes); _status.Text = "Đã xuất " + path; });
    }

    private void ExportTxt()
    {
        var d = new SaveFileDialog { Title = "Chọn thư mục ghi tệp txt (mỗi lỗ khoan một tệp)", FileName = "(thư mục này)", Filter = "Thư mục|*." };
        if (d.ShowDialog(this) != true) return;
        var folder = Path.GetDirectoryName(d.FileName)!;
        Run(() => { Read(); _status.Text = $"Đã ghi {GeologyService.ExportTxt(_p, folder)} tệp vào {folder}"; });
    }

    private void Report()
    {
        var path = SurveyDialogKit.SaveFile(this, "Báo cáo Excel lỗ khoan", "Bao cao lo khoan.xlsx", "Excel (*.xlsx)|*.xlsx");
        if (path != null) Run(() => { Read(); GeologyService.WriteExcel(path, _p, _rocks); _status.Text = "Đã xuất " + path; });
    }

    private void SwapXY()
    {
        int n = _p.SwapTxtXY();
        _dirty |= n > 0;
        Refresh();
        _status.Text = $"Đổi X ↔ Y {n} lỗ khoan đọc từ tệp txt.";
    }

    private void Remove()
    {
        var sel = _holes.SelectedItems.OfType<Borehole>().ToList();
        if (sel.Count == 0) { _status.Text = "Chọn lỗ khoan trong bảng."; return; }
        Read();
        _p.Holes.RemoveAll(sel.Contains);
        _dirty = true;
        Refresh();
        _status.Text = $"Đã bỏ {sel.Count} lỗ khoan khỏi dự án (chưa lưu).";
    }

    private void SuggestAliases()
    {
        var s = _p.SuggestSeamAliases();
        foreach (var a in _aliases.Where(a => (a.Standard ?? "").Trim().Length == 0 && s.TryGetValue(a.Name, out var v) && v != a.Name))
            a.Standard = s[a.Name];
        DriftUi.Fill(_aliases, _aliases.ToList());
        _status.Text = "Đã điền tên chuẩn gợi ý — sửa nếu cần rồi Lưu.";
    }

    private void Check()
    {
        Read();
        var issues = _p.Check(_rocks);
        Log(issues);
        _status.Text = issues.Count == 0 ? "Số liệu lỗ khoan hợp lệ." : $"{issues.Count} mục cần xem (ở khung thông báo).";
    }

    /// <summary>Asks whether to save unsaved changes; false when the user cancels.</summary>
    private bool KeepOrDrop()
    {
        if (!_dirty) return true;
        var r = MessageBox.Show(this, "Dự án có thay đổi chưa lưu — lưu trước?", "ZALDELIA CAD", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        return r == MessageBoxResult.No || (r == MessageBoxResult.Yes && Save(false));
    }

    private void NewProject()
    {
        if (!KeepOrDrop()) return;
        _p.CopyFrom(new GeoProject());
        _path = "";
        _dirty = false;
        Refresh();
        Log([]);
    }

    private void OpenProject()
    {
        if (!KeepOrDrop()) return;
        var d = new OpenFileDialog { Title = "Mở dự án địa chất", Filter = ProjectFilter };
        if (d.ShowDialog(this) != true) return;
        Run(() =>
        {
            _p.CopyFrom(GeologyService.Open(d.FileName));
            _path = d.FileName;
            _dirty = false;
            Refresh();
            _status.Text = "Đã mở " + _path;
        });
    }

    /// <summary>Saves the project (asking for a file when there is none or when asked); true when written.</summary>
    private bool Save(bool ask)
    {
        Read();
        var path = SaveProject(this, _p, _path, _suggested, ask, _status);
        if (path == null) return false;
        _path = path;
        _dirty = false;
        Refresh();
        return true;
    }

    /// <summary>
    /// Writes the project to <paramref name="path"/>, or to a file the user picks (starting from the
    /// suggested one) when there is no path or <paramref name="ask"/> is set. Returns the path
    /// written, or null when cancelled or failed (the reason goes to <paramref name="status"/>).
    /// </summary>
    internal static string? SaveProject(Window owner, GeoProject p, string path, string suggested, bool ask, TextBlock status)
    {
        if (ask || path.Length == 0)
        {
            var d = new SaveFileDialog
            {
                Title = "Lưu dự án địa chất", Filter = ProjectFilter,
                FileName = Path.GetFileName(path.Length > 0 ? path : suggested.Length > 0 ? suggested : "Du an dia chat" + GeoProject.Extension),
            };
            var dir = Path.GetDirectoryName(path.Length > 0 ? path : suggested);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) d.InitialDirectory = dir;
            if (d.ShowDialog(owner) != true) return null;
            path = d.FileName;
        }
        try { GeologyService.Save(path, p); }
        catch (UserException ex) { status.Text = ex.Message; return null; }
        status.Text = "Đã lưu " + path;
        return path;
    }

    private void Leave(GeoAction a)
    {
        Read();
        if (!KeepOrDrop()) return;
        _action = a;
        DialogResult = true;
    }

    public static (GeoAction Action, string Path) Show(GeoProject p, string path, string suggested, RockTable rocks, IReadOnlyList<string> notes)
    {
        var d = new BoreholeDialog(p, path, suggested, rocks, notes);
        AcadApp.ShowModalWindow(d);
        return (d._action, d._path);
    }
}
