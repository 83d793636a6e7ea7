/*
 * Runs a modal editor for one strata column, chosen from the saved list, loaded from sample data
 * or built from a wall log. Every path into the form goes through Load, which fills the text
 * fields and copies the intervals into the grid. The preview and both save buttons go through
 * Build, which parses and checks the fields and returns null after writing the problems to the
 * error line. Accept also rejects a name clash and keeps the old column's drawing data, and Show
 * hands back the column, the old name and the draw flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Drift.Logic;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Geology.Drift.UI;

/// <summary>Soạn cột địa tầng lò xuyên vỉa.</summary>
public sealed class StrataColumnDialog : Window
{
    /// <summary>
    /// Fixed first entry of the picker, so picker index i maps to _all[i - 1] (index 2 is _all[1]).
    /// </summary>
    private const string NewItem = "(cột mới)";

    private readonly List<StrataColumn> _all;
    private readonly List<WallLog> _walls;
    private readonly RockTable _rocks;
    /// <summary>
    /// Name of the saved column being edited, used in Accept to find the stored record and returned
    /// so the caller knows which drawing to replace; it is null for a new column or sample data.
    /// </summary>
    private string? _oldName;
    /// <summary>
    /// Set only by Accept; if it stays null, Show returns null.
    /// </summary>
    private StrataColumn? _result;
    private bool _draw;

    private readonly ObservableCollection<StrataInterval> _rows = [];
    private readonly ComboBox _pick = new() { MinWidth = 320 };
    private readonly ComboBox _scale = new() { IsEditable = true, ItemsSource = new[] { "200", "500" } };
    private readonly ComboBox _wall = new() { MinWidth = 260 };
    private readonly TextBox _name = new();
    private readonly TextBox _driftAz = new(), _dipAz = new(), _dip = new(), _theta = new(), _slope = new(), _source = new();
    private readonly RadioButton _byAz = new() { Content = "Nhập phương vị lò + phương vị hướng dốc", GroupName = "cdt", Margin = new Thickness(0, 2, 0, 2) };
    private readonly RadioButton _byStrike = new() { Content = "Nhập góc giữa trục lò và đường phương", GroupName = "cdt", Margin = new Thickness(0, 2, 0, 2) };
    private readonly CheckBox _toward = new() { Content = "Lò (chiều lý trình tăng) đi về phía hướng dốc", Margin = new Thickness(0, 4, 0, 0) };
    private readonly CheckBox _wallRight = new() { Content = "thành phải", Margin = new Thickness(8, 4, 8, 0) };
    private readonly TextBlock _calc = DialogKit.Hint("");
    private readonly TextBlock _error = DlgUtil.Error();

    private StrataColumnDialog(List<StrataColumn> all, List<WallLog> walls, RockTable rocks)
    {
        DialogKit.ApplyTheme(this, "Cột địa tầng lò xuyên vỉa", 960);
        _all = all;
        _walls = walls;
        _rocks = rocks;

        _pick.ItemsSource = new[] { NewItem }.Concat(all.Select(c => c.Name)).ToList();
        // An index of 0 (the new-column entry) or -1 loads a blank column.
        _pick.SelectionChanged += (_, _) => Load(_pick.SelectedIndex <= 0 ? null : _all[_pick.SelectedIndex - 1]);
        _wall.ItemsSource = walls.Select(w => w.Name).ToList();
        _byAz.Checked += (_, _) => ModeChanged();
        _byStrike.Checked += (_, _) => ModeChanged();

        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(DialogKit.Form(200, ("Cột địa tầng", _pick), ("Tên lò (tiêu đề tờ)", _name), ("Tỷ lệ tờ 1:", _scale)));
        root.Children.Add(DialogKit.Section("Thế nằm vỉa và hướng, độ dốc lò"));
        var left = new StackPanel();
        left.Children.Add(_byAz);
        left.Children.Add(DialogKit.Form(190, ("Phương vị lò (°)", _driftAz), ("Phương vị hướng dốc vỉa (°)", _dipAz)));
        left.Children.Add(_byStrike);
        left.Children.Add(DialogKit.Form(190, ("Góc lò – đường phương θ (°)", _theta)));
        left.Children.Add(_toward);
        var right = DialogKit.Form(190, ("Góc dốc vỉa α (°)", _dip), ("Độ dốc lò γ (°, + lên)", _slope), ("Nguồn số liệu (ghi lên tờ)", _source));
        root.Children.Add(DriftUi.Two(left, right));
        var fill = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        fill.Children.Add(DialogKit.Label("Lấy từ thành lò địa chất:"));
        fill.Children.Add(_wall);
        fill.Children.Add(_wallRight);
        // With no wall logs there is nothing to import, so the button starts disabled.
        var bw = DriftUi.Btn("Lấy ranh giới", FromWall); bw.IsEnabled = walls.Count > 0;
        fill.Children.Add(bw);
        root.Children.Add(fill);
        root.Children.Add(DialogKit.Section("Các lớp dọc lò (theo lý trình)"));
        root.Children.Add(DriftUi.Grid(_rows, 230,
            new Col("TỪ (m)", nameof(StrataInterval.From), 70),
            new Col("ĐẾN (m)", nameof(StrataInterval.To), 70),
            new Col("MÃ", nameof(StrataInterval.Code), 50),
            new Col("VỈA / TUỔI", nameof(StrataInterval.Seam), 90),
            new Col("GÓC DỐC RIÊNG (°)", nameof(StrataInterval.Dip), 115, true),
            new Col("HƯỚNG DỐC RIÊNG (°)", nameof(StrataInterval.DipAzimuth), 125, true),
            new Col("MÔ TẢ", nameof(StrataInterval.Note), 0)));
        root.Children.Add(DialogKit.Hint("Chiều dày thật m = L · |sin α · cos γ · cos(A_lò − A_dốc) + cos α · sin γ| (L = đến − từ). " +
            "Góc dốc / hướng dốc riêng để trống = dùng thế nằm chung. Mã: " + string.Join(" · ", rocks.Codes.Select(c => $"{c.Code} {c.Name}"))));
        root.Children.Add(_calc);
        root.Children.Add(_error);
        var foot = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        foot.Children.Add(DriftUi.Btn("Tính thử", () => { var c = Build(); if (c != null) ShowCalc(c); }));
        foot.Children.Add(DriftUi.Btn("Dữ liệu mẫu", () => Load(StrataColumnService.Example(), keepName: false)));
        foot.Children.Add(DriftUi.Btn("Vẽ…", () => Accept(true), primary: true));
        foot.Children.Add(DriftUi.Btn("Lưu", () => Accept(false)));
        foot.Children.Add(DriftUi.Btn("Đóng", () => DialogResult = false));
        root.Children.Add(foot);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = SystemParameters.WorkArea.Height - 60 };

        // Setting the picker index raises SelectionChanged, which loads the first saved column
        // into the form.
        if (walls.Count > 0) _wall.SelectedIndex = 0;
        _pick.SelectedIndex = all.Count > 0 ? 1 : 0;
        // With no saved columns, the form starts from a blank column's defaults.
        if (all.Count == 0) Load(null);
    }

    /// <summary>
    /// Only enables or disables the inputs of the unused mode. Build still parses every field in
    /// both modes, so disabled fields must still hold numbers.
    /// </summary>
    private void ModeChanged()
    {
        var byAz = _byAz.IsChecked == true;
        _driftAz.IsEnabled = _dipAz.IsEnabled = byAz;
        _theta.IsEnabled = _toward.IsEnabled = !byAz;
    }

    /// <summary>
    /// Replaces the grid with the layers of the selected wall log. The name and scale already typed
    /// are kept over the wall log's values, but the scale only when it is a positive integer.
    /// </summary>
    private void FromWall()
    {
        if (_wall.SelectedIndex < 0) return;
        var c = StrataColumn.FromWallLog(_walls[_wall.SelectedIndex], _wallRight.IsChecked == true);
        if (_name.Text.Trim().Length > 0) c.Name = _name.Text.Trim();
        if (int.TryParse(_scale.Text.Trim(), out var sc) && sc > 0) c.Scale = sc;
        // keepOld keeps _oldName, so saving an imported column still replaces the column that was
        // being edited.
        Load(c, keepName: false, keepOld: true);
        _error.Text = "";
        _calc.Text = $"Đã lấy {c.Intervals.Count} lớp từ thành lò — kiểm lại thế nằm, độ dốc lò rồi bấm \"Tính thử\".";
    }

    /// <summary>
    /// Passing keepName false clears _oldName, so the column is saved as a new one; keepOld leaves
    /// _oldName untouched.
    /// </summary>
    private void Load(StrataColumn? c, bool keepName = true, bool keepOld = false)
    {
        if (!keepOld) _oldName = c != null && keepName ? c.Name : null;
        c ??= new StrataColumn();
        _name.Text = c.Name;
        _scale.Text = DriftUi.F(c.Scale);
        _byAz.IsChecked = c.UseAzimuths;
        _byStrike.IsChecked = !c.UseAzimuths;
        _driftAz.Text = DriftUi.F(c.DriftAzimuth);
        _dipAz.Text = DriftUi.F(c.DipAzimuth);
        _dip.Text = DriftUi.F(c.Dip);
        _theta.Text = DriftUi.F(c.StrikeAngle);
        _toward.IsChecked = c.TowardDip;
        _slope.Text = DriftUi.F(c.Slope);
        _source.Text = c.Source;
        // New interval objects are built here, so grid edits do not change the stored column's
        // intervals unless the edit is accepted.
        DriftUi.Fill(_rows, c.Intervals.Select(i => new StrataInterval { From = i.From, To = i.To, Code = i.Code, Seam = i.Seam, Note = i.Note, Dip = i.Dip, DipAzimuth = i.DipAzimuth }));
        ModeChanged();
        _error.Text = "";
        _calc.Text = "";
    }

    /// <summary>
    /// All six numeric fields must parse before any column check runs. The first parse failure
    /// gives one general message.
    /// </summary>
    private StrataColumn? Build()
    {
        if (!Numbers.TryParse(_scale.Text, out var scale) || !DriftUi.N(_driftAz, out var az) || !DriftUi.N(_dipAz, out var daz)
            || !DriftUi.N(_dip, out var dip) || !DriftUi.N(_theta, out var th) || !DriftUi.N(_slope, out var sl))
        { _error.Text = "Tỷ lệ, phương vị, góc dốc, góc θ, độ dốc lò phải là số."; return null; }
        var c = new StrataColumn
        {
            Name = _name.Text.Trim(), Scale = scale, UseAzimuths = _byAz.IsChecked == true,
            DriftAzimuth = az, DipAzimuth = daz, Dip = dip, StrikeAngle = th,
            TowardDip = _toward.IsChecked == true, Slope = sl, Source = _source.Text.Trim(),
            Intervals = _rows.ToList()
        };
        var issues = c.Check();
        // A rock code passes only if the rock table can find it. Its messages are joined with the
        // structural ones into one error line.
        issues.AddRange(c.CheckCodes(k => _rocks.Find(k) != null));
        if (issues.Count > 0) { _error.Text = string.Join(" ", issues); return null; }
        _error.Text = "";
        return c;
    }

    /// <summary>
    /// Summarises each interval as its range, rock name, angle φ and true thickness, plus the
    /// column total over the summed drift length. It adds a warning when any layer is met at φ
    /// below 5°.
    /// </summary>
    private void ShowCalc(StrataColumn c)
    {
        var rows = c.Rows();
        _calc.Text = $"Tổng chiều dày thật {c.Total:0.00} m trên {rows.Sum(r => r.Length):0.0} m lò. " +
            string.Join(" · ", rows.Select(r => $"{r.Interval.From:0.#}–{r.Interval.To:0.#}: {_rocks.NameOf(r.Interval.Code)} φ {r.Phi:0.0}° → {r.Thickness:0.00} m"))
            + (rows.Any(r => r.Phi < 5) ? " — Có lớp góc gặp φ < 5° (lò gần song song mặt lớp): chiều dày thật rất nhạy với thế nằm, kiểm lại." : "");
    }

    private void Accept(bool draw)
    {
        var c = Build();
        if (c == null) return;
        var old = _oldName != null ? _all.FirstOrDefault(x => x.Name == _oldName) : null;
        // The drawing position and drawn name carry over from the old record, with the old name
        // used when it has no drawn name. For a new column they are all null.
        c.X = old?.X; c.Y = old?.Y; c.DrawnName = old?.DrawnName ?? old?.Name;
        // A clash with the column's own old name is allowed, so it can be saved unrenamed. With no
        // old name, any existing column of that name blocks the save.
        if (_all.Any(x => x.Name == c.Name && x.Name != _oldName))
        { _error.Text = $"Đã có cột địa tầng tên \"{c.Name}\" — đổi tên hoặc chọn cột đó để sửa."; return; }
        _result = c; _draw = draw; DialogResult = true;
    }

    /// <summary>Trả về (cột, tên cũ cần xoá đồ hoạ, có vẽ không) hoặc null.</summary>
    public static (StrataColumn Column, string? OldName, bool Draw)? Show(List<StrataColumn> all, List<WallLog> walls, RockTable rocks)
    {
        var dlg = new StrataColumnDialog(all, walls, rocks);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
        return dlg._result == null ? null : (dlg._result, dlg._oldName, dlg._draw);
    }
}
