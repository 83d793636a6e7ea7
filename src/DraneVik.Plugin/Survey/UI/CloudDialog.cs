/*
 * Gathers point-cloud settings into a shared CloudState, reads and thins the file on request, and
 * tells the caller which follow-up action to run. Show builds the window from the state object.
 * The constructor copies the state into the input controls, and Collect validates the inputs and
 * writes them back into the same object. Process reads the file with CloudReader, thins it with
 * CloudThin and caches the ThinResult, which WriteXyz then reuses. The drawing and boundary
 * actions close the window with DialogResult true and leave that work to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Features.Survey.Logic;
using Microsoft.Win32;

namespace DraneVik.Plugin.Features.Survey.UI;
/// <summary>Công cụ đám mây điểm: đọc (LAS / XYZ), thưa hóa theo ô có chọn lọc, ghi XYZ hoặc đưa vào bản vẽ và dựng bề mặt.</summary>
public sealed class CloudState
{
    public string File { get; set; } = "";
    public string Name { get; set; } = "Scan 1";
    public double Cell { get; set; } = 1.0;
    /// <summary>
    /// The combo box index is cast straight to this enum, so the enum order must match the Modes
    /// array.
    /// </summary>
    public ThinMode Mode { get; set; } = ThinMode.Lowest;
    public double? ZMin { get; set; }
    public double? ZMax { get; set; }
    public bool GroundOnly { get; set; }
    /// <summary>
    /// Null turns spike filtering off, and the input box is then left empty.
    /// </summary>
    public double? Spike { get; set; } = 0.5;
    /// <summary>
    /// Read one point in this many; Collect keeps it at least 1.
    /// </summary>
    public int Every { get; set; } = 1;
    /// <summary>
    /// The constructor mentions the boundary only when it has at least three vertices.
    /// </summary>
    public List<(double x, double y)> Boundary { get; set; } = new();
}

public sealed class CloudDialog : Window
{
    private readonly CloudState _s;
    private readonly TextBox _file = new() { Width = 520, IsReadOnly = true };
    private readonly TextBox _name = new() { Width = 160 };
    private readonly TextBox _cell = new() { Width = 50 };
    private readonly TextBox _zmin = new() { Width = 70 };
    private readonly TextBox _zmax = new() { Width = 70 };
    private readonly TextBox _spike = new() { Width = 50 };
    private readonly TextBox _every = new() { Width = 40 };
    /// <summary>
    /// Modes is declared further down, but static fields are set before any instance initializer
    /// runs, so the list is already filled here.
    /// </summary>
    private readonly ComboBox _mode = new() { Width = 160, ItemsSource = Modes };
    private readonly CheckBox _ground = new() { Content = "Chỉ lớp mặt đất (LAS lớp 2)", Margin = new Thickness(8, 0, 0, 0) };
    private readonly TextBlock _info = GridKit.Summary();
    private readonly TextBlock _status;
    /// <summary>
    /// Stays Close unless Done is called, so closing the window any other way reports no action.
    /// </summary>
    private CloudAction _action = CloudAction.Close;

    public CloudState State => _s;
    /// <summary>Kết quả sau lần 'Xử lý' gần nhất (null nếu chưa xử lý).</summary>
    public ThinResult? Result { get; private set; }

    /// <summary>
    /// Private, so the only way to open the dialog is through Show.
    /// </summary>
    private CloudDialog(CloudState s)
    {
        DialogKit.ApplyTheme(this, "Đám mây điểm — lọc, thưa hóa, bề mặt", 900);
        _s = s;
        _file.Text = s.File;
        _name.Text = s.Name;
        _cell.Text = GridKit.S(s.Cell);
        _mode.SelectedIndex = (int)s.Mode;
        _zmin.Text = GridKit.S(s.ZMin);
        _zmax.Text = GridKit.S(s.ZMax);
        _spike.Text = GridKit.S(s.Spike);
        _every.Text = s.Every.ToString();
        _ground.IsChecked = s.GroundOnly;
        foreach (var tb in new[] { _cell, _zmin, _zmax, _spike, _every }) tb.TextChanged += (_, _) => Result = null;
        _mode.SelectionChanged += (_, _) => Result = null;
        _ground.Checked += (_, _) => Result = null;
        _ground.Unchecked += (_, _) => Result = null;
        var source = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        source.Children.Add(DialogKit.Hint(
            "Đọc LAS 1.0 – 1.4 và XYZ / TXT / CSV (X = Đông, Y = Bắc, Z). LAZ (nén) và E57 chưa đọc — giải nén / xuất sang LAS bằng phần mềm miễn phí. Đọc theo khối, không nạp cả tệp vào bộ nhớ. Mỗi ô lưới giữ 1 điểm; \"thấp nhất\" + lọc nhô cho bề mặt đất (bỏ cây, thiết bị). Kết quả: POINT trên layer TD-SCAN_<tên> + bề mặt Lộ thiên cùng tên (dùng ngay cho mặt cắt, khối lượng)."));
        source.Children.Add(GridKit.Wrap(DialogKit.Label("Tệp "), _file, GridKit.Gap(6), GridKit.Btn("Mở…", Open)));
        source.Children.Add(GridKit.Wrap(DialogKit.Label("Tên bề mặt "), _name, DialogKit.Label("   Ô lưới (m) "), _cell,
            DialogKit.Label("  lấy điểm "), _mode, DialogKit.Label("  đọc 1 trong "), _every, DialogKit.Label(" điểm")));
        source.Children.Add(GridKit.Wrap(DialogKit.Label("Z từ "), _zmin, DialogKit.Label(" đến "), _zmax,
            DialogKit.Label("   Lọc nhô > "), _spike, DialogKit.Label(" m (trống = không lọc)"), _ground));
        source.Children.Add(GridKit.Wrap(
            GridKit.Btn("Chọn ranh giới (polyline)…", () => { if (Collect()) Done(CloudAction.PickBoundary); }),
            GridKit.Btn("Bỏ ranh giới", () => { s.Boundary = new(); Result = null; _info.Text = "Đã bỏ ranh giới."; })));
        source.Children.Add(_info);
        var (undo, foot, status) = SurveyDialogKit.Foot(this, "td.dammay");
        _status = status;
        foot.Children.Add(GridKit.Btn("Xử lý", () => Process()));
        foot.Children.Add(GridKit.Btn("Ghi tệp XYZ…", WriteXyz));
        foot.Children.Add(SurveyDialogKit.Primary("Đưa vào bản vẽ + tạo bề mặt", () => { if (Process()) Done(CloudAction.ToDrawing); }));
        foot.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });

        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(source);
        panel.Children.Add(undo);
        Content = panel;
        _info.Text = s.File.Length > 0 ? Describe(s.File) : "Chưa chọn tệp.";
        if (s.Boundary.Count >= 3) _info.Text += $"\nRanh giới: {s.Boundary.Count} đỉnh.";
    }

    public static (CloudAction action, CloudDialog dialog) Show(CloudState s)
    {
        var d = new CloudDialog(s);
        // A false or null result (Close button, Esc) returns Close with a null dialog, which
        // callers must not use.
        if (!Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d).GetValueOrDefault()) return (CloudAction.Close, null!);
        return (d._action, d);
    }

    /// <summary>
    /// Setting DialogResult closes the modal window, and Show then reads _action.
    /// </summary>
    private void Done(CloudAction a) { _action = a; DialogResult = true; }

    /// <summary>
    /// For LAS files, adds the header summary to the size in MB; for example, 5242880 bytes /
    /// 1048576 gives "5.0 MB". IO and format errors become warning text instead of propagating.
    /// </summary>
    private static string Describe(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            if (path.EndsWith(".las", StringComparison.OrdinalIgnoreCase))
            {
                using var fs = File.OpenRead(path);
                return CloudReader.ReadLasHeader(fs).Describe + $" · {fi.Length / 1048576.0:0.0} MB";
            }
            return $"Tệp chữ {fi.Length / 1048576.0:0.0} MB";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException) { return "⚠ " + ex.Message; }
    }

    private void Open()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Tệp đám mây điểm",
            Filter = "Đám mây điểm (*.las;*.xyz;*.txt;*.csv;*.pts)|*.las;*.xyz;*.txt;*.csv;*.pts|"
                   + "LAZ / E57 (chưa đọc được)|*.laz;*.e57|Mọi tệp (*.*)|*.*",
        };
        if (dlg.ShowDialog(this) != true) return;
        _file.Text = dlg.FileName;
        // Renames only an empty or default-style "Scan …" name, so a name the user typed is kept.
        if (_name.Text.Trim().Length == 0 || _name.Text.StartsWith("Scan "))
            _name.Text = "Scan " + System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
        _info.Text = Describe(dlg.FileName);
        // Clears the cached result so that WriteXyz reprocesses the newly chosen file.
        Result = null;
    }

    private bool Collect()
    {
        var errs = new List<string>();
        _s.File = _file.Text;
        _s.Name = _name.Text.Trim();
        _s.Cell = GridKit.Num(_cell.Text, "Ô lưới", errs) ?? 1.0;
        // Math.Max maps "no selection" (-1) to the first mode.
        _s.Mode = (ThinMode)Math.Max(0, _mode.SelectedIndex);
        _s.ZMin = GridKit.Num(_zmin.Text, "Z từ", errs);
        _s.ZMax = GridKit.Num(_zmax.Text, "Z đến", errs);
        _s.Spike = GridKit.Num(_spike.Text, "Lọc nhô", errs);
        // "0" or "-3" become 1, and "2.7" is truncated to 2 by the cast.
        _s.Every = (int)Math.Max(1, GridKit.Num(_every.Text, "Đọc 1 trong", errs) ?? 1);
        _s.GroundOnly = _ground.IsChecked == true;
        if (_s.Name.Length == 0) errs.Add("Chưa đặt tên bề mặt");
        // The state fields are already overwritten at this point even when errors are reported.
        if (errs.Count > 0) { _status.Text = string.Join("; ", errs); return false; }
        return true;
    }

    /// <summary>
    /// Returns true only when thinning leaves at least three points. Result is still stored when
    /// fewer remain, so the summary shows the counts.
    /// </summary>
    private bool Process()
    {
        _status.Text = "";
        if (!Collect()) return false;
        if (!File.Exists(_s.File)) { _status.Text = "Chọn tệp đám mây điểm."; return false; }
        try
        {
            // The finally block restores the cursor on both success and failure.
            Mouse(true);
            var t0 = DateTime.Now;
            var cloud = CloudReader.Read(_s.File, _s.Every);
            Result = CloudThin.Thin(cloud, new ThinOptions
            {
                Cell = _s.Cell, Mode = _s.Mode, ZMin = _s.ZMin, ZMax = _s.ZMax,
                GroundClassOnly = _s.GroundOnly, SpikeThreshold = _s.Spike, Boundary = _s.Boundary,
            });
            // Each count reflects one filtering stage, in order: read, kept after the filters,
            // cells, spike cells dropped, and points left.
            _info.Text = $"Đọc {Result.Read:N0} điểm, giữ {Result.Kept:N0} sau lọc → {Result.Cells:N0} ô, bỏ {Result.Spikes:N0} ô nhô → {Result.Points.Count:N0} điểm "
                + $"({(DateTime.Now - t0).TotalSeconds:0.0} s)"
                + (Result.Points.Count > 300_000 ? "\n⚠ Nhiều điểm — tăng cỡ ô lưới để bản vẽ nhẹ hơn." : "");
            return Result.Points.Count >= 3;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException)
        { _status.Text = ex.Message; return false; }
        finally { Mouse(false); }
    }

    private void Mouse(bool wait) => System.Windows.Input.Mouse.OverrideCursor = wait ? System.Windows.Input.Cursors.Wait : null;

    private void WriteXyz()
    {
        if (Result == null && !Process()) return;   // ghi từ kết quả vừa xử lý — không thưa/lọc lại lần hai
        var path = SurveyDialogKit.SaveFile(this, "Ghi tệp XYZ", _s.Name, "XYZ (*.xyz)|*.xyz|TXT (*.txt)|*.txt");
        if (path == null) return;
        try
        {
            using var w = new StreamWriter(path);
            // Result is non-null here because either it was cached or Process has just set it.
            foreach (var p in Result!.Points)
                w.WriteLine(FormattableString.Invariant($"{p.X:0.000} {p.Y:0.000} {p.Z:0.000}"));
            _status.Text = $"Đã ghi {Result.Points.Count:N0} điểm → {System.IO.Path.GetFileName(path)}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _status.Text = "Không ghi được: " + ex.Message; }
    }

    /// <summary>
    /// Must stay in the same order as the ThinMode values, because the selected index is cast
    /// directly.
    /// </summary>
    private static readonly string[] Modes = { "thấp nhất (mặt đất)", "trung bình", "gần tâm ô" };
}
