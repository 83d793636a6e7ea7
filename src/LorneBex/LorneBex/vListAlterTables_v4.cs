/*
 * Defines the schema step that targets 4.1. The component step adds two labor columns to
 * components_hanger_kits when that table exists, stamps the version, and seeds a Misc category, a
 * Labor Charges subcategory and six labor components, all in one transaction. The project step
 * runs only when a WeldLines table exists and the component step succeeded; it adds the same two
 * labor columns to hangerparts. A step that throws logs its batch and returns false, which makes
 * the base restore the backup and stop the chain.
 */
namespace LorneBex {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using BelsaVia;
    using static SqlUtils;

    public class vListAlterTables_v4 : vListAlterTablesBase
    {
        /// <summary>
        /// Snapshot taken in upgrade; it does not pick up tables created later in this step.
        /// </summary>
        List<string> tablelist;

        #region databases 

        public vListAlterTables_v4()
        {
            this.targetSchemaVersion = 4.1;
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

                // The tablelist test comes first, and && stops there when components_hanger_kits
                // is absent, so GetColumns is never asked about a missing table.
                if (tablelist.Contains("components_hanger_kits") && !GetColumns("components_hanger_kits").Contains("labor_gid"))
                {
                    sqllist.Add(@"alter table components_hanger_kits add column labor_gid TEXT default '';");
                }

                if (tablelist.Contains("components_hanger_kits") && !GetColumns("components_hanger_kits").Contains("labor_where"))
                {
                    sqllist.Add(@"alter table components_hanger_kits add column labor_where TEXT default '';");
                }


                // The version stamp and seed rows are queued on every run, so this batch always
                // executes.
                sqllist.Add($"UPDATE version SET schema_version = {this.targetSchemaVersion.ToString(CultureInfo.InvariantCulture)};");
                // INSERT OR IGNORE skips a row whose unique key already exists, so a rerun leaves
                // existing rows untouched. Rows are queued parent first: category V-Misc, then
                // subcategory V-Labor, which names it, then components that name V-Labor.
                sqllist.Add(
              "insert or ignore INTO category('gid', 'name', 'owner', 'notes', 'sort_order', 'type') VALUES('V-Misc', 'Misc', 'V', '', '', '');");
                sqllist.Add(
              "insert or ignore  INTO subcategory('gid', 'category_gid', 'name', 'owner', 'notes', 'pipe_code', 'encoded_part_number', 'type_code', 'short_name', 'export_class', 'sort_order', 'source', 'pressure_rating') VALUES('V-Labor', 'V-Misc', 'Labor Charges', 'V', '', 0, '', 1021, '', '', '', 'D', 0);");
                // The six component rows differ only in gid and name (Cut, EndPrep, Drill,
                // Install, Misc, Weld), and all use component_type 20.
                sqllist.Add(
              "insert or ignore  INTO components('gid', 'subcategory_gid', 'name', 'owner', 'notes', 'short_name', 'component_type', 'fitting_id', 'changed_gid', 'id', 'part_number', 'alt_part_number', 'encoded_part_number', 'type_code', 'pipe_length', 'image', 'nipple_gid', 'sort_order', 'takeout_a', 'takeout_b', 'number_of_outlets', 'group_code', 'pipe_end_prep') VALUES('V-Labor-Cut', 'V-Labor', 'Cut', 'V', '', '', 20, 0, '', NULL, '', '', '', NULL, 0, '', '', '', 0, 0, 0, '', '');");
                sqllist.Add(
                    "insert or ignore  INTO components('gid', 'subcategory_gid', 'name', 'owner', 'notes', 'short_name', 'component_type', 'fitting_id', 'changed_gid', 'id', 'part_number', 'alt_part_number', 'encoded_part_number', 'type_code', 'pipe_length', 'image', 'nipple_gid', 'sort_order', 'takeout_a', 'takeout_b', 'number_of_outlets', 'group_code', 'pipe_end_prep') VALUES('V-Labor-EndPrep', 'V-Labor', 'EndPrep', 'V', '', '', 20, 0, '', NULL, '', '', '', NULL, 0, '', '', '', 0, 0, 0, '', '');");
                sqllist.Add(
              "insert or ignore  INTO components('gid', 'subcategory_gid', 'name', 'owner', 'notes', 'short_name', 'component_type', 'fitting_id', 'changed_gid', 'id', 'part_number', 'alt_part_number', 'encoded_part_number', 'type_code', 'pipe_length', 'image', 'nipple_gid', 'sort_order', 'takeout_a', 'takeout_b', 'number_of_outlets', 'group_code', 'pipe_end_prep') VALUES('V-Labor-Drill', 'V-Labor', 'Drill', 'V', '', '', 20, 0, '', NULL, '', '', '', NULL, 0, '', '', '', 0, 0, 0, '', '');");
                sqllist.Add(
              "insert or ignore  INTO components('gid', 'subcategory_gid', 'name', 'owner', 'notes', 'short_name', 'component_type', 'fitting_id', 'changed_gid', 'id', 'part_number', 'alt_part_number', 'encoded_part_number', 'type_code', 'pipe_length', 'image', 'nipple_gid', 'sort_order', 'takeout_a', 'takeout_b', 'number_of_outlets', 'group_code', 'pipe_end_prep') VALUES('V-Labor-Install', 'V-Labor', 'Install', 'V', '', '', 20, 0, '', NULL, '', '', '', NULL, 0, '', '', '', 0, 0, 0, '', '');");
                sqllist.Add(
              "insert or ignore  INTO components('gid', 'subcategory_gid', 'name', 'owner', 'notes', 'short_name', 'component_type', 'fitting_id', 'changed_gid', 'id', 'part_number', 'alt_part_number', 'encoded_part_number', 'type_code', 'pipe_length', 'image', 'nipple_gid', 'sort_order', 'takeout_a', 'takeout_b', 'number_of_outlets', 'group_code', 'pipe_end_prep') VALUES('V-Labor-Misc', 'V-Labor', 'Misc', 'V', '', '', 20, 0, '', NULL, '', '', '', NULL, 0, '', '', '', 0, 0, 0, '', '');");
                sqllist.Add(
              "insert or ignore  INTO components('gid', 'subcategory_gid', 'name', 'owner', 'notes', 'short_name', 'component_type', 'fitting_id', 'changed_gid', 'id', 'part_number', 'alt_part_number', 'encoded_part_number', 'type_code', 'pipe_length', 'image', 'nipple_gid', 'sort_order', 'takeout_a', 'takeout_b', 'number_of_outlets', 'group_code', 'pipe_end_prep') VALUES('V-Labor-Weld', 'V-Labor', 'Weld', 'V', '', '', 20, 0, '', NULL, '', '', '', NULL, 0, '', '', '', 0, 0, 0, '', '');");


                if (sqllist.Count > 0)
                {
                    sql = "begin transaction;" + String.Join("", sqllist) + "commit;";
                    executeNonQuery(sql);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.sql, "alterComponentTables V4 SQL=" + sql + " error:" + ex.Message, true);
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

                // The column list is read once and used for both checks. It reflects hangerparts
                // before either ALTER runs.
                List<string> columns = GetColumns("hangerparts");
                if (!columns.Contains("labor_gid"))
                {
                    sqllist.Add(@"alter table hangerparts add column labor_gid TEXT default '';");
                }

                if (!columns.Contains("labor_where"))
                {
                    sqllist.Add(@"alter table hangerparts add column labor_where TEXT default '';");
                }

                // Count is zero when hangerparts already has both columns, and then no SQL runs.
                if (sqllist.Count > 0)
                {
                    sql = "begin transaction;" + String.Join("", sqllist) + "commit;";
                    executeNonQuery(sql);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.sql, "alterProjectTables V4 SQL=" + sql + " error:" + ex.Message, true);
                return false;
            }

            return true;
        }
        #endregion
    }
}
