/*
 * Shows a pipe picker whose category, subcategory, component and diameter lists come from
 * table.category, table.subCategory, table.components and table.componentPipe and are stored in
 * table.config. ConfigData.configChangedEvent drives the cascade: a change at one level loads the
 * list for the next, clears the choices below it, and then the page rebinds to table.config. Load
 * seeds the category and subcategory lists directly; the caller reads table.config and the static
 * isCanceled, which only OK clears, after the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using vListData;

namespace vListWizard
{
    public partial class Page80_PickAPipe : Page
    {
        public static bool isCanceled;

        private readonly vWizard parent;

        public Page80_PickAPipe (vWizard parent)
        {
            this.parent = parent;
            parent.Width = 250;
            parent.Height = 180;
            InitializeComponent ();
            isCanceled = true;
        }

        private void BtnNext_Click (object sender, EventArgs e)
        {
            isCanceled = false;
            parent.close ();
        }

        private void Window_Loaded (object sender, RoutedEventArgs e)
        {
            localize ();
            ConfigData_configChangedEvent ("Cat", "");
            ConfigData_configChangedEvent ("PipeCat", "");
            bindControls ();
            eventsOn ();
        }

        private void Window_UnLoaded (object sender, RoutedEventArgs e)
        {
            eventsOff ();
        }

        private void eventsOn ()
        {
            // Detaching first means repeated calls never attach a handler twice.
            eventsOff ();
            btnNext.Click += BtnNext_Click;
            ConfigData.configChangedEvent += new ConfigData.configChangedEventDelegate (ConfigData_configChangedEvent);
        }

        private void eventsOff ()
        {
            btnNext.Click -= BtnNext_Click;
            ConfigData.configChangedEvent -= new ConfigData.configChangedEventDelegate (ConfigData_configChangedEvent);
        }

        private void ConfigData_configChangedEvent (string actionName, string id)
        {
            // Detached during the update so config writes made here do not re-enter this handler.
            eventsOff ();
            switch (actionName)
            {
                case "Cat":
                    table.config.hCatPipes = table.category.getCategoryPipes ();
                    table.config.PipeSub = table.config.PipeCom = table.config.PipePart = "";
                    break;

                case "PipeCat":
                    table.config.hSubPipes = table.subCategory.getSubCategoryPipes (table.config.PipeCat);
                    table.config.PipeSub = table.config.PipeCom = table.config.PipePart = "";
                    break;

                case "PipeSub":
                    table.config.hComPipes = table.components.getComponentsPipes (table.config.PipeSub);
                    table.config.PipeCom = table.config.PipePart = "";
                    break;

                case "PipeCom":
                    // Unlike the other levels, a new component leaves PipePart as it was.
                    table.config.hPartPipes = table.componentPipe.getPartsForPipe (table.config.PipeCom);
                    break;
            }
            eventsOn ();
            bindControls ();
        }

        private void bindControls ()
        {
            // Null followed by table.config makes the bindings refresh even though the object is
            // the same.
            DataContext = null;
            DataContext = table.config;
        }

        private void localize ()
        {
            btnNext.Text = res.Str ("OK");
            parent.wTitle.Text = "Select A Pipe";
            lblCat.Text = "Category";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
            lblPipe.Text = "Diameter";
        }
    }
}
