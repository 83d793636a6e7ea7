/*
 * Settings tab for program-wide options: interface language, units, market, pipe details, tank
 * visibility and calculation timeout. The constructor first copies stored values into the controls
 * and only then attaches change handlers, so the initial fill writes nothing back. After that,
 * each handler writes one setting straight into the shared configuration tables. Labels are filled
 * by localize, which runs on page load and again whenever the language changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ControlLib;
using CleanAgentAssistant.helpers;
using configNameSpace;

namespace CleanAgentAssistant.programConfiguration.tabs
{
    public partial class Page1_Program
    {
        /// <summary>
        /// Maps display name to culture code; the combo shows the Key, and its SelectedValue is the
        /// code that configCAA.language stores.
        /// </summary>
        private static readonly Dictionary<string, string> LanguageItems = new()
        {
            { "English", "en" },
            { "Español", "es" },
        };

        public Page1_Program()
        {
            InitializeComponent();

            // Must run before the handlers below are attached, or setting SelectedValue and Value
            // here would fire them.
            bindControls();

            //// UI Events
            btnPipDetails.Click += BtnPipDetails_Click;
            numTimeOut.ValueChanged += NumTimeOut_ValueChanged;

            btn30LTank.Click += Btn30LTank_Click;
            btn140LTank.Click += Btn140LTank_Click;

            cbxLanguage.SelectionChanged += CbxLanguage_SelectionChanged;
        }

        private void CbxLanguage_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Leaves the stored language unchanged when nothing is selected or the value is empty.
            if (cbxLanguage.SelectedValue is not string language || string.IsNullOrEmpty(language)) return;

            configCAA.language = language;

            // Once the culture is switched, this page is relabelled right away through localize.
            ZenbeRel.res.setCulture(language, true, false);
            localize();
        }

        private void NumTimeOut_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // The numeric value is truncated to int, e.g. 45.7 stores 45.
            xDesignManagerData.table.config.MXDMTimeout = (int)numTimeOut.Value;
        }


        #region Events

        //// Page Events

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        public void localize()
        {
            var test = ZenbeRel.res.Str("Selectlanguage");
            // When the lookup hands back the key unchanged, the label shows the spaced English
            // text instead of the raw key.
            lblLanguage.Text = (test == "Selectlanguage") ? "Select language" : test;
            lblMarket.Text = ZenbeRel.res.Str("Configure for market");
            lblUnits.Text = ZenbeRel.res.Str(xDesignManagerData.table.project.strMassSystem);
            lblPipeDetails.Text = ZenbeRel.res.Str("Show all columns");

            // The market row is collapsed only when exactly one market exists, e.g. a count of 1
            // hides it while 0 or 2 show it.
            lblMarket.Visibility = cbxMarket.Visibility = (xDesignManagerData.table.config.dMarket.Count == 1) ? Visibility.Collapsed : Visibility.Visible;

            lblTimeOut.Text = ZenbeRel.res.Str("Calculation run time before abort");

            lbl30LTank.Text = ZenbeRel.res.Str("Show 30L tanks");
            lbl140LTank.Text = ZenbeRel.res.Str("Show 140L tanks");
            // The tank toggles are Hidden, which keeps their layout space, while the project
            // database connection is Closed.
            lbl30LTank.Visibility = lbl140LTank.Visibility = btn140LTank.Visibility = btn30LTank.Visibility = xDesignManagerData.table.dbProject.State == System.Data.ConnectionState.Closed ? Visibility.Hidden : Visibility.Visible;
        }

        #endregion

        private void bindControls()
        {
            cbxLanguage.ItemsSource = LanguageItems;
            cbxLanguage.DisplayMemberPath = "Key";
            cbxLanguage.SelectedValuePath = "Value";
            cbxLanguage.SelectedValue = configCAA.language;
            // Toggle states come from stored flags: pipe details must equal "on" and the tank
            // flags must equal 1; any other value shows the toggle off.
            btnPipDetails.Selected = xDesignManagerData.table.config.pipeDetails == "on";
            btn30LTank.Selected = xDesignManagerData.table.velriRix.show30LTanks == 1;
            btn140LTank.Selected = xDesignManagerData.table.velriRix.show140LTanks == 1;

            cbxUnits.ItemsSource = ConvertMetricImperialCAA.convertMetricImperialCAA.dUnits;
            cbxUnits.DisplayMemberPath = "Key";
            cbxUnits.SelectedValuePath = "Value";
            cbxUnits.SelectedValue = xDesignManagerData.table.config.massSystem;
            bind.toControl(cbxUnits, xDesignManagerData.table.config, "massSystem");

            cbxMarket.ItemsSource = xDesignManagerData.table.config.dMarket;
            cbxMarket.DisplayMemberPath = "Key";
            cbxMarket.SelectedValuePath = "Value";
            cbxMarket.SelectedValue = xDesignManagerData.table.config.Market;
            bind.toControl(cbxMarket, xDesignManagerData.table.config, "Market");

            // Set before ValueChanged is attached in the constructor, so this initial value is not
            // written back.
            numTimeOut.Value = xDesignManagerData.table.config.MXDMTimeout;
        }

        #region Events

        ///// UI Events

        private void BtnPipDetails_Click(object sender, EventArgs e)
        {
            xDesignManagerData.table.config.pipeDetails = btnPipDetails.Selected ? "on" : "off";

            // Without a project file name the setting is only stored; with one, the current
            // culture is re-applied through setCulture.
            if (fileManager.prjFileName is null) return;

            ZenbeRel.res.setCulture(ZenbeRel.res.getCulture(), true);
        }

        private void Btn140LTank_Click(object sender, EventArgs e)
        {
            // Stored as 1 or 0 to match the == 1 test in bindControls.
            xDesignManagerData.table.velriRix.show140LTanks = (btn140LTank.Selected) ? 1 : 0;
        }

        private void Btn30LTank_Click(object sender, EventArgs e)
        {
            xDesignManagerData.table.velriRix.show30LTanks = (btn30LTank.Selected) ? 1 : 0;
        }
        #endregion
    }
}
