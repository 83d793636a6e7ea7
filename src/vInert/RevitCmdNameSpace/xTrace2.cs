/*
 * Traces a connected pipe network in the open Revit model and records it in the element table
 * reached through xDesignManagerData, one row per pipe, fitting, valve, nozzle or cap, linked by
 * start and end node numbers. tracePipeNetwork calls tracePipe, which first runs getFirstPipe: it
 * walks everything connected to the chosen pipe with a node counter of -1, so getConnected and
 * addElement write nothing, requires exactly one source (a container, a manifold or a single open
 * end), and returns the pipe and point where flow starts. traceSystem then walks breadth first
 * from that pipe, numbering nodes and writing rows through addElement and getConnected, and
 * tracePipe finishes with the table's checkForBullTee. Each pipe row stores a direction code and
 * vector that the next pipe reads back with getLastDirection, so a row must exist before the pipes
 * after it are processed. Failures during the trace are shown in message boxes and surface as
 * nonzero return codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelsaVia;
using FenmeRia;
using RevitCmdNameSpace;
using System.Windows.Documents;
using Autodesk.Revit.DB.Plumbing;
using configNameSpace;
using ZenbeRel;
using Autodesk.Revit.DB.Mechanical;
using System.ComponentModel;
using Document = Autodesk.Revit.DB.Document;
using Autodesk.Revit.UI.Selection;
using System.Windows.Ink;
using ConvertMetricImperialCAA;
using DalsaVia;
using Element = Autodesk.Revit.DB.Element;
using ElementId = Autodesk.Revit.DB.ElementId;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;

namespace RevitCmdNameSpace
{
    /// <summary>
    /// The only instance state is valveAdded; everything else a trace produces goes into the shared
    /// element table, so row order and the table's current row matter to the methods that read it
    /// back (getLastDirection and the end-node override in traceSystem).
    /// </summary>
    public class xTrace2
    {
        /// <summary>
        /// Ids of selector valves already given rows in the current trace. traceSystem replaces it
        /// with a fresh list at the start of each run and checkIfSelectorValve checks and extends
        /// it, so a valve reached from two pipes is written only for the first pipe processed.
        /// </summary>
        private List<long> valveAdded = new List<long>();

        /// <summary>
        /// Appends one row to the element table linking startNode to endNode. A startNode of -1
        /// makes it a no-op, which is how the discovery walks in getFirstPipe and
        /// getManifoldFirstPipe reuse getConnected without writing rows. The description is chosen
        /// from systemPart and partNumber, and when an element is given its id, curve length and
        /// display strings are read from it. If choosing the description throws, the error is
        /// logged and no row is added.
        /// </summary>
        private void addElement(int direction, long diameter, double length, int startNode, int endNode, Element element, XYZ redraw = null, long partNumber = -1, long systemPart = 0, int Id = -1, string roomPart = "", double discharge = 0)
        {
            string description = "unknown";
            double lengthActual = 0;
            string lengthActualString = "";
            long elementId = 0;
            long sprayAngle = 0;
            // Discovery passes call getConnected with a node counter of -1, so every row they
            // would add stops here.
            if (startNode == -1)
            {
                return;
            }
            try
            {
                // Nozzle rows take the element's manufacturer value as description and get a spray
                // angle: 180 when the part number is in the 180-degree list or the text contains
                // "180", otherwise 360. For example, a part number outside the list with
                // manufacturer text "Nozzle 180" still yields 180.
                if (systemPart == (long)eCategory.XsysNozzle)
                {

                    description = element.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER).AsValueString();
                    if (xDesignManagerData.table.nozzleType.validNozzles180.Contains(partNumber) || (description != null && description.Contains("180")))
                    {
                        // A null manufacturer value falls back to the generic 180-degree nozzle text.
                        if (description == null)
                        {
                            description = xDesignManagerData.PipeData.dComponentStr[(int)xDesignManagerData.PipeData.eComponent.Nozzle] + " 180\u00B0";
                        }
                        sprayAngle = 180;
                    }
                    else
                    {
                        if (description == null)
                        {
                            description = xDesignManagerData.PipeData.dComponentStr[(int)xDesignManagerData.PipeData.eComponent.Nozzle] + " 360\u00B0";
                        }
                        sprayAngle = 360;
                    }
                }
                else if (systemPart == (long)eCategory.XsysInvalidNozzle)
                {
                    partNumber = (long)eCategory.XFTG;
                    description = "cap";
                    systemPart = 0;
                    Id = -2;
                    roomPart = "";
                }
                else if (systemPart == (long)eCategory.XsysDirtTrap)
                {
                    description = xDesignManagerData.PipeData.dSystemPart[(int)eCategory.XsysDirtTrap];
                }
                else if (endNode == xDesignManagerData.VikingRevitElements.NoEndNode && systemPart == (long)eCategory.XsysSelectorValve)
                {
                    description = "SELECTOR";
                }
                else if (endNode == xDesignManagerData.VikingRevitElements.NoEndNode && systemPart == (long)eCategory.XsysPressureReducer)
                {
                    description = "PressureReducer";
                }
                else
                {
                    // All other rows look the description up by part number cast to int; if that
                    // lookup throws, the outer catch logs it and no row is written.
                    description = xDesignManagerData.PipeData.dComponentStr[(int)partNumber];
                }

                // Element is null for the synthetic selector valve row written by traceSystem,
                // which therefore keeps ElementId 0, no actual length and the plain description.
                if (element != null)
                {
                    // Reading the length is best effort: elements without a CURVE_ELEM_LENGTH
                    // parameter, such as fittings, keep lengthActual at 0.
                    try
                    {
                        elementId = element.Id.getElementId();
                        if (element.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH) != null)
                        {
                            lengthActual = element.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble();
                            lengthActualString = element.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsValueString();
                        }
                    }
                    catch
                    {
                    }
                    // A zero length switches to the family-and-type name, which is stored as the
                    // length string and appended to the description, so a tee row reads like "Tee
                    // <family: type>".
                    if (lengthActual == 0)
                    {
                        try
                        {
                            lengthActualString = element.get_Parameter(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM).AsString();
                            description = description + " " + lengthActualString;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch(Exception ex) 
            {
                // Any failure while choosing the description aborts this row only; the caller is
                // not told and the trace carries on.
                log.fatal(log.eApp.rSrvRevit, "trace addElement " + ex.Message, true);
                return;
            }

            // Rows.Add() appends an empty row and setRow makes it the table's current row; each
            // property setter below writes into that row. The row stays current after this method
            // returns, which traceSystem relies on when it overwrites EndNode after a pressure
            // reducer.
            xDesignManagerData.table.vikingRevitElements.setRow(xDesignManagerData.table.vikingRevitElements.dt.Rows.Add());
            xDesignManagerData.table.vikingRevitElements.StartNode = startNode;
            xDesignManagerData.table.vikingRevitElements.EndNode = endNode;
            xDesignManagerData.table.vikingRevitElements.ElementId = elementId;
            // The traced length arrives in Revit's internal feet (getLength sums model lengths)
            // and is stored through convertMetricImperialCAA.FtoM rounded to four decimals, while
            // LengthActualFeet keeps the unconverted model value.
            xDesignManagerData.table.vikingRevitElements.Length = Math.Round(convertMetricImperialCAA.FtoM(length, true), 4);
            xDesignManagerData.table.vikingRevitElements.LengthActualFeet = lengthActual;
            xDesignManagerData.table.vikingRevitElements.LengthActualString = lengthActualString;
            xDesignManagerData.table.vikingRevitElements.Diameter = diameter;
            xDesignManagerData.table.vikingRevitElements.Direction = direction;
            xDesignManagerData.table.vikingRevitElements.Description = description;
            xDesignManagerData.table.vikingRevitElements.PartNumber = partNumber;
            xDesignManagerData.table.vikingRevitElements.SystemPart = systemPart;
            xDesignManagerData.table.vikingRevitElements.SprayAngle = sprayAngle;
            xDesignManagerData.table.vikingRevitElements.NozzleId = Id;
            xDesignManagerData.table.vikingRevitElements.RoomPart = roomPart;
            xDesignManagerData.table.vikingRevitElements.Discharge = discharge;
            // X, Y and Z store the redraw vector. For pipe rows this is the corrected flow
            // direction from getCorrectedElementDirection, which getLastDirection later reads back
            // as lastDirection for the next pipe; most fitting and nozzle rows pass a zero vector.
            xDesignManagerData.table.vikingRevitElements.X = redraw.X;
            xDesignManagerData.table.vikingRevitElements.Y = redraw.Y;
            xDesignManagerData.table.vikingRevitElements.Z = redraw.Z;
            xDesignManagerData.table.vikingRevitElements.VikingPartNumber = "";

        }

        /// <summary>
        /// Accepts a pipe only if it is vertical (direction within 0.001 of straight up or down) or
        /// level, meaning its direction's Z rounds to 0 at two decimals. Direction (1, 0, 0.004)
        /// passes because Z rounds to 0.00, while (0.995, 0, 0.1) fails. The element must have a
        /// straight LocationCurve or the casts throw.
        /// </summary>
        private bool isValidSlope(Element element)
        {
            XYZ intendedDirection = ((Line)((LocationCurve)element.Location).Curve).Direction;
            if (intendedDirection.IsAlmostEqualTo(new XYZ(0, 0, 1), .001) || intendedDirection.IsAlmostEqualTo(new XYZ(0, 0, -1), .001))
            {
                return true;
            }
            else if (Math.Round(intendedDirection.Z, 2) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first connector linked to the given one whose owner is a Pipe, or null.
        /// getManifoldFirstPipe uses it to step from a manifold connector onto its pipe; a
        /// reference that throws is reported in a TaskDialog and the scan continues.
        /// </summary>
        private Connector get_next_container_connector(Connector connector)
        {
            ConnectorSetIterator iter = connector.AllRefs.ForwardIterator();
            while (iter.MoveNext())
            {
                try
                {
                    var a_ref = (Connector)iter.Current;

                    // The exact runtime type name is compared, so only Pipe elements match, not
                    // other curve types.
                    if (a_ref.Owner.GetType().Name == "Pipe")
                    {
                        return a_ref;
                    }

                }
                catch (Exception e)
                {
                    TaskDialog.Show("get_next_container_connector", e.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first physical connector on the same owner whose Id differs from the given
        /// one, skipping logical connectors. On a two-port fitting that is the other end; on a tee
        /// or anything with more ports it is whichever non-matching connector the iterator yields
        /// first. Returns null when the owner has no other physical connector.
        /// </summary>
        private Connector getOppositeConnector(Connector connector)
        {
            ConnectorSetIterator connectorIter = connector.ConnectorManager.Connectors.ForwardIterator();
            while (connectorIter.MoveNext())
            {
                var connectableConnector = (Connector)connectorIter.Current;
                if (connectableConnector.ConnectorType == ConnectorType.Logical)
                {
                    continue;
                }

                if (connector.Id.Equals(connectableConnector.Id))
                {
                    continue;
                }
                else
                {
                    return connectableConnector;
                }
            }
            return null;

        }

        /// <summary>
        /// Measures from a fitting connector to the fitting's centre by intersecting the
        /// connector's axis (an unbound line along its BasisZ) with the axis of another connector
        /// on the same fitting. For an elbow connector at (0,0,0) with axis along X and another at
        /// (0.5,0.5,0) with axis along Y, the lines meet at (0.5,0,0) and 0.5 is returned. Returns
        /// 0 when no axis pair overlaps.
        /// </summary>
        private double get_intersect_distance(Connector connector)
        {
            List<XYZ> l_intersection_points = new List<XYZ>();

            Autodesk.Revit.DB.Line l_line = Line.CreateUnbound(
                connector.Origin,
                connector.CoordinateSystem.BasisZ);

            ConnectorSetIterator connectorIter = connector.ConnectorManager.Connectors.ForwardIterator();
            while (connectorIter.MoveNext())
            {
                var connectableConnector = (Connector)connectorIter.Current;

                // Skips the measured connector itself, recognised by sharing its origin, so only
                // the fitting's other ports are tried; the first overlapping pair wins.
                if (connectableConnector.Origin.DistanceTo(connector.Origin) < .001)
                {
                    continue;
                }

                var rayX = Autodesk.Revit.DB.Line.CreateUnbound(connectableConnector.Origin, connectableConnector.CoordinateSystem.BasisZ);

                SetComparisonResult result = CurveIntersectUtil.Intersect(rayX, l_line, out l_intersection_points);
                if (result == SetComparisonResult.Overlap && l_intersection_points.Count > 0)
                {

                    return connector.Origin.DistanceTo(l_intersection_points[0]);
                }

            }
            return 0;
        }

        /// <summary>
        /// Walks outward from a pipe end through the chain of fittings attached to it and returns
        /// the extra length credited to this pipe. Straight-through parts (transition, union, solid
        /// connect) add their full length and the walk continues past them, or half their length
        /// when a pipe follows, since that pipe claims the other half. A tee or elbow adds the
        /// distance to its centre and ends the walk; a cap, a non-fitting or no further connector
        /// ends it with nothing added. Any other fitting type throws.
        /// </summary>
        private double resolveLength(Connector connector)
        {
            Connector nextEnd = connector;
            double returnLength = 0d;
            for (; ; )
            {
                Connector nextConnector = ConnectorUtilities.getNextConnector(nextEnd);
                if (nextConnector is null)
                {
                    break;
                }
                // Only pipe-fitting family instances belong to the run; a pipe, an accessory or a
                // nozzle stops the walk.
                if (nextConnector.Owner.GetType().Name != "FamilyInstance")
                {
                    break;
                }
                if (nextConnector.Owner.Category.Id.getElementId() != (long)BuiltInCategory.OST_PipeFitting)
                {
                    break;
                }
                PartType partType = ((MechanicalFitting)((FamilyInstance)nextConnector.Owner).MEPModel).PartType;
                if (partType == PartType.Transition || partType == PartType.Union || partType == PartType.SolidConnectInUse)
                {
                    if (ConnectorUtilities.getNextConnector(getOppositeConnector(nextConnector)).Owner.GetType().Name == "Pipe")
                    {
                        // Example: a union 0.2 long between two pipes adds 0.1 here, and the same
                        // union adds the other 0.1 when the neighbouring pipe is measured.
                        returnLength += getFittingLength(((FamilyInstance)nextConnector.Owner).MEPModel as MechanicalFitting) / 2;
                        break;
                    }
                    try
                    {
                        // A failure measuring this part is ignored, so the walk still moves past
                        // it but the part adds nothing.
                        returnLength += getFittingLength(((FamilyInstance)nextConnector.Owner).MEPModel as MechanicalFitting);
                    }
                    catch
                    {
                    }
                    nextEnd = getOppositeConnector(nextConnector);
                    continue;
                }
                if (partType == PartType.Tee || partType == PartType.Elbow)
                {
                    returnLength += get_intersect_distance(nextConnector);
                    break;
                }
                if (partType == PartType.Cap)
                {
                    break;
                }
                // The "Element:" marker lets tracePipeNetwork show only the text before it.
                throw new InvalidOperationException("Unknown mechanical item found in series (e.g. cross etc... that are not compatible!" + Environment.NewLine + "Element:" + nextConnector.Owner.Id.ToString());
            }
            return returnLength;
        }


        /// <summary>
        /// Total run length used for a pipe row: the pipe's own curve length plus resolveLength
        /// from each connected end. Example: a 10-long pipe with an elbow at one end whose centre
        /// is 0.5 from its connector, and at the other end a union 0.2 long followed by pipe, gives
        /// 10 + 0.5 + 0.1 = 10.6.
        /// </summary>
        private double getLength(Pipe pipe)
        {
            double returnLength = 0;
            returnLength += pipe.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble();
            ConnectorSetIterator iter = pipe.ConnectorManager.Connectors.ForwardIterator();

            while (iter.MoveNext())
            {
                Connector c = (Connector)iter.Current;
                if (!c.IsConnected)
                {
                    continue;
                }
                returnLength += resolveLength(c);
            }
            return returnLength;
        }

        /// <summary>
        /// Follows the fittings beyond one pipe end, passing through transitions, unions and solid
        /// connects, and returns the tee or cap that ends the run. Returns null when the run
        /// reaches an elbow, a non-fitting or nothing, or when a straight-through part is followed
        /// directly by another pipe. Other fitting types throw with the Element: marker.
        /// </summary>
        private Element getDirtTrapEndElement(Connector connector)
        {
            Connector nextEnd = connector;
            Element returnV = null;
            for (; ; )
            {
                Connector nextConnector = ConnectorUtilities.getNextConnector(nextEnd);
                if (nextConnector is null)
                {
                    break;
                }
                if (nextConnector.Owner.GetType().Name != "FamilyInstance")
                {
                    break;
                }
                if (nextConnector.Owner.Category.Id.getElementId() != (long)BuiltInCategory.OST_PipeFitting)
                {
                    break;
                }
                PartType partType = ((MechanicalFitting)((FamilyInstance)nextConnector.Owner).MEPModel).PartType;
                if (partType == PartType.Transition || partType == PartType.Union || partType == PartType.SolidConnectInUse)
                {
                    if (ConnectorUtilities.getNextConnector(getOppositeConnector(nextConnector)).Owner.Category.Id.getElementId() == (long)BuiltInCategory.OST_PipeCurves)
                    {
                        break;
                    }
                    nextEnd = getOppositeConnector(nextConnector);
                    continue;
                }
                if (partType == PartType.Tee)
                {
                    returnV = nextConnector.Owner;
                    break;
                }
                if (partType == PartType.Cap)
                {
                    returnV = nextConnector.Owner;
                    break;
                }
                if (partType == PartType.Elbow)
                {
                    break;
                }
                throw new InvalidOperationException("Unknown mechanical item found in series (e.g. cross etc... that are not compatible!" + Environment.NewLine + "Element:" + nextConnector.Owner.Id.ToString());
            }
            return returnV;
        }

        /// <summary>
        /// From a pipe end, steps through consecutive pipe accessories and returns the first whose
        /// name contains "Selector Valve". Returns null at the first connector that is not on an
        /// accessory or when there is no next connector.
        /// </summary>
        private Element checkForSelectorValve(Connector connector)
        {
            Connector nextEnd = connector;
            Element returnV = null;
            for (; ; )
            {
                Connector nextConnector = ConnectorUtilities.getNextConnector(nextEnd);
                if (nextConnector is null)
                {
                    break;
                }
                if (nextConnector.Owner.Category.Id.getElementId() != (long)BuiltInCategory.OST_PipeAccessory)
                {
                    break;
                }

                if (nextConnector.Owner.Name.Contains("Selector Valve"))
                {
                    return nextConnector.Owner;
                }
                nextEnd = getOppositeConnector(nextConnector);
            }
            return returnV;
        }

        /// <summary>
        /// A pipe counts as a dirt trap only when one connected end leads, through straight-through
        /// fittings, to a tee and another leads to a cap. Each cap found is written as a cap row
        /// between the two DirtTrapCap nodes during the check, so that row is added even when the
        /// pipe is not finally treated as a dirt trap.
        /// </summary>
        private bool checkIfDirtrap(Pipe pipe)
        {
            bool checkPass = false;
            bool checkCap = false;
            ConnectorSetIterator iter = pipe.ConnectorManager.Connectors.ForwardIterator();

            while (iter.MoveNext())
            {
                Connector c = (Connector)iter.Current;
                if (c.ConnectorType == ConnectorType.Logical)
                {
                    continue;
                }

                if (!c.IsConnected)
                {
                    continue;
                }

                Element elt = getDirtTrapEndElement(c);
                if (elt is null)
                {
                    continue;
                }
                PartType partType = ((MechanicalFitting)((FamilyInstance)elt).MEPModel).PartType;
                if (partType == PartType.Tee)
                {
                    checkPass = true;
                }
                else if (partType == PartType.Cap)
                {
                    checkCap = true;
                    addElement(-2, -1, -1, xDesignManagerData.VikingRevitElements.DirtTrapCap, xDesignManagerData.VikingRevitElements.DirtTrapCap, elt, new XYZ(), (long)eCategory.XFTG, 0, -2);
                }
            }
            if (checkPass && checkCap)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the selector valve reached from the first connected end that leads to one,
        /// recording its id in valveAdded. If that valve is already recorded the method returns
        /// null without looking at the pipe's other ends. Any exception is swallowed and yields
        /// null.
        /// </summary>
        private Element checkIfSelectorValve(Pipe pipe)
        {
            try
            {
                ConnectorSetIterator iter = pipe.ConnectorManager.Connectors.ForwardIterator();

                while (iter.MoveNext())
                {
                    Connector c = (Connector)iter.Current;
                    if (c.ConnectorType == ConnectorType.Logical)
                    {
                        continue;
                    }

                    if (!c.IsConnected)
                    {
                        continue;
                    }

                    Element elt = checkForSelectorValve(c);
                    if (elt is null)
                    {
                        continue;
                    }

                    if (valveAdded.Contains(elt.Id.getElementId()))
                    {
                        return null;
                    }
                    valveAdded.Add(elt.Id.getElementId());
                    return elt;

                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Straight-line distance between the fitting's first connector and the connector
        /// getOppositeConnector pairs with it, or 0 when there is none; for a two-port part this is
        /// its end-to-end length.
        /// </summary>
        private double getFittingLength(MechanicalFitting e)
        {
            double returnLength = 0;
            ConnectorSetIterator csi = e.ConnectorManager.Connectors.ForwardIterator();
            csi.MoveNext();
            Connector c = (Connector)csi.Current;
            Connector opposite = getOppositeConnector(c);
            if (opposite is not null)
            {
                returnLength = Math.Abs(c.Origin.DistanceTo(opposite.Origin));
            }
            return returnLength;
        }

        /// <summary>
        /// Asks the user to pick one element, limited by PipePickFilter to the Pipe category, and
        /// returns it from the active document.
        /// </summary>
        public Element get_pipe()
        {
            PipePickFilter pickFilterPipe = new PipePickFilter();
            Reference selectedReferencePipe = appInfo.rt.uidoc.Selection.PickObject(ObjectType.Element, pickFilterPipe, "Select a pipe for special hazard protection");
            return appInfo.rt.doc.GetElement(selectedReferencePipe);
        }

        /// <summary>
        /// Returns the direction code for a pipe as decoded by getDirectionString (6 +X, 4 -X, 8
        /// +Y, 2 -Y, 9 +Z, 3 -Z), or -1 when the pipe is sloped or not square to the previous run.
        /// The sign comes from comparing the entry point with the far end; the X/Y letter is
        /// relative to the previous pipe. Example: entry (0,0,0), far end (10,0,0), lastAxis " "
        /// gives "+X", so 6.
        /// </summary>
        private int getCorrectedDirection(Pipe element, XYZ lastorigin, string lastAxis, XYZ lastDirection)
        {

            if (!isValidSlope(element))
            {
                return -1;
            }

            XYZ lastOrigin = lastorigin;
            double longest_distance = 0.0;
            Connector lstconnector = null;


            // The connector farthest from the entry point is taken as the far end, the end the
            // trace leaves through.
            ConnectorSetIterator csi = element.ConnectorManager.Connectors.ForwardIterator();
            while (csi.MoveNext())
            {
                var elem = ((Connector)csi.Current);
                var distance = lastOrigin.DistanceTo(elem.Origin);
                if (distance > longest_distance)
                {
                    longest_distance = distance;
                    lstconnector = (Connector)csi.Current;
                }
            }
            XYZ p1 = lastOrigin;
            XYZ p2 = lstconnector.Origin;
            // Rounding to two decimals makes ends that differ only by tiny drawing offsets compare
            // equal, so the sign test falls through to the next coordinate.
            double x1 = Math.Round(p1.X, 2);
            double x2 = Math.Round(p2.X, 2);
            double y1 = Math.Round(p1.Y, 2);
            double y2 = Math.Round(p2.Y, 2);
            double z1 = Math.Round(p1.Z, 2);
            double z2 = Math.Round(p2.Z, 2);

            XYZ direction = ((Line)((LocationCurve)element.Location).Curve).Direction;
            // Vertical pipes are coded directly: rising from entry to far end gives 9, otherwise
            // 3. Entry z 0 and far end z 5 gives 9.
            if (direction.IsAlmostEqualTo(new XYZ(0, 0, 1), .001) || direction.IsAlmostEqualTo(new XYZ(0, 0, -1), .001))
            {
                if (z1 < z2 && z1 < z2)
                {
                    return 9;
                }
                else
                {
                    return 3;
                }
            }
            string xy = " ";
            // With no horizontal predecessor (lastAxis stays " " when getLastDirection found
            // nothing, or holds a Z code), only a run lying along world Y is called Y; everything
            // else is called X.
            if (lastAxis == " " || lastAxis.Contains("Z"))
            {
                if (direction.IsAlmostEqualTo(new XYZ(0, 1, 0), .001) || direction.IsAlmostEqualTo(new XYZ(0, -1, 0), .001))
                {
                    xy = "Y";
                }
                else
                {
                    xy = "X";
                }
            }
            else if (lastAxis.Contains("X"))
            {
                // perp is lastDirection turned 90 degrees about Z, so for lastDirection (1,0,0) it
                // is (0,1,0). Parallel keeps the previous letter, perpendicular swaps it, and any
                // other angle returns -1, which traceSystem reports as a non-aligned pipe.
                XYZ perp = new XYZ((lastDirection.Y * -1), lastDirection.X, lastDirection.Z);
                XYZ perpopposite = perp.Negate();
                if (direction.IsAlmostEqualTo(lastDirection, .001) || direction.IsAlmostEqualTo(lastDirection.Negate(), .001))
                {
                    xy = "X";
                }
                else if (direction.IsAlmostEqualTo(perp, .001) || direction.IsAlmostEqualTo(perpopposite, .001))
                {
                    xy = "Y";
                }
                else
                {
                    return -1;
                }
            }
            else if (lastAxis.Contains("Y"))
            {
                // Same test with the letters swapped, for a previous run labelled Y.
                XYZ perp = new XYZ((lastDirection.Y * -1), lastDirection.X, lastDirection.Z);
                XYZ perpopposite = perp.Negate();
                if (direction.IsAlmostEqualTo(lastDirection, .001) || direction.IsAlmostEqualTo(lastDirection.Negate(), .001))
                {
                    xy = "Y";
                }
                else if (direction.IsAlmostEqualTo(perp, .001) || direction.IsAlmostEqualTo(perpopposite, .001))
                {
                    xy = "X";
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return -1;
            }
            // The sign follows world X when the ends differ in X, else world Y; if both match
            // after rounding posneg stays empty, no case matches and -1 is returned.
            string posneg = "";
            if (x1 < x2)
            {
                posneg = "+";
            }
            else if (x1 > x2)
            {
                posneg = "-";
            }
            else
            {
                if (y1 < y2)
                {
                    posneg = "+";
                }
                else if (y1 > y2)
                {
                    posneg = "-";
                }
            }



            switch (posneg + xy)
            {
                case "+X":
                    return 6;
                case "-X":
                    return 4;
                case "+Y":
                    return 8;
                case "-Y":
                    return 2;
                case "+Z":
                    return 9;
                case "-Z":
                    return 3;
            }
            return -1;
        }

        /// <summary>
        /// Returns the neighbours of an element as xPipe2 items starting at startnode, and for
        /// fittings, valves, caps and nozzles writes the element's own row through addElement
        /// first. Pipes are expanded without a row, since traceSystem writes pipe rows itself.
        /// Nozzles, caps, unrecognised accessories and other categories return null, ending that
        /// branch. startnode is by ref because a pressure reducer consumes a node and its
        /// neighbours must start after it.
        /// </summary>
        private List<xPipe2> getConnected(Element element, ref int startnode)
        {
            if (element == null)
            {
                return null;
            }
            long revitCategory = element.Category.Id.getElementId();
            ConnectorSetIterator connectorIter;
            List<xPipe2> returnList;
            if (revitCategory == (long)eRevitCategory.Pipe)
            {
                connectorIter = ((Pipe)element).ConnectorManager.Connectors.ForwardIterator();
            }
            else if ((element).GetType().Name == "FamilyInstance")
            {
                // Sprinklers are leaves: a recognised family gets a nozzle row and every sprinkler
                // returns null, so nothing beyond it is traced. Sprinklers whose family is not in
                // the configured list are dropped without a row.
                if (revitCategory == (long)BuiltInCategory.OST_Sprinklers)
                {
                    string family = ((FamilyInstance)element).Symbol.FamilyName;
                    if (SystemConfiguration.Nozzle.allRevitFamilyNames.Contains(family))
                    {
                        Parameter parameter = null;
                        string partNumberString = "";

                        string roomPart = "";
                        double discharge = 0;
                        int id = 0;
                        // Part Number on the type, plus NozzleId, RoomPart and Discharge on the
                        // instance, must all exist; a missing one leaves a null parameter whose
                        // read throws, and the nozzle is written as an invalid nozzle (cap)
                        // instead.
                        try
                        {
                            string OXEO = ((FamilyInstance)element).Symbol.Name;
                            parameter = ((FamilyInstance)element).Symbol.LookupParameter("Part Number");
                            partNumberString = parameter.AsString();
                            Parameter idParameter = element.LookupParameter("NozzleId");
                            roomPart = element.LookupParameter("RoomPart").AsString();
                            discharge = element.LookupParameter("Discharge").AsDouble();
                            id = idParameter.AsInteger();

                        }
                        catch
                        {
                            addElement(-2, -1, -1, startnode, xDesignManagerData.VikingRevitElements.NoEndNode, element, new XYZ(), (long)eCategory.XFTG, (long)eCategory.XsysInvalidNozzle, -2);
                            return null;
                        }

                        // A Part Number that parses as an integer, such as "12345", gives a nozzle
                        // row; text such as "N-12" fails TryParse and is written as an invalid
                        // nozzle.
                        if (parameter is not null && int.TryParse(partNumberString, out int nozzlePartNumber))
                        {
                            addElement(-1, -1, -1, startnode, xDesignManagerData.VikingRevitElements.NoEndNode, element, new XYZ(), nozzlePartNumber, (long)eCategory.XsysNozzle, id, roomPart, discharge);
                        }
                        else
                        {
                            addElement(-2, -1, -1, startnode, xDesignManagerData.VikingRevitElements.NoEndNode, element, new XYZ(), (long)eCategory.XFTG, (long)eCategory.XsysInvalidNozzle, -2);
                        }
                    }
                    return null;
                }
                else if (revitCategory == (long)eRevitCategory.PipeFitting)
                {
                    // Fittings map to a part number by PartType, and caps end the branch as cap
                    // rows. Every other fitting gets a row with direction -3 and NoEndNode and is
                    // then expanded through all its connectors.
                    PartType partType = ((MechanicalFitting)((FamilyInstance)element).MEPModel).PartType;
                    if (partType == PartType.Cap)
                    {
                        addElement(-2, -1, -1, startnode, xDesignManagerData.VikingRevitElements.NoEndNode, element, new XYZ(), (long)eCategory.XFTG, (long)eCategory.XsysInvalidNozzle, -2);
                        return null;
                    }
                    long partNumber = -1;
                    switch (partType)
                    {
                        case PartType.Tee:
                            partNumber = (long)eCategory.XFT6TEE;
                            break;
                        case PartType.Elbow:
                            partNumber = (long)eCategory.XFT5ELB;
                            break;
                        case PartType.Union:
                        case PartType.SolidConnectInUse:
                            partNumber = (long)xDesignManagerData.PipeData.eComponent.Union;
                            break;
                        case PartType.Transition:
                            partNumber = (long)xDesignManagerData.PipeData.eComponent.Transition;
                            break;
                        default:
                            partNumber = -1;
                            log.fatal(log.eApp.rSrvRevit, "Unhandled fitting:" + partType.ToString(), true);
                            break;
                    }

                    addElement(-3, -1, -1, startnode, xDesignManagerData.VikingRevitElements.NoEndNode, element, new XYZ(), partNumber, (long)eCategory.XsysStraightTee);
                    connectorIter = ((FamilyInstance)element).MEPModel.ConnectorManager.Connectors.ForwardIterator();

                }
                else if (revitCategory == (long)BuiltInCategory.OST_PipeAccessory)
                {
                    string family = ((FamilyInstance)element).Name;
                    if (family.Contains("Selector Valve"))
                    {
                        // Only the Selector2 part gets minPressure 3.3, which addElement stores in
                        // its length slot; a missing or non-numeric part number leaves partnumber
                        // 0.
                        long partnumber = 0;
                        double minPressure = 0;
                        try
                        {
                            partnumber = System.Convert.ToInt32(((FamilyInstance)element).Symbol.LookupParameter("Part Number").AsString());
                            if (partnumber == (long)ePartNumber.Selector2)
                            {
                                minPressure = 3.3d;
                            }
                        }
                        catch { }

                        addElement(-3, -1, minPressure, startnode, xDesignManagerData.VikingRevitElements.NoEndNode, element, new XYZ(), partnumber, (long)eCategory.XsysSelectorValve);
                        connectorIter = ((FamilyInstance)element).MEPModel.ConnectorManager.Connectors.ForwardIterator();
                    }
                    else if (family.Contains("Pressure Reducer"))
                    {
                        try
                        {
                            long partnumber = System.Convert.ToInt32(((FamilyInstance)element).Symbol.LookupParameter("Part Number").AsString());
                        }
                        catch { }
                        // Pressure reducers take the direction code and vector of the row ending
                        // at startnode, so they continue the previous run. The row spans startnode
                        // to startnode + 1, since arguments are evaluated left to right and
                        // startNode receives the old value, and the increment reaches the caller
                        // through ref, so the reducer's neighbours start at the new node.
                        string last_Axis = "";
                        long lastAxis = 0;
                        XYZ last_direction = null;

                        getLastDirection(startnode, ref last_Axis, out lastAxis, ref last_direction);
                        int direction = (int)lastAxis;
                        addElement(direction, 50, 0, startnode, ++startnode, element, last_direction, (long)xDesignManagerData.PipeData.eComponent.PressureReducer, (long)eCategory.XsysPressureReducer);
                        connectorIter = ((FamilyInstance)element).MEPModel.ConnectorManager.Connectors.ForwardIterator();
                    }
                    else if (family.Contains("OBNENIA OXEO Shutoff Valve"))
                    {
                        // Shutoff valves are written with the Shutoff3 part number whatever their
                        // own type says.
                        addElement(-3, -1, -1, startnode, xDesignManagerData.VikingRevitElements.NoEndNode, element, new XYZ(), (long)ePartNumber.Shutoff3, (long)eCategory.OBNENIA_OXEO_Shutoff_Valve);
                        connectorIter = ((FamilyInstance)element).MEPModel.ConnectorManager.Connectors.ForwardIterator();
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }

            // Collects every connector linked to each connected port, skipping logical connectors
            // and connected references back onto the element itself; each becomes an xPipe2 at the
            // linked connector's origin with startnode as its start. A neighbour reached through
            // two ports appears twice, and each caller's seen list drops the repeat.
            returnList = new List<xPipe2>();
            while (connectorIter.MoveNext())
            {
                if (((Connector)connectorIter.Current).IsConnected)
                {
                    ConnectorSetIterator connectorSetIter = ((Connector)connectorIter.Current).AllRefs.ForwardIterator();
                    while (connectorSetIter.MoveNext())
                    {
                        Connector otherConnector = (Connector)connectorSetIter.Current;
                        if (otherConnector.ConnectorType == ConnectorType.Logical)
                        {
                            continue;
                        }
                        if (element.Id.Equals(otherConnector.Owner.Id) && otherConnector.IsConnected)
                        {
                            continue;
                        }

                        xPipe2 returnItem = new xPipe2(otherConnector.Origin, otherConnector.Owner, startnode, null);
                        returnList.Add(returnItem);




                    }
                }
            }

            return returnList;
        }

       

        /// <summary>
        /// Breadth-first walk from the source pipe that writes the network into the element table.
        /// Each pipe gets a row from its start node to a fresh end node taken from nextNode; its
        /// neighbours start at that end node, and fittings share their start node with the pipe
        /// before them. Returns 0 when the walk finishes, -2 after reporting a non-aligned pipe and
        /// -1 after reporting an unsupported diameter.
        /// </summary>
        private int traceSystem(Element owner, XYZ xyz, int startNode, XYZ redraw = null, double manifoldLength = 0, double manifoldSize = 0, List<ElementId> manafoldElements = null)
        {
            // The source pipe starts at node 1, or at node 2 when a manifold length is given so
            // that the manifold row can take 1 to 2; nextNode starts one higher.
            xPipe2 xPipeStruct = new xPipe2(xyz, owner, ((manifoldLength == 0) ? 1 : 2), null);
            List<xPipe2> returnList = new List<xPipe2>();
            returnList.Add(xPipeStruct);

            List<long> traceSeen = new List<long>();
            valveAdded = new List<long>();
            int nextNode = ((manifoldLength == 0) ? 2 : 3);
            List<ElementId> highlighted = new List<ElementId>();

            // Elements of the manifold and container bank, except the source pipe itself, are
            // pre-marked as seen so the walk never re-enters the manifold.
            if (manafoldElements != null)
            {
                startNode = 2;
                long ownerId = xPipeStruct.owner.Id.getElementId();
                foreach (var element in manafoldElements)
                {
                    if (element.getElementId() == ownerId)
                    {
                        continue;
                    }
                    traceSeen.Add(element.getElementId());
                }
            }

            while (returnList.Count > 0)
            {
                List<xPipe2> nextReturn = new List<xPipe2>();

                foreach (xPipe2 pipe in returnList)
                {
                    // traceSeen is keyed by element id, so an element reached by two paths is
                    // processed only once, at whichever start node the first path gave it.
                    if (traceSeen.Contains(pipe.owner.Id.getElementId()))
                    {
                        continue;
                    }
                    XYZ lastDirection = new XYZ(0, 0, 0);
                    string lastAxis = " ";
                    traceSeen.Add(pipe.owner.Id.getElementId());
                    if (pipe.owner.GetType().Name == "Pipe")
                    {

                        long lastLongAxis;
                        // The row that ends at this pipe's start node supplies the previous
                        // direction code and vector; if none is found lastAxis stays " " and
                        // lastDirection stays the zero vector.
                        getLastDirection(pipe.startNode, ref lastAxis, out lastLongAxis, ref lastDirection);



                        // The pipe goes ahead when a predecessor row was found with a known
                        // direction code or none was found at all, and always at the source; it
                        // fails only when the predecessor's code has no string in
                        // getDirectionString.
                        if (((lastAxis != "" && lastDirection != null) || pipe.startNode == 1 || (pipe.startNode == 2 && manifoldLength != 0)))
                        {
                            int newAxis = getCorrectedDirection((Pipe)pipe.owner, pipe.xyz, lastAxis, lastDirection);
                            if (newAxis == -1)
                            {
                                // A non-aligned pipe stops the whole trace: it is selected, zoomed
                                // to, logged and reported, and Zoom.highlightElement is then
                                // called again with the ZoomInfo from the first call and the
                                // element of the table's current row.
                                highlighted.Add(pipe.owner.Id);
                                appInfo.rt.uidoc.Selection.SetElementIds(highlighted);
                                Zoom.ZoomInfo zi = Zoom.highlightElement(appInfo.rt.doc, appInfo.rt.uidoc, pipe.owner.Id.getElementId(), null, true, true);
                                string eventMsg = res.Str("Non-aligned pipe found!\nPipe networks must have fittings that are 90 degrees.\nCheck the fitting on the highlighted pipe that is closest to the container(s)") + Environment.NewLine + Environment.NewLine;
                                eventMsg = eventMsg + " Revit element id:" + pipe.owner.Id?.ToString();
                                log.warn(log.eApp.rSrvRevit, eventMsg);
                                MsgBox.Show(eventMsg, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                Zoom.highlightElement(appInfo.rt.doc, appInfo.rt.uidoc, xDesignManagerData.table.vikingRevitElements.ElementId, zi, true, true);
                                return -2;
                            }

                            else
                            {
                                // The diameter is read in feet and mapped through
                                // convertMetricImperialCAA.mapFToMM; a result of 0 marks a size
                                // outside the supported table, which stops the trace after
                                // selecting the pipe and listing the sizes in dMmToInch.
                                double diameterFeet = pipe.owner.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();
                                string diameterString = pipe.owner.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsValueString();
                                long diameter = convertMetricImperialCAA.mapFToMM(diameterFeet);
                                if (diameter == 0)
                                {
                                    List<ElementId> selected = new List<ElementId>();
                                    selected.Add(pipe.owner.Id);
                                    appInfo.rt.uidoc.Selection.SetElementIds(selected);
                                    string sizes = string.Join(", ", convertMetricImperialCAA.dMmToInch.Select(x => (x.Value + " \"")).ToArray()).Substring(4);
                                    MsgBox.Show(string.Format(res.Str("{0}{1} inches.\nThe only supported pipe sizes are:{2}"), res.Str("A pipe was found with a diameter of "), diameterString, sizes), MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    return -1;
                                }

                                // newNode is the pipe's start and endNode the fresh node it ends
                                // at; endNode is captured before nextNode is advanced below, so
                                // every row for this pipe uses the same value.
                                int newAxis2 = newAxis;
                                int newNode = pipe.startNode;
                                int endNode = nextNode;
                                Pipe pipeElt = (Pipe)pipe.owner;

                                XYZ correctedDirection = getCorrectedElementDirection(pipe.owner, pipe.redraw);
                                double length = getLength(pipeElt);

                                XYZ direction = ((Autodesk.Revit.DB.Line)((LocationCurve)pipeElt.Location).Curve).Direction;

                                // A pipe is written as a dirt trap only if checkIfDirtrap passes
                                // and it runs parallel to the previous pipe. checkIfDirtrap is
                                // evaluated first, so its cap rows are written even when the
                                // direction test fails.
                                bool dirtTrap = checkIfDirtrap(pipeElt) && (direction.IsAlmostEqualTo(lastDirection, .001) || (direction.Negate()).IsAlmostEqualTo(lastDirection, .001));
                                // Called for every pipe, so a valve found here is added to
                                // valveAdded even when the pipe turns out to be a dirt trap.
                                Element selectorValve = checkIfSelectorValve(pipeElt);

                                // A dirt trap is a dead end: its neighbours are not traced and no
                                // node is consumed.
                                if (!dirtTrap)
                                {
                                    if (selectorValve is not null)
                                    {
                                        // With a selector valve the pipe row is written here with
                                        // part UWE, then a row with no element from endNode to
                                        // endNode + 1 for the valve itself, and nextNode is
                                        // advanced so the pipe's neighbours start after the valve.
                                        // Example: pipe 5 to 7, valve 7 to 8, neighbours starting
                                        // at 8, and nextNode left at 9.
                                        addElement(newAxis2, diameter, length, newNode, endNode, pipe.owner, correctedDirection, (long)eCategory.UWE, (long)eCategory.XsysSelectorValve);
                                        double previousLength = 0;
                                        try
                                        {
                                            string partNumber = ((FamilyInstance)selectorValve).Symbol.LookupParameter("Part Number").AsString();
                                            // The valve's part number string selects the length
                                            // written on the valve row; a part number not listed
                                            // leaves 0.
                                            switch (partNumber)
                                            {
                                                case "24815":
                                                    previousLength = 3.4;
                                                    break;
                                                case "934828D":
                                                    previousLength = 2.0;
                                                    break;
                                                case "934827D":
                                                    previousLength = 1.9;
                                                    break;
                                                case "934826D":
                                                    previousLength = 1.8;
                                                    break;
                                                case "934715D":
                                                    previousLength = 0.7;
                                                    break;
                                                case "934714D":
                                                    previousLength = .6;
                                                    break;
                                            }
                                            System.Convert.ToInt32(partNumber);
                                        }
                                        catch { }
                                        addElement(newAxis2, diameter, previousLength, endNode, endNode + 1,
                                            null, correctedDirection, (long)xDesignManagerData.PipeData.eComponent.SelectorValve, (long)eCategory.XsysSelectorValve);
                                        nextNode++;
                                    }

                                    // For a pipe, getConnected writes no row and only returns the
                                    // neighbours, each starting at the current nextNode; the
                                    // increment below moves past that node so the next pipe gets a
                                    // fresh end node.
                                    nextReturn.AddRange(getConnected(pipe.owner, ref nextNode));

                                    nextNode++;
                                }

                                // capture the manifold length if this is the first pipe off the manifold.
                                if (manifoldLength > 0 && pipe.startNode == 2)
                                {
                                    // The first pipe off the manifold also gets the manifold row
                                    // from node 1 to node 2, carrying the manifold's summed length
                                    // and mapped diameter.
                                    addElement(newAxis2, (long)manifoldSize, manifoldLength, 1, 2, pipe.owner, correctedDirection, (long)eCategory.RMP, (long)eCategory.XsysManifold);

                                }

                                if (dirtTrap)
                                {
                                    // A dirt trap pipe ends at the shared DirtTrapEndNode instead
                                    // of a fresh node.
                                    addElement(newAxis2, diameter, length, newNode, xDesignManagerData.VikingRevitElements.DirtTrapEndNode, pipe.owner, correctedDirection, (long)xDesignManagerData.PipeData.eComponent.Pipe, (long)eCategory.XsysDirtTrap);

                                }
                                else if(selectorValve is null)
                                {
                                    // Ordinary pipe row from its start to the fresh end node; a
                                    // selector-valve pipe has already been written above.
                                    addElement(newAxis2, diameter, length, newNode, endNode, pipe.owner, correctedDirection, (long)xDesignManagerData.PipeData.eComponent.Pipe, (long)eCategory.XsysStraightTee);

                                }

                            }




                        }
                        else
                        {
                            throw new InvalidOperationException("Start node originating from nonexistant end node");

                        }
                    }
                    else
                    {
                        // Fittings and valves pass their own start node; if getConnected used up a
                        // node, such as a pressure reducer, its row and children take the next
                        // global node and the global counter moves forward.
                        int nextUnusedEndNode = pipe.startNode;
                        List<xPipe2> additionalPipes = getConnected(pipe.owner, ref nextUnusedEndNode);
                        if (nextUnusedEndNode != pipe.startNode)
                        {
                            // The setter writes to the table's current row, which is the reducer
                            // row getConnected has just added.
                            xDesignManagerData.table.vikingRevitElements.EndNode = nextNode;
                            if (additionalPipes != null)
                            {
                                additionalPipes.ForEach(p => p.startNode = nextNode);
                            }
                            nextNode++;
                        }
                        if (additionalPipes != null)
                        {
                            nextReturn.AddRange(additionalPipes);
                        }
                    }
                }

                // Moves to the next level of the breadth-first walk; the loop ends when a whole
                // level returns no neighbours.
                returnList = nextReturn;
            }

            return 0;
        }

        /// <summary>
        /// Finds the first table row whose EndNode equals startNode and returns its Direction code,
        /// that code as a string and its stored X/Y/Z vector. If no row matches, Axis is -1 and the
        /// ref values keep what the caller set. EndNode and Direction must hold longs and X/Y/Z
        /// doubles, or the casts throw.
        /// </summary>
        private void getLastDirection(long startNode, ref string last_Axis, out long Axis, ref XYZ last_direction)
        {
            Axis = -1;
            foreach (DataRow row in xDesignManagerData.table.vikingRevitElements.dt.Rows)
            {
                if ((long)row["EndNode"] == startNode)
                {
                    Axis = (long)(row["Direction"]);
                    last_Axis = getDirectionString(Axis);
                    last_direction = new XYZ((double)row["X"], (double)row["Y"], (double)row["Z"]);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the pipe's curve direction, reversed when the connector farthest from the
        /// curve's origin coincides within 0.001 with connection_origin, so the result points along
        /// the pipe away from that connection. A null connection_origin gives the plain curve
        /// direction.
        /// </summary>
        private XYZ getCorrectedElementDirection(Element element, XYZ connection_origin)
        {
            Autodesk.Revit.DB.Location element_location = element.Location;
            XYZ lastOrigin = ((Autodesk.Revit.DB.Line)((Autodesk.Revit.DB.LocationCurve)element_location).Curve).Origin;
            double longest_distance = 0.0;
            Connector lstconnector = null;


            ConnectorSetIterator csi = ((Autodesk.Revit.DB.MEPCurve)element).ConnectorManager.Connectors.ForwardIterator();
            while (csi.MoveNext())
            {
                var elem = ((Connector)csi.Current);
                var distance = lastOrigin.DistanceTo(elem.Origin);
                if (distance > longest_distance)
                {
                    longest_distance = distance;
                    lstconnector = (Connector)csi.Current;
                }
            }

            if (connection_origin == null)
            {
                return ((Autodesk.Revit.DB.Line)((Autodesk.Revit.DB.LocationCurve)element_location).Curve).Direction;
            }

            if (lstconnector.Origin.DistanceTo(connection_origin) < .001)
            {
                return ((Autodesk.Revit.DB.Line)((Autodesk.Revit.DB.LocationCurve)element_location).Curve).Direction.Negate();
            }
            return ((Autodesk.Revit.DB.Line)((Autodesk.Revit.DB.LocationCurve)element_location).Curve).Direction;
        }

        /// <summary>
        /// Turns the codes from getCorrectedDirection back into axis strings; -1, -3 and any other
        /// value give the empty string.
        /// </summary>
        private string getDirectionString(long v)
        {
            switch (v)
            {
                case 4:
                    return "-X";
                case 6:
                    return "+X";
                case 8:
                    return "+Y";
                case 2:
                    return "-Y";
                case 9:
                    return "+Z";
                case 3:
                    return "-Z";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Finds where the trace begins. It walks everything connected to the selected pipe
        /// (prompting for one when none is given) with a node counter of -1, so no rows are
        /// written, then sorts what it found into open ends, containers and manifolds. Exactly one
        /// source is allowed. On success it replaces selectedPipe with the source pipe, sets xyz to
        /// the point where flow enters it and fills the manifold outputs for a manifold source; it
        /// returns 1 when the open end is not a pipe.
        /// </summary>
        private int getFirstPipe(ref Element selectedPipe, out XYZ xyz, out double manifoldLength, out double manifoldDiameter, out List<ElementId> manifoldElements)
        {

            manifoldLength = 0;
            manifoldDiameter = 0;
            manifoldElements = null;
            xyz = null;

            if (selectedPipe is null)
            {
                selectedPipe = get_pipe();

            }
            List<Element> found = new List<Element>();
            List<Element> foundContainer = new List<Element>();
            List<Element> foundManifold = new List<Element>();
            List<ElementId> foundAll = new List<ElementId>();
            int checkValveCount = 0;
            List<xPipe2> returnList = new List<xPipe2>();
            // The selected element is cast to Pipe here, so a non-pipe passed in by a caller
            // throws before the walk.
            xPipe2 xPipeStruct = new xPipe2(xyz, (Pipe)selectedPipe, 1, null);
            returnList.Add(xPipeStruct);
            while (returnList.Count > 0)
            {

                List<xPipe2> nextReturn = new List<xPipe2>();

                foreach (xPipe2 pipe in returnList)
                {
                    // foundAll holds the ids already seen, so an element reached through several
                    // neighbours is classified once.
                    if (foundAll.Contains(pipe.owner.Id))
                    {
                        continue;
                    }
                    found.Add(pipe.owner);
                    foundAll.Add(pipe.owner.Id);

                    int nextUnusedEndNode = -1;
                    List<xPipe2> additionalPipes = getConnected(pipe.owner, ref nextUnusedEndNode);

                    if (additionalPipes != null)
                    {
                        nextReturn.AddRange(additionalPipes);

                    }
                }
                returnList = nextReturn;
            }

            List<ElementId> open = new List<ElementId>();

            foreach (Element e in found)
            {
                if (e.Category.Id.getElementId() == (long)eRevitCategory.Pipe)
                {
                    // A pipe with any unused connector is an open end.
                    if (((Pipe)e).ConnectorManager.UnusedConnectors.Size > 0)
                    {
                        open.Add(e.Id);
                    }
                }
                else if ((e).GetType().Name == "FamilyInstance")
                {
                    try
                    {
                        // Family names decide the role: manifold families, container families
                        // (named manifold-container families and the configured container list)
                        // and 2x1 cabinets are sources and skip the open-connector test, and
                        // shutoff valves are ignored. Check-valve containers are counted for the
                        // message below.
                        string family = ((FamilyInstance)e).Symbol.FamilyName;
                        if (family == "OBNENIA Manifold" || 
                            family == "OBNENIA Manifold Short LF" ||
                            family == "OBNENIA Manifold Short RF")
                        {
                            foundManifold.Add(e);
                            continue;
                        }
                        else if (family.Contains("OXEO") && family.ToUpper().Contains("MANIFOLD"))
                        {
                            foundContainer.Add(e);
                        }
                        else if (configCAA.containerFamilies.ContainsValue(family))
                        {
                            foundContainer.Add(e);
                          
                            if (family.Contains("check valve"))
                            {
                                checkValveCount++;
                            }
                            continue;
                        }
                        else if(family.StartsWith("OBNENIA 2x1 Cabinet"))
                        {
                            foundContainer.Add(e);
                            continue;
                        }
                        else if (family.Contains("OBNENIA OXEO Shutoff Valve"))
                        { 
                            continue; 
                        }


                    }
                    catch { }
                    if (((FamilyInstance)e).MEPModel.ConnectorManager.UnusedConnectors.Size > 0)
                    {
                        open.Add(e.Id);
                    }
                }
                else
                {
                    // Any element that is neither a pipe nor a family instance stops the trace
                    // with the Element: marker.
                    throw new InvalidOperationException("Unknown type:" + (e).GetType().Name + Environment.NewLine
                                            + "Element:" + e.Id.ToString());

                }
            }
            // Example: a container plus one uncapped pipe gives open 1, containers 1, sum 2,
            // rejected by the third test; a fully capped network with no container gives 0 of
            // each, rejected by the second.
            if (open.Count > 1)
            {
                throw new InvalidOperationException("The pipe network has multiple openings! Please cap all open pipe, and connect to a supply.");
            }
            else if (open.Count < 1 && foundContainer.Count == 0 && foundManifold.Count == 0)
            {
                throw new InvalidOperationException("A union or elbow with out a piece of pipe attached was not found.");
            }
            else if ((open.Count + foundManifold.Count + foundContainer.Count) > 1)
            {
                throw new InvalidOperationException("You may only have one container, one manifold, a 2x1 cabinet, or one open pipe as the source.");
            }
            if (foundContainer.Count > 1)
            {
                if (checkValveCount > 0)
                {
                    throw new InvalidOperationException("Multiple containers with a check valve were found." + Environment.NewLine +
                        "If this is a single container system with a connected reserve, please replace the tee after the container with an elbow to extract your pipe network and run hydraulic calculations. Once your calculations are complete, reconnect your reserve with a tee." + Environment.NewLine +
                        "If this is a manifolded multiple container system you have manually drawn, please disconnect the container bank from the system piping and draw a single piece of pipe of a representative size and length where the manifold was previously connected. Leave the end that does not lead to the system disconnected. Complete your calculations with this representative section, then reconnect your actual manifold once your calculations are finalized.");


                }
                throw new InvalidOperationException("Only one container is permitted on a pipe network. Use manifold if you need more then one container.");
            }
            else if (foundManifold.Count > 1)
            {
                throw new InvalidOperationException("Multiple manifolds were detected connected to the pipe network. Only one manifold is permitted on a pipe network.");
            }

            if (foundContainer.Count == 1)
            {
                getFirstPipeConnectedToContainer(foundContainer[0], out selectedPipe, out xyz);
                // For a 2x1 cabinet the pipe on its Clean Agent Out connector must be among the
                // elements found in this walk, otherwise the trace would start outside this
                // network.
                if(((FamilyInstance)foundContainer[0]).Symbol.FamilyName.StartsWith("OBNENIA 2x1 Cabinet"))
                {
                    bool foundClean = false;
                    foreach (Element e in found)
                    {
                        if (e.Id.getElementId() == selectedPipe.Id.getElementId())
                        {
                            foundClean = true;
                            break;
                        }
                    }
                    if(foundClean == false)
                    {
                        throw new Exception("The pipe network is not connected to the 'Clean Agent Out' connector on the 2x1 cabinet. Please connect to the 'Clean Agent Out' connector and trace the pipe network again.");
                    }
                }
            }
            else if (foundManifold.Count == 1)
            {
                getManifoldFirstPipe(foundManifold[0], out selectedPipe, out xyz, out manifoldLength, out manifoldDiameter,out manifoldElements);
            }
            else
            {
                // With an open end as the source, flow enters at that pipe's first unused
                // connector.
                selectedPipe = appInfo.rt.doc.GetElement(open[0]);
                if (selectedPipe.Category.Id.getElementId() != (long)eRevitCategory.Pipe)
                {
                    showNotAPipeError(selectedPipe);
                    return 1;
                }
                ConnectorSetIterator connectorIter = ((Pipe)selectedPipe).ConnectorManager.UnusedConnectors.ForwardIterator();
                connectorIter.MoveNext();
                xyz = ((Connector)connectorIter.Current).Origin;
            }
            return 0;


        }

        /// <summary>
        /// Zooms to the element, logs and shows the message, then calls Zoom.highlightElement again
        /// with the ZoomInfo from the first call.
        /// </summary>
        private void showNotAPipeError(Element e)
        {
            Zoom.ZoomInfo zi = Zoom.highlightElement(appInfo.rt.doc, appInfo.rt.uidoc, e.Id.getElementId(), null, true, true);
            string eventMsg = String.Format(res.Str("First detected element is not a pipe! \nElement:{0}"),
            e.Id.ToString());
            log.warn(log.eApp.rSrvRevit, eventMsg);
            MsgBox.Show(eventMsg, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Zoom.highlightElement(appInfo.rt.doc, appInfo.rt.uidoc, e.Id.getElementId(), zi, true, true);

        }

        /// <summary>
        /// Locates the first system pipe after a manifold and measures the manifold header. It
        /// takes the pipes on the manifold's lowest- and highest-Id connectors, follows the last
        /// one to the final tee, sums the lengths of pipes lying along the header direction, then
        /// searches from the final tee for the first pipe outside the collected manifold elements
        /// and returns it with the point where it meets them. Discovery calls pass -1 as node, so
        /// no rows are written.
        /// </summary>
        private void getManifoldFirstPipe(Element manifold, out Element firstPipe, out XYZ firstPipeXYZ, out double manifoldLength, out double manifoldDiameter,out List<ElementId> manifoldElements)
        {
            // Every connector on the manifold family must be connected before the bank can be
            // walked.
            if (((FamilyInstance)manifold).MEPModel.ConnectorManager.UnusedConnectors.Size > 0)
            {
                throw new InvalidOperationException("Error, manifold container bank is not fully connected!");
            }

            ConnectorSetIterator manifoldConnectors = ((FamilyInstance)manifold).MEPModel.ConnectorManager.Connectors.ForwardIterator();
            Dictionary<string, Connector> references = new Dictionary<string, Connector>
            {
                { "first_reference", null },
                { "last_reference", null },
            };

            // Connector.Id is an int; the smallest and largest ids become the first and last
            // references.
            while (manifoldConnectors.MoveNext())
            {
                Connector connector = (Connector)manifoldConnectors.Current;

                if (references["last_reference"] == null || connector.Id > references["last_reference"].Id)
                {
                    references["last_reference"] = connector;

                }

                if (references["first_reference"] == null || connector.Id < references["first_reference"].Id)
                {
                    references["first_reference"] = connector;

                }
            }

            if (references["first_reference"] == null || references["last_reference"] == null)
            {
                throw new InvalidOperationException("Error, potentially modified container bank family encountered");

            }

            Connector firstPipeConnector = get_next_container_connector(references["first_reference"]);
            Connector lastPipeconnector = get_next_container_connector(references["last_reference"]);

            // Both reference connectors must lead straight onto pipes.
            if (firstPipeConnector == null || lastPipeconnector == null || firstPipeConnector.Owner.GetType().Name != "Pipe" || lastPipeconnector.Owner.GetType().Name != "Pipe")
            {
                throw new InvalidOperationException("Error, erroneous connection between container bank and manifold");
            }

            XYZ direction = ((Autodesk.Revit.DB.Line)((Autodesk.Revit.DB.LocationCurve)firstPipeConnector.Owner.Location).Curve).Direction;
            // The header direction is the first container pipe's direction turned 90 degrees about
            // Z; for container pipes along (1,0,0) it is (0,1,0).
            xManifoldDetails manifoldDetails = new xManifoldDetails(0, 0, new XYZ(direction.Y * -1, direction.X, direction.Z));


            // The walk to the final tee starts from whatever is connected to the far end of the
            // last container pipe.
            Connector nextConnector = ConnectorUtilities.getNextConnector(getOppositeConnector(lastPipeconnector));
            Element firstElementFound = null;
            bool failedTags = false;
            List<ElementId> manifoldElementsTemp = new List<ElementId>();
            manifoldElementsTemp.Add(manifold.Id);
            // A tee ends this walk successfully, crosses and elbows throw, other fittings and
            // accessories are passed through, pipes parallel to the last container pipe are passed
            // through, and anything else or a missing connection ends it without a tee. Every
            // element visited joins the manifold list.
            while (firstElementFound is null && !failedTags)
            {
                if (nextConnector is null)
                {
                    failedTags = true;
                    break;
                }
                else
                {
                    manifoldElementsTemp.Add(nextConnector.Owner.Id);
                }

                if (nextConnector.Owner.GetType().Name == "FamilyInstance")
                {
                    if(nextConnector.Owner.Category.Id.getElementId() == (long)BuiltInCategory.OST_PipeFitting)
                    {
                        
                        PartType partType = ((MechanicalFitting)((FamilyInstance)nextConnector.Owner).MEPModel).PartType;
                        if (partType == PartType.Tee)
                        {
                            firstElementFound = nextConnector.Owner;
                        }
                        else if (partType == PartType.Cross)
                        {
                            failedTags = true;
                            throw new InvalidOperationException("Error, cross found during manifold seeking. Crosses are not allowed!");
                        }
                        else if (partType == PartType.Elbow)
                        {
                            failedTags = true;
                            throw new InvalidOperationException("Error, elbow found before final manifold tee!");
                        }
                        else
                        {
                            nextConnector = ConnectorUtilities.getNextConnector(getOppositeConnector(nextConnector));
                        }
                    } 
                    else
                    {
                        nextConnector = ConnectorUtilities.getNextConnector(getOppositeConnector(nextConnector));
                    }

                }
                else if (nextConnector.Owner.Category.Id.getElementId() == (long)eRevitCategory.Pipe)
                {
                    XYZ foundDirection = ((Autodesk.Revit.DB.Line)((Autodesk.Revit.DB.LocationCurve)nextConnector.Owner.Location).Curve).Direction;
                    XYZ containerDirection = ((Autodesk.Revit.DB.Line)((Autodesk.Revit.DB.LocationCurve)lastPipeconnector.Owner.Location).Curve).Direction;


                    if (foundDirection.IsAlmostEqualTo(containerDirection, .001) || foundDirection.IsAlmostEqualTo(containerDirection.Negate(), .001))
                    {
                        nextConnector = ConnectorUtilities.getNextConnector(getOppositeConnector(nextConnector));
                    }
                    else
                    {
                        failedTags = true;
                    }

                }
                else
                {
                    failedTags = true;
                }
            }

            if (firstElementFound is null)
            {
                throw new InvalidOperationException("Error, final manifold tee was not found!");
            }
            manifoldElementsTemp.Add(firstElementFound.Id);
            manifoldElementsTemp.Add(lastPipeconnector.Owner.Id);
            List<xPipe2> returnList = new List<xPipe2>();
            xPipe2 xPipeStruct = new xPipe2(null, (Pipe)firstPipeConnector.Owner, 1, null);
            returnList.Add(xPipeStruct);
            // Breadth-first walk from the first container pipe over everything not yet in the
            // manifold list, adding each element to it. Pipes along the header direction, in
            // either sense, add their getLength to the manifold length, and the first such pipe
            // fixes the manifold diameter.
            while (returnList.Count > 0)
            {

                List<xPipe2> nextReturn = new List<xPipe2>();

                foreach (xPipe2 pipe in returnList)
                {
                    Element e = pipe.owner;
                    if (!manifoldElementsTemp.Contains(e.Id))
                    {
                        manifoldElementsTemp.Add(e.Id);
                        int nextUnusedEndNode = -1;
                        List<xPipe2> connected = getConnected(e, ref nextUnusedEndNode);
                        if (connected != null)
                        {
                            nextReturn.AddRange(connected);
                        }
                        if (e.GetType().Name == "Pipe")
                        {
                            if (((Autodesk.Revit.DB.Line)((Autodesk.Revit.DB.LocationCurve)e.Location).Curve).Direction.IsAlmostEqualTo(manifoldDetails.direction, .001)
                                    || (((Autodesk.Revit.DB.Line)((Autodesk.Revit.DB.LocationCurve)e.Location).Curve).Direction.Negate()).IsAlmostEqualTo(manifoldDetails.direction, .001))
                            {
                                if (manifoldDetails.size == 0)
                                {
                                    double p_size = pipe.owner.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();
                                    manifoldDetails.size = p_size;
                                }
                                manifoldDetails.length += getLength((Pipe)e);
                            }
                        }



                    }
                }

                returnList = nextReturn;
            }



            // Second walk from the final tee, which is already in the list but allowed through
            // once by firstPass; since the manifold side is now all in the list, the first pipe
            // reached is the system's start pipe.
            returnList = new List<xPipe2>();
            xPipeStruct = new xPipe2(null, firstElementFound, 1, null);
            returnList.Add(xPipeStruct);
            bool firstPass = true;
            Element firstpipe = null;
            while (returnList.Count > 0 && firstpipe == null)
            {

                List<xPipe2> nextReturn = new List<xPipe2>();

                foreach (xPipe2 pipe in returnList)
                {
                    Element e = pipe.owner;
                    bool isFirstElement = e.Id.getElementId() == firstElementFound.Id.getElementId() && firstPass;
                    if (!manifoldElementsTemp.Contains(e.Id) || isFirstElement)
                    {
                        if (isFirstElement)
                        {
                            firstPass = false;
                        }
                        else
                        {
                            manifoldElementsTemp.Add(e.Id);
                        }

                        if (e.GetType().Name == "Pipe")
                        {
                            firstpipe = e;
                            // break only leaves the foreach; the while condition then sees
                            // firstpipe set.
                            break;
                        }
                        int nextUnusedEndNode = -1;
                        List<xPipe2> connected = getConnected(e, ref nextUnusedEndNode);
                        if (connected != null)
                        {
                            nextReturn.AddRange(connected);
                        }

                    }
                }

                if (firstpipe != null)
                {
                    returnList = new List<xPipe2>();
                }
                else
                {
                    returnList = nextReturn;
                }

            }

            if (firstpipe == null)
            {
                throw new InvalidOperationException("Unable to find system start pipe after manifold!");
            }


            // The start point is the origin of the start pipe's connector whose neighbour belongs
            // to the manifold list; xyz stays null and the method throws when there is none.
            manifoldConnectors = ((Autodesk.Revit.DB.MEPCurve)firstpipe).ConnectorManager.Connectors.ForwardIterator();
            XYZ xyz = null;

            while (manifoldConnectors.MoveNext())
            {

                Connector myConnector = (Connector)manifoldConnectors.Current;
                Connector otherConnector = ConnectorUtilities.getNextConnector(myConnector);
                if (manifoldElementsTemp.Contains(otherConnector.Owner.Id))
                {
                    xyz = myConnector.Origin;
                }

            }
            firstPipe = firstpipe;
            firstPipeXYZ = xyz;
            manifoldLength = manifoldDetails.length;
            // The length stays in model feet for traceSystem's manifold row, where addElement
            // converts it; only the diameter is mapped with mapFToMM here.
            manifoldDiameter = convertMetricImperialCAA.mapFToMM(manifoldDetails.size);
            manifoldElements = manifoldElementsTemp;
            if (xyz == null)
            {
                throw new InvalidOperationException("Unable to find first pipe connected to the container.");
            }


        }
       


        /// <summary>
        /// Returns the pipe on a container's first connector: that connector's owner is the
        /// container, so it steps to the linked connector, and if that is on a fitting it scans the
        /// fitting's linked connectors for the first pipe. Throws when no pipe is found, after
        /// logging the container id, type and category.
        /// </summary>
        private void replaceTeeWithElbowContainer(Element element, out Element firstPipe, out XYZ firstPipeXYZ)
        {

           
            ConnectorSetIterator containerConnector = ((FamilyInstance)element).MEPModel.ConnectorManager.Connectors.ForwardIterator();
            containerConnector.MoveNext();
            Connector previousContainerConnecter = (Connector)containerConnector.Current;
            log.info(log.eApp.rSrvRevit, "getFirstPipeConnectedToContainer id: " + element.Id + " type:" + previousContainerConnecter.Owner.GetType().Name + " category:" + previousContainerConnecter.Owner.Category.Name);


            if (previousContainerConnecter.Owner.Category.Id.getElementId() != (long)eRevitCategory.Pipe)
            {
                previousContainerConnecter = ConnectorUtilities.getNextConnector(previousContainerConnecter);
            }

            if (previousContainerConnecter.Owner.Category.Id.getElementId() == (long)eRevitCategory.Pipe)
            {
                firstPipeXYZ = previousContainerConnecter.Origin;
                firstPipe = previousContainerConnecter.Owner;
                return;
            }
            else
            {
                ConnectorSetIterator iter = ((FamilyInstance)previousContainerConnecter.Owner).MEPModel.ConnectorManager.Connectors.ForwardIterator();
                while (iter.MoveNext())
                {
                    ConnectorSetIterator iter2 = ((Connector)iter.Current).AllRefs.ForwardIterator();
                    while (iter2.MoveNext())
                    {
                        previousContainerConnecter = (Connector)iter2.Current;
                        if (previousContainerConnecter.Owner.Category.Id.getElementId() == (long)eRevitCategory.Pipe)
                        {
                            firstPipeXYZ = previousContainerConnecter.Origin;
                            firstPipe = previousContainerConnecter.Owner;
                            return;
                        }
                    }
                }
            }
            firstPipeXYZ = null;
            firstPipe = null;
            throw new InvalidOperationException("Unable to find first pipe connected to the container.");
        }
        /// <summary>
        /// Returns the first pipe leaving a container or 2x1 cabinet and the point where it
        /// connects. A cabinet uses its connector described "Clean Agent Out", other containers
        /// their first connector. From there the linked connector is taken; a pipe owner is
        /// returned directly, and for a fitting the first pipe linked to any of its connectors is
        /// returned.
        /// </summary>
        private void getFirstPipeConnectedToContainer(Element element, out Element firstPipe, out XYZ firstPipeXYZ)
        {
            string type = ((FamilyInstance)element).Symbol.FamilyName;
            ConnectorSetIterator containerConnector = null;
            Connector previousContainerOrCabinetConnecter = null;
            if(type.StartsWith("OBNENIA 2x1 Cabinet"))
            {
                containerConnector = ((FamilyInstance)element).MEPModel.ConnectorManager.Connectors.ForwardIterator();
                containerConnector.MoveNext();
                previousContainerOrCabinetConnecter = (Connector)containerConnector.Current;
                // The cabinet family must provide a connector with this description; the loop has
                // no other exit.
                while (previousContainerOrCabinetConnecter.Description != "Clean Agent Out")
                {
                    containerConnector.MoveNext();
                    previousContainerOrCabinetConnecter = (Connector)containerConnector.Current;
                }
            }
            else
            {
                containerConnector = ((FamilyInstance)element).MEPModel.ConnectorManager.Connectors.ForwardIterator();
                containerConnector.MoveNext();
                previousContainerOrCabinetConnecter = (Connector)containerConnector.Current;
            }

            if (previousContainerOrCabinetConnecter.Owner.Category.Id.getElementId() != (long)eRevitCategory.Pipe)
            {
                previousContainerOrCabinetConnecter = ConnectorUtilities.getNextConnector(previousContainerOrCabinetConnecter);
            }
            // An unconnected Clean Agent Out connector leaves null here and is reported with its
            // own message.
            if(type.StartsWith("OBNENIA 2x1 Cabinet") && previousContainerOrCabinetConnecter is null)
            {
                throw new Exception("The pipe network is not connected to the 'Clean Agent Out' connector on the 2x1 cabinet. Please connect to the 'Clean Agent Out' connector and trace the pipe network again.");
            }
            // A null or failing owner read here is rethrown as a general Exception, which
            // tracePipeNetwork reports with return code 2.
            try
            {
                if (previousContainerOrCabinetConnecter.Owner.Category.Id.getElementId() == (long)eRevitCategory.Pipe)
                {
                    firstPipeXYZ = previousContainerOrCabinetConnecter.Origin;
                    firstPipe = previousContainerOrCabinetConnecter.Owner;
                    return;
                }
            }
            catch
            {
                throw new Exception("The first pipe connected to the container or cabinet could not be determined. Please make sure that the pipe network supply is a clean agent container, or a 2x1 cabinet");
            }
            ConnectorSetIterator iter = ((FamilyInstance)previousContainerOrCabinetConnecter.Owner).MEPModel.ConnectorManager.Connectors.ForwardIterator();
            while (iter.MoveNext())
            {
                ConnectorSetIterator iter2 = ((Connector)iter.Current).AllRefs.ForwardIterator();
                while (iter2.MoveNext())
                {
                    previousContainerOrCabinetConnecter = (Connector)iter2.Current;
                    if (previousContainerOrCabinetConnecter.Owner.Category.Id.getElementId() == (long)eRevitCategory.Pipe)
                    {
                        firstPipeXYZ = previousContainerOrCabinetConnecter.Origin;
                        firstPipe = previousContainerOrCabinetConnecter.Owner;
                        return;
                    }
                }
            }
            firstPipeXYZ = null;
            firstPipe = null;
            throw new InvalidOperationException("Unable to find first pipe connected to the container.");
        }




        /// <summary>
        /// Runs the two phases in order: getFirstPipe chooses the source pipe and entry point, then
        /// traceSystem writes the rows. A nonzero result from either is returned unchanged;
        /// otherwise the result is whatever checkForBullTee reports for the finished table.
        /// </summary>
        private int tracePipe(Element aPipe)
        {
            Element selectedPipe = aPipe;
            XYZ xyz;
            
            double manifoldLength, manifoldDiameter;
            List<ElementId> manifoldElements;
            int returnInt = getFirstPipe(ref selectedPipe, out xyz,out manifoldLength,out manifoldDiameter,out manifoldElements);
            if(returnInt != 0)
            {
                return returnInt;
            }
            returnInt = traceSystem((Pipe)selectedPipe, xyz,1,null, manifoldLength, manifoldDiameter,manifoldElements);
            if (returnInt != 0)
            {
                return returnInt;
            }
            return xDesignManagerData.table.vikingRevitElements.checkForBullTee();
        }

        /// <summary>
        /// Returns tracePipe's result, 1 after showing an InvalidOperationException, or 2 after
        /// showing any other exception.
        /// </summary>
        public int tracePipeNetwork(Element aPipe, bool bUpdating)
        {
            try
            {
                return tracePipe(aPipe);
            }
            catch (InvalidOperationException e)
            {
                // Messages built with an "Element:" marker show only the text before it; "Unknown
                // type:Duct\nElement:123" shows "Unknown type:Duct\n".
                string[] q = e.Message.Split(new string[] { "Element:" }, StringSplitOptions.RemoveEmptyEntries);
                if (q.Length > 1)
                {
                    MsgBox.Show(q[0], MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 1;
                }
                MsgBox.Show(e.Message, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }
            catch (Exception e)
            {
                MsgBox.Show(e.Message, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 2;

            }
        }

        /// <summary>
        /// Returns the owner of the first connector linked to the given one that belongs to another
        /// element and is itself connected; references that throw are skipped and null is returned
        /// when none qualifies.
        /// </summary>
        private Element getPipeConnectedToElement(Connector connector)
        {
            ConnectorSetIterator connectorsIter = connector.AllRefs.ForwardIterator();
            while (connectorsIter.MoveNext())
            {
                try
                {
                    var a_ref = (Connector)connectorsIter.Current;
                    if (connector.Owner.Id.Equals(a_ref.Owner.Id))
                    {
                        continue;
                    }
                    if (a_ref.IsConnected)
                    {

                        return a_ref.Owner;
                    }

                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Selection filter for get_pipe: AllowElement accepts only non-null elements whose
        /// category is Pipe, and AllowReference always returns false.
        /// </summary>
        private class PipePickFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (e is null)
                {
                    return false;
                }
                if (e.Category is null)
                {
                    return false;
                }
                if (e.Category.Id.getElementId() == (long)eRevitCategory.Pipe)
                {
                    return true;
                }


                return false;
            }

            public bool AllowReference(Autodesk.Revit.DB.Reference r, XYZ p)
            {
                return false;
            }
        }

    }

}
