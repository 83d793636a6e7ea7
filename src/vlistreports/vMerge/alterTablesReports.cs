/*
 * Brings an existing SQLite database up to the table and column layout the reports code reads, and
 * is meant to run on every start. `process` checks each table's current columns through
 * `SqlUtils`, then creates, alters, drops or rebuilds only where a marker column is missing or
 * still present, so a second run mostly does nothing. Most multi-statement changes go as one
 * semicolon-separated string, wrapped in begin/commit, so a batch applies as a unit. The CREATE
 * TABLE text lives in private properties. The last step re-creates four piece tables without their
 * ON DELETE CASCADE lines.
 */
using BelsaVia;
using static BelsaVia.log;
using vListReports.reports.common;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Windows;

namespace vMerge
{
    public static class alterTablesReports
    {
        public static void process()
        {
            // The table list is read once here. Tables created later in this method are not added
            // to it, so later checks against it see the state before the run.
            info(eApp.common, "alter start");
            string strSql;
            List<string> lstColumnNames;
            List<string> lstTableNames = SqlUtils.tableNames();

            // `createMapLooseParts` has no IF NOT EXISTS, so this existence check is what stops a
            // second run from failing on an existing table.
            if (!lstTableNames.Contains("map_loose_parts"))
            {
                strSql = createMapLooseParts;
                SqlUtils.executeNonQuery(strSql);

            }


            lstColumnNames = SqlUtils.columnNames("project");

            // Both timestamp columns are added together, so `saved_at_utc` alone marks the change
            // as done. Existing rows get the current UTC time in both, formatted with the
            // invariant culture as year-month-day, 'T', hour:minute and a literal 'Z'.
            if (!lstColumnNames.Contains("saved_at_utc"))
            {
                var dateNow = System.DateTimeOffset.Now.ToUniversalTime();
                string utc_now = dateNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm'Z'", System.Globalization.CultureInfo.InvariantCulture);
                strSql = "alter table project add column created_at_utc string default '';";
                strSql += "alter table project add column saved_at_utc string default '';";
                strSql += $"update project set created_at_utc='{utc_now}', saved_at_utc='{utc_now}'";

                SqlUtils.executeNonQuery(strSql);
            }
            lstColumnNames = SqlUtils.columnNames("locations");

            if (!lstColumnNames.Contains("visible"))
            {
                // Adds the visible column, so every existing row gets an initial value from the
                // column default.
                strSql = "alter table locations add column visible text default 'N';";
                SqlUtils.executeNonQuery(strSql);
            }
            // Visibility is reset on every run, not only when the column is first added. All rows
            // become 'N', then rows with the one fixed gid or with owner 'U' become 'Y', so any
            // other visibility change is lost on the next start.
            strSql = "update locations set visible='N';";
            strSql += $"update locations set visible='Y' where gid='Zenvizo-Fabrication-Services' or owner='U';";
            SqlUtils.executeNonQuery(strSql);

            // The column list is re-read because the visible column may have just been added.
            // `strSqlLocationCode` both adds `code` and inserts a row, so this guard keeps that
            // insert to a single time.
            lstColumnNames = SqlUtils.columnNames("locations");

            if (!lstColumnNames.Contains("code"))
                SqlUtils.executeNonQuery(strSqlLocationCode);


            lstColumnNames = SqlUtils.columnNames("project");

            if (!lstColumnNames.Contains("project_source"))
            {
                strSql = "alter table project add column project_source text default '';";
                SqlUtils.executeNonQuery(strSql);
            }

            lstColumnNames = SqlUtils.columnNames("components_parts_kits");
            // A `part_component_gid` column marks the older shape of this table. Dropping it lets
            // the IF NOT EXISTS create below build the current shape. When the table already has
            // the current shape, the create does nothing.
            if (lstColumnNames.Contains("part_component_gid"))
            {
                strSql = "drop table components_parts_kits;";
                SqlUtils.executeNonQuery(strSql);
            }
            strSql = $"{componentsPartsKitsTable}";
            SqlUtils.executeNonQuery(strSql);

            lstColumnNames = SqlUtils.columnNames("part_numbers_labor");
            // The create uses IF NOT EXISTS, so it only takes effect when the table is absent.
            if (!lstColumnNames.Contains("cost"))
            {
                strSql = create_partnumberslabor;
                SqlUtils.executeNonQuery(strSql);
            }

            lstColumnNames = SqlUtils.columnNames("part_numbers");
            // Only `cost` is checked, but `price` and `cost` are always added together.
            if (!lstColumnNames.Contains("cost"))
            {
                strSql = "alter table part_numbers  add column price double DEFAULT 0;";
                strSql += "alter table part_numbers  add column cost double DEFAULT 0;";

                SqlUtils.executeNonQuery(strSql);
            }

            // The index names are quoted strings containing parentheses. IF NOT EXISTS lets these
            // statements run on every start without error.
            strSql = "CREATE INDEX  if not exists   'part_numbers(component_part_gid)' ON part_numbers (component_part_gid);";
            strSql += "CREATE INDEX if not exists   'part_numbers(location_gid)' ON part_numbers(location_gid);";
            SqlUtils.executeNonQuery(strSql);


            if (!lstTableNames.Contains("part_numbers_labor"))
            {
                // IF NOT EXISTS turns any repeat of these index statements into a no-op.
                strSql = "CREATE INDEX if not exists   part_numbers_labor_d1 ON part_numbers_labor (d1);";
                SqlUtils.executeNonQuery(strSql);
                SqlUtils.executeNonQuery(strSql);
                strSql = "CREATE INDEX if not exists   part_numbers_labor_schedule ON part_numbers_labor (schedule);";
                SqlUtils.executeNonQuery(strSql);
            }

            // MiscParts is removed on every run, whether or not it exists.
            strSql = "Drop table if exists MiscParts";

            SqlUtils.executeNonQuery(strSql);

            lstColumnNames = SqlUtils.columnNames("LooseParts");
            // A `revit_family` column marks the older LooseParts layout. The table is dropped and
            // then re-created empty in the current layout by the next statement.
            if (lstColumnNames.Contains("revit_family"))
            {
                strSql = "Drop table if exists LooseParts";
                SqlUtils.executeNonQuery(strSql);
            }
            strSql = loosePartsTable;
            SqlUtils.executeNonQuery(strSql);

            lstColumnNames = SqlUtils.columnNames("threadPieces");
            // Both checks use the one column list read above. `component_part_gid_start` alone
            // gates the pair of added columns.
            if (!lstColumnNames.Contains("component_part_gid_start"))
            {
                strSql = "alter table threadPieces add column component_part_gid_start string default '';";
                strSql += "alter table threadPieces add column component_part_gid_second string default '';";
                SqlUtils.executeNonQuery(strSql);
            }
            if (!lstColumnNames.Contains("makeon_start"))
            {
                strSql = "alter table threadPieces add column makeon_start string default 'Y';";
                SqlUtils.executeNonQuery(strSql);
            }


            lstColumnNames = SqlUtils.columnNames("components_hanger_kits");
            if (!lstColumnNames.Contains("equate"))
            {
                strSql = "alter table components_hanger_kits add column equate string default '';";
                SqlUtils.executeNonQuery(strSql);
            }
            // Uses the list read before `equate` may have been added; that does not matter here
            // because `rod_code` is untouched by that change.
            if (lstColumnNames.Contains("rod_code"))
            {
                strSql = "alter table components_hanger_kits drop rod_code;";
                SqlUtils.executeNonQuery(strSql);
            }
            lstColumnNames = SqlUtils.columnNames("hangerparts");
            if (!lstColumnNames.Contains("equate"))
            {
                strSql = "alter table hangerparts add column equate string default '';";
                SqlUtils.executeNonQuery(strSql);
            }

            lstColumnNames = SqlUtils.columnNames("project");
            if (!lstColumnNames.Contains("quoted_by"))
            {
                strSql = "alter table project  add column quoted_by text default '';";
                SqlUtils.executeNonQuery(strSql);
            }

            lstColumnNames = SqlUtils.columnNames("part_numbers");
            if (lstColumnNames.Contains("tyl_desc"))
            {
                strSql = "alter table part_numbers drop tyl_desc ;";
                SqlUtils.executeNonQuery(strSql);
            }

            lstColumnNames = SqlUtils.columnNames("map_parts");
            // Without `tyl_desc` the table is dropped and re-created, not altered, so any existing
            // map_parts rows are discarded.
            if (!lstColumnNames.Contains("tyl_desc"))
            {
                strSql = "begin transaction;";
                strSql += @"DROP TABLE IF EXISTS map_parts;CREATE TABLE map_parts ( gid   TEXT default '',component_part_gid    TEXT default '',owner TEXT DEFAULT 'V',size  TEXT default '',class_name    TEXT default '',tyl_desc  TEXT default '', PRIMARY KEY('gid'));";
                strSql += "commit;";
                SqlUtils.executeNonQuery(strSql);
            }

            lstColumnNames = SqlUtils.columnNames("map_hangers");
            if (!lstColumnNames.Contains("hanger_code_tyl"))
            {
                strSql = "alter table map_hangers  add column hanger_code_tyl text default '';";
                SqlUtils.executeNonQuery(strSql);
            }

            lstColumnNames = SqlUtils.columnNames("map_pipeType");
            if (!lstColumnNames.Contains("import_type"))
            {
                strSql = "begin transaction;";
                strSql += "alter table map_pipeType  add column import_type text default 'lanvozo';";
                strSql += "commit;";
                SqlUtils.executeNonQuery(strSql);
            }

            lstColumnNames = SqlUtils.columnNames("part_numbers");
            if (lstColumnNames.Contains("size_class_name_OLD"))
            {
                strSql = "alter table part_numbers drop size_class_name_OLD;";
                SqlUtils.executeNonQuery(strSql);
            }

            lstColumnNames = SqlUtils.columnNames("threadPieces");
            // Moves `pipe_type_gid` from the line tables to the piece tables. Each piece copies
            // the value from the line whose gid equals its `line_gid`. A piece with no matching
            // line gets NULL from the subquery. The line columns are kept under the `_old` name.
            // The check looks at threadPieces only, yet the change covers all four tables.
            if (!lstColumnNames.Contains("pipe_type_gid"))
            {
                strSql = "begin transaction;";
                strSql += "alter table ThreadPieces add column pipe_type_gid text default '';";
                strSql += "alter table WeldPieces add column pipe_type_gid text default '';";
                strSql += "alter table ThreadLines rename pipe_type_gid to pipe_type_gid_old;";
                strSql += "alter table WeldLines rename pipe_type_gid to pipe_type_gid_old;";
                strSql += "update WeldPieces set pipe_type_gid=(select pipe_type_gid_old from WeldLines w where w.gid=line_gid );";
                strSql += "update ThreadPieces set pipe_type_gid=(select pipe_type_gid_old from ThreadLines  w where w.gid=line_gid );";
                strSql += "commit;";
                SqlUtils.executeNonQuery(strSql);
            }

            lstColumnNames = SqlUtils.columnNames("components_hanger_kits");
            if (!lstColumnNames.Contains("takeout_a"))
            {
                strSql = "begin transaction;";
                strSql += "alter table components_hanger_kits add column takeout_a double DEFAULT 0;";
                strSql += "alter table components_hanger_kits add column takeout_b double DEFAULT 0;";
                strSql += "commit;";
                SqlUtils.executeNonQuery(strSql);
            }


            lstColumnNames = SqlUtils.columnNames("components_parts");
            // The first `_old` column stands in for all ten. If it is present, every listed column
            // is assumed present and dropped, and `length2` is added in the same transaction.
            if (lstColumnNames.Contains("cynotor_name_old"))
            {
                strSql = "begin transaction;";
                strSql += "alter table components_parts drop cynotor_name_old;";
                strSql += "alter table components_parts drop class_old;";
                strSql += "alter table components_parts drop class_mask_old;";
                strSql += "alter table components_parts drop fitting_old;";
                strSql += "alter table components_parts drop fitting_class_name_old;";
                strSql += "alter table components_parts drop fitting_size_class_name_old;";
                strSql += "alter table components_parts drop fitting_size_old;";
                strSql += "alter table components_parts drop part_number_old;";
                strSql += "alter table components_parts drop encoded_part_number_old;";
                strSql += "alter table components_parts drop alt_part_number_old;";
                strSql += "alter table components_parts add column length2 double default '0';";
                strSql += "commit;";
                SqlUtils.executeNonQuery(strSql);
            }


            lstColumnNames = SqlUtils.columnNames("ISPDropLines");
            // A null or empty column list is treated as the table being absent. Both ISPDrop
            // tables are then created together, keyed on the ISPDropLines check.
            if (lstColumnNames == null || lstColumnNames.Count == 0)
            {
                strSql = "begin transaction;";
                strSql += @"CREATE TABLE 'ISPDropLines' ( 'id' INTEGER, 'gid' Text DEFAULT '' UNIQUE, 'line_name' TEXT DEFAULT '', 'qty' INTEGER DEFAULT 1, 'notes' TEXT DEFAULT '', 'element_id' INTEGER DEFAULT 0, 'pipe_type' TEXT DEFAULT '', 'deleted_at' TEXT, PRIMARY KEY('id' AUTOINCREMENT) );";
                strSql += @"CREATE TABLE 'ISPDropPieces' ( 'id' INTEGER DEFAULT 0, 'gid' TEXT DEFAULT '', 'line_gid' TEXT DEFAULT '', 'piece_name' TEXT DEFAULT '', 'section_id' TEXT DEFAULT '', 'piece_id' INTEGER DEFAULT 0, 'color_name' TEXT DEFAULT '', 'end_prep' TEXT DEFAULT '', 'notes' TEXT DEFAULT '', 'length' REAL DEFAULT 0, 'pipe_type_gid' TEXT DEFAULT '', 'component_gid' TEXT DEFAULT '', 'component_part_gid' TEXT DEFAULT '', 'diameter_id' INTEGER DEFAULT 0, 'd1' INTEGER DEFAULT 0, 'd2' INTEGER DEFAULT 0, 'd3' INTEGER DEFAULT 0, 'd4' INTEGER DEFAULT 0, 'make_on' TEXT DEFAULT 'N', 'element_id' INTEGER DEFAULT 0, 'import_size_class_name' TEXT DEFAULT '', 'import_size_class_name_nobull' TEXT DEFAULT '', 'qty' INTEGER DEFAULT 1, 'deleted_at' TEXT, 'pipe_type' TEXT, PRIMARY KEY('id' AUTOINCREMENT) );";
                strSql += @" commit;";
                SqlUtils.executeNonQuery(strSql);
            }

            lstColumnNames = SqlUtils.columnNames("components");
            if (!lstColumnNames.Contains("pipe_end_prep"))
            {
                strSql = "begin transaction;";
                strSql += "alter table components add column 'pipe_end_prep' TEXT DEFAULT '';";
                strSql += "commit;";
                SqlUtils.executeNonQuery(strSql);
            }

            lstColumnNames = SqlUtils.columnNames("ISPDropLines");
            // Runs after the block above, so ISPDropLines exists here whether it was just created
            // or already present.
            if (!lstColumnNames.Contains("fabricate"))
            {
                strSql = "begin transaction;";
                strSql += "alter table ISPDropLines add column 'fabricate' INTEGER DEFAULT '1';";
                strSql += "commit;";
                SqlUtils.executeNonQuery(strSql);
            }
            lstColumnNames = SqlUtils.columnNames("HangerLines");
            // HangerLines and HangerParts get `deleted_at` together, gated on HangerLines alone.
            // NULL, not an empty string, is the default.
            if (!lstColumnNames.Contains("deleted_at"))
            {
                strSql = "begin transaction;";
                strSql += "alter table HangerLines add column 'deleted_at' Text  DEFAULT null;";
                strSql += "alter table HangerParts add column 'deleted_at' Text  DEFAULT null;";
                strSql += "commit;";
                SqlUtils.executeNonQuery(strSql);
            }

            // Runs after all column changes, so each rebuilt table copies its final set of
            // columns.
            removeOnDeleteCascade("ThreadPieces");
            removeOnDeleteCascade("ISPDropPieces");
            removeOnDeleteCascade("WeldPieces");
            removeOnDeleteCascade("WeldOutLets");
            info(eApp.common, "alter finish");
        }


