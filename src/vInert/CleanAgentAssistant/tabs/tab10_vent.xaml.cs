/*
 * Runs the vent tab: it binds the selected room's vent row and the shared safety factor to numeric
 * inputs, runs the vent-area calculation and shows its results, and sets labels and visibility for
 * the current system type. Page load, a project change other than close, and a room switch all
 * follow the same order: bindControls first, then localize, then (except for the room switch)
 * eventsOn. bindControls reads the vent row and system values before anything else uses them.
 * Handlers are always removed before they are added, so a page that loads more than once still
 * holds one subscription per handler.
 */
using Calculations;
using CleanAgentAssistant.helpers;
using ControlLib;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using ZenbeRel;
using xDesignManagerData;

namespace CleanAgentAssistant.tabs
{
    /// <summary>
    /// Interaction logic for tab10 vent.xaml
    /// </summary>
    public partial class Tab10_Vent : Page
    {

        /// <summary>
        /// Page 10 vent interaction logic
        /// </summary>
        public Tab10_Vent()
        {
            InitializeComponent();

            // These two static subscriptions are removed when the page unloads and added again
            // when it loads.
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            res.localizationEvent += localize;
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // A closing project returns at once, so nothing reads the tables of a project that is
            // going away.
            if (action == "close") return;

            // Rebinding comes before localize because labels, visibility and the discharge message
            // are read from the vent row that bindControls loads.
            bindControls();
            localize();
            eventsOn();
        }

        /// <summary>
        /// The safety factor lives on velriRix rather than on the vent row, so changing it needs a
        /// recalculation but not a rebind.
        /// </summary>
        private void velriRix_ventSafteyFactorEvent()
        {
            calculateVentArea();
        }

        private void eventsOn()
        {
            // Removing first means that calling eventsOn twice, from Page_Loaded and again from a
            // project change, still leaves one subscription per handler, because removing a
            // handler that was never added does nothing in C#.
            eventsOff();

            xDesignManagerData.table.vent.ventChangedEvent += Vent_ventChangedEvent;
            xDesignManagerData.table.velriRix.ventSafteyFactorEvent += velriRix_ventSafteyFactorEvent;
            cbxSelectRooms.SelectionChanged += CbxSelectRooms_SelectionChanged;
            xDesignManagerData.ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            cbxTypeOfVent.SelectionChanged += CbxTypeOfVent_SelectionChanged;
            cbxTypeOfAirGrille.SelectionChanged += CbxTypeOfAirGrille_SelectionChanged;
            xDesignManagerData.table.room.roomViewChangedEvent += Room_roomViewChangedEvent;
        }

        private void eventsOff()
        {
            xDesignManagerData.table.vent.ventChangedEvent -= Vent_ventChangedEvent;
            xDesignManagerData.table.velriRix.ventSafteyFactorEvent -= velriRix_ventSafteyFactorEvent;
            cbxSelectRooms.SelectionChanged -= CbxSelectRooms_SelectionChanged;
            xDesignManagerData.ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            cbxTypeOfVent.SelectionChanged -= CbxTypeOfVent_SelectionChanged;
            cbxTypeOfAirGrille.SelectionChanged -= CbxTypeOfAirGrille_SelectionChanged;
            xDesignManagerData.table.room.roomViewChangedEvent -= Room_roomViewChangedEvent;

        }

        /// <summary>
        /// A change to the room view reloads the room list and the selected room's vent row.
        /// </summary>
        private void Room_roomViewChangedEvent()
        {
            bindControls();
        }

        private void CbxTypeOfAirGrille_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void CbxTypeOfVent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Changes to the vent table only recalculate; the bound inputs keep their values.
        /// </summary>
        private void Vent_ventChangedEvent(string action)
        {
            calculateVentArea();
        }

        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            bindControls();
        }

