/*
 * Runs a hidden WPF window that starts an external web view showing a product catalog picked from
 * the product string, then loads Revit families from the JSON messages the page sends back. The
 * constructor initialises RevitPL, hides the window, hooks Closed so the web view process is shut
 * down, and starts the web view with ProcessMessage as its callback. The product field links the
 * two: it chooses the catalog address at start, is passed to every loader, and is replaced by the
 * category of any message that reaches the category branches. A zip-file message leaves the window
 * open, while the other handled messages close it.
 */
using Autodesk.Revit.UI;
using RevitCmdNameSpace;
using RevitNameSpacePL;
using RevitNameSpaceUT;
using System;
using System.Linq;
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

namespace xUtiltiesLibrary.xFamilySelector
{
    /// <summary>
    /// Interaction logic for FamilySelector.xaml
    /// </summary>
    public partial class FamilySelector : Window
    {
        private string product;

        public FamilySelector(RevitInfo rt, string product)
        {
            RevitPL.init(rt);
            // Kept in a field because ProcessMessage passes it to the zip and RFA loaders and
            // later overwrites it with the message category.
            this.product = product;
            InitializeComponent();
            // The window itself stays hidden, and the user works in the web view started below.
            Visibility = Visibility.Hidden;

            // Attached before StartWebView, so the Close() on a failed start also shuts down the
            // web view process.
            Closed += FamilySelector_Closed;

            StartWebView();
        }

        private void StartWebView()
        {
            string url;
            string windowTitle;
            // Stays null only in the "ASC" branch, and the other branches pass "PLWebView".
            string tools = null;

            // The "Emea" check comes first, so a value such as "SprinklersEmea" takes this branch
            // and sends "Sprinklers" as id_category.
            if (product.Contains("Emea"))
            {
                tools = "PLWebView";
                string eprod = product.Replace("Emea", "");
                windowTitle = res.Str("Viking EMEA");
                url = "https://emea-catalog.example/productlibrary/?id_category=" + eprod;
            }
            else if (product == "ASC")
            {
                windowTitle = res.Str("Viking ASC Related Products");
                url = "https://partner-share.example/";
            }
            else 
            {
                tools = "PLWebView";
                windowTitle = res.Str("Viking Product Family");
                url = "https://tools.example/productlibrary/?category=" + product;
            }

            // A failed first start is retried once after ending any running web view process, and
            // a second failure shows a message and closes the window.
            if (!XWebViewHost.Start(this,
                                    ProcessMessage,
                                    windowTitle,
                                    url,
                                    tools,
                                    "R",
                                    "0"))
            {
                XWebViewHost.CloseProcess();
                if (!XWebViewHost.Start(this,
                                        ProcessMessage,
                                        windowTitle,
                                        url,
                                        tools,
                                        "R",
                                        "0"))
                {
                    new utilsNameSpace.msgBox(res.Str("Unable to start web view. Please try again."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                    Close();
                    return;
                }                
            }
        }

        private void FamilySelector_Closed(object sender, EventArgs e)
        {
            XWebViewHost.CloseProcess();
        }

        /// <summary>
        /// The fields are filled from the page's JSON, and their empty-string defaults let
        /// ProcessMessage read a field left unset as "not present".
        /// </summary>
        private class MessageDetails
        {
            public string rfaname = "";
            public string category = "";
            public string rfa = "";
            public string typename = "";
            public string fulltypename = "";
            public string accessory = "";
            public string partnumber = "";
            public string zipfile = "";
        }

        /// <summary>
        /// Tests run in a fixed order: the close signal, then zip file, then standalone RFA, then
        /// the category-based family load, and the first match wins.
        /// </summary>
        private void ProcessMessage(string msgId, string msgJson)
        {
            if (msgJson == "FormClosing")
            {
                XWebViewHost.CloseProcess();
                Close();
                return;
            }

            MessageDetails message = XWebViewHost.DeserializeMessage<MessageDetails>(msgJson);

            // Returns without closing, so the window and web view stay open for further messages.
            if (message.zipfile != "")
            { 
                RevitPL.loadProducctLibraryZipFile(product, message.zipfile);
                return;
            }

            if (message.rfa != "")
            { 
                RevitPL.loadEMEAStandaloneRFA(product, message.rfa);
                XWebViewHost.CloseProcess();
                Close();
                return;
            }

            // From here on, product holds the page's category rather than the constructor value.
            product = message.category;

            // Accessories load by fulltypename with part number "0", whatever the category.
            if (message.rfaname == "accessories")
            {
                if (product == "SprinklersDry" || product == "Sprinklers")
                {
                    RevitPL.loadProductLibraryFamily("Accessories", message.fulltypename, "0", product);
                }
                else
                { 
                    RevitPL.loadProductLibraryFamily("Accessories", message.fulltypename, "0", product);
                }
            }
            else if (product == "SprinklersDry")
            { 
                RevitPL.loadDrySprinklerFamily(message.partnumber);
            }
            else if (product == "Sprinklers")
            { 
                RevitPL.loadSprinklerFamily(message.partnumber);
            }
            else
            { 
                RevitPL.loadProductLibraryFamily(message.rfaname,
                                                message.typename,
                                                message.partnumber,
                                                product);
            }
            // Reached after any of the category branches, so one family load ends the session.
            XWebViewHost.CloseProcess(); 
            Close();
        }
    }
}
