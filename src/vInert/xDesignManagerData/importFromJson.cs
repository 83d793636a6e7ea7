/*
 * Imports a project from a JSON file into the open project. process checks the text, deserializes
 * it into ProjectInformation with its Space list and Options, and then writes project details, gas
 * and system type, pressure, fire class, nozzle, rooms, BOM options and containers into the shared
 * table objects. All writes and the final selneRix recalculation run inside one transaction on
 * table.dbProject. After the commit, the imported container and agent quantities are compared with
 * the recalculated values and the user is warned on any mismatch. Finally importEventdEvent is
 * raised.
 */
namespace xDesignManagerData;
using Newtonsoft.Json;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;


public static class importFromJson
{
	public delegate void importEventdDelegate(string action);
	/// <summary>
	/// Raised with "import" only when an import finishes, after the commit and the mismatch
	/// warnings.
	/// </summary>
	public static event importEventdDelegate importEventdEvent;
	/// <summary>
	/// One room from the JSON. length, width, height and reduction are treated as feet and cubic
	/// feet and converted to metric when the room is created.
	/// </summary>
	public class Space
	{
		public string name { get; set; }
		public double agent { get; set; }
		public long exits { get; set; }
		public double width { get; set; }
		public double height { get; set; }
		public double length { get; set; }
		public double volume { get; set; }
		public string nozzle { get; set; }
		public int nozzles { get; set; }
		public double oxygen { get; set; }
		public double discharge { get; set; }
		public double reduction { get; set; }
		public string fire_class { get; set; }
		public string fire_class_b { get; set; }
		public double concentration { get; set; }
		public double estimated_agent { get; set; }
		public long detectors { get; set; }
	}
	/// <summary>
	/// Flags that map onto the velriRix BOM settings during import.
	/// </summary>
	public class Options
	{
		public bool Bell { get; set; }
		public bool Reserve { get; set; }
		public bool Manifold { get; set; }
		public bool Detection { get; set; }
		public string PanelType { get; set; }
		public bool SafetyKit { get; set; }
		public bool AirChanges { get; set; }
		public bool FrenchSigns { get; set; }
		public bool EnglishSigns { get; set; }
		public bool SpanishSigns { get; set; }
		public bool CanadianTanks { get; set; }
		public bool ManualRelease { get; set; }
		public bool BlockingAssembly { get; set; }
		public bool SafetyKitOverride { get; set; }
	}

	/// <summary>
	/// Root of the JSON document. spaces and options start non-null, so JSON without those keys
	/// gives an empty room list and default options.
	/// </summary>
	public class ProjectInformation
	{
		public string name { get; set; }
		public string project { get; set; }
		public string company { get; set; }
		public string address { get; set; }
		public string city { get; set; }
		public string state { get; set; }
		public string zip { get; set; }
		public string mode { get; set; }
		public string email { get; set; }
		public string notes { get; set; }
		public string phone { get; set; }
		public string gas { get; set; }
		public bool export { get; set; }
		public string nozzle { get; set; }
		public string system { get; set; }
		public string country { get; set; }
		public bool freight { get; set; }
		public long altitude { get; set; }
		public string pressure { get; set; }
		public bool selfOnly { get; set; }
		public string container { get; set; }
		public string supplynet { get; set; }
		public string fire_class { get; set; }
		public string fire_class_b { get; set; }
		public long temperature { get; set; }
		public string container_pn { get; set; }
		public long container_qty { get; set; }
		public double container_fill { get; set; }
		public double container_agent { get; set; }
		public List<Space> spaces { get; set; } = new List<Space>();
		public Options options { get; set; } = new Options();
	}

