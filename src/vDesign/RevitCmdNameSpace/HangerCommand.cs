using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using BelsaVia;
using ZenbeRel;
using FenmeRia;
using static BelsaVia.log;
using static FenmeRia.ConnectedPipeUtils;
using static FenmeRia.GetElementId;
using static FenmeRia.LoadFamily;
using static FenmeRia.PickUtils;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;
using Transaction = Autodesk.Revit.DB.Transaction;

namespace RevitCmdNameSpace
{
    // Revit Commands


    public static class HangerCommand
    {
        /// <summary>
        /// Looks for a family type already loaded in the document first and loads it from its .rfa
        /// file only when none is found, so repeated placements don't reload it. A null result is
        /// logged as fatal and handed back for the caller to check.
        /// </summary>
        private static FamilySymbol getFamilySymbol(string gid, string familyName, string typeName)
        {
            var result = findLoadedFamilySymbolType(DalsaVia.appInfo.rt.doc, familyName, typeName) ??
                         loadFamilySymbol(DalsaVia.appInfo.rt.doc, "vList", typeName,
                    familyName + ".rfa", true);
            if (result == null)
            {
                log.fatal(eApp.VikingRevit, res.Str("Unable to load or find Revit family familyName=" + familyName + " ,typeName=" + typeName + " ,gid=" + gid),
                    true);
            }
            return result;
        }

        // This will run out of a loop to place successive hangers
        public static void InsertHangerCommand(string gid, string familyName, string typeName)
        {
            // The family type is resolved once, before the pick loop, so every hanger placed in
            // this session uses the same symbol.
            var hangerSymbol = getFamilySymbol(gid, familyName, typeName);

            if (hangerSymbol == null || DalsaVia.appInfo.rt.doc == null)
            {
                return;
            }

            Transaction transaction = null;

            // Each pass picks one pipe and places one hanger in its own transaction, so each
            // hanger commits or rolls back by itself. The loop ends only when the user cancels the
            // pick or an unexpected exception occurs.
            while (true)
            {
                try
                {
                    var pipe = PickUtils.PickPipePoint(DalsaVia.appInfo.rt.uidoc);
                    transaction = new Transaction(DalsaVia.appInfo.rt.doc, "Hanger placement");
                    transaction.Start();
                    // A null result means the pipe had no reference centerline. The transaction is
                    // rolled back then, so no partial hanger is left behind.
                    var commit = InsertHanger(pipe, hangerSymbol);
                    if (commit != null)
                    {
                        transaction.Commit();
                    }
                    else
                    {
                        transaction.RollBack();
                    }
                    transaction.Dispose();
                }
                catch (OperationCanceledException)
                {
                    // Cancelling clears the last line, so the next session starts fresh and does
                    // not continue regular spacing from the previous hanger.
                    HangerOptions.LastLine = null;
                    if (transaction != null && transaction.IsValidObject)
                    {
                        transaction.RollBack();
                        transaction.Dispose();
                    }
                    break;
                }
                catch (HangerPlacementException e)
                {
                    log.fatal(eApp.VikingRevit, e.Message, true);
                    // A placement rule failure rolls back only this hanger and keeps the loop
                    // running, so the user can pick again with the previous hanger still as the
                    // reference.
                    if (transaction != null)
                    {
                        transaction.RollBack();
                        transaction.Dispose();
                    }
                }
                catch (Exception e)
                {
                    log.warn(eApp.VikingRevit, e.Message);
                    // On any other error the last line is cleared along with stopping the loop,
                    // because the spacing state may no longer match the model.
                    HangerOptions.LastLine = null;
                    if (transaction != null && transaction.IsValidObject)
                    {
                        transaction.RollBack();
                        transaction.Dispose();
                    }

                    break;
                }

                // Runs after every pass that does not break out of the loop, including a
                // rolled-back placement, so listeners see the current last hanger state.
                HangerOptions.Emit();
            }
        }

