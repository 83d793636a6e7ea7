/*
 * Builds the whole conversion dialog in code over a drawing database and an optional set of picked
 * objects, and rescans the drawing whenever the user changes an option, so the grids and summary
 * always show what applying would change. The constructor copies the rule table into an editable
 * collection and wires the option controls, the Loaded event and the Preview button to Preview.
 * Preview reads every control through CurrentSettings, calls UnicodeService.Scan, keeps the result
 * in Plan, fills the two result grids and the summary, and enables Apply only when something would
 * change. DoApply rescans once more, then closes with Action set to Apply. The pick button closes
 * with Action set to Select. Export and import write and read the rule table as JSON.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Text.Logic;
using DraneVik.Plugin.UI;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridColumn = System.Windows.Controls.DataGridColumn;
using DataGridHeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility;
using DataGridLength = System.Windows.Controls.DataGridLength;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using MessageBox = DraneVik.Plugin.Core.Dialogs;
using Brushes = System.Windows.Media.Brushes;
using Orientation = System.Windows.Controls.Orientation;
using WindowStartupLocation = System.Windows.WindowStartupLocation;

namespace DraneVik.Plugin.Features.Text.UI;

/// <summary>What the dialog was closed for.</summary>
public enum UnicodeDialogAction { None, Select, Apply }

/// <summary>
///     Dialog for <see cref="UnicodeCommand" />: pick the range and direction, review the planned
///     text / style changes, then apply.
/// </summary>
public sealed class UnicodeDialog : Window
{
    private static readonly JsonSerializerOptions JsonOpts = new()
        { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly Database _db;

    /// <summary>
    /// Null means the caller has no selection: the selection radio is then disabled and Scan always
    /// gets null, which is the whole-drawing path.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyCollection<ObjectId>? _selection;
    private readonly Button _apply;
    private readonly RadioButton _all;
    private readonly CheckBox _blocks;
    private readonly DataGrid _styles;
    private readonly DataGrid _texts;
    private readonly TextBlock _summary;
    /// <summary>Mapping table rows, editable in the dialog.</summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<FontRule> _rules;

    private readonly RadioButton _sel;
    private readonly RadioButton _toTcvn, _toUni;
    private readonly CheckBox _guess, _fix;
    private readonly ComboBox _fallback;

    public UnicodeDialog(Database db, System.Collections.Generic.IReadOnlyCollection<ObjectId>? selection,
        UnicodeSettings settings, bool startWithSelection, TextDirection dir)
    {
        _db = db;
        _selection = selection;
        // Each rule is copied into a new FontRule, so edits in the grid never touch the settings
        // object the caller passed in.
        _rules = new System.Collections.ObjectModel.ObservableCollection<FontRule>(
            settings.Rules.Select(r => new FontRule { From = r.From, To = r.To }));
        Title = "ZALDELIA CAD - Đổi chữ TCVN3 / VNI sang Unicode";
        Width = 900;
        Height = 700;
        MinWidth = 760;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        FontSize = 12.5;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        // Every Zaldelia.* key used below is looked up in this theme dictionary;
        // SetResourceReference keeps the lookup live instead of copying the value once.
        Resources.MergedDictionaries.Add(new ResourceDictionary
            { Source = new Uri("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative) });
        SetResourceReference(BackgroundProperty, "Zaldelia.Bg");
        SetResourceReference(ForegroundProperty, "Zaldelia.Text");

        var root = new StackPanel();
        root.Children.Add(Styled(new TextBlock { Text = "Đổi chữ tiếng Việt mã cũ sang Unicode" }, "Zaldelia.Title"));
        root.Children.Add(Styled(new TextBlock
        {
            Text =
                "Chữ gõ bằng font .VnTime, .VnArial (TCVN3) hoặc VNI-Times trên máy cũ hiện thành \"MÆt c¾t\" "
                + "ở máy khác. Lệnh đổi chữ sang Unicode và đổi kiểu chữ sang font quốc tế "
                + "(Times New Roman, Arial — có sẵn trên mọi Windows). Một lần U (Ctrl+Z) là trở lại như cũ.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10)
        }, "Zaldelia.Hint"));

        // --- scope ---
        var scope = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        scope.Children.Add(Styled(new TextBlock { Text = "Phạm vi:", Width = 70, VerticalAlignment = VerticalAlignment.Center }, "Zaldelia.Label"));
        // Exactly one scope radio starts checked: _sel only when a selection exists and the caller
        // asked to start with it. For example, with 12 picked objects and startWithSelection
        // false, _all is on and _sel reads "(12)", enabled but off.
        _all = Radio("Cả bản vẽ", "scope", selection is null || !startWithSelection);
        _sel = Radio(selection is null ? "Đối tượng chọn (chưa chọn)" : $"Đối tượng chọn ({selection.Count})",
            "scope", selection is not null && startWithSelection);
        _sel.IsEnabled = selection is not null;
        var pickBtn = new Button { Content = "Chọn đối tượng...", Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(4, 0, 0, 0) };
        pickBtn.SetResourceReference(StyleProperty, "Zaldelia.Flat");
        // Setting DialogResult on a modally shown window closes it. Action is set first so the
        // caller can read it after ShowDialog returns false.
        pickBtn.Click += (_, _) => { Action = UnicodeDialogAction.Select; DialogResult = false; };
        scope.Children.Add(_all);
        scope.Children.Add(_sel);
        scope.Children.Add(pickBtn);
        root.Children.Add(scope);

        // --- direction: TCVN3/VNI -> Unicode, or Unicode -> TCVN3 for sending a drawing out ---
        var dirrow = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        dirrow.Children.Add(Styled(new TextBlock { Text = "Chiều đổi:", Width = 70, VerticalAlignment = VerticalAlignment.Center }, "Zaldelia.Label"));
        // Direction reports ToUnicode whenever _toTcvn is not checked, so the first radio is also
        // the fallback reading.
        _toUni = Radio("TCVN3 / VNI → Unicode", "dir", dir == TextDirection.ToUnicode);
        _toTcvn = Radio("Unicode → TCVN3 (gửi bản vẽ cho máy chỉ có font .Vn)",
            "dir", dir == TextDirection.ToTcvn3);
        dirrow.Children.Add(_toUni);
        dirrow.Children.Add(_toTcvn);
        root.Children.Add(dirrow);

        _blocks = Check("Đổi cả chữ trong block (thuộc tính, chữ trong định nghĩa block)", settings.IncludeBlocks);
        _guess = Check("Tự nhận chữ TCVN3 / VNI cả khi kiểu chữ đã bị đổi sang font khác (chữ hiện \"Mét kh¸c\")",
            settings.Guess);
        var fixRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        _fix = Check("Sửa lỗi font: kiểu chữ dùng font máy này không có → đổi sang", settings.FixMissing);
        _fix.Margin = new Thickness(0, 0, 6, 0);
        // Editable, so any typed font name is allowed, not only StandardFonts. CurrentSettings
        // trims the text and substitutes Arial when it is blank.
        _fallback = new ComboBox { Width = 160, IsEditable = true, ItemsSource = FontRules.StandardFonts,
            Text = settings.MissingFallback };
        fixRow.Children.Add(_fix);
        fixRow.Children.Add(_fallback);
        root.Children.Add(_blocks);
        root.Children.Add(_guess);
        root.Children.Add(fixRow);

        // --- results ---
        _texts = Grid(("LOẠI", "Kind", 130), ("LAYER", "Layer", 130), ("TRƯỚC", "Before", 270), ("SAU", "After", 270));
        _styles = Grid(("KIỂU CHỮ", "Name", 170), ("FONT CŨ", "OldFont", 190), ("FONT MỚI", "NewFont", 190),
            ("LÝ DO", "Reason", 170));

        // --- mapping table ---
        var rulesGrid = new DataGrid
        {
            ItemsSource = _rules,
            AutoGenerateColumns = false,
            CanUserAddRows = true,
            CanUserDeleteRows = true,
            HeadersVisibility = DataGridHeadersVisibility.Column
        };
        // New rows added in the grid start with empty From and To. They stay in _rules, but
        // CurrentSettings drops any row whose From or To is blank.
        rulesGrid.Columns.Add(new DataGridTextColumn
            { Header = "FONT CŨ (tên TrueType hoặc tệp .shx)", Binding = new System.Windows.Data.Binding("From"), Width = 300 });
        rulesGrid.Columns.Add(new DataGridTextColumn
            { Header = "FONT UNICODE", Binding = new System.Windows.Data.Binding("To"), Width = 220 });
        var rulesBtns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        rulesBtns.Children.Add(FlatButton("Mặc định", () =>
        {
            // The reset replaces every row, including ones the user typed. It does not rescan, but
            // DoApply does, so applying still uses the new table.
            _rules.Clear();
            foreach (var r in UnicodeSettings.DefaultRules()) { _rules.Add(r); }
        }));
        rulesBtns.Children.Add(FlatButton("Xuất bảng...", ExportRules));
        rulesBtns.Children.Add(FlatButton("Nhập bảng...", ImportRules));
        rulesBtns.Children.Add(Styled(new TextBlock
        {
            Text = "Font cũ không có trong bảng: tên có Time / Roman → Times New Roman, còn lại → Arial.",
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0)
        }, "Zaldelia.Hint"));
        var rulesTab = new DockPanel();
        // In a DockPanel, docked children must be added before the last child, which fills the
        // rest. Here the buttons go to the bottom and the grid takes the remaining height.
        DockPanel.SetDock(rulesBtns, Dock.Bottom);
        rulesTab.Children.Add(rulesBtns);
        rulesTab.Children.Add(rulesGrid);

        var tabs = new TabControl { Margin = new Thickness(0, 8, 0, 0) };
        tabs.Items.Add(new TabItem { Header = "Chữ sẽ đổi", Content = _texts });
        tabs.Items.Add(new TabItem { Header = "Kiểu chữ sẽ đổi font", Content = _styles });
        tabs.Items.Add(new TabItem { Header = "Bảng đổi font", Content = rulesTab });

        _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        _summary.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Text");

        // --- buttons ---
        var buttons = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
        var cancel = new Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(18, 6, 18, 6) };
        _apply = new Button { Content = "Đổi", IsDefault = true, Padding = new Thickness(18, 6, 18, 6),
            Margin = new Thickness(0, 0, 8, 0) };
        _apply.SetResourceReference(StyleProperty, "Zaldelia.Primary");
        // Apply is IsDefault, so Enter also runs DoApply. Cancel is IsCancel, so Esc closes with a
        // false result and leaves Action untouched.
        _apply.Click += (_, _) => DoApply();
        var preview = new Button { Content = "Xem trước", Padding = new Thickness(14, 6, 14, 6) };
        preview.Click += (_, _) => Preview();
        DockPanel.SetDock(cancel, Dock.Right);
        DockPanel.SetDock(_apply, Dock.Right);
        DockPanel.SetDock(preview, Dock.Left);
        buttons.Children.Add(cancel);
        buttons.Children.Add(_apply);
        buttons.Children.Add(preview);

        // The add order matters: root goes on top, buttons go to the bottom, summary docks above
        // the buttons, and tabs, added last, fill the middle.
        var docker = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(root, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(_summary, Dock.Bottom);
        docker.Children.Add(root);
        docker.Children.Add(buttons);
        docker.Children.Add(_summary);
        docker.Children.Add(tabs); // Fill
        Content = docker;

        // Every scope, direction and option click reruns the full scan. Edits to the fallback text
        // or the rule grid do not trigger a rescan until one of these is clicked, Preview is
        // pressed, or Apply runs.
        foreach (var radio in new[] { _all, _sel, _toUni, _toTcvn })
        {
            radio.Click += (_, _) => Preview();
        }

        foreach (var check in new[] { _blocks, _guess, _fix })
        {
            check.Click += (_, _) => Preview();
        }

        // The first scan runs once the window has loaded, so the grids, summary and Apply state
        // are filled before the user acts.
        Loaded += (_, _) => Preview();
        ZaldeliaPalette.ReturnFocusOnLeave(this);
    }

    /// <summary>What the user wants to do after closing: apply the conversion or pick objects first.</summary>
    public UnicodeDialogAction Action { get; private set; }

    /// <summary>The direction picked in the dialog.</summary>
    public TextDirection Direction => _toTcvn.IsChecked == true ? TextDirection.ToTcvn3 : TextDirection.ToUnicode;

    /// <summary>The plan for the current options. Valid after <see cref="UnicodeDialogAction.Apply" />.</summary>
    public UnicodePlan? Plan { get; private set; }

    /// <summary>The settings currently in the dialog (for persisting on OK).</summary>
    public UnicodeSettings CurrentSettings() => new()
    {
        IncludeBlocks = _blocks.IsChecked == true,
        Guess = _guess.IsChecked == true,
        FixMissing = _fix.IsChecked == true,
        MissingFallback = string.IsNullOrWhiteSpace(_fallback.Text) ? "Arial" : _fallback.Text.Trim(),
        Rules = _rules.Where(r => !string.IsNullOrWhiteSpace(r.From) && !string.IsNullOrWhiteSpace(r.To))
            .Select(r => new FontRule { From = r.From.Trim(), To = r.To.Trim() })
            .ToList()
    };

    private void Preview()
    {
        try
        {
            // CurrentSettings builds fresh settings from the controls on every call. The selection
            // is passed only while its radio is checked; otherwise null asks for the whole
            // drawing.
            var plan = UnicodeService.Scan(_db, _sel.IsChecked == true ? _selection : null, CurrentSettings(), Direction);
            Plan = plan;
            // The grid binds at most the first 2000 text rows. All counts in the summary use the
            // full plan.Texts, and a note is added when rows are cut.
            _texts.ItemsSource = plan.Texts.Take(2000).ToList();
            _styles.ItemsSource = plan.Styles;
            // Each kind is printed with its count in N0 format. For example, a count of 1234 shows
            // as "1,234" under a culture that groups digits with commas.
            var kinds = string.Join(", ", plan.ByKind().Select(k => $"{k.Kind} {k.Count:N0}"));
            // The summary reports nothing to change only when both lists are empty. The kinds part
            // is left out when ByKind yields nothing.
            var msg = plan.Texts.Count == 0 && plan.Styles.Count == 0
                ? $"Đã quét {plan.Scanned:N0} đối tượng: không có chữ nào cần đổi."
                : $"Đã quét {plan.Scanned:N0} đối tượng: sẽ đổi {plan.Texts.Count:N0} chữ"
                    + (kinds.Length > 0 ? $" ({kinds})" : "") + $", {plan.Styles.Count} kiểu chữ.";
            if (plan.Texts.Count > 2000)
            {
                msg += " Bảng chỉ hiện 2.000 dòng đầu.";
            }

            if (plan.SkippedFields > 0)
            {
                msg += $"\nBỏ qua {plan.SkippedFields} chữ có trường (field) để khỏi mất trường — sửa tay nếu cần.";
            }

            if (plan.KeptStyles > 0)
            {
                // The style-name suffix shown follows the chosen direction, "-TCVN3" or
                // "-Unicode".
                msg += $"\nGiữ font cũ {plan.KeptStyles} kiểu chữ vì còn {plan.KeptTexts:N0} chữ chưa đổi dùng chúng "
                    + "(chữ trong block khi không tick \"Đổi cả chữ trong block\", chữ có trường) — "
                    + "chữ đã đổi sang kiểu mới \"<tên>" + (Direction == TextDirection.ToTcvn3 ? "-TCVN3" : "-Unicode") + "\".";
            }

            if (plan.Lowered > 0)
            {
                msg += $"\n{plan.Lowered} chữ hoa có dấu (Á, Ề…) TCVN3 không có mã riêng → ghi bằng mã chữ thường; "
                    + "muốn in hoa dùng font .VnTimeH.";
            }

            if (plan.SelectionOnly && plan.Styles.Any(s => s.Encoding))
            {
                msg += "\nChỉ đổi đối tượng chọn: tạo kiểu chữ mới \"<tên>" + (Direction == TextDirection.ToTcvn3 ? "-TCVN3" : "-Unicode")
                    + "\" cho các chữ này, chữ khác dùng kiểu cũ không bị ảnh hưởng.";
            }

            _summary.Text = msg;
            // DoApply relies on this flag to refuse a plan with nothing to change.
            _apply.IsEnabled = plan.Texts.Count > 0 || plan.Styles.Count > 0;
        }
        catch (Exception ex)
        {
            // Plan is assigned only after Scan returns, so after a failure it still holds the
            // previous plan. Disabling Apply here keeps that older plan from being applied.
            Log.Error("Xem trước đổi Unicode", ex);
            _summary.Text = "Không xem trước được: " + ex.Message;
            _apply.IsEnabled = false;
        }
    }

    private void DoApply()
    {
        // Rescanning right before closing makes Plan match the current controls, including rule
        // and fallback edits that never triggered a preview.
        Preview();
        // Both checks are needed: a failed rescan leaves an older Plan in place, and only the
        // disabled button shows that it is out of date.
        if (Plan is null || !_apply.IsEnabled)
        {
            return;
        }

        Action = UnicodeDialogAction.Apply;
        // Setting DialogResult to true closes the modal window and returns true from ShowDialog.
        DialogResult = true;
    }

    private void ExportRules()
    {
        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Xuất bảng đổi font",
            Filter = "Bảng đổi font (*.json)|*.json",
            FileName = "bang-doi-font-ZALDELIA.json"
        };
        if (sfd.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The cleaned rules from CurrentSettings are exported, with blank rows dropped and
            // names trimmed, not the raw grid rows.
            File.WriteAllText(sfd.FileName, JsonSerializer.Serialize(CurrentSettings().Rules, JsonOpts));
        }
        catch (Exception ex)
        {
            // A write failure only shows a warning; the dialog and its table stay as they were.
            MessageBox.Warn("Không ghi được tệp: " + ex.Message);
        }
    }

    private void ImportRules()
    {
        var ofd = new Microsoft.Win32.OpenFileDialog { Title = "Nhập bảng đổi font", Filter = "Bảng đổi font (*.json)|*.json" };
        if (ofd.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // A JSON null literal deserializes to null, which becomes an empty list. Rows with a
            // blank From are skipped; rows with a blank To are added to the grid but later dropped
            // by CurrentSettings.
            var rules = JsonSerializer.Deserialize<List<FontRule>>(File.ReadAllText(ofd.FileName), JsonOpts) ?? [];
            foreach (var r in rules.Where(r => !string.IsNullOrWhiteSpace(r.From)))
            {
                // Replace an existing font with the same name instead of listing it twice.
                var dup = _rules.FirstOrDefault(x => string.Equals(x.From.Trim(), r.From.Trim(), StringComparison.OrdinalIgnoreCase));
                // Names are compared trimmed and case-insensitive, so an imported ".vntime "
                // replaces ".VnTime". Only the first match is removed, so a name already listed
                // twice keeps one old row.
                if (dup is not null)
                {
                    _rules.Remove(dup);
                }

                // The imported row goes to the end of the table, not to the position of the row it
                // replaced.
                _rules.Add(r);
            }

            // Rescans so the grids and summary reflect the merged table.
            Preview();
        }
        catch (Exception ex)
        {
            MessageBox.Warn("Không đọc được bảng đổi font: " + ex.Message);
        }
    }

    /// <summary>
    /// Wraps a parameterless action as a Click handler on a button styled with the Flat theme
    /// style.
    /// </summary>
    private Button FlatButton(string text, Action click)
    {
        var btn = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
        btn.SetResourceReference(StyleProperty, "Zaldelia.Flat");
        btn.Click += (_, _) => click();
        return btn;
    }

    /// <summary>
    /// Builds a read-only grid whose columns come in order from the header, binding-path and width
    /// tuples.
    /// </summary>
    private static DataGrid Grid(params (string Header, string Bind, double Width)[] cols)
    {
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column };
        foreach (var c in cols)
        {
            grid.Columns.Add(new DataGridTextColumn { Header = c.Header, Binding = new System.Windows.Data.Binding(c.Bind), Width = c.Width });
        }

        return grid;
    }

    /// <summary>
    /// The group name keeps the scope pair and the direction pair independent: checking one radio
    /// unchecks only the others in its own group.
    /// </summary>
    private static RadioButton Radio(string text, string group, bool on)
    {
        var rb = new RadioButton { Content = text, GroupName = group, IsChecked = on, Margin = new Thickness(0, 3, 16, 3), VerticalAlignment = VerticalAlignment.Center };
        rb.SetResourceReference(ForegroundProperty, "Zaldelia.Text");
        return rb;
    }

    private static CheckBox Check(string text, bool on) =>
        new() { Content = text, IsChecked = on, Margin = new Thickness(0, 2, 0, 2) };

    /// <summary>
    /// Returns the same element after attaching the style, so it can be styled inline inside a
    /// Children.Add call.
    /// </summary>
    private static T Styled<T>(T e, string key) where T : FrameworkElement
    {
        e.SetResourceReference(StyleProperty, key);
        return e;
    }
}
