/*
 * Writes single values straight into the project database through table.vCalcProjectSqlConnection.
 * The value, and the row id where given, are bound as parameters, while the table and column names
 * are spliced into the SQL text. Overloads without an id update every row of the table; those with
 * one update only the row whose id matches. Nothing happens when no project connection is open,
 * and errors are logged with log.fatal rather than thrown.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using BelsaVia;

namespace vCalcData
{
    internal class utils
    {
       /// <summary>
       /// Updates every row of tableName, since the statement has no WHERE clause, binding the
       /// value as DbType.Double.
       /// </summary>
       public static void saveNow(string tableName,   string column, double   value)
        {
            try
            {
                if (table.vCalcProjectSqlConnection != null)
                {
                    using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                    {
                        // Table and column names cannot be SQL parameters, so only the value is
                        // bound.
                        command.CommandText = "update " + tableName + " set " + column + " =:value " ;

                        command.Parameters.Add("value", System.Data.DbType.Double).Value = value;
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.APP_EQUATION, tableName + " saveNow() error:" + exc.Message, true);
            }
        }
        /// <summary>
        /// Works like the double overload, but binds the value as DbType.Int32.
        /// </summary>
        public static void saveNow(string tableName, string column, long value)
        {
            try
            {
                if (table.vCalcProjectSqlConnection != null)
                {
                    using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                    {
                        command.CommandText = "update " + tableName + " set " + column + " =:value ";

                        command.Parameters.Add("value", System.Data.DbType.Int32).Value = value;
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.APP_EQUATION, "project save() error:" + exc.Message, true);
            }
        }

        /// <summary>
        /// Changes only the row whose id matches, binding the value as a string.
        /// </summary>
        public static void saveNow(string tableName, long id, string column, string value)
        {
            try
            {
                if (table.vCalcProjectSqlConnection != null)
                {
                    using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                    {
                        command.CommandText = "update " + tableName + " set " + column + " =:value where id=:id";

                        command.Parameters.Add("value", System.Data.DbType.String).Value = value;
                        command.Parameters.Add("id", System.Data.DbType.Int32).Value = id;
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.APP_EQUATION, "project save() error:" + exc.Message, true);
            }
        }

        /// <summary>
        /// Works like the string overload, for a double value.
        /// </summary>
        public static void saveNow(string tableName, long id, string column, double value)
        {
            try
            {
                if (table.vCalcProjectSqlConnection != null)
                {
                    using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                    {
                        command.CommandText = "update " + tableName + " set " + column + " =:value where id=:id";

                        command.Parameters.Add("value", System.Data.DbType.Double).Value = value;
                        command.Parameters.Add("id", System.Data.DbType.Int32).Value = id;
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.APP_EQUATION, tableName + " saveNow() error:" + exc.Message, true);
            }
        }
        /// <summary>
        /// Works like the string overload, for a long value bound as DbType.Int32, the same type
        /// used for the id.
        /// </summary>
        public static void saveNow(string tableName, long id, string column, long value)
        {
            try
            {
                if (table.vCalcProjectSqlConnection != null)
                {
                    using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                    {
                        command.CommandText = "update " + tableName + " set " + column + " =:value where id=:id";

                        command.Parameters.Add("value", System.Data.DbType.Int32).Value = value;
                        command.Parameters.Add("id", System.Data.DbType.Int32).Value = id;
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.APP_EQUATION, "project save() error:" + exc.Message, true);
            }
        }

        /// <summary>
        /// Updates every row of tableName with a string value.
        /// </summary>
        public static void saveNow(string tableName, string column, string value)
        {
            try
            {
                if (table.vCalcProjectSqlConnection != null)
                {
                    using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                    {
                        command.CommandText = "update " + tableName + " set " + column + " =:value ";

                        command.Parameters.Add("value", System.Data.DbType.String).Value = value;
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.APP_EQUATION, "project save() error:" + exc.Message, true);
            }
        }

        /// <summary>
        /// In this untyped form, column is wrapped in square brackets, so a name with spaces or an
        /// SQL keyword still works. DbType.Object lets the provider choose the type from the
        /// runtime values of value and id. Errors are logged under APP_VCALC rather than
        /// APP_EQUATION.
        /// </summary>
        public static void saveNow(string tableName, object id, object column, object value)
        {
            try
            {
                if (table.vCalcProjectSqlConnection != null)
                {
                    using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                    {
                        command.CommandText = $"UPDATE {tableName} SET [{column}] = :value where id=:id";

                        command.Parameters.Add("value", System.Data.DbType.Object).Value = value;
                        command.Parameters.Add("id", System.Data.DbType.Object).Value = id;
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.APP_VCALC, tableName + " saveNow("+column+") error:" + exc.Message, true);
            }
        }

    }
}
