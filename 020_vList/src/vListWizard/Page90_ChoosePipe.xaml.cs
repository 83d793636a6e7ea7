/*
 * Shows a pipe picker inside the wizard, with category, subcategory and component choices bound to
 * the shared config object. A category or subcategory change reloads the dependent list. The
 * static isCanceled flag reports the outcome. It is set when the page is built and cleared only by
 * OK, so closing the wizard any other way leaves it true.
 */
using ControlLib;
using System;
using System.Windows;
using System.Windows.Controls;

namespace vListWizard
{
    /// <summary>
    /// Interaction logic for Page90_ChoosePipe.xaml
    /// </summary>
    public partial class Page90_ChoosePipe : Page
    {
        private readonly vWizard parent;
        /// <summary>
        /// Static, so it holds the result of the most recent page only and stays readable after the
        /// page and window are gone.
        /// </summary>
        public static bool isCanceled = false;

        public Page90_ChoosePipe(vWizard parent)
        {
            this.parent = parent;

            parent.Width = 250;
            parent.Height = 175;

            // The title is set on the wizard before this page's own controls are created; the
            // parent window already exists.
            parent.wTitle.Text = "Pick a pipe";

            InitializeComponent();

            btnNext.Click += btnNext_Click;

            // Assume cancel until OK is clicked; the wizard's close button does not touch this
            // flag.
            isCanceled = true;
        }

        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            switch (actionName)
            {
                case "PipeCat":
                {
                    vListData.table.subCategory.getSubCategoryPipes( vListData.table.config.PipeCat);
                    bindControls();
                } break;
                case "PipeSub":
                { 
                    vListData.table.components.getComponentsPipes( vListData.table.config.PipeSub);
                    bindControls();
                } break;
            }
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            this.parent.close();

            // Handlers of the wizard's Closing and Closed events run inside close() and therefore
            // still see true at that point.
            isCanceled = false;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            eventsOn();
        }
        private void Window_UnLoaded(object sender, RoutedEventArgs e) { eventsOff(); }
        private void eventsOn()
        {
            // Detach first so the handler is never attached twice if Loaded fires again.
            eventsOff();
            vListData.ConfigData.configChangedEvent += ConfigData_configChangedEvent;
        }
        private void eventsOff() { vListData.ConfigData.configChangedEvent -= ConfigData_configChangedEvent; }
        private void localize()
        {
            this.btnNext.Text = ZenbeRel.res.Str("OK");

            this.lblCat.Text = "Category";
            this.lblSub.Text = "Subcategory";
            this.lblCom.Text = "Component";
        }
        private void bindControls()
        {
            // Clearing and reassigning the same config object makes WPF rebind all controls after
            // a list reload.
            this.DataContext = null;
            this.DataContext = vListData.table.config;
        }
    }
}
