/*
 * Shows or hides a named ribbon tab depending on the open document, and brings a tab to the front.
 * configureRibbon returns false and changes nothing for a null document. For a family document it
 * hides the tab, hides the dockable pane when an id is given, and returns false. For any other
 * document it shows the tab and returns true. activateRibbon looks the tab up by Id in the
 * AdWindows ribbon.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Windows;

namespace FenmeRia
{
    public static class Ribbon
    {
        public static bool configureRibbon(Document doc, UIControlledApplication myApp, string ribbonName, DockablePaneId dockablePaneId)
        {
            if (null == doc)
            {
                return false;
            }

            if (doc.IsFamilyDocument)
            {
                // FindTab looks the tab up by name; when no tab has that name, only the pane step
                // below runs.
                var zenvizoTab = UIFramework.RevitRibbonControl.RibbonControl.FindTab(ribbonName);
                if (zenvizoTab != null)
                {
                    zenvizoTab.IsVisible = false;
                }

                if (dockablePaneId != null)
                {
                    var paneProperties = myApp.GetDockablePane(dockablePaneId);
                    paneProperties.Hide();
                }

                return false;
            }

            {
                var zenvizoTab = UIFramework.RevitRibbonControl.RibbonControl.FindTab(ribbonName);
                if (zenvizoTab != null)
                {
                    zenvizoTab.IsVisible = true;
                }
            }

            return true;
        }

        public static void activateRibbon(string ribbonName)
        {
            foreach (var tab in ComponentManager.Ribbon.Tabs)
            {
                // The tab's Id is compared, not its title; the first match is activated, and
                // nothing happens when no tab matches.
                if (tab.Id == ribbonName)
                {
                    tab.IsActive = true;
                    return;
                }
            }
        }
    }
}
