/*
 * Places and removes Revit annotation tags for a hydraulic pipe network in the active view.
 * createSizeTags walks the pipe sections traced from the recorded supply element and puts a
 * diameter tag on each pipe. createTags walks the node-name table and tags fittings, accessories,
 * equipment, sprinklers and the supply. Both record each new tag in Tags.dTags under a key built
 * from the tagged element id and the view id. Both skip nodes whose recorded tag still exists in
 * the document and save table.tags afterwards. removeOrphanedTags and removeTags delete tags, drop
 * their dictionary entries and also save.
 */
using System.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using System.Diagnostics;
using BelsaVia;
using RevitTraceUtils;
using FenmeRia;
using vCalcData;
using configNameSpace;
using DalsaVia;
using vAppInfo = DalsaVia;
using vRevit = FenmeRia;

namespace RevitUtilsNameSpace
{
    public static class tag
    {
        /// <summary>
        /// Set true at the start of createTags and back to false at its end.
        /// </summary>
        public static bool creatingTages = false;
        public static bool changeNodeName = false;

        /// <summary>
        /// Chooses what createTags and createSizeTags tag. ALL takes every node or section, FLOWING
        /// only those reported as flowing, and SIGNIFICANT only nodes in
        /// table.simplePipes.significantNodes. createSizeTags tests only for FLOWING, so there
        /// SIGNIFICANT behaves like ALL.
        /// </summary>
        public enum TagMethod
        {
            ALL = 0,
            FLOWING = 1,
            SIGNIFICANT = 2
        };
        /// <summary>
        /// Creates a horizontal tag without a leader at point x in the active view, with the tag
        /// family picked by the element's category; callers set the final tag type afterwards.
        /// </summary>
        private static IndependentTag tag2018(Element e, XYZ x)
        {
            Reference re = new Reference(e);
            View a = vAppInfo.appInfo.rt.doc.ActiveView;

            return IndependentTag.Create(vAppInfo.appInfo.rt.doc, a.Id, re, false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, x);
        }

