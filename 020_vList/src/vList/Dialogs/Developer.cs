/*
 * Builds a developer window that flips two vList config flags, opens the renumber view and loads a
 * trace JSON file into the current project. Handlers are attached in Page_Loaded through eventsOn
 * and detached in Page_Unloaded through eventsOff. The toggle buttons read their state from config
 * in bindControls, and their clicks write it back as the strings "on" or "off".
 */
using System;
using System.Windows;
using Newtonsoft.Json;
using vListReports;
using BelsaVia;
using System.Diagnostics;

namespace vList.Dialogs
{
    public partial class Developer : System.Windows.Window
    {
        public Developer() {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("viking1");

        }
        public void eventsOn() {
            // Detaching first keeps a repeated Loaded from attaching every handler twice; in C#
            // removing a handler that was never added does nothing.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            btnTraceJson.Click += BtnTraceJson_Click;
            btnCSRMode.Click += BtnCSRMode_Click;
            btnCSRCentralMode.Click += BtnCSRCentralMode_Click;
            btnRenumber.Click += BtnRenumber_Click;
        }

        private void BtnRenumber_Click(object sender, EventArgs e) {
            vListData.ReNumber.Show();
        }

        private void BtnCSRMode_Click(object sender, EventArgs e) {
            // The flag is stored as the string "on" or "off", the same values bindControls
            // compares against.
            configNameSpace.config_vList.CSRMode = btnCSRMode.Selected ? "on" : "off";
        }
        private void BtnCSRCentralMode_Click(object sender, EventArgs e) {
            configNameSpace.config_vList.CSRCentralMode = btnCSRCentralMode.Selected ? "on" : "off";
        }

        private void BtnTraceJson_Click(object sender, EventArgs e) {
            // Tracing needs an open project, so the dialog is never shown without one.
            if(vList.helpers.fileManager.isNotOpened) {
                BelsaVia.MsgBox.Show("You must have a project open to trace into.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            var dialog = new Microsoft.Win32.OpenFileDialog() {
                FileName = "trace",
                DefaultExt = ".json",
                InitialDirectory = configNameSpace.config_vList.vikingStocklistingWork(),
                Filter = "Trace Json  (.json)|*.json",
            };
            bool? result = dialog.ShowDialog();
            // Only an explicit false return stops here; a true result goes on to use the chosen
            // file name.
            if(result == false) return;

            string filename = dialog.FileName;
            // The chosen file goes to tracePipe before traceMap.process runs.
            RevitCmdNameSpace.vListCommands.tracePipe(true, filename);
            RevitTraceInterface.traceMap.process();

        }


        private void eventsOff() {
            ZenbeRel.res.localizationEvent -= localize;
            btnTraceJson.Click -= BtnTraceJson_Click;
            btnCSRMode.Click -= BtnCSRMode_Click;
            btnCSRCentralMode.Click -= BtnCSRCentralMode_Click;
            btnRenumber.Click -= BtnRenumber_Click;
        }

        private void localize(string Name = "") {
            btnTraceJson.Text = "Load trace Json";
        }
        

      

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            eventsOn();
            // Loaded wires the handlers, sets the button text and then copies the config flags
            // onto the toggles.
            localize();
            bindControls();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e) {
            eventsOff();
        }
        private void bindControls() {
            // binding
            btnCSRMode.Selected = (configNameSpace.config_vList.CSRMode == "on");
            // A flag counts as selected only when it equals exactly "on"; any other value,
            // including null, shows as off.
            btnCSRCentralMode.Selected = (configNameSpace.config_vList.CSRCentralMode == "on");
        }
    }
}
