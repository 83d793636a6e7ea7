/*
 * Runs the pipe generator options window. It lays out combo boxes, labels and unit suffixes over a
 * view model passed in through Init, and on request builds the pipe table from those options. Data
 * flows from two places: static option dictionaries and database tables of pipe schedules and
 * sizes go into the combo boxes, and the user's choices flow back through bindings into the view
 * model's pgo and draw_options objects. The constructor must be followed by Init before the window
 * loads, because every handler uses the view model that Init stores. Init subscribes to global
 * language, project and unit-system events, and the Closed handler removes those subscriptions
 * again.
 */
using ControlLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using vCalc.helpers;
using BelsaVia;
using ZenbeRel;

namespace vCalc.Managers
{
    /// <summary>
    /// Interaction logic for PipeGenerator3D.xaml
    /// </summary>
    public partial class PipeGenerator3D : Window
    {
        /// <summary>
        /// Assigned only in Init. The Loaded, Closed, create and unit-change handlers all
        /// dereference it, so it must be set before the window is shown.
        /// </summary>
        private PipeManager viewModel;

        public PipeGenerator3D()
        {
            InitializeComponent();
            // Passes the fixed id 1003 with the configured title to set up the help video frame.
            // No view model exists yet at this point.
            FrameUtils.setVideoFrame(frameHelpVideo, configNameSpace.configHA.title, 1003);
        }

        /// <summary>
        /// Order matters here. The view model receives mainView before EnsureLabelManager runs.
        /// localize runs before bindCbx, and bindCbx ends by re-applying the localized lists, so
        /// the translated keys are the ones the combo boxes finally show.
        /// </summary>
        public void Init(PipeManager pm)
        {
            // The chained assignment makes the window's DataContext and the field the same object.
            DataContext = viewModel = pm;
            viewModel.mainView = mainView;
            viewModel.EnsureLabelManager();
            Icon = res.imageSourceIcon("viking1");

            // The two regions get different data contexts. Bindings inside controlGrid resolve
            // against draw_options, and bindings inside mainTabControl resolve against pgo.
            controlGrid.DataContext = viewModel.draw_options;
            mainTabControl.DataContext = viewModel.pgo;

            btnCreate.Click += BtnCreate_Click;
            btnCollapse.Click += BtnCollapse_Click;

            localize();
            eventsOn();
            bindCbx();
        }

