/*
 * Shows a grid of pipe types read for the current import type and lets the user assign a pipe to
 * each one before closing the wizard. Rows come from mapPipeType.readPipeTypes(importType) and are
 * rebound after every change. Clicking a pipe name opens a nested wizard with the pipe picker, and
 * the pipe left in config.PipeCom is written back to the clicked row with setPipeGuid. Ok closes
 * the wizard after an optional warning about rows with no pipe name, and the static isCancelled
 * flag tells the caller whether Ok was reached.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalsaVia;
using ZenbeRel;

namespace vListWizard
{
    public partial class Page10_MapImportPipe : Page
    {
        #region Variables
        /// <summary>
        /// True if the user cancels the wizard.
        /// </summary>
        public static bool isCancelled = false;

        /// <summary>
        /// Determines what type of import this is.
        /// </summary>
        public string importType = null;

        /// <summary>
        /// A temporary instance of wizard.
        /// </summary>
        private vWizard tempWizardWindow;
        #endregion

        #region Constructors
        /// <summary>
        /// A null argument leaves importType null, and null is passed as is to readPipeTypes and
        /// setPipeGuid; any other argument must be a string or the cast throws.
        /// </summary>
        public Page10_MapImportPipe(object obj)
        {
            if (obj != null)
            {
                importType = (string)obj;
            }
            InitializeComponent();
            localize();
            eventsOn();
            // isCancelled starts true on every new page and only BtnNext_Click clears it, so
            // closing the wizard any other way reports a cancel.
            isCancelled = true;
        }
        #endregion

        #region LOADED
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOn();
            localize();
            reloadDataGrid();
            bind();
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
            // Removing before adding keeps one subscription each, since eventsOn runs in the
            // constructor and again on every Loaded.
            res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;

            res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;

            Unloaded -= Page_Unloaded;
            Unloaded += Page_Unloaded;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detached on unload so res.localizationEvent stops calling localize for a page that
            // is no longer shown; eventsOn adds it back if the page loads again.
            res.localizationEvent -= localize;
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
            // The name argument is not read; it is there so the method fits res.localizationEvent.
            appInfo.wizardWindow.wTitle.Text = "Map pipe types to pipe names";
            btnNext.Text = res.Str("Ok");
            hdrPipeType.Header = res.Str("Pipe Type");
            hdrOwner.Header = res.Str("Owner");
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
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnNext_Click(object sender, EventArgs e)
        {
            // In test mode the empty-name check is skipped and the wizard closes straight away.
            if (dgvMappings.ItemsSource != null && !vList.MainWindow.testMode)
            {
                DataView dv = dgvMappings.ItemsSource as DataView;

                if (dv != null)
                {
                    int emptyCount = 0;
                    foreach (DataRowView drv in dv)
                    {
                        // A null or DBNull cell becomes an empty string, so it counts as empty
                        // just like whitespace.
                        if (string.IsNullOrWhiteSpace(drv.Row["pipe_name"]?.ToString() ?? ""))
                            emptyCount++;
                    }

                    if (emptyCount > 0)
                    {
                        string msg = emptyCount == 1
                            ? res.Str("1 pipe type has an empty pipe name. Do you want to continue?")
                            : string.Format(res.Str("{0} pipe types have empty pipe names. Do you want to continue?"), emptyCount);
                        // No is the default button, and answering No returns without touching
                        // isCancelled, so the page stays open; for example 3 empty rows show the
                        // plural message with 3 filled in.
                        if (MessageBox.Show(msg, res.Str("Warning"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.No)
                            return;
                    }
                }
            }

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
            // Clearing ItemsSource first makes the grid drop the old view before the freshly read
            // table is bound.
            dgvMappings.ItemsSource = null;
            dgvMappings.ItemsSource = vListData.table.mapPipeType.readPipeTypes(importType).DefaultView;
        }
        #endregion

        private void btnPipeType_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The outer wizard is saved and put back after the modal picker, so
            // appInfo.wizardWindow points at this page's wizard again whatever the picker left in
            // it.
            vWizard temp = appInfo.wizardWindow;
            tempWizardWindow = new vWizard();
            tempWizardWindow._mainFrame.Navigate(new Page90_ChoosePipe(tempWizardWindow));

            tempWizardWindow.ShowDialog();
            appInfo.wizardWindow = temp;
            // A cancelled pick leaves the row and the grid as they were.
            if (Page90_ChoosePipe.isCanceled) return;

            // CurrentItem is the row whose pipe name cell was clicked; the chosen pipe is taken
            // from config.PipeCom after the picker closes with OK.
            DataRowView drv = (DataRowView)dgvMappings.CurrentItem;
            vListData.table.mapPipeType.setPipeGuid(drv, vListData.table.config.PipeCom, importType);

            // Rebinding shows the pipe that setPipeGuid stored for the row.
            reloadDataGrid();
        }
    }
}
