using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using vListData;
using vListWizard;
using BelsaVia;
using ZenbeRel;

namespace vListMapManager.tabs
{
    public partial class Page0_MapPipeTypes : Page
    {
        private vWizard tempWizardWindow;

        public Page0_MapPipeTypes()
        {
            InitializeComponent();
            bindControls();
            eventsOn();
            DataContext = this;
        }

        /// <summary>
        /// Apply Events
        /// </summary>
        private void eventsOn()
        {
            // Unhooks first so calling eventsOn more than once never attaches the handler twice.
            eventsOff();
            btnShowAll.Click += BtnShowAll_Click;
        }

        /// <summary>
        /// suspend Events
        /// </summary>
        private void eventsOff()
        {
            btnShowAll.Click -= BtnShowAll_Click;
        }

        /// <summary>
        /// Show all check box checked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnShowAll_Click(object sender, EventArgs e)
        {
            reloadDataGrid();
        }

        /// <summary>
        /// This page was loaded, is it really.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            reloadDataGrid();
            localize();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Localize headers
        /// </summary>
        public void localize()
        {
            lblShowAll.Text = ZenbeRel.res.Str("Show all mappings");
            hdrPipeType.Header = ZenbeRel.res.Str("Pipe Type");
            hdrOwner.Header = ZenbeRel.res.Str("Owner");
        }

        /// <summary>
        /// Bind Combo box controls
        /// </summary>
        private void bindControls()
        {
            // Starts with all mappings shown; set before events are wired so no reload fires from
            // the constructor.
            btnShowAll.Selected = true;
        }

        /// <summary>
        /// Reload data grid
        /// </summary>
        private void reloadDataGrid()
        {
            // Clearing the source first makes the grid drop its old view before the new table is
            // bound.
            dgvMappings.ItemsSource = null;
            dgvMappings.ItemsSource = table.mapPipeType.readAllPipeTypes(btnShowAll.Selected).DefaultView;
        }

        /// <summary>
        /// mouse up on the grid, choose a pipe and set it on the current row
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnPipeType_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // open a wizard window to choose the pipe
            vListWizard.vWizard wiz = DalsaVia.appInfo.wizardWindow;
            // The wizard is published as the application's current wizard only while the dialog is
            // open, then the earlier one is put back.
            tempWizardWindow = DalsaVia.appInfo.wizardWindow = new vListWizard.vWizard();
            tempWizardWindow._mainFrame.Navigate(new Page90_ChoosePipe(tempWizardWindow));
            tempWizardWindow.ShowDialog();
            // Restored after ShowDialog returns, so the previous wizard reference is kept even
            // when a new one was opened.
            DalsaVia.appInfo.wizardWindow = wiz;

            // CurrentItem is the row that was clicked, since the mouse up lands on the grid before
            // the dialog opens.
            DataRowView dr = (DataRowView)dgvMappings.CurrentItem;
            // A canceled choice leaves the row's pipe unchanged.
            if (!Page90_ChoosePipe.isCanceled)
                table.mapPipeType.setPipeGuid(dr, table.config.PipeCom, "lanvozo");
            reloadDataGrid();
        }
    }
}