        /// <summary>
        /// Re-creates a table from its stored CREATE statement minus every line containing ON
        /// DELETE CASCADE, in any letter case. When a line is dropped, the last character gathered
        /// so far is also cut, usually the separating comma at the end of the line before. For
        /// example, the lines "'a' TEXT," then "FOREIGN KEY(x) REFERENCES t(gid) ON DELETE CASCADE"
        /// then ")" give "'a' TEXT)". The kept lines are joined without newlines.
        /// </summary>
        private static void removeOnDeleteCascade(string tableName)
        {
            string strSql;
            string strSchema = SqlUtils.getCreateTable(tableName);

            List<string> lstSchema = strSchema.Split('\n').ToList();
            bool containsOnDeleteCascade=false;
            string strNewSchema = "";
            foreach (string line in lstSchema)
            {
                string lineUpper = line.ToUpper();
                if (lineUpper.Contains("ON DELETE CASCADE"))
                {
                    containsOnDeleteCascade = true;
                    strNewSchema = strNewSchema.Substring(0,strNewSchema.Length - 1);
                }
                else
                {
                    strNewSchema += line;
                }
            }
            // The old table is renamed to `<name>_old` and the edited schema creates a fresh one.
            // `select *` copies rows by position, which relies on the new table keeping the old
            // column order. The `_old` copy stays until a later call finds no cascade line and
            // drops it in the branch below.
            if (containsOnDeleteCascade)
            {
                info(eApp.common, $"removeOnDeleteCascade on '{tableName}'");
                strSql = $"begin transaction;";
                strSql += $"drop table if exists '{tableName}_old';";
                strSql += $"ALTER TABLE '{tableName}' RENAME TO '{tableName}_old'; ";
                strSql += $"{strNewSchema};";
                strSql += $"Insert into  '{tableName}' select * from  '{tableName}_old';";
                strSql += $"commit;";
                SqlUtils.executeNonQuery(strSql);
                return;
            }
            strSql = $"begin transaction;drop table if exists '{tableName}_old';commit;";
            SqlUtils.executeNonQuery(strSql);
        }

