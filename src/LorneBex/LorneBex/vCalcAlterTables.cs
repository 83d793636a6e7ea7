/*
 * Upgrades the schema of an open database file through a chain of handlers, each owning one target
 * version. process reads the stored schema_version once. It copies the file to a backup when any
 * handler in the chain targets a higher version, then walks the chain. Each handler whose target
 * exceeds the starting version runs its upgrade and stamps its version, and the first failure
 * restores the backup and stops the walk. The file path, backup path and backup flag are static,
 * so every handler of this base shares them; the factory links the handlers, and process must be
 * called on the head.
 */
namespace LorneBex {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Windows.Forms;
    using BelsaVia;
    using ZenbeRel;
    using static SqlUtils;
    using static table;

    /// <summary>
    /// Base for one step in the chain. A subclass sets targetSchemaVersion in its constructor and
    /// implements upgrade; returning false or throwing makes the base log, restore the backup and
    /// end the chain.
    /// </summary>
    public abstract class vCalcAlterTablesBase
    {
        protected double targetSchemaVersion;
        /// <summary>
        /// Column names cached per table for GetColumns and HasColumn. An entry shows the schema as
        /// it was when first read, which is why executeUpgrade clears the cache after a successful
        /// upgrade.
        /// </summary>
        protected Dictionary<string, List<string>> tableColumns = new Dictionary<string, List<string>>();
        protected vCalcAlterTablesBase nextHandler;

        /// <summary>
        /// Static, so process on the head handler sets these and createBackup and restoreBackup
        /// read them from whichever handler fails.
        /// </summary>
        private static string currentFilePath;
        private static string backupPath;
        private static bool backupCreated;

        protected abstract bool upgrade();

        public void process(string prjFilePath)
        {
            // Store file path for backup/restore
            currentFilePath = prjFilePath;
            // Reset on each call, so restoreBackup refuses to act until createBackup has copied
            // this file in this call.
            backupCreated = false;
            backupPath = null;

            double currentVersion = getVersion();
            log.info(log.eApp.forms, String.Format("{0} schema version: {1}", Path.GetFileName(prjFilePath), currentVersion));

            // Create backup if upgrade is needed
            double maxTargetVersion = getMaxTargetVersion();
            // Example: a stored 1.0 against a chain reaching 2.2 makes a backup, while a stored
            // 2.2 does not and the walk then runs no upgrade. The result of createBackup is not
            // checked, so upgrades still run when the copy fails, and restoreBackup then only logs
            // a warning.
            if (currentVersion < maxTargetVersion)
            {
                createBackup();
            }

            executeUpgrade(currentVersion);
        }

        /// <summary>
        /// Follows nextHandler links from this handler and keeps the largest targetSchemaVersion,
        /// so it sees the whole chain only when called on the first handler.
        /// </summary>
        private double getMaxTargetVersion()
        {
            double maxVersion = this.targetSchemaVersion;
            var currentHandler = this.nextHandler;
            while (currentHandler != null)
            {
                if (currentHandler.targetSchemaVersion > maxVersion)
                {
                    maxVersion = currentHandler.targetSchemaVersion;
                }
                currentHandler = currentHandler.nextHandler;
            }
            return maxVersion;
        }

        /// <summary>
        /// Recursive walk in which every handler compares against the version read before any
        /// upgrade, not against what earlier handlers wrote. With a stored 0.0 and targets 1.0 and
        /// 2.2 both run; with a stored 1.0 only the 2.2 handler runs.
        /// </summary>
        private void executeUpgrade(double currentVersion)
        {
            if (currentVersion < this.targetSchemaVersion)
            {
                log.info(log.eApp.forms, String.Format("Upgrading to schema version {0}", this.targetSchemaVersion));

                try
                {
                    // A false result and an exception are handled alike: log fatal, restore the
                    // backup and return before nextHandler, so no later version is attempted.
                    if (upgrade())
                    {
                        updateSchemaVersion();
                        // Cleared because the upgrade may have added, renamed or dropped columns
                        // that the cached lists do not show.
                        tableColumns.Clear();
                        log.info(log.eApp.forms, String.Format("Completed upgrade to schema version {0}", this.targetSchemaVersion));
                    }
                    else
                    {
                        log.fatal(log.eApp.forms, String.Format("Failed to upgrade to schema version {0}", this.targetSchemaVersion), true);
                        restoreBackup();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.forms, String.Format("Exception during upgrade to schema version {0}: {1}", this.targetSchemaVersion, ex.Message), true);
                    restoreBackup();
                    return;
                }
            }

            // Continue with next upgrade
            this.nextHandler?.executeUpgrade(currentVersion);
        }

