/*
 * Links a Revit filled region to a design area and collects the sprinklers that lie inside it. A
 * region can come from the currently stored design area, from one the user picks, or from one the
 * user draws with Revit's filled-region tool. Drawing runs asynchronously: createNewElement posts
 * the command and returns at once. DocumentChanged then records the outcome and added elements,
 * and the next Idling callback unhooks both handlers and finishes the work. Extraction writes the
 * region, its area and the sprinklers inside it into the shared static ret. New design areas and
 * their sprinklers are then inserted, or the existing area's sprinklers refreshed.
 */
using System;
using System.Collections.Generic;
using PointInPoly;
using DalsaVia;
using FenmeRia;
using static FenmeRia.PickUtils;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using vCalc;
using vCalcData;
using BelsaVia;
using ZenbeRel;
using configNameSpace;

namespace DesignAreaExtraction
{
    public class DesignAreaExtraction
    {
        /// <summary>
        /// Static and shared by every instance: each extraction overwrites its fields, and callers
        /// of createNewElement receive this object before the draw has finished.
        /// </summary>
        public static ExtractionResultSet ret = new ExtractionResultSet();

        /// <summary>
        /// INCOMPLETE means no cancel or matching commit has been seen yet; OnIdling acts only
        /// after this changes.
        /// </summary>
        enum CompletionType { FINISHED, CANCELLED, INCOMPLETE };
        /// <summary>
        /// Collects detail-component elements added while the draw session is hooked; exactly one
        /// is expected.
        /// </summary>
        private List<Element> added_elements = new List<Element>();
        private CompletionType completed = CompletionType.INCOMPLETE;

        public DesignAreaExtraction()
        {

        }

        public ExtractionResultSet getFromExistingElement()
        {
            // Re-extracts the region whose id is stored on the current design area and refreshes
            // its sprinkler list instead of inserting a new design area.
            FilledRegion filled_region = (FilledRegion)appInfo.rt.doc.GetElement(GetElementId.createElementId(vCalcData.table.designAreas.FilledRegionId));
            if (filled_region == null)
            {
                // Returns null when the stored id no longer resolves to an element, for example
                // after the region was deleted.
                return null;
            }
            extractRegionData(filled_region);
            updateDesignArea();

            return ret;
        }

        public ExtractionResultSet getNewFromExistingElement()
        {
            FilledRegionFilter filter = new FilledRegionFilter();
            // The filter limits picking to filled regions, so the cast below expects a filled
            // region.
            Reference rF = appInfo.rt.uidoc.Selection.PickObject(ObjectType.Element, filter, res.Str("Select filled region for the design area"));
            if (rF == null)
            {
                MsgBox.Show(res.Str("A filled region was not selected. "));
                return null;
            }

            FilledRegion filled_region = (FilledRegion)appInfo.rt.doc.GetElement(rF);
            extractRegionData(filled_region);

            // A design area is created only when at least one sprinkler lies inside the picked
            // region on the active view's level.
            if (ret.sprinklers.Count > 0)
            {
                createDesignArea();
            }
            else
            {
                Messages.eNumber tmpMsg = Messages.eNumber.eFilledRegionNoSprinklers;
                MsgBox2 msgBox2 = new MsgBox2();
                msgBox2.Show(Messages.MessageText[tmpMsg].Msg, configHA.title, (long)tmpMsg);
                return null;
            }

            return ret;
        }

        public ExtractionResultSet createNewElement()
        {
            // Posted commands run after this method returns, so the result is delivered through
            // the event handlers registered just before.
            RevitCommandId FilledRegionToolId = RevitCommandId.LookupPostableCommandId(PostableCommand.FilledRegion);
            appInfo.rt.uiapp.Idling += OnIdling;
            appInfo.rt.uiapp.Application.DocumentChanged += OnDocumentChanged;
            appInfo.rt.uiapp.PostCommand(FilledRegionToolId);
            return ret;
        }

        private void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            Document currentDoc = e.GetDocument();

