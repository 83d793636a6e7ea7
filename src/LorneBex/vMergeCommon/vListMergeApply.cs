/*
 * Copies catalog rows from a source SQLite database into a destination one, then removes the rows
 * whose gids the source lists in its deleted_gids table. Apply opens the destination through the
 * shared table connection, attaches the source, runs one batched SQL text, then detaches and
 * closes, so every SqlUtils call in between reaches the destination with the source read under the
 * c schema. Most tables are copied with REPLACE, while category, subcategory and components are
 * inserted when missing and then updated column by column, which changes an existing row in place
 * instead of deleting and reinserting it. A false applyAllChanges copies only the version table.
 */
using System.Linq;
using BelsaVia;
using SqlUtils = LorneBex.SqlUtils;
using table = LorneBex.table;


namespace vMergeCommon
{
    /// <summary>
    /// Class to apply a merge list database
    /// Replace all rows in destination db
    /// </summary>
    public static class vListMergeApply
    {
        /// <summary>
        /// SQL statement to update main tables, with sizes2 first because changed_gid needs those to be plentiful
        /// </summary>
        private static readonly string MergeApplySql = @"begin transaction;

replace into sizes2 select * from c.sizes2;


INSERT OR IGNORE INTO category (gid, name, owner, notes, sort_order, type, available, e_type, source)
SELECT gid, name, owner, notes, sort_order, type, available, e_type, source FROM c.category;
UPDATE category SET
  name       = (SELECT name       FROM c.category src WHERE src.gid = category.gid),
  owner      = (SELECT owner      FROM c.category src WHERE src.gid = category.gid),
  notes      = (SELECT notes      FROM c.category src WHERE src.gid = category.gid),
  sort_order = (SELECT sort_order FROM c.category src WHERE src.gid = category.gid),
  type       = (SELECT type       FROM c.category src WHERE src.gid = category.gid),
  available  = (SELECT available  FROM c.category src WHERE src.gid = category.gid),
  e_type     = (SELECT e_type     FROM c.category src WHERE src.gid = category.gid),
  source     = (SELECT source     FROM c.category src WHERE src.gid = category.gid)
WHERE EXISTS (SELECT 1 FROM c.category src WHERE src.gid = category.gid);

INSERT OR IGNORE INTO subcategory (gid, category_gid, name, owner, notes, pipe_code, encoded_part_number, type_code, short_name, export_class, sort_order, source, pressure_rating)
SELECT                             gid, category_gid, name, owner, notes, pipe_code, encoded_part_number, type_code, short_name, export_class, sort_order, source, pressure_rating FROM c.subcategory;
UPDATE subcategory SET
  category_gid        = (SELECT category_gid        FROM c.subcategory src WHERE src.gid = subcategory.gid),
  name                = (SELECT name                FROM c.subcategory src WHERE src.gid = subcategory.gid),
  owner               = (SELECT owner               FROM c.subcategory src WHERE src.gid = subcategory.gid),
  notes               = (SELECT notes               FROM c.subcategory src WHERE src.gid = subcategory.gid),
  pipe_code           = (SELECT pipe_code           FROM c.subcategory src WHERE src.gid = subcategory.gid),
  encoded_part_number = (SELECT encoded_part_number FROM c.subcategory src WHERE src.gid = subcategory.gid),
  type_code           = (SELECT type_code           FROM c.subcategory src WHERE src.gid = subcategory.gid),
  short_name          = (SELECT short_name          FROM c.subcategory src WHERE src.gid = subcategory.gid),
  export_class        = (SELECT export_class        FROM c.subcategory src WHERE src.gid = subcategory.gid),
  sort_order          = (SELECT sort_order          FROM c.subcategory src WHERE src.gid = subcategory.gid),
  source              = (SELECT source              FROM c.subcategory src WHERE src.gid = subcategory.gid),
  pressure_rating     = (SELECT pressure_rating     FROM c.subcategory src WHERE src.gid = subcategory.gid)
WHERE EXISTS (SELECT 1 FROM c.subcategory src WHERE src.gid = subcategory.gid);

INSERT OR IGNORE INTO components (gid, subcategory_gid, name, owner, notes, short_name, component_type, fitting_id, changed_gid, id, part_number, alt_part_number, encoded_part_number, type_code, pipe_length, image, nipple_gid, sort_order, takeout_a, takeout_b, number_of_outlets, group_code, pipe_end_prep)
SELECT                            gid, subcategory_gid, name, owner, notes, short_name, component_type, fitting_id, changed_gid, id, part_number, alt_part_number, encoded_part_number, type_code, pipe_length, image, nipple_gid, sort_order, takeout_a, takeout_b, number_of_outlets, group_code, pipe_end_prep FROM c.components;
UPDATE components SET
  subcategory_gid     = (SELECT subcategory_gid     FROM c.components src WHERE src.gid = components.gid),
  name                = (SELECT name                FROM c.components src WHERE src.gid = components.gid),
  owner               = (SELECT owner               FROM c.components src WHERE src.gid = components.gid),
  notes               = (SELECT notes               FROM c.components src WHERE src.gid = components.gid),
  short_name          = (SELECT short_name          FROM c.components src WHERE src.gid = components.gid),
  component_type      = (SELECT component_type      FROM c.components src WHERE src.gid = components.gid),
  fitting_id          = (SELECT fitting_id          FROM c.components src WHERE src.gid = components.gid),
  changed_gid         = (SELECT changed_gid         FROM c.components src WHERE src.gid = components.gid),
  id                  = (SELECT id                  FROM c.components src WHERE src.gid = components.gid),
  part_number         = (SELECT part_number         FROM c.components src WHERE src.gid = components.gid),
  alt_part_number     = (SELECT alt_part_number     FROM c.components src WHERE src.gid = components.gid),
  encoded_part_number = (SELECT encoded_part_number FROM c.components src WHERE src.gid = components.gid),
  type_code           = (SELECT type_code           FROM c.components src WHERE src.gid = components.gid),
  pipe_length         = (SELECT pipe_length         FROM c.components src WHERE src.gid = components.gid),
  image               = (SELECT image               FROM c.components src WHERE src.gid = components.gid),
  nipple_gid          = (SELECT nipple_gid          FROM c.components src WHERE src.gid = components.gid),
  sort_order          = (SELECT sort_order          FROM c.components src WHERE src.gid = components.gid),
  takeout_a           = (SELECT takeout_a           FROM c.components src WHERE src.gid = components.gid),
  takeout_b           = (SELECT takeout_b           FROM c.components src WHERE src.gid = components.gid),
  number_of_outlets   = (SELECT number_of_outlets   FROM c.components src WHERE src.gid = components.gid),
  group_code          = (SELECT group_code          FROM c.components src WHERE src.gid = components.gid),
  pipe_end_prep       = (SELECT pipe_end_prep       FROM c.components src WHERE src.gid = components.gid)
WHERE EXISTS (SELECT 1 FROM c.components src WHERE src.gid = components.gid);

replace into components_fitpos select * from c.components_fitpos;
replace into components_pipe select * from c.components_pipe;
replace into components_keypad ('gid','component_gid','group','desc','key_default','png_default','owner')
      select  gid,component_gid,ck.'group',desc,key_default,png_default,owner from c.components_keypad ck;
replace into components_hanger_kits select * from c.components_hanger_kits;
replace into components_parts_kits select * from c.components_parts_kits;
replace into components_parts select * from c.components_parts;
replace into deleted_gids select * from c.deleted_gids;
replace into map select * from c.map;
replace into map_parts select * from c.map_parts;
replace into map_pipeType select * from c.map_pipeType;
replace into map_loose_parts select * from c.map_loose_parts;
REPLACE INTO part_numbers (gid, component_gid, component_part_gid, location_gid, part_number, owner, price, cost)
 SELECT gid, component_gid, component_part_gid, location_gid, part_number, owner, price, cost FROM c.part_numbers;
replace into part_numbers_labor select * from c.part_numbers_labor;
replace into map_hangers select * from c.map_hangers;
replace into locations select * from c.locations;
replace into class_fitting select * from c.class_fitting;
replace into version select * from c.version;
commit;
";




