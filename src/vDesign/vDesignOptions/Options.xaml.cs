/*
 * Options window for language, product market, legacy pipe type display and resetting saved dialog
 * positions. The constructor fills the labels and binds the combo boxes before attaching change
 * handlers, so the initial selections do not trigger them. The window follows language changes
 * until it closes. Market and legacy changes are written to configCommon and then announced
 * through the static vDesignOptionsChanged delegate with an action string.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeRel;
using utilsNameSpace;
using Microsoft.Win32;
using System.Windows.Forms;
using configNameSpace;

namespace vDesignOptions {
    public partial class Options : Window {

        public delegate void vDesignOptionsChangedEventDelegate(string action);
        /// <summary>
        /// Static, so subscribers hear changes from any Options window; it stays null until someone
        /// subscribes, hence the ?.Invoke calls.
        /// </summary>
        public static vDesignOptionsChangedEventDelegate vDesignOptionsChanged;

        public Options() {
            InitializeComponent();
            localize();
            bindControls();
            eventsOn();
            res.localizationEvent += OnLanguageChanged;

            // Unsubscribing on Closed stops the static localization event from keeping this window
            // alive and calling into it after it is gone.
            Closed += (sender, args) => {
                res.localizationEvent -= OnLanguageChanged;
            };
        }

        void localize() {
            Title = "vDesign - " + res.Str("Options");
            lblLanguage.Text = res.Str("Language");
            btnReset.Text = res.Str("Reset");
            lblReset.Text = res.Str("Reset the Viking start up screen position");

            lblMarket.Text = res.Str("Products Market");

            lblShowLegacyPipeTypes.Text = res.Str("Show Legacy Pipe Type");
            // ShowLegacyPipeTypes is stored as an int: 1 shows the toggle as selected, and any
            // other value shows it as not selected.
            btnShowLegacyPipeTypes.Selected = configCommon.ShowLegacyPipeTypes==1;
        }

        void eventsOn() {
            btnReset.Click += BtnReset_Click;
            btnShowLegacyPipeTypes.Click += BtnShowLegacyPipeTypes_Click;
            cbxMarket.SelectionChanged += CbxMarket_SelectionChanged;
            cbxLanguage.SelectionChanged += CbxLanguage_SelectionChanged;
        }

        void OnLanguageChanged(string language) {
            Dispatcher.Invoke(() => {
                localize();
                // Setting SelectedValue here raises CbxLanguage_SelectionChanged, which acts only
                // when the value differs from res.getCulture().
                cbxLanguage.SelectedValue = language;
            });
        }

        private void CbxLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            string language = cbxLanguage.SelectedValue as string;
            // Comparing with the current culture skips setCulture when the selection already
            // matches, as when the box is set in code.
            if (language != null && language != res.getCulture()) {
                res.setCulture(language, true);
            }
        }

        private void BtnReset_Click(object sender, EventArgs e) {
            msgBox msg = new msgBox(
                res.Str("Do you want to reset the start up screen position and size for the Viking dialogs?") +
                    Environment.NewLine +
                    Environment.NewLine +
                    res.Str("Click Yes to reset to default size and location."),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (msg.result == System.Windows.Forms.DialogResult.Yes) {
                utilsNameSpace.config.deleteKeyLU("pos");
            }
        }

        void bindControls() {
            //cbxLanguage
            cbxLanguage.ItemsSource = new Dictionary<string, string>() {
                    { "en", "English" },
                    { "es", "Español" }

                };
            // Items are key/value pairs: the box shows the language name (Value) while
            // SelectedValue is the culture code (Key), so picking Español yields es.
            cbxLanguage.DisplayMemberPath = "Value";
            cbxLanguage.SelectedValuePath = "Key";
            cbxLanguage.SelectedValue = res.getCulture();

            //cbxMarket
            cbxMarket.ItemsSource = configCommon.dMarketComponent;
            // The market dictionary is bound the other way round: its keys are displayed and its
            // values are the stored Market numbers.
            cbxMarket.DisplayMemberPath = "Key";
            cbxMarket.SelectedValuePath = "Value";
            cbxMarket.SelectedValue = configCommon.Market;
        }


        private void CbxMarket_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // The unboxing cast needs SelectedValue to be an int from the market dictionary's
            // values.
            configCommon.Market = (int) cbxMarket.SelectedValue;
            vDesignOptionsChanged?.Invoke("market");
        }

        private void BtnShowLegacyPipeTypes_Click(Object sender, System.EventArgs e) {
            // The toggle state is saved as 1 or 0 to match the integer setting read in localize.
            configCommon.ShowLegacyPipeTypes = btnShowLegacyPipeTypes.Selected ? 1 : 0;
            vDesignOptionsChanged?.Invoke("ShowLegacyPipeTypes");
        }
    }
}
