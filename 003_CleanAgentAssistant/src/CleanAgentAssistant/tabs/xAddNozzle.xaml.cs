/*
 * Dialog that assigns a nozzle type to a pipe node. The user picks an unassigned node and a
 * room/space, and clicking a row in the nozzle catalogue adds that nozzle and closes the window.
 * The combos and the grid are filled once in the constructor. Texts are refreshed whenever the
 * language changes, and that subscription is dropped when the window closes. Which catalogue
 * columns show depends on whether the system is configured as oxeo.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static CleanAgentAssistant.helpers.fileManager;
using ZenbeRel;
using xDesignManagerData;
using ConvertMetricImperialCAA;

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
            res.localizationEvent += new res.localizationEventDelegate(localize);
            // Removing a new delegate for the same method on the same instance matches the one
            // added above, so a closed dialog no longer receives language updates.
            Closed += (s, e) => res.localizationEvent -= new res.localizationEventDelegate(localize);
            dgAvailableNozzles.SelectedCellsChanged += DgAvailableNozzles_SelectedCellsChanged;
            this.localize();
        }

        /// <summary>
        /// Any failure, such as no node being selected or a room value without a '|', is caught
        /// below and shown in a message box, leaving the window open.
        /// </summary>
        private void DgAvailableNozzles_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            string strRaum = "";
            string strPart = "";

            try
            {
                // Get value of hidden node field
                long vent_ID = (long)cbxAvailNodes.SelectedValue;

                // Get room space and part information from cbxAvailRooms value field (hidden)
                string[] roomSpacePart = cbxAvailRooms.SelectedValue.ToString().Split(new Char[] { '|' });
                strRaum = roomSpacePart[0];
                // The hidden value has the form room|part, so "R1|P2" yields strRaum "R1" and
                // strPart "P2". Without the separator, index 1 throws.
                strPart = roomSpacePart[1];

                // Column 0 of the selected catalogue row holds the article number.
                long ArtikelNr = (long)(((DataRowView)dgAvailableNozzles.SelectedItem)).Row.ItemArray[0];

                // Read number of orifices from column 14, if available
                long bohrungszahl = 0;
                // If column 14 is missing or is not a long, the cast throws and the orifice count
                // stays 0 instead of aborting the assignment.
                try
                {
                    bohrungszahl = (long)(((DataRowView)dgAvailableNozzles.SelectedItem)).Row.ItemArray[14];
                }
                catch { }
                
                table.nozzleType.NozzleTableAdd(ArtikelNr, bohrungszahl, -1, vent_ID, 0, strRaum, strPart);
                // Closing right after the add means one selection assigns exactly one nozzle.
                Close();
            }
            catch (Exception ex)
            { MessageBox.Show("DgAvailableNozzles_SelectedCellsChanged:" + ex.Message); }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
        } // end Window_Unloaded

        private void bindControls()
        {
            cbxAvailNodes.ItemsSource = table.pipe.unassignedNozzles();
            // Preselects the first entry so that, when the lists have entries, the selection
            // handler finds a node and a room even if the user changes nothing.
            cbxAvailNodes.SelectedIndex = 0;

            cbxAvailRooms.ItemsSource = table.room.allRoomsParts(true);
            cbxAvailRooms.SelectedIndex = 0;

            reloadDataGrid(true);
        }

        public void localize(string name="")
        {
            lblInfo.Text = res.Str("Click on a row to assign the nozzle to the node");
            lblAvailNodes.Text = res.Str("Assignable nodes");
            lblAvailRooms.Text = res.Str("Available room/space ");
            grpAvailableNozzles.Header = res.Str("Available nozzles");
            this.Title = res.Str("Add nozzle");
            hdrName.Text = res.Str(table.nozzleType.NameStr);
            hdrDN.Text = res.Str(table.nozzleType.DNStr) + " [ " + convertMetricImperialCAA.strInch + " ]";
            hdrSpruehwinkel.Text = res.Str(table.nozzleType.SpruehwinkelStr);
            hdrBohrungszahl.Text = res.Str(table.nozzleType.BohrungszahlStr);
            hdrBohr_min.Text = res.Str(table.nozzleType.Bohr_minStr) + " [ " + convertMetricImperialCAA.strInch + " ]";
            hdrBohr_max.Text = res.Str(table.nozzleType.Bohr_maxStr) + " [ " + convertMetricImperialCAA.strInch + " ]";
            hdrD_i.Text = res.Str(table.nozzleType.D_iStr) + " [ " + convertMetricImperialCAA.strInch + " ]";
            hdrArtNr.Text = res.Str(table.nozzleType.ArtNrStr);
            hdrBlende.Text = table.nozzleType.BlendeStr; // Continue to use original name
            
            // Show the orifice plate column only in oxeo, the bore columns only otherwise
            if(table.systemConfig.isOXEO)
            {
                colBlende.Visibility = Visibility.Visible;
                colD_i.Visibility = colBohrungszahl.Visibility
                    = colBohr_min.Visibility = colBohr_max.Visibility = Visibility.Collapsed;
            } else
            {
                colBlende.Visibility = Visibility.Collapsed;
                colD_i.Visibility = colBohrungszahl.Visibility
                    = colBohr_min.Visibility = colBohr_max.Visibility = Visibility.Visible;
            }
        }

        private void reloadDataGrid(bool bReset = false)
        {
            // Populate fields                
            table.nozzleType.read();

            // Clearing ItemsSource first forces the grid to rebind even when read() leaves the
            // same DefaultView instance, because assigning an identical value would not refresh
            // it.
            if (bReset) dgAvailableNozzles.ItemsSource = null;
            dgAvailableNozzles.ItemsSource = table.nozzleType.dt.DefaultView;
        }
    }
}
