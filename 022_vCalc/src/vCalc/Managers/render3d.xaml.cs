/*
 * Runs the window that shows the pipe network in 3D. Users select pipes and nodes, edit them one
 * at a time or in bulk, build design areas from selected nodes, and take screenshots. The
 * constructor builds a DrawManager view model and points each panel at one of its parts: the
 * selected pipe, the selected node, bulk pipe selection (bms) and bulk node selection (bmns). The
 * multiPick mode decides which mouse bindings are installed on mainView and how picked visuals are
 * routed. Data, calculation, localization and unit events from static sources trigger a redraw, a
 * results refresh or a relabel. Closing the window detaches those handlers and disposes the view
 * model.
 */
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelsaVia;
using vCalc.helpers;
using vCalc.Dialogs;
using vCalcData;
using Image = System.Windows.Controls.Image;
using MessageBox = BelsaVia.MsgBox;
using vCalc.Calculations;
using static vCalc.helpers.DalsaVia;

namespace vCalc.Managers
{
    /// <summary>
    /// Interaction logic for Render3D.xaml
    /// </summary>
    public partial class Render3D : Window
    {
        /// <summary>
        /// View model shared by every panel and handler. It owns the drawn pipes and nodes, the
        /// single selection, bulk pipe selection (bms) and bulk node selection (bmns).
        /// </summary>
        DrawManager viewModel;
        
        /// <summary>
        /// Current picking mode. SINGLE routes a click to one pipe or node. MULTIPIPE adds pipes to
        /// bms. MULTINODE, used only while a design area is being built, adds nodes to bmns.
        /// </summary>
        ModelSelectionMode multiPick = ModelSelectionMode.SINGLE;
        /// <summary>
        /// Left click with no modifier, bound to the rectangle selection command. Installed in
        /// MULTIPIPE and MULTINODE modes in place of singlePointBinding, which uses the same
        /// gesture.
        /// </summary>
        MouseBinding recBinding;
        /// <summary>
        /// Ctrl plus left click, bound to point selection, so the user can toggle single items
        /// while a bulk mode is active.
        /// </summary>
        MouseBinding pointBinding;
        /// <summary>
        /// Plain left click bound to point selection, installed only in SINGLE mode. It is never
        /// present alongside recBinding when mode changes go through localizeMultiPick,
        /// BtnDesignArea_Click or endDACreation.
        /// </summary>
        MouseBinding singlePointBinding;
        /// <summary>
        /// True only while refreshResultsInView runs. Pipes_pipeFinishedReadingEvent then returns
        /// at once instead of redrawing the whole scene.
        /// </summary>
        private bool skipPipeFinishedReadingRedraw;

        /// <summary>
        /// Public switch that makes DesignAreas_designAreaChanged ignore events while it is true.
        /// </summary>
        public bool skipDAChanged = false;

        /// <summary>
        /// Order matters here. The view model must exist before any DataContext or combo box is
        /// bound. bindBulkEdit must run before singlePointBinding is added to mainView a few lines
        /// later. localize runs first, so labels and the message area are filled before the combo
        /// boxes get their items.
        /// </summary>
        public Render3D()
        {
            InitializeComponent();
            this.DataContext = viewModel = new DrawManager(this);
            this.Icon = ZenbeRel.res.imageSourceIcon("viking1");
            // Each panel binds to a separate object owned by the view model. Later code swaps
            // these contexts to force rebinding, so they must keep pointing at the same view model
            // parts.
            detailGrid.DataContext = viewModel.selection.selected_pipe_data;
            controlGrid.DataContext = viewModel.proxy_options;
            nodeGrid.DataContext = viewModel.selection.selected_node_data;

            bulkGrid.DataContext = viewModel.bms;
            daGrid.DataContext = viewModel.bmns;

           
            localize();
            eventsOn();
            bindCbx();
            bindBulkEdit();
            updateEnabledInputs();
            mainView.InputBindings.Add(singlePointBinding);
            // The results page loads from a relative XAML path into the embedded frame. The path
            // is resolved against the application's base location, not the project file.
            resultFrame.Source = new Uri("../../frames/frame09 Results.xaml", UriKind.Relative);

            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, configNameSpace.configHA.title, 1002);
        }

        /// <summary>
        /// Builds the three mouse bindings once. After this they are only added to or removed from
        /// mainView.InputBindings, never recreated. Two of them share the plain LeftClick gesture,
        /// so the mode switch code must keep only one of those two installed.
        /// </summary>
        private void bindBulkEdit()
        {
            recBinding = new MouseBinding(viewModel.bms.RectangleSelectionCommand, new MouseGesture(MouseAction.LeftClick));
            pointBinding = new MouseBinding(viewModel.bms.PointSelectionCommand, new MouseGesture(MouseAction.LeftClick, ModifierKeys.Control));
            singlePointBinding = new MouseBinding(viewModel.bms.PointSelectionCommand, new MouseGesture(MouseAction.LeftClick));
        }

        /// <summary>
        /// Maps each pipe schedule's display name to its gid, for combo boxes that show the name
        /// and store the gid. If two rows share a name, the later row overwrites the earlier one.
        /// </summary>
        private Dictionary<string, string> getSchedules()
        {
            Dictionary<string, string> output = new Dictionary<string, string>();
            DataTable schedules = vCalcData.table.components.LoadPipeSchedules();
            foreach (DataRow dr in schedules.Rows)
            {
                output[(string)dr["name"]] = (string)dr["gid"];
            }
            return output;
        }

        /// <summary>
        /// Maps the sizes available for one schedule gid to their size_id. The key is the size text
        /// in the active unit system. For example, a row with metric_desc "25" becomes "25 mm" in
        /// metric. A row with imperial_desc "1" becomes 1 followed by an inch mark in imperial.
        /// Rows whose descriptions match in the active system collapse into one entry, and the last
        /// size_id wins.
        /// </summary>
        private Dictionary<string, long> getPipeSizes(string gid)
        {
            Dictionary<string, long> output = new Dictionary<string, long>();
            DataTable results = vCalcData.table.sizes.readForPopup(gid).Table;
            foreach (DataRow dr in results.Rows)
            {
                string combo = "";
                if (BelsaVia.ConvertMetricImperial.isMetric)
                {
                    combo = (string)dr["metric_desc"] + " mm";
                }
                else
                {
                    combo = (string)dr["imperial_desc"] + "\"";
                }
                output[combo] = (long)dr["size_id"];
            }
            return output;
        }

        /// <summary>
        /// Refills the pipe diameter list for the selected pipe's schedule. The DataContext is
        /// cleared while ItemsSource is replaced. This stops the combo box writing a lost selection
        /// back into the pipe data during the swap. Restoring the context makes SelectedValue
        /// re-read SizeId against the new list.
        /// </summary>
        private void bindSelectedPipeSizes()
        {
            Dictionary<string, long> pipes = getPipeSizes(viewModel.selection.selected_pipe_data.ScheduleGID);
            detailGrid.DataContext = null;
            cbxPipeSize.ItemsSource = pipes;
            detailGrid.DataContext = viewModel.selection.selected_pipe_data;
        }

