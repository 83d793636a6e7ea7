using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using BelsaVia;
using ConvertMetricImperialCAA;
using ZenbeRel;

namespace xDesignManagerData
{
    /// <summary>
    /// The rooms (Raeume) and their spaces (Raumteile) of the project, with one pressure relief row
    /// (Druckausgleich) per room. The database holds metric values (m, m³, kg); dt holds them in
    /// display units for the grids, so the properties read it as it is. Every change recalculates
    /// the agent quantity of the space, the zones and the totals, and raises volumeChangedEvent.
    /// </summary>
    public class RoomData
    {
        public delegate void volumeChangedDelegate(long containerPartNumber = 0, long containerQty = 0);
        public static event volumeChangedDelegate volumeChangedEvent;
        public delegate void roomViewChangedDelegate();
        public event roomViewChangedDelegate roomViewChangedEvent;

        /// <summary>
        /// One row per space: Raumteil, Zone, Raum, Bezeichnung, Laenge, Breite, Hoehe, Vol, Vg,
        /// Veff, Zusatzmenge, Konzentration, Q, qsp, zone_id.
        /// </summary>
        public DataTable dt { get; private set; }
        /// <summary>
        /// dt as the room grid shows it: without empty spaces when the user hides them.
        /// </summary>
        public DataView dv { get; private set; }
        public DataTable dtResidualOxygen { get; private set; }
        public DataTable dtNozzle { get; private set; }

        private DataRow row = null;

        public RoomData()
        {
            table.qty.volumeAgentRetotalEvent += reTotal;
            table.systemConfig.volumeAgentRetotalEvent += reTotal;
        }

        public void setRow(DataRow r) => row = r;

        public void setRow(int index) => row = dt.Rows[index];

        #region strings
        public string strRaum => res.Str("Room Name");
        public string strBezeichnung => res.Str("Room Space");
        public string strRaumteil => res.Str("Room Space");
        public string strLaenge => res.Str("Length");
        public string strBreite => res.Str("Width");
        public string strHoehe => res.Str("Height");
        public string strVol => res.Str("Volume");
        public string strVg => res.Str("Reduction");
        public string strVeff => res.Str("Total Volume");
        public string strQ => res.Str("Required Quantity");
        public string strZusatzmenge => res.Str("Extra");
        public string TotalAgentQtyStr => res.Str("Total Agent Quantity");
        public string TotalVolumeStr => res.Str("Total Volume");
        public string TotalQSpecAgentStr => res.Str("Total Specific Agent Quantity");
        public string strAgentConcentrationMin => strTemp("Agent Concentration", table.qty.Umgebungstemp);
        public string strResidualOxygenMin => strTemp("Residual Oxygen", table.qty.Umgebungstemp);
        public string strAgentConcentrationNorm => strTemp("Agent Concentration", table.plant.normalTemp);
        public string strResidualOxygenNorm => strTemp("Residual Oxygen", table.plant.normalTemp);
        public string strAgentConcentrationMax => strTemp("Agent Concentration", convertMetricImperialCAA.CtoF(table.vent.getMaxTempNoConvert()));
        public string strResidualOxygenMax => strTemp("Residual Oxygen", convertMetricImperialCAA.CtoF(table.vent.getMaxTempNoConvert()));

        private static string strTemp(string key, double temperature) =>
            res.Str(key) + Environment.NewLine + " [Vol-%] " + temperature.ToString() + " " + convertMetricImperialCAA.strDegrees;
        #endregion

        #region current space, in display units
        public string Raum => (string)row["Raum"];
        public string Bezeichnung => (string)row["Bezeichnung"];
        public double Laenge => (double)row["Laenge"];
        public double Breite => (double)row["Breite"];
        public double Hoehe => (double)row["Hoehe"];
        public double Vol => (double)row["Vol"];
        public double Vg => (double)row["Vg"];
        public double Veff => (double)row["Veff"];
        public double Q => (double)row["Q"];
        public double Zusatzmenge => (double)row["Zusatzmenge"];

        /// <summary>
        /// The design concentration of the current space's room; setting it recalculates the room.
        /// </summary>
        public double Konzentration
        {
            get => (double)row["Konzentration"];
            set
            {
                execute("update Raeume set Konzentration=:k where Raum=:raum", ("k", value), ("raum", Raum));
                reTotal();
            }
        }
        #endregion

        #region totals: the zone with the largest agent quantity
        public double TotalVolume => table.selneRix.TotalVolume;
        public double TotalAgentQty => table.selneRix.TotalAgentQty;
        public double TotalQSpec => table.selneRix.TotalQSpec;
        #endregion

