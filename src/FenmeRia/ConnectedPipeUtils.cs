/*
 * Builds a connection view of Revit piping. Each ConnectedElementGroup wraps one element and, when
 * constructed, records its physical connectors, the partner connector across each joint and its
 * round end diameters. These records drive fitting classification and the D1–D4 diameter
 * assignment in FittingInfo. Pathway keeps an ordered list of element ids over a dictionary of
 * groups keyed by id, and getPathBetween grows such paths breadth-first between two picked pipes,
 * then extends the result past the target and gathers nearby sprinklers. The static walkers flood
 * outward through connector references to collect connected pipes, elements, same-family instances
 * or the pipes reachable from a fitting. Type reads FittingInfo.Inlet, so SetDiameters has to run
 * before tees can be told apart.
 */
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using System.Linq;
using BelsaVia;

namespace FenmeRia
{
    /// <summary>
    /// Holds the nested data types and the static graph walkers. Every one of them identifies
    /// elements by the long that GetElementId.getElementId yields, and that long is the key of
    /// every id dictionary here.
    /// </summary>
    public class ConnectedPipeUtils
    {
        /// <summary>
        /// Result of getConnectorBetween: the connector on the first element and the connector it
        /// references on the second.
        /// </summary>
        public class ConnectorPair
        {
            public Connector FromConnector { get; set; }
            public Connector ToConnector { get; set; }
        }
        /// <summary>
        /// Per-outlet result of GetOutletData. A field that method never writes keeps the enum
        /// default, NO_OUTLET, because that member's value is 0.
        /// </summary>
        public class VikingOutletData
        {
            public OutletTypes OutletA;
            public OutletTypes OutletB;
            public OutletTypes OutletC;
            public OutletTypes OutletD;
        }
        /// <summary>
        /// Record of one element's connections, taken in the constructor. build runs only from
        /// there, so the maps describe the connections as they were when the group was created.
        /// </summary>
        public class ConnectedElementGroup
        {
            public Element base_element;
            /// <summary>
            /// Neighbour elements in discovery order, with one entry per recorded joint, so a
            /// neighbour joined through two connectors is listed twice.
            /// </summary>
            public List<Element> connected_elements = new List<Element>();
            /// <summary>
            /// Maps each connector type to indices into connectors. Only types that had a recorded
            /// connector get a key, so callers must check ContainsKey or the indexer throws.
            /// </summary>
            public Dictionary<ConnectorType, List<int>> connector_map = new Dictionary<ConnectorType, List<int>>();
            /// <summary>
            /// Counts the round End connectors recorded by build, whether connected or open. The
            /// reducing checks and SetDiameters branch on this count.
            /// </summary>
            private int valid_end_connector_count = 0;
            /// <summary>
            /// Round End connectors grouped by diameter rounded to four decimals, kept in ascending
            /// key order; the diameter setters walk it in reverse so the largest sizes are placed
            /// first. For example, ends of 0.16666 and 0.166664 both round to 0.1667 and share one
            /// bucket.
            /// </summary>
            private readonly SortedDictionary<double, List<Connector>> end_connector_diameters = new SortedDictionary<double, List<Connector>>();