        /// <summary>
        /// Toggles the options panel. The button text names the action the next click will perform.
        /// localize uses the same visibility test, so the text stays correct after a language
        /// change.
        /// </summary>
        private void BtnCollapse_Click(object sender, RoutedEventArgs e)
        {
            if (tabControlFrame.Visibility == Visibility.Visible)
            {
                tabControlFrame.Visibility = Visibility.Collapsed;
                btnCollapse.Content = res.Str("Expand Options");
            }
            else
            {
                btnCollapse.Content = res.Str("Collapse Options");
                tabControlFrame.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Removes itself from Click before doing anything, so further clicks cannot start a second
        /// run. It also disables the whole window and shows the wait cursor while the table is
        /// built.
        /// </summary>
        public void BtnCreate_Click(Object sender, RoutedEventArgs e)
        {
            btnCreate.Click -= BtnCreate_Click;
            IsEnabled = false;
            res.waitCursor();
            // Dispatcher.Invoke on the UI thread at ContextIdle first runs queued higher-priority
            // work such as layout and rendering. This lets the hidden button and the visible
            // progress bar be drawn before the blocking call below.
            this.Dispatcher.Invoke(new Action(() =>
            {
                btnCreate.Visibility = Visibility.Hidden;
                progressBar.Visibility = Visibility.Visible;
            }), DispatcherPriority.ContextIdle);
            this.Dispatcher.Invoke(new Action(() =>
            {
                btnCreate.Visibility = Visibility.Hidden;
                progressBar.Visibility = Visibility.Visible;
            }), DispatcherPriority.ContextIdle);
            // Runs synchronously on the UI thread. Close follows, and it raises Closed, which
            // empties and disposes the view model. The generation must therefore be finished
            // before Close is reached.
            viewModel.createPipeTable();
            res.normalCursor(false);
            Close();
        }

        /// <summary>
        /// Builds a map from schedule name to gid for the schedule combo boxes, which show the key
        /// and select the value. If two rows share a name, the later row overwrites the earlier
        /// one. A DBNull in either column makes the string cast throw.
        /// </summary>
        private Dictionary<string, string> getSchedules()
        {
            Dictionary<string, string> liSchedules = new Dictionary<string, string>();
            DataTable dtSchedules = vCalcData.table.components.LoadPipeSchedules();
            foreach (DataRow drSchedule in dtSchedules.Rows)
            {
                liSchedules[(string)drSchedule["name"]] = (string)drSchedule["gid"];
            }
            return liSchedules;
        }

        /// <summary>
        /// Builds a map from display text to size_id for one schedule gid. The text depends on the
        /// current unit system. For example, a metric_desc of 25 becomes "25 mm", and an
        /// imperial_desc of 1 becomes 1 followed by an inch mark. Rows with identical text collapse
        /// to the last size_id read. size_id must be stored as a 64-bit integer for the unboxing
        /// cast to succeed.
        /// </summary>
        public Dictionary<string, long> getPipeSizes(string gid)
        {
            Dictionary<string, long> liPipeSizes = new Dictionary<string, long>();
            DataTable dtPipe = (vCalcData.table.sizes.readForPopup(gid)).Table;
            foreach (DataRow drPipe in dtPipe.Rows)
            {
                string desc;
                if (ConvertMetricImperial.isMetric)
                {
                    desc = (string)drPipe["metric_desc"] + " mm";
                }
                else
                {
                    desc = (string)drPipe["imperial_desc"] + "\"";
                }
                liPipeSizes[desc] = (long)drPipe["size_id"];
            }
            return liPipeSizes;
        }

        /// <summary>
        /// Chooses the pgo schedule gid and the current size id from the combo box's Name. The six
        /// names each map to one pipe role. Any other name leaves the gid empty and the id 0, so
        /// the lookup runs with an empty gid.
        /// </summary>
        public void bindPipeSizes(ComboBox cbx)
        {
            string pipeschGID = "";
            long pipeID = 0;
            if (cbx.Name == "cbxUndergroundDiameter")
            {
                pipeschGID = viewModel.pgo.UndergroundSchGID;
                pipeID = viewModel.pgo.UndergroundSizeId;
            }
            else if (cbx.Name == "cbxMainDiameter")
            {
                pipeschGID = viewModel.pgo.MainSchGID;
                pipeID = viewModel.pgo.MainSizeId;
            }
            else if (cbx.Name == "cbxRiserDiameter")
            {
                pipeschGID = viewModel.pgo.RiserSchGID;
                pipeID = viewModel.pgo.RiserSizeId;
            }
            else if (cbx.Name == "cbxBranchDiameter")
            {
                pipeschGID = viewModel.pgo.BranchSchGID;
                pipeID = viewModel.pgo.BranchSizeId;
            }
            else if (cbx.Name == "cbxSprigDropDiameter")
            {
                pipeschGID = viewModel.pgo.SprigDropSchGID;
                pipeID = viewModel.pgo.SprigDropSizeId;
            }
            else if (cbx.Name == "cbxRiserNippleDiameter")
            {
                pipeschGID = viewModel.pgo.RiserNippleSchGID;
                pipeID = viewModel.pgo.RiserNippleSizeId;
            }
            // The size list always depends on the schedule currently stored in pgo. Because of
            // this, bindCbx must rerun after a schedule or unit change to refresh the diameters.
            Dictionary<string, long> pipelist = getPipeSizes(pipeschGID);
            // When the stored size id is not among the sizes of the chosen schedule, it is
            // replaced by the first entry the dictionary enumerates. For example, MainSizeId 12
            // with a list whose values are 5, 6 and 8 becomes 5. An empty list leaves the stored
            // id unchanged.
            if (!pipelist.ContainsValue(pipeID) && pipelist.Count > 0)
            {
                if (cbx.Name == "cbxUndergroundDiameter")
                {
                    viewModel.pgo.UndergroundSizeId = pipelist.First().Value;
                }
                else if (cbx.Name == "cbxMainDiameter")
                {
                    viewModel.pgo.MainSizeId = pipelist.First().Value;
                }
                else if (cbx.Name == "cbxRiserDiameter")
                {
                    viewModel.pgo.RiserSizeId = pipelist.First().Value;
                }
                else if (cbx.Name == "cbxBranchDiameter")
                {
                    viewModel.pgo.BranchSizeId = pipelist.First().Value;
                }
                else if (cbx.Name == "cbxSprigDropDiameter")
                {
                    viewModel.pgo.SprigDropSizeId = pipelist.First().Value;
                }
                else if (cbx.Name == "cbxRiserNippleDiameter")
                {
                    viewModel.pgo.RiserNippleSizeId = pipelist.First().Value;
                }
            }
            // Clearing and restoring the tab control's DataContext around the ItemsSource swap
            // makes every binding under it resolve again against pgo. The combo box can then match
            // its selected value against the new item list.
            mainTabControl.DataContext = null;
            cbx.ItemsSource = pipelist;
            mainTabControl.DataContext = viewModel.pgo;
        }

        /// <summary>
        /// Called from Init and again after each unit-system change. It rebuilds every combo box
        /// source, including fresh schedule dictionaries and size lists read from the database.
        /// Each diameter box is bound after its schedule box, and the items of both are key/value
        /// pairs shown by Key and selected by Value.
        /// </summary>
        void bindCbx()
        {
            // The sizing grid is bound to the view of pgo's collection view source rather than to
            // the collection itself.
            gridSizing.ItemsSource = viewModel.pgo.cvsSizing.View;

            cbxLayoutType.ItemsSource = PipeGeneratorOptions.dLayout;
            cbxLayoutType.DisplayMemberPath = "Key";
            cbxLayoutType.SelectedValuePath = "Value";

            cbxMainLocation.ItemsSource = PipeGeneratorOptions.dMainLocation;
            cbxMainLocation.DisplayMemberPath = "Key";
            cbxMainLocation.SelectedValuePath = "Value";

            cbxSizingType.ItemsSource = PipeGeneratorOptions.dSizeMethod;
            cbxSizingType.DisplayMemberPath = "Key";
            cbxSizingType.SelectedValuePath = "Value";

            cbxUndergroundSchedule.ItemsSource = getSchedules();
            cbxUndergroundSchedule.DisplayMemberPath = "Key";
            cbxUndergroundSchedule.SelectedValuePath = "Value";

            bindPipeSizes(cbxUndergroundDiameter);
            cbxUndergroundDiameter.DisplayMemberPath = "Key";
            cbxUndergroundDiameter.SelectedValuePath = "Value";

            cbxMainSchedule.ItemsSource = getSchedules();
            cbxMainSchedule.DisplayMemberPath = "Key";
            cbxMainSchedule.SelectedValuePath = "Value";

            bindPipeSizes(cbxMainDiameter);
            cbxMainDiameter.DisplayMemberPath = "Key";
            cbxMainDiameter.SelectedValuePath = "Value";

            cbxRiserSchedule.ItemsSource = getSchedules();
            cbxRiserSchedule.DisplayMemberPath = "Key";
            cbxRiserSchedule.SelectedValuePath = "Value";

            bindPipeSizes(cbxRiserDiameter);
            cbxRiserDiameter.DisplayMemberPath = "Key";
            cbxRiserDiameter.SelectedValuePath = "Value";

            cbxBranchSchedule.ItemsSource = getSchedules();
            cbxBranchSchedule.DisplayMemberPath = "Key";
            cbxBranchSchedule.SelectedValuePath = "Value";

            bindPipeSizes(cbxBranchDiameter);
            cbxBranchDiameter.DisplayMemberPath = "Key";
            cbxBranchDiameter.SelectedValuePath = "Value";

            cbxRiserNippleSchedule.ItemsSource = getSchedules();
            cbxRiserNippleSchedule.DisplayMemberPath = "Key";
            cbxRiserNippleSchedule.SelectedValuePath = "Value";

            bindPipeSizes(cbxRiserNippleDiameter);
            cbxRiserNippleDiameter.DisplayMemberPath = "Key";
            cbxRiserNippleDiameter.SelectedValuePath = "Value";

            cbxSprigDropSchedule.ItemsSource = getSchedules();
            cbxSprigDropSchedule.DisplayMemberPath = "Key";
            cbxSprigDropSchedule.SelectedValuePath = "Value";

            bindPipeSizes(cbxSprigDropDiameter);
            cbxSprigDropDiameter.DisplayMemberPath = "Key";
            cbxSprigDropDiameter.SelectedValuePath = "Value";

            // getYesNo is called separately for each combo box, so cbxSlope and cbxShowNodes get
            // their own lists.
            cbxSlope.ItemsSource = viewModel.draw_options.getYesNo();
            cbxSlope.DisplayMemberPath = "Key";
            cbxSlope.SelectedValuePath = "Value";

            cbxLastRN.ItemsSource = PipeGeneratorOptions.dLastRiserNipple;
            cbxLastRN.DisplayMemberPath = "Key";
            cbxLastRN.SelectedValuePath = "Value";

            cbxShowNodes.ItemsSource = viewModel.draw_options.getYesNo();
            cbxShowNodes.DisplayMemberPath = "Key";
            cbxShowNodes.SelectedValuePath = "Value";

            // Member paths are set nowhere in this file, so the font size list is displayed as
            // whatever its items are.
            cbxFontSize.ItemsSource = viewModel.draw_options.dFontSize;

            // This list is not passed through bindLocalizedCbx, so its keys are shown
            // untranslated.
            cbxDesignAreaFactor.ItemsSource = PipeGeneratorOptions.dDesignAreaFactor;
            cbxDesignAreaFactor.DisplayMemberPath = "Key";
            cbxDesignAreaFactor.SelectedValuePath = "Value";

            // Replaces the raw lists of six of the combo boxes above with translated copies. The
            // member paths set above still apply because the items remain key/value pairs.
            bindLocalizedCbx();
        }

        /// <summary>
        /// Copies each pair with its key translated through res.Str and its value kept. If two keys
        /// translate to the same text, ToDictionary throws an ArgumentException.
        /// </summary>
        private static Dictionary<string, T> localized<T>(IEnumerable<KeyValuePair<string, T>> items)
        {
            return items.ToDictionary(item => res.Str(item.Key), item => item.Value);
        }

        /// <summary>
        /// Changes only the ItemsSource of these six combo boxes, so the member paths come from
        /// bindCbx. It runs from bindCbx and from localize, so a language change retranslates the
        /// lists without reading the database again.
        /// </summary>
        private void bindLocalizedCbx()
        {
            cbxLayoutType.ItemsSource = localized(PipeGeneratorOptions.dLayout);
            cbxMainLocation.ItemsSource = localized(PipeGeneratorOptions.dMainLocation);
            cbxSizingType.ItemsSource = localized(PipeGeneratorOptions.dSizeMethod);
            cbxSlope.ItemsSource = localized(viewModel.draw_options.getYesNo());
            cbxLastRN.ItemsSource = localized(PipeGeneratorOptions.dLastRiserNipple);
            cbxShowNodes.ItemsSource = localized(viewModel.draw_options.getYesNo());
        }

        /// <summary>
        /// Every subscription here has a matching removal in PipeGenerator3D_Closed. The language,
        /// project and unit events would otherwise keep a reference to the window after it closes,
        /// and keep calling into a disposed view model.
        /// </summary>
        private void eventsOn()
        {
            res.localizationEvent += localize;
            this.Loaded += PipeGenerator3D_Loaded;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            Closed += PipeGenerator3D_Closed;
            ConvertMetricImperial.massSystemChangedEvent += PipeGenerator3D_massSystemChangedEvent;
        }

        /// <summary>
        /// localize refreshes the unit suffixes and switches between metric and imperial inputs.
        /// bindCbx rebuilds the size lists, whose keys carry mm or inch text. UpdateTarget then
        /// re-reads the pressure binding so the text box shows the value for the new system, and
        /// the null-conditional skips this when no binding is set.
        /// </summary>
        private void PipeGenerator3D_massSystemChangedEvent(long newMassSystem)
        {
            localize();
            bindCbx();
            impPressure.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        /// <summary>
        /// Empties and then disposes the view model before detaching the handlers. After this the
        /// view model must not be used, and the window cannot be reinitialised with it.
        /// </summary>
        private void PipeGenerator3D_Closed(object sender, System.EventArgs e)
        {
            viewModel.empty(false);
            viewModel.Dispose();
            res.localizationEvent -= localize;
            this.Loaded -= PipeGenerator3D_Loaded;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            Closed -= PipeGenerator3D_Closed;
            ConvertMetricImperial.massSystemChangedEvent -= PipeGenerator3D_massSystemChangedEvent;
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {

        }

        /// <summary>
        /// Runs once the window has loaded. It sets up the spotlight before the first draw.
        /// </summary>
        private void PipeGenerator3D_Loaded(object sender, System.EventArgs e)
        {
            viewModel.setupSpotlight();
            init_rendering();
        }

        /// <summary>
        /// HasInit is set true before draw is called on the view model.
        /// </summary>
        void init_rendering()
        {
            viewModel.HasInit = true;
            viewModel.draw();
        }

        /// <summary>
        /// Serves both as the handler for res.localizationEvent and as a direct call with no
        /// argument. It sets every label, reapplies the translated combo lists, then writes unit
        /// suffixes and input visibility for the current unit system.
        /// </summary>
        public void localize(string name = "")
        {
            Title = res.Str("Pipe Generator");
            // Uses the same visibility test as BtnCollapse_Click, so the button keeps naming the
            // correct next action after retranslation.
            btnCollapse.Content = res.Str(tabControlFrame.Visibility == Visibility.Visible ? "Collapse Options" : "Expand Options");
            txtLayout.Text = res.Str("Layout");
            lblLayoutType.Text = res.Str("Layout Type");
            lblUndergroundBold.Text = res.Str("Underground");
            lblndergroundLength.Text = res.Str("Length");
            lblUndergroundElevation.Text = res.Str("Elevation");
            lblUndergroundSchedule.Text = res.Str("Pipe Schedule");
            lblUndergroundDiameter.Text = res.Str("Pipe Diameter");
            lblRiserBold.Text = res.Str("Riser");
            lblRiserElevation.Text = res.Str("Start Elevation");
            lblRiserSchedule.Text = res.Str("Pipe Schedule");
            lblRiserDiameter.Text = res.Str("Pipe Diameter");
            lblMainBold.Text = res.Str("Main");
            lblMainElevation.Text = res.Str("Elevation");
            lblMainSchedule.Text = res.Str("Pipe Schedule");
            lblMainDiameter.Text = res.Str("Pipe Diameter");
            lblMainLocation.Text = res.Str("Main Location");
            lblBranchBold.Text = res.Str("Branch");
            lblBranchElevation.Text = res.Str("Elevation");
            lblBranchSchedule.Text = res.Str("Pipe Schedule");
            lblBranchDiameter.Text = res.Str("Pipe Diameter");
            lblSprinklerElevation.Text = res.Str("Sprinkler Elevation");
            lblRiserNipple.Text = res.Str("Riser Nipples");
            lblRiserNippleSchedule.Text = res.Str("Pipe Schedule");
            lblRiserNippleDiameter.Text = res.Str("Pipe Diameter");
            lblSprigDrop.Text = res.Str("Sprig / Drop");
            lblSprigDropSchedule.Text = res.Str("Pipe Schedule");
            lblSprigDropDiameter.Text = res.Str("Pipe Diameter");
            lblSpacingBold.Text = res.Str("Spacing");
            lblBranchSpacing.Text = res.Str("Branch Spacing");
            lblNumberBranch.Text = res.Str("# of BL");
            lblSprinklerSpacing.Text = res.Str("Sprinkler Spacing");
            lblNumberSprinkler.Text = res.Str("# of Sprinklers per BL");
            lblFineTuning.Text = res.Str("Fine Tuning");
            lblSpkOutrigger.Text = res.Str("# Sprinklers on Outriggers");
            lblLastRN.Text = res.Str("Last Riser Nipple Type");
            txtSloping.Text = res.Str("Sloping");
            lblSlope.Text = res.Str("Use Slope");
            lblTreeSlopeMSL.Text = res.Str("+Y Main Slope");
            lblTreeSlopeRNL.Text = res.Str("Riser Nipple Length");
            lblTreeSlopeBSL.Text = res.Str("+X Branch Slope");
            lblTreeSlopeNBSL.Text = res.Str("-X Branch Slope");
            lblTreeSlopeSPKD.Text = res.Str("Distance to Sprinkler");
            lblLoopSlopeLMSL.Text = res.Str("+Y Left Main Slope");
            lblLoopSlopeRMSL.Text = res.Str("+Y Right Main Slope");
            lblLoopSlopeRNL.Text = res.Str("Riser Nipple Length");
            lblLoopSlopeLBSL.Text = res.Str("+X Left Branch Slope");
            lblLoopSlopeNLBSL.Text = res.Str("-X Left Branch Slope");
            lblLoopSlopeRBSL.Text = res.Str("+X Right Branch Slope");
            lblLoopSlopeNRBSL.Text = res.Str("-X Right Branch Slope");
            lblLoopSlopeSPKD.Text = res.Str("Distance to Sprinkler");
            lblGridSlopeCMSL.Text = res.Str("+Y Close Main Slope");
            lblGridSlopeFMSL.Text = res.Str("+Y Far Main Slope");
            lblGridSlopeRNL.Text = res.Str("Riser Nipple Length");
            lblGridSlopeSPKD.Text = res.Str("Distance to Sprinkler");
            lblGridSlopeOBSL.Text = res.Str("+X Outrigger Slope");
            lblGridSlopeONBSL.Text = res.Str("-X Outrigger Slope");
            lblGridSlopeFMEL.Text = res.Str("Far Main Start Elevation");
            txtSizing.Text = res.Str("Sizing");
            lblSizingType.Text = res.Str("Branch Sizing Method");
            numSpkColumn.Header = res.Str("Number of Sprinklers");
            pipeDiameterColumn.Header = res.Str("Pipe Diameter");
            txtTabDesignArea.Text = res.Str("Design Area");
            lblDesignArea.Text = res.Str("Design Area");
            lblCoverageArea.Text = res.Str("Coverage Area");
            lblDensity.Text = res.Str("Density");
            lblKFactor.Text = res.Str("K Factor");
            lblPressure.Text = res.Str("Min Pressure");
            btnCreate.Content = res.Str("Create Pipe Table");
            lblWarning.Text = res.Str("This will reset your pipe table!");
            lblDesignAreaFactor.Text = res.Str("Design Factor");
            txtGridWarning.Text = res.Str("For gridded systems we advise performing an auto peaking calculation after generation. We cannot guarantee the design area shown is the most remote.");
            lblShowNodes.Text = res.Str("Label Nodes");
            lblFontSize.Text = res.Str("Label Size");
            lblLabelOffset.Text = res.Str("Label Offset");
            lblLabelOffsetZ.Text = res.Str("Label Z Offset");

            // Runs on each language change so the option combo boxes follow the new language
            // together with the labels.
            bindLocalizedCbx();

            // Slope fields carry a rate label built from the current inch and foot strings joined
            // by a slash. Lengths and elevations carry only the foot string.
            gridSlopeCMSLUnits.Text =
                ConvertMetricImperial.strInch + "/" + ConvertMetricImperial.strFeet;
            gridSlopeFMELUnits.Text = ConvertMetricImperial.strFeet;
            gridSlopeFMSLUnits.Text =
                ConvertMetricImperial.strInch + "/" + ConvertMetricImperial.strFeet;
            gridSlopeOBSLUnits.Text =
                ConvertMetricImperial.strInch + "/" + ConvertMetricImperial.strFeet;
            gridSlopeONBSLUnits.Text =
                ConvertMetricImperial.strInch + "/" + ConvertMetricImperial.strFeet;
            gridSlopeRNLUnits.Text = ConvertMetricImperial.strFeet;
            gridSlopeSPKDUnits.Text = ConvertMetricImperial.strFeet;
            loopSlopeLBSLUnits.Text =
                ConvertMetricImperial.strInch + "/" + ConvertMetricImperial.strFeet;
            loopSlopeLMSLUnits.Text =
                ConvertMetricImperial.strInch + "/" + ConvertMetricImperial.strFeet;
            loopSlopeNBRSLUnits.Text =
                ConvertMetricImperial.strInch + "/" + ConvertMetricImperial.strFeet;
            loopSlopeNLBSLUnits.Text =
                ConvertMetricImperial.strInch + "/" + ConvertMetricImperial.strFeet;
            loopSlopeRBSLUnits.Text =
                ConvertMetricImperial.strInch + "/" + ConvertMetricImperial.strFeet;
            loopSlopeRMSLUnits.Text =
                ConvertMetricImperial.strInch + "/" + ConvertMetricImperial.strFeet;
            loopSlopeRNLUnits.Text = ConvertMetricImperial.strFeet;
            loopSlopeSPKDUnits.Text = ConvertMetricImperial.strFeet;
            treeSlopeMSLUnits.Text =
                ConvertMetricImperial.strInch + "/" + ConvertMetricImperial.strFeet;
            treeSlopeBSLUnits.Text =
                ConvertMetricImperial.strInch + "/" + ConvertMetricImperial.strFeet;
            treeSlopeNBSLUnits.Text =
                ConvertMetricImperial.strInch + "/" + ConvertMetricImperial.strFeet;
            treeSlopeRNLUnits.Text = ConvertMetricImperial.strFeet;
            treeSlopeSPKDUnits.Text = ConvertMetricImperial.strFeet;
            undergroundElevationUnits.Text = ConvertMetricImperial.strFeet;
            riserElevationUnits.Text = ConvertMetricImperial.strFeet;
            mainElevationUnits.Text = ConvertMetricImperial.strFeet;
            branchSpacingUnits.Text = ConvertMetricImperial.strFeet;
            coverageAreaUnits.Text = ConvertMetricImperial.strFeet2;
            densityUnits.Text = ConvertMetricImperial.strGpmFt2;
            branchElevationUnits.Text = ConvertMetricImperial.strFeet;
            sprinklerElevationUnits.Text = ConvertMetricImperial.strFeet;
            sprinklerSpacingUnits.Text = ConvertMetricImperial.strFeet;
            undergroundLengthUnits.Text = ConvertMetricImperial.strFeet;

            pressureUnits.Text = ConvertMetricImperial.strPsi;

            // Each call pairs an imperial input with its metric twin. Only the twin matching the
            // current unit system stays visible.
            setInputFormat(impCoverageArea, impCoverageAreaMetric);
            setInputFormat(inpUndergroundLength, inpUndergroundLengthMetric);
            setInputFormat(
                inpUndergroundElevation,
                inpUndergroundElevationMetric
            );
            setInputFormat(inpRiserElevation, inpRiserElevationMetric);
            setInputFormat(inpMainElevation, inpMainElevationMetric);
            setInputFormat(inpBranchElevation, inpBranchElevationMetric);
            setInputFormat(inpSprinklerElevation, inpSprinklerElevationMetric);
            setInputFormat(inpTreeSlopeMSL, inpTreeSlopeMSLMetric);
            setInputFormat(inpTreeSlopeRNL, inpTreeSlopeRNLMetric);
            setInputFormat(inpTreeSlopeBSL, inpTreeSlopeBSLMetric);
            setInputFormat(inpTreeSlopeNBSL, inpTreeSlopeNBSLMetric);
            setInputFormat(inpTreeSlopeSPKD, inpTreeSlopeSPKDMetric);
            setInputFormat(inpLoopSlopeLMSL, inpLoopSlopeLMSLMetric);
            setInputFormat(inpLoopSlopeRMSL, inpLoopSlopeRMSLMetric);
            setInputFormat(inpLoopSlopeRNL, inpLoopSlopeRNLMetric);
            setInputFormat(inpLoopSlopeLBSL, inpLoopSlopeLBSLMetric);
            setInputFormat(inpLoopSlopeNLBSL, inpLoopSlopeNLBSLMetric);
            setInputFormat(inpLoopSlopeRBSL, inpLoopSlopeRBSLMetric);
            setInputFormat(inpLoopSlopeNRBSL, inpLoopSlopeNRBSLMetric);
            setInputFormat(inpLoopSlopeSPKD, inpLoopSlopeSPKDMetric);
            setInputFormat(inpGridSlopeCMSL, inpGridSlopeCMSLMetric);
            setInputFormat(inpGridSlopeFMSL, inpGridSlopeFMSLMetric);
            setInputFormat(inpGridSlopeRNL, inpGridSlopeRNLMetric);
            setInputFormat(inpGridSlopeSPKD, inpGridSlopeSPKDMetric);
            setInputFormat(inpGridSlopeOBSL, inpGridSlopeOBSLMetric);
            setInputFormat(inpGridSlopeONBSL, inpGridSlopeONBSLMetric);
            setInputFormat(inpGridSlopeFMEL, inpGridSlopeFMELMetric);
        }

        /// <summary>
        /// Reads isMetric and isImperial independently. If both were false, both boxes would be
        /// collapsed, and if both were true, both would be visible.
        /// </summary>
        void setInputFormat(TextBox imperial, TextBox metric)
        {
            metric.Visibility = ConvertMetricImperial.isMetric ? Visibility.Visible : Visibility.Collapsed;
            imperial.Visibility = ConvertMetricImperial.isImperial ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
