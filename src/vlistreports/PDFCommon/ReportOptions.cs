/*
 * Keeps, for each report type, an ordered list of report sheets with per-sheet flags (included,
 * order, copies, welded, threaded, hangers) in three places: a SQLite report_options table, two
 * shared static lists, and JSON files under the config folder. Table rows with is_default 1 are
 * the defaults and rows with 0 are the user's selection; report_defaults and report_selection hold
 * them in memory. initialize_report_options reconciles the table, the defaults file and the user
 * file for one type. The load methods fill a static list from the table, the save methods replace
 * one type's rows from a list inside a transaction, and the JSON methods move lists between files
 * and the table. Because the lists are shared, a save must follow the load or import that filled
 * the list it writes; sheets_in_order then returns the included user sheets in print order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;
using System.IO;
using Newtonsoft.Json;
using vListReports.reports.common;
using static vListReports.optimizer.projOptimizer;
using vListReports.reports;

namespace PDFCommon
{
    public static class ReportOptions
    {
        /// <summary>
        /// Folder for the JSON files; it ends in a backslash so a file name can be appended
        /// directly. For report type 3 the code builds json_path + "ReportDefaults_3.json" and
        /// json_path + "ReportUserSettings_3.json". The value is computed once, when the class is
        /// first used.
        /// </summary>
        public static string json_path = configNameSpace.configCommon.vikingProgramData + "config\\";
        
        /// <summary>
        /// One sheet of one report type, as held in the static lists and as written to and read
        /// from JSON. Most properties map to a report_options column of the same name; report_type
        /// is stored as report_id and report_sheet_type as sheet_type_id. Only six properties
        /// (is_included, sheet_order, num_copies, in_welded, in_threaded, in_hangers) raise
        /// PropertyChanged, and only on a real change, so a bound view sees edits to those and not
        /// to the others. Newtonsoft serializes the public properties, and writes the enums as
        /// numbers by default.
        /// </summary>
        public class Report_Setting : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Copied into the table's sheet_gid column as text and parsed back with Guid.Parse. It
            /// is the key add_additional_reports searches on.
            /// </summary>
            public Guid sheet_gid { get; set; }
            /// <summary>
            /// Filled from the report_id column by both loaders, and written back as
            /// (int)report_type by both save methods. It also selects which list items a save or
            /// sheets_in_order uses.
            /// </summary>
            public eReportType report_type { get; set; }
            public eReportSheetType report_sheet_type { get; set; }
            public string report_name { get; set; }
            /// <summary>
            /// The loaders fill report_type from the report_id column and never set this property,
            /// so it stays 0 unless a JSON file supplies it. It is copied in the fallback inside
            /// load_user_options but never written to the table.
            /// </summary>
            public int report_id { get; set; }
            /// <summary>
            /// Not part of either insert's column list, so saved rows take the table default of 0.
            /// The loaders leave it at 0 as well.
            /// </summary>
            public int sheet_id { get; set; }
            public string sheet_name { get; set; }
            public string sheet_title { get; set; }
            /// <summary>
            /// Both loaders select only rows whose is_enabled is 1, so a sheet saved with any other
            /// value never comes back into the lists. It drops out of the next exported file as
            /// well.
            /// </summary>
            public int is_enabled { get; set; } = 1;

            /// <summary>
            /// A value of 1 means the sheet is printed. sheets_in_order keeps only items equal to
            /// 1, and save_user_options refuses to commit unless at least one written item has 1.
            /// </summary>
            private int _is_included = 1;
            public int is_included 
            { 
                get => _is_included;
                set
                {
                    // Assigning the current value raises no event, so a loader setting every
                    // property on a fresh object only notifies for values that differ from the
                    // initializer's 1.
                    if (_is_included != value)
                    {
                        _is_included = value;
                        OnPropertyChanged(nameof(is_included));
                    }
                }
            }
            
            /// <summary>
            /// Print position within one report type. sheets_in_order sorts ascending on it and
            /// both loaders' queries order by it. Equal values occur in the built-in rows, for
            /// example three stock list sheets share 7.
            /// </summary>
            private int _sheet_order = 1;
            public int sheet_order 
            { 
                get => _sheet_order;
                set
                {
                    if (_sheet_order != value)
                    {
                        _sheet_order = value;
                        OnPropertyChanged(nameof(sheet_order));
                    }
                }
            }
            
            /// <summary>
            /// Copy count per sheet. This code stores, reloads and exports it but does not act on
            /// it.
            /// </summary>
            private int _num_copies = 1;
            public int num_copies 
            { 
                get => _num_copies;
                set
                {
                    if (_num_copies != value)
                    {
                        _num_copies = value;
                        OnPropertyChanged(nameof(num_copies));
                    }
                }
            }
            
            /// <summary>
            /// Plain property with no change event. In the built-in rows it is one value per type:
            /// 1 for master sheets, 2 for shop and loose-only, 3 for stock list and 4 for field.
            /// </summary>
            public int report_order { get; set; } = 1;
            
            /// <summary>
            /// The three in_* flags are 0 or 1 in the built-in rows. For example, the shop Welded
            /// Material Checklist row has 1, 0, 0 for welded, threaded and hangers, and the
            /// Threaded Material Checklist row has 0, 1, 0.
            /// </summary>
            private int _in_welded = 1;
            public int in_welded 
            { 
                get => _in_welded;
                set
                {
                    if (_in_welded != value)
                    {
                        _in_welded = value;
                        OnPropertyChanged(nameof(in_welded));
                    }
                }
            }
            
            private int _in_threaded = 1;
            public int in_threaded 
            { 
                get => _in_threaded;
                set
                {
                    if (_in_threaded != value)
                    {
                        _in_threaded = value;
                        OnPropertyChanged(nameof(in_threaded));
                    }
                }
            }
            
            /// <summary>
            /// Set to 1 on the hanger-related built-in rows, such as Hanger Rod Cut List, and to 0
            /// on the weld-only and thread-only rows.
            /// </summary>
            private int _in_hangers = 1;
            public int in_hangers 
            { 
                get => _in_hangers;
                set
                {
                    if (_in_hangers != value)
                    {
                        _in_hangers = value;
                        OnPropertyChanged(nameof(in_hangers));
                    }
                }
            }
            
            /// <summary>
            /// 1 marks the defaults set and 0 the user's selection. The JSON import and export
            /// methods force it to match the list they handle, while the two save methods write a
            /// literal 1 or 0 in SQL instead of this value.
            /// </summary>
            public int is_default { get; set; } = 1;
            
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            
            /// <summary>
            /// The null-conditional call makes raising the event with no subscribers a no-op.
            /// </summary>
            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Sheet kinds, numbered by group: 11 to 16 master, 21 to 29 stock list, 31 to 53 shop, 41
        /// to 50 field, and 51 and 52 loose-only. The shop, field and loose-only ranges overlap, so
        /// one number can carry two names; 41 is both Material_Checklist_Hangers_Shop and
        /// CoverSheet_Field. A value cast from sheet_type_id therefore does not tell on its own
        /// which group it came from; the row's report_id does.
        /// </summary>
        public enum eReportSheetType
        {
            CoverSheet_Master = 11,
            BundleLog_Master = 12,
            Coupons_Master = 13,
            HangerProduction_Master = 14,
            LoadSheet_Master = 15,
            WeldQuality_Master = 16,
            
            CoverSheet_StockList = 21,
            Fabricatedhangers_StockList = 22,
            ListingErrors_StockList = 23,
            PipeUsage_StockList = 24,
            RawMaterials_StockList = 25,
            ThreadedPipeLines_StockList = 26,
            WeldedPipeLines_StockList = 27,
            MaterialList_Loose_StockList = 28,
            ISPDrop_StockList = 29,
            
            CoverSheet_Shop = 31,
            AtrCuts_Shop = 32,
            AtrSummary_Shop = 33,
            FabricatedHangers_Shop = 34,
            FabricationReport_Shop = 35,
            ISPDrop_Shop = 36,
            ListingErrors_Shop = 37,
            MaterialChecklist_Welded_Shop = 38,
            MaterialChecklist_Threaded_Shop = 39,
            MaterialChecklist_Nipples_Shop = 40,
            Material_Checklist_Hangers_Shop = 41,
            MaterialChecklist_InstaSeal_Shop = 42,
            MaterialList_Loose_Shop = 43,
            NippleMakeOnStockList_Shop = 44,
            NonWeldedPipes_Shop = 45,
            PipeSketchSummary2_Shop = 46,
            PipeSummary_Welded_Shop = 47,
            PipeSummary_Threaded_Shop = 48,
            RawMaterials_Shop = 49,
            ThreadedMakeOnStockList_Shop = 50,
            WeldByDiameter_Shop = 51,
            WeldPipeLines_Shop = 52,
            NippleMakeOnStockListById_Shop = 53,
            
            CoverSheet_Field = 41,
            FabricatedHangers_Field = 42,
            HangerMaterialList_Loose_Field = 43,
            HangerMaterialList_Fab_Field = 44,
            ISPDrop_Field = 45,
            ListingErrors_Field = 46,
            WeldedPipeLines_Field = 47,
            ThreadedMakeOnStockList_Field = 48,
            NonWeldedPipes_Field = 49,
            RawMaterials_Field = 50,
            
            CoverSheet_LooseOnly = 51,
            Loose_LooseOnly = 52
        }

        /// <summary>
        /// Report types. The number is stored in the report_id column and embedded in the JSON file
        /// names.
        /// </summary>
        public enum eReportType
        {
            MasterSheets = 1,
            StockList = 2,
            ShopReport = 3,
            Field = 4,
            LooseOnly = 5,
            // the names the report manager uses for them
            MASTER_SHEET = MasterSheets, MasterStockList = MasterSheets, STOCKLIST = StockList, stock_list = StockList,
            SHOP = ShopReport, shop_report = ShopReport, ShopDrawing = ShopReport, FIELD = Field, LOOSE_ONLY = LooseOnly,
        }

        /// <summary>
        /// Shared list of default sheets. It is replaced whole by load_default_options and
        /// load_default_options_json, and read by save_default_options. It is null until one of
        /// those runs.
        /// </summary>
        public static List<Report_Setting> report_defaults;
        /// <summary>
        /// Shared list of the user's sheets. It is replaced by load_user_options and by the two
        /// user JSON importers, and read by save_user_options and sheets_in_order. Editing its
        /// items and then saving changes what is written.
        /// </summary>
        public static List<Report_Setting>  report_selection;
        
        /// <summary>
        /// Alternate start-up path that returns 1 on success and -1 on failure. With no table it
        /// creates one and seeds every built-in row; only if that seeding fails does it run the
        /// JSON step below. With a table present it loads the user options and fails when none are
        /// found. Given the fallback in load_user_options, that failure means neither user nor
        /// default rows exist for the type.
        /// </summary>
        public static int initialize_report_options_bak(eReportType report_type)
        {
            bool                        load_defaults = false;
            
            try
            {
                // A failed existence check also reports false, so this branch also runs when the
                // query throws; create_table uses IF NOT EXISTS, so running it over an existing
                // table changes nothing.
                if (!table_exists())
                {
                    opt_log("report_options table does not exist - creating table", "INFO");
                    if (create_table() < 0)
                    {
                        opt_log("Failed to create report_options table", "ERR");
                        return -1;
                    }
                    
                    // load_all_default_records returns 0 on success, unlike the other helpers
                    // here, which return 1 or a count.
                    if(load_all_default_records() == 0)
                    {
                        opt_log("Creating defaults for the first time.", "INFO");
                    }
                    else
                    {
                        opt_log("Failed to load default records into report_options table", "ERR");
                        // Seeding failed, so load_defaults sends control to the JSON step for this
                        // type.
                        load_defaults = true;
                    }
                }
                else
                {
                    opt_log("report_options table already exists", "INFO");
                    // Only this call touches the lists in this branch; report_selection ends up
                    // holding the user rows, or default copies when there are none.
                    if (load_user_options(report_type) <= 0)
                    {
                        opt_log("Failed to load user options from report_options table", "ERR");
                        return -1;
                    }
                }

                if (load_defaults)
                {
                    // Only this type's defaults file is considered here, for example
                    // ReportDefaults_4.json for Field.
                    string jsonPath = json_path + "ReportDefaults_" + ((int)report_type) + ".json";
                    
                    if (System.IO.File.Exists(jsonPath))
                    {
                        opt_log("Loading default report options from: " + jsonPath, "INFO");
                        // The import saves the rows for the type named in the file's first entry
                        // and returns that count, so 0 means an empty file or nothing written.
                        int jsonLoaded = load_default_options_json(jsonPath);
                        if (jsonLoaded > 0)
                        {
                            opt_log("Successfully loaded " + jsonLoaded.ToString() + " default settings from JSON", "INFO");
                        }
                        else
                        {
                            opt_log("No defaults were imported from JSON", "WARN");
                        }
                    }
                    else
                    {
                        opt_log("ReportDefaults.json not found at: " + jsonPath, "WARN");
                        
                        // Seeds all types again. On success each call below reloads one type's
                        // defaults into report_defaults and writes its file, so report_defaults
                        // ends up holding the LooseOnly rows.
                        if (load_all_default_records() == 0)
                        {
                            save_default_options_json(eReportType.ShopReport,null);
                            save_default_options_json(eReportType.Field,null);
                            save_default_options_json(eReportType.MasterSheets,null);
                            save_default_options_json(eReportType.StockList,null);
                            save_default_options_json(eReportType.LooseOnly,null);
                            opt_log("Loaded static default records into report_options table and generated new files.", "INFO");
                        }
                        else
                        {
                            opt_log("Failed to load default records into report_options table", "ERR");
                            return -1;
                        }
                    }
                }
                
                // Reached when the table existed and user options loaded, or after seeding or
                // importing succeeded.
                return 1;
            }
            catch (Exception err)
            {
                opt_log("Error initializing report_options - " + err.ToString(), "ERR");
                return -1;
            }
        }
       
       /// <summary>
       /// Reconciles one report type's table rows with its defaults and user JSON files, defaults
       /// first and then the user file. It returns 1 when nothing throws and -1 otherwise. The
       /// helpers' own return codes are not inspected here; each helper logs its failures, so a
       /// return of 1 only means no exception escaped.
       /// </summary>
       public static int initialize_report_options(eReportType report_type)
       {
           int                         ret_val = 0;
            bool                        user_options_exist = false;
            bool                        default_options_exist = false;
            string                      default_file;
            string                      user_file;
            bool                        default_file_exists = false;
            bool                        user_file_exists = false;

            try
            {
                //Check if the reports options table exists
                var table_exsts = table_exists();
                
                //Check if default options exist for the report type
                default_options_exist = options_exist(report_type, true);
                
                //Check if user options exist for the report type
                user_options_exist = options_exist(report_type, false);
                
                //Path of the default options json
                default_file = json_path + "ReportDefaults_" + ((int)report_type) + ".json";
                
                //Path of the user selections json
                user_file = json_path + "ReportUserSettings_" + ((int)report_type) + ".json";
                
                // When the table is absent, both flags above are already false: options_exist
                // throws on the absent table, logs an error and returns false.
                default_file_exists = File.Exists(default_file);
                user_file_exists = File.Exists(user_file);
                
                // New database: the table is created, then filled either from the built-in rows
                // for all types or from this type's defaults file alone.
                if (!table_exsts)
                {
                    if (!default_file_exists)
                    {
                        create_table();                        
                        // Inserts the built-in rows of all five types with their fixed ids between
                        // 1 and 53, not just those of report_type.
                        load_all_default_records();
                        save_default_options_json(report_type, null); //Create the default json file.
                    }
                    else
                    {
                        create_table();
                        // Only the types named in the file get rows here. Another type gets its
                        // rows later, when it is initialized with the table present, through its
                        // own file or the per-type built-in rows.
                        load_default_options_json(default_file);
                    }

                    // load_user_options_json already writes report_selection to the table;
                    // save_user_options then deletes and writes the same list for report_type once
                    // more.
                    if (user_file_exists)
                    {
                        load_user_options_json(user_file);
                        save_user_options(report_type);
                    }
                }
                else
                {
             
                    // Existing table: four cases, depending on whether this type has default rows
                    // and whether a defaults file exists. With rows but no file, the file is
                    // written from the table. With a file, whatever the rows, the file is
                    // imported, so an edited file overrides the table.
                    if (!default_options_exist && !default_file_exists)
                    {
                        //If no default options exist and no json file exists, load the static defaults
                        load_all_default_records(report_type);
                        // This reads back the rows just seeded through load_default_options, so
                        // report_defaults holds them afterwards.
                        save_default_options_json(report_type, null); //Create the default json file.
                    }
                    else if (default_options_exist == true && default_file_exists == false)
                    {
                        // Writing the file reloads report_defaults from the table as a side
                        // effect.
                        save_default_options_json(report_type, null); //Create the default json file.
                    }
                    else if (default_options_exist == false & default_file_exists)
                    {
                        // report_defaults takes the file's contents, and save_default_options
                        // writes them for the type of the file's first entry.
                        load_default_options_json(default_file);
                        // Rewrites the file from the table just filled. Only enabled rows of
                        // report_type are read back, so entries of other types and disabled sheets
                        // are dropped from the file.
                        save_default_options_json(report_type, null);
                    }
                    else
                    {
                        // The import has already saved for the first entry's type. The next call
                        // deletes this type's default rows and writes report_defaults again for
                        // report_type.
                        load_default_options_json(default_file);
                        save_default_options(report_type); //Ensure the database has the latest defaults from json.
                    }

                    
                    // When a user file exists it overrides the table's user rows on every
                    // initialization; without one, the stored user rows are kept.
                    if(user_file_exists)
                    {
                        load_user_options_json(user_file);
                        save_user_options(report_type);
                    }
                    
                }
                ret_val = 1;
            }
            catch (Exception err)
            {
                opt_log("Error initializing report_options - " + err.ToString(), "ERR");
                ret_val = -1;
            }

            return ret_val;
        }
        
        /// <summary>
        /// Looks the table up by name in sqlite_master; any returned row means it exists. A failed
        /// query is logged and reported as false, and both initializers then run the create path.
        /// </summary>
        private static bool table_exists()
        {
            try
            {
                    
                // Every query in this class runs on the first entry of
                // table.vListComponentSqlConnections, which must be open before any of these
                // methods is called.
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name='report_options';", table.vListComponentSqlConnections[0]))
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    return reader.HasRows;
                }
            }
            catch (Exception err)
            {
                opt_log("Error checking if report_options table exists - " + err.ToString(), "ERR");
                return false;
            }
        }
        
        /// <summary>
        /// True when this report type has at least one row with the requested is_default (1 for
        /// defaults, 0 for user), enabled or not. Errors, including an absent table, are logged and
        /// give false.
        /// </summary>
        private static bool options_exist(eReportType report_type, bool is_default)
        {
            try
            {
                
                using (SQLiteCommand cmd = new
                    SQLiteCommand("SELECT * FROM report_options WHERE report_id = @report_id AND is_default = @is_default;", table.vListComponentSqlConnections[0]))
                {
                    cmd.Parameters.AddWithValue("@report_id", (int)report_type);
                    // The bool is turned into the 0 or 1 stored in is_default.
                    cmd.Parameters.AddWithValue("@is_default", is_default ? 1 : 0);
                    
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        return reader.HasRows;
                    }
                }
            }
            catch (Exception err)
            {
                opt_log("Options do not exist for report_type " + report_type.ToString() + " - " + err.ToString(), "ERR");
                return false;
            }
        }
        
        /// <summary>
        /// Creates report_options and an index on (report_id, is_default, is_enabled), the columns
        /// the loaders filter on. IF NOT EXISTS makes a repeat call a no-op. Returns 1 on success
        /// and -1 on error.
        /// </summary>
        private static int create_table()
        {
            try
            {
                // The built-in positional INSERT ... VALUES rows rely on this column order: id,
                // sheet_gid, report_id, report_name, sheet_type_id, sheet_id, sheet_name,
                // sheet_title, is_enabled, is_included, sheet_order, num_copies, report_order,
                // in_welded, in_threaded, in_hangers, is_default, created_at, updated_at. Adding
                // or moving a column shifts the values of every built-in row. With AUTOINCREMENT,
                // an id is never reused, and an insert that omits id gets one above the highest
                // used so far.
                using (SQLiteCommand cmd = new SQLiteCommand(@"
                    CREATE TABLE IF NOT EXISTS report_options (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        sheet_gid TEXT NOT NULL,
                        report_id INTEGER NOT NULL,
                        report_name TEXT,
                        sheet_type_id INTEGER,
                        sheet_id INTEGER DEFAULT 0,
                        sheet_name TEXT,
                        sheet_title TEXT,
                        is_enabled INTEGER DEFAULT 1,
                        is_included INTEGER DEFAULT 1,
                        sheet_order INTEGER DEFAULT 0,
                        num_copies INTEGER DEFAULT 1,
                        report_order INTEGER DEFAULT 0,
                        in_welded INTEGER DEFAULT 0,
                        in_threaded INTEGER DEFAULT 0,
                        in_hangers INTEGER DEFAULT 0,
                        is_default INTEGER DEFAULT 1,
                        created_at TEXT DEFAULT (datetime('now')),
                        updated_at TEXT DEFAULT (datetime('now'))
                    );", table.vListComponentSqlConnections[0]))
                {
                    cmd.ExecuteNonQuery();
                }

                // Index over the three columns the load queries filter on.
                using (SQLiteCommand cmd = new SQLiteCommand(@"CREATE INDEX IF NOT EXISTS idx_report_options_lookup ON report_options(report_id, is_default, is_enabled);",table.vListComponentSqlConnections[0]))
                {
                    cmd.ExecuteNonQuery();
                }

                opt_log("report_options table created successfully", "INFO");
                return 1;
            }
            catch (Exception err)
            {
                opt_log("Error creating report_options table - " + err.ToString(), "ERR");
                return -1;
            }
        }
        
        /// <summary>
        /// Ensures the shop sheet with fixed id 53 exists: it looks the sheet up by its sheet_gid
        /// and inserts the full 19-value row when no row has it. It returns 0 whether or not it
        /// inserted, and -1 when a query throws, for example when id 53 is already held by a row
        /// with a different gid.
        /// </summary>
        public static int add_additional_reports()
        {
            string sel_query;
            string ins_query;
            
            // The lookup uses sheet_gid alone, so a row with that gid under any report_id or
            // is_default value counts as present, including a user row copied from the defaults.
            sel_query = "SELECT * FROM report_options WHERE sheet_gid = '7111fb8d-ba0a-4c8d-b260-56b4c61a1819'; ";
            
            // In create_table column order these values give report_id 3, sheet_type_id 53,
            // is_enabled 1, is_included 1, sheet_order 14, num_copies 1, report_order 2, in_welded
            // 0, in_threaded 1, in_hangers 0 and is_default 1.
            ins_query = "INSERT INTO 'report_options'  VALUES ('53','7111fb8d-ba0a-4c8d-b260-56b4c61a1819','3','Shop','53','0','NippleMakeOnStockListById','Nipple Make-On Stock List By Id','1','1','14','1','2','0','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";

            
        
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(sel_query,table.vListComponentSqlConnections[0]))
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        return 0; //No need to add, the record already exists
                    }
                }

                using (SQLiteCommand cmd = new SQLiteCommand(ins_query, table.vListComponentSqlConnections[0]))
                {
                    cmd.ExecuteNonQuery();
                }
                
                return 0;
            }
            catch (Exception err)
            {
                opt_log("Counting Report Options Default Records - " + err.ToString(), "ERR");
                return -1;
            }
        }
        
        /// <summary>
        /// Rebuilds the built-in default rows for one type as a single SQL batch wrapped in BEGIN
        /// TRANSACTION and COMMIT and run by one ExecuteNonQuery. It first deletes this type's
        /// default rows; for every type except MasterSheets it also deletes the type's whole fixed
        /// id range, user rows included, before inserting rows with explicit ids. Returns 0 on
        /// success and -1 on error.
        /// </summary>
        public static int load_all_default_records(eReportType report_type)
        {
            string                      insert_query = "BEGIN TRANSACTION; ";

            // The type number is concatenated in as an integer; Field, for example, gives
            // report_id = 4.
            insert_query += "delete from report_options where is_default = 1 and report_id = " + ((int)report_type) + "; ";

            if (report_type == eReportType.StockList)
            {
                // Ids 1 to 9 hold the stock list rows. Deleting them first, whatever their
                // is_default, keeps the explicit ids below from clashing with existing keys.
                insert_query +=  "delete from report_options where id < 10; ";
                // Rows 7, 8 and 9 all have sheet_order 7, and rows 7 and 8 carry the same
                // sheet_gid.
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('1','e7da54ed-4ed6-4159-a5bb-78e13f5d50a3','2','StockList','21','0','Cover Sheet','Cover Sheet','1','1','1','1','3','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('2','c3bf0413-4746-4d4d-bbc3-bb81357a31b1','2','StockList','23','0','ListingErrors','Listing Errors','1','1','2','1','3','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('3','becec6ee-3322-48e4-bcda-f7aca53137dd','2','StockList','25','0','RawMaterialsStockList','Fab Materials','1','1','3','1','3','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('4','123c0bbe-e645-4026-b022-8cb7536a9938','2','StockList','24','0','PipeUsage','Pipe Utilization','1','1','4','1','3','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('5','bf3c703a-5cde-4ae8-97da-a9d7d7be0757','2','StockList','27','0','WeldedPipeLines','Welded Lines','1','1','5','1','3','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('6','51aec51c-30e3-4e43-926a-e8f9becadc82','2','StockList','26','0','ThreadedPipeLines','Threaded Line','1','1','6','1','3','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('7','14228457-b7cf-4c41-ac4f-49d02966819b','2','StockList','22','0','FabricatedHangers','Fabricated Hangers','1','1','7','1','3','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('8','14228457-b7cf-4c41-ac4f-49d02966819b','2','StockList','28','0','LooseMaterials','Loose Materials','1','1','7','1','3','1','1','1','1','2/12/2026 10:35','2/16/2026 10:35'); ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('9','8ac21a5e-6785-4374-a246-cfd0bbebe0b5','2','StockList','29','0','ISPDropList','ISP Drop List','1','1','7','1','3','1','1','1','1','4/03/2026 01:00','4/03/2026 01:00'); ";
            }
            
            if (report_type == eReportType.Field)
            {
                // Field uses ids 10 to 19, and their sheet_order runs 1 to 10 in the same order as
                // the ids.
                insert_query +=  "delete from report_options where id >= 10 and id <=19; ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('10','a699345e-242d-43d8-9f5e-4144d40fba81','4','Field','41','0','Cover Sheet',' Cover Sheet','1','1','1','1','4','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('11','b1bc756d-d4f3-4ed5-9f1c-2de619feb450','4','Field','46','0','ListingErrors','Listing Errors','1','1','2','1','4','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('12','ff8b6a19-06a0-4b79-949a-1b53abd062c6','4','Field','50','0','RawMaterials','Fab Materials','1','1','3','1','4','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
                // Traced through the column order: report_id 4, sheet_type_id 47, sheet_order 4,
                // num_copies 1, report_order 4, in_welded 1, in_threaded 0, in_hangers 0.
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('13','262ef174-6a11-4af3-90bd-f50a56ceeb52','4','Field','47','0','WeldedPipeLines','Weld Report','1','1','4','1','4','1','0','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('14','b192abd4-d9c2-4318-9c47-e55985487b56','4','Field','49','0','NonWeldedPipes','Non Weld Report','1','1','5','1','4','1','0','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('15','a24004e1-7e04-45b2-bbdd-567afe6c941a','4','Field','48','0','ThreadedMakeOnStockList','Threaded Make-On Stock List','1','1','6','1','4','0','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('16','e520aad6-5853-4181-8729-109761a64e14','4','Field','44','0','HangerMaterialLists','Hanger Fabrication Material','1','1','7','1','4','0','0','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('17','9779db58-66cf-480f-8795-9610e0ac7c03','4','Field','42','0','FabricatedHangers','Fabricated Hangers','1','1','8','1','4','0','0','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('18','ce72859d-b533-4adf-bc55-daae8d0769c3','4','Field','43','0','HangerMaterialLists','Hanger Loose Material','1','1','9','1','4','0','0','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('19','039fc609-5563-49af-a97f-db94d84e3a73','4','Field','45','0','ISPDrop','ISP Drop Lines','1','1','10','1','4','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            }
            
            if (report_type == eReportType.MasterSheets)
            {
                // Master sheets take ids 20 to 25. No delete by id range precedes them, so only
                // the is_default delete above clears earlier rows of this type.
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('20','8dd1d65d-28bd-4ad7-852f-6568521637f9','1','Master Sheets','11','0','Cover Sheet',' Cover Sheet','1','1','1','1','1','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('21','18346348-54b2-49ad-97d9-e4a12fc94d32','1','Master Sheets','15','0','LoadSheet','Load Sheet','1','1','2','1','1','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('22','876efebe-94f4-4ebc-8bf3-d6cf2eecb679','1','Master Sheets','13','0','Coupons','Coupon Certification','1','1','3','1','1','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('23','58b0e7a3-2fa1-4260-aa40-53a1329ebf9c','1','Master Sheets','16','0','WeldQuality','Welder Job Quality','1','1','4','1','1','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('24','c01b93d5-fb5e-4c65-a12a-6de2a5fa44f7','1','Master Sheets','14','0','HangerProd','Hanger Production Sheet','1','1','5','1','1','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('25','10235bab-664d-4291-90f2-05d02af5b035','1','Master Sheets','12','0','Bundle Log','Bundle Log','1','1','6','1','1','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            }
            
            if (report_type == eReportType.ShopReport)
            {
                // Shop uses ids 26 to 47 plus 53. Id 53 lies outside this range and is cleared
                // only by the is_default delete; it shares sheet_order 14 with id 39.
                insert_query +=  "delete from report_options where id >= 26 and id <=47; ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('26','a29fe764-c8ba-4db9-a0be-c8b00643fdfc','3','Shop','31','0','Cover Sheet','Cover Sheet','1','1','1','1','2','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('27','b46d5dc4-0eda-4765-8a75-829025692c56','3','Shop','37','0','ListingErrors','Listing Errors','1','1','2','1','2','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('28','1a3f9ca4-aac1-47b2-a0c1-d83f591b90ba','3','Shop','49','0','RawMaterials','Fab Materials','1','1','3','1','2','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('29','f233be93-f9e5-4b19-b765-18cf8853359e','3','Shop','38','0','MaterialChecklist','Welded Material Checklist','1','1','4','1','2','1','0','0','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('30','0a4a3af7-6363-4265-9866-eb31aa4fca35','3','Shop','52','0','WeldPipeLines','Weld Report','1','1','5','1','2','1','0','0','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('31','2addce33-f4bb-4da8-82d4-f67467f94967','3','Shop','45','0','NonWeldedPipes','Non Weld Report','1','1','6','1','2','1','0','0','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('32','031ec574-398a-49cc-87d6-907af8204d97','3','Shop','51','0','WeldByDiameter','Weld By Diameter','1','1','7','1','2','1','0','0','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('33','36b41c3e-a727-446d-8e97-80f902c76dda','3','Shop','47','0','PipeSummary','Welded Pipe Summary','1','1','8','1','2','1','0','0','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('34','78c58b61-ca55-4af6-8d3d-5c0ca964f3d5','3','Shop','46','0','PipeSketchSummary2','Pipe Piece Summary','1','1','9','1','2','1','0','0','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('35','5eba5700-e2a1-4a54-800e-6b30006d1418','3','Shop','39','0','MaterialChecklist','Threaded Material Checklist','1','1','10','1','2','0','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('36','457f1670-1a5d-403b-b99f-29fc9c7f5031','3','Shop','50','0','ThreadedMakeOnStockList','Threaded Make-On Stock List','1','1','11','1','2','0','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('37','3c15ee20-efe7-4a9c-960d-c34dc9d15b47','3','Shop','48','0','PipeSummary','Threaded Pipe Summary','1','1','12','1','2','0','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('38','3e7f65e1-0570-4033-b67b-d059c983733f','3','Shop','40','0','MaterialChecklist','Nipples Material Checklist','1','1','13','1','2','0','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('39','23697f20-2dae-4ebd-b3c7-6acb54796ecc','3','Shop','44','0','NippleMakeOnStockList','Nipple Make-On Stock List','1','1','14','1','2','0','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('53','7111fb8d-ba0a-4c8d-b260-56b4c61a1819','3','Shop','53','0','NippleMakeOnStockListById','Nipple Make-On Stock List By Id','1','1','14','1','2','0','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('40','6d0009ae-1f16-43e3-82cd-44326b09665e','3','Shop','41','0','MaterialChecklist','Hanger Material Checklist','1','1','15','1','2','0','0','1','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('41','a6c0e42f-636a-4037-8c41-a0bba3234765','3','Shop','34','0','FabricatedHangers','Fabricated Hangers','1','1','16','1','2','0','0','1','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('42','d5a83dc6-81a2-446f-93e1-ab3948d29eef','3','Shop','32','0','AtrCuts','Hanger Rod Cut List','1','1','17','1','2','0','0','1','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('43','58bb7e18-ba69-4d11-a072-9faf864d0f1b','3','Shop','33','0','AtrSummary','Hanger Rod Cut Optimized Summary','1','1','18','1','2','0','0','1','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('44','e2564e00-ae31-48aa-9ffc-87aaabd09d92','3','Shop','42','0','MaterialChecklist','InstaSeal Material Checklist','1','1','19','1','2','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('45','665c167e-d36f-4ab9-8d66-0ee1936a53bc','3','Shop','36','0','ISPDrop','ISP Drop Lines','1','1','20','1','2','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('46','c6e32d53-2928-4ae9-ada9-1a6a16e3b43b','3','Shop','43','0','MaterialList','Loose Material','1','1','21','1','2','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); INSERT INTO 'report_options'  VALUES ('47','d4119e12-4707-4d05-95da-6766a8e0aaa8','3','Shop','35','0','FabricationReport','Optimization Report','1','1','22','1','2','1','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            }
            
            if (report_type == eReportType.LooseOnly)
            {
                // Loose-only uses ids 51 and 52, and both rows have sheet_order 1.
                insert_query +=  "delete from report_options where id >= 51 and id <=52; ";
                insert_query +=  "INSERT INTO 'report_options'  VALUES ('51','5b7f496d-48b1-45fc-991f-93dbd3d6f5d5','5','LooseOnly','51','0','Cover Sheet','Cover Sheet','1','1','1','1','2','1','1','1','1','7/30/2026 10:16','7/30/2026 10:16'); INSERT INTO 'report_options'  VALUES ('52','b32f6943-42d8-4600-8aaf-ab1e68069b5d','5','LooseOnly','52','0','LooseOnly','Loose Only','1','1','1','1','2','1','1','1','1','7/30/2026 10:16','7/30/2026 10:16'); ";
            }
            
            // If any statement before this throws, the batch stops and the exception is logged by
            // the catch below.
            insert_query +=  "COMMIT; ";

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(insert_query, table.vListComponentSqlConnections[0]))
                {
                    cmd.ExecuteNonQuery();
                }
                
                return 0;
            }
            catch (Exception err)
            {
                opt_log("Counting Report Options Default Records - " + err.ToString(), "ERR");
                return -1;
            }
        }
        
        /// <summary>
        /// Parameterless variant: a single batch that deletes every default row and every row with
        /// id up to 53, then inserts the built-in rows for all five types with their fixed ids.
        /// Both initializers call it right after creating the table. Returns 0 on success and -1 on
        /// error.
        /// </summary>
        public static int load_all_default_records()
        {
            string                      insert_query = "BEGIN TRANSACTION; ";
            
            insert_query += "delete from report_options where is_default = 1; ";
            // This also removes user rows that hold the fixed ids, so none of the explicit ids
            // below can clash with an existing key.
            insert_query += "delete from report_options where id <= 53; ";
            
            // Values follow the create_table column order. This row is report_id 2, sheet_type_id
            // 21, sheet_order 1, report_order 3, with all three in_* flags at 1.
            insert_query += "INSERT INTO 'report_options'  VALUES ('1','e7da54ed-4ed6-4159-a5bb-78e13f5d50a3','2','StockList','21','0','Cover Sheet','Cover Sheet','1','1','1','1','3','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('2','c3bf0413-4746-4d4d-bbc3-bb81357a31b1','2','StockList','23','0','ListingErrors','Listing Errors','1','1','2','1','3','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('3','becec6ee-3322-48e4-bcda-f7aca53137dd','2','StockList','25','0','RawMaterialsStockList','Fab Materials','1','1','3','1','3','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('4','123c0bbe-e645-4026-b022-8cb7536a9938','2','StockList','24','0','PipeUsage','Pipe Utilization','1','1','4','1','3','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('5','bf3c703a-5cde-4ae8-97da-a9d7d7be0757','2','StockList','27','0','WeldedPipeLines','Welded Lines','1','1','5','1','3','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('6','51aec51c-30e3-4e43-926a-e8f9becadc82','2','StockList','26','0','ThreadedPipeLines','Threaded Line','1','1','6','1','3','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('7','14228457-b7cf-4c41-ac4f-49d02966819b','2','StockList','22','0','FabricatedHangers','Fabricated Hangers','1','1','7','1','3','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('8','14228457-b7cf-4c41-ac4f-49d02966819b','2','StockList','28','0','LooseMaterials','Loose Materials','1','1','7','1','3','1','1','1','1','2/12/2026 10:35','2/16/2026 10:35'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('9','8ac21a5e-6785-4374-a246-cfd0bbebe0b5','2','StockList','29','0','ISPDropList','ISP Drop List','1','1','7','1','3','1','1','1','1','4/03/2026 01:00','4/03/2026 01:00'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('10','a699345e-242d-43d8-9f5e-4144d40fba81','4','Field','41','0','Cover Sheet',' Cover Sheet','1','1','1','1','4','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('11','b1bc756d-d4f3-4ed5-9f1c-2de619feb450','4','Field','46','0','ListingErrors','Listing Errors','1','1','2','1','4','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('12','ff8b6a19-06a0-4b79-949a-1b53abd062c6','4','Field','50','0','RawMaterials','Fab Materials','1','1','3','1','4','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('13','262ef174-6a11-4af3-90bd-f50a56ceeb52','4','Field','47','0','WeldedPipeLines','Weld Report','1','1','4','1','4','1','0','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('14','b192abd4-d9c2-4318-9c47-e55985487b56','4','Field','49','0','NonWeldedPipes','Non Weld Report','1','1','5','1','4','1','0','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('15','a24004e1-7e04-45b2-bbdd-567afe6c941a','4','Field','48','0','ThreadedMakeOnStockList','Threaded Make-On Stock List','1','1','6','1','4','0','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('16','e520aad6-5853-4181-8729-109761a64e14','4','Field','44','0','HangerMaterialLists','Hanger Fabrication Material','1','1','7','1','4','0','0','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('17','9779db58-66cf-480f-8795-9610e0ac7c03','4','Field','42','0','FabricatedHangers','Fabricated Hangers','1','1','8','1','4','0','0','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('18','ce72859d-b533-4adf-bc55-daae8d0769c3','4','Field','43','0','HangerMaterialLists','Hanger Loose Material','1','1','9','1','4','0','0','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('19','039fc609-5563-49af-a97f-db94d84e3a73','4','Field','45','0','ISPDrop','ISP Drop Lines','1','1','10','1','4','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            // Master sheet rows, ids 20 to 25, have sheet_order 1 to 6 and report_order 1.
            insert_query += "INSERT INTO 'report_options'  VALUES ('20','8dd1d65d-28bd-4ad7-852f-6568521637f9','1','Master Sheets','11','0','Cover Sheet',' Cover Sheet','1','1','1','1','1','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('21','18346348-54b2-49ad-97d9-e4a12fc94d32','1','Master Sheets','15','0','LoadSheet','Load Sheet','1','1','2','1','1','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('22','876efebe-94f4-4ebc-8bf3-d6cf2eecb679','1','Master Sheets','13','0','Coupons','Coupon Certification','1','1','3','1','1','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('23','58b0e7a3-2fa1-4260-aa40-53a1329ebf9c','1','Master Sheets','16','0','WeldQuality','Welder Job Quality','1','1','4','1','1','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('24','c01b93d5-fb5e-4c65-a12a-6de2a5fa44f7','1','Master Sheets','14','0','HangerProd','Hanger Production Sheet','1','1','5','1','1','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('25','10235bab-664d-4291-90f2-05d02af5b035','1','Master Sheets','12','0','Bundle Log','Bundle Log','1','1','6','1','1','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            // Shop rows start here at id 26, with report_order 2 throughout.
            insert_query += "INSERT INTO 'report_options'  VALUES ('26','a29fe764-c8ba-4db9-a0be-c8b00643fdfc','3','Shop','31','0','Cover Sheet','Cover Sheet','1','1','1','1','2','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('27','b46d5dc4-0eda-4765-8a75-829025692c56','3','Shop','37','0','ListingErrors','Listing Errors','1','1','2','1','2','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('28','1a3f9ca4-aac1-47b2-a0c1-d83f591b90ba','3','Shop','49','0','RawMaterials','Fab Materials','1','1','3','1','2','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('29','f233be93-f9e5-4b19-b765-18cf8853359e','3','Shop','38','0','MaterialChecklist','Welded Material Checklist','1','1','4','1','2','1','0','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('30','0a4a3af7-6363-4265-9866-eb31aa4fca35','3','Shop','52','0','WeldPipeLines','Weld Report','1','1','5','1','2','1','0','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('31','2addce33-f4bb-4da8-82d4-f67467f94967','3','Shop','45','0','NonWeldedPipes','Non Weld Report','1','1','6','1','2','1','0','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('32','031ec574-398a-49cc-87d6-907af8204d97','3','Shop','51','0','WeldByDiameter','Weld By Diameter','1','1','7','1','2','1','0','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('33','36b41c3e-a727-446d-8e97-80f902c76dda','3','Shop','47','0','PipeSummary','Welded Pipe Summary','1','1','8','1','2','1','0','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('34','78c58b61-ca55-4af6-8d3d-5c0ca964f3d5','3','Shop','46','0','PipeSketchSummary2','Pipe Piece Summary','1','1','9','1','2','1','0','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('35','5eba5700-e2a1-4a54-800e-6b30006d1418','3','Shop','39','0','MaterialChecklist','Threaded Material Checklist','1','1','10','1','2','0','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('36','457f1670-1a5d-403b-b99f-29fc9c7f5031','3','Shop','50','0','ThreadedMakeOnStockList','Threaded Make-On Stock List','1','1','11','1','2','0','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('37','3c15ee20-efe7-4a9c-960d-c34dc9d15b47','3','Shop','48','0','PipeSummary','Threaded Pipe Summary','1','1','12','1','2','0','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('38','3e7f65e1-0570-4033-b67b-d059c983733f','3','Shop','40','0','MaterialChecklist','Nipples Material Checklist','1','1','13','1','2','0','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('39','23697f20-2dae-4ebd-b3c7-6acb54796ecc','3','Shop','44','0','NippleMakeOnStockList','Nipple Make-On Stock List','1','1','14','1','2','0','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            // Inserted between ids 39 and 40, next to the row whose sheet_order of 14 it shares;
            // insert order does not change the stored ids.
            insert_query += "INSERT INTO 'report_options'  VALUES ('53','7111fb8d-ba0a-4c8d-b260-56b4c61a1819','3','Shop','53','0','NippleMakeOnStockListById','Nipple Make-On Stock List By Id','1','1','14','1','2','0','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('40','6d0009ae-1f16-43e3-82cd-44326b09665e','3','Shop','41','0','MaterialChecklist','Hanger Material Checklist','1','1','15','1','2','0','0','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('41','a6c0e42f-636a-4037-8c41-a0bba3234765','3','Shop','34','0','FabricatedHangers','Fabricated Hangers','1','1','16','1','2','0','0','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('42','d5a83dc6-81a2-446f-93e1-ab3948d29eef','3','Shop','32','0','AtrCuts','Hanger Rod Cut List','1','1','17','1','2','0','0','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('43','58bb7e18-ba69-4d11-a072-9faf864d0f1b','3','Shop','33','0','AtrSummary','Hanger Rod Cut Optimized Summary','1','1','18','1','2','0','0','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('44','e2564e00-ae31-48aa-9ffc-87aaabd09d92','3','Shop','42','0','MaterialChecklist','InstaSeal Material Checklist','1','1','19','1','2','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('45','665c167e-d36f-4ab9-8d66-0ee1936a53bc','3','Shop','36','0','ISPDrop','ISP Drop Lines','1','1','20','1','2','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('46','c6e32d53-2928-4ae9-ada9-1a6a16e3b43b','3','Shop','43','0','MaterialList','Loose Material','1','1','21','1','2','1','1','1','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('47','d4119e12-4707-4d05-95da-6766a8e0aaa8','3','Shop','35','0','FabricationReport','Optimization Report','1','1','22','1','2','1','1','0','1','2/4/2026 10:16','2/4/2026 10:16'); ";
            // The two loose-only rows, ids 51 and 52, both have sheet_order 1.
            insert_query += "INSERT INTO 'report_options'  VALUES ('51','5b7f496d-48b1-45fc-991f-93dbd3d6f5d5','5','LooseOnly','51','0','Cover Sheet','Cover Sheet','1','1','1','1','2','1','1','1','1','7/30/2026 10:16','7/30/2026 10:16'); ";
            insert_query += "INSERT INTO 'report_options'  VALUES ('52','b32f6943-42d8-4600-8aaf-ab1e68069b5d','5','LooseOnly','52','0','LooseOnly','Loose Only','1','1','1','1','2','1','1','1','1','7/30/2026 10:16','7/30/2026 10:16'); ";

            
            insert_query += "COMMIT; ";

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(insert_query, table.vListComponentSqlConnections[0]))
                {
                    cmd.ExecuteNonQuery();
                }
                
                return 0;
            }
            catch (Exception err)
            {
                opt_log("Counting Report Options Default Records - " + err.ToString(), "ERR");
                return -1;
            }
        }
        
        /// <summary>
        /// Replaces report_defaults with this type's enabled default rows, in sheet_order, and
        /// returns how many were read, or -1 on error. The list is replaced before the query runs,
        /// so after an error it is empty rather than holding the previous type.
        /// </summary>
        public static int load_default_options(eReportType report_type)
        {
            int                         ret_val = 0;
            string                      sel_query = "select * from report_options where is_default = 1 and report_id = @report_type and is_enabled = 1 order by sheet_order; ";
            
            report_defaults = new List<Report_Setting>();

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(sel_query, table.vListComponentSqlConnections[0]))
                {
                    // The query is limited to enabled default rows, matching the index built in
                    // create_table.
                    cmd.Parameters.AddWithValue("@report_type", report_type);
                    
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader != null)
                        {
                            // No matching rows leaves the list empty and returns 0.
                            while (reader.Read())
                            {
                                Report_Setting      rp = new Report_Setting();
                                
                                // Guid.Parse throws on a malformed sheet_gid; that ends the whole
                                // load in the catch below and returns -1, leaving report_defaults
                                // partly filled.
                                rp.sheet_gid = Guid.Parse(reader["sheet_gid"].ToString());
                                // report_type is taken from the report_id column; the report_id
                                // and sheet_id properties are not set and stay 0.
                                rp.report_type = (eReportType)Convert.ToInt32(reader["report_id"]);
                                rp.report_name = reader["report_name"].ToString();
                                // The cast has no range check, so a sheet_type_id that matches no
                                // name still loads as an unnamed enum value.
                                rp.report_sheet_type = (eReportSheetType)Convert.ToInt32(reader["sheet_type_id"]);
                                rp.sheet_name = reader["sheet_name"].ToString();
                                rp.sheet_title = reader["sheet_title"].ToString();
                                rp.is_enabled = Convert.ToInt32(reader["is_enabled"]);
                                rp.is_included = Convert.ToInt32(reader["is_included"]);
                                rp.sheet_order = Convert.ToInt32(reader["sheet_order"]);
                                rp.num_copies = Convert.ToInt32(reader["num_copies"]);
                                rp.report_order = Convert.ToInt32(reader["report_order"]);
                                rp.in_welded = Convert.ToInt32(reader["in_welded"]);
                                rp.in_threaded = Convert.ToInt32(reader["in_threaded"]);
                                rp.in_hangers = Convert.ToInt32(reader["in_hangers"]);
                                // Stored as 0 even though the row is a default;
                                // save_default_options_json puts 1 back before writing a file.
                                rp.is_default = 0;
                                
                                report_defaults.Add(rp);
                                ret_val++;
                            }
                        }
                        else
                        {
                            return -1;
                        }
                            
                    }
                }
                
                return ret_val;
            }
            catch (Exception err)
            {
                opt_log("Reading Report Options Defaults - " + err.ToString(), "ERR");
                return -1;
            }
        }

        /// <summary>
        /// Replaces report_selection with this type's enabled user rows, in sheet_order. When there
        /// are none it falls back to the defaults: it loads them into report_defaults and copies
        /// each into a new object with is_default 0, so edits to the selection do not change the
        /// defaults list. The fallback copies are not written to the table. A shop report with no
        /// user rows, for example, returns 23, the number of built-in shop defaults; errors return
        /// -1.
        /// </summary>
        public static int load_user_options(eReportType report_type)
        {
            int                         ret_val = 0;
            string                      sel_query = "select * from report_options where is_default = 0 and report_id = @report_type and is_enabled = 1 order by sheet_order; ";
            report_selection = new List<Report_Setting>();
            
            try
            {
                
                using (SQLiteCommand cmd = new SQLiteCommand(sel_query, table.vListComponentSqlConnections[0]))
                {
                    cmd.Parameters.AddWithValue("@report_type", report_type);
                    
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader != null)
                        {
                            while (reader.Read())
                            {
                                Report_Setting          rp = new Report_Setting();
                                rp.sheet_gid = Guid.Parse(reader["sheet_gid"].ToString());
                                rp.report_type = (eReportType)Convert.ToInt32(reader["report_id"]);
                                rp.report_name = reader["report_name"].ToString();
                                rp.report_sheet_type = (eReportSheetType)Convert.ToInt32(reader["sheet_type_id"]);
                                rp.sheet_name = reader["sheet_name"].ToString();
                                rp.sheet_title = reader["sheet_title"].ToString();
                                rp.is_enabled = Convert.ToInt32(reader["is_enabled"]);
                                rp.is_included = Convert.ToInt32(reader["is_included"]);
                                rp.sheet_order = Convert.ToInt32(reader["sheet_order"]);
                                rp.num_copies = Convert.ToInt32(reader["num_copies"]);
                                rp.report_order = Convert.ToInt32(reader["report_order"]);
                                rp.in_welded = Convert.ToInt32(reader["in_welded"]);
                                rp.in_threaded = Convert.ToInt32(reader["in_threaded"]);
                                rp.in_hangers = Convert.ToInt32(reader["in_hangers"]);
                                // Unlike the defaults loader, this keeps the stored value, which
                                // the query has already fixed at 0.
                                rp.is_default = Convert.ToInt32(reader["is_default"]);
                                
                                report_selection.Add(rp);
                                ret_val++;
                            }
                        }
                        else
                        {
                            return -1;
                        }
                            
                    }
                }
                
                

                // Only an empty result triggers the fallback. If the defaults load also finds
                // nothing or fails, 0 is returned and report_selection stays empty.
                if (ret_val == 0)
                {
                    //If no user options exist, load the default options as the user options
                    int defaults = load_default_options(report_type);
                    
                    if (defaults > 0)
                    {
                        report_selection  = new List<Report_Setting>();
                        
                        foreach(Report_Setting rds in report_defaults)
                        {
                            // A fresh object per sheet, so report_selection and report_defaults
                            // share no items.
                            Report_Setting rs = new Report_Setting();
                            rs.sheet_gid = rds.sheet_gid;
                            rs.report_type = rds.report_type;
                            rs.report_sheet_type = rds.report_sheet_type;
                            rs.report_name = rds.report_name;
                            rs.report_id = rds.report_id;
                            rs.sheet_id = rds.sheet_id;
                            rs.sheet_name = rds.sheet_name;
                            rs.sheet_title = rds.sheet_title;
                            rs.is_enabled = rds.is_enabled;
                            rs.is_included = rds.is_included;
                            rs.sheet_order = rds.sheet_order;
                            rs.num_copies = rds.num_copies;
                            rs.report_order = rds.report_order;
                            rs.in_welded = rds.in_welded;
                            rs.in_threaded = rds.in_threaded;
                            rs.in_hangers = rds.in_hangers;
                            rs.is_default = 0;
                            report_selection.Add(rs);
                            ret_val++;
                        }

                        // The defaults count equals the number of copies made, since ret_val was 0
                        // before the loop.
                        return defaults;
                    }
                }
            

                return ret_val;
            }
            catch (Exception err)
            {
                opt_log("Reading Report Options User Selections - " + err.ToString(), "ERR");
                return -1;
            }
        }
        
        /// <summary>
        /// Replaces this type's default rows, inside one transaction, with the report_defaults
        /// items whose report_type matches; items of other types are skipped. Returns the number of
        /// rows written, 0 when the list is null or empty (the table is then left untouched), or -1
        /// on error. For the shop type it calls add_additional_reports after the commit.
        /// </summary>
        public static int save_default_options(eReportType report_type)
        {
            if (report_defaults == null || report_defaults.Count == 0)
                return 0;

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vListComponentSqlConnections[0]))
                {
                    using (SQLiteTransaction transaction = table.vListComponentSqlConnections[0].BeginTransaction())
                    {
                        cmd.Transaction = transaction;
                        
                        // The delete shares the transaction with the inserts. If an insert throws,
                        // the using block is left without Commit and the transaction rolls back,
                        // so the old rows are kept.
                        cmd.CommandText = "DELETE FROM report_options WHERE is_default = 1 AND report_id = @report_type;";
                        cmd.Parameters.AddWithValue("@report_type", (int)report_type);
                        cmd.ExecuteNonQuery();

                        // id, sheet_id and updated_at are left out, so id comes from
                        // AUTOINCREMENT, sheet_id defaults to 0 and updated_at to the current
                        // time; is_default is the literal 1.
                        cmd.CommandText = @"INSERT INTO report_options 
                            (sheet_gid, report_id, report_name, sheet_type_id, sheet_name, sheet_title, 
                             is_enabled, is_included, sheet_order, num_copies, report_order, 
                             in_welded, in_threaded, in_hangers, is_default, created_at) 
                            VALUES 
                            (@sheet_gid, @report_id, @report_name, @sheet_type_id, @sheet_name, @sheet_title, 
                             @is_enabled, @is_included, @sheet_order, @num_copies, @report_order, 
                             @in_welded, @in_threaded, @in_hangers, 1, @created_at);";

                        int count = 0;

                        foreach (Report_Setting setting in report_defaults)
                        {
                            if (setting.report_type == report_type)
                            {
                                // The command is reused, so the delete's @report_type and the
                                // previous row's values must be cleared before the new ones are
                                // added.
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@sheet_gid", setting.sheet_gid.ToString());
                                cmd.Parameters.AddWithValue("@report_id", (int)setting.report_type);
                                cmd.Parameters.AddWithValue("@report_name", setting.report_name);
                                cmd.Parameters.AddWithValue("@sheet_type_id", setting.report_sheet_type);
                                cmd.Parameters.AddWithValue("@sheet_name", setting.sheet_name);
                                cmd.Parameters.AddWithValue("@sheet_title", setting.sheet_title);
                                cmd.Parameters.AddWithValue("@is_enabled", setting.is_enabled);
                                cmd.Parameters.AddWithValue("@is_included", setting.is_included);
                                cmd.Parameters.AddWithValue("@sheet_order", setting.sheet_order);
                                cmd.Parameters.AddWithValue("@num_copies", setting.num_copies);
                                cmd.Parameters.AddWithValue("@report_order", setting.report_order);
                                cmd.Parameters.AddWithValue("@in_welded", setting.in_welded);
                                cmd.Parameters.AddWithValue("@in_threaded", setting.in_threaded);
                                cmd.Parameters.AddWithValue("@in_hangers", setting.in_hangers);
                                // Local time in yyyy-MM-dd HH:mm:ss form.
                                cmd.Parameters.AddWithValue("@created_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                                cmd.ExecuteNonQuery();
                                count++;
                            }
                        }

                        // add_additional_reports runs after the commit, so its lookup sees the
                        // rows just written. If report_defaults already held the id 53 sheet, its
                        // gid is found and nothing more is inserted.
                        transaction.Commit();
                        
                        //Make sure the "Nipple Make-On Stock List By Id" report is present.
                        if (report_type == eReportType.ShopReport && add_additional_reports() < 0)
                        {
                            opt_log("Error adding additional reports after saving defaults for report type: " + report_type.ToString(), "ERR");
                        }
                        
                        // The count does not include any row that add_additional_reports inserted.
                        return count;
                    }
                }
            }
            catch (Exception err)
            {
                opt_log("Saving Report Options Defaults - " + err.ToString(), "ERR");
                return -1;
            }
        }
        
        /// <summary>
        /// Replaces this type's user rows with the matching report_selection items in one
        /// transaction and returns the number written. At least one written item must have
        /// is_included 1; otherwise a warning box is shown, the transaction is rolled back so the
        /// previous user rows are kept, and -1 is returned. That includes the case where no item
        /// matches report_type. A null or empty list returns 0 without touching the table or
        /// showing the box.
        /// </summary>
        public static int save_user_options(eReportType report_type)
        {
            int                         ret_val = 0;
            int                         inc_cnt = 0;

            if (report_selection == null || report_selection.Count == 0)
                return ret_val;

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vListComponentSqlConnections[0]))
                {
                    using (SQLiteTransaction transaction = table.vListComponentSqlConnections[0].BeginTransaction())
                    {
                        cmd.Transaction = transaction;
                        
                        // Runs inside the transaction, so the rollback below also undoes this
                        // delete.
                        cmd.CommandText = "DELETE FROM report_options WHERE is_default = 0 AND report_id = @report_type;";
                        cmd.Parameters.AddWithValue("@report_type", (int)report_type);
                        cmd.ExecuteNonQuery();

                        // Same column list as the defaults insert, with is_default fixed at 0.
                        cmd.CommandText = @"INSERT INTO report_options 
                            (sheet_gid, report_id, report_name, sheet_type_id, sheet_name, sheet_title, 
                             is_enabled, is_included, sheet_order, num_copies, report_order, 
                             in_welded, in_threaded, in_hangers, is_default, created_at) 
                            VALUES 
                            (@sheet_gid, @report_id, @report_name, @sheet_type_id, @sheet_name, @sheet_title, 
                             @is_enabled, @is_included, @sheet_order, @num_copies, @report_order, 
                             @in_welded, @in_threaded, @in_hangers, 0, @created_at);";

                        int count = 0;

                        foreach (Report_Setting setting in report_selection)
                        {
                            if (setting.report_type == report_type)
                            {
                                // Counts only items of this type, because only those are written.
                                if (setting.is_included == 1)
                                {
                                    inc_cnt++;
                                }
                                
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@sheet_gid", setting.sheet_gid.ToString());
                                cmd.Parameters.AddWithValue("@report_id", (int)setting.report_type);
                                cmd.Parameters.AddWithValue("@report_name", setting.report_name);
                                cmd.Parameters.AddWithValue("@sheet_type_id", setting.report_sheet_type);
                                cmd.Parameters.AddWithValue("@sheet_name", setting.sheet_name);
                                cmd.Parameters.AddWithValue("@sheet_title", setting.sheet_title);
                                cmd.Parameters.AddWithValue("@is_enabled", setting.is_enabled);
                                cmd.Parameters.AddWithValue("@is_included", setting.is_included);
                                cmd.Parameters.AddWithValue("@sheet_order", setting.sheet_order);
                                cmd.Parameters.AddWithValue("@num_copies", setting.num_copies);
                                cmd.Parameters.AddWithValue("@report_order", setting.report_order);
                                cmd.Parameters.AddWithValue("@in_welded", setting.in_welded);
                                cmd.Parameters.AddWithValue("@in_threaded", setting.in_threaded);
                                cmd.Parameters.AddWithValue("@in_hangers", setting.in_hangers);
                                cmd.Parameters.AddWithValue("@created_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                                cmd.ExecuteNonQuery();
                                count++;
                            }
                        }

                        // Five shop sheets all set to is_included 0, for example, are inserted and
                        // then rolled back, and the user sees the warning. The box is modal and
                        // appears even when the save comes from a JSON import during start-up.
                        if (inc_cnt > 0)
                        {
                            transaction.Commit();
                            return count;
                        }
                        else
                        {
                            MessageBox.Show("At least 1 report must be included.", "Reports Not Included", MessageBoxButtons.OK,MessageBoxIcon.Warning);
                            transaction.Rollback();
                            return -1; 
                        }
                    }
                }
            }
            catch (Exception err)
            {
                opt_log("Saving Report Options User Selections - " + err.ToString(), "ERR");
                return -1;
            }
        }

        /// <summary>
        /// Exports this type's user selection to JSON, by default to
        /// ReportUserSettings_&lt;n&gt;.json under json_path. It reloads report_selection from the
        /// table first, so edits made only in the list are not exported. Through the fallback in
        /// load_user_options, the defaults are exported as user settings when no user rows exist.
        /// Returns the number written, 0 when there is nothing to export, or -1 on error.
        /// </summary>
        public static int save_user_options_json(eReportType report_type, string filePath = null)
        {
            try
            {
               if (load_user_options(report_type) <= 0)
                {
                    opt_log("No user options to export for report type: " + report_type.ToString(), "WARN");
                    return 0;
                }

                    List<Report_Setting> settings = new List<Report_Setting>();
                    foreach (Report_Setting setting in report_selection)
                    {
              
                        if (setting.report_type == report_type)
                        {
                            // The items are the shared objects in report_selection, not copies,
                            // and the loader has already set this to 0.
                            setting.is_default = 0;
                            settings.Add(setting);
                        }
                    }

                    if (settings.Count == 0)
                    {
                        opt_log("No settings found for report type: " + report_type.ToString(), "WARN");
                        return 0;
                    }
                

                if (string.IsNullOrEmpty(filePath))
                {
                    filePath = json_path + "ReportUserSettings_" + ((int)report_type) + ".json";
                }

                // Creates the folder when needed; File.WriteAllText below replaces any existing
                // file.
                string directory = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // An indented JSON array of Report_Setting objects, the shape the three JSON
                // readers parse back.
                string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                File.WriteAllText(filePath, json);

                opt_log("Exported " + settings.Count.ToString() + " user report settings to: " + filePath, "INFO");
                return settings.Count;
            }
            catch (Exception err)
            {
                opt_log("Error exporting user report settings to JSON - " + err.ToString(), "ERR");
                return -1;
            }
        }

        /// <summary>
        /// Reads a JSON array of Report_Setting into report_selection, marks every item as a user
        /// setting and saves it for the type of the first item; items of other types stay in the
        /// list but are not written. It behaves like load_user_options_json. Returns the save
        /// count, 0 for an empty or null array, or -1 for an absent file or an error.
        /// </summary>
        public static int import_user_settings_from_json(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    opt_log("JSON file not found: " + filePath, "ERR");
                    return -1;
                }

                string json = File.ReadAllText(filePath);
                // Properties absent from the JSON keep their initializer values, so is_enabled,
                // is_included, sheet_order, num_copies and the in_* flags default to 1.
                List<Report_Setting> settings = JsonConvert.DeserializeObject<List<Report_Setting>>(json);

                if (settings == null || settings.Count == 0)
                {
                    opt_log("No settings found in JSON file", "WARN");
                    return 0;
                }

            
                    // The parsed list itself becomes report_selection, so later edits through that
                    // list act on the same objects that were saved.
                    report_selection = settings;
                    foreach (Report_Setting setting in report_selection)
                    {
                        setting.is_default = 0;
                    }

                    // A save result of -1, for example when no item is included, is returned
                    // unchanged, and save_user_options has already shown its warning.
                    int count = save_user_options(settings[0].report_type);
                    if (count > 0)
                    {
                        opt_log("Imported " + count.ToString() + " user report settings from: " + filePath, "INFO");
                    }
                    return count;


            
            }
            catch (Exception err)
            {
                opt_log("Error importing user report settings from JSON - " + err.ToString(), "ERR");
                return -1;
            }
        }
        
        
        /// <summary>
        /// Exports this type's defaults to JSON, by default to ReportDefaults_&lt;n&gt;.json under
        /// json_path. Returns the number written, 0 when the table has no enabled defaults for the
        /// type, or -1 on error.
        /// </summary>
        public static int save_default_options_json(eReportType report_type, string filePath = null)
        {
            try
            {
                // This refreshes report_defaults from the table, so the file reflects the stored
                // enabled defaults, not unsaved edits to the list.
                if (load_default_options(report_type) <= 0)
                {
                    opt_log("No default options to export for report type: " + report_type.ToString(), "WARN");
                    return 0;
                }

                List<Report_Setting> settings = new List<Report_Setting>();
                foreach (Report_Setting setting in report_defaults)
                {
                   
                    if (setting.report_type == report_type)
                    {
                        // load_default_options sets 0 on each object; putting 1 back makes the
                        // file import as defaults.
                        setting.is_default = 1;
                        settings.Add(setting);
                    }
                }

                if (settings.Count == 0)
                {
                    opt_log("No settings found for report type: " + report_type.ToString(), "WARN");
                    return 0;
                }

                

                if (string.IsNullOrEmpty(filePath))
                {
                    filePath = json_path + "ReportDefaults_" + ((int)report_type) + ".json";
                }

                string directory = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // File.WriteAllText replaces any earlier file, so the file always matches the rows
                // just read.
                string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                File.WriteAllText(filePath, json);

                opt_log("Exported " + settings.Count.ToString() + " default report settings to: " + filePath, "INFO");
                return settings.Count;
            }
            catch (Exception err)
            {
                opt_log("Error exporting report defaults to JSON - " + err.ToString(), "ERR");
                return -1;
            }
        }

        /// <summary>
        /// Imports a defaults file: the parsed list becomes report_defaults with is_default 1 on
        /// each item, and save_default_options replaces the table rows for the type of the first
        /// item. A file whose first entry has report_type 3, for example, replaces the shop
        /// defaults and, through save_default_options, also ensures the id 53 sheet exists. Returns
        /// the save count, 0 for an empty array, or -1 for an absent file or an error.
        /// </summary>
        public static int load_default_options_json(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    opt_log("JSON file not found: " + filePath, "ERR");
                    return -1;
                }

                string json = File.ReadAllText(filePath);
                List<Report_Setting> settings = JsonConvert.DeserializeObject<List<Report_Setting>>(json);

                if (settings == null || settings.Count == 0)
                {
                    opt_log("No settings found in JSON file", "WARN");
                    return 0;
                }

                report_defaults = settings;
                foreach (Report_Setting setting in report_defaults)
                {
                    setting.is_default = 1;
                }

                // The type comes from the file's contents, not its name; initialize_report_options
                // passes ReportDefaults_<n>.json and expects its entries to be of type n.
                int count = save_default_options(settings[0].report_type);
                if (count > 0)
                {
                    opt_log("Imported " + count.ToString() + " default report settings from: " + filePath, "INFO");
                }
                return count;
            }
            catch (Exception err)
            {
                opt_log("Error importing report defaults from JSON - " + err.ToString(), "ERR");
                return -1;
            }
        }

        /// <summary>
        /// Imports a user settings file: the parsed list becomes report_selection with is_default 0
        /// on each item, and save_user_options writes it for the type of the first item. Returns
        /// the save count, 0 for an empty array, or -1 for an absent file, an error, or a list with
        /// no included sheet.
        /// </summary>
        public static int load_user_options_json(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    opt_log("JSON file not found: " + filePath, "ERR");
                    return -1;
                }

                string json = File.ReadAllText(filePath);
                List<Report_Setting> settings = JsonConvert.DeserializeObject<List<Report_Setting>>(json);

                if (settings == null || settings.Count == 0)
                {
                    opt_log("No settings found in JSON file", "WARN");
                    return 0;
                }

                report_selection = settings;
                foreach (Report_Setting setting in report_selection)
                {
                    setting.is_default = 0;
                }
                
                // Items whose report_type differs from the first item's stay in report_selection
                // but are not written.
                int count = save_user_options(settings[0].report_type);
                if (count > 0)
                {
                    opt_log("Imported " + count.ToString() + " user report settings from: " + filePath, "INFO");
                }
                return count;
            }
            catch (Exception err)
            {
                opt_log("Error importing user report settings from JSON - " + err.ToString(), "ERR");
                return -1;
            }
        }
        
        /// <summary>
        /// Builds the print list for one type from report_selection: items of that type with
        /// is_included 1, sorted by sheet_order ascending. It reads the list as it stands, without
        /// reloading, so it must follow load_user_options or an import. The returned items are the
        /// same objects as in report_selection. A null or empty selection gives an empty list and a
        /// logged warning.
        /// </summary>
        public static List<Report_Setting> sheets_in_order(eReportType report_type)
        {
            List<Report_Setting> orderedSheets = new List<Report_Setting>();

            if (report_selection == null || report_selection.Count == 0)
            {
                opt_log("sheets_in_order: No report selections available for " + report_type.ToString(), "WARN");
                return orderedSheets;
            }

            List<Report_Setting> filteredSheets = new List<Report_Setting>();
            foreach (Report_Setting setting in report_selection)
            {
                // Items of other types are skipped, which matters after a JSON import that left
                // mixed types in the list.
                if (setting.report_type == report_type && setting.is_included == 1)
                {
                    filteredSheets.Add(setting);
                }
            }

            // List.Sort is not stable, so sheets with equal sheet_order, such as the stock list
            // defaults that share 7, can come out in either relative order.
            filteredSheets.Sort((a, b) => a.sheet_order.CompareTo(b.sheet_order));

            foreach (Report_Setting setting in filteredSheets)
            {
                orderedSheets.Add(setting);
            }

            opt_log($"sheets_in_order: Found {orderedSheets.Count} included sheets for {report_type.ToString()}", "INFO");

            return orderedSheets;
        }
    }
}
