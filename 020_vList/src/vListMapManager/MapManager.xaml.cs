/*
 * Hosts three frames that load the pipe-type, parts and hanger mapping pages, and sets the window
 * icon and localized titles when it is built. On close it clears the application-wide reference to
 * this window. Shift+F12 flips the static bShowAll flag and re-applies the current culture through
 * res.setCulture. Page1_MapParts reads that flag in its localize method to show or hide its gid
 * columns.
 */
using System;
using System.Windows;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;

namespace vListMapManager;

/// <summary>
///     Interaction logic for MapManager.xaml.
/// </summary>
public partial class MapManager : Window
{
    /// <summary>
    /// Shared by every page. In the shown code it is assigned only by the Shift+F12 handler below.
    /// </summary>
    public static bool bShowAll;

    public MapManager()
    {
        InitializeComponent();
        Icon = res.imageSourceIcon("viking1");
        localize();

        framePipes.Source = new Uri("tabs/Page0 PipeTypes.xaml", UriKind.Relative);
        frameParts.Source = new Uri("tabs/Page1 Parts.xaml", UriKind.Relative);
        frameHangers.Source = new Uri("tabs/Page2 Hangers.xaml", UriKind.Relative);

        Closed += MapManager_Closed;
        KeyDown += MapManager_KeyDown;
    }

    private void MapManager_Closed(object sender, EventArgs e)
    {
        // Drops the reference held in DalsaVia.appInfo once this window has closed.
        DalsaVia.appInfo.mapManagerWindow = null;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
    }

    public void localize()
    {
        Title = res.Str("Map Manager");
        tabPipes.Header = res.Str("Pipe");
        tabParts.Header = res.Str("Parts");
        tabHangers.Header = res.Str("Hangers");
    }

    private void MapManager_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.F12) return;
        // Either Shift key must be held, so a plain F12 press is ignored.
        if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift)) return;
        bShowAll = !bShowAll;
        res.setCulture(res.getCulture(), true);
    }
}
