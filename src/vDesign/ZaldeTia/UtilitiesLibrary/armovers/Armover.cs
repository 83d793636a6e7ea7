/*
 * Connects selected sprinklers to branch pipes. After the user box-selects unconnected sprinklers
 * of the configured type, the branch is either picked by hand or found for each sprinkler as the
 * nearest straight pipe with a horizontal run. In manual mode the mapped tee points are sorted by
 * distance, merged into groups, and each group is connected one step behind the loop: a group is
 * wired only after the next group's tee point has been checked against it. Back-to-back pairs
 * share one tee point and are joined with a cross or two taps. Every edit runs inside a single
 * Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenbeRel;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BelsaVia;
using ZaldeTia.UtilitiesLibrary.xSprinkler2Tee;
using RevitUtilsNameSpace;
using utilsNameSpace;
using ConnectorUtilities = FenmeRia.ConnectorUtilities;

namespace ZaldeTia.UtilitiesLibrary.armovers
{
    public class Armover
    {
        /// <summary>
        /// Tee points closer than this are treated as one shared point when pairing sprinklers back
        /// to back.
        /// </summary>
        private const double BackToBackOriginTolerance = 0.001;
        /// <summary>
        /// Two route directions count as opposed only if the dot product of their unit vectors is
        /// at most this value, which means roughly 172 degrees apart or more.
        /// </summary>
        private const double BackToBackDirectionTolerance = -0.99;

        /// <summary>
        /// One connection unit on the branch. It holds either a single sprinkler or a back-to-back
        /// pair that shares Origin. Distance is used as the sort key, and connectMappedSprinklers
        /// rewrites Origin when it moves the tee point.
        /// </summary>
        private class ArmoverConnectionGroup
        {
            public List<FamilyInstance> Sprinklers { get; set; }

            public XYZ Origin { get; set; }

            public double Distance { get; set; }

            public bool IsBackToBack { get; set; }
        }

        /// <summary>
        /// The best pipe found for one sprinkler in auto mode, together with the tee point
        /// projected onto it and the distance from the sprinkler connector to that tee point.
        /// </summary>
        private class AutoPipeCandidate
        {
            public Pipe Pipe { get; set; }

            public ArmoverUtilities.PipeAttributes PipeAttributes { get; set; }

            public XYZ TeeOrigin { get; set; }

            public double Distance { get; set; }
        }

        public Document doc;
        public UIApplication uiapp;
        public UIDocument uidoc;
        public Autodesk.Revit.ApplicationServices.Application app;
        public AddInId AppId;

        /// <summary>
        /// Always returns 0, whether or not anything was connected. A cancelled or failed selection
        /// ends the command without showing a message. An empty selection shows the type-specific
        /// message that selectSprinklers wrote to errMsg.
        /// </summary>
        public int process(ArmoverUtilities.ArmoverOptions arm_opt, UIApplication uiapp)
        {
            // Legacy option layouts must be normalized before any UsesXxx or IsSidewall check
            // below reads the options.
            arm_opt.NormalizeLegacyLayout();
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;
            IList<Element> sprinklers = new List<Element>();
            string errMsg;
            try
            {
                sprinklers = selectSprinklers(uidoc, arm_opt, out errMsg);
                if (sprinklers.Count == 0)
                {
                    new msgBox(errMsg, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return 0;
                }
            }
            catch
            {
                return 0;
            }

            // Auto mode picks a pipe for each sprinkler, so the user is not asked to pick a
            // branch.
            if (arm_opt.auto_select_pipe)
            {
                return processAutoPipes(doc, sprinklers, arm_opt);
            }

            Pipe pipe;
            try
            {
                // PickObject throws when the user cancels. The catch turns that into a silent
                // exit.
                Reference ref1 = uidoc.Selection.PickObject(ObjectType.Element, new SelectionFilters.PipeFilter(), res.Str("Pick Branch"));
                pipe = (Pipe)doc.GetElement(ref1.ElementId);
            }
            catch
            {
                return 0;
            }

            return processManualPipe(doc, pipe, sprinklers, arm_opt);
        }

        /// <summary>
        /// Anything that is not sidewall or upright falls through to pendent. The message is set
        /// before picking so the caller can show it if the user selects nothing that passes the
        /// filter.
        /// </summary>
        private IList<Element> selectSprinklers(UIDocument uidoc, ArmoverUtilities.ArmoverOptions arm_opt, out string errMsg)
        {
            if (arm_opt.sprinklerType == ArmoverSprinklerType.SIDEWALL)
            {
                errMsg = res.Str("Please select horizontal sidewall sprinklers.");
                return uidoc.Selection.PickElementsByRectangle(new SelectionFilters.UnconnectedSidewallSprinklerFilter(), res.Str("Choose Sprinklers"));
            }
            else if (arm_opt.sprinklerType == ArmoverSprinklerType.UPRIGHT)
            {
                errMsg = res.Str("Please select upright sprinklers.");
                return uidoc.Selection.PickElementsByRectangle(new SelectionFilters.UnconnectedUprightSprinklerFilter(), res.Str("Choose Sprinklers"));
            }

            errMsg = res.Str("Please select pendent sprinklers.");
            return uidoc.Selection.PickElementsByRectangle(new SelectionFilters.UnconnectedPendentSprinklerFilter(), res.Str("Choose Sprinklers"));
        }

        /// <summary>
        /// mapTees fills associated_origins with each sprinkler's tee point on the branch and
        /// sorted_dict with each sprinkler's distance. It may leave out sprinklers it cannot map.
        /// If nothing is mapped, the method returns before any transaction is opened.
        /// </summary>
        private int processManualPipe(Document doc, Pipe pipe, IList<Element> sprinklers, ArmoverUtilities.ArmoverOptions arm_opt)
        {
            if (arm_opt.UsesSprinklerToTee())
            {
                return processManualSprinklerToTee(doc, pipe, sprinklers);
            }

            Dictionary<ElementId, XYZ> associated_origins = new Dictionary<ElementId, XYZ>();
            Dictionary<ElementId, double> sorted_dict = new Dictionary<ElementId, double>();

            ArmoverUtilities.PipeAttributes pipe_attr = new ArmoverUtilities.PipeAttributes(pipe);
            ArmoverUtilities.mapTees(ref pipe_attr, ref sprinklers, ref arm_opt, ref associated_origins, ref sorted_dict);

            if (sorted_dict.Count == 0)
            {
                return 0;
            }

            // Groups are processed in ascending distance order along the branch.
            // connectMappedSprinklers depends on this order because it only moves a tee point
            // forward past the previous one.
            var sortedDict = from entry in sorted_dict orderby entry.Value ascending select entry;

            Transaction t = new Transaction(doc, "Armover Creation");
            t.Start();
            try
            {
                // Manual mode passes null for eligible_pipe_ids, so split pieces are not tracked,
                // and the returned id list is ignored.
                connectMappedSprinklers(doc, pipe, pipe_attr, sortedDict, associated_origins, arm_opt, null);
                t.Commit();
                return 0;
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.AllViking, e.Message + Environment.NewLine + "If the error is related to inserting a fitting, make sure the pipe type has the fitting.", true);
                // Disposing the started transaction without a commit discards every split and
                // fitting made so far in this run.
                t.Dispose();
                return 0;
            }
        }

        /// <summary>
        /// Commits only when Sprinkler2Tee reports success. Otherwise it rolls back, so a partial
        /// run leaves the model unchanged.
        /// </summary>
        private int processManualSprinklerToTee(Document doc, Pipe pipe, IList<Element> sprinklers)
        {
            Transaction tr = new Transaction(doc, "Sprinkler to Tee");
            tr.Start();
            try
            {
                if (Sprinkler2Tee.ConnectSprinklers(doc, sprinklers, pipe))
                {
                    tr.Commit();
                }
                else
                {
                    tr.RollBack();
                }

                return 0;
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.AllViking, e.Message + Environment.NewLine + "If the error is related to inserting a fitting, make sure the pipe type has the fitting.", true);
                tr.Dispose();
                return 0;
            }
        }

        /// <summary>
        /// Each group is connected on the iteration after it was placed. The loop splits the pipe
        /// at last_group.Origin and wires last_group, and the final group is wired after the loop.
        /// This lets the current group's tee point be pushed clear of the previous tee before
        /// anything is split there. Returns the ids of the pieces created by splitting, and adds
        /// them to eligible_pipe_ids when that set is given.
        /// </summary>
        private List<ElementId> connectMappedSprinklers(Document doc, Pipe pipe, ArmoverUtilities.PipeAttributes pipe_attr, IOrderedEnumerable<KeyValuePair<ElementId, double>> sortedDict, Dictionary<ElementId, XYZ> associated_origins, ArmoverUtilities.ArmoverOptions arm_opt, HashSet<ElementId> eligible_pipe_ids)
        {
            List<ArmoverConnectionGroup> connection_groups = buildConnectionGroups(doc, sortedDict, associated_origins, pipe_attr, arm_opt);
            List<ElementId> new_pipe_ids = new List<ElementId>();

            ArmoverConnectionGroup last_group = null;
            bool elbow_back = false;

            foreach (ArmoverConnectionGroup group in connection_groups)
            {
                XYZ point = group.Origin;
                // Saves the elbow-back flag that was set when last_group was placed, because the
                // branch below resets elbow_back for the current group before last_group is
                // connected.
                bool current_elbow_back = elbow_back;

                // Before the first connection, the branch curve is reset. With a positive distance
                // it runs from pipe_origin to pipe_end. With zero or negative distance it is
                // stretched to start one internal unit behind the first tee point, so the tee does
                // not land on the pipe's end.
                if (last_group == null)
                {
                    Line line2;
                    if (group.Distance > 0)
                    {
                        line2 = Line.CreateBound(pipe_attr.pipe_origin, pipe_attr.pipe_end);
                    }
                    else
                    {
                        line2 = Line.CreateBound(group.Origin.Add(pipe_attr.pipe_direction.Multiply(-1)), pipe_attr.pipe_end);
                    }

                    ((LocationCurve)((Element)pipe).Location).Curve = line2;
                }
                else
                {
                    elbow_back = false;
                    // adjustStart sits one inch (1/12 of an internal unit) behind the previous tee
                    // point along the branch. If the current point is nearer to adjustStart than
                    // to the previous tee, the current point lies behind the previous tee.
                    XYZ adjustStart = last_group.Origin.Add(pipe_attr.pipe_direction.Negate().Multiply(1.0 / 12.0));
                    bool point_adjusted = false;

                    // Steps the point forward until it is at least tee_margin past the previous
                    // tee and no longer behind it. The step has a floor of 1/1024, so the loop
                    // always moves. Example: previous tee at 0, point at 0.1, tee_margin 0.5,
                    // tee_adjust 0.25 gives 0.1, then 0.35, then 0.6, and the loop stops.
                    while (last_group.Origin.DistanceTo(point) < arm_opt.tee_margin || adjustStart.DistanceTo(point) < last_group.Origin.DistanceTo(point))
                    {
                        point = point.Add(pipe_attr.pipe_direction.Multiply(Math.Max(arm_opt.tee_adjust, 1.0 / 1024.0)));
                        point_adjusted = true;
                    }

                    // A moved tee point takes an elbow back to the sprinkler when the elbow_back
                    // option is set, or when over-routing is used without elevation. The flag
                    // applies to the current group when it is wired on the next pass.
                    if (point_adjusted && (arm_opt.elbow_back || (arm_opt.UsesOverRoute() && !arm_opt.use_elevation)))
                    {
                        elbow_back = true;
                    }

                    // With taps the branch is never split and every connection goes onto the same
                    // pipe. Otherwise splitPipe cuts at the previous tee point and the returned
                    // piece is recorded.
                    Pipe new_pipe = pipe_attr.use_taps ? pipe : FittingUtilities.splitPipe(doc, ((Element)pipe).Id, last_group.Origin);
                    if (!pipe_attr.use_taps)
                    {
                        new_pipe_ids.Add(((Element)new_pipe).Id);
                        if (eligible_pipe_ids != null)
                        {
                            eligible_pipe_ids.Add(((Element)new_pipe).Id);
                        }
                    }
                    createConnectionGroup(doc, pipe, new_pipe, last_group, pipe_attr, arm_opt, current_elbow_back);
                }

                // Writes the possibly moved point back into the group. The next iteration then
                // both compares against it and connects at it.
                group.Origin = point;
                last_group = group;
            }

            // The last group has no successor, so it is split and connected here, using the
            // elbow-back flag set when it was placed.
            Pipe last_pipe = pipe_attr.use_taps ? pipe : FittingUtilities.splitPipe(doc, ((Element)pipe).Id, last_group.Origin);
            if (!pipe_attr.use_taps)
            {
                new_pipe_ids.Add(((Element)last_pipe).Id);
                if (eligible_pipe_ids != null)
                {
                    eligible_pipe_ids.Add(((Element)last_pipe).Id);
                }
            }

            createConnectionGroup(doc, pipe, last_pipe, last_group, pipe_attr, arm_opt, elbow_back);
            return new_pipe_ids;
        }

        /// <summary>
        /// Walks the sorted entries and collects runs whose tee points lie within
        /// BackToBackOriginTolerance of the first point in the run. Each run is handed to
        /// addConnectionGroups. Only consecutive entries can share a run, which is why the input
        /// must already be sorted.
        /// </summary>
        private List<ArmoverConnectionGroup> buildConnectionGroups(Document doc, IOrderedEnumerable<KeyValuePair<ElementId, double>> sortedDict, Dictionary<ElementId, XYZ> associated_origins, ArmoverUtilities.PipeAttributes pipe_attr, ArmoverUtilities.ArmoverOptions arm_opt)
        {
            List<ArmoverConnectionGroup> connection_groups = new List<ArmoverConnectionGroup>();
            List<KeyValuePair<ElementId, double>> entries = new List<KeyValuePair<ElementId, double>>();
            XYZ current_origin = null;

            foreach (KeyValuePair<ElementId, double> entry in sortedDict)
            {
                XYZ entry_origin = associated_origins[entry.Key];
                if (current_origin == null || current_origin.DistanceTo(entry_origin) <= BackToBackOriginTolerance)
                {
                    entries.Add(entry);
                    if (current_origin == null)
                    {
                        current_origin = entry_origin;
                    }
                }
                else
                {
                    addConnectionGroups(doc, connection_groups, entries, current_origin, associated_origins, pipe_attr, arm_opt);
                    entries = new List<KeyValuePair<ElementId, double>>{entry};
                    current_origin = entry_origin;
                }
            }

            // Flushes the last run. With no entries this reaches addConnectionGroups with an empty
            // list, which returns at once.
            addConnectionGroups(doc, connection_groups, entries, current_origin, associated_origins, pipe_attr, arm_opt);
            return connection_groups;
        }

        /// <summary>
        /// A run becomes one back-to-back group when tryCreateBackToBackGroup accepts it. Otherwise
        /// each entry becomes its own single group at its own tee point, keeping the run's sorted
        /// order.
        /// </summary>
        private void addConnectionGroups(Document doc, List<ArmoverConnectionGroup> groups, List<KeyValuePair<ElementId, double>> entries, XYZ origin, Dictionary<ElementId, XYZ> associated_origins, ArmoverUtilities.PipeAttributes pipe_attr, ArmoverUtilities.ArmoverOptions arm_opt)
        {
            if (entries == null || entries.Count == 0)
            {
                return;
            }

            ArmoverConnectionGroup back_to_back = tryCreateBackToBackGroup(doc, entries, origin, pipe_attr, arm_opt);
            if (back_to_back != null)
            {
                groups.Add(back_to_back);
                return;
            }

            foreach (KeyValuePair<ElementId, double> entry in entries)
            {
                groups.Add(new ArmoverConnectionGroup
                {
                    Sprinklers = new List<FamilyInstance> { (FamilyInstance)doc.GetElement(entry.Key) },
                    Origin = associated_origins[entry.Key],
                    Distance = entry.Value,
                    IsBackToBack = false
                });
            }
        }

        /// <summary>
        /// Accepts only a run of exactly two sprinklers whose first route directions from the
        /// shared tee point are nearly opposite. Three or more sprinklers at one point are never
        /// paired. The group's Distance is the smaller of the two so that it sorts with the nearer
        /// sprinkler.
        /// </summary>
        private ArmoverConnectionGroup tryCreateBackToBackGroup(Document doc, List<KeyValuePair<ElementId, double>> entries, XYZ origin, ArmoverUtilities.PipeAttributes pipe_attr, ArmoverUtilities.ArmoverOptions arm_opt)
        {
            if (entries.Count != 2)
            {
                return null;
            }

            FamilyInstance first_sprinkler = doc.GetElement(entries[0].Key) as FamilyInstance;
            FamilyInstance second_sprinkler = doc.GetElement(entries[1].Key) as FamilyInstance;

            if (first_sprinkler == null || second_sprinkler == null)
            {
                return null;
            }

            XYZ first_direction = ArmoverUtilities.getBackToBackFirstRouteDirection(pipe_attr, first_sprinkler, origin, arm_opt);
            XYZ second_direction = ArmoverUtilities.getBackToBackFirstRouteDirection(pipe_attr, second_sprinkler, origin, arm_opt);
            if (first_direction == null || second_direction == null)
            {
                return null;
            }

            // Example: directions (1,0,0) and (-1,0,0) give a dot product of -1, so the pair is
            // accepted. Directions (1,0,0) and (0,1,0) give 0, which is above -0.99, so they are
            // rejected.
            if (first_direction.Normalize().DotProduct(second_direction.Normalize()) > BackToBackDirectionTolerance)
            {
                return null;
            }

            return new ArmoverConnectionGroup
            {
                Sprinklers = new List<FamilyInstance> { first_sprinkler, second_sprinkler },
                Origin = origin,
                Distance = Math.Min(entries[0].Value, entries[1].Value),
                IsBackToBack = true
            };
        }

        /// <summary>
        /// Handles all sprinklers in one transaction. The eligible pipe set starts as every
        /// straight pipe in the document and grows with each piece created by a split, so later
        /// sprinklers can attach to pipes created earlier in this run.
        /// </summary>
        private int processAutoPipes(Document doc, IList<Element> sprinklers, ArmoverUtilities.ArmoverOptions arm_opt)
        {
            HashSet<ElementId> eligible_pipe_ids = new HashSet<ElementId>(getInitialPipeIds(doc));

            Transaction t = new Transaction(doc, "Armover Creation");
            t.Start();

            try
            {
                foreach (Element element in sprinklers)
                {
                    FamilyInstance sprinkler = element as FamilyInstance;
                    // Sprinklers that have no unconnected connector are skipped. This also skips a
                    // sprinkler that was already joined earlier in this loop as the second member
                    // of a back-to-back pair.
                    if (sprinkler == null || ConnectorUtilities.getUnconnectedSprinklerConnector(sprinkler) == null)
                    {
                        continue;
                    }

                    AutoPipeCandidate closest_pipe = arm_opt.UsesSprinklerToTee()
                        ? findClosestSprinklerToTeePipe(doc, sprinkler, arm_opt, eligible_pipe_ids)
                        : findClosestPipe(doc, sprinkler, arm_opt, eligible_pipe_ids);
                    if (closest_pipe == null)
                    {
                        continue;
                    }

                    if (arm_opt.UsesSprinklerToTee())
                    {
                        if (Sprinkler2Tee.ConnectSprinkler(doc, sprinkler, closest_pipe.Pipe, closest_pipe.TeeOrigin))
                        {
                            // Sprinkler2Tee creates pipes that are not reported back here, so
                            // after a success the eligible set is rebuilt from the document.
                            eligible_pipe_ids = new HashSet<ElementId>(getInitialPipeIds(doc));
                        }
                        continue;
                    }

                    // Before connecting a single sprinkler, look for another selected, still
                    // unconnected sprinkler whose nearest pipe and tee point are the same. If one
                    // is found, both are connected together.
                    ArmoverConnectionGroup back_to_back_group = findAutoBackToBackGroup(doc, sprinklers, sprinkler, closest_pipe, arm_opt, eligible_pipe_ids);
                    if (back_to_back_group != null)
                    {
                        // The branch is split at the shared tee point before the pair is
                        // connected, unless taps are used.
                        Pipe back_to_back_new_pipe = closest_pipe.PipeAttributes.use_taps ? closest_pipe.Pipe : FittingUtilities.splitPipe(doc, ((Element)closest_pipe.Pipe).Id, closest_pipe.TeeOrigin);
                        createConnectionGroup(doc, closest_pipe.Pipe, back_to_back_new_pipe, back_to_back_group, closest_pipe.PipeAttributes, arm_opt, false);
                        if (!closest_pipe.PipeAttributes.use_taps && back_to_back_new_pipe != null)
                        {
                            eligible_pipe_ids.Add(((Element)back_to_back_new_pipe).Id);
                        }
                        continue;
                    }

                    // connectSingleSprinkler returns the new piece only when the pipe was split,
                    // so with taps nothing is added to the eligible set.
                    Pipe new_pipe = connectSingleSprinkler(doc, closest_pipe.Pipe, closest_pipe.PipeAttributes, sprinkler, closest_pipe.TeeOrigin, arm_opt);
                    if (new_pipe != null)
                    {
                        eligible_pipe_ids.Add(((Element)new_pipe).Id);
                    }
                }

                t.Commit();
                return 0;
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.AllViking, e.Message + Environment.NewLine + "If the error is related to inserting a fitting, make sure the pipe type has the fitting.", true);
                // Disposing without a commit discards the whole batch, including sprinklers that
                // were connected before the failure.
                t.Dispose();
                return 0;
            }
        }

        /// <summary>
        /// Returns on the first other sprinkler that has the same closest pipe and a tee point
        /// within tolerance. If that pair's routes are not opposed, the method returns null without
        /// trying the remaining sprinklers.
        /// </summary>
        private ArmoverConnectionGroup findAutoBackToBackGroup(Document doc, IList<Element> sprinklers, FamilyInstance first_sprinkler, AutoPipeCandidate first_candidate, ArmoverUtilities.ArmoverOptions arm_opt, HashSet<ElementId> eligible_pipe_ids)
        {
            foreach (Element element in sprinklers)
            {
                FamilyInstance second_sprinkler = element as FamilyInstance;
                if (second_sprinkler == null || ((Element)second_sprinkler).Id.Equals(((Element)first_sprinkler).Id))
                {
                    continue;
                }
                if (ConnectorUtilities.getUnconnectedSprinklerConnector(second_sprinkler) == null)
                {
                    continue;
                }

                AutoPipeCandidate second_candidate = findClosestPipe(doc, second_sprinkler, arm_opt, eligible_pipe_ids);
                if (second_candidate == null || !((Element)second_candidate.Pipe).Id.Equals(((Element)first_candidate.Pipe).Id))
                {
                    continue;
                }

                if (second_candidate.TeeOrigin.DistanceTo(first_candidate.TeeOrigin) > BackToBackOriginTolerance)
                {
                    continue;
                }

                List<KeyValuePair<ElementId, double>> entries = new List<KeyValuePair<ElementId, double>>
                {
                    new KeyValuePair<ElementId, double>(((Element)first_sprinkler).Id, first_candidate.Distance),
                    new KeyValuePair<ElementId, double>(((Element)second_sprinkler).Id, second_candidate.Distance)
                };

                return tryCreateBackToBackGroup(doc, entries, first_candidate.TeeOrigin, first_candidate.PipeAttributes, arm_opt);
            }

            return null;
        }

        /// <summary>
        /// Same search as findClosestPipe, except that tee points come from Sprinkler2Tee and are
        /// only required to lie inside the pipe, with no margin shifting. Pipes are skipped when
        /// Sprinkler2Tee reports it cannot create a connection pipe for them.
        /// </summary>
        private AutoPipeCandidate findClosestSprinklerToTeePipe(Document doc, FamilyInstance sprinkler, ArmoverUtilities.ArmoverOptions arm_opt, HashSet<ElementId> eligible_pipe_ids)
        {
            AutoPipeCandidate closest_pipe = null;
            XYZ sprinkler_origin = ConnectorUtilities.getSprinklerConnectorOrigin(sprinkler);

            // Iterates over a copy of the set because callers change it between searches. Ids
            // whose elements no longer resolve to a pipe are skipped.
            foreach (ElementId pipe_id in eligible_pipe_ids.ToList())
            {
                Pipe pipe = doc.GetElement(pipe_id) as Pipe;
                if (pipe == null || !(((Element)pipe).Location is LocationCurve curve) || !(curve.Curve is Line))
                {
                    continue;
                }

                if (!Sprinkler2Tee.CanCreateConnectionPipe(doc, pipe))
                {
                    continue;
                }

                ArmoverUtilities.PipeAttributes pipe_attr = new ArmoverUtilities.PipeAttributes(pipe);
                if (!hasHorizontalComponent(pipe_attr))
                {
                    continue;
                }

                XYZ tee_origin = Sprinkler2Tee.GetTeeOrigin(pipe, sprinkler);
                tee_origin = adjustSprinklerToTeeAutoOrigin(pipe_attr, tee_origin);
                if (tee_origin == null)
                {
                    continue;
                }

                double distance = sprinkler_origin.DistanceTo(tee_origin);
                if (distance > arm_opt.max_auto_pipe_distance)
                {
                    continue;
                }

                // The comparison is strict, so when two pipes are equally close the one met first
                // in set order is kept.
                if (closest_pipe == null || distance < closest_pipe.Distance)
                {
                    closest_pipe = new AutoPipeCandidate
                    {
                        Pipe = pipe,
                        PipeAttributes = pipe_attr,
                        TeeOrigin = tee_origin,
                        Distance = distance
                    };
                }
            }

            return closest_pipe;
        }

        /// <summary>
        /// Only pipes located by a straight line count. Arcs and pipes without a curve location are
        /// left out here and again in the searches.
        /// </summary>
        private List<ElementId> getInitialPipeIds(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Pipe))
                .Cast<Pipe>()
                .Where(p => ((Element)p).Location is LocationCurve curve && curve.Curve is Line)
                .Select(p => ((Element)p).Id)
                .ToList();
        }

        /// <summary>
        /// Projects the sprinkler onto each eligible straight, non-vertical pipe. It keeps tee
        /// points that end up inside the pipe after margin shifting and that lie within
        /// max_auto_pipe_distance of the sprinkler's connector origin, and it returns the nearest
        /// one or null.
        /// </summary>
        private AutoPipeCandidate findClosestPipe(Document doc, FamilyInstance sprinkler, ArmoverUtilities.ArmoverOptions arm_opt, HashSet<ElementId> eligible_pipe_ids)
        {
            AutoPipeCandidate closest_pipe = null;
            XYZ sprinkler_origin = ConnectorUtilities.getSprinklerConnectorOrigin(sprinkler);

            foreach (ElementId pipe_id in eligible_pipe_ids.ToList())
            {
                Pipe pipe = doc.GetElement(pipe_id) as Pipe;
                if (pipe == null || !(((Element)pipe).Location is LocationCurve curve) || !(curve.Curve is Line))
                {
                    continue;
                }

                ArmoverUtilities.PipeAttributes pipe_attr = new ArmoverUtilities.PipeAttributes(pipe);
                if (!hasHorizontalComponent(pipe_attr))
                {
                    continue;
                }

                XYZ tee_origin = ArmoverUtilities.getTeeOrigin(pipe_attr, sprinkler, arm_opt);
                tee_origin = adjustAutoTeeOrigin(pipe_attr, tee_origin, arm_opt);
                if (tee_origin == null)
                {
                    continue;
                }

                double distance = sprinkler_origin.DistanceTo(tee_origin);
                if (distance > arm_opt.max_auto_pipe_distance)
                {
                    continue;
                }

                if (closest_pipe == null || distance < closest_pipe.Distance)
                {
                    closest_pipe = new AutoPipeCandidate
                    {
                        Pipe = pipe,
                        PipeAttributes = pipe_attr,
                        TeeOrigin = tee_origin,
                        Distance = distance
                    };
                }
            }

            return closest_pipe;
        }

        /// <summary>
        /// Rejects pipes whose direction has almost no XY part. For example, a vertical direction
        /// of (0,0,1) has horizontal length 0 and returns false, while (0.6,0,0.8) has length 0.6
        /// and returns true.
        /// </summary>
        private bool hasHorizontalComponent(ArmoverUtilities.PipeAttributes pipe_attr)
        {
            XYZ horizontal_direction = new XYZ(pipe_attr.pipe_direction.X, pipe_attr.pipe_direction.Y, 0);
            return horizontal_direction.GetLength() > 0.0001;
        }

        /// <summary>
        /// Turns a candidate point into a tee position along the pipe. The point is dropped if it
        /// lies more than 1/1024 off the pipe axis. It is then stepped away from either end until
        /// it is outside tee_margin, and dropped if it ends at or past an end. Example: old_length
        /// 10, margin 0.5, step 0.25. A value of 0.2 goes to 0.45 and then 0.7. A value of 9.8 goes
        /// to 9.55 and then 9.3.
        /// </summary>
        private XYZ adjustAutoTeeOrigin(ArmoverUtilities.PipeAttributes pipe_attr, XYZ point, ArmoverUtilities.ArmoverOptions arm_opt)
        {
            if (point == null)
            {
                return null;
            }

            double projected_dist = point.Subtract(pipe_attr.pipe_origin).DotProduct(pipe_attr.pipe_direction);
            double point_tolerance = 1.0 / 1024.0;
            XYZ point_on_line = pipe_attr.pipe_origin.Add(pipe_attr.pipe_direction.Multiply(projected_dist));
            if (point_on_line.DistanceTo(point) > point_tolerance)
            {
                return null;
            }

            double adjust_distance = Math.Max(arm_opt.tee_adjust, point_tolerance);

            // The strict lower bound leaves a point at or before pipe_origin unmoved, so the end
            // check below rejects it.
            while (projected_dist > point_tolerance && projected_dist < arm_opt.tee_margin)
            {
                projected_dist += adjust_distance;
            }

            while (projected_dist < pipe_attr.old_length - point_tolerance && projected_dist > pipe_attr.old_length - arm_opt.tee_margin)
            {
                projected_dist -= adjust_distance;
            }

            if (projected_dist <= point_tolerance || projected_dist >= pipe_attr.old_length - point_tolerance)
            {
                return null;
            }

            return pipe_attr.pipe_origin.Add(pipe_attr.pipe_direction.Multiply(projected_dist));
        }

        /// <summary>
        /// Keeps only the on-axis check and the strict interior check from adjustAutoTeeOrigin, so
        /// a tee point may sit closer to a pipe end than tee_margin.
        /// </summary>
        private XYZ adjustSprinklerToTeeAutoOrigin(ArmoverUtilities.PipeAttributes pipe_attr, XYZ point)
        {
            if (point == null)
            {
                return null;
            }

            double projected_dist = point.Subtract(pipe_attr.pipe_origin).DotProduct(pipe_attr.pipe_direction);
            double point_tolerance = 1.0 / 1024.0;
            XYZ point_on_line = pipe_attr.pipe_origin.Add(pipe_attr.pipe_direction.Multiply(projected_dist));
            if (point_on_line.DistanceTo(point) > point_tolerance)
            {
                return null;
            }

            if (projected_dist <= point_tolerance || projected_dist >= pipe_attr.old_length - point_tolerance)
            {
                return null;
            }

            return pipe_attr.pipe_origin.Add(pipe_attr.pipe_direction.Multiply(projected_dist));
        }

        /// <summary>
        /// Splits at the tee point unless taps are used, then connects the sprinkler there. Returns
        /// the new piece for the caller to track, or null when nothing was split.
        /// </summary>
        private Pipe connectSingleSprinkler(Document doc, Pipe pipe, ArmoverUtilities.PipeAttributes pipe_attr, FamilyInstance sprinkler, XYZ tee_origin, ArmoverUtilities.ArmoverOptions arm_opt)
        {
            Pipe new_pipe = pipe_attr.use_taps ? pipe : FittingUtilities.splitPipe(doc, ((Element)pipe).Id, tee_origin);
            createConnection(doc, pipe, new_pipe, sprinkler, tee_origin, pipe_attr, arm_opt, false);
            return pipe_attr.use_taps ? null : new_pipe;
        }

        /// <summary>
        /// A back-to-back group gets two routes that have no branch fitting of their own. They are
        /// then joined to the branch by a tap on each route's connector nearest the shared point,
        /// or by one cross that joins both pipe pieces and both routes. Any other group connects
        /// its first sprinkler with the given elbow-back flag.
        /// </summary>
        private void createConnectionGroup(Document doc, Pipe pipe, Pipe new_pipe, ArmoverConnectionGroup group, ArmoverUtilities.PipeAttributes pipe_attr, ArmoverUtilities.ArmoverOptions arm_opt, bool elbow_back)
        {
            if (group.IsBackToBack && group.Sprinklers.Count == 2)
            {
                Pipe route_a = createRouteWithoutBranch(doc, pipe, group.Sprinklers[0], group.Origin, pipe_attr, arm_opt);
                Pipe route_b = createRouteWithoutBranch(doc, pipe, group.Sprinklers[1], group.Origin, pipe_attr, arm_opt);
                // If either route could not be made, no tap or cross is placed for the pair.
                if (route_a == null || route_b == null)
                {
                    return;
                }

                if (pipe_attr.use_taps)
                {
                    Connector route_a_connector = ConnectorUtilities.getClosestPipeConnector(route_a, group.Origin);
                    Connector route_b_connector = ConnectorUtilities.getClosestPipeConnector(route_b, group.Origin);
                    FittingUtilities.createTap(doc, pipe, route_a_connector);
                    FittingUtilities.createTap(doc, pipe, route_b_connector);
                }
                else
                {
                    FittingUtilities.createCross(doc, pipe, new_pipe, route_a, route_b, group.Origin);
                }
                return;
            }

            createConnection(doc, pipe, new_pipe, group.Sprinklers[0], group.Origin, pipe_attr, arm_opt, elbow_back);
        }

        /// <summary>
        /// Only flex armover, legacy tee-over and sidewall styles can build a route without a
        /// branch fitting. For any other style this returns null, and the back-to-back pair is left
        /// unconnected.
        /// </summary>
        private Pipe createRouteWithoutBranch(Document doc, Pipe pipe, FamilyInstance sprinkler, XYZ next_origin, ArmoverUtilities.PipeAttributes pipe_attr, ArmoverUtilities.ArmoverOptions arm_opt)
        {
            if (arm_opt.UsesFlexArmover())
            {
                return ArmoverUtilities.createFlexArmover(doc, pipe, null, sprinkler, next_origin, pipe_attr, arm_opt, false);
            }
            else if (arm_opt.UsesLegacyTeeOver())
            {
                return ArmoverUtilities.createTeeover(doc, pipe, null, sprinkler, next_origin, pipe_attr, arm_opt, false, false);
            }
            else if (arm_opt.IsSidewall())
            {
                return ArmoverUtilities.createSidewall(doc, pipe, null, sprinkler, next_origin, pipe_attr, arm_opt, false);
            }

            return null;
        }

        /// <summary>
        /// Dispatches on the connection style in a fixed order of precedence: flex, drop, armover,
        /// tee-over, sidewall. If none of these styles is selected, nothing is created. The drop,
        /// flex and sidewall builders do not take the elbow-back flag.
        /// </summary>
        private void createConnection(Document doc, Pipe pipe, Pipe new_pipe, FamilyInstance sprinkler, XYZ next_origin, ArmoverUtilities.PipeAttributes pipe_attr, ArmoverUtilities.ArmoverOptions arm_opt, bool elbow_back)
        {
            if (arm_opt.UsesFlexArmover())
            {
                ArmoverUtilities.createFlexArmover(doc, pipe, new_pipe, sprinkler, next_origin, pipe_attr, arm_opt, true);
            }
            else if (arm_opt.UsesLegacyDrop())
            {
                ArmoverUtilities.createDrop(doc, pipe, new_pipe, sprinkler, next_origin, pipe_attr, arm_opt);
            }
            else if (arm_opt.UsesLegacyArmover())
            {
                ArmoverUtilities.createArmover(doc, pipe, new_pipe, sprinkler, next_origin, pipe_attr, arm_opt, elbow_back);
            }
            else if (arm_opt.UsesLegacyTeeOver())
            {
                ArmoverUtilities.createTeeover(doc, pipe, new_pipe, sprinkler, next_origin, pipe_attr, arm_opt, elbow_back, true);
            }
            else if (arm_opt.IsSidewall())
            {
                ArmoverUtilities.createSidewall(doc, pipe, new_pipe, sprinkler, next_origin, pipe_attr, arm_opt, true);
            }
        }
    }
}
