/*
 * Provides a resizable WPF window, shown modally inside AutoCAD, for editing a tolerance table:
 * survey grades in one tab and orientation and height-transfer limits in another. GradeRow and
 * LimitRow hold each entry as strings for the DataGrids. From formats a ToleranceGrade or
 * ToleranceLimit as text, and To parses it back, adding messages to a shared list instead of
 * throwing. Collect runs To over both grids, and Save and Export both go through it, so neither
 * runs while any cell is invalid. Reset and Import only refill the two observable collections; the
 * table is stored only when Save is clicked, and Show then returns it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>
/// One editable row of the grade table. Numbers are held as text so that blank cells and bad input can be
/// reported when the table is saved.
/// </summary>
public sealed class GradeRow
{
    /// <summary>
    /// Blank for a row the user adds in the grid; To then generates a key, while this property
    /// itself stays blank.
    /// </summary>
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Height { get; set; }
    public string MBeta { get; set; } = "";
    public string FBetaK { get; set; } = "";
    public string RelClosureT { get; set; } = "";
    public string MinSide { get; set; } = "";
    public string MaxSide { get; set; } = "";
    public string MaxSides { get; set; } = "";
    public string MaxLengthKm { get; set; } = "";
    public string MaxPointError { get; set; } = ""; // m_P: sai số vị trí điểm sau bình sai ≤ (m)
    public string RelSideT { get; set; } = ""; // m_l/l 1/T — tỉ số tương đối sau bình sai
    public string FhPerSqrtKm { get; set; } = ""; // f_h lượng giác = A·√L  (mm; L tính bằng đơn vị ở FhUnit)
    public string FhPerSqrtN { get; set; } = ""; // f_h thủy chuẩn = B·√n
    public string RelClosureClosedT { get; set; } = ""; // 1/T khi đường chuyền KHÉP KÍN
    public string SideRelT { get; set; } = ""; // 1/T sai số đo cạnh cho phép
    public string FhUnitKm { get; set; } = ""; // đơn vị L trong A√L: 1 km (mặc định) hay 0,1 = đơn vị 100 m
    public string FhTrigCmPerM { get; set; } = ""; // lượng giác TCVN: f_h ≤ HỆ SỐ·[l]/√n (cm, [l] mét, n số cạnh)
    public bool FBetaPractice { get; set; } = false; // thông lệ: K = 2m_β khi ô K trống
    public bool RelClosurePractice { get; set; } = false; // 1/T theo thông lệ (TCVN không quy định)
    public bool PredictClosure { get; set; } = false; // thông lệ: f_S dự báo = 2·M
    public string Clause { get; set; } = "";
    public string Practice { get; set; } = ""; // Nguồn thông lệ khi giá trị không do TCVN quy định
    public bool Provisional { get; set; } = false; // pending data, not the TCVN value
    public string Note { get; set; } = "";

    /// <summary>
    /// Formats with up to three decimals in invariant culture, so 0.12345 shows as "0.123" and 20
    /// as "20"; null becomes an empty cell, which To reads back as null.
    /// </summary>
    static string S(double? v) => v?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Copies the text and flag fields from the grade one to one, so From followed by To gives back
    /// the same grade, except for decimals beyond the third.
    /// </summary>
    public static GradeRow From(ToleranceGrade g) => new()
    {
        Key = g.Key, Name = g.Name, Height = g.Height,
        MBeta = S(g.MBeta), FBetaK = S(g.FBetaK),
        RelClosureT = S(g.RelClosureT),
        MinSide = S(g.MinSide), MaxSide = S(g.MaxSide), MaxSides = g.MaxSides?.ToString(CultureInfo.InvariantCulture) ?? "",
        MaxLengthKm = S(g.MaxLengthKm),
        MaxPointError = S(g.MaxPointError),
        RelSideT = S(g.RelSideT),
        FhPerSqrtKm = S(g.FhPerSqrtKm),
        FhPerSqrtN = S(g.FhPerSqrtN),
        FhUnitKm = S(g.FhUnitKm),
        FhTrigCmPerM = S(g.FhTrigCmPerM),
        RelClosureClosedT = S(g.RelClosureClosedT),
        SideRelT = S(g.SideRelT),
        FBetaPractice = g.FBetaPractice, RelClosurePractice = g.RelClosurePractice,
        PredictClosure = g.PredictClosure,
        Clause = g.Clause, Practice = g.Practice, Provisional = g.Provisional, Note = g.Note,
    };

    /// <summary>Converts one row; records problems instead of throwing so the whole table validates at once.</summary>
    public ToleranceGrade? To(List<string> err)
    {
        // A blank or whitespace cell gives null, which leaves that criterion unchecked. Otherwise
        // AdjustFile.Num must accept the text and the value must be strictly positive; zero,
        // negatives and unparsable text add a message and give null, so the object is still built
        // and every bad cell in the table is reported in one pass.
        double? D(string s, string what)
        {
            if (s.Trim().Length == 0) return null;
            if (AdjustFile.Num(s, out double d) && d > 0) return d;
            err.Add($"{Name}: {what} \"{s}\" không hợp lệ");
            return null;
        }
        // The name check runs before any cell is parsed, so a row with no name reports only this
        // message and none of its bad numbers.
        if (Name.Trim().Length == 0) { err.Add("Có dòng chưa đặt tên cấp hạng"); return null; }
        return new ToleranceGrade
        {
            Key = Key.Trim().Length > 0 ? Key.Trim() : "u_" + Guid.NewGuid().ToString("N").Substring(0, 8),
            Name = Name.Trim(),
            Height = Height,
            MBeta = D(MBeta, ""), FBetaK = D(FBetaK, ""),
            RelClosureT = D(RelClosureT, ""),
            MinSide = D(MinSide, ""), MaxSide = D(MaxSide, ""),
            MaxSides = D(MaxSides, "") is { } n ? (int)n : null,
            MaxLengthKm = D(MaxLengthKm, ""),
            MaxPointError = D(MaxPointError, ""),
            RelSideT = D(RelSideT, ""),
            FhPerSqrtKm = D(FhPerSqrtKm, ""),
            FhPerSqrtN = D(FhPerSqrtN, ""),
            FhUnitKm = D(FhUnitKm, ""),
            FhTrigCmPerM = D(FhTrigCmPerM, ""),
            RelClosureClosedT = D(RelClosureClosedT, ""),
            SideRelT = D(SideRelT, ""),
            FBetaPractice = FBetaPractice,
            RelClosurePractice = RelClosurePractice,
            PredictClosure = PredictClosure,
            Clause = Clause.Trim(), Practice = Practice.Trim(), Provisional = Provisional, Note = Note.Trim(),
        };
    }
}

/// <summary>One editable row of the orientation / height-transfer limits (chapters 9, 10).</summary>
public sealed class LimitRow
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Clause { get; set; } = "";
    public bool Provisional { get; set; }
    public string Note { get; set; } = "";

    public static LimitRow From(ToleranceLimit l) => new()
    {
        Key = l.Key, Name = l.Name, Value = l.Value.ToString("0.###", CultureInfo.InvariantCulture),
        Unit = l.Unit, Clause = l.Clause, Provisional = l.Provisional, Note = l.Note,
    };

    /// <summary>
    /// Blank text does not mean "skip" here: anything AdjustFile.Num rejects, or any value of zero
    /// or less, adds a message and drops the limit. Key, Name and Unit are copied untrimmed because
    /// their grid columns are read-only.
    /// </summary>
    public ToleranceLimit? To(List<string> err)
    {
        if (AdjustFile.Num(Value, out double d) && d > 0)
            return new ToleranceLimit { Key = Key, Name = Name, Value = d, Unit = Unit, Clause = Clause.Trim(), Provisional = Provisional, Note = Note.Trim() };
        err.Add($"{Name}: trị số \"{Value}\" không hợp lệ");
        return null;
    }
}

/// <summary>Grade / error-limit table editor.</summary>
public sealed class ToleranceDialog : Window
{
    /// <summary>
    /// Shared by validation errors and the export and import status messages, so each new message
    /// overwrites the last one.
    /// </summary>
    readonly TextBlock _error = DlgUtil.Error();
    readonly ObservableCollection<GradeRow> _rows;
    readonly ObservableCollection<LimitRow> _limits;
    /// <summary>
    /// Stays null unless Accept succeeds, which is how Show tells Save apart from cancel or closing
    /// the window.
    /// </summary>
    ToleranceTable? _result;

    /// <summary>The orientation / height-transfer limits (chapters 9, 10).</summary>
    UIElement LimitGrid()
    {
        // A width of zero or less gives a star column that takes the remaining space.
        // PropertyChanged writes each keystroke into the row, so Collect sees text that is still
        // being edited.
        DataGridTextColumn Col(string h, string p, double w, bool ro) => new()
        {
            Header = h, Binding = new Binding(p) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, IsReadOnly = ro,
            Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star),
        };
        return new DataGrid
        {
            ItemsSource = _limits, AutoGenerateColumns = false, CanUserAddRows = false,
            CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column,
            Columns =
            {
                Col("CHỈ TIÊU", "Name", 520, true), Col("TRỊ SỐ", "Value", 70, false), Col("ĐƠN VỊ", "Unit", 60, true),
                Col("CĂN CỨ", "Clause", 200, false),
                new DataGridCheckBoxColumn { Header = "TẠM", Binding = new Binding("Provisional"), Width = 44 },
                Col("GHI CHÚ", "Note", 0, false),
            },
        };
    }

    ToleranceDialog(ToleranceTable t)
    {
        DialogKit.ApplyTheme(this, "Bảng hạn sai", 1400);
        SizeToContent = SizeToContent.Manual; Height = 560; ResizeMode = ResizeMode.CanResize;
        // The grades are copied into rows, and the limits are read through a ShaftLimits wrapper
        // over t.Limits; the table passed in is not changed by editing.
        _rows = new ObservableCollection<GradeRow>(t.Grades.Select(GradeRow.From));
        _limits = new ObservableCollection<LimitRow>(new ShaftLimits(t.Limits).All().Select(LimitRow.From));
        // Grades can be added here: a new row starts with blank strings, so it fails the name
        // check in To until the user names it.
        var grid = new DataGrid
        {
            ItemsSource = _rows, AutoGenerateColumns = false, CanUserAddRows = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        // A width of zero or less gives a star column with a 110 px floor; only the clause column
        // uses this.
        void Col(string h, string p, double w = 0, string? tip = null)
        {
            var c = new DataGridTextColumn { Header = new TextBlock { Text = h, ToolTip = tip, TextWrapping = TextWrapping.Wrap }, Binding = new Binding(p) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } };
            c.Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star);
            if (w <= 0) c.MinWidth = 110;
            grid.Columns.Add(c);
        }
        void Chk(string h, string p, string? tip = null)
        {
            grid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = new TextBlock { Text = h, ToolTip = tip, TextWrapping = TextWrapping.Wrap },
                Binding = new Binding(p), Width = 52,
            });
        }
        // Columns are added in display order; each header is a wrapping TextBlock so long labels
        // fit the narrow widths, and the tooltip holds the full meaning.
        Col("CẤP HẠNG", nameof(GradeRow.Name), 200);
        grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = new TextBlock { Text = "ĐỘ CAO", TextWrapping = TextWrapping.Wrap },
            Binding = new Binding(nameof(GradeRow.Height)), Width = 56,
        });
        Col("m_β \"", nameof(GradeRow.MBeta), 50, "Sai số trung phương đo góc cho phép (giây)");
        Col("f_β = K·√n: K\"", nameof(GradeRow.FBetaK), 64, "Sai số khép góc giới hạn = K·√n (giây)");
        Chk("K = 2m_β", nameof(GradeRow.FBetaPractice), "Ô K trống: f_β = 2·m_β·√n theo thông lệ (TCVN không quy định)");
        Col("m_l/l 1/T", nameof(GradeRow.SideRelT), 56, "Sai số đo cạnh cho phép 1/T (vd TCVN (11), (13))");
        Chk("f_S DỰ BÁO", nameof(GradeRow.PredictClosure), "Hạn sai khép toạ độ = 2·M, M² = Σm_l² + (m_β/ρ)²·ΣR² (thông lệ)");
        Col("f_S/[S] 1/T: T", nameof(GradeRow.RelClosureT), 64, "Sai số khép tương đối giới hạn 1/T (đường chuyền phù hợp; cả khép kín nếu ô KÍN trống)");
        Col("KÍN 1/T", nameof(GradeRow.RelClosureClosedT), 56, "Sai số khép tương đối giới hạn của đường chuyền khép kín");
        Chk("1/T THÔNG LỆ", nameof(GradeRow.RelClosurePractice), "Hạn sai f_S/[S] lấy theo thông lệ (TCVN không quy định)");
        Col("CẠNH MIN m", nameof(GradeRow.MinSide), 60);
        Col("CẠNH MAX m", nameof(GradeRow.MaxSide), 60);
        Col("SỐ CẠNH MAX", nameof(GradeRow.MaxSides), 56);
        Col("DÀI MAX km", nameof(GradeRow.MaxLengthKm), 56);
        Col("m_P MAX m", nameof(GradeRow.MaxPointError), 56, "Sai số vị trí điểm sau bình sai lớn nhất (m)");
        Col("m_S/S 1/T", nameof(GradeRow.RelSideT), 64, "Sai số tương đối cạnh sau bình sai 1/T");
        Col("f_h = A√L mm: A", nameof(GradeRow.FhPerSqrtKm), 64, "L tính bằng km");
        Col("f_h = B√n mm: B", nameof(GradeRow.FhPerSqrtN), 64, "n số trạm máy");
        Col("ĐƠN VỊ L km", nameof(GradeRow.FhUnitKm), 52, "Đơn vị L trong A√L; trống = 1 km (TCVN 8.4.2: 0,1 = đơn vị 100 m)");
        Col("LG cm/m", nameof(GradeRow.FhTrigCmPerM), 52, "Độ cao lượng giác TCVN (8): f_h ≤ hệ số·[l]/√n cm, [l] mét, n số cạnh");
        Col("CĂN CỨ TCVN", nameof(GradeRow.Clause));
        Col("NGUỒN THÔNG LỆ", nameof(GradeRow.Practice), 160, "Tài liệu cho các chỉ tiêu TCVN không quy định");
        grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "TẠM", Binding = new Binding(nameof(GradeRow.Provisional)), Width = 44,
        });

        // DlgUtil.Buttons supplies the save and cancel buttons and the panel holding them; only
        // save is wired here.
        var (save, cancel, btns) = DlgUtil.Buttons("Lưu");
        save.Click += (_, _) => Accept();
        var reset = new Button { Content = "Khôi phục mặc định", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        // After confirmation, the grids are refilled from the built-in defaults. Nothing is stored
        // until Save, so cancelling afterwards keeps the previously stored table.
        reset.Click += (_, _) =>
        {
            if (!Core.Dialogs.Ask("Thay bảng bằng giá trị mặc định (mất các sửa đổi)?")) return;
            _rows.Clear();
            foreach (ToleranceGrade g in ToleranceTable.Default().Grades) _rows.Add(GradeRow.From(g));
            _limits.Clear();
            foreach (ToleranceLimit l in LimitKeys.Defaults()) _limits.Add(LimitRow.From(l));
        };
        var export = new Button { Content = "Xuất…", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        export.Click += (_, _) => Export();
        var import = new Button { Content = "Nhập…", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        import.Click += (_, _) => Import();
        // Each insert goes to index 0, so the final order is reset, export, reference, import,
        // then the buttons from DlgUtil.Buttons.
        btns.Children.Insert(0, import);
        btns.Children.Insert(0, ReferenceWindow.Button(ReferenceWindow.Attach(this, "td.hansai")));
        btns.Children.Insert(0, export);
        btns.Children.Insert(0, reset);

        // The header docks top and the footer with the error line and buttons docks bottom. The
        // tabs are added last, so the DockPanel's last child fills the space left between them.
        var left = new DockPanel { Margin = new Thickness(14) };
        var head = new StackPanel();
        head.Children.Add(DialogKit.Section("BẢNG HẠN SAI — TCVN 10673:2015 TRẮC ĐỊA MỎ"));
        head.Children.Add(DialogKit.Hint("Giá trị mặc định theo bản in TCVN 10673:2015. Ô trống = không xét chỉ tiêu đó. Chỉ tiêu tiêu chuẩn không quy định (K = 2m_β, f_S dự báo, 1/T thông lệ) được ghi \"Thông lệ\" kèm nguồn trong báo cáo. Tick TẠM = số tự ghi chưa có căn cứ. Xuất / Nhập để dùng chung cả phòng."));
        DockPanel.SetDock(head, Dock.Top);
        var foot = new StackPanel();
        foot.Children.Add(_error);
        foot.Children.Add(btns);
        DockPanel.SetDock(foot, Dock.Bottom);
        left.Children.Add(head);
        left.Children.Add(foot);
        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "Cấp hạng (đường chuyền, thủy chuẩn)", Content = grid });
        tabs.Items.Add(new TabItem { Header = "Định hướng & chuyền cao (chương 9, 10)", Content = LimitGrid() });
        left.Children.Add(tabs);
        Content = left;
    }

    /// <summary>Edits the table; returns the saved one, or null if cancelled.</summary>
    public static ToleranceTable? Show(ToleranceTable t)
    {
        var d = new ToleranceDialog(t);
        // Blocks until the window closes.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d);
        return d._result;
    }

    ToleranceTable? Collect()
    {
        var err = new List<string>();
        // Both lists are converted before the error check, so one message list covers problems
        // from both tabs.
        List<ToleranceGrade> grades = _rows.Select(r => r.To(err)).OfType<ToleranceGrade>().ToList();
        List<ToleranceLimit> limits = _limits.Select(l => l.To(err)).OfType<ToleranceLimit>().ToList();
        // Only the first four messages are shown, joined by "; "; a single bad cell rejects the
        // whole table.
        if (err.Count > 0) { _error.Text = string.Join("; ", err.Take(4)); return null; }
        // The version is always 2, and this method builds the same object for saving and for
        // export.
        return new ToleranceTable { Version = 2, Grades = grades, Limits = limits };
    }

    void Accept()
    {
        // An invalid table keeps the window open, with the errors shown in _error.
        if (Collect() is not { } t) return;
        ToleranceStore.Save(t);
        // Setting DialogResult closes the modal window; this happens only after
        // ToleranceStore.Save has returned.
        _result = t; DialogResult = true;
    }

    void Export()
    {
        // An invalid table is not exported; the same validation as Save runs first.
        if (Collect() is not { } t) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        { Title = "Xuất bảng hạn sai", FileName = "Bảng hạn sai ZALDELIA", Filter = "Bảng hạn sai (*.json)|*.json" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(t,
                new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            _error.Text = $"Đã xuất {Path.GetFileName(dlg.FileName)}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _error.Text = "Không ghi được: " + ex.Message; }
    }

    void Import()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Nhập bảng hạn sai", Filter = "Bảng hạn sai (*.json)|*.json" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Uses default serializer options, so property names in the file must match the
            // ToleranceTable property names exactly.
            ToleranceTable? t = JsonSerializer.Deserialize<ToleranceTable>(File.ReadAllText(dlg.FileName));
            // A file with no grades is rejected before the grids are touched.
            if (t == null || t.Grades.Count == 0) { _error.Text = "Tệp không có cấp hạng nào."; return; }
            // Grades still holding provisional TCVN values are replaced; their count is reported.
            List<string> replaced = t.Upgrade();
            // Only the editor is refilled, from the merged grades and the file's Shaft limits; the
            // stored table changes only when Save is clicked.
            _rows.Clear();
            foreach (ToleranceGrade g in t.Merge().Grades) _rows.Add(GradeRow.From(g));
            _limits.Clear();
            foreach (ToleranceLimit l in t.Shaft.All()) _limits.Add(LimitRow.From(l));
            // The count comes from t.Grades, the file's grades after Upgrade, not from the merged
            // rows.
            _error.Text = $"Đã nhập {t.Grades.Count} cấp hạng" +
                          (replaced.Count > 0 ? $" (thay {replaced.Count} cấp còn giá trị tạm theo TCVN)" : "") + " — bấm Lưu để dùng.";
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException
                                      or NullReferenceException or InvalidOperationException)
        {
            // A NullReferenceException is reported as missing data in the file, and the other
            // caught exceptions show their own message.
            _error.Text = "Không đọc được: " + (ex is NullReferenceException ? "tệp thiếu dữ liệu (cấp hạng / hạn sai rỗng)." : ex.Message);
        }
    }
}
