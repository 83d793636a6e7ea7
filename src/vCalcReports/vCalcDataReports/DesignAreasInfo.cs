/*
 * Holds the sprinkler and water-supply details of the current design area as one row of the
 * design_area_info table and exposes them as properties for report display. Constructing it
 * creates that table if needed and keeps it in step with design_areas; read then loads the row
 * whose id matches table.designAreas.Id. Most setters write through write(), which updates the
 * in-memory row and saves that single column at once, while the NoWrite variants change only the
 * row. The str properties return localized labels, with unit labels picked by the metric setting,
 * and some read totals from table.results.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Windows;
using BelsaVia;
using ZenbeRel;

namespace vCalcDataReports
{
    public class DesignAreasInfo
    {
        /// <summary>
        /// Null until read finds a matching row or setRow supplies one; the getters cast directly
        /// from it, so they need a loaded row.
        /// </summary>
        public DataRow row;
        public DataTable dt;
        /// <summary>
        /// Passed to utils.saveNow and used in read's query; createTable and GetPlotImageBase64
        /// spell the table name out themselves.
        /// </summary>
        public readonly string TableName = "design_area_info";

        public string RemoteAreaLocation
        {
            get { return (string)row["remote_area_location"]; }
            set
            {
                // Goes through write, which saves only when the value differs from the row's
                // current one.
                write("remote_area_location", value);
            }
        }

        public string Occupancy
        {
            get { return (string)row["occupancy"]; }
            set
            {
                write("occupancy", value);
            }
        }
        /// <summary>
        /// sprinkler density in gallons per ft squared
        /// </summary>
        public double SprinklerDensity
        {
            // The cast requires the REAL column to come back as a double.
            get { return (double)row["sprinkler_density"]; }
            set
            {
                write("sprinkler_density", value);
            }
        }
        /// <summary>
        /// sprinkler density in gallons per ft squared
        /// </summary>
        public double SprinklerDensityNoWrite
        {
            get { return (double)row["sprinkler_density"]; }
            set
            {
                // Changes only the in-memory row. A later SprinklerDensity set to the same value
                // is then seen as unchanged by write and is not saved.
                row["sprinkler_density"] = value;
            }
        }
        /// <summary>
        /// area in ft squared
        /// </summary>
        public double Area
        {
            get { return (double)row["area"]; }
            set
            {
                write("area", value);
            }
        }
        /// <summary>
        /// area in ft squared
        /// </summary>
        public double AreaNoWrite
        {
            get { return (double)row["area"]; }
            set
            {
                row["area"] = value;
            }
        }

        /// <summary>
        /// sprinkler coverage in ft squared
        /// </summary>
        public double Coverage
        {
            get { return (double)row["coverage"]; }
            set
            {
                write("coverage", value);
            }
        }
        /// <summary>
        /// sprinkler coverage in ft squared
        /// </summary>
        public double CoverageNoWrite
        {
            get { return (double)row["coverage"]; }
            set
            {
                row["coverage"] = value;
            }
        }
        public string SprinklerType
        {
            get { return (string)row["sprinkler_type"]; }
            set
            {
                write("sprinkler_type", value);
            }
        }

        public string SprinklerCount
        {
            get
            {
                try
                {
                    // Counts the rows of table.sprinklers instead of reading the stored
                    // sprinkler_count column; if that table is not loaded the exception is
                    // swallowed and the count reads as "0".
                    return table.sprinklers.dt.Rows.Count.ToString();
                }
                catch
                {
                    return "0";
                }
            }
        }

        public string InRackDemand
        {
            get { return (string)row["in_rack_demand"]; }
            set
            {
                write("in_rack_demand", value);
            }
        }


        public string SystemType
        {
            get { return (string)row["system_type"]; }
            set
            {
                write("system_type", value);
            }
        }

        public string VolumeDry
        {
            get { return (string)row["volume_dry"]; }
            set
            {
                write("volume_dry", value);
            }
        }
        public string WaterDate
        {
            get { return (string)row["water_date"]; }
            set
            {
                write("water_date", value);
            }
        }

        public string WaterLocation
        {
            get { return (string)row["water_location"]; }
            set
            {
                write("water_location", value);
            }
        }

        public string WaterSource
        {
            get { return (string)row["water_source"]; }
            set
            {
                write("water_source", value);
            }
        }

        /// <summary>
        /// string for "remote area location" data field
        /// </summary>
        public string strRemoteAreaLocation
        {
            get { return res.Str("Remote Area Location"); }
        }

        public string strOccupancy
        {
            get { return res.Str("Occupancy"); }
        }

        public string strSprinklerDensity
        {
            get { return res.Str("Density"); }
        }
        public string strSprinklerDensityUnits
        {
            get { return ConvertMetricImperial.strGpmFt2; }
        }

        public string strArea
        {
            get { return res.Str("Area"); }
        }
        public string strAreaUnits
        {
            // Evaluated on every get, so switching between metric and imperial changes the label
            // without rereading.
            get { return ConvertMetricImperial.isMetric ? res.Str("m²") : res.Str("ft²"); }
        }

        public string strCoverage
        {
            get { return res.Str("Coverage"); }
        }
        public string strCoverageUnits
        {
            get { return ConvertMetricImperial.isMetric ? res.Str("m²") : res.Str("ft²"); }
        }

        public string strSprinklerType
        {
            get { return res.Str("Sprinkler Type"); }
        }
        public string strSprinklerCount
        {
            get { return res.Str("Sprinkler Count"); }
        }

        public string strInRackDemand
        {
            get { return res.Str("In-Rack Demand"); }
        }
        public string HoseStreams
        {
            get { 
                try
                {
                    // Taken from table.results rather than the hose_streams column; any failure
                    // there shows "0".
                    return table.results.strHoseAllowance;
                }
                catch
                {
                    return "0";
                }
            }
        }
        public string strHoseStreams
        {
            get { return res.Str("Hose Streams"); }
        }
        public string strSystemType
        {
            get { return res.Str("System Type"); }
        }

        public string strVolumeDry
        {
            get { return res.Str("Volume Dry"); }
        }
        public string strVolumeDryUnits
        {
            get { return ConvertMetricImperial.isMetric ? res.Str("L") : res.Str("gal"); }
        }
        public string strWaterDate
        {
            get { return res.Str("Water Date"); }
        }

        public string strWaterLocation
        {
            get { return res.Str("Water Location"); }
        }

        public string strWaterSource
        {
            get { return res.Str("Water Source"); }
        }

        public string strTotalWater
        {
            // Built at each get from the total demand and system pressure that table.results holds
            // at that moment.
            get { return res.Str("Total water required (including hose streams)") + " " + table.results.strTotalDemand + " @ " + table.results.strSystemPressure; }
        }
        public string strSupplyTotalPsi
        {
            get { return res.Str("Supply w/ Hose") + " " + table.results.strSourcePsiTotal; }
        }
        public string strSupplyPsi
        {
            get { return res.Str("Supply ") + " " + table.results.strSourcePsi; }
        }
        public string strSafety
        {
            get { return res.Str("Safety margin ") + " " + table.results.strSafeTyMargin; }
        }
        public string strSafetyHose
        {
            get { return res.Str("Safety margin /w hose ") + table.results.strSafeTyMarginHose; }
        }

        public string lblSupplyPsi
        {
            // Joins the supply label without and with hose streams on one line, separated by
            // spaces.
            get { return strSupplyPsi + "      " + strSupplyTotalPsi; }
        }
        public string lblSafety
        {
            get { return strSafety + "      " + strSafetyHose; }
        }

        public DesignAreasInfo()
        {

            // Runs before any read so the table normally exists and has rows for the design areas
            // by the time read queries it.
            createTable();
        }

        public void setRow(DataRow r)
        {
            row = r;
        }

        public void read()
        {
            // Depends on table.designAreas already holding a current row, since its Id getter
            // casts that row's id.
            string sqlQuery = "select * from " + TableName + " where id=" + table.designAreas.Id.ToString();
            dt = SqlUtils.read(sqlQuery);
            // No match leaves row null, which write treats as a cue to read again.
            if (dt != null && dt.Rows.Count > 0)
                row = dt.Rows[0];
            else
                row = null;
        }

        private void createTable()
        {
            try
            {
                // Create the design_area_info table for sprinkler data
                string createTableSql = @"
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
                        water_source TEXT DEFAULT ''
                    );";

                // IF NOT EXISTS lets this run on every construction without touching an existing
                // table.
                SqlUtils.executeNonQuery(createTableSql);

                // Check if design_areas table exists first
                string checkTableSql = "SELECT name FROM sqlite_master WHERE type='table' AND name='design_areas'";
                // A null scalar is taken to mean there is no design_areas table yet, in which case
                // syncing is skipped.
                object tableExists = SqlUtils.executeScalar(checkTableSql, false);

                // Only populate if design_areas table exists
                if (tableExists != null)
                {
                    // Adds a row for each design area that has none, seeding remote_area_location
                    // with the area's name and the rest with empty or zero values. For example,
                    // with design areas 1, 2 and 3 and an info row only for 1, rows 2 and 3 are
                    // inserted.
                    string populateSql = @"
                        INSERT INTO design_area_info 
                        (id, remote_area_location, occupancy, sprinkler_density, area, coverage, 
                         sprinkler_type, sprinkler_count, in_rack_demand, hose_streams, system_type, 
                         volume_dry, water_date, water_location, water_source)
                        SELECT 
                            da.id, da.name, '', 0.0, 0.0, 0.0, '', '0', '', '0', '', '', '', '', ''
                        FROM design_areas da
                        WHERE NOT EXISTS (
                            SELECT 1 FROM design_area_info dai 
                            WHERE dai.id = da.id
                        );";

                    SqlUtils.executeNonQuery(populateSql);

                    // Removes info rows whose design area is gone, so after both statements the
                    // ids match design_areas one to one.
                    string deleteOrphanedSql = @"
                        DELETE FROM design_area_info 
                        WHERE id NOT IN (SELECT id FROM design_areas);";

                    SqlUtils.executeNonQuery(deleteOrphanedSql);

                }
            }
            catch (Exception e)
            {
                // Failures are only logged as warnings, so construction still succeeds and read
                // may then find no row.
                log.warn(log.eApp.COMMON, "createTable() design_area_info error: " + e.Message);
            }
        }



        /// <summary>
        /// index is a column name in design_area_info; newVal is stored in the row and saved for
        /// that column of the row's id.
        /// </summary>
        private void write(string index, object newVal)
        {
            
            if (row == null)
            {
                // Lazily loads the current design area's row; if none exists the value is dropped
                // without saving.
                read();
                if (row == null)
                    return;
            }

        
            // Equals on the boxed values skips the save when nothing changed; a DBNull cell never
            // equals a value, so it is always written.
            if (row[index].Equals(newVal)) return;

            // The row is updated before saving so getters return the new value at once.
            row[index] = newVal;
       
            // Saves just this one column for this row's id.
            utils.saveNow(TableName, row["id"], index, newVal);
        }

        /// <summary>
        /// Returns the stored plot image of a design area as a PNG data URL, or an empty string
        /// when none is stored.
        /// </summary>
        public string GetPlotImageBase64(long designAreaId)
        {
             string sql = $"select plot_image from design_area_info where id= {designAreaId}";
  
            object result = SqlUtils.executeScalar(sql,true);

            // Return as data URL
            if (!string.IsNullOrEmpty(result as string))
            {
                return $"data:image/png;base64,{result.ToString()}";
            }

            return "";
        }
    }
}
