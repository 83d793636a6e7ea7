/*
 * Shows and edits the category held in table.category. The constructor sets the label text, binds
 * the page and its two combo boxes to that category, and only then subscribes to events. Changing
 * either combo box writes the chosen key straight back into table.category. When ComponentMgr
 * reports that Category is the active choice, the whole page is bound again. The help video frames
 * are collapsed first and, for hanger kit categories, handed to BelsaVia.FrameUtils.
 */
using System.Windows;

using System.Windows.Controls;

using vListData;

namespace vList.ComponentManager
{
    public partial class frame_detailsCategory : Page
    {
        public frame_detailsCategory()
        {
            // InitializeComponent must run first, because localize and bindControls reach the
            // named controls it creates.
            InitializeComponent();
            this.localize();
            this.bindControls();
            eventsOn();
        }

        private void eventsOn()
        {
            // Removing the handlers before adding them keeps each one attached once, however often
            // eventsOn is called.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
            cbxTypes.SelectionChanged += CbxTypes_SelectionChanged;
            cbxDomImp.SelectionChanged += CbxDomImp_SelectionChanged;
        }

        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            vList.ComponentManager.ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            cbxTypes.SelectionChanged -= CbxTypes_SelectionChanged;
            cbxDomImp.SelectionChanged -= CbxDomImp_SelectionChanged;
        }

        private void CbxTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedValue holds the Key of the chosen dCategoryTypes entry, because
            // SelectedValuePath is "Key" in bindControls.
            table.category.ECategoryType = (Category.eCategoryType)cbxTypes.SelectedValue;
        }

        private void CbxDomImp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.category.Source = (string)cbxDomImp.SelectedValue;
        }

        private void setVideo()
        {
            // Every frame is collapsed first, so frames left from an earlier binding do not stay
            // visible when the category is not HangerKits.
            frameHelpVideo.Visibility = Visibility.Collapsed;
            frameHelpVideo1.Visibility = Visibility.Collapsed;
            frameHelpVideo2.Visibility = Visibility.Collapsed;
            frameHelpVideo3.Visibility = Visibility.Collapsed;

            if (table.category.ECategoryType == Category.eCategoryType.HangerKits)
            {
                BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, configNameSpace.config_vList.title, 1000L);
                BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo1, configNameSpace.config_vList.title, 1001L);
                BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo2, configNameSpace.config_vList.title, 1003L);
                BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo3, configNameSpace.config_vList.title, 1002L);
            }
        }

        /// <summary>
        /// The name argument is not used. Its default lets this method be called directly and also
        /// serve as the localizationEvent handler. Only the owner and name labels go through
        /// ZenbeRel.res.Str.
        /// </summary>
        public void localize(string name= "")
        {
            this.txtTypes.Text = "Category type";
            this.txtSortOrder.Text = "Display sort order";
            this.txtDomImp.Text = "Source";
            this.txtDomImp.ToolTip = this.cbxDomImp.ToolTip = "Used as prefix when showing fitting/grooved/pipe";
            lblOwner.Text = ZenbeRel.res.Str( "Owner");
            lblDetailName.Text = ZenbeRel.res.Str("Name");
        }

        private void bindControls()
        {
            // Clearing DataContext first makes the bindings refresh even when table.category is
            // the same object as last time.
            this.DataContext = null;
            this.DataContext = table.category;

            // The details and notes groups are editable only when the check on the category's
            // table name and owner returns true.
            this.grpCategoryDetails.IsEnabled = this.grpNotes.IsEnabled = table.VikingCorporateCheck(table.category.TableName, table.category.Owner, true);
            this.frameHelpVideo.IsEnabled = true;

            this.cbxTypes.ItemsSource = table.category.dCategoryTypes;
            cbxTypes.SelectedValuePath = "Key";
            cbxTypes.DisplayMemberPath = "Value";
            // In the constructor the selection handlers are not attached yet, so this does not
            // write back. On a rebind they are attached, so this assignment writes the same value
            // back into table.category.
            cbxTypes.SelectedValue = table.category.ECategoryType;

            this.cbxDomImp.ItemsSource = table.category.dSource;
            cbxDomImp.SelectedValuePath = "Key";
            cbxDomImp.DisplayMemberPath = "Value";
            cbxDomImp.SelectedValue = table.category.Source;
            setVideo();
        }

        private void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
        {
            // Only the Category choice rebinds. Every other choice leaves the page as it is.
            switch (activeChoice)
            {
                case ComponentMgr.ActiveChoice.Category:
                    bindControls();
                    break;
                default:
                    break;
            }
        }
    }
}
