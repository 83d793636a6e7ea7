/*
 * Window that offers two clickable image tiles for centering a sprinkler. One runs
 * RevitUT.centerSprinkler in mode 0, the other in mode 1. Hovering a tile swaps its border brush
 * between two named resources and changes the cursor. The Revit constructor registers the window
 * through RevitUT.init, loads the tile images and sets up the help video frame.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using RevitCmdNameSpace;
using RevitNameSpaceUT;
using utilsNameSpace;
using Res = ZenbeRel.res;

namespace xUtiltiesLibrary.xCenterSprinklerInTile
{
    /// <summary>
    /// Interaction logic for CenterSprinkler.xaml
    /// </summary>
    public partial class xCenterSprinkler : Window
    {
        /// <summary>
        /// Builds only the layout, with no RevitUT registration, tile images or video frame.
        /// </summary>
        public xCenterSprinkler()
        {
            InitializeComponent();
        }

        public xCenterSprinkler(RevitInfo rt)
        {
            InitializeComponent();
            RevitUT.init(this, rt);
            localize();

            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, config.title, 1800);
        }

        private void localize()
        {
            imgCenter.Source = Res.imageSource("CenterOfTile");
            imgCenterOffset.Source = Res.imageSource("CenterOfTileOffset");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = Res.imageSourceIcon("zenvizo1");
        }

        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            var border = (System.Windows.Controls.Border)sender;
            // TryFindResource returns null for a missing key, and that null is assigned as the
            // brush.
            border.BorderBrush = (Brush)TryFindResource("ZenvizoButtonBlueBrush");
            border.Cursor = Cursors.Hand;
        }

        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            var border = (System.Windows.Controls.Border)sender;
            border.BorderBrush = (Brush)TryFindResource("ZenvizoButtonDefaultBorderBrush");
            border.Cursor = Cursors.Arrow;
        }

        private void Center_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Hide keeps the window instance, so it can be shown again, rather than closing it.
            Hide(); Topmost = false;
            // Mode 0 belongs to the tile showing the CenterOfTile image; the offset handler passes
            // 1 for the CenterOfTileOffset tile.
            RevitUT.centerSprinkler(0);
        }

        private void Offset_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Hide(); Topmost = false;
            RevitUT.centerSprinkler(1);
        }
    }
}
