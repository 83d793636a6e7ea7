/*
 * Creates and connects pipe fittings in a Revit document: sprinkler joints, elbows, tees, crosses
 * and takeoffs, plus pipe copying and splitting. The fitting builders search the unused,
 * non-logical connectors of the given pipes for ones whose origins lie within 0.001 of each other
 * and pass the first such set to the document's creation methods. Higher-level helpers first break
 * a pipe with PlumbingUtils.BreakCurve or build a temporary side pipe, then call those builders.
 * The takeoff helpers also save and restore the pipe type's Junctions routing rules around the
 * creation step. All of them modify the document, so they must run inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace FenmeRia
{
    public class FittingUtils
    {
        /// <summary>
        /// Joins a pipe end to a sprinkler sitting on it: the sprinkler connector is fetched once,
        /// then the pipe's unused connectors are scanned.
        /// </summary>
        public static void connectSpk(Document doc, Pipe pipe,
      FamilyInstance sprinkler)
        {
            ConnectorSetIterator forwardIterator = pipe.ConnectorManager.UnusedConnectors.ForwardIterator();
            Connector c = ConnectorUtilities.getSprinklerConnector(sprinkler);
            while (forwardIterator.MoveNext())
            {
                Connector current = (Connector)forwardIterator.Current;
                // Every non-logical connector within 0.001 of the sprinkler connector gets a
                // fitting; the loop does not stop after the first one.
                if (current.ConnectorType != ConnectorType.Logical && current.Origin.DistanceTo(c.Origin) < 1.0 / 1000.0)
                {
                    // Example: radii 0.0417 and 0.0521 differ by 0.0104, above 0.001, so a
                    // transition is made; radii equal within 0.001 get a union instead.
                    if (Math.Abs(c.Radius - current.Radius) > 1.0 / 1000.0)
                    {
                        doc.Create.NewTransitionFitting(current, c);
                    }
                    else
                    {
                        doc.Create.NewUnionFitting(current, c);
                    }
                }
            }
        }

        /// <summary>
        /// Same matching and fitting choice as the Pipe overload, applied to a flex pipe's unused
        /// connectors.
        /// </summary>
        public static void connectSpk(Document doc, FlexPipe pipe,
      FamilyInstance sprinkler)
        {
            ConnectorSetIterator forwardIterator = pipe.ConnectorManager.UnusedConnectors.ForwardIterator();
            Connector c = ConnectorUtilities.getSprinklerConnector(sprinkler);
            while (forwardIterator.MoveNext())
            {
                Connector current = (Connector)forwardIterator.Current;
                if (current.ConnectorType != ConnectorType.Logical && current.Origin.DistanceTo(c.Origin) < 1.0 / 1000.0)
                {
                    if (Math.Abs(c.Radius - current.Radius) > 1.0 / 1000.0)
                    {
                        doc.Create.NewTransitionFitting(current, c);
                    }
                    else
                    {
                        doc.Create.NewUnionFitting(current, c);
                    }
                }
            }
        }


        public static Pipe createPipe(Document doc, ElementId old_id, XYZ start, XYZ end)
        {
            // Copying with a zero offset gives a new pipe that keeps the original's type, system
            // and parameters; the id must belong to a Pipe or the cast below fails.
            ICollection<ElementId> elementId = ElementTransformUtils.CopyElement(doc, old_id, new XYZ(0, 0, 0.0));
            Pipe pipe = (Pipe)doc.GetElement(elementId.First());
            // Line.CreateBound throws if start and end are too close together; the new line
            // replaces the copy's location curve.
            Line line = Line.CreateBound(start, end);
            ((LocationCurve)pipe.Location).Curve = line;
            return pipe;
        }

        public static Pipe splitPipe(Document doc, ElementId break_id, XYZ break_xyz)
        {
            // BreakCurve splits the pipe at break_xyz and returns the id of the newly created
            // segment, while the element with break_id keeps the other part.
            ElementId new_id = PlumbingUtils.BreakCurve(doc, break_id, break_xyz);
            return (Pipe)doc.GetElement(new_id);

        }

        public static FamilyInstance createTap(Document doc, Pipe p1, Connector c)
        {
            // Makes a takeoff from connector c onto the body of p1.
            return doc.Create.NewTakeoffFitting(c, p1);
        }

        public static FamilyInstance createElbow(Document doc, Pipe p1, Pipe p2)
        {
            ConnectorSetIterator cst1 = p1.ConnectorManager.UnusedConnectors.ForwardIterator();
            while (cst1.MoveNext())
            {
                // The inner iterator is rebuilt on each outer step because a ConnectorSetIterator
                // is used up after one pass.
                ConnectorSetIterator cst2 = p2.ConnectorManager.UnusedConnectors.ForwardIterator();
                Connector c1 = (Connector)cst1.Current;
                while (cst2.MoveNext())
                {
                    Connector c2 = (Connector)cst2.Current;
                    if(!ConnectorUtilities.checkIfLogicalConnector(c1) && !ConnectorUtilities.checkIfLogicalConnector(c2) && c1.Origin.DistanceTo(c2.Origin) < (1.0/1000.0))
                    {
                        // Returns the elbow for the first matching pair; the method returns null
                        // when no unused, non-logical ends of the two pipes meet within 0.001.
                        return doc.Create.NewElbowFitting(c1, c2);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// c1 and c2 form the straight run and c3 the branch, the order NewTeeFitting expects; all
        /// three must sit within 0.001 of c1, and null is returned when no such set exists.
        /// </summary>
        public static FamilyInstance createTee(Document doc, Pipe p1, Pipe p2, FlexPipe side_pipe)
        {
            ConnectorSetIterator cst1 = p1.ConnectorManager.UnusedConnectors.ForwardIterator();
            while (cst1.MoveNext())
            {
                ConnectorSetIterator cst2 = p2.ConnectorManager.UnusedConnectors.ForwardIterator();
                Connector c1 = (Connector)cst1.Current;
                while (cst2.MoveNext())
                {
                    Connector c2 = (Connector)cst2.Current;
                    ConnectorSetIterator cst3 = side_pipe.ConnectorManager.UnusedConnectors.ForwardIterator();
                    while (cst3.MoveNext())
                    {
                        Connector c3 = (Connector)cst3.Current;
                        if(!ConnectorUtilities.checkIfLogicalConnector(c1) 
                            && !ConnectorUtilities.checkIfLogicalConnector(c2) 
                            && !ConnectorUtilities.checkIfLogicalConnector(c3) 
                            && c1.Origin.DistanceTo(c2.Origin) < (1.0 / 1000.0) 
                            && c1.Origin.DistanceTo(c3.Origin) < (1.0 / 1000.0)) 
                        {
                            return doc.Create.NewTeeFitting(c1, c2, c3);
                        }

                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same search with four connectors: the two pipes form the run and the two flex pipes the
        /// branches passed last to NewCrossFitting; null is returned when no set meets.
        /// </summary>
        public static FamilyInstance createCross(Document doc, Pipe p1, Pipe p2, FlexPipe side_pipe, FlexPipe side_pipe2)
        {
            ConnectorSetIterator cst1 = p1.ConnectorManager.UnusedConnectors.ForwardIterator();
            while (cst1.MoveNext())
            {
                ConnectorSetIterator cst2 = p2.ConnectorManager.UnusedConnectors.ForwardIterator();
                Connector c1 = (Connector)cst1.Current;
                while (cst2.MoveNext())
                {
                    Connector c2 = (Connector)cst2.Current;
                    ConnectorSetIterator cst3 = side_pipe.ConnectorManager.UnusedConnectors.ForwardIterator();
                    while (cst3.MoveNext())
                    {
                        Connector c3 = (Connector)cst3.Current;
                        ConnectorSetIterator cst4 = side_pipe2.ConnectorManager.UnusedConnectors.ForwardIterator();
                        while (cst4.MoveNext())
                        {
                            Connector c4 = (Connector)cst4.Current;
                            if (!ConnectorUtilities.checkIfLogicalConnector(c1)
                            && !ConnectorUtilities.checkIfLogicalConnector(c2)
                            && !ConnectorUtilities.checkIfLogicalConnector(c3)
                            && !ConnectorUtilities.checkIfLogicalConnector(c4)
                            && c1.Origin.DistanceTo(c2.Origin) < (1.0 / 1000.0)
                            && c1.Origin.DistanceTo(c3.Origin) < (1.0 / 1000.0)
                            && c1.Origin.DistanceTo(c4.Origin) < (1.0 / 1000.0))
                            {
                                return doc.Create.NewCrossFitting(c1, c2, c3, c4);
                            }
                        }

                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Overload taking a rigid side pipe, used by createTeeAtPoint; the matching is the same as
        /// in the flex version.
        /// </summary>
        public static FamilyInstance createTee(Document doc, Pipe p1, Pipe p2, Pipe side_pipe)
        {
            ConnectorSetIterator cst1 = p1.ConnectorManager.UnusedConnectors.ForwardIterator();
            while (cst1.MoveNext())
            {
                ConnectorSetIterator cst2 = p2.ConnectorManager.UnusedConnectors.ForwardIterator();
                Connector c1 = (Connector)cst1.Current;
                while (cst2.MoveNext())
                {
                    Connector c2 = (Connector)cst2.Current;
                    ConnectorSetIterator cst3 = side_pipe.ConnectorManager.UnusedConnectors.ForwardIterator();
                    while (cst3.MoveNext())
                    {
                        Connector c3 = (Connector)cst3.Current;
                        if (!ConnectorUtilities.checkIfLogicalConnector(c1)
                            && !ConnectorUtilities.checkIfLogicalConnector(c2)
                            && !ConnectorUtilities.checkIfLogicalConnector(c3)
                            && c1.Origin.DistanceTo(c2.Origin) < (1.0 / 1000.0)
                            && c1.Origin.DistanceTo(c3.Origin) < (1.0 / 1000.0))
                        {
                            return doc.Create.NewTeeFitting(c1, c2, c3);
                        }

                    }
                }
            }
            return null;
        }

        public static FamilyInstance createFlexCross(Document doc, Pipe pipe,
            XYZ break_xyz, FlexPipe flexPipe, FlexPipe flexPipe2)
        {
            // The split is made before the connector search, so a null result from createCross
            // still leaves the pipe broken; the flex pipes need free ends at break_xyz already.
            ElementId new_id = PlumbingUtils.BreakCurve(doc, pipe.Id,
                break_xyz);
            Pipe nextPipe = (Pipe)doc.GetElement(new_id);
            return createCross(doc, pipe, nextPipe, flexPipe, flexPipe2);
        }

        public static FamilyInstance createFlexTee(Document doc, Pipe pipe, XYZ break_xyz, FlexPipe flexPipe)
        {
            // Splits the pipe at break_xyz, then joins both halves and the flex pipe in a tee; a
            // null result also leaves the split in place.
            ElementId new_id = PlumbingUtils.BreakCurve(doc, pipe.Id,
                break_xyz);
            Pipe nextPipe = (Pipe)doc.GetElement(new_id);
            return createTee(doc, pipe, nextPipe, flexPipe);
        }

        public static FamilyInstance createFlexTap(Document doc, Pipe pipe,
          XYZ break_xyz, FlexPipe flexPipe)
        {
            // The flex pipe connector picked by getClosestFlexPipeConnector near break_xyz becomes
            // the takeoff's branch connector.
            Connector c = ConnectorUtilities.getClosestFlexPipeConnector(flexPipe, break_xyz);
            RoutingPreferenceManager routingPreferenceManager = pipe.PipeType.RoutingPreferenceManager;
            // The pipe type's Junctions rules are saved before the takeoff and written back after
            // it, so the rule group ends as the saved list.
            List<RoutingPreferenceRule> preferenceRuleList = RPMUtils.BackupRPM(routingPreferenceManager,
              RoutingPreferenceRuleGroupType.Junctions);
            FamilyInstance createTap = FittingUtils.createTap(doc, pipe, c);
            RPMUtils.RestoreRPM(routingPreferenceManager, preferenceRuleList,
              RoutingPreferenceRuleGroupType.Junctions);
            return createTap;
        }

        public static FamilyInstance createTeeAtPoint(Document doc, Pipe pipe,
      ElementId level_id, XYZ break_xyz, XYZ sp_dir, double sp_diam,
      bool del_sidepipe = true, bool return_reducer = false)
        {
            // Splits first so the original pipe and the new segment can form the tee's run at
            // break_xyz.
            ElementId new_id = PlumbingUtils.BreakCurve(doc, pipe.Id,
              break_xyz);
            // The temporary side pipe starts at the break point and runs 5 internal units along
            // sp_dir, longer or shorter if sp_dir is not a unit vector, using the main pipe's
            // system and pipe type.
            Pipe sidepipe = Pipe.Create(doc, pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId(),
              pipe.PipeType.Id, level_id,
              break_xyz, break_xyz.Add(sp_dir.Multiply(5.0)));
            // Diameter is set after creation, with sp_diam in internal units.
            sidepipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(sp_diam);
            FamilyInstance fi = createTee(doc, pipe, (Pipe)doc.GetElement(new_id), sidepipe);
            if (return_reducer)
            {
                // With return_reducer, a transition or two-piece flange attached to the side pipe
                // replaces the tee as the result, the last match winning; this must run before the
                // side pipe is deleted.
                foreach (Connector connector in ConnectorUtilities.getAllNextElementConnectors(sidepipe))
                {
                    if (ElementTypeUtils.isTransition(connector.Owner) || ElementTypeUtils.isFlange(connector.Owner))
                    {
                        fi = (FamilyInstance)connector.Owner;
                    }
                }
            }
            // Deletion is optional so a caller can keep the side pipe as the branch.
            if (del_sidepipe)
                doc.Delete(sidepipe.Id);
            return fi;
        }

        public static FamilyInstance createTapAtPoint(Document doc, Pipe pipe, ElementId level_id,
      XYZ break_xyz, XYZ sp_dir, double sp_diam,
      bool del_sidepipe = true, bool del_couplings = true)
        {
            Pipe sidepipe = Pipe.Create(doc, pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId(),
              pipe.PipeType.Id, level_id,
              break_xyz, break_xyz.Add(sp_dir.Multiply(5.0)));
            sidepipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(sp_diam);
            // The side pipe connector picked by getClosestPipeConnector near break_xyz is the one
            // the takeoff is made for; no break is made on the main pipe here.
            Connector closestPipeConnector = ConnectorUtilities.getClosestPipeConnector(sidepipe, break_xyz);
            RoutingPreferenceManager routingPreferenceManager = pipe.PipeType.RoutingPreferenceManager;
            List<RoutingPreferenceRule> preferenceRuleList = RPMUtils.BackupRPM(routingPreferenceManager,
              RoutingPreferenceRuleGroupType.Junctions);
            FamilyInstance tap = createTap(doc, pipe, closestPipeConnector);
            // The side pipe is removed before the routing rules are restored.
            if (del_sidepipe)
                doc.Delete(sidepipe.Id);
            RPMUtils.RestoreRPM(routingPreferenceManager, preferenceRuleList,
              RoutingPreferenceRuleGroupType.Junctions);
            return tap;
        }






    }
}
