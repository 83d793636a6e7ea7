/*
 * Wizard page for choosing an extinguishing agent and system type with radio buttons. When objData
 * is non-null, the page works in update mode: clicks do not write to systemConfig, the selection
 * is read from Page2_New_Projects.agentInfo, and Next closes the window. Otherwise each click
 * stores the button name in systemConfig, and Next goes to Page10_Config. localize fills labels
 * and checks from the stored agent info, and it runs again whenever the config changes, so the
 * checks follow what Rb_Click saved.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CAA2.Testing;
using CleanAgentAssistant.helpers;
using BelsaVia;
using xDesignManagerData;
using static CleanAgentAssistant.programConfiguration.tabs;
using Tests = CAA2.Testing.Tests;

namespace xWizard
{
    /// <summary>
    /// Interaction logic for Page10_Select_Agent.xaml
    /// </summary>
    public partial class Page05_SelectAgent : Page
    {
        private bool updateConfig = false;
        /// <summary>
        /// Static, so the last clicked button name is shared by every instance of the page.
        /// </summary>
        public static string rbAgent { get; set; } // selected button

        public Page05_SelectAgent(object objData) // this object is the settings values
        {
            DalsaVia.appInfo.CAAWizardWindow.Width = 300;
            // Uses 170 when isAmericas because localize then collapses the CO2 and halocarbon
            // groups and the IG541 and IG55 buttons; otherwise 300.
            DalsaVia.appInfo.CAAWizardWindow.Height = table.config.isAmericas ? 170 : 300;

            InitializeComponent();
            // Only null versus non-null matters; the object's contents are not read here.
            updateConfig = objData != null;
            localize();

        }
        private void Rb_Click(object sender, RoutedEventArgs e)
        {
            // Assumes the sender is a RadioButton and uses its Name as the key, so clicking
            // rbArgonPR sets rbAgent to "rbArgonPR".
            rbAgent = ((RadioButton)sender).Name;
            if (!updateConfig)
            {
                table.systemConfig.set(rbAgent); // update the config
            }
        }


        public void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // for testing: records the page that was loaded
            eventsOn();
            // Raised after the events are hooked, so a test reacting to this page sees its
            // handlers attached.
            Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page05_SelectAgent);
        }
        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            eventsOff();
            xDesignManagerData.ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            btnNext.Click += this.BtnNext_Click;
            btnPrev.Click += this.BtnPrev_Click;
        }
        private void eventsOff()
        {
            xDesignManagerData.ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            btnNext.Click -= this.BtnNext_Click;
            btnPrev.Click -= this.BtnPrev_Click;
        }

        // events

        private void BtnNext_Click(object sender, EventArgs e)
        {
            // In update mode Next closes the window instead of moving on, since the wizard path is
            // not used.
            if (updateConfig) { DalsaVia.appInfo.CAAWizardWindow.Close(); return; }

            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page10_Config);
        }
        private void BtnPrev_Click(object sender, EventArgs e)
        {
            btnPrev.Selected = false;

            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page05_SelectAgent);
        }
        /// <summary>
        /// Fires after systemConfig.set stores a selection, so localize re-reads currentAgentInfo
        /// and the checks match the stored agent.
        /// </summary>
        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            localize();
        }

        public void Window_Loaded(object sender, RoutedEventArgs e)
        {

            localize();
        }

        public void localize()
        {
            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = ZenbeRel.res.Str("Select Agent");

            // The same button reads Ok in update mode and Next otherwise.
            btnNext.Text   = updateConfig ? ZenbeRel.res.Str("Ok") : ZenbeRel.res.Str("Next");
            btnPrev.Text   = ZenbeRel.res.Str("Prev");
            // Prev is hidden every time localize runs.
            btnPrev.Visibility = Visibility.Hidden;

            // Each lookup key is the radio button's own name through nameof, so renaming a button
            // in the XAML changes the key it looks up.
            rb1230.Content = xDesignManagerData.Configuration.dAgentInfo[nameof(rb1230)].Name;
            rbArgonCF.Content = xDesignManagerData.Configuration.dAgentInfo[nameof(rbArgonCF)].Name;
            rbArgonPR.Content = xDesignManagerData.Configuration.dAgentInfo[nameof(rbArgonPR)].Name;
            rbIG541CF.Content = xDesignManagerData.Configuration.dAgentInfo[nameof(rbIG541CF)].Name;
            rbIG541PR.Content = xDesignManagerData.Configuration.dAgentInfo[nameof(rbIG541PR)].Name;
            rbIG55CF.Content    = xDesignManagerData.Configuration.dAgentInfo[nameof(rbIG55CF)].Name;
            rbIG55PR.Content    = xDesignManagerData.Configuration.dAgentInfo[nameof(rbIG55PR)].Name;
            rbNitrogenCF.Content = xDesignManagerData.Configuration.dAgentInfo[nameof(rbNitrogenCF)].Name;
            rbNitrogenPR.Content = xDesignManagerData.Configuration.dAgentInfo[nameof(rbNitrogenPR)].Name;
            rbCO2HP.Content = xDesignManagerData.Configuration.dAgentInfo[nameof(rbCO2HP)].Name;
            rbCO2LP.Content = xDesignManagerData.Configuration.dAgentInfo[nameof(rbCO2LP)].Name;

            // A chained assignment gives all six elements the same value.
            groupCO2.Visibility =
            groupHalo.Visibility =
            rbIG541CF.Visibility =
            rbIG541PR.Visibility =
            rbIG55CF.Visibility =
            rbIG55PR.Visibility =  xDesignManagerData.table.config.isAmericas? Visibility.Collapsed : Visibility.Visible;

            // Update mode reads the new-project tab's agent; otherwise it reads the current system
            // configuration.
            var info = updateConfig ? CleanAgentAssistant.programConfiguration.tabs.Page2_New_Projects.agentInfo : table.systemConfig.currentAgentInfo;
            var agent = info.Agent;
            var type = info.SystemType;

            // fill fields
            rb1230.IsChecked = agent == xDesignManagerData.Configuration.eAgent.MX1230;

            // The inert-gas buttons come in CF and PR pairs that need both agent and type to
            // match. For example, Argon with OXEOPRO checks only rbArgonPR, and a type that is
            // neither leaves both unchecked.
            rbArgonCF.IsChecked = agent == xDesignManagerData.Configuration.eAgent.Argon && type == xDesignManagerData.Configuration.eSystemType.OXEOCF;
            rbArgonPR.IsChecked = agent == xDesignManagerData.Configuration.eAgent.Argon && type == xDesignManagerData.Configuration.eSystemType.OXEOPRO;
            rbIG541CF.IsChecked = agent == xDesignManagerData.Configuration.eAgent.IG541 && type == xDesignManagerData.Configuration.eSystemType.OXEOCF;
            rbIG541PR.IsChecked = agent == xDesignManagerData.Configuration.eAgent.IG541 && type == xDesignManagerData.Configuration.eSystemType.OXEOPRO;
            rbIG55CF.IsChecked = agent == xDesignManagerData.Configuration.eAgent.IG55 && type == xDesignManagerData.Configuration.eSystemType.OXEOCF;
            rbIG55PR.IsChecked = agent == xDesignManagerData.Configuration.eAgent.IG55 && type == xDesignManagerData.Configuration.eSystemType.OXEOPRO;

            rbNitrogenCF.IsChecked = agent == xDesignManagerData.Configuration.eAgent.Nitrogen && type == xDesignManagerData.Configuration.eSystemType.OXEOCF;
            rbNitrogenPR.IsChecked = agent == xDesignManagerData.Configuration.eAgent.Nitrogen && type == xDesignManagerData.Configuration.eSystemType.OXEOPRO;

            // The CO2 buttons depend only on the agent, like rb1230.
            rbCO2HP.IsChecked = agent == xDesignManagerData.Configuration.eAgent.Co2hp;
            rbCO2LP.IsChecked = agent == xDesignManagerData.Configuration.eAgent.Co2lp;
        }
    }
}