        /// <summary>
        ///     Select the first point reference in the family instance. Used for dimensioning.
        /// </summary>
        /// <param name="fi">Hanger Family Instance</param>
        private static Reference GetFamilyInstancePointReference(Element fi)
        {
            var geomOption = new Options {ComputeReferences = true, IncludeNonVisibleObjects = true};
            // References are computed and non-visible geometry is included so that the hidden
            // placement point is returned with a reference usable by a dimension. The result is
            // null if the element has no point geometry.
            var points = fi.get_Geometry(geomOption).OfType<Autodesk.Revit.DB.Point>().Select(x => x.Reference);
            return points.FirstOrDefault();
        }


        /// <summary>
        ///     Calculate intersection and distance from pipe origin to intersection
        /// </summary>
        /// <param name="hostLine">Line of pipe that was chosen</param>
        /// <param name="pipe">Pipe id and point of selection on pipe</param>
        /// <param name="distance_to_intersect">Distance from pipe origin to pipe intersection, calculated and output from this method</param>
        private static XYZ getIntersect(Line hostLine, PointPickElement pipe,
            out double distance_to_intersect)
        {
            // Point to the vector
            var projection = pipe.pick_point.Subtract(hostLine.Origin);
            // projection of the vector onto the line
            distance_to_intersect = projection.DotProduct(hostLine.Direction);

            // The pick point is projected onto the centerline. A negative parameter means the
            // projection falls before the line origin, where a point on the edge cannot be placed.
            // For example, with the origin at (0,0,0), direction +X and a pick at (-2,1,0), the
            // distance is -2 and placement is rejected.
            if (distance_to_intersect < 0)
            {
                throw new HangerPlacementException(
                    res.Str("Invalid placement, hanger intersection is behind the pipe's origin."));
            }

            return hostLine.Origin.Add(hostLine.Direction.Multiply(distance_to_intersect));
        }

        /// <summary>
        ///     Calculate rod length based on chosen method, throw error if invalid
        /// </summary>
        /// <param name="intersect">Hanger insertion point on pipe</param>
        private static double getRodLength(XYZ intersect)
        {
            var length = HangerOptions.RodLength;

            // With a level or elevation layout, the fixed rod length is replaced by the vertical
            // gap between the pipe center and the target. A pipe stand measures upward from the
            // target and a hanger measures down from it. For example, with a level at 10 and the
            // pipe at 8, a hanger gets 2 and a stand gets -2, which is rejected.
            if (HangerOptions.HangerLayoutType == HangerLayoutTypeE.LEVEL)
            {
                if (HangerOptions.IsPipeStand)
                {
                    length = intersect.Z - HangerOptions.LevelDatas[HangerOptions.SelectedLevel].ProjectElevation;
                }
                else
                {
                    length = HangerOptions.LevelDatas[HangerOptions.SelectedLevel].ProjectElevation -
                             intersect.Z;
                }
            }
            else if (HangerOptions.HangerLayoutType == HangerLayoutTypeE.ELEVATION)
            {
                if (HangerOptions.IsPipeStand)
                {
                    length = intersect.Z - HangerOptions.HangerElevation;
                }
                else
                {
                    length = HangerOptions.HangerElevation - intersect.Z;
                }
            }

            // A negative length means the target is on the wrong side of the pipe. A length of
            // exactly zero is allowed.
            if (length < 0)
            {
                throw new HangerPlacementException(res.Str(
                    "Invalid placement, hanger rod length was determined to be negative. Try Specify Rod Length instead of Hang To Level or Hang To Elevation"));
            }

            return length;
        }

