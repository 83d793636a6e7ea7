/*
 * Edits a set of named offset presets and returns the chosen preset together with the updated set.
 * Each preset is a table of rows giving a distance, side, layer, linetype, colour and note. Grid
 * rows are plain strings, so any text can be typed. Load converts a stored preset into rows, and
 * Read converts rows back, checking each row and then the whole preset through
 * OffsetPlan.Validate. Picking a name in the combo loads that preset. The save and delete buttons
 * change the shared OffsetSettings and write it to SettingsStore at once, while Ok merges the
 * current rows into the set without writing it.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.Utilities.Logic;

namespace DraneVik.Plugin.Features.Utilities.UI;

/// <summary>One editable layer row: string fields so the grid can type-in and validate.</summary>
public sealed class OffsetRowView
{
    public string Distance { get; set; } = "";
    /// <summary>
    /// Must equal one of the Sides strings for the combo column to show it; Read turns any other
    /// value into OffsetSide.Both.
    /// </summary>
    public string Side { get; set; } = "Hai bên";
    public string Layer { get; set; } = "";
    public string Linetype { get; set; } = "ByLayer";
    /// <summary>
    /// Kept as text and checked with int.TryParse in Read, which treats a null value as 256.
    /// </summary>
    public string Color { get; set; } = "256";
    public string Note { get; set; } = "";
}

/// <summary>Editor for the offset preset sets (named tables of layers).</summary>
public sealed class OffsetDialog : Window
{
    /// <summary>
    /// Load indexes this array with the OffsetSide value and Read casts IndexOf back, so its order
    /// must stay aligned with the enum.
    /// </summary>
    private static readonly string[] Sides = ["Trái", "Phải", "Hai bên"];
    private readonly OffsetSettings _s;
    private readonly ObservableCollection<OffsetRowView> _rows = [];
    private readonly ComboBox _preset = new() { Width = 260, IsEditable = true };
    private readonly CheckBox _delete = UKit.Check("Xóa đường gốc sau khi rải");
    /// <summary>
    /// Set while code changes the combo's items or text, so SelectionChanged does not reload rows
    /// in the middle of that update.
    /// </summary>
    private bool _loading;

    private OffsetDialog(OffsetSettings s)
    {
        DialogKit.ApplyTheme(this, "Rải nhiều đường song song", width: 760);
        // The normalized object becomes the working set; every later Upsert, removal and save goes
        // to _s.
        _s = s.Normalize();
        foreach (var p in _s.Presets) _preset.Items.Add(p.Name);
        _preset.Text = _s.Current;
        _delete.IsChecked = _s.DeleteSource;

        var grid = new DataGrid
        {
            ItemsSource = _rows, AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true,
            HeadersVisibility = DataGridHeadersVisibility.Column, Height = 230, Margin = new Thickness(0, 6, 0, 0)
        };
        // The PropertyChanged trigger pushes each keystroke into the row object. A width of 0
        // gives star sizing, so that column takes the remaining space.
        DataGridColumn Text(string k, string p, double w) => new DataGridTextColumn
        {
            Header = k, Binding = new Binding(p) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
            Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star)
        };
        grid.Columns.Add(Text("KHOẢNG CÁCH", nameof(OffsetRowView.Distance), 95));
        grid.Columns.Add(new DataGridComboBoxColumn { Header = "PHÍA", ItemsSource = Sides, SelectedItemBinding = new Binding(nameof(OffsetRowView.Side)), Width = new DataGridLength(85) });
        grid.Columns.Add(Text("LAYER", nameof(OffsetRowView.Layer), 150));
        grid.Columns.Add(Text("KIỂU ĐƯỜNG", nameof(OffsetRowView.Linetype), 95));
        grid.Columns.Add(Text("MÀU", nameof(OffsetRowView.Color), 50));
        grid.Columns.Add(Text("GHI CHÚ", nameof(OffsetRowView.Note), 0));

        // Load runs only when the selected item is a listed name and no code-driven update is in
        // progress.
        _preset.SelectionChanged += (_, _) => { if (!_loading && _preset.SelectedItem is string n) Load(n); };
        var save = TKit.Btn("Lưu bộ", (_, _) => SavePreset(), "Lưu các dòng thành bộ thông số với tên đang ghi");
        var del = TKit.Btn("Xóa bộ", (_, _) => DeletePreset());

        var body = new DockPanel();
        var top = new StackPanel();
        top.Children.Add(DialogKit.Hint("Mỗi dòng một khoảng cách tính từ đường gốc (đơn vị bản vẽ). Phía theo hướng vẽ của đường gốc; \"Hai bên\" rải cả trái và phải. Kiểu đường ByLayer = theo layer; màu 256 = theo layer. Số liệu ví dụ — nhập theo thiết kế được duyệt."));
        top.Children.Add(UKit.Wrap(DialogKit.Label("Bộ thông số"), TKit.Gap(8), _preset, TKit.Gap(6), save, del));
        // The top and bottom parts are added before the grid, so the grid, as the DockPanel's last
        // child, fills the space between them.
        DockPanel.SetDock(top, System.Windows.Controls.Dock.Top);
        DockPanel.SetDock(_delete, System.Windows.Controls.Dock.Bottom);
        body.Children.Add(top);
        body.Children.Add(_delete);
        body.Children.Add(grid);
        // Fills the grid with the current preset before the frame is built.
        Load(_s.Current);
        UKit.Frame(this, body, "Chọn đường", Ok);
    }

    /// <summary>
    /// An unknown name returns early and leaves the rows as they are.
    /// </summary>
    private void Load(string name)
    {
        var p = _s.Find(name);
        if (p == null) return;
        _loading = true;
        _rows.Clear();
        foreach (var r in p.Rows)
            _rows.Add(new OffsetRowView
            {
                Distance = UKit.F(r.Distance), Side = Sides[(int)r.Side], Layer = r.Layer, Linetype = r.Linetype,
                Color = r.Color.ToString(UKit.Inv), Note = r.Note
            });
        _preset.Text = p.Name;
        _loading = false;
    }

    /// <summary>Current rows back into a preset, validated.</summary>
    private OffsetPreset? Read(out string error)
    {
        error = "";
        var p = new OffsetPreset { Name = _preset.Text.Trim() };
        // Counts every row, skipped ones included, so messages match the position in the grid. For
        // example, a blank first row followed by a second row whose distance is "abc" reports row
        // 2.
        var line = 0;
        foreach (var v in _rows)
        {
            line++;
            // A row with neither distance nor layer is skipped, so empty lines in the table are
            // harmless.
            if (string.IsNullOrWhiteSpace(v.Distance) && string.IsNullOrWhiteSpace(v.Layer)) continue;
            if (!Numbers.TryParse(v.Distance, out var d)) { error = $"Dòng {line}: khoảng cách không phải số."; return null; }
            // Only the integer form is checked in this loop; the 0–256 range named in the message
            // is not tested here.
            if (!int.TryParse((v.Color ?? "256").Trim(), out var col)) { error = $"Dòng {line}: màu phải là số 0–256."; return null; }
            var layer = (v.Layer ?? "").Trim();
            // An empty layer is accepted; only a non-empty name is checked.
            if (layer.Length > 0 && TKit.BadLayer(layer)) { error = $"Dòng {line}: tên layer không hợp lệ."; return null; }
            var sideIdx = Array.IndexOf(Sides, v.Side);
            p.Rows.Add(new OffsetRow
            {
                Distance = d, Side = sideIdx < 0 ? OffsetSide.Both : (OffsetSide)sideIdx,
                Layer = layer, Linetype = (v.Linetype ?? "").Trim(), Color = col, Note = v.Note ?? ""
            });
        }
        // OffsetPlan.Validate checks the whole preset, and a non-null return is the error text.
        var why = OffsetPlan.Validate(p);
        if (why != null) { error = why; return null; }
        return p;
    }

    /// <summary>
    /// Writes to SettingsStore immediately, whether or not the dialog is later confirmed. A name is
    /// required here, whereas Ok supplies a default one.
    /// </summary>
    private void SavePreset()
    {
        var p = Read(out var why);
        if (p == null) { Dialogs.Warn(why); return; }
        if (p.Name.Length == 0) { Dialogs.Warn("Gõ tên bộ thông số."); return; }
        _s.Upsert(p);
        _loading = true;
        // Guarded so that adding the new name does not fire Load.
        if (!_preset.Items.Contains(p.Name)) _preset.Items.Add(p.Name);
        _loading = false;
        SettingsStore.Save("cc-raiduong", _s);
    }

    private void DeletePreset()
    {
        var name = _preset.Text.Trim();
        var p = _s.Find(name);
        if (p == null) return;
        _s.Presets.Remove(p);
        // Normalize runs again after the removal, before _s.Current is loaded into the grid.
        _s.Normalize();
        _loading = true;
        _preset.Items.Remove(p.Name);
        _loading = false;
        Load(_s.Current);
        SettingsStore.Save("cc-raiduong", _s);
    }

    /// <summary>
    /// The rows are merged into the set with Upsert and DeleteSource is updated, but nothing is
    /// written to SettingsStore here.
    /// </summary>
    private bool Ok(TextBlock status)
    {
        var p = Read(out var why);
        if (p == null) { status.Text = why; return false; }
        if (p.Name.Length == 0) p.Name = "Bộ đang dùng";
        _s.Upsert(p);
        _s.DeleteSource = _delete.IsChecked == true;
        Chosen = p;
        return true;
    }

    public OffsetSettings Result => _s;
    /// <summary>
    /// Set only by Ok; Show treats null as no choice.
    /// </summary>
    public OffsetPreset? Chosen { get; private set; }

    public static (OffsetSettings settings, OffsetPreset preset)? Show(OffsetSettings s)
    {
        var dlg = new OffsetDialog(s);
        // Both a true dialog result and a chosen preset are needed; otherwise Show returns null.
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg) == true && dlg.Chosen != null
            ? (dlg.Result, dlg.Chosen) : null;
    }

    /// <summary>
    /// Creates the window without showing it or reading a result.
    /// </summary>
    internal static Window Build(OffsetSettings s) => new OffsetDialog(s);
}
