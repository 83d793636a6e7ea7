/*
 * Lets the user set the default thread pipe by category, subcategory and component, all bound to
 * table.config. While the page is loaded, a change to ThreadPipeCat reloads the subcategory pipes
 * and a change to ThreadPipeSub reloads the component pipes, each followed by a rebind. After any
 * config change, and again on OK, the ThreadPipe keypad cache is reset.
 */
using Autodesk.Revit.UI;
using System;
using System.Windows;
using System.Windows.Controls;
using vListData;

namespace vListWizard
{
    /// <summary>
    /// Interaction logic for page90_ChooseDefaultPipe.xaml
    /// </summary>
    public partial class Page90_ChooseDefaultThreadPipe : Page
    {
        private readonly vWizard parent;

        public Page90_ChooseDefaultThreadPipe(vWizard parent)
        {
            this.parent = parent;
            parent.Width = 250;
            parent.Height = 175;
            InitializeComponent();
            // Click is wired once here. The config event is attached in Loaded and detached in
            // Unloaded.
            btnNext.Click += BtnNext_Click;
        }

        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            switch (actionName)
            {
                // nameof keeps these cases tied to the property names that ConfigData reports as
                // actionName.
                case nameof(ConfigData.ThreadPipeCat):
                    {
                        // The return value is not used here; the rebind that follows is what
                        // refreshes the controls.
                        table.subCategory.getSubCategoryPipes(table.config.ThreadPipeCat);
                        bindControls();
                    }
                    break;
                case nameof(ConfigData.ThreadPipeSub):
                    {
                        table.components.getComponentsPipes(table.config.ThreadPipeSub);
                        bindControls();
                    }
                    break;
            }

            // Runs for every action name, including ones neither case handles.
            table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.ThreadPipe);
        }
        private void BtnNext_Click(object sender, EventArgs e)
        {
            table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.ThreadPipe);
            parent.close();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            eventsOn();
        }

        // Handles Unloaded event
        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            // Detaching first means a second load cannot leave the handler attached twice.
            eventsOff();
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
        }

        private void eventsOff()
        {
            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
        }

        private void localize()
        {
            btnNext.Text = ZenbeRel.res.Str("OK");
            parent.wTitle.Text = "Select Thread Pipe Type ";
            lblCat.Text = "Category";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
        }

        private void bindControls()
        {
            // Note: if you bind DataContext to the entire ConfigData object, you need to reset DataContext in order to refresh control contents.
            DataContext = null;
            DataContext = table.config;
        }
    }
}