        /// <summary>
        ///     Correct distance to intersect if the spacing requirement is not met due to last hanger being on a different pipe
        /// </summary>
        private static double correctedDistanceToIntersect(XYZ intersect,
            double distance_to_intersect, Line hostLine, XYZ lineDirection)
        {
            // The shortfall is the spacing minus the straight-line distance from the last hanger.
            // For example, with spacing 10 and a clear distance of 7, the hanger moves 3 farther
            // along the run.
            var clearLength = HangerOptions.LastPoint.DistanceTo(intersect);
            // how much additional distance do we have to go into the run
            var correctLength = HangerOptions.Spacing - clearLength;

            var newDistToIntersect = distance_to_intersect;
            // This makes sure that if we have a difference, we take it away if the pipe is flowing in the other direction
            if (Math.Abs(correctLength) > 0.001)
            {
                // When the run goes against the host line's own direction, a positive shortfall
                // has to lower the parameter along the line. The result is only checked against
                // the far end, not against zero.
                if (!lineDirection.IsAlmostEqualTo(hostLine.Direction))
                {
                    correctLength *= -1;
                }

                newDistToIntersect = distance_to_intersect + correctLength;
                if (newDistToIntersect > hostLine.ApproximateLength)
                {
                    throw new HangerPlacementException(
                        res.Str(
                            "Unable to achieve regular spacing as hanger would not fall on selected pipe."));
                }
            }

            return newDistToIntersect;
        }

        /// <summary>
        ///     Keep the hanger at least the minimum offset away from the pipe ends
        /// </summary>
        /// <param name="hostLine">Line of pipe that was chosen</param>
        /// <param name="intersect">Hanger insertion point on pipe</param>
        private static double enforceMinimumSpacing(Line hostLine, XYZ intersect,
            double distance_to_intersect, bool isValidLine)
        {
            var newPosition = distance_to_intersect;
            // Check if minimum offset is being met
            var p = hostLine.GetEndPoint(0);
            var d = hostLine.GetEndPoint(1);
            var startDist = p.DistanceTo(intersect);
            var endDist = d.DistanceTo(intersect);

            // Only one end is enforced. If both ends are closer than the minimum, only the start
            // correction applies and the range check below decides.
            if (startDist < HangerOptions.SpacingMinDistance)
            {
                var toIncrement = HangerOptions.SpacingMinDistance - startDist;
                newPosition += toIncrement;
            }
            else if (endDist < HangerOptions.SpacingMinDistance)
            {
                var toDecrement = HangerOptions.SpacingMinDistance - endDist;
                newPosition -= toDecrement;
            }

            intersect = hostLine.Origin.Add(hostLine.Direction.Multiply(newPosition));
            // A position below the minimum or past the line length means the pipe is too short to
            // keep the offset at both ends.
            if (newPosition > hostLine.ApproximateLength || newPosition < HangerOptions.SpacingMinDistance)
            {
                throw new HangerPlacementException(
                    res.Str("Unable to achieve desired minimum offset due to length of pipe."));
            }

            // On a continuous run, shifting for the offset must not break the exact spacing from
            // the last hanger. A tolerance of 0.0001 is allowed.
            if (isValidLine && Math.Abs(HangerOptions.LastPoint.DistanceTo(intersect) - HangerOptions.Spacing) > 0.0001)
            {
                throw new HangerPlacementException(res.Str(
                    "Desired minimum offset exceeds spacing requirements, we recommend placing an intermediate hanger between the last one and the current position."));
            }

            return newPosition;
        }


