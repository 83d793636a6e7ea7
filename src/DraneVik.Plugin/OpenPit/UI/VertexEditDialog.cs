/*
 * Shows the vertices of one line on a cross-section as station / elevation rows, beside the
 * elevation the line had when opened, the difference and the measured surface. Rows are edited as
 * text; the buttons insert or delete vertices, paste a two-column table, shift a station range by
 * ΔZ or copy that range from another line (SectionVertexEdit). Show returns the chosen action
 * with the points and the label flag, or null when the window was cancelled.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Blasting.UI;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Sửa cao độ từng đỉnh của một đường trên mặt cắt (ZALDELIA_LT_SUADINHMC).</summary>
public sealed class VertexEditDialog : Window
{
    /// <summary>One vertex as text; the other columns follow the station and elevation typed.</summary>
    public sealed class VRow(Func<double, double?> opened, Func<double, double?> ground) : INotifyPropertyChanged
    {
        private string _s = "", _z = "";
        public event PropertyChangedEventHandler? PropertyChanged;
        public string S { get => _s; set { _s = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("")); } }
        public string Z { get => _z; set { _z = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("")); } }
        public string Opened => Num(_s) is { } s ? BlastUi.F(opened(s), "0.00") : "";
        public string Diff => Num(_s) is { } s && Num(_z) is { } z && opened(s) is { } o ? (z - o).ToString("+0.00;-0.00;0.00", System.Globalization.CultureInfo.InvariantCulture) : "";
        public string Ground => Num(_s) is { } s ? BlastUi.F(ground(s), "0.00") : "";
        internal static double? Num(string t) => Numbers.TryParse(t, out var v) ? v : null;
    }

    private readonly Func<double, double?> _opened, _ground;
    private readonly IReadOnlyList<(string Name, List<SZ> Points)> _others;
    private readonly ObservableCollection<VRow> _rows = new();
    private readonly DataGrid _grid;
    private readonly TextBox _from = BlastUi.Box(60), _to = BlastUi.Box(60), _dz = BlastUi.Box(50);
    private readonly ComboBox _source = new() { Width = 200 };
    private readonly CheckBox _labels = new() { Content = "Dóng + điền cao độ các đỉnh", Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _status = BlastUi.Status();
    private VertexEditResult? _result;

    private VertexEditDialog(string title, string text, IReadOnlyList<SZ> points, Func<double, double?> opened,
        Func<double, double?> ground, IReadOnlyList<(string Name, List<SZ> Points)> others, bool edited, bool labels)
    {
        _opened = opened; _ground = ground; _others = others;
        BlastUi.Theme(this, "Sửa cao độ đỉnh mặt cắt", 820, 720);
        _grid = BlastUi.MakeGrid(_rows, false);
        BlastUi.Col(_grid, "LÝ TRÌNH (m)", nameof(VRow.S), 110);
        BlastUi.Col(_grid, "CAO ĐỘ (m)", nameof(VRow.Z), 110);
        BlastUi.Col(_grid, "LÚC MỞ", nameof(VRow.Opened), 100, true);
        BlastUi.Col(_grid, "CHÊNH", nameof(VRow.Diff), 90, true);
        BlastUi.Col(_grid, "THEO BỀ MẶT ĐO", nameof(VRow.Ground), 0, true);
        foreach (var o in others) _source.Items.Add(o.Name);
        _source.SelectedIndex = others.Count > 0 ? 0 : -1;
        _labels.IsChecked = labels;
        Load(points);

        var top = new StackPanel();
        top.Children.Add(BlastUi.Section(title));
        top.Children.Add(BlastUi.Hint(text));
        top.Children.Add(BlastUi.Row(
            BlastUi.Btn("Chèn đỉnh sau dòng chọn", () => Apply(p => SectionVertexEdit.InsertAfter(p, _grid.SelectedIndex < 0 ? p.Count - 1 : _grid.SelectedIndex))),
            BlastUi.Btn("Xóa đỉnh chọn", () => { foreach (var r in _grid.SelectedItems.Cast<VRow>().ToList()) _rows.Remove(r); }),
            BlastUi.Btn("Dán từ Excel", Paste, "2 cột lý trình – cao độ; thay toàn bộ bảng")));
        top.Children.Add(BlastUi.Row(BlastUi.Lbl("Lý trình từ "), _from, BlastUi.Lbl(" đến "), _to,
            BlastUi.Lbl("   ΔZ "), _dz, BlastUi.Btn("Áp ΔZ", () => Range((p, a, b) => SectionVertexEdit.Shift(p, a, b, BlastUi.Num(_dz, "ΔZ", 0, Errors)))),
            BlastUi.Lbl("   "), _source,
            BlastUi.Btn("Sao chép", () => Range((p, a, b) => _source.SelectedIndex < 0 ? p : SectionVertexEdit.CopyRange(_others[_source.SelectedIndex].Points, p, a, b)),
                "Lấy đoạn lý trình đó theo đường đã chọn")));
        var bottom = new StackPanel();
        bottom.Children.Add(_labels);
        bottom.Children.Add(_status);
        var reset = BlastUi.Btn("Bỏ hiệu chỉnh", () => Done(VertexEditAction.Reset), "Trả đường về theo bề mặt");
        reset.Visibility = edited ? Visibility.Visible : Visibility.Collapsed;
        bottom.Children.Add(BlastUi.Bar(reset, BlastUi.Btn("Xem trên hình", () => Done(VertexEditAction.Preview)),
            BlastUi.Primary("Ghi", () => Done(VertexEditAction.Save)), BlastUi.Cancel()));
        BlastUi.Layout(this, top, bottom, _grid);
    }

    public static VertexEditResult? Show(string title, string text, IReadOnlyList<SZ> points, Func<double, double?> opened,
        Func<double, double?> ground, IReadOnlyList<(string Name, List<SZ> Points)> others, bool edited, bool labels)
    {
        var d = new VertexEditDialog(title, text, points, opened, ground, others, edited, labels);
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d) == true ? d._result : null;
    }

    private List<string> Errors { get; } = new();

    private void Load(IEnumerable<SZ> points)
    {
        _rows.Clear();
        foreach (var p in points) _rows.Add(new VRow(_opened, _ground) { S = BlastUi.F(p.S), Z = BlastUi.F(p.Z) });
    }

    /// <summary>Đỉnh trong bảng; null (kèm lỗi ở dòng trạng thái) khi có ô không phải số.</summary>
    private List<SZ>? Read()
    {
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        var pts = new List<SZ>();
        for (int i = 0; i < _rows.Count; i++)
        {
            if (VRow.Num(_rows[i].S) is not { } s || VRow.Num(_rows[i].Z) is not { } z)
            { _status.Text = $"Đỉnh {i + 1}: lý trình / cao độ không phải số."; return null; }
            pts.Add(new SZ(s, z));
        }
        _status.Text = "";
        return pts;
    }

    private void Apply(Func<List<SZ>, List<SZ>> edit)
    {
        if (Read() is { } pts) Load(edit(pts));
    }

    /// <summary>Sửa đoạn lý trình từ … đến … (cả hai ô phải là số).</summary>
    private void Range(Func<List<SZ>, double, double, List<SZ>> edit)
    {
        if (VRow.Num(_from.Text) is not { } a || VRow.Num(_to.Text) is not { } b) { _status.Text = "Nhập lý trình từ … đến …"; return; }
        Errors.Clear();
        if (Read() is not { } pts) return;
        var r = edit(pts, a, b);
        if (Errors.Count > 0) { _status.Text = Errors[0]; return; }
        Load(r);
    }

    private void Paste()
    {
        string text;
        try { text = Clipboard.GetText(); }
        catch (Exception e) { _status.Text = "Không đọc được bộ nhớ tạm: " + e.Message; return; }
        var pts = new List<SZ>();
        foreach (var line in text.Split('\n'))
        {
            var c = line.Split(new[] { '\t', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (c.Length >= 2 && VRow.Num(c[0]) is { } s && VRow.Num(c[1]) is { } z) pts.Add(new SZ(s, z));
        }
        if (pts.Count == 0) { _status.Text = "Bộ nhớ tạm không có bảng 2 cột lý trình – cao độ."; return; }
        Load(pts);
        _status.Text = $"Đã dán {pts.Count} đỉnh.";
    }

    private void Done(VertexEditAction a)
    {
        if (Read() is not { } pts) return;
        if (a != VertexEditAction.Reset && SectionVertexEdit.Validate(pts) is { } err) { _status.Text = err; return; }
        _result = new VertexEditResult(a, pts, _labels.IsChecked == true);
        DialogResult = true;
    }
}
