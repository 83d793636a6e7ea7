/*
 * Offers two clickable image tiles that start the center-sprinkler-in-tile command in one of two
 * modes. The Revit constructor initialises the window through RevitUT.init, loads the tile images
 * and sets up the help video frame, while the parameterless constructor only builds the XAML.
 * Hovering a tile swaps its border brush and cursor. Clicking hides the window and calls
 * RevitUT.centerSprinkler with 0 for the plain tile or 1 for the offset tile.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace xUtiltiesLibrary.xCenterSprinklerInTile
{
    /// <summary>
    /// Interaction logic for xCenterSprinkler.xaml
    /// </summary>
    public partial class xCenterSprinkler : Window
    {
        public xCenterSprinkler()
        {
            InitializeComponent();
        }
        public xCenterSprinkler(RevitCmdNameSpace.RevitInfo rt)
        {
            InitializeComponent();
            RevitNameSpaceUT.RevitUT.init(this, rt);
            localize();
            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 1800);
        }
        private void localize()
        {
            imgCenter.Source = ZenbeRel.res.imageSource("CenterOfTile");
            imgCenterOffset.Source = ZenbeRel.res.imageSource("CenterOfTileOffset");
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = ZenbeRel.res.imageSourceIcon("viking1");
        }
        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            Border border = (Border)sender;
            // TryFindResource returns null when the key is not found, so a missing brush clears
            // the border colour instead of throwing.
            border.BorderBrush = (Brush)TryFindResource("VikingButtonBlueBrush");
            border.Cursor = Cursors.Hand; ;
        }
        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            Border border = (Border)sender;
            border.BorderBrush = (Brush)TryFindResource("VikingButtonDefaultBorderBrush");
            border.Cursor = Cursors.Arrow; ;
        }
        private void Center_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window is hidden rather than closed, and Topmost is dropped before the Revit
            // command runs, so the instance is not destroyed.
            Hide();
            Topmost = false;
            RevitNameSpaceUT.RevitUT.centerSprinkler(0);
        }
        private void Offset_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Hide();
            Topmost = false;
            RevitNameSpaceUT.RevitUT.centerSprinkler(1);
        }
    }
}