        /// <summary>
        ///     Pick Adaptive Component Instance on model
        /// </summary>
        public static void ManualPickLastHanger()
        {
            try
            {
                var fi = PickHanger(DalsaVia.appInfo.rt.uidoc);


                IList<ElementId> idList = new List<ElementId>();
                // The first adaptive placement point gives the hanger's position on its pipe. It
                // is used to rebuild the spacing state as if this hanger had just been placed.
                idList = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(fi);

                if (!(DalsaVia.appInfo.rt.doc.GetElement(idList
                    .FirstOrDefault()) is ReferencePoint rp))
                {
                    throw new HangerPlacementException(res.Str(
                        "Unable to find a valid adaptive point for hanger placement."));
                }

                var hangerId = fi.Id.getElementId();

                // this is a detail line that is dependent on a host pipe
                var pipe = getHostPipe(rp.Position, hangerId) ?? throw new HangerPlacementException(res.Str("Can't find associated host pipe."));

                HangerOptions.LastLine = GetEdge(pipe, DalsaVia.appInfo.rt.doc) ?? throw new HangerPlacementException(res.Str("Can't find associated host line on pipe."));
                HangerOptions.LastElement = fi;
                HangerOptions.LastPoint = rp.Position;

                // Only a successful pick updates the last line, element and point. A cancelled
                // pick leaves the existing state unchanged.
                HangerOptions.Emit();
            }
            catch (OperationCanceledException)
            {
                // do nothing
            }
            catch (HangerPlacementException e)
            {
                log.fatal(eApp.VikingRevit, e.Message, true);
            }
            catch (Exception e)
            {
                log.warn(eApp.VikingRevit, e.Message);
                // An unexpected failure clears the last line, so regular spacing won't continue
                // from a partly set state.
                HangerOptions.LastLine = null;
            }
        }


        /// <summary>
        ///     Collect the connected pipes that lie on the same infinite line as the selected pipe
        /// </summary>
        /// <param name="valid_line"></param>
        public static List<Element> BuildHangerLine(PointPickElement pipe, Line valid_line)
        {
            // Walks the connected network outward from the picked pipe, one ring of neighbours at
            // a time. Non-pipe elements such as fittings are walked through. A pipe that is off
            // the line is not added, and the walk does not go past it.
            var root = new ConnectedElementGroup(pipe.element);

            var retList = new List<Element>()
            {
                root.base_element
            };

            var seen = new HashSet<long>()
            {
                root.Id()
            };

            var open = root.GetEndElements();


            while (open.Count > 0)
            {
                var newopen = new List<Element>();
                foreach (var p in open)
                {
                    var group = new ConnectedElementGroup(p);
                    // Each element is expanded at most once. This ends the walk on looped
                    // networks.
                    if (seen.Contains(group.Id()))
                    {
                        continue;
                    }

                    seen.Add(group.Id());

                    if (group.IsPipe())
                    {
                        if (isSameInfiniteLine(group.LocationCurve, valid_line))
                        {
                            retList.Add(p);
                        }
                        else
                        {
                            continue;
                        }
                    }

                    newopen.AddRange(
                        from x in @group.GetEndElements() where !seen.Contains(x.Id.getElementId()) select x);
                }


                open = newopen;
            }


            return retList;
        }
        
        private static bool isSameInfiniteLine(Line testLine, Line validLine)
        {
            const double tol = 0.001;
            
            // Lines pointing in opposite directions still count as one line. Pipes along a run may
            // be drawn in either direction.
            if (!testLine.Direction.IsAlmostEqualTo(validLine.Direction, tol) && 
                !testLine.Direction.Negate().IsAlmostEqualTo(validLine.Direction, tol))
            {
                return false;
            }

            // Projects the test origin onto the valid line. Within 0.001 it counts as collinear,
            // not just parallel.
            var testOrigin = testLine.Origin;
            var projection = testOrigin.Subtract(validLine.Origin).DotProduct(validLine.Direction);
            var projectedPoint = validLine.Origin.Add(validLine.Direction.Multiply(projection));
            
            // If a ring/pipe transition ruined the regular spacing check, then we're may be on the same infinite line as the hanger,
            // but the transition occurs somewhere along the pipe.
            return projectedPoint.DistanceTo(testOrigin) <= tol;
        }