        /// <summary>
        /// Creates the tag at x and switches it to tagElementId. A failure to tag is written to the
        /// trace with the element id. A failure to change the type is swallowed, leaving whatever
        /// type was chosen by category.
        /// </summary>
        private static IndependentTag tagFitting(Element element, string nodeName, XYZ x, ElementId tagElementId)
        {
            IndependentTag iTag = null;
            try
            {
                ParameterSet ps = element.Parameters;
                // The node name goes into the element's Comments instance parameter before
                // tagging; elements without that parameter are still tagged.
                Parameter fn = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (fn != null) fn.Set(nodeName);
                iTag = tag2018(element, x);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Could not tag " + GetElementId.getElementId(element.Id).ToString() + " " + ex.Message);
            };
            try
            {
                iTag.ChangeTypeId(tagElementId);
            }
            catch { };

            return iTag;
        }
        /// <summary>
        /// Adds diameter tags to the pipes of the traced network in the active view, using a
        /// separate tag type for steep pipes. All tags are made in one transaction.
        /// </summary>
        public static void createSizeTags(TagMethod tagMethod)
        {
            Element supplyElement = null;
            try
            {
                // Tracing starts at the supply node stored in table.supply. An id that throws, or
                // that no longer resolves to an element, shows the message and ends the command
                // before any transaction opens.
                ElementId id = GetElementId.createElementId(table.supply.NodeId);
                supplyElement = vAppInfo.appInfo.rt.doc.GetElement(id);
                if (supplyElement == null)
                {
                    MsgBox.Show("Supply is not defined or is no longer valid. Using the vCalc ribbon button 'Set supply'  define the supply and try again.");
                    return;
                };
            } catch(Exception ex )
            {
                MsgBox.Show("Supply is not defined or is no longer valid. Using the vCalc ribbon button 'Set supply'  define the supply and try again.");
                log.info(log.eApp.vCalc, "cmdCreateSizeTags exception:" + ex.Message);
                return;
            }

            PipeTrace pipeTrace = new PipeTrace(supplyElement);
            // Checked below with keys of the form startId-endId, e.g. "1201-1350" for a section
            // running from element 1201 to element 1350.
            var flowingSections = table.pipes.getFlowingSections();
            Transaction t = new Transaction(vAppInfo.appInfo.rt.doc, "Tag Pipe Sizes");
            t.Start();
            if (!ConvertMetricImperial.isMetric)
            {
                GetFormatOptions.SetPipeSizeRounding(vAppInfo.appInfo.rt.doc, 0.25);
            };

            // Both the horizontal and the vertical tag family must load; if either symbol is
            // missing, the transaction is rolled back and no tags are placed.
            vRevit.LoadFamily.loadFamily(vAppInfo.appInfo.rt.doc, "vList", configRevit.vl_pipe_tag_default_type, configRevit.vl_pipe_tag + ".rfa", false, false, true);
            FamilySymbol fsDiam = vRevit.LoadFamily.loadFamilySymbol(vAppInfo.appInfo.rt.doc, "vList", configRevit.vl_pipe_tag_default_type, configRevit.vl_pipe_tag + ".rfa");
            if (fsDiam == null)
            {
                log.fatal(log.eApp.vCalc, "Could not load pipe tag family");
                t.RollBack();
                return;
            };
            vRevit.LoadFamily.loadFamily(vAppInfo.appInfo.rt.doc, "vList", configRevit.vl_vertical_pipe_tag, configRevit.vl_vertical_pipe_tag + ".rfa", false, false, true);
            FamilySymbol fsDiamVertical = vRevit.LoadFamily.loadFamilySymbol(vAppInfo.appInfo.rt.doc, "vList", configRevit.vl_vertical_pipe_tag, configRevit.vl_vertical_pipe_tag + ".rfa");
            if (fsDiamVertical == null)
            {
                log.fatal(log.eApp.vCalc, "Could not load pipe tag family");
                t.RollBack();
                return;
            }
            // Ids of every IndependentTag now in the document. A dTags entry whose id is missing
            // here points to a deleted tag and gets replaced.
            var tags = new FilteredElementCollector(vAppInfo.appInfo.rt.doc).OfClass(typeof(IndependentTag)).Select(e => { return GetElementId.getElementId(e.Id); }).ToHashSet();
            foreach (Section section in pipeTrace.sections)
            {
                long startId = GetElementId.getElementId(section.start_element.Id);
                long endId = GetElementId.getElementId(section.end_element.Id);
                string key = startId.ToString() + "-" + endId.ToString();
                // FLOWING limits tagging to sections found in flowingSections; any other method
                // tags the pipes of every traced section.
                if (flowingSections.Contains(key) || tagMethod != TagMethod.FLOWING)
                {
                    foreach (Element e in section.contained_elements)
                    {
                        var pipe = e as Pipe;
                        if (pipe != null)
                        {
                            long eleId = GetElementId.getElementId(pipe.Id);
                            long viewId = GetElementId.getElementId(vAppInfo.appInfo.rt.doc.ActiveView.Id);
                            // The key combines the pipe id with the active view id, so a tag
                            // recorded for another view does not block tagging in this one.
                            string dictKey = Tags.getKey(eleId, viewId);
                            if (Tags.dTags.ContainsKey(dictKey))
                            {
                                // A recorded tag that still exists leaves the pipe untouched; a
                                // stale entry is removed and a new tag is made.
                                if (tags.Contains(Tags.dTags[dictKey]))
                                    continue;
                                Tags.dTags.Remove(dictKey);
                            }
                            // Direction is a unit vector, so |Z| > 0.25 means the pipe rises at
                            // more than about 14.5 degrees. For example, direction (0, 0.6, 0.8)
                            // gets the vertical tag and (0.995, 0, 0.1) the horizontal one. The
                            // cast assumes the location curve is a Line.
                            bool isVerticalTag = Math.Abs(((Line)((LocationCurve)pipe.Location).Curve).Direction.Z) > 0.25;
                            IndependentTag iSizeTag = tagPipe(e, isVerticalTag ? fsDiamVertical : fsDiam);
                            if (iSizeTag != null)
                            {
                                // Only tags that were actually created are recorded.
                                Tags.dTags[dictKey] = GetElementId.getElementId(iSizeTag.Id);
                            }
                        }
                    }
                }
            }
            // Saved even when nothing new was tagged, so stale entries dropped above are
            // persisted.
            table.tags.save();
            t.Commit();


        }
        /// <summary>
        /// Midpoint of the pipe's line: Evaluate with normalized true maps 0.5 to halfway between
        /// the ends. For example, a pipe from (0,0,0) to (10,4,0) gives (5,2,0). Elements that are
        /// not pipes give null.
        /// </summary>
        private static XYZ getPipeTagLocation(Element e)
        {
            if (vRevit.ElementTypeUtils.isPipe(e))
            {
                double factor = 0.5;

                return ((Line)((LocationCurve)e.Location).Curve).Evaluate(factor, true);
            }
            return null;
        }
        /// <summary>
        /// Same placement as tag2018: category-based, horizontal, no leader, in the active view.
        /// </summary>
        private static IndependentTag createTag(Element e, XYZ x, string nodeName)
        {
            Reference re = new Reference(e);
            View a = vAppInfo.appInfo.rt.doc.ActiveView;

            return IndependentTag.Create(vAppInfo.appInfo.rt.doc, a.Id, re, false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, x);
        }