            /// <summary>
            /// Maps a neighbour's element id to this element's connector that faces it. If two
            /// connectors reach the same neighbour, the later one overwrites the entry.
            /// </summary>
            public Dictionary<long, Connector> element_connector_map = new Dictionary<long, Connector>();
            /// <summary>
            /// Maps a neighbour's element id to the neighbour's own connector across that joint;
            /// entries are overwritten the same way as in element_connector_map.
            /// </summary>
            public Dictionary<long, Connector> element_next_connector_map = new Dictionary<long, Connector>();
            /// <summary>
            /// Keyed by a position in connectors, not by an element id. The value is the partner
            /// connector, or null for an open End connector.
            /// </summary>
            public Dictionary<long, Connector> connector_to_next_connector_map = new Dictionary<long, Connector>();
            /// <summary>
            /// Every recorded connector, in iteration order; the positions in this list are the
            /// indices stored in connector_map.
            /// </summary>
            public List<Connector> connectors = new List<Connector>();
            /// <summary>
            /// Filled by SetDiameters or SetSimpleDiameters. Its Inlet value also decides whether
            /// Type reports a mechanical tee.
            /// </summary>
            public FittingData FittingInfo = new FittingData();
            public List<double> Diameters = new List<double>();
            /// <summary>
            /// Length of the flex pipe's location curve, or -1 as a marker when the base element is
            /// not a FlexPipe.
            /// </summary>
            public double FlexLength
            {
                get
                {
                    FlexPipe flexPipe = this.base_element as FlexPipe;

                    if (flexPipe != null)
                    {
                        return ((LocationCurve)flexPipe.Location).Curve.Length;
                    }
                    return -1;
                }
            }
            /// <summary>
            /// Neighbours that ElementTypeUtils reports as sprinklers. They also appear in
            /// connected_elements, and Pathway.AddAllSprinklers reads this list.
            /// </summary>
            public List<Element> connected_sprinkler_elements = new List<Element>();
            /// <summary>
            /// Stores the element and builds all connection maps at once, so each new group walks
            /// the element's connectors.
            /// </summary>
            public ConnectedElementGroup(Element e)
            {
                this.base_element = e;
                build();
            }
            /// <summary>
            /// Gathers the ids of neighbours reached through connected End connectors, leaving out
            /// the connector whose Id equals skip. It then filters connected_elements by those ids,
            /// so the result keeps discovery order, and a neighbour joined twice is returned twice.
            /// Requires an End key in connector_map, or the indexer throws.
            /// </summary>
            public List<Element> GetEndElements(Connector skip = null)
            {
                HashSet<long> end_id = new HashSet<long>();
                foreach (int connectorIndex in this.connector_map[ConnectorType.End])
                {
                    if (skip != null && skip.Id == this.connectors[connectorIndex].Id)
                    {
                        continue;
                    }
                    if (this.connectors[connectorIndex].IsConnected)
                    {
                        // connector_to_next_connector_map is keyed by the connector's position,
                        // which is the same int taken from connector_map.
                        end_id.Add(GetElementId.getElementId(this.connector_to_next_connector_map[connectorIndex].Owner.Id));
                    }
                }
                return this.connected_elements.Where(e => end_id.Contains(GetElementId.getElementId(e.Id))).ToList();
            }
            /// <summary>
            /// Drops every neighbour reached through a connected connector of the given type and
            /// keeps the rest. With no connector of that type recorded, all neighbours are
            /// returned. Called with End, it yields the neighbours not reached through any End
            /// connector.
            /// </summary>
            public List<Element> GetElementsNotOfConnectorType(ConnectorType type)
            {
                HashSet<long> end_id = new HashSet<long>();
                if (this.connector_map.ContainsKey(type))
                {
                    foreach (int connectorIndex in this.connector_map[type])
                    {
                        if (this.connectors[connectorIndex].IsConnected)
                        {
                            end_id.Add(GetElementId.getElementId(this.connector_to_next_connector_map[connectorIndex].Owner.Id));
                        }
                    }
                }
                return this.connected_elements.Where(e => !end_id.Contains(GetElementId.getElementId(e.Id))).ToList();
            }
            /// <summary>
            /// Finds the End connector whose origin lies nearest the point, counting open ones too,
            /// and returns the element across it. If the nearest connector is open the result is
            /// null, even when another End connector is connected. Without an End key the indexer
            /// throws.
            /// </summary>
            public Element GetClosestEndElement(XYZ point)
            {
                int closest = -1;
                double closestDistance = double.MaxValue;
                foreach (int connectorIndex in this.connector_map[ConnectorType.End])
                {
                    double distance = this.connectors[connectorIndex].Origin.DistanceTo(point);
                    if (distance < closestDistance)
                    {
                        closest = connectorIndex;
                        closestDistance = distance;
                    }
                }
                if (closest >= 0 && this.connectors[closest].IsConnected)
                {
                    return this.connector_to_next_connector_map[closest].Owner;
                }
                return null;
            }
            /// <summary>
            /// Returns the element across an End connector that lies nearer point2 than point. If
            /// several qualify, the last in connector_map order wins; if none qualifies, or the
            /// chosen one is open, the result is null. For a pipe from x=0 to x=10 with point at
            /// x=2 and point2 at x=8, the connector at x=10 is chosen.
            /// </summary>
            public Element GetClosestEndElement(XYZ point, XYZ point2)
            {
                int closest = -1;
                foreach (int connectorIndex in this.connector_map[ConnectorType.End])
                {
                    double distFirst = this.connectors[connectorIndex].Origin.DistanceTo(point);
                    double distSecond = this.connectors[connectorIndex].Origin.DistanceTo(point2);
                    if (distFirst > distSecond)
                    {
                        closest = connectorIndex;
                    }
                }
                if (closest >= 0 && this.connectors[closest].IsConnected)
                {
                    return this.connector_to_next_connector_map[closest].Owner;
                }
                return null;
            }
            /// <summary>
            /// Long form of the base element's id, used as the key into Pathway.Resolved and into
            /// the element_*_map dictionaries.
            /// </summary>
            public long Id()
            {
                return GetElementId.getElementId(this.base_element.Id);
            }
            /// <summary>
            /// Reads four flag parameters for each of the outlets A to D, first on the instance and
            /// then on the family type. The type is consulted only when all four are absent on the
            /// instance. The base element must be a FamilyInstance for that fallback cast.
            /// </summary>
            public VikingOutletData GetOutletData()
            {
                VikingOutletData rtn = new VikingOutletData();
                List<String> outlets = new List<string>(new String[4] { "A", "B", "C", "D" });

                foreach(String outlet in outlets)
                {
                    Parameter pol = this.base_element.LookupParameter("Outlet " + outlet + " POL");
                    Parameter gol = this.base_element.LookupParameter("Outlet " + outlet + " GOL");
                    Parameter isp = this.base_element.LookupParameter("Outlet " + outlet + " ISP");
                    Parameter mechTee = this.base_element.LookupParameter("Outlet " + outlet + " MechTee");

                    // Instance and type flags are never combined; if any one of the four exists on
                    // the instance, the type is ignored for that outlet.
                    if (pol == null && gol == null && isp == null && mechTee == null)
                    {
                        FamilySymbol symbol = ((FamilyInstance)this.base_element).Symbol;
                        pol = symbol.LookupParameter("Outlet " + outlet + " POL");
                        gol = symbol.LookupParameter("Outlet " + outlet + " GOL");
                        isp = symbol.LookupParameter("Outlet " + outlet + " ISP");
                        mechTee = symbol.LookupParameter("Outlet " + outlet + " MechTee");

                        if(pol == null && gol == null && isp == null && mechTee == null)
                        {
                            // An outlet with no flag parameter on either the instance or the type
                            // is skipped, and its field stays NO_OUTLET.
                            continue;
                        }
                    }

                    // Each later check overwrites the earlier ones, so MechTee wins over ISP, ISP
                    // over GOL and GOL over POL. For example, POL=1 with ISP=1 gives ISP. An
                    // outlet whose parameters exist but are all zero ends as NOT_SET.
                    OutletTypes type = OutletTypes.NOT_SET;
                    if (pol != null && pol.AsInteger() > 0)
                    {
                        type = OutletTypes.POL;
                    }

                    if(gol != null && gol.AsInteger() > 0)
                    {
                        type = OutletTypes.GOL;
                    }

                    if(isp != null && isp.AsInteger() > 0)
                    {
                        type = OutletTypes.ISP;
                    }

                    if(mechTee != null && mechTee.AsInteger() > 0)
                    {
                        type = OutletTypes.MECHTEE;
                    }

					switch (outlet)
					{
						case "A":
							rtn.OutletA = type;
							break;
						case "B":
							rtn.OutletB = type;
							break;
						case "C":
							rtn.OutletC = type;
							break;
						case "D":
							rtn.OutletD = type;
							break;
					}
				}
                return rtn;
            }
            /// <summary>
            /// Direction of the pipe's location line. Returns null for any element ElementTypeUtils
            /// does not report as a pipe.
            /// </summary>
            public XYZ Direction()
            {
                if (this.IsPipe())
                {
                    Line line = ((LocationCurve)this.base_element.Location).Curve as Line;
                    return line.Direction;
                }
                return null;
            }
            /// <summary>
            /// The same location line that Direction reads, returned whole; null for anything that
            /// is not a pipe.
            /// </summary>
            public Line LocationCurve
            {
                get
                {
                    if (this.IsPipe())
                    {
                        Line line = ((Autodesk.Revit.DB.LocationCurve)this.base_element.Location).Curve as Line;
                        return line;
                    }
                    return null;
                }
            }
            public XYZ Origin { get { return LocationUtils.getElementOrigin(this.base_element); } }
            /// <summary>
            /// Compares the type's family name parameter with a fixed string, exactly and
            /// case-sensitively. The cast throws for elements that are not family instances.
            /// </summary>
            public bool IsViking
            {
                get
                {
                    return ((FamilyInstance)this.base_element).Symbol.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM).AsString() == "Viking";

                }
            }
            /// <summary>
            /// Maps the base element to a fitting category by testing ElementTypeUtils predicates
            /// in a fixed order; the first match wins, and an element matching none is reported as
            /// ADAPTER. The tee branch reads FittingInfo.Inlet, which SetDiameters fills, so
            /// SetDiameters should run before Type is read.
            /// </summary>
            public FabFittings.eFittings Type
            {
                get
                {
                    if (ElementTypeUtils.isPipe(this.base_element))
                    {
                        //Straight
                        return FabFittings.eFittings.STRAIGHT;
                    }
                    else if(ElementTypeUtils.isFlexPipe(this.base_element))
                    {
                        return FabFittings.eFittings.HOSE;
                    }
                    else if(ElementTypeUtils.isSprinkler(this.base_element))
                    {
                        return FabFittings.eFittings.SPRINKLER;
                    }
                    else if (ElementTypeUtils.isCap(this.base_element))
                    {
                        //Cap
                        return FabFittings.eFittings.CAP;
                    }
                    else if (ElementTypeUtils.isCross(this.base_element))
                    {
                        //Cross
                        return FabFittings.eFittings.CROSS;
                    }
                    else if (ElementTypeUtils.isElbow(this.base_element))
                    {
                        // ElbowAngle is already rounded to 0.1 degree, and each comparison below
                        // allows 0.1 degree either way.
                        double angle = this.ElbowAngle;
                        // A reducing elbow is only matched against 90 and 45, so a reducing
                        // 22.5-degree elbow falls through to IRR_ELBOW.
                        if (isReducingElbow())
                        {
                            if (Math.Abs(90 - angle) <= 0.1)
                            {
                                return FabFittings.eFittings.RED_90;
                            }
                            else if (Math.Abs(45 - angle) <= 0.1)
                            {
                                return FabFittings.eFittings.RED_45;
                            }
                        }
                        else
                        {
                            if (Math.Abs(90 - angle) <= 0.1)
                            {
                                return FabFittings.eFittings.ELBOW_90;
                            }
                            else if (Math.Abs(45 - angle) <= 0.1)
                            {
                                return FabFittings.eFittings.ELBOW_45;
                            }
                            else if (Math.Abs(22.5 - angle) <= 0.1)
                            {
                                return FabFittings.eFittings.ELBOW_225;
                            }
                            else if (Math.Abs(11.25 - angle) <= 0.1)
                            {
                                return FabFittings.eFittings.ELBOW_1125;
                            }
                        }

                        // Any elbow angle that matched none of the listed values, for example 30
                        // degrees, lands here.
                        return FabFittings.eFittings.IRR_ELBOW;
                    }
                    else if(ElementTypeUtils.isTap(this.base_element))
                    {
                        return FabFittings.eFittings.TAP;
                    }
                    else if (ElementTypeUtils.isTee(this.base_element))
                    {
                        //Tee
                        //Check mech tee.
                        if(this.FittingInfo.Inlet == DiameterData.D3)
                        {
                            // Inlet D3 arises in setD1Connector3 when the feed comes in at the
                            // unpaired end, and that is the condition that marks the tee as
                            // mechanical here.
                            return FabFittings.eFittings.MECH_TEE;
                        }
                        else if (isReducingTee())
                        {
                            //Check reducing tee.
                            return FabFittings.eFittings.RED_TEE;
                        }
                        // Reached by same-size tees, and by tees whose round End connectors do not
                        // number exactly three.
                        return FabFittings.eFittings.TEE;
                    }
                    else if (ElementTypeUtils.isFlange(this.base_element))
                    {
                        // isFlange is tested before isUnionOrFlange, so a flange reports FITTING
                        // rather than UNION_FLANGE.
                        return FabFittings.eFittings.FITTING;
                    }
                    else if(ElementTypeUtils.isUnionOrFlange(this.base_element))
                    {
                        return FabFittings.eFittings.UNION_FLANGE;
                    }
                    else if(ElementTypeUtils.isTransition(this.base_element))
                    {
                        return FabFittings.eFittings.TRANS_COUP;
                    }
                    return FabFittings.eFittings.ADAPTER;
                }
            }
            /// <summary>
            /// Display name, built by element kind: for a pipe, its type and segment joined by " -
            /// ", or the type alone when there is no segment; for a family instance, its family and
            /// type; otherwise the element's own name.
            /// </summary>
            public String Name()
            {
                if (IsPipe())
                {
                    Pipe pipe = this.base_element as Pipe;
                    if (pipe.PipeSegment == null)
                    {
                        return pipe.PipeType.Name;
                    }
                    return pipe.PipeType.Name + " - " + pipe.PipeSegment.Name;
                }
                else if (IsFamilyInstance())
                {
                    FamilyInstance fi = this.base_element as FamilyInstance;
                    return fi.Symbol.FamilyName + " - " + fi.Name;
                }
                return this.base_element.Name;
            }
            /// <summary>
            /// Pipe type name for pipes, family name for family instances, and the element name
            /// otherwise.
            /// </summary>
            public String FamilyName
            {
                get
                {
                    if (IsPipe())
                    {
                        Pipe pipe = this.base_element as Pipe;
                        return pipe.PipeType.Name;
                    }
                    else if (IsFamilyInstance())
                    {
                        FamilyInstance fi = this.base_element as FamilyInstance;
                        return fi.Symbol.FamilyName;
                    }
                    return this.base_element.Name;
                }
            }
            /// <summary>
            /// Segment name for pipes, or an empty string for a pipe with no segment. Type name for
            /// family instances, and the element name otherwise.
            /// </summary>
            public String TypeName
            {
                get
                {
                    if (IsPipe())
                    {
                        Pipe pipe = this.base_element as Pipe;
                        if (pipe.PipeSegment != null)
                        {
                            return pipe.PipeSegment.Name;
                        }
                    }
                    else if (IsFamilyInstance())
                    {
                        FamilyInstance fi = this.base_element as FamilyInstance;
                        return fi.Name;
                    }
                    else
                    {
                        return this.base_element.Name;
                    }
                    return "";
                }
            }
            /// <summary>
            /// Looks up a parameter named Part Number on the instance, then on its type. Any
            /// exception is swallowed, so a failure and an absent parameter both give an empty
            /// string.
            /// </summary>
            public String PartNumber
            {
                get
                {
                    try {
                        if (IsFamilyInstance())
                        {
                            FamilyInstance fi = this.base_element as FamilyInstance;
                            Parameter p = fi.LookupParameter("Part Number");
                            if (p != null)
                            {
                                return p.AsString();
                            }
                            else
                            {
                                p = fi.Symbol.LookupParameter("Part Number");
                                if (p != null)
                                {
                                    return p.AsString();
                                }
                            }
                        }
                    } catch { }
                    return "";
                }
            }
            /// <summary>
            /// Size text from the built-in calculated-size parameter; both diameter setters copy it
            /// into FittingInfo.Size.
            /// </summary>
            public String Size
            {
                get
                {
                    return this.base_element.get_Parameter(BuiltInParameter.RBS_CALCULATED_SIZE).AsString();
                }
            }
            /// <summary>
            /// Numeric diameter from the built-in pipe diameter parameter, in Revit's internal
            /// length units.
            /// </summary>
            public Double SizeValue
            {
                get
                {
                    return this.base_element.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();
                }
            }
            public bool IsPipe()
            {
                return ElementTypeUtils.isPipe(this.base_element);
            }
            public bool IsFlexPipe()
            {
                return ElementTypeUtils.isFlexPipe(this.base_element);
            }
            public bool IsPipeFittingOrAccessory()
            {
                return ElementTypeUtils.isPipeFitting(this.base_element) || ElementTypeUtils.isPipeAccessory(this.base_element);
            }
            public bool IsLikeCoupling()
            {
                return ElementTypeUtils.isUnionOrFlange(this.base_element) || ElementTypeUtils.isTransition(this.base_element);
            }
            /// <summary>
            /// Compares the exact runtime type name, so this is true only for elements whose
            /// runtime class is named FamilyInstance.
            /// </summary>
            public bool IsFamilyInstance()
            {
                return (this.base_element.GetType().Name == "FamilyInstance");
            }
            public bool IsTee()
            {
                return ElementTypeUtils.isTee(this.base_element);
            }
            public bool IsElbow()
            {
                return ElementTypeUtils.isElbow(this.base_element);
            }
            public bool IsCross()
            {
                return ElementTypeUtils.isCross(this.base_element);
            }
            public bool IsTap()
            {
                return ElementTypeUtils.isTap(this.base_element);
            }
            /// <summary>
            /// Walks the element's connectors once and records each usable one through
            /// addToConnectorMap. That fills connectors, connector_map and the diameter buckets.
            /// Connected joints also fill the neighbour maps and connected_elements.
            /// </summary>
            private void build()
            {
                ConnectorSetIterator connectorsIterator = ConnectorUtilities.getConnectorSetIterator(this.base_element, false);

                if (connectorsIterator != null)
                {
                    while (connectorsIterator.MoveNext())
                    {
                        Connector connector = connectorsIterator.Current as Connector;
                        // Connectors that checkIfLogicalConnector flags are not recorded at all,
                        // not even as open ends.
                        if (connector.IsConnected && !ConnectorUtilities.checkIfLogicalConnector(connector))
                        {
                            Connector next_connector = ConnectorUtilities.getNextConnector(connector);
                            // A connected connector with no partner from getNextConnector is
                            // dropped, so it counts toward neither connectors nor the diameter
                            // buckets.
                            if(next_connector == null)
                            {
                                continue;
                            }
                            // A partner owned by this same element would make the element its own
                            // neighbour, so it is skipped.
                            if (next_connector.Owner != null && next_connector.Owner.Id == this.base_element.Id)
                            {
                                continue;
                            }
                            // Both maps are keyed by the neighbour's id. A second joint to the
                            // same neighbour overwrites these entries, while connected_elements
                            // gains a second copy.
                            this.element_connector_map[GetElementId.getElementId(next_connector.Owner.Id)] = connector;
                            this.element_next_connector_map[GetElementId.getElementId(next_connector.Owner.Id)] = next_connector;
                            if (ElementTypeUtils.isSprinkler(next_connector.Owner))
                            {
                                this.connected_sprinkler_elements.Add(next_connector.Owner);
                            }
                            this.connected_elements.Add(next_connector.Owner);
                            addToConnectorMap(connector, next_connector);
                        }
                        else if(!connector.IsConnected && connector.ConnectorType == ConnectorType.End)
                        {
                            // Open End connectors are kept with a null partner, so
                            // GetClosestEndElement and the diameter logic still see every end.
                            // Open connectors of other types are ignored.
                            addToConnectorMap(connector, null);
                        }
                    }
                }
            }
            /// <summary>
            /// Appends the connector and indexes it. The two map writes read connectors.Count
            /// before the Add, so that count is the new connector's index. Moving the Add earlier
            /// would shift every stored index by one.
            /// </summary>
            private void addToConnectorMap(Connector c, Connector nc)
            {
                if (!this.connector_map.ContainsKey(c.ConnectorType))
                {
                    this.connector_map[c.ConnectorType] = new List<int>();
                }
                this.addToConnectorDiameters(c);
                this.connector_to_next_connector_map[this.connectors.Count] = nc;
                this.connector_map[c.ConnectorType].Add(this.connectors.Count);
                this.connectors.Add(c);
            }
            /// <summary>
            /// Only round End connectors are counted and bucketed. The bucket key is the diameter
            /// rounded to four decimals, while the stored connector keeps its exact radius.
            /// </summary>
            private void addToConnectorDiameters(Connector c)
            {
                if (c.Shape != ConnectorProfileType.Round || c.ConnectorType != ConnectorType.End)
                {
                    return;
                }
                this.valid_end_connector_count++;
                double key = Math.Round(c.Radius * 2, 4);

                if (!this.end_connector_diameters.ContainsKey(key))
                {
                    this.end_connector_diameters.Add(key, new List<Connector>());
                }

                this.end_connector_diameters[key].Add(c);
            }
            /// <summary>
            /// True when there are exactly two round ends in at least two diameter buckets. For
            /// example, ends of 0.1667 and 0.125 give two buckets, so the elbow counts as reducing.
            /// </summary>
            private bool isReducingElbow()
            {
                if((this.valid_end_connector_count == 2) && (this.end_connector_diameters.Count > 1))
                {
                    return true;
                }
                return false;
            }
            /// <summary>
            /// True when there are exactly three round ends spread over more than one bucket, for
            /// example two run ends of 0.1667 and a branch of 0.0833.
            /// </summary>
            private bool isReducingTee()
            {
                if((this.valid_end_connector_count == 3) && (this.end_connector_diameters.Count > 1))
                {
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Turns the angle between the two End connectors' Z axes into a bend angle. Axes 90
            /// degrees apart give |180 - 90| = 90, axes 135 degrees apart give 45, and opposite
            /// axes give 0. Non-elbows, and elbows without exactly two End connectors, return 0.0.
            /// </summary>
            public double ElbowAngle
            {
                get
                {
                    if (this.IsElbow() && this.connector_map.ContainsKey(ConnectorType.End) && this.connector_map[ConnectorType.End].Count == 2)
                    {
						Connector firstConnection = this.connectors[this.connector_map[ConnectorType.End][0]];
						Connector secondConnection = this.connectors[this.connector_map[ConnectorType.End][1]];
						// AngleTo gives radians between 0 and pi, so after conversion the bend
						// angle falls between 0 and 180 degrees.
						double angle = firstConnection.CoordinateSystem.BasisZ.AngleTo(secondConnection.CoordinateSystem.BasisZ);

						angle = angle * 180 / Math.PI;

						return Math.Round(Math.Abs(180 - angle), 1);
					}
                    return 0.0;
                }
            }
            /// <summary>
            /// Returns the first round End connector, in connector_map order, that is not c, is not
            /// in used, and for which connectorDirectionDiffers reports false. The diameter setters
            /// use it to pair ends into D1/D2 and D3/D4. Returns null when there is no such
            /// connector or no End key.
            /// </summary>
            private Connector getAlignedEndConnector(Connector c, HashSet<int> used = null)
            {
                Connector aligned = null;
                if (this.connector_map.ContainsKey(ConnectorType.End))
                {
                    foreach (int connectorIndex in this.connector_map[ConnectorType.End])
                    {
                        Connector cc = this.connectors[connectorIndex];
                        if (c.Id == cc.Id || cc.Shape != ConnectorProfileType.Round)
                        {
                            continue;
                        }
                        if (used != null && used.Contains(cc.Id))
                        {
                            continue;
                        }
                        if (!ConnectorUtilities.connectorDirectionDiffers(c, cc))
                        {
                            return cc;
                        }
                    }
                }
                return aligned;
            }
            /// <summary>
            /// Places c and its aligned partner as D1 and D2, marks whichever matches inlet as the
            /// inlet, and adds both ids to used. With three round ends and no partner, c is placed
            /// as D3 instead.
            /// </summary>
            private void trySetD1Data(Connector c, Connector inlet, HashSet<int> used)
            {
                Connector aligned = getAlignedEndConnector(c, used);
                if (aligned != null || this.valid_end_connector_count == 2)
                {
                    this.FittingInfo.Diameters[DiameterData.D1] = (c.Radius * 2);
                    if (c.Id == inlet.Id)
                    {
                        this.FittingInfo.Inlet = DiameterData.D1;
                    }
                    used.Add(c.Id);

                    this.FittingInfo.Diameters[DiameterData.D2] = (aligned.Radius * 2);
                    if (aligned.Id == inlet.Id)
                    {
                        this.FittingInfo.Inlet = DiameterData.D2;
                    }
                    used.Add(aligned.Id);
                }
                else if (aligned == null && this.valid_end_connector_count == 3)
                {
                    this.FittingInfo.Diameters[DiameterData.D3] = (c.Radius * 2);
                    if (c.Id == inlet.Id)
                    {
                        this.FittingInfo.Inlet = DiameterData.D3;
                    }
                    used.Add(c.Id);
                }
            }
            /// <summary>
            /// Copies the vector into the FittingXYZ kept as the fitting orientation; each call
            /// replaces the previous value.
            /// </summary>
            private void setFittingXYZ(XYZ set)
            {
                this.FittingInfo.Orientation = new FittingXYZ(set.X, set.Y, set.Z);
            }
            /// <summary>
            /// Assigns diameters for a two-ended fitting, largest bucket first. With two sizes, the
            /// larger end becomes D1 and the smaller D2; the inlet end sets Inlet and the other end
            /// supplies the orientation. For example, ends of 0.1667 and 0.125 with the inlet at
            /// 0.125 give D1 0.1667 with orientation from that end, then D2 0.125 with Inlet D2.
            /// </summary>
            private void setD1Connector2(Connector inlet)
            {
                // Reverse on the ascending SortedDictionary yields buckets from the largest
                // diameter down.
                foreach (KeyValuePair<double, List<Connector>> pair in this.end_connector_diameters.Reverse())
                {
                    foreach (Connector c in pair.Value)
                    {
                        if (pair.Value.Count == 1)
                        {
                            DiameterData correct_diameter = DiameterData.D1;
                            // The second end knows it goes to D2 only because D1 is already
                            // filled, so Diameters must not hold D1 before this call.
                            if (this.FittingInfo.Diameters.ContainsKey(correct_diameter))
                            {
                                correct_diameter = DiameterData.D2;
                            }
                            this.FittingInfo.Diameters[correct_diameter] = (c.Radius * 2);

                            if (inlet != null && c.Id == inlet.Id)
                            {
                                this.FittingInfo.Inlet = correct_diameter;
                            }
                            else
                            {
                                this.setFittingXYZ(c.CoordinateSystem.BasisZ);
                                this.FittingInfo.OrientationLocation = correct_diameter;
                            }
                        }
                        else if (pair.Value.Count == 2)
                        {
                            // Same-size ends share one bucket. With a known inlet, the non-inlet
                            // end fills both D1 and D2, sets Inlet to D1 and gives the
                            // orientation; the inlet end itself is passed over.
                            if (inlet != null && c.Id != inlet.Id)
                            {
                                this.FittingInfo.Inlet = DiameterData.D1;
                                this.FittingInfo.Diameters[DiameterData.D1] = (c.Radius * 2);
                                this.FittingInfo.Diameters[DiameterData.D2] = (c.Radius * 2);
                                this.setFittingXYZ(c.CoordinateSystem.BasisZ);
                                this.FittingInfo.OrientationLocation = DiameterData.D2;
                            }
                            else if(inlet == null)
                            {
                                // Without an inlet, the first end in the bucket is used, and the
                                // break keeps the second end from overwriting the orientation.
                                this.FittingInfo.Inlet = DiameterData.D1;
                                this.FittingInfo.Diameters[DiameterData.D1] = (c.Radius * 2);
                                this.FittingInfo.Diameters[DiameterData.D2] = (c.Radius * 2);
                                this.setFittingXYZ(c.CoordinateSystem.BasisZ);
                                this.FittingInfo.OrientationLocation = DiameterData.D2;
                                break;
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Assigns diameters for a three-ended fitting, largest bucket first. An unused end
            /// with an aligned partner forms the D1/D2 pair, and the first end with no partner
            /// becomes D3. For example, take run ends of 0.1667 and a 0.0833 branch fed at the
            /// branch, with getAlignedEndConnector pairing the run ends. The run pair fills D1, D2
            /// and the orientation, and the branch then fills D3 with Inlet D3, which Type reports
            /// as MECH_TEE.
            /// </summary>
            private void setD1Connector3(Connector inlet)
            {
                HashSet<int> used = new HashSet<int>();

                foreach (KeyValuePair<double, List<Connector>> pair in this.end_connector_diameters.Reverse())
                {
                    foreach (Connector c in pair.Value)
                    {
                        if (!used.Contains(c.Id))
                        {
                            Connector aligned = this.getAlignedEndConnector(c, used);
                            // An end with no partner becomes D3 only while D3 is empty. A second
                            // unpaired end is left unassigned and is not added to used.
                            if (aligned == null && !this.FittingInfo.Diameters.ContainsKey(DiameterData.D3))
                            {
                                this.FittingInfo.Diameters[DiameterData.D3] = (c.Radius * 2);

                                used.Add(c.Id);

                                if (inlet != null && c.Id == inlet.Id)
                                {
                                    this.FittingInfo.Inlet = DiameterData.D3;
                                    this.FittingInfo.Inlet = DiameterData.D3;
                                }
                                else
                                {
                                    this.setFittingXYZ(c.CoordinateSystem.BasisZ);
                                    this.FittingInfo.OrientationLocation = DiameterData.D3;
                                }
                            }
                            else if (aligned != null)
                            {
                                this.FittingInfo.Diameters[DiameterData.D1] = (c.Radius * 2);
                                this.FittingInfo.Diameters[DiameterData.D2] = (aligned.Radius * 2);
                                used.Add(c.Id);
                                used.Add(aligned.Id);

                                if (inlet != null && c.Id == inlet.Id)
                                {
                                    this.FittingInfo.Inlet = DiameterData.D1;
                                }
                                else if (inlet != null && aligned.Id == inlet.Id)
                                {
                                    // When the inlet is the partner end, radii equal within
                                    // 0.000001 still make D1 the inlet; only a strictly smaller
                                    // partner makes it D2.
                                    if (aligned.Radius >= c.Radius - 0.000001)
                                    {
                                        this.FittingInfo.Inlet = DiameterData.D1;
                                    }
                                    else
                                    {
                                        this.FittingInfo.Inlet = DiameterData.D2;
                                    }
                                }
                                else
                                {
                                    this.setFittingXYZ(c.CoordinateSystem.BasisZ);
                                    this.FittingInfo.OrientationLocation = DiameterData.D1;
                                }
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Assigns diameters for a four-ended fitting as two aligned pairs, largest bucket
            /// first. The first pair found fills D1 and D2, and the second fills D3 and D4. Ends
            /// with no aligned partner are left out. Inlet and orientation follow the same rules as
            /// in setD1Connector3, applied to whichever pair is being written.
            /// </summary>
            private void setD1Connector4(Connector inlet)
            {
                HashSet<int> used = new HashSet<int>();

				foreach (KeyValuePair<double, List<Connector>> pair in this.end_connector_diameters.Reverse())
                {
                    foreach (Connector c in pair.Value)
                    {
                        if (!used.Contains(c.Id))
                        {
                            Connector aligned = this.getAlignedEndConnector(c, used);

                            if (aligned != null)
                            {
                                DiameterData one = DiameterData.D1;
								DiameterData two = DiameterData.D2;

								// A filled D1 is the only signal that the first pair is done and
								// this pair goes to D3 and D4.
								if (this.FittingInfo.Diameters.ContainsKey(DiameterData.D1))
                                {
                                    one = DiameterData.D3;
									two = DiameterData.D4;
								}

                                this.FittingInfo.Diameters[one] = (c.Radius * 2);
                                this.FittingInfo.Diameters[two] = (aligned.Radius * 2);
                                if (inlet != null && c.Id == inlet.Id)
                                {
                                    this.FittingInfo.Inlet = one;
                                }
                                else if (inlet != null && aligned.Id == inlet.Id)
                                {
                                    if (aligned.Radius >= c.Radius - 0.000001)
                                    {
                                        this.FittingInfo.Inlet = one;
                                    }
                                    else
                                    {
                                        this.FittingInfo.Inlet = two;
                                    }
                                }
                                else
                                {
                                    this.setFittingXYZ(c.CoordinateSystem.BasisZ);
                                    this.FittingInfo.OrientationLocation = one;
                                }

                                used.Add(c.Id);
                                used.Add(aligned.Id);
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Fills FittingInfo without choosing an inlet: End connectors are numbered 1 to 4 in
            /// recorded order, and addDiameter stores the round ones under that number. Pipes,
            /// elements that are neither pipes nor family instances, and family instances that are
            /// not pipe fittings or accessories are left untouched.
            /// </summary>
            public void SetSimpleDiameters()
            {
                if (this.IsPipe())
                {
                    return;
                }
                else if (this.IsFamilyInstance())
                {
                    if (!this.IsPipeFittingOrAccessory())
                    {
                        return;
                    }

                    this.FittingInfo.Size = this.Size;
                    if (this.IsElbow())
                    {
                        this.FittingInfo.ElbowAngle = this.ElbowAngle;
                    }

                    if(!this.connector_map.ContainsKey(ConnectorType.End))
                    {
                        return;
                    }

                    // The counter advances for every End connector, round or not. So a non-round
                    // second end leaves D2 empty, and a fifth end is ignored by addDiameter.
                    int d = 1;
                    foreach(int connectorIndex in this.connector_map[ConnectorType.End])
                    {
                        addDiameter(this.connectors[connectorIndex], d);
                        d++;
                    }
                }
            }
            /// <summary>
            /// Picks the inlet from the element visited just before this one, then hands off to the
            /// setter that matches the number of round ends. The inlet is the connector that
            /// element_connector_map gives for lastElement. If lastElement is null or is not a
            /// neighbour, there is no inlet, and the setters take the orientation from the ends
            /// instead.
            /// </summary>
            public void SetDiameters(ConnectedElementGroup lastElement)
            {
                if (this.IsElbow())
                {
                    this.FittingInfo.ElbowAngle = this.ElbowAngle;
                }

                // This check comes after the elbow angle is stored, so an elbow with no round ends
                // still gets its angle but no size or diameters.
                if (this.valid_end_connector_count > 4 || this.valid_end_connector_count == 0)
                {
                    //Not going to resolve fittings with more than 4.
                    return;
                }

                this.FittingInfo.Size = Size;
                Connector last = null;

                if (lastElement != null && this.element_connector_map.ContainsKey(lastElement.Id()))
                {
                    last = this.element_connector_map[lastElement.Id()];
                }

                // With a single round end there is nothing to orient. Without an inlet, the only
                // bucket's diameter is stored; otherwise the connector facing lastElement supplies
                // D1 and becomes the inlet.
                if (this.valid_end_connector_count == 1)
                {
                    if(last == null)
                    {
                        // First() picks the smallest bucket. With one round end there is only one
                        // bucket, so this is that end's diameter.
                        this.FittingInfo.Diameters[DiameterData.D1] = this.end_connector_diameters.First().Value.First().Radius * 2;
                        return;
                    }
                    this.FittingInfo.Diameters[DiameterData.D1] = last.Radius * 2;
                    this.FittingInfo.Inlet = DiameterData.D1;
                    return;
                }
                else if (this.valid_end_connector_count == 2)
                {
                    this.setD1Connector2(last);
                }
                else if (this.valid_end_connector_count == 3)
                {
                    this.setD1Connector3(last);
                }
                else
                {
                    this.setD1Connector4(last);
                }
            }
            /// <summary>
            /// Casts the 1-based position directly to DiameterData, so the mapping depends on that
            /// enum's underlying values. Positions outside 1 to 4 and non-round connectors are
            /// ignored.
            /// </summary>
            private void addDiameter(Connector c, int diameterIndex)
            {
                if (c.Shape == ConnectorProfileType.Round && diameterIndex >= 1 && diameterIndex <= 4)
                {
                    this.FittingInfo.Diameters[(DiameterData)diameterIndex] = c.Radius * 2;
                }
            }
            public bool IsSprinkler()
            {
                return ElementTypeUtils.isSprinkler(this.base_element);
            }
        }
        /// <summary>
        /// Output of the two pipe-reaching walkers. ConnectedIds lists the pipes reached,
        /// ConsumedIds maps each of them to the non-pipe element ids walked on the way, and
        /// NonPipeConsumed holds walks that reached no pipe.
        /// </summary>
        public class ConsumedPipe
        {
            public List<long> ConnectedIds = new List<long>();
            public Dictionary<long, List<long>> ConsumedIds = new Dictionary<long, List<long>>();
            public List<List<long>> NonPipeConsumed = new List<List<long>>();
        }
        /// <summary>
        /// Ordered path of element ids over a shared cache of groups. Path and contained belong to
        /// each copy, while Resolved and Claimed are the same objects in every copy made by
        /// CopyWithElement.
        /// </summary>
        public class Pathway
        {
            public bool FakeTeeInlet = false;
            public XYZ PickDirection;
            public Dictionary<long, ConnectedElementGroup> Resolved;
            public List<long> Path = new List<long>();
            public List<long> Claimed = new List<long>();
            public int Color;
            /// <summary>
            /// Ids that are on Path or in Claimed for this copy; Contains checks against it.
            /// </summary>
            protected Dictionary<long, bool> contained = new Dictionary<long, bool>();
            /// <summary>
            /// Groups found by TryResolveOrphanedStartElements beyond the first element. They are
            /// added even when that walk later stops early.
            /// </summary>
            public List<ConnectedElementGroup> StartElements = new List<ConnectedElementGroup>();
            /// <summary>
            /// Groups kept alongside the path: sprinklers from AddAllSprinklers and, when
            /// requested, the start-side fittings resolved by TryResolveOrphanedStartElements.
            /// </summary>
            public List<ConnectedElementGroup> ExtraConnectedElements = new List<ConnectedElementGroup>();

            public int Count
            {
                get
                {
                    return this.Path.Count;
                }
            }

            /// <summary>
            /// Null for an empty path; otherwise the cached group for the first id.
            /// </summary>
            public ConnectedElementGroup First
            {
                get
                {
                    if(this.Count == 0)
                    {
                        return null;
                    }
                    return this.Resolved[this.Path.First()];
                }
            }

            /// <summary>
            /// Looks up the group for the i-th path id; an index out of range throws from the list.
            /// </summary>
            public ConnectedElementGroup this[int i]
            {
                get
                {
                    return this.Resolved[this.Path[i]];
                }
            }

            public Pathway(Dictionary<long, ConnectedElementGroup> resolved)
            {
                this.Resolved = resolved;
            }
            /// <summary>
            /// Uses the given collections as they are, without copying them; CopyWithElement
            /// decides which ones are duplicated.
            /// </summary>
            private Pathway(List<long> existingPath, Dictionary<long, bool> contained, Dictionary<long, ConnectedElementGroup> resolved, List<long> claimed)
            {
                this.Path = existingPath;
                this.contained = contained;
                this.Resolved = resolved;
                this.Claimed = claimed;
            }
            /// <summary>
            /// Branches the path: Path and contained are copied so each branch can grow on its own,
            /// and then e is appended. Of the public settings only PickDirection is carried over,
            /// so Color, FakeTeeInlet, StartElements and ExtraConnectedElements start fresh.
            /// </summary>
            public Pathway CopyWithElement(Element e)
            {
                Pathway p = new Pathway(
                    this.Path.ToList(),
                    this.contained.ToDictionary(entry => entry.Key, entry => entry.Value),
                    this.Resolved,
                    this.Claimed
                )
                {
                    PickDirection = this.PickDirection
                };
                p.Add(e);
                return p;
            }
            /// <summary>
            /// Walks breadth-first from the last path element's neighbours. Anything already in
            /// Resolved is skipped, including elements cached by other candidate paths during
            /// getPathBetween. Pipes and avoided ids are cached and stop the walk there. Other
            /// elements join Path, except taps and elements next to something claimed, which go to
            /// Claimed.
            /// </summary>
            public void ResolveEndConnection(HashSet<long> avoid)
            {
                /*
                 * There are times when we have multiple flows from
                 * an endpoint that are dead ends, for example when one
                 * of them is a tap. Either way, avoid is passed on
                 * and we continue until we reach another pipe or endpoint.
                 * This permits us to get "omni-directional" sprinklers
                 * on branch lines.
                 */
                List<Element> connected = this.Resolved[this.Path.Last()].connected_elements;
                // Holds the ids of neighbours of claimed elements; reaching one of them claims it
                // too, so the claim spreads outward. For example, from a pipe to a tap to a
                // sprinkler: the tap is claimed, the sprinkler's id enters backup, and the
                // sprinkler is claimed in the next round.
                HashSet<long> backup = new HashSet<long>();

				while (connected.Count > 0)
                {
                    List<Element> newconnected = new List<Element>();
                    foreach (Element e in connected)
                    {
						long eid = GetElementId.getElementId(e.Id);
						if (this.Resolved.ContainsKey(eid))
                        {
                            continue;
                        }
                        // Caching happens before the pipe and avoid checks, so those elements
                        // count as seen and are never examined again in later rounds.
                        this.Resolved[eid] = new ConnectedElementGroup(e);
                        if (this.Resolved[eid].IsPipe())
                        {
                            continue;
                        }
                        if (avoid.Contains(eid))
                        {
                            continue;
                        }

                        if (this.Resolved[eid].IsTap() || backup.Contains(eid))
                        {
                            //Don't add. But do the rest...
                            this.AddClaimed(e);
                            IEnumerable<long> eids = this.Resolved[eid].connected_elements.Select(element=>GetElementId.getElementId(element.Id));
                            backup.UnionWith(eids);
                        }
                        else
                        {
                            this.Add(e);
                        }

                        // Neighbours of both path and claimed elements are expanded; the loop ends
                        // when a round produces nothing to expand.
                        newconnected.AddRange(this.Resolved[eid].connected_elements);
                    }
                    connected = newconnected;
                }
            }
            public long Last()
            {
                return this.Path.Last();
            }
            /// <summary>
            /// Groups in path order; claimed elements are not included.
            /// </summary>
            public List<ConnectedElementGroup> Elements()
            {
                List<ConnectedElementGroup> elements = new List<ConnectedElementGroup>();
                foreach(long id in this.Path)
                {
                    elements.Add(this.Resolved[id]);
                }
                return elements;
            }
            /// <summary>
            /// Appends the id to Path, reusing the cached group when the id is already resolved. It
            /// does not check whether the id is already on the path.
            /// </summary>
            public virtual void Add(Element e)
            {
                long id = GetElementId.getElementId(e.Id);
                if (!this.Resolved.ContainsKey(id))
                {
                    this.Resolved[id] = new ConnectedElementGroup(e);
                }
                this.Path.Add(id);
                this.contained[id] = true;
            }
            /// <summary>
            /// Records the element in Claimed instead of Path, but still marks it in contained so
            /// that Contains reports it as taken on this branch.
            /// </summary>
            public void AddClaimed(Element e)
            {
                long id = GetElementId.getElementId(e.Id);
                if (!this.Resolved.ContainsKey(id))
                {
                    this.Resolved[id] = new ConnectedElementGroup(e);
                }
                this.Claimed.Add(id);
                this.contained[id] = true;
            }
            public bool Contains(Element e)
            {
                return this.contained.ContainsKey(GetElementId.getElementId(e.Id));
            }
            /// <summary>
            /// Walks outward from the first path element's End neighbours, except the second path
            /// element, collecting non-pipe fittings behind the start. Meeting a pipe, or an
            /// element with more than two End connectors, ends the method at once without touching
            /// ExtraConnectedElements. Only a walk that runs out on its own copies its results
            /// there, and only when useExtraConnectedElements is set.
            /// </summary>
            public void TryResolveOrphanedStartElements(bool useExtraConnectedElements = true)
            {
                // A second path element is needed to tell which neighbour of the first lies along
                // the path.
                if(this.First == null || this.Path.Count <= 1)
                {
                    return;
                }

                List<ConnectedElementGroup> resolved = new List<ConnectedElementGroup>();
                List<Element> toCheck = this.First.GetEndElements()
                    .Where(e => GetElementId.getElementId(e.Id) != this.Path[1]).ToList();
                // Visited set for this walk only, seeded with the first element so the walk cannot
                // turn back into it.
                HashSet<long> used = new HashSet<long>();

                used.Add(this.First.Id());

                while (toCheck.Count > 0)
                {
                    List<Element> next = new List<Element>();
                    foreach (Element eTest in toCheck)
                    {
                        // These groups are new and are not stored in Resolved, so this walk leaves
                        // the path's cache unchanged.
                        ConnectedElementGroup e = new ConnectedElementGroup(eTest);
                        if (used.Contains(e.Id()))
                        {
                            continue;
                        }
                        used.Add(e.Id());

                        if (e.IsPipe())
                        {
                            return;
                        }
                        else
                        {
                            // Elements without any End connector are neither recorded nor
                            // expanded.
                            if (e.connector_map.ContainsKey(ConnectorType.End))
                            {
                                // The element is added to StartElements before the End-count
                                // check, so one that triggers the early return is still listed.
                                this.StartElements.Add(e);
                                if (e.connector_map[ConnectorType.End].Count > 2)
                                {
                                    //Get out...
                                    return;
                                }
                                resolved.Add(e);

                                // Only End neighbours are expanded, so elements joined through
                                // other connector types are not followed.
                                next.AddRange(e.GetEndElements());
                            }
                        }
                    }

                    toCheck = next;
                }

                if (useExtraConnectedElements)
                {
                    this.ExtraConnectedElements.AddRange(resolved);
                }
            }

            /// <summary>
            /// Builds a new group for every sprinkler next to any path element and appends it to
            /// ExtraConnectedElements; neighbours of claimed elements are not scanned.
            /// </summary>
            internal void AddAllSprinklers()
            {
                foreach(long i in this.Path)
                {
                    ConnectedElementGroup g = this.Resolved[i];
                    foreach(Element e in g.connected_sprinkler_elements)
                    {
                        this.ExtraConnectedElements.Add(new ConnectedElementGroup(e));
                    }
                }
            }
        }
        /// <summary>
        /// NO_OUTLET is 0, the default value of an unset field. NOT_SET marks an outlet whose flag
        /// parameters exist but none of them is positive.
        /// </summary>
        public enum OutletTypes
        {
            NO_OUTLET = 0,
            NOT_SET = 1,
            POL = 2,
            GOL = 3,
            ISP = 4,
            MECHTEE = 5
        }
        /// <summary>
        /// Breadth-first flood through the AllRefs of every connector, returning each Pipe reached
        /// in discovery order, starting with the given pipe. Only family instances and pipes have
        /// their connectors followed; other elements reached are marked found but not passed
        /// through.
        /// </summary>
        public static List<Pipe> getAllConnectedPipes(Pipe pipe)
        {
            List<Element> start = new List<Element>();
            List<Pipe> pipes = new List<Pipe>();
            List<ElementId> found = new List<ElementId> { };
            start.Add(pipe);

            while (start.Count > 0)
            {
                List<Element> next = new List<Element>();
                foreach (Element e in start)
                {
                    // An element can be queued more than once in a single round; this check turns
                    // the later copies into no-ops.
                    if(found.Contains(e.Id))
                    {
                        continue;
                    }
                    found.Add(e.Id);

                    ConnectorSetIterator csi;
                    // Family instances are matched by exact runtime type name, and their
                    // connectors are read through the MEPModel connector manager.
                    if(e.GetType().Name == "FamilyInstance")
                    {
                        FamilyInstance fi = e as FamilyInstance;
                        csi = fi.MEPModel.ConnectorManager.Connectors.ForwardIterator();
                    }
                    else if(ElementTypeUtils.isPipe(e))
                    {
                        Pipe p = e as Pipe;
                        pipes.Add(p);
                        csi = p.ConnectorManager.Connectors.ForwardIterator();
                    }
                    else
                    {
                        continue;
                    }

                    while (csi.MoveNext())
                    {
                        Connector c = csi.Current as Connector;
                        ConnectorSetIterator csi_ref = c.AllRefs.ForwardIterator();
                        while(csi_ref.MoveNext())
                        {
                            Connector cc = csi_ref.Current as Connector;
                            if(found.Contains(cc.Owner.Id))
                            {
                                continue;
                            }
                            next.Add(cc.Owner);
                        }
                    }
                }
                start = next;
            }

            return pipes;
        }
        /// <summary>
        /// The same flood as getAllConnectedPipes, but it also passes through flex pipes and
        /// returns every element reached, keyed by long id. Elements whose connectors are not
        /// followed are still included.
        /// </summary>
        public static Dictionary<long, Element> getAllConnectedElementsDict(Element element)
        {
            List<Element> start = new List<Element>();
            Dictionary<long, Element> connected = new Dictionary<long, Element>();
            List<long> found = new List<long> { };
            start.Add(element);

            while (start.Count > 0)
            {
                List<Element> next = new List<Element>();
                foreach (Element e in start)
                {
                    long id = GetElementId.getElementId(e.Id);
                    if (found.Contains(id))
                    {
                        continue;
                    }
                    found.Add(id);
                    connected[id] = e;

                    ConnectorSetIterator csi;
                    if (e.GetType().Name == "FamilyInstance")
                    {
                        FamilyInstance fi = e as FamilyInstance;
                        csi = fi.MEPModel.ConnectorManager.Connectors.ForwardIterator();
                    }
                    else if (ElementTypeUtils.isPipe(e))
                    {
                        Pipe p = e as Pipe;
                        csi = p.ConnectorManager.Connectors.ForwardIterator();
                    }
                    else if (ElementTypeUtils.isFlexPipe(e))
                    {
                        FlexPipe fp = e as FlexPipe;
                        csi = fp.ConnectorManager.Connectors.ForwardIterator();
                    }
                    else
                    {
                        continue;
                    }

                    while (csi.MoveNext())
                    {
                        Connector c = csi.Current as Connector;
                        ConnectorSetIterator csi_ref = c.AllRefs.ForwardIterator();
                        while (csi_ref.MoveNext())
                        {
                            Connector cc = csi_ref.Current as Connector;
                            long otherId = GetElementId.getElementId(cc.Owner.Id);
                            if (found.Contains(otherId))
                            {
                                continue;
                            }
                            next.Add(cc.Owner);
                        }
                    }
                }
                start = next;
            }

            return connected;
        }
        /// <summary>
        /// Scans the connectors of from, and the references of each, for the first connector owned
        /// by to, and returns that pair; returns null when no such reference exists.
        /// </summary>
        public static ConnectorPair getConnectorBetween(Element from, Element to)
        {
            ConnectorPair pair = new ConnectorPair();

            ConnectorSetIterator start = ConnectorUtilities.getConnectorSetIterator(from, false);
            while(start.MoveNext())
            {
                Connector one = start.Current as Connector;
                ConnectorSetIterator others = one.AllRefs.ForwardIterator();

                while(others.MoveNext())
                {
                    Connector two = others.Current as Connector;
                    // The first match in iteration order is returned, even if the two elements
                    // meet at more than one joint.
                    if(two.Owner.Id == to.Id)
                    {
                        pair.FromConnector = one;
                        pair.ToConnector = two;
                        return pair;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// List form of the flood. Unlike the dictionary version it does not follow flex pipe
        /// connectors, though a flex pipe that is reached is still listed.
        /// </summary>
        public static List<Element> getAllConnectedElements(Element element)
        {
            List<Element> start = new List<Element>();
            List<Element> connected = new List<Element>();
            List<ElementId> found = new List<ElementId> { };
            start.Add(element);

            while (start.Count > 0)
            {
                List<Element> next = new List<Element>();
                foreach (Element e in start)
                {
                    if (found.Contains(e.Id))
                    {
                        continue;
                    }
                    found.Add(e.Id);
                    connected.Add(e);

                    ConnectorSetIterator csi;
                    if (e.GetType().Name == "FamilyInstance")
                    {
                        FamilyInstance fi = e as FamilyInstance;
                        csi = fi.MEPModel.ConnectorManager.Connectors.ForwardIterator();
                    }
                    else if (ElementTypeUtils.isPipe(e))
                    {
                        Pipe p = e as Pipe;
                        csi = p.ConnectorManager.Connectors.ForwardIterator();
                    }
                    else
                    {
                        continue;
                    }

                    while (csi.MoveNext())
                    {
                        Connector c = csi.Current as Connector;
                        ConnectorSetIterator csi_ref = c.AllRefs.ForwardIterator();
                        while (csi_ref.MoveNext())
                        {
                            Connector cc = csi_ref.Current as Connector;
                            if (found.Contains(cc.Owner.Id))
                            {
                                continue;
                            }
                            next.Add(cc.Owner);
                        }
                    }
                }
                start = next;
            }

            return connected;
        }
        /// <summary>
        /// Collects connected family instances that share the starting instance's family name, the
        /// start included. Traversal crosses every element through getNextConnector whatever its
        /// family, so matching instances separated by other fittings or pipes are still found. A
        /// start that is not a FamilyInstance gives an empty list.
        /// </summary>
        public static List<Element> getAllConnectedOfFamily(Element element)
        {
            List<Element> start = new List<Element>();
            List<Element> connected = new List<Element>();
            List<ElementId> found = new List<ElementId> { };

            FamilyInstance first = element as FamilyInstance;
            if (first == null)
            {
                return connected;
            }
            start.Add(element);
            String mainFamilyName = first.Symbol.FamilyName;

            while (start.Count > 0)
            {
                List<Element> next = new List<Element>();
                foreach (Element e in start)
                {
                    if (found.Contains(e.Id))
                    {
                        continue;
                    }
                    found.Add(e.Id);

                    FamilyInstance fi = e as FamilyInstance;
                    if (fi != null)
                    {
                        if (fi.Symbol.FamilyName == mainFamilyName)
                        {
                            connected.Add(e);
                        }
                    }

                    foreach (Connector c in ConnectorUtilities.getAllConnectedElementConnectors(e, null))
                    {
                        Connector otherConnector = ConnectorUtilities.getNextConnector(c);
                        if (otherConnector != null)
                        {
                            next.Add(otherConnector.Owner);
                        }
                    }
                }
                start = next;
            }

            return connected;
        }
        /// <summary>
        /// Handles both picks landing on the same pipe. The path starts with that pipe, follows the
        /// connected End connector nearer the second pick, and ResolveEndConnection continues from
        /// there. For a pipe from x=0 to x=10 with picks at x=2 then x=8, the end at x=10 is
        /// followed; if that end is open, the path holds only the pipe.
        /// </summary>
        public static Pathway resolveSinglePipe(PickUtils.PointPickElement from, PickUtils.PointPickElement to, HashSet<long> avoid)
        {
            Dictionary<long, ConnectedElementGroup> resolved = new Dictionary<long, ConnectedElementGroup>();
            Pipe pfrom = from.element as Pipe;
            long pid = GetElementId.getElementId(pfrom.Id);
            resolved[pid] = new ConnectedElementGroup(pfrom);
            Pathway path = new Pathway(resolved);
            path.PickDirection = (to.pick_point - from.pick_point).Normalize();

            path.Add(pfrom);
            Connector parentPipeConnection = null;

            foreach(int i in resolved[pid].connector_map[ConnectorType.End])
            {
                Connector connector = resolved[pid].connectors[i];
                if (connector.IsConnected)
                {
                    double distFrom = connector.Origin.DistanceTo(from.pick_point);
                    double distTo = connector.Origin.DistanceTo(to.pick_point);
                    // Each match overwrites the previous one, so if several connected ends lie
                    // nearer the second pick, the last in connector_map order wins.
                    if (distFrom > distTo)
                    {
                        parentPipeConnection = resolved[pid].connector_to_next_connector_map[i];
                    }
                }
            }

            if (parentPipeConnection != null)
            {
                path.Add(parentPipeConnection.Owner);
                //Add endpoints of the destination pipe.
                path.ResolveEndConnection(avoid);
            }
            return path;
        }
        /// <summary>
        /// For each End neighbour of from, except the one across skip, walks breadth-first through
        /// non-pipe elements until it reaches pipes. Each pipe reached is recorded with the
        /// non-pipe ids walked on the way.
        /// </summary>
        public static ConsumedPipe getPathsToPipes(Element from, Connector skip)
        {
            ConsumedPipe consumed = new ConsumedPipe();
            ConnectedElementGroup start = new ConnectedElementGroup(from);
            // found is shared by all start neighbours, so an element reached from one neighbour is
            // not walked again from the next.
            HashSet<long> found = new HashSet<long> { GetElementId.getElementId(from.Id) };

            foreach (Element next in start.GetEndElements(skip))
            {
                // One list per start neighbour. Every pipe found from that neighbour maps to this
                // same list object, which keeps growing, so each ConsumedIds entry ends up listing
                // all non-pipes walked from that neighbour.
                List<long> connectingPath = new List<long>();
                List<Element> tCheck = new List<Element> { next };

                bool foundPipe = false;

                while (tCheck.Count > 0)
                {
                    List<Element> tNext = new List<Element>();

                    foreach (Element eTest in tCheck)
                    {
                        long rid = GetElementId.getElementId(eTest.Id);
                        if (found.Contains(rid))
                        {
                            continue;
                        }
                        found.Add(rid);

                        ConnectedElementGroup cg = new ConnectedElementGroup(eTest);
                        // A pipe ends the walk on its branch: it is recorded, but its neighbours
                        // are not queued.
                        if(cg.IsPipe())
                        {
                            consumed.ConnectedIds.Add(rid);
                            consumed.ConsumedIds[rid] = connectingPath;
                            foundPipe = true;
                        }
                        else
                        {
                            connectingPath.Add(rid);

                            tNext.AddRange(cg.connected_elements);
                        }
                    }
                    tCheck = tNext;
                }

                // A start neighbour whose walk met no pipe records its consumed non-pipes here
                // instead. If that neighbour was already found from an earlier one, the recorded
                // list is empty.
                if(!foundPipe)
                {
                    consumed.NonPipeConsumed.Add(connectingPath);
                }
            }
            return consumed;
        }

        /// <summary>
        /// Works like getPathsToPipes, but starts from the neighbours of check that are not reached
        /// through End connectors. The shared resolved dictionary serves as the visited set and
        /// gains a group for each new element. Walks that reach no pipe are not reported, and
        /// neighbours already in resolved are not walked.
        /// </summary>
        public static ConsumedPipe getConnectedPipeIds(ConnectedElementGroup check, Dictionary<long, ConnectedElementGroup> resolved)
        {
            ConsumedPipe consumed = new ConsumedPipe();

            foreach (Element end in check.GetElementsNotOfConnectorType(ConnectorType.End))
            {
                List<long> connectingPath = new List<long>();
                List<Element> tCheck = new List<Element> { end };

                while (tCheck.Count > 0)
                {
                    List<Element> tNext = new List<Element>();

                    foreach (Element eTest in tCheck)
                    {
                        long rid = GetElementId.getElementId(eTest.Id);
                        if (resolved.ContainsKey(rid))
                        {
                            continue;
                        }
                        resolved[rid] = new ConnectedElementGroup(eTest);
                        if (resolved[rid].IsPipe())
                        {
                            consumed.ConnectedIds.Add(rid);
                            consumed.ConsumedIds[rid] = connectingPath;
                        }
                        else
                        {
                            connectingPath.Add(rid);

                            tNext.AddRange(resolved[rid].connected_elements);
                        }
                    }
                    tCheck = tNext;
                }
            }
            return consumed;
        }

        /// <summary>
        /// Returns the cached group for e, building and storing it on the first request.
        /// </summary>
        public static ConnectedElementGroup getCEG(Element e, Dictionary<long, ConnectedElementGroup> resolved)
        {
            long eid = GetElementId.getElementId(e.Id);
            if (!resolved.ContainsKey(eid))
            {
                resolved[eid] = new ConnectedElementGroup(e);
            }
            return resolved[eid];
        }
        /// <summary>
        /// Breadth-first search over whole candidate paths between two picked pipes. Each round
        /// extends every path by each neighbour of its last element that is not already on it,
        /// avoided, or a stop id. The first extension that lands on the target pipe is finished
        /// with ResolveEndConnection and AddAllSprinklers and returned. Returns null once no
        /// candidates remain.
        /// </summary>
        public static Pathway getPathBetween(PickUtils.PointPickElement from, PickUtils.PointPickElement to, HashSet<long> avoid, HashSet<long> stop)
        {
            List<Pathway> paths = new List<Pathway>();
            Dictionary<long, ConnectedElementGroup> resolved = new Dictionary<long, ConnectedElementGroup>();
            Pipe pfrom = from.element as Pipe;
            Pipe pto = to.element as Pipe;

            long pfromid = GetElementId.getElementId(pfrom.Id);
            long ptoid = GetElementId.getElementId(pto.Id);

            resolved[pfromid] = new ConnectedElementGroup(pfrom);
            XYZ direction = (to.pick_point - from.pick_point).Normalize();

            // When both picks are on one pipe no search is needed; resolveSinglePipe builds its
            // own path and cache.
            if (pfromid == ptoid)
            {
                return resolveSinglePipe(from, to, avoid);
            }
            
            // Seeds one two-element path for each neighbour of the start pipe; the target check
            // happens only while extending, in the loop below.
            foreach (Element e in resolved[pfromid].connected_elements)
            {
                long eid = GetElementId.getElementId(e.Id);

                if(avoid.Contains(eid))
                {
                    continue;
                }
                if(stop.Contains(eid))
                {
                    continue;
                }
                Pathway p = new Pathway(resolved);
                p.PickDirection = direction;
                p.Add(pfrom);
                p.Add(e);
                paths.Add(p);
            }

            while (paths.Count > 0)
            {
                List<Pathway> nextPath = new List<Pathway>();
                foreach (Pathway p in paths)
                {
                    long lastId = p.Last();
                    foreach (Element e in resolved[lastId].connected_elements)
                    {
                        long eid = GetElementId.getElementId(e.Id);
                        // Refusing elements already on this candidate path keeps the search from
                        // looping around closed rings of pipe.
                        if (p.Contains(e))
                        {
                            continue;
                        }

                        if (avoid.Contains(eid))
                        {
                            continue;
                        }
                        if (stop.Contains(eid))
                        {
                            continue;
                        }
                        // The copy is made before the target check, so the returned path ends with
                        // the target pipe itself.
                        Pathway copy = p.CopyWithElement(e);

                        if (e.Id == pto.Id)
                        {
                            copy.ResolveEndConnection(avoid);
                            copy.AddAllSprinklers();
                            return copy;
                        }
                        nextPath.Add(copy);
                    }
                }
                paths = nextPath;
            }
            return null;
        }

        /// <summary>
        /// Breadth-first from connector c. Each step crosses to the partner from getNextConnector,
        /// then to every connector getAllConnectedElementConnectors gives for the partner's owner.
        /// Returns the first Pipe owner reached. The owner of c is marked found before its partner
        /// is examined, so c's own element is never returned. Null when no pipe is reachable.
        /// </summary>
        public static Pipe getFirstConnectedPipe(Connector c)
        {
            List<Connector> currents = new List<Connector> { c };
            List<ElementId> found = new List<ElementId>();
            Pipe p = null;
            while (currents.Count() > 0)
            {
                List<Connector> next = new List<Connector> { };
                foreach (Connector nextC in currents)
                {
                    found.Add(nextC.Owner.Id);
                    Connector otherConnector = ConnectorUtilities.getNextConnector(nextC);
                    if (otherConnector != null)
                    {
                        if (found.Contains(otherConnector.Owner.Id))
                        {
                            continue;
                        }
                        if (ElementTypeUtils.isPipe(otherConnector.Owner))
                        {
                            return otherConnector.Owner as Pipe;
                        }
                        next.AddRange(ConnectorUtilities.getAllConnectedElementConnectors(otherConnector.Owner, null));
                    }
                }
                currents = next;
            }
            return p;
        }

        /// <summary>
        /// Diameters of every round End connector in iterator order, duplicates kept; empty when no
        /// connector set is returned.
        /// </summary>
        public static List<double> getFittingDimensions(Element e)
        {
            List<double> dims = new List<double>();

            ConnectorSetIterator cSetIter = ConnectorUtilities.getConnectorSetIterator(e, false);
            if (cSetIter != null)
            {
                while (cSetIter.MoveNext())
                {
                    Connector c = cSetIter.Current as Connector;
                    if (c.ConnectorType == ConnectorType.End && c.Shape == ConnectorProfileType.Round)
                    {
                        //This excludes sprinklers, for now...
                        dims.Add(c.Radius * 2);
                    }
                }
            }
            return dims;
        }

        /// <summary>
        /// Diameter of the first End connector, in iterator order, that checkIfLogicalConnector
        /// does not flag; 0.0 when there is none or no connector set is returned. Only one end is
        /// read, so for a fitting with ends of different sizes the result is whichever end the
        /// iterator yields first.
        /// </summary>
        public static double getPipeDiameters(Element element)
        {
            ConnectorSetIterator cSetIter = ConnectorUtilities.getConnectorSetIterator(element, false);
            if (cSetIter != null)
            {
                while (cSetIter.MoveNext())
                {
                    Connector c = cSetIter.Current as Connector;
                    if (!ConnectorUtilities.checkIfLogicalConnector(c) && c.ConnectorType == ConnectorType.End)
                    {
                        return c.Radius * 2;
                    }
                }
            }
            return 0.0;
        }
    }
}
