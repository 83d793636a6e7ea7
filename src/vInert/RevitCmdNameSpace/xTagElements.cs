/*
 * Adds or removes annotation tags in the active Revit view for the elements listed in
 * table.vikingRevitElements. tagPipe is the entry point and acts as a toggle: when
 * vikingTagInformation already holds tags for the active view, it asks for confirmation and
 * deletes them; otherwise tagPipeActual tags each listed element. Every tag goes through tag2018,
 * which records the view id and tag id in vikingTagInformation, and that record is what makes the
 * next call remove tags instead of adding them. The three tag family ids are static, so they are
 * loaded once and shared by every instance. Errors inside a tag helper are only logged, while
 * errors that escape one set a flag that produces a single message at the end.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Dynamic;
using System.Linq;
using System.Windows.Forms;
using configNameSpace;
using ConvertMetricImperialCAA;
using DalsaVia;
using BelsaVia;
using FenmeRia;
using xDesignManagerData;

namespace RevitCmdNameSpace
{
    public class xTagElements
    {
        /// <summary>
        /// Static and null until the first tagPipeActual loads the tag families; after that every
        /// call and instance reuses these ids.
        /// </summary>
        private static ElementId pipeFittingTagId;  // tag for pipe fittings
        private static ElementId nozzleTagId;       // tag for nozzles
        private static ElementId pipeTagId;         // tag for pipes

        /// <summary>
        /// Returns the point halfway from p to q as p plus half the difference, e.g. p (0,0,0) and
        /// q (2,4,6) give (1,2,3).
        /// </summary>
        public static XYZ Midpoint(XYZ p, XYZ q)
        {
            return p + .5 * (q - p);
        }

        /// <summary>
        /// Single path for tag creation; each helper below calls this rather than tag2018 directly.
        /// </summary>
        private IndependentTag tag(Element e, XYZ x)
        {
            return tag2018(e, x);
        }

        /// <summary>
        /// Creates a category tag with a leader, oriented horizontally, at point x in the active
        /// view. It then stores the view id and the new tag id in vikingTagInformation so that
        /// tagPipe can later find and delete the tag. Needs an open Revit transaction, which
        /// tagPipeActual provides.
        /// </summary>
        private IndependentTag tag2018(Element e, XYZ x)
        {
            var r = new Reference(e);
            var tag = IndependentTag.Create(appInfo.rt.doc, appInfo.rt.doc.ActiveView.Id, r, true, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, x);
            xDesignManagerData.table.vikingTagInformation.add(appInfo.rt.doc.ActiveView.Id.getElementId(), tag.Id.getElementId());

            return tag;
        }

        /// <summary>
        /// Writes "Node #" plus the node into the instance Comments parameter when the element has
        /// one, then tags at the element's location point. If Location is not a LocationPoint, the
        /// cast throws; that is logged and no tag is made.
        /// </summary>
        private void tagFitting(Element element, int node)
        {
            IndependentTag tag = null;
            try
            {
                XYZ midPoint = ((LocationPoint)element.Location).Point;

                var p = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (p != null)
                    p.Set("Node #" + node);
                tag = this.tag(element, midPoint);
            }

            catch (Exception e2)
            {
                log.info(log.eApp.xDesignManager, "Could not tag " + element.Id.getElementId().ToString() + " " + e2.Message);
            }

            // Runs even when the first block failed: a null tag makes ChangeTypeId throw, and the
            // empty catch drops that, so a failed tag never stops the caller.
            try
            {
                tag.ChangeTypeId(pipeFittingTagId);
            }
            catch { }
        }

        /// <summary>
        /// Same steps as tagFitting, but writes "Dirt Trap" into Comments and still uses the
        /// fitting tag type.
        /// </summary>
        private void tagDirtTrap(Element element)
        {
            IndependentTag tag = null;
            try
            {
                XYZ midPoint = ((LocationPoint)element.Location).Point;

                var p = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (p != null)
                    p.Set("Dirt Trap");
                tag = this.tag(element, midPoint);
            }

            catch (Exception e2)
            {
                log.info(log.eApp.xDesignManager, "Could not tag " + element.Id.getElementId().ToString() + " " + e2.Message);
            }

            try
            {
                tag.ChangeTypeId(pipeFittingTagId);
            }
            catch { }
        }

        /// <summary>
        /// Places the tag at normalized parameter 0.275 along the pipe's line, e.g. 2.75 units from
        /// the start of a 10-unit pipe. A curve that is not a Line makes the as-cast return null,
        /// which throws and is logged.
        /// </summary>
        private void tagPipe(Element element)
        {
            IndependentTag tag = null;
            try
            {
                XYZ midPoint = ((element.Location as LocationCurve).Curve as Line).Evaluate(.275, true);

                tag = this.tag(element, midPoint);
            }
            catch (Exception e2)
            {
                log.info(log.eApp.xDesignManager, "Could not tag " + element.Id.getElementId().ToString() + " " + e2.Message);
            }
            try
            {
                tag.ChangeTypeId(pipeTagId);
            }
            catch { }
        }

        /// <summary>
        /// Sets Comments to two lines; e.g. node 12, nozzle 3 and a description containing "360"
        /// give "Node #12" then "Nozzle #3 360°", and any other description gets 180°. Unlike the
        /// other helpers, it does not check for a missing Comments parameter, so that case throws,
        /// is logged and leaves the element untagged.
        /// </summary>
        private void tagNozzle(Element element, int node, int nozzeleId, string desc)
        {
            IndependentTag tag = null;
            try
            {
                XYZ midPoint = ((LocationPoint)element.Location).Point;


                var s = desc.Contains("360") ? " 360°" : " 180°";
                element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("Node #" + node + Environment.NewLine + "Nozzle #" + nozzeleId + s);
                tag = this.tag(element, midPoint);
            }

            catch (Exception e2)
            {
                log.info(log.eApp.xDesignManager, "Could not tag " + element.Id.getElementId().ToString() + " " + e2.Message);
            }
            try
            {
                tag.ChangeTypeId(nozzleTagId);
            }
            catch { }
        }

        public void tagPipeActual()
        {
            bool notAllItemsTagged = false;
            // Only pipeFittingTagId is tested because all three ids are loaded together; later
            // calls skip the loading.
            if (pipeFittingTagId == null)
            {
                pipeFittingTagId = LoadFamily.loadFamily(appInfo.rt.doc, "CleanAgent", utilsNameSpace.config.pipeFittingTag, utilsNameSpace.config.pipeFittingTag + ".rfa").Id;
                nozzleTagId = LoadFamily.loadFamily(appInfo.rt.doc, "CleanAgent", utilsNameSpace.config.nozzleTag, utilsNameSpace.config.nozzleTag + ".rfa").Id;
                pipeTagId = LoadFamily.loadFamily(appInfo.rt.doc, "CleanAgent", utilsNameSpace.config.pipeTag, utilsNameSpace.config.pipeTag + ".rfa").Id;
            }


            // Reloads the element table so that this loop and foundMultipleTogether see the
            // current rows.
            table.vikingRevitElements.read();

            // The SQLite transaction spans the whole Revit transaction and commits only after the
            // Revit one has committed.
            using (SQLiteTransaction tr0 = table.dbProject.BeginTransaction())
            {
                using (var trans = new Transaction(appInfo.rt.doc))
                {
                    trans.Start("tag");

                    // In imperial projects the pipe size rounding is set to 0.25 before any tag is
                    // made, inside the same Revit transaction.
                    if (!convertMetricImperialCAA.isMetric)
                    {
                        GetFormatOptions.SetPipeSizeRounding(appInfo.rt.doc, 0.25);
                    }

                    foreach (DataRow r in table.vikingRevitElements.dt.Rows)
                    {
                        // setRow points the typed accessors such as StartNode, Description and
                        // NozzleId at this row, and they are read right after.
                        table.vikingRevitElements.setRow(r);

                        var eid = (long)r["ElementId"];
                        // Rows with ElementId 0 are skipped, as are ids that no longer resolve to
                        // an element.
                        if (eid != 0)
                        {
                            var revitId = eid.createElementId();
                            var element = appInfo.rt.doc.GetElement(revitId);

                            var node = table.vikingRevitElements.StartNode;
                            var desc = table.vikingRevitElements.Description;
                            var nozzleId = table.vikingRevitElements.NozzleId;

                            if (element != null)
                            {
                                try
                                {
                                    // The tests run in this order and the first match wins, so a
                                    // description containing both a union name and a pipe name is
                                    // handled as a union. Nozzle rows are recognised by NozzleId
                                    // above 0 only after every description test has failed.
                                    if (desc.Contains(xDesignManagerData.PipeData.dComponentStr[(int)xDesignManagerData.PipeData.eComponent.Union]) ||
                                        desc.Contains(xDesignManagerData.PipeData.dComponentStr[(int)xDesignManagerData.PipeData.eComponent.Transition]))

                                    {
                                        ElementId lastElement = null;
                                        // Only the last union or transition at this node with no
                                        // end node, in table order, gets a fitting tag, so such a
                                        // group shows one tag. E.g. three such rows at node 5 give
                                        // a count of 3 and only the third is tagged; with a count
                                        // of 0 nothing is tagged.
                                        if (foundMultipleTogether(node, ref lastElement) >= 1)
                                        {
                                            if (revitId == lastElement)
                                                tagFitting(element, (int)node);
                                        }
                                    }
                                    else if (desc.Contains(xDesignManagerData.PipeData.dComponentStr[(int)xDesignManagerData.PipeData.eComponent.Cap]))
                                    {
                                        tagDirtTrap(element);
                                    }
                                    else if (desc.Contains(xDesignManagerData.PipeData.dComponentStr[(int)xDesignManagerData.PipeData.eComponent.Pipe]))
                                    {
                                        tagPipe(element);
                                    }
                                    else if (desc.Contains(xDesignManagerData.PipeData.dSystemPart[(int)xDesignManagerData.PipeData.eSystemPart.DirtTrap]))
                                    {
                                        tagPipe(element);
                                    }
                                    else if (nozzleId > 0) // Nozzle
                                    {
                                        tagNozzle(element, (int)node, (int)nozzleId, desc);
                                    }
                                    else    // fitting
                                    {
                                        tagFitting(element, (int)node);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Reached only by errors outside the tag helpers, since those
                                    // helpers catch their own; it sets the flag for the closing
                                    // message.
                                    log.info(log.eApp.xDesignManager, "Could not tag " + desc + " " + eid.ToString() + " " + e.Message);
                                    notAllItemsTagged = true;
                                }
                            }
                        }
                    }

                    trans.Commit();
                }


                tr0.Commit();
            }

            // Shown once after both transactions commit, however many rows failed.
            if (notAllItemsTagged)
                MsgBox.Show(ZenbeRel.res.Str("Not all items could be tagged."), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Counts the rows at this node that have no end node and match a union or a transition.
        /// lastElementId ends up holding the last match in table order.
        /// </summary>
        int foundMultipleTogether(long node, ref ElementId lastElementId)
        {
            // Scans every row on each call, so tagPipeActual does a full scan for each union or
            // transition row. With no match it returns 0 and leaves lastElementId as passed in.
            int count = 0;
            foreach (DataRow r in table.vikingRevitElements.dt.Rows)
            {
                if ((long)r["StartNode"] == node && (long)r["EndNode"] == VikingRevitElements.NoEndNode)
                {
                    var desc = r["Description"].ToString();
                    if (desc.Contains(xDesignManagerData.PipeData.dComponentStr[(int)xDesignManagerData.PipeData.eComponent.Union]) ||
                         desc.Contains(xDesignManagerData.PipeData.dComponentStr[(int)xDesignManagerData.PipeData.eComponent.Transition]))
                    {
                        var ri = (long)r["ElementId"];
                        lastElementId = ri.createElementId();
                        ++count;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Asks before deleting; answering No returns with the view and the table unchanged. Each
        /// tag is deleted inside one Revit transaction, and a delete that throws is skipped. Every
        /// id is still removed from vikingTagInformation, so the next tagPipe call tags again.
        /// </summary>
        private void removeTags(List<long> tags)
        {
            var rc = MsgBox.Show(string.Format(ZenbeRel.res.Str("Are you sure you want to delete the Viking tags from the {0} view ? "), appInfo.rt.doc.ActiveView.Name), MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (rc == DialogResult.No)
                return;
            using (var trans = new Transaction(appInfo.rt.doc))
            {
                trans.Start("remove tag");
                foreach (var o in tags)
                {
                    try
                    {
                        var id = o.createElementId();
                        appInfo.rt.doc.Delete(id);
                    }
                    catch { }
                }

                trans.Commit();
            }
            table.vikingTagInformation.delete(tags);
        }

        /// <summary>
        /// Removes existing tags recorded for the active view, or creates new tags when there are
        /// none. Any exception that escapes is shown in a Revit task dialog instead of propagating.
        /// </summary>
        public void tagPipe()
        {
            try
            {
                var tags = table.vikingTagInformation.getTags(appInfo.rt.doc.ActiveView.Id.getElementId());
                if (tags.Count > 0)
                {
                    removeTags(tags);
                }
                else
                {
                    tagPipeActual();
                }
            }
            catch (Exception f)
            {
                Autodesk.Revit.UI.TaskDialog.Show("Message Unhandled", f.Message);
            }
        }
    }

}
