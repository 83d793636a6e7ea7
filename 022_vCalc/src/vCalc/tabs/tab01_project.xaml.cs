/*
 * Shows and edits the open project's settings, all held in table.projectInformation: labels, three
 * combo boxes filled from its dictionaries, six on/off buttons, and density and viscosity fields
 * that appear only when isDarcy is true. The constructor subscribes to button, page,
 * configuration, project, localization, size and mass-system events. On page load and on any
 * project change other than "close", the page runs localize, bindControls and setOnOff in that
 * order. A button click copies every button state back through getOnOff. The text input handlers
 * limit typing to digits and one dot, and record the name of the control last edited.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using vCalc.functions;
using vCalc.helpers;

using DalsaVia;
using BelsaVia;
using VikingControls;

using ZenbeRel;

using vCalcData;

namespace vCalc.tabs
{
    /// <summary>
    /// Interaction logic for tab01 project.xaml
    /// </summary>
    public partial class tab01_Project:Page
    {
        /// <summary>
        /// Set to the sender's Name by NumericValidate and by PreviewKeyDownHandler on Back or
        /// Delete.
        /// </summary>
        string lastColumnEdited = "";
        public tab01_Project()
        {
            InitializeComponent();
            // Errors from both message sources go to one handler, so either can bring this tab
            // forward.
            frame_Messages.showMeError += Frame_Messages_showMeError;
            vCalcData.Messages.showMeError += Frame_Messages_showMeError;
            eventsOn();
        }

        private void Frame_Messages_showMeError(string action, string tableName, long recId, string SortMemberPath)
        {
            // Only errors on the project information table switch the main tab control to index 0.
            // The action, record id and SortMemberPath are ignored.
            if(tableName == table.projectInformation.TableName)
            {
                DalsaVia.appInfo.mainWindow.mainTabControl.SelectedIndex = 0;
            }
        }

        public void localize(string name = "")
        {
            // The ?. and ?? fall back to the localized default when there is no project or the
            // stored string is null.
            this.lblProjectName.Text = table.projectInformation?.strProjectName ?? res.Str("Project name");
            this.lblLocation.Text = table.projectInformation?.strLocation ?? res.Str("Location");
            this.lblDrawingNo.Text = table.projectInformation?.strDrawingNo ?? res.Str("Drawing No.");
            this.lblDate.Text = table.projectInformation?.strDate ?? res.Str("Date");
            lblCalcType.Text = res.Str("Calculation Type");
            lblCalcMethod.Text = res.Str("Calculation Method");
            lblCheckValveLossMethod.Text = res.Str("Check Valve Loss Method");
            lblVelocity.Text = res.Str("Use Velocity Pressure ");
            lblExcludePump.Text = res.Str("Exclude Pump");
            lblFixedFlows.Text = res.Str("Exclude Fixed Flow");
            lblCheckValve.Text = res.Str("Exclude Check Valve");
            lblDensity.Text = res.Str("Water Density for Darcy Weisbach");
            // Unit labels come from ConvertMetricImperial rather than res, so they follow the
            // current unit system.
            lblDensityUnits.Text = ConvertMetricImperial.strLb3;
            lblViscosity.Text = res.Str("Viscosity for Darcy Weisbach");
            lblViscosityUnits.Text = ConvertMetricImperial.strViscosity;
            lblEnableCalcs.Text = res.Str("Enable calculations");
            lblReverseInput.Text = res.Str("Sprinkler to source");
        }

        void BtnOnOffClick(object sender, EventArgs e)
        {
            getOnOff();
        }

        void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // A closing project skips the refresh. Every other action refreshes labels, bindings
            // and buttons.
            if ( action == "close" ) { return; }
            localize();
            bindControls();
            setOnOff();
        }

        void eventsOn()
        {
            btnVelocity.Click += BtnOnOffClick;
            btnExcludePump.Click += BtnOnOffClick;
            btnFixedFlows.Click += BtnOnOffClick;
            btnCheckValve.Click += BtnOnOffClick;
            btnReverseInput.Click += BtnOnOffClick;
            btnEnableCalcs.Click += BtnOnOffClick;
            this.Loaded += Page_Loaded;
            this.Unloaded += Page_Unloaded;
            ProjectInformation.configChangedEvent += ProjectInformation_configChangedEvent;
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            res.localizationEvent += localize;
            SizeChanged += Tab01_Project_SizeChanged;
            ConvertMetricImperial.massSystemChangedEvent += Tab01_Project_massSystemChangedEvent;
        }

        private void Tab01_Project_massSystemChangedEvent(long newMassSystem)
        {
            // Guards bindControls, which reads projectInformation without a null check.
            if (vCalcData.table.projectInformation == null)
                return;
            this.bindControls();
        }

        /// <summary>
        /// The page's own new width decides the layout, wherever the page is hosted.
        /// </summary>
        private void Tab01_Project_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // At 400 the date label goes to row 2, column 2 and its value to column 3. At 300 or
            // less both move to row 3, columns 0 and 1. Any exception while setting the grid cells
            // is swallowed.
            double w = e.NewSize.Width;
            try
            {
                lblDate.SetValue(Grid.RowProperty, w > 300 ? 2 : 3);
                lblDate.SetValue(Grid.ColumnProperty, w > 300 ? 2 : 0);
                valDate.SetValue(Grid.RowProperty, w > 300 ? 2 : 3);
                valDate.SetValue(Grid.ColumnProperty, w > 300 ? 3 : 1);
            }
            catch { }
        }

        private void ProjectInformation_configChangedEvent(string configName)
        {
            if(vCalcData.table.projectInformation == null) { return; }
            this.setOnOff();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (table.projectInformation == null) { return; }
            this.localize();
            this.bindControls();
            this.setOnOff();
        }

        void setOnOff()
        {
            // Called on load, on project change and on each configuration change, so each of these
            // also runs save.
            if (vCalcData.table.projectInformation == null) { return; }
            btnVelocity.Selected = vCalcData.table.projectInformation.Velocitypressure == 1;
            btnExcludePump.Selected = vCalcData.table.projectInformation.Exclude_pump == 1;
            // Fixed flow and check valve are inverted: a stored 0 shows the button as selected,
            // meaning excluded.
            btnFixedFlows.Selected = vCalcData.table.projectInformation.Fixedflows == 0;
            btnCheckValve.Selected = vCalcData.table.projectInformation.CheckValve == 0;
            btnReverseInput.Selected = vCalcData.table.projectInformation.ReverseInput == 1;
            btnEnableCalcs.Selected = vCalcData.table.projectInformation.EnableCalcs;
            vCalcData.table.projectInformation.save();

            // One chained assignment gives all six Darcy-Weisbach controls the same visibility.
            valDensity.Visibility = lblDensity.Visibility = lblDensityUnits.Visibility =
                lblViscosity.Visibility = lblViscosityUnits.Visibility = valViscosity.Visibility =
                    vCalcData.table.projectInformation.isDarcy ? Visibility.Visible : Visibility.Collapsed;
        }

        void getOnOff()
        {
            if (vCalcData.table.projectInformation == null) { return; }
            vCalcData.table.projectInformation.Velocitypressure = btnVelocity.Selected ? 1 : 0;
            vCalcData.table.projectInformation.Exclude_pump = btnExcludePump.Selected ? 1 : 0;
            // Mirrors the inversion in setOnOff. A selected btnFixedFlows writes 0, which setOnOff
            // reads back as selected.
            vCalcData.table.projectInformation.Fixedflows = !btnFixedFlows.Selected ? 1 : 0;
            vCalcData.table.projectInformation.CheckValve = !btnCheckValve.Selected ? 1 : 0;
            vCalcData.table.projectInformation.ReverseInput = btnReverseInput.Selected ? 1 : 0;
            vCalcData.table.projectInformation.EnableCalcs = btnEnableCalcs.Selected;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Dereferences projectInformation directly, so callers must check it for null first.
        /// </summary>
        void bindControls()
        {
            // Clearing DataContext first makes WPF re-evaluate the bindings even when the same
            // projectInformation object is assigned again.
            this.DataContext = null;
            this.DataContext = vCalcData.table.projectInformation;
            // Each item shows its Key and supplies its Value as the selected value. bind.toControl
            // is then given the combo, the project and the property name "Demand".
            this.cbxCalcType.ItemsSource = vCalcData.table.projectInformation.dCalcType;
            this.cbxCalcType.DisplayMemberPath = "Key";
            this.cbxCalcType.SelectedValuePath = "Value";
            bind.toControl(cbxCalcType, vCalcData.table.projectInformation, "Demand");
            this.cbxCalcMethod.ItemsSource = vCalcData.table.projectInformation.dCalcMethod;
            this.cbxCalcMethod.DisplayMemberPath = "Key";
            this.cbxCalcMethod.SelectedValuePath = "Value";
            bind.toControl(cbxCalcMethod, vCalcData.table.projectInformation, "CalcMethod");
            this.cbxCheckValveLossMethod.ItemsSource = vCalcData.table.projectInformation.dCheckValveLossMethod;
            this.cbxCheckValveLossMethod.DisplayMemberPath = "Key";
            this.cbxCheckValveLossMethod.SelectedValuePath = "Value";
            bind.toControl(cbxCheckValveLossMethod, vCalcData.table.projectInformation, "ActiveCheckValve");
        }

        private void NumericValidate(object sender, TextCompositionEventArgs e)
        {
            // A dot is rejected only if the box already contains one. For example, "1.5" then "."
            // is blocked.
            if (e.Text == ".")
            {
                e.Handled = ((TextBox)e.Source).Text.Contains(".");
            }
            else
            {
                // Any non-digit character is rejected, so "-", "," and letters cannot be typed.
                Regex regex = new Regex("[^0-9]+");
                e.Handled = regex.IsMatch(e.Text);
            }
            // Recorded even when the character was rejected.
            this.lastColumnEdited = ((FrameworkElement)sender).Name;
        }

        private void PreviewKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter is swallowed and a Tab key-down is fed to the input manager instead, so
                // focus moves to the next control.
                e.Handled = true;

                //replace Enter with Tab key
                KeyEventArgs eventargs = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab)
                {
                    RoutedEvent = Keyboard.KeyDownEvent
                };
                InputManager.Current.ProcessInput(eventargs);
            }
            // Back and Delete raise no text input, so the edited control's name is recorded here.
            if (e.Key == Key.Back || e.Key == Key.Delete) this.lastColumnEdited = ((FrameworkElement)sender).Name;
        }
		
    }
}
