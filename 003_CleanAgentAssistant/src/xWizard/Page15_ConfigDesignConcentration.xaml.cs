/*
 * Lets the user choose a fire class, a nozzle and, for class B, a hazard, and shows the design
 * concentration that the nozzle's Discharge180 data gives for that class. bindControls fills the
 * three combo boxes while their handlers are detached, then reattaches them. A nozzle change sets
 * N0 and the plant's Duesenkatalog, refreshes the fields and reruns the class handler, which
 * zeroes the concentration and recomputes it. showCalculatedDesignConcentration rebuilds a one-row
 * table of values for all listed classes and writes the chosen value into the shared quantity and
 * room data. Agent or config changes rebind and relocalize the page, and unloading detaches all
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static SystemConfiguration.Nozzle;

namespace xWizard
{
    public partial class Page15_ConfigDesignConcentration
    {
        /// <summary>
        /// True when the page is opened on its own; setButtonVisibility then hides Prev and Next
        /// and shows OK.
        /// </summary>
        private bool bSingle;
        /// <summary>
        /// Column headers for the discharge table; updateDischargeTable indexes this by every class
        /// it shows, so a class missing here would throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<SystemConfiguration.FireClass.eClass, string> classShortLabels =
            new Dictionary<SystemConfiguration.FireClass.eClass, string>{
                { SystemConfiguration.FireClass.eClass.A,   "A" },
                { SystemConfiguration.FireClass.eClass.AM,  "AM" },
                { SystemConfiguration.FireClass.eClass.B,   "B" },
                { SystemConfiguration.FireClass.eClass.C,   "C ≤480V" },
                { SystemConfiguration.FireClass.eClass.C480,"C >480V" },
                { SystemConfiguration.FireClass.eClass.D,   "D" }
            };
        /// <summary>
        /// Nozzle in use, copied from currentNozzleInfo by the nozzle handler and showfields; its
        /// Discharge180 data feeds every concentration shown.
        /// </summary>
        public NozzleInfo N0 { get; set; }
        public NozzleInfo N1 { get; set; }
        /// <summary>
        /// Concentration for the current class and nozzle; a value of zero or less hides Next.
        /// </summary>
        private double Discharge { get; set; }

        /// <summary>
        /// localize already calls showfields, which dereferences currentNozzleInfo, so a nozzle
        /// must be selected before this page is built; bindControls then reattaches handlers that
        /// eventsOn set up.
        /// </summary>
        public Page15_ConfigDesignConcentration(object extraData = null, bool singlePanel = false)
        {
            InitializeComponent();

            DalsaVia.appInfo.CAAWizardWindow.Width = 550;
            DalsaVia.appInfo.CAAWizardWindow.Height = xDesignManagerData.table.systemConfig.isMX1230 ? 425 : 425;

            localize("");
            eventsOn();
            DataContext = this;
            bSingle = singlePanel;
            bindControls();
        }
        /// <summary>
        /// Defaults the class to B if nothing is selected, then runs the nozzle handler directly so
        /// everything is computed from the current selections.
        /// </summary>
        public void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (cmbClass.SelectedValue == null)
                cmbClass.SelectedValue = SystemConfiguration.FireClass.eClass.B;

            // The handler casts cmbNozzle.SelectedValue to eNozzle, so the nozzle combo must hold
            // a selection here.
            CmbNozzle_SelectionChanged(null, null);
            CAA2.Testing.Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page15_ConfigDesignConcentration);
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        /// <summary>
        /// Detaching first means the repeated calls from the constructor and bindControls never
        /// subscribe a handler twice.
        /// </summary>
        private void eventsOn()
        {
            eventsOff();

            ZenbeRel.res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;
            btnPrev.Click += BtnPrev_Click;
            btnOk.Click += BtnOk_Click;
            xDesignManagerData.Configuration.agentChangedEvent += SystemConfig_agentChangedEvent;
            xDesignManagerData.ConfigData.configChangedEvent += ConfigData_configChangedEvent;

            cmbClass.SelectionChanged += cmbClass_SelectionChanged;
            cmbNozzle.SelectionChanged += CmbNozzle_SelectionChanged;
            cmbClassB.SelectionChanged += CmbClassB_SelectionChanged;
        }
        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;
            btnPrev.Click -= BtnPrev_Click;
            btnOk.Click -= BtnOk_Click;
            xDesignManagerData.Configuration.agentChangedEvent -= SystemConfig_agentChangedEvent;
            xDesignManagerData.ConfigData.configChangedEvent -= ConfigData_configChangedEvent;

            cmbClass.SelectionChanged -= cmbClass_SelectionChanged;
            cmbNozzle.SelectionChanged -= CmbNozzle_SelectionChanged;
            cmbClassB.SelectionChanged -= CmbClassB_SelectionChanged;
        }
        /// <summary>
        /// Refreshes the table, takes the value for the current class from N0, updates the labels
        /// and buttons, and pushes the value into the shared quantity and room data.
        /// </summary>
        private double showCalculatedDesignConcentration()
        {
            updateDischargeTable();

            Discharge = N0.Discharge180.getDischarge(SystemConfiguration.FireClass.CurrentFireClass);

            lblCalculatedConcentration.Text =
                string.Format(
                    ZenbeRel.res.Str("For {0} for a {1} fire, the design concentration for the selected nozzle is {2}%"),
                    xDesignManagerData.table.systemConfig.currentAgentInfo.Name,
                    SystemConfiguration.FireClass.CurrentFireClassName,
                    Discharge
                );

            // For class D the computed text is replaced with a fixed message, but Discharge is
            // still stored below.
            if (SystemConfiguration.FireClass.CurrentFireClass == SystemConfiguration.FireClass.eClass.D)
                lblCalculatedConcentration.Text = ZenbeRel.res
                    .Str("For Argon PR for a class D fire, the nozzle MEC must be 80% or higher. Please consult Viking for further details");

            // The VNL nozzle gets a warning; any other nozzle clears it.
            lblWarning.Text =
                currentNozzleInfo.NozzleId == SystemConfiguration.Nozzle.eNozzle.VNL
                ? ZenbeRel.res.Str("Warning: Increased area will require higher concentrations")
                : "";

            lblDischargeTime.Text =
                string.Format(
                    ZenbeRel.res.Str("Discharge time set to {0} seconds"),
                    xDesignManagerData.table.plant.Ausbringzeit
                );

            // Must follow the Discharge assignment, since Next depends on Discharge > 0.
            setButtonVisibility();

            // Stores the concentration, then recalculates the room-temperature agent quantity from
            // it, then lets the room react to the new value; the first step must come before the
            // other two.
            xDesignManagerData.table.qty.Konzentration = Discharge;
            xDesignManagerData.table.qty.updateRoomTempConcentrationAgentQty();
            xDesignManagerData.table.room.CheckForConcentrationChange(Discharge);

            return Discharge;
        }
        /// <summary>
        /// Builds a DataTable with one column per class and a single row of "value%" strings from
        /// N0, adding class D only for Argon, then sizes the window to fit the columns.
        /// </summary>
        private void updateDischargeTable()
        {
            var classesToShow = new List<SystemConfiguration.FireClass.eClass>
            {
                SystemConfiguration.FireClass.eClass.A,
                SystemConfiguration.FireClass.eClass.AM,
                SystemConfiguration.FireClass.eClass.B,
                SystemConfiguration.FireClass.eClass.C,
                SystemConfiguration.FireClass.eClass.C480
            };

            if (xDesignManagerData.table.systemConfig.currentAgentInfo.Agent == xDesignManagerData.Configuration.eAgent.Argon)
                classesToShow.Add(SystemConfiguration.FireClass.eClass.D);

            var dt = new DataTable();
            foreach (var cls in classesToShow)
                dt.Columns.Add(classShortLabels[cls], typeof(string));

            DataRow newRow = dt.NewRow();
            foreach (var cls in classesToShow)
                newRow[classShortLabels[cls]] = N0.Discharge180.getDischarge(cls) + "%";

            dt.Rows.Add(newRow);

            dgClasses.ItemsSource = dt.DefaultView;

            double height = xDesignManagerData.table.systemConfig.isMX1230 ? 425 : 425;
            if (DalsaVia.appInfo.CAAWizardWindow != null)
                DalsaVia.appInfo.CAAWizardWindow.Height = height;
            double baseWidth = 550;
            // Each class past three adds 55: five classes give 2 × 55 = 110, so the width is 660;
            // with Argon, six classes give 165, so the width is 715.
            double extraColumns = Math.Max(0, classesToShow.Count - 3) * 55;
            if (DalsaVia.appInfo.CAAWizardWindow != null)
                DalsaVia.appInfo.CAAWizardWindow.Width = baseWidth + extraColumns;
        }
        /// <summary>
        /// Next is shown only for a positive concentration and OK is hidden; in single-panel mode
        /// Prev and Next are hidden and OK is shown whatever the concentration.
        /// </summary>
        private void setButtonVisibility()
        {
            btnNext.Visibility = (Discharge > 0) ? Visibility.Visible : Visibility.Collapsed;
            btnOk.Visibility = Visibility.Collapsed;

            if (bSingle)
            {
                btnNext.Visibility = btnPrev.Visibility = Visibility.Collapsed;
                btnOk.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Looks up the selected nozzle id among the nozzles valid for the current agent and
        /// isOXEOCF flag; if none matches, currentNozzleInfo keeps its earlier value.
        /// </summary>
        private void CmbNozzle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedNozzle = (SystemConfiguration.Nozzle.eNozzle)cmbNozzle.SelectedValue;
            var nnn = SystemConfiguration.Nozzle.GetValidNozzles(xDesignManagerData.table.systemConfig.currentAgentInfo.Agent, xDesignManagerData.table.systemConfig.isOXEOCF);
            N0 = null;
            foreach (var n in nnn)
            {
                if (n.NozzleId == selectedNozzle)
                    currentNozzleInfo = n;
            }
            N0 = currentNozzleInfo;
            // The plant record takes the nozzle's catalogue, so a nozzle switch changes it
            // immediately.
            xDesignManagerData.table.plant.Duesenkatalog = N0.Duesenkatalog;

            showfields();
            // Rerunning the class handler makes CurrentFireClass, the class description and the
            // class B controls match the new nozzle.
            cmbClass_SelectionChanged(null, null);
        }
        /// <summary>
        /// Sets the global fire class from the combo and zeroes Discharge and Konzentration before
        /// recomputing, so they never hold a value from an earlier class.
        /// </summary>
        private void cmbClass_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SystemConfiguration.FireClass.CurrentFireClass = (SystemConfiguration.FireClass.eClass)cmbClass.SelectedValue;

            Discharge = 0;
            xDesignManagerData.table.qty.Konzentration = 0;

            lblClassDescription.Text = SystemConfiguration.FireClass.dFireClass[SystemConfiguration.FireClass.CurrentFireClass];

            showCalculatedDesignConcentration();
            showClassBHazzards();
        }
        private void CmbClassB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The hazard id is stored globally before the recompute.
            SystemConfiguration.ClassBConcentration.CurrentClassBHazzard = (int)cmbClassB.SelectedValue;
            showCalculatedDesignConcentration();
        }
        /// <summary>
        /// On MX1230 the class B controls are always hidden; otherwise they show only while class B
        /// is the current class.
        /// </summary>
        private void showClassBHazzards()
        {
            if (xDesignManagerData.table.systemConfig.isMX1230)
            {
                lblClassBDescription.Visibility = cmbClassB.Visibility = Visibility.Collapsed;
                return;
            }

            lblClassBDescription.Visibility =
            cmbClassB.Visibility =
                (SystemConfiguration.FireClass.CurrentFireClass == SystemConfiguration.FireClass.eClass.B)
                ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Rebinding swaps the class list for the new agent, and localize recomputes through
        /// showfields.
        /// </summary>
        private void SystemConfig_agentChangedEvent(long agent)
        {
            bindControls();
            localize("");
        }
        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            bindControls();
            localize("");
        }

        /// <summary>
        /// Besides setting texts, this calls showfields, so every language change also recomputes
        /// the concentration and rewrites the shared quantities.
        /// </summary>
        public void localize(string name = "")
        {
            if (DalsaVia.appInfo.CAAWizardWindow != null)
                DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = ZenbeRel.res.Str("Determine Design Concentration");
            lblMsg.Text = ZenbeRel.res.Str("Configure the fire class and nozzle to determine the design concentration");
            grpClass.Header = ZenbeRel.res.Str("Fire Classification");
            lblNozzleType.Text = ZenbeRel.res.Str("Select nozzle type");

            btnPrev.Text = ZenbeRel.res.Str("Prev");
            btnNext.Text = ZenbeRel.res.Str("Next");
            btnOk.Text = ZenbeRel.res.Str("OK");

            lblClassBDescription.Text = ZenbeRel.res.Str("Select the class B hazard.");
            lblClassDescription.Text = SystemConfiguration.FireClass.dFireClass[SystemConfiguration.FireClass.CurrentFireClass];
            lblDesignManual.Text = ZenbeRel.res.Str("Design guidance for areas with uncloseable openings when using nitrogen");
            showfields();
        }
        /// <summary>
        /// Copies currentNozzleInfo into N0, shows its description, image and area, then recomputes
        /// and updates the buttons and class B controls; the manual link is hidden for Argon.
        /// </summary>
        public void showfields()
        {
            N0 = currentNozzleInfo;

            grp_N0.Header = N0.LongDesc;
            img_N0.Source = N0.NozzleImage;
            lblArea180_N0.Text = N0.Discharge180.Area;

            showCalculatedDesignConcentration();
            setButtonVisibility();
            showClassBHazzards();

            hypDesignManual.Visibility =
                 xDesignManagerData.table.systemConfig.currentAgentInfo.Agent == xDesignManagerData.Configuration.eAgent.Argon
                 ? Visibility.Collapsed : Visibility.Visible;
        }
        private void BtnPrev_Click(object sender, EventArgs e)
        {
            btnPrev.Selected = false;
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page10_Config, false);
        }
        private void BtnOk_Click(object sender, EventArgs e)
        {
            xWizardFrame.close();
        }
        /// <summary>
        /// In Revit, a total room volume under 10.0 sends the user to the room-pick page; otherwise
        /// the wizard closes.
        /// </summary>
        public void BtnNext_Click(object sender, EventArgs e)
        {
            btnNext.Selected = false;

            if (DalsaVia.appInfo.isRevit &&
                xDesignManagerData.table.room.TotalVolume < 10.0)
            {
                xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page19_RoomPick, false, 0);
                return;
            }
            xWizardFrame.close();
        }
        /// <summary>
        /// Handlers stay detached while the item sources and selections are set, so setting them in
        /// code does not start recomputations midway; they are reattached at the end.
        /// </summary>
        private void bindControls()
        {
            eventsOff();

            // Argon gets the class list with D; other agents get the list without it.
            cmbClass.ItemsSource = xDesignManagerData.table.systemConfig.currentAgentInfo.Agent == xDesignManagerData.Configuration.eAgent.Argon
                ? SystemConfiguration.FireClass.dClass
                : SystemConfiguration.FireClass.dClassNoD;
            ZenbeRel.res.LocalizeItems(cmbClass, "Value");
            cmbClass.SelectedValuePath = "Key";
            cmbClass.SelectedValue = SystemConfiguration.FireClass.CurrentFireClass;
            // WPF leaves SelectedValue null when the value is not among the items, so a class
            // absent from the new list falls back to B in both the combo and the global setting.
            if (cmbClass.SelectedValue == null)
            {
                cmbClass.SelectedValue = SystemConfiguration.FireClass.eClass.B;
                SystemConfiguration.FireClass.CurrentFireClass = SystemConfiguration.FireClass.eClass.B;
            }

            var validNozzles = SystemConfiguration.Nozzle.GetValidNozzles(xDesignManagerData.table.systemConfig.currentAgentInfo.Agent, xDesignManagerData.table.systemConfig.isOXEOCF);
            cmbNozzle.ItemsSource = validNozzles;
            cmbNozzle.DisplayMemberPath = "LongDesc";
            cmbNozzle.SelectedValuePath = "NozzleId";
            cmbNozzle.SelectedValue = currentNozzleInfo.NozzleId;

            var vnl = SystemConfiguration.ClassBConcentration.dVN;
            cmbClassB.ItemsSource = vnl;
            cmbClassB.DisplayMemberPath = "Hazzard";
            cmbClassB.SelectedValuePath = "Id";
            cmbClassB.SelectedValue = SystemConfiguration.ClassBConcentration.CurrentClassBHazzard;

            eventsOn();
        }
        /// <summary>
        /// Opens the design manual document at a fixed address.
        /// </summary>
        private void DesignManual_Click(object sender, RoutedEventArgs e)
            => BelsaVia.goToUrl.go("https://www.sprinklervendor.example/sites/default/files/2026-01/F_122225_01.pdf");
        private void DgClasses_AutoGeneratingColumn(object sender, System.Windows.Controls.DataGridAutoGeneratingColumnEventArgs e)
        {
            if (e.Column is System.Windows.Controls.DataGridTextColumn textColumn)
            {
                textColumn.Width = new System.Windows.Controls.DataGridLength(
                    1, System.Windows.Controls.DataGridLengthUnitType.Star);

                var style = new Style(typeof(System.Windows.Controls.TextBlock));
                style.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center));
                style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
                textColumn.ElementStyle = style;
            }
        }
    }
}
