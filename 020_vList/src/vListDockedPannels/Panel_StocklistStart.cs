/*
 * Collects stock-list trace options, then starts a Revit pipe trace. On load it shows the break
 * options saved in config_vList, with the prompt text chosen by the list type given to the
 * constructor. OK writes the options back, marks StockList as processing, traces from the Revit
 * selection, builds mappings and moves to the stock-list panel. It also opens the wizard's
 * mappings page when the count is positive. An empty trace, a mapping failure or Cancel clears the
 * processing flag and returns to the home panel.
 */
using ControlLib;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using vList.helpers;
using vListData.table;
using vListDockedPannelsUtils;
using vListWizard;
using BelsaVia;
using FenmeRia;

namespace vListDockedPannels{
    public partial class Panel_StocklistStart : Page
    {
        public string listType { get; set; }

        public Panel_StocklistStart(object _listType)
        {
            InitializeComponent();

            // Calling ToString means a null argument throws here; only the exact value Line
            // changes the prompt text.
            listType = _listType.ToString();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            eventsOn();
            bindControls();
        }

        // Controls            
        private void localize()
        {
            grpStockListType.Header = ZenbeRel.res.Str("Stock System Options");

            // Line lists ask for a start and an end pipe; every other type asks for two direction
            // points after OK.
            if (listType == "Line")
            {
                lblMsg.Text = ZenbeRel.res.Str("Select the starting and ending pipe.");

            }
            else
            {
                lblMsg.Text = ZenbeRel.res.Str("Set options then click OK and select two points on the first pipe to indicate direction.");
            }

            grpNewLine.Header = ZenbeRel.res.Str("Create new line options when...");
            lblBreakOnPipeType.Text = ZenbeRel.res.Str("Pipe type changes");
            lblBreakOnDirectionChange.Text = ZenbeRel.res.Str("Direction changes");
            lblBreakOnDirectionChange.ToolTip = ZenbeRel.res.Str("Create a new line on direction change (e.g. elbow in line)");

            lblBreakAboveSize.Text = ZenbeRel.res.Str("Above pipe diameter");
            lblBreakAboveSize.ToolTip =
            btnBreakAboveSize.ToolTip =
            cbxBreakAboveSize.ToolTip =
                ZenbeRel.res.Str("New line when you encounter a pipe different from the first pipe size and the first pipe is > pipe diameter");

            lblBreakBelowSize.Text = ZenbeRel.res.Str("Below pipe diameter");
            lblBreakBelowSize.ToolTip =
            btnBreakBelowSize.ToolTip = cbxBreakBelowSize.ToolTip =
                ZenbeRel.res.Str("New line when you encounter a pipe different from the first pipe size and the first pipe is < pipe diameter");

            btnCancel.Text = ZenbeRel.res.Str("Cancel");
            btnOk.Text = ZenbeRel.res.Str("OK");

            // Both are made visible again, because OK collapses them.
            wNavigation.Visibility = grpNewLine.Visibility = Visibility.Visible;
        }
        
        private void eventsOn(){
            // Removing before adding keeps a repeated Loaded from attaching each Click handler
            // twice.
            btnOk.Click -= BtnOk_Click;
            btnCancel.Click -= BtnCancel_Click;
            btnOk.Click += BtnOk_Click;
            btnCancel.Click += BtnCancel_Click;
        }

        private void bindControls(){

            // Both combo boxes share one item list from sizes.readForPopup2, then select the saved
            // break sizes; a saved value that matches no item leaves that box unselected.
            cbxBreakAboveSize.ItemsSource = cbxBreakBelowSize.ItemsSource = vListData.table.sizes.readForPopup2();

            cbxBreakAboveSize.SelectedValue = configNameSpace.config_vList.StockListTraceBreakAboveSizeV;
            cbxBreakBelowSize.SelectedValue = configNameSpace.config_vList.StockListTraceBreakBelowSizeV;

            btnBreakOnDirectionChange.Selected = configNameSpace.config_vList.StockListTraceBreakOnDirectionChange;
            btnBreakOnPipeType.Selected = configNameSpace.config_vList.StockListTraceBreakOnPipeType;
            btnBreakAboveSize.Selected = configNameSpace.config_vList.StockListTraceBreakAboveSize;
            btnBreakBelowSize.Selected = configNameSpace.config_vList.StockListTraceBreakBelowSize;
        }

        // ----------

        private void BtnOk_Click(object sender, EventArgs e){

            // The prompt changes to point picking and the options are hidden before the trace
            // starts.
            lblMsg.Text = ZenbeRel.res.Str("Select two points on the first pipe to indicate direction.");
            wNavigation.Visibility = grpNewLine.Visibility = Visibility.Collapsed;

            configNameSpace.config_vList.StockListTraceBreakOnDirectionChange = btnBreakOnDirectionChange.Selected;
            configNameSpace.config_vList.StockListTraceBreakOnPipeType = btnBreakOnPipeType.Selected;
            configNameSpace.config_vList.StockListTraceBreakAboveSize = btnBreakAboveSize.Selected;
            configNameSpace.config_vList.StockListTraceBreakBelowSize = btnBreakBelowSize.Selected;
            // The casts need a selected size in each combo box; with no selection the saved size
            // is kept.
            if (cbxBreakAboveSize.SelectedValue != null)
                configNameSpace.config_vList.StockListTraceBreakAboveSizeV = (double)cbxBreakAboveSize.SelectedValue;
            if (cbxBreakBelowSize.SelectedValue != null)
                configNameSpace.config_vList.StockListTraceBreakBelowSizeV = (double)cbxBreakBelowSize.SelectedValue;

            // Processing stays true through the trace and the mapping; each early return below
            // sets it back to false before going home.
            RevitCmdNameSpace.StockList.Processing = true;

            // Trace a system - (false) uses Revit selection
            RevitCmdNameSpace.vListCommands.tracePipe(false, "");

            // No traced paths means nothing to list, so the flow ends at the home panel.
            if (RevitTraceInterface.Interface.paths.Count == 0) {
                RevitCmdNameSpace.StockList.Processing = false;
                RevitCmdNameSpace.vListCommands.goToDockedPanel("cmdHome", panel.panelId.Panel_Default);
                return;
            }

            int iCountMappings;
            // Any non-zero result from createMappings counts as failure and goes home; on success
            // the out count says how many mappings remain.
            if (RevitTraceInterface.traceMap.createMappings(out iCountMappings) != 0)
            {
                RevitCmdNameSpace.StockList.Processing = false;
                RevitCmdNameSpace.vListCommands.goToDockedPanel("cmdHome", panel.panelId.Panel_Default);
                return;
            }

            // not enough mappings - start pump/valve mappings
            if (iCountMappings > 0) {
                vWizard.goToPage(vWizard.eWizardPage.p07_Mappings, true, DalsaVia.appInfo.wizardWindow);
            }

            RevitCmdNameSpace.vListCommands.goToDockedPanel("cmdStockList", panel.panelId.Panel_Stocklist);
        }

        // Revit Traces route to home after cancel
        private void BtnCancel_Click(object sender, EventArgs e){
            // Resets the processing flag that OK sets, then returns to the home panel.
            RevitCmdNameSpace.StockList.Processing = false;
            RevitCmdNameSpace.vListCommands.goToDockedPanel("cmdHome", panel.panelId.Panel_Default);
        }
    }
}
