/*
 * Loads the rows of the sizes2 table into one static list of size records and looks up a record's
 * imperial or metric description and value by id. loadSizes must run first because it builds the
 * shared list. The four lookups scan that list and return an empty string or zero when it is null,
 * empty or has no record with the id.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using vListReports.reports.common;

namespace vListReports.optimizer
{
    public class Sizes
    {
        public class size_rec
        {
            public int id { get; set; }
            public string imperial_desc { get; set; }
            public string metric_desc { get; set; }

            public double imperial_val { get; set; }
            public double metric_val { get; set; }
        }
        /// <summary>
        /// This list is shared by all instances and by the static lookups. Only loadSizes sets it,
        /// so it stays null until a load gets a reader.
        /// </summary>
        public static List<size_rec> sizeList;

        public static string getSizeStr_I(int id)
        {
            if (sizeList == null) return "";
            if (sizeList.Count < 1) return "";

            // The scan runs in list order, which follows the query's id order, so with duplicate
            // ids the first matching record wins.
            foreach (size_rec rec in sizeList)
            {
                if (rec.id == id)
                {
                    // found and return the size
                    return rec.imperial_desc;
                }
            }
            // not found, return an empty string
            return "";
        }
        /// <summary>
        /// A return of 0 can't be told apart from a stored value of zero.
        /// </summary>
        public static double getSizeVal_I(int id)
        {
            if (sizeList == null) return 0;
            if (sizeList.Count < 1) return 0;

            foreach (size_rec rec in sizeList)
            {
                if (rec.id == id)
                {
                    // found and return the size
                    return rec.imperial_val;
                }
            }
            // not found, return zero
            return 0;
        }

        public static string getSizeStr_M(int id)
        {
            if (sizeList == null) return "";
            if (sizeList.Count < 1) return "";

            foreach (size_rec rec in sizeList)
            {
                if (rec.id == id) 
                {
                    // found and return the size
                    return rec.metric_desc;
                }
            }
            // not found, return an empty string
            return "";
        }

        public static double getSizeVal_M(int id)
        {
            if (sizeList == null) return 0;
            if (sizeList.Count < 1) return 0;

            foreach (size_rec rec in sizeList)
            {
                if (rec.id == id)
                {
                    // found and return the size
                    return rec.metric_val;
                }
            }
            // not found, return zero
            return 0;
        }

        public int loadSizes()
        {
            int cnt = 0;
            string strSQL = "select * from sizes2 order by id;";
            try
            {
                SQLiteDataReader rdr = SqlUtils.reader(strSQL);
                // When the reader is null, the method returns 0 and keeps any earlier list.
                if (rdr == null) return 0;

                // The list is replaced before reading, so a reload drops the old records even if
                // every row fails.
                sizeList = new List<size_rec>();
                while (rdr.Read())
                {
                    try
                    {
                        // The (double) casts unbox, so those columns must hold doubles. Any other
                        // type or a null throws, and the inner catch skips only that row.
                        size_rec rec = new size_rec
                        {
                            id = int.Parse(rdr["id"].ToString()),
                            imperial_desc = rdr["imperial_desc"].ToString(),
                            metric_desc = rdr["metric_desc"].ToString(),
                            imperial_val = (double)rdr["imperial_val"],
                            metric_val = (double)rdr["metric_val"],
                        };
                        sizeList.Add(rec);
                        cnt++;
                    }
                    catch
                    {
                        continue;
                    }
                }

                rdr.Close();
                // The method returns 0 when reading finishes, and -1 only when an exception
                // escapes the row loop, after it is logged.
                return 0;
            }
            catch (System.Exception e)
            {
                projOptimizer.opt_log("loadSizes - " + e.ToString(), "ERR");
                return -1;
            }
        }
    }
}
