/*
 * A WPF user control that Revit hosts as a dockable pane, tabbed behind the Project Browser
 * through SetupDockablePane. The constructor builds the UI, fills the logo, banner and title,
 * creates an external event, publishes itself on DalsaVia.appInfo and opens vListData.table.
 * Unloaded and Loaded keep the localization subscription and the table open/close paired: Unloaded
 * releases both and sets isUnloaded, and Loaded restores them only when that flag is set. The
 * nested external event handler runs no work and only reports the configured title as its name.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitCmdNameSpace;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using vDesignData;
using vListData;

namespace GalbeNo
{
    /// <summary>
    /// Interaction logic for ZenvizoDockableDialog.xaml
    /// </summary>
    public partial class ZenvizoDockableDialog : UserControl, IDockablePaneProvider
    {        
        private readonly ExternalEvent externalEvent;        
        private readonly APIExternalEventHandler eventHandler = new APIExternalEventHandler();
        /// <summary>
        /// Set by Unloaded and cleared by Loaded; it keeps the first Loaded after construction from
        /// subscribing and opening the table a second time.
        /// </summary>
        private bool isUnloaded;


        public ZenvizoDockableDialog()
        {            
            InitializeComponent();
            
            localize();
                         
            // The handler instance is created by its field initializer, so it exists before this
            // call.
            this.externalEvent = ExternalEvent.Create(eventHandler);            
            DalsaVia.appInfo.dockedWindow = this;            
            DalsaVia.appInfo.isRevit = true;                        

            this.Unloaded += ZenvizoDockableDialog_Unloaded;
            this.Loaded += ZenvizoDockableDialog_Loaded;
            ZenbeRel.res.localizationEvent += localize;

            // The table is opened here and reopened by the Loaded handler after each Unloaded.
            // The matching close is in the Unloaded handler.
            vListData.table.open();
        }

        /// <summary>
        /// The name argument is ignored; every call clears the message and reloads both images and
        /// the banner title from the current resources and config.
        /// </summary>
        void localize(string name = "")
        {
            lblMessage.Text = "";
            imgLogo.Source = ZenbeRel.res.imageSource("Logo_ZenvizoBlue");
            banner.ImageSource = ZenbeRel.res.imageSource("vDesign_Banner");
            txtBanner.Text = utilsNameSpace.config.title;
        }

        private void ZenvizoDockableDialog_Unloaded(object sender, RoutedEventArgs e)
        {
            ZenbeRel.res.localizationEvent -= localize;
            vListData.table.close();
            isUnloaded = true;
        }

        private void ZenvizoDockableDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // The first Loaded after construction ends here because the constructor has already
            // subscribed and opened the table.
            if (!isUnloaded)
                return;
            isUnloaded = false;
            ZenbeRel.res.localizationEvent += localize;
            vListData.table.open();
            // Refreshes the text and images, since localization changes made while unloaded were
            // not received.
            localize();
        }

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Tabbed,
                TabBehind = DockablePanes.BuiltInDockablePanes.ProjectBrowser,
            };
        }

        internal class APIExternalEventHandler : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {
            }

            /// <summary>
            /// Revit shows this name when it refers to the external event.
            /// </summary>
            public string GetName()
            {
                return utilsNameSpace.config.title;
            }
        }
    }
}
