/*
 * Drives the upgrade chain for a second kind of database, with the same version walk, backup and
 * restore as the other chain. It differs in two ways: process refuses a file whose stored
 * schema_version is above every handler's target, telling the user and ending the application, and
 * getVersion adds a missing schema_version column before returning 0.0. Otherwise process reads
 * the version once, backs the file up when an upgrade is due, and runs each handler whose target
 * exceeds that version until one fails. The factory links four handlers and returns the first.
 */
namespace LorneBex {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows.Forms;
    using System.IO;
    using BelsaVia;
    using ZenbeRel;
    using static SqlUtils;
    using static table;

    public abstract class vListAlterTablesBase
    {
        protected double targetSchemaVersion;
        protected Dictionary<string, List<string>> tableColumns = new Dictionary<string, List<string>>();
        protected vListAlterTablesBase nextHandler;
        
        /// <summary>
        /// Static, so every handler of this base shares them; these fields are separate from the
        /// static fields of the other chain's base.
        /// </summary>
        private static string currentFilePath;
        private static string backupPath;
        private static bool backupCreated;

        protected abstract bool upgrade();

        /// <summary>
        /// Returns true after the chain walk, whether or not each step succeeded; the too-new
        /// branch ends the process instead.
        /// </summary>
        public bool process(string prjFilePath)
        {
            // Store file path for backup/restore
            currentFilePath = prjFilePath;
            backupCreated = false;
            backupPath = null;

            double currentVersion = getVersion();
            // Example: a stored 5.0 against a chain whose highest target is 4.1 takes the too-new
            // branch below.
            double maxTargetVersion = getMaxTargetVersion();
            
            log.info(log.eApp.vList, String.Format("{0} schema version: {1}", Path.GetFileName(prjFilePath), currentVersion));
            if (currentVersion > maxTargetVersion)
            {
                log.fatal(log.eApp.vList, String.Format("{0} schema version {1} is newer than supported version {2}",
                    Path.GetFileName(prjFilePath), currentVersion, maxTargetVersion), false);
                MsgBox.Show(
                    string.Format(res.Str("DatabaseNewerThanProgram"), Path.GetFileName(prjFilePath), currentVersion, maxTargetVersion),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // The database is closed before shutdown; a failure there is only logged, so the
                // exit still happens.
                try
                {
                    table.close();
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vList, "Failed to close database: " + ex.Message, true);
                }

                // treat this as a shutdown
                if (System.Windows.Application.Current != null)
                {
                    System.Windows.Application.Current.Shutdown();
                }
                Environment.Exit(0);

                return false;
            }


            // Create backup if upgrade is needed
            if (currentVersion < maxTargetVersion)
            {
                createBackup();
            }

            executeUpgrade(currentVersion);
            return true;
        }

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
        /// Each handler compares with the version read at the start; a failure returns before
        /// nextHandler, so later steps are skipped.
        /// </summary>
        private void executeUpgrade(double currentVersion)
        {
            if (currentVersion < this.targetSchemaVersion)
            {
                log.info(log.eApp.vList, String.Format("Upgrading to schema version {0}", this.targetSchemaVersion));

                try
                {
                    if (upgrade())
                    {
                        updateSchemaVersion();
                        // Cleared because the finished upgrade may have added columns that the
                        // cached lists lack.
                        tableColumns.Clear();
                        log.info(log.eApp.vList, String.Format("Completed upgrade to schema version {0}", this.targetSchemaVersion));
                    }
                    else
                    {
                        log.fatal(log.eApp.vList, String.Format("Failed to upgrade to schema version {0}", this.targetSchemaVersion), true);
                        restoreBackup();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vList, String.Format("Exception during upgrade to schema version {0}: {1}", this.targetSchemaVersion, ex.Message), true);
                    restoreBackup();
                    return;
                }

            }

            // Continue with next upgrade
            this.nextHandler?.executeUpgrade(currentVersion);
        }

        protected void updateSchemaVersion()
        {
            executeNonQuery($"UPDATE version SET schema_version = {this.targetSchemaVersion.ToString(CultureInfo.InvariantCulture)}");
        }

        public vListAlterTablesBase setNext(vListAlterTablesBase handler)
        {
            this.nextHandler = handler;
            return handler;
        }

        /// <summary>
        /// Caches per table name; a list read before an ALTER stays stale until the cache is
        /// cleared.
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
            return columns.Count > 0 && columns.Contains(columnName);
        }

        /// <summary>
        /// Copies the file to the path plus .schema_update_backup at most once per process call,
        /// replacing an older copy. Returns false when the path is missing or the copy fails.
        /// </summary>
        private static bool createBackup()
        {
            if (backupCreated) return true;

            if (string.IsNullOrEmpty(currentFilePath))
            {
                log.warn(log.eApp.vList, "Cannot create backup: file path is null or empty");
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
                log.info(log.eApp.vList, "Created backup at " + backupPath);
                return true;
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vList, "Failed to create backup: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Warns and returns when no backup exists for this call; otherwise it closes the database,
        /// copies the backup over the file and reopens it.
        /// </summary>
        private static void restoreBackup()
        {
            if (!backupCreated || backupPath == null || !File.Exists(backupPath) || string.IsNullOrEmpty(currentFilePath))
            {
                log.warn(log.eApp.vList, "Cannot restore backup: backup not available");
                return;
            }

            try
            {
                close();
                File.Copy(backupPath, currentFilePath, true);
                log.info(log.eApp.vList, "Restored from backup");
                open(currentFilePath);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "Failed to restore backup: " + ex.Message, true);
            }
        }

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

            // If schema_version column doesn't exist, add it
            executeNonQuery("ALTER TABLE version ADD COLUMN schema_version REAL DEFAULT 0.0");
            return 0.0;
        }
    }

    public static class vListAlterTablesFactory
    {
        /// <summary>
        /// Links v1 through v4 in order and returns v1. process must be called on it so that
        /// getMaxTargetVersion covers all four.
        /// </summary>
        public static vListAlterTablesBase createUpgradeChain()
        {
            var handlerV1 = new vListAlterTables_v1();
            vListAlterTablesBase handlerV2 = new vListAlterTables_v2();
            vListAlterTablesBase handlerV3 = new vListAlterTables_v3();
            vListAlterTablesBase handlerV4 = new vListAlterTables_v4();

            handlerV1.setNext(handlerV2);
            handlerV2.setNext(handlerV3);
            handlerV3.setNext(handlerV4);

            return handlerV1;  // Return first handler in chain
        }
    }
}
