/*
 * Moves a database to schema version 2 with the same flow as the version 1 class: upgrade reads
 * the table list, runs the component pass, and runs the project pass only when a WeldLines table
 * exists. At this version the component pass only records the new schema version, and the project
 * pass queues no statements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;


using BelsaVia;

namespace LorneBex
{
    public class vListAlterTables_v2 : vListAlterTablesBase //v2 schema december 2025
    {
        /// <summary>
        /// Filled by upgrade and used only there, through the WeldLines check.
        /// </summary>
        List<string> tablelist;

        public vListAlterTables_v2()
        {
            targetSchemaVersion = 2;
        }

        #region UPGRADE
        protected override bool upgrade()
        {
            tablelist = SqlUtils.tableNames();

            bool currentDB = tablelist.Contains("WeldLines");

            bool bOK = alterComponentTables();
            if (bOK && currentDB)
                bOK = alterProjectTables();
            return bOK;
        }
        #endregion

        #region COMPONENT DATABASE

        public bool alterComponentTables()
        {
            string sql = "";

            try
            {
                List<string> settings = new List<string>();

             

                //= targetSchemaVersion
                settings.Add("UPDATE version SET schema_version = " + targetSchemaVersion.ToString(CultureInfo.InvariantCulture) + ";");

                // The version update keeps settings non-empty, so this single-statement
                // transaction always executes.
                if (settings.Count > 0)
                {
                    sql = "begin transaction;" + String.Join("", settings) + "commit;";
                    SqlUtils.executeNonQuery(sql);
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged with the batch text, and the false return makes upgrade
                // skip the project pass.
                log.fatal(log.eApp.alter, "alterComponentTables V2 SQL=" + sql + " error:" + ex.Message, true);
                return false;
            }

            return true;
        }
        #endregion

        #region PROJECT DATABASE

        public bool alterProjectTables()
        {
            string sql = "";

            try
            {
                List<string> settings = new List<string>();

                // No statements are queued here, so the check skips execution and the method
                // returns true without touching the database.
                if (settings.Count > 0)
                {
                    sql = "begin transaction;" + String.Join("", settings) + "commit;";
                    SqlUtils.executeNonQuery(sql);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.alter, "alterProjectTables V2 SQL=" + sql + " error:" + ex.Message, true);
                return false;
            }
            return true;
        }

        #endregion
    }
}
