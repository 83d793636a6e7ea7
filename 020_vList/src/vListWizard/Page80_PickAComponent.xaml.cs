/*
 * Lets the user pick a subcategory and then a component from it, and inserts that component
 * through componentHangerKits when OK is pressed. Choosing a subcategory refills the component
 * list. The selection handlers are attached on Loaded and removed on Unloaded, while the OK
 * handler is attached once in the constructor and stays attached.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;

namespace vListWizard
{
    public partial class Page80_PickAComponent : Page
    {
        public Page80_PickAComponent()
        {
            DalsaVia.appInfo.wizardWindow.Width = 250;
            DalsaVia.appInfo.wizardWindow.Height = 175;
            InitializeComponent();

            btnNext.Click += new EventHandler(BtnNext_Click);
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            // With no component selected nothing is inserted, but the wizard still closes.
            if (cbxCom.SelectedValue != null) vListData.table.componentHangerKits.insertSelectedComponent(cbxCom.SelectedValue.ToString());
            DalsaVia.appInfo.wizardWindow.close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            // The subcategory list is filled before eventsOn runs, so this first fill does not
            // reach the selection handlers.
            cbxSub.ItemsSource = vListData.table.componentHangerKits.getPartSubCategories(); ;

            bindControls();
            eventsOn();
        }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            // Detaching first keeps a repeated Loaded from doubling the selection handlers.
            eventsOff();
            cbxCom.SelectionChanged += new SelectionChangedEventHandler(CbxCom_SelectionChanged);
            cbxSub.SelectionChanged += new SelectionChangedEventHandler(CbxSub_SelectionChanged);
        }

        private void eventsOff()
        {
            cbxCom.SelectionChanged -= new SelectionChangedEventHandler(CbxCom_SelectionChanged);
            cbxSub.SelectionChanged -= new SelectionChangedEventHandler(CbxSub_SelectionChanged);
        }

        private void CbxSub_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared subcategory leaves the component list as it was.
            if (cbxSub.SelectedValue == null) return;
            cbxCom.ItemsSource = vListData.table.componentHangerKits.getPartsForSubCategory(cbxSub.SelectedValue.ToString(), false, false);
        }

        private void CbxCom_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void localize()
        {
            btnNext.Text = ZenbeRel.res.Str("OK");
            DalsaVia.appInfo.wizardWindow.wTitle.Text = "Select A Component";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
        }
        private void bindControls()
        {
        }
    }
}