        /// <summary>
        /// True as soon as one schema line has ON DELETE CASCADE, in any letter case, and also
        /// contains `key`. `key` must match exactly, including case and quoting.
        /// </summary>
        private static bool containsDeleteCascade(string tableName, string key)
        {
            string strSchema = SqlUtils.getCreateTable(tableName);

            List<string> lstSchema = strSchema.Split('\n').ToList();
            foreach (string line in lstSchema)
            {
                string lineUpper = line.ToUpper();
                if (lineUpper.Contains("ON DELETE CASCADE") && line.Contains(key))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns an empty string when part_numbers has no cascade to components_parts. Otherwise
        /// it returns a script for the caller to run: rename, create from `createPartNumbers`, copy
        /// eight named columns, drop the old table, and re-create both indexes. The indexes are
        /// needed because SQLite drops indexes together with the renamed old table.
        /// `encoded_part_number`, `size` and `class_name` are not copied and come out NULL.
        /// </summary>
        private static string rebuildPartNumbers()
        {
            string tableName = "part_numbers";
            if (!containsDeleteCascade(tableName, "REFERENCES 'components_parts'('gid')")) return "";
            info(eApp.common, $"rebuildPartNumbers");
            //update part_numbers table-------------------------------------------------------------------

            string strSql = $"begin transaction;";
            strSql += $"drop table if exists 'part_numbers_old';";
            strSql += $"ALTER TABLE 'part_numbers' RENAME TO 'part_numbers_old'; ";
            strSql += $"{createPartNumbers};";
            strSql += $"REPLACE INTO part_numbers (gid, component_gid, component_part_gid, location_gid, part_number, owner, price, cost) ";
            strSql += $" SELECT gid, component_gid, component_part_gid, location_gid, part_number, owner, price, cost";
            strSql += $" FROM part_numbers_old;";
            strSql += $"drop table if exists '{tableName}_old';";
            strSql += $"CREATE INDEX  if not exists   'part_numbers(component_part_gid)' ON part_numbers (component_part_gid);";
            strSql += $"CREATE INDEX if not exists   'part_numbers(location_gid)' ON part_numbers(location_gid);";
            strSql += $"commit;";

            return strSql;
        }

        /// <summary>
        /// Returns a rebuild script without checking anything first. It relies on the table
        /// existing, because the rename would fail otherwise. Since the old name is free once
        /// renamed, the IF NOT EXISTS create always builds the new table. `select *` needs the old
        /// table to have the same columns in the same order.
        /// </summary>
        private static string rebuildPartnumberslabor()
        {
            string tableName = "part_numbers_labor";

            string strSql = $"begin transaction;";
            strSql += $"drop table if exists '{tableName}_old';";
            strSql += $"ALTER TABLE '{tableName}' RENAME TO '{tableName}_old'; ";
            strSql += $"{create_partnumberslabor};";
            strSql += $"Insert into  '{tableName}' select * from  '{tableName}_old';";
            strSql += $"drop table if exists '{tableName}_old';";
            strSql += $"commit;";

            return strSql;
        }

        /// <summary>
        /// Adds `code` with default '00'. Each listed gid then gets a fixed two-digit code, and any
        /// location not listed stays at '00'. One extra location row is inserted with visible 'N'
        /// and owner 'V'. Everything runs in one transaction, and the caller runs it only when
        /// `code` is missing.
        /// </summary>
        static string strSqlLocationCode
        {
            get
            {
                return $"begin transaction;alter table locations add column code text default '00';" +
       $"update locations set code='30' where gid='db8f2d27-bd39-4167-bcc4-66b85bf54454';" +
       $"update locations set code='39' where gid='8412052b-ccef-4a5e-aa33-4d05e37dccf3';" +
       $"update locations set code='23' where gid='89ab3b1d-d78b-4e99-b5a6-5b0d93a51f02';" +
       $"update locations set code='13' where gid='a7dc8267-fbc0-461e-b6b8-a802e50e3be4';" +
       $"update locations set code='22' where gid='fd359415-61d3-4fc0-893c-48f93656eb19';" +
       $"update locations set code='06' where gid='6caac08a-5dd7-4ab9-810e-8cb66d567085';" +
       $"update locations set code='14' where gid='ee6950c2-0297-481d-b631-a13d7cc2fcbf';" +
       $"update locations set code='19' where gid='9abfc048-6fff-41d3-84f5-5c4ea208bc93';" +
       $"update locations set code='37' where gid='5e0519df-920f-4733-ae51-aec3ed703b5b';" +
       $"update locations set code='15' where gid='72731256-41f0-4616-9367-c8e485efe843';" +
       $"update locations set code='21' where gid='e7c7300d-d515-42bd-87fc-ccd768692b75';" +
       $"update locations set code='32' where gid='738a8455-0f0c-4271-9362-2eea7ba2f0e0';" +
       $"update locations set code='02' where gid='03e1b27c-a777-4989-8533-6fb1f5f4daab';" +
       $"update locations set code='04' where gid='720bbdbe-e11d-4d5b-90f2-0784215ebcac';" +
       $"update locations set code='28' where gid='74911661-d74e-4427-98db-e5b13d57fc0b';" +
       $"update locations set code='08' where gid='4b90745d-4770-48b2-8c47-3f98bd61ba62';" +
       $"update locations set code='03' where gid='26cf20be-7109-41a3-b689-584368644d94';" +
       $"update locations set code='00' where gid='Zenvizo-Fabrication-Services';" +
       $"update locations set code='00' where gid='e647e576-5865-4006-ae41-b065a7d9dfd5';" +
       $"INSERT INTO locations (gid, name, cynotor_name, visible, code, owner) VALUES ('baccebc2-b67d-46f6-bdc4-79e56ea38a36', 'Portland, WA', 'Vancouver, WA', 'N', '44', 'V');commit;";
            }
        }
        /// <summary>
        /// Column names are quoted except `price` and `cost`, and there is no IF NOT EXISTS. The
        /// caller checks the table list before running this.
        /// </summary>
        static string createMapLooseParts
        {
            get
            {
                return @"CREATE TABLE 'map_loose_parts' ( 'gid' TEXT default '',
    	            'desc' TEXT  default '','part_number' TEXT default '',
            	price	double DEFAULT 0.0,
            	cost	double DEFAULT 0.0,
                'owner' TEXT DEFAULT 'V',
                PRIMARY KEY('gid') )";
            }
        }
        /// <summary>
        /// There is no IF NOT EXISTS, and no defaults except `owner`, `price` and `cost`. It is
        /// meant to run only after the existing part_numbers has been renamed away.
        /// </summary>
        static string createPartNumbers
        {
            get
            {
                return @"CREATE TABLE 'part_numbers' (
	'gid'	TEXT,
	'component_gid'	TEXT,
	'component_part_gid'	TEXT,
	'location_gid'	TEXT,
	'part_number'	TEXT,
	'encoded_part_number'	TEXT,
	'owner'	TEXT DEFAULT 'V',
	'size'	TEXT,
	'class_name'	TEXT,
	price	double DEFAULT 0.0,
	cost	double DEFAULT 0.0,
	PRIMARY KEY('gid')
)
";
            }
        }
        /// <summary>
        /// `kit_gid` references components(gid) with cascade delete. When SQLite foreign key
        /// enforcement is on, deleting a component also removes its kit rows.
        /// </summary>
        static string componentsPartsKitsTable
        {
            get
            {
                return
                "CREATE TABLE if not exists 'components_parts_kits' ('gid' TEXT DEFAULT '' UNIQUE," +
                "'kit_gid' TEXT DEFAULT '','qty' INTEGER DEFAULT 1,'length' double DEFAULT 0.0,'desc' TEXT DEFAULT '','part_number' TEXT DEFAULT ''," +
                "'component_part_gid' TEXT DEFAULT null,'source' TEXT DEFAULT '','d_code' TEXT DEFAULT ''," +
                "'l_code' TEXT DEFAULT '','owner' TEXT DEFAULT '' ," +
                " FOREIGN KEY(kit_gid) REFERENCES components(gid) on delete CASCADE," +
                "PRIMARY KEY(gid) )";
            }
        }

