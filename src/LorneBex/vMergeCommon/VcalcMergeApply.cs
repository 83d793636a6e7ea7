/*
 * Writes a vcalc source database into a destination one. Apply opens the destination, attaches the
 * source as c, and then either copies only the version rows or runs MergeApplySql as a single
 * transaction. That script first copies each table from its source with replace into. This
 * overwrites rows whose key already exists and copies columns by position. It then deletes rows
 * whose id or gid appears in c.deleted_gids under that table's name. Because the deletes follow
 * the copies, a row that is both present in the source and listed as deleted ends up removed.
 */
using System.Text;
using BelsaVia;
using LorneBex;
using vList.Managers;

namespace vMergeCommon
{
    public static class vCalcMergeApply
    {
        /// <summary>
        /// Performs the actual merge apply, modifying the destination database
        /// with the changes in the source database.
        /// </summary>
        /// <param name="SourceDbPath">Source database path</param>
        /// <param name="DestDbPath">Destination database path</param>
        /// <param name="applyAllChanges">If true, applies all changes; if false, only updates version</param>
        internal static void Apply(string SourceDbPath, string DestDbPath, bool applyAllChanges = true)
        {
            log.info(log.eApp.merge, "Merge apply start\n");
            table.open(DestDbPath);
            MergeTable.attach(SourceDbPath);
            // Copying just the version rows when changes are declined makes the next date check
            // return 'same', so the user is not asked again about the same source.
            if (!applyAllChanges)
            {
                log.info(log.eApp.merge, "Merge apply only update version (ignore changes)\n");
                SqlUtils.executeNonQuery(@"replace into version select * from c.version;");
                MergeTable.detach();
                table.close();
                return;
            }

            // Execute all the merge operations as a single batch
            SqlUtils.executeNonQuery(MergeApplySql);

            MergeTable.detach();
            table.close();
            log.info(log.eApp.merge, "Merge apply done\n");
        }

        // SQL script for applying all merge changes from source to destination database
        private static readonly string MergeApplySql = new StringBuilder()
            .Append("begin transaction;\n")
            .Append("replace into sizes2 select * from c.sizes2;\n")
            .Append("replace into flex_lengths select * from c.flex_lengths;\n")
            .Append("replace into category select * from c.category;\n")
            .Append("replace into category_members select * from c.category_members;\n")
            .Append("replace into components select * from c.components;\n")
            .Append("replace into map select * from c.map;\n")
            .Append("replace into eqlcurve select * from c.eqlcurve;\n")
            .Append("replace into curves select * from c.curves;\n")
            .Append("replace into version select * from c.version;\n")
            .Append("delete from sizes2 where id in (select id from c.deleted_gids where table_name = 'sizes2');\n")
            .Append("delete from flex_lengths where id in (select id from c.deleted_gids where table_name = 'flex_lengths');\n")
            .Append("delete from category where gid in (select gid from c.deleted_gids where table_name = 'category');\n")
            .Append("delete from category_members where gid in (select gid from c.deleted_gids where table_name = 'category_members');\n")
            .Append("delete from components where gid in (select gid from c.deleted_gids where table_name = 'components');\n")
            .Append("delete from map where id in (select id from c.deleted_gids where table_name = 'map');\n")
            .Append("delete from eqlcurve where gid in (select gid from c.deleted_gids where table_name = 'eqlcurve');\n")
            .Append("delete from curves where gid in (select gid from c.deleted_gids where table_name = 'curves');\n")
            .Append("commit;\n")
            .ToString();
    }
}
