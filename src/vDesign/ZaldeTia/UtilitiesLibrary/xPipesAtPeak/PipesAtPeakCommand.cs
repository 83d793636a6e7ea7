using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using BelsaVia;
using FenmeRia;
using utilsNameSpace;
using ZenbeRel;

namespace ZaldeTia.UtilitiesLibrary.xPipesAtPeak
{
    /// <summary>
    /// Joins two sloped pipes at their peak. The user picks each pipe near the open end to join.
    /// With SeekIntercept the ends are first brought to where the two pipes' lines meet: both
    /// (EXTEND), or only the second pipe, to the first pipe's end (KEEPFIRST). The ends are then
    /// joined by an elbow, or with UseNipple by two back-to-back elbows and a nipple between them,
    /// NippleLength long when the length is fixed.
    /// </summary>
    public static class PipesAtPeakCommand
    {
        /// <summary>Returns 1 when the pipes were joined and 0 on cancel or error.</summary>
        public static int Process(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            PickUtils.PointPickElement first, second;
            try
            {
                first = PickUtils.PickPipePoint(uidoc);
                second = PickUtils.PickPipePoint(uidoc);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return 0;
            }
            if (first.element.Id == second.element.Id)
            {
                new msgBox(res.Str("Pick two different pipes."));
                return 0;
            }

            Pipe pipeA = (Pipe)first.element, pipeB = (Pipe)second.element;
            Connector endA = ConnectorUtilities.getClosestPipeConnector(pipeA, first.pick_point);
            Connector endB = ConnectorUtilities.getClosestPipeConnector(pipeB, second.pick_point);
            if (endA == null || endB == null || endA.IsConnected || endB.IsConnected)
            {
                new msgBox(res.Str("Pick each pipe near an open end."));
                return 0;
            }

            using (Transaction t = new Transaction(doc, "Pipes At Peak"))
            {
                t.Start();
                try
                {
                    XYZ peakA = endA.Origin, peakB = endB.Origin;
                    if (PipesAtPeakOptions.SeekIntercept)
                    {
                        Line lineA = line(pipeA), lineB = line(pipeB);
                        if (lineA.Direction.CrossProduct(lineB.Direction).IsAlmostEqualTo(XYZ.Zero, 1e-6))
                            throw new InvalidOperationException(res.Str("The pipes are parallel and never meet."));
                        peakB = PipesAtPeakOptions.InterceptMode == InterceptMode.KEEPFIRST
                            ? lineB.Project(peakA).XYZPoint
                            : riserNipple.RiserNipple.closestOnFirst(lineB, lineA);
                        if (PipesAtPeakOptions.InterceptMode == InterceptMode.EXTEND)
                            peakA = riserNipple.RiserNipple.closestOnFirst(lineA, lineB);
                    }

                    if (PipesAtPeakOptions.UseNipple)
                    {
                        double length = PipesAtPeakOptions.UseFixedLengthNipple ? PipesAtPeakOptions.NippleLength / 12 : peakA.DistanceTo(peakB);
                        if (length < 1e-6)
                            throw new InvalidOperationException(res.Str("The pipe ends meet, so there is no room for a nipple."));
                        // A fixed nipple is centred on the gap, each pipe end drawn back along its pipe.
                        XYZ middle = (peakA + peakB) * 0.5;
                        if (PipesAtPeakOptions.UseFixedLengthNipple)
                        {
                            peakA = backAlong(pipeA, endA, middle, length / 2);
                            peakB = backAlong(pipeB, endB, middle, length / 2);
                        }
                        moveEnd(pipeA, endA, peakA);
                        moveEnd(pipeB, endB, peakB);
                        Pipe nipple = Pipe.Create(doc, pipeA.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId(),
                            pipeA.GetTypeId(), pipeA.LevelId, peakA, peakB);
                        nipple.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(pipeA.Diameter);
                        doc.Create.NewElbowFitting(endA, ConnectorUtilities.getClosestPipeConnector(nipple, peakA));
                        doc.Create.NewElbowFitting(ConnectorUtilities.getClosestPipeConnector(nipple, peakB), endB);
                    }
                    else
                    {
                        if (peakA.DistanceTo(peakB) > 0.001)
                            throw new InvalidOperationException(res.Str("The pipe ends do not meet; seek the intercept or use a nipple."));
                        moveEnd(pipeA, endA, peakA);
                        moveEnd(pipeB, endB, peakA);
                        doc.Create.NewElbowFitting(endA, endB);
                    }
                    t.Commit();
                }
                catch (Exception e)
                {
                    t.RollBack();
                    log.warn(log.eApp.UtilitiesLibrary, "PipesAtPeak: " + e.Message);
                    new msgBox(res.Str("The pipes could not be joined at their peak.") + Environment.NewLine + e.Message);
                    return 0;
                }
            }
            return 1;
        }

        private static Line line(Pipe pipe) => (Line)((LocationCurve)pipe.Location).Curve;

        /// <summary>The point distance back from "to" toward the pipe's far end, along the pipe's line (past its ends too).</summary>
        private static XYZ backAlong(Pipe pipe, Connector end, XYZ to, double distance)
        {
            Line l = line(pipe);
            XYZ inward = l.Direction * (atStart(pipe, end) ? 1 : -1);
            return Line.CreateUnbound(l.Origin, l.Direction).Project(to).XYZPoint + inward * distance;
        }

        /// <summary>Moves one end of the pipe to the point; the other end stays.</summary>
        private static void moveEnd(Pipe pipe, Connector end, XYZ to)
        {
            Line l = line(pipe);
            ((LocationCurve)pipe.Location).Curve = atStart(pipe, end) ? Line.CreateBound(to, l.GetEndPoint(1)) : Line.CreateBound(l.GetEndPoint(0), to);
        }

        /// <summary>Whether the connector is the pipe's start (rather than its end).</summary>
        internal static bool atStart(Pipe pipe, Connector end) =>
            end.Origin.DistanceTo(line(pipe).GetEndPoint(0)) < end.Origin.DistanceTo(line(pipe).GetEndPoint(1));
    }
}
