#define ResidualOxygen_ON

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ConvertMetricImperialCAA;
using BelsaVia;
using ZenbeRel;
using xDesignManagerData;
using static CleanAgentAssistant.helpers.fileManager;
using static xDesignManagerData.ConfigData;
using static xDesignManagerData.RoomData;
using static xDesignManagerData.table;
using static xDesignManagerData.Update;

namespace CleanAgentAssistant.tabs
{
    /// <summary>
    /// Interaction logic for Tab20_ResidualOxygen.xaml
    /// </summary>
    public partial class Tab20_ResidualOxygen : Page
    {
        public double minTemp { get; set; }
        public long MaxTemp
        {
            get => (long)convertMetricImperialCAA.CtoF(vent.getMaxTempNoConvert(), true); // Convert to Fahrenheit for display
            set => vent.setMaxTemp(value); // method converts to Celsius if necessary
        }


        public Tab20_ResidualOxygen()
        {
            InitializeComponent();

            projectChangedEvent += new projectChangedDelegate(FileManager_projectChangedEvent);
            res.localizationEvent += new res.localizationEventDelegate(localize);
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close") return;
            // Return if not oxeo
            if (!table.systemConfig.isOXEO) return;
            else
            {
                eventsOn();
                localize();
                reloadDataGrid();
            }
        }

        private void eventsOn()
        {
            eventsOff();
            RoomData.volumeChangedEvent += new RoomData.volumeChangedDelegate(RoomData_volumeChangedEvent);
            room.roomViewChangedEvent += new RoomData.roomViewChangedDelegate(Room_roomViewChangedEvent);
            ConfigData.configChangedEvent += new ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);
            Update.propertyChangedEvent += new Update.propertyChangedDelegate(Update_propertyChangedEvent);
        }

        private void eventsOff()
        {
            RoomData.volumeChangedEvent -= new RoomData.volumeChangedDelegate(RoomData_volumeChangedEvent);
            room.roomViewChangedEvent -= new RoomData.roomViewChangedDelegate(Room_roomViewChangedEvent);
            ConfigData.configChangedEvent -= new ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);
            Update.propertyChangedEvent -= new Update.propertyChangedDelegate(Update_propertyChangedEvent);
        }
        private void RoomData_volumeChangedEvent(long containerPartNumber = 0, long containerQty = 0)
        {
            volumeChanged();
        }
        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            // Return if not oxeo
            if (!table.systemConfig.isOXEO) return;
            localize();
            reloadDataGrid();
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            reloadDataGrid();
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        public void localize(string name = "")
        {
            // Return if not open
            if (isNotOpened) return;

            hdrRaum.Header = room.strRaum;

            hdrMinAgent.Header = room.strAgentConcentrationMin;
            hdrMinO2.Header = room.strResidualOxygenMin;
            hdrNormAgent.Header = room.strAgentConcentrationNorm;
            hdrNormO2.Header = room.strResidualOxygenNorm;
            hdrMaxAgent.Header = room.strAgentConcentrationMax;
            hdrMaxO2.Header = room.strResidualOxygenMax;

            // Update on any tab page values
            lblMinTemp.Text = res.Str("Room temperature");
            valMinTemp.Text = qty.Umgebungstemp.ToString("0.##");
            lblUnitsMinTemp.Text = convertMetricImperialCAA.strDegrees;

            lblNormTemp.Text = res.Str("Normal temperature");
            valNormTemp.Text = plant.normalTemp.ToString("0.##");
            lblUnitsNormTemp.Text = convertMetricImperialCAA.strDegrees;

            lblMaxTemp.Text = res.Str("Maximum temperature");
            lblUnitsMaxTemp.Text = convertMetricImperialCAA.strDegrees;
            valMaxTemp.Text = MaxTemp.ToString();
        }
        private void Update_propertyChangedEvent(string tableName, string columnName, string newValue)
        {
            // Return while a file is loading
            if (bFileLoading || bInitial) return;

            if ((tableName == "Druckausgleich") && (columnName == "MaxTemp")) reloadDataGrid();
        }

        private void volumeChanged()
        {
            reloadDataGrid();
        }
        private void reloadDataGrid()
        {
            #if ResidualOxygen_ON

            spTemps.DataContext = this;
            room.allRoomsResidualOxygen();
            dgRoom.ItemsSource = room.dtResidualOxygen.DefaultView;

            // Colorize cells (this must happen after the Loading events have completed)
            System.Collections.Generic.List<int> hdrs = new System.Collections.Generic.List<int> { 5, 7, 9 };

            int iRow = 0;
            foreach (System.Data.DataRow dr in room.dtResidualOxygen.Rows)
            {
                foreach (int iCell in hdrs)
                {
                    double val = (double)dr[iCell];
                    if (val < 12) DataGridViewUtils.ColorCellByIndex(dgRoom, iRow, iCell - 3, Brushes.Black, Brushes.Yellow);
                    if (val < 10) DataGridViewUtils.ColorCellByIndex(dgRoom, iRow, iCell - 3, Brushes.White, Brushes.Red);
                }
                iRow += 1;
            }
            #endif
        }
        private void Room_roomViewChangedEvent()
        {
            reloadDataGrid();
        }
    }
}
