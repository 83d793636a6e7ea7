/*
 * Runs an interactive Revit command that repeatedly asks the user for two elements that each have
 * an unconnected pipe connector, then joins the first (the mover) to the second (the target)
 * inside one transaction per pair. Sizes are reconciled first. When the radii differ and the
 * target is a union, the union is swapped for a transition fitting; otherwise a family instance's
 * connector size parameter is rewritten. The join then depends on the mover's kind: two pipes
 * merge into one, a lone pipe is stretched, a flex pipe is rebuilt, and anything else (or a pipe
 * with connected neighbours) is rotated and moved rigidly with its connected group. Connectors are
 * looked up again after every regeneration, by Id on the same element or else by nearest origin.
 * The loop ends only when picking is cancelled or fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.IO;
using FenmeRia;
using utilsNameSpace;
using static RevitUtilsNameSpace.PickUtils;
using RevitUtilsNameSpace;
using static FenmeRia.ConnectorUtilities;
using static RevitUtilsNameSpace.ElementTypeUtils;

namespace ZaldeTia.UtilitiesLibrary.xConnectSprinkler
{
    /// <summary>
    /// Holds no instance state; every member is static, so the only shared values are the constants
    /// below.
    /// </summary>
    public class ConnectSprinkler
    {
        /// <summary>
        /// Serves as the tolerance for radius differences, vector lengths and plan angles in
        /// radians alike; lengths are in Revit internal units (feet).
        /// </summary>
        private const double ConnectorSizeTolerance = 0.0001;
        /// <summary>
        /// Smallest length the XY part of a direction may have before it counts as vertical and
        /// gets no plan direction.
        /// </summary>
        private const double MinimumStablePlanComponent = 0.01;
        /// <summary>
        /// Distance, in feet, from each end of a rebuilt flex pipe to its inner control point along
        /// that end's direction.
        /// </summary>
        private const double FlexControlPointOffset = 1.0 / 3.0;

        /// <summary>
        /// Keeps asking for a mover and a target until the user cancels a pick, which returns
        /// Succeeded. Bad picks, unresolvable connectors and failed connections only show a warning
        /// and start another round.
        /// </summary>
        public static Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;

            // This loop is left only through the returns in the selection catch blocks; an
            // exception while connecting is reported and picking starts again.
            while (true)
            {
                PointPickElement mover_pick;
                PointPickElement target_pick;

                try
                {
                    // The first pick is the element that gets moved, resized or rebuilt; the
                    // second stays where it is.
                    mover_pick = PickPointOnUnconnectedPipeConnectorElement(uiDoc, ZenbeRel.res.Str("Select the element to connect"));
                    target_pick = PickPointOnUnconnectedPipeConnectorElement(uiDoc, ZenbeRel.res.Str("Select the element to connect to"));

                    // The picking helper may hand back null or an empty element instead of
                    // throwing, so both picks are checked before use.
                    if (mover_pick == null || mover_pick.element == null || target_pick == null || target_pick.element == null)
                    {
                        new msgBox(ZenbeRel.res.Str("Selected elements were not valid, please try again. "), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        continue;
                    }

                    if (mover_pick.element.Id.Equals(target_pick.element.Id))
                    {
                        new msgBox(ZenbeRel.res.Str("Select two different elements to connect. "), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        continue;
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Escape during either pick ends the command normally rather than as a
                    // failure.
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    new msgBox(string.Format(ZenbeRel.res.Str("An error occurred selecting the chosen elements. \n{0}"), ex.Message), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    BelsaVia.log.fatal(BelsaVia.log.eApp.CSharp, "ConnectThisToThat failed: " + ex.Message, true);
                    return Result.Cancelled;
                }

                // Declared outside the try so the catch below can roll back a transaction that is
                // still open.
                Transaction t = null;
                try
                {
                    // The connector nearest the click is used, so on a pipe the clicked half
                    // decides which end is joined.
                    Connector mover_connector = getClosestValidUnconnectedPipeConnector(mover_pick.element, mover_pick.pick_point);
                    if (mover_connector == null)
                    {
                        new msgBox(ZenbeRel.res.Str("Could not find a valid unconnected pipe connector on the first chosen element. "), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // No transaction has been started yet here, so continuing leaves nothing
                        // open.
                        continue;
                    }

                    Connector target_connector = getClosestValidUnconnectedPipeConnector(target_pick.element, target_pick.pick_point);
                    if (target_connector == null)
                    {
                        new msgBox(ZenbeRel.res.Str("Could not find a valid unconnected pipe connector on the second chosen element. "), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        continue;
                    }

                    // All edits for one pair (moves, rotations, deletions, new fittings) share
                    // this transaction, so a false return or an exception undoes every one of
                    // them, including a deleted union.
                    t = new Transaction(doc, "Connect This To That");
                    t.Start();

                    string error_message;
                    // On false the helper has already filled error_message, and rolling back
                    // restores the model to its state before this pair.
                    if (!ConnectPickedElements(doc, mover_pick.element, mover_connector, target_pick.element, target_connector, out error_message))
                    {
                        t.RollBack();
                        new msgBox(error_message, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        continue;
                    }

                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Only a started transaction can be rolled back; a throw before t.Start()
                    // leaves t null.
                    if (t != null && t.GetStatus() == TransactionStatus.Started) t.RollBack();

                    new msgBox(string.Format(ZenbeRel.res.Str("An error occurred connecting the chosen elements. \n{0}"), ex.Message), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    BelsaVia.log.fatal(BelsaVia.log.eApp.CSharp, "ConnectThisToThat failed: " + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// Reconciles sizes, then picks a connection strategy from the mover's kind. It returns
        /// false with a user message when sizes cannot be matched or connectors are lost after
        /// regeneration. The caller owns the transaction and rolls back on false.
        /// </summary>
        private static bool ConnectPickedElements(
            Document doc,
            Element mover_element,
            Connector mover_connector,
            Element target_element,
            Connector target_connector,
            out string error_message)
        {
            error_message = null;

            // A mismatch with a union as target is solved by replacing the union; if neither side
            // is a union the code falls through to resizing family connectors.
            if (Math.Abs(mover_connector.Radius - target_connector.Radius) > ConnectorSizeTolerance)
            {
                if (isUnion(target_element))
                {
                    return TryReplaceTargetUnionWithTransition(doc, mover_element, mover_connector, target_element, target_connector, out error_message);
                }

                // A union is only converted when it is the target, because the walk to the pipe
                // behind it starts from the target's far side.
                if (isUnion(mover_element))
                {
                    error_message = ZenbeRel.res.Str("To convert a union into a reducer, pick the union as the element to connect to.");
                    return false;
                }
            }

            // The target is resized only when the mover could not be, so the two sizes are never
            // swapped by resizing both sides against each other's old size.
            bool sizedGeometry = TryMatchFamilyConnectorSize(mover_element, mover_connector, target_connector);
            // TryMatchFamilyConnectorSize returns false for anything that is not a FamilyInstance
            // and for sizes already within tolerance, so two pipes are never resized here.
            sizedGeometry = sizedGeometry || TryMatchFamilyConnectorSize(target_element, target_connector, mover_connector);

            if (sizedGeometry)
            {
                // Regeneration pushes the new size parameter into connector geometry; the null
                // anchor makes the refresh fall back to each connector's old origin if its Id no
                // longer matches.
                doc.Regenerate();
                mover_connector = RefreshValidPipeConnector(mover_element, mover_connector, null);
                target_connector = RefreshValidPipeConnector(target_element, target_connector, null);
            }

            if (mover_connector == null || target_connector == null)
            {
                error_message = ZenbeRel.res.Str("Could not resolve the chosen connectors after updating element geometry.");
                return false;
            }

            // Still catches mismatches when neither side could be resized, such as two pipes of
            // different diameter or a read-only size parameter.
            if (Math.Abs(mover_connector.Radius - target_connector.Radius) > ConnectorSizeTolerance)
            {
                error_message = ZenbeRel.res.Str("Selected connectors have different sizes and cannot be connected directly.");
                return false;
            }

            // Two pipes are merged into the target pipe rather than joined by a fitting.
            if (isPipe(mover_element) && isPipe(target_element))
            {
                ConnectPipeToPipe(doc, (Pipe)mover_element, mover_connector, (Pipe)target_element, target_connector);
                return true;
            }

            if (isPipe(mover_element))
            {
                // A pipe that extractSystemElementIds groups with other valid elements is carried
                // along with that group instead of being stretched.
                if (ShouldTransformConnectedGroup(mover_element))
                {
                    mover_connector = PositionMoverConnectorRigidly(doc, mover_element, mover_connector, target_connector);
                    mover_connector.ConnectTo(target_connector);
                    return true;
                }

                // A lone pipe keeps its far end fixed and has its picked end moved onto the target
                // origin.
                ConnectPipeMover(doc, (Pipe)mover_element, mover_connector, target_connector, true);
                return true;
            }

            if (isFlexPipe(mover_element))
            {
                // Flex pipes are replaced by a new flex pipe running from the preserved far end to
                // the target.
                ConnectFlexPipeMover(doc, (FlexPipe)mover_element, mover_connector, target_connector, true);
                return true;
            }

            // Fittings, equipment and other family elements are rotated to face the target, moved
            // onto it, then connected.
            mover_connector = PositionMoverConnectorRigidly(doc, mover_element, mover_connector, target_connector);
            mover_connector.ConnectTo(target_connector);
            return true;
        }

        /// <summary>
        /// Replaces a union (and any unions, flanges or transitions chained behind it) with a
        /// transition fitting between the pipe found behind the chain and the mover. The mover is
        /// first placed on the union's picked face without being connected. Then the chain is
        /// deleted, and the fitting is created from connectors found again by saved origin.
        /// </summary>
        private static bool TryReplaceTargetUnionWithTransition(
            Document doc,
            Element mover_element,
            Connector mover_connector,
            Element target_element,
            Connector target_connector,
            out string error_message)
        {
            error_message = null;

            // For a two-ended union this is the face opposite the one picked.
            Connector unionOtherEnd = GetOtherEndConnector(target_element, target_connector);
            if (unionOtherEnd == null)
            {
                error_message = ZenbeRel.res.Str("Could not determine the opposite side of the selected union.");
                return false;
            }

            // The picked union is always deleted; the walk appends any further pass-through
            // fittings.
            List<ElementId> passthroughIds = new List<ElementId> { target_element.Id };
            Element preservedOwner;
            XYZ preservedOrigin;

            if (!TryResolveTransitionBaseConnector(unionOtherEnd, passthroughIds, out preservedOwner, out preservedOrigin))
            {
                error_message = ZenbeRel.res.Str("Could not find a pipe side behind the selected coupling to convert it into a reducer.");
                return false;
            }

            // The mover is positioned but not connected, because the transition fitting must
            // connect to a still-free connector.
            Connector movedConnector = PositionMoverConnectorAtTarget(doc, mover_element, mover_connector, target_connector);
            if (movedConnector == null)
            {
                error_message = ZenbeRel.res.Str("Could not position the chosen element for reducer creation.");
                return false;
            }

            // Owner and origin are saved here because a flex-pipe mover has been replaced by a new
            // element, so the owner can differ from mover_element.
            Element movedElement = movedConnector.Owner;
            XYZ movedOrigin = movedConnector.Origin;

            // Deleting the chain frees the preserved pipe end, which the
            // nearest-unconnected-connector lookup below needs.
            doc.Delete(passthroughIds);
            doc.Regenerate();

            // The two-argument overload matches by position only, since connector objects may no
            // longer be valid after the deletion.
            Connector preservedConnector = RefreshValidPipeConnector(preservedOwner, preservedOrigin);
            Connector movedUnconnected = RefreshValidPipeConnector(movedElement, movedOrigin);

            if (preservedConnector == null || movedUnconnected == null)
            {
                error_message = ZenbeRel.res.Str("Could not resolve the connectors needed to replace the union with a reducer.");
                return false;
            }

            try
            {
                // A failure here becomes a message and a false return, and the caller's rollback
                // puts the union back.
                doc.Create.NewTransitionFitting(preservedConnector, movedUnconnected);
            }
            catch (Exception ex)
            {
                error_message = string.Format(ZenbeRel.res.Str("Could not convert the selected union into a reducer. {0}"), ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rotates the mover so its connector's BasisZ points opposite the target's, meaning the
        /// two connector faces look at each other. A connected group is only turned in plan, about
        /// a vertical axis. The rotation axis passes through the mover's connector origin, so that
        /// point does not move.
        /// </summary>
        private static Connector AlignMoverConnector(Document doc, Element mover_element, Connector mover_connector, Connector target_connector, ConnectedGroupTransformContext transform_context = null)
        {
            transform_context = transform_context ?? CreateConnectedGroupTransformContext(mover_element);

            if (transform_context.IsConnectedGroup)
            {
                return AlignMoverConnectorInPlan(doc, mover_element, mover_connector, target_connector, transform_context);
            }

            //already orientated in the opposite direction, no rotation required
            if (target_connector.CoordinateSystem.BasisZ.Negate().IsAlmostEqualTo(mover_connector.CoordinateSystem.BasisZ)) return mover_connector;

            // Captured before rotating; as it lies on the rotation axis it stays put and serves as
            // the lookup anchor afterwards.
            XYZ mover_origin = mover_connector.Origin;
            //how far do we need to rotate in radians? can be calculated from the dot product
            double requested_rotation_angle = mover_connector.CoordinateSystem.BasisZ.AngleTo(target_connector.CoordinateSystem.BasisZ);
            XYZ rotation_axis;
            // An angle of zero means both face the same way and the cross product is zero, so any
            // axis perpendicular to BasisZ works; the target's BasisY is one, and the rotation of
            // -π flips the mover.
            if (requested_rotation_angle == 0)
            {
                rotation_axis = target_connector.CoordinateSystem.BasisY;
            }
            else
            {
                // Rotate around the cross product of the mover and target BasisZ, aka the temporary X axis.
                // Rotation has to be around X axis so that the BasisZ axis rotates around until it is coincident
                rotation_axis = mover_connector.CoordinateSystem.BasisZ.CrossProduct(target_connector.CoordinateSystem.BasisZ);
            }

            // The cross product also nearly vanishes when the directions are almost parallel or
            // opposite, so a non-degenerate axis is sought from the fallbacks.
            if (rotation_axis == null || rotation_axis.GetLength() <= ConnectorSizeTolerance)
            {
                rotation_axis = GetFallbackRotationAxis(mover_connector, target_connector);
            }

            if (rotation_axis == null || rotation_axis.GetLength() <= ConnectorSizeTolerance)
            {
                throw new InvalidOperationException(ZenbeRel.res.Str("Could not determine a valid rotation axis for the selected element."));
            }
            
            // The axis is normalised so that the bound line has a fixed, non-zero length of 10
            // whatever the cross product's magnitude.
            Line rotation_axis_line = Line.CreateBound(mover_origin, mover_origin.Add(rotation_axis.Normalize().Multiply(10)));
            // Rotating by the angle would make the directions coincide; subtracting π makes them
            // opposite. Example: mover +X, target +Y gives angle π/2 and axis +Z, so the rotation
            // is -π/2, which turns +X into -Y, facing +Y.
            ElementTransformUtils.RotateElements(doc, transform_context.ConnectedElementIds, rotation_axis_line, requested_rotation_angle - Math.PI);

            doc.Regenerate();

            // Re-fetched after regeneration; the rotation origin is the fallback anchor because it
            // did not move.
            Connector aligned_connector = RefreshValidPipeConnector(mover_element, mover_connector, mover_origin);
            if (aligned_connector == null)
            {
                throw new InvalidOperationException(ZenbeRel.res.Str("Could not resolve the selected connector after rotating the element."));
            }

            return aligned_connector;
        }

        /// <summary>
        /// Turns the whole connected group about a vertical axis through the mover's connector so
        /// the mover's plan direction opposes the target's. Vertical components are ignored, so the
        /// group is never tilted. If either connector points straight up or down, nothing is
        /// rotated.
        /// </summary>
        private static Connector AlignMoverConnectorInPlan(Document doc, Element mover_element, Connector mover_connector, Connector target_connector, ConnectedGroupTransformContext transform_context = null)
        {
            transform_context = transform_context ?? CreateConnectedGroupTransformContext(mover_element);

            XYZ mover_plan_direction = GetPlanConnectorDirection(mover_connector);
            // Negating the target gives the plan direction the mover must end up pointing.
            XYZ target_plan_direction = GetPlanConnectorDirection(target_connector, true);

            if (mover_plan_direction == null || target_plan_direction == null)
            {
                return mover_connector;
            }

            // Example: mover plan +X, target BasisZ -Y (negated +Y) gives atan2(1, 0) = π/2, a
            // counter-clockwise quarter turn that takes +X to +Y.
            double requested_plan_rotation = GetSignedPlanAngle(mover_plan_direction, target_plan_direction);
            if (Math.Abs(requested_plan_rotation) <= ConnectorSizeTolerance)
            {
                return mover_connector;
            }

            XYZ rotation_origin = mover_connector.Origin;
            Line rotation_axis_line = Line.CreateBound(rotation_origin, rotation_origin.Add(XYZ.BasisZ.Multiply(10)));
            ElementTransformUtils.RotateElements(doc, transform_context.ConnectedElementIds, rotation_axis_line, requested_plan_rotation);

            doc.Regenerate();

            Connector aligned_connector = RefreshValidPipeConnector(mover_element, mover_connector, rotation_origin);
            if (aligned_connector == null)
            {
                throw new InvalidOperationException(ZenbeRel.res.Str("Could not resolve the selected connector after rotating the connected group."));
            }

            return aligned_connector;
        }

        /// <summary>
        /// Finds the current connector on element first by the same connector Id. If that Id is no
        /// longer a valid unconnected pipe connector, it takes the nearest valid unconnected one to
        /// anchor, or to the connector's previous origin when no anchor is given.
        /// </summary>
        private static Connector RefreshValidPipeConnector(Element element, Connector connector, XYZ anchor = null)
        {
            if (element == null || connector == null) return null;

            Connector refreshed_connector = RefreshConnectorByIdentity(element, connector);
            if (refreshed_connector != null) return refreshed_connector;

            XYZ validation_anchor = anchor ?? connector.Origin;
            return RefreshValidPipeConnector(element, validation_anchor);
        }

        /// <summary>
        /// Only a connector that is still valid and still an unconnected pipe connector can match,
        /// so a connector that became connected is reported as missing.
        /// </summary>
        private static Connector RefreshConnectorByIdentity(Element element, Connector connector)
        {
            var cs_iterator = FenmeRia.ConnectorUtilities.getConnectorSetIterator(element, true);
            if (cs_iterator == null) return null;

            while (cs_iterator.MoveNext())
            {
                if (cs_iterator.Current is Connector candidate &&
                    candidate.IsValidObject &&
                    isValidUnconnectedPipeConnector(candidate) &&
                    candidate.Id == connector.Id)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Position-only lookup, used once old connector objects may be gone.
        /// </summary>
        private static Connector RefreshValidPipeConnector(Element element, XYZ anchor)
        {
            if (element == null || anchor == null) return null;

            return getClosestValidUnconnectedPipeConnector(element, anchor);
        }

        /// <summary>
        /// Walks outward from start_connector through connected unions, flanges and transitions
        /// until it reaches a pipe or flex pipe, whose owner and connector origin it returns. Each
        /// fitting passed through is appended to passthrough_ids. Any other element type or a dead
        /// end fails. Example: union, then flange, then pipe leaves passthrough_ids as [union,
        /// flange] and returns the pipe.
        /// </summary>
        private static bool TryResolveTransitionBaseConnector(Connector start_connector, List<ElementId> passthrough_ids, out Element preserved_owner, out XYZ preserved_origin)
        {
            preserved_owner = null;
            preserved_origin = null;

            Connector walk_connector = getNextConnector(start_connector);
            while (walk_connector != null)
            {
                if (isPipeOrFlexPipe(walk_connector.Owner))
                {
                    preserved_owner = walk_connector.Owner;
                    preserved_origin = walk_connector.Origin;
                    return true;
                }

                if (isUnionOrFlange(walk_connector.Owner) || isTransition(walk_connector.Owner))
                {
                    passthrough_ids.Add(walk_connector.Owner.Id);
                    // The walk continues from the fitting's other end, so a fitting with more than
                    // two ends follows whichever other end GetOtherEndConnector finds first.
                    Connector next_end = GetOtherEndConnector(walk_connector.Owner, walk_connector);
                    if (next_end == null) return false;

                    walk_connector = getNextConnector(next_end);
                    continue;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns the first candidate longer than the tolerance, trying the target's BasisY, the
        /// mover's BasisY, then two cross products; the result need not be unit length, and callers
        /// normalise it.
        /// </summary>
        private static XYZ GetFallbackRotationAxis(Connector mover_connector, Connector target_connector)
        {
            XYZ[] candidates = new XYZ[]
            {
                target_connector.CoordinateSystem.BasisY,
                mover_connector.CoordinateSystem.BasisY,
                mover_connector.CoordinateSystem.BasisZ.CrossProduct(XYZ.BasisZ),
                mover_connector.CoordinateSystem.BasisZ.CrossProduct(XYZ.BasisX)
            };

            foreach (XYZ candidate in candidates)
            {
                if (candidate != null && candidate.GetLength() > ConnectorSizeTolerance)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the unit plan direction of the connector's BasisZ, or its reverse when negate is
        /// set, or null when it is nearly vertical.
        /// </summary>
        private static XYZ GetPlanConnectorDirection(Connector connector, bool negate = false)
        {
            if (connector == null) return null;

            XYZ raw_direction = FlattenAndNormalize(negate ? connector.CoordinateSystem.BasisZ.Negate() : connector.CoordinateSystem.BasisZ);
            if (raw_direction != null) return raw_direction;

            return null;
        }

        /// <summary>
        /// Drops Z and rescales. Example: (0.6, 0, 0.8) flattens to length 0.6 and returns (1, 0,
        /// 0); (0.005, 0, 1) has plan length 0.005 below 0.01 and returns null.
        /// </summary>
        private static XYZ FlattenAndNormalize(XYZ direction)
        {
            if (direction == null) return null;

            XYZ flattened = new XYZ(direction.X, direction.Y, 0);
            double length = flattened.GetLength();
            if (length < MinimumStablePlanComponent) return null;

            return flattened.Divide(length);
        }

        /// <summary>
        /// Uses atan2 of the cross product's Z and the dot product to give an angle in (-π, π],
        /// positive when turning counter-clockwise seen from above; inputs are unit plan vectors.
        /// </summary>
        private static double GetSignedPlanAngle(XYZ from_direction, XYZ to_direction)
        {
            XYZ cross_product = from_direction.CrossProduct(to_direction);
            double dot_product = from_direction.DotProduct(to_direction);
            return Math.Atan2(cross_product.DotProduct(XYZ.BasisZ), dot_product);
        }

        /// <summary>
        /// True when more than one valid, distinct element is grouped with the mover.
        /// </summary>
        private static bool ShouldTransformConnectedGroup(Element mover_element)
        {
            return GetConnectedGroupElementIds(mover_element).Count > 1;
        }

        /// <summary>
        /// Filters extractSystemElementIds down to ids that are set and resolve to live elements,
        /// removing duplicates by integer value.
        /// </summary>
        private static List<ElementId> GetConnectedGroupElementIds(Element mover_element)
        {
            return FenmeRia.ConnectorUtilities.extractSystemElementIds(mover_element)
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .Where(id =>
                {
                    Element element = mover_element.Document.GetElement(id);
                    return element != null && element.IsValidObject;
                })
                .Distinct(new ElementIdEqualityComparer())
                .ToList();
        }

        /// <summary>
        /// Built once per positioning so the move, rotate and move steps all transform the same set
        /// of ids.
        /// </summary>
        private static ConnectedGroupTransformContext CreateConnectedGroupTransformContext(Element mover_element)
        {
            return new ConnectedGroupTransformContext(GetConnectedGroupElementIds(mover_element));
        }

        /// <summary>
        /// No plan rotation is needed when the connectors already oppose in 3D, when either is
        /// vertical, or when the plan angle is within tolerance.
        /// </summary>
        private static bool NeedsPlanRotation(Connector mover_connector, Connector target_connector)
        {
            if (mover_connector == null || target_connector == null) return false;

            if (target_connector.CoordinateSystem.BasisZ.Negate().IsAlmostEqualTo(mover_connector.CoordinateSystem.BasisZ)) return false;

            XYZ mover_plan_direction = GetPlanConnectorDirection(mover_connector);
            XYZ target_plan_direction = GetPlanConnectorDirection(target_connector, true);
            if (mover_plan_direction == null || target_plan_direction == null) return false;

            return Math.Abs(GetSignedPlanAngle(mover_plan_direction, target_plan_direction)) > ConnectorSizeTolerance;
        }

        /// <summary>
        /// Translates every element in the context by the vector from the mover's connector origin
        /// to target_origin; a move shorter than the tolerance is skipped. The connector is
        /// re-found, with target_origin as the position fallback.
        /// </summary>
        private static Connector MoveMoverConnectorToTarget(Document doc, Element mover_element, Connector mover_connector, XYZ target_origin, ConnectedGroupTransformContext transform_context = null)
        {
            transform_context = transform_context ?? CreateConnectedGroupTransformContext(mover_element);

            XYZ move_vector = target_origin - mover_connector.Origin;
            if (move_vector.GetLength() > ConnectorSizeTolerance)
            {
                ElementTransformUtils.MoveElements(doc, transform_context.ConnectedElementIds, move_vector);
                doc.Regenerate();
            }

            Connector moved_connector = RefreshValidPipeConnector(mover_element, mover_connector, target_origin);
            if (moved_connector == null)
            {
                throw new InvalidOperationException(ZenbeRel.res.Str("Could not resolve the selected connector after moving the connected group."));
            }

            return moved_connector;
        }

        /// <summary>
        /// Groups are moved onto the target first and only then turned in plan about the mover
        /// connector, which by then sits on the target. A single element gets full 3D alignment
        /// first and is moved after.
        /// </summary>
        private static Connector PositionMoverConnectorRigidly(Document doc, Element mover_element, Connector mover_connector, Connector target_connector)
        {
            ConnectedGroupTransformContext transform_context = CreateConnectedGroupTransformContext(mover_element);

            if (transform_context.IsConnectedGroup)
            {
                mover_connector = MoveMoverConnectorToTarget(doc, mover_element, mover_connector, target_connector.Origin, transform_context);

                if (NeedsPlanRotation(mover_connector, target_connector))
                {
                    mover_connector = AlignMoverConnectorInPlan(doc, mover_element, mover_connector, target_connector, transform_context);
                    // Rotation pivots on the connector origin, so this second move only re-snaps a
                    // drift and does nothing when the origin stayed within tolerance.
                    mover_connector = MoveMoverConnectorToTarget(doc, mover_element, mover_connector, target_connector.Origin, transform_context);
                }

                return mover_connector;
            }

            mover_connector = AlignMoverConnector(doc, mover_element, mover_connector, target_connector, transform_context);
            return MoveMoverConnectorToTarget(doc, mover_element, mover_connector, target_connector.Origin, transform_context);
        }

        /// <summary>
        /// Places the mover's connector at the target without connecting it, choosing the same
        /// strategy as ConnectPickedElements. For a flex pipe the returned connector belongs to the
        /// new replacement element.
        /// </summary>
        private static Connector PositionMoverConnectorAtTarget(Document doc, Element mover_element, Connector mover_connector, Connector target_connector)
        {
            if (isPipe(mover_element))
            {
                if (ShouldTransformConnectedGroup(mover_element))
                {
                    return PositionMoverConnectorRigidly(doc, mover_element, mover_connector, target_connector);
                }

                return ConnectPipeMover(doc, (Pipe)mover_element, mover_connector, target_connector, false);
            }

            if (isFlexPipe(mover_element))
            {
                return ConnectFlexPipeMover(doc, (FlexPipe)mover_element, mover_connector, target_connector, false);
            }

            return PositionMoverConnectorRigidly(doc, mover_element, mover_connector, target_connector);
        }

        /// <summary>
        /// Merges two pipes. The mover is first aligned onto the target connector, then the target
        /// pipe is redrawn to span from its own far end to the mover's far end, and the mover is
        /// deleted. Neighbours at both far ends are reconnected to the target.
        /// </summary>
        private static void ConnectPipeToPipe(Document doc, Pipe mover_pipe, Connector mover_connector, Pipe target_pipe, Connector target_connector)
        {
            Connector alignedMover = PositionMoverConnectorRigidly(doc, mover_pipe, mover_connector, target_connector);

            Connector moverOtherEnd = GetOtherEndConnector(mover_pipe, alignedMover);
            Connector targetOtherEnd = GetOtherEndConnector(target_pipe, target_connector);
            if (moverOtherEnd == null || targetOtherEnd == null)
            {
                throw new InvalidOperationException(ZenbeRel.res.Str("Could not resolve both pipe ends needed to merge the selected pipes."));
            }

            LocationCurve targetLocation = target_pipe.Location as LocationCurve;
            if (targetLocation == null)
            {
                throw new InvalidOperationException(ZenbeRel.res.Str("Could not determine the target pipe geometry."));
            }

            // Keeps the target's unpicked end at the same curve parameter. Example: if the picked
            // end is the curve start, the far end is the curve end, so the new curve runs from the
            // mover's far end to the target's far end.
            bool targetKeepsStart = IsPipeConnectorAtCurveStart(targetLocation, target_connector);
            // Recorded before the curve change and the deletion, while both pipes' far-end
            // neighbours can still be read.
            List<PipeReconnectData> reconnect_data = new List<PipeReconnectData>
            {
                GetPipeReconnectData(mover_pipe, alignedMover),
                GetPipeReconnectData(target_pipe, target_connector)
            };

            XYZ keepStart = targetOtherEnd.Origin;
            XYZ keepEnd = moverOtherEnd.Origin;
            targetLocation.Curve = targetKeepsStart
                ? Line.CreateBound(keepEnd, keepStart)
                : Line.CreateBound(keepStart, keepEnd);

            // Deleting the mover frees its far-end neighbour, whose connector then lies at the
            // target's new end and can be reconnected.
            doc.Delete(mover_pipe.Id);
            doc.Regenerate();

            TryReconnectPipe(reconnect_data, target_pipe);
        }

        private static bool IsPipeConnectorAtCurveStart(LocationCurve pipe_location, Connector pipe_connector)
        {
            Line pipe_line = pipe_location == null ? null : pipe_location.Curve as Line;
            if (pipe_line == null || pipe_connector == null) return false;

            // Returns false for curved or missing locations; otherwise compares the curve's start
            // point with the connector origin.
            return pipe_line.Evaluate(0, true).IsAlmostEqualTo(pipe_connector.Origin);
        }

        /// <summary>
        /// Keeps the pipe's other end fixed and moves the picked end onto the target origin. When
        /// the target does not lie straight ahead along the pipe, the pipe is first shifted so its
        /// picked connector lies on the target's axis. Example: target at (0,0,0) with BasisZ +X
        /// and pipe end at (5,2,0) gives projected distance 5, point (5,0,0), shift (0,-2,0), then
        /// the end is set to (0,0,0).
        /// </summary>
        private static Connector ConnectPipeMover(Document doc, Pipe pipe, Connector pipe_connector, Connector target_connector, bool connect = true)
        {
            LocationCurve pipe_location = pipe.Location as LocationCurve;
            Line pipe_line = pipe_location == null ? null : pipe_location.Curve as Line;
            if (pipe_location == null || pipe_line == null)
            {
                throw new InvalidOperationException(ZenbeRel.res.Str("Could not determine the selected pipe geometry."));
            }

            XYZ move_vector = target_connector.Origin - pipe_connector.Origin;
            XYZ pipe_axis = move_vector.GetLength() < ConnectorSizeTolerance ? XYZ.Zero : move_vector.Normalize();
            // Signed distance of the pipe connector along the target's BasisZ; adding it back
            // gives the foot of the perpendicular on the target's axis line.
            double projected_distance = (pipe_connector.Origin - target_connector.Origin).DotProduct(target_connector.CoordinateSystem.BasisZ);
            XYZ projected_connector_origin = target_connector.Origin + projected_distance * target_connector.CoordinateSystem.BasisZ;
            // Computed before any move; a pure translation does not change which end is the start.
            bool connector_is_start = pipe_line.Evaluate(0, true).IsAlmostEqualTo(pipe_connector.Origin);

            // No shift is made when already at the target, or when the target lies on the pipe's
            // own line beyond the picked end (backwards from a start connector, forwards from an
            // end connector), because lengthening alone then reaches it.
            if (!(move_vector.GetLength() < ConnectorSizeTolerance || (connector_is_start ? pipe_axis.Negate().IsAlmostEqualTo(pipe_line.Direction) : pipe_axis.IsAlmostEqualTo(pipe_line.Direction))))
            {
                ElementTransformUtils.MoveElement(doc, pipe.Id, projected_connector_origin - pipe_connector.Origin);
                // The location changed, so the cached line is re-read before its end points are
                // used.
                pipe_line = pipe_location.Curve as Line;
            }

            XYZ fixed_start = pipe_line.Evaluate(0, true);
            XYZ fixed_end = pipe_line.Evaluate(1, true);
            // Line.CreateBound throws if the target origin coincides with the fixed end; Execute
            // then reports the error and rolls back.
            pipe_location.Curve = connector_is_start
                ? Line.CreateBound(target_connector.Origin, fixed_end)
                : Line.CreateBound(fixed_start, target_connector.Origin);

            doc.Regenerate();

            Connector aligned_connector = RefreshValidPipeConnector(pipe, pipe_connector, target_connector.Origin);
            if (aligned_connector == null)
            {
                throw new InvalidOperationException(ZenbeRel.res.Str("Could not resolve the selected pipe connector after moving the pipe."));
            }

            if (connect)
            {
                aligned_connector.ConnectTo(target_connector);
            }

            return aligned_connector;
        }

        /// <summary>
        /// For each valid record, connects any unconnected connector of the pipe whose origin
        /// matches the recorded position to the recorded neighbour connector.
        /// </summary>
        private static void TryReconnectPipe(List<PipeReconnectData> reconnect_data, Pipe pipe)
        {
            foreach (PipeReconnectData connection in reconnect_data)
            {
                if (!connection.valid) continue;

                var cs_iterator = getConnectorSetIterator(pipe, false);
                if (cs_iterator == null) continue;

                while (cs_iterator.MoveNext())
                {
                    if (cs_iterator.Current is Connector pipe_connector &&
                        !pipe_connector.IsConnected &&
                        pipe_connector.Origin.IsAlmostEqualTo(connection.origin))
                    {
                        pipe_connector.ConnectTo(connection.connector);
                    }
                }
            }
        }

        /// <summary>
        /// Captures the neighbour at the far end from unconnected_connector; the record stays
        /// invalid when that end is unconnected or no neighbour connector is found.
        /// </summary>
        private static PipeReconnectData GetPipeReconnectData(Pipe pipe, Connector unconnected_connector)
        {
            PipeReconnectData reconnect_data = new PipeReconnectData();
            Connector other_end_connector = GetOtherEndConnector(pipe, unconnected_connector);
            if (other_end_connector == null || !other_end_connector.IsConnected) return reconnect_data;

            Connector connected_connector = getNextConnector(other_end_connector);
            if (connected_connector == null) return reconnect_data;

            reconnect_data.origin = other_end_connector.Origin;
            reconnect_data.connector = connected_connector;
            reconnect_data.valid = true;
            return reconnect_data;
        }

        /// <summary>
        /// Replaces the flex pipe with a new one running from the old far end to the target,
        /// copying type, diameter and offset. The far-end neighbour is reconnected to the new flex
        /// pipe, and the old one is deleted. With connect_target false the target end is left free
        /// and re-found after regeneration.
        /// </summary>
        private static Connector ConnectFlexPipeMover(Document doc, FlexPipe flex_pipe, Connector flex_connector, Connector target_connector, bool connect_target = true)
        {
            Connector preserved_external = GetOtherEndConnector(flex_pipe, flex_connector);
            if (preserved_external == null)
            {
                throw new InvalidOperationException(ZenbeRel.res.Str("Could not determine the opposite end of the selected flex pipe."));
            }

            Connector preserved_connected = getNextConnector(preserved_external);
            // Disconnected first because the new flex pipe connects to this neighbour before the
            // old one is deleted.
            if (preserved_connected != null && preserved_external.IsConnectedTo(preserved_connected))
            {
                preserved_external.DisconnectFrom(preserved_connected);
            }

            ElementId systemTypeId = GetFlexSystemTypeId(flex_pipe, preserved_connected, target_connector.Owner);
            ElementId flexTypeId = flex_pipe.GetTypeId();
            ElementId levelId = GetBestLevelId(flex_pipe, preserved_connected == null ? null : preserved_connected.Owner, target_connector.Owner);
            // The neighbour's BasisZ points out of the neighbour into the flex pipe; without a
            // neighbour the flex end's reversed BasisZ gives the same sense.
            XYZ preservedDirection = preserved_connected != null && preserved_connected.IsValidObject
                ? preserved_connected.CoordinateSystem.BasisZ
                : preserved_external.CoordinateSystem.BasisZ.Negate();

            XYZ targetDirection = target_connector.CoordinateSystem.BasisZ;
            double direct_distance = preserved_external.Origin.DistanceTo(target_connector.Origin);
            // The four points are the far end, one control point a third of a foot out along
            // preservedDirection, one a third of a foot out from the target along its BasisZ, and
            // the target origin.
            FlexPipe newFlex = FlexPipe.Create(doc, systemTypeId, flexTypeId, levelId, preservedDirection, targetDirection, new List<XYZ>
            {
                preserved_external.Origin,
                preserved_external.Origin.Add(preservedDirection.Multiply(FlexControlPointOffset)),
                target_connector.Origin.Add(targetDirection.Multiply(FlexControlPointOffset)),
                target_connector.Origin
            });

            Parameter sourceLength = flex_pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            if (sourceLength != null)
            {
                Parameter targetLength = newFlex.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (targetLength != null && !targetLength.IsReadOnly)
                {
                    targetLength.Set(sourceLength.AsDouble());
                }
            }

            Parameter sourceBendLevel = flex_pipe.get_Parameter(BuiltInParameter.RBS_OFFSET_PARAM);
            if (sourceBendLevel != null)
            {
                Parameter targetBendLevel = newFlex.get_Parameter(BuiltInParameter.RBS_OFFSET_PARAM);
                if (targetBendLevel != null && !targetBendLevel.IsReadOnly)
                {
                    targetBendLevel.Set(sourceBendLevel.AsDouble());
                }
            }

            // The end nearest the target origin is the moving end; the other end is the one joined
            // back to the preserved neighbour.
            Connector new_mover_connector = getClosestValidUnconnectedPipeConnector(newFlex, target_connector.Origin);
            Connector new_preserved_connector = GetOtherEndConnector(newFlex, new_mover_connector);
            if (new_mover_connector == null || new_preserved_connector == null)
            {
                // The replacement is removed before throwing so it is not left half connected if
                // the transaction were committed elsewhere.
                doc.Delete(newFlex.Id);
                throw new InvalidOperationException(ZenbeRel.res.Str("Could not resolve connectors on the replacement flex pipe."));
            }

            if (preserved_connected != null)
            {
                new_preserved_connector.ConnectTo(preserved_connected);
            }

            if (connect_target)
            {
                new_mover_connector.ConnectTo(target_connector);
            }

            doc.Delete(flex_pipe.Id);
            doc.Regenerate();

            if (!connect_target)
            {
                // Deletion and regeneration follow the lookup above, so the free connector is
                // fetched again for the union-replacement caller.
                return getClosestValidUnconnectedPipeConnector(newFlex, target_connector.Origin);
            }

            return new_mover_connector;
        }

        /// <summary>
        /// Returns the first valid End-type, non-logical connector on element that is not the given
        /// one. For a two-ended pipe or union this is the opposite end; with more ends it is
        /// whichever the iterator yields first.
        /// </summary>
        private static Connector GetOtherEndConnector(Element element, Connector connector)
        {
            var cs_iterator = getConnectorSetIterator(element, false);
            if (cs_iterator == null) return null;

            while (cs_iterator.MoveNext())
            {
                if (cs_iterator.Current is Connector candidate && candidate.IsValidObject &&
                    (candidate.Id != connector.Id || !candidate.Owner.Id.Equals(connector.Owner.Id)) &&
                    candidate.ConnectorType == ConnectorType.End && !checkIfLogicalConnector(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the reference connector's size into the family instance parameter that drives
        /// this connector. Diameter is preferred, falling back to radius. It returns true only when
        /// a writable parameter was set, and the geometry changes after regeneration. Example:
        /// reference radius 0.05 sets a diameter parameter to 0.1 or a radius parameter to 0.05.
        /// </summary>
        private static bool TryMatchFamilyConnectorSize(Element element, Connector element_connector, Connector reference_connector)
        {
            FamilyInstance familyInstance = element as FamilyInstance;
            if (familyInstance == null) return false;
            if (Math.Abs(element_connector.Radius - reference_connector.Radius) <= ConnectorSizeTolerance) return false;

            bool diameterBased = true;
            Parameter element_connector_diameter = FenmeRia.ConnectorUtilities.GetConnectorSizeParameter(
                familyInstance,
                element_connector,
                BuiltInParameter.CONNECTOR_DIAMETER);

            if (element_connector_diameter == null)
            {
                diameterBased = false;
                element_connector_diameter = FenmeRia.ConnectorUtilities.GetConnectorSizeParameter(
                    familyInstance,
                    element_connector,
                    BuiltInParameter.CONNECTOR_RADIUS);
            }

            if (element_connector_diameter == null || element_connector_diameter.IsReadOnly) return false;

            if (diameterBased)
            {
                element_connector_diameter.Set(reference_connector.Radius * 2);
            }
            else
            {
                element_connector_diameter.Set(reference_connector.Radius);
            }

            return true;
        }

        /// <summary>
        /// Takes the piping system type from the old flex pipe, then from the preserved neighbour's
        /// owner, then from the target's owner, throwing if none has one.
        /// </summary>
        private static ElementId GetFlexSystemTypeId(FlexPipe flex_pipe, Connector preserved_external, Element target_element)
        {
            ElementId systemTypeId = GetPipingSystemTypeId(flex_pipe);
            if (systemTypeId != ElementId.InvalidElementId) return systemTypeId;

            systemTypeId = GetPipingSystemTypeId(preserved_external == null ? null : preserved_external.Owner);
            if (systemTypeId != ElementId.InvalidElementId) return systemTypeId;

            systemTypeId = GetPipingSystemTypeId(target_element);
            if (systemTypeId != ElementId.InvalidElementId) return systemTypeId;

            throw new InvalidOperationException(ZenbeRel.res.Str("Could not determine the piping system type for the flex pipe."));
        }

        private static ElementId GetPipingSystemTypeId(Element element)
        {
            if (element == null) return ElementId.InvalidElementId;

            Parameter parameter = element.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
            if (parameter == null) return ElementId.InvalidElementId;

            // A missing id is normalised to InvalidElementId so callers compare against one
            // sentinel.
            return parameter.AsElementId() ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Returns the level of the first element that has one, in argument order (flex pipe,
        /// neighbour, target); null entries are skipped.
        /// </summary>
        private static ElementId GetBestLevelId(params Element[] elements)
        {
            foreach (Element element in elements)
            {
                if (element != null && element.LevelId != ElementId.InvalidElementId)
                {
                    return element.LevelId;
                }
            }

            throw new InvalidOperationException(ZenbeRel.res.Str("Could not determine a level for the new flex pipe."));
        }

        /// <summary>
        /// Remembers a neighbour connector and the position where it should be reattached; only
        /// records with valid set are used.
        /// </summary>
        private class PipeReconnectData
        {
            public Connector connector;
            public bool valid = false;
            public XYZ origin = new XYZ();
        }

        /// <summary>
        /// Carries the id set that every move and rotation of one positioning step acts on; a null
        /// list becomes empty.
        /// </summary>
        private class ConnectedGroupTransformContext
        {
            public ConnectedGroupTransformContext(List<ElementId> connected_element_ids)
            {
                ConnectedElementIds = connected_element_ids ?? new List<ElementId>();
            }

            public List<ElementId> ConnectedElementIds { get; private set; }

            public bool IsConnectedGroup
            {
                // A single element (or none) is not treated as a group and gets full 3D alignment
                // instead of plan-only rotation.
                get { return ConnectedElementIds.Count > 1; }
            }
        }

        /// <summary>
        /// Compares ids by the integer value from GetElementId.getElementId, with a matching hash,
        /// so Distinct drops ids that are equal in value but distinct objects.
        /// </summary>
        private class ElementIdEqualityComparer : IEqualityComparer<ElementId>
        {
            public bool Equals(ElementId x, ElementId y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;

                return GetElementId.getElementId(x) == GetElementId.getElementId(y);
            }

            public int GetHashCode(ElementId obj)
            {
                return obj == null ? 0 : GetElementId.getElementId(obj).GetHashCode();
            }
        }
    }
}
