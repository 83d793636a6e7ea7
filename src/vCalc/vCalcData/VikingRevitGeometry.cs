/*
 * Stores and reloads triangulated model geometry in the vikingRevitGeometry table of the project
 * database. read turns each row into a Triangle and groups the triangles by element type. If that
 * query fails once, create rebuilds an empty table and the query runs again; a second failure is
 * rethrown. write drops and recreates the table before running SQL passed in by the caller, so any
 * earlier geometry is discarded. executeSql logs errors instead of throwing them.
 */
using System.Data;
using System.Data.SQLite;
using ExtractGeometry;
using BelsaVia;

namespace vCalcData
{
    /// <summary>
    /// Triangulated model geometry stored in the project database
    /// </summary>
    public class VikingRevitGeometry
    {
        /// <summary>
        /// Triangles keyed by element type. Each read rebuilds this from scratch, so it stays empty
        /// when the table has no rows.
        /// </summary>
        public Dictionary<ExtractedGeometryType, List<ExtractGeometry.Triangle>> extractedGeometries;
        public DataTable dt;

        public DataRow row { get; set; }


        public VikingRevitGeometry()
        {
        }
        public void read()
        {
            int attempt = 0;
            extractedGeometries = new Dictionary<ExtractedGeometryType, List<Triangle>>();
            // The loop runs at most twice. Setting attempt to 2 ends it after a successful load,
            // and the catch increments it after a failure.
            while (attempt < 2)
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = "select * from vikingRevitGeometry";
                    try
                    {
                        SQLiteDataReader rdr = command.ExecuteReader();
                        dt = new DataTable();
                        dt.Load(rdr);
                        if (dt.Rows.Count > 0)
                        {
                            foreach (DataRow row in dt.Rows)
                            {
                                // ElementType is stored as a 64-bit integer and narrowed to int
                                // before the enum cast. A number with no matching enum member is
                                // kept as it is.
                                ExtractedGeometryType type = (ExtractedGeometryType)(int)(long)row["ElementType"];
                                if (!this.extractedGeometries.ContainsKey(type))
                                {
                                    extractedGeometries[type] = new List<Triangle>();
                                }
                                extractedGeometries[type].Add(new Triangle((double)row["X0"], (double)row["Y0"], (double)row["Z0"], (double)row["X1"], (double)row["Y1"], (double)row["Z1"], (double)row["X2"], (double)row["Y2"], (double)row["Z2"]));
                            }
                        }
                        attempt = 2;
                    }
                    catch (Exception)
                    {
                        // Because of the post-increment, the first failure sees 0, recreates the
                        // table and loops again, while a second failure sees 1 and rethrows.
                        // Recreating the table drops any rows it held.
                        if (attempt++ < 1)
                        {
                            create();
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }            
        }
        public void create()
        {
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                // Both statements run in one command, so any existing table and its rows are
                // dropped before the empty table is created.
                command.CommandText = "DROP TABLE IF EXISTS vikingRevitGeometry;";
                command.CommandText += "create table vikingRevitGeometry (ElementType LONG, X0 DOUBLE, Y0 DOUBLE, Z0 DOUBLE,  X1 DOUBLE, Y1 DOUBLE, Z1 DOUBLE, X2 DOUBLE, Y2 DOUBLE, Z2 DOUBLE);";
                command.ExecuteNonQuery();
            }
        }

        public void write(string sql)
        {
            // The table is emptied first, so afterwards it holds only what sql itself inserts.
            create();
            executeSql(sql);            
        }

        public void executeSql(string strSql)
        {
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = strSql;
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at fatal level and not rethrown, so execution continues in the
                // caller.
                log.fatal(log.eApp.vCalcRevit, "Table vikingRevitGeometry, executeSql error:" + ex.Message, true);
            }
        }
    }
}
