/*
 * Places annotation symbols for angled sprinklers in the active floor or ceiling plan, and removes
 * them again. For each legend item with Angle orientation, insertSymbols loads the item's family
 * from its RFA file and sets each sprinkler's Image parameter. It then drops a view-specific
 * instance at the sprinkler's point and records "viewId|symbolId" in the item's AngledSymbolIds.
 * removeSymbols reads those entries back to delete symbols and prune the list. Both methods use
 * their own transaction, drive the xSymbolManager progress bar through the step field, and persist
 * with LegendItem.save.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using RevitNameSpaceUT;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Threading;
using BelsaVia;
using FenmeRia;
using ZenbeRel;
using xUtiltiesLibrary.Forms;
using Document = Autodesk.Revit.DB.Document;
using static FenmeRia.GetElementId;
using res = ZenbeRel.res;
using RevitUtilsNameSpace;
using System.Windows;
using VikingControls;

namespace SymbolManager
{
    class angledSprinklers
    {
        /// <summary>
        /// Percentage of the current run; it is a field because UpdateProgress takes no arguments
        /// and reads it when the dispatcher calls it.
        /// </summary>
        private int step;
        /// <summary>
        /// Parameterless delegate type used to marshal UpdateProgress onto the progress bar's
        /// dispatcher.
        /// </summary>
        private delegate void ProgressBarDelegate();

        /// <summary>
        /// Rebuilds the symbols for the active view. Earlier symbols for this view are removed
        /// first, then one symbol is created for each matching sprinkler on the view's level.
        /// </summary>
        public void insertSymbols()
        {
            Document doc = RevitUT.revitInfo.doc;
            double idx = 0;
            double total = 0;

            step = 0;
            View activeView = doc.ActiveView;
            xSymbolManager xSymbolManager = (xSymbolManager)RevitUT.xWindow;
  
            if (!validView(activeView))
            {
                return;
            }

            // Runs as its own committed transaction before the insert transaction, so symbols
            // already placed in this view are deleted and their entries dropped rather than
            // duplicated on a second run.
            this.removeSymbols(false);

            log.info(log.eApp.SymbolManager, "insertSymbols start");

            // The total is the sum of Qty over angled items and serves only as the progress
            // denominator; it is not compared with the number of element ids.
            foreach(LegendItem legendItem in LegendItem.Sprinklers.Values)
            {
                if(legendItem.Orientation == LegendType.eOrientation.Angle) 
                {
                    total = total + legendItem.Qty;
                }
            }

            // With no angled quantity there is nothing to place, and returning here keeps the step
            // calculation from dividing by zero.
            if(total == 0)
            {
                log.info(log.eApp.SymbolManager, "insertSymbols: no angled sprinklers found");
                xSymbolManager.progress(-1);
                return;
            }

            using (Autodesk.Revit.DB.Transaction trans = new Autodesk.Revit.DB.Transaction(doc, "Insert Angled Symbols"))
            {
                trans.Start();

                foreach (LegendItem legendItem in LegendItem.Sprinklers.Values)
                {
                    if (legendItem.Orientation == LegendType.eOrientation.Angle)
                    {
                        string rfa = legendItem.RfaFilePath;
                        // The symbol name passed is the file name without its extension, so the
                        // family file must contain a type of that name; a null result skips the
                        // whole legend item.
                        doc.LoadFamilySymbol(rfa, Path.GetFileNameWithoutExtension(rfa), new FamilyOption(), out FamilySymbol dataNode);

                        if (dataNode == null)
                        {
                            log.warn(log.eApp.SymbolManager, "applySymbolsToRevit Could not load:" + legendItem.RfaFilePath);
                            continue;
                        }

                        // One image type id is looked up per legend item and reused for every
                        // sprinkler in it.
                        ElementId ImageTypeId = ReviUtils.getImageTypeId(RevitUT.revitInfo.commandData, legendItem.ImageFilePath);

                        foreach (long intElementId in legendItem.ElementIds)
                        {
                            int elementId = (int)intElementId;
                            try
                            {
                                ElementId _eleId = createElementId(elementId);
                                Element element = doc.GetElement(_eleId);

                                if (element == null)
                                {
                                    log.warn(log.eApp.SymbolManager, "insertSymbols: element not found id=" + elementId);
                                    continue;
                                }

                                // Only sprinklers on the view's associated level get a symbol; the
                                // others are left untouched, including their Image parameter.
                                if (element.LevelId != activeView.GenLevel.Id)
                                {
                                    continue;
                                }

                                Parameter image = element.LookupParameter("Image");
                                // A missing Image parameter is logged but does not stop the symbol
                                // from being placed.
                                if (image != null)
                                {
                                    image.Set(ImageTypeId);
                                }
                                else
                                {
                                    log.warn(log.eApp.SymbolManager, "applySymbolsToRevit: Image parameter not found on element id=" + elementId);
                                }

                                if (!(element.Location is LocationPoint lp))
                                {
                                    log.warn(log.eApp.SymbolManager, "insertSymbols: element has no LocationPoint id=" + elementId);
                                    continue;
                                }

                                // Created in activeView, the instance exists only in that view;
                                // its id is what removeSymbols later deletes.
                                FamilyInstance symbol = doc.Create.NewFamilyInstance(lp.Point, dataNode, activeView);

                                // The entry format is "viewId|symbolId"; removeSymbols splits on
                                // '|' and compares the first part with the active view's id.
                                LegendItem.Sprinklers[legendItem.key]
                                    .AngledSymbolIds
                                    .Add(activeView.Id.ToString() + "|" + getElementId(symbol.Id).ToString());

                                // idx is incremented after the division, so with total 4 the
                                // successive steps are 0, 25, 50, 75; skipped elements do not
                                // advance it.
                                step = (int)(idx++ / total * 100);
                                // Invoke blocks until UpdateProgress has run on the progress bar's
                                // dispatcher, queued at Background priority.
                                xSymbolManager.progressCalc.Dispatcher.Invoke(
                                    new angledSprinklers.ProgressBarDelegate(UpdateProgress),
                                    System.Windows.Threading.DispatcherPriority.Background,
                                    new object[] { });
                            }
                            catch (Exception ex)
                            {
                                // A failure on one element is logged and the loop moves on; the
                                // transaction still commits everything created so far.
                                log.warn(log.eApp.SymbolManager, "insertSymbols: failed on element id=" + elementId + " | " + ex.GetType().Name + ": " + ex.Message);
                            }
                        }


                    }
                }


                trans.Commit();
                xSymbolManager.progress(-1);
            }

   
            log.info(log.eApp.SymbolManager, "insertSymbols end");
            LegendItem.save();
   
        }

        /// <summary>
        /// Accepts only floor plans and ceiling plans; any other view type shows a warning naming
        /// that type and returns false.
        /// </summary>
        private bool validView(Autodesk.Revit.DB.View active)
        {
            if ((!(active.ViewType == ViewType.FloorPlan)) && (!(active.ViewType == ViewType.CeilingPlan)))
            {
                MsgBox.Show(
                    string.Format(res.Str("The current selected view is {0}."), active.ViewType) + Environment.NewLine + res.Str("To insert angled sprinkler symbols change your active view to a floor plan or ceiling plan view."),
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Exclamation
                    );
                return false;
            }
            return true;
        }
        /// <summary>
        /// With deleteAll false, only symbols recorded for the active view are deleted; with true,
        /// every recorded symbol is deleted regardless of view. In both cases the active view must
        /// still be a plan.
        /// </summary>
        public void removeSymbols(bool deleteAll)
        {
            Document doc = RevitUT.revitInfo.doc;
            log.info(log.eApp.SymbolManager, "removeSymbols start");
            double idx = 0;
            double total = 0;

            step = 0;
            View activeView = doc.ActiveView;
            if (!validView(activeView))
            {
                return;
            }

            // Same string form of the view id that insertSymbols writes as the prefix of each
            // entry.
            string currentViewId = doc.ActiveView.Id.ToString();

            foreach ( LegendItem legendItem in LegendItem.Sprinklers.Values)
            {
                if(legendItem.Orientation == LegendType.eOrientation.Angle)
                {
                    total = total + legendItem.Qty;
                }
            }

            using (Autodesk.Revit.DB.Transaction trans = new Autodesk.Revit.DB.Transaction(doc, "Remove Angled Symbols")){
                trans.Start();

                foreach(LegendItem legendItem in LegendItem.Sprinklers.Values) 
                {
                    if (legendItem.Orientation == LegendType.eOrientation.Angle)
                    {
                        foreach(string viewXIdX in legendItem.AngledSymbolIds)
                        {
                            string[] srtViewXIdX = viewXIdX.Split('|');

                            if (srtViewXIdX[0] == currentViewId || deleteAll) {

                                int srtElementId;
                                int.TryParse(srtViewXIdX[1], out srtElementId);
                                ElementId _eleId = createElementId(srtElementId);

                                Element element = doc.GetElement(_eleId);

                                try
                                {
                                    // Any exception from Delete is swallowed, so one bad entry
                                    // does not stop the remaining ones.
                                    doc.Delete(_eleId);
                                }
                                catch { }
                            }

                            // Progress advances for every angled entry, including those for other
                            // views, measured against the Qty-based total.
                            step = (int)(idx++ / total * 100);
                            ((xSymbolManager)RevitUT.xWindow).progressCalc.Dispatcher.Invoke(new angledSprinklers.ProgressBarDelegate(UpdateProgress),
                                System.Windows.Threading.DispatcherPriority.Background,
                                new object[] { });
                        }
                        // if deleteAll is set, Clear the list.
                        if (deleteAll)
                        {
                            // When deleteAll is false, only the entries for this view are dropped
                            // from the list after their elements are deleted.
                            legendItem.AngledSymbolIds = new List<string>();
                        }
                        else
                        {
                            // Rebuilds the list without this view's entries; entries for other
                            // views are kept as they were.
                            List<string> keptIds = new List<string>();
                            foreach (string entry in legendItem.AngledSymbolIds)
                            {
                                if (entry.Split('|')[0] != currentViewId)
                                {
                                    keptIds.Add(entry);
                                }
                            }
                            legendItem.AngledSymbolIds = keptIds;
                        }
                    }
                }
                trans.Commit();
                ((xSymbolManager)RevitUT.xWindow).progress(-1);
            }

            log.info(log.eApp.SymbolManager, "removeSymbols end");
            LegendItem.save();

        }

        /// <summary>
        /// Copies the shared step value into the bar on the dispatcher thread of progressCalc.
        /// </summary>
        private void UpdateProgress()
        {
            ((xSymbolManager)RevitUT.xWindow).progressCalc.Value = (double)this.step;
        }
    }
}
