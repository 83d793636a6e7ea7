/*
 * Shows hanger mappings in one of two grids: an editable export grid where hanger codes are typed
 * in, or an import grid where a hanger kit is picked for each row. The string argument sets the
 * mode, and reloadDataGrid, localize and BtnNext_Click all branch on it. Typed export edits go
 * through DgvExport_CellEditEnding, which inserts or updates mapHangers records depending on the
 * row's owner; import rows change through a nested hanger kit picker. A mapChangedEvent from
 * MapHangers rebinds the grid, and an import grid with no rows closes the wizard at once as if Ok
 * were pressed.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DalsaVia;
using ZenbeRel;

namespace vListWizard
{
    public partial class Page12_MapImportHangers : Page
    {
        #region Variables
        /// <summary>
        /// True if the user cancels the wizard.
        /// </summary>
        public static bool isCancelled = false;
        /// <summary>
        /// Holds the mode: "export", "tyl", or any other value, null included, for the lanvozo
        /// import.
        /// </summary>
        private readonly string lanvozoTableName;
        #endregion

        #region Constructors
        /// <summary>
        /// The argument selects the mode: "export" gives the editable export grid, "tyl" reads the
        /// tyl import, and anything else reads the lanvozo import.
        /// </summary>
        public Page12_MapImportHangers(Object lanvozoTableName)
        {
            // localize runs before lanvozoTableName is assigned, so this first call takes the
            // import title; the call in Window_Loaded sets the right one. A null argument casts to
            // null and selects the lanvozo import.
            Visibility = Visibility.Collapsed;
            InitializeComponent();
            localize();
            eventsOn();
            Unloaded += Page_Unloaded;
            // isCancelled stays true unless BtnNext_Click runs, and that includes the automatic
            // close on an empty import grid.
            isCancelled = true;
            this.lanvozoTableName = (string)lanvozoTableName;
        }
        #endregion

        #region LOADED
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOn();
            localize();
            // Set after localize, so the page opens 350 wide; a later localization event sets it
            // back to 300.
            appInfo.wizardWindow.Width = 350;
            appInfo.wizardWindow.Height = 300;

            reloadDataGrid();
            bind();
            Visibility = Visibility.Visible;
        }
        #endregion

        #region EVENTS
        /// <summary>
        /// eventsOn
        /// 
        /// Turns on the events.
        /// </summary>
        private void eventsOn()
        {
            // Detaching first lets eventsOn run in the constructor and on each Loaded without
            // stacking handlers.
            eventsOff();

            res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;

            // eventsOff detaches this handler from MapHangers, so a second eventsOn call leaves
            // a single MapHangers subscription.
            vListData.MapHangers.mapChangedEvent += MapParts_mapChangedEvent;
            appInfo.wizardWindow.Closing += WizardWindow_Closing;

            // Typed edits are saved only from the export grid; import rows change through
            // btnPipeType_MouseUp.
            dgvExport.CellEditEnding += DgvExport_CellEditEnding;
        }
        /// <summary>
        /// eventsOff
        /// 
        /// Turns off the events.
        /// 
        /// </summary>
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;

            vListData.MapHangers.mapChangedEvent -= MapParts_mapChangedEvent;
            // The wizard window is gone by the time a closed page unloads.
            if (appInfo.wizardWindow != null) appInfo.wizardWindow.Closing -= WizardWindow_Closing;
            dgvExport.CellEditEnding -= DgvExport_CellEditEnding;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        /// <summary>
        /// Close other windows.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WizardWindow_Closing(object sender, CancelEventArgs e)
        {
            if (appInfo.componentManagerWindow != null)
            {
                appInfo.componentManagerWindow.Close();
                // Clearing the reference stops a later Closing handler from closing the same
                // window again.
                appInfo.componentManagerWindow = null;
            }
        }

        /// <summary>
        /// If the map changed, reload the datagrid.
        /// </summary>
        /// <param name="actionName"></param>
        private void MapParts_mapChangedEvent(string actionName)
        {
            // Reloads for any action name; in import mode an empty result closes the wizard
            // through BtnNext_Click.
            reloadDataGrid();
            appInfo.wizardWindow?.Activate();
        }

        #endregion

        #region LOCALIZE
        /// <summary>
        /// localize
        /// 
        /// Localizes the text.
        /// </summary>
        /// <param name="name"></param>
        private void localize(string name = "")
        {
            appInfo.wizardWindow.wTitle.Text = "Map hangers ";
            btnNext.Text = res.Str("Ok");
            hdrName.Header = res.Str("vList Hanger Kit Name");
            hdrImportName.Header = res.Str("Import Hanger Code");
            hdrVlistName.Header = res.Str("vList Hanger Kit Name");
            hdrExportName.Header = res.Str("Export Hanger Code");

            appInfo.wizardWindow.Width = 300;
            // Only "export" gets the export title and hint; every other mode gets the import
            // wording.
            if (lanvozoTableName == "export")
            {
                appInfo.wizardWindow.wTitle.Text = "Map hangers for export";
                lblMsg.Text = "To change what a hanger is mapped to, click on the Export Hanger Code you want to change. ";
            }
            else
            {
                appInfo.wizardWindow.wTitle.Text = "Map hangers for import";
                lblMsg.Text = "To change what a hanger is mapped to, click on the vList name you want to change. ";
            }
        }
        #endregion

        #region BIND
        private void bind()
        {
        }
        #endregion

        #region NEXT BUTTON
        /// <summary>
        /// BtnNext_Click
        /// 
        /// Click the next button of this page.
        /// 
        /// </summary>
        private void BtnNext_Click(object sender, EventArgs e)
        {
            if (lanvozoTableName == "export")
            {
                // Commits an edit still open in the export grid so its CellEditEnding runs before
                // the rows are checked and the wizard closes.
                dgvExport.CommitEdit();
            }

            // The grid and its required column follow the mode: dgvExport with hanger_code for
            // export, dgvImport with name otherwise.
            DataGrid dg = lanvozoTableName == "export" ? dgvExport : dgvImport;

            if (dg.ItemsSource != null && !vList.MainWindow.testMode)
            {
                DataView dv = dg.ItemsSource as DataView;

                if (dv != null)
                {
                    int emptyCount = 0;

                    // Column that must not be empty
                    string colName = lanvozoTableName == "export" ? "hanger_code" : "name";

                    foreach (DataRowView drv in dv)
                    {
                        // Null, DBNull and whitespace all count as empty; with 2 such rows the
                        // plural message reads 2 hangers, and No, the default, returns with the
                        // page still open.
                        if (string.IsNullOrWhiteSpace(drv.Row[colName]?.ToString() ?? ""))
                            emptyCount++;
                    }

                    if (emptyCount > 0)
                    {
                        string msg = emptyCount == 1
                            ? res.Str("1 hanger has an empty kit name. Do you want to continue?")
                            : string.Format(res.Str("{0} hangers have empty kit names. Do you want to continue?"), emptyCount);
                        if (MessageBox.Show(msg, res.Str("Warning"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.No)
                            return;
                    }
                }
            }

            // Reached with no prompt when no row is empty or in test mode, or after the user
            // answers Yes.
            isCancelled = false;
            appInfo.wizardWindow.close();
        }
        #endregion



        #region RELOAD DATA GRID
        /// <summary>
        /// reloadDataGrid
        /// 
        /// Reload the datagrid.
        /// </summary>
        private void reloadDataGrid()
        {
            if (lanvozoTableName == "export")
            {
                dgvImport.Visibility = Visibility.Collapsed;
                dgvExport.Visibility = Visibility.Visible;
                // The export view comes from readHangerParts with typ "export".
                dgvExport.ItemsSource = vListData.table.mapHangers.readHangerParts(typ: "export").DefaultView;
            }
            else
            {
                dgvImport.Visibility = Visibility.Visible;
                dgvExport.Visibility = Visibility.Collapsed;
                dgvImport.ItemsSource = null;
                // tyl selects the tyl hangers; every other mode reads the lanvozo hangers.
                if (lanvozoTableName == "tyl")
                {
                    dgvImport.ItemsSource = vListData.table.mapHangers.readHangerParts(typ: "tyl").DefaultView;
                }
                else
                {
                    dgvImport.ItemsSource = vListData.table.mapHangers.readHangerParts(typ: "lanvozo").DefaultView;
                }
                // With nothing to map, BtnNext_Click over an empty view finds no empty names,
                // clears isCancelled and closes the wizard, so the page never waits for input;
                // this also happens on the first load from Window_Loaded.
                if (dgvImport.Items.Count == 0)
                {
                    BtnNext_Click(null, null);
                }
            }
        }

        #endregion

        private void btnPipeType_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Nothing happens without a current import row.
            if (dgvImport.CurrentItem == null) { return; }

            // The outer wizard is saved and restored around the modal kit picker so
            // appInfo.wizardWindow refers to this wizard again.
            vWizard temp = appInfo.wizardWindow;
            vWizard tempWizardWindow = new vWizard();
            tempWizardWindow._mainFrame.Navigate(new Page80_PickAHangerKit(tempWizardWindow));
            tempWizardWindow.ShowDialog();
            appInfo.wizardWindow = temp;

            // On OK the kit gid is read from config.HangerKitCom and stored against the current
            // row; the grid is not rebound here.
            if (Page80_PickAHangerKit.isCanceled == false)
            {
                DataRow dr = (dgvImport.CurrentItem as DataRowView).Row;
                vListData.table.mapHangers.update(dr: dr, kitGid: vListData.table.config.HangerKitCom);
            }
        }

        private void DgvExport_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                // A cancelled edit writes nothing.
                if (e.EditAction == DataGridEditAction.Cancel) { return; }

                DataRow dr = (e.Row.Item as DataRowView).Row;

                if (dr == null)
                { return; }

                // The exact runtime type name is compared, so only plain DataGridTextColumn cells
                // are saved; their binding path names the DataRow column that was edited.
                if (e.Column.GetType().Name != "DataGridTextColumn") { return; }
                string name = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                // The new text is read from the editing TextBox, because the edit is still pending
                // when this event fires.
                object newvalue = ((TextBox)e.EditingElement).Text;
                object currentvalue = (e.Row.Item as DataRowView).Row[name];

                dr.BeginEdit();

                //Start
                string gid = dr["gid"].ToString();
                // An empty owner means there is no mapping record yet, so one is inserted for
                // component_gid. An owner equal to CurrentOwner, or a current owner of "V",
                // updates the existing record gid in the edited column; a row owned by anyone else
                // gets a new record inserted instead.
                string owner = (dr["owner"]).ToString();
                string componentGid = (string)dr["component_gid"];

                //Changed
                if (owner == "")
                {
                    vListData.table.mapHangers.insert(componentGid, (string)newvalue);
                }
                else if (configNameSpace.config_vList.CurrentOwner == "V" || owner == configNameSpace.config_vList.CurrentOwner)
                {
                    //Update
                    vListData.table.mapHangers.update(gid, name, (string)newvalue);
                }
                else
                {
                    //Create record and update
                    vListData.table.mapHangers.insert(componentGid, (string)newvalue);
                }

                dr.EndEdit();
            }
            catch
            {
                // Any exception cancels the end of the edit, which in WPF keeps the cell in edit
                // mode.
                e.Cancel = true;
            }
        }
    }
}
