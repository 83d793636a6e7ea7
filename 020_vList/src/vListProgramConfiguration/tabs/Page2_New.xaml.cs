/*
 * Lets the user switch the components market. The combo box lists config_vList.dMarketComponent by
 * key and stores the integer value. A change runs a chain of confirmations and commits the new
 * market to config_vList.MarketComponentDb only if the user agrees at every prompt; any Cancel
 * resets the combo to the stored market. After the commit, on desktop the main window is closed,
 * and otherwise the user has been told Revit must be restarted. In both cases a Tracking entry
 * records the old and new market names and the project path.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using m;
using configNameSpace;
using DalsaVia;
using ControlLib;
using BelsaVia;
using BelsaVia.Network;
using System.Windows.Forms;

namespace vListProgramConfiguration.tabs
{
    /// <summary>
    /// Interaction logic for Page2_New.xaml
    /// </summary>
    public partial class Page2_New : Page
    {
        public Dictionary<string, int> dUnits = new Dictionary<string, int>()
        {
            { "Metric", 2 },
            { "US Imperial", 1 }
        };


        public Page2_New()
        {
            InitializeComponent();
            bindControls();
            eventsOn();
        }
        private void eventsOn()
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
            lblMarket.Text = res.Str("Components market");
        }


        private void CbxMarket_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Resetting SelectedValue after a Cancel raises SelectionChanged again, and this check
            // returns at once for that reset so the prompts do not repeat.
            if ((int)cbxMarket.SelectedValue == config_vList.MarketComponentDb) return;

            // The local variable res hides the resource class, which is why the string lookups in
            // this method are written as ZenbeRel.res.Str.
            var res = BelsaVia.MsgBox.Show(ZenbeRel.res.Str("You are about to change the components that are used. Are you sure you want to proceed?"), MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            if (res == DialogResult.Cancel)
            {
                cbxMarket.SelectedValue = config_vList.MarketComponentDb;
                return;
            }

            if (DalsaVia.appInfo.isDesktop)
            {
                res = BelsaVia.MsgBox.Show(ZenbeRel.res.Str("vList will now close. Do you want to proceed?"), MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                if (res == DialogResult.Cancel)
                {
                    cbxMarket.SelectedValue = config_vList.MarketComponentDb;
                    return;
                }
                // The Tracking entry is created before MarketComponentDb is overwritten, so its
                // text names the stored market first and the newly chosen one second, as in "A to
                // B".
                new Tracking(configNameSpace.config_vList.trackingId, "D", "Market", config_vList.dMarketComponentName[config_vList.MarketComponentDb] + " to " + config_vList.dMarketComponentName[(int)cbxMarket.SelectedValue], DalsaVia.appInfo.rt.getProjectPath());
                config_vList.MarketComponentDb = (int)cbxMarket.SelectedValue;
                // The new market is saved before the close. The null-conditional call skips
                // closing when no main window is set.
                DalsaVia.appInfo.CAAMainWindow?.Close();
                return;
            } else
            {
                res = BelsaVia.MsgBox.Show(ZenbeRel.res.Str("You will need to restart Revit (so the changes to market can be applied). Do you want to proceed?"), MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                if (res == DialogResult.Cancel)
                {
                    cbxMarket.SelectedValue = config_vList.MarketComponentDb;
                    return;
                }
                // This branch mirrors the desktop one with "R" as the tag, but after saving the
                // setting it closes no window.
                new Tracking(configNameSpace.config_vList.trackingId, "R", "Market", config_vList.dMarketComponentName[config_vList.MarketComponentDb] + " to " + config_vList.dMarketComponentName[(int)cbxMarket.SelectedValue], DalsaVia.appInfo.rt.getProjectPath());
                config_vList.MarketComponentDb = (int)cbxMarket.SelectedValue;
                return;
            }
            ;

        }

        private void bindControls()
        {
            // Each entry is a key-value pair, so the Key is shown and the Value is the integer
            // compared against MarketComponentDb. This runs before eventsOn attaches the handler,
            // so setting the initial value raises no prompt.
            cbxMarket.ItemsSource = config_vList.dMarketComponent;
            cbxMarket.DisplayMemberPath = "Key";
            cbxMarket.SelectedValuePath = "Value";
            cbxMarket.SelectedValue = config_vList.MarketComponentDb;
        }
    }
}
