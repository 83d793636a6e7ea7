/*
 * Post-authorization page for shortcut choices and market and unit settings. On load it translates
 * its labels and shows only the groups whose licence is valid. It then binds three combo boxes to
 * configCommon lists and current values. Selection changes write straight back to configCommon. OK
 * settles massSystem, logs the settings, creates the shortcuts whose boxes are checked in licensed
 * groups, and moves on to xDone.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;

namespace ZenmeNix {

    public partial class xOptions : Page {
        public xOptions() {
            InitializeComponent();
        }
        void Window_Loaded(object sender, RoutedEventArgs e) {
            lbl1.Text = res.Str("Installation options");

            cbxStartMenu.Content = res.Str("Add vCalc to start menu");
            cbxDesktop.Content = res.Str("Create vCalc desktop shortcut");

            cbxCAAStartMenu.Content = res.Str("Add vInert to start menu");
            cbxCAADesktop.Content = res.Str("Create vInert desktop shortcut");

            cbxVListStartMenu.Content = res.Str("Add vList to start menu");
            cbxVListDesktop.Content = res.Str("Create vList desktop shortcut");

            btnOK.Text = res.Str("Ok");

			lblMarket.Text = res.Str("vDesign Market");
			lblMarketvCalc.Text = res.Str("vCalc Market");

			lblUnits.Text = res.Str("Display units");

            btnOK.Click -= btnOK_Click;
            btnOK.Click += btnOK_Click;

            // Groups for unlicensed products are collapsed, and btnOK_Click checks the same flags,
            // so their checkboxes never create shortcuts.
            grpHA.Visibility = BelsaVia.Network.License.isHAValid ? Visibility.Visible : Visibility.Collapsed;
            grpCAA.Visibility = BelsaVia.Network.License.isCAAValid ? Visibility.Visible : Visibility.Collapsed;
            grpVList.Visibility = BelsaVia.Network.License.isVListValid ? Visibility.Visible : Visibility.Collapsed;

            bindControls();
        }
        void bindControls() {
            // Undefined markets default from the licence region: 2 when isZenvizoEMEA, otherwise
            // 1.
            if (configNameSpace.configCommon.isMarketUndefined) configNameSpace.configCommon.Market = BelsaVia.Network.License.isZenvizoEMEA ? 2 : 1;
			// Example: an undefined vCalc market with isZenvizoEMEA true sets vCalcMarket to 2 and
			// massSystem to 2; otherwise both become 1. massSystem is reset here only when the
			// vCalc market was undefined.
			if (configNameSpace.configCommon.isvCalcMarketUndefined) {
				configNameSpace.configCommon.vCalcMarket = BelsaVia.Network.License.isZenvizoEMEA ? 2 : 1;
                configNameSpace.configCommon.massSystem = configNameSpace.configCommon.vCalcMarket == 2 ? 2 : 1;
			}
            // Items are shown by their Key, and their Value is what SelectedValue holds; the
            // handlers below cast it to int.
            cbxUnits.ItemsSource = configNameSpace.configCommon.dUnits;
            cbxUnits.DisplayMemberPath = "Key";
            cbxUnits.SelectedValuePath = "Value";
            // If massSystem matches no Value, nothing is selected and SelectedValue stays null,
            // which is the case btnOK_Click falls back on.
            cbxUnits.SelectedValue = configNameSpace.configCommon.massSystem;

            cbxMarket.ItemsSource = configNameSpace.configCommon.dMarketComponent;
            cbxMarket.DisplayMemberPath = "Key";
            cbxMarket.SelectedValuePath = "Value";
            cbxMarket.SelectedValue = configNameSpace.configCommon.Market;

			// Both market combos draw from the same dMarketComponent list but store into separate
			// settings.
			cbxMarketvCalc.ItemsSource = configNameSpace.configCommon.dMarketComponent;
			cbxMarketvCalc.DisplayMemberPath = "Key";
			cbxMarketvCalc.SelectedValuePath = "Value";
			cbxMarketvCalc.SelectedValue = configNameSpace.configCommon.vCalcMarket;

			// the SelectionChanged events must be added after the data is bound
			cbxUnits.SelectionChanged += CbxUnits_SelectionChanged;
            cbxMarket.SelectionChanged += CbxMarket_SelectionChanged;
            cbxMarketvCalc.SelectionChanged += CbxMarketvCalc_SelectionChanged;
        }
        private void CbxUnits_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // The setting is written immediately, so it changes even if the user never presses OK.
            configNameSpace.configCommon.massSystem = (int)cbxUnits.SelectedValue;
        }
		private void CbxMarketvCalc_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			configNameSpace.configCommon.vCalcMarket = (int)cbxMarketvCalc.SelectedValue;
		}
		private void CbxMarket_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			configNameSpace.configCommon.Market = (int)cbxMarket.SelectedValue;
		}

		void btnOK_Click(object sender, System.EventArgs e) {
            // On OK the mass system is taken from cbxUnits, falling back to the vCalc market when
            // nothing is selected.
            configNameSpace.configCommon.massSystem = cbxUnits.SelectedValue != null ? (int)cbxUnits.SelectedValue : (configNameSpace.configCommon.vCalcMarket == 2 ? 2 : 1);

			// The values logged are the ones already in configCommon, including any changes made
			// through the combo handlers.
			BelsaVia.log.info(BelsaVia.log.eApp.setup, "Display Units=" + configNameSpace.configCommon.massSystem.ToString() + " market=" + configNameSpace.configCommon.Market.ToString() + "vCalc market=" + configNameSpace.configCommon.vCalcMarket.ToString());
            if (BelsaVia.Network.License.isHAValid) {
                if (cbxStartMenu.IsChecked.GetValueOrDefault()) utilsNameSpace.shortcut.CreateStartMenuHA();
                if (cbxDesktop.IsChecked.GetValueOrDefault()) utilsNameSpace.shortcut.CreateShortcutHA();
            }
            if (BelsaVia.Network.License.isCAAValid) {
                if (cbxCAAStartMenu.IsChecked.GetValueOrDefault()) utilsNameSpace.shortcut.CreateStartMenuCAA();
                if (cbxCAADesktop.IsChecked.GetValueOrDefault()) utilsNameSpace.shortcut.CreateShortcutCAA();
            }
            if (BelsaVia.Network.License.isVListValid) {
                if (cbxVListStartMenu.IsChecked.GetValueOrDefault()) utilsNameSpace.shortcut.CreateStartMenuVList();
                if (cbxVListDesktop.IsChecked.GetValueOrDefault()) utilsNameSpace.shortcut.CreateShortcutVList();
            }
            // xDone runs the same HA/CAA test again to decide whether to mention desktop
            // shortcuts.
            this.NavigationService.Navigate(new xDone());
        }
    }
}
