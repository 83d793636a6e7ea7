/*
 * First step of a stock list trace. The page shows a prompt that depends on the list type and lets
 * the user choose when the trace starts a new line: on a pipe type change, a direction change, or
 * above or below a chosen diameter. Those choices are loaded from config_vList. OK writes them
 * back, marks StockList as processing, runs the pipe trace, builds trace mappings and moves to the
 * stock list panel. Cancel, an empty trace or a failed mapping step clears the processing flag and
 * returns to the default panel.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ControlLib;
using RevitTraceInterface;
using System;
using System.Windows;
using System.Windows.Controls;
using DalsaVia;
using vList;
using vList.helpers;
using ZenbeRel;
using vListData;
using configNameSpace;
using static vListDockedPannels.panel;
using RevitCmdNameSpace;
using static RevitTraceInterface.Interface;
using vListWizard;
using static RevitTraceInterface.traceMap;


namespace vListDockedPannels {
    /// <summary>
    /// Interaction logic for Panel_StocklistStart.xaml
    /// </summary>
    public partial class Panel_StocklistStart : Page {
        public string listType { get; set; }
        public Panel_StocklistStart(object _listType) {
            InitializeComponent();
            // Any object is accepted and compared by its string form; only the exact text "Line"
            // selects the start-and-end-pipe prompt. A null argument throws here.
            listType = _listType.ToString();
        }
        //***************************************************************
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            localize();
            eventsOn();
            bindControls();
        }
        //***************************************************************
        // Localize the control
        private void localize() {
            grpStockListType.Header = res.Str("Stock System Options");
            if (listType == "Line") {
                lblMsg.Text = res.Str("Select the starting and ending pipe.");
            } else {
                lblMsg.Text = res.Str("Set options then click OK and select two points on the first pipe to indicate direction.");
            }

            grpNewLine.Header = res.Str("Create new line options when...");
            lblBreakOnPipeType.Text = res.Str("Pipe type changes");
            lblBreakOnDirectionChange.Text = res.Str("Direction changes");
            lblBreakOnDirectionChange.ToolTip = res.Str("Create a new line on direction change (e.g. elbow in line)");
            lblBreakAboveSize.Text = res.Str("Above pipe diameter");
            lblBreakAboveSize.ToolTip = btnBreakAboveSize.ToolTip = cbxBreakAboveSize.ToolTip = res.Str("New line when you encounter a pipe different from the first pipe size and the first pipe is > pipe diameter");
            lblBreakBelowSize.Text = res.Str("Below pipe diameter");
            lblBreakBelowSize.ToolTip = btnBreakBelowSize.ToolTip = cbxBreakBelowSize.ToolTip = res.Str("New line when you encounter a pipe different from the first pipe size and the first pipe is < pipe diameter");
            btnCancel.Text = res.Str("Cancel");
            btnOk.Text = res.Str("OK");
            // Restores the navigation buttons and the options group, which BtnOk_Click collapses,
            // so a reloaded page shows them again.
            wNavigation.Visibility = grpNewLine.Visibility = Visibility.Visible;
        }
        //***************************************************************
        private void eventsOn() {
            // Removing before adding keeps a repeated Loaded from attaching each click handler
            // twice.
            btnOk.Click -= BtnOk_Click;
            btnCancel.Click -= BtnCancel_Click;
            btnOk.Click += BtnOk_Click;
            btnCancel.Click += BtnCancel_Click;
        }
        //***************************************************************
        private void bindControls() {
            // Both size boxes share one list from the sizes table. Each box's selection is then
            // set from its saved config value.
            cbxBreakBelowSize.ItemsSource = cbxBreakAboveSize.ItemsSource = table.sizes.readForPopup2();
            cbxBreakAboveSize.SelectedValue = config_vList.StockListTraceBreakAboveSizeV;
            cbxBreakBelowSize.SelectedValue = config_vList.StockListTraceBreakBelowSizeV;
            btnBreakOnDirectionChange.Selected = config_vList.StockListTraceBreakOnDirectionChange;
            btnBreakOnPipeType.Selected = config_vList.StockListTraceBreakOnPipeType;
            btnBreakAboveSize.Selected = config_vList.StockListTraceBreakAboveSize;
            btnBreakBelowSize.Selected = config_vList.StockListTraceBreakBelowSize;
        }
        //***************************************************************
        private void BtnOk_Click(object sender, EventArgs e) {
            // The prompt changes and the options collapse before the trace runs, so only the
            // point-picking instruction is shown during it.
            lblMsg.Text = res.Str("Select two points on the first pipe to indicate direction.");
            wNavigation.Visibility = grpNewLine.Visibility = Visibility.Collapsed;

            config_vList.StockListTraceBreakOnDirectionChange = btnBreakOnDirectionChange.Selected;
            config_vList.StockListTraceBreakOnPipeType = btnBreakOnPipeType.Selected;
            config_vList.StockListTraceBreakAboveSize = btnBreakAboveSize.Selected;
            config_vList.StockListTraceBreakBelowSize = btnBreakBelowSize.Selected;
            // If no size is selected in a box, SelectedValue is null and the saved size is kept.
            config_vList.StockListTraceBreakAboveSizeV = cbxBreakAboveSize.SelectedValue as double? ?? config_vList.StockListTraceBreakAboveSizeV;
            config_vList.StockListTraceBreakBelowSizeV = cbxBreakBelowSize.SelectedValue as double? ?? config_vList.StockListTraceBreakBelowSizeV;

            // The processing flag is set before the trace and cleared on both early exits below,
            // so it stays true only on the path that reaches the stock list panel.
            StockList.Processing = true;
            vListCommands.tracePipe(false);

            // With no traced paths there is nothing to list, so the user is sent back to the home
            // panel.
            if (Interface.paths.Count == 0) {
                StockList.Processing = false;
                vListCommands.goToDockedPanel("cmdHome", panelId.Panel_Default);
                return;
            }

            // create traceMaps
            int badCount = 0;
            // Any nonzero result from createMappings ends the command; badCount is only read once
            // that result is zero.
            if (createMappings(out badCount) != 0) {
                StockList.Processing = false;
                vListCommands.goToDockedPanel("cmdHome", panelId.Panel_Default);
                return;
            }

            // if unknown ducts encountered take the user to the mappings.
            if (badCount > 0) {
                // The mappings wizard page is opened, yet the code still goes on to switch to the
                // stock list panel below.
                vWizard.goToPage(vWizard.eWizardPage.p07_Mappings, true, appInfo.wizardWindow);
            }

            vListCommands.goToDockedPanel("cmdStockList", panelId.Panel_Stocklist);
        }
        //***************************************************************
        private void BtnCancel_Click(object sender, EventArgs e) {
            StockList.Processing = false;
            vListCommands.goToDockedPanel("cmdHome", panelId.Panel_Default);
        }
    }
}
