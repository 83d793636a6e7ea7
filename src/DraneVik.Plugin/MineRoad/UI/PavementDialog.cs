/*
 * Lets the user edit a road cross template's pavement layers, listed top to bottom, and its
 * topsoil stripping without touching the template until the edit is saved. PavementEdit.From
 * copies the template into a detached edit. PavementDialog.Show displays that edit as text rows
 * and, when Ghi passes validation, returns a new edit built from the rows. ApplyTo then copies the
 * result back into a template. Closing the dialog returns null, so the caller's template stays as
 * it was, and Summary gives a one-line description of an edit.
 */
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.MineRoad.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.MineRoad.UI;

/// <summary>Bản sao chỉnh của kết cấu áo đường (ghi chỉ khi nhấn Ghi) + bóc hữu cơ.</summary>
public sealed class PavementEdit
{
    /// <summary>
    /// Layers are ordered top to bottom; the dialog keeps the row order, which the Lên and Xuống
    /// buttons change.
    /// </summary>
    public List<PavementLayer> Layers { get; set; } = [];
    /// <summary>
    /// When true, cut and fill run to the bottom of the pavement structure; when false, they run to
    /// the finished surface and layer volumes are only tallied.
    /// </summary>
    public bool ToSubgrade { get; set; } = true;
    public string StripName { get; set; } = "Bóc hữu cơ / đất phong hoá";
    /// <summary>
    /// Depth 0 means no stripping; the dialog accepts only values of 0 or more here and for
    /// StripExtend.
    /// </summary>
    public double StripDepth { get; set; }
    public double StripExtend { get; set; }

    /// <summary>Bản sao chỉnh từ mẫu (dialog ghi chỉ khi nhấn Ghi).</summary>
    public static PavementEdit From(CrossTemplate t) => new()
    {
        Layers = [.. t.Pavement.Select(l => new PavementLayer { Name = l.Name, Thickness = l.Thickness, Width = l.Width, Extend = l.Extend, Material = l.Material })],
        ToSubgrade = t.PavementToSubgrade, StripDepth = t.StripDepth, StripExtend = t.StripExtend, StripName = t.StripName,
    };

    /// <summary>
    /// Each layer is copied into a new PavementLayer, so the template and this edit never share
    /// layer objects and later changes to either stay separate.
    /// </summary>
    public void ApplyTo(CrossTemplate t)
    {
        t.Pavement = [.. Layers.Select(l => new PavementLayer { Name = l.Name, Thickness = l.Thickness, Width = l.Width, Extend = l.Extend, Material = l.Material })];
        t.PavementToSubgrade = ToSubgrade;
        t.StripDepth = StripDepth;
        t.StripExtend = StripExtend;
        t.StripName = StripName;
    }

    /// <summary>
    /// Example: layers of 0.15 and 0.3 m with ToSubgrade set and StripDepth 0.2 give "2 lớp áo
    /// đường, tổng dày 0.45 m (đào / đắp tới khuôn) · &lt;StripName&gt; dày 0.2 m". No layers, or a
    /// zero depth, switches to the fixed fallback texts.
    /// </summary>
    public string Summary()
    {
        // Uses invariant culture with at most three decimals, so 0.12345 prints as 0.123 and 1.5
        // as 1.5 whatever the user's decimal separator.
        static string N(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        return (Layers.Count == 0 ? "Chưa có kết cấu áo đường" :
            $"{Layers.Count} lớp áo đường, tổng dày {N(Layers.Sum(l => l.Thickness))} m{(ToSubgrade ? " (đào / đắp tới khuôn)" : "")}")
            + " · " + (StripDepth > 0 ? $"{StripName} dày {N(StripDepth)} m" : "không bóc hữu cơ");
    }
}

/// <summary>Sửa kết cấu áo đường (lớp từ trên xuống) + bóc hữu cơ; Show trả null khi Đóng.</summary>
public sealed class PavementDialog : Window
{
    private readonly System.Windows.Controls.DataGrid _grid;
    private readonly TextBlock _status;
    private PavementEdit? _result;
    /// <summary>
    /// Rows hold every value as text, so a half-typed or invalid number stays in the grid; numbers
    /// are parsed only when Ghi is pressed.
    /// </summary>
    private readonly ObservableCollection<LayerRow> _rows = [];
    private readonly System.Windows.Controls.CheckBox _sub = new() { Content = "Đào / đắp nền tính tới ĐÁY kết cấu (khuôn đường) — bỏ tick: tới mặt đường hoàn thiện, khối lượng lớp chỉ thống kê", Margin = new Thickness(0, 6, 0, 4) };
    private readonly TextBox _sName = new();
    private readonly TextBox _sDepth = new();
    private readonly TextBox _sExt = new();

