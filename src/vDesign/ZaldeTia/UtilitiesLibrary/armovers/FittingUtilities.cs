using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using RevitUtilsNameSpace;
using ZaldeTia.UtilitiesLibrary.armovers;
using syscomp = System.ComponentModel;
using syscolGnrc = System.Collections.Generic;
using ConnectorUtilities = FenmeRia.ConnectorUtilities;

namespace ZaldeTia.UtilitiesLibrary.armovers
{
    class FittingUtilities // Creates Elbows, Tees, Crosses, Taps and sprinkler fittings between pipes and sprinklers.
    {
        //Pipe Connector Use Cases:
        #region

        public static void connectSpk(Document doc, Pipe pipe, FamilyInstance sprinkler)
        {
            ConnectorSetIterator CSI = pipe.ConnectorManager.UnusedConnectors.ForwardIterator();
            Connector SpkCon = ConnectorUtilities.getSprinklerConnector(sprinkler);
            while (CSI.MoveNext())
            {
                Connector CurrConn = (Connector)CSI.Current;
                if (CurrConn.ConnectorType != ConnectorType.Logical)
                {
                    if (CurrConn.Origin.DistanceTo(SpkCon.Origin) < 0.001)
                    {
                        if (Math.Abs(SpkCon.Radius - CurrConn.Radius) > 0.001)
                        {
                            doc.Create.NewTransitionFitting(CurrConn, SpkCon);
                         
                        }
                        else
                        {
                            doc.Create.NewUnionFitting(CurrConn, SpkCon);
                        }
                    }
                }
            }
        }

        // Creates a pipe that is a copy of an older pipe.  
        public static Pipe createPipe(Document doc, ElementId old_id, XYZ start, XYZ end)
        {
            var ids = ElementTransformUtils.CopyElement(doc, old_id, new XYZ(0, 0, 0)); // Copies the old pipe to the new pipe
            Pipe newPipe = (Pipe)doc.GetElement(ids.First()); // Retrieves the new pipe's information (First() because the returned value is a list)
            Line newLine = Line.CreateBound(start, end); // Calculates the new pipe position
            ((LocationCurve)newPipe.Location).Curve = newLine; // Assigns the new pipe's position to newLine's calculations
            return newPipe; // Returns the new Pipe Element
        }

        // Split a single pipe into two pipes, based on a given origin point.


        public static Pipe splitPipe(Document doc, ElementId break_id, XYZ break_xyz)
        {
            ElementId newPipe_id = PlumbingUtils.BreakCurve(doc, break_id, break_xyz);
            return (Pipe)doc.GetElement(newPipe_id);
        }

        #endregion

        // Fitting Connector Use Cases:
        #region

        // Creates a tap, between a pipe and a fitting connector.
        public static FamilyInstance createTap(Document doc, Pipe p1, Connector c)
        {
            return doc.Create.NewTakeoffFitting(c, p1);
        }

        // Creates an Elbow, connecting two pipes at their ends.
        public static FamilyInstance createElbow(Document doc, Pipe p1, Pipe p2)
        {
            ConnectorSetIterator CSI1 = p1.ConnectorManager.UnusedConnectors.ForwardIterator();
            while (CSI1.MoveNext())
            {
                ConnectorSetIterator CSI2 = p2.ConnectorManager.UnusedConnectors.ForwardIterator();
                Connector con1 = (Connector)CSI1.Current;

                while (CSI2.MoveNext())
                {
                    Connector con2 = (Connector)CSI2.Current;

                    if (ConnectorUtilities.checkIfLogicalConnector(con1) == false && ConnectorUtilities.checkIfLogicalConnector(con2) == false && con1.Origin.DistanceTo(con2.Origin) < 0.001)
                    {
                        FamilyInstance Elbow = doc.Create.NewElbowFitting(con1, con2); // Creates an Elbow Instance
                        return Elbow;
                    }
                }

            }
            return null;
        }

        // Creates a Tee, connecting three pipes atr their ends.
        public static FamilyInstance createTee(Document doc, Pipe p1, Pipe p2, Pipe side_pipe)
        {
            ConnectorSetIterator CSI1 = p1.ConnectorManager.UnusedConnectors.ForwardIterator();

            while (CSI1.MoveNext())
            {
                ConnectorSetIterator CSI2 = p2.ConnectorManager.UnusedConnectors.ForwardIterator();
                Connector con1 = (Connector)CSI1.Current;
                while (CSI2.MoveNext())
                {
                    Connector con2 = (Connector)CSI2.Current;

                    ConnectorSetIterator CSI3 = side_pipe.ConnectorManager.UnusedConnectors.ForwardIterator();
                    while (CSI3.MoveNext())
                    {
                        Connector con3 = (Connector)CSI3.Current;
                        if (ConnectorUtilities.checkIfLogicalConnector(con1) == false && ConnectorUtilities.checkIfLogicalConnector(con2) == false && ConnectorUtilities.checkIfLogicalConnector(con3) == false && con1.Origin.DistanceTo(con2.Origin) < 0.001 && con1.Origin.DistanceTo(con3.Origin) < 0.001)
                        {
                            FamilyInstance tee = doc.Create.NewTeeFitting(con1, con2, con3);
                            // Creates a Tee Instance from the three given connectors.
                            return tee;
                        }
                    }
                }

            }
            return null;
        }

        // Creates a Cross, connecting 4 pipes. 
        public static FamilyInstance createCross(Document doc, Pipe p1, Pipe p2, Pipe side_pipe1, Pipe side_pipe2, XYZ origin)
        {
            Connector conn1 = getUnusedConnectorAt(p1, origin);
            Connector conn2 = getUnusedConnectorAt(p2, origin);
            Connector conn3 = getUnusedConnectorAt(side_pipe1, origin);
            Connector conn4 = getUnusedConnectorAt(side_pipe2, origin);

            if (conn1 == null || conn2 == null || conn3 == null || conn4 == null)
            {
                return null; // Cannot create cross without valid connectors
            }

            return doc.Create.NewCrossFitting(conn1, conn2, conn3, conn4);
        }

        // Finds the unused, non-logical end connector of the pipe that lies at the given origin,
        // so other methods can use it to simplify coding
        private static Connector getUnusedConnectorAt(Pipe pipe, XYZ origin)
        {
            ConnectorSetIterator CSI = pipe.ConnectorManager.UnusedConnectors.ForwardIterator();
            while (CSI.MoveNext())
            {
                Connector conn = CSI.Current as Connector;
                if (conn != null
                    && !ConnectorUtilities.checkIfLogicalConnector(conn)
                    && conn.ConnectorType == ConnectorType.End
                    && conn.Origin.DistanceTo(origin) < 0.001)
                {
                    return conn;
                }
            }
            return null;
        }
        #endregion

    }
}
