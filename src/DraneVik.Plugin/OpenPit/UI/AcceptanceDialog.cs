/*
 * Edits one acceptance period at a time. Load copies an AcceptanceRecord into the text boxes,
 * combos and three editable grids. Edits flow back through Collect into the shared _cur record,
 * and Recalc then runs AcceptanceCalc.Compute and writes each equipment row's volume and tonne-km
 * back into the grid. The _busy flag stops list selection and nested Recalc calls while Load,
 * Recalc or RefreshList rewrite the controls. Save, delete and measure go through callbacks passed
 * to Show, and _all mirrors the stored periods so the list and the name checks stay current.
 * Inserting a table and picking a zone close the window, and Show reports that choice through its
 * out action and ZoneRow.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Reference;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.UI;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using CheckBox = System.Windows.Controls.CheckBox;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>
/// TT 34/2018/TT-BCT ch.3: nghiệm thu thể tích đất đá bóc cho một kỳ. Lũy kế,
/// đã nghiệm thu và bề mặt được tự đo; ngày lệch, thống kê thiết bị, cung độ và
/// các chữ ký do người dùng nhập (phần không tự đo được). Tham số out action của
/// Show cho plugin biết vừa bấm gì khi đóng cửa sổ.
/// </summary>
public sealed class AcceptanceDialog : Window
{
    /// <summary>
    /// Local mirror of the stored periods. SaveCurrent and DeletePeriod update it right after the
    /// callbacks, so the list, AutoBefore, PreviousRatio and the duplicate-name check see the
    /// latest state.
    /// </summary>
    private readonly List<AcceptanceRecord> _all;
    /// <summary>
    /// Takes the base surface name and the end surface name and returns the measured report. Only
    /// Measure calls it, and only with two different, non-empty names.
    /// </summary>
    private readonly Func<string, string, VolumeReport> _measure;
    private readonly Action<AcceptanceRecord, string?> _save;     // lưu (ghi đè tên cũ nếu != null)
    /// <summary>
    /// Receives the name of the period to remove. DeletePeriod calls it before dropping the entry
    /// from _all.
    /// </summary>
    private readonly Action<string> _delete;
    /// <summary>
    /// Lists the periods in _all sorted by site and then end date. Picking one loads a clone of it
    /// unless _busy is set.
    /// </summary>
    private readonly ListBox _list = new() { Width = 210, Margin = new Thickness(0, 4, 12, 0) };

    /// <summary>
    /// Period header fields, parsed in Collect. The year must be 2000–2100, the period 1–12 (or 1–4
    /// when quarterly), and the date is day-first.
    /// </summary>
    private readonly TextBox _site = Box(160), _year = Box(60), _period = Box(40),
        _date = Box(90);
    /// <summary>
    /// Switches the period limit in Collect from 12 to 4 and changes where NewPeriod rolls over
    /// into the next year. Click triggers Recalc directly, because a checkbox gives no LostFocus
    /// edit.
    /// </summary>
    private readonly CheckBox _quarter = new()
    {
        Content = "Theo quý",
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10, 0, 0, 0),
        ToolTip = "Khai trường ≤ 10 000 m³/tháng được đo nghiệm thu theo quý (Điều 6.1)",
    };
    /// <summary>
    /// _base and _end list the surfaces as given. _start gets an extra empty first entry, meaning
    /// "measure from the base surface" (see PickZone).
    /// </summary>
    private readonly ComboBox _base = new() { Width = 200 }, _end = new() { Width = 200 },
        _start = new() { Width = 200 };
    private readonly DataGrid _eqGrid, _rockGrid, _boardGrid;
    /// <summary>
    /// Totals, shift statistic, ratio and signer names. The numeric boxes go through Num, and
    /// _ratio is parsed without thousands grouping so "0.35" stays a fraction.
    /// </summary>
    private readonly TextBox _rockCum = Box(110), _rockBefore = Box(110),
        _coalCum = Box(110), _coalBefore = Box(110),
        _shiftStat = Box(110), _ratio = Box(80),
        _calc = Box(200), _check = Box(200), _chief = Box(200);
    /// <summary>
    /// Mirrors AcceptanceRecord.Locked. SaveCurrent refuses changed numbers when both the stored
    /// and the edited period are locked, and DeletePeriod refuses locked periods.
    /// </summary>
    private readonly CheckBox _locked = new()
    {
        Content = "Đã nghiệm thu (khóa số)",
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 12, 0),
    };
    /// <summary>
    /// Shows the period name, the period end date and how many days early or late the survey was,
    /// as set by Recalc.
    /// </summary>
    private readonly TextBlock _periodInfo = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
    private readonly TextBlock _result = new()
    {
        TextWrapping = TextWrapping.Wrap, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0),
    };
    /// <summary>
    /// Shared message line for validation errors, warnings and save results. Every Recalc replaces
    /// it with the current warnings, so a message meant to stay must be written after Recalc.
    /// </summary>
    private readonly TextBlock _status = new()
    {
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
    };

    // Giữ nguyên tham chiếu collection suốt phiên: Recalc ghi V NGHIỆM THU vào từng dòng
    // rồi làm mới grid, nên ItemsSource phải là CÙNG collection đó để grid thấy giá trị mới.
    private readonly ObservableCollection<EqRow> _eq = [];
    private readonly ObservableCollection<RockRow> _rocks = [];
    /// <summary>
    /// Signing slots for the record. Collect drops rows whose title is blank.
    /// </summary>
    private readonly ObservableCollection<SignSlot> _board = [];

    /// <summary>Dòng thiết bị đang được đo khu riêng (OK xong dùng lệnh này để đo) (-1 nếu không).</summary>
    public int ZoneRow { get; private set; } = -1;

    /// <summary>
    /// The record being edited. InsertTable and PickZone run a strict Collect before closing, so
    /// after Show the caller reads the latest values here.
    /// </summary>
    public AcceptanceRecord Current => _cur;
    public string? LoadedName => _loadedName;    // tên kỳ đang sửa (null = kỳ mới)
    /// <summary>
    /// Stores the callbacks, builds the whole layout in code, and ends with RefreshList and Load so
    /// the first Recalc runs only after every control exists.
    /// </summary>
    private AcceptanceDialog(List<AcceptanceRecord> all, AcceptanceRecord cur,
        string? loadedName, IReadOnlyList<string> surfaces, string drawing,
        Func<string, string, VolumeReport> measure,
        Action<AcceptanceRecord, string?> save, Action<string> delete)
    {
        _all = all;
        _cur = cur;
        _loadedName = loadedName;
        _measure = measure;
        _save = save;
        _delete = delete;
        _drawing = drawing;

        Title = "ZALDELIA CAD - Nghiệm thu đất đá bóc (TT 34/2018/TT-BCT)";
        Width = 1240;
        Height = 860;
        MinWidth = 1000;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        FontSize = 12.5;
        Resources.MergedDictionaries.Add(new() { Source = new("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative) });
        SetResourceReference(BackgroundProperty, "Zaldelia.Bg");
        _status.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Warn");
        _result.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Ok");
        _periodInfo.SetResourceReference(StyleProperty, "Zaldelia.Hint");

        _base.ItemsSource = surfaces;
        _end.ItemsSource = surfaces;
        // The leading "" lets a record whose StartSurface is empty select a real item, and Collect
        // stores that item back as "".
        _start.ItemsSource = new[] { "" }.Concat(surfaces).ToList();

        // Passing true to NewGrid lets users add and delete rows. Blank-named rows are ignored
        // later rather than rejected.
        _eqGrid = NewGrid(_eq, true);
        Col(_eqGrid, "THIẾT BỊ", nameof(EqRow.Name), 130, tip: "Vd Máy xúc EKG-5A số 3");
        Col(_eqGrid, "TẦNG / KHU", nameof(EqRow.Bench), 100);
        // The checkbox column updates on PropertyChanged so a tick reaches EqRow.Separate at once.
        // The text columns from Col update only on LostFocus.
        _eqGrid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = Head("KHU RIÊNG", "Làm độc lập theo khu riêng: khối lượng đo của khu là khối lượng thiết bị (Điều 13.2)"),
            Binding = new System.Windows.Data.Binding(nameof(EqRow.Separate))
            { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = 70,
        });
        Col(_eqGrid, "V ĐO KHU RIÊNG m³", nameof(EqRow.Measured), 110, tip: "Gõ, hoặc chọn dòng rồi bấm \"Đo khu riêng...\" để đo trong polyline");
        Col(_eqGrid, "V THỐNG KÊ m³", nameof(EqRow.Statistic), 100, tip: "Thống kê theo mô hình xe trong kỳ — để chia phần làm chung (Điều 13.3)");
        Col(_eqGrid, "CUNG ĐỘ km", nameof(EqRow.Haul), 75, tip: "Cung độ vận chuyển (km) — lấy từ lệnh Cung độ hoặc gõ");
        // Read-only, one-way columns. Recalc fills them from the computed split and the user never
        // edits them.
        Col(_eqGrid, "V NGHIỆM THU m³", nameof(EqRow.Volume), 110, ro: true);
        Col(_eqGrid, "VẬN CHUYỂN tấn.km", nameof(EqRow.TonneKm), 0, ro: true);
        _eqGrid.Height = 190;

        _rockGrid = NewGrid(_rocks, true);
        Col(_rockGrid, "LOẠI ĐẤT ĐÁ", nameof(RockRow.Name), 0);
        Col(_rockGrid, "V LŨY KẾ m³", nameof(RockRow.Cumulative), 110);
        Col(_rockGrid, "THỂ TRỌNG t/m³", nameof(RockRow.Density), 100);
        _rockGrid.Height = 100;

        _boardGrid = NewGrid(_board, true);
        Col(_boardGrid, "CHỨC DANH (BIÊN BẢN)", nameof(SignSlot.Title), 200);
        Col(_boardGrid, "HỌ TÊN", nameof(SignSlot.Name), 0);
        _boardGrid.Height = 150;

        // ---- bố cục: danh sách kỳ bên trái, phần nhập bên phải ----
        foreach (var t in new[] { _site, _year, _period, _date, _rockCum, _rockBefore, _coalCum, _coalBefore,
            _shiftStat, _ratio })
        {
            // Recalc runs on LostFocus rather than on every keystroke, because each call re-parses
            // the whole form through Collect.
            t.LostFocus += (_, _) => Recalc();
        }
        _quarter.Click += (_, _) => Recalc();
        // Bên trái: danh sách kỳ (Dock=Bottom xếp trước để hai nút giữ chỗ, không bị nén).
        var left = new DockPanel();
        var head = Sec("CÁC KỲ ĐÃ LƯU");
        DockPanel.SetDock(head, Dock.Top);
        left.Children.Add(head);
        var leftBtns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 0),
        };
        leftBtns.Children.Add(Btn("Kỳ mới", NewPeriod));
        leftBtns.Children.Add(Btn("Xóa kỳ", DeletePeriod));
        DockPanel.SetDock(leftBtns, Dock.Bottom);
        left.Children.Add(leftBtns);
        // Added last, so the DockPanel gives the list all the space left between the heading and
        // the buttons.
        left.Children.Add(_list);
        _list.SelectionChanged += (_, _) =>
        {
            // RefreshList and Load set SelectedItem themselves, and this check keeps those
            // assignments from reloading. Loading a Clone keeps edits out of the _all entry until
            // the user saves.
            if (!_busy && _list.SelectedItem is AcceptanceRecord r)
            {
                Load(r.Clone(), r.Name);
            }
        };

        var stack = new StackPanel();
        stack.Children.Add(Sec("KỲ NGHIỆM THU (Điều 6: hằng tháng, số liệu tính đến hết ngày cuối kỳ)"));
        stack.Children.Add(Row(Lbl("Công trường"), _site, Lbl("   Năm"), _year, Lbl("   Tháng / quý"), _period, _quarter,
            Lbl("   Ngày đo"), _date, _periodInfo));

        stack.Children.Add(Sec("LŨY KẾ TỪ ĐẦU NĂM (Điều 11.3) — đo bằng thông số của lần tính Khối lượng gần nhất (vật liệu, vỉa, phân loại KH năm)"));
        stack.Children.Add(Row(Lbl("Bề mặt đầu năm"), _base, Lbl("   cuối kỳ"), _end,
            Btn("Đo lũy kế", Measure, primary: true)));
        stack.Children.Add(_rockGrid);
        stack.Children.Add(Row(Lbl("Đất đá lũy kế m³"), _rockCum, Lbl("   đã NT kỳ trước m³"), _rockBefore,
            Btn("Tự cộng các kỳ trước", AutoBefore),
            Lbl("   Than lũy kế m³"), _coalCum, Lbl("  đã NT"), _coalBefore));

        stack.Children.Add(Sec("NGÀY ĐO LỆCH (Điều 11.1, 11.2: tối đa ±5 ngày; quy đổi = thống kê các ngày lệch × tỷ lệ đo ÷ thống kê tháng trước)"));
        stack.Children.Add(Row(Lbl("Thống kê các ngày lệch m³"), _shiftStat, Lbl("   Tỷ lệ đo ÷ thống kê tháng trước"), _ratio,
            Btn("Lấy từ kỳ trước", PrevRatio)));

        stack.Children.Add(Sec("CHIA CHO THIẾT BỊ (Điều 13, Phụ lục 3: làm chung chia tỷ lệ thống kê Vtb = Vđ / Vtk × Vtkt; tấn.km = Vtb × DLgq × L)"));
        stack.Children.Add(_eqGrid);
        stack.Children.Add(Row(Lbl("Bề mặt đầu kỳ"), _start,
            Btn("Đo khu riêng (dòng đang chọn)…", PickZone),
            Hint("  Chọn polyline kín: đo đất đá trong khu từ bề mặt đầu kỳ (trống = đầu năm) đến cuối kỳ.")));

        stack.Children.Add(_result);
        stack.Children.Add(_status);

        var signsGrid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        signsGrid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        signsGrid.ColumnDefinitions.Add(new() { Width = new(14) });
        signsGrid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var lcol = new StackPanel();
        lcol.Children.Add(Sec("KÝ BẢNG TÍNH (Điều 9.2)"));
        lcol.Children.Add(Row(Lbl("Người tính", 160), _calc));
        lcol.Children.Add(Row(Lbl("Người kiểm tra", 160), _check));
        lcol.Children.Add(Row(Lbl("Trưởng phòng Trắc địa", 160), _chief));
        var rcol = new StackPanel();
        rcol.Children.Add(Sec("THÀNH PHẦN BIÊN BẢN (Điều 9.1)"));
        rcol.Children.Add(_boardGrid);
        Grid.SetColumn(rcol, 2);
        signsGrid.Children.Add(lcol);
        signsGrid.Children.Add(rcol);
        stack.Children.Add(signsGrid);

        var btns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        // The key "lt.nghiemthu" must match the key used by RefCatalog.Publish in Recalc, so the
        // reference window shows this dialog's live figures.
        var refHandle = ReferenceWindow.Attach(this, "lt.nghiemthu");
        btns.Children.Add(ReferenceWindow.Button(refHandle));
        btns.Children.Add(_locked);
        btns.Children.Add(Btn("Xuất Excel (bảng tính + biên bản)…", Excel));
        btns.Children.Add(Btn("Chèn bảng vào bản vẽ", () =>
        {
            // A strict Collect blocks closing with invalid fields. The caller then builds the
            // table from Current, with _action set to InsertTable.
            if (!Collect(strict: true)) return;
            _action = AcceptanceAction.InsertTable;
            DialogResult = true;
        }));
        // Saving keeps the dialog open, so several periods can be saved in one session.
        btns.Children.Add(Btn("Lưu kỳ", () => SaveCurrent(report: true), primary: true));
        // IsCancel closes without setting _action, so Show reports the enum's default value and
        // nothing is saved.
        btns.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6), ToolTip = "Đóng (kỳ chưa lưu thì mất thay đổi)" });

        var mainPanel = new DockPanel();
        DockPanel.SetDock(btns, Dock.Bottom);
        mainPanel.Children.Add(btns);
        mainPanel.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var window = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(left, Dock.Left);
        window.Children.Add(left);
        window.Children.Add(mainPanel);
        Content = window;

        // RefreshList must run first so the list holds the sorted items when Load looks for the
        // entry to select.
        RefreshList();
        Load(cur, loadedName);
    }

    /// <summary>Mở cổng nghiệm thu: <paramref name="loadedName"/> = tên kỳ đang mở (drawing tag).</summary>
    public static AcceptanceDialog Show(List<AcceptanceRecord> all, AcceptanceRecord cur, string? loadedName,
        IReadOnlyList<string> surfaces, string drawing,
        Func<string, string, VolumeReport> measure,
        Action<AcceptanceRecord, string?> save,
        Action<string> delete,
        out AcceptanceAction action)
    {
        // ShowModalWindow blocks until the window closes. _action keeps its default unless the
        // InsertTable or PickZone handler set it before DialogResult closed the window.
        var w = new AcceptanceDialog(all, cur, loadedName, surfaces, drawing, measure, save, delete);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w);
        action = w._action;
        return w;
    }

    private AcceptanceAction _action;
    /// <summary>
    /// The single record the form edits. Collect overwrites its fields in place, and Measure
    /// reloads this same object without cloning it.
    /// </summary>
    private AcceptanceRecord _cur;
    /// <summary>
    /// Name under which _cur is stored in _all, or null for an unsaved period. SaveCurrent uses it
    /// to find the entry to overwrite.
    /// </summary>
    private string? _loadedName;
    /// <summary>
    /// Re-entrancy guard. While it is set, Recalc returns at once and list selection does not
    /// trigger Load.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Drawing name passed through to WriteExcel.
    /// </summary>
    private readonly string _drawing;

    // ---------------------------------------------------------------- data

    private void Load(AcceptanceRecord r, string? name)
    {
        // Control assignments below fire selection events. With _busy set they neither reload nor
        // recalculate, and the single Recalc at the end does the work once.
        _busy = true;
        try
        {
            _cur = r;
            _loadedName = name;
            _site.Text = r.Site;
            _year.Text = r.Year.ToString(CultureInfo.InvariantCulture);
            _period.Text = r.Period.ToString(CultureInfo.InvariantCulture);
            _quarter.IsChecked = r.Quarterly;
            _date.Text = r.MeasureDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            // IndexOf returns -1 when the surface is missing from the list, which clears the
            // selection, and the next Collect then stores "".
            _base.SelectedIndex = _base.Items.IndexOf(r.BaseSurface);
            _end.SelectedIndex = _end.Items.IndexOf(r.EndSurface);
            _start.SelectedItem = r.StartSurface;
            // S shows zero as an empty box, so unmeasured values look blank rather than "0".
            _rockCum.Text = S(r.RockCumulative);
            _rockBefore.Text = S(r.RockBefore);
            _coalCum.Text = S(r.CoalCumulative);
            _coalBefore.Text = S(r.CoalBefore);
            _shiftStat.Text = S(r.ShiftStatistic);
            _ratio.Text = r.RatioPrev > 0 ? r.RatioPrev.ToString("0.####", CultureInfo.InvariantCulture) : "";
            _calc.Text = r.Signers.Calculator;
            _check.Text = r.Signers.Checker;
            _chief.Text = r.Signers.Chief;
            _locked.IsChecked = r.Locked;
            // The collections are cleared and refilled, not replaced, because the grids stay bound
            // to these same instances.
            _rocks.Clear();
            foreach (var k in r.Rocks)
            {
                _rocks.Add(new RockRow
                {
                    Name = k.Name,
                    Cumulative = S(k.Cumulative),
                    Density = k.Density.ToString("0.###", CultureInfo.InvariantCulture),
                });
            }

            _eq.Clear();
            foreach (var e in r.Equipment)
            {
                _eq.Add(new EqRow
                {
                    Name = e.Name,
                    Bench = e.Bench,
                    Separate = e.Separate,
                    Measured = S(e.Measured),
                    Statistic = S(e.Statistic),
                    Haul = e.HaulKm > 0 ? e.HaulKm.ToString("0.###", CultureInfo.InvariantCulture) : "",
                    ZoneHandle = e.ZoneHandle,
                });
            }

            _board.Clear();
            foreach (var b in r.Board)
            {
                _board.Add(new SignSlot { Title = b.Title, Name = b.Name });
            }

            // Selects the matching list entry, or nothing when name is null for a new period.
            _list.SelectedItem = _all.FirstOrDefault(x => x.Name == name);
        }
        finally
        {
            _busy = false;
        }

        // Called after _busy is cleared in finally; inside the try it would return without doing
        // anything.
        Recalc();
    }

    /// <summary>
    /// Đưa giá trị lưới vào <see cref="_cur"/>; false nếu có ô sai (ghi vào <see cref="_status"/>).
    /// <paramref name="strict"/> = báo lỗi và trả false khi có ô sai; không strict thì vẫn nạp để tính lại.
    /// </summary>
    private bool Collect(bool strict)
    {
        // Pushes any cell still being edited into its row object; otherwise the value being typed
        // would be missed by the reads below.
        _eqGrid.CommitEdit(DataGridEditingUnit.Row, true);
        _rockGrid.CommitEdit(DataGridEditingUnit.Row, true);
        _boardGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var err = new List<string>();
        _cur.Site = _site.Text.Trim();
        // An invalid year or period adds an error but keeps the previous _cur value, so a
        // non-strict Collect still leaves a usable record.
        if (int.TryParse(_year.Text.Trim(), out var year) && year is >= 2000 and <= 2100) _cur.Year = year; else err.Add("Năm không hợp lệ");
        _cur.Quarterly = _quarter.IsChecked == true;
        // For example, period 5 with the quarter box ticked fails ("1 to 4"), while period 12
        // unticked passes.
        if (int.TryParse(_period.Text.Trim(), out var period) && period >= 1 && period <= (_cur.Quarterly ? 4 : 12)) _cur.Period = period;
        else err.Add(_cur.Quarterly ? "Quý phải từ 1 đến 4" : "Tháng phải từ 1 đến 12");
        if (DateTime.TryParseExact(_date.Text.Trim(), new[] { "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "d.M.yyyy" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            _cur.MeasureDate = d;
        else err.Add("Ngày đo dạng dd/MM/yyyy");
        _cur.BaseSurface = _base.SelectedItem as string ?? "";
        _cur.EndSurface = _end.SelectedItem as string ?? "";
        _cur.StartSurface = _start.SelectedItem as string ?? "";
        // Num returns 0 for empty or invalid text and records an error instead, so a non-strict
        // pass can still compute with partial input.
        _cur.RockCumulative = Num(_rockCum.Text, "Đất đá lũy kế", err);
        _cur.RockBefore = Num(_rockBefore.Text, "Đã nghiệm thu", err);
        _cur.CoalCumulative = Num(_coalCum.Text, "Than lũy kế", err);
        _cur.CoalBefore = Num(_coalBefore.Text, "Than đã nghiệm thu", err);
        _cur.ShiftStatistic = Num(_shiftStat.Text, "Thống kê ngày lệch", err);
        _cur.RatioPrev = Num(_ratio.Text, "Tỷ lệ tháng trước", err, grouping: false);
        // Rows with blank names are dropped. Recalc relies on this same filter and order to map
        // computed volumes back onto the grid rows.
        _cur.Rocks = _rocks.Where(x => (x.Name ?? "").Trim().Length > 0)
            .Select(x => new AcceptanceRock
            {
                Name = x.Name.Trim(),
                Cumulative = Num(x.Cumulative, x.Name, err),
                Density = Num(x.Density, "Thể trọng " + x.Name, err, grouping: false),
            }).ToList();
        // Equipment keeps the grid order of its named rows. Index n in the computed split and
        // ZoneRow both refer to this filtered list.
        _cur.Equipment = _eq.Where(x => (x.Name ?? "").Trim().Length > 0)
            .Select(x => new AcceptanceEquipment
            {
                Name = x.Name.Trim(),
                Bench = (x.Bench ?? "").Trim(),
                Separate = x.Separate,
                Measured = Num(x.Measured, x.Name, err),
                Statistic = Num(x.Statistic, x.Name, err),
                HaulKm = Num(x.Haul, "Cung độ " + x.Name, err, grouping: false),
                ZoneHandle = x.ZoneHandle ?? "",
            })
            .ToList();

        _cur.Board = _board.Where(b => (b.Title ?? "").Trim().Length > 0)
            .Select(b => new SignSlot { Title = b.Title.Trim(), Name = (b.Name ?? "").Trim() })
            .ToList();
        _cur.Signers = new VolumeSigners { Calculator = _calc.Text.Trim(), Checker = _check.Text.Trim(), Chief = _chief.Text.Trim() };
        _cur.Locked = _locked.IsChecked == true;
        // Tên kỳ lưu theo kỳ đang mở (_loadedName).
        _cur.Name = AcceptanceCalc.SaveTarget(_all.FirstOrDefault(x => x.Name == _loadedName), _cur).Item1;

        // In non-strict mode the errors are discarded, but _cur has already been updated with
        // whatever did parse.
        if (strict && err.Count > 0)
        {
            // Shows at most the first four errors, so a long list does not swamp the status line.
            _status.Text = string.Join("; ", err.Take(4)) + ".";
            return false;
        }

        return true;
    }

    private void Recalc()
    {
        // Prevents nested runs, for example from grid events fired while this method refreshes the
        // grid, or while Load is filling controls.
        if (_busy)
        {
            return;
        }

        _busy = true;
        try
        {
            // A non-strict Collect lets the totals update while some fields are still incomplete.
            Collect(false);
            var res = AcceptanceCalc.Compute(_cur);
            // Stored to 0.1 m³. SameNumbers later compares these rounded values with a 0.5 m³
            // tolerance.
            _cur.PeriodRock = Math.Round(res.PeriodRock, 1);
            _cur.PeriodCoal = Math.Round(res.PeriodCoal, 1);
            // A negative ShiftDays means the survey came before the period end. For example, -3
            // gives "đo sớm 3 ngày" and 0 gives the on-time text.
            _periodInfo.Text = $"{_cur.PeriodName}: cuối kỳ {_cur.PeriodEnd:dd/MM/yyyy} · "
                + (res.ShiftDays == 0 ? "đo đúng ngày cuối kỳ"
                    : $"đo {(res.ShiftDays < 0 ? "sớm" : "muộn")} {Math.Abs(res.ShiftDays)} ngày");
            // n counts only named rows, matching the filter in Collect. With rows A, blank, B, row
            // A gets Volumes[0], row B gets Volumes[1], and the blank row is cleared.
            int n = 0;
            foreach (var e in _eq)
            {
                if ((e.Name ?? "").Trim().Length == 0)
                {
                    e.Volume = e.TonneKm = "";
                    continue;
                }

                // The bounds checks leave a cell empty if the split returned fewer entries than
                // there are named rows.
                e.Volume = n < res.Split.Volumes.Count ? VolumeService.N(res.Split.Volumes[n]) : "";
                // Tonne-km shows only when positive, so rows without a haul distance stay blank.
                e.TonneKm = n < res.TonneKm.Count && res.TonneKm[n] > 0 ? VolumeService.N(res.TonneKm[n]) : "";
                n++;
            }

            // EqRow raises no change notifications, so the grid must be refreshed for the new
            // Volume and TonneKm strings to appear.
            _eqGrid.Items.Refresh();
            // Lays the result out as cumulative minus accepted-before, then the shift adjustment
            // with its sign, then the optional density, haul, coal and classification parts.
            _result.Text = "ĐẤT ĐÁ BÓC NGHIỆM THU " + _cur.PeriodName.ToUpperInvariant() + ": " + VolumeService.N(res.PeriodRock)
                + " m³ = lũy kế " + VolumeService.N(_cur.RockCumulative) + " − đã NT " + VolumeService.N(_cur.RockBefore)
                + (res.Adjustment != 0 ? " " + (res.Adjustment > 0 ? "+" : "−") + " " + VolumeService.N(Math.Abs(res.Adjustment)) + " (ngày lệch)" : "")
                + (res.Density > 0 ? $" · DLgq {res.Density:0.000} t/m³" : "")
                + (res.TonneKm.Sum() > 0 ? " · vận chuyển " + VolumeService.N(res.TonneKm.Sum()) + " tấn.km" : "")
                + (_cur.CoalCumulative > 0 ? " · than " + VolumeService.N(res.PeriodCoal) + " m³" : "")
                + (_cur.Classified ? " · lũy kế chỉ gồm phần trong KH năm" : "");
            // A period volume below -0.5 m³ switches the result to the warning colour. Tiny
            // negatives from rounding stay in the normal colour.
            _result.SetResourceReference(TextBlock.ForegroundProperty, res.PeriodRock < -0.5 ? "Zaldelia.Warn" : "Zaldelia.Ok");
            // Starts from the calculator's warnings and adds the signer warning when it is not
            // empty.
            var warn = res.Warnings.Select(w => "⚠ " + w).ToList();
            // Cảnh báo chữ ký dẫn TCVN 10673:2015 5.2.4.1 — ở đây đổi nhãn sang Điều 9.2 của TT 34/2018.
            var signWarn = _cur.Signers.Warning().Replace("TCVN 10673:2015 5.2.4.1", "Điều 9.2");
            if (signWarn.Length > 0)
            {
                warn.Add("⚠ " + signWarn);
            }

            _status.Text = string.Join("\n", warn);
            // Số liệu trực tiếp cho cửa sổ tham khảo.
            RefCatalog.Publish("lt.nghiemthu", _cur.Name, new[]
            {
                new RefLive("Đất đá bóc nghiệm thu kỳ",
                    VolumeService.N(res.PeriodRock) + " m³",
                    "lũy kế − đã NT ± ngày lệch", null,
                    "TT 34/2018/TT-BCT Điều 11"),
                new RefLive("Ngày đo lệch", $"{res.ShiftDays} ngày", $"±{5} ngày",
                    Math.Abs(res.ShiftDays) <= 5, "TT 34/2018/TT-BCT Điều 11.1"),
                new RefLive("Tổng chia cho thiết bị", VolumeService.N(res.Split.Volumes.Sum()) + " m³",
                    "= khối lượng nghiệm thu",
                    _cur.Equipment.Count == 0 ? null
                        : Math.Abs(res.Split.Volumes.Sum() - Math.Max(res.PeriodRock, 0)) < 1, "TT 34/2018/TT-BCT Điều 13.1"),
            }, res.Warnings);
        }
        catch (InvalidOperationException)
        {
            // form chưa đủ — để người dùng tự điền
        }
        finally
        {
            // Cleared in finally so an exception cannot leave the form stuck with recalculation
            // disabled.
            _busy = false;
        }
    }

    private void Measure()
    {
        // A strict Collect runs first so a bad field is reported before a possibly slow surface
        // measurement.
        if (!Collect(strict: true)) return;
        if (_cur.BaseSurface.Length == 0 || _cur.EndSurface.Length == 0 || _cur.BaseSurface == _cur.EndSurface)
        {
            _status.Text = "Chọn bề mặt đầu năm và bề mặt cuối kỳ (khác nhau).";
            return;
        }

        try
        {
            Cursor = System.Windows.Input.Cursors.Wait;
            // The wait cursor stays on for the measurement. UserException messages are shown as
            // they are, and any other exception is logged with a generic prefix.
            var r = _measure(_cur.BaseSurface, _cur.EndSurface);
            // FillCumulative writes the measured totals into _cur. Load then redisplays them, and
            // AutoBefore and PrevRatio fill the accepted-before and ratio boxes, each ending in
            // its own Recalc.
            AcceptanceService.FillCumulative(_cur, r);
            Load(_cur, _loadedName);
            AutoBefore();
            PrevRatio();
        }
        catch (UserException ex)
        {
            _status.Text = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error("Lỗi đo lũy kế nghiệm thu", ex);
            _status.Text = "Lỗi: " + ex.Message;
        }
        finally
        {
            // Setting the cursor to null returns control of the cursor to the window's default.
            Cursor = null;
        }
    }

    private void AutoBefore()
    {
        // A non-strict Collect first, so AcceptedBefore sees the current site, year and period.
        // The result always replaces whatever was typed in the two accepted-before boxes.
        Collect(false);
        var (r, c) = AcceptanceCalc.AcceptedBefore(_all, _cur);
        _rockBefore.Text = S(r);
        _coalBefore.Text = S(c);
        Recalc();
    }

    private void PrevRatio()
    {
        Collect(false);
        var r = AcceptanceCalc.PreviousRatio(_all, _cur);
        // A typed ratio is overwritten only when a positive previous ratio is found, so a manual
        // value survives when there is no earlier period.
        if (r > 0)
        {
            _ratio.Text = r.ToString("0.####", CultureInfo.InvariantCulture);
        }

        Recalc();
    }

    private void PickZone()
    {
        // The grid's new-row placeholder is not an EqRow, so selecting it gives an empty name and
        // the message below.
        var name = (_eqGrid.SelectedItem as EqRow)?.Name?.Trim() ?? "";
        if (name.Length == 0)
        {
            _status.Text = "Chọn một dòng thiết bị (đã có tên) trước.";
            return;
        }

        // Snapshot mọi giá trị đã nhập rồi đóng dialog để lệnh chọn khu riêng chạy.
        if (!Collect(true)) return;
        if (_cur.BaseSurface.Length == 0 || _cur.EndSurface.Length == 0)
        {
            _status.Text = "Chọn bề mặt đầu năm và cuối kỳ trước.";
            return;
        }

        // Bề mặt đầu kỳ để trống = đo từ ĐẦU NĂM (BaseSurface). Chỉ báo khi bề mặt
        // đầu kỳ dùng để đo trùng bề mặt cuối kỳ.
        var startName = _cur.StartSurface.Length > 0 ? _cur.StartSurface : _cur.BaseSurface;
        // With _start left blank this compares the base surface with the end surface, which
        // Measure also rejects when they are equal.
        if (startName == _cur.EndSurface)
        {
            _status.Text = "Bề mặt đầu kỳ \"" + startName
                + "\" trùng bề mặt cuối kỳ — chọn bề mặt đầu kỳ (hiện trạng cuối kỳ trước) khác, hoặc để trống để đo từ đầu năm.";
            return;
        }

        // Index into the filtered _cur.Equipment list, not the grid row index. With duplicate
        // names the first match wins.
        ZoneRow = _cur.Equipment.FindIndex(e => e.Name == name);
        _action = AcceptanceAction.PickZone;
        // Closes the dialog so the zone polyline can be picked in the drawing. The caller uses
        // ZoneRow and Current to continue.
        DialogResult = true;
    }

    private void NewPeriod()
    {
        Collect(false);
        // True when the current period is the last of the year (4 quarterly, 12 monthly). The next
        // record then moves to the following year, period 1. Otherwise only the period number
        // increases, for example month 3 to month 4.
        bool quarterly = _cur.Period >= (_cur.Quarterly ? 4 : 12);
        // Carries over the site, base surface, signers, board and each equipment's name, bench,
        // zone flag and haul. Measured and statistic values start empty, the end surface is
        // cleared, and the old end surface becomes the new start surface.
        var next = new AcceptanceRecord
        {
            Site = _cur.Site,
            Year = quarterly ? _cur.Year + 1 : _cur.Year,
            Quarterly = _cur.Quarterly,
            Period = quarterly ? 1 : _cur.Period + 1,
            BaseSurface = _cur.BaseSurface,
            EndSurface = "",
            Equipment = _cur.Equipment.Select(e => new AcceptanceEquipment { Name = e.Name, Bench = e.Bench, Separate = e.Separate, HaulKm = e.HaulKm }).ToList(),
            StartSurface = _cur.EndSurface,
            Signers = _cur.Signers with { },
            Board = _cur.Board.Select(b => new SignSlot { Title = b.Title, Name = b.Name }).ToList(),
        };
        // The survey date defaults to the period end, so the new period starts with zero shift
        // days.
        next.MeasureDate = next.PeriodEnd;
        Load(next, null);
        // Load with a null name marks the period as unsaved. AutoBefore then totals the accepted
        // volumes from _all for the new period.
        AutoBefore();
    }

    private void DeletePeriod()
    {
        if (_list.SelectedItem is not AcceptanceRecord r)
        {
            _status.Text = "Chọn kỳ cần xóa trong danh sách.";
            return;
        }
        // Kỳ đã nghiệm thu (khóa) không xóa được qua nút; phải bỏ tick "Đã nghiệm thu" và lưu trước.
        if (r.Locked)
        {
            _status.Text = "Kỳ đã nghiệm thu (khóa) — bỏ tick \"Đã nghiệm thu\", lưu, rồi mới xóa được.";
            return;
        }

        // Asks for confirmation before anything changes in the drawing.
        if (MessageBox.Show(this, "Xóa kỳ \"" + r.Name + "\" khỏi bản vẽ?", "ZALDELIA CAD", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Removes the period from the drawing first, then from _all, then rebuilds the list.
        _delete(r.Name);
        _all.Remove(r);
        RefreshList();
        // Reopens the saved period with the latest end date. If none is left, NewPeriod derives a
        // fresh period from the record still in _cur.
        var last = _all.OrderBy(x => x.PeriodEnd).LastOrDefault();
        if (last != null)
        {
            Load(last.Clone(), last.Name);
        }
        else
        {
            NewPeriod();
        }

        // Written last because the Load or NewPeriod above ends in Recalc, which replaces _status.
        _status.Text = "Đã xóa kỳ \"" + r.Name + "\".";
    }

    /// <summary>Lưu kỳ đang mở. false nếu bị từ chối — ghi vào <see cref="_status"/>.</summary>
    private bool SaveCurrent(bool report)
    {
        // Nothing is saved while any field is invalid. The errors are already in _status.
        if (!Collect(strict: true))
        {
            return false;
        }

        // Updates PeriodRock and PeriodCoal in _cur so the locked-number comparison and the saved
        // record hold current results.
        Recalc();
        var tagged = _all.FirstOrDefault(x => x.Name == _loadedName);
        // The overwrite part is the stored name to replace, or null when the edit must be saved as
        // a new period.
        var (name, overwrite) = AcceptanceCalc.SaveTarget(tagged, _cur);
        _cur.Name = name;
        // Blocks changed figures only when the stored and the edited record are both locked.
        // Unticking the box first allows the edit.
        if (overwrite != null && tagged!.Locked && _cur.Locked
            && !SameNumbers(tagged, _cur))
        {
            _status.Text = "Kỳ đã nghiệm thu (khóa): số liệu không được sửa (Điều 8.4). Bỏ tick \"Đã nghiệm thu\" nếu cần sửa có lý do.";
            return false;
        }

        // Any other period already using the target name blocks the save. The entry being
        // overwritten is excluded.
        var dup = _all.FirstOrDefault(x => x.Name == name && x.Name != overwrite);
        if (dup != null)
        {
            _status.Text = dup.Locked ? "Kỳ \"" + name + "\" đã có và đã nghiệm thu (khóa) — không ghi đè. Chọn kỳ đó trong danh sách nếu cần xem / sửa."
                : "Đã có kỳ tên \"" + name + "\" — đổi công trường / tháng, hoặc chọn kỳ đó trong danh sách để sửa.";
            return false;
        }

        // The callback and _all receive separate clones of _cur, so further edits in the form do
        // not change what was handed over.
        _save(_cur.Clone(), overwrite);
        if (overwrite != null)
        {
            _all.Remove(tagged!);
        }

        _all.Add(_cur.Clone());
        _loadedName = name;
        RefreshList();
        if (report)
        {
            // When a period was loaded but nothing is overwritten (for example, the month was
            // changed), the record is saved under a new name and the old period stays.
            _status.Text = overwrite == null && tagged != null
                ? "Đã lưu thành kỳ mới \"" + name + "\" (kỳ \"" + tagged.Name + "\" giữ nguyên)."
                : "Đã lưu kỳ \"" + name + "\" vào bản vẽ.";
        }

        return true;
    }

    /// <summary>Hai kỳ có cùng số liệu nghiệm thu (sai lệch dưới 0,5 m³).</summary>
    private static bool SameNumbers(AcceptanceRecord a, AcceptanceRecord b)
        => Math.Abs(a.PeriodRock - b.PeriodRock) < 0.5
            && Math.Abs(a.RockCumulative - b.RockCumulative) < 0.5
            && Math.Abs(a.RockBefore - b.RockBefore) < 0.5;

    /// <summary>Xuất Excel nghiệm thu: bảng tính công thức + biên bản in theo form.</summary>
    private void Excel()
    {
        if (!Collect(strict: true))
        {
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title = "Xuất bảng tính + biên bản nghiệm thu",
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = "Nghiệm thu " + new string(_cur.Name.Select(c =>
                System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".xlsx",
        };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Recomputes the result from _cur instead of using the last Recalc, so the workbook
            // matches the values just collected.
            AcceptanceService.WriteExcel(dlg.FileName, _cur, AcceptanceCalc.Compute(_cur), _drawing);
            _status.Text = "Đã lưu " + dlg.FileName;
        }
        catch (Exception ex)
        {
            Log.Error("Lỗi xuất Excel nghiệm thu", ex);
            // Any failure, such as a file locked by another program, is logged and reported, and
            // the dialog stays open.
            _status.Text = "Không lưu được (file đang mở trong Excel?): " + ex.Message;
        }
    }

    private void RefreshList()
    {
        // Prevents the ItemsSource and SelectedItem changes below from triggering Load. Setting
        // ItemsSource to null first forces the list to rebuild.
        _busy = true;
        _list.ItemsSource = null;
        _list.ItemsSource = _all.OrderBy(r => r.Site).ThenBy(r => r.PeriodEnd).ToList();
        _list.DisplayMemberPath = "Name";
        _list.SelectedItem = _all.FirstOrDefault(x => x.Name == _loadedName);
        _busy = false;
    }

    // ---------------------------------------------------------------- widgets

    private DataGrid NewGrid<T>(ObservableCollection<T> src, bool add)
    {
        var g = new DataGrid
        {
            ItemsSource = src,
            AutoGenerateColumns = false,
            CanUserAddRows = add,
            CanUserDeleteRows = add,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // Recalc is queued at Background priority because the edited value reaches the row object
        // only after these events. Running it immediately would read the old cell value.
        g.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(Recalc), System.Windows.Threading.DispatcherPriority.Background);
        g.RowEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(Recalc), System.Windows.Threading.DispatcherPriority.Background);
        return g;
    }

    /// <summary>Cột Binding có tooltip hiện trên ô tiêu đề.</summary>
    private static void Col(DataGrid g, string h, string p, double w, bool ro = false, string? tip = null)
        => g.Columns.Add(new DataGridTextColumn
        {
            Header = Head(h, tip),
            IsReadOnly = ro,
            Binding = new System.Windows.Data.Binding(p) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus, Mode = ro ? System.Windows.Data.BindingMode.OneWay : System.Windows.Data.BindingMode.TwoWay },
            Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star),
        });

    /// <summary>
    /// Header text wraps, so long column titles fit narrow widths and carry their tooltip.
    /// </summary>
    private static TextBlock Head(string h, string? tip)
        => new() { Text = h, ToolTip = tip, TextWrapping = TextWrapping.Wrap };

    private static TextBox Box(double w)
        => new() { Width = w, Margin = new Thickness(0, 2, 0, 2) };

    private static TextBlock Sec(string t)
    {
        var tb = new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap };
        tb.SetResourceReference(StyleProperty, "Zaldelia.Section");
        return tb;
    }

    /// <summary>
    /// The default NaN width means auto-size. Pass a number to line labels up in a column.
    /// </summary>
    private static TextBlock Lbl(string t, double w = double.NaN)
    {
        var tb = new TextBlock { Text = t, VerticalAlignment = VerticalAlignment.Center, Width = w };
        tb.SetResourceReference(StyleProperty, "Zaldelia.Label");
        return tb;
    }

    private static TextBlock Hint(string t)
    {
        var tb = new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 700 };
        tb.SetResourceReference(StyleProperty, "Zaldelia.Hint");
        return tb;
    }

    /// <summary>
    /// A WrapPanel lets a long row of fields wrap onto the next line on narrower windows.
    /// </summary>
    private static WrapPanel Row(params UIElement[] items)
    {
        var p = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        foreach (var i in items)
        {
            p.Children.Add(i);
        }

        return p;
    }

    private static Button Btn(string text, Action click, bool primary = false)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(8, 2, 0, 2) };
        if (primary)
        {
            b.SetResourceReference(StyleProperty, "Zaldelia.Primary");
        }

        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Values within 1e-9 of zero show as an empty string. Others get at most one decimal, for
    /// example 26500.46 becomes "26500.5".
    /// </summary>
    private static string S(double v) => Math.Abs(v) < 1e-9 ? "" : v.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Số nhập vào (đơn vị m³ / t). <paramref name="grouping"/> true: khối lượng → chấp nhận
    /// nhóm ngàn "29.476" = 29 476 m³. false: tỷ lệ/thể trọng → dấu chấm là
    /// dấu thập phân ("0.35" không được hiểu là tỷ lệ 35 000%).
    /// </summary>
    private static double Num(string? s, string what, List<string> err, bool grouping = true)
    {
        // Space characters are removed first, so "29 476" parses as 29476.
        var v = (s ?? "").Trim().Replace(" ", "").Replace(" ", "");
        if (v.Length == 0)
        {
            return 0;
        }

        // With grouping on, "29.476" or "1,234,567" lose their separators and become 29476 and
        // 1234567. "29.47" does not match, because each group needs exactly three digits, so it
        // stays a decimal.
        if (grouping && Regex.IsMatch(v, @"^\d{1,3}([.,]\d{3})+$"))
        {
            v = v.Replace(".", "").Replace(",", "");
        }

        // Commas become decimal points, so "0,35" reads as 0.35. Negative numbers and unparseable
        // text are rejected.
        if (double.TryParse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && x >= 0)
        {
            return x;
        }

        // Returns 0 after recording the error, so the caller can keep computing while a strict
        // Collect reports the error.
        err.Add(what + ": \"" + s + "\" không phải số ≥ 0");
        return 0;
    }

    /// <summary>
    /// Cells are held as strings so invalid input stays visible until Collect reports it. There are
    /// no change notifications, which is why Recalc calls Items.Refresh. ZoneHandle has no column
    /// and only passes through from Load to Collect.
    /// </summary>
    public sealed class EqRow
    {
        public string Name { get; set; } = "";
        public string Bench { get; set; } = "";
        public bool Separate { get; set; }
        public string Measured { get; set; } = "";
        public string Statistic { get; set; } = "";
        public string Haul { get; set; } = "";
        public string Volume { get; set; } = "";
        public string TonneKm { get; set; } = "";
        public string ZoneHandle { get; set; } = "";
    }

    /// <summary>
    /// Rock grid row. Cumulative and density stay text until Collect parses them, with density read
    /// without thousands grouping.
    /// </summary>
    public sealed class RockRow
    {
        public string Name { get; set; } = "";
        public string Cumulative { get; set; } = "";
        public string Density { get; set; } = "";
    }
}
