/*
 * Wraps rows of the SQLite subcategory table. Read methods fill the public DataTable dt and point
 * the private row at its first record, and each property reads one column of that row. Property
 * setters go through write, which checks the change, updates the row in memory, saves that column
 * at once and raises the static subCategoryChangedEvent. Insert, delete, rename and paste build
 * SQL text, run it through SqlUtils and raise the same event with an action word and a gid. The
 * list methods return gid-to-name dictionaries for pickers, some filtered by SourceWhere, and a
 * row must be loaded by a read or setRow before any property is used.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;

namespace vListData
{
    /// <summary>
    /// An instance keeps state between calls: dt holds the last result set and row its current
    /// record, so each read replaces what an earlier read loaded.
    /// </summary>
    public class SubCategory
    {
        public readonly string TableName = "subcategory";
        /// <summary>
        /// Null until a read finds rows or setRow is called; every property getter indexes it, so
        /// using a property first throws NullReferenceException, and a getter on a NULL column
        /// throws InvalidCastException from the cast.
        /// </summary>
        private DataRow row;
        /// <summary>
        /// Replaced on every read; when a read returns no rows, dt is empty while row still points
        /// at the record from the earlier read.
        /// </summary>
        public DataTable dt;

        /// <summary>
        /// The numeric values, not the declaration order, are what the type_code column stores;
        /// they are not contiguous, so a new member needs its own explicit number.
        /// </summary>
        public enum eSubCategoryType
        {
            UnKnown = 0,
            Fitting = 5,
            Color = 10,
            Nipples = 12,
            EndPrep = 21,
            EndPrepThread = 22,
            Hangers = 500,
            PipeStands = 501,
            PartsKit = 502,
            WeldPipe = 3,
            ISPDrop = 4,
            ThreadPipe = 13,
            WeldOutlet = 14,
            WeldFitting = 15,
            TapestubFitting = 16,
            VictaulicFitting = 17,
            Length = 106,
            WeldedFlanges = 18,
            ThreadFlanges = 19,
            WeldFitPosition = 92,
            WeldFitPositionAll = 93,
            WeldFittingSize = 102,
            WeldDiameter = 103,
            ThreadDiameter = 104,
            CenterLength = 107,
            RunLength = 108,
            Notes = 110,
            ThreadFittingSizes = 111,
            Qty = 112,
            NotesThread = 206,
            MakeOn = 200,
            DrillHoles = 400,
            Rod = 401,
            ManualWelds = 402,
            FunctionKeys = 999,
            HangerRings = 1000,
            Clamps = 1007,
            ATR = 1001,
            ShortRodCoupling = 1002,
            Washers = 1003,
            Bolts = 1004,
            WoodScrews = 1005,
            Anchors = 1009,
            CapsPlugs = 1010,
            ISPropDiameter = 1011,
            ISPDropFitting = 1012,
            Bulk = 1020,
            LaborCharge =1021
        }

        /// <summary>
        /// Display names keyed by type; it also holds EndPrep, EndPrepThread, Length, FunctionKeys
        /// and WeldFitPosition, which dSubCatType leaves out. Types in neither map, such as Washers
        /// or Anchors, throw KeyNotFoundException on the indexer.
        /// </summary>
        public Dictionary<eSubCategoryType, string> dSubCatTypeAll = new Dictionary<eSubCategoryType, string>
        {
            {eSubCategoryType.UnKnown,"Unknown"},
            {eSubCategoryType.WeldOutlet,"Weld Outlet"},
            {eSubCategoryType.WeldFitting,"Weld Fitting"},
            {eSubCategoryType.Fitting,"Fitting"},
            {eSubCategoryType.Color,"Color"},
            {eSubCategoryType.EndPrep,"End Prep Weld"},
            {eSubCategoryType.EndPrepThread,"End Prep Thread"},
            {eSubCategoryType.WeldPipe,"Pipe"},
            {eSubCategoryType.Length,"Length"},
            {eSubCategoryType.ThreadFlanges,"Thread Flanges"},
            {eSubCategoryType.DrillHoles,"DrillHoles"},
            {eSubCategoryType.Rod,"Rod"},
            {eSubCategoryType.ManualWelds,"Manual Welds"},
            {eSubCategoryType.FunctionKeys,"Function Keys"},
            {eSubCategoryType.Hangers,"Hangers"},
            {eSubCategoryType.PipeStands,"Pipe Stands"},
            {eSubCategoryType.PartsKit,"Parts Kit"},
            {eSubCategoryType.HangerRings,"Hanger Rings"},
            {eSubCategoryType.Clamps,"Clamps"},
            {eSubCategoryType.ATR,"ATR"},
            {eSubCategoryType.ShortRodCoupling,"Short Rod Coupling"},
            {eSubCategoryType.Bolts,"Bolts"},
            {eSubCategoryType.WoodScrews,"Wood Screws"},
            {eSubCategoryType.CapsPlugs,"Caps and Plugs"},
            { eSubCategoryType.Nipples,"Nipples"},
            {eSubCategoryType.WeldFitPosition,"Fit pos"},
            {eSubCategoryType.ISPDrop,"ISP Drop"},
            {eSubCategoryType.ISPDropFitting,"ISP Drop Fitting"},
            {eSubCategoryType.Bulk,"Bulk/Stock"},
            {eSubCategoryType.LaborCharge,"Labor Charge"}
        };

        /// <summary>
        /// The shorter list of display names: dSubCatTypeAll minus the five types named there.
        /// </summary>
        public Dictionary<eSubCategoryType, string> dSubCatType = new Dictionary<eSubCategoryType, string>
        {
            {eSubCategoryType.UnKnown,"Unknown"},
            {eSubCategoryType.WeldOutlet,"Weld Outlet"},
            {eSubCategoryType.WeldFitting,"Weld Fitting"},
            {eSubCategoryType.Fitting,"Fitting"},
            {eSubCategoryType.WeldPipe,"Pipe"},
            {eSubCategoryType.ThreadFlanges,"Thread Flanges"},
            {eSubCategoryType.DrillHoles,"DrillHoles"},
            {eSubCategoryType.Rod,"Rod"},
            {eSubCategoryType.ManualWelds,"Manual Welds"},
            {eSubCategoryType.Hangers,"Hangers"},
            {eSubCategoryType.PipeStands,"Pipe Stands"},
            {eSubCategoryType.PartsKit,"Parts Kit"},
            {eSubCategoryType.HangerRings,"Hanger Rings"},
            {eSubCategoryType.Clamps,"Clamps"},
            {eSubCategoryType.ATR,"ATR"},
            {eSubCategoryType.ShortRodCoupling,"Short Rod Coupling"},
            {eSubCategoryType.Bolts,"Bolts"},
            {eSubCategoryType.WoodScrews,"Wood Screws"},
            {eSubCategoryType.CapsPlugs," Caps and Plugs"},
            {eSubCategoryType.Color,"Color"},
            {eSubCategoryType.Nipples,"Nipples"},
            {eSubCategoryType.ISPDrop,"ISP Drop"},
            {eSubCategoryType.ISPDropFitting,"ISP Drop Fitting"},
            {eSubCategoryType.Bulk,"Bulk/Stock"},
            {eSubCategoryType.LaborCharge,"Labor Charge"}
        };

        /// <summary>
        /// Keyed by the pipe_code value that PipeSchedule returns, so the key is a code and not the
        /// schedule number: code 1 shows "Sch 10" and code 3 shows "Sch 30". A code with no entry
        /// throws on the indexer.
        /// </summary>
        public Dictionary<long, string> dPipeSchedule = new Dictionary<long, string>
        {
            {7, "Sch 7"},
            {1, "Sch 10"},
            {3, "Sch 30"},
            {4, "Sch 40"},
            {8, "Sch 80"},
        };

        /// <summary>
        /// Filled and returned by getSubCategoryPipes, so each call replaces the dictionary an
        /// earlier caller received.
        /// </summary>
        private Dictionary<string, string> dSubcategoryPipes = new Dictionary<string, string>();

        /// <summary>
        /// Read-only: the gid is created only in insert and is the key every update and delete
        /// filters on.
        /// </summary>
        public string GID
        {
            get
            {
                return (string)this.row["gid"];
            }
        }

        /// <summary>
        /// Like the other setters, this goes through write, so an unchanged value is ignored and
        /// each accepted change is saved to the database at once, one column per call.
        /// </summary>
        public string CategoryGID
        {
            get
            {
                return (string)this.row["category_gid"];
            }
            set
            {
                this.write("category_gid", value);
            }
        }

        public string Name
        {
            get
            {
                return (string)this.row["name"];
            }
            set
            {
                this.write("name", value);
            }
        }

        public string Owner
        {
            get
            {
                return (string)this.row["owner"];
            }
            set
            {
                this.write("owner", value);
            }
        }

        public string Notes
        {
            get
            {
                return (string)this.row["notes"];
            }
            set
            {
                this.write("notes", value);
            }
        }

        public string SortOrder
        {
            get
            {
                return (string)this.row["sort_order"];
            }
            set
            {
                this.write("sort_order", value);
            }
        }

        public string Image
        {
            get
            {
                return (string)this.row["image"];
            }
            set
            {
                this.write("image", value);
            }
        }

        public string ShortName
        {
            get
            {
                return (string)this.row["short_name"];
            }
            set
            {
                this.write("short_name", value);
            }
        }

        public string Source
        {
            get
            {
                return (string)this.row["source"];
            }
            set
            {
                this.write("source", value);
            }
        }

        /// <summary>
        /// The long cast matches System.Data.SQLite, which returns integer columns as Int64;
        /// SourceWhere filters on this column's value 300.
        /// </summary>
        public long PressureRating
        {
            get
            {
                return (long)this.row["pressure_rating"];
            }
            set
            {
                this.write("pressure_rating", value);
            }
        }

        /// <summary>
        /// The value stored in pipe_code, used as the key into dPipeSchedule.
        /// </summary>
        public long PipeSchedule
        {
            get
            {
                return (long)this.row["pipe_code"];
            }
            set
            {
                this.write("pipe_code", value);
            }
        }

        public bool isDirty { get; internal set; }

        /// <summary>
        /// The getter unboxes to long before converting to int, because unboxing a boxed Int64
        /// straight to int throws InvalidCastException.
        /// </summary>
        public eSubCategoryType Type
        {
            get { return (eSubCategoryType)(int)(long)this.row["type_code"]; }
            set { this.write("type_code", value); }
        }

        public IEnumerable<KeyValuePair<string, string>> dsPipeSchedule { get; internal set; }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal, e.g. it's
        /// becomes it''s; a null returns null, which string concatenation turns into empty text.
        /// </summary>
        private static string quoteSql(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// The order of steps matters: the equality test skips unchanged values before any query or
        /// prompt, and the checks come before the assignment, so a refusal leaves both row and
        /// database as they were. Only after the row changes is the single column saved for this
        /// gid and "update" raised with that gid.
        /// </summary>
        private void write(string index, object newVal)
        {
            // Equals runs on the stored object; a DBNull column never equals a new value, so it
            // always goes on to the save.
            if (this.row[index].Equals(newVal)) return;
            // Only a rename runs the duplicate check, counted against the row's own category.
            if (index == "name" && !this.validName((string)this.row["category_gid"], (string)newVal)) return;
            // The table check runs on this row's gid; when it returns false, nothing is changed or
            // saved.
            if (!table.VikingCorporateCheck(this.TableName, (string)this.row["gid"], false)) return;
            this.row[index] = newVal;
            // Saves just this column for this gid, so setting several properties runs one save per
            // property.
            Update.saveNowComponent(this.TableName, index, newVal, " where gid='" + (string)this.row["gid"] + "'", true);
            SubCategory.subCategoryChangedEventChangedEventDelegate categoryChangedEvent = SubCategory.subCategoryChangedEvent;
            categoryChangedEvent("update", (string)this.row["gid"]);
        }

        /// <summary>
        /// The setter converts to long so that write's Equals test against the stored Int64 can
        /// match and skip an unchanged value.
        /// </summary>
        public SubCategory.eSubCategoryType TypeCode
        {
            get { return (SubCategory.eSubCategoryType)(int)(long)this.row["type_code"]; }
            set { write("type_code", (long)value); }
        }

        public string EncodedPartNumber
        {
            get
            {
                return (string)this.row["encoded_part_number"];
            }
            set
            {
                this.write("encoded_part_number", value);
            }
        }
        public string ExportClass
        {
            get
            {
                return (string)this.row["export_class"];
            }
            set
            {
                this.write("export_class", value);
            }
        }

        /// <summary>
        /// Leaves row null; call one of the read overloads or setRow before using any property.
        /// </summary>
        public SubCategory()
        {
        }

        /// <summary>
        /// Adopts a row loaded elsewhere without touching dt, so dt may then hold a different
        /// query's result than row.
        /// </summary>
        public void setRow(DataRow r)
        {
            this.row = r;
        }

        /// <summary>
        /// Opens the component connection if none is open, loads every subcategory ordered by name,
        /// points row at the alphabetically first one and returns the count. insert and delete call
        /// it to refresh after a change.
        /// </summary>
        public int read()
        {
            if(table.vListComponentSqlConnections==null)
                table.openComponent();

            string sql = string.Format(@"select * from {0} order by name", TableName);

            this.dt = SqlUtils.read(sql);
            if (this.dt.Rows.Count > 0)
                this.row = this.dt.Rows[0];
            return this.dt.Rows.Count;
        }

        /// <summary>
        /// When the gid matches nothing, dt is empty but row keeps the earlier record, which is why
        /// rename tests dt.Rows.Count instead of row.
        /// </summary>
        public void read(string gid)
        {
            string sql = string.Format(@"select *  from {0} where gid ='{1}'", this.TableName, quoteSql(gid));
            this.dt = SqlUtils.read(sql);
            if (this.dt.Rows.Count > 0)
                this.row = this.dt.Rows[0];
        }

        /// <summary>
        /// Counts rows with this exact name in this category; a null scalar counts as 0, and
        /// Convert.ToInt32 narrows SQLite's Int64 count.
        /// </summary>
        private int read(string catgId, string name)
        {
            object obj = SqlUtils.executeScalar($@"select count(1) from {TableName} 
                               where name = '{SqlUtils.fixText(name)}' 
                               and category_gid = '{SqlUtils.fixText(catgId)}';", true);
            if (obj != null)
                return Convert.ToInt32(obj);
            else
                return 0;
        }

        /// <summary>
        /// Skips the query when the current row already has the wanted type; otherwise it loads the
        /// first row of that type, e.g. Hangers queries type_code ='500'.
        /// </summary>
        internal void read(eSubCategoryType cType)
        {
            if (this.row != null)
                if (this.Type == cType) return;

            string sql = string.Format(@"select * from {0} where type_code ='{1}';", this.TableName, ((int)cType).ToString());
            this.dt = SqlUtils.read(sql);
            if (this.dt.Rows.Count > 0)
                this.row = this.dt.Rows[0];
        }

        /// <summary>
        /// Duplicate test for a name within one category: on any match it shows a message and
        /// returns false, and callers then stop without a change.
        /// </summary>
        private bool validName(string catGId, string newName)
        {
            if (this.read(catGId, newName) > 0)
            {
                BelsaVia.MsgBox.Show(res.Str("The sub category already exists. Category=") + newName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Builds a new GUID gid and the current owner from config, prefixes the SQL from
        /// updateChangeSql and uses SQLite's REPLACE INTO with empty notes and type_code. The
        /// refresh and the "insert" event run only when execute returns 0, but the new gid is
        /// returned in every case.
        /// </summary>
        private string insert(string name, string categorygId)
        {
         
            string owner = configNameSpace.config_vList.CurrentOwner;
            string sGid;
            sGid = Guid.NewGuid().ToString();
            
            string sql = SqlUtils.updateChangeSql();
            sql += $@"Replace into {TableName} (gid,name,category_gid,owner,notes,type_code) 
                   values ('{sGid}','{SqlUtils.fixText(name)}','{quoteSql(categorygId)}','{quoteSql(owner)}','',''); ";
            int v = SqlUtils.execute(sql);
            if (v == 0)
            {
                this.read();
                SubCategory.subCategoryChangedEventChangedEventDelegate categoryChangedEvent = SubCategory.subCategoryChangedEvent;
                if (categoryChangedEvent != null)
                    categoryChangedEvent("insert", sGid);
            }

            return sGid;
        }

        /// <summary>
        /// The table check and the Name passed to updateDeletedGidSql both come from the currently
        /// loaded row, so that row should be the one being deleted. The category gid is read before
        /// the delete because the following read() moves row to another record.
        /// </summary>
        public void delete(string gid)
        {
            if (!table.VikingCorporateCheck(this.TableName, this.Owner, false)) return;
            string categoryGid = table.subCategory.CategoryGID;
            string sql="";
            sql += table.components.updateDeletedGidSql(gid, this.TableName, this.Name);
            sql += $@"delete from {this.TableName} where gid='{quoteSql(gid)}';";
            if (SqlUtils.execute(sql) == 0)
            {
                this.read();
                SubCategory.subCategoryChangedEventChangedEventDelegate categoryChangedEvent = SubCategory.subCategoryChangedEvent;
                // Unlike insert and update, this event carries the category gid and not the
                // deleted subcategory's gid.
                if (categoryChangedEvent != null)
                    categoryChangedEvent("delete", categoryGid);
            }
        }

        /// <summary>
        /// Returns "" when the name already exists in the category; otherwise it returns the new
        /// gid from insert.
        /// </summary>
        public string addCategoryMember(string categoryGId, string newName)
        {
            if (!this.validName(categoryGId, newName)) return "";
            return this.insert(newName, categoryGId);
        }

        /// <summary>
        /// Returns "" when the gid is missing or the name is a duplicate. write repeats the
        /// duplicate check, and "done" is returned even when write stops early because the value is
        /// unchanged or the table check refuses.
        /// </summary>
        public string rename(string gid, string newName)
        {
            this.read(gid);
            if (this.dt.Rows.Count == 0)
            {
                BelsaVia.MsgBox.Show(res.Str("The Subcategory could not be found?. Subcategory=") + this.Name, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return "";
            }
            if (!this.validName(this.CategoryGID, newName)) return "";
            this.write("name", newName);
            return "done";
        }

        /// <summary>
        /// The constant '1'='1' condition gives a WHERE clause so that SourceWhere's text, which
        /// starts with " and ", can always be appended; rows come back by sort_order, then name.
        /// </summary>
        public DataTable readDataSetCreator()
        {
            if (table.vListComponentSqlConnections == null)
                table.openComponent();
            return SqlUtils.read(@"select * from subcategory where '1'='1' " + SourceWhere("subcategory") + " order by  sort_order,name");
        }

        /// <summary>
        /// On any exception it logs the error and stores and returns an empty dictionary, so
        /// callers always get a non-null result.
        /// </summary>
        internal Dictionary<string, string> getSubCategoryPipes(string gid)
        {
            try
            {
                string sql = $@"select gid,name from subcategory where category_gid='{quoteSql(gid)}' order by name;";
                dSubcategoryPipes= SqlUtils.getDict(sql);
            }
            catch(Exception ex)
            {
                this.dSubcategoryPipes = new Dictionary<string, string>();
                log.fatal(log.eApp.ExportComponents, "getSubategoryPipes:" + ex.Message, true);
            }
            return dSubcategoryPipes;
        }

        /// <summary>
        /// The join to components keeps only subcategories that have at least one component, and
        /// group by s.gid collapses the repeats that join makes, which ToDictionary would reject as
        /// duplicate keys. The name gets the category source as a prefix, e.g. source X and name
        /// Tee give "X-Tee". WeldOutlet, UnKnown and blank type codes are excluded.
        /// </summary>
        internal Dictionary<string, string> getSubCategoryFittings()
        {
            Dictionary<string, string> dList =
               SqlUtils.read($@"select s.gid,iif(cat.source is null,s.name, cat.source||'-'||s.name) as name from subcategory s join category cat on cat.gid=s.category_gid join components c on c.subcategory_gid=s.gid  where e_type='" + (int)Category.eCategoryType.Fittings + $@"'  and s.type_code != '" + (int)eSubCategoryType.WeldOutlet + $@"'  and s.type_code != '" + (int)eSubCategoryType.UnKnown + $@"'  and s.type_code != '' " + SourceWhere("s") + " group by s.gid order by cat.source,s.name;")
                   .AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));

            return dList;
        }
        /// <summary>
        /// Unless the Include300 setting is "on", it adds a filter dropping rating 300 under the
        /// given alias, e.g. "s" gives " and s.pressure_rating!='300' ". An empty alias returns "",
        /// and the alias must match the one used in the caller's query.
        /// </summary>
        public static string SourceWhere(string subcategoryTableCode)
        {
            string sw = "";
            if (subcategoryTableCode != "" && configNameSpace.config_vList.Include300 != "on")
                sw += " and " + subcategoryTableCode + ".pressure_rating!='300' ";
            return sw;
        }

        /// <summary>
        /// All subcategories of one category by gid, ordered by name, with no SourceWhere filter.
        /// </summary>
        internal Dictionary<string, string> getPartsForSubCategory(string catGid)
        {
            Dictionary<string, string> dList =
           SqlUtils.read(@"select s.gid,s.name as name from subcategory s join category cat on cat.gid=s.category_gid where cat.gid='" + quoteSql(catGid) + @"' order by s.name")
                   .AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));

            return dList;
        }

        /// <summary>
        /// All subcategories in Weld categories, with no SourceWhere filter and no ORDER BY, unlike
        /// getSubCategoryFittings.
        /// </summary>
        internal Dictionary<string, string> getSubCategoryFittingsWeld()
        {
            Dictionary<string, string> dList =
               SqlUtils.read($@"select s.gid,s.name as name from subcategory s join category cat on cat.gid=s.category_gid where cat.e_type='" + (int)Category.eCategoryType.Weld + $@"' ")
                   .AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));

            return dList;
        }

        /// <summary>
        /// Selects by type_code alone, so ISP drop fitting subcategories from every category are
        /// included.
        /// </summary>
        internal Dictionary<string, string> getSubCategoryFittingsISPDrop()
        {
            Dictionary<string, string> dList =
               SqlUtils.read($@"select s.gid,s.name as name from subcategory s where s.type_code='" + (int)eSubCategoryType.ISPDropFitting + $@"' ")
                   .AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));

            return dList;
        }

        /// <summary>
        /// The source subcategory whose components paste copies; it must be set before paste is
        /// called.
        /// </summary>
        public string copySubComponentGid { get; internal set; }

        /// <summary>
        /// Collects the source's component gids, then builds one batch: the updateChangeSql prefix
        /// plus one INSERT ... SELECT per component that gives the copy a new GUID and the target
        /// subcategory while copying the other listed columns. The whole batch runs in a single
        /// execute, followed by an "update" event with the target gid.
        /// </summary>
        public void paste(string subCategoryGid)
        {
            string sql = $@"select gid from {table.components.TableName} where subcategory_gid='" +
                quoteSql(this.copySubComponentGid) + @"';";

            List<string> lGids = SqlUtils.read(sql)
                    .AsEnumerable().Select(p => p.Field<string>(0)).ToList();

            sql = SqlUtils.updateChangeSql();
            foreach (string Gid in lGids)
            {
                string newID = System.Guid.NewGuid().ToString();
                // The columns are matched by position.
                sql += @"insert into components ('gid','subcategory_gid','name', 'owner', 'notes', 'short_name', 'component_type', 'fitting_id', 'changed_gid', 'id', 'part_number', 'alt_part_number', 'encoded_part_number', 'type_code', 'pipe_length', 'image', 'nipple_gid', 'sort_order', 'takeout_a', 'takeout_b', 'number_of_outlets', 'group_code') " +
                    @" select '" + newID + @"','" + quoteSql(subCategoryGid) + @"' , " +
                    @"  c2.name,c2.owner,c2.notes,c2.short_name,c2.component_type,c2.fitting_id,c2.changed_gid,c2.id,c2.part_number,c2.alt_part_number,c2.encoded_part_number,c2.type_code,c2.pipe_length,c2.image,c2.nipple_gid,c2.sort_order,c2.takeout_a,c2.takeout_b,c2.number_of_outlets,c2.group_code " +
                    @" from components c2 where c2.gid='" + quoteSql(Gid) + @"';";
            }
            SqlUtils.execute(sql);
            SubCategory.subCategoryChangedEventChangedEventDelegate categoryChangedEvent = SubCategory.subCategoryChangedEvent;
            categoryChangedEvent("update", subCategoryGid);
        }

        /// <summary>
        /// Subcategories of HangerKits categories; when short_name is set it is prefixed, e.g.
        /// short name A and name Ring give "A-Ring", and rows are ordered by sort_order, then name.
        /// </summary>
        internal Dictionary<string, string> getHangerSubCat()
        {
            string s = "select s.gid, IIF(s.short_name is null or s.short_name='',s.name, s.short_name||'-'||s.name) as name"
                  + "  from subcategory s join category c on c.gid=s.category_gid"
                  + "  where e_type='" + (int)Category.eCategoryType.HangerKits + "' order by s.sort_order,s.name;";

            Dictionary<string, string> d1 = SqlUtils.read(s)
                    .AsEnumerable()
                    .ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));

            return d1;
        }

        /// <summary>
        /// The first argument carries the action word "insert", "update" or "delete"; the second is
        /// a subcategory gid, except after delete, where it is the category gid.
        /// </summary>
        public delegate void subCategoryChangedEventChangedEventDelegate(string Name, string gid);

        /// <summary>
        /// Static, so one subscription hears changes made through every SubCategory instance.
        /// </summary>
        public static event SubCategory.subCategoryChangedEventChangedEventDelegate subCategoryChangedEvent;

        /// <summary>
        /// The "All" entry is added first. cat "All" selects subcategories of Fittings and Weld
        /// categories, and any other value is taken as one category gid. A null reader returns only
        /// the "All" entry.
        /// </summary>
        internal Dictionary<string, string> getList(string cat)
        {
            Dictionary<string, string> dCategories = new Dictionary<string, string>();
            dCategories.Add("All", "All");
            string w;
            if (cat == "All")
                w = "  where ( e_type='" + (int)Category.eCategoryType.Fittings + "' or e_type='" + (int)Category.eCategoryType.Weld + "' )";
            else
                w = " where s.category_gid='" + quoteSql(cat) + "'";

            string sql = "select s.gid,IIF(s.short_name is null or s.short_name='',s.name, s.short_name||'-'||s.name) as name "+
                    "  from subcategory s "+
                    " join category c on c.gid=s.category_gid "+
                    w;

            SQLiteDataReader rdr = SqlUtils.reader(sql);
            if (rdr == null) return dCategories;
            while (rdr.Read())
                dCategories.Add((string)rdr[0], (string)rdr[1]);
            rdr.Close();

            // Runs the same query again through getDict and assigns by key, so an entry read above
            // takes the value from this second read.
            Dictionary<string, string> dTypes = SqlUtils.getDict(sql);
            foreach (KeyValuePair<string, string> kv in dTypes)
                dCategories[kv.Key] = kv.Value;
            return dCategories;
        }

        /// <summary>
        /// The gid is a component's gid; the result is the type of the subcategory that component
        /// belongs to. It returns UnKnown when no row matches or when the query throws, and a throw
        /// is logged as a warning.
        /// </summary>
        internal eSubCategoryType getHangerSubCatType(string gid)
        {
            eSubCategoryType ret = eSubCategoryType.UnKnown;
            try
            {
                object obj = SqlUtils.executeScalar(SqlUtils.updateChangeSql()+$@"select s.type_code from subcategory s 
                    join components c on s.gid=c.subcategory_gid
                    where c.gid='{quoteSql(gid)}';", true);
                if (obj != null)
                    return (eSubCategoryType)(long)obj;
            }
            catch(Exception ex) { log.warn(log.eApp.ExportComponents, "getHangerSubCatType error:" + ex.Message); }
            return ret;
        }
    }
}
