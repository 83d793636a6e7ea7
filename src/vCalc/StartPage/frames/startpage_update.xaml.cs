/*
 * Shows a clickable update notice on the start page when an update check reports that one is
 * available. The constructor starts the check with checkComplete as its callback. The callback
 * moves to the UI thread to size and fill the notice for either the Revit or the desktop host.
 * Clicking the notice records a tracking entry, opens the download address and hides the notice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace StartPage.frames {
    /// <summary>
    /// Interaction logic for StartPage_Update.xaml
    /// </summary>
    public partial class StartPage_Update : Page {
        public StartPage_Update() {
            InitializeComponent();
            BelsaVia.CheckForUpdate.startCheck(checkComplete);
            eventsOn();
        }
        private void checkComplete() {
            // Invoke marshals the work onto the page's UI thread, since the callback may arrive on
            // the checking code's thread.
            this.Dispatcher.Invoke(() => {
                gotUpdateVersion();
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }
        private void gotUpdateVersion() {
            if (BelsaVia.CheckForUpdate.isAvailable) {
                grdUpdate.Visibility = Visibility.Visible;
                if (DalsaVia.appInfo.isRevit) {
                    lblUpdateMsg.Text = ZenbeRel.res.Str("Update available, click here");
                    // Under Revit the shorter text gets a tile 190 wide with a negative left
                    // margin; otherwise the longer text gets a tile 265 wide.
                    grdUpdate.Width = 190; grdUpdate.Margin = new Thickness(-8, 3, 0, 0);
                } else {
                    lblUpdateMsg.Text = ZenbeRel.res.Str("Update available, click here to download");
                    grdUpdate.Width = 265; grdUpdate.Margin = new Thickness(5, 0, 0, 0);
                }

            } else { grdUpdate.Visibility = Visibility.Hidden; }
        }
        private void GrdNews_MouseUp(object sender, MouseButtonEventArgs e) {
            try {
                string _name = ((Grid)sender).Name;
                if (_name == "grdUpdate") {
                    new BelsaVia.Network.Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "GetUpdate", "", "", "no");
                    BelsaVia.goToUrl.go(configNameSpace.configCommon.downloadUrl);
                }
            } finally {
                // Hides the notice on every click, even when tracking or opening the address
                // throws; any such exception still propagates afterwards.
                grdUpdate.Visibility = Visibility.Hidden;
            }
        }

        private void eventsOn() {
            grdUpdate.MouseUp += GrdNews_MouseUp;
        }

        /// <summary>
        /// The hovered tile's frame (its Rectangle children) turns blue, and back on leaving.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e) {
            setFrameStroke((Panel)sender, "VikingButtonBlueBrush");
        }

        private void Grid_MouseLeave(object sender, MouseEventArgs e) {
            setFrameStroke((Panel)sender, "VikingButtonDefaultBorderBrush");
        }

        private void setFrameStroke(Panel tile, string brushKey) {
            foreach (UIElement child in tile.Children) {
                if (child is System.Windows.Shapes.Rectangle frame) {
                    frame.Stroke = (System.Windows.Media.Brush)TryFindResource(brushKey);
                }
            }
        }
    }
}