        /// <summary>
        /// Tags a pipe at its midpoint and switches the tag to diameterTag. If creation throws,
        /// iSizeTag stays null, the type change fails inside its own catch and null is returned,
        /// which createSizeTags treats as nothing to record. A created tag whose type change fails
        /// is still returned with its default type.
        /// </summary>
        private static IndependentTag tagPipe(Element element, FamilySymbol diameterTag)
        {
            IndependentTag iSizeTag = null;
            try
            {
                var tagLocation = getPipeTagLocation(element);
                iSizeTag = createTag(element, tagLocation, "dim");
                if (iSizeTag == null) return iSizeTag;

            }
            catch { }
            try
            {
                iSizeTag.ChangeTypeId(diameterTag.Id);
            }
            catch { }

            return iSizeTag;

        }

        /// <summary>
        /// Tags the nodes listed in table.nodeNames. isSprinklers selects the pass. When it is
        /// false, non-sprinkler and sprinkler nodes are tagged subject to tagMethod. When it is
        /// true, only sprinkler nodes are tagged. The supply family is tagged in both passes. All
        /// tags are made in one transaction and recorded in Tags.dTags, which is saved after the
        /// commit.
        /// </summary>
        public static void createTags(bool isSprinklers, tag.TagMethod tagMethod)
        {

            creatingTages = true;
            // The table is reread only when it already holds rows.
            if (table.nodeNames.dt != null && table.nodeNames.dt.Rows.Count > 0)
            {
                table.nodeNames.read();
            };

            // Each tag family loads in its own try. A failed load leaves the static id at its
            // value from an earlier run, or null on the first run, and nodes needing a null id are
            // later skipped with a warning.
            try
            {
                pipeFittingTagId = vRevit.LoadFamily.loadFamily(vAppInfo.appInfo.rt.doc, "HydraulicAssistant", "VHA Node", "VHA Node.rfa").Id;
            } catch { };
            try
            {
                pipeAccessoryTagId = vRevit.LoadFamily.loadFamily(vAppInfo.appInfo.rt.doc, "HydraulicAssistant", "VHA Node Pipe Accessory", "VHA Node Pipe Accessory.rfa").Id;
            } catch { };
            try
            {
                mechanicalEquipmentTagId = vRevit.LoadFamily.loadFamily(vAppInfo.appInfo.rt.doc, "HydraulicAssistant", "VHA Node Mechanical Equipment", "VHA Node Mechanical Equipment.rfa").Id;
            } catch { };
            try
            {
                sprinklerFittingTagId =  vRevit.LoadFamily.loadFamily(vAppInfo.appInfo.rt.doc, "HydraulicAssistant", "VHA Sprinkler", "VHA Sprinkler.rfa").Id;
            } catch { };

            // Loads the data the filters below consult: flowing results for FLOWING, significant
            // nodes for SIGNIFICANT, and sprinkler data for both; ALL loads neither.
            if (tagMethod == TagMethod.FLOWING)
            {
                table.pipes.readResults();
                table.sprinklers.read();
            }
            else if (tagMethod == TagMethod.SIGNIFICANT)
            {
                table.simplePipes.read();
                table.sprinklers.read();
            }

            var tags = new FilteredElementCollector(vAppInfo.appInfo.rt.doc).OfClass(typeof(IndependentTag)).Select(e  => { return GetElementId.getElementId(e.Id); }).ToHashSet();
            using (Transaction t1 = new Transaction(vAppInfo.appInfo.rt.doc))
            {
                t1.Start("tag");
                long viewId = GetElementId.getElementId(vAppInfo.appInfo.rt.doc.ActiveView.Id);
                foreach (DataRow r in table.nodeNames.dt.Rows)
                {
                    // Each row is made current before Node and NodeName are read from the table.
                    table.nodeNames.setRow(r);
                    string dictKey = Tags.getKey(table.nodeNames.Node, viewId);
                    if (Tags.dTags.ContainsKey(dictKey))
                    {
                        // A node whose recorded tag still exists is not retagged. Only its
                        // Comments parameter is refreshed with the current node name, so renamed
                        // nodes keep their existing tag; errors here are ignored.
                        if (tags.Contains(Tags.dTags[dictKey]))
                        {
                            try
                            {
                                Element e = vAppInfo.appInfo.rt.doc.GetElement(GetElementId.createElementId(table.nodeNames.Node));
                                if (e != null)
                                {
                                    Parameter fn = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                                    if (fn != null) fn.Set(table.nodeNames.NodeName);
                                }
                            } catch { };

                            continue;
                        }
                        // The recorded tag is gone, so the stale entry is dropped and the node is
                        // tagged again below.
                        Tags.dTags.Remove(dictKey);
                    };
                    try
                    {
                        Element e = vAppInfo.appInfo.rt.doc.GetElement(GetElementId.createElementId(table.nodeNames.Node));
                        string nodeName = table.nodeNames.NodeName;

                        FamilyInstance fi = e as FamilyInstance;
                        // Only family instances are tagged; pipes and other element kinds end the
                        // row here.
                        if (fi == null) continue;
                        FamilySymbol symbol = fi.Symbol;

                        long ee = GetElementId.getElementId(e.Category.Id);
                        XYZ tagLocation = null;
                        // The tag type defaults to the pipe fitting node tag. Accessories and
                        // mechanical equipment switch to their own type, and sprinklers switch
                        // further down.
                        ElementId iTagId = pipeFittingTagId;
                        bool isSprinkler = GetElementId.getElementId(e.Category.Id) == (long)BuiltInCategory.OST_Sprinklers;
                        bool isAccessory = GetElementId.getElementId(e.Category.Id) == (long)BuiltInCategory.OST_PipeAccessory;
                        bool isEquipment = GetElementId.getElementId(e.Category.Id) == (long)BuiltInCategory.OST_MechanicalEquipment;
                        if (isAccessory) iTagId = pipeAccessoryTagId;
                        if (isEquipment) iTagId = mechanicalEquipmentTagId;
                        // The supply family is tagged in every pass and under every tagMethod, at
                        // the supply offset. getSupplyTagLocation returns null unless the supply
                        // is a pipe fitting, and then no tag is placed.
                        if (symbol.FamilyName == configHA.vCalcSupply)
                        {
                            tagLocation = getSupplyTagLocation(e);
                        }
                        else if (!isSprinklers)
                        {
                            // Non-sprinkler pass: nodes failing the tagMethod filter are skipped;
                            // under ALL every node passes.
                            if( tagMethod== TagMethod.FLOWING && !table.pipes.isflowing(table.nodeNames.Node)) continue;
                            if( tagMethod== TagMethod.SIGNIFICANT && !table.simplePipes.significantNodes.ContainsKey(table.nodeNames.Node)) continue;

                            if (isSprinkler)
                            {
                                tagLocation = getSprinklerTagLocation(e);
                                iTagId = sprinklerFittingTagId;
                            }
                            else
                            {
                                tagLocation = getFittingTagLocation(e);

                            }
                        }
                        else if( isSprinkler & isSprinklers)
                        {
                            // Sprinkler pass: any method other than ALL, SIGNIFICANT included,
                            // keeps only sprinklers that table.sprinklers reports as flowing.
                            // Non-sprinkler nodes in this pass keep a null location and get no
                            // tag.
                            if (tagMethod!= TagMethod.ALL && !table.sprinklers.isflowing(table.nodeNames.Node)) continue;
                            tagLocation = getSprinklerTagLocation(e);
                            iTagId = sprinklerFittingTagId;
                        }
                        // A null location places no tag. It comes from a non-sprinkler node in the
                        // sprinkler pass or from a location helper that found no point.
                        if (tagLocation != null)
                        {
                            if(iTagId==null)
                            {
                                log.warn(log.eApp.vCalc,"could not ceate tag for element :" + table.nodeNames.Node.ToString() + " appropriate tag not loaded");
                            } else { 
                                // Creates and retypes the tag, then records its id under the
                                // node-and-view key so later runs can skip this node.
                                IndependentTag iTag = tagFitting(e, nodeName, tagLocation, iTagId);
                                Tags.dTags[dictKey] = GetElementId.getElementId(iTag.Id); 
                            }
                        };

                    }
                    catch
                    {
                        // An exception for one row is logged and the loop moves on to the next
                        // node. Examples are an element without a category or a sprinkler whose
                        // location is not a point.
                        log.warn(log.eApp.vCalc,"could not ceate tag for element :" + table.nodeNames.Node.ToString() + " this is probably an open pipe or some non fitting");
                    }
                };
                t1.Commit();
            }
            // Saved after the transaction commits, so the recorded ids refer to committed tags.
            table.tags.save();

            creatingTages = false;
        }
        /// <summary>
        /// Looks up the pipe-curve category and inserts it into a category set newly created from
        /// the application.
        /// </summary>
        internal static void loadC2CParameters()
        {

            Autodesk.Revit.DB.Category c = vAppInfo.appInfo.rt.doc.Settings.Categories.get_Item(BuiltInCategory.OST_PipeCurves);
            vAppInfo.appInfo.rt.doc.Application.Create.NewCategorySet().Insert(c);
        }
        /// <summary>
        /// Tag family ids set by createTags; being static, they persist between calls.
        /// </summary>
        private static ElementId pipeFittingTagId = null;
        private static ElementId pipeAccessoryTagId = null;

