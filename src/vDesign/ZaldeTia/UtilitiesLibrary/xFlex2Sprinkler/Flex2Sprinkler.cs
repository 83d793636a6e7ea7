/*
 * Connects picked sprinklers to a picked pipe with flexible pipe branches and fittings inside the
 * Revit model. Process loops through two picks (a rectangle of unconnected sprinklers, then a
 * pipe) and runs ConnectSprinklers in its own transaction per round. ConnectSprinklers projects
 * each sprinkler connector onto the pipe curve and orders the hits by distance from the pipe
 * origin. For each hit it draws a four-point flex run and adds a tap, tee or cross. Settings are
 * read from the static Flex2SprinklerOptions, so they must be set before a run.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;
using FenmeRia;

namespace ZaldeTia.UtilitiesLibrary.xFlex2Sprinkler
{
    internal class Flex2Sprinkler
    {
        /// <summary>
        /// Returns 1 when the user cancels either pick, and 0 as soon as one round throws. Rounds
        /// that finished earlier stay committed, because each round has its own transaction.
        /// </summary>
        public static int Process(UIApplication uiapp)
        {//setup
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;
            Pipe pipe = null;

            while (true)
            {
                //select unconnected sprinklers
                IList<Element> selectedElements = null;
                try
                {
                    selectedElements = PickUtils.PickUnconnectedSprinklersRectangle(uidoc);
                    if (selectedElements.Count == 0)
                    {
                        MsgBox.Show(res.Str("No sprinklers were found within the selection. Please drag a rectangle to select the sprinklers you would like to connect."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // An empty rectangle is not a cancel, so the user is asked to pick again
                        // instead of the command ending.
                        continue;
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    break;
                }

                //select pipe
                try
                {
                    pipe = (Pipe)PickUtils.PickPipe(uidoc);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    break;
                }

                // Each round is a separate transaction, so one undo step removes only the last
                // round of flex pipes and fittings.
                Transaction transaction = new Transaction(doc, "Flex2Sprinkler");
                    transaction.Start();
                try
                {
                    ConnectSprinklers(doc, selectedElements, pipe);
                }
                catch (Exception ex)
                {
                    // Any exception from ConnectSprinklers, including a connector that cannot be
                    // matched in ConnectFlexPipeToSprinkler, undoes the whole round. Rolling back
                    // keeps half-built branches out of the model.
                    log.fatal(log.eApp.Revit,$"Flex2Sprinkler failed: {ex.Message}", true);
                    transaction.RollBack();
                    return 0;
                }
                transaction.Commit();
            }

            return 1;
        }   //e/o Process
        /// <summary>
        /// Exceptions are left for the caller to handle: Process catches them and rolls back.
        /// </summary>
        public static void ConnectSprinklers(Document doc, IList<Element> sprinklers, Pipe pipe)
        {
            //get pipe info

            Curve pipeCurve = (pipe.Location as LocationCurve).Curve;
            var pipe_type = doc.GetElement(pipe.GetTypeId());
            var system_type_id = pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId();
            var pipe_diameter = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();
            PipeUtils.PipeAttributes attributes = new PipeUtils.PipeAttributes(pipe);

            //validate global variables

            if (Flex2SprinklerOptions.FlexPipeType == null)
                throw new Exception(res.Str("No FlexPipe types found in project"));
            // Every branch in the call uses this one flex type, taken from the shared options.
            var flex_id = Flex2SprinklerOptions.FlexPipeType.Id;


            //get sprinkler intersections
            Dictionary<ElementId, XYZ> intersections = new Dictionary<ElementId, XYZ>();
            Dictionary<ElementId, double> distances = new Dictionary<ElementId, double>();


            int invalidFlexPipes = 0;

            //get intersections 
            foreach (Element sprinkler in sprinklers)
            {
                // A sprinkler with no connector is skipped and is not counted as invalid.
                Connector connector = ConnectorUtilities.getSprinklerConnector(sprinkler as FamilyInstance);
                if (connector != null)
                {
                    XYZ connector_origin = connector.Origin;
                    XYZ project = pipeCurve.Project(connector_origin).XYZPoint;

                    // Project on a bounded curve clamps to its ends, so a sprinkler lying past
                    // either end lands exactly on an endpoint. Such sprinklers are counted as
                    // invalid rather than connected.
                    if (project.IsAlmostEqualTo(pipeCurve.Evaluate(0, true)) || project.IsAlmostEqualTo(pipeCurve.Evaluate(1, true)))
                    {
                        invalidFlexPipes++;
                        continue;
                    }
                    intersections[sprinkler.Id] = project;
                    // This is a straight-line distance from attributes.pipe_origin, not a length
                    // along the curve, and it is used only for ordering and spacing.
                    distances[sprinkler.Id] = attributes.pipe_origin.DistanceTo(project);
                }
            }

            //order intersections




            var orderedByDistance = distances.OrderBy(entry => entry.Value);

            // Chord length between the curve ends. For a straight pipe it equals the pipe length;
            // for an arc it is shorter than the arc.
            double pipeLength = ((LocationCurve)pipe.Location).Curve.Evaluate(0, true).DistanceTo(((LocationCurve)pipe.Location).Curve.Evaluate(1, true));
            // The index is advanced an extra step below when the next sprinkler is consumed by a
            // cross or skipped because of a small offset.
            for (int i = 0; i < orderedByDistance.Count(); i++)
            {
                var current = orderedByDistance.ElementAt(i);

                KeyValuePair<ElementId, double>? next = null;//if current i < count handle peek
                if (i + 1 < orderedByDistance.Count())
                {
                    next = orderedByDistance.ElementAt(i + 1);
                }
                


                if (current.Value < 0 || current.Value > pipeLength)
                {
                    invalidFlexPipes++;
                    continue;
                }

                FamilyInstance sprinkler = (FamilyInstance)doc.GetElement(current.Key);

                var level_to_use = pipe.LevelId;
                // When the helper reports -1 for the pipe's level id, the sprinkler's level is
                // used so FlexPipe.Create gets a level.
                if (FenmeRia.GetElementId.getElementId(level_to_use) == -1)
                {
                    level_to_use = sprinkler.LevelId;
                }

                Connector spkConnector = ConnectorUtilities.getSprinklerConnector(sprinkler);

                XYZ connectorOrigin = spkConnector.Origin;
                // Point 1/3 ft (4 in, in Revit internal feet) out from the sprinkler along its
                // connector axis, so the flex leaves the head straight.
                XYZ spk_branch = spkConnector.Origin.Add(spkConnector.CoordinateSystem.BasisZ.Multiply(1 / 3.0));


                XYZ intersect = intersections[current.Key];
                // Horizontal offset from the hit point to the sprinkler, measured at the hit
                // point's height.
                XYZ perpendicularFromPipeToSprinkler = (new XYZ(connectorOrigin.X, connectorOrigin.Y, intersect.Z) - intersect);


                XYZ pipeNormal;

                if(pipeCurve is Line)
                {
                    // Despite the name, this is the pipe's tangent direction; for non-line curves
                    // it is the first derivative at the hit point.
                    pipeNormal = (pipeCurve as Line).Direction;
                }
                else//handle curves
                {
                    pipeNormal = pipeCurve.ComputeDerivatives(pipeCurve.Project(intersect).Parameter, false).BasisX;
                }

                // A horizontal offset parallel to the pipe, or of zero length, cannot give a side,
                // so a horizontal side square to the pipe is used. For a vertical pipe the X axis
                // is used instead.
                if (perpendicularFromPipeToSprinkler.CrossProduct(pipeNormal).GetLength() < 0.001)
                {
                    perpendicularFromPipeToSprinkler = pipeNormal.CrossProduct(XYZ.BasisZ);
                    if (perpendicularFromPipeToSprinkler.GetLength() < 0.001)
                        perpendicularFromPipeToSprinkler = pipeNormal.CrossProduct(XYZ.BasisX);
                }

                // (v × n) × n removes the part of v along the pipe axis and reverses it, so this
                // points from the sprinkler side back toward the pipe, square to the pipe. If the
                // sprinkler sits straight above or below the pipe, a side square to the pipe is used.
                XYZ downDirection = perpendicularFromPipeToSprinkler.CrossProduct(pipeNormal).CrossProduct(pipeNormal).Normalize();



                XYZ xp_branch_new;
                FlexPipe branch;
                FlexPipe second_branch = null;
                FamilyInstance branchSprinkler = null;





                // When set, the next sprinkler is skipped without being connected or counted as
                // invalid.
                bool smallOffset = false;
                if (Flex2SprinklerOptions.ConnectionOrientation == ConnectionOrientation.TOP || Flex2SprinklerOptions.ConnectionOrientation == ConnectionOrientation.BOTTOM)
                {
                    XYZ orientationDirection = XYZ.BasisZ;
                    XYZ crossDirection = pipeNormal.CrossProduct(orientationDirection);
                    if (crossDirection.GetLength() < 0.001)
                    {
                        crossDirection = pipeNormal.CrossProduct(XYZ.BasisX);
                    }
                    // Direction square to the pipe in its vertical plane, flipped to point upward.
                    // For a level pipe along X it is +Z. BOTTOM then reverses it.
                    XYZ upDirection = crossDirection.CrossProduct(pipeNormal).Normalize();
                    if (upDirection.DotProduct(orientationDirection) < 0)
                        upDirection = upDirection.Negate();

                    if (Flex2SprinklerOptions.ConnectionOrientation == ConnectionOrientation.BOTTOM)
                        upDirection = upDirection.Negate();

                    // The third point is 1/3 ft above (TOP) or below (BOTTOM) the pipe, and the
                    // flex enters the pipe along the opposite direction.
                    xp_branch_new = intersections[current.Key].Add(upDirection.Multiply(1 / 3.0));//from intersection to sprinkler tap
                    downDirection = upDirection.Negate();
                }
                else
                {
                    // For SIDE, the third point is 1/3 ft off the pipe on the sprinkler's side,
                    // and the flex enters heading back toward the pipe.
                    xp_branch_new = intersections[current.Key].Add(downDirection.Negate().Multiply(1 / 3.0));//from intersection to sprinkler tap
                }


                // The points run from the connector, to 4 in along its axis, to 4 in off the pipe,
                // to the hit point. The end tangents match the connector axis and the entry
                // direction.
                branch = FlexPipe.Create(doc, system_type_id, flex_id, level_to_use, spkConnector.CoordinateSystem.BasisZ, downDirection,
                                                 new List<XYZ>()
                                                 {
                                                    connectorOrigin,
                                                    spk_branch,
                                                    xp_branch_new,
                                                    intersections[current.Key]
                                                 });

                branch.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(GetFlexPipeDiameter(spkConnector));
                // The classification parameter is set to the value 3 on every branch.
                branch.get_Parameter(BuiltInParameter.RBS_CTC_SYSTEM_CLASSIFICATION_PARAM).Set(3);//set sys type

                if (next.HasValue && !attributes.use_taps)
                {
                    if (Flex2SprinklerOptions.ConnectionOrientation == ConnectionOrientation.TOP || Flex2SprinklerOptions.ConnectionOrientation == ConnectionOrientation.BOTTOM)
                    {
                        if (next?.Value - current.Value < 1 / 3.0)
                        {
                            smallOffset = true;
                        }
                    }
                    else
                    {
                        // CrossOffset is stored in inches; dividing by 12 gives feet. With the
                        // default of 4 in, sprinklers whose distances differ by less than 1/3 ft
                        // become a cross pair.
                        if (next?.Value - current.Value < Flex2SprinklerOptions.CrossOffset / 12.0)
                        {
                            //get second branch
                            branchSprinkler = doc.GetElement(next?.Key) as FamilyInstance;

                            Connector branchSprinklerConnector = ConnectorUtilities.getSprinklerConnector(branchSprinkler);


                            XYZ spk_connector2_origin = branchSprinklerConnector.Origin;
                            XYZ project2 = pipeCurve.Project(spk_connector2_origin).XYZPoint;
                            XYZ perpendicularFromPipeToSprinkler2 = (new XYZ(spk_connector2_origin.X, spk_connector2_origin.Y, project2.Z) - project2);

                            // Unlike downDirection, this points toward the second sprinkler.
                            // Equality therefore means the two sprinklers sit on opposite sides of
                            // the pipe, which a cross can serve.
                            XYZ downDirection2 = perpendicularFromPipeToSprinkler2.CrossProduct(pipeNormal).CrossProduct(pipeNormal).Normalize().Negate();

                            if (downDirection2.IsAlmostEqualTo(downDirection))
                            {
                                XYZ upSpk = branchSprinklerConnector.Origin.Add(branchSprinklerConnector.CoordinateSystem.BasisZ.Multiply(1 / 3.0));
                                // Overwritten only for the second branch: the first branch was
                                // already built with the earlier point on its own side.
                                xp_branch_new = intersections[current.Key].Add(downDirection.Multiply(1 / 3.0));//from intersection to sprinkler tap


                                // The second branch ends at the first sprinkler's hit point rather
                                // than its own projection, so both branches meet at the same spot
                                // for the cross.
                                second_branch = FlexPipe.Create(doc, system_type_id, flex_id, level_to_use, branchSprinklerConnector.CoordinateSystem.BasisZ, downDirection.Negate(),
                                                                new List<XYZ>()
                                                                {
                                                                    spk_connector2_origin,
                                                                    upSpk,
                                                                    xp_branch_new,
                                                                    intersections[current.Key]
                                                                });

                                second_branch.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(GetFlexPipeDiameter(branchSprinklerConnector));
                                second_branch.get_Parameter(BuiltInParameter.RBS_CTC_SYSTEM_CLASSIFICATION_PARAM).Set(3);//set sys type
                            }
                        }
                    }
                }

                // With taps, no tee or cross is made, so close sprinklers each get their own
                // branch.
                if (attributes.use_taps)
                {
                    FittingUtils.createFlexTap(doc, pipe, intersections[current.Key], branch);
                    ConnectFlexPipeToSprinkler(doc, branch, sprinkler);
                }
                else
                {
                    if (second_branch == null)
                    {
                        FittingUtils.createFlexTee(doc, pipe, intersections[current.Key], branch);
                        ConnectFlexPipeToSprinkler(doc, branch, sprinkler);
                    }
                    else if (second_branch != null)
                    {
                        FittingUtils.createFlexCross(doc, pipe, intersections[current.Key], branch, second_branch);

                        ConnectFlexPipeToSprinkler(doc, branch, sprinkler);
                        ConnectFlexPipeToSprinkler(doc, second_branch, branchSprinkler);
                        // Skips the next sprinkler, since this cross already connected it.
                        i++;
                    }
                }


                if (smallOffset)
                {
                    i++;
                }
            }

            if (invalidFlexPipes > 0)
            {
                // The count includes sprinklers projecting onto a pipe end and those whose
                // distance falls outside 0 to pipeLength.
                MsgBox.Show(string.Format(res.Str("{0} sprinklers were not connected because their intersection point lies beyond the current pipe length."), invalidFlexPipes), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }   //e/o ConnectSprinklers
        /// <summary>
        /// Either leaves the joint to FittingUtils.connectSpk or joins the flex end directly to the
        /// sprinkler. Throws when no free flex end lies within 0.001 ft of the sprinkler connector.
        /// </summary>
        private static void ConnectFlexPipeToSprinkler(Document doc, FlexPipe flexPipe, FamilyInstance sprinkler)
        {
            if (Flex2SprinklerOptions.CreateFinalCouplingOrReducer)
            {
                FittingUtils.connectSpk(doc, flexPipe, sprinkler);
                return;
            }

            Connector sprinklerConnector = ConnectorUtilities.getSprinklerConnector(sprinkler);
            if (sprinklerConnector == null)
                throw new Exception(res.Str("No sprinkler connector found."));

            ConnectorSetIterator cst = flexPipe.ConnectorManager.UnusedConnectors.ForwardIterator();
            while (cst.MoveNext())
            {
                Connector connector = cst.Current as Connector;
                // Reference connectors are excluded, so only a physical open end of the flex is
                // joined.
                if (connector.ConnectorType != ConnectorType.Reference && connector.Origin.DistanceTo(sprinklerConnector.Origin) < 0.001)
                {
                    connector.ConnectTo(sprinklerConnector);
                    return;
                }
            }

            throw new Exception(res.Str("No flex pipe connector found at the sprinkler."));
        }   //e/o
        /// <summary>
        /// With a final coupling or reducer, the flex uses the chosen size and the fitting bridges
        /// any difference. Without one, the flex takes the connector diameter, for example radius
        /// 0.0417 ft giving about 0.083 ft.
        /// </summary>
        private static double GetFlexPipeDiameter(Connector sprinklerConnector)
        {
            if(Flex2SprinklerOptions.CreateFinalCouplingOrReducer)
            {
                return Flex2SprinklerOptions.FlexDiameter;
            }

            return sprinklerConnector.Radius * 2;
        }   //e/o
    }   //e/o class
}     //e/o namespace
