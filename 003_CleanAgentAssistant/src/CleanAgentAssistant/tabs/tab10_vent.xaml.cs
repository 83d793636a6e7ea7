/*
 * Edits the pressure-relief vent inputs for one selected room and shows the vent area the
 * calculation needs. On project change or page load, bindControls fills the room list and reads
 * that room's vent row. It then recalculates the area and binds each numeric input with its limits
 * and units. localize sets label texts and decides which inputs and panels show, based on agent
 * type and guideline. Vent edits and safety-factor changes only recalculate, while room, room-view
 * and config changes rebind everything.
 */
using Calculations;
using CleanAgentAssistant.helpers;
using ControlLib;
using ConvertMetricImperialCAA;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using ZenbeRel;
using xDesignManagerData;

namespace CleanAgentAssistant.tabs
{
	/// <summary>
	/// Interaction logic for Tab10_vent.xaml
	/// </summary>
	public partial class Tab10_Vent : Page
	{
		public Tab10_Vent()
		{
			InitializeComponent();
			// These two subscriptions are made once per page instance and are not removed on
			// unload, unlike the ones in eventsOn.
			fileManager.projectChangedEvent += FileManager_projectChangedEvent;
			res.localizationEvent += localize;
		}



		private void FileManager_projectChangedEvent(string action, bool bInitial)
		{
			// Any action other than "close" rebinds, relocalizes and reattaches handlers for the
			// newly loaded project.
			if (action == "close") return;

			bindControls();
			localize("");
			eventsOn();
		}

		private void velriRix_ventSafteyFactorEvent()
		{
			calculateVentArea();
		}



		void eventsOn()
		{
			// Detaching first means each handler is attached once, even though eventsOn runs from
			// both Page_Loaded and every project change.
			eventsOff();
			table.vent.ventChangedEvent += Vent_ventChangedEvent;
			table.velriRix.ventSafteyFactorEvent += velriRix_ventSafteyFactorEvent;
			cbxSelectRooms.SelectionChanged += CbxSelectRooms_SelectionChanged;
			ConfigData.configChangedEvent += ConfigData_configChangedEvent;
			cbxTypeOfVent.SelectionChanged += CbxTypeOfVent_SelectionChanged;
			cbxTypeOfAirGrille.SelectionChanged += CbxTypeOfAirGrille_SelectionChanged;
			table.room.roomViewChangedEvent += Room_roomViewChangedEvent;
		}


		void eventsOff()
		{
			table.vent.ventChangedEvent -= Vent_ventChangedEvent;
			table.velriRix.ventSafteyFactorEvent -= velriRix_ventSafteyFactorEvent;
			cbxSelectRooms.SelectionChanged -= CbxSelectRooms_SelectionChanged;
			ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
			cbxTypeOfVent.SelectionChanged -= CbxTypeOfVent_SelectionChanged;
			cbxTypeOfAirGrille.SelectionChanged -= CbxTypeOfAirGrille_SelectionChanged;
			table.room.roomViewChangedEvent -= Room_roomViewChangedEvent;
		}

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



		private void Vent_ventChangedEvent(string action)
		{
			calculateVentArea();
		}
		private void ConfigData_configChangedEvent(string actionName, long id)
		{
			bindControls();
		}


		/// <summary>
		/// Rebinding reads the vent row of the newly chosen room and recalculates, so every control
		/// shows that room's data.
		/// </summary>
		private void CbxSelectRooms_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			bindControls();
			localize();
		}




		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			bindControls();
			localize();