        /// <summary>
        /// Reads the spaces; raiseEvent tells the grids to show them again.
        /// </summary>
        public void read(bool raiseEvent = true)
        {
            dt = query("select Raumteile.Raumteil, selneRix.name as Zone, Raumteile.Raum, Bezeichnung, Laenge, Breite, Hoehe, Vol, Vg, Vol-Vg as Veff," +
                " Zusatzmenge, Raeume.Konzentration as Konzentration, Q, Raumteile.qsp as qsp, Raeume.zone_id as zone_id" +
                " from Raumteile join Raeume on Raeume.Raum=Raumteile.Raum left join selneRix on selneRix.id=Raeume.zone_id order by Raumteile.Raumteil");
            foreach (DataColumn c in dt.Columns)
                c.ReadOnly = false;
            foreach (DataRow r in dt.Rows)
            {
                r["Laenge"] = convertMetricImperialCAA.MtoF((double)r["Laenge"]);
                r["Breite"] = convertMetricImperialCAA.MtoF((double)r["Breite"]);
                r["Hoehe"] = convertMetricImperialCAA.MtoF((double)r["Hoehe"]);
                r["Vol"] = convertMetricImperialCAA.M3toF3((double)r["Vol"]);
                r["Vg"] = convertMetricImperialCAA.M3toF3((double)r["Vg"]);
                r["Veff"] = convertMetricImperialCAA.M3toF3((double)r["Veff"]);
                r["Zusatzmenge"] = convertMetricImperialCAA.KgToLb((double)r["Zusatzmenge"]);
                r["Q"] = convertMetricImperialCAA.KgToLb((double)r["Q"]);
                r["qsp"] = convertMetricImperialCAA.KgToLb((double)r["qsp"]);
            }
            dv = new DataView(dt);
            if (table.config != null && table.config.hideEmptySpaces == 1)
                dv.RowFilter = "Vol > 0";
            row = dt.Rows.Count > 0 ? dt.Rows[dt.Rows.Count - 1] : null;
            if (raiseEvent)
                roomViewChangedEvent?.Invoke();
        }

        #region create, rename, delete
        /// <summary>
        /// Adds a space, and its room when the room is new (with the design concentration of
        /// table.qty and a pressure relief row). Lengths in m, reduction in m³, extra in kg.
        /// zoneId -1 puts a new room in a new zone (the one zone of an MX1230 system), -2 in the
        /// single zone. update false leaves the recalculation to the caller.
        /// </summary>
        public void createRoom(string raum, string bezeichnung, double laenge, double breite, double hoehe, double zusatzmenge, long zoneId, bool update, double vg)
        {
            if (!allRooms().Contains(raum))
            {
                if (zoneId == -1)
                    zoneId = table.selneRix.nextZoneId();
                else if (zoneId == -2)
                    zoneId = table.selneRix.createSingleZone();
                // A zone that has no room yet is named after its first room.
                execute("update selneRix set name=:name where id=:id and not exists (select 1 from Raeume where zone_id=:id)", ("name", raum), ("id", zoneId));
                execute("insert into Raeume (Raum, Volumen, Konzentration, zone_id, Oberflaeche, MethodType) values (:raum, 0, :k, :zone, 0, 0)",
                    ("raum", raum), ("k", table.qty.Konzentration), ("zone", zoneId));
                execute("insert into Druckausgleich (Projekt_Id, Raumname, Richtlinie, dp_Raum_o, dp_Raum_u, MP_LM, Vol_Raum, konzentration, luftfeuchte, leckageflaeche," +
                    " XX_pos, XX_neg, MaxTemp, lwg, Oeffnungszeit, DischargeTime95, hoehe, AutoOeffnung)" +
                    " values (:p, :raum, :r, :o, :u, 0, 0, :k, 50, 0, 0, 0, :maxTemp, 100, 0, 0, 0, 1)",
                    ("p", table.project.Id), ("raum", raum), ("r", table.systemConfig.isOXEO ? 12 : 3), ("k", table.qty.Konzentration),
                    ("o", VentData.dOverUnder.TryGetValue(table.systemConfig.currentAgentInfo.Agent, out var ou) ? ou.defOverM : 0),
                    ("u", ou?.defUnderM ?? 0), ("maxTemp", table.vent.getMaxTempNoConvert()));
            }
            execute("insert into Raumteile (Raum, Bezeichnung, Laenge, Breite, Hoehe, Vol, Vg, Zusatzmenge, Q, qsp) values (:raum, :bez, :l, :b, :h, :vol, :vg, :z, 0, 0)",
                ("raum", raum), ("bez", bezeichnung), ("l", laenge), ("b", breite), ("h", hoehe), ("vol", laenge * breite * hoehe), ("vg", vg), ("z", zusatzmenge));
            if (update)
                changed();
        }

