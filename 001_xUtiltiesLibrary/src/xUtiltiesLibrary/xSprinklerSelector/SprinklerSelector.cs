/*
 * Runs a hidden WPF window that starts a sprinkler selector web view and loads one sprinkler
 * family from the part number the page sends. On a failed start it shows a message and closes
 * before the OK and Closed handlers are attached. ProcessMessage closes on the closing signal, or
 * chooses the dry or standard loader from the message type and then closes.
 */
using Autodesk.Revit.UI;
using RevitCmdNameSpace;
using RevitNameSpacePL;
using RevitNameSpaceUT;
using System;
using BelsaVia;
using FenmeRia;
using ZenbeRel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using static ErrMsg;
using xUtiltiesLibrary.Common;

namespace xUtiltiesLibrary.xSprinklerSelector
{
    /// <summary>
    /// Interaction logic for SprinklerSelector.xaml
    /// </summary>
    public partial class SprinklerSelector : Window
    {
        public SprinklerSelector(RevitInfo rt)
        {
            RevitUT.init(this, rt);
            RevitPL.init(rt);
            InitializeComponent();

            Icon = res.imageSourceIcon("viking1");
            Visibility = Visibility.Hidden;

            string url = "https://tools.example/sprinklerselector/?revit=1";

            // On failure the constructor returns before the handlers below are attached, so Closed
            // does not call CloseProcess on this path.
            if (!XWebViewHost.Start(this,
                                    ProcessMessage,
                                    "Sprinkler Head Selector", 
                                    url,
                                    "SHS",
                                    "R",
                                    "0")) 
            {
                MsgBox.Show(res.Str("Another web view is already open. Please close it first."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                Close();
                return;
            }

            btnOk.Click += BtnOk_Click;
            Closed += SprinklerSelector_Closed;
        }

        private void SprinklerSelector_Closed(object sender, EventArgs e)
        {
            XWebViewHost.CloseProcess();
        }

        /// <summary>
        /// Hides rather than closes, leaving the web view process running.
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            Hide();
        }

        private class NameType
        {
            public string partnumber = "";
            public string type = "";
        }

        private void ProcessMessage(string msgId, string msgJson)
        {
            // Re-hides the window on every message, including the closing signal.
            Visibility = Visibility.Hidden;

            if (msgJson == "FormClosing")
            {
                XWebViewHost.CloseProcess();
                Close();
                return;
            }

            // Passes the current web view window handle to RevitPL before any family is loaded.
            RevitPL.webViewWindowHandle = XWebViewHost.WebViewWindowHandle;

            NameType message = XWebViewHost.DeserializeMessage<NameType>(msgJson);

            // Only the exact value "Dry" takes the dry loader, and any other type, including an
            // empty one, uses the standard loader.
            if (message.type == "Dry")
            { 
                RevitPL.loadDrySprinklerFamily(message.partnumber);
            }
            else
            { 
                RevitPL.loadSprinklerFamily(message.partnumber);
            }

            XWebViewHost.CloseProcess();
            Close();
        }
    }
}
