/*
 * Turns panel, ribbon and wizard actions of the hydraulic calculation add-in into work on the open
 * Revit document. Each public entry point packs its arguments into a RequestObject, hands it to
 * DalsaVia.appInfo.rt.Handler and raises the external event, and the ...Actual methods hold the
 * picking, placing, tracing and parameter writes those requests stand for. Design areas come from
 * picked sprinklers or existing regions, and the supply is read from or written to a placed
 * family's text parameters. A pipe trace feeds createMappings, setComponents and createPipe
 * through the shared pipeTrace sections. Static fields carry state between calls: revit_window and
 * _added_element_ids for family placement, inShowMe and ogs for highlighting.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using vCalc;
using vCalcData;
using FenmeRia;
using vCalcPanels;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using DesignAreaExtraction;
using System.Diagnostics;
using System.Windows.Forms;
using RevitTraceUtils;
using RevitTraceInterface;
using vCalc.Dialogs;
using ReachablePipes;
using static BelsaVia.Fittings;
using static FenmeRia.PickUtils;
using BelsaVia;
using ZenbeRel;
using BelsaVia.Network;
using configHA = configNameSpace.configHA;

namespace RevitCmdNameSpace
{
    class HACommands
    {
        /// <summary>
        /// Main window handle of the Revit process, captured when some requests are made and read
        /// by App_DocumentChanged as the target of the posted Escape keys; it is IntPtr.Zero until
        /// a capturing method has run.
        /// </summary>
        private static IntPtr revit_window;

        /// <summary>
        /// String overload for requests that carry a family and type name. C# picks it only when
        /// every extra argument is a string or omitted, as in SetSupply or insertInToRevit. A call
        /// with an enum, number or object argument, such as goToDockedPanel passing a panelId,
        /// binds to the object overload below, and the request name then travels as obj1.
        /// </summary>
        private static void MakeRequest(xRequestId request, string reqName, string family = null, string typeName = null) {
            RequestObject req = new RequestObject(request, reqName, family, typeName);
            // The request is stored on the handler before the event is raised, so the handler
            // already holds it when Revit runs the external event.
            DalsaVia.appInfo.rt.Handler.xRequest.Make(req);
            DalsaVia.appInfo.rt.ExEvent.Raise();
        }

        /// <summary>
        /// Object overload: up to four untyped values go into the request, and the ...Actual
        /// methods here cast them back. A value of the wrong type therefore fails only there, at
        /// run time.
        /// </summary>
        private static void MakeRequest(xRequestId requestId, object obj1, object obj2 = null, object obj3 = null, object obj4 = null) {
            RequestObject req = new RequestObject(requestId, obj1, obj2, obj3, obj4);
            DalsaVia.appInfo.rt.Handler.xRequest.Make(req);
            DalsaVia.appInfo.rt.ExEvent.Raise();
        }

        /// <summary>
        /// Records the Revit main window handle and queues a goToDockedPanel request with reqName
        /// as obj1 and panelId as obj2. Nothing is queued while the handler is null, and 0 is
        /// returned either way.
        /// </summary>
        public static int goToDockedPanel(string reqName, panel.panelId panelId) {
            if (DalsaVia.appInfo.rt.Handler != null) {
                revit_window = Process.GetCurrentProcess().MainWindowHandle;
                MakeRequest(xRequestId.goToDockedPanel, reqName, panelId);
            }
            return 0;
        }
        /// <summary>
        /// Switches the docked panel page at once. obj1 must be a panel.panelId, as
        /// setSupplyInformation passes it directly, or the cast throws.
        /// </summary>
        public static void goToDockedPanelActual(string reqName, object obj1) {
            panel.goToPage((panel.panelId)obj1);
        }


        /// <summary>
        /// Queues the design-area sprinkler pick with obj1 as the second request value. It returns
        /// 0 whether or not a handler exists.
        /// </summary>
        public static int pickDesignAreaSprinklers(object obj1) {
            if (DalsaVia.appInfo.rt.Handler != null)        {
                MakeRequest(xRequestId.pickDesignAreaSprinklers, "pickDesignArea,",obj1);
            }
            return 0;
        }

        /// <summary>
        /// Lets the user pick sprinklers and builds one sprinklerInfo per picked element. When the
        /// selection is mixed, it filters it through a dialog, and only then creates the design
        /// area and its sprinkler rows before opening the wizard on that area. disableCalcs is true
        /// from before the pick until the end, and each early return resets it.
        /// </summary>
        public static void pickDesignAreaSprinklersActual(string reqName, object obj1) {
            // Close any existing wizard window
            if (DalsaVia.appInfo.wizardWindow != null)            {
                // The old wizard is closed and the field cleared before the pick, so it is not
                // left open over the selection.
                DalsaVia.appInfo.wizardWindow.Close();
                DalsaVia.appInfo.wizardWindow = null;
            }

            // Keyed by element id, so an element can contribute only one entry; the id is stored
            // again inside each sprinklerInfo.
            Dictionary<long, sprinklerInfo> selectedSprinklerIds = new Dictionary<long, sprinklerInfo>();

            // Select sprinklers within the design area, and set the parameters in the table.
            vCalc.Calculations.hydraulicCalculation.disableCalcs = true;
            // Existing design-area calculation results are cleared before the pick, so they are
            // gone even when the pick is then cancelled.
            vCalcData.table.designAreas.clearCalcs();
            try
            {
                // PickObjects accepts only elements that ConnectedSprinklerFilter allows. When the
                // user cancels, Revit throws, and the catch below reports that nothing was
                // selected.
                foreach (Reference r in DalsaVia.appInfo.rt.uidoc.Selection.PickObjects(ObjectType.Element, new ConnectedSprinklerFilter(), "Select sprinklers for design area"))
                {
                    Element e = DalsaVia.appInfo.rt.doc.GetElement(r);
                    // The cast yields null for an element that is not a FamilyInstance. FI.Symbol
                    // below then throws into the same catch, which ends the whole pick.
                    FamilyInstance FI = e as FamilyInstance;

                    // K-factor
                    Parameter P = FI.Symbol.get_Parameter(BuiltInParameter.REVIT_PARAM_HH_K_FACTOR);
                    // The K-factor stays 0 when the type has no K-factor parameter or its value is
                    // zero or negative; only a positive value replaces it.
                    double fkf = 0;
                    if (P != null)
                    {
                        double kf = P.AsDouble();
                        if (kf > fkf)
                        {
                            // In a metric document the raw kf is passed through
                            // kFactor_MetricToImperial, so fkf holds the converted value while kf
                            // keeps the raw one.
                            fkf = kf;
                            // Convert from Imperial units to Metric units if the Revit document is in Metric units
                            if (DalsaVia.appInfo.rt.doc.DisplayUnitSystem == DisplayUnit.METRIC)
                            {
                                // Convert exit
                                fkf = ConvertMetricImperial.kFactor_MetricToImperial(kf);
                            }
                        }
                    }

                    // Orientation
                    SprinklerOrientation fOr = SprinklerOrientation.Unknown;
                    // Thread size and orientation keep these defaults, 0 and Unknown, when
                    // getSprinklerConnector returns null.
                    double fThreadSize = 0d; 
                    Connector conn = ConnectorUtilities.getSprinklerConnector(FI);
                    // Connector.Radius is in Revit's internal feet, so the stored thread size is a
                    // diameter in feet: a radius of 0.020833 gives 0.041667, half an inch.
                    if (conn != null)
                    {
                        // Thread size
                        fThreadSize = conn.Radius * 2;

                        // Orientation
                        if (ConnectorUtilities.isUpright(FI))
                        {
                            // The orientation tests run in the order upright, pendent, horizontal,
                            // and the first match wins. When none matches, Unknown is kept.
                            fOr = SprinklerOrientation.Upright;
                        }
                        else if (ConnectorUtilities.isPendent(FI))
                        {
                            fOr = SprinklerOrientation.Pendent;
                        }
                        else if (ConnectorUtilities.isHorizontal(FI))
                        {
                            fOr = SprinklerOrientation.Horizontal;
                        }
                    }

                    // A repeated id overwrites the earlier entry rather than adding a second one.
                    selectedSprinklerIds[e.Id.getElementId()] = new sprinklerInfo(e.Id.getElementId(), fkf, fOr, fThreadSize);
                }
            }
            catch
            {
                // Any exception during the pick or the per-element reads lands here, so a
                // cancelled pick and a failed read show the same message.
                MsgBox.Show("Sprinklers were not selected, try again.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                vCalc.Calculations.hydraulicCalculation.disableCalcs = false;
                return;
            }

            // An empty pick finishes without adding a design area.
            if (selectedSprinklerIds.Count <= 0)            {
                MsgBox.Show("Sprinklers were not selected, try again.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                vCalc.Calculations.hydraulicCalculation.disableCalcs = false;
                return;
            }

            // Detect mixtures and show filter dialog if needed
            SprinklerMixtureResult mixtureResult = vCalc.SprinklerFilterHelper.DetectMixtures(selectedSprinklerIds);
            // The dialog is shown only when DetectMixtures reports a mixture; a uniform selection
            // goes straight to the table.
            if (mixtureResult.HasAnyMixture)
            {
                var dialog = new vCalc.Dialogs.SprinklerFilterDialog(mixtureResult);
                dialog.ShowDialog();
                // Cancelling the filter dialog discards the whole pick.
                if (!dialog.Confirmed)
                {
                    vCalc.Calculations.hydraulicCalculation.disableCalcs = false;
                    return;
                }
                // ApplyFilter returns the reduced dictionary built from the choices held in
                // dialog.MixtureResult, and that dictionary replaces the picked set.
                selectedSprinklerIds = vCalc.SprinklerFilterHelper.ApplyFilter(selectedSprinklerIds, dialog.MixtureResult);

                // Filtering can remove every sprinkler; that case also ends before any design area
                // is created.
                if (selectedSprinklerIds.Count == 0)
                {
                    MsgBox.Show("No sprinklers remaining after filtering.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    vCalc.Calculations.hydraulicCalculation.disableCalcs = false;
                    return;
                }
            }

            // Insert in the table. The design area row is added only now, so a cancelled or empty
            // pick leaves no row behind.
            long designAreaId = vCalcData.table.designAreas.insert(vCalc.Page05_Area.defaultName, 0);
            // Every picked sprinkler gets the same Page05_Area default minimum flow, density, area
            // and minimum pressure.
            vCalcData.table.sprinklers.insert(designAreaId, selectedSprinklerIds, vCalc.Page05_Area.defaultMinFlow, vCalc.Page05_Area.defaultDensity, vCalc.Page05_Area.defaultArea, vCalc.Page05_Area.defaultMinPressure);

            // Show the wizard
            if (DalsaVia.appInfo.wizardWindow == null)
            {
                DalsaVia.appInfo.wizardWindow = new vCalc.vWizard();
            }
            vCalc.vWizard aWiz = DalsaVia.appInfo.wizardWindow;

            // The page receives designAreaId so it opens on the area just created.
            aWiz.goToPage(vCalc.vWizard.PageId.p06_ViewDesignArea,designAreaId);
            
            aWiz.Show();

            // Allow the Calcs go if needed.
            vCalc.Calculations.hydraulicCalculation.disableCalcs = false;
        }

        /// <summary>
        /// Queues the region-based design-area request; it returns 0 whether or not a handler
        /// exists.
        /// </summary>
        public static int pickDesignAreaRegion(object obj1)
        {
            if (DalsaVia.appInfo.rt.Handler != null)            {
                MakeRequest(xRequestId.pickDesignAreaRegion, "pickDesignAreaRegion,", obj1);
            }
            return 0;
        }

        /// <summary>
        /// Builds a design area from an existing region through DesignAreaExtraction and opens the
        /// wizard on the design-area page.
        /// </summary>
        internal static void pickDesignAreaRegionActual(string obj1, object obj2) {
            // Close any existing wizard window
            if (DalsaVia.appInfo.wizardWindow != null)
            {
                DalsaVia.appInfo.wizardWindow.Close();
                DalsaVia.appInfo.wizardWindow = null;
            }

            // Create the design area from an existing region.
            DesignAreaExtraction.DesignAreaExtraction daAreaData = new DesignAreaExtraction.DesignAreaExtraction();
            // A null result ends the command with the old wizard already closed and no new one
            // opened.
            ExtractionResultSet filledRegion = daAreaData.getNewFromExistingElement();
            if (filledRegion == null)
                return;

            // Show the wizard
            if (DalsaVia.appInfo.wizardWindow == null)
            {
                DalsaVia.appInfo.wizardWindow = new vCalc.vWizard();
            }
            vCalc.vWizard aWiz = DalsaVia.appInfo.wizardWindow;

            // Unlike the sprinkler pick, no design-area id is passed to the page here.
            aWiz.goToPage(vCalc.vWizard.PageId.p06_ViewDesignArea);
            
            aWiz.Show();
        }

        /// <summary>
        /// Reports whether the element recorded in the design-area table's FilledRegionId still
        /// exists in the current document; GetElement gives null for a deleted id, which yields
        /// false.
        /// </summary>
        internal static bool validElement(long elementId) {
            Element e = DalsaVia.appInfo.rt.doc.GetElement(GetElementId.createElementId(vCalcData.table.designAreas.FilledRegionId));
            if (e == null)
                return false;
            return true;
        }

        /// <summary>
        /// Queues the drawDesignAreaSprinklers request and returns 0 whether or not a handler
        /// exists.
        /// </summary>
        public static int drawDesignAreaSprinklers(object obj1) {
            if (DalsaVia.appInfo.rt.Handler != null) {
                MakeRequest(xRequestId.drawDesignAreaSprinklers, "drawDesignArea,", obj1);
            }
            return 0;
        }

        public static void drawDesignAreaSprinklersActual(string reqName, object obj1) {
            DesignAreaExtraction.DesignAreaExtraction daAreaData = new DesignAreaExtraction.DesignAreaExtraction();
            // All the work, including any element creation, is left to createNewElement.
            daAreaData.createNewElement();
        }


        public static int refreshDesignAreaSprinklers(object obj1) {
            if (DalsaVia.appInfo.rt.Handler != null) {
                MakeRequest(xRequestId.refreshDesignAreaSprinklers, "refreshDesignArea,", obj1);
            }
            return 0;
        }

        public static void refreshDesignAreaSprinklersActual(string reqName, object obj1) {
            DesignAreaExtraction.DesignAreaExtraction daAreaData = new DesignAreaExtraction.DesignAreaExtraction();
            // Re-reads the design area from its existing element through getFromExistingElement.
            daAreaData.getFromExistingElement();
        }



        public static void SetSupply() {
            if (DalsaVia.appInfo.rt.Handler != null) {
                // Binds to the string overload of MakeRequest, so only the request name is
                // carried.
                MakeRequest(xRequestId.SetSupply, "setSupply");
            }
        }

        /// <summary>
        /// Writes the supply table's values back to the supply family's text parameters, formatted
        /// with units, in one transaction. A missing element ends quietly, and any exception is
        /// logged as a warning rather than shown.
        /// </summary>
        public static void setSupplyActual(string reqName) {
            try
            {
                Autodesk.Revit.DB.ElementId myElementId1 = GetElementId.createElementId(table.supply.NodeId);
                Element e2 = DalsaVia.appInfo.rt.doc.GetElement(myElementId1);
                // A deleted or never-set supply element leaves the parameters unwritten.
                if (e2 == null)
                {
                    return;
                }

                // "N2" formats in the current culture, so 1234.5 becomes "1,234.50" under an
                // English (United States) culture. setSupplyInformation later strips the unit text
                // and parses these strings back.
                string sHA = table.supply.HoseAllowance.ToString("N2") + " " + ConvertMetricImperial.strGpm;
                // Pressures go through formatPressure, while flows are formatted with ToString
                // directly.
                string sSP = ConvertMetricImperial.formatPressure(table.supply.StaticPressure, "N2") + " " + ConvertMetricImperial.strPsi;
                string sRP = ConvertMetricImperial.formatPressure(table.supply.ResidualPressure, "N2") + " " + ConvertMetricImperial.strPsi;
                string sRF = table.supply.ResidualFlow.ToString("N2") + " " + ConvertMetricImperial.strGpm;

                // fi is null when the element is not a family instance; LookupParameter then
                // throws and the catch logs it.
                FamilyInstance fi = e2 as FamilyInstance;
                using (Transaction t = new Transaction(DalsaVia.appInfo.rt.doc))
                {
                    t.Start("setSupplyActual");

                    Autodesk.Revit.DB.Parameter revParam;

                    // Each parameter is looked up by its visible name and written only if the
                    // family defines it, so a family lacking one of them still gets the others.
                    revParam = fi.LookupParameter("Node Name");
                    if (revParam != null) {
                        revParam.Set(vCalcData.table.supply.NodeName);
                    }
                    revParam = fi.LookupParameter("Supply Name");
                    if (revParam != null) {
                        revParam.Set(vCalcData.table.supply.SupplyName);
                    }
                    revParam = fi.LookupParameter("Static Pressure");
                    if (revParam != null) {
                        revParam.Set(sSP);
                    }
                    revParam = fi.LookupParameter("Residual Pressure");
                    if (revParam != null) {
                        revParam.Set(sRP);
                    }
                    revParam = fi.LookupParameter("Residual Flow");
                    if (revParam != null) {
                        revParam.Set(sRF);
                    }
                    revParam = fi.LookupParameter("Hose Allowance");
                    if (revParam != null) {
                        revParam.Set(sHA);
                    }
                    // All six writes commit together as one transaction, so they form a single
                    // undo step.
                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vCalc, "setSupplyActual " + ex.Message);
            }
        }

        public static void selectSupply(string vHA = null, string vCalcSupply = null, string v = null)
        {
            // Queues a pickSupply request only when a handler exists.
            if (DalsaVia.appInfo.rt.Handler != null) {
                MakeRequest(xRequestId.pickSupply, "selectSupply");
            }
        }

        /// <summary>
        /// Lets the user pick one supply element, then copies its data into the supply table
        /// through setSupplyInformation. Cancelling the pick, or any failure after it, ends with a
        /// message.
        /// </summary>
        public static void selectSupplyActual(string reqName) {
            Reference r = null;

            // Select the supply...
            try {
                // Cancelling makes PickObject throw, which is reported as no selection.
                r = DalsaVia.appInfo.rt.uidoc.Selection.PickObject(ObjectType.Element, new ConnectedSupplyFilter(), "Select supply");
            } catch {
                MsgBox.Show("Supply was not selected, try again.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (r != null) {
                try {
                    Element e = DalsaVia.appInfo.rt.doc.GetElement(r);
                    if (e == null) {
                        MsgBox.Show("A Supply was not selected, try again.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // An exception from setSupplyInformation, such as when the element is not a
                    // family instance, is shown as an invalid-supply message and logged as fatal.
                    setSupplyInformation(e);

                } catch (Exception ex) {
                    MsgBox.Show("Supply is not defined or is no longer valid. Delete VHA Supply from Families/Pipe Fittings, and then insert VHA Supply.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    log.fatal(log.eApp.vCalc, "selectSupplyActual"+ex.Message);
                    return;
                }
            } else {
                MsgBox.Show("Supply was not selected, try again.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        private static void setSupplyInformation(Element e) {
            // The id is narrowed to int, so an element id above int.MaxValue wraps to a different
            // value. The same id is used both as the node id and as the supply id below.
            int id = (int)e.Id.getElementId();

            // Reads the node name, supply name, pressures and flows from this element's
            // parameters, falling back to table values. It converts units to match the display
            // system, stores the result in the supply table, then opens the supply panel and
            // wizard.
            FamilyInstance fi = e as FamilyInstance;

            // Get the Node Name from the element.
            Autodesk.Revit.DB.Parameter revParam = fi.LookupParameter("Node Name");
            // A non-blank Node Name is used as it stands, and a whitespace-only one is replaced by
            // the next free "SRC" name. A missing or empty parameter falls through to the block
            // below, which reuses the name already stored for this id or creates one.
            string nn = "";
            if (revParam != null && !string.IsNullOrEmpty(revParam.AsString())) {
                nn = revParam.AsString();
                if (nn.Trim().Length == 0) {
                    nn = table.nodeNames.findNextNodeName("SRC");
                } 
                // An existing table entry for this id is kept, so the name is recorded only the
                // first time the id is seen.
                if (table.nodeNames.checkForExisting(id) == null) {
                    table.nodeNames.insert(id, nn);
                }
                
            }
            if (nn =="") {
                nn=table.nodeNames.checkForExisting(id);
                if (nn == null) {
                    nn = table.nodeNames.findNextNodeName("SRC");
                    table.nodeNames.insert(id, nn);
                }
            }

            // psi is assumed until the Static Pressure text says otherwise. Both flags end up
            // false when the text has neither unit, and then no conversion happens.
            bool bPressureUnitIsPsi = true;
            bool bPressureUnitIsBar = false;
            // Table values are the fallbacks for parameters the family lacks.
            string sSupply = vCalcData.table.supply.SupplyName;
            double sp = vCalcData.table.supply.StaticPressure;
            double rp = vCalcData.table.supply.ResidualPressure;
            double rf = vCalcData.table.supply.ResidualFlow;
            double ha = vCalcData.table.supply.HoseAllowance;

            // Get the Supply Name from the element.
            revParam = fi.LookupParameter("Supply Name");
            if (revParam != null) {
                // When the parameter exists, its text replaces the table's supply name, so an
                // empty value gives an empty name rather than the table value.
                sSupply = (revParam != null && revParam.AsString() != "") ? revParam.AsString() : "";
            }

            // Get the Static Pressure from the element.
            revParam = fi.LookupParameter("Static Pressure");
            if (revParam != null) {
                // Only this parameter's unit text decides the unit of all four values, flows
                // included.
                string s = (revParam.AsString() ?? "").ToLower();
                bPressureUnitIsPsi = s.Contains("psi");
                bPressureUnitIsBar = s.Contains("bar");
                if (revParam != null) {
                    // double.TryParse sets sp to 0 when the text is not a number, so unparsable
                    // text replaces the table value with 0 instead of keeping it. For example,
                    // "65.00 psi" becomes "65.00" and parses to 65.
                    double.TryParse(s.Replace(" psi", "").Replace(" bar", "").Trim(), out sp);
                }

                // Get the Residual Pressure from the element.
                revParam = fi.LookupParameter("Residual Pressure");
                // These three readings sit inside the Static Pressure block, so a family without a
                // Static Pressure parameter keeps all four table values.
                if (revParam != null) {
                    double.TryParse((revParam.AsString() ?? "").ToLower().Replace(" psi", "").Replace(" bar", "").Trim(), out rp);
                }

                // Get the Residual Flow from the element.
                revParam = fi.LookupParameter("Residual Flow");
                if (revParam != null) {
                    // Flow text loses " gpm" or " lpm" before parsing; as with pressure,
                    // unparsable text gives 0.
                    double.TryParse((revParam.AsString() ?? "").ToLower().Replace(" gpm", "").Replace(" lpm", "").Trim(), out rf);
                }

                // Get the Hose Allowance from the element.
                revParam = fi.LookupParameter("Hose Allowance");
                if (revParam != null) {
                    double.TryParse((revParam.AsString() ?? "").ToLower().Replace(" gpm", "").Replace(" lpm", "").Trim(), out ha);
                }

                // Conversion happens only when the element's unit differs from the display system.
                // psi text in a metric display turns pressures into bar and flows from gpm into
                // lpm, and bar text in an imperial display goes the other way. Matching units are
                // left as parsed.
                if (bPressureUnitIsPsi && ConvertMetricImperial.isMetric) {
                    sp = ConvertMetricImperial.psiToBar(sp);
                    rp = ConvertMetricImperial.psiToBar(rp);
                    rf = ConvertMetricImperial.gpmToLpm(rf);
                    ha = ConvertMetricImperial.gpmToLpm(ha);

                } else if (bPressureUnitIsBar && !ConvertMetricImperial.isMetric) {
                    sp = ConvertMetricImperial.barToPsi(sp);
                    rp = ConvertMetricImperial.barToPsi(rp);
                    rf = ConvertMetricImperial.lpmToGpm(rf);
                    ha = ConvertMetricImperial.lpmToGpm(ha);
                }
            }

            // Update it...
            vCalcData.table.supply.update(id, sSupply, sp, rp, rf, ha);

            // The table is re-read after the update and before the supply panel page is shown.
            vCalcData.table.supply.read();
            // The panel switch is called directly rather than queueing a second request through
            // goToDockedPanel.
            goToDockedPanelActual("showSource", vCalcPanels.panel.panelId.Panel_Supply);
            DalsaVia.appInfo.thisApp.ShowWizard(DalsaVia.appInfo.rt.commandData, "cmd10_Source");

            return;
        }

        /// <summary>
        /// Queues the family insertion through the string overload of MakeRequest, then constructs
        /// a Tracking object with the family and type names and the project path. With no handler,
        /// neither happens. It returns 0 either way.
        /// </summary>
        public static int insertInToRevit(string reqName, string family, string typeName="") {
            if (DalsaVia.appInfo.rt.Handler != null) {
                // This is the handle that App_DocumentChanged later posts Escape keys to.
                revit_window = Process.GetCurrentProcess().MainWindowHandle;
                MakeRequest(xRequestId.insertSource, reqName, family, typeName);
                new Tracking(configHA.TID, "R", "Insert", family + " " + typeName, DalsaVia.appInfo.rt.getProjectPath());

            }
            return 0;
        }

        /// <summary>
        /// Inserts the vCalc supply family (product VHA, family vCalcSupply), its first type.
        /// </summary>
        public static int insertSupply() {
            return insertInToRevit(configHA.VHA, configHA.vCalcSupply);
        }

        #region Insert
        /// <summary>
        /// Insert a Supply from Family Files.
        /// </summary>
        /// <param name="family"></param>
        /// <param name="typeName"></param>
        internal static void insertSupplyActual(string reqName, string family, string typeName = "")
        {
            // Places one instance and passes it to setSupplyInformation, so a newly placed supply
            // picks up its data the same way as a picked one. A null result, from a missing symbol
            // or a placement that added nothing, ends the command.
            Element e = insertOneFamilyInToRevitActual(reqName, family, typeName);
            if (e == null)
                return;
            setSupplyInformation(e);
        }
        #endregion

        #region Trace Pipe
        /// <summary>
        /// The last successful trace, shared through its sections by tracePipeActual,
        /// createMappings, setComponents and setComponentsCreatePipe. It is null until a trace
        /// succeeds and keeps the previous trace when a new one throws.
        /// </summary>
        public static RevitTraceUtils.PipeTrace pipeTrace {get; set;} = null;


        /// <summary>
        /// Queues the trace request; obj1 is cast to Element by tracePipeActual and used as the
        /// trace start and supply location.
        /// </summary>
        public static int tracePipe(object obj1) {
            if (DalsaVia.appInfo.rt.Handler != null) {
                MakeRequest(xRequestId.tracePipe, "tracePipe,", obj1);
            }
            return 0;
        }
        /// <summary>
        /// Traces the pipe network from the given element and derives the mappings. It then opens
        /// the wizard either on the non-standard diameter page or on the mappings page. The pipe
        /// table itself is built later, through setComponentsCreatePipe.
        /// </summary>
        public static void tracePipeActual(object obj1) {
            try {
                Autodesk.Revit.DB.Element e = (Autodesk.Revit.DB.Element)obj1;
                // **---- Start Trace Pipe -----**
                // Get Source Info
                try
                {
                    // The supply location is optional. An element whose Location is not a
                    // LocationPoint makes the cast throw, which is only logged, and the trace
                    // still proceeds.
                    LocationPoint lP = (LocationPoint)e.Location;
                    table.supply.setXYZ(lP.Point.X,lP.Point.Y,lP.Point.Z);
                }
                catch (Exception ex) 
                {
                    log.info(log.eApp.vCalc, "Unable to get supply location: " + ex.Message);
                }

                // If the PipeTrace constructor throws, the outer catch logs the user message and
                // the raw error, and pipeTrace keeps its previous value.
                pipeTrace = new RevitTraceUtils.PipeTrace(e);
            } catch (Exception ex) {
                log.fatal(log.eApp.vCalc, res.Str("Pipe trace failed! To isolate the problem, try unconnecting a pipe about half way through the pipe network, and trace again. If successful, then you know which half the problem is in. Repeat until you find the issue."), true);
                log.fatal(log.eApp.vCalc, "Pipe trace failed! " + ex.Message);
                return; 
            }

            // Create Json
            if (configNameSpace.configCommon.isJohnMachine) {
                // When the configCommon flag is set, the raw sections are written to JSON before
                // the empty check, so even an empty trace is saved.
                createJsonFromSections(pipeTrace.sections);
            }

            if (pipeTrace.sections.Count == 0) {
                // Display Error
                log.fatal(log.eApp.vCalc, res.Str("No pipe were found for the source. Make sure the source is connected to a pipe with at least one fitting."), true);
                // An empty trace ends here with no mappings reset and no wizard opened.
                return;
            }

            // Define Mappings
            int componentsAdded = createMappings();

            // If Missing diameters go to the non-standard diameter page.
            if (vCalcData.table.sizes.unMappedDiametersExist) {
                // When unmapped diameters remain after the size lookups in createMappings, the
                // wizard opens on the non-standard diameter page instead of the mappings page.
                if (DalsaVia.appInfo.wizardWindow == null) {
                    DalsaVia.appInfo.wizardWindow = new vCalc.vWizard();
                }
                DalsaVia.appInfo.wizardWindow.goToPage(vCalc.vWizard.PageId.p08_NonStandardDiameter);

                DalsaVia.appInfo.wizardWindow.Show();
                return;
            }

            else 
            {

                if (DalsaVia.appInfo.wizardWindow == null)
                {
                    DalsaVia.appInfo.wizardWindow = new vCalc.vWizard();
                }

                bool bComponentsAdded;

                // componentsAdded counts the mapping rows createMappings inserted for names
                // missing from the mappings table, so 0 means every pipe and fitting name was
                // already mapped.
                bComponentsAdded = componentsAdded > 0;

                DalsaVia.appInfo.wizardWindow.goToPage(vCalc.vWizard.PageId.p07_Mappings ,bComponentsAdded);

                DalsaVia.appInfo.wizardWindow.Show();

                // Make window invisible since no popup is required.
                if (!bComponentsAdded)
                {
                    DalsaVia.appInfo.wizardWindow.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        public static int showReachablePipe(object obj1) {
            if (DalsaVia.appInfo.rt.Handler != null) {
                MakeRequest(xRequestId.showReachablePipe, "showReachablePipe,", obj1);
            }
            return 0;
        }
        public static void showReachablePipeActual(object obj1) {
            try {
                // With no pipeColorDialog set, the null-conditional call skips the cast and does
                // nothing. A bad cast or a dialog failure is logged as fatal, with the user-facing
                // message first.
                pipeColorDialog?.HandleRequest((ReachablePipeData)obj1);

            } catch (Exception ex) {
                log.fatal(log.eApp.vCalc, res.Str("Show reachable pipes command failed."), true);
                log.fatal(log.eApp.vCalc, "Show reachable pipes command failed! " + ex.Message);
            }
        }

        /// <summary>
        /// showReachablePipeActual forwards requests to this dialog while it is non-null.
        /// </summary>
        public static PromptForColorPipes pipeColorDialog { get; set; } = null;

        public static void setComponentsCreatePipe() {
            // Second half of the trace workflow: setComponents writes component ids into each
            // traced section, then createPipe rebuilds the pipe table from them. It needs
            // pipeTrace to hold a trace. Any exception, including a wrapped row error from
            // createPipe, is shown in a message box, and the cursor is restored in finally.
            ZenbeRel.res.waitCursor();
            try {
                setComponents();
                createPipe(pipeTrace.sections);
            } catch (Exception ex) {
                //Error Creating Pipe Table
                MsgBox.Show("Create pipe table failed. " + ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Information);
            } finally {
                res.normalCursor(false);
            }
        }

        /// <summary>
        /// Rebuild the pipe table and the node names from the traced sections.
        /// </summary>
        /// <param name="st"></param>
        private static void createPipe(List<Section> st) {
            // Delete all the old data first.
  
            Dictionary<long, NodeNames.dNodes> cNames = table.nodeNames.getCurrentNodes();
            // Row numbers start at 1 and follow section order.
            int rw = 1;
            // One SQL batch deletes every pipe row and inserts all sections in a single VALUES
            // list, so afterwards the table holds only rows from these sections.
            string mySQL = "delete from " + table.pipes.TableName + ";";
            mySQL += "insert into " + table.pipes.TableName + " VALUES ";
            foreach (Section s in st) {
                try {
                    // Coordinates default to 0 and are rounded to two decimals, so 12.3456 becomes
                    // 12.35. A section whose xyz access throws keeps 0,0,0 and only logs a
                    // warning.
                    double x = 0, y = 0, z = 0;
                    try {
                        x = Math.Round(s.xyz.X,2);
                        y = Math.Round(s.xyz.Y,2);
                        z = Math.Round(s.xyz.Z,2);
                    } catch {
                        log.warn(log.eApp.vCalc, "x,y,z is null");
                    }

                    // length(ft), DN-Revit radius
                    mySQL += table.pipes.buildSql(rw++, s.start_elementId, s.end_elementId, s.length, s.diameter, s.start_elevation, s.end_elevation, s.elevation_change, s.pipe_component_gid, s.pipe_fittings_gids,s.flex,"",x,y,z);
                } catch (Exception ex) {
                    // A failing row aborts the whole rebuild before any SQL runs, since the batch
                    // executes only after the loop; the wrapped message reaches the message box in
                    // setComponentsCreatePipe.
                    throw new Exception("table.pipes.build error:" + ex.Message);
                }
                
                // Update Node Name
                if (!cNames.ContainsKey(s.start_elementId))
                {
                    // Names are created only for ids not yet named: sprinklers (type 1) get the
                    // next free sprinkler name and every other element (type 0) the next free node
                    // name. Ids already named keep their name and only have their elevation
                    // updated.
                    long nodeType = s.start_element.isSprinkler() ? 1 : 0;
                    cNames[s.start_elementId] = new NodeNames.dNodes(s.start_elementId, nodeType == 1 ? table.nodeNames.findNextFreeSprinklerName() : table.nodeNames.findNextFreeNodeName(), nodeType, s.start_elevation);
                }
                else
                {
                    cNames[s.start_elementId].Elevation = s.start_elevation;
                }
                    
                // Update Node Name
                if (!cNames.ContainsKey(s.end_elementId))
                {
                    long nodeType = s.end_element.isSprinkler() ? 1 : 0;
                    // An end elevation of 0 is replaced by the start elevation, so a start of 10.5
                    // and an end of 0 store 10.5 for the end node.
                    cNames[s.end_elementId] = new NodeNames.dNodes(s.end_elementId, nodeType == 1 ? table.nodeNames.findNextFreeSprinklerName() : table.nodeNames.findNextFreeNodeName(), nodeType, s.end_elevation == 0 ? s.start_elevation : s.end_elevation);
                }
                else
                {
                    cNames[s.end_elementId].Elevation = (s.end_elevation == 0 ? s.start_elevation : s.end_elevation);
                }
            }
            mySQL += ";";
            // Removes a trailing comma left before the closing ";", so the VALUES list does not
            // end with a comma.
            mySQL = mySQL.Replace(",;", ";");
            vCalcData.table.pipes.executeSql(mySQL);
            
            // Node names are written in one bulk call after the pipe rows; updateDryPipe and the
            // re-read come only once both are stored.
            vCalcData.table.nodeNames.insertBulk(cNames);

            vCalcData.table.pipes.updateDryPipe();
            
            vCalcData.table.pipes.read();

            // Close The Mapping page.
            DalsaVia.appInfo.wizardWindow.Close();
            // Clearing the field makes the next command create a new wizard.
            DalsaVia.appInfo.wizardWindow = null;
            // Calculations are flagged out of date only when design areas exist; with none,
            // calcState is left as it was.
            if (!vCalcData.table.designAreas.isEmpty) {
                vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDateRibbon;
            }
        }

        // This is called after a Trace Pipe...
        public static int setComponents() {
            // Resolves each traced section's pipe type and fittings to component gids through the
            // mappings table, caching each lookup for the run. It writes pipe_component_gid, flex
            // and pipe_fittings_gids on the section for createPipe to store.
            List<Section> st = pipeTrace.sections;
            int maxIdLen = 0;
            // row is incremented before each section, so the first section is passed as 2 to
            // getFlexEql and processFlexPipeGIDLen.
            int row = 1;
            // Main, sprinkler and elbow cover plate fittings take no part in the fitting list.
            HashSet<SystemComponent> skipFittings = new HashSet<SystemComponent> { SystemComponent.Main, SystemComponent.Sprinkler, SystemComponent.USElbowCoverPlate };
            // Per-run caches, keyed by pipe type string and by "family:type:component", so each
            // distinct name hits the mappings table once. An entry with unknown set marks a name
            // with no mapping.
            Dictionary<string, SimpleGUIDStore> pipeFittingPipeNames = new Dictionary<string, SimpleGUIDStore>();
            Dictionary<string, SimpleGUIDStore> pipeFittingFittingNames = new Dictionary<string, SimpleGUIDStore>();

            foreach (Section s in st) {
                row++;
                string unMatchedFittingName = "Unknown";
                string unMatchedFittingGid = "";
                // Check
                if (pipeFittingPipeNames.ContainsKey(s.pipe_type_string)) {
                    if (!pipeFittingPipeNames[s.pipe_type_string].unknown) {
                        unMatchedFittingName = pipeFittingPipeNames[s.pipe_type_string].componentName;
                        unMatchedFittingGid = pipeFittingPipeNames[s.pipe_type_string].componentGid;
                    }
                }
                else
                {
                    // A result of 1 from getPipeGUIDfromRevitName is treated as no mapping and
                    // cached as unknown, so later sections of the same pipe type get an empty gid.
                    if (table.mappings.getPipeGUIDfromRevitName("Pipe", s.pipe_type_string, out unMatchedFittingGid,out unMatchedFittingName) == 1) {
                        pipeFittingPipeNames[s.pipe_type_string] = new SimpleGUIDStore();
                    } else {
                        pipeFittingPipeNames[s.pipe_type_string] = new SimpleGUIDStore(unMatchedFittingGid, unMatchedFittingName);
                    }
                }

                s.pipe_component_gid = unMatchedFittingGid;
                s.pipe_fittings_gids = "";
                s.flex = "";

                Dictionary<string, int> fpFittings = new Dictionary<string, int>();

                foreach (Fitting f in s.fittings) {
                    if (!skipFittings.Contains(f.type)) {
                        unMatchedFittingName = "Unknown";
                        unMatchedFittingGid = "";
                        string fk;
                        // The " Through" suffix is added only once, since createMappings may
                        // already have appended it to the same Fitting objects; the key below must
                        // match the one createMappings used.
                        if (f.type == SystemComponent.USButterfly || f.type == SystemComponent.USCheckValve)
                        {
                            if (!f.type_name.EndsWith(" Through", StringComparison.Ordinal))
                            {
                                f.type_name += " Through";
                            }
                        }
                        // For example, family "Tee", type "Std" and component Plug give the key
                        // "Tee:Std:Plug". It relies on the type and name as createMappings left
                        // them on the same Fitting objects.
                        fk = f.family_name + ":" + f.type_name+":"+f.type.ToString() ;

                        if (pipeFittingFittingNames.ContainsKey(fk)) {
                            if (pipeFittingFittingNames[fk].unknown) {
                                // Fittings without a mapping are skipped entirely, so they add
                                // nothing to flex or to the counts.
                                continue;
                            }
                            unMatchedFittingName = pipeFittingFittingNames[fk].componentName;
                            unMatchedFittingGid = pipeFittingFittingNames[fk].componentGid;
                        } else {
                            if (table.mappings.getFittingGUIDfromRevitName(f.family_name, f.type_name, (int)f.type, out unMatchedFittingGid, out unMatchedFittingName) == 1) {
                                pipeFittingFittingNames[fk] = new SimpleGUIDStore();
                                continue;
                            } else {
                                pipeFittingFittingNames[fk] = new SimpleGUIDStore(unMatchedFittingGid, unMatchedFittingName);
                            }
                        }

                        // Check for Flex...
                        if (f.flex_length > 0) {
                            // get GID and length..
                            double eql;
                            string s1;
                            // For a flex fitting, the equivalent length comes from the eqlCurve
                            // table by gid and flex length. The text gid + qtyIdxSeperator + eql +
                            // pairSeperator is then appended to s.flex instead of being counted.
                            table.eqlCurve.getFlexEql(row, unMatchedFittingGid, f.flex_length, out eql, out s1);
                            string q = unMatchedFittingGid + configHA.qtyIdxSeperator + eql.ToString()+ configHA.pairSeperator;
                            s.flex += q;
                        }
                        else // Check for dups..., if but not the same position adjust the s(Pipe Section) parameter.
                        {
                            // Rigid fittings are counted per gid, so two elbows mapped to the same
                            // gid give one entry with count 2.
                            if (fpFittings.ContainsKey(unMatchedFittingGid))
                            {
                                fpFittings[unMatchedFittingGid]++;
                            }
                            else
                            {
                                fpFittings[unMatchedFittingGid] = 1;
                            }
                        }
                    }
                }

                // No reason to have flex in the lists.
                if (s.flex.Length > 0)
                {
                    double fl = 0;
                    string gl = "";
                    string c1;
                    // processFlexPipeGIDLen turns the flex text into c1, which becomes the start
                    // of pipe_fittings_gids.
                    table.pipes.processFlexPipeGIDLen(row, s.flex, ref fl,ref gl, out c1);
                    s.pipe_fittings_gids =  c1;
                }

                foreach (string k in fpFittings.Keys)
                {
                    // Each counted gid is appended as count, qtyIdxSeperator, gid, pairSeperator,
                    // after any flex text. Counts {G1: 2, G2: 1} give "2", separator, "G1", pair
                    // separator, then "1", separator, "G2", pair separator, in the dictionary's
                    // enumeration order.
                    s.pipe_fittings_gids += fpFittings[k].ToString() + configHA.qtyIdxSeperator + k + configHA.pairSeperator;
                }
            }
            return maxIdLen;
        }

        /// <summary>
        /// Rebuilds the mappings table for the current trace. It normalises fitting types and names
        /// in place, collects the element ids behind each pipe type and fitting key, and inserts a
        /// row for every name the mappings table lacks. It ends by calling removeNotIn with the
        /// names seen. The return value is the number of inserted rows, which decides whether
        /// tracePipeActual keeps the mappings page visible.
        /// </summary>
        public static int createMappings() {

            List<Section> st = pipeTrace.sections;
            int nc = 0;
            // Names seen in this trace, passed through SqlUtils.fixText: "Pipe" plus the pipe type
            // for pipes, and family plus type name for fittings.
            HashSet<string> addToOnly = new HashSet<string>();

            vCalcData.table.mappings.reset();

            Dictionary<string, SimpleGUIDStore> pipeFittingPipeNames = new Dictionary<string, SimpleGUIDStore>();
            Dictionary<string, SimpleGUIDStore> pipeFittingFittingNames = new Dictionary<string, SimpleGUIDStore>();
            // Element ids per pipe type string and per fitting key, gathered in a first pass so
            // each inserted mapping row can list every element behind it.
            Dictionary<string, List<long>> mapIdPipe = new Dictionary<string, List<long>>();
            Dictionary<string, List<long>> mapIdFitting = new Dictionary<string, List<long>>();

            foreach (Section s in st) {
                if (!mapIdPipe.TryGetValue(s.pipe_type_string, out List<long> ids))
                {
                    ids = new List<long>();
                    mapIdPipe[s.pipe_type_string] = ids;
                }

                // A section's pipe element is its first contained pipe, else its start element,
                // else its end element when those are pipes. A section with none adds no id but
                // still gets a list.
                Element pipe = s.contained_elements?.FirstOrDefault(v => v.isPipe());

                if (pipe != null)
                {
                    ids.Add(pipe.Id.getElementId());
                }
                else if (s.start_element.isPipe())
                {
                    ids.Add(s.start_elementId);
                }
                else if (s.end_element.isPipe())
                {
                    ids.Add(s.end_elementId);
                }

                foreach (Fitting f in s.fittings) {
                    // Main and elbow cover plate fittings are left out. USCap becomes Plug and
                    // USElbow45 names gain " 45", which changes the Fitting objects themselves, so
                    // the second pass and setComponents read the changed values.
                    if (f.type != SystemComponent.Main && f.type != SystemComponent.USElbowCoverPlate) { // Special case is counted in pipe
                        if (f.type == SystemComponent.USCap)
                            f.type = SystemComponent.Plug;

                        if (f.type == SystemComponent.USElbow45 && !f.type_name.EndsWith(" 45", StringComparison.Ordinal))
                            f.type_name += " 45";

                        if (f.type == SystemComponent.USButterfly || f.type == SystemComponent.USCheckValve) {
                            if (!f.type_name.EndsWith(" Through", StringComparison.Ordinal)) {
                                f.type_name += " Through";}}
                        // Same key format as in setComponents, so both look up the same name.
                        string key = f.family_name + ":" + f.type_name + ":" + f.type.ToString() ;

                        if (!mapIdFitting.TryGetValue(key, out List<long> fittingElementIds))
                        {
                            fittingElementIds = new List<long>();
                            mapIdFitting[key] = fittingElementIds;
                        }

                        // A fitting without an element adds no id.
                        if (f.element != null)
                        {
                            fittingElementIds.Add(f.element.Id.getElementId());
                        }
                    }
                }
            }
            // Get components...
            foreach (Section s in st) {

                // Each section's diameter is looked up in the sizes table with its start element
                // id; tracePipeActual checks unMappedDiametersExist after this method returns.
                table.sizes.getSizeIdFromRevitDiameter(s.diameter, s.start_elementId);

                string unMatchedFittingName = "Unknown";
                string unMatchedFittingGid = "";

                // For example, pipe type "Steel" gives "PipeSteel" before fixText.
                addToOnly.Add(vCalcData.SqlUtils.fixText(SystemComponent.Pipe.ToString() + s.pipe_type_string));
                // Check for the Pipe
                if (pipeFittingPipeNames.ContainsKey(s.pipe_type_string)) {
                    if (!pipeFittingPipeNames[s.pipe_type_string].unknown) {
                        unMatchedFittingName = pipeFittingPipeNames[s.pipe_type_string].componentName;
                        unMatchedFittingGid = pipeFittingPipeNames[s.pipe_type_string].componentGid;
                    }
                } else {
                    // A name missing from the mappings table (result 1) is looked up in table.map
                    // as well. A hit caches the gid and a miss caches unknown; in both cases a new
                    // mappings row with the element ids is inserted and counted in nc.
                    if (table.mappings.getPipeGUIDfromRevitName(SystemComponent.Pipe.ToString(), s.pipe_type_string, out unMatchedFittingGid, out unMatchedFittingName) == 1) {
                        if (table.map.getPipeGUIDfromRevitName(SystemComponent.Pipe.ToString(), s.pipe_type_string, out unMatchedFittingGid, out unMatchedFittingName) == 1) {
                            pipeFittingPipeNames[s.pipe_type_string] = new SimpleGUIDStore();
                        } else {
                            pipeFittingPipeNames[s.pipe_type_string] = new SimpleGUIDStore(unMatchedFittingGid, unMatchedFittingName);
                        }

                        string elementIds;

                        if (mapIdPipe.TryGetValue(s.pipe_type_string, out List<long> tmpElementIds) == false)
                        {
                            elementIds = "[]";
                        }
                        else
                        {
                            // The ids serialise as a JSON array such as [1234,5678]; a type with
                            // no list gives "[]".
                            elementIds = JsonConvert.SerializeObject(tmpElementIds);
                        }
                        
                        vCalcData.table.mappings.insert(SystemComponent.Pipe.ToString(), s.pipe_type_string, 1, unMatchedFittingGid, unMatchedFittingName, elementIds);
                        nc++;
                    } else {
                        // Names already in the mappings table are cached as known and add no row.
                        pipeFittingPipeNames[s.pipe_type_string] = new SimpleGUIDStore(unMatchedFittingGid, unMatchedFittingName);
                    }
                }
                // setComponents overwrites this gid when it runs on the same sections.
                s.pipe_component_gid = unMatchedFittingGid;
                s.pipe_fittings_gids = "";
                foreach (Fitting f in s.fittings) {
                    unMatchedFittingName = "Unknown";
                    unMatchedFittingGid = "";
                    if (f.type != SystemComponent.Main && f.type != SystemComponent.USElbowCoverPlate) {
                        if (f.type == SystemComponent.USCap)
                            f.type = SystemComponent.Plug;

                        if (f.type == SystemComponent.USElbow45 && !f.type_name.EndsWith(" 45", StringComparison.Ordinal))
                            f.type_name += " 45";

                        if (f.type == SystemComponent.USButterfly || f.type == SystemComponent.USCheckValve) {
                            if (!f.type_name.EndsWith(" Through", StringComparison.Ordinal)) {
                                f.type_name += " Through";}}
                        // Fittings enter addToOnly as fixText of family name plus type name, with
                        // no separator and no component type.
                        addToOnly.Add(vCalcData.SqlUtils.fixText(f.family_name + f.type_name));
                        string fk = f.family_name + ":" + f.type_name+":"+f.type.ToString();
                        if (pipeFittingFittingNames.ContainsKey(fk)) {
                            if (!pipeFittingFittingNames[fk].unknown) {
                                unMatchedFittingName = pipeFittingFittingNames[fk].componentName;
                                unMatchedFittingGid = pipeFittingFittingNames[fk].componentGid;
                            }
                        } else {
                            if (table.mappings.getFittingGUIDfromRevitName(f.family_name, f.type_name, (int)f.type, out unMatchedFittingGid, out unMatchedFittingName) == 1) {
                                if (table.map.getFittingGUIDfromRevitName(f.family_name, f.type_name, (int)f.type, out unMatchedFittingGid, out unMatchedFittingName) == 1) {
                                    pipeFittingFittingNames[fk] = new SimpleGUIDStore();
                                } else {
                                    pipeFittingFittingNames[fk] = new SimpleGUIDStore(unMatchedFittingGid, unMatchedFittingName);
                                }

                                string elementIds;

                                if (mapIdFitting.TryGetValue(fk, out List<long> fitElementIds) == false)
                                {
                                    elementIds = "[]";
                                }
                                else
                                {
                                    elementIds = JsonConvert.SerializeObject(fitElementIds);
                                }
  
                                vCalcData.table.mappings.insert(f.family_name, f.type_name, (int)f.type, unMatchedFittingGid, unMatchedFittingName,elementIds);
                                nc++;
                            } else {
                                pipeFittingFittingNames[fk] = new SimpleGUIDStore(unMatchedFittingGid, unMatchedFittingName);
                            }
                        }
                    }
                }
                // After the loop this holds the gid from the last fitting handled, followed by a
                // newline; setComponents resets the field to "" before filling it.
                s.pipe_fittings_gids += unMatchedFittingGid + "\n";
            }

            vCalcData.table.mappings.removeNotIn(addToOnly);
            return nc;
        }


        /// <summary>
        /// Cached result of one name lookup. The default constructor marks a name with no mapping
        /// (unknown true, empty gid and name), and the two-argument constructor holds a found gid
        /// and component name.
        /// </summary>
        private class SimpleGUIDStore {
            public string componentGid = "";
            public string componentName = "";
            public bool unknown = true;
            public SimpleGUIDStore() { }
            public SimpleGUIDStore(string componentGid, string componentName) {
                this.componentGid = componentGid;
                this.componentName = componentName;
                this.unknown = false;
            }
        }

        /// <summary>
        /// Writes the traced sections as JSON to configHA.traceFilePath, converting each Section
        /// and Fitting into the serialisable sections and fitting types. The file is deleted first,
        /// so AppendAllText leaves only this trace in it.
        /// </summary>
        private static void createJsonFromSections(List<Section> sections) {
            List<sections> sectionList = new List<sections>();
            foreach (var section in sections) {
                List<fitting> fittingsList = new List<fitting>();
                foreach (var traceFitting in section.fittings) {
                    int component_id = (int)traceFitting.type;
                    // Each fitting needs an element here; its id is stored with the family, the
                    // type, the component number and the flex length.
                    fitting ret_fitting = new fitting(traceFitting.family_name, traceFitting.type_name, traceFitting.element.Id.getElementId(), component_id, traceFitting.flex_length);
                    fittingsList.Add(ret_fitting);
                }

                double x = 0, y = 0, z = 0;
                string xyz_error = "";
                try {
                    x = Math.Round(section.xyz.X, 2);
                    y = Math.Round(section.xyz.Y, 2);
                    z = Math.Round(section.xyz.Z, 2);
                } catch {
                    // A failed coordinate read is recorded in xyz_error in the JSON, and the
                    // coordinates stay 0.
                    xyz_error = "x,y,z is null";
                }

                // type_id holds an element id chosen like the pipe id in createMappings: the first
                // contained pipe, else the start or end element if it is a pipe, else 0.
                long type_id = 0;

                Element pipe = section.contained_elements?.FirstOrDefault(v => v.isPipe());

                if (pipe != null)
                {
                    type_id = pipe.Id.getElementId();
                }
                else if (section.start_element.isPipe())
                {
                    type_id = section.start_elementId;
                }
                else if (section.end_element.isPipe())
                {
                    type_id = section.end_elementId;
                }
                

                sections ret_section = new sections(section.start_elementId, section.start_label, section.end_elementId, section.end_label, section.length, section.pipe_type_string, section.diameter,
                    section.start_elevation, section.end_elevation, section.elevation_change, fittingsList, x, y, z, xyz_error, type_id);
                sectionList.Add(ret_section);
            }
            string traceJson = JsonConvert.SerializeObject(sectionList);

            if (System.IO.File.Exists(configHA.traceFilePath))
            {
                System.IO.File.Delete(configHA.traceFilePath);
            }
            System.IO.File.AppendAllText(configHA.traceFilePath, traceJson);
        }
        #endregion


        #region Insert Header/Sprinkler into Revit File

        /// <summary>
        /// Loads a family or a single type and prompts the user to place one instance. When
        /// typeName is empty, the first symbol of the loaded family is placed. Returns null when no
        /// symbol is found or when nothing was added.
        /// </summary>
        public static Element insertOneFamilyInToRevitActual(string product, string rfaName, string typeName) {
            // Captured again so App_DocumentChanged posts to the main window current at placement
            // time.
            revit_window = Process.GetCurrentProcess().MainWindowHandle;

            FamilySymbol fs = null;

            if (typeName == "") {
                // With no type name, the whole family is loaded and the loop keeps only its first
                // symbol.
                Family family = LoadFamily.loadFamily(DalsaVia.appInfo.rt.doc, product, rfaName, rfaName + ".rfa", false, true, false);
                foreach (ElementId eid in family.GetFamilySymbolIds()) {
                    fs = DalsaVia.appInfo.rt.doc.GetElement(eid) as FamilySymbol;
                    break; // Only the first symbol is used.
                }
            } else {
                // With a type name, only that symbol is loaded, through loadFamilySymbol.
                fs = LoadFamily.loadFamilySymbol(DalsaVia.appInfo.rt.doc, product, typeName, rfaName + ".rfa");
            }

            if (fs == null)
                return null;

            Element retElement;
            // Ids from an earlier placement are cleared so only elements added during this one can
            // be returned.
            _added_element_ids.Clear();
            try {
                // The handler is attached on every call and removed once an element has been
                // added, or when the placement ends without one.
                DalsaVia.appInfo.rt.app.DocumentChanged += App_DocumentChanged;
                DalsaVia.appInfo.rt.uidoc.PromptForFamilyInstancePlacement(fs);
                // Reached only if the prompt returns without throwing, in which case no element is
                // returned.
                retElement = null;
            } catch {
                // Placement ends by the Escape keys posted from App_DocumentChanged, which makes
                // PromptForFamilyInstancePlacement throw, so the normal result comes through this
                // catch. An element is returned only when an id was recorded, and then the first
                // recorded id is used.
                retElement = (_added_element_ids.Count > 0) ? DalsaVia.appInfo.rt.doc.GetElement(_added_element_ids[0]) : null;
            } finally {
                // Unsubscribing in finally also covers a failed prompt; in C#, removing a handler
                // that is no longer attached has no effect.
                DalsaVia.appInfo.rt.app.DocumentChanged -= App_DocumentChanged;
            }

            return retElement;
        }

        /// <summary>
        /// Filled by App_DocumentChanged while a placement prompt runs. Being shared static state,
        /// it serves one placement at a time.
        /// </summary>
        private static readonly List<ElementId> _added_element_ids = new List<ElementId>();

        /// <summary>
        /// Note: This event is triggered during others events and 
        /// not recommended to perform complex operations within the event.
        /// </summary>
        private static void App_DocumentChanged(
          object sender, DocumentChangedEventArgs e) {
            // Every id added by the change is recorded, so a change that adds several elements
            // keeps them all, and the caller uses the first.
            _added_element_ids.AddRange(e.GetAddedElementIds());

            // Ends the placement once elements were added.
            if (_added_element_ids.Count > 0) {
                // The handler removes itself before posting the keys, so no further document
                // changes are collected.
                DalsaVia.appInfo.rt.app.DocumentChanged -= App_DocumentChanged;

                BelsaVia.windowsMessage.PostWindowsMessage(revit_window.ToInt32(), 256, 27, 0);//WM_KEYDOWN, VK_ESCAPE, none);
                BelsaVia.windowsMessage.PostWindowsMessage(revit_window.ToInt32(), 256, 27, 0);//WM_KEYDOWN, VK_ESCAPE, none);
            }
        }
        #endregion

        #region Zoom and show in current view

        /// <summary>
        /// What a showMe call highlights, as its state: a node is highlighted afresh, as a table
        /// row shows one (state 2).
        /// </summary>
        public enum objectType {
            /// <summary>
            /// Matches the default state of showMe, for which showMeActual starts a new highlight
            /// and then clears ogs.
            /// </summary>
            node = 2,
        }

        /// <summary>
        /// Makes the vCalc tab the active one of Revit's ribbon, once a project is open.
        /// </summary>
        public static void activateAnalysisTab() {
            // Outside Revit the ribbon is not touched.
            if (!DalsaVia.appInfo.isRevit) {
                return;
            }
            foreach (Autodesk.Windows.RibbonTab tab in Autodesk.Windows.ComponentManager.Ribbon.Tabs) {
                // Every tab whose Id equals configHA.title is activated; if none matches, nothing
                // changes.
                if (tab.Id == configHA.title) {
                    tab.IsActive = true;
                }
            }
        }

        /// <summary>
        /// True from the moment a showMe request is queued until showMeActual finishes; while it is
        /// set, further requests with a state other than 2 are dropped.
        /// </summary>
        private static bool inShowMe = false;
        /// <summary>
        /// Highlight information kept between showMe requests, so states other than 0 and 2 build
        /// on the previous highlight, while state 2 clears it.
        /// </summary>
        private static Zoom.ZoomInfo ogs = null;

        /// <summary>
        /// For example, while a request is pending, showMe(id, 1) is ignored but showMe(id, 2) is
        /// queued. Without a handler nothing is queued and inShowMe stays as it was.
        /// </summary>
        public static void showMe(long eId, int state = 2) {
            if (inShowMe && state != 2)
                return;

            if (DalsaVia.appInfo.rt.Handler != null) {
                inShowMe = true;
                MakeRequest(xRequestId.showMe, "showMe", eId, state);
            }
        }

        public static void showMeActual(object obj1, object obj2) {
            try {
                // obj2 must be a boxed int and obj1 a boxed long, matching what showMe passes.
                // Other types make the casts throw, and finally still resets inShowMe.
                int i = (int)obj2;
                // States 0 and 2 start from no previous highlight, with the last argument true
                // only for 0, and state 2 also clears ogs afterwards so the next request starts
                // fresh. Other states pass the stored ogs.
                if (i == 0 || i == 2) {
                    ogs = FenmeRia.Zoom.highlightElement(DalsaVia.appInfo.rt.doc, DalsaVia.appInfo.rt.uidoc, (long)obj1, null, i == 0);
                } else {
                    ogs = FenmeRia.Zoom.highlightElement(DalsaVia.appInfo.rt.doc, DalsaVia.appInfo.rt.uidoc, (long)obj1, ogs);
                }
                if (i == 2) {
                    ogs = null;
                }
            } finally {
                inShowMe = false;
            }
        }

        #endregion

        #region Schedule

        internal static void createSchedule() {

            if (DalsaVia.appInfo.rt.Handler != null) {
                MakeRequest(xRequestId.CreateSchedule, "CreateSchedule");
            }
        }
        internal static void createScheduleActual() {
            RevitNameSpace.schedule.create();
        }

        #endregion

        #region Modify Element Parameters

        internal static void changeRenamedNodes(Dictionary<long,string> newNames) {

            // Passes the whole id-to-name dictionary as one request, so changeAllNodeNamesActual
            // renames every entry in a single transaction.
            MakeRequest(xRequestId.ChangeNodeNameBulk, "ChangeNodeNameBulk",newNames);
        }

        internal static void changeAllNodeNamesActual(Dictionary<long,string> newNames) {
            // One transaction covers all renames, so they commit together as one undo step.
            using (Transaction t = new Transaction(DalsaVia.appInfo.rt.doc)) {
                t.Start("Change Bulk Node Names");

                foreach (KeyValuePair<long,string> i in newNames)
                {
                    // Each rename has its own try, so a failure on one element is logged as a
                    // warning and the rest are still renamed.
                    try {
                        long id = i.Key;
                        string newName = i.Value;
                        ElementId myElementId1 = new ElementId(id);
                        Element e2 = DalsaVia.appInfo.rt.doc.GetElement(myElementId1);
                        // Ids no longer in the document are skipped.
                        if (e2 == null) {
                            continue;
                        }
                        // The name goes into the element's Mark parameter (ELEM_TEXT_MARK); the
                        // null-conditional leaves elements without it unchanged.
                        e2.get_Parameter(BuiltInParameter.ELEM_TEXT_MARK)?.Set(newName);

                    } catch (Exception ex) {
                        log.warn(log.eApp.vCalc, "changeAllNodeNamesActual exception:" + ex.Message);
                    }
                }
                t.Commit();
            }
        }

        internal static void changeNodeName(long nodeId, string nodeName) {
            // The id and name travel as obj1 and obj2 of the object overload.
            MakeRequest(xRequestId.ChangeNodeName, "ChangeNodeName", nodeId, nodeName);
        }

        internal static void changeNodeNameActual(object obj2, object obj3) {
            try {
                // Casts back the long id and the string name; a wrong type lands in the catch and
                // is logged at info level only.
                long id = (long)obj2;
                string newName = (string)obj3;
                Autodesk.Revit.DB.ElementId myElementId1 = new ElementId(id);
                Element e2 = DalsaVia.appInfo.rt.doc.GetElement(myElementId1);
                if (e2 == null) {
                    return;
                }
                Parameter p = e2.get_Parameter(BuiltInParameter.ELEM_TEXT_MARK);
                // The transaction is opened even when p is null, and then it commits with no
                // change.
                using (Transaction t = new Transaction(DalsaVia.appInfo.rt.doc)) 
                {
                    t.Start("changeNodeName");
                    p?.Set(newName);
                    t.Commit();
                }

            } catch (Exception ex) 
            {
                log.info(log.eApp.vCalc, "changeNodeNameActual exception:" + ex.Message);
            }
        }

        #endregion Modify

        #region Fixed Flow

        public static void pickFixedFlow(object obj1) {
            if (DalsaVia.appInfo.rt.Handler != null) {
                // Fixed-flow and PRV picks share the pickFixedFlowPrv request id; the request name
                // decides which table the picked nodes go to.
                MakeRequest(xRequestId.pickFixedFlowPrv, "pickFixedFlow", obj1);
            }
        }

        public static void pickPrv(object obj1) {
            if (DalsaVia.appInfo.rt.Handler != null) {
                MakeRequest(xRequestId.pickFixedFlowPrv, "pickPrv", obj1);
            }
        }

        public static void pickFixedFlowPrvActual(string reqName) {
            // Lets the user pick nodes, keeps only those not already in the fixed-flow or PRV
            // table, inserts them and opens a new wizard on the matching page. A cancel, or a pick
            // with no new node, ends with a message and no change.
            bool isPickFF = reqName == "pickFixedFlow";
            // Any open wizard is closed through its close button handler before picking.
            DalsaVia.appInfo.wizardWindow?.btnClose_Click(null, null);  // Close... 
            List<long> preNodes = isPickFF ? table.fixedFlows.getNodes() : table.prv.getNodes();  // Get the old nodes... 
            List<long> newNodes = new List<long>();

            // Ids of all named nodes, passed to AnyValidElement as the filter's node list.
            List<long> localNamedNodes = new List<long>();
            foreach (long k in table.nodeNames.getCurrentNodes().Keys) {
                localNamedNodes.Add(k);
            }

            try {
                foreach (Reference c in DalsaVia.appInfo.rt.uidoc.Selection.PickObjects(ObjectType.Element, new AnyValidElement(localNamedNodes), "Select fittings or equiptment for fixed flow")) {
                    long id = DalsaVia.appInfo.rt.doc.GetElement(c).Id.getElementId();
                    // Ids already in the table, or picked earlier in this loop, are not added
                    // again: with table nodes {10, 12} and picks 12 and 15, newNodes is [15].
                    if (!preNodes.Contains(id)) {
                        newNodes.Add(id);
                    }

                    preNodes.Add(id);
                }
            } catch {
                MsgBox.Show("Nodes were not selected, try again.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (newNodes.Count <= 0) {
                MsgBox.Show("Nodes were not selected, try again.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // isOpen is set while the rows are inserted and the new wizard is constructed, and
            // cleared right after.
            vCalc.Page60_FixedFlow.isOpen = true;
            if (isPickFF) {
                table.fixedFlows.insert(newNodes);
            } else {
                table.prv.insert(newNodes);
            }

            // Any wizard held at this point is closed, and a newly constructed one replaces it.
            DalsaVia.appInfo.wizardWindow?.btnClose_Click(null, null);  // No need for Multiple...

            DalsaVia.appInfo.wizardWindow = new vCalc.vWizard();
            vCalc.Page60_FixedFlow.isOpen = false;
            vCalc.vWizard aWiz = DalsaVia.appInfo.wizardWindow;
            // The page matches the request: p60 for fixed flow, p61 for PRV.
            if (isPickFF) {
                aWiz.goToPage(vCalc.vWizard.PageId.p60_FixedFlow);
            } else {
                aWiz.goToPage(vCalc.vWizard.PageId.p61_Prv);
            }

            aWiz.Show();
        }



        #endregion



    }
}
