/*
 * Connects sprinklers to a pipe by placing a tee or tap on the pipe for each sprinkler and
 * attaching the sprinkler's connector to it. Execute keeps asking the user for a rectangle of
 * unconnected sprinklers and then a pipe, and runs each batch in its own transaction, which
 * commits only when the batch reports full success. For each sprinkler, ConnectSprinklers finds
 * the matching point on the pipe, keeps it only if it lies inside the pipe, and handles the points
 * in order of distance along the pipe. The private ConnectSprinkler turns the sprinkler toward the
 * pipe and builds the fitting with a short temporary branch pipe. It then moves the sprinkler
 * connector onto the fitting's free connector.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB.Plumbing;
using System.Linq;

using System.Windows.Forms;

using BelsaVia;
using FenmeRia;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Parameter = Autodesk.Revit.DB.Parameter;
using ConnectorUtilities = FenmeRia.ConnectorUtilities;


namespace ZaldeTia.UtilitiesLibrary.xSprinkler2Tee
{
    public class Sprinkler2Tee
    {
        /// <summary>
        /// The loop ends only through exceptions. A cancel during either pick raises
        /// OperationCanceledException and returns Succeeded. An exception while connecting copies
        /// its text into message, rolls back that batch and returns Failed. Batches committed
        /// earlier stay in the model.
        /// </summary>
        public static Result Execute
        (
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            var doc = uidoc.Document;

            try
            {
                while (true)
                {

                    IList<Element> sprinklers = RevitUtilsNameSpace.PickUtils.PickUnconnectedSprinklersRectangle(uidoc);
                    if (sprinklers.Count == 0)
                    {
                        new utilsNameSpace.msgBox(ZenbeRel.res.Str("No sprinklers were found within the selection. Please drag a rectangle to select the sprinklers you would like to connect."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // An empty rectangle restarts picking without asking for a pipe.
                        continue;
                    }
                    Element pipe = RevitUtilsNameSpace.PickUtils.PickPipe(uidoc);

                    // The picked element is cast straight to Pipe.
                    Pipe pipe_v = (Pipe)pipe;
                    Transaction transaction = new Transaction(doc, "Spk2Tee");
                    transaction.Start();
                    try
                    {
                        // A false result rolls back the whole batch, so a single failed sprinkler
                        // undoes every fitting and rotation made for that batch.
                        if (ConnectSprinklers(doc, sprinklers, pipe_v))
                            transaction.Commit();
                        else
                            transaction.RollBack();
                    }
                    catch (Exception e)
                    {
                        message = e.Message;
                        transaction.RollBack();
                        return Result.Failed;
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Succeeded;
            }
        }

        /// <summary>
        /// The three dictionaries are keyed by sprinkler id and filled only for sprinklers whose
        /// tee point passes IsTeeOriginOnPipe. The others are dropped silently and count as neither
        /// success nor failure. pipe_attr is built once, before any break, so all projections are
        /// measured from the original pipe origin.
        /// </summary>
        public static bool ConnectSprinklers(Document doc, IList<Element> sprinklers, Pipe pipe)
        {
            Dictionary<ElementId, XYZ> tee_origins = new Dictionary<ElementId, XYZ>();
            Dictionary<ElementId, XYZ> spk_origins = new Dictionary<ElementId, XYZ>();
            Dictionary<ElementId, double> spk_projections = new Dictionary<ElementId, double>(); // Distance from pipe origin in pipe direction

            RevitUtilsNameSpace.PipeUtils.PipeAttributes pipe_attr = new RevitUtilsNameSpace.PipeUtils.PipeAttributes(pipe);

            bool needs_taps = false;
            // The foreach casts every picked element to FamilyInstance.
            foreach (FamilyInstance sprinkler in sprinklers)
            {
                XYZ real_spk_location = GetSprinklerOrigin(sprinkler);
                XYZ tee_origin = GetTeeOrigin(pipe_attr, real_spk_location);
                if (IsTeeOriginOnPipe(pipe_attr, tee_origin))
                {
                    tee_origins[sprinkler.Id] = tee_origin;
                    spk_origins[sprinkler.Id] = real_spk_location;
                    spk_projections[sprinkler.Id] = GetPipeProjection(pipe_attr, tee_origin);
                }
            }

            // Sort projections in distances in pipe direction
            var ordered_spk_projections = spk_projections.OrderBy(entry => entry.Value);

            // Fetch pipe length (this assumes the length stays constant, which is true here).
            double pipe_length = ((LocationCurve)pipe.Location).Curve.ApproximateLength;

            // Create Tees and connect them (order by ascending projection, from simplest to hardest case to implement)
            foreach (KeyValuePair<ElementId, double> entry in ordered_spk_projections)
            {
                // This second range test uses the curve length read above. Entries that fail it
                // are skipped without marking the batch as failed.
                if (entry.Value < 0 || entry.Value > pipe_length)
                    continue;
                FamilyInstance sprinkler = (FamilyInstance)doc.GetElement(entry.Key);
                if (!ConnectSprinkler(doc, sprinkler, pipe, pipe_attr, tee_origins[entry.Key], spk_origins[entry.Key]))
                    needs_taps = true;
            }
            // One failed connection is enough to show the warning and return false, which makes
            // Execute roll back the batch.
            if (needs_taps)
            {
                new utilsNameSpace.msgBox(ZenbeRel.res.Str("Some taps could not be created. \nThis has likely occurred between two sloped pipes, changing the tap family Part Type to Spud - Adjustable should allow this connection to be made."), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        // Computes the intersection between the pipe and the line going through the sprinkler vertically or horizontally (depending on the sprinkler type)
        public static XYZ GetTeeOrigin(Pipe pipe, FamilyInstance sprinkler)
        {
            // Builds a fresh PipeAttributes on every call and measures from the sprinkler's
            // connector origin. It returns null for a vertical pipe or when no intersection
            // exists.
            return GetTeeOrigin(new RevitUtilsNameSpace.PipeUtils.PipeAttributes(pipe), GetSprinklerOrigin(sprinkler));
        }

        /// <summary>
        /// This public overload derives the sprinkler origin itself. The tee_origin passed in is
        /// still checked against the pipe inside.
        /// </summary>
        public static bool ConnectSprinkler(Document doc, FamilyInstance sprinkler, Pipe pipe, XYZ tee_origin)
        {
            RevitUtilsNameSpace.PipeUtils.PipeAttributes pipe_attr = new RevitUtilsNameSpace.PipeUtils.PipeAttributes(pipe);
            return ConnectSprinkler(doc, sprinkler, pipe, pipe_attr, tee_origin, GetSprinklerOrigin(sprinkler));
        }

        /// <summary>
        /// The lookup falls back to any PipingSystemType in the document, so this returns false
        /// only when the document contains none.
        /// </summary>
        public static bool CanCreateConnectionPipe(Document doc, Pipe pipe)
        {
            return GetValidPipingSystemTypeId(doc, pipe) != null;
        }

        /// <summary>
        /// Measures from the sprinkler's connector origin, not from the instance's location point.
        /// </summary>
        private static XYZ GetSprinklerOrigin(FamilyInstance sprinkler)
        {
            return FenmeRia.ConnectorUtilities.getSprinklerConnectorOrigin(sprinkler);
        }

        /// <summary>
        /// Works in two steps. First it finds the tee point in plan, in a horizontal plane at the
        /// pipe origin's height. Then it lifts that point vertically back onto the pipe, which may
        /// be sloped.
        /// </summary>
        private static XYZ GetTeeOrigin(RevitUtilsNameSpace.PipeUtils.PipeAttributes pipe_attr, XYZ real_spk_location)
        {
            // Removes the vertical part of the pipe direction. For example, (0.6, 0, 0.8) becomes
            // (0.6, 0, 0) with length 0.6. A vertical pipe (0, 0, 1) gives zero length and so
            // returns null.
            XYZ ray_dir = pipe_attr.pipe_direction.Subtract(new XYZ(0, 0, pipe_attr.pipe_direction.Z));
            if (ray_dir.GetLength() < 0.0001)
                return null;
            // The sprinkler is moved down or up to the pipe origin's height so that both lines lie
            // in the same horizontal plane.
            XYZ spk_loc = new XYZ(real_spk_location.X, real_spk_location.Y, pipe_attr.pipe_origin.Z);

            XYZ inter = RevitUtilsNameSpace.LineUtils.getIntersect(pipe_attr.pipe_origin, ray_dir, spk_loc, pipe_attr.flat_inter_flip);
            if (inter == null)
                return null;
            // Intersects the real pipe line with the vertical line through the plan point. This
            // gives the spot on a sloped pipe directly above or below it.
            return RevitUtilsNameSpace.LineUtils.getIntersect(pipe_attr.pipe_origin, pipe_attr.pipe_direction, inter, new XYZ(0, 0, 1));
        }

        private static bool IsTeeOriginOnPipe(RevitUtilsNameSpace.PipeUtils.PipeAttributes pipe_attr, XYZ tee_origin)
        {
            if (tee_origin == null)
                return false;
            double projection = GetPipeProjection(pipe_attr, tee_origin);
            double epsilon1024 = 1.0 / 1024; // 1/1024 ~= 0.0009765625

            // Checks if tee_origin is on the same line as the pipe
            if (pipe_attr.pipe_origin.Add(pipe_attr.pipe_direction.Multiply(projection)).DistanceTo(tee_origin) > epsilon1024)
                return false;
            // The point must also lie strictly inside the pipe, away from both ends. For example,
            // with old_length 10, a projection of 5 passes, while 0 or 9.9995 fails.
            return projection > epsilon1024 && projection < pipe_attr.old_length - epsilon1024;
        }

        /// <summary>
        /// Takes the dot product of the offset from the pipe origin with the pipe direction. For
        /// example, origin (0,0,0), direction (1,0,0) and point (4,2,0) give 4.
        /// </summary>
        private static double GetPipeProjection(RevitUtilsNameSpace.PipeUtils.PipeAttributes pipe_attr, XYZ point)
        {
            return point.Subtract(pipe_attr.pipe_origin).DotProduct(pipe_attr.pipe_direction);
        }

        /// <summary>
        /// The guards at the top return false before anything in the model changes. Later steps
        /// rotate the sprinkler before the fitting is created, so if fitting creation then fails,
        /// those rotations stay until the caller rolls back.
        /// </summary>
        private static bool ConnectSprinkler(Document doc, FamilyInstance sprinkler, Pipe pipe, RevitUtilsNameSpace.PipeUtils.PipeAttributes pipe_attr, XYZ tee_origin, XYZ spk_origin)
        {
            if (tee_origin == null)
                return false;

            if (!IsTeeOriginOnPipe(pipe_attr, tee_origin))
                return false;

            if (!HasValidPipingSystemType(doc, pipe))
                return false;

            Connector spk_connector = FenmeRia.ConnectorUtilities.getSprinklerConnector(sprinkler);
            if (spk_connector == null)
                return false;

            // An id value of -1 means the pipe has no level, so the new pipe uses the sprinkler's
            // level instead.
            ElementId level_id = pipe.LevelId;
            if (GetElementId.getElementId(level_id) == -1)
                level_id = sprinkler.LevelId;

            bool isHorizontal = FenmeRia.ConnectorUtilities.isHorizontal(sprinkler);
            bool isSprinklerDefaultOrientation = FenmeRia.ConnectorUtilities.isSprinklerDefaultOrientation(sprinkler);
            XYZ tap_direction;
            FamilyInstance tee_tap;

            // Flat tap case: rotate and recompute connector
            if (Math.Abs(pipe_attr.angle) > 0 && !isHorizontal && isSprinklerDefaultOrientation) // This rotation should only be done for the stock sprinklers and not the custom ones.
            {
                // The line passing through the origin of the connector
                Line axis_connector = Line.CreateBound(tee_origin, tee_origin.Add(pipe_attr.flat_inter_flip * 10));


                // Rotate the connector toward the pipe
                ElementTransformUtils.RotateElement(doc, sprinkler.Id, axis_connector, pipe_attr.angle);
                // Rotating the sprinkler moves its connector, so the connector is read again
                // before its radius or coordinate system is used.
                spk_connector = FenmeRia.ConnectorUtilities.getSprinklerConnector(sprinkler);
            }

            // Horizontal sprinkler with flat tee: recompute direction in which to create the tee
            if (isHorizontal)
            {
                // The tap points along flat_inter_flip on the sprinkler's side of the pipe. For
                // example, with flat_inter_flip (0,1,0) and a plan offset of (1,-3,0), the dot
                // product is -3, so tap_direction is (0,-1,0) and the connector should face
                // (0,1,0).
                double deltaX = spk_origin.X - tee_origin.X;
                double deltaY = spk_origin.Y - tee_origin.Y;
                tap_direction = new XYZ(deltaX, deltaY, 0).DotProduct(pipe_attr.flat_inter_flip) >= 0 ? pipe_attr.flat_inter_flip.Normalize() : pipe_attr.flat_inter_flip.Negate().Normalize();
                XYZ tap_basisZ = tap_direction.Negate();

                XYZ spk_basisZ = spk_connector.CoordinateSystem.BasisZ;
                if (!spk_basisZ.IsAlmostEqualTo(tap_basisZ, 0.001))
                    RotateSprinkler(doc, sprinkler, spk_basisZ, tap_basisZ);
                spk_connector = FenmeRia.ConnectorUtilities.getSprinklerConnector(sprinkler);
            }
            else if (!isSprinklerDefaultOrientation)
            {
                // For this case, a sprinkler 2 above the tee point gives deltaZ = 2. The tap then
                // points up (0,0,1) and the connector is turned to face down (0,0,-1), toward the
                // pipe.
                double deltaZ = spk_origin.Z - tee_origin.Z;
                tap_direction = deltaZ > 0 ? new XYZ(0, 0, 1) : new XYZ(0, 0, -1);
                XYZ target_spk_basisZ = deltaZ > 0 ? new XYZ(0, 0, -1) : new XYZ(0, 0, 1);

                XYZ spk_basisZ = spk_connector.CoordinateSystem.BasisZ;
                if (!spk_basisZ.IsAlmostEqualTo(target_spk_basisZ, 0.001))
                    RotateSprinkler(doc, sprinkler, spk_basisZ, target_spk_basisZ);

                // After the vertical alignment, a sloped pipe needs a further turn by the pipe
                // angle about a line through the tee point along flat_inter_flip.
                if (Math.Abs(pipe_attr.angle) > 0)
                {
                    Line axis_connector = Line.CreateBound(tee_origin, tee_origin.Add(pipe_attr.flat_inter_flip * 10));


                    // Rotate the connector toward the pipe
                    ElementTransformUtils.RotateElement(doc, sprinkler.Id, axis_connector, pipe_attr.angle);
                }
                spk_connector = FenmeRia.ConnectorUtilities.getSprinklerConnector(sprinkler);
            }
            else
            {
                // For a default-oriented sprinkler, the tap runs opposite the connector's own Z
                // axis.
                tap_direction = spk_connector.CoordinateSystem.BasisZ.Negate();
            }

            // Errors from tap creation are logged and turned into false, which leads to the batch
            // warning and rollback. Errors from tee creation are not caught here and reach
            // Execute, which returns Failed.
            if (pipe_attr.use_taps)
            {
                try
                {
                    // The branch diameter is twice the sprinkler connector radius, so the fitting
                    // outlet matches the sprinkler's size.
                    tee_tap = CreateTapAtPoint(doc, pipe, level_id, tee_origin, tap_direction, spk_connector.Radius * 2);
                }
                catch (Exception e)
                {
                    log.fatal(log.eApp.autoSPRK, "Sprinkler2Tee exception: " + e.Message, true);
                    return false;
                }
            }
            else
            {
                tee_tap = CreateTeeAtPoint(doc, pipe, level_id, tee_origin, tap_direction, spk_connector.Radius * 2);
            }
            if (tee_tap == null)
                return false;

            // Find available connector for the sprinkler
            Connector tap_spk_connector = null;
            // If several connectors are not logical connectors, the last one the iterator yields
            // is kept.
            for (ConnectorSetIterator iterator = FenmeRia.ConnectorUtilities.getConnectorSetIterator(tee_tap, true); iterator.MoveNext();)
            {
                Connector con = (Connector)iterator.Current;
                if (!FenmeRia.ConnectorUtilities.checkIfLogicalConnector(con)) //The other connector to the sprinkler is the logical connector and we don't need it.
                    tap_spk_connector = con;
            }
            if (tap_spk_connector == null)
                return false;

            // Move sprinkler connector to new Tee
            FenmeRia.ConnectorUtilities.moveAndConnectConnector(doc, tap_spk_connector, spk_connector, true);

            // Success is reported once the move is requested. No further check of the connection
            // is made here.
            return true;
        }

        /// <summary>
        /// Rotates about an axis through the sprinkler's location point, by the angle between the
        /// two bases. For example, current (1,0,0) and target (0,1,0) give cross (0,0,1), q = 1 and
        /// p = 0, so the sprinkler turns π/2 about Z.
        /// </summary>
        private static void RotateSprinkler(Document doc, FamilyInstance sprinkler, XYZ current_basisZ, XYZ target_basisZ)
        {
            XYZ cross = current_basisZ.CrossProduct(target_basisZ);
            double q = cross.GetLength();
            // Near-parallel bases give a zero-length cross product and no usable axis, so nothing
            // is rotated. Exactly opposite bases also land here and are turned half a circle
            // about an axis perpendicular to the current basis.
            if (q <= 0.0001)
            {
                if (current_basisZ.DotProduct(target_basisZ) >= 0)
                    return;
                cross = Math.Abs(current_basisZ.Z) < 0.9
                    ? current_basisZ.CrossProduct(XYZ.BasisZ).CrossProduct(current_basisZ)
                    : current_basisZ.CrossProduct(XYZ.BasisX);
                q = 0;
            }
            // Atan2 of the cross-product length and the dot product gives the unsigned angle
            // between the bases in 0..π. The fallback case with q = 0 and p = -1 gives π.
            double p = current_basisZ.DotProduct(target_basisZ);
            double angle = Math.Atan2(q, p);
            XYZ axis_dir = cross.Normalize();
            XYZ sprk_loc = ((LocationPoint)sprinkler.Location).Point;
            Line axis = Line.CreateBound(sprk_loc, sprk_loc.Add(axis_dir * 10));
            ElementTransformUtils.RotateElement(doc, sprinkler.Id, axis, angle);
        }

        private static bool HasValidPipingSystemType(Document doc, Pipe pipe)
        {
            return GetValidPipingSystemTypeId(doc, pipe) != null;
        }

        private static ElementId GetValidPipingSystemTypeId(Document doc, Pipe pipe)
        {
            // The system type is looked up in order: the pipe's MEP system type, then the pipe's
            // system type parameter, then the first PipingSystemType the collector finds. Each
            // earlier source is used only if it points to a PipingSystemType.
            if (pipe.MEPSystem != null)
            {
                ElementId mep_system_type_id = pipe.MEPSystem.GetTypeId();
                if (IsPipingSystemTypeId(doc, mep_system_type_id))
                    return mep_system_type_id;
            }

            Parameter mep_system_type_param = pipe.get_Parameter(BuiltInParameter.RBS_SYSTEM_TYPE_PARAM);
            if (mep_system_type_param != null)
            {
                ElementId param_system_type_id = mep_system_type_param.AsElementId();
                if (IsPipingSystemTypeId(doc, param_system_type_id))
                    return param_system_type_id;
            }

            // This fallback can return a piping system type unrelated to the pipe's own system.
            Element piping_system_type = new FilteredElementCollector(doc)
                .OfClass(typeof(PipingSystemType))
                .FirstElement();
            if (piping_system_type != null)
                return piping_system_type.Id;

            return null;
        }

        private static bool IsPipingSystemTypeId(Document doc, ElementId system_type_id)
        {
            // A null id or a negative id value, such as -1, is rejected before any lookup.
            if (system_type_id == null || GetElementId.getElementId(system_type_id) < 0)
                return false;
            return doc.GetElement(system_type_id) is PipingSystemType;
        }

        // Create tee at point
        private static FamilyInstance CreateTeeAtPoint(Document doc, Pipe pipe, ElementId level_id, XYZ break_xyz, XYZ sp_dir, double sp_diam)
        {
            // Returns null without changing the model when no system type is found.
            ElementId pipe_system_type_id = GetValidPipingSystemTypeId(doc, pipe);
            if (pipe_system_type_id == null)
                return null;

            // Splits the pipe at the tee point. The returned id is the second segment, which is
            // passed to createTee together with the original pipe and the temporary branch.
            ElementId break_id = PlumbingUtils.BreakCurve(doc, pipe.Id, break_xyz);
            // Creates the temporary branch 5 units long, in Revit's internal feet, running from
            // the tee point along the sprinkler direction. The fitting needs this branch to form
            // its third leg.
            Pipe temp_pipe = Pipe.Create(
                                doc,
                                pipe_system_type_id,
                                pipe.PipeType.Id,
                                level_id,
                                break_xyz,
                            break_xyz.Add(sp_dir.Multiply(5)));

            temp_pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(sp_diam);

            FamilyInstance tee_tap = RevitUtilsNameSpace.FittingUtils.createTee(doc, pipe, (Pipe)doc.GetElement(break_id), temp_pipe);

            // If a transition or flange follows the tee on the branch side, that fitting is
            // returned instead, so the sprinkler attaches to it. This scan must run before the
            // branch is deleted.
            foreach (Connector conn in FenmeRia.ConnectorUtilities.getAllNextElementConnectors(temp_pipe))
            {
                if (RevitUtilsNameSpace.ElementTypeUtils.isTransition(conn.Owner) || RevitUtilsNameSpace.ElementTypeUtils.isFlange(conn.Owner))
                {
                    tee_tap = (FamilyInstance)conn.Owner;
                }
            }

            // Only the temporary branch is deleted. The tee, or the fitting found above, stays in
            // the model.
            doc.Delete(temp_pipe.Id);

            return tee_tap;
        }

        // Create tap at point
        private static FamilyInstance CreateTapAtPoint(Document doc, Pipe pipe, ElementId level_id, XYZ break_xyz, XYZ sp_dir, double sp_diam)
        {
            // Unlike a tee, a tap leaves the pipe unbroken and is placed onto it through the
            // temporary branch's end connector.
            ElementId pipe_system_type_id = GetValidPipingSystemTypeId(doc, pipe);
            if (pipe_system_type_id == null)
                return null;

            Pipe temp_pipe = Pipe.Create(
                                doc,
                                pipe_system_type_id,
                                pipe.PipeType.Id,
                                level_id,
                                break_xyz,
                            break_xyz.Add(sp_dir.Multiply(5)));

            temp_pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(sp_diam);

            // The end nearest the tee point is the one touching the main pipe, so that connector
            // is the one given to createTap.
            Connector conn = FenmeRia.ConnectorUtilities.getClosestPipeConnector(temp_pipe, break_xyz); //pick closest connector to point

            RoutingPreferenceManager rpm = pipe.PipeType.RoutingPreferenceManager;
            // Backup RPM rules
            List<RoutingPreferenceRule> backup_rpm_rules = RevitUtilsNameSpace.RPMUtils.BackupRPM(rpm, RoutingPreferenceRuleGroupType.Junctions);

            // createTap runs between saving the pipe type's junction routing rules and handing
            // that saved list back to RestoreRPM.
            FamilyInstance tee_tap = RevitUtilsNameSpace.FittingUtils.createTap(doc, pipe, conn);

            doc.Delete(temp_pipe.Id);

            // Restore RPM rules
            RevitUtilsNameSpace.RPMUtils.RestoreRPM(rpm, backup_rpm_rules, RoutingPreferenceRuleGroupType.Junctions);

            // May be null if createTap produced nothing. The caller then reports the connection as
            // failed.
            return tee_tap;
        }
    }
}
