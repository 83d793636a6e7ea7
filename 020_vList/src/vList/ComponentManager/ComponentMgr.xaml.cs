/*
 * Manages a tree of categories, subcategories and components bound to a DataSet, with a text
 * filter grid that can stand in for the tree. Tree clicks, tree expansion, filter grid picks and
 * outside events all route a row into setTable. setTable loads the shared static table.category,
 * table.subCategory and table.components rows, sets activeChoice through setIconBar, and picks
 * which detail tabs are visible. The toolbar, the tree context menu and the filter context menu
 * share handlers that switch on activeChoice to add, rename, duplicate, delete, copy or paste the
 * selected row. Change events from those tables rebuild the tree and reselect the affected gid,
 * and a leave check on the parts frame guards tab changes, selection changes and closing.
 */
using ControlLib;
using configNameSpace;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DalsaVia;
using BelsaVia;
using LorneBex;
using ZenbeRel;
using vList.helpers;
using vListData;
using vListMapManager;
using vListReportWindow;
using vListLocationManager;
using static vListData.DataSetCreator;

namespace vList.ComponentManager
{
    /// <summary>
    /// Interaction logic for ComponentMgr.xaml
    /// </summary>
    public partial class ComponentMgr : Window
    {
        /// <summary>
        /// Static, so every window instance shares it; the constructor overwrites it and a map
        /// selection replaces it. When it is non-null, localize shows the three insert commands,
        /// and showSelectedTab02PipeRow uses it to title the filter box.
        /// </summary>
        public static DataRow currPipeDr = null;
        /// <summary>
        /// Flipped by Shift+F12 in ComponentMgr_KeyDown, which then sets the current culture again
        /// through res.setCulture with a second argument of true.
        /// </summary>
        public static bool bShowAll = false;

        readonly bool NoMapManager = false;
        /// <summary>
        /// The statics are set before InitializeComponent, so the first localize call already sees
        /// the pipe row and the data set type. localize and eventsOn touch named controls, so they
        /// must run after InitializeComponent has created them.
        /// </summary>
        public ComponentMgr(DataRow currPipeDr_ = null, eDataSetType dataSetType = eDataSetType.Generic, bool noMapManager = false)
        {
            currPipeDr = currPipeDr_;
            // Stored on DataSetCreator as a static, so it applies to the whole application and not
            // just this window, and it is in place before refreshTree calls
            // DataSetCreator.CreateDataSet.
            DataSetCreator.DataSetType = dataSetType;
            NoMapManager = noMapManager;

            InitializeComponent();
            localize();
            bind();
            eventsOn();
        }

        /// <summary>
        /// for the active item which gets tooltip for add, delete, etc.
        /// Category, CategoryMember, Component
        /// </summary>
        #region active choice
        public enum ActiveChoice { None, Category, CategoryMember, Component }
        /// <summary>
        /// Static event: a handler added here stays referenced until it is removed, even after its
        /// window closes.
        /// </summary>
        public delegate void activeChoiceChangedEventDelegate(ActiveChoice activeChoice);
        public static event activeChoiceChangedEventDelegate activeChoiceChangedEvent;
        /// <summary>
        /// Starts at Category, which matches the mode Page_Loaded sets through setIconBar.
        /// </summary>
        static ActiveChoice _activeChoice { get; set; } = ActiveChoice.Category;
        public static ActiveChoice activeChoice
        {
            get => _activeChoice;
            // The event is raised on every assignment, even when the value does not change,
            // because setIconBar assigns it each time it runs.
            set
            {
                _activeChoice = value;
                activeChoiceChangedEvent?.Invoke(_activeChoice);
            }
        }
        #endregion

        #region events
        /// <summary>
        /// Set only while the deferred callback in TabAll_SelectionChanged puts the parts tab back,
        /// so that tab switch is not checked for leaving a second time.
        /// </summary>
        bool bRevertingTab = false;
        /// <summary>
        /// While true, ShowSelectedTableId selects a row without calling setTable, and
        /// TreeViewItem_Expanded returns at once. It is used when intermediate nodes are expanded
        /// during a search, and when setTable restores the old selection after a refused leave.
        /// </summary>
        bool bSuppressSetTableFromShowSelected = false;
        /// <summary>
        /// True for the span of setTable, so the tab switches it makes do not trigger the parts
        /// leave check in TabAll_SelectionChanged.
        /// </summary>
        bool bInSetTable = false;
        /// <summary>
        /// Each of the eight static subscriptions made here is removed again in
        /// ComponentMgr_Closed. A new static subscription needs a matching removal there, or the
        /// closed window stays reachable from the static event.
        /// </summary>
        void eventsOn()
        {

            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent += Config_vList_configurationChangedEvent;
            Category.categoryChangedEvent += Category_categoryChangedEvent;
            SubCategory.subCategoryChangedEvent += CategoryMember_categoryMemberChangedEvent;
            Components.componentChangedEvent += Components_componentChangedEvent;
            MapHangers.mapSelectionEvent += MapHangers_mapSelectionEvent;

            KeyDown += ComponentMgr_KeyDown;



            // if we select an item
            tree.SelectedItemChanged += Tree_SelectedItemChanged;

            // on treeItem being expanded in tree, set suppose it , only one item in a list
            tree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(TreeViewItem_Expanded));


            // toolbar
            btnRename.MouseUp += BtnRename_MouseUp;
            // Toolbar handlers take mouse-up events, and the context menu Click handlers call them
            // with null event arguments, so none of these handlers may read e.
            btnDuplicate.MouseUp += BtnDuplicate_MouseUp;
            btnAdd.MouseUp += BtnAdd_MouseUp;
            btnAdd2.MouseUp += BtnAdd2_MouseUp;
            btnDelete.MouseUp += BtnDelete_MouseUp;
            btnIns.MouseUp += BtnIns_MouseUp;


            // filter
            txtFilter.TextChanged += TxtFilter_TextChanged;
            // Picking a row in the filter grid loads it the same way a tree click does.
            dgvFilter.CurrentCellChanged += DgvFilter_CurrentCellChanged;
            btnFilterReset.Click += BtnFilterReset_Click;

            // context from tree
            cmDup.Click += CmDup_Click;
            cmRen.Click += CmRen_Click;
            cmAdd.Click += CmAdd_Click;
            cmAdd2.Click += CmAdd2_Click;
            cmDel.Click += CmDel_Click;
            cmIns.Click += CmIns_Click;
            cmCopyC.Click += CmCopy_ClickC;
            cmPasteC.Click += CmPaste_ClickC;
            cmCopyS.Click += CmCopy_ClickS;
            cmPasteS.Click += CmPaste_ClickS;
            cmPasteCP.Click += CmPaste_ClickCP;


            // context from filter
            cmfIns.Click += CmIns_Click;
            cmfDup.Click += CmDup_Click;
            cmfRen.Click += CmRen_Click;
            cmfAdd.Click += CmAdd_Click;
            cmfAdd2.Click += CmAdd2_Click;
            cmfDel.Click += CmDel_Click;
            cmfCopyC.Click += CmCopy_ClickC;
            cmfPasteC.Click += CmPaste_ClickC;
            cmfCopyS.Click += CmCopy_ClickS;
            cmfPasteS.Click += CmPaste_ClickS;
            cmfPasteCP.Click += CmPaste_ClickCP;

            // Closing runs before Closed and can cancel the close. Closed only runs cleanup after
            // the close is final.
            Closed += ComponentMgr_Closed;
            Closing += ComponentMgr_Closing;

            MessageEvent.messageEvent += MessageEvent_messageEvent;

