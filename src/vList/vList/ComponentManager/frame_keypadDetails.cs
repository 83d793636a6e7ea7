/*
 * Shows the keypad settings of the component chosen in the component manager, taken from
 * table.componentKeyPad. When a component is chosen, its keys are read and the page shows one of
 * two layouts. Hangers and pipe stands get image fields bound through the DataContext. Other
 * components get two key combo boxes that write their selections straight back to componentKeyPad.
 * The default-key controls are enabled only when the ownership check passes.
 */
namespace vList.ComponentManager
{
    using vListData;
    using System.Windows;
    using System.Windows.Controls;
    using ZenbeRel;
    using System.Windows.Input;
    using System;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for Frame KeypadDetails.xaml
    /// </summary>
    public partial class frame_keypadDetails : Page
    {
        public frame_keypadDetails()
        {
            InitializeComponent();
            // Binding and events are set up here and again in Page_Loaded. eventsOn removes the
            // handlers before adding them, so doing both leaves a single subscription.
            this.DataContext = table.componentKeyPad;
            localize();
            eventsOn();
        }

        private void eventsOn()
        {
            eventsOff();

            res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
            cbxKeyValU.SelectionChanged += CbxKeyValU_SelectionChanged;
            cbxKeyValV.SelectionChanged += CbxKeyValV_SelectionChanged;
       }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            cbxKeyValU.SelectionChanged -= CbxKeyValU_SelectionChanged;
            cbxKeyValV.SelectionChanged -= CbxKeyValV_SelectionChanged;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        public void localize(string name = "")
        {
            txtKeyValU.Text = "Key";
            txtKeyValV.Text = "Default Key";
            txtkeyImgV.Text = "Default Image";
            txtkeyImgU.Text = "Image";

        }

        private void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
        {
            // Compontnent Manager - clear KeyPad Details
            txtkeyImgV.Visibility = valkeyImgV.Visibility = 
            txtkeyImgU.Visibility = valkeyImgU.Visibility =
            txtKeyValV.Visibility = cbxKeyValV.Visibility = 
            txtKeyValU.Visibility = cbxKeyValU.Visibility =  Visibility.Collapsed;

            this.IsEnabled = true;
            // With no owner on the selected component, the whole page is disabled and nothing is
            // loaded.
            if (table.components.Owner == null)
            {
                this.IsEnabled = false;
                return;
            }
            bool enable = table.VikingCorporateCheck(table.components.TableName, table.components.Owner,true);



            switch (activeChoice)
            {
                case ComponentMgr.ActiveChoice.Category:
                case ComponentMgr.ActiveChoice.CategoryMember:
                    break;
                case ComponentMgr.ActiveChoice.Component:

                    // The DataContext is cleared before readKeys and set again afterwards in the
                    // hanger branch, so the bindings pick up the freshly read values.
                    this.DataContext = null;

                    // load key pad values
                    table.componentKeyPad.readKeys(table.components.GID);



                    //Switch Out the details for Hangers to image locations.
                    if (table.subCategory.TypeCode == SubCategory.eSubCategoryType.Hangers || table.subCategory.TypeCode == SubCategory.eSubCategoryType.PipeStands )
                    {
                        txtkeyImgV.Visibility = valkeyImgV.Visibility = 
                        txtkeyImgU.Visibility = valkeyImgU.Visibility = Visibility.Visible;


                        txtkeyImgV.IsEnabled = valkeyImgV.IsEnabled = 
                        cbxKeyValV.IsEnabled = enable;
                        
                        txtkeyImgU.IsEnabled = valkeyImgU.IsEnabled = 
                        txtKeyValU.IsEnabled = true;

                        this.DataContext = table.componentKeyPad;
                        break;
                    }

                    // Handlers are detached while SelectedValue and ItemsSource are set, so
                    // loading the stored keys does not fire SelectionChanged and write them back
                    // to componentKeyPad.
                    eventsOff();

                    txtKeyValV.Visibility = cbxKeyValV.Visibility = Visibility.Visible;
                    txtKeyValU.Visibility = cbxKeyValU.Visibility = Visibility.Visible;

                    cbxKeyValV.IsEnabled = enable;

                    cbxKeyValV.SelectedValue = table.componentKeyPad.KeyValDefault;
                    cbxKeyValV.ItemsSource = table.componentKeyPad.dKeyPad;
                    cbxKeyValU.SelectedValue = table.componentKeyPad.KeyValDefined;
                    cbxKeyValU.ItemsSource = table.componentKeyPad.dKeyPad;

                    eventsOn();

                    break;
            }
        }

        private void CbxKeyValV_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Casting to string gives null when nothing is selected, and that null is stored as
            // the default key.
            table.componentKeyPad.KeyValDefault = (string)cbxKeyValV.SelectedValue;
        }
        private void CbxKeyValU_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.componentKeyPad.KeyValDefined = (string)cbxKeyValU.SelectedValue;
        }
    }
}
