/*
 * Lets the user pick a hanger kit through category, subcategory and component lists held on
 * vListData.table.config, which is the page's DataContext. On load, the category list and the
 * subcategory list for the current category are filled. After that, ConfigData.configChangedEvent
 * keeps the cascade going: a change reloads the list below it and clears the choices beneath. The
 * caller reads the static isCanceled flag after the window closes, and only OK sets it false.
 */
using ControlLib;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZenbeRel;

namespace vListWizard
{
    public partial class Page80_PickAHangerKit : Page
    {
        /// <summary>
        /// Static, so it holds the result of the most recently opened hanger-kit page.
        /// </summary>
        public static bool isCanceled;
        readonly vWizard parent;

        public Page80_PickAHangerKit(vWizard tempWizardWindow)
        {
            // The window must be supplied, since its size is set before the controls are built.
            parent = tempWizardWindow;
            parent.Width = 250;
            parent.Height = 180;
            InitializeComponent();

            isCanceled = true;
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            isCanceled = false;
            this.parent.close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            ConfigData_configChangedEvent("Cat", ""); // do these first - base on other controls
            ConfigData_configChangedEvent("PipeCat", "");

            bindControls();
            eventsOn();
        }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            // Detaching first keeps a repeated Loaded from attaching the click and config handlers
            // twice.
            eventsOff();
            btnNext.Click += new EventHandler(BtnNext_Click);
            vListData.ConfigData.configChangedEvent += new vListData.ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);
        }

        private void eventsOff()
        {
            btnNext.Click -= new EventHandler(BtnNext_Click);
            vListData.ConfigData.configChangedEvent -= new vListData.ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);
        }

        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            // Handlers come off while config is written, so writes that raise configChangedEvent
            // cannot re-enter here, and they go back on before rebinding.
            eventsOff();
            switch (actionName)
            {
                case "Cat":
                    vListData.table.config.hCatHangerKit = vListData.table.category.getCategoryHangersKits();
                    vListData.table.config.HangerKitSub = vListData.table.config.HangerKitCom = "";
                    break;
                case "PipeCat":
                    // The subcategory list is built from the chosen HangerKitCat, and both lower
                    // choices are cleared.
                    vListData.table.config.hSubHangerKit = vListData.table.subCategory.getPartsForSubCategory(vListData.table.config.HangerKitCat);
                    vListData.table.config.HangerKitSub = vListData.table.config.HangerKitCom = "";
                    break;
                case "HangerKitSub":
                    // A subcategory change refills the component list and clears the chosen
                    // component.
                    vListData.table.config.hComHangerKit = vListData.table.components.getHangerKits(vListData.table.config.HangerKitSub);
                    vListData.table.config.HangerKitCom = "";
                    break;
            }
            eventsOn();
            bindControls();
        }

        private void bindControls()
        {
            // Resetting to null first makes WPF re-read every binding after the lists change.
            DataContext = null;
            DataContext = vListData.table.config;
        }

        private void localize()
        {
            btnNext.Text = ZenbeRel.res.Str("OK");
            parent.wTitle.Text = "Select A Hanger kit";
            lblCat.Text = "Category";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
        }
    }
}
