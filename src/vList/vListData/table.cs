/*
 * Holds the program's shared SQLite connections and table objects as static state. open closes any
 * open connections and runs a merge step on the project file. Only when that step returns 0 does
 * it open the project database and then the user component database. reopen repeats both opens
 * with the path that open saved. Each open builds its table objects: initProject builds the
 * project tables, and initComponents creates any missing component tables and then reads sizes and
 * subCategory. The query and read helpers log SQL failures instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.ListView;
using vListReports;
using configNameSpace;
using vList.helpers;
using BelsaVia;

namespace vListData
{
    public static class table
    {
        #region Public properties for each table in the project
        /// <summary>
        /// These project tables stay null until initProject runs. initProject creates them only
        /// while project is null, so the same objects are kept across later opens.
        /// </summary>
        public static Project project { get; set; } = null;
        public static LinesWeld weldLines { get; set; } = null;
        public static LinesThread threadLines { get; set; } = null;
        public static LinesISPDrop ispDropLines { get; set; } = null;
        public static PiecesWeld weldOutlet { get; set; } = null;
        public static PiecesThread threadPieces { get; set; } = null;
        public static PiecesISPDrop ispDropPieces { get; set; } = null;
        public static Hangers hangers { get; set; } = null;
        public static LooseParts looseParts { get; set; } = null;
        public static Fabrication fabrication { get; set; } = null;
        public static Mappings mappings { get; set; } = null;
        public static Messages messages { get; set; } = null;
        public static Stops stops { get; set; } = null;
        #endregion


        #region Public properties for each table in the components database

        /// <summary>
        /// Unlike the other component tables, config is replaced with a new ConfigData on every
        /// initComponents call.
        /// </summary>
        public static ConfigData config { get; set; } = null;
        public static Sizes2 sizes { get; set; } = null;
        public static Category category { get; set; } = null;
        public static SubCategory subCategory { get; set; } = null;
        public static Components components { get; set; } = null;
        public static ComponentPipe componentPipe { get; set; } = null;
        public static ComponentKeyPad componentKeyPad { get; set; } = null;
        public static ComponentHangerKits componentHangerKits { get; set; } = null;

        public static ComponentPartsKits componentPartsKits { get; set; } = null;

        public static ComponentParts componentParts { get; set; } = null;

        public static ComponentsFitPos componentsFitPos { get; set; } = null;

        public static PartNumbers partNumbers { get; set; } = null;

        public static PartsNumberLabor partsNumberLabor { get; set; } = null;

        public static VikingRevitGeometry geometry { get; set; } = null;

        public static Map map { get; set; } = null;
        public static MapLooseParts mapLooseParts { get; set; } = null;
        public static MapPipeType mapPipeType { get; set; } = null;
        public static MapParts mapParts { get; set; } = null;
        public static MapHangers mapHangers { get; set; } = null;
        public static Locations locations { get; set; } = null;

        public static VikingTagInformation vikingTagInformation { get; set; } = null;

        #endregion

        #region vList database

        /// <summary>
        /// This is the connection that projectDbQuery, projectDbRead and lastInsertedProjectId use.
        /// </summary>
        public static SQLiteConnection vListPojectSqlConnection { get; set; } = null;
        public static SQLiteConnection vListUserComponentSqlConnection { get; set; } = null;
        /// <summary>
        /// openProject fills this list with the project connection and openComponent appends the
        /// user component connection. close closes every entry and sets the list to null, and
        /// openProject checks for that null.
        /// </summary>
        public static List<SQLiteConnection> vListComponentSqlConnections { get; set; } = null;

        /// <summary>
        /// Set by open and read by reopen. It stays empty until open has run at least once.
        /// </summary>
        private static string projectFileName = "";
        #endregion

        /// <summary>
        /// Reopens the project and component databases
        /// </summary>
        public static void reopen()
        {
            log.info(log.eApp.DB, "open start");
            // openProject closes every connection in the list before opening the project file, so
            // the component connection has to be opened again on the next line.
            openProject(projectFileName);
            openComponent();
            log.info(log.eApp.DB, "open finished");
        }

        /// <summary>
        /// Upgrades and opens the project database
        /// </summary>
        public static void open(string prjFilePath)
        {
            log.info(log.eApp.DB, "open start");
            // Closing first means the merge step runs while this class holds no open connection to
            // the project file.
            table.close();
            // The path is saved before the merge, so it is kept even when the merge fails and a
            // later reopen uses it.
            projectFileName = prjFilePath;

            int r = vMerge.MergeMain.process(prjFilePath);
            // Any nonzero merge result stops here, with every connection still closed from the
            // close above.
            if (r != 0)
            {
                log.info(log.eApp.DB, "table open merge process exited with errors");
                return;
            }

            // A second close clears the connection fields and SQLite pools again before the new
            // connections are made.
            table.close();

            log.info(log.eApp.DB, "open project");
            openProject(prjFilePath);
            log.info(log.eApp.DB, "open component");
            openComponent();
            log.info(log.eApp.DB, "open finished");
        }

        /// <summary>
        /// Opens the project database
        /// </summary>
        public static void openProject(string prjFilePath)
        {
            // Every listed connection is closed, including the component one. openProject on its
            // own therefore leaves the component database closed until openComponent runs.
            if (vListComponentSqlConnections != null)
            {
                table.close();
            }
            log.info(log.eApp.DB, "Project DB open start:" + prjFilePath);
            try
            {
                // The path is placed directly into the connection string, and foreign key
                // enforcement is turned on for this connection.
                vListPojectSqlConnection = new SQLiteConnection("Data Source=" + prjFilePath + ";Version=3;foreign keys=true");
                vListPojectSqlConnection.Open();
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.DB, "Failed to open :" + prjFilePath + Environment.NewLine + ex.Message, true);
            }
            log.info(log.eApp.DB, "Project DB open done");
            // A new list replaces any old one and starts with only the project connection.
            // openComponent adds the second entry.
            vListComponentSqlConnections = new List<SQLiteConnection>() { vListPojectSqlConnection };
            initProject();
        }

        /// <summary>
        /// Opens the component database
        /// </summary>
        public static void openComponent()
        {
            // Only the previous user component connection is closed here, and the list is left as
            // it is.
            if (vListUserComponentSqlConnection != null) vListUserComponentSqlConnection.Close();
            log.info(log.eApp.DB, "Viking DB open openComponent");
            try
            {
                // The file path comes from config_vList.UserComponentPath rather than from a
                // parameter.
                vListUserComponentSqlConnection = new SQLiteConnection("Data Source=" + config_vList.UserComponentPath + ";Version=3;foreign keys=true");
                vListUserComponentSqlConnection.Open();
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.DB, "Failed to open:" + config_vList.UserComponentPath + Environment.NewLine + ex.Message, true);
            }

            log.info(log.eApp.DB, "Viking DB open openComponent done");
            // When openComponent runs without a prior openProject, the list is created here and
            // holds only the component connection.
            if (vListComponentSqlConnections == null)
            {
                vListComponentSqlConnections = new List<SQLiteConnection>();
            }
            vListComponentSqlConnections.Add(vListUserComponentSqlConnection);
            initComponents();
        }



        /// <summary>
        /// Returns true when the owner is neither "V" nor "C", or when it matches
        /// config_vList.CurrentOwner. For example, owner "V" with CurrentOwner "C" returns false
        /// and shows a message unless bQuiet is true. Owner "U" always returns true.
        /// </summary>
        internal static bool VikingCorporateCheck(string tableName, string owner, bool bQuiet = false)
        {
            if (owner == "V")
            {
                if (config_vList.CurrentOwner == "V") return true;
                else
                {
                    if (!bQuiet) MsgBox.Show("The Viking " + tableName + " can not be updated, only user items can be updated.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                    return false;
                }
            }
            if (owner == "C")
            {
                if (config_vList.CurrentOwner == "C") return true;
                else
                {
                    if (!bQuiet) MsgBox.Show("The corporate " + tableName + " can not be updated, only user items can be updated.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Subscribers get "init" from initProject, and "initializing" then "initialized" from
        /// initComponents.
        /// </summary>
        public static event tableChangedDelegate tableChangedEvent;
        public delegate void tableChangedDelegate(string action);

        public static void initComponents()
        {
            // On the first call this is raised before any component table object exists.
            tableChangedEvent?.Invoke("initializing");
            if (sizes is null) sizes = new Sizes2();
            if (category is null) category = new Category();
            if (subCategory is null) subCategory = new SubCategory();
            if (components is null) components = new Components();
            if (componentPipe is null) componentPipe = new ComponentPipe();
            if (componentKeyPad is null) componentKeyPad = new ComponentKeyPad();
            if (componentHangerKits is null) componentHangerKits = new ComponentHangerKits();
            if (componentPartsKits is null) componentPartsKits = new ComponentPartsKits();
            if (componentParts is null) componentParts = new ComponentParts();
            if (componentsFitPos is null) componentsFitPos = new ComponentsFitPos();
            if (partNumbers is null) partNumbers = new PartNumbers();
            if (partsNumberLabor is null) partsNumberLabor = new PartsNumberLabor();
            if (vikingTagInformation is null) vikingTagInformation = new VikingTagInformation();
            // config is rebuilt even when it already exists, so each call discards the previous
            // instance.
            config = new ConfigData();
            if (map is null) map = new Map();
            if (mapLooseParts is null) mapLooseParts = new MapLooseParts();
            if (mapPipeType is null) mapPipeType = new MapPipeType();
            if (mapParts is null) mapParts = new MapParts();
            if (mapHangers is null) mapHangers = new MapHangers();
            if (locations is null) locations = new Locations();

            // Handlers run before sizes and subCategory are read below, so that data is not loaded
            // yet when they are notified.
            tableChangedEvent?.Invoke("initialized");

            // Only these two tables are read here, using the connections opened just before this
            // call.
            sizes.read();
            subCategory.read();
        }

        public static void close()
        {
            log.info(log.eApp.DB, "Viking DB close ");
            // The list normally holds these same two connection objects, so they are passed to
            // Close again in the loop below.
            if (vListPojectSqlConnection != null) vListPojectSqlConnection.Close();
            if (vListUserComponentSqlConnection != null) vListUserComponentSqlConnection.Close();
            if (vListComponentSqlConnections != null)
            {
                foreach (SQLiteConnection con in vListComponentSqlConnections)
                {
                    con.Close();
                }
            }
            // ClearAllPools releases pooled SQLite handles, so the database files are not kept
            // open by the pool after the connections close.
            SQLiteConnection.ClearAllPools();
            vListUserComponentSqlConnection = null;
            vListPojectSqlConnection = null;
            // A null list is what tells openProject that nothing is left to close.
            vListComponentSqlConnections = null;
        }

        public static void initProject()
        {
            // "init" is raised on every call, even when the early return below skips all creation.
            tableChangedEvent?.Invoke("init");

            // Because of this early return, opening a different project file keeps the existing
            // table objects instead of creating new ones.
            if (project != null) return;
            log.info(log.eApp.DB, "Tables initialization start");
            project = new vListData.Project();
            weldLines = new LinesWeld();
            threadLines = new LinesThread();
            ispDropLines = new LinesISPDrop();
            weldOutlet = new PiecesWeld();
            threadPieces = new PiecesThread();
            ispDropPieces = new PiecesISPDrop();
            hangers = new Hangers();
            // geometry is declared with the component tables but is created here, once, along with
            // the project tables.
            geometry = new VikingRevitGeometry();
            looseParts = new LooseParts();
            fabrication = new Fabrication();
            mappings = new vListData.Mappings();
            messages = new vListData.Messages();
            stops = new vListData.Stops();
            log.info(log.eApp.DB, "Tables initialization finish");
        }

        /// <summary>
        /// Gets the last inserted row in the component database connection
        /// </summary>
        /// <returns></returns>
        public static long lastInsertedId()
        {
            // last_insert_rowid is tracked per connection. This value is the rowid of the most
            // recent INSERT on the user component connection, or 0 if there has been none on it.
            // Call it right after the insert, on the same connection.
            long inserted_rowid = 0;
            using (SQLiteCommand cmd = new SQLiteCommand(vListUserComponentSqlConnection))
            {
                cmd.CommandText = "SELECT last_insert_rowid()";
                // SQLite returns this value as a 64-bit integer, so the cast to long matches.
                inserted_rowid = (long)cmd.ExecuteScalar();
            }
            return inserted_rowid;
        }

        public static long lastInsertedProjectId()
        {
            // Same as lastInsertedId, but reads the last inserted rowid on the project connection.
            long inserted_rowid = 0;
            using (SQLiteCommand cmd = new SQLiteCommand(vListPojectSqlConnection))
            {
                cmd.CommandText = "SELECT last_insert_rowid()";
                inserted_rowid = (long)cmd.ExecuteScalar();
            }
            return inserted_rowid;
        }

        /// <summary>
        /// Runs a query to the project database.
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static bool projectDbQuery(string sql)
        {
            // retVal is never changed. True means the statement ran without an exception, and
            // false means the failure was logged and the method returned early.
            bool retVal = true;
            using (SQLiteCommand cmd = new SQLiteCommand(vListPojectSqlConnection))
            {
                try
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    log.warn(log.eApp.DB, "projectDbQuery sql= " + sql + " error:" + ex.Message);
                    // The exception is not passed on, so callers only learn of a failure through
                    // the false result.
                    return false;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Runs a query to the component database.
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static bool componentsDbQuery(string sql)
        {
            bool retVal = true;
            // Same contract as projectDbQuery, but the statement runs on the user component
            // connection.
            using (SQLiteCommand cmd = new SQLiteCommand(vListUserComponentSqlConnection))
            {
                try
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    log.warn(log.eApp.DB, "componentsDbQuery sql= " + sql + " error:" + ex.Message);
                    return false;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Runs a read query on the project database
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static DataTable projectDbRead(string sql, bool ignoreErrors = false)
        {
            // A new DataTable is filled from the reader, so its columns come from the query's
            // result set.
            DataTable dt = new DataTable();
            using (SQLiteCommand cmd = new SQLiteCommand(vListPojectSqlConnection))
            {
                try
                {
                    cmd.CommandText = sql;
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        dt.Load(rdr);
                    }
                }
                catch (Exception ex)
                {
                    // Either way the method returns null on failure, and callers must check for
                    // it. ignoreErrors only skips the warning in the log.
                    if (ignoreErrors) return null;
                    log.warn(log.eApp.DB, "projectDbRead sql= " + sql + " error:" + ex.Message);
                    return null;
                }
            }
            return dt;
        }

        /// <summary>
        /// Runs a read query on the component database
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static DataTable componentDbRead(string sql)
        {
            // Unlike projectDbRead, this method never returns null.
            DataTable dt = new DataTable();
            using (SQLiteCommand cmd = new SQLiteCommand(vListUserComponentSqlConnection))
            {
                try
                {
                    cmd.CommandText = sql;
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        dt.Load(rdr);
                    }
                }
                catch (Exception ex)
                {
                    // After an error the DataTable is still returned, either empty or partly
                    // loaded, so callers cannot tell a failed query from one with no rows.
                    log.warn(log.eApp.DB, "componentDbRead sql= " + sql + " error:" + ex.Message);
                }
            }
            return dt;
        }
    }
}
