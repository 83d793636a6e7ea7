/*
 * Wizard page where the user picks a fire class, a nozzle and, for class B on systems that are not
 * MX1230, a class B hazard, then sees the resulting design concentration. A change of nozzle runs
 * CmbNozzle_SelectionChanged, then showfields, then cmbClass_SelectionChanged, and each path ends
 * in showCalculatedDesignConcentration. That method reads the discharge for the current class from
 * the chosen nozzle's Discharge180 data, fills a one-row table covering every class, and writes
 * the value into table.qty and the room. bindControls refills the combo boxes for the current
 * agent with handlers detached, and it runs again when the agent or the config changes.
 */
using CleanAgentAssistant;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using DalsaVia;
using BelsaVia;
using ZenbeRel;
using xDesignManagerData;
using static SystemConfiguration.ClassBConcentration;
using static SystemConfiguration.FireClass;
using static SystemConfiguration.Nozzle;


namespace xWizard
{
    public partial class Page15_ConfigDesignConcentration : Page
    {
        /// <summary>
        /// These are the column headers for the discharge table. updateDischargeTable indexes this
        /// dictionary with every class it shows, so a class added there needs an entry here or the
        /// lookup throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<eClass, string> classShortLabels = new Dictionary<eClass, string>
        {
            { eClass.A,   "A" },
            { eClass.AM,  "AM" },
            { eClass.B,   "B" },
            { eClass.C,   "C ≤480V" },
            { eClass.C480,"C >480V" },
            { eClass.D,   "D" }
        };
        /// <summary>
        /// It takes the constructor's singlePanel flag, and setButtonVisibility uses it to show OK
        /// alone instead of Prev and Next.
        /// </summary>
        private bool bSingle;

        /// <summary>
        /// localize runs before bSingle is assigned, so its setButtonVisibility call sees false.
        /// Page_Loaded later calls CmbNozzle_SelectionChanged, which reruns setButtonVisibility
        /// with the real flag.
        /// </summary>
        public Page15_ConfigDesignConcentration(object extraData = null, bool singlePanel = false)
        {
            InitializeComponent();

            DalsaVia.appInfo.CAAWizardWindow.Width = 550;
            DalsaVia.appInfo.CAAWizardWindow.Height = xDesignManagerData.table.systemConfig.isMX1230 ? 425 : 425;

            localize();

            eventsOn();

            DataContext = this;

            bSingle = singlePanel;

            bindControls();
        }

