using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using xDesignManagerData;

namespace vListData
{
    static class SqlUtils
    {
        /// <summary>
        /// Returns 0 on success and 1 after logging the statement and error message.
        /// </summary>
        public static int execute(string strSql)
        {
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = strSql;
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.unknown, "execSql " + strSql + " error:" + ex.Message, true);                
                return 1;
            }
            return 0;
        }
        public static object executeScaler (string strSql)
        {
            try
            {
                using (SQLiteCommand command =new SQLiteCommand (table.dbProject))
                {
                    command.CommandText = strSql;
                    var v = command.ExecuteScalar();
                    // A SQL NULL comes back as DBNull and is mapped to null. An empty result makes
                    // ExecuteScalar return null, so GetType throws and the catch also yields null.
                    if (v.GetType().Name == "DBNull")
                        return null;
                    return v;
                }
            }
            catch
            {
                return null;
            }
        }
        public static void executeNonQueryProject(string strSql,bool quiet = false)
        {
            try
            {
                // With no open project connection, the statement is skipped silently and nothing
                // is logged.
                if (table.dbProject != null)
                {
                    using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                    {
                        command.CommandText = strSql;
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.designManager,"execSql " + strSql + " error:" + ex.Message, quiet);
            }

        }

        public static DataTable read(string strSql)
        {

            DataTable dataTable = new DataTable();
            dataTable.Load(reader(strSql));
            return dataTable;
        }

        /// <summary>
        /// Returns an open reader over the results for the caller to consume, or null after logging
        /// when execution fails.
        /// </summary>
        public static SQLiteDataReader reader(string strSql)
        {
            DataTable dataTable = new DataTable();
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = strSql;
                    return command.ExecuteReader();
                }
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.unknown, "reader SQL:" + strSql + " ex:" + ex.Message, true);
            }
            return null;
        }
        public static List<string> columnNames(string tableName)
        {
            DataTable dataTable = read("PRAGMA table_info(\"" + tableName?.Replace("\"", "\"\"") + "\")");
            return dataTable.AsEnumerable().Select(p => p.Field<string>("name")).ToList();
        }
    }
}
