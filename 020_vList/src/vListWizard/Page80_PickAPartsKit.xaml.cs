/*
 * Lets the user pick a parts kit through category, subcategory and component lists held on
 * vListData.table.config, which serves as the page's DataContext. Loading clears the subcategory
 * choice and fills the category list and the subcategory list. After that,
 * ConfigData.configChangedEvent refills the lower lists as choices change. The caller learns
 * whether OK was pressed from the static isCanceled flag.
 */
using ControlLib;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZenbeRel;

namespace vListWizard
{
    public partial class Page80_PickAPartsKit : Page
    {
        /// <summary>
        /// Each constructor sets it true and only OK sets it false; because it is static, all
        /// instances share it.
        /// </summary>
        public static bool isCanceled;
        readonly vWizard parent;

        public Page80_PickAPartsKit(vWizard tempWizardWindow)
        {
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

            //Partskits//
            vListData.table.config.PartsKitSub = "";

            ConfigData_configChangedEvent("Cat", ""); // do these first - base on other controls
            ConfigData_configChangedEvent("PartsKitCat", "");

            bindControls();
            eventsOn();
        }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            // Detaching first keeps a repeated Loaded from attaching the handlers twice.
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
            // Handlers are detached while config is written, so any configChangedEvent those
            // writes raise does not re-enter this handler.
            eventsOff();
            switch (actionName)
            {
                case "Cat":
                    vListData.table.config.hCatPartsKit = vListData.table.category.getCategoryPartsKits();
                    vListData.table.config.PartsKitSub = vListData.table.config.PartsKitCom = "";
                    break;
                case "PartsKitCat":
                    // A category change clears only the chosen component, and the subcategory
                    // choice stays as it was.
                    vListData.table.config.hSubPartsKit = vListData.table.subCategory.getPartsForSubCategory(vListData.table.config.PartsKitCat);
                    vListData.table.config.PartsKitCom = "";
                    break;
                case "PartsKitSub":
                    // The component list is refilled through getHangerKits from the chosen
                    // subcategory, and the chosen component is left unchanged.
                    vListData.table.config.hComPartsKit = vListData.table.components.getHangerKits(vListData.table.config.PartsKitSub);
                    break;
            }
            // Handlers go back on before rebinding, so later user changes reach this handler
            // again.
            eventsOn();
            bindControls();
        }

        private void bindControls()
        {
            // Null first, so WPF re-reads all bindings even though the same config object is
            // assigned again.
            DataContext = null;
            DataContext = vListData.table.config;
        }

        private void localize()
        {
            btnNext.Text = ZenbeRel.res.Str("OK");
            parent.wTitle.Text = "Select A Parts kit";
            lblCat.Text = "Category";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
        }
    }
}