    private PavementDialog(PavementEdit e)
    {
        DialogKit.ApplyTheme(this, "Kết cấu áo đường, bóc hữu cơ", width: 760);
        foreach (PavementLayer l in e.Layers)
            _rows.Add(new LayerRow { Name = l.Name, Thickness = S(l.Thickness), Width = S(l.Width), Extend = S(l.Extend), Material = l.Material });
        // Adding and deleting rows through the grid itself is turned off, so rows change only
        // through the buttons below.
        _grid = new System.Windows.Controls.DataGrid { ItemsSource = _rows, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, Height = 190, HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column };
        // Each column binds to a LayerRow property by name with PropertyChanged updates, so every
        // keystroke reaches the row. A width of 0 in this table makes the column fill the
        // remaining space.
        foreach (var (head, prop, width) in new[] { ("LỚP (từ trên xuống)", "Name", 200d), ("DÀY (m)", "Thickness", 70d),
            ("RỘNG (m, 0 = phần xe chạy)", "Width", 150d), ("MỞ RỘNG MỖI BÊN (m)", "Extend", 130d), ("VẬT LIỆU", "Material", 0d) })
            _grid.Columns.Add(new DataGridTextColumn { Header = head, Binding = new System.Windows.Data.Binding(prop) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star) });

        _sub.IsChecked = e.ToSubgrade;
        _sName.Text = e.StripName; _sDepth.Text = S(e.StripDepth); _sExt.Text = S(e.StripExtend);

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(DialogKit.Hint("Số liệu kết cấu áo đường và chiều dày bóc lấy THEO HỒ SƠ THIẾT KẾ ĐƯỢC DUYỆT (TCVN 4054:2005 / 22TCN 211-06 nếu áp dụng) — ZALDELIA không đặt sẵn trị số. Lớp nằm song song mặt đường hoàn thiện, rộng theo mép phần xe chạy (có mở rộng trong cong) hoặc bề rộng nhập, cộng mở rộng mỗi bên, không vượt mép lề."));
        panel.Children.Add(DialogKit.Section("KẾT CẤU ÁO ĐƯỜNG"));
        panel.Children.Add(_grid);
        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        // A new layer gets a numbered name and a 0.15 m thickness so it passes validation as it
        // stands; Width and Extend start at "0".
        bar.Children.Add(Btn("Thêm lớp", () => _rows.Add(new LayerRow { Name = $"Lớp {_rows.Count + 1}", Thickness = "0.15" })));
        bar.Children.Add(Btn("Xóa lớp đang chọn", () => { if (_grid.SelectedItem is LayerRow r) _rows.Remove(r); }));
        bar.Children.Add(Btn("Lên", () => Move(-1)));
        bar.Children.Add(Btn("Xuống", () => Move(1)));
        panel.Children.Add(bar);
        panel.Children.Add(_sub);
        panel.Children.Add(DialogKit.Section("BÓC LỚP HỮU CƠ / ĐẤT PHONG HOÁ (trước khi đào đắp)"));
        panel.Children.Add(DialogKit.Form(260,
            ("Tên hạng mục", _sName),
            ("Chiều dày bóc (m, 0 = không bóc)", _sDepth),
            ("Bóc rộng thêm ngoài chân / đỉnh taluy mỗi bên (m)", _sExt)));
        panel.Children.Add(DialogKit.Hint("Phạm vi bóc: giữa 2 điểm chạm taluy của trắc ngang (+ rộng thêm). Đào / đắp nền tính từ mặt đất sau khi bóc; khối lượng bóc ghi riêng trong bảng đào đắp và Excel."));

