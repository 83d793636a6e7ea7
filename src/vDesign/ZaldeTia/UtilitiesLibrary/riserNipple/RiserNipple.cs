using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using BelsaVia;
using FenmeRia;
using utilsNameSpace;
using ZenbeRel;

namespace ZaldeTia.UtilitiesLibrary.riserNipple
{
    /// <summary>
    /// Joins a branch line to the main below or above it with a riser nipple: the user picks the
    /// main, then the branch near its open end; the main gets a tee where the branch crosses over
    /// it, a vertical nipple of the chosen size rises from the tee to the branch's height, and an
    /// elbow turns it into the branch, whose end is brought over the main.
    /// </summary>
    public class RiserNipple
    {
        /// <summary>diam is the nipple's diameter in feet. Returns 0 when the nipple was made, 1 otherwise.</summary>
        public int process(double diam, UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            PickUtils.PointPickElement main, branch;
            try
            {
                main = PickUtils.PickPipePoint(uidoc);
                branch = PickUtils.PickPipePoint(uidoc);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return 1;
            }
            if (main.element.Id == branch.element.Id)
            {
                new msgBox(res.Str("Pick the main and then the branch line, two different pipes."));
                return 1;
            }

            Pipe mainPipe = (Pipe)main.element;
            Connector branchEnd = ConnectorUtilities.getClosestPipeConnector((Pipe)branch.element, branch.pick_point);
            if (branchEnd == null || branchEnd.IsConnected)
            {
                new msgBox(res.Str("The branch line must have an open end near where it is picked."));
                return 1;
            }

            Line mainLine = (Line)((LocationCurve)mainPipe.Location).Curve;
            Line branchLine = (Line)((LocationCurve)branch.element.Location).Curve;
            if (Math.Abs(mainLine.Direction.Z) > 0.001 || Math.Abs(branchLine.Direction.Z) > 0.001 || mainLine.Direction.CrossProduct(branchLine.Direction).IsAlmostEqualTo(XYZ.Zero, 0.001))
            {
                new msgBox(res.Str("The main and the branch line must both be level and must cross."));
                return 1;
            }

            // Where the branch passes over the main: on the main (tee) and on the branch (elbow).
            XYZ onMain = closestOnFirst(mainLine, branchLine);
            XYZ onBranch = new XYZ(onMain.X, onMain.Y, branchEnd.Origin.Z);
            if (Math.Abs(onBranch.Z - onMain.Z) < diam)
            {
                new msgBox(res.Str("The branch line must be above or below the main."));
                return 1;
            }

            using (Transaction t = new Transaction(doc, "Riser Nipple"))
            {
                t.Start();
                try
                {
                    // The branch's open end is brought over the main.
                    bool atStart = xPipesAtPeak.PipesAtPeakCommand.atStart((Pipe)branch.element, branchEnd);
                    XYZ other = branchLine.GetEndPoint(atStart ? 1 : 0);
                    ((LocationCurve)branch.element.Location).Curve = atStart ? Line.CreateBound(onBranch, other) : Line.CreateBound(other, onBranch);

                    ElementId rest = PlumbingUtils.BreakCurve(doc, mainPipe.Id, onMain);
                    Pipe nipple = Pipe.Create(doc, mainPipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId(),
                        mainPipe.GetTypeId(), mainPipe.LevelId, onMain, onBranch);
                    nipple.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diam);

                    doc.Create.NewTeeFitting(ConnectorUtilities.getClosestPipeConnector(mainPipe, onMain),
                        ConnectorUtilities.getClosestPipeConnector((Pipe)doc.GetElement(rest), onMain),
                        ConnectorUtilities.getClosestPipeConnector(nipple, onMain));
                    doc.Create.NewElbowFitting(ConnectorUtilities.getClosestPipeConnector(nipple, onBranch), branchEnd);
                    t.Commit();
                }
                catch (Exception e)
                {
                    t.RollBack();
                    log.warn(log.eApp.UtilitiesLibrary, "RiserNipple: " + e.Message);
                    new msgBox(res.Str("The riser nipple could not be made here.") + Environment.NewLine + e.Message);
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>The point of the first line's infinite extension nearest to the second line's.</summary>
        internal static XYZ closestOnFirst(Line first, Line second)
        {
            XYZ d1 = first.Direction, d2 = second.Direction, r = first.Origin - second.Origin;
            double b = d1.DotProduct(d2), d = d1.DotProduct(r), e = d2.DotProduct(r);
            double s = (b * e - d) / (1 - b * b);
            return first.Origin + d1 * s;
        }
    }
}
