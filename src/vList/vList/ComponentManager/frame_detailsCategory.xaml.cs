/*
 * Shows the current category record, vListData.table.category, on this page and writes combo-box
 * choices back to it. The constructor localizes the labels, binds the controls, then subscribes to
 * events. Each time ComponentMgr reports the Category choice, bindControls points the page and
 * both combo boxes at the record again. The help-video frames are refreshed on each bind.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace vList.ComponentManager
{
    public partial class frame_detailsCategory : Page
    {
        public frame_detailsCategory()
        {
            InitializeComponent();
            localize();
            bindControls();
            eventsOn();
        }
        void eventsOn()
        {
            // Detaching first means a repeated call leaves one copy of each handler, since
            // removing a handler that is not attached does nothing.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
            cbxTypes.SelectionChanged += CbxTypes_SelectionChanged;
            cbxDomImp.SelectionChanged += CbxDomImp_SelectionChanged;
        }
        void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            cbxTypes.SelectionChanged -= CbxTypes_SelectionChanged;
            cbxDomImp.SelectionChanged -= CbxDomImp_SelectionChanged;
        }
        //events
        private void CbxTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedValuePath is Key, so SelectedValue is the Key of the chosen dCategoryTypes
            // entry, and this cast expects it to be an eCategoryType.
            vListData.table.category.ECategoryType = (vListData.Category.eCategoryType)cbxTypes.SelectedValue;
        }

        private void CbxDomImp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The value written is the Key of the chosen dSource entry, not the text shown.
            vListData.table.category.Source = (string)cbxDomImp.SelectedValue;
        }
        void setVideo()
        {
            // All four frames are hidden first, so that only HangerKits categories go on to
            // setVideoFrame for their frames.
            frameHelpVideo.Visibility = Visibility.Hidden;
            frameHelpVideo1.Visibility = Visibility.Hidden;
            frameHelpVideo2.Visibility = Visibility.Hidden;
            frameHelpVideo3.Visibility = Visibility.Hidden;
            if (vListData.table.category.ECategoryType == vListData.Category.eCategoryType.HangerKits)
            {
                BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, configNameSpace.config_vList.title, 1000);
                BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo1, configNameSpace.config_vList.title, 1001);
                BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo2, configNameSpace.config_vList.title, 1003);
                BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo3, configNameSpace.config_vList.title, 1002);
            }
        }

        /// <summary>
        /// Runs at construction and on every localizationEvent. Owner and Name come from
        /// ZenbeRel.res.Str, while the other labels are fixed English text.
        /// </summary>
        public void localize(string name = "")
        {
            txtTypes.Text = "Category type";
            txtSortOrder.Text = "Display sort order";
            txtDomImp.Text = "Source";
            lblOwner.Text = ZenbeRel.res.Str("Owner");
            lblDetailName.Text = ZenbeRel.res.Str("Name");
            txtDomImp.ToolTip = cbxDomImp.ToolTip = "Used as prefix when showing fitting/grooved/pipe";
        }
        void bindControls()
        {
            // Clearing DataContext first makes the bindings refresh even when table.category is
            // the same object as on the last bind.
            this.DataContext = null;
            this.DataContext = vListData.table.category;
            // Details and notes become read-only unless VikingCorporateCheck permits editing for
            // this owner.
            grpCategoryDetails.IsEnabled =
            grpNotes.IsEnabled = vListData.table.VikingCorporateCheck(vListData.table.category.TableName, vListData.table.category.Owner, true);
            frameHelpVideo.IsEnabled = true;
            // Each list entry supplies a Key and a Value. The combo box displays Value and reads
            // and writes Key.
            cbxTypes.ItemsSource = vListData.table.category.dCategoryTypes;
            cbxTypes.SelectedValuePath = "Key";
            cbxTypes.DisplayMemberPath = "Value";
            // At construction this runs before eventsOn, so no handler fires. On later rebinds the
            // handlers are attached, and selecting here writes the same value back through
            // CbxTypes_SelectionChanged.
            cbxTypes.SelectedValue = vListData.table.category.ECategoryType;
            cbxDomImp.ItemsSource = vListData.table.category.dSource;
            cbxDomImp.SelectedValuePath = "Key";
            cbxDomImp.DisplayMemberPath = "Value";
            cbxDomImp.SelectedValue = vListData.table.category.Source;
            setVideo();
        }
        void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
        {
            // Any other active choice leaves the page as it is.
            switch (activeChoice)
            {
                case ComponentMgr.ActiveChoice.Category:
                    bindControls();
                    break;
            }
        }
    }
}
