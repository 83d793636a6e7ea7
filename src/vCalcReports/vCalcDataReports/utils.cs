/*
 * Writes a single column value straight to the project connection, either on every row of a table
 * or on the row with a given id. Table and column names are interpolated into the SQL, with the
 * column in brackets so that names with spaces or keywords work, while the value and id are bound
 * as parameters. Errors are logged and not rethrown.
 */
using BelsaVia;
using System;
using System.Data;
using System.Data.SQLite;
using System.Windows.Controls;
using System.Windows;

namespace vCalcDataReports
{
    internal class utils
    {
        public static void saveNow(string tableName, string column, object value)
        {
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // There is no WHERE clause, so every row of the table receives the value.
                    command.CommandText = $"UPDATE {tableName} SET [{column}] = :value";
                    command.Parameters.Add("value", DbType.Object).Value = value;
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.core, tableName + " saveNow(" + column + ") error:" + e.Message);
            }
        }
        public static void saveNow(string tableName, object id, object column, object value)
        {
            try
            {
                // Does nothing when no project connection is open.
                if (table.vCalcProjectSqlConnection != null)
                    using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                    {
                        command.CommandText = $"UPDATE {tableName} SET [{column}] = :value where id=:id";
                        command.Parameters.Add("value", DbType.Object).Value = value;
                        command.Parameters.Add("id", DbType.Object).Value = id;
                        command.ExecuteNonQuery();
                    }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.core, $"{tableName} saveNow({column}) error:" + e.Message);
            }
        }
    }
}
