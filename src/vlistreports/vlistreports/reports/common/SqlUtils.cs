/*
 * Runs raw SQL text on the SQLite connections held by table. execute runs a statement on every
 * connection in vListComponentSqlConnections in turn; every other helper uses only the first
 * entry. Errors are logged and then returned as 1, null or an empty DataTable, so callers must
 * check the results. Callers build statements by concatenating strings; fixText escapes quotes for
 * text literals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using BelsaVia;

namespace vListReports.reports.common
{
  public static class SqlUtils
  {
    public static string SqlGid
    {
      get
      {
        // A SQLite expression that yields lowercase text shaped 8-4-4-4-12: hex of 4, 2, 2 and 6
        // random bytes. The third group starts with '4', and the fourth group starts with one of
        // a, b, 8 or 9.
        return "lower( hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || '4' || substr(hex( randomblob(2)), 2) || '-' || substr('ab89', 1 + (abs(random()) % 4) , 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)) )  ";
      }
    }

    public static string fixText(string name)
    {
      if (string.IsNullOrEmpty(name)) return "";
      // Doubling quotes makes the text fit inside a SQL literal, so O'Brien becomes O''Brien. The
      // result is also trimmed.
      return name.Replace("'", "''").Trim();
    }

    public static int execute(string strSql)
    {
      {
        // Connections run in list order and the loop stops at the first failure. Statements
        // already run on earlier connections are not undone.
        foreach (var connection in table.vListComponentSqlConnections)
        {
          try
          {

            using (var command = new SQLiteCommand(connection))
            {
              command.CommandText = strSql; command.ExecuteNonQuery();
            }

          }
          catch (System.Exception ex)
          {
            // A failure on the user component connection is not logged when both connections are
            // open, but it still returns 1.
            var isUserComponent = (table.vListComponentSqlConnections.Count == 2) && (connection == table.vListUserComponentSqlConnection);
            if (!isUserComponent)
            {
              log.fatal(log.eApp.vMergeConsole, "execSql " + strSql + " error:" + ex.Message, true);
            }
            return 1;
          }
        }
      }
      return 0;
    }

    public static object executeScalar(string strSql, bool logError = true)
    {
      {
        try
        {

          using (var command = new SQLiteCommand(table.vListComponentSqlConnections[0]))
          {
            command.CommandText = strSql; return command.ExecuteScalar();
          }

        }
        catch (System.Exception ex)
        {
          if (logError)
          {
            log.fatal(log.eApp.vMergeConsole, "execSql " + strSql + " error:" + ex.Message, true);
          }
          return null;
        }
      }
    }

    public static void executeNonQuery(string strSql)
    {
      try
      {
        using (var command = new SQLiteCommand(table.vListComponentSqlConnections[0]))
        {
          command.CommandText = strSql; command.ExecuteNonQuery();
        }
      }
      catch (System.Exception ex)
      {
        log.fatal(log.eApp.vMergeConsole, "execSql " + strSql + " error:" + ex.Message, true);
      }
    }

    public static DataTable read(string strSql)
    {
      DataTable dt = new DataTable();
      try
      {
        // If reader returns null, Load throws and the caught error leaves the table empty.
        dt.Load(reader(strSql));
      }
      catch { }
      return dt;
    }

    public static SQLiteDataReader reader(string strSql)
    {
      try
      {
        using (var command = new SQLiteCommand(table.vListComponentSqlConnections[0]))
        {
          command.CommandText = strSql;
          return command.ExecuteReader();
        }
      }
      catch (System.Exception ex)
      {
        log.fatal(log.eApp.vMergeConsole, "reader SQL:" + strSql + " ex:" + ex.Message, true);
      }
      return null;
    }

    public static List<string> columnNames(string tableName)
    {
      return read("PRAGMA table_info(" + tableName + ")").AsEnumerable().Select(p => p.Field<string>("name")).ToList<string>();
    }

    public static int ReadInt32(SQLiteDataReader reader, string columnName, int fallback = 0)
    {
      var value = reader[columnName];
      // SQLite returns integers as boxed long values, so the value is unboxed to long before being
      // narrowed to int. A NULL column gives the fallback.
      return (value == DBNull.Value || value == null)
          ? fallback
          : (int)(long)value;
    }

    public static string getCreateTable(string tableName)
    {
      var strObject = executeScalar("SELECT sql FROM sqlite_master WHERE type = 'table' AND name ='" + tableName?.Replace("'", "''") + "';");
      // For a table that does not exist, executeScalar returns null and this call throws, so
      // callers must pass an existing table.
      return strObject.ToString();
    }

    public static List<string> tableNames()
    {
      return read("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;").AsEnumerable().Select(p => p.Field<string>("name")).ToList<string>();
    }
  }
}