            // A cancelled transaction ends the session as CANCELLED on the next idle.
            if (e.Operation == UndoOperation.TransactionCancelled)
            {
                completed = CompletionType.CANCELLED;
            }
            else if (e.Operation == UndoOperation.TransactionCommitted)
            {
                IList<string> transactions = e.GetTransactionNames();
                // Only a commit of a single transaction that adds the filled region (Finish sketch,
                // whose name is in Revit's language) counts as finishing; other commits leave the
                // state INCOMPLETE.
                if (transactions.Count == 1)
                {
                    if (e.GetAddedElementIds().Any(id => currentDoc.GetElement(id) is FilledRegion))
                    {
                        completed = CompletionType.FINISHED;
                    }
                }

            }

            // Added elements are recorded for any operation, not just commits, and only when their
            // category is detail components.
            foreach (ElementId id in e.GetAddedElementIds())
            {
                Element added = currentDoc.GetElement(id);
                // Elements without a category are skipped, since their category id cannot be read.
                if (added.Category != null)
                {
                    if (GetElementId.getElementId(added.Category.Id) == (long)BuiltInCategory.OST_DetailComponents)
                    {
                        added_elements.Add(added);
                    }
                }
            }
        }

        private void OnIdling(object sender, IdlingEventArgs e)
        {
            // Handlers are removed as soon as an outcome is known, so the draw session is
            // processed once and later edits are ignored.
            if (completed != CompletionType.INCOMPLETE)
            {
                appInfo.rt.uiapp.Idling -= OnIdling;
                appInfo.rt.uiapp.Application.DocumentChanged -= OnDocumentChanged;

                if (completed == CompletionType.CANCELLED)
                {
                    ret.result_type = ExtractionResultType.CANCELLED;
                    MsgBox.Show(res.Str("Draw operation cancelled"));
                }
                else if (added_elements.Count != 1)
                {
                    ret.result_type = ExtractionResultType.EXCESSIVE_ELEMENTS;
                    MsgBox.Show(res.Str("Draw operation cancelled, too many elements."));
                }
                else
                {
                    // The single detail-component element is cast to a filled region and processed
                    // like a picked one.
                    FilledRegion filled_region = (FilledRegion)added_elements[0];
                    extractRegionData(filled_region);
                    createDesignArea();
                    
                    RevitCommandId FilledRegionToolId = RevitCommandId.LookupPostableCommandId(PostableCommand.FilledRegion);
                    FilledRegionToolId = RevitCommandId.LookupCommandId("CustomCtrl_%CustomCtrl_%vCalc%vCalc%cmdv06_ViewDesignArea");
                    // After a successful draw, posts a command looked up by its id string, queued
                    // to run after this callback.
                    appInfo.rt.uiapp.PostCommand(FilledRegionToolId);
                }
            }
        }

        private void updateDesignArea()
        {
            Dictionary<long, sprinklerInfo> sprs = buildSprinklers();

            // Returns without refreshing when no sprinklers are found; buildSprinklers has already
            // shown the message.
            if (sprs == null || sprs.Count == 0) return;

            // Auto-update area if default is 0
            if (Page05_Area.defaultArea == 0 && sprs.Count > 0)
            {
                // Spreads the region area evenly; for example 1200 area units over 8 sprinklers
                // gives a default of 150 per sprinkler.
                Page05_Area.defaultArea = ret.area / sprs.Count;
            }

            table.sprinklers.refresh(sprs);
        }

