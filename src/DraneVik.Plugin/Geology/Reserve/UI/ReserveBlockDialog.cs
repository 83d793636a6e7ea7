/*
 * Edits the reserve blocks of the drawing (name, seam, category and optional per-block values)
 * and the reserve settings, computes the rows through the caller's function and shows them as
 * the reserve table, exports them through the caller's Excel writer, and closes to pick more
 * block outlines or to label the blocks and insert the table. Grid edits change the caller's
 * blocks in place; the settings form is written back to them on every button that closes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DraneVik.Plugin.Features.Geology.Drift.UI;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Geology.Reserve.UI;

/// <summary>Trữ lượng theo phương pháp khối địa chất (<c>ZALDELIA_DC_TRULUONG</c>).</summary>
public sealed class ReserveBlockDialog : Window
{
    /// <summary>Dip sources in the order of the combo box.</summary>
    private static readonly ReserveDipSource[] Dips = [ReserveDipSource.Auto, ReserveDipSource.Surface, ReserveDipSource.Core, ReserveDipSource.Manual];

    private readonly ReserveSettings _s;
    private readonly Func<ReserveSettings, List<ReserveRow>> _compute;
    private readonly Action<string, List<ReserveRow>> _excel;
    private readonly ObservableCollection<ReserveBlock> _blocks;
    private readonly DataGrid _grid;
    private readonly DataGrid _table = new()
    {
        AutoGenerateColumns = false, IsReadOnly = true, Height = 200, HeadersVisibility = DataGridHeadersVisibility.Column,
    };
    private readonly TextBox _layer = new() { Width = 220 }, _near = new() { Width = 80 }, _density = new() { Width = 80 }, _text = new() { Width = 80 };
    private readonly ComboBox _dip = new() { Width = 260, ItemsSource = new[] { "Bề mặt trụ vỉa, không có thì lõi khoan", "Bề mặt vách vỉa, không có thì lõi khoan", "Góc đo trên lõi khoan", "Chỉ khai tay từng khối" } };
    private readonly CheckBox _true = new() { Content = "Quy chiều dày lỗ khoan về chiều dày thật (× cos α)" };
    private readonly CheckBox _detail = new() { Content = "Nhãn khối ghi đủ S, m, Q (bỏ tick: chỉ tên + cấp)" };
    private readonly TextBlock _status = DlgUtil.Error();
    private ReserveAction _action = ReserveAction.Close;

    private ReserveBlockDialog(ReserveSettings s, IReadOnlyList<string> seams, Func<ReserveSettings, List<ReserveRow>> compute,
        Action<string, List<ReserveRow>> excel, string dwg, IReadOnlyList<string> notes)
    {
        DialogKit.ApplyTheme(this, "Trữ lượng khối địa chất — " + dwg, 1080);
        _s = s;
        _compute = compute;
        _excel = excel;
        _blocks = new ObservableCollection<ReserveBlock>(s.Blocks);
        _layer.Text = s.Layer;
        _near.Text = DriftUi.F(s.NearDistance);
        _density.Text = DriftUi.F(s.DefaultDensity);
        _text.Text = DriftUi.F(s.TextHeight);
        _dip.SelectedIndex = Math.Max(0, Array.IndexOf(Dips, s.DipSource));
        _true.IsChecked = s.TrueThickness;
        _detail.IsChecked = s.LabelDetail;
        _grid = DriftUi.Grid(_blocks, 220, new Col("KHỐI", nameof(ReserveBlock.Name), 90), new Col("VỈA", nameof(ReserveBlock.Seam), 80),
            new Col("CẤP", nameof(ReserveBlock.Category), 70), new Col("m KHAI (m)", nameof(ReserveBlock.Thickness), 80, true),
            new Col("α KHAI (°)", nameof(ReserveBlock.Dip), 80, true), new Col("d KHAI (t/m³)", nameof(ReserveBlock.Density), 90, true),
            new Col("Ak KHAI (%)", nameof(ReserveBlock.Ash), 80, true), new Col("GHI CHÚ", nameof(ReserveBlock.Note)));
        _grid.CanUserAddRows = false;
        foreach (var (h, i) in ReserveBlockService.TableHeader.Select((h, i) => (h, i)))
            _table.Columns.Add(new DataGridTextColumn { Header = h, Binding = new Binding($"[{i}]") });

        var root = new StackPanel { Margin = new Thickness(12) };
        foreach (var n in notes) root.Children.Add(DialogKit.Hint(n));
        root.Children.Add(DialogKit.Hint("Khối = polyline kín trên layer khối (tự nhận) hoặc chọn thêm trên bản vẽ. Vỉa có trong dự án: "
            + string.Join(", ", seams) + ". Cấp: " + string.Join(", ", s.Categories) + ". Ô khai để trống = tính từ lỗ khoan."));
        root.Children.Add(_grid);
        root.Children.Add(DriftUi.Two(
            DialogKit.Form(170, ("Layer khối", _layer), ("Góc dốc α lấy theo", _dip), ("Lỗ khoan sát khối ≤ (m)", _near)),
            DialogKit.Form(170, ("Thể trọng mặc định (t/m³, 0 = bảng mã)", _density), ("Cao chữ nhãn / bảng", _text))));
        root.Children.Add(_true);
        root.Children.Add(_detail);
        root.Children.Add(DialogKit.Section("Bảng trữ lượng"));
        root.Children.Add(_table);
        root.Children.Add(_status);
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0),
        };
        bar.Children.Add(DriftUi.Btn("Tính", () => Calc()));
        bar.Children.Add(DriftUi.Btn("Xuất Excel…", Export));
        bar.Children.Add(DriftUi.Btn("Chọn thêm khối trên bản vẽ…", () => Close(ReserveAction.Pick)));
        bar.Children.Add(DriftUi.Btn("Ghi nhãn & chèn bảng…", () => Close(ReserveAction.Draw), true));
        bar.Children.Add(DriftUi.Btn("Đóng", () => Close(ReserveAction.Close)));
        root.Children.Add(bar);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = SystemParameters.WorkArea.Height - 60 };
    }

    /// <summary>Copies the form into the settings; false (with a message) when a number is wrong.</summary>
    private bool Read()
    {
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        if (!DriftUi.N(_near, out var near) || near < 0 || !DriftUi.N(_density, out var d) || d < 0
            || !DriftUi.N(_text, out var h) || h <= 0 || _layer.Text.Trim().Length == 0)
        { _status.Text = "Layer khối không trống; khoảng cách, thể trọng ≥ 0; cao chữ > 0."; return false; }
        _s.Layer = _layer.Text.Trim();
        _s.NearDistance = near;
        _s.DefaultDensity = d;
        _s.TextHeight = h;
        _s.DipSource = Dips[Math.Max(0, _dip.SelectedIndex)];
        _s.TrueThickness = _true.IsChecked == true;
        _s.LabelDetail = _detail.IsChecked == true;
        _s.Blocks = _blocks.ToList();
        return true;
    }

    private List<ReserveRow>? Calc()
    {
        if (!Read()) return null;
        var rows = _compute(_s);
        _table.ItemsSource = ReserveBlockService.TableRows(rows);
        int bad = rows.Count(r => !r.Ok);
        _status.Text = $"{rows.Count} khối" + (bad > 0 ? $", {bad} khối chưa tính được: "
            + string.Join(" · ", rows.Where(r => !r.Ok).Select(r => r.Block.Name + ": " + string.Join("; ", r.Problems))) : ".");
        return rows;
    }

    private void Export()
    {
        var rows = Calc();
        if (rows == null) return;
        var path = SurveyDialogKit.SaveFile(this, "Xuất Excel trữ lượng", "Tru luong khoi dia chat.xlsx", "Excel (*.xlsx)|*.xlsx");
        if (path == null) return;
        try { _excel(path, rows); _status.Text = "Đã xuất " + path; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _status.Text = "Không ghi được tệp: " + ex.Message; }
    }

    private void Close(ReserveAction a)
    {
        if (!Read()) return;
        _action = a;
        DialogResult = true;
    }

    public static ReserveAction Show(ReserveSettings s, IReadOnlyList<string> seams, Func<ReserveSettings, List<ReserveRow>> compute,
        Action<string, List<ReserveRow>> excel, string dwg, IReadOnlyList<string> notes)
    {
        var d = new ReserveBlockDialog(s, seams, compute, excel, dwg, notes);
        AcadApp.ShowModalWindow(d);
        return d._action;
    }
}