            btnMap.Click += BtnMap_Click;
            btnPartNumbers.Click += BtnPartNumbers_Click;
        }

        /// <summary>
        /// Only Shift+F12 does anything here. Either Shift key counts, and any other key is
        /// ignored.
        /// </summary>
        private void ComponentMgr_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F12)
            {

                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    bShowAll = !bShowAll;
                    ZenbeRel.res.setCulture(ZenbeRel.res.getCulture(), true);
                }
            }
        }

        /// <summary>
        /// Takes the row chosen in the map manager as the current pipe row. localize shows the
        /// insert commands and the header reads "Mapping: &lt;idx&gt; Hanger: &lt;import_name&gt;".
        /// The hanger category, gid "V-Hangers", is then selected in the tree, and that selection
        /// runs setTable for it.
        /// </summary>
        void MapHangers_mapSelectionEvent(string action, DataRow dr)
        {
            // select the correct row in view
            currPipeDr = dr;
            localize();
            showSelectedTab02PipeRow("Hanger", dr);
            // and set it to hanger
            ShowSelectedTableId(tree, table.category.TableName, "V-Hangers");
        }

        /// <summary>
        /// A negative level erases, but only when its text matches the label or the label is
        /// already empty. With "Saving" shown, an erase carrying "Loading" leaves "Saving" in
        /// place. Level 2 shows dark red, 1 dark goldenrod, and 0 or any other level black.
        /// </summary>
        private void MessageEvent_messageEvent(string newMessage, int level)
        {
            if (level < 0)
            {
                // this is an erase
                if (newMessage == lblMessage.Text||lblMessage.Text=="")
                {
                    // OK erase it
                    lblMessage.Text = "";
                    return;
                }
                return;
            }
            if (level == 2) { lblMessage.Foreground = Brushes.DarkRed; }
            else if (level == 1) { lblMessage.Foreground = Brushes.DarkGoldenrod; }
            else { lblMessage.Foreground = Brushes.Black; }
            lblMessage.Text = newMessage;
        }

        private void Config_vList_configurationChangedEvent(string config)
        {
            // A change to "fabLocationGid" leaves the tree alone. Any other configuration name
            // rebuilds it, which drops expansion and selection.
            if (config == "fabLocationGid") { return; }
            refreshTree();
        }


        private void CbxMarket_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// The toolbar and tree context menu are hidden while nothing is selected. The cast assumes
        /// every tree item is a DataRowView.
        /// </summary>
        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            iconToolBar.Visibility =
                TreeContextMenu.Visibility =
                ((DataRowView)tree.SelectedItem) == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Builds the header from the row's idx, which must box a long, and its import_name. For
        /// idx 12 and import name "A" it reads "Mapping: 12 Hanger: A". Failures are logged and
        /// swallowed, and the header stays as far as it got.
        /// </summary>
        private void showSelectedTab02PipeRow(string mapType, DataRow dr)
        {
            try
            {
                TitleAboveTreeFilterBox.Visibility = Visibility.Collapsed;
                TitleAboveTreeFilterBox.Text = "";
                if (dr != null)
                {
                    TitleAboveTreeFilterBox.Visibility = Visibility.Visible;
                    TitleAboveTreeFilterBox.Text = "Mapping: " + ((long)dr["idx"]).ToString() + " " + mapType + ": " + (string)dr["import_name"].ToString();

                }
            }
            catch (Exception ex)
            {
                log.info(log.eApp.VIKINGREVIT, "Ignoring showSelectedTab02PipeRow" + ex.Message);
            }

        }

        #endregion

        #region context menu and filter menu events
        /// <summary>
        /// Each context menu command reuses its toolbar handler, so both menus and the toolbar act
        /// on the same activeChoice and tree selection.
        /// </summary>
        private void CmDel_Click(object sender, RoutedEventArgs e)
        {
            BtnDelete_MouseUp(sender, null);
        }

        private void CmAdd2_Click(object sender, RoutedEventArgs e)
        {
            BtnAdd2_MouseUp(sender, null);
        }

        private void CmAdd_Click(object sender, RoutedEventArgs e)
        {
            BtnAdd_MouseUp(sender, null);
        }

        private void CmRen_Click(object sender, RoutedEventArgs e)
        {
            BtnRename_MouseUp(sender, null);
        }

        private void CmDup_Click(object sender, RoutedEventArgs e)
        {
            BtnDuplicate_MouseUp(sender, null);
        }




        /// <summary>
        /// CurrentCellChanged also fires when the current item becomes null, for example when the
        /// grid is rebound, and that case is skipped.
        /// </summary>
        private void DgvFilter_CurrentCellChanged(object sender, EventArgs e)
        {
            if (dgvFilter.CurrentItem != null)
            {
                DataRow dr = ((DataRowView)(dgvFilter.CurrentItem)).Row;
                setTable(dr.Table.TableName, dr);
                // setTable has just read the picked component, so GID names it. If setTable
                // refused to leave the parts tab, GID still names the old component and the tree
                // goes back to it. When the lookup finds the row it runs setTable again, unless
                // suppression is on.
                ShowSelectedTableId(tree, table.components.TableName, table.components.GID);
            }
        }

        /// <summary>
        /// Swaps the tree for the filter grid and puts the bar in None mode through setIconBar(0)
        /// until a filtered row is chosen.
        /// </summary>
        void setUpFilter()
        {
            dgvFilter.DataContext = null;
            dgvFilter.Visibility = Visibility.Visible;
            tree.Visibility = Visibility.Hidden;
            lblNoItemsfound.Visibility = Visibility.Hidden;
            setIconBar(0);
            // create a selected summary list Filter list from tree
            table.components.createList();
        }
        /// <summary>
        /// e is null when Components_componentChangedEvent reruns the filter. The first keystroke
        /// switches to the filter view, and later ones only filter the list again.
        /// </summary>
        private void TxtFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (e != null) { e.Handled = true; }
            if (dgvFilter.Visibility != Visibility.Visible)
            {
                // set a new list from the tree and turn on the view
                setUpFilter();
            }


            // Each match selects the first filtered row and shows it in the tree, which loads it
            // through setTable.
            table.components.filter(txtFilter.Text);
            if (table.components.dtFilteredList.Rows.Count > 0)
            {
                // setRow goes first so that table.components.GID names this row when the tree is
                // searched on the next line.
                table.components.setRow(table.components.dtFilteredList.Rows[0]);
                ShowSelectedTableId(tree, table.components.TableName, table.components.GID);
                dgvFilter.ItemsSource = table.components.dtFilteredList.DefaultView;
                dgvFilter.Visibility = Visibility.Visible;
                lblNoItemsfound.Visibility = Visibility.Hidden;
            }
            else
            {
                // With no matches the grid is hidden and the "no items" label is shown. Only a
                // blank or whitespace-only filter that matches nothing goes back to the tree.
                dgvFilter.Visibility = Visibility.Hidden;
                lblNoItemsfound.Visibility = Visibility.Visible;

                if (txtFilter.Text.Trim() == "") { BtnFilterReset_Click(null, null); }
            }
        }

        /// <summary>
        /// TextChanged is unhooked for the whole reset, so clearing txtFilter.Text at the end does
        /// not re-enter TxtFilter_TextChanged and reopen the filter view.
        /// </summary>
        private void BtnFilterReset_Click(object sender, RoutedEventArgs e)
        {
            txtFilter.TextChanged -= TxtFilter_TextChanged;
            if (lblNoItemsfound.Visibility == Visibility.Visible)
            {
                // The "no items" label is visible, so no filtered row was chosen, and the first
                // category is selected instead. This is also the path taken when
                // TxtFilter_TextChanged calls the reset.
                selectedFirstCategory();
            }
            else
            {
                // A filtered component was already selected in the tree, so Component mode is
                // restored over the None mode that setUpFilter set.
                setIconBar((int)ActiveChoice.Component);
            }


            dgvFilter.Visibility = Visibility.Hidden;
            tree.Visibility = Visibility.Visible;
            lblNoItemsfound.Visibility = Visibility.Hidden;
            txtFilter.Text = "";
            txtFilter.TextChanged += TxtFilter_TextChanged;
        }
        #endregion

        #region utilities, set tables, etc
        /// <summary>
        /// Clears the global window reference so a new ComponentMgr can be created. It removes each
        /// of the eight static subscriptions made in eventsOn; the control event handlers go away
        /// with the window.
        /// </summary>
        private void ComponentMgr_Closed(object sender, EventArgs e)
        {
            appInfo.componentManagerWindow = null;
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent -= Config_vList_configurationChangedEvent;
            Category.categoryChangedEvent -= Category_categoryChangedEvent;
            SubCategory.subCategoryChangedEvent -= CategoryMember_categoryMemberChangedEvent;
            Components.componentChangedEvent -= Components_componentChangedEvent;
            MapHangers.mapSelectionEvent -= MapHangers_mapSelectionEvent;
            MessageEvent.messageEvent -= MessageEvent_messageEvent;
        }
        /// <summary>
        /// Only a change away from the parts tab is checked. Changes made by setTable or by the
        /// revert callback are skipped through the two flags.
        /// </summary>
        private void TabAll_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (bRevertingTab || bInSetTable) return;
            // RemovedItems[0] is the tab being left. The check applies only when that is the parts
            // tab and the new tab is a different one.
            if (e.RemovedItems.Count > 0 && e.RemovedItems[0] == tabParts && tabAll.SelectedItem != tabParts)
            {
                if (!frame_parts.canLeave(true))
                {
                    // The revert is queued at ContextIdle so the current selection change finishes
                    // before the parts tab is selected again. bRevertingTab keeps that second
                    // change from being checked.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        bRevertingTab = true;
                        tabAll.SelectedItem = tabParts;
                        bRevertingTab = false;
                    }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
            }
        }



        /// <summary>
        /// The leave check runs first, so a cancelled close skips the validation, the part number
        /// cleanup and the closing of the child windows.
        /// </summary>
        private void ComponentMgr_Closing(object sender, CancelEventArgs e)
        {
            if (!frame_parts.canLeave(true))
            {
                e.Cancel = true;
                return;
            }

            ValidateData.check(false);
            table.partNumbers.CleanUp();
            // The map and location manager windows opened from this window's buttons are closed
            // along with it.
            appInfo.mapManagerWindow?.Close();
            appInfo.locationManagerWindow?.Close();

        }



        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The detail frames load their pages from relative XAML URIs. The initial mode is
            // Category, before any row has been selected.
            frameDetails.Source = new Uri("./frames/frame details.xaml", UriKind.Relative);
            framePipe.Source = new Uri("./frames/frame pipe.xaml", UriKind.Relative);
            frameHanger.Source = new Uri("./frames/frame hanger kit.xaml", UriKind.Relative);
            frameParts.Source = new Uri("./frames/frame parts.xaml", UriKind.Relative);
            frameFitPos.Source = new Uri("./frames/frame fitpos.xaml", UriKind.Relative);
            framePartsKit.Source = new Uri("./frames/frame parts kit.xaml", UriKind.Relative);
            frameLabor.Source = new Uri("./frames/frame labor.xaml", UriKind.Relative);
            setIconBar((int)ActiveChoice.Category);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Runs at construction, on each localization event, on project changes and on map
        /// selection. It resets the toolbar tooltips to their component wording; setIconBar later
        /// overwrites them for the active mode. It also hides the "no items" label.
        /// </summary>
        public void localize(string Name = "")
        {
            Icon = res.imageSourceIcon("PM_Icon");
            Title = res.Str("Parts Manager");
            lblFilter.Text = res.Str("Search filter:");
            lblNoItemsfound.Text = res.Str("No items match your filter");
            lblNoItemsfound.Visibility = Visibility.Hidden;

            tabPipe.Header = res.Str("Pipe Data");
            tabHanger.Header = res.Str("Hanger");
            tabFitPos.Header = res.Str("Fitting Positions");
            tabDetails.Header = res.Str("Details");
            btnAdd.ToolTip = res.Str("Add Component");
            btnAdd.Source = res.imageSource("Add_Icon");
            btnAdd.Visibility = Visibility.Visible;
            btnDelete.ToolTip = res.Str("Delete Selected Component");
            btnDelete.Source = res.imageSource("Trash_Icon");
            btnDelete.Visibility = Visibility.Visible;
            btnRename.ToolTip = res.Str("Rename Component");
            btnRename.ImageSource = res.imageSource("Rename");
            btnRename.ImageSourceHover = res.imageSource("RenameH");
            btnRename.Visibility = Visibility.Visible;

            btnDuplicate.ToolTip = res.Str("Duplicate Component");
            btnDuplicate.ImageSource = res.imageSource("Duplicate");
            btnDuplicate.ImageSourceHover = res.imageSource("DuplicateH");
            btnDuplicate.Visibility = Visibility.Visible;

            btnAdd2.ToolTip = res.Str("Add Something");
            btnAdd2.Source = res.imageSource("Add_Icon");
            btnAdd2.Visibility = Visibility.Visible;

            btnIns.ToolTip = res.Str("Insert into map table");
            btnIns.ImageSource = res.imageSource("Insert");
            btnIns.ImageSourceHover = res.imageSource("InsertH");
            // The insert command is shown or hidden together in the filter menu, the tree menu and
            // the toolbar, based only on whether a pipe row is set.
            cmfIns.Visibility = cmIns.Visibility = btnIns.Visibility = currPipeDr == null ? Visibility.Collapsed : Visibility.Visible;

            // The mode label shows its fixed text only when the configured owner is exactly "V",
            // and is empty otherwise.
            if (config_vList.CurrentOwner == "V") { lblMode.Text = "Contoso"; }
            else { lblMode.Text = ""; }
            lblMode.Visibility = Visibility.Visible;

            return;
        }


        void bind()
        {
            return;
        }
        /// <summary>
        /// A "close" action closes this window; ComponentMgr_Closing can still cancel that. Any
        /// other action reapplies the texts.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bNewProject)
        {
            if (action == "close")
            {
                Close();
                return;
            }
            localize();
            bind();
        }
        /// <summary>
        /// Takes the gid of the first category and selects it in the tree, which also loads it
        /// through setTable.
        /// </summary>
        void selectedFirstCategory()
        {
            string gidFirstCategory = table.category.getFirstId();

            ShowSelectedTableId(tree, table.category.TableName, gidFirstCategory);

        }

        /// <summary>
        /// Depth-first search by table name and gid. This level's generated containers are checked
        /// first. Then each item with children is expanded, searched recursively and collapsed
        /// again if the match is not inside it. Returns true when the row was found and selected.
        /// </summary>
        bool ShowSelectedTableId(ItemsControl parentContainer, string table, string gid)
        {
            // check for items at this level
                foreach (DataRowView dataRowView in parentContainer.Items)
                {
                    // ContainerFromItem returns null for items whose container has not been
                    // generated. Those items are skipped, so only realized rows can match.
                    TreeViewItem treeViewItem = (TreeViewItem)parentContainer.ItemContainerGenerator.ContainerFromItem(dataRowView);
                    if (treeViewItem != null)
                    {
                        DataRow dr = ((DataRowView)treeViewItem.DataContext).Row;
                        string candidateGid = (string)dr["gid"];
                        string candidateTable = dr.Table.TableName;
                        // Both the table name and the gid must match. A gid that appears in two
                        // tables matches only the row from the requested table.
                        if (candidateTable == table && candidateGid == gid)
                        {
                            treeViewItem.IsSelected = true;
                            // If the item was collapsed, setting IsExpanded raises Expanded, and
                            // TreeViewItem_Expanded also runs setTable for it unless suppression
                            // is on.
                            treeViewItem.IsExpanded = true;
                            treeViewItem.BringIntoView();
                            if (!bSuppressSetTableFromShowSelected)
                            {
                                setTable(candidateTable, dr);
                            }
                            return true;
                        }
                    }
                }

            // if it's not here, check subitems
            foreach (var item in parentContainer.Items)
            {
                TreeViewItem subTreeItem = (TreeViewItem)parentContainer.ItemContainerGenerator.ContainerFromItem(item);
                if (subTreeItem != null && subTreeItem.Items.Count > 0)
                {
                    // we have a sublist
                    bool bPrevSuppress = bSuppressSetTableFromShowSelected;
                    bSuppressSetTableFromShowSelected = true;
                    subTreeItem.IsExpanded = true;
                    bSuppressSetTableFromShowSelected = bPrevSuppress;
                    // UpdateLayout generates the child containers, so the recursive
                    // ContainerFromItem calls can find them.
                    subTreeItem.UpdateLayout();

                    if (!ShowSelectedTableId(subTreeItem, table, gid))
                    {
                        // Branches that do not hold the match are collapsed again, which leaves
                        // only the path to the match expanded.
                        subTreeItem.IsExpanded = false;
                    }
                    else { return true; }
                }
            }

            return false;
        }

        /// <summary>
        /// The DataContext is cleared before the new data set is assigned, so the binding always
        /// refreshes. The rebuilt tree has lost its expansion and selection, and callers reselect
        /// afterwards.
        /// </summary>
        void refreshTree()
        {
            tree.DataContext = null;
            tree.DataContext = DataSetCreator.CreateDataSet();
        }

        /// <summary>
        /// Insert, update and rename reselect the category by its gid, and delete falls back to the
        /// first category. Any other action only rebuilds the tree.
        /// </summary>
        private void Category_categoryChangedEvent(string actionName, string gid)
        {
            refreshTree();
            if (actionName == "insert")
            {
                // select the present record
                ShowSelectedTableId(tree, table.category.TableName, gid);
            }
            else if (actionName == "update")
            {
                // select the present record
                ShowSelectedTableId(tree, table.category.TableName, gid);
            }
            else if (actionName == "rename")
            {
                // select the present record
                ShowSelectedTableId(tree, table.category.TableName, gid);
            }
            else if (actionName == "delete")
            {
                selectedFirstCategory();
            }

        }

        /// <summary>
        /// Insert and update reselect the subcategory by gid. For delete, the event's gid is looked
        /// up in the category table. Rename and any other action only rebuild the tree, so nothing
        /// is selected afterwards.
        /// </summary>
        private void CategoryMember_categoryMemberChangedEvent(string actionName, string gid)
        {
            refreshTree();

            if (actionName == "insert")
            {
                // select the present record
                ShowSelectedTableId(tree, table.subCategory.TableName, gid);
            }
            else if (actionName == "update")
            {
                // select the present record
                ShowSelectedTableId(tree, table.subCategory.TableName, gid);
            }
            else if (actionName == "delete")
            {
                // select the present category
                ShowSelectedTableId(tree, table.category.TableName, gid);
            }
        }

        /// <summary>
        /// Insert, update and duplicate reselect the component by gid. For delete, the gid is
        /// looked up in the subcategory table.
        /// </summary>
        private void Components_componentChangedEvent(string actionName, string gid)
        {
            // This action returns before the tree is rebuilt, so the tree and the filter keep
            // their state.
            if (actionName == "InsertInTooPipeTable") return;
            refreshTree();
            if (dgvFilter.Visibility == Visibility.Visible)
            {
                // let's stay flexible, redo the filter
                table.components.createList();
                // The filtered list is rebuilt from the fresh data and the current filter text is
                // applied again, with null event arguments.
                TxtFilter_TextChanged(null, null);
            }

            if (actionName == "insert")
            {
                // select the present record
                ShowSelectedTableId(tree, table.components.TableName, gid);
            }
            else if (actionName == "update")
            {
                // select the present record
                ShowSelectedTableId(tree, table.components.TableName, gid);
            }
            else if (actionName == "delete")
            {
                // select the present parent category
                ShowSelectedTableId(tree, table.subCategory.TableName, gid);
            }
            else if (actionName == "duplicate")
            {
                // select the present record
                ShowSelectedTableId(tree, table.components.TableName, gid);
            }
        }

        #endregion

        #region toolBar functions
        /// <summary>
        /// add button depends upon selected type, category, category member or component
        /// so be sure right table selected
        /// </summary>
        private void BtnAdd_MouseUp(object sender, MouseButtonEventArgs e)
        {

            // Adds at the level of the active choice: a category, a subcategory or a component.
            // None does nothing.
            switch (activeChoice)
            {
                case ActiveChoice.Category: addCategory(); break;
                case ActiveChoice.CategoryMember: addCategoryMember(); break;
                case ActiveChoice.Component: addComponent(); break;
            }
        }
        /// <summary>
        /// Adds one level below the active choice: a subcategory under a category, or a component
        /// under a subcategory. Component and None do nothing.
        /// </summary>
        private void BtnAdd2_MouseUp(object sender, MouseButtonEventArgs e)
        {
            switch (activeChoice)
            {
                case ActiveChoice.Category: addCategoryMember(); break;
                case ActiveChoice.CategoryMember: addComponent(); break;
            }
        }
        /// <summary>
        /// The dialog starts with an empty name, and an empty result means no category is added.
        /// Any exception is logged through log.fatal with its flag set.
        /// </summary>
        private void addCategory()
        {
            try
            {
                string nm = "";
                Dialogs.PromptForName f = new Dialogs.PromptForName(ref nm);
                f.lblNew.Text = res.Str("New Category Name");
                f.Title = res.Str("Add Category");
                f.ShowDialog();
                if (f.NewName.Length > 0)
                {
                    table.category.AddCategory(f.NewName);
                }
            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.VIKINGREVIT, "Unexpected error in addCategory() " + exc.Message, true);
            }
        }
        /// <summary>
        /// Finds the parent category from the selected row. A selected category gives its own GID.
        /// A selected subcategory gives its CategoryGID, so the new subcategory goes beside it. Any
        /// other table is logged and nothing is added.
        /// </summary>
        private void addCategoryMember()
        {
            try
            {
                DataRowView drv = (DataRowView)tree.SelectedValue;
                string TableName = drv.Row.Table.TableName;
                DataRow dr = ((DataRowView)tree.SelectedItem).Row;
                // "none" is never used; both accepted branches overwrite it and the other branch
                // returns.
                string catGid = "none";
                if (TableName == table.category.TableName)
                {
                    // a category row is selected
                    table.category.setRow(dr);
                    catGid = table.category.GID;

                }
                else if (TableName == table.subCategory.TableName)
                {
                    // a subcategory row is selected
                    table.subCategory.setRow(dr);
                    catGid = table.subCategory.CategoryGID;
                }
                else
                {
                    log.fatal(log.eApp.VIKINGREVIT, "addCategoryMember unknown table " + TableName, true);
                    return;
                }

                string nm = "";
                Dialogs.PromptForName f = new Dialogs.PromptForName(ref nm);
                f.lblNew.Text = res.Str("New Subcategory Name");
                f.Title = res.Str("Add Subcategory ");
                f.ShowDialog();
                if (f.NewName.Length > 0)
                {
                    table.subCategory.addCategoryMember(catGid, f.NewName);
                }

            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.VIKINGREVIT, "Unexpected error in addCategoryMember() " + exc.Message, true);
            }
        }

        /// <summary>
        /// Finds the parent subcategory from the selected row. A selected subcategory gives its own
        /// GID. A selected component gives its MemberGID, so the new component goes beside it.
        /// </summary>
        private void addComponent()
        {
            try
            {
                DataRowView drv = (DataRowView)tree.SelectedValue;
                string TableName = drv.Row.Table.TableName;
                DataRow dr = ((DataRowView)tree.SelectedItem).Row;
                string catMemberGid = "none";
                if (TableName == table.subCategory.TableName)
                {
                    // a subCategory row is selected
                    table.subCategory.setRow(dr);
                    catMemberGid = table.subCategory.GID;

                }
                else if (TableName == table.components.TableName)
                {
                    // a components row is selected
                    table.components.setRow(dr);
                    catMemberGid = table.components.MemberGID;

                }
                else
                {
                    log.fatal(log.eApp.VIKINGREVIT, "addComponent unknown table " + TableName, true);
                    return;
                }
                // Reads the parent subcategory and then its category, so the shared table objects
                // point at the parent and the dialog can show the subcategory name.
                table.subCategory.read(catMemberGid);
                table.category.read(table.subCategory.CategoryGID);



                Dialogs.PromptForNewComponent f = new Dialogs.PromptForNewComponent(table.subCategory.Name);
                f.lblNew.Text = res.Str("New Component Name");
                f.Title = res.Str("Add Component");
                f.ShowDialog();
                if (f.NewName.Length > 0)
                {
                    table.components.addComponent(catMemberGid, f.NewName);
                }

            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.VIKINGREVIT, "Unexpected error in addComponent() " + exc.Message, true);
            }
        }

        /// <summary>
        /// Only components can be duplicated. Category and CategoryMember fall through to break.
        /// </summary>
        private void BtnDuplicate_MouseUp(object sender, MouseButtonEventArgs e)
        {
            switch (activeChoice)
            {
                case ActiveChoice.Category:
                case ActiveChoice.CategoryMember:
                    break;
                case ActiveChoice.Component: dupComponent(); break;
            }
        }
        /// <summary>
        /// The dialog opens with the component's current name. The loop shows it again while
        /// duplicateComponent returns a non-empty string, and ends on an empty result or an empty
        /// name.
        /// </summary>
        private void dupComponent()
        {
            try
            {
                DataRow dr = ((DataRowView)tree.SelectedItem).Row;
                table.components.setRow(dr);

                string nm = table.components.Name;
                string gid = table.components.GID;
                string catGid = table.components.MemberGID;
                // The component type is read as an int and widened to Int64 for
                // duplicateComponent.
                Int64 code = (int)table.components.ComponentType;
                Dialogs.PromptForName f = new Dialogs.PromptForName(ref nm);

                f.lblNew.Text = res.Str("New Name");
                f.lblOld.Text = res.Str("Current Name");
                f.Title = res.Str("Duplicate Component");

                // Seeding "none" makes the loop show the dialog at least once.
                string ret = "none";
                while (ret.Length > 0)
                {
                    f.ShowDialog();
                    if (f.NewName.Length > 0)
                    {
                        ret = table.components.duplicateComponent(gid, catGid, f.NewName, code);
                    }
                    else { ret = ""; }
                }
            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.VIKINGREVIT, "Unexpected error in dupComponent() " + exc.Message, true);
            }
        }
        #endregion

        #region menu items
        /// <summary>
        /// Pastes into the selected row's gid. This command is offered only in CategoryMember mode,
        /// so that row is a subcategory. Any exception, including a null selection, is swallowed
        /// without a message.
        /// </summary>
        private void CmPaste_ClickS(object sender, RoutedEventArgs e)
        {
            try
            {
                DataRow dr = ((DataRowView)tree.SelectedItem).Row;

                table.subCategory.paste((string)dr["gid"]);
            }
            catch { }
        }

        /// <summary>
        /// Copy only records the selected gid on the shared table.subCategory object; no data is
        /// written here.
        /// </summary>
        private void CmCopy_ClickS(object sender, RoutedEventArgs e)
        {
            try
            {
                DataRow dr = ((DataRowView)tree.SelectedItem).Row;
                table.subCategory.copySubComponentGid = (string)dr["gid"];
            }
            catch { }
        }
        private void CmPaste_ClickC(object sender, RoutedEventArgs e)
        {
            try
            {
                DataRow dr = ((DataRowView)tree.SelectedItem).Row;
                // Components are pasted into the selected subcategory, or into the subcategory
                // that owns the selected component row.
                string subGid = dr.Table.TableName == table.subCategory.TableName ? (string)dr["gid"] : (string)dr["subcategory_gid"];
                table.components.paste(subGid);
            }
            catch { }
        }

        /// <summary>
        /// Copy only records the selected component's gid on table.components; no data is written
        /// here.
        /// </summary>
        private void CmCopy_ClickC(object sender, RoutedEventArgs e)
        {
            try
            {
                DataRow dr = ((DataRowView)tree.SelectedItem).Row;
                table.components.copyComponentGid = (string)dr["gid"];

            }
            catch { }
        }
        /// <summary>
        /// Pastes parts into the selected row's gid. This command is offered only in Component
        /// mode, so that row is a component.
        /// </summary>
        private void CmPaste_ClickCP(object sender, RoutedEventArgs e)
        {
            try
            {
                DataRow dr = ((DataRowView)tree.SelectedItem).Row;
                table.components.pasteParts((string)dr["gid"]);
            }
            catch { } 
        }

        #endregion
        private void CmIns_Click(object sender, RoutedEventArgs e)
        {
            BtnIns_MouseUp(sender, null);
        }

        private void BtnIns_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }



        #region delete branches
        /// <summary>
        /// Deletes at the level of the active choice. None does nothing.
        /// </summary>
        private void BtnDelete_MouseUp(object sender, MouseButtonEventArgs e)
        {
            switch (activeChoice)
            {
                case ActiveChoice.Category: delCategory(); break;
                case ActiveChoice.CategoryMember: delMember(); break;
                case ActiveChoice.Component: delComponent(); break;
            }

        }

        /// <summary>
        /// Expects a selected tree row, because the cast and .Row run first. A row that fails the
        /// table's owner check returns without a prompt, and nothing is deleted unless the user
        /// answers Yes.
        /// </summary>
        private void delComponent()
        {
            DataRow dr = ((DataRowView)tree.SelectedItem).Row;
            table.components.setRow(dr);
            string nm = table.components.Name;
            if (!table.VikingCorporateCheck(table.components.TableName, table.components.Owner, false)) { return; }

            if (BelsaVia.MsgBox.Show("Are you sure you want to delete " + nm + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    table.components.delete();
                }
                catch (Exception exc)
                {
                    log.fatal(log.eApp.VIKINGREVIT, "delComponent() unable to delete? " + exc.Message, true);
                }
            }
        }
        /// <summary>
        /// The gid is read before the prompt and passed to delete, so the row removed is the one
        /// that was selected when the command ran.
        /// </summary>
        private void delMember()
        {
            DataRow dr = ((DataRowView)tree.SelectedItem).Row;
            table.subCategory.setRow(dr);
            string nm = table.subCategory.Name;
            string gid = table.subCategory.GID;
            if (!table.VikingCorporateCheck(table.subCategory.TableName, table.subCategory.Owner, false)) { return; }

            if (BelsaVia.MsgBox.Show("Are you sure you want to delete " + nm + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    table.subCategory.delete(gid);
                }
                catch (Exception exc)
                {
                    log.fatal(log.eApp.VIKINGREVIT, "delMember() unable to delete? " + exc.Message, true);
                }
            }
        }
        /// <summary>
        /// Same flow as delComponent, with an early return when nothing is selected.
        /// </summary>
        private void delCategory()
        {
            if (tree.SelectedItem == null) { return; }
            DataRow dr = ((DataRowView)tree.SelectedItem).Row;
            table.category.setRow(dr);
            string nm = table.category.Name;
            string gid = table.category.GID;

            if (!table.VikingCorporateCheck(table.category.TableName, table.category.Owner, false)) { return; }

            if (BelsaVia.MsgBox.Show("Are you sure you want to delete " + nm + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    table.category.delete(gid);
                }
                catch (Exception exc)
                {
                    log.fatal(log.eApp.VIKINGREVIT, "delCategory() unable to delete? " + exc.Message, true);
                }
            }
        }


        #endregion

        #region rename items
        /// <summary>
        /// A null selection gets a message box, so the rename helpers can assume there is a row.
        /// </summary>
        private void BtnRename_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if ((DataRowView)tree.SelectedItem == null)
            {
                BelsaVia.MsgBox.Show("Please select an item",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            switch (activeChoice)
            {
                case ActiveChoice.Category: renCategory(); break;
                case ActiveChoice.CategoryMember: renCategoryMember(); break;
                case ActiveChoice.Component: renComponent(); break;
            }
        }
        /// <summary>
        /// After the owner check, the loop shows the dialog again only while rename returns an
        /// empty string. A non-empty result or an empty name ends it. Any exception is swallowed.
        /// </summary>
        private void renCategory()
        {
            try
            {
                DataRow dr = ((DataRowView)tree.SelectedItem).Row;
                table.category.setRow(dr);
                if (!table.VikingCorporateCheck(table.category.TableName, table.category.Owner, false)) { return; }
                string oldNm = table.category.Name;
                string gid = table.category.GID;
                Dialogs.PromptForName f = new Dialogs.PromptForName(ref oldNm);
                f.lblOld.Text = res.Str("Current Name");
                f.lblNew.Text = res.Str("New Category Name");
                f.Title = res.Str("Rename Category");
                bool Res = false;
                while (!Res)
                {
                    f.ShowDialog();
                    if (f.NewName.Length > 0)
                    {
                        // The dialog is shown again until rename returns a non-empty string.
                        // An empty name from the dialog leaves the loop.
                        Res = (table.category.rename(gid, f.NewName) != "");
                    }
                    else
                    {
                        Res = true;
                    }
                }
            }
            catch { } //nop}
        }
        /// <summary>
        /// Follows the same loop rule as renCategory: an empty result from rename shows the dialog
        /// again.
        /// </summary>
        private void renCategoryMember()
        {
            try
            {
                DataRow dr = ((DataRowView)tree.SelectedItem).Row;
                table.subCategory.setRow(dr);

                if (!table.VikingCorporateCheck(table.subCategory.TableName, table.subCategory.Owner, false)) { return; }

                string oldNm = table.subCategory.Name;
                string gid = table.subCategory.GID;
                Dialogs.PromptForName f = new Dialogs.PromptForName(ref oldNm);
                f.lblOld.Text = res.Str("Current Name");
                f.lblNew.Text = res.Str("New Subcategory Name");
                f.Title = res.Str("Rename Category");
                bool Res = false;
                while (!Res)
                {
                    f.ShowDialog();
                    if (f.NewName.Length > 0)
                    {
                        Res = (table.subCategory.rename(gid, f.NewName) != "");
                    }
                    else
                    {
                        Res = true;
                    }
                }
            }
            catch { }//nop}
        }
        /// <summary>
        /// This loop follows the opposite rule from the category and subcategory renames. It
        /// repeats while renameComponent returns a non-empty string, and ends on an empty result or
        /// an empty name.
        /// </summary>
        private void renComponent()
        {
            try
            {
                DataRow dr = ((DataRowView)tree.SelectedItem).Row;
                table.components.setRow(dr);

                if (!table.VikingCorporateCheck(table.components.TableName, table.components.Owner, false)) { return; }

                string oldNm = table.components.Name;
                string gid = table.components.GID;
                Dialogs.PromptForName f = new Dialogs.PromptForName(ref oldNm);
                f.lblOld.Text = res.Str("Current Name");
                f.lblNew.Text = res.Str("New Component Subcategory Name");
                f.Title = res.Str("Rename Component");
                string Res = "none";
                while (Res.Length > 0)
                {
                    f.ShowDialog();
                    if (f.NewName.Length > 0)
                    {
                        Res = table.components.renameComponent(gid, f.NewName);
                    }
                    else
                    {
                        Res = "";
                    }
                }
            }
            catch { }//nop}
        }

        #endregion
        #region useful

        /// <summary>
        /// Sets activeChoice, which raises activeChoiceChangedEvent, hides every copy and paste
        /// item, and shows the toolbar and both menus. It then sets the headers, tooltips and
        /// visibility for the mode. Chained assignments keep the filter menu, the tree menu and the
        /// toolbar in step.
        /// </summary>
        private void setIconBar(int root)
        {
            // activeChoice
            //  None=0, Category = 1,  CategoryMember = 2,  Component = 3 
            activeChoice = (ActiveChoice)root;

            // grey all out for now
            cmfCopyC.Visibility = cmCopyC.Visibility = Visibility.Collapsed;
            cmfCopyS.Visibility = cmCopyS.Visibility = Visibility.Collapsed;
            cmfPasteC.Visibility = cmPasteC.Visibility = Visibility.Collapsed;
            cmfPasteS.Visibility = cmPasteS.Visibility = Visibility.Collapsed;
            cmfPasteCP.Visibility = cmPasteCP.Visibility = Visibility.Collapsed;
            // These are shown by default here; the WeldFitPosition case below may hide them again.
            FilterContextMenu.Visibility = TreeContextMenu.Visibility = iconToolBar.Visibility = Visibility.Visible;


            switch (root)
            {
                case 1: // category
                    cmfAdd.Header = cmAdd.Header = btnAdd.ToolTip = res.Str("Add Category");
                    cmfDel.Header = cmDel.Header = btnDelete.ToolTip = res.Str("Delete Selected Category");
                    cmfRen.Header = cmRen.Header = btnRename.ToolTip = res.Str("Rename Selected Category");
                    cmfAdd2.Header = cmAdd2.Header = btnAdd2.ToolTip = res.Str("Add Subcategory");


                    // show correct buttons
                    cmfRen.Visibility = cmRen.Visibility = btnRename.Visibility = Visibility.Visible;
                    cmfDup.Visibility = cmDup.Visibility = btnDuplicate.Visibility = Visibility.Collapsed;
                    cmfAdd.Visibility = cmAdd.Visibility = btnAdd.Visibility = Visibility.Visible;
                    cmfAdd2.Visibility = cmAdd2.Visibility = btnAdd2.Visibility = Visibility.Visible;
                    cmfDel.Visibility = cmDel.Visibility = btnDelete.Visibility = Visibility.Visible;

                    break;
                case 2: // member
                    // TypeCode comes from the current table.subCategory row, so setRow must be
                    // called before setIconBar(2); setTable does this.
                    bool bWeldfitPosition = (table.subCategory.TypeCode == SubCategory.eSubCategoryType.WeldFitPosition);
                    iconToolBar.Visibility = FilterContextMenu.Visibility = bWeldfitPosition ? Visibility.Collapsed : Visibility.Visible;
                    TreeContextMenu.Visibility = bWeldfitPosition ? Visibility.Collapsed : Visibility.Visible;
                    // For a WeldFitPosition subcategory, the toolbar and both menus are hidden and
                    // the headers keep their earlier text.
                    if (bWeldfitPosition) { break; }

                    cmfAdd.Header = cmAdd.Header = btnAdd.ToolTip = res.Str("Add Subcategory ");
                    cmfDel.Header = cmDel.Header = btnDelete.ToolTip = res.Str("Delete Selected Subcategory ");
                    cmfRen.Header = cmRen.Header = btnRename.ToolTip = res.Str("Rename Subcategory");
                    cmfAdd2.Header = cmAdd2.Header = btnAdd2.ToolTip = res.Str("Add Component");

                    // show correct buttons
                    cmfRen.Visibility = cmRen.Visibility = btnRename.Visibility = Visibility.Visible;
                    cmfDup.Visibility = cmDup.Visibility = btnDuplicate.Visibility = Visibility.Collapsed;
                    cmfAdd.Visibility = cmAdd.Visibility = btnAdd.Visibility = Visibility.Visible;
                    cmfAdd2.Visibility = cmAdd2.Visibility = btnAdd2.Visibility = Visibility.Visible;
                    cmfDel.Visibility = cmDel.Visibility = btnDelete.Visibility = Visibility.Visible;

                    cmfCopyS.Visibility = cmCopyS.Visibility = Visibility.Visible;
                    cmfPasteS.Visibility = cmPasteS.Visibility = Visibility.Visible;
                    cmfPasteC.Visibility = cmPasteC.Visibility = Visibility.Visible;
                    cmfCopyS.Header = cmCopyS.Header = res.Str("Copy SubCategory");
                    cmfPasteS.Header = cmPasteS.Header = res.Str("Paste SubCategory");
                    cmfPasteC.Header = cmPasteC.Header = res.Str("Paste Component");
                    break;
                case 3: // Component
                    cmfAdd.Header = cmAdd.Header = btnAdd.ToolTip = res.Str("Add Component");
                    cmfDel.Header = cmDel.Header = btnDelete.ToolTip = res.Str("Delete Selected Component");
                    cmfRen.Header = cmRen.Header = btnRename.ToolTip = res.Str("Rename Component");
                    cmfDup.Header = cmDup.Header = btnDuplicate.ToolTip = res.Str("Duplicate Component");

                    // show correct buttons
                    cmfRen.Visibility = cmRen.Visibility = btnRename.Visibility = Visibility.Visible;
                    cmfDup.Visibility = cmDup.Visibility = btnDuplicate.Visibility = Visibility.Visible;
                    cmfAdd.Visibility = cmAdd.Visibility = btnAdd.Visibility = Visibility.Visible;
                    cmfAdd2.Visibility = cmAdd2.Visibility = btnAdd2.Visibility = Visibility.Collapsed;
                    cmfDel.Visibility = cmDel.Visibility = btnDelete.Visibility = Visibility.Visible;
                    // In Component mode, Add2 is hidden, and Duplicate, Copy Component, Paste
                    // Component and Paste Component Parts are shown.
                    cmfCopyC.Visibility = cmCopyC.Visibility = Visibility.Visible;
                    cmfPasteC.Visibility = cmPasteC.Visibility = Visibility.Visible;
                    cmfPasteCP.Visibility = cmPasteCP.Visibility = Visibility.Visible;
                    cmfCopyC.Header = cmCopyC.Header = res.Str("Copy Component");
                    cmfPasteC.Header = cmPasteC.Header = res.Str("Paste Component");
                    cmfPasteCP.Header = cmPasteCP.Header = res.Str("Paste Component Parts");

                    break;
                // Used for None (0) and any other value. Only the tree menu and toolbar commands
                // are hidden; the filter menu items keep their earlier visibility.
                default:
                    cmRen.Visibility = btnRename.Visibility = Visibility.Collapsed;
                    cmDup.Visibility = btnDuplicate.Visibility = Visibility.Collapsed;
                    cmAdd.Visibility = btnAdd.Visibility = Visibility.Collapsed;
                    cmDel.Visibility = btnDelete.Visibility = Visibility.Collapsed;
                    cmAdd2.Visibility = btnAdd2.Visibility = Visibility.Collapsed;
                    break;
            }
        }
        /// <summary>
        /// The central loader for a selected row. If the parts tab is showing and its frame refuses
        /// to leave, the tree goes back to the current component and nothing else changes.
        /// Otherwise the shared table rows are loaded, activeChoice is set and the detail tabs are
        /// chosen by table and category type.
        /// </summary>
        public void setTable(string tableName, DataRow dr)
        {
            // check to see if there's mods to be saved
            if (tabParts.Visibility == Visibility.Visible && tabAll.SelectedItem == tabParts)
            {
                if (!frame_parts.canLeave(true))
                {
                    bSuppressSetTableFromShowSelected = true;
                    // Nothing has been read yet, so table.components.GID still names the component
                    // being edited. Suppression stops this reselect from calling setTable again.
                    ShowSelectedTableId(tree, table.components.TableName, table.components.GID); // restore tree selection
                    bSuppressSetTableFromShowSelected = false;
                    return;
                }
            }
            // From here to the finally block, tab switches made by this method skip the leave
            // check in TabAll_SelectionChanged; the finally block clears the flag even if an
            // exception is thrown.
            bInSetTable = true;
            try 
            {
                tabPipe.Visibility = Visibility.Collapsed;
                tabHanger.Visibility = Visibility.Collapsed;
                tabParts.Visibility = Visibility.Collapsed;
                tabFitPos.Visibility = Visibility.Collapsed;
                // Every type tab is collapsed and only Details stays visible; the branches below
                // turn on the tab each row needs.
                tabDetails.Visibility = Visibility.Visible;
                tabPartsKit.Visibility = Visibility.Collapsed;
                tabLabor.Visibility = Visibility.Collapsed;

                if (tableName == table.category.TableName)
                {
                    table.category.setRow(dr);
                    setIconBar((int)ActiveChoice.Category);
                    tabAll.SelectedIndex = 0;
                }
                else if (tableName == table.subCategory.TableName)
                {
                    table.subCategory.setRow(dr);
                    // A WeldFitPosition subcategory shows only the fitting positions tab, in place
                    // of Details.
                    if (table.subCategory.TypeCode == SubCategory.eSubCategoryType.WeldFitPosition)
                    {
                        tabDetails.Visibility = Visibility.Collapsed;
                        tabFitPos.Visibility = Visibility.Visible;
                        setIconBar((int)ActiveChoice.CategoryMember);
                        tabAll.SelectedItem = tabFitPos;
                    }
                    else
                    {
                        // Other subcategories load their parent category and open on the first
                        // tab.
                        table.category.read(table.subCategory.CategoryGID);
                        setIconBar((int)ActiveChoice.CategoryMember);
                        tabAll.SelectedIndex = 0;
                    }
                }
                else if (tableName == table.components.TableName)
                {
                    // The reads are chained: the component gives MemberGID for its subcategory,
                    // and the subcategory gives CategoryGID for its category. The category type
                    // then picks the tab.
                    table.components.read((string)dr["gid"]);
                    table.subCategory.read(table.components.MemberGID);
                    table.category.read(table.subCategory.CategoryGID);
                    setIconBar((int)ActiveChoice.Component);
                    tabPartsKit.Visibility = Visibility.Collapsed;
                    switch (table.category.ECategoryType)
                    {
                        case Category.eCategoryType.PDB:
                        case Category.eCategoryType.PDG:
                        case Category.eCategoryType.PIB:
                        case Category.eCategoryType.PIG:
                            // The type tabs were collapsed above, so this moves to the first tab
                            // before the pipe tab is shown.
                            if (tabPipe.Visibility == Visibility.Collapsed) { tabAll.SelectedIndex = 0; }
                            tabPipe.Visibility = Visibility.Visible;
                            break;
                        case Category.eCategoryType.Fittings:
                        case Category.eCategoryType.Grooved:
                        case Category.eCategoryType.Weld:

                            // Fittings, Grooved and Weld categories use the parts tab. Its header
                            // reads "Fittings" for Fitting or Outlet components and "Parts" for
                            // any other type.
                            if (table.components.ComponentType == Components.eComponentType.Fitting ||
                                table.components.ComponentType == Components.eComponentType.Outlet)
                            {
                                tabParts.Header = res.Str("Fittings");
                            }
                            else
                            {
                                tabParts.Header = res.Str("Parts");
                            }

                            tabParts.Visibility = Visibility.Visible;
                            break;
                        case Category.eCategoryType.HangerKits:

                            if (tabHanger.Visibility == Visibility.Collapsed) { tabAll.SelectedIndex = 0; }

                            tabHanger.Visibility = Visibility.Visible;
                            break;
                        case Category.eCategoryType.Parts:
                            tabParts.Header = res.Str("Parts");

                            if (tabParts.Visibility == Visibility.Collapsed) { tabAll.SelectedIndex = 0; }
                            tabParts.Visibility = Visibility.Visible;
                            break;
                        case Category.eCategoryType.Misc:
                            // Misc categories show the labor tab only for a LaborCharge
                            // subcategory; any other Misc component shows only Details.
                            if (table.subCategory.TypeCode == SubCategory.eSubCategoryType.LaborCharge)
                            {
                                tabLabor.Header = res.Str("Labor Charges");

                                if (tabLabor.Visibility == Visibility.Collapsed) { tabAll.SelectedIndex = 0; }
                                tabLabor.Visibility = Visibility.Visible;
                            }
                            break;
                        case Category.eCategoryType.PartKits:
                            // tabHanger was collapsed above, so this check also moves to the first
                            // tab before the kit parts tab is shown.
                            if (tabHanger.Visibility == Visibility.Collapsed) { tabAll.SelectedIndex = 0; }
                            tabPartsKit.Header = res.Str("Kit Parts");
                            tabPartsKit.Visibility = Visibility.Visible;
                            break;
                        default:
                            // An unhandled category type is logged through log.fatal with its flag
                            // set, and only Details stays visible.
                            log.fatal(log.eApp.VLIST, "Unknown category type:" + table.category.ECategoryType.ToString(), true);
                            break;

                    }
                }
                else
                {
                    // A row from any other table puts the bar in None mode and shows the first
                    // tab.
                    setIconBar((int)ActiveChoice.None);
                    tabAll.SelectedIndex = 0;
                }
            }
            finally
            {
                bInSetTable = false;
            }
        }

        /// <summary>
        /// Reads the parts of components whose subcategory short name is in the fixed list. For
        /// each part it joins the four size descriptions and writes an SQL update statement for its
        /// name to the console; nothing is executed.
        /// </summary>
        private void BtnFix_Click(object sender, EventArgs e)
        {
            // IIF turns a missing size into an empty string, so the string casts below never meet
            // DBNull.
            foreach (DataRow r in SqlUtils.read("select  gid,name,IIF(s1.imperial_desc is null,'',s1.imperial_desc) as s1,IIF(s2.imperial_desc is null,'',s2.imperial_desc) as s2,IIF(s3.imperial_desc is null,'',s3.imperial_desc) as s3,IIF(s4.imperial_desc is null,'',s4.imperial_desc) as s4 from  components_parts c left join sizes2 s1 on s1.id=c.d1  left join sizes2 s2 on s2.id=c.d2 left join sizes2 s3 on s3.id=c.d3  left join sizes2 s4 on s4.id=c.d4  where component_gid in(select gid from components where subcategory_gid   in (select gid from subcategory where subcategory.short_name in ('DCI','DMI','DMIX','ICI','IDI','IMI','DMIG','DMIGX','ICIG','IMIG')))").Rows)
            {
                string id = (string)r["gid"];
                string s1 = (string)r["s1"];
                string s2 = (string)r["s2"];
                string s3 = (string)r["s3"];
                string s4 = (string)r["s4"];
                string nm;
                // Equal first and second sizes with nothing after them give a single size: "A",
                // "A", "", "" becomes "A".
                if (s1 == s2 && s3 == "" && s4 == "")
                {
                    nm = s1;
                }
                else if (s1 == s2 && s3 == s2 && s4 == "")
                {
                    nm = s1;
                }
                else
                {
                    // The first size is always kept, even when empty, and later empty sizes are
                    // skipped. "A", "", "B", "" becomes "A x B".
                    List<string> l = new List<string>() { s1 };
                    if (s2 != "") { l.Add(s2); }
                    if (s3 != "") { l.Add(s3); }
                    if (s4 != "") { l.Add(s4); }
                    nm = string.Join(" x ", l);
                }
                // Single quotes are doubled so the name and gid stay inside their SQL string
                // literals.
                Console.WriteLine("update components_parts set name='" + nm.Replace("'", "''") + "' where gid='" + id.Replace("'", "''") + "';");
            }
        }

        /// <summary>
        /// Any map manager already open is closed before a new non-modal one is shown. Its
        /// reference is kept in appInfo so ComponentMgr_Closing can close it.
        /// </summary>
        private void BtnMap_Click(object sender, EventArgs e)
        {
            btnMap.Selected = false;
            appInfo.mapManagerWindow?.Close();
            appInfo.mapManagerWindow = new MapManager();
            appInfo.mapManagerWindow.Show();
        }

        /// <summary>
        /// Replaces any open location manager with a new non-modal one and keeps its reference in
        /// appInfo for ComponentMgr_Closing.
        /// </summary>
        private void BtnPartNumbers_Click(object sender, EventArgs e)
        {
            btnPartNumbers.Selected = false;
            appInfo.locationManagerWindow?.Close();
            appInfo.locationManagerWindow = new LocationManager();
            appInfo.locationManagerWindow.Show();
        }
        #endregion

        /// <summary>
        /// SelectedItemChanged only toggles the toolbar, so the details load here on mouse-up, on
        /// expansion or through ShowSelectedTableId. A click on the row that is already selected
        /// loads it again.
        /// </summary>
        private void tree_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if ((DataRowView)((TreeView)sender).SelectedValue == null) { return; }

            DataRow dr = ((DataRowView)((TreeView)sender).SelectedValue).Row;
            setTableFromRow(dr);
        }

        /// <summary>
        /// Expanded is a routed event that bubbles up to the tree, and OriginalSource is the item
        /// that actually expanded. Expansions made during a search are skipped through the
        /// suppression flag.
        /// </summary>
        private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            if (bSuppressSetTableFromShowSelected) return;

            // this is called when a parent tree item is expanded
            // select it and set table
            TreeViewItem tvi = e.OriginalSource as TreeViewItem;
            if (tvi == null) return;

            // Selecting the expanded item and loading its row keeps the details in step with the
            // node the user opened.
            tvi.IsSelected = true;
            if (tvi.DataContext is DataRowView drv) 
            {
                setTableFromRow(drv.Row);
            }
        }
        private void setTableFromRow(DataRow dr)
        {
            setTable(dr.Table.TableName, dr);
        }
    }
}
