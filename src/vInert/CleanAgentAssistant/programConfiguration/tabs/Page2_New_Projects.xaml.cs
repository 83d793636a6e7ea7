/*
 * Tab for defaults used by new projects: agent, upstream and downstream pipe quality, nozzle
 * catalog, pipe connection, standard, approval and altitude. The selected agent lives in the
 * static agentInfo. Page_Loaded rebuilds it from the stored System and SystemType numbers, and
 * choosing another agent through the wizard writes those numbers back and rebinds. For each list,
 * bindControls shows a combo box, or a plain text field when there is at most one choice. The pipe
 * quality combos write through their own handlers, and the other lists are passed to
 * bind.toControl.
 */
using System.Linq;
using ControlLib;
using CleanAgentAssistant.helpers;
using xWizard;
using System.Collections.Generic;

namespace CleanAgentAssistant.programConfiguration.tabs
{
    public partial class Page2_New_Projects
    {
        /// <summary>
        /// Static, so every instance of this page shares the last resolved agent; bindControls
        /// reads it and needs it set first.
        /// </summary>
        public static xDesignManagerData.Configuration.AgentInfo agentInfo;

        string radioButtonName;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Page2_New_Projects"/> class.
        /// </summary>

        public Page2_New_Projects()
        {
            InitializeComponent();
        }

        #endregion

        #region Events
        private void BtnAgent_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // After the wizard navigation call returns, the chosen name is read from
            // Page05_SelectAgent.rbAgent and used as the key into dAgentInfo.
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page05_SelectAgent, true, "config");
            //CAA save to xDesignManagerData
            radioButtonName = Page05_SelectAgent.rbAgent;
            agentInfo = xDesignManagerData.Configuration.dAgentInfo[radioButtonName];
            // Agent and system type are stored as ints, the same pair Page_Loaded passes to
            // getAgentInfo to rebuild agentInfo.
            xDesignManagerData.table.config.System = (int)agentInfo.Agent;
            xDesignManagerData.table.config.SystemType = (int)agentInfo.SystemType;

