/*
 * Places view-specific angled sprinkler symbols in the active floor or ceiling plan and removes
 * them again, tracking each placed symbol in the sprinkler legend data. insertSymbols first calls
 * removeSymbols(false) to clear the active view's earlier symbols. It then loads each angled
 * item's family and places one instance at the location of each of its model elements on the
 * view's level. Each placed symbol is recorded as "viewId|instanceId" in AngledSymbolIds, and
 * removeSymbols reads those records to delete symbols per view or everywhere. Both methods share
 * the step field with UpdateProgress to drive the progress bar, and both call LegendItem.save
 * after committing.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using FenmeRia;
using BelsaVia;
using System.Windows.Threading;
using xUtiltiesLibrary.Forms;
using RevitNameSpaceUT;
using utilsNameSpace;
using ZenbeRel;
using System.Windows.Forms;
using System.IO;
using SymbolManager;
using RevitUtilsNameSpace;
using View = Autodesk.Revit.DB.View;

namespace SymbolManager
{
    class angledSprinklers
    {
        /// <summary>
        /// Percentage written by the loops and read by UpdateProgress on the dispatcher thread.
        /// </summary>
        int step;

        private delegate void ProgressBarDelegate();
        public void insertSymbols()
        {
            Document doc = RevitUT.revitInfo.doc;
            double count = 0;
            double total = 0;
            step = 0;
            View active = doc.ActiveView;
            xSymbolManager xWindow = (xSymbolManager)RevitUT.xWindow;

            if (!validView(active)) return;
            // Runs in its own committed transaction before the insert transaction opens. Revit
            // does not allow a second transaction to start while one is open, and clearing first
            // keeps a repeated insert from stacking duplicate symbols in this view.
            removeSymbols(false);
            log.info(log.eApp.revit, "insertSymbols start");

            foreach (var ls in LegendItem.Sprinklers.Values)
            {
                if (ls.Orientation != LegendType.eOrientation.Angle) continue;
                total += ls.Qty;
            }



            // This early return happens after the view's old symbols have already been removed and
            // saved.
            if (total == 0)
            {
                log.info(log.eApp.revit, "insertSymbols: no angled sprinklers found");
                xWindow.progress(-1);
                return;
            }

            using (var tx = new Transaction(doc, "Insert Angled Symbols"))
            {
                tx.Start();

                foreach (var ls in LegendItem.Sprinklers.Values)
                {
                    if (ls.Orientation != LegendType.eOrientation.Angle) continue;

                    string rfaPath = ls.RfaFilePath;
                    FamilySymbol sym;
                    // The symbol is looked up by the file name without extension, so the family
                    // file must hold a type with that name or sym stays null and the item is
                    // skipped.
                    doc.LoadFamilySymbol(rfaPath, Path.GetFileNameWithoutExtension(rfaPath), new FamilyOption(), out sym);
                    if (sym == null)
                    {
                        log.warn(log.eApp.revit, "applySymbolsToRevit Could not load:" + ls.RfaFilePath);
                        continue;
                    }

                    ElementId imageId = ReviUtils.getImageTypeId(RevitUT.revitInfo.commandData, ls.ImageFilePath);

                    foreach (long id in ls.ElementIds)
                    {
                        int sId = (int)id;
                        try
                        {

                            ElementId elId = GetElementId.createElementId(sId);
                            Element existing = doc.GetElement(elId);
                            if (existing == null)
                            {
                                log.warn(log.eApp.revit, "insertSymbols: element not found id=" + sId);
                                continue;
                            }

                            // only process elements on the active view's level
                            if (existing.LevelId != active.GenLevel.Id) continue;

                            // load image
                            Parameter imageParam = existing.LookupParameter("Image");
                            if (imageParam != null)
                            {
                                imageParam.Set(imageId);
                            }
                            else
                            {
                                log.warn(log.eApp.revit, "applySymbolsToRevit: Image parameter not found on element id=" + sId);
                            }

                            LocationPoint loc = existing.Location as LocationPoint;
                            if (loc == null)
                            {
                                log.warn(log.eApp.revit, "insertSymbols: element has no LocationPoint id=" + sId);
                                continue;
                            }

                            // The view overload of NewFamilyInstance creates a view-specific
                            // instance owned by the active view.
                            FamilyInstance fi = doc.Create.NewFamilyInstance(loc.Point, sym, active);
                            // The view id prefix is what lets removeSymbols(false) delete only
                            // this view's symbols later.
                            LegendItem.Sprinklers[ls.key].AngledSymbolIds.Add(active.Id + "|" + fi.Id.getElementId());

                        }
                        catch (Exception ex)
                        {
                            log.warn(log.eApp.revit, "insertSymbols: failed on element id=" + id + " | " + ex.GetType().Name + ": " + ex.Message);
                            continue;
                        }


                        // Post-increment uses the count before this element. With total 4, the
                        // first placed symbol gives 0/4 = 0% and the fourth gives 3/4 = 75%.
                        // Skipped or failed elements never reach this line.
                        step = (int)((count++ / total) * 100);
                        // A synchronous Invoke at Background priority returns only after
                        // higher-priority dispatcher work such as rendering has run, so the bar
                        // repaints during this long loop.
                        xWindow.progressCalc.Dispatcher.Invoke(new ProgressBarDelegate(UpdateProgress), DispatcherPriority.Background);

                    }
                }

                tx.Commit();
                xWindow.progress(-1);
            }

            log.info(log.eApp.revit, "insertSymbols end");
            LegendItem.save();
        }



        /// <summary>
        /// Both methods call this guard, which allows only floor and ceiling plans and warns the
        /// user otherwise.
        /// </summary>
        bool validView(View active)
        {
            if (active.ViewType != ViewType.FloorPlan && active.ViewType != ViewType.CeilingPlan)
            {
                MsgBox.Show(string.Format(res.Str("The current selected view is {0}."), active.ViewType) + Environment.NewLine + res.Str("To insert angled sprinkler symbols change your active view to a floor plan or ceiling plan view."), MessageBoxButtons.OK, MessageBoxIcon.Warning);

                return false;
            }

            return true;
        }


        public void removeSymbols(bool deleteAll)
        {
            Document doc = RevitUT.revitInfo.doc;
            log.info(log.eApp.revit, "removeSymbols start");
            double count = 0;
            double total = 0;
            step = 0;

            View active = doc.ActiveView;
            if (!validView(active)) return;


            string currentId = doc.ActiveView.Id.ToString();
            foreach (var ls in LegendItem.Sprinklers.Values)
            {
                if (ls.Orientation != LegendType.eOrientation.Angle) continue;
                total += ls.Qty;
            }

            using (var tx = new Transaction(doc, "Remove Angled Symbols"))
            {
                tx.Start();

                foreach (var ls in LegendItem.Sprinklers.Values)
                {
                    if (ls.Orientation != LegendType.eOrientation.Angle) continue;

                    foreach (string s in ls.AngledSymbolIds)
                    {
                        string[] split = s.Split('|');
                        // The non-short-circuit | evaluates both sides. With deleteAll, records
                        // from every view match.
                        if (split[0] == currentId | deleteAll)
                        {
                            int id;
                            // If split[1] does not parse, TryParse leaves id at 0.
                            Int32.TryParse(split[1], out id);
                            ElementId elId = GetElementId.createElementId(id);
                            // remove angled symbol
                            Element sprinkler = doc.GetElement(elId);
                            try
                            {
                                // Any exception from Delete is discarded so the remaining records
                                // are still processed.
                                doc.Delete(elId);
                            }
                            catch { }

                        }

                        step = (int)((count++ / total) * 100);
                        ((xSymbolManager)RevitUT.xWindow).progressCalc.Dispatcher.Invoke(new ProgressBarDelegate(UpdateProgress), DispatcherPriority.Background);

                    }

                    if (deleteAll)
                    {
                        // Afterwards the records are pruned to match what was deleted: all of them
                        // here, or only the active view's in the branch below.
                        ls.AngledSymbolIds = new List<string>();
                    }
                    else
                    {
                        // A per-view removal drops only the records of this view.
                        ls.AngledSymbolIds.RemoveAll(s => s.Split('|')[0] == currentId);
                    }
                }



                tx.Commit();
                ((xSymbolManager)RevitUT.xWindow).progress(-1);
            }

            log.info(log.eApp.revit, "removeSymbols end");

            // Persists the pruned AngledSymbolIds lists after the deletions are committed.
            LegendItem.save();
        }

        private void UpdateProgress()
        {
            ((xSymbolManager)RevitUT.xWindow).progressCalc.Value = step;
        }
    }

}
