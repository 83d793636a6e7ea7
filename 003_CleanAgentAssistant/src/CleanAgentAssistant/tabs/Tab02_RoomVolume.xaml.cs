/*
 * Shows the room temperature, the default concentration, a design quantity factor and the total
 * volume and agent quantities of the open project, and also defines a range rule for a value
 * between .95 and 1. The constructor loads the embedded frame, subscribes to project and
 * localization changes, and then fills the text, bindings and totals. On Loaded, and after any
 * project change other than close, eventsOn attaches the data-model handlers. Three refresh paths
 * share the work: localize resets the texts and then refreshes the totals, bindControls points the
 * inputs at the current project tables, and volumeChanged writes or hides the totals.
 */
namespace CleanAgentAssistant.tabs
{
    /// <summary>
    /// Interaction logic for Tab02 RoomVolume.xaml
    /// </summary>
    public partial class Tab02_Room : System.Windows.Controls.Page
    {
        private string lastColumnEdited = "";
        /// <summary>
        /// Static, so the frame URI is built once and shared by every instance of the page.
        /// </summary>
        static private System.Uri frameRoomVolume_;
        public Tab02_Room()
        {
            this.InitializeComponent();
            if (frameRoomVolume_ == null)
                frameRoomVolume_ = new System.Uri("../frames/Frame02 RoomVolume.xaml", System.UriKind.Relative);
            frameRoomVolume.Source = frameRoomVolume_;
            // This direct subscription is balanced by eventsOn, which removes one copy before
            // adding one, so only one subscription remains.
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;

            ZenbeRel.res.localizationEvent += localize;
            localize();
            bindControls();
            volumeChanged();
        }

        /// <summary>
        /// A close is ignored. Any other action re-attaches handlers and rebinds to whatever tables
        /// are current.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close")
                return;
            eventsOn();

            localize();
            bindControls();
        }

        private void eventsOn()
        {
            // Removing first makes repeated calls safe, because in C# removing a handler that is
            // not attached does nothing. Without it, each Loaded or project change would stack
            // another copy of every handler.
            eventsOff();

            xDesignManagerData.Configuration.agentChangedEvent += SystemConfig_agentChangedEvent;
            xDesignManagerData.RoomData.volumeChangedEvent += RoomData_volumeChangedEvent;
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            xDesignManagerData.ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            xDesignManagerData.Update.propertyChangedEvent += Update_propertyChangedEvent;
            xDesignManagerData.table.qty.designConcentrationChanged += Qty_designConcentrationChanged;
            DesignManagerData.SelneRix.zoneChangedEvent += SelneRix_zoneChangedEvent;
            this.btnShowHide.Click += this.BtnShowHide_Click;
            this.btnNozzle.MouseUp += this.BtnNozzle_MouseUp;
            xDesignManagerData.importFromJson.importEventdEvent += this.ImportFromJson_importEventdEvent;
        }

        private void eventsOff()
        {
            xDesignManagerData.Configuration.agentChangedEvent -= SystemConfig_agentChangedEvent;
            xDesignManagerData.RoomData.volumeChangedEvent -= RoomData_volumeChangedEvent;
            helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            xDesignManagerData.ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            xDesignManagerData.Update.propertyChangedEvent -= Update_propertyChangedEvent;
            xDesignManagerData.table.qty.designConcentrationChanged -= Qty_designConcentrationChanged;
            DesignManagerData.SelneRix.zoneChangedEvent -= SelneRix_zoneChangedEvent;
            this.btnShowHide.Click -= this.BtnShowHide_Click;
            this.btnNozzle.MouseUp -= this.BtnNozzle_MouseUp;
            xDesignManagerData.importFromJson.importEventdEvent -= this.ImportFromJson_importEventdEvent;
        }

        private void ImportFromJson_importEventdEvent(string action)
        {
            this.bindControls();
        }

        private void SelneRix_zoneChangedEvent(string action)
        {
            this.volumeChanged();
        }

