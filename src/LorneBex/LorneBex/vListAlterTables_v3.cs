/*
 * Defines the schema step that targets 3.3. upgrade reads the table list, always runs the
 * component step, and runs the project step only when a WeldLines table exists and the component
 * step succeeded. Each step queues its statements and runs them as one begin/commit batch. On an
 * exception it logs the batch text and returns false, so the base restores the backup.
 */
namespace LorneBex {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using BelsaVia;
    using static SqlUtils;

    public class vListAlterTables_v3 : vListAlterTablesBase
    {
        List<string> tablelist;

        #region databases 

        public vListAlterTables_v3()
        {
            this.targetSchemaVersion = 3.3;
        }

        protected override bool upgrade()
        {
            tablelist = tableNames();


            bool hasWeldLines = tablelist.Contains("WeldLines");

            bool ok = alterComponentTables();

            if (ok && hasWeldLines)
                ok = alterProjectTables();
            return ok;
        }

        public bool alterComponentTables()
        {
            string sql = "";
            try
            {
                var sqllist = new List<string>();

                // Queued first, so the version stamp commits in the same transaction as the map
                // changes.
                sqllist.Add($"UPDATE version SET schema_version = {this.targetSchemaVersion.ToString(CultureInfo.InvariantCulture)};");

                // The owner column is added only when map does not already have one.
                if (!GetColumns("map").Contains("owner"))
                {
                    sqllist.Add(@"alter table map add column owner TEXT default 'V';");
                    sqllist.Add(@"Replace INTO map ('gid', 'family_name', 'type_name', 'part_id', 'component_gid', 'owner') VALUES ('9d77ac8a-68da-4f25-a545-f8570b0446b4', 'Pipe', 'PipeDefault07', 0, 'V-PIB-Sch7-Sch721', 'V');Replace INTO map ('gid', 'family_name', 'type_name', 'part_id', 'component_gid', 'owner') VALUES ('a098e9d1-cc16-4e78-9e87-0d2b2ce07ad0', 'Pipe', 'PipeDefault10', 0, 'V-PIB-Sch10-Sch1021', 'V');Replace INTO map ('gid', 'family_name', 'type_name', 'part_id', 'component_gid', 'owner') VALUES ('8f479f0c-793a-4755-b699-d2f7d9149155', 'Pipe', 'PipeDefault40', 0, 'V-PIB-Sch40A53-Sch40A5321', 'V');");
                }

                if (sqllist.Count > 0)
                {
                    sql = "begin transaction;" + String.Join("", sqllist) + "commit;";
                    executeNonQuery(sql);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.sql, "alterComponentTables V2 SQL=" + sql + " error:" + ex.Message, true);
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

                // A weight column is added to map_pipeType only when part_numbers already has one
                // and map_pipeType does not.
                if (GetColumns("part_numbers").Contains("weight") && !GetColumns("map_pipeType").Contains("weight"))
                {
                    sqllist.Add("alter table map_pipeType add column weight  double DEFAULT 0.0;");
                }

                if (sqllist.Count > 0)
                {
                    sql = "begin transaction;" + String.Join("", sqllist) + "commit;";
                    executeNonQuery(sql);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.sql, "alterProjectTables V2 SQL=" + sql + " error:" + ex.Message, true);
                return false;
            }

            return true;
        }
        #endregion
    }
}