        /// <summary>
        /// InvariantCulture keeps '.' as the decimal separator, so 2.2 is written as 2.2 under any
        /// current culture.
        /// </summary>
        protected void updateSchemaVersion()
        {
            executeNonQuery($"UPDATE version SET schema_version = {this.targetSchemaVersion.ToString(CultureInfo.InvariantCulture)}");
        }

        /// <summary>
        /// Returns the handler passed in, so calls can be chained with each new handler attached to
        /// the one before.
        /// </summary>
        public vCalcAlterTablesBase setNext(vCalcAlterTablesBase handler)
        {
            this.nextHandler = handler;
            return handler;
        }

        /// <summary>
        /// Fills the cache on the first request for a table name; later calls return the same list
        /// until tableColumns is cleared.
        /// </summary>
        protected List<string> GetColumns(string tableName)
        {
            if (!tableColumns.ContainsKey(tableName))
            {
                tableColumns[tableName] = columnNames(tableName);
            }
            return tableColumns[tableName];
        }

        protected bool HasColumn(string tableName, string columnName)
        {
            List<string> columns = GetColumns(tableName);
            // An empty list from columnNames yields false.
            return columns.Count > 0 && columns.Contains(columnName);
        }

        /// <summary>
        /// Copies the file at most once per process call, to the same path plus
        /// .schema_update_backup, deleting an older copy there first. Returns false without
        /// throwing when no path is set or the copy fails.
        /// </summary>
        private static bool createBackup()
        {
            if (backupCreated) return true;

            if (string.IsNullOrEmpty(currentFilePath))
            {
                log.warn(log.eApp.forms, "Cannot create backup: file path is null or empty");
                return false;
            }

            try
            {
                backupPath = currentFilePath + ".schema_update_backup";
                if (File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }
                File.Copy(currentFilePath, backupPath);
                backupCreated = true;
                log.info(log.eApp.forms, "Created backup at " + backupPath);
                return true;
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.forms, "Failed to create backup: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies the backup back over the project file. It only warns when no backup was made in
        /// this call or the backup file is gone.
        /// </summary>
        private static void restoreBackup()
        {
            if (!backupCreated || backupPath == null || !File.Exists(backupPath) || string.IsNullOrEmpty(currentFilePath))
            {
                log.warn(log.eApp.forms, "Cannot restore backup: backup not available");
                return;
            }

            try
            {
                // The file is overwritten between close and open, so the database is reopened on
                // the restored copy.
                close();
                File.Copy(backupPath, currentFilePath, true);
                log.info(log.eApp.forms, "Restored from backup");
                open(currentFilePath);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.forms, "Failed to restore backup: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Returns 0.0 when version has no schema_version column, the query yields null, or the
        /// value does not parse as a double, so such a file counts as older than every handler.
        /// </summary>
        private static double getVersion()
        {
            List<string> columns = columnNames("version");
            if (columns.Contains("schema_version"))
            {
                object result = executeScalar("SELECT schema_version FROM version LIMIT 1", true);
                double dbVersion;
                if (result != null && double.TryParse(result.ToString(), out dbVersion))
                {
                    return dbVersion;
                }
                return 0.0;
            }
            return 0.0;
        }
    }

    /// <summary>
    /// Builds the chain v1 then v2 and returns the head, the handler process must be called on.
    /// </summary>
    public static class vCalcAlterTablesFactory
    {
        public static vCalcAlterTablesBase createUpgradeChain()
        {
            var handlerV1 = new vCalcAlterTables_v1();
            vCalcAlterTablesBase handlerV2 = new vCalcAlterTables_v2();

            handlerV1.setNext(handlerV2);

            return handlerV1;  // Return first handler in chain
        }
    }

    public class vCalcAlterTables_v1 : vCalcAlterTablesBase
    {
        /// <summary>
        /// Table names read at the start of upgrade. Both alter methods test against this list, so
        /// tables created during this step are not added to it.
        /// </summary>
        List<string> tablelist;

        #region databases 

        public vCalcAlterTables_v1()
        {
            this.targetSchemaVersion = 1.0;
        }

        protected override bool upgrade()
        {
            tablelist = tableNames();


            // The project-table step runs only when a project table exists and the component step
            // succeeded.
            bool hasProject = tablelist.Contains("project");

            bool ok = alterComponentTables();

            if (ok && hasProject)
                ok = alterProjectTables();
            return ok;
        }

        public bool alterComponentTables()
        {
            string sql = "";
            try
            {
                var sqllist = new List<string>();

                // Rename columns in version table

                if (HasColumn("version", "category")) {
                    sqllist.Add("ALTER TABLE version RENAME column category TO notes;");
                    sqllist.Add("ALTER TABLE version RENAME column category_members TO notes1;");
                    sqllist.Add("ALTER TABLE version RENAME column components TO date;");
                    sqllist.Add("ALTER TABLE version RENAME COLUMN curves TO table_name;");
                    sqllist.Add("ALTER TABLE version RENAME COLUMN eqlcurve TO gid;");
                    sqllist.Add("ALTER TABLE version RENAME COLUMN flex_lengths TO user;");
                    sqllist.Add("ALTER TABLE version drop COLUMN map;");
                    sqllist.Add("ALTER TABLE version drop COLUMN sizes;");
                }
                
                if (!HasColumn("version", "schema_version"))
                {
                    sqllist.Add("ALTER TABLE version ADD COLUMN schema_version REAL DEFAULT 0.0;");
                }

                // Dropping sizes and creating deleted_gids run at once, outside the transaction
                // batch built in sqllist.
                if (tablelist.Contains("sizes")) {
                    sql = "DROP TABLE IF EXISTS sizes";
                    executeNonQuery(sql);
                }

                if (!tablelist.Contains("deleted_gids"))
                {
                    sql = @"CREATE TABLE deleted_gids (
                        gid	TEXT DEFAULT '' UNIQUE,
                        table_name	TEXT DEFAULT '',
                        description	TEXT DEFAULT '',
                        owner	TEXT DEFAULT '',
                        date_time	TEXT DEFAULT '',
                        PRIMARY KEY(gid)
                        );";
                    executeNonQuery(sql);
                }

                // Always queued, so the batch below always runs and stamps 1.0 in the same
                // transaction as the column changes; updateSchemaVersion writes the same value
                // again after upgrade returns.
                sqllist.Add($"UPDATE version SET schema_version = {this.targetSchemaVersion.ToString(CultureInfo.InvariantCulture)};");

                if (sqllist.Count > 0)
                {
                    // The statements are joined into one begin/commit string; sql keeps it so the
                    // catch can log it.
                    sql = "begin transaction;" + String.Join("", sqllist) + "commit;";
                    executeNonQuery(sql);
                }
            }
            catch (Exception ex)
            {
                // sql holds whichever text was last assigned, so the log shows the batch or single
                // statement that was running.
                log.fatal(log.eApp.forms, "alterComponentTables V1 SQL=" + sql + " error:" + ex.Message, true);
                return false;
            }

            return true;
        }

        public bool alterProjectTables()
        {
            string sql = "";
            try
            {
                var sqllist = new List<string>();

                if (!tablelist.Contains("messages")) {
                    sqllist.Add("CREATE TABLE IF NOT EXISTS 'messages' ('gid' TEXT DEFAULT '' UNIQUE, 'eid' INTEGER DEFAULT 0, 'message' TEXT DEFAULT '', 'level' INTEGER DEFAULT 0, 'table_name' TEXT DEFAULT '', 'rec_id' INTEGER DEFAULT -1, 'column' TEXT DEFAULT '', 'element_id' INTEGER DEFAULT 0, 'url' TEXT DEFAULT NULL, PRIMARY KEY('gid'));");
                }

                if (!tablelist.Contains("vikingStopElements")) {
                    sqllist.Add("CREATE TABLE IF NOT EXISTS 'vikingStopElements' ('element_id' INTEGER PRIMARY KEY, 'name' TEXT DEFAULT '', 'enabled' INTEGER DEFAULT 1);");
                }

                if (!tablelist.Contains("vikingScreenShots")) {
                    sqllist.Add("CREATE TABLE IF NOT EXISTS vikingScreenShots ('id' INTEGER, designarea_id INTEGER, name TEXT, image TEXT, selected INTEGER DEFAULT 0, PRIMARY KEY('id' AUTOINCREMENT));");
                }

                // Add display_id column to pipes table if it doesn't exist
                if (!HasColumn("pipes", "display_id"))
                {
                    // display_id is added with default 0, then copied from id in the same batch,
                    // so each existing pipe row takes its own id.
                    sqllist.Add("ALTER TABLE pipes ADD COLUMN display_id INTEGER DEFAULT 0;");
                    sqllist.Add("UPDATE pipes SET display_id = id;");
                }

                if (!HasColumn("node_names", "significant"))
                {
                    sqllist.Add("alter table node_names add column significant integer default 0;");
                }

                if (sqllist.Count > 0)
                {
                    sql = "begin transaction;" + String.Join("", sqllist) + "commit;";
                    executeNonQuery(sql);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.forms, "alterProjectTables V1 SQL=" + sql + " error:" + ex.Message, true);
                return false;
            }

            return true;
        }
        #endregion
    }

    public class vCalcAlterTables_v2 : vCalcAlterTablesBase
    {
        List<string> tablelist;

        #region databases 

        public vCalcAlterTables_v2()
        {
            // 2.2 is the highest target in this chain, so getMaxTargetVersion on the head returns
            // it.
            this.targetSchemaVersion = 2.2;
        }

        protected override bool upgrade()
        {
            tablelist = tableNames();


            bool hasProject = tablelist.Contains("project");

            bool ok = alterComponentTables();

            if (ok && hasProject)
                ok = alterProjectTables();
            return ok;
        }

        /// <summary>
        /// Only stamps the version; because that statement is always queued, the batch always runs.
        /// </summary>
        public bool alterComponentTables()
        {
            string sql = "";
            try
            {
                var sqllist = new List<string>();
                
                sqllist.Add($"UPDATE version SET schema_version = {this.targetSchemaVersion.ToString(CultureInfo.InvariantCulture)};");

                if (sqllist.Count > 0)
                {
                    sql = "begin transaction;" + String.Join("", sqllist) + "commit;";
                    executeNonQuery(sql);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.forms, "alterComponentTables V2 SQL=" + sql + " error:" + ex.Message, true);
                return false;
            }

            return true;
        }

        public bool alterProjectTables()
        {
            string sql = "";
            try
            {
                var sqllist = new List<string>();

                sqllist.Add($"UPDATE version SET schema_version = {this.targetSchemaVersion.ToString(CultureInfo.InvariantCulture)};");

                // element_ids is added only when mappings lacks it, in the same transaction as the
                // version stamp.
                if (!HasColumn("mappings", "element_ids"))
                {
                    sqllist.Add("ALTER TABLE mappings  ADD COLUMN element_ids TEXT;");
                }

                if (sqllist.Count > 0)
                {
                    sql = "begin transaction;" + String.Join("", sqllist) + "commit;";
                    executeNonQuery(sql);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.forms, "alterProjectTables V2 SQL=" + sql + " error:" + ex.Message, true);
                return false;
            }

            return true;
        }
        #endregion
    }
}