            // Rebinds so the pipe lists, which are set up from agentInfo, follow the new agent.
            bindControls();
        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // agentInfo is resolved before bindControls, which reads it.
            agentInfo = xDesignManagerData.Configuration.getAgentInfo(xDesignManagerData.table.config.System, xDesignManagerData.table.config.SystemType);
            bindControls();
            localize();
            eventsOn();
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            // Removing first keeps repeated Loaded events from attaching the handler twice;
            // removing a handler that is not attached does nothing.
            eventsOff();
            btnAgent.MouseUp += BtnAgent_MouseUp;
        }

        private void eventsOff()
        {
            btnAgent.MouseUp -= BtnAgent_MouseUp;
        }

        public void localize()
        {
            lblSystem.Text = ZenbeRel.res.Str(xDesignManagerData.table.project.strAgent);
            // The pipe and altitude labels use the plant strings directly, while the others go
            // through the resource lookup.
            lblPipeUp.Text = xDesignManagerData.table.plant.Rohrqualitaet_hdStr;
            lblPipeDn.Text = xDesignManagerData.table.plant.RohrqualitaetStr;
            lblNozzle.Text = ZenbeRel.res.Str(xDesignManagerData.table.plant.DuesenkatalogStr);
            lblPipeConnection.Text = ZenbeRel.res.Str("Pipe connection");
            lblStandard.Text = ZenbeRel.res.Str(xDesignManagerData.table.project.strRichtlinie);
            lblApproval.Text = ZenbeRel.res.Str(xDesignManagerData.table.project.strApproval);
            lblAltitude.Text = xDesignManagerData.table.plant.HoeheNNStr;

            btnAgent.ToolTip = ZenbeRel.res.Str("Change agent");
            btnAgent.ImageSource = ZenbeRel.res.imageSource("RenameIcon");
            btnAgent.ImageSourceHover = ZenbeRel.res.imageSource("RenameH");
        }

        private void CmbPipeDn_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The cast passes null through when nothing is selected, so the stored key can become
            // null.
            var key = (string)cmbPipeDn.SelectedValue;
            xDesignManagerData.table.config.PipeQualityDn = key;
        }

        private void CmbPipeUp_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var key = (string)cmbPipeUp.SelectedValue;
            xDesignManagerData.table.config.PipeQualityUp = key;
        }

        #endregion

        private void bindControls()
        {
            // Called with the current agent before the pipe quality dictionaries are read below.
            SystemConfiguration.PipeConfiguration.setPipe(agentInfo, false);

            valAgent.Text = agentInfo.Name;

            // The handlers are detached while the pipe combos are refilled, so setting ItemsSource
            // and SelectedValue here does not write back into config; they are reattached once
            // both combos are done.
            cmbPipeUp.SelectionChanged -= CmbPipeUp_SelectionChanged;
            cmbPipeDn.SelectionChanged -= CmbPipeDn_SelectionChanged;

            // With one choice or fewer, the combo is hidden and the text shows the first entry's
            // DisplayName; this needs at least one entry, since First() throws on an empty
            // sequence.
            if (SystemConfiguration.PipeConfiguration.dPipeQualityUp.Count <= 1)
            {
                cmbPipeUp.Visibility = System.Windows.Visibility.Hidden;
                txtPipeUp.Visibility = System.Windows.Visibility.Visible;
                txtPipeUp.Text = SystemConfiguration.PipeConfiguration.dPipeQualityUp.First().Value.DisplayName;
            }
            else
            {
                cmbPipeUp.Visibility = System.Windows.Visibility.Visible;
                txtPipeUp.Visibility = System.Windows.Visibility.Collapsed;
                cmbPipeUp.ItemsSource = SystemConfiguration.PipeConfiguration.dPipeQualityUp;
                cmbPipeUp.DisplayMemberPath = "Value.DisplayName";
                cmbPipeUp.SelectedValuePath = "Key";
                // Clearing to an empty key before applying the stored one moves the combo off any
                // earlier selection; a stored key not in the list leaves nothing selected.
                cmbPipeUp.SelectedValue = "";
                cmbPipeUp.SelectedValue = xDesignManagerData.table.config.PipeQualityUp;
            }

            if (SystemConfiguration.PipeConfiguration.dPipeQualityDn.Count <= 1)
            {
                cmbPipeDn.Visibility = System.Windows.Visibility.Hidden;
                txtPipeDn.Visibility = System.Windows.Visibility.Visible;
                // Same single-choice rule as the upstream pipe, including the need for at least
                // one entry.
                txtPipeDn.Text = SystemConfiguration.PipeConfiguration.dPipeQualityDn.First().Value.DisplayName;
            }
            else
            {
                cmbPipeDn.Visibility = System.Windows.Visibility.Visible;
                txtPipeDn.Visibility = System.Windows.Visibility.Collapsed;
                cmbPipeDn.ItemsSource = SystemConfiguration.PipeConfiguration.dPipeQualityDn;
                cmbPipeDn.DisplayMemberPath = "Value.DisplayName";
                cmbPipeDn.SelectedValuePath = "Key";
                cmbPipeDn.SelectedValue = "";
                cmbPipeDn.SelectedValue = xDesignManagerData.table.config.PipeQualityDn;
            }

            cmbPipeUp.SelectionChanged += CmbPipeUp_SelectionChanged;
            cmbPipeDn.SelectionChanged += CmbPipeDn_SelectionChanged;

            // SelectedValue is set from config before bind.toControl is given the same object and
            // property name; the connection list below follows the same pattern.
            cbxNozzle.ItemsSource = xDesignManagerData.table.config.dNozzle;
            cbxNozzle.DisplayMemberPath = "Key";
            cbxNozzle.SelectedValuePath = "Value";
            cbxNozzle.SelectedValue = xDesignManagerData.table.config.nozzle;
            bind.toControl(cbxNozzle, xDesignManagerData.table.config, "nozzle");

            cbxPipeConnection.ItemsSource = xDesignManagerData.table.config.dConnection;
            cbxPipeConnection.DisplayMemberPath = "Key";
            cbxPipeConnection.SelectedValuePath = "Value";
            cbxPipeConnection.SelectedValue = xDesignManagerData.table.config.connection;
            bind.toControl(cbxPipeConnection, xDesignManagerData.table.config, "connection");


            var test = xDesignManagerData.table.systemConfig.getGuidlineForMarket();
            // With at most one standard, the text field shows valRichtlinie and the only key is
            // written to config.guideline, e.g. keys {4} store 4; g[0] needs at least one key.
            if (test.Count <= 1)
            {
                cbxStandard.Visibility = System.Windows.Visibility.Collapsed;
                txtStandard.Visibility = System.Windows.Visibility.Visible;
                txtStandard.Text= xDesignManagerData.table.project.valRichtlinie;

                List<int> g = [..test.Keys];
                xDesignManagerData.table.config.guideline = g[0];
            }
            else
            {
                cbxStandard.Visibility = System.Windows.Visibility.Visible;
                txtStandard.Visibility = System.Windows.Visibility.Collapsed;

                cbxStandard.ItemsSource = test;
                cbxStandard.DisplayMemberPath = "Value";
                cbxStandard.SelectedValuePath = "Key";
                cbxStandard.SelectedValue = xDesignManagerData.table.config.guideline;
                bind.toControl(cbxStandard, xDesignManagerData.table.config, "guideline");
            }

            var app = xDesignManagerData.table.systemConfig.dApproval();
            // Unlike the standard, a single approval is only displayed, and config.approval is
            // left as it is.
            if (app.Count <= 1)
            {
                cbxApproval.Visibility = System.Windows.Visibility.Collapsed;
                txtApproval.Visibility = System.Windows.Visibility.Visible;
                txtApproval.Text = xDesignManagerData.table.project.valApproval;
            }
            else
            {
                cbxApproval.Visibility = System.Windows.Visibility.Visible;
                txtApproval.Visibility = System.Windows.Visibility.Collapsed;
                cbxApproval.ItemsSource = app;
                cbxApproval.DisplayMemberPath = "Value";
                cbxApproval.SelectedValuePath = "Key";
                cbxApproval.SelectedValue = xDesignManagerData.table.config.approval;
                bind.toControl(cbxApproval, xDesignManagerData.table.config, "approval");
            }

            bind.toControl(numAltitude, xDesignManagerData.table.config, "altitude");
            // The limits cover the same range in either unit: -914 m to 5000 m, about -3000 ft to
            // 16404 ft at 3.2808 ft per metre.
            numAltitude.MinValue = ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric ? -914 : -3000;
            numAltitude.MaxValue = ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric ? 5000 : 16404;
            numAltitude.Increment = 100;
            numAltitude.DecimalPlaces = 0;
            numAltitude.UnitsWidth = 25;
            numAltitude.Units = ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet;
            // Built from the limits just set, e.g. metric gives "Min: -914 to Max: 5000".
            numAltitude.ToolTip = "Min: " + numAltitude.MinValue + " to Max: " + numAltitude.MaxValue;
        }
    }
}
