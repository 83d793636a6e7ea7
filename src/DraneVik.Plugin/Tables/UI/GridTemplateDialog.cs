/*
 * Shows a modal window that lists the learned table templates, describes the selected one and
 * collects header rows, data rows, scale factor, layer and numbering for a new table. The
 * constructor fills the fields from a settings object shared with the caller, and the settings are
 * written back only when Ok accepts the input, except LastFolder, which import and export update.
 * Reload rebuilds the list, and every selection change runs ShowInfo. Import, export and delete
 * act on the library at once, even if the dialog is later cancelled. The capture button closes the
 * window with Capture set and no template chosen.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.Tables.Logic;
using DraneVik.Plugin.Features.Utilities.UI;
using static DraneVik.Plugin.Features.Utilities.UI.UKit;

namespace DraneVik.Plugin.Features.Tables.UI;

/// <summary>Settings remembered between openings of the dialog (survey-style).</summary>
public sealed class GridTemplateSettings
{
    public int DataRows { get; set; } = 10;
    public double Factor { get; set; } = 1;
    public bool NumberFirstColumn { get; set; } = true;
    public string Layer { get; set; } = "KC-KHUNG_TEN";
    /// <summary>
    /// Empty means no folder is remembered; import and export also fall back to an empty start
    /// folder whenever the stored path no longer exists.
    /// </summary>
    public string LastFolder { get; set; } = "";
}

/// <summary>"Create table from drawing" dialog: pick a learned template, see its geometry, and choose data rows.</summary>
public sealed class GridTemplateDialog : Window
{
    /// <summary>
    /// Both objects belong to the caller and are changed in place, so imports, deletions and a new
    /// LastFolder stay in effect after a cancel.
    /// </summary>
    private readonly GridTemplateLibrary _lib;
    private readonly GridTemplateSettings _s;

    private readonly ListBox _list = new() { Height = 200, Width = 230, Margin = new(0, 2, 10, 2) };
    private readonly TextBlock _info = DialogKit.Styled(new TextBlock { TextWrapping = TextWrapping.Wrap, Width = 320 }, "Zaldelia.Label");
    /// <summary>
    /// The "1" and "10" shown here are replaced in the constructor and by ShowInfo before the user
    /// sees them.
    /// </summary>
    private readonly TextBox _header = Box("1", 60), _rows = Box("10", 60), _factor = Box("1", 60), _layer = Box("KC-KHUNG_TEN", 180);
    private readonly CheckBox _stt = Check("Đánh số thứ tự cột đầu (1, 2, 3…)", true);

    /// <summary>Result: Capture = open AutoCAD to learn a fresh template; otherwise a template + its header height.</summary>
    public bool Capture { get; private set; }
    public GridTemplate? Chosen { get; private set; }
    public int HeaderRows { get; private set; }

    private GridTemplateDialog(GridTemplateLibrary lib, GridTemplateSettings s)
    {
        DialogKit.ApplyTheme(this, "Mẫu bảng từ hình vẽ", 620);
        _lib = lib; _s = s;
        _rows.Text = s.DataRows.ToString(Inv);
        _factor.Text = F(s.Factor);
        _stt.IsChecked = s.NumberFirstColumn;
        _layer.Text = s.Layer;

        StackPanel pick = new() { Orientation = Orientation.Horizontal };
        pick.Children.Add(_list);
        pick.Children.Add(_info);

        WrapPanel library = Wrap(
            TKit.Btn("Lấy mẫu từ hình vẽ…", (_, _) => { Capture = true; DialogResult = true; }, "Quét chọn các LINE / polyline kẻ bảng và chữ tiêu đề"),
            TKit.Btn("Nhập…", (_, _) => Import()), TKit.Btn("Xuất…", (_, _) => Export()), TKit.Btn("Xóa", (_, _) => Delete()));

        StackPanel body = new();
        body.Children.Add(DialogKit.Hint("Kẻ khung bảng (đường ngang, dọc) và ghi chữ tiêu đề trên bản vẽ như ý, rồi \"Lấy mẫu từ hình vẽ\": ZALDELIA dò cột, dòng, ô gộp (chỗ thiếu đường kẻ), chữ trong ô. Lập bảng mới: các dòng tiêu đề của mẫu + số dòng số liệu trống (cao như dòng cuối của mẫu)."));
        body.Children.Add(pick);
        body.Children.Add(library);
        body.Children.Add(DialogKit.Section("LẬP BẢNG MỚI"));
        body.Children.Add(DialogKit.Form(200,
            ("Số dòng tiêu đề lấy từ mẫu", _header),
            ("Số dòng số liệu", _rows),
            ("Hệ số kích thước", Wrap(_factor, TKit.Note("1 = như hình vẽ mẫu"))),
            ("Layer", _layer)));
        body.Children.Add(_stt);

        _list.SelectionChanged += (_, _) => ShowInfo();
        // Preselects the template named by lib.Current, which Ok sets to the last confirmed
        // template.
        Reload(lib.Current);
        Frame(this, body, "Lập bảng", Ok);
    }

    private void Reload(string? select)
    {
        _list.Items.Clear();
        // Sorted by name, ignoring case, and selected by a name match that also ignores case, so
        // "Bang A" matches "bang a".
        foreach (GridTemplate t in _lib.Templates.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            ListBoxItem item = new() { Content = t.Name, Tag = t };
            _list.Items.Add(item);
            if (string.Equals(t.Name, select, StringComparison.OrdinalIgnoreCase)) item.IsSelected = true;
        }
        // Falls back to the first entry, so there is a selection whenever the library is not
        // empty.
        if (_list.SelectedItem is null && _list.Items.Count > 0) _list.SelectedIndex = 0;
        ShowInfo();
    }

    private GridTemplate? Current => (_list.SelectedItem as ListBoxItem)?.Tag as GridTemplate;

    private void ShowInfo()
    {
        // With nothing selected, the method returns early and leaves the header field as it was.
        if (Current is not { } t) { _info.Text = "Chưa có mẫu — bấm \"Lấy mẫu từ hình vẽ…\"."; return; }
        // Each selection change resets the header count to all of the template's rows, which
        // overwrites any value the user typed.
        _header.Text = t.Rows.ToString(Inv);
        // Builds one heading per column by joining that column's non-empty texts from every
        // template row with " / ", with line breaks flattened. For example, "STT" over "" gives
        // "STT". The code reads Texts[r][c] for every r below Rows and c below Cols.
        IEnumerable<string> heads = Enumerable.Range(0, t.Cols)
            .Select(c => string.Join(" / ", Enumerable.Range(0, t.Rows).Select(r => t.Texts[r][c]).Where(x => x.Length > 0).Select(x => x.Replace("\n", " "))));
        // An empty heading shows as a dash. Column widths are read by the same index as the
        // headings.
        _info.Text = $"{t.Cols} cột × {t.Rows} dòng tiêu đề, {t.Merges.Count} ô gộp, rộng {F(t.Width)}, chữ cao {F(t.TextHeight)}.\n"
                   + "Cột: " + string.Join(" | ", heads.Select((h, i) => $"{i + 1}. {(h.Length > 0 ? h : "—")} ({F(t.ColumnWidths[i])})"))
                   + (t.Note.Length > 0 ? $"\n⚠ {t.Note}" : "");
    }

    private void Import()
    {
        Microsoft.Win32.OpenFileDialog dlg = new() { Title = "Nhập mẫu bảng", Filter = "Mẫu bảng ZALDELIA (*.json)|*.json",
            InitialDirectory = Directory.Exists(_s.LastFolder) ? _s.LastFolder : "" };
        if (dlg.ShowDialog() != true) return;
        // Only IO, JSON and access errors are caught and shown as a warning; any other exception
        // propagates.
        try
        {
            List<GridTemplate> imported = GridTemplateLibrary.Import(File.ReadAllText(dlg.FileName));
            // Every template in the file goes through Upsert, and the first imported name is
            // selected afterwards.
            foreach (GridTemplate t in imported) _lib.Upsert(t);
            _s.LastFolder = Path.GetDirectoryName(dlg.FileName) ?? "";
            Reload(imported.FirstOrDefault()?.Name);
            Dialogs.Info($"Đã nhập {imported.Count} mẫu bảng.");
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { Dialogs.Warn($"Không đọc được tệp mẫu: {ex.Message}"); }
    }

    private void Export()
    {
        // Silently does nothing when there is nothing to export.
        if (_lib.Templates.Count == 0) return;
        Microsoft.Win32.SaveFileDialog dlg = new() { Title = "Xuất mẫu bảng", Filter = "Mẫu bảng ZALDELIA (*.json)|*.json",
            FileName = "mau-bang-ZALDELIA.json", InitialDirectory = Directory.Exists(_s.LastFolder) ? _s.LastFolder : "" };
        if (dlg.ShowDialog() != true) return;
        // LastFolder changes only after the file was written.
        try { File.WriteAllText(dlg.FileName, GridTemplateLibrary.Export(_lib.Templates)); _s.LastFolder = Path.GetDirectoryName(dlg.FileName) ?? ""; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Dialogs.Warn(ex.Message); }
    }

    private void Delete()
    {
        if (Current is not { } t || !Dialogs.Ask($"Xóa mẫu bảng \"{t.Name}\"?")) return;
        // Removes by reference and does not touch lib.Current; Reload(null) then selects the first
        // remaining template.
        _lib.Templates.Remove(t);
        Reload(null);
    }

    /// <summary>
    /// Checks in order: a template is selected, the three numbers parse, GridDetect.Validate
    /// returns no message, and the layer name passes. On the first failure it puts the reason in
    /// status and returns false, with nothing saved.
    /// </summary>
    private bool Ok(TextBlock status)
    {
        if (Current is not { } t) { status.Text = "Chọn mẫu bảng (hoặc lấy mẫu từ hình vẽ)."; return false; }
        if (!Int(_header, out int header) || !Int(_rows, out int rows) || !Num(_factor, out double factor)) { status.Text = "Kiểm lại các ô số."; return false; }
        string? bad = GridDetect.Validate(t, header, rows, factor);
        if (bad is not null) { status.Text = bad; return false; }
        if (TKit.BadLayer(_layer.Text.Trim())) { status.Text = "Tên layer không hợp lệ."; return false; }
        // Settings and the library's current name are written only after every check has passed.
        _s.DataRows = rows; _s.Factor = factor; _s.NumberFirstColumn = _stt.IsChecked == true; _s.Layer = _layer.Text.Trim(); _lib.Current = t.Name;
        Chosen = t; HeaderRows = header;
        return true;
    }

    /// <summary>Show the dialog modally. Returns null if cancelled; otherwise whether the user wants to capture a new template.</summary>
    public static (bool Capture, GridTemplate? Template, int HeaderRows)? Show(GridTemplateLibrary lib, GridTemplateSettings s)
    {
        GridTemplateDialog dlg = new(lib, s);
        // Any result other than true, including a closed window, gives null.
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg) != true) return null;
        return (dlg.Capture, dlg.Chosen, dlg.HeaderRows);
    }

    internal static Window Build(GridTemplateLibrary lib, GridTemplateSettings s) => new GridTemplateDialog(lib, s);
}
