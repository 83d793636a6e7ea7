// Hộp đứt gãy: bảng đứt gãy (tên, phương vị hướng cắm, góc dốc, cao độ vết, loại, biên độ),
// nút lấy vết từ đường trên bình đồ, nút vẽ đường đứt gãy trên mặt cắt,
// cao chữ ký hiệu bình đồ, nút vẽ ký hiệu.  Lưu + đóng được.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Geology.Mapping.UI;

/// <summary>
/// Modal editor for GeoProject.Faults; the grid rows hold text, so bad input can be typed freely,
/// Commit parses every row and replaces the whole fault list, and each action button commits first
/// and then closes with the chosen FaultAction for the caller to run.
/// </summary>
public sealed class FaultDialog : Window
{
    /// <summary>
    /// Numbers are formatted with the invariant culture, so the grid always shows '.' as the
    /// decimal separator whatever the machine locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Row model with every editable value kept as a string; Src holds the fault the row came from,
    /// so Commit can carry its Trace and Handle forward, and Info is a read-only summary.
    /// </summary>
    public sealed class FaultVm
    {
        public string Name { get; set; } = "";
        public string Azimuth { get; set; } = "";
        public string Dip { get; set; } = "";
        public string ZRef { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Throw { get; set; } = "";
        public string Note { get; set; } = "";
        public string Info { get; set; } = "";
        public GeoFault Src { get; set; } = new();
    }

    readonly GeoProject _p;
    readonly DataGrid _grid;
    /// <summary>
    /// Set only by Finish after a successful Commit; if the window closes by [X] or Esc it keeps
    /// its initial value.
    /// </summary>
    FaultAction _action;
    readonly ObservableCollection<FaultVm> _rows = new();
    readonly TextBox _h = new() { Width = 70 };
    readonly TextBlock _error = DlgUtil.Error();
    readonly TextBlock _notes = DialogKit.Hint("");

    /// <summary>Cao chữ ký hiệu trên hộp — trả về sau khi đóng.</summary>
    public double TextHeight { get; private set; } = 2.5;

