/*
 * Overloaded helpers that immediately write one column value on the project connection. Table and
 * column names are joined into the SQL text, while the value and the id are bound as parameters.
 * Each does nothing when the project connection is null, and logs failures instead of rethrowing
 * them.
 */
using System;
using System.Data;
using System.Data.SQLite;
using BelsaVia;

namespace vCalcData
{
  internal class utils
  {
    /// <summary>
    /// No where clause, so every row of the table receives the value.
    /// </summary>
    public static void saveNow(string tableName, string column, double value)
    {
      try
      {
        if (table.vCalcProjectSqlConnection != null)
        {
          using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
          {
            command.CommandText = "update " + tableName + " set " + column + " =:value ";
            command.Parameters.Add("value", DbType.Double).Value = value;
            command.ExecuteNonQuery();
          }
        }
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.Data, tableName + " saveNow() error:" + ex.Message);
      }
    }

    public static void saveNow(string tableName, string column, long value)
    {
      try
      {
        if (table.vCalcProjectSqlConnection != null)
        {
          using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
          {
            command.CommandText = "update " + tableName + " set " + column + " =:value ";
            // Same as the double form but bound as Int64; this overload and the string ones log a
            // fixed "project save()" prefix rather than the table name.
            command.Parameters.Add("value", DbType.Int64).Value = value;
            command.ExecuteNonQuery();
          }
        }
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.Data, "project save() error:" + ex.Message);
      }
    }

    /// <summary>
    /// Only the row whose id matches changes; an id with no row updates nothing and raises no
    /// error.
    /// </summary>
    public static void saveNow(string tableName, long id, string column, string value)
    {
      try
      {
        if (table.vCalcProjectSqlConnection != null)
        {
          using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
          {
            command.CommandText = "update " + tableName + " set " + column + " =:value where id=:id";
            command.Parameters.Add("value", DbType.String).Value = value;
            command.Parameters.Add("id", DbType.Int64).Value = id;
            command.ExecuteNonQuery();
          }
        }
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.Data, "project save() error:" + ex.Message);
      }
    }

    public static void saveNow(string tableName, long id, string column, double value)
    {
      try
      {
        if (table.vCalcProjectSqlConnection != null)
        {
          using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
          {
            command.CommandText = "update " + tableName + " set " + column + " =:value where id=:id";
            command.Parameters.Add("value", DbType.Double).Value = value;
            command.Parameters.Add("id", DbType.Int64).Value = id;
            command.ExecuteNonQuery();
          }
        }
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.Data, tableName + " saveNow() error:" + ex.Message);
      }
    }

    public static void saveNow(string tableName, long id, string column, long value)
    {
      try
      {
        if (table.vCalcProjectSqlConnection != null)
        {
          using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
          {
            command.CommandText = "update " + tableName + " set " + column + " =:value where id=:id";
            command.Parameters.Add("value", DbType.Int64).Value = value;
            command.Parameters.Add("id", DbType.Int64).Value = id;
            command.ExecuteNonQuery();
          }
        }
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.Data, "project save() error:" + ex.Message);
      }
    }

    public static void saveNow(string tableName, string column, string value)
    {
      try
      {
        if (table.vCalcProjectSqlConnection != null)
        {
          using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
          {
            command.CommandText = "update " + tableName + " set " + column + " =:value ";
            command.Parameters.Add("value", DbType.String).Value = value;
            command.ExecuteNonQuery();
          }
        }
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.Data, "project save() error:" + ex.Message);
      }
    }

    /// <summary>
    /// C# overload resolution lands here only when no typed overload fits. A bool value or an int
    /// column index ends up here, while a long id, a string column and a double value pick the
    /// typed form. The column is wrapped in square brackets so a name with spaces or a keyword
    /// still parses. Failures go to the Compliance log instead of Data.
    /// </summary>
    public static void saveNow(string tableName, object id, object column, object value)
    {
      try
      {
        if (table.vCalcProjectSqlConnection != null)
        {
          using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
          {
            command.CommandText = $"UPDATE {tableName} SET [{column}] = :value where id=:id";
            command.Parameters.Add("value", DbType.Object).Value = value;
            command.Parameters.Add("id", DbType.Object).Value = id;
            command.ExecuteNonQuery();
          }
        }
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.Compliance, $"{tableName} saveNow({column}) error:" + ex.Message);
      }
    }
  }
}