        private static ElementId mechanicalEquipmentTagId = null;
        private static ElementId sprinklerFittingTagId = null;

        /// <summary>
        /// In the active view, deletes every tag named with one of the listed prefixes when any
        /// element it tags is connected to the supply, and drops the matching dTags entries. Any
        /// error after the supply check shows a message and returns.
        /// </summary>
        internal static void removeOrphanedTags(Document doc)
        {
            Element supplyElement = null;
            try
            {
                ElementId id = GetElementId.createElementId(table.supply.NodeId);
                supplyElement = vAppInfo.appInfo.rt.doc.GetElement(id);
                if (supplyElement == null)
                {
                    MsgBox.Show("Supply is not defined or is no longer valid.");
                    return;
                };
            } catch(Exception ex)
            {
                MsgBox.Show("Supply is not defined or is no longer valid. Using the vCalc ribbon button 'Set supply'  define the supply and try again.");
                log.info(log.eApp.vCalc, "cmdRemoveOrphanedTags exception:" + ex.Message);
                return;
            }

            try
            {
                // Keys are element ids of everything reachable from the supply. For example, a tag
                // on element 1350 is deleted only when 1350 is a key here.
                Dictionary<long, Element> cIds = ConnectedPipeUtils.getAllConnectedElementsDict(supplyElement);
                var a = new FilteredElementCollector(doc).OfClass(typeof(IndependentTag));
                List<Autodesk.Revit.DB.ElementId> tagsToDelete = new List<Autodesk.Revit.DB.ElementId>();
                using (Transaction t = new Transaction(vAppInfo.appInfo.rt.doc))
                {
                    t.Start("tag delete");
                    foreach (var e in a.Cast<IndependentTag>())
                    {
                        // Only tags whose names start with these prefixes are considered; other
                        // tags in the view stay.
                        if (e.Name.StartsWith("VHA") || e.Name.StartsWith("VL Pipe Tag") || e.Name.StartsWith("VL Vertical Pipe Tag")
                            || e.Name.StartsWith("VL Pipe Size Tag") || e.Name.StartsWith("VL Vertical Pipe Size Tag"))
                        {
                            // Tags owned by other views are left alone.
                            if (e.OwnerViewId == doc.ActiveView.Id)
                            {

                                foreach (Autodesk.Revit.DB.ElementId tgeId in e.GetTaggedLocalElementIds())
                                {
                                    long taggedId = GetElementId.getElementId(tgeId);

                                    if (cIds.ContainsKey(taggedId))
                                    {
                                        tagsToDelete.Add(e.Id);
                                        Tags.dTags.Remove(Tags.getKey(GetElementId.getElementId(tgeId), GetElementId.getElementId(doc.ActiveView.Id)));
                                    }
                                }

                            }
                        }
                    }

                    // Deletion waits until the collector has been fully enumerated, so the
                    // document does not change while it is being read.
                    foreach (var tagId in tagsToDelete)
                    {
                        vAppInfo.appInfo.rt.doc.Delete(tagId);
                    }
                    table.tags.save();
                    t.Commit();
                }

            }
            catch (Exception ex)
            {
                MsgBox.Show("An issue was encountered removing tags in current view.");
                log.info(log.eApp.vCalc, "cmdRemoveOrphanedTags getAllConnectedElements exception:" + ex.Message);
                return;
            };


        }
        /// <summary>
        /// Deletes every recorded tag in the active view. Keys are matched by ending with the
        /// separator plus view id.
        /// </summary>
        internal static void removeTags()
        {
            List<string> removedKeys = new List<string>();
            try
            {
                using (Transaction t1 = new Transaction(vAppInfo.appInfo.rt.doc))
                {
                    t1.Start("tag delete");
                    foreach (var key in Tags.dTags.Keys)
                    {
                        try
                        {
                            // The separator in front of the view id stops suffix collisions. With
                            // active view 345, a key ending in the separator followed by 1345 does
                            // not match, because the character before 345 is a digit.
                            if (!key.EndsWith(configHA.qtyIdxSeperator + GetElementId.getElementId(vAppInfo.appInfo.rt.doc.ActiveView.Id).ToString())) continue;
                            ElementId id = GetElementId.createElementId(Tags.dTags[key]);
                            // The key is recorded before Delete, so the entry is dropped even if
                            // Delete throws for it.
                            removedKeys.Add(key);
                            vAppInfo.appInfo.rt.doc.Delete(id);
                        }
                        catch { }

                    }
                    t1.Commit();
                }
            }
            finally
            {

                // Keys are removed only after the loop because dTags is being enumerated there.
                // The finally block drops and saves them even when the transaction itself throws.
                foreach (var key in removedKeys)
                {
                    Tags.dTags.Remove(key);
                }
                table.tags.save();
            }


        }
        /// <summary>
        /// Offsets the tag horizontally from the element's insertion point by an amount set by part
        /// type and orientation, leaving Z unchanged. The X tests run before the Y tests, so Y wins
        /// when both components are non-zero, and a purely vertical orientation leaves the tag on
        /// the point.
        /// </summary>
        private static XYZ getFittingTagLocation(Element eFitting)
        {
            double yOffset = 0;
            double xOffset = 0;

            // The runtime type name must be exactly FamilyInstance, so other element types fall
            // through to null.
            if (eFitting.GetType().Name == "FamilyInstance" && vRevit.ElementTypeUtils.isPipeFitting(eFitting))
            {
                PartType type = ((MechanicalFitting)((FamilyInstance)eFitting).MEPModel).PartType;
                XYZ loc = ((LocationPoint)eFitting.Location).Point;
                FamilyInstance pf = (FamilyInstance)eFitting;
                // Elbows and perpendicular spuds move 1.1 toward the facing direction. For
                // example, facing (0.7, 0.7, 0) first gives (1.1, 0, 0), then the Y test
                // overwrites it to (0, 1.1, 0).
                if (type == PartType.Elbow || type == PartType.SpudPerpendicular)
                {
                    XYZ directionOrientation = pf.FacingOrientation;
                    if (directionOrientation.X > 0) { yOffset = 0; xOffset = 1.1; }
                    if (directionOrientation.X < 0) { yOffset = 0; xOffset = -1.1; }
                    if (directionOrientation.Y > 0) { yOffset = 1.1; xOffset = 0; }
                    if (directionOrientation.Y < 0) { yOffset = -1.1; xOffset = 0; }
                    XYZ tOffset = new XYZ(xOffset, yOffset, 0);
                    return loc.Add(tOffset);
                }

                // Crosses move 1.1 at right angles to the facing direction: facing +X puts the tag
                // at -Y, and facing +Y puts it at +X.
                if (type == PartType.Cross)
                {
                    XYZ directionOrientation = pf.FacingOrientation;
                    if (directionOrientation.X > 0) { yOffset = -1.1; xOffset = 0; }
                    if (directionOrientation.X < 0) { yOffset = 1.1; xOffset = 0; }
                    if (directionOrientation.Y > 0) { yOffset = 0; xOffset = 1.1; }
                    if (directionOrientation.Y < 0) { yOffset = 0; xOffset = -1.1; }
                    XYZ tOffset = new XYZ(xOffset, yOffset, 0);
                    return loc.Add(tOffset);
                }
                else
                {
                    // Any other part type moves 0.7 against the hand orientation. For example,
                    // hand (1, 0, 0) gives (-0.7, 0, 0).
                    XYZ handOrientation = pf.HandOrientation;
                    if (handOrientation.X > 0) { yOffset = 0; xOffset = -0.7; }
                    if (handOrientation.X < 0) { yOffset = 0; xOffset = 0.7; }
                    if (handOrientation.Y > 0) { yOffset = -0.7; xOffset = 0; }
                    if (handOrientation.Y < 0) { yOffset = 0.7; xOffset = 0; }
                    XYZ tOffset = new XYZ(xOffset, yOffset, 0);
                    return loc.Add(tOffset);
                }
            }
            else if (eFitting.GetType().Name == "FamilyInstance")
            {
                // Accessories and mechanical equipment use the same 0.7 hand rule, but only when
                // they have a point location; otherwise null is returned.
                if (vRevit.ElementTypeUtils.isPipeAccessory(eFitting) || vRevit.ElementTypeUtils.isMechanicalEquipment(eFitting))
                {
                    FamilyInstance pf = (FamilyInstance)(eFitting);
                    if (eFitting.Location is LocationPoint epLoc)
                    {
                        XYZ loc = epLoc.Point;
                        XYZ handOrientation = pf.HandOrientation;
                        if (handOrientation.X > 0) { yOffset = 0; xOffset = -0.7; }
                        if (handOrientation.X < 0) { yOffset = 0; xOffset = 0.7; }
                        if (handOrientation.Y > 0) { yOffset = -0.7; xOffset = 0; }
                        if (handOrientation.Y < 0) { yOffset = 0.7; xOffset = 0; }
                        XYZ tOffset = new XYZ(xOffset, yOffset, 0);
                        return loc.Add(tOffset);

                    }
                }

            }
            return null;
        }
        /// <summary>
        /// Supply offsets from the facing direction are +X to (-2, -2.1), -X to (-2, 2.1), +Y to
        /// (1.1, 0) and -Y to (-1.1, 0). Elements that are not pipe fittings return null, which
        /// leaves the supply untagged in createTags.
        /// </summary>
        private static XYZ getSupplyTagLocation(Element eFitting)
        {
            double yOffset = 0;
            double xOffset = 0;

            if (eFitting.GetType().Name == "FamilyInstance" && vRevit.ElementTypeUtils.isPipeFitting(eFitting))
            {
                XYZ loc = ((LocationPoint)eFitting.Location).Point;
                FamilyInstance pf = (FamilyInstance)eFitting;
                XYZ directionOrientation = pf.FacingOrientation;
                if (directionOrientation.X > 0) { yOffset = -2.1; xOffset = -2; }
                if (directionOrientation.X < 0) { yOffset = 2.1; xOffset = -2; }
                if (directionOrientation.Y > 0) { yOffset = 0; xOffset = 1.1; }
                if (directionOrientation.Y < 0) { yOffset = 0; xOffset = -1.1; }
                XYZ tOffset = new XYZ(xOffset, yOffset, 0);
                return loc.Add(tOffset);
            }
            return null;
        }
        /// <summary>
        /// Same offsets as the supply but with no fitting check. An element without a point
        /// location throws here, and createTags logs it and moves on.
        /// </summary>
        private static XYZ getSprinklerTagLocation(Element eSprinkler)
        {
            double yOffset = 0;
            double xOffset = 0;

            XYZ loc = ((LocationPoint)eSprinkler.Location).Point;
            FamilyInstance pf = (FamilyInstance)eSprinkler;
            XYZ directionOrientation = pf.FacingOrientation;
            if (directionOrientation.X > 0) { yOffset = -2.1; xOffset = -2; }
            if (directionOrientation.X < 0) { yOffset = 2.1; xOffset = -2; }
            if (directionOrientation.Y > 0) { yOffset = 0; xOffset = 1.1; }
            if (directionOrientation.Y < 0) { yOffset = 0; xOffset = -1.1; }
            XYZ tOffset = new XYZ(xOffset, yOffset, 0);
            return loc.Add(tOffset);

        }
    }
}
