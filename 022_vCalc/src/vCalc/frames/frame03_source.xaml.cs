/*
 * Shows and edits the supply record (hose allowance, static and residual pressure, residual flow)
 * by binding the page's DataContext to vCalcData.table.supply, and keeps it current through global
 * events. Page_Loaded reads whether the page was opened with a "?wizard" query, then localizes,
 * binds, subscribes through eventsOn and applies the width-dependent layout; Page_Unloaded
 * unsubscribes through eventsOff. Supply, project, mass-system and localization events all lead
 * into localize, bindControls or both. In wizard use a Done button pushes pending edits, runs the
 * node-name and pressure checks and closes the wizard window only if both pass, reading the
 * duplicate-name result from NodeNameValidationRule's static flag.
 */
using ControlLib;
using Microsoft.Win32;
using BelsaVia;
using vCalc.helpers;
using RevitCmdNameSpace;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using vCalc.tabs;
using vCalcData;

namespace vCalc.frames
{
    /// <summary>
    /// Interaction logic for frame03_Source.xaml.
    /// </summary>
    public partial class frame03_Source : Page
    {
        public frame03_Source()
        {
            InitializeComponent();
            // Subscribed in the constructor and again in eventsOn; eventsOff removes these two
            // when the page is unloaded.
            vCalc.tabs.frame_Messages.showMeError += new vCalc.tabs.frame_Messages.showMeErrorDelegate(Frame_Messages_showMeError);
            vCalcData.Messages.showMeError += new vCalcData.Messages.showMeErrorDelegate(Frame_Messages_showMeError);
        }
        /// <summary>
        /// Any action except "close" relabels and rebinds, so a newly opened or created project
        /// shows its own supply values.
        /// </summary>
        private void FileManager_projectChangedEvent(Boolean bInitial, Boolean bNewProject, string action)
        {
            if (action == "close") return;
            localize();
            bindControls();
        }
        #region Events
        /// <summary>
        /// Set on each load from the navigation URI; localize uses it to show the message label and
        /// Done button only when the page runs inside the wizard.
        /// </summary>
        bool pageSourceIsWizard = false;
        /// <summary>
        /// Removes every handler eventsOn adds; removing a delegate that was never added is a
        /// no-op, so this can run before anything was subscribed.
        /// </summary>
        private void eventsOff()
        {
            vCalcData.Supply.supplyChangedEvent -= new vCalcData.Supply.supplyChangedEventDelegate(Supply_supplyChangedEvent);
            ZenbeRel.res.localizationEvent -= new ZenbeRel.res.localizationEventDelegate(localize);
            vCalc.helpers.fileManager.projectChangedEvent -= new vCalc.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            this.SizeChanged -= new System.Windows.SizeChangedEventHandler(Frame03_Source_SizeChanged);
            BelsaVia.ConvertMetricImperial.massSystemChangedEvent -= new BelsaVia.ConvertMetricImperial.massSystemChangedEventDelegate(Frame03_Source_massSystemChangedEvent);
            btnShowMe.MouseEnter -= new MouseEventHandler(BtnShowMe_MouseEnter);
            btnShowMe.MouseLeave -= new MouseEventHandler(BtnShowMe_MouseLeave);
            btnShowMe.MouseUp -= new MouseButtonEventHandler(BtnShowMe_MouseUp);
            btnNext.Click -= new EventHandler(BtnNext_Click); 
            // The wizard window can be null, so its Closing handler is only touched when the
            // window exists.
            if (DalsaVia.appInfo.wizardWindow != null)
                DalsaVia.appInfo.wizardWindow.Closing -= new System.ComponentModel.CancelEventHandler(WizardWindow_Closing);

            vCalcData.Messages.messagesChanged -= new vCalcData.Messages.messagesChangedEventDelegate(Messages_messagesChanged);
            vCalc.tabs.frame_Messages.showMeError -= new vCalc.tabs.frame_Messages.showMeErrorDelegate(Frame_Messages_showMeError);
            vCalcData.Messages.showMeError -= new vCalcData.Messages.showMeErrorDelegate(Frame_Messages_showMeError);
        }

