/*
 * Supplies nozzle catalogue data for inert-gas systems from the DuesenInert table and the
 * nozzle-to-orifice mapping DuesenBlendenZuordnung, for either VN or DCM nozzles as selected in
 * SystemConfiguration.Nozzle. read loads all nozzles of the current type into dt and converts
 * their mm sizes to inches. The lookup methods turn a pipe diameter and spray angle, or an orifice
 * and spray angle, into a nozzle part number, and log and return 0 when nothing matches. The 180
 * and 360 degree part-number lists are built on demand and cached until the agent changes.
 * setNozzle rewrites nozzle part numbers in the project's Duesen table from the design manager
 * database, while the CO2 class throws for both read and part-number lookup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using BelsaVia;
using System.Linq;



namespace xDesignManagerData
{


    public class NozzleTypeDataCO2 : NozzleTypeData
    {

        public NozzleTypeDataCO2()
        {

        }
        public override void read()
        {
            throw new Exception("Unsupported NozzleTypeDataCO2");
        }

        public override long getPartNumber(long sprayAngle, long diameterMM)
        {
            throw new Exception("Unsupported NozzleTypeDataCO2");
        }

    }

    public class NozzleTypeDataOxeo : NozzleTypeData
    {
        private List<long> valid180Nozzles;
        private List<long> valid360Nozzles;


        /// <summary>
        /// Reads the current row's Duesenbeiwert; assignments are ignored.
        /// </summary>
        public override double Duesenbeiwert { get { return (double)row["Duesenbeiwert"]; } set { } }






        /// <summary>
        /// Subscribes to the static agent-changed event so that a change of agent clears the cached
        /// nozzle lists; the event keeps a reference to this instance.
        /// </summary>
        public NozzleTypeDataOxeo() : base()
        {
            xDesignManagerData.Configuration.agentChangedEvent += SystemConfig_agentChangedEvent;
        }

        /// <summary>
        /// Setting both caches to null makes the next get180List or get360List call rebuild them
        /// for the new agent.
        /// </summary>
        private void SystemConfig_agentChangedEvent(long agent)
        {
            valid180Nozzles = null;
            valid360Nozzles = null;
        }



        public override void read()
        {
           // DNText, Bohrungszahl, Bohr_min, Bohr_max and the MaxMenge columns are placeholders;
           // DNText is filled in the loop below.
           string sql = "select ArtNr,Typ,Bezeichnung as Name,Nennweite as DN ,' ' DNText" +
                ",0 Bohrungszahl,0.0 Bohr_min,0.0 Bohr_max,Di as D_i, 0.0 MaxMenge_25_bar,0.0 MaxMenge_42_50_bar,Duesenbeiwert ";

            // VN nozzles are joined to the orifice mapping for spray angle, nozzle part number and
            // thread, limited to NPT. DCM nozzles get a fixed 360 angle, nozzle part number 0 and
            // NPT thread.
            if (SystemConfiguration.Nozzle.isVNNozzle)
            {
                sql = sql + ",DuesenInert.Blende, Spruehwinkel,Duese,D.Gewinde" +
                    " from DuesenInert join DuesenBlendenZuordnung as d on artNr = d.Blende where Typ = 'VN' and Gewinde= 'NPT'";
            }
            else if (SystemConfiguration.Nozzle.isDCMNozzle)
            {
                sql = sql + ",DuesenInert.Blende,360 as Spruehwinkel,0 as Duese,'NPT' as Gewinde" +
                    " from DuesenInert where Typ='DCM' ";
            }
            else
            {
                // This throw is outside the try, so it reaches the caller without the prefix added
                // in the catch below.
                throw new Exception("Unknown nozzle type in getPartNumber");
            }



            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbDesignManager))
                {
                    cmd.CommandText = sql;


                    SQLiteDataReader dbr = cmd.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(dbr);
                }

                // Converts each row in place: sizes in mm become inch values, and names become
                // display names.
                foreach (DataRow row in dt.Rows)
                {
                    // Setting this.row lets the property setters write into each row in turn;
                    // after the loop, row is left on the last row.
                    this.row = row;
                    DNText = ConvertMetricImperialCAA.convertMetricImperialCAA.mapMmToInch(DN);
                    D_i = ConvertMetricImperialCAA.convertMetricImperialCAA.MmToInch((double)D_i);
                    Blende = ConvertMetricImperialCAA.convertMetricImperialCAA.MmToInch(Blende);
                    Name = NozzleData.BezeichnungToName(Name);
                    long temp = Spruehwinkel;
                }
            }
            catch (Exception e)
            {
                // Any query or conversion failure is rethrown as a new exception whose message is
                // prefixed with the class and method name.
                throw new Exception("NozzleTypeDataOxeo read " + e.Message);
            }

        }


        /// <summary>
        /// Confirms that a nozzle part number exists for the current type: DCM nozzles are looked
        /// up in DuesenInert, VN nozzles in the mapping's Duese column. Found part numbers are
        /// returned unchanged. An empty result makes Rows[0] throw, and that, like an unknown
        /// nozzle type, is logged and returns 0.
        /// </summary>
        public override long validPartNumber(long partNumber)
        {
            try
            {
                System.Data.DataTable dt = new System.Data.DataTable();

                using (SQLiteCommand cmd = new SQLiteCommand(table.dbDesignManager))
                {

                    string sql = "";
                    if (SystemConfiguration.Nozzle.isDCMNozzle)
                    {
                        sql = "select ArtNr as NozzlePartNumber from DuesenInert where ArtNr=" + partNumber.ToString();
                    }
                    else if (SystemConfiguration.Nozzle.isVNNozzle)
                    {
                        sql = "select Duese as NozzlePartNumber from DuesenBlendenZuordnung where Duese=" + partNumber.ToString();
                    }
                    else
                    {
                        throw new Exception("Unknown nozzle type in getPartNumber");
                    }


                    cmd.CommandText = sql;
                    SQLiteDataReader dbr = cmd.ExecuteReader();
                    dt.Load(dbr);

                    return (long)dt.Rows[0]["NozzlePartNumber"];
                }
            }
            catch
            {
                log.fatal(log.eApp.Revit, "A suitable nozzle was not found!", false);
                return 0;
            }
        }



        /// <summary>
        /// Use pipe size and spray angle to identify the nozzle part number
        /// </summary>
        public override long getPartNumber(long sprayAngle, long diameterMM)
        {
            try
            {
                System.Data.DataTable dt = new System.Data.DataTable();

                using (SQLiteCommand cmd = new SQLiteCommand(table.dbDesignManager))
                {

                    // The pipe diameter is first rounded up to a nozzle size; a VN nozzle on a 22
                    // mm pipe is looked up at 25.
                    long nozzleDiameter = getNozzlDiameterGivenPipeDiameter(diameterMM);

                    string sql = "";
                    if (SystemConfiguration.Nozzle.isDCMNozzle)
                    {
                        // The DCM lookup uses only the nominal size and ignores sprayAngle; ArtNr
                        // is aliased Duese so both branches are read the same way below.
                        sql = "select ArtNr as Duese,ArtNr, Bezeichnung as Name  from DuesenInert where Nennweite=" + nozzleDiameter.ToString() + " and  Typ='DCM'";
                    }
                    else if (SystemConfiguration.Nozzle.isVNNozzle)
                    {
                        // The VN lookup needs size, spray angle, type VN and NPT thread to match.
                        sql = "select Duese,ArtNr,Bezeichnung as Name  from DuesenInert join DuesenBlendenZuordnung as d on artNr = d.Blende  where Nennweite=" + nozzleDiameter.ToString() + " and Spruehwinkel=" + sprayAngle.ToString() + " and Typ='VN' and Gewinde='NPT'";
                    }
                    else
                    {
                        throw new Exception("Unknown nozzle type in getPartNumber");
                    }


                    cmd.CommandText = sql;
                    SQLiteDataReader dbr = cmd.ExecuteReader();
                    dt.Load(dbr);
                }




                // The first matching row wins; an empty result throws here and falls to the catch,
                // which logs and returns 0.
                return (int)(long)dt.Rows[0]["Duese"];



            }
            catch
            {
                log.fatal(log.eApp.Revit, "A suitable nozzle was not found!", false);
                return 0;
            }
        }



        /// <summary>
        /// The first call after construction or after an agent change builds both lists together.
        /// </summary>
        public override List<long> get180List()
        {
            if (valid180Nozzles != null) return valid180Nozzles;
            buildNozzleList();
            return valid180Nozzles;
        }
        public override List<long> get360List()
        {
            if (valid360Nozzles != null) return valid360Nozzles;
            buildNozzleList();
            return valid360Nozzles;
        }

        /// <summary>
        /// Fills both caches from one query. For DCM, every nozzle goes to the 360 list. Otherwise
        /// each mapped nozzle with the region's thread is split by spray angle: 180 to one list,
        /// any other angle to the 360 list.
        /// </summary>
        public void buildNozzleList()
        {
            DataTable dt = new DataTable();

            using (SQLiteCommand cmd = new SQLiteCommand(table.dbDesignManager))
            {
                if (SystemConfiguration.Nozzle.currentNozzleInfo.NozzleId == SystemConfiguration.Nozzle.eNozzle.DCM)
                {
                    cmd.CommandText = "select ArtNr as Duese, 360 as Spruehwinkel from DuesenInert where Typ='DCM'";
                }
                else
                {
                    // group by Duese yields one row per nozzle part number, so a nozzle mapped to
                    // several orifices appears only once.
                    cmd.CommandText = "select Duese,Spruehwinkel from DuesenBlendenZuordnung where Gewinde=:Gewinde group by Duese";
                }

                // The thread is NPT for the Americas configuration and ISO otherwise; the DCM
                // query does not use the :Gewinde parameter.
                cmd.Parameters.Add("Gewinde", DbType.String).Value = table.config.isAmericas ? "NPT" : "ISO";
                SQLiteDataReader dbr = cmd.ExecuteReader();
                dt.Load(dbr);
            }


            // Only the split is guarded: a failed query above propagates and leaves the caches as
            // they were, while a bad cast here is logged and can leave the lists partly filled.
            try
            {
                valid180Nozzles = new List<long>();
                valid360Nozzles = new List<long>();

                foreach (DataRow dr in dt.Rows)
                {
                    if ((long)dr["Spruehwinkel"] == 180) valid180Nozzles.Add((long)dr["Duese"]);
                    else valid360Nozzles.Add((long)dr["Duese"]);
                }

             }
            catch (Exception e)
            {
                log.fatal(log.eApp.Revit, "Could not read nozzles? " + e.Message, true);
            }
        }





        /// <summary>
        /// Returns the nominal size DN of a part number in DuesenInert, or 0 when it has no row; a
        /// failing query is not caught.
        /// </summary>
        public override long getDiameter(long partNumber)
        {
            DataTable dt = new DataTable();
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbDesignManager))
            {

                cmd.CommandText = "select Bezeichnung as Name, ArtNr,Nennweite as DN from DuesenInert where ArtNr=:ArtNr";
                cmd.Parameters.Add("ArtNr", DbType.Int32).Value = partNumber;
                SQLiteDataReader dbr = cmd.ExecuteReader();
                dt.Load(dbr);

            }


            try
            {
                return (long)dt.Rows[0]["DN"];
             }
            catch
            {
                return 0;
            }

        }

        /// <summary>
        /// Rounds a pipe diameter up to a nozzle nominal size. DCM offers only 15 and 20, so
        /// anything over 15 mm maps to 20. Other nozzles step through 15, 20, 25 and 32 and stop at
        /// 40, so 26 mm gives 32 and 50 mm gives 40.
        /// </summary>
        public override long getNozzlDiameterGivenPipeDiameter(long pipeDiameterMM)
        {

            if (SystemConfiguration.Nozzle.currentNozzleInfo.NozzleId == SystemConfiguration.Nozzle.eNozzle.DCM)
            {
                if (pipeDiameterMM <= 15) return 15;                     return 20;
               
            }

            if (pipeDiameterMM <= 15) return 15;
            if (pipeDiameterMM <= 20) return 20;
            if (pipeDiameterMM <= 25) return 25;
            if (pipeDiameterMM <= 32) return 32;
            return 40;
        }

        /// <summary>
        /// Fills Duese_Artnr in every project Duesen row from the design manager mapping, matched
        /// on orifice part number, thread and spray angle, all inside one transaction; VN
        /// configurations return without changes.
        /// </summary>
        public override void setNozzle()
        {
            if (SystemConfiguration.Nozzle.isVNNozzle) return;
            using (System.Data.SQLite.SQLiteTransaction tran = table.dbProject.BeginTransaction())
            {
                using (SQLiteCommand prjCmd = new SQLiteCommand(table.dbProject))
                {
                    // Attaches the design manager database as d so the update can read its
                    // mapping. Single quotes in the path are doubled to keep the SQL string
                    // literal intact, and a null path becomes an empty one.
                    prjCmd.CommandText = "ATTACH  '" + (ConfigData.designManagerDatPath ?? "").Replace("'", "''") + "' as d;";
                    prjCmd.ExecuteNonQuery();


                    prjCmd.CommandText = "select Artikelnummer,Duese_Artnr,Spruehwinkel,Gewinde from Duesen";
                    SQLiteDataReader dbrp = prjCmd.ExecuteReader();
                    System.Data.DataTable dtt = new System.Data.DataTable();
                    dtt.Load(dbrp);

                    foreach (DataRow drr in dtt.Rows)
                    {
                        // When the mapping has no match, the subquery yields NULL, and NULL is
                        // written to Duese_Artnr.
                        prjCmd.CommandText = "update Duesen set " +
                                 " Duese_Artnr= (select Duese from d.DuesenBlendenZuordnung where Blende=:Blende and Gewinde=:Gewinde and Spruehwinkel=:Spruehwinkel)" +
                                 " where  Artikelnummer=:Blende";
                        prjCmd.Parameters.Add("Blende", DbType.Int32).Value = (long)drr["Artikelnummer"];
                        prjCmd.Parameters.Add("Spruehwinkel", DbType.Int32).Value = (long)drr["Spruehwinkel"];
                        // Any thread text containing ISO maps to ISO; every other value maps to
                        // NPT.
                        prjCmd.Parameters.Add("Gewinde", DbType.String).Value = ((string)drr["Gewinde"]).Contains("ISO") ? "ISO" : "NPT";
                        prjCmd.ExecuteNonQuery();
                    }



                    // The commit comes before DETACH, so the detach runs with no transaction open.
                    tran.Commit();

                    prjCmd.CommandText = "DETACH  d;";
                    prjCmd.ExecuteNonQuery();
                }

            }
        }



        /// <summary>
        /// Finds the nozzle for an orifice part number and spray angle in the mapping, limited to
        /// NPT thread. The first match is returned; no match is logged and returns 0.
        /// </summary>
        public override long getNozzlePartNumber(long orificePn, long sprayAngle)
        {

            try
            {
                System.Data.DataTable dt = new System.Data.DataTable();

                using (SQLiteCommand cmd = new SQLiteCommand(table.dbDesignManager))
                {


                    string sql = "select Duese from DuesenBlendenZuordnung where Blende = " +
                        orificePn.ToString() + " and Spruehwinkel=" + sprayAngle
                        .ToString() + " and Gewinde='NPT'";
                    cmd.CommandText = sql;
                    SQLiteDataReader dbr = cmd.ExecuteReader();
                    dt.Load(dbr);
                    return (int)(long)dt.Rows[0]["Duese"];
                }
            }
            catch
            {
                log.fatal(log.eApp.Revit, "A suitable nozzle was not found!", false);
                return 0;
            }
        }



        

    }
}
