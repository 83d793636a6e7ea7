/*
 * Shows a modal settings window for spot-elevation labels and returns a new CosSettings only when
 * Save passes validation. The constructor copies the incoming settings into the controls and
 * builds one grid row per source layer. Two handlers keep the map-scale combo and the text-height
 * box in step. Save parses and range-checks the inputs, then converts the tolerance from
 * millimetres back to drawing units. Show returns null when the window is cancelled or closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Thiết lập điểm cos: ngưỡng nội suy, cỡ chữ, layer nguồn cao độ.</summary>
public sealed class CosSettingsDialog : Window
{
    /// <summary>
    /// Comes from the shared footer built by SurveyDialogKit.Foot; Save writes its validation messages here
    /// instead of closing the window.
    /// </summary>
    private readonly TextBlock _status;

    /// <summary>
    /// Holds the incoming settings until Save replaces it with a new object, but Show reads it only
    /// after a successful Save.
    /// </summary>
    public CosSettings Result { get; private set; }

    private readonly ObservableCollection<LayerRow> _layers = new();

    private readonly CheckBox _auto = new() { Content = "Tự cập nhật cao độ khi copy / di chuyển điểm cos", Margin = new(0, 4, 0, 8) };
    private readonly CheckBox _showStt = new() { Content = "Hiện số thứ tự (STT)", Margin = new(0, 4, 16, 4) };
    private readonly CheckBox _showCode = new() { Content = "Hiện mã điểm", Margin = new(0, 4, 0, 4) };
    private readonly TextBox _tol = new() { Width = 80 };
    private readonly TextBox _height = new() { Width = 80 };
    private readonly ComboBox _dec = new() { Width = 80, ItemsSource = new[] { 1, 2, 3 } };
    // Tỷ lệ bản đồ: chọn nhanh → cỡ chữ đặt theo đúng 2 mm trên BẢN VẼ. CAD bản đồ vẽ ở đơn vị mặt đất
    // (1:2.000 → 1 đơn vị vẽ = 2 m) nên cỡ chữ phải chia theo tỷ lệ.
    private readonly ComboBox _scale = new() { Width = 120 };
    private readonly RadioButton _allLayers = new() { Content = "Mọi layer đang bật", Margin = new(0, 4, 16, 4) };

    private readonly RadioButton _chosen = new()
        { Content = "Chỉ các layer tick dưới đây", Margin = new(0, 4, 0, 4) };

    private CosSettingsDialog(CosSettings s, IReadOnlyList<(string Layer, int N)> layers)
    {
        DialogKit.ApplyTheme(this, "Thiết lập điểm cos", 560);
        Result = s;
        _auto.IsChecked = s.Auto;
        // LineTolerance is kept in drawing units and shown in millimetres, so 0.001 is displayed
        // as "1"; Save divides by 1000 to undo this.
        _tol.Text = (s.LineTolerance * 1000).ToString("0.###", CultureInfo.InvariantCulture);
        _height.Text = s.TextHeight.ToString("0.###", CultureInfo.InvariantCulture);
        // Clamps to the combo's items 1..3, so a stored 0 selects 1 and a stored 5 selects 3.
        _dec.SelectedItem = Math.Max(1, Math.Min(3, s.Decimals));

        _scale.Items.Add("Tự nhập");
        foreach (var den in CosSettings.CommonScales) _scale.Items.Add("1:" + den);
        // Item 0 is manual entry, so preset i sits at combo index i+1; a MapScale not in
        // CommonScales, including 0, selects manual entry.
        var si = Array.IndexOf(CosSettings.CommonScales, s.MapScale);
        _scale.SelectedIndex = si >= 0 ? si + 1 : 0;
        _scale.SelectionChanged += (_, _) =>
        {
            // Picking a preset overwrites the height with the preset value. The TextChanged
            // handler below then sees a matching value and leaves the preset selected.
            if (_scale.SelectedIndex > 0)
                _height.Text = CosSettings.HeightForScale(CosSettings.CommonScales[_scale.SelectedIndex - 1])
                    .ToString("0.###", CultureInfo.InvariantCulture);
        };
        // Gõ cỡ chữ lẻ (vẽ sẵn CAD bản đồ) → về "Tự nhập".
        _height.TextChanged += (_, _) =>
        {
            // A typed height that differs from the selected preset by more than 1e-9 switches the
            // combo back to manual entry. Index 0 does nothing in SelectionChanged, so the two
            // handlers cannot loop.
            if (_scale.SelectedIndex > 0 && DialogKit.Num(_height, out var h)
                && Math.Abs(h - CosSettings.HeightForScale(CosSettings.CommonScales[_scale.SelectedIndex - 1])) > 1e-9)
                _scale.SelectedIndex = 0;
        };

        // Case-insensitive, so a saved layer named in different case still ticks its row.
        var use = new HashSet<string>(s.SourceLayers, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, count) in layers)
            _layers.Add(new LayerRow { Name = name, Use = use.Contains(name), Info = count + " đối tượng có cao độ" });
        (s.SourceLayers.Count == 0 ? _allLayers : _chosen).IsChecked = true;
        _showStt.IsChecked = s.ShowStt;
        _showCode.IsChecked = s.ShowCode;
        // Ép màu chữ checkbox / radio theo token theme.
        _showStt.SetResourceReference(Control.ForegroundProperty, "Zaldelia.Text");
        _showCode.SetResourceReference(Control.ForegroundProperty, "Zaldelia.Text");
        _auto.SetResourceReference(Control.ForegroundProperty, "Zaldelia.Text");
        _allLayers.SetResourceReference(Control.ForegroundProperty, "Zaldelia.Text");
        _chosen.SetResourceReference(Control.ForegroundProperty, "Zaldelia.Text");

        var root = new DockPanel { Margin = new Thickness(12) };
        var head = new StackPanel();
        head.Children.Add(DialogKit.Hint("Điểm cos ZALDELIA CAD là block: copy / di chuyển lên 3DPOLY / LINE " +
            "có cao độ → cao độ nội suy theo tuyến; vào trong 3DFACE / lưới mặt (mặt 3D bề mặt) → nội suy theo " +
            "tam giác; không có nguồn → giữ cos cũ và tô đỏ."));
        head.Children.Add(_auto);
        head.Children.Add(DialogKit.Form(200,
            ("Sai số bám tuyến (mm)", _tol),
            ("Tỷ lệ bản đồ (chữ 2 mm trên giấy)", _scale),
            ("Cỡ chữ cos (đổi cả bản vẽ)", _height),
            ("Số chữ số lẻ", _dec)));
        head.Children.Add(DialogKit.Section("HIỆN TRÊN ĐIỂM COS (CẢ BẢN VẼ)"));
        head.Children.Add(GridKit.Wrap(_showStt, _showCode));
        head.Children.Add(DialogKit.Section("LAYER LẤY CAO ĐỘ"));
        head.Children.Add(GridKit.Wrap(_allLayers, _chosen));
        // The extra hint appears only when the caller passes no layers with elevations.
        if (_layers.Count == 0)
            head.Children.Add(DialogKit.Hint("Bản vẽ chưa có 3DPOLY / LINE / đồng mức có cao độ, 3DFACE hay " +
                "lưới mặt — điểm cos copy / di chuyển sẽ giữ cos cũ (tô đỏ). Vẽ Mặt 3D của bề mặt " +
                "(ZALDELIA_LT_MAT3D) hoặc đường gãy 3D để làm nguồn cao độ."));

        var grid = new DataGrid
        {
            ItemsSource = _layers,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            Height = 220,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // PropertyChanged writes each tick into LayerRow.Use at once, so Save reads the ticks
        // without the grid's row edit being committed.
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "DÙNG", Binding = new System.Windows.Data.Binding(nameof(LayerRow.Use)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = 50 });
        grid.Columns.Add(new DataGridTextColumn { Header = "LAYER", Binding = new System.Windows.Data.Binding(nameof(LayerRow.Name)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "NGUỒN", Binding = new System.Windows.Data.Binding(nameof(LayerRow.Info)), IsReadOnly = true, Width = 170 });

        var (foot, actions, status) = SurveyDialogKit.Foot(this, "lt.diemcos");
        _status = status!;
        actions.Children.Add(SurveyDialogKit.Primary("Lưu", Save));
        actions.Children.Add(new Button
        {
            Content = "Hủy", IsCancel = true,
            Padding = new Thickness(16, 6, 16, 6),
        });

        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(head);
        root.Children.Add(foot);
        // The grid is added last, so the DockPanel gives it the space left between header and
        // footer.
        root.Children.Add(grid);
        Content = root;
    }

    /// <summary>
    /// Builds the dialog with default settings and two fixed layer rows, without showing it.
    /// </summary>
    internal static Window Build() => new CosSettingsDialog(new CosSettings(), new[]
    {
        ("TD-DIEM_COS", 3),
        ("30.9.26", 11),
    });

    public static CosSettings? Show(CosSettings s, IReadOnlyList<(string Layer, int N)> layers)
    {
        var d = new CosSettingsDialog(s, layers);
        // Cancel has IsCancel and leaves DialogResult unset, so only a Save that passes validation
        // returns settings.
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d) == true ? d.Result : null;
    }

    private void Save()
    {
        // The tolerance must lie in (0, 1000] mm and the height in (0, 100]; on the first failure
        // Save shows a message and keeps the window open.
        if (!DialogKit.Num(_tol, out var tol) || tol <= 0 || tol > 1000)
        {
            _status.Text = "Sai số bám tuyến: số dương (mm), vd 1.";
            return;
        }

        if (!DialogKit.Num(_height, out var h) || h <= 0 || h > 100)
        {
            _status.Text = "Cỡ chữ: số dương, vd 1.";
            return;
        }

        // Sai số (mm) → ĐƠN VỊ VẼ; cỡ chữ (mm theo giấy) KHÔNG đổi đơn vị.
        var chosen = _chosen.IsChecked == true
            ? _layers.Where(l => l.Use).Select(l => l.Name).ToList()
            : new List<string>();
        // An empty list would be read as all layers, so ticked-layers mode with no ticks is
        // refused instead of being saved silently.
        if (_chosen.IsChecked == true && chosen.Count == 0)
        {
            _status.Text = "Tick ít nhất 1 layer, hoặc chọn \"Mọi layer đang bật\".";
            return;
        }

        // Decimals falls back to 2 if nothing is selected. MapScale is stored as 0 when manual
        // entry is chosen.
        Result = new CosSettings
        {
            Auto = _auto.IsChecked == true,
            LineTolerance = tol / 1000.0,
            TextHeight = h,
            Decimals = (int?)_dec.SelectedItem ?? 2,
            SourceLayers = chosen,
            ShowStt = _showStt.IsChecked == true,
            ShowCode = _showCode.IsChecked == true,
            MapScale = _scale.SelectedIndex > 0 ? CosSettings.CommonScales[_scale.SelectedIndex - 1] : 0,
        };
        // Setting DialogResult closes the modal window and makes ShowModalWindow return true.
        DialogResult = true;
    }

    /// <summary>Hàng layer cho DataGrid (DÙNG tick / TÊN / NGUỒN).</summary>
    public sealed class LayerRow
    {
        /// <summary>
        /// These are plain properties with no change notification; the grid writes into them
        /// through its bindings.
        /// </summary>
        public bool Use { get; set; }
        public string Name { get; set; } = "";
        public string Info { get; set; } = "";
    }
}
