/*
 * Edits the subcategory held in table.subCategory, and uses table.category to decide which
 * optional fields apply. The constructor sets the text, binds and subscribes. Loaded repeats the
 * localize and subscribe steps, and Unloaded removes every handler so a page outside the visual
 * tree stops reacting. bindControls fills the combo boxes according to the subcategory and
 * category types, and showHide then picks which optional fields to show. Combo selections write
 * back into table.subCategory. A CategoryMember active choice from ComponentMgr triggers a full
 * rebind.
 */
using System.Windows;
using System.Windows.Controls;
using System;

using vListData;

namespace vList.ComponentManager
{
    public partial class frame_detailsSubCategory : Page
    {
        public frame_detailsSubCategory()
        {
            // InitializeComponent has to come before localize and bindControls, which use the
            // named controls.
            InitializeComponent();

            this.localize();
            this.bindControls();
            eventsOn();
        }

        private void eventsOn()
        {
            // Removing first means the constructor, bindControls and Loaded can all call eventsOn
            // without attaching any handler twice.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
            cbxTypes.SelectionChanged += CbxTypes_SelectionChanged;
            cbxDomImp.SelectionChanged += CbxDomImp_SelectionChanged;
            cbxPressureRating.SelectionChanged += CbxPressureRating_SelectionChanged;
            cbxPipeSch.SelectionChanged += CbxPipeSch_SelectionChanged;
        }

        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            vList.ComponentManager.ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            cbxTypes.SelectionChanged -= CbxTypes_SelectionChanged;
            cbxDomImp.SelectionChanged -= CbxDomImp_SelectionChanged;
            cbxPressureRating.SelectionChanged -= CbxPressureRating_SelectionChanged;
            cbxPipeSch.SelectionChanged -= CbxPipeSch_SelectionChanged;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can follow an Unloaded that removed the handlers, so the text and the
            // subscriptions are restored here.
            localize();
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void CbxTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection is replaced with UnKnown. Assigning SelectedValue can raise this
            // handler again before the cast below runs.
            if (cbxTypes.SelectedValue is null)
                cbxTypes.SelectedValue = SubCategory.eSubCategoryType.UnKnown;
            table.subCategory.TypeCode = (SubCategory.eSubCategoryType)cbxTypes.SelectedValue;
        }

