/*
 * Keeps one row of the design_area_info SQLite table in memory for whichever design area
 * table.designAreas.Id currently points at, and exposes its columns as typed properties. Each
 * project change other than a close runs createTable, which makes sure the table exists and
 * deletes rows that no longer have a matching design_areas id. read loads the row. Most setters go
 * through write, which loads the row if needed, skips unchanged values and persists each change
 * with utils.saveNow. The display-string properties localize labels through res.Str and pick units
 * from ConvertMetricImperial.isMetric, and the summary labels pull their values from
 * table.results.
 */
using System;
using System.Data;
using ZenbeRel;
using BelsaVia;
using vCalc.helpers; // Required for fileManager

namespace vCalcData
{
    public class DesignAreasInfo
    {   
        /// <summary>
        /// Used as the table name in read's select and as the table argument to utils.saveNow.
        /// </summary>
        public readonly string TableName = "design_area_info";

        /// <summary>
        /// Holds the single loaded row, or null when read found no row for the current design area.
        /// Getters index it without a null check, so they need a successful read first.
        /// </summary>
        public DataRow row; 
        /// <summary>
        /// Result of the most recent read, kept alongside row.
        /// </summary>
        public DataTable dt;

        // --- Properties (Getters and Setters) ---
        public string RemoteAreaLocation
        {
            get { return (string)row["remote_area_location"]; }
            set { write("remote_area_location", value); }
        }

        public string Occupancy
        {
            get { return (string)row["occupancy"]; }
            set { write("occupancy", value); }
        }

        public double SprinklerDensity
        {
            get { return (double)row["sprinkler_density"]; }
            set { write("sprinkler_density", value); }
        }
        /// <summary>
        /// Assigns only to the in-memory row and never calls saveNow, so the value is not persisted
        /// by this class and is replaced on the next read.
        /// </summary>
        public double SprinklerDensityNoWrite
        {
            get { return (double)row["sprinkler_density"]; }
            set { row["sprinkler_density"] = value; }
        }

        public double Area
        {
            get { return (double)row["area"]; }
            set { write("area", value); }
        }
        public double AreaNoWrite
        {
            get { return (double)row["area"]; }
            set { row["area"] = value; }
        }

        public double Coverage
        {
            get { return (double)row["coverage"]; }
            set { write("coverage", value); }
        }
        public double CoverageNoWrite
        {
            get { return (double)row["coverage"]; }
            set { row["coverage"] = value; }
        }

        public string SprinklerType
        {
            get { return (string)row["sprinkler_type"]; }
            set { write("sprinkler_type", value); }
        }

        public string SprinklerCount
        {
            get
            {
                // Counts the rows currently loaded in table.sprinklers.dt rather than reading the
                // sprinkler_count column. Any exception, for example an unloaded table, yields
                // "0".
                try { return table.sprinklers.dt.Rows.Count.ToString(); }
                catch (Exception) { return "0"; }
            }
        }

        public string InRackDemand
        {
            get { return (string)row["in_rack_demand"]; }
            set { write("in_rack_demand", value); }
        }

        public string SystemType
        {
            get { return (string)row["system_type"]; }
            set { write("system_type", value); }
        }

        public string VolumeDry
        {
            get { return (string)row["volume_dry"]; }
            set { write("volume_dry", value); }
        }

        public string WaterDate
        {
            get { return (string)row["water_date"]; }
            set { write("water_date", value); }
        }

        public string WaterLocation
        {
            get { return (string)row["water_location"]; }
            set { write("water_location", value); }
        }

        public string WaterSource
        {
            get { return (string)row["water_source"]; }
            set { write("water_source", value); }
        }

        // --- Display Strings ---
        public string strRemoteAreaLocation => res.Str("Remote Area Location");
        public string strOccupancy => res.Str("Occupancy");
        public string strSprinklerDensity => res.Str("Density");
        public string strSprinklerDensityUnits => ConvertMetricImperial.strGpmFt2;
        public string strArea => res.Str("Area");
        /// <summary>
        /// Chooses m² when metric is active, otherwise ft²; strCoverageUnits and strVolumeDryUnits
        /// follow the same rule.
        /// </summary>
        public string strAreaUnits => ConvertMetricImperial.isMetric ? res.Str("m²") : res.Str("ft²");
        public string strCoverage => res.Str("Coverage");
        public string strCoverageUnits => ConvertMetricImperial.isMetric ? res.Str("m²") : res.Str("ft²");
        public string strSprinklerType => res.Str("Sprinkler Type");
        public string strSprinklerCount => res.Str("Sprinkler Count");
        public string strInRackDemand => res.Str("In rack demand");
        public string strHoseStreams => res.Str("Hose streams");
        public string strSystemType => res.Str("System Type");
        public string strVolumeDry => res.Str("Volume Dry");
        public string strVolumeDryUnits => ConvertMetricImperial.isMetric ? res.Str("L") : res.Str("gal");
        public string strWaterDate => res.Str("Water Date");
        public string strWaterLocation => res.Str("Water Location");
        public string strWaterSource => res.Str("Water Source");

