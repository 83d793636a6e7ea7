/*
 * Shows and edits program-wide settings. The constructor binds each control to its stored configHA
 * or configCommon value before eventsOn attaches the change handlers, so filling the page does not
 * write settings back. Each handler writes one setting straight to configuration. The
 * display-style, bar-decimals and language handlers also reapply the culture, and the language
 * handler relocalizes the parent ProgramConfiguration window. The buttons clear the saved
 * component lists or toggle the reverse-input and calc-popup flags.
 */
using configHA = configNameSpace.configHA;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using vCalc.helpers;
using ZenbeRel;
using BelsaVia;

namespace vCalc.configuration
{
    /// <summary>
    /// Interaction logic for Page1 Program.xaml
    /// </summary>
    public partial class Page1_Program : Page
    {
        public Page1_Program()
        {
            InitializeComponent();
            bindControls();
            eventsOn();
        }
        private void eventsOn()
        {
            cbxFitting.SelectionChanged += CbxFitting_SelectionChanged;
            cbxDisplayStyle.SelectionChanged += CbxDisplayStyle_SelectionChanged;
            cbxBarPressureDecimals.SelectionChanged += CbxBarPressureDecimals_SelectionChanged;
            cbxLanguage.SelectionChanged += CbxLanguage_SelectionChanged;
            btnFavs.Click += BtnFavs_Click;
            btnLastUsed.Click += BtnLastUsed_Click;
            btnReverseInput.Click += BtnReverseInput_Click;
            btnCalcPopup.Click += BtnCalcPopup_Click;
        }
        /// <summary>
        /// SelectedValue is the Key of the chosen dFittingMember entry, and it is stored as the
        /// fitting standard.
        /// </summary>
        private void CbxFitting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            configHA.fittingStandard = (string)cbxFitting.SelectedValue;
        }
        private void CbxDisplayStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection is ignored so the int cast below is never applied to null.
            if (cbxDisplayStyle.SelectedValue == null)
            {
                return;
            }
            configHA.displayStyle = (int)cbxDisplayStyle.SelectedValue;
            // Without an open project only the setting is saved; with one, the current culture is
            // reapplied through setCulture.
            if (fileManager.prjFileName == null)
            {
                return;
            }
            res.setCulture(res.getCulture(), true);
        }
        private void CbxLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbxLanguage.SelectedValue == null)
            {
                return;
            }
            string language = (string)cbxLanguage.SelectedValue;
            // Choosing the current language again does nothing. Otherwise the language is saved
            // and applied, and the hosting window relocalizes only if it is a
            // ProgramConfiguration.
            if (language == configHA.language)
            {
                return;
            }
            configHA.language = language;
            res.setCulture(language, true, false);
            if (Window.GetWindow(this) is ProgramConfiguration parentWindow)
            {
                parentWindow.localize();
            }
        }
        private void CbxBarPressureDecimals_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbxBarPressureDecimals.SelectedValue == null)
            {
                return;
            }
            // Stores 2, 3 or 4, the only values offered, then notifies unit listeners and
            // reapplies the culture, even with no project open.
            configNameSpace.configCommon.BarPressureDecimalPlaces = (int)cbxBarPressureDecimals.SelectedValue;
            ConvertMetricImperial.sendEvent();
            res.setCulture(res.getCulture(), true);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Sets only label and button text; selections are made in bindControls.
        /// </summary>
        public void localize()
        {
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
        private void bindControls()
        {
            // The fitting row is shown only when category members are loaded; otherwise it stays
            // collapsed and cbxFitting gets no items.
            if (vCalcData.table.categoryMember != null)
            {
                lblFitting.Visibility = cbxFitting.Visibility = Visibility.Visible;
                cbxFitting.ItemsSource = vCalcData.CategoryMember.dFittingMember;
                cbxFitting.DisplayMemberPath = "Value";
                cbxFitting.SelectedValuePath = "Key";
                cbxFitting.SelectedValue = configHA.fittingStandard;
            }
            else
            {
                lblFitting.Visibility = cbxFitting.Visibility = Visibility.Collapsed;
            }

            // The handler is detached while the style list and selection are set, so that
            // assignment does not write the setting back, and is then reattached.
            cbxDisplayStyle.SelectionChanged -= CbxDisplayStyle_SelectionChanged;
            cbxDisplayStyle.ItemsSource = configHA.dDisplayStyle;
            cbxDisplayStyle.DisplayMemberPath = "Name";
            cbxDisplayStyle.SelectedValuePath = "Id";
            cbxDisplayStyle.SelectedValue = configHA.displayStyle;
            cbxDisplayStyle.SelectionChanged += CbxDisplayStyle_SelectionChanged;

            cbxBarPressureDecimals.ItemsSource = new int[] { 2, 3, 4 };
            cbxBarPressureDecimals.SelectedValue = configNameSpace.configCommon.BarPressureDecimalPlaces;

            // Keys are the culture codes stored in configHA.language; values are the names shown
            // in the list.
            cbxLanguage.ItemsSource = new Dictionary<string, string>() { { "en", "English" }, { "es", "Español" } };
            cbxLanguage.DisplayMemberPath = "Value";
            cbxLanguage.SelectedValuePath = "Key";
            cbxLanguage.SelectedValue = configHA.language;

            // reverseInput is stored as 1 or 0 and calcPopup as "on" or "off"; the toggles start
            // from those values.
            btnReverseInput.Selected = configHA.reverseInput == 1;
            btnCalcPopup.Selected = configHA.calcPopup == "on";
        }
        private void BtnReverseInput_Click(object sender, EventArgs e)
        {
            // The toggle state is saved as 1 when selected and 0 otherwise.
            configHA.reverseInput = btnReverseInput.Selected ? 1 : 0;
            // When a project is open, its ReverseInput follows the saved default right away.
            if (vCalcData.table.projectInformation != null)
                vCalcData.table.projectInformation.ReverseInput = configHA.reverseInput;
        }
        private void BtnLastUsed_Click(object sender, EventArgs e)
        {
            // An empty string clears the saved list, then the user sees a confirmation box.
            configHA.LastUsedComponents = "";
            MsgBox.Show(ZenbeRel.res.Str("Last used components were reset."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
        }
        private void BtnFavs_Click(object sender, EventArgs e)
        {
            configHA.FavoriteComponents = "";
            MsgBox.Show(ZenbeRel.res.Str("Favorite components were reset."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
        }
        private void BtnCalcPopup_Click(object sender, EventArgs e)
        {
            // When this is "off", hydraulicCalculation.showMessageWizard returns before opening
            // any wizard.
            configHA.calcPopup = btnCalcPopup.Selected ? "on" : "off";
        }
    }
}
