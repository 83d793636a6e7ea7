/*
 * Breaks a traced piping network into sections. Each section is a run from a start element to an
 * end element and carries its length, elevation change, diameter, pipe type, fittings and
 * sprinklers. A Section is built from a connector, and Process walks forward one element at a time
 * through connector sets. The run ends at a branching outlet, a tap, a sprinkler, an element
 * already traced, or wherever validPassthru refuses to continue. Downstream runs are not walked
 * here; they are queued as new Section objects in next_sections, resolved_sections or
 * reserved_sections. Shared sets and dictionaries on PipeTraceData (seen elements, split pipes,
 * cached locations and split_by links) persist across every Section instance, so the order in
 * which sections are processed changes the outcome.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using System.Linq;
using static BelsaVia.Fittings;
using FenmeRia;
using static FenmeRia.ConnectorUtilities;
using static FenmeRia.PipeUtils;

namespace RevitTraceUtils
{
    /// <summary>
    /// Most state is public and mutable because sibling Section objects write into each other:
    /// split methods fill fields of the sections they create, and split_fitting handling appends to
    /// the fittings of other sections.
    /// </summary>
    public class Section
    {
        /// <summary>
        /// Both ends must be set for Valid to be true. start_elementId, end_elementId, Identifier
        /// and ReverseIdentifier dereference them, so reading those before both ends are assigned
        /// throws a NullReferenceException.
        /// </summary>
        public Element start_element;
        public Element end_element;
        /// <summary>
        /// Labels are either empty or "SPK" followed by spk_count + 1, for example "SPK1" for the
        /// first sprinkler found. A segment that ends at a sprinkler passes its end_label on as the
        /// next segment's start_label.
        /// </summary>
        public string start_label;
        public string end_label;
        public Connector start_connector;
        /// <summary>
        /// Set by setLengthAndElevation as a straight-line distance rounded to two decimals, or by
        /// the split methods as a difference of distances along the pipe. The value -1 marks a
        /// section with no measurable run, such as a lone end cap or an end whose location could
        /// not be resolved.
        /// </summary>
        public double length;
        public double start_elevation;
        public double end_elevation;
        public double start_adjustment;
        public double elevation_change;
        /// <summary>
        /// Revit stores lengths in feet, so radius * 2 * 12 gives inches; for example, radius
        /// 0.0625 gives 1.5. Every diameter comparison in this class is made in inches with a
        /// 0.0001 tolerance.
        /// </summary>
        public double diameter { get { return radius * 2 * 12; } }
        public double radius;
        /// <summary>
        /// Direction of travel for the section. It is taken from the pipe direction when one is
        /// known; setLengthAndElevation fills it with the normalized start-to-end vector only while
        /// it is still null.
        /// </summary>
        public XYZ xyz;
        /// <summary>
        /// Holds a Reducing fitting met after a pipe has been passed; processEndElement then ends
        /// the section at that fitting instead of at the last element reached.
        /// </summary>
        public Element last_significant_element;
        public string pipe_component_gid { get; set; } = "";
        public string pipe_fittings_gids { get; set; } = "";
        public string flex { get; set; } = "";
        
        public PipeType pipe_type = null;
        public string pipe_type_string = "Unknown";
        /// <summary>
        /// Ids this section claimed in the global seen set, plus seen ids it was allowed to pass
        /// through because last_tap_pipe is set.
        /// </summary>
        public List<long> seen_ids_local = new List<long>();
        public List<Fitting> fittings;
        public List<Element> contained_elements;
        public List<Element> sprinklers;
        public bool last_tap_pipe = false;
        /// <summary>
        /// Rebuilt on every getConnectedTaps call. It holds the non-tap elements attached to the
        /// pipe's Curve connectors, so the split methods must call getConnectedTaps before they
        /// read it.
        /// </summary>
        private Dictionary<Connector, Connector> inline_items;
        /// <summary>
        /// Connector set of the element the trace is currently on. It starts from the constructor's
        /// connector, and Process advances it through getNextProcess; a null value ends Process.
        /// </summary>
        private ConnectionSet current_process;
        /// <summary>
        /// Sections whose tracing has not started yet and that still need their own Process call,
        /// such as branches off taps, tee outlets and the tail past the last tap.
        /// </summary>
        public List<Section> next_sections;
        /// <summary>
        /// Segments that are already complete, with length, elevations and ends set directly by a
        /// split method; they are not meant to be walked again.
        /// </summary>
        public List<Section> resolved_sections;
        /// <summary>
        /// Id of the tapped pipe a section was cut from, set on every section produced by the
        /// tap-inlet split methods.
        /// </summary>
        public ElementId reserve_id;
        /// <summary>
        /// Sections built when this section entered a pipe through a tap: either one per pipe end,
        /// or a near-side and a far-side section.
        /// </summary>
        public List<Section> reserved_sections;
        public int spk_count = 0;
        /// <summary>
        /// Set on first_pipe or second_pipe when no element is connected beyond that end of the
        /// tapped pipe, so that side has no real run.
        /// </summary>
        public bool placeholder = false;
        /// <summary>
        /// Becomes true once the trace has crossed a pipe. It changes how validPassthru treats the
        /// following elements and whether a Reducing fitting is kept as last_significant_element.
        /// </summary>
        private bool passed_pipe = false;
        public bool dispose_section = false;
        public bool is_flex = false;
        public long start_elementId { get { return start_element.Id.getElementId(); } }
        public long end_elementId { get { return end_element.Id.getElementId(); } }
        /// <summary>
        /// False once AddToContainedElements meets an element in PipeTraceData.stop_elements, even
        /// when both ends are set.
        /// </summary>
        public bool Valid { get { return start_element != null && end_element != null && !dispose_section; } }
        /// <summary>
        /// A fitting recorded against this section at a split or reducer. When this section later
        /// needs the split fitting on its own side, the stored one moves to every section listed in
        /// PipeTraceData.split_by for it.
        /// </summary>
        public Fitting split_fitting = null;
        /// <summary>
        /// With start id 101 and end id 205, Identifier is "101-205" and ReverseIdentifier is
        /// "205-101", so a run can be matched against one traced in the opposite direction.
        /// </summary>
        public string Identifier { get { return $"{start_elementId}-{end_elementId}"; } }
        public string ReverseIdentifier { get { return $"{end_elementId}-{start_elementId}"; } }

        /// <summary>
        /// Any negative radius, including the default -1, means the connector's own radius is used.
        /// Every list is created empty here, so later code can add to them without null checks.
        /// </summary>
        public Section(Connector connector, double radius = -1) 
        {
            start_connector = connector;
            if (radius < 0)
            {
                this.radius = connector.Radius;
            }
            else
            {
                this.radius = radius;
            }
            next_sections = new List<Section>();
            resolved_sections = new List<Section>();
            contained_elements = new List<Element>();
            reserved_sections = new List<Section>();
            fittings = new List<Fitting>();
            sprinklers = new List<Element>();
            placeholder = false;
            
            // The connector set is built for the connector's owner as seen from this connector.
            // Process starts from it, and the split methods read its inlet, connector_map and
            // all_end_connectors.
            current_process = ConnectorUtilities.getCustomConnectorSet(connector.Owner, connector);
            
            if (connector.Owner.isPipe())
            {
                Pipe pipe = (Pipe)connector.Owner;
                pipe_type = pipe.PipeType;
                if (pipe.PipeSegment == null)
                {
                    pipe_type_string = pipe.PipeType.Name;
                }
                else
                {
                    pipe_type_string = $"{pipe.PipeType.Name} - {pipe.PipeSegment.Name}";
                }
                // xyz is set here only when the starting element is a pipe; other starts get a
                // direction later from checkSeenElement, the split methods or
                // setLengthAndElevation.
                xyz = PipeUtils.GetContiguousPipeDirection(connector, pipe);
            }
            else
            {
                pipe_type = null;
            }
        }
        /// <summary>
        /// Sorts whatever is attached along the pipe's Curve connectors into two maps keyed by the
        /// pipe-side connector. Taps go into the returned map, and every other connected element
        /// goes into the inline_items field. Curve connectors with nothing attached are skipped.
        /// </summary>
        private Dictionary<Connector, Connector> getConnectedTaps()
        {
            inline_items = new Dictionary<Connector, Connector>();
            Dictionary<Connector, Connector> connected_taps = new Dictionary<Connector, Connector>();

            // The Curve entry is indexed without a ContainsKey check. Process reaches the callers
            // only after confirming that connector_map holds Curve, except simpleTapInletSplit,
            // which does not call this method.
            foreach (int ind in current_process.connector_map[ConnectorType.Curve])
            {
                Connector end_connector = current_process.connectors[ind];
                Connector next_connector = ConnectorUtilities.getNextConnector(end_connector);
                if (next_connector != null)
                {
                    if (next_connector.Owner.isTap())
                    {
                        connected_taps.Add(end_connector, next_connector);
                    }
                    else
                    {
                        inline_items.Add(end_connector, next_connector);
                    }
                }
            }

            return connected_taps;
        }
        /// <summary>
        /// Finds the elevation for an inlet's element, caching it in PipeTraceData.elevation_map
        /// under the element id. It tries the element's cached value first, then the cached value
        /// of the element on the other side of the inlet, then a fitting's location point, then the
        /// connector origin shifted by zdi_diff, and finally the bare connector origin.
        /// </summary>
        private double getElevation(Connector inlet)
        {
            ElementId id = inlet.Owner.Id;
            Connector next_connector = getNextConnector(inlet);

            if (PipeTraceData.elevation_map.ContainsKey(id))
            {
                return PipeTraceData.elevation_map[id];
            }
            else if (next_connector != null)
            {
                ElementId id2 = next_connector.Owner.Id;
                if (PipeTraceData.elevation_map.ContainsKey(id2))
                {
                    return PipeTraceData.elevation_map[id2];
                }
            }
            if (inlet.Owner.isPipeFitting())
            {
                LocationPoint location = (LocationPoint)inlet.Owner.Location;
                PipeTraceData.elevation_map[id] = location.Point.Z;
                return location.Point.Z;
            }

            ConnectorDistance diff = ConnectorUtilities.getAnyConnectorDistance(inlet, true);
            // A non-zero vertical offset from getAnyConnectorDistance is added to the origin; for
            // example, origin Z 10.0 and zdi_diff -0.5 give 9.5. A zero offset falls through to
            // the plain origin.
            if (Math.Abs(diff.zdi_diff) > 0)
            {
                double elevation = inlet.Origin.Z + diff.zdi_diff;
                PipeTraceData.elevation_map[id] = elevation;
                return elevation;
            }
            PipeTraceData.elevation_map[id] = inlet.Origin.Z;
            return inlet.Origin.Z;
        }
        /// <summary>
        /// An element listed in PipeTraceData.stop_elements is not recorded; instead the whole
        /// section is flagged for disposal, which makes Valid false.
        /// </summary>
        public void AddToContainedElements(Element e)
        {
            long e_id = GetElementId.getElementId(e.Id);
            if (PipeTraceData.stop_elements.Contains(e_id))
            {
                dispose_section = true;
                return;
            }
            contained_elements.Add(e);
        }
        /// <summary>
        /// Handles a section that reached a pipe through a tap when that pipe also carries other
        /// taps or inline items. This section ends at the tap. The first time the pipe is met, its
        /// taps and inline items are split by which side of the entry point they lie on, and each
        /// side becomes a chain of resolved segments plus a trailing reserved section.
        /// </summary>
        private void complexTapInletSplit()
        {
            //takes care if the section started on a tap, and the receiving pipe is tapped again on the same pipe downstream 
            Connector prev_connector = getNextConnector(current_process.inlet);
            // With nothing on the other side of the inlet, there is no tap to end on, so the
            // method leaves every field unchanged.
            if (prev_connector == null) { return; }
            end_element = prev_connector.Owner;
            setLengthAndElevation();
            // Removes the pipe from the global seen set so that the sections created from it can
            // pass through the same pipe again.
            PipeTraceData.seen_elements.Remove(GetElementId.getElementId(current_process.owner.Id));
            bool split = false;

            // If another trace has already split this pipe, only the tee fitting for this section
            // is decided; the segments from the earlier split are not rebuilt.
            if (PipeTraceData.processed_taps_global.Contains(GetElementId.getElementId(current_process.owner.Id)))
            {
                //pipe has been split before, and we need to split by already split locations
                if (current_process.type == SystemComponent.Main)
                {
                    // On a main, the pipe's full diameter is compared with this section's. For
                    // example, a 1 inch section entering a 2.5 inch main sets split, and the
                    // Tee_Butt fitting is then charged to this section.
                    if (this.diameter < ((Pipe)current_process.owner).Diameter * 12 - 0.0001)
                    {
                        split = true;
                    }
                }
                else
                {
                    // For other pipe types, only End connectors with a connected element count,
                    // and any one of them larger than this section is enough to set split.
                    if (current_process.connector_map.ContainsKey(ConnectorType.End))
                    {
                        foreach (int ind in current_process.connector_map[ConnectorType.End])
                        {
                            Connector end_connector = current_process.connectors[ind];
                            if (getNextConnector(end_connector) != null)
                            {
                                if (this.diameter < end_connector.Radius * 2 * 12 - 0.0001)
                                {
                                    split = true;
                                }
                            }
                        }
                    }
                }
                // When split is set and this section was recorded as a branch, its earlier
                // split_fitting moves to the sections it branched beside, and this section then
                // takes the tee at the tap.
                if (split)
                {
                    if (PipeTraceData.split_by.ContainsKey(this))
                    {
                        if (split_fitting != null)
                        {
                            fittings.Remove(split_fitting);
                            foreach (Section s in PipeTraceData.split_by[this])
                            {
                                s.fittings.Add(split_fitting);
                            }
                        }
                    }
                    fittings.Add(new Fitting(prev_connector.Owner, SystemComponent.Tee_Butt));
                }
                return;
            }

            // The pipe id is recorded before any segment is built, so a later entry through
            // another tap on the same pipe takes the early-return path above.
            PipeTraceData.processed_taps_global.Add(current_process.owner.Id.getElementId());
            Dictionary<Connector, Connector> connected_taps = getConnectedTaps();
            var original_pipe_attributes = new PipeUtils.PipeAttributes((Pipe)current_process.owner);
            double pipe_origin_dist = original_pipe_attributes.pipe_origin.DistanceTo(current_process.inlet.Origin);
            Connector farthest_connector = null;
            Connector closest_connector = null;
            // With one end connector, it is treated as closest or farthest by which pipe end it is
            // nearer to. With two, the one nearer pipe_origin is closest; for example, distances 2
            // and 8 make c1 closest and c2 farthest. With none, both stay null and both sides
            // become placeholders.
            if (current_process.all_end_connectors.Count > 0)
            {
                if (current_process.all_end_connectors.Count == 1)
                {
                    Connector a_c = current_process.all_end_connectors[0];

                    double d1 = original_pipe_attributes.pipe_origin.DistanceTo(a_c.Origin);
                    double d2 = original_pipe_attributes.pipe_end.DistanceTo(a_c.Origin);
                    if (d1 < d2)
                    {
                        closest_connector = a_c;
                    }
                    else
                    {
                        farthest_connector = a_c;
                    }
                }
                else
                {
                    Connector c1 = current_process.all_end_connectors[0];
                    Connector c2 = current_process.all_end_connectors[1];

                    double d1 = original_pipe_attributes.pipe_origin.DistanceTo(c1.Origin);
                    double d2 = original_pipe_attributes.pipe_origin.DistanceTo(c2.Origin);
                    if (d1 < d2)
                    {
                        closest_connector = c1;
                        farthest_connector = c2;
                    }
                    else
                    {
                        farthest_connector = c1;
                        closest_connector = c2;
                    }
                }
            }

            // An end with nothing beyond it falls back to the pipe inlet, so the two starting
            // Sections always have a connector to build from.
            Connector closest_pipe_connector = getNextConnector(closest_connector);
            Connector farthest_pipe_connector = getNextConnector(farthest_connector);
            if (closest_pipe_connector == null)
            {
                closest_pipe_connector = current_process.inlet;
            }
            if (farthest_pipe_connector == null)
            {
                farthest_pipe_connector = current_process.inlet;
            }

            //create two new sections
            Dictionary<Connector, double> near_inline_dists = new Dictionary<Connector, double>();
            Dictionary<Connector, double> far_inline_dists = new Dictionary<Connector, double>();
            Dictionary<Connector, double> near_tap_dists = new Dictionary<Connector, double>();
            Dictionary<Connector, double> far_tap_dists = new Dictionary<Connector, double>();
            foreach (KeyValuePair<Connector, Connector> kvp in connected_taps)
            {
                // A tap or inline item is near when it is closer to pipe_origin than the entry
                // point. For example, with the entry 10 from the origin, a tap 4 from the origin
                // is near and one 15 from the origin is far. Distances used for ordering are
                // measured along the pipe from the inlet.
                bool near = original_pipe_attributes.pipe_origin.DistanceTo(kvp.Key.Origin) < pipe_origin_dist;
                double dist = ConnectorUtilities.getDefiniteConnectorDistance(kvp.Key, current_process.inlet);
                if (near)
                {
                    near_tap_dists[kvp.Key] = dist;
                }
                else
                {
                    far_tap_dists[kvp.Key] = dist;
                }
            }
            foreach (KeyValuePair<Connector, Connector> kvp in inline_items)
            {
                bool near = original_pipe_attributes.pipe_origin.DistanceTo(kvp.Key.Origin) < pipe_origin_dist;
                double dist = ConnectorUtilities.getDefiniteConnectorDistance(kvp.Key, current_process.inlet);
                if (near)
                {
                    near_inline_dists[kvp.Key] = dist;
                }
                else
                {
                    far_inline_dists[kvp.Key] = dist;
                }
            }
            // Each side is ordered by distance from the inlet, so segments are chained outward
            // from the entry tap in both directions.
            var ordered_near_nodes = near_tap_dists.OrderBy(entry => entry.Value);
            var ordered_far_nodes = far_tap_dists.OrderBy(entry => entry.Value);
            var updated_ordered_far_nodes = far_inline_dists.OrderBy(entry => entry.Value);
            var updated_ordered_near_nodes = near_inline_dists.OrderBy(entry => entry.Value);
            Connector i_connector = getNextConnector(current_process.inlet);
            // first_pipe covers the side toward pipe_origin and second_pipe the side toward
            // pipe_end; both begin at the entry tap's element and record the pipe id in
            // reserve_id.
            Section first_pipe = new Section(closest_pipe_connector);
            Section second_pipe = new Section(farthest_pipe_connector);
            first_pipe.start_element = i_connector.Owner;
            second_pipe.start_element = i_connector.Owner;
            Element first_parser = i_connector.Owner;
            first_pipe.reserve_id = current_process.owner.Id;
            second_pipe.reserve_id = current_process.owner.Id;

            //first pipe
            double prev_len = 0;
            string prev_end_label = "";
            Connector prev_con = prev_connector;
            // The starting elevation comes from the entry tap's real location rather than the
            // connector origin.
            double prev_elevation = GetRealTapLocation(prev_connector.Owner).Z;
            bool added_tap = false;
            bool added_end_cap = false;
            Pipe original_pipe = (Pipe)current_process.owner;
            Section reservee = null;

            // Builds one resolved segment per near tap, each running from the previous tap (or the
            // entry) to this tap. Each segment's end element becomes the next segment's start
            // element through first_parser.
            foreach (KeyValuePair<Connector, double> kvp in ordered_near_nodes)
            {
                Section p = new Section(prev_con, original_pipe_attributes.radius);
                // When the previous tap opened a branch, the segment that continues past it is
                // added to that branch's split_by list.
                if (reservee != null)
                {
                    PipeTraceData.split_by[reservee].Add(p);
                }
                // Only the first segment on this side can receive the Tee_Butt for the entry tap,
                // and only if this section is not narrower than the pipe; otherwise split is set
                // and the tee stays with this section.
                if (!added_tap)
                {
                    added_tap = true;

                    //determine if the size of the split pipe is smaller than the tap size
                    if (this.diameter < original_pipe.Diameter * 12 - 0.0001)
                    {
                        split = true;
                    }
                    else
                    {
                        Fitting tap_pipe = new Fitting(prev_connector.Owner, SystemComponent.Tee_Butt);
                        p.fittings.Add(tap_pipe);
                    }
                }

                foreach (KeyValuePair<Connector, double> kvp2 in updated_ordered_near_nodes)
                {
                    // Inline items lying strictly between the previous and current tap distances
                    // belong to this segment; an item at exactly a tap distance is skipped.
                    if(kvp2.Value > prev_len && kvp2.Value < kvp.Value)
                    {
                        p.AddToContainedElements(kvp2.Key.Owner);
                        Fitting f = new Fitting(kvp2.Key.Owner, SystemComponent.None);
                        p.fittings.Add(f);
                    }
                }

                // Segment length is the gap between consecutive distances from the inlet; for
                // example, taps at 3 and 7 give segments of 3 and 4.
                p.length = kvp.Value - prev_len;
                p.start_elevation = prev_elevation;
                p.start_label = prev_end_label;
                p.end_elevation = kvp.Key.Origin.Z;
                p.elevation_change = kvp.Key.Origin.Z - prev_elevation;
                p.start_element = first_parser;
                p.end_element = connected_taps[kvp.Key].Owner;
                first_parser = p.end_element;

                p.xyz = GetContiguousPipeDirection(current_process.inlet, kvp.Key.Origin);

                p.pipe_type = original_pipe.PipeType;
                if (original_pipe.PipeSegment == null)
                {
                    p.pipe_type_string = original_pipe.PipeType.Name;
                }
                else
                {
                    p.pipe_type_string = $"{original_pipe.PipeType.Name} - {original_pipe.PipeSegment.Name}";
                }


                first_pipe.resolved_sections.Add(p);
                prev_con = kvp.Key;

                ConnectionSet tap_connection_set = ConnectorUtilities.getCustomConnectorSet(connected_taps[kvp.Key].Owner, connected_taps[kvp.Key]);
                bool sprinkler_tap = false;
                Connector other_connector = null;
                // A tap whose own connector set has exactly one connector, with a sprinkler
                // attached to it, is treated as a sprinkler head. The segment then ends at the
                // sprinkler and takes the next SPK label.
                if (tap_connection_set.connectors.Count == 1)
                {
                    other_connector = getNextConnector(tap_connection_set.connectors[0]);
                    if (other_connector != null)
                    {
                        sprinkler_tap = other_connector.Owner.isSprinkler();
                    }
                }
                if (sprinkler_tap)
                {
                    p.end_label = "SPK" + (spk_count + 1).ToString();
                    spk_count++;
                    p.end_element = other_connector.Owner;
                    first_parser = other_connector.Owner;
                    if (!this.sprinklers.Contains(other_connector.Owner))
                    {
                        this.sprinklers.Add(other_connector.Owner);
                    }
                    prev_end_label = p.end_label;
                }
                else
                {
                    // Any other tap opens a branch, queued in first_pipe.next_sections. Its
                    // split_by list starts with the segment that ends at this tap.
                    Section section = new Section(connected_taps[kvp.Key]);
                    section.start_element = connected_taps[kvp.Key].Owner;
                    reservee = section;
                    PipeTraceData.split_by[section] = new List<Section>() { p };
                    section.length += original_pipe_attributes.radius;
                    prev_end_label = "";
                    first_pipe.next_sections.Add(section);
                }

                prev_len = kvp.Value;
                prev_elevation = kvp.Key.Origin.Z;
            }

            // The trailing run from the last near tap to the closest pipe end exists only if
            // something is connected beyond that end; otherwise first_pipe is only a placeholder.
            if (closest_connector != null)
            {
                Connector next = ConnectorUtilities.getNextConnector(closest_connector);
                if (next != null)
                {
                    first_pipe.start_connector = prev_con;
                    first_pipe.start_element = first_parser;
                    if (reservee != null)
                    {
                        PipeTraceData.split_by[reservee].Add(first_pipe);
                    }
                    double last_dist = ConnectorUtilities.getDefiniteConnectorDistance(current_process.inlet, closest_connector);
                    foreach (KeyValuePair<Connector, double> kvp in updated_ordered_near_nodes)
                    {
                        if (kvp.Value > prev_len && kvp.Value < last_dist)
                        {
                            first_pipe.AddToContainedElements(kvp.Key.Owner);
                            Fitting f = new Fitting(kvp.Key.Owner, SystemComponent.None);
                            first_pipe.fittings.Add(f);
                        }
                    }

                    // The tail length is the straight distance from the last tap (or the entry) to
                    // the end connector, not a difference of distances along the pipe.
                    first_pipe.length = prev_con.Origin.DistanceTo(closest_connector.Origin);
                    first_pipe.end_elevation = closest_connector.Origin.Z;
                    first_pipe.start_elevation = prev_elevation;
                    first_pipe.elevation_change = closest_connector.Origin.Z - prev_elevation;
                    first_pipe.start_label = prev_end_label;
                    first_pipe.passed_pipe = true;

                    first_pipe.pipe_type = original_pipe.PipeType;
                    if (original_pipe.PipeSegment == null)
                    {
                        first_pipe.pipe_type_string = original_pipe.PipeType.Name;
                    }
                    else
                    {
                        first_pipe.pipe_type_string = $"{original_pipe.PipeType.Name} - {original_pipe.PipeSegment.Name}";
                    }

                    first_pipe.xyz = GetContiguousPipeDirection(current_process.inlet, original_pipe_attributes.pipe_origin);
                }
                else
                {
                    first_pipe.placeholder = true;
                }
            }
            else
            {
                first_pipe.placeholder = true;
            }
            // When there were no near taps, the loop never offered the entry Tee_Butt, so it is
            // decided here for the trailing first_pipe instead.
            if (!added_tap)
            {
                //determine if the size of the split pipe is smaller than the tap size
                if (this.diameter < original_pipe.Diameter * 12 - 0.0001)
                {
                    split = true;
                }
                else
                {
                    Fitting tap_pipe = new Fitting(prev_connector.Owner, SystemComponent.Tee_Butt);
                    first_pipe.fittings.Add(tap_pipe);
                }
            }
            reserved_sections.Add(first_pipe);
            prev_len = 0;

            //second pipe
            prev_con = getNextConnector(current_process.inlet);
            prev_elevation = GetRealTapLocation(prev_connector.Owner).Z;
            prev_end_label = "";
            Element second_parser = i_connector.Owner;
            reservee = null;

            // Mirrors the near-side loop for taps beyond the entry point, chaining segments
            // through second_parser and collecting them in second_pipe.resolved_sections.
            foreach (KeyValuePair<Connector, double> kvp in ordered_far_nodes)
            {
                Section p = new Section(prev_con, original_pipe_attributes.radius);
                if (reservee != null)
                {
                    PipeTraceData.split_by[reservee].Add(p);
                }
                if (!added_end_cap)
                {
                    added_end_cap = true;
                    if (this.diameter < original_pipe.Diameter * 12 - 0.0001)
                    {
                        split = true;
                    }
                    else
                    {
                        Fitting tap_pipe = new Fitting(prev_connector.Owner, SystemComponent.Tee_Butt);
                        p.fittings.Add(tap_pipe);
                    }
                }

                foreach (KeyValuePair<Connector, double> kvp2 in updated_ordered_far_nodes)
                {
                    if (kvp2.Value > prev_len && kvp2.Value < kvp.Value)
                    {
                        p.AddToContainedElements(kvp2.Key.Owner);
                        Fitting f = new Fitting(kvp2.Key.Owner, SystemComponent.None);
                        p.fittings.Add(f);
                    }
                }

                p.length = kvp.Value - prev_len;
                p.start_elevation = prev_elevation;
                p.start_label = prev_end_label;
                p.end_elevation = kvp.Key.Origin.Z;
                p.elevation_change = kvp.Key.Origin.Z - prev_elevation;
                p.start_element = second_parser;
                p.end_element = connected_taps[kvp.Key].Owner;
                second_parser = p.end_element;
                p.xyz = GetContiguousPipeDirection(current_process.inlet, kvp.Key.Origin);
                p.pipe_type = original_pipe.PipeType;
                if (original_pipe.PipeSegment == null)
                {
                    p.pipe_type_string = original_pipe.PipeType.Name;
                }
                else
                {
                    p.pipe_type_string = $"{original_pipe.PipeType.Name} - {original_pipe.PipeSegment.Name}";
                }
                second_pipe.resolved_sections.Add(p);
                prev_con = kvp.Key;

                ConnectionSet tap_connection_set = ConnectorUtilities.getCustomConnectorSet(connected_taps[kvp.Key].Owner, connected_taps[kvp.Key]);
                bool sprinkler_tap = false;
                Connector other_connector = null;
                if (tap_connection_set.connectors.Count == 1)
                {
                    other_connector = getNextConnector(tap_connection_set.connectors[0]);
                    if (other_connector != null)
                    {
                        sprinkler_tap = other_connector.Owner.isSprinkler();
                    }
                }
                if (sprinkler_tap)
                {
                    p.end_label = "SPK" + (spk_count + 1).ToString();
                    spk_count++;
                    p.end_element = other_connector.Owner;
                    if (!this.sprinklers.Contains(other_connector.Owner))
                    {
                        this.sprinklers.Add(other_connector.Owner);
                    }
                    second_parser = other_connector.Owner;
                    prev_end_label = p.end_label;
                }
                else
                {
                    Section section = new Section(connected_taps[kvp.Key]);
                    section.start_element = connected_taps[kvp.Key].Owner;
                    section.length += original_pipe_attributes.radius;
                    reservee = section;
                    PipeTraceData.split_by[section] = new List<Section>() { p };
                    section.length += original_pipe_attributes.radius;
                    prev_end_label = "";
                    second_pipe.next_sections.Add(section);
                }

                prev_len = kvp.Value;
                prev_elevation = kvp.Key.Origin.Z;
            }

            // The far tail ends at the farthest pipe end and points toward pipe_end, mirroring the
            // near tail, which points toward pipe_origin.
            if (farthest_connector != null)
            {
                Connector next = ConnectorUtilities.getNextConnector(farthest_connector);
                if (next != null)
                {
                    second_pipe.start_connector = prev_con;
                    second_pipe.start_element = second_parser;
                    if (reservee != null)
                    {
                        PipeTraceData.split_by[reservee].Add(second_pipe);
                    }
                    double last_dist = ConnectorUtilities.getDefiniteConnectorDistance(current_process.inlet, farthest_connector);
                    foreach (KeyValuePair<Connector, double> kvp in updated_ordered_far_nodes)
                    {
                        if (kvp.Value > prev_len && kvp.Value < last_dist)
                        {
                            second_pipe.AddToContainedElements(kvp.Key.Owner);
                            Fitting f = new Fitting(kvp.Key.Owner, SystemComponent.None);
                            second_pipe.fittings.Add(f);
                        }
                    }

                    second_pipe.length = prev_con.Origin.DistanceTo(farthest_connector.Origin);
                    second_pipe.elevation_change = farthest_connector.Origin.Z - prev_elevation;
                    second_pipe.end_elevation = farthest_connector.Origin.Z;
                    second_pipe.start_elevation = prev_elevation;
                    second_pipe.start_label = prev_end_label;


                    second_pipe.pipe_type = original_pipe.PipeType;
                    if (original_pipe.PipeSegment == null)
                    {
                        second_pipe.pipe_type_string = original_pipe.PipeType.Name;
                    }
                    else
                    {
                        second_pipe.pipe_type_string = $"{original_pipe.PipeType.Name} - {original_pipe.PipeSegment.Name}";
                    }
                    second_pipe.passed_pipe = true;

                    second_pipe.xyz = GetContiguousPipeDirection(current_process.inlet, original_pipe_attributes.pipe_end);
                }
                else
                {
                    second_pipe.placeholder = true;
                }
            }
            else
            {

                second_pipe.placeholder = true;
            }

            if (!added_end_cap)
            {
                //determine if the size of the split pipe is smaller than the tap size
                if (this.diameter < original_pipe.Diameter * 12 - 0.0001)
                {
                    split = true;
                }
                else
                {
                    Fitting tap_pipe = new Fitting(prev_connector.Owner, SystemComponent.Tee_Butt);
                    second_pipe.fittings.Add(tap_pipe);
                }
            }

            // A split found on either side gives this section one Tee_Butt at the entry tap, and
            // any earlier split_fitting moves to its split_by sections.
            if (split)
            {
                fittings.Add(new Fitting(prev_connector.Owner, SystemComponent.Tee_Butt));

                if (PipeTraceData.split_by.ContainsKey(this))
                {
                    if (split_fitting != null)
                    {
                        fittings.Remove(split_fitting);
                        foreach (Section s in PipeTraceData.split_by[this])
                        {
                            s.fittings.Add(split_fitting);
                        }
                    }
                }
            }

            reserved_sections.Add(second_pipe);
        }

        /// <summary>
        /// Handles a section that reached a pipe through a tap when the pipe carries no other Curve
        /// connectors. This section ends at the tap, and each connected pipe end starts a reserved
        /// section measured from the tap along the pipe.
        /// </summary>
        private void simpleTapInletSplit()
        {
            PipeTraceData.seen_elements.Remove(GetElementId.getElementId(current_process.owner.Id));
            Connector prev_connector = getNextConnector(current_process.inlet);
            if (prev_connector == null) { return; }
            end_element = prev_connector.Owner;
            setLengthAndElevation();

            bool split = false;
            // Same early-return rule as in complexTapInletSplit. End connectors are compared here
            // even when nothing is attached to them.
            if (PipeTraceData.processed_taps_global.Contains(GetElementId.getElementId(current_process.owner.Id)))
            {
                //pipe has been split before, and we need to split by already split locations
                if (current_process.type == SystemComponent.Main)
                {
                    if (this.diameter < ((Pipe)current_process.owner).Diameter * 12 - 0.0001)
                    {
                        split = true;
                    }
                }
                else
                {
                    if (current_process.connector_map.ContainsKey(ConnectorType.End))
                    {
                        foreach (int ind in current_process.connector_map[ConnectorType.End])
                        {
                            Connector end_connector = current_process.connectors[ind];
                            Connector next_connector = getNextConnector(end_connector);
                            if (this.diameter < end_connector.Radius * 2 * 12 - 0.0001)
                            {
                                split = true;
                            }
                        }
                    }
                }
                if (split)
                {
                    fittings.Add(new Fitting(prev_connector.Owner, SystemComponent.Tee_Butt));
                    if (PipeTraceData.split_by.ContainsKey(this))
                    {
                        if (split_fitting != null)
                        {
                            fittings.Remove(split_fitting);
                            foreach (Section s in PipeTraceData.split_by[this])
                            {
                                s.fittings.Add(split_fitting);
                            }
                        }
                    }
                }
                return;
            }
            PipeTraceData.processed_taps_global.Add(GetElementId.getElementId(current_process.owner.Id));
            // If the owner is not a Pipe, the cast throws and the method returns. The pipe has
            // already been added to processed_taps_global, so no section is built from it.
            Pipe p;
            try
            {
                p = (Pipe)current_process.owner;
            }
            catch
            {
                return;
            }
            if (!current_process.connector_map.ContainsKey(ConnectorType.End))
            {
                return;
            }
            foreach (int ind in current_process.connector_map[ConnectorType.End])
            {
                Connector end_connector = current_process.connectors[ind];
                Connector next_connector = getNextConnector(end_connector);
                if (next_connector != null)
                {
                    
                    // Each end section starts at the element beyond that pipe end, takes the tap
                    // as its start element, and begins at this section's end elevation. Its length
                    // is the distance along the pipe from the tap to that end.
                    Section new_section = new Section(next_connector, end_connector.Radius);
                    ConnectorDistance cd = ConnectorUtilities.getAnyConnectorDistance(end_connector, true);
                    new_section.start_element = this.end_element;
                    new_section.length += ConnectorUtilities.getDefiniteConnectorDistance(end_connector, current_process.inlet);
                    new_section.passed_pipe = true;
                    new_section.xyz = PipeUtils.GetContiguousPipeDirection(current_process.inlet, next_connector.Origin);

                    new_section.reserve_id = current_process.owner.Id;
                    
                    new_section.start_elevation = this.end_elevation;

                    new_section.pipe_type = p.PipeType;
                    if (p.PipeSegment == null)
                    {
                        new_section.pipe_type_string = p.PipeType.Name;
                    }
                    else
                    {
                        new_section.pipe_type_string = $"{p.PipeType.Name} - {p.PipeSegment.Name}";
                    }

                    // The Tee_Butt goes on the new section unless this section is narrower than
                    // that pipe end. In that case the tee is charged once to this section after
                    // the loop.
                    if (this.diameter < end_connector.Radius * 2 * 12 - 0.0001)
                    {
                        split = true;
                    }
                    else
                    {
                        Fitting tap_pipe = new Fitting(prev_connector.Owner, SystemComponent.Tee_Butt);
                        new_section.fittings.Add(tap_pipe);
                    }
                    reserved_sections.Add(new_section);

                }
            }
            if (split)
            {
                fittings.Add(new Fitting(prev_connector.Owner, SystemComponent.Tee_Butt));
                if (PipeTraceData.split_by.ContainsKey(this))
                {
                    if (split_fitting != null)
                    {
                        fittings.Remove(split_fitting);
                        foreach (Section s in PipeTraceData.split_by[this])
                        {
                            s.fittings.Add(split_fitting);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a pipe that the section entered through an end and that carries attachments on
        /// Curve connectors. It returns true only when there are no taps, after recording the
        /// inline items, so Process keeps walking. Otherwise the first tap ends this section, each
        /// later tap ends a resolved segment, and the tail past the last tap is queued, so the
        /// method returns false.
        /// </summary>
        private bool splitTappedPipe()
        {
            Dictionary<Connector, Connector> connected_taps = getConnectedTaps();
            if (connected_taps.Count == 0)
            {
                foreach(KeyValuePair<Connector, Connector> k in inline_items)
                {
                    AddToContainedElements(k.Value.Owner);
                    fittings.Add(new Fitting(k.Value.Owner, SystemComponent.None));
                }
                return true;
            }
            // The map named near_nodes holds taps and the one named far_nodes holds inline items,
            // both keyed by distance from the inlet.
            Dictionary<Connector, double> near_nodes = new Dictionary<Connector, double>();
            Dictionary<Connector, double> far_nodes = new Dictionary<Connector, double>();
            var original_pipe_attributes = new PipeUtils.PipeAttributes((Pipe)current_process.owner);
            foreach (KeyValuePair<Connector, Connector> kvp in connected_taps)
            {
                double dist = ConnectorUtilities.getDefiniteConnectorDistance(kvp.Key, current_process.inlet);
                near_nodes[kvp.Key] = dist;
            }
            foreach (KeyValuePair<Connector, Connector> kvp in inline_items)
            {
                double dist = ConnectorUtilities.getDefiniteConnectorDistance(kvp.Key, current_process.inlet);
                far_nodes[kvp.Key] = dist;
            }
            var ordered_near_nodes = near_nodes.OrderBy(entry => entry.Value);
            var ordered_far_nodes = far_nodes.OrderBy(entry => entry.Value);
            double prev_len = 0;
            Connector prev_con = current_process.inlet;//accounts for a tap starting immediately
            Element prev = start_element;
            Pipe original_pipe = (Pipe)current_process.owner;
            PipeUtils.PipeAttributes main_pipe_attributes = new PipeUtils.PipeAttributes(original_pipe);
            string prev_end_label = "";
            double prev_elevation = prev_con.Origin.Z;
            foreach (KeyValuePair<Connector, double> kvp in ordered_near_nodes)
            {
                // The first tap ends this section itself rather than a new segment, and inline
                // items before it become this section's fittings.
                if (prev_len == 0)
                {
                    //first element, length is zero
                    foreach (KeyValuePair<Connector, double> kvp2 in ordered_far_nodes)
                    {
                        if (kvp2.Value > prev_len && kvp2.Value < kvp.Value)
                        {
                            AddToContainedElements(kvp2.Key.Owner);
                            Fitting f = new Fitting(kvp2.Key.Owner, SystemComponent.None);
                            fittings.Add(f);
                        }
                    }

                    // Length and elevations are set from the distance along the pipe.
                    // setLengthAndElevation then recomputes them from the start and end element
                    // locations, and its values replace these whenever it resolves both ends.
                    this.length += kvp.Value - prev_len;
                    this.elevation_change = kvp.Key.Origin.Z - this.start_connector.Origin.Z;
                    this.start_elevation = this.start_connector.Origin.Z;
                    this.end_elevation = kvp.Key.Origin.Z;
                    prev_elevation = kvp.Key.Origin.Z;

                    this.end_element = connected_taps[kvp.Key].Owner;
                    prev = this.end_element;
                    prev_con = connected_taps[kvp.Key];

                    ConnectionSet tap_connection_set = ConnectorUtilities.getCustomConnectorSet(connected_taps[kvp.Key].Owner, connected_taps[kvp.Key]);
                    bool sprinkler_tap = false;
                    Connector other_connector = null;
                    if (tap_connection_set.connectors.Count == 1)
                    {
                        other_connector = getNextConnector(tap_connection_set.connectors[0]);
                        if (other_connector != null)
                        {
                            sprinkler_tap = other_connector.Owner.isSprinkler();
                        }
                    }
                    if (sprinkler_tap)
                    {
                        this.end_element = other_connector.Owner;
                        prev = this.end_element;
                        this.end_label = "SPK" + (spk_count + 1).ToString();
                        spk_count++;
                        if (!this.sprinklers.Contains(other_connector.Owner))
                        {
                            this.sprinklers.Add(other_connector.Owner);
                        }
                        prev_end_label = this.end_label;
                    }
                    else
                    {
                        Section section = new Section(connected_taps[kvp.Key]);
                        section.start_element = connected_taps[kvp.Key].Owner;
                        this.next_sections.Add(section);
                        prev_end_label = "";
                    }
                    setLengthAndElevation();
                }
                else
                {
                    // Each later tap closes a resolved segment that starts at the previous tap, or
                    // at the sprinkler behind it, and ends at this tap.
                    Section p = new Section(prev_con, main_pipe_attributes.radius);

                    foreach (KeyValuePair<Connector, double> kvp2 in ordered_far_nodes)
                    {
                        if (kvp2.Value > prev_len && kvp2.Value < kvp.Value)
                        {
                            p.AddToContainedElements(kvp2.Key.Owner);
                            Fitting f = new Fitting(kvp2.Key.Owner, SystemComponent.None);
                            p.fittings.Add(f);
                        }
                    }
                    p.length = kvp.Value - prev_len;
                    p.elevation_change = kvp.Key.Origin.Z - prev_elevation;
                    p.start_elevation = prev_elevation;
                    p.end_elevation = kvp.Key.Origin.Z;
                    p.start_label = prev_end_label;
                    

                    p.start_element = prev;
                    p.end_element = connected_taps[kvp.Key].Owner;
                    p.xyz = GetContiguousPipeDirection(current_process.inlet, kvp.Key.Origin);
                    p.pipe_type = original_pipe.PipeType;
                    p.passed_pipe = true;
                    if (original_pipe.PipeSegment == null)
                    {
                        p.pipe_type_string = original_pipe.PipeType.Name;
                    }
                    else
                    {
                        p.pipe_type_string = $"{original_pipe.PipeType.Name} - {original_pipe.PipeSegment.Name}";
                    }

                    this.resolved_sections.Add(p);
                    prev_con = connected_taps[kvp.Key];
                    prev = p.end_element;
                    ConnectionSet tap_connection_set = ConnectorUtilities.getCustomConnectorSet(connected_taps[kvp.Key].Owner, connected_taps[kvp.Key]);
                    bool sprinkler_tap = false;
                    Connector other_connector = null;
                    if (tap_connection_set.connectors.Count == 1)
                    {
                        other_connector = getNextConnector(tap_connection_set.connectors[0]);
                        if (other_connector != null)
                        {
                            sprinkler_tap = other_connector.Owner.isSprinkler();
                        }
                    }
                    if (sprinkler_tap)
                    {
                        p.end_element = other_connector.Owner;
                        prev = p.end_element;
                        p.end_label = "SPK" + (spk_count + 1).ToString();
                        spk_count++;
                        if (!this.sprinklers.Contains(other_connector.Owner))
                        {
                            this.sprinklers.Add(other_connector.Owner);
                        }
                        prev_end_label = p.end_label;
                    }
                    else
                    {
                        Section section = new Section(connected_taps[kvp.Key]);
                        section.start_element = connected_taps[kvp.Key].Owner;
                        this.next_sections.Add(section);
                        prev_end_label = "";
                    }

                }
                prev_len = kvp.Value;
                prev_elevation = kvp.Key.Origin.Z;
            }

            // The trailing run uses the first entry of all_end_connectors. It is queued only if
            // something is connected beyond that end, and its length is the rest of the pipe after
            // the last tap.
            Connector end_connector = current_process.all_end_connectors[0];
            Connector next_c = getNextConnector(end_connector);
            if (next_c != null)
            {
                Section p = new Section(next_c);
                double last_dist = ConnectorUtilities.getDefiniteConnectorDistance(current_process.inlet, end_connector);
                foreach (KeyValuePair<Connector, double> kvp in ordered_far_nodes)
                {
                    if (kvp.Value > prev_len && kvp.Value < last_dist)
                    {
                        p.AddToContainedElements(kvp.Key.Owner);
                        Fitting f = new Fitting(kvp.Key.Owner, SystemComponent.None);
                        p.fittings.Add(f);
                    }
                }

                p.length = last_dist - prev_len;
                p.elevation_change = end_connector.Origin.Z - prev_elevation;
                p.start_elevation = prev_elevation;
                p.end_elevation = end_connector.Origin.Z;
                p.start_element = prev;
                p.start_label = prev_end_label;

                // A connector's Z basis points out of its owner, so negating the downstream
                // element's connector gives the direction leading out of this pipe.
                p.xyz = next_c.CoordinateSystem.BasisZ.Negate();
                p.passed_pipe = true;
                p.pipe_type = original_pipe.PipeType;
                if (original_pipe.PipeSegment == null)
                {
                    p.pipe_type_string = original_pipe.PipeType.Name;
                }
                else
                {
                    p.pipe_type_string = $"{original_pipe.PipeType.Name} - {original_pipe.PipeSegment.Name}";
                }
                // The tail starts on a pipe already marked as seen. This flag lets
                // checkSeenElement pass seen ids instead of ending the section immediately.
                p.last_tap_pipe = true;
                this.next_sections.Add(p);
            }
            return false;
        }
        /// <summary>
        /// Radii are in feet, so the 0.0001 tolerance is about 0.0012 inch.
        /// </summary>
        private bool isRadiusEqual(double r)
        {
            return Math.Abs(this.radius - r) < 0.0001;
        }
        /// <summary>
        /// Takes the radius from the flex pipe's diameter, flags the section as flex and records
        /// the flex pipe as a fitting. It always returns true, so Process moves on to the next
        /// element.
        /// </summary>
        private bool processFlexPipe()
        {
            FlexPipe original_flex_pipe = ((FlexPipe)current_process.owner);
            this.radius = original_flex_pipe.Diameter / 2;
            this.is_flex = true;

            this.pipe_type_string = $"{original_flex_pipe.FlexPipeType.Name} - {original_flex_pipe.FlexPipeType.Name}";
            fittings.Add(new Fitting(current_process.owner, current_process.type));
            return true;
        }

        /// <summary>
        /// Steps through elements until something ends the section. Each step runs
        /// checkSeenElement, looks up the next connector set, then dispatches on what the current
        /// element is: a dead end, a flex pipe, a pipe entered through a tap, a pipe carrying taps,
        /// a single-outlet element or a branching element. Only the flex, untapped-pipe and valid
        /// single-outlet cases advance current_process.
        /// </summary>
        public void Process()
        {
            while (true)
            {
                if (current_process == null)
                {
                    break;
                }

                // A reducer counts as the section end only after a pipe has been passed; a reducer
                // before any pipe is not recorded.
                if (current_process.type == SystemComponent.Reducing)
                {
                    if (passed_pipe)
                    {
                        last_significant_element = current_process.owner;
                    }
                }

                long run_id = GetElementId.getElementId(current_process.owner.Id);
                // Must run before dispatching: it registers the element as seen and contained, and
                // it may set pipe type, radius and direction for the first pipe reached.
                if (checkSeenElement()) { break; }

                var next_process = getNextProcess(current_process);
                int end_count = current_process.connectors.Count;
                
                // An element whose set has no connectors ends the trace here. A fitting is added
                // for it only when the AddEndItemsToTrace setting is 1 and its type is Any.
                if (end_count == 0)
                {
                    if (configNameSpace.configHA.AddEndItemsToTrace == 1 && current_process.type == SystemComponent.Any)
                    {
                        fittings.Add(new Fitting(current_process.owner, current_process.type));
                    }
                    processEndElement();
                    break;
                }
                if (current_process.type == SystemComponent.FlexPipe)
                {
                    processFlexPipe();
                    current_process = next_process;
                    continue;
                }
                else
                {
                    // An inlet of type Curve means this pipe was entered through a tap on its
                    // side. The fitting most recently added to this section is dropped before one
                    // of the tap split methods runs, and the choice between them depends on
                    // whether the pipe carries further Curve connectors.
                    if (current_process.inlet.ConnectorType == ConnectorType.Curve)
                    {
                        fittings.RemoveAt(fittings.Count - 1);
                        if (!(current_process.connector_map.ContainsKey(ConnectorType.Curve)))
                        {
                            simpleTapInletSplit();
                            break;
                        }
                        else
                        {
                            complexTapInletSplit();
                            break;
                        }
                    }
                    else if (current_process.connector_map.ContainsKey(ConnectorType.Curve))
                    {
                        bool b = splitTappedPipe();
                        if (!b)
                        {
                            break;
                        }
                        current_process = next_process;
                        continue;
                    }
                    else if (end_count == 1 && current_process.connector_map.ContainsKey(ConnectorType.End))
                    {
                        // A single End outlet continues the walk only when
                        // processSingleEndConnector returns true; a false result means it has
                        // already ended the section or queued a new one.
                        bool b = processSingleEndConnector(next_process);
                        if (b == false) { break; }
                        current_process = next_process;
                        continue;
                    }
                    else
                    {
                        // Several outlets without Curve connectors are treated as a branch point.
                        // Any other combination ends the section without setting an end element
                        // here.
                        if (end_count > 1)
                        {
                            if (!current_process.connector_map.ContainsKey(ConnectorType.Curve))
                            {
                                processManyEndConnector(next_process);
                            }
                        }
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Adds the current element to contained_elements and, for the first pipe reached, adopts
        /// its diameter, direction and type. It returns true only when the element was already seen
        /// globally and this section is not a last-tap tail, after closing the section with
        /// processEndElement.
        /// </summary>
        private bool checkSeenElement()
        {
            AddToContainedElements(current_process.owner);
            long element_id = GetElementId.getElementId(current_process.owner.Id);
            if (this.pipe_type == null)
            {
                if (current_process.owner.isPipe())
                {
                    Pipe pipe = (Pipe)current_process.owner;
                    this.radius = pipe.Diameter / 2;

                    this.xyz = PipeUtils.GetContiguousPipeDirection(current_process.inlet, pipe);

                    this.pipe_type = pipe.PipeType;
                    if (pipe.PipeSegment == null)
                    {
                        this.pipe_type_string = pipe.PipeType.Name;
                    }
                    else
                    {
                        this.pipe_type_string = $"{pipe.PipeType.Name} - {pipe.PipeSegment.Name}";
                    }
                }
            }
            if (PipeTraceData.seen_elements.Contains(element_id))
            {
                if (last_tap_pipe)
                {
                    seen_ids_local.Add(element_id);
                    return false;
                }
                processEndElement();
                return true;
            }
            else
            {
                PipeTraceData.seen_elements.Add(element_id);
                seen_ids_local.Add(element_id);
            }
            return false;
        }
        /// <summary>
        /// Closes this section at a branching element and queues one new section per connected
        /// outlet. Outlets whose direction differs from the inlet, or any outlet of an element that
        /// is not a pipe fitting, become reserved branches. The remaining outlets continue the run,
        /// and each reserved branch is linked to the continuing sections in split_by.
        /// </summary>
        private void processManyEndConnector(ConnectionSet next_process)
        {

            processEndElement();
            bool split = false;
            List<Section> reserved = new List<Section>();
            List<Section> continued = new List<Section>() { this};
            foreach (Connector original_connector in current_process.connectors)
            {
                Connector next_connector = getNextConnector(original_connector);
                if (next_connector == null)
                {
                    continue;
                }
                // A transition directly on an outlet is skipped: the element beyond its opposite
                // connector is used instead, when one exists.
                if (next_connector.Owner.isTransition())
                {
                    Connector match = ConnectorUtilities.getCustomConnectorSet(next_connector.Owner, next_connector).getOppositeConnector();
                    if (match != null)
                    {
                        Connector new_next_connector = getNextConnector(match);
                        if (new_next_connector != null)
                        {
                            next_connector = new_next_connector;
                        }
                    }

                }
                // A sprinkler directly on an outlet becomes this section's end, and the mapping
                // from the branching element's id to the sprinkler and its label is stored
                // globally for processEndElement. No section is created for that outlet.
                if (next_connector.Owner.isSprinkler())
                {
                    sprinklers.Add(next_connector.Owner);
                    PipeTraceData.end_sprinkler_map[current_process.owner.Id] = next_connector.Owner;
                    this.AddToContainedElements(next_connector.Owner);
                    this.end_element = next_connector.Owner;
                    this.end_label = "SPK" + (this.spk_count + 1).ToString();
                    PipeTraceData.end_sprinkler_labels[current_process.owner.Id] = this.end_label;
                    continue;
                }
                ConnectorDistance cd = ConnectorUtilities.getAnyConnectorDistance(original_connector, true);
                Section section = new Section(next_connector);
                bool reserve = false;
                
                // Outlets of an element that is not a pipe fitting are all reserved, except that
                // for families whose lowercased name contains one of four fixed substrings, an
                // outlet whose diameter differs from this section's by more than 0.01 inch is not.
                if (!current_process.owner.isPipeFitting())
                {
                    reserve = true;
                    FamilyInstance instance = current_process.owner as FamilyInstance;
                    string family_name = current_process.owner.Name;
                    try
                    {
                        family_name = $"{instance.Symbol.FamilyName} - {instance.Symbol.Name}";
                        family_name = family_name.ToLower();
                    }
                    catch
                    {
                    }
                    if (family_name.Contains("vxr") || family_name.Contains("vxd") || family_name.Contains("ptr") || family_name.Contains("easypac"))
                    {
                        if (Math.Abs(diameter - original_connector.Radius * 2 * 12) > 0.01)
                        {
                            reserve = false;
                        }
                    }
                }
                if (ConnectorUtilities.connectorDirectionDiffers(current_process.inlet, original_connector) || reserve)
                {
                    double r = original_connector.Radius;
                    // If this section is narrower than the branch outlet, the tee is charged to
                    // this section; for example, 1 inch against a radius of 1/12 ft (2 inches)
                    // sets split. Otherwise the branch carries the tee as its split_fitting.
                    if (diameter < r * 2*12 - 0.0001)
                    {
                        split = true;
                    }
                    else
                    {
                        section.split_fitting = new Fitting(current_process.owner, current_process.type);
                        section.fittings.Add(section.split_fitting);
                    }
                    reserved.Add(section);
                }
                else
                {
                    // Run-through outlets get a Tee_Through or Cross_Through fitting only when the
                    // AddThroughTeesToTrace setting is 1 and the element is a tee or cross.
                    if (configNameSpace.configHA.AddThroughTeesToTrace == 1)
                    {
                        if (current_process.type == SystemComponent.Cross || current_process.type == SystemComponent.Tee)
                        {
                            section.fittings.Add(new Fitting(current_process.owner, current_process.type == SystemComponent.Tee ? SystemComponent.Tee_Through : SystemComponent.Cross_Through));
                        }
                    }
                    continued.Add(section);
                }

                section.start_element = current_process.owner;
                this.next_sections.Add(section);
            }
            // Every reserved branch maps to the same continued list, which starts with this
            // section followed by the run-through sections.
            foreach(Section s in reserved)
            {
                PipeTraceData.split_by[s] = continued;
            }
            if (split)
            {
                this.fittings.Add(new Fitting(current_process.owner, current_process.type));
                if (PipeTraceData.split_by.ContainsKey(this))
                {
                    if (this.split_fitting != null)
                    {
                        this.fittings.Remove(this.split_fitting);
                        foreach(Section s in PipeTraceData.split_by[this])
                        {
                            s.fittings.Add(this.split_fitting);
                        }
                    }
                }
            }

            // When a sprinkler sat on one of the outlets, every queued section starts from the
            // first sprinkler and inherits this section's end label instead of starting from the
            // branching element.
            if (this.sprinklers.Count > 0)
            {
                foreach(Section section in this.next_sections)
                {
                    section.start_element = this.sprinklers[0];
                    section.start_label = this.end_label;
                }
            }
        }

        /// <summary>
        /// Chooses the end element and measures the section. A recorded end sprinkler for the
        /// current element wins, then a reducer kept as last_significant_element, then the current
        /// element itself. An end that is a sprinkler is added to sprinklers with the next SPK
        /// label.
        /// </summary>
        private void processEndElement()
        {
            // A pipe or flex pipe reached with at most one contained element means the section
            // holds only that element, so it is marked with length -1 and gets no end.
            if (current_process.owner.isPipeOrFlexPipe() && contained_elements.Count <= 1)
            {
                //dont create section with just end cap
                this.length = -1;
                return;
            }
            if (PipeTraceData.end_sprinkler_map.ContainsKey(current_process.owner.Id))
            {
                this.end_element = PipeTraceData.end_sprinkler_map[current_process.owner.Id];
                this.end_label = PipeTraceData.end_sprinkler_labels[current_process.owner.Id];
                // The length is measured only when it is still zero, so a length set earlier by a
                // split is kept.
                if(length == 0)
                {
                    setLengthAndElevation();
                }
                return;
            }

            if (last_significant_element !=  null)
            {
                this.end_element = this.last_significant_element;
            }
            else
            {
                this.end_element = current_process.owner;
            }
            setLengthAndElevation();

            if (this.end_element.isSprinkler())
            {
                this.sprinklers.Add(this.end_element);
                this.end_label = "SPK" + (this.spk_count + 1).ToString();
            }
        }
        /// <summary>
        /// Handles an element with one End outlet and decides whether the walk continues into the
        /// next element. It returns true to continue, or false after either ending this section at
        /// a dead end or closing it and queuing a section that starts at the next element's inlet.
        /// </summary>
        private bool processSingleEndConnector(ConnectionSet next_process)
        {
            Connector next_connector = getNextConnector(current_process.connectors[0]);
            bool is_terminal = next_process != null && next_process.owner.isSprinkler();
            bool is_first_pipe_element = current_process.type == SystemComponent.Main && this.pipe_type == null;

            // For flex pipes, the first fitting with a positive flex_length is written into the
            // element's "Flex Pipe Length" parameter, and "Hose Length L1" is then added to that
            // fitting's flex_length. Setting a Revit parameter requires an open transaction.
            if (this.is_flex)
            {
                if (current_process.owner.LookupParameter("Flex Pipe Length") != null)
                {
                    foreach (Fitting fitting in fittings)
                    {
                        if (fitting.flex_length > 0)
                        {
                            current_process.owner.LookupParameter("Flex Pipe Length").Set(fitting.flex_length);
                            if (current_process.owner.LookupParameter("Hose Length L1") != null)
                            {
                                double hose_length_l1 = current_process.owner.LookupParameter("Hose Length L1").AsDouble();
                                fitting.flex_length = fitting.flex_length + hose_length_l1;
                            }
                            break;
                        }
                    }
                }

            }
            
            // The section is cut here when the next element cannot be passed through, unless that
            // element is a sprinkler or this is the first pipe element on a main.
            if (next_process != null && !validPassthru(next_connector) && !is_terminal && !is_first_pipe_element)
            {
                processEndElement();
                
                Section new_section = new Section(next_process.inlet);
                // A significant fitting between the two sections goes to the side with the larger
                // radius: to this section when the next inlet is larger, otherwise to the new
                // section.
                if (current_process.is_significant_fitting)
                {
                    if (next_process.inlet.Radius > current_process.inlet.Radius)
                    {
                        fittings.Add(new Fitting(current_process.owner, current_process.type));
                    }
                    else
                    {
                        new_section.fittings.Add(new Fitting(current_process.owner, current_process.type));
                    }
                }
                
                new_section.start_element = current_process.owner;
                next_sections.Add(new_section);
                return false;
            }
            if(!is_terminal && current_process.is_significant_fitting)
            {
                // Only the first reducer becomes split_fitting; later reducers and other
                // significant fittings are appended as ordinary fittings.
                if(current_process.type == SystemComponent.Reducing && split_fitting == null)
                {
                    split_fitting = new Fitting(current_process.owner, current_process.type);
                    fittings.Add(split_fitting);
                }
                else
                {
                    fittings.Add(new Fitting(current_process.owner, current_process.type));
                }
            }
            if (is_first_pipe_element && !this.is_flex)
            {
                radius = current_process.connectors[0].Radius;
            }
            if (next_process == null)
            {
                this.end_element = current_process.owner;
                setLengthAndElevation();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Measures the section from start_element to end_element. A sprinkler with exactly one
        /// non-pipe neighbour is replaced by that neighbour. Family instances use cached or freshly
        /// resolved locations, a non-family start uses start_connector, and a pipe end uses its
        /// first connector from the iterator. Any other end sets length to -1 and leaves the
        /// elevations unchanged.
        /// </summary>
        private void setLengthAndElevation()
        {
            Element start = this.start_element;
            Element end = this.end_element;
            XYZ start_location;
            XYZ end_location;
            
            if (start.isSprinkler())
            {
                List<Connector> cons = ConnectorUtilities.getAllNextElementConnectors(start);
                if(cons.Count == 1)
                {
                    if (!cons[0].Owner.isPipeOrFlexPipe())
                    {
                        start = cons[0].Owner;
                    }
                }
            }
            if (end.isSprinkler())
            {
                List<Connector> cons = ConnectorUtilities.getAllNextElementConnectors(end);
                if (cons.Count == 1)
                {
                    if (!cons[0].Owner.isPipeOrFlexPipe())
                    {
                        end = cons[0].Owner;
                    }
                }
            }

            // Resolved family-instance locations are cached by element id in
            // PipeTraceData.resolved_locations, so every section touching the same element
            // measures to the same point.
            if (start.isFamilyInstance())
            {
                if (PipeTraceData.resolved_locations.ContainsKey(start.Id))
                {
                    start_location = PipeTraceData.resolved_locations[start.Id];
                }
                else
                {
                    if (start.isTap())
                    {
                        start_location = PipeUtils.GetRealTapLocation(start);
                    }
                    else
                    {
                        start_location = ConnectorUtilities.getElementCenterByConnector(start);
                    }
                    PipeTraceData.resolved_locations[start.Id] = start_location;
                }
            }
            else
            {
                start_location = start_connector.Origin;
            }
            if (end.isFamilyInstance())
            {
                if (PipeTraceData.resolved_locations.ContainsKey(end.Id))
                {
                    end_location = PipeTraceData.resolved_locations[end.Id];
                }
                else
                {
                    if (end.isTap())
                    {
                        end_location = PipeUtils.GetRealTapLocation(end);
                    }
                    else
                    {
                        end_location = ConnectorUtilities.getElementCenterByConnector(end);
                    }
                    PipeTraceData.resolved_locations[end.Id] = end_location;
                }
            }
            else if (end.isPipeOrFlexPipe())
            {
                end_location = null;
                var element_connectors = ConnectorUtilities.getConnectorSetIterator(end, true);
                while (element_connectors.MoveNext())
                {
                    Connector transition_connector = (Connector)element_connectors.Current;
                    end_location = transition_connector.Origin;
                    break;
                }
                if (end_location == null)
                {
                    this.length = -1;
                    return;
                }

            }
            else
            {
                this.length = -1;
                return;
            }
            // Coordinates are in feet. A start at (0,0,10) and an end at (3,4,10) give length 5.0
            // and elevation change 0.
            this.length = Math.Round(start_location.DistanceTo(end_location), 2);
            
            if (this.xyz == null)
            {
                this.xyz = end_location.Subtract(start_location).Normalize();
            }
            this.start_elevation = Math.Round(start_location.Z, 2);
            this.end_elevation = Math.Round(end_location.Z, 2);
            this.elevation_change = Math.Round(this.end_elevation - this.start_elevation, 2);

            // Elevations are rounded separately from the length, so a rise can exceed the length.
            // For example, Z 10.004 to 10.016 rounds to 10.0 and 10.02, a change of 0.02, while
            // the distance 0.012 rounds to 0.01, so length becomes 0.02. Drops are negative and
            // never trigger this.
            if(this.elevation_change > length)
            {
                length = this.elevation_change;
            }
        }
        /// <summary>
        /// Follows the connector opposite the set's inlet to the element joined to it and builds
        /// that element's set from the joining connector. It returns null when there is no opposite
        /// connector or nothing is attached.
        /// </summary>
        private ConnectionSet getNextProcess(ConnectionSet cp)
        {
            Connector inlet = cp.getOppositeConnector();
            if (inlet == null)
            {
                return null;
            }
            
            Connector next_connector = getNextConnector(inlet);
            if (next_connector == null)
            {
                return null;
            }
            return ConnectorUtilities.getCustomConnectorSet(next_connector.Owner, next_connector);
        }
        /// <summary>
        /// Decides whether the walk may continue from the current element into the element joined
        /// at next_c. Elements before the first pipe, taps and the first pipe itself pass. After a
        /// pipe, unions, flanges and transitions pass unless another pipe follows them, and
        /// everything else stops. A pipe met while pipe_type is still unknown passes and sets type
        /// and direction.
        /// </summary>
        private bool validPassthru(Connector next_c)
        {
            if (next_c == null)
            {
                return false;
            }
            if (current_process.owner.isPipeOrFlexPipe())
            {
                if (this.pipe_type == null)
                {
                    //if theres just pipe with no corresponding element after it, it may have missed it, so this catches it
                    Pipe p = (Pipe)current_process.owner;
                    this.pipe_type = p.PipeType;
                    this.xyz = PipeUtils.GetContiguousPipeDirection(current_process.inlet, p);
                    if (p.PipeSegment == null)
                    {
                        this.pipe_type_string = p.PipeType.Name;
                    }
                    else
                    {
                        this.pipe_type_string = $"{p.PipeType.Name} - {p.PipeSegment.Name}";
                    }
                    return true;
                }
                if (!passed_pipe)
                {
                    passed_pipe = true;
                    return true;
                }
            }
            if (!passed_pipe || current_process.owner.isTap())
            {
                return true;
            }
            if (current_process.owner.isUnionOrFlange() || current_process.owner.isTransition())
            {
                if (next_c.Owner.isPipeOrFlexPipe())
                {
                    return false;
                }
                return true;
            }

            

            return false;
        }
        /// <summary>
        /// Returns true for anything that is not a Pipe, adopts the pipe's type and direction when
        /// none is set yet, and otherwise reports whether the pipe's type family name matches the
        /// section's.
        /// </summary>
        private bool validPipePassthru()
        {
            if (!current_process.owner.isPipe()) { return true; }
            Pipe pipe = (Pipe)current_process.owner;
            
            if (this.pipe_type == null)
            {
                this.pipe_type = pipe.PipeType;
                this.xyz = PipeUtils.GetContiguousPipeDirection(current_process.inlet, pipe);
                if (pipe.PipeSegment == null)
                {
                    this.pipe_type_string = pipe.PipeType.Name;
                }
                else
                {
                    this.pipe_type_string = $"{pipe.PipeType.Name} - {pipe.PipeSegment.Name}";
                }
                return true;
            }
            if (this.pipe_type.FamilyName != pipe.PipeType.FamilyName)
            {
                return false;
            }
            return true;
        }
    }
}
