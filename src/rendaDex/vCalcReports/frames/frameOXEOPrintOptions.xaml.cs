/*
 * Page where the user sets bill-of-materials options and picks screenshots for a printed report.
 * Switches and dropdowns write into table.velriRix as soon as they change, while the zone and door
 * sign boxes are copied only by CommitValues when the page unloads. Page_Loaded reads the flask
 * and residual oxygen, presets the safety kit and lockout valve from the low-oxygen result, then
 * localizes and binds controls before wiring handlers. localize sets texts, re-syncs switches from
 * stored values and rebuilds the screenshot checkboxes, whose clicks save the print selection per
 * row.
 */
namespace vCalcReports.frames {
    using System.Collections.Generic;
    using System.Windows;
    using System;
    using ControlLib;
    using ElvoLix;
    using ZenbeRel;
    using System.Windows.Controls;
    /// <summary>
    /// Interaction logic for frameOXEOPrintOptions.xaml
    /// </summary>
    public partial class frameOXEOPrintOptions : Page {
        /// <summary>
        /// Maps each localized rack label to the NoRack value it stores: 0 for brackets only, 1 for
        /// rack and mounting kits.
        /// </summary>
        public Dictionary<string, Int64> dRack = new Dictionary<string, Int64> {
            { res.Str("Include only brackets"), 0 },
            { res.Str("Include rack & mounting kits"), 1 }
        };
        public frameOXEOPrintOptions() {
            InitializeComponent();
        }

        private void eventsOn() {
            // Removing first keeps handlers from being attached twice if eventsOn runs again;
            // removing a handler that is not attached does nothing.
            eventsOff();
            cmbLockOut.SelectionChanged += CmbLockOut_SelectionChanged;
            btnManualRelease.Click += BtnManualRelease_Click;
            btnSafetyKit.Click += BtnSafetyKit_Click;
            btnCanada.Click += BtnCanada_Click;
            btnReserve.Click += BtnReserve_Click;
            cmbRackType.SelectionChanged += CmbRackType_SelectionChanged;
            btnRefillAdapter.Click += BtnRefillAdapter_Click;
            // localize is also subscribed to language changes, so texts and switch states refresh
            // while the page is shown.
            res.localizationEvent += localize;
        }

        private void eventsOff() {
            cmbLockOut.SelectionChanged -= CmbLockOut_SelectionChanged;
            btnManualRelease.Click -= BtnManualRelease_Click;
            btnSafetyKit.Click -= BtnSafetyKit_Click;
            btnCanada.Click -= BtnCanada_Click;
            btnReserve.Click -= BtnReserve_Click;
            cmbRackType.SelectionChanged -= CmbRackType_SelectionChanged;
            btnRefillAdapter.Click -= BtnRefillAdapter_Click;
            res.localizationEvent -= localize;
        }

        private void BtnRefillAdapter_Click(object sender, EventArgs e) {
            table.velriRix.IncludeRefillAdapter = btnRefillAdapter.Selected ? 1 : 0;
        }

        private void CmbLockOut_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            table.velriRix.BOMLockOutValve = (int)(velriRix.eLockout)cmbLockOut.SelectedValue;
        }

        /// <summary>
        /// Refreshes the Lock Out Valve dropdown to reflect correct state,
        /// based on whether the Safety Kit is selected.
        /// </summary>
        private void applyLockOutValveState() {
            // With the safety kit on, an unset lockout (0) becomes pilot line lockout (1); any
            // other lockout choice is kept, and turning the kit off changes nothing.
            if (table.velriRix.BOMSafetyKit == 1) {
                if ((int)table.velriRix.BOMLockOutValve == 0) {
                    cmbLockOut.SelectedValue = velriRix.eLockout.ePilotLineLockout;
                    table.velriRix.BOMLockOutValve = 1; // ePilotLineLockout
                }
            }
        }

        private void BtnManualRelease_Click(object sender, EventArgs e) {
            table.velriRix.BOMManualRelease = btnManualRelease.Selected ? 1 : 0;
            // localize re-reads every stored flag into its switch and recomputes visibility after
            // each change.
            localize();
        }

        private void BtnSafetyKit_Click(object sender, EventArgs e) {
            table.velriRix.BOMSafetyKit = btnSafetyKit.Selected ? 1 : 0;
            applyLockOutValveState();
            localize();
        }

        private void BtnCanada_Click(object sender, EventArgs e) {
            table.velriRix.BOMCanadaTanks = btnCanada.Selected ? 1 : 0;
            localize();
        }

        private void BtnReserve_Click(object sender, EventArgs e) {
            table.velriRix.BOMReserve = btnReserve.Selected ? 1 : 0;
            localize();
        }

