/*
 * Wraps SQLite access for the list data over the connections held in
 * table.vListComponentSqlConnections. execute runs a statement on every connection in that list
 * and, once all succeed, may post it as JSON through sendSql. executeScalar, executeNonQuery and
 * reader use only the first connection. read, getList, getDict, columnNames and tableNames build
 * on reader, and the table checks build on executeScalar. It also supplies text helpers: quote
 * doubling, a random-gid SQL expression and a version-stamp statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Data;
using System.Windows.Forms;
using BelsaVia;
using configNameSpace;
using System.Net;
using BelsaVia.Network;
using Newtonsoft.Json;
namespace vListData
{
    static class SqlUtils
    {
        /// <summary>
        /// Payload for sendSql; Newtonsoft serializes these property names as the JSON keys.
        /// </summary>
        private class sqlStats
        {
            public string sql { get; set; }
            public string datetime { get; set; }
            public string user { get; set; }
        }

        #region update functions

        /// <summary>
        /// Returns SQL expression text, not a gid. SQLite evaluates it each time the text runs,
        /// giving a lowercase 8-4-4-4-12 hex string. The third group starts with '4' and the fourth
        /// with one of a, b, 8 or 9, which is the layout of a version 4 UUID.
        /// </summary>
        public static string SqlGid
        {
            get
            {
                return "lower( hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || '4' || " +
                    "substr(hex( randomblob(2)), 2) || '-' || substr('ab89', 1 + (abs(random()) % 4) , 1) || " +
                    "substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)) )  ";
            }
        }

        /// <summary>
        /// Statement that stamps every row of version.components with the local time in the
        /// sortable "s" pattern yyyy-MM-ddTHH:mm:ss.
        /// </summary>
        internal static string updateChangeSql()
        {
            return "update version set components ='" + DateTime.Now.ToString("s") + "' ;";
        }

        #endregion update functions
        #region overloaded utility functions

        /// <summary>
        /// Doubles single quotes so a value can sit inside a '...' SQL literal, then trims; for
        /// example " it's " becomes "it''s". Null gives an empty string.
        /// </summary>
        public static string fixText(string name)
        {
            if (name == null)
                return "";
            return name.Replace("'", "''").Trim();
        }

        /// <summary>
        /// execute String sql
        /// </summary>
        /// <returns>1 for Error, else 0</returns>
        public static int execute(string strSql, params SQLiteParameter[] parameters)
        {
            // Runs the same statement on each connection in list order; the first failure returns
            // 1 at once, so later connections are not tried and sendSql is not called.
            foreach (SQLiteConnection connection in table.vListComponentSqlConnections)
            {
                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        command.CommandText = strSql;
                        command.Parameters.AddRange(parameters);
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // two attached database - the user database will not be the same as the components database
                    if (table.vListComponentSqlConnections.Count==2 &&  connection == table.vListUserComponentSqlConnection)
                    {
                        // do not log this exception
                    }
                    else
                    {
                        log.fatal(log.eApp.vListData, "execSql " + strSql + " error:" + ex.Message);
                    }
                    // Returns 1 on the first failure, including the unlogged user-database case.
                    return 1;
                }
            }
            // Only reached after every connection ran the statement; sendSql itself does nothing
            // outside CSR mode.
            sendSql(strSql);
            return 0;
        }

        /// <summary>
        /// execute String sql with Scalar result
        /// </summary>
        /// <returns>null for Error</returns>
       public static object executeScalar(string strSql, bool logError = true)
        {
            // Stays null when there is no connection list or the query fails, so null stands both
            // for an error and for a query with no result.
            object obj = null;
            try
            {
                if (table.vListComponentSqlConnections != null)
                {
                    // Only the first connection is queried; statements sent here are not run on
                    // other connections or passed to sendSql.
                    using (SQLiteCommand command = new SQLiteCommand(table.vListComponentSqlConnections[0]))
                    {
                        command.CommandText = strSql;
                        obj = command.ExecuteScalar();
                    }
                }
                else
                    return obj;
            }
            catch (Exception ex)
            {
                // With logError false, a failing query returns null without a fatal log entry.
                if (logError)
                {
                    log.fatal(log.eApp.vListData, "execSql " + strSql + " error:" + ex.Message);
                }
                return obj;
            }
            return obj;
        }

       /// <summary>
       /// Follows the same first-connection rule as executeScalar; errors are logged and swallowed,
       /// so the caller gets no failure signal.
       /// </summary>
       public static void executeNonQuery(string strSql)
        {
            try
            {
                if (table.vListComponentSqlConnections != null)
                {
                    using (SQLiteCommand command = new SQLiteCommand(table.vListComponentSqlConnections[0]))
                    {
                        command.CommandText = strSql;
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListData, "execSql " + strSql + " error:" + ex.Message);
            }
        }

        /// <summary>
        /// execute String sql to return a datatable
        /// </summary>
        public static DataTable read(string strSql)
        {
            // DataTable.Load pulls every row from the reader. reader returns null on failure, and
            // loading from that fails too; any exception here is swallowed, so a failed query
            // yields an empty table.
            DataTable dTable = new DataTable();
            try
            {
                dTable.Load(reader(strSql));
            }
            catch
            {
            }
            return dTable;
        }

        /// <summary>
        /// execute String sql to return a SQLiteDataReader
        /// </summary>
        public static SQLiteDataReader reader(string strSql)
        {
            try
            {
                // Returns null on error or when there is no connection list.
                if (table.vListComponentSqlConnections != null)
                {
                    using (SQLiteCommand command = new SQLiteCommand(table.vListComponentSqlConnections[0]))
                    {
                        command.CommandText = strSql;
                        return command.ExecuteReader();
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListData, "reader SQL:" + strSql + " ex:" + ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Does tableName have no rows? / empty
        /// </summary>
        public static bool isEmpty(string tableName)
        {
            // Counts rows; a null result from a failed query, such as a missing table, counts as
            // empty. Unlike IsEmpty, it does no Exists check and keeps the name's casing.
            object count = executeScalar("SELECT COUNT(rowid) from " + tableName);
            return (count == null || (long)count == 0);
        }

        /// <summary>
        /// List<string> getList(string strSql)
        /// </summary>
        /// <param name="strSql">select column from table</param>
        public static List<string> getList(string strSql)
        {
            // Takes column 0 of each row as a string; an empty result yields an empty list.
            return read(strSql).AsEnumerable().Select(p => p.Field<string>(0)).ToList();
        }

        /// <summary>
        ///  Dictionary<string, string> getDict(string strSql)
        /// </summary>
        /// <param name="strSql">select column, column from table</param>
        public static Dictionary<string, string> getDict(string strSql)
        {
            // Column 0 becomes the key and column 1 the value; a repeated or null key makes
            // ToDictionary throw.
            return read(strSql).AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));
        }

        public static List<string> columnNames(string tableName)
        {
            var dt = read("PRAGMA table_info(" + tableName + ")");
            return dt.AsEnumerable().Select(p => p.Field<string>("name")).ToList();
        }

        public static string getCreateTable(string tableName)
        {
            // executeScalar yields null when no table matches or the query fails, and ToString on
            // that null throws; the null-conditional only guards the quote doubling.
            return executeScalar("SELECT sql FROM sqlite_master WHERE type = 'table' AND name ='" + tableName?.Replace("'", "''") + "';").ToString();
        }

        public static List<string> tableNames()
        {
            var dt = read("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;");
            return dt.AsEnumerable().Select(p => p.Field<string>("name")).ToList();
        }
        /// <summary>
        /// does the table exist
        /// </summary>
        public static bool Exists(string tableName)
        {
            // The match is case-insensitive because both the stored name and the argument are
            // lowercased.
            object o = executeScalar("SELECT name FROM sqlite_master WHERE type='table' AND Lower(name)='" + tableName.ToLower().Replace("'", "''") + "';");
            return (o != null);
        }
        /// <summary>
        /// Does tableName exist and have no rows.
        /// </summary>
        public static bool IsEmpty(string tableName)
        {
            // A missing table counts as empty; the count query uses the lowercased name.
            if (!Exists(tableName))
                return true;
            object count = executeScalar("select count(1) from  " + tableName.ToLower() + ";");
            return (count == null || (long)count == 0);
        }
        /// <summary>
        /// check filename for database engine
        /// </summary>
        public static bool DatabaseIsValid(string filename)
        {
            // FailIfMissing makes Open throw for a file that does not exist instead of creating
            // one.
            using (var connection = new SQLiteConnection("Data Source=" + filename + ";FailIfMissing=True;"))
            {
                try
                {
                    connection.Open();
                    // Starting and rolling back a transaction is the probe; any exception from
                    // open, begin or rollback is logged and reported as false.
                    using (var transaction = connection.BeginTransaction())
                    {
                        transaction.Rollback(); // Cleanup and close the database file (throws automatically on errors)
                    }
                    connection.Close();
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vListData, ex.Message);
                    return false;
                }
            }
            return true;
        }
        #endregion

        private static void sendSql(string strSql)
        {
            // Statements are posted only in CSR mode.
            if (!config_vList.isCSRMode)
                return;
            sqlStats stats = new sqlStats() { 
                sql = strSql,
                datetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                user = Environment.UserName
            };
            // The JSON object has the keys sql, datetime and user, with datetime in local time as
            // yyyy-MM-dd HH:mm:ss.
            string jsonInfo = JsonConvert.SerializeObject(stats, Formatting.Indented);
            HttpStatusCode httpStatusCode;
            // The returned status code is not examined.
            Network.post(configCommon.CSRSqlURL, jsonInfo, out httpStatusCode, false);
        }
    }//EOF
}//EONS
