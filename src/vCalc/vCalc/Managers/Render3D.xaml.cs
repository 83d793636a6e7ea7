/*
 * Shows the pipe network in a 3D viewport through a DrawManager view model, and lets the user edit
 * one selected pipe or node, bulk-edit many pipes, or pick nodes for a new design area. The
 * constructor points the detail, node, bulk and design area grids at objects owned by the view
 * model, fills the combo boxes, attaches mouse bindings and subscribes to application-wide static
 * events; Render3D_Closed undoes each of those subscriptions and disposes the view model. The
 * multiPick field is the shared state that decides which mouse bindings sit on the viewport, which
 * tab is visible and how HandleSelectionVisualsEvent routes picked visuals. Application events
 * about pipes, sprinklers, design areas, calculation state and unit system end in either a full
 * redraw or a results-only refresh. During a results refresh, the skipPipeFinishedReadingRedraw
 * flag keeps a pipe-finished-reading event from also starting a full redraw.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using BelsaVia;

using vCalc.Calculations;
using vCalc.Dialogs;
using vCalc.helpers;
using vCalc.tabs;

using vCalcData;

using HelixToolkit.Wpf;
using ControlLib;

using DalsaVia;

using ZenbeRel;


namespace vCalc.Managers {
    /// <summary>
    /// Interaction logic for Render3D.xaml
    /// </summary>
    public partial class Render3D : Window {

        /// <summary>
        /// Created once in the constructor and also set as the window DataContext. Its selection,
        /// bms and bmns members back the single-edit, bulk-edit and design area grids, so every
        /// grid rebind in this class reads from it.
        /// </summary>
        readonly DrawManager viewModel;

        /// <summary>
        /// Current pick mode; the code here uses SINGLE, MULTIPIPE and MULTINODE. In SINGLE only
        /// singlePointBinding is attached to mainView; in the other modes recBinding and
        /// pointBinding are attached instead. Every place that changes this field must keep the
        /// bindings in step.
        /// </summary>
        private ModelSelectionMode multiPick = ModelSelectionMode.SINGLE;
        /// <summary>
        /// recBinding, pointBinding and singlePointBinding are created once in bindBulkEdit and
        /// then only added to or removed from mainView.InputBindings. Remove only works because the
        /// same instances are reused each time.
        /// </summary>
        private MouseBinding recBinding;
        private MouseBinding pointBinding;
        private MouseBinding singlePointBinding;
        /// <summary>
        /// True only while refreshResultsInView runs. Pipes_pipeFinishedReadingEvent then returns
        /// at once, so a refresh of results alone does not also trigger a full redraw.
        /// </summary>
        private bool skipPipeFinishedReadingRedraw;

        /// <summary>
        /// When true, DesignAreas_designAreaChanged ignores the event completely, so neither the
        /// message area nor the drawing is updated. Nothing in this class sets it; it is public so
        /// other code can suppress those updates for a while.
        /// </summary>
        public bool skipDAChanged = false;

        #region INITS

        public Render3D() {
            InitializeComponent();
            // The same DrawManager instance becomes both the window DataContext and the viewModel
            // field, and it receives this window.
            DataContext = viewModel = new DrawManager(this);
            Icon = res.imageSourceIcon("viking1");

            //This is kind of dangerous. If the control is ever re-created, this will not be true still...
            detailGrid.DataContext = viewModel.selection.selected_pipe_data;
            // The grid contexts are object references read once here. updateSelectionBind and the
            // bind*PipeSizes methods later null them and set them again, so the bindings pick up
            // replaced data.
            controlGrid.DataContext = viewModel.proxy_options;
            nodeGrid.DataContext = viewModel.selection.selected_node_data;
            bulkGrid.DataContext = viewModel.bms;
            daGrid.DataContext = viewModel.bmns;
            // localize runs before bindCbx. Its call to bindLocalizedCbx fills sources early, and
            // bindCbx then sets the display and value paths and localizes the sources once more,
            // so the final lists are translated.
            localize();
            eventsOn();
            bindCbx();
            // bindBulkEdit must run before the InputBindings.Add below and before any call to
            // localizeMultiPick, or the binding fields are still null.
            bindBulkEdit();
            updateEnabledInputs();

            // The window starts in SINGLE mode, so only the plain-click point binding is attached.
            mainView.InputBindings.Add(singlePointBinding);

            // The results page is loaded into resultFrame from a path relative to the running
            // application.
            resultFrame.Source = new System.Uri("../../frames/frame09 Results.xaml", UriKind.Relative);


            FrameUtils.setVideoFrame(frameHelpVideo, configNameSpace.configHA.title, 1002);
        }

        /// <summary>
        /// recBinding and singlePointBinding both react to a plain left click and differ only in
        /// the command they run, so the code never attaches them at the same time. pointBinding
        /// needs Ctrl held, which lets single pipes be added to a rectangle-based bulk selection.
        /// </summary>
        private void bindBulkEdit() {
            recBinding = new MouseBinding(viewModel.bms.RectangleSelectionCommand, new MouseGesture(MouseAction.LeftClick));
            pointBinding = new MouseBinding(viewModel.bms.PointSelectionCommand, new MouseGesture(MouseAction.LeftClick, ModifierKeys.Control));
            singlePointBinding = new MouseBinding(viewModel.bms.PointSelectionCommand, new MouseGesture(MouseAction.LeftClick));
        }

        /// <summary>
        /// Maps each schedule name to its gid for the schedule combo boxes. If two rows share a
        /// name, the later row overwrites the earlier one. bindCbx calls this three times, so each
        /// combo box gets its own dictionary.
        /// </summary>
        private Dictionary<string, string> getSchedules() {
            Dictionary<string, string> lstSchedules = new Dictionary<string, string>();
            foreach (DataRow row in table.components.LoadPipeSchedules().Rows) {
                lstSchedules[(string)row["name"]] = (string)row["gid"];
            }
            return lstSchedules;
        }

        /// <summary>
        /// Builds the size list for one schedule gid, keyed by the text the user sees in the
        /// current unit system and valued by size_id. For example, a metric_desc of "25" gives the
        /// key "25 mm", and an imperial_desc of "1" gives 1 followed by an inch mark. Rows with the
        /// same description collapse into one entry. The (long) cast unboxes, so size_id must be
        /// stored as a 64-bit integer.
        /// </summary>
        private Dictionary<string, long> getPipeSizes(string gid) {
            Dictionary<string, long> pipeSizes = new Dictionary<string, long>();
            foreach (DataRow row in table.sizes.readForPopup(gid).Table.Rows) {
                string key;
                if (ConvertMetricImperial.isMetric) {
                    key = (string)row["metric_desc"] + " mm";
                }
                else {
                    key = (string)row["imperial_desc"] + "\"";
                }
                pipeSizes[key] = (long)row["size_id"];
            }
            return pipeSizes;
        }

        /// <summary>
        /// Nulling the grid context while ItemsSource is swapped detaches the bound selected value.
        /// Restoring the context makes the combo box read the pipe's size again against the new
        /// list. Unlike the node and bulk variants, this one leaves SizeId unchanged when the size
        /// is missing from the list.
        /// </summary>
        private void bindSelectedPipeSizes() {
            var lstPipeSizes = getPipeSizes(viewModel.selection.selected_pipe_data.ScheduleGID);
            detailGrid.DataContext = null;
            cbxPipeSize.ItemsSource = lstPipeSizes;
            detailGrid.DataContext = viewModel.selection.selected_pipe_data;
        }

        /// <summary>
        /// Reloads the sizes for the schedule chosen for a new pipe. If the current SizeId is not
        /// in that schedule, it falls back to the first size, so the combo box never shows a value
        /// that is not listed. First() throws if the schedule has no sizes.
        /// </summary>
        public void bindNewSelectedPipeSizes() {
            var lstPipeSizes = getPipeSizes(viewModel.selection.selected_node_data.ScheduleGID);
            nodeGrid.DataContext = null;
            cbxNewPipeSize.ItemsSource = lstPipeSizes;
            if (!lstPipeSizes.ContainsValue(viewModel.selection.selected_node_data.SizeId)) {
                viewModel.selection.selected_node_data.SizeId = lstPipeSizes.First().Value;
            }
            nodeGrid.DataContext = viewModel.selection.selected_node_data;
        }

        /// <summary>
        /// Same steps as bindNewSelectedPipeSizes, but for the bulk-edit settings held in bms.
        /// </summary>
        public void bindBulkSelectedPipeSizes() {
            var lstPipeSizes = getPipeSizes(viewModel.bms.ScheduleGID);
            bulkGrid.DataContext = null;
            cbxBulkPipeSize.ItemsSource = lstPipeSizes;
            if (!lstPipeSizes.ContainsValue(viewModel.bms.SizeId)) {
                viewModel.bms.SizeId = lstPipeSizes.First().Value;
            }
            bulkGrid.DataContext = viewModel.bms;
        }

        /// <summary>
        /// Each dictionary-backed combo box shows Key and stores Value. bindLocalizedCbx, called at
        /// the end, replaces the sources with translated keys and keeps these paths. The direction
        /// and font-size boxes get no paths set here.
        /// </summary>
        private void bindCbx() {
            cbxPipeDirection.ItemsSource = viewModel.selection.selected_pipe_data.dDirection;
            cbxDAMode.ItemsSource = viewModel.bmns.dPressureModes;
            cbxDAMode.DisplayMemberPath = "Key";
            cbxDAMode.SelectedValuePath = "Value";
            cbxPipeSchedule.ItemsSource = getSchedules();
            cbxPipeSchedule.DisplayMemberPath = "Key";
            cbxPipeSchedule.SelectedValuePath = "Value";
            cbxNewPipeSchedule.ItemsSource = getSchedules();
            cbxNewPipeSchedule.DisplayMemberPath = "Key";
            cbxNewPipeSchedule.SelectedValuePath = "Value";
            cbxBulkPipeSchedule.ItemsSource = getSchedules();
            cbxBulkPipeSchedule.DisplayMemberPath = "Key";
            cbxBulkPipeSchedule.SelectedValuePath = "Value";
            cbxFollowNodes.ItemsSource = DrawOptions.getYesNo();
            cbxFollowNodes.DisplayMemberPath = "Key";
            cbxFollowNodes.SelectedValuePath = "Value";
            cbxShowNodes.ItemsSource = DrawOptions.dNodeLabels;
            cbxShowNodes.DisplayMemberPath = "Key";
            cbxShowNodes.SelectedValuePath = "Value";
            cbxShowPipeFlow.ItemsSource = DrawOptions.getYesNo();
            cbxShowPipeFlow.DisplayMemberPath = "Key";
            cbxShowPipeFlow.SelectedValuePath = "Value";
            cbxShowPipeVelocity.ItemsSource = DrawOptions.getYesNo();
            cbxShowPipeVelocity.DisplayMemberPath = "Key";
            cbxShowPipeVelocity.SelectedValuePath = "Value";
            cbxShowPressure.ItemsSource = DrawOptions.getYesNo();
            cbxShowPressure.DisplayMemberPath = "Key";
            cbxShowPressure.SelectedValuePath = "Value";
            cbxShowPipeNoFlow.ItemsSource = DrawOptions.getYesNo();
            cbxShowPipeNoFlow.DisplayMemberPath = "Key";
            cbxShowPipeNoFlow.SelectedValuePath = "Value";
            cbxShowPipeDiameter.ItemsSource = DrawOptions.getYesNo();
            cbxShowPipeDiameter.DisplayMemberPath = "Key";
            cbxShowPipeDiameter.SelectedValuePath = "Value";
            cbxShowPipeLength.ItemsSource = DrawOptions.getYesNo();
            cbxShowPipeLength.DisplayMemberPath = "Key";
            cbxShowPipeLength.SelectedValuePath = "Value";
            cbxLabelPipes.ItemsSource = DrawOptions.getYesNo();
            cbxLabelPipes.DisplayMemberPath = "Key";
            cbxLabelPipes.SelectedValuePath = "Value";
            cbxShowGeometry.ItemsSource = DrawOptions.getYesNo();
            cbxShowGeometry.DisplayMemberPath = "Key";
            cbxShowGeometry.SelectedValuePath = "Value";
            cbxShowWalls.ItemsSource = DrawOptions.getYesNo();
            cbxShowWalls.DisplayMemberPath = "Key";
            cbxShowWalls.SelectedValuePath = "Value";
            cbxShowCeilings.ItemsSource = DrawOptions.getYesNo();
            cbxShowCeilings.DisplayMemberPath = "Key";
            cbxShowCeilings.SelectedValuePath = "Value";
            cbxShowRoofs.ItemsSource = DrawOptions.getYesNo();
            cbxShowRoofs.DisplayMemberPath = "Key";
            cbxShowRoofs.SelectedValuePath = "Value";
            cbxShowFloors.ItemsSource = DrawOptions.getYesNo();
            cbxShowFloors.DisplayMemberPath = "Key";
            cbxShowFloors.SelectedValuePath = "Value";
            cbxShowWindows.ItemsSource = DrawOptions.getYesNo();
            cbxShowWindows.DisplayMemberPath = "Key";
            cbxShowWindows.SelectedValuePath = "Value";
            cbxHideNoFlow.ItemsSource = DrawOptions.getYesNo();
            cbxHideNoFlow.DisplayMemberPath = "Key";
            cbxHideNoFlow.SelectedValuePath = "Value";
            cbxFontSize.ItemsSource = DrawOptions.dFontSize;
            cbxWallColor.ItemsSource = DrawOptions.getColors();
            cbxWallColor.DisplayMemberPath = "Key";
            cbxWallColor.SelectedValuePath = "Value";
            cbxRoofColor.ItemsSource = DrawOptions.getColors();
            cbxRoofColor.DisplayMemberPath = "Key";
            cbxRoofColor.SelectedValuePath = "Value";
            cbxFloorColor.ItemsSource = DrawOptions.getColors();
            cbxFloorColor.DisplayMemberPath = "Key";
            cbxFloorColor.SelectedValuePath = "Value";
            cbxCeilingColor.ItemsSource = DrawOptions.getColors();
            cbxCeilingColor.DisplayMemberPath = "Key";
            cbxCeilingColor.SelectedValuePath = "Value";
            cbxWindowColor.ItemsSource = DrawOptions.getColors();
            cbxWindowColor.DisplayMemberPath = "Key";
            cbxWindowColor.SelectedValuePath = "Value";
            cbxPipeColor.ItemsSource = DrawOptions.getColors();
            cbxPipeColor.DisplayMemberPath = "Key";
            cbxPipeColor.SelectedValuePath = "Value";
            cbxNoFlowPipeColor.ItemsSource = DrawOptions.getColors();
            cbxNoFlowPipeColor.DisplayMemberPath = "Key";
            cbxNoFlowPipeColor.SelectedValuePath = "Value";
            cbxThresholdColor.ItemsSource = DrawOptions.getColors();
            cbxThresholdColor.DisplayMemberPath = "Key";
            cbxThresholdColor.SelectedValuePath = "Value";
            cbxPipeColorMethod.ItemsSource = DrawOptions.dPipeColorMethod;
            cbxPipeColorMethod.DisplayMemberPath = "Key";
            cbxPipeColorMethod.SelectedValuePath = "Value";
            cbxNewPipeDirection.ItemsSource = viewModel.selection.selected_node_data.dDirection;
            cbxBulkPipeDirection.ItemsSource = viewModel.bms.dDirection;

            // Pipe sizes depend on the selected schedules, so they are bound after the schedule
            // boxes have their sources.
            bindPipeSizes();
            bindLocalizedCbx();
        }

        /// <summary>
        /// Translates every key with res.Str and keeps the value. ToDictionary throws if two keys
        /// translate to the same text, for example if two colours share one translation.
        /// </summary>
        private static Dictionary<string, T> localized<T>(IEnumerable<KeyValuePair<string, T>> items) {
            return items.ToDictionary(item => res.Str(item.Key), item => item.Value);
        }

        /// <summary>
        /// Called from bindCbx and on each localize, so the displayed texts follow the current
        /// language while the stored values stay the same.
        /// </summary>
        private void bindLocalizedCbx() {
            cbxDAMode.ItemsSource = localized(viewModel.bmns.dPressureModes);
            cbxFollowNodes.ItemsSource = localized(DrawOptions.getYesNo());
            cbxShowPipeFlow.ItemsSource = localized(DrawOptions.getYesNo());
            cbxShowPipeVelocity.ItemsSource = localized(DrawOptions.getYesNo());
            cbxShowPressure.ItemsSource = localized(DrawOptions.getYesNo());
            cbxShowPipeNoFlow.ItemsSource = localized(DrawOptions.getYesNo());
            cbxShowPipeDiameter.ItemsSource = localized(DrawOptions.getYesNo());
            cbxShowPipeLength.ItemsSource = localized(DrawOptions.getYesNo());
            cbxLabelPipes.ItemsSource = localized(DrawOptions.getYesNo());
            cbxShowGeometry.ItemsSource = localized(DrawOptions.getYesNo());
            cbxShowWalls.ItemsSource = localized(DrawOptions.getYesNo());
            cbxShowCeilings.ItemsSource = localized(DrawOptions.getYesNo());
            cbxShowRoofs.ItemsSource = localized(DrawOptions.getYesNo());
            cbxShowFloors.ItemsSource = localized(DrawOptions.getYesNo());
            cbxShowWindows.ItemsSource = localized(DrawOptions.getYesNo());
            cbxHideNoFlow.ItemsSource = localized(DrawOptions.getYesNo());
            cbxShowNodes.ItemsSource = localized(DrawOptions.dNodeLabels);
            cbxWallColor.ItemsSource = localized(DrawOptions.getColors());
            cbxRoofColor.ItemsSource = localized(DrawOptions.getColors());
            cbxFloorColor.ItemsSource = localized(DrawOptions.getColors());
            cbxCeilingColor.ItemsSource = localized(DrawOptions.getColors());
            cbxWindowColor.ItemsSource = localized(DrawOptions.getColors());
            cbxPipeColor.ItemsSource = localized(DrawOptions.getColors());
            cbxNoFlowPipeColor.ItemsSource = localized(DrawOptions.getColors());
            cbxThresholdColor.ItemsSource = localized(DrawOptions.getColors());
            cbxPipeColorMethod.ItemsSource = localized(DrawOptions.dPipeColorMethod);

            // The selection mode enum values are shown under their translated names, and the enum
            // value itself is kept as the selected value.
            var selectionModes = viewModel.bms.SelectionModes.ToDictionary(
                mode => res.Str(mode.ToString()), mode => mode);
            cbxBulkType.ItemsSource = selectionModes;
            cbxBulkType.DisplayMemberPath = "Key";
            cbxBulkType.SelectedValuePath = "Value";

            cbxDABulkType.ItemsSource = viewModel.bmns.SelectionModes.ToDictionary(
                mode => res.Str(mode.ToString()), mode => mode);
            cbxDABulkType.DisplayMemberPath = "Key";
            cbxDABulkType.SelectedValuePath = "Value";
        }

        /// <summary>
        /// Runs at startup and after a unit system change, because the size keys contain "mm" or
        /// inches depending on isMetric.
        /// </summary>
        private void bindPipeSizes() {
            bindSelectedPipeSizes();
            cbxPipeSize.DisplayMemberPath = "Key";
            cbxPipeSize.SelectedValuePath = "Value";

            bindNewSelectedPipeSizes();
            cbxNewPipeSize.DisplayMemberPath = "Key";
            cbxNewPipeSize.SelectedValuePath = "Value";

            bindBulkSelectedPipeSizes();
            cbxBulkPipeSize.DisplayMemberPath = "Key";
            cbxBulkPipeSize.SelectedValuePath = "Value";
        }

        /// <summary>
        /// Most handlers here are attached to static events, which keep this window reachable until
        /// they are removed. Render3D_Closed removes each subscription made here.
        /// </summary>
        private void eventsOn() {
            //Editor Events
            btnCreateNewPipe.Click += BtnCreateNewPipe_Click;
            btnDeletePipe.Click += BtnDeletePipe_Click;

            //Options Events
            btnMultiSelect.Click += BtnMultiSelect_Click;
            btnRefresh.Click += BtnRefresh_Click;
            btnCollapse.Click += BtnCollapse_Click;
            btnScreenshot.Click += BtnScreenshot_Click;

            btnBulkReset.Click += BtnBulkReset_Click;
            btnBulkSetLength.Click += BtnBulkSetLength_Click;
            btnBulkDeletePipe.Click += BtnBulkDeletePipe_Click;
            btnBulkSetDirection.Click += BtnBulkSetDirection_Click;
            btnBulkSetSchedule.Click += BtnBulkSetSchedule_Click;
            btnBulkSetDiameter.Click += BtnBulkSetDiameter_Click;
            btnBulkNodeReset.Click += BtnBulkNodeReset_Click;
            btnDesignArea.Click += BtnDesignArea_Click;
            btnCancelDA.Click += BtnCancelDA_Click;
            btnCreateDA.Click += BtnCreateDA_Click;

            // Pipes and node-name events keep the drawing and selection in step with changes made
            // elsewhere in the application.
            Pipes.pipeFinishedReadingEvent += Pipes_pipeFinishedReadingEvent;
            Pipes.pipeZoomEvent += Pipes_pipeZoomEvent;
            NodeNames.bulkRenameEvent += NodeNames_bulkRenameEvent;
            NodeNames.nodeZoomEvent += NodeNames_nodeZoomEvent;
            // Zoom.elementZoomEvent shares the node handler, so any id it sends is looked up among
            // the nodes only.
            helpers.Zoom.elementZoomEvent += NodeNames_nodeZoomEvent;
            res.localizationEvent += localize;

            // Drawing waits for Loaded, so the viewport exists before DrawManager.draw runs.
            Loaded += Render3D_Loaded;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
            Pipes.pipeChangedEvent += Pipes_pipeChangedEvent;
            Sprinklers.sprinklersChanged += Sprinklers_sprinklersChanged;
            ConvertMetricImperial.massSystemChangedEvent += Render3D_massSystemChangedEvent;
            Closed += Render3D_Closed;

            hydraulicCalculation.calculationStateChangedEvent += HydraulicCalculation_calculationStateChangedEvent;
            Messages.messagesChanged += Messages_messagesChanged;

        }

        /// <summary>
        /// Node names changed in bulk only appear after a full redraw.
        /// </summary>
        private void NodeNames_bulkRenameEvent() {
            redraw();
        }

        /// <summary>
        /// Ids that are not drawn and nodes that are hidden are ignored. The mode is forced to
        /// SINGLE before selecting, because localizeMultiPick clears all selections; selecting
        /// first would lose the node.
        /// </summary>
        private void NodeNames_nodeZoomEvent(long id) {
            if (!viewModel.nodes.ContainsKey(id)) {
                return;
            }

            var node = viewModel.nodes[id];
            if (!node.Show) return;

            if (multiPick != ModelSelectionMode.SINGLE) {
                multiPick = ModelSelectionMode.SINGLE;
                localizeMultiPick();
            }
            viewModel.LookAtNode(node);
            viewModel.selection.selectNode(node);
            updateSelectionBind();
        }

        /// <summary>
        /// Same flow as the node zoom. pickSinglePipe is used so that the size list is rebound when
        /// the zoomed pipe has a different schedule.
        /// </summary>
        private void Pipes_pipeZoomEvent(long pipeID) {
            if (!viewModel.pipes.ContainsKey(pipeID)) {
                return;
            }

            var pipe = viewModel.pipes[pipeID];
            if (!pipe.Show) return;

            if (multiPick != ModelSelectionMode.SINGLE) {
                multiPick = ModelSelectionMode.SINGLE;
                localizeMultiPick();
            }

            viewModel.LookAtPipe(pipe);
            pickSinglePipe(pipe);
            updateSelectionBind();
        }

        /// <summary>
        /// localize updates the unit captions, bindPipeSizes rebuilds the size texts for the new
        /// system, and the pressure text box reads its bound value again so it shows in the new
        /// units.
        /// </summary>
        private void Render3D_massSystemChangedEvent(long newMassSystem) {
            localize();
            bindPipeSizes();
            impDAPressure.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        /// <summary>
        /// A full redraw happens only while appInfo.mainWindow.tab2 is loaded, and never while a
        /// results refresh is in progress.
        /// </summary>
        private void Pipes_pipeFinishedReadingEvent() {
            if (skipPipeFinishedReadingRedraw) {
                return;
            }
            if (appInfo.mainWindow.tab2.IsLoaded) {
                redraw();
            }
        }

        /// <summary>
        /// The finally block resets the flag even if refreshResults throws. Without it, every later
        /// finished-reading event would be ignored.
        /// </summary>
        private void refreshResultsInView() {
            skipPipeFinishedReadingRedraw = true;
            try {
                viewModel.refreshResults();
            }
            finally {
                skipPipeFinishedReadingRedraw = false;
            }
        }

        /// <summary>
        /// create reports success as a bool. On false, design area mode stays active so the user
        /// can correct the input.
        /// </summary>
        private void BtnCreateDA_Click(object sender, RoutedEventArgs e) {
            if (viewModel.bmns.create()) {
                endDACreation();
            }
        }

        private void BtnCancelDA_Click(object sender, RoutedEventArgs e) {
            endDACreation();
        }

        /// <summary>
        /// multiPick is MULTINODE while a design area is being made, so the previous mode is read
        /// from the multi-select button caption instead. The caption "Single Edit" means bulk pipe
        /// editing was active. In that case the rectangle and Ctrl-click bindings are already
        /// attached and stay, so only the tabs change. Otherwise the single-click binding is
        /// restored.
        /// </summary>
        private void endDACreation() {

            btnMultiSelect.Visibility = Visibility.Visible;

            if (btnMultiSelect.Content.ToString() != res.Str("Single Edit")) {
                tabBulk.Visibility = Visibility.Collapsed;
                tabSelected.Visibility = Visibility.Visible;
                tabSelected.IsSelected = true;
                multiPick = ModelSelectionMode.SINGLE;

                mainView.InputBindings.Remove(recBinding);
                mainView.InputBindings.Remove(pointBinding);
                mainView.InputBindings.Add(singlePointBinding);
            }
            else {
                tabBulk.Visibility = Visibility.Visible;
                tabSelected.Visibility = Visibility.Collapsed;
                tabBulk.IsSelected = true;
                multiPick = ModelSelectionMode.MULTIPIPE;
            }
            // Both exits hide the design area tab and drop the node selection, whether or not a
            // design area was created.
            tabDesignArea.Visibility = Visibility.Collapsed;
            viewModel.bmns.clearSelection();
        }

        /// <summary>
        /// Hides the multi-select button so the mode cannot be toggled during design area creation.
        /// The rectangle and Ctrl-click bindings are added only when coming from SINGLE, because
        /// MULTIPIPE already has them attached and adding them again would duplicate them.
        /// </summary>
        private void BtnDesignArea_Click(object sender, RoutedEventArgs e) {

            btnMultiSelect.Visibility = Visibility.Collapsed;
            tabBulk.Visibility = Visibility.Collapsed;
            tabSelected.Visibility = Visibility.Collapsed;
            tabDesignArea.Visibility = Visibility.Visible;
            tabDesignArea.IsSelected = true;

            if (multiPick == ModelSelectionMode.SINGLE) {
                mainView.InputBindings.Add(recBinding);
                mainView.InputBindings.Add(pointBinding);
                mainView.InputBindings.Remove(singlePointBinding);
            }

            multiPick = ModelSelectionMode.MULTINODE;
            // Any pipe selection, single or bulk, is dropped so that only nodes take part in the
            // design area.
            viewModel.bms.clearSelection();
            viewModel.selection.clearSelection();
        }

        private void BtnBulkNodeReset_Click(object sender, RoutedEventArgs e) {
            viewModel.bmns.clearSelection();
        }

        private void BtnBulkSetDiameter_Click(object sender, RoutedEventArgs e) {
            viewModel.bms.setBulkDiameter();
        }

        private void BtnBulkSetSchedule_Click(object sender, RoutedEventArgs e) {
            viewModel.bms.setBulkSchedule();
        }

        private void BtnBulkSetDirection_Click(object sender, RoutedEventArgs e) {
            viewModel.bms.setBulkDirection();
        }

        private void BtnBulkDeletePipe_Click(object sender, RoutedEventArgs e) {
            viewModel.bms.deleteBulk();
        }

        private void BtnBulkSetLength_Click(object sender, RoutedEventArgs e) {
            viewModel.bms.setBulkLength();
        }

        private void BtnBulkReset_Click(object sender, RoutedEventArgs e) {
            viewModel.bms.clearSelection();
        }

        /// <summary>
        /// Toggles between SINGLE and MULTIPIPE. Any mode other than SINGLE, including MULTINODE,
        /// goes to SINGLE, though the button is hidden while in MULTINODE.
        /// </summary>
        private void BtnMultiSelect_Click(object sender, RoutedEventArgs e) {
            if (multiPick == ModelSelectionMode.SINGLE) {
                multiPick = ModelSelectionMode.MULTIPIPE;
            }
            else {
                multiPick = ModelSelectionMode.SINGLE;
            }

            localizeMultiPick();
        }

        /// <summary>
        /// Applies multiPick to the viewport bindings, the button caption and the visible tab. Any
        /// mode other than MULTIPIPE gets the single-edit setup. Both pipe selections are cleared,
        /// so switching modes always starts from an empty selection.
        /// </summary>
        private void localizeMultiPick() {
            if (multiPick == ModelSelectionMode.MULTIPIPE) {
                mainView.InputBindings.Add(recBinding);
                mainView.InputBindings.Add(pointBinding);
                mainView.InputBindings.Remove(singlePointBinding);
                btnMultiSelect.Content = res.Str("Single Edit");
                tabSelected.Visibility = Visibility.Collapsed;
                tabBulk.Visibility = Visibility.Visible;
                tabBulk.IsSelected = true;
            }
            else {
                mainView.InputBindings.Remove(recBinding);
                mainView.InputBindings.Remove(pointBinding);
                mainView.InputBindings.Add(singlePointBinding);

                btnMultiSelect.Content = res.Str("Multi Edit");
                tabBulk.Visibility = Visibility.Collapsed;
                tabSelected.Visibility = Visibility.Visible;
                tabSelected.IsSelected = true;
            }
            viewModel.selection.clearSelection();
            viewModel.bms.clearSelection();
        }
        
        /// <summary>
        /// Sorts picked visuals by runtime type name, so only exact DrawPipe and DrawNode types
        /// match, not derived ones. In MULTIPIPE, each pipe goes to bms and nodes are ignored. In
        /// MULTINODE, pipes are skipped and each node goes to bmns. In SINGLE, the first pipe or
        /// node in the list is selected and the loop stops; for example, with a node A followed by
        /// a pipe B, node A is selected.
        /// </summary>
        public void HandleSelectionVisualsEvent(object sender, VisualsSelectedEventArgs args) {

            foreach (var c in args.SelectedVisuals) {
                if (c.GetType().Name == "DrawPipe") {
                    DrawPipe pipe = (DrawPipe)c;
                    if (multiPick == ModelSelectionMode.MULTIPIPE) {
                        viewModel.bms.selectPipe(pipe);
                        continue;
                    }
                    if (multiPick != ModelSelectionMode.SINGLE) continue;
                    pickSinglePipe(pipe);
                    break;
                }

                if (c.GetType().Name == "DrawNode") {
                    var node = (DrawNode)c;
                    if (multiPick == ModelSelectionMode.MULTINODE) {
                        viewModel.bmns.selectNode(node);
                    }
                    else if(multiPick == ModelSelectionMode.SINGLE) {
                        viewModel.selection.selectNode(node);
                        break;
                    }
                }
            }

            // After the loop, single mode rebinds the grids once, and the bulk modes get one
            // doneUpdating call for the whole batch instead of one per visual.
            if (multiPick == ModelSelectionMode.SINGLE) {
                updateSelectionBind();
            }
            else if (multiPick == ModelSelectionMode.MULTIPIPE) {
                viewModel.bms.doneUpdating();
            }
            else if (multiPick == ModelSelectionMode.MULTINODE) {
                viewModel.bmns.doneUpdating();
            }
        }

        /// <summary>
        /// The size list depends on the schedule, so it is rebuilt only when the newly selected
        /// pipe's ScheduleGID differs from the previous one. Moving between two pipes with the same
        /// schedule keeps the current list.
        /// </summary>
        private void pickSinglePipe(DrawPipe p) {
            var prevSizeGID = viewModel.selection.selected_pipe_data.ScheduleGID;
            viewModel.selection.selectPipe(p);
            if (viewModel.selection.selected_pipe_data.ScheduleGID != prevSizeGID) {
                bindSelectedPipeSizes();
            }
        }

        public void HandleSelectionModelsEvent(object sender, ModelsSelectedEventArgs args) {

        }

        /// <summary>
        /// When appInfo.mainWindow.tab2 is not loaded, a change in calculation state leads to a
        /// full redraw. When it is loaded, only the result values in the view are refreshed.
        /// </summary>
        private void HydraulicCalculation_calculationStateChangedEvent(eCalcStatus status) {
            if (!appInfo.mainWindow.tab2.IsLoaded) {
                redraw();
            }
            else {
                refreshResultsInView();
            }
        }

        /// <summary>
        /// A screenshot is stored together with a design area, so it is refused when no valid
        /// design area exists.
        /// </summary>
        private void BtnScreenshot_Click(object sender, RoutedEventArgs e) {
            if (!DesignAreas.isValidDesignArea) {
                MsgBox.Show(res.Str("Define a design area to associate with the screenshot."),
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            try {
                //Get the name from the user...
                var name = "";
                var dlg = new PromptForName(ref name);
                dlg.lblNew.Text = res.Str("Enter a name for the picture");
                dlg.Title = res.Str("Picture Name");
                dlg.ShowDialog();
                // Cancel leaves the name empty, and then no picture is taken.
                if (dlg.NewName == "") {
                    return;
                }

                //We need to save the whole design no matter what...
                viewModel.draw();

                //Then we save it with our options set...
                Dispatcher.Invoke(delegate () {
                    // Queued at Render priority so that higher-priority dispatcher work, such as
                    // layout from the draw above, runs before the viewport is saved at twice its
                    // size. The image goes to a temporary PNG named after the project file.
                    Viewport3DHelper.SaveBitmap(mainView.Viewport, fileManager.prjFileName + "Cap.png", null, 2, BitmapExporter.OutputFormat.Png);
                }, DispatcherPriority.Render);

                //Convert it to a string
                var screenshotString = Convert.ToBase64String(File.ReadAllBytes(fileManager.prjFileName + "Cap.png"));
                File.Delete(fileManager.prjFileName + "Cap.png");

                //Save it in the database...
                vCalcData.table.vikingScreenshots.insert(dlg.NewName, screenshotString);
            }
            catch (Exception ex) {
                log.fatal(log.eApp.desktop, "Unexpected error in get screenshot name " + ex.Message, true);
                MsgBox.Show(res.Str("Unable to take screenshot: ") + ex.Message,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// The caption always names the action the next click performs. localize reads the same
        /// visibility so it keeps this caption after a language change.
        /// </summary>
        private void BtnCollapse_Click(object sender, RoutedEventArgs e) {
            if (tabControlFrame.Visibility == Visibility.Visible) {
                tabControlFrame.Visibility = Visibility.Collapsed;
                btnCollapse.Content = res.Str("Expand Options");
            }
            else {
                btnCollapse.Content = res.Str("Collapse Options");
                tabControlFrame.Visibility = Visibility.Visible;
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) {
            redraw();
        }

        /// <summary>
        /// Drops the window reference held in IconToolBar.render3D, empties and disposes the view
        /// model, then removes each handler that eventsOn attached.
        /// </summary>
        private void Render3D_Closed(object sender, EventArgs e) {
            helpers.IconToolBar.render3D = null;

            //Clear the objects.
            viewModel.empty(false);
            viewModel.Dispose();

            res.localizationEvent -= localize;
            Pipes.pipeChangedEvent -= Pipes_pipeChangedEvent;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
            Sprinklers.sprinklersChanged -= Sprinklers_sprinklersChanged;

            btnCreateNewPipe.Click -= BtnCreateNewPipe_Click;
            btnDeletePipe.Click -= BtnDeletePipe_Click;

            //Options Events
            btnMultiSelect.Click -= BtnMultiSelect_Click;
            btnRefresh.Click -= BtnRefresh_Click;
            btnCollapse.Click -= BtnCollapse_Click;
            btnScreenshot.Click -= BtnScreenshot_Click;

            btnBulkReset.Click -= BtnBulkReset_Click;
            btnBulkSetLength.Click -= BtnBulkSetLength_Click;
            btnBulkDeletePipe.Click -= BtnBulkDeletePipe_Click;
            btnBulkSetDirection.Click -= BtnBulkSetDirection_Click;
            btnBulkSetSchedule.Click -= BtnBulkSetSchedule_Click;
            btnBulkSetDiameter.Click -= BtnBulkSetDiameter_Click;
            btnBulkNodeReset.Click -= BtnBulkNodeReset_Click;
            btnDesignArea.Click -= BtnDesignArea_Click;
            btnCancelDA.Click -= BtnCancelDA_Click;
            btnCreateDA.Click -= BtnCreateDA_Click;

            Pipes.pipeFinishedReadingEvent -= Pipes_pipeFinishedReadingEvent;
            Pipes.pipeZoomEvent -= Pipes_pipeZoomEvent;
            NodeNames.bulkRenameEvent -= NodeNames_bulkRenameEvent;
            NodeNames.nodeZoomEvent -= NodeNames_nodeZoomEvent;
            helpers.Zoom.elementZoomEvent -= NodeNames_nodeZoomEvent;

            Loaded -= Render3D_Loaded;
            Closed -= Render3D_Closed;

            ConvertMetricImperial.massSystemChangedEvent -= Render3D_massSystemChangedEvent;
            hydraulicCalculation.calculationStateChangedEvent -= HydraulicCalculation_calculationStateChangedEvent;
            Messages.messagesChanged -= Messages_messagesChanged;
        }

        /// <summary>
        /// Any project change closes the window, and Render3D_Closed then does the cleanup.
        /// </summary>
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action) {
            Close();
        }

        private void Render3D_Loaded(object sender, RoutedEventArgs e) {
            //Moving the spotlight to the end of the rendering frame to ensure the tools are "visible". Not sure why they are not visible from the start...
            viewModel.setupSpotlight();

            // The first draw waits for the spotlight setup in this handler.
            init_rendering();
        }

        private void init_rendering() {
            viewModel.draw();
        }

        /// <summary>
        /// name is not read. The parameter lets this method be attached to res.localizationEvent.
        /// The captions that depend on state are taken from multiPick and tabControlFrame
        /// visibility, so a language change keeps the current mode and panel state.
        /// </summary>
        public void localize(string name = "") {
            Title = res.Str("Design 3D");
            btnDesignArea.Content = res.Str("Create Design Area");
            btnMultiSelect.Content = res.Str(multiPick == ModelSelectionMode.MULTIPIPE ? "Single Edit" : "Multi Edit");
            btnScreenshot.Content = res.Str("Screenshot");
            btnRefresh.Content = res.Str("Refresh");
            btnCollapse.Content = res.Str(tabControlFrame.Visibility == Visibility.Visible ? "Collapse Options" : "Expand Options");
            txtLayout.Text = res.Str("Selected Elements");
            lblSelectedPipe.Text = res.Str("Selected Pipe");
            lblStartNode.Text = res.Str("Start Node");
            lblEndNode.Text = res.Str("End Node");
            lblLength.Text = res.Str("Pipe Length");
            lblPipeSize.Text = res.Str("Pipe Diameter");
            lblPipeSchedule.Text = res.Str("Pipe Schedule");
            lblPipeDirection.Text = res.Str("Pipe Direction");
            btnDeletePipe.Content = res.Str("Delete");
            lblId.Text = res.Str("ID");
            lblStartXYZ.Text = res.Str("Start XYZ");
            lblEndXYZ.Text = res.Str("End XYZ");
            lblStartElevation.Text = res.Str("Start Elevation");
            lblEndElevation.Text = res.Str("End Elevation");
            lblComponents.Text = res.Str("Components");
            cmbComponents.ToolTip = res.Str("Click to edit pipe components");
            txtComponentsHint.Text = res.Str("Click to edit");

            lblSelectedNode.Text = res.Str("Selected Node");
            lblNewLength.Text = res.Str("Pipe Length");
            lblNewPipeSize.Text = res.Str("Pipe Diameter");
            lblNewPipeSchedule.Text = res.Str("Pipe Schedule");
            lblnewPipeDirection.Text = res.Str("Pipe Direction");
            lblFollowNodes.Text = res.Str("Follow Nodes");
            btnCreateNewPipe.Content = res.Str("Create");
            lblNodeId.Text = res.Str("ID");
            lblNodeStartNode.Text = res.Str("Node");
            lblNodeXYZ.Text = res.Str("Node XYZ");
            lblNodeElevation.Text = res.Str("Node Elevation");
            lblIsSignificant.Text = res.Str("Force Significant");
            txtBulk.Text = res.Str("Bulk Edit");
            lblBulkLength.Text = res.Str("Pipe Length");
            btnBulkSetLength.Content = res.Str("Set");
            lblBulkPipeSize.Text = res.Str("Pipe Diameter");
            btnBulkSetDiameter.Content = res.Str("Set");
            lblBulkPipeSchedule.Text = res.Str("Pipe Schedule");
            btnBulkSetSchedule.Content = res.Str("Set");
            lblBulkPipeDirection.Text = res.Str("Pipe Direction");
            btnBulkSetDirection.Content = res.Str("Set");
            btnBulkDeletePipe.Content = res.Str("Delete Pipes");
            lblBulkType.Text = res.Str("Selection Type");
            lblSelectionPipeIds.Text = res.Str("Selection Pipe IDs");
            btnBulkReset.Content = res.Str("Reset Selection");
            lblSelectPipesRectangle.Text = res.Str("Left Click + drag mouse to select or de-select multiple pipes via rectangle.");
            lblSelectSpecificPipes.Text = res.Str("Left Ctrl + Left Click to select or de-select specific pipes.");
            lblTouchSelectPipes.Text = res.Str("The Touch selection type selects all pipes touched by the rectangle.");
            lblEncloseSelectPipes.Text = res.Str("The Enclose selection type selects all pipes enclosed by the rectangle.");

            txtDesignArea.Text = res.Str("Design Area");
            lblDAName.Text = res.Str("Name");
            lblDAMode.Text = res.Str("Mode");
            lblDACoverageArea.Text = res.Str("Coverage Area");
            lblDADensity.Text = res.Str("Density");
            lblDAKFactor.Text = res.Str("K Factor");
            lblDAPressure.Text = res.Str("Min Pressure");
            btnCancelDA.Content = res.Str("Cancel");
            btnCreateDA.Content = res.Str("Create");
            lblDABulkType.Text = res.Str("Selection Type");
            lblSelectionNodes.Text = res.Str("Selection Nodes");
            btnBulkNodeReset.Content = res.Str("Reset Selection"); 
            lblSelectNodesRectangle.Text = res.Str("Left Click + drag mouse to select or de-select multiple nodes via rectangle.");
            lblSelectSpecificNodes.Text = res.Str("Left Ctrl + Left Click to select or de-select specific nodes.");
            lblTouchSelectNodes.Text = res.Str("The Touch selection type selects all nodes touched by the rectangle.");
            lblEncloseSelectNodes.Text = res.Str("The Enclose selection type selects all nodes enclosed by the rectangle.");

            txtGraphics.Text = res.Str("Graphics");
            lblLabels.Text = res.Str("Labels");
            lblShowNodes.Text = res.Str("Label Nodes");
            lblShowPressure.Text = res.Str("Show Node Pressure");
            lblFontSize.Text = res.Str("Label Size");
            lblLabelOffset.Text = res.Str("Label Offset");
            lblLabelOffsetZ.Text = res.Str("Label Z Offset");
            lblPipe.Text = res.Str("Pipe Labels");
            lblPipes.Text = res.Str("Show Pipe Labels");
            lblPipeLength.Text = res.Str("Show Pipe Length");
            lblPipeDiameter.Text = res.Str("Show Pipe Diameter");
            lblShowPipeFlow.Text = res.Str("Show Pipe Flow");
            lblShowPipeVelocity.Text = res.Str("Show Pipe Velocity");
            lblShowPipeNoFlow.Text = res.Str("Label 0 Flow Pipes");
            lblResults.Text = res.Str("Results");
            lblPipeColorMethod.Text = res.Str("Pipe Color Method");
            lblPipeColor.Text = res.Str("Standard Color");
            lblNoFlowPipeColor.Text = res.Str("0 Flow Color");
            lblThresholdColor.Text = res.Str("Threshold Color");
            lblPipeThreshold.Text = res.Str("Threshold");
            lblHideNoFlow.Text = res.Str("Hide 0 Flow Pipes");
            lblGeometry.Text = res.Str("Geometry");
            lblShowGeometry.Text = res.Str("Show Geometry");
            lblShowWalls.Text = res.Str("Show Walls");
            lblShowCeilings.Text = res.Str("Show Ceilings");
            lblShowFloors.Text = res.Str("Show Floors");
            lblShowRoofs.Text = res.Str("Show Roofs");
            lblShowWindows.Text = res.Str("Show Windows");
            txtResults.Text = res.Str("Results");

            bindLocalizedCbx();

            // The unit captions come from ConvertMetricImperial, so this method also serves the
            // unit system change handler.
            newPipeLengthUnits.Text = ConvertMetricImperial.strFeet;
            pipeLengthUnits.Text = ConvertMetricImperial.strFeet;
            bulkPipeLengthUnits.Text = ConvertMetricImperial.strFeet;
            daCoverageAreaUnits.Text = ConvertMetricImperial.strFeet2;
            daDensityUnits.Text = ConvertMetricImperial.strGpmFt2;
            daPressureUnits.Text = ConvertMetricImperial.strPsi;

            // Exactly one coverage area input is visible, the metric one or the imperial one,
            // following the active unit system.
            impDACoverageAreaMetric.Visibility = ConvertMetricImperial.isMetric ? Visibility.Visible : Visibility.Collapsed;
            impDACoverageArea.Visibility = ConvertMetricImperial.isImperial ? Visibility.Visible : Visibility.Collapsed;

            // The message area is reset, then refilled from the current validation message in
            // table.messages. Its show-me and video icons appear only when that message has a gid
            // or a URL.
            lblMessage.Text = "";
            imgShowMe.Visibility = Visibility.Collapsed;
            imgShowMe.Source = res.imageSource("showMe");
            imgShowURL.Visibility = Visibility.Collapsed;
            imgShowURL.Source = res.imageSource("play_video");

            Messages_messagesChanged("init", table.messages.validationMessage, table.messages.validationMessageGid, table.messages.validationMessageURL);
        }

        private void updateSelectionBind() {

            //Have to unbind and rebind these specific controls, because the same control exists on multiple controls. For the bindings to update correctly.
            //Boy what a pain...
            detailGrid.DataContext = null;
            detailGrid.DataContext = viewModel.selection.selected_pipe_data;

            nodeGrid.DataContext = null;
            nodeGrid.DataContext = viewModel.selection.selected_node_data;

            // Rebinding can change the selection type shown, so which inputs are enabled is
            // recomputed afterwards.
            updateEnabledInputs();
        }

        /// <summary>
        /// A selected node enables creating a pipe and the node fields. A selected pipe enables
        /// deleting it and the pipe fields. With nothing selected, all of these are disabled.
        /// </summary>
        private void updateEnabledInputs() {
            if (viewModel.selection.selected_type == SelectedModelObject.SelectedObjectType.NODE) {
                btnCreateNewPipe.IsEnabled = true;
                btnDeletePipe.IsEnabled = false;
                nodeStartNode.IsEnabled = true;
                nodeElevation.IsEnabled = true;
                isSignificant.IsEnabled = true;
                disablePipeInputs();
            }
            else if (viewModel.selection.selected_type == SelectedModelObject.SelectedObjectType.PIPE) {
                btnDeletePipe.IsEnabled = true;
                btnCreateNewPipe.IsEnabled = false;
                nodeStartNode.IsEnabled = false;
                nodeElevation.IsEnabled = false;
                isSignificant.IsEnabled = false;
                enablePipeInputs();
            }
            else {
                btnCreateNewPipe.IsEnabled = false;
                btnDeletePipe.IsEnabled = false;
                nodeStartNode.IsEnabled = false;
                nodeElevation.IsEnabled = false;
                isSignificant.IsEnabled = false;
                disablePipeInputs();
            }
        }

        /// <summary>
        /// Besides enabling the controls, the components editor border is recoloured and its "Click
        /// to edit" hint is shown, so it looks clickable.
        /// </summary>
        private void enablePipeInputs() {
            length.IsEnabled = true;
            cbxPipeSize.IsEnabled = true;
            cbxPipeDirection.IsEnabled = true;
            cbxPipeSchedule.IsEnabled = true;
            startNode.IsEnabled = true;
            endNode.IsEnabled = true;
            startElevation.IsEnabled = true;
            endElevation.IsEnabled = true;
            cmbComponents.IsEnabled = true;

            bdComponentsEditor.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFF7FBFF");
            bdComponentsEditor.BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF017CE3");
            txtComponentsHint.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Mirrors enablePipeInputs and gives the components editor a grey, disabled look without
        /// the hint.
        /// </summary>
        private void disablePipeInputs() {
            length.IsEnabled = false;
            cbxPipeSize.IsEnabled = false;
            cbxPipeDirection.IsEnabled = false;
            cbxPipeSchedule.IsEnabled = false;
            startNode.IsEnabled = false;
            endNode.IsEnabled = false;
            startElevation.IsEnabled = false;
            endElevation.IsEnabled = false;
            cmbComponents.IsEnabled = false;
            bdComponentsEditor.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFE9E9E9");
            bdComponentsEditor.BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFBDBDBD");
            txtComponentsHint.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns false when no project is open or the selected pipe id is 0 or less, meaning no
        /// saved pipe is selected. On true, table.pipes is positioned on that pipe, and the
        /// component handlers here read and change table.pipes only after this call.
        /// </summary>
        private bool trySetSelectedPipeRow(out long pipeId) {
            pipeId = viewModel.selection.selected_pipe_data.Id;
            if (!fileManager.projectIsOpen || pipeId <= 0) {
                return false;
            }

            table.pipes.setRowId(pipeId);
            return true;
        }

        /// <summary>
        /// Does nothing unless a pipe is selected. The pipe data is reloaded from the table before
        /// the grids are rebound, so changed components and recalculated values appear.
        /// </summary>
        private void refreshSelectedPipeComponents(bool bindPipeSizesToo = false) {
            if (viewModel.selection.selected_type != SelectedModelObject.SelectedObjectType.PIPE) {
                return;
            }

            viewModel.selection.selected_pipe_data.updateData();
            if (bindPipeSizesToo) {
                bindSelectedPipeSizes();
            }
            updateSelectionBind();
        }

        /// <summary>
        /// The component manager window is shared through MainWindow.componentManagerWindow. An
        /// existing window is pointed at the current pipe row instead of being recreated.
        /// </summary>
        private void showSelectedPipeComponentManager() {
            if (!trySetSelectedPipeRow(out _)) {
                return;
            }

            var currentRow = table.pipes.getRow();
            if (MainWindow.componentManagerWindow == null) {
                MainWindow.componentManagerWindow = new ComponentMgr(currentRow);
            }
            else {
                ((ComponentMgr)MainWindow.componentManagerWindow).SetCurrentDataRow(currentRow);
            }

            MainWindow.componentManagerWindow.Show();
            MainWindow.componentManagerWindow.Visibility = Visibility.Collapsed;
            MainWindow.componentManagerWindow.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Fills the popup with components built from the current pipe's component ids and flex
        /// lengths. With no selected pipe the list is set to null. An exception is logged as a
        /// warning, and the popup keeps whatever list it had.
        /// </summary>
        private void GridComboBoxComponent_popupOpen(object sender) {
            try {
                var g = (GridComboBoxComponent)sender;
                if (!trySetSelectedPipeRow(out _)) {
                    g.dtComponents = null;
                    return;
                }

                g.dtComponents = table.components.getCurrentFavoritesLastComponent(
                    table.pipes.ComponentIds,
                    table.pipes.FlexGidLen);
            }
            catch (Exception ex) {
                log.warn(log.eApp.desktop, "Render3D GridComboBoxComponent_popupOpen " + ex.Message);
            }
        }

        /// <summary>
        /// Nothing happens without an open project, a data table and a selected pipe.
        /// </summary>
        private void GridComboBoxComponent_valueChanged(object sender, DataTable sourceDataGrid) {
            if (!fileManager.projectIsOpen || sourceDataGrid == null) {
                return;
            }

            if (!trySetSelectedPipeRow(out _)) {
                return;
            }

            var comboBoxComponent = sender as GridComboBoxComponent;
            // The ClearComponents flag removes all components from the pipe, recalculates the row
            // and skips the row comparison.
            if (comboBoxComponent != null && comboBoxComponent.ClearComponents) {
                table.pipes.clearComponents(false);
                table.pipes.recalcValuesCurrentRow();
                refreshSelectedPipeComponents();
                return;
            }

            // Each row carries its original quantity and favourite flag. If none differ, the pipe
            // is left untouched and the favourites setting is not rewritten.
            var anyDifference = false;
            foreach (DataRow row in sourceDataGrid.Rows) {
                if (((long)row["qty"] != (long)row["qty_orig"]) || ((string)row["fav"] != (string)row["fav_orig"])) {
                    anyDifference = true;
                    break;
                }
            }

            if (!anyDifference) return; //Then there is nothing to do...

            // The pipe's components are rebuilt from the whole table rather than patched. For
            // example, rows A with qty 2 and fav Y and B with qty 0 and fav N give the pipe two of
            // A and a favourites list of A.
            table.pipes.clearComponents(false);
            var lstFavs = new List<string>();
            foreach (DataRow row in sourceDataGrid.Rows) {
                var gid = (string)row["gid"];
                if ((string)row["fav"] == "Y") {
                    lstFavs.Add(gid);
                }

                var qty = (long)row["qty"];
                if (qty != 0) {
                    table.components.read(gid);
                    // For flex pipe components, the length prompt is shown before the quantity is
                    // stored, and only when the dialog reports a valid flex component.
                    if (table.components.ComponentType == (long)Components.eComponentType.FlexPipe) {
                        var dlg = new PromptForFlexLength(gid);
                        if (dlg.validFlexComponent) {
                            dlg.ShowDialog();
                        }
                    }

                    table.pipes.setQtyIdx(qty, gid, true, false);
                }
            }

            // The favourites setting is replaced by every gid marked "Y", joined with commas, not
            // merged with the earlier list.
            configNameSpace.configHA.FavoriteComponents = string.Join(",", lstFavs);

            table.pipes.recalcValuesCurrentRow();
            refreshSelectedPipeComponents();
        }

        /// <summary>
        /// Every path closes the popup except Help, which leaves it open and shows a topmost help
        /// window. Exceptions are logged as warnings.
        /// </summary>
        private void GridComboBoxComponent_buttonClick(object sender, object button, DataTable dataTable, DataRow dataRow) {
            try {
                var comboBoxComponent = (GridComboBoxComponent)sender;

                if (!fileManager.projectIsOpen) {
                    comboBoxComponent.closePopup(false);
                    return;
                }

                if (!trySetSelectedPipeRow(out _)) {
                    comboBoxComponent.closePopup(false);
                    return;
                }

                // Dispatches on the Name of the clicked element. Any name other than the help and
                // manager buttons opens the manager and, when the clicked row has a gid column,
                // jumps to that component.
                switch (((FrameworkElement)button).Name) {
                    case "btnHelp":
                        var diag2 = new HelpInsertComponent();
                        diag2.Show();
                        diag2.Topmost = true;
                        break;
                    case "btnCMgr":
                        comboBoxComponent.closePopup(false);
                        showSelectedPipeComponentManager();
                        break;
                    default:
                        comboBoxComponent.closePopup(false);
                        showSelectedPipeComponentManager();
                        if (dataRow != null && dataRow.Table.Columns.Contains("gid")) {
                            ((ComponentMgr)MainWindow.componentManagerWindow).goToComponent((string)dataRow["gid"]);
                        }
                        break;
                }
            }
            catch (Exception ex) {
                log.warn(log.eApp.desktop, "Render3D GridComboBoxComponent_buttonClick " + ex.Message);
            }
        }

        /// <summary>
        /// insertPipe returns an id that is looked up among the drawn nodes. The selection follows
        /// it only when FollowNewNodes is on, the id is positive and that node is already in
        /// viewModel.nodes.
        /// </summary>
        private void BtnCreateNewPipe_Click(object sender, RoutedEventArgs e) {
            var newId = viewModel.selection.selected_node_data.insertPipe();
            if (!viewModel.selection.selected_node_data.FollowNewNodes || newId <= 0 || !viewModel.nodes.ContainsKey(newId)) {
                return;
            }

            viewModel.selection.selectNode(viewModel.nodes[newId]);
            updateSelectionBind();
        }

        /// <summary>
        /// No redraw happens here; the "delete" case of Pipes_pipeChangedEvent redraws when that
        /// event arrives.
        /// </summary>
        private void BtnDeletePipe_Click(object sender, RoutedEventArgs e) {
            viewModel.selection.selected_pipe_data.delete();

        }

        /// <summary>
        /// At validation level 0, the show-me and video icons are hidden, their handlers detached,
        /// and the safety text is shown in the message area. Redraw happens only when
        /// appInfo.mainWindow.tab2 is not loaded.
        /// </summary>
        private void DesignAreas_designAreaChanged(string actionName) {
            if (skipDAChanged) return;

            if (table.messages.validationMessageLevel == 0) {
                imgShowMe.Visibility = Visibility.Collapsed;
                imgShowURL.Visibility = Visibility.Collapsed;

                imgShowMe.MouseUp -= imgShowMe_MouseUp;
                lblMessage.MouseUp -= imgShowMe_MouseUp;
                imgShowURL.MouseUp -= imgShowURL_MouseUp;
                lblMessage.Text = table.projectInformation.strSafety;
            }
            if (!appInfo.mainWindow.tab2.IsLoaded) {
                redraw();
            }
        }

        /// <summary>
        /// Only the "update" action redraws; every other sprinkler action is ignored.
        /// </summary>
        private void Sprinklers_sprinklersChanged(string actionName) {
            if (actionName == "update") {
                redraw();
            }
        }

        /// <summary>
        /// After the full draw, the selected pipe or node data is read again, because drawing can
        /// change values such as length. Only the pipe branch rebuilds the size list.
        /// </summary>
        private void redraw() {
            viewModel.draw();

            if (viewModel.selection.selected_type == SelectedModelObject.SelectedObjectType.PIPE) {
                viewModel.selection.selected_pipe_data.updateData();
                bindSelectedPipeSizes();
                updateSelectionBind(); //need to update because the length may for instance due to fixed fields have changed.
            }
            else if (viewModel.selection.selected_type == SelectedModelObject.SelectedObjectType.NODE) {
                viewModel.selection.selected_node_data.updateData();
                updateSelectionBind();//need to update because the inserted pipe might be refreshed here.
            }
            updateEnabledInputs();
        }

        private void Pipes_pipeChangedEvent(string actionName, long id) {
            //Currently only respond if there is an error after modifications have been made
            //So we are not updating the graphics if we make changes.
            //But we do update if there is an error.
            if (actionName == "create") {
                ;
            }
            else if (actionName == "insert") {
                redraw();
            }
            else if (actionName == "update") {
                if (hydraulicCalculation.calcState != eCalcStatus.noErrors) {
                    redraw();
                }
            }
            else if (actionName == "delete") {
                redraw();
            }
            else if (actionName == "deleteresults") {
                refreshResultsInView();
            }
            else if (actionName == "showResults") {
                refreshResultsInView();
            }

        }

        private void mainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e) {

        }

        /// <summary>
        /// Handlers are always detached before they may be attached again, so repeated calls never
        /// stack duplicate handlers; removing a handler that is not attached has no effect. An
        /// empty gid or URL leaves the matching icon hidden, and action is not read.
        /// </summary>
        private void Messages_messagesChanged(string action, string msg = "", string msgGid = "", string msgUrl = "") {
            imgShowMe.Visibility = Visibility.Collapsed;
            imgShowURL.Visibility = Visibility.Collapsed;

            lblMessage.MouseUp -= imgShowMe_MouseUp;
            imgShowURL.MouseUp -= imgShowURL_MouseUp;
            imgShowMe.MouseUp -= imgShowMe_MouseUp;
            if (msgGid != "") {
                imgShowMe.Visibility = Visibility.Visible;
                imgShowMe.MouseUp += imgShowMe_MouseUp;
                lblMessage.MouseUp += imgShowMe_MouseUp;
            }
            if (msgUrl != "") {
                imgShowURL.Visibility = Visibility.Visible;
                imgShowURL.MouseUp += imgShowURL_MouseUp;
            }
            lblMessage.Text = msg;
        }

        private void imgShowMe_MouseUp(object sender, MouseButtonEventArgs e) {
            table.messages.ShowMeMessage();
        }

        private void imgShowURL_MouseUp(object sender, MouseButtonEventArgs e) {
            table.messages.ShowUrl();
        }

        #endregion INITS
    }
}
