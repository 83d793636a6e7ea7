/*
 * Runs the parts manager window: a tree of categories, their subcategories and their components,
 * plus a detail area whose tabs depend on the selected row. The static activeChoice records which
 * tree level is current. setIconBar sets it, and the add, delete, rename and duplicate buttons and
 * both context menus branch on it. Clicking, expanding or filtering leads to setTable, which loads
 * the row into the shared table objects and picks which tabs show. Change events raised by the
 * category, subcategory and component tables rebuild the tree and reselect the affected row
 * through ShowSelectedTableId. Typing a filter swaps the tree for a grid, and BtnFilterReset_Click
 * swaps them back.
 */
#region using

using ControlLib;
using configNameSpace;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalsaVia;
using BelsaVia;
using vList.Dialogs;
using vList.helpers;
using vListData;
using ZenbeRel;
using vListLocationManager;
using vListMapManager;

#endregion

namespace vList.ComponentManager
{
    /// <summary>
    /// Interaction logic for ComponentMgr.xaml
    /// </summary>
    public partial class ComponentMgr : Window
    {
        /// <summary>
        /// Set once from the constructor argument and never changed after that.
        /// </summary>
        private readonly bool NoMapManager;
        /// <summary>
        /// Static, so every window shares it. localize shows the insert button and insert menu
        /// items only while it is non-null, and a map selection replaces it with the selected row.
        /// </summary>
        public static DataRow currPipeDr = null;
        /// <summary>
        /// Static flag that Shift+F12 flips; this window only toggles it and never reads it.
        /// </summary>
        public static bool bShowAll = false;

        /// <summary>
        /// The tree level that toolbar and menu commands act on. None means no level applies, such
        /// as while the filter grid is shown.
        /// </summary>
        public enum ActiveChoice  { None = 0, Category = 1, CategoryMember = 2, Component = 3}

        /// <summary>
        /// The setter raises activeChoiceChangedEvent on every assignment, even when the value does
        /// not change, so subscribers see each setIconBar call.
        /// </summary>
        public static ActiveChoice activeChoice { 
            get 
            { 
                return _activeChoice; 
            }
            set
            {
                _activeChoice = value;
                activeChoiceChangedEvent?.Invoke(_activeChoice);
            }
        }
        /// <summary>
        /// Starts at Category, matching the first category selection that Page_Loaded prepares the
        /// icon bar for.
        /// </summary>
        private static ActiveChoice _activeChoice { get; set; } = ActiveChoice.Category;
        /// <summary>
        /// The static fields and the data set type are set before InitializeComponent and localize
        /// because localize reads currPipeDr to decide whether the insert controls show. Events are
        /// attached last, once every named control exists.
        /// </summary>
        public ComponentMgr(DataRow currPipeDr_ = null, DataSetCreator.eDataSetType dataSetType = DataSetCreator.eDataSetType.Generic, bool noMapManager = false)
        {
            currPipeDr = currPipeDr_;
            DataSetCreator.DataSetType = dataSetType;
            NoMapManager = noMapManager;
            InitializeComponent();
            localize();
            bind();
            eventsOn();
        }

        public delegate void activeChoiceChangedEventDelegate(ActiveChoice activeChoice);
        /// <summary>
        /// Static event, so its subscribers stay attached after any one window closes.
        /// </summary>
        public static event activeChoiceChangedEventDelegate activeChoiceChangedEvent;

        /// <summary>
        /// Attaches handlers. The subscriptions to static events are removed again in
        /// ComponentMgr_Closed. Both context menus route to the same handlers as the toolbar
        /// buttons, so each command acts the same way wherever it is invoked.
        /// </summary>
        private void eventsOn()
        {
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent += Config_vList_configurationChangedEvent;
            Category.categoryChangedEvent += Category_categoryChangedEvent;
            SubCategory.subCategoryChangedEvent += CategoryMember_categoryMemberChangedEvent;
            Components.componentChangedEvent += Components_componentChangedEvent;
            MapHangers.mapSelectionEvent += MapHangers_mapSelectionEvent;

            KeyDown += ComponentMgr_KeyDown;

            tree.SelectedItemChanged += Tree_SelectedItemChanged;
            // Added as a routed handler on the tree itself, so expansion of nested items at any
            // depth reaches TreeViewItem_Expanded.
            tree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(TreeViewItem_Expanded));
            btnRename.MouseUp += BtnRename_MouseUp;
            btnDuplicate.MouseUp += BtnDuplicate_MouseUp;
            btnAdd.MouseUp += BtnAdd_MouseUp;
            btnAdd2.MouseUp += BtnAdd2_MouseUp;
            btnDelete.MouseUp += BtnDelete_MouseUp;
            btnIns.MouseUp += BtnIns_MouseUp;

            txtFilter.TextChanged += TxtFilter_TextChanged;
            dgvFilter.CurrentCellChanged += DgvFilter_CurrentCellChanged;
            btnFilterReset.Click += BtnFilterReset_Click;

            //Tree Context Menu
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

            //Filter Context Menu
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

            Closed += ComponentMgr_Closed;
            Closing += ComponentMgr_Closing;

            MessageEvent.messageEvent += MessageEvent_messageEvent;
            btnMap.Click += BtnMap_Click;
            btnPartNumbers.Click += BtnPartNumbers_Click;
        }