        private static bool TryGetDistanceToPointOnLine(Line hostLine, XYZ point, out double distance_to_intersect)
        {
            distance_to_intersect = point.Subtract(hostLine.Origin).DotProduct(hostLine.Direction);
            var projected = hostLine.Origin.Add(hostLine.Direction.Multiply(distance_to_intersect));

            // The point has to lie on the segment, within 0.001 both along and across the line.
            // Small overshoots at the ends are clamped back onto the segment.
            if (distance_to_intersect < -0.001 ||
                distance_to_intersect > hostLine.ApproximateLength + 0.001 ||
                projected.DistanceTo(point) > 0.001)
            {
                return false;
            }

            if (distance_to_intersect < 0)
            {
                distance_to_intersect = 0;
            }
            else if (distance_to_intersect > hostLine.ApproximateLength)
            {
                distance_to_intersect = hostLine.ApproximateLength;
            }

            return true;
        }

        private static bool TryFindRegularSpacingCandidate(PointPickElement pipe, Line selectedLine,
            XYZ lineDirection, out Element candidatePipe, out Line candidateLine, out XYZ candidateIntersect,
            out double candidateDistance)
        {
            var concatPipe = DalsaVia.appInfo.rt.doc;
            var retList = BuildHangerLine(pipe, selectedLine);
            // The user's direction of travel has to be parallel to the picked line. A dot product
            // below 0.999 in magnitude disables regular spacing for this pick.
            var dirAlignment = selectedLine.Direction.DotProduct(lineDirection);

            if (Math.Abs(dirAlignment) < 0.999)
            {
                candidatePipe = null;
                candidateLine = null;
                candidateIntersect = null;
                candidateDistance = 0;
                return false;
            }

            // The target is the last hanger's position along the line plus one spacing in the
            // direction of travel. For example, last at 4, spacing 10 and travel against the line
            // direction gives -6. The first collinear pipe that contains the target is used, even
            // if it is not the picked pipe.
            var spacingDistance = HangerOptions.LastPoint.Subtract(selectedLine.Origin)
                .DotProduct(selectedLine.Direction) + (HangerOptions.Spacing * Math.Sign(dirAlignment));
            var targetPoint = selectedLine.Origin.Add(selectedLine.Direction.Multiply(spacingDistance));

            foreach (var element in retList)
            {
                var candidateCurve = GetEdge(element, concatPipe);

                if (candidateCurve == null)
                {
                    continue;
                }

                if (TryGetDistanceToPointOnLine(candidateCurve, targetPoint, out var candidateDistanceValue))
                {
                    candidatePipe = element;
                    candidateLine = candidateCurve;
                    candidateDistance = candidateDistanceValue;
                    candidateIntersect =
                        candidateCurve.Origin.Add(candidateCurve.Direction.Multiply(candidateDistanceValue));
                    return true;
                }
            }

            candidatePipe = null;
            candidateLine = null;
            candidateIntersect = null;
            candidateDistance = 0;
            return false;
        }

