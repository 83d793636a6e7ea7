/*
 * Merges PDF files into one: the files are listed (added from files, a folder or a drop, then
 * ordered), the merged file is named, and PdfMerger joins them, one bookmark per file when asked.
 * What could not be read is reported, and the merged file is opened.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Printing.UI;

public sealed class PdfMergeWindow : Window
{
    private readonly FileListModel _files = new(".pdf", "Tệp PDF (*.pdf)|*.pdf");
    private readonly CheckBox _bookmarks = new() { Content = "Đánh dấu (bookmark) mỗi tệp", IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
    private readonly CheckBox _subfolders = new() { Content = "Gồm cả thư mục con", Margin = new Thickness(0, 6, 0, 0) };

    private PdfMergeWindow()
    {
        DialogKit.ApplyTheme(this, "Ghép PDF", 720);
        var grid = GridKit.Table(_files.Items, true,
            ("#", nameof(ListedFile.Index), 36), ("Tệp", nameof(ListedFile.FileName), 240), ("Thư mục", nameof(ListedFile.Folder), 360));
        grid.MinHeight = 240;
        grid.MaxHeight = 420;
        grid.AllowDrop = true;
        grid.Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] dropped) _files.AddDropped(dropped, _subfolders.IsChecked == true);
        };
        var add = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        add.Children.Add(GridKit.Btn("Thêm tệp…", () => _files.BrowseFiles(this, "Chọn các tệp PDF", null)));
        add.Children.Add(GridKit.Btn("Thêm thư mục…", () =>
        {
            if (FolderPicker.Pick(this, "Chọn thư mục chứa PDF") is { } folder && _files.AddFolder(folder, _subfolders.IsChecked == true) == 0)
                Dialogs.Info("Thư mục không có tệp PDF mới nào.");
        }));
        add.Children.Add(GridKit.Btn("Lên", () => _files.Move(grid, -1)));
        add.Children.Add(GridKit.Btn("Xuống", () => _files.Move(grid, 1)));
        add.Children.Add(GridKit.Btn("Sắp theo tên", _files.SortNatural));
        add.Children.Add(GridKit.Btn("Bỏ", () => _files.Remove(grid)));
        add.Children.Add(GridKit.Btn("Xóa hết", _files.Clear));
        var options = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        options.Children.Add(_subfolders);
        options.Children.Add(_bookmarks);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(GridKit.Btn("Ghép…", Merge));
        buttons.Children.Add(GridKit.Btn("Đóng", Close));
        var panel = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(add, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(options, Dock.Bottom);
        panel.Children.Add(add);
        panel.Children.Add(buttons);
        panel.Children.Add(options);
        panel.Children.Add(grid);
        Content = panel;
    }

    private void Merge()
    {
        var paths = _files.Paths;
        if (paths.Count < 2) { Dialogs.Info("Cần ít nhất hai tệp PDF để ghép."); return; }
        var name = FileListOps.SuggestMergedName(paths);
        var save = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Lưu PDF ghép", Filter = "Tệp PDF (*.pdf)|*.pdf", FileName = name + ".pdf",
            InitialDirectory = LongPath.GetParent(paths[0]) ?? "",
        };
        if (save.ShowDialog(this) != true) return;
        var inputs = paths.Select(p => new PdfMergeInput(p, System.IO.Path.GetFileNameWithoutExtension(p))).ToList();
        var report = PdfMerger.Merge(inputs, save.FileName, new PdfMergeOptions(_bookmarks.IsChecked == true, name, ""), null);
        var failed = report.Entries.Where(e => !e.Ok).Select(e => System.IO.Path.GetFileName(e.Path) + ": " + e.Message).ToList();
        Log.Info($"Ghép PDF: {report.Entries.Count - failed.Count}/{report.Entries.Count} tệp, {report.TotalPages} trang -> {report.Output}");
        if (failed.Count > 0) Dialogs.Warn("Bỏ qua các tệp không đọc được:\n" + string.Join("\n", failed));
        PrintWorkflow.OpenFile(report.Output);
    }

    /// <summary>Shows the window modally (centred on AutoCAD when no owner is given).</summary>
    public static void ShowDialog(Window? owner)
    {
        var window = new PdfMergeWindow();
        if (owner != null) { window.Owner = owner; window.ShowDialog(); }
        else Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(window);
    }
}
