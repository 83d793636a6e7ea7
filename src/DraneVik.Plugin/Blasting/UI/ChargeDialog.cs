/*
 * Shows a modal window that edits a blast site's charge settings in place: q, minimum stemming,
 * the front-row mode, detonators per hole, the depth used, the explosive catalogue, the dry-hole
 * and wet-hole explosives, the pump limit and the basis text. Every action first runs Collect,
 * which writes the fields into the site and reports what it cannot read; Refresh then computes
 * the charge with BlastCharge and shows the per-hole table, the totals and the notes. Show returns
 * the chosen action, and the site only when Done closed the window.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DraneVik.Plugin.Features.Blasting.Logic;

namespace DraneVik.Plugin.Features.Blasting.UI;

/// <summary>Which button accepted the dialog.</summary>
public enum ChargeAction { Close, Insert }

/// Lượng thuốc nổ: chỉ tiêu q, bua, danh mục thuốc, tính nạp từng lỗ, tổng thuốc / kíp.
public sealed class ChargeDialog : Window
{
    /// <summary>One catalogue line as text, so a half-typed number stays until Collect reports it.</summary>
    public sealed class ExplosiveRow
    {
        public string Name { get; set; } = "";
        public string Density { get; set; } = "";
        public string KgPerM { get; set; } = "";
        public bool Water { get; set; }
        public string Note { get; set; } = "";
    }

    private readonly BlastSite _s;
    private readonly ObservableCollection<ExplosiveRow> _explosives = new();
    private readonly ObservableCollection<string[]> _holes = new();
    private readonly DataGrid _catalog, _grid;
    private readonly TextBox _q = BlastUi.Box(55), _stem = BlastUi.Box(55), _det = BlastUi.Box(40), _pump = BlastUi.Box(55);
    private readonly TextBox _basis = BlastUi.Box(560);
    private readonly ComboBox _dry = new() { Width = 170, IsEditable = true }, _wet = new() { Width = 170, IsEditable = true };
    private readonly ComboBox _front = new() { Width = 190 };
    private readonly CheckBox _actual = new() { Content = "L theo chiều sâu thực khi đã đo", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    private readonly TextBlock _info = BlastUi.Hint(""), _notes = BlastUi.Status(), _status = BlastUi.Status();
    private ChargeAction _action;

    private ChargeDialog(BlastSite s)
    {
        _s = s;
        BlastUi.Theme(this, "Bãi nổ — lượng thuốc nổ", 1240, 780);
        _catalog = BlastUi.MakeGrid(_explosives, false);
        _catalog.Height = 130;
        BlastUi.Col(_catalog, "THUỐC NỔ", nameof(ExplosiveRow.Name), 170);
        BlastUi.Col(_catalog, "Δ (g/cm³)", nameof(ExplosiveRow.Density), 70, false, "Mật độ nạp");
        BlastUi.Col(_catalog, "kg/m", nameof(ExplosiveRow.KgPerM), 60, false, "Theo nhà sản xuất (thuốc thỏi); trống = tính từ d và Δ");
        BlastUi.Check(_catalog, "CHỊU NƯỚC", nameof(ExplosiveRow.Water), 70);
        BlastUi.Col(_catalog, "GHI CHÚ", nameof(ExplosiveRow.Note));
        foreach (var e in s.Explosives) _explosives.Add(new ExplosiveRow
        { Name = e.Name, Density = BlastUi.F(e.Density), KgPerM = BlastUi.F(e.KgPerM), Water = e.WaterResistant, Note = e.Note });

        _grid = BlastUi.MakeGrid(_holes, true);
        var header = BlastTables.Charge(s, new ChargeResult())[0].Header;
        for (int i = 0; i < header.Length; i++)
            BlastUi.Col(_grid, header[i].ToUpperInvariant(), $"[{i}]", i == header.Length - 1 ? 0 : 62, true);

        _q.Text = BlastUi.F(s.Q);
        _stem.Text = BlastUi.F(s.StemMin);
        _det.Text = s.DetPerHole.ToString();
        _pump.Text = BlastUi.F(s.PumpLimit);
        _basis.Text = s.Basis;
        _basis.ToolTip = "Số, ngày hộ chiếu nổ mìn được duyệt";
        _actual.IsChecked = s.ChargeOnActual;
        _front.Items.Add(new ComboBoxItem { Content = "W thay b: Q = q·a·W·H", Tag = FrontRowMode.ReplaceBurden });
        _front.Items.Add(new ComboBoxItem { Content = "W thay a: Q = q·W·b·H", Tag = FrontRowMode.ReplaceSpacing });
        _front.SelectedIndex = s.FrontMode == FrontRowMode.ReplaceSpacing ? 1 : 0;
        _dry.Text = s.Explosive;
        _wet.Text = s.WaterExplosive;
        FillCombos();

        var input = new StackPanel();
        input.Children.Add(BlastUi.Section("LƯỢNG THUỐC NỔ · BÃI NỔ " + s.Name.ToUpperInvariant()));
        input.Children.Add(BlastUi.Hint("q, bua tối thiểu, loại thuốc, số kíp nhập theo hộ chiếu nổ mìn được duyệt — ZALDELIA chỉ tính / kiểm và trình bày."));
        input.Children.Add(BlastUi.Row(
            BlastUi.Lbl("q "), _q, BlastUi.Lbl(" kg/m³   bua tối thiểu "), _stem, BlastUi.Lbl(" m   hàng ngoài "), _front,
            BlastUi.Lbl("   kíp / lỗ "), _det, _actual));
        input.Children.Add(BlastUi.Row(
            BlastUi.Lbl("Thuốc lỗ khô "), _dry, BlastUi.Lbl("   lỗ có nước "), _wet,
            BlastUi.Lbl("   giới hạn bơm nước "), _pump, BlastUi.Lbl(" m"),
            BlastUi.Btn("Tính lại", Refresh)));
        input.Children.Add(BlastUi.Row(BlastUi.Lbl("Căn cứ (hộ chiếu) "), _basis));
        input.Children.Add(BlastUi.Section("DANH MỤC THUỐC NỔ"));
        input.Children.Add(BlastUi.Row(
            BlastUi.Btn("Thêm", () => _explosives.Add(new ExplosiveRow())),
            BlastUi.Btn("Xóa dòng chọn", () => { foreach (var r in _catalog.SelectedItems.Cast<ExplosiveRow>().ToList()) _explosives.Remove(r); }),
            BlastUi.Btn("Mặc định", () =>
            {
                _explosives.Clear();
                foreach (var e in BlastSite.DefaultExplosives())
                    _explosives.Add(new ExplosiveRow { Name = e.Name, Density = BlastUi.F(e.Density), Water = e.WaterResistant, Note = e.Note });
            })));
        input.Children.Add(_catalog);
        input.Children.Add(_info);

        var bottom = new StackPanel();
        bottom.Children.Add(new ScrollViewer { Content = _notes, MaxHeight = 80, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        bottom.Children.Add(_status);
        bottom.Children.Add(BlastUi.Bar(
            BlastUi.Btn("Xuất Excel…", () => { if (Collect()) _status.Text = BlastUi.ExportExcel(this, _s, "Lượng thuốc nổ"); }),
            BlastUi.Btn("Chèn bảng", () => Done(ChargeAction.Insert), "Chèn bảng lượng thuốc từng lỗ + bảng tổng hợp thuốc, kíp (layer TK-NO_MIN_BANG)"),
            BlastUi.Primary("Lưu và đóng", () => Done(ChargeAction.Close)), BlastUi.Cancel()));

        BlastUi.Layout(this, input, bottom, _grid);
        Refresh();
    }

    public static (ChargeAction, BlastSite?) Show(BlastSite s)
    {
        var d = new ChargeDialog(s);
        bool ok = Application.ShowModalWindow(d) == true;
        return (d._action, ok ? d._s : null);
    }

    /// <summary>Candidate explosives for both boxes, keeping the typed text.</summary>
    private void FillCombos()
    {
        foreach (var c in new[] { _dry, _wet })
        {
            var keep = c.Text;
            c.Items.Clear();
            foreach (var r in _explosives.Where(r => r.Name.Trim().Length > 0)) c.Items.Add(r.Name.Trim());
            c.Text = keep;
        }
    }

    private bool Collect()
    {
        var errors = new List<string>();
        _catalog.CommitEdit(DataGridEditingUnit.Row, true);
        var items = new List<ExplosiveItem>();
        foreach (var r in _explosives)
        {
            if (r.Name.Trim().Length == 0) continue;
            double? kg = null;
            if (!BlastPaste.Num(r.Density, out var density) || density < 0)
            { errors.Add($"Thuốc {r.Name}: Δ \"{r.Density}\" không hợp lệ"); continue; }
            if (r.KgPerM.Trim().Length > 0)
            {
                if (!BlastPaste.Num(r.KgPerM, out var v) || v < 0) { errors.Add($"Thuốc {r.Name}: kg/m \"{r.KgPerM}\" không hợp lệ"); continue; }
                kg = v;
            }
            items.Add(new ExplosiveItem { Name = r.Name.Trim(), Density = density, KgPerM = kg, WaterResistant = r.Water, Note = r.Note.Trim() });
        }
        var dup = items.GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (dup.Count > 0) errors.Add("Tên thuốc trùng: " + string.Join(", ", dup));
        _s.Explosives = items;
        _s.Q = BlastUi.Num(_q, "q", _s.Q, errors);
        _s.StemMin = BlastUi.Num(_stem, "Bua tối thiểu", _s.StemMin, errors);
        _s.PumpLimit = BlastUi.Num(_pump, "Giới hạn bơm", _s.PumpLimit, errors);
        if (int.TryParse(_det.Text.Trim(), out var det) && det >= 1) _s.DetPerHole = det;
        else errors.Add($"Số kíp / lỗ \"{_det.Text}\" không hợp lệ");
        _s.ChargeOnActual = _actual.IsChecked == true;
        _s.FrontMode = _front.SelectedItem is ComboBoxItem { Tag: FrontRowMode m } ? m : FrontRowMode.ReplaceBurden;
        _s.Explosive = _dry.Text.Trim();
        _s.WaterExplosive = _wet.Text.Trim();
        _s.Basis = _basis.Text.Trim();
        _status.Text = string.Join("; ", errors.Take(4));
        FillCombos();
        return errors.Count == 0;
    }

    private void Refresh()
    {
        if (!Collect()) return;
        var r = BlastCharge.Compute(_s);
        _holes.Clear();
        foreach (var row in BlastTables.Charge(_s, r)[0].Rows) _holes.Add(row);
        var ratio = r.TotalVolume > 0 ? r.TotalLoad / r.TotalVolume : 0;
        _info.Text = $"{r.Holes.Count} lỗ · đá nổ ≈ {BlastUi.F(r.TotalVolume, "0")} m³ · thuốc yêu cầu {BlastUi.F(r.TotalReq, "0.0")} kg · " +
            $"nạp được {BlastUi.F(r.TotalLoad, "0.0")} kg ({BlastUi.F(ratio, "0.000")} kg/m³) · {r.NotFit} lỗ không đủ chỗ · {r.TotalDetonators} kíp · " +
            string.Join(" · ", r.ByExplosive().Select(e => $"{e.Explosive}: {BlastUi.F(e.Load, "0.0")} kg ({e.Count} lỗ)"));
        _notes.Text = string.Join("\n", r.Notes);
    }

    private void Done(ChargeAction a)
    {
        if (!Collect()) return;
        _action = a;
        DialogResult = true;
    }
}
