/*
 * Wizard page that shows schedule information for the selected design area and, from its button,
 * closes the wizard and starts schedule creation. The page's DataContext is table.designAreasInfo,
 * which is re-read and reassigned through null whenever the design area, the project or the mass
 * system changes. A combo box lists the design areas from table.designAreas. Subscriptions to
 * static events are dropped when the page unloads and restored by a one-shot Loaded handler, which
 * also refreshes the combo, its selection and the data.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ControlLib;
using BelsaVia;
using ZenbeRel;
using vCalc.helpers;
using vCalcData;

namespace vCalc
{
    public partial class Page40_Schedule : Page
    {
        #region Fields and Constructor

        private readonly vWizard mainForm = (vWizard)vWizard.mainWindow;

        /// <summary>
        /// Reads designAreasInfo before assigning it as DataContext and hides the progress report.
        /// Then it attaches events and fills the combo, its selection and the data, in that order.
        /// </summary>
        public Page40_Schedule()
        {
            InitializeComponent();
            table.designAreasInfo.read();

            DataContext = table.designAreasInfo;

            progressReport.Visibility = Visibility.Hidden;
            btnNext.Visibility = Visibility.Visible;

            eventsOn();
            localize();
            reloadCombo();
            bindControls();
            reloadDataGrid();
        }

        #endregion

        #region UI Events

        /// <summary>
        /// Unsubscribing before subscribing keeps localize and the Next click to one handler each
        /// if this runs again. The static events below are detached when the page is unloaded and
        /// attached again when it is loaded.
        /// </summary>
        private void eventsOn()
        {
            res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;

            res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;

            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;

            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
            ConvertMetricImperial.massSystemChangedEvent += Page30_SummarySheet_massSystemChangedEvent;

            Unloaded -= Page_Unloaded;
            Unloaded += Page_Unloaded;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
            ConvertMetricImperial.massSystemChangedEvent -= Page30_SummarySheet_massSystemChangedEvent;

            // Page_Loaded is attached only here, so the first load depends on the constructor's
            // subscriptions and each later load restores them.
            Loaded -= Page_Loaded;
            Loaded += Page_Loaded;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Detaches itself so the restore runs once for each unload.
            Loaded -= Page_Loaded;

            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
            ConvertMetricImperial.massSystemChangedEvent += Page30_SummarySheet_massSystemChangedEvent;

            reloadCombo();
            bindControls();
            reloadDataGrid();
        }

        /// <summary>
        /// A mass system change only reloads the data; the new value is not used here.
        /// </summary>
        private void Page30_SummarySheet_massSystemChangedEvent(long newMassSystem)
        {
            reloadDataGrid();
        }

        /// <summary>
        /// Assigning null first makes the bindings refresh, even though the same designAreasInfo
        /// object is set again.
        /// </summary>
        private void reloadDataGrid()
        {
            DataContext = null;
            table.designAreasInfo.read();
            DataContext = table.designAreasInfo;
        }

        private void CbxDesignArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((ComboBox)sender).SelectedValue == null)
                return;

            // SelectedValuePath is "id", so the value is the row's id and must be a boxed long for
            // this cast. The chosen area is read into table.designAreas before designAreasInfo is
            // re-read.
            var combo = (long)((ComboBox)sender).SelectedValue;
            table.designAreas.read(combo, true);
            table.designAreasInfo.read();

            DataContext = null;
            DataContext = table.designAreasInfo;
        }

        #endregion

        #region Functions

        private void DesignAreas_designAreaChanged(string actionName)
        {
            // Both handlers are off during the refresh, so events raised by it cannot re-enter
            // this method or re-read the design area from the combo.
            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
            DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;

            DataContext = null;
            DataContext = table.designAreasInfo;

            localize();
            reloadCombo();
            bindControls();
            reloadDataGrid();
            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
            DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
        }

        /// <summary>
        /// The combo lists design areas only when DesignAreas.isValidDesignArea is true after the
        /// read; otherwise it is emptied.
        /// </summary>
        private void reloadCombo()
        {
            table.designAreas.read();
            if (DesignAreas.isValidDesignArea)
                cbxDesignArea.ItemsSource = table.designAreas.dt.DefaultView;
            else
                cbxDesignArea.ItemsSource = null;
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // A "close" action leaves the page as it is; any other action reloads it.
            if (action == "close")
                return;

            reloadCombo();
            bindControls();
            reloadDataGrid();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            mainForm.Width = 400;
            mainForm.Height = 225;
        }

        private void bindControls()
        {
            if (DesignAreas.isValidDesignArea == false)
                return;

            // Off while SelectedValue is set to the current design area id, so showing the current
            // area does not read it again.
            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;

            cbxDesignArea.DisplayMemberPath = "name";
            cbxDesignArea.SelectedValuePath = "id";
            cbxDesignArea.SelectedValue = table.designAreas.Id;
            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
        }

        /// <summary>
        /// The label texts are copied from string properties of table.projectInformation; only the
        /// title and the button go through res.Str.
        /// </summary>
        public void localize(string name = "")
        {
            mainForm.wTitle.Text = res.Str("Schedule Information");

            lblRemoteAreaName.Text = table.projectInformation.strRemoteAreaName;
            lblOccupancy.Text = table.projectInformation.strOccupancy;
            lblDensity.Text = table.projectInformation.strSprinklerDensity;
            lblDensityUnits.Text = table.projectInformation.strSprinklerDensityUnits;
            lblArea.Text = table.projectInformation.strArea;
            lblAreaUnits.Text = table.projectInformation.strAreaUnits;
            lblCoverage.Text = table.projectInformation.strCoverage;
            lblCoverageUnits.Text = table.projectInformation.strCoverageUnits;

            btnNext.Text = res.Str("Create Schedule");
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            btnNext.Selected = false;
            // Creates a Tracking object for the CreateSchedule action from the configured TID and
            // the project path.
            var track = new BelsaVia.Network.Tracking(configNameSpace.configHA.TID, "R", "CreateSchedule", "CreateSchedule", DalsaVia.appInfo.rt.getProjectPath());
            // The wizard is closed and its stored reference cleared before the schedule is
            // created, so code that later checks it for null builds a new window.
            if (DalsaVia.appInfo.wizardWindow != null)
            {
                DalsaVia.appInfo.wizardWindow.Close();
                DalsaVia.appInfo.wizardWindow = null;
            }

            RevitCmdNameSpace.HACommands.createSchedule();
        }

        #endregion
    }
}
