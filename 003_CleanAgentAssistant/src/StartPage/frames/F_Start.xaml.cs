/*
 * Runs the update banner on the start page. The constructor starts an update check and passes a
 * callback that reports back on another thread. That callback moves the work onto the UI thread,
 * and the banner is then shown with host-specific text and size, or collapsed. Clicking the banner
 * records a tracking event and opens the download address, then hides the banner. The hover
 * handlers swap the border brush of rectangles inside a panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BelsaVia;
using BelsaVia.Network;
using BelsaVia.xMath.Unit;
using ZenbeRel;
using static BelsaVia.log;
using BelsaVia.xMath;
using System;

namespace StartPage.frames
{
    public partial class StartPage_Update : Page
    {
        public StartPage_Update()
        {
            // Controls must exist before the check starts, because the completion callback writes
            // to grdUpdate.
            InitializeComponent();
            BelsaVia.CheckForUpdate.startCheck(checkComplete);
            eventsOn();
        }
        private void checkComplete()
        {
            // Because this action is going to run in a different thread checking for updates.
            Dispatcher.Invoke(new System.Action(() =>
            {
                // Waits for ContextIdle priority, so the banner is updated after pending layout
                // and input work.
                gotUpdateVersion();
            }),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        private void gotUpdateVersion()
        {
            if (BelsaVia.CheckForUpdate.isAvailable)
            {
                grdUpdate.Visibility = Visibility.Visible;
                // Inside Revit the text is shorter and the banner narrower (190 wide instead of
                // 265) with a tighter margin than on the desktop.
                if (DalsaVia.appInfo.isRevit)
                {
                    lblUpdateMsg.Text = ZenbeRel.res.Str("Update available, click here");
                    grdUpdate.Width = 190;
                    grdUpdate.Margin = new Thickness(-8, 3, 0, 0);
                }
                else
                {
                    lblUpdateMsg.Text = ZenbeRel.res.Str("Update available, click here to download");
                    grdUpdate.Width = 265;
                    grdUpdate.Margin = new Thickness(5, 0, 0, 0);
                }
            }
            else
            {
                // With no update available the banner takes no layout space at all.
                grdUpdate.Visibility = Visibility.Collapsed;
            }
        }
        private void GrdNews_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only grdUpdate is wired to this handler, so the name check passes only for the
                // banner.
                string gridName = ((FrameworkElement)sender).Name;
                if (gridName == "grdUpdate")
                {
                    // The second argument is "D" for the desktop application and "R" otherwise.
                    new BelsaVia.Network.Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "GetUpdate");
                    BelsaVia.goToUrl.go(configNameSpace.configCommon.downloadUrl);
                }
            }
            finally
            {
                // Runs even if opening the link throws, so a failed click still hides the banner;
                // the exception still propagates.
                grdUpdate.Visibility = Visibility.Collapsed;
            }
        }
        private void eventsOn()
        {
            grdUpdate.MouseUp += GrdNews_MouseUp;
        }
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            foreach (UIElement UIE in ((Panel)sender).Children)
            {
                // Compares the runtime type name, so only direct children whose type is exactly
                // Rectangle are restyled; nested elements are not visited.
                if (UIE.GetType().Name == "Rectangle")
                {
                    Rectangle RN = (Rectangle)UIE;
                    // TryFindResource returns null when the key is missing, which would clear the
                    // stroke.
                    Brush b = (Brush)TryFindResource("VikingButtonBlueBrush");
                    RN.Stroke = b;
                }
            }
        }
        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            foreach (UIElement UIE in ((Panel)sender).Children)
            {
                if (UIE.GetType().Name == "Rectangle")
                {
                    Rectangle RN = (Rectangle)UIE;
                    // Restores the default border that Grid_MouseEnter replaced.
                    Brush b = (Brush)TryFindResource("VikingButtonDefaultBorderBrush");
                    RN.Stroke = b;
                }
            }
        }
    }
}