        private void CbxPipeSch_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null pipe schedule is ignored and PipeSchedule keeps its value. Otherwise the Key
            // is unboxed as a long.
            if (cbxPipeSch.SelectedValue is null)
                return;
            table.subCategory.PipeSchedule = (long)cbxPipeSch.SelectedValue;
        }

        /// <summary>
        /// Null comes through when the items source changes or holds no matching key; returning
        /// leaves Source as it was.
        /// </summary>
        private void CbxDomImp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbxDomImp.SelectedValue is null)
                return;
            table.subCategory.Source = (string)cbxDomImp.SelectedValue;
        }

        private void CbxPressureRating_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbxPressureRating.SelectedValue is null)
                return;
            // The pressure rating key is unboxed as a long, like the pipe schedule key.
            table.subCategory.PressureRating = (long)cbxPressureRating.SelectedValue;
        }

        private void setVideo()
        {
            frameHelpVideo.Visibility = Visibility.Collapsed;
            frameHelpVideo1.Visibility = Visibility.Collapsed;
            frameHelpVideo2.Visibility = Visibility.Collapsed;
            frameHelpVideo3.Visibility = Visibility.Collapsed;

            // The videos depend on the parent category's type, not on the subcategory's TypeCode.
            if (table.category.ECategoryType == Category.eCategoryType.HangerKits)
            {
                BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, configNameSpace.config_vList.title, 1000L);
                BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo1, configNameSpace.config_vList.title, 1001L);
                BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo2, configNameSpace.config_vList.title, 1003L);
                BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo3, configNameSpace.config_vList.title, 1002L);
            }
        }

        /// <summary>
        /// The name argument is not used. Because this method ends by calling showHide, a
        /// localization event also refreshes which fields are visible.
        /// </summary>
        public void localize(string name = "")
        {
            lblNotes.Text = ZenbeRel.res.Str("Notes");
            lblOwner.Text = ZenbeRel.res.Str("Owner");
            lblDetailName.Text = ZenbeRel.res.Str("Name");

            // set up controls
            //
            this.cbxTypes.ToolTip = this.txtTypes.ToolTip = "Controls the tab that is displayed when viewing a component";
            this.txtTypes.Text = "SubCategory type";

            this.cbxPipeSch.ToolTip = this.txtPipeSch.ToolTip = "Used to enforce fabrication ruls for pipe schedules";
            this.txtPipeSch.Text = "Pipe Schedule";

            this.lblPrefix.Text = "Short Name";
            this.txtPrefix.ToolTip = this.lblPrefix.ToolTip = "Used when displaying a part name for example DCI-90 Elbow means domestic cast iron 90 elbow";

            this.lblSortOrder.Text = "Sort Order";
            this.valSortOrder.ToolTip = this.lblSortOrder.ToolTip = "Used to order items in the tree view";

            this.txtDomImp.Text = "Source";
            this.lblPressureRating.Text = "Pressure Rating";
            this.lblExportClass.Text = "Export Class";
            showHide();
        }

        private void showHide()
        {
            // All optional fields are collapsed first, and the early returns let at most one group
            // become visible. For example, a Fittings category whose subcategory is WeldOutlet
            // shows export class and pressure rating but not Source, because the Fittings test
            // returns first.
            cbxDomImp.Visibility = txtDomImp.Visibility = Visibility.Collapsed;
            lblExportClass.Visibility = txtExportClass.Visibility = lblPressureRating.Visibility = cbxPressureRating.Visibility = Visibility.Collapsed;
            cbxPipeSch.Visibility = txtPipeSch.Visibility = Visibility.Collapsed;

            if (table.category.ECategoryType == Category.eCategoryType.Fittings)
            {
                lblExportClass.Visibility = txtExportClass.Visibility = lblPressureRating.Visibility = cbxPressureRating.Visibility = Visibility.Visible;
                return;
            }
            if (table.subCategory.TypeCode == SubCategory.eSubCategoryType.WeldOutlet || table.subCategory.TypeCode == SubCategory.eSubCategoryType.Nipples)
            {
                cbxDomImp.Visibility = txtDomImp.Visibility = Visibility.Visible;
                return;
            }
            if (table.subCategory.TypeCode == SubCategory.eSubCategoryType.WeldPipe)
            {
                cbxPipeSch.Visibility = txtPipeSch.Visibility = Visibility.Visible;
                return;
            }
        }

        private void bindControls()
        {
            this.DataContext = null;
            // Clearing DataContext first makes the bindings refresh even when table.subCategory is
            // the same object as before.
            this.DataContext = table.subCategory;

            // The subcategory group and the optional grid are editable only when the check on the
            // subcategory's table name and owner returns true.
            this.grpSubCategory.IsEnabled = this.grdOptional.IsEnabled  = table.VikingCorporateCheck(table.subCategory.TableName, table.subCategory.Owner, true);

            // The handlers are detached while cbxTypes gets new items and a new value, so
            // rebinding does not run CbxTypes_SelectionChanged. The pipe schedule, source and
            // pressure rating assignments below come after the handlers are attached again at
            // eventsOn, so their handlers run and write the values back, skipping nulls.
            eventsOff();

            this.cbxTypes.ItemsSource = table.subCategory.dSubCatType;
            cbxTypes.SelectedValuePath = "Key";
            cbxTypes.DisplayMemberPath = "Value";
            cbxTypes.SelectedValue = table.subCategory.TypeCode;
            eventsOn();

            // pipe schedule
            //
            if (table.subCategory.TypeCode == SubCategory.eSubCategoryType.WeldPipe ||
                table.subCategory.TypeCode == SubCategory.eSubCategoryType.ThreadPipe ||
                table.subCategory.TypeCode == SubCategory.eSubCategoryType.Nipples)
            {
                // The pipe schedule and source lists are loaded only for WeldPipe, ThreadPipe and
                // Nipples. For any other type these combos keep whatever items they already had.
                this.cbxPipeSch.ItemsSource = table.subCategory.dPipeSchedule;
                cbxPipeSch.SelectedValuePath = "Key";
                cbxPipeSch.DisplayMemberPath = "Value";
                cbxPipeSch.SelectedValue = table.subCategory.PipeSchedule;

                this.cbxDomImp.ItemsSource = table.category.dSource;
                cbxDomImp.SelectedValuePath = "Key";
                cbxDomImp.DisplayMemberPath = "Value";
                cbxDomImp.SelectedValue = table.subCategory.Source;
            }

            if (table.category.ECategoryType == Category.eCategoryType.Fittings)
            {
                // Pressure ratings come from the category's dPressureRating, and are loaded only
                // when the category is Fittings.
                this.cbxPressureRating.ItemsSource = table.category.dPressureRating;
                cbxPressureRating.SelectedValuePath = "Key";
                cbxPressureRating.DisplayMemberPath = "Value";
                cbxPressureRating.SelectedValue = table.subCategory.PressureRating;
            }

            // showHide runs after TypeCode has been bound, so visibility follows the newly bound
            // subcategory.
            showHide();
            setVideo();
        }

        private void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
        {
            // Only the CategoryMember choice rebinds this page. Every other choice is ignored.
            switch (activeChoice)
            {
                case ComponentMgr.ActiveChoice.CategoryMember:
                    bindControls();
                    break;
                default:
                    break;
            }
        }
    }
}
