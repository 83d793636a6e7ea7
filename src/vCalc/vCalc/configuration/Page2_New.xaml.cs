/*
 * Edits the defaults for new projects: display units, components market, calculation iterations
 * and kPa display. bindControls fills the unit and market lists and the iteration box from
 * configHA before eventsOn attaches the handlers. A unit change saves the mass system and, with a
 * project open, switches metric/imperial conversion and reapplies the culture. A market change
 * asks for confirmation and, if approved, tracks and saves the change, then closes the main window
 * on desktop and the configuration window in either case. Iterations are saved when the number box
 * loses focus.
 */
using configHA = configNameSpace.configHA;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace vCalc.configuration
{
    /// <summary>
    /// Interaction logic for Page2 New.xaml
    /// </summary>
    public partial class Page2_New : Page
    {
        /// <summary>
        /// Maps the display name to the massSystem code; 2 is metric, the only code that shows the
        /// kPa toggle.
        /// </summary>
        public Dictionary<String, int> dUnits = new Dictionary<String, int>() { { "Metric", 2 }, { "US Imperial", 1 } };

        public Page2_New()
        {
            InitializeComponent();
            bindControls();
            eventsOn();
        }
        private void eventsOn()
        {
            numCalc.LostFocus += NumCalc_LostFocus;
            cbxUnits.SelectionChanged += CbxUnits_SelectionChanged;
            cbxMarket.SelectionChanged += CbxMarket_SelectionChanged;
            btnKpa.Click += BtnKpa_Click;
        }
        private void NumCalc_LostFocus(object sender, RoutedEventArgs e)
        {
            setCalcIterations();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Writes the value to the open project, if there is one, and always to the saved default.
        /// </summary>
        private void setCalcIterations()
        {
            if (vCalcData.table.projectInformation != null)
            {
                vCalcData.table.projectInformation.CalculationIterations = (int)numCalc.Value;
            }
            configHA.calculationIterations = (int)numCalc.Value;
        }
        public void localize()
        {
            lblMarket.Text = ZenbeRel.res.Str("Components market");
            lblUnits.Text = ZenbeRel.res.Str("Display unit of measure");
            lblCalc.Text = ZenbeRel.res.Str("Default calculation iterations");
            lblKpa.Text = ZenbeRel.res.Str("Show pressure as kPa");
            // The kPa toggle is refreshed from configCommon and shown only when massSystem is 2.
            btnKpa.Selected = configNameSpace.configCommon.ShowKPA == 1;
            btnKpa.Visibility = lblKpa.Visibility = configHA.massSystem == 2 ? Visibility.Visible : Visibility.Collapsed;
        }
        private void BtnKpa_Click(object sender, EventArgs e)
        {
            // Stored as 1 or 0, then unit listeners are notified so shown pressures can follow.
            configNameSpace.configCommon.ShowKPA = btnKpa.Selected ? 1 : 0;
            BelsaVia.ConvertMetricImperial.sendEvent();

        }
        private void CbxMarket_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selecting the market already in use returns here without prompting; this includes
            // the reverts done on Cancel below, which fire this handler again.
            if ((int)cbxMarket.SelectedValue == configHA.MarketComponentDb)
            {
                return;
            }
            var dr = BelsaVia.MsgBox.Show(ZenbeRel.res.Str("You are about to change the components that are used. Are you sure you want to proceed?"), System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Asterisk);
            if (dr == System.Windows.Forms.DialogResult.Cancel)
            {
                cbxMarket.SelectedValue = configHA.MarketComponentDb; 
                return;
            }
            // On desktop a second prompt warns that the application will close; otherwise the
            // prompt says a restart is needed.
            if (DalsaVia.appInfo.isDesktop)
            {
                dr = BelsaVia.MsgBox.Show(ZenbeRel.res.Str("vCalc will now close. Do you want to proceed?"), System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Asterisk);
                if (dr == System.Windows.Forms.DialogResult.Cancel)
                {
                    cbxMarket.SelectedValue = configHA.MarketComponentDb;
                    return;
                }
                // The "old to new" market names are read from dMarketComponentName before
                // MarketComponentDb is overwritten.
                new BelsaVia.Network.Tracking(configNameSpace.configHA.TID, "D", "Market", configHA.dMarketComponentName[configHA.MarketComponentDb] + " to " + configHA.dMarketComponentName[(int)cbxMarket.SelectedValue], DalsaVia.appInfo.rt.getProjectPath());
                configHA.MarketComponentDb = (int)cbxMarket.SelectedValue;
                DalsaVia.appInfo.mainWindow.Close();
            }
            else
            {
                dr = BelsaVia.MsgBox.Show(ZenbeRel.res.Str("You will need to restart Revit (so the changes to market can be applied). Do you want to proceed?"), System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Asterisk);
                if (dr == System.Windows.Forms.DialogResult.Cancel)
                {
                    cbxMarket.SelectedValue = configHA.MarketComponentDb;
                    return;
                }
                new BelsaVia.Network.Tracking(configNameSpace.configHA.TID, "R", "Market", configHA.dMarketComponentName[configHA.MarketComponentDb] + " to " + configHA.dMarketComponentName[(int)cbxMarket.SelectedValue], DalsaVia.appInfo.rt.getProjectPath());
                configHA.MarketComponentDb = (int)cbxMarket.SelectedValue;
            }
            // After either approved path the configuration window is also closed.
            helpers.MenuBar.configWindow.Close();
        }
        private void CbxUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // localize runs first, so the kPa row follows the new system even with no project
            // open; conversion is imperial unless massSystem is 2.
            configHA.massSystem = (int)cbxUnits.SelectedValue;
            localize();
            if (vCalc.helpers.fileManager.prjFileName == null)
            {
                return;
            }
            BelsaVia.ConvertMetricImperial.setImperialMetric(configHA.massSystem != 2, true);
            ZenbeRel.res.setCulture(ZenbeRel.res.getCulture(), true);
            localize();
        }
        private void bindControls()
        {
            cbxUnits.ItemsSource = dUnits;
            cbxUnits.DisplayMemberPath = "Key";
            cbxUnits.SelectedValuePath = "Value";
            cbxUnits.SelectedValue = configHA.massSystem;

            cbxMarket.ItemsSource = configHA.dMarketComponent;
            cbxMarket.DisplayMemberPath = "Key";
            cbxMarket.SelectedValuePath = "Value";
            cbxMarket.SelectedValue = configHA.MarketComponentDb;
            // Iterations are limited to 500 through 20000 in steps of 10, and the stored value is
            // assigned only after those bounds are set.
            numCalc.MinValue = 500;
            numCalc.MaxValue = 20000;
            numCalc.Increment = 10;
            numCalc.Value = configHA.calculationIterations;
        }
    }
}
