/*
 * Page for choosing the default thread pipe category, subcategory and component, bound to
 * table.config. The owning vWizard is passed in and sized, titled and closed directly.
 * configChangedEvent for ThreadPipeCat or ThreadPipeSub calls the matching table lookup and
 * rebinds. Every event, whatever its name, also resets the ThreadPipe cache in componentKeyPad. OK
 * resets that cache too and then closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using vListData;
using vListReports;

namespace vListWizard
{
    /// <summary>
    /// Interaction logic for Page90_ChooseDefaultThreadPipe.xaml
    /// </summary>
    public partial class Page90_ChooseDefaultThreadPipe : Page
    {
        private readonly vWizard parent;
        public Page90_ChooseDefaultThreadPipe(vWizard parent)
        {
            this.parent = parent;
            parent.Width = 250;
            parent.Height = 175;
            this.InitializeComponent();
            // The button is wired once here. The config event, by contrast, follows load and
            // unload.
            btnNext.Click += BtnNext_Click;
        }

        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            switch (actionName)
            {
                case "ThreadPipeCat":
                    vListData.table.subCategory.getSubCategoryPipes(vListData.table.config.ThreadPipeCat);
                    bindControls();
                    break;

                case "ThreadPipeSub":
                    vListData.table.components.getComponentsPipes(vListData.table.config.ThreadPipeSub);
                    bindControls();
                    break;
            }
            // This reset runs for every action name, including ones the switch ignores.
            vListData.table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.ThreadPipe);
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            vListData.table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.ThreadPipe);
            parent.close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            eventsOn();
        }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            // Detaching first keeps a repeated Loaded event from attaching the handler twice.
            eventsOff();
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
        }

        private void eventsOff()
        {
            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
        }

        private void localize()
        {
            btnNext.Text = res.Str("OK");
            parent.wTitle.Text = "Select Thread Pipe Type ";
            lblCat.Text = "Category";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
        }

        private void bindControls()
        {
            DataContext = null;
            DataContext = vListData.table.config;
        }

    }
}
