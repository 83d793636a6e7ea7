/*
 * "Có gì mới": the release notes shipped inside the add-in (UpdateNotice.EmbeddedNotes), newest
 * first, for the versions after the one given (all of them when none is given) up to the running
 * one, without their install hints.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.UI;

public sealed class WhatsNewWindow : Window
{
    private WhatsNewWindow(Version? after)
    {
        Title = "ZALDELIA CAD - Có gì mới";
        Width = 640;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative) });
        SetResourceReference(BackgroundProperty, "Zaldelia.Bg");

        var notes = UpdateNotice.NotesBetween(UpdateNotice.EmbeddedNotes(), after, Updater.Current);
        var text = notes.Count == 0
            ? $"Chưa có ghi chú phát hành cho bản {Updater.Current}."
            : string.Join("\n\n", notes.Select(n => UpdateNotice.WithoutInstallHint(n.Markdown).Trim()));
        var box = new TextBox
        {
            Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(12)
        };
        var close = new Button { Content = "Đóng", IsCancel = true, IsDefault = true, MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        close.SetResourceReference(StyleProperty, "Zaldelia.Button");
        close.Click += (_, _) => Close();
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(box);
        Content = root;
    }

    /// <summary>Mở "Có gì mới" cho các bản sau <paramref name="after"/> (null = mọi bản).</summary>
    public static void Open(Version? after = null) => AcadApp.ShowModalWindow(new WhatsNewWindow(after));
}
