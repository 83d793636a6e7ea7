/*
 * Sets the captions of the main window's navigation tabs from res.Str and clears their icons. The
 * Messages tab is the exception: it gets a warning image but starts collapsed. setEvents attaches
 * a handler to the tab control's SelectionChanged event, and that handler's body is empty.
 */
using Bm = Autodesk.Revit.DB.BuiltInParameter;
using System.Windows;
using log = BelsaVia.log;

using Autodesk.Revit.DB;
using ZenbeRel;
using configNameSpace;

namespace vCalc.helpers
{
   public static class tabManager
   {
      public static void localize()
      {
         // The main window is read without a null check, so it must exist before localize runs.
         MainWindow mw = DalsaVia.appInfo.mainWindow;

         //navigation buttons
         mw.txtTabProj.Text = res.Str("Project");
         mw.imgTabProj.Source = null;
         mw.txtTabSource.Text = res.Str("Supply");
         mw.imgTabSource.Source = null;
         mw.txtTabPipeNetwork.Text = res.Str("Pipe Sections");
         mw.imgTabPipeNetwork.Source = null;
         mw.txtSimpleTabPipeNetwork.Text = res.Str("Simple Sections");
         mw.imgSimpleTabPipeNetwork.Source = null;
         mw.txtDesignArea.Text = res.Str("Design Areas");
         mw.imgDesignArea.Source = null;
         mw.txtTabFixedFlowPrv.Text = res.Str("Fixed Flow / PRV");
         mw.imgTabFixedFlowPrv.Source = null;
         mw.txtTabNodes.Text = res.Str("Nodes");
         // This clears the Source of imgTabNodes and imgBulkPipeEdit, leaving the controls in place.
         mw.imgTabNodes.Source = null;
         mw.imgBulkPipeEdit.Source = null;
         mw.txtBulkPipeEdit.Text = res.Str("Bulk Edit");
         mw.txtMessages.Text = res.Str("Messages");
         // Messages is the only tab given an icon, and it stays hidden until its Visibility is
         // changed from Collapsed.
         mw.imgMessages.Source = res.imageSource("MX_Warning");
         mw.imgMessages.Visibility = Visibility.Collapsed;
         mw.txtStops.Text = res.Str("Stops");
         mw.imgStops.Source = null;
      }
      public static void setEvents(MainWindow mainWindow)
      {
         // Each call adds another subscription to the same tab control.
         mainWindow.mainTabControl.SelectionChanged += MainTabControl_SelectionChanged;
      }
      private static void MainTabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
      {
      }
      internal static void initialize()
      {
      }
   }
}
