/*
 * Manager of the table templates of one or more table kinds: for the chosen kind it lists the
 * templates (the built-in default first), lets the user make a new one from the selected one,
 * rename, delete, edit its items, import and export templates, and pick the active template. OK
 * stores every kind's list and active template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.UI;
using Microsoft.Win32;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Quản lý mẫu bảng: thêm, đổi tên, xóa, sửa, nhập / xuất, chọn mẫu dùng.</summary>
public sealed class FieldTemplateDialog : Window
{
    private readonly Dictionary<string, List<FieldTemplate>> _lists = new();
    private readonly Dictionary<string, string> _active = new();
    private readonly ComboBox _kind = new() { Width = 260, DisplayMemberPath = "Title" };
    private readonly ListBox _templates = new() { Width = 220, DisplayMemberPath = "Name" };
    private readonly TextBlock _error = new() { Foreground = System.Windows.Media.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
    private readonly ContentControl _editorHost = new();
    private FieldTemplateEditor? _editor;
    private FieldTemplate? _shown;

    private FieldTemplateDialog(IReadOnlyList<string> kinds, string title, string referenceKey)
    {
        Title = "ZALDELIA CAD - " + title;
        Width = 980; Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ReferenceWindow.Attach(this, referenceKey);
        foreach (string kind in kinds)
        {
            _lists[kind] = FieldTemplateStore.List(kind);
            _active[kind] = FieldTemplateStore.ActiveName(kind);
        }
        _kind.ItemsSource = kinds.Select(FieldCatalogs.Get).ToList();
        _kind.SelectionChanged += (_, _) => { Keep(); ShowKind(); };
        _templates.SelectionChanged += (_, _) => { Keep(); ShowTemplate(); };

        var left = new DockPanel { Margin = new Thickness(0, 0, 8, 0) };
        var side = new StackPanel();
        foreach (var (text, act) in new (string, Action)[]
        {
            ("Mẫu mới (chép mẫu đang chọn)", NewTemplate), ("Đổi tên", Rename), ("Xóa", Delete),
            ("Dùng mẫu này", () => { if (Current() is { } t) { _active[Kind] = t.Name; ShowTemplate(); } }),
            ("Nhập từ tệp…", Import), ("Xuất ra tệp…", Export),
        })
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(6, 2, 6, 2) };
            b.Click += (_, _) => Guard(act);
            side.Children.Add(b);
        }
        DockPanel.SetDock(side, Dock.Bottom);
        left.Children.Add(side);
        left.Children.Add(_templates);

        var ok = new Button { Content = "Lưu", IsDefault = true, Width = 90, Margin = new Thickness(0, 0, 6, 0) };
        ok.Click += (_, _) => Guard(Save);
        var cancel = new Button { Content = "Hủy", IsCancel = true, Width = 90 };
        var bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        bottom.Children.Add(ok);
        bottom.Children.Add(cancel);

        var root = new DockPanel { Margin = new Thickness(10) };
        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(new TextBlock { Text = "Loại bảng: ", VerticalAlignment = VerticalAlignment.Center });
        top.Children.Add(_kind);
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        DockPanel.SetDock(_error, Dock.Bottom);
        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(top);
        root.Children.Add(bottom);
        root.Children.Add(_error);
        root.Children.Add(left);
        root.Children.Add(_editorHost);
        Content = root;
        _kind.SelectedIndex = 0;
    }

    /// <summary>Mở hộp quản lý mẫu của các loại bảng; true khi đã lưu.</summary>
    public static bool Show(IReadOnlyList<string> kinds, string title, string referenceKey)
    {
        var dlg = new FieldTemplateDialog(kinds, title, referenceKey);
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg) == true;
    }

    private string Kind => ((FieldCatalog)_kind.SelectedItem).Kind;
    private List<FieldTemplate> List => _lists[Kind];
    private FieldTemplate? Current() => _templates.SelectedItem as FieldTemplate;

    private void ShowKind()
    {
        _templates.ItemsSource = null;
        _templates.ItemsSource = List;
        _templates.SelectedItem = List.FirstOrDefault(t => t.Name == _active[Kind]) ?? List[0];
    }

    private void ShowTemplate()
    {
        _error.Text = "";
        _shown = Current();
        if (_shown == null) { _editorHost.Content = null; return; }
        _editor = new FieldTemplateEditor(FieldCatalogs.Get(Kind), 380) { IsEnabled = !FieldTemplateStore.IsDefaultName(_shown.Name) };
        _editor.Load(_shown);
        _editorHost.Content = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = _shown.Name + (_shown.Name == _active[Kind] ? "  (đang dùng)" : "")
                        + (FieldTemplateStore.IsDefaultName(_shown.Name) ? " — mẫu mặc định, không sửa được" : ""),
                    FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4),
                },
                _editor,
            },
        };
    }

    /// <summary>Writes the editor's items back into the template shown, when they are valid.</summary>
    private void Keep()
    {
        if (_shown == null || _editor == null || FieldTemplateStore.IsDefaultName(_shown.Name)) return;
        var items = _editor.Read(out string error);
        if (items != null) _shown.Items = items;
        else _error.Text = _shown.Name + ": " + error;
    }

    private void NewTemplate()
    {
        FieldTemplate basis = Current() ?? List[0];
        string? name = InputDialog.Ask("Mẫu mới", "Tên mẫu:", basis.Name + " (sao chép)");
        if (name == null) return;
        name = name.Trim();
        if (name.Length == 0 || FieldTemplateStore.IsDefaultName(name) || List.Any(t => t.Name == name))
            throw new UserException("Tên mẫu trống, trùng mẫu mặc định hoặc đã có.");
        FieldTemplate copy = basis.Clone();
        copy.Name = name;
        List.Add(copy);
        ShowKind();
        _templates.SelectedItem = copy;
    }

    private void Rename()
    {
        if (Current() is not { } t || FieldTemplateStore.IsDefaultName(t.Name)) return;
        string? name = InputDialog.Ask("Đổi tên mẫu", "Tên mới:", t.Name)?.Trim();
        if (string.IsNullOrEmpty(name) || FieldTemplateStore.IsDefaultName(name!) || List.Any(x => x != t && x.Name == name)) return;
        if (_active[Kind] == t.Name) _active[Kind] = name!;
        t.Name = name!;
        ShowKind();
        _templates.SelectedItem = t;
    }

    private void Delete()
    {
        if (Current() is not { } t || FieldTemplateStore.IsDefaultName(t.Name)) return;
        List.Remove(t);
        if (_active[Kind] == t.Name) _active[Kind] = List[0].Name;
        _shown = null;
        ShowKind();
    }

    private void Import()
    {
        var dlg = new OpenFileDialog { Filter = "Mẫu bảng ZALDELIA (*.json)|*.json" };
        if (dlg.ShowDialog() != true) return;
        foreach (FieldTemplate t in FieldTemplateStore.Import(dlg.FileName).Where(t => string.Equals(t.Kind, Kind, StringComparison.OrdinalIgnoreCase)))
        {
            if (FieldTemplateStore.IsDefaultName(t.Name)) continue;
            List.RemoveAll(x => x.Name == t.Name);
            List.Add(t);
        }
        ShowKind();
    }

    private void Export()
    {
        var dlg = new SaveFileDialog { Filter = "Mẫu bảng ZALDELIA (*.json)|*.json", FileName = "Mau bang.json" };
        if (dlg.ShowDialog() != true) return;
        FieldTemplateStore.Export(dlg.FileName, List.Where(t => !FieldTemplateStore.IsDefaultName(t.Name)));
    }

    private void Save()
    {
        Keep();
        if (_error.Text.Length > 0) return;
        foreach (var (kind, list) in _lists)
        {
            string? bad = list.Select(t => FieldCatalogs.Get(kind).Validate(t)).FirstOrDefault(e => e != null);
            if (bad != null) throw new UserException(bad);
            FieldTemplateStore.Replace(kind, list, _active[kind]);
        }
        DialogResult = true;
    }

    private void Guard(Action act)
    {
        try { act(); }
        catch (UserException ex) { _error.Text = ex.Message; }
    }
}
