/*
 * A dialog that assigns a nozzle type to a pipe node. The user picks an unassigned node and a room
 * or space from the two combo boxes, then selects a row in the nozzle grid. That selection adds
 * the nozzle record and closes the window. Which grid columns are shown depends on whether the
 * system is OXEO.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using static CleanAgentAssistant.helpers.fileManager;
using ConvertMetricImperialCAA;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;
using ControlLib;
using static ZenbeRel.res;

namespace CleanAgentAssistant.tabs
{
    /// <summary>
    /// Interaction logic for xAddNozzle.xaml
    /// </summary>
    public partial class xAddNozzle : Window
    {
        public xAddNozzle()
        {
            InitializeComponent();
            Icon = res.imageSourceIcon("vInert_icon");
            bindControls();
            localizationEvent += localize;
            // The localization event outlives this window, so the handler is removed on close.
            // Otherwise the event would keep calling localize on a closed window.
            Closed += (s, e) => localizationEvent -= localize;
            // Any change of cell selection counts as the confirming click, so selecting a row
            // assigns the nozzle at once.
            dgAvailableNozzles.SelectedCellsChanged += DgAvailableNozzles_SelectedCellsChanged;
            localize();
        }
        #region events
        private void DgAvailableNozzles_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            string roomNr = "";
            string qtySpace = "";
            try
            {
                // Ignores the click when no node is selected, for example when
                // unassignedNozzles() returned nothing and index 0 selected no item.
                if (cbxAvailNodes.SelectedValue == null) return;
                long nodeNr = (long)cbxAvailNodes.SelectedValue;
                // The room value has the form "room|space". For example, "3|1" gives roomNr "3"
                // and qtySpace "1". A value without '|' throws, and the outer catch turns that
                // into an InvalidOperationException.
                string[] splitStrings = cbxAvailRooms.SelectedValue.ToString().Split('|');
                roomNr = splitStrings[0];
                qtySpace = splitStrings[1];
                // Column 0 of the selected nozzle row is taken as the nozzle number.
                long nozzleNr = (long)((DataRowView)dgAvailableNozzles.SelectedItem).Row.ItemArray[0];
                long RV = 0;
                // Column 14 is read in its own try, so RV stays 0 if the column is missing or not
                // a long.
                try { RV = (long)((DataRowView)dgAvailableNozzles.SelectedItem).Row.ItemArray[14]; }
                catch { }
                xDesignManagerData.table.nozzleType.NozzleTableAdd(nozzleNr, RV,  -1,  nodeNr, 0, roomNr, qtySpace);
                this.Close();
            }
            catch (Exception ex) { throw new InvalidOperationException("DgAvailableNozzles_SelectedCellsChanged:" + ex.Message); }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e) { }
        private void Window_Unloaded(object sender, RoutedEventArgs e) { }
        #endregion events

        #region commonMethods
        private void bindControls()
        {
            cbxAvailNodes.ItemsSource = xDesignManagerData.table.pipe.unassignedNozzles();
            // Index 0 selects the first entry. On an empty list nothing is selected, and
            // SelectedValue stays null, which the selection handler checks for.
            cbxAvailNodes.SelectedIndex = 0;
            cbxAvailRooms.ItemsSource = xDesignManagerData.table.room.allRoomsParts(true);
            cbxAvailRooms.SelectedIndex = 0;
            reloadDataGrid(true);
        }
        public void localize(string name = "")
        {
            lblInfo.Text = Str("Click on a row to assign the nozzle to the node");
            lblAvailNodes.Text = Str("Assignable nodes");
            lblAvailRooms.Text = Str("Available room/space ");
            grpAvailableNozzles.Header = res.Str("Available nozzles");
            Title = Str("Add nozzle");

            hdrName.Text = Str(xDesignManagerData.table.nozzleType.NameStr);
            hdrDN.Text = Str(xDesignManagerData.table.nozzleType.DNStr) + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch + " ]";
            hdrSpruehwinkel.Text = Str(xDesignManagerData.table.nozzleType.SpruehwinkelStr);
            hdrBohrungszahl.Text = Str(xDesignManagerData.table.nozzleType.BohrungszahlStr);
            hdrBohr_min.Text = Str(xDesignManagerData.table.nozzleType.Bohr_minStr) + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch + " ]";
            hdrBohr_max.Text = Str(xDesignManagerData.table.nozzleType.Bohr_maxStr) + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch + " ]";
            hdrD_i.Text = Str(xDesignManagerData.table.nozzleType.D_iStr) + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch + " ]";
            hdrArtNr.Text = Str(xDesignManagerData.table.nozzleType.ArtNrStr);

            hdrBlende.Text = xDesignManagerData.table.nozzleType.BlendeStr;
            // OXEO shows the Blende column and hides the bore and inner-diameter columns. Other
            // systems show the reverse.
            if (xDesignManagerData.table.systemConfig.isOXEO)
            {
                colBlende.Visibility = Visibility.Visible;
                colD_i.Visibility = colBohrungszahl.Visibility = colBohr_min.Visibility = colBohr_max.Visibility = Visibility.Collapsed;
            }
            else 
            {
                colBlende.Visibility = Visibility.Collapsed;
                colD_i.Visibility = colBohrungszahl.Visibility = colBohr_min.Visibility = colBohr_max.Visibility = Visibility.Visible;
            }

        }
        private void reloadDataGrid(bool bReset = false)
        {
            // Re-reads the nozzle type table before binding, so the grid reflects its current
            // contents.
            xDesignManagerData.table.nozzleType.read();
            // Clearing ItemsSource first makes the grid rebind even when DefaultView returns the
            // same view object.
            if (bReset) dgAvailableNozzles.ItemsSource = null;
            dgAvailableNozzles.ItemsSource = xDesignManagerData.table.nozzleType.dt.DefaultView;
        }

        #endregion commonMethods

    }
}
