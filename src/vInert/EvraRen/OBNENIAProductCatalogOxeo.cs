/*
 * Builds a bill of materials for the inert-gas system and answers single-row lookups on the
 * obneniaOxeo table, using the shared connection in EvraRen.table.dbvelriRix, which must already
 * be open. createStockList adds a cylinder line, then runs one SELECT whose WHERE clause is put
 * together from the container count, the system configuration flags and the BOM options. It walks
 * the returned rows in sort order. Placeholder rows for nozzles, reducers, selector valves and
 * pressure relief are replaced by parts computed from design data, and the coded quantities of all
 * other rows are resolved. Every addition goes through bomAdd, which merges lines that share a
 * part number into the inherited bom list. createStockList never clears bom.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using EvraRen;

namespace EvraRen
{
    /// <summary>
    /// Product catalog for the inert-gas system, backed by the obneniaOxeo table. It fills the
    /// inherited bom list that createStockList builds up, and answers part and description lookups.
    /// </summary>
    public class OBNENIAProductCatalogOxeo : ProductCatalog
    {        
        /// <summary>
        /// Fills bom for one design. strAgent, lowercased, and strPsi pick rows by category and
        /// sub. containerCount and manifoldCount drive most quantities. The nozzles dictionary,
        /// when it is not empty, replaces the generic nozzle line. Fixed parts, bend tools and
        /// warning signs are added after the query rows.
        /// </summary>
        public override void createStockList(string strAgent,  string strPsi, long containerPartNumber, long containerCount, Dictionary<string, pnDesc> nozzles, double totalRequredAgent)
        {
          
                // Reducer
                string reducer = "reducer50";
                string guage = "gaugeNO";
                // Because this flag is true, the query always includes rows of category
                // noManifold.
                bool noManifold = true;
                long manifoldCount = 1;
                  // A reserve set doubles every manifold-dependent quantity. For example, with
                  // BOMReserve 1 and 3 containers, the cylinder line gets quantity 6 instead of 3.
                  // A single container never gets a reserve.
                  if (xDesignManagerData.table.velriRix.BOMReserve == 1 && containerCount > 1)
                    {
                        manifoldCount = 2;
                    }
                // The command runs on the one connection opened by table.open and is disposed when
                // the method finishes.
                using (SQLiteCommand cmd = new SQLiteCommand(EvraRen.table.dbvelriRix))
                {
           

                   // The clause ORs together several kinds of rows: agent rows for this psi, the
                   // nozzle placeholder, gauge rows, psi-independent agent rows (sub ''), parts
                   // and selector valves. It also takes the wrench row whose qty is '1' for a
                   // single container or 'CQ>1' otherwise, CF or PR discharge-hose and safety
                   // rows, pressure relief sub A, and the reducer for this psi. Agent, psi,
                   // reducer and gauge values are bound as parameters. The other values come from
                   // fixed literals.
                   cmd.CommandText = "SELECT partnumber,description,qty,sort,category from obneniaOxeo WHERE (category=:agent and sub=:psi) or(category='nozzle')  or (category =:guage_type and sub=:psi) or (category =:agent and sub='') or (category ='parts') or (category='selectorValve' ) or(category = 'wrench' and qty='" + (containerCount == 1 ? "1" : "CQ>1") + "')  or (category ='dischargehose' and sub='" + (xDesignManagerData.table.systemConfig.isOXEOCF? "CF":"PR")+ "') or(category='pressrelief' and sub='A') or " + (xDesignManagerData.table.systemConfig.isOXEOCF ? "" : "") +
                      "(category =:reducer and sub=:psi) " + 
                        (noManifold ? " or (category ='noManifold') " : "") +
                       (xDesignManagerData.table.systemConfig.isOXEOPR ? "or  (category='safetyPR' and sub=:psi ) " : "or (category='safetyCF')   ") +
                        (xDesignManagerData.table.velriRix.BOMManualRelease == 1 ? "or  (category = 'manualRelease') " : "") +
                        " or (category = 'safety' and sub='" + (xDesignManagerData.table.systemConfig.isOXEOCF ? "CF" : "PR") + "') ";
                        // singleTank rows are only requested when there is exactly one container.
                        if (containerCount == 1)
                        {
                            cmd.CommandText += " or (category = 'singleTank')  ";
                        }
                        // The safety kit adds its own rows. Only without the kit, and only with
                        // more than one zone, is part 4003404 requested instead.
                        if (xDesignManagerData.table.velriRix.BOMSafetyKit == 1)
                        {
                            cmd.CommandText += " or (category = 'safetyKit')  ";
                        }
                  else if (xDesignManagerData.table.selneRix.NumberOfZones > 1)
                      cmd.CommandText += " or (partnumber = '4003404')  ";
                  // Sorting fixes the order in which rows reach the loop below. Because bomAdd
                  // appends each new part number at the end, this is also the order of the BOM
                  // lines after the cylinder.
                  cmd.CommandText += " order by sort";


                    // Parameters use the ':' prefix that matches the names in the SQL text. The
                    // agent name is lowercased before it is compared with category.
                    cmd.Parameters.Add("agent", System.Data.DbType.String).Value = strAgent.ToLower();
                    cmd.Parameters.Add("psi", System.Data.DbType.String).Value = strPsi;
                    cmd.Parameters.Add("reducer", System.Data.DbType.String).Value = reducer;
                    cmd.Parameters.Add("guage_type", System.Data.DbType.String).Value = guage;

                    // The volume text ends with a space, so the cylinder description carries a
                    // double space before the agent name.
                    string cylinterVolume = xDesignManagerData.table.flask.Volumen.ToString() + " L ";

                    string cyliderPartNumber = xDesignManagerData.table.plant.FlaschenArtikelnummer.ToString();
                    // When BOMCanadaTanks is 1, a C suffix is appended to the cylinder part number
                    // to give a separate part.
                    if (xDesignManagerData.table.velriRix.BOMCanadaTanks == 1)
                    {
                        cyliderPartNumber += "C";
                    }
                    // The cylinder line is added before any query row, so it precedes every
                    // row-driven line. The pressure is cast to long and formatted with "####",
                    // which prints no leading zeros and prints an empty string for 0. Quantity
                    // example: 4 containers with a reserve gives "8".
                    bomAdd(cyliderPartNumber, "Cylinder " + ((long)xDesignManagerData.table.plant.Flaschendruck).ToString("####") + " bar " + cylinterVolume + " " + strAgent, (containerCount * manifoldCount).ToString());
                    // This using has no braces, so it covers the whole while loop, and the reader
                    // is disposed once all rows are read.
                    using (SQLiteDataReader sqlite_datareader = cmd.ExecuteReader())

                    while (sqlite_datareader.Read())
                    {
                        // Column order follows the SELECT: 0 partnumber, 1 description, 2 qty, 3
                        // sort, 4 category. qty is only read in the final branch, where it is
                        // needed.
                        string pn = sqlite_datareader.GetString(0);
                        string partDescription = sqlite_datareader.GetString(1);
                        Int64 sort = sqlite_datareader.GetInt64(3);
                        string category = sqlite_datareader.GetString(4);


                        // A row whose part number is the literal "nozzles" is a placeholder. It is
                        // expanded into actual nozzle lines here rather than added as it stands.
                        if (pn == "nozzles")
                        {
                            // With no piped nozzles, a single generic nozzle line is added with
                            // quantity "??". bomAdd parses that as 0 when it merges with another
                            // line of the same part number.
                            if (nozzles.Values.Count == 0)
                            {
                                string nozzle = "";
                                string nozzleDescription = "";
                                if (SystemConfiguration.Nozzle.isDCMNozzle)
                                {

                                    nozzle = "242450413";
                                    nozzleDescription = "DCM Nozzle";
                                }
                                else
                                {
                                    nozzleDescription = SystemConfiguration.Nozzle.currentNozzleInfo.LongDesc + " Nozzle ";
                                    // The part is chosen by whether the current nozzle's long
                                    // description contains "180".
                                    nozzle = (SystemConfiguration.Nozzle.currentNozzleInfo.LongDesc.Contains("180")) ? "934168-000" : "918749-000";
                                }
                                bomAdd(nozzle, nozzleDescription, "??");
                           
                                if (SystemConfiguration.Nozzle.isVNNozzle)
                                {
                                    bomAdd("??", "Nozzle wrench", "??");
                             }
                            }
                            else
                            {
                                // Each piped nozzle type is added with its own count. Entries that
                                // share a part number are summed by bomAdd.
                                foreach (pnDesc item in nozzles.Values)
                                {
                                    string nozzlePartNumber = item.partNumber;
                                    string nozzleDesc = item.description;
                                    int nozzleCount = item.count;
                                    bomAdd(nozzlePartNumber, nozzleDesc, nozzleCount.ToString());
                                }

                                if (SystemConfiguration.Nozzle.isVNNozzle)
                                {
                                    // One wrench is added per distinct nozzle diameter, and the
                                    // list remembers the diameters already handled. For example,
                                    // diameters 20, 20, 32 add the 3/4" and 1-1/4" wrenches once
                                    // each. Unknown diameters fall to a "??" line, and repeats of
                                    // that line merge in bomAdd.
                                    List<long> nozzleDiameters = new List<long>();
                                    foreach (pnDesc item in nozzles.Values)
                                    {
                                        long nozzleDiameter = item.diameter;
                                        if (!nozzleDiameters.Contains(nozzleDiameter))
                                        {
                                            nozzleDiameters.Add(nozzleDiameter);
                                            switch (nozzleDiameter)
                                            {
                                                case 15: bomAdd("25099", "1/2\" VN Nozzle Wrench", "1"); break;
                                                case 20: bomAdd("25100", "3/4\" VN Nozzle Wrench", "1"); break;
                                                case 25: bomAdd("25101", "1\" VN Nozzle Wrench", "1"); break;
                                                case 32: bomAdd("25232", "1-1/4\" VN Nozzle Wrench", "1"); break;
                                                case 40: bomAdd("25233", "1-1/2\" VN Nozzle Wrench", "1"); break;
                                                default: bomAdd("??", "VN Nozzle Wrench", "1"); break;
                                            }
                                        }
                                    }
                                }
                            }

                        }
                        else if(partDescription.Contains("Reducer") )
                        {
                            // CF systems take no reducer. continue skips to the next row without
                            // adding anything.
                            if (xDesignManagerData.table.systemConfig.isOXEOCF)
                                continue;

                            // Reducers placed in the pipe drawing take precedence. Only when there
                            // are none is a generic reducer chosen from the cylinder data, in a
                            // quantity equal to BomZones.
                            Dictionary<string, pnDesc> reducers = xDesignManagerData.table.pipe.getReducers();
                            if (reducers.Values.Count == 0)
                            {
                                // A FlaschenAnzahl of 1 selects a 3/4" reducer, and any other
                                // value selects a 2" one. A Flaschendruck of exactly 200 selects
                                // the 2901 variant, and any other value selects 4350.
                                if (xDesignManagerData.table.plant.FlaschenAnzahl == 1)
                                {
                                    if (xDesignManagerData.table.plant.Flaschendruck== 200)
                                        bomAdd("25011-xxxx", @"¾"" NPT 2901 Pressure Reducer" , xDesignManagerData.table.velriRix.BomZones.ToString());
                                    else
                                        bomAdd("25012-xxxx", @"¾"" NPT 4350 Pressure Reducer", xDesignManagerData.table.velriRix.BomZones.ToString());
                               } else
                                {
                                    if (xDesignManagerData.table.plant.Flaschendruck == 200)
                                        bomAdd("25015-xxxx", @"2"" NPT 2901 Pressure Reducer", xDesignManagerData.table.velriRix.BomZones.ToString());
                                    else
                                        bomAdd("25014-xxxx", @"2"" NPT 4350 Pressure Reducer", xDesignManagerData.table.velriRix.BomZones.ToString());
                                }

                            }
                            else
                            {
                                // Each piped reducer counts once. Equal part numbers are summed by
                                // bomAdd.
                                foreach (pnDesc item in reducers.Values)
                                {

                                    bomAdd(item.partNumber, item.description, "1");
                                }
                            }
                        }
                        else if(partDescription.Contains("Selector Valve"))
                        {
                            // A lockout valve is wanted when either the lockout or the safety-kit
                            // option is 1, but never when FlaschenAnzahl is 1.
                            bool isLockValve = (xDesignManagerData.table.velriRix.BOMLockOutValve == 1 || xDesignManagerData.table.velriRix.BOMSafetyKit==1)?true:false;
                            if (xDesignManagerData.table.plant.FlaschenAnzahl == 1)
                                isLockValve = false;
                            xDesignManagerData.table.selneRix.getAllNetworkNodesNodes(true);
                            long valveCount = xDesignManagerData.table.selneRix.NumberOfZones;
                            string vcString = valveCount.ToString();
                            // With a single zone no selector valve is added, only a lockout valve
                            // when one is wanted.
                            if (valveCount == 1  )
                            {

                                if (isLockValve)
                                {
                                    // CF with more than one FlaschenAnzahl sizes the lockout valve
                                    // to the manifold pipe. A single one always gets the 1" valve.
                                    if (xDesignManagerData.table.systemConfig.isOXEOCF)
                                    {
                                        if (xDesignManagerData.table.plant.FlaschenAnzahl > 1)
                                        {
                                            addCFLockOutValve();
                                        }
                                        else
                                        {
                                            bomAdd("4005115D", "1\" CF Lockout Valve", "1");
                                        }
                                    }
                                    else
                                        bomAdd("24768", "2\" PR Lockout Valve", vcString); // OXEO PR
                                }
                            }
                            else if(xDesignManagerData.table.systemConfig.isOXEOPR)
                            {
                                // PR multi-zone systems get one fixed 2" selector valve per zone,
                                // plus an MZ-1 note line with quantity 1.
                                bomAdd("24815", "2\" PR Selector Valve", vcString); // OXEO PR
                                if (isLockValve)
                                {
                                    bomAdd("24768", "2\" PR Lockout Valve", vcString); // OXEO PR
                                }
                                bomAdd("MZ-1", "Please contact technical services for specific ordering information", "1");
                            }
                            else
                            {
                                // CF multi-zone systems use the selector valves placed in the pipe
                                // drawing. With none placed, it falls back to 2" valves, one per
                                // zone.
                                Dictionary<string, pnDesc> valves = xDesignManagerData.table.pipe.getSelectorValves();
                                if (valves.Count == 0)
                                {
                                    bomAdd("934715D", "2\" CF Selector Valve", vcString);
                                    if (isLockValve)
                                    {
                                        bomAdd("4005117D", "2\" CF Lockout Valve", vcString);
                                    }
                                    bomAdd("MZ-1", "Please contact technical services for specific ordering information", "1");

                                }
                                else
                                {
                                    
                                    foreach (pnDesc item in valves.Values)
                                    {
                                        // Diameters match the inch sizes named in the
                                        // descriptions. Each piped valve adds quantity 1, and the
                                        // optional lockout of the same size is added with it.
                                        switch(item.diameter)
                                        {
                                            case 25: bomAdd("934713D", "1\" CF Selector Valve", "1");
                                                if (isLockValve)
                                                    bomAdd("4005115D", "1\" CF Lockout Valve ", "1");
                                                break;
                                            case 40: bomAdd("934714D", "1 1/2\" CF Selector Valve", "1");
                                                if (isLockValve)
                                                    bomAdd("4005116D", "1 1/2\" CF Lockout Valve", "1");
                                                break;
                                            case 50: bomAdd("934715D", "2\" CF Selector Valve", "1");
                                                if (isLockValve)
                                                    bomAdd("4005117D", "2\" CF Lockout Valve", "1");
                                                break;
                                            case 65: bomAdd("934826D", "2 1/2\" CF Selector Valve", "1");
                                                if (isLockValve)
                                                    bomAdd("4005082D", "2 1/2\" CF Lockout Valve", "1");
                                                break;
                                            case 80: bomAdd("934827D", "3\" CF Selector Valve", "1");
                                                if (isLockValve)
                                                    bomAdd("4005083D", "3\" CF Lockout Valve", "1");
                                                break;
                                            case 100: bomAdd("934828D", "4\" CF Selector Valve", "1");
                                                if (isLockValve)
                                                    bomAdd("4005084D", "4\" CF Lockout Valve", "1");
                                                break;
                                            default: bomAdd("?", "unknown size CF Selector Valve", "1");
                                                if (isLockValve)
                                                    bomAdd("?", "unknown size CF Lockout Valve", "1"); break;
                                        }
                                    }
                                    // The MZ-1 note is added once after all valves. A second add
                                    // of the same part would be merged into a count of 2 by
                                    // bomAdd.
                                    bomAdd("MZ-1", "Please contact technical services for specific ordering information", "1");
                                }
                            }
                        }
                        else if (category.Contains("pressrelief"))
                        {
                            // The pressure-relief count is worked out by container count and
                            // safety kit. One container gives 1 with the kit or 0 without. More
                            // containers give 2 with the kit or 1 without.
                            string safetyCountStr = "0";
                            if (containerCount == 1)
                            {
                                safetyCountStr = (xDesignManagerData.table.velriRix.BOMSafetyKit==1) ? "1" : "0";
                            }
                            if ((containerCount > 1))
                            {
                                safetyCountStr = (xDesignManagerData.table.velriRix.BOMSafetyKit == 1) ? "2" : "1";
                            }
                            if (containerCount > 1)
                            {
                                safetyCountStr = (xDesignManagerData.table.velriRix.BOMSafetyKit == 1) ? "2" : "1";
                            }

                            // More than one zone overrides the count with zones plus one. For
                            // example, 3 zones give "4".
                            if (xDesignManagerData.table.selneRix.NumberOfZones > 1)
                            {
                                safetyCountStr = (xDesignManagerData.table.selneRix.NumberOfZones + 1).ToString();
                            }

                            // A count of "0" leaves this part out of the BOM.
                            if (safetyCountStr != "0")               
                                bomAdd(pn, partDescription, safetyCountStr);
                        } else
                        {
                            // Every other row carries a quantity code in its qty column, and that
                            // code is resolved against the design here.
                            string qty = sqlite_datareader.GetString(2);
                            switch (qty)
                            {
                                // Rows coded -1 or 0 are skipped entirely through continue.
                                case "-1":
                                    continue;
                                case "0":
                                    continue;
                                // M0 and QRM mean one per container per manifold set, for example
                                // 3 containers with a reserve give 6.
                                case "M0":
                                    qty = (containerCount * manifoldCount).ToString(); break;
                                case "QRM":
                                    qty = (containerCount * manifoldCount).ToString(); break;
                                case "RM":
                                    qty = (manifoldCount).ToString(); break;
                                // ZRM means one per zone per manifold set.
                                case "ZRM":
                                    qty = (xDesignManagerData.table.selneRix.NumberOfZones * manifoldCount).ToString(); break;
                                case "CQ":
                                    qty = (containerCount).ToString(); break;
                                // CQ>1 gives 1 only for more than one container. For a single
                                // container the "0" result is dropped by the check below.
                                case "CQ>1":
                                    qty = (containerCount > 1) ? "1" : "0"; break;
                                // For a single container, QRM-1 works out to 0, so the row is
                                // dropped.
                                case "QRM-1":
                                    qty = ((containerCount - 1) * manifoldCount).ToString(); break;
                                case "ZONE":
                                    qty = (containerCount == 1) ? "0": xDesignManagerData.table.selneRix.NumberOfZones.ToString(); break;
                                // M3 uses integer division: 7 containers give 2, or 4 with a
                                // reserve.
                                case "M3":
                                    qty = (containerCount / 3 * manifoldCount).ToString(); break;
                                // M2 is the remainder after groups of three: 7 containers give 7 -
                                // 2*3 = 1, and 3 containers give 0, which is dropped.
                                case "M2":
                                    Int64 temp = containerCount / 3;
                                    qty = ((containerCount - temp * 3) * manifoldCount).ToString(); break;
                                // Any other code is used as the literal quantity text, even when
                                // it is not numeric.
                                default:
                                    break;
                            }
                            // Only the exact string "0" is dropped. Numeric results above 0 and
                            // uncoded texts are added.
                            if (qty != "0")
                                bomAdd(pn, partDescription, qty);

                        }
                    }
                // The pilot-line bend tool is only needed with more than one container. The
                // agent-line tool is always added.
                if (containerCount > 1)
                {
                    bomAdd("26408", "Pilot Line Hose Radius Bend Tool", "1");
                }
                bomAdd("26412", "Agent Line Radius Bend Tool", "1");

                    // BOM Documents

                    bool isArgon = xDesignManagerData.table.systemConfig.isArgon;
                    
                    // For each language, a positive sign count adds outside and inside warning
                    // signs in that quantity, argon or nitrogen according to isArgon. One cylinder
                    // sign is added per language whatever the count. French and Spanish parts use
                    // the -F and -S suffixes.
                    Int64 value = xDesignManagerData.table.velriRix.SignsEng;
                    if (value > 0)
                    {
                        if (isArgon)
                        {
                            bomAdd("24589", @"Outside Warning sign, Argon, English", value.ToString());
                            bomAdd("24590", @"Inside Warning sign, Argon, English", value.ToString());
                        }
                        else
                        {
                            bomAdd("24587", @"Outside Warning sign, Nitrogen, English", value.ToString());
                            bomAdd("24588", @"Inside Warning sign, Nitrogen, English", value.ToString());
                        }
                        bomAdd("26407", @"Cylinder Warning sign- English", "1");
                    }
                   value = xDesignManagerData.table.velriRix.SignsFra;
                    if (value > 0)
                    {
                        if (isArgon)
                        {
                            bomAdd("24589-F", @"Outside Warning sign, Argon, French", value.ToString());
                            bomAdd("24590-F", @"Inside Warning sign, Argon, French", value.ToString());
                        }
                        else
                        {
                            bomAdd("24587-F", @"Outside Warning sign, Nitrogen, French", value.ToString());
                            bomAdd("24588-F", @"Inside Warning sign, Nitrogen, French", value.ToString());
                        }
                        bomAdd("26407-F", @"Cylinder Warning sign- French", "1");
                    }
                  value = xDesignManagerData.table.velriRix.SignsEsp;
                    if (value > 0)
                    {
                        if (isArgon)
                        {
                            bomAdd("24589-S", @"Outside Warning sign, Argon, Spanish", value.ToString());
                            bomAdd("24590-S", @"Inside Warning sign, Argon, Spanish", value.ToString());
                        }
                        else
                        {
                            bomAdd("24587-S", @"Outside Warning sign, Nitrogen, Spanish", value.ToString());
                            bomAdd("24588-S", @"Inside Warning sign, Nitrogen, Spanish", value.ToString());
                    }
                        bomAdd("26407-S", @"Cylinder Warning sign- Spanish" , "1");

                }
           }
        }



        /// <summary>
        /// Finds an existing line by exact, case-sensitive part number and adds the two quantities
        /// to it. The first description is kept. Text that int.TryParse rejects, such as "??",
        /// counts as 0, so "2" and "3" give "5" while "??" and "??" give "0". A new part number is
        /// appended at the end.
        /// </summary>
        private void bomAdd(string pn, string desc, string qty)
        {
            foreach (ProductCatalog.billOfMaterial item in bom)
            {
                if (item.partNumber == pn)
                {
                    int oldQty;
                    int.TryParse(item.qty.ToString(), out oldQty);
                    int newQty;
                    int.TryParse(qty, out newQty);
                    item.qty = (oldQty + newQty).ToString();
                    return;
                }
            }
            bom.Add(new ProductCatalog.billOfMaterial(pn, desc, qty));
        }
        
        /// <summary>
        /// Sizes the CF lockout valve to the manifold pipe diameter. An unrecognised diameter falls
        /// back to the 1" valve.
        /// </summary>
        private void addCFLockOutValve()
        {
            long d = xDesignManagerData.table.pipe.getManifoldPipeDiameter();
            switch (d)
            {
                case 25:bomAdd("4005115D", "1\" CF Lockout Valve ", "1");
                    break;
                case 40:bomAdd("4005116D", "1 1/2\" CF Lockout Valve", "1");
                    break;
                case 50:bomAdd("4005117D", "2\" CF Lockout Valve", "1");
                    break;
                case 65:bomAdd("4005082D", "2 1/2\" CF Lockout Valve", "1");
                    break;
                case 80:bomAdd("4005083D", "3\" CF Lockout Valve", "1");
                    break;
                case 100:bomAdd("4005084D", "4\" CF Lockout Valve", "1");
                    break;
                default:bomAdd("4005115D", "1\" CF Lockout Valve ", "1");
                    break;
            }
        }
        /// <summary>
        /// ExecuteScalar returns the first column of the first matching row. When there is no row
        /// or any exception occurs, the part number itself is returned, so callers always get a
        /// string back. A null part number is bound as an empty string.
        /// </summary>
        public override string getStockListDescriptionFromPartNumber(string partNumber)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(EvraRen.table.dbvelriRix))
                {
                    cmd.CommandText = "SELECT description from obneniaOxeo WHERE partnumber=:partnumber";
                    cmd.Parameters.Add("partnumber", System.Data.DbType.String).Value = partNumber ?? "";
                    object res = cmd.ExecuteScalar();
                    if (res==null) return partNumber;
                    return res.ToString();
                }

            }
            catch
            {
                return partNumber;
            }
        }
        /// <summary>
        /// Both outputs start empty. Only the first matching row is read. When there is no row,
        /// GetString throws and the catch leaves both values empty. If only the category read
        /// fails, description is filled and category stays empty.
        /// </summary>
        public override void getStockListDescriptionFromPartNumber(string partNumber, out string description, out string category)
        {
            description = "";
            category = "";
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(EvraRen.table.dbvelriRix))
                {
                    cmd.CommandText = "SELECT description,category from obneniaOxeo WHERE partnumber=:partnumber";
                    cmd.Parameters.Add("partnumber", System.Data.DbType.String).Value = partNumber ?? "";
                    using (SQLiteDataReader sqlite_datareader = cmd.ExecuteReader())
                    {
                    sqlite_datareader.Read();
                    description = sqlite_datareader.GetString(0);
                    category = sqlite_datareader.GetString(1);
                    return;
                    }
                }

            }
            catch
            {
            }
        }
        /// <summary>
        /// psi is appended verbatim to the SQL text after the category condition, so it must be
        /// empty or text that continues the WHERE clause. Only the first row is returned, and any
        /// error leaves both outputs empty.
        /// </summary>
        public override void getStockListItemFromCategory(string category, out string partnumber, out string description, string psi = "")
        {
            partnumber = "";
            description = "";
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(EvraRen.table.dbvelriRix))
                {
                    cmd.CommandText = "SELECT partnumber,description from obneniaOxeo WHERE category=:category";
                    cmd.CommandText += psi;
                    cmd.Parameters.Add("category", System.Data.DbType.String).Value = category ?? "";
                    using (SQLiteDataReader sqlite_datareader = cmd.ExecuteReader())
                    while (sqlite_datareader.Read())
                    {
                        partnumber = sqlite_datareader.GetString(0);
                        description = sqlite_datareader.GetString(1);
                        return;
                    }
                }

            }
            catch
            {
            }
        }


        /// <summary>
        /// The category argument is matched against the sub column, and only the first matching row
        /// is returned. There is no try/catch here, so database errors reach the caller, unlike the
        /// other lookups.
        /// </summary>
        public override void getStockListItemFromSub(string category, out string partnumber, out string description)
        {
            partnumber = "";
            description = "";
            using (SQLiteCommand cmd = new SQLiteCommand(EvraRen.table.dbvelriRix))
            {
                cmd.CommandText = "SELECT partnumber,description from obneniaOxeo WHERE sub=:sub";
                cmd.Parameters.Add("sub", System.Data.DbType.String).Value = category ?? "";
                using (SQLiteDataReader sqlite_datareader = cmd.ExecuteReader())
                while (sqlite_datareader.Read())
                {
                    partnumber = sqlite_datareader.GetString(0);
                    description = sqlite_datareader.GetString(1);
                    return;
                }
            }
        }
    }
}
