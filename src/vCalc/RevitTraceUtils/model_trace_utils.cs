/*
 * Traces a Revit pipe network outward from a source element into Section objects, collecting
 * accepted sections and found sprinklers. PipeTrace's constructor resets the static PipeTraceData
 * state, then for each connector on the elements next to the source it seeds one section and runs
 * Process. Process expands sections level by level and holds back reserved sections until a level
 * yields no new sections. PipeTraceData is static and cleared at the start of each trace, so all
 * traces share it and one trace's state is discarded by the next. The whole trace runs inside one
 * transaction on the source's document.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitTraceUtils
{
    public static class PipeTraceData
    {
        /// <summary>
        /// Empties every collection and reloads the stop element ids from the table, so each trace
        /// starts from a clean state.
        /// </summary>
        public static void reset()
        {
            seen_elements.Clear();
            processed_taps_global.Clear();
            elevation_map.Clear();
            end_sprinkler_map.Clear();
            end_sprinkler_labels.Clear();
            resolved_locations.Clear();
            split_by.Clear();
            known_sections.Clear();
            stop_elements = vCalcData.table.vikingStopElements.getStopElements();
        }

        // Shared state
        public static HashSet<long> seen_elements = new HashSet<long>();
        /// <summary>
        /// known_sections holds identifiers of accepted sections; lookups test both the identifier
        /// and its reverse, but only the forward identifier is stored.
        /// </summary>
        public static HashSet<long> processed_taps_global = new HashSet<long>();
        public static HashSet<string> known_sections = new HashSet<string>();
        public static Dictionary<ElementId, double> elevation_map = new Dictionary<ElementId, double>();
        public static Dictionary<ElementId, Element> end_sprinkler_map = new Dictionary<ElementId, Element>();
        public static Dictionary<ElementId, string> end_sprinkler_labels = new Dictionary<ElementId, string>();
        public static Dictionary<ElementId, XYZ> resolved_locations = new Dictionary<ElementId, XYZ>();
        public static Dictionary<Section, List<Section>> split_by = new Dictionary<Section, List<Section>>();
        /// <summary>
        /// Replaced with a fresh set from the table on every reset.
        /// </summary>
        public static HashSet<long> stop_elements = new HashSet<long>();
    }

    public class PipeTrace
    {
        public List<Section> to_process = new List<Section>();
        public List<Section> sections = new List<Section>();
        public List<Element> sprinklers = new List<Element>();

        /// <summary>
        /// sections and sprinklers accumulate across all connectors; each connector's branch is
        /// fully processed before the next is seeded, so later branches skip elements and sections
        /// that earlier ones recorded.
        /// </summary>
        public PipeTrace(Element src)
        {
            using (Transaction t1 = new Transaction(src.Document, "PipeTrace"))
            {
                t1.Start();

                PipeTraceData.reset();

                IEnumerable<Connector> connectors = FenmeRia.ConnectorUtilities.getAllNextElementConnectors(src);
                foreach (Connector conn in connectors)
                {
                    // The source id is added on every pass, but the HashSet keeps one copy, so
                    // only the first add has any effect.
                    PipeTraceData.seen_elements.Add(FenmeRia.GetElementId.getElementId(src.Id));//Ignore the SRC
                    Section section = new Section(conn, -1);
                    section.start_element = src;
                    section.start_label = "SRC";
                    to_process.Add(section);
                    Process();
                }

                t1.Commit();
            }
        }

        /// <summary>
        /// Breadth-first walk: to_process is the current level and new_queue the next; the loop
        /// ends once a level yields neither next sections nor released reserved sections.
        /// </summary>
        private void Process()
        {
            List<Section> reserved = new List<Section>();

            while (to_process.Count > 0)
            {
                List<Section> new_queue = new List<Section>();

                foreach (Section section in to_process)
                {
                    // == Process the section ==
                    section.spk_count = sprinklers.Count;
                    // spk_count records how many sprinklers were found before this section is
                    // processed.
                    section.Process();

                    // == Skip invalid sections ==
                    if (section.length < 0 || section.xyz == null ||
                        (section.length == 0 && section.start_elementId == section.end_elementId
                        || section.dispose_section))
                    {
                        // A rejected section returns the element ids it marked to the global seen
                        // set, so another path can still trace those elements.
                        foreach (int elementId in section.seen_ids_local)
                        {
                            PipeTraceData.seen_elements.Remove(elementId);
                        }
                        continue;
                    }

                    // Flex sections are kept but counted with zero length.
                    if (section.is_flex) section.length = 0;

                    // == Handle queued sections ==
                    if (section.Valid &&
                        !PipeTraceData.known_sections.Contains(section.Identifier) &&
                        !PipeTraceData.known_sections.Contains(section.ReverseIdentifier))
                    {
                        // Storing only the forward identifier is enough, because the check above
                        // also rejects a section traced in the opposite direction.
                        PipeTraceData.known_sections.Add(section.Identifier);

                        sections.Add(section);
                        new_queue.AddRange(section.next_sections);

                        // Resolved sections are added to the results under the same duplicate test
                        // but are not queued for further tracing.
                        foreach (Section resolved_section in section.resolved_sections)
                        {
                            if (!PipeTraceData.known_sections.Contains(resolved_section.Identifier) &&
                                !PipeTraceData.known_sections.Contains(resolved_section.ReverseIdentifier))
                            {
                                sections.Add(resolved_section);
                                PipeTraceData.known_sections.Add(resolved_section.Identifier);
                            }
                        }

                        // Reserved sections wait until the main queue runs dry.
                        reserved.AddRange(section.reserved_sections);
                        sprinklers.AddRange(section.sprinklers);
                        continue;
                    }
                }

                // New sections form the next level; reserved sections are looked at only when none
                // remain.
                if (new_queue.Count > 0)
                {
                    to_process = new_queue;
                    continue;
                }

                // Releases reserved sections whose reserve element was never seen. Ids are added
                // to seen only after this loop, so every reserved section sharing an unseen
                // reserve_id is released in the same pass, not just the first.
                if (reserved.Count > 0)
                {
                    List<ElementId> ids_to_seen_elements = new List<ElementId>();
                    foreach (Section section in reserved)
                    {
                        if (!PipeTraceData.seen_elements.Contains(FenmeRia.GetElementId.getElementId(section.reserve_id)))
                        {
                            // Placeholders are not queued themselves, but their resolved and next
                            // sections still are.
                            if (!section.placeholder)
                                new_queue.Add(section);

                            foreach (Section resolved_section in section.resolved_sections)
                            {
                                if (!PipeTraceData.known_sections.Contains(resolved_section.Identifier) &&
                                    !PipeTraceData.known_sections.Contains(resolved_section.ReverseIdentifier))
                                {
                                    sections.Add(resolved_section);
                                    PipeTraceData.known_sections.Add(resolved_section.Identifier);
                                }
                            }

                            if (!ids_to_seen_elements.Contains(section.reserve_id))
                                ids_to_seen_elements.Add(section.reserve_id);

                            new_queue.AddRange(section.next_sections);
                            // Clearing these lists means that if the same section object is
                            // handled again, its sections are not queued or added a second time.
                            section.next_sections.Clear();
                            section.resolved_sections.Clear();
                        }
                    }

                    foreach (ElementId id in ids_to_seen_elements)
                    {
                        PipeTraceData.seen_elements.Add(FenmeRia.GetElementId.getElementId(id));
                    }
                    reserved.Clear();

                    to_process = new_queue;
                    continue;
                }

                // With neither new nor reserved sections, new_queue is empty here and the loop
                // ends.
                to_process = new_queue;
            }
        }
    }
}
