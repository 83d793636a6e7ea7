/*
 * Writes single column values into the SQLite project database and tells listeners about each
 * change. Every write overload checks that table.dbProject is not closed, builds an UPDATE whose
 * value is bound as a typed parameter, runs it, and then raises propertyChangedEvent with the new
 * value as text. There are three row scopes: no filter (every row of the table), a row chosen by
 * id, or a where clause supplied by the caller. Each scope comes in string, double and Int64
 * forms, and the object overloads pick the typed form from the value's runtime type. Failures are
 * logged through log.fatal and are not passed back to the caller.
 */
using System;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;

namespace xDesignManagerData
{
    /// <summary>
    /// Static helpers only with no instance state; callers use Update.saveNow and subscribe to
    /// propertyChangedEvent.
    /// </summary>
    class Update
    {
        /// <summary>
        /// Listener signature: receives the table and column names plus the saved value already
        /// converted with ToString; the row id or where clause is not passed, so listeners cannot
        /// tell which row changed.
        /// </summary>
        public delegate void propertyChangedDelegate(string tableName, string columnName, string newValue);
        /// <summary>
        /// Raised only after ExecuteNonQuery returns without throwing; skipped when the connection
        /// is closed or the update fails.
        /// </summary>
        public static event propertyChangedDelegate propertyChangedEvent;
        /// <summary>
        /// Stores a string in the column across every row of tableName, since this statement has no
        /// where clause.
        /// </summary>
        public static void saveNow(string tableName, string column, string value)
        {
            try
            {
                // A closed connection makes the call a silent no-op: nothing is written, no event
                // is raised and nothing is logged.
                if (table.dbProject.State == System.Data.ConnectionState.Closed)
                    return;
                using (var c = new System.Data.SQLite.SQLiteCommand(table.dbProject))
                {
                    // Table and column names are spliced into the SQL text because they cannot be
                    // bound as parameters; only the value goes through :value.
                    c.CommandText = "update " + tableName + " set " + column + " =:value ";
                    c.Parameters.Add("value", System.Data.DbType.String).Value = value;
                    c.ExecuteNonQuery();
                }
                // The event comes after the using block, so the update has already run and the
                // command is disposed before listeners see the change.
                if (propertyChangedEvent != null)
                    propertyChangedEvent(tableName, column, value.ToString());
            }
            catch (Exception e)
            {
                // Any exception from the command or from a listener lands here, is logged as fatal
                // with its message, and is swallowed, so the caller gets no signal.
                log.fatal(log.eApp.xDesignManager, "project save() error:" + e.Message, true);
            }
        }
        /// <summary>
        /// Same as the string form but binds the value as DbType.Double.
        /// </summary>
        public static void saveNow(string tableName, string column, double value)
        {
            try
            {
                if (table.dbProject.State == System.Data.ConnectionState.Closed)
                    return;
                using (var c = new System.Data.SQLite.SQLiteCommand(table.dbProject))
                {
                    c.CommandText = "update " + tableName + " set " + column + " =:value ";
                    c.Parameters.Add("value", System.Data.DbType.Double).Value = value;
                    c.ExecuteNonQuery();
                }
                // double.ToString uses the current culture, so under a comma-decimal locale
                // listeners receive 1.5 as "1,5".
                if (propertyChangedEvent != null)
                    propertyChangedEvent(tableName, column, value.ToString());
            }
            catch (Exception e)
            {
                // Unlike the string and Int64 forms, this log message is prefixed with the table
                // name.
                log.fatal(log.eApp.xDesignManager, tableName + " saveNow() error:" + e.Message, true);
            }
        }
        /// <summary>
        /// Dispatches on the runtime type of value to the typed overload that updates every row.
        /// </summary>
        public static void saveNow(string tableName, string column, object value)
        {
            // Checked here as well, so a closed project never reaches the message box below for an
            // unsupported type.
            if (table.dbProject.State == System.Data.ConnectionState.Closed)
                return;
            // Name is the short type name, so System.Int32 yields "Int32".
            String type = value.GetType().Name;
            switch (type)
            {
                case "Int32":
                    // A boxed int must be unboxed as int before widening, because casting it
                    // straight to Int64 throws InvalidCastException. For example, boxed 7 becomes
                    // 7, then 7L, and goes to the Int64 overload.
                    saveNow(tableName, column, (Int64)(int)value);
                    break;
                case "Int64":
                    saveNow(tableName, column, (Int64)value);
                    break;
                case "String":
                    saveNow(tableName, column, (String)value);
                    break;
                case "Double":
                    saveNow(tableName, column, (Double)value);
                    break;
                default:
                    // Enums are stored as their integer by unboxing to int and widening, so an
                    // enum member whose value is 3 is written as 3.
                    if (value.GetType().IsEnum)
                    {
                        saveNow(tableName, column, (Int64)(int)value);
                        break;
                    }
                    // Any other type, such as bool or DateTime, writes nothing and raises no
                    // event; an informational box is shown instead.
                    MsgBox.Show(string.Format(res.Str("saveNow unknown type {0}"), type), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
            }
        }
        /// <summary>
        /// Binds the value as DbType.Int64; this overload also receives Int32 and enum values from
        /// the object overload.
        /// </summary>
        public static void saveNow(string tableName, string column, Int64 value)
        {
            try
            {
                if (table.dbProject.State == System.Data.ConnectionState.Closed)
                    return;
                using (var c = new System.Data.SQLite.SQLiteCommand(table.dbProject))
                {
                    c.CommandText = "update " + tableName + " set " + column + " =:value ";
                    c.Parameters.Add("value", System.Data.DbType.Int64).Value = value;
                    c.ExecuteNonQuery();
                }
                if (propertyChangedEvent != null)
                    propertyChangedEvent(tableName, column, value.ToString());
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.xDesignManager, "project save() error:" + e.Message, true);
            }
        }
        /// <summary>
        /// Updates only the row or rows whose id column equals id.
        /// </summary>
        public static void saveNow(string tableName, Int64 id, string column, string value)
        {
            try
            {
                if (table.dbProject.State == System.Data.ConnectionState.Closed)
                    return;
                using (var c = new System.Data.SQLite.SQLiteCommand(table.dbProject))
                {
                    // When no row matches, nothing changes, yet the event is still raised, because
                    // the affected-row count from ExecuteNonQuery is not checked.
                    c.CommandText = "update " + tableName + " set " + column + " =:value where id=:id";
                    c.Parameters.Add("value", System.Data.DbType.String).Value = value;
                    c.Parameters.Add("id", System.Data.DbType.Int32).Value = id;
                    c.ExecuteNonQuery();
                }
                if (propertyChangedEvent != null)
                    propertyChangedEvent(tableName, column, value.ToString());
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.xDesignManager, "project save() error:" + e.Message, true);
            }
        }
        /// <summary>
        /// Double variant of the id-scoped update; the event text follows the same culture rules as
        /// the other double forms.
        /// </summary>
        public static void saveNow(string tableName, Int64 id, string column, double value)
        {
            try
            {
                if (table.dbProject.State == System.Data.ConnectionState.Closed)
                    return;
                using (var c = new System.Data.SQLite.SQLiteCommand(table.dbProject))
                {
                    c.CommandText = "update " + tableName + " set " + column + " =:value where id=:id";
                    c.Parameters.Add("value", System.Data.DbType.Double).Value = value;
                    c.Parameters.Add("id", System.Data.DbType.Int32).Value = id;
                    c.ExecuteNonQuery();
                }
                if (propertyChangedEvent != null)
                    propertyChangedEvent(tableName, column, value.ToString());
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.xDesignManager, tableName + " saveNow() error:" + e.Message, true);
            }
        }
        /// <summary>
        /// Int64 variant of the id-scoped update.
        /// </summary>
        public static void saveNow(string tableName, Int64 id, string column, Int64 value)
        {
            try
            {
                if (table.dbProject.State == System.Data.ConnectionState.Closed)
                    return;
                using (var c = new System.Data.SQLite.SQLiteCommand(table.dbProject))
                {
                    c.CommandText = "update " + tableName + " set " + column + " =:value where id=:id";
                    c.Parameters.Add("value", System.Data.DbType.Int64).Value = value;
                    c.Parameters.Add("id", System.Data.DbType.Int32).Value = id;
                    c.ExecuteNonQuery();
                }
                if (propertyChangedEvent != null)
                    propertyChangedEvent(tableName, column, value.ToString());
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.xDesignManager, "project save() error:" + e.Message, true);
            }
        }

        /// <summary>
        /// Same type dispatch as the object overload above, but every call resolves to the
        /// where-string overloads because where is a string; there is no object overload for the id
        /// form.
        /// </summary>
        public static void saveNow(string tableName, string where, string column, object value)
        {
            if (table.dbProject.State == System.Data.ConnectionState.Closed)
                return;
            String type = value.GetType().Name;
            switch (type)
            {
                case "Int32":
                    saveNow(tableName, where, column, (Int64)(int)value);
                    break;
                case "Int64":
                    saveNow(tableName, where, column, (Int64)value);
                    break;
                case "String":
                    saveNow(tableName, where, column, (String)value);
                    break;
                case "Double":
                    saveNow(tableName, where, column, (Double)value);
                    break;
                default:
                    // An enum is unboxed to int and written through the Int64 where-overload, like
                    // the unfiltered dispatch.
                    if (value.GetType().IsEnum)
                    {
                        saveNow(tableName, where, column, (Int64)(int)value);
                        break;
                    }
                    // Unsupported types show the same informational box and leave the table
                    // untouched.
                    MsgBox.Show(string.Format(res.Str("saveNow unknown type {0}"), type), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
            }
        }

        /// <summary>
        /// The where text is appended verbatim after "where", so it must be a complete SQLite
        /// condition such as "id=5"; values inside it are not bound as parameters.
        /// </summary>
        public static void saveNow(string tableName, string where, string column, string value)
        {
            try
            {
                if (table.dbProject.State == System.Data.ConnectionState.Closed)
                    return;
                using (var c = new System.Data.SQLite.SQLiteCommand(table.dbProject))
                {
                    c.CommandText = "update " + tableName + " set " + column + " =:value where " + where;
                    c.Parameters.Add("value", System.Data.DbType.String).Value = value;
                    c.ExecuteNonQuery();
                }
                if (propertyChangedEvent != null)
                    propertyChangedEvent(tableName, column, value.ToString());
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.xDesignManager, "project save() error:" + e.Message, true);
            }
        }
        /// <summary>
        /// Double variant of the where-scoped update; its log message carries the table name.
        /// </summary>
        public static void saveNow(string tableName, string where, string column, double value)
        {
            try
            {
                if (table.dbProject.State == System.Data.ConnectionState.Closed)
                    return;
                using (var c = new System.Data.SQLite.SQLiteCommand(table.dbProject))
                {
                    c.CommandText = "update " + tableName + " set " + column + " =:value where " + where;
                    c.Parameters.Add("value", System.Data.DbType.Double).Value = value;
                    c.ExecuteNonQuery();
                }
                if (propertyChangedEvent != null)
                    propertyChangedEvent(tableName, column, value.ToString());
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.xDesignManager, tableName + " saveNow() error:" + e.Message, true);
            }
        }
        /// <summary>
        /// Int64 variant of the where-scoped update, reached by Int32, Int64 and enum values from
        /// the object dispatch above.
        /// </summary>
        public static void saveNow(string tableName, string where, string column, Int64 value)
        {
            try
            {
                if (table.dbProject.State == System.Data.ConnectionState.Closed)
                    return;
                using (var c = new System.Data.SQLite.SQLiteCommand(table.dbProject))
                {
                    c.CommandText = "update " + tableName + " set " + column + " =:value where  " + where;
                    c.Parameters.Add("value", System.Data.DbType.Int64).Value = value;
                    c.ExecuteNonQuery();
                }
                if (propertyChangedEvent != null)
                    propertyChangedEvent(tableName, column, value.ToString());
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.xDesignManager, "project save() error:" + e.Message, true);
            }
        }

    }
}