    FaultDialog(GeoProject p, string project, double textHeight, IReadOnlyList<string> notes)
    {
        DialogKit.ApplyTheme(this, "Đứt gãy", 980);
        _p = p;
        _h.Text = textHeight.ToString("0.##", Inv);
        _grid = new DataGrid
        {
            ItemsSource = _rows, AutoGenerateColumns = false, CanUserAddRows = false,
            CanUserDeleteRows = false, Height = 280, HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        // Each tuple gives the header, the bound FaultVm property, the width (0 means star width,
        // filling the remaining space) and read-only; only the trace-summary column is read-only.
        foreach (var (h, b, w, ro) in new[] {
            ("TÊN", nameof(FaultVm.Name), 80d, false),
            ("P.VỊ HƯỚNG CẮM (°)", nameof(FaultVm.Azimuth), 120d, false),
            ("GÓC DỐC (°)", nameof(FaultVm.Dip), 80d, false),
            ("CAO ĐỘ VẾT (m)", nameof(FaultVm.ZRef), 100d, false),
            ("LOẠI", nameof(FaultVm.Kind), 80d, false),
            ("BIÊN ĐỘ (m)", nameof(FaultVm.Throw), 80d, false),
            ("GHI CHÚ", nameof(FaultVm.Note), 0d, false),
            ("VẾT", nameof(FaultVm.Info), 150d, true) })
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = h, IsReadOnly = ro,
                Binding = new Binding(b) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        // Deleting or editing rows changes only _rows and the FaultVm objects; p.Faults changes
        // only when Commit assigns the new list.
        foreach (var f in p.Faults) _rows.Add(ToVm(f));

        var btns = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        btns.Children.Add(Btn("Thêm / lấy lại vết từ đường trên bình đồ…", () => Finish(FaultAction.PickTrace)));
        btns.Children.Add(Btn("Vẽ đứt gãy trên mặt cắt…", () => Finish(FaultAction.DrawOnSection)));
        // Removes the row from the grid after a Yes; the fault leaves the project only at the next
        // successful Commit.
        btns.Children.Add(Btn("Xóa đứt gãy đã chọn", () =>
        {
            if (_grid.SelectedItem is FaultVm v && System.Windows.MessageBox.Show(this,
                "Xóa đứt gãy " + v.Name + " khỏi dự án?", "ZALDELIA CAD", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                _rows.Remove(v);
        }));
        var sym = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var lb = DialogKit.Label("Cao chữ ký hiệu bình đồ (m bản vẽ)");
        lb.VerticalAlignment = VerticalAlignment.Center;
        lb.Margin = new Thickness(0, 0, 6, 0);
        sym.Children.Add(lb);
        sym.Children.Add(_h);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0) };
        actions.Children.Add(Btn("Vẽ ký hiệu lên bình đồ", () => Finish(FaultAction.DrawSymbols), true));
        actions.Children.Add(Btn("Lưu + đóng", () => Finish(FaultAction.Close)));

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(DialogKit.Hint(
            "Dự án " + project + ". Mặt đứt gãy chứa vết ở cao độ vết và cắm về phương vị hướng cắm với góc dốc α " +
            "(90° = thẳng đứng): z = Z_vết − d · tan α (d khoảng cách bằng tới vết theo hướng cắm). ZALDELIA_DC_MATCAT vẽ đường đứt gãy cắt qua mặt cắt, " +
            "không nối vỉa / tô tự động qua đứt gãy; đường đứt gãy trên mặt cắt làm biên khi tô nham thạch."));
        panel.Children.Add(_grid);
        panel.Children.Add(btns);
        panel.Children.Add(sym);
        panel.Children.Add(_notes);
        panel.Children.Add(_error);
        panel.Children.Add(actions);
        Content = panel;
        // Caller notes come first, then the messages FaultGeometry.Check returns for the current
        // faults, capped at 8 lines in total.
        _notes.Text = string.Join("\n", notes.Concat(FaultGeometry.Check(p.Faults)).Take(8));
    }

    /// <summary>
    /// A throw of 0 shows as a blank cell, and Commit reads a blank cell back as 0; because Commit
    /// re-parses the displayed text, values are rounded to the shown precision on save, for example
    /// an azimuth of 45.67 becomes 45.7.
    /// </summary>
    static FaultVm ToVm(GeoFault f) => new()
    {
        Name = f.Name, Azimuth = f.DipAzimuth.ToString("0.#", Inv), Dip = f.Dip.ToString("0.#", Inv),
        ZRef = f.ZRef.ToString("0.##", Inv), Kind = f.Kind,
        Throw = f.Throw > 0 ? f.Throw.ToString("0.##", Inv) : "", Note = f.Note, Src = f,
        Info = $"{f.Points.Count} đỉnh, dài {LevelPlan.Length(f.Points, false):0.0} m",
    };

    /// <summary>
    /// The right margin spaces the buttons in a row; primary applies the named highlighted style.
    /// </summary>
    static Button Btn(string text, Action click, bool primary = false)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
        if (primary) DialogKit.Styled(b, "Zaldelia.Primary");
        b.Click += (_, _) => click();
        return b;
    }

    static bool N(string s, out double v) => Numbers.TryParse(s, out v);

