/*
 * Lets the user switch the components market database. bindControls fills the combo box from the
 * config's market dictionary and selects the stored value before eventsOn attaches the
 * SelectionChanged handler, so the initial selection raises no prompts. A change is confirmed
 * through message boxes, logged in a tracking record that names the old and new market, and then
 * stored in config. On desktop the main window is also closed; otherwise the user is told a
 * restart is needed.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace vListProgramConfiguration.tabs
{
    /// <summary>
    /// Interaction logic for Page2_New.xaml
    /// </summary>
    public partial class Page2_New : Page
    {
        public Dictionary<string, int> dUnits = new Dictionary<string, int>() { { "Metric", 2 }, { "US Imperial", 1 } };

        public Page2_New()
        {
            InitializeComponent();
            bindControls();
            eventsOn();
        }

        void eventsOn()
        {
            cbxMarket.SelectionChanged += CbxMarket_SelectionChanged;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {

        }
        public void localize()
        {
            lblMarket.Text = ZenbeRel.res.Str("Components market");
        }

        private void CbxMarket_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A value equal to the stored one means no change. This check also ends the second
            // SelectionChanged that is raised when a Cancel branch below resets the selection.
            if((int)cbxMarket.SelectedValue == configNameSpace.config_vList.MarketComponentDb)
            {
                return;
            }
            System.Windows.Forms.DialogResult result = BelsaVia.MsgBox.Show(ZenbeRel.res.Str("You are about to change the components that are used. Are you sure you want to proceed?"),
                                                                                System.Windows.Forms.MessageBoxButtons.OKCancel,
                                                                                System.Windows.Forms.MessageBoxIcon.Asterisk);
            if(result == System.Windows.Forms.DialogResult.Cancel)
            {
                cbxMarket.SelectedValue = configNameSpace.config_vList.MarketComponentDb;
                return;
            }

            // The desktop and non-desktop branches differ in their prompt, in the D or R tracking
            // code, and in whether the main window is closed.
            if (DalsaVia.appInfo.isDesktop)
            {
                result = BelsaVia.MsgBox.Show(ZenbeRel.res.Str("vList will now close. Do you want to proceed?"),
                                                    System.Windows.Forms.MessageBoxButtons.OKCancel,
                                                    System.Windows.Forms.MessageBoxIcon.Asterisk);
                if (result == System.Windows.Forms.DialogResult.Cancel)
                {
                    cbxMarket.SelectedValue = configNameSpace.config_vList.MarketComponentDb;
                    return;
                }
                // Built before the new value is stored, so the first lookup still gives the old
                // market name; for example, stored 2 and selected 1 give the name for 2, then " to
                // ", then the name for 1.
                new BelsaVia.Network.Tracking(
                    configNameSpace.config_vList.trackingId,
                    "D",
                    "Market",
                    configNameSpace.config_vList.dMarketComponentName[configNameSpace.config_vList.MarketComponentDb] + " to "+ configNameSpace.config_vList.dMarketComponentName[(int)cbxMarket.SelectedValue],
                    DalsaVia.appInfo.rt.getProjectPath());

                configNameSpace.config_vList.MarketComponentDb = (int)cbxMarket.SelectedValue;

                // Null-conditional, so the new value stays stored even when no main window is set.
                DalsaVia.appInfo.CAAMainWindow?.Close();
                return;

            }

            result = BelsaVia.MsgBox.Show(ZenbeRel.res.Str("You will need to restart Revit (so the changes to market can be applied). Do you want to proceed?"),
                                                 System.Windows.Forms.MessageBoxButtons.OKCancel,
                                                 System.Windows.Forms.MessageBoxIcon.Asterisk);
            if (result == System.Windows.Forms.DialogResult.Cancel)
            {
                cbxMarket.SelectedValue = configNameSpace.config_vList.MarketComponentDb;
                return;
            }
            new BelsaVia.Network.Tracking(
                configNameSpace.config_vList.trackingId,
                "R",
                "Market",
                configNameSpace.config_vList.dMarketComponentName[configNameSpace.config_vList.MarketComponentDb] + " to " + configNameSpace.config_vList.dMarketComponentName[(int)cbxMarket.SelectedValue],
                DalsaVia.appInfo.rt.getProjectPath());
            // No window is closed on this path; the prompt above tells the user the change applies
            // after a restart.
            configNameSpace.config_vList.MarketComponentDb = (int)cbxMarket.SelectedValue;


        }

        void bindControls()
        {
            // Each dictionary entry's Key is shown, and its Value is the int compared with
            // MarketComponentDb.
            cbxMarket.ItemsSource = configNameSpace.config_vList.dMarketComponent;
            cbxMarket.DisplayMemberPath = "Key";
            cbxMarket.SelectedValuePath = "Value";
            cbxMarket.SelectedValue = configNameSpace.config_vList.MarketComponentDb;
        }
    }
}
