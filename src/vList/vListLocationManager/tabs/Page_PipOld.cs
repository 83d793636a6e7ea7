/*
 * Lists pipe-type mappings from mapPipeType in a grid and lets the user reassign one through a
 * modal wizard. A Show All toggle, selected at construction, is passed to readAllPipeTypes, and
 * clicking it or loading the page reloads the grid. Picking a pipe swaps the shared
 * appInfo.wizardWindow for a fresh vWizard while the dialog is open, then writes the pick back to
 * the current grid row and reloads.
 */
using configNameSpace;
using System;
using System.Data;
using System.Linq;
using vListData;
using vListWizard;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace vListLocationManager.tabs
{
    /// <summary>
    /// Interaction logic for Page Pipe Old.xaml
    /// </summary>
    public partial class Page_PipOld : Page
    {
        //------------------------------------------------
        public Page_PipOld()
        {
            InitializeComponent();
            // Show All is selected before eventsOn attaches its click handler; the first grid load
            // happens in Page_Loaded.
            bindControls();
            eventsOn();
            // The page binds to itself here, unlike the other pages, which bind to config.
            DataContext = this;
        }
        //------------------------------------------------
        void eventsOn()
        {
            eventsOff();
            btnShowAll.Click += BtnShowAll_Click;
        }
        //------------------------------------------------
        void eventsOff()
        {
            btnShowAll.Click -= BtnShowAll_Click;
        }
        //------------------------------------------------
        private void BtnShowAll_Click(object sender, EventArgs e)
        {
            reloadDataGrid();
        }
        //------------------------------------------------
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on every load, so returning to the page always refreshes the grid and headers.
            reloadDataGrid();
            localize();
        }
        //------------------------------------------------
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        //------------------------------------------------
        private vWizard tempWizardWindow;

        //------------------------------------------------
        //Localize this page.
        public void localize()
        {
            lblShowAll.Text = ZenbeRel.res.Str("Show all mappings");
            hdrPipeType.Header = ZenbeRel.res.Str("Pipe Type");
            hdrOwner.Header = ZenbeRel.res.Str("Owner");
        }

        //------------------------------------------------
        //Set the input values from the configuration
        private void bindControls()
        {
            btnShowAll.Selected = true;
        }

        //------------------------------------------------
        //Reload the data grid from scratch.
        private void reloadDataGrid()
        {
            dgvMappings.ItemsSource = null;
            // The button's Selected flag is passed straight to readAllPipeTypes.
            dgvMappings.ItemsSource = vListData.table.mapPipeType.readAllPipeTypes(btnShowAll.Selected).DefaultView;

        }
        //------------------------------------------------
        private void btnPipeType_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Call the wizard to pick the component we want to match this name with. 
            vWizard temp2 = DalsaVia.appInfo.wizardWindow;

            // The previous wizardWindow is held in temp2 and restored after ShowDialog returns, so
            // the shared reference points at this wizard only while it is open.
            DalsaVia.appInfo.wizardWindow = (tempWizardWindow = new vWizard());

            tempWizardWindow._mainFrame.Navigate(new Page90_ChoosePipe(tempWizardWindow));
            // ShowDialog blocks until the wizard closes, so isCanceled is read only after the pick
            // is final.
            tempWizardWindow.ShowDialog();
            DalsaVia.appInfo.wizardWindow = temp2;

            // The row is taken from the grid's current item after the dialog closes, and
            // setPipeGuid receives the pipe held in config.PipeCom.
            DataRowView dr = (DataRowView)dgvMappings.CurrentItem;
            //Write this change back to the database; a cancelled pick leaves the mapping as it was.
            if (!Page90_ChoosePipe.isCanceled)
                vListData.table.mapPipeType.setPipeGuid(dr, vListData.table.config.PipeCom, "lanvozo");

            //Reload the view.
            reloadDataGrid();
        }
	}
}
