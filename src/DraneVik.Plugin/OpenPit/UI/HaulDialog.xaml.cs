/*
 * Edits the caller's haul request in place and shows the last computed report. The constructor
 * fills the controls from the request, and BuildDestinations adds one dump picker per material.
 * Compute and Save read the inputs into a clone, validate them, and only then copy them onto the
 * request. Picking a boundary or dump and drawing close the window with an action; the static Show
 * returns that action with the latest report so the caller can act and reopen the dialog. Draw and
 * Excel first check that the inputs still match the request behind that report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using TextBox = System.Windows.Controls.TextBox;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Hộp thoại cung độ vận chuyển trong AutoCAD. "Tính" chạy ngay trong hộp thoại; chọn ranh giới / điểm đổ
/// và "Vẽ" đóng hộp thoại, trả <see cref="Report"/> + action cho lệnh (việc chọn đối tượng phải làm ngoài modal).</summary>
public partial class HaulDialog : Window
{
    /// <summary>
    /// The caller keeps this same object. Collect overwrites its properties and never replaces it,
    /// so edits are visible after the window closes.
    /// </summary>
    private readonly HaulRequest _req;
    private readonly Func<HaulRequest, HaulReport> _compute;
    /// <summary>
    /// These are editable copies of the request's lists. The grids change them, and the request
    /// only receives the filtered results in ReadInto.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<DumpPoint> _dumps;
    private readonly System.Collections.ObjectModel.ObservableCollection<GradeFactor> _factors;
    private readonly List<RockMaterial> _materials;
    /// <summary>
    /// This stays at the enum's default value when the window is closed without going through
    /// Close(HaulDialogAction).
    /// </summary>
    private HaulDialogAction _action;

    private HaulDialog(
        HaulRequest req, HaulReport? last, IReadOnlyList<string> surfaces, IReadOnlyList<string> layers,
        List<RockMaterial> materials, Func<HaulRequest, HaulReport> compute)
    {
        InitializeComponent();
        DraneVik.Plugin.UI.ReferenceWindow.Attach(this, "lt.cungdo");
        _req = req; _compute = compute; _materials = materials;
        _dumps = new(req.Dumps);
        _factors = new(req.Factors);
        DumpGrid.ItemsSource = _dumps;
        FactorGrid.ItemsSource = _factors;

        BeforeBox.ItemsSource = surfaces;
        AfterBox.ItemsSource = surfaces;
        // An empty first entry lets the user pick "no drape surface". ReadInto stores it as "",
        // and the constructor falls back to it when the saved name is not among the surfaces.
        DrapeBox.ItemsSource = new[] { "" }.Concat(surfaces).ToList();
        RoadLayerBox.ItemsSource = layers;
        BeforeBox.SelectedItem = surfaces.Contains(req.Before) ? req.Before : surfaces.FirstOrDefault();
        // After must differ from Before. With surfaces [A, B] and a request where both are A,
        // After becomes B. With a single surface, FirstOrDefault gives null and After is left
        // unselected.
        AfterBox.SelectedItem = surfaces.Contains(req.After) && req.After != (string)BeforeBox.SelectedItem
            ? req.After
            : surfaces.FirstOrDefault(n => n != (string)BeforeBox.SelectedItem);
        DrapeBox.SelectedItem = surfaces.Contains(req.DrapeSurface) ? req.DrapeSurface : "";
        RoadLayerBox.Text = req.RoadLayer;
        BlockBox.Text = req.BlockSize.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        SlopeBox.IsChecked = req.SlopeLength;
        BoundaryText.Text = req.BoundaryHandle.Length > 0 ? "Ranh giới: polyline đã chọn." : "Ranh giới: phần chung của 2 bề mặt.";

        BuildDestinations();
        // Redisplays the previous result so the table survives closing and reopening the dialog
        // for picking.
        if (last != null) Show(last);
    }

    public HaulReport? Report { get; private set; }

    /// <summary>Mở hộp thoại; trả action + báo cáo "Tính" gần nhất (hộp thoại đóng và mở lại lúc vẽ).</summary>
    public static (HaulDialogAction Action, HaulReport? Last) Show(
        HaulRequest req, HaulReport? last, IReadOnlyList<string> surfaces, IReadOnlyList<string> layers,
        List<RockMaterial> materials, Func<HaulRequest, HaulReport> compute)
    {
        var dialog = new HaulDialog(req, last, surfaces, layers, materials, compute);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dialog);
        return (dialog._action, dialog.Report);
    }

    /// <summary>
    /// Holds one combo per material, in the same order as _materials. ReadInto maps them back to
    /// DumpOfMaterial by position.
    /// </summary>
    private readonly List<ComboBox> _dest = [];

    /// <summary>Điểm đổ chọn được cho từng loại vật liệu (mặc định "điểm đổ gần nhất" = -1).</summary>
    private void BuildDestinations()
    {
        DestPanel.Children.Clear();
        _dest.Clear();
        var options = new List<string> { "Điểm đổ gần nhất" };
        options.AddRange(_dumps.Select(d => d.Name));
        var snap = _dumps.ToList();
        for (var i = 0; i < _materials.Count; i++)
        {
            var row = new DockPanel { Margin = new System.Windows.Thickness(0, 1, 0, 1) };
            var name = new TextBlock { Text = _materials[i].Name, Width = 140, Style = (Style)FindResource("Zaldelia.Label") };
            var dump = new ComboBox { ItemsSource = options, Tag = snap };
            // Combo index 0 means nearest dump and index k+1 means dump k. With 2 dumps, a stored
            // 1 selects index 2, while a stored 2 or -1, or a missing entry, selects index 0.
            var di = i < _req.DumpOfMaterial.Count ? _req.DumpOfMaterial[i] : -1;
            dump.SelectedIndex = di >= 0 && di < _dumps.Count ? di + 1 : 0;
            row.Children.Add(name);
            row.Children.Add(dump);
            DestPanel.Children.Add(row);
            _dest.Add(dump);
        }
    }

    /// <summary>Đọc các ô nhập vào yêu cầu <paramref name="t"/>. null = OK; ngược lại = thông báo lỗi.</summary>
    private string? ReadInto(HaulRequest t)
    {
        // CommitEdit returns false when a cell holds a value it cannot convert. In that case
        // nothing is written to the request.
        if (!DumpGrid.CommitEdit() || !FactorGrid.CommitEdit())
            return "Có ô gõ không phải số (viền đỏ) — sửa lại (dùng dấu phẩy hoặc dấu chấm thập phân).";
        // Rejects unparsable text and any size below 5, including zero and negatives.
        if (!Numbers.TryParse(BlockBox.Text, out double block) || block < 5)
            return "Cạnh khối phải là số ≥ 5 m.";
        // Rows with MaxGrade ≤ 0 are dropped, which also removes the blank row the grid adds for
        // new entries.
        var factors = _factors.Where(f => f.MaxGrade > 0).ToList();
        var fErr = InputChecks.CheckFactors(factors);
        if (fErr != null) return "Hệ số quy đổi: " + fErr;

        t.Before = BeforeBox.SelectedItem as string ?? "";
        t.After = AfterBox.SelectedItem as string ?? "";
        t.DrapeSurface = DrapeBox.SelectedItem as string ?? "";
        t.RoadLayer = RoadLayerBox.Text.Trim();
        t.BlockSize = block;
        t.SlopeLength = SlopeBox.IsChecked == true;
        // Dump rows without a name are dropped.
        var dumps = _dumps.Where(d => !string.IsNullOrWhiteSpace(d.Name)).ToList();
        t.Dumps = dumps;
        t.Factors = factors;
        // Chỉ số điểm đổ trong danh sách đã lọc; -1 = gần nhất (hoặc điểm đổ đã bị xoá / không tên)
        t.DumpOfMaterial = _dest.Select(c => c.SelectedIndex > 0 && c.Tag is List<DumpPoint> s && c.SelectedIndex - 1 < s.Count
            ? dumps.FindIndex(d => ReferenceEquals(d, s[c.SelectedIndex - 1]))
            : -1).ToList();
        return null;
    }

    private bool Collect()
    {
        ErrorText.Text = "";
        // Reading into a clone means a validation failure leaves _req exactly as it was.
        var tmp = _req.Clone();
        var err = ReadInto(tmp);
        if (err != null) { ErrorText.Text = err; return false; }
        // Chép từng thuộc tính vào đúng đối tượng _req (giữ nguyên đối tượng, không thay bằng bản sao).
        foreach (var pi in typeof(HaulRequest).GetProperties())
            if (pi.CanRead && pi.CanWrite && pi.GetIndexParameters().Length == 0)
                pi.SetValue(_req, pi.GetValue(tmp));
        return true;
    }

    /// <summary>Thông số ở hộp có khớp lần "Tính" gần nhất? Nếu không: hỏi "vẫn dùng kết quả cũ / tính lại".
    /// true = dùng báo cáo đang có.</summary>
    private bool UseComputed(string what)
    {
        // With no report yet there is nothing to reuse, so Draw and Excel do nothing.
        if (Report == null) return false;
        var tmp = _req.Clone();
        var err = ReadInto(tmp);
        if (err != null) { ErrorText.Text = err; return false; }
        // Equal keys mean the inputs still match the report, so no prompt is shown.
        if (tmp.ComputeKey() == Report.Request.ComputeKey()) return true;

        // The default button is No, so pressing Enter goes back to recompute.
        var ans = MessageBox.Show(this,
            "Thông số trong hộp đã đổi sau lần tính.\n\n" + what + " sẽ theo KẾT QUẢ LẦN TÍNH TRƯỚC "
            + $"({Report.Request.Before} → {Report.Request.After}, {Report.Request.Dumps.Count} điểm đổ)."
            + "\n\nCó = vẫn dùng kết quả đó · Không = quay lại, bấm \"Tính cung độ\" để tính theo thông số mới.",
            "ZALDELIA CAD - Cung độ", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (ans == MessageBoxResult.Yes) return true;
        ErrorText.Text = "Thông số đã đổi — bấm \"Tính cung độ\" để tính lại trước khi vẽ / xuất Excel.";
        return false;
    }

    private void Compute_Click(object sender, RoutedEventArgs e)
    {
        // The edited inputs must be stored in _req before it is passed to the compute delegate.
        if (!Collect()) return;
        try
        {
            Cursor = System.Windows.Input.Cursors.Wait;
            // This calls the instance Show(HaulReport) overload, not the static opener.
            Show(_compute(_req));
        }
        catch (UserException ue) { ErrorText.Text = ue.Message; }
        catch (OperationCanceledException) { ErrorText.Text = "Đã dừng tính (Esc)."; }
        catch (Exception ex) { Log.Error("Lỗi tính cung độ", ex); ErrorText.Text = "Lỗi: " + ex.Message; }
        finally { Cursor = null; }
    }

    private void Show(HaulReport rep)
    {
        Report = rep;
        // The summary shows the two averages as actual and converted distances.
        var (avgA, avgC) = HaulCalculator.Overall(rep.Summary);
        SummaryText.Text =
            $"Mạng đường: {rep.RoadLines} tuyến, {VolumeService.N(rep.Network.Nodes.Count)} nút, {VolumeService.N(rep.Network.EdgeCount)} cạnh · " +
            $"{rep.Blocks.Count} khối · {rep.Seconds:0.0} s. " +
            $"Cung độ bình quân chung: thực tế {VolumeService.N(avgA)} m, quy đổi {VolumeService.N(avgC)} m." +
            (rep.DrapeNote.Length > 0 ? $" ({rep.DrapeNote}.)" : "") +
            (rep.Skipped > 0 ? $" ⚠ Bỏ qua {rep.Skipped} đối tượng trên layer tuyến không đọc được thành tuyến (đường vô hạn / hình hỏng / quá ít đỉnh)." : "");

        var t = new System.Data.DataTable();
        foreach (var h in HaulService.SummaryHeader) t.Columns.Add(h.Replace('.', '·'));
        foreach (var r in HaulService.SummaryRows(rep)) t.Rows.Add(r.Cast<object>().ToArray());
        ResultGrid.ItemsSource = t.DefaultView;
        // Drawing and export are enabled only when at least one summary row exists.
        DrawButton.IsEnabled = ExcelButton.IsEnabled = rep.Summary.Count > 0;
        if (rep.Summary.Count == 0) ErrorText.Text = "Không khối nào tới được điểm đổ — kiểm tra layer tuyến đường có nối liền tới gần điểm đổ không.";
    }

    /// <summary>
    /// Object selection has to happen outside the modal window, so the dialog closes with an action
    /// for the caller.
    /// </summary>
    private void PickBoundary_Click(object sender, RoutedEventArgs e) => Close(HaulDialogAction.PickBoundary);
    private void ClearBoundary_Click(object sender, RoutedEventArgs e)
    {
        // An empty handle is shown as using the overlap of the two surfaces.
        _req.BoundaryHandle = "";
        BoundaryText.Text = "Ranh giới: phần chung của 2 bề mặt.";
    }
    private void PickDump_Click(object sender, RoutedEventArgs e) => Close(HaulDialogAction.PickDump);
    private void Draw_Click(object sender, RoutedEventArgs e)
    {
        if (UseComputed("Hình vẽ + bảng")) Close(HaulDialogAction.Draw);
    }
    /// <summary>
    /// Collect's result is ignored. With invalid input, _req keeps its last valid values and the
    /// window still closes. Setting DialogResult ends the modal loop.
    /// </summary>
    private void Close(HaulDialogAction a)
    {
        Collect();
        _action = a;
        DialogResult = true;
    }

    private void SaveFactors_Click(object sender, RoutedEventArgs e)
    {
        if (!Collect()) return;
        // Factors are saved only after the whole form validates, using the filtered list from
        // ReadInto.
        HaulService.SaveFactors(_req.Factors);
        ErrorText.Text = "Đã lưu bảng hệ số làm mặc định của phòng.";
    }

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        // The export writes the stored Report, which may come from earlier inputs if the user
        // accepted the prompt.
        if (Report == null || !UseComputed("Tệp Excel")) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Xuất bảng cung độ",
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = "Cung độ vận chuyển.xlsx",
        };
        // ShowDialog returns null or false when the user cancels.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            ExcelExport.WriteHaul(dlg.FileName, Report);
            ErrorText.Text = "Đã lưu " + dlg.FileName;
        }
        catch (Exception ex)
        {
            Log.Error("Lỗi xuất Excel cung độ", ex);
            // Write failures are logged and shown here, and the dialog stays open.
            ErrorText.Text = "Không lưu được (file đang mở trong Excel?): " + ex.Message;
        }
    }
}
