/*
 * Static helpers that build SQL text and run it against the component SQLite connections held in
 * table.vCalcComponentSqlConnections. Values are spliced into statements as quoted literals, so
 * text goes through fixText first, and each deletion or change also rewrites the version row with
 * time, table, gid and user. execute runs a statement on every connection in the list, while
 * executeScalar, executeNonQuery and reader use only the first; read, columnNames, Exists and
 * IsEmpty build on these. Failures of the SQL calls are logged and turned into 1, null, false or
 * an empty table rather than thrown.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Linq;

namespace vCalcData
{
        static class SqlUtils {
        /// <summary>
        /// This is an SQL expression, not a value. When it is embedded in a statement, SQLite
        /// evaluates it and yields a random lowercase id in 8-4-4-4-12 hex groups, with the third
        /// group starting with 4 and the fourth with a, b, 8 or 9. Each hex(randomblob(n)) gives 2n
        /// hex digits, and substr(...,2) keeps the last three of four so the fixed leading digit
        /// makes the group four again.
        /// </summary>
        public static string SqlGid {
            get {
                return "lower( hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || '4' || substr(hex( randomblob(2)), 2) || '-' || substr('ab89', 1 + (abs(random()) % 4) , 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)) )";
            }
        }
        /// <summary>
        /// Doubles each single quote so the text can sit inside a '...' SQL literal, then trims
        /// outer whitespace; " it's " becomes "it''s". A null argument throws.
        /// </summary>
        public static string fixText(string name) {
            return (name.Replace("'", "''")).Trim();
        }
        /// <summary>
        /// The update has no where clause, so every row of the version table gets the current local
        /// time in the sortable yyyy-MM-ddTHH:mm:ss form, the table name, the gid and the escaped
        /// Windows user name.
        /// </summary>
        internal static string updateChangeSql(string tableName, string gid) {
            //date | table_name | action | gid | user 
            return "update version set date ='" + DateTime.Now.ToString("s") + "',  table_name ='" + tableName + "', gid ='" + gid + "', user ='" + SqlUtils.fixText(System.Environment.UserName) + "';";
        }
        public static void updateChangeGid(string tableName, string gid) {
            SqlUtils.execute(SqlUtils.updateChangeSql(tableName, gid));
        }
        public static void updateDeletedGid(string gid, string table, string owner,string description) {
            // Records the gid in deleted_gids and refreshes the version row in one batch through
            // execute, so the batch reaches every component connection.
            SqlUtils.execute(SqlUtils.updateDeletedGidSql(gid, table, owner,description));
            return;
        }


        public static string updateDeletedGidSql(string gid,string table,string owner ) {
            // Same as the four-argument form with an empty description.
            return updateDeletedGidSql(gid, table, owner, "");
        }

        public static string updateDeletedGidSql(string gid, string table, string owner,string description) {

            // Returns two statements in one string: a replace into deleted_gids, which in SQLite
            // removes any row clashing on a unique key before inserting, then the version update
            // from updateChangeSql. Owner and description are escaped; gid and table go in as
            // given.
            return $@"replace into deleted_gids ('gid','table_name','owner','description','date_time') values ( 
                '{gid}',
                '{table}',
                '{SqlUtils.fixText(owner)}',
                '{SqlUtils.fixText(description)}',
                '{DateTime.Now.ToString("s")}');{SqlUtils.updateChangeSql(table, gid)};";
        }
        // used only for component database 

        public static int execute(string strSql) {
            // Runs the statement on each connection in order; with a single connection it returns
            // right after success, with more it goes on to the rest.
            foreach (SQLiteConnection cn in table.vCalcComponentSqlConnections) {
                try {
                   
                    SQLiteConnection conn = cn;
                    using (SQLiteCommand c1 = new SQLiteCommand(conn) {
                        CommandText = strSql
                    }) {
                        c1.ExecuteNonQuery();
                    }

                    if (table.vCalcComponentSqlConnections.Count == 1 ) {
                        return 0; 
                    }
                }
                catch (Exception ex) {
                    // With exactly two connections, a failure on the user component connection is
                    // ignored and the loop moves on; any other failure is logged and returns 1 at
                    // once, so later connections never get the statement.
                    if (table.vCalcComponentSqlConnections.Count == 2 && cn ==table.vCalcUserComponentSqlConnection ) {
                        //no error message needed, this just means db is nto ther 
                    } else {
                        BelsaVia.log.fatal(BelsaVia.log.eApp.vCalcData, "execSql " + strSql + " error:" + ex.Message);
                        return 1;
                    }
                }
            }

            // Reached after all connections ran or after an ignored failure; an empty list also
            // returns 0.
            return 0;
        }
        /// <summary>
        /// Returns the first column of the first row from the first connection, or null when the
        /// list is null or anything throws; with logError false the failure is not logged.
        /// </summary>
        public static object executeScalar(string strSql,bool logError = true ) {
            try {
            if(table.vCalcComponentSqlConnections!=null  ) { 
            SQLiteConnection conn = table.vCalcComponentSqlConnections[0];
            using ( SQLiteCommand c1 = new SQLiteCommand(conn)) {
            c1.CommandText = strSql;
            return c1.ExecuteScalar();
            }
            }
            }
            catch (Exception ex) {
                if (logError) { 
                BelsaVia.log.fatal(BelsaVia.log.eApp.vCalcData, "execSql " + strSql + " error:" + ex.Message);
                }
                return null;
            }
            return null;
        }
        /// <summary>
        /// Like execute but only against the first connection, with errors logged and no result
        /// code.
        /// </summary>
        public static void executeNonQuery(string strSql) {
            try {
                if (table.vCalcComponentSqlConnections != null) {
                    SQLiteConnection conn = table.vCalcComponentSqlConnections[0];
                    using (SQLiteCommand c1 = new SQLiteCommand(conn)) {
                        c1.CommandText = strSql;
                        c1.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex) {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vCalcData, "execSql " + strSql + " error:" + ex.Message);
            }

        }

        public static DataTable read(string strSql) {
            DataTable dataTable= new DataTable();
            // Any failure, including the null that reader returns on error, is swallowed and
            // yields an empty table, so callers cannot tell a failed query from one with no rows.
            try { 
           dataTable.Load(reader(strSql));
            }
            catch  { }
            return dataTable;
        }


        public static SQLiteDataReader reader(string strSql) {

            // Returns an open reader on the first connection, or null when the list is null or the
            // query throws; the command is disposed as the reader is handed back.
            try {
                if (table.vCalcComponentSqlConnections != null) { 
                    SQLiteConnection conn = table.vCalcComponentSqlConnections[0];
                    using (SQLiteCommand c1 = new SQLiteCommand(conn)) {
                        c1.CommandText = strSql;
                        return c1.ExecuteReader();
                    }
                }
            }
            catch (Exception ex) {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vCalcData, "reader SQL:" + strSql +  " ex:" + ex.Message);
            }
            return null;

        }
        public static    List<string> columnNames(string tableName ) {

            return SqlUtils.read("PRAGMA table_info("+tableName+")").AsEnumerable().Select(p => p.Field<string>("name")).ToList<string>();


        }
        public static bool Exists(string tableName ) {
            //https://stackoverflow.com/questions/1601151/how-do-i-check-in-sqlite-whether-a-table-exists

            var result = executeScalar("SELECT count(1) FROM sqlite_master WHERE type='table' AND Lower(name)='" + tableName.ToLower()+ "';");
            
            // null means the query failed or there was no connection list; the lowercase
            // comparison makes MyTable and mytable match, and SQLite returns count(1) as a 64-bit
            // integer, hence the Int64 cast.
            if(result == null ) {
                return false;
            }
            if( ((Int64)result) ==0) {
                return false;
            }
             
            return true;
        }
        public static bool IsEmpty(string tableName) {
            // A missing table, a failed count or a count of 0 all report empty; only a table with
            // at least one row gives false.
            if (!SqlUtils.Exists( tableName) ) {
                return true;
            }
            var result = executeScalar("select count(1) from  " + tableName.ToLower()+ ";");
            if (result == null) {
                return true;
            }
            if (((Int64)result) == 0) {
                return true;
            }
            return false;

        }
 
     
        /// <summary>
        /// checks if tthe given db is acceptable , exists, not locked, not empty , is sqlite db 
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static bool DatabaseIsValid(string filename) {
            // FailIfMissing makes Open throw for a nonexistent file instead of creating an empty
            // database, so a missing file returns false.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + filename + ";FailIfMissing=True;")) {
                // if the db is locked - 
                try {
                    connection.Open();
                    // The transaction is started and rolled back at once, which goes beyond a bare
                    // open without writing anything; any exception on the way is logged and
                    // returns false.
                    using (SQLiteTransaction trans = connection.BeginTransaction()) {
                        trans.Rollback();
                    }
                    connection.Close();
                }catch (Exception ex) {
                    BelsaVia.log.fatal(BelsaVia.log.eApp.vCalcData, ex.Message);

                    // if cannot open - connection open failed with other reasons: cannot find file, locked, etc. 
                    // 
                    return false;
                }
            }

            return true;


        }
        #region support 
     
   #endregion

    }
}
