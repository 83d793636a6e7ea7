/*
 * A WPF page that shows rows from vListData.table.threadPieces in the dgvedit grid, optionally
 * grouped by one of five toggle buttons. On load it binds controls, fills the grid, subscribes to
 * application and button events, then localizes. Each button click clears the other four buttons
 * and rebuilds the grid, so the query receives at most one grouping flag. Localization sets the
 * column headers and also controls which columns are visible, so a configuration change that calls
 * localize reapplies those visibility rules.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeRel;
using configNameSpace;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for frame_editThreadPipe.xaml
    /// </summary>
    public partial class frame_editThreadPipe : Page
    {
        public frame_editThreadPipe()
        {
            InitializeComponent();

            // All five grouping buttons start unselected, so the first reloadDataGrid call from
            // Page_Loaded asks for rows with every grouping flag false.
            btnByPipeType.Selected = btnByColor.Selected = btnByDim.Selected = btnByEndPrep.Selected = btnByLength.Selected = false;




            localize();

        }

        private void FileManager_projectChangedEvent(string action , bool bInitial)
        {
            if (action == "close")
            {
            }

        }

        private void eventsOn()
        {
            eventsOff();

            res.localizationEvent += localize;
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent += Config_vList_configurationChangedEvent;

            btnByPipeType.Click += BtnByPipeType_Click;
            btnByColor.Click += BtnByColor_Click;
            btnByDim.Click += BtnByDim_Click;
            btnByEndPrep.Click += BtnByEndPrep_Click;
            btnByLength.Click += BtnByLength_Click;
        }
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent -= Config_vList_configurationChangedEvent;

            btnByPipeType.Click -= BtnByPipeType_Click;
            btnByColor.Click -= BtnByColor_Click;
            btnByDim.Click -= BtnByDim_Click;
            btnByEndPrep.Click -= BtnByEndPrep_Click;
            btnByLength.Click -= BtnByLength_Click;
        }


        /// <summary>
        /// Each click handler clears the other four buttons and leaves only the clicked one's state
        /// alone, making the five behave as a single choice before the grid is rebuilt.
        /// </summary>
        private void BtnByLength_Click(object sender , EventArgs e)
        {
            this.btnByDim.Selected = this.btnByEndPrep.Selected = this.btnByPipeType.Selected = this.btnByColor.Selected = false;
            reloadDataGrid();
        }
        private void BtnByEndPrep_Click(object sender , EventArgs e)
        {
            this.btnByDim.Selected = this.btnByLength.Selected = this.btnByPipeType.Selected = this.btnByColor.Selected = false;
            reloadDataGrid();
        }
        private void BtnByDim_Click(object sender , EventArgs e)
        {
            this.btnByEndPrep.Selected = this.btnByLength.Selected = this.btnByPipeType.Selected = this.btnByColor.Selected = false;
            reloadDataGrid();
        }
        private void BtnByColor_Click(object sender , EventArgs e)
        {
            this.btnByDim.Selected = this.btnByEndPrep.Selected = this.btnByLength.Selected = this.btnByPipeType.Selected = false;
            reloadDataGrid();
        }
        private void BtnByPipeType_Click(object sender , EventArgs e)
        {
            this.btnByDim.Selected = this.btnByEndPrep.Selected = this.btnByLength.Selected = this.btnByColor.Selected = false;
            reloadDataGrid();
        }

        private void Config_vList_configurationChangedEvent(string config)
        {
            localize();
        }

        private void Page_Loaded(object sender , RoutedEventArgs e)
        {
            bindControls();
            // The grid is filled before the click handlers are attached, so the initial load does
            // not depend on any button event.
            reloadDataGrid();
            eventsOn();
            localize();
        }
        private void Page_Unloaded(object sender , RoutedEventArgs e)
        {
            eventsOff();
        }

        public void localize(string name = "")
        {

            hdrRefNum.Header = vListData.Lines.strRefNum;
            hdrRunLength.Header = vListData.Lines.strLength;
            hdrDiameter.Header = vListData.Lines.strDiameter;
            hdrColorCode.Header = vListData.Lines.strColorCode;
            hdrEndPrep.Header = vListData.Lines.strEndPrep;
            hdrMakeOn.Header = vListData.Lines.strMakeOn;

            // The piece id column appears only when config_vList.showAllColumns is set; since
            // configuration changes call localize, toggling that setting updates the column
            // without reloading rows.
            hdrPieceId.Visibility = (config_vList.showAllColumns ? Visibility.Visible: Visibility.Collapsed);
        }

        private void bindControls()
        {

        }


        /// <summary>
        /// Rebuilds the grid from the current button states; for example, with only btnByLength
        /// selected it requests readForBulkEdit(false, false, false, false, true) and shows the run
        /// length column.
        /// </summary>
        private void reloadDataGrid()
        {

            // With no thread pieces, the whole page is collapsed and the grid keeps whatever
            // source it had before.
            if (vListData.table.threadPieces.isEmpty)
            {
                this.Visibility = Visibility.Collapsed;
                return;
            }


            // Made visible again on every non-empty reload, undoing a collapse from an earlier
            // empty reload.
            this.Visibility = Visibility.Visible;

            // Argument order is pipe type, diameter, end prep, color, length, which differs from
            // the order the buttons are declared in; the grid binds to the returned table's
            // DefaultView.
            dgvedit.ItemsSource = vListData.table.threadPieces.readForBulkEdit(btnByPipeType.Selected , btnByDim.Selected , btnByEndPrep.Selected , btnByColor.Selected , btnByLength.Selected ).DefaultView;

            // The run length column is shown only when rows are grouped by length.
            hdrRunLength.Visibility = (btnByLength.Selected ? Visibility.Visible : Visibility.Collapsed);
        }

        private void BtnLoc_MouseUp(object sender , MouseButtonEventArgs e)
        {
        }

        private void BtnDelete_MouseDown(object sender , MouseButtonEventArgs e)
        {
        }

        private void valueChanged(object sender)
        {
        }

        private void popupOpen(object sender , DataGrid dataGrid)
        {
        }
    }
}
