/*
 * Creates, removes, hides and shows Revit IndependentTag annotations for piping elements in the
 * active view, and records each tag against its element, view and tag type in
 * table.vikingTagInformation, so a later run finds and reuses a tag it made before. createTags
 * loads the tag family symbols into static fields, reads the rows for one line from that table,
 * and tags each element as a line tag or a pipe tag. addStopTag does the same for a single stop
 * tag in its own transaction. The remove methods delete the recorded tags for the view and their
 * table rows, while showhideTags only changes visibility. The private tagging helpers use the
 * symbol fields, so a load has to run before them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using FenmeRia;
using BelsaVia;
using DalsaVia;
using vListData;

namespace RevitUtilsNameSpace
{
    public static class Tag
    {
        /// <summary>
        /// Tag symbols cached between calls: f0 for line tags, f1 for pipes not counted as
        /// vertical, f2 for vertical pipes and fStop for stop tags; createTags or addStopTag sets
        /// them.
        /// </summary>
        private static FamilySymbol f0 = null;
        private static FamilySymbol f1 = null;
        private static FamilySymbol f2 = null;
        private static FamilySymbol fStop = null;
        /// <summary>
        /// Ids from Pieces.getElements(), cleared when createTags starts its rows and replaced
        /// after tags are created or removed.
        /// </summary>
        public static HashSet<long> allTags = new HashSet<long>();

        /// <summary>
        /// Makes the fatal log for a missing line-tag family appear only once per process.
        /// </summary>
        static bool logOnce = true;
        /// <summary>
        /// Set to true for the duration of createTags and set back to false on both its early
        /// return and its normal end.
        /// </summary>
        public static bool TaggingInProgress = false;

        /// <summary>A started transaction on the active document, named as createTags names its own.</summary>
        internal static Transaction beginTransaction()
        {
            // The caller owns the returned transaction and has to commit or roll it back.
            Transaction t = new Transaction(appInfo.rt.doc);
            t.Start("vTag");
            return t;
        }

        /// <summary>
        /// For example, (0,0,0) and (2,4,0) give (1,2,0).
        /// </summary>
        public static XYZ Midpoint(XYZ p, XYZ q)
        {
            return p + (0.5 * (q - p));
        }
        /// <summary>
        /// Returns the tag already recorded for this element, view and tag type if its id still
        /// resolves to an IndependentTag; otherwise it creates a new one and records it, so it has
        /// to run inside an open transaction.
        /// </summary>
        private static IndependentTag createTag(Element e, XYZ lHandTextInsertionPoint, string tagType)
        {
            Reference r = new Reference(e);
            long vapId = GetElementId.getElementId(appInfo.rt.doc.ActiveView.Id);
            long existingTagId = table.vikingTagInformation.checkForExistingTag(vapId, GetElementId.getElementId(e.Id), tagType);

            ElementId existingTagElementId = GetElementId.createElementId(existingTagId);
            // A recorded id of 0 means no tag was recorded; if the recorded tag has been deleted,
            // the code falls through and the new tag overwrites the record.
            if (existingTagId != 0 && existingTagElementId != null)
            {
                if (appInfo.rt.doc.GetElement(existingTagElementId) is IndependentTag existingTag)
                {
                    return existingTag;
                }
            }
            // No leader is added, and TM_ADDBY_CATEGORY gives the category's default tag type,
            // which the callers then change.
            IndependentTag tag = IndependentTag.Create(appInfo.rt.doc, appInfo.rt.doc.ActiveView.Id, r, false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, lHandTextInsertionPoint);
            table.vikingTagInformation.replace(vapId, GetElementId.getElementId(e.Id), GetElementId.getElementId(tag.Id), tagType);
            return tag;
        }
        /// <summary>
        /// Writes the piece description into the element's Mark, then applies a line tag of type
        /// f0. Errors are traced and not rethrown.
        /// </summary>
        private static void tagLineName(Element element, string lNodeName)
        {
            IndependentTag tag = null;
            try
            {
                Parameter parameter = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                // The Mark is written even if tagging then fails.
                parameter?.Set(lNodeName);

                XYZ insertPoint = getPipeTagLocation(element);
                tag = createTag(element, insertPoint, "line");
                if (tag == null)
                {
                    return;
                }
                else
                {
                    // If the type change fails, the tag keeps the category's default type.
                    try
                    {
                        tag.ChangeTypeId(f0.Id);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Could not tag " + GetElementId.getElementId(element.Id) + " " + e.Message);
            }

            return;
        }
        /// <summary>
        /// Works like tagLineName, but records the tag as "stop" and gives it type fStop.
        /// </summary>
        private static void tagStop(Element element, string lNodeName)
        {
            IndependentTag tag = null;
            try
            {
                ParameterSet vals = element.Parameters;
                Parameter parameter = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                parameter?.Set(lNodeName);

                XYZ insertPoint = getPipeTagLocation(element);
                tag = createTag(element, insertPoint, "stop");
                if (tag == null)
                {
                    return;
                }
                else
                {
                    try
                    {
                        tag.ChangeTypeId(fStop.Id);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Could not tag " + GetElementId.getElementId(element.Id) + " " + e.Message);
            }

            return;
        }
        /// <summary>
        /// Tags the element at its midpoint with tag type "dim", then gives the tag type f2 for a
        /// steep pipe and f1 for anything else.
        /// </summary>
        private static void tagPipe(Element element)
        {
            IndependentTag tag = null;
            try
            {
                ParameterSet vals = element.Parameters;
                XYZ insertPoint = getPipeTagLocation(element, true);
                tag = createTag(element, insertPoint, "dim");
                if (tag == null)
                {
                    return;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Could not tag " + GetElementId.getElementId(element.Id) + " " + e.Message);
            }
            // If the first block failed, tag is still null, and the exception it causes here is
            // swallowed.
            try
            {
                bool is_vertical = false;
                if (element is Pipe)
                {
                    // Line.Direction is a unit vector, so (0.6,0,0.8) has Z 0.8 > 0.25 and counts
                    // as vertical, while (1,0,0) does not; an element that is not a Pipe always
                    // gets f1.
                    is_vertical = Math.Abs((((element as Pipe).Location as LocationCurve).Curve as Line).Direction.Z) > .25;
                }

                tag.ChangeTypeId(is_vertical ? f2.Id : f1.Id);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tags each element recorded for lineName: a "line" tagType gives line tags, and any other
        /// value gives pipe tags. When useTransaction is false, the caller has to hold an open
        /// transaction already, because the tags are then created without one here.
        /// </summary>
        public static void createTags(string lineName, string tagType, bool useTransaction = true)
        {
            TaggingInProgress = true;
            Transaction t = null;

            LoadFamily.loadFamily(appInfo.rt.doc, "vList", configNameSpace.configRevit.vl_vertical_pipe_tag, configNameSpace.configRevit.vl_vertical_pipe_tag + ".rfa", false, false, !useTransaction);
            f2 = LoadFamily.loadFamilySymbol(appInfo.rt.doc, "vList", configNameSpace.configRevit.vl_vertical_pipe_tag, configNameSpace.configRevit.vl_vertical_pipe_tag + ".rfa", useTransaction);

            LoadFamily.loadFamily(appInfo.rt.doc, "vList", configNameSpace.configRevit.vl_pipe_tag_default_type, configNameSpace.configRevit.vl_pipe_tag + ".rfa", false, false, !useTransaction);
            f1 = LoadFamily.loadFamilySymbol(appInfo.rt.doc, "vList", configNameSpace.configRevit.vl_pipe_tag_default_type, configNameSpace.configRevit.vl_pipe_tag + ".rfa", useTransaction);
            f0 = LoadFamily.loadFamilySymbol(appInfo.rt.doc, "vList", configNameSpace.configRevit.vl_line_tag, configNameSpace.configRevit.vl_line_tag + ".rfa", useTransaction);
            // Without the line-tag symbol the run stops before reading the table, and no tags are
            // created.
            if (f0 == null)
            {
                if (logOnce)
                {
                    log.fatal(log.eApp.revit, "Family was not loaded " + configNameSpace.configRevit.vl_line_tag + ".rfa", true);
                }
                logOnce = false;
                TaggingInProgress = false;
                return;
            }
            allTags.Clear();
            DataTable dt = table.vikingTagInformation.getPipe(lineName, tagType);
            if (useTransaction)
            {
                t = new Transaction(appInfo.rt.doc);
                t.Start("vTag");
            }
            // Pipe size rounding is set to a 0.25 increment inside the same transaction as the
            // tags.
            GetFormatOptions.SetPipeSizeRounding(appInfo.rt.doc, 0.25);

            foreach (DataRow dr in dt.Rows)
            {
                try
                {
                    // For example, line_name "A" and piece_name "3" give "A.3", which becomes the
                    // Mark.
                    string description = (string)dr["line_name"] + "." + (string)dr["piece_name"];
                    long elementId = (Int64)dr["element_id"];
                    if (tagType == "line")
                    {
                        ElementId fittingId = GetElementId.createElementId(elementId);
                        tagLineName(appInfo.rt.doc.GetElement(fittingId), description);
                    }
                    else
                    {
                        // A nonzero pipe_element_id is tagged in place of element_id.
                        long pipeId = (Int64)dr["pipe_element_id"];
                        ElementId elementifrId;
                        if (pipeId != 0)
                        {
                            elementifrId = GetElementId.createElementId(pipeId);
                        }
                        else
                        {
                            elementifrId = GetElementId.createElementId(elementId);
                        }
                        tagPipe(appInfo.rt.doc.GetElement(elementifrId));
                    }
                }
                catch
                {
                    // A row that fails is logged and skipped, and the loop goes on with the next
                    // row.
                    log.warn(log.eApp.system, "could not ceate tag for element :" + lineName + " this is probably an open pipe or some non fitting");
                }
            }
            if (useTransaction)
            {
                t.Commit();
            }

            allTags = Pieces.getElements();
            TaggingInProgress = false;
        }
        /// <summary>
        /// Returns null for anything that is not a pipe. Pipe tags sit at the middle of the pipe's
        /// line (normalized parameter 0.5). Other tags sit at 0.275 and are moved by
        /// flat_inter_flip, or by (0,1,0) when that is zero: a pipe from (0,0,0) to (10,0,0) gives
        /// (2.75,1,0).
        /// </summary>
        private static XYZ getPipeTagLocation(Element e, bool tagOnPipe = false)
        {
            if (ElementTypeUtils.isPipe(e))
            {
                double tagPosition = tagOnPipe ? .5 : .275;
                double offset = 1.0;
                XYZ pipeInsertionPosition = ((e.Location as LocationCurve).Curve as Line).Evaluate(tagPosition, true);
                if (tagOnPipe)
                {
                    return pipeInsertionPosition;
                }

                PipeUtils.PipeAttributes pA = new PipeUtils.PipeAttributes(e as Pipe);
                XYZ pipeOffset;
                if (pA.flat_inter_flip.IsAlmostEqualTo(new XYZ(0, 0, 0)))
                {
                    pipeOffset = new XYZ(0, 1, 0).Multiply(offset);
                }
                else
                {
                    pipeOffset = pA.flat_inter_flip.Multiply(offset);
                }
                return pipeInsertionPosition.Add(pipeOffset);
            }
            return null;
        }

        /// <summary>
        /// Deletes every tag in the active view whose name starts with "VL" and that reports at
        /// least one tagged local element, removes those tags from the table and refreshes allTags.
        /// Any error shows a message box and is logged.
        /// </summary>
        internal static void removeOrphanedTags(Document doc)
        {
            try
            {
                FilteredElementCollector collector = new FilteredElementCollector(doc);
                collector.OfClass(typeof(IndependentTag));

                List<ElementId> removeElements = new List<ElementId>();
                List<long> removeElementIds = new List<long>();

                using (Transaction t = new Transaction(appInfo.rt.doc))
                {
                    t.Start("vTag orpahn");

                    foreach (IndependentTag tag in collector)
                    {
                        if (tag.Name.StartsWith("VL") && tag.OwnerViewId == doc.ActiveView.Id)
                        {
                            foreach (ElementId eId in IndependantTagUtil.get_TaggedLocalElementId(doc, tag))
                            {
                                // A tag that tags several elements is still added only once.
                                if (!removeElements.Contains(tag.Id))
                                {
                                    removeElements.Add(tag.Id);
                                    removeElementIds.Add(GetElementId.getElementId(tag.Id));
                                }
                            }
                        }
                    }

                    // Deletion waits until the collector has been fully walked.
                    foreach (ElementId eId in removeElements)
                    {
                        appInfo.rt.doc.Delete(eId);
                    }

                    table.vikingTagInformation.deleteList(removeElementIds);
                    t.Commit();
                    allTags = Pieces.getElements();
                }
            }
            catch (Exception e)
            {
                MsgBox.Show("An issue was encountered removing tags in current view.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                log.info(log.eApp.system, "cmdRemoveOrphanedTags getAllConnectedElements exception:" + e.Message);
            }
        }

        /// <summary>
        /// Deletes every recorded tag of tagType in the active view, taking each row's first column
        /// as the tag id.
        /// </summary>
        internal static void removeTags(string tagType)
        {
            List<long> removeDatabaseEntries = new List<long>();
            try
            {
                long vapId = GetElementId.getElementId(appInfo.rt.doc.ActiveView.Id);
                DataTable thisView = table.vikingTagInformation.getAllTags(tagType, vapId);
                using (Transaction t = new Transaction(appInfo.rt.doc))
                {
                    t.Start("vTag remove");

                    foreach (DataRow dr in thisView.Rows)
                    {
                        try
                        {
                            long id = (long)dr[0];
                            ElementId revitElementId = GetElementId.createElementId(id);
                            // The id is recorded before Delete, so its table row is dropped even
                            // if the deletion fails.
                            removeDatabaseEntries.Add(id);
                            appInfo.rt.doc.Delete(revitElementId);
                        }
                        catch
                        {

                        }
                    }

                    t.Commit();
                }
            }
            finally
            {
                // The finally block removes the rows for the ids collected so far and refreshes
                // allTags, even if the transaction throws.
                table.vikingTagInformation.deleteList(removeDatabaseEntries);
                allTags = Pieces.getElements();
            }
        }
        internal static void showhideTags(bool show, string tagType)
        {
            long vapId = GetElementId.getElementId(appInfo.rt.doc.ActiveView.Id);
            DataTable thisView = table.vikingTagInformation.getAllTags(tagType, vapId);
            List<ElementId> ElementIds = new List<ElementId>();
            using (Transaction t = new Transaction(appInfo.rt.doc))
            {
                t.Start("vTag hide");

                foreach (DataRow dr in thisView.Rows)
                {
                    try
                    {
                        ElementId revitElementId = GetElementId.createElementId((long)dr[0]);
                        // Duplicate ids are dropped before they are passed to the view; the table
                        // itself is left unchanged.
                        if (!ElementIds.Contains(revitElementId))
                        {
                            ElementIds.Add(revitElementId);
                        }
                    }
                    catch
                    {

                    }
                }
                // The collected ids are hidden or unhidden in the active view.
                if (!show)
                {
                    appInfo.rt.doc.ActiveView.HideElements(ElementIds);
                }
                else
                {
                    appInfo.rt.doc.ActiveView.UnhideElements(ElementIds);
                }

                t.Commit();
            }
        }
        /// <summary>
        /// Loads the stop-tag family, caches its symbol and tags one element in its own
        /// transaction. A missing family is logged as fatal on every call.
        /// </summary>
        internal static void addStopTag(long elementId, string stopName)
        {
            LoadFamily.loadFamily(appInfo.rt.doc, "vList", configNameSpace.configRevit.vl_stop_tag, configNameSpace.configRevit.vl_stop_tag + ".rfa");
            fStop = LoadFamily.loadFamilySymbol(appInfo.rt.doc, "vList", configNameSpace.configRevit.vl_stop_tag, configNameSpace.configRevit.vl_stop_tag + ".rfa", true);
            if (fStop == null)
            {
                log.fatal(log.eApp.revit, "Family was not loaded " + configNameSpace.configRevit.vl_stop_tag + ".rfa", true);
                return;
            }

            using (Transaction t = new Transaction(appInfo.rt.doc))
            {
                t.Start("vAdd Stop");
                try
                {
                    ElementId fittingId = GetElementId.createElementId(elementId);
                    tagStop(appInfo.rt.doc.GetElement(fittingId), stopName);
                }
                catch
                {
                    log.warn(log.eApp.system, "could not ceate tag for element :" + stopName + " this is probably an open pipe or some non fitting");
                }
                t.Commit();
            }
        }
        /// <summary>
        /// Deletes the tags recorded for element eId in the active view and removes their table
        /// rows in the finally block; allTags is not refreshed here.
        /// </summary>
        internal static void delStopTag(long eId)
        {
            List<long> removeDatabaseEntries = new List<long>();
            try
            {
                long vapId = GetElementId.getElementId(appInfo.rt.doc.ActiveView.Id);
                DataTable thisView = table.vikingTagInformation.getAllTag(eId, vapId);
                using (Transaction t = new Transaction(appInfo.rt.doc))
                {
                    t.Start("vStop delete");

                    foreach (DataRow dr in thisView.Rows)
                    {
                        try
                        {
                            long id = (long)dr[0];
                            ElementId revitElementId = GetElementId.createElementId(id);
                            removeDatabaseEntries.Add(id);
                            appInfo.rt.doc.Delete(revitElementId);
                        }
                        catch
                        {
                        }
                    }

                    t.Commit();
                }
            }
            finally
            {
                table.vikingTagInformation.deleteList(removeDatabaseEntries);
            }
        }
    }
}
