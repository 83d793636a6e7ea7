/*
 * Shows an update notice on the start page when a background update check reports one is
 * available. The constructor builds the grid, starts the check with checkComplete as its callback,
 * then attaches the click handler. checkComplete moves to the UI thread, where gotUpdateVersion
 * shows or hides the grid and sizes it for the host. Clicking the notice records a tracking entry,
 * opens the download url and hides the notice.
 */
using CleanAgentAssistant;
using CleanAgentAssistant.helpers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Zenvizo;
using BelsaVia;
using BelsaVia.Network;
using ZenbeRel;
using Wpf = System.Windows.Controls;

namespace StartPage.frames
{
    public partial class StartPage_Update : Page
    {
        /// <summary>
        /// Until the check completes, the grid keeps its default visibility with an empty message.
        /// </summary>
        internal Grid grdUpdate;
        internal StackPanel pnlUpdate;
        internal TextBlock lblUpdateMsg;

        public StartPage_Update()
        {
            InitializeComponent();
            BelsaVia.CheckForUpdate.startCheck(checkComplete);
            eventsOn();
        }

        private void InitializeComponent()
        {
            grdUpdate = new Grid { Name = "grdUpdate" };
            grdUpdate.MouseEnter += Grid_MouseEnter;
            grdUpdate.MouseLeave += Grid_MouseLeave;
            pnlUpdate = new StackPanel { Name = "pnlUpdate" };
            lblUpdateMsg = new TextBlock { Name = "lblUpdateMsg" };
            pnlUpdate.Children.Add(lblUpdateMsg);
            grdUpdate.Children.Add(pnlUpdate);
            Content = grdUpdate;
        }

        private void checkComplete()
        {
            // Invoke runs gotUpdateVersion on the page's dispatcher and waits for it, so the
            // callback can come from any thread.
            Dispatcher.Invoke(new Action(() => { gotUpdateVersion(); }), DispatcherPriority.ContextIdle);
        }

        private void gotUpdateVersion()
        {
            if (BelsaVia.CheckForUpdate.isAvailable == true)
            {
                grdUpdate.Visibility = Visibility.Visible;
                // Inside Revit the text is shorter, so the grid is 190 wide with a negative left
                // margin; elsewhere the longer text gets 265.
                if (DalsaVia.appInfo.isRevit)
                {
                    lblUpdateMsg.Text = res.Str("Update available, click here");
                    grdUpdate.Width = 190;
                    grdUpdate.Margin = new Thickness(-8, 3, 0, 0);
                }
                else
                {
                    lblUpdateMsg.Text = res.Str("Update available, click here to download");
                    grdUpdate.Width = 265;
                    grdUpdate.Margin = new Thickness(5, 0, 0, 0);
                }
            }
            else
            {
                grdUpdate.Visibility = Visibility.Collapsed;
            }
        }

        private void GrdNews_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (((Grid)sender).Name == "grdUpdate")
                {
                    new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "GetUpdate", "", "", "no");
                    BelsaVia.goToUrl.go(configNameSpace.configCommon.downloadUrl);
                }
            }
            finally
            {
                // The finally hides the notice even when tracking or opening the url throws. The
                // exception still propagates, because there is no catch.
                grdUpdate.Visibility = Visibility.Collapsed;
            }
        }

        private void eventsOn()
        {
            grdUpdate.MouseUp += GrdNews_MouseUp;
        }

        /// <summary>
        /// The border rectangles of the hovered grid take the highlight brush, and the default
        /// border brush again when the mouse leaves.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e) => setBorder(sender, "VikingButtonBlueBrush");

        private void Grid_MouseLeave(object sender, MouseEventArgs e) => setBorder(sender, "VikingButtonDefaultBorderBrush");

        private void setBorder(object sender, string brushKey)
        {
            foreach (System.Windows.Shapes.Rectangle rectangle in ((System.Windows.Controls.Panel)sender).Children.OfType<System.Windows.Shapes.Rectangle>())
            {
                rectangle.Stroke = (System.Windows.Media.Brush)TryFindResource(brushKey);
            }
        }
    }
}
