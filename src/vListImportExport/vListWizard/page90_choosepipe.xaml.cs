/*
 * A small pick-a-pipe page shown inside a host vWizard, letting the user step through category,
 * subcategory and component. The constructor sizes and titles the host and marks the page
 * cancelled, and only the OK button clears that flag. While the page is loaded it listens for
 * configuration changes, reloads the dependent list and rebinds to the shared config object. The
 * choice is stored in that config, where Page15_MapExportPipe later reads PipeCom once the dialog
 * returns without being cancelled.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using ZenbeRel;
using vListData;

namespace vListWizard
{
    public partial class Page90_ChoosePipe : Page
    {
        readonly vWizard parent;
        /// <summary>
        /// The flag is static, so it is shared by every instance, and each new page sets it back to
        /// true.
        /// </summary>
        public static bool isCanceled = false;

        public Page90_ChoosePipe(vWizard parent)
        {
            this.parent = parent;
            parent.Width = 250;
            parent.Height = 175;
            parent.wTitle.Text = "Pick a pipe";

            InitializeComponent();
            btnNext.Click += BtnNext_Click;
            // Starts as cancelled so that closing the host any other way than with OK still reads
            // as cancelled.
            isCanceled = true;
        }

        //Current category changed event, in here lanvozo table needs to be updated to match id
        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            // Any action name other than these two is ignored.
            switch (actionName)
            {
                case "PipeCat":
                    vListData.table.subCategory.getSubCategoryPipes(vListData.table.config.PipeCat);
                    bindControls();
                    break;

                case "PipeSub":
                    vListData.table.components.getComponentsPipes(vListData.table.config.PipeSub);
                    bindControls();
                    break;
            }
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            parent.close();
            isCanceled = false;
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


        #region events

        private void eventsOn()
        {
            // Removing the handler first means a second Loaded cannot attach it twice.
            eventsOff();
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
        }
        private void eventsOff()
        {
            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
        }

        #endregion

        #region utils

        private void localize()
        {
            btnNext.Text = res.Str("OK");
            lblCat.Text = "Category";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
        }


        private void bindControls()
        {
            // Clearing the context first forces the bindings to read the config again, because
            // setting the same reference would not count as a change.
            DataContext = null;
            DataContext = vListData.table.config;
        }
        #endregion

    }


}