        /// <summary>
        /// The first room of a project, "Room 1" with its space "Main", for the user to size.
        /// </summary>
        public void createFirstRoom()
        {
            createRoom(nextRoomName(), "Main", 0, 0, 0, 0, -1, true, 0);
        }

        /// <summary>
        /// A new room, the next free "Room n", with the sizes of the current space; it becomes the
        /// current space.
        /// </summary>
        public void duplicateCurrentRoom()
        {
            DataRow r = stored(Raum, Bezeichnung);
            string raum = nextRoomName();
            createRoom(raum, "Main", (double)r["Laenge"], (double)r["Breite"], (double)r["Hoehe"], (double)r["Zusatzmenge"], -1, true, (double)r["Vg"]);
            row = dt.AsEnumerable().First(x => (string)x["Raum"] == raum);
        }

        /// <summary>
        /// Replaces every room with the rooms picked in Revit, each with one space "Main" (sizes in m).
        /// </summary>
        public void createRooms(Dictionary<string, RoomValues> rooms)
        {
            execute("delete from Raumteile; delete from Raeume; delete from Druckausgleich");
            foreach (KeyValuePair<string, RoomValues> room in rooms)
                createRoom(room.Key, "Main", room.Value.Length, room.Value.Width, room.Value.Height, 0, -1, false, 0);
            changed();
        }

        /// <summary>
        /// Deletes the space; a room left without spaces goes with its pressure relief row.
        /// </summary>
        public void deleteRoom(string raum, string bezeichnung)
        {
            execute("delete from Raumteile where Raum=:raum and Bezeichnung=:bez", ("raum", raum), ("bez", bezeichnung));
            execute("delete from Druckausgleich where Raumname=:raum and not exists (select 1 from Raumteile where Raum=:raum);" +
                "delete from Raeume where Raum=:raum and not exists (select 1 from Raumteile where Raum=:raum)", ("raum", raum));
            changed();
        }

        /// <summary>
        /// Renames the room of the space everywhere it is named; refused when the name is taken.
        /// </summary>
        public void renameRoom(string raum, string bezeichnung, string newName)
        {
            if (newName == raum)
                return;
            if (string.IsNullOrWhiteSpace(newName) || allRooms().Contains(newName))
            {
                MessageEvent.Send(string.Format(res.Str("The room {0} exists already."), newName));
                read();
                return;
            }
            execute("update Raumteile set Raum=:new where Raum=:raum; update Raeume set Raum=:new where Raum=:raum;" +
                "update Druckausgleich set Raumname=:new where Raumname=:raum; update Duesen set Raum=:new where Raum=:raum",
                ("new", newName), ("raum", raum));
            changed();
        }

        /// <summary>
        /// Renames the space, and the space its nozzles are in; refused when the room has a space
        /// of that name.
        /// </summary>
        public void renameRoomSpace(string raum, string bezeichnung, string newSpace)
        {
            if (newSpace == bezeichnung)
                return;
            if (string.IsNullOrWhiteSpace(newSpace) || stored(raum, newSpace) != null)
            {
                MessageEvent.Send(string.Format(res.Str("The room space {0} exists already."), newSpace));
                read();
                return;
            }
            execute("update Raumteile set Bezeichnung=:new where Raum=:raum and Bezeichnung=:bez; update Duesen set Raumteil=:new where Raum=:raum and Raumteil=:bez",
                ("new", newSpace), ("raum", raum), ("bez", bezeichnung));
            changed();
        }

        /// <summary>
        /// Takes a value the user typed in the room grid, in display units, for the current space.
        /// </summary>
        public void setFieldValue(string property, string newValue)
        {
            if (property == "Raum")
            {
                renameRoom(Raum, Bezeichnung, newValue);
                return;
            }
            if (property == "Bezeichnung")
            {
                renameRoomSpace(Raum, Bezeichnung, newValue);
                return;
            }
            if (property == "Zone")
            {
                execute("update Raeume set zone_id=(select id from selneRix where name=:zone) where Raum=:raum and exists (select 1 from selneRix where name=:zone)",
                    ("zone", newValue), ("raum", Raum));
                changed();
                return;
            }
            if (!double.TryParse(newValue, out double value) || value < 0)
            {
                MessageEvent.Send(string.Format(res.Str("{0} could not be parsed?"), newValue));
                read();
                return;
            }
            double metric;
            switch (property)
            {
                case "Laenge":
                case "Breite":
                case "Hoehe":
                    metric = convertMetricImperialCAA.FtoM(value);
                    break;
                case "Vg":
                    metric = convertMetricImperialCAA.F3toM3(value);
                    break;
                case "Zusatzmenge":
                    metric = convertMetricImperialCAA.LbToKg(value);
                    break;
                default:
                    return;
            }
            execute("update Raumteile set " + property + "=:v where Raum=:raum and Bezeichnung=:bez; update Raumteile set Vol=Laenge*Breite*Hoehe where Raum=:raum and Bezeichnung=:bez",
                ("v", metric), ("raum", Raum), ("bez", Bezeichnung));
            changed();
        }
        #endregion

