/*
 * Turns a filled region in the active view into a sprinkler design area for the calculation
 * tables. There are three entry points. getFromExistingElement reloads the region stored for the
 * current design area. getNewFromExistingElement lets the user pick a region. createNewElement
 * posts the filled-region command and finishes later in OnIdling, once OnDocumentChanged has seen
 * the sketch end. Each path calls extractRegionData to fill the static ret, and buildSprinklers
 * then makes sprinklerInfo rows that updateDesignArea refreshes or createDesignArea inserts.
 * Because ret is static, all instances read and overwrite one result set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using PointInPoly;
using vCalcResources;
using BelsaVia;
using FenmeRia;
using FenmeRia.PickUtils;
using vCalc.Dialogs;

namespace DesignAreaExtraction {
    public class DesignAreaExtraction {
        /// <summary>
        /// Set by OnDocumentChanged and polled by OnIdling; INCOMPLETE means the draw session has
        /// not ended yet.
        /// </summary>
        private enum CompletionType { FINISHED, CANCELLED, INCOMPLETE }

        /// <summary>
        /// Detail-item elements added during the draw session; OnIdling goes on only when exactly
        /// one was collected.
        /// </summary>
        private List<Element> added_elements = new List<Element>();
        private CompletionType completed = CompletionType.INCOMPLETE;

        public DesignAreaExtraction() {}
        /// <summary>
        /// Static, so every call and every instance writes into the same result set;
        /// createNewElement returns it before the draw ends, and OnIdling fills it later.
        /// </summary>
        public static ExtractionResultSet ret = new ExtractionResultSet();

        /// <summary>
        /// Re-reads the filled region whose id is stored on the design-area row and refreshes that
        /// area's sprinkler rows in place, rather than inserting a new design area.
        /// </summary>
        public ExtractionResultSet getFromExistingElement() {
            // get from existing data
            var region = (FilledRegion)DalsaVia.appInfo.rt.doc.GetElement(FenmeRia.GetElementId.createElementId(vCalcData.table.designAreas.FilledRegionId));
            extractRegionData(region);
            updateDesignArea();

            return ret;
        }

        /// <summary>
        /// Returns null when nothing is picked or no sprinklers lie inside the region; otherwise it
        /// inserts a new design area and returns the shared ret.
        /// </summary>
        public ExtractionResultSet getNewFromExistingElement() {
            var filter = new FilledRegionFilter();
            var reference = DalsaVia.appInfo.rt.uidoc.Selection.PickObject(ObjectType.Element, filter, ZenbeRel.res.Str("Select filled region for the design area"));
            if (reference == null) {
                MsgBox.Show(ZenbeRel.res.Str("A filled region was not selected. "), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return null;
            }
            var region = (FilledRegion)DalsaVia.appInfo.rt.doc.GetElement(reference);

            extractRegionData(region);

            // add another design area
            if (ret.sprinklers.Count != 0) {
                // Reached only with at least one sprinkler inside the region; a mixed set can
                // still end without an insert if the filter dialog is cancelled.
                createDesignArea();
            } else {
                vCalcData.Messages.eNumber eNumber = vCalcData.Messages.eNumber.eFilledRegionNoSprinklers;
                MsgBox2 msgBox2 = new MsgBox2();
                msgBox2.Show(vCalcData.Messages.MessageText[eNumber].Msg, configNameSpace.configHA.title, ((int)eNumber));
                return null;
            }

            return ret;
        }

        /// <summary>
        /// PostCommand runs the command only after the current API context returns, so ret comes
        /// back here unchanged and the handlers finish the work later.
        /// </summary>
        public ExtractionResultSet createNewElement() {
            var commandId = RevitCommandId.LookupPostableCommandId(PostableCommand.FilledRegion);

            // Both handlers are attached before posting so that no change from the sketch is
            // missed; OnIdling detaches them. They rely on completed starting at INCOMPLETE and
            // added_elements starting empty, as on a new instance.
            DalsaVia.appInfo.rt.uiapp.Idling += new EventHandler<IdlingEventArgs>(OnIdling);
            DalsaVia.appInfo.rt.uiapp.Application.DocumentChanged += new EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs>(OnDocumentChanged);

            DalsaVia.appInfo.rt.uiapp.PostCommand(commandId);

            return ret;
        }
        private void OnDocumentChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e) {
            Document theDoc = e.GetDocument();

            // A redo marks the session as cancelled.
            if (e.Operation == UndoOperation.TransactionRedone) {
                completed = CompletionType.CANCELLED;
            } else if (e.Operation == UndoOperation.TransactionCommitted) {
                // Get the names of all operations that just occurred.
                IList<string> transactionNames = e.GetTransactionNames();

                // If a TransactionGroup or Transaction just completed that adds the filled region
                // (Finish sketch, whose name is in Revit's language).
                if (transactionNames.Count == 1 && e.GetAddedElementIds().Any(id => theDoc.GetElement(id) is FilledRegion)) {
                    // A commit counts as the finished sketch only when it carries a single
                    // transaction name and adds at least one FilledRegion; other commits leave
                    // completed unchanged.
                    completed = CompletionType.FINISHED;
                }
            }

            // Added elements build up across every change event in the session, so two detail
            // items added in separate transactions give a count of 2.
            foreach (ElementId id in e.GetAddedElementIds()) {
                Element element = theDoc.GetElement(id);

                // manually ignore elements we don't care about
                if (element.Category != null && GetElementId.getElementId(element.Category.Id) == (long)BuiltInCategory.OST_DetailComponents) {
                    // Kept only when the element has a category and its id equals
                    // OST_DetailComponents; elements with no category are skipped by the null
                    // check.
                    added_elements.Add(element);
                }
            }
        }
        /// <summary>
        /// Runs on every idle tick and does nothing until completed is set; it then detaches both
        /// handlers, so the rest runs only once.
        /// </summary>
        private void OnIdling(object sender, IdlingEventArgs e) {
            if (completed != CompletionType.INCOMPLETE) {
                DalsaVia.appInfo.rt.uiapp.Idling -= OnIdling;
                DalsaVia.appInfo.rt.uiapp.Application.DocumentChanged -= OnDocumentChanged;
                if (completed == CompletionType.CANCELLED) {
                    ret.result_type = ExtractionResultType.CANCELLED;
                    MsgBox.Show(ZenbeRel.res.Str("Draw operation cancelled"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                } else if (added_elements.Count != 1) {
                    // Taken whenever the count is not exactly one, including when no element was
                    // collected.
                    ret.result_type = ExtractionResultType.EXCESSIVE_ELEMENTS;
                    MsgBox.Show(ZenbeRel.res.Str("Draw operation cancelled, too many elements."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                FilledRegion region = (FilledRegion)added_elements[0];
                // Fills ret from the single collected region, then inserts the design area and
                // opens the wizard.
                extractRegionData(region);

                createDesignArea();

                // export after creating it (new flow)
                var commandId = RevitCommandId.LookupPostableCommandId(PostableCommand.FilledRegion);
                // Posts an add-in command by its id, so the design-area view opens after this
                // handler returns.
                commandId = RevitCommandId.LookupCommandId("CustomCtrl_%CustomCtrl_%vCalc%vCalc%cmdv06_ViewDesignArea");
                DalsaVia.appInfo.rt.uiapp.PostCommand(commandId);
            }
        }

        /// <summary>
        /// Used for an existing design area; it rebuilds the sprinkler rows from ret and replaces
        /// them with refresh.
        /// </summary>
        private void updateDesignArea() {
            Dictionary<long, vCalcData.sprinklerInfo> sprinklers = buildSprinklers();
            if (sprinklers == null || sprinklers.Count == 0) return;

            // Seeds the default area per sprinkler only while it is still 0; for example, an area
            // of 1500 with 10 sprinklers gives 150, and later calls keep that value.
            if (vCalc.Page05_Area.defaultArea == 0 && sprinklers.Count > 0)
                vCalc.Page05_Area.defaultArea = ret.area / sprinklers.Count;

            vCalcData.table.sprinklers.refresh(sprinklers);
        }
		/// <summary>
		/// Inserts a design-area row linked to ret.filled_region, then one sprinkler row per entry
		/// using the Page05_Area defaults, then shows the wizard.
		/// </summary>
		private void createDesignArea() {
			Dictionary<long, vCalcData.sprinklerInfo> sprinklers = buildSprinklers();
			vCalc.SprinklerMixtureResult mixture = vCalc.SprinklerFilterHelper.DetectMixtures(sprinklers);
			// When DetectMixtures reports mixed sprinklers, the user filters them in a modal
			// dialog; cancelling returns before anything is inserted.
			if (mixture.HasAnyMixture) {
				var filterDialog = new vCalc.Dialogs.SprinklerFilterDialog(mixture);
				filterDialog.ShowDialog();
				if (!filterDialog.Confirmed) return;
				sprinklers = vCalc.SprinklerFilterHelper.ApplyFilter(sprinklers, filterDialog.MixtureResult);
				if (sprinklers.Count == 0) {
					MsgBox.Show("No sprinklers remaining after filtering.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
					return;
				}
			}
			// The returned row id ties the sprinkler rows inserted next to this design area.
			long designAreaId = vCalcData.table.designAreas.insert(vCalc.Page05_Area.defaultName, GetElementId.getElementId(ret.filled_region.Id));
			vCalcData.table.sprinklers.insert(designAreaId, sprinklers, vCalc.Page05_Area.defaultMinFlow, vCalc.Page05_Area.defaultDensity, vCalc.Page05_Area.defaultArea, vCalc.Page05_Area.defaultMinPressure);

			// populate & show the wizard window
			if (DalsaVia.appInfo.wizardWindow == null) {
				// The wizard window is created once and reused on later calls.
				DalsaVia.appInfo.wizardWindow = new vCalc.vWizard();
			}
			DalsaVia.appInfo.wizardWindow.Show();
		}

        /// <summary>
        /// Never returns null; when nothing is built, it shows the no-sprinklers message and
        /// returns an empty dictionary.
        /// </summary>
        private Dictionary<long, vCalcData.sprinklerInfo> buildSprinklers() {
            Dictionary<long, vCalcData.sprinklerInfo> sprinklers = new Dictionary<long, vCalcData.sprinklerInfo>();
            try { 
                foreach (Element element in ret.sprinklers) {
                    FamilyInstance fi = element as FamilyInstance;
                    // The orifice size is read from the family type, so all instances of one type
                    // share a K-factor.
                    Parameter param = fi.Symbol.get_Parameter(BuiltInParameter.RBS_SPRINKLER_ORIFICE_SIZE);
                    double k_factor = 0;
                    if (param != null) {
                        double param_value = param.AsDouble();
                        // Only a positive value replaces the 0 default, so a missing or zero
                        // parameter stores 0; in metric documents the value is converted.
                        if (param_value > k_factor) {
                            k_factor = param_value;
                            if (DalsaVia.appInfo.rt.doc.DisplayUnitSystem == DisplayUnit.METRIC) {
                                k_factor = ConvertMetricImperial.kFactor_MetricToImperial(param_value, false, true);
                            }
                        }
                    }

                    // get orientation
                    vCalcData.SprinklerOrientation so = vCalcData.SprinklerOrientation.Unknown;
                    double flow_arrow_size = 0;
                    Connector c = ConnectorUtilities.getSprinklerConnector(fi);
                    if (c != null) {
                        // Connector diameter; for example, a radius of 0.04 gives 0.08. Without a
                        // connector it stays 0 and the orientation stays Unknown.
                        flow_arrow_size = c.Radius * 2;
                        // Checked in the order upright, pendent, horizontal; the first match wins.
                        if (ConnectorUtilities.isUpright(fi)) {
                            so = vCalcData.SprinklerOrientation.Upright;
                        } else if (ConnectorUtilities.isPendent(fi)) {
                            so = vCalcData.SprinklerOrientation.Pendent;
                        } else if (ConnectorUtilities.isHorizontal(fi)) {
                            so = vCalcData.SprinklerOrientation.Horizontal;
                        }
                    }

                    // Keyed by element id, so a repeated element overwrites its earlier entry.
                    sprinklers[GetElementId.getElementId(element.Id)] = new vCalcData.sprinklerInfo(GetElementId.getElementId(element.Id),
                        k_factor, so, flow_arrow_size);
                }
            } catch {
                // this catches setting ret.sprinklers to null
                vCalcData.Messages.eNumber eNumber = vCalcData.Messages.eNumber.eFilledRegionNoSprinklers;
                // Any exception, such as a non-FamilyInstance element that leaves fi null, ends
                // the loop; the entries built so far are still returned.
                MsgBox2 msgBox2 = new MsgBox2();
                msgBox2.Show(vCalcData.Messages.MessageText[eNumber].Msg, configNameSpace.configHA.title, ((int)eNumber));
                return sprinklers;
            }
            if (sprinklers.Count <= 0) {
                vCalcData.Messages.eNumber eNumber = vCalcData.Messages.eNumber.eFilledRegionNoSprinklers;
                MsgBox2 msgBox2 = new MsgBox2();
                msgBox2.Show(vCalcData.Messages.MessageText[eNumber].Msg, configNameSpace.configHA.title, ((int)eNumber));
                return sprinklers;
            }
            return sprinklers;
        }

        /// <summary>
        /// Stores the region, its area and the sprinklers inside it in ret, replacing the previous
        /// sprinkler list.
        /// </summary>
        private void extractRegionData(FilledRegion fr) {
            ret.filled_region = fr;

            // get the region's area and outline
            IList<CurveLoop> loops = fr.GetBoundaries();
            // The area covers every boundary loop, while only the first loop serves as the outline
            // for the containment test.
            ret.area = ExporterIFCUtils.ComputeAreaOfCurveLoops(loops);
            CurveLoop cl = loops[0];
            if (cl.IsOpen()) ret.result_type = ExtractionResultType.UNENCLOSED_REGION;
            CurveLoopIterator cli = cl.GetCurveLoopIterator();
            // Each curve adds both end points, so a rectangle gives eight points with each corner
            // repeated, and an arc adds only its two ends.
            List<XYZ> corners = new List<XYZ>();
            do {
                corners.Add(cli.Current.GetEndPoint(0));
                corners.Add(cli.Current.GetEndPoint(1));
            } while (cli.MoveNext());

            // get all sprinklers on the view's level but within certain parameters
            FilteredElementCollector collector = new FilteredElementCollector(DalsaVia.appInfo.rt.doc);
            // Takes sprinkler instances from the whole document; position and level are filtered
            // below.
            IList<Element> elements = collector.WhereElementIsNotElementType().OfCategory(BuiltInCategory.OST_Sprinklers).ToElements();

            // build the array of points we can use in the PointInPoly library
            PointInPoly.UVArray uva = new PointInPoly.UVArray(corners);
            ElementId active_level_id = DalsaVia.appInfo.rt.doc.ActiveView.GenLevel.Id;

            ret.sprinklers = new List<Element>();
            foreach (Element element in elements) {
                LocationPoint lp = (LocationPoint)element.Location;
                // Only X and Y are tested, so height is ignored; the active level id must be
                // positive (InvalidElementId is -1) and must equal the sprinkler's level.
                if (PointInPoly.PointInPoly.PolygonContains(uva, new UV(lp.Point.X, lp.Point.Y)) && GetElementId.getElementId(active_level_id) > 0 &&
                    GetElementId.getElementId(active_level_id) == GetElementId.getElementId(element.LevelId)) {
                    ret.sprinklers.Add(element);
                }
            }

            ret.result_type = ExtractionResultType.COMPLETED;
        }
    }
}
