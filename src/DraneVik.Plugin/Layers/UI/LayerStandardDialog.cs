/*
 * Shows the drawing's layers in a grid with a suggested standard name for each, and returns the
 * rename mapping the user confirms. One LayerRow is built per layer from LayerSuggester, and every
 * row's change notification refreshes the apply button, so tick and edit counts stay live. The
 * period box rebuilds the Targets list that every row's combo box binds to. Show blocks on a modal
 * window and returns _result, which is set only once Apply_Click passes all its checks. Mapping
 * import and export go through LayerCatalog's stored mapping rather than straight to the rows.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DraneVik.Plugin.Features.Layers.Logic;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Layers.UI;

/// <summary>Một dòng = một layer cũ + gợi ý layer chuẩn. Bind thẳng vào DataGrid.</summary>
public sealed class LayerRow : INotifyPropertyChanged
{
    private bool _apply;
    private string _target = "";
    /// <summary>
    /// Layers that are already standard get an empty target and a fixed reason. Only non-standard
    /// rows whose suggestion is Save or Sure start ticked, so weaker guesses must be ticked by
    /// hand.
    /// </summary>
    public LayerRow(LayerInfo info, LayerSuggestion s)
    {
        Info = info;
        _target = info.IsStandard ? "" : s.Target;
        Reason = info.IsStandard ? "Đã đúng chuẩn" : s.Reason;
        Confidence = s.Confidence;
        _apply = !info.IsStandard && s.Confidence is Confidence.Save or Confidence.Sure;
    }

    public LayerInfo Info { get; }
    public string Name => Info.Name;

    /// <summary>
    /// Formatted with the current culture's group separators; for example, 12345 shows as "12,345"
    /// under an English culture.
    /// </summary>
    public string Count => Info.Content.Total.ToString("N0");

    /// <summary>Layer hệ thống (0, Defpoints) không bao giờ được đụng.</summary>
    public bool CanApply => !Info.IsStandard && !LayerStandard.IsSystem(Info.Name);

    public Confidence Confidence { get; }
    public string Reason { get; }

    /// <summary>
    /// Lists at most three non-zero categories, in the fixed order below. For example, 5 points, 12
    /// polylines, 3 texts and 1 hatch give "5 điểm, 12 đường, 3 chữ", and the hatch is dropped.
    /// </summary>
    public string Content
    {
        get
        {
            var c = Info.Content;
            var parts = new List<string>();
            void Add(int n, string what) { if (n > 0) parts.Add($"{n:N0} {what}"); }
            Add(c.Points, "điểm");
            Add(c.ElevationTexts, "chữ cao độ");
            Add(c.Polylines3d, "PL 3D");
            Add(c.Polylines, "đường");
            Add(c.Texts, "chữ");
            Add(c.Hatches, "hatch");
            Add(c.Blocks, "block");
            Add(c.Dimensions, "kích thước");
            return c.Total == 0 ? "(rỗng)" : string.Join(", ", parts.Take(3));
        }
    }

    public bool Apply
    {
        get => _apply;
        // Raises the notification even when the value is unchanged; the dialog relies on this to
        // recount ticked rows.
        set { _apply = value; Changed(); }
    }

    public string Target
    {
        get => _target;
        // A null from the binding becomes "", so callers can call Trim and read Length without
        // null checks.
        set { _target = value ?? ""; Changed(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in "Apply" or "Target", which is the name the grid bindings listen
    /// for.
    /// </summary>
    private void Changed([CallerMemberName] string? p = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}

public partial class LayerStandardDialog : Window
{
    private readonly List<LayerRow> _rows;
    private readonly IReadOnlyList<LayerSpec> _specs;
    private LayerDialogResult? _result;
    /// <summary>Các tên chuẩn khả dụng theo kỳ đang chọn (2027, 2027T04, NT, TK…).</summary>
    public ObservableCollection<string> Targets { get; } = new();

    /// <summary>
    /// Private so the dialog is only reachable through Show, which is what returns the result.
    /// </summary>
    private LayerStandardDialog(IReadOnlyList<LayerInfo> layers,
        IReadOnlyList<LayerSpec> specs, IReadOnlyDictionary<string, string> saved)
    {
        InitializeComponent();
        _specs = specs;
        // The saved mapping is passed to the suggester so names remembered from earlier runs can
        // shape each row's suggestion.
        _rows = layers.Select(l => new LayerRow(l,
            LayerSuggester.Suggest(l.Name, l.Content, saved))).ToList();
        // Đổi tick/ô chọn → cập nhật nút áp dụng.
        foreach (var r in _rows)
            r.PropertyChanged += (_, _) => UpdateButton();
        // DataContext must be the window itself, because each row's ComboBox finds Targets through
        // its Window ancestor.
        DataContext = this;
        Grid.ItemsSource = _rows;
        // Setting the text fires Period_Changed, which fills Targets. If no suggested target
        // matches a catalog spec, the current year is used.
        PeriodBox.Text = MostCommonPeriod() ?? DateTime.Now.Year.ToString();
        ApplyFilter();

        // Counts every layer that is neither standard nor a system layer, whether or not it is
        // ticked.
        var bads = _rows.Count(r => r.CanApply);
        var totalObjects = layers.Sum(l => l.Content.Total);
        SummaryText.Text = bads == 0
            ? $"Bản vẽ có {layers.Count} layer — tất cả đã đúng chuẩn."
            : $"Bản vẽ có {layers.Count} layer, {bads} layer chưa đúng chuẩn " +
              $"({_rows.Where(r => r.CanApply).Sum(r => r.Info.Content.Total):N0} / {totalObjects:N0} đối tượng).";
        UpdateButton();
    }

    /// <summary>
    /// Returns null when the window closes any other way than a successful Apply_Click, so null
    /// means the user cancelled.
    /// </summary>
    public static LayerDialogResult? Show(IReadOnlyList<LayerInfo> layers,
        IReadOnlyList<LayerSpec> specs, IReadOnlyDictionary<string, string> saved)
    {
        var win = new LayerStandardDialog(layers, specs, saved);
        AcadApp.ShowModalWindow(win);
        return win._result;
    }

    /// <summary>Kỳ xuất hiện phổ biến nhất trong gợi ý (để gợi ý ban đầu).</summary>
    private string? MostCommonPeriod() =>
        _rows.Select(r => LayerStandard.Find(_specs, r.Target, out var p) == null ? null : p)
            .Where(p => p != null).Select(p => p!)
            .GroupBy(p => p).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;

    /// <summary>Đổi kỳ → danh sách tên chuẩn đổi theo kỳ.</summary>
    private void Period_Changed(object sender, TextChangedEventArgs e)
    {
        // Input is trimmed and upper-cased, so "2027t04" is checked and used as "2027T04".
        var period = PeriodBox.Text.Trim().ToUpperInvariant();
        var year = LayerStandard.IsPeriod(period);
        Targets.Clear();
        foreach (var s in _specs.OrderBy(s => s.Name))
            Targets.Add(s.Periodic ? $"{s.Name}-{(year ? period : DateTime.Now.Year.ToString())}" : s.Name);
        // An empty box clears the error without an error message, but the names still carry the
        // current-year suffix.
        ErrorText.Text = year || period.Length == 0 ? ""
            : "Kỳ không hợp lệ (vd 2027, 2026Q4, 2027T03, NT, TK).";
    }

    private void Filter_Click(object sender, RoutedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        // This is the same default view the DataGrid shows, because its ItemsSource is _rows, so
        // the filter hides rows in the grid directly.
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(_rows);
        view.Filter = OnlyBadBox.IsChecked == true ? o => ((LayerRow)o).CanApply : null;
    }

    private void TickSure_Click(object sender, RoutedEventArgs e)
    {
        // Resets every applicable row, unticking rows with an empty target or lower confidence.
        // Rows that can't be applied are left as they are.
        foreach (var r in _rows.Where(r => r.CanApply))
            r.Apply = r.Target.Length > 0 && r.Confidence is Confidence.Save or Confidence.Sure;
    }

    private void UntickAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var r in _rows) r.Apply = false;
    }

    private void Row_Changed(object sender, RoutedEventArgs e) => UpdateButton();

    private void UpdateButton()
    {
        // The CanApply check keeps a tick on a standard or system row from being counted.
        var n = _rows.Count(r => r.Apply && r.CanApply);
        ApplyButton.Content = n == 0 ? "Áp dụng" : $"Áp dụng ({n} layer)";
        ApplyButton.IsEnabled = n > 0;
    }

    private void ImportMap_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Nhập bảng ánh xạ layer", Filter = "Bảng ánh xạ (*.json)|*.json"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Errors from the import or from re-reading the store land in the catch below and are
            // shown instead of thrown.
            var n = LayerCatalog.ImportMapping(dlg.FileName);
            // The stored mapping is read back after import, and only rows still open to renaming
            // get a target and a tick.
            var saved = LayerCatalog.LoadMapping();
            foreach (var r in _rows.Where(r => r.CanApply && saved.ContainsKey(r.Name)))
            { r.Target = saved[r.Name]; r.Apply = true; }
            ErrorText.Text = $"Đã nhập {n} dòng ánh xạ.";
        }
        catch (Exception ex) { ErrorText.Text = "Không đọc được file: " + ex.Message; }
    }

    private void ExportMap_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Xuất bảng ánh xạ layer", Filter = "Bảng ánh xạ (*.json)|*.json",
            FileName = "anh-xa-layer-ZALDELIA.json"
        };
        if (dlg.ShowDialog(this) != true) return;
        // Writes every well-formed row, ticked or not, into the store before export, so the file
        // includes this drawing's current choices.
        try
        {
            LayerCatalog.SaveMapping(CurrentMapping(onlyTicked: false));
            LayerCatalog.ExportMapping(dlg.FileName);
            ErrorText.Text = "Đã lưu " + dlg.FileName;
        }
        catch (Exception ex) { ErrorText.Text = "Không ghi được file: " + ex.Message; }
    }

    /// <summary>Bảng ánh xạ tên cũ → tên chuẩn hợp lệ (chỉ các dòng đang tick nếu onlyTicked).</summary>
    private Dictionary<string, string> CurrentMapping(bool onlyTicked) =>
        _rows.Where(r => r.CanApply && (!onlyTicked || r.Apply)
                      && LayerStandard.IsWellFormed(r.Target.Trim()))
             .ToDictionary(r => r.Name, r => r.Target.Trim(), StringComparer.OrdinalIgnoreCase);

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Targets are normalized on the rows themselves, so the grid shows the upper-cased names
        // the result will use.
        var rows = _rows.Where(r => r.Apply && r.CanApply).ToList();
        foreach (var r in rows) r.Target = r.Target.Trim().ToUpperInvariant();
        // The checks run in order: empty target, then malformed name, then names not in the
        // catalog. The first failure stops the apply and keeps the dialog open.
        var missing = rows.Where(r => r.Target.Length == 0).Select(r => r.Name).ToList();
        if (missing.Count > 0)
        {
            ErrorText.Text = "Chưa chọn layer chuẩn cho: " + string.Join(", ", missing.Take(4));
            return;
        }
        // Tên tự gõ vào phải đúng dạng NHÓM-ĐỐI_TƯỢNG.
        var bad = rows.Where(r => !LayerStandard.IsWellFormed(r.Target)).Select(r => r.Target).ToList();
        if (bad.Count > 0)
        {
            ErrorText.Text = "Tên chưa đúng dạng NHÓM-ĐỐI_TƯỢNG: " + string.Join(", ", bad.Take(4));
            return;
        }
        // Well-formed names that match no catalog spec are listed once each, at most ten, for
        // confirmation; declining leaves the dialog open.
        var tempNames = rows.Where(r => LayerStandard.Find(_specs, r.Target, out _) == null)
            .Select(r => r.Target).Distinct().ToList();
        if (tempNames.Count > 0 && !Core.Dialogs.Ask(
                $"Các layer sau chưa có trong danh mục chuẩn, sẽ được tạo mới:\n" +
                string.Join("\n", tempNames.Take(10)) + "\n\nTiếp tục?"))
            return;
        // The result holds only ticked, well-formed rows, keyed case-insensitively by old layer
        // name, plus the style and save choices.
        _result = new LayerDialogResult(
            CurrentMapping(onlyTicked: true), StyleBox.IsChecked == true, SaveBox.IsChecked == true);
        DialogResult = true;
    }

}
