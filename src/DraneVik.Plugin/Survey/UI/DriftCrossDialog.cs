/*
 * A modal WPF window for editing a drift cross-section project, with design section fields,
 * drawing style options and a grid of measured stations. The constructor works on a JSON
 * round-trip copy of the given project, fills the controls and runs Collect once, so the summary
 * or the errors show as soon as the window opens. Collect reads every control into one shared
 * error list and writes the values into that copy. It calls Compute for the averages only when
 * there are no errors. Accept runs Collect and, on success, stores the project, the chosen action
 * and the re-placement flag that Show returns; closing any other way leaves that result null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Passport;
using DraneVik.Plugin.Features.Passport.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Dòng lưới: mọi ô là chuỗi để dán từ Excel không bị biến dạng dọc đường.</summary>
public sealed class CrossRow
{
    public string Name { get; set; } = "";
    public string Chain { get; set; } = "";
    public string Floor { get; set; } = "";
    public string Roof { get; set; } = "";
    public string Left { get; set; } = "";
    public string Right { get; set; } = "";
    public string WallAt { get; set; } = "";
    public string DesignFloor { get; set; } = "";
    /// <summary>
    /// Extra and Note are copied as plain text, while the other cells hold numbers that S formats
    /// and To parses back.
    /// </summary>
    public string Extra { get; set; } = "";
    public string Note { get; set; } = "";
    /// <summary>
    /// Formats with up to three decimals in invariant culture, so 1.5 becomes "1.5" and 2.0 becomes
    /// "2". A missing value becomes an empty cell, which To reads back as null.
    /// </summary>
    private static string S(double? v) => v.HasValue ? v.Value.ToString("0.###", CultureInfo.InvariantCulture) : "";

    public static CrossRow From(CrossStation s) => new()
    {
        Name = s.Name, Chain = S(s.Chain), Floor = S(s.Floor), Roof = S(s.Roof), Left = S(s.Left),
        Right = S(s.Right), WallAt = S(s.WallAt), DesignFloor = S(s.DesignFloor), Extra = s.Extra, Note = s.Note,
    };
    /// <summary>
    /// True when every cell is blank or whitespace. Collect drops such rows before numbering, so a
    /// blank row in the middle does not shift the default names of later rows.
    /// </summary>
    public bool IsEmpty => (Name + Chain + Floor + Roof + Left + Right + WallAt + DesignFloor + Extra + Note).Trim().Length == 0;

    /// <summary>
    /// Never throws on bad input. It appends one message to err for each non-numeric cell and
    /// returns a station with null in every field that was blank or invalid.
    /// </summary>
    public CrossStation To(int index, List<string> err)
    {
        // Label used in error messages: the trimmed name, or "dòng N" with N one-based, so the row
        // at index 2 reads "dòng 3".
        var who = Name.Trim().Length > 0 ? Name.Trim() : $"dòng {index + 1}";
        double? D(string s, string what)
        {
            // A blank cell means not measured, so it yields null without adding an error.
            if (s.Trim().Length == 0) return null;
            if (DriftCross.Num(s, out var v)) return v;
            err.Add($"{who}: {what} \"{s}\" không phải số");
            return null;
        }
        return new CrossStation
        {
            Name = Name.Trim().Length > 0 ? Name.Trim() : (index + 1).ToString(CultureInfo.InvariantCulture),
            Chain = D(Chain, "lý trình"), Floor = D(Floor, "cos nền"), Roof = D(Roof, "cos nóc"),
            Left = D(Left, "trái"), Right = D(Right, "phải"), WallAt = D(WallAt, "cao đo thành"),
            DesignFloor = D(DesignFloor, "nền TK"), Extra = Extra.Trim(), Note = Note.Trim(),
        };
    }
}

/// <summary>
/// "Trắc ngang lò": xác định tiết diện thiết kế sau khi hoàn công, cắt từng mặt cắt đo thực địa
/// ra và so diện tích đã đào với diện tích cho phép — phần tô đỏ là đào lẹm.
/// </summary>
public sealed class DriftCrossDialog : Window
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The dialog's own copy. Collect overwrites its fields, so edits never touch the object the
    /// caller passed in.
    /// </summary>
    private readonly DriftCrossProject _p;
    private readonly ObservableCollection<CrossRow> _rows;
    private readonly List<SupportProfile> _catalog;
    /// <summary>
    /// Set only by Accept. It stays null when the window closes without a successful Draw, Save or
    /// Excel action, and Show passes that null on.
    /// </summary>
    private (DriftCrossProject p, DriftCrossAction action, bool newInsert)? _result;

    private readonly TextBox _name = new(), _title = new(), _date = new() { Width = 110, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ComboBox _shape = new() { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ComboBox _fromCatalog = new() { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _b = Box(), _hw = Box(), _r = Box(), _top = Box(), _dig = Box();
    private readonly TextBox _gauge = Box(), _railH = Box(), _railOff = Box(), _drainW = Box(), _drainD = Box();
    private readonly ComboBox _drainSide = new() { Width = 90 };
    private readonly TextBox _scale = Box(), _cols = Box(), _text = Box();
    private readonly CheckBox _hatch = new() { Content = "Tô lẹm (đỏ) / lấn (xanh)", Margin = new Thickness(0, 4, 16, 0) };
    private readonly CheckBox _km = new() { Content = "Lý trình kiểu K0+125.40", Margin = new Thickness(0, 4, 16, 0) };
    private readonly CheckBox _newInsert = new() { Content = "Chọn lại chỗ đặt", Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBlock _summary = DlgUtil.Error(), _error = DlgUtil.Error();

    private DriftCrossDialog(DriftCrossProject p)
    {
        // Serializing and then deserializing builds an independent object, so edits and failed
        // collects do not reach the caller's project.
        _p = System.Text.Json.JsonSerializer.Deserialize<DriftCrossProject>(
            System.Text.Json.JsonSerializer.Serialize(p))!;
        DialogKit.ApplyTheme(this, "Trắc ngang lò", 1180);
        SizeToContent = SizeToContent.Manual; Height = 820; ResizeMode = ResizeMode.CanResize;
        // A failed catalog read is logged and leaves an empty list, so the dialog still opens with
        // only the manual entry.
        try { _catalog = ProfileStore.Load(); }
        catch (Exception ex) { Core.Log.Info("Trắc ngang: không đọc được danh mục tiết diện: " + ex.Message); _catalog = []; }
        _name.Text = _p.Name; _title.Text = _p.Title; _date.Text = _p.Date;
        _shape.ItemsSource = new[] { "Vòm (tường + cung tròn)", "Hình thang", "Chữ nhật" };
        _drainSide.ItemsSource = new[] { "Trái", "Phải", "Không" };
        // Item 0 is the manual-entry placeholder, so catalog item i sits at combo index i + 1, an
        // offset FromCatalog relies on.
        _fromCatalog.ItemsSource = new[] { "(nhập tay)" }
            .Concat(_catalog.Select(c => c.Title + (c.Group.Length > 0 ? " — " + c.Group : ""))).ToList();
        _fromCatalog.SelectedIndex = 0;
        // The handler is attached after index 0 is selected, so the initial selection does not
        // overwrite the design loaded from the project.
        _fromCatalog.SelectionChanged += (_, _) => FromCatalog();
        FillDesign(_p.Design);
        _scale.Text = N(_p.Style.Scale); _cols.Text = _p.Style.Columns.ToString(Inv); _text.Text = N(_p.Style.TextMm);
        _hatch.IsChecked = _p.Style.HatchOverUnder; _km.IsChecked = _p.Style.KmChain;
        // Without a stored insertion point the checkbox is forced on and disabled, so choosing a
        // new location cannot be turned off.
        _newInsert.IsChecked = _p.Insert == null; _newInsert.IsEnabled = _p.Insert != null;
        _rows = new(_p.Stations.Select(CrossRow.From));

        var top = new StackPanel();
        top.Children.Add(DialogKit.Section("HỒ SƠ"));
        top.Children.Add(GridKit.Wrap(DialogKit.Label("Tên hồ sơ"), Sized(_name, 220), GridKit.Gap(), DialogKit.Label("Tên lò (tiêu đề)"), Sized(_title, 300), GridKit.Gap(), DialogKit.Label("Ngày"), _date));
        top.Children.Add(DialogKit.Section("TIẾT DIỆN THIẾT KẾ — theo hộ chiếu / thiết kế được duyệt (số mặc định là đề xuất ZALDELIA)"));
        top.Children.Add(GridKit.Wrap(DialogKit.Label("Lấy theo tiết diện Hầm lò"), _fromCatalog, GridKit.Gap(), DialogKit.Label("Dạng"), _shape));
        top.Children.Add(GridKit.Wrap(DialogKit.Label("Rộng nền B (m)"), _b, GridKit.Gap(), DialogKit.Label("Tường h / cao H (m)", "Vòm: chiều cao tường đứng; hình thang / chữ nhật: chiều cao toàn bộ"), _hw,
            GridKit.Gap(), DialogKit.Label("R vòm (m, 0 = bán nguyệt)"), _r, GridKit.Gap(), DialogKit.Label("Rộng nóc (hình thang)"), _top, GridKit.Gap(), DialogKit.Label("Sđ hộ chiếu (m², trống = theo hình)"), _dig));
        top.Children.Add(GridKit.Wrap(DialogKit.Label("Khổ ray (m, 0 = không)"), _gauge, GridKit.Gap(), DialogKit.Label("Cao đỉnh ray (m)"), _railH, GridKit.Gap(),
            DialogKit.Label("Lệch tim ray (m, + phải)"), _railOff, GridKit.Gap(), DialogKit.Label("Rãnh rộng × sâu (m)"), _drainW, _drainD, GridKit.Gap(), DialogKit.Label("Phía rãnh"), _drainSide));
        top.Children.Add(DialogKit.Section("TRÌNH BÀY (bản vẽ đơn vị m)"));
        top.Children.Add(GridKit.Wrap(DialogKit.Label("Tỷ lệ 1:"), _scale, GridKit.Gap(), DialogKit.Label("Số mặt cắt / hàng"), _cols, GridKit.Gap(), DialogKit.Label("Cỡ chữ (mm giấy)"), _text, GridKit.Gap(), _hatch, _km, _newInsert));
        top.Children.Add(DialogKit.Section("CÁC MẶT CẮT ĐO"));
        top.Children.Add(DialogKit.Hint("Mỗi dòng một cọc: cos nền / nóc đo tại tim; TRÁI / PHẢI = khoảng cách từ tim tới thành lò đo ở \"cao đo thành\""
            + " (m trên nền, trống = 1,5 m hoặc 0,6 tường). Đo thêm nhiều điểm bao: cột ĐIỂM THÊM ghi \"d,h; d,h…\""
            + " (d lệch ngang từ tim, trái âm; h cao trên nền) — có ≥ 2 điểm thì đường bao nối đúng điểm đo, không thì"
            + " ước lượng theo dáng thiết kế. Cos nền TK trống = lấy nền đo. Dán từ Excel: chọn ô đầu rồi Ctrl+V."));
        _summary.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Ok");
        top.Children.Add(_summary);
        DockPanel.SetDock(top, Dock.Top);

        var grid = GridKit.Table(_rows, ro: false,
            ("TÊN CỌC", nameof(CrossRow.Name), 80), ("LÝ TRÌNH (m)", nameof(CrossRow.Chain), 90),
            ("COS NỀN", nameof(CrossRow.Floor), 85), ("COS NÓC", nameof(CrossRow.Roof), 85),
            ("TRÁI (m)", nameof(CrossRow.Left), 70), ("PHẢI (m)", nameof(CrossRow.Right), 70),
            ("CAO ĐO THÀNH", nameof(CrossRow.WallAt), 95), ("COS NỀN TK", nameof(CrossRow.DesignFloor), 90),
            ("ĐIỂM THÊM (d,h; …)", nameof(CrossRow.Extra), 220), ("GHI CHÚ", nameof(CrossRow.Note), 0));
        grid.MinHeight = 220;

        var bottom = new StackPanel();
        bottom.Children.Add(_error);
        var (ok, cancel, buttons) = DlgUtil.Buttons("Vẽ");
        ok.Click += (_, _) => Accept(DriftCrossAction.Draw);
        // Each Insert(0) puts its button first, so the final order is Tính thử, Xuất Excel…, Lưu,
        // followed by the buttons from DlgUtil.
        buttons.Children.Insert(0, GridKit.Btn("Lưu", () => Accept(DriftCrossAction.Save)));
        buttons.Children.Insert(0, GridKit.Btn("Xuất Excel…", () => Accept(DriftCrossAction.Excel)));
        // Only refreshes the summary and the errors through Collect and never closes the window.
        buttons.Children.Insert(0, GridKit.Btn("Tính thử", () => Collect(out _)));
        bottom.Children.Add(buttons); DockPanel.SetDock(bottom, Dock.Bottom);

        Content = new DockPanel { Margin = new Thickness(16) };
        ((DockPanel)Content).Children.Add(top);
        ((DockPanel)Content).Children.Add(bottom);
        ((DockPanel)Content).Children.Add(grid);

        // An initial Collect fills the summary or the error text from the loaded project before
        // the window is shown.
        Collect(out _);
    }

    private static TextBox Box() => new() { Width = 80, HorizontalAlignment = HorizontalAlignment.Left };
    private static T Sized<T>(T e, double w) where T : FrameworkElement { e.Width = w; return e; }
    private static string N(double v) => v.ToString("0.###", Inv);

    private void FillDesign(CrossDesign d)
    {
        // Combo indexes follow the item order set in the constructor: 1 trapezoid, 2 rectangle,
        // and 0 for arch or any other shape. ReadDesign maps them back the same way.
        _shape.SelectedIndex = d.Shape switch { CrossShape.Trapezoid => 1, CrossShape.Rectangle => 2, _ => 0 };
        _b.Text = N(d.Width); _hw.Text = N(d.WallHeight); _r.Text = N(d.Radius); _top.Text = N(d.TopWidth);
        _dig.Text = d.DigArea.HasValue ? N(d.DigArea.Value) : "";
        _gauge.Text = N(d.RailGauge); _railH.Text = N(d.RailHeight); _railOff.Text = N(d.RailOffset);
        _drainW.Text = N(d.DrainWidth); _drainD.Text = N(d.DrainDepth);
        // A negative side maps to Trái (0), a positive side to Phải (1) and zero to Không (2).
        // ReadDesign turns 0, 1 and anything else back into -1, 1 and 0.
        _drainSide.SelectedIndex = d.DrainSide < 0 ? 0 : d.DrainSide > 0 ? 1 : 2;
    }

    /// <summary>
    /// Tiết diện thiết kế lấy từ Hầm lò (kích thước mm đổi ra m). Rộng = rộng + 2 × hàm đào;
    /// cao cộng hàm đào. Trả null nếu tiết diện chưa hợp lệ.
    /// </summary>
    public static CrossDesign? FromSupport(SupportProfile sp, CrossDesign baseDesign)
    {
        // A non-null result from Validate marks the profile invalid. The method then returns null,
        // and the caller reports it instead of filling the fields.
        if (ProfileGeometry.Validate(sp) != null) return null;   // luật chặn
        double lift = ProfileGeometry.ExcavationOffset(sp);
        var d = System.Text.Json.JsonSerializer.Deserialize<CrossDesign>(
            System.Text.Json.JsonSerializer.Serialize(baseDesign))!;
        // A non-positive nominal area clears DigArea, which FillDesign then shows as a blank
        // field.
        d.DigArea = sp.NominalArea > 0 ? sp.NominalArea : null;
        // Only the trapezoid kind gets its own branch; every other kind is treated as an arch.
        if (sp.Kind == ProfileKind.HinhThang)
        {
            d.Shape = CrossShape.Trapezoid;
            // Profile sizes are in mm. A width of 4000 with an offset of 100 gives (4000 + 200) /
            // 1000 = 4.2 m, rounded to three decimals.
            d.Width = Math.Round((sp.Width + 2 * lift) / 1000.0, 3);
            d.TopWidth = Math.Round((sp.TopWidth + 2 * lift) / 1000.0, 3);
            // The height gets the offset once, while the widths get it on both sides.
            d.WallHeight = Math.Round((sp.Height + lift) / 1000.0, 3);
            return d;
        }
        // Vòm: tường + cung tròn lên tới cao + hàm đào.
        d.Shape = CrossShape.Arch;
        d.Width = Math.Round((sp.Width + 2 * lift) / 1000.0, 3);
        // The radius is never less than half the width. With a width of 4.2 m, a catalog radius of
        // 1.8 m becomes 2.1 m.
        d.Radius = Math.Max(d.Width / 2, Math.Round((sp.CrownRadius + lift) / 1000.0, 3));
        double topY = (sp.Height + lift) / 1000.0;   // cos đỉnh vòm
        // The crown level minus the second value that ArchOf gives for the new design, floored at
        // 0.1 m so the wall height stays positive.
        d.WallHeight = Math.Max(0.1, Math.Round(topY - d.ArchOf().Item2, 3));   // cos vai vòm
        return d;
    }

    private void FromCatalog()
    {
        // Subtracting 1 undoes the placeholder offset. Picking "(nhập tay)" gives -1 and returns
        // at once.
        int i = _fromCatalog.SelectedIndex - 1;
        if (i < 0 || i >= _catalog.Count) return;
        // Ray, rãnh… giữ theo số đang nhập; chỉ phần hình học lấy theo tiết diện.
        if (!ReadDesign(out var d, [])) d = _p.Design;   // số đang nhập dở lỗi thì lấy thiết kế đã lưu
        var ch = FromSupport(_catalog[i], d);
        if (ch != null) { FillDesign(ch); _error.Text = $"Đã lấy theo {_catalog[i].Code} (biên đào gần đúng — đối chiếu hộ chiếu)."; }
        else _error.Text = $"Tiết diện {_catalog[i].Code} chưa hợp lệ trong danh mục.";
    }

    public static (DriftCrossProject p, DriftCrossAction action, bool newInsert)? Show(DriftCrossProject p)
    {
        var dlg = new DriftCrossDialog(p);
        // ShowModalWindow blocks until the window closes, so _result is read only after the user
        // is done.
        Application.ShowModalWindow(dlg);
        return dlg._result;
    }

    private bool ReadDesign(out CrossDesign d, List<string> err)
    {
        // Returns the parsed value when it is positive, or when it is zero and allowZero is set.
        // Otherwise it records a message and returns 0, so parsing goes on and every bad field is
        // reported in one pass.
        double Read(TextBox b, string what, bool allowZero = true)
            => DialogKit.Num(b, out var v) && (v > 0 || allowZero && v >= 0) ? v : Fail($"{what}: \"{b.Text}\" không hợp lệ");
        double Fail(string m) { err.Add(m); return 0; }

        // Width is read first so that a blank top width can default to it. An invalid width comes
        // back as 0 and is copied to the top width as well.
        double width = Read(_b, "Rộng nền", allowZero: false);
        d = new CrossDesign
        {
            Shape = _shape.SelectedIndex switch { 1 => CrossShape.Trapezoid, 2 => CrossShape.Rectangle, _ => CrossShape.Arch },
            Width = width,
            WallHeight = Read(_hw, "Chiều cao", allowZero: false),
            Radius = _r.Text.Trim().Length == 0 ? 0 : Read(_r, "R vòm"),
            TopWidth = _top.Text.Trim().Length == 0 ? width : Read(_top, "Rộng nóc"),
            DigArea = _dig.Text.Trim().Length == 0 ? null : Read(_dig, "Sđ hộ chiếu", allowZero: false),
            RailGauge = _gauge.Text.Trim().Length == 0 ? 0 : Read(_gauge, "Khổ ray"),
            RailHeight = _railH.Text.Trim().Length == 0 ? 0 : Read(_railH, "Cao đỉnh ray"),
            RailOffset = _railOff.Text.Trim().Length == 0 ? 0 : (DialogKit.Num(_railOff, out var off) ? off : 0),
            DrainWidth = _drainW.Text.Trim().Length == 0 ? 0 : Read(_drainW, "Rãnh rộng"),
            DrainDepth = _drainD.Text.Trim().Length == 0 ? 0 : Read(_drainD, "Rãnh sâu"),
            DrainSide = _drainSide.SelectedIndex switch { 0 => -1, 1 => 1, _ => 0 },
        };
        // The result depends on the whole list, so errors the caller already put in err also make
        // this return false.
        return err.Count == 0;
    }

    /// <summary>
    /// Always writes the read values into _p and hands the same object back through p, even when
    /// there are errors. Only the summary is skipped when something failed.
    /// </summary>
    private bool Collect(out DriftCrossProject p)
    {
        p = _p;
        var err = new List<string>();
        ReadDesign(out var design, err);
        var style = new DriftCrossStyle
        {
            HatchOverUnder = _hatch.IsChecked == true,
            KmChain = _km.IsChecked == true,
        };
        // A style field that fails its check keeps the new style's default value and adds a
        // message.
        if (DialogKit.Num(_scale, out var scale) && scale >= 1) style.Scale = scale; else err.Add("Tỷ lệ phải ≥ 1.");
        if (int.TryParse(_cols.Text.Trim(), out var cols) && cols >= 1 && cols <= 50) style.Columns = cols; else err.Add("Số mặt cắt / hàng: 1 – 50.");
        if (DialogKit.Num(_text, out var mm) && mm > 0) style.TextMm = mm; else err.Add("Cỡ chữ phải > 0.");
        // Blank rows are removed before indexing, so i counts only the kept rows, and the row
        // errors join the shared list.
        var stations = _rows.Where(r => !r.IsEmpty).Select((r, i) => r.To(i, err)).Where(s => s != null).Select(s => s!).ToList();
        if (_name.Text.Trim().Length == 0) err.Add("Chưa đặt tên hồ sơ.");

        p.Name = _name.Text.Trim(); p.Title = _title.Text.Trim(); p.Date = _date.Text.Trim();
        p.Design = design; p.Style = style; p.Stations = stations;

        // Compute runs only on error-free input. With 5 stations of which 4 can be computed, the
        // summary starts with "4/5".
        if (err.Count == 0)
        {
            var issues = new List<string>();
            var computed = p.Compute(issues);
            // The design area comes from the first computed result only, and at most three issues
            // are appended.
            _summary.Text = computed.Count == 0 ? "Chưa có mặt cắt nào tính được."
                : $"{computed.Count}/{stations.Count} mặt cắt tính được · S đào thực TB {computed.Average(r => r.AreaMeasured).ToString("0.00", Inv)} m² · S thiết kế {computed[0].AreaDesign.ToString("0.00", Inv)} m² · "
                  + $"lẹm TB {computed.Average(r => r.Over).ToString("0.00", Inv)} m², lấn TB {computed.Average(r => r.Under).ToString("0.00", Inv)} m²"
                  + (issues.Count > 0 ? " · " + string.Join("; ", issues.Take(3)) : "");
        }
        // Shows at most six errors. With 9 errors the text has six lines plus "… và 3 lỗi khác.".
        _error.Text = err.Count > 0 ? string.Join("\n", err.Take(6)) + (err.Count > 6 ? $"\n… và {err.Count - 6} lỗi khác." : "") : "";
        return err.Count == 0;
    }

    private void Accept(DriftCrossAction action)
    {
        if (!Collect(out var p)) return;
        // Save works with no stations, so an empty project can be stored, while Draw and Excel
        // need at least one station.
        if (action != DriftCrossAction.Save && p.Stations.Count == 0) { _error.Text = "Chưa có cọc nào."; return; }
        _result = (p, action, _newInsert.IsChecked == true);
        // Setting DialogResult closes the modal window.
        DialogResult = true;
    }
}