        private static void enforceUniquePlacement(XYZ intersect)
        {
            if (HangerOptions.LastPoint != null && HangerOptions.LastPoint.DistanceTo(intersect) <= 0.001)
            {
                throw new HangerPlacementException(res.Str(
                    "Invalid placement, hanger would be placed in the same location as the last hanger."));
            }
        }
        /// <summary>
        /// Given a pipe and a family symbol, function places a new instance of the symbol at an intersection with the pipe.
        /// </summary>
        /// <param name="pipe">Pipe selected by the user.</param>
        /// <param name="symbol">Family symbol that spawns a hanger or a hanger jig, e.g. "Standard Hanger"</param>
        public static HangerData InsertHanger(PointPickElement pipe, FamilySymbol symbol)
        {
            var concatPipe = DalsaVia.appInfo.rt.doc;
            Element pipe1 = pipe.element;
            var hostLine = GetEdge(pipe1, DalsaVia.appInfo.rt.doc);

            if (hostLine == null)
            {
                return null;
            }

            // The direction from the last hanger to the new pick has to run along the last line. A
            // sideways pick on a parallel pipe does not continue the spacing.
            var intersect = getIntersect(hostLine, pipe, out var distance_to_intersect);

            var isValidLine = isValidContinuousLine(intersect, hostLine, out var lineDirection);
            if (HangerOptions.RegularSpacing)
            {
                // If continuous then lets calculate intersect based on spacing requirements not direct selection
                if (isValidLine)
                {
                    if (!TryFindRegularSpacingCandidate(pipe, hostLine, lineDirection, out var candidatePipe,
                            out var candidateLine, out var candidateIntersect, out var candidateDistance))
                    {
                        // If no collinear pipe holds the spaced target, the pick point is kept and
                        // the placement is treated as not continuous. No dimension is drawn then.
                        isValidLine = false;
                    }
                    else
                    {
                        pipe1 = candidatePipe;
                        hostLine = candidateLine;
                        intersect = candidateIntersect;
                        distance_to_intersect = candidateDistance;
                    }
                }

                // Check if minimum offset is being met
                if (HangerOptions.SpacingMinDistance > 0)
                {
                    distance_to_intersect =
                        enforceMinimumSpacing(hostLine, intersect, distance_to_intersect, isValidLine);
                    intersect = hostLine.Origin.Add(hostLine.Direction.Multiply(distance_to_intersect));
                }
            }

            // Rejects a hanger within 0.001 of the last one before anything is created.
            enforceUniquePlacement(intersect);
            var length = getRodLength(intersect);
            // set hanger family params - size?
            SubTransaction stsym = new SubTransaction(concatPipe);
            try
            {
            stsym.Start();

            var instance = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(concatPipe, symbol);

            // Diameter comes from the pipe that finally hosts the hanger, which may be a collinear
            // candidate instead of the picked pipe.
            var diameter = pipe1.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();

            //Populate all family parameters with their correct as needed values
            var parameter = instance.LookupParameter("ND");
            parameter?.Set(diameter);

            parameter = instance.LookupParameter("Rod CL");
            // Each parameter is written only if the family has it and it is writable. Families
            // that lack a parameter simply skip it.
            if (parameter != null && !parameter.IsReadOnly)
            {
                parameter?.Set(length);
            }

            parameter = instance.LookupParameter("CenterLine to Floor");
            if (parameter != null && !parameter.IsReadOnly)
            {
                parameter?.Set(length);
            }

            parameter = instance.LookupParameter("CL System Pipe to Trapeze Pipe");
            if (parameter != null && !parameter.IsReadOnly)
            {
                parameter?.Set(length);
            }

            parameter = instance.LookupParameter("Tight to Pipe");
            if (parameter != null && !parameter.IsReadOnly)
            {
                parameter?.Set(HangerOptions.TightToPipe ? 1 : 0);
            }

            //This section puts the intersection point in as a point on the 3D pipe

            var pt = new PointLocationOnCurve(PointOnCurveMeasurementType.SegmentLength, distance_to_intersect,
                PointOnCurveMeasureFrom.Beginning);
            // Attaching the adaptive point to a point at a segment length along the pipe reference
            // makes the hanger follow the pipe.
            PointOnEdge newptOnEdge =
                concatPipe.Application.Create.NewPointOnEdge(hostLine.Reference, pt);

            // hack for OTS
            // find point node and assign it to the new point on the curve to move the hanger

            IList<ElementId> p = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(instance);
            
            (concatPipe.GetElement(
                        p.FirstOrDefault()) as ReferencePoint 
               ?? throw new HangerPlacementException(res.Str("Unable to find a valid adaptive point for hanger placement.")))
                    .SetPointElementReference(newptOnEdge);


            stsym.Commit();

            // This applies only to lines pointing in -X with no Y part and a non-zero Z. The
            // hanger is rotated about the pipe line, then its point is attached to the edge again
            // because the rotation moves it.
            if (hostLine.Direction.X < 0 && Math.Abs(hostLine.Direction.Y) < 0.00001 && Math.Abs(hostLine.Direction.Z) > 0.00001)
            {
                //Stupid hack because Revit's rotation of adaptive components are screwed up
                
                // start a new subtransaction to fix bent hanger
                stsym.Start();
                
                // Rotate 180 degrees
                ElementTransformUtils.RotateElement(concatPipe,instance.Id,hostLine,3.14159);
                
                // Reattach the adaptive point to the pipe edge
                p = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(instance);
                
                (concatPipe.GetElement(
                    p.FirstOrDefault()) as ReferencePoint)
                .SetPointElementReference(newptOnEdge);

                stsym.Commit();
            }
            
            bool resultCreateDimension = HangerOptions.PlaceDimensions && isValidLine;
            if (resultCreateDimension)
            {
                createDimension(concatPipe, instance, intersect);
            }

            // The last point is stored as the on-line position, not the raw pick, so the next
            // spacing is measured from the hanger itself.
            HangerOptions.LastPoint = hostLine.Origin.Add(hostLine.Direction.Multiply(distance_to_intersect));
            HangerOptions.LastLine = hostLine;
            HangerOptions.LastElement = instance;
            
            // At this point we have a hanger associated with a new Point on Edge instance that we're keeping track of
            // We need to retrieve the associated Element Ids for the revit hanger and the host pipe.
            
            var hid = instance.Id.getElementId();
            var hangerData = new HangerData(
                pipe1.Id.getElementId(),
                hid,
                diameter,
                length,
                HangerOptions.TightToPipe
            );
            
            // run a SubTransaction to update internal Revit state and read parameters off the hanger
            // Was facing read errors on reading parameters on a non-updated Revit hanger previously.
            
            stsym.Start();
            concatPipe.Regenerate();
            stsym.Commit();
            
            // after regeneration actual hanger geometry and params may vary from the intended params
            instance = (FamilyInstance)concatPipe.GetElement(instance.Id);
            
            parameter = instance.LookupParameter("Rod Len");
            if (parameter != null)
            {
                hangerData.RodLength = parameter.AsDouble();
            }
            
            
            // These parameters for trapeze rods can be retrieved from Revit
            // since we are performing full rebuilds now
            
            parameter = instance.LookupParameter("CL Rod Hole Side");
            if (parameter != null)
            {
                hangerData.TrapezeRodLength1 = parameter.AsDouble();
            }
            
            // When both names exist, the later one wins. "CL Rod A" overrides "CL Rod Hole Side",
            // and "CL Rod B" overrides "CL Rod Ring Side".
            parameter = instance.LookupParameter("CL Rod A");
            if (parameter != null)
            {
                hangerData.TrapezeRodLength1 = parameter.AsDouble();
            }
            
            parameter = instance.LookupParameter("CL Rod Ring Side");
            if (parameter != null)
            {
                hangerData.TrapezeRodLength2 = parameter.AsDouble();
            }
            
            parameter = instance.LookupParameter("CL Rod B");
            if (parameter != null)
            {
                hangerData.TrapezeRodLength2 = parameter.AsDouble();
            }
            
            parameter = instance.LookupParameter("Trapeze Pipe Len");
            if (parameter != null)
            {
                hangerData.TrapezeLength = parameter.AsDouble();
            }
            
            return hangerData;
            }
            catch
            {
                if (stsym.GetStatus() == TransactionStatus.Started)
                {
                    stsym.RollBack();
                }
                throw;
            }
            finally
            {
                stsym.Dispose();
            }
        }

