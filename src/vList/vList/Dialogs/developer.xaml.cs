/*
 * Offers developer switches: two CSR mode toggles stored in config_vList as "on" or "off" strings,
 * a renumber window, and a trace run from a chosen JSON file. Loading the page attaches the
 * handlers, sets the trace button caption and reads the toggles back from config. Unloading
 * detaches the handlers. The trace action needs an open project, asks for a file, passes its path
 * to vListCommands.tracePipe and then calls RevitTraceInterface.traceMap.process.
 */
using System;
using System.Windows;
using RevitCmdNameSpace;
using configNameSpace;
using BelsaVia;
using Microsoft.Win32;

namespace vList.Dialogs
{
    /// <summary>
    /// Interaction logic for developer.xaml
    /// </summary>
    public partial class Developer : Window
    {
        public Developer()
        {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("viking1");
        }
        public void eventsOn()
        {
            // Detaching first means a repeated load never subscribes a handler twice. Removing a
            // handler that is not attached does nothing, and the new delegate to localize matches
            // the attached one because delegates compare by target and method.
            eventsOff();
            ZenbeRel.res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(localize);
            btnTraceJson.Click += BtnTraceJson_Click;
            btnCSRMode.Click += BtnCSRMode_Click;
            btnCSRCentralMode.Click += BtnCSRCentralMode_Click;
            btnRenumber.Click += BtnRenumber_Click;
        }

        private void BtnRenumber_Click(object sender, EventArgs e)
        {
            vListData.ReNumber.Show();
        }

        private void BtnCSRMode_Click(object sender, EventArgs e)
        {
            // Stored as "on" or "off", the same strings bindControls compares against when the
            // page loads.
            config_vList.CSRMode = btnCSRMode.Selected ? "on" : "off";
        }
        private void BtnCSRCentralMode_Click(object sender, EventArgs e)
        {
            config_vList.CSRCentralMode = btnCSRCentralMode.Selected ? "on" : "off";
        }

        private void BtnTraceJson_Click(object sender, EventArgs e)
        {
            if (vList.helpers.fileManager.isNotOpened)
            {
                MsgBox.Show("You must have a project open to trace into.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }
            // select a file via OpenFileDialog
            var dlg = new OpenFileDialog() { FileName = "trace", DefaultExt = ".json", InitialDirectory = config_vList.vikingStocklistingWork(), Filter = "Trace Json  (.json)|*.json" };
            // Cancelling the file dialog returns without tracing.
            if (dlg.ShowDialog() == false) return;
            var fname = dlg.FileName;
            vListCommands.tracePipe(true, fname);
            RevitTraceInterface.traceMap.process();
            return;


       }
        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= new ZenbeRel.res.localizationEventDelegate(localize);
            btnTraceJson.Click -= BtnTraceJson_Click; ;
            btnCSRMode.Click -= BtnCSRMode_Click;
            btnCSRCentralMode.Click -= BtnCSRCentralMode_Click;
            btnRenumber.Click -= BtnRenumber_Click;
        }
        private void localize(string Name = "")
        {
            // The Name argument is ignored; the caption is a fixed string.
            btnTraceJson.Text = "Load trace Json";
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOn();
            localize();
            bindControls();
        }


        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void bindControls()
        {
            btnCSRMode.Selected = config_vList.CSRMode == "on";
            btnCSRCentralMode.Selected = config_vList.CSRCentralMode == "on";
        }

  
    }
}