        public void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // bindControls sets its values with handlers detached. So the nozzle handler is called
            // by hand here to compute the concentration for the starting selections.
            if (cmbClass.SelectedValue == null)
                cmbClass.SelectedValue = eClass.B;
            CmbNozzle_SelectionChanged(null, null);
            CAA2.Testing.Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page15_ConfigDesignConcentration);
        }


        void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching here stops the static agent, config and localization events from calling
            // back into a page that has been unloaded.
            eventsOff();
        }

        private void eventsOn()
        {
            // Removing first makes eventsOn safe to call repeatedly, so the constructor and
            // bindControls never attach a handler twice.
            eventsOff();

            res.localizationEvent += localize;

            this.btnNext.Click += BtnNext_Click;
            this.btnPrev.Click += BtnPrev_Click;
            this.btnOk.Click += BtnOk_Click;

            Configuration.agentChangedEvent += SystemConfig_agentChangedEvent;
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;

            this.cmbClass.SelectionChanged += cmbClass_SelectionChanged;
            this.cmbNozzle.SelectionChanged += CmbNozzle_SelectionChanged;
            this.cmbClassB.SelectionChanged += CmbClassB_SelectionChanged;
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;

            this.btnNext.Click -= BtnNext_Click;
            this.btnPrev.Click -= BtnPrev_Click;
            this.btnOk.Click -= BtnOk_Click;

            Configuration.agentChangedEvent -= SystemConfig_agentChangedEvent;
            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;

            this.cmbClass.SelectionChanged -= cmbClass_SelectionChanged;
            this.cmbNozzle.SelectionChanged -= CmbNozzle_SelectionChanged;
            this.cmbClassB.SelectionChanged -= CmbClassB_SelectionChanged;
        }

        /// <summary>
        /// This is the last concentration read for the current class. A class change resets it to
        /// 0, and it decides whether Next is shown.
        /// </summary>
        private double Discharge { get; set; }
        /// <summary>
        /// Besides returning the concentration, the method refreshes the table, labels and buttons
        /// and writes the value into table.qty before the two room updates that follow.
        /// </summary>
        private double showCalculatedDesignConcentration()
        {
            updateDischargeTable();

            Discharge = N0.Discharge180.getDischarge(CurrentFireClass);

            lblCalculatedConcentration.Text = String.Format(ZenbeRel.res.Str("For {0} for a {1} fire, the design concentration for the selected nozzle is {2}%"),
                                                                table.systemConfig.currentAgentInfo.Name,
                                                                CurrentFireClassName,
                                                                Discharge.ToString());

            // For class D, the generic sentence is replaced by a fixed notice that the nozzle MEC
            // must be 80% or higher.
            if (CurrentFireClass == SystemConfiguration.FireClass.eClass.D)
            {
                lblCalculatedConcentration.Text = ZenbeRel.res.Str("For Argon PR for a class D fire, the nozzle MEC must be 80% or higher. Please consult Viking for further details");
            }

            lblWarning.Text = SystemConfiguration.Nozzle.currentNozzleInfo.NozzleId == eNozzle.VNL ? ZenbeRel.res.Str("Warning: Increased area will require higher concentrations") : "";
            lblDischargeTime.Text = string.Format(ZenbeRel.res.Str("Discharge time set to {0} seconds"), table.plant.Ausbringzeit);

            setButtonVisibility();

            // The concentration is stored in table.qty before updateRoomTempConcentrationAgentQty
            // runs, so that update follows the newly shown value.
            table.qty.Konzentration = Discharge;

            table.qty.updateRoomTempConcentrationAgentQty();      //update the room with the agent qt yfor the particular temperature
            table.room.CheckForConcentrationChange(Discharge);

            return Discharge;
        }

        private void updateDischargeTable()
        {
            // Class D is added only for Argon, which matches the class list bindControls offers
            // for each agent.
            List<SystemConfiguration.FireClass.eClass> fireClasses = new List<SystemConfiguration.FireClass.eClass>()
                { SystemConfiguration.FireClass.eClass.A,
                  SystemConfiguration.FireClass.eClass.AM,
                  SystemConfiguration.FireClass.eClass.B,
                  SystemConfiguration.FireClass.eClass.C,
                  SystemConfiguration.FireClass.eClass.C480,
                };
            if (table.systemConfig.currentAgentInfo.Agent == xDesignManagerData.Configuration.eAgent.Argon)
            {
                fireClasses.Add(SystemConfiguration.FireClass.eClass.D);
            }

            // add dynamic columns with the key being the FireClass, and the Value being the column name
            DataTable dt = new DataTable();
            foreach (var fc in fireClasses)
            {
                dt.Columns.Add(classShortLabels[fc], typeof(string));
            }

            // Create a single DataRow containing concentrations for each fire class
            var row = dt.NewRow();
            foreach (var fc in fireClasses)
            {
                // Each cell holds the selected nozzle's discharge for that class plus a percent
                // sign, so a value of 40 shows as "40%".
                row[classShortLabels[fc]] = N0.Discharge180.getDischarge(fc).ToString() + "%";
            }
            dt.Rows.Add(row);

            dgClasses.ItemsSource = dt.DefaultView;

            double height = table.systemConfig.isMX1230 ? 425 : 425;
            if (DalsaVia.appInfo.CAAWizardWindow != null)
            {
                DalsaVia.appInfo.CAAWizardWindow.Height = height;
            }

            // Each class beyond three widens the window by 55. Five classes give 550 + 2 × 55 =
            // 660, and Argon's six give 550 + 3 × 55 = 715.
            double baseWidth = 550;
            double extraPerClass = 55;
            var numExtra = Math.Max(0, fireClasses.Count - 3);
            double width = baseWidth + (numExtra * extraPerClass);
            if (DalsaVia.appInfo.CAAWizardWindow != null)
            {
                DalsaVia.appInfo.CAAWizardWindow.Width = width;
            }
        }

        private void setButtonVisibility()
        {
            // Next appears only when the concentration is positive. A value of 0, whether just
            // reset or read as 0, hides it.
            this.btnNext.Visibility = Discharge > 0 ? Visibility.Visible : Visibility.Collapsed;
            this.btnOk.Visibility = Visibility.Collapsed;
            if (bSingle)
            {
                this.btnPrev.Visibility = this.btnNext.Visibility = Visibility.Collapsed;
                this.btnOk.Visibility = Visibility.Visible;
            }
        }

        private void CmbNozzle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A nozzle must already be selected, because unboxing a null SelectedValue to eNozzle
            // throws.
            var selectedNozzle = (eNozzle)cmbNozzle.SelectedValue;
            var nozzleList = GetValidNozzles(table.systemConfig.currentAgentInfo.Agent, table.systemConfig.isOXEOCF);
            N0 = null;
            // If no valid nozzle matches, currentNozzleInfo keeps its earlier value and N0 takes
            // that value.
            foreach (var nozzle in nozzleList)
            {
                if (nozzle.NozzleId == selectedNozzle)
                {
                    currentNozzleInfo = nozzle;
                }
            }
            N0 = currentNozzleInfo;
            // The plant's nozzle catalog follows the chosen nozzle.
            table.plant.Duesenkatalog = N0.Duesenkatalog;
            showfields();
            // Recomputing through the class handler makes the concentration and Next button
            // reflect the new nozzle for the class already chosen.
            cmbClass_SelectionChanged(null, null);
        }

        private void cmbClass_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CurrentFireClass = (eClass)cmbClass.SelectedValue;
            // Both the page value and table.qty are zeroed before recalculation, so nothing from
            // the previous class survives.
            Discharge = 0;
            table.qty.Konzentration = 0;

            lblClassDescription.Text = dFireClass[CurrentFireClass];

            // reset cal stuff
            showCalculatedDesignConcentration();

            showClassBHazzards();
        }

        private void CmbClassB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changing the hazard stores its Id and recomputes the concentration for the current
            // class.
            CurrentClassBHazzard = (int)cmbClassB.SelectedValue;
            showCalculatedDesignConcentration();
        }

        private void showClassBHazzards()
        {
            // MX1230 systems never show the class B hazard selector, whatever the class.
            if (table.systemConfig.isMX1230)
            {
                lblClassBDescription.Visibility =
                cmbClassB.Visibility = Visibility.Collapsed;
                return;
            }
            lblClassBDescription.Visibility =
            cmbClassB.Visibility = CurrentFireClass == eClass.B ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SystemConfig_agentChangedEvent(long agent)
        {
            // A new agent changes which classes and nozzles are valid, so the lists are rebuilt
            // and the texts refreshed.
            bindControls();
            localize();
        }
        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            bindControls();
            localize();
        }

        public SystemConfiguration.Nozzle.NozzleInfo N0 { get; set; }
        public SystemConfiguration.Nozzle.NozzleInfo N1 { get; set; }

        /// <summary>
        /// This method is also the localization event handler. Because it ends in showfields, every
        /// language change recomputes and rewrites the concentration text.
        /// </summary>
        public void localize(string name = "")
        {
            if (DalsaVia.appInfo.CAAWizardWindow != null)
            {
                DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = ZenbeRel.res.Str("Determine Design Concentration");
            }

            this.lblMsg.Text = ZenbeRel.res.Str("Configure the fire class and nozzle to determine the design concentration");
            this.grpClass.Header = ZenbeRel.res.Str("Fire Classification");
            this.lblNozzleType.Text = ZenbeRel.res.Str("Select nozzle type");
            this.btnPrev.Text = ZenbeRel.res.Str("Prev");
            this.btnNext.Text = ZenbeRel.res.Str("Next");
            this.btnOk.Text = ZenbeRel.res.Str("OK");
            this.lblClassBDescription.Text = ZenbeRel.res.Str("Select the class B hazard.");
            this.lblClassDescription.Text = dFireClass[CurrentFireClass];
            this.lblDesignManual.Text = ZenbeRel.res.Str("Design guidance for areas with uncloseable openings when using nitrogen");

            showfields();
        }

        public void showfields()
        {
            // N0 is resynced from the shared currentNozzleInfo before the nozzle's description,
            // image and area are displayed.
            N0 = currentNozzleInfo;

            grp_N0.Header = N0.LongDesc;

            img_N0.Source = N0.NozzleImage;

            lblArea180_N0.Text = N0.Discharge180.Area;
            showCalculatedDesignConcentration();
            setButtonVisibility();
            showClassBHazzards();

            // The design guidance link is hidden for Argon, since its text concerns nitrogen.
            hypDesignManual.Visibility = table.systemConfig.currentAgentInfo.Agent == Configuration.eAgent.Argon ? Visibility.Collapsed : Visibility.Visible;
        }

        void BtnPrev_Click(object sender, EventArgs e)
        {
            this.btnPrev.Selected = false;
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page10_Config, false);
        }

        void BtnOk_Click(object sender, EventArgs e)
        {
            xWizardFrame.close();
        }

        public void BtnNext_Click(object sender, EventArgs e)
        {
            this.btnNext.Selected = false;

            // In Revit, a room with a total volume under 10 sends the user to room picking instead
            // of closing the wizard.
            if (DalsaVia.appInfo.isRevit && table.room.TotalVolume < 10)
            {
                xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page19_RoomPick, false, 0, false);
                return;
            }
                

            xWizardFrame.close();
        }

        private void bindControls()
        {
            eventsOff();
            // Class D is offered only for Argon, so dClassNoD is used for every other agent.
            cmbClass.ItemsSource = table.systemConfig.currentAgentInfo.Agent == Configuration.eAgent.Argon ?
                                                SystemConfiguration.FireClass.dClass :
                                                SystemConfiguration.FireClass.dClassNoD;
            // Items are matched by their Key, the fire class, while the localized Value is what
            // the user sees.
            res.LocalizeItems(cmbClass, "Value");
            cmbClass.SelectedValuePath = "Key";
            cmbClass.SelectedValue = CurrentFireClass;
            // A class the new list lacks (D after leaving Argon) falls back to class B.
            if (cmbClass.SelectedValue == null)
            {
                cmbClass.SelectedValue = eClass.B;
                CurrentFireClass = eClass.B;
            }

            var nozzleList = GetValidNozzles(table.systemConfig.currentAgentInfo.Agent, table.systemConfig.isOXEOCF);
            cmbNozzle.ItemsSource = nozzleList;
            cmbNozzle.DisplayMemberPath = "LongDesc";
            cmbNozzle.SelectedValuePath = "NozzleId";
            // This selects the nozzle held in currentNozzleInfo. Handlers are off here, so N0 is
            // not updated until a handler or showfields runs.
            cmbNozzle.SelectedValue = currentNozzleInfo.NozzleId;
            
            var classBHazzardList = SystemConfiguration.ClassBConcentration.dVN;
            cmbClassB.ItemsSource = classBHazzardList;
            cmbClassB.DisplayMemberPath = "Hazzard";
            cmbClassB.SelectedValuePath = "Id";
            // The class B hazard is matched by Id against the stored CurrentClassBHazzard, with
            // display text taken from Hazzard.
            cmbClassB.SelectedValue = CurrentClassBHazzard;
            
            eventsOn();
        }

        private void DesignManual_Click(object sender, RoutedEventArgs e)
        {
            goToUrl.go("https://docs.example/design-guidance/uncloseable-openings.pdf");
        }

        private void DgClasses_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // Only text columns are restyled. Star width with a value of 1 splits the grid width
            // evenly across the five or six class columns.
            if (e.Column is DataGridTextColumn textColumn)
            {
                // Share the available width evenly between the columns.
                textColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);

                // Center align the text
                var style = new Style(typeof(TextBlock));
                style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
                style.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
                textColumn.ElementStyle = style;
            }
        }

    }
}
