/*
 * Holds the process-wide SQLite connections and the Project object that the report code shares.
 * The project database connection is the first entry of vListComponentSqlConnections, and
 * openComponent can append the user component database after it. SqlUtils uses the first entry and
 * checks for a count of two. close releases all connections and clears the references, but project
 * is created once and kept across close and reopen.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using BelsaVia;


namespace vListReports.reports.common
{
  public static class table
  {



    public static Project project { get; set; } = null;

    
    public static SQLiteConnection vListPojectSqlConnection { get; set; } = null;
    public static SQLiteConnection vListUserComponentSqlConnection { get; set; } = null;
    public static List<SQLiteConnection> vListComponentSqlConnections { get; set; } = null;

    /// <summary>
    /// The second parameter is ignored.
    /// </summary>
    public static void open(string prjFilePath, bool _ = false)
    {
      log.info(log.eApp.vMergeConsole, "open start"); close();
      log.info(log.eApp.vMergeConsole, "open project"); openProject(prjFilePath);
      log.info(log.eApp.vMergeConsole, "open finished");
    }

    public static void openProject(string prjFilePath)
    {
      // Reopening always releases existing connections first, so the project connection becomes
      // the only entry in the list.
      if (vListComponentSqlConnections != null)
      {
        close();
      }
      log.info(log.eApp.vMergeConsole, "Project DB open start:" + prjFilePath);
      try
      {
        // Foreign key enforcement is turned on for each connection through the connection string.
        vListPojectSqlConnection = new SQLiteConnection("Data Source=" + prjFilePath + ";Version=3;foreign keys=true");
        vListPojectSqlConnection.Open();
      }
      catch (Exception ex)
      {
        // A failed open is only logged, and the connection object is still placed in the list
        // below.
        if (Options.opt.isVFab)
        {
          log.fatal(log.eApp.vMergeConsole, "Failed to open :" + prjFilePath + Environment.NewLine + ex.Message);
        }
        else
        {
          log.fatal(log.eApp.vMergeConsole, "Failed to open :" + prjFilePath + Environment.NewLine + ex.Message, true);
        }
      }
      log.info(log.eApp.vMergeConsole, "Project DB open done");
      // Initializes the list with only the project connection.
      vListComponentSqlConnections = new List<SQLiteConnection> { vListPojectSqlConnection };
      initProject();
    }

    public static void openComponent()
    {
      if (vListUserComponentSqlConnection != null)
      {
        log.info(log.eApp.vMergeConsole, "Zenvizo DB open openComponent already open.");
        return;
      }
      log.info(log.eApp.vMergeConsole, "Zenvizo DB open openComponent");
      try
      {
        vListUserComponentSqlConnection = new SQLiteConnection("Data Source=" + config_vList.UserComponentPath + ";Version=3;foreign keys=true");
        vListUserComponentSqlConnection.Open();
      }
      catch (Exception ex)
      {
        if (Options.opt.isVFab)
          log.fatal(log.eApp.vMergeConsole, "Failed to open:" + config_vList.UserComponentPath + Environment.NewLine + ex.Message);
        else
          log.fatal(log.eApp.vMergeConsole, "Failed to open:" + config_vList.UserComponentPath + Environment.NewLine + ex.Message, true);
      }
      log.info(log.eApp.vMergeConsole, "Zenvizo DB open openComponent done");
      // If no project is open, the list holds only the component connection, so SqlUtils then uses
      // it as the first entry.
      if (vListComponentSqlConnections == null)
      {
        vListComponentSqlConnections = new List<SQLiteConnection>();
      }
      vListComponentSqlConnections.Add(vListUserComponentSqlConnection);
      initComponents();
    }

    public static void initComponents()
    {
    }

    public static void close()
    {
      log.info(log.eApp.vMergeConsole, "Zenvizo DB close ");
      vListPojectSqlConnection?.Close();
      vListUserComponentSqlConnection?.Close();
      if (vListComponentSqlConnections != null)
      {
        foreach (var connection in vListComponentSqlConnections)
          connection.Close();
      }
      // Clearing the pools releases pooled handles, so the database files are not held open after
      // close.
      SQLiteConnection.ClearAllPools();
      vListUserComponentSqlConnection = null;
      vListPojectSqlConnection = null;
      vListComponentSqlConnections = null;
    }

    public static void initProject()
    {
      // An existing Project is kept, so later opens reuse the first one.
      if (project != null)
      {
        return;
      }
      log.info(log.eApp.vMergeConsole, "Tables initialization start");
      project = new Project();
      log.info(log.eApp.vMergeConsole, "Tables initialization finish");
    }
  }
}
