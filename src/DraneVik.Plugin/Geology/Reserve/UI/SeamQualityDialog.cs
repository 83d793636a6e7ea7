/*
 * Shows the seam thickness and ash table of every borehole, computed from the project's analysis
 * samples, with the sample problems beside it. Values typed in the manual columns override the
 * computed ones (SeamQuality.SetManual); samples come in through the Excel template, and the
 * table goes out to Excel. Save writes the project file. The dialog closes either to write the
 * thickness points of the chosen seam on the drawing or just to close.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Geology.Drift.UI;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Geology.Reserve.UI;

/// <summary>Bảng chất lượng vỉa tại lỗ khoan (<c>ZALDELIA_DC_CHIEUDAY</c>).</summary>
public sealed class SeamQualityDialog : Window
{
    /// <summary>One table row: the computed values and the editable manual ones.</summary>
    public sealed class Row
    {
        public SeamQualityRow Src { get; init; } = null!;
        public string Hole => Src.Hole;
        public string Seam => Src.Seam;
        public string Roof => DriftUi.F(Src.Roof);
        public string Floor => DriftUi.F(Src.Floor);
        public string Total => DriftUi.F(Src.Total);
        public string Parting => DriftUi.F(Src.Parting);
        public string Thickness => DriftUi.F(Src.ThicknessCalc);
        public string Ash => Src.AshCalc is { } a ? a.ToString("0.00", DriftUi.Inv) : "";
        public int Samples => Src.SampleCount;
        public string Dip => Src.Dip is { } d ? DriftUi.F(d) : "";
        public double? ThicknessManual { get; set; }
        public double? AshManual { get; set; }
        public string Note { get; set; } = "";
    }

    private readonly GeoProject _p;
    private readonly string _path;
    private readonly RockTable _rocks;
    private readonly ObservableCollection<Row> _rows = new();
    private readonly DataGrid _grid;
    private readonly TextBox _problems = DriftUi.Messages(110);
    private readonly ComboBox _seam = new() { Width = 160, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _status = DlgUtil.Error();
    private List<SampleProblem> _found = new();
    private QualityAction _action = QualityAction.Close;

    private SeamQualityDialog(GeoProject p, string path, RockTable rocks)
    {
        DialogKit.ApplyTheme(this, "Chiều dày – độ tro vỉa tại lỗ khoan — " + Path.GetFileName(path), 1120);
        _p = p;
        _path = path;
        _rocks = rocks;
        _grid = DriftUi.Grid(_rows, 330, new Col("LỖ KHOAN", nameof(Row.Hole), 90), new Col("VỈA", nameof(Row.Seam), 60),
            new Col("SÂU VÁCH", nameof(Row.Roof), 70), new Col("SÂU TRỤ", nameof(Row.Floor), 70), new Col("DÀY CHUNG", nameof(Row.Total), 70),
            new Col("LỚP KẸP", nameof(Row.Parting), 60), new Col("DÀY TÍNH TL", nameof(Row.Thickness), 80), new Col("Ak TÍNH (%)", nameof(Row.Ash), 75),
            new Col("SỐ MẪU", nameof(Row.Samples), 55), new Col("GÓC DỐC", nameof(Row.Dip), 60),
            new Col("DÀY NHẬP TAY", nameof(Row.ThicknessManual), 90, true), new Col("Ak NHẬP TAY", nameof(Row.AshManual), 85, true),
            new Col("GHI CHÚ", nameof(Row.Note)));
        _grid.CanUserAddRows = false;
        _grid.CanUserDeleteRows = false;
        for (int i = 0; i < 10; i++) _grid.Columns[i].IsReadOnly = true;
        _seam.ItemsSource = GeologyService.SeamNames(p, rocks);
        _seam.SelectedIndex = 0;

        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(DialogKit.Hint("Chiều dày tính trữ lượng = dày chung − lớp kẹp; Ak bình quân gia quyền theo chiều dày các mẫu trong vỉa. "
            + "Ô nhập tay (để trống = dùng giá trị tính) thay giá trị tính khi vẽ và tính trữ lượng. Mẫu phân tích nhập bằng Excel mẫu."));
        root.Children.Add(_grid);
        root.Children.Add(DialogKit.Section("Kiểm tra mẫu phân tích"));
        root.Children.Add(_problems);
        root.Children.Add(_status);
        var bar = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        bar.Children.Add(DriftUi.Btn("Ghi Excel mẫu…", Template));
        bar.Children.Add(DriftUi.Btn("Nhập mẫu phân tích…", Import));
        bar.Children.Add(DriftUi.Btn("Xuất bảng Excel…", Export));
        bar.Children.Add(DriftUi.Btn("Lưu dự án", Save));
        bar.Children.Add(GridKit.Gap(16));
        bar.Children.Add(DialogKit.Label("Vỉa  "));
        bar.Children.Add(_seam);
        bar.Children.Add(DriftUi.Btn("Ghi điểm chiều dày lên bản vẽ…", Points, true));
        bar.Children.Add(DriftUi.Btn("Đóng", () => DialogResult = false));
        root.Children.Add(bar);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = SystemParameters.WorkArea.Height - 60 };
        Fill();
    }

    /// <summary>Recomputes the table from the project.</summary>
    private void Fill()
    {
        var (rows, problems) = SeamQuality.Compute(_p, _rocks);
        _found = problems;
        DriftUi.Fill(_rows, rows.Select(r => new Row { Src = r, ThicknessManual = r.ThicknessManual, AshManual = r.AshManual, Note = r.Note }));
        _problems.Text = problems.Count == 0 ? "Không có lỗi mẫu." : string.Join("\n", problems.Select(x => (x.Error ? "LỖI " : "") + x));
    }

    /// <summary>Writes the manual columns that changed into the project.</summary>
    private void Apply()
    {
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        foreach (var r in _rows.Where(r => r.ThicknessManual != r.Src.ThicknessManual || r.AshManual != r.Src.AshManual || r.Note != r.Src.Note))
            SeamQuality.SetManual(_p, r.Hole, r.Seam, r.ThicknessManual, r.AshManual, r.Note ?? "");
    }

    private void Template()
    {
        var path = SurveyDialogKit.SaveFile(this, "Ghi Excel mẫu phân tích", "Mau phan tich.xlsx", "Excel (*.xlsx)|*.xlsx");
        if (path == null) return;
        Run(() => ReserveExcel.WriteTemplate(path, _p.Samples, _p.Indicators), () => "Đã ghi " + path);
    }

    private void Import()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Nhập mẫu phân tích", Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog(this) != true) return;
        Run(() =>
        {
            Apply();
            var (samples, problems) = ReserveExcel.ReadSamples(dlg.FileName, _p.Indicators);
            // The sheet holds the whole sample list, so it replaces the project's samples.
            _p.Samples = samples;
            Fill();
            _problems.Text = string.Join("\n", problems.Select(x => (x.Error ? "LỖI " : "") + x).Concat([_problems.Text]));
        }, () => $"Nhập {_p.Samples.Count} mẫu từ {Path.GetFileName(dlg.FileName)} — bấm \"Lưu dự án\" để giữ.");
    }

    private void Export()
    {
        var path = SurveyDialogKit.SaveFile(this, "Xuất bảng chiều dày – độ tro", "Chieu day do tro.xlsx", "Excel (*.xlsx)|*.xlsx");
        if (path == null) return;
        Run(() =>
        {
            Apply();
            Fill();
            ReserveExcel.WriteQuality(path, _p.Name, _rows.Select(r => r.Src).ToList(), _p.Samples, _found, _p.Indicators);
        }, () => "Đã xuất " + path);
    }

    private void Save() => Run(() => { Apply(); GeologyService.Save(_path, _p); Fill(); }, () => "Đã lưu " + _path);

    private void Points()
    {
        if (_seam.SelectedItem == null) { _status.Text = "Dự án chưa có vỉa."; return; }
        Apply();
        _action = QualityAction.DrawPoints;
        DialogResult = true;
    }

    /// <summary>Runs one button's work and shows its message, or the error that stopped it.</summary>
    private void Run(Action work, Func<string> done) => DriftUi.Run(_status, () => { work(); _status.Text = done(); });

    public static (QualityAction Action, string Seam) Show(GeoProject p, string path, RockTable rocks)
    {
        var d = new SeamQualityDialog(p, path, rocks);
        AcadApp.ShowModalWindow(d);
        return (d._action, d._seam.SelectedItem as string ?? "");
    }
}
