/*
 * Watches the Revit ribbon's "Modify" tab and, when its Title property changes, opens the vCalc
 * panel page that matches the first selected element. start stores the active UI document and
 * subscribes PanelEvent to that tab, and stop removes the subscription. watch sets a flag that
 * PanelEvent checks before doing anything, and since the flag starts false, nothing happens until
 * watch(true) is called after start.
 */
using Autodesk.Revit.ApplicationServices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using Autodesk.Revit.DB;
using System.Security.AccessControl;
using Autodesk.Revit.UI.Events;
using FenmeRia;

namespace RevitCmdNameSpace
{
    internal static class selectionWatcher
    {
        /// <summary>
        /// Set only in start, so PanelEvent reads the selection of the document that was active
        /// when start ran.
        /// </summary>
        static Autodesk.Revit.UI.UIDocument activeUI;
        static bool bWatch;

        /// <summary>
        /// Any property change other than Title on the tab is ignored.
        /// </summary>
        public static void PanelEvent(Object sender, PropertyChangedEventArgs eArgs)
        {
            if (activeUI == null)
                return;

            if (!bWatch)
                return;

            if (eArgs.PropertyName == "Title")
            {
                ICollection<Autodesk.Revit.DB.ElementId> ids = activeUI.Selection.GetElementIds();
                if (ids.Count > 0)
                {
                    // Only the first id of the selection decides the page; any others are ignored.
                    Autodesk.Revit.DB.ElementId id = ids.First();
                    Element _element = activeUI.Document.GetElement(id);
                    BuiltInCategory _builtIn = (BuiltInCategory)GetElementId.getElementId(_element.Category.Id);

                    // The name test runs before the category tests, so an element named e.g. "Main
                    // Supply" (any letter case) goes to the supply page even if it is a pipe, and
                    // that page gets the converted id rather than the element.
                    if (_element.Name.ToLower().Contains("supply"))
                        vCalcPanels.panel.goToPage(vCalcPanels.panel.panelId.Panel_Supply, GetElementId.getElementId(id)); //quick way
                    else if (_builtIn == BuiltInCategory.OST_PipeCurves)
                        vCalcPanels.panel.goToPage(vCalcPanels.panel.panelId.Panel_Info_Pipe, _element);
                    else if (_builtIn == BuiltInCategory.OST_Sprinklers)
                        vCalcPanels.panel.goToPage(vCalcPanels.panel.panelId.Panel_Info_Sprinkler, _element);
                    else if (_builtIn == BuiltInCategory.OST_PipeAccessory)
                        vCalcPanels.panel.goToPage(vCalcPanels.panel.panelId.Panel_Info_Component, _element);
                    else if (_builtIn == BuiltInCategory.OST_PipeFitting)
                        vCalcPanels.panel.goToPage(vCalcPanels.panel.panelId.Panel_Info_Pipe_Fitting, _element);
                    else if (_builtIn == BuiltInCategory.OST_FlexPipeCurves)
                        vCalcPanels.panel.goToPage(vCalcPanels.panel.panelId.Panel_Info_Flex_Pipe, _element);
                    else
                        vCalcPanels.panel.goToPage(vCalcPanels.panel.panelId.Panel_Default, _element);
                }
                else
                    vCalcPanels.panel.goToPage(vCalcPanels.panel.panelId.Panel_Default, null);
            }
        }

        internal static void watch(bool selected)
        {
            bWatch = selected;
        }

        /// <summary>
        /// If no tab has Id "Modify", no handler is attached; each call adds another subscription,
        /// and each stop removes one.
        /// </summary>
        public static void start(Autodesk.Revit.UI.UIApplication _activeUI)
        {
            activeUI = _activeUI.ActiveUIDocument;
            RibbonControl ribbon = ComponentManager.Ribbon;
            foreach (RibbonTab tab in ribbon.Tabs)
            {
                if (tab.Id == "Modify")
                {
                    tab.PropertyChanged += PanelEvent;
                    break;
                }
            }
        }

        public static void stop()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            // Returns without unsubscribing when no ribbon is available.
            if (ribbon == null)
                return;
            foreach (RibbonTab tab in ribbon.Tabs)
            {
                if (tab.Id == "Modify")
                {
                    tab.PropertyChanged -= PanelEvent;
                    break;
                }
            }
        }
    }
}
