/*
 * Keeps the component database connection and the shared wrapper objects built over it.
 * openComponent closes and drops the previous user connection, and resolveProjectFileName picks a
 * file: the user path, then the configured component path, downloading the component data when
 * neither file exists. It then opens that file, appends the connection to the list SqlUtils reads,
 * and calls initComponents. close closes every connection, clears the pools and nulls the fields,
 * so SqlUtils returns null or empty results until the next open; execute alone needs the list and
 * throws instead.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

using BelsaVia;
namespace vListData
{
    public static class table
    {
        public delegate void tableChangedDelegate(string action);
        /// <summary>
        /// Raised only at the start of initComponents, with "initializing", before the wrappers
        /// exist.
        /// </summary>
        public static event tableChangedDelegate tableChangedEvent;

        public static Hangers hangers { get; set; } = null;
        public static Category category { get; set; } = null;
        public static SubCategory subCategory { get; set; } = null;
        public static Components components { get; set; } = null;
        public static ComponentKeyPad componentKeyPad { get; set; } = null;
        public static ComponentHangerKits componentHangerKits { get; set; } = null;
        
        public static SQLiteConnection vListPojectSqlConnection { get; set; } = null;
        public static SQLiteConnection vListUserComponentSqlConnection { get; set; } = null;
        /// <summary>
        /// Shared with SqlUtils: execute runs on every entry, and every other helper there uses
        /// entry 0.
        /// </summary>
        public static List<SQLiteConnection> vListComponentSqlConnections { get; set; } =  null;
        /// <summary>
        /// The path chosen by the last openComponent call.
        /// </summary>
        static string projectFileName = "";

        private static string resolveProjectFileName()
        {
            try
            {
                // Any exception while reading the user path is swallowed, so a bad setting falls
                // through to the other path.
                string userPath = configNameSpace.config_vList.UserComponentPath;
                if (File.Exists(userPath))
                {
                    log.info(log.eApp.TableDB, "Component DB: using UserComponentPath: " + userPath);
                    return userPath;
                }
            }
            catch { }
            if (File.Exists(configNameSpace.config_vList.VikingComponentPath))
            {
                log.info(log.eApp.TableDB, "Component DB: using VikingComponentPath: " + configNameSpace.config_vList.VikingComponentPath);
                return configNameSpace.config_vList.VikingComponentPath;
            }
            log.info(log.eApp.TableDB, "Component DB not found locally — downloading VikingComponentPath from server");
            // After the download the path is returned whether or not the file now exists; an open
            // failure is then left for openComponent to log.
            vCalcData.supportDataJALTATOR.getSupportData_Components(false);
            return configNameSpace.config_vList.VikingComponentPath;
        }

        public static void open()
        {
            log.info(log.eApp.TableDB, "open start");

            openComponent();

            log.info(log.eApp.TableDB, "open finished");
        }

        /// <summary>
        /// Opens the component DB resolved by resolveProjectFileName.
        /// </summary>
        public static void openComponent()
        {
            // The old connection must be removed while the field still points to it; otherwise the
            // list would keep a closed connection that execute would try to use. On the first call
            // both steps do nothing.
            vListUserComponentSqlConnection?.Close();
            vListComponentSqlConnections?.Remove(vListUserComponentSqlConnection);
            log.info(log.eApp.TableDB, "Viking DB open openComponent");

            projectFileName = resolveProjectFileName();

            try
            {
                // Without FailIfMissing, opening a path that does not exist creates an empty
                // database file there.
                vListUserComponentSqlConnection = new SQLiteConnection("Data Source=" + projectFileName + ";Version=3;foreign keys=true");
                vListUserComponentSqlConnection.Open();
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.TableDB, "Failed to open:" + projectFileName + System.Environment.NewLine + e.Message);
                // Nulled so the failed connection stays out of the shared list.
                vListUserComponentSqlConnection?.Dispose();
                vListUserComponentSqlConnection = null;
            }

            log.info(log.eApp.TableDB, "Viking DB open openComponent done");

            if (vListComponentSqlConnections == null) { vListComponentSqlConnections = new List<SQLiteConnection>(); }

            // Appends to the shared list, which execute iterates; it is created on first use. A
            // connection that failed to open is left out, and the wrappers are still built.
            if (vListUserComponentSqlConnection != null)
                vListComponentSqlConnections.Add(vListUserComponentSqlConnection);

            // Runs even when the open failed, so the wrappers exist with no connection behind
            // them.
            initComponents();

        }

        public static void initComponents()
        {
            tableChangedEvent?.Invoke("initializing");
            // Created only once: they survive close and reopen and keep their old state. hangers
            // is the exception and is rebuilt on every call.
            if (category == null) { category = new Category(); }
            if (subCategory == null) { subCategory = new SubCategory(); }
            if (components == null) { components = new Components(); }
            if (componentKeyPad == null) { componentKeyPad = new ComponentKeyPad(); }
            if (componentHangerKits == null) { componentHangerKits = new ComponentHangerKits(); }
            hangers = new Hangers();
        }


        public static void close()
        {
            log.info(log.eApp.TableDB, "Viking DB close ");
            vListPojectSqlConnection?.Close();
            // The user connection is also in the list, so it is closed twice; the later loop
            // closes whatever else was added.
            vListUserComponentSqlConnection?.Close();
            if (vListComponentSqlConnections != null)
            {
                foreach (SQLiteConnection conn in vListComponentSqlConnections)
                {
                    conn.Close();
                }
            }
            // Pooled connection handles are released as well, so a later open creates fresh
            // connections.
            SQLiteConnection.ClearAllPools();
            vListUserComponentSqlConnection = null;
            vListPojectSqlConnection = null;
            vListComponentSqlConnections = null;
        }

        public static void initProject()
        {
        }
    }
}
