/*
 * Picks a MapInfo MIF file (its MID beside it), reads it at once and shows what it holds: the
 * encoding used, object counts, attribute columns, sample text and the coordinate system check.
 * The user sets the text encoding, the layer naming, the scale, fills, texts, label column and
 * replacing, and edits the style table (pens → linetypes, brushes → fills, colours → ACI, symbol
 * shapes → ZALDELIA symbols), which can be saved, exported and imported. Import closes the window
 * with Path, Doc, Options and Map filled; Show returns the dialog only then.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DraneVik.Plugin.Features.Cartography.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using Microsoft.Win32;

namespace DraneVik.Plugin.Features.Cartography.UI;

/// <summary>Nhập bản đồ MapInfo MIF / MID (<c>ZALDELIA_TD_NHAPMIF</c>).</summary>
public sealed class MifImportDialog : Window
{
    private static readonly (MifEncoding Enc, string Name)[] Encodings =
        [(MifEncoding.Auto, "Tự nhận (theo Charset)"), (MifEncoding.Utf8, "UTF-8"), (MifEncoding.Windows1258, "Windows-1258"), (MifEncoding.Tcvn3, "TCVN3 (ABC)")];
    private const string NoColumn = "(không)";

    public string Path { get; private set; } = "";
    public MifDocument? Doc { get; private set; }
    public MifImportOptions Options { get; private set; } = new();
    public MifStyleMap Map { get; private set; }

    private readonly CartoState _s;
    private readonly TextBox _file = new() { IsReadOnly = true, Width = 430 };
    private readonly ComboBox _enc = new() { Width = 200, ItemsSource = Encodings.Select(e => e.Name).ToList(), SelectedIndex = 0 };
    private readonly TextBlock _info = DialogKit.Hint("Chưa chọn tệp.");
    private readonly ComboBox _layerCol = new() { Width = 200 }, _labelCol = new() { Width = 200 };
    private readonly TextBox _prefix = new() { Width = 120 }, _labelMm = new() { Width = 60, Text = "2" };
    private readonly ComboBox _scale;
    private readonly CheckBox _ascii = new() { Content = "Tên layer không dấu (A-Z, 0-9, _)" };
    private readonly CheckBox _hatch = new() { Content = "Tô vùng theo mẫu tô" };
    private readonly CheckBox _texts = new() { Content = "Nhập chữ (TEXT)" };
    private readonly CheckBox _replace = new() { Content = "Thay lần nhập trước của cùng tệp" };
    private readonly CheckBox _trueColor = new() { Content = "Màu không có trong bảng giữ màu RGB (bỏ tick: theo layer)" };
    private readonly ObservableCollection<PenRule> _pens = new();
    private readonly ObservableCollection<BrushRule> _brushes = new();
    private readonly ObservableCollection<ColorRule> _colors = new();
    private readonly ObservableCollection<SymbolRule> _symbols = new();
    private readonly List<DataGrid> _grids = new();
    private readonly TextBlock _status = DlgUtil.Error();

    private MifImportDialog(CartoState s, int scale)
    {
        DialogKit.ApplyTheme(this, "Nhập bản đồ MapInfo (MIF / MID)", 760);
        _s = s;
        _scale = ScaleBox.Make(scale);
        _prefix.Text = s.MifPrefix;
        _ascii.IsChecked = s.MifAscii;
        _hatch.IsChecked = s.MifHatch;
        _texts.IsChecked = true;
        _replace.IsChecked = s.MifReplace;
        Map = CartographySettings.MifMap();
        ShowMap(Map);
        Columns();
        _enc.SelectionChanged += (_, _) => { if (Path.Length > 0) Load(); };

        var tabs = new TabControl { Height = 230, Margin = new Thickness(0, 6, 0, 0) };
        tabs.Items.Add(new TabItem { Header = "Mẫu nét → kiểu đường", Content = Grid(_pens, ("MÃ TỪ", nameof(PenRule.From), 70), ("ĐẾN", nameof(PenRule.To), 70), ("KIỂU ĐƯỜNG AutoCAD (trống = không vẽ)", nameof(PenRule.Linetype), 0)) });
        var brushGrid = Grid(_brushes, ("MÃ TỪ", nameof(BrushRule.From), 70), ("ĐẾN", nameof(BrushRule.To), 70), ("TÔ (none / solid / lines)", nameof(BrushRule.Fill), 150),
            ("GÓC (°)", nameof(BrushRule.AngleDeg), 70), ("CÁCH (mm giấy)", nameof(BrushRule.SpacingMm), 100));
        brushGrid.Columns.Add(new DataGridCheckBoxColumn { Header = "KÉP", Binding = new Binding(nameof(BrushRule.Cross)) });
        tabs.Items.Add(new TabItem { Header = "Mẫu tô", Content = brushGrid });
        var colorTab = new StackPanel();
        colorTab.Children.Add(Grid(_colors, ("MÀU RGB (#RRGGBB)", nameof(ColorRule.Rgb), 160), ("MÀU ACI", nameof(ColorRule.Aci), 0)));
        colorTab.Children.Add(_trueColor);
        tabs.Items.Add(new TabItem { Header = "Màu", Content = colorTab });
        tabs.Items.Add(new TabItem { Header = "Ký hiệu điểm", Content = Grid(_symbols, ("MÃ KÝ HIỆU MapInfo", nameof(SymbolRule.Shape), 150), ("KÝ HIỆU ZALDELIA (khóa)", nameof(SymbolRule.Symbol), 0)) });

        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(GridKit.Wrap(_file, GridKit.Gap(8), GridKit.Btn("Chọn tệp…", Pick)));
        root.Children.Add(_info);
        root.Children.Add(DialogKit.Form(190,
            ("Bảng mã chữ", _enc),
            ("Layer theo cột (trống = tên tệp)", _layerCol),
            ("Tiền tố layer", GridKit.Wrap(_prefix, GridKit.Gap(12), _ascii)),
            ("Tỷ lệ 1:", _scale),
            ("Nhãn theo cột / cao chữ (mm)", GridKit.Wrap(_labelCol, DialogKit.Label("   "), _labelMm))));
        root.Children.Add(GridKit.Wrap(_hatch, GridKit.Gap(16), _texts, GridKit.Gap(16), _replace));
        root.Children.Add(DialogKit.Section("Bảng đổi kiểu"));
        root.Children.Add(tabs);
        root.Children.Add(GridKit.Wrap(GridKit.Btn("Lưu bảng", SaveMap), GridKit.Btn("Xuất bảng…", ExportMap),
            GridKit.Btn("Nhập bảng…", ImportMap), GridKit.Btn("Bảng mặc định", () => ShowMap(MifStyleMap.Default()))));
        root.Children.Add(_status);
        var (ok, _, buttons) = DlgUtil.Buttons("Nhập vào bản vẽ");
        ok.Click += (_, _) => Accept();
        root.Children.Add(buttons);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = SystemParameters.WorkArea.Height - 60 };
    }

    private DataGrid Grid<T>(ObservableCollection<T> rows, params (string Header, string Prop, double Width)[] cols)
    {
        var g = GridKit.Table(rows, false, cols);
        g.Height = 180;
        _grids.Add(g);
        return g;
    }

    private void ShowMap(MifStyleMap m)
    {
        void Fill<T>(ObservableCollection<T> c, IEnumerable<T> src) { c.Clear(); foreach (var x in src) c.Add(x); }
        Fill(_pens, m.Pens);
        Fill(_brushes, m.Brushes);
        Fill(_colors, m.Colors);
        Fill(_symbols, m.Symbols);
        _trueColor.IsChecked = m.TrueColor;
    }

    /// <summary>The style table as edited; null with a message when it has errors.</summary>
    private MifStyleMap? ReadMap()
    {
        foreach (var g in _grids) g.CommitEdit(DataGridEditingUnit.Row, true);
        var m = new MifStyleMap
        {
            Pens = _pens.ToList(), Brushes = _brushes.ToList(), Colors = _colors.ToList(), Symbols = _symbols.ToList(),
            TrueColor = _trueColor.IsChecked == true,
        };
        var issues = m.Validate();
        if (issues.Count == 0) return m;
        _status.Text = string.Join(" ", issues);
        return null;
    }

    private void SaveMap()
    {
        if (ReadMap() is not { } m) return;
        CartographySettings.Save(m);
        _status.Text = "Đã lưu bảng đổi kiểu.";
    }

    private void ExportMap()
    {
        if (ReadMap() is not { } m) return;
        var path = SurveyDialogKit.SaveFile(this, "Xuất bảng đổi kiểu MIF", "Bang doi kieu MIF.json", "JSON (*.json)|*.json");
        if (path == null) return;
        try { File.WriteAllText(path, JsonSerializer.Serialize(m, new JsonSerializerOptions { WriteIndented = true })); _status.Text = "Đã xuất " + path; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _status.Text = "Không ghi được tệp: " + ex.Message; }
    }

    private void ImportMap()
    {
        var d = new OpenFileDialog { Title = "Nhập bảng đổi kiểu MIF", Filter = "JSON (*.json)|*.json" };
        if (d.ShowDialog(this) != true) return;
        try
        {
            var m = JsonSerializer.Deserialize<MifStyleMap>(File.ReadAllText(d.FileName)) ?? new MifStyleMap();
            var issues = m.Validate();
            if (issues.Count > 0) { _status.Text = "Bảng không dùng được: " + string.Join(" ", issues); return; }
            ShowMap(m);
            _status.Text = "Đã nạp bảng — bấm \"Lưu bảng\" để giữ cho lần sau.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { _status.Text = "Không đọc được bảng: " + ex.Message; }
    }

    private void Pick()
    {
        var d = new OpenFileDialog { Title = "Chọn tệp MapInfo", Filter = "MapInfo Interchange (*.mif)|*.mif" };
        if (Directory.Exists(_s.MifFolder)) d.InitialDirectory = _s.MifFolder;
        if (d.ShowDialog(this) != true) return;
        Path = d.FileName;
        _file.Text = Path;
        Load();
    }

    /// <summary>The MID file beside the MIF file (same name, any letter case); null when there is none.</summary>
    private static string? MidOf(string mif) =>
        Directory.GetFiles(System.IO.Path.GetDirectoryName(mif)!, System.IO.Path.GetFileNameWithoutExtension(mif) + ".*")
            .FirstOrDefault(f => System.IO.Path.GetExtension(f).Equals(".mid", StringComparison.OrdinalIgnoreCase));

    private void Load()
    {
        Doc = null;
        try
        {
            var mid = MidOf(Path);
            Doc = MifReader.Read(File.ReadAllBytes(Path), mid != null ? File.ReadAllBytes(mid) : null, Encodings[Math.Max(0, _enc.SelectedIndex)].Enc);
            var all = Doc.Objects.SelectMany(o => o.Flatten()).ToList();
            var sample = all.Where(o => o.Kind == MifKind.Text).Select(o => o.Text)
                .Concat(Doc.Objects.SelectMany(o => o.Attributes)).FirstOrDefault(t => t.Any(c => c > 127)) ?? "";
            var (warn, msg) = MifReader.Assess(Doc);
            _info.Text = $"Bảng mã {Doc.EncodingUsed} (Charset \"{Doc.Charset}\"){(mid == null ? ", không có tệp MID" : "")}: "
                + string.Join(", ", all.GroupBy(o => o.Kind).Select(g => $"{g.Count()} {g.Key}"))
                + $". Cột: {(Doc.Columns.Count == 0 ? "(không)" : string.Join(", ", Doc.Columns.Select(c => c.Name)))}."
                + (sample.Length > 0 ? $" Chữ mẫu: \"{sample}\"." : "")
                + $"\n{(warn ? "⚠ " : "")}{msg}" + (Doc.Warnings.Count > 0 ? $"\n{Doc.Warnings.Count} cảnh báo khi đọc." : "");
            _status.Text = "";
        }
        catch (Exception ex) when (ex is MifException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            _info.Text = "Không đọc được tệp: " + ex.Message;
        }
        Columns();
    }

    private void Columns()
    {
        var cols = new[] { NoColumn }.Concat(Doc?.Columns.Select(c => c.Name) ?? []).ToList();
        _layerCol.ItemsSource = cols;
        _labelCol.ItemsSource = cols;
        _layerCol.SelectedIndex = _labelCol.SelectedIndex = 0;
    }

    private void Accept()
    {
        var err = new List<string>();
        int? sc = ScaleBox.Read(_scale, err);
        double mm = GridKit.Num(_labelMm.Text, "Cao chữ nhãn", err) ?? 2;
        if (mm <= 0) err.Add("Cao chữ nhãn phải dương.");
        if (Doc == null) err.Add("Chọn tệp MIF đọc được.");
        if (err.Count > 0 || sc == null) { _status.Text = string.Join(" ", err); return; }
        if (ReadMap() is not { } m) return;
        string Col(ComboBox c) => c.SelectedItem is string s && s != NoColumn ? s : "";
        Map = m;
        Options = new MifImportOptions(Encodings[Math.Max(0, _enc.SelectedIndex)].Enc, Col(_layerCol), _prefix.Text.Trim(), _ascii.IsChecked == true,
            sc.Value, _hatch.IsChecked == true, _texts.IsChecked == true, Col(_labelCol), mm, _replace.IsChecked == true);
        _s.MifPrefix = Options.Prefix;
        _s.MifAscii = Options.Ascii;
        _s.MifHatch = Options.Hatch;
        _s.MifReplace = Options.Replace;
        _s.MifFolder = System.IO.Path.GetDirectoryName(Path) ?? "";
        CartographySettings.Save(_s);
        DialogResult = true;
    }

    public static MifImportDialog? Show(CartoState s, int scale)
    {
        var d = new MifImportDialog(s, scale);
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d) == true ? d : null;
    }
}
