/*
 * Shows and edits the current subcategory record, table.subCategory, and decides which optional
 * fields to show from the parent category type and the subcategory type code. The constructor
 * localizes, binds, then subscribes. Page_Loaded localizes and subscribes again, and Page_Unloaded
 * removes every subscription, including those to the shared localization and ComponentMgr events.
 * When ComponentMgr reports CategoryMember, bindControls rebinds the record and fills the lists
 * that apply. Selection handlers write the chosen Key back to the record, and showHide then sets
 * which controls are visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using vListData;

namespace vList.ComponentManager
{
    public partial class frame_detailsSubCategory : Page
    {
        public frame_detailsSubCategory()
        {
            InitializeComponent();
            localize();
            bindControls();
            eventsOn();
        }
        void eventsOn()
        {
            // eventsOn runs from both the constructor and Page_Loaded. Detaching first keeps each
            // handler attached only once.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
            cbxTypes.SelectionChanged += CbxTypes_SelectionChanged;
            cbxDomImp.SelectionChanged += CbxDomImp_SelectionChanged;
            cbxPressureRating.SelectionChanged += CbxPressureRating_SelectionChanged;
            cbxPipeSch.SelectionChanged += CbxPipeSch_SelectionChanged;
        }
        void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            cbxTypes.SelectionChanged -= CbxTypes_SelectionChanged;
            cbxDomImp.SelectionChanged -= CbxDomImp_SelectionChanged ;
            cbxPressureRating.SelectionChanged -= CbxPressureRating_SelectionChanged;
            cbxPipeSch.SelectionChanged -= CbxPipeSch_SelectionChanged;
        }
        // event handlers
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        private void CbxTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection is replaced with UnKnown before the cast, rather than unboxing a
            // null into TypeCode.
            if(cbxTypes.SelectedValue == null)
            {
                cbxTypes.SelectedValue = SubCategory.eSubCategoryType.UnKnown;
            }
            table.subCategory.TypeCode =(SubCategory.eSubCategoryType) cbxTypes.SelectedValue;
        }
        private void CbxPipeSch_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, for example while the list is being replaced, leaves the record's
            // PipeSchedule untouched.
            if (cbxPipeSch.SelectedValue == null)
            {
                return;
            }
            // The Keys of dPipeSchedule are unboxed as long here.
            table.subCategory.PipeSchedule = (long)cbxPipeSch.SelectedValue;
        }
        private void CbxDomImp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbxDomImp.SelectedValue == null)
            {
                return;
            }
            // The Key of the chosen source entry, a string, becomes the subcategory's Source.
            table.subCategory.Source = (string)cbxDomImp.SelectedValue;
        }
        private void CbxPressureRating_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbxPressureRating.SelectedValue == null)
            {
                return;
            }
            // The Keys of dPressureRating are unboxed as long, and null selections are skipped
            // above.
            table.subCategory.PressureRating = (long)cbxPressureRating.SelectedValue;
        }

        void setVideo()
        {
            frameHelpVideo.Visibility = Visibility.Hidden;
            frameHelpVideo1.Visibility = Visibility.Hidden;
            frameHelpVideo2.Visibility = Visibility.Hidden;
            frameHelpVideo3.Visibility = Visibility.Hidden;
            // This tests the parent category's type, not the subcategory's type code.
            if (table.category.ECategoryType == Category.eCategoryType.HangerKits)
            {
                BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, configNameSpace.config_vList.title, 1000);
                BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo1, configNameSpace.config_vList.title, 1001);
                BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo2, configNameSpace.config_vList.title, 1003);
                BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo3, configNameSpace.config_vList.title, 1002);
            }
        }
        public void localize(string name = "")
        {
            lblNotes.Text = ZenbeRel.res.Str("Notes");
            lblOwner.Text = ZenbeRel.res.Str("Owner");
            lblDetailName.Text = ZenbeRel.res.Str("Name");
            txtTypes.Text = "SubCategory type";
            txtTypes.ToolTip = cbxTypes.ToolTip = "Controls the tab that is displayed when viewing a component";
            txtPipeSch.Text = "Pipe Schedule";
            txtPipeSch.ToolTip = cbxPipeSch.ToolTip = "Used to enforce fabrication ruls for pipe schedules";
            lblPrefix.Text = "Short Name";
            txtPrefix.ToolTip = lblPrefix.ToolTip = "Used when displaying a part name for example DCI-90 Elbow means domestic cast iron 90 elbow";
            lblSortOrder.Text = "Sort Order";
            valSortOrder.ToolTip = lblSortOrder.ToolTip = "Used to order items in the tree view"; 
            txtDomImp.Text = "Source";
            lblPressureRating.Text = "Pressure Rating";
            lblExportClass.Text = "Export Class";
            // Visibility is re-evaluated on each localization as well as on each bind.
            showHide();
        }
         void showHide()
        {
            // Every optional control is hidden first, then at most one group is shown. The
            // Fittings check wins over the type code: a Fittings category with WeldPipe shows
            // pressure rating and export class, but no pipe schedule. ThreadPipe shows none of
            // these.
            cbxDomImp.Visibility = txtDomImp.Visibility =
                lblPressureRating.Visibility = cbxPressureRating.Visibility =
                lblExportClass.Visibility = txtExportClass.Visibility =
                cbxPipeSch.Visibility =  txtPipeSch.Visibility = Visibility.Hidden;

            if (table.category.ECategoryType == Category.eCategoryType.Fittings)
            {
               
                lblPressureRating.Visibility = cbxPressureRating.Visibility =
                lblExportClass.Visibility = txtExportClass.Visibility = Visibility.Visible;
                return;
            }
            else if (table.subCategory.TypeCode == SubCategory.eSubCategoryType.WeldOutlet
                || table.subCategory.TypeCode == SubCategory.eSubCategoryType.Nipples)
            {
                cbxDomImp.Visibility = txtDomImp.Visibility = Visibility.Visible;
                return;
            }
            else if (table.subCategory.TypeCode == SubCategory.eSubCategoryType.WeldPipe)   
            {
                cbxPipeSch.Visibility = txtPipeSch.Visibility = Visibility.Visible;
                return;
            }
        }
        void bindControls()
        {
            // Clearing DataContext first forces the bindings to refresh even when subCategory is
            // the same object.
            this.DataContext = null;
            this.DataContext = table.subCategory;
            // Both panels are disabled unless VikingCorporateCheck permits editing for this
            // table and owner.
            grpSubCategory.IsEnabled =
            grdOptional.IsEnabled = table.VikingCorporateCheck(table.subCategory.TableName, table.subCategory.Owner, true);
            // The handlers are detached while the type list is replaced and selected. Otherwise
            // CbxTypes_SelectionChanged could turn a momentary null selection into UnKnown and
            // write it to TypeCode. Detaching here also drops the activeChoiceChanged handler that
            // may be running, and eventsOn restores it.
            eventsOff();
            cbxTypes.ItemsSource = table.subCategory.dSubCatType;
            cbxTypes.SelectedValuePath = "Key";
            cbxTypes.DisplayMemberPath = "Value";
            cbxTypes.SelectedValue = table.subCategory.TypeCode;
            eventsOn();
            // These lists are filled only for WeldPipe, ThreadPipe, Nipples and WeldOutlet; for other types
            // they keep whatever a previous binding left, and their handlers stay on while they
            // are filled.
            if (table.subCategory.TypeCode == SubCategory.eSubCategoryType.WeldPipe
                || table.subCategory.TypeCode == SubCategory.eSubCategoryType.ThreadPipe
                || table.subCategory.TypeCode == SubCategory.eSubCategoryType.Nipples
                || table.subCategory.TypeCode == SubCategory.eSubCategoryType.WeldOutlet)
            {
                cbxPipeSch.ItemsSource = table.subCategory.dPipeSchedule;
                cbxPipeSch.SelectedValuePath = "Key";
                cbxPipeSch.DisplayMemberPath = "Value";
                cbxPipeSch.SelectedValue = table.subCategory.PipeSchedule;
                // The source choices come from the parent category's dSource, while the selected
                // value is the subcategory's own Source.
                cbxDomImp.ItemsSource = table.category.dSource;
                cbxDomImp.SelectedValuePath = "Key";
                cbxDomImp.DisplayMemberPath = "Value";
                cbxDomImp.SelectedValue = table.subCategory.Source;
            }
            // Pressure ratings are listed only under Fittings categories, matching the only case
            // where showHide makes them visible.
            if (table.category.ECategoryType == Category.eCategoryType.Fittings)
            {
                cbxPressureRating.ItemsSource = table.category.dPressureRating;
                cbxPressureRating.SelectedValuePath = "Key";
                cbxPressureRating.DisplayMemberPath = "Value";
                cbxPressureRating.SelectedValue = table.subCategory.PressureRating;
            }
            // Visibility and videos are set after the lists are bound, using the same type checks.
            showHide();
            setVideo();
        }
        void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
        {
            // Only CategoryMember triggers a rebind, and other choices are ignored.
            switch (activeChoice)
            {
                case ComponentMgr.ActiveChoice.CategoryMember:
                    bindControls();
                    break;
            }
        }
    }
}
