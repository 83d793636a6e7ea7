/*
 * Walks the connector graph of a Revit MEP model outward from a starting element, one ring of
 * neighbours at a time, to collect what can be reached from it. Each method keeps its own list of
 * visited element ids, so an element reached by several routes is expanded only once and loops in
 * the network do not stop the walk from ending. The first three methods find neighbours through
 * each connector's AllRefs and expand only family instances and pipes. The last two use
 * ConnectorUtilities to step from one connector to the next. No state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;


using Autodesk.Revit.DB.ExtensibleStorage;
using System.Windows.Media.Media3D;
using System.Windows.Controls;
using ConnectorUtilities = FenmeRia.ConnectorUtilities;

namespace RevitUtilsNameSpace
{
    public class ConnectedPipeUtils
    {
        /// <summary>
        /// Returns the start pipe first, then every other pipe reached through pipes and family
        /// instances, in breadth-first order. Family instances such as fittings are crossed but not
        /// returned. Elements of any other kind are neither returned nor crossed, so the walk stops
        /// at them.
        /// </summary>
        public static List<Autodesk.Revit.DB.Plumbing.Pipe> getAllConnectedPipes(Autodesk.Revit.DB.Plumbing.Pipe pipe)
        {


            List<Element> elements = new List<Element>();
            List<Autodesk.Revit.DB.Plumbing.Pipe> final_pipes = new List<Autodesk.Revit.DB.Plumbing.Pipe> ();

            // Visited set. An id is added when its element is taken from the current ring, not
            // when it is queued, so the same element can be queued twice; the check below drops
            // the second copy.
            List<Autodesk.Revit.DB.ElementId> used_ids = new List<ElementId>();

            // The start pipe is placed in the result first, which is why it is skipped when it is
            // later visited as a pipe.
            final_pipes.Add(pipe);
            elements.Add(pipe);
            while (elements.Count > 0)
            {
                List<Element> next_elements = new List<Element>();
                foreach (Element element in elements)
                {
                    if (!used_ids.Contains(element.Id))
                    {
                        used_ids.Add(element.Id);

                        ConnectorSetIterator connector_iterator;
                        // Compares the exact runtime type name, so only objects whose class is
                        // FamilyInstance itself take this branch.
                        if (element.GetType().Name == "FamilyInstance")
                        {
                            connector_iterator = ((FamilyInstance)element).MEPModel.ConnectorManager.Connectors.ForwardIterator();
                        }
                        else if (ElementTypeUtils.isPipe(element))
                        {
                            // The cast relies on isPipe having accepted this element.
                            Autodesk.Revit.DB.Plumbing.Pipe temp_pipe = ((Autodesk.Revit.DB.Plumbing.Pipe)element);
                            if (!temp_pipe.Id.Equals(pipe.Id))
                                final_pipes.Add(temp_pipe);
                            connector_iterator = ((Autodesk.Revit.DB.MEPCurve)temp_pipe).ConnectorManager.Connectors.ForwardIterator();
                        }
                        else
                        {
                            // Elements that are neither family instances nor pipes are marked
                            // visited but not expanded.
                            continue;
                        }

                        while (connector_iterator.MoveNext())
                        {
                            Autodesk.Revit.DB.Connector connector = (Autodesk.Revit.DB.Connector)connector_iterator.Current;

                            // AllRefs lists the connectors this connector is joined to. Their
                            // owners form the next ring.
                            ConnectorSetIterator all_connectors = connector.AllRefs.ForwardIterator();
                            while (all_connectors.MoveNext())
                            {
                                Autodesk.Revit.DB.Connector connected_Connector = (Autodesk.Revit.DB.Connector)all_connectors.Current;
                                if (!used_ids.Contains(connected_Connector.Owner.Id))
                                {
                                    next_elements.Add(connected_Connector.Owner);
                                }
                            }
                        }
                    }
                }

                // Swaps in the next ring; the loop ends once a ring adds no unvisited elements.
                // Example: pipe A, elbow E, pipe B in a row give the rings {A}, {E}, {B}, then an
                // empty ring, and the method returns [A, B].
                elements = next_elements;
            }


            return final_pipes;
        }



        /// <summary>
        /// Same walk as getAllConnectedElements, but the result is keyed by element id. Every
        /// visited element is stored, including the start element and elements of other kinds where
        /// the walk stops.
        /// </summary>
        public static Dictionary<ElementId, Element> getAllConnectedElementsDict(Element element)
        {


            List<Element> elements = new List<Element>();
            Dictionary<ElementId, Element> final_elements = new Dictionary<ElementId, Element>();

            List<Autodesk.Revit.DB.ElementId> used_ids = new List<ElementId>();

            elements.Add(element);
            while (elements.Count > 0)
            {
                List<Element> next_elements = new List<Element>();
                foreach (Element element_link in elements)
                {
                    if (!used_ids.Contains(element_link.Id))
                    {
                        used_ids.Add(element_link.Id);
                        // Recorded before the type check, so elements that are not expanded still
                        // appear in the result.
                        final_elements[element_link.Id] = element_link;


                        ConnectorSetIterator connector_iterator;
                        if (element_link.GetType().Name == "FamilyInstance")
                        {
                            connector_iterator = ((FamilyInstance)element_link).MEPModel.ConnectorManager.Connectors.ForwardIterator();
                        }
                        else if (ElementTypeUtils.isPipe(element_link))
                        {
                            Autodesk.Revit.DB.Plumbing.Pipe temp_pipe = ((Autodesk.Revit.DB.Plumbing.Pipe)element_link);
                            connector_iterator = ((Autodesk.Revit.DB.MEPCurve)temp_pipe).ConnectorManager.Connectors.ForwardIterator();
                        }
                        else
                        {
                            continue;
                        }


                        while (connector_iterator.MoveNext())
                        {
                            Autodesk.Revit.DB.Connector connector = (Autodesk.Revit.DB.Connector)connector_iterator.Current;

                            ConnectorSetIterator all_connectors = connector.AllRefs.ForwardIterator();
                            while (all_connectors.MoveNext())
                            {
                                Autodesk.Revit.DB.Connector connected_Connector = (Autodesk.Revit.DB.Connector)all_connectors.Current;
                                if (!used_ids.Contains(connected_Connector.Owner.Id))
                                {
                                    next_elements.Add(connected_Connector.Owner);
                                }
                            }
                        }
                    }
                }

                elements = next_elements;
            }


            return final_elements;
        }


        /// <summary>
        /// Like the dictionary version, but returns a list in visiting order that starts with
        /// element. The used_ids check keeps the list free of duplicates.
        /// </summary>
        public static List<Element> getAllConnectedElements(Element element)
        {


            List<Element> elements = new List<Element>();
            List<Element> final_elements = new List<Element>();

            List<Autodesk.Revit.DB.ElementId> used_ids = new List<ElementId>();

            elements.Add(element);
            while (elements.Count > 0)
            {
                List<Element> next_elements = new List<Element>();
                foreach (Element element_link in elements)
                {
                    if (!used_ids.Contains(element_link.Id))
                    {
                        used_ids.Add(element_link.Id);
                        final_elements.Add(element_link);

                        ConnectorSetIterator connector_iterator;
                        if (element_link.GetType().Name == "FamilyInstance")
                        {
                            connector_iterator = ((FamilyInstance)element_link).MEPModel.ConnectorManager.Connectors.ForwardIterator();
                        }
                        else if (ElementTypeUtils.isPipe(element_link))
                        {
                            Autodesk.Revit.DB.Plumbing.Pipe temp_pipe = ((Autodesk.Revit.DB.Plumbing.Pipe)element_link);
                            connector_iterator = ((Autodesk.Revit.DB.MEPCurve)temp_pipe).ConnectorManager.Connectors.ForwardIterator();
                        }
                        else
                        {
                            continue;
                        }

                        while (connector_iterator.MoveNext())
                        {
                            Autodesk.Revit.DB.Connector connector = (Autodesk.Revit.DB.Connector)connector_iterator.Current;

                            ConnectorSetIterator all_connectors = connector.AllRefs.ForwardIterator();
                            while (all_connectors.MoveNext())
                            {
                                Autodesk.Revit.DB.Connector connected_Connector = (Autodesk.Revit.DB.Connector)all_connectors.Current;
                                if (!used_ids.Contains(connected_Connector.Owner.Id))
                                {
                                    next_elements.Add(connected_Connector.Owner);
                                }
                            }
                        }
                    }
                }

                elements = next_elements;
            }


            return final_elements;
        }


        /// <summary>
        /// Returns every reachable family instance whose family name matches that of element,
        /// including element itself. Returns an empty list if element is not a FamilyInstance.
        /// </summary>
        public static List<Element> getAllConnectedOfFamily(Element element)
        {


            List<Element> elements = new List<Element>();
            List<Element> final_elements = new List<Element>();

            List<Autodesk.Revit.DB.ElementId> used_ids = new List<ElementId>();


            FamilyInstance instance_element = element as FamilyInstance;
            if (instance_element == null)
            {
                return final_elements;
            }

            elements.Add(element);

            // The family name is read once from the start element, and every later match is
            // compared against it.
            String family_name = instance_element.Symbol.FamilyName;

            while (elements.Count > 0)
            {
                List<Element> next_elements = new List<Element>();
                foreach (Element element_link in elements)
                {
                    if (!used_ids.Contains(element_link.Id))
                    {
                        used_ids.Add(element_link.Id);

                        FamilyInstance instance_element_link = element_link as FamilyInstance;

                        // Elements that do not match are still expanded below, so the walk passes
                        // through fittings or pipes of other families to reach matching instances
                        // beyond them.
                        if (instance_element_link != null && instance_element_link.Symbol.FamilyName == family_name)
                        {
                            final_elements.Add(element_link);
                        }


                        // Unlike the other walks, every element is expanded here whatever its
                        // type, using the connectors ConnectorUtilities returns for it with a null
                        // second argument.
                        List<Connector> all_element_connectors = ConnectorUtilities.getAllConnectedElementConnectors(element_link, null);

                        foreach (Connector connected_connector in all_element_connectors)
                        {
                            // A null result means nothing is queued for this connector.
                            Connector next_Connector = ConnectorUtilities.getNextConnector(connected_connector);
                            if (next_Connector != null)
                                next_elements.Add(next_Connector.Owner);
                        }
                    }
                }

                elements = next_elements;
            }


            return final_elements;
        }



        /// <summary>
        /// Searches outward from connector c for the nearest pipe, ring by ring, and returns the
        /// first one it finds. Returns null if no pipe can be reached.
        /// </summary>
        public static Autodesk.Revit.DB.Plumbing.Pipe getFirstConnectedPipe(Autodesk.Revit.DB.Connector c)
        {
            List<Autodesk.Revit.DB.Connector> current_connectors = new List<Autodesk.Revit.DB.Connector> { c };

            Autodesk.Revit.DB.Plumbing.Pipe connected_pipe = null;
            List<Autodesk.Revit.DB.ElementId> used_ids = new List<ElementId>();
            while (current_connectors.Count() > 0)
            {
                List<Autodesk.Revit.DB.Connector> next_connectors = new List<Autodesk.Revit.DB.Connector>();

                foreach (Autodesk.Revit.DB.Connector con in current_connectors)
                {
                    Autodesk.Revit.DB.Connector next_conn = ConnectorUtilities.getNextConnector(con);
                    if (next_conn != null)
                    {
                        // The first pipe met ends the whole search at once, so when several pipes
                        // are equally far away, the one reached first in iteration order is
                        // returned.
                        if (ElementTypeUtils.isPipe(next_conn.Owner))
                        {
                            return (Autodesk.Revit.DB.Plumbing.Pipe)next_conn.Owner;
                        }
                        else if (!used_ids.Contains(next_conn.Owner.Id))
                        {
                            used_ids.Add(next_conn.Owner.Id);
                            next_connectors.AddRange(ConnectorUtilities.getAllConnectedElementConnectors(next_conn.Owner, null));
                        }
                    }
                }

                current_connectors = next_connectors;
            }
            // Reached only when every ring has been searched without meeting a pipe, so this is
            // still null.
            return connected_pipe;
        }

    }
}
