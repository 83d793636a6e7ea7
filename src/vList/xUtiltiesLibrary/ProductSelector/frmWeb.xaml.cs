/*
 * Shows a web product catalogue in a hosted web view and passes the user's product choice to
 * subscribers of the static selectedProduct event. The constructor opens the catalogue, scoped to
 * a category when one is given, and subscribes to project changes. Each message from the web view
 * either closes the window or is deserialized into MessageDetails and raised as an event. Closing
 * the window or the project stops the web view process and drops the project subscription.
 */
using System;
using System.Data.SQLite;
using System.Windows;
using xUtiltiesLibrary.Common;

namespace xUtiltiesLibrary.ProductSelector
{
    /// <summary>
    /// Interaction logic for frmWeb.xaml
    /// </summary>
    public partial class ProductSelector : Window
    {
        /// <summary>
        /// Static, so subscribers stay attached across windows and receive every selection made in
        /// any instance.
        /// </summary>
        public static event Event selectedProduct;
        public delegate void Event(string name, string partNumber, long qty);
        class MessageDetails
        {
            public string rfaname = "";
            public string category = "";
            public string typename = "";
            public string fulltypename = "";
            public string name = "";
            public string accessory = "";
            public string partnumber = "";
            public string zipfile = "";
            public long quantity = 1;
        }

        private readonly string category_id;
        public ProductSelector(string categoryId)
        {
            category_id = categoryId;
            InitializeComponent();
            this.Closed += FamilySelector_Closed;
            // The static project event keeps a reference to this window, so a project close
            // reaches it until the window has closed.
            vList.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            string url = "https://productcatalog.example";
            if (category_id != null)
            {
                url = $"https://productcatalog.example/category/{category_id}/products";
            }

            // Start returns false when another web view is already open. The window then
            // unsubscribes and closes itself.
            if (!xUtiltiesLibrary.Common.XWebViewHost.Start(this, ProcessMessage, "Viking Product Family", url, "VPF", "R", "vList"))
            {
                BelsaVia.MsgBox.Show("Another web view is already open. Please close it first.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                vList.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
                Close();
            }
        }

        /// <summary>
        /// Only a "close" action stops the web view; the window itself is not closed here.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close")
            {
                FamilySelector_Closed(null, null);
            }
        }

        private void FamilySelector_Closed(object sender, EventArgs e)
        {
            vList.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            XWebViewHost.CloseProcess();
        }

        private void ProcessMessage(string msgId, string msgJson)
        {
            // The literal "FormClosing" message stops the process and closes the window. Any other
            // message is treated as a product selection.
            if (msgJson == "FormClosing")
            {
                XWebViewHost.CloseProcess();
                this.Close();
                return;
            }
            MessageDetails md;
            md = XWebViewHost.DeserializeMessage<MessageDetails>(msgJson);
            selectedProduct?.Invoke(md.name, md.partnumber, md.quantity);
        }
    }
}
