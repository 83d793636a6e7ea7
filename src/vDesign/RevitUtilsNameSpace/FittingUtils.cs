/*
 * Builds and joins pipe fittings in a Revit document: it copies, splits and creates pipes, and
 * creates unions, transitions, elbows, tees and takeoff taps where pipe connectors meet. The
 * connector-based methods walk each pipe's unused connectors, skip logical ones, and treat two
 * connectors as meeting when their origins are less than 0.001 apart. createTeeAtPoint and
 * createTapAtPoint build a temporary side pipe starting at the break point, so that Revit has a
 * connector to fit against, and delete it by default. Every method changes the model, so callers
 * must run them inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ConnectorUtilities = FenmeRia.ConnectorUtilities;

namespace RevitUtilsNameSpace
{
    internal class FittingUtils
    {
        /// <summary>
        /// Each unused, non-logical pipe connector that sits on the sprinkler's connector gets a
        /// fitting. A transition is used when the radii differ by more than 0.001, for example
        /// 0.0625 against 0.0417, and a union otherwise. The loop does not stop after a match, so
        /// every coincident connector is handled.
        /// </summary>
        public static void connectSpk(Document doc, Pipe pipe, FamilyInstance sprinkler)
        {
            ConnectorSetIterator pipeConnectors = ((MEPCurve)pipe).ConnectorManager.UnusedConnectors.ForwardIterator();
            Connector sprk_conn = ConnectorUtilities.getSprinklerConnector(sprinkler);
            while (pipeConnectors.MoveNext())
            {
                Connector pip_conn = (Connector)pipeConnectors.Current;
                if (pip_conn.ConnectorType == ConnectorType.Logical) { continue; }
                if (pip_conn.Origin.DistanceTo(sprk_conn.Origin) < 0.001)
                {
                    if (Math.Abs(sprk_conn.Radius - pip_conn.Radius) > 0.001)
                    {
                        doc.Create.NewTransitionFitting(pip_conn, sprk_conn);
                    }
                    else
                    {
                        doc.Create.NewUnionFitting(pip_conn, sprk_conn);
                    }
                }
            }
        }

        /// <summary>
        /// Copies old_id with a zero offset, so the new pipe keeps the source's type, system and
        /// parameters, and then reshapes it by giving it a bound line from start to end. First()
        /// throws if the copy returned no ids.
        /// </summary>
        public static Pipe createPipe(Document doc, ElementId old_id, XYZ start, XYZ end)
        {
            ICollection<ElementId> new_pipe = ElementTransformUtils.CopyElement(doc, old_id, new XYZ(0, 0, 0));
            Pipe new_current_pipe = doc.GetElement(new_pipe.First()) as Pipe;
            Line line = Line.CreateBound(start, end);
            ((LocationCurve)new_current_pipe.Location).Curve = line;
            return new_current_pipe;
        }

        public static Pipe splitPipe(Document doc, ElementId break_id, XYZ break_xyz)
        {
            // BreakCurve leaves one part under break_id and returns the id of the other part,
            // which is the part returned here. The as-cast yields null if that element is not a
            // Pipe.
            ElementId broken_curve_id = PlumbingUtils.BreakCurve(doc, break_id, break_xyz); // Splits the pipe at the break point
            return doc.GetElement(broken_curve_id) as Pipe; // Creates a new pipe object from the new broken pipe
        }

        public static FamilyInstance createTap(Document doc, Pipe p1, Connector c)
        {
            // c is the connector of the branch element, and p1 is the pipe whose body receives the
            // takeoff.
            return doc.Create.NewTakeoffFitting(c, p1);
        }

        public static FamilyInstance createElbow(Document doc, Pipe p1, Pipe p2)
        {
            ConnectorSetIterator p1_csi = p1.ConnectorManager.UnusedConnectors.ForwardIterator();
            while (p1_csi.MoveNext())
            {
                // p2's iterator is created anew for each p1 connector because a ForwardIterator is
                // used up after one pass. Without this, only the first p1 connector would ever be
                // compared.
                ConnectorSetIterator p2_csi = p2.ConnectorManager.UnusedConnectors.ForwardIterator();
                Connector conn1 = (Connector)p1_csi.Current;
                while (p2_csi.MoveNext())
                {
                    Connector conn2 = (Connector)p2_csi.Current;
                    if (ConnectorUtilities.checkIfLogicalConnector(conn1) ||
                        ConnectorUtilities.checkIfLogicalConnector(conn2))
                    {
                        continue;
                    }
                    if (conn1.Origin.DistanceTo(conn2.Origin) < 0.001)
                    {
                        // The first coincident, non-logical pair found wins. Null is returned when
                        // no pair lies within 0.001.
                        return doc.Create.NewElbowFitting(conn1, conn2);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// p1 and p2 supply the run connectors and side_pipe supplies the branch, in the order
        /// NewTeeFitting takes them. All three must be non-logical and lie within 0.001 of conn1,
        /// and null is returned if no such triple exists.
        /// </summary>
        public static FamilyInstance createTee(Document doc, Pipe p1, Pipe p2, Pipe side_pipe)
        {
            ConnectorSetIterator p1_csi = p1.ConnectorManager.UnusedConnectors.ForwardIterator();
            while (p1_csi.MoveNext())
            {
                ConnectorSetIterator p2_csi = p2.ConnectorManager.UnusedConnectors.ForwardIterator();
                Connector conn1 = (Connector)p1_csi.Current;
                while (p2_csi.MoveNext())
                {
                    Connector conn2 = (Connector)p2_csi.Current;
                    // The side pipe's iterator is rebuilt for every p1/p2 pair for the same reason
                    // as p2's: each pass uses it up.
                    ConnectorSetIterator sp_side_csi = side_pipe.ConnectorManager.UnusedConnectors.ForwardIterator();
                    while (sp_side_csi.MoveNext())
                    {
                        Connector conn3 = (Connector)sp_side_csi.Current;
                        if (!ConnectorUtilities.checkIfLogicalConnector(conn1) &&
                            !ConnectorUtilities.checkIfLogicalConnector(conn2) &&
                            !ConnectorUtilities.checkIfLogicalConnector(conn3) &&
                            conn1.Origin.DistanceTo(conn2.Origin) < 0.001 &&
                            conn1.Origin.DistanceTo(conn3.Origin) < 0.001)
                        {
                            return doc.Create.NewTeeFitting(conn1, conn2, conn3);
                        }
                    }
                }
            }
            return null;
        }

        public static FamilyInstance createTeeAtPoint(Document doc, Pipe pipe, ElementId level_id,
            XYZ break_xyz, XYZ sp_dir, double sp_diam, bool del_sidepipe = true, bool return_reducer = false)
        {
            // The original pipe keeps one piece and pipe_point_break_id names the other, so both
            // run ends now meet at break_xyz.
            ElementId pipe_point_break_id = PlumbingUtils.BreakCurve(doc, pipe.Id, break_xyz);
            // The side pipe takes the run's system type and pipe type and starts at the break
            // point, so its start connector lands on the two new run ends. With a unit sp_dir it
            // is 5 units long.
            Pipe sp_side_pipe = Pipe.Create(doc, pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId(), // PipingSystem id
            pipe.PipeType.Id, // PipeType id
            level_id, // Level id for pipe
            break_xyz,
            break_xyz.Add(sp_dir.Multiply(5))
            );
            sp_side_pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(sp_diam);
            FamilyInstance fitting = createTee(doc, pipe, (Pipe)doc.GetElement(pipe_point_break_id), sp_side_pipe);
            if (return_reducer)
            {
                try
                {
                    // When return_reducer is set, each neighbour of the side pipe that is a
                    // transition or flange replaces the tee as the result, and the last one found
                    // wins. Any exception leaves the tee as the result. This search has to run
                    // before the side pipe is deleted, because the neighbours are found through
                    // it.
                    foreach (Connector fitting_conn in ConnectorUtilities.getAllNextElementConnectors(sp_side_pipe))
                    {
                        if (ElementTypeUtils.isTransition(fitting_conn.Owner) || ElementTypeUtils.isFlange(fitting_conn.Owner))
                        {
                            fitting = fitting_conn.Owner as FamilyInstance;
                        }
                    }
                }
                catch { }
            }
            // When del_sidepipe is false, the side pipe stays in the model for the caller to use.
            if (del_sidepipe)
            {
                doc.Delete(sp_side_pipe.Id);
            }
            return fitting;
        }
        
        /// <summary>
        /// Creates a sprinkler tap at a given point on the pipe
        /// </summary>
        /// <param name="doc"> Current Revit Document</param>
        /// <param name="pipe"> Pipe to tap on </param>
        /// <param name="sp_dir"> The direction from pipe to the sprinkler to the pipe </param>
        /// <param name="sp_side_pipe"> Pipe that leads to the sprinkler </param>
        /// <param name="level_id"> The level of the current pipe </param>
        /// <param name="break_xyz"> Point on the pipe</param>
        public static FamilyInstance createTapAtPoint(Document doc, Pipe pipe, ElementId level_id,
            XYZ break_xyz,
            XYZ sp_dir,
            double sp_diam,
            bool del_sidepipe = true,
            bool del_couplings = true)
        {
            // As in createTeeAtPoint, the side pipe exists only to give a connector at break_xyz.
            // The run pipe is not broken here.
            Pipe sp_side_pipe = Pipe.Create(doc, pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId(), // PipingSystem id
            pipe.PipeType.Id, // PipeType id
            level_id, // Level id for pipe
            break_xyz, // Start coords for pipe
            break_xyz.Add(sp_dir.Multiply(5))
            );
            sp_side_pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(sp_diam);
            // The side-pipe connector nearest break_xyz is its start connector, the one on the run
            // pipe, and it becomes the takeoff's branch connector.
            Connector new_connector = ConnectorUtilities.getClosestPipeConnector(sp_side_pipe, break_xyz);
            RoutingPreferenceManager pipe_rpm = pipe.PipeType.RoutingPreferenceManager;
            // The MechanicalJoints rules of the run pipe's type are saved before the tap is made
            // and handed back to RestoreRPM afterwards, so the pipe type ends up with the rules it
            // had before.
            List <RoutingPreferenceRule> backup_rpm = RPMUtils.BackupRPM(pipe_rpm, RoutingPreferenceRuleGroupType.MechanicalJoints);
            FamilyInstance tap = createTap(doc, pipe, new_connector);
            if (del_sidepipe)
            {
                doc.Delete(sp_side_pipe.Id);
            }
            RPMUtils.RestoreRPM(pipe_rpm, backup_rpm, RoutingPreferenceRuleGroupType.MechanicalJoints); // Restores original RPM
            return tap;
        }
    }
}
