/*
 * Builds a bill of materials for the open design by reading cylinder, flask, zone and option
 * values from shared tables and then querying catalog tables for accessory rows.
 * createBillOfMaterial picks one of two builders by the agent type given at construction. Both
 * builders send every line through bomAdd, which swaps superseded part numbers and merges repeated
 * part numbers by summing their integer quantities. Nozzle lines come from buildNozzlePartNumbers,
 * which groups the design's nozzle placements by resolved part number. Description and category
 * lookups query a catalog table whose name is formed from the agent type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using BelsaVia;
using ElvoLix;
using ConvertMetricImperialCAA;
using static BelsaVia.log;
using static ElvoLix.Configuration;
using static ElvoLix.table;

// Product Catalog and Bill of Materials library.

namespace EvraRen
{
    public class ProductCatalog
    {
        /// <summary>
        /// Set once at construction. "1230" selects the 1230 builder and any other value selects
        /// the OXEO builder; it also completes the catalog table name used by the description and
        /// category lookups.
        /// </summary>
        private readonly string _agentType;
        // The open project's design options; the type of the same name is imported too.
        static velriRix velriRix => ElvoLix.table.velriRix;
        /// <summary>
        /// Replaces the shared instance. Until this is called, productCatalog is an instance built
        /// for "OXEO".
        /// </summary>
        public static void init(string agentType)
        {
            productCatalog = new ProductCatalog(agentType);
        }

        public static ProductCatalog productCatalog { get; private set; } = new ProductCatalog("OXEO");
        public ProductCatalog(string agentType)
        {
            _agentType = agentType;
        }
        /// <summary>
        /// Replaced by a new empty list on each rebuild, so a reference taken from an earlier build
        /// keeps its old lines.
        /// </summary>
        public List<billOfMaterial> bom { get; private set; } = new List<billOfMaterial>();

        /// Rebuild the BOM from the current tables (plant, flask, selneRix, velriRix …).
        /// Call this whenever you want a fresh list before generating reports.
        public void createBillOfMaterial()
        {
            // Reset first so lines from the last build never carry over. If an exception is
            // thrown, the lines added before the failure stay in bom.
            bom = new List<billOfMaterial>();

            try
            {
                if (_agentType == "1230")
                    createStockList1230();
                else
                    createStockListOxeo();
            }
            catch (Exception ex)
            {
                // Errors are only logged, so callers get a possibly partial list rather than an
                // exception.
                log.warn(log.eApp.ViKING, "ProductCatalog.createBillOfMaterial error: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        // OXEO BOM: cylinder + nozzles + data-driven accessories + signs
        // ---------------------------------------------------------------
        private void createStockListOxeo()
        {
            long cylCount    = plant.FlaschenAnzahl;
            long cylPressure = (long)plant.Flaschendruck;
            long zones       = selneRix.NumberOfZones;
            string pressure  = cylPressure.ToString();
            string agentName = systemConfig.agentName.ToLower();
            // Reserve doubles cylinder-based counts only when the option is set and there are at
            // least two cylinders. For example, 3 cylinders with reserve give a cylinder quantity
            // of 6, while 1 cylinder with reserve stays at 1.
            long reserveMultiplier = (velriRix.BOMReserve == 1 && cylCount > 1) ? 2L : 1L;

            string cylPN = plant.FlaschenArtikelnummer.ToString();
            // The suffixed number is also what later bomAdd calls would have to match to merge
            // into this line.
            if (velriRix.BOMCanadaTanks == 1) cylPN += "C";

            string zoneCount = zones.ToString();
            string volume    = flask.Volumen.ToString("N0") + " L";
            // Falls back to valAgent when there is no current agent info or the map has no entry
            // for its agent.
            string agentDesc = systemConfig.currentAgentInfo != null && Configuration.mapAgentName.ContainsKey(systemConfig.currentAgentInfo.Agent)
                ? Configuration.mapAgentName[systemConfig.currentAgentInfo.Agent]
                : systemConfig.valAgent;
            // The "####" format drops leading zeros and prints nothing for a zero pressure. The
            // "Cylinder " prefix is what billOfMaterial.DisplayDescription looks for when
            // translating.
            string strCyl = "Cylinder " + cylPressure.ToString("####") + " bar " + volume + " " + agentDesc;

            bomAdd(cylPN, strCyl, (cylCount * reserveMultiplier).ToString());

            // Built before the query because the "nozzles" placeholder row in the loop below
            // expands into these entries.
            Dictionary<string, NozzleEntry> nozzles = buildNozzlePartNumbers();

            string gaugeCategory = "gaugeNO";

            // Optional WHERE branches are spliced into the query text; an empty string adds
            // nothing. byManifold is always included, and bothPR picks safetyPR rows for the
            // current pressure on PR systems and safetyCF rows otherwise.
            string byManifold = " or (category ='noManifold') ";
            string bothPR     = systemConfig.isOXEOPR ? " or (category='safetyPR' and sub=:psi) " : " or (category='safetyCF') ";
            string manualRel  = velriRix.BOMManualRelease == 1 ? " or (category = 'manualRelease') " : "";
            string singleTank = cylCount == 1 ? " or (category = 'singleTank') " : "";

            // The :agent, :psi and :guage_type markers are filled in below, while the wrench,
            // discharge-hose and safety branches are decided here in C#. The wrench branch matches
            // on the qty column holding either "1" or the token "CQ>1".
            string sql = $@"
                SELECT partnumber, description, qty, sort, category
                FROM dm.obneniaOxeo
                WHERE
                  (category = :agent AND sub = :psi)
                  OR (category = 'nozzle')
                  OR (category = :guage_type AND sub = :psi)
                  OR (category = :agent AND sub = '')
                  OR (category = 'parts')
                  OR (category = 'selectorValve')
                  OR (category = 'wrench' AND qty = '{(cylCount == 1 ? "1" : "CQ>1")}')
                  OR (category = 'dischargehose' AND sub = '{(systemConfig.isOXEOCF ? "CF" : "PR")}')
                  OR (category = 'pressrelief' AND sub = 'A')
                  OR (category = 'reducer50' AND sub = :psi)
                  OR (category = 'safety' AND sub = '{(systemConfig.isOXEOCF ? "CF" : "PR")}')
                  {byManifold}
                  {bothPR}
                  {manualRel}
                  {singleTank}

                ORDER BY sort";

            string fixAgent    = SqlUtils.fixText(agentName);
            string fixPressure = SqlUtils.fixText(pressure);
            string fixGauge    = SqlUtils.fixText(gaugeCategory);

            // Markers are filled by plain text replacement with quoted values passed through
            // SqlUtils.fixText. Every occurrence of ":psi" is replaced, not just the first.
            DataTable dt = SqlUtils.read(sql
                .Replace(":agent", "'" + fixAgent + "'")
                .Replace(":psi", "'" + fixPressure + "'")
                .Replace(":guage_type", "'" + fixGauge + "'"));

            // A null result returns before the option lines, signs and refill adapter below, so
            // none of those are added.
            if (dt == null) return;

            // Rows arrive in sort order and each row takes the first matching branch: nozzle
            // placeholder, a description containing "Reducer" or "Selector Valve", category
            // "pressrelief", and finally the qty token. Rows whose qty is "-1" fall through every
            // branch and add nothing.
            foreach (DataRow dr in dt.Rows)
            {
                string pn    = dr["partnumber"].ToString();
                string desc  = dr["description"].ToString();
                string qty   = dr["qty"].ToString();
                string cat   = dr["category"].ToString();

                if (pn == "nozzles")
                {
                    // Placeholder row — add individual nozzle entries
                    if (nozzles.Count == 0)
                    {
                        // When no nozzles were found, a single line with quantity "??" is added;
                        // bomAdd counts that text as 0 if it is ever merged.
                        bomAdd(SystemConfiguration.Nozzle.isVNNozzle ? "934168-000" : "??", "Nozzle", "??");
                    }
                    else
                    {
                        foreach (var kv in nozzles.Values)
                            bomAdd(kv.partNumber, kv.description, kv.count.ToString());

                        // For VN nozzles add one wrench per unique nozzle size
                        if (SystemConfiguration.Nozzle.isVNNozzle)
                        {
                            // Adds one wrench, quantity 1, per distinct nominal diameter. For
                            // example, nozzles of 20, 20 and 32 mm add one 20 mm wrench and one 32
                            // mm wrench. Every unlisted diameter maps to "??", and bomAdd merges
                            // those into a single line.
                            HashSet<long> seenSizes = new HashSet<long>();
                            foreach (var kv in nozzles.Values)
                            {
                                if (seenSizes.Contains(kv.diameterMM)) continue;
                                seenSizes.Add(kv.diameterMM);
                                long sizeMM = kv.diameterMM;
                                string wrenchPN, wrenchDesc;
                                if (sizeMM == 15)      { wrenchPN = "25099"; wrenchDesc = "1/2\" VN Nozzle Wrench"; }
                                else if (sizeMM == 20) { wrenchPN = "25100"; wrenchDesc = "3/4\" VN Nozzle Wrench"; }
                                else if (sizeMM == 25) { wrenchPN = "25101"; wrenchDesc = "1\" VN Nozzle Wrench"; }
                                else if (sizeMM == 32) { wrenchPN = "25232"; wrenchDesc = "1-1/4\" VN Nozzle Wrench"; }
                                else if (sizeMM == 40) { wrenchPN = "25233"; wrenchDesc = "1-1/2\" VN Nozzle Wrench"; }
                                else                   { wrenchPN = "??";    wrenchDesc = "VN Nozzle Wrench"; }
                                bomAdd(wrenchPN, wrenchDesc, "1");
                            }
                        }
                    }
                }
                else if (desc.Contains("Reducer"))
                {
                    // CF systems add no line for this row. Otherwise reducers come from the pipe
                    // data, with a fixed fallback when it has none or throws.
                    if (!systemConfig.isOXEOCF)
                    {
                        try
                        {
                            Dictionary<string, PipeData.pnDesc> reducers = pipe.getReducers();
                            if (reducers != null && reducers.Values.Count > 0)
                            {
                                foreach (var r in reducers.Values)
                                    bomAdd(r.partNumber, r.description, "1");
                            }
                            else
                            {
                                // The fallback uses the 3/4" pair for exactly one cylinder and the
                                // 2" pair otherwise. A pressure of exactly 200 takes the first
                                // part of the pair and any other pressure takes the second. The
                                // quantity is the zone count.
                                if (plant.FlaschenAnzahl == 1)
                                    bomAdd(plant.Flaschendruck == 200 ? "25011-xxxx" : "25012-xxxx",
                                           plant.Flaschendruck == 200 ? "3/4\" NPT 2901 Pressure Reducer" : "3/4\" NPT 4350 Pressure Reducer",
                                           selneRix.NumberOfZones.ToString());
                                else
                                    bomAdd(plant.Flaschendruck == 200 ? "25015-xxxx" : "25014-xxxx",
                                           plant.Flaschendruck == 200 ? "2\" NPT 2901 Pressure Reducer" : "2\" NPT 4350 Pressure Reducer",
                                           selneRix.NumberOfZones.ToString());
                            }
                        }
                        catch (Exception)
                        {
                            // Same fallback as above, used when the reducer lookup throws.
                            if (plant.FlaschenAnzahl == 1)
                                bomAdd(plant.Flaschendruck == 200 ? "25011-xxxx" : "25012-xxxx",
                                       plant.Flaschendruck == 200 ? "3/4\" NPT 2901 Pressure Reducer" : "3/4\" NPT 4350 Pressure Reducer",
                                       selneRix.NumberOfZones.ToString());
                            else
                                bomAdd(plant.Flaschendruck == 200 ? "25015-xxxx" : "25014-xxxx",
                                       plant.Flaschendruck == 200 ? "2\" NPT 2901 Pressure Reducer" : "2\" NPT 4350 Pressure Reducer",
                                       selneRix.NumberOfZones.ToString());
                        }
                    }
                }
                else if (desc.Contains("Selector Valve"))
                {
                    // Data-driven: only add selector valve for multi-zone (zones != 1)
                    if (selneRix.NumberOfZones != 1)
                    {
                        // Any zone count other than 1 reaches here, zero included. Valves and
                        // horns are added per zone, and the contact note is added once.
                        if (systemConfig.isOXEOPR)
                            bomAdd("24815", "2\" PR Selector Valve", zoneCount);
                        else
                            bomAdd("934715D", "2\" CF Selector Valve", zoneCount);
                        bomAdd("25962", "Horn", zoneCount);
                        bomAdd("MZ-1", "Please contact technical services for specific ordering information", "1");
                    }
                }
                else if (cat.Contains("pressrelief"))
                {
                    // Rules apply in order, and later ones override earlier ones. One cylinder
                    // gives 1 with the safety kit option and 0 without it; more than one cylinder
                    // gives 2 or 1. More than one zone overrides both with zones + 1, so 3 zones
                    // give 4. A result of "0" adds nothing.
                    string qtyStr = "0";
                    if (cylCount == 1)
                        qtyStr = velriRix.BOMSafetyKit == 1 ? "1" : "0";
                    if (cylCount > 1)
                        qtyStr = velriRix.BOMSafetyKit == 1 ? "2" : "1";
                    if (selneRix.NumberOfZones > 1)
                        qtyStr = (selneRix.NumberOfZones + 1).ToString();

                    if (qtyStr != "0")
                        bomAdd(pn, desc, qtyStr);
                }
                else if (qty != "-1")
                {
                    // Tokens that resolve to "0" are dropped; for example, "CQ>1" with a single
                    // container adds no wrench.
                    string resolved = resolveQtyToken(qty, cylCount, reserveMultiplier);
                    if (resolved != "0")
                        bomAdd(pn, desc, resolved);
                }
            }

            // ---------------------------------------------------------------
            // Options beyond catalog rules
            // ---------------------------------------------------------------


            if (velriRix.BOMLockOutValve == 1)
            {
                // Option value 1 adds a per-zone pilot lockout set. Value 2 adds either a single
                // CF lockout valve or one PR valve per zone. Any other value adds nothing.
                bomAdd("878070D",  "Pilot line lockout assembly ",             zoneCount);
                bomAdd("4003404",  "Pilot Cylinder",                            zoneCount);
                bomAdd("25134",    "59\" pilot hose kit ",                      zoneCount);
                bomAdd("927612",   "200 bar guage",                             zoneCount);
                bomAdd("125566",   "Pilot Line Converter",                      zoneCount);
                bomAdd("24498",    "Pilot hose pressure relief automatic",      zoneCount);
            }
            else if (velriRix.BOMLockOutValve == 2)
            {
                // The CF valve quantity stays at 1 whatever the zone count, while the PR valve
                // scales with zones.
                if (systemConfig.isOXEOCF)
                    bomAdd("4005117D", "2\" CF Lockout Valve", "1");
                else
                    bomAdd("24768", "2\" PR Lockout Valve", zoneCount);
            }

            // Per-zone kit, added independently of the pressure relief quantity worked out in the
            // loop.
            if (velriRix.BOMSafetyKit == 1)
                bomAdd("28634", "Safety Kit", zoneCount);

            // The pilot line tool is added only for multiple cylinders; the agent line tool below
            // is always added.
            if (cylCount > 1)
                bomAdd("26408", "Pilot Line Hose Radius Bend Tool", "1");

            bomAdd("26412", "Agent Line Radius Bend Tool", "1");

            // Added after the catalog rows. Because bomAdd merges by part number, this order only
            // affects the position of lines, not their totals.
            addSigns(cylCount, reserveMultiplier);

            // Refill adapter
            if (velriRix.IncludeRefillAdapter == 1)
                bomAdd("28034 ", "Refill Adapter", "1");
        }

        // ---------------------------------------------------------------
        // 1230 BOM
        // ---------------------------------------------------------------
        private void createStockList1230()
        {
            // Unlike the OXEO builder, the cylinder quantity here is never multiplied by a reserve
            // factor, and the description comes from the catalog lookup.
            long   cylCount = plant.FlaschenAnzahl;
            string cylPN    = plant.FlaschenArtikelnummer.ToString();
            if (velriRix.BOMCanadaTanks == 1) cylPN += "C";

            string cylDesc = lookupDescription(cylPN);
            bomAdd(cylPN, cylDesc, cylCount.ToString());

            foreach (var kv in buildNozzlePartNumbers().Values)
                bomAdd(kv.partNumber, kv.description, kv.count.ToString());

            // 1230 agent line by weight
            DataTable dtAgent = SqlUtils.read("SELECT partnumber, description FROM dm.obnenia1230 WHERE sub = 'agent' LIMIT 1");
            // Only the first agent row is used. Its quantity is the cylinder count times
            // fillQtyCVT, formatted with two decimals and followed by the unit text.
            if (dtAgent != null && dtAgent.Rows.Count > 0)
            {
                double fillQty = plant.FlaschenAnzahl * containerCalculation.fillQtyCVT;
                bomAdd(dtAgent.Rows[0]["partnumber"].ToString(),
                       dtAgent.Rows[0]["description"].ToString(),
                       fillQty.ToString("N2") + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLbL);
            }

            // Accessories match the cylinder's container size or have no size at all. If the size
            // lookup finds nothing, the empty string matches only the rows without a size. Each
            // row is added with quantity 1, and repeated part numbers are summed by bomAdd.
            string containerSize = lookupContainerSize(cylPN);
            DataTable dtAccessories = SqlUtils.read($@"
                SELECT partnumber, description, category, sub, size
                FROM dm.obnenia1230
                WHERE category IN ('bracket','discharge','actuation','checkvalve','swivel')
                  AND (size = '{SqlUtils.fixText(containerSize)}' OR size IS NULL OR size = '')");

            if (dtAccessories != null)
            {
                foreach (DataRow dr in dtAccessories.Rows)
                    bomAdd(dr["partnumber"].ToString(), dr["description"].ToString(), "1");
            }
        }

        // ---------------------------------------------------------------
        // Nozzle part number lookup
        // ---------------------------------------------------------------

        private class NozzleEntry
        {
            /// <summary>
            /// One entry per distinct resolved part number; count is the number of placement rows
            /// that resolved to it.
            /// </summary>
            public string partNumber;
            public string description;
            public int    count;
            /// <summary>Nominal diameter in mm — used for VN wrench selection.</summary>
            public long diameterMM;
        }

        /// <summary>
        /// Groups every nozzle placement by the part number derived below. Any exception is logged,
        /// and the entries built before it are still returned.
        /// </summary>
        private Dictionary<string, NozzleEntry> buildNozzlePartNumbers()
        {
            Dictionary<string, NozzleEntry> result = new Dictionary<string, NozzleEntry>();

            try
            {
                // The join yields one row per placement, so a nozzle type used in several places
                // appears several times and is counted up.
                DataTable dtNozzle = SqlUtils.read(@"
                    SELECT D.Artikelnummer, D.Spruehwinkel, D.Nennweite,
                           DA.Blende, D.Bezeichnung
                    FROM Duesen D
                    JOIN Duesenauslegung DA ON DA.Duesennr = D.DNr");
                if (dtNozzle == null) return result;

                foreach (DataRow dr in dtNozzle.Rows)
                {
                    long   artikelnummer = Convert.ToInt64(dr["Artikelnummer"]);
                    long   spruehwinkel  = Convert.ToInt64(dr["Spruehwinkel"]);
                    long   nennweite     = Convert.ToInt64(dr["Nennweite"]);
                    // The orifice size is converted from millimetres to inches and rounded to
                    // three places; it forms the part number suffix below.
                    double blendeInch    = Math.Round(ConvertMetricImperialCAA.convertMetricImperialCAA.MmToInch(Convert.ToDouble(dr["Blende"]), false), 3);
                    string bezeichnung   = dr["Bezeichnung"].ToString();

                    // Stays 0 when nozzleType is null or the lookup throws, which selects one of
                    // the raw-number formats below.
                    long piFullPN = 0;
                    try
                    {
                        if (nozzleType != null)
                            piFullPN = nozzleType.getNozzlePartNumber(artikelnummer, spruehwinkel);
                    }
                    catch { /* fall through to raw number */ }

                    string partNumber;
                    if (piFullPN != 0)
                    {
                        // InvariantCulture keeps "." as the separator that is then removed. For
                        // example, a base of 123456 with an orifice of 0.25 inch gives "0.250",
                        // then "0250", then "123456D-0250". A zero orifice gives the "D-0000"
                        // suffix.
                        partNumber = blendeInch == 0
                            ? piFullPN + "D-0000"
                            : piFullPN + "D-" + blendeInch.ToString("N3", CultureInfo.InvariantCulture).Replace(".", "");
                    }
                    else if (SystemConfiguration.Nozzle.isDCMNozzle)
                    {
                        string raw = artikelnummer.ToString();
                        // Numbers longer than five digits are split after the fifth digit, so
                        // 1234567 becomes "12345-67". Shorter numbers stay unchanged.
                        partNumber = raw.Length > 5 ? raw.Substring(0, 5) + "-" + raw.Substring(5) : raw;
                    }
                    else
                    {
                        partNumber = artikelnummer.ToString();
                    }

                    // If the name mapping gives nothing, the catalog description is used, and that
                    // lookup returns the part number itself when there is no row.
                    string desc = NozzleData.BezeichnungToName(bezeichnung);
                    if (string.IsNullOrEmpty(desc))
                        desc = lookupDescription(partNumber);

                    // A repeat only increments count; the description and diameter from the first
                    // row with this part number are kept.
                    if (result.ContainsKey(partNumber))
                    {
                        result[partNumber].count++;
                    }
                    else
                    {
                        result[partNumber] = new NozzleEntry
                        {
                            partNumber  = partNumber,
                            description = desc,
                            count       = 1,
                            diameterMM  = nennweite
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.ViKING, "buildNozzlePartNumbers error: " + ex.Message);
            }

            return result;
        }

        // ---------------------------------------------------------------
        // Signs
        // ---------------------------------------------------------------

        private void addSigns(long _1, long _2)
        {
            // Each language with a positive count adds an outside sign and an inside sign at that
            // count, plus one cylinder sign. isArgon chooses between the argon and nitrogen
            // variants.
            bool isArgon = systemConfig.isArgon;
            long n;

            // For example, SignsEng = 2 adds 2 outside signs, 2 inside signs and 1 cylinder sign.
            n = velriRix.SignsEng;
            if (n > 0)
            {
                bomAdd(isArgon ? "24589"   : "24587",   isArgon ? "Outside Warning sign, Argon, English"           : "Outside Warning sign, Nitrogen, English",           n.ToString());
                bomAdd(isArgon ? "24590"   : "24588",   isArgon ? "Inside Warning sign, Argon, English"            : "Inside Warning sign, Nitrogen, English",            n.ToString());
                bomAdd("26407",                          "Cylinder Warning sign- English",                                                                                         "1");
            }

            n = velriRix.SignsFra;
            if (n > 0)
            {
                bomAdd(isArgon ? "24589-F" : "24587-F", isArgon ? "Outside Warning sign, Argon, French"            : "Outside Warning sign, Nitrogen, French",            n.ToString());
                bomAdd(isArgon ? "24590-F" : "24588-F", isArgon ? "Inside Warning sign, Argon, French"             : "Inside Warning sign, Nitrogen, French",             n.ToString());
                bomAdd("26407-F",                        "Cylinder Warning sign- French",                                                                                           "1");
            }

            n = velriRix.SignsEsp;
            if (n > 0)
            {
                bomAdd(isArgon ? "24589-S" : "24587-S", isArgon ? "Outside Warning sign, Argon, Spanish"           : "Outside Warning sign, Nitrogen, Spanish",           n.ToString());
                bomAdd(isArgon ? "24590-S" : "24588-S", isArgon ? "Inside Warning sign, Argon, Spanish"            : "Inside Warning sign, Nitrogen, Spanish",            n.ToString());
                bomAdd("26407-S",                        "Cylinder Warning sign- Spanish",                                                                                         "1");
            }
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        /// Resolves a DB qty token to a real count.
        /// CQ = container count.  M0/QRM = containerCount * reserveMultiplier.
        private static string resolveQtyToken(string qtyRaw, long containerCount, long reserveMultiplier)
        {
            // With 3 containers, a reserve multiplier of 2 and 4 zones: "CQ" gives 3, "CQ>1" gives
            // 1, "M0" and "QRM" give 6, "RM" gives 2, "QRM-1" gives 4 and "ZRM" gives 8. Unknown
            // tokens are returned unchanged, so their text goes into the BOM as it is.
            switch (qtyRaw)
            {
                case "CQ":
                    return containerCount.ToString();
                case "CQ>1":
                    // Wrench is only needed when there are 2+ containers
                    return containerCount > 1 ? "1" : "0";
                case "M0":
                    return (containerCount * reserveMultiplier).ToString();
                case "RM":
                    return reserveMultiplier.ToString();
                case "QRM":
                    return (containerCount * reserveMultiplier).ToString();
                case "QRM-1":
                    return ((containerCount - 1) * reserveMultiplier).ToString();
                case "ZRM":
                    return (table.selneRix.NumberOfZones * reserveMultiplier).ToString();
                default:
                    return qtyRaw;   // literal integer
            }
        }

        /// <summary>
        /// The superseded replacement runs before matching, so an old part number and its
        /// replacement merge into one line. Quantities are summed as integers, and text that does
        /// not parse counts as 0, so "??" plus "1" gives "1". The first description is kept, and an
        /// empty description is replaced by the part number.
        /// </summary>
        private void bomAdd(string pn, string desc, string qty)
        {
            pn = xReportsNamespace.ManifoldBomRules.replaceSuperseded(pn);
            foreach (billOfMaterial existing in bom)
            {
                if (existing.partNumber == pn)
                {
                    int.TryParse(existing.qty, out int qtyOld);
                    int.TryParse(qty, out int qtyNew);
                    existing.qty = (qtyOld + qtyNew).ToString();
                    return;
                }
            }

            bom.Add(new billOfMaterial(pn, desc.Length > 0 ? desc : pn, qty));
        }

        /// <summary>
        /// Returns the part number itself when the catalog has no row or the query fails.
        /// </summary>
        public string getStockListDescriptionFromPartNumber(string partNumber)
        {
            return lookupDescription(partNumber);
        }

        /// Returns both description and category for a part number from dm.obnenia{agentType}.
        public void getStockListDescriptionFromPartNumber(string partNumber, out string description, out string category)
        {
            // Two separate queries are run; a missing row gives the part number as the description
            // and an empty category.
            description = lookupDescription(partNumber);
            category    = lookupCategory(partNumber);
        }

        /// <summary>
        /// Queries the table for this instance's agent type. A failed query or a missing row
        /// returns the part number itself.
        /// </summary>
        private string lookupDescription(string partNumber)
        {
            try
            {
                object result = SqlUtils.executeScalar($@"SELECT description FROM dm.obnenia{_agentType}
                    WHERE partnumber = '{SqlUtils.fixText(partNumber)}' LIMIT 1", true);
                return result != null ? result.ToString() : partNumber;
            }
            catch
            {
                return partNumber;
            }
        }

        private string lookupCategory(string partNumber)
        {
            try
            {
                object result = SqlUtils.executeScalar($@"SELECT category FROM dm.obnenia{_agentType}
                    WHERE partnumber = '{SqlUtils.fixText(partNumber)}' LIMIT 1", true);
                return result != null ? result.ToString() : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Always queries the 1230 table, whatever the instance's agent type.
        /// </summary>
        private string lookupContainerSize(string partNumber)
        {
            try
            {
                object result = SqlUtils.executeScalar($@"SELECT size FROM dm.obnenia1230
                    WHERE partnumber = '{SqlUtils.fixText(partNumber)}' LIMIT 1", true);
                return result != null ? result.ToString() : "";
            }
            catch { return ""; }
        }

        // ---------------------------------------------------------------
        // Inner types
        // ---------------------------------------------------------------

        public class billOfMaterial
        {
            public string partNumber  { get; set; }
            public string description { get; set; }
            public string qty         { get; set; }

            /// Translated display value for UI
            public string DisplayDescription
            {
                get
                {
                    // Cylinder descriptions are translated through a "Cylinder {0}" template, with
                    // the rest of the text inserted untranslated. For example, "Cylinder 300 bar
                    // 80 L Argon" fills the template with "300 bar 80 L Argon". Other descriptions
                    // are translated whole, and null is looked up as an empty string.
                    if (description == null || !description.StartsWith("Cylinder ", StringComparison.Ordinal))
                        return ZenbeRel.res.Str(description ?? string.Empty);
                    return string.Format(ZenbeRel.res.Str("Cylinder {0}"), description.Substring("Cylinder ".Length));
                }
            }

            public billOfMaterial(string partNumber, string description, string qty)
            {
                this.partNumber  = partNumber;
                this.description = description;
                this.qty         = qty;
            }
        }
    }
}
