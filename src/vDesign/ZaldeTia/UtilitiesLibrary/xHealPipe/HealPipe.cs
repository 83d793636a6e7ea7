/*
 * Joins pairs of pipe segments whose open ends face each other across a small gap, turning each
 * pair into one longer pipe. HealPipeOptions holds the mode and gap limit that
 * HealPipeCommand.Process reads. ProxyHealPipeOptions exposes both for data binding and converts
 * the gap between inches in storage and millimetres on screen. Process gathers candidate pipes by
 * mode and maps each one to its open connectors. Then, in one transaction, it stretches one pipe
 * of each matching pair over the other, deletes the other, and restores the connections held by
 * the far ends. A set of pipe-connector keys marks ends already used, so no end is joined twice.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using BelsaVia;
using FenmeRia;
using ZenbeRel;
using utilsNameSpace;

namespace ZaldeTia.UtilitiesLibrary.xHealPipe
{
    public static class HealPipeOptions
    {
        /// <summary>
        /// Chooses the candidate set: ALL takes every pipe instance in the document, BOX takes a
        /// rectangle selection, and any other value takes two single picks.
        /// </summary>
        public static HealType HealType { get; set; } = HealType.ALL;
        /// <summary>
        /// The gap limit in inches. Process divides it by 12 to compare in feet, so the default of
        /// 4 allows gaps shorter than about 0.333.
        /// </summary>
        public static double MaxDistance { get; set; } = 4;
    }

    /// <summary>
    /// A binding wrapper over HealPipeOptions; its setters raise PropertyChanged only when the
    /// stored value actually changes.
    /// </summary>
    public class ProxyHealPipeOptions : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public HealType HealType
        {
            get => HealPipeOptions.HealType;
            set 
            { 
                if (HealPipeOptions.HealType != value)
                {
                    HealPipeOptions.HealType = value;
                    OnPropertyChanged("HealType");
                }
            }
        }

        /// <summary>
        /// Shown in millimetres but stored in inches. The change test compares the converted inch
        /// value, so entering a millimetre value that maps to the stored inches raises no
        /// notification.
        /// </summary>
        public double MaxDistance
        {
            get => convertMetricImperial.InchtoMm(HealPipeOptions.MaxDistance);
            set 
            {
                if (HealPipeOptions.MaxDistance != convertMetricImperial.MmToInch(value, false))
                {
                    HealPipeOptions.MaxDistance = convertMetricImperial.MmToInch(value, false);
                    OnPropertyChanged("MaxDistance");
                }
            }
        }                

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    public static class HealPipeCommand
    {
        /// <summary>
        /// Returns 0 when a pick is cancelled, when a single pick yields no reference, or after
        /// logging an exception. Returns 1 once the transaction is committed and the summary is
        /// shown, even if nothing was joined.
        /// </summary>
        public static int Process(UIApplication uiapp)
        {
            UIDocument? uidoc = uiapp.ActiveUIDocument;
            Document? doc = uidoc.Document;

            try
            {
                List<Element> rvt_elements;
                if (HealPipeOptions.HealType == HealType.ALL)
                {
                    // Every pipe instance in the model is a candidate; pipes without open
                    // connectors are filtered out below.
                    rvt_elements = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_PipeCurves)
                        .WhereElementIsNotElementType().ToList();
                }
                else if (HealPipeOptions.HealType == HealType.BOX)
                {
                    try
                    {
                        // The filter limits the rectangle selection to pipes with at least one
                        // unused connector.
                        rvt_elements = uidoc.Selection.PickElementsByRectangle(
                            new PipeWithUnusedConnectorFilter(), 
                            res.Str("Select pipes with open connectors!")).ToList();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return 0;
                    }
                }
                else
                {
                    // Single-pick mode collects the two picked pipes in pick order.
                    rvt_elements = [];
                    try
                    {
                        Reference r = uidoc.Selection.PickObject(ObjectType.Element,
                        new PipeWithUnusedConnectorFilter(),
                        res.Str("Select the first pipe with open connectors."));
                        if (r != null)
                        {
                            rvt_elements.Add(doc.GetElement(r.ElementId));
                        }
                        else
                        {
                            return 0;
                        }

                        r = uidoc.Selection.PickObject(ObjectType.Element,
                        new PipeWithUnusedConnectorFilter(),
                        res.Str("Select the second pipe with open connectors."));
                        if (r != null)
                        {
                            rvt_elements.Add(doc.GetElement(r.ElementId));
                        }
                        else
                        {
                            return 0;
                        }

                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return 0;
                    }
                }

                // create a dictionary to store the pipes and their open connectors
                Dictionary<Pipe, List<Connector>> pipes_open_connectors = new Dictionary<Pipe, List<Connector>>();
                // Only pipes with at least one unused connector become keys. Each key maps to its
                // open ends, which are the only connectors considered for joining.
                foreach (Element e in rvt_elements)
                {
                    if (e is Pipe p)
                    {
                        List<Connector> open_connectors = new List<Connector>();
                        ConnectorSetIterator csi = p.ConnectorManager.UnusedConnectors.ForwardIterator();
                        while (csi.MoveNext())
                        {
                            if (csi.Current is Connector c)
                            {
                                open_connectors.Add(c);
                            }
                        }

                        if (open_connectors.Count > 0)
                        {
                            pipes_open_connectors.Add(p, open_connectors);
                        }
                    }
                }

                // create a hashset to store the joined pipes
                HashSet<string> joined_pipes = [];

                // iterate through the pipes and their open connectors
                using Transaction t = new Transaction(doc, "Join Pipes");
                // joined_pipes holds "pipeId-connectorId" strings. A connector whose key is
                // present has already been used in a join and is skipped on both sides of the
                // comparison.
                t.Start();
                foreach (KeyValuePair< Pipe, List<Connector> > kvp1 in pipes_open_connectors)
                {
                    Pipe pipe1 = kvp1.Key;

                    // A pipe deleted by an earlier join is still a key but is no longer a valid
                    // object, so it is skipped.
                    if (pipe1.IsValidObject)
                    {
                        foreach (Connector connector1 in kvp1.Value)
                        {
                            if (!joined_pipes.Contains($"{pipe1.Id}-{connector1.Id}"))
                            {
                                // get the origin of the connector
                                XYZ connector_origin1 = connector1.Origin;
                                XYZ connector_direction1 = connector1.CoordinateSystem.BasisZ;
                                // Holds twice the radius, which is the connector diameter;
                                // connector_radius2 below is built the same way.
                                double connector_radius1 = connector1.Radius * 2.0;

                                foreach (KeyValuePair< Pipe, List<Connector> > kvp2 in pipes_open_connectors)
                                {
                                    Pipe pipe2 = kvp2.Key;
                                    if (pipe2.IsValidObject)
                                    {
                                        // Only pipes with the same type id are joined.
                                        if (pipe1.GetTypeId() != pipe2.GetTypeId()) continue;

                                        foreach (Connector connector2 in kvp2.Value)
                                        {
                                            // A pipe is never joined to itself, not even through
                                            // its other open end.
                                            if (!pipe1.Id.Equals(pipe2.Id))
                                            {
                                                if (!joined_pipes.Contains($"{pipe2.Id}-{connector2.Id}"))
                                                {
                                                    XYZ connector_origin2 = connector2.Origin;
                                                    XYZ connector_direction2 = connector2.CoordinateSystem.BasisZ;
                                                    double connector_radius2 = connector2.Radius * 2.0;
                                                    // For example, with MaxDistance at 4, origins 0.25
                                                    // apart pass because 0.25 is less than 4/12, about
                                                    // 0.333, while 0.4 fails. The diameters must also
                                                    // agree within 0.001.
                                                    if (connector_origin1.DistanceTo(connector_origin2) < HealPipeOptions.MaxDistance / 12.0 && Math.Abs(connector_radius1 - connector_radius2) < 0.001)
                                                    {

                                                        // Requires the connector axes to be parallel or
                                                        // opposite. The second origin must also coincide
                                                        // with the first or lie straight along the first
                                                        // connector's axis, so offset pipes are not joined.
                                                        // For a gap from (0,0,0) to (0.2,0,0), the
                                                        // normalised offset is (1,0,0), which matches an
                                                        // axis of (1,0,0) or (-1,0,0).
                                                        if ((connector_direction1.IsAlmostEqualTo(connector_direction2) || connector_direction1.IsAlmostEqualTo(connector_direction2.Negate()))
                                                            && (connector_origin1.IsAlmostEqualTo(connector_origin2)
                                                                || connector_origin2.Subtract(connector_origin1).Normalize().IsAlmostEqualTo(connector_direction1)
                                                                || connector_origin2.Subtract(connector_origin1).Normalize().IsAlmostEqualTo(connector_direction1.Negate())))
                                                        {
                                                            LocationCurve lc1 = pipe1.Location as LocationCurve;
                                                            LocationCurve lc2 = pipe2.Location as LocationCurve;
                                                            if (lc1 != null && lc2 != null)
                                                            {
                                                                Curve curve1 = lc1.Curve;
                                                                Curve curve2 = lc2.Curve;
                                                                // getPoint returns the far end of each pipe, away
                                                                // from the connector being joined; the merged pipe
                                                                // runs between these two points.
                                                                XYZ point1 = getPoint(curve1, connector_origin1);
                                                                XYZ point2 = getPoint(curve2, connector_origin2);

                                                                // Both ends are marked before the geometry changes,
                                                                // so neither can take part in another join.
                                                                joined_pipes.Add($"{pipe1.Id}-{connector1.Id}");
                                                                joined_pipes.Add($"{pipe2.Id}-{connector2.Id}");

                                                                // retrieve info about what the pipes were connected to
                                                                List<ReconnectData> rccs = new List<ReconnectData>();
                                                                // Captured before either pipe is changed, so each
                                                                // far end's current connection is on hand for
                                                                // tryReconnect to restore on the surviving pipe.
                                                                rccs.Add(getReconnectData(pipe1, connector1));
                                                                rccs.Add(getReconnectData(pipe2, connector2));

                                                                // Decides which pipe survives. If pipe1's far end is
                                                                // its curve start, pipe1 is stretched to point2 and
                                                                // pipe2 is deleted. Otherwise, if pipe2's far end is
                                                                // its start, pipe2 is stretched to point1 and pipe1
                                                                // is deleted. If neither holds, pipe1 survives and
                                                                // its line now starts at its former end point.
                                                                if (point1.IsAlmostEqualTo(curve1.GetEndPoint(0)))
                                                                {
                                                                    Line line = Line.CreateBound(point1, point2);
                                                                    lc1.Curve = line;
                                                                    doc.Delete(pipe2.Id);

                                                                    tryReconnect(rccs, pipe1);

                                                                    break;
                                                                }
                                                                else if (point2.IsAlmostEqualTo(curve2.GetEndPoint(0)))
                                                                {
                                                                    Line line = Line.CreateBound(point2, point1);
                                                                    lc2.Curve = line;
                                                                    doc.Delete(pipe1.Id);

                                                                    tryReconnect(rccs, pipe2);

                                                                    break;
                                                                }
                                                                else
                                                                {
                                                                    Line line = Line.CreateBound(point1, point2);
                                                                    lc1.Curve = line;
                                                                    doc.Delete(pipe2.Id);

                                                                    tryReconnect(rccs, pipe1);

                                                                    break;
                                                                }
                                                                
                                                                
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // After a join, either pipe1 has been deleted or
                                        // connector1 is marked, and these checks stop the scan of
                                        // further pipes for this connector.
                                        if (!pipe1.IsValidObject) break;
                                        if (joined_pipes.Contains($"{pipe1.Id}-{connector1.Id}")) break;
                                    }
                                }

                                // The same checks end pipe1's connector loop, so a surviving pipe1
                                // joins at most once while it is the outer pipe, and its other
                                // open end is not tried here.
                                if (!pipe1.IsValidObject) break;
                                if (joined_pipes.Contains($"{pipe1.Id}-{connector1.Id}")) break;
                            }
                        }
                    }
                }

                t.Commit();

                if(joined_pipes.Count == 0)
                {
                    TaskDialog.Show(res.Str("Pipe Join"), res.Str("No pipes were joined."));
                }
                else
                {
                    // Each join marks two connectors, so half the set's size is the number of
                    // joined pairs.
                    TaskDialog.Show(res.Str("Pipe Join"), string.Format(res.Str("Successfully joined {0} pairs of pipes."), joined_pipes.Count / 2));
                }

                return 1;

            }
            catch (Exception e)
            {
                log.fatal(log.eApp.REVIT, "HealPipeCommand encountered an error: " + e.Message, true);
                return 0;
            }
        }

        /// <summary>
        /// Remembers one far-end connection: where it sat on the pipe and the connector it led to.
        /// valid stays false when either could not be found.
        /// </summary>
        private class ReconnectData
        {
            public XYZ origin = new XYZ();
            public Connector connector;
            public bool valid = false;
        }

        /// <summary>
        /// For each valid entry, connects any still unconnected connector of the surviving pipe
        /// that sits at the saved origin back to the saved connector. An entry taken from the
        /// deleted pipe matches because the survivor's new line ends at that pipe's far end.
        /// </summary>
        private static void tryReconnect(List<ReconnectData> rd, Pipe p)
        {
            foreach (ReconnectData d in rd)
            {
                if (d.valid)
                {
                    ConnectorSetIterator csi = ConnectorUtilities.getConnectorSetIterator(p, false);
                    if (csi != null)
                    {
                        while (csi.MoveNext())
                        {
                            if (csi.Current is Connector c)
                            {
                                if ((!c.IsConnected) && c.Origin.IsAlmostEqualTo(d.origin))
                                {
                                    c.ConnectTo(d.connector);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Finds the pipe's other End connector and the connector that getNextConnector returns for
        /// it. Both are required; the origin is kept so tryReconnect can find the matching end
        /// after the curve has changed.
        /// </summary>
        private static ReconnectData getReconnectData(Pipe pipe, Connector unconnected)
        {
            ReconnectData result = new ReconnectData();
            Connector? ec = getExistingConnectionConnector(pipe, unconnected);
            if (ec == null) return result;

            Connector? rc = ConnectorUtilities.getNextConnector(ec);
            if (rc == null) return result;

            result.origin = ec.Origin;
            result.connector = rc;
            result.valid = true;
            return result;
        }

        /// <summary>
        /// Returns the first End-type connector other than the open one, which on a two-ended pipe
        /// is the opposite end. Returns null if there is none or no iterator is available.
        /// </summary>
        private static Connector? getExistingConnectionConnector(Pipe pipe, Connector unconnected)
        {
            ConnectorSetIterator csi = ConnectorUtilities.getConnectorSetIterator(pipe, false);
            if (csi != null)
            {
                while (csi.MoveNext())
                {
                    Connector? c = csi.Current as Connector;
                    if (c != null && c.ConnectorType == ConnectorType.End && c.Id != unconnected.Id)
                    {
                        return c;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Lets a pick accept only pipes that still have an unused connector, matching the pipes
        /// that Process can join.
        /// </summary>
        private class PipeWithUnusedConnectorFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                // Check if the element is a Pipe
                if (elem is Pipe pipe)
                {
                    // Check if the pipe has any unused connectors
                    return HasUnusedConnectors(pipe);
                }
                return false;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                // Rejects every reference-level pick.
                return false;
            }

            private bool HasUnusedConnectors(Pipe pipe)
            {
                if (pipe.ConnectorManager == null)
                {
                    return false;
                }

                return pipe.ConnectorManager.UnusedConnectors.Size > 0;
            }
        }

        /// <summary>
        /// Returns the endpoint farther from the connector point, with ties going to end 0. For
        /// example, on a line from (0,0,0) to (10,0,0) with the connector at (10,0,0), end 0 is 10
        /// away and end 1 is 0 away, so (0,0,0) is returned.
        /// </summary>
        private static XYZ getPoint(Curve curve, XYZ connector)
        {
            if (curve.GetEndPoint(0).DistanceTo(connector) < curve.GetEndPoint(1).DistanceTo(connector)) return curve.GetEndPoint(1);
            return curve.GetEndPoint(0);
        }

    }
}
