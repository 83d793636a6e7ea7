/*
 * Implements a wizard page for choosing a pipe through category, subcategory and component, and
 * then a fourth list labelled Diameter. All lists and selections are held in table.config. A
 * change to a level, reported through ConfigData.configChangedEvent, loads the next list and
 * clears the selections below it before the page rebinds. isCanceled stays true unless OK is
 * pressed.
 */
using System.Windows;
using DalsaVia;

using Page = System.Windows.Controls.Page;

using System;
using vListData;
using ZenbeRel;


namespace vListWizard
{
    /// <summary>
    /// Interaction logic for Page80_PickAPipe.xaml
    /// </summary>
    public partial class Page80_PickAPipe : Page
    {
        public static Boolean isCanceled;
        readonly vWizard parent;

        public Page80_PickAPipe(vWizard parent)
        {
            this.parent = parent;
            // Sizes the passed wizard window to 250 by 180 before the page content is built.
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

            // Seeds the category list and then the subcategory list for the current PipeCat. Each
            // call clears PipeSub, PipeCom and PipePart.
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
            // The handler detaches itself during the updates, so changes it makes are not handled
            // recursively. It reattaches and rebinds at the end.
            eventsOff();

            switch (actionName)
            {
                case "Cat": //set the cat
                    table.config.hCatPipes = table.category.getCategoryPipes();
                    table.config.PipeSub = table.config.PipeCom = table.config.PipePart = "";
                    break;
                case "PipeCat": //set the sub
                    table.config.hSubPipes = table.subCategory.getSubCategoryPipes(table.config.PipeCat);
                    table.config.PipeSub = table.config.PipeCom = table.config.PipePart = "";
                    break;
                case "PipeSub": //set the com
                    table.config.hComPipes = table.components.getComponentsPipes(table.config.PipeSub);
                    table.config.PipeCom = table.config.PipePart = "";
                    break;
                case "PipeCom": //set the part
                    // Unlike the levels above it, choosing a component loads its part list without
                    // clearing PipePart.
                    table.config.hPartPipes = table.componentPipe.getPartsForPipe(table.config.PipeCom);                    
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
            parent.wTitle.Text = "Select A Pipe";

            lblCat.Text = "Category";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
            // The fourth level is labelled Diameter, while its list is filled from hPartPipes.
            lblPipe.Text = "Diameter";
        }
    }
}
