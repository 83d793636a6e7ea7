/*
 * Backs a page of new-project defaults: unit system, component market, calculation iterations and
 * whether metric pressure shows as kPa, read from and written to configNameSpace settings.
 * bindControls fills the controls before eventsOn attaches the handlers, so the initial selections
 * trigger nothing. Changing units stores massSystem and relocalizes, which shows the kPa toggle
 * only for metric. With a project open it also switches unit conversion and refreshes the culture.
 * Changing market asks for confirmation, logs the change through Tracking, stores the new market
 * and closes the configuration window, and on desktop the main window as well; cancelling restores
 * the previous selection.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using BelsaVia;
using vCalc.helpers;
using ZenbeRel;
using configNameSpace;
using BelsaVia.Network;
using FenmeRia;

namespace vCalc.configuration {
    /// <summary>
    /// Interaction logic for page2_new.xaml
    /// </summary>
    public partial class Page2_New :Page {

        /// <summary>
        /// Maps display names to massSystem values cast to int; cbxUnits shows the Key and stores
        /// the Value.
        /// </summary>
        public Dictionary<string, int> dUnits = new() { { "Metric",(int)massSystem.metric}, { "US Imperial", (int)massSystem.imperial} };

        public Page2_New() {
            InitializeComponent();
            bindControls();
            eventsOn();

        }

        private void eventsOn() {
            numCalc.LostFocus += NumCalc_LostFocus;
            cbxUnits.SelectionChanged += CbxUnits_SelectionChanged;
            cbxMarket.SelectionChanged += CbxMarket_SelectionChanged;
            btnKpa.Click += BtnKpa_Click;
        }

        /// <summary>
        /// Iterations are saved only when the field loses focus, not on each step of the control.
        /// </summary>
        private void NumCalc_LostFocus(object sender, RoutedEventArgs e) {
            setCalcIterations();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            localize();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e) {

        }

        private void setCalcIterations() {
            // An open project's own iteration count is updated along with the default; the (int)
            // cast truncates any fraction.
            if(vCalcData.table.projectInformation != null) {
                vCalcData.table.projectInformation.CalculationIterations = (int)numCalc.Value;
            }
            configNameSpace.configHA.calculationIterations = (int)numCalc.Value;
        }

        public void localize() {
            lblMarket.Text = res.Str("Components market");
            lblUnits.Text = res.Str("Display unit of measure");
            lblCalc.Text = res.Str("Default calculation iterations");
            lblKpa.Text = res.Str("Show pressure as kPa");
            btnKpa.Selected = configNameSpace.configCommon.ShowKPA == 1;
            // localize recomputes this visibility each time it runs, which is why
            // CbxUnits_SelectionChanged calls it after storing massSystem.
            lblKpa.Visibility = btnKpa.Visibility = configNameSpace.configHA.massSystem == (long)massSystem.metric ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnKpa_Click(object sender, EventArgs e) {
            configNameSpace.configCommon.ShowKPA = btnKpa.Selected ? 1 : 0;
            ConvertMetricImperial.sendEvent();
        }

        private void CbxMarket_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Setting SelectedValue back after a cancel raises this handler again; this test then
            // returns at once, so no second prompt appears.
            if ((int)cbxMarket.SelectedValue == configHA.MarketComponentDb) return;

            DialogResult result = MsgBox.Show(res.Str("You are about to change the components that are used. Are you sure you want to proceed?"), MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            if (result == DialogResult.Cancel) {
                cbxMarket.SelectedValue = configHA.MarketComponentDb;
                return;
            }

            // On desktop the change takes effect by closing the main window; otherwise the user
            // must restart Revit.
            if (DalsaVia.appInfo.isDesktop) {
                result = MsgBox.Show(res.Str("vCalc will now close. Do you want to proceed?"), MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                if (result == DialogResult.Cancel) {
                    cbxMarket.SelectedValue = configHA.MarketComponentDb;
                    return;
                }
                // The tracking text joins the old and new market names looked up in
                // dMarketComponentName, and it is built before MarketComponentDb is overwritten so
                // the old name is still found.
                new Tracking(configHA.TID, "D", "Market", configHA.dMarketComponentName[configHA.MarketComponentDb]  + " to " + configHA.dMarketComponentName[(int)cbxMarket.SelectedValue], DalsaVia.appInfo.rt.getProjectPath());
                configHA.MarketComponentDb = (int)cbxMarket.SelectedValue;
                DalsaVia.appInfo.mainWindow.Close();
            } else {
                result = MsgBox.Show(res.Str("You will need to restart Revit (so the changes to market can be applied). Do you want to proceed?"), MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                if (result == DialogResult.Cancel) {
                    cbxMarket.SelectedValue = configHA.MarketComponentDb;
                    return;
                }
                new Tracking(configHA.TID, "R", "Market", configHA.dMarketComponentName[configHA.MarketComponentDb] + " to " + configHA.dMarketComponentName[(int)cbxMarket.SelectedValue], DalsaVia.appInfo.rt.getProjectPath());
                configNameSpace.configHA.MarketComponentDb = (int)cbxMarket.SelectedValue;
            }
            MenuBar.configWindow.Close();
        }
        private void CbxUnits_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // massSystem is stored before the early return, so the default changes even when no
            // project is open.
            configNameSpace.configHA.massSystem = (int)cbxUnits.SelectedValue;
            localize();
            if (fileManager.prjFileName == null) return;
            // Any massSystem other than metric is passed as true, meaning imperial.
            ConvertMetricImperial.setImperialMetric(configNameSpace.configHA.massSystem != (long)configNameSpace.massSystem.metric, true);
            res.setCulture(res.getCulture(), true);
            localize();
        }

        private void bindControls() {
            cbxUnits.ItemsSource = dUnits;
            cbxUnits.DisplayMemberPath = ("Key");
            cbxUnits.SelectedValuePath = ("Value");
            cbxUnits.SelectedValue = (int)configNameSpace.configHA.massSystem;

            cbxMarket.ItemsSource = configHA.dMarketComponent;
            cbxMarket.DisplayMemberPath = ("Key");
            cbxMarket.SelectedValuePath = ("Value");
            // This runs before eventsOn, so setting the stored market does not start the
            // market-change prompts.
            cbxMarket.SelectedValue = (int)configNameSpace.configHA.MarketComponentDb;


            // Iterations range from 500 to 20000 in steps of 10; the stored count is assigned only
            // after the limits are set.
            numCalc.MinValue = 500;
            numCalc.MaxValue = 20000;
            numCalc.Increment = 10;
            numCalc.Value = configNameSpace.configHA.calculationIterations;
        }
    }
}