        private static void createDimension(Document doc, FamilyInstance instance, XYZ intersect)
        {
            var refArray = GetReferences(doc, instance);
            if (refArray != null)
            {
                // The dimension line runs from this hanger to the last one, pushed out by the
                // offset in the Z plane. A failure only logs a warning and does not undo the
                // hanger.
                var dimLine = Line.CreateBound(intersect, HangerOptions.LastPoint);
                try
                {
                    doc.Create.NewDimension(doc.ActiveView,
                        (Line) dimLine.CreateOffset(HangerOptions.DimensionOffset, XYZ.BasisZ), refArray);
                }
                catch (Exception e)
                {
                    log.warn(eApp.VikingRevit, "Unable to create hanger dimension: " + e.Message);
                }
            }
        }

        private static Autodesk.Revit.DB.Plumbing.Pipe getHostPipe(XYZ point, long hid)
        {
            // Bounding box collector that has our point; iterate over all outputs of the query
            
            foreach (var element in new FilteredElementCollector(DalsaVia.appInfo.rt.doc)
                .OfCategory(BuiltInCategory.OST_PipeCurves)
                .WherePasses(new BoundingBoxContainsPointFilter(point)))
            {
                // for each pipe, get all dependent elements, pray there is only one detail curve
                if (element is Autodesk.Revit.DB.Plumbing.Pipe pipe){
                    foreach (var de in getDependentElements(element))
                    {
                        if (de.getElementId() == hid)
                        {
                           return pipe; 
                        }
                    }
                }
            }

            return null;
        }

