/*
 * Sets a "ShowCoverage" parameter to 1 or 0 on every sprinkler instance in the active document,
 * inside one Revit transaction. Execute stores the application, UI document and document in static
 * fields, starts the transaction and calls toggleCoverage. It commits on success. On an exception
 * it rolls back if the transaction is still started and rethrows, and it always disposes the
 * transaction. toggleCoverage writes parameters, so a caller that uses it alone must already have
 * a transaction open.
 */
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;
using System.Windows.Forms;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI.Events;

namespace ZaldeTia.UtilitiesLibrary
{
    class showHideCoverage
    {
        /// <summary>
        /// Return the Application object, the root object of the Revit API.
        /// </summary>
        private static Autodesk.Revit.ApplicationServices.Application m_application;
        private static Document doc;
        private static UIDocument uiDoc;


        public static Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements, bool showCoverage)
        {
            m_application = commandData.Application.Application;
            uiDoc = commandData.Application.ActiveUIDocument;
            doc = commandData.Application.ActiveUIDocument.Document;
            Transaction trans = new Transaction(doc, "Show / Hide Sprinkler Coverage");
            trans.Start();
            try
            {
                toggleCoverage(doc, showCoverage);
                trans.Commit();
            }
            catch
            {
                // The status check matters because a failed Commit can leave the transaction no
                // longer in the Started state, and RollBack is only valid while it is.
                if (trans.GetStatus() == TransactionStatus.Started) { trans.RollBack(); }
                throw;
            }
            finally
            {
                trans.Dispose();
            }
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        public static void toggleCoverage(Document doc, bool show)
        {
            // Only placed instances are gathered; WhereElementIsNotElementType drops sprinkler
            // family types, which would not cast to FamilyInstance in the loop.
            FilteredElementCollector fec = new FilteredElementCollector(doc).WhereElementIsNotElementType().OfCategory(BuiltInCategory.OST_Sprinklers);
            foreach (FamilyInstance fi in fec.ToList())
            {
                // Sprinklers whose family lacks a "ShowCoverage" parameter are skipped without
                // error, so mixed families in one model are tolerated.
                if (fi.LookupParameter("ShowCoverage") != null)
                {
                    if (show)
                    {
                        fi.LookupParameter("ShowCoverage").Set(1);
                    }
                    else
                    {
                        fi.LookupParameter("ShowCoverage").Set(0);
                    }
                }
            }
        }
    }
}
