using System;
using System.Windows;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;

namespace vListMapManager
{
    /// <summary>
    /// Map manager window with tabs for pipe types, parts and hangers mappings.
    /// </summary>
    public partial class MapManager : Window
    {
        public MapManager()
        {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("viking1");
            localize();
            // Each tab frame loads its page by relative URI, so these paths must match where the
            // page XAML files sit.
            framePipes.Source = new Uri("tabs/Page0 PipeTypes.xaml", UriKind.Relative);
            frameParts.Source = new Uri("tabs/Page1 Parts.xaml", UriKind.Relative);
            frameHangers.Source = new Uri("tabs/Page2 Hangers.xaml", UriKind.Relative);
            Closed += MapManager_Closed;
            KeyDown += MapManager_KeyDown;
        }
        public static bool bShowAll = false;

        /// <summary>
        /// make sure it is closed correctly
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MapManager_Closed(object sender, EventArgs e)
        {
            // Clears the shared reference so the application no longer holds a closed window that
            // cannot be shown again.
            DalsaVia.appInfo.mapManagerWindow = null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Localize title and tab headers
        /// </summary>
        public void localize()
        {
            Title = ZenbeRel.res.Str("Map Manager");
            tabPipes.Header = ZenbeRel.res.Str("Pipe");
            tabParts.Header = ZenbeRel.res.Str("Parts");
            tabHangers.Header = ZenbeRel.res.Str("Hangers");
        }

        /// <summary>
        /// SHIFT + F12 toggles showing more, as this is development only to "patch" errors:
        /// show all hidden/protected map gids
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MapManager_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F12)
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    // A static flag read by the tab pages when they localize, so it applies to
                    // every open page.
                    bShowAll = !bShowAll;
                    // Setting the current culture again raises the localization event, which makes
                    // the pages re-run localize() and show or hide the gid columns.
                    ZenbeRel.res.setCulture(ZenbeRel.res.getCulture(), true);
                }
            }
        }
    }
}
