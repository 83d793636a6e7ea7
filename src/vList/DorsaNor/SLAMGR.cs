/*
 * Tracks a toggled selection of pipes in a Revit model and turns chains of connected elements into
 * grouped pipe lines. Process adds or removes a pipe: selecting it records it and its connected
 * elements, marks unselected neighbour pipes as reachable and puts text notes beside tees;
 * deselecting undoes this and deletes those notes. GetPipeLine and getLine walk outward from an
 * element group along pipes with the same name and straight-through tee or cross connectors.
 * Resolve walks a Pathway, claims elements in the shared JALTATORData sets and splits pipes and
 * fittings into lists of PipeLine objects; PickBetween finds a path between two picked points and
 * passes it to Resolve.
 */
namespace DorsaNor
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Plumbing;
    using ReachablePipes;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using FenmeRia;
    using static System.Net.Mime.MediaTypeNames;
    using static FenmeRia.ConnectedPipeUtils;

    public class SLAMGR
    {
        /// <summary>
        /// First pipe ever selected through Process; it is set once and not changed by a later
        /// deselect.
        /// </summary>
        private Pipe firstPipe;

        /// <summary>
        /// Ids of selected pipes plus every element connected to them when they were selected;
        /// repeated selects can add the same id more than once.
        /// </summary>
        private List<ElementId> selected = new List<ElementId>();

        /// <summary>
        /// Ids of pipes next to a selected pipe that were not themselves selected at that time;
        /// getReachable merges this with selected.
        /// </summary>
        private List<ElementId> reachable = new List<ElementId>();

        /// <summary>
        /// For each selected pipe, the neighbour pipes that were unselected when it was selected;
        /// the entry is replaced on each new select of that pipe.
        /// </summary>
        private Dictionary<ElementId, List<Pipe>> reachableFrom = new Dictionary<ElementId, List<Pipe>>();

        /// <summary>
        /// Text notes placed beside tees, keyed by tee id, so each tee gets at most one note and
        /// removeTextNodes can find and delete it.
        /// </summary>
        private Dictionary<ElementId, TextNote> notes = new Dictionary<ElementId, TextNote>();

        public SLAMGR()
        {
        }

        /// <summary>
        /// Toggles p: a pipe already in selected is deselected, any other pipe is selected.
        /// </summary>
        public void Process(Pipe p)
        {
            if (selected.Contains(p.Id))
            {
                deselect(p);
            }
            else
            {
                // Only the very first selection is remembered here.
                if (this.firstPipe == null)
                {
                    this.firstPipe = p;
                }
                select(p);
            }
            build();
        }

        void build()
        {
        }

        private void deselect(Pipe p)
        {
            // Collects p, its connected elements and its unselected neighbour pipes, then takes
            // them all out of selected. Example: deselecting pipe A joined by fittings to
            // unselected pipe B removes B from reachable, removes A and its fittings from
            // selected, and puts A back into reachable.
            List<ElementId> effected = new List<ElementId> { p.Id };
            List<Element> connectedElements = ConnectorUtilities.getAllConnectedElements(p);
            // Notes are removed before the ids are gathered; only connected tees that carry a note
            // are affected.
            removeTextNodes(connectedElements);
            IEnumerable<ElementId> connected = connectedElements.Select(element => element.Id);
            effected.AddRange(connected);

            foreach (var connector in ConnectorUtilities.getAllConnectedElementConnectors(p))
            {
                Pipe connectedPipe = ConnectedPipeUtils.getFirstConnectedPipe(connector);
                if (connectedPipe != null && !selected.Contains(connectedPipe.Id))
                {
                    reachable.Remove(connectedPipe.Id);
                    effected.Add(connectedPipe.Id);
                }
            }

            // RemoveAll drops every copy of each id, so duplicates left by repeated selects are
            // cleared too.
            selected.RemoveAll(el => effected.Contains(el));

            reachable.Add(p.Id);
            setColor(effected, true, false);
        }


        /// <summary>
        /// Returns a new list with reachable ids first and selected ids after, so callers can
        /// change it without touching this object's state.
        /// </summary>
        internal List<ElementId> getReachable()
        {
            List<ElementId> items = new List<ElementId>(reachable);
            items.AddRange(selected);
            return items;
        }

        /// <summary>
        /// Adds p and its connected elements to selected and colours them, without updating
        /// reachable, reachableFrom or notes.
        /// </summary>
        private void selectX(Pipe p)
        {
            List<ElementId> affected = new List<ElementId> { p.Id };
            IEnumerable<ElementId> connected = ConnectorUtilities.getAllConnectedElements(p).Select(element => element.Id);
            affected.AddRange(connected);
            selected.AddRange(affected);
            setColor(affected, false, false);
        }

        private enum PipeDirection
        {
            X,
            Y,
            Z
        }
        /// <summary>
        /// Picks the axis with the largest absolute change between the curve points at parameters 0
        /// and 1. Z wins only when strictly larger than both others, and an X–Y tie goes to Y:
        /// deltas x=3, y=3, z=1 give Y, and x=y=z=2 also gives Y.
        /// </summary>
        private PipeDirection getDirection(Pipe p)
        {
            // Requires the pipe's location to be a LocationCurve.
            var lc = p.Location as LocationCurve;
            var p1 = lc.Curve.Evaluate(0, false);
            var p2 = lc.Curve.Evaluate(1, false);
            double x = Math.Abs(p1.X - p2.X);
            double y = Math.Abs(p1.Y - p2.Y);
            double z = Math.Abs(p1.Z - p2.Z);
            if (z > x && z > y)
            {
                return PipeDirection.Z;
            }
            if (x > y)
            {
                return PipeDirection.X;
            }
            return PipeDirection.Y;
        }

        /// <summary>
        /// remove text notes related to tees as the item is to be removed
        /// from consideration for pathway
        /// </summary>
        /// <param name="elements"></param>
        private void removeTextNodes(List<Element> elements)
        {
            foreach (Element element in elements)
            {
                if (notes.ContainsKey(element.Id))
                {
                    // Deleting from the document needs a Revit transaction opened by the caller.
                    JALTATORData.doc.Delete(notes[element.Id].Id);
                    // Dropping the key lets a later select place a fresh note on the same tee.
                    notes.Remove(element.Id);
                }
            }
        }

        /// <summary>
        /// add text notes to tees as they are being considered part of a pathway
        /// </summary>
        /// <param name="elements"></param>
        private void addTextNotes(List<Element> elements, PipeDirection direction)
        {

            foreach (Element element in elements)
            {
                // Skips elements that already have a note and any element that is not a tee.
                if (!notes.ContainsKey(element.Id) && ElementTypeUtils.isTee(element))
                {
                    var lp = element.Location as LocationPoint;
                    XYZ loc;
                    // The note is offset half a foot sideways from the tee, across the pipe's run:
                    // a pipe along X shifts it in Y, along Y shifts it in X, and a vertical pipe
                    // shifts it diagonally in plan. Example: a tee at (10, 4, 0) on an X pipe gets
                    // its note at (10, 4.5, 0).
                    if (direction == PipeDirection.X)
                    {
                        loc = lp.Point.Add(new XYZ(0, .5, 0));
                    }
                    else if (direction == PipeDirection.Y)
                    {
                        loc = lp.Point.Add(new XYZ(.5, 0, 0));
                    }
                    else
                    {
                        loc = lp.Point.Add(new XYZ(.5, .5, 0));
                    }
                    // The created note is stored so removeTextNodes can delete it when the pipe is
                    // deselected.
                    notes[element.Id] = AddNewTextNote("WOL", loc);
                }
            }
        }

        /// <summary>
        /// Records p and its connected elements as selected, labels connected tees using p's
        /// direction, then updates the reachable set from p's neighbours.
        /// </summary>
        private void select(Pipe p)
        {
            List<ElementId> affected = new List<ElementId> { p.Id };
            List<Element> connectedElements = ConnectorUtilities.getAllConnectedElements(p);
            IEnumerable<ElementId> connected = connectedElements.Select(element => element.Id);
            PipeDirection d = getDirection(p);
            addTextNotes(connectedElements, d);
            affected.AddRange(connected);
            selected.AddRange(affected);
            setColorR(affected, false, false);

            // p may already be reachable from an earlier selected neighbour; once selected it no
            // longer counts as reachable.
            reachable.RemoveAll(x => x == p.Id);

            var connectors = ConnectorUtilities.getAllConnectedElementConnectors(p);
            reachableFrom[p.Id] = new List<Pipe>();
            foreach (var connector in connectors)
            {
                Pipe connectedPipe = ConnectedPipeUtils.getFirstConnectedPipe(connector);
                // p and its connected elements were just added to selected, so only neighbour
                // pipes outside the selection become reachable and are recorded against p.
                if (connectedPipe != null && !selected.Contains(connectedPipe.Id))
                {
                    reachable.Add(connectedPipe.Id);
                    reachableFrom[p.Id].Add(connectedPipe);
                }
            }

            setColorR(reachable, false, true);
        }

        /// <summary>
        /// Builds the ordered run through pipe by walking out from each of its end elements. A
        /// group with more than two ends returns an empty list. The first walk is reversed and pipe
        /// appended, then the second walk follows: with walks [a1, a2] and [b1, b2] the result is
        /// [a2, a1, pipe, b1, b2]. With no ends the result is just [pipe].
        /// </summary>
        public List<ConnectedPipeUtils.ConnectedElementGroup> GetPipeLine(ConnectedPipeUtils.ConnectedElementGroup pipe)
        {
            List<ConnectedPipeUtils.ConnectedElementGroup> line = new List<ConnectedPipeUtils.ConnectedElementGroup>();
            List<Element> startElements = pipe.GetEndElements();
            if (startElements.Count > 2)
            {
                return line;
            }

            var found_line = new List<List<ConnectedPipeUtils.ConnectedElementGroup>>();

            foreach (Element start in startElements)
            {
                Dictionary<long, List<Element>> to_proc = new Dictionary<long, List<Element>>();
                // Each walk starts from the pipe's id so getLine knows which connector each
                // element was entered from.
                to_proc[pipe.Id()] = new List<Element> { start };
                found_line.Add(getLine(to_proc, pipe, found_line.Count > 0));
                // After the first end found_line holds one walk, which must be reversed to run
                // from the far end toward pipe; the second walk is appended unchanged.
                if (found_line.Count == 1)
                {
                    found_line[0].Reverse();
                    line.AddRange(found_line[0]);
                    line.Add(pipe);
                }
                else
                {
                    line.AddRange(found_line.Last());
                }
            }
            if (line.Count == 0)
            {
                line.Add(pipe);
            }
            return line;
        }


        /// <summary>
        /// Breadth-first walk in levels: to_process maps the id of the group an element was reached
        /// from to the elements to visit next. seen starts with ceg so the walk never steps back
        /// into it. Pipes are followed only when their Name equals ceg's; tees and crosses only
        /// through a qualifying connector; other fittings through all their end elements. The walk
        /// stops when a level finds nothing new, and line holds groups in visit order.
        /// </summary>
        private List<ConnectedPipeUtils.ConnectedElementGroup> getLine(Dictionary<long, List<Element>> to_process, ConnectedPipeUtils.ConnectedElementGroup ceg, bool forward)
        {
            List<ConnectedPipeUtils.ConnectedElementGroup> line = new List<ConnectedPipeUtils.ConnectedElementGroup>();
            HashSet<long> seen = new HashSet<long>();

            seen.Add(ceg.Id());
            while (to_process.Count > 0)
            {
                Dictionary<long, List<Element>> found = new Dictionary<long, List<Element>>();

                foreach (KeyValuePair<long, List<Element>> kvp in to_process)
                {
                    foreach (Element elem in kvp.Value)
                    {
                        var edEl = new ConnectedPipeUtils.ConnectedElementGroup(elem);
                        long id = edEl.Id();
                        if (!seen.Contains(id))
                        {
                            seen.Add(id);
                            if (edEl.IsPipe())
                            {
                                // A pipe with a different name ends the walk in that direction.
                                if (edEl.Name() == ceg.Name())
                                {
                                    line.Add(edEl);
                                    found[edEl.Id()] = edEl.GetEndElements();
                                }
                            }
                            else
                            {
                                if (edEl.IsTee() || edEl.IsCross())
                                {
                                    // The connector the walk entered through, looked up by the id
                                    // of the group it came from.
                                    Connector from_con = edEl.element_connector_map[kvp.Key];
                                    var connector_set = edEl.connector_map[ConnectorType.End];
                                    foreach (int c_id in connector_set)
                                    {
                                        var conn = edEl.connectors[c_id];
                                        // A branch connector counts as straight-through when it is
                                        // connected, is not the entry connector, has a matching
                                        // direction and lies within 1/384 foot (1/32 inch) of the
                                        // entry connector's origin.
                                        if (conn.Id != from_con.Id && conn.IsConnected && !ConnectorUtilities.connectorDirectionDiffers(from_con, conn) && from_con.Origin.DistanceTo(conn.Origin) <= (1.0 / 384.0))
                                        {
                                            // Only the element on the far side of that connector
                                            // is queued, so the walk continues along the run and
                                            // not into the branch.
                                            found[edEl.Id()] = new List<Element>() { edEl.connector_to_next_connector_map[c_id].Owner };
                                            line.Add(edEl);
                                        }
                                    }
                                }
                                else
                                {
                                    line.Add(edEl);
                                    found[edEl.Id()] = edEl.GetEndElements();
                                }
                            }
                        }
                    }
                }

                to_process = found;
            }
            return line;
        }

        /// <summary>
        /// Splits a Pathway into lists of PipeLine objects, marking each used element in
        /// JALTATORData.ALClaimedElements so later calls skip it. The result always holds at least
        /// one inner list, which may be empty. requirePassThru carries between elements and decides
        /// how the next pipe is placed.
        /// </summary>
        public List<List<PipeLine>> Resolve(ConnectedPipeUtils.Pathway path)
        {
            List<List<PipeLine>> line = new List<List<PipeLine>>();
            line.Add(new List<PipeLine>());
            List<PipeLine> curr_line = line.Last();
            PassThru requirePassThru = PassThru.NOPASSTHRU;

            if (path.Path.Count == 0)
            {
                return line;
            }

            AutoPath ap = path as AutoPath;
            if (ap != null)
            {
                // Maps the AutoPath's guid to the id of its first element.
                JALTATORData.APToRealClaimedIndex[ap.Guid] = path.First.Id();
            }

            int start_index = 0;

            // A path that starts with a fitting and is not a fake tee inlet produces no pipe
            // lines. For an AutoPath with a FromGuid, each unclaimed non-pipe element is claimed
            // globally and filed under that FromGuid.
            if (!path.First.IsPipe() && !path.FakeTeeInlet)
            {
                for (int i = 0; i < path.Count; i++)
                {
                    var tmp_ap = path as AutoPath;
                    if (tmp_ap != null && tmp_ap.FromGuid.HasValue)
                    {
                        if (!JALTATORData.GlobalExtraElements.ContainsKey(tmp_ap.FromGuid))
                        {
                            JALTATORData.GlobalExtraElements[tmp_ap.FromGuid] = new List<ConnectedElementGroup>();
                        }
                        if (!path[i].IsPipe() && !JALTATORData.GlobalExtraElementsClaimed.Contains(path[i].Id()))
                        {
                            JALTATORData.GlobalExtraElementsClaimed.Add(path[i].Id());
                            JALTATORData.GlobalExtraElements[tmp_ap.FromGuid].Add(path[i]);
                        }
                    }
                }
                return line;
            }
            else if (path.FakeTeeInlet)
            {
                // A fake tee inlet starts at the first pipe in the path; if that pipe is at index
                // 0 or there is none, nothing is resolved.
                for (int i = 0; i < path.Count; i++)
                {
                    if (path[i].IsPipe())
                    {
                        start_index = i;
                        break;
                    }
                }
                if (start_index == 0)
                {
                    return line;
                }
                requirePassThru = PassThru.FAKETEE;
            }

            // tmp_l holds a side list from GetPipeLine that is consumed before moving on in path;
            // tmp_c is the next index into it; joined turns true once a pipe has been placed.
            List<ConnectedPipeUtils.ConnectedElementGroup> tmp_l = new List<ConnectedPipeUtils.ConnectedElementGroup>();
            int tmp_c = 0;
            bool joined = false;

            // Fittings met before any pipe is placed; they become BeginningElements of the next
            // appended PipeLine.
            List<ConnectedPipeUtils.ConnectedElementGroup> claimed_extras = new List<ConnectedPipeUtils.ConnectedElementGroup>();
            ConnectedPipeUtils.ConnectedElementGroup last_last_claimed = null;
            // The loop continues while path elements remain or a side list is being consumed.
            for (int i = start_index; i < path.Count || tmp_l.Count != 0; i++)
            {
                // Resolve first Element
                ConnectedPipeUtils.ConnectedElementGroup edEl = null;

                // Takes the next path element when there is no side list or the side list is used
                // up.
                if ((tmp_l.Count == 0) || ((tmp_l.Count > 0) && (tmp_l.Count == tmp_c)))
                {
                    if (path.Count == i)
                    {
                        last_last_claimed = edEl;
                        break;
                    }
                    edEl = path[i];
                    tmp_l.Clear();
                    tmp_c = 0;
                }
                else
                {
                    // Side-list elements are consumed without advancing through path; i-- cancels
                    // the loop's i++.
                    edEl = tmp_l[tmp_c++];
                    i--;

                    // Side-list elements before the first pipe are only set aside as extras, and
                    // are not claimed.
                    if (!joined && edEl.IsPipe())
                    {
                        joined = true;
                    }
                    else if (!joined)
                    {
                        last_last_claimed = edEl;
                        claimed_extras.Add(edEl);
                        continue;
                    }
                }

                // An element claimed by an earlier Resolve is skipped but remembered as the last
                // claimed element.
                if (JALTATORData.ALClaimedElements.Contains(edEl.Id()))
                {
                    last_last_claimed = edEl;
                    continue;
                }
                else
                {
                    ap = path as AutoPath;
                    if (ap != null)
                    {
                        JALTATORData.RealClaimedIndex[edEl.Id()] = ap.Guid;
                    }
                    // In fake tee mode the pipe is left unclaimed so it can be handled again when
                    // it reappears in the side list.
                    if (requirePassThru != PassThru.FAKETEE)
                    {
                        JALTATORData.ALClaimedElements.Add(edEl.Id());
                    }



                    if (edEl.IsPipe())
                    {
                        PipeObject pipeObj = new PipeObject(edEl, path, i);
                        // A pipe that can join the previous PipeLine is merged into it.
                        if (requirePassThru == PassThru.NOPASSTHRU && curr_line.Count > 0 && curr_line.Last().CanMerge(pipeObj))
                        {
                            joined = true;
                            curr_line.Last().Merge(pipeObj);
                        }
                        else if (requirePassThru == PassThru.FAKETEE)
                        {
                            // Fake tee mode opens a new inner list and loads the whole run through
                            // the pipe into tmp_l. Example: a run [a2, a1, P, b1] means the next
                            // iterations handle a2, a1, P and b1 before path[i+1].
                            line.Add(new List<PipeLine>());
                            curr_line = line.Last();

                            if (last_last_claimed != null && curr_line.Count > 0 && curr_line.Last().StartElements.Count == 0)
                            {
                                curr_line.Last().StartElements.Add(last_last_claimed);
                                curr_line.Last().FirstElement = last_last_claimed;
                            }

                            tmp_l = GetPipeLine(edEl);
                        }
                        else if (requirePassThru == PassThru.NEWLINE || ((curr_line.Count > 0) && !curr_line.Last().IsSamePipeType(pipeObj)))
                        {
                            // A tap before this pipe, or a change of pipe type, starts a new inner
                            // list; the last claimed element becomes the new line's first and
                            // start element if none is set.
                            joined = true;
                            line.Add(new List<PipeLine>() { pipeObj.PipeLine() });
                            curr_line = line.Last();

                            if (last_last_claimed != null && curr_line.Last().StartElements.Count == 0)
                            {
                                curr_line.Last().StartElements.Add(last_last_claimed);
                                curr_line.Last().FirstElement = last_last_claimed;
                            }
                        }
                        else
                        {
                            joined = true;
                            // A same-type pipe becomes a new PipeLine in the current list and
                            // takes any extras set aside so far.
                            curr_line.Add(pipeObj.PipeLine());
                            if (claimed_extras.Count > 0)
                            {
                                foreach (var item in claimed_extras)
                                {
                                    curr_line.Last().BeginningElements.Add(item);
                                }
                                claimed_extras.Clear();
                            }

                            ConnectedPipeUtils.ConnectedElementGroup tmp = null;
                            // If the new PipeLine has no FirstElement, it takes the element
                            // indexed by the previous PipeLine's first FittingElements entry.
                            if (curr_line.Count > 1 && curr_line[curr_line.Count - 2].FittingElements.Count > 0)
                            {
                                tmp = curr_line[curr_line.Count - 2].Elements[curr_line[curr_line.Count - 2].FittingElements.First()];
                            }

                            if (curr_line.Last().FirstElement == null)
                            {
                                curr_line.Last().FirstElement = tmp;
                            }
                        }
                        // Any placed pipe clears the mode, so the next pipe follows the normal
                        // rules.
                        requirePassThru = PassThru.NOPASSTHRU;
                    }
                    else if (edEl.IsFamilyInstance() && joined)
                    {
                        // Diameters come from the preceding element: path[i - 1], or when a side
                        // list is being read, the entry before this one. Since tmp_c is already
                        // advanced, tmp_c = 3 means this element is tmp_l[2] and prev is tmp_l[1].
                        ConnectedPipeUtils.ConnectedElementGroup prev = path[i - 1];
                        if (tmp_c > 1 && tmp_l.Count > 0)
                        {
                            prev = tmp_l[tmp_c - 2];
                        }
                        edEl.SetDiameters(prev);

                        if (edEl.IsTee() || edEl.IsCross())
                        {
                            // next is the element after this one: the next side-list entry, else
                            // path[i + 1], else null at the end of the path.
                            ConnectedPipeUtils.ConnectedElementGroup next = null;
                            if ((tmp_c >= 0) && ((tmp_l.Count > 0)))
                            {
                                if (tmp_c < tmp_l.Count)
                                {
                                    next = tmp_l[tmp_c];
                                }
                                else if (i < path.Count - 1)
                                {
                                    next = path[i + 1];
                                }
                                else
                                {
                                    next = null;
                                }
                            }
                            else if (i < path.Count - 1)
                            {
                                next = path[i + 1];
                            }
                            else
                            {
                                next = null;
                            }

                            bool c_passThrough;
                            // TryAddPassThru sets the mode for the following pipe and reports
                            // through c_passThrough whether the element passes straight through.
                            requirePassThru = curr_line.Last().TryAddPassThru(edEl, next, out c_passThrough);
                            if (c_passThrough)
                            {
                                if (requirePassThru == PassThru.NOPASSTHRU)
                                {
                                    curr_line.Last().AddElement(edEl);
                                }
                                else if (requirePassThru == PassThru.FAKETEE)
                                {
                                    // Do nothing
                                }
                                else if (requirePassThru == PassThru.NEWLINE)
                                {
                                    curr_line.Last().AddElement(edEl);
                                }
                                else
                                {
                                    // Any other mode adds the element with false as the second
                                    // argument.
                                    curr_line.Last().AddElement(edEl, false);
                                }
                            }
                            else
                            {
                                if (requirePassThru == PassThru.NOPASSTHRU)
                                {
                                    requirePassThru = PassThru.NOPASSTHRU;
                                }
                                curr_line.Last().AddElement(edEl);
                            }
                        }
                        else if (edEl.IsTap())
                        {
                            // A tap always forces the next pipe into a new inner list.
                            requirePassThru = PassThru.NEWLINE;
                            curr_line.Last().AddElement(edEl);
                        }
                        else
                        {
                            // In fake tee mode other fittings are not added to the line.
                            if (requirePassThru != PassThru.FAKETEE)
                            {
                                curr_line.Last().AddElement(edEl);
                            }
                        }
                    }
                    else if (edEl.IsFamilyInstance())
                    {
                        last_last_claimed = edEl;
                        claimed_extras.Add(edEl);
                        continue;
                    }
                    // Remembered so a new line can use it as its start element.
                    last_last_claimed = edEl;
                }
            }

            return line;
        }

        /// <summary>
        /// Finds a path between two picked points while respecting the shared used and stop element
        /// sets. A null path yields an empty outer list, unlike Resolve, which always returns one
        /// inner list.
        /// </summary>
        public List<List<PipeLine>> PickBetween(PickUtils.PointPickElement start, PickUtils.PointPickElement end)
        {
            ConnectedPipeUtils.Pathway pth = ConnectedPipeUtils.getPathBetween(start, end, JALTATORData.UsedElements, JALTATORData.StopElements);
            if (pth == null)
            {
                return new List<List<PipeLine>> { };
            }

            pth.TryResolveOrphanedStartElements(true);
            var lists = Resolve(pth);

            if (lists.Count >= 1 && lists.First().Count >= 1)
            {
                // The path's extra connected elements replace any BeginningElements that Resolve
                // set on the first PipeLine.
                lists.First().First().BeginningElements = pth.ExtraConnectedElements;
            }

            return lists;
        }

        private void setColorR(List<ElementId> effected, bool remove, bool halftone = false)
        {
        }

        public void setColor(List<ElementId> effected, bool remove, bool halftone = false)
        {
        }

        /// <summary>
        /// Creates a left-aligned note of the document's default text note type in the active view;
        /// the caller must have a transaction open.
        /// </summary>
        public TextNote AddNewTextNote(string text, XYZ textLoc)
        {
            ElementId id = JALTATORData.doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            double textnote_size = 0.2;
            double mintextwidth = TextElement.GetMinimumAllowedWidth(JALTATORData.doc, id);
            double maxtextwidth = TextElement.GetMaximumAllowedWidth(JALTATORData.doc, id);

            if (textnote_size < mintextwidth)
                textnote_size = mintextwidth;
            else if (textnote_size > maxtextwidth)
                textnote_size = maxtextwidth;
            textnote_size = 0.1;

            TextNoteOptions opts = new TextNoteOptions(id);
            opts.HorizontalAlignment = HorizontalTextAlignment.Left;

            // textnote_size is passed as the note's width.
            return TextNote.Create(JALTATORData.doc, JALTATORData.doc.ActiveView.Id, textLoc, textnote_size, text, opts);
        }
    }

    /// <summary>
    /// struct for passing factor making decisions
    /// </summary>
    public class MakeOn
    {
        /// <summary>
        /// the type to create
        /// </summary>
        public FittingType type;

        /// <summary>
        /// the sizes, regardless of the nature of the type
        /// </summary>
        public List<double> diameters = new List<double>();
    }
}
