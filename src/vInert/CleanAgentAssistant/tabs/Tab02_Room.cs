/*
 * Drives the room page: it shows room temperature, default concentration, a design quantity factor
 * and the room's volume and agent totals from the shared table data, and hosts a room-volume
 * frame. The constructor and Page_Loaded localize, bind and refresh the totals. eventsOn attaches
 * handlers to data-layer events so that later changes rebind the controls or refresh the totals,
 * and Page_Unloaded detaches them. bindControls does nothing until a project file name exists, and
 * volumeChanged hides the totals while no project is open or the total volume is zero.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using ConvertMetricImperialCAA;
using BelsaVia;
using ZenbeRel;
using ControlLib;
using System.Text.RegularExpressions;
using CleanAgentAssistant.helpers;
using xDesignManagerData;
using DesignManagerData;

namespace CleanAgentAssistant.tabs {
    /// <summary>
    /// Interaction logic for Tab02.xaml
    /// </summary>
    public partial class Tab02_Room : Page {

        /// <summary>
        /// Built once and shared by every instance of the page.
        /// </summary>
        static Uri frameRoomVolume_;
        /// <summary>
        /// Name of the control that last received text input through NumericValidate.
        /// </summary>
        string lastColumnEdited = "";

        public Tab02_Room() {
            InitializeComponent();
            if (frameRoomVolume_ == null) {
                frameRoomVolume_ = new Uri("../frames/Frame02 RoomVolume.xaml", UriKind.Relative);
            }
            frameRoomVolume.Source = frameRoomVolume_;

            // Attached here so a project opened before the page first loads still triggers
            // binding; eventsOn later removes and re-adds it, so only one copy stays attached.
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            res.localizationEvent += localize;
            localize();
            bindControls();
            volumeChanged();
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial) {
            // Closing a project leaves the controls as they are; any other action rebinds
            // everything to the new datafile.
            if (action == "close") {
                return;
            }  else {
                eventsOn(); // The datafile changed, so the events need to be turned on.
                localize();
                bindControls();
            }
        }

        private void eventsOn() {
            // Detaching first means repeated calls from project changes and Page_Loaded never
            // attach a handler twice.
            eventsOff();
            Configuration.agentChangedEvent += SystemConfig_agentChangedEvent;
            RoomData.volumeChangedEvent += RoomData_volumeChangedEvent;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            Update.propertyChangedEvent += Update_propertyChangedEvent;
            table.qty.designConcentrationChanged += Qty_designConcentrationChanged;
            DesignManagerData.SelneRix.zoneChangedEvent += SelneRix_zoneChangedEvent;
            btnShowHide.Click += BtnShowHide_Click;
            btnNozzle.MouseUp += BtnNozzle_MouseUp;
            xDesignManagerData.importFromJson.importEventdEvent += ImportFromJson_importEventdEvent;
        }

        private void eventsOff() {
            Configuration.agentChangedEvent -= SystemConfig_agentChangedEvent;
            RoomData.volumeChangedEvent -= RoomData_volumeChangedEvent;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            Update.propertyChangedEvent -= Update_propertyChangedEvent;
            table.qty.designConcentrationChanged -= Qty_designConcentrationChanged;
            DesignManagerData.SelneRix.zoneChangedEvent -= SelneRix_zoneChangedEvent;
            btnShowHide.Click -= BtnShowHide_Click;
            btnNozzle.MouseUp -= BtnNozzle_MouseUp;
            xDesignManagerData.importFromJson.importEventdEvent -= ImportFromJson_importEventdEvent;
        }

        private void ImportFromJson_importEventdEvent(string action) {
            bindControls();
        }

        private void SelneRix_zoneChangedEvent(string action) {
            volumeChanged();
        }

        private void RoomData_volumeChangedEvent(long containerPartNumber = 0, long containerQty = 0) {
            volumeChanged();
        }

        private void Update_propertyChangedEvent(string tableName, string columnName, string newValue) {
            bindControls();
        }

        private void BtnNozzle_MouseUp(object sender, MouseButtonEventArgs e) {
            xWizard.xWizardFrame.goToPage(xWizard.xWizardFrame.eWizardPage.Page15_ConfigDesignConcentration);
        }

        private void BtnShowHide_Click(object sender, EventArgs e) {
            // The setting is stored as an integer flag, 1 for hide and 0 for show; localize reads
            // it back by comparing with 1.
            table.config.hideEmptySpaces = (btnShowHide.Selected) ? 1 : 0;
        }

        private void Qty_designConcentrationChanged() {
            // Detaching while rebinding means a designConcentrationChanged raised during
            // bindControls is not handled again recursively; the handler is re-attached
            // afterwards.
            table.qty.designConcentrationChanged -= Qty_designConcentrationChanged;
            bindControls();
            table.qty.designConcentrationChanged += Qty_designConcentrationChanged;
        }

        private void ConfigData_configChangedEvent(string actionName, long id) {
            localize();
            bindControls();
            volumeChanged();
        }

        private void SystemConfig_agentChangedEvent(long agent) {
            bindControls();
        }

#region **** EVENTS ****

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            eventsOn();
            // Removing before adding keeps a single subscription, since the constructor already
            // attached localize.
            res.localizationEvent -= localize;
            res.localizationEvent += localize;
            localize();
            // The page heard no change while it was unloaded.
            bindControls();
            volumeChanged();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e) {
            // This also drops the project-change handler, so an unloaded page ignores project
            // changes until it loads again.
            eventsOff();
            res.localizationEvent -= localize;
        }

#endregion

#region **** METHODS ****

        public void localize(string name = "") {
            lblRoomTemp.Text = res.Str("Room Temperature");
            lblConcentration.Text = res.Str("Default Concentration");
            lblRoomTempUnits.Text = convertMetricImperialCAA.strDegrees;
            lblShowHide.Text = res.Str("Hide spaces with no volume");
            // table.config may be null before a project is loaded, so the toggle is only synced
            // once it exists.
            if (table.config != null) {
                btnShowHide.Selected = (table.config.hideEmptySpaces == 1);
            }
            
            grpRoom.Header = res.Str("Room Volume");
            btnNozzle.ToolTip = res.Str("Change nozzle or fire class");
            btnNozzle.ImageSource = res.imageSource("RenameIcon");
            btnNozzle.ImageSourceHover = res.imageSource("RenameH");
            lblfudge.Text = res.Str("Design quantity factor");

            volumeChanged();
        }

        private void bindControls() {
            if (fileManager.prjFileName == null) {
                return; // There is no datafile so no data to bind.
            }

            // Called before MinTemp and MaxTemp are read for the tooltip.
            table.systemConfig.setTemperature();

            // For example, MinTemp 0 and MaxTemp 50 give "Min: 0 to Max: 50"; imperial units add a
            // second line about rounding.
            string strToolTip = "Min: " + table.systemConfig.MinTemp.ToString() + " to Max: " + table.systemConfig.MaxTemp.ToString();
            if (convertMetricImperialCAA.isImperial) {
                strToolTip += System.Environment.NewLine;
                strToolTip += res.Str("Temperatures are stored in celsius, so some temperatures are rounded to the nearest fahrenheit temperature.");
            }
            lblRoomTemp.ToolTip = numRoomTemp.ToolTip = strToolTip;

            numRoomTemp.DataContext = table.qty;
            numRoomTemp.Text = table.qty.Umgebungstemp.ToString();

            // The range comes from the system configuration; with an increment of 0.1 and one
            // decimal place, a value steps from 34.0 to 34.1.
            numConcentration.MinValue = table.systemConfig.MinConcentration;
            numConcentration.MaxValue = table.systemConfig.MaxConcentration;
            numConcentration.Increment = 0.1;
            numConcentration.DecimalPlaces = 1;
            numConcentration.ToolTip = string.Format(res.Str("Min: {0} to Max: {1}"), numConcentration.MinValue.ToString(), numConcentration.MaxValue.ToString());
            bind.toControl(numConcentration, table.qty, "Konzentration");

            // Clearing first makes WPF refresh the bindings even when table.plant is the same
            // object as before, since assigning an identical DataContext raises no change.
            valfudge.DataContext = null;
            valfudge.DataContext = table.plant;
        }


        /// <summary>
        /// Blocks a decimal point when the box already holds one, and blocks any other input
        /// containing a non-digit: typing "5" or a first "." gets through, while "-" or a second
        /// "." does not.
        /// </summary>
        private void NumericValidate(object sender, TextCompositionEventArgs e) {
            if (e.Text == ".") {
                e.Handled = ((TextBox)e.Source).Text.Contains(".");
            } else {
                var regex = new Regex("[^0-9]+");
                e.Handled = regex.IsMatch(e.Text);
            }
            lastColumnEdited = ((Control)sender).Name;
        }

        private void volumeChanged() {
            // With no open project or a zero total there is nothing to report, so the four result
            // elements are collapsed instead of showing zeros.
            if (fileManager.isNotOpened || table.room.TotalVolume == 0) {
                lblTotalVolume.Visibility = lblTotalAgent.Visibility = stkFudge.Visibility = lblQSpecAgent.Visibility = Visibility.Collapsed;
                return;
            }
            lblTotalVolume.Visibility = lblTotalAgent.Visibility = stkFudge.Visibility = lblQSpecAgent.Visibility = Visibility.Visible;
            // Groups thousands and keeps two decimals: 1234.5 shows as "1,234.50", and values
            // below one lose the leading zero, so 0.5 gives ".50".
            lblTotalVolume.Text = table.room.TotalVolumeStr + " " + table.room.TotalVolume.ToString("###,###.00");
            // Up to four decimals with trailing zeros dropped; the trailing space in the format
            // separates the number from the pound unit, so 12.5 reads "12.5 " before strLb.
            lblTotalAgent.Text = table.room.TotalAgentQtyStr + " " + table.room.TotalAgentQty.ToString("####.#### ") + convertMetricImperialCAA.strLb;
            lblQSpecAgent.Text = table.room.TotalQSpecAgentStr + " " + table.room.TotalQSpec.ToString("####.#### ") + convertMetricImperialCAA.strLb;
        
        }
        #endregion // METHODS
    }
}
