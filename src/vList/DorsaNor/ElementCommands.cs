/*
 * Places pipe hanger adaptive components in a Revit model and keeps a hanger table in vListData in
 * step with them. InsertHangerCommand asks the user for pipe picks in a loop and opens one
 * Transaction per pick. For each pick, InsertHanger projects the pick onto the pipe's edge line,
 * may shift it for regular spacing and minimum end distance, creates the instance in
 * SubTransactions, and reads back its parameters into a HangerData that the loop writes to the
 * table. The static HangerOptions carries state between picks: LastPoint, LastLine and LastElement
 * are written after each placement and read by the spacing, uniqueness and dimension steps of the
 * next one. ManualPickLastHanger seeds that state from an existing hanger, and the update and
 * delete methods pass Revit-side changes on to the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB.Plumbing;

namespace DorsaNor
{
    /// <summary>
    /// Stateless static entry points; everything that must survive from one pick to the next is
    /// kept in HangerOptions.
    /// </summary>
    public static class HangerCommand
    {
        /// <summary>
        /// Looks for an already loaded symbol first and loads the family file only when none is
        /// found, so repeated commands reuse the loaded type. When neither works it logs a fatal
        /// message and returns null, so callers must check the result.
        /// </summary>
        static FamilySymbol getFamilySymbol(string gid, string familyName, string typeName)
        {
            FamilySymbol symbol = FenmeRia.LoadFamily.findLoadedFamilySymbolType(
                DalsaVia.appInfo.rt.doc, familyName, typeName);

            // Load it
            symbol = symbol ?? FenmeRia.LoadFamily.loadFamilySymbol(
                DalsaVia.appInfo.rt.doc, "vList", typeName, familyName + ".rfa", true);

            // If still null die
            if (symbol == null)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vLIST,
                    ZenbeRel.res.Str("Unable to load or find Revit family familyName=" + familyName + " ,typeName="
                        + typeName + " ,gid=" + gid), true);
                return null;
            }
            return symbol;
        }
        /// <summary>
        /// Begin a command sequence to place a hanger
        /// </summary>
        /// <param name="gid"></param>
        public static void InsertHangerCommand(string gid, string familyName, string typeName)
        {
            // Load it
            FamilySymbol symbol = getFamilySymbol(gid, familyName, typeName);
            // Set once before picking starts, so every hanger in this run uses it; getRodLength
            // uses it to decide which way the rod length is measured.
            HangerOptions.IsPipeStand = vListData.table.subCategory.getHangerSubCatType(gid) ==
                vListData.SubCategory.eSubCategoryType.PipeStands;

            // Nothing happens if the symbol could not be found or loaded, or if there is no open
            // document.
            if (symbol != null && DalsaVia.appInfo.rt.doc != null)
            {
                Transaction trans = null;

                // Keeps picking until the user cancels or an unexpected exception occurs; a
                // HangerPlacementException only rejects the current pick and the loop continues.
                while (true)
                {
                    try
                    {
                        // Pick Hanger location
                        FenmeRia.PickUtils.PointPickElement pipe = FenmeRia.PickUtils.PickPipePoint(DalsaVia.appInfo.rt.uidoc, null);
                        // The transaction starts after the pick, so a cancelled pick leaves no
                        // transaction open; each transaction covers exactly one hanger.
                        trans = new Transaction(DalsaVia.appInfo.rt.doc, "Hanger placement");
                        trans.Start();   

                        // Throws HangerPlacementException for a rejected position and returns null
                        // when the picked element has no matching straight edge line.
                        HangerData hanger = InsertHanger(pipe, symbol);
                        if (hanger != null)
                        {
                            // The table row is written before Commit, so if this insert throws,
                            // the Exception handler below rolls the new hanger back as well.
                            vListData.table.hangers.insertFromRevit(gid,
                                hanger.HangerID,    // long hanger_id, 
                                hanger.PipeDiameter,// double diameter, 
                                hanger.RodLength,   // double rod_length, 
                                hanger.TightToPipe, // bool tight_to_pipe,
                                hanger.TrapezeRodLength1, 
                                hanger.TrapezeRodLength2,
                                hanger.TrapezeLength);
                            trans.Commit();
                        }
                        else
                        {
                            // A null result means no instance was created, so nothing is kept from
                            // this pick.
                            trans.RollBack();
                        }
                        trans.Dispose();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // Stop the loop as the user escaped out of picking.
                        HangerOptions.LastLine = null;
                        // The transaction may still be null if the cancel came during the first
                        // pick. IsValidObject guards against acting on a transaction that is no
                        // longer valid.
                        if (trans != null && trans.IsValidObject)
                        {
                            trans.RollBack();
                            trans.Dispose();
                        }
                        break;
                    }
                    catch (HangerPlacementException e)
                    {
                        // The error is reported, but LastPoint and LastLine still describe the
                        // last successful hanger, so the next pick keeps spacing against it.
                        BelsaVia.log.fatal(BelsaVia.log.eApp.vLIST, e.Message, true);
                        if(trans != null)
                        {
                            trans.RollBack();
                            trans.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                        // Stop the loop as we hit an issue that suggests we bailed place a hanger
                        BelsaVia.log.warn(BelsaVia.log.eApp.vLIST, e.Message);
                        // Any other error ends the command and, like a cancel, drops the
                        // continuity state, so the next command starts fresh.
                        HangerOptions.LastLine = null;
                        if (trans != null && trans.IsValidObject)
                        {
                            trans.RollBack();
                            trans.Dispose();
                        }
                        break;
                    }
                    // Reached only for picks that did not end the loop, whether they placed a
                    // hanger or were rejected.
                    HangerOptions.Emit();
                }
            }                
        }

        /// <summary>
        /// Returns the reference of the first Point in the element's geometry, or null when there
        /// is none. ComputeReferences is needed for the Reference to be filled in, and
        /// IncludeNonVisibleObjects makes hidden points count.
        /// </summary>
        static Reference GetFamilyInstancePointReference(Element fi)
        {
            Options opts = new Options() { ComputeReferences = true, IncludeNonVisibleObjects = true };
            return fi.get_Geometry(opts).
                OfType<Autodesk.Revit.DB.Point>().
                Select(x => x.Reference).FirstOrDefault();
        }

        /// <summary>
        /// Projects the pick point onto the infinite host line by a dot product with its unit
        /// Direction. Example: origin (0,0,0), direction (1,0,0) and pick (5,2,0) give distance 5
        /// and intersect (5,0,0). A negative distance, meaning a pick before the line's origin, is
        /// rejected; a distance beyond the far end is not checked here.
        /// </summary>
        static XYZ getIntersect(Line hostLine, FenmeRia.PickUtils.PointPickElement pipe, out double distance_to_intersect)
        {
            XYZ originToPick = pipe.pick_point.Subtract(hostLine.Origin);
            distance_to_intersect = originToPick.DotProduct(hostLine.Direction);
            if (distance_to_intersect < 0)
            {
                throw new HangerPlacementException(ZenbeRel.res.Str("Invalid placement, hanger intersection is behind the pipe's origin."));
            }
            XYZ originToIntersect = hostLine.Direction.Multiply(distance_to_intersect);
            return hostLine.Origin.Add(originToIntersect);
        }

        /// <summary>
        /// Starts from the fixed RodLength option and replaces it when hanging to a level or to an
        /// elevation. Hangers measure from the support height down to the pipe, pipe stands from
        /// the pipe down to the support. Example: elevation 10 and pipe at Z 8 give 2 for a hanger,
        /// but -2 for a pipe stand, which is then rejected.
        /// </summary>
        static double getRodLength(XYZ intersect)
        {
            double rod_length = HangerOptions.RodLength;
            if (HangerOptions.HangerLayoutType == HangerLayoutTypeE.LEVEL)
            {
                if (HangerOptions.IsPipeStand)
                {
                    // LevelDatas is indexed by SelectedLevel; the level's ProjectElevation is the
                    // support height.
                    rod_length = intersect.Z - HangerOptions.LevelDatas[HangerOptions.SelectedLevel].ProjectElevation;
                }
                else
                {
                    rod_length = HangerOptions.LevelDatas[HangerOptions.SelectedLevel].ProjectElevation - intersect.Z;
                }
            }
            else if(HangerOptions.HangerLayoutType == HangerLayoutTypeE.ELEVATION)
            {
                if(HangerOptions.IsPipeStand)
                {
                    rod_length = intersect.Z - HangerOptions.HangerElevation;
                }
                else
                {
                    rod_length = HangerOptions.HangerElevation - intersect.Z;
                }
            }
            if(rod_length < 0)
            {
                throw new HangerPlacementException(ZenbeRel.res.Str("Invalid placement, hanger rod length was determined to be negative. Try Specify Rod Length instead of Hang To Level or Hang To Elevation"));
            }
            return rod_length;
        }

        /// <summary>
        /// Shifts a distance along hostLine so the point ends up exactly Spacing from LastPoint.
        /// The correction is desired spacing minus actual spacing, with its sign flipped when
        /// lineDirection runs against the host line. Example: Spacing 4 and actual 3.5 in the same
        /// direction move distance 10 to 10.5. Gaps within .001 are left unchanged.
        /// </summary>
        static double correctedDistanceToIntersect(XYZ intersect, double distance_to_intersect, Line hostLine, XYZ lineDirection)
        {

            double acActualSpacing = HangerOptions.LastPoint.DistanceTo(intersect);
            double acDesiredCorrection = HangerOptions.Spacing - acActualSpacing;

            double adjusted_distance_to_intersect = distance_to_intersect;
            if (Math.Abs(acDesiredCorrection) > .001) // Need to make a correction
            {
                if (!lineDirection.IsAlmostEqualTo(hostLine.Direction))
                {
                    // Here the host line runs against the direction of travel, so moving the point
                    // farther from LastPoint means a smaller distance along the line.
                    acDesiredCorrection *= -1;
                }
                adjusted_distance_to_intersect = distance_to_intersect + acDesiredCorrection;
                // Only overrunning the far end is rejected; a distance that becomes negative is
                // not checked here.
                if (adjusted_distance_to_intersect > hostLine.ApproximateLength)
                {
                    throw new HangerPlacementException(ZenbeRel.res.Str("Unable to achieve regular spacing as hanger would not fall on selected pipe."));
                }
            }
            return adjusted_distance_to_intersect;
        }

        /// <summary>
        /// Pushes the point away from whichever pipe end is closer than SpacingMinDistance: toward
        /// the end when it is too near endpoint 0, and back toward the start when it is too near
        /// endpoint 1. Example: minimum 1 and a point 0.4 from endpoint 0 move the distance up by
        /// 0.6. Endpoint 0 is tested first, so at most one correction is applied.
        /// </summary>
        static double enforceMinimumSpacing(Line hostLine, XYZ intersect, double distance_to_intersect, bool isValidLine)
        {
            double newDistToIntersect = distance_to_intersect;

            XYZ pt0 = hostLine.GetEndPoint(0);
            XYZ pt1 = hostLine.GetEndPoint(1);

            double acDist0 = pt0.DistanceTo(intersect);
            double acDist1 = pt1.DistanceTo(intersect);
            if (acDist0 < HangerOptions.SpacingMinDistance)
            {
                double acDesiredCorrection = HangerOptions.SpacingMinDistance - acDist0;
                newDistToIntersect = distance_to_intersect + acDesiredCorrection;
            }
            else if (acDist1 < HangerOptions.SpacingMinDistance)
            {
                double acDesiredCorrection = HangerOptions.SpacingMinDistance - acDist1;
                // Line is the same but in the other direction
                newDistToIntersect = distance_to_intersect - acDesiredCorrection;
            }

            
            // intersect is rebuilt from the corrected distance only for the spacing check below;
            // the caller's point is not changed, and the caller recomputes it from the returned
            // distance.
            intersect = hostLine.Origin.Add(hostLine.Direction.Multiply(newDistToIntersect));
            // The result must stay on the pipe and at least SpacingMinDistance from the line's
            // origin, otherwise the pipe is too short to honour the offset.
            if (newDistToIntersect > hostLine.ApproximateLength || newDistToIntersect < HangerOptions.SpacingMinDistance)
            {
                throw new HangerPlacementException(ZenbeRel.res.Str("Unable to achieve desired minimum offset due to length of pipe."));
            }
            // On a continuous line the regular spacing was already matched exactly, so any shift
            // made above would break it; such a shift is refused rather than applied.
            if(isValidLine && Math.Abs(HangerOptions.LastPoint.DistanceTo(intersect) - HangerOptions.Spacing) > .0001)
            {
                throw new HangerPlacementException(ZenbeRel.res.Str("Desired minimum offset exceeds spacing requirements, we recommend placing an intermediate hanger between the last one and the current position."));
            }
            
            return newDistToIntersect;
        }

        /// <summary>
        /// Lets the user pick an existing hanger and makes it the reference for the next placement:
        /// its first adaptive point becomes LastPoint, and the edge line of the pipe it depends on
        /// becomes LastLine. Cancelling the pick leaves the previous state untouched.
        /// </summary>
        public static void ManualPickLastHanger()
        {
            try
            {
                FamilyInstance hanger = FenmeRia.PickUtils.PickHanger(DalsaVia.appInfo.rt.uidoc);

                // Find the reference point
                IList<ElementId> adaptive_points = new List<ElementId>();
                adaptive_points = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(hanger);
                // Only the first placement point is used; hangers are located by that point
                // throughout this class.
                ReferencePoint refPt = DalsaVia.appInfo.rt.doc.GetElement(adaptive_points.FirstOrDefault()) as ReferencePoint;
                if(refPt == null)
                {
                    throw new HangerPlacementException(ZenbeRel.res.Str("Unable to find a valid adaptive point for hanger placement."));
                }

                // Find the host pipe
                long hangerId = FenmeRia.GetElementId.getElementId(hanger.Id);
                // The host is found by searching the pipes whose bounding box contains the point
                // for one that lists the hanger among its dependent elements.
                Autodesk.Revit.DB.Plumbing.Pipe hostPipe = getHostPipe(refPt.Position, hangerId);
                if (hostPipe == null)
                {
                    throw new HangerPlacementException(ZenbeRel.res.Str("Can't find associated host pipe."));
                }

                // Get the host line to set the last line appropriately
                Line hostLine = GetEdge(hostPipe, DalsaVia.appInfo.rt.doc);
                if (hostLine == null)
                {
                    throw new HangerPlacementException(ZenbeRel.res.Str("Can't find associated host line on pipe."));
                }

                // Update the options
                HangerOptions.LastLine = hostLine;
                // LastElement lets the next placement draw a dimension from this hanger.
                HangerOptions.LastElement = hanger;
                HangerOptions.LastPoint = refPt.Position;
                HangerOptions.Emit();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Ignore cancel issues as thats user input
            }
            catch (HangerPlacementException e)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vLIST, e.Message, true);
            }
            catch (Exception e)
            {
                BelsaVia.log.warn(BelsaVia.log.eApp.vLIST, e.Message);
                // After an unexpected error, continuity is dropped so that spacing is not applied
                // against a possibly half-updated state.
                HangerOptions.LastLine = null;
            }
        }

        /// <summary>
        /// Searches the desired pipe and any elbows off of it to find lines along the same path
        /// This is useful for setting the HangerOptions.LastLine when picking hangers manually
        /// </summary>
        /// <param name="pipe"></param>
        /// <param name="valid_line"></param>
        /// <returns></returns>
        public static List<Element> BuildHangerLine(FenmeRia.PickUtils.PointPickElement pipe, Line valid_line)
        {
            // Find the continuous sections of pipe with the same orientation
            // In the event the user chose an elbow we need to find the largest continuous section along the horizontal direction
            // Once we do that we can lay a hanger anywhere in that range that we need to.
            FenmeRia.ConnectedPipeUtils.ConnectedElementGroup nextElement = new FenmeRia.ConnectedPipeUtils.ConnectedElementGroup(pipe.element);

            // Breadth-first walk over the connected elements, starting from the picked one. The
            // picked element is always included without a line test. seen holds numeric ids, so
            // each element is expanded at most once even if the connections loop.
            List<Element> correctLines = new List<Element>() { nextElement.base_element};
            HashSet<long> seen = new HashSet<long>() {nextElement.Id() };
            
            // Elements attached at the ends of the picked element form the first ring of the walk.
            List<Element> candidates = nextElement.GetEndElements(null);
            // Candidate should normally be one element, unless there are 2 pipes overlapping endpoints
            while(candidates.Count > 0)
            {
                List<Element> nextSet = new List<Element>();
                foreach(Element element in candidates)
                {
                    FenmeRia.ConnectedPipeUtils.ConnectedElementGroup targetElement = 
                        new FenmeRia.ConnectedPipeUtils.ConnectedElementGroup(element);
                    if (!seen.Contains(targetElement.Id()))
                    {
                        seen.Add(targetElement.Id());
                        // We have a valid new pipe 
                        if (targetElement.IsPipe())
                        {
                            // A pipe off the valid line is skipped, and because of continue it is
                            // not expanded further, so the walk stops where the run turns away.
                            // Non-pipe elements such as fittings are never added, but the walk
                            // passes through them.
                            if(!isSameInfiniteLine(targetElement.LocationCurve, valid_line))
                            {
                                continue;
                            }
                            correctLines.Add(element);

                        }

                        // Only unseen neighbours are queued, so the walk ends once no new elements
                        // are reachable.
                        nextSet.AddRange(targetElement.GetEndElements(null).Where(x => !seen.Contains(FenmeRia.GetElementId.getElementId(x.Id))));
                    }
                }
                candidates = nextSet;
            }
            return correctLines;
        }

        /// <summary>
        /// Two lines lie on the same infinite line when they are parallel in either direction and
        /// testLine's origin projects onto validLine within .001. Example: valid origin (0,0,0)
        /// with direction (1,0,0), and test origin (7,0.0005,0) with direction (-1,0,0), are
        /// parallel once negated; the projection is (7,0,0) at distance 0.0005, so the result is
        /// true.
        /// </summary>
        static bool isSameInfiniteLine(Line testLine, Line validLine)
        {
            if(!testLine.Direction.IsAlmostEqualTo(validLine.Direction, .001) &&
                !testLine.Direction.Negate().IsAlmostEqualTo(validLine.Direction, .001))
            {
                // Line isn't the same direction so don't add it to the list
                return false;
            }

            XYZ testPt = testLine.Origin;
            double testLine_distance_to_pt = testPt.Subtract(validLine.Origin).DotProduct(validLine.Direction);
            XYZ validLinePt = validLine.Origin.Add(validLine.Direction.Multiply(testLine_distance_to_pt));
            return validLinePt.DistanceTo(testPt) <= .001;
        }

        /// <summary>
        /// Accepts the point only if it lies on the bounded line within .001, both along and across
        /// it. The distance is then clamped into [0, length], so a point a hair past an end still
        /// maps onto the curve. Example: length 10 and a point projecting at 10.0005 with no offset
        /// are accepted and clamped to 10.
        /// </summary>
        static bool TryGetDistanceToPointOnLine(Line hostLine, XYZ point, out double distance_to_intersect)
        {
            XYZ pointVector = point.Subtract(hostLine.Origin);
            distance_to_intersect = pointVector.DotProduct(hostLine.Direction);
            XYZ projectedPoint = hostLine.Origin.Add(hostLine.Direction.Multiply(distance_to_intersect));
            if(distance_to_intersect >= -.001 &&
                distance_to_intersect <= hostLine.ApproximateLength + .001 &&
                    projectedPoint.DistanceTo(point) <= .001)
            {
                // Clamp to the curve bounds before using the candidate.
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
            return false;
        }

        /// <summary>
        /// Computes the point exactly Spacing past LastPoint along the selected line and finds
        /// which pipe of the collinear run contains it. The target distance is LastPoint's
        /// projection plus Spacing, signed by whether the travel direction agrees with the line.
        /// Example: a projection of 3, Spacing 4 and opposite directions give -1, which may land on
        /// an earlier pipe of the run. All out values are reset on failure.
        /// </summary>
        static bool TryFindRegularSpacingCandidate(FenmeRia.PickUtils.PointPickElement pipe, Line selectedLine, XYZ lineDirection, out Autodesk.Revit.DB.Element candidatePipe, out Line candidateLine, out XYZ candidateIntersect, out double candidateDistance)
        {
            List<Element> validLines = BuildHangerLine(pipe, selectedLine);
            // lineDirection is a unit vector from LastPoint toward the pick, so this dot product
            // is near ±1 only when the pick lies along the line.
            double directionMatch = selectedLine.Direction.DotProduct(lineDirection);
            // Allow direction to match last line or be flipped (i.e. pipes are drawn the opposite way) to handle FlipOne
            if (Math.Abs(directionMatch) < .999)
            {
                candidatePipe = null;
                candidateLine = null;
                candidateIntersect = null;
                candidateDistance = 0;
                return false;
            }
            double targetDistance = HangerOptions.LastPoint.Subtract(selectedLine.Origin).DotProduct(selectedLine.Direction) +
                (HangerOptions.Spacing * Math.Sign(directionMatch));
            XYZ targetPoint = selectedLine.Origin.Add(selectedLine.Direction.Multiply(targetDistance));

            // The first element whose edge contains the target wins, in BuildHangerLine order,
            // which starts with the picked pipe.
            foreach(Element candidate in validLines)
            {                    
                Line candidateCurve = GetEdge(candidate, DalsaVia.appInfo.rt.doc);
                if (candidateCurve != null &&
                    TryGetDistanceToPointOnLine(candidateCurve, targetPoint, out double resolvedDistance))
                {
                    candidatePipe = candidate;
                    candidateLine = candidateCurve;
                    candidateDistance = resolvedDistance;
                    // The intersect is rebuilt on the matched line so the later steps use that
                    // pipe's own origin and direction.
                    candidateIntersect = candidateCurve.Origin.Add(candidateCurve.Direction.Multiply(resolvedDistance));
                    return true;
                }
            }

            candidatePipe = null;
            candidateLine = null;
            candidateIntersect = null;
            candidateDistance = 0;
            return false;
        }

        /// <summary>
        /// Rejects a point within .001 of the previous hanger; a null LastPoint, before any hanger
        /// exists, always passes.
        /// </summary>
        static void enforceUniquePlacement(XYZ intersect)
        {
            if (HangerOptions.LastPoint != null &&
                HangerOptions.LastPoint.DistanceTo(intersect) <= .001)
            {
                throw new HangerPlacementException(ZenbeRel.res.Str("Invalid placement, hanger would be placed in the same location as the last hanger."));
            }
        }

        /// <summary>
        /// Inserts a hanger into the model 
        /// </summary>
        /// <param name="pipe"></param>
        /// <param name="symbol"></param>
        /// <returns>The data of the adaptive component inserted</returns>
        public static HangerData InsertHanger(FenmeRia.PickUtils.PointPickElement pipe, FamilySymbol symbol)
        {
            // The location is fully decided (projection, spacing, minimum offset, uniqueness, rod
            // length) before anything is created, so every rejection throws without leaving a
            // partial instance. The caller must already have a Transaction started, since the
            // SubTransactions below need one.
            Document doc = DalsaVia.appInfo.rt.doc;
            Element pipeElement = pipe.element;

            // The edge line's Reference is what the adaptive point is hosted on later.
            Line hostLine = GetEdge(pipeElement, DalsaVia.appInfo.rt.doc);
            if(hostLine == null)
            {
                // Likely Flex Duct or something else we can't do
                return null;
            }

            double distance_to_intersect;
            XYZ intersect = getIntersect(hostLine, pipe, out distance_to_intersect);

            XYZ lineDirection = null;
            // Continuity needs an existing LastLine, a host parallel to it, and a pick lying on
            // the line through LastPoint along that direction.
            bool isValidLine = isValidContinuousLine(intersect, hostLine, out lineDirection);

            // Adjust for regular point spacing
            if (HangerOptions.RegularSpacing)
            {
                // Now if its a valid line try to match the desired spacing.
                if (isValidLine)
                {
                    // On success the hanger moves to the pipe and point that give exact spacing,
                    // which may be a different pipe from the one picked.
                    if (!TryFindRegularSpacingCandidate(pipe, hostLine, lineDirection, out Element matchedPipe, out Line matchedLine,
                        out XYZ matchedIntersect, out double matchedDistance))
                    {
                        // When no pipe of the run contains the target point, the pick is kept as
                        // it is and treated as not continuous, so no dimension is drawn and
                        // enforceMinimumSpacing skips its spacing check.
                        isValidLine = false;
                    }
                    else
                    {
                        pipeElement = matchedPipe;
                        hostLine = matchedLine;
                        intersect = matchedIntersect;
                        distance_to_intersect = matchedDistance;
                    }

                }

                // Attempt to enforce the minimum distance
                if(HangerOptions.SpacingMinDistance > 0)
                {
                    // The returned distance may move the point, so intersect is recomputed to
                    // match.
                    distance_to_intersect = enforceMinimumSpacing(hostLine, intersect, distance_to_intersect, isValidLine);
                    intersect = hostLine.Origin.Add(hostLine.Direction.Multiply(distance_to_intersect));
                }
            }

            // Checked after all the shifts, because a spacing adjustment could land on LastPoint.
            enforceUniquePlacement(intersect);

            // Calc rod length
            double rod_length = getRodLength(intersect);

            // Create the adaptive instance
            SubTransaction subtrans = new SubTransaction(doc);
            // Creation and hosting have their own SubTransaction, so a missing adaptive point can
            // be rolled back on its own before throwing.
            subtrans.Start();

            Autodesk.Revit.DB.FamilyInstance instance = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(doc, symbol);
            // The diameter comes from the final host pipe, after any switch made for regular
            // spacing.
            double pipe_diameter = pipeElement.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();
            // Parameters are set only if the family defines them; the same rod length goes to
            // whichever of several names the family uses, skipping read-only ones. ND is set
            // without a read-only check.
            Parameter param = instance.LookupParameter("ND");
            if (param != null)
                param.Set(pipe_diameter);
            // Rod Length, Hanger Length, or Rod Length 1
            param = instance.LookupParameter("Rod CL");
            if (param != null && !param.IsReadOnly)
                param.Set(rod_length);
            param = instance.LookupParameter("CenterLine to Floor");
            if (param != null && !param.IsReadOnly)
                param.Set(rod_length);
            param = instance.LookupParameter("CL System Pipe to Trapeze Pipe");
            if (param != null && !param.IsReadOnly)
                param.Set(rod_length);
            // Aligned Pipe
            param = instance.LookupParameter("Tight to Pipe");
            if (param != null && !param.IsReadOnly)
                param.Set(HangerOptions.TightToPipe ? 1 : 0);

            // Determine the adaptive point on the offset line
            PointLocationOnCurve pointLocation = new PointLocationOnCurve(PointOnCurveMeasurementType.SegmentLength, distance_to_intersect, PointOnCurveMeasureFrom.Beginning);
            PointOnEdge pt = doc.Application.Create.NewPointOnEdge(hostLine.Reference, pointLocation);

            // Get hanger start point to move to
            IList<ElementId> adaptive_points = new List<ElementId>();
            adaptive_points = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(instance);
            ReferencePoint refPt = doc.GetElement(adaptive_points.FirstOrDefault()) as ReferencePoint;

            // If unsuccessful do not add hangers
            if(refPt == null)
            {
                subtrans.RollBack();
                throw new HangerPlacementException(ZenbeRel.res.Str("Unable to find a valid adaptive point for hanger placement."));
            }

            // Now snap the ref point to the new placement
            refPt.SetPointElementReference(pt);
            // After this commit the hanger exists and sits on the pipe edge; the later steps only
            // adjust it.
            subtrans.Commit();

            // For a line running toward negative X, with no Y part and some Z part, the instance
            // is rotated by 3.14159 radians about the host line, then re-hosted on the same edge
            // point because the rotation moves its adaptive point.
            if(hostLine.Direction.X < 0 && Math.Abs(hostLine.Direction.Y) < .00001 && Math.Abs(hostLine.Direction.Z) > .00001)
            {
                subtrans.Start();
                ElementTransformUtils.RotateElement(doc, instance.Id, hostLine, 3.14159);
                adaptive_points = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(instance);
                refPt = doc.GetElement(adaptive_points.FirstOrDefault()) as ReferencePoint;

                // Now snap the ref point to the new placement
                refPt.SetPointElementReference(pt);
                subtrans.Commit();
            }

            // Must run before LastPoint and LastElement are overwritten below, since the dimension
            // spans from the previous hanger to this one. It is drawn only on a continuous line,
            // where LastElement is the previous hanger on the same run.
            if (HangerOptions.PlaceDimensions && isValidLine)
            {
                createDimension(doc, instance, intersect);
            }

            // These become the reference for the next pick's spacing, uniqueness and dimension
            // checks.
            HangerOptions.LastPoint = hostLine.Origin.Add(hostLine.Direction.Multiply(distance_to_intersect));
            HangerOptions.LastLine = hostLine;
            // Keep track of the last elbow data
            HangerOptions.LastElement = instance;

            // Each instance is made unique on insertion so there's no reason to worry about that
            long ihangerID = FenmeRia.GetElementId.getElementId(instance.Id);

            // The rod length here is the computed value; the reads below replace it with what the
            // family reports after regeneration.
            HangerData retVal = new HangerData(FenmeRia.GetElementId.getElementId(pipeElement.Id),
                                                             ihangerID,
                                                             pipe_diameter, rod_length, HangerOptions.TightToPipe);
 
            subtrans.Start();
            // Regenerating makes the family's dependent parameters reflect the values just set
            // before they are read back.
            doc.Regenerate();
            subtrans.Commit();
            
            // Retrieve values and update DB with the true revit values
            instance = (Autodesk.Revit.DB.FamilyInstance)doc.GetElement(instance.Id);
            
            // Each lookup overrides the earlier value only when the family has that parameter. For
            // trapeze-on-trapeze families, CL Rod A and CL Rod B take precedence over the
            // side-named values because they are read later.
            param = instance.LookupParameter("Rod Len");
            if (param != null)
            {
                retVal.RodLength = param.AsDouble();
            }
            param = instance.LookupParameter("CL Rod Hole Side");
            if (param != null)
            {
                retVal.TrapezeRodLength1 = param.AsDouble();
            }
            // For Trapeze on trapeze hangers
            param = instance.LookupParameter("CL Rod A");
            if (param != null)
            {
                retVal.TrapezeRodLength1 = param.AsDouble();
            }
            param = instance.LookupParameter("CL Rod Ring Side");
            if (param != null)
            {
                retVal.TrapezeRodLength2 = param.AsDouble();
            }

            // For Trapeze on Trapeze hangers
            param = instance.LookupParameter("CL Rod B");
            if (param != null)
            {
                retVal.TrapezeRodLength2 = param.AsDouble();
            }

            param = instance.LookupParameter("Trapeze Pipe Len");
            if (param != null)
            {
                retVal.TrapezeLength = param.AsDouble();
            }

            return retVal;
        }

        /// <summary>
        /// Draws a dimension between this hanger and LastElement along the segment from intersect
        /// to LastPoint, offset by DimensionOffset in the plane whose normal is Z. It does nothing
        /// when the references cannot be found, and a failure in NewDimension is only logged, so
        /// the hanger itself is still placed.
        /// </summary>
        static void createDimension(Document doc, FamilyInstance instance, XYZ intersect)
        {
            ReferenceArray references = GetReferences(doc, instance);
            if (references != null)
            {
                // Create the actual dimension
                Line hanger_line = Line.CreateBound(intersect, HangerOptions.LastPoint);
                try
                {
                    Autodesk.Revit.DB.Dimension dimension = doc.Create.NewDimension(doc.ActiveView,
                        (Line)hanger_line.CreateOffset(HangerOptions.DimensionOffset, new XYZ(0, 0, 1)),
                        references);
                }
                catch (Exception e)
                {
                    BelsaVia.log.warn(BelsaVia.log.eApp.vLIST, "Unable to create hanger dimension: " + e.Message);
                }
            }           
        }

        /// <summary>
        /// Returns the first pipe whose bounding box contains the point and lists the hanger among
        /// its dependent elements, or null. The comparison uses numeric ids from
        /// FenmeRia.GetElementId.getElementId.
        /// </summary>
        static Autodesk.Revit.DB.Plumbing.Pipe getHostPipe(XYZ point, long hid)
        {
            Autodesk.Revit.DB.FilteredElementCollector collector = new Autodesk.Revit.DB.FilteredElementCollector(DalsaVia.appInfo.rt.doc);
            ICollection<Element> found_points = collector.OfCategory(BuiltInCategory.OST_PipeCurves).
                WherePasses(new BoundingBoxContainsPointFilter(point)).ToElements();

            foreach (Element fi in found_points)
            {
                if (fi is Autodesk.Revit.DB.Plumbing.Pipe)
                {
                    List<Autodesk.Revit.DB.ElementId> ids = FenmeRia.GetElementId.getDependentElements(fi);
                    foreach (Autodesk.Revit.DB.ElementId id in ids)
                    {
                        long fid = FenmeRia.GetElementId.getElementId(id);

                        // Match!!
                        if (fid == hid)
                        {
                            return fi as Autodesk.Revit.DB.Plumbing.Pipe;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// lineDirection is the unit vector from LastPoint to intersect. Example: LastPoint (0,0,0)
        /// and intersect (0,3,0) give (0,1,0); if LastLine runs along Y that is continuous, and if
        /// it runs along X it is not. Both the host line and the travel direction may match
        /// LastLine in either sense.
        /// </summary>
        static bool isValidContinuousLine(XYZ intersect, Line hostLine, out XYZ lineDirection)
        {
            if(HangerOptions.LastLine == null)
            {
                lineDirection = null;
                return false;
            }
            lineDirection = (intersect.Subtract(HangerOptions.LastPoint)) / intersect.DistanceTo(HangerOptions.LastPoint);
            if(!hostLine.Direction.IsAlmostEqualTo(HangerOptions.LastLine.Direction) &&
                !hostLine.Direction.Negate().IsAlmostEqualTo(HangerOptions.LastLine.Direction))
            {
                return false;
            }
            return lineDirection.IsAlmostEqualTo(HangerOptions.LastLine.Direction) ||
                lineDirection.Negate().IsAlmostEqualTo(HangerOptions.LastLine.Direction);
        }

        /// <summary>
        /// Takes a point reference from the first placement point element of each hanger, so the
        /// dimension attaches to both hanger locations. If any step finds nothing, it returns null
        /// and no dimension is made.
        /// </summary>
        static ReferenceArray GetReferences(Document doc, FamilyInstance instance)
        {
            Autodesk.Revit.DB.FamilyPointPlacementReference placementReference =
                instance.GetFamilyPointPlacementReferences().FirstOrDefault();
            Autodesk.Revit.DB.FamilyPointPlacementReference lastElementReference =
                HangerOptions.LastElement.GetFamilyPointPlacementReferences().FirstOrDefault();

            if (placementReference == null || lastElementReference == null)
            {
                return null;
            }

            Element placementElement = doc.GetElement(placementReference.PointReference.ElementId);
            Element lastElement = doc.GetElement(lastElementReference.PointReference.ElementId);

            if (placementElement == null || lastElement == null)
            {
                return null;
            }

            Reference ref1 = GetFamilyInstancePointReference(placementElement);
            Reference ref2 = GetFamilyInstancePointReference(lastElement);
            if (ref1 == null || ref2 == null)
            {
                return null;
            }

            ReferenceArray references = new ReferenceArray();
            references.Append(ref1);
            references.Append(ref2);
            return references;
        }

        /// <summary>
        /// Scans the pipe's geometry in the active view for a Line whose two ends match the
        /// location curve's ends, in either order. Evaluate with normalized parameters 0 and 1
        /// gives those ends. When no such straight edge exists, the result is null.
        /// </summary>
        static Line GetEdge(Element pipe, Document document)
        {
            Options opts = new Options() { ComputeReferences = true, IncludeNonVisibleObjects = true, View = document.ActiveView };
            // There's a much easier way to get the references here but this ensures its in the desired direction.
            GeometryElement geometry = pipe.get_Geometry(opts);
            Autodesk.Revit.DB.Curve curve = (pipe.Location as LocationCurve).Curve;
            XYZ start = curve.Evaluate(0, true);
            XYZ end = curve.Evaluate(1, true);
            foreach (GeometryObject geoObject in geometry)
            {
                Line line = geoObject as Line;
                if (line != null)
                {
                    XYZ lineStart = line.Evaluate(0, true);
                    XYZ lineEnd = line.Evaluate(1, true);
                    if (start.IsAlmostEqualTo(lineStart) || start.IsAlmostEqualTo(lineEnd))
                    {
                        if (end.IsAlmostEqualTo(lineStart) || end.IsAlmostEqualTo(lineEnd))
                        {
                            return line;
                        }
                    }
                }
            }            
            return null;
        }

        /// <summary>
        /// Called from External Event Handler to update a hanger already in the data base.
        /// </summary>
        /// <param name="eid">ElementID of the hanger object</param>
        public static void UpdateHangerFromRevit(Autodesk.Revit.DB.ElementId eid)
        {
            // Reads ND, scales it by 12, passes it to PipeObject.setHangerData, and writes the
            // result to the existing table row keyed by the hanger's numeric id. An element that
            // is not a FamilyInstance is ignored, and nd stays 0 when the family has no ND
            // parameter.
            FamilyInstance instance = DalsaVia.appInfo.rt.doc.GetElement(eid) as FamilyInstance;
            if (instance != null)
            {
                double nd = 0;
                Parameter param = instance.LookupParameter("ND");
                if (param != null)
                {
                    nd = param.AsDouble() * 12;
                }
                HangerData hanger_data = PipeObject.setHangerData(instance, 0, nd);
                long HangerID = FenmeRia.GetElementId.getElementId(eid);

                // Update the questionable values
                vListData.table.hangers.setHangerLength(
                    HangerID,
                    hanger_data.RodLength,
                    hanger_data.PipeDiameter,
                    hanger_data.TightToPipe,
                    hanger_data.TightToPipe,
                    hanger_data.TrapezeRodLength1,
                    hanger_data.TrapezeRodLength2,
                    hanger_data.TrapezeLength);

            }
        }

        /// <summary>
        /// Removes Hanger from Database.  External Event 
        /// </summary>
        /// <param name="eid"></param>
        public static void DeleteHangerFromRevit(Autodesk.Revit.DB.ElementId eid)
        {
            // Only the table row is removed, keyed by the numeric id; the Revit element itself is
            // not touched here.
            long HangerID = FenmeRia.GetElementId.getElementId(eid);
            vListData.table.hangers.deleteElement(HangerID);
        }
    }

    /// <summary>
    /// Data transfer object for updating Hanger element properties
    /// </summary>
    public class HangerData
    {
        /// <summary>
        /// Numeric element ids of the host pipe and of the hanger instance.
        /// </summary>
        public long PipeID;
        public long HangerID;

        /// <summary>
        /// Family and type names default to empty; only the second constructor sets them.
        /// </summary>
        public string FamilyName = "";
        public string TypeName = "";
        public double PipeDiameter;
        public double RodLength;
        /// <summary>
        /// The trapeze values stay 0 unless InsertHanger reads them back from the family.
        /// </summary>
        public double TrapezeRodLength1;
        public double TrapezeRodLength2;
        public double TrapezeLength;
        public bool TightToPipe;

        public HangerData(long pipeID, long hangerID, double pipeDiameter, double rodLength, bool tightToPipe)
        {
            PipeID = pipeID;
            HangerID = hangerID;
            PipeDiameter = pipeDiameter;
            RodLength = rodLength;
            TightToPipe = tightToPipe;
        }

        public HangerData(long pipeID, long hangerID, double pipeDiameter, double rodLength, string familyName, string typeName, bool tightToPipe)
        {
            PipeID = pipeID;
            HangerID = hangerID;
            PipeDiameter = pipeDiameter;
            RodLength = rodLength;
            FamilyName = familyName;
            TypeName = typeName;
            TightToPipe = tightToPipe;
        }
    }

    /// <summary>
    /// Signals a rejected hanger position. The command loop reports it and lets the user pick
    /// again, whereas any other exception ends the loop.
    /// </summary>
    public class HangerPlacementException : Exception
    {
        public HangerPlacementException() { }
        public HangerPlacementException(string message) : base(message) { }
        public HangerPlacementException(string message, Exception inner) : base(message, inner) { }
    }
}
