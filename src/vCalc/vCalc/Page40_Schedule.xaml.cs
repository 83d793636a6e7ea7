/*
 * Shows schedule information for a chosen design area and starts schedule creation. It binds to
 * designAreasInfo and stays in step with four static events: localization, project change, design
 * area change and unit-system change. Each refresh runs reloadCombo, then bindControls, then
 * reloadDataGrid, so the combo has items before its selection is set and the info is re-read last.
 * The static subscriptions are dropped on Unloaded and restored on Loaded. Create Schedule closes
 * and clears the wizard window before calling createSchedule.
 */
using System;
using BelsaVia;
using System.Windows.Controls;
using BelsaVia.Network;
using configNameSpace;
using RevitCmdNameSpace;
using vCalc.helpers;

namespace vCalc
{
    public partial class Page40_Schedule : Page
    {
        private readonly vWizard mainForm = (vWizard)vWizard.mainWindow;

        public Page40_Schedule()
        {
            InitializeComponent();
            vCalcData.table.designAreasInfo.read();

            DataContext = vCalcData.table.designAreasInfo;

            // The progress report starts hidden, with the button visible in its place.
            progressReport.Visibility = System.Windows.Visibility.Hidden;
            btnNext.Visibility = System.Windows.Visibility.Visible;

            eventsOn();
            localize();
            reloadCombo();
            bindControls();
            reloadDataGrid();
        }

        #region Events
        private void eventsOn()
        {
            ZenbeRel.res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;

            ZenbeRel.res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;

            // This is added without a prior removal; bindControls later detaches and re-adds it
            // around its own changes.
            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;

            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
            ConvertMetricImperial.massSystemChangedEvent += Page30_SummarySheet_massSystemChangedEvent;

            // Remove then add, so Unloaded has this handler exactly once.
            Unloaded -= Page_Unloaded;
            Unloaded += Page_Unloaded;
        }

        // The static events are detached when the page is unloaded and attached again when it is
        // loaded.
        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            ZenbeRel.res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
            ConvertMetricImperial.massSystemChangedEvent -= Page30_SummarySheet_massSystemChangedEvent;
        }

        /// <summary>
        /// A change of unit system re-reads the design area info so the bound values are refreshed.
        /// </summary>
        private void Page30_SummarySheet_massSystemChangedEvent(long newMassSystem)
        {
            reloadDataGrid();
        }

        private void reloadDataGrid()
        {
            // Clearing DataContext before assigning the same object forces the bindings to update;
            // assigning an equal value alone raises no change.
            DataContext = null;
            vCalcData.table.designAreasInfo.read();
            DataContext = vCalcData.table.designAreasInfo;
        }

        // Design area changed
        private void CbxDesignArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbxDesignArea.SelectedValue == null) { return; }

            // SelectedValue comes from the "id" column set in bindControls, so that column must
            // hold long values for this cast to succeed.
            long selectIndex = (long)cbxDesignArea.SelectedValue;
            // The selected area is read first so that the designAreasInfo read that follows
            // reflects it.
            vCalcData.table.designAreas.read(selectIndex, true);

            vCalcData.table.designAreasInfo.read();
            DataContext = null;
            DataContext = vCalcData.table.designAreasInfo;
        }

        private void DesignAreas_designAreaChanged(string actionName)
        {
            // Both handlers are detached during the rebuild so that selection changes and any
            // nested designAreaChanged raise cannot re-enter this method. They are re-attached at
            // the end.
            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
            vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;

            DataContext = null;
            DataContext = vCalcData.table.designAreasInfo;

            localize();
            reloadCombo();
            bindControls();
            reloadDataGrid();

            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
            vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
        }

        private void reloadCombo()
        {
            vCalcData.table.designAreas.read();

            // When there is no valid design area, the combo is emptied rather than bound to the
            // table.
            if (vCalcData.DesignAreas.isValidDesignArea)
            {
                cbxDesignArea.ItemsSource = vCalcData.table.designAreas.dt.DefaultView;
            }
            else
            {
                cbxDesignArea.ItemsSource = null;
            }
        }

        // Have we changed project?
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // A "close" action is ignored, so the page is not rebuilt while the project is
            // closing.
            if (action == "close") { return; }

            reloadCombo();
            bindControls();
            reloadDataGrid();
        }

        // Form load
        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Calling Page_Unloaded first removes any existing static subscriptions, so the
            // additions below leave exactly one of each.
            Page_Unloaded(sender, e);
            ZenbeRel.res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
            ConvertMetricImperial.massSystemChangedEvent += Page30_SummarySheet_massSystemChangedEvent;
            reloadCombo();
            bindControls();
            reloadDataGrid();
            localize();

            mainForm.Width = 400;
            mainForm.Height = 225;
        }

        // Link some of the combo boxes
        private void bindControls()
        {
            // Without a valid design area, the combo's paths and selection are left unchanged.
            if (!vCalcData.DesignAreas.isValidDesignArea) { return; }

            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
            cbxDesignArea.DisplayMemberPath = "name";
            cbxDesignArea.SelectedValuePath = "id";
            // Selects the current design area. The selection handler is detached here, so this
            // does not trigger another read.
            cbxDesignArea.SelectedValue = vCalcData.table.designAreas.Id;
            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
        }

        // Localization
        public void localize(string name = "")
        {
            mainForm.wTitle.Text = ZenbeRel.res.Str("Schedule Information");

            // These labels show project information strings directly rather than resource lookups,
            // and localize refreshes them whenever it runs.
            lblRemoteAreaName.Text = vCalcData.table.projectInformation.strRemoteAreaName;
            lblOccupancy.Text = vCalcData.table.projectInformation.strOccupancy;
            lblDensity.Text = vCalcData.table.projectInformation.strSprinklerDensity;
            lblDensityUnits.Text = vCalcData.table.projectInformation.strSprinklerDensityUnits;
            lblArea.Text = vCalcData.table.projectInformation.strArea;
            lblAreaUnits.Text = vCalcData.table.projectInformation.strAreaUnits;
            lblCoverage.Text = vCalcData.table.projectInformation.strCoverage;
            lblCoverageUnits.Text = vCalcData.table.projectInformation.strCoverageUnits;

            btnNext.Text = ZenbeRel.res.Str("Create Schedule");
        }

        #region BUTTONS
        private void BtnNext_Click(object sender, EventArgs e)
        {
            btnNext.Selected = false;
            Tracking tracking = new Tracking(configHA.TID, "R", "CreateSchedule", "CreateSchedule", DalsaVia.appInfo.rt.getProjectPath());
            // The wizard window is closed only if it exists, then set to null so later code sees
            // that no wizard is open.
            if (DalsaVia.appInfo.wizardWindow != null)
            {
                DalsaVia.appInfo.wizardWindow.Close();
                DalsaVia.appInfo.wizardWindow = null;
            }
            // The schedule is created only after the wizard window has been closed and cleared.
            HACommands.createSchedule();
        }
        #endregion
        #endregion
    }
}