        /// <summary>
        /// Switching rooms loads that room's vent row and then relabels, since visibility and the
        /// discharge message depend on the row's Richtlinie and discharge times.
        /// </summary>
        private void CbxSelectRooms_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bindControls();
            localize();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The constructor has already subscribed, so the handler is removed before it is
            // added; without this, the first load would register each handler twice.
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            res.localizationEvent -= localize;
            res.localizationEvent += localize;
            bindControls();
            localize();
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            res.localizationEvent -= localize;
            eventsOff();
        }

        /// <summary>
        /// Fills the room list, keeps the current room if it still exists, loads that room's vent
        /// row and the system values, and recalculates. It then binds each numeric input and sets
        /// its range, step and units.
        /// </summary>
        private void bindControls()
        {
            // room selection

            List<string> roomName = table.room.allRooms();
            // With no rooms the controls keep whatever they showed before; localize then shows the
            // no-rooms message.
            if (roomName == null || roomName.Count == 0) return;
            cbxSelectRooms.ItemsSource = roomName;

            // On the first bind SelectedValue is null and is not in the list, so the first room is
            // chosen. Likewise, if the list is A and B and the selected C was deleted, the page
            // falls back to A.
            if (!roomName.Contains((string)cbxSelectRooms.SelectedValue))
            {
                cbxSelectRooms.SelectedIndex = 0;
            }

            // While the selection handler is attached, the selection change above raises
            // SelectionChanged, which runs bindControls again for the new room before this line is
            // reached.
            table.vent.read((string)cbxSelectRooms.SelectedValue);

            // A room without a vent row is logged and binding stops, so the inputs are not bound
            // to an empty table.
            if (table.vent.dt.Rows.Count == 0)
            {
                log.fatal(log.eApp.agent, "tab 10 vent , vent table does not have room='" + ((string)cbxSelectRooms.SelectedValue) + "'", true);
                return;
            }

            // System values are read here because localize later uses systemValues.DischargeTime95
            // for single-zone systems.
            table.systemValues.read();

            // The calculation runs before binding, so the displayed results match the row that was
            // just read.
            calculateVentArea();

            // maxover
            bind.toControl(numMaxOver, table.vent, "dp_Raum_oCVT");
            // The pressure limits come from the MX1230 entry when that agent is configured, and
            // from the Argon entry otherwise.
            VentData.OverUnder oObj = VentData.dOverUnder[table.systemConfig.isMX1230 ? Configuration.eAgent.MX1230: Configuration.eAgent.Argon];
            numMaxOver.MinValue = oObj.minOver;
            numMaxOver.MaxValue = oObj.maxnOver;
            // A stored value below the minimum is replaced by the default, not by the minimum; for
            // example, 0 with a minimum of 5 becomes defOver. Values above the maximum are not
            // changed here.
            if (xDesignManagerData.table.vent.dp_Raum_oCVT < oObj.minOver)
            {
                xDesignManagerData.table.vent.dp_Raum_oCVT = oObj.defOver;
            }
            // The tooltip shows the allowed range with the psf unit on both ends.
            lblMaxOver.ToolTip = numMaxOver.ToolTip = numMaxOver.MinValue.ToString() + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsf +" - " + numMaxOver.MaxValue.ToString() + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsf ;
            numMaxOver.Increment = 0.1;
            numMaxOver.UnitsWidth = 25;
            numMaxOver.Units = ConvertMetricImperialCAA.convertMetricImperialCAA.strPsf;

            // max under (only for mx)
            if (table.systemConfig.isOXEO)
            {
                // OXEO systems have no under-pressure input, so both the label and the input are
                // removed from the layout.
                numMaxUnder.Visibility = lblMaxUnder.Visibility = Visibility.Collapsed;
            }
            else
            {
                // we have 2 types of inert systems
                numMaxUnder.Visibility = lblMaxUnder.Visibility = Visibility.Visible;
                // The under-pressure input follows the same rule as over-pressure: the range comes
                // from the same agent entry, and values below the minimum are reset to defUnder.
                bind.toControl(numMaxUnder, table.vent, "dp_Raum_uCVT");
                numMaxUnder.MinValue = oObj.minUnder;
                numMaxUnder.MaxValue = oObj.maxnUnder;
                if (xDesignManagerData.table.vent.dp_Raum_uCVT < oObj.minUnder)
                {
                    xDesignManagerData.table.vent.dp_Raum_uCVT = oObj.defUnder;
                }
                lblMaxUnder.ToolTip = numMaxUnder.ToolTip = numMaxUnder.MinValue.ToString() + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsf + " - " + numMaxUnder.MaxValue + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsf;
                numMaxUnder.Increment = 0.1;
                numMaxUnder.UnitsWidth = 25;
                numMaxUnder.Units = ConvertMetricImperialCAA.convertMetricImperialCAA.strPsf;
            }
            // hum
            bind.toControl(numHum, table.vent, "luftfeuchte");
            // Humidity is entered as a whole percentage from 0 to 100.
            numHum.MinValue = 0.0;
            numHum.MaxValue = 100;
            numHum.Increment = 1;
            numHum.DecimalPlaces = 0;
            numHum.UnitsWidth = 25;
            numHum.Units = "%";

            // safty
            bind.toControl(numSafe, table.velriRix, "VentSafteyFactor");
            // The safety factor is bound to velriRix, not the vent row, so it is shared across
            // rooms. Its range is 1.0 to 1.5 in steps of 0.1.
            numSafe.MinValue = 1.0;
            numSafe.MaxValue = 1.5;
            numSafe.Increment = 0.1;
            numSafe.UnitsWidth = 25;
            numSafe.Units = "%";

            // Efficiency
            bind.toControl(numEfficiency, table.vent, "LWG");
            // Efficiency accepts 10 to 100 percent, and the tooltip shows that range.
            numEfficiency.MinValue = 10.0;
            numEfficiency.MaxValue = 100.0;
            numEfficiency.Increment = 1;
            numEfficiency.UnitsWidth = 25;
            numEfficiency.Units = "%";
            numEfficiency.ToolTip = numEfficiency.MinValue + "% - " + numEfficiency.MaxValue + "%";
            numEfficiency.Value = xDesignManagerData.table.vent.LWG;

            // The room volume is converted from cubic metres to cubic feet. The "##.##" format
            // drops a leading zero, so 0.5 shows as ".5", and a volume of 0 shows only the unit.
            valRoomVolume.Text = (ConvertMetricImperialCAA.convertMetricImperialCAA.M3toF3(xDesignManagerData.table.vent.Vol_Raum)).ToString("##.## ") + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3;

            // concentartion in room
            valCalCon.Text = (xDesignManagerData.table.vent.konzentration).ToString("##.## ") + "%";

            // existing vent area
            bind.toControl(numMaxExisting, table.vent, "leckageflaecheCVT");
            // The existing vent area is entered in square inches with two decimals, from 0 to
            // 100000.
            numMaxExisting.MinValue = 0.0;
            numMaxExisting.MaxValue = 100000;
            numMaxExisting.Increment = 1;
            numMaxExisting.DecimalPlaces = 2;
            numMaxExisting.Units = ConvertMetricImperialCAA.convertMetricImperialCAA.strInch2;


        }

        /// <summary>
        /// localize
        /// </summary>
        /// <param name="name">if script localized one, if empty at start or globaly changed</param>
        public void localize(string name = "")
        {
            // With no project open, no labels are set and visibility is left unchanged.
            if (fileManager.isNotOpened) return;


            lblSelectRooms.Text = res.Str("Select Room");
            // Most vent labels come from the vent table's own text properties rather than from
            // res.Str.
            lblMaxOver.Text = xDesignManagerData.table.vent.dp_Raum_oStr;
            lblMaxUnder.Text = xDesignManagerData.table.vent.dp_Raum_uStr;
            lblHum.Text = xDesignManagerData.table.vent.luftfeuchteStr;
            lblSafe.Text = res.Str("Safety Factor");
            lblEfficiency.Text = res.Str("Vent Efficiency");
            lblRoomVolume.Text = xDesignManagerData.table.vent.Vol_RaumStr;
            lblCalCon.Text = res.Str("Room Concentration");
            lblCalcVent.Text = xDesignManagerData.table.vent.XX_negStr;

            lblMaxExisting.Text = xDesignManagerData.table.vent.leckageflaecheStr;

            lblExisting.Text = res.Str("Max pressure with existing vent area");
            lblMaxCalcOver.Text = xDesignManagerData.table.vent.MaxCalcOverValStr;
            lblMaxCalcUnder.Text = xDesignManagerData.table.vent.MaxCalcUnderValStr;

            lblNoRooms.Text = res.Str("No rooms are defined");

            // Everything is hidden only when the room table exists and has no rows; a null table
            // goes to the else branch.
            if (xDesignManagerData.table.room.dt != null && xDesignManagerData.table.room.dt.Rows.Count == 0)
            {
                lblNoRooms.Visibility = Visibility.Visible;
                // no rooms hide everything
                gridMiddle.Visibility = gridTop.Visibility = gridBottomOxeo.Visibility = gridBottom1230.Visibility = Visibility.Collapsed;
            }
            else
            {
                lblNoRooms.Visibility = Visibility.Collapsed;
                gridMiddle.Visibility = gridTop.Visibility = Visibility.Visible;
                // Of the two bottom grids, only the MX1230 one is ever shown here, and only for
                // that agent.
                gridBottom1230.Visibility = table.systemConfig.isMX1230? Visibility.Visible:Visibility.Collapsed;
                gridBottomOxeo.Visibility = Visibility.Collapsed;
            }

            lblTypeOfVent.Text = res.Str("Type of vent");
            lblTypeOfAirGrille.Text= res.Str("Type of air grille");
            // The three input pairs are hidden first, so they stay hidden if there is no vent
            // table.
            lblSafe.Visibility = numSafe.Visibility = lblHum.Visibility = numHum.Visibility = lblEfficiency.Visibility = numEfficiency.Visibility = Visibility.Collapsed;

            lblVentMessage.Text = "";

            if (table.vent.dt == null) return;

            // Richtlinie 12 hides safety factor and humidity and shows efficiency; every other
            // value does the opposite.
            lblSafe.Visibility = numSafe.Visibility = table.vent.Richtlinie == 12 ? Visibility.Collapsed : Visibility.Visible;
            lblHum.Visibility = numHum.Visibility = table.vent.Richtlinie == 12 ? Visibility.Collapsed : Visibility.Visible;
            lblEfficiency.Visibility = numEfficiency.Visibility = table.vent.Richtlinie == 12 ? Visibility.Visible : Visibility.Collapsed;

            // {0} takes a number of seconds; a time of zero leaves the message empty.
            string ventMsg = res.Str("The pressure relief vent should open {0}s after the beginning of discharge. (Based on 95% of total discharge)");
            if (table.systemConfig.isOXEOPR)
            {
                // OXEOPR systems use the vent row's Oeffnungszeit and stop here.
                lblVentMessage.Text = table.vent.Oeffnungszeit == 0 ? "" : string.Format(ventMsg, table.vent.Oeffnungszeit);
                return;
            }
            else if (table.systemConfig.isOXEOCF) // CAPS even on Master-FD only Zones define the discharge time
            {
                // On multi-zone CF systems each room's vent row carries its own 95% discharge
                // time; otherwise the system-wide value is used. System types other than OXEOPR
                // and OXEOCF keep the empty message.
                if(table.selneRix.isMultiZone)
                {
                    lblVentMessage.Text = table.vent.DischargeTime95 == 0 ? "" : string.Format(ventMsg, table.vent.DischargeTime95);
                }
                else
                {
                    lblVentMessage.Text = table.systemValues.DischargeTime95 == 0 ? "" : string.Format(ventMsg, table.systemValues.DischargeTime95);
                }
            }
        }

        /// <summary>
        /// Runs the calculator for the system type and then shows the result values read from
        /// table.vent: the required area converted from cm² to in², and the maximum pressures.
        /// </summary>
        private void calculateVentArea()
        {
            if (table.vent.dt == null) return;
            // Without rooms or a vent table nothing is calculated and the previous text stays.
            if (table.room.dt == null || table.room.dt.Rows.Count == 0) return;


            string result = "";
            if (table.systemConfig.isOXEO)
            {
                CalcInertVent clVent = new CalcInertVent();
                result = clVent.doit();
            }
            else
            {
                CalcVent clVent = new CalcVent();
                result = clVent.doit();

            }

            valCalcVent.Text = (ConvertMetricImperialCAA.convertMetricImperialCAA.Cm2ToInch2(table.vent.XX_pos_val)).ToString("##.## ") + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch2;

            // The maximum pressures with the existing area are shown only when leckageflaeche is
            // nonzero. "###0.00" always gives at least one integer digit, so 3.456 shows as
            // "3.46".
            if (xDesignManagerData.table.vent.leckageflaeche != 0.0)
            {
                lblMaxCalcOver.Visibility = Visibility.Visible;
                ValMaxCalcOver.Visibility = Visibility.Visible;
                lblMaxCalcUnder.Visibility = Visibility.Visible;
                ValMaxCalcUnder.Visibility = Visibility.Visible;
                ValMaxCalcOver.Text = xDesignManagerData.table.vent.MaxCalcOverVal.ToString("###0.00 ") + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsf;
                ValMaxCalcUnder.Text = xDesignManagerData.table.vent.MaxCalcUnderVal.ToString("###0.00 " )+ConvertMetricImperialCAA.convertMetricImperialCAA.strPsf;
            }
            else
            {
                // Hidden rather than Collapsed keeps the space these controls take, so the layout
                // does not shift when they reappear.
                lblMaxCalcOver.Visibility = Visibility.Hidden;
                ValMaxCalcOver.Visibility = Visibility.Hidden;
                lblMaxCalcUnder.Visibility = Visibility.Hidden;
                ValMaxCalcUnder.Visibility = Visibility.Hidden;

            }

        }
    }
}
