/*
 * Upgrades the open project database to the current schema through SqlUtils, and holds the SQL
 * texts and rebuild helpers that alterComponents also uses. process runs a fixed sequence of
 * guarded steps: each reads a table's column names and acts only when a marker column is absent or
 * an outdated one remains. It ends by passing four piece tables through removeOnDeleteCascade,
 * which edits the stored CREATE text, rebuilds the table and copies the rows back.
 * rebuildPartNumbers and rebuildPartnumberslabor return SQL for the caller to run instead of
 * running it.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text.RegularExpressions;
using vListData;
using BelsaVia;
using static BelsaVia.log;

namespace vMerge
{
    public static partial class alterTables
    {
        public static void process()
        {
            log.info(eApp.vMerge, "alter start");
            // Without a project connection the method returns before any change.
            if (vListData.table.vListPojectSqlConnection == null) { return; }

            string strSql;
            // Table names are read once; the later checks on part_numbers_labor use this snapshot,
            // so a table created during this run still counts as absent.
            List<string> lstTableNames = SqlUtils.tableNames();
            if (!lstTableNames.Contains("map_loose_parts"))
            {
                strSql = createMapLooseParts;
                SqlUtils.executeNonQuery(strSql);
            }

            List<string> columnNames = SqlUtils.columnNames("project");
            if (!columnNames.Contains("saved_at_utc"))
            {
                // UTC time to the minute, hours and minutes written as HH:mm followed by Z;
                // existing rows get this same value for both columns.
                string strNow = DateTimeOffset.Now.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm'Z'");

                // saved_at_utc is the marker; both columns are added in one batch and then filled.
                strSql = "alter table project add column created_at_utc string default '';";
                strSql += "alter table project add column saved_at_utc string default '';";
                strSql += "update project set created_at_utc='" + strNow + "', saved_at_utc='" + strNow + "'";
                SqlUtils.executeNonQuery(strSql);
            }
            columnNames = SqlUtils.columnNames("locations");
            if (!columnNames.Contains("code"))
            {
                // This batch also inserts a location row, so it must run once, which the missing
                // code column ensures.
                SqlUtils.executeNonQuery(strSqlLocationCode);
            }
            columnNames = SqlUtils.columnNames("project");
            if (!columnNames.Contains("project_source"))
            {
                strSql = "alter table project add column project_source text default '';";
                SqlUtils.executeNonQuery(strSql);
            }
            columnNames = SqlUtils.columnNames("locations");
            if (!columnNames.Contains("visible"))
            {
                // The visible column is added, so the existing id values stay.
                strSql = "alter table locations add column visible text default 'N';";
                SqlUtils.executeNonQuery(strSql);
            }
            // Runs every time, as in alterComponents: hide all, then show the fixed gid and rows
            // owned by 'U'.
            strSql = "update locations set visible='N';update locations set visible='Y' where gid='Viking-Fabrication-Services' or owner='U';";
            SqlUtils.executeNonQuery(strSql);

            columnNames = SqlUtils.columnNames("components_parts_kits");
            // A kits table that still has part_component_gid is dropped with its rows, so the 'if
            // not exists' create below builds the current layout.
            if (columnNames.Contains("part_component_gid"))
            {
                strSql = "drop table components_parts_kits;";
                SqlUtils.executeNonQuery(strSql);
            }
            strSql = componentsPartsKitsTable;
            SqlUtils.executeNonQuery(strSql);

            columnNames = SqlUtils.columnNames("part_numbers_labor");
            // The create statement is "if not exists", so when the table already exists without
            // cost, the missing columns are added instead.
            if (!columnNames.Contains("cost"))
            {
                strSql = create_partnumberslabor;
                // A non-empty list means the table exists. Example: columns with price but no cost
                // give only the cost statement; with neither, both are added; an empty list runs
                // the full create.
                if (columnNames.Count > 0)
                {
                    strSql = (columnNames.Contains("price") ? "" : "alter table part_numbers_labor add column price double DEFAULT 0.0;") + "alter table part_numbers_labor add column cost double DEFAULT 0.0;";
                }
                SqlUtils.executeNonQuery(strSql);
            }
            columnNames = SqlUtils.columnNames("part_numbers");
            if (!columnNames.Contains("cost"))
            {
                strSql = "alter table part_numbers  add column price double DEFAULT 0;alter table part_numbers  add column cost double DEFAULT 0;";
                SqlUtils.executeNonQuery(strSql);
            }
            // The index names contain parentheses and are quoted; 'if not exists' makes the
            // statements repeatable.
            strSql = "CREATE INDEX  if not exists   'part_numbers(component_part_gid)' ON part_numbers (component_part_gid);CREATE INDEX if not exists   'part_numbers(location_gid)' ON part_numbers(location_gid);";
            SqlUtils.executeNonQuery(strSql);
            // Uses the snapshot from the start, so the labor indexes are built only on the run
            // where part_numbers_labor was first created.
            if (!lstTableNames.Contains("part_numbers_labor"))
            {
                strSql = "CREATE INDEX if not exists   part_numbers_labor_d1 ON part_numbers_labor (d1);";
                SqlUtils.executeNonQuery(strSql);
                SqlUtils.executeNonQuery(strSql);
                strSql = "CREATE INDEX if not exists   part_numbers_labor_schedule ON part_numbers_labor (schedule);";
                SqlUtils.executeNonQuery(strSql);
            }

            // MiscParts is dropped on every run.
            strSql = "Drop table if exists MiscParts";
            SqlUtils.executeNonQuery(strSql);

            columnNames = SqlUtils.columnNames("LooseParts");
            // An existing LooseParts with revit_family is dropped with its rows so the following
            // 'if not exists' create takes effect.
            if (columnNames.Contains("revit_family"))
            {
                strSql = "Drop table if exists LooseParts";
                SqlUtils.executeNonQuery(strSql);
            }
            strSql = loosePartsTable;
            SqlUtils.executeNonQuery(strSql);

            columnNames = SqlUtils.columnNames("threadPieces");
            if (!columnNames.Contains("component_part_gid_start"))
            {
                strSql = "alter table threadPieces add column component_part_gid_start string default '';";
                strSql += "alter table threadPieces add column component_part_gid_second string default '';";
                SqlUtils.executeNonQuery(strSql);
            }
            // Checked against the list read before the step above, which adds other columns and
            // not makeon_start.
            if (!columnNames.Contains("makeon_start"))
            {
                strSql = "alter table threadPieces add column makeon_start string default 'Y';";
                SqlUtils.executeNonQuery(strSql);
            }

            columnNames = SqlUtils.columnNames("components_hanger_kits");
            if (!columnNames.Contains("equate"))
            {
                strSql = "alter table components_hanger_kits add column equate string default '';";
                SqlUtils.executeNonQuery(strSql);
            }
            if (columnNames.Contains("rod_code"))
            {
                strSql = "alter table components_hanger_kits drop rod_code;";
                SqlUtils.executeNonQuery(strSql);
            }
            columnNames = SqlUtils.columnNames("hangerparts");
            if (!columnNames.Contains("equate"))
            {
                strSql = "alter table hangerparts add column equate string default '';";
                SqlUtils.executeNonQuery(strSql);
            }
            columnNames = SqlUtils.columnNames("project");
            if (!columnNames.Contains("quoted_by"))
            {
                strSql = "alter table project  add column quoted_by text default '';";
                SqlUtils.executeNonQuery(strSql);
            }
            columnNames = SqlUtils.columnNames("part_numbers");
            // tyl_desc is removed from part_numbers; map_parts holds it instead.
            if (columnNames.Contains("tyl_desc"))
            {
                strSql = "alter table part_numbers drop tyl_desc ;";
                SqlUtils.executeNonQuery(strSql);
            }
            columnNames = SqlUtils.columnNames("map_parts");
            if (!columnNames.Contains("tyl_desc"))
            {
                // Unlike the component version, map_parts is recreated empty here, with nothing
                // copied from part_numbers.
                strSql = "begin transaction;DROP TABLE IF EXISTS map_parts;CREATE TABLE map_parts ( gid   TEXT default '',component_part_gid    TEXT default '',owner TEXT DEFAULT 'V',size  TEXT default '',class_name    TEXT default '',tyl_desc  TEXT default '', PRIMARY KEY('gid'));commit;";
                SqlUtils.executeNonQuery(strSql);
            }
            columnNames = SqlUtils.columnNames("map_hangers");
            if (!columnNames.Contains("hanger_code_tyl"))
            {
                strSql = "alter table map_hangers  add column hanger_code_tyl text default '';";
                SqlUtils.executeNonQuery(strSql);
            }
            columnNames = SqlUtils.columnNames("map_pipeType");
            if (!columnNames.Contains("import_type"))
            {
                strSql = "begin transaction;alter table map_pipeType  add column import_type text default 'lanvozo';commit;";
                SqlUtils.executeNonQuery(strSql);
            }

            columnNames = SqlUtils.columnNames("part_numbers");
            if (columnNames.Contains("size_class_name_OLD"))
            {
                strSql = "alter table part_numbers drop size_class_name_OLD;";
                SqlUtils.executeNonQuery(strSql);
            }
            columnNames = SqlUtils.columnNames("threadPieces");
            if (!columnNames.Contains("pipe_type_gid"))
            {
                // Moves pipe_type_gid from line tables to piece tables. Pieces get the column, the
                // lines' column is renamed to pipe_type_gid_old, and each piece takes the value of
                // the line whose gid equals its line_gid, or null when none matches. Only
                // ThreadPieces is checked, so the three other tables are treated as being in the
                // same state.
                strSql = "begin transaction;alter table ThreadPieces add column pipe_type_gid text default '';alter table WeldPieces add column pipe_type_gid text default '';alter table ThreadLines rename pipe_type_gid to pipe_type_gid_old;alter table WeldLines rename pipe_type_gid to pipe_type_gid_old;update WeldPieces set pipe_type_gid=(select pipe_type_gid_old from WeldLines w where w.gid=line_gid );update ThreadPieces set pipe_type_gid=(select pipe_type_gid_old from ThreadLines  w where w.gid=line_gid );commit;";
                SqlUtils.executeNonQuery(strSql);
            }
            columnNames = SqlUtils.columnNames("components_hanger_kits");
            if (!columnNames.Contains("takeout_a"))
            {
                strSql = "begin transaction;alter table components_hanger_kits add column takeout_a double DEFAULT 0;alter table components_hanger_kits add column takeout_b double DEFAULT 0;commit;";
                SqlUtils.executeNonQuery(strSql);
            }
            columnNames = SqlUtils.columnNames("components_parts");
            if (columnNames.Contains("cynotor_name_old"))
            {
                // cynotor_name_old marks the old layout; all ten _old columns are dropped and
                // length2 added in one transaction.
                strSql = "begin transaction;alter table components_parts drop cynotor_name_old;alter table components_parts drop class_old;alter table components_parts drop class_mask_old;alter table components_parts drop fitting_old;alter table components_parts drop fitting_class_name_old;alter table components_parts drop fitting_size_class_name_old;alter table components_parts drop fitting_size_old;alter table components_parts drop part_number_old;alter table components_parts drop encoded_part_number_old;alter table components_parts drop alt_part_number_old;alter table components_parts add column length2 double default '0';commit;";
                SqlUtils.executeNonQuery(strSql);
            }
            columnNames = SqlUtils.columnNames("ISPDropLines");
            // Both ISP drop tables are created together when ISPDropLines yields no columns, which
            // is how a missing table shows.
            if (columnNames == null || columnNames.Count == 0)
            {
                strSql = "begin transaction;"
                + "CREATE TABLE 'ISPDropLines' ( 'id' INTEGER, 'gid' Text DEFAULT '' UNIQUE, 'line_name' TEXT DEFAULT '', 'qty' INTEGER DEFAULT 1, 'notes' TEXT DEFAULT '', 'element_id' INTEGER DEFAULT 0, 'pipe_type' TEXT DEFAULT '', 'deleted_at' TEXT, PRIMARY KEY('id' AUTOINCREMENT) );"
                + "CREATE TABLE 'ISPDropPieces' ( 'id' INTEGER DEFAULT 0, 'gid' TEXT DEFAULT '', 'line_gid' TEXT DEFAULT '', 'piece_name' TEXT DEFAULT '', 'section_id' TEXT DEFAULT '', 'piece_id' INTEGER DEFAULT 0, 'color_name' TEXT DEFAULT '', 'end_prep' TEXT DEFAULT '', 'notes' TEXT DEFAULT '', 'length' REAL DEFAULT 0, 'pipe_type_gid' TEXT DEFAULT '', 'component_gid' TEXT DEFAULT '', 'component_part_gid' TEXT DEFAULT '', 'diameter_id' INTEGER DEFAULT 0, 'd1' INTEGER DEFAULT 0, 'd2' INTEGER DEFAULT 0, 'd3' INTEGER DEFAULT 0, 'd4' INTEGER DEFAULT 0, 'make_on' TEXT DEFAULT 'N', 'element_id' INTEGER DEFAULT 0, 'import_size_class_name' TEXT DEFAULT '', 'import_size_class_name_nobull' TEXT DEFAULT '', 'qty' INTEGER DEFAULT 1, 'deleted_at' TEXT, 'pipe_type' TEXT, PRIMARY KEY('id' AUTOINCREMENT) )"
                + "; commit;";
                SqlUtils.executeNonQuery(strSql);
            }

            columnNames = SqlUtils.columnNames("components");
            if (!columnNames.Contains("pipe_end_prep"))
            {
                strSql = "begin transaction;"
                + "alter table components add column 'pipe_end_prep' TEXT DEFAULT '';commit;";

                SqlUtils.executeNonQuery(strSql);
            }
            columnNames = SqlUtils.columnNames("ISPDropLines");
            // Runs after the create above, so a newly made ISPDropLines also gets fabricate,
            // defaulting to 1.
            if (!columnNames.Contains("fabricate"))
            {
                strSql = "begin transaction;"
                + "alter table ISPDropLines add column 'fabricate' INTEGER DEFAULT '1';commit;";
                SqlUtils.executeNonQuery(strSql);
            }
            columnNames = SqlUtils.columnNames("HangerLines");
            // HangerLines is the only marker; HangerParts gets deleted_at in the same transaction.
            if (!columnNames.Contains("deleted_at"))
            {
                strSql = "begin transaction;"
                + "alter table HangerLines add column 'deleted_at' Text  DEFAULT null;"
                + "alter table HangerParts add column 'deleted_at' Text  DEFAULT null;"
                + "commit;";
                SqlUtils.executeNonQuery(strSql);
            }
            // Runs on every call; a table without cascade clauses only has a leftover _old copy
            // dropped.
            removeOnDeleteCascade("ThreadPieces");
            removeOnDeleteCascade("ISPDropPieces");
            removeOnDeleteCascade("WeldPieces");
            removeOnDeleteCascade("WeldOutLets");

            log.info(eApp.vMerge, "alter finish");
        }

        /// <summary>
        /// Rebuilds a table from its stored CREATE text, leaving out every constraint line that
        /// contains ON DELETE CASCADE and removing the clause from column lines. The data is
        /// copied back through a renamed _old table.
        /// </summary>
        private static void removeOnDeleteCascade(string tableName)
        {
            string strOld = SqlUtils.getCreateTable(tableName);
            // The split follows the line breaks of the stored CREATE text; lines are appended back
            // without the newline.
            List<string> list = strOld.Split(new string[] { "\n" }, System.StringSplitOptions.None).ToList();
            bool changed = false;
            string strNew = "";
            foreach (var s in list)
            {
                // ToUpper makes the match case-insensitive, so 'on delete CASCADE' written in
                // lower case is caught too.
                if (s.ToUpper().Contains("ON DELETE CASCADE"))
                {
                    changed = true;
                    string t = s.Trim().ToUpper();
                    // A whole FOREIGN KEY or CONSTRAINT line is dropped; other lines, such as a
                    // column with an inline REFERENCES, only lose the clause.
                    if (t.StartsWith("FOREIGN KEY") || t.StartsWith("CONSTRAINT"))
                    {
                        // When the dropped line has no trailing comma it was the last item, so the
                        // trailing comma of the previous line is removed to avoid a dangling comma
                        // before the closing parenthesis.
                        if (!t.EndsWith(","))
                        {
                            strNew = strNew.TrimEnd();
                            if (strNew.EndsWith(",")) { strNew = strNew.Substring(0, strNew.Length - 1); }
                            strNew += " ";
                        }
                    }
                    else
                    {
                        strNew += Regex.Replace(s, "ON DELETE CASCADE", "", RegexOptions.IgnoreCase);
                    }
                }
                else
                {
                    strNew += s;
                }
            }
            if (changed)
            {
                log.info(eApp.vMerge, "removeOnDeleteCascade on '" + tableName + "'");
                string strSql = "begin transaction;";
                strSql += "drop table if exists '" + tableName + "_old';";
                // Renamed instead of dropped so its rows can be copied once the new table exists
                // under the original name.
                strSql += "ALTER TABLE '" + tableName + "' RENAME TO '" + tableName + "_old'; ";
                strSql += strNew + ";";
                // select * maps by position; the new table comes from the same text minus the
                // clauses, so its columns keep their order.
                strSql += "Insert into  '" + tableName + "' select * from  '" + tableName + "_old';";
                strSql += "commit;";
                SqlUtils.executeNonQuery(strSql);
            }
            else
            {
                // Nothing to rebuild, so only an _old table left by an earlier rebuild is dropped.
                SqlUtils.executeNonQuery("begin transaction;drop table if exists '" + tableName + "_old';commit;");
            }
        }

        /// <summary>
        /// True when one line of the stored CREATE text has both the cascade clause, in any case,
        /// and the key, in exact case; a clause split across lines is not found.
        /// </summary>
        private static bool containsDeleteCascade(string tableName, string key)
        {
            string sql = SqlUtils.getCreateTable(tableName);
            List<string> list = sql.Split(new string[] { "\n" }, System.StringSplitOptions.None).ToList();
            foreach (var s in list)
            {
                if (s.ToUpper().Contains("ON DELETE CASCADE") && s.Contains(key))
                {
                    return true;
                }
            }
            return false;
        }
        private static string rebuildPartNumbers()
        {
            string tableName = "part_numbers";
            // The key must match the stored text exactly, quotes included; without a match no
            // rebuild SQL is produced.
            if (!containsDeleteCascade(tableName, "REFERENCES 'components_parts'('gid')")) { return ""; }
            log.info(eApp.vMerge, "rebuildPartNumbers");

            // The new table from createPartNumbers has no foreign key. Only eight columns are
            // copied, so encoded_part_number, size and class_name come back null. part_numbers_old
            // is dropped before the indexes because the renamed table keeps the existing index
            // names; dropping it frees them so 'if not exists' builds them on the new table.
            string strSql = "begin transaction;"
            + "drop table if exists 'part_numbers_old';"
            + "ALTER TABLE 'part_numbers' RENAME TO 'part_numbers_old'; "
            + createPartNumbers + ";"
            + "REPLACE INTO part_numbers (gid, component_gid, component_part_gid, location_gid, part_number, owner, price, cost)  SELECT gid, component_gid, component_part_gid, location_gid, part_number, owner, price, cost FROM part_numbers_old;"
            + "drop table if exists '" + tableName + "_old';"
            + "CREATE INDEX  if not exists   'part_numbers(component_part_gid)' ON part_numbers (component_part_gid);CREATE INDEX if not exists   'part_numbers(location_gid)' ON part_numbers(location_gid);"
            + "commit;";
            return strSql;
        }
        private static string rebuildPartnumberslabor()
        {
            // Builds SQL without running it; select * requires the old table to have the same
            // twelve columns, in the same order, as create_partnumberslabor.
            string tableName = "part_numbers_labor";

            string strSql = "begin transaction;";
            strSql += "drop table if exists '" + tableName + "_old';";
            strSql += "ALTER TABLE '" + tableName + "' RENAME TO '" + tableName + "_old'; ";
            strSql += create_partnumberslabor + ";";
            strSql += "Insert into  '" + tableName + "' select * from  '" + tableName + "_old';";
            strSql += "drop table if exists '" + tableName + "_old';";
            strSql += "commit;";
            return strSql;
        }

        /// <summary>
        /// One transaction: adds code with default '00', sets codes for fixed location gids and
        /// inserts one new location row, so the text is meant to run once per database.
        /// </summary>
        private static string strSqlLocationCode =>
            "begin transaction;alter table locations add column code text default '00';" +
            "update locations set code='30' where gid='db8f2d27-bd39-4167-bcc4-66b85bf54454';" +
            "update locations set code='39' where gid='8412052b-ccef-4a5e-aa33-4d05e37dccf3';" +
            "update locations set code='23' where gid='89ab3b1d-d78b-4e99-b5a6-5b0d93a51f02';" +
            "update locations set code='13' where gid='a7dc8267-fbc0-461e-b6b8-a802e50e3be4';" +
            "update locations set code='22' where gid='fd359415-61d3-4fc0-893c-48f93656eb19';" +
            "update locations set code='06' where gid='6caac08a-5dd7-4ab9-810e-8cb66d567085';" +
            "update locations set code='14' where gid='ee6950c2-0297-481d-b631-a13d7cc2fcbf';" +
            "update locations set code='19' where gid='9abfc048-6fff-41d3-84f5-5c4ea208bc93';" +
            "update locations set code='37' where gid='5e0519df-920f-4733-ae51-aec3ed703b5b';" +
            "update locations set code='15' where gid='72731256-41f0-4616-9367-c8e485efe843';" +
            "update locations set code='21' where gid='e7c7300d-d515-42bd-87fc-ccd768692b75';" +
            "update locations set code='32' where gid='738a8455-0f0c-4271-9362-2eea7ba2f0e0';" +
            "update locations set code='02' where gid='03e1b27c-a777-4989-8533-6fb1f5f4daab';" +
            "update locations set code='04' where gid='720bbdbe-e11d-4d5b-90f2-0784215ebcac';" +
            "update locations set code='28' where gid='74911661-d74e-4427-98db-e5b13d57fc0b';" +
            "update locations set code='08' where gid='4b90745d-4770-48b2-8c47-3f98bd61ba62';" +
            "update locations set code='03' where gid='26cf20be-7109-41a3-b689-584368644d94';" +
            "update locations set code='00' where gid='Viking-Fabrication-Services';" +
            "update locations set code='00' where gid='e647e576-5865-4006-ae41-b065a7d9dfd5';" +
            "INSERT INTO locations (gid, name, cynotor_name, visible, code, owner) VALUES ('baccebc2-b67d-46f6-bdc4-79e56ea38a36', 'Portland, WA', 'Vancouver, WA', 'N', '44', 'V');" +
            "commit;";
        /// <summary>
        /// No 'if not exists': callers run it only when the table or its gid column is missing.
        /// </summary>
        private static string createMapLooseParts =>
                "CREATE TABLE 'map_loose_parts' ( 'gid' TEXT default '',\r\n" +
                "    \t            'desc' TEXT  default '','part_number' TEXT default '',\r\n" +
                "            \tprice\tdouble DEFAULT 0.0,\r\n" +
                "            \tcost\tdouble DEFAULT 0.0,\r\n" +
                "                'owner' TEXT DEFAULT 'V',\r\n" +
                "                PRIMARY KEY('gid') )"
            ;

        /// <summary>
        /// No foreign key, unlike the layout rebuildPartNumbers detects; used only inside that
        /// rebuild.
        /// </summary>
        private static string createPartNumbers =>
            "CREATE TABLE 'part_numbers' (\n" +
            "\t'gid'\tTEXT,\n" +
            "\t'component_gid'\tTEXT,\n" +
            "\t'component_part_gid'\tTEXT,\n" +
            "\t'location_gid'\tTEXT,\n" +
            "\t'part_number'\tTEXT,\n" +
            "\t'encoded_part_number'\tTEXT,\n" +
            "\t'owner'\tTEXT DEFAULT 'V',\n" +
            "\t'size'\tTEXT,\n" +
            "\t'class_name'\tTEXT,\n" +
            "\tprice\tdouble DEFAULT 0.0,\n" +
            "\tcost\tdouble DEFAULT 0.0,\n" +
            "\tPRIMARY KEY('gid')\n" +
            ")\n"
            ;

        /// <summary>
        /// Keeps a cascading foreign key to components, so where SQLite enforces foreign keys,
        /// deleting a component deletes its kit rows; process does not pass this table to
        /// removeOnDeleteCascade.
        /// </summary>
        private static string componentsPartsKitsTable =>
        "CREATE TABLE if not exists 'components_parts_kits' " +
        "('gid' TEXT DEFAULT '' UNIQUE," +
        "'kit_gid' TEXT DEFAULT ''," +
        "'qty' INTEGER DEFAULT 1," +
        "'length' double DEFAULT 0.0," +
        "'desc' TEXT DEFAULT ''," +
        "'part_number' TEXT DEFAULT ''," +
        "'component_part_gid' TEXT DEFAULT null," +
        "'source' TEXT DEFAULT ''," +
        "'d_code' TEXT DEFAULT ''," +
        "'l_code' TEXT DEFAULT ''," +
        "'owner' TEXT DEFAULT '' , " +
        "FOREIGN KEY(kit_gid) REFERENCES components(gid) on delete CASCADE,PRIMARY KEY(gid) )";

        /// <summary>
        /// 'if not exists' makes this a no-op on an existing table, which is why process adds price
        /// and cost separately there.
        /// </summary>
        private static string create_partnumberslabor =>
            "CREATE TABLE if not exists part_numbers_labor (\n" +
            "'gid' TEXT DEFAULT '' UNIQUE,\t" +
            "category\tTEXT DEFAULT '',\n" +
            "\tsubcategory\tTEXT DEFAULT '',\n" +
            "\tschedule\tTEXT DEFAULT '',\n" +
            "\tfinish\tTEXT DEFAULT 'B',\n" +
            "\td1\tINTEGER DEFAULT 0,\n" +
            "\td2\tINTEGER DEFAULT 0,\n" +
            "\tlocation_gid\tTEXT DEFAULT '',\n" +
            "\tpart_number\tTEXT DEFAULT '',\n" +
            "\tprice\tdouble DEFAULT 0.0,\n" +
            "\tcost\tdouble DEFAULT 0.0,\n" +
            "\tuser\tTEXT DEFAULT 'V',\n" +
            "PRIMARY KEY(gid)\n" +
            ")\n"
            ;

        /// <summary>
        /// With 'if not exists', an existing LooseParts keeps its layout unless process has dropped
        /// it first.
        /// </summary>
        private static string loosePartsTable =>
            " CREATE TABLE  IF NOT EXISTS   'LooseParts' (\n" +
            "'gid' TEXT DEFAULT '' UNIQUE,\n" +
            "\n" +
            "'qty' INTEGER DEFAULT 1,\n" +
            "'length' double DEFAULT 0.0,\n" +
            "'description' TEXT DEFAULT '',\n" +
            "'part_number' TEXT DEFAULT '',\n" +
            "'component_part_gid' TEXT DEFAULT '',\n" +
            "'line_name' TEXT DEFAULT '',\n" +
            "'element_id' LONG DEFAULT 0,\n" +
            "'kit_gid' TEXT DEFAULT '',\n" +
            "'notes' TEXT DEFAULT '',\n" +
            "'origin' TEXT DEFAULT '',\n" +
            "'gid_piece' TEXT DEFAULT '',\n" +
            "'d_code' TEXT DEFAULT '',\n" +
            "'l_code' TEXT DEFAULT '',\n" +
            "'owner' TEXT DEFAULT '',\n" +
            "PRIMARY KEY(gid) )";
    }
}
