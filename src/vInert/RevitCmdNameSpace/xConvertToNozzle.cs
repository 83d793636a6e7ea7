/*
 * Turns the cap at a pipe node into a nozzle in the Revit model. convertCapToNozzle wraps the work
 * in its own transaction, committing on success and rolling back before rethrowing on failure.
 * convertCapToNozzleNoTransaction does the work itself and needs a transaction the caller has
 * already opened, since Revit rejects model edits outside one. It either updates an element that
 * already carries the requested part number, or deletes the elements at the node and draws a new
 * nozzle on the pipe through xDraw. The int result tells callers which path ran: 0, 3 or 2.
 */
using System;
using System.Collections.Generic;

using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Windows;

using FenmeRia;

using configNameSpace;
using DalsaVia;

namespace RevitCmdNameSpace
{
    class xConvertToNozzle
    {
        public static int convertCapToNozzle( long node, long elementId, int NozzleId, long partNumber, long sprayAngle, string roomPart, double discharge)
        {
            using (Transaction tc = new Transaction(DalsaVia.appInfo.rt.doc, "convertCapToNozzle"))
            {
                tc.Start();
                try
                {
                    int rc = convertCapToNozzleNoTransaction(node, elementId, NozzleId, partNumber, sprayAngle, roomPart, discharge);
                    tc.Commit();
                    return rc;
                }
                catch
                {
                    // Rollback is attempted only while the transaction is still Started, and the
                    // original exception is then rethrown unchanged.
                    if (tc.GetStatus() == TransactionStatus.Started)
                        tc.RollBack();
                    throw;
                }
            }
        }
        public static int convertCapToNozzleNoTransaction( long node, long elementId, int NozzleId, long partNumber, long sprayAngle, string roomPart, double discharge)
        {
            xDraw o_draw = new xDraw();
            ElementId delId = null;
            Element e = null;

            // Check if the element itself is the nozzle and if so set data
            try
            {
                // Fast path: if elementId names a family instance whose type Part Number equals
                // partNumber, only its parameters are set and 0 is returned. For example,
                // partNumber 12345 matches a type whose Part Number text is "12345". Any exception
                // here is swallowed, such as a missing element or one that is not a FamilyInstance
                // (fi_e is then null), and the replacement path runs instead.
                delId = GetElementId.createElementId(elementId);
                e = DalsaVia.appInfo.rt.doc.GetElement(delId);
                FamilyInstance fi_e = e as FamilyInstance;

                Parameter p = fi_e.Symbol.LookupParameter("Part Number");
                
                if (p != null && p.AsString() == partNumber.ToString())
                {
                    o_draw.setParameters(fi_e, NozzleId, roomPart, discharge);
                    return 0; // all done
                }
            }
            catch {; }

            // get all the elements at this node and delete anything that is not a cap or nozzle; a cap or nozzle is replaced by a new nozzle

            foreach (KeyValuePair<long, string> elementDescription in xDesignManagerData.table.vikingRevitElements.getNodeDescriptions(node))
            {
                // Each description is checked against the Cap and Nozzle component strings, and
                // anything else at the node is deleted. The loop returns at the first cap or
                // nozzle, so only the elements listed before it are removed.
                delId = GetElementId.createElementId(elementDescription.Key);
                string Description = elementDescription.Value;
                
                if (Description.Contains(xDesignManagerData.PipeData.dComponentStr[(int)xDesignManagerData.PipeData.eComponent.Cap]) || Description.Contains(xDesignManagerData.PipeData.dComponentStr[(int)xDesignManagerData.PipeData.eComponent.Nozzle]))
                {
                    e = (FamilyInstance)DalsaVia.appInfo.rt.doc.GetElement(delId);
                    // Location and level are read before Delete, because the element can no longer
                    // be read once it is removed. The new nozzle is placed at this point on this
                    // level.
                    XYZ startNode = (e.Location as LocationPoint).Point;
                    Level level = DalsaVia.appInfo.rt.doc.GetElement(e.LevelId) as Level ;
                    bool isSprinkler = false;
                    
                    DalsaVia.appInfo.rt.doc.Delete(delId);

                    // The pipe is looked up from the original elementId argument, not from the id
                    // of the deleted cap.
                    ElementId pipeId = GetElementId.createElementId(xDesignManagerData.table.vikingRevitElements.getPipeId(elementId));              
                    Pipe pipe = (Pipe)DalsaVia.appInfo.rt.doc.GetElement(pipeId);

                    o_draw.addNozzle(NozzleId, startNode, pipe, xDesignManagerData.table.vikingRevitElements.StartNode, xDesignManagerData.table.vikingRevitElements.EndNode, 
                                                          xDesignManagerData.table.vikingRevitElements.Description, NozzleId, partNumber, sprayAngle, roomPart, xDesignManagerData.table.vikingRevitElements.Diameter, discharge, level, isSprinkler, true);

                    // 3 reports that a cap or nozzle was replaced by a new nozzle. The 2 below
                    // means the node held neither, after every element listed there was deleted.
                    return 3;
                }
                else
                {
                    DalsaVia.appInfo.rt.doc.Delete(delId);
                }
            }
            return 2;
        }
    }
}