        var (root, bottom, status) = SurveyDialogKit.Foot(this, "dm.tracngang");
        _status = status;
        bottom.Children.Add(SurveyDialogKit.Primary("Ghi", Ok));
        bottom.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
        panel.Children.Add(root);
        Content = panel;
    }

    private static string S(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Một hàng của bảng — đủ 5 cột.</summary>
    public sealed class LayerRow
    {
        public string Name { get; set; } = "";
        public string Thickness { get; set; } = "";
        public string Width { get; set; } = "0";
        public string Extend { get; set; } = "0";
        public string Material { get; set; } = "";
    }

    private static Button Btn(string text, Action click)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// dir is -1 for Lên and 1 for Xuống. A move that would leave the list, such as Lên on the
    /// first row, does nothing. The row is reselected afterwards so repeated presses keep moving
    /// the same layer.
    /// </summary>
    private void Move(int dir)
    {
        if (_grid.SelectedItem is not LayerRow row) return;
        int i = _rows.IndexOf(row), j = i + dir;
        if (j < 0 || j >= _rows.Count) return;
        _rows.Move(i, j);
        _grid.SelectedItem = row;
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Accepts only what Core.Numbers.TryParse reads, then rejects NaN and infinities, so every
    /// stored value is finite.
    /// </summary>
    private static bool Num(string s, out double v) => Core.Numbers.TryParse(s, out v) && !double.IsNaN(v) && !double.IsInfinity(v);

    private void Ok()
    {
        // Commits a cell still being edited so its text is in the row before the rows are read;
        // otherwise the last typed value could be skipped.
        _grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        // A blank strip name falls back to the default text instead of failing validation.
        var e = new PavementEdit { ToSubgrade = _sub.IsChecked == true, StripName = _sName.Text.Trim() is { Length: > 0 } nm ? nm : "Bóc hữu cơ / đất phong hoá" };
        // Rows are checked in order, and the first invalid one stops the save with a message,
        // leaving the dialog open and _result unset.
        foreach (LayerRow r in _rows)
        {
            string name = r.Name.Trim();
            if (name.Length == 0) { _status.Text = "Mỗi lớp cần có tên."; return; }
            if (!Num(r.Thickness, out double th) || th <= 0) { _status.Text = $"Lớp \"{name}\": chiều dày phải là số > 0 (m)."; return; }
            if (!Num(r.Width, out double wd) || wd < 0) { _status.Text = $"Lớp \"{name}\": bề rộng là số ≥ 0 (0 = theo phần xe chạy)."; return; }
            // Extend may be negative, narrowing the layer on each side; only thickness must be
            // positive and width nonnegative.
            if (!Num(r.Extend, out double ex)) { _status.Text = $"Lớp \"{name}\": mở rộng mỗi bên là số (m, âm = hẹp lại)."; return; }
            e.Layers.Add(new PavementLayer { Name = name, Thickness = th, Width = wd, Extend = ex, Material = r.Material.Trim() });
        }
        // Strip values are checked after the layers, so a bad layer is reported first.
        if (!Num(_sDepth.Text, out double d) || d < 0 || !Num(_sExt.Text, out double ex2) || ex2 < 0) { _status.Text = "Chiều dày bóc, bóc rộng thêm là số ≥ 0 (m)."; return; }
        e.StripDepth = d; e.StripExtend = ex2;
        _result = e;
        // Setting DialogResult closes the modal window with true, which Show checks before
        // returning _result.
        DialogResult = true;
    }

    /// <summary>Dựng chưa trình diễn (smoke).</summary>
    internal static Window Build(PavementEdit e) => new PavementDialog(e);

    /// <summary>
    /// With an owner window the dialog runs through WPF ShowDialog; otherwise it runs through
    /// AutoCAD's ShowModalWindow. Đóng is the cancel button, so closing returns null and only a
    /// validated Ghi returns an edit.
    /// </summary>
    public static PavementEdit? Show(PavementEdit e, Window? owner = null)
    {
        var window = new PavementDialog(e);
        if (owner != null)
        {
            window.Owner = owner;
            return window.ShowDialog() == true ? window._result : null;
        }
        return AcApp.ShowModalWindow(window) == true ? window._result : null;
    }
}
