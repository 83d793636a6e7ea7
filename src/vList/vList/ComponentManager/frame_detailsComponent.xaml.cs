/*
 * Edits the component fields of the shared table state in a WPF page: it loads a keypad details
 * page into a frame, binds combo boxes and a check box to table.components, and writes each user
 * change straight back to that object. bindControls fills the lists and selections and then calls
 * showHide, which picks the visible and enabled fields from the current category, subcategory and
 * component. The page stays subscribed to the localization event and the component manager's
 * choice event, and it rebinds whenever the active choice becomes a component.
 */
using ControlLib;
using BelsaVia;
using ZenbeRel;
using System;

using System.Windows;
using System.Windows.Controls;

using vListData;
using System.Linq;
using FenmeRia;
using Newtonsoft.Json;

namespace vList.ComponentManager
{
    /// <summary>
    /// Interaction logic for frame_detailsComponent.xaml
    /// </summary>
    public partial class frame_detailsComponent : Page
    {
        public frame_detailsComponent()
        {
            InitializeComponent();
            // The frame loads a separate keypad details page by a relative URI, so that page stays
            // independent of this one.
            frameKeypadDetails.Source = new Uri("./frame keypadDetails.xaml", UriKind.Relative);
            localize();
            bindControls();
            // Subscribing last means no handler can fire while bindControls sets the initial
            // selections.
            eventsOn();
        }

       
        void eventsOn()
        {
            // Detaching first means a repeated call never attaches the same handler twice, so one
            // change never runs a handler more than once.
            eventsOff();
            res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
            cbxTypes.SelectionChanged += CbxTypes_SelectionChanged;
            cbxFittingTypes.SelectionChanged += CbxFittingTypes_SelectionChanged;
            cbxNippleGid.SelectionChanged += CbxNippleGid_SelectionChanged;
            cbxMillGroove.Click += CbxMillGroove_Click;
        }

        


        void eventsOff()
        {
            res.localizationEvent -= localize;
            ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            cbxTypes.SelectionChanged -= CbxTypes_SelectionChanged;
            cbxFittingTypes.SelectionChanged -= CbxFittingTypes_SelectionChanged;
            cbxNippleGid.SelectionChanged -= CbxNippleGid_SelectionChanged;
            cbxMillGroove.Click -= CbxMillGroove_Click;
        }

        private void CbxMillGroove_Click(object sender, RoutedEventArgs e)
        {
            // The flag is stored as the text "GG" when checked and as an empty string otherwise;
            // bindControls restores the check box by comparing against "GG".
            table.components.MillGrove = cbxMillGroove.IsChecked.Value ? "GG" : "";
        }

