/*
 * Shows the saved volume periods in a modal grid and collects a single choice: save the latest
 * calculation as a new period, or delete, reopen, draw or tabulate the ticked periods. The
 * constructor turns each period into a pre-formatted Row and builds the layout. Show opens the
 * window and returns the chosen action together with the dialog, so the caller can then read
 * NewName, NewDate and Chosen. Only SaveLast and Pick close the window with a positive result, and
 * each sets _action first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Dialog "Phép tính khối lượng theo kỳ" — lưu/xóa/mở lại/vẽ vùng/chèn bảng.</summary>
public sealed class PeriodDialog : Window
{
    /// <summary>
    /// One grid line per period. Every value except Use is a display string formatted once in the
    /// constructor, and Use holds the tick state that Chosen reads.
    /// </summary>
    public sealed class Row
    {
        public bool Use { get; set; }
        public string Name { get; set; } = "";
        public string Date { get; set; } = "";
        public string Pair { get; set; } = "";
        public string Cut { get; set; } = "";
        public string Coal { get; set; } = "";
        public string Fill { get; set; } = "";
        public string Sections { get; set; } = "";
    }

    private readonly ObservableCollection<Row> _rows = new();
    private readonly TextBox _name = new() { Width = 200 };
    private readonly TextBox _date = new() { Width = 100 };
    private readonly TextBlock _status = DlgUtil.Error();
    /// <summary>
    /// Assigned just before DialogResult is set to true, so Show only returns it when it describes
    /// the button that closed the window.
    /// </summary>
    private PeriodAction _action;

    public string NewName => _name.Text.Trim();
    public DateTime NewDate { get; private set; } = DateTime.Today;
    /// <summary>
    /// Rebuilt from the ticked rows on every access, in grid order, and returns period names rather
    /// than indexes.
    /// </summary>
    public List<string> Chosen => _rows.Where(r => r.Use).Select(r => r.Name).ToList();

    private PeriodDialog(IReadOnlyList<VolumePeriod> periods, string lastPair, string suggest)
    {
        DialogKit.ApplyTheme(this, "Phép tính khối lượng theo kỳ", 860);
        // The section count ignores rows flagged Edge and adds one. For example, 5 sections with 1
        // edge give "5 MC". A period with no sections shows an empty cell.
        foreach (VolumePeriod p in periods)
            _rows.Add(new Row
            {
                Name = p.Name,
                Date = p.Date.ToString("dd/MM/yyyy"),
                Pair = p.Request.Before + " → " + p.Request.After,
                Cut = VolumeService.N(p.Cut),
                Coal = VolumeService.N(p.Coal),
                Fill = VolumeService.N(p.Fill),
                Sections = p.Sections.Count > 0 ? $"{p.Sections.Count(x => !x.Edge) + 1} MC" : "",
            });
        _name.Text = suggest;
        _date.Text = DateTime.Today.ToString("dd/MM/yyyy");

        DockPanel root = new() { Margin = new Thickness(12) };
        StackPanel top = new();
        top.Children.Add(DialogKit.Hint("Lưu kết quả lần tính khối lượng gần nhất thành một KỲ"
            + " (tên, ngày, màu riêng) — lưu cả số liệu mặt cắt nếu lần tính có hệ tuyến. Tick các kỳ rồi vẽ vùng tính theo màu kỳ, chèn bảng tổng hợp, hoặc mở lại thông số để tính lại."));
        top.Children.Add(GridKit.Wrap(DialogKit.Label("Tên kỳ "), _name,
            DialogKit.Label("   Ngày "), _date,
            DialogKit.Label("   Lần tính gần nhất: " + (lastPair.Length > 0 ? lastPair : "chưa có") + "  ")));
        top.Children.Add(GridKit.Wrap(SurveyDialogKit.Primary("Lưu lần tính gần nhất thành kỳ",
            SaveLast)));

        DataGrid grid = new()
        {
            ItemsSource = _rows,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            Height = 300,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // The PropertyChanged trigger writes each tick to Row.Use at once. Without it, the last
        // tick might not reach Chosen before a button is clicked.
        grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "CHỌN",
            Binding = new System.Windows.Data.Binding(nameof(Row.Use)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = 50,
        });
        // A width of 0 marks the Pair column, which gets a star width and takes whatever space the
        // fixed-width columns leave.
        foreach (var col in new (string Header, string Bind, double W)[]
        {
            ("KỲ", nameof(Row.Name), 150), ("NGÀY", nameof(Row.Date), 85),
            ("TRƯỚC → SAU", nameof(Row.Pair), 0), ("ĐÀO (m³)", nameof(Row.Cut), 95),
            ("THAN (m³)", nameof(Row.Coal), 85), ("ĐẮP (m³)", nameof(Row.Fill), 85),
            ("MẶT CẮT", nameof(Row.Sections), 65),
        })
        {
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = col.Header,
                Binding = new System.Windows.Data.Binding(col.Bind),
                IsReadOnly = true,
                Width = col.W > 0 ? new DataGridLength(col.W) : new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        }

        // The status block from the footer replaces the field's initial value, so validation
        // messages from SaveLast and Pick appear in the footer.
        var (footer, actions, status) = SurveyDialogKit.Foot(this, "lt.kytinh");
        _status = status;
        actions.Children.Add(GridKit.Btn("Xóa kỳ đã chọn", () => Pick(PeriodAction.Delete, 1)));
        actions.Children.Add(GridKit.Btn("Mở lại thông số…", () => Pick(PeriodAction.Reopen, 1, exactlyOne: true)));
        actions.Children.Add(GridKit.Btn("Vẽ vùng tính", () => Pick(PeriodAction.DrawAreas, 1)));
        actions.Children.Add(SurveyDialogKit.Primary("Chèn bảng tổng hợp", () => Pick(PeriodAction.InsertTable, 1)));
        actions.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });

        // The grid is added last so that the DockPanel fills the space between the top panel and
        // the footer with it.
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(footer);
        root.Children.Add(grid);
        Content = root;
    }

    /// <summary>Dựng cửa sổ không Show() — dùng cho kiểm tra layout.</summary>
    internal static Window Build(IReadOnlyList<VolumePeriod> periods) => new PeriodDialog(periods, "A → B", "Kỳ thử");

    public static (PeriodAction Action, PeriodDialog? Dialog) Show(
        IReadOnlyList<VolumePeriod> periods, string lastPair, string suggest)
    {
        PeriodDialog win = new(periods, lastPair, suggest);
        // The result is only true when SaveLast or Pick set DialogResult. The Close button
        // (IsCancel) and the window's close box both lead to (Close, null).
        bool ok = Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win) == true;
        return ok ? (win._action, win) : (PeriodAction.Close, null);
    }

    private void SaveLast()
    {
        // The name is trimmed, so a name made only of spaces is rejected. NewDate keeps today's
        // date until a date parses successfully.
        if (NewName.Length == 0) { _status.Text = "Nhập tên kỳ (vd Tháng 10/2026)."; return; }
        if (!DlgUtil.TryDate(_date.Text, out DateTime d)) { _status.Text = "Ngày dạng dd/mm/yyyy."; return; }
        NewDate = d;
        _action = PeriodAction.SaveLast;
        DialogResult = true;
    }

    private void Pick(PeriodAction a, int min, bool exactlyOne = false)
    {
        int n = Chosen.Count;
        // Every caller passes min = 1. With exactlyOne, as for Reopen, ticking 2 periods gives n =
        // 2 and shows the "exactly 1" message. Ticking none fails both checks.
        if (n < min || (exactlyOne && n != 1))
        {
            _status.Text = exactlyOne ? "Tick đúng 1 kỳ." : "Tick ít nhất 1 kỳ trong bảng.";
            return;
        }
        _action = a;
        DialogResult = true;
    }
}
