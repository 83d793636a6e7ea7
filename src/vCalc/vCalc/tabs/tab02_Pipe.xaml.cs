/*
 * Shows the open project's pipe sections in an editable WPF DataGrid bound to the default view of
 * vCalcData.table.pipes.dt, and writes cell edits, combo-popup choices and component picks back
 * through the pipes table object's setRow and property setters. Page_Loaded localizes headers,
 * fills the design-area combo and the grid, then subscribes to data-layer and control events;
 * Page_Unloaded clears any drag state and unsubscribes. ApplyPipeFilters builds one RowFilter from
 * the "Show only flowing" toggle and the submitted node-name search, and that same view state
 * decides whether rows may be reordered with the drag handle. A drag snapshots the visible rows
 * and an id-to-index map on the first real move, resolves the target from the hovered row and
 * which half of it the pointer is in, and on drop writes the new 1-based position to DisplayId.
 * Right-clicking node cells opens a reset/swap dialog, and right-clicking order cells in
 * display-order mode offers a "Move to..." prompt.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Data;
using System.Collections.Generic;
using System.Windows.Input;

using ZenbeRel;
using System.Windows.Threading;

using DialogResult = System.Windows.Forms.DialogResult;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;


namespace vCalc.tabs
{
    /// <summary>
    /// Interaction logic for tab2_pipe.xaml
    /// </summary>
    public partial class tab02_Pipe : Page
    {
        /// <summary>
        /// Trimmed text of the last submitted node search; empty means no name filter. It changes
        /// only in SubmitNodeSearch and ClearNodeSearchState, so typing in txtNodeSearch filters
        /// nothing until Enter or the Search button.
        /// </summary>
        private string activeNodeSearch = string.Empty;

        /// <summary>
        /// Data format key that marks a drag as a pipe row reorder; CanProcessPipeRowDrag rejects
        /// drag data lacking it, so drags from other sources never reach the reorder logic.
        /// </summary>
        private const string PipeRowDragFormat = "vCalc.pipeRowDrag";
        /// <summary>
        /// Values written to DataGridRow.Tag to mark whether a drop would land above or below the
        /// hovered row; ClearPipeDropCue puts Tag back to null.
        /// </summary>
        private const string PipeDropCueBeforeTag = "PipeDropCueBefore";
        private const string PipeDropCueAfterTag = "PipeDropCueAfter";

        /// <summary>
        /// Mouse-down position relative to dgvPipe; null means no drag is pending, and
        /// PreviewMouseMove measures the drag threshold from this point.
        /// </summary>
        private Point? pipeDragStartPoint;
        /// <summary>
        /// id column value of the row under the handle, used as the key into
        /// pipeDragRowIndexLookup; 0 when nothing is pending.
        /// </summary>
        private long pipeDragSourceId;
        private DataRowView pipeDragSourceRowView;
        /// <summary>
        /// Visible rows in grid order, captured once when the drag really starts, so every DragOver
        /// and the Drop compute indexes against the same fixed order.
        /// </summary>
        private List<DataRowView> pipeDragRowsSnapshot;
        /// <summary>
        /// Maps each snapshot row's id to its index in pipeDragRowsSnapshot; a duplicate id keeps
        /// the later index.
        /// </summary>
        private Dictionary<long, int> pipeDragRowIndexLookup;
        /// <summary>
        /// Row that currently carries the drop-cue Tag, remembered so the cue can be removed when
        /// it moves or the drag ends.
        /// </summary>
        private DataGridRow pipeDropCueRow;
        private bool pipeDropCueInsertBefore;
        /// <summary>
        /// True only while DragDrop.DoDragDrop runs, which blocks until the drop or cancel; it
        /// blocks a nested drag start and stops UpdatePipeDragHandleVisibility and mouse-up from
        /// wiping source state mid-drag.
        /// </summary>
        private bool pipeRowDragInProgress;

        /// <summary>
        /// Static handle to the grid, assigned in the constructor; each new page instance
        /// overwrites it.
        /// </summary>
        public static DataGrid dgvMe;

        /// <summary>
        /// Signature of tab02CellChanged: an action name and the current row passed as object (a
        /// DataRow when raised from this page).
        /// </summary>
        public delegate void tab02CellChangedEventDelegate(string actionName, object currentDataRow);
        /// <summary>
        /// Raised by DgvPipe_CurrentCellChanged with "CurrentCellChanged" and the current DataRow;
        /// being static, listeners receive changes from whichever instance raises it.
        /// </summary>
        public static event tab02CellChangedEventDelegate tab02CellChanged;

        /// <summary>
        /// Wires the showMeError handlers here rather than in eventsOn, so they stay attached
        /// across Unloaded/Loaded cycles and eventsOff never removes them.
        /// </summary>
        public tab02_Pipe()
        {
            InitializeComponent();

            dgvMe = dgvPipe;

            frame_Messages.showMeError += new frame_Messages.showMeErrorDelegate(Frame_Messages_showMeError);
            vCalcData.Messages.showMeError += new vCalcData.Messages.showMeErrorDelegate(Frame_Messages_showMeError);
        }

        /// <summary>
        /// Pushes a finished text-cell edit into the data layer: the column's binding path names
        /// the field and the editing TextBox text is handed to setFieldValue as a string. Edits in
        /// any column whose runtime type name is not DataGridTextColumn are cancelled here, and any
        /// exception (a failed cast or a throwing setter) cancels the edit too, so the cell shows
        /// its old value.
        /// </summary>
        private void DgvPipe_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // An Escape/cancelled edit returns before anything is written.
            if (e.EditAction == DataGridEditAction.Cancel)
                return;
            try
            {
                System.Windows.FrameworkElement element = e.EditingElement;
                DataRow dr = ((DataRowView)e.Row.Item).Row;
                // The check compares the exact type name, so a class derived from
                // DataGridTextColumn is cancelled as well.
                if (e.Column.GetType().Name != "DataGridTextColumn")
                {
                    e.Cancel = true;
                    return;
                }
                String bindingPath = ((System.Windows.Data.Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                String newStringValue = ((TextBox)e.EditingElement).Text;

                // The write only happens when the grid has a current item; BeginEdit and EndEdit
                // bracket it on that row view, while setRow positions the data layer on the row
                // that owns the edited cell.
                DataRowView drv = (DataRowView)dgvPipe.CurrentItem;
                if (drv != null)
                {
                    drv.BeginEdit();
                    vCalcData.table.pipes.setRow(dr);
                    vCalcData.table.pipes.setFieldValue(bindingPath, newStringValue);
                    drv.EndEdit();
                }
            }
            catch
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree for the first descendant of type T: each child is
        /// tested before its own subtree is searched, in child index order. Returns null when no
        /// descendant matches; for example, if child 0 is a Border holding a ScrollViewer and T is
        /// ScrollViewer, that inner ScrollViewer is returned before child 1 is looked at.
        /// </summary>
        public static T GetVisualChild<T>(Visual parent) where T : Visual
        {
            T child = default(T);
            int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < numVisuals; i++)
            {
                Visual v = (Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T;

                if (child == null)
                {
                    child = GetVisualChild<T>(v);
                }

                if (child != null) return child;
            }

            return child;
        }

        /// <summary>
        /// Rebuilds the page for a newly opened or changed project; "close" is ignored. The node
        /// search is cleared first so an old term doesn't filter the new project's rows.
        /// </summary>
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            if (action == "close") return;

            ClearNodeSearchState();

            // Detaches the combo handler so the combo rebuild doesn't trigger a design-area read
            // through CbxDesignArea_SelectionChanged.
            cbxDesignArea.SelectionChanged -= new SelectionChangedEventHandler(CbxDesignArea_SelectionChanged);
            reloadCombo();
            reloadDataGrid();

            // bindControls turns the flowing toggle off, so ApplyPipeFilters afterwards leaves
            // only the cleared search in effect, which gives an empty RowFilter.
            bindControls();
            ApplyPipeFilters();
            showHideFlowing();

            // reloadCombo reattaches this handler itself, so it is removed once more before adding
            // to keep exactly one subscription.
            cbxDesignArea.SelectionChanged -= new SelectionChangedEventHandler(CbxDesignArea_SelectionChanged);
            cbxDesignArea.SelectionChanged += new SelectionChangedEventHandler(CbxDesignArea_SelectionChanged);
        }

        /// <summary>
        /// Removes every subscription eventsOn adds; delegate removal matches on target and method,
        /// so fresh delegate instances work. Because static events hold references to this page,
        /// leaving them attached would keep an unloaded page reacting to data changes.
        /// </summary>
        private void eventsOff()
        {
            vCalcData.Pipes.pipeChangedEvent -= new vCalcData.Pipes.pipeChangedEventDelegate(Pipes_pipeChangedEvent);
            vCalcData.BulkPipes.bulkPipeChangedEvent -= new vCalcData.BulkPipes.bulkPipeChangedEventDelegate(BulkPipes_bulkPipeChangedEvent);
            vCalcData.ProjectInformation.configChangedEvent -= new vCalcData.ProjectInformation.configChangedEventDelegate(ProjectInformation_configChangedEvent);
            vCalc.helpers.fileManager.projectChangedEvent -= new vCalc.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            BelsaVia.ConvertMetricImperial.massSystemChangedEvent -= new BelsaVia.ConvertMetricImperial.massSystemChangedEventDelegate(Tab02_Pipe_massSystemChangedEvent);
            vCalcData.DesignAreas.designAreaChanged -= new vCalcData.DesignAreas.designAreaChangedEventDelegate(DesignAreas_designAreaChanged);
            vCalcData.Sprinklers.sprinklersChanged -= new vCalcData.Sprinklers.sprinklersChangedEventDelegate(Sprinklers_sprinklersChanged);
            vCalc.Calculations.hydraulicCalculation.calculationStateChangedEvent -= new vCalc.Calculations.hydraulicCalculation.calculationStateChangedDelegate(HydraulicCalculation_calculationStateChangedEvent);
            vCalcData.NodeNames.bulkRenameEvent -= new vCalcData.NodeNames.bulkRenameEventDelagate(NodeNames_bulkRenameEvent);

            btnShowFlowing.Click -= new EventHandler(BtnShowFlowing_Click);
            res.localizationEvent -= new res.localizationEventDelegate(localize);
            dgvPipe.CurrentCellChanged -= new EventHandler<EventArgs>(DgvPipe_CurrentCellChanged);
            dgvPipe.CellEditEnding -= new EventHandler<DataGridCellEditEndingEventArgs>(DgvPipe_CellEditEnding);
            dgvPipe.MouseRightButtonDown -= new MouseButtonEventHandler(DgvPipe_MouseRightButtonDown);
            dgvPipe.Sorting -= new DataGridSortingEventHandler(DgvPipe_Sorting);
            dgvPipe.PreviewKeyDown -= new KeyEventHandler(DgvPipe_PreveiwKeyDown);
            btnAdd.MouseUp -= new MouseButtonEventHandler(BtnAdd_MouseUp);
            btnDeleteNonFlowing.MouseUp -= new MouseButtonEventHandler(BtnDeleteNonFlowing_MouseUp);
            btnFlipColumns.MouseUp -= new MouseButtonEventHandler(BtnFlipColumns_MouseUp);
            btnNodeSearch.MouseUp -= new MouseButtonEventHandler(BtnNodeSearch_MouseUp);
            btnNodeSearchReset.MouseUp -= new MouseButtonEventHandler(BtnNodeSearchReset_MouseUp);
            txtNodeSearch.KeyDown -= new KeyEventHandler(TxtNodeSearch_KeyDown);
            cbxDesignArea.SelectionChanged -= new SelectionChangedEventHandler(CbxDesignArea_SelectionChanged);
            vCalcData.NodeNames.nodenameChanged -= new vCalcData.NodeNames.nodenameChangedEventDelegate(NodeNames_nodenameChanged);
        }

        /// <summary>
        /// Unit labels in headers depend on the mass system, so headers are rebuilt and the grid
        /// rebound from the already loaded table without reading it again.
        /// </summary>
        private void Tab02_Pipe_massSystemChangedEvent(long newMassSystem)
        {
            localize();
            reloadDataGrid(false);
        }

        /// <summary>
        /// Starts with eventsOff so a second Loaded (pages reload when navigated back to) does not
        /// stack duplicate handlers, including the two reloadCombo attaches on its own.
        /// </summary>
        private void eventsOn()
        {
            eventsOff();

            vCalcData.Pipes.pipeChangedEvent += new vCalcData.Pipes.pipeChangedEventDelegate(Pipes_pipeChangedEvent);
            vCalcData.BulkPipes.bulkPipeChangedEvent += new vCalcData.BulkPipes.bulkPipeChangedEventDelegate(BulkPipes_bulkPipeChangedEvent);
            vCalcData.ProjectInformation.configChangedEvent += new vCalcData.ProjectInformation.configChangedEventDelegate(ProjectInformation_configChangedEvent);
            vCalc.helpers.fileManager.projectChangedEvent += new vCalc.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            BelsaVia.ConvertMetricImperial.massSystemChangedEvent += new BelsaVia.ConvertMetricImperial.massSystemChangedEventDelegate(Tab02_Pipe_massSystemChangedEvent);
            vCalcData.DesignAreas.designAreaChanged += new vCalcData.DesignAreas.designAreaChangedEventDelegate(DesignAreas_designAreaChanged);
            vCalcData.Sprinklers.sprinklersChanged += new vCalcData.Sprinklers.sprinklersChangedEventDelegate(Sprinklers_sprinklersChanged);
            vCalc.Calculations.hydraulicCalculation.calculationStateChangedEvent += new vCalc.Calculations.hydraulicCalculation.calculationStateChangedDelegate(HydraulicCalculation_calculationStateChangedEvent);
            vCalcData.NodeNames.bulkRenameEvent += new vCalcData.NodeNames.bulkRenameEventDelagate(NodeNames_bulkRenameEvent);

            btnShowFlowing.Click += new EventHandler(BtnShowFlowing_Click);
            res.localizationEvent += new res.localizationEventDelegate(localize);
            dgvPipe.CurrentCellChanged += new EventHandler<EventArgs>(DgvPipe_CurrentCellChanged);
            dgvPipe.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(DgvPipe_CellEditEnding);
            dgvPipe.MouseRightButtonDown += new MouseButtonEventHandler(DgvPipe_MouseRightButtonDown);
            dgvPipe.Sorting += new DataGridSortingEventHandler(DgvPipe_Sorting);
            dgvPipe.PreviewKeyDown += new KeyEventHandler(DgvPipe_PreveiwKeyDown);
            btnAdd.MouseUp += new MouseButtonEventHandler(BtnAdd_MouseUp);
            btnDeleteNonFlowing.MouseUp += new MouseButtonEventHandler(BtnDeleteNonFlowing_MouseUp);
            btnFlipColumns.MouseUp += new MouseButtonEventHandler(BtnFlipColumns_MouseUp);
            btnNodeSearch.MouseUp += new MouseButtonEventHandler(BtnNodeSearch_MouseUp);
            btnNodeSearchReset.MouseUp += new MouseButtonEventHandler(BtnNodeSearchReset_MouseUp);
            txtNodeSearch.KeyDown += new KeyEventHandler(TxtNodeSearch_KeyDown);
            cbxDesignArea.SelectionChanged += new SelectionChangedEventHandler(CbxDesignArea_SelectionChanged);
            vCalcData.NodeNames.nodenameChanged += new vCalcData.NodeNames.nodenameChangedEventDelegate(NodeNames_nodenameChanged);
        }

        /// <summary>
        /// Node renames change names stored in pipe rows, so the table is re-read once here and the
        /// grid rebound without a second read.
        /// </summary>
        private void NodeNames_bulkRenameEvent()
        {
            vCalcData.table.pipes.read();
            reloadDataGrid(false);
        }

        /// <summary>
        /// Swaps start and end values after confirmation. With more than one design area row it
        /// flips every section straight away; with one or none it asks whether to flip only
        /// sections with negative flow, passing true to flipColumns for that choice and false for
        /// all. Failures are logged through log.fatal rather than thrown.
        /// </summary>
        private void BtnFlipColumns_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clears the button's Selected state at once, before the modal prompt appears.
            btnFlipColumns.Selected = false;

            string msgStr = "Are you sure you want to swap the values of the Start / End columns?" + Environment.NewLine
                + "Warning: We recommend saving a backup copy of your project before proceeding.";

            DialogResult dr = BelsaVia.MsgBox.Show(msgStr, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);

            if (dr == DialogResult.Yes)
            {
                // The negative-flow question is skipped here, so multi-area projects always get
                // the full flip.
                if (vCalcData.table.designAreas.dt.Rows.Count > 1)
                {
                    try
                    {
                        vCalcData.table.pipes.flipColumns(false);
                    }
                    catch (Exception ex)
                    {
                        BelsaVia.log.fatal(BelsaVia.log.eApp.VIKINGCALC, "flipColumns() unable to flip: " + ex.Message, true);
                    }
                    return;
                }

                dr = BelsaVia.MsgBox.Show(
                    "Would you like to only swap the sections with negative flows?",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Asterisk);
                if (dr == DialogResult.Yes)
                {
                    try
                    {
                        vCalcData.table.pipes.flipColumns(true);
                    }
                    catch (Exception ex)
                    {
                        BelsaVia.log.fatal(BelsaVia.log.eApp.VIKINGCALC, "flipColumns() unable to flip: " + ex.Message, true);
                    }
                }
                else if (dr == DialogResult.No)
                {
                    try
                    {
                        vCalcData.table.pipes.flipColumns(false);
                    }
                    catch (Exception ex)
                    {
                        BelsaVia.log.fatal(BelsaVia.log.eApp.VIKINGCALC, "flipColumns() unable to flip: " + ex.Message, true);
                    }
                }
            }
        }

        /// <summary>
        /// Any node name change, whatever the action or id, refreshes node names across all pipe
        /// rows; both arguments are ignored.
        /// </summary>
        private void NodeNames_nodenameChanged(string action, long id)
        {
            vCalcData.table.pipes.updateAllNodeNames();
        }

        /// <summary>
        /// Deletes every non-flowing pipe after a confirmation that quotes the flowing and
        /// non-flowing counts; the counts are computed when the prompt is built, before the user
        /// answers. This handler does not reload the grid itself.
        /// </summary>
        private void BtnDeleteNonFlowing_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            btnDeleteNonFlowing.Selected = false;

            string msgStr = "Are you sure you want to delete all non-flowing pipes from your project?" + Environment.NewLine
                + "There are " + vCalcData.table.bulkPipes.GetDistinctFlowingPipeCount().ToString() + " flowing pipes and "
                + vCalcData.table.bulkPipes.GetDistinctNonFlowingPipeCount().ToString()
                + " non-flowing pipes." + Environment.NewLine
                + "This is not reversible!";

            DialogResult dr = BelsaVia.MsgBox.Show(msgStr, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);

            if (dr == DialogResult.Yes)
            {
                try
                {
                    vCalcData.table.bulkPipes.DeleteNonFlowingPipes();
                }
                catch (Exception ex)
                {
                    BelsaVia.log.fatal(BelsaVia.log.eApp.VIKINGCALC, "DeleteNonFlowingPipes() unable to delete? " + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// Bulk pipe changes can touch any row, so the whole pipes table is re-read before
        /// rebinding.
        /// </summary>
        private void BulkPipes_bulkPipeChangedEvent()
        {
            vCalcData.table.pipes.read();
            reloadDataGrid(false);
        }

        /// <summary>
        /// Every calculation status change re-evaluates whether the flowing toggle can be shown.
        /// </summary>
        private void HydraulicCalculation_calculationStateChangedEvent(vCalc.Calculations.eCalcStatus status)
        {
            showHideFlowing();
        }

        /// <summary>
        /// Shows the "Show only flowing" toggle and its label only when pipe rows exist and reading
        /// FlowDir completes without an exception; a missing table, zero rows or a throwing FlowDir
        /// getter collapses both.
        /// </summary>
        private void showHideFlowing()
        {
            if (vCalcData.table.pipes == null || vCalcData.table.pipes.dt == null || vCalcData.table.pipes.dt.Rows.Count == 0)
            {
                btnShowFlowing.Visibility = lblShowFlowing.Visibility = Visibility.Collapsed;
                return;
            }
            try
            {
                // The value is discarded; reading the property only tests whether it can be read.
                object x = vCalcData.table.pipes.FlowDir;
            }
            catch
            {
                btnShowFlowing.Visibility = lblShowFlowing.Visibility = Visibility.Collapsed;
                return;
            }

            btnShowFlowing.Visibility = lblShowFlowing.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The toggle's Selected state is read inside ApplyPipeFilters, so a click only needs to
        /// rebuild the filter.
        /// </summary>
        private void BtnShowFlowing_Click(object sender, EventArgs e)
        {
            getOnOff();
        }

        private void getOnOff()
        {
            ApplyPipeFilters();
        }

        /// <summary>
        /// The button's Selected flag is reset first, then the current textbox text is submitted.
        /// </summary>
        private void BtnNodeSearch_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnNodeSearch.Selected = false;
            SubmitNodeSearch();
        }

        private void TxtNodeSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Only the Return key submits; Handled stops the key from continuing to other
            // handlers.
            if (e.Key != Key.Return && e.Key != Key.Return) return;

            SubmitNodeSearch();
            e.Handled = true;
        }

        /// <summary>
        /// A null textbox text becomes empty, and an empty or all-space term removes the name
        /// filter on the next ApplyPipeFilters.
        /// </summary>
        private void SubmitNodeSearch()
        {
            activeNodeSearch = (txtNodeSearch.Text ?? string.Empty).Trim();
            ApplyPipeFilters();
        }

        /// <summary>
        /// Clears both the stored term and the textbox, then rebuilds the filter so every row
        /// matching the flowing toggle shows again.
        /// </summary>
        private void BtnNodeSearchReset_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnNodeSearchReset.Selected = false;
            ClearNodeSearchState();
            ApplyPipeFilters();
        }

        /// <summary>
        /// Only resets state; callers rebuild the filter themselves when they need it.
        /// </summary>
        private void ClearNodeSearchState()
        {
            activeNodeSearch = string.Empty;
            txtNodeSearch.Text = string.Empty;
        }

        /// <summary>
        /// Builds the view's RowFilter from up to two parts joined by AND: "hideRow = 0" when the
        /// flowing toggle is on, and a node-name substring match when a search is active. With no
        /// parts the filter becomes an empty string, which shows all rows. Example: toggle on with
        /// search A'1 gives hideRow = 0 AND (ISNULL([startNodeName], '') LIKE '%A''1%' OR
        /// ISNULL([endNodeName], '') LIKE '%A''1%').
        /// </summary>
        private void ApplyPipeFilters()
        {
            if (vCalcData.table.pipes == null || vCalcData.table.pipes.dt == null || vCalcData.table.pipes.dt.DefaultView == null)
            {
                return;
            }

            // setHidden receives the toggle state before the filter is rebuilt, so the data layer
            // sees the same state the hideRow part is based on.
            vCalcData.table.pipes.setHidden(btnShowFlowing.Selected);

            List<string> filters = new List<string>();

            if (btnShowFlowing.Selected)
            {
                filters.Add("hideRow = 0");
            }

            if (!string.IsNullOrEmpty(activeNodeSearch))
            {
                string escapedNodeSearch = EscapeDataViewLikeValue(activeNodeSearch);
                // ISNULL turns null node names into empty strings so LIKE always has a string; a
                // row matches when either end's name contains the term.
                filters.Add($"(ISNULL([startNodeName], '') LIKE '%{escapedNodeSearch}%' OR " +
                    $"ISNULL([endNodeName], '') LIKE '%{escapedNodeSearch}%')");
            }

            // Any non-empty filter disables drag reordering, so the handle column's visibility is
            // recomputed right after.
            vCalcData.table.pipes.dt.DefaultView.RowFilter = string.Join(" AND ", filters);
            UpdatePipeDragHandleVisibility();
        }

        /// <summary>
        /// Escapes a term for a DataView LIKE literal: a single quote is doubled so it stays inside
        /// the quoted string, and [, ], % and * are wrapped in brackets so they match literally
        /// instead of acting as wildcards or brackets. Example: 50%'s becomes 50[%]''s.
        /// </summary>
        private static string EscapeDataViewLikeValue(string value)
        {
            var builder = new System.Text.StringBuilder(value.Length);
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\'':
                        builder.Append("''");
                        break;
                    case '[':
                        builder.Append("[[]");
                        break;
                    case ']':
                        builder.Append("[]]");
                        break;
                    case '%':
                        builder.Append("[%]");
                        break;
                    case '*':
                        builder.Append("[*]");
                        break;
                    default:
                        builder.Append(ch);
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Turns the flowing toggle off without rebuilding the filter; callers apply filters
        /// afterwards.
        /// </summary>
        private void setOnOff()
        {
            btnShowFlowing.Selected = false;
        }

        /// <summary>
        /// Only the "reverse_input" setting affects this page; other names, or a missing
        /// projectInformation, are ignored.
        /// </summary>
        private void ProjectInformation_configChangedEvent(string configName)
        {
            if (vCalcData.table.projectInformation == null) return;
            if (configName == "reverse_input")
            {
                setReverseInputColumnOrder();
            }
        }

        /// <summary>
        /// The DataGrid performs the sort after Sorting is raised, so the handle check is queued on
        /// the dispatcher to run once SortDescriptions hold the new sort.
        /// </summary>
        private void DgvPipe_Sorting(object sender, DataGridSortingEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(UpdatePipeDragHandleVisibility));
        }

        /// <summary>
        /// Forwards the current row to tab02CellChanged listeners; nothing is raised when there is
        /// no current item or no subscriber.
        /// </summary>
        private void DgvPipe_CurrentCellChanged(object sender, EventArgs e)
        {
            if ((DataRowView)dgvPipe.CurrentItem == null) return;

            if (tab02CellChanged != null)
            {
                DataRow dr = ((DataRowView)dgvPipe.CurrentItem).Row;
                tab02CellChanged("CurrentCellChanged", dr);
            }
        }

        /// <summary>
        /// Reacts to pipe changes by action name: "insert" and "blank" re-read and rebind, "delete"
        /// does so only if the grid had items, "reorder" rebinds and reselects the moved row,
        /// "showResults" re-reads results into a non-empty table, and "create", "update" and
        /// unknown actions change nothing here.
        /// </summary>
        private void Pipes_pipeChangedEvent(string actionName, long id)
        {
            switch (actionName)
            {
                case "create":
                    break;

                case "insert":
                    reloadDataGrid();
                    break;

                case "update":
                    break;

                case "reorder":
                    refreshPipeGridAfterReorder(id);
                    break;

                case "blank":
                    reloadDataGrid();
                    break;

                case "delete":
                    if (dgvPipe.Items.Count > 0)
                    {
                        reloadDataGrid();
                        // UpdateLayout forces the grid to regenerate its rows at once after the
                        // reload.
                        dgvPipe.UpdateLayout();
                    }
                    break;

                case "showResults":
                    if (dgvPipe.Items.Count > 0)
                    {
                        vCalcData.table.pipes.readResults();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// localize runs first because it sets hdrDisplayId visibility, which the drag and filter
        /// logic reads; eventsOn runs last and starts with eventsOff, so the handlers reloadCombo
        /// has just attached are not doubled.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            reloadCombo();
            reloadDataGrid();
            showHideFlowing();

            eventsOn();
        }

        /// <summary>
        /// Clears any drop cue and pending drag before unsubscribing, so no row keeps a cue Tag and
        /// no stale source row survives to the next load.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearPipeDropCue();
            ClearPendingPipeRowDrag();

            eventsOff();
        }

        /// <summary>
        /// Records the row under the handle, the press point and its id; when no row is found the
        /// point is null and the id 0, so no drag can start. The row is made current so the grid's
        /// current row follows the dragged row; the drag itself starts only after the move
        /// threshold in PreviewMouseMove.
        /// </summary>
        private void DragHandle_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            pipeDragSourceRowView = GetPipeRowViewFromElement(sender as DependencyObject);
            pipeDragStartPoint = pipeDragSourceRowView == null ? null : e.GetPosition(dgvPipe);
            pipeDragSourceId = pipeDragSourceRowView == null ? 0 : GetPipeRowId(pipeDragSourceRowView);

            if (pipeDragSourceRowView != null)
            {
                dgvPipe.CurrentItem = pipeDragSourceRowView;
            }
        }

        /// <summary>
        /// Starts the reorder drag once the left button is held, a source row is pending and the
        /// pointer has moved at least the system minimum drag distance on either axis. If
        /// reordering isn't allowed by the current view the user is told why and the pending state
        /// is dropped. DoDragDrop blocks until drop or cancel, and the finally block clears the
        /// flag, the cue and the pending state on every outcome, including exceptions.
        /// </summary>
        private void DragHandle_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (pipeRowDragInProgress ||
                e.LeftButton != MouseButtonState.Pressed ||
                pipeDragStartPoint == null ||
                pipeDragSourceRowView == null)
            {
                return;
            }

            Point currentPosition = e.GetPosition(dgvPipe);
            // Both offsets must stay under their limits to keep waiting; with a 4-pixel minimum
            // each way, a move of 3 right and 2 down waits, while 5 right starts the drag.
            if (Math.Abs(currentPosition.X - pipeDragStartPoint.Value.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(currentPosition.Y - pipeDragStartPoint.Value.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            if (!CanDragReorderPipeRows())
            {
                BelsaVia.MsgBox.Show(
                    res.Str("Turn off Show only flowing and clear column sorting before dragging to reorder."),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);
                ClearPendingPipeRowDrag();
                return;
            }

            // The snapshot is taken before DoDragDrop so DragOver and Drop resolve indexes against
            // the rows as they looked when the drag began.
            if (!PreparePipeRowDragSnapshot())
            {
                ClearPendingPipeRowDrag();
                return;
            }

            pipeRowDragInProgress = true;
            try
            {
                // The payload is only the source id under the custom format; the source row itself
                // stays in the page's fields.
                DataObject dragData = new DataObject(PipeRowDragFormat, pipeDragSourceId);
                // Falls back to the grid as drag source when the sender isn't a DependencyObject.
                DependencyObject dragSource = sender as DependencyObject ?? dgvPipe;
                DragDrop.DoDragDrop(dragSource, dragData, DragDropEffects.Move);
            }
            finally
            {
                pipeRowDragInProgress = false;
                ClearPipeDropCue();
                ClearPendingPipeRowDrag();
            }

            e.Handled = true;
        }

        /// <summary>
        /// A click on the handle that never became a drag clears the pending start point and source
        /// row, so a later mouse move without a new press can't start a drag.
        /// </summary>
        private void DragHandle_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!pipeRowDragInProgress)
            {
                ClearPendingPipeRowDrag();
            }
        }

        /// <summary>
        /// Updates the drop cue and effect while dragging over the grid. A valid target sets the
        /// cue and shows Move, or None when the drop would leave the row where it is. Over the grid
        /// but not on a row (a header or a gap), the last cue and its effect are kept; outside the
        /// grid bounds the cue is cleared.
        /// </summary>
        private void DgvPipe_DragOver(object sender, DragEventArgs e)
        {
            if (!CanProcessPipeRowDrag(e))
            {
                e.Effects = DragDropEffects.None;
                ClearPipeDropCue();
                e.Handled = true;
                return;
            }

            DataGridRow targetRow;
            bool insertBefore;
            long newDisplayId;
            bool isNoOp;
            if (TryResolvePipeDropTarget(e, out targetRow, out insertBefore, out newDisplayId, out isNoOp))
            {
                SetPipeDropCue(targetRow, insertBefore);
                e.Effects = isNoOp ? DragDropEffects.None : DragDropEffects.Move;
            }
            else if (!IsPointInsidePipeGrid(e.GetPosition(dgvPipe)))
            {
                ClearPipeDropCue();
                e.Effects = DragDropEffects.None;
            }
            else
            {
                e.Effects = pipeDropCueRow == null ? DragDropEffects.None : DragDropEffects.Move;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Resolves the target again at the drop point instead of trusting the last cue. For a real
        /// move the data layer is positioned on the source row and the new 1-based position is
        /// assigned to DisplayId; this handler does not reload the grid itself. Failures are logged
        /// and shown to the user, and the finally block clears the cue and marks the event handled
        /// on every path, including the early returns.
        /// </summary>
        private void DgvPipe_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (!CanProcessPipeRowDrag(e))
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }

                DataGridRow targetRow;
                bool insertBefore;
                long newDisplayId;
                bool isNoOp;
                if (!TryResolvePipeDropTarget(e, out targetRow, out insertBefore, out newDisplayId, out isNoOp))
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }

                if (!isNoOp)
                {
                    vCalcData.table.pipes.setRow(pipeDragSourceRowView.Row);
                    vCalcData.table.pipes.DisplayId = newDisplayId;
                }

                e.Effects = DragDropEffects.Move;
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.VIKINGCALC, "Pipe row drag reorder failed: " + ex.Message, true);
                BelsaVia.MsgBox.Show(
                    res.Str("Unable to reorder the selected pipe section."),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);
                e.Effects = DragDropEffects.None;
            }
            finally
            {
                ClearPipeDropCue();
                e.Handled = true;
            }
        }

        /// <summary>
        /// DragLeave also fires when the pointer crosses between child elements inside the grid, so
        /// the cue is cleared only when the point is really outside the grid's bounds.
        /// </summary>
        private void DgvPipe_DragLeave(object sender, DragEventArgs e)
        {
            if (!IsPointInsidePipeGrid(e.GetPosition(dgvPipe)))
            {
                ClearPipeDropCue();
            }
        }

        /// <summary>
        /// All four conditions must hold; repeating CanDragReorderPipeRows during the drag means
        /// that a view change mid-drag stops drops from being accepted.
        /// </summary>
        private bool CanProcessPipeRowDrag(DragEventArgs e)
        {
            return pipeRowDragInProgress &&
                pipeDragSourceRowView != null &&
                e.Data.GetDataPresent(PipeRowDragFormat) &&
                CanDragReorderPipeRows();
        }

        /// <summary>
        /// Allows drag reordering only when the grid shows every row in display order: the pipes
        /// view exists, the display-order column and the grid are visible, the flowing toggle is
        /// off, the view has no RowFilter (so an active node search also blocks it), the DataView
        /// sort is empty or display_id ascending, and the grid has either no SortDescriptions or
        /// exactly one ascending on display_id. Example: a view Sort of [display_id] ASC normalizes
        /// to display_id asc and passes, while display_id DESC fails.
        /// </summary>
        private bool CanDragReorderPipeRows()
        {
            if (vCalcData.table.pipes == null ||
                vCalcData.table.pipes.dt == null ||
                vCalcData.table.pipes.dt.DefaultView == null)
            {
                return false;
            }

            // localize makes hdrDisplayId visible only for the PipeStyle1 display style, so every
            // other style disables dragging.
            if (hdrDisplayId.Visibility != Visibility.Visible || dgvPipe.Visibility != Visibility.Visible)
            {
                return false;
            }

            if (btnShowFlowing.Selected)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(vCalcData.table.pipes.dt.DefaultView.RowFilter))
            {
                return false;
            }

            string viewSort = NormalizePipeSort(vCalcData.table.pipes.dt.DefaultView.Sort);
            if (!string.IsNullOrEmpty(viewSort) && viewSort != "display_id" && viewSort != "display_id asc")
            {
                return false;
            }

            if (dgvPipe.Items.SortDescriptions.Count == 0)
            {
                return true;
            }

            if (dgvPipe.Items.SortDescriptions.Count == 1)
            {
                System.ComponentModel.SortDescription sortDescription = dgvPipe.Items.SortDescriptions[0];
                return String.Equals(sortDescription.PropertyName, "display_id", StringComparison.OrdinalIgnoreCase)
                    && sortDescription.Direction == System.ComponentModel.ListSortDirection.Ascending;
            }

            return false;
        }

        /// <summary>
        /// Shows the drag-handle column only when reordering is allowed. When it isn't, the cue is
        /// removed and the pending source is dropped, unless a drag is running, because
        /// DoDragDrop's finally block clears that state itself.
        /// </summary>
        private void UpdatePipeDragHandleVisibility()
        {
            if (hdrDrag == null)
            {
                return;
            }

            bool canDrag = CanDragReorderPipeRows();
            hdrDrag.Visibility = canDrag ? Visibility.Visible : Visibility.Collapsed;

            if (!canDrag)
            {
                ClearPipeDropCue();

                if (!pipeRowDragInProgress)
                {
                    ClearPendingPipeRowDrag();
                }
            }
        }

        /// <summary>
        /// Strips brackets, trims and lowercases a sort expression so it can be compared with plain
        /// strings; null or whitespace yields empty. Example: [display_id] ASC becomes display_id
        /// asc. Inner spacing is left as is, so two spaces before ASC would not match.
        /// </summary>
        private static string NormalizePipeSort(string sortExpression)
        {
            if (string.IsNullOrWhiteSpace(sortExpression))
            {
                return string.Empty;
            }

            return sortExpression.Replace("[", string.Empty)
                .Replace("]", string.Empty)
                .Trim()
                .ToLowerInvariant();
        }

        /// <summary>
        /// Turns the pointer position into a target row, a before/after side and a 1-based new
        /// display position. The outs start as a no-op and the method fails when there is no
        /// snapshot, the pointer isn't over a data row, or either id is missing from the snapshot.
        /// The pointer in the upper half of a row (at or above half its height) means insert before
        /// it.
        /// </summary>
        private bool TryResolvePipeDropTarget(DragEventArgs e,
            out DataGridRow targetRow,
            out bool insertBefore,
            out long newDisplayId,
            out bool isNoOp)
        {
            targetRow = null;
            insertBefore = true;
            newDisplayId = 0;
            isNoOp = true;

            if (pipeDragSourceRowView == null || pipeDragRowsSnapshot == null || pipeDragRowIndexLookup == null)
            {
                return false;
            }

            DataRowView targetRowView;
            if (!TryGetPipeRowAt(e.GetPosition(dgvPipe), out targetRow, out targetRowView))
            {
                return false;
            }

            if (pipeDragRowsSnapshot.Count == 0)
            {
                return false;
            }

            int sourceIndex;
            if (!pipeDragRowIndexLookup.TryGetValue(pipeDragSourceId, out sourceIndex))
            {
                return false;
            }

            long targetRowId = GetPipeRowId(targetRowView);
            int targetIndex;
            if (!pipeDragRowIndexLookup.TryGetValue(targetRowId, out targetIndex))
            {
                return false;
            }

            Point targetPosition = e.GetPosition(targetRow);
            insertBefore = targetPosition.Y <= targetRow.ActualHeight / 2;

            // Moving the source out of the list shifts later rows up by one, so a slot after the
            // source is reduced by one. Example with 5 rows and the source at index 1: the lower
            // half of index 3 gives 4, minus 1 = 3, so display position 4; the upper half of index
            // 2 gives 2, minus 1 = 1, the source's own index, which is a no-op.
            int insertIndex = targetIndex + (insertBefore ? 0 : 1);
            if (sourceIndex < insertIndex)
            {
                insertIndex -= 1;
            }

            // The slot is clamped to 0 .. count-1, since the row can only move to an existing
            // position.
            int maxIndex = pipeDragRowsSnapshot.Count - 1;
            if (insertIndex < 0)
            {
                insertIndex = 0;
            }

            if (insertIndex > maxIndex)
            {
                insertIndex = maxIndex;
            }

            isNoOp = insertIndex == sourceIndex;
            newDisplayId = insertIndex + 1;
            return true;
        }

        /// <summary>
        /// Captures the visible rows and builds the id-to-index map for the drag. Fails when no
        /// rows are visible or the source id isn't among them, which leaves nothing to compute a
        /// target against.
        /// </summary>
        private bool PreparePipeRowDragSnapshot()
        {
            if (pipeDragSourceRowView == null)
            {
                return false;
            }

            pipeDragRowsSnapshot = GetVisiblePipeRows();
            if (pipeDragRowsSnapshot.Count == 0)
            {
                return false;
            }

            pipeDragRowIndexLookup = new Dictionary<long, int>(pipeDragRowsSnapshot.Count);
            for (int index = 0; index < pipeDragRowsSnapshot.Count; index++)
            {
                long rowId = GetPipeRowId(pipeDragRowsSnapshot[index]);
                pipeDragRowIndexLookup[rowId] = index;
            }

            return pipeDragRowIndexLookup.ContainsKey(pipeDragSourceId);
        }

        /// <summary>
        /// Rebinds without re-reading, forces the items to refresh, then moves the grid to the
        /// given id. The id is matched against display_id when the display-order column is shown
        /// and against id otherwise; an id of 0 or less, or an empty grid, skips positioning.
        /// </summary>
        private void refreshPipeGridAfterReorder(long id)
        {
            reloadDataGrid(false);
            dgvPipe.Items.Refresh();

            if (id <= 0 || dgvPipe.Items.Count == 0)
            {
                return;
            }

            string searchMemberPath = hdrDisplayId.Visibility == Visibility.Visible ? "display_id" : "id";
            BelsaVia.DataGridViewUtils.PositionTovCalc(dgvPipe, id, searchMemberPath);
        }

        /// <summary>
        /// Walks the grid's items in current view order, skipping items that aren't DataRowView
        /// (such as the new-row placeholder) and rows whose hideRow parses to 1. A null or
        /// unparsable hideRow leaves the value at 0, so the row counts as visible.
        /// </summary>
        private List<DataRowView> GetVisiblePipeRows()
        {
            var rows = new List<DataRowView>();

            foreach (object item in dgvPipe.Items)
            {
                DataRowView rowView = item as DataRowView;
                if (rowView == null)
                {
                    continue;
                }

                if (rowView.Row.Table != null && rowView.Row.Table.Columns.Contains("hideRow"))
                {
                    long hideRow = 0;
                    Int64.TryParse(rowView.Row["hideRow"].ToString(), out hideRow);
                    if (hideRow == 1) continue;
                }

                rows.Add(rowView);
            }

            return rows;
        }

        /// <summary>
        /// Hit-tests the point and walks up visual parents to the nearest DataGridRow; fails on
        /// headers, empty space, or a row whose item isn't a DataRowView.
        /// </summary>
        private bool TryGetPipeRowAt(System.Windows.Point position, out DataGridRow row, out DataRowView rowView)
        {
            row = null;
            rowView = null;

            HitTestResult hit = VisualTreeHelper.HitTest(dgvPipe, position);
            if (hit == null)
            {
                return false;
            }

            DependencyObject visual = hit.VisualHit;
            while (visual != null && !(visual is DataGridRow))
            {
                visual = VisualTreeHelper.GetParent(visual);
            }

            row = visual as DataGridRow;
            rowView = row == null ? null : row.Item as DataRowView;
            return row != null && rowView != null;
        }

        /// <summary>
        /// Bounds are inclusive and the point must be relative to dgvPipe; a point exactly on the
        /// right or bottom edge still counts as inside.
        /// </summary>
        private bool IsPointInsidePipeGrid(System.Windows.Point position)
        {
            return position.X >= 0 &&
                position.X <= dgvPipe.ActualWidth &&
                position.Y >= 0 &&
                position.Y <= dgvPipe.ActualHeight;
        }

        /// <summary>
        /// Tries the element's DataContext first, since a handle inside a row inherits that row's
        /// DataRowView; otherwise walks visual parents to the enclosing DataGridRow. Returns null
        /// when neither gives a row view.
        /// </summary>
        private DataRowView GetPipeRowViewFromElement(DependencyObject source)
        {
            FrameworkElement element = source as FrameworkElement;
            if (element != null && element.DataContext is DataRowView dataContextRow)
            {
                return dataContextRow;
            }

            while (source != null)
            {
                if (source is DataGridRow gridRow && gridRow.Item is DataRowView rowView)
                {
                    return rowView;
                }

                source = VisualTreeHelper.GetParent(source);
            }

            return null;
        }

        /// <summary>
        /// Convert.ToInt64 throws InvalidCastException when id is DBNull, so callers rely on every
        /// displayed row having an id.
        /// </summary>
        private static long GetPipeRowId(DataRowView rowView)
        {
            return Convert.ToInt64(rowView.Row["id"]);
        }

        /// <summary>
        /// Does nothing when the same row and side are already marked, since DragOver calls this on
        /// every pointer move; otherwise the previous row's Tag is cleared first so at most one row
        /// carries a cue.
        /// </summary>
        private void SetPipeDropCue(DataGridRow row, bool insertBefore)
        {
            if (pipeDropCueRow == row && pipeDropCueInsertBefore == insertBefore)
            {
                return;
            }

            ClearPipeDropCue();
            pipeDropCueRow = row;
            pipeDropCueInsertBefore = insertBefore;

            if (pipeDropCueRow != null)
            {
                pipeDropCueRow.Tag = insertBefore ? PipeDropCueBeforeTag : PipeDropCueAfterTag;
            }
        }

        /// <summary>
        /// Resets the marked row's Tag and forgets it; safe to call with no cue set.
        /// </summary>
        private void ClearPipeDropCue()
        {
            if (pipeDropCueRow != null)
            {
                pipeDropCueRow.Tag = null;
            }

            pipeDropCueRow = null;
            pipeDropCueInsertBefore = false;
        }

        /// <summary>
        /// Forgets the press point, source id, source row, snapshot and index map; the drop cue is
        /// cleared separately by ClearPipeDropCue.
        /// </summary>
        private void ClearPendingPipeRowDrag()
        {
            pipeDragStartPoint = null;
            pipeDragSourceId = 0;
            pipeDragSourceRowView = null;
            pipeDragRowsSnapshot = null;
            pipeDragRowIndexLookup = null;
        }

        /// <summary>
        /// Positions the data layer on the grid's current row for the row-action buttons. Fails
        /// when the current cell is invalid or has no column, or when reading ItemArray throws, as
        /// it does for a deleted row; only then is setRow skipped and false returned.
        /// </summary>
        private bool setrow_mouse(MouseButtonEventArgs e)
        {
            if (!dgvPipe.CurrentCell.IsValid) return false;
            if (dgvPipe.CurrentCell.Column == null) return false;

            DataRow dr = ((DataRowView)dgvPipe.CurrentItem).Row;
            try
            {
                var test = dr.ItemArray[0];
            }
            catch
            {
                return false;
            }
            vCalcData.table.pipes.setRow(dr);
            return true;
        }

        /// <summary>
        /// With rows shown, inserts a blank section after the current row's display_id, using 0
        /// when there is no current row or the value can't be read or parsed; with an empty grid it
        /// calls insert(true, 0). The button text set in reloadDataGrid matches these two modes.
        /// </summary>
        private void BtnAdd_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnAdd.Selected = false;
            if (dgvPipe.Visibility == Visibility.Visible)
            {
                long afterDisplayId = 0;
                try
                {
                    DataRowView curRow = dgvPipe.CurrentItem as DataRowView;
                    if (curRow != null)
                        Int64.TryParse(curRow.Row["display_id"].ToString(), out afterDisplayId);
                }
                catch { }
                vCalcData.table.pipes.insertBlank(afterDisplayId);
            }
            else
            {
               vCalcData.table.pipes.insert(true, 0);
            }
        }

        /// <summary>
        /// Positions on the current row, then calls insert with true and that row's DisplayId.
        /// </summary>
        private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!setrow_mouse(e)) return;
            vCalcData.table.pipes.insert(true, vCalcData.table.pipes.DisplayId);
        }

        /// <summary>
        /// Same as BtnAdd_MouseDown except that the first argument to insert is false.
        /// </summary>
        private void BtnDuplicate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!setrow_mouse(e)) return;
            vCalcData.table.pipes.insert(false, vCalcData.table.pipes.DisplayId);
        }

        /// <summary>
        /// The prompt quotes the pipe Id, not its display order; the row is deleted by Id only
        /// after Yes, and failures are logged instead of thrown.
        /// </summary>
        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!setrow_mouse(e)) return;

            string msgStr = "Are you sure you want to delete row #" + vCalcData.table.pipes.Id.ToString() + "?";
            DialogResult dr = BelsaVia.MsgBox.Show(msgStr, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);

            if (dr == DialogResult.Yes)
            {
                try
                {
                    vCalcData.table.pipes.delete(vCalcData.table.pipes.Id);
                }
                catch (Exception ex)
                {
                    BelsaVia.log.fatal(BelsaVia.log.eApp.VIKINGCALC, "delComponent() unable to delete? " + ex.Message, true);
                }

            }
        }

        /// <summary>
        /// Sends the current section's start node id, with the node object type, to
        /// HACommands.showMe, then calls LookAtPipe with the section's Id.
        /// </summary>
        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!setrow_mouse(e)) return;
            RevitCmdNameSpace.HACommands.showMe(vCalcData.table.pipes.StartId, (int)RevitCmdNameSpace.HACommands.objectType.node);
            vCalcData.Pipes.LookAtPipe(vCalcData.table.pipes.Id);
        }

        /// <summary>
        /// Sets every label, button and column header through res.Str, appending unit names from
        /// ConvertMetricImperial in brackets, so running it again after a unit-system change
        /// updates the headers. Also applies the display style: the extra columns are visible only
        /// in ShowAllColumns, and the display-order column only in PipeStyle1. The drag handle is
        /// recomputed last because it depends on that column.
        /// </summary>
        public void localize(string name = "")
        {
            lblDesignArea.Text = res.Str("Results for design area");

            lblShowFlowing.Text = res.Str("Show only flowing");
            lblNodeSearch.Text = res.Str("Node name");
            btnNodeSearch.Text = res.Str("Search");
            btnNodeSearchReset.Text = res.Str("Reset");
            btnDeleteNonFlowing.Text = res.Str("Delete Non-Flowing");
            btnFlipColumns.Text = res.Str("Flip Start/End");


            hdrDisplayId.Header = res.Str("Display\nOrder");
            hdrId.Header = res.Str("Pipe\nId");
            hdrStart.Header = res.Str("Start");
            hdrEnd.Header = res.Str("End");
            hdrPipeSchedule.Header = res.Str("Pipe Schedule");
            hdrPipeLength.Header = res.Str("Pipe Length ") + "[ " + BelsaVia.ConvertMetricImperial.strFeet + " ]";
            hdrDirection.Header = res.Str("Direction");
            hdrDia.Header = res.Str("Diameter ") + "[ " + BelsaVia.ConvertMetricImperial.strInch + " ]";
            hdrDiaIn.Header = res.Str("Diameter in ") + "[ " + BelsaVia.ConvertMetricImperial.strInch + " ]";
            hdrCFactor.Header = res.Str("c factor");
            hdrRoughness.Header = res.Str("roughness");
            hdrSEle.Header = res.Str("Start Elevation") + "[ " + BelsaVia.ConvertMetricImperial.strFeet + " ]";
            hdrEEle.Header = res.Str(" End  Elevation ") + "[ " + BelsaVia.ConvertMetricImperial.strFeet + " ]";
            hdrEle.Header = res.Str("Elevation Change ") + "[ " + BelsaVia.ConvertMetricImperial.strFeet + " ]";
            hdrComponents.Header = res.Str("Components");
            hdrEQL.Header = res.Str("EQL ") + "[ " + BelsaVia.ConvertMetricImperial.strFeet + " ]";
            hdrEQLR.Header = res.Str("Raw EQL ") + "[ " + BelsaVia.ConvertMetricImperial.strFeet + " ]";
            hdrCurveIds.Header = res.Str("curve ids");
            hdrLength.Header = res.Str("Length ") + "[ " + BelsaVia.ConvertMetricImperial.strFeet + " ]";
            hdrFD.Header = res.Str("Flow Direction");
            hdrRF.Header = res.Str("Real Flow") + "[ " + BelsaVia.ConvertMetricImperial.strGpm + " ]";
            hdrPf.Header = res.Str("Pf ") + "[ " + BelsaVia.ConvertMetricImperial.strPsi + " ]";
            hdrPE.Header = res.Str("Pe ") + "[ " + BelsaVia.ConvertMetricImperial.strPsi + " ]";
            hdrSPre.Header = res.Str("Start Pressure ") + "[ " + BelsaVia.ConvertMetricImperial.strPsi + " ]";
            hdrEPre.Header = res.Str("End Pressure ") + "[ " + BelsaVia.ConvertMetricImperial.strPsi + " ]";
            hdrVel.Header = res.Str("Velocity ") + "[ " + BelsaVia.ConvertMetricImperial.strFPS + " ]";
            hdrPump.Header = res.Str("Pump Effect ") + "[ " + BelsaVia.ConvertMetricImperial.strPsi + " ]";
            hdrCurve.Header = res.Str("Curve Effect ") + "[ " + BelsaVia.ConvertMetricImperial.strPsi + " ]";
            hdrReynolds.Header = res.Str("Reynolds");
            hdrdwf.Header = res.Str("dw_f");
            hdrCheckValve.Header = res.Str("Check Valve");
            hdrDryPipe.Header = res.Str("Dry pipe");

            int displayStyle = configNameSpace.configHA.displayStyle;
            Visibility visible = displayStyle == (int)configNameSpace.configHA.DisplayStyle.ShowAllColumns ? Visibility.Visible : Visibility.Hidden;
            hdrEle.Visibility           = visible;
            hdrEQLR.Visibility          = visible;
            hdrDiaIn.Visibility         = visible;
            hdrCFactor.Visibility       = visible;
            hdrRoughness.Visibility     = visible;
            hdrCurveIds.Visibility      = visible;
            hdrCheckValve.Visibility    = visible;
            hdrDryPipe.Visibility       = visible;

            hdrId.Visibility = Visibility.Visible;
            hdrDisplayId.Visibility = displayStyle == (int)configNameSpace.configHA.DisplayStyle.PipeStyle1 ? Visibility.Visible : Visibility.Hidden;
            UpdatePipeDragHandleVisibility();
        }

        /// <summary>
        /// Only resets the flowing toggle off.
        /// </summary>
        private void bindControls()
        {
            setOnOff();
        }

        /// <summary>
        /// Any sprinkler change except "reset" refreshes node names on all pipes.
        /// </summary>
        private void Sprinklers_sprinklersChanged(string action)
        {
            if (action == "reset") return;

            vCalcData.table.pipes.updateAllNodeNames();
        }

        /// <summary>
        /// "insert" and "delete" rebuild both the combo and the grid, "read" rebuilds the combo and
        /// re-reads results into a non-empty table, and "update" and unknown actions change nothing
        /// here.
        /// </summary>
        private void DesignAreas_designAreaChanged(string actionName)
        {
            switch (actionName)
            {
                case "insert":
                    reloadCombo();
                    reloadDataGrid();
                    break;

                case "delete":
                    reloadCombo();
                    reloadDataGrid();
                    break;

                case "update":
                    break;

                case "read":
                    reloadCombo();

                    if (dgvPipe.Items.Count > 0)
                    {
                        vCalcData.table.pipes.readResults();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// A cleared selection is ignored; otherwise the chosen id (the combo's long "id" column)
        /// is read into designAreas with true as the second argument.
        /// </summary>
        private void CbxDesignArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((System.Windows.Controls.Primitives.Selector)sender).SelectedValue == null) return;
            long id = (long)((System.Windows.Controls.Primitives.Selector)sender).SelectedValue;
            vCalcData.table.designAreas.read(id, true);
        }

        /// <summary>
        /// Refills the design-area combo from the design-areas table and selects the current area,
        /// or clears it when there is no valid area. Both handlers are detached during the rebuild
        /// so any designAreaChanged raised by read() and the SelectionChanged raised by assigning
        /// SelectedValue don't re-enter this page, then reattached, even when eventsOn hasn't run
        /// yet.
        /// </summary>
        private void reloadCombo()
        {
            vCalcData.DesignAreas.designAreaChanged -= new vCalcData.DesignAreas.designAreaChangedEventDelegate(DesignAreas_designAreaChanged);
            cbxDesignArea.SelectionChanged -= new SelectionChangedEventHandler(CbxDesignArea_SelectionChanged);

            vCalcData.table.designAreas.read();
            if (vCalcData.DesignAreas.isValidDesignArea)
            {
                cbxDesignArea.DisplayMemberPath = "name"; ;
                cbxDesignArea.SelectedValuePath = "id";
                cbxDesignArea.ItemsSource = vCalcData.table.designAreas.dt.DefaultView;
                cbxDesignArea.SelectedValue = vCalcData.table.designAreas.Id;
            }
            else
            {
                cbxDesignArea.ItemsSource = null;
            }

            vCalcData.DesignAreas.designAreaChanged += new vCalcData.DesignAreas.designAreaChangedEventDelegate(DesignAreas_designAreaChanged);
            cbxDesignArea.SelectionChanged += new SelectionChangedEventHandler(CbxDesignArea_SelectionChanged);
        }

        /// <summary>
        /// Optionally re-reads the pipes table, binds the grid to its default view, and hides the
        /// grid together with the delete and flip buttons when there are no rows. The add button's
        /// text follows the same two modes as BtnAdd_MouseUp, and column order and filters are
        /// reapplied on every rebind so the new view gets them.
        /// </summary>
        private void reloadDataGrid(bool bRead = true)
        {
            res.waitCursor();

            if (bRead)
            {
                vCalcData.table.pipes.read();
            }

            dgvPipe.ItemsSource = vCalcData.table.pipes.dt.DefaultView;
            dgvPipe.Visibility = vCalcData.table.pipes.dt == null || vCalcData.table.pipes.dt.Rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            btnDeleteNonFlowing.Visibility = dgvPipe.Visibility;
            btnFlipColumns.Visibility = dgvPipe.Visibility;
            btnAdd.Text = dgvPipe.Visibility == Visibility.Visible ? res.Str("Insert empty section") : res.Str("Insert pipe section");
            setReverseInputColumnOrder();
            ApplyPipeFilters();
            res.normalCursor(false);
        }

        /// <summary>
        /// For each start/end column pair, finds the two bound columns by binding path, takes the
        /// two display slots they occupy and places end first when ReverseInput is 1, start first
        /// otherwise. Using the min and max of the current positions rather than fixed indexes lets
        /// it run repeatedly: with start at 3 and end at 4, reversing gives end 3 and start 4, and
        /// switching back restores start 3 and end 4. A pair missing either column is skipped.
        /// </summary>
        private void setReverseInputColumnOrder()
        {
            bool bReverse = (vCalcData.table.projectInformation.ReverseInput == 1);

            string[][] colPairs = new string[][]
            {
                new string[] {"startNodeName", "endNodeName"},
                new string[] {"start_pressure", "end_pressure"},
                new string[] {"start_elevation", "end_elevation" }
            };

            foreach (var pair in colPairs)
            {
                DataGridBoundColumn startCol = null;
                DataGridBoundColumn endCol = null;

                foreach (DataGridColumn col in dgvPipe.Columns)
                {
                    // Template columns are skipped by type name before the DataGridBoundColumn
                    // test.
                    if (col.GetType().Name == "DataGridTemplateColumn") continue;
                    if (!(col is DataGridBoundColumn boundCol)) continue;

                    string bindingPath = ((System.Windows.Data.Binding)boundCol.Binding).Path.Path;

                    if (bindingPath == pair[0]) startCol = boundCol;
                    else if (bindingPath == pair[1]) endCol = boundCol;
                }

                if (startCol == null || endCol == null) continue;

                int originalStartIndex = Math.Min(startCol.DisplayIndex, endCol.DisplayIndex);
                int originalEndIndex = Math.Max(startCol.DisplayIndex, endCol.DisplayIndex);

                if (bReverse)
                {
                    endCol.DisplayIndex = originalStartIndex;
                    startCol.DisplayIndex = originalEndIndex;
                }
                else
                {
                    startCol.DisplayIndex = originalStartIndex;
                    endCol.DisplayIndex = originalEndIndex;
                }
            }
        }

        /// <summary>
        /// Enter is swallowed and replaced by a Tab key press sent through InputManager, so Enter
        /// moves to the next cell instead of the DataGrid's default move down a row.
        /// </summary>
        private void DgvPipe_PreveiwKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;

                KeyEventArgs myEventArgs = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab);
                myEventArgs.RoutedEvent = Keyboard.KeyDownEvent;
                InputManager.Current.ProcessInput(myEventArgs);
            }
        }

        /// <summary>
        /// Finds the cell and row under a right-click and acts on the column. Node name columns
        /// open PromptResetNode: reset gives that end a new free node id, and swap flips the
        /// current row. display_id and id columns show a one-item "Move to..." context menu, but
        /// only when the display-order column is visible. Clicks off a bound cell are marked
        /// handled so nothing else reacts; exceptions are logged.
        /// </summary>
        private void DgvPipe_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                HitTestResult hit = VisualTreeHelper.HitTest(dgvPipe, e.GetPosition(dgvPipe));

                if (hit == null)
                {
                    e.Handled = true;
                    return;
                }

                DependencyObject visual = hit.VisualHit;
                DataGridCell cell = null;
                DataGridRow row = null;

                // Walks up once, keeping the first cell and first row met, and stops as soon as
                // both are found.
                while (visual != null)
                {
                    if (cell == null)
                        cell = visual as DataGridCell;
                    if (row == null)
                        row = visual as DataGridRow;

                    if (cell != null && row != null)
                        break;

                    visual = VisualTreeHelper.GetParent(visual);
                }

                if (row == null || cell == null)
                {
                    e.Handled = true;
                    return;
                }

                DataGridBoundColumn boundColumn = cell.Column as DataGridBoundColumn;
                if (boundColumn == null)
                {
                    e.Handled = true;
                    return;
                }

                DataRowView rowView = row.Item as DataRowView;
                if (rowView == null)
                    return;

                DataRow dr = rowView.Row;

                // Reading ItemArray throws for a deleted row, which ends the handler without
                // selecting it.
                try
                {
                    var test = dr.ItemArray[0];
                }
                catch
                {
                    return;
                }

                // The row is made current and the data layer positioned on it before any dialog,
                // so the reset, swap and later Move to act on the clicked row.
                dgvPipe.CurrentItem = rowView;
                vCalcData.table.pipes.setRow(dr);

                string bindingPath = (boundColumn.Binding as System.Windows.Data.Binding)?.Path.Path;
                if (bindingPath == null)
                {
                    e.Handled = true;
                    return;
                }

                if (bindingPath == "startNodeName" || bindingPath == "endNodeName")
                {
                    PromptResetNode dlgResetNode = new PromptResetNode(DalsaVia.appInfo.mainWindow);
                    dlgResetNode.ShowDialog();
                    if (dlgResetNode.resetNode)
                    {
                        if (bindingPath == "startNodeName")
                            vCalcData.table.pipes.StartId = vCalcData.table.nodeNames.nextFreeId();
                        else
                            vCalcData.table.pipes.EndId = vCalcData.table.nodeNames.nextFreeId();
                    }
                    else if (dlgResetNode.swapNode)
                    {
                        vCalcData.table.pipes.flipRow(vCalcData.table.pipes.getRow(), true);
                    }
                }
                else if (bindingPath == "display_id" || bindingPath == "id")
                {
                    bool flexMode = hdrDisplayId.Visibility == Visibility.Visible;
                    if (flexMode)
                    {
                        var moveToItem = new MenuItem { Header = res.Str("Move to...") };
                        moveToItem.Click += MenuItemMoveTo_Click;
                        // Zero MinWidth inside the Icon column definition so the column contributes
                        // nothing to its own auto-sized width, leaving only Header + InputGestureText
                        // to determine the overall menu width.
                        moveToItem.Loaded += (s, ev) =>
                        {
                            var mi = (MenuItem)s;
                            mi.ApplyTemplate();
                            var icon = mi.Template?.FindName("Icon", mi) as FrameworkElement;
                            if (icon == null) return;
                            icon.Visibility = Visibility.Collapsed;
                            var grid = icon.Parent as Grid;
                            if (grid != null && grid.ColumnDefinitions.Count > 0)
                                grid.ColumnDefinitions[0].MinWidth = 0;
                        };
                        var contextMenu = new ContextMenu();
                        contextMenu.Items.Add(moveToItem);
                        contextMenu.PlacementTarget = dgvPipe;
                        contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
                        contextMenu.IsOpen = true;
                        e.Handled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.VIKINGCALC, "DgvPipe_MouseRightButtonDown failed: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Asks for a new display position, defaulting to the current one. Cancel or closing the
        /// dialog gives null and does nothing, a non-numeric entry shows a message, and an
        /// unchanged value is ignored; otherwise the value is assigned to DisplayId of the row
        /// positioned by the right-click handler.
        /// </summary>
        private void MenuItemMoveTo_Click(object sender, RoutedEventArgs e)
        {
            long currentPos = vCalcData.table.pipes.DisplayId;
            string dialogInput = ShowMoveToInputDialog(
                string.Format(res.Str("Move after display order (current position: {0}):"), currentPos),
                res.Str("Move to"),
                currentPos.ToString());

            if (dialogInput == null) return;

            long parsed;
            if (!Int64.TryParse(dialogInput.Trim(), out parsed))
            {
                BelsaVia.MsgBox.Show(res.Str("Please enter a valid number."), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            if (parsed == currentPos) return;

            vCalcData.table.pipes.DisplayId = parsed;
        }

        /// <summary>
        /// Builds a small modal input window in code and returns the text only when OK is clicked;
        /// Cancel, Escape (IsCancel) or closing the window returns null, and Enter triggers OK
        /// through IsDefault. The text is focused and fully selected on load so typing replaces the
        /// default.
        /// </summary>
        private string ShowMoveToInputDialog(string prompt, string title, string defaultValue = "")
        {
            var win = new Window
            {
                Title = title,
                Width = 320,
                Height = 140,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Owner = DalsaVia.appInfo.mainWindow
            };

            var txt = new System.Windows.Controls.TextBox { Text = defaultValue, Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            var btnOk = new System.Windows.Controls.Button { Content = res.Str("OK"), Width = 70, IsDefault = true, Margin = new System.Windows.Thickness(0, 0, 6, 0) };
            var btnCancel = new System.Windows.Controls.Button { Content = res.Str("Cancel"), Width = 70, IsCancel = true };

            string result = null;
            btnOk.Click += (s, ev) => { result = txt.Text; win.Close(); };
            btnCancel.Click += (s, ev) => { win.Close(); };

            var buttonsPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            buttonsPanel.Children.Add(btnOk);
            buttonsPanel.Children.Add(btnCancel);

            var mainPanel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(10) };
            mainPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = prompt,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 6)
            });
            mainPanel.Children.Add(txt);
            mainPanel.Children.Add(buttonsPanel);
            win.Content = mainPanel;

            win.Loaded += (s, ev) => { txt.Focus(); txt.SelectAll(); };
            win.ShowDialog();
            return result;
        }

        /// <summary>
        /// Applies a grid combo choice to the row saved as callingDataRow by
        /// GridComboBox_popupOpen, but only while a project is open; the row's first column is
        /// parsed as the pipe id, giving 0 if parsing fails. A schedule choice stores name and gid,
        /// takes roughness (through InchtoMm) and C factor from the schedule's component, and sets
        /// Diameter from the EQL curve for schedule and size, or 0 when no curve row exists. A size
        /// choice stores size id and name and sets Diameter from the curve without that row check.
        /// A direction choice stores the direction vector and saves, then for +Z or -Z sets end
        /// elevation to start plus or minus length: start 10 and length 3 give 13 or 7.
        /// </summary>
        private void GridComboBox_valueChanged(object sender)
        {
            ControlLib.GridComboBox comboBox = (ControlLib.GridComboBox)sender;
            DataRowView dataRow = comboBox.callingDataRow;

            if (dataRow == null)
            {
                return;
            }

            if (!vCalc.helpers.fileManager.projectIsOpen)
            {
                return;
            }

            Int64 pipeId;
            Int64.TryParse(dataRow[0].ToString(), out pipeId);
            vCalcData.table.pipes.setRow(pipeId);

            switch (comboBox.Name)
            {
                case "schedule_name":
                    vCalcData.table.pipes.ScheduleName = ((KeyValuePair<string, string>)comboBox.selection).Value;
                    vCalcData.table.pipes.ScheduleGID = ((KeyValuePair<string, string>)comboBox.selection).Key;
                    vCalcData.table.components.read(vCalcData.table.pipes.ScheduleGID);
                    vCalcData.table.pipes.Roughness = BelsaVia.ConvertMetricImperial.InchtoMm(vCalcData.table.components.Roughness);
                    vCalcData.table.pipes.Cfactor = vCalcData.table.components.CFactor;
                    vCalcData.table.eqlCurve.read(vCalcData.table.pipes.ScheduleGID, vCalcData.table.pipes.SizeId);
                    if (vCalcData.table.eqlCurve.dt.Rows.Count > 0)
                    {
                        vCalcData.table.pipes.Diameter = vCalcData.table.eqlCurve.Eql;
                    }
                    else
                    {
                        vCalcData.table.pipes.Diameter = 0;
                    }
                    vCalcData.table.pipes.setValsCurrentRow();
                    break;
                case "diameter_name":
                    vCalcData.table.pipes.SizeId = ((KeyValuePair<long, string>)comboBox.selection).Key;
                    vCalcData.table.pipes.DiameterName = vCalcData.table.sizes.getName(vCalcData.table.pipes.SizeId);
                    comboBox.selectedValue = vCalcData.table.pipes.DiameterName;
                    vCalcData.table.eqlCurve.read(vCalcData.table.pipes.ScheduleGID, vCalcData.table.pipes.SizeId);
                    vCalcData.table.pipes.Diameter = vCalcData.table.eqlCurve.Eql;
                    vCalcData.table.pipes.setValsCurrentRow();
                    break;
                case "direction":
                    var dir = vCalcData.Pipes.dDirection[((KeyValuePair<string, string>)comboBox.selection).Key];
                    vCalcData.table.pipes.Direction = ((KeyValuePair<string, string>)comboBox.selection).Value;
                    vCalcData.table.pipes.X = dir.X;
                    vCalcData.table.pipes.Y = dir.Y;
                    vCalcData.table.pipes.Z = dir.Z;
                    vCalcData.table.pipes.save();
                    if (vCalcData.table.pipes.Direction == "+Z")
                    {
                        vCalcData.table.pipes.EndElevation = vCalcData.table.pipes.StartElevation + vCalcData.table.pipes.PipeLength;
                    }
                    else if (vCalcData.table.pipes.Direction == "-Z")
                    {
                        vCalcData.table.pipes.EndElevation = vCalcData.table.pipes.StartElevation - vCalcData.table.pipes.PipeLength;
                    }
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Remembers the grid's current row on the combo so valueChanged knows which pipe to
        /// update, fills the popup grid by combo name, then begins an edit on that row. The size
        /// list is filtered by the row's schedule_gid, using "none" when that column can't be read.
        /// </summary>
        private void GridComboBox_popupOpen(object sender, DataGrid dataGrid)
        {
            ControlLib.GridComboBox comboBox = (ControlLib.GridComboBox)sender;
            comboBox.callingDataRow = (DataRowView)dgvPipe.CurrentItem;

            switch (comboBox.Name)
            {
                case "schedule_name":
                    dataGrid.ItemsSource = vCalcData.table.components.LoadPipeSchedulesD();
                    break;
                case "diameter_name":
                    if (dgvPipe.CurrentItem == null) break;
                    string sgid;
                    try
                    {
                        sgid = ((DataRowView)dgvPipe.CurrentItem).Row["schedule_gid"].ToString();
                    }
                    catch
                    {
                        sgid = "none";
                    }
                    dataGrid.ItemsSource = vCalcData.table.sizes.readForPopupD(sgid);
                    break;
                case "direction":
                    dataGrid.ItemsSource = vCalcData.Pipes.kvpDirection;
                    break;
                default:
                    break;
            }

            ((DataRowView)dgvPipe.CurrentItem)?.BeginEdit();
        }

        /// <summary>
        /// Stores the calling row and loads its component list from its components_ids and
        /// flex_gid_len values; failures are only logged as warnings.
        /// </summary>
        private void GridComboBoxComponent_popupOpen(object sender)
        {
            try
            {
                ControlLib.GridComboBoxComponent comboBox = (ControlLib.GridComboBoxComponent)sender;
                comboBox.callingDataRow = (DataRowView)dgvPipe.CurrentItem;

                DataRowView dataRow = (DataRowView)dgvPipe.CurrentItem;
                if (dataRow != null)
                {
                    comboBox.dtComponents = vCalcData.table.components.getCurrentFavoritesLastComponent(dataRow["components_ids"].ToString(), dataRow["flex_gid_len"].ToString());
                }
            }
            catch (Exception ex)
            {
                BelsaVia.log.warn(BelsaVia.log.eApp.VIKINGCALC, "GridComboBoxComponent_popupOpen " + ex.Message);
            }
        }

        /// <summary>
        /// Rewrites the pipe's components from the popup table, only while a project is open. With
        /// a sender the data layer is positioned on the calling row, and the ClearComponents flag
        /// just clears and recalculates; a null sender keeps the already current row. Otherwise
        /// nothing happens unless some row's qty or fav differs from its original; then all
        /// components are cleared and each row with a non-zero qty is added back through setQtyIdx,
        /// and favourites from every row, including qty 0, are saved as a comma list.
        /// </summary>
        private void GridComboBoxComponent_valueChanged(object sender, System.Data.DataTable souceDataGrid)
        {
            if (!vCalc.helpers.fileManager.projectIsOpen)
            {
                return;
            }

            string gid;
            long qty;

            if (sender != null)
            {
                ControlLib.GridComboBoxComponent comboBox = (ControlLib.GridComboBoxComponent)sender;
                long pipeId = (long)comboBox.callingDataRow["id"];
                vCalcData.table.pipes.setRow(pipeId);
                if (comboBox.ClearComponents)
                {
                    vCalcData.table.pipes.clearComponents();
                    vCalcData.table.pipes.recalcValuesCurrentRow();
                    return;
                }
            }
            
            bool bChanged = false;
            foreach (DataRow r in souceDataGrid.Rows)
            {
                if ((long)r["qty"] != (long)r["qty_orig"] || (string)r["fav"] != (string)r["fav_orig"])
                {
                    bChanged = true;
                    break;
                }
            }

            if (!bChanged) return; //Keeps from clearing if the fits did not change.

            vCalcData.table.pipes.clearComponents();

            var favCompsList = new List<string>();
            foreach (DataRow r in souceDataGrid.Rows)
            {
                gid = (string)r["gid"];
                string fav = (string)r["fav"];
                if (fav == "Y")
                {
                    favCompsList.Add(gid);
                }

                qty = (long)r["qty"];
                if (qty == 0) continue;

                vCalcData.table.components.read(gid);
                // A flex pipe with positive qty opens the flex length prompt when it is valid. A
                // negative qty removes flex entries instead: if FlexGidLen has 50 or more
                // characters, each pair entry containing the gid is removed and qty becomes minus
                // the number removed (two matching entries give -2, none gives 0); a shorter
                // string is cleared entirely and qty is kept.
                if (vCalcData.table.components.ComponentType == (long)vCalcData.Components.eComponentType.FlexPipe)
                {
                    if (qty > 0)
                    {
                        PromptForFlexLength dlg = new PromptForFlexLength(gid);
                        if (dlg.validFlexComponent)
                        {
                            dlg.ShowDialog();
                        }
                    }
                    else
                    {
                        if (vCalcData.table.pipes.FlexGidLen.Length >= 50)
                        {
                            qty = 0;
                            var tempList = vCalcData.table.pipes.FlexGidLen.Split(new string[] { configNameSpace.configHA.pairSeperator }, StringSplitOptions.RemoveEmptyEntries).ToList();

                            for (int i = tempList.Count - 1; i >= 0; i--)
                            {
                                if (tempList[i].Contains(gid))
                                {
                                    tempList.RemoveAt(i);
                                    qty -= 1;
                                }
                            }
                            vCalcData.table.pipes.FlexGidLen = string.Join(configNameSpace.configHA.pairSeperator, tempList);
                        }
                        else
                        {
                            vCalcData.table.pipes.FlexGidLen = "";
                        }
                    }
                }
                vCalcData.table.pipes.setQtyIdx(qty, gid, true, false);

            }
            configNameSpace.configHA.FavoriteComponents = string.Join(",", favCompsList);
            vCalcData.table.pipes.recalcValuesCurrentRow();
        }

        /// <summary>
        /// Handles the component popup's buttons for the calling row, closing the popup when no
        /// project is open. btnHelp opens the help window topmost and leaves the popup open.
        /// btnCMgr and any other button close the popup and show the shared component manager,
        /// created on first use and otherwise pointed at the current row; any other button also
        /// jumps to the component whose gid is in the clicked row. Exceptions are logged.
        /// </summary>
        private void GridComboBoxComponent_buttonClick(object sender, object button, System.Data.DataTable dataTable, System.Data.DataRow dataRow)
        {
            try
            {
                ControlLib.GridComboBoxComponent comboBox = (ControlLib.GridComboBoxComponent)sender;

                if (!vCalc.helpers.fileManager.projectIsOpen)
                {
                    comboBox.closePopup(false);
                    return;
                }

                long pipeId = (long)comboBox.callingDataRow["id"];
                vCalcData.table.pipes.setRow(pipeId);

                switch (((System.Windows.FrameworkElement)button).Name)
                {
                    case "btnHelp":
                        vCalc.Dialogs.HelpInsertComponent helpInsertComponent = new Dialogs.HelpInsertComponent();
                        helpInsertComponent.Show();
                        helpInsertComponent.Topmost = true;
                        break;
                    case "btnCMgr":
                        comboBox.closePopup(false);
                        if (MainWindow.componentManagerWindow == null)
                        {
                            MainWindow.componentManagerWindow = new Managers.ComponentMgr(vCalcData.table.pipes.getRow());
                        }
                        else
                        {
                            ((Managers.ComponentMgr)MainWindow.componentManagerWindow).SetCurrentDataRow(vCalcData.table.pipes.getRow());
                        }
                        MainWindow.componentManagerWindow.Show();
                        MainWindow.componentManagerWindow.Visibility = System.Windows.Visibility.Collapsed;
                        MainWindow.componentManagerWindow.Visibility = System.Windows.Visibility.Visible;
                        break;
                    default:
                        comboBox.closePopup(false);
                        if (MainWindow.componentManagerWindow == null)
                        {
                            MainWindow.componentManagerWindow = new Managers.ComponentMgr(vCalcData.table.pipes.getRow());
                        }
                        else
                        {
                            ((Managers.ComponentMgr)MainWindow.componentManagerWindow).SetCurrentDataRow(vCalcData.table.pipes.getRow());
                        }

                        MainWindow.componentManagerWindow.Show();
                        MainWindow.componentManagerWindow.Visibility = System.Windows.Visibility.Collapsed;
                        MainWindow.componentManagerWindow.Visibility = System.Windows.Visibility.Visible;

                        string cid = (string)dataRow["gid"];
                        ((Managers.ComponentMgr)MainWindow.componentManagerWindow).goToComponent(cid);
                        break;
                }                
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.VIKINGCALC, "GridComboBoxComponent_buttonClick failed: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Reacts to "show me" error requests from both message sources only when they name the
        /// pipes table: selects main tab index 1 and positions the grid on the record by the given
        /// member path.
        /// </summary>
        private void Frame_Messages_showMeError(string action, string tableName, long recId, string SortMemberPath)
        {
            if (tableName == vCalcData.table.pipes.TableName)
            {
                DalsaVia.appInfo.mainWindow.mainTabControl.SelectedIndex = 1;
                BelsaVia.DataGridViewUtils.PositionTovCalc(dgvPipe, recId, SortMemberPath);
            }
        }
    }
}