    /// <summary>
    /// All-or-nothing: rows are parsed into a new list, and the first error sets _error and returns
    /// false, leaving _p.Faults and TextHeight untouched.
    /// </summary>
    bool Commit()
    {
        // Flushes any cell still in edit mode into its FaultVm before the rows are read.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        var parsed = new List<GeoFault>();
        foreach (var v in _rows)
        {
            string n = v.Name.Trim();
            if (n.Length == 0) { _error.Text = "Có đứt gãy chưa có tên."; return false; }
            // Azimuth must be in [0, 360), so a 360 must be typed as 0; dip must be in (0, 90], so
            // a vertical 90 is allowed and 0 is rejected.
            if (!N(v.Azimuth, out double az) || az < 0 || az >= 360) { _error.Text = n + ": phương vị hướng cắm 0–360°."; return false; }
            if (!N(v.Dip, out double dp) || dp <= 0 || dp > 90) { _error.Text = n + ": góc dốc trong (0, 90]°."; return false; }
            // A blank trace elevation counts as 0.
            if (!N(v.ZRef.Length == 0 ? "0" : v.ZRef, out double zr)) { _error.Text = n + ": cao độ vết phải là số."; return false; }
            double th = 0;
            // A blank throw stays 0, and a negative throw is rejected.
            if (v.Throw.Trim().Length > 0 && (!N(v.Throw, out th) || th < 0)) { _error.Text = n + ": biên độ ≥ 0."; return false; }
            // A new GeoFault is built rather than Src being changed, with Trace and Handle copied
            // from Src because the grid does not edit them.
            parsed.Add(new GeoFault { Name = n, Trace = v.Src.Trace, Handle = v.Src.Handle,
                DipAzimuth = az, Dip = dp, ZRef = zr, Kind = v.Kind.Trim(), Throw = th, Note = v.Note.Trim() });
        }
        // Names are compared without case, so "F1" and "f1" collide; this runs only after every
        // row has parsed.
        var dup = parsed.GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dup is not null) { _error.Text = "Tên đứt gãy \"" + dup.Key + "\" trùng."; return false; }
        // The text height is checked last, so row errors are reported first.
        if (!N(_h.Text, out double th2) || th2 <= 0) { _error.Text = "Cao chữ > 0."; return false; }
        TextHeight = th2;
        _p.Faults = parsed;
        return true;
    }

    /// <summary>
    /// On a failed Commit the dialog stays open showing the error.
    /// </summary>
    void Finish(FaultAction a)
    {
        if (!Commit()) return;
        _action = a;
        DialogResult = true;
    }

    /// <summary>Mở hộp đứt gãy: hành động đã chọn + cao chữ ký hiệu + đã lưu.</summary>
    public static (FaultAction Action, double TextHeight, bool Saved) Show(GeoProject p, string project,
        double textHeight, IReadOnlyList<string> notes)
    {
        var w = new FaultDialog(p, project, textHeight, notes);
        // Closing by [X] or Esc leaves DialogResult not true, so Commit is tried: valid edits are
        // stored into the project and the window closes, while invalid edits prompt, and answering
        // No cancels the close; closes from Finish skip this because DialogResult is already true.
        w.Closing += (_, e) =>
        {
            // Đóng bằng [X] hay Esc mà số liệu chưa hợp lệ → hỏi.
            if (w.DialogResult != true && !w.Commit())
                e.Cancel = MessageBox.Show(w, "Số liệu đang sửa có lỗi — đóng và bỏ phần sửa dở?",
                    "ZALDELIA CAD", MessageBoxButton.YesNo) != MessageBoxResult.Yes;
        };
        bool ok = Application.ShowModalWindow(w) == true;
        // Saved is true only when an action button closed the window.
        return (w._action, w.TextHeight, ok || w._action == FaultAction.Close);
    }

    /// <summary>Dựng cửa sổ không trao đổi (kiểm thử trên bản vẽ trống).</summary>
    internal static Window Build()
    {
        // Sample project with one fault "f.1", a trace from (0,0) to (100,0), dip 70 and dip
        // azimuth 180.
        var p = new GeoProject { Faults = new List<GeoFault> { new GeoFault { Name = "f.1",
            Trace = new List<double[]> { new[] { 0d, 0 }, new[] { 100d, 0 } }, Dip = 70, DipAzimuth = 180 } } };
        return new FaultDialog(p, "(thử)", 2.5, Array.Empty<string>());
    }
}