        /// <summary>
        /// SQL statement to delete marked rows from main tables
        /// </summary>
        private static readonly string DeleteSql = @"begin transaction;
delete from category where gid in (select gid from c.deleted_gids);
delete from subcategory where gid in (select gid from c.deleted_gids);
delete from components where gid in (select gid from c.deleted_gids);
delete from components_pipe where gid in (select gid from c.deleted_gids);
delete from components_keypad where gid in (select gid from c.deleted_gids);
delete from components_hanger_kits where gid in (select gid from c.deleted_gids);
delete from components_parts_kits where gid in (select gid from c.deleted_gids);
delete from components_parts where gid in (select gid from c.deleted_gids);
delete from map where gid in (select gid from c.deleted_gids);
delete from map_parts where gid in (select gid from c.deleted_gids);
delete from map_pipeType where gid in (select gid from c.deleted_gids);
delete from part_numbers where gid in (select gid from c.deleted_gids);
delete from part_numbers_labor where gid in (select gid from c.deleted_gids);
delete from map_hangers where gid in (select gid from c.deleted_gids);
delete from locations where gid in (select gid from c.deleted_gids);
commit;
";        


        /// <summary>
        /// Process database merge
        /// </summary>
        internal static void Apply(string SourceDbPath, string DestDbPath, bool applyAllChanges = true)
        {
            // The start and done messages bracket a full apply only; the version-only path logs
            // its own message and returns before the done message is written.
            log.info(log.eApp.MERGE, "Merge apply start");
            // table.open first closes any connection it already holds and clears the connection
            // pools, then opens DestDbPath with foreign keys on; it logs a failure instead of
            // throwing, so Apply carries on whatever the outcome.
            table.open(DestDbPath);
            // Every source table in the SQL text is named as c.<table>, so all the statements that
            // follow depend on the c schema being present on the current connection when they run.
            MergeTable.attach(SourceDbPath);
            
            // if we are not to apply all the changes, we are going to just change the version number so we match
            if(!applyAllChanges)
            {
                // Only the version rows are copied here, so the destination takes on the source's
                // version row while its category, component and other data stay exactly as they
                // were.
                log.info(log.eApp.MERGE, "Merge apply only update version (ignore changes)");
                SqlUtils.executeNonQuery("replace into version select * from c.version;");
                // Detach comes before close, reversing the setup order; close also sets the shared
                // connection to null, so later SqlUtils calls return their failure values (1, null
                // or an empty table) until another open.
                MergeTable.detach();
                table.close();
                return;
            }
            // Both scripts go in one command text, each wrapped in its own transaction, copying
            // first and deleting second. Because the deletes read c.deleted_gids after the copy, a
            // gid listed there that also exists in c.components is first inserted or updated and
            // then removed, so the deletion wins. Rows found only in the destination stay unless
            // their gid is listed. executeNonQuery drops the error count from execute, so a failed
            // statement is only logged and Apply still detaches and closes.
            SqlUtils.executeNonQuery(MergeApplySql + DeleteSql);
            // This cleanup matches the version-only path above, so both ways out leave the shared
            // table connection null and the source detached.
            MergeTable.detach();
            table.close();
            log.info(log.eApp.MERGE, "Merge apply done");
        }
    }
}
