/*
 * Turns the sprinkler coverage display on or off across the active Revit document. Execute takes
 * the active document from the command data, opens one transaction and calls toggleCoverage inside
 * it, so every parameter change commits together or rolls back together. toggleCoverage can also
 * be called directly, but only while a transaction on the document is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Document = Autodesk.Revit.DB.Document;
using Transaction = Autodesk.Revit.DB.Transaction;

namespace ZaldeTia.UtilitiesLibrary
{
    class showHideCoverage
    {
        /// <summary>
        /// Reassigned on every Execute call, so these hold the context of the most recent command;
        /// toggleCoverage uses its own document parameter rather than these fields.
        /// </summary>
        static Autodesk.Revit.ApplicationServices.Application m_application;
        static Document doc;
        static UIDocument uiDoc;

        public static Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements, Boolean showCoverage)
        {
            m_application = commandData.Application.Application;
            uiDoc = commandData.Application.ActiveUIDocument;
            doc = commandData.Application.ActiveUIDocument.Document;

            // Revit refuses model changes outside an open transaction, and the name given here is
            // what users see in the undo list.
            Transaction tn = new Transaction(doc, "Show / Hide Sprinkler Coverage");

            tn.Start();

            try
            {
                toggleCoverage(doc, showCoverage);

                tn.Commit();
            }
            catch
            {
                // The status check keeps RollBack from being called on a transaction that is no
                // longer started; the rethrow means Succeeded is returned only after a commit.
                if (tn.GetStatus() == TransactionStatus.Started) { tn.RollBack(); }
                throw;
            }
            finally
            {
                tn.Dispose();
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        public static void toggleCoverage(Document doc, Boolean show)
        {
            // Collects placed sprinkler instances only, because element types are excluded.
            List<FamilyInstance> sprinklers = new FilteredElementCollector(doc).WhereElementIsNotElementType().OfCategory(BuiltInCategory.OST_Sprinklers).Cast<FamilyInstance>().ToList();

            foreach (FamilyInstance sprinkler in sprinklers)
            {
                // Sprinklers whose family has no ShowCoverage parameter are skipped without error.
                if (sprinkler.LookupParameter("ShowCoverage") != null)
                {
                    // The parameter is set as an integer, 1 for shown and 0 for hidden.
                    if (show) { sprinkler.LookupParameter("ShowCoverage").Set(1); }
                    else { sprinkler.LookupParameter("ShowCoverage").Set(0); }
                }
            }
        }
    }
}
