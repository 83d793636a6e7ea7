/*
 * Backs a program settings page that shows and edits general options kept in
 * configNameSpace.configHA and configCommon. The constructor fills every control from the stored
 * settings in bindControls before eventsOn attaches the handlers, so setting the initial
 * selections writes nothing back. Each handler stores its setting at once. The display style,
 * decimal and language handlers also call res.setCulture to refresh the display, and a language
 * change asks the hosting ProgramConfiguration window to relocalize. The reset buttons clear
 * stored component lists, and the toggles store their state as numbers or "on"/"off" strings.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using BelsaVia;
using vCalc.helpers;
using ZenbeRel;

namespace vCalc.configuration {
    /// <summary>
    /// Interaction logic for page1_program.xaml
    /// </summary>
    public partial class Page1_Program :Page {
        public Page1_Program() {
            InitializeComponent();
            bindControls();
            eventsOn();
        }

        private void eventsOn() {
            cbxFitting.SelectionChanged += CbxFitting_SelectionChanged;
            cbxDisplayStyle.SelectionChanged += CbxDisplayStyle_SelectionChanged;
            cbxBarPressureDecimals.SelectionChanged += CbxBarPressureDecimals_SelectionChanged;
            cbxLanguage.SelectionChanged += CbxLanguage_SelectionChanged;
            btnFavs.Click += BtnFavs_Click;
            btnLastUsed.Click += BtnLastUsed_Click;
            btnReverseInput.Click+= BtnReverseInput_Click;
            btnCalcPopup.Click += BtnCalcPopup_Click;
        }

        /// <summary>
        /// SelectedValue is the Key of the chosen dFittingMember entry, cast to string.
        /// </summary>
        private void CbxFitting_SelectionChanged(object sender, SelectionChangedEventArgs e) => configNameSpace.configHA.fittingStandard = (string)(cbxFitting.SelectedValue);
        private void CbxDisplayStyle_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // SelectedValue is null when nothing is selected, and unboxing null to int would
            // throw, so the handler returns first.
            if (cbxDisplayStyle.SelectedValue == null) return;

            configNameSpace.configHA.displayStyle = (int)(cbxDisplayStyle.SelectedValue);
            // Without a project file name only the setting is stored; otherwise setCulture is
            // called again with the current culture to refresh the display.
            if (fileManager.prjFileName == null) return;
            res.setCulture(res.getCulture(), true);
        }

        private void CbxLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (cbxLanguage.SelectedValue == null) return;

            string temp = (string)(cbxLanguage.SelectedValue);
            // Reselecting the language already stored does nothing, so setCulture and the window's
            // localize are not repeated.
            if (temp == configNameSpace.configHA.language) return;
            configNameSpace.configHA.language = temp;
            res.setCulture(temp, true, false);
            // GetWindow gives null, or another window type, when the page is not hosted in
            // ProgramConfiguration; the pattern match then skips relocalizing.
            if (Window.GetWindow(this) as ProgramConfiguration is { } config) {
                config.localize();
            }
        }

        private void CbxBarPressureDecimals_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (cbxBarPressureDecimals.SelectedValue == null) return;

            // The value is one of 2, 3 or 4, the only items bindControls offers.
            configNameSpace.configCommon.BarPressureDecimalPlaces = (int)(cbxBarPressureDecimals.SelectedValue);
            ConvertMetricImperial.sendEvent();
            res.setCulture(res.getCulture(), true);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            localize();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e) {

        }

        public void localize() {
            lblReverseInput.Text = res.Str("Sprinkler to source");
            lblLastUsed.Text = res.Str("Reset last used components");
            btnLastUsed.Text = res.Str("Reset");
            lblfavs.Text = res.Str("Reset favorite components");
            btnFavs.Text = res.Str("Reset");
            lblPipeDetails.Text = res.Str("Display style");
            lblFitting.Text = res.Str("Default fitting category");
            lblCalcPopup.Text = res.Str("Show message popup in Revit");
            lblBarPressureDecimals.Text = res.Str("Bar pressure decimal places");
            lblLanguage.Text = res.Str("Language");

        }

        /// <summary>
        /// Any stored massSystem other than metric is passed as true (imperial), and then the
        /// current culture is reapplied; nothing happens when no project file name is set.
        /// </summary>
        private void cbx(object sender, SelectionChangedEventArgs e) {
            if (fileManager.prjFileName == null) return;
            ConvertMetricImperial.setImperialMetric(configNameSpace.configHA.massSystem != (long)configNameSpace.massSystem.metric, true);
            res.setCulture(res.getCulture(), true);
        }

        private void bindControls() {

            // The fitting selector appears only when the table has category members; otherwise
            // both the label and the combo box are collapsed and left unfilled.
            if (vCalcData.table.categoryMember != null) {
                lblFitting.Visibility = cbxFitting.Visibility = Visibility.Visible;
                cbxFitting.ItemsSource = vCalcData.CategoryMember.dFittingMember;
                cbxFitting.DisplayMemberPath = "Value";
                cbxFitting.SelectedValuePath = "Key";
                cbxFitting.SelectedValue = configNameSpace.configHA.fittingStandard;
            } else {
                lblFitting.Visibility = cbxFitting.Visibility = Visibility.Collapsed;
            }

            // The handler is detached while ItemsSource and SelectedValue are set, so filling the
            // list neither writes displayStyle nor calls setCulture.
            cbxDisplayStyle.SelectionChanged -= CbxDisplayStyle_SelectionChanged;
            cbxDisplayStyle.ItemsSource = configNameSpace.configHA.dDisplayStyle;
            cbxDisplayStyle.DisplayMemberPath = "Name";
            cbxDisplayStyle.SelectedValuePath = "Id";
            cbxDisplayStyle.SelectedValue = configNameSpace.configHA.displayStyle;
            cbxDisplayStyle.SelectionChanged += CbxDisplayStyle_SelectionChanged;


            // No SelectedValuePath is set, so SelectedValue is the int item itself; a stored count
            // outside 2 to 4 leaves nothing selected.
            cbxBarPressureDecimals.ItemsSource = new int[] { 2, 3, 4 };
            cbxBarPressureDecimals.SelectedValue = configNameSpace.configCommon.BarPressureDecimalPlaces;

            // Keys are culture codes stored in configHA.language and passed to setCulture; Values
            // are the names shown.
            cbxLanguage.ItemsSource = new Dictionary<string, string>() { { "en", "English" }, { "es", "Español" } };
            cbxLanguage.DisplayMemberPath = ("Value");
            cbxLanguage.SelectedValuePath = ("Key");
            cbxLanguage.SelectedValue = (configNameSpace.configHA.language);

            btnReverseInput.Selected = configNameSpace.configHA.reverseInput ==1;
            // The popup setting is stored as the strings "on" and "off", and anything other than
            // "on" shows as off.
            btnCalcPopup.Selected = configNameSpace.configHA.calcPopup == ("on");


        }

        private void BtnReverseInput_Click(object sender, EventArgs e) {
            configNameSpace.configHA.reverseInput = btnReverseInput.Selected ? 1 : 0;
            // When a project is open, its ReverseInput is updated at the same time, so the open
            // table follows the saved default right away.
            if (vCalcData.table.projectInformation != null)
                vCalcData.table.projectInformation.ReverseInput = configNameSpace.configHA.reverseInput;
        }

        private void BtnLastUsed_Click(object sender, EventArgs e) {
            // The stored list is replaced with an empty string without asking first; the message
            // only confirms it afterwards.
            configNameSpace.configHA.LastUsedComponents = "";
            MsgBox.Show(res.Str("Last used components were reset."), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void BtnFavs_Click(object sender, EventArgs e) {
            configNameSpace.configHA.FavoriteComponents = "";
            MsgBox.Show(res.Str("Favorite components were reset."), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void BtnCalcPopup_Click(object sender, EventArgs e) {
            configNameSpace.configHA.calcPopup = btnCalcPopup.Selected ? "on" : "off";
        }


    }

}
