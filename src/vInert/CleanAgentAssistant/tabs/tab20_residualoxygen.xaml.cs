/*
 * Shows a per-room grid of agent concentration and residual oxygen at minimum, normal and maximum
 * temperature, along with those three temperatures. Loading the page, switching project, changing
 * config, changing room volume or view, and updating the MaxTemp column all lead to
 * reloadDataGrid. Project and config changes are ignored unless the system is OXEO. reloadDataGrid
 * has the room table recompute dtResidualOxygen, binds the grid to it, then colours low oxygen
 * cells.
 */
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using static CleanAgentAssistant.helpers.fileManager;
using static ZenbeRel.res;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Clipboard = System.Windows.Clipboard;
using ControlLib;
using CleanAgentAssistant.helpers;

namespace CleanAgentAssistant.tabs
{
    public partial class Tab20_ResidualOxygen : Page
    {
        public double minTemp { get; set; }

        public long MaxTemp
        {
            // Reads the stored maximum temperature without conversion, passes it through CtoF with
            // the flag set, and casts the result to long for display.
            get { return (long)ConvertMetricImperialCAA.convertMetricImperialCAA.CtoF(xDesignManagerData.table.vent.getMaxTempNoConvert(), true); }
            // The value is handed to setMaxTemp as given, with no conversion back.
            set { xDesignManagerData.table.vent.setMaxTemp( value ); }
        }

        public Tab20_ResidualOxygen()
        {
            InitializeComponent();
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            localizationEvent += localize;
        }
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // A closed project has no rooms to show, so nothing is recomputed.
            if (action == "close") return;
            if (!xDesignManagerData.table.systemConfig.isOXEO) return;
            eventsOn();
            localize();
            reloadDataGrid();
        }
        #region events
        private void eventsOn()
        {
            // Unsubscribing first keeps each handler registered at most once, even though both
            // Page_Loaded and a project change call eventsOn. Removing a handler that was never
            // added is a no-op for C# events.
            eventsOff();
            xDesignManagerData.RoomData.volumeChangedEvent += RoomData_volumeChangedEvent;
            xDesignManagerData.table.room.roomViewChangedEvent += Room_roomViewChangedEvent;
            xDesignManagerData.ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            xDesignManagerData.Update.propertyChangedEvent += Update_propertyChangedEvent;
        }
        private void eventsOff()
        {
            xDesignManagerData.RoomData.volumeChangedEvent -= RoomData_volumeChangedEvent;
            xDesignManagerData.table.room.roomViewChangedEvent -= Room_roomViewChangedEvent;
            xDesignManagerData.ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            xDesignManagerData.Update.propertyChangedEvent -= Update_propertyChangedEvent;
        }
        /// <summary>
        /// The defaults only match the event's signature; both arguments are ignored.
        /// </summary>
        private void RoomData_volumeChangedEvent(long containerPartNumber = 0, long containerQty = 0) { volumeChanged(); }
        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            if (!xDesignManagerData.table.systemConfig.isOXEO) return;
            localize();
            reloadDataGrid();
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            reloadDataGrid();
            eventsOn();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e) { eventsOff(); }
        public void localize(string name = "")
        {
            // Skips all header and label updates while no project is open.
            if (isNotOpened) return;
            hdrRaum.Header = xDesignManagerData.table.room.strRaum;
            hdrMinAgent.Header = xDesignManagerData.table.room.strAgentConcentrationMin;
            hdrMinO2.Header = xDesignManagerData.table.room.strResidualOxygenMin;
            hdrNormAgent.Header = xDesignManagerData.table.room.strAgentConcentrationNorm;
            hdrNormO2.Header = xDesignManagerData.table.room.strResidualOxygenNorm;
            hdrMaxAgent.Header = xDesignManagerData.table.room.strAgentConcentrationMax;
            hdrMaxO2.Header = xDesignManagerData.table.room.strResidualOxygenMax;

            lblMinTemp.Text = Str("Room temperature");
            // "0.##" prints at most two decimals and drops trailing zeros, for example 21.456
            // becomes "21.46" and 20.0 becomes "20".
            valMinTemp.Text = xDesignManagerData.table.qty.Umgebungstemp.ToString("0.##");
            lblUnitsMinTemp.Text = ConvertMetricImperialCAA.convertMetricImperialCAA.strDegrees;

            lblNormTemp.Text = Str("Normal temperature");
            valNormTemp.Text = xDesignManagerData.table.plant.normalTemp.ToString("0.##");
            lblUnitsNormTemp.Text = ConvertMetricImperialCAA.convertMetricImperialCAA.strDegrees;

            lblMaxTemp.Text = Str("Maximum temperature");
            lblUnitsMaxTemp.Text = ConvertMetricImperialCAA.convertMetricImperialCAA.strDegrees;
            valMaxTemp.Text = MaxTemp.ToString();
        }
        private void Update_propertyChangedEvent(string tableName, string columnName, string newValue)
        {
            // Updates fired while a file is loading or during initial setup are ignored. The grid
            // is rebuilt once the load completes.
            if (bFileLoading || bInitial) return;
            // Only a change to MaxTemp in the Druckausgleich table affects these results.
            if (tableName == "Druckausgleich" && columnName == "MaxTemp") reloadDataGrid();
        }
        #endregion events
        #region utilities
        private void volumeChanged()
        {
            reloadDataGrid();
        }
        #endregion ultilities
        #region commonMethods
        private void reloadDataGrid()
        {
            // Sets the page as the data source so the bindings inside spTemps can reach its
            // properties.
            spTemps.DataContext = this;
            xDesignManagerData.table.room.allRoomsResidualOxygen();
            dgRoom.ItemsSource = xDesignManagerData.table.room.dtResidualOxygen.DefaultView;
            // Columns 5, 7 and 9 of dtResidualOxygen hold the oxygen values. Each is coloured in
            // grid column idx - 3, so data column 7 maps to grid column 4.
            List<int> criticalColumns = new List<int>() { 5, 7, 9 };
            // r counts rows in Rows order and must match the grid's row order for the colour to
            // land on the right row.
            int r = 0;
            foreach (DataRow row in xDesignManagerData.table.room.dtResidualOxygen.Rows)
            {
                foreach (int idx in criticalColumns)
                {
                    double resO2 = (double)row[idx];
                    // Both checks run in turn. For example, 11.0 only gets yellow, while 9.5 gets
                    // yellow and then red, which overrides it.
                    if (resO2 < 12.0) DataGridViewUtils.ColorCellByIndex(dgRoom, r, idx - 3, Brushes.Black, Brushes.Yellow);  //pos 5-3=2
                    if (resO2 < 10.0) DataGridViewUtils.ColorCellByIndex(dgRoom, r, idx - 3, Brushes.White, Brushes.Red);   //pos 5-3=2
                }
                r++;
            }
        }
        private void Room_roomViewChangedEvent() { reloadDataGrid(); }

        #endregion commonMethods

    }

}
