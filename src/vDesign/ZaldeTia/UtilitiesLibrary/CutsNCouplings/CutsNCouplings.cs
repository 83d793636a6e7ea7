/*
 * Splits and rejoins pipe runs in the active Revit document, and process picks the operation from
 * CutsNCouplingsOptions.cut_type. Cutting first orders the same-size parallel pipes reached from
 * the picked pipe, including through pass-through tees or crosses, using getPipeLine and getLine.
 * CutLine or CutPipe then breaks pipes at measured distances and joins each break with a union
 * fitting. Joining walks outward through unions and flanges to collect collinear matching pipes,
 * keeps the first, stretches it over the run and reconnects its ends. Taps on affected pipes are
 * recorded as TapData first and rebuilt by fixTap in a second transaction after the edit commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.ApplicationServices;
using FenmeRia;
using BelsaVia;
using ZaldeTia.UtilitiesLibrary.armovers;

namespace ZaldeTia.UtilitiesLibrary.CutsNCouplings
{
    public class CutsNCouplings
    {
        /// <summary>
        /// Set by process from the active UI document. ProcessCuts, CutLine and the join branches
        /// read this field rather than a parameter, so process must assign it before any of them
        /// run.
        /// </summary>
        public Document doc;
        public UIApplication uiapp;
        public UIDocument uidoc;
        public Autodesk.Revit.ApplicationServices.Application app;
        public AddInId AppId;

        /// <summary>
        /// Largest gap allowed between connector origins for TryGetPassThroughDistance to accept a
        /// tee or cross connector as a straight pass-through. The accepted gap becomes the PassPipe
        /// dist that CutLine adds to the run length.
        /// </summary>
        private const double FakeTeePassThroughMaxDistance = 0.004;
        /// <summary>
        /// Pairs the taps recorded before an edit with the pipes left after it, so fixTap searches
        /// only those pipes when rebuilding a tap that the edit removed.
        /// </summary>
        private class ManyTapData
        {
            public List<TapData> Taps { get; set; } = new List<TapData>();
            public List<Pipe> Pipes { get; set; } = new List<Pipe>();
        }

        /// <summary>
        /// Copy of a connector's identifying values: owner id, connector id, origin, BasisZ
        /// direction and type. resolveConnector uses it to find a matching connector again after
        /// nearby elements have been deleted or reshaped.
        /// </summary>
        private class ConnectorData
        {
            public ElementId OwnerId { get; set; }
            public int ConnectorId { get; set; }
            public XYZ Origin { get; set; }
            public XYZ Direction { get; set; }
            public ConnectorType ConnectorType { get; set; }
        }

        /// <summary>
        /// One end of a join run. Origin is where the joined pipe's end is placed.
        /// ExternalConnector is the element connector beyond that end, which reconnectJoinBoundary
        /// links back; it is null for an open end.
        /// </summary>
        private class EndConnectionData
        {
            public XYZ Origin { get; set; } = new XYZ();
            public ConnectorData ExternalConnector { get; set; }
        }

        /// <summary>
        /// What collectJoinDirection finds walking from one pipe end: the joinable pipes in walk
        /// order, the ids of unions or flanges lying between them for deletion, and the boundary
        /// where the walk stopped.
        /// </summary>
        private class JoinDirectionData
        {
            public List<Pipe> Pipes { get; set; } = new List<Pipe>();
            public List<ElementId> DeleteIds { get; set; } = new List<ElementId>();
            public EndConnectionData Boundary { get; set; } = new EndConnectionData();
        }

        /// <summary>
        /// State of one join. Pipes runs from the Start boundary through the seed to the End
        /// boundary. ResultPipes holds the pipes that remain: all of them until JoinPipe changes
        /// the model, then only the kept pipe. PipeIds lets JOINMANY skip pipes already in a run.
        /// Changed is set only after JoinPipe's edits finish.
        /// </summary>
        private class JoinRunData
        {
            public List<Pipe> Pipes { get; set; } = new List<Pipe>();
            public List<Pipe> ResultPipes { get; set; } = new List<Pipe>();
            public List<ElementId> DeleteIds { get; set; } = new List<ElementId>();
            public List<TapData> Taps { get; set; } = new List<TapData>();
            public HashSet<long> PipeIds { get; set; } = new HashSet<long>();
            public EndConnectionData Start { get; set; } = new EndConnectionData();
            public EndConnectionData End { get; set; } = new EndConnectionData();
            public bool Changed { get; set; }
        }

        /// <summary>
        /// Runs one command chosen by options.cut_type. Pick loops end when the user cancels, which
        /// arrives as OperationCanceledException. Every path returns 0.
        /// </summary>
        public int process(CutsNCouplingsOptions options, UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            // Assigned before dispatch because ProcessCuts and CutLine read the doc field. The
            // uidoc declared above is a local that hides the field of the same name.
            doc = uidoc.Document;

            if (options.cut_type == CouplingCommandType.CUT ||
                options.cut_type == CouplingCommandType.CUTMANY ||
                options.cut_type == CouplingCommandType.BREAKPIPE)
            {
                return ProcessCuts(options, uidoc);
            }
            else if (options.cut_type == CouplingCommandType.JOIN)
            {
                // JOIN repeats pick, join and tap repair until cancel. Each pick uses one
                // transaction for the join, then starts it again for tap repair.
                bool joining = true;
                while (joining)
                {
                    // Started before the pick, so a cancel commits an empty transaction before
                    // leaving the loop.
                    Transaction tr = new Transaction(doc, "Cuts and Couplings");
                    tr.Start();
                    PickUtils.PointPickElement pp;
                    try
                    {
                        pp = PickUtils.PickPipePoint(uidoc, null);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        joining = false;
                        tr.Commit();
                        break;
                    }
                    Pipe pipe = pp.element as Pipe;
                    // The mechanical-joint rules of the picked pipe's type are saved here and put
                    // back after JoinPipe, which also saves and restores them itself.
                    RoutingPreferenceManager rpm = ((MEPCurveType)pipe.PipeType).RoutingPreferenceManager;

                    var rpmBackup = RPMUtils.BackupRPM(rpm, RoutingPreferenceRuleGroupType.MechanicalJoints);

                    JoinRunData joinRun = null;
                    // That pipe may have ended up being deleted, during the previous iteration
                    if (pipe.IsValidObject)
                    {
                        // JoinPipe keeps the first valid pipe on the run's Start side and deletes
                        // the rest, which can include the picked pipe itself.
                        joinRun = JoinPipe(doc, pipe, options);
                    }

                    RPMUtils.RestoreRPM(rpm, rpmBackup, RoutingPreferenceRuleGroupType.MechanicalJoints);

                    // Committing before tap repair makes JoinPipe's deletions final, so the
                    // IsValidObject test below can identify taps that were removed along with
                    // deleted pipes.
                    tr.Commit();

                    // The same Transaction object is started again for the repair step. If nothing
                    // needs fixing, an empty transaction is committed.
                    tr.Start();
                    // Repair runs only when the join changed the model and taps were recorded. A
                    // tap that is still valid was not disturbed and is left alone.
                    if (joinRun != null && joinRun.Changed && joinRun.Taps.Count > 0)
                    {
                        try
                        {
                            foreach (TapData tap in joinRun.Taps)
                            {
                                if (!tap.Tap.IsValidObject)
                                {
                                    // After a join, ResultPipes holds only the kept pipe, so
                                    // fixTap can only rebuild taps whose origin lies on that
                                    // pipe's new line.
                                    fixTap(doc, joinRun.ResultPipes, tap);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A repair failure rolls back only this second transaction. The join
                            // committed above stays, and the command ends.
                            log.fatal(log.eApp.VIKINGUTILSLIB, "Unable to fix joined taps - " + ex.Message, true);
                            tr.RollBack();
                            return 0;
                        }
                    }
                    tr.Commit();
                }
            }
            else if (options.cut_type == CouplingCommandType.JOINMANY)
            {
                // Pick a pipe
                PickUtils.PointPickElement pp;
                // Unlike the JOIN loop, this catch takes any exception from the pick and returns
                // before a transaction exists. JOINMANY handles exactly one pick.
                try
                {
                    pp = PickUtils.PickPipePoint(uidoc, null);
                }
                catch
                {
                    return 0;
                }

                // Begin joining process
                Transaction tr = new Transaction(doc, "Cuts and Couplings");
                tr.Start();
                // Every join for this pick happens inside this one transaction, so they all commit
                // together.
                var sp = (Pipe)pp.element;

                // Find all connected pipes
                List<ElementId> connected_pipes = new List<ElementId>();
                // Holds the ids of pipes already covered by a processed run, including ones
                // JoinPipe deleted. This makes each run join once, even though the connected list
                // below is taken before any deletion.
                HashSet<long> completedPassthroughPipeIds = new HashSet<long>();
                // The id list is captured up front. Pipes deleted by earlier joins in the loop are
                // dropped by the null and validity check that follows.
                var connectedPipes =
                    FenmeRia.ConnectedPipeUtils.getAllConnectedPipes(sp).Where(p => p != null).Select(p => p.Id);
                connected_pipes = connectedPipes.ToList();

                var tapsToFix = new List<ManyTapData>();

                // Iterate each pipe that is connected to the seed pipe
                foreach (ElementId pid in connected_pipes)
                {
                    // Get connected pipe, check if it is valid
                    Pipe pipe = doc.GetElement(pid) as Pipe;
                    if (pipe == null || !pipe.IsValidObject)
                    {
                        continue;
                    }

                    // Ids are compared as the long values returned by GetElementId.getElementId,
                    // the same form stored in JoinRunData.PipeIds.
                    long connected_pipe_id = GetElementId.getElementId(pipe.Id);
                    if (completedPassthroughPipeIds.Contains(connected_pipe_id))
                    {
                        continue;
                    }

                    if (options.cut_type == CouplingCommandType.JOINMANY)
                    {
                        JoinRunData joinRun = JoinPipe(doc, pipe, options);
                        if (joinRun != null)
                        {
                            // Marks every pipe of the run, kept or deleted, so later members of
                            // the same run are not joined again.
                            completedPassthroughPipeIds.UnionWith(joinRun.PipeIds);

                            if (joinRun.Changed && joinRun.Taps.Count > 0)
                            {
                                // Taps are queued rather than fixed here, because fixing waits
                                // until all joins have committed.
                                tapsToFix.Add(new ManyTapData { Taps = joinRun.Taps, Pipes = joinRun.ResultPipes });
                            }
                        }
                        else
                        {
                            // Without run data, only this pipe is marked done.
                            completedPassthroughPipeIds.Add(connected_pipe_id);
                        }
                    }
                }

                tr.Commit();

                // All queued repairs share one transaction. Any exception rolls all of them back,
                // while every join above stays committed.
                tr.Start();
                if (tapsToFix.Count > 0)
                {
                    try
                    {
                       foreach(var many in tapsToFix)
                        {
                            foreach (var tap in many.Taps)
                            {
                                if (!tap.Tap.IsValidObject)
                                {
                                    fixTap(doc, many.Pipes, tap);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.fatal(log.eApp.VIKINGUTILSLIB, "Unable to fix taps - " + ex.Message, true);
                        tr.RollBack();
                        return 0;
                    }
                }
                tr.Commit();
            }
            else if (options.cut_type == CouplingCommandType.DELETEPIPE)
            {
                // DELETEPIPE repeats picks until cancel. DeletePipe opens and commits its own
                // transaction for each pick.
                bool deleting = true;
                while (deleting)
                {
                    PickUtils.PointPickElement pp;
                    try
                    {
                        pp = PickUtils.PickPipePoint(uidoc, null);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        deleting = false;
                        break;
                    }
                    DeletePipe(doc, uidoc, pp);
                }
            }
            else if (options.cut_type == CouplingCommandType.CREATECOUPLINGS)
            {
                // One transaction spans the whole CREATECOUPLINGS session and is committed after
                // the user cancels. Each pick gets a sub-transaction, so a failure undoes only
                // that pick's couplings and the loop continues.
                Transaction tr = new Transaction(doc, "Create couplings");
                tr.Start();
                bool creating = true;
                while (creating)
                {
                    Element e;
                    try
                    {
                        e = PickUtils.PickFittingOrEquipment(uidoc);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        creating = false;
                        break;
                    }
                    SubTransaction str = new SubTransaction(doc);
                    str.Start();
                    try
                    {
                        RevitUtilsNameSpace.CreateUtils.addCouplingsToElement(doc, e);
                        str.Commit();
                    }
                    catch (Exception ex)
                    {
                        log.fatal(log.eApp.VIKINGUTILSLIB, "Unable to create couplings - " + ex.Message, true);
                        str.RollBack();
                    }
                }

                tr.Commit();
            }
            else if (options.cut_type == CouplingCommandType.CREATETYPECOUPLINGS)
            {
                // Create couplings for all pipe family of equipment/fitting selected
                bool creating = true;
                while (creating)
                {
                    Element e;
                    try
                    {
                        e = PickUtils.PickFittingOrEquipment(uidoc);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        creating = false;
                        break;
                    }

                    // Adds couplings to every element returned by getAllConnectedOfFamily for the
                    // picked element, inside a transaction for this pick.
                    List<Element> connected_pipes = FenmeRia.ConnectedPipeUtils.getAllConnectedOfFamily(e);

                    Transaction tr = new Transaction(doc, "Create couplings");
                    tr.Start();
                    foreach (Element c_pipe in connected_pipes)
                    {
                        RevitUtilsNameSpace.CreateUtils.addCouplingsToElement(doc, c_pipe);
                    }
                    tr.Commit();
                }
            }
            return 0;
        }

        /// <summary> Processes the cut commands (CUT, CUTMANY, BREAKPIPE).
        /// Each pick is cut in its own transaction; taps are repaired afterwards in a separate transaction. </summary>
        private int ProcessCuts(CutsNCouplingsOptions options, UIDocument uidoc)
        {
            // CUTMANY handles a single pick, because the do-while stops after one pass. CUT and
            // BREAKPIPE repeat picks until cancel.
            bool is_manycut = options.cut_type == CouplingCommandType.CUTMANY;
            do
            {
                // Pick a pipe
                PickUtils.PointPickElement pp;
                try
                {
                    // Cancel returns before any transaction is opened.
                    pp = PickUtils.PickPipePoint(uidoc, null);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return 0;
                }
                // pipe_description and perform_step feed the error messages below. perform_step is
                // updated before each phase so a failure reports the phase that threw.
                string pipe_description = "pipe " + GetElementId.getElementId(pp.element.Id);
                string perform_step = "collecting the pipe run";
                // Filled while cutting and read by the tap-repair transaction, which starts only
                // after the cut has committed.
                List<ManyTapData> taps_to_rebalance = new List<ManyTapData>();

                using (Transaction tr = new Transaction(doc, "Cuts and Couplings"))
                {
                    tr.Start();
                    try
                    {
                        Pipe current_pipe = (Pipe)pp.element;
                        // Only CUT builds its line here, once, from the picked point. CUTMANY
                        // builds one line per pipe inside the loop, and BREAKPIPE never uses a
                        // line.
                        LineData line = options.cut_type == CouplingCommandType.CUT ? getPipeLine(pp) : null;

                        // Chooses the pipes whose hosted points are captured. CUTMANY uses every
                        // connected pipe. BREAKPIPE and a TAP line use only the picked pipe.
                        // Otherwise it takes the line's pipes followed by the picked one, passed
                        // through Distinct.
                        List<Pipe> connected_pipes = is_manycut
                            ? FenmeRia.ConnectedPipeUtils.getAllConnectedPipes(current_pipe)
                            : (line == null || line.type == LineType.TAP)
                                ? new List<Pipe> { current_pipe }
                                : line.line.Select(p => p.pipe)
                                    .Concat(new[] { current_pipe })
                                    .Distinct()
                                    .ToList();

                        pipe_description = "pipes " + string.Join(", ", connected_pipes.Select(p => GetElementId.getElementId(p.Id)));

                        perform_step = "capturing hanger hosts";
                        // Captured for all of these pipes before the first break, and told about
                        // each split through BreakHostedPipe, so Restore can run once after all
                        // cutting.
                        PipeHostedPointContext hanger_hosts = PipeHostedPointContext.CaptureAndDetach(doc, connected_pipes);

                        // For CUTMANY, each processed line's consumed ids are added here so other
                        // pipes of that line are not cut a second time.
                        HashSet<long> completedPipeIds = new HashSet<long>();
                        perform_step = "splitting pipes and placing couplings";
                        // Only CUTMANY loops over many pipes. CUT and BREAKPIPE start from the
                        // picked pipe, and for CUT, CutLine then covers the rest of its line.
                        List<Pipe> pipes_to_process = is_manycut ? connected_pipes : new List<Pipe> { current_pipe };
                        foreach (Pipe to_cut in pipes_to_process)
                        {
                            // Skips pipes that are no longer valid or that already belong to a
                            // processed line.
                            if (to_cut.IsValidObject && !completedPipeIds.Contains(GetElementId.getElementId(to_cut.Id)))
                            {
                                // pp.element is pointed at the pipe being cut while pick_point
                                // stays at the user's pick, and getPipeLine and BreakPipe read
                                // both. For CUTMANY, that one pick point also decides the
                                // direction of every later line.
                                pp.element = to_cut;
                                if (options.cut_type == CouplingCommandType.BREAKPIPE)
                                {
                                    // Taps are read before the break, while still connected, so
                                    // TapData keeps each pipe-side origin and the connector beyond
                                    // each tap.
                                    var taps = getConnectedTaps(to_cut);
                                    taps_to_rebalance.Add(new ManyTapData { Taps = taps, Pipes = BreakPipe(doc, pp, hanger_hosts) });
                                }
                                else
                                {
                                    // CUT reuses its precomputed line, while CUTMANY builds a
                                    // fresh one for each remaining pipe.
                                    LineData to_process = line ?? getPipeLine(pp);
                                    completedPipeIds.UnionWith(to_process.consumed);
                                    // The pipe type's mechanical-joint rules are saved around this
                                    // pipe's cut and restored after it.
                                    RoutingPreferenceManager rpm = ((MEPCurveType)to_cut.PipeType).RoutingPreferenceManager;
                                    var rpmrules = RPMUtils.BackupRPM(rpm, RoutingPreferenceRuleGroupType.MechanicalJoints);
                                    // A TAP line means the pipe has a tap on it, so CutPipe cuts
                                    // it alone into fixed lengths. Any other line goes to CutLine,
                                    // which measures across the whole ordered run.
                                    if (to_process.type == LineType.TAP)
                                    {
                                        var taps = getConnectedTaps(to_cut);
                                        taps_to_rebalance.Add(new ManyTapData { Taps = taps, Pipes = CutPipe(doc, to_cut, options, hanger_hosts) });
                                    }
                                    else
                                    {
                                        CutLine(to_process, options, hanger_hosts);
                                    }
                                    RPMUtils.RestoreRPM(rpm, rpmrules, RoutingPreferenceRuleGroupType.MechanicalJoints);
                                }
                            }
                        }

                        perform_step = "restoring hanger hosts";
                        // Restores the hosted points after every break is done and before commit.
                        hanger_hosts.Restore();

                        perform_step = "committing the cut";
                        TransactionStatus tr_result;
                        // Any commit status other than Committed ends the command with a message,
                        // and no taps are repaired.
                        if ((tr_result = tr.Commit()) != TransactionStatus.Committed)
                        {
                            log.fatal(log.eApp.VIKINGUTILSLIB, "The cut was not committed for " + pipe_description + ".", true);
                            return 0;
                        }
                    }
                    catch (RegenerationFailedException)
                    {
                        // Helper catch blocks rethrow RegenerationFailedException, so a
                        // regeneration failure anywhere in the cut lands here. It then cancels the
                        // whole pick instead of being logged and skipped.
                        RollBackCut(tr);
                        log.fatal(log.eApp.VIKINGUTILSLIB, "Regeneration failed while cutting " + pipe_description + ". The cut was canceled.", true);
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        // Other exceptions roll back the same way. The warning records the phase
                        // and the full exception text, and the fatal message gives the pipe ids
                        // and the exception message.
                        RollBackCut(tr);

                        log.warn(
                            log.eApp.VIKINGUTILSLIB,
                            "Cut failed while " + perform_step + Environment.NewLine + ex);
                        log.fatal(log.eApp.VIKINGUTILSLIB, "Unable to cut " + pipe_description + " - " + ex.Message, true);
                        return 0;
                    }
                }

                // Fix taps
                using (Transaction tr = new Transaction(doc, "Cuts and Couplings"))
                {
                    // Tap repair runs in a separate transaction after the cut has committed. If it
                    // fails, only the repairs are rolled back and the cut stays.
                    tr.Start();
                    try
                    {
                        foreach(var many in taps_to_rebalance)
                        {
                            foreach (var tap in many.Taps)
                            {
                                // A tap that is no longer valid was removed by the break. Valid
                                // taps are still attached and are left alone.
                                if (!tap.Tap.IsValidObject)
                                {
                                    fixTap(doc, many.Pipes, tap);
                                }
                            }
                        }

                        // A repair commit that does not end as Committed stops the command without
                        // a message.
                        if (tr.Commit() != TransactionStatus.Committed)
                        {
                            return 0;
                        }
                    }
                    catch (RegenerationFailedException)
                    {
                        RollBackCut(tr);
                        log.fatal(log.eApp.VIKINGUTILSLIB, "Regeneration failed during tap repair for " + pipe_description + ".", true);
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        RollBackCut(tr);
                        log.fatal(log.eApp.VIKINGUTILSLIB, "Unable to fix taps - " + ex.Message, true);
                        return 0;
                    }
                }
            }
            while (!is_manycut);
            return 0;
        }

        /// <summary>
        /// Rolls back only while the transaction is still Started, so a transaction that has
        /// already ended, for example after a Commit, is left alone.
        /// </summary>
        private static void RollBackCut(Transaction transaction)
        {
            if (transaction.GetStatus() == TransactionStatus.Started)
            {
                transaction.RollBack();
            }
        }

        /// <summary>
        /// Every break in this class goes through here, so RegisterSplit tells the hosted-point
        /// context which new pipe came from which original before its Restore runs. Returns the id
        /// of the new pipe created by PlumbingUtils.BreakCurve.
        /// </summary>
        private static ElementId BreakHostedPipe(Document doc, Pipe pipe, XYZ point, PipeHostedPointContext hosts)
        {
            ElementId newPipeId = PlumbingUtils.BreakCurve(doc, pipe.Id, point);
            hosts.RegisterSplit(pipe.Id, newPipeId);
            return newPipeId;
        }

        /// <summary>
        /// Rebuilds one tap after an edit. It takes the first valid pipe in pipes whose line passes
        /// through tap.Origin, then joins the connector beyond the tap to that pipe with a takeoff
        /// fitting. With no matching pipe or no ConnectedConnector it does nothing. Regeneration
        /// failures are rethrown to the caller; other errors are logged and the tap is skipped.
        /// </summary>
        private void fixTap(Document doc, List<Pipe> pipes, TapData tap)
        {
            Pipe intersection_pipe = null;
            foreach (Pipe pipe in pipes)
            {
                if (pipe.IsValidObject)
                {
                    Line pipe_line = (Line)((pipe.Location as LocationCurve).Curve as Line);
                    // IsPointOnLine receives the segment start, direction and length of the pipe's
                    // line with a tolerance of 1e-06, so the tap origin must lie on the pipe's
                    // axis itself.
                    if (LineUtilities.IsPointOnLine(tap.Origin, pipe_line.Evaluate(0, true), pipe_line.Direction, pipe_line.Evaluate(0, true).DistanceTo(pipe_line.Evaluate(1, true)), 1e-06))
                    {
                        intersection_pipe = pipe;
                        break;
                    }
                }
            }
            // ConnectedConnector is null when getConnectedTaps found nothing beyond the tap.
            if (intersection_pipe != null && tap.ConnectedConnector != null)
            {
                // Check if connecting to tap_to_fix directly is allowed
                try
                {
                    // When the connector beyond the tap belongs to a pipe or flex pipe,
                    // NewTakeoffFitting can take it directly. For any other owner, a temporary
                    // pipe supplies a pipe connector to build the takeoff from.
                    if (ElementTypeUtils.isPipe(tap.ConnectedConnector.Owner) ||
                        ElementTypeUtils.isFlexPipe(tap.ConnectedConnector.Owner)
                        )
                    {
                        doc.Create.NewTakeoffFitting(tap.ConnectedConnector, intersection_pipe);
                    }
                    else
                    {
                        // Create temporary pipe
                        using (SubTransaction str = new SubTransaction(doc))
                        {
                            str.Start();
                            try
                            {
                                RoutingPreferenceManager rpm = ((MEPCurveType)intersection_pipe.PipeType).RoutingPreferenceManager;
                                var rpmrules = RPMUtils.BackupRPM(rpm, RoutingPreferenceRuleGroupType.MechanicalJoints);

                                Line line = (Line)((intersection_pipe.Location as LocationCurve).Curve as Line);
                                // The temporary pipe runs from p1 to p2. p1 is the tap origin
                                // projected onto the main pipe's line; p2 is one unit from the
                                // connector origin, along the reverse of its BasisZ.
                                XYZ direction = tap.ConnectedConnector.CoordinateSystem.BasisZ.Negate();
                                XYZ p2 = tap.ConnectedConnector.Origin.Add(direction.Multiply(1));
                                XYZ p1 = line.Project(tap.Origin).XYZPoint;

                                // Create temp pipe
                                Pipe temp_pipe = Pipe.Create(
                                    doc,
                                    intersection_pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId(),
                                    intersection_pipe.PipeType.Id,
                                    intersection_pipe.ReferenceLevel.Id,
                                    p1,
                                    p2
                                    );
                                // Sized to twice the connector radius so the takeoff fitting is
                                // made at the connector's size.
                                temp_pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(tap.ConnectedConnector.Radius * 2);
                                // Create coupling
                                FamilyInstance nc = doc.Create.NewTakeoffFitting(ConnectorUtilities.getClosestConnector(temp_pipe, tap.ConnectedConnector.Origin), intersection_pipe);

                                // Delete temp pipe and create connection
                                doc.Delete(temp_pipe.Id);
                                // After the temporary pipe is deleted, the takeoff's connector
                                // nearest the tap origin is connected to the original connector.
                                Connector temp_conn = ConnectorUtilities.getClosestConnector(nc, tap.Origin);
                                temp_conn.ConnectTo(tap.ConnectedConnector);

                                RPMUtils.RestoreRPM(rpm, rpmrules, RoutingPreferenceRuleGroupType.MechanicalJoints);

                                str.Commit();
                            }
                            catch (RegenerationFailedException)
                            {
                                // A regeneration failure undoes the sub-transaction and
                                // propagates, so the caller cancels the repair transaction. Other
                                // errors below undo only this sub-transaction.
                                str.RollBack();
                                throw;
                            }
                            catch (Exception ex)
                            {
                                str.RollBack();
                                log.fatal(log.eApp.VIKINGUTILSLIB, "Failed to create temporary pipe for tap connection - " + ex.Message, false);
                            }
                        }
                    }
                }
                catch (RegenerationFailedException)
                {
                    // Regeneration failures pass through unchanged. Any other exception from
                    // either branch is logged, and the tap is left unrepaired.
                    throw;
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.VIKINGUTILSLIB, "Failed to recreate tap connection - " + ex.Message, false);
                }
            }
        }

        /// <summary>
        /// Cuts an ordered run of pipes into segments of about options.max_pipe_length, joining
        /// each cut with a union. Positions are measured along the run: distance is where the
        /// current pipe ends, consumed is where the current segment starts, and the segment length
        /// is distance minus consumed. Cuts pulled back to min_dist from a pipe end need the pipe
        /// to pass PassPipe.CanCut. A computed parameter outside the pipe's curve stops that step.
        /// </summary>
        private void CutLine(LineData line, CutsNCouplingsOptions options, PipeHostedPointContext hosts)
        {
            // Set limits
            double max_pipe_length = options.max_pipe_length;
            // min_dist is the smaller of the two option minimums. With the defaults of 0.5 and 0.5
            // it is 0.5.
            double min_dist = (options.min_dist_from_fitting < options.min_pipe_length) ?
                options.min_dist_from_fitting : options.min_pipe_length;

            // Cuts to those limits
            double distance = 0;
            double consumed = 0;
            // fitting_length is measured from the first union placed, then used as the union
            // length for every later offset.
            double fitting_length = 0;
            // Becomes true once a union has been placed. Only that first union is measured and
            // moved.
            bool modified_consumed_flag = false;
            for (int i = 0; i < line.line.Count; i++)
            {
                PassPipe pipe = line.line[i];
                // old_distance is the run position from which cut parameters within this pipe are
                // measured. It starts at the previous pipe's end and moves to consumed after each
                // cut.
                double old_distance = distance;

                // pipe.dist, the pass-through gap that getLine records at a tee or cross, counts
                // toward the segment length.
                distance += pipe.Length + pipe.dist;
                // The segment is still shorter than the maximum, so no cut is required in this
                // pipe. The look-ahead below may still place one about min_dist from its end, when
                // the following cuttable pipes would otherwise push the next segment past the
                // maximum.
                if (distance < max_pipe_length)
                {
                    // We can not cut the pipe now (it's not long enough)
                    // Check if the following pipes can be rebalanced by cutting this one
                    double try_distance = distance - consumed;
                    for (int j = i + 1; j < line.line.Count; ++j)
                    {
                        PassPipe candidate = line.line[j];
                        // The look-ahead stops at a pipe too short to cut, or when the current
                        // segment plus min_dist stays under the maximum. It therefore acts only
                        // when this pipe already ends within min_dist of the limit.
                        if (!candidate.CanCut(min_dist) || distance - consumed + min_dist < max_pipe_length)
                        {
                            break;
                        }

                        try_distance += candidate.Length;

                        // Check if try_distance is larger than max_pipe_length
                        if (try_distance > max_pipe_length)
                        {
                            // Cut here, where it will be placed exactly after min_dist
                            double location = (min_dist + fitting_length / 2) / pipe.Length;
                            // Example: max 21, min_dist 0.5, fitting_length 0, and a 20.7 pipe
                            // followed by a 10 pipe. try_distance reaches 30.7 and location is 0.5
                            // / 20.7, about 0.024, flipped to about 0.976 for a non-reversed pipe.
                            // consumed becomes 20.2.
                            consumed = distance - min_dist + fitting_length;
                            if (location > 1 || location < 0)
                            {
                                break;
                            }

                            if (!pipe.reverse)
                            {
                                location = 1 - location;
                            }

                            Curve geo_curve = ((LocationCurve)pipe.pipe.Location).Curve;
                            XYZ break_xyz = geo_curve.Evaluate(location, true);

                            // Cut still needs to occur
                            ElementId break_pipe_id = BreakHostedPipe(doc, pipe.pipe, break_xyz, hosts);
                            Pipe break_pipe = (Pipe)doc.GetElement(break_pipe_id);

                            // Union the two ends together
                            Connector bp_conn = ConnectorUtilities.getClosestConnector(pipe.pipe, break_xyz);
                            Connector other_conn = ConnectorUtilities.getClosestConnector(break_pipe, break_xyz);
                            // If either piece has no connector at the break point, the union is
                            // skipped and the look-ahead moves to the next pipe.
                            if (bp_conn == null || other_conn == null)
                            {
                                continue;
                            }

                            // The first union is measured by the distance between the two
                            // connector origins, then moved by the offset from the break point to
                            // the original pipe's connector. Its length is added to consumed.
                            FamilyInstance fi = doc.Create.NewUnionFitting(bp_conn, other_conn);

                            if (!modified_consumed_flag)
                            {
                                // Move the fitting away by half of its length
                                fitting_length = bp_conn.Origin.DistanceTo(other_conn.Origin);
                                XYZ move = bp_conn.Origin.Subtract(break_xyz);
                                ElementTransformUtils.MoveElement(doc, fi.Id, move);
                                consumed += fitting_length;
                                old_distance = consumed;
                            }

                            modified_consumed_flag = true;
                            break;
                        }
                    }

                    // Skips the cutting loop and the trailing check for this pipe.
                    continue;
                }
                // Cuts inside this pipe while the segment plus min_dist exceeds the maximum.
                // Example: max 21, min_dist 0.5, consumed 0, fitting_length 0 and a single 50
                // pipe. The overshoot distance_w is 29, so the last branch sets consumed to 21 and
                // the break lands at parameter 0.42.
                while (distance + min_dist - consumed > max_pipe_length)
                {
                    bool delete_flag = pipe.reverse;
                    bool more_consumed_flag = false;

                    // distance_w is how far this segment runs past the maximum. If it is under
                    // min_dist, a cut at the maximum would leave too short a tail, so the cut
                    // moves back to min_dist before the pipe's end. Otherwise the last branch cuts
                    // at the maximum plus half a union length.
                    double distance_w = distance - consumed - max_pipe_length;
                    if (distance_w < min_dist)
                    {
                        // We use the start
                        if (!pipe.CanCut(min_dist))
                        {
                            break;
                        }
                        more_consumed_flag = true;
                        // consumed becomes distance minus min_dist. For example, distance 21.3,
                        // consumed 0, max 21 and min_dist 0.5 give distance_w 0.3 and a cut at
                        // 20.8.
                        consumed += max_pipe_length - (min_dist - distance_w);
                    }
                    else if (Math.Abs(max_pipe_length - (distance - consumed)) < min_dist)
                    {
                        if (!pipe.CanCut(min_dist))
                        {
                            break;
                        }
                        more_consumed_flag = true;
                        consumed += (distance - consumed) - min_dist;
                    }
                    else if (max_pipe_length - (distance - consumed) < min_dist)
                    {
                        // We need to delete the following fitting
                        consumed += max_pipe_length + fitting_length / 2;
                    }
                    else
                    {
                        break;
                    }
                    // Parameter of the cut inside this pipe, relative to old_distance. pipe.Length
                    // is read from the current curve, so after earlier breaks it is the length of
                    // the piece still held in pipe.pipe.
                    double get_location = (consumed - old_distance) / pipe.Length;

                    // Half a union length is added so the next segment is measured from the far
                    // side of this union.
                    consumed += fitting_length / 2;

                    // A parameter outside the curve stops cutting in this pipe.
                    if (get_location > 1 || get_location < 0)
                    {
                        break;
                    }
                    // For a reversed pipe, the parameter is counted from the curve's other end.
                    if (pipe.reverse)
                    {
                        get_location = 1 - get_location;
                    }

                    // Cuts to this location
                    old_distance = consumed;
                    // geo_curve0 is read before the break. It is used again below to compare the
                    // new piece's ends with the start of pipe.pipe's curve.
                    LocationCurve geo_curve0 = (LocationCurve)pipe.pipe.Location;
                    XYZ break_xyz0 = geo_curve0.Curve.Evaluate(get_location, true);
                    ElementId break_pipe_id0 = BreakHostedPipe(doc, pipe.pipe, break_xyz0, hosts);
                    Pipe break_pipe0 = (Pipe)doc.GetElement(break_pipe_id0);

                    // Check where we're going to attach the coupling
                    Connector right_conn = ConnectorUtilities.getClosestConnector(pipe.pipe, break_xyz0);
                    Connector left_conn = ConnectorUtilities.getClosestConnector(break_pipe0, break_xyz0);

                    // right_conn is on the original pipe and left_conn is on the piece the break
                    // created, each being the connector nearest the break point.
                    if (right_conn != null && left_conn != null)
                    {
                        // Create the fitting
                        FamilyInstance fi = doc.Create.NewUnionFitting(right_conn, left_conn);

                        // move is the offset applied to the union only when it is the first one.
                        // By default it shifts the union toward the original pipe's connector.
                        XYZ move = right_conn.Origin.Subtract(break_xyz0);

                        // When the cut was pulled back to min_dist on a non-reversed pipe, the
                        // union shifts toward the new piece instead.
                        if (more_consumed_flag && !delete_flag)
                        {
                            move = left_conn.Origin.Subtract(break_xyz0);
                        }
                        else if (delete_flag)
                        {
                            // Address that fittings "size" must == consumed for max in this direction

                            if (!more_consumed_flag)
                            {
                                move = break_xyz0.Subtract(right_conn.Origin);
                            }

                            // For a reversed pipe, the new piece is the part still to be measured,
                            // so pipe is replaced by it. Its reverse flag is set by which of its
                            // ends lies nearer the start of the original pipe's curve.
                            LocationCurve break_location = (LocationCurve)break_pipe0.Location;

                            double break_left = break_location.Curve.Evaluate(0, true).DistanceTo(geo_curve0.Curve.Evaluate(0, true));
                            double break_right = break_location.Curve.Evaluate(1, true).DistanceTo(geo_curve0.Curve.Evaluate(0, true));

                            pipe = new PassPipe(break_pipe0);
                            if (break_left < break_right)
                            {
                                pipe.reverse = false;
                            }
                            else
                            {
                                pipe.reverse = true;
                            }
                        }
                        else
                        {
                            move = right_conn.Origin.Subtract(break_xyz0);
                        }

                        // First union only: its connector gap becomes fitting_length, the union is
                        // moved, and consumed and old_distance advance past it.
                        if (!modified_consumed_flag)
                        {
                            // Move the fitting away by half of its length
                            double d = right_conn.Origin.DistanceTo(left_conn.Origin);
                            fitting_length = d;
                            ElementTransformUtils.MoveElement(doc, fi.Id, move);

                            consumed += fitting_length;
                            old_distance = consumed;
                        }

                        modified_consumed_flag = true;
                    }
                }

                // Check if we need to cut a distance from the previous pipe
                double remaining_distance = distance - consumed;
                // After the cuts in this pipe, any uncuttable pipes that follow are added to the
                // remaining segment. If the total passes the maximum, this pipe is cut min_dist
                // plus half a union from its curve start, or from its curve end when reversed, so
                // those short pipes begin a new segment. The check stops at the first following
                // pipe that can be cut.
                for (int j = i + 1; j < line.line.Count; ++j)
                {
                    PassPipe candidate = line.line[j];
                    if (!candidate.CanCut(min_dist))
                    {
                        remaining_distance += candidate.Length;

                        // We want to check if we can rebalance this pipe
                        // so that it's bearable

                        if (remaining_distance > max_pipe_length)
                        {
                            // Cut here, where it will be placed exactly after min_dist
                            double location = (min_dist + fitting_length / 2) / pipe.Length;
                            // consumed jumps to min_dist before the end of this pipe plus one
                            // union length, which is the start of the next segment.
                            consumed = distance - min_dist + fitting_length;
                            if (location > 1 || location < 0)
                            {
                                break;
                            }

                            if (pipe.reverse)
                            {
                                location = 1 - location;
                            }

                            var geo_curve = pipe.pipe.Location as LocationCurve;
                            XYZ break_xyz = geo_curve.Curve.Evaluate(location, true);

                            // Cut still needs to occur
                            ElementId break_pipe_id = BreakHostedPipe(doc, pipe.pipe, break_xyz, hosts);
                            Pipe break_pipe = (Pipe)doc.GetElement(break_pipe_id);

                            // Union the two ends together
                            Connector right_conn = ConnectorUtilities.getClosestConnector(pipe.pipe, break_xyz);
                            Connector left_conn = ConnectorUtilities.getClosestConnector(break_pipe, break_xyz);
                            if (right_conn != null && left_conn != null)
                            {
                                // This union is placed where the break is and not moved.
                                doc.Create.NewUnionFitting(right_conn, left_conn);
                            }
                        }
                    }
                    else break;
                }
            }
        }

        /// <summary>
        /// Gets all pipes in the line in open pipe only or all pipe run
        /// </summary>
        /// <returns>The line.</returns>
        /// <param name="pp">Seed pipe.</param>
        private LineData getPipeLine(PickUtils.PointPickElement pp)
        {
            // Grab the pipe and get the pipe type for future comparsion
            var p = new ConnectedPipeUtils.ConnectedElementGroup(pp.element);
            // consumed starts with the seed's id, and pipes found by the walks are appended below.
            var line = new LineData();

            // Add the current element to consumed
            line.consumed.Add(p.Id());
            // A Curve entry in the seed's connector map makes this a TAP line with no PassPipe
            // entries, and ProcessCuts then hands the pipe to CutPipe.
            if (p.connector_map.ContainsKey(ConnectorType.Curve))
            {
                line.type = LineType.TAP;
                return line;
            }

            // ends holds the elements at the seed's ends as returned by GetEndElements. Their
            // count decides how the pick point sets the direction.
            var ends = p.GetEndElements(null);
            var forward = false;

            // Check for ends
            if (ends.Count > 2)
            {
                // More than two end elements returns an empty TEE line, which gives CutLine
                // nothing to cut.
                return line;
            }

            // With two ends, they are ordered so the one nearer the pick point is walked first,
            // which puts its pipes first in the line.
            if (ends.Count == 2)
            {
                // Check direction of one vs other
                double distance0 = pp.pick_point.DistanceTo(LocationUtils.getElementOrigin(ends[0]));
                if (pp.pick_point.DistanceTo(LocationUtils.getElementOrigin(ends[1])) < distance0)
                {
                    ends.Reverse();
                }
            }
            // Check direction of pipe vs other
            else if (ends.Count == 1)
            {
                // With one end element, forward is set when the pick is nearer the curve end that
                // lies farther from that element.
                var pipeLine = p.LocationCurve;
                XYZ st = pipeLine.Evaluate(0, true);
                XYZ end = pipeLine.Evaluate(1, true);

                var sDist = pp.pick_point.DistanceTo(st);
                var eDist = pp.pick_point.DistanceTo(end);
                var endDist = end.DistanceTo(LocationUtils.getElementOrigin(ends[0]));
                var stDist = st.DistanceTo(LocationUtils.getElementOrigin(ends[0]));

                if (eDist < sDist)
                {
                    if (stDist < endDist)
                    {
                        forward = true;
                    }
                }
                else
                {
                    if (endDist < stDist)
                    {
                        forward = true;
                    }
                }
            }
            // Lines meet, treat same
            else if (ends.Count == 0)
            {
                // With no end elements, forward is set when the pick is nearer the curve's end
                // point than its start point.
                XYZ s = p.LocationCurve.Evaluate(0, true);
                XYZ e = p.LocationCurve.Evaluate(1, true);

                var sDist = pp.pick_point.DistanceTo(s);
                var eDist = pp.pick_point.DistanceTo(e);

                if (eDist < sDist)
                {
                    forward = true;
                }
            }

            // Do the recursion
            var backings = new List<List<PassPipe>>();
            // Each end is walked by getLine. The first walk is reversed and placed before the
            // seed, and the second is appended after it. The line therefore runs from the far end
            // of one side, through the seed, to the far end of the other.
            foreach (Element e in ends)
            {
                Dictionary<long, List<Element>> to_process = new Dictionary<long, List<Element>>();
                to_process[p.Id()] = new List<Element> { e };

                // Add to backings and and that to the line
                backings.Add(getLine(to_process, p, backings.Count != 0));

                // First one is reversed
                if (backings.Count == 1)
                {
                    backings[0].Reverse();
                    line.line.AddRange(backings[0]);
                    line.consumed.AddRange(backings[0].Select(pass => pass.id));
                    // The seed goes in only after the first walk. It is marked reversed when its
                    // curve end, rather than its start, faces the first end element.
                    line.line.Add(new PassPipe((p.base_element as Pipe)));
                    var pipe_line = p.LocationCurve;

                    XYZ origin = LocationUtils.getElementOrigin(e);
                    double d0 = pipe_line.Evaluate(0, true).DistanceTo(origin);
                    double d1 = pipe_line.Evaluate(1, true).DistanceTo(origin);
                    if (d1 < d0)
                    {
                        line.line.Last().reverse = true;
                    }
                }
                else
                {
                    line.line.AddRange(backings.Last());
                    line.consumed.AddRange(backings.Last().Select(pass => pass.id));
                }
            }

            // When no ends were walked, the line is the seed alone.
            if (line.line.Count == 0)
            {
                line.line.Add(new PassPipe((p.base_element as Pipe)));
            }

            // forward flips the whole line: the order is reversed and every reverse flag toggled,
            // so measurement starts from the other side.
            if (forward)
            {
                line.line.Reverse();
                foreach (var pline in line.line)
                {
                    pline.reverse = !pline.reverse;
                }
            }

            return line;
        }

        /// <summary>
        /// Result of getPipeLine. line is the ordered run that CutLine measures, consumed holds the
        /// long ids of its pipes that ProcessCuts marks as done, and type is TAP or TEE.
        /// </summary>
        private class LineData
        {
            public List<PassPipe> line = new List<PassPipe>();
            public List<long> consumed = new List<long>();
            public LineType type = LineType.TEE;
        }

        /// <summary>
        /// TAP routes the picked pipe to CutPipe; TEE, the default, routes the line to CutLine.
        /// </summary>
        private enum LineType
        {
            TAP,
            TEE,
        }

        /// <summary>
        /// One pipe of a cut line, with the position data CutLine needs.
        /// </summary>
        public class PassPipe
        {
            public Pipe pipe;
            /// <summary>
            /// Gap across the tee or cross passed just before this pipe, added to the run length.
            /// It is 0 when the pipe was reached directly.
            /// </summary>
            public double dist;
            /// <summary>
            /// Set by getPipeLine and getLine from curve-end distances, and toggled when the line
            /// is flipped. CutLine uses it to decide which curve end a cut parameter is counted
            /// from.
            /// </summary>
            public bool reverse;
            public List<double> cuts = new List<double>();
            /// <summary>
            /// Long form of the pipe id, the form stored in LineData.consumed.
            /// </summary>
            public long id => GetElementId.getElementId(pipe.Id);

            public PassPipe(Pipe p)
            {
                pipe = p;
            }

            public PassPipe(Pipe p, double d)
            {
                pipe = p;
                dist = d;
            }

            /// <summary>
            /// Straight-line distance between the curve's ends, read each time, so after a break it
            /// reflects the piece pipe now holds.
            /// </summary>
            public double Length
            {
                get
                {
                    var locationCurve = (LocationCurve)pipe.Location;
                    return locationCurve.Curve.Evaluate(0, true).DistanceTo(locationCurve.Curve.Evaluate(1, true));
                }
            }

            /// <summary>
            /// True only when half the length exceeds min. With min 0.5, a 1.2 pipe can be cut and
            /// a 1.0 pipe cannot.
            /// </summary>
            public bool CanCut(double min)
            {
                return (Length / 2 > min);
            }
        }

        /// <summary>
        /// Breadth-first walk from the seed group ceg, returning matching pipes in the order
        /// reached. Keys of to_process are the ids of the elements each list was reached from. A
        /// pipe is taken when its Size and Name equal the seed's and its direction is parallel or
        /// opposite within 0.001, and its end elements are queued next. A tee or cross is passed
        /// straight through by one connector. Other elements add nothing to the next round.
        /// </summary>
        public List<PassPipe> getLine(Dictionary<long, List<Element>> to_process, ConnectedPipeUtils.ConnectedElementGroup ceg, bool forward)
        {
            List<PassPipe> line = new List<PassPipe>();
            // Seeded with the seed's id so a walk never comes back through it; each element is
            // visited once.
            HashSet<long> completed = new HashSet<long> { ceg.Id() };
            // Per tee or cross id, these maps store the pass-through gap used for the next pipe's
            // dist, and the origin of the connector on its far side, used to orient that pipe.
            Dictionary<long, double> tee_to_distance_map = new Dictionary<long, double>();
            Dictionary<long, XYZ> keepDirectionBasis = new Dictionary<long, XYZ>();

            while (to_process.Count > 0)
            {
                Dictionary<long, List<Element>> next = new Dictionary<long, List<Element>>();
                foreach (KeyValuePair<long, List<Element>> kv in to_process)
                {
                    foreach (Element e in kv.Value)
                    {
                        var new_ceg = new ConnectedPipeUtils.ConnectedElementGroup(e);
                        long new_id = new_ceg.Id();

                        // Check if it's been completed,
                        if (!completed.Contains(new_id))
                        {
                            // Stop tracking this one for now
                            completed.Add(new_id);

                            // If this if statement suceeds, then new_ceg is a pipe we want to add to the search
                            if (new_ceg.IsPipe())
                            {
                                // Make sure the pipe is valid and not blank
                                // Next, make sure it's the same size
                                // Finally make sure it's coming from the same direction (or the opposite direction)
                                // If all criteria suceed, it's a valid pipe to track
                                if (new_ceg.Size == ceg.Size &&
                                    new_ceg.Name() == ceg.Name() &&
                                    (new_ceg.Direction().IsAlmostEqualTo(ceg.Direction(), 0.001) ||
                                     new_ceg.Direction().IsAlmostEqualTo(ceg.Direction().Negate(), 0.001)))
                                {
                                    // Add to the storage of pipes that need to be split and
                                    // the distances between them if applicable
                                    if (tee_to_distance_map.ContainsKey(kv.Key))
                                    {

                                        // Pipes reached from a tee or cross carry its gap as dist;
                                        // pipes reached from a pipe keep 0.
                                        line.Add(new PassPipe((new_ceg.base_element as Pipe), tee_to_distance_map[kv.Key]));
                                    }
                                    else
                                    {
                                        line.Add(new PassPipe((new_ceg.base_element as Pipe)));
                                    }

                                    // Keep direction correct
                                    if (keepDirectionBasis.ContainsKey(kv.Key))
                                    {
                                        // Orientation is set only for pipes reached through a tee
                                        // or cross. With forward, a pipe is reversed when its
                                        // curve end point is nearer the far connector; otherwise,
                                        // when its start point is.
                                        var newLine = new_ceg.LocationCurve;
                                        double distance0 = newLine.Evaluate(0, true).DistanceTo(keepDirectionBasis[kv.Key]);
                                        double distance1 = newLine.Evaluate(1, true).DistanceTo(keepDirectionBasis[kv.Key]);
                                        if (forward)
                                        {
                                            if (distance1 < distance0)
                                            {
                                                line.Last().reverse = true;
                                            }
                                        }
                                        else
                                        {
                                            if (distance0 < distance1)
                                            {
                                                line.Last().reverse = true;
                                            }
                                        }
                                    }

                                    // Queues this pipe's end elements under its id for the next
                                    // round.
                                    next[new_ceg.Id()] = new_ceg.GetEndElements(null);
                                }
                            }
                            else if (new_ceg.IsTee() || new_ceg.IsCross())
                            {
                                // c_next is the tee's connector looked up by the id of the element
                                // it was reached from. Only End connectors are tried as the way
                                // out.
                                Connector c_next = new_ceg.element_connector_map[kv.Key];
                                foreach (int x in new_ceg.connector_map[ConnectorType.End])
                                {
                                    Connector c = new_ceg.connectors[x];
                                    double passThroughDistance;
                                    // Takes the first other connected connector that
                                    // TryGetPassThroughDistance accepts and that has an element
                                    // beyond it. Branch connectors that fail the test are not
                                    // followed.
                                    if (c.Id != c_next.Id && c.IsConnected &&
                                        TryGetPassThroughDistance(new_ceg, c_next, c, out passThroughDistance) &&
                                        new_ceg.connector_to_next_connector_map.ContainsKey((long)x) &&
                                        new_ceg.connector_to_next_connector_map[(long)x] != null)
                                    {
                                        Element next_el = new_ceg.connector_to_next_connector_map[(long)x].Owner;
                                        next[new_ceg.Id()] = new List<Element> { next_el };
                                        tee_to_distance_map[new_ceg.Id()] = passThroughDistance;
                                        keepDirectionBasis[new_ceg.Id()] = new_ceg.connector_to_next_connector_map[(long)x].Origin;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                // Continues with the elements found this round until a round adds none.
                to_process = next;
            }

            return line;
        }

        /// <summary>
        /// Decides whether leaving a tee or cross by candidateConnector continues straight on from
        /// baseConnector, returning the connector-origin gap as passThroughDistance. An accepted
        /// gap is at most FakeTeePassThroughMaxDistance. Every failure returns false with the
        /// distance left at 0.
        /// </summary>
        private bool TryGetPassThroughDistance(
                ConnectedPipeUtils.ConnectedElementGroup fitting,
                Connector baseConnector,
                Connector candidateConnector,
                out double passThroughDistance)
        {
            passThroughDistance = 0;
            if (baseConnector == null || candidateConnector == null || !candidateConnector.IsConnected)
            {
                return false;
            }

            Connector alignedConnector;
            double passThroughGap;

            // connectorDirectionDiffers decides the path: connectors it does not report as
            // differing are judged by their origin gap alone.
            if (!ConnectorUtilities.connectorDirectionDiffers(baseConnector, candidateConnector))
            {
                double directGap = baseConnector.Origin.DistanceTo(candidateConnector.Origin);
                // Directly connected pipes are valid only for true same-point pass-through matches.
                // Any larger separation should be handled as an external tap/coupling below.
                if (directGap <= FakeTeePassThroughMaxDistance)
                {
                    passThroughDistance = directGap;
                    return true;
                }

                return false;
            }

            // Otherwise, the fitting's connector aligned with the candidate must be a different
            // connector from the candidate. It must not differ in direction from the base unless
            // it is the base itself. It must also lie within the limit of both the candidate and
            // the base.
            alignedConnector = ConnectorUtilities.getAlignedConnector(fitting.base_element, candidateConnector);
            if (alignedConnector == null || alignedConnector.Id == candidateConnector.Id)
            {
                return false;
            }

            if (!alignedConnector.Id.Equals(baseConnector.Id) &&
                ConnectorUtilities.connectorDirectionDiffers(baseConnector, alignedConnector))
            {
                return false;
            }

            // Allow small origin drift when rotated pass-through connections are represented by a
            // different connector id; this still permits pass-through when fittings are expected
            // connected but geometry is slightly off in family swaps/cross-swap states.
            if (candidateConnector.Origin.DistanceTo(alignedConnector.Origin) > FakeTeePassThroughMaxDistance)
            {
                return false;
            }

            passThroughGap = baseConnector.Origin.DistanceTo(alignedConnector.Origin);
            if (passThroughGap > FakeTeePassThroughMaxDistance)
            {
                return false;
            }

            passThroughDistance = passThroughGap;
            return true;
        }

        /// <summary>
        /// Removes a picked pipe that sits between two fittings and closes the gap by moving the
        /// element on the far side onto the near end, then connecting the two. An unconnected pipe
        /// end or missing neighbours shows a message and changes nothing. When both neighbours are
        /// unions or flanges, the far one is deleted and the element beyond it moved instead,
        /// leaving one union in the run.
        /// </summary>
        private void DeletePipe(Document doc, UIDocument uidoc, PickUtils.PointPickElement to_use)
        {
            // Grab the pipe
            Pipe pipe = (Pipe)to_use.element;

            // Get this pipes ends
            Connector first = ConnectorUtilities.getClosestPipeConnector(pipe, to_use.pick_point);
            // first is the pipe end nearest the pick. last is the pipe's other End connector,
            // found without checking its owner or its connection.
            Connector last = getOppositeConnector(first, false, false);
            if (!first.IsConnected || !last.IsConnected)
            {
                new utilsNameSpace.msgBox(ZenbeRel.res.Str("Both ends of the pipe must be connected!"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }

            if (first == null || last == null)
            {
                new utilsNameSpace.msgBox(ZenbeRel.res.Str("An error has occurred finding the ends of the pipe!"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }

            // Get the connectors on the other side of the fittings
            Connector sec = ConnectorUtilities.getNextConnector(first);
            // sec and end are the neighbouring elements' connectors across from the pipe's two
            // ends.
            Connector end = ConnectorUtilities.getNextConnector(last);
            if (sec == null || end == null)
            {
                new utilsNameSpace.msgBox(ZenbeRel.res.Str("An error has occurred finding the connected elements!"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }

            // Start new transaction
            Transaction tr = new Transaction(doc, "Cuts and Couplings");
            // Opened only after all checks pass, so the message paths change nothing in the model.
            tr.Start();

            // Delete the pipe
            XYZ first_origin = first.Origin;
            // first belongs to the pipe being deleted, so its origin is read before the delete,
            // and delta then moves end onto that point. For example, a picked end at (0,0,0) and a
            // far neighbour connector at (10,0,0) give delta (-10,0,0).
            doc.Delete(pipe.Id);

            // Calculate the new distance and extrapolate the
            // Isolated fitting location
            XYZ delta = first_origin.Subtract(end.Origin);

            // Check if this is a valid coupling
            if (ElementTypeUtils.isUnionOrFlange(sec.Owner) &&
                ElementTypeUtils.isUnionOrFlange(end.Owner))
            {
                // Two unions or flanges would otherwise end up touching, so the far union is
                // removed. The connector beyond it takes its place, and delta is recomputed to
                // that connector.
                Connector end_opposite = getOppositeConnector(end, true, true);
                Connector other_c = end_opposite == null ? null : ConnectorUtilities.getNextConnector(end_opposite);
                if (other_c != null && !ElementTypeUtils.isUnionOrFlange(other_c.Owner))
                {
                    doc.Delete(end.Owner.Id);

                    delta = first_origin.Subtract(other_c.Origin);
                    end = other_c;
                }
                else
                {
                    new utilsNameSpace.msgBox(ZenbeRel.res.Str("You probably just connected a coupling to a coupling, verify in model."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);

                }
            }

            // Move the couplings
            ElementTransformUtils.MoveElement(doc, end.Owner.Id, delta);

            // Join the fitting ends and commit
            sec.ConnectTo(end);
            tr.Commit();
        }

        /// <summary>
        /// Fixes any taps that become disconnected during pipe placement
        /// </summary>
        /// <param name="doc">Document</param>
        /// <param name="taps_to_fix">Map of (pipe, List(connectors))</param>
        private void fixBrokenTaps(Document doc, Dictionary<Pipe, List<Connector>> taps_to_fix)
        {
            // For each pipe, every listed connector is reconnected to that pipe with a takeoff. A
            // connector owned by a pipe is used directly. One owned by a union or flange leads a
            // walk through unions, flanges and transitions to the pipe beyond, and those fittings
            // are deleted first. A connector whose walk reaches no pipe is left as it is.
            foreach (KeyValuePair<Pipe, List<Connector>> kvp in taps_to_fix)
            {
                Pipe pipe = kvp.Key;
                foreach (Connector conn in kvp.Value)
                {
                    Connector conn_to_use = null;
                    // Fitting has a valid path to another pipe
                    List<ElementId> fittings_to_remove = new List<ElementId>();

                    // Keep track of the pipe that the tap will exist on at the end
                    if (ElementTypeUtils.isPipe(conn.Owner))
                    {
                        conn_to_use = conn;
                    }
                    else if (ElementTypeUtils.isUnionOrFlange(conn.Owner))
                    {
                        // The union or flange in the way is itself removed, and the walk starts
                        // from its opposite connected end.
                        fittings_to_remove.Add(conn.Owner.Id);

                        List<Connector> todo = new List<Connector>();
                        todo.Add(getOppositeConnector(conn));

                        // Breadth-first through the fitting chain. conn_to_use ends as the last
                        // pipe connector reached.
                        while (todo.Count() > 0)
                        {
                            List<Connector> next_list = new List<Connector>();
                            foreach (Connector c in todo)
                            {
                                Connector this_c = getNextConnector(c);
                                if (this_c != null)
                                {
                                    if (ElementTypeUtils.isPipe(this_c.Owner))
                                    {
                                        conn_to_use = this_c;
                                    }
                                    else if (ElementTypeUtils.isUnionOrFlange(this_c.Owner) ||
                                        ElementTypeUtils.isTransition(this_c.Owner))
                                    {
                                        next_list.Add(getOppositeConnector(this_c));
                                        fittings_to_remove.Add(this_c.Owner.Id);
                                    }
                                }
                            }
                            todo = next_list;
                        }
                    }

                    // Fix the connections
                    if (conn_to_use != null)
                    {
                        if (fittings_to_remove.Count() > 0)
                        {
                            doc.Delete(fittings_to_remove);
                        }

                        // The takeoff is made from the reached connector onto the pipe this
                        // connector was listed under.
                        doc.Create.NewTakeoffFitting(conn_to_use, pipe);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a map of (Pipe, Connectors) that have Taps attached (onto the pipes)
        /// that are now disconnected.
        /// </summary>
        /// <param name="taps">Taps to fix.</param>
        private Dictionary<Pipe, List<Connector>> findTapsToFix(Dictionary<Pipe, Dictionary<Element, Connector>> taps)
        {
            // Collects, per pipe, the tap connectors that are no longer connected. Pipes with none
            // do not appear.
            Dictionary<Pipe, List<Connector>> taps_to_fix = new Dictionary<Pipe, List<Connector>>();
            foreach (KeyValuePair<Pipe, Dictionary<Element, Connector>> kvp in taps)
            {
                foreach (KeyValuePair<Element, Connector> kvp2 in kvp.Value)
                {
                    if (!kvp2.Value.IsConnected)
                    {
                        if (!taps_to_fix.ContainsKey(kvp.Key))
                        {
                            taps_to_fix[kvp.Key] = new List<Connector> { kvp2.Value };
                        }
                        else
                        {
                            taps_to_fix[kvp.Key].Add(kvp2.Value);
                        }
                    }
                }
            }
            return taps_to_fix;
        }

        /// <summary>
        /// Gets the other end connector of the connector's owner.
        /// 
        /// Returns a connector, or null
        /// </summary>
        /// <param name="c">Connector to used as reference.</param>
        private Connector getOppositeConnector(Connector c, bool validate = true, bool validateConnected = true)
        {
            // With validate set, only pipes and unions or flanges qualify, as decided by
            // isValidPassthrough. Otherwise any owner is searched.
            if (validate && !isValidPassthrough(c.Owner))
            {
                return null;
            }
            // Returns the first other End connector in iterator order, which for elements with two
            // End connectors is the far end. With validateConnected it must also be connected, and
            // null comes back when none qualifies.
            ConnectorSetIterator csi = c.ConnectorManager.Connectors.ForwardIterator();
            while (csi.MoveNext())
            {
                Connector new_c = (Connector)csi.Current;
                if (!new_c.Id.Equals(c.Id) && new_c.ConnectorType == ConnectorType.End)
                {
                    if (validateConnected && new_c.IsConnected)
                    {
                        return new_c;
                    }
                    else if (!validateConnected)
                    {
                        return new_c;
                    }
                }
            }
            return null;
        }

        private Connector getNextConnector(Connector c)
        {
            return ConnectorUtilities.getNextConnector(c);
        }

        /// <summary>
        /// Checks if passthrough fitting (copied from ElementTypeUtils class) is valid.
        /// 
        /// Returns true if element is a pipe or a union/flange pipe fitting.
        /// </summary>
        /// <param name="e">Element to check.</param>
        private bool isValidPassthrough(Element e)
        {
            // Matches the runtime type name exactly, so an element is tested as a union or flange
            // fitting only when its class is FamilyInstance itself. Pipes pass through
            // ElementTypeUtils.isPipe.
            if ((e.GetType().Name == "FamilyInstance") &&
                ElementTypeUtils.isPipeFitting(e))
            {
                if (ElementTypeUtils.isUnionOrFlange(e))
                {
                    return true;
                }
            }
            else if (ElementTypeUtils.isPipe(e))
            {
                return true;
            }
            return false;
        }

        private Line getPipeCurve(Pipe pipe)
        {
            // Returns null when the location is not a curve or the curve is not a straight line.
            return (pipe.Location as LocationCurve)?.Curve as Line;
        }

        private List<Connector> getPipeEndConnectors(Pipe pipe)
        {
            // Only End connectors are kept, so Curve connectors used by taps are excluded. The
            // order is the connector iterator's, and buildJoinRun walks from the first two.
            List<Connector> endConnectors = new List<Connector>();
            ConnectorSetIterator csi = pipe.ConnectorManager.Connectors.ForwardIterator();
            while (csi.MoveNext())
            {
                Connector connector = (Connector)csi.Current;
                if (connector.ConnectorType == ConnectorType.End)
                {
                    endConnectors.Add(connector);
                }
            }
            return endConnectors;
        }

        private double getPipeDiameter(Pipe pipe)
        {
            return pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();
        }

        private double getPointToLineDistance(XYZ point, XYZ lineOrigin, XYZ lineDirection)
        {
            // Length of the cross product of the offset with the unit direction, which is the
            // perpendicular distance to the infinite line. For example, point (0,1,0), origin at
            // zero and direction (2,0,0) give 1.
            XYZ normalizedDirection = lineDirection.Normalize();
            XYZ delta = point.Subtract(lineOrigin);
            XYZ crossProduct = delta.CrossProduct(normalizedDirection);
            return crossProduct.GetLength();
        }

        private bool isPipeCollinear(Line baseLine, Pipe pipe)
        {
            Line candidateLine = getPipeCurve(pipe);
            if (baseLine == null || candidateLine == null)
            {
                return false;
            }

            // The directions must be parallel or opposite under IsAlmostEqualTo's default
            // tolerance. Then both candidate end points must lie near the base line extended
            // through its start.
            XYZ baseDirection = baseLine.Direction.Normalize();
            XYZ candidateDirection = candidateLine.Direction.Normalize();
            if (!candidateDirection.IsAlmostEqualTo(baseDirection) &&
                !candidateDirection.IsAlmostEqualTo(baseDirection.Negate()))
            {
                return false;
            }

            // Tolerates small numerical noise while preventing parallel pipes that are only
            // a tiny distance off-line from being treated as continuous.
            double collinearityTolerance = 0.0013020833333333333;
            return getPointToLineDistance(candidateLine.GetEndPoint(0), baseLine.GetEndPoint(0), baseDirection) < collinearityTolerance &&
                getPointToLineDistance(candidateLine.GetEndPoint(1), baseLine.GetEndPoint(0), baseDirection) < collinearityTolerance;
        }

        private bool canJoinPipe(Pipe seedPipe, Pipe candidatePipe, Line baseLine)
        {
            // A join candidate must be valid, pass isSamePipeType, have a diameter within 0.0001
            // of the seed's, and lie on the seed's line.
            if (seedPipe == null || candidatePipe == null || !candidatePipe.IsValidObject)
            {
                return false;
            }

            if (!ElementTypeUtils.isSamePipeType(seedPipe, candidatePipe))
            {
                return false;
            }

            return Math.Abs(getPipeDiameter(seedPipe) - getPipeDiameter(candidatePipe)) < 0.0001 &&
                isPipeCollinear(baseLine, candidatePipe);
        }

        /// <summary>
        /// Returns null when the connector or its owner is missing or no longer valid, and
        /// resolveConnector then also returns no connector.
        /// </summary>
        private ConnectorData snapshotConnector(Connector connector)
        {
            if (connector == null || connector.Owner == null || !connector.Owner.IsValidObject)
            {
                return null;
            }

            return new ConnectorData
            {
                OwnerId = connector.Owner.Id,
                ConnectorId = connector.Id,
                Origin = connector.Origin,
                Direction = connector.CoordinateSystem.BasisZ,
                ConnectorType = connector.ConnectorType
            };
        }

        /// <summary>
        /// Finds the live connector for a snapshot on its owner, if the owner still exists. A
        /// connector with the same id is returned at once. Otherwise, among same-type connectors,
        /// one whose BasisZ matches the saved direction beats any that does not, and ties go to the
        /// nearest origin. For example, a direction match 0.2 away wins over a non-match 0.01 away.
        /// </summary>
        private Connector resolveConnector(Document doc, ConnectorData data)
        {
            if (data == null)
            {
                return null;
            }

            Element owner = doc.GetElement(data.OwnerId);
            if (owner == null || !owner.IsValidObject)
            {
                return null;
            }

            ConnectorSetIterator csi = ConnectorUtilities.getConnectorSetIterator(owner);
            Connector bestMatch = null;
            double bestDistance = double.MaxValue;
            bool bestDirectionMatch = false;
            if (csi != null)
            {
                while (csi.MoveNext())
                {
                    Connector connector = (Connector)csi.Current;
                    // Connectors of another type, and connectors checkIfLogicalConnector flags,
                    // are never chosen.
                    if (connector.ConnectorType != data.ConnectorType ||
                        ConnectorUtilities.checkIfLogicalConnector(connector))
                    {
                        continue;
                    }

                    if (connector.Id == data.ConnectorId)
                    {
                        return connector;
                    }

                    double distance = connector.Origin.DistanceTo(data.Origin);
                    bool directionMatch = data.Direction != null &&
                        connector.CoordinateSystem.BasisZ.IsAlmostEqualTo(data.Direction);
                    if (bestMatch == null ||
                        (directionMatch && !bestDirectionMatch) ||
                        (directionMatch == bestDirectionMatch && distance < bestDistance))
                    {
                        bestMatch = connector;
                        bestDistance = distance;
                        bestDirectionMatch = directionMatch;
                    }
                }
            }

            return bestMatch;
        }

        /// <summary>
        /// Returns the End connector nearest origin, or null if the pipe has none.
        /// </summary>
        private Connector getPipeEndConnectorAt(Pipe pipe, XYZ origin)
        {
            Connector bestMatch = null;
            double bestDistance = double.MaxValue;
            foreach (Connector connector in getPipeEndConnectors(pipe))
            {
                double distance = connector.Origin.DistanceTo(origin);
                if (bestMatch == null || distance < bestDistance)
                {
                    bestMatch = connector;
                    bestDistance = distance;
                }
            }
            return bestMatch;
        }

        /// <summary>
        /// Origin falls back from the pipe connector to the external connector, then to XYZ.Zero.
        /// The external connector is stored as a snapshot so it can be resolved after the deletes.
        /// </summary>
        private EndConnectionData createEndConnectionData(Connector pipeConnector, Connector externalConnector)
        {
            return new EndConnectionData
            {
                Origin = pipeConnector?.Origin ?? externalConnector?.Origin ?? XYZ.Zero,
                ExternalConnector = snapshotConnector(externalConnector)
            };
        }

        /// <summary>
        /// A run holding only pipe, returned when no join is possible, so callers still get its id
        /// in PipeIds.
        /// </summary>
        private JoinRunData createDefaultJoinRun(Pipe pipe)
        {
            JoinRunData joinRun = new JoinRunData();
            if (pipe != null)
            {
                joinRun.Pipes.Add(pipe);
                joinRun.ResultPipes.Add(pipe);
                joinRun.PipeIds.Add(GetElementId.getElementId(pipe.Id));
            }
            return joinRun;
        }

        /// <summary>
        /// Walks outward from startConnector. From each pipe end it passes through a chain of
        /// unions or flanges, each visited once, to the next pipe. That pipe is added only if
        /// unseen and accepted by canJoinPipe, and the walk continues from its far end. Otherwise
        /// the walk stops, recording the current pipe end and the first connector beyond it as the
        /// boundary. seenPipeIds is shared with the other direction.
        /// </summary>
        private JoinDirectionData collectJoinDirection(Pipe seedPipe, Connector startConnector, Line baseLine, HashSet<long> seenPipeIds)
        {
            JoinDirectionData direction = new JoinDirectionData();
            // Until the walk finds something, the boundary is the start connector itself with no
            // external link.
            direction.Boundary = createEndConnectionData(startConnector, null);

            if (startConnector == null)
            {
                return direction;
            }

            Connector current = startConnector;
            HashSet<long> visitedPassthroughIds = new HashSet<long>();

            while (current != null)
            {
                Connector nextConnector = getNextConnector(current);
                // If nothing is attached at this end, it becomes an open boundary with no external
                // connector.
                if (nextConnector == null)
                {
                    direction.Boundary = createEndConnectionData(current, null);
                    return direction;
                }

                // lastFitting stays the first connector beyond the current pipe end. The boundary
                // therefore keeps the link to the element touching the last joined pipe, and
                // fittings before a rejected pipe are not deleted.
                Connector lastFitting = nextConnector;
                Pipe connectedPipe = null;
                Connector connectedPipeConnector = null;
                List<ElementId> passthroughIds = new List<ElementId>();

                while (nextConnector != null)
                {
                    if (ElementTypeUtils.isPipe(nextConnector.Owner))
                    {
                        connectedPipe = nextConnector.Owner as Pipe;
                        connectedPipeConnector = nextConnector;
                        break;
                    }

                    // Any element other than a pipe, union or flange ends the run here.
                    if (!ElementTypeUtils.isUnionOrFlange(nextConnector.Owner))
                    {
                        direction.Boundary = createEndConnectionData(current, lastFitting);
                        return direction;
                    }

                    long passthroughId = GetElementId.getElementId(nextConnector.Owner.Id);
                    // A union or flange already seen in this direction ends the walk, so a looping
                    // chain cannot repeat.
                    if (visitedPassthroughIds.Contains(passthroughId))
                    {
                        direction.Boundary = createEndConnectionData(current, lastFitting);
                        return direction;
                    }
                    visitedPassthroughIds.Add(passthroughId);

                    // Crosses the union or flange to its other End connector, connected or not,
                    // and on to whatever is attached there. A dead end stops the walk at the
                    // current boundary.
                    Connector opposite = getOppositeConnector(nextConnector, false);
                    if (opposite == null)
                    {
                        direction.Boundary = createEndConnectionData(current, lastFitting);
                        return direction;
                    }

                    Connector next = getNextConnector(opposite);
                    if (next == null)
                    {
                        direction.Boundary = createEndConnectionData(current, lastFitting);
                        return direction;
                    }

                    passthroughIds.Add(nextConnector.Owner.Id);
                    nextConnector = next;
                }

                if (connectedPipe == null)
                {
                    direction.Boundary = createEndConnectionData(current, lastFitting);
                    return direction;
                }

                long connectedPipeId = GetElementId.getElementId(connectedPipe.Id);
                // A pipe already in the run, or one that differs in type, diameter or line, ends
                // the run at the connector before it.
                if (seenPipeIds.Contains(connectedPipeId) || !canJoinPipe(seedPipe, connectedPipe, baseLine))
                {
                    direction.Boundary = createEndConnectionData(current, lastFitting);
                    return direction;
                }

                // The fittings crossed to reach this pipe are marked for deletion only now that
                // the pipe joins the run.
                direction.DeleteIds.AddRange(passthroughIds);
                direction.Pipes.Add(connectedPipe);
                seenPipeIds.Add(connectedPipeId);

                // Continues from the new pipe's other End connector, taken without checking its
                // connection. A pipe with none closes the walk at its own connector with no
                // external link.
                Connector nextEndConnector = getOppositeConnector(connectedPipeConnector, false, false);
                if (nextEndConnector == null)
                {
                    direction.Boundary = createEndConnectionData(connectedPipeConnector, null);
                    return direction;
                }

                current = nextEndConnector;
            }

            return direction;
        }

        /// <summary>
        /// Builds the run around pipe by walking from its first and second End connectors. Pipes
        /// are ordered as the reversed first walk, then the seed, then the second walk, so Start is
        /// the first walk's boundary and End the second's. For example, if the first walk finds A
        /// then Z and the second finds C, the order is Z, A, seed, C. Taps are recorded only when
        /// the run has more than one pipe.
        /// </summary>
        private JoinRunData buildJoinRun(Pipe pipe)
        {
            JoinRunData joinRun = createDefaultJoinRun(pipe);

            if (pipe == null || !pipe.IsValidObject)
            {
                return joinRun;
            }

            Line baseLine = getPipeCurve(pipe);
            List<Connector> pipeEndConnectors = getPipeEndConnectors(pipe);
            // A pipe that is not a straight line, or has fewer than two End connectors, is
            // returned as a run of itself.
            if (baseLine == null || pipeEndConnectors.Count < 2)
            {
                return joinRun;
            }

            // Holds the seed's id so neither walk can add it.
            HashSet<long> seenPipeIds = new HashSet<long>
            {
                GetElementId.getElementId(pipe.Id)
            };

            JoinDirectionData first = collectJoinDirection(pipe, pipeEndConnectors[0], baseLine, seenPipeIds);
            JoinDirectionData second = collectJoinDirection(pipe, pipeEndConnectors[1], baseLine, seenPipeIds);

            // The default contents are cleared and refilled in run order.
            joinRun.Pipes.Clear();
            joinRun.ResultPipes.Clear();
            joinRun.PipeIds.Clear();

            List<Pipe> ordered = new List<Pipe>(first.Pipes);
            ordered.Reverse();
            joinRun.Pipes.AddRange(ordered);
            joinRun.Pipes.Add(pipe);
            joinRun.Pipes.AddRange(second.Pipes);

            foreach (Pipe runPipe in joinRun.Pipes)
            {
                if (runPipe != null && runPipe.IsValidObject)
                {
                    joinRun.PipeIds.Add(GetElementId.getElementId(runPipe.Id));
                }
            }

            joinRun.DeleteIds.AddRange(first.DeleteIds);
            joinRun.DeleteIds.AddRange(second.DeleteIds);
            joinRun.Start = first.Boundary;
            joinRun.End = second.Boundary;

            if (joinRun.Pipes.Count > 1)
            {
                foreach (Pipe runPipe in joinRun.Pipes)
                {
                    joinRun.Taps.AddRange(getConnectedTaps(runPipe));
                }
            }

            return joinRun;
        }

        /// <summary>
        /// Links the joined pipe to the boundary's external connector. It prefers an unconnected
        /// valid pipe connector near the boundary origin and falls back to the nearest End
        /// connector. It skips the link when there is no snapshot, when the external connector
        /// cannot be resolved, or when the two are already connected. A failed connection is
        /// logged, not thrown.
        /// </summary>
        private void reconnectJoinBoundary(Document doc, Pipe pipe, EndConnectionData boundary)
        {
            if (pipe == null || !pipe.IsValidObject || boundary == null || boundary.ExternalConnector == null)
            {
                return;
            }

            Connector pipeConnector = FenmeRia.ConnectorUtilities.getClosestValidUnconnectedPipeConnector(pipe, boundary.Origin);
            if (pipeConnector == null)
            {
                pipeConnector = getPipeEndConnectorAt(pipe, boundary.Origin);
            }
            Connector externalConnector = resolveConnector(doc, boundary.ExternalConnector);
            if (pipeConnector == null || externalConnector == null)
            {
                return;
            }

            if (pipeConnector.IsConnectedTo(externalConnector))
            {
                return;
            }

            // Boundary connectors should end up being connected once; if either side already has an unexpected
            // connection, leave it alone instead of creating duplicate/invalid connections.
            if (pipeConnector.IsConnected || (externalConnector.IsConnected && !externalConnector.IsConnectedTo(pipeConnector)))
            {
                return;
            }

            try
            {
                pipeConnector.ConnectTo(externalConnector);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VIKINGUTILSLIB, "Unable to reconnect joined pipe boundary - " + ex.Message, false);
            }
        }

        /// <summary>
        /// Removes the link between pipe and the boundary's external connector. JoinPipe calls it
        /// for the Start boundary before reshaping the kept pipe, and reconnectJoinBoundary makes
        /// the link again afterwards.
        /// </summary>
        private void disconnectJoinBoundary(Document doc, Pipe pipe, EndConnectionData boundary)
        {
            if (pipe == null || !pipe.IsValidObject || boundary == null || boundary.ExternalConnector == null)
            {
                return;
            }

            Connector pipeConnector = getPipeEndConnectorAt(pipe, boundary.Origin);
            Connector externalConnector = resolveConnector(doc, boundary.ExternalConnector);
            if (pipeConnector == null || externalConnector == null)
            {
                return;
            }

            // Only disconnect when this pipe connector is the one along the external connection boundary.
            // Unrelated pipe connections must be preserved.
            if (pipeConnector.Origin.DistanceTo(boundary.Origin) > 0.0026041666666666665)
            {
                return;
            }

            if (!pipeConnector.IsConnectedTo(externalConnector))
            {
                return;
            }

            try
            {
                pipeConnector.DisconnectFrom(externalConnector);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VIKINGUTILSLIB, "Unable to disconnect joined pipe boundary - " + ex.Message, false);
            }
        }

        /// <summary>
        /// True when the connector sits at the curve's start point, parameter 0.
        /// </summary>
        private bool isPipeConnectorAtCurveStart(LocationCurve pipeLocation, Connector pipeConnector)
        {
            Line pipeCurve = pipeLocation == null ? null : pipeLocation.Curve as Line;
            if (pipeCurve == null || pipeConnector == null)
            {
                return false;
            }

            return pipeCurve.Evaluate(0, true).IsAlmostEqualTo(pipeConnector.Origin);
        }

        /// <summary>
        /// Joins the run around pipe into one pipe. Nothing changes when the run has one pipe, no
        /// valid pipe remains, or both boundaries coincide. Otherwise the first valid pipe on the
        /// Start side is kept and its Start link is cut. Every other pipe and marked fitting is
        /// deleted, its curve is reset to span Start.Origin to End.Origin, and both boundaries are
        /// reconnected. An exception leaves Changed false and propagates after the rules are
        /// restored.
        /// </summary>
        private JoinRunData JoinPipe(Document doc, Pipe pipe, CutsNCouplingsOptions options)
        {
            JoinRunData joinRun = buildJoinRun(pipe);
            if (joinRun == null || joinRun.Pipes.Count <= 1)
            {
                return joinRun;
            }

            Pipe targetPipe = joinRun.Pipes
                .FirstOrDefault(p => p != null && p.IsValidObject);
            if (targetPipe == null)
            {
                return joinRun;
            }

            // Identical boundary origins cannot define the new curve, so nothing is changed.
            if (joinRun.Start == null || joinRun.End == null || joinRun.Start.Origin.IsAlmostEqualTo(joinRun.End.Origin))
            {
                return joinRun;
            }

            LocationCurve location = targetPipe.Location as LocationCurve;
            Connector matchedConnector = getPipeEndConnectorAt(targetPipe, joinRun.Start.Origin);
            // If the kept pipe's connector at the Start origin is its curve start, the new curve
            // runs from Start to End; otherwise it runs End to Start. Either way the pipe keeps
            // its original curve direction.
            bool preserveCurveDirection = isPipeConnectorAtCurveStart(location, matchedConnector);
            // All run pipes share this type, since canJoinPipe requires the seed's pipe type.
            RoutingPreferenceManager rpm = ((MEPCurveType)pipe.PipeType).RoutingPreferenceManager;
            var rpmbackups = RPMUtils.BackupRPM(rpm, RoutingPreferenceRuleGroupType.MechanicalJoints);
            // Ids deleted in this join, so an id listed twice is deleted only once.
            HashSet<long> deletedIds = new HashSet<long>();

            try
            {
                disconnectJoinBoundary(doc, targetPipe, joinRun.Start);

                foreach (Pipe runPipe in joinRun.Pipes)
                {
                    if (runPipe == null || !runPipe.IsValidObject || runPipe.Id == targetPipe.Id)
                    {
                        continue;
                    }

                    long runPipeId = GetElementId.getElementId(runPipe.Id);
                    if (deletedIds.Add(runPipeId))
                    {
                        doc.Delete(runPipe.Id);
                    }
                }

                // Pass-throughs are looked up first and skipped when they no longer exist at this
                // point.
                foreach (ElementId passthroughId in joinRun.DeleteIds)
                {
                    long elementId = GetElementId.getElementId(passthroughId);
                    if (deletedIds.Add(elementId))
                    {
                        Element passthrough = doc.GetElement(passthroughId);
                        if (passthrough != null && passthrough.IsValidObject)
                        {
                            doc.Delete(passthroughId);
                        }
                    }
                }

                if (targetPipe.IsValidObject && location != null)
                {
                    location.Curve = preserveCurveDirection
                        ? Line.CreateBound(joinRun.Start.Origin, joinRun.End.Origin)
                        : Line.CreateBound(joinRun.End.Origin, joinRun.Start.Origin);
                    // Regenerates so the kept pipe's connectors sit at the new ends before
                    // reconnectJoinBoundary looks for them near the boundary origins.
                    doc.Regenerate();
                }

                // Both boundaries are attempted. Either is skipped when its link is already in
                // place or its external connector cannot be resolved.
                reconnectJoinBoundary(doc, targetPipe, joinRun.Start);
                reconnectJoinBoundary(doc, targetPipe, joinRun.End);

                // ResultPipes now holds only the kept pipe, which is the one pipe fixTap will
                // search.
                joinRun.ResultPipes.Clear();
                if (targetPipe.IsValidObject)
                {
                    joinRun.ResultPipes.Add(targetPipe);
                }

                joinRun.Changed = true;
            }
            finally
            {
                // Restores the mechanical-joint rules even when an exception leaves the join
                // unfinished.
                RPMUtils.RestoreRPM(rpm, rpmbackups, RoutingPreferenceRuleGroupType.MechanicalJoints);
            }

            return joinRun;
        }

        /// <summary>
        /// Maps each connector reached from the pipe's connected Curve connectors to the union or
        /// flange connector beyond it. It follows the chain of unions or flanges outward until a
        /// connector's next element is anything else. The mechanical-joint rules are saved before
        /// the walk and restored after it.
        /// </summary>
        private Dictionary<Connector, Connector> backupTapConnections(Pipe pipe)
        {
            Dictionary<Connector, Connector> map = new Dictionary<Connector, Connector>();
            ConnectorSetIterator csi = pipe.ConnectorManager.Connectors.ForwardIterator();
            RoutingPreferenceManager rpm = ((MEPCurveType)pipe.PipeType).RoutingPreferenceManager;
            var rpmrules = RPMUtils.BackupRPM(rpm, RoutingPreferenceRuleGroupType.MechanicalJoints);
            while (csi.MoveNext())
            {
                Connector cc = (Connector)csi.Current;
                if (cc.IsConnected && cc.ConnectorType == ConnectorType.Curve)
                {
                    List<Connector> curr = new List<Connector>();
                    curr.Add(cc);

                    while (curr.Count() > 0)
                    {
                        List<Connector> next = new List<Connector>();
                        foreach (Connector c in curr)
                        {
                            Connector c1 = getNextConnector(c);
                            if (c1 != null && ElementTypeUtils.isUnionOrFlange(c1.Owner))
                            {
                                map[c] = c1;
                                if (getOppositeConnector(c1, true, true) != null)
                                {
                                    next.Add(getOppositeConnector(c1, true, true));
                                }
                            }
                        }
                        curr = next;
                    }
                }
            }
            RPMUtils.RestoreRPM(rpm, rpmrules, RoutingPreferenceRuleGroupType.MechanicalJoints);
            return map;
        }

        /// <summary>
        /// Splits the pipe at the pick point and joins the two pieces with a union. The returned
        /// list holds the original pipe, then the new piece, so fixTap can search both for taps the
        /// split removed. Regeneration failures propagate; any other union failure is logged and
        /// the split stays.
        /// </summary>
        private List<Pipe> BreakPipe(Document doc, PickUtils.PointPickElement to_use, PipeHostedPointContext hosts)
        {
            List<Pipe> output = new List<Pipe>();
            Pipe pipe = (Pipe)to_use.element;
            var locationCurve = (LocationCurve)pipe.Location;
            var geo_curve = locationCurve.Curve;

            // Disable Routing Preferences temporarily to allow for disconnecting of taps
            RoutingPreferenceManager rpm = ((MEPCurveType)pipe.PipeType).RoutingPreferenceManager;
            var rpmrules = RPMUtils.BackupRPM(rpm, RoutingPreferenceRuleGroupType.MechanicalJoints);

            // Divide pipe Curve
            XYZ new_loc = geo_curve.Evaluate(0, true);
            ElementId break_pipe_id = BreakHostedPipe(doc, pipe, to_use.pick_point, hosts);
            output.Add(pipe);

            // Create the fitting(s)
            Pipe new_pipe = (Pipe)doc.GetElement(break_pipe_id);
            output.Add(new_pipe);
            // Unused connectors on the two pieces are paired only when their origins coincide, and
            // a union is made for each such pair.
            ConnectorSetIterator csi0 = pipe.ConnectorManager.UnusedConnectors.ForwardIterator();
            while (csi0.MoveNext())
            {
                Connector left = (Connector)csi0.Current;
                ConnectorSetIterator csi1 = new_pipe.ConnectorManager.UnusedConnectors.ForwardIterator();
                bool break_yes = false;
                while (csi1.MoveNext())
                {
                    Connector right = (Connector)csi1.Current;
                    if (left.Origin.IsAlmostEqualTo(right.Origin))
                    {
                        try
                        {
                            doc.Create.NewUnionFitting(
                            (Connector)csi0.Current,
                            right
                            );
                        }
                        catch (RegenerationFailedException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            log.fatal(log.eApp.VIKINGUTILSLIB, "Unable to create coupling at break point - " + ex.Message, true);
                        }
                    }
                }
                if (break_yes) break;
            }
            RPMUtils.RestoreRPM(rpm, rpmrules, RoutingPreferenceRuleGroupType.MechanicalJoints);
            return output;
        }


        /// <summary>
        /// Cuts a single pipe, which ProcessCuts uses for pipes with taps, into pieces of
        /// options.max_pipe_length measured from its curve start, adding a union at each break.
        /// Returns the original pipe followed by each new piece. A pipe no longer than the maximum
        /// is left unchanged, and the returned list is empty.
        /// </summary>
        private List<Pipe> CutPipe(Document doc, Pipe pipe, CutsNCouplingsOptions options, PipeHostedPointContext hosts)
        {
            List<Pipe> output = new List<Pipe>();
            // Check length of pipe
            var locationCurve = (LocationCurve)pipe.Location;
            if (locationCurve.Curve.ApproximateLength > options.max_pipe_length)
            {
                output.Add(pipe);
                // Grab taps
                RoutingPreferenceManager rpm = ((MEPCurveType)pipe.PipeType).RoutingPreferenceManager;
                var rpmrules = RPMUtils.BackupRPM(rpm, RoutingPreferenceRuleGroupType.MechanicalJoints);
                // Tap origins are read once, before any break, and every break point is checked
                // against them.
                List<XYZ> tap_locs = getTapLocations(pipe);

                XYZ orig = locationCurve.Curve.Evaluate(0, true);

                // Number of breaks, which is the count of whole maximum lengths in the pipe. For
                // example, length 50 with maximum 21 leaves 8 over, so div is (50 - 8) / 21 = 2.
                double div = Math.Ceiling(
                    (locationCurve.Curve.ApproximateLength - (locationCurve.Curve.ApproximateLength % options.max_pipe_length))
                    / options.max_pipe_length);
                for (int i = 0; i < div; i++)
                {
                    // per is a normalized parameter on the current curve, so each break sits one
                    // maximum length from the curve start. For a 50-long pipe with maximum 21, the
                    // first break is at parameter 0.42.
                    double per = options.max_pipe_length / locationCurve.Curve.ApproximateLength;
                    bool use_min = false;
                    double location = 0;
                    bool adjustment = false;
                    // On the last break, a remainder under min_pipe_length moves the break back to
                    // leave exactly min_pipe_length. For example, length 21.3 with maximum 21 and
                    // minimum 0.5 leaves a remainder of 0.3, so the break goes to 20.8.
                    if (i == div - 1 && locationCurve.Curve.ApproximateLength % options.max_pipe_length < options.min_pipe_length)
                    {
                        per = (locationCurve.Curve.ApproximateLength - options.min_pipe_length) / locationCurve.Curve.ApproximateLength;
                        use_min = true;
                        location = locationCurve.Curve.ApproximateLength - options.min_pipe_length;
                    }
                    XYZ break_point = locationCurve.Curve.Evaluate(per, true);

                    foreach (XYZ tap_loc in tap_locs)
                    {
                        // A break within min_dist_from_fitting of a tap moves back to
                        // max_pipe_length minus min_dist_from_fitting from the start. The break
                        // count is then recomputed on the current length, and div grows when more
                        // breaks are needed. A negative parameter leaves the break point as it
                        // was.
                        if (break_point.DistanceTo(tap_loc) < options.min_dist_from_fitting)
                        {
                            // We need to adjust
                            // Start with minimum needed
                            per = (options.max_pipe_length - options.min_dist_from_fitting) / locationCurve.Curve.ApproximateLength;
                            if (per < 0) continue;
                            break_point = locationCurve.Curve.Evaluate(per, true);
                            adjustment = true;

                            // Recalculate number of breaks we need
                            double div2 = Math.Ceiling(
                                (locationCurve.Curve.ApproximateLength - (locationCurve.Curve.ApproximateLength % options.max_pipe_length))
                                / options.max_pipe_length);

                            if (div2 > div - i)
                            {
                                div = i + div2;
                            }
                        }
                    }

                    // Cuts to this location
                    ElementId break_pipe_id = BreakHostedPipe(doc, pipe, break_point, hosts);

                    Pipe new_pipe = (Pipe)doc.GetElement(break_pipe_id);
                    output.Add(new_pipe);

                    // Create the fitting(s)
                    ConnectorSetIterator csi0 = pipe.ConnectorManager.UnusedConnectors.ForwardIterator();
                    while (csi0.MoveNext())
                    {
                        Connector left = (Connector)csi0.Current;
                        ConnectorSetIterator csi1 = new_pipe.ConnectorManager.UnusedConnectors.ForwardIterator();
                        bool break_yes = false;
                        while (csi1.MoveNext())
                        {
                            Connector right = (Connector)csi1.Current;
                            // An unused connector pair closer than the fixed distance here is
                            // treated as the two ends made by the break and joined with a union.
                            if (left.Origin.DistanceTo(right.Origin) < 0.16666666666666666)
                            {
                                try
                                {
                                    var unionFitting = doc.Create.NewUnionFitting(
                                    (Connector)csi0.Current,
                                    right
                                    );

                                    // Need a minimum break point
                                    if (adjustment) break;

                                    // Without a tap adjustment, the union is moved so its
                                    // connector nearest the new piece's curve end lands use_loc
                                    // along the new piece from its start. use_loc is
                                    // max_pipe_length, or the shortened break position in the
                                    // last-piece case.
                                    double use_loc = options.max_pipe_length;
                                    if (use_min)
                                    {
                                        use_loc = location;
                                    }

                                    var new_pipe_line = (LocationCurve)new_pipe.Location;
                                    var new_pipe_dir = ((Line)new_pipe_line.Curve).Direction;

                                    Connector new_start_connector = ConnectorUtilities.getClosestConnector(unionFitting, new_pipe_line.Curve.Evaluate(1, true), false);
                                    XYZ t = new_pipe_line.Curve.Evaluate(0, true).Add(new_pipe_dir.Multiply(use_loc)) - new_start_connector.Origin;

                                    ElementTransformUtils.MoveElement(doc, unionFitting.Id, t);

                                    break_yes = true;
                                }
                                catch (RegenerationFailedException)
                                {
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    log.fatal(log.eApp.VIKINGUTILSLIB, "Unable to create or place coupling on cut pipe - " + ex.Message, false);
                                    // A failed union is logged and the next connector on the new
                                    // piece is tried.
                                    continue;
                                }
                                break;
                            }
                        }
                        if (break_yes) break;
                    }
                }
                RPMUtils.RestoreRPM(rpm, rpmrules, RoutingPreferenceRuleGroupType.MechanicalJoints);
            }
            return output;
        }

        /// <summary>
        /// Moves taps whose connector lies nearer start_loc than the break point does out of taps
        /// and into taps_to_fix under new_pipe, appending when that pipe already has entries.
        /// </summary>
        private void updateTapsToFix(Document doc, XYZ start_loc, XYZ break_xyz, Pipe new_pipe,
            ref Dictionary<Element, Connector> taps, ref Dictionary<Pipe, List<Connector>> taps_to_fix)
        {
            double distance = start_loc.DistanceTo(break_xyz);
            List<Element> mark_for_break = new List<Element>();

            foreach (KeyValuePair<Element, Connector> tap_pair in taps)
            {
                if (distance > start_loc.DistanceTo(tap_pair.Value.Origin))
                {
                    if (!taps_to_fix.ContainsKey(new_pipe))
                    {
                        taps_to_fix[new_pipe] = new List<Connector> { tap_pair.Value };
                    }
                    else
                    {
                        taps_to_fix[new_pipe].Add(tap_pair.Value);
                    }

                    mark_for_break.Add(tap_pair.Key);
                }
            }

            foreach (Element tap in mark_for_break)
            {
                taps.Remove(tap);
                if (!(tap.IsValidObject))
                {
                    doc.Delete(tap.Id);
                }
            }
        }

        /// <summary>
        /// Origins of the pipe's connected Curve connectors, the points where taps attach.
        /// </summary>
        private List<XYZ> getTapLocations(Pipe pipe)
        {
            List<XYZ> locations = new List<XYZ>();
            ConnectorSetIterator csi = pipe.ConnectorManager.Connectors.ForwardIterator();
            while (csi.MoveNext())
            {
                Connector c = (Connector)csi.Current;
                if (c.IsConnected && c.ConnectorType == ConnectorType.Curve)
                {
                    locations.Add(c.Origin);
                }
            }
            return locations;
        }

        /// <summary>
        /// Tap is the tap element, and Origin is the point on the main pipe where it was attached.
        /// ConnectedConnector is the connector beyond the tap's far end, which fixTap reconnects.
        /// </summary>
        private class TapData
        {
            public Element Tap { get; set; }
            public XYZ Origin { get; set; }
            public Connector ConnectedConnector { get; set; }
        }

        /// <summary>
        /// For each connected Curve connector of the pipe, follows it to the element attached
        /// there, then to that element's other connected End connector and the connector beyond it.
        /// An entry is kept only when the attached element passes ElementTypeUtils.isTap.
        /// ConnectedConnector can be null if getNextConnector finds nothing beyond the tap.
        /// </summary>
        private List<TapData> getConnectedTaps(Pipe pipe)
        {
            List<TapData> taps = new List<TapData>();

            ConnectorSetIterator csi = pipe.ConnectorManager.Connectors.ForwardIterator();
            while (csi.MoveNext())
            {
                Connector curr = (Connector)csi.Current;
                if (curr.IsConnected && curr.ConnectorType == ConnectorType.Curve)
                {
                    Connector next = this.getNextConnector(curr);
                    if (next != null)
                    {
                        Connector next_next = this.getOppositeConnector(next, false, true);
                        if (next_next != null)
                        {
                            Connector next_conn = this.getNextConnector(next_next);
                            if (ElementTypeUtils.isTap(next.Owner))
                            {
                                taps.Add(new TapData
                                {
                                    Tap = next.Owner,
                                    ConnectedConnector = next_conn,
                                    Origin = curr.Origin
                                });
                            }
                        }
                    }
                }
            }
            return taps;
        }

        /// <summary>
        /// Describes the options set for this custom command, set during runtime
        /// </summary>
        public class CutsNCouplingsOptions
        {
            // The optimal max pipe length
            public double max_pipe_length = 21;

            // The optimal min pipe length
            public double min_pipe_length = 0.5;

            // The type of cut to do (ie. regular cut, cuts, join)
            public CouplingCommandType cut_type = CouplingCommandType.CUT;

            // The minimum distance from a fitting that a pipe can be cut at
            public double min_dist_from_fitting = 0.5;

            // The threshold to trigger adjustment of second-to-last pipe
            public double min_adjustment = 1.0;
        }

        /// <summary>
        /// process sends CUT, CUTMANY and BREAKPIPE to ProcessCuts and handles the others in its
        /// own branches.
        /// </summary>
        public enum CouplingCommandType
        {
            JOIN,        // Join a single pipe run
            CUT,         // Cut a single pipe based off its position
            JOINMANY,    // Join all connected pipes
            CUTMANY,     // Cut a entire connect pipe
            BREAKPIPE,   // Break pipe at placement
            DELETEPIPE,  // Delete a single pipe and distribute elements
            CREATECOUPLINGS, // Creates couplings for a given element or pipe. Use for equipment or fittings.
            CREATETYPECOUPLINGS // Creates couplings for all connected elements of the picked element's family
        }
    }
}
