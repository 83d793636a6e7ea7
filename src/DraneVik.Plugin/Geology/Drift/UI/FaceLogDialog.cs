/*
 * Edits one face record in a modal window and hands the result back to the caller, which does the
 * saving, drawing or outline picking. The constructor wires the controls and loads the first
 * existing record, a blank one, or a record coming back from an outline pick; Load copies a record
 * into the controls. While Load runs, the _loading flag keeps the selection and text handlers from
 * reloading the record, auto-picking the last survey face or overwriting station and date. Accept
 * parses and checks the fields, builds a fresh FaceLog and closes; Show returns it with the
 * pre-edit name and the action.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using DraneVik.Plugin.Features.Geology.Drift.Logic;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using WinControls = System.Windows.Controls;
using static DraneVik.Plugin.Features.Survey.UI.DialogKit;

namespace DraneVik.Plugin.Features.Geology.Drift.UI;

/// <summary>Soạn một bản ghi gương lò (Features/Geology/Drift/Logic/FaceLog.cs): lý trình,
/// đường lò liên kết, tiết diện, thế nằm vỉa, lớp và đứt gãy trên gương. Hộp thoại modal.</summary>
public sealed class FaceLogDialog : System.Windows.Window
{
    /// <summary>
    /// The order must match the FaceShape values, because Load and Accept cast between the index
    /// and the enum; ShapeChanged treats index 1 as the trapezoid and index 3 as the picked
    /// polyline.
    /// </summary>
    private static readonly string[] Shapes = { "Vòm (tường đứng + vòm)", "Hình thang", "Chữ nhật", "Polyline kín vẽ sẵn" };
    /// <summary>
    /// The order must match the FaceThickness values, because Load and Accept cast between the
    /// index and the enum.
    /// </summary>
    private static readonly string[] Modes = { "Theo phương đứng (tại giữa gương)", "Chiều dày thật (vuông góc mặt lớp)" };

    /// <summary>
    /// Entry 0 of the face picker, so stored record i sits at picker index i + 1.
    /// </summary>
    private const string NewItem = "(gương mới)";
    /// <summary>
    /// Entry 0 of the drift picker, so _drifts[i] sits at drift index i + 1 and index 0 means no
    /// linked drift.
    /// </summary>
    private const string NoDrift = "(không gắn — nhập tay lý trình)";

    /// <summary>
    /// The caller's list of existing records; it is only read here, to resolve picker entries, the
    /// pre-edit record and duplicate names.
    /// </summary>
    private readonly List<FaceLog> _all;
    private readonly IReadOnlyList<DriftRef> _drifts;
    private readonly RockTable _rocks;
    private string? _oldName;                                              // tên bản có sẵn đang sửa (đổi tên = sửa, không thêm mới)
    /// <summary>
    /// The record last passed to Load (null for a blank form); DriftChanged reads its FaceIndex to
    /// reselect the stored survey face.
    /// </summary>
    private FaceLog? _loaded;

    private readonly WinControls.ComboBox _pick = new() { MinWidth = 320 };
    private readonly WinControls.ComboBox _drift = new();
    private readonly WinControls.ComboBox _face = new();
    private readonly WinControls.ComboBox _shape = new() { ItemsSource = Shapes };
    private readonly WinControls.ComboBox _mode = new() { ItemsSource = Modes };
    private readonly WinControls.TextBox _name = new(), _station = new(), _date = new();
    private readonly WinControls.TextBox _w = new(), _h = new(), _tw = new();
    private readonly WinControls.TextBox _scale = new(), _unit = new();     // tỷ lệ tờ · số m trên 1 đơn vị polyline biên
    private readonly WinControls.TextBox _driftAz = new(), _dipAz = new();
    private readonly WinControls.TextBox _dip = new(), _apparent = new();
    private readonly WinControls.TextBox _note = new()
    { AcceptsReturn = true, TextWrapping = System.Windows.TextWrapping.Wrap, Height = 150,
        VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
    private readonly WinControls.CheckBox _manual = new()
    { Content = "Nhập tay góc dốc biểu kiến trên gương", Margin = new System.Windows.Thickness(0, 4, 0, 4) };
    private readonly System.Windows.Controls.TextBlock _beta = Hint("");
    private readonly System.Windows.Controls.TextBlock _outline = Hint("");
    private readonly ObservableCollection<FaceLayer> _layers = new();
    private readonly ObservableCollection<FaceFault> _faults = new();
    private readonly System.Windows.Controls.TextBlock _error = DlgUtil.Error();

    /// <summary>Các đỉnh polyline biên gương đang có; rỗng nếu chưa chọn.</summary>
    private List<double[]> _outlinePts = new();
    /// <summary>
    /// Set only by Accept, and Show returns null while it is still null, so closing with Đóng or
    /// the window button yields no result.
    /// </summary>
    private FaceLog? _result;
    private FaceAction _action;
    /// <summary>
    /// True while Load or the constructor fill controls, so their change handlers don't act on
    /// half-loaded values.
    /// </summary>
    private bool _loading;

    private FaceLogDialog(List<FaceLog> all, RockTable rocks, IReadOnlyList<DriftRef> drifts, FaceLog? pending, string? pendingOld)
    {
        ApplyTheme(this, "Gương lò địa chất", 960);
        _all = all;
        _rocks = rocks;
        _drifts = drifts;
        _pick.ItemsSource = new[] { NewItem }.Concat(all.Select(f => f.Name)).ToList();
        // Index 0 or -1 loads a blank form; any other index loads the stored record one place
        // back, because of the leading NewItem entry.
        _pick.SelectionChanged += (_, _) => { if (!_loading) Load(_pick.SelectedIndex <= 0 ? null : _all[_pick.SelectedIndex - 1]); };
        _drift.ItemsSource = new[] { NoDrift }.Concat(drifts.Select(d => d.Name)).ToList();
        _drift.SelectionChanged += (_, _) => DriftChanged();
        _face.SelectionChanged += (_, _) => FaceChanged();
        _shape.SelectionChanged += (_, _) => ShapeChanged();
        // The apparent-dip hint is recomputed on every keystroke in any of the four angle boxes.
        foreach (var t in new[] { _driftAz, _dipAz, _dip, _apparent })
            t.TextChanged += (_, _) => UpdateBeta();
        _manual.Checked += (_, _) => UpdateBeta();
        _manual.Unchecked += (_, _) => UpdateBeta();

        // — Tiêu đề —
        const double LW = 200;
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(14) };
        panel.Children.Add(Form(LW, ("Gương", _pick), ("Tên gương (tiêu đề tờ)", _name)));

        // — Vị trí: gắn vào 1 lần đo gương của 1 đường lò —
        panel.Children.Add(Section("Vị trí gương"));
        panel.Children.Add(DriftUi.Two(
            Form(170, ("Đường lò (Trắc địa)", _drift), ("Lần đo gương", _face)),
            Form(170, ("Lý trình / lũy kế (m)", _station), ("Ngày đo", _date))));

        // — Tiết diện gương —
        panel.Children.Add(Section("Tiết diện gương"));
        var pickOutline = DriftUi.Btn("Chọn polyline kín…", () => Accept(FaceAction.PickOutline), false);
        pickOutline.Margin = new System.Windows.Thickness(0, 4, 0, 0);
        var outlineBox = new System.Windows.Controls.StackPanel();
        outlineBox.Children.Add(Form(170, ("Tỷ lệ tờ 1:", _scale), ("Polyline: số m / 1 đơn vị", _unit)));
        outlineBox.Children.Add(pickOutline);
        outlineBox.Children.Add(_outline);
        panel.Children.Add(DriftUi.Two(
            Form(170, ("Dạng", _shape), ("Rộng nền (m)", _w), ("Chiều cao (m)", _h), ("Rộng nóc (m, hình thang)", _tw)),
            outlineBox));

        // — Thế nằm vỉa & chiều dày —
        panel.Children.Add(Section("Thế nằm vỉa — chiều dày lớp"));
        var beta = new System.Windows.Controls.StackPanel();
        beta.Children.Add(_manual);
        beta.Children.Add(Form(170, ("Góc biểu kiến (°)", _apparent), ("Chiều dày lớp", _mode)));
        beta.Children.Add(_beta);
        panel.Children.Add(DriftUi.Two(
            Form(170, ("Phương vị lò (°)", _driftAz), ("Phương vị hướng dốc (°)", _dipAz), ("Góc dốc vỉa (°)", _dip)),
            beta));

        var tabs = new System.Windows.Controls.TabControl { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
        tabs.Items.Add(DriftUi.Tab("Lớp (từ nền lên)", DriftUi.Grid(_layers, 200,
            new[] { new Col("MÃ", "Code", 70), new Col("DÀY (m)", "Thickness", 90), new Col("VỈA / TÊN", "Seam", 110), new Col("MÔ TẢ", "Note") })));
        tabs.Items.Add(DriftUi.Tab("Đứt gãy", DriftUi.Grid(_faults, 200,
            new[] { new Col("TÊN", "Name", 60), new Col("CÁCH GIỮA GƯƠNG Ở NỀN (m, + phải)", "X", 200), new Col("GÓC (°)", "Angle", 60),
                new Col("HẠ VỀ PHẢI", "DipRight", 80, Check: true), new Col("BIÊN ĐỘ (m)", "Throw", 85), new Col("CÁNH HẠ BÊN PHẢI", "DownRight", 110, Check: true), new Col("GHI CHÚ", "Note") })));
        tabs.Items.Add(DriftUi.Tab("Ghi chú", _note));
        panel.Children.Add(tabs);
        panel.Children.Add(Hint("Nhìn từ trong lò vào gương: x sang phải, lớp 1 bắt đầu từ nền ở giữa gương; lớp trên cùng để dày 0 = tới hết gương. "
            + "Góc dốc biểu kiến: tan β = tan α · |sin(A_dốc − A_lò)| — lò dọc vỉa thấy góc dốc thật, lò xuyên vỉa vuông góc đường phương thấy lớp nằm ngang. "
            + "Mã: " + string.Join(" · ", rocks.Codes.Select(c => $"{c.Code} {c.Name}"))));
        panel.Children.Add(_error);

        var foot = new System.Windows.Controls.StackPanel
        { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 10, 0, 0) };
        // keepName false leaves _oldName null, so the sample counts as a new record and can't
        // overwrite the one that was selected.
        foot.Children.Add(DriftUi.Btn("Dữ liệu mẫu", () => Load(FaceLogService.Example(), false), false));
        foot.Children.Add(DriftUi.Btn("Vẽ…", () => Accept(FaceAction.Draw), true));
        foot.Children.Add(DriftUi.Btn("Lưu", () => Accept(FaceAction.Save), false));
        foot.Children.Add(DriftUi.Btn("Đóng", () => DialogResult = false, false));
        panel.Children.Add(foot);
        Content = new System.Windows.Controls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, MaxHeight = System.Windows.SystemParameters.WorkArea.Height - 60 };

        // A pending record comes back after an outline pick and may already carry a new name, so
        // the picker is set to the pre-edit entry with _loading raised (to avoid loading the
        // stored copy), and _oldName is put back after Load replaced it with the pending name.
        if (pending != null)
        {
            _loading = true;
            var i2 = all.FindIndex(f => f.Name == pendingOld);
            _pick.SelectedIndex = i2 >= 0 ? i2 + 1 : 0;
            _loading = false;
            Load(pending, true);
            _oldName = pendingOld;
        }
        else
        {
            // Selecting index 1 raises SelectionChanged, which loads the first stored record; with
            // no records the form is loaded blank.
            _pick.SelectedIndex = all.Count > 0 ? 1 : 0;
            if (all.Count == 0) Load(null, true);
        }
    }

    /// <summary>Đổi đường lò → liệt kê lại các lần đo; khi đang nạp thì chọn lại lần đo đã lưu,
    /// còn không thì chọn lần đo cuối.</summary>
    private void DriftChanged()
    {
        // Index 0 (no drift) or -1 empties and disables the face list, so Accept stores no
        // FaceIndex.
        if (_drift.SelectedIndex <= 0)
        {
            _face.ItemsSource = null;
            _face.IsEnabled = false;
            return;
        }
        var d = _drifts[_drift.SelectedIndex - 1];
        _face.IsEnabled = true;
        _face.ItemsSource = d.Faces.Select(f => f.Label).ToList();
        // While loading, the stored FaceIndex selects that row only if it is below the face count,
        // otherwise no row is selected; during a user change the last row is picked, which
        // FaceChanged then copies in.
        if (_loading && _loaded?.FaceIndex is int i && i < d.Faces.Count) _face.SelectedIndex = i;
        else if (!_loading) _face.SelectedIndex = d.Faces.Count - 1;
    }

    /// <summary>Đổi lần đo → điền lý trình, ngày, phương vị lò; tên chưa đặt thì lấy tên lò + Km.</summary>
    private void FaceChanged()
    {
        // Returning while loading keeps the saved station, date and azimuth instead of replacing
        // them with survey values.
        if (_loading || _drift.SelectedIndex <= 0 || _face.SelectedIndex < 0) return;
        var f = _drifts[_drift.SelectedIndex - 1].Faces[_face.SelectedIndex];
        _station.Text = f.Station.ToString("0.##", DriftUi.Inv);
        _date.Text = f.Date;
        // The drift azimuth is only overwritten when the survey face has one; setting it also
        // refreshes the apparent-dip hint through TextChanged.
        if (f.Azimuth is double a) _driftAz.Text = a.ToString("0.#", DriftUi.Inv);
        // Example: drift "L1", station 125.456 gives the station text "125.46" and, if the name is
        // blank, the name "L1 - Km 125.5".
        if (_name.Text.Trim().Length == 0)
            _name.Text = $"{_drifts[_drift.SelectedIndex - 1].Name} - Km {f.Station:0.#}";
    }

    private void ShapeChanged()
    {
        var i = _shape.SelectedIndex;
        // Top width only applies to the trapezoid, and a picked polyline supplies its own size, so
        // width and height are disabled for it.
        _tw.IsEnabled = i == 1;
        _w.IsEnabled = _h.IsEnabled = i != 3;
        // Width is max x minus min x, while height is the largest y alone; e.g. points (-2,0),
        // (2,0), (2,3), (-2,3) read "4 đỉnh, rộng 4.00 m, cao 3.00 m"; fewer than three points
        // prompts a pick.
        _outline.Text = i == 3
            ? _outlinePts.Count >= 3
                ? $"Biên gương: {_outlinePts.Count} đỉnh, rộng {_outlinePts.Max(p => p[0]) - _outlinePts.Min(p => p[0]):0.00} m, cao {_outlinePts.Max(p => p[1]):0.00} m."
                : "Chưa chọn polyline — bấm \"Chọn polyline kín…\"." : "";
    }

    /// <summary>Góc dốc biểu kiến trên mặt gương + lời giải thích, hiện ngay khi nhập.</summary>
    private void UpdateBeta()
    {
        // A manual angle and the computed one exclude each other: only the inputs of the active
        // method stay editable.
        _apparent.IsEnabled = _manual.IsChecked == true;
        _dipAz.IsEnabled = _dip.IsEnabled = _driftAz.IsEnabled = _manual.IsChecked != true;
        if (_manual.IsChecked == true)
        {
            _beta.Text = "Góc biểu kiến đo trên gương: + lớp hạ về bên phải, − hạ về bên trái.";
            return;
        }
        // Any blank or non-numeric input clears the hint instead of showing an error.
        if (!DriftUi.N(_driftAz, out var dAz) || !DriftUi.N(_dipAz, out var hAz) || !DriftUi.N(_dip, out var a)) { _beta.Text = ""; return; }
        // The hint below states tan β = tan α · |sin(A_dip − A_drift)|; e.g. dip 30°, dip azimuth
        // 90°, drift azimuth 0° gives |sin 90°| = 1 and β = 30°. Dir only picks the side wording.
        var r = FaceMath.Apparent(a, hAz, dAz);
        _beta.Text = $"Góc dốc biểu kiến trên gương β = {r.Beta:0.0}° ({(r.Dir > 0 ? "hạ về phải" : r.Dir < 0 ? "hạ về trái" : "nằm ngang")}).";
    }

    private void Load(FaceLog? f, bool keepName = true)
    {
        _loading = true;
        // Only an existing record loaded with keepName keeps its name as the edit target; null or
        // sample data leave _oldName null, so saving adds a new record.
        _oldName = f != null && keepName ? f.Name : null;
        _loaded = f;
        // A null record becomes a default FaceLog, which fills the form with blank or default
        // values.
        f ??= new FaceLog();
        _name.Text = f.Name;
        _station.Text = DriftUi.F(f.Station);
        _date.Text = f.FaceDate;
        _scale.Text = DriftUi.F(f.Scale);
        _shape.SelectedIndex = (int)f.Shape;
        _w.Text = DriftUi.F(f.Width);
        _h.Text = DriftUi.F(f.Height);
        _tw.Text = DriftUi.F(f.TopWidth);
        _unit.Text = DriftUi.F(f.OutlineUnit);
        // The copy keeps the loaded record's point list unchanged when a later pick replaces
        // _outlinePts.
        _outlinePts = f.Outline.ToList();
        _driftAz.Text = DriftUi.F(f.DriftAzimuth);
        _dipAz.Text = DriftUi.F(f.DipAzimuth);
        _dip.Text = DriftUi.F(f.Dip);
        _manual.IsChecked = f.ManualApparent;
        _apparent.Text = DriftUi.F(f.Apparent);
        _mode.SelectedIndex = (int)f.Mode;
        _note.Text = f.Note;
        // Layers and faults are rebuilt as new objects, so grid edits don't change the loaded
        // record before Accept.
        DriftUi.Fill(_layers, f.Layers.Select(l => new FaceLayer { Code = l.Code, Thickness = l.Thickness, Seam = l.Seam, Note = l.Note }));
        DriftUi.Fill(_faults, f.Faults.Select(x => new FaceFault { Name = x.Name, X = x.X, Angle = x.Angle, DipRight = x.DipRight, Throw = x.Throw, DownRight = x.DownRight, Note = x.Note }));
        // The drift name is matched ignoring case; an empty or unknown name gives -1, which
        // becomes index 0, no drift.
        var di = f.DriftName.Length > 0 ? _drifts.ToList().FindIndex(d => string.Equals(d.Name, f.DriftName, StringComparison.OrdinalIgnoreCase)) : -1;
        _drift.SelectedIndex = di + 1;
        // Called directly because WPF raises SelectionChanged only when the index actually
        // changes, and the face list must be rebuilt and the stored face reselected while _loading
        // is still true.
        DriftChanged();
        _loading = false;
        // The shape index was set before _outlinePts was replaced, so the outline hint is
        // refreshed here with the new points and the final shape.
        ShapeChanged();
        UpdateBeta();
        _error.Text = "";
    }

    private void Accept(FaceAction action)
    {
        // All ten numeric fields must parse, including those of the unused shape or dip method;
        // one shared message covers any failure.
        if (!DriftUi.N(_station, out var st) || !DriftUi.N(_scale, out var sc) || !DriftUi.N(_w, out var w) || !DriftUi.N(_h, out var h) || !DriftUi.N(_tw, out var tw)
            || !DriftUi.N(_unit, out var un) || !DriftUi.N(_driftAz, out var da) || !DriftUi.N(_dipAz, out var ha) || !DriftUi.N(_dip, out var dip) || !DriftUi.N(_apparent, out var app))
        { _error.Text = "Lý trình, tỷ lệ, kích thước, hệ số polyline, phương vị, góc dốc phải là số."; return; }
        var drift = _drift.SelectedIndex > 0 ? _drifts[_drift.SelectedIndex - 1] : null;
        // The pre-edit record, if any, supplies the drawing position and drawn name, which the
        // form doesn't edit.
        var old = _oldName != null ? _all.FirstOrDefault(x => x.Name == _oldName) : null;
        var f = new FaceLog
        {
            Name = _name.Text.Trim(),
            DriftName = drift?.Name ?? "",
            FaceIndex = drift != null && _face.SelectedIndex >= 0 ? drift.Faces[_face.SelectedIndex].Index : null,
            FaceDate = _date.Text.Trim(), Station = st, Scale = sc,
            Shape = (FaceShape)Math.Max(0, _shape.SelectedIndex), Width = w, Height = h, TopWidth = tw,
            OutlineUnit = un > 0 ? un : 1, Outline = _outlinePts.ToList(),
            DriftAzimuth = da, DipAzimuth = ha, Dip = dip, ManualApparent = _manual.IsChecked == true, Apparent = app,
            Mode = (FaceThickness)Math.Max(0, _mode.SelectedIndex),
            Layers = _layers.ToList(), Faults = _faults.ToList(), Note = _note.Text.Trim(),
            X = old?.X,
            Y = old?.Y,
            // Tên bản vẽ giữ nguyên khi sửa lại gương
            DrawnName = old?.DrawnName ?? old?.Name,
        };
        // An outline pick skips validation and the duplicate-name check, so a half-filled record
        // can go out for picking; the caller can reopen the dialog with it as pending.
        if (action == FaceAction.PickOutline)
        {
            // Checked here because a non-positive factor can't scale the picked polyline; for Save
            // and Draw it was already mapped to 1 above.
            if (un <= 0) { _error.Text = "Hệ số m / đơn vị phải > 0."; return; }
            _result = f;
            _action = action;
            DialogResult = true;
            return;
        }
        var errs = f.Check();
        // Every layer code must exist in the rock table; these errors are added to the record's
        // own checks and shown together.
        errs.AddRange(f.CheckCodes(c => _rocks.Find(c) != null));
        if (errs.Count > 0) { _error.Text = string.Join(" ", errs); return; }
        // The record's own pre-edit name is excluded, so renaming it is allowed, but taking
        // another record's name is not.
        if (_all.Any(x => x.Name == f.Name && x.Name != _oldName))
        { _error.Text = $"Đã có gương tên \"{f.Name}\" — đổi tên hoặc chọn gương đó để sửa."; return; }
        _result = f;
        _action = action;
        DialogResult = true;
    }

    /// <summary>Hộp thoại modal; kết quả là bản ghi sửa xong + tên trước sửa (null nếu là gương mới) + việc cần làm.</summary>
    public static (FaceLog log, string? oldName, FaceAction action)? Show(List<FaceLog> all, RockTable rocks,
        IReadOnlyList<DriftRef> drifts, FaceLog? pending = null, string? pendingOld = null)
    {
        var d = new FaceLogDialog(all, rocks, drifts, pending, pendingOld);
        Application.ShowModalWindow(d);
        // oldName is null for a new record, which tells the caller to add rather than replace.
        return d._result != null ? (d._result, d._oldName, d._action) : null;
    }
}
