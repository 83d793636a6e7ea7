/*
 * Collects the open project's design data into one JSON object, saves that JSON next to the
 * project file and posts it to a mail service, then tells the user how the server answered. create
 * is the only entry point: it replaces the shared static payload, reloads two tables, runs the
 * insert_ steps in a fixed order, serializes and posts. The insert_ steps read the shared table
 * state, often by first moving a table's current row with setRow. insert_PipeAndFittings refills
 * the static submittalPDF pipe and fitting dictionaries, which insert_PipeTotals and
 * insert_FittingTotals then read, so those three must run in that order. Container, EmailOptions
 * and some Payload members are properties, so they read their values when JsonConvert serializes
 * them.
 */
using System;
using ZenbeRel;
using BelsaVia;
using BelsaVia.Network;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using configNameSpace;
using ConvertMetricImperialCAA;
using ElvoLix;
using reportsNamespace.Html;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Data;
using EvraRen;
using reportsNamespace;
using static xReportsNamespace.BuildForEmail;
using System.Net;
using System.Windows.Forms;

namespace xReportsNamespace
{
    /// <summary>
    /// Send E-Mail using Zenvizo's DigitalSolutions email service.
    /// This class will package the current project into a JSON string and post it to the email service.
    /// 
    /// This class also supports creating a JSON project file, which is saved to disk.
    /// </summary>
    internal static class BuildForEmail
    {

        /// <summary>
        /// Shared result of the last create call; create replaces it with a new Payload before
        /// filling it, so nothing from an earlier run is carried over.
        /// </summary>
        public static Payload payload = new Payload();

        #region Payload specific classes

        /// <summary>
        /// One row per zone in a multi-zone design, stored under the zone id that it also carries.
        /// </summary>
        public class ZonePayload
        {
            public ZonePayload(long id, string name, double volume, double agent_auantity, long calculated_containers, long requested_containers, double calculated_quantity, double pipe_volume)
            {
                this.id = id;
                this.name = name;
                this.volume = volume;
                this.agent_quantity = agent_auantity;
                this.calculated_containers = calculated_containers;
                this.requested_containers = requested_containers;
                this.calculated_quantity = calculated_quantity;
                this.pipe_volume = pipe_volume;
            }
            public long id { get; set; }
            public string name { get; set; }
            public double volume { get; set; }
            public double agent_quantity { get; set; }
            public long calculated_containers { get; set; }
            public long requested_containers { get; set; }
            public double calculated_quantity { get; set; }
            public double pipe_volume { get; set; }
        }

        /// <summary>
        /// One screenshot picked for print; image holds the string stored in the screenshot table's
        /// image column, unchanged.
        /// </summary>
        public class ImagesPayload
        {
            public ImagesPayload(long id, string name, string image)
            {
                this.id = id;
                this.name = name;
                this.image = image;
            }
            public long id { get; set; }
            public string name { get; set; }
            public string image { get; set; }
        }

        /// <summary>
        /// The columns for the Vikingreports Volume reports
        /// </summary>
        public class RoomPayload
        {
            /// <summary>
            /// q is the room's quantity without its Zusatzmenge and totalQ the full quantity, both
            /// rounded by the caller; for example Q 120.456 with Zusatzmenge 20 gives q 100.46 and
            /// totalQ 120.46.
            /// </summary>
            public RoomPayload(string zone, string room, double length, double width, double height, double volume, double vg, double veff, double zusatzmenge, double concentration, double temp, double q, double totalQ)
            {
                this.ZoneName = zone;
                this.Room = room;
                this.Length = length;
                this.Width = width;
                this.Height = height;
                this.Volume = volume;
                this.Vg = vg;
                this.Veff = veff;
                this.Zusatzmenge = zusatzmenge;
                this.Konzentration = concentration;
                this.Umgebungstemp = temp;
                this.q = q;
                this.totQ = totalQ;
                Room = room;
            }
            public string ZoneName { get; set; }
            public string Room { get; set; }
            public double Length { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public double Volume { get; set; }
            public double Vg { get; set; }
            public double Veff { get; set; }
            public double Zusatzmenge { get; set; }
            public double Konzentration { get; set; }
            public double Umgebungstemp { get; set; }
            public double q { get; set; }
            public double totQ { get; set; }
        }

