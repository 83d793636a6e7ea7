/*
 * Sets localized captions on the main window's tabs and wires the tab selection event. localize
 * clears every tab icon except the Messages one, which gets the warning image but starts hidden.
 * It reads the window from appInfo, so it must run after that window is registered there.
 */
using System.Windows.Controls;
using DalsaVia;

namespace vCalc.helpers
{
	public static class tabManager
	{
		public static void localize()
		{
			MainWindow mainWindow = DalsaVia.appInfo.mainWindow;

			mainWindow.txtTabProj.Text = ZenbeRel.res.Str("Project");
			mainWindow.imgTabProj.Source = null;
			mainWindow.txtTabSource.Text = ZenbeRel.res.Str("Supply");
			mainWindow.imgTabSource.Source = null;
			mainWindow.txtTabPipeNetwork.Text = ZenbeRel.res.Str("Pipe Sections");
            mainWindow.imgTabPipeNetwork.Source = null;
            mainWindow.txtSimpleTabPipeNetwork.Text = ZenbeRel.res.Str("Simple Sections");
            mainWindow.imgSimpleTabPipeNetwork.Source = null;
            mainWindow.txtDesignArea.Text = ZenbeRel.res.Str("Design Areas");
			mainWindow.imgDesignArea.Source = null;
			mainWindow.txtTabFixedFlowPrv.Text = ZenbeRel.res.Str("Fixed Flow / PRV");
			mainWindow.imgTabFixedFlowPrv.Source = null;
			mainWindow.txtTabNodes.Text = ZenbeRel.res.Str("Nodes");
			mainWindow.imgTabNodes.Source = null;
			mainWindow.imgBulkPipeEdit.Source = null;
			mainWindow.txtBulkPipeEdit.Text = ZenbeRel.res.Str("Bulk Edit");
			mainWindow.txtMessages.Text = ZenbeRel.res.Str("Messages");
			// The warning image is loaded while hidden, so showing it later needs only a
			// visibility change.
			mainWindow.imgMessages.Source = ZenbeRel.res.imageSource("MX_Warning");
			mainWindow.imgMessages.Visibility = System.Windows.Visibility.Hidden;
			mainWindow.txtStops.Text = ZenbeRel.res.Str("Stops");
			mainWindow.imgStops.Source = null;
		}

		public static void setEvents(MainWindow mainWindow)
		{
			 // Each call adds one more subscription to the selection event.
			 mainWindow.mainTabControl.SelectionChanged += new SelectionChangedEventHandler(MainTabControl_SelectionChanged);
		}

		private static void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
        }

		internal static void initialize()
		{
		}
	}
}
