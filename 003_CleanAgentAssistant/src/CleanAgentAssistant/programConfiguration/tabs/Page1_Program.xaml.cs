/*
 * Backs the Program tab of the configuration window: it fills the language, mass-unit and market
 * combo boxes, the timeout field and the pipe-detail and tank toggles from configCAA, table.config
 * and table.velriRix, and writes each user change straight back to those shared objects. The
 * constructor fills the controls before it attaches its handlers, so the starting values do not
 * fire a handler. Changing the language stores it, switches the culture through res and then calls
 * localize to relabel this page.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CleanAgentAssistant.configNameSpace;
using ZenbeRel;
using ControlLib;

using CleanAgentAssistant.helpers;
using BelsaVia;
using xDesignManagerData;


namespace CleanAgentAssistant.programConfiguration.tabs
{
    /// <summary>
    /// Interaction logic for Page1_Program.xaml
    /// </summary>
    public partial class Page1_Program : Page
    {
        /// <summary>
        /// The display name is the key and the culture code is the value. The combo box shows the
        /// key and returns the value, so picking "Español" yields "es".
        /// </summary>
        static readonly Dictionary<string, string> LanguageItems = new Dictionary<string, string> { { "English", "en" }, { "Español", "es" } };

        public Page1_Program()
        {
            InitializeComponent();

            // Runs before the handlers below are attached, so setting the starting SelectedValue
            // and numTimeOut.Value does not call CbxLanguage_SelectionChanged or
            // NumTimeOut_ValueChanged.
            bindControls();
            btnPipDetails.Click += BtnPipDetails_Click;
            numTimeOut.ValueChanged += NumTimeOut_ValueChanged;
            btn30LTank.Click += Btn30LTank_Click;
            btn140LTank.Click += Btn140LTank_Click;
            cbxLanguage.SelectionChanged += CbxLanguage_SelectionChanged;
        }


        //--- Occur when selecting different language
        private void CbxLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores a null, non-string or empty selection. Without this check, an empty culture
            // code would reach configCAA and res.setCulture.
            if (!(cbxLanguage.SelectedValue is string language) || string.IsNullOrEmpty(language))
                return;

            // The chosen code is stored before the culture is switched, and the labels are then
            // rebuilt in the new language.
            configCAA.language = language;

            res.setCulture(language, true, false);
            localize();
        }



        //--- Calculation timeout value changed
        void NumTimeOut_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // The value is cast to int, so a fractional value is truncated: 12.7 is stored as 12.
            table.config.MXDMTimeout = (int)numTimeOut.Value;
        }

        #region Event handlers: page events

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        #endregion

        //---Set text from language resources
        public void localize()
        {
            string lang = res.Str("Selectlanguage");
            // If res.Str hands back the key itself unchanged, a readable English label is shown
            // instead of "Selectlanguage".
            lblLanguage.Text = lang == "Selectlanguage" ? "Select language" : lang;
            lblMarket.Text = res.Str("Configure for market");
            lblUnits.Text = res.Str(table.project.strMassSystem);
            lblPipeDetails.Text = res.Str("Show all columns");

            // The market label and combo box are collapsed only when dMarket has exactly one
            // entry, since there is nothing to choose. With zero entries or two or more, they stay
            // visible.
            lblMarket.Visibility = cbxMarket.Visibility = table.config.dMarket.Count == 1 ? Visibility.Collapsed : Visibility.Visible;
            lblTimeOut.Text = res.Str("Calculation run time before abort");
            lbl30LTank.Text = res.Str("Show 30L tanks");
            lbl140LTank.Text = res.Str("Show 140L tanks");
            // The four tank controls are hidden rather than collapsed while the project database
            // connection is closed. They keep their layout space, so the rows below them do not
            // shift.
            lbl30LTank.Visibility = lbl140LTank.Visibility = btn140LTank.Visibility = btn30LTank.Visibility = table.dbProject.State == System.Data.ConnectionState.Closed ? Visibility.Hidden : Visibility.Visible;
        }

        //---Bind controls to database
        private void bindControls()
        {
            //---Language
            cbxLanguage.ItemsSource = LanguageItems;    //To make it refresh
            cbxLanguage.DisplayMemberPath = "Key";
            cbxLanguage.SelectedValuePath = "Value";
            cbxLanguage.SelectedValue = configCAA.language;
            // The toggles are selected only for the exact stored values "on" and 1. Any other
            // stored value shows them as off.
            btnPipDetails.Selected = table.config.pipeDetails == "on";

            btn30LTank.Selected = table.velriRix.show30LTanks == 1;
            btn140LTank.Selected = table.velriRix.show140LTanks == 1;


            //---Mass units
            cbxUnits.ItemsSource = ConvertMetricImperialCAA.convertMetricImperialCAA.dUnits;  //To make it refresh
            cbxUnits.DisplayMemberPath = "Key";
            cbxUnits.SelectedValuePath = "Value";
            // The selection is set by hand first and then handed, with the property name, to
            // bind.toControl. The same pattern is used for the market combo box below.
            cbxUnits.SelectedValue = table.config.massSystem;
            bind.toControl(cbxUnits, table.config, "massSystem");


            //---Select market
            cbxMarket.ItemsSource = table.config.dMarket;
            cbxMarket.DisplayMemberPath = "Key";
            cbxMarket.SelectedValuePath = "Value";
            cbxMarket.SelectedValue = table.config.Market;
            bind.toControl(cbxMarket, table.config, "Market");

            //---Timeout value
            numTimeOut.Value = table.config.MXDMTimeout;
        }

        //______________________________________________________________________________________________________________
        //                                R E Q U I R E D   E V E N T   H A N D L E R S
        //
        //---Show all columns or not
        void BtnPipDetails_Click(object sender, EventArgs e)
        {
            // The toggle is always written back as "on" or "off", the two values that bindControls
            // reads.
            table.config.pipeDetails = btnPipDetails.Selected ? "on" : "off";
            // With no project file name set, only the setting is stored. When a file name is set,
            // the culture currently in use is also re-applied.
            if (fileManager.prjFileName == null) return;

            res.setCulture(res.getCulture(), true);
        }

        //---Show 140 liter tanks
        void Btn140LTank_Click(object sender, EventArgs e)
        {
            // The selected state is stored as 1 or 0, matching the == 1 test in bindControls.
            table.velriRix.show140LTanks = btn140LTank.Selected == true?1:0;
        }


        //---Show 30 liter tanks
        void Btn30LTank_Click(object sender, EventArgs e)
        {
            table.velriRix.show30LTanks = btn30LTank.Selected == true ? 1 : 0;
        }

    }
}
