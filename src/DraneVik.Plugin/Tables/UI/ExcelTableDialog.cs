/*
 * Builds a WPF window in code that reads a table from clipboard text or from an Excel workbook,
 * lays it out with the current table preset, shows the result in a read-only grid and hands the
 * table, preset and optional source link back to the caller. Most inputs call Preview from their
 * LostFocus, Click or SelectionChanged handlers. Preview parses the preset fields, reads the
 * source through a one-entry cache, runs TableLayout.Build and refreshes the grid and summary. The
 * _loading flag is raised while code fills combos and fields, so those handlers do not preview
 * half-set state. Presets are edited in place and persisted through SettingsStore on save, delete
 * and import, while DoInsert records the final choices in the settings and closes with
 * DialogResult true.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Tables.Logic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Tables.UI;

/// <summary>
/// Hộp thoại lấy bảng từ Excel (clipboard hoặc tệp .xlsx) rồi chèn bảng AutoCAD
/// theo mẫu bảng — ô gộp, chữ/số đúng dạng, mẫu bảng được lưu lại.
/// </summary>
public sealed class ExcelTableDialog : Window
{
    /// <summary>
    /// Holds whatever settings.Normalize() returns. Settings exposes it, so the caller can read the
    /// presets and source choices changed in this window.
    /// </summary>
    private readonly TablesSettings _settings;
    private readonly RadioButton _clip, _file;
    private readonly TextBox _path, _range;
    private readonly ComboBox _sheet;
    private readonly CheckBox _link;

    private readonly ComboBox _preset, _font, _unit, _widths, _decimal, _layer;
    private readonly TextBox _textMm, _scale, _margin, _minRow, _maxCol;
    private readonly TextBox _headerRows, _headerFill, _lineColor, _textColor;
    private readonly CheckBox _headerBold, _keepStyle, _groupSpace;

    private readonly DataGrid _grid;
    private readonly TextBlock _summary;
    private readonly Button _insert;
    /// <summary>
    /// True while LoadSheets, FillPresets or ShowPreset set controls from code. Preview and the
    /// SelectionChanged handlers return early while it is set.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// One-entry cache of the last workbook read. It is keyed by path, file last-write ticks, sheet
    /// text and trimmed range, and clipboard reads never touch it.
    /// </summary>
    private string? _cacheKey;
    private (SourceTable Table, string Sheet, string Range)? _cache;

    /// <summary>
    /// Set only by DoInsert, right before DialogResult becomes true. Link is null for clipboard
    /// sources or when the remember-source box is unchecked.
    /// </summary>
    public (SourceTable Table, TablePreset Preset, TableLink? Link)? Result { get; private set; }
    public TablesSettings Settings => _settings;

    public ExcelTableDialog(TablesSettings settings)
    {
        _settings = settings.Normalize();

        Title = "ZALDELIA CAD - Excel → Bảng AutoCAD";
        Width = 920;
        Height = 760;
        MinWidth = 780;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        FontSize = 12.5;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative),
        });
        SetResourceReference(BackgroundProperty, "Zaldelia.Bg");
        SetResourceReference(ForegroundProperty, "Zaldelia.Text");

        var root = new StackPanel();
        root.Children.Add(Styled(new TextBlock { Text = "Excel → Bảng AutoCAD" }, "Zaldelia.Title"));
        root.Children.Add(Styled(new TextBlock
        {
            Text = "Lấy bảng từ Excel (dán clipboard hoặc đọc tệp .xlsx) thành bảng AutoCAD theo mẫu bảng: "
                + "giữ ô gộp, số đúng số chữ số lẻ như Excel hiển thị, chữ trái / số phải. "
                + "Bảng đọc từ tệp có thể nhớ nguồn để cập nhật khi Excel thay đổi.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 8),
        }, "Zaldelia.Hint"));

        var srcBox = new StackPanel { Margin = new Thickness(10) };
        // Only the stored value "file" starts in file mode; any other Source value starts with the
        // clipboard radio checked.
        bool fileMode = _settings.Source == "file";
        _clip = Radio("Dán từ clipboard", "src", !fileMode);
        _file = Radio("Tệp Excel (.xlsx)", "src", fileMode);
        srcBox.Children.Add(_clip);
        var retry = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 2, 0, 10) };
        // Re-reading the clipboard also switches the source to clipboard, so the preview reads the
        // clipboard even if file mode was active.
        retry.Children.Add(FlatButton("Đọc lại clipboard", () => { _clip.IsChecked = true; Preview(); }));
        retry.Children.Add(Styled(new TextBlock
        {
            Text = "Trong Excel bôi đen vùng bảng → Ctrl+C. Clipboard không mang ô gộp, độ rộng cột — cần giữ thì đọc từ tệp.",
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 600,
        }, "Zaldelia.Hint"));
        srcBox.Children.Add(retry);
        srcBox.Children.Add(_file);

        var pathRow = new DockPanel { Margin = new Thickness(24, 2, 0, 4) };
        var browse = FlatButton("Chọn tệp...", Browse);
        DockPanel.SetDock(browse, Dock.Right);
        pathRow.Children.Add(browse);
        _path = new TextBox { Text = _settings.File, Margin = new Thickness(0, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center };
        // A path edit reloads the sheet list only in file mode, and it tries to keep the sheet
        // name that was showing before.
        _path.LostFocus += (_, _) => { if (_file.IsChecked == true) { LoadSheets(_sheet?.Text); Preview(); } };
        pathRow.Children.Add(_path);
        srcBox.Children.Add(pathRow);

        var sheetRow = new WrapPanel { Margin = new Thickness(24, 4, 0, 4) };
        sheetRow.Children.Add(Label("Sheet:", 50));
        _sheet = new ComboBox { Width = 200, IsEditable = true, Text = _settings.Sheet, Margin = new Thickness(0, 0, 16, 0) };
        // The preview is queued on the dispatcher so it runs after the selection change completes
        // and reads the combo's updated Text. It is skipped while LoadSheets is filling the list.
        _sheet.SelectionChanged += (_, _) => { if (!_loading) Dispatcher.BeginInvoke(new Action(Preview)); };
        _sheet.LostFocus += (_, _) => Preview();
        sheetRow.Children.Add(_sheet);
        sheetRow.Children.Add(Label("Vùng:", 44));
        _range = new TextBox { Width = 110, Text = _settings.Range, Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
        _range.LostFocus += (_, _) => Preview();
        sheetRow.Children.Add(_range);
        sheetRow.Children.Add(Styled(new TextBlock { Text = "để trống = vùng đã dùng của sheet (vd A1:F30)", VerticalAlignment = VerticalAlignment.Center }, "Zaldelia.Hint"));
        srcBox.Children.Add(sheetRow);

        _link = Check("Nhớ nguồn trong bảng để cập nhật khi Excel thay đổi (lệnh ZALDELIA_CC_CAPNHATBANG)", _settings.Link);
        _link.Margin = new Thickness(24, 6, 0, 0);
        srcBox.Children.Add(_link);

        _clip.Click += (_, _) => Preview();
        // Switching to file mode rebuilds the sheet list, keeping the current sheet text when the
        // workbook has a sheet of that name.
        _file.Click += (_, _) => { LoadSheets(_sheet.Text); Preview(); };

        var presetBox = new StackPanel { Margin = new Thickness(10) };
        var presetRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        presetRow.Children.Add(Label("Mẫu bảng:", 80));
        _preset = new ComboBox { Width = 220, Margin = new Thickness(0, 0, 8, 0) };
        _preset.SelectionChanged += (_, _) =>
        {
            // Picking a preset makes it current and copies its values into the fields under
            // _loading, so no preview fires per field, then previews once. If Find returns null,
            // nothing changes.
            if (!_loading && _preset.SelectedItem is string name && _settings.Find(name) is { } picked)
            {
                _settings.Current = name;
                ShowPreset(picked);
                Preview();
            }
        };
        presetRow.Children.Add(_preset);
        presetRow.Children.Add(FlatButton("Lưu mẫu...", SavePreset));
        presetRow.Children.Add(FlatButton("Xóa mẫu", DeletePreset));
        presetRow.Children.Add(FlatButton("Xuất mẫu...", ExportPresets));
        presetRow.Children.Add(FlatButton("Nhập mẫu...", ImportPresets));
        presetBox.Children.Add(presetRow);

        var grid = new Grid();
        // The four columns alternate a fixed 190-wide label column with a star-sized input column,
        // giving two label/input pairs per row.
        for (int c = 0; c < 4; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = c % 2 == 0 ? new GridLength(190) : new GridLength(1, GridUnitType.Star) });
        int row = 0;
        // Field puts a label and an input into pair col (0 or 1) of the current row and adds
        // auto-height rows as needed. For example, col 1 places the label in grid column 2 and the
        // input in column 3. The caller advances row after each line of pairs.
        void Field(int col, string label, FrameworkElement input)
        {
            while (grid.RowDefinitions.Count <= row) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = Label(label, 0); l.Margin = new Thickness(0, 4, 8, 4);
            Grid.SetRow(l, row); Grid.SetColumn(l, col * 2);
            input.Margin = new Thickness(0, 3, 16, 3);
            Grid.SetRow(input, row); Grid.SetColumn(input, col * 2 + 1);
            grid.Children.Add(l); grid.Children.Add(input);
        }

        _font = new ComboBox { IsEditable = true, ItemsSource = new[] { "Arial", "Times New Roman", "Tahoma", "Calibri", "Segoe UI" } };
        _textMm = Num();
        _scale = Num();
        _unit = Combo("Mét (bản đồ mỏ)", "Milimét");
        _margin = Num();
        _minRow = Num();
        _widths = Combo("Tự động theo nội dung", "Theo độ rộng cột Excel");
        _maxCol = Num();
        _headerRows = Num();
        _headerBold = Check("Dòng tiêu đề chữ đậm", true);
        _headerFill = Num();
        _keepStyle = Check("Giữ chữ đậm, căn lề đặt trong Excel", true);
        _layer = new ComboBox { IsEditable = true, ItemsSource = new[] { "KC-KHUNG_TEN", "KL-BANG", "GC-CHU", "GC-TOA_DO" } };
        _lineColor = Num();
        _textColor = Num();
        _decimal = Combo("Dấu phẩy — 1.234,56 (Việt Nam)", "Dấu chấm — 1,234.56");
        _groupSpace = Check("Phân nghìn bằng dấu cách (1 234,56)", false);

        Field(0, "Kiểu chữ (font)", _font);
        Field(1, "Cao chữ (mm giấy)", _textMm);
        row++;
        Field(0, "Tỷ lệ bản vẽ 1:", _scale);
        Field(1, "Đơn vị bản vẽ", _unit);
        row++;
        Field(0, "Lề trong ô (mm giấy)", _margin);
        Field(1, "Cao hàng tối thiểu (mm giấy)", _minRow);
        row++;
        Field(0, "Độ rộng cột", _widths);
        Field(1, "Cột tự động rộng tối đa (mm)", _maxCol);
        row++;
        Field(0, "Số dòng tiêu đề", _headerRows);
        Field(1, "Nền tiêu đề (màu 1–255, 0 = không)", _headerFill);
        row++;
        Field(0, "", _headerBold);
        Field(1, "", _keepStyle);
        row++;
        Field(0, "Layer bảng", _layer);
        Field(1, "Màu đường (256 = theo layer)", _lineColor);
        row++;
        Field(0, "Dấu thập phân", _decimal);
        Field(1, "Màu chữ (256 = theo layer)", _textColor);
        row++;
        Field(0, "", _groupSpace);
        row++;
        presetBox.Children.Add(grid);
        presetBox.Children.Add(Styled(new TextBlock
        {
            Text = "Cao chữ, lề, cao hàng tính theo mm trên giấy in, nhân với tỷ lệ: bản đồ mét 1:1000 → chữ 2,5 mm là 2,5 m trên bản vẽ. "
                + "Theo độ rộng cột Excel: cột rộng như trong Excel (quy theo cao chữ). "
                + "Sửa ở đây là sửa mẫu đang chọn (tự lưu khi chèn).",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        }, "Zaldelia.Hint"));

        var tabs = new TabControl { Margin = new Thickness(0, 0, 0, 8), MinHeight = 260 };
        tabs.Items.Add(new TabItem { Header = "Nguồn", Content = srcBox });
        tabs.Items.Add(new TabItem
        {
            Header = "Mẫu bảng",
            Content = new ScrollViewer { Content = presetBox, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        });

        _grid = new DataGrid
        {
            IsReadOnly = true,
            AutoGenerateColumns = true,
            HeadersVisibility = DataGridHeadersVisibility.All,
            CanUserSortColumns = false,
            MinHeight = 160,
        };
        // Row headers show 1-based row numbers next to the letter column headers built in Preview.
        _grid.LoadingRow += (_, e) => e.Row.Header = (e.Row.GetIndex() + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

        _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        _summary.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Text");

        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
        var cancel = new Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(18, 6, 18, 6) };
        _insert = new Button { Content = "Chèn bảng", IsDefault = true, Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(0, 0, 8, 0) };
        _insert.SetResourceReference(StyleProperty, "Zaldelia.Primary");
        _insert.Click += (_, _) => DoInsert();
        var preview = new Button { Content = "Xem trước", Padding = new Thickness(14, 6, 14, 6) };
        // Clearing the cache key forces ReadSource to reread the workbook even when path,
        // timestamp, sheet and range are unchanged.
        preview.Click += (_, _) => { _cacheKey = null; Preview(); };
        DockPanel.SetDock(cancel, Dock.Right);
        DockPanel.SetDock(_insert, Dock.Right);
        DockPanel.SetDock(preview, Dock.Left);
        bottom.Children.Add(cancel);
        bottom.Children.Add(_insert);
        bottom.Children.Add(preview);

        var panel = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(root, Dock.Top);
        DockPanel.SetDock(tabs, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        DockPanel.SetDock(_summary, Dock.Bottom);
        panel.Children.Add(root);
        panel.Children.Add(tabs);
        panel.Children.Add(bottom);
        panel.Children.Add(_summary);
        // The grid is added last, so the DockPanel's last child fills the space left between the
        // top panels and the bottom bar and summary.
        panel.Children.Add(_grid);
        Content = panel;

        // Presets are filled and shown before the field handlers are attached, so loading the
        // initial values fires no preview; the first preview runs on Loaded.
        FillPresets();
        ShowPreset(_settings.CurrentPreset);
        foreach (var box in new[] { _textMm, _scale, _margin, _minRow, _maxCol, _headerRows, _headerFill, _lineColor, _textColor })
            box.LostFocus += (_, _) => Preview();
        foreach (var combo in new[] { _unit, _widths, _decimal })
            combo.SelectionChanged += (_, _) => { if (!_loading) Preview(); };
        foreach (var check in new[] { _headerBold, _keepStyle, _groupSpace })
            check.Click += (_, _) => Preview();
        _font.LostFocus += (_, _) => Preview();
        _layer.LostFocus += (_, _) => Preview();

        // On load in file mode, the workbook's sheets are listed first, reselecting the saved
        // sheet name when it exists, and then the first preview runs.
        Loaded += (_, _) =>
        {
            if (_file.IsChecked == true) LoadSheets(_settings.Sheet);
            Preview();
        };

        ZaldeliaPalette.ReturnFocusOnLeave(this);
    }

    private void Browse()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Chọn tệp Excel",
            Filter = "Excel (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|Mọi tệp (*.*)|*.*",
        };
        try
        {
            // Opens the picker in the folder of the current path when that folder exists. If
            // Path.GetDirectoryName throws ArgumentException for an ill-formed path, it is ignored
            // and the dialog opens at its default folder.
            string dir = Path.GetDirectoryName(_path.Text.Trim()) ?? "";
            if (dir.Length > 0 && Directory.Exists(dir)) dlg.InitialDirectory = dir;
        }
        catch (ArgumentException) { }
        if (dlg.ShowDialog(this) != true) return;
        _path.Text = dlg.FileName;
        _file.IsChecked = true;
        // A newly chosen file clears the range so the sheet's used range is read, and
        // LoadSheets(null) selects the first sheet.
        _range.Text = "";
        LoadSheets(null);
        Preview();
    }

    /// <summary>
    /// Rebuilds the sheet combo from TablesExcel.Sheets under _loading, so the selection handler
    /// does not preview. keep is matched ignoring case, and with no match or a null keep the first
    /// sheet is chosen. An empty or missing path leaves the list empty, and finally still clears
    /// _loading on that early return. A UserException from reading the workbook is shown in the
    /// summary.
    /// </summary>
    private void LoadSheets(string? keep)
    {
        string path = _path.Text.Trim();
        _loading = true;
        try
        {
            _sheet.Items.Clear();
            if (path.Length == 0 || !File.Exists(path)) return;
            foreach (var (name, _) in TablesExcel.Sheets(path))
                _sheet.Items.Add(name);
            string? picked = keep == null ? null
                : _sheet.Items.Cast<string>().FirstOrDefault(s => string.Equals(s, keep, StringComparison.OrdinalIgnoreCase));
            _sheet.SelectedItem = picked ?? (_sheet.Items.Count > 0 ? _sheet.Items[0] : null);
        }
        catch (UserException error)
        {
            _summary.Text = error.Message;
        }
        finally { _loading = false; }
    }

    private (SourceTable Table, string Sheet, string Range) ReadSource()
    {
        if (_clip.IsChecked == true)
        {
            string text;
            // Clipboard access can fail while another process holds it. That ExternalException
            // becomes a UserException, so Preview and DoInsert show a message instead of failing.
            try { text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.UnicodeText) : ""; }
            catch (System.Runtime.InteropServices.ExternalException error)
            { throw new UserException("Không đọc được clipboard (đang bị chương trình khác giữ): " + error.Message); }
            // The first character of the current culture's decimal and group separators is handed
            // to the parser, falling back to '.' and ',' when a separator string is empty.
            var ni = System.Globalization.CultureInfo.CurrentCulture.NumberFormat;
            char dec = ni.NumberDecimalSeparator.Length > 0 ? ni.NumberDecimalSeparator[0] : '.';
            char grp = ni.NumberGroupSeparator.Length > 0 ? ni.NumberGroupSeparator[0] : ',';
            var parsed = ClipboardTable.Parse(text, dec, grp);
            // A null result from Parse, including for an empty clipboard, is reported with
            // instructions to copy the range again.
            if (parsed == null)
                throw new UserException("Clipboard chưa có bảng: trong Excel bôi đen vùng bảng, bấm Ctrl+C rồi bấm \"Đọc lại clipboard\".");
            // A clipboard table has no sheet or range, so both come back as empty strings.
            return (parsed, "", "");
        }

        string path = _path.Text.Trim();
        if (path.Length == 0) throw new UserException("Chưa chọn tệp Excel (bấm \"Chọn tệp...\").");
        // The key includes the file's last-write ticks (0 when the file does not exist), so saving
        // the workbook again changes the key and forces a fresh read on the next preview.
        string key = $"{path}|{(File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0)}|{_sheet.Text}|{_range.Text.Trim()}";
        if (key != _cacheKey || _cache == null)
        {
            // The sheet and range returned here are the ones shown in the summary and stored in
            // the link by DoInsert.
            _cache = TablesExcel.Read(path, _sheet.Text, _range.Text.Trim());
            _cacheKey = key;
        }
        return _cache.Value;
    }

    /// <summary>
    /// Rebuilds the preset list under _loading, so setting SelectedItem does not run the preset
    /// selection handler, and selects the current preset by name.
    /// </summary>
    private void FillPresets()
    {
        _loading = true;
        _preset.Items.Clear();
        foreach (var p in _settings.Presets) _preset.Items.Add(p.Name);
        _preset.SelectedItem = _settings.CurrentPreset.Name;
        _loading = false;
    }

    private void ShowPreset(TablePreset p)
    {
        _loading = true;
        _font.Text = p.Font;
        _textMm.Text = F(p.TextMm);
        _scale.Text = F(p.Scale);
        _unit.SelectedIndex = p.Unit == DrawingUnit.Millimeter ? 1 : 0;
        _margin.Text = F(p.MarginMm);
        _minRow.Text = F(p.MinRowMm);
        _widths.SelectedIndex = p.Widths == WidthMode.Excel ? 1 : 0;
        _maxCol.Text = F(p.MaxColumnMm);
        _headerRows.Text = p.HeaderRows.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _headerBold.IsChecked = p.HeaderBold;
        _headerFill.Text = p.HeaderFill.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _keepStyle.IsChecked = p.KeepExcelStyle;
        _layer.Text = p.Layer;
        _lineColor.Text = p.LineColor.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _textColor.Text = p.TextColor.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _decimal.SelectedIndex = p.Decimal == DecimalMark.Dot ? 1 : 0;
        _groupSpace.IsChecked = p.GroupSpace;
        _loading = false;
    }

    /// <summary>
    /// Builds a normalized preset from the fields without touching _settings. Any bad number throws
    /// a UserException naming the field. The name is the selected preset's, or the built-in default
    /// name when nothing is selected.
    /// </summary>
    private TablePreset ReadPreset()
    {
        return new TablePreset
        {
            Name = _preset.SelectedItem as string ?? "Mặc định ZALDELIA",
            Font = _font.Text,
            TextMm = D(_textMm, "Cao chữ"),
            Scale = D(_scale, "Tỷ lệ bản vẽ"),
            Unit = _unit.SelectedIndex == 1 ? DrawingUnit.Millimeter : DrawingUnit.Meter,
            MarginMm = D(_margin, "Lề trong ô"),
            MinRowMm = D(_minRow, "Cao hàng tối thiểu"),
            Widths = _widths.SelectedIndex == 1 ? WidthMode.Excel : WidthMode.Auto,
            MaxColumnMm = D(_maxCol, "Độ rộng cột tối đa"),
            HeaderRows = I(_headerRows, "Số dòng tiêu đề"),
            HeaderBold = _headerBold.IsChecked == true,
            HeaderFill = I(_headerFill, "Nền tiêu đề"),
            KeepExcelStyle = _keepStyle.IsChecked == true,
            Layer = _layer.Text,
            LineColor = I(_lineColor, "Màu đường"),
            TextColor = I(_textColor, "Màu chữ"),
            Decimal = _decimal.SelectedIndex == 1 ? DecimalMark.Dot : DecimalMark.Comma,
            GroupSpace = _groupSpace.IsChecked == true,
        }.Normalize();
    }

    private void SavePreset()
    {
        TablePreset preset;
        try { preset = ReadPreset(); }
        catch (UserException error) { _summary.Text = error.Message; return; }
        // The prompt defaults to the current name. Upsert takes a preset with an existing name in
        // place of the old one, and a blank or cancelled answer saves nothing.
        string? name = InputDialog.Ask("Lưu mẫu bảng", "Tên mẫu (trùng tên = ghi đè):", preset.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        preset.Name = name.Trim();
        _settings.Upsert(preset);
        FillPresets();
        SettingsStore.Save("excel-bang", _settings);
        _summary.Text = $"Đã lưu mẫu \"{preset.Name}\".";
    }

    private void DeletePreset()
    {
        if (_preset.SelectedItem is not string name) return;
        // At least one preset must remain, so the last one cannot be deleted.
        if (_settings.Presets.Count <= 1) { _summary.Text = "Phải còn ít nhất một mẫu bảng."; return; }
        if (!Dialogs.Ask($"Xóa mẫu bảng \"{name}\"?")) return;
        // Every preset whose name matches ignoring case is removed. Normalize then runs, and
        // whatever CurrentPreset yields afterwards is shown.
        _settings.Presets.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        _settings.Normalize();
        FillPresets();
        ShowPreset(_settings.CurrentPreset);
        SettingsStore.Save("excel-bang", _settings);
        Preview();
    }

    private void ExportPresets()
    {
        // The current field values are folded into the settings first, so the exported file
        // includes unsaved edits. A parse error stops the export before the save dialog opens.
        try { _settings.Upsert(ReadPreset()); }
        catch (UserException e) { _summary.Text = e.Message; return; }
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Xuất mẫu bảng",
            Filter = "Mẫu bảng ZALDELIA (*.json)|*.json",
            FileName = "mau-bang-ZALDELIA.json",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dlg.FileName, TableJson.ExportPresets(_settings.Presets));
            _summary.Text = $"Đã xuất {_settings.Presets.Count} mẫu bảng ra {dlg.FileName}.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { Dialogs.Warn("Không ghi được tệp: " + error.Message); }
    }

    private void ImportPresets()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Nhập mẫu bảng",
            Filter = "Mẫu bảng ZALDELIA (*.json)|*.json",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The message shows the count that Merge returns. Read and JSON errors are thrown
            // before Merge runs, so in those cases the settings stay unchanged.
            int count = _settings.Merge(TableJson.ImportPresets(File.ReadAllText(dlg.FileName)));
            _settings.Normalize();
            FillPresets();
            ShowPreset(_settings.CurrentPreset);
            SettingsStore.Save("excel-bang", _settings);
            _summary.Text = $"Đã nhập {count} mẫu bảng (mẫu trùng tên lấy theo tệp).";
            Preview();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or NotSupportedException)
        { Dialogs.Warn("Không đọc được tệp mẫu bảng: " + error.Message); }
    }

    /// <summary>
    /// Skipped while _loading is set or before _grid has been created. The preset is read before
    /// the source, so a bad field is reported without touching the clipboard or workbook. The
    /// layout then fills a DataTable whose columns are named with Excel letters (A, B, ...).
    /// </summary>
    private void Preview()
    {
        if (_loading || _grid == null) return;
        try
        {
            var preset = ReadPreset();
            var src = ReadSource();
            var lay = TableLayout.Build(src.Table, preset);
            var view = new System.Data.DataTable();
            for (int c = 0; c < lay.Cols; c++) view.Columns.Add(CellAddress.ColumnLetters(c + 1));
            // Only the first 300 rows go into the grid, but the summary still reports the full row
            // count. For example, a 1 200-row table shows 300 rows, gets the first-rows note and
            // also gets the over-500-rows warning.
            const int cap = 300;
            int shown = Math.Min(lay.Rows, cap);
            for (int r = 0; r < shown; r++)
                view.Rows.Add(Enumerable.Range(0, lay.Cols).Select(c => (object)lay.Cells[r, c].Text).ToArray());
            _grid.ItemsSource = view.DefaultView;
            string u = preset.Unit == DrawingUnit.Millimeter ? "mm" : "m";
            // WidthMm and TextMm are paper millimetres, and multiplying by preset.UnitsPerMm gives
            // their size in drawing units, labelled m or mm by the chosen unit.
            string info = (_file.IsChecked == true
                ? $"{Path.GetFileName(_path.Text.Trim())} › {src.Sheet} › {src.Range}: "
                : "Clipboard: ")
                + $"{lay.Rows:N0} dòng × {lay.Cols} cột, {lay.Merges.Count} ô gộp. "
                + $"Bảng rộng ≈ {lay.WidthMm:0} mm giấy ({lay.WidthMm * preset.UnitsPerMm:0.##} {u} trên bản vẽ), "
                + $"chữ cao {preset.TextMm * preset.UnitsPerMm:0.###} {u}.";
            if (lay.Rows > cap) info += $" Xem trước {cap} dòng đầu.";
            if (lay.Rows > 500)
                info += $"\nBảng lớn (> 500 dòng): AutoCAD dựng và cuộn bảng chậm — cân nhắc chia nhỏ vùng.";
            // A clipboard source never gets a link, so a checked link box only adds a note here.
            if (_file.IsChecked != true)
            {
                if (_link.IsChecked == true)
                    info += "\nBảng dán từ clipboard không nhớ nguồn (muốn cập nhật lại sau thì đọc từ tệp Excel).";
            }
            _summary.Text = info;
            _insert.IsEnabled = true;
        }
        catch (UserException error)
        {
            // On a UserException the grid is cleared and the message replaces the summary.
            _grid.ItemsSource = null;
            _summary.Text = error.Message;
            _insert.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads the preset and source exactly as Preview does, so a workbook saved since the last
    /// preview is reread here. The preset is upserted and the source mode, path, sheet, range and
    /// link choice are written to _settings, which reach the caller through Settings. A
    /// UserException keeps the window open and shows the message.
    /// </summary>
    private void DoInsert()
    {
        try
        {
            var preset = ReadPreset();
            var src = ReadSource();
            bool fileMode = _file.IsChecked == true;
            _settings.Upsert(preset);
            _settings.Source = fileMode ? "file" : "clipboard";
            _settings.File = _path.Text.Trim();
            // A clipboard source returns no sheet, so the typed sheet text is stored instead of
            // being blanked.
            _settings.Sheet = src.Sheet.Length > 0 ? src.Sheet : _sheet.Text;
            _settings.Range = _range.Text.Trim();
            _settings.Link = _link.IsChecked == true;
            TableLink? link = null;
            // A link is made only for file sources with the box checked. It stores the full path
            // so a later update does not depend on the working directory. Range stays empty when
            // none was typed, so an update reads the used range again instead of the range
            // resolved now. The preset is cloned so later edits to it do not change the link.
            if (fileMode && _settings.Link)
                link = new TableLink
                {
                    Path = System.IO.Path.GetFullPath(_settings.File),
                    Sheet = src.Sheet,
                    Range = _range.Text.Trim().Length > 0 ? src.Range : "",
                    Preset = preset.Clone(),
                    Updated = DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture),
                };
            Result = (src.Table, preset, link);
            DialogResult = true;
        }
        catch (UserException error) { _summary.Text = error.Message; }
    }

    /// <summary>
    /// Formats with at most three decimals and '.' as the separator, which is the format D reads
    /// back.
    /// </summary>
    private static string F(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Every comma becomes a dot before invariant parsing, so "2,5" and "2.5" both give 2.5, while
    /// "1,234.5" becomes "1.234.5" and is rejected. Non-numbers, NaN and negatives throw a
    /// UserException naming the field; zero passes.
    /// </summary>
    private static double D(TextBox box, string what)
    {
        if (!double.TryParse(box.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v) || double.IsNaN(v) || v < 0)
            throw new UserException($"{what}: \"{box.Text}\" không phải số hợp lệ (thẻ Mẫu bảng).");
        return v;
    }

    /// <summary>
    /// Integer style only, so "2.0" is rejected; negatives throw, and zero is accepted.
    /// </summary>
    private static int I(TextBox box, string what)
    {
        if (!int.TryParse(box.Text.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int v) || v < 0)
            throw new UserException($"{what}: \"{box.Text}\" không phải số nguyên hợp lệ (thẻ Mẫu bảng).");
        return v;
    }

    private static TextBox Num() => new() { Width = 90, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Selects the first item, so a combo starts on the value that ReadPreset maps to its index-0
    /// enum.
    /// </summary>
    private static ComboBox Combo(params string[] items)
    {
        var c = new ComboBox { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
        foreach (var it in items) c.Items.Add(it);
        c.SelectedIndex = 0;
        return c;
    }

    private static TextBlock Label(string text, double width)
    {
        var tb = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        if (width > 0) tb.Width = width;
        tb.SetResourceReference(StyleProperty, "Zaldelia.Label");
        return tb;
    }

    /// <summary>
    /// Wraps an Action as the click handler and applies the flat button style from the theme.
    /// </summary>
    private Button FlatButton(string text, Action click)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
        b.SetResourceReference(StyleProperty, "Zaldelia.Flat");
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Buttons that share a GroupName uncheck each other, so exactly one source mode stays checked.
    /// </summary>
    private static RadioButton Radio(string text, string group, bool on)
    {
        var r = new RadioButton { Content = text, GroupName = group, IsChecked = on, Margin = new Thickness(0, 3, 16, 3), VerticalAlignment = VerticalAlignment.Center };
        r.SetResourceReference(ForegroundProperty, "Zaldelia.Text");
        return r;
    }

    private static CheckBox Check(string text, bool on) => new()
    { Content = text, IsChecked = on, Margin = new Thickness(0, 2, 0, 2), VerticalAlignment = VerticalAlignment.Center };

    private static T Styled<T>(T e, string key) where T : FrameworkElement { e.SetResourceReference(StyleProperty, key); return e; }
}
