/*
 * Shows a modal sheet that compares computed volumes against check or statistical volumes, one
 * grid row per item. The window is built in code from a caller's VolumeCheckSet; each row is
 * converted to string-backed Row objects. Edits trigger Recalc, which parses every row, asks
 * VolumeAcceptance for difference, tolerance and verdict, writes those into the read-only columns
 * and publishes the same lines to RefCatalog for the reference window. Collect turns the grid back
 * into a VolumeCheckSet, and the save, insert-table and Excel actions all run through it first.
 * Show returns the chosen action with that set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Reference;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.UI;
using Microsoft.Win32;
using Polyfills;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfDock = System.Windows.Controls.Dock;
using WpfDockPanel = System.Windows.Controls.DockPanel;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfWrapPanel = System.Windows.Controls.WrapPanel;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfWindow = System.Windows.Window;
using WpfWindowStartupLocation = System.Windows.WindowStartupLocation;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfDataGridHeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility;
using WpfDataGridCheckBoxColumn = System.Windows.Controls.DataGridCheckBoxColumn;
using WpfDataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using WpfDataGridComboBoxColumn = System.Windows.Controls.DataGridComboBoxColumn;
using WpfDataGridCellEditEndingEventArgs = System.Windows.Controls.DataGridCellEditEndingEventArgs;
using WpfDataGridRowEditEndingEventArgs = System.Windows.Controls.DataGridRowEditEndingEventArgs;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfTextBoxText = System.Windows.Controls.TextBox;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>
/// Bảng đối chiếu khối lượng sau kiểm tra: tiêu đề, tên bộ, lưới trên; người ký, thông báo, nút lệnh dưới.
/// TCVN 10673:2015 Mục 5.2.4.
/// </summary>
public sealed class VolumeCheckDialog : WpfWindow
{
    /// <summary>
    /// The position of each entry is the VolumeCheckKind value: ToRow indexes by (int)Kind and Read
    /// casts the index back, so the order must match the enum, and a kind outside 0..3 makes ToRow
    /// throw.
    /// </summary>
    public static readonly string[] Kinds =
        { "Trực tiếp (5.2.4.6)", "Gián tiếp (5.2.4.7)", "Nhiều năm (5.2.4.8)", "Số thống kê (5.2.4.10)" };

    /// <summary>
    /// Grid source; because CanUserAddRows is on, the grid's blank new-item row lets the user
    /// append rows that Read later skips while empty.
    /// </summary>
    private readonly ObservableCollection<Row> _rows = new();
    private readonly WpfDataGrid _grid;
    private readonly WpfTextBox _title = new();
    private readonly WpfTextBox _calc = new();
    private readonly WpfTextBox _check = new();
    private readonly WpfTextBox _chief = new();
    private readonly WpfTextBlock _status = new() { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Stays Cancel unless the insert-table button succeeds, so "save and close" returns Cancel
    /// with a non-null set, while Esc returns Cancel with null.
    /// </summary>
    private VolumeCheckAction _action = VolumeCheckAction.Cancel;
    /// <summary>
    /// Re-entrancy guard for Recalc, which is reached from edit events, signer text changes and the
    /// constructor.
    /// </summary>
    private bool _busy;

    /// <summary>Bộ kiểm tra khi hộp thoại đóng.</summary>
    public VolumeCheckSet? Result { get; private set; }

    private VolumeCheckDialog(VolumeCheckSet set)
    {
        // Seeded with the input set; Collect replaces it, and Show discards it unless the dialog
        // closed with true.
        Result = set;
        Title = "ZALDELIA CAD - Đối chiếu khối lượng";
        Width = 1180; Height = 600; MinWidth = 900; MinHeight = 420;
        WindowStartupLocation = WpfWindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 12.5;
        Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary
        { Source = new System.Uri("/DraneVik.Plugin;component/UI/Theme.xaml", System.UriKind.Relative) });
        SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Zaldelia.Bg");
        _status.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Zaldelia.Warn");

        _grid = new WpfDataGrid
        {
            ItemsSource = _rows, AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true,
            HeadersVisibility = WpfDataGridHeadersVisibility.Column,
        };
        Col("HẠNG MỤC", nameof(Row.Item), 150, tip: "Vd Đất đá bóc tháng 10, Than nguyên khai công trường 1");
        _grid.Columns.Add(new WpfDataGridCheckBoxColumn { Header = "THAN", Binding = new System.Windows.Data.Binding(nameof(Row.Coal)), Width = 46 });
        Col("SỐ ĐÃ TÍNH m³", nameof(Row.Computed), 110, tip: "Khối lượng đã tính / đã báo cáo (số được kiểm tra)");
        Col("SỐ KIỂM TRA / THỐNG KÊ m³", nameof(Row.Reference), 130, tip: "Số tính lại khi kiểm tra, hoặc số thống kê (xe, cân)");
        _grid.Columns.Add(new WpfDataGridComboBoxColumn
        {
            Header = "CÁCH ĐỐI CHIẾU", ItemsSource = Kinds,
            SelectedItemBinding = new System.Windows.Data.Binding(nameof(Row.Kind)), Width = 160,
            EditingElementStyle = (System.Windows.Style)FindResource(typeof(WpfComboBox)),
        });
        Col("SỐ NĂM", nameof(Row.Years), 54, tip: "Chỉ dùng cho kiểm tra tổng nhiều năm (hạn sai × √n)");
        Col("CHÊNH m³", nameof(Row.Diff), 90, readOnly: true);
        Col("CHÊNH %", nameof(Row.Pct), 70, readOnly: true);
        Col("CHO PHÉP %", nameof(Row.Limit), 80, readOnly: true);
        Col("KẾT LUẬN", nameof(Row.Verdict), 80, readOnly: true);
        Col("CĂN CỨ", nameof(Row.Clause), 0, readOnly: true);
        // Deferred to Background priority so Recalc runs after the grid has pushed the edited cell
        // into the Row object; calling it inline would read the old value.
        _grid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(Recalc, System.Windows.Threading.DispatcherPriority.Background);
        // Row commits, new rows and deleted rows also need a recalc, which cell edits alone do not
        // cover.
        _grid.RowEditEnding += (_, _) => Dispatcher.BeginInvoke(Recalc, System.Windows.Threading.DispatcherPriority.Background);

        foreach (VolumeCheckRow row in set.Rows)
            _rows.Add(ToRow(row));
        // Attached after the stored rows are loaded; the Recalc at the end covers those.
        _rows.CollectionChanged += (_, _) => Dispatcher.BeginInvoke(Recalc, System.Windows.Threading.DispatcherPriority.Background);
        _title.Text = set.Title; _calc.Text = set.Signers.Calculator; _check.Text = set.Signers.Checker; _chief.Text = set.Signers.Chief;
        // Signer changes recalc at once so the status warning and the published signature line
        // follow typing.
        foreach (WpfTextBox box in new[] { _calc, _check, _chief })
            box.TextChanged += (_, _) => Recalc();

        WpfStackPanel head = new();
        head.Children.Add(Section("ĐỐI CHIẾU KHỐI LƯỢNG — TCVN 10673:2015 MỤC 5.2.4"));
        head.Children.Add(Hint("Mỗi dòng một hạng mục. Kiểm tra trực tiếp (đo vẽ lại): hạn sai theo bậc khối lượng 12 / 8 / 4 / 3 / 2 / 1 %; " +
            "gián tiếp (vẽ lại theo số đo cũ): chia √2; tổng nhiều năm: nhân √n; so với số thống kê: đất đá ±3,0 %, than ±1,5 %. Chênh % tính trên số đã tính."));
        head.Children.Add(Field("Tên bộ đối chiếu", _title, "Vd Khối lượng tháng 10/2026 — Công trường Bắc"));

        WpfWrapPanel signers = new() { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
        signers.Children.Add(Field("Người tính", _calc));
        signers.Children.Add(Field("Người kiểm tra", _check));
        signers.Children.Add(Field("Trắc địa trưởng", _chief));

        WpfStackPanel foot = new();
        foot.Children.Add(Section("NGƯỜI KÝ (5.2.4.1: một người tính, một người kiểm tra, trắc địa trưởng duyệt)"));
        foot.Children.Add(signers);
        foot.Children.Add(_status);

        WpfStackPanel actions = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = WpfHorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 10, 0, 0) };
        // The key must equal the one Recalc publishes under, or the reference window shows nothing
        // for this sheet.
        Action refAction = ReferenceWindow.Attach(this, "lt.doichieu");
        actions.Children.Add(ReferenceWindow.Button(refAction));
        actions.Children.Add(Btn("Xuất Excel…", Excel));
        // The action is only switched to InsertTable after Collect succeeds; on a parse error the
        // dialog stays open with the message in the status line.
        actions.Children.Add(Btn("Chèn bảng vào bản vẽ", () => { if (Collect()) { _action = VolumeCheckAction.InsertTable; DialogResult = true; } }));
        // Not the default button, so pressing Enter while editing a grid cell never saves and
        // closes the window.
        WpfButton ok = new() { Content = "Lưu và đóng", Padding = new System.Windows.Thickness(16, 6, 16, 6), IsDefault = false };
        ok.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "Zaldelia.Primary");
        ok.Click += (_, _) => { if (Collect()) DialogResult = true; };
        actions.Children.Add(ok);
        // IsCancel makes Esc close with DialogResult false, so Show returns a null set.
        WpfButton cancel = new() { Content = "Hủy", IsCancel = true, Padding = new System.Windows.Thickness(16, 6, 16, 6), Margin = new System.Windows.Thickness(8, 0, 0, 0), ToolTip = "Đóng, không lưu thay đổi (Esc)" };
        actions.Children.Add(cancel);
        foot.Children.Add(actions);

        WpfDockPanel root = new() { Margin = new System.Windows.Thickness(14) };
        WpfDockPanel.SetDock(head, WpfDock.Top); WpfDockPanel.SetDock(foot, WpfDock.Bottom);
        root.Children.Add(head); root.Children.Add(foot);
        _grid.Margin = new System.Windows.Thickness(0, 8, 0, 0);
        root.Children.Add(_grid);
        Content = root;
        // Fills the evaluation columns for rows loaded from the set before the window is shown.
        Recalc();
    }

    /// <summary>Mở modal; <see cref="VolumeCheckAction"/> cho plugin biết nên chèn bảng hay chỉ lưu.</summary>
    public static (VolumeCheckAction Action, VolumeCheckSet? Set) Show(VolumeCheckSet set)
    {
        VolumeCheckDialog dialog = new(set);
        // ShowModalWindow returns a nullable bool; only true counts, so closing via the title bar
        // behaves like cancel.
        bool ok = Application.ShowModalWindow(dialog) == true;
        return (dialog._action, ok ? dialog.Result : null);
    }

    private static WpfTextBlock Section(string t) { WpfTextBlock tb = new() { Text = t }; tb.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "Zaldelia.Section"); return tb; }
    private static WpfTextBlock Hint(string t) { WpfTextBlock tb = new() { Text = t, TextWrapping = System.Windows.TextWrapping.Wrap }; tb.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "Zaldelia.Hint"); return tb; }

    private static WpfStackPanel Field(string label, WpfTextBox box, string? tip = null)
    {
        box.Width = 260; box.ToolTip = tip;
        WpfTextBlock lbl = new() { Text = label, Width = 120, VerticalAlignment = WpfVerticalAlignment.Center };
        lbl.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "Zaldelia.Label");
        return new WpfStackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 2, 16, 2), Children = { lbl, box } };
    }

    private static WpfButton Btn(string text, Action click)
    {
        WpfButton b = new() { Content = text, Padding = new System.Windows.Thickness(12, 6, 12, 6), Margin = new System.Windows.Thickness(0, 0, 8, 0) };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Width 0 means a star column that takes the remaining space; only the clause column uses it.
    /// Editable columns push their value back on lost focus; read-only ones bind one way.
    /// </summary>
    private void Col(string header, string path, double width, bool readOnly = false, string? tip = null)
    {
        WpfDataGridTextColumn column = new()
        {
            Header = new WpfTextBlock { Text = header, ToolTip = tip, TextWrapping = System.Windows.TextWrapping.Wrap },
            IsReadOnly = readOnly,
            Binding = new System.Windows.Data.Binding(path)
            {
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus,
                Mode = readOnly ? System.Windows.Data.BindingMode.OneWay : System.Windows.Data.BindingMode.TwoWay,
            },
            Width = width > 0
                ? new System.Windows.Controls.DataGridLength(width)
                : new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star),
        };
        _grid.Columns.Add(column);
    }

    /// <summary>
    /// Zero or negative volumes show as empty cells, and the year count is shown as at least 1.
    /// </summary>
    private static Row ToRow(VolumeCheckRow r) => new()
    {
        Item = r.Item, Coal = r.Coal,
        Computed = r.Computed > 0 ? r.Computed.ToString("0.##", CultureInfo.InvariantCulture) : "",
        Reference = r.Reference > 0 ? r.Reference.ToString("0.##", CultureInfo.InvariantCulture) : "",
        Kind = Kinds[(int)r.Kind], Years = Math.Max(r.Years, 1).ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Accepts both comma and dot as decimal mark. Spaces and no-break spaces are removed first, so
    /// "1 234,5" becomes "1234,5" and then 1234.5. A value made only of three-digit groups is read
    /// as thousands: "1.234.567" gives 1234567, but "1,234" also gives 1234 rather than 1.234,
    /// while "12,34" gives 12.34.
    /// </summary>
    private static bool Num(string? s, out double v)
    {
        string text = (s ?? "").Trim().Replace(" ", "").Replace("\u00A0", "");
        if (Regex.IsMatch(text, @"^\d{1,3}([.,]\d{3})+$")) // 1.234.567 / 1,234,567 là phân tách nghìn
            text = text.Replace(".", "").Replace(",", "");
        return double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }

    /// <summary>
    /// Returns null for a row whose item, computed and reference cells are all blank, even if Coal
    /// or Kind was changed. Bad numbers add a message numbered by grid position but still return a
    /// row, so Recalc can evaluate the rest.
    /// </summary>
    private static VolumeCheckRow? Read(Row r, List<string> error, int number)
    {
        if (string.IsNullOrWhiteSpace(r.Item) && string.IsNullOrWhiteSpace(r.Computed) && string.IsNullOrWhiteSpace(r.Reference)) return null;
        double computed = 0, reference = 0;
        if (!string.IsNullOrWhiteSpace(r.Computed) && (!Num(r.Computed, out computed) || computed < 0)) error.Add($"Dòng {number}: số đã tính \"{r.Computed}\" không hợp lệ");
        if (!string.IsNullOrWhiteSpace(r.Reference) && (!Num(r.Reference, out reference) || reference < 0)) error.Add($"Dòng {number}: số kiểm tra \"{r.Reference}\" không hợp lệ");
        // A missing, non-numeric, zero or negative year count falls back to 1.
        int years = int.TryParse((r.Years ?? "").Trim(), out int y) && y > 0 ? y : 1;
        // Text that matches no kind gives -1, which is raised to 0, the direct-check kind.
        int kind = Math.Max(0, Array.IndexOf(Kinds, r.Kind));
        return new VolumeCheckRow
            { Item = (r.Item ?? "").Trim(), Coal = r.Coal, Computed = computed, Reference = reference, Kind = (VolumeCheckKind)kind, Years = years };
    }

    /// <summary>Một dòng của lưới, kèm các cột đánh giá tự tính ngay trên dialog.</summary>
    public sealed class Row
    {
        public bool Coal { get; set; }
        public string Item { get; set; } = "";
        public string Computed { get; set; } = "";
        public string Reference { get; set; } = "";
        public string Kind { get; set; } = Kinds[0];
        public string Years { get; set; } = "1";
        public string Diff { get; set; } = "";
        public string Pct { get; set; } = "";
        public string Limit { get; set; } = "";
        public string Verdict { get; set; } = "";
        public string Clause { get; set; } = "";
    }

    /// <summary>Tự tính lại cột chênh/kết luận.</summary>
    private void Recalc()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            List<string> readErrors = new();
            List<RefLive> lines = new();
            int number = 0;
            // Iterates a copy of the collection; number counts skipped blank rows too, so "Dòng n"
            // in messages and labels matches the visible row.
            foreach (Row row in _rows.ToList())
            {
                number++;
                if (Read(row, readErrors, number) is not { } r) continue;
                VolumeCheckResult v = VolumeAcceptance.Evaluate(r);
                // The difference is only shown when both volumes are positive; otherwise the cell
                // is cleared.
                row.Diff = r.Computed > 0 && r.Reference > 0 ? v.Diff.ToString("#,##0", VolumeService.Num) : "";
                // The explicit sign pattern prints +1.25 or -1.25; the cell is empty when the
                // percent is NaN or there is no reference volume.
                row.Pct = double.IsNaN(v.DiffPercent) || r.Reference <= 0 ? "" : v.DiffPercent.ToString("+0.00;-0.00", VolumeService.Num);
                row.Limit = "±" + v.LimitPercent.ToString("0.##", VolumeService.Num);
                // The standard's name is stripped from the clause to keep the column short, and
                // the evaluator's note is appended.
                row.Verdict = v.Verdict; row.Clause = v.Clause.Replace("TCVN 10673:2015 ", "") + " — " + v.Note;
                // Unnamed items are labelled by grid position so the reference window can still
                // tell them apart.
                lines.Add(new RefLive(r.Item.Length > 0 ? r.Item : $"Dòng {number}",
                    r.Computed.ToString("#,##0", VolumeService.Num) + " / " + r.Reference.ToString("#,##0", VolumeService.Num)
                    + " m³ → " + row.Pct + " %", row.Limit + " % — " + VolumeAcceptance.KindName(r.Kind), v.Pass, v.Clause));
            }
            // Needed because Row has no change notification; without it the recomputed cells would
            // not repaint.
            _grid.Items.Refresh();
            VolumeSigners signers = Signers();
            string signerWarn = signers.Warning();
            // Parse errors take precedence over the signer warning, and only the first three are
            // shown.
            _status.Text = readErrors.Count > 0 ? string.Join("; ", readErrors.Take(3)) : signerWarn;
            // With no title typed, a fixed heading is used. The footer line is either the signer
            // warning or the three signer names.
            RefCatalog.Publish("lt.doichieu", string.IsNullOrWhiteSpace(_title.Text) ? "Đối chiếu khối lượng" : _title.Text.Trim(), lines,
                signerWarn.Length > 0 ? new[] { "⚠ " + signerWarn } : new[] { "Người tính: " + signers.Calculator + " · Người kiểm tra: " + signers.Checker + " · Trắc địa trưởng: " + signers.Chief });
        }
        catch (InvalidOperationException) { /* đang đổi dòng trong lúc tính */ }
        finally { _busy = false; }
    }

    private VolumeSigners Signers() => new() { Calculator = _calc.Text.Trim(), Checker = _check.Text.Trim(), Chief = _chief.Text.Trim() };

    /// <summary>Đọc lưới thành <see cref="VolumeCheckRow"/>; false khi có dòng sai (đã báo trên thanh trạng thái).</summary>
    private bool Collect()
    {
        // Commits any pending cell and row edit so text still in an editor reaches the Row objects
        // before they are read.
        _grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        List<string> error = new();
        int number = 0;
        List<VolumeCheckRow> rows = new();
        foreach (Row r in _rows)
            if (Read(r, error, ++number) is { } row) rows.Add(row);
        // Any invalid row blocks the whole result; Result keeps its previous value and the
        // caller's action is not set.
        if (error.Count > 0) { _status.Text = string.Join("; ", error.Take(3)); return false; }
        Result = new VolumeCheckSet { Title = _title.Text.Trim(), Rows = rows, Signers = Signers() };
        return true;
    }

    private void Excel()
    {
        // Collecting first both validates the grid and refreshes Result, which the file name and
        // the writer read.
        if (!Collect()) return;
        SaveFileDialog dialog = new()
        {
            Title = "Xuất bảng đối chiếu khối lượng", Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = "Đối chiếu khối lượng" + (Result!.Title.Length > 0 ? " " + new string(Result.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) : "") + ".xlsx",
        };
        if (dialog.ShowDialog(this) != true) return;
        // The dialog stays open after exporting; the status line reports the saved path.
        try { VolumeCheckService.WriteExcel(dialog.FileName, Result!); _status.Text = "Đã lưu " + dialog.FileName; }
        catch (Exception ex)
        {
            Log.Error("Lỗi xuất Excel đối chiếu", ex);
            _status.Text = "Không lưu được (file đang mở trong Excel?): " + ex.Message;
        }
    }
}
