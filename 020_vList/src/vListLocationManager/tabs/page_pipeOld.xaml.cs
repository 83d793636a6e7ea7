/*
 * Lists pipe-type mappings from mapPipeType.readAllPipeTypes, filtered by the btnShowAll toggle,
 * and lets the user pick a pipe for the current row in a modal wizard dialog. The only handler it
 * attaches is attached in the constructor and never detached.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ZenbeRel;
using vListData;
using vListData.table;

namespace vListLocationManager.tabs
{
    public partial class Page_PipOld
    {
        /// <summary>
        /// Holds the dialog window created by the most recent pipe-type pick; it is replaced on
        /// each pick.
        /// </summary>
        private vListWizard.vWizard tempWizardWindow;

        public Page_PipOld()
        {
            this.InitializeComponent();

            // Show-all starts selected, so the first load in Page_Loaded asks readAllPipeTypes for
            // every mapping.
            bindControls();
            eventsOn();

            // The page is its own DataContext, so XAML bindings resolve against its members.
            this.DataContext = this;
        }

        private void eventsOn()
        {
            eventsOff();

            btnShowAll.Click += BtnShowAll_Click;
        }

        private void eventsOff()
        {
            btnShowAll.Click -= BtnShowAll_Click;
        }

        private void BtnShowAll_Click(object sender, EventArgs e)
        {
            reloadDataGrid();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            reloadDataGrid();
            localize();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        public void localize()
        {
            lblShowAll.Text = res.Str("Show all mappings");

            hdrPipeType.Header = res.Str("Pipe Type");
            hdrOwner.Header = res.Str("Owner");
        }

        private void bindControls()
        {
            btnShowAll.Selected = true;
        }

        private void reloadDataGrid()
        {
            dgvMappings.ItemsSource = null;
            dgvMappings.ItemsSource = mapPipeType.readAllPipeTypes(btnShowAll.Selected).DefaultView;
        }

        private void btnPipeType_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // While the dialog is open the shared wizard window reference points at it, and the
            // old reference is restored after ShowDialog returns.
            vListWizard.vWizard oldWizard = DalsaVia.appInfo.wizardWindow;
            tempWizardWindow = new vListWizard.vWizard();
            DalsaVia.appInfo.wizardWindow = tempWizardWindow;
            tempWizardWindow._mainFrame.Navigate(new vListWizard.Page90_ChoosePipe(tempWizardWindow));

            tempWizardWindow.ShowDialog();
            DalsaVia.appInfo.wizardWindow = oldWizard;

            // The grid's current item is read after the dialog closes and receives the chosen
            // pipe.
            DataRowView row = (DataRowView)dgvMappings.CurrentItem;
            // Cancelling the picker leaves the row's pipe assignment as it was.
            if (!vListWizard.Page90_ChoosePipe.isCanceled)
                mapPipeType.setPipeGuid(row, table.config.PipeCom, "lanvozo");

            // The grid is reloaded even after a cancel.
            reloadDataGrid();
        }
    }
}