        private static bool isValidContinuousLine(XYZ intersect, Line hostLine,
            out XYZ lineDirection)
        {
            // Without a last line there is no run to continue. The direction is returned as null.
            if (HangerOptions.LastLine == null)
            {
                lineDirection = null;
                return false;
            }
            
            // Calculate line direction
            lineDirection = (intersect.Subtract(HangerOptions.LastPoint)) /
                            intersect.DistanceTo(HangerOptions.LastPoint);

            // Do these lines have the same base vector direction? 
            if (!hostLine.Direction.IsAlmostEqualTo(HangerOptions.LastLine.Direction) &&
                !hostLine.Direction.Negate().IsAlmostEqualTo(HangerOptions.LastLine.Direction))
            {
                return false;
            }

            if (lineDirection.IsAlmostEqualTo(HangerOptions.LastLine.Direction) ||
                lineDirection.Negate().IsAlmostEqualTo(HangerOptions.LastLine.Direction))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        ///     This function is to create a reference array for this class.
        /// </summary>
        /// <param name="doc">Doc</param>
        /// <param name="instance">Hanger Instance</param>
        private static ReferenceArray GetReferences(Document doc, FamilyInstance instance)
        {
            // Both hangers need a placement point whose host has point geometry. If any link is
            // missing, null is returned and no dimension is made.
            var curInstRef = instance.GetFamilyPointPlacementReferences().FirstOrDefault();
            var lastInstRef = HangerOptions.LastElement.GetFamilyPointPlacementReferences().FirstOrDefault();

            if (curInstRef == null || lastInstRef == null)
            {
                return null;
            }

            var curInst = doc.GetElement(curInstRef.PointReference.ElementId);
            var lastInst = doc.GetElement(lastInstRef.PointReference.ElementId);


            if (curInst == null || lastInst == null)
            {
                return null;
            }

            var curInstPointRef = GetFamilyInstancePointReference(curInst);
            var lastInstPointRef = GetFamilyInstancePointReference(lastInst);

            if (curInstPointRef == null || lastInstPointRef == null)
            {
                return null;
            }

            var refArray = new ReferenceArray();
            refArray.Append(curInstPointRef);
            refArray.Append(lastInstPointRef);
            return refArray;
        }

        /// <summary>
        ///     Get the reference centerline of a pipe.
        /// </summary>
        /// <param name="pipe">A pipe</param>
        /// <param name="document">Current document</param>
        /// <returns>The reference centerline of the pipe</returns>
        private static Line GetEdge(Element pipe, Document document)
        {
            return FenmeRia.PipeUtils.GetReferenceCenterline(pipe);
        }
        
        public static void UpdateHangerFromRevit(ElementId eid)
        {
            
        }

        public static void DeleteHangerFromRevit(ElementId eid)
        {
        }
    }

}