        private void eventsOn()
        {
            // Unsubscribing first keeps each handler attached once even when the page is loaded
            // repeatedly, and it also replaces the two showMeError subscriptions made in the
            // constructor.
            eventsOff();
            vCalcData.Supply.supplyChangedEvent += new vCalcData.Supply.supplyChangedEventDelegate(Supply_supplyChangedEvent);
            ZenbeRel.res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(localize);
            vCalc.helpers.fileManager.projectChangedEvent += new vCalc.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            this.SizeChanged += new System.Windows.SizeChangedEventHandler(Frame03_Source_SizeChanged);
            BelsaVia.ConvertMetricImperial.massSystemChangedEvent += new BelsaVia.ConvertMetricImperial.massSystemChangedEventDelegate(Frame03_Source_massSystemChangedEvent);
            btnShowMe.MouseEnter += new MouseEventHandler(BtnShowMe_MouseEnter);
            btnShowMe.MouseLeave += new MouseEventHandler(BtnShowMe_MouseLeave);
            btnShowMe.MouseUp += new MouseButtonEventHandler(BtnShowMe_MouseUp);
            btnNext.Click += new EventHandler(BtnNext_Click);

            if (DalsaVia.appInfo.wizardWindow != null)
                DalsaVia.appInfo.wizardWindow.Closing += new System.ComponentModel.CancelEventHandler(WizardWindow_Closing);
            vCalcData.Messages.messagesChanged += new vCalcData.Messages.messagesChangedEventDelegate(Messages_messagesChanged);
            vCalc.tabs.frame_Messages.showMeError += new vCalc.tabs.frame_Messages.showMeErrorDelegate(Frame_Messages_showMeError);
            vCalcData.Messages.showMeError += new vCalcData.Messages.showMeErrorDelegate(Frame_Messages_showMeError);
        }
        #endregion
        private void BtnNext_Click(object sender, EventArgs e)
        {
            // Pushes whatever is still typed in the four boxes into the bound supply data, so the
            // checks below see the current text even if a box has not lost focus.
            numHoseAllowance.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            numStaticPressure.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            numResidualPressure.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            numResidualflow.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // Either check keeps the wizard open: the static flag stays true after the last
            // node-name validation failed, and any nonzero result from
            // validate_static_residual_pressure also returns before Close.
            if (NodeNameValidationRule.errorsExist) return;
            if(vCalcData.table.supply.validate_static_residual_pressure() != 0) { return; }
            DalsaVia.appInfo.wizardWindow?.Close();
        }
        private void WizardWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }
        private void Supply_supplyChangedEvent(string name)
        {
            bindControls();
        }
        private void Frame03_Source_massSystemChangedEvent(long newMassSystem)
        {
            localize();
            bindControls();
        }
        /// <summary>
        /// Moves the last three label and input pairs between two layouts by width. Above 400, for
        /// example 500, static pressure goes to row 0 with its label in column 2 and input in
        /// column 3; at 400 or less, for example 350, it moves to row 3 in columns 0 and 1, and
        /// residual pressure and flow follow in rows 4 and 5. The arguments are not used, so
        /// Page_Loaded can call it with nulls.
        /// </summary>
        private void Frame03_Source_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            try
            {
                // Page.WindowWidth reads the width of the hosting window, not of the page, so the
                // layout follows the window.
                double windowWidth = this.WindowWidth;

                this.lblStaticPressure.SetValue(Grid.RowProperty, windowWidth > 400 ? 0 : 3);
                this.lblStaticPressure.SetValue(Grid.ColumnProperty, windowWidth > 400 ? 2 : 0);
                this.stkStaticPressure.SetValue(Grid.RowProperty, windowWidth > 400 ? 0 : 3);
                this.stkStaticPressure.SetValue(Grid.ColumnProperty, windowWidth > 400 ? 3 : 1);

                this.lblResidualPressure.SetValue(Grid.RowProperty, windowWidth > 400 ? 1 : 4);
                this.lblResidualPressure.SetValue(Grid.ColumnProperty, windowWidth > 400 ? 2 : 0);
                this.stkResidualPressure.SetValue(Grid.RowProperty, windowWidth > 400 ? 1 : 4);
                this.stkResidualPressure.SetValue(Grid.ColumnProperty, windowWidth > 400 ? 3 : 1);

                this.lblResidualflow.SetValue(Grid.RowProperty, windowWidth > 400 ? 2 : 5);
                this.lblResidualflow.SetValue(Grid.ColumnProperty, windowWidth > 400 ? 2 : 0);
                this.stkResidualflow.SetValue(Grid.RowProperty, windowWidth > 400 ? 2 : 5);
                this.stkResidualflow.SetValue(Grid.ColumnProperty, windowWidth > 400 ? 3 : 1);
            }
            catch { }
        }
        /// <summary>
        /// Enter, leave and click pass 0, 1 and 2 to HACommands.showMe for the supply node; a click
        /// also raises the node zoom event for the same node id.
        /// </summary>
        private void BtnShowMe_MouseUp(object sender, MouseButtonEventArgs e)
        {
            HACommands.showMe(table.supply.NodeId, 2);
            vCalcData.table.nodeNames.CallNodeZoomEvent(vCalcData.table.supply.NodeId);
        }
        private void BtnShowMe_MouseLeave(object sender, MouseEventArgs e)
        {
            RevitCmdNameSpace.HACommands.showMe(table.supply.NodeId, 1);
        }
        private void BtnShowMe_MouseEnter(object sender, MouseEventArgs e)
        {
            RevitCmdNameSpace.HACommands.showMe(table.supply.NodeId, 0);
        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Must be set before localize, which uses it for the visibility of the message label
            // and Done button; the check is a plain substring test on the current source URI.
            pageSourceIsWizard = (NavigationService.CurrentSource.ToString()).Contains("?wizard");
            localize();
            bindControls();
            eventsOn();
            // The size handler was only subscribed by eventsOn just above, so the layout is
            // applied directly once at load.
            Frame03_Source_SizeChanged(null, null);
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();
        }
        /// <summary>
        /// The name argument is unused; it lets this method serve as the localization event handler
        /// and also be called with no arguments. Unit labels come from ConvertMetricImperial, so a
        /// mass-system change refreshes them through this method.
        /// </summary>
        public void localize(string name = "")
        {
            lblSupplyName.Text = ZenbeRel.res.Str("Supply Name");
            lblNode.Text = ZenbeRel.res.Str("Node");
            lblHoseAllowance.Text = ZenbeRel.res.Str("Hose Allowance");
            lblStaticPressure.Text = ZenbeRel.res.Str("Static pressure");
            lblResidualPressure.Text = ZenbeRel.res.Str("Residual pressure");
            lblResidualflow.Text = ZenbeRel.res.Str("Residual flow");


            unitsHoseAllowance.Text = ConvertMetricImperial.strGpm;
            unitsStaticPressure.Text = ConvertMetricImperial.strPsi;
            unitsResidualPressure.Text = ConvertMetricImperial.strPsi;
            unitsResidualflow.Text = ConvertMetricImperial.strGpm;

            btnShowMe.ToolTip = ZenbeRel.res.Str("Show in revit");
            btnShowMe.ImageSource = ZenbeRel.res.imageSource("showMe");
            btnShowMe.ImageSourceHover = ZenbeRel.res.imageSource("showMe_H");

            btnNext.Text = ZenbeRel.res.Str("Done");
            // With no messages table the label is blank; outside the wizard both controls are
            // Hidden rather than Collapsed, which keeps their layout space.
            lblMessage.Text = vCalcData.table.messages?.getCurrentMessage() ?? "";
            lblMessage.Visibility = btnNext.Visibility = pageSourceIsWizard ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        }

        private void bindControls()
        {
            // An absent or empty supply table leaves the previous DataContext in place.
            if (vCalcData.table.supply == null || vCalcData.table.supply.dt.Rows.Count == 0) return;
            // Clearing first makes WPF re-evaluate every binding even when supply is the same
            // object as before, since assigning an identical reference raises no
            // DataContextChanged.
            this.DataContext = null;
            this.DataContext = vCalcData.table.supply;
        }
        /// <summary>
        /// Only errors on the supply table react, by selecting tab index 3 of the main window;
        /// without a main window nothing happens.
        /// </summary>
        private void Frame_Messages_showMeError(string action, string tableName, long recId, string SortMemberPath)
        {
            if (DalsaVia.appInfo.mainWindow == null) return;
            if (tableName == vCalcData.table.supply.TableName)
            {
                DalsaVia.appInfo.mainWindow.mainTabControl.SelectedIndex = 3;
            }
        }
        private void ShowMe_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            vCalcData.table.messages.ShowMeMessage();
        }

        private void imgShowURL_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            vCalcData.table.messages.ShowUrl();
        }
        private void Messages_messagesChanged(string action, string msg = "", string msgGid = "", string msgUrl = "")
        {
            // The ShowMe click handler is removed before it may be added again, so the label holds
            // at most one subscription, and the label only responds to clicks when the message
            // carries a non-empty msgGid.
            lblMessage.MouseUp -= new MouseButtonEventHandler(ShowMe_MouseUp);
            if (msgGid != "")
            {
                lblMessage.MouseUp += new MouseButtonEventHandler(ShowMe_MouseUp);
            }

            lblMessage.Text = msg;
            lblMessage.ToolTip = msg;
        }

    }

    /// <summary>
    /// Rejects a node name when duplicate prevention is on and the name is already in use, also
    /// showing a message box. errorsExist is static and reset at the start of each call, so it
    /// reflects only the most recent validation across all instances.
    /// </summary>
    public class NodeNameValidationRule : ValidationRule
    {
        public static bool errorsExist = false;
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            errorsExist = false;
            // With duplicate prevention off every name passes, without calling checkNodeName.
            if (!vCalcData.table.nodeNames.preventDuplicateNodeNames)
                return ValidationResult.ValidResult;

            string nodeName = (string)value;
            bool exists = vCalcData.table.nodeNames.checkNodeName(nodeName);
            if (!exists)
                return ValidationResult.ValidResult;

            BelsaVia.MsgBox.Show(ZenbeRel.res.Str("Node name already exists."),
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            errorsExist = true;
            return new ValidationResult(false, "Node name already exists");
        }
    }
}
