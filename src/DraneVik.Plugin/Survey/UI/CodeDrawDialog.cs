/*
 * Shows a modal window with two tabs: one lists the coded survey points and what each will become,
 * and the other edits the shared code table. Every action that depends on the table first calls
 * Table, which checks the editable CodeRow list and turns it into a CodeTable, or shows the errors
 * and stops. Preview and Draw both pass _pts and that table to CodeParser.Build. Preview only
 * fills the grid and summary. Draw saves the table, locks the document, writes entities through
 * CodeDrawService.Draw and stores the count in Drawn, which Show returns. Opening a file replaces
 * _pts and _source, while import and reset replace the rows in _codes.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.UI;
using Microsoft.Win32;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Vẽ điểm chi tiết theo bảng mã (hộp thoại "vẽ mã" của Autodesk Civil 3D).</summary>
public sealed class CodeDrawDialog : Window
{
    /// <summary>
    /// Document whose Database Draw writes to, always inside LockDocument.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// Label for the current points; shown in the summary, passed to CodeDrawService.Draw, and
    /// replaced by the file name without extension when a point file is opened.
    /// </summary>
    private string _source;
    private List<CodedInput> _pts;
    /// <summary>
    /// Raw text rows bound to the editable grid; they are checked only when Table runs, and reset
    /// or import clear and refill them in place so the grid follows.
    /// </summary>
    private readonly ObservableCollection<CodeRow> _codes;

    /// <summary>
    /// Display rows for the points tab; Preview rebuilds them from scratch each time.
    /// </summary>
    private readonly ObservableCollection<PtRow> _rows = [];
    private readonly TextBlock _summary = GridKit.Summary();
    private readonly TextBlock _status = DlgUtil.Error();
    /// <summary>
    /// Its checked state is passed to CodeDrawService.Draw as the last argument.
    /// </summary>
    private readonly CheckBox _labels = new()
    {
        Content = "Ghi nhãn tên + cao độ cho mọi điểm (bỏ tick: chỉ mã có đánh dấu NHÃN)",
        Margin = new Thickness(0, 4, 0, 0)
    };
    /// <summary>
    /// Kept as a field so Table can switch to the code table tab when it finds errors.
    /// </summary>
    private readonly TabControl _tabs = new();

    /// <summary>Số đối tượng đã vẽ (ký hiệu + đường + điểm mã lạ) — để hộp gọi biết cần chuyển sang chỉnh dạng.</summary>
    public int Drawn { get; private set; }

    /// <summary>
    /// Private, so Show is the only way to open the dialog; the code table is loaded once here, and
    /// edits are kept only if saved, exported or drawn.
    /// </summary>
    private CodeDrawDialog(Document doc, string source, List<CodedInput> pts)
    {
        DialogKit.ApplyTheme(this, "Vẽ điểm chi tiết theo mã", 1040);
        // Manual sizing lets the fixed height below and user resizing take effect instead of
        // sizing to content.
        SizeToContent = SizeToContent.Manual;
        Height = 720;
        ResizeMode = ResizeMode.CanResize;
        _doc = doc;
        _source = source;
        _pts = pts;
        _codes = new ObservableCollection<CodeRow>(CodeDrawService.LoadTable().Codes.Select(CodeRow.From));

        _tabs.Items.Add(new TabItem { Header = "Điểm", Content = PointsPage() });
        _tabs.Items.Add(new TabItem { Header = "Bảng mã", Content = CodesPage() });

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        actions.Children.Add(ReferenceWindow.Button(ReferenceWindow.Attach(this, "td.vema")));
        actions.Children.Add(GridKit.Btn("Mở tệp điểm…", OpenFile));
        actions.Children.Add(GridKit.Btn("Xem trước", Preview));
        var draw = DialogKit.Styled(new Button
        {
            Content = "Vẽ vào bản vẽ",
            Padding = new Thickness(16, 6, 16, 6),
            Margin = new Thickness(0, 0, 8, 0)
        }, "Zaldelia.Primary");
        draw.Click += (_, _) => Draw();
        actions.Children.Add(draw);
        actions.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });

        var foot = new StackPanel();
        foot.Children.Add(_status);
        foot.Children.Add(actions);
        var root = new DockPanel { Margin = new Thickness(12) };
        // The footer is docked and added before the tabs, so the tabs, as the last child, fill the
        // remaining space.
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(foot);
        root.Children.Add(_tabs);
        Content = root;
        // Classifies the points passed in as soon as the window appears; if the table is invalid,
        // this lands on the code table tab with the errors.
        Loaded += (_, _) => Preview();
    }

    /// <summary>
    /// Blocks until the window closes, then returns the count from the last Draw, or 0 if nothing
    /// was drawn.
    /// </summary>
    public static int Show(Document doc, string source, List<CodedInput> pts)
    {
        var w = new CodeDrawDialog(doc, source, pts);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w);
        return w.Drawn;
    }

    // ---------------------------------------------------------------- trang điểm
    private UIElement PointsPage()
    {
        var col = new StackPanel();
        col.Children.Add(DialogKit.Hint("Quy ước mã: chữ = mã trong bảng mã, số liền sau = số hiệu đường (TT1, TT2 là 2 đường mép trên tầng khác nhau). Thêm .K để khép kín đường, .M để bắt đầu đường mới cùng số hiệu. Điểm cùng mã + số hiệu nối theo thứ tự đo; mã kiểu điểm vẽ ký hiệu; mã lạ vẽ thành điểm trên layer TD-MA_KHAC. Vẽ lại cùng nguồn không nhân đôi."));
        col.Children.Add(_labels);
        col.Children.Add(_summary);
        return GridKit.Page(col, GridKit.Table(_rows, true,
            ("ĐIỂM", nameof(PtRow.Name), 90), ("X", nameof(PtRow.X), 120), ("Y", nameof(PtRow.Y), 120),
            ("H", nameof(PtRow.H), 80), ("MÃ", nameof(PtRow.Code), 90), ("VẼ THÀNH", nameof(PtRow.Draw), 0)));
    }

    /// <summary>
    /// Display-only row; coordinates are already formatted text, and Draw says what the point
    /// became.
    /// </summary>
    public sealed record PtRow(string Name, string X, string Y, string H, string Code, string Draw);

    // ---------------------------------------------------------------- trang bảng mã
    private UIElement CodesPage()
    {
        var col = new StackPanel();
        col.Children.Add(DialogKit.Hint("Bảng mã dùng chung mọi bản vẽ (lưu trên máy, Xuất / Nhập để cả phòng dùng một bộ). Bảng mặc định do ZALDELIA đặt — thay bằng bộ mã của phòng. " +
                                        "KIỂU: điểm (vẽ ký hiệu) / đường / đường kín. KÝ HIỆU: chọn trong thư viện ký hiệu bản đồ (dùng chung với Chèn ký hiệu)."));
        col.Children.Add(GridKit.Wrap(
            GridKit.Btn("Lưu bảng mã", () =>
            {
                // On failure, Table has already written the errors to the status line, so nothing
                // is saved.
                if (Table(out var t))
                {
                    CodeDrawService.SaveTable(t);
                    _status.Text = "Đã lưu bảng mã.";
                }
            }),
            GridKit.Btn("Xuất…", Export),
            GridKit.Btn("Nhập…", Import),
            GridKit.Btn("Khôi phục mặc định", () =>
            {
                // Reset changes only the rows in memory; nothing is stored until the table is
                // saved or a drawing is made.
                if (!Dialogs.Ask("Thay bảng mã bằng bộ mặc định của ZALDELIA (mất các sửa đổi chưa xuất)?")) return;
                _codes.Clear();
                foreach (var c in CodeTable.Default().Codes) _codes.Add(CodeRow.From(c));
            })));
        // Writing on every keystroke keeps a cell still being edited in the CodeRow that Table
        // reads; a width of 0 makes the column fill the remaining space.
        DataGridTextColumn Txt(string h, string p, double w) => new()
        {
            Header = h, Binding = new System.Windows.Data.Binding(p) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star)
        };
        // New rows start with the CodeRow defaults; a row left with a blank code is skipped by
        // Table rather than reported.
        var grid = new DataGrid
        {
            ItemsSource = _codes,
            AutoGenerateColumns = false,
            CanUserAddRows = true,
            CanUserDeleteRows = true,
            HeadersVisibility = DataGridHeadersVisibility.Column
        };
        grid.Columns.Add(Txt("MÃ", nameof(CodeRow.Code), 60));
        grid.Columns.Add(Txt("TÊN", nameof(CodeRow.Name), 0));
        // Shows the kind as text; Table turns it back with CodeParser.ParseKind, and a Kind text
        // not in Kinds shows as no selection.
        grid.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "KIỂU", ItemsSource = Kinds, SelectedItemBinding = new System.Windows.Data.Binding(nameof(CodeRow.Kind)), Width = 90,
            EditingElementStyle = (Style)FindResource(typeof(ComboBox))
        });
        grid.Columns.Add(Txt("LAYER", nameof(CodeRow.Layer), 170));
        grid.Columns.Add(Txt("MÀU", nameof(CodeRow.Color), 50));
        // The leading empty entry lets a code have no symbol, and Table skips the library check
        // for an empty symbol.
        var syms = new[] { "" }.Concat(MapSymbols.All.Select(s => s.Key)).ToList();
        grid.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "KÝ HIỆU", ItemsSource = syms, SelectedItemBinding = new System.Windows.Data.Binding(nameof(CodeRow.Symbol)), Width = 130,
            EditingElementStyle = (Style)FindResource(typeof(ComboBox))
        });
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "NHÃN", Binding = new System.Windows.Data.Binding(nameof(CodeRow.Label)), Width = 50 });

        // Chú giải ký hiệu đang dùng — hiện mỗi mã hiển thị ký hiệu gì
        var legend = DialogKit.Hint(string.Join(" · ", MapSymbols.All.Select(s => s.Key + " = " + s.Name)));
        DockPanel.SetDock(legend, Dock.Bottom);
        var box = new DockPanel();
        box.Children.Add(legend);
        box.Children.Add(grid);
        return GridKit.Page(col, box);
    }

    /// <summary>
    /// Every field is plain text or bool, so the grid can hold invalid input until Table checks it;
    /// From writes the colour with the invariant culture.
    /// </summary>
    public sealed class CodeRow
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "điểm";
        public string Layer { get; set; } = "";
        public string Color { get; set; } = "7";
        public string Symbol { get; set; } = "";
        public bool Label { get; set; }
        public static CodeRow From(PointCode c) => new()
        {
            Code = c.Code, Name = c.Name, Kind = CodeParser.KindText(c.Kind), Layer = c.Layer,
            Color = c.Color.ToString(GridKit.Inv), Symbol = c.Symbol, Label = c.Label
        };
    }

    private static readonly string[] Kinds = ["điểm", "đường", "đường kín"];

    // ---------------------------------------------------------------- thu nhận
    private bool Table(out CodeTable t)
    {
        // Builds PointCode entries from the rows and collects every problem instead of stopping at
        // the first.
        var errs = new List<string>();
        var codes = new List<PointCode>();
        foreach (var r in _codes)
        {
            // Blank or whitespace-only codes are dropped silently, including the grid's empty new
            // row.
            if (r.Code.Trim().Length == 0) continue;
            // Only letters are allowed, so "TT" passes but "TT1" fails, because the line number
            // belongs in the field code.
            if (!r.Code.Trim().All(char.IsLetter))
            { errs.Add($"Mã \"{r.Code}\" chỉ được gồm chữ (số hiệu đường ghi ở sổ đo)"); continue; }
            // "7" passes; "0", "300" and "abc" fail, and "300" fails on range even though it fits
            // in a short.
            if (!short.TryParse(r.Color, out var color) || color is < 1 or > 255)
            { errs.Add($"Mã {r.Code}: màu 1 – 255"); continue; }
            // The lookup uses the untrimmed symbol, but the trimmed value is what gets stored.
            if (r.Symbol.Length > 0 && MapSymbols.Find(r.Symbol) is null)
            { errs.Add($"Mã {r.Code}: ký hiệu \"{r.Symbol}\" không có trong thư viện"); continue; }
            // The code is trimmed and uppercased here, so differences in case or spaces are
            // removed before the duplicate check.
            codes.Add(new PointCode
            {
                Code = r.Code.Trim().ToUpperInvariant(), Name = r.Name.Trim(),
                Kind = CodeParser.ParseKind(r.Kind), Layer = r.Layer.Trim(), Color = color,
                Symbol = r.Symbol.Trim(), Label = r.Label
            });
        }
        // Rows "tt" and "TT " both become "TT" and are reported once as a duplicate.
        foreach (var dup in codes.GroupBy(c => c.Code).Where(g => g.Count() > 1))
            errs.Add($"Mã {dup.Key} trùng");
        // t is always assigned because of the out parameter, but callers use it only when true is
        // returned.
        t = new CodeTable { Codes = codes };
        if (errs.Count > 0)
        {
            // Shows at most the first four errors and switches to the code table tab so they can
            // be fixed.
            _status.Text = string.Join("; ", errs.Take(4));
            _tabs.SelectedIndex = 1;
            return false;
        }
        return true;
    }

    private void Preview()
    {
        _status.Text = "";
        if (!Table(out var table)) return;
        var r = CodeParser.Build(_pts, table);
        // điểm nào thuộc ký hiệu / đường nào
        var inSym = new Dictionary<CodedInput, string>();
        foreach (var (i, c) in r.Symbols) inSym[i] = "ký hiệu " + MapSymbols.NameOf(c.Symbol) + " (" + c.Name + ")";
        foreach (var l in r.Lines)
            foreach (var i in l.Points)
                inSym[i] = $"{(l.Closed ? "đường kín" : "đường")} {l.Code.Code}{l.Id} ({l.Code.Name}, {l.Points.Count} điểm)";
        foreach (var i in r.Unknown) inSym[i] = "điểm — mã lạ / không mã";

        _rows.Clear();
        // A point that is in none of the result groups gets an empty Draw column; a missing height
        // shows as empty.
        foreach (var p in _pts)
            _rows.Add(new PtRow(p.Name, p.N.F(3), p.E.F(3), p.H?.F(3) ?? "", p.Code,
                inSym.GetValueOrDefault(p, "")));
        // With points, the summary adds up to six warnings from Build on separate lines.
        _summary.Text = _pts.Count == 0
            ? "Chưa có điểm — bấm \"Mở tệp điểm…\" (Tên X Y H Mã) hoặc mở từ hộp Sổ đo."
            : $"Nguồn: {_source} · {_pts.Count} điểm → {r.Symbols.Count} ký hiệu, {r.Lines.Count} đường, {r.Unknown.Count} điểm mã lạ / không mã"
              + (r.Warnings.Count > 0 ? "\n⚠ " + string.Join("\n⚠ ", r.Warnings.Take(6)) : "");
    }

    private void OpenFile()
    {
        var dlg = new OpenFileDialog { Title = "Tệp điểm có mã", Filter = "Tệp điểm (*.txt;*.csv;*.xyz)|*.txt;*.csv;*.xyz|Mọi tệp (*.*)|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var res = PointFileParser.ParseFile(dlg.FileName, null);
            _pts = res.Points.Select(p => new CodedInput(p.Name, p.Y, p.X, p.Z, p.Code)).ToList();
            _source = Path.GetFileNameWithoutExtension(dlg.FileName);
            // Preview clears the status, so it runs before these messages; the missing-code
            // message replaces the error count, and an empty file also gets it because All is true
            // on no points.
            Preview();
            if (res.Errors.Count > 0) _status.Text = $"{res.Errors.Count} dòng không đọc được: {string.Join("; ", res.Errors.Take(3))}";
            if (_pts.All(p => p.Code.Length == 0)) _status.Text = "Tệp không có cột mã (cần dạng Tên X Y H Mã).";
        }
        catch (IOException ex) { _status.Text = "Không đọc được tệp: " + ex.Message; }
    }

    private void Draw()
    {
        if (!Table(out var table)) return;
        if (_pts.Count == 0) { _status.Text = "Chưa có điểm để vẽ."; return; }
        // Saving before drawing makes a successful draw also store the current table.
        CodeDrawService.SaveTable(table);
        var r = CodeParser.Build(_pts, table);
        int sym, lin, unk;
        // The window is modal outside a command, so the database is changed only while the
        // document is locked.
        using (_doc.LockDocument())
            (sym, lin, unk) = CodeDrawService.Draw(_doc.Database, _source, r, SurveySettings.Load(), _labels.IsChecked == true);
        // Overwritten on every Draw, not added up.
        Drawn = sym + lin + unk;
        Log.Info($"Vẽ theo mã \"{_source}\": {sym} ký hiệu, {lin} đường, {unk} điểm mã lạ");
        _status.Text = $"Đã vẽ {sym} ký hiệu, {lin} đường, {unk} điểm mã lạ. Đóng hộp thoại để xem.";
    }

    private void Export()
    {
        // Only a table that passes validation is exported.
        if (!Table(out var table)) return;
        var dlg = new SaveFileDialog { Title = "Xuất bảng mã", FileName = "Bảng mã ZALDELIA", Filter = "Bảng mã (*.json)|*.json" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dlg.FileName, System.Text.Json.JsonSerializer.Serialize(table, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }));
            _status.Text = "Đã xuất " + Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _status.Text = "Không ghi được: " + ex.Message; }
    }

    /// <summary>
    /// Imported rows are not checked here; bad entries show up the next time Table runs, and
    /// nothing is saved until the user saves.
    /// </summary>
    private void Import()
    {
        var dlg = new OpenFileDialog { Title = "Nhập bảng mã", Filter = "Bảng mã (*.json)|*.json" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            CodeTable? c = System.Text.Json.JsonSerializer.Deserialize<CodeTable>(File.ReadAllText(dlg.FileName));
            // A file with no codes leaves the current rows untouched.
            if (c is null || c.Codes.Count == 0) { _status.Text = "Tệp không có mã nào."; return; }
            _codes.Clear();
            foreach (var code in c.Codes) _codes.Add(CodeRow.From(code));
            _status.Text = $"Đã nhập {c.Codes.Count} mã — bấm Lưu bảng mã để dùng lâu dài.";
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        { _status.Text = "Không đọc được: " + ex.Message; }
    }
}
