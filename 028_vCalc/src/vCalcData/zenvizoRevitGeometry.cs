/*
 * Loads stored triangles from the project SQLite database into lists grouped by element type, and
 * replaces the table's contents on write. read() fills extractedGeometries and keeps the raw rows
 * in dt. When the query fails, read() calls create() to make an empty table and queries again, so
 * a missing table reads as no geometry. write() always drops and recreates the table before
 * running the caller's SQL, so each write starts from an empty table.
 */
using ExtractGeometry;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using BelsaVia;

namespace vCalcData
{
    public class ZenvizoRevitGeometry
    {
        /// <summary>
        /// Filled by read(); each key holds every triangle whose stored ElementType maps to it, in
        /// row order.
        /// </summary>
        public Dictionary<ExtractedGeometryType, List<Triangle>> extractedGeometries;
        public DataTable dt;
        public DataRow row { get; set; }
        public ZenvizoRevitGeometry()
        {
        }
        public void read()
        {
            int tries = 0;
            extractedGeometries = new Dictionary<ExtractedGeometryType, List<Triangle>>();
            // At most two attempts: a success sets tries to 2, and each failure increments it
            // before recreating the table.
            while (tries < 2)
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "select * from zenvizoRevitGeometry";

                    try
                    {
                        SQLiteDataReader reader = cmd.ExecuteReader();
                        dt = new DataTable();
                        dt.Load(reader);
                        if (dt.Rows.Count > 0)
                        {
                            foreach (DataRow row in dt.Rows)
                            {
                                // The integer column arrives boxed as a long, so it is unboxed as
                                // long before narrowing to int for the enum cast.
                                var type = (ExtractedGeometryType)(int)(long)row["ElementType"];
                                if (!extractedGeometries.ContainsKey(type))
                                {
                                    extractedGeometries[type] = new List<Triangle>();
                                }
                                extractedGeometries[type].Add(new Triangle((double)row["X0"], (double)row["Y0"], (double)row["Z0"],
                                    (double)row["X1"], (double)row["Y1"], (double)row["Z1"],
                                    (double)row["X2"], (double)row["Y2"], (double)row["Z2"]));
                            }
                        }
                        tries = 2;
                    }
                    catch (Exception)
                    {
                        if (tries++ < 2) create();
                        else throw;
                    }
                }
            }
        }
        public void create()
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))

            {
                // Both statements run in one command, and any rows already stored are discarded.
                cmd.CommandText = "DROP TABLE IF EXISTS zenvizoRevitGeometry;";
                cmd.CommandText += "create table zenvizoRevitGeometry (ElementType LONG, X0 DOUBLE, Y0 DOUBLE, Z0 DOUBLE,  X1 DOUBLE, Y1 DOUBLE, Z1 DOUBLE, X2 DOUBLE, Y2 DOUBLE, Z2 DOUBLE);";
                int res = cmd.ExecuteNonQuery();
            }
        }
        public void write(string sql)
        {
            create();
            executeSql(sql);
        }
        public void executeSql(string strSql)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = strSql;
                    int res = cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, so write() returns normally even when
                // the caller's SQL fails.
                log.fatal(log.eApp.ZenvizoCalc, "Table zenvizoRevitGeometry, executeSql error:" + ex.Message, true);
            }

        }
    }
}