			eventsOn();
		}

		private void Page_Unloaded(object sender, RoutedEventArgs e)
		{
			eventsOff();
		}

		/// <summary>
		/// Loads the selected room's vent data, recalculates the vent area and wires each input to
		/// its table column with range, step and units.
		/// </summary>
		private void bindControls()
		{
			var lst= table.room.allRooms();
			// With no rooms the method returns early, leaving the combo box and inputs as they
			// were.
			if (lst == null || lst.Count == 0) return;


			cbxSelectRooms.ItemsSource = lst;
			// A still-existing selection is kept; if the previously selected room is gone (for
			// example deleted), the first room is selected instead.
			if (!lst.Contains((string)cbxSelectRooms.SelectedValue))
			{
				cbxSelectRooms.SelectedIndex = 0;
			}


			// The read must come before calculateVentArea and the bindings, because both use the
			// row that table.vent now holds.
			table.vent.read((string)cbxSelectRooms.SelectedValue);
			if (table.vent.dt.Rows.Count == 0)
			{
				// A room with no vent row is logged and binding stops, so the inputs keep the
				// previous room's bindings.
				log.fatal(log.eApp.CAA, "tab 10 vent , vent table does not have room='" + (string)cbxSelectRooms.SelectedValue + "'", true);
				return;
			}

			table.systemValues.read();
			calculateVentArea();




			bind.toControl(numMaxOver, table.vent, "dp_Raum_oCVT");
			// The over/under pressure limits come from one of two agent entries: one when isMX1230
			// is true, the other for every other configuration.
			var lmt = VentData.dOverUnder[table.systemConfig.isMX1230 ? Configuration.eAgent.oxeoPR : Configuration.eAgent.ino_xDrosTitgas];

			numMaxOver.MinValue = lmt.minOver;
			numMaxOver.MaxValue = lmt.maxnOver;
			// Only the lower bound is enforced here: a stored value below minOver is replaced with
			// defOver, while values above maxnOver are left for the control to handle.
			if (table.vent.dp_Raum_oCVT < lmt.minOver)
			{
				table.vent.dp_Raum_oCVT = lmt.defOver;
			}
			lblMaxOver.ToolTip = numMaxOver.ToolTip = $"{numMaxOver.MinValue} {convertMetricImperialCAA.strPsf} - {numMaxOver.MaxValue} {convertMetricImperialCAA.strPsf}";
			numMaxOver.Increment = 0.1;
			numMaxOver.UnitsWidth = 25;
			numMaxOver.Units = convertMetricImperialCAA.strPsf;

			// The under-pressure input is hidden for OXEO and bound only otherwise, so
			// dp_Raum_uCVT is neither checked nor defaulted in that case.
			if (table.systemConfig.isOXEO)
			{
				lblMaxUnder.Visibility = numMaxUnder.Visibility = Visibility.Collapsed;
			}
			else
			{
				lblMaxUnder.Visibility = numMaxUnder.Visibility = Visibility.Visible;
				bind.toControl(numMaxUnder, table.vent, "dp_Raum_uCVT");
				numMaxUnder.MinValue = lmt.minUnder;
				numMaxUnder.MaxValue = lmt.maxnUnder;
				if (table.vent.dp_Raum_uCVT < lmt.minUnder)
				{
					table.vent.dp_Raum_uCVT = lmt.defUnder;
				}
				lblMaxUnder.ToolTip = numMaxUnder.ToolTip = $"{numMaxUnder.MinValue} {convertMetricImperialCAA.strPsf} - {numMaxUnder.MaxValue} {convertMetricImperialCAA.strPsf}";
				numMaxUnder.Increment = 0.1;
				numMaxUnder.UnitsWidth = 25;
				numMaxUnder.Units = convertMetricImperialCAA.strPsf;
			}


			bind.toControl(numHum, table.vent, "luftfeuchte");
			numHum.MinValue = 0;
			numHum.MaxValue = 100;
			numHum.Increment = 1;
			numHum.DecimalPlaces = 0;
			numHum.UnitsWidth = 25;
			numHum.Units = "%";

			// The safety factor is bound to table.velriRix rather than table.vent and runs from
			// 1.0 to 1.5 in steps of 0.1.
			bind.toControl(numSafe, table.velriRix, "VentSafteyFactor");
			numSafe.MinValue = 1.0;
			numSafe.MaxValue = 1.5;
			numSafe.Increment = 0.1;
			numSafe.UnitsWidth = 25;
			numSafe.Units = "%";


			bind.toControl(numEfficiency, table.vent, "LWG");
			numEfficiency.MinValue = 10;
			numEfficiency.MaxValue = 100;
			numEfficiency.Increment = 1;
			numEfficiency.UnitsWidth = 25;
			numEfficiency.Units = "%";

			numEfficiency.ToolTip = $"{numEfficiency.MinValue}% - {numEfficiency.MaxValue}%";
			numEfficiency.Value = table.vent.LWG;

			// Vol_Raum is stored in cubic metres and shown in cubic feet. Because the format is
			// "##.##", a zero volume prints with no digits.
			valRoomVolume.Text = convertMetricImperialCAA.M3toF3(table.vent.Vol_Raum).ToString("##.## ")+convertMetricImperialCAA.strFeet3;
			valCalCon.Text = table.vent.konzentration.ToString("##.## ") + "%";


			bind.toControl(numMaxExisting, table.vent, "leckageflaecheCVT");
			numMaxExisting.MinValue = 0;
			numMaxExisting.MaxValue = 100000;
			numMaxExisting.Increment = 1;
			numMaxExisting.DecimalPlaces = 2;
			numMaxExisting.Units = convertMetricImperialCAA.strInch2;
		}
		/// <summary>
		/// Sets label texts and visibility from resource strings and vent-table captions, and
		/// builds the vent opening-time message.
		/// </summary>
		public void localize(string name = "")
		{
			// Returns before touching any table when no project is open.
			if (fileManager.isNotOpened)
				return;

			lblSelectRooms.Text = res.Str("Select Room");
			lblMaxOver.Text = table.vent.dp_Raum_oStr;
			lblMaxUnder.Text = table.vent.dp_Raum_uStr;
			lblHum.Text = table.vent.luftfeuchteStr;
			lblSafe.Text = res.Str("Safety Factor");
			lblEfficiency.Text = res.Str("Vent Efficiency");

			lblRoomVolume.Text = table.vent.Vol_RaumStr;
			lblCalCon.Text = res.Str("Room Concentration");
			lblCalcVent.Text = table.vent.XX_negStr;

			lblMaxExisting.Text = table.vent.leckageflaecheStr;
			lblExisting.Text = res.Str("Max pressure with existing vent area");
			lblMaxCalcOver.Text = table.vent.MaxCalcOverValStr;
			lblMaxCalcUnder.Text = table.vent.MaxCalcUnderValStr;
			lblNoRooms.Text = res.Str("No rooms are defined");

			// The "no rooms" message shows only when the room table exists and is empty; a null
			// room table falls through to the normal layout.
			if (table.room.dt != null && table.room.dt.Rows.Count == 0)
			{
				lblNoRooms.Visibility = Visibility.Visible;
				gridTop.Visibility = gridMiddle.Visibility = gridBottom1230.Visibility = gridBottomOxeo.Visibility = Visibility.Collapsed;
			}
			else
			{
				lblNoRooms.Visibility = Visibility.Collapsed;
				gridTop.Visibility = gridMiddle.Visibility = Visibility.Visible;
				gridBottom1230.Visibility = table.systemConfig.isMX1230 ? Visibility.Visible : Visibility.Collapsed;
				gridBottomOxeo.Visibility = Visibility.Collapsed;
			}

			lblTypeOfVent.Text = res.Str("Type of vent");
			lblTypeOfAirGrille.Text = res.Str("Type of air grille");

			//Show options 
			lblSafe.Visibility = numSafe.Visibility = lblHum.Visibility = numHum.Visibility = lblEfficiency.Visibility = numEfficiency.Visibility = Visibility.Collapsed;

			// The message is cleared first, so it stays empty when the vent table is null or none
			// of the agent branches below matches.
			lblVentMessage.Text = "";
			if (table.vent.dt == null)
				return;

			// When Richtlinie equals 12, the efficiency input takes the place of the safety-factor
			// and humidity inputs.
			lblSafe.Visibility = numSafe.Visibility = (table.vent.Richtlinie == 12) ? Visibility.Collapsed : Visibility.Visible;
			lblHum.Visibility = numHum.Visibility = (table.vent.Richtlinie == 12) ? Visibility.Collapsed : Visibility.Visible;
			lblEfficiency.Visibility  = numEfficiency.Visibility = (table.vent.Richtlinie == 12) ? Visibility.Visible : Visibility.Collapsed;

			var vmsg= res.Str("The pressure relief vent should open {0}s after the beginning of discharge. (Based on 95% of total discharge)");

			// The first matching agent branch sets the message and returns. Each branch takes its
			// time from a different source, and a time of zero leaves the message empty.
			if (table.systemConfig.isOXEOPR)
			{
				lblVentMessage.Text = (table.vent.Oeffnungszeit == 0 ) ? "" : string.Format(vmsg, table.vent.Oeffnungszeit);
				return;
			}
			if (table.systemConfig.isOXEOCF && table.selneRix.isMultiZone)
			{
				lblVentMessage.Text = (table.vent.DischargeTime95 == 0) ? "" : string.Format(vmsg, table.vent.DischargeTime95);
				return;
			}
			if (table.systemConfig.isOXEOCF)
			{
				lblVentMessage.Text = (table.systemValues.DischargeTime95 == 0) ? "" : string.Format(vmsg, table.systemValues.DischargeTime95);
				return;
			}





		}


		/// <summary>
		/// Runs the agent-specific vent calculation and then displays the results that the
		/// calculation leaves in table.vent.
		/// </summary>
		private void calculateVentArea()
		{

			if (table.vent.dt == null)
				return;

			// Skips the calculation when there is no vent data or no room is defined.
			if (table.room.dt == null || table.room.dt.Rows.Count == 0)
				return;

			string res = "";
			// OXEO configurations use CalcInertVent and all others use CalcVent; both take no
			// arguments and work on the shared tables.
			if (table.systemConfig.isOXEO)
			{
				CalcInertVent c = new CalcInertVent();
				res=c.doit();
			}
			else
			{
				CalcVent c = new CalcVent();
				res = c.doit();
			}


			// XX_pos_val is held in square centimetres and shown in square inches.
			valCalcVent.Text = convertMetricImperialCAA.Cm2ToInch2(table.vent.XX_pos_val).ToString("##.## ") + convertMetricImperialCAA.strInch2;
			//existing exhaust area
			if (table.vent.leckageflaeche != 0)
			{
				lblMaxCalcOver.Visibility = ValMaxCalcOver.Visibility = lblMaxCalcUnder.Visibility = ValMaxCalcUnder.Visibility = Visibility.Visible;
				ValMaxCalcOver.Text = table.vent.MaxCalcOverVal.ToString("###0.00 ") + convertMetricImperialCAA.strPsf;
				ValMaxCalcUnder.Text = table.vent.MaxCalcUnderVal.ToString("###0.00 ") + convertMetricImperialCAA.strPsf;
			}
			else
			{
				// Hidden, rather than Collapsed, keeps the layout space so the rows below do not
				// shift.
				lblMaxCalcOver.Visibility = ValMaxCalcOver.Visibility = lblMaxCalcUnder.Visibility = ValMaxCalcUnder.Visibility = Visibility.Hidden;
			}

		}

	}
}