        /// <summary>
        /// The column for residual oxygen information
        /// </summary>
        public class ResidualOxygenPayload
        {
            /// <summary>
            /// MinAgent and MinO2 come from the tMinAgent and tMinO2 columns of the residual-oxygen
            /// table.
            /// </summary>
            public ResidualOxygenPayload(string name, double minAgent, double minO2)
            {
                this.Name = name;
                this.MinAgent = minAgent;
                this.MinO2 = minO2;
            }
            public string Name { get; set; }
            public double MinAgent { get; set; }
            public double MinO2 { get; set; }
        }

        /// <summary>
        /// The containter information
        /// </summary>
        public class Container
        {
            /// <summary>
            /// Temp is a field, so it is read once when the Container is built; every other member
            /// is a property that reads the tables again whenever it is accessed, which during
            /// create happens at serialization.
            /// </summary>
            public double Temp = table.plant.Umgebungstemperatur;
            public long FlaschenArtikelnummer => table.plant.FlaschenArtikelnummer;
            public double Volume => Math.Round(table.flask.Volumen, 0);
            /// <summary>
            /// The value is truncated, not rounded, by the int cast, so 42.8 becomes 42; the
            /// imperial value is used unless isMetric is set.
            /// </summary>
            public double Pressure => (int)(convertMetricImperialCAA.isMetric ? table.flask.Druck : table.flask.Druck_us);
            /// <summary>
            /// Rounds the fill quantity up to a whole number, so 12.1 becomes 13.
            /// </summary>
            public double FillQty => Math.Ceiling(table.containerCalculation.fillQtyCVT);
            public string Valve => table.flask.Ventil;
            public double FillRatio => !convertMetricImperialCAA.isMetric ? table.containerCalculation.fillRatioUS : table.containerCalculation.fillRatio;
            public long RequestedContainerQuantity => table.plant.FlaschenAnzahl;
            public double AgentQty => table.selneRix.TotalAgentQty;
            /// <summary>
            /// For MX1230 the required agent is the requested container count times the fill
            /// quantity per container, for example 4 × 52.3 = 209.2; otherwise it is the calculated
            /// agent total.
            /// </summary>
            public double TotalRequiredAgent => (table.systemConfig.isMX1230 ? table.plant.FlaschenAnzahl * table.containerCalculation.fillQtyCVT : table.selneRix.TotalCalculatedAgentQty);
        }

        /// <summary>
        /// Nozzle information
        /// </summary>
        public class Nozzles
        {
            /// <summary>
            /// All members are get-only and set in the constructor, so each instance is a snapshot
            /// of whichever nozzle row was current when it was built.
            /// </summary>
            public long NozzleNumber { get; }
            public long Node { get; }
            public string Bezeichnung { get; }
            public string PartNumber { get; }
            public string Diameter { get; }
            public double Pressure { get; }
            public string Room { get; }
            public double Discharge { get; }
            public double DischargeActual { get; }
            /// <summary>
            /// Reads table.nozzle's current row, so the caller must call setRow first or every
            /// instance would repeat the same nozzle.
            /// </summary>
            public Nozzles()
            {
                NozzleNumber = table.nozzle.DNr;
                Node = table.nozzle.RP_ein;
                Bezeichnung = table.nozzle.Bezeichnung;
                PartNumber = table.nozzle.PartNumber;
                // For VN nozzles the diameter is the adjusted orifice value as text; otherwise it
                // is the nominal width text.
                Diameter = SystemConfiguration.Nozzle.isVNNozzle ? table.nozzle.BlendeAdj.ToString() : table.nozzle.NennweiteText;
                Pressure = table.nozzle.p_vor;
                // Joins the room and the room part with a vertical bar, for example "3|1".
                Room = table.nozzle.Raum + "|" + table.nozzle.Raumteil;
                Discharge = table.nozzle.AustragQty;
                DischargeActual = table.nozzle.Austrag_LM;
            }
        }

