/*
 * Runs SQL text against the SQLite connections that table keeps in vListComponentSqlConnections.
 * execute sends a statement to every connection in that list; the other methods use only the first
 * one. The query helpers (getList, getDict, columnNames, tableNames) all go through read, which
 * loads reader's result into a DataTable. Most failures are logged through log.fatal and come back
 * as 1, null or an empty table rather than as exceptions, so table.openComponent must have filled
 * the list first. Statements are built by string concatenation, and fixText or inline quote
 * doubling escapes literal values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

using BelsaVia;
namespace vListData
{
    static class SqlUtils
    {
        public static string SqlGid
        {
            // Returns SQL text, not a value: each time SQLite evaluates it, it produces a new
            // lower-case hex id in 8-4-4-4-12 groups (4+2+2+2+6 random bytes). The third group
            // starts with '4' and the fourth with one of a, b, 8 or 9, each followed by three more
            // hex digits.
            get { return @"lower( hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || '4' || substr(hex( randomblob(2)), 2) || '-' || substr('ab89', 1 + (abs(random()) % 4) , 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)) )  "; }
        }

        internal static string updateChangeSql()
        {
            // Stamps every row of the version table with the current local time in the sortable
            // "s" pattern (yyyy-MM-ddTHH:mm:ss).
            return "update version set components ='" + DateTime.Now.ToString("s") + "' ;";
        }

        public static string fixText(string name)
        {
            // Makes a value fit inside a '...' SQL literal: each quote is doubled and outer
            // whitespace is trimmed, so " a'b " becomes "a''b". null gives "".
            if (name != null)
                return name.Replace("'", "''").Trim();
            else
                return "";
        }


        /// <summary>
        /// The list must not be null, because nothing here checks for that. A statement goes to
        /// each connection in order and stops at the first failure with 1, and connections before
        /// it keep the change. It returns 0 when every connection succeeds or the list is empty.
        /// </summary>
        public static int execute(string strSql)
        {
            foreach (SQLiteConnection conn in table.vListComponentSqlConnections)
            {
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(conn))
                    {
                        cmd.CommandText = strSql;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    // When exactly two connections are open and the user component connection is
                    // the one failing, the error is not logged, but 1 is still returned.
                    bool isUserDbConn = table.vListComponentSqlConnections.Count == 2
                        && conn == table.vListUserComponentSqlConnection;
                    if (!isUserDbConn)
                        log.fatal(log.eApp.vListCS, "execSql " + strSql + " error:" + e.Message);
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// execute scalar on the first component connection.
        /// </summary>
        /// <param name="strSql"></param>
        /// <returns></returns>
        public static object executeScalar(string strSql, bool logError = true)
        {
            // Returns null when the list is null, when the query fails, or when it yields no row.
            // A NULL column comes back as DBNull. Pass logError false to probe without writing a
            // fatal log entry.
            try
            {
                if (table.vListComponentSqlConnections != null)
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(table.vListComponentSqlConnections[0]))
                    {
                        cmd.CommandText = strSql;
                        return cmd.ExecuteScalar();
                    }
                }
            }
            catch (Exception e)
            {
                if (logError)
                    log.fatal(log.eApp.vListCS, "execSql " + strSql + " error:" + e.Message);
                return null;
            }

            return null;
        }

        /// <summary>
        /// Uses only the first connection; a failure is logged and not reported to the caller.
        /// </summary>
        public static void executeNonQuery(string strSql)
        {
            try
            {
                if (table.vListComponentSqlConnections != null)
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(table.vListComponentSqlConnections[0]))
                    {
                        cmd.CommandText = strSql;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vListCS, "execSql " + strSql + " error:" + e.Message);
            }

        }

        /// <summary>
        /// Get a datatable based on query.
        /// </summary>
        /// <param name="strSql"></param>
        /// <returns></returns>
        public static DataTable read(string strSql)
        {
            DataTable dtReader = new DataTable();
            try
            {
                // When reader returns null, Load throws and the empty catch hands back an empty
                // table, so callers cannot tell a failed query from one with no rows.
                dtReader.Load(reader(strSql));
            }
            catch
            { }
            return dtReader;
        }


        /// <summary>
        /// The command is disposed when the using block ends, but the returned reader stays open on
        /// the connection until it is read and closed; read leaves that to DataTable.Load.
        /// </summary>
        public static SQLiteDataReader reader(string strSql)
        {
            try
            {
                if (table.vListComponentSqlConnections != null)
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(table.vListComponentSqlConnections[0]))
                    {
                        cmd.CommandText = strSql;
                        return cmd.ExecuteReader();
                    }
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vListCS, "reader SQL:" + strSql + " ex:" + e.Message);
                return null;
            }
            return null;
        }

        public static bool isEmpty(string tableName)
        {
            // COUNT comes back as a boxed long. On a missing table executeScalar returns null and
            // the unboxing cast throws; IsEmpty below checks Exists first.
            return (((long)executeScalar("SELECT COUNT(rowid) from " + tableName)) == 0);
        }

        public static List<string> getList(string strSql)
        {
            // Column 0 must hold text; a NULL becomes a null entry.
            return read(strSql)
                .AsEnumerable()
                .Select(p => p.Field<string>(0))
                .ToList();
        }

        public static Dictionary<string, string> getDict(string strSql)
        {
            // Column 0 gives the keys and column 1 the values. A repeated or NULL key makes
            // ToDictionary throw, and that is not caught here.
            return read(strSql)
                .AsEnumerable()
                .ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));
        }

        public static List<string> columnNames(string tableName)
        {
            return read("PRAGMA table_info(" + tableName + ")")
             .AsEnumerable()
             .Select(p => p.Field<string>("name"))
             .ToList();
        }

        public static string getCreateTable(string tableName)
        {
            // The table must exist: otherwise executeScalar returns null and ToString throws. A
            // null tableName becomes an empty string in the query.
            return executeScalar("SELECT sql FROM sqlite_master WHERE type = 'table' AND name ='" + tableName?.Replace("'", "''") + "';").ToString();
        }

        public static List<string> tableNames()
        {
            return read("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;")
             .AsEnumerable()
             .Select(p => p.Field<string>("name"))
             .ToList();

        }

        public static bool Exists(string tableName)
        {
            // Both sides are lower-cased, so "Version" matches a table stored as "version".
            return executeScalar("SELECT name FROM sqlite_master WHERE type='table' AND Lower(name)='" + tableName.ToLower().Replace("'", "''") + "';") != null;
        }

        public static bool IsEmpty(string tableName)
        {
            // A missing table counts as empty.
            if (!Exists(tableName)) return true;

            // The name is lower-cased but not escaped; SQLite matches table names without regard
            // to case, so lowering does not change which table is counted.
            var res = executeScalar("select count(1) from  " + tableName.ToLower() + ";");
            return (res == null || ((long)res) == 0);
        }

        public static bool DatabaseIsValid(string filename)
        {
            // FailIfMissing makes Open throw for an absent file instead of creating one. Opening,
            // then beginning and rolling back an empty transaction, must all succeed for the
            // result to be true; any exception is logged and gives false.
            using (SQLiteConnection cnn = new SQLiteConnection("Data Source=" + filename + ";FailIfMissing=True;"))
            {
                try
                {
                    cnn.Open();
                    using (SQLiteTransaction trans = cnn.BeginTransaction())
                    {
                        trans.Rollback();
                    }
                    cnn.Close();
                }
                catch (Exception e)
                {
                    log.fatal(log.eApp.vListCS, e.Message);
                    return false;
                }
            }
            return true;
        }
    }
}
