/*
 * Sets the ND parameter of hanger and stand family instances to the diameter of the pipe they
 * depend on, for every pipe in the document, in one transaction. For each pipe it reads the
 * built-in diameter and walks the ids from GetElementId.getDependentElements. It changes ND on
 * instances whose family name starts with one of two prefixes, when the stored double differs by
 * more than 0.001. Any exception rolls back all changes, is logged through BelsaVia.log, and
 * returns Failed. Otherwise the transaction commits and a dialog reports the count.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Plumbing;
using System.Data.SQLite;
using FenmeRia;
using vList;
using DorsaNor;
using System.Windows;
using System.Data;
using Autodesk.Revit.UI.Events;
using System.Collections.Concurrent;

namespace DorsaNor
{
    public static class HangerResizeCommand
    {
        public static Result HangerResize(Document doc)
        {
            // Revit only allows ND.Set inside an open transaction, so the transaction is started
            // before any pipe is read.
            Transaction transaction = new Transaction(doc, "Resize Pipe Hangers");
            transaction.Start();
            int hangersResized = 0;
            try
            {
                FilteredElementCollector collector = new FilteredElementCollector(doc);
                foreach (Element e in collector.OfClass(typeof(Pipe)).ToElements())
                {
                    Pipe pipe = e as Pipe;
                    if (pipe != null)
                    {
                        double pipeDiameter = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();
                        ElementId pipeId = e.Id;

                        // Rule: find all hangers connected to the pipe
                        var hangers = GetElementId.getDependentElements(pipe);
                        foreach (var hangerId in hangers)
                        {
                            Element element = doc.GetElement(hangerId);
                            if (element != null)
                            {
                                FamilyInstance hanger = element as FamilyInstance;
                                if (hanger != null)
                                {
                                    FamilySymbol fs = hanger.Symbol;
                                    if (fs != null)
                                    {
                                        Family f = fs.Family;
                                        if (f != null)
                                        {
                                            if (f.Name.StartsWith("VK Hgr") || f.Name.StartsWith("VK Pipe Stand"))
                                            {
                                                // Update hanger’s ND parameter if needed
                                                Parameter ND = hanger.LookupParameter("ND");
                                                // Instances with no ND, or with a non-double ND, are
                                                // left alone. The tolerance keeps matching values
                                                // from being rewritten or counted.
                                                if (ND != null && ND.StorageType == StorageType.Double && Math.Abs(ND.AsDouble() - pipeDiameter) > 0.001)
                                                {
                                                    ND.Set(pipeDiameter);
                                                    hangersResized++;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // A failure on any hanger undoes every resize made earlier in the run.
                transaction.RollBack();
                BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "HangerResizeCommand: Error in HangerResize: " + ex.Message, true);
                return Result.Failed;
            }
            // Reached only after a commit. The count is the number of writes made, so a hanger set
            // from two pipes counts twice.
            TaskDialog.Show("Hanger Resize", $"Resized {hangersResized} hangers.");
            return Result.Succeeded;
        }
    }
}
