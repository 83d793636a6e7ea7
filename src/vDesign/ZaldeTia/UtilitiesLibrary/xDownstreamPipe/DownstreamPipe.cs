/*
 * Selects, or deletes, the straight run of pipe that continues from one picked pipe. Process takes
 * two picks on pipes, finds the element at the chosen end of the first pipe, and walks outward
 * layer by layer through connected elements. A seen map keyed by element id ensures each element
 * is expanded at most once. The walk obeys the static switches in DownstreamPipeOptions, and
 * ProxyDownstreamPipeOptions writes straight through to them for data binding, so a bound dialog
 * changes what the next Process call does. The collected ids then either become the new selection
 * or are deleted, with sprinkler ids kept out of the deletion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using BelsaVia;
using FenmeRia;
using ZenbeRel;

namespace ZaldeTia.UtilitiesLibrary.xDownstreamPipe
{
    /// <summary>
    /// Holds no state of its own; every setting Process uses is read from the static
    /// DownstreamPipeOptions at the time of the call.
    /// </summary>
    internal class DownstreamPipe
    {
        /// <summary>
        /// Returns 1 when the command finishes or the user cancels a pick, and 0 after logging any
        /// other exception. The two early returns on a size or direction mismatch at the start
        /// element also return 1, but they leave before the final step, so neither the selection
        /// nor the model changes.
        /// </summary>
        public static int Process(UIApplication uiapp)
        {
            UIDocument? uidoc = uiapp.ActiveUIDocument;
            Document? doc = uidoc.Document;

            try
            {
                // The second pick receives the first picked element. The two pick points together
                // decide which end of the first pipe the walk leaves from.
                PickUtils.PointPickElement ppe1 = PickUtils.PickPipePoint(uidoc, null);
                PickUtils.PointPickElement ppe2 = PickUtils.PickPipePoint(uidoc, ppe1.element);

                // Only the first pick's element is used as the start pipe. Its line direction and
                // diameter are the references that all later direction and size tests compare
                // against.
                Pipe? pipe = ppe1.element as Pipe;
                long pipe_id = GetElementId.getElementId(pipe.Id);
                XYZ? startStraightDirection = ((pipe.Location as LocationCurve)?.Curve as Line)?.Direction;
                double startSize = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();

                // Seeding the list with the pipe keeps it in the result even when no start element
                // is found.
                List<ElementId> allElementIds = new List<ElementId> { pipe.Id }; // Initialize with the pipe's ID


                // With AddToSelection set, the ids in DownstreamPipeOptions.ElementIds stay in the
                // result, so the new selection extends an earlier one; in cleanup mode they are
                // deleted as well.
                if (DownstreamPipeOptions.AddToSelection)
                {
                    // Add the previously selected ids
                    allElementIds.AddRange(DownstreamPipeOptions.ElementIds);
                }

                // An id present here is never expanded again, which stops the walk from looping
                // back through the network. Elements rejected on direction also stay here, so they
                // are not reconsidered.
                Dictionary<long, ConnectedPipeUtils.ConnectedElementGroup> seen = new Dictionary<long, ConnectedPipeUtils.ConnectedElementGroup>();

                // Info about the first pipe in the connection
                seen[pipe_id] = new ConnectedPipeUtils.ConnectedElementGroup(pipe);
            
                // Picks the end element of the first pipe from the two pick points. When it is
                // null, the walk is skipped and the result holds only the pipe plus any earlier
                // ids.
                Element startElement = seen[pipe_id].GetClosestEndElement(ppe1.pick_point, ppe2.pick_point);

                HashSet<ElementId> sprinklers = new HashSet<ElementId>();

                if (startElement != null)
                {
                    long start_element_id = GetElementId.getElementId(startElement.Id);

                    seen[start_element_id] = new ConnectedPipeUtils.ConnectedElementGroup(startElement);
                    // The start element's connector that faces the pipe gives the size and axis at
                    // the joint. The diameter is twice its radius, and BasisZ is the connector's
                    // pointing direction.
                    double start_element_connected_element_size = seen[start_element_id].element_connector_map[pipe_id].Radius * 2.0;
                    XYZ start_direction = seen[start_element_id].element_connector_map[pipe_id].CoordinateSystem.BasisZ;

                    // stop on size changes
                    if (DownstreamPipeOptions.StopOnSizeChange && Math.Abs(start_element_connected_element_size - startSize) > 0.00001)
                    {
                        // Reached only when the sizes differ by more than 0.00001. For example, a
                        // 0.5 pipe diameter against a connector radius of 0.25 gives 0.5 and
                        // passes, while a radius of 0.2 gives 0.4 and lands here.
                        if (DownstreamPipeOptions.IncludeSizeChangeElement)
                        {
                            allElementIds.Add(seen[start_element_id].base_element.Id);
                        }

                        // The boundary element added just above is never applied, because this
                        // return skips the selection and deletion step.
                        return 1;
                    }
                    // stop on direction changes
                    if (!isValidDirectionPass(start_direction, startStraightDirection))
                    {
                        // A start connector whose axis is neither parallel nor opposite to the
                        // pipe ends the command here, again without applying the result.
                        return 1;
                    }

                    // add the element
                    allElementIds.Add(startElement.Id);

                    // get everything connected to the start element
                    List<Element> iterate = new List<Element>();

                    // Seeds the first layer with neighbours of the start element whose connector
                    // back to it matches the start size. Any neighbour already in seen, such as
                    // the start pipe if it is listed, is dropped later at the seen check.
                    foreach (Element connected_element in seen[start_element_id].connected_elements)
                    {
                        // Builds a throwaway group for the neighbour only to read the size of its
                        // connector toward the start element. This group is not stored in seen.
                        double connected_element_connected_element_size = new ConnectedPipeUtils.ConnectedElementGroup(connected_element).element_connector_map[start_element_id].Radius * 2.0;
                        if (DownstreamPipeOptions.StopOnSizeChange && Math.Abs(connected_element_connected_element_size - startSize) > 0.00001)
                        {
                            if (DownstreamPipeOptions.IncludeSizeChangeElement)
                            {
                                allElementIds.Add(seen[start_element_id].base_element.Id);
                            }

                            continue;
                        }

                        iterate.Add(connected_element);
                    }

                    // iterate to get everything connected to the start element
                    while (iterate.Count > 0)
                    {
                        // Runs a breadth-first walk: each pass expands the current layer and
                        // collects the next one, and the loop ends when a pass queues nothing new.
                        List<Element> next = new List<Element>();

                        foreach (Element element in iterate)
                        {
                            long element_id = GetElementId.getElementId(element.Id);
                            
                            // An element reached twice in one layer is expanded only once, because
                            // the first visit enters it in seen.
                            if (!seen.ContainsKey(element_id))
                            {
                                seen[element_id] = new ConnectedPipeUtils.ConnectedElementGroup(element);

                                // A pipe not parallel to the start pipe is entered in seen but is
                                // neither added nor expanded, so that branch ends there. Non-pipe
                                // elements are not direction-tested at this step.
                                if (seen[element_id].IsPipe() && !isValidDirectionPass(seen[element_id].Direction(), startStraightDirection))
                                {
                                    continue;
                                }

                                allElementIds.Add(element.Id);

                                // Sprinklers are recorded so that cleanup mode can keep them while
                                // deleting the pipe around them.
                                if (seen[element_id].IsSprinkler())
                                {
                                    sprinklers.Add(element.Id);
                                }

                                // Each unseen neighbour is tested through its own connector toward
                                // the current element before it may join the next layer.
                                foreach (Element connected_element in seen[element_id].connected_elements)
                                {
                                    long connected_element_id = GetElementId.getElementId(connected_element.Id);

                                    if (!seen.ContainsKey(connected_element_id))
                                    {
                                        ConnectedPipeUtils.ConnectedElementGroup seen_connected_element = new ConnectedPipeUtils.ConnectedElementGroup(connected_element);
                                        double seen_connected_element_connected_element_size = seen_connected_element.element_connector_map[element_id].Radius * 2.0;
                                        XYZ seen_connected_element_direction = seen_connected_element.element_connector_map[element_id].CoordinateSystem.BasisZ;

                                        // stop on size changes
                                        if (DownstreamPipeOptions.StopOnSizeChange && Math.Abs(seen_connected_element_connected_element_size - startSize) > 0.00001)
                                        {
                                            // With IncludeSizeChangeElement set, a neighbour of a
                                            // different size is added as the boundary of the run.
                                            // It is not queued, so nothing beyond it is reached
                                            // from this side.
                                            if (DownstreamPipeOptions.IncludeSizeChangeElement)
                                            {
                                                allElementIds.Add(connected_element.Id);
                                                
                                                if (seen_connected_element.IsSprinkler())
                                                {
                                                    sprinklers.Add(connected_element.Id);
                                                }
                                            }

                                            continue;                                            
                                        }

                                        // stop on direction changes
                                        if (isValidDirectionPass(seen_connected_element_direction, startStraightDirection))
                                        {
                                            // Only neighbours whose connector axis lines up with
                                            // the start pipe go forward. When
                                            // StopOnDirectionChange is off, every neighbour passes
                                            // this test.
                                            next.Add(connected_element);
                                        }
                                    }
                                }
                            }
                        }

                        iterate = next;
                    }
                }
                
                // proceed with either deleting or showing the results
                if (DownstreamPipeOptions.CleanupPipe)
                {
                    // All deletions run inside one transaction and are committed together.
                    Transaction t = new Transaction(doc, "Cleanup Pipe");
                    t.Start();

                    // Sprinkler ids are excluded here, so sprinklers remain in the model even
                    // though they are in the collected set.
                    List<ElementId> removeAllElementIds = allElementIds.Where(x => !sprinklers.Contains(x)).ToList();
                    doc.Delete(removeAllElementIds);

                    t.Commit();
                }
                else
                {
                    // Without cleanup, the collected ids replace the current selection.
                    uidoc.Selection.SetElementIds(allElementIds);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return 1; }
            catch (Exception e) 
            {
                // Any other failure, including one raised during the walk, is logged and reported
                // as 0.
                log.fatal(log.eApp.REVIT, "Pipe pick failed / cancelled: " + e.Message, true);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Returns true when direction checks are off. Otherwise it returns true only if the two
        /// directions match or are opposites within IsAlmostEqualTo's tolerance. For example,
        /// (1,0,0) against (-1,0,0) passes through the negated test, while (0,1,0) against (1,0,0)
        /// fails both tests.
        /// </summary>
        private static bool isValidDirectionPass(XYZ? direction_check, XYZ? direction)
        {
            if (!DownstreamPipeOptions.StopOnDirectionChange) return true;

            bool positive_result = direction_check.IsAlmostEqualTo(direction);
            bool negative_result = direction_check.Negate().IsAlmostEqualTo(direction);

            if (!positive_result && !negative_result) return false;

            return true;
        }
    }

    /// <summary>
    /// These are shared static settings that DownstreamPipe.Process reads on each run. The proxy
    /// below reads and writes four of them; ElementIds and CleanupPipe are not exposed through it.
    /// </summary>
    public static class DownstreamPipeOptions
    {
        public static bool StopOnDirectionChange = false;
        public static bool StopOnSizeChange = false;
        public static bool IncludeSizeChangeElement = false;
        public static bool AddToSelection = false;
        public static List<ElementId> ElementIds = new List<ElementId>();
        public static bool CleanupPipe = false;
    }

    /// <summary>
    /// A binding wrapper with no fields of its own. Every property reads or writes
    /// DownstreamPipeOptions, so all instances share one state, and each setter raises
    /// PropertyChanged even when the value is unchanged.
    /// </summary>
    public class ProxyDownstreamPipeOptions : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public ProxyDownstreamPipeOptions()
        {
        }

        /// <summary>
        /// Writes through the property setters, so constructing an instance changes the global
        /// options and raises notifications.
        /// </summary>
        public ProxyDownstreamPipeOptions(bool stopOnDirectionChange, bool stopOnSizeChange, bool includeSizeChangeElement, bool addToSelection)
        {
            StopOnDirectionChange = stopOnDirectionChange;
            StopOnSizeChange = stopOnSizeChange;
            IncludeSizeChangeElement = includeSizeChangeElement;
            AddToSelection = addToSelection;
        }

        /// <summary>
        /// Shows the include-boundary option only while StopOnSizeChange is on; Process reads
        /// IncludeSizeChangeElement only inside size-change checks.
        /// </summary>
        public Visibility CanSeeIncludeChangeElement
        { 
            get
            {
                if (!StopOnSizeChange) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public bool StopOnDirectionChange { 
            
            get => DownstreamPipeOptions.StopOnDirectionChange; 
            set 
            {
                DownstreamPipeOptions.StopOnDirectionChange = value;
                OnPropertyChanged("StopOnDirectionChange");
            }
        }

        public bool StopOnSizeChange { 
            get => DownstreamPipeOptions.StopOnSizeChange; 
            set 
            {
                DownstreamPipeOptions.StopOnSizeChange = value;
                OnPropertyChanged("StopOnSizeChange");
                // CanSeeIncludeChangeElement is computed from this value, so its notification must
                // follow for the bound visibility to refresh.
                OnPropertyChanged("CanSeeIncludeChangeElement");
            } 
        }

        public bool IncludeSizeChangeElement { 
            get => DownstreamPipeOptions.IncludeSizeChangeElement; 
            set 
            {
                DownstreamPipeOptions.IncludeSizeChangeElement = value;
                OnPropertyChanged("IncludeSizeChangeElement");
            } 
        }

        public bool AddToSelection { 
            get => DownstreamPipeOptions.AddToSelection; 
            set 
            {
                DownstreamPipeOptions.AddToSelection = value;
                OnPropertyChanged("AddToSelection");
            } 
        }
    }
}
