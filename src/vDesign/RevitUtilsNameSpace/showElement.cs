/*
 * Zooms the active view to an element and colours it red, and a second call undoes both.
 * highlightElement stores the document handles in static fields that the view helpers read. The
 * saved zoom corners wait in the static cords list between calls, so starting a second highlight
 * before undoing the first replaces the saved view.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenmeRia;

namespace RevitUtilsNameSpace
{
    ///<summary>showElement: Click on a row in a table and have Revit select the element and zoom to that element</summary>  
    public static class showElement
    {
        /// <summary>
        /// Set by highlightElement and read by the view helpers, so they are null until it has run.
        /// </summary>
        public static UIDocument uidoc = null;
        public static Document doc = null;

        /////<summary>getActiveUIView get the active view</summary>
        private static UIView getActiveUIView()
        {
            // Finds the open UI view whose id matches the document's active view, or returns null
            // when none matches.
            foreach (UIView uiview in uidoc.GetOpenUIViews())
            {
                if (uiview.ViewId.Equals(doc.ActiveView.Id))
                    return uiview;
            }
            return null;
        }
        /// <summary>
        /// The two zoom corners from GetZoomCorners, kept until restoreCurrentView uses and
        /// discards them.
        /// </summary>
        private static IList<XYZ> cords = null;

        /// <summary>
        /// Save view cord of the current view
        /// </summary>
        public static void saveCurrentView()
        {
            UIView uiActiveView = getActiveUIView();
            if (uiActiveView != null)
            {
                if (cords != null && cords.Count != 0)
                    cords.Clear();

                cords = uiActiveView.GetZoomCorners();
            }
        }

        /// <summary>
        /// Restore screen orientation of view port
        /// </summary>
        public static void restoreCurrentView()
        {
            UIView uiActiveView = getActiveUIView();
            if (uiActiveView != null)
            {
                if (cords != null)
                {
                    uiActiveView.ZoomAndCenterRectangle(cords[0], cords[1]);
                    cords.Clear();
                }
            }

            cords = null;
        }

        /// <summary>
        /// Call first with ogs null; it returns the element's previous overrides as an object.
        /// Passing that object back as ogs restores the saved zoom and reapplies those overrides.
        /// It returns null when the id resolves to no element or when any step of the first mode
        /// throws.
        /// </summary>
        public static Object highlightElement(Document Doc, UIDocument uiDoc, long id, object ogs = null, bool highlight = true)
        {
            uidoc = uiDoc;
            doc = Doc;
            ElementId airTerminalId = GetElementId.createElementId(id);

            Element element = doc.GetElement(airTerminalId);
            if (element == null)
                return null;

            UIView uiView = getActiveUIView();

            if (ogs == null)
            {
                try
                {

                    saveCurrentView();

                    BoundingBoxXYZ bbox = element.get_BoundingBox(doc.ActiveView);
                    // Grows the box by 3 units (feet) on each axis before zooming, so
                    // (0,0,0)-(1,1,1) becomes (-3,-3,-3)-(4,4,4).
                    bbox.Min = bbox.Min.Add(new XYZ(-3, -3, -3));
                    bbox.Max = bbox.Max.Add(new XYZ(3, 3, 3));
                    uiView.ZoomAndCenterRectangle(bbox.Min, bbox.Max);

                    // Read before the red override is applied, so the returned settings are the
                    // ones to restore.
                    OverrideGraphicSettings originalOverrides = doc.ActiveView.GetElementOverrides(airTerminalId);

                    // With highlight false the view is still zoomed and saved, but the element
                    // keeps its colour.
                    if (highlight == false)
                        return originalOverrides;

                    OverrideGraphicSettings visOvrRed = new OverrideGraphicSettings();
                    // We create a red color

                    Color colorRed = new Color(0xFF, 0x00, 0x00);
                    visOvrRed.SetCutLineColor(colorRed);
                    visOvrRed.SetProjectionLineColor(colorRed);
                    // SetElementOverrides changes the model, so it needs an open transaction.
                    using (Transaction transaction = new Transaction(doc, "Set Element Override"))
                    {
                        transaction.Start();
                        doc.ActiveView.SetElementOverrides(airTerminalId, visOvrRed);
                        transaction.Commit();
                    }

                    return originalOverrides;
                }
                catch
                {

                    return null;
                }
            }
            else
            {
                restoreCurrentView();
                using (Transaction transaction = new Transaction(doc, "Reset Element Override"))
                {
                    transaction.Start();
                    doc.ActiveView.SetElementOverrides(airTerminalId, (OverrideGraphicSettings)ogs);
                    transaction.Commit();
                }
                return null;
            }

        }
    }
}
