/*
 * The result of printing many drawings: the summary line, the notes of the merge, one row per
 * drawing (number, name, result, note), and buttons that open the output folder and the merged PDF.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Printing.UI;

public sealed class BatchResultWindow : Window
{
    private BatchResultWindow(string title, string line, IReadOnlyList<ResultRow> rows, IReadOnlyList<string> notes, string? folder, string? merged)
    {
        DialogKit.ApplyTheme(this, title, 760);
        var top = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(DialogKit.Section(line));
        foreach (var note in notes) top.Children.Add(DialogKit.Hint(note));
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        if (folder != null) buttons.Children.Add(GridKit.Btn("Mở thư mục", () => PrintWorkflow.OpenFolder(folder)));
        if (merged != null) buttons.Children.Add(GridKit.Btn("Mở PDF chung", () => PrintWorkflow.OpenFile(merged)));
        buttons.Children.Add(GridKit.Btn("Đóng", Close));
        var grid = GridKit.Table(new ObservableCollection<ResultRow>(rows), true,
            ("#", nameof(ResultRow.Number), 36), ("Bản vẽ", nameof(ResultRow.Name), 230),
            ("Kết quả", nameof(ResultRow.State), 110), ("Ghi chú", nameof(ResultRow.Note), 330));
        grid.MaxHeight = 420;
        var panel = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(top);
        panel.Children.Add(buttons);
        panel.Children.Add(grid);
        Content = panel;
    }

    public static void ShowResult(string title, string line, IReadOnlyList<ResultRow> rows, IReadOnlyList<string> notes, string? folder, string? merged) =>
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(new BatchResultWindow(title, line, rows, notes, folder, merged));
}
