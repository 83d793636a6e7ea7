/*
 * Lets the user pick the default weld pipe through category, subcategory and component selectors
 * bound to the shared config object. While the page is loaded it listens for config changes. A
 * category or subcategory change reloads the dependent list and rebinds the controls so they
 * refresh. Clicking OK clears the weld-pipe keypad cache and closes the hosting wizard.
 */
using ControlLib;
using System;
using System.Windows;
using System.Windows.Controls;

namespace vListWizard
{
    /// <summary>
    /// Interaction logic for Page90_ChooseDefaultWeldPipe.xaml
    /// </summary>
    public partial class Page90_ChooseDefaultWeldPipe : Page
    {
        private vWizard parent;

        public Page90_ChooseDefaultWeldPipe(vWizard parent)
        {
            this.parent = parent;

            // Overrides the 400x300 default that goToPage sets on the new wizard, since the page
            // is constructed after that default is applied.
            parent.Width = 250;
            parent.Height = 175;

            InitializeComponent();

            btnNext.Click += btnNext_Click;
        }

        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            switch (actionName)
            {
                // A new category reloads the subcategory list for it; a new subcategory below
                // reloads its components.
                case "WeldPipeCat": vListData.table.subCategory.getSubCategoryPipes(vListData.table.config.WeldPipeCat); bindControls(); break;
                case "WeldPipeSub": vListData.table.components.getComponentsPipes(vListData.table.config.WeldPipeSub); bindControls(); break;
            }

            // Runs for every action name, not only the two handled above, so any config change
            // drops the cached weld-pipe entries.
            vListData.table.componentKeyPad.cacheReset(vListData.SubCategory.eSubCategoryType.WeldPipe);
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            vListData.table.componentKeyPad.cacheReset(vListData.SubCategory.eSubCategoryType.WeldPipe);

            this.parent.close();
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
            // Detaching first keeps a repeated Loaded from attaching the handler twice; removing a
            // handler that is not attached does nothing.
            eventsOff();
            vListData.ConfigData.configChangedEvent += ConfigData_configChangedEvent;
        }
        private void eventsOff() { vListData.ConfigData.configChangedEvent -= ConfigData_configChangedEvent; }

        private void localize()
        {
            this.btnNext.Text = ZenbeRel.res.Str("OK");

            parent.wTitle.Text = "Select Pipe Type ";

            this.lblCat.Text = "Category";
            this.lblSub.Text = "Subcategory";
            this.lblCom.Text = "Component";
        }

        private void bindControls()
        {
            // Setting null before assigning the same config object again forces WPF to re-read
            // every binding, so the lists reloaded above show up.
            this.DataContext = null;
            this.DataContext = vListData.table.config;
        }
    }
}
