/*
 * Code-behind for a project settings page. It shows the current project information record in
 * switches, combo boxes and labels, and writes switch clicks back into that record. The
 * constructor subscribes to error, project, configuration, localization, unit-system and size
 * events. Most handlers return early when no project record exists, while localize falls back to
 * resource captions. Switch clicks go through getOnOff into the record, and setOnOff pushes the
 * record back into the switches and then saves it. Two switches are stored inverted, so 0 means
 * selected.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static vCalcData.table;

namespace vCalc.tabs
{
    /// <summary>
    /// Interaction logic for tab01_Project.xaml
    /// </summary>
    public partial class tab01_Project : Page
    {
        public tab01_Project()
        {
            InitializeComponent();
            // Both message sources feed one handler, so an error from either one can move the main
            // window to this tab.
            frame_Messages.showMeError += Frame_Messages_showMeError;
            vCalcData.Messages.showMeError += Frame_Messages_showMeError;
            eventsOn();
        }

        private void Frame_Messages_showMeError(string action, string tableName, long recId, string SortMemberPath)
        {
            // The main window switches to its first tab only when the error concerns the project
            // information table. Errors for any other table are ignored here.
            if (tableName == vCalcData.table.projectInformation.TableName)
            {
                DalsaVia.appInfo.mainWindow.mainTabControl.SelectedIndex = 0;
            }
        }

        private void BtnOnOffClick(object sender, EventArgs e)
        {
            getOnOff();
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // On close the controls keep their last values. Any other action refreshes labels,
            // bindings and switch states, in that order.
            if (action == "close")
            {
                return;
            }
            localize();
            bindControls();
            setOnOff();
        }

        /// <summary>
        /// Holds the Name of the last text box that took typed digits, a dot, Backspace or Delete.
        /// </summary>
        private string lastColumnEdited = "";

        private void eventsOn()
        {

            // All six switches share one handler, and it reads every switch. One click therefore
            // rewrites all six record fields, not just the one clicked.
            btnVelocity.Click += BtnOnOffClick;
            btnExcludePump.Click += BtnOnOffClick;
            btnFixedFlows.Click += BtnOnOffClick;
            btnCheckValve.Click += BtnOnOffClick;
            btnReverseInput.Click += BtnOnOffClick;
            btnEnableCalcs.Click += BtnOnOffClick;

            this.Loaded += Page_Loaded;
            this.Unloaded += Page_Unloaded;
            vCalcData.ProjectInformation.configChangedEvent += ProjectInformation_configChangedEvent;
            vCalc.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            ZenbeRel.res.localizationEvent += localize;

            SizeChanged += Tab01_Project_SizeChanged;

            BelsaVia.ConvertMetricImperial.massSystemChangedEvent += Tab01_Project_massSystemChangedEvent;
        }
        private void Tab01_Project_massSystemChangedEvent(long newMassSystem)
        {
            // bindControls dereferences the record, so this guard keeps a unit change from failing
            // before a project is open.
            if (vCalcData.table.projectInformation == null)
            {
                return;
            }
            bindControls();
        }
        private void Tab01_Project_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The page's own new width decides the layout, wherever the page is hosted.
            double windowWidth = e.NewSize.Width;

            try
            {
                // A width of 300 is the cut-off. At 450 the date label and value sit on row 2,
                // columns 2 and 3. At 300 or less they drop to row 3, columns 0 and 1. Any failure
                // while setting the positions is swallowed.
                lblDate.SetValue(Grid.RowProperty, (windowWidth > 300) ? 2 : 3);
                lblDate.SetValue(Grid.ColumnProperty, (windowWidth > 300) ? 2 : 0);

                valDate.SetValue(Grid.RowProperty, (windowWidth > 300) ? 2 : 3);
                valDate.SetValue(Grid.ColumnProperty, (windowWidth > 300) ? 3 : 1);
            }
            catch { }
        }
        private void ProjectInformation_configChangedEvent(string configName)
        {
            if (vCalcData.table.projectInformation == null)
            {
                return;
            }
            setOnOff();
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (vCalcData.table.projectInformation == null)
            {
                return;
            }

            localize();
            bindControls();
            setOnOff();
        }

        private void setOnOff()
        {
            if (vCalcData.table.projectInformation == null)
            {
                return;
            }
            // The stored fields are numeric flags, with 1 meaning on. EnableCalcs is the
            // exception: it is already a bool.
            btnVelocity.Selected = vCalcData.table.projectInformation.Velocitypressure == 1;
            btnExcludePump.Selected = vCalcData.table.projectInformation.Exclude_pump == 1;
            // Fixed flows and check valve are inverted. A stored 0 turns the "Exclude" switch on,
            // and getOnOff writes 0 back when it is selected, so a round trip keeps the value.
            btnFixedFlows.Selected = vCalcData.table.projectInformation.Fixedflows == 0;
            btnCheckValve.Selected = vCalcData.table.projectInformation.CheckValve == 0;
            btnReverseInput.Selected = vCalcData.table.projectInformation.ReverseInput == 1;
            btnEnableCalcs.Selected = vCalcData.table.projectInformation.EnableCalcs;
            // Saving happens here, not in getOnOff. It therefore also runs on every page load and
            // every configuration change.
            vCalcData.table.projectInformation.save();

            // The density and viscosity inputs only apply to the Darcy method, so all six elements
            // collapse together when isDarcy is false.
            valDensity.Visibility = 
            lblDensity.Visibility =
            lblDensityUnits.Visibility =
            lblViscosity.Visibility =
            lblViscosityUnits.Visibility = 
            valViscosity.Visibility = vCalcData.table.projectInformation.isDarcy ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Runs from a switch click; the Revit pane can show the page before a project is open.
        /// </summary>
        private void getOnOff()
        {
            if (vCalcData.table.projectInformation == null)
            {
                return;
            }
            // Only the record in memory changes here; nothing is saved in this method.
            vCalcData.table.projectInformation.Velocitypressure = (btnVelocity.Selected) ? 1 : 0;
            vCalcData.table.projectInformation.Exclude_pump = (btnExcludePump.Selected) ? 1 : 0;
            vCalcData.table.projectInformation.Fixedflows = (!btnFixedFlows.Selected) ? 1 : 0;
            vCalcData.table.projectInformation.CheckValve = (!btnCheckValve.Selected) ? 1 : 0;
            vCalcData.table.projectInformation.ReverseInput = (btnReverseInput.Selected) ? 1 : 0;
            vCalcData.table.projectInformation.EnableCalcs = btnEnableCalcs.Selected;
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The name argument is not used in the body. The method gives the same captions whichever
        /// event calls it.
        /// </summary>
        public void localize(string name = "")
        {

            // A project value, when present and not null, replaces the caption. Otherwise the
            // localized default is shown. For example, with no project open, the "Project name"
            // resource string is displayed.
            lblProjectName.Text = vCalcData.table.projectInformation?.strProjectName ?? ZenbeRel.res.Str("Project name");
            lblLocation.Text = vCalcData.table.projectInformation?.strLocation ?? ZenbeRel.res.Str("Location");
            lblDrawingNo.Text = vCalcData.table.projectInformation?.strDrawingNo ?? ZenbeRel.res.Str("Drawing No.");
            lblDate.Text = vCalcData.table.projectInformation?.strDate ?? ZenbeRel.res.Str("Date");

            lblCalcType.Text = ZenbeRel.res.Str("Calculation Type");
            lblCalcMethod.Text = ZenbeRel.res.Str("Calculation Method");
            lblCheckValveLossMethod.Text = ZenbeRel.res.Str("Check Valve Loss Method");
            lblVelocity.Text = ZenbeRel.res.Str("Use Velocity Pressure ");
            lblExcludePump.Text = ZenbeRel.res.Str("Exclude Pump");
            lblFixedFlows.Text = ZenbeRel.res.Str("Exclude Fixed Flow");
            lblCheckValve.Text = ZenbeRel.res.Str("Exclude Check Valve");

            lblDensity.Text = ZenbeRel.res.Str("Water Density for Darcy Weisbach");
            lblDensityUnits.Text = BelsaVia.ConvertMetricImperial.strLb3;

            lblViscosity.Text = ZenbeRel.res.Str("Viscosity for Darcy Weisbach");
            lblViscosityUnits.Text = BelsaVia.ConvertMetricImperial.strViscosity;

            lblEnableCalcs.Text = ZenbeRel.res.Str("Enable calculations");
            lblReverseInput.Text = ZenbeRel.res.Str("Sprinkler to source");
        }
        private void bindControls()
        {
            // Clearing first makes every binding re-evaluate even when the same record object is
            // assigned again.
            DataContext = null;
            DataContext = vCalcData.table.projectInformation;

            cbxCalcType.ItemsSource = vCalcData.table.projectInformation.dCalcType;
            // The dictionaries are shown by Key, while the combo box's SelectedValue holds the
            // Value that is bound to the named record property.
            cbxCalcType.DisplayMemberPath = "Key";
            cbxCalcType.SelectedValuePath = "Value";
            vCalc.helpers.bind.toControl(cbxCalcType, vCalcData.table.projectInformation, "Demand");

            cbxCalcMethod.ItemsSource = vCalcData.table.projectInformation.dCalcMethod;
            cbxCalcMethod.DisplayMemberPath = "Key";
            cbxCalcMethod.SelectedValuePath = "Value";
            vCalc.helpers.bind.toControl(cbxCalcMethod, vCalcData.table.projectInformation, "CalcMethod");

            cbxCheckValveLossMethod.ItemsSource = vCalcData.table.projectInformation.dCheckValveLossMethod;
            cbxCheckValveLossMethod.DisplayMemberPath = "Key";
            cbxCheckValveLossMethod.SelectedValuePath = "Value";
            vCalc.helpers.bind.toControl(cbxCheckValveLossMethod, vCalcData.table.projectInformation, "ActiveCheckValve");
        }

        private void NumericValidate(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // A dot is rejected if the box already contains one. Any other text is rejected if it
            // has a non-digit. For example, "7" passes, while "-" and a second "." are blocked.
            if (e.Text == ".")
            {
                e.Handled = ((TextBox)e.Source).Text.Contains(".");
            }
            else
            {
                var regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
                e.Handled = regex.IsMatch(e.Text);
            }
            // The name is recorded even when the character was rejected.
            lastColumnEdited = ((FrameworkElement)sender).Name;
        }
        private void PreviewKeyDownHandler(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                e.Handled = true;
                // Enter is swallowed and replayed as a Tab key-down, so focus moves on to the next
                // control.
                var eventArg = new System.Windows.Input.KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, System.Windows.Input.Key.Tab)
                {
                    RoutedEvent = System.Windows.Input.Keyboard.KeyDownEvent
                };
                System.Windows.Input.InputManager.Current.ProcessInput(eventArg);
            }
            // Backspace and Delete raise no text input, so the edited box is recorded here
            // instead.
            if (e.Key == System.Windows.Input.Key.Back || e.Key == System.Windows.Input.Key.Delete)
            {
                lastColumnEdited = ((FrameworkElement)sender).Name;
            }
        }
    }
}
