/*
 * A WPF page that lists the flask table's containers in a grid, keeps the grid selection in step
 * with the plant's FlaschenArtikelnummer, and shows derived fill and quantity figures. On load it
 * binds two numeric controls, fills the grid and only then subscribes to data events, so the first
 * selection does not write back to the plant table. Flask and selected-container changes rebuild
 * the grid and reselect the matching row. Config, agent and project changes only relabel, but
 * localize ends in showFields, so every refresh path also recomputes the figures. Choosing a
 * different row writes its ArtNr to the plant table, reloads the flask, recalculates and clears
 * the OBNENIA2x1 fields.
 */
namespace CleanAgentAssistant.tabs {
    
    
    /// <summary>
    /// Tab03_Containers
    /// </summary>
    public partial class Tab03_Containers : System.Windows.Controls.Page {

        /// <summary>
        /// The localization and project-changed subscriptions are made once here and are not
        /// removed anywhere in this class, unlike the data events that eventsOn and eventsOff
        /// toggle. localize returns early while no file is open.
        /// </summary>
        public Tab03_Containers() {
            this.InitializeComponent();
            this.localize("");
            ZenbeRel.res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(this.localize);
            CleanAgentAssistant.helpers.fileManager.projectChangedEvent += new CleanAgentAssistant.helpers.fileManager.projectChangedDelegate(this.FileManager_projectChangedEvent);
        }

        /// <summary>
        /// eventsOff runs first, so repeated calls still leave each handler attached exactly once.
        /// Removing a delegate that was never added has no effect.
        /// </summary>
        public void eventsOn() {
            eventsOff();
            xDesignManagerData.ConfigData.configChangedEvent += new xDesignManagerData.ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);
            xDesignManagerData.Configuration.agentChangedEvent += new xDesignManagerData.Configuration.agentChangedDelegate(Configuration_agentChangedEvent);
            dgContainers.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(dgContainers_SelectionChanged);
            xDesignManagerData.FlaskData.flaskChangedEvent += new xDesignManagerData.FlaskData.flaskChangedDelegate(FlaskChangedEvent);
            xDesignManagerData.PlantData.changeSelectedContainerEvent += new xDesignManagerData.PlantData.changeSelectedContainerDelegate(PlantData_changeSelectedContainerEvent);
        }

