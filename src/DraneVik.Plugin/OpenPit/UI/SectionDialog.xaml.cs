/*
 * Sets up and edits one section set, then either returns it for drawing or runs a trial volume
 * calculation on a copy. Show builds the window, runs it modally through AutoCAD and returns
 * _result, which only Ok_Click fills. The constructor joins the XAML controls with controls built
 * in code, then selects a set; that selection raises Set_Changed, which writes the set's stored
 * values into every control. Collect is the one path back: it checks every field, opens the tab
 * that holds the first bad one, and only then writes into a SectionSet. OK writes into the live
 * set, while trial run and preset save work on a JSON copy. SheetInfo and UpdateWarnings rebuild
 * their hint lines from the current text on each relevant edit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.UI;
using Microsoft.Win32;
using ACadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using HAlign = System.Windows.HorizontalAlignment;
using Thickness = System.Windows.Thickness;
using VAlign = System.Windows.VerticalAlignment;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Hộp thoại "Mặt cắt". Hai phần:
/// <list type="bullet">
/// <item>Chính — hệ tuyến, bề mặt trước / sau, cách tính, kiểu trình bày, tỷ lệ, xếp tờ in,
///   kiểu bảng khối lượng + hệ số K.</item>
/// <item>Tùy chọn thêm (mở rộng) — tab Bề mặt & tuyến, Khối lượng, Hiển thị, Kiểu trình bày,
///   Tờ in, Bảng dưới mặt cắt, Lỗ khoan.</item>
/// </list></summary>
public partial class SectionDialog : Window
{
    /// <summary>
    /// Settings key: the constructor reads the expander state and chosen sub-tab from it, and
    /// SaveState writes them back when the window closes.
    /// </summary>
    private const string StateFile = "hop-matcat";
    /// <summary>
    /// Surface names as passed in, without the blank first entry that the combo boxes get;
    /// Set_Changed uses this list for the default before/after picks and to build the check list.
    /// </summary>
    private readonly IReadOnlyList<string> _surfaces;
    /// <summary>
    /// Stays null unless Ok_Click gets past Collect, so closing or cancelling makes Show return
    /// null.
    /// </summary>
    private SectionDialogResult? _result;
    /// <summary>
    /// Trial-run callback; when it is null, Trial_Click returns at once.
    /// </summary>
    private readonly Func<SectionSet, SectionTrial>? _trial;
    /// <summary>
    /// Project path used by ShowBoreInfo whenever the borehole path box is blank.
    /// </summary>
    private readonly string _linkedBore;
    /// <summary>
    /// K as FillDisplay loaded it (a preset load without its own K keeps the earlier value); on OK
    /// it goes to SwellMemory.Remember together with the K that Collect stored.
    /// </summary>
    private double _swellLoaded;

    /// <summary>
    /// Rebuilt for each set in Set_Changed and bound to SurfaceList, so ticking a checkbox writes
    /// On directly; Collect reads the ticked names from here.
    /// </summary>
    private List<SurfacePick> _picks = [];
    /// <summary>
    /// Band-table row editor: Set_Changed loads it with the set's own template or the active shared
    /// one, and Collect and SaveBandPreset read it back.
    /// </summary>
    private readonly FieldTemplateEditor _band = new(FieldCatalogs.SectionBandTable, 300);
    private readonly ComboBox _bandPreset = new() { MinWidth = 220, DisplayMemberPath = "Name" };
    private readonly TextBox _bandName = new() { Width = 200 };
    /// <summary>
    /// Blank is read as 0 (no boreholes) in Collect; any value must lie within 0–5000.
    /// </summary>
    private readonly TextBox _boreD = new() { Width = 90 };
    /// <summary>
    /// Blank means the project path the drawing remembers (_linkedBore) is used.
    /// </summary>
    private readonly TextBox _borePath = new();
    private readonly TextBlock _boreInfo = DialogKit.Hint("");
    /// <summary>
    /// Checking or unchecking re-runs SheetInfo, which hides the paper summary while this is off.
    /// </summary>
    private readonly CheckBox _sheetOn = new()
    {
        Content = "Xếp vào tờ in", VerticalAlignment = VAlign.Center,
        ToolTip = "Xếp các mặt cắt vào tờ in có khung theo khổ giấy (như mẫu T9.2026); lề, chỗ chừa khung tên, Layout: Tùy chọn thêm → Tờ in"
    };
    private readonly CheckBox _detail = new() { Content = "Bảng chi tiết khối lượng theo mặt cắt — đặt ngay dưới tờ đầu" };
    private readonly CheckBox _level = new() { Content = "Bảng khối lượng theo mức — đặt vào ô trống của tờ cuối" };
    private readonly CheckBox _layout = new() { Content = "Tạo Layout cho từng tờ (máy in DWG To PDF, khổ đã chọn, khung nhìn khóa tỷ lệ) để in / xuất PDF" };
    /// <summary>
    /// Items are the first element of each Papers tuple; FillDisplay falls back to "A1" when the
    /// stored paper is not in that list.
    /// </summary>
    private readonly ComboBox _paper = new() { Width = 70, ItemsSource = SectionSheetOptions.Papers.Select(p => p.Item1).ToList() };
    /// <summary>
    /// Index 0 is portrait and 1 is landscape; every reader tests only for index 1, so no selection
    /// (-1) also counts as portrait.
    /// </summary>
    private readonly ComboBox _orient = new() { Width = 90, ItemsSource = new[] { "Đứng", "Ngang" } };
    /// <summary>
    /// Collect maps index 1 to SheetTableStyle.Pairs and any other index to Classic, and
    /// FillDisplay maps back the same way, so the order of TableKinds is tied to that mapping.
    /// </summary>
    private readonly ComboBox _style = new()
    {
        Width = 200, HorizontalAlignment = HAlign.Left,
        ItemsSource = SectionVolumeMethods.TableKinds.Select(k => k.Item2).ToList(),
        ToolTip = "Bảng thông dụng: dòng tên mặt cắt ghi diện tích, dòng xen giữa ghi khoảng cách + thể tích, dòng Tổng (đào, đắp, thực bóc). Bảng TT 34: từng cặp mặt cắt, ghi đủ căn cứ Thông tư 34/2018/TT-BCT, công thức."
    };
    private readonly TextBox _title = new();
    private readonly TextBox _margin = new() { Width = 60 };
    private readonly TextBox _bandMm = new() { Width = 60 };
    private readonly TextBox _gap = new() { Width = 60, HorizontalAlignment = HAlign.Left };
    /// <summary>
    /// Blank is read as 0 in Collect; negative values are rejected.
    /// </summary>
    private readonly TextBox _swell = new()
    {
        Width = 60,
        ToolTip = "Hệ số nở rời K: V thực bóc = V đào − V đắp / K. Trống / 0: Bảng thông dụng tính K = 1, Bảng TT 34 không có cột thực bóc"
    };
    /// <summary>
    /// These two fields become StrataBase and StrataStep; the step must parse and be greater than
    /// 0, or Collect fails on the sheet tab.
    /// </summary>
    private readonly TextBox _levelBase = new() { Width = 70 };
    private readonly TextBox _levelStep = new() { Width = 70 };
    private readonly TextBox _resW = new() { Width = 60 };
    private readonly TextBox _resH = new() { Width = 60 };
    /// <summary>
    /// Supplies the frame-width, kind and columns boxes that BuildMainRows moves onto the main
    /// page; Collect turns its Read result into s.Style and s.Columns.
    /// </summary>
    private readonly SectionStylePanel _stylePanel = new();
    /// <summary>
    /// Computed once in the constructor; Set_Changed uses it as the plan surface when the set's
    /// stored one is not among the surfaces.
    /// </summary>
    private readonly string _planHint = "";

    private SectionDialog(IReadOnlyList<SectionSet> sets, IReadOnlyList<string> surfaces, string? selected, string linkedBore = "",
        Func<SectionSet, SectionTrial>? trial = null)
    {
        // Must run first: every later line uses controls named in the XAML.
        InitializeComponent();
        // The two radio buttons take their text from the first two Visible entries; index 0 goes
        // with Frustum and index 1 with the TT 34 method, matching FillDisplay and Collect.
        MethodFrustum.Content = SectionVolumeMethods.Visible[0].Item2;
        MethodFrustum.ToolTip = SectionVolumeMethods.Visible[0].Item3;
        MethodTt34.Content = SectionVolumeMethods.Visible[1].Item2;
        MethodTt34.ToolTip = SectionVolumeMethods.Visible[1].Item3;
        // Cao tối đa theo vùng làm việc thật (sẽ hạ dưới chiều cao mặc định khi màn hình thấp).
        MaxHeight = SystemParameters.WorkArea.Height - 16;
        _linkedBore = linkedBore;      // tệp địa chất bản vẽ đang nhớ
        _trial = trial;
        BuildMainRows();
        BuildKh33Tabs();
        BuildSheetTab();
        StyleTab.Content = Scroll(_stylePanel);
        // Attach returns a delegate that shows or hides the reference window; the button only
        // calls it.
        var toggleRef = ReferenceWindow.Attach(this, "lt.matcat");
        RefButton.Content = "Chỉ dẫn (F1)";
        RefButton.Click += (_, _) => toggleRef();
        _surfaces = surfaces;
        // Đầu danh sách là ô trống = không dùng bề mặt ấy.
        var surfaceChoice = new List<string> { "" };
        surfaceChoice.AddRange(surfaces);
        BeforeBox.ItemsSource = surfaceChoice; AfterBox.ItemsSource = surfaceChoice;
        PlanBox.ItemsSource = surfaceChoice; DesignBox.ItemsSource = surfaceChoice;
        LoadPresets();
        // Must come before SetBox.SelectedItem is set below, because that assignment raises
        // Set_Changed, which reads _planHint.
        _planHint = PlanHint(surfaces);
        SetBox.ItemsSource = sets;
        // Picks the set whose name equals selected, else the first one; with no sets the selection
        // stays null and Set_Changed returns without filling anything.
        SetBox.SelectedItem = sets.FirstOrDefault(s => s.Name == selected) ?? sets.FirstOrDefault();
        // Nhớ trạng thái lần trước (mở nhóm tùy chọn thêm, trang đang mở).
        var state = SettingsStore.Load<SectionDialogState>(StateFile);
        // The index is range-checked because the saved value may not fit the current tab count.
        if (state.SubTab >= 0 && state.SubTab < SubTabs.Items.Count)
            SubTabs.SelectedIndex = state.SubTab;
        MoreExpander.IsExpanded = state.MoreOpen;
        // State is saved on close whatever the outcome, including cancel.
        Closed += (_, _) => SaveState();
    }

    /// <summary>Gợi ý bề mặt mặt bằng: bề mặt ghép (có bề mặt gốc) cập nhật gần nhất trong danh sách.</summary>
    private static string PlanHint(IReadOnlyList<string> surfaces)
    {
        // With no active document there is nothing to search, so no hint is given.
        var doc = ACadApp.DocumentManager.MdiActiveDocument;
        if (doc == null) return "";
        // Keeps only composed surfaces (non-empty ComposeBase) that are also in the given list,
        // newest Updated first; for example, with composed A and B where B was updated later, the
        // hint is B.
        return SurfaceStore.List(doc.Database)
            .Where(d => d.ComposeBase.Length > 0 && surfaces.Contains(d.Name))
            .OrderByDescending(d => d.Updated)
            .Select(d => d.Name)
            .FirstOrDefault() ?? "";
    }

    /// <summary>
    /// ShowModalWindow blocks until the window closes, so _result is read only after Ok_Click had
    /// its chance to set it.
    /// </summary>
    public static SectionDialogResult? Show(IReadOnlyList<SectionSet> sets, IReadOnlyList<string> surfaces, string? selected, string linkedBore = "",
        Func<SectionSet, SectionTrial>? trial = null)
    {
        var dialog = new SectionDialog(sets, surfaces, selected, linkedBore, trial);
        ACadApp.ShowModalWindow(dialog);
        return dialog._result;
    }

    /// <summary>
    /// Builds the window without showing it, with no preselected set, no linked project and no
    /// trial callback, so the trial button does nothing in such a window.
    /// </summary>
    internal static Window Build(IReadOnlyList<SectionSet> sets, IReadOnlyList<string> surfaces) =>
        new SectionDialog(sets, surfaces, null, "", null);

    /// <summary>
    /// Horizontal scrolling is disabled, so content is laid out at the viewport width and wraps
    /// instead of widening.
    /// </summary>
    private static ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
    };

    private static TextBlock L(string text) => DialogKit.Label(text, null);

    /// <summary>
    /// Moves the style panel's frame-width, kind and columns boxes onto the main rows, so the
    /// most-used style fields appear without opening the extra options.
    /// </summary>
    private void BuildMainRows()
    {
        var frame = _stylePanel.FrameWidthBox;
        frame.VerticalAlignment = VAlign.Center;
        LookRow.Children.Insert(0, frame);
        var kind = _stylePanel.KindBox;
        kind.VerticalAlignment = VAlign.Center;
        KindRow.Children.Add(kind);
        var kindHint = DialogKit.Hint("   chỉnh chi tiết: Tùy chọn thêm → Kiểu trình bày");
        kindHint.VerticalAlignment = VAlign.Center;
        KindRow.Children.Add(kindHint);
        var columns = _stylePanel.ColumnsBox;
        columns.VerticalAlignment = VAlign.Center;
        columns.ToolTip = "Số mặt cắt / hàng — 0 = tự động: xếp tờ in thì nhiều nhất vừa khổ giấy, không xếp tờ thì 4";
        // Inserted just before ColsHint, giving the order: columns label, box, "(0 = auto)" hint.
        LookRow.Children.Insert(LookRow.Children.IndexOf(ColsHint), columns);

        foreach (FrameworkElement element in new FrameworkElement[] { _paper, _orient, _style, _swell })
            element.VerticalAlignment = VAlign.Center;
        SheetRow.Children.Add(_sheetOn);
        SheetRow.Children.Add(L("        Khổ giấy"));
        SheetRow.Children.Add(_paper);
        SheetRow.Children.Add(L("  "));
        SheetRow.Children.Add(_orient);
        var sheetHint = DialogKit.Hint("   lề, khung tên, Layout: Tùy chọn thêm → Tờ in");
        sheetHint.VerticalAlignment = VAlign.Center;
        SheetRow.Children.Add(sheetHint);
        TableRow.Children.Add(_style);
        TableRow.Children.Add(L("     Hệ số K (thực bóc)"));
        TableRow.Children.Add(_swell);
        var swellHint = DialogKit.Hint("  0 = không có cột thực bóc (nhớ cho lần sau)");
        swellHint.VerticalAlignment = VAlign.Center;
        TableRow.Children.Add(swellHint);
        // Both directions re-run the summary, because SheetInfo shows it only while sheets are on.
        _sheetOn.Checked += (_, _) => SheetInfo();
        _sheetOn.Unchecked += (_, _) => SheetInfo();
    }

    private void BuildKh33Tabs()
    {
        var band = new StackPanel { Margin = new Thickness(8) };
        band.Children.Add(DialogKit.Section("BẢNG DƯỚI MẶT CẮT"));
        var presetRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        presetRow.Children.Add(DialogKit.Label("Mẫu đã lưu  ", null));
        presetRow.Children.Add(_bandPreset);
        var load = new Button { Content = "Nạp mẫu", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0) };
        load.Click += (_, _) =>
        {
            // Does nothing unless a saved template is selected; loading also copies its name into
            // the name box so that saving again replaces it.
            if (_bandPreset.SelectedItem is FieldTemplate template)
            {
                _band.Load(template);
                _bandName.Text = template.Name;
            }
        };
        presetRow.Children.Add(load);
        var manage = new Button { Content = "Quản lý mẫu…", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0) };
        manage.Click += (_, _) =>
        {
            // The management dialog can add, rename or delete templates, so the list is reloaded
            // afterwards.
            FieldTemplateDialog.Show(["bangmc"], "Mẫu bảng dưới mặt cắt", "lt.matcat");
            LoadBandPresets();
        };
        presetRow.Children.Add(manage);
        band.Children.Add(presetRow);
        band.Children.Add(_band);
        var saveRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        saveRow.Children.Add(DialogKit.Label("Tên mẫu  ", null));
        saveRow.Children.Add(_bandName);
        var save = new Button
        {
            Content = "Lưu thành mẫu dùng chung", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "Lưu cột / hàng đang sửa thành mẫu (dùng cho hệ tuyến khác, xuất cho người khác)"
        };
        save.Click += (_, _) => SaveBandPreset();
        saveRow.Children.Add(save);
        band.Children.Add(saveRow);
        band.Children.Add(DialogKit.Hint("Mẫu lưu theo hệ tuyến (vẽ lại / cập nhật mặt cắt giữ nguyên). Cao chữ, cao hàng tính bằng mm trên giấy ở tỷ lệ của hệ tuyến; trống = như bảng mặc định (hàng 5,5 mm, chữ 1,5 mm khi chữ chuẩn 2,5 mm). Khung đều: hàng khoảng cách tính từ mép trái khung (cùng vị trí thẳng hàng giữa các mặt cắt)."));
        BandTab.Content = Scroll(band);
        // Fills the template list and selects the first entry.
        LoadBandPresets();

        var bore = new StackPanel { Margin = new Thickness(8) };
        bore.Children.Add(DialogKit.Section("LỖ KHOAN ĐỊA CHẤT TRÊN MẶT CẮT"));
        bore.Children.Add(DialogKit.Form(280, new (string, UIElement)[]
        {
            ("Chiếu lỗ khoan cách tuyến ≤ D (m; 0 = không vẽ)", _boreD),
            ("Tệp dự án địa chất .thgdc (trống = của bản vẽ)", _borePath)
        }));
        var pick = new Button
        {
            Content = "Chọn tệp…", Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HAlign.Left,
            Margin = new Thickness(0, 6, 0, 0)
        };
        pick.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog { Title = "Chọn dự án địa chất", Filter = "Dự án địa chất ZALDELIA (*.thgdc)|*.thgdc" };
            // ShowDialog returns bool?, so the path changes only on an explicit true.
            if (dlg.ShowDialog(this) == true)
                _borePath.Text = dlg.FileName;
        };
        bore.Children.Add(pick);
        _borePath.TextChanged += (_, _) => ShowBoreInfo();
        bore.Children.Add(_boreInfo);
        bore.Children.Add(DialogKit.Hint("Chỉ ĐỌC dự án lỗ khoan (Địa chất → Lỗ khoan), không sửa. Lỗ khoan có thân lỗ cách tuyến ≤ D được chiếu vuông góc lên mặt cắt: thân lỗ (layer MC-LO_KHOAN), vỉa gặp nét đậm + tên vỉa, chiều dày (MC-VIA_LK), tên lỗ + khoảng lệch tuyến ở miệng lỗ. Khung mặt cắt mở rộng tới trụ vỉa sâu nhất của các lỗ gần tuyến. D thường lấy bằng nửa khoảng cách tuyến."));
        BoreTab.Content = Scroll(bore);
    }

    private void BuildSheetTab()
    {
        var sheet = new StackPanel { Margin = new Thickness(8) };
        sheet.Children.Add(DialogKit.Hint("Tick \"Xếp vào tờ in\" ở trang chính: các mặt cắt xếp lưới trong khung đôi đúng khổ giấy ở tỷ lệ của hệ; số mặt cắt / hàng để 0 thì tự tính nhiều nhất vừa khổ, số hàng theo chiều cao khổ, nhiều mặt cắt thì sang tờ 2, 3…; mỗi tờ có tiêu đề, tỷ lệ, số tờ. KHÔNG vẽ khung tên — chừa ô trống góc dưới phải để dán khung tên của đơn vị (vào Layout hoặc Model)."));
        sheet.Children.Add(DialogKit.Section("KHUNG TỜ"));
        sheet.Children.Add(DialogKit.Form(250, new (string, UIElement)[]
        {
            ("Lề giấy → khung ngoài (mm)", GridKit.Wrap(new UIElement[] { _margin, L("   khung ngoài → khung trong (mm)  "), _bandMm })),
            ("Khoảng hở giữa các mặt cắt (mm)", _gap),
            ("Chừa chỗ khung tên rộng × cao (mm)", GridKit.Wrap(new UIElement[] { _resW, L("  ×  "), _resH, L("   0 = không chừa") })),
            ("Tiêu đề tờ", _title)
        }));
        sheet.Children.Add(DialogKit.Hint("Tiêu đề trống = \"MẶT CẮT TÍNH KHỐI LƯỢNG - <TÊN HỆ>\"."));
        sheet.Children.Add(DialogKit.Section("TRÊN TỜ"));
        sheet.Children.Add(_detail);
        sheet.Children.Add(_level);
        sheet.Children.Add(DialogKit.Form(250, new (string, UIElement)[]
        {
            ("Mức gốc / cao mỗi mức (m)", GridKit.Wrap(new UIElement[] { _levelBase, L("  /  "), _levelStep, L("   chia không đều: khai ở \"Theo mức (mặt cắt)\"") }))
        }));
        sheet.Children.Add(_layout);
        sheet.Children.Add(DialogKit.Hint("Vẽ lại cả hệ thì tờ, bảng, Layout vẽ lại theo số liệu mới; Layout đã có (đã dán khung tên) chỉ được dời khung nhìn, không tạo lại. Đổi khổ giấy thì Layout tạo lại theo khổ mới."));
        SheetTab.Content = Scroll(sheet);
        // Every sheet field re-runs the summary, and so do paper, orientation, scale and
        // style-panel changes below.
        foreach (var box in new[] { _margin, _bandMm, _gap, _resW, _resH })
            box.TextChanged += (_, _) => SheetInfo();
        _paper.SelectionChanged += (_, _) => SheetInfo();
        _orient.SelectionChanged += (_, _) => SheetInfo();
        ScaleBox.TextChanged += (_, _) => SheetInfo();
        _stylePanel.Changed += SheetInfo;
        _stylePanel.ColumnsChanged += SheetInfo;
    }

    /// <summary>Dòng tóm tắt khổ giấy ở trang chính: kích thước khung trên bản vẽ và số mặt cắt vừa một hàng.</summary>
    private void SheetInfo()
    {
        // Guard for calls made before this XAML element exists.
        if (SheetInfoMain == null) return;
        // The summary is hidden unless sheets are on, a paper is chosen and the scale parses as a
        // positive number.
        if (_sheetOn.IsChecked != true || _paper.SelectedItem is not string paper || !Num(ScaleBox.Text, out var scale) || scale <= 0)
        {
            SheetInfoMain.Text = "";
            SheetInfoMain.Visibility = Visibility.Collapsed;
            return;
        }
        // Unparsable fields fall back to 10 mm for the margin and to the defaults of a fresh
        // SectionSheetOptions for band and gap, so the summary still shows while the user is
        // typing.
        var options = new SectionSheetOptions
        {
            Paper = paper,
            Portrait = _orient.SelectedIndex != 1,
            MarginMm = Num(_margin.Text, out var margin) ? margin : 10,
            BandMm = Num(_bandMm.Text, out var bandMm) ? bandMm : new SectionSheetOptions().BandMm,
            GapMm = Num(_gap.Text, out var gap) ? gap : new SectionSheetOptions().GapMm
        };
        var (paperW, paperH) = options.PaperMm();
        // Millimetres on paper times scale/1000 give metres in the drawing; for example, a 594 mm
        // wide paper with a 10 mm margin at 1:1000 gives an outer frame (594 − 20) × 1 = 574 m
        // wide.
        var metres = scale / 1000;
        var text = FormattableString.Invariant(
            $"Khổ {paper} {(options.Portrait ? "đứng" : "ngang")} {paperW:0} × {paperH:0} mm → khung ngoài {(paperW - 2 * options.MarginMm) * metres:0.#} × {(paperH - 2 * options.MarginMm) * metres:0.#} m trên bản vẽ ở 1:{scale:0}.");
        var style = _stylePanel.Current;
        // The per-row estimate needs a selected set and a valid current style; without them only
        // the frame size is shown.
        if (SetBox?.SelectedItem is SectionSet set && style != null)
        {
            // Uses only the lines that the Only box lets through and takes the longest path among
            // them, since the widest section limits how many fit in a row.
            var lines = SectionPick.Filter(set.Lines, OnlyBox?.Text ?? "");
            var longest = lines.Count > 0 ? lines.Max(l => SectionFrameFit.PathLength(l.Xy())) : 0;
            if (longest > 0)
            {
                var widthMm = SectionSheetLayout.EstimateWidthMm(longest, scale, style.Band, style.Ruler);
                var perRow = SectionSheetLayout.PerRow(options, widthMm, style.GapXMm);
                // PerRow returns 0 when even one section is wider than the paper, so that case
                // gets its own advice instead of a count.
                text += perRow == 0
                    ? FormattableString.Invariant($" Mặt cắt dài nhất ≈ {widthMm:0} mm giấy — rộng hơn khổ này: chọn khổ lớn hơn, đổi hướng giấy hoặc tỷ lệ nhỏ hơn.")
                    : FormattableString.Invariant($" Mặt cắt dài nhất ≈ {widthMm:0} mm giấy → vừa tối đa {perRow} mặt cắt / hàng.");
                // Warns only when the typed column count is a plain integer above the fitting
                // count; with the default packing the advice is to switch to tight cells,
                // otherwise fitting depends on each section's size.
                if (perRow > 0 && int.TryParse(_stylePanel.ColumnsText.Trim(), out var columns) && columns > perRow)
                    text += style.Pack == default
                        ? $"\n⚠ Đang chọn {columns} mặt cắt / hàng > {perRow}: bớt số, đổi Ô xếp sang \"Ô sát\" (Kiểu trình bày), giảm khoảng hở hoặc chọn khổ lớn hơn."
                        : $"\n⚠ Đang chọn {columns} mặt cắt / hàng (ô sát): vừa hay không tùy cỡ từng mặt cắt — không vừa thì ZALDELIA báo khi vẽ.";
            }
        }
        SheetInfoMain.Text = text;
        SheetInfoMain.Visibility = Visibility.Visible;
    }

    private void LoadBandPresets()
    {
        // Reloaded after every save or management change and resets the selection to the first
        // template.
        _bandPreset.ItemsSource = FieldTemplateStore.List("bangmc");
        _bandPreset.SelectedIndex = 0;
    }

    private void SaveBandPreset()
    {
        // A failed read puts the editor's own error on the error line and saves nothing.
        var items = _band.Read(out var error);
        if (items == null)
        {
            ErrorText.Text = "Bảng dưới mặt cắt: " + error;
            return;
        }
        var name = _bandName.Text.Trim();
        // A blank name or the default template's name is refused, so the built-in default can
        // never be overwritten from here.
        if (name.Length == 0 || FieldTemplateStore.IsDefaultName(name))
        {
            ErrorText.Text = "Đặt tên mẫu (khác \"Mặc định ZALDELIA\") trước khi lưu.";
            return;
        }
        // Rebuilds the shared list without the default entries and without any template of the
        // same name, then appends the new one, so saving under an existing name replaces it.
        var templates = FieldTemplateStore.List("bangmc")
            .Where(t => !FieldTemplateStore.IsDefaultName(t.Name) && t.Name != name)
            .ToList();
        templates.Add(new FieldTemplate { Name = name, Kind = "bangmc", Items = items });
        // Keeps whichever template is active for this kind, or the default name when none is
        // recorded, so saving does not change the active template.
        var active = FieldTemplateStore.Load().Active.TryGetValue("bangmc", out var current) ? current : "Mặc định ZALDELIA";
        FieldTemplateStore.Replace("bangmc", templates, active);
        LoadBandPresets();
        ErrorText.Text = "Đã lưu mẫu \"" + name + "\".";
    }

    private void ShowBoreInfo()
    {
        // A typed path wins over the drawing's remembered one; with neither, the user is asked to
        // pick a file, and a path that does not exist is flagged.
        var path = _borePath.Text.Trim().Length > 0 ? _borePath.Text.Trim() : _linkedBore;
        _boreInfo.Text = path.Length == 0
            ? "Bản vẽ chưa nhớ tệp dự án địa chất — chọn tệp .thgdc."
            : "Sẽ đọc: " + path + (File.Exists(path) ? "" : " (không thấy tệp!)");
    }

    private void Set_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (SetBox.SelectedItem is not SectionSet s) return;
        // Summary from the first and last line names in list order and the largest station; for
        // example, three lines T1..T3 with a largest station of 200 give "3 tuyến: T1 … T3, lý
        // trình 0 … 200 m".
        SetInfo.Text = $"{s.Lines.Count} tuyến"
            + (s.Lines.Count > 0
                ? $": {s.Lines[0].Name} … {s.Lines[s.Lines.Count - 1].Name}, lý trình 0 … {s.Lines.Max(l => l.Station):0.#} m"
                : "")
            + (s.HasAxis ? FormattableString.Invariant($" · hệ theo trục, cách {s.Spacing:0.#} m") : " · nhóm tuyến lẻ");
        // A set that has never stored surfaces starts with every surface ticked; otherwise only
        // its stored ones are ticked.
        var fresh = s.Surfaces.Count == 0;
        _picks = _surfaces.Select(n => new SurfacePick(n, fresh || s.Surfaces.Contains(n))).ToList();
        SurfaceList.ItemsSource = _picks;
        // A stored name that is missing from the list falls back to the first surface for before
        // and the second for after; with only surface A, before is A and after is the blank entry.
        BeforeBox.SelectedItem = s.Before.Length > 0 && _surfaces.Contains(s.Before) ? s.Before : _surfaces.FirstOrDefault() ?? "";
        AfterBox.SelectedItem = s.After.Length > 0 && _surfaces.Contains(s.After) ? s.After : _surfaces.Skip(1).FirstOrDefault() ?? "";
        // The plan surface falls back to the newest composed surface, and the design surface to
        // the blank entry.
        PlanBox.SelectedItem = _surfaces.Contains(s.PlanSurface) ? s.PlanSurface : _planHint;
        DesignBox.SelectedItem = _surfaces.Contains(s.DesignSurface) ? s.DesignSurface : "";
        OnlyBox.Text = s.Only;
        // The set's own band template if it has one, else the active shared one; the name box
        // stays blank for the default so that it cannot be saved under that name.
        var template = s.BandTemplate ?? FieldTemplateStore.Active("bangmc");
        _band.Load(template);
        _bandName.Text = FieldTemplateStore.IsDefaultName(template.Name) ? "" : template.Name;
        _boreD.Text = F(s.BoreDistance);
        _borePath.Text = s.BoreProject;
        ShowBoreInfo();
        FillDisplay(s);
        // "Previous place" is offered only when the set holds a two-value origin.
        PlacePrevious.IsEnabled = s.Origin is { Length: 2 };
        PlaceBox.SelectedIndex = 0;
        UpdateWarnings();
    }

    /// <summary>
    /// Writes every display, volume, sheet and style value of s into the controls; also used by
    /// PresetLoad_Click with a preset applied to a copy.
    /// </summary>
    private void FillDisplay(SectionSet s)
    {
        ScaleBox.Text = F(s.Scale);
        VexBox.Text = F(s.VerticalExaggeration);
        GridBox.Text = F(s.GridZ);
        BandBox.Text = F(s.BandStep);
        // Any method other than Frustum selects the TT 34 button.
        if (s.Method == SectionVolumeMethod.Frustum)
            MethodFrustum.IsChecked = true;
        else
            MethodTt34.IsChecked = true;
        LevelFromBox.Text = F(s.LevelFrom);
        LevelToBox.Text = F(s.LevelTo);
        LevelStepBox.Text = F(s.LevelStep);
        EdgeBox.IsChecked = s.EdgeBlocks;
        EdgeHeadBox.Text = F(s.EdgeHead);
        EdgeTailBox.Text = F(s.EdgeTail);
        var sheet = s.Sheet;
        _sheetOn.IsChecked = sheet.Enabled;
        _paper.SelectedItem = SectionSheetOptions.Papers.Any(x => x.Item1 == sheet.Paper) ? sheet.Paper : "A1";
        _orient.SelectedIndex = sheet.Portrait ? 0 : 1;
        _margin.Text = F(sheet.MarginMm);
        _bandMm.Text = F(sheet.BandMm);
        _gap.Text = F(sheet.GapMm);
        _resW.Text = F(sheet.ReserveW);
        _resH.Text = F(sheet.ReserveH);
        _title.Text = sheet.Title;
        _detail.IsChecked = sheet.DetailTable;
        _style.SelectedIndex = sheet.TableStyle == SheetTableStyle.Pairs ? 1 : 0;
        _swell.Text = F(sheet.FillSwell);
        // Remembered so that Ok_Click can report the loaded K together with the final one.
        _swellLoaded = sheet.FillSwell;
        _level.IsChecked = sheet.LevelTable;
        _levelBase.Text = F(s.StrataBase);
        _levelStep.Text = F(s.StrataStep);
        _layout.IsChecked = sheet.MakeLayout;
        _stylePanel.Load(s);
        // Run once after all fields are set, so the summary reflects the whole set rather than a
        // half-filled form.
        SheetInfo();
        // Called directly because setting IsChecked on a radio button that is already checked
        // raises no Checked event, which would leave the edge-block controls enabled or disabled
        // for the previous set.
        Method_Changed(this, new RoutedEventArgs());
    }

    private void Warn_Changed(object sender, RoutedEventArgs e) => UpdateWarnings();

    /// <summary>Khối ven rìa chỉ dùng với cách tính TT 34.</summary>
    private void Method_Changed(object sender, RoutedEventArgs e)
    {
        // Guard for Checked events raised before EdgeBox is connected.
        if (EdgeBox == null) return;
        var tt34 = MethodTt34.IsChecked == true;
        foreach (var element in new UIElement[] { EdgeBox, EdgeHeadBox, EdgeTailBox })
            element.IsEnabled = tt34;
    }

    private void UpdateWarnings()
    {
        // Builds a throwaway probe from the set's lines and the on-screen values; unparsable or
        // non-positive text falls back to the set's own value, so warnings follow edits without
        // touching the set.
        if (WarnText == null || SetBox?.SelectedItem is not SectionSet set) return;
        var probe = new SectionSet
        {
            Lines = set.Lines,
            Only = OnlyBox?.Text ?? "",
            Scale = Num(ScaleBox.Text, out var scale) && scale > 0 ? scale : set.Scale,
            VerticalExaggeration = Num(VexBox.Text, out var vex) && vex > 0 ? vex : set.VerticalExaggeration,
            GridZ = Num(GridBox.Text, out var gridZ) && gridZ > 0 ? gridZ : set.GridZ,
            PlanSurface = PlanBox.SelectedItem as string ?? "",
            DesignSurface = DesignBox.SelectedItem as string ?? ""
        };
        var warnings = Tt34.SectionWarnings(probe);
        var unknown = SectionPick.Unknown(set.Lines, probe.Only);
        // Unknown line names from the Only box are listed first.
        if (unknown is { Count: > 0 })
            warnings.Insert(0, "\"Chỉ vẽ tuyến\": không có tuyến " + string.Join(", ", unknown) + ".");
        // Each warning goes on its own line with a warning sign; with none, the text is cleared.
        WarnText.Text = warnings.Count == 0 ? "" : "⚠ " + string.Join("\n⚠ ", warnings);
    }

    private void Tt34_Click(object sender, RoutedEventArgs e)
    {
        // Keeps the typed scale only if it parses and MaxSpacing gives a number for it; otherwise
        // the scale becomes 1000.
        if (!Num(ScaleBox.Text, out var scale) || double.IsNaN(Tt34.MaxSpacing(scale)))
            ScaleBox.Text = "1000";
        VexBox.Text = "1";
        GridBox.Text = F(20);
        MethodTt34.IsChecked = true;
        EdgeBox.IsChecked = true;
        UpdateWarnings();
    }

    /// <summary>
    /// Opens the expander first so that the selected tab is actually visible.
    /// </summary>
    private void ShowTab(TabItem tab)
    {
        MoreExpander.IsExpanded = true;
        SubTabs.SelectedItem = tab;
    }

    private void More_Toggled(object sender, RoutedEventArgs e)
    {
        // Ignored until the window is loaded, since the expander's initial state fires this
        // handler too.
        if (MoreExpander == null || !IsLoaded) return;
        // Deferred to Loaded priority so that layout has run and ActualHeight includes the
        // expanded content; for example, with a work area bottom of 1040, Top 300 and height 900,
        // the bottom 1200 overflows and Top becomes max(top, 1040 − 900) = 140.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var area = SystemParameters.WorkArea;
            if (Top + ActualHeight > area.Bottom)
                Top = Math.Max(area.Top, area.Bottom - ActualHeight);
            if (MoreExpander.IsExpanded)
                MoreExpander.BringIntoView();
        }), DispatcherPriority.Loaded);
    }

    private void SaveState()
    {
        try
        {
            // A SelectedIndex of -1 (no tab) is stored as 0.
            SettingsStore.Save(StateFile, new SectionDialogState
            {
                MoreOpen = MoreExpander.IsExpanded,
                SubTab = Math.Max(0, SubTabs.SelectedIndex)
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Không ghi được trạng thái thì bỏ qua.
        }
    }

    /// <summary>Đọc các ô vào hệ tuyến; sai thì ghi lỗi, mở trang có ô sai và trả false.</summary>
    private bool Collect(SectionSet s, out bool insertTable)
    {
        // Checks run in a fixed order and the first failure wins: lines, surfaces, Only filter,
        // scale, display, levels, edge heights, band table, boreholes, style, K, sheet numbers,
        // then sheet.Validate. No field of s is written until every check has passed, so a failed
        // call leaves the set as it was.
        insertTable = false;
        ErrorText.Text = "";
        if (s.Lines.Count == 0)
        {
            ErrorText.Text = "Hệ tuyến chưa có tuyến nào.";
            return false;
        }
        var surfaces = _picks.Where(p => p.On).Select(p => p.Name).ToList();
        var before = BeforeBox.SelectedItem as string ?? "";
        var after = AfterBox.SelectedItem as string ?? "";
        // At least one ticked surface or a before surface is required.
        if (surfaces.Count == 0 && before.Length == 0)
        {
            ErrorText.Text = "Chọn bề mặt trước, hoặc tick ít nhất một bề mặt (Tùy chọn thêm → Bề mặt & tuyến).";
            ShowTab(SurfTab);
            return false;
        }
        // Two blank entries are allowed; only a real before surface equal to the after surface is
        // refused.
        if (before.Length > 0 && before == after)
        {
            ErrorText.Text = "Bề mặt trước và sau phải khác nhau.";
            return false;
        }
        var only = OnlyBox.Text.Trim();
        // The Only text must select at least one line; a blank box selects them all.
        if (SectionPick.Filter(s.Lines, only).Count == 0)
        {
            ErrorText.Text = "\"Chỉ vẽ tuyến\" không khớp tuyến nào của hệ.";
            ShowTab(SurfTab);
            return false;
        }
        if (!Num(ScaleBox.Text, out var scale) || scale <= 0)
        {
            ErrorText.Text = "Tỷ lệ phải là số dương (vd 1000).";
            return false;
        }
        if (!Num(VexBox.Text, out var vex) || vex <= 0 || !Num(GridBox.Text, out var gridZ) || gridZ <= 0
            || !Num(BandBox.Text, out var bandStep) || bandStep <= 0)
        {
            ErrorText.Text = "Phóng đứng, lưới cao độ, ghi số mỗi phải là số dương.";
            ShowTab(DisplayTab);
            return false;
        }
        // From and to may be typed in either order and are sorted further down; the step may be 0,
        // which means no level lines.
        if (!Num(LevelFromBox.Text, out var levelFrom) || !Num(LevelToBox.Text, out var levelTo)
            || !Num(LevelStepBox.Text, out var levelStep) || levelStep < 0)
        {
            ErrorText.Text = "Mức tầng: nhập số (cao tầng ≥ 0, 0 = không vẽ).";
            ShowTab(DisplayTab);
            return false;
        }
        if (!Num(EdgeHeadBox.Text, out var edgeHead) || edgeHead < 0 || !Num(EdgeTailBox.Text, out var edgeTail) || edgeTail < 0)
        {
            ErrorText.Text = "h' khối ven rìa: nhập số ≥ 0 (0 = tự tính).";
            ShowTab(VolumeTab);
            return false;
        }
        var method = MethodFrustum.IsChecked == true ? SectionVolumeMethod.Frustum : SectionVolumeMethod.Tt34;
        var bandItems = _band.Read(out var bandError);
        if (bandItems == null)
        {
            ErrorText.Text = "Bảng dưới mặt cắt: " + bandError;
            ShowTab(BandTab);
            return false;
        }
        // A blank D is read as "0"; the value must lie within 0–5000 m.
        if (!Num(_boreD.Text.Length == 0 ? "0" : _boreD.Text, out var boreDistance) || boreDistance < 0 || boreDistance > 5000)
        {
            ErrorText.Text = "Lỗ khoan: D là số 0 – 5000 m (0 = không vẽ).";
            ShowTab(BoreTab);
            return false;
        }
        var style = _stylePanel.Read(out var styleError);
        if (style == null)
        {
            ErrorText.Text = styleError;
            ShowTab(StyleTab);
            return false;
        }
        // A blank K is read as "0"; only negative or unparsable values are refused.
        if (!Num(_swell.Text.Length == 0 ? "0" : _swell.Text, out var swell) || swell < 0)
        {
            ErrorText.Text = "Hệ số K: nhập số ≥ 0 (0 = không có cột thực bóc).";
            return false;
        }
        // Changes go into a clone of the sheet options, which replaces s.Sheet only after
        // validation.
        var sheet = s.Sheet.Clone();
        sheet.Enabled = _sheetOn.IsChecked == true;
        sheet.Paper = _paper.SelectedItem as string ?? "A1";
        sheet.Portrait = _orient.SelectedIndex != 1;
        sheet.Title = _title.Text.Trim();
        // The area cell follows the style panel's area display choice rather than a sheet control.
        sheet.AreaCell = style.Area == SectionAreaDisplay.Table;
        sheet.DetailTable = _detail.IsChecked == true;
        sheet.TableStyle = _style.SelectedIndex == 1 ? SheetTableStyle.Pairs : SheetTableStyle.Classic;
        sheet.LevelTable = _level.IsChecked == true;
        sheet.MakeLayout = _layout.IsChecked == true;
        // All seven sheet numbers must parse; only the level height has a range check here, and
        // the other limits are left to sheet.Validate.
        if (!Num(_margin.Text, out var margin) || !Num(_bandMm.Text, out var bandMm) || !Num(_gap.Text, out var gap)
            || !Num(_resW.Text, out var reserveW) || !Num(_resH.Text, out var reserveH)
            || !Num(_levelBase.Text, out var strataBase) || !Num(_levelStep.Text, out var strataStep) || strataStep <= 0)
        {
            ErrorText.Text = "Tờ in: các ô lề, dải khung, khoảng hở, chỗ chừa khung tên, mức gốc / cao mỗi mức phải là số (cao mỗi mức > 0).";
            ShowTab(SheetTab);
            return false;
        }
        sheet.MarginMm = margin;
        sheet.BandMm = bandMm;
        sheet.GapMm = gap;
        sheet.ReserveW = reserveW;
        sheet.ReserveH = reserveH;
        sheet.FillSwell = swell;
        var problems = sheet.Validate();
        if (problems is { Count: > 0 })
        {
            ErrorText.Text = "Tờ in: " + string.Join(" ", problems);
            ShowTab(SheetTab);
            return false;
        }
        // Before and after surfaces are added to the drawn list even if they were not ticked; for
        // example, ticked [A] with before B gives [A, B].
        foreach (var name in new[] { before, after })
            if (name.Length > 0 && !surfaces.Contains(name))
                surfaces.Add(name);
        s.Surfaces = surfaces;
        s.Before = before;
        s.After = after;
        s.Only = only;
        s.Scale = scale;
        s.VerticalExaggeration = vex;
        s.GridZ = gridZ;
        s.BandStep = bandStep;
        s.Style = style;
        // A column count of 0 (auto) is stored as 4 in Columns, while Style keeps the 0.
        s.Columns = style.Columns > 0 ? style.Columns : 4;
        // Sorting here lets the user type the level range in either order.
        s.LevelFrom = Math.Min(levelFrom, levelTo);
        s.LevelTo = Math.Max(levelFrom, levelTo);
        s.LevelStep = levelStep;
        s.Method = method;
        var template = new FieldTemplate
        {
            Name = _bandName.Text.Trim().Length > 0 ? _bandName.Text.Trim() : "Riêng hệ tuyến",
            Kind = "bangmc",
            Items = bandItems
        };
        // The template is kept on the set only when its Signature differs from the active shared
        // template; otherwise null is stored, and Set_Changed then loads whichever template is
        // active.
        s.BandTemplate = template.Signature() == FieldTemplateStore.Active("bangmc").Signature() ? null : template;
        s.BoreDistance = boreDistance;
        s.BoreProject = _borePath.Text.Trim();
        s.PlanSurface = PlanBox.SelectedItem as string ?? "";
        s.DesignSurface = DesignBox.SelectedItem as string ?? "";
        s.EdgeBlocks = EdgeBox.IsChecked == true;
        s.EdgeHead = edgeHead;
        s.EdgeTail = edgeTail;
        s.Sheet = sheet;
        s.StrataBase = strataBase;
        s.StrataStep = strataStep;
        // The volume table is inserted only when it is ticked and a before surface exists.
        insertTable = TableBox.IsChecked == true && before.Length > 0;
        return true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (SetBox.SelectedItem is not SectionSet set)
        {
            ErrorText.Text = "Chưa có hệ tuyến — tạo bằng nút \"Hệ tuyến\" hoặc \"Tuyến lẻ\".";
            return;
        }
        if (!Collect(set, out var insertTable)) return;
        // The placement comes from the selected item's Tag text; anything that does not parse
        // gives the enum default.
        var place = PlaceBox.SelectedItem is ComboBoxItem { Tag: string tag } && Enum.TryParse<SectionPlace>(tag, out var parsed)
            ? parsed
            : default;
        // Previous placement without a stored two-value origin falls back to picking a point.
        if (place == SectionPlace.Previous && set.Origin is not { Length: 2 })
            place = SectionPlace.Pick;
        _result = new SectionDialogResult(set, insertTable, place);
        SwellMemory.Remember(_swellLoaded, set.Sheet.FillSwell);
        // Setting DialogResult closes the modal window and returns control to Show.
        DialogResult = true;
    }

    /// <summary>
    /// Deep copy by a JSON round trip; only members that System.Text.Json serializes carry over to
    /// the copy.
    /// </summary>
    private static SectionSet Clone(SectionSet s) =>
        JsonSerializer.Deserialize<SectionSet>(JsonSerializer.Serialize(s))!;

    private void Trial_Click(object sender, RoutedEventArgs e)
    {
        if (_trial == null || SetBox.SelectedItem is not SectionSet set) return;
        // Works on a copy, so a trial run never changes the set even when Collect succeeds.
        var copy = Clone(set);
        if (!Collect(copy, out _)) return;
        // Cut and fill need a before surface, which Collect alone does not require.
        if (copy.Before.Length == 0)
        {
            ErrorText.Text = "Chọn bề mặt TRƯỚC để tính đào / đắp.";
            return;
        }
        try
        {
            // Wait cursor while the callback computes; a UserException ends up on the error line,
            // and the finally block restores the cursor either way.
            Cursor = Cursors.Wait;
            SectionTrialWindow.Show(this, copy, _trial(copy));
        }
        catch (UserException ex)
        {
            ErrorText.Text = ex.Message;
        }
        finally
        {
            Cursor = null;
        }
    }

    private void PresetMenu_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's context menu below it on a plain click.
        if (PresetMenuButton.ContextMenu is not { } menu) return;
        menu.PlacementTarget = PresetMenuButton;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void LoadPresets()
    {
        // Fills the preset list and selects the first entry.
        PresetBox.ItemsSource = SectionPresets.AllDraws();
        PresetBox.SelectedIndex = 0;
    }

    private void PresetLoad_Click(object sender, RoutedEventArgs e)
    {
        if (PresetBox.SelectedItem is not SectionDrawPreset preset || SetBox.SelectedItem is not SectionSet set) return;
        // The preset is applied to a copy and shown through FillDisplay; the set itself changes
        // only when OK runs Collect.
        var copy = Clone(set);
        preset.ApplyTo(copy);
        // Saved before FillDisplay overwrites the K box and its loaded value.
        var swellText = _swell.Text;
        var swellLoaded = _swellLoaded;
        FillDisplay(copy);
        // Mẫu không ghi hệ số K thì giữ hệ số đang nhập.
        if (preset.Sheet.FillSwell <= 0)
        {
            _swell.Text = swellText;
            _swellLoaded = swellLoaded;
        }
        UpdateWarnings();
        ErrorText.Text = "Đã nạp mẫu \"" + preset.Name + "\" vào các ô (chưa lưu vào hệ cho tới khi vẽ).";
    }

    private void PresetSave_Click(object sender, RoutedEventArgs e)
    {
        if (SetBox.SelectedItem is not SectionSet set) return;
        var copy = Clone(set);
        // The preset is built from a validated copy, so invalid fields cannot be saved and the set
        // is not changed.
        if (!Collect(copy, out _)) return;
        var name = InputDialog.Ask("ZALDELIA CAD - Lưu mẫu mặt cắt", "Tên mẫu (trình bày, cách tính, mức, tờ in — không gồm bề mặt):", "");
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            // An ArgumentException from building or storing the preset is shown instead of saving.
            SectionPresets.Put(SectionDrawPreset.From(name.Trim(), copy));
        }
        catch (ArgumentException ex)
        {
            ErrorText.Text = ex.Message;
            return;
        }
        LoadPresets();
        // Reselects the new preset by its trimmed name after the list reload.
        PresetBox.SelectedItem = ((IEnumerable<SectionDrawPreset>)PresetBox.ItemsSource).FirstOrDefault(x => x.Name == name.Trim());
        ErrorText.Text = "Đã lưu mẫu \"" + name.Trim() + "\".";
    }

    private void PresetDelete_Click(object sender, RoutedEventArgs e)
    {
        if (PresetBox.SelectedItem is not SectionDrawPreset preset) return;
        // Remove returning false means a built-in preset, which cannot be deleted.
        ErrorText.Text = SectionPresets.Remove(preset.Name)
            ? "Đã xóa mẫu \"" + preset.Name + "\"."
            : "Mẫu có sẵn không xóa được.";
        LoadPresets();
    }

    private void PresetExport_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { Title = "Xuất mẫu mặt cắt", FileName = "Mau mat cat ZALDELIA.json", Filter = "Mẫu ZALDELIA (*.json)|*.json" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // A write failure is reported on the error line, not thrown.
            SectionPresets.Export(dlg.FileName);
            ErrorText.Text = "Đã xuất mẫu: " + dlg.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorText.Text = "Không ghi được tệp: " + ex.Message;
        }
    }

    private void PresetImport_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Nhập mẫu mặt cắt", Filter = "Mẫu ZALDELIA (*.json)|*.json" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Import returns the number of presets read; the list is reloaded only after a
            // successful import.
            ErrorText.Text = $"Đã nhập {SectionPresets.Import(dlg.FileName)} mẫu.";
            LoadPresets();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            ErrorText.Text = "Không đọc được tệp mẫu: " + ex.Message;
        }
    }

    /// <summary>
    /// Invariant text with at most three decimals and no trailing zeros: 2.5 → "2.5", 1000 →
    /// "1000", 0.12345 → "0.123".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// All number parsing in the dialog goes through Numbers.TryParse.
    /// </summary>
    private static bool Num(string s, out double v) => Numbers.TryParse(s, out v);
}
