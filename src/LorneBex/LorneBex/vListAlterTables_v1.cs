/*
 * Brings a database up to schema version 1 by probing its tables and columns, queueing only the
 * SQL statements still needed, and running them as one batch. upgrade first reads the table list.
 * It always runs the component pass, and runs the project pass only when a WeldLines table exists.
 * Each pass joins its statements between begin transaction and commit and sends the whole string
 * through one executeNonQuery call. A failure is logged as fatal with the attempted SQL and
 * reported as false. The static properties at the bottom hold the longer SQL texts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;


using BelsaVia;

namespace LorneBex
{
    public class vListAlterTables_v1 : vListAlterTablesBase //v1 schema backwards compatible baseline schema version 1
    {
        /// <summary>
        /// Filled by upgrade; alterComponentTables reads it to decide whether map_loose_parts
        /// exists, so it must be set before that method runs.
        /// </summary>
        List<string> tablelist;

        public vListAlterTables_v1()
        {
            // This value is written into version.schema_version at the end of the component batch,
            // so after a successful pass the stored version matches this class.
            targetSchemaVersion = 1;
        }

        #region UPGRADE
        protected override bool upgrade()
        {
            tablelist = SqlUtils.tableNames();


            // A WeldLines table marks a project database; without it only the component tables are
            // altered.
            bool currentDB = tablelist.Contains("WeldLines");

            bool bOK = alterComponentTables();
            // A failed component pass skips the project pass, and its false is what upgrade
            // returns.
            if (bOK && currentDB)
                bOK = alterProjectTables();
            return bOK;
        }
        #endregion

        #region COMPONENT DATABASE

        public bool alterComponentTables()
        {
                         // Declared outside the try so the catch can log it; it is still empty if
                         // the failure happens before the batch is assembled, for example inside a
                         // column probe.
                         string sql = "";

          try
            {
                List<string> settings = new List<string>();

            
                // COMPONENTS
                if (!HasColumn("locations", "code"))
                    settings.Add(strSqlLocationCode);

                // An empty column list is taken to mean the table is absent, so neither the equate
                // add nor the rod_code drop is queued for it.
                List<string> source_component_columns = GetColumns("components_hanger_kits");
                if (source_component_columns.Count > 0)
                {
                    if (!source_component_columns.Contains("equate"))
                        settings.Add("alter table components_hanger_kits add column equate string default '';");
                    if (source_component_columns.Contains("rod_code"))
                        settings.Add("alter table components_hanger_kits drop column rod_code;");
                    }




                // Each probe makes its step repeatable: a column that is already present queues
                // nothing, so running the upgrade again does not try to add it a second time.
                if (!HasColumn("map_hangers", "hanger_code_tyl"))
                    settings.Add("alter table map_hangers add column hanger_code_tyl text default '';");

                if (!HasColumn("map_pipeType", "import_type"))
                    settings.Add("alter table map_pipeType add column import_type text default 'lanvozo';");

                //26.4   
                if (!tablelist.Contains("map_loose_parts"))
                    settings.Add(createMapLooseParts);



                // tyl_desc is dropped only while part_numbers still has it.
                List<string> hanger_kit_columns = GetColumns("part_numbers");
                if (hanger_kit_columns.Contains("tyl_desc"))
                    settings.Add("alter table part_numbers drop column tyl_desc;");

                // Always queued last, so settings is never empty at the check below and the batch
                // always runs; the version is written in the same transaction as the component
                // changes.
                settings.Add("UPDATE version SET schema_version = " + targetSchemaVersion.ToString(CultureInfo.InvariantCulture) + ";");

                    if (settings.Count > 0)
                    {
                        // Entries are concatenated with no separator, so every entry must end with
                        // its own semicolon.
                        sql = "begin transaction;" + String.Join("", settings) + "commit;";
                        SqlUtils.executeNonQuery(sql);
                    }
                   


            }
                         catch (Exception ex)
            {
                // The log entry holds the full batch text and the exception message; returning
                // false makes upgrade skip the project pass.
                log.fatal(log.eApp.alter, "alterComponentTables V1 SQL=" + sql + " error:" + ex.Message, true);
                return false;
            }

            log.info(log.eApp.alter, "alter component tables finish");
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
                // PROJECT
                if (!HasColumn("project", "saved_at_utc"))
                {
                    // Minute-precision UTC stamp in the pattern yyyy-MM-ddTHH:mmZ, formatted with
                    // the invariant culture so digits and separators do not depend on the
                    // machine's locale.
                    string strUtcDate = DateTimeOffset.Now.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm'Z'", CultureInfo.InvariantCulture);
                    // Both timestamp columns are added under the single saved_at_utc check, and
                    // every existing project row is stamped with the same upgrade time in both of
                    // them.
                    settings.Add("alter table project add column created_at_utc string default '';");
                    settings.Add("alter table project add column saved_at_utc string default '';");
                    settings.Add("update project set created_at_utc='" + strUtcDate + "', saved_at_utc='" + strUtcDate + "';");

                }

                if (!HasColumn("project", "quoted_by"))
                    settings.Add("alter table project add column quoted_by text default '';");




                //22.5  19.1 make a connection from hangerparts back to a loosepart
                if (GetColumns("LooseParts").Contains("revit_family"))     //remove old loosepart table
                {
                    // A LooseParts table that still has revit_family is dropped along with its
                    // rows and recreated from loosePartsTable. A LooseParts table without that
                    // column, or no such table at all, is left as it is.
                    settings.Add("Drop table if exists LooseParts;");
                    settings.Add(loosePartsTable);
                }

                List<string> thread_columns = GetColumns("threadPieces");
                if (thread_columns.Count > 0)
                {
                    // One entry adds both gid columns and is guarded only by the first of them, so
                    // the two are expected to appear together.
                    if (!thread_columns.Contains("component_part_gid_start"))
                        settings.Add("alter table threadPieces add column component_part_gid_start string default '';" + "alter table threadPieces add column component_part_gid_second string default '';");

                    // Existing thread pieces get makeon_start 'Y' through the column default.
                    if (!thread_columns.Contains("makeon_start"))
                        settings.Add("alter table threadPieces add column makeon_start string default 'Y';");
                }


                if (!HasColumn("hangerparts", "equate"))
                    settings.Add("alter table hangerparts add column equate string default '';");

                //26.1 reference line to the hanger is replace by the hangerparts.
                if (!HasColumn("HangerParts", "import_desc"))
                    settings.Add("alter table HangerParts add column import_desc text default null;");
                // Both import_desc columns default to null rather than the empty string that most
                // added columns here use.
                if (!HasColumn("HangerLines", "import_desc"))
                    settings.Add("alter table HangerLines add column import_desc text default null;");

                 //26.3
                settings.Add(components_parts_kits);

                    // components_parts_kits was queued unconditionally. Its IF NOT EXISTS makes it
                    // a no-op when the table already exists, and it keeps settings non-empty, so
                    // this batch always runs.
                    if (settings.Count > 0)
                    {
                        sql = "begin transaction;" + String.Join("", settings) + "commit;";
                        SqlUtils.executeNonQuery(sql);
                    }


            }
                         catch (Exception ex)
            {

                log.fatal(log.eApp.alter, "alterProjectTables V1 SQL=" + sql + " error:" + ex.Message, true);
                return false;
            }
            log.info(log.eApp.alter, "alter project tables finish");
            return true;

        }
        #endregion




        #region TEXT

        /// <summary>
        /// Adds locations.code with default '00', assigns fixed codes to specific location gids,
        /// then inserts or replaces one extra location row with code '44' and owner 'V'. Rows not
        /// matched by any gid keep '00'.
        /// </summary>
        static string strSqlLocationCode
        {
            get
            {
                return "alter table locations add column code text default '00';" +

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


            "replace INTO locations (gid, name, cynotor_name, visible, code, owner) VALUES ('baccebc2-b67d-46f6-bdc4-79e56ea38a36', 'Portland, WA', 'Vancouver, WA', 'N', '44', 'V');" +

                      ";";
            }
        }

        //26.4 loosepart map table for bulk uploaded users
        static string createMapLooseParts
        {
            get
            {
                // This is a plain CREATE TABLE without IF NOT EXISTS, so it relies on the
                // map_loose_parts check in alterComponentTables to avoid failing on a table that
                // already exists.
                return "CREATE TABLE 'map_loose_parts' ( 'gid' TEXT default '',\r\n" +
    "    \t            'desc' TEXT  default '','part_number' TEXT default '',\r\n" +
    "            \tprice\tdouble DEFAULT 0.0,\r\n" +
    "            \tcost\tdouble DEFAULT 0.0,\r\n" +
    "                'owner' TEXT DEFAULT 'V',\r\n" +
    "                PRIMARY KEY('gid') );";
            }
        }

        //22.5 19.1 make a connection from hangerparts back to a loosepart
        static string loosePartsTable
        {
            get
            {
                // IF NOT EXISTS is here, but in this file the text only runs right after the drop
                // of LooseParts; gid is declared both UNIQUE and as the primary key.
                return " CREATE TABLE  IF NOT EXISTS   'LooseParts' (\n"
                + "'gid' TEXT DEFAULT '' UNIQUE,\n\n"


                + "'qty' INTEGER DEFAULT 1,\n"
                + "'length' double DEFAULT 0.0,\n"
                + "'description' TEXT DEFAULT '',\n"
                + "'part_number' TEXT DEFAULT '',\n"
                + "'component_part_gid' TEXT DEFAULT '',\n"   //X17  0.2
                + "'line_name' TEXT DEFAULT '',\n"
                + "'element_id' LONG DEFAULT 0,\n"
                + "'kit_gid' TEXT DEFAULT '',\n"
                + "'notes' TEXT DEFAULT '',\n"
                + "'origin' TEXT DEFAULT '',\n"
                + "'gid_piece' TEXT DEFAULT '',\n"
                + "'d_code' TEXT DEFAULT '',\n"
                + "'l_code' TEXT DEFAULT '',\n"
                + "'owner' TEXT DEFAULT '',\n"
                + "PRIMARY KEY(gid) );";
            }
        }

        //26.1
        //26.3 add kit_gid
        static string components_parts_kits
        {
            get
            {
                // kit_gid references components(gid) with cascade on delete, and
                // component_part_gid defaults to null rather than ''.
                return "CREATE TABLE  "
                    + "IF NOT EXISTS  "
                    + "'components_parts_kits' ('gid' TEXT DEFAULT '' UNIQUE,'kit_gid' TEXT DEFAULT '','qty' INTEGER DEFAULT 1,'length' double DEFAULT 0.0,'desc' TEXT DEFAULT '','part_number' TEXT DEFAULT '','component_part_gid' TEXT DEFAULT null,'source' TEXT DEFAULT '','d_code' TEXT DEFAULT '','l_code' TEXT DEFAULT '','owner' TEXT DEFAULT '' , "
                     + "FOREIGN KEY(kit_gid) REFERENCES components(gid) on delete CASCADE,"
                    + "PRIMARY KEY(gid) );";
            }
        }
        #endregion
    }
}
