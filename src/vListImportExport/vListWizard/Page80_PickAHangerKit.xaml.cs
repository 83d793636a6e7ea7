/*
 * Implements a wizard page for choosing a hanger kit by moving through category, subcategory and
 * component lists held in table.config. A change to a level, reported through
 * ConfigData.configChangedEvent, loads the next level's list, clears the lower selections and
 * rebinds the page. isCanceled is static and stays true unless OK is pressed.
 */
using System.Windows;

using RevitTraceInterface;
using vListData;

using Page = System.Windows.Controls.Page;
using System;
using System.Transactions;
using DalsaVia;
using ZenbeRel;

namespace vListWizard
{
    /// <summary>
    /// Interaction logic for Page80_PickAHangerKit.xaml
    /// </summary>
    public partial class Page80_PickAHangerKit : Page
    {
        public static Boolean isCanceled;
        readonly vWizard parent;

        /// <summary>
        /// Sizes the host window to 250 by 180 before the page content is built.
        /// </summary>
        public Page80_PickAHangerKit(vWizard tempWizardWindow)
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
            parent.close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();

            // Seeds the category list and then the subcategory list for the current HangerKitCat.
            // The handler reattaches the events itself at the end of each call.
            ConfigData_configChangedEvent("Cat", "");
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
            eventsOff();

            switch (actionName)
            {
                case "Cat": //set the cat
                    // Reloading categories clears the subcategory and component selections.
                    // HangerKitCat keeps its value.
                    table.config.hCatHangerKit = table.category.getCategoryHangersKits();
                    table.config.HangerKitSub = table.config.HangerKitCom = "";
                    break;
                case "PipeCat": //set the sub
                    // The subcategory level is reached through the action name "PipeCat". This
                    // action is also the one used to seed the list on load.
                    table.config.hSubHangerKit = table.subCategory.getPartsForSubCategory(table.config.HangerKitCat);
                    table.config.HangerKitSub = table.config.HangerKitCom = "";
                    break;
                case "HangerKitSub": //set the com
                    // A new component list clears the chosen component.
                    table.config.hComHangerKit = table.components.getHangerKits(table.config.HangerKitSub);
                    table.config.HangerKitCom = "";
                    break;
                default: //do nothing
                    break;
            }

            eventsOn();

            bindControls();
        }

        private void bindControls()
        {
            // Clearing DataContext before reassigning the same config object makes every binding
            // read its values again.
            DataContext = null;
            DataContext = table.config;
        }

        void localize()
        {

            btnNext.Text = res.Str("OK");
            parent.wTitle.Text = "Select A Hanger kit";

            lblCat.Text = "Category";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
        }
    }
}