        /// <summary>
        /// Pressure Relief
        /// </summary>
        public class PressureRelief
        {
            public string Room { get; }
            public double Volume { get; }
            public double OverPressure { get; }
            public double XX_pos { get; }
            public double Oeffnungszeit { get; }
            public double DischargeTime95 { get; }
            /// <summary>
            /// Snapshots table.vent's current row and passes volume, overpressure and XX_pos
            /// through the convertMetricImperialCAA helpers.
            /// </summary>
            public PressureRelief()
            {
                Room = table.vent.Raumname;
                Volume = convertMetricImperialCAA.M3toF3(table.vent.Vol_Raum);
                OverPressure = convertMetricImperialCAA.paToPsf(table.vent.dp_Raum_o);
                XX_pos = convertMetricImperialCAA.Cm2ToInch2(table.vent.XX_pos_val);
                // The opening time is reported only when isOXEOPR is set; otherwise it is zero.
                Oeffnungszeit = table.systemConfig.isOXEOPR ? table.vent.Oeffnungszeit : 0;
                DischargeTime95 = table.vent.DischargeTime95;
            }
        }

        /// <summary>
        /// Bill of materials
        /// </summary>
        public class BillOfMaterials
        {
            /// <summary>
            /// All three values are kept as text, as the product catalog and the manifold rules
            /// provide them.
            /// </summary>
            public BillOfMaterials(string q, string p, string d)
            {
                Quantity = q;
                PartNumber = p;
                Description = d;
            }
            public string Quantity { get; set; }
            public string PartNumber { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Pipe and Fittings
        /// </summary>
        public class PipeAndFittings
        {
            /// <summary>
            /// One pipe segment between two nodes; the diameter, length, pipe type and fitting are
            /// already formatted as text for display.
            /// </summary>
            public PipeAndFittings(long startNode, long endNode, string diameter, string length, string pipeType, string fitting)
            {
                StartNode = startNode;
                EndNode = endNode;
                Diameter = diameter;
                Length = length;
                PipeType = pipeType;
                Fitting = fitting;
            }

            public long StartNode{ get; set; }
            public long EndNode{ get; set; }

            public string Diameter { get; set; }
            public string Length { get; set; }
            public string PipeType { get; set; }
            public string Fitting { get; set; }
        }

        /// <summary>
        /// One total line: the summed length of all segments that share a pipe type and diameter.
        /// </summary>
        public class SystemPipe
        {
            public SystemPipe(string diameter, string length, string pipeType)
            {
                Diameter = diameter;
                Length = length;
                PipeType = pipeType;
            }

            public string Diameter { get; set; }
            public string Length { get; set; }
            public string PipeType { get; set; }
        }

        /// <summary>
        /// One total line: how many segments used a given fitting description.
        /// </summary>
        public class SystemFittings
        {
            public SystemFittings(long qty, string fitting)
            {
                Fitting = fitting;
                Quantity = qty;
            }
            public long Quantity { get; set; }
            public string Fitting { get; set; }
        }

        public class EmailOptions
        {
            /// <summary>
            /// PhoneNumber is a field read once when the object is built; the other members are
            /// properties read again at serialization.
            /// </summary>
            public string PhoneNumber = VikingEmail.Options.Phone;

            public string FirstName => VikingEmail.Options.FirstName;
            public string LastName => VikingEmail.Options.LastName;
            public string Email => VikingEmail.Options.Email;
            public string Company => VikingEmail.Options.Company;

            public string Branch =>  VikingEmailCLass.Branch;
        }

        /// <summary>
        /// Class that holds it all together
        /// </summary>
        public class Payload
        {
            /// <summary>
            /// Set from the isSelfOnly argument of create and sent with the payload.
            /// </summary>
            public bool selfOnly = false;
            /// <summary>
            /// Computed when serialized, so it reports the unit mode in effect at that moment.
            /// </summary>
            public string displayUnits => convertMetricImperialCAA.isMetric ? "metric" : "imperial";

            //System Information
            public Dictionary<string,string> project = new Dictionary<string,string>();     
            /// <summary>
            /// Each dictionary is serialized as a JSON object whose member names are its keys; long
            /// keys appear as their number text.
            /// </summary>
            public Dictionary<string,string> details = new Dictionary<string, string>();
            public Dictionary<string,string> version = new Dictionary<string, string>();
            public Dictionary<string, string> calculationmessages = new Dictionary<string, string>();

            //System design information
            public Dictionary<long, ZonePayload>                          zonePayload = new Dictionary<long, ZonePayload>();
            public Dictionary<long, ImagesPayload>              imagePayload = new Dictionary<long, ImagesPayload>();
            /// <summary>
            /// Keyed by room part, plus the key -1 for the total row that insert_Volume adds last.
            /// </summary>
            public Dictionary<long, RoomPayload>                              roomPayload = new Dictionary<long, RoomPayload>();
            public Dictionary<string, ResidualOxygenPayload>  residualOxygenPayload = new Dictionary<string, ResidualOxygenPayload>();
            public Dictionary<long, Container>                             container = new Dictionary<long, Container>();
            public Dictionary<long, Nozzles>                              nozzles = new Dictionary<long, Nozzles>();
            /// <summary>
            /// Keyed by room name, so each room can appear only once.
            /// </summary>
            public Dictionary<string, PressureRelief>                          pressureRelief = new Dictionary<string, PressureRelief>();
            public Dictionary<long, BillOfMaterials>                      bom = new Dictionary<long, BillOfMaterials>();
            public Dictionary<long, PipeAndFittings>                      systemPipeAndFittings= new Dictionary<long, PipeAndFittings>();
            public Dictionary<long, SystemPipe>                           systemPipe = new Dictionary<long, SystemPipe>();
            public Dictionary<long, SystemFittings>                       systemFittings = new Dictionary<long, SystemFittings>();
            public Dictionary<long, BillOfMaterials>                      manifoldPipeAndFittings = new Dictionary<long, BillOfMaterials>();
            public Dictionary<long, PipeAndFittings>                      selectorValvePipeAndFittings = new Dictionary<long, PipeAndFittings>();                        

            /// <summary>
            /// Holds a single entry under key 0, added by insert_EmailOptions.
            /// </summary>
            public Dictionary<long, EmailOptions>                         emailOptions = new Dictionary<long, EmailOptions>();          
        }//Classes and structures above this point

        #endregion

        /// <summary>
        /// Builds the payload, writes it to a .json file beside the project file and posts the same
        /// text to the mail service; on OK it confirms, on 422 it shows the server's messages, and
        /// for any other code it writes a fatal log entry with the raw response.
        /// </summary>
        public static void create(string prjFileName, bool isSelfOnly)
        {
            res.waitCursor();
            string status = "";
            // Unused stays the value when post does not set it; since it is neither OK nor 422,
            // that case ends in the log call.
            HttpStatusCode statusCode = HttpStatusCode.Unused;
            try
            {
                payload = new Payload();
                payload.selfOnly = isSelfOnly;
                // Records a tracking event that tells a self-only copy apart from a quote request.
                new Tracking(configCAA.TID, "D", isSelfOnly ? "emailself" : "emailquote", table.systemConfig.agentNameOBNENIA, prjFileName, ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric);

                // These two tables are reloaded first because the later insert steps read their
                // values.
                table.pipeFlow.read();
                table.systemValues.read();
                // The order below matters: the totals steps read the submittalPDF dictionaries
                // that insert_PipeAndFittings fills.
                insert_ProjectSpecifications();
                insert_EmailOptions();
                insert_SystemDetails();
                insert_version();
                insert_Calculation();
                insert_ZoneInfo();
                insert_Pictures();
                insert_Volume();
                insert_ResidualOxygen();
                insert_Container();
                insert_Nozzles();
                insert_PressureRelief();
                insert_BillOfMaterials();
                insert_PipeAndFittings();      
                insert_PipeTotals();
                insert_FittingTotals();
                insert_selectorValveAssembly_PipeAndFittings();
                insert_manifold_PipeAndFittings();
                // Properties on Container, EmailOptions and Payload are evaluated here, so they
                // read the table state left by the last insert step.
                String output = JsonConvert.SerializeObject(payload);
                // The file is written before the post, so it exists even when the request fails.
                File.WriteAllText(name(prjFileName), output);

                status = Network.post(configCommon.DigitalSolutionsCAAMail, output, out statusCode, true);
            }finally
            {
                // The cursor is restored even when a step throws; the exception still propagates,
                // and no message box or log entry follows it.
                res.normalCursor();
            }

            if (statusCode == HttpStatusCode.OK)
            {
                MsgBox.Show(res.Str("E-mail request processed."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (statusCode == HttpStatusCode.UnprocessableEntity)
            {
                // A 422 body is read as field names mapped to lists of messages; each message goes
                // on its own line.
                var dict = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(status);

                if (dict.Count > 0)
                {
                    string errorMessages = "";

                    foreach (string key in dict.Keys)
                    {
                        List<string> mList = dict[key];

                        foreach (string value in mList)
                        {
                            // Removes the "options.0. " prefix from each message before display.
                            errorMessages += value.Replace("options.0. ", "") + Environment.NewLine;
                        }
                    }
                    MsgBox.Show(errorMessages, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // A 422 with no entries returns without any message.
                return;
            }
            log.fatal(log.eApp.unknown, string.Format(res.Str("Unexpected response from server: {0}"), status));
        }

        /// <summary>
        /// Swaps the project file's extension for .json while keeping its full path, for example
        /// C:\p\job.prj becomes C:\p\job.json; a name with no extension just gets .json added.
        /// </summary>
        public static string name(String prjFileName)
        {
            String fullName = new FileInfo(prjFileName).FullName;
            String ext = new FileInfo(prjFileName).Extension;

            return fullName.Substring(0, fullName.Length - ext.Length) + ".json";
        }

        private static void insert_ProjectSpecifications()
        {
            // Dictionary.Add throws on a repeated key, so the eight label strings must all differ.
            payload.project.Add(table.project.strKunde, table.project.Kunde);
            payload.project.Add(table.project.strProjektname, table.project.Projektname);
            payload.project.Add(table.project.strDatum, table.project.Datum);
            payload.project.Add(table.project.strGebaeude, table.project.Gebaeude);
            payload.project.Add(table.project.strBenutzer, table.project.Benutzer);
            payload.project.Add(table.project.strProjektnr, table.project.Projektnr);
            payload.project.Add(table.project.strLoeschbereich, table.project.Loeschbereich);
            payload.project.Add(table.project.strInfo_prj, table.project.Info_prj);
        }

        private static void insert_EmailOptions()
        {
            // The EmailOptions instance reads the current mail options when serialized.
            payload.emailOptions.Add(0, new EmailOptions());
        }

        private static void insert_SystemDetails()
        {
            payload.details.Add(table.project.strAgent, table.systemConfig.valAgent);
            // The pressure is always the US value, and the psi unit text is part of the format
            // string.
            payload.details.Add(res.Str("Pressure"), table.plant.Flaschendruck_us.ToString("#### " + convertMetricImperialCAA.strPsi));
            // The percent format multiplies by 100, so Konzentration 42.5 is divided down to 0.425
            // and shown as "42.5%".
            payload.details.Add(res.Str("Design concentration"), (table.qty.Konzentration / 100).ToString("##.##%"));
            payload.details.Add(table.plant.HoeheNNStr, table.plant.HoeheNN.ToString() + " " + convertMetricImperialCAA.strFeet);
            payload.details.Add(table.project.strRichtlinie, table.project.valRichtlinie);
            payload.details.Add(table.project.strApproval, table.project.valApproval);
            payload.details.Add(table.plant.ScheduleHDStr, table.plant.ScheduleHD + "/" + table.plant.ScheduleD);
        }

        private static void insert_version()
        {
            // The build and product text is fixed; only the trailing assembly version comes from
            // the running program.
            payload.version.Add("version", "MXDM Build 1.7.5.4628 Oxeo V1.1, Oxeo CF V2.2, MX1230 V2.0, MX200 V1.2     vInert Version:" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }

        private static void insert_Calculation()
        {
            // The error list is read before the state check, but its rows are copied only when the
            // calculation ended with errors or warnings.
            DataTable dt = table.errorList.read2();

            string status = designManager.getCalcStateText;            
            payload.calculationmessages.Add("state", status);

            if (designManager.calcState == eCalcStatus.errors || designManager.calcState == eCalcStatus.warnings)
            {
                foreach (DataRow r in dt.Rows)
                {
                    // Column 0 becomes the key and column 1 the text; a repeated column-0 value,
                    // or one equal to "state", makes Add throw.
                    payload.calculationmessages.Add(r[0].ToString(), r[1].ToString());
                }
            }
        }

        private static void insert_ZoneInfo()
        {
            // Single-zone designs leave zonePayload empty.
            if(table.selneRix.isMultiZone ==false)
            {
                return;
            }
            insert_zones();
        }

        private static void insert_zones()
        {
            foreach(DataRow r in table.selneRix.dtZone.Rows)
            {
                // The casts unbox, so id and container counts must be stored as Int64 and the
                // other numbers as double; pipe_volume is computed per zone by
                // table.pipe.totalVolume.
                payload.zonePayload.Add((long)r["id"], new ZonePayload((long)r["id"], (string)r["name"], (double)r["volume"], (double)r["agent_quantity"], (long)r["calculated_containers"], (long)r["requested_containers"], (double)r["calculated_quantity"], table.pipe.totalVolume((long)r["id"])));
            }
        }

        private static void insert_Pictures()
        {
            // Reloads the screenshot table; a null or empty table leaves imagePayload empty.
            table.vikingScreenshots.read();

            if (table.vikingScreenshots.dt == null || table.vikingScreenshots.dt.Rows.Count == 0)
            {
                return;
            }
            
            foreach (DataRow r in table.vikingScreenshots.dt.Rows)
            {
                // Only rows whose selected_for_print flag is nonzero are sent.
                if ((long)r["selected_for_print"]!=0)
                {
                    payload.imagePayload.Add((long)r["id"], new ImagesPayload((long)r["id"], (string)r["name"], (string)r["image"]));  
                }
            }
        }

        private static void insert_Volume()
        {
            using (new reportsNamespace.Html.Table(new StringBuilder(), "Volume"))
            {
                // The sums count every room, including rooms whose Q is not above zero and so get
                // no row of their own.
                double agentSum = 0, nettoVolumeSum = 0, additionalSum = 0, volumeRoomSum = 0, QAllRooms = 0;
                double Q;

                table.room.read();

                foreach (DataRow dr in table.room.dt.Rows)
                {
                    // setRow makes the table.room properties below refer to this row.
                    table.room.setRow(dr);
                    // Quantity without the Zusatzmenge; for example Q 120 and Zusatzmenge 20 give
                    // 100, which is added to QAllRooms.
                    double NettoVolumeRoom = table.room.Q - table.room.Zusatzmenge;
                    Q = table.room.Q;
                    volumeRoomSum += table.room.Vol;
                    nettoVolumeSum += table.room.Vg;
                    QAllRooms += NettoVolumeRoom;
                    agentSum += table.room.Zusatzmenge;
                    string s = table.room.Raum + " | " + table.room.Bezeichnung;

                    if (Q > 0)
                    {
                        // Keyed by the Raumteil column, so room parts must be distinct.
                        payload.roomPayload.Add((long)dr["Raumteil"], new RoomPayload(table.room.ZoneName, s, table.room.Laenge, table.room.Breite, table.room.Hoehe, table.room.Vol, table.room.Vg, table.room.Veff, table.room.Zusatzmenge, table.room.Konzentration, table.qty.Umgebungstemp, Math.Round(NettoVolumeRoom, 2), Math.Round(Q, 2)));
                    }

                }

                // Total row under key -1: its Veff is total volume minus total Vg, and its total Q
                // comes from table.room.TotalAgentQty rather than from this loop's sums.
                payload.roomPayload.Add(-1, new RoomPayload("All", "Total", 0, 0, 0, volumeRoomSum, nettoVolumeSum, volumeRoomSum - nettoVolumeSum, agentSum, 0, 0, Math.Round(QAllRooms,2), Math.Round(table.room.TotalAgentQty, 2)));
            }
        }

        private static void insert_ResidualOxygen()
        {
            // Keyed by the name column; a repeated name makes Add throw.
            foreach (DataRow r in table.room.dtResidualOxygen.Rows)
            {
                table.vent.setRow(r);
                payload.residualOxygenPayload.Add((string)r["name"], new ResidualOxygenPayload((string)r["name"], (double)r["tMinAgent"], (double)r["tMinO2"]));
            }
        }

        private static void insert_Container()
        {
            // A single entry under key 0; its properties read the tables when serialized.
            payload.container.Add(0,new Container());
        }
        private static void insert_Nozzles()
        {
            // Uses the nozzle rows already loaded in table.nozzle; this step does not read them
            // again.
            if (table.nozzle.dt.Rows.Count == 0)
            { 
                return; 
            }

            long i = 0;

            foreach (DataRow r in table.nozzle.dt.Rows)
            {
                table.nozzle.setRow(r);

                // Keys run 0, 1, 2 in row order; setRow above is what makes each Nozzles snapshot
                // differ.
                payload.nozzles.Add(i, new Nozzles());
                i = i + 1;
            }
        }
        private static void insert_PressureRelief()
        {
            // Loads the vent rows room by room; Add throws on a repeated key, so the step finishes
            // only when each room has at most one vent row.
            foreach(string s in table.room.allRooms())
            {
                table.vent.read(s);
                foreach (DataRow r in table.vent.dt.Rows)
                {
                    table.vent.setRow(r);
                    payload.pressureRelief.Add(s, new PressureRelief());
                }
            }
        }

        /// <summary>
        /// Create the Bill of material content
        /// </summary>
        private static void insert_BillOfMaterials()
        {
            // Builds the catalog for "1230" when isMX1230 is set, otherwise for "OXEO", and then
            // lets it compute its bill of materials.
            ProductCatalog.init(table.systemConfig.isMX1230 ? "1230" : "OXEO");
            ProductCatalog.productCatalog.createBillOfMaterial();

            long i = 0;
            foreach (ProductCatalog.billOfMaterial b in ProductCatalog.productCatalog.bom)
            {
               // Keys are 0, 1, 2 in catalog order; quantities stay as text.
               payload.bom.Add(i++, new BillOfMaterials(b.qty, b.partNumber, b.description));
            }
        }

        /// <summary>
        /// Create the pipe and fitting content
        /// </summary>
        private static void insert_PipeAndFittings()
        {           
            // Both dictionaries are replaced before the early return, so the totals steps see
            // empty sets when there are no pipes.
            submittalPDF.dSystemFittings = new Dictionary<string, submittalPDF.Fitting>();
            submittalPDF.dSystemPipes = new Dictionary<string, double>();

            if (table.pipe.hasPipes() == false)
            {
                return;
            }

            // Single-zone designs take pipe and manifold parts; multi-zone designs replace the
            // whole filter with rows that touch any network node at either end.
            string where = "where systemPart=" + (int)PipeData.eSystemPart.Pipe;

            if (table.selneRix.isMultiZone)
            {
                string nodes = table.selneRix.getAllNetworkNodesNodes(false);
                where = "where RP_aus in (" + nodes + ") or RP_ein in (" + nodes + ") ";
            }
            else
            {
                where = where + " or systemPart=  " + (int)PipeData.eSystemPart.Manifold;
            }

            long j = 0;

            foreach (DataRow r in table.pipe.readAll(where).Rows)
            {
                string fitting;
                PipeData.eComponent ec;
                string description;

                // getFitting gives the fitting text, the component kind and a description; rows
                // with an empty description are skipped entirely.
                PipeData.getFitting(r, out fitting, out ec, out description);

                if(description == "")
                {
                    continue;
                }

                // nPressure is stored as a double and truncated to long before the pipe type
                // lookup.
                String PipeType = PipeConfiguration.getPipeTypeBOM((long)(double)r["nPressure"], (string)r["Quality"]);
                string length = convertMetricImperialCAA.MtoF((double)r["Laenge"], true, false).ToString();
                String diameter = PipeData.getPipeDiameter((long)r["Nennweite"]);

                payload.systemPipeAndFittings.Add(j++, new PipeAndFittings((long)r["RP_ein"], (long)r["RP_aus"], diameter, length, PipeType, fitting));

                // Pipe type and diameter joined by a tab form the total key; insert_PipeTotals
                // splits on that tab, so neither part may contain one.
                string pKey = PipeType + "\t" + diameter;

                if (submittalPDF.dSystemPipes.ContainsKey(pKey))
                {
                    // Converted lengths of matching segments are summed, for example 3 and 2
                    // become 5.
                    submittalPDF.dSystemPipes[pKey] = submittalPDF.dSystemPipes[pKey] + convertMetricImperialCAA.MtoF((double)r["Laenge"], true, false); ;
                }
                else
                {
                    submittalPDF.dSystemPipes[pKey] = convertMetricImperialCAA.MtoF((double)r["Laenge"], true, false); ;

                }

                if (description != "")
                {
                    // A description seen before goes through the count branch; a new one gets a
                    // Fitting built from its description and fitting text.
                    if (submittalPDF.dSystemFittings.ContainsKey(description))
                    {
                        submittalPDF.Fitting f = submittalPDF.dSystemFittings[description];
                        int i = f.count;
                        
                        f.count = i+1;
                    }
                    else
                    {
                        submittalPDF.dSystemFittings[description] = new submittalPDF.Fitting(description,fitting);
                    }
                }
            }
        }

        private static void insert_PipeTotals()
        {
            // Empty when there were no pipes or every row was skipped.
            if(submittalPDF.dSystemPipes.Keys.Count == 0)
            {
                return;
            }

            long j = 0;

            foreach (string s in submittalPDF.dSystemPipes.Keys)
            {
                // Splits the key back into pipe type and size; the values go to SystemPipe in the
                // order size, length, type.
                string[] vk = s.Split('\t');
                string pipe = vk[0];
                string size = vk[1];

                // Lengths are formatted with two decimals, so 5 becomes "5.00".
                payload.systemPipe.Add(j++, new SystemPipe(size, submittalPDF.dSystemPipes[s].ToString("N2"), pipe));              
            }
        }

        private static void insert_FittingTotals()
        {
            if (submittalPDF.dSystemFittings.Keys.Count == 0)
            {
                return;
            }
            
            long j = 0;

            foreach (string s in submittalPDF.dSystemFittings.Keys)
            {
                // Each fitting description becomes one total line with its count; keys start at 0.
                payload.systemFittings.Add(j++, new SystemFittings(submittalPDF.dSystemFittings[s].count, submittalPDF.dSystemFittings[s].description));
            }
        }

        private static void insert_manifold_PipeAndFittings()
        {
            long i = 0;

            // Each item from ManifoldBomRules.build becomes a BillOfMaterials row, keyed from 0 in
            // the order returned.
            foreach (var s in ManifoldBomRules.build())
            {
                payload.manifoldPipeAndFittings.Add(i++, new BillOfMaterials(s.Qty, s.PartNumber, s.Description));
            }
        }

        private static void insert_selectorValveAssembly_PipeAndFittings()
        {
            // Only multi-zone designs have a selector valve assembly.
            if (!table.selneRix.isMultiZone)
            {
                return;
            }

            string selectorValveNodes = table.selneRix.getAllNetworkNodesNodes(true);

            // A result of a lone comma is taken as no nodes, and the step adds nothing.
            if (selectorValveNodes == ",")
            {
                return;
            }

            long key = 0;

            // Takes the rows whose two end nodes are both outside the node list, the opposite of
            // the multi-zone filter used by insert_PipeAndFittings.
            string where = "where RP_aus not in (" + selectorValveNodes + ") and RP_ein not in (" + selectorValveNodes + ");";
            
            foreach (DataRow r in table.pipe.readAll(where).Rows)
            {
                string fitting;
                PipeData.eComponent ec;
                string description;

                PipeData.getFitting(r, out fitting, out ec, out description);

                // Here rows are skipped when the fitting text is empty; these rows are not added
                // to the submittalPDF totals.
                if (fitting == "")
                {
                    continue;
                }

                String PipeType = PipeConfiguration.getPipeTypeBOM((long)(double)r["nPressure"], (string)r["Quality"]);
                string length = convertMetricImperialCAA.MtoF((double)r["Laenge"], true, false).ToString();
                String diameter = PipeData.getPipeDiameter((long)r["Nennweite"]);

                payload.selectorValvePipeAndFittings.Add(key++, new PipeAndFittings((long)r["RP_ein"], (long)r["RP_aus"], diameter, length, PipeType, fitting));
            }
        }
    }
}
