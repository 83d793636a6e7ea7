/*
 * Shows and edits the details of the component currently held in vListData.table.components,
 * inside a WPF page that also hosts a keypad frame. The constructor loads the controls, sets their
 * text, binds them to the shared component record and only then attaches handlers. The selection
 * handlers write each choice straight back into that record. showHide decides visibility from the
 * category and subcategory, and enabling from VikingCorporateCheck. When ComponentMgr reports that
 * the active choice is Component, the page rebinds.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace vList.ComponentManager
    {
    public partial class frame_detailsComponent : Page
        {
        public frame_detailsComponent()
            {
            InitializeComponent();
            // The keypad page is loaded by relative URI into the frame, so the file must sit
            // beside this page.
            frameKeypadDetails.Source = new Uri("./frame keypadDetails.xaml", UriKind.Relative);

            localize();
            bindControls();
            
            // Handlers are attached after bindControls, so the first round of SelectedValue
            // assignments does not write back into the record or call localize again.
            eventsOn();

            }//frame_detailsComponent

        void eventsOn()
            {
            // Removing first keeps each handler subscribed once, even if eventsOn runs again.
            // Removing a handler that was never added does nothing.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent+= ComponentMgr_activeChoiceChangedEvent;
            cbxTypes.SelectionChanged+=CbxTypes_SelectionChanged;
            cbxFittingTypes.SelectionChanged+=CbxFittingTypes_SelectionChanged;
            cbxNippleGid.SelectionChanged+=CbxNippleGid_SelectionChanged;
            cbxMillGroove.Click += CbxMillGroove_Click;
            }//eventsOn

        void eventsOff()
            {
            ZenbeRel.res.localizationEvent -= localize;
            ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            cbxTypes.SelectionChanged -= CbxTypes_SelectionChanged;
            cbxFittingTypes.SelectionChanged -= CbxFittingTypes_SelectionChanged;
            cbxNippleGid.SelectionChanged -= CbxNippleGid_SelectionChanged;
            cbxMillGroove.Click -= CbxMillGroove_Click;
            }//eventsOff

        void CbxMillGroove_Click(object sender, RoutedEventArgs e)
            {
            // The checkbox maps to a string code: checked stores "GG" and unchecked stores an
            // empty string. bindControls reads it back by comparing with "GG".
            vListData.table.components.MillGrove = cbxMillGroove.IsChecked.Value ? "GG" : "";
            }//CbxMillGroove_Click

        void CbxFittingTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
            vListData.table.components.FitttingId = (long)cbxFittingTypes.SelectedValue;
            // localize is called again after a selection change, which rewrites every label and
            // tooltip.
            localize();
            }//CbxFittingTypes_SelectionChanged

        void CbxTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
            vListData.table.components.ComponentType = (vListData.Components.eComponentType)cbxTypes.SelectedValue;
            localize();
            }//CbxTypes_SelectionChanged

        void CbxNippleGid_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
            vListData.table.components.NippleGid = (string)cbxNippleGid.SelectedValue;
            }//CbxNippleGid_SelectionChanged

        /// <summary>
        /// The name parameter is never read here. Some labels come from ZenbeRel.res.Str lookups,
        /// while the rest are fixed English text.
        /// </summary>
        public void localize(string name = "")
            {

            lblNotes.Text =ZenbeRel.res.Str("Notes");
            lblOwner.Text =ZenbeRel.res.Str("Owner");
            lblDetailName.Text =ZenbeRel.res.Str("Name");

            lblNippleGid.Text = "Nipple part number";
            lblTypes.Text = "Component Type";
            lblTypes.ToolTip = cbxTypes.ToolTip = "Used when displaying part names";
            lblFittingTypes.Text = "Revit Fitting Type";
            cbxFittingTypes.ToolTip = lblFittingTypes.ToolTip = " Used when importing from Revit";
            lblMillGroove.Text = "Mill Groove";
            }//localize

        void bindControls()
            {
            // Setting null first forces the bindings to refresh when the same components object is
            // assigned again. Assigning an equal value to a dependency property raises no change.
            DataContext = null;
            DataContext = vListData.table.components;
            cbxTypes.ItemsSource = vListData.table.components.dComponentTypes;

            // If setting the stored value throws, the first list entry is selected instead. The
            // catch hides the error.
            try
                {
                cbxTypes.SelectedValue = vListData.table.components.ComponentType;
                }
            catch
                {
                cbxTypes.SelectedIndex = 0;
                }

           
            cbxFittingTypes.ItemsSource = BelsaVia.FabFittings.dRevitDeterminedFittings;
            try
                {
                 
                cbxFittingTypes.SelectedValue = vListData.table.components.FitttingId;
                }
            catch
                {
                
                cbxFittingTypes.SelectedIndex = 0;
                }

            // Nipple choices and the mill groove state are loaded only for the four pipe category
            // types. For any other category, cbxNippleGid keeps its previous items, and showHide
            // hides it.
            if (
                   vListData.table.category.ECategoryType == vListData.Category.eCategoryType.PDB ||
                   vListData.table.category.ECategoryType == vListData.Category.eCategoryType.PDG ||
                   vListData.table.category.ECategoryType == vListData.Category.eCategoryType.PIB ||
                   vListData.table.category.ECategoryType == vListData.Category.eCategoryType.PIG
                )
                {
                cbxNippleGid.ItemsSource = vListData.table.componentParts.getNipples();
                try
                    {
                    cbxNippleGid.SelectedValue = vListData.table.components.NippleGid;
                    }
                catch
                    {
                    // The fallback selects a "None" entry by value, so it depends on getNipples
                    // offering one.
                    cbxNippleGid.SelectedValue = "None";
                    }
                cbxMillGroove.IsChecked = vListData .table.components.MillGrove =="GG" ;
                }

     

            // showHide runs last, so visibility and enabling reflect the record and category just
            // bound.
            showHide();

            }//bindControls

        void showHide()
            {

          // Every optional field is hidden first and the type picker is shown, so each later rule
          // only needs to reveal fields. None of the rules reset what an earlier one set.
          lblNippleGid.Visibility=  cbxNippleGid.Visibility=lblLength.Visibility=valLength.Visibility=System.Windows .Visibility.Hidden ;
            lblFittingTypes.Visibility = cbxFittingTypes.Visibility=System.Windows .Visibility.Hidden ;
            lblMillGroove.Visibility = cbxMillGroove.Visibility=System.Windows .Visibility.Hidden ;
            lblTypes.Visibility = cbxTypes.Visibility = System.Windows.Visibility.Visible;

            // The ISPDrop subcategory takes the pipe layout: length is shown and type is hidden.
            // Nipple is skipped by the inner check, so an ISPDrop shows length and mill groove but
            // no nipple field.
            if (
                   vListData.table.category.ECategoryType == vListData.Category.eCategoryType.PDB ||
                   vListData.table.category.ECategoryType == vListData.Category.eCategoryType.PDG ||
                   vListData.table.category.ECategoryType == vListData.Category.eCategoryType.PIB ||
                   vListData.table.category.ECategoryType == vListData.Category.eCategoryType.PIG ||
                   vListData.table.subCategory.TypeCode == vListData.SubCategory.eSubCategoryType.ISPDrop
                )
                {

                lblLength.Visibility = valLength.Visibility = System.Windows.Visibility.Visible ;
                lblTypes.Visibility = cbxTypes.Visibility = System.Windows.Visibility.Hidden;

                if (vListData.table.subCategory.TypeCode != vListData.SubCategory.eSubCategoryType.ISPDrop)
                    {
                    lblNippleGid.Visibility = cbxNippleGid.Visibility = System.Windows.Visibility.Visible;
                    }
                lblMillGroove.Visibility = cbxMillGroove.Visibility = System.Windows .Visibility.Visible;
                }


            if (
              vListData.table.category.ECategoryType == vListData.Category.eCategoryType.Fittings ||
              vListData.table.category.ECategoryType == vListData.Category.eCategoryType.Grooved
              )
                {
                lblFittingTypes.Visibility = cbxFittingTypes.Visibility=System.Windows .Visibility.Visible ;

                }

            frameKeypadDetails.Visibility = Visibility.Visible;
            // The keypad frame is hidden only for PartKits and shown for every other category.
            if (vListData.table.category.ECategoryType==vListData.Category .eCategoryType.PartKits)
                {
                frameKeypadDetails.Visibility = Visibility.Hidden;
                }


            // A single check gates editing of the name, fitting type, length, type, nipple and
            // mill groove fields. Notes stay editable either way.
            bool corporateCheck = vListData.table.VikingCorporateCheck(vListData.table.components.TableName,vListData.table.components.Owner,true);
            lblDetailName.IsEnabled = txtDetailName.IsEnabled = corporateCheck;
            lblFittingTypes.IsEnabled = cbxFittingTypes.IsEnabled =corporateCheck;
            valLength.IsEnabled = lblLength.IsEnabled = corporateCheck;
            lblTypes.IsEnabled = cbxTypes.IsEnabled = corporateCheck;
            txtNotes.IsEnabled = true;
            lblNippleGid.IsEnabled = cbxNippleGid.IsEnabled = corporateCheck;
            lblMillGroove.IsEnabled = cbxMillGroove.IsEnabled = corporateCheck;
            if (vListData.table.components.row != null)
                {
                // This overrides the category rule above whenever a row is loaded. For example, a
                // Grooved category with a component type other than Fitting ends with the fitting
                // type hidden.
                cbxFittingTypes.Visibility = lblFittingTypes.Visibility = vListData.table.components.ComponentType == vListData.Components.eComponentType.Fitting ? Visibility.Visible : Visibility.Hidden;
                }


           }//showHide

        void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
            {
            // Only a change to Component rebinds. Category and CategoryMember changes leave the
            // page as it is until a component is chosen.
            switch (activeChoice)
                {
                case ComponentMgr.ActiveChoice.Category :
                case ComponentMgr.ActiveChoice.CategoryMember :
                    break;
                case ComponentMgr.ActiveChoice.Component :
                    bindControls();
                    break;
                default:
                    break;
                }
            }//ComponentMgr_activeChoiceChangedEvent
        }//frame_detailsComponent
    }
