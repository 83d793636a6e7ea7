/*
 * Keeps the program's table objects and SQLite connections in shared static properties, so every
 * caller reaches the same instances. open runs a merge into the project file, closes everything,
 * then opens the project database and the user component database. Each of those opens creates its
 * table objects once the connection succeeds. The connection list holds the project connection
 * first and the user component connection after it, and close closes and clears all of them. The
 * query and read helpers run raw SQL on either connection, and tableChangedEvent reports
 * initialization steps to listeners.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace vListData

{
	/// <summary>
	/// Table objects are never set back to null here, so they keep their instances after close and
	/// a later open reuses them.
	/// </summary>
	public static class table
    {
        /// <summary>
        /// project, the line and piece tables, hangers, looseParts, fabrication, mappings, messages
        /// and stops are created together by initProject. The size, category, component, map,
        /// location and tag tables are created by initComponents, each only while it is still null.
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
        public static Sizes2 sizes { get; set; } = null;
        public static Category category { get; set; } = null;
        public static SubCategory subCategory { get; set; } = null;
        public static Mappings mappings { get; set; } = null;
        public static Components components { get; set; } = null;
        public static ComponentPipe componentPipe { get; set; } = null;
        public static ComponentKeyPad componentKeyPad { get; set; } = null;
        public static ComponentHangerKits componentHangerKits { get; set; } = null;
        public static ComponentsFitPos componentsFitPos { get; set; } = null;
        public static PartNumbers partNumbers { get; set; } = null;
        public static ComponentParts componentParts { get; set; } = null;
        /// <summary>
        /// The first initProject replaces this with a new instance, and so does every
        /// initComponents call; initComponents keeps every other table it finds already set.
        /// </summary>
        public static ConfigData config { get; set; } = null;
        public static Map map { get; set; } = null;
        public static MapPipeType mapPipeType { get; set; } = null;
        public static MapParts mapParts { get; set; } = null;
        public static MapHangers mapHangers { get; set; } = null;
        public static Messages messages { get; set; } = null;
        public static Stops stops { get; set; } = null;
        public static Locations locations { get; set; } = null;
        public static VikingTagInformation vikingTagInformation { get; set; } = null;

        /// <summary>
        /// Listeners receive "init" from initProject, and "initializing" then "initialized" from
        /// initComponents.
        /// </summary>
        public delegate void tableChangedDelegate(string action);

        public static event tableChangedDelegate tableChangedEvent;
        public static System.Data.SQLite.SQLiteConnection vListPojectSqlConnection { get; set; }
        public static System.Data.SQLite.SQLiteConnection vListUserComponentSqlConnection { get; set; }
        /// <summary>
        /// openProject builds this list with the project connection and openComponent appends the
        /// user component connection; close closes each entry and sets the list to null.
        /// </summary>
        public static List<System.Data.SQLite.SQLiteConnection> vListComponentSqlConnections { get; set; }


        /// <summary>
        /// The order is close, merge into prjFilePath, close again, open the project, open the
        /// components. A nonzero merge result stops before any database is opened, which leaves
        /// every connection null.
        /// </summary>
        public static void open(string prjFilePath)

        {
            BelsaVia.log.info(BelsaVia.log.eApp.vList, $"open start");
            close();
            if (vMerge.MergeMain.process(prjFilePath) != 0)
            {
                BelsaVia.log.info(BelsaVia.log.eApp.vList, $"table open merge process exited with errors");
                return;
            }

            // This close also clears every SQLite connection pool before the databases are
            // reopened.
            close();
            BelsaVia.log.info(BelsaVia.log.eApp.vList, $"open project");
            openProject(prjFilePath);
            BelsaVia.log.info(BelsaVia.log.eApp.vList, $"open component");
            openComponent();
            BelsaVia.log.info(BelsaVia.log.eApp.vList, $"open finished");
        }
        public static void openProject(string prjFilePath)

        {

            // A non-null list means an earlier open is still live, so both connections are closed;
            // this also makes openComponent open the user component database again.
            if (vListComponentSqlConnections != null)
            {
                close();
            }
            BelsaVia.log.info(BelsaVia.log.eApp.vList, $"Project DB open start:{prjFilePath}");

            // A failed open is logged as fatal but not rethrown; the method then returns without
            // listing the connection or running initProject.
            try
            {
                vListPojectSqlConnection = new System.Data.SQLite.SQLiteConnection($"Data Source={prjFilePath};Version=3;foreign keys=true");
                vListPojectSqlConnection.Open();
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vList, $"Failed to open :{prjFilePath}{Environment.NewLine}{ex.Message}",true);
                return;
            }
            BelsaVia.log.info(BelsaVia.log.eApp.vList, $"Project DB open done");

            // The list is rebuilt with only the project connection; openComponent adds its own
            // connection afterward.
            vListComponentSqlConnections = new List<System.Data.SQLite.SQLiteConnection> { vListPojectSqlConnection, };

            // initProject creates table objects only on the first call, while project is still
            // null.
            initProject();
        }

        

        public static void openComponent()
        {
            // When the connection is already open, this only re-reads sizes and components; it
            // does not add the connection to the list a second time.
            if (vListUserComponentSqlConnection != null)
            {
                BelsaVia.log.info(BelsaVia.log.eApp.vList, $"Viking DB open openComponent already open.");
                sizes.read();
                components.read();
                return;
            }
            BelsaVia.log.info(BelsaVia.log.eApp.vList, $"Viking DB open openComponent");

            try
            {
                vListUserComponentSqlConnection = new System.Data.SQLite.SQLiteConnection($"Data Source={configNameSpace.config_vList.UserComponentPath};Version=3;foreign keys=true");
                vListUserComponentSqlConnection.Open();
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vList, $"Failed to open:{configNameSpace.config_vList.UserComponentPath}{Environment.NewLine}{ex.Message}",true);
                // Resetting to null lets the next call retry the open instead of taking the
                // already-open branch.
                vListUserComponentSqlConnection = null;
                return;
            }
            BelsaVia.log.info(BelsaVia.log.eApp.vList, $"Viking DB open openComponent done");

            // The list is null when openProject failed or was not called after close, so the user
            // connection can end up as its only entry.
            if (vListComponentSqlConnections == null)
            {
                vListComponentSqlConnections = new List<System.Data.SQLite.SQLiteConnection> { };
            }
            vListComponentSqlConnections.Add(vListUserComponentSqlConnection);
            initComponents();
        }

        /// <summary>
        /// Returns true when owner is "V" or "C" and matches CurrentOwner, and also for any other
        /// owner value. A mismatch shows a message unless bQuiet is set and returns false. Example:
        /// owner "C" with CurrentOwner "V" gives false and the corporate message.
        /// </summary>
        internal static bool VikingCorporateCheck(string tableName, string owner, bool bQuiet = false)
        {
            if (owner == "V")
            {
                if (configNameSpace.config_vList.CurrentOwner == "V")
                {
                    return true;
                }
                if (!bQuiet)
                {
                    BelsaVia.MsgBox.Show($"The Viking {tableName} can not be updated, only user items can be updated.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return false;
            }
            else if (owner == "C")
            {
                if (configNameSpace.config_vList.CurrentOwner == "C")
                {
                    return true;
                }
                if (!bQuiet)
                {
                    BelsaVia.MsgBox.Show($"The corporate {tableName} can not be updated, only user items can be updated.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates only the component tables that are still null, so repeated calls keep existing
        /// instances, then reads sizes and subcategories.
        /// </summary>
        public static void initComponents()
        {
            tableChangedEvent?.Invoke("initializing");
            if (table.sizes == null)
            {
                sizes = new Sizes2();
            }

            if (table.category == null)
            {
                category = new Category();
            }
            if (table.subCategory == null)
            {
                subCategory = new SubCategory();
            }
            if (table.components == null)
            {
                components = new Components();
            }
            if (table.componentPipe == null)
            {
                componentPipe = new ComponentPipe();
            }
            if (table.componentKeyPad == null)
            {
                componentKeyPad = new ComponentKeyPad();
            }
            if (table.componentHangerKits == null)
            {
                componentHangerKits = new ComponentHangerKits();
            }
            if (table.componentParts == null)
            {
                componentParts = new ComponentParts();
            }
            if (table.componentsFitPos == null)
            {
                componentsFitPos = new ComponentsFitPos();
            }
            if (table.partNumbers == null)
            {
                partNumbers = new PartNumbers();
            }
            if (table.vikingTagInformation == null)
            {
                vikingTagInformation = new VikingTagInformation();
            }

            config = new ConfigData();

            if (table.map == null)
            {
                map = new Map();
            }
            if (table.mapPipeType == null)
            {
                mapPipeType = new MapPipeType();
            }
            if (table.mapParts == null)
            {
                mapParts = new MapParts();
            }
            if (table.mapHangers == null)
            {
                mapHangers = new MapHangers();
            }

            if (table.locations == null)
            {
                locations = new Locations();
            }
            // "initialized" is raised before sizes.read and subCategory.read run.
            tableChangedEvent?.Invoke("initialized");
            sizes.read();
            subCategory.read();
        }

        /// <summary>
        /// The project and user connections are closed directly and then again through the list,
        /// which holds them. ClearAllPools then empties the SQLite pools before the references are
        /// set to null.
        /// </summary>
        public static void close()
        {
            BelsaVia.log.info(BelsaVia.log.eApp.vList, $"Viking DB close ");

            vListPojectSqlConnection?.Close();
            vListUserComponentSqlConnection?.Close();
            if (vListComponentSqlConnections != null)
            {
                foreach (var item in vListComponentSqlConnections)
                {
                    item.Close();
                }
            }
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            vListUserComponentSqlConnection = null;
            vListPojectSqlConnection = null;

            vListComponentSqlConnections = null;

        }
        /// <summary>
        /// Raises "init" on every call but builds the project tables only once, so reopening
        /// another project keeps the same instances.
        /// </summary>
        public static void initProject()

        {
            tableChangedEvent?.Invoke("init");
            if (table.project != null) return;

            BelsaVia.log.info(BelsaVia.log.eApp.vList, $"Tables initialization start");

            project = new Project();
            weldLines = new LinesWeld();
            threadLines = new LinesThread();
            ispDropLines = new LinesISPDrop();
            weldOutlet = new PiecesWeld();
            threadPieces = new PiecesThread();
            ispDropPieces = new PiecesISPDrop();
            hangers = new Hangers();
            looseParts = new LooseParts();
            fabrication = new Fabrication();
            config = new ConfigData();
            mappings = new Mappings();
            messages = new Messages();
            stops = new Stops();
            BelsaVia.log.info(BelsaVia.log.eApp.vList, $"Tables initialization finish");
        }

        /// <summary>
        /// SQLite's last_insert_rowid is tracked per connection, so this reports the most recent
        /// insert made through the user component connection, not the project one.
        /// </summary>
        public static long lastInsertedId()
        {
            long retVal = 0;
            using (var cmd = new System.Data.SQLite.SQLiteCommand(vListUserComponentSqlConnection))
            {
                cmd.CommandText = "SELECT last_insert_rowid()";
                retVal = (long)cmd.ExecuteScalar();
            }
            return retVal;
        }

        /// <summary>
        /// Counterpart for inserts made through the project connection; call it right after the
        /// insert on that connection.
        /// </summary>
        public static long lastInsertedProjectId()
        {
            long retVal = 0;
            using (var cmd = new System.Data.SQLite.SQLiteCommand(vListPojectSqlConnection))
            {
                cmd.CommandText = "SELECT last_insert_rowid()";
                retVal = (long)cmd.ExecuteScalar();
            }
            return retVal;
        }
        /// <summary>
        /// Any exception from setting or running the SQL is logged with the statement and turned
        /// into false. The command is disposed on both paths.
        /// </summary>
        public static bool projectDbQuery(string sql)
        {
            var cmd = new System.Data.SQLite.SQLiteCommand(vListPojectSqlConnection);
            try
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                BelsaVia.log.warn(BelsaVia.log.eApp.vList, $"projectDbQuery sql= {sql} error:{ex.Message}");
                return false;
            }
            finally
            {
                cmd.Dispose();
            }
            return true;

        }
        /// <summary>
        /// Behaves like projectDbQuery, but runs on the user component connection.
        /// </summary>
        public static bool componentsDbQuery(string sql)
        {
            var cmd = new System.Data.SQLite.SQLiteCommand(vListUserComponentSqlConnection);
            try
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                BelsaVia.log.warn(BelsaVia.log.eApp.vList, $"componentsDbQuery sql= {sql} error:{ex.Message}");
                return false;
            }
            finally
            {
                cmd.Dispose();
            }
            return true;

        }
        /// <summary>
        /// Returns null on any error; ignoreErrors only suppresses the warning log.
        /// </summary>
        public static DataTable projectDbRead(string sql, bool ignoreErrors = false)
        {
            DataTable tblResult = new DataTable();
            var cmd = new System.Data.SQLite.SQLiteCommand(vListPojectSqlConnection);
            try
            {
                cmd.CommandText = sql;
                tblResult.Load(cmd.ExecuteReader());
            }
            catch (Exception ex)
            {
                if (ignoreErrors)
                    return null;
                BelsaVia.log.warn(BelsaVia.log.eApp.vList, $"projectDbRead sql= {sql} error:{ex.Message}");
                return null;
            }
            finally
            {
                cmd.Dispose();
            }
            return tblResult;

        }
        /// <summary>
        /// Unlike projectDbRead, an error is logged and the DataTable is still returned, so a
        /// failed read looks the same as an empty result to the caller.
        /// </summary>
        public static DataTable componentDbRead(string sql)
        {
            DataTable tblResult = new DataTable();
            var cmd = new System.Data.SQLite.SQLiteCommand(vListUserComponentSqlConnection);
            try
            {
                cmd.CommandText = sql;
                tblResult.Load(cmd.ExecuteReader());
            }
            catch (Exception ex)
            {
                BelsaVia.log.warn(BelsaVia.log.eApp.vList, $"componentDbRead sql= {sql} error:{ex.Message}");
            }
            finally
            {
                cmd.Dispose();
            }
            return tblResult;

        }
    }
}
