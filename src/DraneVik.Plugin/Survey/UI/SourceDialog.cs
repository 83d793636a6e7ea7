/*
 * Shows a modal WPF window that loads every field book stored in the drawing as a working clone,
 * lists its stations and its shots grouped by target, and turns each cell edit into an appended
 * edit record instead of changing the stored book. Station coordinates go instead into a
 * session-only overlay on the control-point catalog. Recompute builds a plan from the working
 * books plus that overlay and fills the preview against the XY and Z thresholds. Apply writes the
 * overlay and the new edits, rebuilds the plan from the saved drawing, moves the points and
 * reloads. The _loading flag mutes grid handlers during programmatic refills, and _savedEdits
 * marks which edits are still pending.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using Polyfills;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Printing;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.UI;
using Autodesk.AutoCAD.ApplicationServices;
using ADB = Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>
/// Nguồn đo của cos (ZALDELIA_TD_NGUONDO): sổ đo lưu trong bản vẽ, sửa ngược trạm / lần ngắm
/// (cao máy, cao gương, PvĐH, toạ độ trạm, số đo, trả số gốc), xem trước tính lại
/// (ΔXY, ΔZ, ngưỡng), áp dụng (dời điểm, U hoàn tác), nhật ký sửa (lưu trong sổ, xuất Excel).
/// </summary>
public sealed class SourceDialog : Window
{
    /// <summary>
    /// All numbers shown or parsed here use the invariant culture, so thresholds and coordinates
    /// always use '.' as the decimal separator, whatever the locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly Document _doc;
    /// <summary>
    /// When non-null, this is passed to every BuildPlan call, so recompute and apply only consider
    /// these objects; null means the whole drawing, and the summary adds "(vùng chọn)" only in the
    /// non-null case.
    /// </summary>
    private readonly IReadOnlyCollection<ADB.ObjectId>? _scope;
    private readonly DataGrid _bookGrid;
    private readonly DataGrid _stGrid, _shGrid, _pvGrid;
    private readonly TabItem _tabStations, _tabShots, _tabPreview, _tabLog;
    private readonly TabControl _tabs = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _status = DlgUtil.Error();
    private readonly TextBlock _summary = DialogKit.Hint("");
    private readonly CheckBox _onlyChanged = new() { Content = "Chỉ hiện điểm thay đổi / không tính được", IsChecked = true, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly CheckBox _restoreHand = new()
    {
        Content = "Điểm đã dời tay: trả về vị trí đo", Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
        ToolTip = "Mặc định giữ chỗ người dùng đã kéo (tô tím). Tick để đưa về đúng vị trí tính từ số đo."
    };
    private readonly CheckBox _auto = new() { Content = "Bản vẽ này: trạm đổi thì tự tính lại không hỏi", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _maxXY = new() { Width = 60, Margin = new Thickness(4, 0, 12, 0) };
    private readonly TextBox _maxZ = new() { Width = 60, Margin = new Thickness(4, 0, 12, 0) };
    /// <summary>
    /// Catalog snapshot taken at Reload; edits never change it, they go to _catEdits, and Catalog()
    /// merges the two.
    /// </summary>
    private List<ControlPoint> _catalog = [];
    /// <summary>
    /// Keyed by trimmed station name and compared case-insensitively, so "st1" and "ST1" share one
    /// entry; Reload clears it, so it only ever holds unapplied coordinate changes.
    /// </summary>
    private readonly Dictionary<string, ControlPoint> _catEdits = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Book id to a clone of the stored book; edits are appended to the clone's Edits list, and the
    /// stored book changes only when Apply saves it.
    /// </summary>
    private readonly Dictionary<string, SourceBook> _work = [];
    /// <summary>
    /// Edit count each book had when it was loaded; edits at or beyond this index are pending.
    /// Example: loaded with 3 edits, user adds 2, Edits.Count is 5 and 2 are pending.
    /// </summary>
    private readonly Dictionary<string, int> _savedEdits = [];
    /// <summary>
    /// Linked cos points collected at Reload; used for per-station and per-shot point counts, for
    /// FocusPoint lookups and for clearing links in DeleteBook.
    /// </summary>
    private List<LinkedPoint> _links = [];
    private SourceBook? _cur;
    /// <summary>
    /// Last computed plan; Changed and Reload set it to null so Apply and export recompute rather
    /// than use a stale preview.
    /// </summary>
    private SourcePlan? _plan;
    /// <summary>
    /// True while grids are refilled in code; selection and edit callbacks return early on it,
    /// which stops refill loops and stops bindings from recording spurious edits.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set only by SelfTest; it skips the close and threshold confirmations so the test runs
    /// without a user.
    /// </summary>
    private bool _selfTest;
    private readonly ObservableCollection<SourceBookRow> _books = [];
    private readonly ObservableCollection<SourceStationRow> _stations = [];
    private readonly ObservableCollection<SourceShotRow> _shots = [];
    private readonly ObservableCollection<SourcePreviewRow> _preview = [];
    private readonly ObservableCollection<SourceLogRow> _log = [];

    /// <summary>
    /// Fields are all assigned before Reload at the end, because Reload reads _doc and fills every
    /// grid built here.
    /// </summary>
    private SourceDialog(Document doc, IReadOnlyCollection<ADB.ObjectId>? scope)
    {
        DialogKit.ApplyTheme(this, "Nguồn đo điểm cos", 1220);
        SizeToContent = SizeToContent.Manual;
        Height = 780;
        MinWidth = 960;
        ResizeMode = ResizeMode.CanResize;
        _doc = doc;
        _scope = scope;

        // A width of 0 in these tuples makes the column star-sized and take the remaining width
        // (see RoGrid).
        _bookGrid = RoGrid(_books, true,
            ("SỔ ĐO", nameof(SourceBookRow.Name), 0), ("ĐỊNH DẠNG", nameof(SourceBookRow.Format), 90),
            ("LƯU NGÀY", nameof(SourceBookRow.Date), 120), ("NGƯỜI LƯU", nameof(SourceBookRow.By), 90),
            ("TRẠM", nameof(SourceBookRow.Stations), 50), ("LẦN NGẮM", nameof(SourceBookRow.Shots), 70), ("ĐIỂM COS", nameof(SourceBookRow.Points), 70));
        _bookGrid.Height = 130;
        // Select sets SelectedItem itself under _loading, so without this check the handler would
        // call Select again for the same book.
        _bookGrid.SelectionChanged += (_, _) => Safe(() =>
        {
            if (!_loading && _bookGrid.SelectedItem is SourceBookRow r) Select(r.Book.Id);
        });
        // Editable columns bind TwoWay with a LostFocus trigger, so typed text reaches the row
        // object only when the cell loses focus or the row commits; Recompute, Apply and Revert
        // commit the rows first for this reason.
        _stGrid = new DataGrid { ItemsSource = _stations, AutoGenerateColumns = false, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column };
        Col(_stGrid, "TRẠM", nameof(SourceStationRow.Name), 70, false);
        Col(_stGrid, "X (BẮC)", nameof(SourceStationRow.X), 100, false);
        Col(_stGrid, "Y (ĐÔNG)", nameof(SourceStationRow.Y), 100, false);
        Col(_stGrid, "H", nameof(SourceStationRow.H), 70, false);
        Col(_stGrid, "TOẠ ĐỘ LẤY TỪ", nameof(SourceStationRow.CoordSource), 100, true);
        Col(_stGrid, "CAO MÁY", nameof(SourceStationRow.HI), 60, false);
        Col(_stGrid, "ĐIỂM ĐỊNH HƯỚNG", nameof(SourceStationRow.Backsight), 90, false);
        Col(_stGrid, "PHƯƠNG VỊ ĐH (tệp)", nameof(SourceStationRow.BacksightAz), 110, false);
        CheckCol(_stGrid, "ĐH THEO TOẠ ĐỘ", nameof(SourceStationRow.ByCoords), 95);
        Col(_stGrid, "ω", nameof(SourceStationRow.Omega), 90, true);
        Col(_stGrid, "CÁCH ĐỊNH HƯỚNG", nameof(SourceStationRow.How), 170, true);
        Col(_stGrid, "ĐIỂM COS", nameof(SourceStationRow.Points), 60, true);
        Col(_stGrid, "ĐÃ SỬA", nameof(SourceStationRow.Edited), 0, true);
        // Picking a station refills the shots list, except while FillStations is rebuilding the
        // rows.
        _stGrid.SelectionChanged += (_, _) => Safe(() => { if (!_loading) FillShots(); });
        _shGrid = new DataGrid { ItemsSource = _shots, AutoGenerateColumns = false, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column };
        Col(_shGrid, "ĐIỂM", nameof(SourceShotRow.Target), 80, false);
        Col(_shGrid, "LOẠI", nameof(SourceShotRow.Kind), 80, true);
        Col(_shGrid, "Hz", nameof(SourceShotRow.Hz), 95, true);
        Col(_shGrid, "V (THIÊN ĐỈNH)", nameof(SourceShotRow.V), 95, true);
        Col(_shGrid, "S NGHIÊNG", nameof(SourceShotRow.SD), 75, true);
        Col(_shGrid, "SỐ LẦN", nameof(SourceShotRow.Count), 55, true);
        Col(_shGrid, "CAO GƯƠNG", nameof(SourceShotRow.TH), 70, false);
        Col(_shGrid, "MÃ", nameof(SourceShotRow.Code), 70, false);
        CheckCol(_shGrid, "BỎ", nameof(SourceShotRow.Off), 40);
        Col(_shGrid, "ĐIỂM COS", nameof(SourceShotRow.Cos), 90, true);
        Col(_shGrid, "ĐÃ SỬA", nameof(SourceShotRow.Edited), 0, true);
        _pvGrid = RoGrid(_preview, true,
            ("ĐIỂM", nameof(SourcePreviewRow.Name), 70), ("TRẠM", nameof(SourcePreviewRow.Station), 60), ("SỔ", nameof(SourcePreviewRow.Book), 100),
            ("X CŨ", nameof(SourcePreviewRow.OldX), 95), ("Y CŨ", nameof(SourcePreviewRow.OldY), 95), ("Z CŨ", nameof(SourcePreviewRow.OldZ), 65),
            ("X MỚI", nameof(SourcePreviewRow.NewX), 95), ("Y MỚI", nameof(SourcePreviewRow.NewY), 95), ("Z MỚI", nameof(SourcePreviewRow.NewZ), 65),
            ("ΔXY", nameof(SourcePreviewRow.DXY), 60), ("ΔZ", nameof(SourcePreviewRow.DZ), 60), ("GHI CHÚ", nameof(SourcePreviewRow.Note), 0));
        // A preview row whose Warn is true gets its text drawn in the theme warning brush, or
        // orange if that resource is missing.
        var warnRed = new Style(typeof(TextBlock));
        var warnTrigger = new DataTrigger { Binding = new Binding(nameof(SourcePreviewRow.Warn)), Value = true };
        warnTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, TryFindResource("Zaldelia.Warn") ?? Brushes.Orange));
        warnRed.Triggers.Add(warnTrigger);
        // RoGrid creates only text columns, so every preview column gets the warning style.
        foreach (var c in _pvGrid.Columns.OfType<DataGridTextColumn>()) c.ElementStyle = warnRed;
        _pvGrid.MouseDoubleClick += (_, _) => Safe(ZoomTo);
        // Toggling the filter only re-filters the existing plan; it does not recompute.
        _onlyChanged.Checked += (_, _) => FillPreview();
        _onlyChanged.Unchecked += (_, _) => FillPreview();
        var logGrid = RoGrid(_log, true, ("THỜI GIAN", nameof(SourceLogRow.At), 120), ("NGƯỜI", nameof(SourceLogRow.By), 90), ("NỘI DUNG", nameof(SourceLogRow.Text), 0));

        var cosTab = new DockPanel();
        var stNote = DialogKit.Hint("Toạ độ trạm sửa ở đây ghi vào danh mục mốc (bình sai, sửa mốc cũng ghi vào đó). Cao máy, điểm / phương vị định hướng ghi thành lần sửa — sổ gốc giữ nguyên. Tệp ghi phương vị định hướng thì đổi toạ độ trạm chỉ tịnh tiến; tick \"ĐH theo toạ độ\" để tính phương vị từ toạ độ điểm định hướng.");
        DockPanel.SetDock(stNote, Dock.Top);
        cosTab.Children.Add(stNote);
        cosTab.Children.Add(_stGrid);
        _tabStations = new TabItem { Header = "Trạm", Content = cosTab };

        var shotTab = new DockPanel();
        var shNote = DialogKit.Hint("Các lần ngắm của trạm đang chọn ở thẻ Trạm (gộp theo điểm: thuận / đảo, nhiều lần đo). Sửa tên điểm, cao gương, mã; tick BỎ lần ngắm hỏng.");
        DockPanel.SetDock(shNote, Dock.Top);
        shotTab.Children.Add(shNote);
        shotTab.Children.Add(_shGrid);
        _tabShots = new TabItem { Header = "Lần ngắm", Content = shotTab };

        var opts = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        opts.Children.Add(_onlyChanged);
        opts.Children.Add(_restoreHand);
        opts.Children.Add(DialogKit.Label("Cảnh báo ΔXY >"));
        opts.Children.Add(_maxXY);
        opts.Children.Add(DialogKit.Label("m, ΔZ >"));
        opts.Children.Add(_maxZ);
        opts.Children.Add(DialogKit.Label("m   "));
        opts.Children.Add(_auto);
        var pvTab = new DockPanel();
        DockPanel.SetDock(opts, Dock.Top);
        DockPanel.SetDock(_summary, Dock.Top);
        pvTab.Children.Add(opts);
        pvTab.Children.Add(_summary);
        pvTab.Children.Add(_pvGrid);
        _tabPreview = new TabItem { Header = "Xem trước tính lại", Content = pvTab };
        _tabLog = new TabItem { Header = "Nhật ký", Content = logGrid };

        _tabs.Items.Add(_tabStations);
        _tabs.Items.Add(_tabShots);
        _tabs.Items.Add(_tabPreview);
        _tabs.Items.Add(_tabLog);

        // Nút
        var manageBar = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        manageBar.Children.Add(Btn("Xóa sổ khỏi bản vẽ…", DeleteBook, "Xóa sổ đang chọn; điểm cos của sổ giữ nguyên vị trí, thành điểm không có nguồn đo."));
        manageBar.Children.Add(Btn("Trả số gốc (dòng đang chọn)", Revert, "Bỏ các sửa của trạm / lần ngắm đang chọn — trở lại số trong sổ gốc (toạ độ trạm: trở lại danh mục mốc lúc mở hộp)."));

        var (ok, _, okRow) = DlgUtil.Buttons("Áp dụng");
        okRow.Children.RemoveAt(1);
        // With IsDefault off, pressing Enter while typing in a grid cell does not fire Apply.
        ok.IsDefault = false;
        ok.Click += (_, _) => Safe(Apply);
        ok.ToolTip = "Ghi các sửa (danh mục mốc + sổ), dời điểm cos theo kết quả tính lại — một lần U hoàn tác.";
        var recalc = Btn("Tính lại / xem trước", Recompute, "Tính lại toạ độ, cao độ điểm cos theo sổ + các sửa + danh mục mốc hiện tại; chưa đổi bản vẽ.");
        var excel = Btn("Xuất Excel…", ExportExcel, "Bảng tính lại (cũ → mới, Δ, ghi chú), trạm, nhật ký, căn cứ.");
        var close = new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(6, 0, 0, 0) };
        // Inserting at 0, 1 and 2 puts the reference, recompute and export buttons before Apply;
        // Close goes at the end.
        okRow.Children.Insert(0, ReferenceWindow.Button(ReferenceWindow.Attach(this, "td.nguondo")));
        okRow.Children.Insert(1, recalc);
        okRow.Children.Insert(2, excel);
        okRow.Children.Add(close);

        var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(okRow, Dock.Right);
        bottom.Children.Add(okRow);
        bottom.Children.Add(_status);

        var top = new StackPanel();
        top.Children.Add(DialogKit.Section("SỔ ĐO LƯU TRONG BẢN VẼ"));
        top.Children.Add(_bookGrid);
        top.Children.Add(manageBar);

        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(bottom);
        root.Children.Add(_tabs);
        Content = root;

        // Closing with pending edits asks first; answering no cancels the close and keeps the
        // edits.
        Closing += (_, e) =>
        {
            if (!_selfTest && Pending() && !Dialogs.Ask("Có sửa chưa áp dụng. Đóng và bỏ các sửa này?")) e.Cancel = true;
        };
        // Thresholds and the auto-recompute flag come from the drawing's stored settings; only
        // SaveSettings, called from Apply, writes them back.
        var s = SourceStore.Settings(doc.Database);
        _maxXY.Text = s.MaxXY.ToString("0.###", Inv);
        _maxZ.Text = s.MaxZ.ToString("0.###", Inv);
        _auto.IsChecked = s.AutoRecalc;
        Reload();
    }

    /// <summary>
    /// FocusPoint runs first and ends on the shots tab; when preview is true, Recompute then
    /// switches to the preview tab, so the dialog opens there.
    /// </summary>
    public static void Show(Document doc, ADB.ObjectId? focus = null, bool preview = false, IReadOnlyCollection<ADB.ObjectId>? scope = null)
    {
        var dialog = new SourceDialog(doc, scope);
        if (focus is ADB.ObjectId id) dialog.FocusPoint(id);
        if (preview) { dialog.Recompute(); dialog._tabs.SelectedItem = dialog._tabPreview; }
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dialog);
    }

    // ---------------------------------------------------------------- Tự kiểm

    /// <summary>
    /// Dựng hộp ngoài màn hình (bản vẽ có sổ nguồn đo): mở, chọn sổ + trạm + lần ngắm,
    /// sửa cao máy / cao gương, tính lại, áp dụng (dời điểm), xuất Excel, trả số gốc.
    /// Trả về (đạt, nội dung) theo từng bước.
    /// </summary>
    internal static List<(bool Ok, string Text)> SelfTest(Document doc, string excelPath)
    {
        // Runs the dialog's real edit, recompute, apply, export and revert paths on a window that
        // is never shown, and returns one pass flag and message per step.
        var r = new List<(bool, string)>();
        var dialog = new SourceDialog(doc, null) { _selfTest = true };
        // Dựng bố cục trên hộp ngoài màn hình — không qua ShowDialog.
        ((FrameworkElement)dialog.Content).ApplyTemplate();
        ((FrameworkElement)dialog.Content).Measure(new Size(1220, 780));
        ((FrameworkElement)dialog.Content).Arrange(new Rect(0, 0, 1220, 780));
        ((FrameworkElement)dialog.Content).UpdateLayout();
        // Layout is measured and arranged by hand because ShowDialog is never called; the first
        // check only needs a book and stations after Reload.
        r.Add((dialog._books.Count > 0 && dialog._stations.Count > 0,
            $"dựng hộp: {dialog._books.Count} sổ, thẻ Trạm {dialog._stations.Count} trạm (sổ {dialog._cur?.Name}), bố cục {((FrameworkElement)dialog.Content).DesiredSize.Width:0}×{((FrameworkElement)dialog.Content).DesiredSize.Height:0}"));
        if (dialog._cur is null || dialog._stations.Count == 0) { dialog.Close(); return r; }
        // Chọn sổ có trạm có cao máy, cao độ và điểm cos
        foreach (var b in dialog._books.ToList())
        {
            dialog.Select(b.Book.Id);
            // Stops at the first book with a station that has linked points, a numeric HI and a
            // non-empty H; if none qualifies, the last book stays selected and the station check
            // below fails.
            if (dialog._stations.Any(s => s.Points > 0 && AdjustFile.Num(s.HI, out _) && s.H.Length > 0)) break;
        }
        var st = dialog._stations.Where(s => s.Points > 0 && AdjustFile.Num(s.HI, out _) && s.H.Length > 0)
            .OrderByDescending(s => s.Points).FirstOrDefault();
        if (st is null) { r.Add((false, "không có trạm có cao độ + điểm cos để thử sửa")); dialog.Close(); return r; }
        dialog._stGrid.SelectedItem = st;
        dialog.FillShots();
        var sh = dialog._shots.FirstOrDefault(s => s.Cos == "có" && AdjustFile.Num(s.TH, out _));
        r.Add((sh is not null, $"thẻ Lần ngắm trạm {st.Name}: {dialog._shots.Count} điểm" + (sh is null ? "" : $", thử điểm {sh.Target}")));
        if (sh is null) { dialog.Close(); return r; }
        // The linked point for the chosen shot, captured before any edit so its Z and X can be
        // compared after apply and after revert.
        var before = dialog._links.First(l => l.Link.BookId == dialog._cur.Id && l.Link.Setup == sh.Setup
            && SourceBook.Same(l.Link.Target, sh.Key));
        AdjustFile.Num(st.HI, out var hi0); AdjustFile.Num(sh.TH, out var th0);
        var bookId = dialog._cur.Id; var setup = st.Setup;
        // 1) Sửa cao máy + cao gương → xem trước ΔZ đúng −0,10.
        st.HI = (hi0 + 0.1).ToString("0.###", Inv);
        sh.TH = (th0 + 0.2).ToString("0.###", Inv);
        // The check expects the two assignments to leave exactly two pending edits, that is
        // Edits.Count minus the saved baseline equals 2.
        r.Add((dialog.Pending() && dialog._cur.Edits.Count - dialog._savedEdits[dialog._cur.Id] == 2,
            $"gõ cao máy {hi0:0.###} → {hi0 + 0.1:0.###}, cao gương {th0:0.###} → {th0 + 0.2:0.###}: 2 lần sửa chờ áp dụng"));
        dialog.Recompute();
        var row = dialog._preview.FirstOrDefault(p => p.Item.P.Id == before.Id);
        r.Add((row is not null && Math.Abs(row.Item.C.DZ!.Value + 0.1) < 1e-6,
            $"xem trước: {dialog._preview.Count} dòng; điểm {sh.Target} ΔZ = {row?.DZ} (đúng −0,100)"));
        dialog.Apply();
        // Reads the point back from the drawing by its id to confirm that Apply really moved it.
        var after = SourceService.Collect(doc.Database, [before.Id], out _, out _).Single();
        r.Add((Math.Abs(after.Z - before.Z + 0.1) < 1e-6 && !dialog.Pending(),
            $"áp dụng: Z {before.Z:0.000} → {after.Z:0.000}; {dialog._status.Text}"));
        // Apply ends with Reload, which sets _plan to null, so this falls back to a plan built
        // fresh from the saved drawing and catalog.
        SourceExcel.Write(excelPath, dialog._plan ?? SourceService.BuildPlan(doc.Database, null, SurveyStore.ListPoints(doc.Database), null), dialog.Thresholds(), []);
        r.Add((File.Exists(excelPath) && new FileInfo(excelPath).Length > 0,
            $"xuất Excel {Path.GetFileName(excelPath)}: {new FileInfo(excelPath).Length} byte"));
        // 2) Trả từng loại sửa về số gốc → điểm trở lại đúng vị trí tính
        dialog.Select(bookId);
        dialog.FillStations(setup);
        dialog._tabs.SelectedItem = dialog._tabStations; dialog.Revert();
        dialog.FillShots(sh.Key);
        dialog._tabs.SelectedItem = dialog._tabShots; dialog.Revert();
        dialog.Recompute(); dialog.Apply();
        var back = SourceService.Collect(doc.Database, [before.Id], out _, out _).Single();
        r.Add((Math.Abs(back.Z - before.Z) < 1e-6 && Math.Abs(back.X - before.X) < 1e-6,
            $"trả số gốc + áp dụng: Z về {back.Z:0.000} (ban đầu {before.Z:0.000})"));
        // Expect at least 6 rows: 2 typed edits, 2 revert edits (HI, then TH) and one log entry
        // written by each of the two Apply calls.
        dialog.FillLog();
        r.Add((dialog._log.Count >= 6, $"nhật ký: {dialog._log.Count} dòng, mới nhất \"{dialog._log.FirstOrDefault()?.Text}\""));
        dialog.Close();
        return r;
    }

    // ---------------------------------------------------------------- Dựng bố cục

    private static DataGrid RoGrid<T>(ObservableCollection<T> rows, bool ro, params (string Header, string Path, double W)[] cols)
    {
        // Grid for display lists: ro sets IsReadOnly, a width of 0 or less gives a star column,
        // and only one row can be selected.
        var g = new DataGrid { ItemsSource = rows, AutoGenerateColumns = false, IsReadOnly = ro, CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Single };
        foreach (var (h, p, w) in cols)
            g.Columns.Add(new DataGridTextColumn { Header = h, Binding = new Binding(p), Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star) });
        return g;
    }

    /// <summary>
    /// Read-only columns bind OneWay, so computed row properties need no setter; editable ones bind
    /// TwoWay and update the row on LostFocus.
    /// </summary>
    private static void Col(DataGrid g, string h, string p, double w, bool ro = false) => g.Columns.Add(new DataGridTextColumn
    {
        Header = h, IsReadOnly = ro, Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star),
        Binding = new Binding(p) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus, Mode = ro ? BindingMode.OneWay : BindingMode.TwoWay }
    });

    /// <summary>
    /// Checkbox template column; the PropertyChanged trigger sends a tick to the row at once,
    /// without leaving the cell.
    /// </summary>
    private static void CheckCol(DataGrid g, string h, string p, double w)
    {
        var fe = new FrameworkElementFactory(typeof(CheckBox));
        fe.SetBinding(ToggleButton.IsCheckedProperty, new Binding(p) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        fe.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        fe.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        g.Columns.Add(new DataGridTemplateColumn { Header = h, Width = w, CellTemplate = new DataTemplate { VisualTree = fe } });
    }

    /// <summary>
    /// Every button and grid handler runs through this wrapper; any exception except
    /// OutOfMemoryException is logged and shown in the status line, so it does not escape into the
    /// host.
    /// </summary>
    private void Safe(Action body)
    {
        try { body(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Log.Error("Nguồn đo: lỗi thao tác hộp thoại", ex); Say("Lỗi: " + ex.Message); }
    }
    private Button Btn(string text, Action click, string? tip = null)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 4), ToolTip = tip };
        b.Click += (_, _) => Safe(click);
        return b;
    }
    private void Say(string s) => _status.Text = s;
    /// <summary>
    /// Null gives an empty cell; otherwise three decimals by default, in the invariant culture.
    /// </summary>
    private static string F(double? v, string fmt = "0.000") => v?.ToString(fmt, Inv) ?? "";

    // ---------------------------------------------------------------- Nạp dữ liệu

    private void Reload(string? keep = null)
    {
        keep ??= _cur?.Id;
        var db = _doc.Database;
        _catalog = SurveyStore.ListPoints(db);
        _catEdits.Clear();
        _work.Clear();
        _savedEdits.Clear();
        // Each stored book is cloned so edits never touch the store's objects, and its current
        // edit count becomes the pending baseline.
        foreach (var b in SourceStore.List(db)) { _work[b.Id] = b.Clone(); _savedEdits[b.Id] = b.Edits.Count; }
        _links = SourceService.Collect(db, null, out var copies, out var orphans);
        // The book list is refilled under _loading, so adding rows does not call Select once per
        // row.
        _loading = true;
        _books.Clear();
        foreach (var b in _work.Values)
            _books.Add(new SourceBookRow(b, b.Name, b.Format, b.ImportedAt.ToString("dd/MM/yyyy HH:mm"), b.ImportedBy, b.Stations, b.Shots,
                _links.Count(l => l.Link.BookId == b.Id)));
        _loading = false;
        _plan = null;
        _preview.Clear();
        _summary.Text = "";
        if (_books.Count == 0)
        {
            Say("Bản vẽ chưa có sổ nguồn đo. Mở Sổ đo (ZALDELIA_TD_SODO) → \"Vẽ điểm cos (lưu nguồn đo)\", hoặc Nhập điểm máy đo bằng tệp GSI / IDX / SDR…"
                + (orphans > 0 ? $" Có {orphans} điểm cos không có nguồn đo (nhập từ tệp toạ độ) — để nguyên, gắn nguồn bằng ZALDELIA_TD_GANNGUON nếu có sổ của đợt đo đó." : ""));
            _cur = null; _stations.Clear(); _shots.Clear(); _log.Clear();
            return;
        }
        Say($"{_books.Count} sổ, {_links.Count} điểm cos có nguồn đo" + (orphans > 0 ? $", {orphans} điểm cos không có nguồn đo (để nguyên)" : "")
            + (copies > 0 ? $", {copies} bản sao (sẽ thành điểm thường)" : "") + ".");
        // Falls back to the first book when the kept id is gone, for example after DeleteBook.
        Select(keep is not null && _work.ContainsKey(keep) ? keep : _books[0].Book.Id);
    }

    /// <summary>
    /// An unknown id is ignored; otherwise the book becomes current, its row is selected without
    /// re-entering this method, and stations and log are rebuilt.
    /// </summary>
    private void Select(string id)
    {
        if (!_work.TryGetValue(id, out var b)) return;
        _cur = b;
        _loading = true;
        _bookGrid.SelectedItem = _books.FirstOrDefault(r => r.Book.Id == id);
        _loading = false;
        FillStations();
        FillLog();
    }

    /// <summary>Danh mục mốc (+ sửa chưa lưu trong phiên này của hộp).</summary>
    private List<ControlPoint> Catalog()
    {
        var list = _catalog.Where(c => !_catEdits.ContainsKey(c.Name.Trim())).ToList();
        list.AddRange(_catEdits.Values);
        return list;
    }

    /// <summary>
    /// Overlay first, then the catalog by trimmed case-insensitive name; null means the station's
    /// coordinates come from the book file.
    /// </summary>
    private ControlPoint? CatalogPoint(string name)
        => _catEdits.TryGetValue(name.Trim(), out var e) ? e : _catalog.FirstOrDefault(c => string.Equals(c.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// select is a station index; null keeps the current selection. Rows come from the working book
    /// (original plus all edits), but X, Y and H prefer the catalog or overlay point, matching what
    /// the computation uses.
    /// </summary>
    private void FillStations(int? select = null)
    {
        if (_cur is null) return;
        var sel = select ?? _stGrid.SelectedIndex;
        // The computation uses the current book with its edits and the merged catalog, so the ω
        // and orientation columns reflect unapplied changes too.
        var working = SourceRecalc.Working(_cur.Original(), _cur.Edits, out _);
        var comp = SourceService.Compute(_cur, Catalog());
        _loading = true;
        _stations.Clear();
        for (var i = 0; i < working.Stations.Count; i++)
        {
            var st = working.Stations[i];
            var cat = CatalogPoint(st.Name);
            // Orientations line up with stations by index; a missing one shows "—" for ω and an
            // empty method.
            var ori = comp.Result.Orientations.Count > i ? comp.Result.Orientations[i] : null;
            _stations.Add(new SourceStationRow(this, i)
            {
                _name = st.Name, _x = cat is not null ? F(cat.N) : F(st.N), _y = cat is not null ? F(cat.E) : F(st.E),
                _h = cat?.H is { } ch ? F(ch) : F(st.H), _hi = F(st.HI, "0.###"), _bs = st.Backsight,
                _az = st.BacksightAz is { } a ? Angle.ToDotted(a, 1) : "",
                _byCoords = _cur.Edited(i, "", "DHTheoToaDo") == "1",
                CoordSource = cat is not null ? (_catEdits.ContainsKey(st.Name.Trim()) ? "danh mục (đang sửa)" : "danh mục mốc")
                    : st.N is not null ? "trong tệp" : "CHƯA CÓ",
                Omega = ori?.Omega is { } o ? Angle.ToDms(o, 1) : "—",
                How = ori is null ? "" : ori.Source + (ori.SpreadSec is > 0 and var sp ? $" (phân tán {sp:0.0}\")" : ""),
                Points = _links.Count(l => l.Link.BookId == _cur.Id && l.Link.Setup == i),
                Edited = string.Join(", ", _cur.Edits.Where(e => e.Setup == i && e.Target.Length == 0).Select(e => SourceFields.Label(e.Field)).Distinct())
            });
            // A pending overlay coordinate is listed in front of the field edits; empty parts are
            // dropped so no stray comma appears.
            var srow = _stations[^1];
            if (_catEdits.ContainsKey(st.Name.Trim()))
                srow.Edited = string.Join(", ", new[] { "toạ độ (danh mục)", srow.Edited }.Where(x => x.Length > 0));
        }
        _loading = false;
        // Restores the old index if it is still in range, otherwise the first row, or none when
        // empty. FillShots is called explicitly because an unchanged index raises no
        // SelectionChanged.
        _stGrid.SelectedIndex = sel >= 0 && sel < _stations.Count ? sel : (_stations.Count > 0 ? 0 : -1);
        FillShots();
    }

    /// <summary>Lần ngắm của trạm: gộp theo điểm ngắm trong sổ (các sửa của dòng dồn theo điểm).</summary>
    private void FillShots(string? selectKey = null)
    {
        string kinds(ShotKind k) => k switch { ShotKind.Backsight => "Định hướng", ShotKind.Foresight => "Điểm trước", _ => "Chi tiết" };
        _shots.Clear();
        // With no current book or no selected station the list stays empty.
        if (_cur is not { } || _stGrid.SelectedItem is not SourceStationRow sr) return;
        var original = _cur.Original();
        // A station index beyond the original book is skipped.
        if (sr.Setup >= original.Stations.Count) return;
        var group = original.Stations[sr.Setup].Shots.Where(s => s.Target.Trim().Length > 0)
            .GroupBy(s => s.Target.Trim().ToUpperInvariant());
        foreach (var g in group)
        {
            var first = g.First();
            var link = _links.FirstOrDefault(l => l.Link.BookId == _cur.Id && l.Link.Setup == sr.Setup && string.Equals(l.Link.Target, g.Key, StringComparison.OrdinalIgnoreCase));
            // Edited values win: rename, target height, code and skip come from the latest edit if
            // one exists; otherwise the first non-null TH, and off only when every shot in the
            // group is off.
            var bo = _cur.Edited(sr.Setup, g.Key, "Bo");
            _shots.Add(new SourceShotRow(this, sr.Setup, g.Key)
            {
                _target = _cur.Edited(sr.Setup, g.Key, "TenDiem") ?? first.Target.Trim(),
                _th = _cur.Edited(sr.Setup, g.Key, "CaoGuong") is { } t ? F(SourceRecalc.Num(t), "0.###") : F(g.Select(s => s.TH).FirstOrDefault(t => t.HasValue), "0.###"),
                _code = _cur.Edited(sr.Setup, g.Key, "Ma") ?? first.Code,
                _off = bo is not null ? bo == "1" : g.All(s => s.Off),
                Kind = kinds(first.Kind),
                Hz = first.Hz is { } h ? Angle.ToDotted(h, 1) : "", V = first.V is { } v ? Angle.ToDotted(v, 1) : "",
                SD = F(first.SD ?? first.HD, "0.###"), Count = g.Count(),
                Cos = link is null ? "—" : link.Link.State == SourceState.MovedByHand ? "đã dời tay" : link.Link.State == SourceState.NoHeight ? "thiếu cao độ" : "có",
                Edited = string.Join(", ", _cur.Edits.Where(e => e.Setup == sr.Setup && SourceBook.Same(e.Target, g.Key)).Select(e => SourceFields.Label(e.Field)).Distinct())
            });
        }
        // Reselects the row with the given group key after the rebuild, if it still exists.
        if (selectKey is not null) _shGrid.SelectedItem = _shots.FirstOrDefault(r => r.Key == selectKey);
    }

    /// <summary>
    /// Merges edit records and stored log entries of the current book, newest first, marking edits
    /// past the saved baseline as not yet applied.
    /// </summary>
    private void FillLog()
    {
        _log.Clear();
        if (_cur is null) return;
        var saved = _savedEdits.TryGetValue(_cur.Id, out var n) ? n : 0;
        var pendingEdits = new HashSet<SourceEdit>(_cur.Edits.Skip(saved));
        foreach (var e in _cur.Edits.Select(e => (e.At, e.By, SourceExcel.Describe(e) + (pendingEdits.Contains(e) ? "  (chưa áp dụng)" : "")))
            .Concat(_cur.Log.Select(l => (l.At, l.By, l.Text))).OrderByDescending(x => x.At))
            _log.Add(new SourceLogRow(e.At.ToString("dd/MM/yyyy HH:mm", Inv), e.By, e.Item3));
        // Overlay coordinates go on top with an empty time, because they are not in the book until
        // Apply.
        foreach (var (name, c) in _catEdits)
            _log.Insert(0, new SourceLogRow("", SourceService.User, $"Toạ độ {name} → X {F(c.N)}, Y {F(c.E)}, H {F(c.H)} (danh mục mốc — chưa áp dụng)"));
    }

    /// <summary>Từ phía ngược lại (dbl-click điểm cos trong AutoCAD): mở hộp nguồn đo tại lần ngắm đã đo điểm đó.</summary>
    private void FocusPoint(ADB.ObjectId id)
    {
        var link = _links.FirstOrDefault(l => l.Id == id);
        if (link is null) { Say("Điểm đang chọn không có nguồn đo (nhập từ tệp toạ độ, vẽ tay hoặc bản sao)."); return; }
        if (!_work.ContainsKey(link.Link.BookId)) { Say("Sổ của điểm đang chọn đã bị xóa khỏi bản vẽ."); return; }
        Select(link.Link.BookId);
        FillStations(link.Link.Setup);
        FillShots(link.Link.Target.Trim().ToUpperInvariant());
        _tabs.SelectedItem = _tabShots;
        // Setup is zero-based, so it is shown plus one.
        Say($"Điểm {link.Stt}: đo từ trạm {_stations.ElementAtOrDefault(link.Link.Setup)?.Name} (lần đặt máy {link.Link.Setup + 1}) của sổ {_cur?.Name}.");
    }

    /// <summary>
    /// Pending when the overlay is non-empty or any book has more edits than its loaded baseline; a
    /// book missing from _savedEdits counts from 0.
    /// </summary>
    private bool Pending() => _catEdits.Count > 0 || _work.Any(kv => kv.Value.Edits.Count > (_savedEdits.TryGetValue(kv.Key, out var n) ? n : 0));
    /// <summary>
    /// Any edit invalidates the plan and clears the preview, so Apply and export must recompute;
    /// the log is rebuilt to show the new pending edit.
    /// </summary>
    private void Changed(string what)
    {
        _plan = null;
        _preview.Clear();
        _summary.Text = "";
        FillLog();
        Say($"{what} — bấm \"Tính lại / xem trước\" để xem điểm dời, rồi \"Áp dụng\".");
    }

    /// <summary>Ghi một sửa vào sổ của trạm — <paramref name="target"/> rỗng là trường của trạm.</summary>
    private void AddEdit(int setup, string target, string field, string value)
    {
        if (_cur is null) return;
        var working = SourceRecalc.Working(_cur.Original(), _cur.Edits, out _);
        var old = Current(working, setup, target, field);
        if (old == value) return; // nhập lại giống số gốc (hay sửa → sửa lại cũ) — không sinh sửa
        _cur.Edits.Add(new SourceEdit { Setup = setup, Target = target, Field = field, Old = old, New = value, At = DateTime.Now, By = SourceService.User });
    }

    /// <summary>
    /// Text value of a field as it stands after all edits: an empty target reads station fields,
    /// otherwise target is a shot group key. Unknown fields and out-of-range stations give an empty
    /// string.
    /// </summary>
    private string Current(FieldBook working, int setup, string target, string field)
    {
        if (_cur is null || setup >= working.Stations.Count) return "";
        var st = working.Stations[setup];
        if (target.Length == 0)
            return field switch
            {
                "TenTram" => st.Name,
                "CaoMay" => SourceRecalc.Text(st.HI),
                "DiemDH" => st.Backsight,
                "PhuongViDH" => SourceRecalc.Text(st.BacksightAz),
                "DHTheoToaDo" => _cur.Edited(setup, "", field) ?? "0",
                _ => ""
            };
        // In the working book the shots already carry the renamed name, so a pending rename
        // decides what to look for. Example: key "P1" renamed to "A5" is found under "A5".
        var cur = _cur.Edited(setup, target, "TenDiem") ?? target;
        var shots = st.Shots.Where(s => SourceBook.Same(s.Target, cur)).ToList();
        return field switch
        {
            "TenDiem" => shots.FirstOrDefault()?.Target ?? cur,
            "CaoGuong" => SourceRecalc.Text(shots.Select(s => s.TH).FirstOrDefault(t => t.HasValue)),
            "Ma" => shots.FirstOrDefault()?.Code ?? "",
            "Bo" => shots.Count > 0 && shots.All(s => s.Off) ? "1" : "0",
            _ => ""
        };
    }

    // ---------------------------------------------------------------- Sửa

    internal void EditStation(SourceStationRow row, string field, string value)
    {
        if (_loading || _cur is null) return;
        AddEdit(row.Setup, "", field, value);
        Changed($"Trạm {row.Name}: sửa {SourceFields.Label(field)}");
        RefreshStationsLater();
    }

    /// <summary>Toạ độ trạm ở thẻ Trạm: lưu vào danh mục mốc (tên trùng → ghi đè, không trùng → mốc mới, kiểu "Trạm máy").</summary>
    internal void EditCoords(SourceStationRow row)
    {
        if (_loading || _cur is null) return;
        if (!AdjustFile.Num(row.X, out var x) || !AdjustFile.Num(row.Y, out var y))
        {
            Say($"Toạ độ trạm {row.Name}: X, Y phải là số — giữ toạ độ cũ.");
            RefreshStationsLater();
            return;
        }
        double? h = AdjustFile.Num(row.H, out var hv) ? hv : null;
        var name = row.Name.Trim();
        var cat = _catalog.FirstOrDefault(c => string.Equals(c.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
        _catEdits[name] = (cat ?? new ControlPoint { Kind = "Trạm máy", Note = $"Trạm máy (sổ {_cur.Name})" }) with { Name = name, N = x, E = y, H = h };
        Changed($"Trạm {name}: toạ độ mới (ghi vào danh mục mốc khi Áp dụng)");
        RefreshStationsLater();
    }

    /// <summary>Dựng lại thẻ Trạm (dấu nguồn, cột tính) sau khi DataGrid commit hàng đang sửa.</summary>
    private void RefreshStationsLater()
    {
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                if (!_stGrid.CommitEdit(DataGridEditingUnit.Row, true)) _stGrid.CancelEdit(DataGridEditingUnit.Row);
                if (!_shGrid.CommitEdit(DataGridEditingUnit.Row, true)) _shGrid.CancelEdit(DataGridEditingUnit.Row);
                var key = (_shGrid.SelectedItem as SourceShotRow)?.Key;
                FillStations();
                if (key is not null) FillShots(key);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Log.Error("Nguồn đo: dựng lại bảng trạm", ex);
                Say("Không dựng lại được bảng trạm: " + ex.Message);
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Blank counts as valid; invalid text is rejected with a message, and the refresh restores the
    /// displayed value from the data.
    /// </summary>
    internal bool CheckNumber(string value, string what)
    {
        if (_loading) return true;
        if (value is null || value.Trim().Length == 0 || AdjustFile.Num(value, out _)) return true;
        Say($"\"{value}\" không phải số ({what}) — giữ giá trị cũ.");
        RefreshStationsLater();
        return false;
    }

    /// <summary>Ô góc (Hz, V…): không đọc được thành góc thì giữ giá trị cũ — cùng nguyên tắc
    /// với cao máy: không lưu giá trị vô nghĩa vào sổ rồi lại im lặng lờ đi khi tính.</summary>
    internal bool CheckAngle(string value, string what)
    {
        if (_loading) return true;
        if (value is null || value.Trim().Length == 0 || Angle.TryParse(value, out _)) return true;
        Say($"\"{value}\" không đọc được thành góc ({what}; gõ 45.30.15 hoặc 45°30'15\") — giữ giá trị cũ.");
        RefreshStationsLater();
        return false;
    }

    /// <summary>Tên điểm sửa ở thẻ Lần ngắm: rỗng hoặc trùng tên điểm khác của cùng trạm thì
    /// giữ tên cũ — hai điểm trùng tên gộp thành một dòng, mất nguồn đo của một trong hai.</summary>
    internal bool CheckRename(SourceShotRow row, string value)
    {
        if (_loading) return true;
        var v = value.Trim();
        var why = v.Length == 0
            ? "tên điểm trống"
            : _shots.Any(r => !ReferenceEquals(r, row) && SourceBook.Same(r.Target, v))
                ? $"trùng tên điểm {v} khác của cùng trạm"
                : null;
        if (why is null) return true;
        Say($"Không đổi tên {row.Target} → \"{v}\": {why} — giữ tên cũ.");
        RefreshStationsLater();
        return false;
    }

    /// <summary>
    /// The edit is keyed by the group key, not the shown name, so later edits to a renamed point
    /// still reach the same shots.
    /// </summary>
    internal void EditShot(SourceShotRow row, string field, string value)
    {
        if (_loading || _cur is null) return;
        AddEdit(row.Setup, row.Key, field, value);
        Changed($"Điểm {row.Target}: sửa {SourceFields.Label(field)}");
    }

    /// <summary>
    /// Commits any cell being typed, then acts on the shot when the shots tab is active with a shot
    /// selected, otherwise on the selected station. For every field edited there it appends an edit
    /// back to the original value; AddEdit skips fields that already match.
    /// </summary>
    private void Revert()
    {
        if (_cur is null) return;
        _stGrid.CommitEdit(DataGridEditingUnit.Row, true);
        _shGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var original = _cur.Original();
        if (_tabs.SelectedItem == _tabShots && _shGrid.SelectedItem is SourceShotRow sh)
        {
            // The original values come from the unedited book by group key, matching how FillShots
            // shows unedited rows.
            var first = original.Stations[sh.Setup].Shots.First(s => SourceBook.Same(s.Target, sh.Key));
            var group = original.Stations[sh.Setup].Shots.Where(s => SourceBook.Same(s.Target, sh.Key)).ToList();
            foreach (var field in _cur.Edits.Where(e => e.Setup == sh.Setup && SourceBook.Same(e.Target, sh.Key)).Select(e => e.Field).Distinct().ToList())
                AddEdit(sh.Setup, sh.Key, field, field switch
                {
                    "TenDiem" => first.Target.Trim(),
                    "CaoGuong" => SourceRecalc.Text(group.Select(s => s.TH).FirstOrDefault(t => t.HasValue)),
                    "Ma" => first.Code,
                    "Bo" => group.All(s => s.Off) ? "1" : "0",
                    _ => ""
                });
            Changed($"Điểm {sh.Key}: trả số gốc");
            FillShots(sh.Key);
        }
        else if (_stGrid.SelectedItem is SourceStationRow st)
        {
            var station = original.Stations[st.Setup];
            foreach (var field in _cur.Edits.Where(e => e.Setup == st.Setup && e.Target.Length == 0).Select(e => e.Field).Distinct().ToList())
                AddEdit(st.Setup, "", field, field switch
                {
                    "TenTram" => station.Name,
                    "CaoMay" => SourceRecalc.Text(station.HI),
                    "DiemDH" => station.Backsight,
                    "PhuongViDH" => SourceRecalc.Text(station.BacksightAz),
                    "DHTheoToaDo" => "0",
                    _ => ""
                });
            // Station revert also drops the overlay coordinates, so the station falls back to the
            // catalog loaded at Reload.
            _catEdits.Remove(st.Name.Trim());
            Changed($"Trạm {st.Name}: trả số gốc");
            FillStations(st.Setup);
        }
    }

    // ---------------------------------------------------------------- Tính lại / Áp dụng / Excel

    private SourceThresholds Thresholds()
        => new() { MaxXY = AdjustFile.Num(_maxXY.Text, out var v) && v > 0 ? v : 0.5, MaxZ = AdjustFile.Num(_maxZ.Text, out var w) && w > 0 ? w : 0.2 };

    /// <summary>
    /// Commits typed cells so they become edits first, then builds a plan from the working books
    /// and the merged catalog; the drawing is not changed. On failure _plan keeps its previous
    /// value.
    /// </summary>
    private void Recompute()
    {
        _stGrid.CommitEdit(DataGridEditingUnit.Row, true);
        _shGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (_work.Count == 0) { Say("Chưa có sổ nguồn đo."); return; }
        try
        {
            _plan = SourceService.BuildPlan(_doc.Database, _scope, Catalog(), _work);
            FillPreview();
            _tabs.SelectedItem = _tabPreview;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Error("Nguồn đo: tính lại", ex);
            Say("Không tính được: " + ex.Message);
        }
    }

    /// <summary>
    /// With the filter on, only points that moved, were relabeled, could not be computed or were
    /// hand-moved are listed. Failures come first, then points over the thresholds, then natural
    /// order by station and target, so ST2 comes before ST10.
    /// </summary>
    private void FillPreview()
    {
        _preview.Clear();
        if (_plan is null) return;
        var t = Thresholds();
        foreach (var i in _plan.Items
            .Where(i => _onlyChanged.IsChecked != true || i.C.Changed || i.Relabel || !i.S.Ok || i.HandMoved)
            .OrderByDescending(i => !i.S.Ok).ThenByDescending(i => i.C.Exceeds(t))
            .ThenBy(i => i.S.Station, NaturalComparer.Instance).ThenBy(i => i.S.Target, NaturalComparer.Instance))
            _preview.Add(new SourcePreviewRow(i, t));
        var computed = _plan.Items.Where(i => i.S.Ok).ToList();
        var moved = computed.Count(i => i.C.Changed);
        // Whether a point counts as over the threshold also depends on the restore-hand-moved
        // option, as in Apply.
        var over = computed.Count(i => i.Warns(t, _restoreHand.IsChecked == true));
        var problems = _plan.Items.Count(i => !i.S.Ok);
        var hand = computed.Count(i => i.HandMoved);
        var coords = computed.Count(i => !i.C.Changed && i.Relabel);
        // Largest ΔZ only counts points with a station height; DefaultIfEmpty keeps Max from
        // throwing when none has one.
        _summary.Text = $"{_plan.Items.Count} điểm cos có nguồn đo{(_scope != null ? " (vùng chọn)" : "")}: đổi vị trí {moved}"
            + (moved > 0 ? $" (ΔXY lớn nhất {computed.Max(i => i.C.DXY):0.000} m, ΔZ lớn nhất {computed.Where(i => i.S.H != null).Select(i => Math.Abs(i.C.DZ ?? 0)).DefaultIfEmpty(0).Max():0.000} m)" : "")
            + (coords > 0 ? $", đổi tên / có lại cao độ {coords}" : "")
            + (over > 0 ? $", VƯỢT NGƯỠNG {over} — kiểm lại trạm / điểm định hướng" : "")
            + (problems > 0 ? $", không tính được {problems} (giữ nguyên)" : "") + (hand > 0 ? $", đã dời tay {hand}" : "")
            + (_plan.Orphans.Count > 0 ? $", {_plan.Orphans.Count} điểm của sổ đã xóa (gỡ liên kết)" : "") + "."
            + (_plan.Warnings.Count > 0 ? "  ⚠ " + string.Join(" · ", _plan.Warnings.Distinct().Take(3)) : "");
        Say(Pending() ? "Đang có sửa chưa ghi — \"Áp dụng\" ghi sửa vào bản vẽ và dời điểm." : "Xem trước xong — \"Áp dụng\" để dời điểm (một lần U hoàn tác).");
    }

    /// <summary>
    /// Writes only when the values differ from the stored settings, and takes the document lock
    /// because it writes to the database.
    /// </summary>
    private void SaveSettings()
    {
        var t = Thresholds();
        var s = new SourceSettings { AutoRecalc = _auto.IsChecked == true, MaxXY = t.MaxXY, MaxZ = t.MaxZ };
        if (s != SourceStore.Settings(_doc.Database))
            using (_doc.LockDocument()) SourceStore.SaveSettings(_doc.Database, s);
    }

    /// <summary>
    /// Commits typed cells, makes sure a plan exists, confirms if points exceed the thresholds,
    /// saves settings, writes overlay points and new book edits under one document lock, then
    /// rebuilds the plan from the saved drawing and moves the points.
    /// </summary>
    private void Apply()
    {
        _stGrid.CommitEdit(DataGridEditingUnit.Row, true);
        _shGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (_work.Count == 0) { Say("Chưa có sổ nguồn đo."); return; }
        try
        {
            var db = _doc.Database;
            var t = Thresholds();
            // A failed Recompute leaves _plan null, and Apply stops without writing anything.
            if (_plan is null) Recompute();
            if (_plan is null) return;
            // The threshold count comes from the preview plan, before anything is written.
            var over = _plan.Items.Count(i => i.Warns(t, _restoreHand.IsChecked == true));
            if (over > 0 && !_selfTest && !Dialogs.Ask(
                $"{over} điểm dời quá ngưỡng (ΔXY > {t.MaxXY:0.###} m hoặc ΔZ > {t.MaxZ:0.###} m)"
                + " — thường do nhầm trạm / điểm định hướng.\n\nVẫn áp dụng?")) return;
            SaveSettings();
            var edited = 0;
            using (_doc.LockDocument())
            {
                // Toạ độ trạm trước
                foreach (var (name, c) in _catEdits)
                {
                    var cur = _catalog.FirstOrDefault(x => string.Equals(x.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
                    // Passes the name of the existing catalog point, if any, along with the new
                    // values; null when the station had no catalog entry.
                    SurveyStore.SavePoint(db, c, cur?.Name);
                }
                foreach (var (key, b) in _work)
                {
                    var saved = _savedEdits.TryGetValue(key, out var n) ? n : 0;
                    // Only books with edits past their baseline are saved, each with one log entry
                    // giving the count written.
                    if (b.Edits.Count > saved)
                    {
                        edited += b.Edits.Count - saved;
                        b.Log.Add(new SourceLogEntry { At = DateTime.Now, By = SourceService.User, Text = $"Ghi {b.Edits.Count - saved} sửa (hộp Nguồn đo)." });
                        SourceStore.Save(db, b);
                    }
                }
            }
            // Tính lại sau khi ghi sổ
            var coordNote = _catEdits.Count > 0 ? $"đổi toạ độ {_catEdits.Count} trạm trong danh mục mốc" : "";
            // The books are now saved, so the plan is rebuilt from the drawing and a freshly read
            // catalog rather than from _work.
            var plan = SourceService.BuildPlan(db, _scope, SurveyStore.ListPoints(db), null);
            var r = SourceService.Apply(_doc, plan, _restoreHand.IsChecked == true, null, coordNote.Length > 0 ? coordNote : null);
            SourceWatch.Clear(db);
            SurveyController.Instance.Refresh(_doc);
            // Reload resets the baselines to the saved counts, so Pending() becomes false, and
            // clears _plan.
            Reload();
            Say($"Đã áp dụng: dời {r.Moved} điểm, đổi tên / có lại cao độ {r.Relabeled}"
                + (r.HandKept > 0 ? $", giữ {r.HandKept} điểm dời tay" : "") + (r.Problems > 0 ? $", {r.Problems} điểm không tính được (giữ nguyên)" : "")
                + (r.NoHeight > 0 ? $", {r.NoHeight} điểm thiếu cao độ" : "") + (r.Orphans > 0 ? $", gỡ liên kết {r.Orphans} điểm của sổ đã xóa" : "")
                + (edited > 0 ? $"; ghi {edited} sửa vào sổ" : "") + (coordNote.Length > 0 ? "; " + coordNote : "") + ". U (Undo) sau khi đóng hộp để hoàn tác phần dời điểm.");
            Log.Info("ZALDELIA_TD_NGUONDO áp dụng: " + _status.Text);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Error("Nguồn đo: áp dụng", ex);
            Say("Không áp dụng được: " + ex.Message);
        }
    }

    /// <summary>Xóa sổ khỏi bản vẽ; cos của sổ giữ nguyên vị trí, thành điểm không nguồn đo.</summary>
    private void DeleteBook()
    {
        if (_cur is null) return;
        var n = _links.Count(l => l.Link.BookId == _cur.Id);
        if (!Dialogs.Ask($"Xóa sổ \"{_cur.Name}\" khỏi bản vẽ?\n\n{n} điểm cos của sổ giữ nguyên vị trí và cao độ, thành điểm không có nguồn đo (không tính lại được nữa)."
            + (Pending() ? "\n\nCó sửa chưa áp dụng (mọi sổ, toạ độ trạm) — các sửa này sẽ bị bỏ." : "")))
            return;
        var db = _doc.Database;
        using (_doc.LockDocument())
        {
            SourceStore.Delete(db, _cur.Id);
            using (CosAutoUpdater.Suspend(db))
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The last GetObject argument opens entities on locked layers too, so every link
                // is cleared.
                foreach (var l in _links.Where(l => l.Link.BookId == _cur.Id))
                    SourceLink.Clear((ADB.Entity)tr.GetObject(l.Id, ADB.OpenMode.ForWrite, false, true));
                tr.Commit();
            }
        }
        // The name is kept for the message; _cur is set to null so Reload falls back to the first
        // remaining book.
        var name = _cur.Name;
        _cur = null;
        Reload();
        Say($"Đã xóa sổ {name}; {n} điểm cos thành điểm không có nguồn đo.");
    }

    /// <summary>
    /// Zooms to a 40 × 40 window (pad 20 on each side) around the recomputed position, or the
    /// current point position when none was computed; E maps to x and N to y. Zoom failures are
    /// only logged.
    /// </summary>
    private void ZoomTo()
    {
        if (_pvGrid.SelectedItem is not SourcePreviewRow row) return;
        double x = row.Item.S.E ?? row.Item.P.X, y = row.Item.S.N ?? row.Item.P.Y, pad = 20;
        try { ViewHelper.ZoomTo(_doc.Editor, Printing.Logic.Rect2.FromPoints(x - pad, y - pad, x + pad, y + pad)); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Log.Info("Nguồn đo: không zoom được — " + ex.Message); }
    }

    /// <summary>
    /// Needs a plan, computing one if missing; the default file name carries today's date as
    /// yyyyMMdd.
    /// </summary>
    private void ExportExcel()
    {
        if (_plan is null) Recompute();
        if (_plan is null) return;
        var dlg = new SaveFileDialog { Title = "Xuất bảng tính lại điểm cos", FileName = "TinhLai_NguonDo_" + DateTime.Now.ToString("yyyyMMdd"), Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog(this) != true) return;
        // One row per station of every computed book: book name (the key when the name is
        // unknown), working coordinates, HI, backsight and the orientation's ω and method.
        var stations = new List<(string Book, string Station, string X, string Y, string H, string HI, string Backsight, (string Omega, string How) Orientation)>();
        foreach (var (key, comp) in _plan.Computations)
        {
            var book = _plan.Books.TryGetValue(key, out var b) ? b.Name : key;
            for (var i = 0; i < comp.Working.Stations.Count; i++)
            {
                var st = comp.Working.Stations[i];
                var ori = comp.Result.Orientations.ElementAtOrDefault(i);
                stations.Add((book, st.Name, F(st.N), F(st.E), F(st.H), F(st.HI, "0.###"), st.Backsight,
                    (ori?.Omega is { } o ? Angle.ToDms(o, 1) : "—", ori?.Source ?? "")));
            }
        }
        // Only IOException is handled here, for example a file open elsewhere; other errors reach
        // the Safe wrapper of the button.
        try
        {
            SourceExcel.Write(dlg.FileName, _plan, Thresholds(), stations.Select(s => (s.Book, s.Station, s.X, s.Y, s.H, s.HI, s.Backsight, s.Orientation.Omega, s.Orientation.How)));
            Say("Đã xuất " + Path.GetFileName(dlg.FileName) + ".");
        }
        catch (IOException ex) { Say("Không ghi được (tệp đang mở?): " + ex.Message); }
    }
}