        private void createDesignArea()
        {
            Dictionary<long, sprinklerInfo> sprs = buildSprinklers();

            // buildSprinklers has already shown a message when the dictionary is empty.
            if (sprs.Count == 0) return;

            // Detect sprinkler mixture
            SprinklerMixtureResult mixResult = SprinklerFilterHelper.DetectMixtures(sprs);

            // The dialog appears only when the detected sprinklers are mixed; otherwise every
            // sprinkler is kept.
            if (mixResult.HasAnyMixture)
            {
                vCalc.Dialogs.SprinklerFilterDialog filterDialog = new vCalc.Dialogs.SprinklerFilterDialog(mixResult);
                filterDialog.ShowDialog();
                if (!filterDialog.Confirmed)
                    return; // User cancelled, abort DA creation

                // Apply filter based on modal result
                sprs = SprinklerFilterHelper.ApplyFilter(sprs, filterDialog.MixtureResult);

                if (sprs.Count == 0)
                {
                    MsgBox.Show("No sprinklers remaining after filtering.");
                    return;
                }
            }

            // The new design area row gets the default name and the filled region's id, which
            // getFromExistingElement later uses to find the region again.
            long daId = table.designAreas.insert(Page05_Area.defaultName, GetElementId.getElementId(ret.filled_region.Id));

            // Every sprinkler starts with the current defaults for minimum flow, density, area and
            // minimum pressure.
            table.sprinklers.insert(daId, sprs, Page05_Area.defaultMinFlow, Page05_Area.defaultDensity, Page05_Area.defaultArea, Page05_Area.defaultMinPressure);

            // The wizard window is created once and reused on later calls.
            if (appInfo.wizardWindow == null)
            {
                appInfo.wizardWindow = new vCalc.vWizard();
            }
            appInfo.wizardWindow.Show();
        }

        private Dictionary<long, sprinklerInfo> buildSprinklers()
        {
            // Keyed by element id, so a sprinkler appearing twice keeps a single entry.
            Dictionary<long, sprinklerInfo> element_sprinklers = new Dictionary<long, sprinklerInfo>();

            try
            {
                foreach (Element sprinkler in ret.sprinklers)
                {
                    FamilyInstance fItem = sprinkler as FamilyInstance;
                    Parameter prm = fItem.Symbol.get_Parameter(BuiltInParameter.SPRINKLERFACTOR); // Sprinkler Factor Label in imperial, but parameter holds metric value
                    double k_factor = 0.0;
                    if (prm != null)
                    {
                        double meters = prm.AsDouble();
                        // Only a positive factor is kept; a missing parameter or a value of zero
                        // or less leaves k at 0.
                        if (meters > k_factor)
                        {
                            k_factor = meters;
                            if (appInfo.rt.doc.DisplayUnitSystem == DisplayUnit.IMPERIAL)
                            {
                                //Metric to Imperial volumetric flow
                                //multiply by 0.0338140226 or divide by 29.57
                                k_factor = ConvertMetricImperial.kFactor_MetricToImperial(meters);
                            }
                        }
                    }

                    // Detect sprinkler orientation and sprinkler type from connector
                    SprinklerOrientation orientation = SprinklerOrientation.Unknown;
                    SprinklerOrientation sprinklerType = SprinklerOrientation.Unknown; // actual product type (upright/pendent/horizontal/sidewall)
                    double pipe_od_guess = 0;
                    Connector detectConn = ConnectorUtilities.getSprinklerConnector(fItem);// init connector for every sprinkler
                    if (detectConn != null)
                    {
                        // The connector diameter, twice its radius, is recorded as the pipe size
                        // guess.
                        pipe_od_guess = (double)detectConn.Radius * 2;
                        if (ConnectorUtilities.isUpright(fItem)) orientation = SprinklerOrientation.Upright;
                        else if (ConnectorUtilities.isPendent(fItem)) orientation = SprinklerOrientation.Pendent;
                        else if (ConnectorUtilities.isHorizontal(fItem))
                            orientation = fItem.FacingOrientation.IsAlmostEqualTo(-fItem.HandOrientation, 0.01)
                                          || fItem.FacingOrientation.IsAlmostEqualTo(fItem.HandOrientation, 0.01)
                                ? SprinklerOrientation.SidewallShort
                                : SprinklerOrientation.SidewallLong;
                        // Both values are equal here; a sprinkler without a connector keeps
                        // Unknown for both and a pipe guess of 0.
                        sprinklerType = orientation;
                    }

                    element_sprinklers[GetElementId.getElementId(sprinkler.Id)] = new sprinklerInfo(GetElementId.getElementId(sprinkler.Id), k_factor, orientation, pipe_od_guess, sprinklerType);
                }
            }
            catch
            {
                // Any failure while reading a sprinkler shows the no-sprinklers message and
                // returns the entries collected so far.
                Messages.eNumber tmpMsg = Messages.eNumber.eFilledRegionNoSprinklers;
                MsgBox2 msgBox2 = new MsgBox2();
                msgBox2.Show(Messages.MessageText[tmpMsg].Msg, configHA.title, (long)tmpMsg);
                return element_sprinklers;
            }

            if (element_sprinklers.Count <= 0)
            {
                Messages.eNumber tmpMsg = Messages.eNumber.eFilledRegionNoSprinklers;
                MsgBox2 msgBox2 = new MsgBox2();
                msgBox2.Show(Messages.MessageText[tmpMsg].Msg, configHA.title, (long)tmpMsg);
                return element_sprinklers;
        }

            return element_sprinklers;
        }