        /// <summary>
        /// Same refill for the new-pipe panel of a selected node. If the node's current SizeId is
        /// not among the schedule's sizes, it resets to the first size. First() throws if the
        /// schedule has no sizes.
        /// </summary>
        public void bindNewSelectedPipeSizes()
        {
            Dictionary<string, long> pipes = getPipeSizes(viewModel.selection.selected_node_data.ScheduleGID);
            nodeGrid.DataContext = null;
            cbxNewPipeSize.ItemsSource = pipes;
            // Fixes the size before the context is restored, so the combo box never binds to a
            // size it cannot show.
            if (!pipes.ContainsValue(viewModel.selection.selected_node_data.SizeId))
            {
                viewModel.selection.selected_node_data.SizeId = pipes.First().Value;
            }
            nodeGrid.DataContext = viewModel.selection.selected_node_data;
        }

        /// <summary>
        /// Same refill for the bulk edit panel, keyed on the bulk schedule gid. SizeId again falls
        /// back to the first available size when the old one does not fit the schedule.
        /// </summary>
        public void bindBulkSelectedPipeSizes()
        {
            Dictionary<string, long> pipes = getPipeSizes(viewModel.bms.ScheduleGID);
            bulkGrid.DataContext = null;
            cbxBulkPipeSize.ItemsSource = pipes;
            if (!pipes.ContainsValue(viewModel.bms.SizeId))
            {
                viewModel.bms.SizeId = pipes.First().Value;
            }
            bulkGrid.DataContext = viewModel.bms;
        }

        /// <summary>
        /// Fills every option combo box and sets Key as the shown text and Value as the stored
        /// value. Most yes/no, colour, node label and colour method lists, and the design area mode
        /// list, are then replaced by translated copies in bindLocalizedCbx. The display and value
        /// paths set here carry over to those copies. The direction lists, font sizes and schedule
        /// lists keep the items assigned here.
        /// </summary>
        private void bindCbx()
        {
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
            // Pipe size lists depend on each panel's current schedule, so they are bound last,
            // after the schedule combo boxes.
            bindPipeSizes();
            bindLocalizedCbx();
        }

        /// <summary>
        /// Translates each key through the resource strings and keeps the original value. For
        /// example, an entry with key "Yes" becomes the translated word mapped to the same value.
        /// ToDictionary throws if two keys translate to the same text.
        /// </summary>
        private static Dictionary<string, T> localized<T>(IEnumerable<KeyValuePair<string, T>> items)
        {
            return items.ToDictionary(item => ZenbeRel.res.Str(item.Key), item => item.Value);
        }

        /// <summary>
        /// Rebuilds every translated list from the source dictionaries. It is called from bindCbx
        /// and from localize on each language change. New dictionary instances are assigned each
        /// time, so the combo boxes re-evaluate their selected values against fresh items.
        /// </summary>
        private void bindLocalizedCbx()
        {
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

            // Selection modes come from the bulk objects as enum values. Each is shown by its
            // translated name, and the enum itself is stored as the selected value.
            Dictionary<string, SelectionHitMode> selectionModes = viewModel.bms.SelectionModes.ToDictionary(
                mode => ZenbeRel.res.Str(mode.ToString()),
                mode => mode);
            cbxBulkType.ItemsSource = selectionModes;
            cbxBulkType.DisplayMemberPath = "Key";
            cbxBulkType.SelectedValuePath = "Value";
            cbxDABulkType.ItemsSource = viewModel.bmns.SelectionModes.ToDictionary(
                mode => ZenbeRel.res.Str(mode.ToString()),
                mode => mode);
            cbxDABulkType.DisplayMemberPath = "Key";
            cbxDABulkType.SelectedValuePath = "Value";
        }

        /// <summary>
        /// Rebinds all three diameter lists and restates their display and value paths. This is
        /// also called when the unit system changes, because the size text differs between metric
        /// and imperial.
        /// </summary>
        private void bindPipeSizes()
        {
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
        /// Subscribes to button clicks and to the static data, calculation, localization, unit and
        /// message events. Every subscription made here has a matching removal in Render3D_Closed.
        /// Static events would otherwise keep this window and its view model alive after it closes.
        /// </summary>
        private void eventsOn()
        {
            btnCreateNewPipe.Click += BtnCreateNewPipe_Click;
            btnDeletePipe.Click += BtnDeletePipe_Click;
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
            
            vCalcData.Pipes.pipeFinishedReadingEvent += Pipes_pipeFinishedReadingEvent;
            vCalcData.Pipes.pipeZoomEvent += Pipes_pipeZoomEvent;
            vCalcData.NodeNames.bulkRenameEvent += NodeNames_bulkRenameEvent;
            vCalcData.NodeNames.nodeZoomEvent += NodeNames_nodeZoomEvent;
            // The general element zoom event shares the node zoom handler, so its ids are treated
            // as node ids.
            helpers.Zoom.elementZoomEvent += NodeNames_nodeZoomEvent;
            ZenbeRel.res.localizationEvent += localize;
            this.Loaded += Render3D_Loaded;
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
            vCalcData.Pipes.pipeChangedEvent += Pipes_pipeChangedEvent;
            vCalcData.Sprinklers.sprinklersChanged += Sprinklers_sprinklersChanged;
            BelsaVia.ConvertMetricImperial.massSystemChangedEvent += Render3D_massSystemChangedEvent;

            this.Closed += Render3D_Closed;
            
            vCalc.Calculations.hydraulicCalculation.calculationStateChangedEvent += HydraulicCalculation_calculationStateChangedEvent;
            vCalcData.Messages.messagesChanged += Messages_messagesChanged;  
        }

        /// <summary>
        /// A bulk rename changes node labels, so the whole scene is redrawn.
        /// </summary>
        private void NodeNames_bulkRenameEvent()
        {
           redraw();    
        }

        /// <summary>
        /// Centres the camera on a node and selects it. Ids unknown to the view model and nodes
        /// that are hidden are ignored. If a bulk mode is active, it first switches back to SINGLE.
        /// localizeMultiPick then swaps the mouse bindings, shows the detail tab and clears both
        /// selections before the new node is selected.
        /// </summary>
        private void NodeNames_nodeZoomEvent(long id)
        {
            if (!viewModel.nodes.ContainsKey(id))
            {
                return;
            }

            var newNode = viewModel.nodes[id];
            if (!newNode.Show)
            {
                return;
            }

            if (multiPick != ModelSelectionMode.SINGLE)
            {
                // if not on detail screen
                multiPick = ModelSelectionMode.SINGLE;
                localizeMultiPick();
            }

            viewModel.LookAtNode(newNode);
            viewModel.selection.selectNode(newNode);
            updateSelectionBind();
        }

        /// <summary>
        /// Pipe counterpart of the node zoom. It ignores unknown or hidden pipes, forces SINGLE
        /// mode, looks at the pipe and selects it through pickSinglePipe, so the diameter list
        /// follows the pipe's schedule.
        /// </summary>
        private void Pipes_pipeZoomEvent(long pipeID)
        {
            // from Tree and Table Views
            if (!viewModel.pipes.ContainsKey(pipeID))
            {
                return;
            }

            var pipe = viewModel.pipes[pipeID];
            if (!pipe.Show)
            {
                return;
            }

            if (multiPick != ModelSelectionMode.SINGLE)
            {
                // if not on detail screen
                multiPick = ModelSelectionMode.SINGLE;
                localizeMultiPick();
            }

            viewModel.LookAtPipe(pipe);
            pickSinglePipe(pipe);
            updateSelectionBind();
        }

        /// <summary>
        /// A unit system change relabels units and rebinds the size lists to the new description
        /// column. The pressure text box is then forced to re-read its source value, so the number
        /// shown is converted to the new units.
        /// </summary>
        private void Render3D_massSystemChangedEvent(long newMassSystem)
        {
            localize();
            this.bindPipeSizes();
            impDAPressure.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        /// <summary>
        /// Redraws after the pipe data has been re-read, but only when the main window's tab2 is
        /// loaded. It is skipped while refreshResultsInView is running.
        /// </summary>
        private void Pipes_pipeFinishedReadingEvent()
        {
            if (skipPipeFinishedReadingRedraw)
            {
                return;
            }

            if (DalsaVia.appInfo.mainWindow.tab2.IsLoaded)
            {
                this.redraw();
            }
        }

        /// <summary>
        /// Refreshes calculation results in the scene without a full redraw. While the flag is set,
        /// pipe read-complete events raised during the refresh are ignored. The finally block
        /// clears the flag even if the refresh throws, so later reads still redraw.
        /// </summary>
        private void refreshResultsInView()
        {
            skipPipeFinishedReadingRedraw = true;
            try
            {
                viewModel.refreshResults();
            }
            finally
            {
                skipPipeFinishedReadingRedraw = false;
            }
        }

        /// <summary>
        /// A design area is closed only when bmns.create() reports success. On failure the design
        /// area tab stays open with its node selection intact.
        /// </summary>
        private void BtnCreateDA_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.bmns.create())
            {
                endDACreation();
            }
        }

