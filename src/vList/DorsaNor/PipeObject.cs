/*
 * Wraps one element of a traced pathway and derives what the trace needs from it: the pipe length,
 * type name and diameter, the direction of travel, the hangers attached to it and the outlets
 * tapped into its side. The constructor first fixes the origin, the point where the trace enters
 * the element, from its neighbour in the pathway. Init then runs the remaining steps in an order
 * that depends on that origin and on the diameter. Building the outlets also fills the pathway's
 * shared Resolved cache and gathers the non-pipe elements hanging off each outlet into
 * ExtraElements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Plumbing;
using System.Collections;
using FenmeRia;
using static FenmeRia.ConnectedPipeUtils;

namespace DorsaNor {
    public class PipeObject {

        public List<Connector> connectors = new List<Connector>();
        public Dictionary<ConnectorType, List<int>> connector_map = new Dictionary<ConnectorType, List<int>>();
        /// <summary>
        /// Stays -1 unless the element is a pipe, since only getTotalLength sets it.
        /// </summary>
        public double Length = -1;
        public double DiameterValue;
        /// <summary>
        /// Keyed by distance from origin, so iteration follows the order in which outlets are met
        /// along the trace; outlets at exactly the same distance share one list.
        /// </summary>
        public SortedList<double, List<Outlet>> Outlets = new SortedList<double, List<Outlet>>();
        public string Diameter = "";
        public bool isPipe;
        public ConnectedElementGroup Element;

        public List<ConnectedElementGroup> ExtraElements = new List<ConnectedElementGroup>();
        /// <summary>
        /// Visited set for ExtraElements, keyed by element id, so an element reached through
        /// several outlets or loops is added only once.
        /// </summary>
        readonly Dictionary<long, bool> extraElementMap = new Dictionary<long, bool>();
        public string TypeName = "";
        /// <summary>
        /// Entry point of the trace on this element and the point all outlet distances are measured
        /// from; it stays null until rectifyOrigin or getTotalLength sets it.
        /// </summary>
        XYZ origin;
        public XYZ TraversalDirection;
        public Pathway Path;

        public List<HangerData> Hangers = new List<HangerData>();

        public PipeObject(ConnectedElementGroup e, Pathway path, int i)
        {
            Element = e;
            Path = path;
            // Must run before Init: getTotalLength fills origin only while it is still null, so
            // swapping these calls would replace the pathway-based origin with the curve start.
            rectifyOrigin(path, i);
            Init();
        }

        /// <summary>
        /// Builds a new PipeLine from this object on every call; nothing is cached.
        /// </summary>
        public PipeLine PipeLine() {
            return new PipeLine(this);

        }

        /// <summary>
        /// With first set, origin becomes an end connector not joined to the neighbour; otherwise
        /// it becomes the one joined to it, matched by connector Id. If the element records no
        /// connector toward the neighbour, the first connector's origin is used instead. With
        /// several non-matching end connectors the last one in the loop wins, and if nothing
        /// matches, origin is left unchanged.
        /// </summary>
        private void determineOppositeConnectorOrigin(ConnectedElementGroup opposite_element, bool first = false) {
            if(!Element.element_connector_map.ContainsKey(opposite_element.Id())) {
                origin = Element.connectors[0].Origin;
                return;
            }
            Connector cntOpposite = Element.element_connector_map[opposite_element.Id()];
            foreach (int i in Element.connector_map[ConnectorType.End]) {
                if(first && Element.connectors[i].Id != cntOpposite.Id) {
                    origin = Element.connectors[i].Origin;
                }
                else if(!first && Element.connectors[i].Id == cntOpposite.Id) {
                    origin = Element.connectors[i].Origin;
                }
            }
        }


        private void rectifyOrigin(Pathway path, int i) {
            // A one-element path has no neighbour, so origin stays null here and a pipe later
            // falls back to its curve start.
            if(path.Count == 1) {
                return;
            }
            // For the first element the next one is the neighbour and the trace starts at the end
            // away from it. For example, on path A, B, C, A's origin is its end away from B, while
            // B's origin, found through the previous element, is its end facing A.
            if(i == 0) {
                ConnectedElementGroup cxe = path[i + 1];
                determineOppositeConnectorOrigin(cxe, true);
                return;
            }
            ConnectedElementGroup cxe_opps = path[i - 1];
            determineOppositeConnectorOrigin(cxe_opps);
        }

        public void Init() {
            // Order matters: getTotalLength sets origin and DiameterValue before the direction,
            // hanger and outlet steps read them.
            getTotalLength();
            computeTraversalDirection();
            buildHangers();
            build();
        }

        private void computeTraversalDirection() {
            if(!Element.IsPipe()) { return; }
            Line line = ((Element.base_element as Pipe).Location as LocationCurve).Curve as Line;
            if(origin != null) {
                //Evaluate the start and end point of the pipe.  If the origin point is closer to the start, then the curve is the proper orientation, else flip it.
                XYZ ptStart = line.Evaluate(0.0, true);
                XYZ ptEnd = line.Evaluate(1.0, true);
                double dist_start = origin.DistanceTo(ptStart);
                double dist_end = origin.DistanceTo(ptEnd);
                // Example: a curve from (0,0,0) to (10,0,0) with origin at (10,0,0) gives
                // distances 10 and 0, so the direction becomes (-1,0,0); a tie keeps the curve's
                // own direction.
                if(dist_start <= dist_end) {
                    TraversalDirection = line.Direction;
                }
                else {
                    TraversalDirection = line.Direction.Negate();
                }
            }
            else {
                // Without an origin the pathway's pick direction decides, and a perpendicular pick
                // (dot product 0) keeps the curve direction. With no pick direction, or for a
                // non-pipe, TraversalDirection stays null.
                if(Path.PickDirection != null) {
                    XYZ direction = line.Direction;
                    if(direction.DotProduct(Path.PickDirection) >= 0) {
                        TraversalDirection = direction;
                    }
                    else {
                        TraversalDirection = direction.Negate();
                    }
                }
            }
        }
        private void buildHangers() {
            if(Element.IsPipe()) {
                ICollection<ElementId> dependent_elements = GetElementId.getDependentElements(Element.base_element);
                foreach (ElementId dep_eid in dependent_elements) {
                    FamilyInstance fi = DalsaVia.appInfo.rt.doc.GetElement(dep_eid) as FamilyInstance;
                    if(fi != null) {
                        // Only family instances whose family name starts with one of these two
                        // prefixes count as hangers. setHangerData returns null when neither
                        // length parameter exists, and such instances are skipped.
                        if(fi.Symbol.Family.Name.StartsWith("VK Hgr") || fi.Symbol.Family.Name.StartsWith("VK Pipe Stand")) {
                            HangerData hng = setHangerData(fi, Element.Id(), DiameterValue);
                            if(hng != null) {
                                Hangers.Add(hng);
                            }
                        }
                    }
                }
            }
        }
        public static HangerData setHangerData(FamilyInstance fi, long pipeId, double diameterValue) {
            // The rod length comes from Rod Len, or from CenterLine to Floor when Rod Len is
            // missing; without either, no HangerData is made.
            Parameter param = fi.LookupParameter("Rod Len");
            if(param == null) {
                param = fi.LookupParameter("CenterLine to Floor");
            }
            if(param != null) {
                Parameter param2 = fi.LookupParameter("Tight to Pipe");
                bool tight = false;
                if(param2 != null) {
                    // A yes/no parameter stores 1 for yes, so any other integer counts as not
                    // tight.
                    tight = param2.AsInteger() == 1;
                }
                // AsDouble returns Revit internal feet, so each length is multiplied by 12 to give
                // inches; for example, 2.5 ft becomes 30.
                HangerData hng = new HangerData(pipeId, fi.Id.getElementId(), diameterValue, param.AsDouble() * 12.0, fi.Symbol.FamilyName, fi.Name, tight);
                param = fi.LookupParameter("CL Rod Hole Side");
                if(param != null) {
                    hng.TrapezeRodLength1 = param.AsDouble() * 12.0;
                };
                // When both Hole Side and Rod A exist, this later lookup overwrites
                // TrapezeRodLength1; likewise, Rod B overwrites Ring Side for TrapezeRodLength2.
                param = fi.LookupParameter("CL Rod A");
                if(param != null) {
                    hng.TrapezeRodLength1 = param.AsDouble() * 12.0;
                }
                param = fi.LookupParameter("CL Rod Ring Side");
                if(param != null) {
                    hng.TrapezeRodLength2 = param.AsDouble() * 12.0;
                }
                param = fi.LookupParameter("CL Rod B");
                if(param != null) {
                    hng.TrapezeRodLength2 = param.AsDouble() * 12.0;
                }
                param = fi.LookupParameter("Trapeze Pipe Len");
                if(param != null) {
                    hng.TrapezeLength = param.AsDouble() * 12.0;
                }
                return hng;
            }
            return null;
        }
        private void getTotalLength() {
            // Only pipes get a length, type name and diameter; for other elements these keep their
            // defaults.
            if(Element.base_element.isPipe()) {
                Autodesk.Revit.DB.Plumbing.Pipe p = Element.base_element as Pipe;
                Line line = ((p.Location as LocationCurve).Curve as Line);
                XYZ ptStart = line.Evaluate(0.0, true);
                XYZ ptEnd = line.Evaluate(1.0, true);
                // Straight-line distance between the two curve ends, in internal feet.
                Length = ptStart.DistanceTo(ptEnd);
                if(origin == null) {
                    origin = ptStart;
                }
                isPipe = true;
                TypeName = p.PipeType.Name;
                if(p.PipeSegment != null) {
                    // A pipe type X with segment Y yields the type name "X - Y".
                    TypeName = TypeName + " - " + p.PipeSegment.Name;
                }
                // Diameter holds the display string formatted by the project units, while
                // DiameterValue holds the raw internal value passed to the hangers.
                Diameter = Element.base_element.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsValueString();
                DiameterValue = Element.base_element.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();
            }
        }

        private void build() {
            // Curve connectors sit on the pipe body, so each one is treated as a side outlet.
            if(Element.connector_map.ContainsKey(ConnectorType.Curve)) {
                foreach (int i in Element.connector_map[ConnectorType.Curve]) {
                    Outlet outlet = new Outlet();
                    outlet.Diameter = Element.connectors[i].Radius * 2;
                    // Measured from the trace entry point, and used as the sort key in Outlets.
                    outlet.Distance = Element.connectors[i].Origin.DistanceTo(origin);
                    long consumingId = Element.connector_to_next_connector_map[i].Owner.Id.getElementId();
                    // Resolved is shared across the pathway, so a ConnectedElementGroup is built
                    // once per element id and reused by later PipeObjects.
                    if(!Path.Resolved.ContainsKey(consumingId)) {
                        Path.Resolved[consumingId] = new ConnectedElementGroup(Element.connector_to_next_connector_map[i].Owner);
                    }
                    ExtraElements.Add(Path.Resolved[consumingId]);
                    extraElementMap[consumingId] = true;
                    //This loop adds any elements directly connected to an extra element(i.e.  A valve connected to a drain).
                    List<Element> oe;
                    oe = Path.Resolved[consumingId].connected_elements;
                    // Breadth-first walk out from the consuming element. Each round collects
                    // non-pipe elements that are neither on the pathway nor already gathered, then
                    // queues their neighbours. The walk stops at pipes and at visited elements, so
                    // loops end.
                    while(oe.Count > 0) {
                        List<Element> newlr = new List<Element>();
                        foreach (Element e in oe) {
                            long l = e.Id.getElementId();
                            if(!Path.Resolved.ContainsKey(l)) {
                                Path.Resolved[l] = new ConnectedElementGroup(e);

                            }
                            if(!Path.Resolved[l].IsPipe() && !Path.Path.Contains(l) && !extraElementMap.ContainsKey(l)) {
                                ExtraElements.Add(Path.Resolved[l]);
                                extraElementMap[l] = true;
                                newlr.AddRange(Path.Resolved[l].connected_elements);
                            }
                        }
                        oe = newlr;
                    }
                    Connector conn = Element.connector_to_next_connector_map[i];
                    if(conn != null) {
                        // Negating the consumer connector's Z axis, which points out of its owner,
                        // gives an outlet direction pointing from the pipe into the branch.
                        outlet.Direction = conn.CoordinateSystem.BasisZ.Negate();
                        outlet.ConnectsTo = conn.Owner;
                        outlet.Diameter = conn.Radius * 2;
                        outlet.ConsumedPipe = getPathsToPipes(conn.Owner, conn);
                        long inner_element_id = conn.Owner.Id.getElementId();
                        if(!Path.Resolved.ContainsKey(inner_element_id)) {
                            Path.Resolved[inner_element_id] = new ConnectedElementGroup(conn.Owner);
                        }
                        // Diameter is overwritten in stages: first this pipe's connector, then the
                        // consumer's connector, then any consumer end connector joined to
                        // something other than this pipe, with the last one found winning. For
                        // example, a fitting whose far end joins a smaller branch reports that
                        // branch's size.
                        if(Path.Resolved[inner_element_id].connector_map.ContainsKey(ConnectorType.End)) {
                            foreach (int j in Path.Resolved[inner_element_id].connector_map[ConnectorType.End]) {

                                if(Path.Resolved[inner_element_id].connector_to_next_connector_map.ContainsKey(j)) {
                                    Connector conn_inner = Path.Resolved[inner_element_id].connector_to_next_connector_map[j];

                                    if(conn_inner != null && conn_inner.Owner.Id.getElementId() != Element.base_element.Id.getElementId()) {
                                        outlet.Diameter = conn_inner.Radius * 2;
                                    }
                                }
                            }
                        }
                    }
                    // The keys are exact doubles, so two outlets share a list only when their
                    // distances are identical.
                    if(!Outlets.ContainsKey(outlet.Distance)) {
                        Outlets[outlet.Distance] = new List<Outlet>();
                    }
                    Outlets[outlet.Distance].Add(outlet);
                }
            }
        }

    }
}