        #region agent quantity
        /// <summary>
        /// Recalculates the agent quantity of every space from its effective volume, its room's
        /// concentration, the design quantity factor and its extra agent, then the zones.
        /// </summary>
        public void reTotal()
        {
            DataTable spaces = query("select Raumteile.Raumteil, Vol-Vg as Veff, Zusatzmenge, Raeume.Konzentration as Konzentration from Raumteile join Raeume on Raeume.Raum=Raumteile.Raum");
            foreach (DataRow r in spaces.Rows)
            {
                double agent = convertMetricImperialCAA.LbToKg(Calculations.calculation.volume.calculate((double)r["Veff"], (double)r["Konzentration"]));
                execute("update Raumteile set Q=:q where Raumteil=:id",
                    ("q", agent * table.plant.FaktorMengenauslegung + (double)r["Zusatzmenge"]), ("id", r["Raumteil"]));
            }
            execute("update Raeume set Volumen=(select sum(Vol-Vg) from Raumteile where Raumteile.Raum=Raeume.Raum)");
            table.vent.updateVentVolume();
            table.vent.updateVentConcentration();
            table.selneRix.reCalc();
            table.qty.updateRoomTempConcentrationAgentQty();
            read(false);
            roomViewChangedEvent?.Invoke();
            volumeChangedEvent?.Invoke(table.plant.FlaschenArtikelnummer, table.plant.FlaschenAnzahl);
        }

        /// <summary>
        /// A new design concentration: rooms designed for another one take it, and are recalculated.
        /// </summary>
        public void CheckForConcentrationChange(double konzentration)
        {
            if ((long)query("select count() from Raeume where Konzentration<>:k", ("k", konzentration)).Rows[0][0] == 0)
                return;
            execute("update Raeume set Konzentration=:k", ("k", konzentration));
            reTotal();
        }

        private void changed()
        {
            reTotal();
            Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
        }
        #endregion

        #region lists
        public List<string> allRooms() =>
            query("select Raum from Raeume order by id").AsEnumerable().Select(r => (string)r["Raum"]).ToList();

        /// <summary>
        /// The spaces as "room|space"; withVolume leaves out the spaces that have none.
        /// </summary>
        public List<string> allRoomsParts(bool withVolume) =>
            query("select Raum||'|'||Bezeichnung as part from Raumteile" + (withVolume ? " where Vol>0" : "") + " order by Raumteil")
                .AsEnumerable().Select(r => (string)r["part"]).ToList();

        /// <summary>
        /// The spaces of the rooms in the zone, as "room|space"; every space when the nozzle is in
        /// no zone (a negative id).
        /// </summary>
        public List<string> allRoomPartsForZone(long zoneId) =>
            query("select Raumteile.Raum||'|'||Bezeichnung as part from Raumteile join Raeume on Raeume.Raum=Raumteile.Raum where :zone<0 or Raeume.zone_id=:zone order by Raumteil",
                ("zone", zoneId)).AsEnumerable().Select(r => (string)r["part"]).ToList();

        /// <summary>
        /// The agent quantity of each space with volume (kg), keyed "room|space": qsp, or Q.
        /// </summary>
        public Dictionary<string, double> allSpacesAgentQty(bool qsp = true) =>
            query("select Raum||'|'||Bezeichnung as part, " + (qsp ? "qsp" : "Q") + " as q from Raumteile where Vol>0")
                .AsEnumerable().ToDictionary(r => (string)r["part"], r => r["q"] as double? ?? 0.0);

        /// <summary>
        /// The "Main" space of each room, keyed by room name (sizes in m).
        /// </summary>
        public Dictionary<string, RoomValues> getMainRoomValues() =>
            query("select Raum, Laenge, Breite, Hoehe from Raumteile where Bezeichnung='Main'").AsEnumerable()
                .ToDictionary(r => (string)r["Raum"], r => new RoomValues((double)r["Laenge"], (double)r["Breite"], (double)r["Hoehe"]));

