/*
 * Helpers that build and run SQL text against the SQLite connections held in
 * table.vCalcComponentSqlConnections. Write helpers send statements to every connection in that
 * list and record each change in the version table, and deletions in deleted_gids as well. Read
 * helpers use only the first connection and return null, or an empty DataTable, instead of
 * throwing. The table-check helpers build on executeScalar, and DatabaseIsValid opens a file on
 * its own connection to check that it can be used.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using BelsaVia;
using static BelsaVia.log;
using ZenbeRel;
using static BelsaVia.MsgBox;
using Application = System.Windows.Application;

namespace vCalcData
{
  internal static class SqlUtils
  {
    /// <summary>
    /// SQL expression, not a value: each time it is evaluated inside a statement, SQLite builds a
    /// new lowercase hex id in 8-4-4-4-12 groups. The third group starts with '4', and the fourth
    /// group starts with one of a, b, 8 or 9 chosen by abs(random()) % 4.
    /// </summary>
    public static string SqlGid { get => "lower( hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || '4' || substr(hex( randomblob(2)), 2) || '-' || substr('ab89', 1 + (abs(random()) % 4) , 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)) )"; }
    public static string fixText(string name)
    {
      // Doubles each single quote so the text can sit inside a quoted SQL literal, then trims it;
      // for example " it's " becomes "it''s".
      return name.Replace("'", "''").Trim();
    }

    internal static string updateChangeSql(string tableName, string gid)
    {
      // The statement has no where clause, so every row of version gets the date (sortable
      // yyyy-MM-ddTHH:mm:ss), table, gid and current Windows user.
      return $"update version set date ='{DateTime.Now.ToString("s")}',  table_name ='{tableName}', gid ='{gid}', user ='{fixText(Environment.UserName)}';";
    }

    public static void updateChangeGid(string tableName, string gid)
    {
      execute(updateChangeSql(tableName, gid));
    }

    public static void updateDeletedGid(string gid, string table, string owner, string description)
    {
      execute(updateDeletedGidSql(gid, table, owner, description));
    }

    public static string updateDeletedGidSql(string gid, string table, string owner)
    {
      return updateDeletedGidSql(gid, table, owner, "");
    }

    public static string updateDeletedGidSql(string gid, string table, string owner, string description)
    {
      // replace into overwrites any existing row with the same key, and the appended version
      // update lets one execute call log the deletion and the change together; owner and
      // description go through fixText.
      return $"replace into deleted_gids ('gid','table_name','owner','description','date_time') values ( \r\n                '{gid}',\r\n                '{table}',\r\n                '{fixText(owner)}',\r\n                '{fixText(description)}',\r\n                '{DateTime.Now.ToString("s")}');{updateChangeSql(table, gid)};";
    }

    /// <summary>
    /// Pretty simple.
    /// this executes the requested sql
    /// </summary>
    /// <param name="strSql"></param>
    /// <returns></returns>
    public static int execute(string strSql)
    {
      // Runs the same statement on each connection in turn; with a single connection it returns
      // after the first success.
      foreach (SQLiteConnection conn in table.vCalcComponentSqlConnections)
      {
        try
        {
          using (SQLiteCommand command = new SQLiteCommand(conn))
          {
            command.CommandText = strSql;
            command.ExecuteNonQuery();
          }
          if (table.vCalcComponentSqlConnections.Count == 1)
            return 0;
        }
        catch (Exception ex)
        {
          // With two connections, a failure on the user component connection is ignored without
          // logging.
          if (table.vCalcComponentSqlConnections.Count == 2 && conn == table.vCalcUserComponentSqlConnection)
            continue;
          log.fatal(eApp.Revit, "execSql " + strSql + " error:" + ex.Message);
          return 1;
        }
      }
      return 0;
    }

    public static object executeScalar(string strSql, bool logError = true)
    {
      try
      {
        if (table.vCalcComponentSqlConnections != null)
        {
          // Scalar reads use only the first connection; a null list or any exception gives null.
          using (SQLiteCommand command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
          {
            command.CommandText = strSql;
            return command.ExecuteScalar();
          }
        }
      }
      catch (Exception ex)
      {
        if (logError)
          log.fatal(eApp.Revit, "execSql " + strSql + " error:" + ex.Message);
        return null;
      }
      return null;
    }

    public static void executeNonQuery(string strSql)
    {
      try
      {
        if (table.vCalcComponentSqlConnections != null)
        {
          // Uses only the first connection, and errors are logged rather than returned, unlike
          // execute, which returns 1.
          using (SQLiteCommand command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
          {
            command.CommandText = strSql;
            command.ExecuteNonQuery();
          }
        }
      }
      catch (Exception ex)
      {
        log.fatal(eApp.Revit, "execSql " + strSql + " error:" + ex.Message);
      }
    }

    /// <summary>
    /// Pretty simple.
    /// </summary>
    /// <param name="strSql"></param>
    /// <returns></returns>
    public static DataTable read(string strSql)
    {
      DataTable sqlDataTable = new DataTable();

      try
      {
        // If reader fails and returns null, Load throws and the empty catch below leaves the table
        // empty, so callers cannot tell an error from an empty result.
        sqlDataTable.Load(reader(strSql));
      }
      catch
      {
      }
      return sqlDataTable;
    }

    public static SQLiteDataReader reader(string strSql)
    {
      try
      {
        if (table.vCalcComponentSqlConnections != null)
        {
          using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
          {
            cmd.CommandText = strSql;
            var rdr = cmd.ExecuteReader();
            return rdr;
          }
        }
      }
      catch (Exception ex)
      {
        log.fatal(eApp.Revit, "reader SQL:" + strSql + " ex:" + ex.Message);
      }
      return null;
    }

    public static List<string> columnNames(string tableName)
    {
      return read("PRAGMA table_info(" + tableName + ")")
                        .AsEnumerable()
                        .Select(p => p.Field<string>("name"))
                        .ToList();
    }

    public static bool Exists(string tableName)
    {
      // Both sides are lowercased, so "Version" matches a table stored as "version"; SQLite
      // returns count as Int64, hence the cast below.
      object value = executeScalar("SELECT count(1) FROM sqlite_master WHERE type='table' AND Lower(name)='" + tableName.ToLower() + "';");

      if (value == null || (Int64)value == 0)
        return false;
      return true;
    }

    public static bool IsEmpty(string tableName)
    {
      // A missing table is reported as empty, and so is a null count from a failed query.
      if (!Exists(tableName))
        return true;

      object value = executeScalar("select count(1) from  " + tableName.ToLower() + ";");

      if (value == null || (Int64)value == 0)
        return true;
      return false;
    }

    public static bool DatabaseIsValid(string filename)
    {
      // FailIfMissing makes Open throw for a file that does not exist, instead of creating a new
      // empty database.
      using (var testConnection = new SQLiteConnection($"Data Source={filename};FailIfMissing=True;"))
      {
        try
        {
          testConnection.Open();
          // Beginning and rolling back a transaction makes SQLite touch the file, so a file that
          // opens but is not a usable database fails here and returns false.
          using (var transaction = testConnection.BeginTransaction())
          {
            transaction.Rollback();
          }
          testConnection.Close();
        }
        catch (Exception ex)
        {
          log.fatal(eApp.Revit, ex.Message);
          return false;
        }
      }
      return true;
    }
  }
}