        /// <summary>
        /// `finish` defaults to 'B' and `user` to 'V'. IF NOT EXISTS makes this a no-op when the
        /// table already exists, whatever its columns.
        /// </summary>
        static string create_partnumberslabor
        {
            get
            {
                return
@"CREATE TABLE if not exists part_numbers_labor (
'gid' TEXT DEFAULT '' UNIQUE,	category	TEXT DEFAULT '',
	subcategory	TEXT DEFAULT '',
	schedule	TEXT DEFAULT '',
	finish	TEXT DEFAULT 'B',
	d1	INTEGER DEFAULT 0,
	d2	INTEGER DEFAULT 0,
	location_gid	TEXT DEFAULT '',
	part_number	TEXT DEFAULT '',
	price	double DEFAULT 0.0,
	cost	double DEFAULT 0.0,
	user	TEXT DEFAULT 'V',
PRIMARY KEY(gid)
)
";
            }
        }


        //LOOSE PARTS--------------------------------------------------------------------------------------------------
        static string loosePartsTable
        {
            // IF NOT EXISTS means this only builds the table after the older layout has been
            // dropped or when it never existed. `gid` is both UNIQUE and the primary key.
            get
            {
                return
                @" CREATE TABLE  IF NOT EXISTS   'LooseParts' (
'gid' TEXT DEFAULT '' UNIQUE,

'qty' INTEGER DEFAULT 1,
'length' double DEFAULT 0.0,
'description' TEXT DEFAULT '',
'part_number' TEXT DEFAULT '',
'component_part_gid' TEXT DEFAULT '',
'line_name' TEXT DEFAULT '',
'element_id' LONG DEFAULT 0,
'kit_gid' TEXT DEFAULT '',
'notes' TEXT DEFAULT '',
'origin' TEXT DEFAULT '',
'gid_piece' TEXT DEFAULT '',
'd_code' TEXT DEFAULT '',
'l_code' TEXT DEFAULT '',
'owner' TEXT DEFAULT '',
PRIMARY KEY(gid) )";
            }
        }

    }
}
