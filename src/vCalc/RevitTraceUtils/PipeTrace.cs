using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using RevitNameSpace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using BelsaVia;
using FenmeRia;
using vCalcData;

namespace RevitTraceUtils
{
    static public class PipeTraceData
    {
        // Collection/Cache of all seen elements - to avoid backtracking
        static public HashSet<long> seen_elements = new HashSet<long>();
        //To keep track of duplicated taps on elements that have already been processed
        static public HashSet<long> processed_taps_global = new HashSet<long>();
        static public HashSet<string> known_sections = new HashSet<string>();
        /// <summary>
        /// These maps are static and shared by every trace; reset() has to run before a new trace
        /// starts, or entries from the last run would block elements.
        /// </summary>
        static public Dictionary<ElementId, double> elevation_map = new Dictionary<ElementId, double>(); //To create a local datatable for Elevations.
        static public Dictionary<ElementId, Element> end_sprinkler_map = new Dictionary<ElementId, Element>(); // To be able to set a second transaction to write the elevation to the Elements
        static public Dictionary<ElementId, string> end_sprinkler_labels = new Dictionary<ElementId, string>(); // transfers the configured label for the SprinklerHead
        static public Dictionary<ElementId, XYZ> resolved_locations = new Dictionary<ElementId, XYZ>();
        static public Dictionary<Section, List<Section>> split_by = new Dictionary<Section, List<Section>>();
        static public HashSet<long> stop_elements = new HashSet<long>();

        static public void reset()
        {
            seen_elements.Clear();
            processed_taps_global.Clear();
            elevation_map.Clear();
            end_sprinkler_map.Clear();
            end_sprinkler_labels.Clear();
            resolved_locations.Clear();
            split_by.Clear();
            known_sections.Clear();
            // Stop elements are reloaded from the table on each reset, not cleared like the other
            // collections.
            stop_elements = table.vikingStopElements.getStopElements();
        }
    }

    public class PipeTrace
    {
        //Collection of all the sections the trace needs to proccess
        public List<Section> to_process = new List<Section>();
        // hold the pipe runs.
        public List<Section> sections = new List<Section>();
        //HOld all sprinklers
        public List<Element> sprinklers = new List<Element>();

        public PipeTrace(Element src)
        {
            // The transaction is started but never disposed; an exception inside Process leaves it
            // open and not committed.
            Transaction tx = new Transaction(src.Document, "PipeTrace");
            tx.Start();
            PipeTraceData.reset();
            List<Connector> salida = ConnectorUtilities.getAllNextElementConnectors(src);
            foreach (Connector cn in salida)
            {
                // The source is marked as seen before each branch is traced, so no branch can walk
                // back into it.
                PipeTraceData.seen_elements.Add(GetElementId.getElementId(src.Id));
                Section first_section = new Section(cn);
                first_section.start_element = src;

                first_section.start_label = "SRC";
                to_process.Add(first_section);
                // Process runs once per source connector, and sections found on earlier branches
                // stay in known_sections, so branches that meet are not listed twice.
                Process();
            }
            tx.Commit();
        }

        /// <summary>
        /// The main processing loop for the pipe network. Hops between lines and taps until it traces the whole pipe enetwork out from its initial source. 
        /// </summary>
        private void Process()
        {
            // what we'll do is keep calling it until it is exhausted. If a crawl_ckt fnc leaves sections behind we'll continue calling process with those
            //set queue of sections to be crawled. 
            List<Section> returned_sections = new List<Section>();

            //Process those sections
            while (to_process.Count > 0)
            {
                List<Section> newq = new List<Section>();
                foreach (Section curr_section in to_process)
                {
                    curr_section.spk_count = sprinklers.Count;
                    curr_section.Process();

                    //Remove any 0 length "sections", that aren't actually sections at all, just duplicate elements we catch due to nesting issues
                    if (curr_section.length < 0 || curr_section.xyz == null || ( curr_section.length == 0 && curr_section.start_elementId == curr_section.end_elementId || curr_section.dispose_section))
                    {
                        foreach (long bad_seen_id in curr_section.seen_ids_local)
                        {
                            // The id is cast to int before Remove. On a HashSet<long> the int
                            // widens back to the same value, except for ids above int range, which
                            // get truncated.
                            int id_int = (int)bad_seen_id;
                            PipeTraceData.seen_elements.Remove(id_int);
                        }
                        continue;
                    }

                    // if this is a flex it is 0 length and we need to update its length so it looks nice on the interface
                    if (curr_section.is_flex) curr_section.length = 0;

                    // skip already processed sections
                    if (curr_section.Valid && !PipeTraceData.known_sections.Contains(curr_section.Identifier) && !PipeTraceData.known_sections.Contains(curr_section.ReverseIdentifier))
                    {
                        PipeTraceData.known_sections.Add(curr_section.Identifier);
                        sections.Add(curr_section);
                        newq.AddRange(curr_section.next_sections);

                        //If the new section we are assigning is split by pipe tops..
                        foreach (Section resolved in curr_section.resolved_sections)
                        {
                            if (!PipeTraceData.known_sections.Contains(resolved.Identifier) && !PipeTraceData.known_sections.Contains(resolved.ReverseIdentifier))
                            {
                                sections.Add(resolved);
                                PipeTraceData.known_sections.Add(resolved.Identifier);
                            }
                        }
                        returned_sections.AddRange(curr_section.reserved_sections);
                        sprinklers.AddRange(curr_section.sprinklers);
                    }
                }
                if (newq.Count > 0)
                {
                    // Breadth-first: every section found in this pass becomes the next queue
                    // before any reserved section is used.
                    to_process = newq;
                }
                // run reserved section was if we have no new sections
                else if (returned_sections.Count > 0)
                {
                    List<ElementId> temp_reset_list = new List<ElementId>();

                    foreach (Section ret in returned_sections)
                    {
                        // we don't need to retake the same path twice, so if we hit a reserve that has branches off that path already seen we can just skip it.
                        if (!PipeTraceData.seen_elements.Contains(GetElementId.getElementId(ret.reserve_id)))
                        {
                            if (!ret.placeholder) newq.Add(ret);
                            foreach (Section split_section in ret.resolved_sections)
                            {
                                if (!PipeTraceData.known_sections.Contains(split_section.Identifier) && !PipeTraceData.known_sections.Contains(split_section.ReverseIdentifier))
                                {
                                    sections.Add(split_section);
                                    PipeTraceData.known_sections.Add(split_section.Identifier);
                                }
                            }
                            if (!temp_reset_list.Contains(ret.reserve_id)) temp_reset_list.Add(ret.reserve_id);


                            newq.AddRange(ret.next_sections);

                            // These lists are cleared after being queued, so a reserve that turns
                            // up again adds nothing more.
                            ret.next_sections.Clear();
                            ret.resolved_sections.Clear();
                        }
                    }
                    // we need them to allow crawling though them exactly once
                    foreach (ElementId id in temp_reset_list)
                    {

                        // Reserve elements are marked seen only after the whole batch has been
                        // queued, so each one is crawled through exactly once and not blocked by
                        // another reserve in the same batch.
                        PipeTraceData.seen_elements.Add(GetElementId.getElementId(id));
                    }

                    returned_sections.Clear();
                    to_process = newq;

                }
                else
                {
                    to_process = newq;
                }
            }
        }
    }
}
