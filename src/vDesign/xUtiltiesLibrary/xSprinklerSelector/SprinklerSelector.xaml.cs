/*
 * Hosts the sprinkler head selector page in a hidden WPF window and loads the sprinkler family the
 * user picks into the Revit model. The constructor initializes RevitUT and RevitPL, then starts
 * XWebViewHost with ProcessMessage as its callback. If the start fails, the user is told another
 * web view is open and the window closes before the OK and Closed handlers are attached. Each
 * message other than FormClosing loads one family and ends the session.
 */
using System;
using System.Windows;
using ControlLib;
using RevitNameSpacePL;
using RevitNameSpaceUT;
using utilsNameSpace;
using ZenbeRel;
using BelsaVia;
using xUtiltiesLibrary.Common;

namespace xUtiltiesLibrary.xSprinklerSelector
{
    /// <summary>
    /// Interaction logic for SprinklerSelector.xaml
    /// </summary>
    public partial class SprinklerSelector : Window
    {
        public SprinklerSelector(RevitCmdNameSpace.RevitInfo rt)
        {
            RevitUT.init(this, rt);
            RevitPL.init(rt);
            InitializeComponent();
            Icon = res.imageSourceIcon("viking1");
            Visibility = Visibility.Collapsed;

            if (!XWebViewHost.Start(this, ProcessMessage, "Sprinkler Head Selector", 
                "https://tools.vendor.example/sprinklerselector/?revit=1", "SHS", "R", "0"))
            {
                BelsaVia.MsgBox.Show(res.Str("Another web view is already open. Please close it first."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                base.Close();
                return;
            }
            btnOk.Click += BtnOk_Click;
            Closed += SprinklerSelector_Closed;
        }

        private void SprinklerSelector_Closed(object sender, EventArgs e)
        {
            XWebViewHost.CloseProcess();
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            // OK hides the window instead of closing it, so the web view process is left running.
            Hide();
        }

        private void ProcessMessage(string msgId, string msgJson)
        {
            Visibility = Visibility.Collapsed;
            if (msgJson == "FormClosing")
            {
                XWebViewHost.CloseProcess();
                Close();
                return;
            }
            // The web view's window handle is handed to RevitPL before the load.
            RevitPL.webViewWindowHandle = XWebViewHost.WebViewWindowHandle;
            NameType accNameType = XWebViewHost.DeserializeMessage<NameType>(msgJson);
            // Only the exact type Dry picks the dry family; any other value, including an empty
            // one, loads a standard sprinkler.
            if (accNameType.type == "Dry")
            {
                RevitPL.loadDrySprinklerFamily(accNameType.partnumber);
            }
            else
            {
                RevitPL.loadSprinklerFamily(accNameType.partnumber);
            }
            XWebViewHost.CloseProcess();
            this.Close();
        }

        class NameType
        {
            public string partnumber = "";
            public string type = "";
        }
    }
}
