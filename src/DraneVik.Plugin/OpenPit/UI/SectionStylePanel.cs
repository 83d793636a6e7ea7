/*
 * Lets the user pick a section presentation style from built-in and saved presets, edit each
 * option, and watch a live sample, turning control states into a SectionStyle and back again. Fill
 * copies a style into the controls under the _loading guard, and Read parses the controls back,
 * validates them, and returns null with an error message when input is bad. Every combo box, check
 * box and text box in the panel's logical tree redraws the preview and raises Changed; _kind,
 * _frameWidth and _cols sit outside that tree and are wired by hand. The style list stays empty
 * until Load is called, and save, delete and import go through SectionPresets and then rebuild the
 * list with Reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Kiểu trình bày mặt cắt / bình đồ — mẫu + từng thuộc tính.</summary>
public sealed class SectionStylePanel : StackPanel
{
    private SectionStyle? _legacy;            // kiểu hệ cũ — chỉ có khi dữ liệu cũ chưa có kiểu cố định
    /// <summary>
    /// Set while Fill copies a style into the controls (and briefly inside UpdatePreview), so
    /// control events neither re-render the preview per field nor let KindPicked rewrite _area
    /// mid-load.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Holds SectionStyle objects shown by Name; its selection only refills the controls and is
    /// deliberately left out of HookPreview.
    /// </summary>
    private readonly ComboBox _styles = new() { MinWidth = 220, DisplayMemberPath = "Name" };
    /// <summary>
    /// Status line for save, delete, import, export and validation messages; it is overwritten,
    /// never appended.
    /// </summary>
    private readonly TextBlock _msg = DialogKit.Hint("");
    /// <summary>
    /// Item order in every option combo must match the order of its enum, because Fill writes
    /// (int)enum into SelectedIndex and Read casts SelectedIndex straight back to the enum.
    /// </summary>
    private readonly ComboBox _frame = Combo("Không vẽ", "Theo đầu tuyến (nối đầu các tuyến)", "Chữ nhật theo trục");
    private readonly CheckBox _tint = new() { Content = "Nền mờ trong đường bao", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _frameW = Box();
    private readonly TextBox _lineW = Box();
    private readonly TextBox _every = Box();
    private readonly TextBox _nameMm = Box();
    private readonly TextBox _titleMm = Box();
    private readonly TextBox _cols = Box();
    /// <summary>
    /// Line colour combos get the extra ACI 0 "Theo hệ" entry at the top; cut and fill colours do
    /// not, which is why Read gives them non-zero fallbacks.
    /// </summary>
    private readonly ComboBox _frameColor = Colors(true);
    private readonly ComboBox _lineColor = Colors(true);
    private readonly ComboBox _cutColor = Colors(false);
    private readonly ComboBox _fillColor = Colors(false);
    private readonly ComboBox _dash = Combo("Nét liền", "Nét đứt", "Gạch chấm");
    private readonly ComboBox _names = Combo("Hai đầu (1 … 1')", "Một đầu", "Không ghi");
    private readonly CheckBox _marks = new() { Content = "Ký hiệu cắt ở đầu tuyến (vạch đậm + mũi tên hướng nhìn)" };
    private readonly CheckBox _label = new() { Content = "Nhãn hệ tuyến cạnh đường bao (tên · số tuyến · cách nhau · bề mặt trước → sau)" };
    private readonly ComboBox _title = Combo("MẶT CẮT 1 - 1'", "Mặt cắt 1 - 1'", "MC 1 - 1'", "1 - 1'", "Không ghi");
    private readonly ComboBox _place = Combo("Trên, giữa", "Trên, trái", "Dọc cạnh trái");
    private readonly CheckBox _subStation = new() { Content = "Lý trình" };
    private readonly CheckBox _subScale = new() { Content = "Tỷ lệ" };
    private readonly CheckBox _subCoal = new() { Content = "Diện tích than" };
    private readonly CheckBox _subNotes = new() { Content = "Ghi chú kế hoạch / hiệu chỉnh tay" };
    private readonly ComboBox _area = Combo("Thẻ số liệu góc phải (ô màu + số)", "Bảng dưới mặt cắt", "Trong dòng phụ", "Không ghi");
    private readonly CheckBox _volume = new() { Content = "Kèm khối lượng tới mặt cắt sau (V đào / V đắp, công thức đang dùng)" };
    private readonly ComboBox _fill = Combo("Gạch chéo", "Tô đặc nhạt", "Chỉ viền", "Không tô");
    private readonly ComboBox _order = Combo("Theo hàng (trái → phải)", "Theo cột (trên → dưới)");
    private readonly CheckBox _desc = new() { Content = "Lý trình giảm dần (tuyến cuối trước)", VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox _grid = Combo("Đủ đường lưới", "Chỉ vạch ở mép khung", "Không lưới");
    private readonly ComboBox _ruler = Combo("Mép trái", "Mép phải", "Cả hai mép");
    private readonly ComboBox _drop = Combo("Hai đầu mút đường địa hình", "Thêm ở mọi vị trí ghi số", "Không vẽ");
    private readonly CheckBox _band = new() { Content = "Dải số liệu dưới mặt cắt (cao độ, khoảng cách — mẫu ở thẻ Bảng dưới MC)" };
    private readonly ComboBox _beforeColor = Colors(true);
    private readonly ComboBox _afterColor = Colors(true);
    private readonly TextBox _beforeW = Box();
    private readonly TextBox _afterW = Box();
    private readonly TextBox _gapX = Box();
    private readonly TextBox _gapY = Box();
    private readonly ComboBox _pack = Combo("Ô đều (thẳng hàng)", "Ô sát theo từng mặt cắt (đỡ giấy)");
    private readonly CheckBox _legend = new() { Content = "Chú giải chung mỗi tờ (ký hiệu bề mặt, tô đào / đắp, giới hạn KH, mức tầng) — thay ghi lặp ở từng mặt cắt" };
    private readonly SectionStylePreview _preview = new();
    /// <summary>
    /// Not added to this panel; the owning dialog shows it through KindBox. Its index mirrors
    /// _area: 0 for the corner card, 1 for the table below, −1 for any other area mode.
    /// </summary>
    private readonly ComboBox _kind = new()
    {
        MinWidth = 230, HorizontalAlignment = HorizontalAlignment.Left,
        ItemsSource = new[] { "① Thẻ số liệu góc mặt cắt", "② Bảng diện tích dưới mặt cắt" },
        ToolTip = "① Thẻ góc phải mỗi mặt cắt: ô màu đúng màu tô + Diện tích đào / đắp (m²).\n② Dưới mỗi mặt cắt có bảng \"Diện tích đào (m²) | số\", \"Diện tích đắp (m²) | số\" (ô màu đúng màu tô), thước cao độ cả hai mép khung.\nCả hai kiểu giữ tô đào / đắp; chỉnh chi tiết ở Tùy chọn thêm → Kiểu trình bày.",
    };
    /// <summary>
    /// Also placed by the owner through FrameWidthBox; its index maps to SectionFrameWidth in Fill
    /// and Read.
    /// </summary>
    private readonly ComboBox _frameWidth = new()
    {
        MinWidth = 230, HorizontalAlignment = HorizontalAlignment.Left,
        ItemsSource = new[] { "Khung đều (mọi mặt cắt cùng cỡ)", "Theo bề rộng tuyến" },
        ToolTip = "Khung đều: mọi mặt cắt của hệ cùng bề rộng khung (theo tuyến dài nhất), đường địa hình đặt đúng vị trí dọc tuyến — cùng chỗ thẳng hàng giữa các mặt cắt; mặt cắt không có khối lượng vẫn đủ khung, tiêu đề, ô diện tích. Theo bề rộng tuyến: khung dài bằng tuyến (như trước), tuyến quá ngắn thì nới tới bề rộng tối thiểu để chữ không đè nhau.",
    };

    public SectionStylePanel()
    {
        Margin = new Thickness(8);
        Children.Add(DialogKit.Section("KIỂU TRÌNH BÀY"));
        var save = Btn("Lưu thành kiểu…", "Lưu các lựa chọn bên dưới thành kiểu dùng lại (xuất / nhập cùng Mẫu thông số)");
        var del = Btn("Xóa kiểu", "Xóa kiểu đã lưu (kiểu có sẵn không xóa được)");
        var export = Btn("Xuất kiểu…", "Xuất các kiểu tự lưu ra tệp để gửi máy khác");
        var import = Btn("Nhập kiểu…", "Nhập kiểu từ tệp người khác gửi (cũng nhận tệp Mẫu thông số)");
        Children.Add(GridKit.Wrap(_styles, save, del, export, import));
        Children.Add(DialogKit.Hint("Kiểu có sẵn: Gọn để in (ít chữ, thẻ số liệu, tô nhạt) · Đầy đủ để kiểm (tiêu đề, lý trình, tỷ lệ, gạch chéo, khối lượng tới mặt cắt sau) · Trình bày báo cáo (nét dày, nền mờ, chữ to) · Bảng dưới mặt cắt (thước hai mép, bảng diện tích có ô màu). Chọn kiểu rồi chỉnh từng mục; chỉ đổi cách thể hiện, không đổi số liệu."));
        Children.Add(_msg);

        Children.Add(DialogKit.Section("XEM TRƯỚC (mặt cắt mẫu)"));
        Children.Add(_preview);
        Children.Add(DialogKit.Section("TRÊN BÌNH ĐỒ"));
        Children.Add(DialogKit.Form(190,
            ("Đường bao hệ tuyến", GridKit.Wrap(_frame, DialogKit.Label("   dày (mm) "), _frameW, DialogKit.Label("  màu "), _frameColor)),
            ("", _tint),
            ("Nét tuyến", GridKit.Wrap(_dash, DialogKit.Label("   dày (mm) "), _lineW, DialogKit.Label("  màu "), _lineColor, DialogKit.Label("   0 = nét mảnh"))),
            ("Tên tuyến", GridKit.Wrap(_names, DialogKit.Label("   ghi cách "), _every, DialogKit.Label(" tuyến   cỡ chữ (mm) "), _nameMm))));
        Children.Add(_marks); Children.Add(_label);

        Children.Add(DialogKit.Section("MỖI MẶT CẮT"));
        Children.Add(DialogKit.Form(190,
            ("Tiêu đề", GridKit.Wrap(_title, DialogKit.Label("   vị trí "), _place, DialogKit.Label("   cỡ chữ (mm) "), _titleMm)),
            ("Dòng phụ dưới tiêu đề", GridKit.Wrap(_subStation, Gap(), _subScale, Gap(), _subCoal, Gap(), _subNotes)),
            ("Diện tích đào / đắp", _area),
            ("", _volume),
            ("Tô đào / đắp", GridKit.Wrap(_fill, DialogKit.Label("   màu đào "), _cutColor, DialogKit.Label("  màu đắp "), _fillColor)),
            ("Lưới cao độ", GridKit.Wrap(_grid, DialogKit.Label("   thước cao độ "), _ruler)),
            ("Đường dóng xuống dải số liệu", _drop),
            ("Đường bề mặt trước", GridKit.Wrap(_beforeColor, DialogKit.Label("   dày (mm) "), _beforeW)),
            ("Đường bề mặt sau", GridKit.Wrap(_afterColor, DialogKit.Label("   dày (mm) "), _afterW))));
        Children.Add(_band);

        Children.Add(DialogKit.Section("XẾP MẶT CẮT"));
        Children.Add(DialogKit.Form(190,
            ("Thứ tự", GridKit.Wrap(_order, Gap(), _desc)),
            ("Ô xếp", GridKit.Wrap(_pack, DialogKit.Label("   hở ngang "), _gapX, DialogKit.Label("  dọc (mm) "), _gapY, DialogKit.Label("   0 = mặc định")))));
        Children.Add(_legend);
        Children.Add(DialogKit.Hint("Mẫu trình bày (khung đều / theo bề rộng tuyến) và số mặt cắt / hàng chọn ở trang chính của hộp Mặt cắt. Chọn nhiều mặt cắt / hàng hơn khổ chứa được thì ZALDELIA báo số tối đa — bớt số, đổi Ô xếp sang \"Ô sát\", giảm khoảng hở hoặc đổi khổ."));

        // _cols is never added to this panel, so HookPreview cannot reach it and it is hooked
        // here. This handler ignores _loading, so ColumnsChanged also fires when Fill writes the
        // column count.
        _cols.TextChanged += (_, _) => { ColumnsChanged?.Invoke(); UpdatePreview(); };
        _frameWidth.SelectionChanged += (_, _) => UpdatePreview();
        // _kind is outside the panel tree as well; its selection feeds KindPicked, which updates
        // _area and _ruler, and those changes redraw the preview through their own hooks.
        _kind.SelectionChanged += (_, _) => KindPicked();
        // Choosing a style only refills the controls; Fill ends with one UpdatePreview, so the
        // preview and Changed follow the new selection.
        _styles.SelectionChanged += (_, _) => { if (_styles.SelectedItem is SectionStyle s) Fill(s); };
        save.Click += (_, _) => Save();
        export.Click += (_, _) => Export();
        import.Click += (_, _) => Import();
        // Must run after every control has been added, because it hooks only what is in the
        // logical tree at this moment.
        HookPreview(this);
        del.Click += (_, _) =>
        {
            if (_styles.SelectedItem is not SectionStyle s) return;
            // Built-in styles are refused before Remove is tried; a false result from Remove
            // leaves the status line empty.
            _msg.Text = SectionPresets.IsBuiltin(s.Name) ? "Kiểu có sẵn không xóa được." : SectionPresets.Remove(s.Name) ? $"Đã xóa kiểu \"{s.Name}\"." : "";
            // Passing null reselects "Gọn để in" or the first entry, and that selection change
            // refills the controls.
            Reload(null);
        };
    }

    /// <summary>Chọn kiểu bố trí trong hộp Mặt cắt (Thẻ số liệu góc / Bảng dưới diện tích). Chỉ đổi chỗ ghi diện tích — đào/đắp vẫn tô.</summary>
    public ComboBox KindBox => _kind;

    private void KindPicked()
    {
        // Ignores changes made while loading or while UpdatePreview syncs _kind, and the −1 state
        // shown when the area mode is neither card nor table.
        if (_loading || _kind.SelectedIndex < 0) return;
        var area = _kind.SelectedIndex;
        // Maps the current area mode onto the kind scale (table 1, card 0, other −1). With _area
        // on "Trong dòng phụ" (2) this gives −1, so picking ① still sets the card; picking the
        // mode already shown changes nothing.
        if (area == (_area.SelectedIndex == 1 ? 1 : _area.SelectedIndex == 0 ? 0 : -1)) return;  // không đổi gì
        _area.SelectedIndex = area == 1 ? 1 : 0;                 // 0 — Thẻ góc · 1 — Bảng dưới
        // Picking ② sets area 1 and ruler 2 ("Cả hai mép"); picking ① sets area 0 and ruler 0
        // ("Mép trái"). Each assignment triggers UpdatePreview through HookPreview.
        _ruler.SelectedIndex = area == 1 ? 2 : 0;                // bảng dưới → thước cao độ cả hai mép
    }

    public TextBox ColumnsBox => _cols;
    public ComboBox FrameWidthBox => _frameWidth;
    /// <summary>Số mặt cắt / hàng.</summary>
    public string ColumnsText { get => _cols.Text; set { if (_cols.Text != value) _cols.Text = value; } }
    public event Action? ColumnsChanged;

    /// <summary>
    /// Discards Read's error text, so callers get the parsed style or null when a field fails.
    /// </summary>
    public SectionStyle Current => Read(out _);

    public void Load(SectionSet set)
    {
        // Only a set with no fixed style gets a legacy entry, built from the set itself and listed
        // first by Reload.
        _legacy = set.Style == null ? SectionStyle.Legacy(set) : null;
        Reload(set.Look());
    }

    private void Reload(SectionStyle? current)
    {
        var list = SectionPresets.AllStyles();
        if (_legacy != null) list.Insert(0, _legacy);
        // A style whose name is not among the presets, such as a set's own style, is appended as a
        // Clone rather than the instance passed in, so it can still be selected.
        if (current != null && list.All(s => s.Name != current.Name)) list.Add(current.Clone());
        _styles.ItemsSource = list;
        // Falls back to the preset named "Gọn để in", then to the first entry, when nothing
        // matches the requested name.
        _styles.SelectedItem = list.FirstOrDefault(s => s.Name == (current?.Name ?? "Gọn để in")) ?? list[0];
        // Called explicitly because the selected item may be a different object with the same
        // name, or the selection may not change and raise no event. This makes the controls show
        // current's own values.
        if (current != null) Fill(current);
    }

    private void Fill(SectionStyle s)
    {
        _loading = true;
        _grid.SelectedIndex = (int)s.Grid; _ruler.SelectedIndex = (int)s.Ruler; _drop.SelectedIndex = (int)s.DropLines;
        _band.IsChecked = s.Band;
        Pick(_beforeColor, s.BeforeColor); Pick(_afterColor, s.AfterColor);
        // F writes at most two decimals in invariant culture, for example 0.5 → "0.5" and 3.0 →
        // "3", matching what Num reads back.
        _beforeW.Text = F(s.BeforeWidthMm); _afterW.Text = F(s.AfterWidthMm);
        _pack.SelectedIndex = (int)s.Pack; _gapX.Text = F(s.GapXMm); _gapY.Text = F(s.GapYMm);
        _legend.IsChecked = s.Legend;
        _frame.SelectedIndex = (int)s.Frame; _tint.IsChecked = s.FrameTint; _frameW.Text = F(s.FrameWidthMm); Pick(_frameColor, s.FrameColor);
        _dash.SelectedIndex = (int)s.LineDash; _lineW.Text = F(s.LineWidthMm); Pick(_lineColor, s.LineColor);
        _names.SelectedIndex = (int)s.Names; _every.Text = s.NameEvery.ToString(System.Globalization.CultureInfo.InvariantCulture); _nameMm.Text = F(s.NameMm);
        _marks.IsChecked = s.CutMarks; _label.IsChecked = s.SetLabel;
        _title.SelectedIndex = (int)s.Title; _place.SelectedIndex = (int)s.TitlePlace; _titleMm.Text = F(s.TitleMm);
        _subStation.IsChecked = s.SubStation; _subScale.IsChecked = s.SubScale; _subCoal.IsChecked = s.SubCoal; _subNotes.IsChecked = s.SubNotes;
        _area.SelectedIndex = (int)s.Area; _volume.IsChecked = s.AreaVolume;
        _fill.SelectedIndex = (int)s.Fill; Pick(_cutColor, s.CutColor); Pick(_fillColor, s.FillColor);
        _cols.Text = s.Columns.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _frameWidth.SelectedIndex = (int)s.FrameWidth;
        _order.SelectedIndex = (int)s.Order; _desc.IsChecked = s.Descending;
        // Cleared before the single UpdatePreview below, which would otherwise return early and
        // skip the render.
        _loading = false;
        UpdatePreview();
    }

    /// <summary>Nối mọi ô điều khiển vào vẽ lại phần xem trước.</summary>
    private void HookPreview(DependencyObject root)
    {
        // Walks the logical tree recursively. Non-element children such as string content are
        // skipped by the DependencyObject check before recursing.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            switch (child)
            {
                // _styles is excluded because its selection runs Fill, which already ends in
                // UpdatePreview.
                case ComboBox cb when !ReferenceEquals(cb, _styles): cb.SelectionChanged += (_, _) => UpdatePreview(); break;
                // Both Checked and Unchecked are hooked because a check box raises only one of
                // them per toggle.
                case CheckBox ch: ch.Checked += (_, _) => UpdatePreview(); ch.Unchecked += (_, _) => UpdatePreview(); break;
                case TextBox tb: tb.TextChanged += (_, _) => UpdatePreview(); break;
            }
            if (child is DependencyObject d) HookPreview(d);
        }
    }

    private void UpdatePreview()
    {
        // Saves and restores the flag so the _kind sync below cannot re-enter KindPicked, while a
        // Fill in progress still stays in loading state.
        var keep = _loading;
        _loading = true;
        // Keeps the owner's _kind box in step with _area: 1 gives ②, 0 gives ①, and any other area
        // mode clears the selection.
        _kind.SelectedIndex = _area.SelectedIndex == 1 ? 1 : _area.SelectedIndex == 0 ? 0 : -1;
        _loading = keep;
        // During Fill every control change arrives here; returning skips dozens of renders until
        // Fill finishes.
        if (_loading) return;
        // Reads the whole style fresh from the controls each time, so the preview always reflects
        // unsaved edits.
        _preview.Render(Read(out _));
        Changed?.Invoke();
    }

    public event Action? Changed;

    private void Export()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { Title = "Xuất kiểu trình bày", FileName = "Kieu trinh bay ZALDELIA.json", Filter = "Kiểu ZALDELIA (*.json)|*.json" };
        // A cancelled dialog returns without touching the status line.
        if (dlg.ShowDialog() != true) return;
        // ExportStyles returns the number of styles written, which is shown along with the path.
        // Only file access errors are caught.
        try { _msg.Text = $"Đã xuất {SectionPresets.ExportStyles(dlg.FileName)} kiểu: {dlg.FileName}"; }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { _msg.Text = "Không ghi được tệp: " + ex.Message; }
    }

    private void Import()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Nhập kiểu trình bày", Filter = "Kiểu / mẫu ZALDELIA (*.json)|*.json" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Import returns the count of styles or parameter templates taken from the file; JSON
            // and argument errors from a bad file are caught below together with file access
            // errors.
            var n = SectionPresets.Import(dlg.FileName);
            _msg.Text = $"Đã nhập {n} kiểu / mẫu.";
            // Keeps the current selection, but Fill then reloads the controls from that style's
            // stored values, replacing edits that were not saved.
            Reload(_styles.SelectedItem as SectionStyle);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException)
        { _msg.Text = "Không đọc được tệp: " + ex.Message; }
    }

    public SectionStyle? Read(out string error)
    {
        error = "";
        // Surface widths and gaps are checked first with their own message; the first failing box
        // stops the check.
        if (!Num(_beforeW, out var bw) || !Num(_afterW, out var aw) || !Num(_gapX, out var gx) || !Num(_gapY, out var gy))
        { error = "Kiểu trình bày: độ dày đường bề mặt, khoảng hở phải là số."; return null; }
        // The name interval and column count must be whole numbers, parsed with int.TryParse on
        // trimmed text; the other fields go through Num.
        if (!Num(_frameW, out var fw) || !Num(_lineW, out var lw) || !Num(_nameMm, out var nm) || !Num(_titleMm, out var tm)
            || !int.TryParse(_every.Text.Trim(), out var every) || !int.TryParse(_cols.Text.Trim(), out var cols))
        { error = "Kiểu trình bày: độ dày, cỡ chữ, ghi cách, số mặt cắt / hàng phải là số."; return null; }
        // Each enum comes from its combo index clamped with Math.Max, so an unselected combo (−1)
        // reads as the enum's first value instead of an out-of-range cast.
        var s = new SectionStyle
        {
            Name = (_styles.SelectedItem as SectionStyle)?.Name ?? "Gọn để in",
            Frame = (PlanFrameKind)Math.Max(0, _frame.SelectedIndex), FrameTint = _tint.IsChecked == true,
            FrameWidthMm = fw, FrameColor = Aci(_frameColor),
            LineDash = (PlanLineDash)Math.Max(0, _dash.SelectedIndex), LineWidthMm = lw, LineColor = Aci(_lineColor),
            Names = (PlanNameMode)Math.Max(0, _names.SelectedIndex), NameEvery = every, NameMm = nm,
            CutMarks = _marks.IsChecked == true, SetLabel = _label.IsChecked == true,
            Title = (SectionTitleKind)Math.Max(0, _title.SelectedIndex), TitlePlace = (SectionTitlePlace)Math.Max(0, _place.SelectedIndex), TitleMm = tm,
            SubStation = _subStation.IsChecked == true, SubScale = _subScale.IsChecked == true, SubCoal = _subCoal.IsChecked == true, SubNotes = _subNotes.IsChecked == true,
            Area = (SectionAreaDisplay)Math.Max(0, _area.SelectedIndex), AreaVolume = _volume.IsChecked == true,
            Fill = (SectionFillMode)Math.Max(0, _fill.SelectedIndex), CutColor = Aci(_cutColor, 1), FillColor = Aci(_fillColor, 3),
            Columns = cols, Order = (SectionOrder)Math.Max(0, _order.SelectedIndex), Descending = _desc.IsChecked == true,
            Grid = (SectionGridMode)Math.Max(0, _grid.SelectedIndex), Ruler = (SectionRulerSide)Math.Max(0, _ruler.SelectedIndex),
            Band = _band.IsChecked == true, DropLines = (SectionDropLines)Math.Max(0, _drop.SelectedIndex),
            FrameWidth = (SectionFrameWidth)Math.Max(0, _frameWidth.SelectedIndex),
            BeforeColor = Aci(_beforeColor), AfterColor = Aci(_afterColor), BeforeWidthMm = bw, AfterWidthMm = aw,
            Pack = (SectionPack)Math.Max(0, _pack.SelectedIndex), GapXMm = gx, GapYMm = gy, Legend = _legend.IsChecked == true,
        };
        // Validate returns a list of messages; both null and an empty list count as valid.
        var bad = s.Validate();
        if (bad is { Count: > 0 }) { error = "Kiểu trình bày: " + string.Join(" ", bad); return null; }
        return s;
    }

    private void Save()
    {
        // Reads and validates first, so bad input is reported before the user is asked for a name.
        var s = Read(out var err);
        if (s == null) { _msg.Text = err; return; }
        var name = InputDialog.Ask("ZALDELIA CAD - Lưu kiểu trình bày", "Tên kiểu (bình đồ, mặt cắt, tô, xếp):", "");
        // An empty or blank name cancels quietly, with no status message.
        if (string.IsNullOrWhiteSpace(name)) return;
        s.Name = name.Trim();
        // Put reports a rejected style by throwing ArgumentException, whose message is shown
        // instead of the success text.
        try { SectionPresets.Put(s); }
        catch (ArgumentException ex) { _msg.Text = ex.Message; return; }
        _msg.Text = $"Đã lưu kiểu \"{s.Name}\".";
        // Rebuilds the list with the saved style selected by its new name.
        Reload(s);
    }

    // ------------------------------------------------------------------ màu

    /// <summary>Bảng màu ngắn (AutoCAD index); "theo hệ" thêm riêng ở các combo màu đường.</summary>
    private static readonly AciItem[] Palette = [
        new(1, "Đỏ"), new(30, "Cam"), new(2, "Vàng"), new(3, "Xanh lá"), new(4, "Xanh lơ"), new(5, "Xanh dương"), new(6, "Tím"),
        new(7, "Trắng / đen"), new(8, "Xám"), new(9, "Xám nhạt"), new(140, "Xanh nhạt"), new(150, "Xanh trời"), new(40, "Vàng đất"), new(11, "Hồng")];

    /// <summary>Combo màu AutoCAD index kèm ô màu trước tên.</summary>
    private static ComboBox Colors(bool byGroup)
    {
        // Each combo gets its own list, so Pick can append an unknown colour to one combo without
        // touching the others.
        var items = new List<AciItem>();
        // ACI 0 stands for "Theo hệ" here; AciBrush draws it as a transparent swatch.
        if (byGroup) items.Add(new AciItem(0, "Theo hệ"));
        items.AddRange(Palette);
        return new ComboBox
        {
            Width = 120, ItemsSource = items,
            ItemTemplate = Template(),
        };
    }

    /// <summary>
    /// Builds the item template in code: a horizontal row with a 12×12 swatch bound to Aci through
    /// AciBrush, followed by the Name text.
    /// </summary>
    private static DataTemplate Template()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var swatch = new FrameworkElementFactory(typeof(System.Windows.Shapes.Rectangle));
        swatch.SetValue(FrameworkElement.WidthProperty, 12d); swatch.SetValue(FrameworkElement.HeightProperty, 12d);
        swatch.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        swatch.SetBinding(System.Windows.Shapes.Shape.FillProperty, new System.Windows.Data.Binding("Aci") { Converter = new AciBrush() });
        swatch.SetValue(System.Windows.Shapes.Shape.StrokeProperty, System.Windows.Media.Brushes.Gray);
        panel.AppendChild(swatch);
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(AciItem.Name)));
        panel.AppendChild(text);
        return new DataTemplate { VisualTree = panel };
    }

    private sealed class AciBrush : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Zero, negative or non-short values get a transparent brush, which covers the "Theo
            // hệ" entry.
            if (value is not short a || a <= 0) return System.Windows.Media.Brushes.Transparent;
            // LookUpRgb returns the colour packed as 0xRRGGBB; the shifts and byte casts unpack
            // it, so 0xFF8000 becomes R 255, G 128, B 0.
            var rgb = Autodesk.AutoCAD.Colors.EntityColor.LookUpRgb((byte)a);
            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        }
        /// <summary>
        /// The template binding is one-way display only, so converting back is never needed.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    private static void Pick(ComboBox c, short aci)
    {
        // The cast holds only for combos built by Colors, whose ItemsSource is a List of AciItem.
        var items = (List<AciItem>)c.ItemsSource;                // thêm mới nếu màu lạ, không để mất
        // An index missing from the palette is appended as "Màu n" so a loaded style keeps its
        // colour instead of losing it.
        if (items.All(i => i.Aci != aci)) items.Add(new AciItem(aci, $"Màu {aci}"));
        // A plain List sends no change notifications, so the combo is refreshed to show an
        // appended item.
        c.Items.Refresh();
        // First cannot fail, since the line above guarantees a matching item.
        c.SelectedItem = items.First(i => i.Aci == aci);
    }

    /// <summary>
    /// Returns the fallback only when nothing is selected; "Theo hệ" is a real item and yields 0.
    /// </summary>
    private static short Aci(ComboBox c, short fallback = 0) => c.SelectedItem is AciItem a ? a.Aci : fallback;

    /// <summary>
    /// Items are plain strings, so only the index carries meaning; it maps to the enum cast in Fill
    /// and Read.
    /// </summary>
    private static ComboBox Combo(params string[] items) => new() { MinWidth = 150, ItemsSource = items, HorizontalAlignment = HorizontalAlignment.Left };
    private static TextBox Box() => new() { Width = 50 };
    private static Button Btn(string text, string tip) => new() { Content = text, ToolTip = tip, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0) };
    private static TextBlock Gap() => DialogKit.Label("   ");
    private static string F(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// All decimal fields go through Core.Numbers.TryParse; a false result makes Read return null
    /// with an error.
    /// </summary>
    private static bool Num(TextBox t, out double v) => Core.Numbers.TryParse(t.Text, out v);
}
