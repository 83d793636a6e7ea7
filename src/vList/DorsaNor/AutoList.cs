/*
 * Walks a connected pipe network outward from a picked start pipe and splits it into AutoPath
 * runs, one round at a time. The constructor seeds to_resolve with the start path and with one
 * path per pipe joined to the start group. Run then calls resolvePath on each pending path.
 * resolvePath extends that path in place and returns new branch paths, which become the next
 * round's work. The claimed id set is filled by addToPath and by the consumed-pipe lists, and it
 * keeps an element from being placed twice. Connection groups are built on demand and cached by
 * element id in the shared JALTATORData.resolved dictionary, which the walk reads throughout.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using System.Linq;
using FenmeRia;

namespace DorsaNor
{
	class AutoList
    {
        /// <summary>
        /// Receives finished paths. The start path lands here directly when no closest end element
        /// is found. Other paths land here only if they still hold elements after their resolvePath
        /// round.
        /// </summary>
        public List<AutoPath> Paths = new List<AutoPath>();
        /// <summary>
        /// Ids of elements that some path already owns or that were consumed between pipes. Every
        /// branch and descent checks this set first, so once an id is added it is skipped for the
        /// rest of the walk.
        /// </summary>
        HashSet<long> claimed = new HashSet<long>();
        /// <summary>
        /// Work list for the current round. Run replaces it with the branches that round produced,
        /// so the walk ends when a round yields no new paths.
        /// </summary>
        List<AutoPath> to_resolve = new List<AutoPath>();

        /// <summary>
        /// Result of newPathForPipe. None keeps the pipe on the current path. Pipe starts a new
        /// path and claims the pipe. Tap starts a new path, or splits at the pipe's ends when it
        /// has two end elements.
        /// </summary>
        enum NewPathType
        {
            None,
            Pipe,
            Tap
        }

		public AutoList(PickUtils.PointPickElement from, PickUtils.PointPickElement to)
        {
            // Both picks must be pipes, since a different element type makes these casts throw.
            Pipe fromPipe = (Pipe) from.element;
            Pipe toPipe = (Pipe) to.element;

            long fromId = GetElementId.getElementId(fromPipe.Id);
            long toId = GetElementId.getElementId(toPipe.Id);


            // Replaces any cached group for the start pipe, so a stale entry left in the shared
            // JALTATORData.resolved cache from an earlier run is not reused.
            JALTATORData.resolved[fromId] = new ConnectedPipeUtils.ConnectedElementGroup(fromPipe);

            // The start pipe is the first element of the start path and is claimed at once.
            AutoPath startPath = new AutoPath();
            addToPath(fromPipe, startPath);
            // If the start group reports an end element for the two pick points, it is stored as
            // FirstElement. resolvePath then follows only that element instead of every non-End
            // connection. With no such element, the start path is final as it stands.
            Element elem = JALTATORData.resolved[fromId].GetClosestEndElement(from.pick_point, to.pick_point);
            if (elem != null)
            {
                startPath.FirstElement = elem;
                to_resolve.Add(startPath);
            } else
            {
                Paths.Add(startPath);
            }

            // Pipes joined to the start group each seed their own path. The pieces consumed on the
            // way to each pipe are claimed before the pipe is added, so the walk does not revisit
            // them.
            ConnectedPipeUtils.ConsumedPipe connected_pipe = ConnectedPipeUtils.getConnectedPipeIds(JALTATORData.resolved[fromId], JALTATORData.resolved);
            foreach (long id in connected_pipe.ConnectedIds)
            {
                AutoPath autoPath = new AutoPath();
                foreach (long consumed_id in connected_pipe.ConsumedIds[id])
                {
                    claimed.Add(consumed_id);
                }
                addToPath(JALTATORData.resolved[id].base_element, autoPath);
   
                to_resolve.Add(autoPath);
            }


            // Runs the whole walk inside the constructor, so Paths is complete when construction
            // returns.
            Run();
        }

        void Run()
        {
            while (to_resolve.Count > 0)
            {
                List<AutoPath> new_to_resolve = new List<AutoPath>();
                foreach (var p in to_resolve)
                {
                    // A path can be empty when addToPath refused a claimed element. Such a path is
                    // dropped, and resolvePath is not called on it because resolvePath needs
                    // p.Last().
                    if (p.Count == 0)
                    {
                        continue;
                    }

                    // resolvePath may append to p in place, so the count check below is made after
                    // the call.
                    List<AutoPath> results = resolvePath(p);

                    new_to_resolve.AddRange(results);

                    if(p.Count > 0)
                    {
                        Paths.Add(p);
                    }
                }

                // Branches found this round become the next round. Elements claimed this round are
                // already in claimed when they are looked at again.
                to_resolve = new_to_resolve;
            }
        }

        List<AutoPath> resolvePath(AutoPath p)
        {
            List<AutoPath> extra = new List<AutoPath>();

            // Requires p.Last() to be cached in JALTATORData.resolved. addToPath guarantees this
            // for every element it adds.
            ConnectedPipeUtils.ConnectedElementGroup current = JALTATORData.resolved[p.Last()];

            List<Element> current_children;
            // A pinned FirstElement limits the first pass to that single element. Otherwise every
            // element attached to the current group through a non-End connector is a candidate.
            if (p.FirstElement != null)
            {
                current_children = new List<Element>() { p.FirstElement };
            } else
            {
                current_children = current.GetElementsNotOfConnectorType(ConnectorType.End);
            }

            // When the path ends on a pipe, each pipe joined to it, other than a stop element,
            // starts a branch path linked back to p by p's Guid.
            if (current.IsPipe())
            {
                ConnectedPipeUtils.ConsumedPipe connected_pipe = ConnectedPipeUtils.getConnectedPipeIds(current, JALTATORData.resolved);
          
                foreach (long id in connected_pipe.ConnectedIds)
                {
                    // Ids in JALTATORData.StopElements are never followed.
                    if (JALTATORData.StopElements.Contains(id))
                    {
                        continue;
                    }

                    AutoPath autoPath = new AutoPath();
                    autoPath.Associated(p.Guid);

                    foreach (long consumed_id in connected_pipe.ConsumedIds[id])
                    {
                        claimed.Add(consumed_id);
                    }

                    addToPath(JALTATORData.resolved[id].base_element, autoPath);

                    extra.Add(autoPath);
                }
            }

            // Walks level by level. Each pass gathers the next elements into pseudo_children, and
            // the loop ends when a pass gathers none.
            while (current_children.Count > 0)
            {
            List<Element> pseudo_children = new List<Element>();
            foreach (Element e in current_children)
            {
                long id = eid(e);
                // Elements already on p, claimed elsewhere, or listed as stop elements end the
                // walk on that side.
                if(p.Contains(e) || claimed.Contains(id) || JALTATORData.StopElements.Contains(id))
                {
                    continue;
                }

                ConnectedPipeUtils.ConnectedElementGroup child = getCEG(e);

                Connector last_connector = null;

                // Only fittings with more than two End connectors act as split points, which means
                // three or more ends. Fittings with two or fewer ends fall through to the pipe or
                // inline cases.
                if (child.connector_map.ContainsKey(ConnectorType.End) && child.connector_map[ConnectorType.End].Count > 2)
                {
                    // Finds the connector the walk entered through. That is the one facing p's
                    // last element or, failing that, the most recent earlier path element the
                    // fitting touches. If none matches, the fitting is skipped.
                    if (!child.element_connector_map.ContainsKey(p.Last()))
                    {
                        foreach (long preID in p.Path.AsEnumerable().Reverse())
                        {
                            if (child.element_connector_map.ContainsKey(preID))
                            {
                                last_connector = child.element_connector_map[preID];
                                break;
                            }
                        }

                        if (last_connector == null)
                        {
                            continue;
                        }
                    } else
                    {
                        last_connector = child.element_connector_map[p.Last()];
                    }

                    // Becomes true when the fitting was placed into a fake-tee branch. In that
                    // case it is not appended to p after the loop.
                    bool added = false;

                    foreach (Element cons in child.connected_elements)
                    {
                        long cons_id = eid(cons);
                        if(p.Contains(cons) || claimed.Contains(cons_id) || JALTATORData.StopElements.Contains(cons_id))
                        {
                            continue;
                        }

                        Connector test_connection = child.element_connector_map[cons_id];
                        // A connection whose direction differs from the entry connector leaves the
                        // run as a branch. A connection that does not differ continues p through
                        // pseudo_children.
                        if (ConnectorUtilities.connectorDirectionDiffers(last_connector, test_connection))
                        {
                            AutoPath cAutoPath = new AutoPath();
                            cAutoPath.Associated(p.Guid);

                            ConnectedPipeUtils.ConnectedElementGroup cons_ceg = getCEG(cons);
                            // The result picks one of three cases. Either there is no aligned
                            // connector, or there is one whose origin lies more than 0.00001 away,
                            // or there is one at the same point, which gives a fake tee.
                            Connector alignedConnector = ConnectorUtilities.getAlignedConnector(child.base_element, test_connection, false);
                            if (alignedConnector == null)
                            {
                                //No tapping is occurring
                                if (!cons_ceg.IsPipe())
                                {
                                    // A non-pipe neighbour is recorded on p and claimed. Each pipe
                                    // reachable beyond it starts a branch, and the pieces crossed
                                    // on the way are claimed and added to p's claimed list.
                                    p.ExtraConnectedElements.Add(cons_ceg);
                                    claimed.Add(cons_ceg.Id());

                                    ConnectedPipeUtils.ConsumedPipe pipes = ConnectedPipeUtils.getPathsToPipes(cons_ceg.base_element, child.element_next_connector_map[cons_id]);
                                    foreach (long pid in pipes.ConnectedIds)
                                    {
                                        AutoPath pAutoPath = new AutoPath();
                                        pAutoPath.Associated(p.Guid);

                                        foreach (long pc_id in pipes.ConsumedIds[pid])
                                        {
                                            claimed.Add(pc_id);
                                            p.AddClaimed(DalsaVia.appInfo.rt.doc.GetElement(GetElementId.createElementId(pc_id)));
                                        }

                                        addToPath(DalsaVia.appInfo.rt.doc.GetElement(GetElementId.createElementId(pid)), pAutoPath);
                                        extra.Add(pAutoPath);
                                    }
                                }
                                else
                                {
                                    // A pipe neighbour starts its branch path directly.
                                    addToPath(cons, cAutoPath);
                                    extra.Add(cAutoPath);
                                }
                            } else if(test_connection.Origin.DistanceTo(alignedConnector.Origin) > 0.00001)
                            {
                                //End to End

                                //Automatically break for now
                                if (!cons_ceg.IsPipe())
                                {
                                    // Treated the same way as the case with no aligned connector:
                                    // non-pipes are absorbed into p, and each pipe beyond starts a
                                    // branch.
                                    p.ExtraConnectedElements.Add(cons_ceg);
                                    claimed.Add(cons_ceg.Id());

                                    ConnectedPipeUtils.ConsumedPipe pipes = ConnectedPipeUtils.getPathsToPipes(cons_ceg.base_element, child.element_next_connector_map[cons_id]);
                                    foreach (long pid in pipes.ConnectedIds)
                                    {
                                        AutoPath pAutoPath = new AutoPath();
                                        pAutoPath.Associated(p.Guid);

                                        foreach (long pc_id in pipes.ConsumedIds[pid])
                                        {
                                            claimed.Add(pc_id);
                                            p.AddClaimed(DalsaVia.appInfo.rt.doc.GetElement(GetElementId.createElementId(pc_id)));
                                        }

                                        addToPath(DalsaVia.appInfo.rt.doc.GetElement(GetElementId.createElementId(pid)), pAutoPath);
                                        extra.Add(pAutoPath);
                                    }
                                }
                                else
                                {
                                    addToPath(cons, cAutoPath);
                                    extra.Add(cAutoPath);
                                }
                            }
                            else
                            {
                                //One straight fake tap

                                addToPath(child.base_element, cAutoPath);
                                addToPath(cons, cAutoPath);

                                // The branch holds the fitting followed by cons. The first
                                // addToPath claims the fitting, so a second fake-tee connection on
                                // the same fitting gets a branch holding only its cons.
                                cAutoPath.FakeTeeInlet = true;

                                extra.Add(cAutoPath);

                                // Stops the step after the loop from trying to append this fitting
                                // to p as well.
                                added = true;
                            }
                        } else
                        {
                            // A same-direction neighbour continues p and is examined on the next
                            // pass.
                            pseudo_children.Add(cons);
                        }

                    }

                    // With no fake-tee branch taking the fitting, the fitting stays on p as a
                    // pass-through.
                    if (!added)
                    {
                        addToPath(child.base_element, p);
                    }
                }
                else if (child.IsPipe())
                {
                    // Pipes joined to this child pipe branch off the same way as the pipes joined
                    // to the path's last pipe above.
                    ConnectedPipeUtils.ConsumedPipe connected_pipe = ConnectedPipeUtils.getConnectedPipeIds(child, JALTATORData.resolved);
                    foreach (long pipe_id in connected_pipe.ConnectedIds)
                    {
                        if (JALTATORData.StopElements.Contains(pipe_id))
                        {
                            continue;
                        }

                        AutoPath autoPath = new AutoPath();
                        autoPath.Associated(p.Guid);

                        foreach (long consumed_id in connected_pipe.ConsumedIds[pipe_id])
                        {
                            claimed.Add(consumed_id);
                        }

                        addToPath(JALTATORData.resolved[pipe_id].base_element, autoPath);

                        extra.Add(autoPath);
                    }

                    {
                        // Decides whether this pipe breaks off from p, going by the JALTATORData break
                        // rules, before it is appended.
                        NewPathType newPath = newPathForPipe(p, child);

                        // None appends the pipe to p and keeps walking. Pipe and Tap split the run
                        // instead.
                        if (newPath != NewPathType.None)
                        {
                            List<Element> end_connectors = child.GetEndElements();

                            // One or fewer end elements, or any Pipe break, put the child into a
                            // new path on its own.
                            if (end_connectors.Count <= 1 || newPath == NewPathType.Pipe)
                            {
                                AutoPath autoPath = new AutoPath();
                                autoPath.Associated(p.Guid);

                                // The pipe is claimed only for a Pipe break. For a Tap with at
                                // most one end element it stays unclaimed, so a later addToPath
                                // does not reject it.
                                addToPath(child.base_element, autoPath, newPath == NewPathType.Pipe);

                                extra.Add(autoPath);
                            } else if(end_connectors.Count == 2)
                            {
                                // A Tap pipe with exactly two end elements is split. Its first end
                                // element is handled first, and then the pipe itself gets a
                                // separate path.
                                ConnectedPipeUtils.ConnectedElementGroup nextChild = getCEG(end_connectors[0]);

                                if (!nextChild.IsPipe())
                                {
                                    p.ExtraConnectedElements.Add(nextChild);
                                    claimed.Add(nextChild.Id());

                                    // The connector is looked up in the child's next-connector map
                                    // by the end element's id, and the search for pipes starts
                                    // there.
                                    ConnectedPipeUtils.ConsumedPipe pipes = ConnectedPipeUtils.getPathsToPipes(nextChild.base_element, child.element_next_connector_map[nextChild.Id()]);
                                    foreach (long pid in pipes.ConnectedIds)
                                    {
                                        AutoPath pAutoPath = new AutoPath();
                                        pAutoPath.Associated(p.Guid);

                                        foreach (long pc_id in pipes.ConsumedIds[pid])
                                        {
                                            claimed.Add(pc_id);
                                            p.AddClaimed(DalsaVia.appInfo.rt.doc.GetElement(GetElementId.createElementId(pc_id)));
                                        }

                                        addToPath(DalsaVia.appInfo.rt.doc.GetElement(GetElementId.createElementId(pid)), pAutoPath);
                                        extra.Add(pAutoPath);
                                    }
                                }
                                else
                                {
                                    AutoPath autoPath = new AutoPath();
                                    autoPath.Associated(p.Guid);

                                    addToPath(nextChild.base_element, autoPath);

                                    extra.Add(autoPath);
                                }

                                {
                                    AutoPath autoPath = new AutoPath();
                                    autoPath.Associated(p.Guid);

                                    addToPath(child.base_element, autoPath);

                                    extra.Add(autoPath);
                                }
                            }
                        }
                        else
                        {
                            // No break applies, so the pipe joins p and its end elements become
                            // the next candidates.
                            addToPath(child.base_element, p);
                            pseudo_children.AddRange(child.GetEndElements());
                        }
                    }
                } else
                {
                    // Elements that are neither split fittings nor pipes are treated as inline.
                    // They join p and the walk continues through their end elements.
                    addToPath(child.base_element, p);
                    pseudo_children.AddRange(child.GetEndElements());
                }
            }

            current_children = pseudo_children;
            }

            // Only the branch paths are returned. Growth of p itself has already happened in
            // place.
            return extra;
        }

        /// <summary>
        /// Compares the candidate pipe with the path's first group. The rules are checked in order,
        /// and the first that matches decides.
        /// </summary>
        NewPathType newPathForPipe(AutoPath p, ConnectedPipeUtils.ConnectedElementGroup current)
        {
            ConnectedPipeUtils.ConnectedElementGroup initial = p.First;

            if (JALTATORData.BreakOnPipeType && initial.Name() != current.Name())
            {
                return NewPathType.Pipe;
            }

            if (JALTATORData.BreakOnDirectionChange)
            {
                XYZ a = initial.Direction();
                XYZ b = current.Direction();
                // Parallel pipes count as the same direction in either sense. For example, (1,0,0)
                // and (-1,0,0) give no break, while (1,0,0) and (0,0,1) return Pipe.
                if (!a.IsAlmostEqualTo(b) && !a.Negate().IsAlmostEqualTo(b))
                {
                    return NewPathType.Pipe;
                }
            }

            if (JALTATORData.BreakAboveSize && initial.Size != current.Size)
            {
                // For example, with BreakAboveSizeV at 50, an initial SizeValue of 65 meeting a
                // different size returns Pipe. An initial value of 40 passes on to the below-size
                // check.
                if(initial.SizeValue > JALTATORData.BreakAboveSizeV)
                {
                    return NewPathType.Pipe;
                }
            }

            if (JALTATORData.BreakBelowSize && initial.Size != current.Size)
            {
                if (initial.SizeValue < JALTATORData.BreakBelowSizeV)
                {
                    return NewPathType.Pipe;
                }
            }

            // If p's last element is a tap, the candidate branches as a Tap.
            if (p.Resolved.ContainsKey(p.Last()) && p.Resolved[p.Last()].IsTap())
            {
                return NewPathType.Tap;
            }

            return NewPathType.None;
        }

        /// <summary>
        /// Returns false and leaves p unchanged when the element is already claimed. It also caches
        /// a connection group for the element, as the walk relies on finding every path element in
        /// JALTATORData.resolved.
        /// </summary>
        bool addToPath(Element e, AutoPath p, bool addToClaimed = true)
        {
            long id = eid(e);
            if (isClaimed(id))
            {
                return false;
            }

            if (!JALTATORData.resolved.ContainsKey(id))
            {
                JALTATORData.resolved[id] = new ConnectedPipeUtils.ConnectedElementGroup(e);
            }

            p.Add(e);

            // With addToClaimed false, the element joins p but other paths can still take it.
            if (addToClaimed)
            {
                claimed.Add(id);
            }

            return true;
        }

        bool isClaimed(long id)
        {
            return claimed.Contains(id);
        }

        /// <summary>
        /// Converts the element's ElementId to the long key used by claimed and
        /// JALTATORData.resolved.
        /// </summary>
        long eid(Element e)
        {
            return GetElementId.getElementId(e.Id);
        }

        long eid(ConnectedPipeUtils.ConnectedElementGroup e)
        {
            return GetElementId.getElementId(e.base_element.Id);
        }

        /// <summary>
        /// Gets or builds the cached connection group for an element in the shared
        /// JALTATORData.resolved, which persists across AutoList instances.
        /// </summary>
        ConnectedPipeUtils.ConnectedElementGroup getCEG(Element e)
        {
            long id = eid(e);
            if (!JALTATORData.resolved.ContainsKey(id))
            {
                JALTATORData.resolved[id] = new ConnectedPipeUtils.ConnectedElementGroup(e);
            }

            return JALTATORData.resolved[id];
        }
	}
}
