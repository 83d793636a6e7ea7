/*
 * Ties the program settings controls to config_vList. Each toggle or combo box writes its value
 * straight into config_vList when the user changes it, and localize reads the stored values back
 * into the controls. The constructor fills both combo boxes and selects their stored values before
 * it attaches handlers, so that first selection does not write back to config_vList. Changing the
 * language sets the culture and relabels the page at once.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using configNameSpace;
using ZenbeRel;

namespace vListProgramConfiguration.tabs
{
    /// <summary>
    /// Program tab inside program configuration window
    /// </summary>
    public partial class Page1_Program : Page
    {
        public Page1_Program()
        {
            InitializeComponent();
            bindControls();
            eventsOn();
        }

        /// <summary>
        /// Apply Events
        /// </summary>
        private void eventsOn()
        {
            btnPipDetails.Click += BtnPipDetails_Click;

            cbxLengthKeypadType.SelectionChanged += CbxLengthKeypadType_SelectionChanged;
            btn300.Click += Btn300_Click;
            btn45.Click += Btn45_Click;
            btnUseImp.Click += BtnUseImp_Click;
            cbxLanguage.SelectionChanged += CbxLanguage_SelectionChanged;
        }

        /// <summary>
        /// Combo language selection change Event = changed the language and localize the language
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CbxLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string selCulture = cbxLanguage.SelectedValue as string;
            // An empty or missing selection leaves the language and culture unchanged.
            if (string.IsNullOrEmpty(selCulture))
            {
                return;
            }

            // The culture code, such as "es" for the Español entry, is stored and passed to
            // setCulture before the labels are refreshed.
            config_vList.language = selCulture;
            ZenbeRel.res.setCulture(selCulture, true, false);
            localize();
        }

        private void BtnUseImp_Click(object sender, EventArgs e)
        {
            // Toggles are stored as the strings "on" or "off". localize treats only "on" as
            // selected, so any other stored value shows as off.
            config_vList.UseImp = btnUseImp.Selected ? "on" : "off";
        }

        /// <summary>
        /// 45 button click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn45_Click(object sender, EventArgs e)
        {
            config_vList.ShowOutAt45 = btn45.Selected ? "on" : "off";
        }

        private void Btn300_Click(object sender, EventArgs e)
        {
            config_vList.Include300 = btn300.Selected ? "on" : "off";
        }

        private void CbxLengthKeypadType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Because SelectedValuePath is the dictionary Key, the stored keypad type is the
            // chosen entry's key cast to int.
            config_vList.LengthKeyPadType = (int)cbxLengthKeypadType.SelectedValue;
        }

        /// <summary>
        /// Event marked show all pipe detail columns
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnPipDetails_Click(object sender, EventArgs e)
        {
            config_vList.showAllColumns = btnPipDetails.Selected;
        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            localize();
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Localize text on this form
        /// </summary>
        public void localize()
        {
            lblPipeDetails.ToolTip = btnPipDetails.ToolTip = "Show additional columns in grids";
            lblPipeDetails.Text = ZenbeRel.res.Str("Show all columns");
            // Toggle states are reread from config_vList on each localize, so the page shows the
            // stored settings after a language change too.
            btnPipDetails.Selected = config_vList.showAllColumns;

            string lang = ZenbeRel.res.Str("Selectlanguage");
            // When res.Str returns the key unchanged, the label falls back to the spaced English
            // text "Select language".
            lblLanguage.Text = lang == "Selectlanguage" ? "Select language" : lang;

            // These labels and tooltips are plain English and do not follow the selected language.
            lblLengthKeypadType.Text = "Length input key pad type";
            lbl300.ToolTip = btn300.ToolTip = "Show 300# fittings";
            lbl300.Text = "Include 300# fittings";
            btn300.Selected = config_vList.Include300 == "on";
            lbl45.ToolTip = btn45.ToolTip = " Show 45 degree angles for outlets/make on fittings";
            lbl45.Text = "Enable outlets on 45";
            btn45.Selected = config_vList.ShowOutAt45 == "on";
            btnUseImp.ToolTip = txtUseImp.ToolTip = "When importing outlets from Revit, use imported or domestic first.";
            txtUseImp.Text = "Use imported outlets";
            btnUseImp.Selected = config_vList.UseImp == "on";
        }

        /// <summary>
        /// Bind Combo box controls
        /// </summary>
        private void bindControls()
        {
            // Each entry shows its display name (Key) and yields its culture code (Value). A
            // stored "en" selects "English", and a code missing from the list selects nothing.
            cbxLanguage.ItemsSource = LanguageItems;
            cbxLanguage.DisplayMemberPath = "Key";
            cbxLanguage.SelectedValuePath = "Value";
            cbxLanguage.SelectedValue = config_vList.language;

            // Here the roles are reversed: the dictionary Key is the stored value and Value is the
            // text shown.
            cbxLengthKeypadType.ItemsSource = config_vList.dLengthKeypadType;
            cbxLengthKeypadType.SelectedValuePath = "Key";
            cbxLengthKeypadType.DisplayMemberPath = "Value";
            cbxLengthKeypadType.SelectedValue = config_vList.LengthKeyPadType;
        }

        private static readonly Dictionary<string, string> LanguageItems = new Dictionary<string, string>
        {
            { "English", "en" },
            { "Español", "es" }
        };
    }
}
