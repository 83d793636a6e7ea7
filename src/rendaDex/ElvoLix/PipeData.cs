/*
 * Builds the per-pipe table the user sees and names the fittings and reducer parts in the network,
 * reading Rohrnetz, RohrnetzEx, Massenstrom, Duesen and zone-suffixed copies through SqlUtils.
 * read() fills dt and then walks it with setRow, so the typed getters can fill text, unit and
 * pressure columns in place. Every getter reads that cursor row and returns a default on any
 * error. The static tables turn DN numbers, system-part codes and component codes into text.
 * getFitting and getOutletDiameters use them, together with the node links, to name the fitting at
 * a pipe's outlet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BelsaVia;
using ZenbeRel;

namespace ElvoLix
{
    /// <summary>
    /// An instance holds one query result in dt plus a cursor row. The static members are shared
    /// lookup tables and naming helpers that need no instance.
    /// </summary>
    public class PipeData
    {
        /// <summary>
        /// Filled once by the static constructor. getFitting and getOutletDiameters read it with
        /// TryGetValue, so a missing key gives a fallback text, not an exception.
        /// </summary>
        public static Dictionary<int, string> dComponentStr;
        /// <summary>
        /// Keyed by DN number. The values keep a leading space, which getPipeDiameter returns
        /// unchanged; for example, 40 gives " 1½".
        /// </summary>
        public static Dictionary<int, string> ImperialDiameters;
        /// <summary>
        /// Uses the same keys as ImperialDiameters, so a DN found in one table is also found in the
        /// other.
        /// </summary>
        public static Dictionary<int, string> MetricDiameters;

        /// <summary>
        /// Runs once before any static member is first used, so getPipeDiameter, getFitting and the
        /// read() loop always find the tables filled.
        /// </summary>
        static PipeData()
        {
            // The DN 12 entry carries a DN-12 suffix so that it reads differently from DN 15,
            // which also maps to ½.
            ImperialDiameters = new() {
        { 12, " ½ DN-12" }, { 15, " ½" }, { 20, " ¾" }, { 25, " 1" }, { 32, " 1¼" }, { 40, " 1½" },
        { 50, " 2" }, { 65, " 2½" }, { 80, " 3" }, { 100, " 4" }
      };

            // Shown in metric mode.
            MetricDiameters = new() {
        { 12, " 12" }, { 15, " 15" }, { 20, " 20" }, { 25, " 25" }, { 32, " 32" }, { 40, " 40" },
        { 50, " 50" }, { 65, " 65" }, { 80, " 80" }, { 100, " 100" }
      };

            // Keys match the eSystemPart values except unknown (-1) and Cap (1911). Rows with
            // those codes get an empty SystemPartText in read().
            dSystemPart = new() {
        { 901, "Container" },
        { 905, "Upstream" },
        { 902, "Selector" },
        { 904, "Manifold" },
        { 903, "Pipe" },
        { 906, "Pressure Reducer" },
        { 907, "Dirt Trap" },
        { 909, "Regulator" },
        { 1910, "Nozzle" }
      };

            // Localised fitting names, keyed by the Comp* constants. The -2 entry gives "no
            // fitting" an empty name. These constants do not all equal the eComponent values of
            // the same name (Union, Transition, Adapter, PressureReducer, PressureRegulator,
            // ThruBranch and SideBranch differ), so lookups by eComponent can miss and fall back.
            dComponentStr = new() {
        { -2, "" },
        { CompCont, res.Str("Container") },
        { CompContValve, res.Str("Container Valve") },
        { CompElbow, res.Str("Elbow") },
        { CompPipe, res.Str("Pipe") },
        { CompSideTee, res.Str("Side-Tee") },
        { CompTee, res.Str("Tee") },
        { CompBullTee, res.Str("Bull-Tee") },
        { CompManifold, res.Str("Manifold") },
        { CompUnion, res.Str("Coupling") },
        { CompTransition, res.Str("Reducer") },
        { CompAdapter, res.Str("Adapter") },
        { CompPressReducer, res.Str("Pressure Reducer") },
        { CompThruBranch, res.Str("Thru Branch") },
        { CompSideBranch, res.Str("Side Branch") },
        { CompSelectorValve, res.Str("Selector Valve") },
        { CompCap, res.Str("Cap") },
        { CompNozzle, res.Str("Nozzle") },
        { CompPressRegulator, res.Str("Pressure Regulator") }
      };
        }
        /// <summary>
        /// Cursor row read by every data getter. It is null until setRow is called, and until then
        /// each getter's catch returns its fallback.
        /// </summary>
        private DataRow row;
        /// <summary>
        /// Set by read(). It becomes an empty table when the query returns null or read() fails, so
        /// callers can iterate it after read() without a null check.
        /// </summary>
        public DataTable dt { get; private set; }

        /// <summary>
        /// Inlet node of the current row. It is 0 when the column is missing, null or not numeric,
        /// and read() gives node 0 a special meaning (the container pressure).
        /// </summary>
        public long RP_ein
        {
            get
            {
                try
                {
                    return Convert.ToInt64(row["RP_ein"]);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        } //Nodenumber

        /// <summary>
        /// Outlet node of the current row. getFitting reads the same column straight from a row and
        /// names the fitting at that node.
        /// </summary>
        public long RP_aus
        {
            get
            {
                try
                {
                    return Convert.ToInt64(row["RP_aus"]);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        } //Nodenumber

        /// <summary>
        /// DN number of the pipe, the key getPipeDiameter looks up; for example, 25. The fallback 0
        /// turns into an empty string there.
        /// </summary>
        public long Nennweite
        {
            get
            {
                try
                {
                    return Convert.ToInt64(row["Nennweite"]);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        } //[DN-Nr]

        public double Laenge
        {
            get
            {
                try
                {
                    return Convert.ToDouble(row["Laenge"]);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }//[m]

        public string LaengeText
        {
            get
            {
                try
                {
                    if (this.SystemPart is (int)eSystemPart.PressureReducer)
                    {
                        double value = Convert.ToDouble(row["Laenge"]);
                        return value.ToString("N2") + " mm orifice";
                    }
                    else
                    {
                        double value = ConvertMetricImperialCAA.convertMetricImperialCAA.MtoF(this.Laenge, true);
                        return value.ToString();
                    }
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// The fallback 6 equals the value read() and readAll() substitute in SQL when no
        /// RohrnetzEx row matches, so a missing direction reads the same either way.
        /// </summary>
        public int Ausrichtung
        {
            get
            {
                try
                {
                    return Convert.ToInt32(row["Ausrichtung"]);
                }
                catch (Exception)
                {
                    return 6;
                }
            }
        } // Direction for tee fittings

        /// <summary>
        /// Returns the eSystemPart code, for example 903 for a pipe. The fallback 0 has no entry in
        /// dSystemPart or in eSystemPart.
        /// </summary>
        public int SystemPart
        {
            get
            {
                try
                {
                    return Convert.ToInt32(row["systemPart"]);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }//Where is this pipe?

        /// <summary>
        /// Empty until read() fills it from dSystemPart. The string cast also falls back to "" for
        /// a null or non-string value.
        /// </summary>
        public string SystemPartText
        {
            get
            {
                try
                {
                    return (string)row["SystemPartText"];
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// read() fills this only for rows with a non-zero nominal pressure. Other rows keep the
        /// empty literal column from the query.
        /// </summary>
        public string PipeType
        {
            get
            {
                try
                {
                    return (string)row["PipeType"];
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// read() reads this through the getter and then overwrites the column with the
        /// KgSecToLbSec result. After read(), the column therefore holds the converted value.
        /// </summary>
        public double MPRohr
        {
            get
            {
                try
                {
                    return Convert.ToDouble(row["MPRohr"]);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }//[kg/s]

        /// <summary>
        /// Start Pressure
        /// </summary>
        public double PressureStart
        {
            // Inlet-node pressure. read() takes it from the Massenstrom row that ends at this
            // pipe's inlet, converts it with barToPsi, and replaces it with the container pressure
            // when RP_ein is 1.
            get
            {
                try
                {
                    return Convert.ToDouble(row["PressureStart"]);
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// End Pressure
        /// </summary>
        public double Pressure
        {
            // Outlet pressure from this pipe's own Massenstrom row. The query coalesces it, so a
            // pipe with no result row reads 0.
            get
            {
                try
                {
                    return Convert.ToDouble(row["Pressure"]);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// The fallback -1 marks a row without a nozzle number; DuesennrText turns it into an empty
        /// string.
        /// </summary>
        public long Duesennr
        {
            get
            {
                try
                {
                    return Convert.ToInt64(row["Duesennr"]);
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }

        public string DuesennrText
        {
            get
            {
                if (this.Duesennr < 0)
                    return "";
                // The custom format writes the number between the literal characters "< " and "
                // >"; for example, 7 gives "< 7 >".
                return this.Duesennr.ToString($"< ## >");
            }
        }

        /// <summary>
        /// Localised column captions, one per data property. They never touch the row, so they work
        /// before setRow is called.
        /// </summary>
        public string RP_einStr
        {
            get
            {
                return res.Str("Start");
            }
        }

        public string RP_ausStr
        {
            get
            {
                return res.Str("End");
            }
        }

        public string NennweiteStr
        {
            get
            {
                return res.Str("Diameter");
            }
        }

        public string LaengeStr
        {
            get
            {
                return res.Str("Length");
            }
        }

        public string AusrichtungStr
        {
            get
            {
                return res.Str("Direction");
            }
        }

        public string SystemPartStr
        {
            get
            {
                return res.Str("System Part");
            }
        }

        public string ComponentStr
        {
            get
            {
                return res.Str("Component");
            }
        }

        public string PipeTypeStr
        {
            get
            {
                return res.Str("Pipe Type");
            }
        }

        public string MPRohrStr
        {
            get
            {
                return res.Str("Flow Rate");
            }
        }

        public string DuesennrStr
        {
            get
            {
                return res.Str("Nozzle No.");
            }
        }

        /// <summary>
        /// Points the data getters at r. read() calls it for each row so the getters inside its
        /// loop see that row, and the cursor stays on the last row afterwards.
        /// </summary>
        public void setRow(DataRow r)
        {
            this.row = r;
        }

        /// <summary>
        /// True only when the master Rohrnetz table has at least one row. A query error is logged
        /// as a warning and also gives false, so false does not tell an empty network from a failed
        /// query.
        /// </summary>
        public bool hasPipes()
        {
            try
            {
                object obj = SqlUtils.executeScalar("SELECT COUNT(1) FROM Rohrnetz", true);
                return obj != null && Convert.ToInt64(obj) > 0;
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.ElvoLix, "PipeData.hasPipes error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Filled by the static constructor. read() uses it to turn systemPart codes into
        /// SystemPartText.
        /// </summary>
        public static Dictionary<int, string> dSystemPart;

        /// <summary>
        /// Returns "" for 0. Otherwise it looks the DN up in the table for the active unit mode: 25
        /// gives " 25" in metric and " 1" in imperial. An unlisted DN such as 150 falls back to its
        /// digits, "150", without the leading space.
        /// </summary>
        public static string getPipeDiameter(long dia)
        {
            // Convert DN numbers (12,15,20...) into pipe diameter text
            if (dia == 0)
                return "";

            if (ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric)
            {
                if (MetricDiameters.TryGetValue((int)dia, out var m))
                    return m;
                else
                    return dia.ToString();
            }

            if (ImperialDiameters.TryGetValue((int)dia, out var i))
                return i;
            else
                return dia.ToString();
        }

        /// <summary>
        /// Names the fitting for one pipe row. Container, selector valve, container valve, reducer
        /// and regulator rows, and manifolds when table.systemConfig.isOXEOPR is set, are named
        /// from dComponentStr alone. Every other row gets its text, component and part number from
        /// the fitting at its outlet node. For those rows, the out values describe that fitting,
        /// not the row's own Component.
        /// </summary>
        public static void getFitting(DataRow r, out string fitting, out eComponent comp, out string partNumber)
        {
            // The (int) cast unboxes Component, so the column must hold an Int32. Any other type
            // throws to the caller, because this method catches nothing.
            comp = (eComponent)(int)r["Component"];
            partNumber = "";


            switch (comp)
            {
                case eComponent.Container:
                case eComponent.SelectorValve:
                case eComponent.ContainerValve:
                case eComponent.PressureReducer:
                case eComponent.PressureRegulator:
                    // A code that is not a key falls back to the enum name. For example,
                    // PressureReducer is 1108, which is not a key, so the text is
                    // "PressureReducer".
                    fitting = dComponentStr.TryGetValue((int)comp, out string s) ? s : comp.ToString();
                    break;
                default:
                    if (comp == eComponent.Manifold && table.systemConfig.isOXEOPR)
                    {
                        fitting = dComponentStr.TryGetValue((int)comp, out string m) ? m : comp.ToString();
                        break;
                    }
                    // Replaces comp with the component found from the node links, so an ordinary
                    // pipe row comes back as Elbow, Tee and so on. RP_aus and Nennweite are
                    // unboxed as long, so those columns must hold Int64.
                    getOutletDiameters((long)r["RP_aus"], (long)r["Nennweite"], out fitting, out comp, out partNumber);
                    // Append “Class 300” when the nominal pressure is above 100
                    double pr = 0;
                    try { pr = System.Convert.ToDouble(r["nPressure"]); } catch { }
                    // A nominal pressure of 120 appends the suffix and exactly 100 does not. An
                    // unreadable nPressure stays 0 and adds nothing, and an empty fitting text
                    // never gets the suffix.
                    if (fitting.Length > 0 && pr > 100)
                        fitting += " Class 300";
                    break;
            }
        }


        /// <summary>
        /// Codes stored in the systemPart column. getReducers filters on Regulator (909) and
        /// PressureReducer (906), and totalVolume leaves out Container rows.
        /// </summary>
        public enum eSystemPart
        {
            unknown = -1,
            Container = 901,
            Selector = 902,
            Pipe = 903,
            Manifold = 904,
            Upstream = 905,
            PressureReducer = 906,
            DirtTrap = 907,
            Regulator = 909,
            Nozzle = 1910,
            Cap = 1911,
        }


        /// <summary>
        /// In decimal, the hex members are Elbow 1002, Pipe 1003, SideTee 1004, Tee 1005, BullTee
        /// 1012, Union 2002, Transition 2003, Adapter 1106, PressureReducer 1108, PressureRegulator
        /// 1110, Cap 9001 and Nozzle 9002. unknown2 (0) is what getOutletDiameters reports when it
        /// fails before choosing a component.
        /// </summary>
        public enum eComponent
        {
            nofitting = -2,
            unknown = -1,
            unknown2 = 0,
            Container = 1001,
            ContainerValve = 1017,
            Elbow = 0x3ea,
            Pipe = 0x3eb,
            SideTee = 0x3ec,
            Tee = 0x3ed,
            BullTee = 0x3f4,
            Manifold = 1021,
            Union = 0x7d2,
            Transition = 0x7d3,
            Adapter = 0x452,
            PressureReducer = 0x454,
            PressureRegulator = 0x456,
            ThruBranch = 1045,
            SideBranch = 1046,
            SelectorValve = 1013,
            Cap = 0x2329,
            Nozzle = 0x232a
        }


        /// <summary>
        /// Part number and description pair that getReducers returns for each reducer node; either
        /// value may be empty.
        /// </summary>
        public class pnDesc
        {
            public string partNumber;
            public string description;

            public pnDesc(string partNumber, string description)
            {
                this.partNumber = partNumber;
                this.description = description;
            }
        }

        /// <summary>
        /// Maps each regulator or pressure reducer outlet node, as a string, to its catalogue part.
        /// The self-join finds the pipe that starts at the reducer's outlet, so DN comes from that
        /// downstream pipe while Laenge is the reducer's own value. A later row with the same
        /// outlet node overwrites the earlier one. An error is logged, and the entries built so far
        /// are returned.
        /// </summary>
        internal Dictionary<string, pnDesc> getReducers()
        {
            var r = new Dictionary<string, pnDesc>();
            try
            {
                DataTable sql = SqlUtils.read("SELECT R.Laenge, R2.Nennweite, R.RP_aus\r\n" +
                                  "                                  FROM Rohrnetz R\r\n" +
                                  "                                  JOIN Rohrnetz R2 ON R.RP_aus = R2.RP_ein\r\n" +
                                  "                                  WHERE R.SystemPart = 909 OR R.SystemPart = 906");

                // No matching rows gives an empty map, not null.
                if (sql == null || sql.Rows.Count == 0)
                {
                    return r;
                }

                foreach (DataRow row in sql.Rows)
                {
                    double laenge = 0;
                    // Each column has its own fallback, so one bad value only resets itself: DN
                    // defaults to 20, length and node to 0.
                    long nennweite = 20;
                    long aus = 0;
                    try { laenge = Convert.ToDouble(row["Laenge"]); } catch { laenge = 0; }
                    try { nennweite = Convert.ToInt64(row["Nennweite"]); } catch { nennweite = 20; }
                    try { aus = Convert.ToInt64(row["RP_aus"]); } catch { aus = 0; }

                    // A single-container plant always uses the DN 20 reducer, whatever the
                    // downstream pipe size.
                    if (table.plant.FlaschenAnzahl == 1) nennweite = 20;

                    // Only DN 20, 50, 65 and 80 have reducer parts. Any other size, for example
                    // 25, is treated as DN 20 and its length is cleared, which also makes the part
                    // suffix 0000.
                    if (nennweite != 20 && nennweite != 50 && nennweite != 65 && nennweite != 80)
                    {
                        laenge = 0;
                        nennweite = 20;
                    }

                    // Class "200" is chosen only when the container pressure is exactly 200, and
                    // any length over 2.9 forces "300". For example, container pressure 200 with
                    // Laenge 3.0 gives "300".
                    string pType = table.plant.Flaschendruck == 200 ? "200" : "300";
                    if (laenge > 2.9)
                        pType = "300";

                    string pieceTable = "dm.obneniaOxeo";
                    // Category text is "reducer" followed by the DN, for example reducer50.
                    string category = "reducer" + nennweite.ToString();
                    string partNumber = "";
                    string description = "";
                    try
                    {
                        // Part number and description come from two separate LIMIT 1 queries with
                        // the same filter. A failure in either one clears both.
                        object pn = SqlUtils.executeScalar($"SELECT partnumber FROM {pieceTable} WHERE category = '{SqlUtils.fixText(category)}' AND sub = '{SqlUtils.fixText(pType)}' LIMIT 1", true);
                        partNumber = pn == null ? "" : pn.ToString();

                        object desc = SqlUtils.executeScalar($"SELECT description FROM {pieceTable} WHERE category = '{SqlUtils.fixText(category)}' AND sub = '{SqlUtils.fixText(pType)}' LIMIT 1", true);
                        description = desc == null ? "" : desc.ToString();
                    }
                    catch
                    {
                        partNumber = "";
                        description = "";
                    }

                    // The length goes through MmToInch, is rounded to three decimals and is scaled
                    // by 1000. If MmToInch returns 0.125, the result is 125, and the D4 format
                    // pads it to "0125".
                    int iLen = (int)(System.Math.Round(ConvertMetricImperialCAA.convertMetricImperialCAA.MmToInch(laenge, false), 3) * 1000);
                    string combined = partNumber;
                    // An empty part number stays empty instead of becoming a bare "-0125" style
                    // suffix.
                    if (!string.IsNullOrEmpty(partNumber))
                    {
                        combined = partNumber + "-" + iLen.ToString("D4");
                    }
                    r[aus.ToString()] = new pnDesc(combined, description);
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.ElvoLix, "PipeData.getReducers error: " + ex.Message);
            }

            return r;
        }

        /// <summary>
        /// Used only as the keys of dComponentStr in the static constructor.
        /// </summary>
        const int CompCont = 1001;
        const int CompContValve = 1017;
        const int CompSelectorValve = 1013;
        const int CompElbow = 1002;
        const int CompPipe = 1003;
        const int CompSideTee = 1004;
        const int CompTee = 1005;
        const int CompBullTee = 1012;
        const int CompManifold = 1021;
        const int CompUnion = 2010;
        const int CompTransition = 2011;
        const int CompAdapter = 1018;
        const int CompPressReducer = 1020;
        const int CompPressRegulator = 1022;
        const int CompThruBranch = 1015;
        const int CompSideBranch = 1014;
        const int CompCap = 9001;
        const int CompNozzle = 9002;

        /// <summary>
        /// Names the fitting at node nodeIn from the network links. RohrnetzEx rows starting at the
        /// node are the outgoing pipes, the row ending there gives the incoming direction, and
        /// diameterIn is the incoming pipe's DN. The text lists the incoming and then each outgoing
        /// diameter joined by " x ", followed by the component name. Any exception is logged as
        /// fatal and leaves whatever was assigned so far, starting from empty strings and unknown2.
        /// </summary>
        public static void getOutletDiameters(long nodeIn, long diameterIn, out string fitting, out eComponent component, out string partNumber)
        {
            // Return naming of pipes as text
            fitting = "";
            partNumber = "";
            component = eComponent.unknown2;
            List<string> diameters = new();

            try
            {
                object outDirection = SqlUtils.executeScalar($"SELECT ausrichtung FROM RohrnetzEx WHERE RP_ein = {nodeIn}", true);
                if (outDirection == null)
                {
                    // No outgoing pipe: the node ends in a nozzle or a cap
                    object nozzle = SqlUtils.executeScalar($"SELECT DNr FROM Duesen WHERE RP_ein = {nodeIn}", true);
                    // Cap text doubles as the part number. The nozzle branch below leaves
                    // partNumber empty.
                    if (nozzle == null)
                    {
                        component = eComponent.Cap;
                        fitting = dComponentStr.TryGetValue((int)component, out string cap) ? cap : "Cap";
                        partNumber = fitting;
                    }
                    else
                    {
                        component = eComponent.Nozzle;
                        fitting = dComponentStr.TryGetValue((int)component, out string noz) ? noz : "Nozzle";
                        // DNr is shown one higher, so DNr 0 reads "Nozzle # 1".
                        fitting += " # " + (Convert.ToInt64(nozzle) + 1).ToString();
                    }
                    return;
                }

                // Direction of the incoming link, or -1 when no RohrnetzEx row ends at the node.
                // In that case no outgoing link counts as straight unless its own direction is
                // also -1.
                object direction = SqlUtils.executeScalar($"SELECT ausrichtung FROM RohrnetzEx WHERE RP_aus = {nodeIn}", true);
                int d_main = direction == null ? -1 : Convert.ToInt32(direction);
                // The first entry keeps the leading space from the diameter tables while outgoing
                // entries are trimmed, so the text starts with a space, as in " 25 x 20".
                diameters.Add(getPipeDiameter(diameterIn));

                // Get all outgoing connections with their directions
                DataTable outgoing = SqlUtils.read($"SELECT re.RP_aus, re.RP_ein, re.ausrichtung FROM RohrnetzEx re WHERE re.RP_ein = {nodeIn}");
                bool colinear = false;
                if (outgoing != null)
                {
                    foreach (DataRow row in outgoing.Rows)
                    {
                        long outNode = Convert.ToInt64(row["RP_aus"]);
                        // A link with no matching Rohrnetz row gets DN 0 and therefore an empty
                        // diameter entry. That entry still counts toward choosing the fitting
                        // type.
                        object out_dia = SqlUtils.executeScalar($"SELECT Nennweite FROM Rohrnetz WHERE RP_ein = {nodeIn} AND RP_aus = {outNode}", true);
                        long outDia = out_dia is null ? 0 : Convert.ToInt64(out_dia);
                        diameters.Add(getPipeDiameter(outDia).Trim());

                        int dOut = Convert.ToInt32(row["ausrichtung"]);
                        // One outgoing link in the incoming direction is enough to make the whole
                        // fitting straight-through.
                        if (dOut == d_main)
                        {
                            // straight through fitting
                            colinear = true;
                        }
                    }
                }

                // The count is one plus the number of outgoing links. One outlet is a Union if
                // straight, otherwise an Elbow. Two outlets are a Tee if one continues straight,
                // otherwise a BullTee. Three or more are a Tee. A count of 1 occurs only when the
                // outgoing query returned no rows.
                switch (diameters.Count)
                {
                    case 1:
                        component = eComponent.Cap;
                        break;
                    case 2:
                        component = colinear ? eComponent.Union : eComponent.Elbow;
                        break;
                    case 3:
                        component = colinear ? eComponent.Tee : eComponent.BullTee;
                        break;
                    default:
                        component = eComponent.Tee;
                        break;
                }

                // For example, in metric mode DN 25 in with one DN 20 outlet on a turn gives " 25
                // x 20 " followed by the localised Elbow name. The same text becomes the part
                // number.
                fitting = string.Join(" x ", diameters) + " " + (dComponentStr.TryGetValue((int)component, out string v) ? v : "");
                partNumber = fitting;
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.ElvoLix, "PipeData.getOutletDiameters error: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Loads one row per pipe of the master Rohrnetz table, with direction, system part, mass
        /// flow and inlet and outlet pressure, then rewrites columns in place for display. In
        /// multi-zone mode, the zone tables supply the pressures and, where present, the mass flow.
        /// Any failure is logged as fatal and leaves dt empty.
        /// </summary>
        public void read()
        {
            try
            {
                // Zone-aware table names for mass flow and pipe data
                string massenstromTable = "Massenstrom";
                string rohrnetzTable = "Rohrnetz";
                // Only the mass-flow table is probed. If it exists, the zone pipe table with the
                // same suffix is assumed to exist too. If it does not, both names revert together
                // so the joins stay consistent.
                if (table.selneRix.isMultiZone)
                {
                    // In multi-zone mode, zone tables have a _<zoneId> suffix
                    massenstromTable = "Massenstrom_" + table.selneRix.CurrentZoneId;
                    rohrnetzTable = "Rohrnetz_" + table.selneRix.CurrentZoneId;

                    // Fallback: if zone table doesn't exist, use master
                    try
                    {
                        SqlUtils.executeScalar($"SELECT RP_ein FROM {massenstromTable} LIMIT 1", true);
                    }
                    catch
                    {
                        massenstromTable = "Massenstrom";
                        rohrnetzTable = "Rohrnetz";
                    }
                }

                // Join zone pipe table to take its mass flow
                string res_join = (rohrnetzTable != "Rohrnetz")
                    ? $"JOIN {rohrnetzTable} res ON res.RP_ein = rn.RP_ein AND res.RP_aus = rn.RP_aus"
                    : "";

                // With master tables the CASE reduces to rn.MPRohr. With zone tables it prefers
                // the zone mass flow and falls back to the master value when the zone value is
                // null. PressureStart is the end pressure of the upstream pipe, whose outlet is
                // this pipe's inlet node. PipeType and SystemPartText are empty literal columns
                // that give the loop somewhere to write text. getFitting reads nPressure.
                string sql = $@"SELECT rn.RP_ein, rn.RP_aus, rn.Nennweite, rn.Laenge,
                    COALESCE(re.Ausrichtung, 6)          AS Ausrichtung,
                    COALESCE(rn.systemPart, 0)           AS systemPart,
                    rn.Component, rn.Duesennr,
                    COALESCE((CASE WHEN {(rohrnetzTable == "Rohrnetz" ? "NULL" : "res.MPRohr")} IS NOT NULL THEN {(rohrnetzTable == "Rohrnetz" ? "rn.MPRohr" : "res.MPRohr")} ELSE rn.MPRohr END), 0.0) AS MPRohr,
                    rn.Quality,
                    COALESCE(rn.nomPressure, 0.0)        AS nPressure,
                    COALESCE(rn.nomPressure, 0.0)        AS nomPressure,
                    ''                                   AS PipeType,
                    ''                                   AS SystemPartText,
                    COALESCE(ms_prev.p_aus, 0.0)         AS PressureStart,
                    COALESCE(ms_cur.p_aus,  0.0)         AS Pressure
                    FROM Rohrnetz rn
                    {res_join}
                    LEFT JOIN RohrnetzEx re
                        ON re.RP_ein = rn.RP_ein AND re.RP_aus = rn.RP_aus
                    LEFT JOIN {massenstromTable} ms_cur
                        ON ms_cur.RP_ein = rn.RP_ein AND ms_cur.RP_aus = rn.RP_aus
                    LEFT JOIN {massenstromTable} ms_prev
                        ON ms_prev.RP_aus = rn.RP_ein
                    ORDER BY rn.RP_ein ASC";

                dt = SqlUtils.read(sql);
                if (dt == null)
                    dt = new DataTable();

                foreach (DataRow r in dt.Rows)
                {
                    // SystemPart, MPRohr and RP_ein below read the cursor row, so it must point at
                    // r before they are used.
                    setRow(r);

                    long pipeRating = 0;
                    try { pipeRating = System.Convert.ToInt64(r["nomPressure"]); } catch { }
                    // Pipe type is resolved from rating and quality only for rated pipes. A zero
                    // or unreadable rating leaves PipeType empty.
                    if (pipeRating != 0)
                    {
                        string quality = "";
                        try { quality = (string)r["Quality"]; } catch { }
                        r["PipeType"] = PipeConfiguration.getPipeType(pipeRating, quality);
                    }

                    r["SystemPartText"] = dSystemPart.TryGetValue(SystemPart, out string v) ? v : "";
                    // MPRohr is read through the getter before its column is overwritten. Pressure
                    // and PressureStart are read straight from the row; the query coalesces them
                    // to 0.0, so they are never null here.
                    r["MPRohr"] = ConvertMetricImperialCAA.convertMetricImperialCAA.KgSecToLbSec(MPRohr, true);
                    r["Pressure"] = ConvertMetricImperialCAA.convertMetricImperialCAA.barToPsi(Convert.ToDouble(r["Pressure"]), true);
                    r["PressureStart"] = ConvertMetricImperialCAA.convertMetricImperialCAA.barToPsi(Convert.ToDouble(r["PressureStart"]), true);

                    // Container rows take the container pressure (Flaschendruck):
                    // RP_ein = 0 as end pressure, RP_ein = 1 as start pressure.
                    if (RP_ein == 0)
                    {
                        // The container pressure is taken already in the displayed unit (the _us
                        // value in imperial mode). It is not passed through barToPsi, and it
                        // replaces the value converted just above.
                        r["Pressure"] = ConvertMetricImperialCAA.convertMetricImperialCAA.isImperial ? table.plant.Flaschendruck_us : table.plant.Flaschendruck;
                    }
                    if (RP_ein == 1)
                    {
                        r["PressureStart"] = ConvertMetricImperialCAA.convertMetricImperialCAA.isImperial ? table.plant.Flaschendruck_us : table.plant.Flaschendruck;
                    }

                    // For container-supply rows, DN and Length are meaningless.
                    try
                    {
                        // NennweiteText and LaengeText are not columns of this query, so assigning
                        // them throws; the empty catch hides the exception, and it comes only
                        // after Nennweite and Laenge have already been cleared.
                        if ((int)r["Component"] == (int)PipeData.eComponent.Container)
                        {
                            r["Nennweite"] = 0;
                            r["Laenge"] = 0.0;
                            r["NennweiteText"] = "";
                            r["LaengeText"] = "";
                        }
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.ElvoLix, "PipeData.read error: " + e.Message, true);
                dt = new DataTable();
            }
        }

        /// <summary>
        /// Works like read() but always on the master tables, with no zone handling, unit
        /// conversion or text columns, and it also returns rn.Artnr. It returns the table instead
        /// of setting dt. Its outlet pressure comes from any Massenstrom row ending at the same
        /// node, while read() matches the exact pipe. Errors are logged and give an empty table.
        /// </summary>
        public DataTable readAll(string where = "")
        {
            try
            {
                // Fix ambiguous column names when Rohrnetz and Massenstrom both have these columns
                string fixedWhere = where.Replace("RP_aus", "rn.RP_aus").Replace("RP_ein", "rn.RP_ein");
                // The where text is appended verbatim after the joins. For example, "WHERE RP_ein
                // = 4" becomes "WHERE rn.RP_ein = 4", and an ORDER BY on these columns is
                // rewritten the same way.
                string sql = "SELECT rn.RP_ein, rn.RP_aus, rn.Nennweite, rn.Laenge,\r\n" +
                    "                    COALESCE(re.Ausrichtung, 6)     AS Ausrichtung,\r\n" +
                    "                    COALESCE(rn.systemPart, 0)      AS systemPart,\r\n" +
                    "                    rn.Component, rn.Duesennr,\r\n" +
                    "                    rn.MPRohr, rn.Quality, rn.Artnr,\r\n" +
                    "                    COALESCE(rn.nomPressure, 0.0)   AS nPressure,\r\n" +
                    "                    COALESCE(ms_in.p_aus,  0.0)     AS PressureStart,\r\n" +
                    "                    COALESCE(ms_out.p_aus, 0.0)     AS Pressure\r\n" +
                    "                    FROM Rohrnetz rn\r\n" +
                    "                    LEFT JOIN RohrnetzEx re\r\n" +
                    "                        ON re.RP_ein = rn.RP_ein AND re.RP_aus = rn.RP_aus\r\n" +
                    "                    LEFT JOIN Massenstrom ms_in\r\n" +
                    "                        ON ms_in.RP_aus = rn.RP_ein\r\n" +
                    "                    LEFT JOIN Massenstrom ms_out\r\n" +
                    "                        ON ms_out.RP_aus = rn.RP_aus\r\n" +
                    "                    " + fixedWhere;
                return SqlUtils.read(sql) ?? new DataTable();
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.ElvoLix, "PipeData.readAll error: " + e.Message, true);
                return new DataTable();
            }
        }


        /// <summary>
        /// Get total system volume in US gallons.
        /// </summary>
        public double totalVolume(long zoneId = -1)
        {
            try
            {
                string sql;
                // -1 sums the master table. Any other id reads Rohrnetz_<id> without checking that
                // it exists, so an unknown zone fails the query, is logged, and returns 0.
                // Container rows are excluded either way.
                if (zoneId == -1)
                {
                    sql = $@"SELECT COALESCE(SUM(vol_rohr), 0.0) FROM Rohrnetz
                        WHERE systemPart != {(int)eSystemPart.Container}";
                }
                else
                {
                    string rohrnetzTable = "Rohrnetz_" + zoneId;
                    sql = $@"SELECT COALESCE(SUM(vol_rohr), 0.0) FROM {rohrnetzTable}
                        WHERE systemPart != {(int)eSystemPart.Container}";
                }

                object result = SqlUtils.executeScalar(sql, true);
                if (result == null) return 0;
                // Multiplying by 1000 gives litres and by 0.264172 gives US gallons, rounded to
                // two places; for example, 0.05 m³ gives 13.21.
                return Math.Round(Convert.ToDouble(result) * 1000 * 0.264172, 2); // m³ to US gallons
            }
            catch (Exception e)
            {
                log.warn(log.eApp.ElvoLix, "PipeData.totalVolume error: " + e.Message);
                return 0;
            }
        }

    }
}
