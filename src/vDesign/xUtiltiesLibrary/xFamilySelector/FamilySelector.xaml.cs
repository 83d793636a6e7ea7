/*
 * Opens a hidden WPF window that hosts a web product catalog and turns the messages the catalog
 * sends back into family loads in the Revit model through RevitPL. The constructor initializes
 * RevitPL. StartWebView then picks the page, title and web view name from the product string and
 * starts XWebViewHost with ProcessMessage as its callback. Each message either closes the window,
 * loads a zip or a standalone RFA, or loads a family chosen by category, and the web view process
 * is shut down when the window closes.
 */
using System;
using System.Windows;
using ProductLibrary;
using RevitNameSpacePL;
using utilsNameSpace;
using ZenbeRel;
using xUtiltiesLibrary.Common;

namespace xUtiltiesLibrary.xFamilySelector
{
    /// <summary>
    /// Interaction logic for FamilySelector.xaml
    /// </summary>
    public partial class FamilySelector : Window
    {
        /// <summary>
        /// Category key for the catalog page; ProcessMessage overwrites it with the category from
        /// each family message, so later loads use that value.
        /// </summary>
        private string product;

        public FamilySelector(RevitCmdNameSpace.RevitInfo rt, string product)
        {
            RevitPL.init(rt);
            this.product = product;
            InitializeComponent();
            this.Visibility = Visibility.Collapsed;
            Closed += FamilySelector_Closed;
            StartWebView();
        }

        private void StartWebView()
        {
            string? webviewName = null;
            string titleformat;
            string url;
            if (product.Contains("Emea"))
            {
                webviewName = "PLWebView";
                // For example, a product of ValvesEmea asks the regional catalog for category
                // Valves.
                string actualCategory = product.Replace("Emea", "");
                titleformat = res.Str("Viking EMEA");
                url = "https://www.regional-vendor.example/productlibrary/?id_category=" + actualCategory;
            }
            else if (product == "ASC")
            {
                // This branch leaves webviewName null.
                titleformat = res.Str("Viking ASC Related Products");
                url = "https://cad.partner.example/";
            }
            else
            {
                webviewName = "PLWebView";
                titleformat = res.Str("Viking Product Family");
                url = "https://tools.vendor.example/productlibrary/?category=" + product;
            }

            // Start returns false when the web view cannot be started; one retry follows after
            // CloseProcess, and a second failure tells the user and closes the window.
            if (!XWebViewHost.Start(this, ProcessMessage, titleformat, url, webviewName, "R", "0"))
            {
                // Failed to start?  Kill bad windows and try again!
                XWebViewHost.CloseProcess();
                if (!XWebViewHost.Start(this, ProcessMessage, titleformat, url, webviewName, "R", "0"))
                {
                    new msgBox(res.Str("Unable to start web view. Please try again."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    Close();
                }
            }
        }

        private void FamilySelector_Closed(object sender, EventArgs e)
        {
            XWebViewHost.CloseProcess();
        }

        /// <summary>
        /// Fields start as empty strings, which ProcessMessage reads as not sent.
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

        private void ProcessMessage(string msgId, string msgJson)
        {
            // FormClosing arrives as the whole message body rather than JSON, so it is checked
            // before deserializing.
            if (msgJson == "FormClosing")
            {
                XWebViewHost.CloseProcess();
                this.Close();
                return;
            }
            MessageDetails accNameType = XWebViewHost.DeserializeMessage<MessageDetails>(msgJson);
            if (accNameType.zipfile != "")
            {
                // A zip load returns without closing, so the catalog stays open for further picks.
                RevitPL.loadProducctLibraryZipFile(product, accNameType.zipfile);
                return;
            }
            if (accNameType.rfa != "")
            {
                RevitPL.loadEMEAStandaloneRFA(product, accNameType.rfa);
                XWebViewHost.CloseProcess();
                this.Close();
                return;
            }

            // Routing below depends on the category carried in the message, not on the product the
            // window was opened with.
            product = accNameType.category;
            if (accNameType.rfaname == "accessories")
            {
                if (product == "SprinklersDry" || product == "Sprinklers")
                {
                    // Accessories load by their full type name with a part number of 0.
                    RevitPL.loadProductLibraryFamily("Accessories", accNameType.fulltypename, "0", product);
                }
                else
                {
                    RevitPL.loadProductLibraryFamily("Accessories", accNameType.fulltypename, "0", product);
                }
            }
            else if (product == "SprinklersDry")
            {
                RevitPL.loadDrySprinklerFamily(accNameType.partnumber);
            }
            else if (product == "Sprinklers")
            {
                RevitPL.loadSprinklerFamily(accNameType.partnumber);
            }
            else
            {
                RevitPL.loadProductLibraryFamily(accNameType.rfaname, accNameType.typename, accNameType.partnumber, product);
            }
            // Each family load ends the session, unlike a zip load.
            XWebViewHost.CloseProcess();
            this.Close();
        }
    }
}