        public string HoseStreams 
        {
            // Any exception from reading table.results yields "0".
            get { try { return table.results.strHoseAllowance; } catch (Exception) { return "0"; } }
        }

        /// <summary>
        /// Builds the label as the localized prefix, the total demand, " @ " and then the system
        /// pressure. Unlike HoseStreams, this and the following summary strings have no exception
        /// guard.
        /// </summary>
        public string strTotalWater => res.Str("Total water required (including hose streams)") + " " + table.results.strTotalDemand + " @ " + table.results.strSystemPressure;
        public string strSupplyTotalPsi => res.Str("Supply w/ Hose") + " " + table.results.strSourcePsiTotal;
        public string strSupplyPsi => res.Str("Supply ") + " " + table.results.strSourcePsi;
        public string strSafety => res.Str("Safety Margin ") + " " + table.results.strSafeTyMargin;
        public string strSafetyHose => res.Str("Safety margin /w hose ") + table.results.strSafeTyMarginHose;
        /// <summary>
        /// Joins the supply and supply-with-hose strings with six spaces so both fit on one label.
        /// </summary>
        public string lblSupplyPsi => (strSupplyPsi + "      " + strSupplyTotalPsi);
        public string lblSafety => (strSafety + "      " + strSafetyHose);
        // --- Constructor & Setup ---
        public DesignAreasInfo()
        {
            // Subscribes to a static event, so the event keeps this instance referenced and calls
            // createTable on every project change.
            vCalc.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // A close needs no table work.
            if (action == "close") { return; }
            createTable();
        }

        private void createTable()
        {
            try
            {
                // IF NOT EXISTS makes the call harmless when it repeats on each project open. The
                // id column is matched against design_areas ids below and in read.
                SqlUtils.executeNonQuery(@"
                    CREATE TABLE IF NOT EXISTS design_area_info (
                        id INTEGER PRIMARY KEY,
                        remote_area_location TEXT DEFAULT '',
                        occupancy TEXT DEFAULT '',
                        sprinkler_density REAL DEFAULT 0.0,
                        area REAL DEFAULT 0.0,
                        coverage REAL DEFAULT 0.0,
                        sprinkler_type TEXT DEFAULT '',
                        sprinkler_count TEXT DEFAULT '0',
                        in_rack_demand TEXT DEFAULT '',
                        hose_streams TEXT DEFAULT '0',
                        system_type TEXT DEFAULT '',
                        volume_dry TEXT DEFAULT '',
                        water_date TEXT DEFAULT '',
                        water_location TEXT DEFAULT '',
                        water_source TEXT DEFAULT '',
                        plot_image TEXT ''
                    );");

                // --- Clean up orphans ---
                // Only delete orphaned info if the design_areas table actually exists
                var checkMain = SqlUtils.executeScalar("SELECT name FROM sqlite_master WHERE type='table' AND name='design_areas'", false);
                // A null scalar means no table named design_areas exists. Running the delete's
                // subquery then would fail, so the cleanup is skipped.
                if (checkMain != null)
                {
                    SqlUtils.executeNonQuery(@"
                        DELETE FROM design_area_info 
                        WHERE id NOT IN (SELECT id FROM design_areas);");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged as warnings and are not rethrown, so project opening
                // continues.
                log.warn(log.eApp.vCalc, "createTable() design_area_info error: " + ex.Message);
            }
        }

        // --- SQLite Read/Write Methods ---
        public void read()
        {
            // The id comes from the currently selected design area, so that selection has to be
            // set before read is called.
            string sql = "select * from " + TableName + " where id=" + table.designAreas.Id.ToString();
            dt = SqlUtils.read(sql);

            // If nothing matches, row is cleared so no previously loaded area is used.
            if (dt != null && dt.Rows.Count > 0)
            {
                // Only the first row is used; id is the primary key, so there is at most one
                // match.
                row = dt.Rows[0];
            }
            else
            {
                row = null;
            }
        }

        /// <summary>
        /// Central setter path: ensure a row, compare, update memory, then persist the single
        /// column.
        /// </summary>
        private void write(string index, object newVal)
        {
            // Loads the row lazily. If there is still no row, the value is dropped without an
            // error.
            if (row == null) { read(); if (row == null) return; }

            // Equals compares the boxed values, so setting Area to 12.5 when it already holds 12.5
            // writes nothing.
            if (row[index].Equals(newVal)) { return; }
            
            row[index] = newVal;
            // Persists only this column, keyed by table name, row id and column name.
            utils.saveNow(TableName, row["id"], index, newVal);
        }

        /// <summary>
        /// Targets the given id rather than the loaded row and does not update row in memory.
        /// fixText is applied to the image text before it is embedded in the statement.
        /// </summary>
        public void SavePlotImageToDatabase(long designAreaId, string base64Image)
        {
            string query = $"UPDATE design_area_info SET plot_image = '{SqlUtils.fixText(base64Image)}' WHERE id = {designAreaId}";
            SqlUtils.executeNonQuery(query);
        }
    }
}