        /// <summary>
        /// Each removal uses a newly built delegate, which still detaches the one added in eventsOn
        /// because delegates compare equal by target and method.
        /// </summary>
        public void eventsOff() {
            xDesignManagerData.ConfigData.configChangedEvent -= new xDesignManagerData.ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);
            xDesignManagerData.Configuration.agentChangedEvent -= new xDesignManagerData.Configuration.agentChangedDelegate(Configuration_agentChangedEvent);
            dgContainers.SelectionChanged -= new System.Windows.Controls.SelectionChangedEventHandler(dgContainers_SelectionChanged);
            xDesignManagerData.FlaskData.flaskChangedEvent -= new xDesignManagerData.FlaskData.flaskChangedDelegate(FlaskChangedEvent);
            xDesignManagerData.PlantData.changeSelectedContainerEvent -= new xDesignManagerData.PlantData.changeSelectedContainerDelegate(PlantData_changeSelectedContainerEvent);
        }

        /// <summary>
        /// A change of the selected container in the plant data is handled as a full grid rebuild,
        /// which reselects the row matching the new article number.
        /// </summary>
        private void PlantData_changeSelectedContainerEvent() {
            FlaskChangedEvent();
        }

        /// <summary>
        /// Config and agent changes only call localize, but localize calls showFields, so the
        /// figures are recomputed as well.
        /// </summary>
        private void ConfigData_configChangedEvent(string actionName, long id) {
            this.localize("");
        }
        private void Configuration_agentChangedEvent(long agent) {
            this.localize("");
        }
        /// <summary>
        /// On "close" the page is left untouched. Any other action, initial or not, relabels and
        /// recomputes.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial) {
            if (action == "close") { return; }
            this.localize("");
        }

        /// <summary>
        /// Events stay detached while controls are bound and the grid is filled, so setting the
        /// initial selection does not run dgContainers_SelectionChanged and rewrite the plant's
        /// article number.
        /// </summary>
        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            eventsOff();
            bindControls();
            FlaskChangedEvent();
            eventsOn();
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e) {
        }

        /// <summary>
        /// Skipped while a file is loading, so the grid is not rebuilt from partly loaded tables.
        /// </summary>
        private void FlaskChangedEvent() {
            if (CleanAgentAssistant.helpers.fileManager.bFileLoading) {
                return;
            }
            // Events are off during the rebuild so that setting SelectedIndex below does not reach
            // dgContainers_SelectionChanged.
            eventsOff();
            eventsOff();
            // Clearing ItemsSource first makes the grid drop and rebuild its rows even when the
            // same DefaultView is assigned again.
            dgContainers.ItemsSource = null;
            dgContainers.ItemsSource = xDesignManagerData.table.flask.dt.DefaultView;
            // An article number of 0 means no container is chosen, so no row is selected.
            // Otherwise rows are scanned in view order and the first matching one is selected. For
            // example, ArtNr 1234 found at row 3 gives SelectedIndex 3, and no match leaves
            // nothing selected.
            long _flaschenArtikelnummer = xDesignManagerData.table.plant.FlaschenArtikelnummer;
            if (_flaschenArtikelnummer != 0) {
                for (int r = 0; r < dgContainers.Items.Count; r++) {
                    // Unboxing to long requires the ArtNr column to hold long values; any other
                    // stored type throws InvalidCastException here.
                    if ((long)(((System.Data.DataRowView)dgContainers.Items[r])["ArtNr"]) == _flaschenArtikelnummer) {
                        dgContainers.Focus();
                        dgContainers.SelectedIndex = r;
                        break;
                    }
                }
            }
            localize("");
            showFields();
            eventsOn();
        }

        private void showFields() {
            #region check zero
            // With article number 0 no container is chosen, so every figure field keeps its
            // previous text.
            if (xDesignManagerData.table.plant.FlaschenArtikelnummer == 0) { return; }
            #endregion

            // Any exception in the steps below is caught and dropped, leaving the fields set
            // before it as they are.
            try
            {
                valCurrentContainer.Text = xDesignManagerData.table.plant.FlaschenArtikelnummer.ToString();
                valCalcContainers.Text = xDesignManagerData.table.containerCalculation.CalcCount.ToString();
                // The requested-containers spinner runs from the calculated count up to the flask
                // table's maxContainers, so fewer containers than calculated cannot be entered
                // through it.
                numReqContainers.MinValue = xDesignManagerData.table.containerCalculation.CalcCount;
                numReqContainers.MaxValue = xDesignManagerData.table.flask.maxContainers();
                numReqContainers.Value = xDesignManagerData.table.plant.FlaschenAnzahl;

                valFillQty.Text = xDesignManagerData.table.containerCalculation.fillQtyCVTSTR + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb;
                valFillRatio.Text = xDesignManagerData.table.containerCalculation.fillRatioSTR + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb3;

                double _agentQty = xDesignManagerData.table.room.TotalAgentQty;
                // The custom format "####.####" drops leading and trailing zeros: 0.5 shows as
                // ".5", 12 as "12", and 0 as nothing before the unit.
                valTotalReqQty.Text = _agentQty.ToString("####.#### ") + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb;

                // Total discharge is the container count times the per-container fill. For
                // isMX1230 that fill is fillQtyCVT; otherwise it is the flask's maximum fill for
                // its volume, converted by KgToLb. For example, 3 containers at 40.5 give 121.5,
                // which is then rounded to decimalPts_lb places.
                double _qty;
                if (xDesignManagerData.table.systemConfig.isMX1230)
                {
                    _qty = xDesignManagerData.table.plant.FlaschenAnzahl * xDesignManagerData.table.containerCalculation.fillQtyCVT;
                }
                else
                {
                    _qty = xDesignManagerData.table.plant.FlaschenAnzahl * ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(xDesignManagerData.table.flask.get_max_fill(xDesignManagerData.table.flask.Volumen), true, false);
                }
                _qty = System.Math.Round(_qty, ConvertMetricImperialCAA.convertMetricImperialCAA.decimalPts_lb);

                valTotalDisQty.Text = _qty.ToString("####.#### ") + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb;
                // Below 1.0 agent quantity the method stops here, so the tab message is not
                // cleared and the fill-level check is skipped.
                if (xDesignManagerData.table.room.TotalAgentQty < 1.0) { return; }

                // Any earlier tab message is cleared before the check below may post a new one.
                CleanAgentAssistant.helpers.tabManager.clearTabMessage();
                if (xDesignManagerData.table.systemConfig.isMX1230)
                {
                    // fillQty is rounded up before being compared with the min and max fill for
                    // the flask volume; all three are compared unconverted and converted by KgToLb
                    // only for display. For example, fillQty 40.2 becomes 41, which is an under
                    // run when min is 42 and exceeded when max is 40.
                    double _fillQty = System.Math.Ceiling(xDesignManagerData.table.containerCalculation.fillQty);
                    double _minFill = xDesignManagerData.table.flask.get_min_fill(xDesignManagerData.table.flask.Volumen);
                    double _maxFill = xDesignManagerData.table.flask.get_max_fill(xDesignManagerData.table.flask.Volumen);
                    string strfill = System.Environment.NewLine + " Fill:" + ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(_fillQty, true, false).ToString("####.##") +
                        System.Environment.NewLine + " Min:" + ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(_minFill, true, false).ToString("####.##") +
                        System.Environment.NewLine + " Max:" + ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(_maxFill, true, false).ToString("####.##");
                    // The under-run and exceeded branches act alike. Each posts a fatal tab
                    // message only when the main window exists, turns the fill quantity red and
                    // sends the text at level 2.
                    if (_fillQty < _minFill)
                    {
                        if (DalsaVia.appInfo.CAAMainWindow != null)
                        {
                            CleanAgentAssistant.helpers.tabManager.showTabMessage(DalsaVia.appInfo.CAAMainWindow.tabContainers, CleanAgentAssistant.helpers.tabManager.eTabErrorLevel.fatal, ZenbeRel.res.Str("Filling level under run.") + System.Environment.NewLine + strfill);
                        }
                        valFillQty.Foreground = System.Windows.Media.Brushes.Red;
                        BelsaVia.MessageEvent.Send(ZenbeRel.res.Str("Filling level under run.") + strfill, 2);
                    }
                    else if (_fillQty > _maxFill)
                    {
                        if (DalsaVia.appInfo.CAAMainWindow != null)
                        {
                            CleanAgentAssistant.helpers.tabManager.showTabMessage(DalsaVia.appInfo.CAAMainWindow.tabContainers, CleanAgentAssistant.helpers.tabManager.eTabErrorLevel.fatal, ZenbeRel.res.Str("Filling level exceeded.") + System.Environment.NewLine + strfill);
                        }
                        valFillQty.Foreground = System.Windows.Media.Brushes.Red;
                        BelsaVia.MessageEvent.Send(ZenbeRel.res.Str("Filling level exceeded.") + strfill, 2);
                    }
                    else
                    {
                        // An in-range fill clears the tab message, turns the text black and sends
                        // an empty message at level 0.
                        if (DalsaVia.appInfo.CAAMainWindow != null)
                        {
                            CleanAgentAssistant.helpers.tabManager.clearTabMessage();
                        }
                        valFillQty.Foreground = System.Windows.Media.Brushes.Black;
                        BelsaVia.MessageEvent.Send("", 0);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns without changing anything while no file is opened. Otherwise it sets the label
        /// texts through ZenbeRel.res.Str, builds column headers from the current unit strings,
        /// sets visibility and finally calls showFields.
        /// </summary>
        public void localize(string name="")
        {
            if (CleanAgentAssistant.helpers.fileManager.isNotOpened) { return; }

            lblCurrentContainer.Text = ZenbeRel.res.Str("Selected Container");
            lblMaxContainerFill.Text = ZenbeRel.res.Str("Maximum Container Fill");
            lblPressure.Text = ZenbeRel.res.Str("Pressure");

            grpContainers.Header = ZenbeRel.res.Str("Available Containers");
            hdrMinc.Header = ZenbeRel.res.Str("Minimum\nContainers");

            // The headers embed the unit strings from ConvertMetricImperialCAA, so a change of
            // those strings shows only after localize runs again.
            hdrNominal.Header = string.Format(ZenbeRel.res.Str("Nominal Fill\n   [ {0} ]"), ConvertMetricImperialCAA.convertMetricImperialCAA.strLbL);
            hdrLaengeVentil.Header = xDesignManagerData.table.flask.LaengeVentilStr + System.Environment.NewLine + "  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch + " ]";
            hdrDurchmesser.Header = xDesignManagerData.table.flask.DurchmesserStr + System.Environment.NewLine + "  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch + " ]";
            hdrVolumen.Header = xDesignManagerData.table.flask.VolumenStr + System.Environment.NewLine + "   [ l ]";
            hdrMin.Header = string.Format(ZenbeRel.res.Str("Min Fill\n [ {0} ]"), ConvertMetricImperialCAA.convertMetricImperialCAA.strLb);
            hdrCMax.Header = string.Format(ZenbeRel.res.Str("Calc Fill\n [ {0} ]"), ConvertMetricImperialCAA.convertMetricImperialCAA.strLb);
            // The same column is headed "Max Fill" in strLbL units when isMX1230 is set, and "Fill
            // Qty" in strLb units otherwise.
            hdrMax.Header = xDesignManagerData.table.systemConfig.isMX1230 ? ZenbeRel.res.Str("Max Fill") + System.Environment.NewLine + "  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLbL + " ]" :
                ZenbeRel.res.Str("Fill Qty") + System.Environment.NewLine + "   [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + " ]";
            hdrZuschlagmenge.Header = string.Format(ZenbeRel.res.Str("Residual Agent\n      [ {0} ]"), ConvertMetricImperialCAA.convertMetricImperialCAA.strLbL);
            hdrArtNr.Header = xDesignManagerData.table.flask.ArtNrStr;
            hdrZulassung.Header = xDesignManagerData.table.flask.ZulassungStr;
            hdrLevel.Header = ZenbeRel.res.Str("Level Indicator");
            hdrVentilBezeichnung.Header = ZenbeRel.res.Str("Valve");

            lblCalcContainers.Text = ZenbeRel.res.Str("Calculated Containers");
            lblTotalReqQty.Text = ZenbeRel.res.Str("Total Agent Quantity");
            lblReqContainers.Text = ZenbeRel.res.Str("Requested Containers");
            lblTotalDisQty.Text = ZenbeRel.res.Str("Total Discharge Quantity");
            lblFillRatio.Text = xDesignManagerData.table.containerCalculation.strFuellgrad;
            lblFillQty.Text = xDesignManagerData.table.containerCalculation.strFuellmengeGerundet;

            // The chained assignment gives all nine elements the same value: visible only when
            // isMX1230 is set, collapsed otherwise.
            valFillRatio.Visibility = valFillQty.Visibility = hdrLaengeVentil.Visibility =  hdrNominal.Visibility =  hdrMin.Visibility = hdrZuschlagmenge.Visibility = lblFillRatio.Visibility = lblFillQty.Visibility = hdrLevel.Visibility =
                xDesignManagerData.table.systemConfig.isMX1230? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            numMaxContainerFill.Visibility = lblMaxContainerFill.Visibility = xDesignManagerData.table.systemConfig.isMX1230 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // showFields runs last, so the figures are filled in after the labels and visibility
            // they belong to.
            showFields();
        }

        /// <summary>
        /// The max-fill spinner takes whole values from 75 to 100 and is bound to maxContainerFill
        /// on velriRix. The requested-containers spinner is bound to FlaschenAnzahl on plant, and
        /// its limits are set later in showFields.
        /// </summary>
        private void bindControls() {
            this.numMaxContainerFill.MinValue = 75.0;
            this.numMaxContainerFill.MaxValue = 100.0;
            this.numMaxContainerFill.Increment = 1.0;
            this.numMaxContainerFill.DecimalPlaces = 0;
            CleanAgentAssistant.helpers.bind.toControl(this.numMaxContainerFill, xDesignManagerData.table.velriRix, "maxContainerFill");

            SystemConfiguration.Pressure.SetCombo(cmbPressure);

            CleanAgentAssistant.helpers.bind.toControl(this.numReqContainers, xDesignManagerData.table.plant, "FlaschenAnzahl");
        }

        /// <summary>
        /// The handler detaches itself so the data changes it makes cannot re-enter it, and it
        /// reattaches on both exit paths.
        /// </summary>
        private void dgContainers_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            dgContainers.SelectionChanged -= new System.Windows.Controls.SelectionChangedEventHandler(dgContainers_SelectionChanged);
            System.Data.DataRowView _row = (System.Data.DataRowView)dgContainers.SelectedItem;
            long _index = dgContainers.SelectedIndex;
            // A null selected item, as when the grid's source is cleared, changes nothing.
            if (_row == null) {
                dgContainers.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(dgContainers_SelectionChanged);
                return;
            }
            long _Flaschenartikelnummer = (long)_row["ArtNr"];
            // Reselecting the current container does nothing. A different ArtNr is written to the
            // plant table, then the flask data is reloaded and recalculated before showFields
            // reads them.
            if (_Flaschenartikelnummer != xDesignManagerData.table.plant.FlaschenArtikelnummer) {
                xDesignManagerData.table.plant.FlaschenArtikelnummer = _Flaschenartikelnummer;
                xDesignManagerData.table.flask.readFlask(_Flaschenartikelnummer);
                xDesignManagerData.table.selneRix.reCalc( true);

                showFields();
                // Set here as well, so the field shows the new number even if showFields stopped
                // early or its try block failed before reaching it.
                valCurrentContainer.Text = xDesignManagerData.table.plant.FlaschenArtikelnummer.ToString();


                // A new container invalidates the OBNENIA2x1 part number and description, so both are
                // cleared.
                xDesignManagerData.table.velriRix.OBNENIA2x1PartNumber = "";
                xDesignManagerData.table.velriRix.OBNENIA2x1Desc        = "";

            }
            // Reattached after all data changes, so only later user selections reach this handler.
            dgContainers.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(dgContainers_SelectionChanged);
        }
    }
}
