/*
 * Converts the rows of table.vikingRevitElements into the project's pipe and nozzle tables and
 * then recomputes the data derived from them. convert saves the view and reads the element table.
 * When bErrorState is 0 and the table exists, it runs two passes through the single shared row
 * accessor: the first copies part, nozzle and room values onto the rows that end at a qualifying
 * row's start node and writes them back. The second inserts each connected row into the pipe table
 * with its node numbers shifted by a running offset, and rows ending in a nozzle or cap also open
 * a wizard page and add a nozzle table entry. On every path the pipe, nozzle, room and zone data
 * are then refreshed, the view is restored, and autoCalc runs only when both pipes and nozzles
 * exist.
 */
using Autodesk.Revit.DB;
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DalsaVia;
using BelsaVia;
using FenmeRia;
using xDesignManagerData;
using xWizard;

namespace RevitCmdNameSpace
{
    class xVikingElementsToTables
    {
        /// <summary>
        /// A nonzero bErrorState only initializes the pipe and nozzle tables and skips the import;
        /// the refresh at the end still runs.
        /// </summary>
        public static void convert(int bErrorState)
        {
            // Saved here and restored at the end, after the nozzle highlighting below has moved
            // the view.
            Zoom.ZoomInfo z = new Zoom.ZoomInfo();
            Zoom.saveCurrentView(appInfo.rt.doc, appInfo.rt.uidoc, z);

            // Collects the 180 degree spray mismatch across all nozzles for one warning after the
            // import.
            bool errorMessage = false;

            xDesignManagerData.table.vikingRevitElements.read();
            if (bErrorState != 0)
            {
                xDesignManagerData.table.pipe.initializePipeTables();
                xDesignManagerData.table.nozzle.initializeNozzleTables();
            } 
            else if (xDesignManagerData.table.vikingRevitElements.dt != null)
            {
                // A null element table skips both initialization and import, leaving only the
                // refresh.
                xDesignManagerData.table.pipe.initializePipeTables();
                xDesignManagerData.table.nozzle.initializeNozzleTables();

                // First pass: for each row that is not a dirt trap cap, not a selector valve and
                // not a pipe, the part, nozzle and room of the row are copied onto the rows
                // ending at its start node.
                foreach (DataRow r in xDesignManagerData.table.vikingRevitElements.dt.Rows)
                {
                    // setRow moves the one shared accessor, and the inner loop moves it again, so
                    // the outer row's values are copied into locals before that loop starts.
                    xDesignManagerData.table.vikingRevitElements.setRow(r);

                    if (xDesignManagerData.table.vikingRevitElements.StartNode != VikingRevitElements.DirtTrapCap &&
                        xDesignManagerData.table.vikingRevitElements.SystemPart != (long)PipeData.eSystemPart.Selector &&
                        xDesignManagerData.table.vikingRevitElements.PartNumber != (long)PipeData.eComponent.Pipe)
                    {
                        var node = xDesignManagerData.table.vikingRevitElements.StartNode;
                        var partNumber = xDesignManagerData.table.vikingRevitElements.PartNumber;
                        var nozzleId = xDesignManagerData.table.vikingRevitElements.NozzleId;
                        var roomPart = xDesignManagerData.table.vikingRevitElements.RoomPart;

                        foreach (DataRow r2 in xDesignManagerData.table.vikingRevitElements.dt.Rows)
                        {
                            xDesignManagerData.table.vikingRevitElements.setRow(r2);

                            // The outer part number is checked on every inner row even though it
                            // never changes there, so a union, transition or pressure reducer
                            // copies onto no row. Values are read from rows as they stand, so a
                            // row changed earlier in this pass passes its copied values on when
                            // the outer loop reaches it. E.g. a qualifying row starting at node 7
                            // overwrites every non dirt trap row whose EndNode is 7.
                            if (partNumber != (long)PipeData.eComponent.Union && partNumber != (long)PipeData.eComponent.Transition &&
                                partNumber != (long)PipeData.eComponent.PressureReducer && xDesignManagerData.table.vikingRevitElements.SystemPart != (long)PipeData.eSystemPart.DirtTrap &&
                                xDesignManagerData.table.vikingRevitElements.EndNode == node)
                            {
                                xDesignManagerData.table.vikingRevitElements.PartNumber = partNumber;
                                xDesignManagerData.table.vikingRevitElements.NozzleId = nozzleId;
                                xDesignManagerData.table.vikingRevitElements.RoomPart = roomPart;
                            }
                        }
                    }
                }

                // Stores the propagated values before the second pass reads them.
                xDesignManagerData.table.vikingRevitElements.write();
                // Counts caps converted to nozzles; NozzleTableAdd receives cnt - 1, so the first
                // converted cap gives index 0.
                int cnt = 0;
                // Carried from row to row in table order: once a manifold or first-node row sets
                // it, every later row's nodes shift by it, while earlier rows keep 0.
                long offset = 0;
                // Fetched once and reused by GetRoomPart for every nozzle.
                var roomPartList = xDesignManagerData.table.room.allRoomsParts(true);

                foreach (DataRow r in xDesignManagerData.table.vikingRevitElements.dt.Rows)
                {
                    xDesignManagerData.table.vikingRevitElements.row = r;

                    // Rows without an end node are neither inserted nor checked for a nozzle.
                    if (xDesignManagerData.table.vikingRevitElements.EndNode != VikingRevitElements.NoEndNode)
                    {
                        // Any NozzleId other than -1 counts as an end, so a dirt trap (-2) sets
                        // both flags: 3 gives isEnd only, -2 gives both, and -1 gives neither.
                        var isEnd = xDesignManagerData.table.vikingRevitElements.NozzleId != -1;
                        var isDirtTrap = xDesignManagerData.table.vikingRevitElements.NozzleId == -2;

                        if (isDirtTrap || isEnd) // convert dirt trap and cap to tee
                        {
                            // Written to the row before the insertPipe calls below, so the
                            // inserted record carries this part number.
                            xDesignManagerData.table.vikingRevitElements.PartNumber = 1002;
                        }

                        // Rows starting at the DirtTrapCap node are skipped here, and since the
                        // nozzle handling is nested in this block they get no nozzle entry either.
                        if (xDesignManagerData.table.vikingRevitElements.StartNode != VikingRevitElements.DirtTrapCap)
                        {
                            // A manifold row is passed only to insertManifold and gets no
                            // insertPipe record of its own.
                            if (xDesignManagerData.table.vikingRevitElements.SystemPart == (long)PipeData.eSystemPart.Manifold)
                            {
                                // With a manifold, the offset is the value
                                // returned minus 2, so later nodes follow the inserted manifold
                                // nodes.
                                offset = xDesignManagerData.table.pipe.insertManifold(xDesignManagerData.table.vikingRevitElements.Length,
                                    xDesignManagerData.table.vikingRevitElements.Direction, xDesignManagerData.table.vikingRevitElements.Diameter,
                                    xDesignManagerData.table.vikingRevitElements.ElementId, xDesignManagerData.table.vikingRevitElements.X, 
                                    xDesignManagerData.table.vikingRevitElements.Y, xDesignManagerData.table.vikingRevitElements.Z) - 2;
                            }
                            else if (xDesignManagerData.table.vikingRevitElements.StartNode == 1 && xDesignManagerData.table.plant.FlaschenAnzahl > 1)
                            {
                                // Under testing the manifold gets a gap of 3, otherwise 0. Here
                                // the returned value minus 1 becomes the offset: if insertManifold
                                // returned 5, the offset is 4 and a row from node 1 to node 2 goes
                                // in as 5 to 6.
                                double gap = CAA2.Testing.Tests.isTesting ? 3 : 0;
                                offset = xDesignManagerData.table.pipe.insertManifold(gap,
                                    xDesignManagerData.table.vikingRevitElements.Direction, xDesignManagerData.table.vikingRevitElements.Diameter, 
                                    xDesignManagerData.table.vikingRevitElements.ElementId, xDesignManagerData.table.vikingRevitElements.X,
                                    xDesignManagerData.table.vikingRevitElements.Y, xDesignManagerData.table.vikingRevitElements.Z) - 1;
                                xDesignManagerData.table.pipe.insertPipe((int)(xDesignManagerData.table.vikingRevitElements.StartNode + offset),
                                    (int)(xDesignManagerData.table.vikingRevitElements.EndNode + offset), xDesignManagerData.table.vikingRevitElements.Length,
                                    xDesignManagerData.table.vikingRevitElements.Diameter, (int)xDesignManagerData.table.vikingRevitElements.Direction,
                                    (int)xDesignManagerData.table.vikingRevitElements.PartNumber, (int)xDesignManagerData.table.vikingRevitElements.SystemPart, 
                                    xDesignManagerData.table.vikingRevitElements.NozzleId, xDesignManagerData.table.vikingRevitElements.ElementId,
                                    xDesignManagerData.table.vikingRevitElements.X, xDesignManagerData.table.vikingRevitElements.Y,
                                    xDesignManagerData.table.vikingRevitElements.Z, true);
                            }
                            else if (xDesignManagerData.table.vikingRevitElements.StartNode == 1 && xDesignManagerData.table.plant.FlaschenAnzahl <= 1)
                            {
                                // With FlaschenAnzahl 1 or less, insertSingleContainerParts runs
                                // and the offset is fixed at 1, so a row from node 1 to node 2 is
                                // inserted as 2 to 3.
                                xDesignManagerData.table.pipe.insertSingleContainerParts(xDesignManagerData.table.vikingRevitElements.Direction);
                                offset = 1;
                                xDesignManagerData.table.pipe.insertPipe((int)(xDesignManagerData.table.vikingRevitElements.StartNode + offset),
                                   (int)(xDesignManagerData.table.vikingRevitElements.EndNode + offset), xDesignManagerData.table.vikingRevitElements.Length,
                                   xDesignManagerData.table.vikingRevitElements.Diameter, (int)xDesignManagerData.table.vikingRevitElements.Direction,
                                   (int)xDesignManagerData.table.vikingRevitElements.PartNumber, (int)xDesignManagerData.table.vikingRevitElements.SystemPart,
                                   xDesignManagerData.table.vikingRevitElements.NozzleId, xDesignManagerData.table.vikingRevitElements.ElementId,
                                   xDesignManagerData.table.vikingRevitElements.X, xDesignManagerData.table.vikingRevitElements.Y,
                                   xDesignManagerData.table.vikingRevitElements.Z, true);
                            }
                            else if (xDesignManagerData.table.vikingRevitElements.SystemPart == (long)PipeData.eSystemPart.DirtTrap)
                            {
                                // Dirt trap rows get -1 as their end node, so no node is
                                // attached after them.
                                xDesignManagerData.table.pipe.insertPipe((int)(xDesignManagerData.table.vikingRevitElements.StartNode + offset),
                                    -1, xDesignManagerData.table.vikingRevitElements.Length,
                                       xDesignManagerData.table.vikingRevitElements.Diameter, (int)xDesignManagerData.table.vikingRevitElements.Direction,
                                       (int)xDesignManagerData.table.vikingRevitElements.PartNumber, (int)xDesignManagerData.table.vikingRevitElements.SystemPart,
                                       xDesignManagerData.table.vikingRevitElements.NozzleId, xDesignManagerData.table.vikingRevitElements.ElementId,
                                       xDesignManagerData.table.vikingRevitElements.X, xDesignManagerData.table.vikingRevitElements.Y,
                                       xDesignManagerData.table.vikingRevitElements.Z, true);
   
                            }
                            else
                            {
                                // Both ends shift by the current offset; with offset 4, a row from
                                // node 7 to node 8 is inserted as 11 to 12.
                                xDesignManagerData.table.pipe.insertPipe((int)(xDesignManagerData.table.vikingRevitElements.StartNode + offset),
                                    (int)(xDesignManagerData.table.vikingRevitElements.EndNode + offset), xDesignManagerData.table.vikingRevitElements.Length,
                                    xDesignManagerData.table.vikingRevitElements.Diameter, (int)xDesignManagerData.table.vikingRevitElements.Direction,
                                    (int)xDesignManagerData.table.vikingRevitElements.PartNumber, (int)xDesignManagerData.table.vikingRevitElements.SystemPart,
                                    xDesignManagerData.table.vikingRevitElements.NozzleId, xDesignManagerData.table.vikingRevitElements.ElementId,
                                    xDesignManagerData.table.vikingRevitElements.X, xDesignManagerData.table.vikingRevitElements.Y,
                                    xDesignManagerData.table.vikingRevitElements.Z, true);
                            }

                            // nozzle added by connecting two pipes
                        if (isEnd || isDirtTrap)
                        {                     

                                // Because isDirtTrap implies isEnd, this block runs for every row
                                // whose NozzleId is not -1. Any exception in it is logged as fatal
                                // and the loop continues with the next row.
                                try
                                {
                                    long e;
                                    long sprayAngle;
                                    long nozzleNodeId;
                                    string description;
                                    // Fills sprayAngle, nozzleNodeId and description from the
                                    // row's end node and diameter; nozzleNodeId is used below as a
                                    // Revit element id for highlighting and for the room lookup.
                                    xDesignManagerData.table.vikingRevitElements.getExistingNozzle(xDesignManagerData.table.vikingRevitElements.EndNode,
                                        xDesignManagerData.table.vikingRevitElements.Diameter, out e, out sprayAngle, out nozzleNodeId, out description);

                                    string manifoldUnderTee = "";
                                    // Both the row's element and the nozzle element are
                                    // highlighted before the wizard page opens, and the returned
                                    // ZoomInfo values are passed back to highlightElement after
                                    // it.
                                    Zoom.ZoomInfo z0 = Zoom.highlightElement(appInfo.rt.doc,
                                         appInfo.rt.uidoc,
                                         xDesignManagerData.table.vikingRevitElements.ElementId,
                                         null, true, true, null);
                                    Zoom.ZoomInfo z1 = Zoom.highlightElement(appInfo.rt.doc,
                                         appInfo.rt.uidoc,
                                         nozzleNodeId,
                                         null, true, true, null);
                                    // A static object replaced for each nozzle. It is filled
                                    // before the wizard page opens, and PartNumber, SprayAngle,
                                    // Room and Space are read back from it afterwards.
                                    NozzleInfo.Info = new NozzleInfo();
                                    // Room lookup problems go into errorMessage on the same object
                                    // through the ref argument.
                                    NozzleInfo.Info.RoomPart = GetRoomPart.@get(appInfo.rt.doc, nozzleNodeId, roomPartList, ref NozzleInfo.Info.errorMessage);
                                    NozzleInfo.Info.Diameter = xDesignManagerData.table.vikingRevitElements.Diameter;
                                    NozzleInfo.Info.SprayAngle = sprayAngle;
                                    NozzleInfo.Info.NozzleNodeId = nozzleNodeId;
                                    // Shifted by the offset so that it matches the node numbers
                                    // written to the pipe table.
                                    NozzleInfo.Info.NozzleNode = xDesignManagerData.table.vikingRevitElements.EndNode + offset;
                                    NozzleInfo.Info.Description = description;

                                    // Cleared, then set by the checks below. In a VN project, a
                                    // family whose description contains DCM (checked
                                    // case-insensitively) gets a message, as does a non VNMIX
                                    // nozzle whose spray angle text differs. E.g. project angle
                                    // "180" and family 360 give "The Revit family spray angle 360
                                    // does not match the project spray angle 180". In a DCM
                                    // project, any family without DCM in its description gets a
                                    // message.
                                    NozzleInfo.Info.errorMessageSpray = "";
                                    if (SystemConfiguration.Nozzle.isVNNozzle)
                                    {
                                        if (description.ToUpper().Contains("DCM"))
                                        {
                                            NozzleInfo.Info.errorMessageSpray = string.Format("The Revit family is a DCM nozzle and the project nozzle type is VN {0}", SystemConfiguration.Nozzle.currentNozzleInfo.SprayAngle);
                                        }
                                        else if (SystemConfiguration.Nozzle.currentNozzleInfo.NozzleId != SystemConfiguration.Nozzle.eNozzle.VNMIX &&
                                            sprayAngle.ToString() !=  SystemConfiguration.Nozzle.currentNozzleInfo.SprayAngle)
                                        {
                                            NozzleInfo.Info.errorMessageSpray = string.Format("The Revit family spray angle {0} does not match the project spray angle {1}",
                                                sprayAngle, SystemConfiguration.Nozzle.currentNozzleInfo.SprayAngle);
                                        }
                                    }
                                    else
                                    {
                                        if(!description.ToUpper().Contains("DCM"))
                                            NozzleInfo.Info.errorMessageSpray = "The Revit family is a VN nozzle and the project nozzle type is DCM";
                                    }

                                    // Opens the cap-to-nozzle wizard page; the code after this
                                    // reads the values left in NozzleInfo.Info.
                                    xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page7_CapToNozzle, true, null, false);
                                    Zoom.highlightElement(appInfo.rt.doc,
                                        appInfo.rt.uidoc,
                                        xDesignManagerData.table.vikingRevitElements.ElementId, z0, true, true, null);
                                    Zoom.highlightElement(appInfo.rt.doc,
                                        appInfo.rt.uidoc,
                                        nozzleNodeId, z1, true, true, null);

                                    // Once any nozzle sets this flag, it stays set for the final
                                    // warning.
                                    errorMessage = errorMessage || (NozzleInfo.Info.SprayAngle == 180 && sprayAngle != NozzleInfo.Info.SprayAngle);

                                    // PartNumber 0 means no nozzle was chosen: the error is shown
                                    // and the break leaves the whole row loop, so the remaining
                                    // rows are not inserted, while the refresh below still runs.
                                    if (NozzleInfo.Info.PartNumber == 0)
                                        BelsaVia.MsgBox.Show(ZenbeRel.res.Str("A suitable nozzle was not found!\nPlease create the nozzle in the nozzles tab then import the pipe network again."),
                                            MessageBoxButtons.OK, MessageBoxIcon.Error);

                                    if (NozzleInfo.Info.PartNumber == 0) break;

                                    // Only dirt trap rows advance cnt and are converted; other end
                                    // rows get only the nozzle table entry.
                                    if (isDirtTrap) // convert cap to nozzle
                                    {
                                        cnt += 1;
                                        xConvertToNozzle.convertCapToNozzle(xDesignManagerData.table.vikingRevitElements.EndNode, 
                                            (int)nozzleNodeId, cnt, 
                                            NozzleInfo.Info.PartNumber, 
                                            NozzleInfo.Info.SprayAngle, manifoldUnderTee, 0);
                                    }

                                    // The nozzle entry uses the shifted end node, the same
                                    // numbering as NozzleInfo.Info.NozzleNode.
                                    xDesignManagerData.table.nozzleType.NozzleTableAdd(NozzleInfo.Info.PartNumber, 0, cnt - 1,
                                            xDesignManagerData.table.vikingRevitElements.EndNode + offset, 0,
                                            NozzleInfo.Info.Room, NozzleInfo.Info.Space);
                                }
                                catch (Exception e)
                                {
                                    log.fatal(log.eApp.xDesignManager, "Error :" + e.Message, true);
                                }
                            }
                        }
                    }
                }
            }
            // Runs on every path, including a nonzero bErrorState or a null element table: the
            // pipe table is reread first, the nozzles are reread, and zones are built before the
            // pipe pressure step.
            xDesignManagerData.table.pipe.read();
            xDesignManagerData.table.pipe.postTraceFix();
            xDesignManagerData.table.nozzle.read(true);
            
            xDesignManagerData.table.pipe.issuePipeChangeEvent();
            
            xDesignManagerData.table.room.allRooms();
            xDesignManagerData.table.selneRix.buildZones();
            xDesignManagerData.table.selneRix.fixPipePresures();
            xDesignManagerData.table.selneRix.read();
            // Restores the view saved at the start, after all highlighting.
            Zoom.restoreCurrentView(appInfo.rt.doc, appInfo.rt.uidoc, z);

            // An empty pipe table skips both warnings and autoCalc.
            if (xDesignManagerData.table.pipe.dt.Rows.Count > 0)
            {
                if (errorMessage)
                {
                    BelsaVia.MsgBox.Show(ZenbeRel.res.Str("Warning: Please correct direction of spray for the 180 degree nozzles. "),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // With pipes but no nozzles, the warning is shown and autoCalc is skipped.
                if (xDesignManagerData.table.nozzle.dt.Rows.Count == 0)
                {
                    BelsaVia.MsgBox.Show(ZenbeRel.res.Str("Warning: No nozzles (or caps) were detected. "),
                       MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                xDesignManagerData.table.nozzle.autoCalc();
            }


        }
    }
}