	/// <summary>
	/// Returns 1 when the file fails the text check and 0 otherwise. Exceptions from reading the
	/// file or from deserializing it are not caught here.
	/// </summary>
	public static int process(string jsonFileName)
	{
		string json = File.ReadAllText(jsonFileName);
		// A plain substring test: any file whose text contains "supplynet" passes.
		if (!json.Contains("supplynet"))
		{
			MsgBox.Show("The json file is invalid", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return 1;
		}

		using (var transaction = table.dbProject.BeginTransaction())
		{
			importFromJson.ProjectInformation pi = JsonConvert.DeserializeObject<importFromJson.ProjectInformation>(json);

			table.project.Projektname = pi.project ?? "";
			table.project.Kunde = pi.name ?? "";
			table.project.Gebaeude = pi.address ?? "";
			// The chained assignment stores the notes in both Info_prj and Loeschbereich.
			table.project.Info_prj = table.project.Loeschbereich = pi.notes ?? "";



			table.plant.HoeheNN = pi.altitude;

			string gas = pi.gas;
			string system = pi.system;
			// Stays empty for any gas other than "Nitrogen" or "Argon", and is still passed to
			// set. Any system other than "Constant Flow" selects the PR variant.
			string radioButton = "";
			if (gas == "Nitrogen")
			{
				if (system == "Constant Flow") radioButton = "rbNitrogenCF";
				else radioButton = "rbNitrogenPR";
			}
			else if (gas == "Argon")
			{
				if (system == "Constant Flow") radioButton = "rbArgonCF";
				else radioButton = "rbArgonPR";
			}

			table.systemConfig.set(radioButton);


			table.qty.Umgebungstemp = pi.temperature;
			SystemConfiguration.Pressure.definePressures();
			// Any pressure text containing "2900" gives 2900, and any other text gives 4350. For
			// example, "4350 psi" gives 4350.
			table.plant.Pressure = pi.pressure.Contains("2900") ? 2_900 : 4_350;

			// fire class
			SystemConfiguration.FireClass.CurrentFireClass = SystemConfiguration.FireClass.dClass.FirstOrDefault(x => x.Value == pi.fire_class).Key;

			// Fire class b is in hazzard description so we get it down.
			var fc_b_clean = pi.fire_class_b.ToLower();
			// Hazard id 22 is the default. It is replaced only for class B when a dVN entry's
			// Hazzard matches the JSON text, compared in lower case.
			SystemConfiguration.ClassBConcentration.CurrentClassBHazzard = 22;
			if (SystemConfiguration.FireClass.CurrentFireClass == SystemConfiguration.FireClass.eClass.B)
			{
				foreach (SystemConfiguration.ClassBConcentration.agentConcentration i in SystemConfiguration.ClassBConcentration.dVN)
				{
					if (i.Hazzard.ToLower() == fc_b_clean)
					{
						SystemConfiguration.ClassBConcentration.CurrentClassBHazzard = i.Id;
						break;
					}
				}
			}

			// Valid nozzles are fetched after systemConfig.set, using the agent and constant-flow
			// flag read from systemConfig.
			var validNozzles = SystemConfiguration.Nozzle.GetValidNozzles(table.systemConfig.currentAgentInfo.Agent, table.systemConfig.isOXEOCF);
			string nozzleName = "";


			// These tests run in order, and a later match overwrites an earlier one. "VN 180/360"
			// contains both 180 and 360, so the third test wins. "VN Argon Long Throw 180/360"
			// matches the fourth test last.
			if (pi.nozzle.Contains("VN") && pi.nozzle.Contains("180")) nozzleName = "VN 180";
			if (pi.nozzle.Contains("VN") && pi.nozzle.Contains("360")) nozzleName = "VN 360";
			if (pi.nozzle.Contains("VN") && pi.nozzle.Contains("180/360")) nozzleName = "VN 180/360";
			if (pi.nozzle.Contains("VN") && pi.nozzle.Contains("Long")) nozzleName = "VN Argon Long Throw 180/360";
			if (pi.nozzle.Contains("DCM") && pi.nozzle.Contains("Argon")) nozzleName = "DCM Argon";
			if (pi.nozzle.Contains("DCM") && pi.nozzle.Contains("Nitrogen")) nozzleName = "DCM Nitrogen";


			// If no name was chosen, or no valid nozzle has that LongDesc, the current nozzle
			// settings stay as they were.
			if (nozzleName != "")
			{
				foreach (var item in validNozzles)
				{
					if (nozzleName == item.LongDesc)
					{
						SystemConfiguration.Nozzle.currentNozzleInfo = item;
						SystemConfiguration.Nozzle.currentNozzleInfo.NozzleId = item.NozzleId;
						// update both the system config and the
						// plant data so we can get out of this confusing mess.
						table.systemConfig.Duesenkatalog= SystemConfiguration.Nozzle.currentNozzleInfo.Duesenkatalog;
						table.plant.Duesenkatalog = SystemConfiguration.Nozzle.currentNozzleInfo.Duesenkatalog;
						break;
					}
				}
			}

			double aqty = table.qty.Konzentration;

			// now get our room data
			List<string> roomNames = new List<string>();
			long exits = 0;
			long detectors = 0;
			foreach (var item in pi.spaces)
			{
				// check to see if the room name already exists
				// if it does then add something to make it unique.
				var roomName = item.name;
				int iCounter = 0;
				// iCounter never changes, so " 0" is added each time. A second "Lab" becomes "Lab
				// 0", and a third becomes "Lab 0 0".
				while (roomNames.Contains(roomName))
				{
					roomName = roomName + " " + iCounter.ToString();
				}
				// "|" is replaced after the duplicate check, so the new name is not checked again
				// against earlier rooms.
				if (roomName.Contains("|"))
				{
					MessageEvent.Send(res.Str("Room names may not contain \"|\""));
					roomName = roomName.Replace("|", " ");
				}
				roomNames.Add(roomName);
				// The shared concentration is set to each space's value just before that room is
				// created; after the loop it holds the last space's value.
				table.qty.Konzentration = item.concentration;
				// A mode containing "single" in any case gives shape -2, and anything else gives
				// -1. The result is the same for every room.
				int shape = pi.mode.ToLower().Contains("single") ? -2 : -1;
				// Length, width and height are converted from feet to metres, and reduction from
				// cubic feet to cubic metres.
				table.room.createRoom(roomName, "Main", ConvertMetricImperialCAA.convertMetricImperialCAA.FtoM(item.length, true),
				   ConvertMetricImperialCAA.convertMetricImperialCAA.FtoM(item.width, true), ConvertMetricImperialCAA.convertMetricImperialCAA.FtoM(item.height, true), 0, shape, false, ConvertMetricImperialCAA.convertMetricImperialCAA.F3toM3(item.reduction, true));

				// Exits and detectors are added up over all spaces for the BOM settings below.
				exits += item.exits;
				detectors += item.detectors;

			}
			table.room.read(false);// to read it in.
								   // Now setup the bom options

			var o = pi.options;
			// Each chosen sign language gets a count equal to the total exits. With zero exits,
			// the sign settings are left unchanged.
			if (exits > 0)
			{
				if (o.FrenchSigns) table.velriRix.SignsFra = exits;
				if (o.SpanishSigns) table.velriRix.SignsEsp = exits;
				if (o.EnglishSigns) table.velriRix.SignsEng = exits;
			}


			table.velriRix.CFManifold = 1; // always use manifold when in CF system
			table.velriRix.BOMCanadaTanks = o.CanadianTanks ? 1 : 0;
			table.velriRix.BOMLockOutValve = o.BlockingAssembly ? 1 : 0;
			table.velriRix.BOMManualRelease = o.ManualRelease ? 1 : 0;
			table.velriRix.BOMSafetyKit = o.SafetyKit ? 1 : 0;
			table.velriRix.BOMDetection_Count = detectors;
			table.velriRix.BOMDetection_Airflow = o.AirChanges ? 1 : 0;
			table.velriRix.BOMDetection_Bells = o.Bell ? 1 : 0;


			long containerPartNumbrer = 0;
			// If the part number text does not parse, the value stays 0 and that is passed to
			// readFlask.
			long.TryParse(pi.container_pn, out containerPartNumbrer);
			table.flask.readFlask(containerPartNumbrer);
			// The imported quantity is set after the flask is read. containerQtyValidateFill may
			// then change it, and the check after the commit catches that.
			table.plant.FlaschenAnzahl = pi.container_qty;
			table.plant.containerQtyValidateFill();



			// The recalculation runs before the commit, so its results are written in the same
			// transaction.
			table.selneRix.reCalc(false);

			transaction.Commit();
			if (pi.container_qty != table.plant.FlaschenAnzahl)
			{
				MsgBox.Show("Import container quantity does not match container quantity Please review your data carefully.", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			// Both values are rounded to whole units before comparing. For example, 120.4 and
			// 119.6 both round to 120, so no warning is shown.
			if (Math.Round(pi.container_agent) != Math.Round(table.selneRix.TotalCalculatedAgentQty))
			{
				MsgBox.Show("Import agent quantity does not match agent quantity. Please review your data carefully.", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			importEventdEvent?.Invoke("import");


		}



		return 0;
	}
}
