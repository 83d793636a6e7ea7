/*
 * Backs the New Projects tab: it shows the current agent and lets the user pick pipe qualities,
 * nozzle, pipe connection, guideline, approval and altitude, writing the choices into
 * table.config. On load, the static agentInfo is looked up from table.config.System and
 * SystemType. bindControls then rebuilds every list from that agent through
 * SystemConfiguration.PipeConfiguration.setPipe and table.systemConfig. When a list has at most
 * one entry, its combo box gives way to a text box. The agent button opens the wizard's agent
 * page, copies the chosen agent back into table.config and rebuilds the controls.
 */
using CleanAgentAssistant.configNameSpace;
using CleanAgentAssistant.helpers;
using ControlLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeRel;
using xDesignManagerData;
using static xDesignManagerData.Configuration;
using xWizard;
using static SystemConfiguration.PipeConfiguration;
using Page = System.Windows.Controls.Page;

namespace CleanAgentAssistant.programConfiguration.tabs
{
    /// <summary>
    /// Interaction logic for Page2_New_Projects.xaml
    /// </summary>
    public partial class Page2_New_Projects : Page
    {
        /// <summary>
        /// Static, so the agent chosen here is held at type level and outlives any single instance
        /// of the page. It is read by bindControls.
        /// </summary>
        public static AgentInfo agentInfo;
        string radioButtonName;
        public Page2_New_Projects()
        {
            InitializeComponent();

        }

        //---Pressing the agent button
        private void BtnAgent_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Give the wizard information about wanting to change agent
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page05_SelectAgent, true, "config", false);
            // This read happens after goToPage returns, so it picks up whatever radio button name
            // Page05_SelectAgent holds at that point. The name must be a key of
            // Configuration.dAgentInfo, because the lookup below uses the indexer.
            radioButtonName = Page05_SelectAgent.rbAgent;

            agentInfo = Configuration.dAgentInfo[radioButtonName];
            // The agent and system type are stored as ints in table.config. Page_Loaded turns them
            // back into agentInfo through Configuration.getAgentInfo.
            table.config.System = (int)agentInfo.Agent;
            table.config.SystemType = (int)agentInfo.SystemType;

