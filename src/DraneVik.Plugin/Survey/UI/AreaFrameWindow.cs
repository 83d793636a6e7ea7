/*
 * Modal WPF dialog that edits one AreaFrameSettings, draws a scaled preview of the frame it would
 * produce, and returns the action the user chose. The AreaFrameState given to Show is both input
 * and output. Its settings, frame rows, sheet styles, blocks, selection and tab fill the controls,
 * and Finish writes the selection, tab, rebuild flag and, when valid, the read settings back
 * before closing. Fill pushes settings into the controls under the _loading guard. Every edit runs
 * Changed, which calls Read, validates, toggles the pick-mode rows and redraws the preview.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Visibility = System.Windows.Visibility;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Hộp thoại lưới & khung bản đồ theo vùng — năm thẻ: vùng & tỷ lệ, lưới, khung & toạ độ,
///          Layout & in, danh sách khung trong bản vẽ; bên phải là khung xem trước, dưới là mẫu
///          thông số (nạp / lưu / xóa / xuất / nhập).</summary>
public sealed class AreaFrameWindow : Window
{
    /// <summary>
    /// Numbers are formatted with invariant culture, so the decimal separator is always a dot
    /// whatever the user's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Order must match FrameLabelStyle: Fill uses the enum value as SelectedIndex and Read casts
    /// the index back.
    /// </summary>
    static readonly string[] LabelNames =
    {
        "Hai dòng: km trên, 3 số cuối dưới (434 / 200)",
        "Như mẫu T9: 3 số cuối, km ở ô góc",
        "Đủ số mét một dòng (2 323 400)",
        "Không ghi (chỉ vạch)",
    };
    /// <summary>
    /// Same index-to-enum rule as LabelNames, here with GridKind.
    /// </summary>
    static readonly string[] GridNames =
    {
        "Dấu + (như mẫu T9)",
        "Đường liền",
        "Đường mảnh xám + dấu +",
        "Không lưới",
    };

    /// <summary>
    /// Shared with the caller: read when the window is built and written by Finish.
    /// </summary>
    readonly AreaFrameState _st;
    /// <summary>
    /// Set only in Finish; closing with Đóng or the window's close button leaves it at its default
    /// value.
    /// </summary>
    AreaFrameAction _action;
    /// <summary>
    /// True while Fill sets the controls, so the change handlers neither rebuild the preview on
    /// every field nor copy block names.
    /// </summary>
    bool _loading;
    readonly TextBlock _status;
    /// <summary>
    /// Copy of the state's frame rows bound to the grid; selections are matched back to the state
    /// by Name.
    /// </summary>
    readonly ObservableCollection<AreaFrameRow> _frames;
    private readonly DataGrid _list;

    /// <summary>
    /// Items read "1:" plus the scale number; Fill selects one by building the same string, and
    /// Read parses from the third character on.
    /// </summary>
    readonly ComboBox _scale = new()
    {
        Width = 100,
        HorizontalAlignment = HorizontalAlignment.Left,
        ItemsSource = SheetSpec.Scales.Select(x => "1:" + x.ToString()).ToList(),
    };
    /// <summary>
    /// Paper names from MapFrame.Papers in reverse order; Fill selects one by name.
    /// </summary>
    readonly ComboBox _fitPaper = new()
    {
        Width = 70,
        ItemsSource = MapFrame.Papers.Select(p => p.Item1).Reverse().ToList(),
    };
    readonly ComboBox _fitOrient = new() { Width = 80, ItemsSource = new[] { "Ngang", "Dọc" } };
    readonly ComboBox _grid = new() { Width = 240, HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = GridNames };
    readonly ComboBox _labels = new() { Width = 330, HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = LabelNames };
    /// <summary>
    /// Items are set in the constructor with an automatic entry at index 0, which Read turns into
    /// an empty LayoutPaper.
    /// </summary>
    readonly ComboBox _layPaper = new() { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
    readonly ComboBox _layOrient = new() { Width = 80, ItemsSource = new[] { "Ngang", "Dọc" } };
    /// <summary>
    /// Index 0 of _ctb and _blocks is a placeholder; Fill and Read shift indexes to step over it.
    /// </summary>
    readonly ComboBox _ctb = new() { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
    readonly ComboBox _blocks = new() { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
    readonly ComboBox _preset = new() { MinWidth = 330, DisplayMemberPath = "Name" };
    /// <summary>
    /// Order must match the pick-mode enum: Fill checks the button at the mode's index, and Read
    /// turns the index of the checked button back into the mode.
    /// </summary>
    readonly RadioButton[] _pick =
    {
        new() { Content = "Bấm 2 góc trên bản vẽ", GroupName = "pick" },
        new() { Content = "Bấm góc dưới trái, kích thước nhập", GroupName = "pick" },
        new() { Content = "Bấm góc dưới trái, vùng vừa khổ giấy", GroupName = "pick" },
        new() { Content = "Chọn polyline có sẵn (lấy hình bao)", GroupName = "pick" },
        new() { Content = "Nhập toạ độ 2 góc", GroupName = "pick" },
    };
    /// <summary>
    /// Numeric fields parsed by Read through Numbers.TryParse; blank text means the default given
    /// there.
    /// </summary>
    readonly TextBox _w = N();
    readonly TextBox _h = N();
    readonly TextBox _n0 = N(120);
    readonly TextBox _e0 = N(120);
    readonly TextBox _n1 = N(120);
    readonly TextBox _e1 = N(120);
    readonly TextBox _name = new() { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
    readonly TextBox _step = N();
    readonly TextBox _cross = N();
    readonly TextBox _band = N();
    readonly TextBox _outer = N();
    readonly TextBox _text = N();
    readonly TextBox _title = new();
    readonly TextBox _note = new();
    readonly TextBox _block = new();
    readonly CheckBox _round = Chk("Làm tròn góc khung ra bội số bước lưới (4 góc nằm trên lưới, số trên viền chẵn)");
    readonly CheckBox _corners = Chk("Ô góc khung ghi km");
    readonly CheckBox _allSides = Chk("Ghi toạ độ cả 4 cạnh (bỏ tick: chỉ cạnh trái + dưới)");
    readonly CheckBox _rotate = Chk("Chữ toạ độ ở cạnh trái / phải xoay dọc theo cạnh");
    readonly CheckBox _north = Chk("Mũi tên Bắc");
    readonly CheckBox _scaleNote = Chk("Dòng \"TỶ LỆ 1:…\"");
    readonly CheckBox _scaleBar = Chk("Thước tỷ lệ (5 ô × 1 cm giấy)");
    readonly CheckBox _rebuild = Chk("Tạo lại Layout khi áp thông số (đổi khổ / kiểu in / khung tên — khung tên đã dán trong Layout cũ sẽ mất)");
    readonly TextBlock _fitInfo = DialogKit.Hint("");
    readonly TextBlock _previewInfo = DialogKit.Hint("");
    readonly StackPanel _sizeRow = new();
    readonly StackPanel _fitRow = new();
    readonly StackPanel _coordRow = new();
    readonly Canvas _canvas = new() { Width = 330, Height = 250, ClipToBounds = true };
    readonly Canvas _corner = new() { Width = 330, Height = 210, ClipToBounds = true };
    readonly TabControl _tabs = new();

    /// <summary>
    /// Blocks in AutoCAD's modal loop until Finish sets DialogResult or the user cancels; the
    /// caller reads everything else from st.
    /// </summary>
    public static AreaFrameAction Show(AreaFrameState st)
    {
        var w = new AreaFrameWindow(st);
        Application.ShowModalWindow(w);
        return w._action;
    }
    /// <summary>
    /// Builds the window over a fresh default state without showing it.
    /// </summary>
    internal static Window Build() => new AreaFrameWindow(new AreaFrameState());

    static TextBox N(double w = 80) => new() { Width = w, HorizontalAlignment = HorizontalAlignment.Left };

    static CheckBox Chk(string t) => new() { Content = t, Margin = new(0, 3, 0, 3) };

    /// <summary>
    /// Lays out four input tabs, the frame list tab, the preview side panel and the preset and
    /// footer bars, then fills the controls from the state before wiring the change events.
    /// </summary>
    AreaFrameWindow(AreaFrameState st)
    {
        // A null state is replaced by defaults, so later uses of _st need no null checks.
        _st = st ?? new AreaFrameState();
        DialogKit.ApplyTheme(this, "Lưới & khung bản đồ", 1180);
        SizeToContent = SizeToContent.Manual;
        // Height is capped at 760 and kept 40 px inside the work area; a 700 px work area gives
        // 660.
        Height = Math.Min(760, SystemParameters.WorkArea.Height - 40);
        ResizeMode = ResizeMode.CanResize;

        _frames = new(_st.Frames);
        var form = new StackPanel { Margin = new(8) };
        form.Children.Add(DialogKit.Form(230,
            ("Tỷ lệ bản đồ", _scale)));
        form.Children.Add(DialogKit.Section("CÁCH CHỌN VÙNG KHUNG"));
        foreach (var r in _pick)
        {
            r.Margin = new(0, 3, 0, 3);
            r.SetResourceReference(Control.ForegroundProperty, "Zaldelia.Text");
            form.Children.Add(r);
        }

        _sizeRow.Children.Add(DialogKit.Form(230,
            ("Kích thước khung rộng × cao (m)",
             GridKit.Wrap(_w, DialogKit.Label("  ×  ", null), _h))));

        _fitRow.Children.Add(DialogKit.Form(230,
            ("Khổ giấy / hướng",
             GridKit.Wrap(_fitPaper, DialogKit.Label("  ", null), _fitOrient))));
        _fitRow.Children.Add(_fitInfo);

        // toạ độ theo quy ước Việt Nam: X = Bắc, Y = Đông.
        _coordRow.Children.Add(DialogKit.Form(230,
            ("Góc dưới trái  X (Bắc) / Y (Đông)",
             GridKit.Wrap(_n0, DialogKit.Label("  ", null), _e0)),
            ("Góc trên phải  X (Bắc) / Y (Đông)",
             GridKit.Wrap(_n1, DialogKit.Label("  ", null), _e1))));
        // All three rows always exist; Changed shows only the one that matches the pick mode.
        foreach (var pnl in new[] { _sizeRow, _fitRow, _coordRow })
        {
            // _fitRow chứa _fitInfo — thu lại khi chọn cách khác.
            pnl.Margin = new(22, 2, 0, 4);
            form.Children.Add(pnl);
        }
        form.Children.Add(_round);
        form.Children.Add(DialogKit.Section("TÊN TỜ"));
        form.Children.Add(DialogKit.Form(230, ("Tên tờ (cũng là tên Layout)",
            GridKit.Wrap(_name, DialogKit.Label("   trống = Khung 1, Khung 2…", null)))));
        form.Children.Add(DialogKit.Hint("Model có đường khung mảnh + lưới; Layout có khung đẹp + toạ độ và chỉ in " +
                                         "vùng khung. Dời / kéo đường khung ở Model thì Layout tự cập nhật."));
        _tabs.Items.Add(new TabItem { Header = "1. Vùng & tỷ lệ", Content = Scroll(form) });

        var g = new StackPanel { Margin = new(8) };
        g.Children.Add(DialogKit.Form(230,
            ("Bước lưới (m)", GridKit.Wrap(
                _step,
                DialogKit.Label("   0 = 10 cm giấy (1:1000 → 100 m, 1:500 → 50 m)", null))),
            ("Kiểu lưới trong khung", _grid),
            ("Cạnh dấu + (mm giấy)", GridKit.Wrap(
                _cross,
                DialogKit.Label("   mẫu T9: 10 mm", null)))));
        g.Children.Add(DialogKit.Hint("Lưới luôn ở toạ độ chẵn bước. Vạch lưới cắt qua dải khung và ăn vào " +
                                      "trong nửa cạnh dấu + ở mọi kiểu."));
        _tabs.Items.Add(new TabItem { Header = "2. Lưới", Content = Scroll(g) });

        var h = new StackPanel { Margin = new(8) };
        h.Children.Add(DialogKit.Form(230,
            ("Dải khung trong – ngoài (mm giấy)", _band),
            ("Nét khung ngoài (mm)", GridKit.Wrap(
                _outer,
                DialogKit.Label("   0 = theo layer (0,7 mm)", null))),
            ("Ghi toạ độ trên viền", _labels),
            ("Cỡ chữ toạ độ (mm giấy)", _text)));
        h.Children.Add(_corners);
        h.Children.Add(_allSides);
        h.Children.Add(_rotate);
        h.Children.Add(DialogKit.Section("GHI THÊM NGOÀI KHUNG (trên Layout)"));
        h.Children.Add(DialogKit.Form(230, ("Tên tờ phía trên khung", _title)));
        h.Children.Add(_north);
        h.Children.Add(_scaleNote);
        h.Children.Add(_scaleBar);
        h.Children.Add(DialogKit.Form(230, ("Ghi chú dưới khung", _note)));
        h.Children.Add(DialogKit.Hint("vd \"Hệ toạ độ VN-2000, kinh tuyến trục 107°45', múi chiếu 3°\". Mẫu T9 " +
                                      "không ghi thêm gì — bảng tên tự dán vào Layout."));
        _tabs.Items.Add(new TabItem { Header = "3. Khung & toạ độ", Content = Scroll(h) });

        var l = new StackPanel { Margin = new(8) };
        // The automatic entry comes first, followed by paper names reversed as in _fitPaper.
        _layPaper.ItemsSource = new[] { "Tự động — khổ nhỏ nhất vừa khung" }
            .Concat(MapFrame.Papers.Select(p => p.Item1).Reverse()).ToList();
        _ctb.ItemsSource = new[] { "(để nguyên)" }.Concat(_st.StyleSheets).ToList();
        _blocks.ItemsSource = new[] { "(không chèn)" }.Concat(_st.Blocks).ToList();
        // Picking a listed block copies its name into the free-text field, which is what Read
        // stores; the placeholder and Fill's own updates are ignored.
        _blocks.SelectionChanged += (_, _) => { if (!_loading && _blocks.SelectedIndex > 0) _block.Text = (string)_blocks.SelectedItem; };
        // The chosen file path replaces the title block text, and Read stores that path as the
        // title block.
        var pick = GridKit.Btn("Chọn tệp .dwg…", () =>
        {
            var dlg = new OpenFileDialog { Title = "Chọn bản vẽ khung tên", Filter = "Bản vẽ AutoCAD (*.dwg)|*.dwg" };
            if (dlg.ShowDialog(this) == true) _block.Text = dlg.FileName;
        });
        l.Children.Add(DialogKit.Form(230,
            ("Khổ giấy Layout / hướng",
             GridKit.Wrap(_layPaper, DialogKit.Label("  ", null), _layOrient)),
            ("Kiểu in (.ctb)", _ctb)));
        l.Children.Add(DialogKit.Hint("Máy in DWG To PDF; khung nhìn khóa đúng tỷ lệ, chỉ thấy vùng khung; " +
            "viền khung nhìn không in."));
        l.Children.Add(DialogKit.Section("KHUNG TÊN (tùy chọn)"));
        l.Children.Add(DialogKit.Form(230,
            ("Block có trong bản vẽ", _blocks),
            ("hoặc tệp / tên block",
             GridKit.Wrap(_block, DialogKit.Label(" ", null), pick))));
        _block.Width = 330;
        l.Children.Add(DialogKit.Hint("Trống = không chèn (dán khung tên tay như trước). Có: block chèn vào Layout, " +
            "góc dưới phải trùng góc dưới phải khung trong; vẽ lại / dời khung không xóa khung tên."));
        _tabs.Items.Add(new TabItem { Header = "4. Layout & in", Content = Scroll(l) });

        var draw = new DockPanel { Margin = new(6) };
        var bar = new WrapPanel { Margin = new(0, 6, 0, 0) };
        // These frame actions pass needFrame true, so Finish refuses them while nothing is
        // selected in the list.
        bar.Children.Add(GridKit.Btn("Phóng tới", () => Finish(AreaFrameAction.Zoom, true)));
        bar.Children.Add(GridKit.Btn("Mở Layout", () => Finish(AreaFrameAction.OpenLayout, true)));
        bar.Children.Add(GridKit.Btn("Nạp thông số của khung", LoadFromFrame));
        bar.Children.Add(SurveyDialogKit.Primary("Áp thông số đang nhập cho khung", () => Finish(AreaFrameAction.Apply, true)));
        bar.Children.Add(GridKit.Btn("Đổi tên", () => Finish(AreaFrameAction.Rename, true)));
        bar.Children.Add(GridKit.Btn("Xóa", () => Finish(AreaFrameAction.Delete, true)));
        bar.Children.Add(GridKit.Btn("In PDF…", () => Finish(AreaFrameAction.PrintPdf, true)));
        var tools = new StackPanel();
        tools.Children.Add(bar);
        tools.Children.Add(_rebuild);
        DockPanel.SetDock(tools, Dock.Bottom);
        draw.Children.Add(tools);
        _list = new()
        {
            ItemsSource = _frames,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Extended,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        // A width of 0 marks the name column, which becomes a star column taking the remaining
        // width; the others are fixed pixels.
        foreach (var (head, field, w) in new[]
        {
            ("TÊN TỜ", nameof(AreaFrameRow.Name), 0.0),
            ("TỶ LỆ", nameof(AreaFrameRow.Scale), 70), ("VÙNG (m)", nameof(AreaFrameRow.Size), 110),
            ("KHỔ", nameof(AreaFrameRow.Paper), 80), ("LƯỚI", nameof(AreaFrameRow.Grid), 90),
            ("LAYOUT", nameof(AreaFrameRow.Layout), 60),
        })
            _list.Columns.Add(new DataGridTextColumn
            {
                Header = head,
                Binding = new System.Windows.Data.Binding(field),
                Width = w > 0 ? new(w) : new(1, DataGridLengthUnitType.Star),
            });
        // A double-click zooms only when a row is selected, which avoids the no-selection message
        // from Finish.
        _list.MouseDoubleClick += (_, _) =>
        {
            if (_list.SelectedItem is not null) Finish(AreaFrameAction.Zoom, true);
        };
        var note = DialogKit.Hint(_frames.Count == 0
            ? "Bản vẽ chưa có khung theo vùng."
            : "Chọn một hoặc nhiều khung (Ctrl / Shift). Nháy đúp = phóng tới. " +
              "In PDF: các tờ chọn ghép thành một tệp.");
        DockPanel.SetDock(note, Dock.Top);
        draw.Children.Add(note);
        draw.Children.Add(_list);
        // The count in the header is fixed at construction, because the list does not change while
        // the dialog is open.
        _tabs.Items.Add(new TabItem { Header = $"5. Khung trong bản vẽ ({_frames.Count})", Content = draw });

        var side = new StackPanel { Margin = new(12, 0, 0, 0), Width = 340 };
        side.Children.Add(DialogKit.Section("XEM TRƯỚC"));
        var canvasBorder = new Border { Child = _canvas, BorderThickness = new(1), Background = Brushes.White };
        canvasBorder.SetResourceReference(Border.BorderBrushProperty, "Zaldelia.Border");
        side.Children.Add(canvasBorder);
        side.Children.Add(_previewInfo);
        var cornerBorder = new Border
        {
            Child = _corner,
            BorderThickness = new(1),
            Background = Brushes.White,
            Margin = new(0, 6, 0, 0),
        };
        cornerBorder.SetResourceReference(Border.BorderBrushProperty, "Zaldelia.Border");
        side.Children.Add(DialogKit.Hint("Góc trên trái phóng to (đọc cách ghi toạ độ):"));
        side.Children.Add(cornerBorder);

        var presets = new WrapPanel { Margin = new(0, 8, 0, 0) };
        presets.Children.Add(DialogKit.Label("Mẫu thông số  ", null));
        presets.Children.Add(_preset);
        presets.Children.Add(new TextBlock { Width = 6 });
        presets.Children.Add(GridKit.Btn("Nạp mẫu", LoadPreset));
        presets.Children.Add(GridKit.Btn("Lưu thành mẫu…", SavePreset));
        presets.Children.Add(GridKit.Btn("Xóa mẫu", DeletePreset));
        presets.Children.Add(GridKit.Btn("Xuất…", ExportPresets));
        presets.Children.Add(GridKit.Btn("Nhập…", ImportPresets));

        var (foot, buttons, status) = SurveyDialogKit.Foot(this, "td.khungxien");
        _status = status;
        _status.Text = _st.Status;
        // Footer actions pass needFrame false, so they work with no frame selected.
        buttons.Children.Add(GridKit.Btn("Hướng dẫn", () => Finish(AreaFrameAction.Guide, false)));
        buttons.Children.Add(GridKit.Btn("Lưu", () => Finish(AreaFrameAction.Save, false)));
        buttons.Children.Add(SurveyDialogKit.Primary("Chọn vùng và tạo", () => Finish(AreaFrameAction.Create, false)));
        // IsCancel closes the window without Finish, so _action and _st stay unchanged.
        buttons.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new(16, 6, 16, 6) });

        var root = new DockPanel { Margin = new(14) };
        var bottom = new StackPanel();
        bottom.Children.Add(presets);
        bottom.Children.Add(foot);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        DockPanel.SetDock(side, Dock.Right);
        root.Children.Add(side);
        root.Children.Add(_tabs);
        Content = root;

        // Presets and fields are filled before the handlers are attached. The tab index is clamped
        // to 0–4, and frames selected before are selected again by name. The final Changed draws
        // the first preview.
        _presetsLoad();
        Fill(_st.S);
        _tabs.SelectedIndex = Math.Max(0, Math.Min(4, _st.Tab));
        foreach (var f in _frames.Where(f => _st.Selected.Contains(f.Name)))
            _list.SelectedItems.Add(f);

        foreach (var t in new[] { _w, _h, _n0, _e0, _n1, _e1, _step, _cross, _band, _outer, _text, _title, _note })
            t.TextChanged += (_, _) => Changed();
        foreach (var c in new[] { _scale, _fitPaper, _fitOrient, _grid, _labels, _layPaper, _layOrient })
            c.SelectionChanged += (_, _) => Changed();
        foreach (var c in new[] { _round, _corners, _allSides, _rotate, _north, _scaleNote, _scaleBar })
        {
            c.Checked += (_, _) => Changed();
            c.Unchecked += (_, _) => Changed();
        }
        foreach (var r in _pick)
            r.Checked += (_, _) => Changed();
        Changed();
    }

    static ScrollViewer Scroll(UIElement c) =>
        new() { Content = c, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 100 gives "100", 12.5 gives "12.5" and
    /// 0.12345 gives "0.123".
    /// </summary>
    static string F(double v) => v.ToString("0.###", Inv);

    static bool Num(TextBox t, out double v) => Numbers.TryParse(t.Text, out v);

    /// <summary>
    /// Sets every control from s with _loading on, so no handler reacts midway; callers that need a
    /// fresh preview run Changed afterwards.
    /// </summary>
    void Fill(AreaFrameSettings s)
    {
        _loading = true;
        _scale.SelectedItem = "1:" + s.Scale.ToString();
        _pick[(int)s.PickMode].IsChecked = true;
        _w.Text = F(s.FrameW);
        _h.Text = F(s.FrameH);
        _fitPaper.SelectedItem = s.FitPaper;
        _fitOrient.SelectedIndex = s.FitPortrait ? 1 : 0;
        _n0.Text = F(s.N0);
        _e0.Text = F(s.E0);
        _n1.Text = F(s.N1);
        _e1.Text = F(s.E1);
        _round.IsChecked = s.Round;
        _name.Text = s.Name;
        _step.Text = F(s.StepM);
        _grid.SelectedIndex = (int)s.Grid;
        _cross.Text = F(s.CrossMm);
        _band.Text = F(s.BandMm);
        _outer.Text = F(s.OuterWidthMm);
        _labels.SelectedIndex = (int)s.Labels;
        _text.Text = F(s.TextMm);
        _corners.IsChecked = s.Corners;
        _allSides.IsChecked = s.AllSides;
        _rotate.IsChecked = s.RotateVertical;
        _title.Text = s.Title;
        _north.IsChecked = s.NorthArrow;
        _scaleNote.IsChecked = s.ScaleNote;
        _scaleBar.IsChecked = s.ScaleBar;
        _note.Text = s.Note;
        // An empty name selects the automatic entry; an unknown name gives IndexOf -1, which
        // Math.Max also turns into the automatic entry.
        _layPaper.SelectedIndex = s.LayoutPaper.Length == 0
            ? 0
            : Math.Max(0, ((List<string>)_layPaper.ItemsSource).IndexOf(s.LayoutPaper));
        _layOrient.SelectedIndex = s.LayoutPortrait ? 1 : 0;
        // A sheet style missing from the state's list falls back to the placeholder, which Read
        // stores as an empty StyleSheet.
        _ctb.SelectedItem = s.StyleSheet.Length > 0 && _st.StyleSheets.Contains(s.StyleSheet) ? s.StyleSheet : "(để nguyên)";
        _block.Text = s.TitleBlock;
        // The +1 skips the placeholder. A file path or unknown name leaves the list on the
        // placeholder while the text field keeps the value.
        _blocks.SelectedIndex = _st.Blocks.Contains(s.TitleBlock) ? _st.Blocks.IndexOf(s.TitleBlock) + 1 : 0;
        _rebuild.IsChecked = _st.RebuildLayout;
        _loading = false;
    }

    /// <summary>
    /// Starts from a clone of the state's settings, so properties without a control keep their
    /// values, then overwrites the rest from the controls. Parse errors and Validate's messages go
    /// into errors, and settings are returned even when invalid.
    /// </summary>
    AreaFrameSettings Read(List<string> errors)
    {
        var s = _st.S.Clone();
        // "1:500".Substring(2) is "500"; with nothing selected the scale falls back to 1000.
        s.Scale = _scale.SelectedItem is string scale ? int.Parse(scale.Substring(2), Inv) : 1000;
        // With no button checked, FindIndex gives -1, which becomes the first mode.
        s.Pick = (AreaPick)Math.Max(0, Array.FindIndex(_pick, r => r.IsChecked == true));

        // Blank text returns the default silently; text that does not parse adds "<field>: nhập
        // số." and also returns the default.
        double D(TextBox t, string what, double def)
        {
            if (t.Text.Trim().Length == 0)
                return def;
            if (Num(t, out var v))
                return v;
            errors.Add(what + ": nhập số.");
            return def;
        }

        s.FrameW = D(_w, "Rộng khung", 0);
        s.FrameH = D(_h, "Cao khung", 0);
        s.FitPaper = _fitPaper.SelectedItem as string ?? "A1";
        s.FitPortrait = _fitOrient.SelectedIndex == 1;
        s.N0 = D(_n0, "X dưới", 0);
        s.E0 = D(_e0, "Y trái", 0);
        s.N1 = D(_n1, "X trên", 0);
        s.E1 = D(_e1, "Y phải", 0);
        s.Round = _round.IsChecked == true;
        s.Name = _name.Text.Trim();
        s.StepM = D(_step, "Bước lưới", 0);
        s.Grid = (GridKind)Math.Max(0, _grid.SelectedIndex);
        // Blank cross, band and text size fields fall back to 10, 10 and 3 mm rather than 0.
        s.CrossMm = D(_cross, "Cạnh dấu +", 10);
        s.BandMm = D(_band, "Dải khung", 10);
        s.OuterWidthMm = D(_outer, "Nét khung ngoài", 0);
        s.Labels = (FrameLabelStyle)Math.Max(0, _labels.SelectedIndex);
        s.TextMm = D(_text, "Cỡ chữ", 3);
        s.Corners = _corners.IsChecked == true;
        s.AllSides = _allSides.IsChecked == true;
        s.RotateVertical = _rotate.IsChecked == true;
        s.Title = _title.Text.Trim();
        s.NorthArrow = _north.IsChecked == true;
        s.ScaleNote = _scaleNote.IsChecked == true;
        s.ScaleBar = _scaleBar.IsChecked == true;
        s.Note = _note.Text.Trim();
        // Index 0 is automatic paper, stored as an empty string that Preview and Fill treat as
        // automatic.
        s.LayoutPaper = _layPaper.SelectedIndex <= 0 ? "" : (string)_layPaper.SelectedItem;
        s.LayoutPortrait = _layOrient.SelectedIndex == 1;
        // Index 0 is the placeholder, stored as an empty StyleSheet that Fill maps back to the
        // placeholder.
        s.StyleSheet = _ctb.SelectedIndex <= 0 ? "" : (string)_ctb.SelectedItem;
        s.TitleBlock = _block.Text.Trim();
        errors.AddRange(s.Validate());
        return s;
    }

    /// <summary>
    /// Re-reads the whole form on every edit, so the row visibility, the paper-fit line, the status
    /// and the preview always match all the fields, not only the one that changed.
    /// </summary>
    void Changed()
    {
        if (_loading || _canvas is null)
            return;
        var errors = new List<string>();
        var s = Read(errors);
        _sizeRow.Visibility = s.PickMode == AreaPick.CornerSize ? Visibility.Visible : Visibility.Collapsed;
        _fitRow.Visibility = s.PickMode == AreaPick.Paper ? Visibility.Visible : Visibility.Collapsed;
        _coordRow.Visibility = s.PickMode == AreaPick.Coordinates ? Visibility.Visible : Visibility.Collapsed;
        // PaperArea returns null when the paper cannot hold the chosen band and notes, which
        // selects the warning text below.
        var area = MapFrame.PaperArea(s.FitPaper, s.FitPortrait, s.Scale, s.Style, 10, s.Round);
        _fitInfo.Text = area is { } a
            ? "Vùng khung " + F(a.Item1) + " × " + F(a.Item2) + " m (khung trong) — bấm góc dưới trái trên bản vẽ."
            : "Khổ quá nhỏ cho dải khung / ghi chú đang chọn.";
        // Errors replace the status text; once none are left, the caller's original status comes
        // back.
        _status.Text = errors.Count > 0 ? string.Join("  ", errors) : _st.Status;
        Preview(s, errors.Count == 0);
    }

    /// <summary>
    /// Shows a hint and draws nothing when the inputs are invalid. Otherwise it builds the frame
    /// with MapFrame.BuildArea and draws it twice: whole on _canvas and as an enlarged upper-left
    /// corner on _corner.
    /// </summary>
    void Preview(AreaFrameSettings s, bool ok)
    {
        _canvas.Children.Clear();
        _corner.Children.Clear();
        if (!ok)
        {
            _previewInfo.Text = "Sửa ô báo lỗi để xem trước.";
            return;
        }
        // Size follows the pick mode: typed width and height, the paper-fit area, or the
        // coordinate differences. Modes that pick on the drawing show a sample 4 × 3 steps, for
        // example 400 × 300 m with a 100 m step.
        var step = s.Style.GridStep(s.Scale);
        (double W, double H) size = s.PickMode switch
        {
            AreaPick.CornerSize => (s.FrameW, s.FrameH),
            AreaPick.Paper => MapFrame.PaperArea(s.FitPaper, s.FitPortrait, s.Scale, s.Style, 10, s.Round)
                              ?? (step * 4, step * 3),
            AreaPick.Coordinates => (s.E1 - s.E0, s.N1 - s.N0),
            _ => (step * 4, step * 3),
        };
        // Only coordinate mode uses real coordinates; every other mode draws at a fixed sample
        // origin.
        var e0 = s.PickMode == AreaPick.Coordinates ? s.E0 : 434000;
        var n0 = s.PickMode == AreaPick.Coordinates ? s.N0 : 2324000;
        // Each side may span at most 60 grid steps, so with a 50 m step a 3500 m width gives 70
        // and is refused. Zero or negative sizes, such as N1 below N0, are refused too.
        if (size.W <= 0 || size.H <= 0 || size.W / step > 60 || size.H / step > 60)
        {
            _previewInfo.Text = "Vùng quá lớn so với bước lưới để xem trước.";
            return;
        }
        var drawing = MapFrame.BuildArea(n0, e0, n0 + size.H, e0 + size.W, s.Scale, s.Style);
        // Extents cover the whole drawing, band and labels included, and drive both the canvas
        // scaling and the paper size.
        var (x0, y0, x1, y1) = drawing.Extents();
        DrawOn(_canvas, drawing, x0, y0, x1, y1);
        // Band depth in drawing metres is paper mm × scale / 1000, so 10 mm at 1:1000 is 10 m.
        var band = s.BandMm * s.Scale / 1000;
        // The corner view spans 0.6 of a grid step, or the frame's shorter side if that is
        // smaller.
        var span = Math.Min(step * 0.6, Math.Min(size.W, size.H));
        var top = n0 + size.H;
        // The window runs from 1.3 band depths left of and above the inner top-left corner, to 1.5
        // spans right and one span down.
        DrawOn(_corner, drawing, e0 - band * 1.3, top - span, e0 + span * 1.5, top + band * 1.3);
        // Paper millimetres per drawing metre: 1:500 gives 2, so a 400 m frame is 800 mm on paper.
        var mm = 1000.0 / s.Scale;
        // ChoosePaper runs only for automatic layout paper; a null result means no paper is large
        // enough.
        var paper = s.LayoutPaper.Length > 0 ? null : MapFrame.ChoosePaper((x1 - x0) * mm, (y1 - y0) * mm, 10);
        // Modes without a typed or computed size are labelled as a sample area in the text.
        var sample = s.PickMode is not (AreaPick.CornerSize or AreaPick.Paper or AreaPick.Coordinates);
        _previewInfo.Text =
            $"{(sample ? "Vùng mẫu " : "Vùng ")}{F(size.W)} × {F(size.H)} m, lưới {F(step)} m, 1:{s.Scale}. " +
            "Cả khung " + F((x1 - x0) * mm) + " × " + F((y1 - y0) * mm) + " mm giấy → " +
            (s.LayoutPaper.Length > 0
                ? FixedText(s, (x1 - x0) * mm, (y1 - y0) * mm)
                : paper != null
                    ? "khổ " + paper.Text + " (tự động)."
                    : "vượt khổ lớn nhất 5080 mm!");
    }

    /// <summary>
    /// Orients the fixed paper, with the shorter side as the width when portrait, then checks each
    /// frame dimension against that side minus 20 mm with a 0.5 mm tolerance. A landscape 841 × 594
    /// sheet holds 820 × 570 but not 830 wide, since 830 &gt; 821.5. An unknown paper name gives
    /// the default tuple, whose null Item1 skips the check.
    /// </summary>
    static string FixedText(AreaFrameSettings s, double wMm, double hMm)
    {
        var text = "khổ " + s.LayoutPaper + " " + (s.LayoutPortrait ? "dọc" : "ngang") + " (cố định)";
        var p = MapFrame.Papers.FirstOrDefault(x => x.Item1 == s.LayoutPaper);
        if (p.Item1 == null)
            return text + ".";
        var w = s.LayoutPortrait ? Math.Min(p.Item2, p.Item3) : Math.Max(p.Item2, p.Item3);
        var h = s.LayoutPortrait ? Math.Max(p.Item2, p.Item3) : Math.Min(p.Item2, p.Item3);
        if (!(wMm <= w - 20 + 0.5) || !(hMm <= h - 20 + 0.5))
            return text + " — KHÔNG VỪA, bấm tạo sẽ hỏi đổi tỷ lệ!";
        return text + ".";
    }

    static void DrawOn(Canvas c, FrameDrawing d, double x0, double y0, double x1, double y1)
    {
        // k fits the extents into the canvas less 8 px on each side, and ox and oy centre the
        // result. A 330 × 250 canvas with 1000 × 500 m extents gives k = min(0.314, 0.468) =
        // 0.314, ox = 8 and oy = 46.5.
        var k = Math.Min((c.Width - 16) / (x1 - x0), (c.Height - 16) / (y1 - y0));
        var ox = (c.Width - (x1 - x0) * k) / 2;
        var oy = (c.Height - (y1 - y0) * k) / 2;

        // Canvas y grows downward, so drawing y is flipped against the canvas height.
        Point P(double x, double y) => new(ox + (x - x0) * k, c.Height - (oy + (y - y0) * k));

        foreach (var shape in d.Shapes)
        {
            // The outer frame layer is drawn black and heavier, colour 8 gray and everything else
            // dim gray. Widths in metres are multiplied by k with at least 1 px, and zero-width
            // lines are drawn at 0.7 px.
            var outer = shape.Layer == "TD-KHUNG_MANH_NGOAI";
            var line = new System.Windows.Shapes.Polyline
            {
                Stroke = outer ? Brushes.Black : shape.Color == 8 ? Brushes.Gray : Brushes.DimGray,
                StrokeThickness = outer ? 1.6 : shape.Width > 0 ? Math.Max(1, shape.Width * k) : 0.7,
            };
            foreach (var (x, y) in shape.Points)
                line.Points.Add(P(x, y));
            // A closed shape repeats its first point, because a WPF Polyline does not close
            // itself.
            if (shape.Closed && shape.Points.Count > 0)
                line.Points.Add(P(shape.Points[0].Item1, shape.Points[0].Item2));
            c.Children.Add(line);
        }

        foreach (var label in d.Labels)
        {
            var text = new TextBlock
            {
                Text = label.Text,
                FontSize = Math.Max(4, label.Height * k * 1.1),
                Foreground = Brushes.Black,
                FontFamily = new FontFamily("Arial"),
            };
            // Measuring before adding the label gives its rendered size, which the alignment
            // offsets need.
            text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var w = text.DesiredSize.Width;
            var h = text.DesiredSize.Height;
            var at = P(label.X, label.Y);
            var dx = label.Align switch
            {
                FrameAlign.Center => -w / 2,
                FrameAlign.Right => -w,
                _ => 0.0,
            };
            // Labels flagged Middle are centred vertically; the others are raised by 80% of the
            // box height, so the anchor sits near the bottom of the text.
            var dy = label.Middle ? -h / 2 : -h * 0.8;
            // Rotation in radians becomes degrees and is negated because of the flipped y axis;
            // rotated labels are centred on the anchor whatever their alignment.
            if (Math.Abs(label.Rotation) > 1e-6)
            {
                text.RenderTransformOrigin = new(0.5, 0.5);
                text.RenderTransform = new RotateTransform(-label.Rotation * 180 / Math.PI);
                dx = -w / 2;
                dy = -h / 2;
            }
            Canvas.SetLeft(text, at.X + dx);
            Canvas.SetTop(text, at.Y + dy);
            c.Children.Add(text);
        }
    }

    /// <summary>
    /// Always stores the selection, tab and rebuild flag, even when it then refuses. Frame actions
    /// need a selection, and Create, Save and Apply need valid inputs. Other actions still close on
    /// invalid inputs, leaving the last valid settings in _st.S.
    /// </summary>
    void Finish(AreaFrameAction action, bool needFrame)
    {
        var errors = new List<string>();
        var s = Read(errors);
        _st.Selected = _list.SelectedItems.OfType<AreaFrameRow>().Select(r => r.Name).ToList();
        _st.Tab = _tabs.SelectedIndex;
        _st.RebuildLayout = _rebuild.IsChecked == true;
        if (needFrame && _st.Selected.Count == 0)
        {
            _status.Text = "Chọn khung trong danh sách (thẻ 5) trước.";
            return;
        }
        if ((action is AreaFrameAction.Create or AreaFrameAction.Save or AreaFrameAction.Apply) && errors.Count > 0)
        {
            _status.Text = string.Join("  ", errors);
            return;
        }
        if (errors.Count == 0)
            _st.S = s;
        _action = action;
        // Setting DialogResult closes the window and ends ShowModalWindow in Show.
        DialogResult = true;
    }

    /// <summary>
    /// Uses the first selected row and keeps the current inputs, but overwrites style and scale
    /// with the frame's own. It then refills and runs Changed, because Fill suppresses the change
    /// handlers.
    /// </summary>
    void LoadFromFrame()
    {
        if (_list.SelectedItem is not AreaFrameRow row)
        {
            _status.Text = "Chọn một khung trong danh sách.";
            return;
        }
        var s = Read(new List<string>());
        s.SetStyle(row.Style);
        s.Scale = row.ScaleValue;
        Fill(s);
        Changed();
        _status.Text = "Đã nạp thông số của khung \"" + row.Name +
                       "\" vào các ô (thẻ 2–3). Sửa rồi bấm \"Áp thông số đang nhập cho khung\".";
    }

    /// <summary>
    /// Reloads the built-ins plus the user presets and selects the first entry; it runs again after
    /// every change to the preset file.
    /// </summary>
    void _presetsLoad()
    {
        _preset.ItemsSource = AreaFramePresets.All();
        _preset.SelectedIndex = 0;
    }

    /// <summary>
    /// Applies the preset with ApplyPreset onto a fresh read of the current inputs, so the result
    /// starts from what the form holds, then refills and refreshes the preview.
    /// </summary>
    void LoadPreset()
    {
        if (_preset.SelectedItem is not AreaFramePreset preset)
            return;
        var s = Read(new List<string>());
        s.ApplyPreset(preset.Settings);
        Fill(s);
        Changed();
        _status.Text = "Đã nạp mẫu \"" + preset.Name + "\".";
    }

    /// <summary>
    /// Saves only valid inputs, and a blank name cancels. Put's ArgumentException for an empty or
    /// built-in name goes to the status line instead of escaping.
    /// </summary>
    void SavePreset()
    {
        var errors = new List<string>();
        var s = Read(errors);
        if (errors.Count > 0)
        {
            _status.Text = string.Join("  ", errors);
            return;
        }
        var name = InputDialog.Ask("ZALDELIA CAD - Lưu mẫu Lưới & khung", "Tên mẫu:", "");
        if (string.IsNullOrWhiteSpace(name))
            return;
        try
        {
            AreaFramePresets.Put(name, s);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _status.Text = ex.Message;
            return;
        }
        _presetsLoad();
        // Put stores the trimmed name, so matching on name.Trim() finds the entry just saved.
        _preset.SelectedItem = ((IEnumerable<AreaFramePreset>)_preset.ItemsSource)
            .FirstOrDefault(x => x.Name == name.Trim());
        _status.Text = "Đã lưu mẫu \"" + name.Trim() + "\" (%AppData%\\DraneVik\\mau-luoikhung.json).";
    }

    void DeletePreset()
    {
        if (_preset.SelectedItem is not AreaFramePreset preset)
            return;
        // Remove returns false for any name missing from the user file, which covers every
        // built-in.
        try
        {
            _status.Text = AreaFramePresets.Remove(preset.Name)
                ? "Đã xóa mẫu \"" + preset.Name + "\"."
                : "Mẫu có sẵn không xóa được.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _status.Text = ex.Message;
            return;
        }
        _presetsLoad();
    }

    void ExportPresets()
    {
        var dlg = new SaveFileDialog
        {
            Title = "Xuất mẫu Lưới & khung",
            FileName = "Mau luoi khung ZALDELIA.json",
            Filter = "Mẫu ZALDELIA (*.json)|*.json",
        };
        if (dlg.ShowDialog(this) != true)
            return;
        try
        {
            // Write failures are reported in the status instead of closing the dialog.
            AreaFramePresets.Export(dlg.FileName);
            _status.Text = "Đã xuất mẫu: " + dlg.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _status.Text = "Không ghi được tệp: " + ex.Message;
        }
    }

    void ImportPresets()
    {
        var dlg = new OpenFileDialog { Title = "Nhập mẫu Lưới & khung", Filter = "Mẫu ZALDELIA (*.json)|*.json" };
        if (dlg.ShowDialog(this) != true)
            return;
        try
        {
            // Import rewrites the user file and returns how many new names were added; the combo
            // list is refreshed only when it succeeds.
            _status.Text = $"Đã nhập {AreaFramePresets.Import(dlg.FileName)} mẫu.";
            _presetsLoad();
        }
        catch (Exception ex) when
            (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException)
        {
            _status.Text = "Không đọc được tệp mẫu: " + ex.Message;
        }
    }
}
