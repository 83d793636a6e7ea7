/*
 * Builds the printing ribbon panels and keeps them in two-way sync with the shared PrintController
 * instance. BuildPanels creates every control into static fields, then FillAll loads the combo
 * lists and Wire attaches handlers, so the fields must exist before either runs. A user change on
 * the ribbon goes through OnPick or FromRibbon into the controller, after which SyncFromController
 * reads the controller's state back onto every control. A controller change goes through
 * OnControllerChanged instead. The static _syncing flag marks programmatic updates, so the events
 * those updates raise are not fed back into the controller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.Windows;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Printing.UI;

/// <summary>
/// Tab "In ấn" trên Ribbon.
/// </summary>
public static class PrintRibbonTab
{
    /// <summary>
    /// Builds all panels on a temporary tab, then copies them into a list and empties the tab, so
    /// the caller receives the panels without the tab that held them.
    /// </summary>
    public static IReadOnlyList<RibbonPanel> BuildPanels()
    {
        var tab = new RibbonTab();

        // 1. Chọn tờ
        tab.Panels.Add(RibbonBuilder.Panel("Chọn tờ",
            RibbonBuilder.Large("Chọn\nvùng", "ZALDELIA_IN_CHONVUNG", "Bôi đen một loạt bản vẽ — plugin tự nhận khung ngoài của từng bản vẽ và đưa vào danh sách in.", "select"),
            RibbonBuilder.Large("Khung\ntổng", "ZALDELIA_IN_KHUNGTONG", "Chọn một rectangle (hoặc bấm 2 góc) bao các bản vẽ — plugin tự nhận khung của từng bản vẽ bên trong, không phải bôi đen nên không lag với hàng chục bản vẽ. Thứ tự tự nhận: xếp 1 hàng trái → phải, 1 cột trên → dưới, lưới theo chiều nhiều tờ hơn.", "frame"),
            RibbonBuilder.Stack(
                RibbonBuilder.Small("Quét cả bản vẽ", "ZALDELIA_IN_QUET", "Tìm mọi khung trong bản vẽ theo quy tắc (khung mẫu / block / layer).", "scan"),
                RibbonBuilder.Small("Chọn khung", "ZALDELIA_IN_CHONKHUNG", "Chọn từng khung (polyline chữ nhật / block) cần in — cho bản vẽ lộn xộn.", "frame"),
                RibbonBuilder.Small("Chọn 2 góc", "ZALDELIA_IN_2GOC", "Chọn 2 góc một vùng in bất kỳ.", "window")),
            RibbonBuilder.Menu("Nhận khung", "Dạy plugin nhận khung bản vẽ của phòng (dùng cho \"Quét cả bản vẽ\"): theo khung mẫu, block khung tên, layer; xem / sửa quy tắc.", "sample",
                false,
                RibbonBuilder.Small("Khung mẫu", "ZALDELIA_IN_KHUNGMAU", "Chọn 1 khung trên bản vẽ: tìm mọi khung cùng kích thước (không phụ thuộc layer).", "sample"),
                RibbonBuilder.Small("Block mẫu", "ZALDELIA_IN_BLOCKMAU", "Chọn 1 block khung tên: tìm mọi block cùng tên.", "block"),
                RibbonBuilder.Small("Layer mẫu", "ZALDELIA_IN_LAYERMAU", "Chọn 1 polyline: tìm mọi polyline chữ nhật cùng layer.", "layer"),
                RibbonBuilder.Small("Quy tắc…", "ZALDELIA_IN_QUYTAC", "Xem / bật tắt / xóa các quy tắc nhận khung.", "rules"))));

        // 2. Hồ sơ & thiết lập
        _profile = RibbonBuilder.Combo("Hồ sơ", 230, "Hồ sơ in: bộ thiết lập máy in, khổ, nét, tên file...");
        _device = RibbonBuilder.Combo("Máy in hồ sơ", 210, "Máy in của hồ sơ đang chọn (PDF hoặc máy in giấy) — dùng cho nút In PDF.");
        // Item tags come from PaperChoices keys such as "exact:A2" or "auto"; SyncFromController
        // rebuilds the same key from the controller's paper mode to select the matching item.
        _paper = RibbonBuilder.Combo("Khổ", 210, "Đúng khung = trang PDF đúng tỉ lệ khung (không thừa lề). Tự nhận = chọn khổ chuẩn theo kích thước khung.");
        _color = RibbonBuilder.Combo("Màu", 150, "Bảng nét in (CTB).");
        _orientation = RibbonBuilder.Combo("Hướng", 178, "Hướng giấy.");
        // Its IsChecked is not bound directly; Wire pushes changes into Controller.MergePdf, and
        // SyncFromController writes the controller value back.
        _merge = new RibbonToggleButton
        {
            Text = "Ghép 1 PDF",
            ShowText = true,
            ShowImage = true,
            Image = IconFactory.Get("merge", 16),
            Size = RibbonItemSize.Standard,
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            ToolTip = "Ghép tất cả các tờ thành 1 file PDF có mục lục.",
        };
        // SyncFromController enables this toggle only while MergePdf is on.
        _mergedOnly = new RibbonToggleButton
        {
            Text = "Chỉ giữ file gộp",
            ShowText = true,
            ShowImage = true,
            Image = IconFactory.Get("clear", 16),
            Size = RibbonItemSize.Standard,
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            ToolTip = "Bật: chỉ lưu file PDF gộp, không lưu PDF lẻ từng tờ. Tắt (mặc định): lưu cả file lẻ và file gộp. Chỉ dùng khi bật \"Ghép 1 PDF\".",
        };

        tab.Panels.Add(RibbonBuilder.Panel("Hồ sơ & thiết lập",
            RibbonBuilder.Stack(_profile, RibbonBuilder.Small("Thiết lập hồ sơ…", "ZALDELIA_IN_THIETLAP", "Mở hộp thoại thiết lập chi tiết, lưu / nhập / xuất hồ sơ.", "gear")),
            RibbonBuilder.Stack(_device, _paper, _color),
            RibbonBuilder.Stack(_orientation, _merge, _mergedOnly)));

        // 3. In
        _printer = RibbonBuilder.Combo("Máy in giấy", 200, "Máy in dùng cho nút \"In máy in giấy\" (không đổi hồ sơ).");
        // _plot is assigned inside the panel call; SyncPlotButton later swaps its text, icons and
        // tooltip between the PDF and paper-printer forms.
        tab.Panels.Add(RibbonBuilder.Panel("In",
            _plot = RibbonBuilder.Large("In\nPDF", "ZALDELIA_IN_PDF", "In các tờ đã chọn ra PDF theo hồ sơ hiện tại. Chưa có tờ nào thì bôi đen các bản vẽ cần in rồi in luôn.", "pdf"),
            RibbonBuilder.Large("In máy\nin giấy", "ZALDELIA_IN_MAYIN", "In các tờ đã chọn ra máy in giấy bên dưới.", "printer"),
            RibbonBuilder.Stack(_printer, RibbonBuilder.Small("Mở thư mục PDF", "ZALDELIA_IN_THUMUC", "Mở thư mục chứa PDF vừa in.", "folder"))));

        // Created after the "In" panel but inserted at index 1, so the sheet-list panel appears
        // directly after the "Chọn tờ" panel.
        _numbers = new RibbonToggleButton
        {
            Text = "Số khung",
            ShowText = true,
            ShowImage = true,
            LargeImage = IconFactory.Get("numbers", 32),
            Image = IconFactory.Get("numbers", 16),
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            ToolTip = "Hiện / ẩn khung xanh và số thứ tự tờ trên bản vẽ (không ghi vào file)."
        };

        // 4. Danh sách tờ
        tab.Panels.Insert(1, RibbonBuilder.PanelMore("Danh sách tờ",
            new RibbonItem[]
            {
                _numbers,
                RibbonBuilder.Stack(
                    RibbonBuilder.Small("Xóa danh sách", "ZALDELIA_IN_XOA", "Xóa toàn bộ danh sách tờ.", "clear")),
            },
            new RibbonItem[]
            {
                RibbonBuilder.Small("In nhiều bản vẽ", "ZALDELIA_IN_NHIEUFILE", "In nhiều tệp DWG (chọn tệp hoặc cả thư mục) ra PDF theo hồ sơ đang chọn, tự nhận khung từng bản vẽ, ghép 1 PDF chung. Tệp lỗi / bị khóa được bỏ qua và báo ở bảng kết quả.", "files"),
                RibbonBuilder.Small("Ghép PDF", "ZALDELIA_IN_GHEPPDF", "Ghép các tệp PDF bất kỳ theo thứ tự tự chọn (sắp tên 1, 2, 10), có mục lục. Tệp có mật khẩu / hỏng được bỏ qua và báo tên.", "merge"),
            }));

        // Clearing the cached mode makes the first SyncPlotButton call always redraw the newly
        // built button, even if a previous build cached the same mode.
        _plotIsPdf = null;
        // Lists are filled before Wire attaches handlers, and FillAll also holds _syncing, so
        // filling and the initial selection never write back into the controller.
        FillAll();
        Wire();

        var panels = tab.Panels.ToList();
        tab.Panels.Clear();
        return panels;
    }

    /// <summary>
    /// Also runs on every ProfilesChanged event, so all lists are rebuilt from the controller's
    /// current data, not only the profile list.
    /// </summary>
    private static void FillAll()
    {
        _syncing = true;
        try
        {
            // Items are tagged with the profile Name but show DisplayName; SyncFromController
            // selects by Name.
            RibbonBuilder.FillCombo(_profile, Controller.Profiles.Select(p => ((object)p.Name, p.DisplayName)));

            // ---- Nhóm hồ sơ & thiết lập ----
            RibbonBuilder.FillCombo(_device, Controller.Devices.Select(d => ((object)d, d)));
            RibbonBuilder.FillCombo(_paper, PaperChoices.Select(p => ((object)p.value, p.label)));
            // The tag is the style sheet string itself; only the label is the capitalized colour
            // name.
            RibbonBuilder.FillCombo(_color, Controller.StyleSheets.Select(s => ((object)s, Capitalize(PrintController.ColorName(s)))));
            RibbonBuilder.FillCombo(_orientation, Controller.Orientations.Select(o => ((object)o.Value, o.Text)));
            RibbonBuilder.FillCombo(_printer, Controller.PaperPrinters.Select(p => ((object)p, p)));

            // Selection happens inside the _syncing guard, so the CurrentChanged events it raises
            // are ignored.
            SyncFromController();
        }
        finally
        {
            _syncing = false;
        }
    }

    private static void Wire()
    {
        _profile.CurrentChanged += (_, _) => OnPick(_profile, v => Controller.SelectProfile((string)v));
        _device.CurrentChanged += (_, _) => OnPick(_device, v => Controller.Device = (string)v);
        _paper.CurrentChanged += (_, _) => OnPick(_paper, v => Controller.QuickPaper((string)v));
        _color.CurrentChanged += (_, _) => OnPick(_color, v => Controller.StyleSheet = (string)v);
        _orientation.CurrentChanged += (_, _) => OnPick(_orientation, v => Controller.Orientation = (PaperOrientation)v);
        // The paper printer is written to the saved PrintSession settings rather than to the
        // controller; SyncFromController reads it back through ResolvePaperPrinter.
        _printer.CurrentChanged += (_, _) => OnPick(_printer, v =>
        {
            PrintSession.Settings.PrinterDevice = (string)v;
            PrintSession.SaveSettings();
        });

        // Only IsChecked changes are forwarded; other property changes, such as the IsEnabled set
        // during sync, are ignored.
        _merge.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RibbonCommandItem.IsChecked))
                FromRibbon(() => Controller.MergePdf = _merge.IsChecked);
        };
        _mergedOnly.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RibbonCommandItem.IsChecked))
                FromRibbon(() => Controller.KeepMergedOnly = _mergedOnly.IsChecked);
        };

        _numbers.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RibbonCommandItem.IsChecked))
                FromRibbon(() => Controller.ShowNumbers = _numbers.IsChecked);
        };

        if (!_controllerWired)
        {
            _controllerWired = true;
            Controller.PropertyChanged += OnControllerChanged;
            // A changed profile set refills every combo, not just the profile list.
            Controller.ProfilesChanged += (_, _) => FillAll();
        }
    }

    /// <summary>
    /// The current item's Tag holds the value. If nothing is selected, or the current item is not a
    /// RibbonItem, nothing is applied.
    /// </summary>
    private static void OnPick(RibbonCombo combo, Action<object> apply)
    {
        var value = (combo.Current as RibbonItem)?.Tag;
        if (value != null)
            FromRibbon(() => apply(value));
    }

    // Ribbon → controller, khóa vòng lặp,
    // bắt + ghi log mọi exception.
    private static void FromRibbon(Action action)
    {
        // A set flag means the change came from SyncFromController or FillAll, so it is dropped to
        // avoid an update loop.
        if (_syncing)
            return;

        // Exceptions are logged and swallowed. The sync below still runs, so a value the
        // controller rejected is replaced on the ribbon by the controller's actual value.
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Log.Error("Lỗi thao tác Ribbon In ấn", ex);
        }

        // The guard covers the re-sync so the selection and toggle events it raises do not call
        // back into the controller.
        _syncing = true;
        try
        {
            SyncFromController();
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>Controller → Ribbon (đồng bộ hiển thị).</summary>
    private static void OnControllerChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Controller events raised while a sync is already running are skipped; that sync reads
        // the full state anyway.
        if (_syncing)
            return;

        _syncing = true;
        try
        {
            SyncFromController();
        }
        finally
        {
            _syncing = false;
        }
    }

    private static void SyncFromController()
    {
        // Before BuildPanels has run, the controls do not exist, so a controller event at that
        // point does nothing.
        if (_profile == null)
            return;

        RibbonBuilder.SelectComboValue(_profile, Controller.SelectedProfile.Name);

        // ---- Nhóm hồ sơ & thiết lập ----
        RibbonBuilder.SelectComboValue(_device, Controller.Device);
        // For example, ExactFrame with Paper "A2" gives "exact:A2" (label "Đúng khung - cao A2"),
        // Auto gives "auto", and a fixed A3 paper gives "A3".
        var paperKey = Controller.PaperMode switch
        {
            PaperMode.ExactFrame => "exact:" + Controller.Paper,
            PaperMode.Auto => "auto",
            _ => Controller.Paper,
        };
        RibbonBuilder.SelectComboValue(_paper, paperKey);
        // The lookup ignores case so the combo receives the list's own spelling of the style
        // sheet; with no match the value is null.
        RibbonBuilder.SelectComboValue(_color, Controller.StyleSheets.FirstOrDefault(s =>
            s.Equals(Controller.StyleSheet, StringComparison.OrdinalIgnoreCase)));
        RibbonBuilder.SelectComboValue(_orientation, Controller.Orientation);
        RibbonBuilder.SelectComboValue(_printer, Controller.ResolvePaperPrinter());

        // Values are compared before assignment, so unchanged toggles raise no PropertyChanged
        // event.
        if (_merge.IsChecked != Controller.MergePdf)
            _merge.IsChecked = Controller.MergePdf;
        if (_mergedOnly.IsChecked != Controller.KeepMergedOnly)
            _mergedOnly.IsChecked = Controller.KeepMergedOnly;
        _mergedOnly.IsEnabled = Controller.MergePdf; // chỉ áp dụng khi ghép 1 PDF
        if (_numbers.IsChecked != Controller.ShowNumbers)
            _numbers.IsChecked = Controller.ShowNumbers;

        SyncPlotButton();
    }

    /// <summary>
    /// Nút chính đổi ngữ nghĩa theo hồ sơ:
    /// hồ sơ PDF → "In PDF", hồ sơ máy in giấy → "In máy in".
    /// </summary>
    private static void SyncPlotButton()
    {
        // A missing or disabled button is left untouched.
        if (_plot == null || !_plot.IsEnabled)
            return;

        var pdf = Controller.IsPdf;
        // The cached mode skips rebuilding text, icons and tooltip when the profile type has not
        // changed.
        if (_plotIsPdf == pdf)
            return;

        _plotIsPdf = pdf;
        var icon = pdf ? "pdf" : "printer";
        _plot.Text = pdf ? "In\nPDF" : "In\nmáy in";
        _plot.LargeImage = IconFactory.Get(icon, 32);
        _plot.Image = IconFactory.Get(icon, 16);
        // The tooltip is updated only when it is a RibbonToolTip; any other tooltip keeps its
        // original text.
        if (_plot.ToolTip is RibbonToolTip tip)
        {
            tip.Title = pdf ? "In PDF" : "In máy in (theo hồ sơ)";
            tip.Content = pdf
                ? "In các tờ đã chọn ra PDF theo hồ sơ hiện tại. Chưa có tờ nào thì bôi đen các bản vẽ cần in rồi in luôn."
                : "Hồ sơ đang chọn in ra máy in giấy (ô \"Máy in hồ sơ\") — bấm là in các tờ đã chọn ra giấy. Muốn ra PDF: chọn hồ sơ PDF.";
        }
    }

    /// <summary>
    /// An empty string is returned unchanged; otherwise only the first character is upper-cased, so
    /// "đen" becomes "Đen".
    /// </summary>
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s.Substring(1);

    private static PrintController Controller => PrintController.Instance;

    /// <summary>Các lựa chọn khổ giấy trong combo Ribbon: giá trị → nhãn.</summary>
    private static readonly (string value, string label)[] PaperChoices =
    [
        ("exact:A3", "Đúng khung - cao A3"),
        ("exact:A2", "Đúng khung - cao A2"),
        ("exact:A1", "Đúng khung - cao A1"),
        ("exact:A0", "Đúng khung - cao A0"),
        ("exact:auto", "Đúng khung - theo khổ tự nhận"),
        ("auto", "Tự nhận khổ chuẩn"),
        ("A4", "Khổ cố định A4"),
        ("A3", "Khổ cố định A3"),
        ("A2", "Khổ cố định A2"),
        ("A1", "Khổ cố định A1"),
        ("A0", "Khổ cố định A0")
    ];

    // Nhóm hồ sơ & thiết lập
    private static RibbonCombo? _profile;
    /// <summary>
    /// All controls are null until BuildPanels assigns them; SyncFromController checks only
    /// _profile before using the rest.
    /// </summary>
    private static RibbonCombo? _device;
    private static RibbonCombo? _paper;
    private static RibbonCombo? _color;
    private static RibbonCombo? _orientation;
    private static RibbonCombo? _printer;
    private static RibbonToggleButton? _merge;
    private static RibbonToggleButton? _mergedOnly;
    private static RibbonToggleButton? _numbers;
    private static RibbonButton? _plot;
    /// <summary>
    /// Null means the plot button has not yet been drawn for either mode; true and false record the
    /// mode it currently shows.
    /// </summary>
    private static bool? _plotIsPdf;

    /// <summary>
    /// True while code is updating the ribbon itself; FromRibbon and OnControllerChanged return
    /// early while it is set.
    /// </summary>
    private static bool _syncing;

    /// <summary>
    /// True once the shared controller's handlers are attached; they read the static fields, so
    /// one attachment serves every build.
    /// </summary>
    private static bool _controllerWired;
}