        private void extractRegionData(FilledRegion fr)
        {
            ret.filled_region = fr;
            IList<CurveLoop> boundaries = fr.GetBoundaries();
            // The area covers all boundary loops of the region, not only the first one used for
            // the polygon test.
            ret.area = Autodesk.Revit.DB.IFC.ExporterIFCUtils.ComputeAreaOfCurveLoops(boundaries);

            CurveLoop boundary = boundaries[0];
            if (boundary.IsOpen())
            {
                ret.result_type = ExtractionResultType.UNENCLOSED_REGION;
            }
            CurveLoopIterator iter = boundary.GetCurveLoopIterator();
            List<XYZ> pointList = new List<XYZ>();
            do
            {
                // Both end points of each curve are added, so every corner appears twice in the
                // polygon list.
                pointList.Add(iter.Current.GetEndPoint(0));
                pointList.Add(iter.Current.GetEndPoint(1));
            } while (iter.MoveNext());

            FilteredElementCollector collector = new FilteredElementCollector(appInfo.rt.doc);
            IList<Element> elements = collector.WhereElementIsNotElementType().OfCategory(BuiltInCategory.OST_Sprinklers).ToElements();

            PointInPoly.UVArray points = new PointInPoly.UVArray(pointList);

            // The level comes from the active view; a view without a generating level gives an
            // invalid id, which the test below rejects.
            Autodesk.Revit.DB.ElementId lvlId1 = appInfo.rt.doc.ActiveView.GenLevel != null ? appInfo.rt.doc.ActiveView.GenLevel.Id : Autodesk.Revit.DB.ElementId.InvalidElementId;

            ret.sprinklers = new List<Element>();

            foreach (Element e in elements)
            {
                LocationPoint lp = (LocationPoint)e.Location;
                // Only X and Y are tested against the outline, and the sprinkler must also be on
                // the active view's level, so heads on other levels directly above or below are
                // excluded.
                if (PointInPoly.PointInPoly.PolygonContains(points, new Autodesk.Revit.DB.UV(lp.Point.X, lp.Point.Y)) &&
                    GetElementId.getElementId(lvlId1) > 0 &&
                    GetElementId.getElementId(lvlId1) == GetElementId.getElementId(e.LevelId))
                {
                    ret.sprinklers.Add(e);
                }
            }

            ret.result_type = ExtractionResultType.COMPLETED;
        }

    }

    public class ExtractionResultSet
    {
        public double area = 0.0;
        public List<Autodesk.Revit.DB.Element> sprinklers = new List<Autodesk.Revit.DB.Element>();
        public Autodesk.Revit.DB.Element filled_region = null;
        /// <summary>
        /// PENDING is the starting state; the extraction and draw code replace it with a completion
        /// or failure type.
        /// </summary>
        public ExtractionResultType result_type = ExtractionResultType.PENDING;
    }
}
