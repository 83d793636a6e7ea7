/*
 * Edits the single supply record by setting the page DataContext to the supply table: supply name,
 * node, hose allowance, and static and residual pressure and flow. In wizard mode it also shows
 * the current message and a Done button that closes the wizard window. Load detects wizard mode
 * from the navigation URI, then localizes, binds, subscribes and applies the width-dependent
 * layout; unload removes the subscriptions. Supply, project, unit-system and localization changes
 * re-run localize and/or bindControls. NodeNameValidationRule reports duplicate node names through
 * a static flag that the Done button checks.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using RevitCmdNameSpace;
using ControlLib;
using vCalc.tabs;

namespace vCalc.frames
{
    public partial class frame03_Source : Page
    {
        /// <summary>
        /// Page_Loaded sets this before calling localize, which reads it to show or hide the
        /// message label and the Done button.
        /// </summary>
        bool pageSourceIsWizard;

        public frame03_Source()
        {
            InitializeComponent();
            // Subscribed in the constructor and again in eventsOn; eventsOff removes these two
            // when the page is unloaded.
            frame_Messages.showMeError += Frame_Messages_showMeError;
            vCalcData.Messages.showMeError += Frame_Messages_showMeError;
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // A "close" action returns before doing anything, so closing a project neither
            // relocalizes nor rebinds the page.
            if (action == "close") return;
            localize();
            bindControls();
        }

        private void eventsOff()
        {
            vCalcData.Supply.supplyChangedEvent -= Supply_supplyChangedEvent;
            res.localizationEvent -= localize;
            vCalc.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            // page events
            this.SizeChanged -= frame03_Source_SizeChanged;
            ConvertMetricImperial.massSystemChangedEvent -= frame03_Source_massSystemChangedEvent;
            this.btnShowMe.MouseEnter -= btnShowMe_MouseEnter;
            this.btnShowMe.MouseLeave -= btnShowMe_MouseLeave;
            this.btnShowMe.MouseUp -= btnShowMe_MouseUp;
            this.btnNext.Click -= btnNext_Click;

            // window events
            if (DalsaVia.appInfo.wizardWindow != null)
            {
                DalsaVia.appInfo.wizardWindow.Closing -= WizardWindow_Closing;
            }
            vCalcData.Messages.messagesChanged -= Messages_messagesChanged;
            frame_Messages.showMeError -= Frame_Messages_showMeError;
            vCalcData.Messages.showMeError -= Frame_Messages_showMeError;
        }

        private void eventsOn()
        {
            // Clearing first means each handler is attached exactly once. This includes the two
            // showMeError handlers the constructor already added, and it holds when the page is
            // loaded more than once.
            eventsOff();
            vCalcData.Supply.supplyChangedEvent += Supply_supplyChangedEvent;
            res.localizationEvent += localize;
            vCalc.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            // page events
            this.SizeChanged += frame03_Source_SizeChanged;
            ConvertMetricImperial.massSystemChangedEvent += frame03_Source_massSystemChangedEvent;
            this.btnShowMe.MouseEnter += btnShowMe_MouseEnter;
            this.btnShowMe.MouseLeave += btnShowMe_MouseLeave;
            this.btnShowMe.MouseUp += btnShowMe_MouseUp;
            this.btnNext.Click += btnNext_Click;

            // window events
            if (DalsaVia.appInfo.wizardWindow != null)
            {
                DalsaVia.appInfo.wizardWindow.Closing += WizardWindow_Closing;
            }
            vCalcData.Messages.messagesChanged += Messages_messagesChanged;
            frame_Messages.showMeError += Frame_Messages_showMeError;
            vCalcData.Messages.showMeError += Frame_Messages_showMeError;
        }

        /// <summary>
        /// The four numeric boxes are pushed to their bound source first, so values typed but not
        /// yet committed are validated. The wizard window closes only if the last node-name
        /// validation found no duplicate and validate_static_residual_pressure returns 0.
        /// </summary>
        private void btnNext_Click(object sender, EventArgs e)
        {
            // update bindings on textboxes on change and not on lose focus
            numHoseAllowance.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            numStaticPressure.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            numResidualPressure.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            numResidualflow.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            if (NodeNameValidationRule.errorsExist) return;
            if (vCalcData.table.supply.validate_static_residual_pressure() != 0) return;

            if (DalsaVia.appInfo.wizardWindow != null)
            {
                DalsaVia.appInfo.wizardWindow.Close();
            }
        }

        private void WizardWindow_Closing(object sender, CancelEventArgs e)
        {
        }

        private void Supply_supplyChangedEvent(string name)
        {
            bindControls();
        }

        private void frame03_Source_massSystemChangedEvent(long newMassSystem)
        {
            localize();
            bindControls();
        }

        private void frame03_Source_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                // WindowWidth is the width of the hosting window. Above 400, the three label/stack
                // pairs sit in columns 2 and 3 of rows 0 to 2. At 400 or less they drop to columns
                // 0 and 1 of rows 3 to 5. For example, at width 350 the residual pressure label
                // goes to row 4, column 0, and its stack to row 4, column 1.
                double width = WindowWidth;
                lblStaticPressure.SetValue(Grid.RowProperty, width > 400 ? 0 : 3);
                lblStaticPressure.SetValue(Grid.ColumnProperty, width > 400 ? 2 : 0);
                stkStaticPressure.SetValue(Grid.RowProperty, width > 400 ? 0 : 3);
                stkStaticPressure.SetValue(Grid.ColumnProperty, width > 400 ? 3 : 1);

                lblResidualPressure.SetValue(Grid.RowProperty, width > 400 ? 1 : 4);
                lblResidualPressure.SetValue(Grid.ColumnProperty, width > 400 ? 2 : 0);
                stkResidualPressure.SetValue(Grid.RowProperty, width > 400 ? 1 : 4);
                stkResidualPressure.SetValue(Grid.ColumnProperty, width > 400 ? 3 : 1);

                lblResidualflow.SetValue(Grid.RowProperty, width > 400 ? 2 : 5);
                lblResidualflow.SetValue(Grid.ColumnProperty, width > 400 ? 2 : 0);
                stkResidualflow.SetValue(Grid.RowProperty, width > 400 ? 2 : 5);
                stkResidualflow.SetValue(Grid.ColumnProperty, width > 400 ? 3 : 1);
            }
            catch
            {
            }
        }

        private void btnShowMe_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Entering the button sends mode 0, leaving sends mode 1 and clicking sends mode 2. A
            // click also raises the node zoom event for the same node id.
            HACommands.showMe(vCalcData.table.supply.NodeId, 2);
            vCalcData.table.nodeNames.CallNodeZoomEvent(vCalcData.table.supply.NodeId);
        }

        private void btnShowMe_MouseLeave(object sender, MouseEventArgs e)
        {
            HACommands.showMe(vCalcData.table.supply.NodeId, 1);
        }

        private void btnShowMe_MouseEnter(object sender, MouseEventArgs e)
        {
            HACommands.showMe(vCalcData.table.supply.NodeId, 0);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            pageSourceIsWizard = NavigationService.CurrentSource.ToString().Contains("?wizard");

            localize();
            bindControls();
            eventsOn();
            // Called once with null arguments so the layout matches the current width before any
            // resize occurs; the handler uses neither argument.
            frame03_Source_SizeChanged(null, null);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        public void localize(string name = "")
        {
            lblSupplyName.Text = res.Str("Supply Name");
            lblNode.Text = res.Str("Node");
            lblHoseAllowance.Text = res.Str("Hose Allowance");
            lblStaticPressure.Text = res.Str("Static pressure");
            lblResidualPressure.Text = res.Str("Residual pressure");
            lblResidualflow.Text = res.Str("Residual flow");

            unitsHoseAllowance.Text = ConvertMetricImperial.strGpm;
            unitsStaticPressure.Text = ConvertMetricImperial.strPsi;
            unitsResidualPressure.Text = ConvertMetricImperial.strPsi;
            unitsResidualflow.Text = ConvertMetricImperial.strGpm;

            btnShowMe.ToolTip = res.Str("Show in revit");
            btnShowMe.ImageSource = res.imageSource("showMe");
            btnShowMe.ImageSourceHover = res.imageSource("showMe_H");

            btnNext.Text = res.Str("Done");

            // If there is no messages table, the label gets an empty string instead of a null.
            lblMessage.Text = vCalcData.table.messages?.getCurrentMessage() ?? "";
            // The chained assignment gives the message label and the Done button the same
            // visibility.
            lblMessage.Visibility = btnNext.Visibility = pageSourceIsWizard ? Visibility.Visible : Visibility.Collapsed;
        }

        private void bindControls()
        {
            // With no supply table or no rows, DataContext is left as it was.
            if (vCalcData.table.supply == null || vCalcData.table.supply.dt.Rows.Count == 0)
            {
                return;
            }
            // Resetting to null first makes the bindings re-read their values even when the same
            // supply object is assigned again.
            DataContext = null;
            DataContext = vCalcData.table.supply;
        }

        private void Frame_Messages_showMeError(string action, string tableName, long recId, string SortMemberPath)
        {
            if (DalsaVia.appInfo.mainWindow == null) return;
            // Only errors from the supply table switch the main window to tab index 3; errors from
            // other tables are ignored here.
            if (tableName == vCalcData.table.supply.TableName)
            {
                DalsaVia.appInfo.mainWindow.mainTabControl.SelectedIndex = 3;
            }
        }

        private void ShowMe_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vCalcData.table.messages.ShowMeMessage();
        }

        private void imgShowURL_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vCalcData.table.messages.ShowUrl();
        }

        private void Messages_messagesChanged(string action, string msg = "", string msgGid = "", string msgUrl = "")
        {
            // The handler is removed before being conditionally re-added, so the label has at most
            // one click handler. The label is clickable only for messages that carry a gid.
            lblMessage.MouseUp -= ShowMe_MouseUp;
            if (msgGid != "")
            {
                lblMessage.MouseUp += ShowMe_MouseUp;
            }

            lblMessage.Text = msg;
            lblMessage.ToolTip = msg;
        }
    }

    public class NodeNameValidationRule : ValidationRule
    {
        /// <summary>
        /// Static, so it is shared across all instances and holds the outcome of the most recent
        /// validation.
        /// </summary>
        public static bool errorsExist = false;
        /// <summary>
        /// The flag is reset on each call. The result is valid when duplicate prevention is off or
        /// checkNodeName returns false. Otherwise a message box is shown, the flag is set and an
        /// invalid result is returned.
        /// </summary>
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            errorsExist = false;
            if (vCalcData.table.nodeNames.preventDuplicateNodeNames == false)
            {
                return ValidationResult.ValidResult;
            }
            string nodeName = (string)value;
            if (!vCalcData.table.nodeNames.checkNodeName(nodeName))
            {
                return ValidationResult.ValidResult;
            }

            MsgBox.Show(res.Str("Node name already exists."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            errorsExist = true;
            return new ValidationResult(false, "Node name already exists");
        }
    }
}
