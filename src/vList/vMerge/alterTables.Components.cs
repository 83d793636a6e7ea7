/*
 * Brings every component database in vListData.table.vListComponentSqlConnections up to the
 * current schema, one connection at a time, through a single reused command. Each guarded step
 * reads a table's columns with getList. It alters, creates or rebuilds only when a marker column
 * is missing or an outdated one is still present, so a second run repeats little beyond the
 * unconditional steps. The shared SQL texts and rebuildPartNumbers come from the other part of
 * this partial class. A failure skips the remaining steps for that connection only, and the loop
 * goes on with the next one.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using BelsaVia;
using static BelsaVia.log;

namespace vMerge
{
    public static partial class alterTables
    {
        public static void alterComponents()
        {
            log.info(eApp.vMerge, "alter components");
            // strSql is reassigned only for inline statements, so the error log reports the last
            // of those, not text set from a shared property or by getList.
            string strSql = "";
            foreach (SQLiteConnection conn in vListData.table.vListComponentSqlConnections)
            {
                log.info(eApp.vMerge, conn.ConnectionString);
                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        List<string> columnNames = getList(command, "map_loose_parts");
                        if (!columnNames.Contains("gid"))
                        {
                            command.CommandText = createMapLooseParts;
                            command.ExecuteNonQuery();
                        }
                        columnNames = vListData.SqlUtils.columnNames("locations");
                        // The second read replaces the SqlUtils list, so the code check uses this
                        // connection's own columns.
                        columnNames = getList(command, "locations");
                        if (!columnNames.Contains("code"))
                        {
                            command.CommandText = strSqlLocationCode;
                            command.ExecuteNonQuery();
                        }

                        // Runs every time; the create is 'if not exists', so an existing kits
                        // table keeps its columns and rows.
                        command.CommandText = componentsPartsKitsTable;
                        command.ExecuteNonQuery();
                        columnNames = getList(command, "part_numbers_labor");
                        if (!columnNames.Contains("gid"))
                        {
                            command.CommandText = create_partnumberslabor;
                            command.ExecuteNonQuery();
                        }

                        strSql = "Drop table if exists part_numbers_orig;";
                        command.CommandText = strSql;
                        command.ExecuteNonQuery();
                        columnNames = getList(command, "map_hangers");
                        if (!columnNames.Contains("hanger_code_tyl"))
                        {
                            command.CommandText = "alter table map_hangers  add column hanger_code_tyl text default '';";
                            command.ExecuteNonQuery();
                        }
                        columnNames = getList(command, "map_parts");
                        if (!columnNames.Contains("tyl_desc"))
                        {
                            // Rebuild in one transaction: recreate, refill from part_numbers with
                            // an empty tyl_desc, then delete rows whose component_part_gid has no
                            // components_parts match. Every copied tyl_desc is '', so the last
                            // delete removes each row whose class_name||size is null or empty. A
                            // null on either side makes the concatenation null, so class_name 'A'
                            // with size null is deleted too.
                            strSql = "begin transaction;DROP TABLE IF EXISTS map_parts;CREATE TABLE map_parts ( gid   TEXT default '',component_part_gid    TEXT default '',owner TEXT DEFAULT 'V',size  TEXT default '',class_name    TEXT default '',tyl_desc  TEXT default '', PRIMARY KEY('gid'));insert into map_parts (gid,component_part_gid,owner,size,class_name,tyl_desc) select gid,component_part_gid,owner,size,class_name,'' from part_numbers; delete from map_parts where map_parts.gid in\n (SELECT m.gid from map_parts m \nleft join components_parts cp on cp.gid=m.component_part_gid\n where cp.gid is null);delete from map_parts where (class_name||size is null or class_name||size ='') and (tyl_desc is null or tyl_desc ='');commit;";
                            command.CommandText = strSql;
                            command.ExecuteNonQuery();
                        }
                        List<string> hangar_kits_columnNames = getList(command, "components_hanger_kits");
                        // Read once and used for both the add check and the drop check.
                        if (!hangar_kits_columnNames.Contains("equate"))
                        {
                            strSql = "alter table components_hanger_kits add column equate string default '';";
                            command.CommandText = strSql;
                            command.ExecuteNonQuery();
                        }
                        if (hangar_kits_columnNames.Contains("rod_code"))
                        {
                            strSql = "alter table components_hanger_kits drop rod_code;";
                            command.CommandText = strSql;
                            command.ExecuteNonQuery();
                        }
                        List<string> partNumbers_columnNames = getList(command, "part_numbers");
                        if (!partNumbers_columnNames.Contains("price"))
                        {
                            // A missing price adds both price and cost in one batch.
                            strSql = "alter table part_numbers  add column price double DEFAULT 0;alter table part_numbers  add column cost double DEFAULT 0;";
                            command.CommandText = strSql;
                            command.ExecuteNonQuery();
                        }
                        if (partNumbers_columnNames.Contains("size_class_name_OLD"))
                        {
                            strSql = "alter table part_numbers drop size_class_name_OLD;";
                            command.CommandText = strSql;
                            command.ExecuteNonQuery();
                        }
                        // rebuildPartNumbers returns empty text unless part_numbers still has the
                        // cascading reference to components_parts; otherwise it returns SQL that
                        // recreates the table without it.
                        command.CommandText = rebuildPartNumbers();
                        command.ExecuteNonQuery();

                        columnNames = getList(command, "locations");
                        if (!columnNames.Contains("visible"))
                        {
                            strSql = "alter table locations add column visible text default 'N';";
                            command.CommandText = strSql;
                            command.ExecuteNonQuery();
                        }
                        // Runs on every call: all locations are hidden, then only the fixed gid
                        // and rows owned by 'U' are shown, so any other visible flag is reset.
                        strSql = "update locations set visible='N';update locations set visible='Y' where gid='Viking-Fabrication-Services' or owner='U';";
                        command.CommandText = strSql;
                        command.ExecuteNonQuery();

                        columnNames = getList(command, "map_pipeType");
                        if (!columnNames.Contains("import_type"))
                        {
                            strSql = "alter table map_pipeType  add column import_type text default 'lanvozo';";
                            command.CommandText = strSql;
                            command.ExecuteNonQuery();
                        }
                        // Reference comparison, so only the user component connection gets this
                        // subcategory row; REPLACE overwrites a row that clashes on a unique key
                        // instead of failing.
                        if (conn == vListData.table.vListUserComponentSqlConnection)
                        {
                            command.CommandText = " replace INTO subcategory ('gid', 'category_gid', 'name', 'owner', 'pipe_code', 'type_code', 'source') VALUES('V-Misc-FitPos', 'V-Misc', 'Fit Positions', 'V', 0, '92', 'D');";
                            command.ExecuteNonQuery();
                        }

                        strSql = "BEGIN TRANSACTION;CREATE TABLE IF NOT EXISTS components_fitpos (key TEXT UNIQUE,keypad TEXT, sdesc TEXT , ldesc TEXT  , user_ldesc TEXT,user_sdesc TEXT,PRIMARY KEY(key));COMMIT;";
                        command.CommandText = strSql;
                        command.ExecuteNonQuery();
                        strSql = "select count(key) from components_fitpos";
                        command.CommandText = strSql;
                        // count() yields one row, read back as a long; the null check covers no
                        // value coming back.
                        object cnt = command.ExecuteScalar();
                        // Defaults are seeded only into an empty table, so edited rows, user_sdesc
                        // and user_ldesc included, survive later runs.
                        if (cnt == null || (long)cnt == 0)
                        {
                            strSql = "BEGIN TRANSACTION;Replace INTO components_fitpos (key,keypad,sdesc,ldesc) VALUES ('1','NumPad8','Up','UP'), ('2','NumPad6','RT','Right'), ('3','NumPad2','DN','Down'), ('4','NumPad4','LT','Left'), ('5','NumPad9','45','45'), ('6','NumPad3','135','135'), ('7','NumPad1','225','225'), ('8','NumPad7','315','315'), ('W','Divide','Weld','Weld'), ('M','Multiply','Manual','Manual');COMMIT;";
                            command.CommandText = strSql;
                            command.ExecuteNonQuery();
                        }

                        strSql = "PRAGMA table_info('components')";
                        command.CommandText = strSql;
                        DataTable dtTableinfo = new DataTable();
                        dtTableinfo.Load(command.ExecuteReader());
                        System.Collections.Generic.List<string> lstColumn = dtTableinfo.AsEnumerable().Select(p => p.Field<string>("name")).ToList();
                        if (!lstColumn.Contains("pipe_end_prep"))
                        {
                            strSql = "begin transaction;alter table components add column 'pipe_end_prep' TEXT DEFAULT '';commit;";
                            command.CommandText = strSql;
                            command.ExecuteNonQuery();
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // With exactly two connections, a failure on the user component database is
                    // ignored; any other failure is logged as fatal with the last inline SQL and
                    // the message.
                    if (vListData.table.vListComponentSqlConnections.Count == 2 && conn == vListData.table.vListUserComponentSqlConnection)
                    {
                        //ok no users components
                    } else
                    {
                        log.fatal(eApp.vMerge, "execSql " + strSql + " error:" + ex.Message, true);
                    }
                }
            }
            log.info(eApp.vMerge, "alter components finish");
        }
        private static List<string> getList(SQLiteCommand command, string tableName)
        {
            command.CommandText = "PRAGMA table_info('" + tableName + "')";
            DataTable dtTableinfo = new DataTable();
            dtTableinfo.Load(command.ExecuteReader());
            List<string> lst = dtTableinfo.AsEnumerable().Select(p => p.Field<string>("name")).ToList();
            return lst;
        }
    }
}