        private void RoomData_volumeChangedEvent(long containerPartNumber = 0, long containerQty = 0)
        {
            this.volumeChanged();
        }

        private void Update_propertyChangedEvent(string tableName, string columnName, string newValue)
        {
            bindControls();
        }

        private void BtnNozzle_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            xWizard.xWizardFrame.goToPage(xWizard.xWizardFrame.eWizardPage.Page15_ConfigDesignConcentration, false, null, true);
        }

        private void BtnShowHide_Click(object sender, System.EventArgs e)
        {
            // Only a Selected value of true stores 1, and anything else stores 0.
            xDesignManagerData.table.config.hideEmptySpaces = this.btnShowHide.Selected == true ? 1 : 0;
        }

        private void Qty_designConcentrationChanged()
        {
            // The handler is detached while rebinding, so a concentration change raised during
            // bindControls does not re-enter it.
            xDesignManagerData.table.qty.designConcentrationChanged -= Qty_designConcentrationChanged;
            bindControls();
            xDesignManagerData.table.qty.designConcentrationChanged += Qty_designConcentrationChanged;
        }

        /// <summary>
        /// A configuration change can affect labels, limits and totals, so all three refresh paths
        /// run.
        /// </summary>
        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            this.localize();
            this.bindControls();
            this.volumeChanged();
        }

        private void SystemConfig_agentChangedEvent(long agent)
        {
            this.bindControls();
        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.eventsOn();
            this.localize();
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        public void localize(string name = "")
        {
            this.lblRoomTemp.Text = ZenbeRel.res.Str("Room Temperature");
            this.lblConcentration.Text = ZenbeRel.res.Str("Default Concentration");
            this.lblRoomTempUnits.Text = ConvertMetricImperialCAA.convertMetricImperialCAA.strDegrees;
            this.lblShowHide.Text = ZenbeRel.res.Str("Hide spaces with no volume");
            // Before a project is loaded the config table can be null, and the toggle is then left
            // as it is.
            if (xDesignManagerData.table.config != null)
                this.btnShowHide.Selected = xDesignManagerData.table.config.hideEmptySpaces == 1 ? true : false;
            this.grpRoom.Header = ZenbeRel.res.Str("Room Volume");

            this.btnNozzle.ToolTip = ZenbeRel.res.Str("Change nozzle or fire class");
            this.btnNozzle.ImageSource = ZenbeRel.res.imageSource("RenameIcon");
            this.btnNozzle.ImageSourceHover = ZenbeRel.res.imageSource("RenameH");

            this.lblfudge.Text = ZenbeRel.res.Str("Design quantity factor");
            // The totals are rebuilt last, so their labels appear alongside the refreshed texts.
            this.volumeChanged();
        }

        private void bindControls()
        {
            // Without a project file name there are no tables to bind, so every input is left
            // untouched.
            if (helpers.fileManager.prjFileName == null)
                return;

            // setTemperature runs before MinTemp and MaxTemp are read into the tooltip text.
            xDesignManagerData.table.systemConfig.setTemperature();
            string temperatures = "Min: " + xDesignManagerData.table.systemConfig.MinTemp.ToString() + " to Max: " + xDesignManagerData.table.systemConfig.MaxTemp.ToString();
            if (ConvertMetricImperialCAA.convertMetricImperialCAA.isImperial)
            {
                temperatures += System.Environment.NewLine + ZenbeRel.res.Str("Temperatures are stored in celsius, so some temperatures are rounded to the nearest fahrenheit temperature.");
            }
            // The chained assignment gives the label and the input the same range tooltip.
            this.lblRoomTemp.ToolTip = this.numRoomTemp.ToolTip = temperatures;
            this.numRoomTemp.DataContext = xDesignManagerData.table.qty;
            this.numRoomTemp.Text = xDesignManagerData.table.qty.Umgebungstemp.ToString();

            // The limits come from the system configuration, and the input steps by 0.1 with one
            // decimal place, so it moves from 40.0 to 40.1.
            this.numConcentration.MinValue = xDesignManagerData.table.systemConfig.MinConcentration;
            this.numConcentration.MaxValue = xDesignManagerData.table.systemConfig.MaxConcentration;
            this.numConcentration.Increment = 0.1;
            this.numConcentration.DecimalPlaces = 1;
            this.numConcentration.ToolTip = string.Format(ZenbeRel.res.Str("Min: {0} to Max: {1}"), this.numConcentration.MinValue.ToString(), this.numConcentration.MaxValue.ToString());
            // The tooltip is built from the limits just set, so the text always matches the range
            // the input enforces.
            helpers.bind.toControl(this.numConcentration, xDesignManagerData.table.qty, "Konzentration");

            // Clearing the context first forces the bindings to refresh even when the same plant
            // object is assigned again, because WPF does not signal a change when a dependency
            // property receives an equal value.
            this.valfudge.DataContext = null;
            this.valfudge.DataContext = xDesignManagerData.table.plant;
        }

        /// <summary>
        /// Filters typed text. A "." passes only if the box has none yet, and any other input
        /// passes only if it is all digits, so "5" passes while "-" and a second "." are rejected.
        /// The sender's name is recorded even when the input is rejected.
        /// </summary>
        private void NumericValidate(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (e.Text == ".")
                e.Handled = ((System.Windows.Controls.TextBox)e.Source).Text.Contains(".");
            else
                e.Handled = new System.Text.RegularExpressions.Regex("[^0-9]+").IsMatch(e.Text);

            this.lastColumnEdited = ((System.Windows.FrameworkElement)sender).Name;
        }

        private void volumeChanged()
        {
            // Hidden keeps the layout space, so the surrounding controls do not shift when the
            // totals appear or vanish.
            if (helpers.fileManager.isNotOpened || xDesignManagerData.table.room.TotalVolume == 0)
            {
                this.lblTotalVolume.Visibility = this.lblTotalAgent.Visibility = this.stkFudge.Visibility = this.lblQSpecAgent.Visibility = System.Windows.Visibility.Hidden;
                return;
            }
            else
            {
                this.lblTotalVolume.Visibility = this.lblTotalAgent.Visibility = this.stkFudge.Visibility = this.lblQSpecAgent.Visibility = System.Windows.Visibility.Visible;
            }
            // The "###,###.00" format groups thousands and always shows two decimals, so 1234.5
            // becomes "1,234.50" and 0.5 becomes ".50".
            this.lblTotalVolume.Text = xDesignManagerData.table.room.TotalVolumeStr + " " + xDesignManagerData.table.room.TotalVolume.ToString("###,###.00");
            // The trailing space inside the format string separates the number from the unit, so
            // 12.5 becomes "12.5 " followed by the unit text.
            this.lblTotalAgent.Text = xDesignManagerData.table.room.TotalAgentQtyStr + " " + xDesignManagerData.table.room.TotalAgentQty.ToString("####.#### ") + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb;
            this.lblQSpecAgent.Text = xDesignManagerData.table.room.TotalQSpecAgentStr + " " + xDesignManagerData.table.room.TotalQSpec.ToString("####.#### ") + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb;
        }
    }

    public class qSpecValidationRule : System.Windows.Controls.ValidationRule
    {
        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            double v;
            // If parsing fails, v stays 0, which falls below the range and is rejected.
            double.TryParse((string)value, out v);
            // Values from .95 to 1 inclusive pass, so 0.949 and 1.01 fail.
            if (v > 1 || v < .95)
            {
                string msg = ZenbeRel.res.Str("Value must be between .95 and 1");
                // The message box appears on every failed validation, in addition to the failed
                // result returned to the binding.
                BelsaVia.MsgBox.Show(msg, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return new System.Windows.Controls.ValidationResult(false, msg);
            }
            return System.Windows.Controls.ValidationResult.ValidResult;
        }
    }
}