        private void BtnCancelDA_Click(object sender, RoutedEventArgs e)
        {
            endDACreation();
        }

        /// <summary>
        /// Leaves design area mode and returns to the mode that was active before.
        /// BtnDesignArea_Click does not change the multi-select button text. So text still equal to
        /// the translated "Single Edit" means the user was in MULTIPIPE, and the rectangle and Ctrl
        /// bindings stay installed. Any other text means SINGLE, and the single-point binding is
        /// restored. The test relies on the button text matching the current language.
        /// </summary>
        private void endDACreation()
        {
            btnMultiSelect.Visibility = Visibility.Visible;
            if (btnMultiSelect.Content.ToString() != ZenbeRel.res.Str("Single Edit"))
            {
                tabBulk.Visibility = Visibility.Hidden;
                tabSelected.Visibility = Visibility.Visible;
                tabSelected.IsSelected = true;
                multiPick = ModelSelectionMode.SINGLE;
                mainView.InputBindings.Remove(recBinding);
                mainView.InputBindings.Remove(pointBinding);
                mainView.InputBindings.Add(singlePointBinding);
            }
            else
            {
                tabBulk.Visibility = Visibility.Visible;
                tabSelected.Visibility = Visibility.Hidden;
                tabBulk.IsSelected = true;
                multiPick = ModelSelectionMode.MULTIPIPE;
            }
            tabDesignArea.Visibility = Visibility.Hidden;
            viewModel.bmns.clearSelection();
        }

        /// <summary>
        /// Enters design area mode. Pipe editing tabs and the multi-select toggle are hidden. The
        /// rectangle and Ctrl bindings are installed if SINGLE mode had them missing; coming from
        /// MULTIPIPE they are already there. Both pipe selections are cleared so only nodes are
        /// collected.
        /// </summary>
        private void BtnDesignArea_Click(object sender, RoutedEventArgs e)
        {
            btnMultiSelect.Visibility = Visibility.Hidden;
            tabBulk.Visibility = Visibility.Hidden;
            tabSelected.Visibility = Visibility.Hidden;
            tabDesignArea.Visibility = Visibility.Visible;
            tabDesignArea.IsSelected = true;
            if (multiPick == ModelSelectionMode.SINGLE)
            {
                mainView.InputBindings.Add(recBinding);
                mainView.InputBindings.Add(pointBinding);
                mainView.InputBindings.Remove(singlePointBinding);
            }
            multiPick = ModelSelectionMode.MULTINODE;
            viewModel.bms.clearSelection();
            viewModel.selection.clearSelection();
        }

        private void BtnBulkNodeReset_Click(object sender, RoutedEventArgs e)
        {
            viewModel.bmns.clearSelection();
        }

        private void BtnBulkSetDiameter_Click(object sender, RoutedEventArgs e)
        {
            viewModel.bms.setBulkDiameter();
        }

        private void BtnBulkSetSchedule_Click(object sender, RoutedEventArgs e)
        {
            viewModel.bms.setBulkSchedule();
        }

        private void BtnBulkSetDirection_Click(object sender, RoutedEventArgs e)
        {
            viewModel.bms.setBulkDirection();
        }

        private void BtnBulkDeletePipe_Click(object sender, RoutedEventArgs e)
        {
            viewModel.bms.deleteBulk();
        }

        private void BtnBulkSetLength_Click(object sender, RoutedEventArgs e)
        {
            viewModel.bms.setBulkLength();
        }

        private void BtnBulkReset_Click(object sender, RoutedEventArgs e)
        {
            viewModel.bms.clearSelection();
        }

        /// <summary>
        /// Toggles between SINGLE and MULTIPIPE. localizeMultiPick then applies the bindings, tab
        /// and button text for the new mode.
        /// </summary>
        private void BtnMultiSelect_Click(object sender, RoutedEventArgs e)
        {
            if (multiPick == ModelSelectionMode.SINGLE)
            {
                multiPick = ModelSelectionMode.MULTIPIPE;
            }
            else
            {
                multiPick = ModelSelectionMode.SINGLE;
            }
            localizeMultiPick();
        }

        /// <summary>
        /// Applies the current mode to the UI. MULTIPIPE installs the rectangle and Ctrl bindings,
        /// shows the bulk tab and labels the button "Single Edit". Any other mode restores the
        /// single-point binding and the detail tab. Both the single and bulk pipe selections are
        /// cleared either way, so switching modes always starts from an empty selection.
        /// </summary>
        private void localizeMultiPick()
        {
            if (multiPick == ModelSelectionMode.MULTIPIPE)
            {
                mainView.InputBindings.Add(recBinding);
                mainView.InputBindings.Add(pointBinding);
                mainView.InputBindings.Remove(singlePointBinding);
                btnMultiSelect.Content = ZenbeRel.res.Str("Single Edit");
                tabSelected.Visibility = Visibility.Hidden;
                tabBulk.Visibility = Visibility.Visible;
                tabBulk.IsSelected = true;
            }
            else
            {
                mainView.InputBindings.Remove(recBinding);
                mainView.InputBindings.Remove(pointBinding);
                mainView.InputBindings.Add(singlePointBinding);
                btnMultiSelect.Content = ZenbeRel.res.Str("Multi Edit");
                tabBulk.Visibility = Visibility.Hidden;
                tabSelected.Visibility = Visibility.Visible;
                tabSelected.IsSelected = true;
            }
            viewModel.selection.clearSelection();
            viewModel.bms.clearSelection();
        }

