/*
 * Page for picking a part through cascading subcategory, component and part lists, all held on the
 * shared table.config, which is also the DataContext. configChangedEvent carries the name of the
 * setting that changed. The handler reloads the list one level below it and clears the selections
 * further down. On load, the page runs the handler for PartCat and then PartSub so the lists are
 * filled before binding. The static isCanceled stays true unless OK is pressed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DalsaVia;
using ZenbeRel;
using vListData;
using vListReports;

namespace vListWizard
{
    /// <summary>
    /// Interaction logic for Page80_PickAPart.xaml
    /// </summary>
    public partial class Page80_PickAPart : Page
    {
        /// <summary>
        /// The flag is static, so the caller can read it after the window closes. Each constructor
        /// call sets it back to true.
        /// </summary>
        public static bool isCanceled;

        public Page80_PickAPart()
        {
            appInfo.wizardWindow.Width = 250;
            appInfo.wizardWindow.Height = 180;
            this.InitializeComponent();
            isCanceled = true;
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            isCanceled = false;
            appInfo.wizardWindow.close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            // The handler itself ends with eventsOn, so the page is already subscribed after these
            // calls. The eventsOn at the end of this method just reattaches the handlers once.
            ConfigData_configChangedEvent("PartCat", "");
            ConfigData_configChangedEvent("PartSub", "");

            bindControls();
            eventsOn();
        }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            eventsOff();
            btnNext.Click += BtnNext_Click;
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
        }

        private void eventsOff()
        {
            btnNext.Click -= BtnNext_Click;
            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
        }

        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            // Detaching while config properties are written keeps any configChangedEvent raised by
            // these writes from re-entering this handler.
            eventsOff();
            switch (actionName)
            {
                case "PartCat":
                    vListData.table.config.SubParts = vListData.table.componentHangerKits.getPartSubCategories();
                    // The chained assignment clears both the component and the part to an empty
                    // string.
                    vListData.table.config.PartCom = vListData.table.config.PartPart = "";
                    break;
                case "PartSub":
                    vListData.table.config.ComParts = vListData.table.componentHangerKits.getPartsForSubCategory(vListData.table.config.PartSub, false, false);
                    vListData.table.config.PartCom = vListData.table.config.PartPart = "";
                    break;
                case "PartCom":
                    vListData.table.config.PartParts = vListData.table.componentHangerKits.getPartsForComponent(vListData.table.config.PartCom, -1, false);
                    // Only the part is cleared here, because the component is the value that just
                    // changed.
                    vListData.table.config.PartPart = "";
                    break;
            }
            eventsOn();
            // Rebinding after every change makes the controls pick up the replaced lists.
            bindControls();
        }

        private void bindControls()
        {
            DataContext = null;
            DataContext = vListData.table.config;
        }

        private void localize()
        {
            btnNext.Text = res.Str("OK");
            appInfo.wizardWindow.wTitle.Text = "Select A Part";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
            lblPart.Text = "Part";
        }
    }
}
