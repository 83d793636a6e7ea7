/*
 * Asks for the section set whose volumes are split by level (strata), and what to make of the
 * result: redraw the set's sections with the level bands, insert the tables, write Excel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit.UI;

public sealed class StrataDialog : Window
{
    private readonly ComboBox _set = new() { Width = 260, DisplayMemberPath = nameof(SectionSet.Name) };
    private readonly CheckBox _redraw = new() { Content = "Vẽ lại mặt cắt có dải theo mức", IsChecked = true };
    private readonly CheckBox _table = new() { Content = "Chèn bảng khối lượng theo mức", IsChecked = true };
    private readonly CheckBox _excel = new() { Content = "Xuất Excel" };
    private StrataChoice? _result;

    private StrataDialog(IReadOnlyList<SectionSet> sets, IReadOnlyList<string> surfaces, IReadOnlyList<string> layers, string selected)
    {
        Title = "ZALDELIA CAD - Khối lượng theo mức";
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        _set.ItemsSource = sets;
        _set.SelectedItem = sets.FirstOrDefault(s => s.Name == selected) ?? sets.FirstOrDefault();
        var info = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 420, Margin = new Thickness(0, 6, 0, 6) };
        void Describe()
        {
            if (_set.SelectedItem is not SectionSet s) return;
            bool known = surfaces.Contains(s.Before) && (s.After.Length == 0 || surfaces.Contains(s.After));
            info.Text = $"{s.Lines.Count} tuyến, {s.Lines.Count(l => l.Frame != null)} mặt cắt đã vẽ; bề mặt {s.Before} → {s.After}"
                + (known ? "" : " (thiếu bề mặt trong bản vẽ)")
                + (s.HasSeam ? $"; vỉa {s.SeamRoof} / {s.SeamFloor}" : "") + $". Bản vẽ có {layers.Count} layer.";
        }
        _set.SelectionChanged += (_, _) => Describe();
        Describe();

        var ok = new Button { Content = "Tính", IsDefault = true, Width = 90, Margin = new Thickness(0, 0, 6, 0) };
        ok.Click += (_, _) =>
        {
            if (_set.SelectedItem is not SectionSet s) return;
            _result = new StrataChoice(s, _redraw.IsChecked == true, _table.IsChecked == true, _excel.IsChecked == true);
            DialogResult = true;
        };
        var cancel = new Button { Content = "Hủy", IsCancel = true, Width = 90 };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        var root = new StackPanel { Margin = new Thickness(12) };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = "Hệ tuyến: ", VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(_set);
        root.Children.Add(row);
        root.Children.Add(info);
        root.Children.Add(_redraw);
        root.Children.Add(_table);
        root.Children.Add(_excel);
        root.Children.Add(buttons);
        Content = root;
    }

    /// <summary>Hệ tuyến và các việc cần làm; null khi hủy.</summary>
    public static StrataChoice? Show(IReadOnlyList<SectionSet> sets, IReadOnlyList<string> surfaces, IReadOnlyList<string> layers, string selected)
    {
        var dlg = new StrataDialog(sets, surfaces, layers, selected);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
        return dlg._result;
    }
}