        /// <summary>
        /// The specific agent quantity of the room's spaces (kg).
        /// </summary>
        internal double getQsp(string name) =>
            (double)query("select coalesce(sum(qsp),0.0) from Raumteile where Raum=:raum", ("raum", name)).Rows[0][0];

        /// <summary>
        /// The specific agent quantity of the zone (kg).
        /// </summary>
        internal double getQsp(long zoneId) =>
            (double)query("select coalesce(sum(qsp),0.0) from selneRix where id=:id", ("id", zoneId)).Rows[0][0];
        #endregion

        #region zones, residual oxygen, nozzle estimate
        /// <summary>
        /// Puts every room that is in no zone into the single zone.
        /// </summary>
        public void checkZone()
        {
            if ((long)query("select count() from Raeume where zone_id is null or zone_id not in (select id from selneRix)").Rows[0][0] == 0)
                return;
            execute("update Raeume set zone_id=:zone where zone_id is null or zone_id not in (select id from selneRix)", ("zone", table.selneRix.createSingleZone()));
        }

        /// <summary>
        /// The agent concentration and residual oxygen of every room at the room, normal and
        /// maximum temperatures; the grid shows the columns from the room name on.
        /// </summary>
        public void allRoomsResidualOxygen()
        {
            dtResidualOxygen = query("select id, Volumen, zone_id, Raum as name, 0.0 as tMinAgent, 0.0 as tMinO2, 0.0 as tNormAgent, 0.0 as tNormO2," +
                " 0.0 as tMaxAgent, 0.0 as tMaxO2 from Raeume order by id");
            foreach (DataColumn c in dtResidualOxygen.Columns)
                c.ReadOnly = false;
            Calculations.ResidualConcentration.updateRoomDataTableResidualConcentration();
        }

        /// <summary>
        /// Estimates the nozzles of each space with volume: enough for the coverage of the current
        /// nozzle over the floor area and up the height, sharing the space's agent quantity.
        /// </summary>
        public void readDTnozzle()
        {
            dtNozzle = query("select Raum, Bezeichnung, Laenge, Breite, Hoehe, Q from Raumteile where Vol>0 order by Raumteil");
            dtNozzle.Columns.Add("nozzleByArea", typeof(long));
            dtNozzle.Columns.Add("nozzlesNeeded", typeof(long));
            dtNozzle.Columns.Add("amountPerNozzle", typeof(double));
            dtNozzle.Columns.Add("spaceQty", typeof(double));
            foreach (DataColumn c in dtNozzle.Columns)
                c.ReadOnly = false;
            SystemConfiguration.Nozzle.DischargeInfo coverage = SystemConfiguration.Nozzle.currentNozzleInfo.Discharge180;
            foreach (DataRow r in dtNozzle.Rows)
            {
                long byArea = (long)(Math.Ceiling((double)r["Laenge"] / coverage.Length) * Math.Ceiling((double)r["Breite"] / coverage.Width)
                    * Math.Ceiling((double)r["Hoehe"] / coverage.Height));
                double q = convertMetricImperialCAA.KgToLb((double)r["Q"]);
                r["Q"] = q;
                r["spaceQty"] = q;
                r["nozzleByArea"] = byArea;
                r["nozzlesNeeded"] = Math.Max(byArea, 1);
                r["amountPerNozzle"] = Math.Round(q / Math.Max(byArea, 1), convertMetricImperialCAA.decimalPts_lb);
            }
        }
        #endregion

        #region sql
        private DataRow stored(string raum, string bezeichnung)
        {
            DataTable t = query("select * from Raumteile where Raum=:raum and Bezeichnung=:bez", ("raum", raum), ("bez", bezeichnung));
            return t.Rows.Count == 0 ? null : t.Rows[0];
        }

        private string nextRoomName()
        {
            List<string> rooms = allRooms();
            int n = 1;
            while (rooms.Contains("Room " + n.ToString()))
                n++;
            return "Room " + n.ToString();
        }

        private static SQLiteCommand command(string sql, (string name, object value)[] parameters)
        {
            var c = new SQLiteCommand(sql, table.dbProject);
            foreach (var (name, value) in parameters)
                c.Parameters.AddWithValue(name, value);
            return c;
        }

        private static DataTable query(string sql, params (string name, object value)[] parameters)
        {
            using SQLiteCommand c = command(sql, parameters);
            var t = new DataTable();
            t.Load(c.ExecuteReader());
            return t;
        }

        private static void execute(string sql, params (string name, object value)[] parameters)
        {
            using SQLiteCommand c = command(sql, parameters);
            c.ExecuteNonQuery();
        }
        #endregion
    }
}
