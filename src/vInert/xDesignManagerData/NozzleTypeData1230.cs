/*
 * Reads nozzle catalogue rows from the design-manager SQLite database and resolves nozzle part
 * numbers for this nozzle family. Catalogue queries are filtered by the configured agent name, by
 * the regional standard ("NPT/ANSI" in the Americas, "ISO" elsewhere) and, for the detail queries,
 * by the current nozzle's SprayAngle value as Typ. read loads the rows into dt and converts their
 * millimetre dimensions to inches in place. validPartNumber and getPartNumber log a fatal message
 * and return 0 when no row matches. get180List and get360List share one lazily built cache that
 * buildNozzleList fills with part numbers split by spray angle; once built, later calls reuse it
 * without querying again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using BelsaVia;
using ZenbeRel;

namespace xDesignManagerData
{
    public class NozzleTypeData1230 : NozzleTypeData //table.nozzleType1230
    {
        /// <summary>
        /// Null until buildNozzleList runs. That method always fills this list and valid360Nozzles
        /// together.
        /// </summary>
        private List<long> valid180Nozzles;
        private List<long> valid360Nozzles;
        public NozzleTypeData1230()
        {
        }

        public override void read()
        {
            using (var c = new SQLiteCommand(table.dbDesignManager))
            {
                // Gewinde, DNText, Duese and Blende are constant columns, so every row carries
                // those fields. DNText starts blank and is filled in per row below.
                c.CommandText = @"select  ArtNr,'NPT' as Gewinde,Typ,Name,DN,' ' DNText,Spruehwinkel,Bohrungszahl,Bohr_min,Bohr_max,D_i,MaxMenge_25_bar,MaxMenge_42_50_bar,0 as Duese,0.0 as Blende from Duesen  where Duesenart=:Duesenart and Norm =:Norm and Typ =:Typ";

                c.Parameters.Add("Duesenart", DbType.String).Value = (table.systemConfig.agentName);
                // The same region rule picks the Norm value in every query in this class.
                c.Parameters.Add("Norm", DbType.String).Value = (table.config.isAmericas ? "NPT/ANSI" : "ISO");
                c.Parameters.Add("Typ", DbType.String).Value = (SystemConfiguration.Nozzle.currentNozzleInfo.SprayAngle);

                SQLiteDataReader r = c.ExecuteReader();
                dt = new DataTable();
                dt.Load(r);
            }
            // dt is reloaded from the database on each read, so the mm-to-inch conversions below
            // run once per load and never on values already converted.
            foreach (DataRow currentRow in this.dt.Rows)
            {
                // Each record is made current before the property assignments that follow.
                row = currentRow;
                DNText = ConvertMetricImperialCAA.convertMetricImperialCAA.mapMmToInch(DN);
                D_i = ConvertMetricImperialCAA.convertMetricImperialCAA.MmToInch((double)D_i);
                Bohr_min = ConvertMetricImperialCAA.convertMetricImperialCAA.MmToInch(Bohr_min);
                Bohr_max = ConvertMetricImperialCAA.convertMetricImperialCAA.MmToInch(Bohr_max);
                // The displayed name gets the inch size and unit appended. For example, a row
                // named "N" with DNText "x" becomes "N x " followed by strInch.
                Name = (Name + " " + DNText + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch);
            }
        }

        /// <summary>
        /// Succeeds only when the current nozzle is NCD1230Brass or NCD1230SS and partNumber exists
        /// as a key in DuesenNovec; it then returns that same key. Any other nozzle id throws
        /// inside the try, and an empty result makes Rows[0] throw. Both cases are caught, logged
        /// as fatal and return 0.
        /// </summary>
        public override long validPartNumber(long partNumber)
        {
            try
            {
                DataTable dt = new DataTable();
                using (var c = new SQLiteCommand(table.dbDesignManager))
                {
                    var q = "";
                    if ((SystemConfiguration.Nozzle.currentNozzleInfo.NozzleId == SystemConfiguration.Nozzle.eNozzle.NCD1230Brass) || (SystemConfiguration.Nozzle.currentNozzleInfo.NozzleId == SystemConfiguration.Nozzle.eNozzle.NCD1230SS))
                    {
                        q = "select  key as NozzlePartNumber from DuesenNovec where key=" + partNumber.ToString();
                    }
                    else
                    {
                        throw new Exception("Unknown nozzle type in getPartNumber");
                    }
                    c.CommandText = q;
                    SQLiteDataReader r = c.ExecuteReader();
                    dt.Load(r);
                    return (long)dt.Rows[0]["NozzlePartNumber"];
                }
            }
            catch
            {
                log.fatal(log.eApp.DESIGN_MANAGER, "A suitable nozzle was not found!", false);
                return 0;
            }
        }
        /// <summary>
        /// Maps the pipe diameter to a nozzle DN through the override below (which falls back to
        /// 50). It then matches agent, norm, DN, spray angle and Typ, and returns the ArtNr of the
        /// first matching row. When no row matches, Rows[0] throws, the failure is logged and 0 is
        /// returned.
        /// </summary>
        public override long getPartNumber(long sprayAngle, long diameterMM)
        {
            DataTable dt = new DataTable();
            using (var c = new SQLiteCommand(table.dbDesignManager))
            {
                var nozzleDiameter = getNozzlDiameterGivenPipeDiameter(diameterMM);
                c.CommandText = @"select Name,ArtNr from Duesen where Duesenart=:Duesenart AND Norm=:Norm AND DN=:DN AND Spruehwinkel=:Spruehwinkel and Typ=:Typ";

                c.Parameters.Add("Duesenart", DbType.String).Value = (table.systemConfig.agentName);
                c.Parameters.Add("Norm", DbType.String).Value = (table.config.isAmericas ? "NPT/ANSI" : "ISO");
                c.Parameters.Add("Typ", DbType.String).Value = (SystemConfiguration.Nozzle.currentNozzleInfo.SprayAngle);
                c.Parameters.Add("DN", DbType.Int32).Value = (nozzleDiameter);
                c.Parameters.Add("Spruehwinkel", DbType.Int32).Value = (sprayAngle);

                SQLiteDataReader r = c.ExecuteReader();
                dt.Load(r);
            }
            try
            {
                return (int)(long)dt.Rows[0]["ArtNr"];
            }
            catch
            {
                log.fatal(log.eApp.DESIGN_MANAGER, "A suitable nozzle was not found!", false);
                return 0;
            }
        }

        /// <summary>
        /// Returns the cached list when present. Otherwise it builds both lists and returns the 180
        /// one.
        /// </summary>
        public override List<long> get180List()
        {
            if (this.valid180Nozzles != null)
            {
                return this.valid180Nozzles;
            }
            buildNozzleList();
            return this.valid180Nozzles;
        }

        public override List<long> get360List()
        {
            if (this.valid360Nozzles != null)
            {
                return this.valid360Nozzles;
            }
            buildNozzleList();
            return this.valid360Nozzles;
        }

        /// <summary>
        /// Uses a single query filtered only by agent and norm, with no Typ or DN condition. Each
        /// call replaces both lists with new ones. If a cast fails partway, the error is logged and
        /// the lists keep what was added so far. Because they are then non-null, the getters will
        /// not rebuild them.
        /// </summary>
        public void buildNozzleList()   //create a list of part numbers rather than read a new set of data.
        {
            DataTable dt = new DataTable();
            using (var c = new SQLiteCommand(table.dbDesignManager))
            {
                c.CommandText = @"select ArtNr,Spruehwinkel from Duesen where Duesenart=:Duesenart AND Norm=:Norm ";

                c.Parameters.Add("Duesenart", DbType.String).Value = table.systemConfig.agentName;
                c.Parameters.Add("Norm", DbType.String).Value = (table.config.isAmericas ? "NPT/ANSI" : "ISO");
                SQLiteDataReader r = c.ExecuteReader();
                dt.Load(r);
            }
            try
            {
                this.valid180Nozzles = new List<long>();
                this.valid360Nozzles = new List<long>();

                foreach (DataRow row in dt.Rows)
                {
                    // Only an angle of exactly 180 goes to the 180 list. Every other angle,
                    // whatever its value, is put in the 360 list.
                    if ((long)row["Spruehwinkel"] == 180)
                    {
                        this.valid180Nozzles.Add((long)row["ArtNr"]);
                    }
                    else
                    {
                        this.valid360Nozzles.Add((long)row["ArtNr"]);
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.DESIGN_MANAGER, "Could not read nozzles? " + ex.Message, true);
            }
        }

        /// <summary>
        /// Uses the base mapping but substitutes 50 when the base returns 0. For example, a pipe
        /// diameter the base cannot map yields nozzle DN 50.
        /// </summary>
        public override long getNozzlDiameterGivenPipeDiameter(long pipeDiameterMM)
        {
            var i = base.getNozzlDiameterGivenPipeDiameter(pipeDiameterMM);
            if (i == 0)
            { return 50; }
            return i;
        }
    }
}