        /// <summary>
        /// Routes visuals picked in the viewport according to multiPick. Types are matched by exact
        /// class name, so only DrawPipe and DrawNode instances themselves are handled. In SINGLE
        /// mode the first pipe or node found is selected and the loop stops. In MULTIPIPE every
        /// pipe goes to bms and nodes are ignored. In MULTINODE every node goes to bmns and pipes
        /// are ignored. Afterwards, the matching target is notified once: the single panels are
        /// rebound, or doneUpdating is called on the bulk selection.
        /// </summary>
        public void HandleSelectionVisualsEvent(object sender, VisualsSelectedEventArgs args)
        {
            foreach (var v in args.SelectedVisuals)
            {
                if (v.GetType().Name == nameof(DrawPipe))
                {
                    var pipe = (DrawPipe)v;
                    if (multiPick == ModelSelectionMode.MULTIPIPE)
                    {
                        viewModel.bms.selectPipe(pipe);
                    }
                    else if (multiPick == ModelSelectionMode.SINGLE)
                    {
                        pickSinglePipe(pipe);
                        break;
                    }
                }
                else if (v.GetType().Name == nameof(DrawNode))
                {
                    var node = (DrawNode)v;
                    if (multiPick == ModelSelectionMode.MULTINODE)
                    {
                        viewModel.bmns.selectNode(node);
                    }
                    else if (multiPick == ModelSelectionMode.SINGLE)
                    {
                        viewModel.selection.selectNode(node);
                        break;
                    }
                }
            }
            if (multiPick == ModelSelectionMode.SINGLE)
            {
                updateSelectionBind();
            }
            else if (multiPick == ModelSelectionMode.MULTIPIPE)
            {
                viewModel.bms.doneUpdating();
            }
            else if (multiPick == ModelSelectionMode.MULTINODE)
            {
                viewModel.bmns.doneUpdating();
            }
        }

        /// <summary>
        /// Selects one pipe and rebuilds the diameter list only if the newly selected pipe has a
        /// different schedule from the one before. The old gid is read before selectPipe replaces
        /// the selected pipe data.
        /// </summary>
        private void pickSinglePipe(DrawPipe p)
        {
            var scheduleGID = viewModel.selection.selected_pipe_data.ScheduleGID;
            viewModel.selection.selectPipe(p);
            //only refresh the Diameter sizes if the schedule has changed for the selected pipe.
            if (viewModel.selection.selected_pipe_data.ScheduleGID != scheduleGID)
            {
                bindSelectedPipeSizes();
            }
        }

        public void HandleSelectionModelsEvent(object sender, ModelsSelectedEventArgs args)
        {
            
        }

        /// <summary>
        /// When tab2 is not loaded, the scene is fully redrawn. Otherwise only the results are
        /// refreshed, with read-complete redraws suppressed.
        /// </summary>
        private void HydraulicCalculation_calculationStateChangedEvent(eCalcStatus status)
        {
            if (!DalsaVia.appInfo.mainWindow.tab2.IsLoaded)
            {
                redraw();    
                return;
            }

            refreshResultsInView();
        }

