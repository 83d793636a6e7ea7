/*
 * Runs SQL text against the SQLite connections held in table.vCalcComponentSqlConnections and
 * reports failures through log.fatal or a null or empty result instead of throwing. execute goes
 * over every connection in the list, while executeScalar, executeNonQuery and reader use only the
 * first, and read, columnNames, Exists and IsEmpty are built on those. Statements are concatenated
 * strings, and fixText prepares text for a quoted literal. DatabaseIsValid opens its own
 * connection and leaves the shared list alone.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using System.Data.Common;
using BelsaVia;
using System.Linq;
namespace vCalcDataReports
{
    static class SqlUtils
    {
        /// <summary>
        /// This is an SQLite expression, not a C# value. It yields a random lowercase id in
        /// version-4 UUID form: 8 hex digits, then 4, then '4' plus 3, then one of a, b, 8 or 9
        /// plus 3, then 12. substr(...,2) keeps 3 of the 4 hex digits that a two-byte blob gives.
        /// </summary>
        public static string SqlGid => "lower( hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || '4' || substr(hex( randomblob(2)), 2) || '-' || substr('ab89', 1 + (abs(random()) % 4) , 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)) )  ";
        internal static string updateChangeSql()
        {
            // Stamps the components column of every row in version with the local time in the
            // sortable "s" pattern yyyy-MM-ddTHH:mm:ss. The statement is only returned, so the
            // caller has to run it.
            string strSql = "update version set components ='" + DateTime.Now.ToString("s") + "' ;";
            return strSql;
        }
        public static string fixText(string name)
        {
            // Doubles each single quote so the text can sit inside a '...' SQL literal, then trims
            // outer whitespace; for example " it's " becomes "it''s".
            return name.Replace("\'", "\'\'").Trim();
        }
        /// <summary>
        /// Runs the statement on every component connection in list order. Returns 0 when all
        /// succeed, and 1 at the first failure without running the remaining connections; a failure
        /// on the user component connection, when there are exactly two, is skipped.
        /// </summary>
        public static int execute(string strSql)
        {
            foreach (SQLiteConnection conn in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        command.CommandText = strSql;
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    // The error is logged and ends the run unless there are exactly two connections
                    // and the failing one is the user component connection; then the statement
                    // still runs on the other connection.
                    if (table.vCalcComponentSqlConnections.Count != 2 || conn != table.vCalcUserComponentSqlConnection)
                    { // one of the connections must fail, first user library or second viking library 
                      // unfortunately there is no good way to check if user library is open and exclude it from SQL executions
                        log.fatal(log.eApp.core, "execSql " + strSql + " error:" + e.Message);
                        return 1;
                    }
                }
            }
            return 0;
        }

        public static object executeScalar(string strSql, bool logError = true)
        {
            try
            {
                // Returns null when there is no connection list, when the query fails and when it
                // yields no rows, so callers cannot tell these cases apart.
                if (table.vCalcComponentSqlConnections != null)
                    using (SQLiteCommand command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                    {
                        command.CommandText = strSql;
                        return command.ExecuteScalar();
                    }
            }
            catch (Exception e)
            {
                if (logError) log.fatal(log.eApp.core, "execSql " + strSql + " error:" + e.Message);
                return null;
            }
            return null;
        }
        public static void executeNonQuery(string strSql)
        {
            try
            {
                // Only the first connection is written to, and errors are logged but not rethrown,
                // so the caller gets no sign of failure.
                if (table.vCalcComponentSqlConnections != null)
                    using (SQLiteCommand command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                    {
                        command.CommandText = strSql;
                        command.ExecuteNonQuery();
                    }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.core, "execSql " + strSql + " error:" + e.Message);
            }
        }

        public static DataTable read(string strSql)
        {
            DataTable dt = new DataTable();
            try
            {
                // If reader returns null, Load throws and the empty catch swallows it, so a failed
                // query reads back as a table with no rows.
                dt.Load(reader(strSql));
            }
            catch
            {
            }
            return dt;
        }
        public static SQLiteDataReader reader(string strSql)
        {
            try
            {
                if (table.vCalcComponentSqlConnections != null)
                    using (SQLiteCommand command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                    {
                        command.CommandText = strSql;
                        return command.ExecuteReader();
                    }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.core, "reader SQL:" + strSql + " ex:" + e.Message);
            }
            return null;
        }

        public static List<string> columnNames(string tableName)
        {
            return read("PRAGMA table_info(" + tableName + ")").AsEnumerable().Select(p => p.Field<string>("name")).ToList();
        }

        public static bool Exists(string tableName)
        {
            // The match ignores case because both sides are lowercased, and quotes in the name are
            // doubled. A null result from a failed query counts as not existing.
            object obj = executeScalar("SELECT count(1) FROM sqlite_master WHERE type='table' AND Lower(name)='" + tableName.ToLower().Replace("'", "''") + "';");
            if (obj == null || (Int64)obj == 0) return false;
            return true;
        }
        public static bool IsEmpty(string tableName)
        {
            // A missing table, a failed count and a count of zero all report empty.
            if (Exists(tableName) == false) return true;
            object obj = executeScalar("select count(1) from  " + tableName.ToLower() + ";");
            if (obj == null || (Int64)obj == 0) return true;
            return false;
        }

        public static bool DatabaseIsValid(string filename)
        {
            using (SQLiteConnection conn = new SQLiteConnection($"Data Source={filename};FailIfMissing=True;"))
            {
                try
                {
                    // FailIfMissing makes Open throw for a path that does not exist instead of
                    // creating a file. Beginning and rolling back a transaction then checks that
                    // the file works as a database.
                    conn.Open();
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        trans.Rollback();
                    }
                    conn.Close();
                }
                catch (Exception e)
                {
                    log.fatal(log.eApp.core, e.Message);
                    return false;
                }
            }
            return true;
        }
    }
}