        private void CmbRackType_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (cmbRackType.SelectedValue != null) {
                // SelectedValue is the Int64 value of a dRack entry, so it unboxes directly; a
                // null selection leaves NoRack as it was.
                table.velriRix.NoRack = (Int64)cmbRackType.SelectedValue;
            }
        }

        private void bindControls() {
            // Without a project or plant row the controls keep their previous settings.
            if (table.project.row == null) {
                return;
            }
            if (table.plant.row == null) {
                return;
            }

            // Zones
            numZones.MinValue = 1;
            // Zones are whole numbers from 1 to 9, though localize always hides this box at its
            // end.
            numZones.MaxValue = 9;
            numZones.Increment = 1;
            numZones.DecimalPlaces = 0;
            numZones.UnitsWidth = 0;
            numZones.Value = table.velriRix.BomZones;

            // BOM Door signs
            numDoorEng.MinValue = 0;
            // Each language's door sign count is a whole number from 0 to 99.
            numDoorEng.MaxValue = 99;
            numDoorEng.Increment = 1;
            numDoorEng.DecimalPlaces = 0;
            numDoorEng.UnitsWidth = 0;
            numDoorEng.Value = table.velriRix.SignsEng;

            numDoorFra.MinValue = 0;
            numDoorFra.MaxValue = 99;
            numDoorFra.Increment = 1;
            numDoorFra.DecimalPlaces = 0;
            numDoorFra.UnitsWidth = 0;
            numDoorFra.Value = table.velriRix.SignsFra;

            numDoorEsp.MinValue = 0;
            numDoorEsp.MaxValue = 99;
            numDoorEsp.Increment = 1;
            numDoorEsp.DecimalPlaces = 0;
            numDoorEsp.UnitsWidth = 0;
            numDoorEsp.Value = table.velriRix.SignsEsp;

            cmbRackType.ItemsSource = dRack;
            cmbRackType.DisplayMemberPath = "Key";
            cmbRackType.SelectedValuePath = "Value";
            // Selection matches NoRack against the dictionary values, so only 0 or 1 shows an
            // item.
            cmbRackType.SelectedValue = table.velriRix.NoRack;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            // Read the program flask - required to ensure status and capacity match which value from BOM are included.
            table.flask.readFlask(table.plant.FlaschenArtikelnummer);
            table.room.allRoomsResidualOxygen();

            cmbLockOut.ItemsSource = velriRix.dLockout;
            // The computed low-oxygen result overwrites both SafetyKitRequired and the switch, so
            // any stored safety kit choice is replaced on every load.
            btnSafetyKit.Selected = table.velriRix.SafetyKitRequired = Calculations.ResidualConcentration.bLowOxygen;
            table.velriRix.BOMSafetyKit = btnSafetyKit.Selected ? 1 : 0;
            // The low-oxygen default runs before the safety kit rule: low oxygen forces pilot line
            // lockout, otherwise the stored lockout is shown, and the kit rule then fills an unset
            // value.
            applyResidualOxygenLockoutDefault();
            applyLockOutValveState();
            localize();
            bindControls();
            // Handlers are attached only after setup, so the selections made above are not written
            // back through them.
            eventsOn();
            // Runs again with handlers attached, so any selection change it makes also passes
            // through the lockout handler.
            applyLockOutValveState();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e) {
            // The numeric boxes are committed before handlers are removed; switches were already
            // stored as they changed.
            CommitValues();
            eventsOff();
        }

        /// <summary>
        /// Stores BOM values into the database.
        /// </summary>
        public void CommitValues() {
            if (table.project.row == null) {
                return;
            }
            // BOM zones and doors
            table.velriRix.BomZones = (Int64)numZones.Value;
            table.velriRix.SignsEng = (Int64)numDoorEng.Value;
            table.velriRix.SignsFra = (Int64)numDoorFra.Value;
            table.velriRix.SignsEsp = (Int64)numDoorEsp.Value;

            // BOM options
            // switch items are modified through their event handlers. They already reflect any changes.
        }

        public void localize(string name = "") {
            // With no project file open nothing is localized, so switches are not re-synced and
            // screenshots are not read.
            if (String.IsNullOrEmpty(vCalc.helpers.fileManager.prjFileName)) {
                return;
            }

            grpBOM.Header = res.Str("BOM options");
            btnManualRelease.Selected = table.velriRix.BOMManualRelease == 1;
            btnRefillAdapter.Selected = table.velriRix.IncludeRefillAdapter == 1;
            // A single flask hides the lockout selector and stores manual release as 0.
            if (table.plant.FlaschenAnzahl == 1) {
                lblLockOutValve.Visibility = cmbLockOut.Visibility = Visibility.Collapsed;
                table.velriRix.BOMManualRelease = 0;
            } else {
                lblLockOutValve.Visibility = cmbLockOut.Visibility = Visibility.Visible;
            }
            btnSafetyKit.Selected = table.velriRix.BOMSafetyKit == 1;
            btnCanada.Selected = table.velriRix.BOMCanadaTanks == 1;
            btnReserve.Selected = table.velriRix.BOMReserve == 1;
            applyLockOutValveState();

            lblManualRelase.Text = res.Str("Mechanical Release");
            lblManualRelase.ToolTip = btnManualRelease.ToolTip = res.Str("Add a mechanical release for testing.");
            lblLockOutValve.Text = res.Str("Monitored Blocking Valve Assembly");
            lblLockOutValve.ToolTip = cmbLockOut.ToolTip = res.Str("default is Pilot Line Lockout, with Manual Valve as a second. Safety kit defaults to Pilot Line Lockout ");
            lblCanada.Text = res.Str("Use Canadian tank numbers");
            lblZones.Text = res.Str("Number of Zones");
            lblZones.ToolTip = numZones.ToolTip = "Min: " + numZones.MinValue + " to Max: " + numZones.MaxValue + " This determines the quantity for selector valves, pressure reducers etc.";
            lblDoorEng.Text = res.Str("Warning signs in English");
            lblDoorFra.Text = res.Str("Warning signs in French");
            lblDoorEsp.Text = res.Str("Warning signs in Spanish");
            lblRackType.Text = res.Str("Racking and bracket configuration");
            // When oxygen is low the label appends the concentration with two decimals and group
            // separators, so 20.5 shows as 20.50 in an English culture.
            lblSafetyKit.Text = res.Str("Safety Kit") + (
                Calculations.ResidualConcentration.bLowOxygen
                ? " ( Residual Oxygen " + Calculations.ResidualConcentration.Concentration.ToString("N2") + " )"
                : ""
            );
            lblSafetyKit.ToolTip = btnSafetyKit.ToolTip = res.Str("Contains pneumatic time date , pneumatic horn, regulator, adapters, and fittings to connect to pilot cylinder. Add monitored blocking device and pilot cylinder");
            lblReserve.Text = "Fully connected reserve";

            // Viking screenshots.
            grpImg.Header = res.Str("Select images");
            // All six fixed checkboxes are hidden first, then each screenshot row fills and shows
            // the next one in order, so the loop expects at most six rows.
            List<CheckBox> cbx = new List<CheckBox> {
                cbxImage1,
                cbxImage2,
                cbxImage3,
                cbxImage4,
                cbxImage5,
                cbxImage6
            };
            int i = 0;
            cbx.ForEach(x => {
                x.Visibility = Visibility.Collapsed;
            });
            table.vikingScreenshots.read();
            if (table.vikingScreenshots.dt != null && table.vikingScreenshots.dt.Rows.Count > 0) {
                foreach (System.Data.DataRow dr in table.vikingScreenshots.dt.Rows) {
                    cbx[i].Content = cbx[i].ToolTip = res.Str((string)dr["name"]);
                    cbx[i].Visibility = Visibility.Visible;
                    cbx[i].IsChecked = (Int64)dr["selected_for_print"] == 1;
                    // The row id is kept as a string in Tag; cbxImage_Click reads it back to save
                    // this row's print selection.
                    cbx[i].Tag = ((Int64)dr["id"]).ToString();
                    i++;
                }
                lblImage.Visibility = Visibility.Collapsed;
            } else {
                lblImage.Text = res.Str("No screenshot images");
                lblImage.Visibility = Visibility.Visible;
            }
            // The zone controls end up hidden on every run that gets past the project file check.
            lblZones.Visibility = numZones.Visibility = Visibility.Collapsed;
        }

        private void cbxImage_Click(object sender, RoutedEventArgs e) {
            string id = (string)((CheckBox)sender).Tag;
            var check = ((CheckBox)sender).IsChecked;

            table.vikingScreenshots.set(id, check);
        }

        private void applyResidualOxygenLockoutDefault() {
            // Low oxygen forces pilot line lockout (1) in storage and in the dropdown regardless
            // of the stored choice; otherwise the stored number is cast back to the enum to select
            // the matching item.
            if (Calculations.ResidualConcentration.bLowOxygen) {
                table.velriRix.BOMLockOutValve = 1; // ePilotLineLockout
                cmbLockOut.SelectedValue = velriRix.eLockout.ePilotLineLockout;
                return;
            }

            cmbLockOut.SelectedValue = (velriRix.eLockout)(int)table.velriRix.BOMLockOutValve;
        }
    }
}