        /// <summary>
        /// Saves the current view as a named screenshot tied to the project. A valid design area is
        /// required. An empty name from the prompt ends the method without capturing anything. The
        /// scene is drawn, then the viewport is saved through a Dispatcher call at Render priority.
        /// The PNG is written next to the project path: a project file name "plan" gives
        /// "planCap.png". The file is read back as base64, deleted, and stored with the name in the
        /// screenshots table. Any exception is logged and shown to the user.
        /// </summary>
        private void BtnScreenshot_Click(object sender, RoutedEventArgs e)
        {
            //take design area screen shot
            if(!DesignAreas.isValidDesignArea)
            {
                BelsaVia.MsgBox.Show(ZenbeRel.res.Str("Define a design area to associate with the screenshot."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            try
            {
                var name = "";
                // The dialog result is read from NewName, not from the local variable passed by
                // reference.
                var promptForName = new PromptForName(ref name);
                promptForName.lblNew.Text = ZenbeRel.res.Str("Enter a name for the picture");
                promptForName.Title = ZenbeRel.res.Str("Picture Name");
                promptForName.ShowDialog();
                // Cancel leaves the name empty, and then no picture is taken.
                if (promptForName.NewName == "")
                {
                    return;
                }
                viewModel.draw();
                // The save is queued at Render priority and waited for, so it runs after the
                // layout and render work queued ahead of it at higher priority.
                this.Dispatcher.Invoke(() =>
                {
                    Viewport3DHelper.SaveBitmap(this.mainView.Viewport, fileManager.prjFileName + "Cap" + ".png");
                }, System.Windows.Threading.DispatcherPriority.Render);
                var newImage = Convert.ToBase64String(File.ReadAllBytes(fileManager.prjFileName + "Cap" + ".png"));
                File.Delete(fileManager.prjFileName + "Cap" + ".png");
                table.vikingScreenshots.insert(promptForName.NewName, newImage);
            }
            catch (Exception ex)
            {
                log.fatal(BelsaVia.log.eApp.vCalcRevit, "Unexpected error in get screenshot name " + ex.Message, true);
                MessageBox.Show(ZenbeRel.res.Str("Unable to take screenshot: ") + ex.Message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Toggles the options panel. The button label always names the action the next click
        /// performs, and localize uses the same rule when it relabels.
        /// </summary>
        private void BtnCollapse_Click(object sender, RoutedEventArgs e)
        {
            if (tabControlFrame.Visibility == Visibility.Visible)
            {
                tabControlFrame.Visibility = Visibility.Hidden;
                btnCollapse.Content = ZenbeRel.res.Str("Expand Options");
            }
            else
            {
                btnCollapse.Content = ZenbeRel.res.Str("Collapse Options");
                tabControlFrame.Visibility = Visibility.Visible;
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            redraw();
        }

        /// <summary>
        /// Tears the window down. It clears the toolbar's reference, empties and disposes the view
        /// model, and removes each subscription made in eventsOn, including the handler for Closed
        /// itself.
        /// </summary>
        private void Render3D_Closed(object sender, EventArgs e)
        {
            IconToolBar.render3D = null;
            viewModel.empty(false);
            viewModel.Dispose();
            ZenbeRel.res.localizationEvent -= localize;
            vCalcData.Pipes.pipeChangedEvent -= Pipes_pipeChangedEvent;
            helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
            vCalcData.Sprinklers.sprinklersChanged -= Sprinklers_sprinklersChanged;
            btnCreateNewPipe.Click -= BtnCreateNewPipe_Click;
            btnDeletePipe.Click -= BtnDeletePipe_Click;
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
            vCalcData.Pipes.pipeFinishedReadingEvent -= Pipes_pipeFinishedReadingEvent;
            vCalcData.Pipes.pipeZoomEvent -= Pipes_pipeZoomEvent;
            vCalcData.NodeNames.bulkRenameEvent -= NodeNames_bulkRenameEvent;
            vCalcData.NodeNames.nodeZoomEvent -= NodeNames_nodeZoomEvent;
            helpers.Zoom.elementZoomEvent -= NodeNames_nodeZoomEvent;
            this.Loaded -= Render3D_Loaded;
            this.Closed -= Render3D_Closed;
            BelsaVia.ConvertMetricImperial.massSystemChangedEvent -= Render3D_massSystemChangedEvent;
     
            vCalc.Calculations.hydraulicCalculation.calculationStateChangedEvent -= HydraulicCalculation_calculationStateChangedEvent;
            vCalcData.Messages.messagesChanged -= Messages_messagesChanged;
        }
        /// <summary>
        /// Any project change, whether new, opened or otherwise, closes this window. The Closed
        /// handler then does all of the cleanup.
        /// </summary>
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            this.Close();
        }

        /// <summary>
        /// The spotlight is set up before the first draw, once the window is loaded and the
        /// viewport exists.
        /// </summary>
        private void Render3D_Loaded(object sender, RoutedEventArgs e)
        {
            viewModel.setupSpotlight();
            init_rendering();
        }
        private void init_rendering()
        {
            this.viewModel.draw();
        }

        /// <summary>
        /// Applies translated text to every label and button and refreshes the unit suffixes from
        /// the current unit system. Translated lists are rebuilt through bindLocalizedCbx. The
        /// message area is reset, then filled again from the validation message currently stored in
        /// the messages table. The multi-select and collapse labels are derived from the current
        /// state, so calling this at any time keeps them consistent.
        /// </summary>
        public void localize(string name = "")
        {
            Title = ZenbeRel.res.Str("Design 3D");
            btnDesignArea.Content = ZenbeRel.res.Str("Create Design Area");
            btnMultiSelect.Content = ZenbeRel.res.Str(multiPick == ModelSelectionMode.MULTIPIPE ? "Single Edit" : "Multi Edit");
            btnScreenshot.Content = ZenbeRel.res.Str("Screenshot");
            btnRefresh.Content = ZenbeRel.res.Str("Refresh");
            if (tabControlFrame.Visibility == Visibility.Visible)
            {
                btnCollapse.Content = ZenbeRel.res.Str("Collapse Options");
            }
            else
            {
                btnCollapse.Content = ZenbeRel.res.Str("Expand Options");
            }
            txtLayout.Text = ZenbeRel.res.Str("Selected Elements");
            //detail
            lblSelectedPipe.Text = ZenbeRel.res.Str("Selected Pipe");
            lblStartNode.Text = ZenbeRel.res.Str("Start Node");
            lblEndNode.Text = ZenbeRel.res.Str("End Node");
            lblLength.Text = ZenbeRel.res.Str("Pipe Length");
            lblPipeSize.Text = ZenbeRel.res.Str("Pipe Diameter");
            lblPipeSchedule.Text = ZenbeRel.res.Str("Pipe Schedule");
            lblPipeDirection.Text = ZenbeRel.res.Str("Pipe Direction");
            btnDeletePipe.Content = ZenbeRel.res.Str("Delete");
            lblId.Text = ZenbeRel.res.Str("ID");
            lblStartXYZ.Text = ZenbeRel.res.Str("Start XYZ");
            lblEndXYZ.Text = ZenbeRel.res.Str("End XYZ");
            lblStartElevation.Text = ZenbeRel.res.Str("Start Elevation");
            lblEndElevation.Text = ZenbeRel.res.Str("End Elevation");

            // Components
            lblComponents.Text = ZenbeRel.res.Str("Components");
            cmbComponents.ToolTip = ZenbeRel.res.Str("Click to edit pipe components");
            txtComponentsHint.Text = ZenbeRel.res.Str("Click to edit");

            //node
            lblSelectedNode.Text = ZenbeRel.res.Str("Selected Node");
            lblNewLength.Text = ZenbeRel.res.Str("Pipe Length");
            lblNewPipeSize.Text = ZenbeRel.res.Str("Pipe Diameter");
            lblNewPipeSchedule.Text = ZenbeRel.res.Str("Pipe Schedule");
            lblnewPipeDirection.Text = ZenbeRel.res.Str("Pipe Direction");
            lblFollowNodes.Text = ZenbeRel.res.Str("Follow Nodes");
            btnCreateNewPipe.Content = ZenbeRel.res.Str("Create");
            lblNodeId.Text = ZenbeRel.res.Str("ID");
            lblNodeStartNode.Text = ZenbeRel.res.Str("Node");
            lblNodeXYZ.Text = ZenbeRel.res.Str("Node XYZ");
            lblNodeElevation.Text = ZenbeRel.res.Str("Node Elevation");
            lblIsSignificant.Text = ZenbeRel.res.Str("Force Significant");

            //bulkEdit
            txtBulk.Text = ZenbeRel.res.Str("Bulk Edit");
            lblBulkLength.Text = ZenbeRel.res.Str("Pipe Length");
            btnBulkSetLength.Content = ZenbeRel.res.Str("Set");
            lblBulkPipeSize.Text = ZenbeRel.res.Str("Pipe Diameter");
            btnBulkSetDiameter.Content = ZenbeRel.res.Str("Set");
            lblBulkPipeSchedule.Text = ZenbeRel.res.Str("Pipe Schedule");
            btnBulkSetSchedule.Content = ZenbeRel.res.Str("Set");
            lblBulkPipeDirection.Text = ZenbeRel.res.Str("Pipe Direction");
            btnBulkSetDirection.Content = ZenbeRel.res.Str("Set");
            btnBulkDeletePipe.Content = ZenbeRel.res.Str("Delete Pipes");
            lblBulkType.Text = ZenbeRel.res.Str("Selection Type");
            lblSelectionPipeIds.Text = ZenbeRel.res.Str("Selection Pipe IDs");
            btnBulkReset.Content = ZenbeRel.res.Str("Reset Selection");
            lblSelectPipesRectangle.Text = ZenbeRel.res.Str("Left Click + drag mouse to select or de-select multiple pipes via rectangle.");
            lblSelectSpecificPipes.Text = ZenbeRel.res.Str("Left Ctrl + Left Click to select or de-select specific pipes.");
            lblTouchSelectPipes.Text = ZenbeRel.res.Str("The Touch selection type selects all pipes touched by the rectangle.");
            lblEncloseSelectPipes.Text = ZenbeRel.res.Str("The Enclose selection type selects all pipes enclosed by the rectangle.");

            //DA
            txtDesignArea.Text = ZenbeRel.res.Str("Design Area");
            lblDAName.Text = ZenbeRel.res.Str("Name");
            lblDAMode.Text = ZenbeRel.res.Str("Mode");
            lblDACoverageArea.Text = ZenbeRel.res.Str("Coverage Area");
            lblDADensity.Text = ZenbeRel.res.Str("Density");
            lblDAKFactor.Text = ZenbeRel.res.Str("K Factor");
            lblDAPressure.Text = ZenbeRel.res.Str("Min Pressure");
            btnCancelDA.Content = ZenbeRel.res.Str("Cancel");
            btnCreateDA.Content = ZenbeRel.res.Str("Create");
            lblDABulkType.Text = ZenbeRel.res.Str("Selection Type");
            lblSelectionNodes.Text = ZenbeRel.res.Str("Selection Nodes");
            btnBulkNodeReset.Content = ZenbeRel.res.Str("Reset Selection");
            lblSelectNodesRectangle.Text = ZenbeRel.res.Str("Left Click + drag mouse to select or de-select multiple nodes via rectangle.");
            lblSelectSpecificNodes.Text = ZenbeRel.res.Str("Left Ctrl + Left Click to select or de-select specific nodes.");
            lblTouchSelectNodes.Text = ZenbeRel.res.Str("The Touch selection type selects all nodes touched by the rectangle.");
            lblEncloseSelectNodes.Text = ZenbeRel.res.Str("The Enclose selection type selects all nodes enclosed by the rectangle.");
            bindLocalizedCbx();

            //Graphics
            txtGraphics.Text = ZenbeRel.res.Str("Graphics");
            lblLabels.Text = ZenbeRel.res.Str("Labels");
            lblShowNodes.Text = ZenbeRel.res.Str("Label Nodes");
            lblShowPressure.Text = ZenbeRel.res.Str("Show Node Pressure");
            lblFontSize.Text = ZenbeRel.res.Str("Label Size");
            lblLabelOffset.Text = ZenbeRel.res.Str("Label Offset");
            lblLabelOffsetZ.Text = ZenbeRel.res.Str("Label Z Offset");
            lblPipe.Text = ZenbeRel.res.Str("Pipe Labels");
            lblPipes.Text = ZenbeRel.res.Str("Show Pipe Labels");
            lblPipeLength.Text = ZenbeRel.res.Str("Show Pipe Length");
            lblPipeDiameter.Text = ZenbeRel.res.Str("Show Pipe Diameter");
            lblShowPipeFlow.Text = ZenbeRel.res.Str("Show Pipe Flow");
            lblShowPipeVelocity.Text = ZenbeRel.res.Str("Show Pipe Velocity");
            lblShowPipeNoFlow.Text = ZenbeRel.res.Str("Label 0 Flow Pipes");
            //Results
            lblResults.Text = ZenbeRel.res.Str("Results");
            lblPipeColorMethod.Text = ZenbeRel.res.Str("Pipe Color Method");
            lblPipeColor.Text = ZenbeRel.res.Str("Standard Color");
            lblNoFlowPipeColor.Text = ZenbeRel.res.Str("0 Flow Color");
            lblThresholdColor.Text = ZenbeRel.res.Str("Threshold Color");
            lblPipeThreshold.Text = ZenbeRel.res.Str("Threshold");
            lblHideNoFlow.Text = ZenbeRel.res.Str("Hide 0 Flow Pipes");
            //Geometry
            lblGeometry.Text = ZenbeRel.res.Str("Geometry");
            lblShowGeometry.Text = ZenbeRel.res.Str("Show Geometry");
            lblShowWalls.Text = ZenbeRel.res.Str("Show Walls");
            lblShowCeilings.Text = ZenbeRel.res.Str("Show Ceilings");
            lblShowFloors.Text = ZenbeRel.res.Str("Show Floors");
            lblShowRoofs.Text = ZenbeRel.res.Str("Show Roofs");
            lblShowWindows.Text = ZenbeRel.res.Str("Show Windows");

            //Frame
            txtResults.Text = ZenbeRel.res.Str("Results");

            //Imperial or Metric Units
            newPipeLengthUnits.Text = BelsaVia.ConvertMetricImperial.strFeet;
            pipeLengthUnits.Text = BelsaVia.ConvertMetricImperial.strFeet;
            bulkPipeLengthUnits.Text = BelsaVia.ConvertMetricImperial.strFeet;
            daCoverageAreaUnits.Text = BelsaVia.ConvertMetricImperial.strFeet2;
            daDensityUnits.Text = BelsaVia.ConvertMetricImperial.strGpmFt2;
            daPressureUnits.Text = BelsaVia.ConvertMetricImperial.strPsi;
            // Exactly one of the two coverage area editors is visible, depending on whether the
            // metric or imperial system is active.
            this.impDACoverageAreaMetric.Visibility = (BelsaVia.ConvertMetricImperial.isMetric) ? Visibility.Visible : Visibility.Hidden;
            this.impDACoverageArea.Visibility = (BelsaVia.ConvertMetricImperial.isImperial) ? Visibility.Visible : Visibility.Hidden;

            lblMessage.Text = "";
            imgShowMe.Visibility = Visibility.Hidden;
            imgShowMe.Source = ZenbeRel.res.imageSource("showMe");
            imgShowURL.Visibility = Visibility.Hidden;
            imgShowURL.Source = ZenbeRel.res.imageSource("play_video");
            //get and display any validation messages.
            Messages_messagesChanged("init",table.messages.validationMessage, table.messages.validationMessageGid, table.messages.validationMessageURL);
        }
        /// <summary>
        /// Setting a DataContext to the same object does not refresh its bindings. Each panel is
        /// therefore cleared and then set again, so the pipe and node panels re-read selection data
        /// that changed in place. The enabled state of inputs follows the new selection type.
        /// </summary>
        private void updateSelectionBind()
        {
            detailGrid.DataContext = null;
            detailGrid.DataContext = viewModel.selection.selected_pipe_data;
            nodeGrid.DataContext = null;
            nodeGrid.DataContext = viewModel.selection.selected_node_data;
            updateEnabledInputs();
        }
        /// <summary>
        /// Enables controls according to what is selected. A node enables pipe creation and the
        /// node fields. A pipe enables deletion and the pipe fields. Nothing selected disables all
        /// of them.
        /// </summary>
        private void updateEnabledInputs()
        {
            if (viewModel.selection.selected_type == SelectedModelObject.SelectedObjectType.NODE)
            {
                this.btnCreateNewPipe.IsEnabled = true;
                this.btnDeletePipe.IsEnabled = false;
                this.nodeStartNode.IsEnabled = true;
                this.nodeElevation.IsEnabled = true;
                this.isSignificant.IsEnabled = true;
                this.disablePipeInputs();
            }
            else if (viewModel.selection.selected_type == SelectedModelObject.SelectedObjectType.PIPE)
            {
                this.btnDeletePipe.IsEnabled = true;
                this.btnCreateNewPipe.IsEnabled = false;
                this.nodeStartNode.IsEnabled = false;
                this.nodeElevation.IsEnabled = false;
                this.isSignificant.IsEnabled = false;
                this.enablePipeInputs();
            }
            else
            {
                this.btnCreateNewPipe.IsEnabled = false;
                this.btnDeletePipe.IsEnabled = false;
                this.nodeStartNode.IsEnabled = false;
                this.nodeElevation.IsEnabled = false;
                this.isSignificant.IsEnabled = false;
                this.disablePipeInputs();
            }

        }
        /// <summary>
        /// Enables the pipe detail fields and gives the components editor its active colours and
        /// visible hint.
        /// </summary>
        private void enablePipeInputs()
        {
            this.length.IsEnabled = true;
            this.cbxPipeSize.IsEnabled = true;
            this.cbxPipeDirection.IsEnabled = true;
            this.cbxPipeSchedule.IsEnabled = true;
            this.startNode.IsEnabled = true;
            this.endNode.IsEnabled = true;
            this.startElevation.IsEnabled = true;
            this.endElevation.IsEnabled = true;
            this.cmbComponents.IsEnabled = true;
            this.bdComponentsEditor.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF7FBFF"));
            this.bdComponentsEditor.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF017CE3"));
            this.txtComponentsHint.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Mirror of enablePipeInputs. It disables the same fields, greys the components editor and
        /// hides its hint.
        /// </summary>
        private void disablePipeInputs()
        {
            this.length.IsEnabled = false;
            this.cbxPipeSize.IsEnabled = false;
            this.cbxPipeDirection.IsEnabled = false;
            this.cbxPipeSchedule.IsEnabled = false;
            this.startNode.IsEnabled = false;
            this.endNode.IsEnabled = false;
            this.startElevation.IsEnabled = false;
            this.endElevation.IsEnabled = false;
            this.cmbComponents.IsEnabled = false;
            this.bdComponentsEditor.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE9E9E9"));
            this.bdComponentsEditor.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFBDBDBD"));
            this.txtComponentsHint.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Makes the selected pipe the current row of the pipes table. Later calls in this file
        /// depend on that row: getRow, ComponentIds, clearComponents, setQtyIdx and
        /// recalcValuesCurrentRow. It returns false, leaving the table row unchanged, when no
        /// project is open or the selected pipe id is not positive.
        /// </summary>
        private bool trySetSelectedPipeRow(out long pipeId)
        {
            pipeId = viewModel.selection.selected_pipe_data.Id;
            if (!fileManager.projectIsOpen || pipeId <= 0)
            {
                return false;
            }

            table.pipes.setRowId(pipeId);
            return true;
        }
        /// <summary>
        /// Re-reads the selected pipe's data after a table change and rebinds the panels,
        /// optionally rebuilding the diameter list too. It does nothing unless a pipe is selected.
        /// </summary>
        private void refreshSelectedPipeComponents(bool bindPipeSizesToo = false)
        {
            if (viewModel.selection.selected_type != SelectedModelObject.SelectedObjectType.PIPE)
            {
                return;
            }

            viewModel.selection.selected_pipe_data.updateData();
            if (bindPipeSizesToo)
            {
                bindSelectedPipeSizes();
            }
            updateSelectionBind();
        }
        /// <summary>
        /// Opens the shared component manager window for the selected pipe. The window is created
        /// on first use and later only repointed at the new row. It returns without opening
        /// anything if no pipe row could be made current.
        /// </summary>
        private void showSelectedPipeComponentManager()
        {
            if (!trySetSelectedPipeRow(out _))
            {
                return;
            }

            var row = table.pipes.getRow();
            if (MainWindow.componentManagerWindow == null)
            {
                MainWindow.componentManagerWindow = new ComponentMgr(row);
            }
            else
            {
                ((ComponentMgr)MainWindow.componentManagerWindow).SetCurrentDataRow(row);
            }
            MainWindow.componentManagerWindow.Show();
            MainWindow.componentManagerWindow.Visibility = Visibility.Hidden;
            MainWindow.componentManagerWindow.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Fills the components drop-down when it opens, using the selected pipe's component ids
        /// and flexible pipe length data. With no valid pipe the list is set to null. Exceptions
        /// are logged as warnings and the popup stays as it was.
        /// </summary>
        private void GridComboBoxComponent_popupOpen(object sender)
        {
            try
            {
                var cmb = (ControlLib.GridComboBoxComponent)sender;
                if (!trySetSelectedPipeRow(out _))
                {
                    cmb.dtComponents = null;
                    return;
                }

                cmb.dtComponents = table.components.getCurrentFavoritesLastComponent(table.pipes.ComponentIds, table.pipes.FlexGidLen);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vCalcRevit, "Render3D GridComboBoxComponent_popupOpen " + ex.Message);
            }
        }
        /// <summary>
        /// Writes component edits from the drop-down back to the selected pipe. A clear request
        /// removes all components and recalculates. Otherwise the grid is compared row by row
        /// against its original values. For example, a row with qty 2 and qty_orig 1 marks a
        /// change, and so does any changed fav flag. With no change, nothing is written.
        /// </summary>
        private void GridComboBoxComponent_valueChanged(object sender, DataTable sourceDataGrid)
        {
            if (!fileManager.projectIsOpen || sourceDataGrid == null)
            {
                return;
            }

            if (!trySetSelectedPipeRow(out _))
            {
                return;
            }

            if (sender is ControlLib.GridComboBoxComponent cmb && cmb.ClearComponents)
            {
                table.pipes.clearComponents(false);
                table.pipes.recalcValuesCurrentRow();
                refreshSelectedPipeComponents();
                return;
            }

            var changed = false;
            foreach (DataRow dr in sourceDataGrid.Rows)
            {
                if ((long)dr["qty"] != (long)dr["qty_orig"] || (string)dr["fav"] != (string)dr["fav_orig"])
                {
                    changed = true;
                    break;
                }
            }

            if (!changed)
            {
                return;
            }

            // Components are rebuilt from scratch. All components are cleared, then each row with
            // a non-zero quantity is added again. Favourites are collected from every row,
            // including rows with zero quantity. The saved favourites list is the gids joined by
            // commas, so "A" and "B" become "A,B".
            table.pipes.clearComponents(false);
            var fav = new List<string>();
            foreach (DataRow dr in sourceDataGrid.Rows)
            {
                var gid = (string)dr["gid"];
                if ((string)dr["fav"] == "Y")
                {
                    fav.Add(gid);
                }
                var qty = (long)dr["qty"];

                if (qty != 0)
                {
                    // Loading the component first makes ComponentType describe this gid. For a
                    // flexible pipe, the length prompt is shown only when it reports a valid
                    // component, and it runs before the quantity is set.
                    table.components.read(gid);
                    if (table.components.ComponentType == (long)ComponentRecord.eComponentType.FlexPIPE)
                    {
                        var async = new vCalc.tabs.PromptForFlexLength(gid);
                        if (async.validFlexComponent)
                        {
                            async.ShowDialog();
                        }
                    }
                    table.pipes.setQtyIdx(qty, gid, true, false);
                }
            }
            configNameSpace.configHA.FavoriteComponents = String.Join(",", fav);

            // After all quantities are set, the row values are recalculated once and the panels
            // are rebound.
            table.pipes.recalcValuesCurrentRow();
            refreshSelectedPipeComponents();
        }
        /// <summary>
        /// Handles buttons inside the components popup, chosen by the button's element name. The
        /// help button opens a topmost help window. The manager button closes the popup and opens
        /// the component manager. Any other button does the same and then jumps to the clicked
        /// row's component when that row has a gid column. With no open project or no valid pipe,
        /// the popup is closed and nothing else happens. Exceptions are logged as warnings.
        /// </summary>
        private void GridComboBoxComponent_buttonClick(object sender, object button, DataTable dataTable, DataRow dataRow)
        {
            try
            {
                var cmb = (ControlLib.GridComboBoxComponent)sender;
                if (!fileManager.projectIsOpen)
                {
                    cmb.closePopup(false);
                    return;
                }
                if (!trySetSelectedPipeRow(out _))
                {
                    cmb.closePopup(false);
                    return;
                }
                switch (((FrameworkElement)button).Name)
                {
                    case "btnHelp":
                        {
                            var hicd = new HelpInsertComponent();
                            hicd.Show();
                            hicd.Topmost = true;
                            break;
                        }

                    case "btnCMgr":
                        cmb.closePopup(false);
                        this.showSelectedPipeComponentManager();
                        break;

                    default:
                        {
                            cmb.closePopup(false);
                            this.showSelectedPipeComponentManager();
                            if (dataRow != null && dataRow.Table.Columns.Contains("gid"))
                            {
                                ((ComponentMgr)MainWindow.componentManagerWindow).goToComponent((string)dataRow["gid"]);
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vCalcRevit, "Render3D GridComboBoxComponent_buttonClick " + ex.Message);
            }
        }
        /// <summary>
        /// Inserts a pipe starting at the selected node. When follow mode is on, the returned id is
        /// positive and the view model has a node under that id, that node becomes the new
        /// selection and the panels are rebound.
        /// </summary>
        private void BtnCreateNewPipe_Click(object sender, RoutedEventArgs e)
        {
            long _createdPipeId = viewModel.selection.selected_node_data.insertPipe();

            if (viewModel.selection.selected_node_data.FollowNewNodes && _createdPipeId > 0 && viewModel.nodes.ContainsKey(_createdPipeId))
            {
                viewModel.selection.selectNode(viewModel.nodes[_createdPipeId]);
                this.updateSelectionBind();
            }
        }
        private void BtnDeletePipe_Click(object sender, RoutedEventArgs e)
        {
            viewModel.selection.selected_pipe_data.delete();
        }
        /// <summary>
        /// Reacts to design area changes unless skipDAChanged is set. With no validation message
        /// pending, the show-me and video icons are hidden, their click handlers removed, and the
        /// project safety text shown instead. A redraw follows only when tab2 is not loaded.
        /// </summary>
        void DesignAreas_designAreaChanged(string actionName)
        {
            if (skipDAChanged)
            {
                return;
            }
            //000 reset any message
            if (vCalcData.table.messages.validationMessageLevel == BelsaVia.eValidationLevel.None)
            {
                imgShowMe.Visibility = Visibility.Hidden;
                imgShowURL.Visibility = Visibility.Hidden;
                imgShowMe.MouseUp -= imgShowMe_MouseUp;
                lblMessage.MouseUp -= imgShowMe_MouseUp;
                imgShowURL.MouseUp -= imgShowURL_MouseUp;
                lblMessage.Text = vCalcData.table.projectInformation.strSafety;
            }
            if (DalsaVia.appInfo.mainWindow.tab2.IsLoaded)
            {
                return;
            }
            redraw();
        }
        /// <summary>
        /// Only "update" actions from sprinklers trigger a redraw; all other actions are ignored.
        /// </summary>
        void Sprinklers_sprinklersChanged(string actionName)
        {
            if (actionName == "update")
            { 
                redraw();
            }
        }

        /// <summary>
        /// Full refresh: the scene is drawn again, then whichever pipe or node is selected re-reads
        /// its data and the panels rebind. The pipe branch also rebuilds the diameter list, since
        /// the pipe's schedule may have changed. Input enabling is re-evaluated even when nothing
        /// is selected.
        /// </summary>
        private void redraw()
        {
            viewModel.draw();
            if (viewModel.selection.selected_type == SelectedModelObject.SelectedObjectType.PIPE)
            {
                viewModel.selection.selected_pipe_data.updateData();
                bindSelectedPipeSizes();
                updateSelectionBind();
            }
            else if (viewModel.selection.selected_type == SelectedModelObject.SelectedObjectType.NODE)
            {
                viewModel.selection.selected_node_data.updateData();
                updateSelectionBind();
            }
            updateEnabledInputs();
        }
        /// <summary>
        /// Maps pipe change actions to refresh work. "insert" and "delete" redraw. "update" redraws
        /// only when the calculation state is not noErrors. "deleteresults" and "showResults"
        /// refresh results only. "create" and unknown actions do nothing.
        /// </summary>
        void Pipes_pipeChangedEvent(string actionName,Int64 id)
        {
            if (actionName == "create")
            {
            }
            else if (actionName == "insert")
            {
                redraw();
            }
            else if (actionName == "update")
            {
                if (hydraulicCalculation.calcState != eCalcStatus.noErrors)
                {
                    redraw();
                }
            }
            else if (actionName == "delete")
            {
                redraw();
            }
            else if (actionName == "deleteresults")
            {
                refreshResultsInView();
            }
            else if (actionName == "showResults")
            {
                refreshResultsInView();
            }
        }
        private void mainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Shows a validation message and its optional actions. Click handlers are detached first;
        /// removing a handler that is not attached does nothing, so repeated calls never stack
        /// handlers. A gid that is not "" shows the show-me icon and makes both the icon and the
        /// message text clickable. A URL that is not "" shows the video icon. A null gid or URL
        /// counts as present, since only "" is tested.
        /// </summary>
        void Messages_messagesChanged(string action, string msg = "",string msgGid = "", string msgUrl = "")
        {
            //000 reset the message area
            imgShowMe.Visibility = Visibility.Hidden;
            imgShowURL.Visibility = Visibility.Hidden;
            lblMessage.MouseUp -= imgShowMe_MouseUp;
            imgShowURL.MouseUp -= imgShowURL_MouseUp;
            imgShowMe.MouseUp -= imgShowMe_MouseUp;
            //get and display any showme /video messages.
            if (msgGid != "")
            {
                imgShowMe.Visibility = Visibility.Visible;
                imgShowMe.MouseUp += imgShowMe_MouseUp;
                lblMessage.MouseUp += imgShowMe_MouseUp;
            }
            if (msgUrl != "")
            {
                imgShowURL.Visibility = Visibility.Visible;
                imgShowURL.MouseUp += imgShowURL_MouseUp;
            }
            //001 update the message area
            lblMessage.Text = msg;

        }
        /// <summary>
        /// Opens the show-me help for the current validation message in the messages table.
        /// </summary>
        void imgShowMe_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vCalcData.table.messages.ShowMeMessage();
        }
        /// <summary>
        /// Opens the video link for the current validation message in the messages table.
        /// </summary>
        void imgShowURL_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vCalcData.table.messages.ShowUrl();
        }
    }
}