        /// <summary>
        /// Only Shift+F12 (either Shift key) acts. It flips bShowAll, then calls res.setCulture
        /// with the current culture, whose handlers include this window's localize.
        /// </summary>
        private void ComponentMgr_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.F12)
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    bShowAll = !bShowAll;
                    res.setCulture(res.getCulture(), true);
                }
            }
        }

        /// <summary>
        /// Stores the selected map row as the shared pipe row, re-runs localize so the insert
        /// controls appear, shows the mapping title, then selects the category row whose gid is
        /// "V-Hangers".
        /// </summary>
        private void MapHangers_mapSelectionEvent(string action, DataRow dr)
        {
            currPipeDr = dr;
            localize();

            showSelectedTab02PipeRow("Hanger",dr);
            ShowSelectedTableId(tree, table.category.TableName, "V-Hangers");
        }

        /// <summary>
        /// A negative level clears the message line, but only when the message matches the one
        /// shown or the line is already empty; otherwise the line is left as it is.
        /// </summary>
        private void MessageEvent_messageEvent(string newMessage, int level)
        {
            if(level<0)
            {
                if(newMessage==lblMessage.Text || lblMessage.Text=="")
                {
                    lblMessage.Text = "";
                    return;
                }
                return;
            }
            // Level 2 is dark red, level 1 dark goldenrod, and any other non-negative level, such
            // as 0 or 5, black. The colour is set before the text.
            if (level==2)
            {
                lblMessage.Foreground = Brushes.DarkRed;
            } else if (level == 1)
            {
                lblMessage.Foreground = Brushes.DarkGoldenrod;
            }
            else
            {
                lblMessage.Foreground = Brushes.Black;
            }
            lblMessage.Text = newMessage;
        }

        private void Config_vList_configurationChangedEvent(string config)
        {
            // A change to "fabLocationGid" leaves the tree as it is. Any other configuration name
            // rebuilds the tree, which drops the current selection.
            if (config == "fabLocationGid") { return; }
            refreshTree();
        }

        private void CbxMarket_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<Object> e)
        {
            // One chained assignment hides both the icon toolbar and the tree context menu while
            // nothing is selected, and shows both otherwise.
            iconToolBar.Visibility = TreeContextMenu.Visibility=  (DataRowView)tree.SelectedItem == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The row must have a long "idx" column and an "import_name" column. For example, idx 7,
        /// type "Hanger" and name "A1" give "Mapping: 7 Hanger: A1". A failed cast is only logged,
        /// and then the title stays hidden.
        /// </summary>
        private void showSelectedTab02PipeRow(string mapType, DataRow dr)
        {
            try
            {
                TitleAboveTreeFilterBox.Visibility = Visibility.Collapsed;
                TitleAboveTreeFilterBox.Text = "";
                if (dr!=null)
                {
                    TitleAboveTreeFilterBox.Visibility = Visibility.Visible;
                    TitleAboveTreeFilterBox.Text = "Mapping: " + ((long)dr["idx"]).ToString() + " " + mapType + ": " + dr["import_name"].ToString();
                }
            } catch (Exception ex)
            {
                log.info(log.eApp.vListReports, "Ignoring showSelectedTab02PipeRow" + ex.Message);
            }
        }
        #region ContextMenu

        /// <summary>
        /// These menu handlers pass null event arguments; the button handlers they call branch only
        /// on activeChoice and never read the arguments.
        /// </summary>
        private void CmDel_Click(object sender, RoutedEventArgs e) => BtnDelete_MouseUp(sender, null);

        private void CmAdd2_Click(object sender, RoutedEventArgs e) => BtnAdd2_MouseUp(sender, null);

        private void CmAdd_Click(object sender, RoutedEventArgs e) => BtnAdd_MouseUp(sender, null);


        private void CmRen_Click(object sender, RoutedEventArgs e) => BtnRename_MouseUp(sender, null);

        private void CmDup_Click(object sender, RoutedEventArgs e) => BtnDuplicate_MouseUp(sender, null);
        #endregion

        /// <summary>
        /// Picking a grid row loads it through setTable, which reads it into table.components. The
        /// tree is then told to select that component's gid, so the hidden tree stays in step with
        /// the grid.
        /// </summary>
        private void DgvFilter_CurrentCellChanged(object sender, EventArgs e)
        {
            DataGrid dgv = (DataGrid)sender;
            if (dgv.CurrentItem!= null)
            {
                DataRow dr = ((DataRowView)dgv.CurrentItem).Row;
                setTable(dr.Table.TableName, dr);
                ShowSelectedTableId(tree, table.components.TableName, table.components.GID);
            }
        }

        /// <summary>
        /// Enters filter mode: the grid replaces the tree, the icon bar drops to level None, and
        /// the component list is rebuilt before filtering runs against it.
        /// </summary>
        private void setUpFilter()
        {
            dgvFilter.DataContext = null;
            dgvFilter.Visibility = Visibility.Visible;
            tree.Visibility = Visibility.Hidden;
            lblNoItemsfound.Visibility = Visibility.Hidden;
            setIconBar(ActiveChoice.None);
            table.components.createList();

        }

        /// <summary>
        /// e is null when Components_componentChangedEvent calls this to refresh the grid.
        /// Otherwise the event is marked handled.
        /// </summary>
        private void TxtFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (e != null) { e.Handled = true; }
            if (dgvFilter.Visibility != Visibility.Visible) { setUpFilter();  }
        
            // On a match, the first filtered row becomes the current component and is selected in
            // the tree before the grid is bound. The early return keeps the window in filter mode.
            table.components.filter(txtFilter.Text);
            if (table.components.dtFilteredList.Rows.Count > 0)
            {
                table.components.setRow(table.components.dtFilteredList.Rows[0]);
                ShowSelectedTableId(tree, table.components.TableName, table.components.GID);
                dgvFilter.ItemsSource = table.components.dtFilteredList.DefaultView;
                dgvFilter.Visibility = Visibility.Visible;
                lblNoItemsfound.Visibility = Visibility.Hidden;
                return;
            }
            else
            {
                dgvFilter.Visibility = Visibility.Hidden;
                lblNoItemsfound.Visibility = Visibility.Visible;
            }

            // Reached only when the filter returned no rows. With blank text the window then
            // leaves filter mode; with other text it stays on the "no items" label.
            if (txtFilter.Text.Trim() == "") { BtnFilterReset_Click(null, null); return; }
        }

        
        /// <summary>
        /// The TextChanged handler is detached while the text is cleared. Without that, setting the
        /// text to "" would run TxtFilter_TextChanged again and re-enter filter mode.
        /// </summary>
        private void BtnFilterReset_Click(object sender, RoutedEventArgs e)
        {
            txtFilter.TextChanged -= TxtFilter_TextChanged;
            // With no matches there is no current component, so the first category is selected
            // instead. Otherwise the icon bar goes back to component level, matching the row the
            // filter last selected.
            if (lblNoItemsfound.Visibility == Visibility.Visible)
            {
                selectedFirstCategory();
            } else
            {
                setIconBar(ActiveChoice.Component);
            }
            
            dgvFilter.Visibility = Visibility.Hidden;
            tree.Visibility = Visibility.Visible;
            lblNoItemsfound.Visibility = Visibility.Hidden;
            txtFilter.Text = "";
            txtFilter.TextChanged += TxtFilter_TextChanged;
        }

        /// <summary>
        /// Clears the app-wide window reference and detaches from every static event, so later
        /// events do not reach a closed window.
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
        /// Set while a posted revert puts the Parts tab back, so that tab change does not run the
        /// leave check again.
        /// </summary>
        private bool bRevertingTab = false;
        /// <summary>
        /// While set, ShowSelectedTableId selects and expands rows without calling setTable, and
        /// TreeViewItem_Expanded does nothing.
        /// </summary>
        private bool bSuppressSetTableFromShowSelected = false;
        /// <summary>
        /// Set while setTable switches tabs itself, so TabAll_SelectionChanged does not treat those
        /// switches as the user leaving the Parts tab.
        /// </summary>
        private bool bInSetTable = false;

        /// <summary>
        /// Acts only when the Parts tab was just left for another tab. If the parts frame refuses
        /// the leave, the switch back is posted at ContextIdle priority, so it runs after the
        /// current selection change has finished.
        /// </summary>
        private void TabAll_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (bRevertingTab || bInSetTable)
                return;

            if (e.RemovedItems.Count > 0 && e.RemovedItems[0] == tabParts && tabAll.SelectedItem != tabParts)
            {
                if (!frame_parts.canLeave(true))
                {
                    // The leave was canceled - revert the changed back to the Parts tab.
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
        /// The parts frame can cancel the close. Validation, part-number cleanup and closing of the
        /// map and location windows happen only when the close goes ahead.
        /// </summary>
        private void ComponentMgr_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!frame_parts.canLeave(true))
            {
                e.Cancel = true;
                return;
            }


            ValidateData.check( false);

            table.partNumbers.CleanUp();
            appInfo.mapManagerWindow?.Close();
            appInfo.locationManagerWindow?.Close();
        }

    


        /// <summary>
        /// Each detail tab's frame is pointed at its page by relative URI once the window has
        /// loaded, and the toolbar starts at category level.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            frameDetails.Source = new Uri("./frames/frame details.xaml", UriKind.Relative);
            framePipe.Source = new Uri("./frames/frame pipe.xaml", UriKind.Relative);
            frameHanger.Source = new Uri("./frames/frame hanger kit.xaml", UriKind.Relative);
            frameParts.Source = new Uri("./frames/frame parts.xaml", UriKind.Relative);
            frameFitPos.Source = new Uri("./frames/frame fitpos.xaml", UriKind.Relative);
            framePartsKit.Source = new Uri("./frames/frame parts kit.xaml", UriKind.Relative);
            frameLabor.Source = new Uri("./frames/frame labor.xaml", UriKind.Relative);
            setIconBar(ActiveChoice.Category);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Resets every command button to visible with its default tooltip. setIconBar narrows this
        /// down later for the current level. The insert controls follow currPipeDr, and the "no
        /// items" label is hidden again.
        /// </summary>
        public void localize(string Name = "")
        {
            Icon= res.imageSourceIcon("PM_Icon");
            Title = res.Str("Parts Manager");
            lblFilter.Text = res.Str("Search filter:");
            lblNoItemsfound.Text = res.Str( "No items match your filter");
            lblNoItemsfound.Visibility= Visibility.Hidden;

            tabPipe.Header= res.Str("Pipe Data");
            tabHanger.Header = res.Str( "Hanger");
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
            cmfIns.Visibility= cmIns.Visibility = currPipeDr == null ? Visibility.Collapsed : Visibility.Visible;
            btnIns.Visibility = currPipeDr == null ? Visibility.Collapsed : Visibility.Visible;

            // Only owner "V" puts text in the mode label; any other owner leaves it empty, while
            // the label itself stays visible.
            if (config_vList.CurrentOwner == "V")
            {
                lblMode.Text = "Zenvizo";
            } else
            {
                lblMode.Text = "";
            }
            lblMode.Visibility = Visibility.Visible;
        }

        private void bind()
        {
        }

        /// <summary>
        /// A "close" action closes the window, which leads to ComponentMgr_Closed and its
        /// unsubscribing. Any other project action re-localizes and rebinds.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bNewProject)
        {
            if (action == "close") { Close(); return; }

            localize();
            bind();
        }
        #region tree and content

        /// <summary>
        /// Selects the first category's row. If that gid is not in the tree, ShowSelectedTableId
        /// returns false and the selection does not change.
        /// </summary>
        private void selectedFirstCategory()
        {
            string strCurrUsedGid = table.category.getFirstId();
            ShowSelectedTableId(tree, table.category.TableName, strCurrUsedGid );
        }

        /// <summary>
        /// Selects the tree item of the given table and gid, expanding its parents as needed.
        /// </summary>
        /// <param name="parentContainer"></param>
        /// <param name="table"></param>
        /// <param name="gid"></param>
        /// <returns>true if the item is found and the row is selected.</returns>
        private bool ShowSelectedTableId(ItemsControl parentContainer, string table, string gid)
        {
            //first see if we can see it in the childern without updating the layout
            foreach (var item in parentContainer.Items)
            {
                // ContainerFromItem gives null for items whose containers were not generated, such
                // as children of a collapsed node; those are skipped in this pass.
                TreeViewItem tvi = (TreeViewItem)parentContainer.ItemContainerGenerator.ContainerFromItem(item);
                if (tvi == null) { continue; }
                // Each item is bound to a DataRowView, so the source row gives the table name and
                // the string "gid" column.
                var dr = ((DataRowView)tvi.DataContext).Row;
                var colGid = (string)dr["gid"];
                var thisTable = dr.Table.TableName;


                // A match needs both the table name and the gid, so a gid is looked for only among
                // rows of the requested table.
                if (thisTable == table && colGid == gid)
                {
                    tvi.IsSelected = true;
                    tvi.IsExpanded = true;
                    tvi.BringIntoView();

                    // setTable is skipped while suppressed, so a reselect made from inside
                    // setTable does not call it again.
                    if (!bSuppressSetTableFromShowSelected)
                        setTable(thisTable, dr);

                    return true;
                }
            }

            //then loop through the kids and expand until found.
            foreach (var item in parentContainer.Items)
            {
                TreeViewItem tvi = (TreeViewItem)parentContainer.ItemContainerGenerator.ContainerFromItem(item);
                if (tvi == null) { continue; }
                if (tvi.Items.Count > 0)
                {
                    // Expanding raises TreeViewItem_Expanded, which would select and load every
                    // parent on the way. The previous flag value is saved and restored because
                    // this method also runs while suppression is already on.
                    bool bPrevSuppress = bSuppressSetTableFromShowSelected;
                    bSuppressSetTableFromShowSelected = true;
                    tvi.IsExpanded = true;
                    bSuppressSetTableFromShowSelected = bPrevSuppress;
                    // Forces the child containers to be generated now; without it,
                    // ContainerFromItem would return null for every child and the search would
                    // stop.
                    tvi.UpdateLayout();
                    if (!ShowSelectedTableId(tvi, table, gid))
                    {
                        tvi.IsExpanded = false;
                    } else
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Clearing the DataContext first drops the old bindings before the new data set is bound.
        /// The selection is lost, so callers reselect afterwards.
        /// </summary>
        private void refreshTree()
        {
            tree.DataContext = null;
            tree.DataContext = DataSetCreator.CreateDataSet();
        }

        /// <summary>
        /// After the rebuild, insert, update and rename reselect the changed category by gid.
        /// Delete falls back to the first category, and any other action only rebuilds.
        /// </summary>
        private void Category_categoryChangedEvent(string actionName,string gid)
        {
            refreshTree();
            if (actionName == "insert")
            {
                ShowSelectedTableId(tree, table.category.TableName, gid);
            }
            else if (actionName == "update")
            {
                ShowSelectedTableId(tree, table.category.TableName, gid);
            }
            else if (actionName == "rename")
            {
                ShowSelectedTableId(tree, table.category.TableName, gid);
            }
            else if (actionName == "delete")
            {
                selectedFirstCategory();
            }
        }
        /// <summary>
        /// On delete, the event's gid is looked up among category rows, not subcategory rows, so
        /// only a category gid is selected in that case.
        /// </summary>
        private void CategoryMember_categoryMemberChangedEvent(string actionName, string gid)
        {
            refreshTree();
            if (actionName == "insert")
            {
                ShowSelectedTableId(tree, table.subCategory.TableName, gid);
            }
            else if (actionName == "update")
            {
                ShowSelectedTableId(tree, table.subCategory.TableName, gid);
            }
            else if (actionName == "delete")
            {
                ShowSelectedTableId(tree, table.category.TableName, gid);
            }
        }

        /// <summary>
        /// "InsertInTooPipeTable" is ignored entirely, with no rebuild. While the filter grid
        /// shows, its list is rebuilt and the current filter re-applied before the tree row is
        /// reselected.
        /// </summary>
        private void Components_componentChangedEvent(string actionName, string gid)
        {
            if (actionName == "InsertInTooPipeTable") { return; }
            refreshTree();

            //checks if dgvFilter is vidible
            if (dgvFilter.Visibility == Visibility.Visible)
            {
                table.components.createList();
                TxtFilter_TextChanged(null, null);
            }

            if (actionName == "insert")
            {
                ShowSelectedTableId(tree, table.components.TableName, gid);
            }
            else if (actionName == "update")
            {
                ShowSelectedTableId(tree, table.components.TableName, gid);
            }
            else if (actionName == "delete")
            {
                // On delete, the gid is looked up among subcategory rows, not component rows.
                ShowSelectedTableId(tree, table.subCategory.TableName, gid);
            }
            else if (actionName == "duplicate")
            {
                ShowSelectedTableId(tree, table.components.TableName, gid);
            }
        }

        #endregion tree and content

        #region Mouse_Up_Events

        /// <summary>
        /// Adds at the current level. With None nothing happens.
        /// </summary>
        private void BtnAdd_MouseUp(object sender, MouseButtonEventArgs e)
        {
            switch (activeChoice)
            {
                case ActiveChoice.Category:
                    addCategory();
                    return;

                case ActiveChoice.CategoryMember:
                    addCategoryMember();
                    return;

                case ActiveChoice.Component:
                    addComponent();
                    return;
            }
        }

        /// <summary>
        /// Adds one level below the current one: a subcategory under a category, or a component
        /// under a subcategory. At component level or None nothing happens.
        /// </summary>
        private void BtnAdd2_MouseUp(object sender, MouseButtonEventArgs e)
        {
            switch (activeChoice)
            {
                case ActiveChoice.Category:
                    addCategoryMember();
                    return;

                case ActiveChoice.CategoryMember:
                    addComponent();
                    return;
            }
        }

        /// <summary>
        /// The dialog's NewName is read after it closes, and an empty name means the user
        /// cancelled. Any failure is logged as fatal.
        /// </summary>
        private void addCategory()
        {
            PromptForName dlg;
            try
            {
                string newName = "";

                dlg = new PromptForName(ref newName)
                {
                    lblNew = { Text = res.Str("New Category Name") },
                    Title = res.Str("Add Category")
                };

                dlg.ShowDialog();
                if (dlg.NewName.Length > 0)
                {
                    table.category.AddCategory(dlg.NewName);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListReports, "Unexpected error in addCategory() " + ex.Message, true);
            }
        }

        /// <summary>
        /// The parent category gid comes from the selected category itself, or from the owning
        /// category of a selected subcategory. With nothing selected, the cast throws and the catch
        /// logs it.
        /// </summary>
        private void addCategoryMember()
        {
            PromptForName dlg;
            try
            {
                //always a myCategories Node selected (parent)
                var selectedTableName = ((DataRowView)tree.SelectedValue).Row.Table.TableName;

                var dr = ((DataRowView)tree.SelectedItem).Row;

                var categoryGid = "none";

                // Loading the row with setRow makes GID and CategoryGID read from this selection
                // and not from whatever row was current before.
                if (selectedTableName == table.category.TableName)
                {
                    table.category.setRow(dr);
                    categoryGid = table.category.GID;
                }
                else if (selectedTableName == table.subCategory.TableName)
                {
                    table.subCategory.setRow(dr);
                    categoryGid = table.subCategory.CategoryGID;
                }
                else
                {
                    log.fatal(log.eApp.vListReports, "addCategoryMember unknown table " + selectedTableName, true);
                    return;
                }

                string newName = "";

                dlg = new PromptForName(ref newName)
                {
                    lblNew = { Text = res.Str("New Subcategory Name") },
                    Title = res.Str("Add Subcategory ")
                };
                dlg.ShowDialog();
                if (dlg.NewName.Length > 0)
                {
                    table.subCategory.addCategoryMember(categoryGid, dlg.NewName);
                }

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListReports, "Unexpected error in addCategoryMember() " + ex.Message, true);
            }
        }

        /// <summary>
        /// The target subcategory is the selected subcategory itself, or the owner of a selected
        /// component. Its subcategory and category are read before the dialog so that
        /// table.subCategory.Name is the target's name.
        /// </summary>
        private void addComponent()
        {
            PromptForNewComponent dlg;
            try
            {
                //always a myCategories Node selected (parent)
                var selectedTableName = ((DataRowView)tree.SelectedValue).Row.Table.TableName;

                var dr = ((DataRowView)tree.SelectedItem).Row;

               var memberGid = "none";
                if (selectedTableName == table.subCategory.TableName)
                {
                    table.subCategory.setRow(dr);
                    memberGid = table.subCategory.GID;
                }
                else if (selectedTableName == table.components.TableName)
                {
                    table.components.setRow(dr);
                    memberGid = table.components.MemberGID;
                }
                else
                {
                    log.fatal(log.eApp.vListReports, "addComponent unknown table " + selectedTableName, true);
                    return;
                }

                table.subCategory.read( memberGid );
                table.category.read(table.subCategory.CategoryGID);

                dlg = new PromptForNewComponent(table.subCategory.Name)
                {
                    lblNew = { Text = res.Str("New Component Name") },
                    Title = res.Str("Add Component")
                };
                dlg.ShowDialog();
                if (dlg.NewName.Length > 0)
                {
                    table.components.addComponent(memberGid, dlg.NewName);
                }

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListReports, "Unexpected error in addComponent() " + ex.Message, true);
            }

        }

        private void BtnDuplicate_MouseUp(object sender, MouseButtonEventArgs e)
        {
            switch (activeChoice)
            {
                case ActiveChoice.Component:
                    dupComponent();
                    return;
            }
        }

        /// <summary>
        /// Copies the selected component's gid, owner gid, name and type before the dialog opens.
        /// The dialog starts with the current name filled in.
        /// </summary>
        private void dupComponent()
        {
            try
            {
                var dr = ((DataRowView)tree.SelectedItem).Row;
                table.components.setRow(dr);
                string newName = table.components.Name;
                var gid = table.components.GID;
                var gidMember = table.components.MemberGID;
                // Cast to int first, then widened to long for duplicateComponent.
                long componentType = (int)table.components.ComponentType;
                PromptForName dlg = new PromptForName(ref newName)
                {
                    lblNew = { Text = res.Str("New Name") },
                    lblOld = { Text = res.Str("Current Name") },
                    Title = res.Str("Duplicate Component")
                };

                // gid_ starts non-empty so the dialog shows at least once. The loop keeps
                // re-showing the same dialog while duplicateComponent returns a non-empty string,
                // and ends only when the user submits an empty name. Any exception is logged.
                string gid_ = "none";
                while (gid_.Length > 0)
                {
                    dlg.ShowDialog();
                    if (dlg.NewName.Length > 0)
                    {
                        gid_ = table.components.duplicateComponent(gid, gidMember, dlg.NewName, componentType);
                    } else
                    {
                        gid_ = "";
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListReports, "Unexpected error in dupComponent() " + ex.Message, true);
            }
        }

        /// <summary>
        /// Pastes into the selected row's gid. Any exception, including the one thrown when nothing
        /// is selected, is swallowed without a message.
        /// </summary>
        private void CmPaste_ClickS(object sender, RoutedEventArgs e)
        {
            try
            {
                var dr = ((DataRowView)tree.SelectedItem).Row;
                var gid = (string)dr["gid"];
                table.subCategory.paste(gid);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores only the selected gid; no row data is copied at this point. Errors are swallowed.
        /// </summary>
        private void CmCopy_ClickS(object sender, RoutedEventArgs e)
        {
            try
            {
                var dr = ((DataRowView)tree.SelectedItem).Row;
                table.subCategory.copySubComponentGid = (string)dr["gid"];
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any exception, such as a row lacking the "subcategory_gid" column, is swallowed without
        /// a message.
        /// </summary>
        private void CmPaste_ClickC(object sender, RoutedEventArgs e)
        {
            try
            {
                var dr = ((DataRowView)tree.SelectedItem).Row;
                // Components are pasted into the selected subcategory, or into the subcategory
                // that owns the selected component row.
                string subGid = dr.Table.TableName == table.subCategory.TableName ? (string)dr["gid"] : (string)dr["subcategory_gid"];
                table.components.paste(subGid);
            }
            catch
            {
            }
        }

        private void CmCopy_ClickC(object sender, RoutedEventArgs e)
        {
            try
            {
                var dr = ((DataRowView)tree.SelectedItem).Row;
                table.components.copyComponentGid = (string)dr["gid"];
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pastes component parts into the selected row, taken as the target component by its gid.
        /// Errors are swallowed.
        /// </summary>
        private void CmPaste_ClickCP(object sender, RoutedEventArgs e)
        {
            try
            {
                var dr = ((DataRowView)tree.SelectedItem).Row;
                table.components.pasteParts((string)dr["gid"]);
            }
            catch
            {
            }
        }

        private void CmIns_Click(object o, RoutedEventArgs e) => BtnIns_MouseUp(o,null);

        private void BtnIns_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Deletes at the current level. With None nothing happens.
        /// </summary>
        private void BtnDelete_MouseUp(object sender, MouseButtonEventArgs e)
        {
            switch (activeChoice)
            {
                case ActiveChoice.Category:
                    delCategory();
                    return;

                case ActiveChoice.CategoryMember:
                    delMember();
                    return;

                case ActiveChoice.Component:
                    delComponent();
                    return;
            }
        }


        /// <summary>
        /// The owner check runs before the confirmation, so a row that fails it is never offered
        /// for deletion. Only the delete call itself is inside the try.
        /// </summary>
        private void delComponent()
        {
            var dr = ((DataRowView)tree.SelectedItem).Row;
            table.components.setRow(dr);
            string strName = table.components.Name;
            
            if (!table.VikingCorporateCheck(table.components.TableName, table.components.Owner, false)) { return; }
            if (MsgBox.Show("Are you sure you want to delete " + strName + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    table.components.delete();
                    
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vListReports, "delComponent() unable to delete? " + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// Same sequence as delComponent: load the row, run the owner check, confirm, then delete
        /// by the saved gid.
        /// </summary>
        private void delMember()
        {
            var dr = ((DataRowView)tree.SelectedItem).Row;
            table.subCategory.setRow(dr);
            string strName = table.subCategory.Name;
            string gid = table.subCategory.GID;

            if (!table.VikingCorporateCheck(table.subCategory.TableName, table.subCategory.Owner, false)) { return; }
            if (MsgBox.Show("Are you sure you want to delete " + strName + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    table.subCategory.delete(gid);
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vListReports, "delMember() unable to delete? " + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// Returns quietly when nothing is selected. Unlike the other delete methods, it checks the
        /// selection first.
        /// </summary>
        private void delCategory()
        {
            if (tree.SelectedItem == null) { return; }
            var dr = ((DataRowView)tree.SelectedItem).Row;
            table.category.setRow(dr);
            string strName = table.category.Name;
            string gid = table.category.GID;
            if (!table.VikingCorporateCheck(table.category.TableName,table.category.Owner, false)) { return; }
            if (MsgBox.Show("Are you sure you want to delete " + strName + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    table.category.delete(gid);
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vListReports, "delCategory() unable to delete? " + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// A null selection gets a prompt. Otherwise the rename goes to the current level, and None
        /// does nothing.
        /// </summary>
        private void BtnRename_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if ((DataRowView)tree.SelectedItem == null)
            {
                MsgBox.Show("Please select an item", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }

            switch (activeChoice)
            {
                case ActiveChoice.Category:
                    renCategory();
                    return;

                case ActiveChoice.CategoryMember:
                    renCategoryMember();
                    return;

                case ActiveChoice.Component:
                    renComponent();
                    return;
            }
        }

        /// <summary>
        /// The owner check runs before the dialog opens. If rename returns an empty string, the
        /// same dialog is shown again, so the user can try another name. A non-empty result, or an
        /// empty name from the user, ends the loop.
        /// </summary>
        private void renCategory()
        {
            try
            {
                var dr = ((DataRowView)tree.SelectedItem).Row;
                table.category.setRow(dr);
                if (!table.VikingCorporateCheck(table.category.TableName, table.category.Owner, false)) { return; }
                string text = table.category.Name;
                string gid = table.category.GID;

                PromptForName dlg = new PromptForName(ref text)
                {
                    lblOld = { Text = res.Str("Current Name") },
                    lblNew = { Text = res.Str("New Category Name") },
                    Title = res.Str("Rename Category"),
                };

                bool bDone = false;
                while (!bDone)
                {
                    dlg.ShowDialog();
                    if (dlg.NewName.Length>0)
                    {
                        bDone = (table.category.rename(gid, dlg.NewName) != "");
                    } else { bDone = true; }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListReports, "Unexpected error in renCategory() " + ex.Message, true);
            }
        }

        /// <summary>
        /// Same retry rule as renCategory: an empty result from rename shows the dialog again.
        /// </summary>
        private void renCategoryMember()
        {
            try
            {
                var dr = ((DataRowView)tree.SelectedItem).Row;
                table.subCategory.setRow(dr);
                if (!table.VikingCorporateCheck(table.subCategory.TableName, table.subCategory.Owner, false)) { return; }
                string text = table.subCategory.Name;
                string gid = table.subCategory.GID;
                PromptForName dlg = new PromptForName(ref text)
                {
                    lblOld = { Text = res.Str("Current Name") },
                    lblNew = { Text = res.Str("New Subcategory Name") },
                    Title = res.Str("Rename Category")
                };
                bool bDone = false;
                while (!bDone)
                {
                    dlg.ShowDialog();
                    if (dlg.NewName.Length>0)
                    {
                        bDone = ( table.subCategory.rename(gid, dlg.NewName) != "" );
                    } else { bDone = true; }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListReports, "Unexpected error in renCategoryMember() " + ex.Message, true);
            }
        }

        /// <summary>
        /// Unlike the category renames, this loop goes on while renameComponent returns a non-empty
        /// string. It ends when renameComponent returns an empty string or the user submits an
        /// empty name.
        /// </summary>
        private void renComponent()
        {
            try
            {
                var dr = ((DataRowView)tree.SelectedItem).Row;
                table.components.setRow(dr);
                if (!table.VikingCorporateCheck(table.components.TableName, table.components.Owner, false)) { return; }
                string text = table.components.Name;
                string gid = table.components.GID;
                PromptForName dlg = new PromptForName(ref text)
                {
                    lblOld = { Text = res.Str("Current Name") },
                    lblNew = { Text = res.Str("New Component Subcategory Name") },
                    Title = res.Str("Rename Component")
                };
                string gid_ = "none";
                while (gid_.Length > 0)
                {
                    dlg.ShowDialog();
                    if (dlg.NewName.Length>0)
                    {
                        gid_ = table.components.renameComponent(gid, dlg.NewName);
                    } else { gid_ = ""; }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListReports, "Unexpected error in renComponent() " + ex.Message, true);
            }
        }
        #endregion Mouse_Up_Events

        /// <summary>
        /// Setting activeChoice raises its change event. The toolbar and both context menus are
        /// made visible first, then each case sets them for its level. Chained assignments keep the
        /// toolbar button and both menus' items in step.
        /// </summary>
        private void setIconBar(ActiveChoice ac)
        {
            activeChoice = ac;
            FilterContextMenu.Visibility = TreeContextMenu.Visibility = iconToolBar.Visibility = Visibility.Visible;
            // Every copy and paste item starts collapsed, so each case turns on only the items for
            // its own level.
            cmfCopyC.Visibility = cmCopyC.Visibility = cmfCopyC.Visibility = cmCopyC.Visibility = cmfPasteC.Visibility = cmPasteC.Visibility = cmfPasteC.Visibility = cmPasteC.Visibility = cmfCopyS.Visibility = cmCopyS.Visibility = cmfCopyS.Visibility = cmCopyS.Visibility = cmfPasteS.Visibility = cmPasteS.Visibility = cmfPasteS.Visibility = cmPasteS.Visibility = cmfPasteCP.Visibility = cmPasteCP.Visibility = Visibility.Collapsed;
            switch (activeChoice)
            {
                case ActiveChoice.Category:
                    cmfAdd.Header = cmAdd.Header = btnAdd.ToolTip = res.Str("Add Category");
                    cmfDel.Header = cmDel.Header = btnDelete.ToolTip = res.Str("Delete Selected Category");
                    cmfRen.Header = cmRen.Header = btnRename.ToolTip = res.Str("Rename Selected Category");
                    cmfAdd2.Header = cmAdd2.Header = btnAdd2.ToolTip = res.Str("Add Subcategory");

                    cmfRen.Visibility = cmRen.Visibility = btnRename.Visibility = Visibility.Visible;
                    cmfDup.Visibility = cmDup.Visibility = btnDuplicate.Visibility = Visibility.Collapsed;

                    cmfAdd.Visibility = cmAdd.Visibility = btnAdd.Visibility = Visibility.Visible;
                    cmfAdd2.Visibility = cmAdd2.Visibility = btnAdd2.Visibility = Visibility.Visible;
                    cmfDel.Visibility = cmDel.Visibility = btnDelete.Visibility = Visibility.Visible;

                    break;

                case ActiveChoice.CategoryMember:
                    // Weld fit-position subcategories hide the toolbar and both context menus
                    // completely. They are made visible again at the start of every call.
                    if (table.subCategory.TypeCode == SubCategory.eSubCategoryType.WeldFitPosition)
                    {
                        FilterContextMenu.Visibility = TreeContextMenu.Visibility = iconToolBar.Visibility = Visibility.Collapsed;
                        break;
                    }

                    cmfAdd.Header = cmAdd.Header = btnAdd.ToolTip = res.Str("Add Subcategory ");
                    cmfDel.Header = cmDel.Header = btnDelete.ToolTip = res.Str("Delete Selected Subcategory ");
                    cmfRen.Header = cmRen.Header = btnRename.ToolTip = res.Str("Rename Subcategory");
                    cmfAdd2.Header = cmAdd2.Header = btnAdd2.ToolTip = res.Str("Add Component");

                    cmfRen.Visibility = cmRen.Visibility = btnRename.Visibility = Visibility.Visible;
                    cmfDup.Visibility = cmDup.Visibility = btnDuplicate.Visibility = Visibility.Collapsed;

                    cmfAdd.Visibility = cmAdd.Visibility = btnAdd.Visibility = Visibility.Visible;
                    cmfAdd2.Visibility = cmAdd2.Visibility = btnAdd2.Visibility = Visibility.Visible;
                    cmfDel.Visibility = cmDel.Visibility = btnDelete.Visibility = Visibility.Visible;

                    cmfCopyS.Visibility = cmCopyS.Visibility = cmfCopyS.Visibility = cmCopyS.Visibility = Visibility.Visible;
                    cmfPasteS.Visibility = cmPasteS.Visibility = cmfPasteS.Visibility = cmPasteS.Visibility = Visibility.Visible;
                    cmfPasteC.Visibility = cmPasteC.Visibility = cmPasteC.Visibility = cmPasteC.Visibility = Visibility.Visible;

                    cmfCopyS.Header = cmCopyS.Header = res.Str("Copy SubCategory");
                    cmfPasteS.Header = cmPasteS.Header = res.Str("Paste SubCategory");
                    cmfPasteC.Header = cmPasteC.Header = res.Str("Paste Component");

                    break;

                case ActiveChoice.Component:
                    cmfAdd.Header = cmAdd.Header = btnAdd.ToolTip = res.Str("Add Component");
                    cmfDel.Header = cmDel.Header = btnDelete.ToolTip = res.Str("Delete Selected Component");
                    cmfRen.Header = cmRen.Header = btnRename.ToolTip = res.Str("Rename Component");
                    cmfDup.Header = cmDup.Header = btnDuplicate.ToolTip = res.Str("Duplicate Component");

                    cmfRen.Visibility = cmRen.Visibility = btnRename.Visibility = Visibility.Visible;
                    cmfDup.Visibility = cmDup.Visibility = btnDuplicate.Visibility = Visibility.Visible;

                    cmfAdd.Visibility = cmAdd.Visibility = btnAdd.Visibility = Visibility.Visible;
                    cmfAdd2.Visibility = cmAdd2.Visibility = btnAdd2.Visibility = Visibility.Collapsed;
                    cmfDel.Visibility = cmDel.Visibility = btnDelete.Visibility = Visibility.Visible;

                    // Only component level offers copying a component and pasting its parts.
                    cmfCopyC.Visibility = cmCopyC.Visibility = Visibility.Visible;
                    cmfPasteC.Visibility = cmPasteC.Visibility = Visibility.Visible;
                    cmfPasteCP.Visibility = cmPasteCP.Visibility = Visibility.Visible;

                    cmfCopyC.Header = cmCopyC.Header = res.Str("Copy Component");
                    cmfPasteC.Header = cmPasteC.Header = res.Str("Paste Component");
                    cmfPasteCP.Header = cmPasteCP.Header = res.Str("Paste Component Parts");

                    break;

                default:
                    cmRen.Visibility = btnRename.Visibility= Visibility.Collapsed;
                    cmDup.Visibility = btnDuplicate.Visibility  = Visibility.Collapsed;
                    cmAdd.Visibility = btnAdd.Visibility = Visibility.Collapsed;
                    cmDel.Visibility = btnDelete.Visibility = Visibility.Collapsed;
                    cmAdd2.Visibility = btnAdd2.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Reacts to a table name and row: it loads the row into the matching table object, sets
        /// the toolbar level and chooses which detail tabs are visible and selected.
        /// </summary>
        public void setTable(string tableName, DataRow dr)
        {
            // If the parts editor refuses the leave, the tree is put back on the current component
            // with setTable suppressed, so the tree and the details still show the same row.
            if (tabParts.Visibility == Visibility.Visible && tabAll.SelectedItem == tabParts)
            {
                if (!frame_parts.canLeave(true))
                {
                    // The leave was canceled - revert the changed back to the Parts tab.
                    bSuppressSetTableFromShowSelected = true;
                    ShowSelectedTableId(tree, table.components.TableName, table.components.GID);
                    bSuppressSetTableFromShowSelected = false;
                    return;
                }
            }

            // Cleared in finally, so the early returns inside the category switch also reset it.
            bInSetTable = true;
            try
            {
                // The tabs' visibility is recorded before everything is collapsed. This lets a
                // component of the same type keep the selected tab, while a switch from, say, a
                // hanger kit to a pipe component resets to tab 0.
                bool bPipeWasVisible = tabPipe.Visibility == Visibility.Visible, bHangerWasVisible = tabHanger.Visibility == Visibility.Visible,
                    bPartsWasVisible = tabParts.Visibility == Visibility.Visible, bLaborWasVisible = tabLabor.Visibility == Visibility.Visible,
                    bPartsKitWasVisible = tabPartsKit.Visibility == Visibility.Visible;
                tabPipe.Visibility = Visibility.Collapsed;
                tabHanger.Visibility = Visibility.Collapsed;
                tabParts.Visibility = Visibility.Collapsed;
                tabFitPos.Visibility = Visibility.Collapsed;
                tabDetails.Visibility = Visibility.Visible;
                tabPartsKit.Visibility = Visibility.Collapsed;
                tabLabor.Visibility = Visibility.Collapsed;

                if (tableName == table.category.TableName)
                {
                    table.category.setRow(dr);
                    setIconBar(ActiveChoice.Category);
                    tabAll.SelectedIndex = 0;
                }
                else if (tableName == table.subCategory.TableName)
                {
                    table.subCategory.setRow(dr);
                    // Weld fit-position subcategories show only the fit-position tab, without
                    // Details, and select it directly.
                    if (table.subCategory.TypeCode == SubCategory.eSubCategoryType.WeldFitPosition)
                    {
                        tabDetails.Visibility = Visibility.Collapsed;
                        tabFitPos.Visibility = Visibility.Visible;
                        setIconBar(ActiveChoice.CategoryMember);
                        tabAll.SelectedItem = tabFitPos;
                    }
                    else
                    {
                        table.category.read(table.subCategory.CategoryGID);
                        setIconBar(ActiveChoice.CategoryMember);
                        tabAll.SelectedIndex = 0;
                    }
                }
                else if (tableName == table.components.TableName)
                {
                    // The component, its subcategory and its category are read in that order,
                    // because the category type decides the tabs and the subcategory type decides
                    // the labour case.
                    table.components.read((string)dr["gid"]);
                    table.subCategory.read(table.components.MemberGID);
                    table.category.read(table.subCategory.CategoryGID);
                    setIconBar(ActiveChoice.Component);
                    tabPartsKit.Visibility = Visibility.Collapsed;
                    switch (table.category.ECategoryType)
                    {
                        case Category.eCategoryType.PDB:
                        case Category.eCategoryType.PDG:
                        case Category.eCategoryType.PIB:
                        case Category.eCategoryType.PIG:

                            // The four pipe category types share the pipe tab, so moving between
                            // pipe components keeps whichever tab was selected.
                            if (!bPipeWasVisible)
                            { tabAll.SelectedIndex = 0; }
                            tabPipe.Visibility = Visibility.Visible;
                            return;

                        case Category.eCategoryType.Fittings:
                        case Category.eCategoryType.Grooved:
                        case Category.eCategoryType.Weld:
                            // Fitting and outlet components title the tab "Fittings", and any
                            // other type titles it "Parts". This case never resets the selected
                            // tab index.
                            if (table.components.ComponentType == Components.eComponentType.Fitting || table.components.ComponentType == Components.eComponentType.Outlet)
                            {
                                tabParts.Header = res.Str("Fittings");
                            }
                            else
                            {
                                tabParts.Header = res.Str("Parts");
                            }
                            tabParts.Visibility = Visibility.Visible;
                            return;

                        case Category.eCategoryType.HangerKits:
                            if (!bHangerWasVisible)
                            { tabAll.SelectedIndex = 0; }
                            tabHanger.Visibility = Visibility.Visible;
                            return;

                        case Category.eCategoryType.Parts:
                            tabParts.Header = res.Str("Parts");
                            if (!bPartsWasVisible)
                            { tabAll.SelectedIndex = 0; }
                            tabParts.Visibility = Visibility.Visible;
                            return;

                        case Category.eCategoryType.Misc:
                            // Only labour-charge subcategories get the labour tab. Other Misc
                            // components show Details alone.
                            if (table.subCategory.TypeCode == SubCategory.eSubCategoryType.LaborCharge)
                            {
                                tabLabor.Header = res.Str("Labor Charges");
                                if (!bLaborWasVisible)
                                { tabAll.SelectedIndex = 0; }
                                tabLabor.Visibility = Visibility.Visible;
                            }
                            break;

                        case Category.eCategoryType.PartKits:
                            if (!bPartsKitWasVisible)
                            { tabAll.SelectedIndex = 0; }
                            tabPartsKit.Header = res.Str("Kit Parts");
                            tabPartsKit.Visibility = Visibility.Visible;
                            break;

                        default:
                            // An unhandled category type is logged as fatal, and the component
                            // then shows Details alone.
                            log.fatal(log.eApp.vList, "Unknown category type:" + table.category.ECategoryType.ToString(), true);
                            break;
                    }
                }
                else
                {
                    // A row from any other table drops the toolbar to None and shows the first
                    // tab.
                    setIconBar(ActiveChoice.None);
                    tabAll.SelectedIndex = 0;
                }
            }
            finally
            {
                bInSetTable = false;
            }
        }
        /// <summary>
        /// Reads part rows together with up to four size descriptions, with nulls turned into "",
        /// and builds a display name for each. It writes an UPDATE statement per row to the console
        /// and runs none of them.
        /// </summary>
        private void BtnFix_Click(object sender, EventArgs e)
        {
            foreach( DataRow dr in SqlUtils.read("select  gid,name,IIF(s1.imperial_desc is null,'',s1.imperial_desc) as s1,IIF(s2.imperial_desc is null,'',s2.imperial_desc) as s2,IIF(s3.imperial_desc is null,'',s3.imperial_desc) as s3,IIF(s4.imperial_desc is null,'',s4.imperial_desc) as s4 from  components_parts c left join sizes2 s1 on s1.id=c.d1  left join sizes2 s2 on s2.id=c.d2 left join sizes2 s3 on s3.id=c.d3  left join sizes2 s4 on s4.id=c.d4  where component_gid in(select gid from components where subcategory_gid   in (select gid from subcategory where subcategory.short_name in ('DCI','DMI','DMIX','ICI','IDI','IMI','DMIG','DMIGX','ICIG','IMIG')))").Rows)
            {
                string gid = (string)dr["gid"];
                string s1 = (string)dr["s1"];
                string s2 = (string)dr["s2"];
                string s3 = (string)dr["s3"];
                string s4 = (string)dr["s4"];

                string name;
                // Equal first two sizes and no others give one size, for example "2","2","",""
                // gives "2". Three equal sizes do the same.
                if (s1 == s2 && s3 == "" && s4 == "")
                {
                    name = s1;
                } else if (s1 == s2 && s3 == s2 && s4 == "")
                {
                    name = s1;
                } else
                {
                    // Otherwise the non-empty sizes are joined with " x ". For example,
                    // "2","1","","" gives "2 x 1". s1 is always included, even when empty.
                    List<string> sizes = new List<string>() { s1 };
                    if (s2 != "") { sizes.Add(s2); }
                    if (s3 != "") { sizes.Add(s3); }
                    if (s4 != "") { sizes.Add(s4); }
                    name = String.Join(" x ", sizes);
                }
                // Single quotes in the name and gid are doubled so each printed statement stays a
                // valid SQL string literal.
                Console.WriteLine("update components_parts set name='" + name.Replace("'", "''") + "' where gid='" + gid.Replace("'", "''") + "';");

            }

        }

        /// <summary>
        /// Only one map manager is tracked in appInfo, so any open one is closed before a new one
        /// opens. ComponentMgr_Closing also closes it.
        /// </summary>
        private void BtnMap_Click(object sender, EventArgs e)
        {
            btnMap.Selected = false;
            appInfo.mapManagerWindow?.Close();
            appInfo.mapManagerWindow = new vListMapManager.MapManager();
            appInfo.mapManagerWindow.Show();
        }

        /// <summary>
        /// Same pattern as BtnMap_Click, for the location manager window.
        /// </summary>
        private void BtnPartNumbers_Click(object sender, EventArgs e)
        {
            btnPartNumbers.Selected = false;
            appInfo.locationManagerWindow?.Close();
            appInfo.locationManagerWindow = new vListLocationManager.LocationManager();
            appInfo.locationManagerWindow.Show();
        }

        /// <summary>
        /// On mouse-up over the tree, the selected row, if any, is loaded into the detail area.
        /// </summary>
        private void tree_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (((TreeView)sender).SelectedValue == null) { return; }
            DataRow dr = ((DataRowView)((TreeView)sender).SelectedValue).Row;
            setTableFromRow(dr);
        }

        /// <summary>
        /// Skipped while ShowSelectedTableId expands parents itself. Otherwise the expanded node is
        /// selected and loaded, so the details always match an expanded node.
        /// </summary>
        private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            if (bSuppressSetTableFromShowSelected)
                return;

            // Ensure that something is selected whenever any node is expanded.
            TreeViewItem tvi = e.OriginalSource as TreeViewItem;
            if (tvi == null)
                return;

            tvi.IsSelected = true;

            DataRowView drv = tvi.DataContext as DataRowView;
            if (drv != null)
                setTableFromRow(drv.Row);
        }

        /// <summary>
        /// The row's own table name decides how setTable treats it, so callers need only the row.
        /// </summary>
        private void setTableFromRow(DataRow dr)
        {
            setTable(dr.Table.TableName, dr);
        }
    }
}
