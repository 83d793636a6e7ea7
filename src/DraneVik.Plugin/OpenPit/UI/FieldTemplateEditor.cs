/*
 * Editor of the rows (or columns) of one table template: a grid of the template's items (field
 * code, label, width, decimals, text and row height, colour) with buttons to add, remove and move
 * items. Read hands the edited items back once the catalog accepts them.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Sửa các mục của một mẫu bảng.</summary>
public sealed class FieldTemplateEditor : DockPanel
{
    private readonly FieldCatalog _catalog;
    private readonly ObservableCollection<FieldItem> _items = new();
    private readonly DataGrid _grid;

    public FieldTemplateEditor(FieldCatalog catalog, double height)
    {
        _catalog = catalog;
        _grid = new DataGrid
        {
            Height = height, AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = _items,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        _grid.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "Trường", ItemsSource = catalog.Fields.Select(f => f.Code).ToList(),
            SelectedItemBinding = new System.Windows.Data.Binding(nameof(FieldItem.Code)), Width = 120,
        });
        foreach (var (header, path, width) in new[]
        {
            ("Nhãn", nameof(FieldItem.Label), 160.0), ("Rộng (× cao chữ)", nameof(FieldItem.Width), 90.0),
            ("Số lẻ", nameof(FieldItem.Decimals), 50.0), ("Cao chữ (mm)", nameof(FieldItem.TextMm), 80.0),
            ("Cao hàng (mm)", nameof(FieldItem.RowMm), 80.0), ("Màu ACI", nameof(FieldItem.Color), 60.0),
        })
            _grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path), Width = width });

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        buttons.Children.Add(Button("Thêm", () => _items.Add(FieldItem.Of(catalog.Fields.First().Code))));
        buttons.Children.Add(Button("Xóa", () => { if (_grid.SelectedItem is FieldItem it) _items.Remove(it); }));
        buttons.Children.Add(Button("Lên", () => Move(-1)));
        buttons.Children.Add(Button("Xuống", () => Move(1)));
        SetDock(buttons, Dock.Bottom);
        Children.Add(buttons);
        Children.Add(_grid);
    }

    /// <summary>Nạp các mục của mẫu (bản sao, mẫu gốc không đổi).</summary>
    public void Load(FieldTemplate template)
    {
        _items.Clear();
        foreach (FieldItem it in template.Items) _items.Add(it.Clone());
    }

    /// <summary>Các mục đang sửa; null kèm lý do khi danh mục không nhận.</summary>
    public List<FieldItem>? Read(out string error)
    {
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        var items = _items.Select(i => i.Clone()).ToList();
        error = _catalog.Validate(new FieldTemplate { Name = "?", Kind = _catalog.Kind, Items = items }) ?? "";
        return error.Length == 0 ? items : null;
    }

    private void Move(int delta)
    {
        if (_grid.SelectedItem is not FieldItem it) return;
        int i = _items.IndexOf(it), j = i + delta;
        if (j < 0 || j >= _items.Count) return;
        _items.Move(i, j);
        _grid.SelectedItem = it;
    }

    private static Button Button(string text, System.Action click)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 6, 0) };
        b.Click += (_, _) => click();
        return b;
    }
}
