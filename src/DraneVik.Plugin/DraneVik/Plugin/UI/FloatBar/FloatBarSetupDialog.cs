/*
 * Setup of the floating bar's own buttons (the ⚙ button): the buttons in bar order beside the
 * catalogue of suggested commands; add one from the catalogue or by typing a command, remove,
 * move, relabel, go back to the defaults, and export or import the list as JSON for the whole
 * office. Saving writes the bar's setting ("thanhnoi", as FloatBarWindow keeps it) and redraws the
 * bar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.UI.FloatBar;

public sealed class FloatBarSetupDialog : Window
{
    private const string StoreName = "thanhnoi";
    private readonly List<FloatButton> _buttons;
    private readonly ListBox _bar = new() { Height = 300 };
    private readonly ListBox _catalog = new() { Height = 300 };
    private readonly TextBox _command = new() { Margin = new Thickness(0, 0, 6, 0), MinWidth = 140 };
    private readonly TextBox _label = new() { Margin = new Thickness(0, 0, 6, 0), MinWidth = 140 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    private FloatBarSetupDialog()
    {
        Title = "ZALDELIA CAD - Nút của thanh nổi";
        Width = 720;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative) });
        SetResourceReference(BackgroundProperty, "Zaldelia.Bg");
        _buttons = FloatBarConfig.Normalize(SettingsStore.Load<FloatBarState>(StoreName).Buttons);
        foreach (var b in FloatBarConfig.AcadCatalog) _catalog.Items.Add(new ListBoxItem { Content = b.Command + " — " + b.Label, Tag = b, ToolTip = b.Tip });

        Button Btn(string text, Action click)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 3, 8, 3) };
            b.SetResourceReference(StyleProperty, "Zaldelia.Button");
            b.Click += (_, _) => UiGuard.Run("thiết lập thanh nổi", click);
            return b;
        }

        var tools = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        tools.Children.Add(Btn("◀ Thêm", AddFromCatalog));
        tools.Children.Add(Btn("Bỏ", Remove));
        tools.Children.Add(Btn("Lên", () => Move(-1)));
        tools.Children.Add(Btn("Xuống", () => Move(1)));
        tools.Children.Add(Btn("Mặc định", () => { _buttons.Clear(); _buttons.AddRange(FloatBarConfig.Defaults()); Fill(); }));
        tools.Children.Add(Btn("Xuất…", Export));
        tools.Children.Add(Btn("Nhập…", Import));

        var typed = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        typed.Children.Add(new TextBlock { Text = "Lệnh:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        typed.Children.Add(_command);
        typed.Children.Add(new TextBlock { Text = "Nhãn:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        typed.Children.Add(_label);
        typed.Children.Add(Btn("Thêm lệnh gõ", AddTyped));
        typed.Children.Add(Btn("Đổi nhãn", Relabel));

        var lists = new Grid();
        lists.ColumnDefinitions.Add(new ColumnDefinition());
        lists.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        lists.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel();
        left.Children.Add(new TextBlock { Text = "Trên thanh (theo thứ tự)" });
        left.Children.Add(_bar);
        var right = new StackPanel();
        right.Children.Add(new TextBlock { Text = "Lệnh gợi ý" });
        right.Children.Add(_catalog);
        Grid.SetColumn(right, 2);
        lists.Children.Add(left);
        lists.Children.Add(right);

        var save = Btn("Lưu", Save);
        save.SetResourceReference(StyleProperty, "Zaldelia.Primary");
        var close = Btn("Đóng", Close);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(save);
        buttons.Children.Add(close);

        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(lists);
        root.Children.Add(tools);
        root.Children.Add(typed);
        root.Children.Add(_status);
        root.Children.Add(buttons);
        Content = root;
        _bar.SelectionChanged += (_, _) => _label.Text = (_bar.SelectedItem as ListBoxItem)?.Tag is FloatButton f ? f.Label : "";
        Fill();
    }

    public static void Open() => AcadApp.ShowModalWindow(new FloatBarSetupDialog());

    private void Fill(int select = -1)
    {
        _bar.Items.Clear();
        foreach (var b in _buttons) _bar.Items.Add(new ListBoxItem { Content = b.Label + "  (" + b.Command + ")", Tag = b, ToolTip = b.Tip });
        _bar.SelectedIndex = select;
        _status.Text = $"{_buttons.Count} / {FloatBarConfig.MaxButtons} nút.";
    }

    private void Add(FloatButton b)
    {
        if (_buttons.Count >= FloatBarConfig.MaxButtons) { _status.Text = $"Thanh nổi có tối đa {FloatBarConfig.MaxButtons} nút."; return; }
        if (_buttons.Any(x => string.Equals(x.Command, b.Command, StringComparison.OrdinalIgnoreCase))) { _status.Text = b.Command + " đã có trên thanh."; return; }
        _buttons.Add(new FloatButton { Command = b.Command, Label = b.Label, Tip = b.Tip, Icon = b.Icon });
        Fill(_buttons.Count - 1);
    }

    private void AddFromCatalog()
    {
        if ((_catalog.SelectedItem as ListBoxItem)?.Tag is FloatButton b) Add(b);
    }

    private void AddTyped()
    {
        var cmd = _command.Text.Trim().TrimStart('_');
        if (!FloatBarConfig.IsValidCommand(cmd)) { _status.Text = "Tên lệnh không hợp lệ."; return; }
        Add(new FloatButton { Command = cmd, Label = _label.Text.Trim().Length > 0 ? _label.Text.Trim() : FloatBarConfig.ShortLabel(cmd), Tip = cmd });
    }

    private void Remove()
    {
        var i = _bar.SelectedIndex;
        if (i < 0) return;
        _buttons.RemoveAt(i);
        Fill(Math.Min(i, _buttons.Count - 1));
    }

    private void Move(int by)
    {
        var i = _bar.SelectedIndex;
        var j = i + by;
        if (i < 0 || j < 0 || j >= _buttons.Count) return;
        (_buttons[i], _buttons[j]) = (_buttons[j], _buttons[i]);
        Fill(j);
    }

    private void Relabel()
    {
        var i = _bar.SelectedIndex;
        if (i < 0 || _label.Text.Trim().Length == 0) return;
        _buttons[i].Label = _label.Text.Trim();
        Fill(i);
    }

    private void Export()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Nút thanh nổi (*.json)|*.json", FileName = "thanh-noi.json" };
        if (dlg.ShowDialog(this) != true) return;
        SettingsStore.WriteText(dlg.FileName, JsonSerializer.Serialize(_buttons, new JsonSerializerOptions { WriteIndented = true }));
        _status.Text = "Đã xuất " + dlg.FileName;
    }

    private void Import()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Nút thanh nổi (*.json)|*.json" };
        if (dlg.ShowDialog(this) != true) return;
        var list = JsonSerializer.Deserialize<List<FloatButton>>(File.ReadAllText(dlg.FileName));
        _buttons.Clear();
        _buttons.AddRange(FloatBarConfig.Normalize(list).Take(FloatBarConfig.MaxButtons));
        Fill();
    }

    private void Save()
    {
        var list = FloatBarConfig.Normalize(_buttons);
        SettingsStore.Update<FloatBarState>(StoreName, s => s.Buttons = list);
        FloatBarWindow.ReloadButtons();
        Close();
    }
}
