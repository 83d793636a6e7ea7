/*
 * Implements a wizard page for choosing a part from subcategory, component and part lists held in
 * table.config, with no category level. It works directly on the shared appInfo.wizardWindow
 * instead of a passed parent. A change to a level, reported through ConfigData.configChangedEvent,
 * loads the next list, clears the lower selections and rebinds. isCanceled stays true unless OK is
 * pressed.
 */
using System.Windows;
using DalsaVia;
using Application = System.Windows.Application;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.Forms.MessageBox;

using RevitTraceInterface;
using vListData;

using Page = System.Windows.Controls.Page;
using System;
using System.Transactions;
using System.Windows.Controls;
using ZenbeRel;

namespace vListWizard
{
    /// <summary>
    /// Interaction logic for Page80_PickAPart.xaml
    /// </summary>
    public partial class Page80_PickAPart : Page
    {
        public static Boolean isCanceled;

        public Page80_PickAPart()
        {
            // The shared wizard window is resized to 250 by 180 before the page content is built.
            appInfo.wizardWindow.Width = 250;
            appInfo.wizardWindow.Height = 180;

            InitializeComponent();

            isCanceled = true;
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            isCanceled = false;
            appInfo.wizardWindow.close(); ;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();

            // Seeds the unfiltered subcategory list, then the component list for the current
            // PartSub. Both steps clear PartCom and PartPart.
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
            // Removing a handler that is not attached does nothing, so this is safe to call before
            // the first attach.
            btnNext.Click -= BtnNext_Click;

            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
        }

        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            // The handler detaches itself during the updates, so changes it makes are not handled
            // recursively. It reattaches and rebinds at the end.
            eventsOff();

            switch (actionName)
            {
                case "PartCat": //set the sub
                    // Subcategories are requested with no category argument, because this page has
                    // no category level.
                    table.config.SubParts = table.componentHangerKits.getPartSubCategories();
                    table.config.PartCom = table.config.PartPart = "";
                    break;
                case "PartSub": //set the com
                    table.config.ComParts = table.componentHangerKits.getPartsForSubCategory(table.config.PartSub);
                    table.config.PartCom = table.config.PartPart = "";
                    break;
                case "PartCom": //set the part
                    // A component change loads its parts and clears the current part value.
                    table.config.PartParts = table.componentHangerKits.getPartsForComponent(table.config.PartCom);
                    table.config.PartPart = "";
                    break;
                default: //do nothing
                    break;
            }

            eventsOn();

            bindControls();
        }

        private void bindControls()
        {
            // Clearing DataContext before reassigning the same object makes every binding read its
            // values again.
            DataContext = null;
            DataContext = table.config;
        }

        void localize()
        {

            btnNext.Text = res.Str("OK");
            appInfo.wizardWindow.wTitle.Text = "Select A Part";

            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
            lblPart.Text = "Part";
        }
    }
}
