/*
 * Edits the settings of the drawn-section volume (ZALDELIA_LT_KLMCVE) and shows the last computed
 * report: one row per section with its distance to the next, cut and fill. The line and hatch
 * layers found in the selection are offered as suggestions; the fields stay free text. Every
 * button closes the window with an action and the edited settings, so the command can compute,
 * pick elevations, write labels, insert tables or export, then reopen the dialog.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Blasting.UI;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Khối lượng từ mặt cắt vẽ sẵn: lớp đường / hatch, khoảng cách, cách tính, kết quả.</summary>
public sealed class DrawnSectionDialog : Window
{
    /// <summary>One hatch layer: counted or not, and its density (blank = no tonnes).</summary>
    public sealed class HatchRow
    {
        public bool Use { get; set; }
        public string Layer { get; set; } = "";
        public string Density { get; set; } = "";
    }

    /// <summary>One computed section; Distance is editable in manual mode.</summary>
    public sealed class SectionRow
    {
        public string Name { get; set; } = "";
        public string Distance { get; set; } = "";
        public string Cut { get; set; } = "";
        public string Fill { get; set; } = "";
        public string Axis { get; set; } = "";
        public string Note { get; set; } = "";
    }

    private readonly DrawnSettings _s;
    private readonly double _swellLoaded = SwellMemory.Load();
    private readonly ObservableCollection<HatchRow> _hatches = new();
    private readonly ObservableCollection<SectionRow> _sections = new();
    private readonly DataGrid _grid;
    private readonly ComboBox _before = Combo(), _after = Combo(), _frame = Combo(), _set = Combo();
    private readonly ComboBox _mode = new() { Width = 150 }, _method = new() { Width = 180 };
    private readonly TextBox _names = BlastUi.Box(220), _step = BlastUi.Box(55), _head = BlastUi.Box(50), _tail = BlastUi.Box(50);
    private readonly TextBox _swell = BlastUi.Box(50), _text = BlastUi.Box(50), _levelBase = BlastUi.Box(60), _levelStep = BlastUi.Box(50);
    private readonly CheckBox _levels = new() { Content = "Khối lượng theo mức cao độ, gốc ", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _info = BlastUi.Hint(""), _status = BlastUi.Status();
    private DrawnAction _action;

    private static ComboBox Combo() => new() { Width = 150, IsEditable = true };

    private DrawnSectionDialog(DrawnSettings s, DrawnReport? rep, string error, IReadOnlyList<string> lineLayers,
        IReadOnlyList<string> hatchLayers, IReadOnlyList<string> sets)
    {
        _s = s;
        BlastUi.Theme(this, "Khối lượng từ mặt cắt vẽ sẵn", 1100, 780);
        foreach (var c in new[] { _before, _after, _frame }) c.ItemsSource = lineLayers;
        _set.ItemsSource = sets;
        _before.Text = s.BeforeLayer; _after.Text = s.AfterLayer; _frame.Text = s.FrameLayer; _set.Text = s.SectionSet;
        _names.Text = s.NamePattern;
        _names.ToolTip = "Mẫu tên mặt cắt, {N} là số; nhiều mẫu cách nhau bằng dấu ;";
        foreach (var l in hatchLayers.Concat(s.HatchLayers).Concat(s.Density.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
            _hatches.Add(new HatchRow
            {
                Layer = l, Use = s.HatchLayers.Contains(l, StringComparer.OrdinalIgnoreCase),
                Density = s.Density.TryGetValue(l, out var d) ? BlastUi.F(d) : "",
            });
        var hatchGrid = BlastUi.MakeGrid(_hatches, false);
        hatchGrid.Height = 120;
        BlastUi.Check(hatchGrid, "TÍNH", nameof(HatchRow.Use), 50);
        BlastUi.Col(hatchGrid, "LỚP HATCH", nameof(HatchRow.Layer), 200, true);
        BlastUi.Col(hatchGrid, "TỶ TRỌNG (t/m³)", nameof(HatchRow.Density), 0, false, "Để trống = không tính tấn");

        foreach (var (m, text) in new[] { (DrawnDistance.Even, "Đều theo bước"), (DrawnDistance.Manual, "Nhập tay"), (DrawnDistance.SectionSet, "Theo hệ tuyến") })
            _mode.Items.Add(new ComboBoxItem { Content = text, Tag = m });
        _mode.SelectedIndex = (int)s.Mode;
        _step.Text = BlastUi.F(s.Step);
        foreach (var (m, label, tip) in SectionVolumeMethods.Visible)
            _method.Items.Add(new ComboBoxItem { Content = label, Tag = m, ToolTip = tip });
        _method.SelectedIndex = s.Calc == SectionVolumeMethod.Frustum ? 0 : 1;
        _head.Text = BlastUi.F(s.EdgeHead); _tail.Text = BlastUi.F(s.EdgeTail);
        _swell.Text = BlastUi.F(s.FillSwell); _text.Text = BlastUi.F(s.TextHeight);
        _levels.IsChecked = s.Levels; _levelBase.Text = BlastUi.F(s.LevelBase); _levelStep.Text = BlastUi.F(s.LevelStep);

        _grid = BlastUi.MakeGrid(_sections, false);
        BlastUi.Col(_grid, "MẶT CẮT", nameof(SectionRow.Name), 110, true);
        BlastUi.Col(_grid, "KHOẢNG TỚI MC SAU (m)", nameof(SectionRow.Distance), 130, false, "Sửa được khi khoảng cách \"Nhập tay\"");
        BlastUi.Col(_grid, "ĐÀO (m²)", nameof(SectionRow.Cut), 90, true);
        BlastUi.Col(_grid, "ĐẮP (m²)", nameof(SectionRow.Fill), 90, true);
        BlastUi.Col(_grid, "TRỤC CAO ĐỘ", nameof(SectionRow.Axis), 110, true);
        BlastUi.Col(_grid, "GHI CHÚ", nameof(SectionRow.Note), 0, true);
        if (rep != null)
        {
            foreach (var r in rep.Rows)
                _sections.Add(new SectionRow
                {
                    Name = r.Name, Distance = BlastUi.F(s.Distances.TryGetValue(r.Name, out var d) ? d : r.Distance),
                    Cut = VolumeService.F(r.Cut), Fill = VolumeService.F(r.Fill), Axis = r.AxisSource, Note = r.Note,
                });
            _info.Text = $"{rep.Rows.Count} mặt cắt · đào {VolumeService.N(rep.Cut)} m³ · đắp {VolumeService.N(rep.Fill)} m³"
                + (rep.Warnings.Count > 0 ? " · " + string.Join("; ", rep.Warnings) : "");
        }
        _status.Text = error;

        var top = new StackPanel();
        top.Children.Add(BlastUi.Section("ĐƯỜNG MẶT CẮT"));
        top.Children.Add(BlastUi.Row(BlastUi.Lbl("Đầu kỳ "), _before, BlastUi.Lbl("   cuối kỳ "), _after,
            BlastUi.Lbl("   khung "), _frame, BlastUi.Lbl("   tên "), _names));
        top.Children.Add(BlastUi.Section("DIỆN TÍCH THEO LỚP HATCH"));
        top.Children.Add(hatchGrid);
        top.Children.Add(BlastUi.Section("KHOẢNG CÁCH · CÁCH TÍNH"));
        top.Children.Add(BlastUi.Row(BlastUi.Lbl("Khoảng cách "), _mode, BlastUi.Lbl("   bước "), _step,
            BlastUi.Lbl(" m   hệ tuyến "), _set));
        top.Children.Add(BlastUi.Row(BlastUi.Lbl("Cách tính "), _method, BlastUi.Lbl("   ven rìa h' đầu "), _head,
            BlastUi.Lbl(" cuối "), _tail, BlastUi.Lbl(" m   hệ số nở rời đắp K "), _swell, BlastUi.Lbl("   cao chữ "), _text));
        top.Children.Add(BlastUi.Row(_levels, _levelBase, BlastUi.Lbl(" m, bước "), _levelStep, BlastUi.Lbl(" m")));
        top.Children.Add(_info);
        var bottom = new StackPanel();
        bottom.Children.Add(_status);
        bottom.Children.Add(BlastUi.Bar(
            BlastUi.Btn("Tính lại", () => Done(DrawnAction.Recompute)),
            BlastUi.Btn("Đặt cao độ chuẩn…", () => Done(DrawnAction.PickElevation), "Bấm một điểm đã biết cao độ trên mặt cắt (mặt cắt đang chọn), gõ cao độ"),
            BlastUi.Btn("Ghi diện tích lên MC", () => Done(DrawnAction.WriteLabels)),
            BlastUi.Btn("Chèn bảng", () => Done(DrawnAction.InsertTable)),
            BlastUi.Btn("Xuất Excel…", () => Done(DrawnAction.Excel)),
            BlastUi.Primary("OK", () => Done(DrawnAction.Ok)), BlastUi.Cancel()));
        BlastUi.Layout(this, top, bottom, _grid);
    }

    /// <summary>Action, thông số đã sửa (null khi huỷ) và mặt cắt đang chọn trong bảng.</summary>
    public static (DrawnAction, DrawnSettings?, string?) Show(DrawnSettings s, DrawnReport? rep, string error,
        IReadOnlyList<string> lineLayers, IReadOnlyList<string> hatchLayers, IReadOnlyList<string> sets)
    {
        var d = new DrawnSectionDialog(s, rep, error, lineLayers, hatchLayers, sets);
        bool ok = Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d) == true;
        return (d._action, ok ? d._s : null, (d._grid.SelectedItem as SectionRow)?.Name);
    }

    private bool Collect()
    {
        var errors = new List<string>();
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        _s.BeforeLayer = _before.Text.Trim(); _s.AfterLayer = _after.Text.Trim(); _s.FrameLayer = _frame.Text.Trim();
        _s.NamePattern = _names.Text.Trim();
        _s.HatchLayers = _hatches.Where(h => h.Use).Select(h => h.Layer).ToList();
        var density = new Dictionary<string, double>();
        foreach (var h in _hatches.Where(h => h.Density.Trim().Length > 0))
            if (Numbers.TryParse(h.Density, out var v)) density[h.Layer] = v;
            else errors.Add($"Tỷ trọng {h.Layer}: \"{h.Density}\" không phải số");
        _s.Density = density;
        _s.Mode = _mode.SelectedItem is ComboBoxItem { Tag: DrawnDistance m } ? m : DrawnDistance.Even;
        _s.Step = BlastUi.Num(_step, "Bước", _s.Step, errors);
        _s.SectionSet = _set.Text.Trim();
        if (_s.Mode == DrawnDistance.Manual)
            foreach (var r in _sections.Take(_sections.Count - 1))
                if (Numbers.TryParse(r.Distance, out var v)) _s.Distances[r.Name] = v;
                else errors.Add($"Khoảng cách {r.Name}: \"{r.Distance}\" không phải số");
        _s.Method = _method.SelectedItem is ComboBoxItem { Tag: SectionVolumeMethod vm } ? vm : SectionVolumeMethod.Auto;
        _s.EdgeHead = BlastUi.Num(_head, "h' đầu", _s.EdgeHead, errors);
        _s.EdgeTail = BlastUi.Num(_tail, "h' cuối", _s.EdgeTail, errors);
        var k = BlastUi.Num(_swell, "K", _s.FillSwell, errors);
        if (SwellMemory.IsValid(k)) _s.FillSwell = k; else errors.Add("Hệ số nở rời K: 0 (không tính) hoặc từ 1 đến 3");
        _s.TextHeight = BlastUi.Num(_text, "Cao chữ", _s.TextHeight, errors);
        _s.Levels = _levels.IsChecked == true;
        _s.LevelBase = BlastUi.Num(_levelBase, "Gốc mức", _s.LevelBase, errors);
        _s.LevelStep = BlastUi.Num(_levelStep, "Bước mức", _s.LevelStep, errors);
        _status.Text = string.Join("; ", errors.Take(4));
        if (errors.Count > 0) return false;
        SwellMemory.Remember(_swellLoaded, _s.FillSwell);
        return true;
    }

    private void Done(DrawnAction a)
    {
        if (!Collect()) return;
        _action = a;
        DialogResult = true;
    }
}