            // Rebuilds the page so that the pipe, guideline and approval lists match the newly
            // chosen agent.
            bindControls();
        }

        #region Event handlers: page events

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // agentInfo must be set before bindControls runs, because bindControls passes it to
            // setPipe and shows its name.
            agentInfo = Configuration.getAgentInfo(table.config.System, table.config.SystemType);

            bindControls();
            localize();
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            // Detaching first means Loaded can fire more than once, for example when the tab is
            // revisited, without BtnAgent_MouseUp being attached twice.
            eventsOff();

            btnAgent.MouseUp += BtnAgent_MouseUp;
        }

        private void eventsOff()
        {
            btnAgent.MouseUp -= BtnAgent_MouseUp;
        }

        #endregion

        public void localize()
        {
            lblSystem.Text = res.Str(table.project.strAgent);
            // The pipe and altitude labels take their text from table.plant as it is. The other
            // labels are passed through res.Str.
            lblPipeUp.Text = table.plant.Rohrqualitaet_hdStr;
            lblPipeDn.Text = table.plant.RohrqualitaetStr;
            lblNozzle.Text = res.Str(table.plant.DuesenkatalogStr);
            lblPipeConnection.Text = res.Str("Pipe connection");
            lblStandard.Text = res.Str(table.project.strRichtlinie);
            lblApproval.Text = res.Str(table.project.strApproval);
            lblAltitude.Text = table.plant.HoeheNNStr;

            btnAgent.ToolTip = res.Str("Change agent");
            btnAgent.ImageSource = res.imageSource("RenameIcon");
            btnAgent.ImageSourceHover = res.imageSource("RenameH");
        }

        #region Component events

        //---Pipe qualities
        private void CmbPipeDn_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The cast expects the combo box's SelectedValuePath of "Key" to yield a string key of
            // dPipeQualityDn.
            string pipeQuality = (string)cmbPipeDn.SelectedValue;
            table.config.PipeQualityDn = pipeQuality;
        }

        private void CmbPipeUp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string pipeQuality = (string)cmbPipeUp.SelectedValue;
            table.config.PipeQualityUp = pipeQuality;
        }

        #endregion

        //---Bind controls to database 
        private void bindControls()
        {
            // Runs first, because it fills dPipeQualityUp and dPipeQualityDn for the current
            // agent, and those are read below.
            SystemConfiguration.PipeConfiguration.setPipe(agentInfo, false);

            //-- Agent with fixed text
            valAgent.Text = agentInfo.Name;


            //---Pipe material and quality upstream
            cmbPipeUp.SelectionChanged -= CmbPipeUp_SelectionChanged;
            // Both handlers stay detached while the lists are refilled. Setting SelectedValue to
            // "" and changing ItemsSource would otherwise raise SelectionChanged and overwrite
            // PipeQualityUp and PipeQualityDn in table.config.
            cmbPipeDn.SelectionChanged -= CmbPipeDn_SelectionChanged;

            // When the agent offers one quality, that quality's DisplayName is shown as fixed text
            // instead of a combo box. This branch expects at least one entry, because First() is
            // called.
            if (SystemConfiguration.PipeConfiguration.dPipeQualityUp.Count <= 1)    // Only one materia/quality available
            {
                cmbPipeUp.Visibility = Visibility.Hidden;
                txtPipeUp.Visibility = Visibility.Visible;
                txtPipeUp.Text = SystemConfiguration.PipeConfiguration.dPipeQualityUp.First().Value.DisplayName;
            }
            else
            {
                cmbPipeUp.Visibility = Visibility.Visible ;
                txtPipeUp.Visibility = Visibility.Collapsed;
                cmbPipeUp.ItemsSource = SystemConfiguration.PipeConfiguration.dPipeQualityUp;   //To make it refresh
                cmbPipeUp.DisplayMemberPath = "Value.DisplayName";
                cmbPipeUp.SelectedValuePath = "Key";
                // The selection is cleared first so that assigning the stored key on the next line
                // registers as a change.
                cmbPipeUp.SelectedValue = "";   //To make it refresh
                cmbPipeUp.SelectedValue = table.config.PipeQualityUp;
            }

            //---Pipe material and quality downstream
            if (SystemConfiguration.PipeConfiguration.dPipeQualityDn.Count <= 1)    // Only one materia/quality available
            {
                cmbPipeDn.Visibility = Visibility.Hidden;
                txtPipeDn.Visibility = Visibility.Visible;
                txtPipeDn.Text = SystemConfiguration.PipeConfiguration.dPipeQualityDn.First().Value.DisplayName;
            }
            else
            {
                cmbPipeDn.Visibility = Visibility.Visible;
                txtPipeDn.Visibility = Visibility.Collapsed;
                cmbPipeDn.ItemsSource = SystemConfiguration.PipeConfiguration.dPipeQualityDn;   //To make it refresh
                cmbPipeDn.DisplayMemberPath = "Value.DisplayName";
                cmbPipeDn.SelectedValuePath = "Key";
                cmbPipeDn.SelectedValue = "";   //To make it refresh
                cmbPipeDn.SelectedValue = table.config.PipeQualityDn;
            }
            // The handlers are attached again only after both combo boxes hold the stored values,
            // so from here on only user changes reach table.config.
            cmbPipeUp.SelectionChanged += CmbPipeUp_SelectionChanged;
            cmbPipeDn.SelectionChanged += CmbPipeDn_SelectionChanged;

            //---Nozzle
            cbxNozzle.ItemsSource = table.config.dNozzle;
            cbxNozzle.DisplayMemberPath = "Key";
            cbxNozzle.SelectedValuePath = "Value";
            cbxNozzle.SelectedValue = table.config.nozzle;
            bind.toControl(cbxNozzle, table.config, "nozzle");

            //---Pipe connection
            cbxPipeConnection.ItemsSource = table.config.dConnection;
            cbxPipeConnection.DisplayMemberPath = "Key";
            cbxPipeConnection.SelectedValuePath = "Value";
            cbxPipeConnection.SelectedValue = table.config.connection;
            bind.toControl(cbxPipeConnection, table.config, "connection");

            //---Guideline
            #region
            Dictionary<int, string> guidelineMarket = table.systemConfig.getGuidlineForMarket();

            // With one guideline available, its key is written into table.config.guideline as well
            // as shown as text. This keeps the config in step with the only possible choice.
            if (guidelineMarket.Count <= 1)    // The requested agent only has one selectable, collapse combobox and enable textbox
            {
                cbxStandard.Visibility = Visibility.Collapsed;
                txtStandard.Visibility = Visibility.Visible;
                txtStandard.Text = table.project.valRichtlinie;
                // Put the only availiable guidline into Table.config.guideline
                List<int> keyList = guidelineMarket.Keys.ToList<int>();
                table.config.guideline = keyList[0];
            }
            else {
                cbxStandard.Visibility = Visibility.Visible;
                txtStandard.Visibility = Visibility.Collapsed;

                cbxStandard.ItemsSource = guidelineMarket;
                cbxStandard.DisplayMemberPath = "Value";
                cbxStandard.SelectedValuePath = "Key";
                cbxStandard.SelectedValue = table.config.guideline;
                bind.toControl(cbxStandard, table.config, "guideline");
            }
            #endregion

            //---Approval
            #region
            Dictionary<int, string> approvals = table.systemConfig.dApproval();

            // In the single-approval branch only the text is shown. Unlike the guideline branch,
            // nothing is written to table.config.approval.
            if (approvals.Count <= 1)    // The requested agent only has one selectable, collapse combobox and enable textbox
            {
                cbxApproval.Visibility = Visibility.Collapsed;
                txtApproval.Visibility = Visibility.Visible;
                txtApproval.Text = table.project.valApproval;
            }
            else
            {
                cbxApproval.Visibility = Visibility.Visible;
                txtApproval.Visibility = Visibility.Collapsed;

                cbxApproval.ItemsSource = approvals;
                cbxApproval.DisplayMemberPath = "Value";
                cbxApproval.SelectedValuePath = "Key";
                cbxApproval.SelectedValue = table.config.approval;
                bind.toControl(cbxApproval, table.config, "approval");
            }
            #endregion

            //---Altitude
            bind.toControl(numAltitude, table.config, "altitude");

            // The limits depend on the unit system. The metric range of -914 to 5000 matches the
            // imperial range of -3000 to 16404, since 5000 × 3.28084 ≈ 16404.
            double dMin = ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric ? -914 : -3000;
            double dMax = ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric ? 5000 : 16404;
            numAltitude.MinValue = dMin;
            numAltitude.MaxValue = dMax;
            numAltitude.Increment = 100.0;
            numAltitude.DecimalPlaces = 0;
            numAltitude.UnitsWidth = 25;
            numAltitude.Units = ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet;
            // The tooltip is built from the limits just set, for example "Min: -914 to Max: 5000"
            // in metric.
            numAltitude.ToolTip = "Min: " + numAltitude.MinValue.ToString() + " to Max: " + numAltitude.MaxValue.ToString();

        }
    }
}
