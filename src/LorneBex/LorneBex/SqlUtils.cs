namespace LorneBex
{
    using System.Data;
    using System.Data.SQLite;
    using System.Windows.Forms;
    using System;
    using System.Linq;
    using System.Linq.Expressions;
    using BelsaVia;
    using System.Collections.Generic;

    /// <summary>
    /// Class to handle SQLite operations
    /// </summary>
    public static class SqlUtils
    {

        /// <summary>
        /// Gets the sql to generate a random GID
        /// </summary>
        public static string SqlGid
        {
            // Builds text in the layout of a version-4 UUID: 8-4-4-4-12 lowercase hex digits. The
            // third group starts with 4, and the fourth group starts with one of a, b, 8 or 9.
            get
            {
                return "lower( hex(randomblob(4)) || '-' || hex(randomblob(2)) || "
                    + "'-' || '4' || substr(hex( randomblob(2)), 2) || '-' || "
                    + "substr('ab89', 1 + (abs(random()) % 4) , 1) || "
                    + "substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)) )  ";
            }
        }
        /// <summary>
        /// SQL statement to set the components change date of the version table to now
        /// </summary>
        internal static string updateChangeSql()
        {
            // The time is in sortable local format, for example 2024-01-31T14:05:00, with no time
            // zone.
            return "update version set components ='" + DateTime.Now.ToString("s") + "' ;";
        }

        /// <summary>
        /// Replaces single quote chars by 2 sinlge quote chars, to avoid sql problems
        /// </summary>
        public static string fixText(string name)
        {
            // Null gives an empty string, so the result can always be placed inside quotes.
            if (name == null)
            {
                return "";
            }
            // Doubling quotes keeps the text within a single-quoted SQL literal; for example
            // O'Neil becomes O''Neil. The text is also trimmed.
            return name.Replace("'", "''").Trim();
        }


        /// <summary>
        /// executes an SQL and return an error count
        /// </summary>
        public static int execute(string strSql)
        {
            // A missing connection or a failed statement counts as one error.
            try
            {
                if (table.alterSqlConnection == null)
                    return 1;

                using (SQLiteCommand command = new SQLiteCommand(table.alterSqlConnection))
                {
                    command.CommandText = strSql;
                    command.ExecuteNonQuery();
                }
                return 0;
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.MERGE, "execSql " + strSql + " error:" + e.Message, true);
                return 1;
            }
        }


        /// <summary>
        /// executes an SQL and return a scalar
        /// </summary>
        public static object executeScalar(string strSql, bool logError = true)
        {
            try
            {
                // Without an open project connection this returns null, the same result as a
                // failed query.
                if (table.alterSqlConnection == null)
                    return null;

                using (SQLiteCommand command = new SQLiteCommand(table.alterSqlConnection))
                {
                    command.CommandText = strSql;
                    return command.ExecuteScalar();
                }
            }
            catch (Exception e)
            {
                // Pass false for probing queries whose failure is expected.
                if (logError)
                    log.fatal(log.eApp.MERGE, "execSql " + strSql + " error:" + e.Message, true);
                return null;
            }
        }
        /// <summary>
        /// executes an SQL without returning a result
        /// </summary>
        public static void executeNonQuery(string strSql)
        {
            execute(strSql);
        }


        /// <summary>
        /// Read an sql and returns a table
        /// </summary>
        public static System.Data.DataTable read(string strSql)
        {
            DataTable dt = new DataTable();
            try
            {
                // Load throws when reader returns null; the empty catch turns that into an empty
                // table, so callers cannot tell a failed query from one with no rows.
                dt.Load(reader(strSql));
            }
            catch { }
            return dt;
        }
        /// <summary>
        /// Opens a reader from an sql
        /// </summary>
        public static SQLiteDataReader reader(string strSql)
        {
            try
            {
                if (table.alterSqlConnection == null)
                    return null;

                // Disposing the command does not close the returned reader; the reader stays tied
                // to the shared connection until it is consumed or disposed.
                using (SQLiteCommand command = new SQLiteCommand(table.alterSqlConnection))
                {
                    command.CommandText = strSql;
                    return command.ExecuteReader();
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.MERGE, "reader SQL:" + strSql + " ex:" + e.Message, true);
            }
            return null;
        }
        
        /// <summary>
        /// checks if a table in db is empty
        /// </summary>
        public static bool isEmpty(string tableName)
        {
            // Throws when the query fails, because the cast runs on null. IsEmpty below handles a
            // missing table instead.
            return (Int64)executeScalar("SELECT COUNT(rowid) from " + tableName) == 0;
        }

        /// <summary>
        /// returns a list with results from an sql
        /// </summary>
        public static List<string> getList(string strSql)
        {
            return read(strSql).AsEnumerable().Select(p => p.Field<string>(0)).ToList();
        }

        /// <summary>
        /// returns a dict with a pair result from an sql
        /// </summary>
        public static Dictionary<string, string> getDict(string strSql)
        {
            // Duplicate keys in the first column throw from ToDictionary.
            return read(strSql).AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));
        }

        /// <summary>
        /// returns a list with a table's columns names
        /// </summary>
        public static List<string> columnNames(string tableName)
        {
            return read("PRAGMA table_info(" + tableName + ")").AsEnumerable().Select(p => p.Field<string>("name")).ToList();
        }
        /// <summary>
        /// Gets the create string from a table
        /// </summary>
        public static string getCreateTable(string tableName)
        {
            // Throws NullReferenceException when the table does not exist.
            return executeScalar("SELECT sql FROM sqlite_master WHERE type = 'table' AND name ='" + tableName.Replace("'", "''") + "';").ToString();
        }
        /// <summary>
        /// returns a list with data base tables
        /// </summary>
        public static List<string> tableNames()
        {
            return read("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;").AsEnumerable().Select(p => p.Field<string>("name")).ToList();
        }

        /// <summary>
        /// verify table existance
        /// </summary>
        public static bool Exists(string tableName)
        {
            // Matches table names without regard to case.
            return executeScalar("SELECT name FROM sqlite_master WHERE type='table' AND Lower(name)='" + tableName.ToLower().Replace("'", "''") + "';") != null;
        }

        /// <summary>
        /// verify table existance and empty
        /// </summary>
        public static bool IsEmpty(string tableName)
        {
            // A missing table counts as empty.
            if (!Exists(tableName)) return true;
            object res = executeScalar("select count(1) from  " + tableName.ToLower() + ";");
            return (res == null || (Int64)res == 0);
        }



        /// <summary>
        /// verify if database is valid. The database must exist.
        /// </summary>
        public static bool DatabaseIsValid(string filename)
        {
            using (var cn = new SQLiteConnection(@"Data Source=" + filename + ";FailIfMissing=True;"))
            {
                try
                {
                    cn.Open();
                    // Beginning a transaction makes SQLite read the file, so a non-database file
                    // fails here and not on Open alone.
                    using (var tran = cn.BeginTransaction()) tran.Rollback();
                    cn.Close();
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.MERGE, ex.Message, true);
                    return false;
                }
            }
            return true;
        }
    }
}
