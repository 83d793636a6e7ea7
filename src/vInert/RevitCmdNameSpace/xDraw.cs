/*
 * Places a nozzle family instance at the open end of a pipe, turns it to match the pipe's
 * direction, records it in the design table and connects it. The short addNozzle overload reads
 * the nozzle's row from the nozzle table and passes its values to the full overload. The full
 * overload finds the family symbol by part number, creates and positions the instance, fills its
 * parameters through setParameters, rotates it, and joins its first connector to the pipe's unused
 * connector. The full overload reports a missing family or a failed creation with return codes,
 * and the short overload turns any non-zero result into an exception.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.Linq;
using BelsaVia;
using FenmeRia;
using xDesignManagerData;

namespace RevitCmdNameSpace
{
    public class xDraw
    {
        /// <summary>
        /// Exactly one table row must match; zero or several rows, or a non-zero result from the
        /// full overload, end in the exception below.
        /// </summary>
        public void addNozzle(long nozzleId, XYZ point, Pipe newPipe, long start, long end)
        {
            string desc = "?";
            long DNr = -1;
            long partNumber = -1;
            string roomPart = "";
            double discharge = 0;

            // The row is found with DNr one less than nozzleId; for example, nozzleId 7 filters on
            // DNr='6'.
            var rows = table.nozzle.dt.Select("DNr='" + (nozzleId -1).ToString() + "'");
            if (rows.Count() == 1)
            {
                desc = (string)rows[0]["Bezeichnung"];
                DNr = (long)rows[0]["DNr"];
                partNumber = (long)rows[0]["Artikelnummer"];
                // Room and room part are stored as one string joined by "|".
                roomPart = (string)rows[0]["Raum"] + "|" + (string)rows[0]["Raumteil"];
                discharge = (double)rows[0]["Austrag"];

                // The direct casts require these columns to hold long, double or string values; a
                // DBNull value throws InvalidCastException.
                long dia = (long)rows[0]["Nennweite"];
                long angle = (long)rows[0]["Spruehwinkel"];
                if (addNozzle(nozzleId, point, newPipe, start, end, desc, DNr, partNumber, angle, roomPart, dia, discharge) == 0)
                    return;
            }
            throw new System.Exception("orficePartnumber is 0  partNumber,0,");
        }
        /// <summary>
        /// Returns 0 on success, 1 when no family exists for the part number, and 2 when instance
        /// creation fails. Exceptions from rotating or connecting propagate. The SubTransaction
        /// below needs an open transaction on the document.
        /// </summary>
        public int addNozzle(long nozzleId, XYZ point, Pipe newPipe, long startNode, long endNode, string desc, long DNr, long partNumber, long sprayAngle, string roomPart, long diameterMM, double discharge, Level level = null, bool isCap = true, bool bUpdateZenvizoElements = false)
        {
            BelsaVia.log.info(BelsaVia.log.eApp.Storz, "Add nozzle " + nozzleId.ToString() + " partNumber:" + partNumber.ToString());

            FamilySymbol nozzlesToAdd = xRevit.getNozzle(partNumber);
            if (nozzlesToAdd == null)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.Storz, ZenbeRel.res.Str("A family was not found for the nozzle at node ") + startNode.ToString() + Environment.NewLine + ZenbeRel.res.Str("Nozzle part number:")+ partNumber.ToString() + Environment.NewLine + "Check your internet connection and try again." + Environment.NewLine + "If the problem continues contact Zenvizo Technical Services.",true);
                return 1;
            }

            // Place an instance of the nozzle in the model at the given point and level
            FamilyInstance newNozzle = null;
            try
            {
                // level defaults to null.
                newNozzle = DalsaVia.appInfo.rt.doc.Create.NewFamilyInstance(point, nozzlesToAdd, level, StructuralType.NonStructural);
            }
            catch (Exception ex)
            {
                BelsaVia.MsgBox.Show(String.Format(ZenbeRel.res.Str("Doc.Create.NewFamilyInstance error:{0}"),ex.Message), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return 2;
            }

            double offsetX = 0;
            double offsetY = 0;
            double offsetZ = 0;
            XYZ offset = new XYZ(offsetX, offsetY, offsetZ);
            // Every offset component is zero, so this move leaves the instance where it was.
            ElementTransformUtils.MoveElement(DalsaVia.appInfo.rt.doc, newNozzle.Id, offset);

            // Position the nozzle
            ((LocationPoint)newNozzle.Location).Point = point;

            // Determine the height of the nipple and raise the nozzle so it rests on the end
            double pipeLen = 0;
            // The thread depth is read from the type. If the parameter is missing, pipeLen stays 0
            // and the cap raise below moves nothing.
            Parameter thdParam = newNozzle.Symbol.LookupParameter("ThdDepth");
            if(thdParam != null)
            {
                pipeLen = thdParam.AsDouble();
            }
            else
            {
                log.warn(log.eApp.Storz, "LookupParameter(ThdDepth) is null");
            }

            setParameters(newNozzle, DNr, roomPart, discharge);


            // Only the first connector is used, so the nozzle family must have at least one.
            ConnectorSetIterator csi = newNozzle.MEPModel.ConnectorManager.Connectors.ForwardIterator();
            csi.MoveNext();
            Connector end1_new = (Connector)csi.Current;

            if (isCap)
                ((LocationPoint)newNozzle.Location).Point = ((LocationPoint)newNozzle.Location).Point.Add(new XYZ(0, 0, pipeLen));

            // The record uses endNode unless it equals the NoEndNode sentinel, in which case
            // startNode is used.
            table.vikingRevitElements.Update(GetElementId.getElementId(newNozzle.Id), "Nozzle " + nozzlesToAdd.Name, (endNode == VikingRevitElements.NoEndNode ? startNode : endNode), VikingRevitElements.NoEndNode, 0, 0, "", 0,-1,DNr, roomPart, discharge, partNumber, "", sprayAngle,0, end1_new.Origin.X, end1_new.Origin.Y, end1_new.Origin.Z);
            
            // The pipe's first unused connector is its open end. The other end is whichever of
            // connectors 0 and 1 does not lie at the open end's origin.
            csi = newPipe.ConnectorManager.UnusedConnectors.ForwardIterator();
            csi.MoveNext();
            Connector end2_unused = (Connector)csi.Current;
            Connector end1_unused = end2_unused.Origin.IsAlmostEqualTo(newPipe.ConnectorManager.Lookup(0).Origin, 0.001) ? newPipe.ConnectorManager.Lookup(1) : newPipe.ConnectorManager.Lookup(0);

            // Each coordinate is compared on its own by placing it in the Z of an otherwise zero
            // XYZ, so IsAlmostEqualTo tests one axis at tolerance 0.001. For example, an open end
            // at (2,5,10) and other end at (2,5,8) differ only in Z.
            bool equalX = (new XYZ(0, 0, end2_unused.Origin.X)).IsAlmostEqualTo(new XYZ(0, 0, end1_unused.Origin.X), 0.001);
            bool equalY = (new XYZ(0, 0, end2_unused.Origin.Y)).IsAlmostEqualTo(new XYZ(0, 0, end1_unused.Origin.Y), 0.001);
            if (!(new XYZ(0, 0, end2_unused.Origin.Z)).IsAlmostEqualTo(new XYZ(0, 0, end1_unused.Origin.Z), 0.001))
            {
                // When the other end is not above the open end, the pipe rises toward the nozzle,
                // so the nozzle is turned half around an axis parallel to Y through its connector.
                if (!(end1_unused.Origin.Z > end2_unused.Origin.Z))
                {
                    // Rotate 180
                    XYZ pointLine = end1_new.Origin.Add(new XYZ(0, 10, 0));
                    Autodesk.Revit.DB.Line rotateAxisZ = Autodesk.Revit.DB.Line.CreateBound(end1_new.Origin, pointLine);
                    ElementTransformUtils.RotateElement(DalsaVia.appInfo.rt.doc, newNozzle.Id, rotateAxisZ, 3.14159);
                }
            }
            // For a pipe that changes in X, the nozzle turns about a Y-parallel axis: a quarter
            // turn if the open end lies at lower X, otherwise three quarters.
            if (!equalX)
            {
                XYZ pointLine = end1_new.Origin.Add(new XYZ(0, 10, 0));
                Autodesk.Revit.DB.Line rotateAxisX = Autodesk.Revit.DB.Line.CreateBound(end1_new.Origin, pointLine);
                double angRad = end2_unused.Origin.X < end1_unused.Origin.X ? 1.570795 : 4.712384999999999;
                ElementTransformUtils.RotateElement(DalsaVia.appInfo.rt.doc, newNozzle.Id, rotateAxisX, angRad);
            }
            // For a pipe that changes in Y, the axis is parallel to X, with a quarter turn when
            // the open end lies at higher Y.
            if (!equalY)
            {
                XYZ pointLine = end1_new.Origin.Add(new XYZ(10, 0, 0));
                Autodesk.Revit.DB.Line rotateAxisY = Autodesk.Revit.DB.Line.CreateBound(end1_new.Origin, pointLine);
                double angRad = end2_unused.Origin.Y > end1_unused.Origin.Y ? 1.570795 : 4.712384999999999;
                ElementTransformUtils.RotateElement(DalsaVia.appInfo.rt.doc, newNozzle.Id, rotateAxisY, angRad);
            }

            // A failed connection rolls back only this subtransaction and rethrows, leaving the
            // enclosing transaction for the caller to handle.
            using (SubTransaction subTransaction2 = new SubTransaction(DalsaVia.appInfo.rt.doc))
            {
                try
                {
                    subTransaction2.Start();
                    end1_new.ConnectTo(end2_unused);
                    subTransaction2.Commit();
                }
                catch
                {
                    if (subTransaction2.GetStatus() == TransactionStatus.Started)
                        subTransaction2.RollBack();
                    throw;
                }
            }

            return 0;
        }
        /// <summary>
        /// Each of the three parameters is optional on the family; a missing one is logged and
        /// skipped. The nozzle number is stored as a double.
        /// </summary>
        public void setParameters(FamilyInstance newNozzle, long dNr, string roomPart, double discharge)
        {
            Parameter nozzleIdParam = null;
            nozzleIdParam = newNozzle.LookupParameter("NozzleId");
            if(nozzleIdParam != null)
            {
                nozzleIdParam.Set((double)dNr);
            }
            else
            {
                log.warn(log.eApp.Storz, "LookupParameter(NozzleId) is null");
            }

            nozzleIdParam = newNozzle.LookupParameter("RoomPart");
            if(nozzleIdParam != null)
            {
                nozzleIdParam.Set(roomPart);
            }
            else
            {
                log.warn(log.eApp.Storz, "LookupParameter(RoomPart) is null");
            }

            nozzleIdParam = newNozzle.LookupParameter("Discharge");
            if(nozzleIdParam != null)
            {
                nozzleIdParam.Set(discharge);
            }
            else
            {
                log.warn(log.eApp.Storz, "LookupParameter(Discharge) is null");
            }
        }
        private List<Autodesk.Revit.DB.Plumbing.Pipe> pipes = new List<Autodesk.Revit.DB.Plumbing.Pipe>();
        private Dictionary<string, List<Autodesk.Revit.DB.Connector>> connectors = new Dictionary<string, List<Autodesk.Revit.DB.Connector>>();
        private Dictionary<string, XYZ> direction = new Dictionary<string, XYZ>();
        private XYZ startingPoint = new XYZ(0.0, 0.0, 0.0);
    }

}