        private void CbxFittingTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected value is cast straight to long, so every item in the Revit fittings
            // list must carry a long value.
            table.components.FitttingId = (long)cbxFittingTypes.SelectedValue;
            localize();
        }
        private void CbxTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changing the type can change which fields showHide shows, so it runs again after the
            // new value is stored.
            table.components.ComponentType = (Components.eComponentType)cbxTypes.SelectedValue;
            localize();
            showHide();
        }

        void CbxNippleGid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.components.NippleGid = (string)cbxNippleGid.SelectedValue;
        }

        /// <summary>
        /// Some labels come from the resource strings and follow the language change event; the
        /// rest are fixed English text that this method simply sets again.
        /// </summary>
        public void localize(string name = "")
        {
            lblNotes.Text = res.Str("Notes");
            lblOwner.Text = res.Str("Owner");
            lblDetailName.Text = res.Str("Name");
            lblNippleGid.Text = "Nipple part number";


            lblTypes.Text = "Component Type";
            cbxTypes.ToolTip = lblTypes.ToolTip = "Used when displaying part names";

            lblFittingTypes.Text = "Revit Fitting Type";
            cbxFittingTypes.ToolTip = lblFittingTypes.ToolTip = " Used when importing from Revit";

            lblMillGroove.Text = "Mill Groove";
        }

        void bindControls( )
        {
            // Clearing DataContext first forces WPF to refresh the bindings even when
            // table.components is the same object as before.
            this.DataContext = null;
            this.DataContext = table.components;
            cbxTypes.ItemsSource = table.components.dComponentTypes;
                     
            // If setting the stored type as the selection throws, the list falls back to its first
            // entry.
            try
            {
                cbxTypes.SelectedValue = table.components.ComponentType; 
            }
            catch
            {
                cbxTypes.SelectedIndex = 0;
            }

            cbxFittingTypes.ItemsSource = BelsaVia.FabFittings.dRevitDeterminedFittings;
            try
            {
                cbxFittingTypes.SelectedValue = table.components.FitttingId;
            }
            catch
            {
                cbxFittingTypes.SelectedIndex = 0;
            }
            // Nipple values are loaded only for the four pipe categories, the same ones showHide
            // makes this field visible for.
            if (table.category.ECategoryType== Category.eCategoryType.PDB || table.category.ECategoryType== Category.eCategoryType.PDG || table.category.ECategoryType== Category.eCategoryType.PIB || table.category.ECategoryType== Category.eCategoryType.PIG)
            {
                // The handler is detached while the list is replaced and reselected, so these
                // programmatic changes don't write back into NippleGid.
                cbxNippleGid.SelectionChanged -= CbxNippleGid_SelectionChanged;
                cbxNippleGid.ItemsSource = table.componentParts.getNipples();

                try
                {
                    cbxNippleGid.SelectedValue = table.components.NippleGid;
                }
                catch
                {
                    // If the stored part number can't be selected, the code selects "None"
                    // instead.
                    cbxNippleGid.SelectedValue = "None";
                }
                cbxNippleGid.SelectionChanged += CbxNippleGid_SelectionChanged;

            }
            cbxMillGroove.IsChecked = (table.components.MillGrove == "GG");
                                
            showHide();
        }

        void showHide()
        {
            
            // Every optional field starts hidden and the type picker starts visible; the checks
            // below then reveal fields only for the categories that use them.
            lblNippleGid.Visibility = cbxNippleGid.Visibility = lblLength.Visibility = valLength.Visibility = lblFittingTypes.Visibility = cbxFittingTypes.Visibility = cbxMillGroove.Visibility = lblMillGroove.Visibility = Visibility.Hidden;
            cbxTypes.Visibility = lblTypes.Visibility = Visibility.Visible;

            // For example, a PIB category with any subcategory except ISPDrop shows length, nipple
            // and mill groove and hides the type picker; an ISPDrop subcategory shows length and
            // mill groove but no nipple field.
            if (table.category.ECategoryType == Category.eCategoryType.PDB || table.category.ECategoryType == Category.eCategoryType.PDG || table.category.ECategoryType == Category.eCategoryType.PIB || table.category.ECategoryType == Category.eCategoryType.PIG  || table.subCategory.TypeCode == SubCategory.eSubCategoryType.ISPDrop)
            {
                lblLength.Visibility = valLength.Visibility = Visibility.Visible;
                cbxTypes.Visibility = lblTypes.Visibility = Visibility.Hidden;
                if (table.subCategory.TypeCode != SubCategory.eSubCategoryType.ISPDrop)
                {
                    lblNippleGid.Visibility = cbxNippleGid.Visibility = Visibility.Visible;
                }
                cbxMillGroove.Visibility = lblMillGroove.Visibility = Visibility.Visible;
            }

            if (table.category.ECategoryType == Category.eCategoryType.Fittings || table.category.ECategoryType == Category.eCategoryType.Grooved)
            {
                lblFittingTypes.Visibility = cbxFittingTypes.Visibility = Visibility.Visible;
            }
            // The keypad frame is shown for every category except part kits.
            frameKeypadDetails.Visibility = Visibility.Visible;

            if (table.category.ECategoryType == Category.eCategoryType.PartKits)
            {            
                frameKeypadDetails.Visibility = Visibility.Hidden;
                
            }

            // One check locks the name, fitting type, length, type, nipple and mill groove fields; notes stay
            // editable for every entry.
            bool enabled = table.VikingCorporateCheck( table.components.TableName,  table.components.Owner, true);

            lblDetailName.IsEnabled = txtDetailName.IsEnabled = enabled;
            lblFittingTypes.IsEnabled = cbxFittingTypes.IsEnabled = enabled;
            lblLength.IsEnabled = valLength.IsEnabled = enabled;
            lblTypes.IsEnabled = cbxTypes.IsEnabled = enabled;
            txtNotes.IsEnabled = true;


            lblNippleGid.IsEnabled = cbxNippleGid.IsEnabled = enabled;
            lblMillGroove.IsEnabled = cbxMillGroove.IsEnabled = enabled;

            if (table.components.row != null)
            {
                // When a row is loaded, this replaces the category rule above: the fitting type
                // field is shown only for the Fitting component type and is otherwise collapsed,
                // so it takes no layout space.
                cbxFittingTypes.Visibility = lblFittingTypes.Visibility = (table.components.ComponentType == Components.eComponentType.Fitting ) ? Visibility.Visible : Visibility.Collapsed;
            }

        }
        void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
        {
            // Only a change to the Component choice rebinds the page; a change to a category or
            // category member leaves it as it is.
            switch (activeChoice)
            {
                case (ComponentMgr.ActiveChoice.Category):
                    break;

                case (ComponentMgr.ActiveChoice.CategoryMember):
                    break;

                case (ComponentMgr.ActiveChoice.Component):
                    bindControls();
                    break;
            }
        }
    }
}
