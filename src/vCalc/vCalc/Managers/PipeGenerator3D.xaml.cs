/*
 * A WPF window for editing the pipe-generation options held by a PipeManager; it builds that
 * manager's pipe table on request. Init must be called before the window is shown. It stores the
 * manager, binds the option panels to its draw_options and pgo objects, fills every combo box,
 * applies localized text and subscribes to events. Loaded then sets up the spotlight and draws the
 * model, and the Create button rebuilds the pipe table and closes the window. Language and
 * unit-system changes re-run the label and combo-box setup, and Closed disposes the manager and
 * removes every handler eventsOn added.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ControlLib;
using ZenbeRel;
using static BelsaVia.ConvertMetricImperial;

namespace vCalc.Managers
{
    public partial class PipeGenerator3D : Window
    {
        /// <summary>
        /// Null until Init runs; the Loaded and Closed handlers dereference it, but they are only
        /// attached inside Init.
        /// </summary>
        PipeManager viewModel;

        #region Constructor
        public PipeGenerator3D()
        {
            InitializeComponent();

            #region Help Icon
            // Points the embedded help frame at a fixed help entry for this window, so the help
            // content is ready before Init is called.
            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, configNameSpace.configHA.title, 1003L);
            #endregion
        }

        /// <summary>
        /// When opening, you need to send us the PipeManager to bind with
        /// </summary>
        /// <param name="pm"></param>
        public void Init(PipeManager pm)
        {
            // The whole window binds to the manager first, and the two assignments below then
            // narrow controlGrid and mainTabControl to the manager's sub-objects.
            DataContext = viewModel = pm;

            // The manager needs the window's mainView element before EnsureLabelManager and any
            // later draw call can use it.
            viewModel.mainView = mainView;
            viewModel.EnsureLabelManager();

            Icon = res.imageSourceIcon("viking1");

            controlGrid.DataContext = viewModel.draw_options;
            mainTabControl.DataContext = viewModel.pgo;

            btnCreate.Click += BtnCreate_Click;
            btnCollapse.Click += BtnCollapse_Click;

            // The order matters: localize already calls bindLocalizedCbx, which reads
            // viewModel.draw_options, so viewModel must be assigned before this point. bindCbx
            // then fills every combo box and reapplies the localized lists at its end.
            localize();
            eventsOn();
            bindCbx();
        }

        private void BtnCollapse_Click(object sender, RoutedEventArgs e)
        {
            // The button text names what the next click will do: collapsing the options shows
            // "Expand Options", and expanding them shows "Collapse Options".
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

        public void BtnCreate_Click(object? sender, RoutedEventArgs e)
        {
            // The handler is detached and the window disabled so that a second click cannot start
            // another table build while the first is still running.
            btnCreate.Click -= BtnCreate_Click;
            IsEnabled = false;
            res.waitCursor();

            // Invoke at ContextIdle runs only after the dispatcher has processed pending
            // higher-priority work, such as layout and render. This gives the swap from button to
            // progress bar a chance to appear before createPipeTable blocks the UI thread.
            Dispatcher.Invoke(() => {
                btnCreate.Visibility = Visibility.Collapsed;
                progressBar.Visibility = Visibility.Visible;
            }, DispatcherPriority.ContextIdle);

            Dispatcher.Invoke(() => {
                btnCreate.Visibility = Visibility.Collapsed;
                progressBar.Visibility = Visibility.Visible;
            }, DispatcherPriority.ContextIdle);

            // Builds the pipe table from the current options. Close then raises Closed, and that
            // handler empties and disposes this same manager.
            viewModel.createPipeTable();

            res.normalCursor(false);
            Close();
        }

        /// <summary>
        /// Maps each schedule name to its gid, so a combo box can show the name and select by gid.
        /// If two rows share a name, the later row overwrites the earlier one. A non-string name or
        /// gid field makes the cast throw.
        /// </summary>
        Dictionary<string, string> getSchedules()
        {
            Dictionary<string, string> items = new();
            foreach (DataRow dataRow in vCalcData.table.components.LoadPipeSchedules().Rows)
            {
                items[(string)dataRow["name"]] = (string)dataRow["gid"];
            }
            return items;
        }

        /// <summary>
        /// Maps a display label to a size_id for one schedule gid. The label follows the current
        /// unit system: metric_desc "25" becomes "25 mm" and imperial_desc "1" becomes 1 followed
        /// by a double quote. Rows with the same label collapse into one entry, and the last row
        /// read wins.
        /// </summary>
        public Dictionary<string, long> getPipeSizes(string gid)
        {
            Dictionary<string, long> items = new();
            foreach (DataRow dataRow in vCalcData.table.sizes.readForPopup(gid).Table.Rows)
            {
                string desc = isMetric ? (string)dataRow["metric_desc"] + " mm" : (string)dataRow["imperial_desc"] + "\"";
                items[desc] = (long)dataRow["size_id"];
            }
            return items;
        }

        /// <summary>
        /// Every diameter combo box is resolved by its Name to a pair of properties on pgo: one
        /// holds the schedule gid and the other holds the chosen size_id. A name not listed here
        /// leaves gid empty and size_id zero.
        /// </summary>
        public void bindPipeSizes(ComboBox cbx)
        {
            string gid = "";
            long size_id = 0;
            if (cbx.Name == "cbxUndergroundDiameter")
            {
                gid = viewModel.pgo.UndergroundSchGID;
                size_id = viewModel.pgo.UndergroundSizeId;
            }
            else if (cbx.Name == "cbxMainDiameter")
            {
                gid = viewModel.pgo.MainSchGID;
                size_id = viewModel.pgo.MainSizeId;
            }
            else if (cbx.Name == "cbxRiserDiameter")
            {
                gid = viewModel.pgo.RiserSchGID;
                size_id = viewModel.pgo.RiserSizeId;
            }
            else if (cbx.Name == "cbxBranchDiameter")
            {
                gid = viewModel.pgo.BranchSchGID;
                size_id = viewModel.pgo.BranchSizeId;
            }
            else if (cbx.Name == "cbxSprigDropDiameter")
            {
                gid = viewModel.pgo.SprigDropSchGID;
                size_id = viewModel.pgo.SprigDropSizeId;
            }
            else if (cbx.Name == "cbxRiserNippleDiameter")
            {
                gid = viewModel.pgo.RiserNippleSchGID;
                size_id = viewModel.pgo.RiserNippleSizeId;
            }

            var items = getPipeSizes(gid);
            // Keeps the stored size valid for the schedule. If the saved size_id is not among this
            // schedule's sizes, it is replaced by the first entry the dictionary enumerates. If
            // the schedule returns no sizes at all, the saved id is left as it was.
            if (!items.ContainsValue(size_id) && items.Count > 0)
            {
                if (cbx.Name == "cbxUndergroundDiameter")
                {
                    viewModel.pgo.UndergroundSizeId = items.First().Value;
                }
                else if (cbx.Name == "cbxMainDiameter")
                {
                    viewModel.pgo.MainSizeId = items.First().Value;
                }
                else if (cbx.Name == "cbxRiserDiameter")
                {
                    viewModel.pgo.RiserSizeId = items.First().Value;
                }
                else if (cbx.Name == "cbxBranchDiameter")
                {
                    viewModel.pgo.BranchSizeId = items.First().Value;
                }
                else if (cbx.Name == "cbxSprigDropDiameter")
                {
                    viewModel.pgo.SprigDropSizeId = items.First().Value;
                }
                else if (cbx.Name == "cbxRiserNippleDiameter")
                {
                    viewModel.pgo.RiserNippleSizeId = items.First().Value;
                }
            }

            // little dirty trick to force binding, changes don't register otherwise
            mainTabControl.DataContext = null;
            // The new list is attached while mainTabControl has no DataContext. When the context
            // is restored, the SelectedValue binding is evaluated again against these items.
            cbx.ItemsSource = items;
            mainTabControl.DataContext = viewModel.pgo;
        }

        /// <summary>
        /// Runs from Init and again after every unit-system change, so the size labels are re-read
        /// in mm or inches. Each schedule combo box gets its own dictionary from a separate
        /// getSchedules call.
        /// </summary>
        void bindCbx()
        {
            // The sizing grid shows the view of pgo's CollectionViewSource, so any sorting or
            // filtering set up on that source also applies in the grid.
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

            // Underground
            cbxUndergroundSchedule.ItemsSource = getSchedules();
            cbxUndergroundSchedule.DisplayMemberPath = "Key";
            cbxUndergroundSchedule.SelectedValuePath = "Value";
            // bindPipeSizes reads the schedule gid stored in pgo, not the schedule combo box, so
            // the diameter list matches the saved schedule.
            bindPipeSizes(cbxUndergroundDiameter);
            cbxUndergroundDiameter.DisplayMemberPath = "Key";
            cbxUndergroundDiameter.SelectedValuePath = "Value";

            // Main
            cbxMainSchedule.ItemsSource = getSchedules();
            cbxMainSchedule.DisplayMemberPath = "Key";
            cbxMainSchedule.SelectedValuePath = "Value";
            bindPipeSizes(cbxMainDiameter);
            cbxMainDiameter.DisplayMemberPath = "Key";
            cbxMainDiameter.SelectedValuePath = "Value";

            // Riser
            cbxRiserSchedule.ItemsSource = getSchedules();
            cbxRiserSchedule.DisplayMemberPath = "Key";
            cbxRiserSchedule.SelectedValuePath = "Value";
            bindPipeSizes(cbxRiserDiameter);
            cbxRiserDiameter.DisplayMemberPath = "Key";
            cbxRiserDiameter.SelectedValuePath = "Value";

            // Branch
            cbxBranchSchedule.ItemsSource = getSchedules();
            cbxBranchSchedule.DisplayMemberPath = "Key";
            cbxBranchSchedule.SelectedValuePath = "Value";
            bindPipeSizes(cbxBranchDiameter);
            cbxBranchDiameter.DisplayMemberPath = "Key";
            cbxBranchDiameter.SelectedValuePath = "Value";

            // RiserNipple
            cbxRiserNippleSchedule.ItemsSource = getSchedules();
            cbxRiserNippleSchedule.DisplayMemberPath = "Key";
            cbxRiserNippleSchedule.SelectedValuePath = "Value";
            bindPipeSizes(cbxRiserNippleDiameter);
            cbxRiserNippleDiameter.DisplayMemberPath = "Key";
            cbxRiserNippleDiameter.SelectedValuePath = "Value";

            // SprigDrop
            cbxSprigDropSchedule.ItemsSource = getSchedules();
            cbxSprigDropSchedule.DisplayMemberPath = "Key";
            cbxSprigDropSchedule.SelectedValuePath = "Value";
            bindPipeSizes(cbxSprigDropDiameter);
            cbxSprigDropDiameter.DisplayMemberPath = "Key";
            cbxSprigDropDiameter.SelectedValuePath = "Value";

            cbxSlope.ItemsSource = viewModel.draw_options.getYesNo();
            cbxSlope.DisplayMemberPath = "Key";
            cbxSlope.SelectedValuePath = "Value";

            cbxLastRN.ItemsSource = PipeGeneratorOptions.dLastRiserNipple;
            cbxLastRN.DisplayMemberPath = "Key";
            cbxLastRN.SelectedValuePath = "Value";

            cbxShowNodes.ItemsSource = viewModel.draw_options.getYesNo();
            cbxShowNodes.DisplayMemberPath = "Key";
            cbxShowNodes.SelectedValuePath = "Value";

            // The font-size list gets no DisplayMemberPath or SelectedValuePath here, unlike the
            // other combo boxes.
            cbxFontSize.ItemsSource = viewModel.draw_options.dFontSize;

            // The design-area factors are the one option list that bindLocalizedCbx does not
            // replace, so their keys are shown untranslated.
            cbxDesignAreaFactor.ItemsSource = PipeGeneratorOptions.dDesignAreaFactor;
            cbxDesignAreaFactor.DisplayMemberPath = "Key";
            cbxDesignAreaFactor.SelectedValuePath = "Value";

            // This replaces the ItemsSource set above for the layout, main-location, sizing,
            // slope, last-riser-nipple and show-nodes combo boxes with translated copies. Their
            // DisplayMemberPath and SelectedValuePath settings stay as they are.
            bindLocalizedCbx();
        }

        /// <summary>
        /// Copies the pairs, passing each key through res.Str while keeping the value, so the
        /// selected values stay the same in every language. ToDictionary throws ArgumentException
        /// if two keys translate to the same string.
        /// </summary>
        private static Dictionary<string, T> localized<T>(IEnumerable<KeyValuePair<string, T>> items)
        {
            return items.ToDictionary(item => res.Str(item.Key), item => item.Value);
        }

        /// <summary>
        /// Also called from localize, so a language change rebuilds these six lists with the new
        /// text.
        /// </summary>
        void bindLocalizedCbx()
        {
            cbxLayoutType.ItemsSource = localized(PipeGeneratorOptions.dLayout);
            cbxMainLocation.ItemsSource = localized(PipeGeneratorOptions.dMainLocation);
            cbxSizingType.ItemsSource = localized(PipeGeneratorOptions.dSizeMethod);
            cbxSlope.ItemsSource = localized(viewModel.draw_options.getYesNo());
            cbxLastRN.ItemsSource = localized(PipeGeneratorOptions.dLastRiserNipple);
            cbxShowNodes.ItemsSource = localized(viewModel.draw_options.getYesNo());
        }

        void eventsOn()
        {
            // Every subscription made here is removed in PipeGenerator3D_Closed, and a handler
            // added here must be removed there as well.
            res.localizationEvent += localize;
            Loaded += PipeGenerator3D_Loaded;
            vCalc.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            Closed += PipeGenerator3D_Closed;
            BelsaVia.ConvertMetricImperial.massSystemChangedEvent += PipeGenerator3D_massSystemChangedEvent;
        }

        /// <summary>
        /// A unit-system change affects labels, unit text, input-box visibility and the size
        /// descriptions, so both localize and bindCbx are run again.
        /// </summary>
        private void PipeGenerator3D_massSystemChangedEvent(long newMassSystem)
        {
            localize();
            bindCbx();
            // Forces the pressure box to re-read its bound source value after the unit system
            // changes. The null check covers the case where the box has no Text binding.
            BindingExpression be = impPressure.GetBindingExpression(TextBox.TextProperty);
            be?.UpdateTarget();
        }

        private void PipeGenerator3D_Closed(object? sender, EventArgs e)
        {
            // The window disposes the manager it was given in Init, so that manager cannot be
            // reused after this window closes.
            viewModel.empty(false);
            viewModel.Dispose();

            // Removing these handlers stops a closed window from still reacting to language,
            // project and unit-system events.
            res.localizationEvent -= localize;
            Loaded -= PipeGenerator3D_Loaded;
            vCalc.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            Closed -= PipeGenerator3D_Closed;
            BelsaVia.ConvertMetricImperial.massSystemChangedEvent -= PipeGenerator3D_massSystemChangedEvent;
        }
        #endregion

        #region Events
        /// <summary>
        /// When the project file changes
        /// </summary>
        /// <param name="bInitial"></param>
        /// <param name="bNewProject"></param>
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action) { }

        #endregion

        #region Rendering
        /// <summary>
        /// Drawing waits for Loaded, so that the mainView element passed to the manager in Init is
        /// part of the loaded window when the spotlight is set up and the scene is drawn.
        /// </summary>
        private void PipeGenerator3D_Loaded(object? sender, RoutedEventArgs e)
        {
            viewModel.setupSpotlight();
            init_rendering();
        }

        private void init_rendering()
        {
            // HasInit is set before draw, and it is set only here in this window's code.
            viewModel.HasInit = true;
            viewModel.draw();
        }
        #endregion

        #region Localization
        /// <summary>
        /// Sets every caption, unit label and input-box visibility for the current language and
        /// unit system. It also runs as the handler for language changes. The name argument is not
        /// read.
        /// </summary>
        public void localize(string name = "")
        {
            Title = res.Str("Pipe Generator");
            // This is worked out from the current panel state, so a language change cannot swap
            // the collapse button's meaning.
            btnCollapse.Content = tabControlFrame.Visibility == Visibility.Visible ? res.Str("Collapse Options") : res.Str("Expand Options");

            //Layout
            txtLayout.Text = res.Str("Layout");
            lblLayoutType.Text = res.Str("Layout Type");

            // Underground
            lblUndergroundBold.Text = res.Str("Underground");
            lblndergroundLength.Text = res.Str("Length");
            lblUndergroundElevation.Text = res.Str("Elevation");
            lblUndergroundSchedule.Text = res.Str("Pipe Schedule");
            lblUndergroundDiameter.Text = res.Str("Pipe Diameter");

            // Riser
            lblRiserBold.Text = res.Str("Riser");
            lblRiserElevation.Text = res.Str("Start Elevation");
            lblRiserSchedule.Text = res.Str("Pipe Schedule");
            lblRiserDiameter.Text = res.Str("Pipe Diameter");

            // Main
            lblMainBold.Text = res.Str("Main");
            lblMainElevation.Text = res.Str("Elevation");
            lblMainSchedule.Text = res.Str("Pipe Schedule");
            lblMainDiameter.Text = res.Str("Pipe Diameter");
            lblMainLocation.Text = res.Str("Main Location");

            // Branch
            lblBranchBold.Text = res.Str("Branch");
            lblBranchElevation.Text = res.Str("Elevation");
            lblBranchSchedule.Text = res.Str("Pipe Schedule");
            lblBranchDiameter.Text = res.Str("Pipe Diameter");

            lblSprinklerElevation.Text = res.Str("Sprinkler Elevation");

            // Riser Nipple
            lblRiserNipple.Text = res.Str("Riser Nipples");
            lblRiserNippleSchedule.Text = res.Str("Pipe Schedule");
            lblRiserNippleDiameter.Text = res.Str("Pipe Diameter");

            // Sprig / Drop
            lblSprigDrop.Text = res.Str("Sprig / Drop");
            lblSprigDropSchedule.Text = res.Str("Pipe Schedule");
            lblSprigDropDiameter.Text = res.Str("Pipe Diameter");

            // Spacing
            lblSpacingBold.Text = res.Str("Spacing");
            lblBranchSpacing.Text = res.Str("Branch Spacing");
            lblNumberBranch.Text = res.Str("# of BL");
            lblSprinklerSpacing.Text = res.Str("Sprinkler Spacing");
            lblNumberSprinkler.Text = res.Str("# of Sprinklers per BL");

            // Fine Tuning
            lblFineTuning.Text = res.Str("Fine Tuning");
            lblSpkOutrigger.Text = res.Str("# Sprinklers on Outriggers");
            lblLastRN.Text = res.Str("Last Riser Nipple Type");

            //Sloping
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

            // Underground
            undergroundLengthUnits.Text = strFeet;
            undergroundElevationUnits.Text = strFeet;

            // Riser
            riserElevationUnits.Text = strFeet;

            // Main
            mainElevationUnits.Text = strFeet;

            // Branch
            branchSpacingUnits.Text = strFeet;
            coverageAreaUnits.Text = strFeet2;
            densityUnits.Text = strGpmFt2;
            branchElevationUnits.Text = strFeet;
            sprinklerElevationUnits.Text = strFeet;
            sprinklerSpacingUnits.Text = strFeet;

            pressureUnits.Text = strPsi;

            //Sizing
            txtSizing.Text = res.Str("Sizing");
            lblSizingType.Text = res.Str("Branch Sizing Method");
            numSpkColumn.Header = res.Str("Number of Sprinklers");
            pipeDiameterColumn.Header = res.Str("Pipe Diameter");

            // Design Area
            txtTabDesignArea.Text = res.Str("Design Area");
            lblDesignArea.Text = res.Str("Design Area");
            lblCoverageArea.Text = res.Str("Coverage Area");
            lblDensity.Text = res.Str("Density");
            lblKFactor.Text = res.Str("K Factor");
            lblPressure.Text = res.Str("Min Pressure");

            // Main Parameters
            btnCreate.Content = res.Str("Create Pipe Table");
            lblWarning.Text = res.Str("This will reset your pipe table!");
            lblDesignAreaFactor.Text = res.Str("Design Factor");
            txtGridWarning.Text = res.Str("For gridded systems we advise performing an auto peaking calculation after generation. We cannot guarantee the design area shown is the most remote.");

            // Params
            lblShowNodes.Text = res.Str("Label Nodes");
            lblFontSize.Text = res.Str("Label Size");
            lblLabelOffset.Text = res.Str("Label Offset");
            lblLabelOffsetZ.Text = res.Str("Label Z Offset");

            // The option lists are rebuilt here as well, so the combo-box text changes language
            // together with the labels.
            bindLocalizedCbx();

            // Slope fields show a rate made of two unit strings, such as inches per foot, while
            // length and elevation fields show a single length unit.
            gridSlopeCMSLUnits.Text = $"{strInch}/{strFeet}";
            gridSlopeFMELUnits.Text = $"{strFeet}";
            gridSlopeFMSLUnits.Text = $"{strInch}/{strFeet}";
            gridSlopeOBSLUnits.Text = $"{strInch}/{strFeet}";
            gridSlopeONBSLUnits.Text = $"{strInch}/{strFeet}";
            gridSlopeRNLUnits.Text = $"{strFeet}";
            gridSlopeSPKDUnits.Text = $"{strFeet}";
            loopSlopeLBSLUnits.Text = $"{strInch}/{strFeet}";
            loopSlopeLMSLUnits.Text = $"{strInch}/{strFeet}";
            loopSlopeNBRSLUnits.Text = $"{strInch}/{strFeet}";
            loopSlopeNLBSLUnits.Text = $"{strInch}/{strFeet}";
            loopSlopeRBSLUnits.Text = $"{strInch}/{strFeet}";
            loopSlopeRMSLUnits.Text = $"{strInch}/{strFeet}";
            loopSlopeRNLUnits.Text = $"{strFeet}";
            loopSlopeSPKDUnits.Text = $"{strFeet}";
            treeSlopeMSLUnits.Text = $"{strInch}/{strFeet}";
            treeSlopeBSLUnits.Text = $"{strInch}/{strFeet}";
            treeSlopeNBSLUnits.Text = $"{strInch}/{strFeet}";
            treeSlopeRNLUnits.Text = $"{strFeet}";
            treeSlopeSPKDUnits.Text = $"{strFeet}";


            // Each value has two text boxes, one imperial and one metric, and this pairing decides
            // which of the two is visible.
            setInputFormat(impCoverageArea, impCoverageAreaMetric);

            setInputFormat(inpUndergroundLength, inpUndergroundLengthMetric);
            setInputFormat(inpUndergroundElevation, inpUndergroundElevationMetric);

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
        /// Visibility is set from isMetric and isImperial separately. If both are false, both boxes
        /// are hidden, and if both are true, both are shown.
        /// </summary>
        private void setInputFormat(TextBox imperial, TextBox metric)
        {
            metric.Visibility = isMetric ? Visibility.Visible : Visibility.Collapsed;
            imperial.Visibility = isImperial ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion
    }
}
