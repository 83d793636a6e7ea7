using LANVOZO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using vList;
using vList.helpers;
using DalsaVia;
using vListData;

namespace vListWizard
{
    /// <summary>
    /// Create default mappings or get's user to enter them
    /// </summary>
    public partial class Page15_MapExportPipe : Page
    {
        /// <summary>
        /// Starts true in the constructor and only becomes false after Ok saves the mappings, so
        /// closing the window any other way leaves it true.
        /// </summary>
        public static bool isCancelled;

        vWizard tempWizardWindow;
        System.Data.DataRow CurrentRow;

        public Page15_MapExportPipe()
        {
            InitializeComponent();
            localize();
            eventsOn();
            Unloaded += (s, e) => eventsOff();
            // Reset on every new page, so a value left over from an earlier run of the wizard is
            // never read as this run's result.
            isCancelled = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOn();
            localize();
            reloadDataGrid();
            bind();
        }


        #region events

        /// <summary>
        /// turn on events
        /// </summary>
        private void eventsOn()
        {
            // Removing the handlers before adding them keeps a second call from subscribing twice
            // and running localize or Ok twice.
            eventsOff();
            res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;
        }

        /// <summary>
        /// turn off events
        /// </summary>
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;
        }

        /// <summary>
        /// Localize.
        /// </summary>
        /// <param name="name">A specific name to look for. If "", checks all.</param>
        private void localize(string name = "")
        {
            appInfo.wizardWindow.wTitle.Text = "Map pipe names to pipe types  ";

            btnNext.Text = res.Str("Ok");
            hdrPipeType.Header = res.Str("Pipe Type");
            hdrPipeName.Header = res.Str("Pipe Name");
        }

        /// <summary>
        /// Bind.
        /// </summary>
        private void bind()
        {
        }
        private void BtnNext_Click(object sender, EventArgs e)
        {

            //Check here if user didnt specify type yet

            if (dgvMappings.ItemsSource is DataView dv)
            {
                foreach (DataRow dr in dv.Table.Rows)
                {

                    // A null cell and a blank or whitespace string both count as unmapped. A
                    // non-string value is treated as blank through the "as string" fallback.
                    if (!dr.IsNull("pipe_type") && !string.IsNullOrWhiteSpace(dr["pipe_type"] as string ?? ""))
                        continue;

                    else
                    {
                        //Show msgbox to say pipe type is blank, continue or not?

                        if (MsgBox.Show("Some pipe types are blank or unmapped. Do you want to continue?",
                            System.Windows.Forms.MessageBoxButtons.YesNo,
                            System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes)
                            break;
                        else
                            return;

                    }

                }




            }



            // Reached when every row has a type, or when the user answers Yes. A No answer returns
            // before anything is saved.
            vListData.table.mapPipeType.updatePipeTypes(((DataView)dgvMappings.ItemsSource).Table.Rows);

            // The window is closed before the static fields are cleared. isCancelled becomes false
            // only after the save call has returned without throwing.
            eventsOff();
            appInfo.wizardWindow.Close();
            appInfo.wizardWindow = null;
            isCancelled = false;
        }
        #endregion

        #region util routines

        /// <summary>
        /// Read again from vmappingFile and refresh the data grid.
        /// </summary>
        private void reloadDataGrid()
        {
            // Clearing ItemsSource first makes the grid rebind even when the reader hands back the
            // same table.
            dgvMappings.ItemsSource = null;

            // Force Refresh Dataview
            dgvMappings.ItemsSource = vListData.table.mapPipeType.readPipeTypesExport().DefaultView;
        }
        #endregion
        /// <summary>
        /// The pick dialog is a second vWizard, so the shared wizardWindow reference is saved and
        /// put back afterwards. Without that, the new window's Closed handler would leave it null.
        /// </summary>
        private void btnPipeType_MouseUp(object sender, MouseButtonEventArgs e)
        {
            //Due toseperate windows for pipe selection its necessary to do this

            vWizard saveWizard = appInfo.wizardWindow;
            tempWizardWindow = new vWizard();
            tempWizardWindow._mainFrame.Navigate(new Page90_ChoosePipe(tempWizardWindow));
            tempWizardWindow.ShowDialog();
            appInfo.wizardWindow = saveWizard;
            if (Page90_ChoosePipe.isCanceled) return;
            // CurrentItem is read after the dialog closes with OK. The chosen component is taken
            // from config.PipeCom.
            DataRowView d1 = (DataRowView)dgvMappings.CurrentItem;
            vListData.table.mapPipeType.setPipeGuid(d1, vListData.table.config.PipeCom, "lanvozo");
            reloadDataGrid();
        }
        /// <summary>
        /// The pick-list is about to appear. 
        /// Create the list of options and make sure the current value 
        /// is in it.
        /// </summary>
        /// <param name="sender">The cell control</param>
        private void popupOpen(object sender, DataGrid dataGrid)
        {
            // Without a current row there is nothing to edit, and CurrentRow keeps its previous
            // value.
            if (dgvMappings.CurrentItem == null)
                return;

            // this is the datacontext of the name box
            CurrentRow = ((System.Data.DataRowView)dgvMappings.CurrentItem).Row;

            // Every popup lists the same pipe-type list, whichever row is being edited.
            dataGrid.ItemsSource = lanvozo.pipeTypes;
        }

        private void valueChanged(object sender)
        {
            // With no project open, the selection is ignored and nothing is written.
            if (!fileManager.projectIsOpen)
                return;

            KeyValuePair<string, string> selection = ((ControlLib.GridComboBox)sender).selection;
            string name = selection.Key;
            // Writes to the row captured when the popup opened, not to the grid's current item at
            // this moment.
            vListData.table.mapPipeType.updatePipeTypes(CurrentRow, name);
            reloadDataGrid();
        }
    }
}
