/*
 * Stores and edits hanger lines and their parts in two SQL tables through SqlUtils, and caches the
 * last results it read in dtHangers and dtParts. Adding a line writes the line row and copies the
 * kit's parts from the hanger-kit component table. setHangerLength then sets diameters and lengths
 * by d_code and l_code and calls fixSubordinates, which fills in the parts that depend on another
 * part. CurrentLineIdGid is shared state that chooses the line readParts and insertSelectedPart
 * work on: insert and duplicateHanger point it at the new line, read picks the first row when it
 * is empty, and a table-changed event clears it along with both caches. Many changes raise the
 * static LineChanged event with an action word so listeners can refresh, and the static AllHangers
 * set gains element ids on insert and loses them on delete. Queries are built as text, with
 * sqlText doubling single quotes and sqlName quoting column names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using configNameSpace;
using BelsaVia;
using vListData;
using vListUtils;

namespace vListData
{
    /// <summary>
    /// TableName and TableNameParts feed most queries, but readParts, clearErrors and
    /// setHangerLength write HangerParts and HangerLines into their SQL directly.
    /// </summary>
    public class Hangers : Pieces
    {
        /// <summary>
        /// Static, so every instance shares one set of listeners; the action words sent are
        /// "insert", "duplicate", "delete", "qtychanged", "read" and "update".
        /// </summary>
        public delegate void lineChangedEventDelegate(string action);
        public static event lineChangedEventDelegate LineChanged;

        /// <summary>
        /// Only raiseEvent fires this event, always with "size".
        /// </summary>
        public delegate void panelSizeChangedEventDelegate(string action);
        public static event panelSizeChangedEventDelegate panelSizeChanged;

        public override string TableName { get; set; } = "HangerLines";
        public virtual string TableNameParts { get; set; } = "HangerParts";

        /// <summary>
        /// The default matches the synthetic gid that getHangerComponents puts in front when
        /// favorites exist; getHangers treats any gid containing "Favorites" as a request for the
        /// favorites list.
        /// </summary>
        public string HangerKitGid { get; set; } = "00Favorites";
        /// <summary>
        /// getHangers formats this with N2 and copies it as text into an ImageWidth column on every
        /// tile row.
        /// </summary>
        public double ImageWidth { get; set; } = 125;
        /// <summary>
        /// An empty string means no line is selected; read fills it with the first line, and the
        /// table-changed handler clears it.
        /// </summary>
        public string CurrentLineIdGid { get; set; } = "";
        public int numOfColumns { get; set; } = 5;

        public DataTable dtHangers { get; set; }
        public DataTable dtParts { get; set; }
        /// <summary>
        /// Checks only the cached table from read, not the database, so it is true until read has
        /// run; isEmptyCheck asks the database instead.
        /// </summary>
        public bool isEmpty
        {
            get
            {
                return dtHangers == null || dtHangers.Rows == null || dtHangers.Rows.Count == 0;
            }
        }

        public bool isPartsEmpty
        {
            get
            {
                return dtParts == null || dtParts.Rows == null || dtParts.Rows.Count == 0;
            }
        }

        /// <summary>
        /// Runs a fresh count query on every access; the cast expects the scalar to come back as a
        /// boxed long.
        /// </summary>
        public long count
        {
            get
            {
                return (long)SqlUtils.executeScalar("select count() from " + TableName);
            }
        }

        /// <summary>
        /// Removing the handler before adding it means this instance is subscribed only once, even
        /// if the constructor's pair of calls is repeated.
        /// </summary>
        public Hangers()
        {
            table.tableChangedEvent -= Table_tableChangedEvent;
            table.tableChangedEvent += Table_tableChangedEvent;
        }

        /// <summary>
        /// Returns the chosen columns of lines that are not soft-deleted, with no joins and without
        /// touching dtHangers.
        /// </summary>
        public DataTable readRaw()
        {
            return SqlUtils.read("select line_name,qty,hanger_kit_gid,element_id,notes,fabricate_hanger,user_modified,import_diameter,import_length,color_name from " + TableName + " where deleted_at is null;");
        }

        public DataTable readPartsRaw()
        {
            return SqlUtils.read("select component_gid,part_gid,length,diameter_id,d_code,l_code,equate,notes,qty from " + TableNameParts + " where deleted_at is null;");
        }

        /// <summary>
        /// Drops both caches and the selection so the next read reloads everything and selects the
        /// first line again.
        /// </summary>
        private void Table_tableChangedEvent(string action)
        {
            this.dtHangers = null;
            this.dtParts = null;
            this.CurrentLineIdGid = "";
        }

        /// <summary>
        /// Returns kit name to gid (column 1 becomes the key, column 0 the value) for every
        /// hanger-kit subcategory. When the configured favorites JSON holds at least one entry, a '
        /// Favorites' row with gid '00Favorites' is added through a union. Two kits with the same
        /// name make ToDictionary throw.
        /// </summary>
        internal Dictionary<string, string> getHangerComponents()
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();

            var favs = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(configNameSpace.config_vList.FavoriteHangers);
            string ss = "";
            if (favs != null && favs.Count > 0)
            {
                ss += "select '00Favorites' as gid, ' Favorites' as name,'00' as sort union ";
            }
            ss += "select s.gid,s.name,s.sort_order as sort from subcategory s " +
                    " join category cat on cat.gid=s.category_gid " +
                    " where e_type='" + ((int)Category.eCategoryType.HangerKits).ToString() + "' order by s.name;";
            DataTable dt = SqlUtils.read(ss);

            return dt.AsEnumerable().ToDictionary(row => row.Field<string>(1), row => row.Field<string>(0));
        }

       
        /// <summary>
        /// readParts sets this to the line_name of the parts it loaded; it keeps its old value when
        /// the line has no parts.
        /// </summary>
        public string LineId { get; internal set; }

        /// <summary>
        /// Builds the keypad tile rows for the selected kit, or for the favorites list. Each row
        /// gets an image path (folder plus png_default), a caption that is filled only for one
        /// specific default image, and a pin or unpin image. When sourceIsRevit is true, only
        /// components that have a map row with a family_name are kept.
        /// </summary>
        public DataTable getHangers(bool sourceIsRevit)
        {
            var favs = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(configNameSpace.config_vList.FavoriteHangers) ?? new List<string>();
            string imageWidth = this.ImageWidth.ToString("N2");
            var dir = configNameSpace.config_vList.vikingStockListingData + "\\images\\hangers\\";
            string ss = "select '" + sqlText(dir) + "'||png_default as png,k.component_gid as gid,iif(png_default='cynotor.png',c.name,'') as txt ,'' as fav_image," +
                "'" + imageWidth + "' as ImageWidth, m.family_name,m.type_name " +
                "  from " + table.componentKeyPad.TableName + " k " +
                "left join components c on c.gid=k.component_gid " +
                " join subcategory s on c.subcategory_gid=s.gid " +
                " join category cat on cat.gid=s.category_gid " +
                " left join map m on m.component_gid=c.gid ";
            // The favorites branch needs both a "Favorites" gid and a non-empty list; with
            // "00Favorites" and no favorites, the subcategory filter looks for gid '00Favorites'
            // instead.
            if (!this.HangerKitGid.Contains("Favorites") || favs.Count == 0)
            {
                ss += " where cat.e_type='" + ((int)Category.eCategoryType.HangerKits).ToString() + "' and s.gid='" + sqlText(this.HangerKitGid) + "'";
            }
            else
            {
                // Example: favorites ["a","b"] join to a','b, and the surrounding quotes turn that
                // into in ('a','b').
                string idList = string.Join("','", favs.Select(sqlText));
                ss += " where c.gid in ('" + idList + "') ";
            }
            // Safe to start with "and" because both branches above have already written a where
            // clause.
            if (sourceIsRevit)
            {
                ss += " and m.family_name is not null ";
            }

            ss += "  order by png_default;";

            DataTable dt = SqlUtils.read(ss);

            // Pin state is set after the query because favorites live in config, not in the
            // database; the cast needs every gid to be non-null.
            foreach (DataRow row in dt.Rows)
            {
                string gid = (string)row["gid"];
                row["fav_image"] = (favs.Contains(gid)) ? configCommon.pinPng : configCommon.unPinPng;
            }
            return dt;

        }

        /// <summary>
        /// Passes noEvent=true so insert does not raise LineChanged, then raises "insert" once
        /// here; fromRevit=true turns on the takeout step in setHangerLength.
        /// </summary>
        internal void insertFromRevit(string gidKit, long elementId = 0, double pipeDiameters = 0, double rodLength = 0, bool tightToPipe = false, double TrapezeRodLength1 = 0, double TrapezeRodLength2 = 0, double TrapezeLength = 0)
        {
            insert(gidKit, "", true, elementId, pipeDiameters, rodLength, tightToPipe, true, TrapezeRodLength1, TrapezeRodLength2, TrapezeLength);
            LineChanged?.Invoke("insert");
        }

        /// <summary>
        /// A blank lineName gets its name from utils.nextLineName. The line row is written and
        /// selected before its parts are copied. Every length and the diameter are multiplied by 12
        /// before insertParts; for example, rodLength 2.5 arrives as 30. The line is then validated
        /// and its elementId added to AllHangers; the default 0 from manual inserts is added as
        /// well, and the set keeps one copy.
        /// </summary>
        internal string insert(string gidKit, string lineName = "", bool noEvent = false, long elementId = 0, double pipeDiameters = 0, double rodLength = 0, bool tightToPipe = false, bool fromRevit = false, double TrapezeRodLength1 = 0, double TrapezeRodLength2 = 0, double TrapezeLength = 0)
        {
            var name = lineName == "" ? utils.nextLineName(this.TableName, CurrentLineIdGid) : lineName;
            string gid = Guid.NewGuid().ToString();
            SqlUtils.executeScalar("Insert into " + this.TableName + " (gid, line_name, hanger_kit_gid,element_id)" +
                "values ('" + gid + "','" + sqlText(name) + "','" + sqlText(gidKit) + "','" + (elementId).ToString() + "') ");
            CurrentLineIdGid = gid;
            insertParts(gid, gidKit, rodLength * 12, pipeDiameters * 12, tightToPipe, fromRevit, TrapezeRodLength1 * 12, TrapezeRodLength2 * 12, TrapezeLength * 12);

            Validate.validateHangerLine(gid, true);
            if (!noEvent)
            {
                LineChanged?.Invoke("insert");
            }
            AllHangers.Add(elementId);
            return gid;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' literal; for example 3'
        /// becomes 3''. Null stays null, and joining null into a C# string adds nothing.
        /// </summary>
        private static string sqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Wraps a column name taken from part codes in double quotes and doubles any quote inside
        /// it; for example D2 becomes "D2".
        /// </summary>
        private static string sqlName(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Copies every row that componentHangerKits holds for the kit into the parts table in one
        /// INSERT…SELECT. Each copy gets a random hex id in GUID layout, with 4 at the version
        /// position and one of 8, 9, a or b at the variant position. Null codes become '' so the
        /// later comparisons with '' hold, and length starts at 0.
        /// </summary>
        private string insertPartsSql(string lineGid, string kitGid)
        {
            return "INSERT INTO " + TableNameParts + " (gid, hanger_line_gid, component_gid, part_gid, labor_gid, labor_where, d_code, l_code, equate, length, takeout_a, takeout_b, qty)" +
                   " SELECT lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)),2) || '-' || substr('89ab',abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)),2) || '-' || hex(randomblob(6))), '" + sqlText(lineGid) + "', part_component_gid, component_part_gid, COALESCE(labor_gid, ''), COALESCE(labor_where, ''), COALESCE(d_code, ''), COALESCE(l_code, ''), COALESCE(equate, ''), 0, COALESCE(takeout_a, ''), COALESCE(takeout_b, ''), qty" +
                   " FROM " + table.componentHangerKits.TableName +
                   " WHERE component_gid = '" + sqlText(kitGid) + "';";
        }

        /// <summary>
        /// After the copy, an l_code that is a plain positive number becomes that part's fixed
        /// length; for example l_code "6" sets length 6. Codes such as L1, TR1, TR2 and T are
        /// skipped because setHangerLength fills them from its arguments. Text that
        /// convert.checkString does not report as eNone, and values of 0 or less, are left alone.
        /// </summary>
        public void insertParts(string lineGid, string kitGid, double rodLength, double pipeDiameter, bool tightToPipe = false, bool fromRevit = false, double trapezeRodLength1 = 0, double trapezeRodLength2 = 0, double trapezeLength = 0)
        {
            SqlUtils.executeScalar(insertPartsSql(lineGid, kitGid));

            var dt = SqlUtils.read("SELECT gid, l_code FROM " + this.TableNameParts + " WHERE hanger_line_gid = '" + sqlText(lineGid) + "' AND l_code IS NOT NULL AND l_code != '';");
            foreach (DataRow row in dt.Rows)
            {
                string l_code = (string)row["l_code"];
                string gid = (string)row["gid"];
                if (l_code == "L1" || l_code == "L" || l_code == "LL" || l_code == "TR1" || l_code == "TR2" || l_code == "T")
                    continue;
                if (convert.checkString(l_code, out double length) == Messages.eNumber.eNone && length > 0)
                {
                    Update.saveNowProject(TableNameParts, "length", length, " where gid='" + sqlText(gid) + "'");
                }
            }

            // Calls the shared table.hangers instance, not this one.
            table.hangers.setHangerLength(lineGid, rodLength, pipeDiameter, tightToPipe, fromRevit, trapezeRodLength1, trapezeRodLength2, trapezeLength);
        }

        /// <summary>
        /// Creates a new line with a new gid and the next line name, copying kit, fabricate flag,
        /// color and user_modified but not element_id, qty or notes, then copies every part row
        /// under the new line. The casts throw if any of these columns is null in the source rows.
        /// </summary>
        internal void duplicateHanger(DataRow dr)
        {
            string newLineGid = System.Guid.NewGuid().ToString();
            string newLineName = utils.nextLineName(this.TableName, CurrentLineIdGid);

            string ss = "INSERT INTO " + this.TableName + " ('gid', 'line_name', 'hanger_kit_gid' ,'fabricate_hanger','color_name','user_modified') VALUES('" +
                newLineGid + "', '" +
                sqlText(newLineName) + "','" + sqlText((string)dr["hanger_kit_gid"]) + "','" + ((long)dr["fabricate_hanger"]).ToString() + "','" + sqlText((string)dr["color_name"]) + "','" + ((long)dr["user_modified"]).ToString() + "');";
            SqlUtils.executeScalar(ss);

            ss = "Select * from " + TableNameParts + " where hanger_line_gid='" + sqlText((string)dr["gid"]) + "';";
            DataTable dt = SqlUtils.read(ss);

            // All part inserts go out as one batch inside a transaction; the line row above was
            // written by a separate statement.
            ss = "begin transaction;";
            foreach (DataRow drx in dt.Rows)
            {
                var piece_gid = System.Guid.NewGuid().ToString();
                ss += "INSERT INTO " + TableNameParts + " ('gid', 'hanger_line_gid', 'component_gid', 'part_gid', 'length', 'length_str', 'diameter_id','qty'," +
                    " 'd_code','l_code','equate','takeout_a','takeout_b') VALUES('" +
                    piece_gid + "', '" +
                    newLineGid + "','" + sqlText((string)drx["component_gid"]) + "', '" + sqlText((string)drx["part_gid"]) + "', '" + ((double)drx["length"]).ToString() + "'," +
                    " '" + ComponentCommon.fixText((string)drx["length_str"]) + "', '" + ((long)drx["diameter_id"]).ToString() + "','" + ((long)drx["qty"]).ToString() + "'," +
                    " '" + sqlText((string)drx["d_code"]) + "', '" + ComponentCommon.fixText((string)drx["l_code"])
                    + "', '" + sqlText((string)drx["equate"]) + "', '" + sqlText((string)drx["takeout_a"]) + "', '" + sqlText((string)drx["takeout_b"]) + "' ); ";
            }

            ss += "commit;";
            SqlUtils.executeScalar(ss);
            // The copy becomes the current line before the event fires, so listeners see it.
            CurrentLineIdGid = newLineGid;
            LineChanged?.Invoke("duplicate");
        }

        /// <summary>
        /// Adds one part to the current line with empty component_gid, length and length_str. By
        /// default l_code is "LL" and d_code "DD" unless prompting is turned off, which leaves them
        /// empty. For parts whose subcategory type_code is 1001, the codes become "L" and "==" and
        /// the part's own d1 is stored as the diameter. The same transaction sets user_modified=1
        /// on the line.
        /// </summary>
        internal void insertSelectedPart(string componentPartGid, bool promptForLength = true, bool promptForDiameter = true)
        {
            string ss;
            string hangerL = promptForLength ? "LL" : "";
            string hangerD = promptForDiameter ? "DD" : "";
            string dd = "";
            string gid = System.Guid.NewGuid().ToString();

            ss = "select cp.d1,s.type_code from components_parts cp " +
                " left join components c on c.gid=cp.component_gid " +
                " left join subcategory s on s.gid=c.subcategory_gid " +
                " where cp.gid='" + sqlText(componentPartGid) + "';";

            DataTable dt = SqlUtils.read(ss);
            if (dt != null && dt.Rows.Count > 0)
            {
                var dr = dt.Rows[0];
                // A missing type_code from the left joins would make this cast throw.
                if ((long)dr["type_code"] == 1001)
                {
                    hangerL = "L";
                    hangerD = "==";
                    dd = dr["d1"].ToString();
                }
            }

            string equate = "";

            ss = "begin transaction;" +
                "INSERT INTO " + TableNameParts + " ('gid', 'hanger_line_gid', 'component_gid', 'part_gid', 'length', 'length_str', 'diameter_id'," +
                " 'd_code','l_code','equate') VALUES('" +
                gid + "', '" + sqlText(CurrentLineIdGid) + "','', '" + sqlText(componentPartGid) + "', '','', '" + sqlText(dd) + "'," +
                "'" + hangerD + "', '" + hangerL + "', '" + equate + "' ); ";
            ss += "update " + this.TableName + " set user_modified=1 where gid='" + sqlText(CurrentLineIdGid) + "';" +
                "commit;";
            SqlUtils.executeScalar(ss);
            LineChanged?.Invoke("insert");
        }

        /// <summary>
        /// Looks up the line's element id before the cascade delete so it can be taken out of
        /// AllHangers, then revalidates all lines and raises "delete".
        /// </summary>
        internal void delete(string gid)   //called from userControl to delete a line from ANY button, not this line.
        {
            var el = SqlUtils.executeScalar("select element_id from " + TableName + " where gid='" + sqlText(gid) + "';");
            if (el != null)
            {
                Hangers.AllHangers.Remove((long)el);
            }
            Update.cascadeDeleteProject(TableName, new List<string> { gid });
            Validate.validateHangerLines();
            LineChanged?.Invoke("delete");
        }

        /// <summary>
        /// Unlike delete, this runs no validation; it only raises "delete".
        /// </summary>
        internal void deletePart(string gid)
        {
            Update.cascadeDeleteProject(TableNameParts, new List<string> { gid });
            LineChanged?.Invoke("delete");
        }

        /// <summary>
        /// Saves straight to the database; no event is raised and no cache is updated.
        /// </summary>
        internal void setLineFieldValue(string gid, string fieldName, object value)
        {
            Update.saveNowProject(TableName, fieldName, value, " where gid='" + sqlText(gid) + "'");
        }

        /// <summary>
        /// length_str expects a double: it saves the numeric length, saves the feet text made from
        /// it, and puts that text into the row. qty expects a string: it saves the value,
        /// re-resolves dependent parts, and raises "qtychanged". Any other field is saved as a
        /// string. A value of the wrong type makes the cast throw.
        /// </summary>
        internal void setLineFieldValueParts(DataRow dr, string gid, string fieldName, object value)
        {
            switch (fieldName)
            {
                case "length_str":
                    dr.BeginEdit();
                    Update.saveNowProject(TableNameParts, "length", (double)value, " where gid='" + sqlText(gid) + "'");
                    string lengthStr = convert.DoubleToFeetString((double)value);
                    Update.saveNowProject(TableNameParts, fieldName, lengthStr, " where gid='" + sqlText(gid) + "'");
                    dr[fieldName] = lengthStr;
                    dr.EndEdit();
                    break;
                case "qty":
                    Update.saveNowProject(TableNameParts, fieldName, (string)value, " where gid='" + sqlText(gid) + "'");
                    fixSubordinates(dr);
                    dr.EndEdit();
                    LineChanged?.Invoke("qtychanged");
                    break;
                default:
                    Update.saveNowProject(TableNameParts, fieldName, (string)value, " where gid='" + sqlText(gid) + "'");
                    break;
            }
        }

        /// <summary>
        /// Counts non-null line_name values over all rows, deleted ones included, so soft-deleted
        /// lines make the table count as not empty.
        /// </summary>
        public bool isEmptyCheck()
        {
            object ob = SqlUtils.executeScalar("select count(line_name) from " + this.TableName + ";");

            return (ob == null || (long)ob == 0);
        }

        /// <summary>
        /// Loads the line grid. The kit name prefers import_desc over the component name, and empty
        /// error columns are added for validation to fill. The inner join leaves out lines whose
        /// kit component is missing. The result is cached in dtHangers, the first line is selected
        /// if none is, and "read" is raised.
        /// </summary>
        public DataTable read()
        {
            var dir = configNameSpace.config_vList.vikingStockListingData + "\\images\\hangers\\";
            string ss = "select hl.id,hl.gid,line_name,qty,IFNULL(import_desc, name) as hanger_kit_name,hanger_kit_gid,element_id,fabricate_hanger,hl.notes,color_name,user_modified," +
                " '' as error_text, '' as error_column_name , 0 as error_number " +
                configCommon.add_image + configCommon.del_image + configCommon.loc_image +
                " from '" + this.TableName + "' hl " +
                " join components c on c.gid=hanger_kit_gid " +
                " where deleted_at is null;";
            dtHangers = SqlUtils.read(ss);
            if (dtHangers.Rows.Count > 0 && CurrentLineIdGid == "")
            {
                CurrentLineIdGid = (string)dtHangers.Rows[0]["gid"];
            }
            LineChanged?.Invoke("read");

            return dtHangers;

        }

        /// <summary>
        /// Like read, but with a picture path that uses png_defined when it is not '' and
        /// png_default otherwise. fabIt keeps only lines with fabricate_hanger = '1'. The join to
        /// components_keypad leaves out kits that have no keypad row. No cache or event is touched.
        /// </summary>
        internal DataTable read2(bool fabIt)
        {
            var dir = configNameSpace.config_vList.vikingStockListingData + "\\images\\hangers\\";
            string ss = "select hl.gid,line_name,qty, name,hanger_kit_gid,element_id,user_modified,hl.notes," +
                " '' error_text, '' error_column_name , 0 as error_number, " +
                "'" + sqlText(dir) + "' || IIF(png_defined is not '',png_defined,png_default) as png  " +
                " from '" + this.TableName + "' hl " +
                " join components c on c.gid=hanger_kit_gid " +
                " join components_keypad k on c.gid=k.component_gid " +
                " where deleted_at is null " + (fabIt ? " and fabricate_hanger = '1'" : "") + ";";
            DataTable dt = SqlUtils.read(ss);
            return dt;
        }

        /// <summary>
        /// When the line has no parts, the inner call returns null but dtParts is still the empty
        /// table it read, so DefaultView works.
        /// </summary>
        internal DataView readParts()
        {
            readParts(CurrentLineIdGid);
            return dtParts.DefaultView;
        }


        /// <summary>
        /// Loads one line's parts and builds common_name through nested iif in this order of
        /// preference: a labor row picked by gid, then fields parsed from labor_where, then fitting
        /// part and size, then pipe with diameter, then pipe component, and finally the part or
        /// component name. Soft-deleted parts, and parts of soft-deleted lines, are left out.
        /// </summary>
        internal DataTable readParts(string gid)
        {
            // Builds SQL that pulls the value of key='...' out of labor_where, or '' when the key
            // is absent. A space is put in front so the first key matches too, and so ' category='
            // does not match inside 'subcategory='. Example: with key "finish", skipLength is 6+3
            // to pass the space, = and quote, and the value runs up to the next quote.
            string lw(string key)
            {
                string whereClause = $"(' '||hp.labor_where)";
                string instrSql = $"instr({whereClause},' {key}=''')";
                int skipLength = key.Length + 3;
                return $"iif({instrSql}>0,\r\n                substr({whereClause},{instrSql}+{skipLength},\r\n                       instr(substr({whereClause},{instrSql}+{skipLength}),'''')-1),'')";
            }

            string ss;
            ss = $@"select cat.e_type,
    iif(pl.gid is not null,
        -- labor picked by gid (size comes from the resolved part_numbers_labor row)
        pl.category||' '||pl.subcategory||' '||pl.finish
            ||iif(cast(pl.schedule as text) in ('0',''),'',' Sch '||pl.schedule)
            ||'   '||ifnull(pls.imperial_desc,'')||'""',
    iif(ifnull(hp.labor_where,'')<>'',
        -- labor described by a where clause
        {lw("category")}||' '||{lw("subcategory")}||' '||{lw("finish")}
            ||iif({lw("schedule")} in ('0',''),'',' Sch '||{lw("schedule")}),
    -- Fitting with part/size
    iif({Category.fittingSql("cat")},p.name||' '||sc.short_name||'-'||c.name,
    -- pipe with diameter
    iif(hp.part_gid !='' and ({Category.pipeEtypeSql("ppcat")}),pps.imperial_desc||' '||ppcat.type||'-'||ppc.name,
    -- pipe without diameter (component)
    iif({Category.pipeEtypeSql("ptCat")},ptCat.type||'-'||ptC.name,
    -- part name or component name
    iif(ptc.name is null,p.name,ptc.name)))))) as common_name,
    hp.*, iif(s.imperial_desc is null,'',s.imperial_desc) as diameter_str, h.line_name, hanger_line_gid as line_gid,
    '' error_text, '' error_column_name, 0 as error_number
    {configCommon.del_image}
    from 'HangerParts' hp
    left join HangerLines h on h.gid=hanger_line_gid
    left join components_parts p on p.gid=hp.part_gid
    left join components c on c.gid=p.component_gid
    left join subcategory sc on sc.gid=c.subcategory_gid
    left join category cat on cat.gid=sc.category_gid
    -- pipe with diameter
    left join components_pipe pp on pp.gid=hp.part_gid
    left join components ppc on ppc.gid=pp.component_gid
    left join subcategory ppsc on ppsc.gid=ppc.subcategory_gid
    left join category ppcat on ppcat.gid=ppsc.category_gid
    left join sizes2 pps on pp.size_id=pps.id
    left join components ptC on ptC.gid=hp.component_gid
    left join subcategory ptS on ptS.gid=ptC.subcategory_gid
    left join category ptCat on ptCat.gid=ptS.category_gid
    left join sizes2 s on hp.diameter_id=s.id
    -- labor
    left join part_numbers_labor pl on pl.gid=hp.labor_gid and hp.labor_gid<>''
    left join sizes2 pls on pls.id=pl.d1
    where hp.deleted_at is null and h.deleted_at is null and hanger_line_gid='{sqlText(gid)}'";

            // rowMap is rebuilt as gid to row even when no rows come back.
            dtParts = SqlUtils.read(ss);

            rowMap = new Dictionary<string, DataRow>();


            if (dtParts.Rows.Count == 0)
            {
                return null; //no rows exist
            }

            LineId = "";
            foreach (DataRow row in dtParts.Rows)
            {
                LineId = (string)row["line_name"];
                rowMap[(string)row["gid"]] = row;
                // length_str is always rebuilt from the numeric length, and a zero length ("0'0")
                // shows as blank.
                string lengthStr = convert.DoubleToFeetString((double)row["length"]);
                row["length_str"] = (lengthStr == "0'0") ? "" : lengthStr;
            }


            return dtParts;
        }

        internal void raiseEvent()
        {
            Hangers.panelSizeChanged?.Invoke("size");
        }

        /// <summary>
        /// Returns all columns of lines that are not soft-deleted, in id order.
        /// </summary>
        public DataTable getAllLines()
        {
            string ss = "select *  from " + this.TableName + " where deleted_at is null" +
                " order by id";
            DataTable dt = SqlUtils.read(ss);
            return dt;
        }

        /// <summary>
        /// Maps gid to line_name; a repeated gid would make ToDictionary throw.
        /// </summary>
        public Dictionary<string, string> getAllLinesForList()
        {
            string ss = "select gid,line_name from " + this.TableName + " where deleted_at is null" +
                " order by line_name;";
            DataTable dt = SqlUtils.read(ss);

            var dictionary = dt.AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));

            return dictionary;
        }

        /// <summary>
        /// Static and shared by every instance; insert adds to it and delete removes from it.
        /// </summary>
        public static HashSet<long> AllHangers = new HashSet<long>();

        /// <summary>
        /// The inner join also drops parts whose line is soft-deleted; rows come in id order.
        /// </summary>
        internal DataTable getPieces(string gidLine)
        {
            string ss = "select hp.*, h.line_name, h.gid as line_gid from " + this.TableNameParts + " hp " +
                " join " + this.TableName + " h on h.gid=hp.hanger_line_gid " +
                " where hanger_line_gid='" + sqlText(gidLine) + "' and (hp.deleted_at is null and h.deleted_at is null) " +
                " order by id";
            DataTable dt = SqlUtils.read(ss);

            return dt;

        }

        /// <summary>
        /// Removes messages with eid below 500 for the given table name only.
        /// </summary>
        internal void clearAllErrors(string tableName)
        {
            string ss = "delete from messages where eid<500 and table_name='" + sqlText(tableName) + "';";
            SqlUtils.executeNonQuery(ss);

        }

        /// <summary>
        /// Clears messages stored against the line gid and against each of its part gids, because
        /// part messages keep the part gid in line_gid.
        /// </summary>
        internal void clearErrors(string lineGid)
        {
            string ss = "delete from messages where eid<500 and line_gid='" + sqlText(lineGid) + "';";

            ss += "delete from messages \n" +
                "  where eid<500 and line_gid in \n" +
                " ( select gid from hangerparts where hanger_line_gid='" + sqlText(lineGid) + "' );";
            SqlUtils.executeNonQuery(ss);
        }

        /// <summary>
        /// Finds the line by Revit element id. executeScalar takes the first match, so only one
        /// line is resized even if several share the id. It then revalidates that line and raises
        /// "update".
        /// </summary>
        internal void setHangerLength(long elementId, double length, double diameter, bool tightToPipe, bool fromRevit, double trapezeRodLength1, double trapezeRodLength2, double trapezeLength)
        {
            var gid = SqlUtils.executeScalar("select gid from " + TableName + " where element_id='" + elementId.ToString() + "' ");
            if (gid != null)
            {
                string linegid = gid.ToString();
                if (linegid != "")
                {
                    setHangerLength(linegid, length, diameter, tightToPipe, fromRevit, trapezeRodLength1, trapezeRodLength2, trapezeLength);
                    Validate.validateHangerLine(linegid, true);
                    LineChanged?.Invoke("update");
                }
            }
        }

        /// <summary>
        /// In one transaction: the D1 part gets the diameter's size id, and parts coded L1, TR1,
        /// TR2 and T get the matching lengths. Parts without a d_code take their diameter from the
        /// part's d1, or else from the pipe's size_id. Each D1 row then re-resolves its dependent
        /// parts.
        /// </summary>
        internal void setHangerLength(string gid, double length, double diameter, bool tightToPipe, bool fromRevit, double trapezeRodLength1, double trapezeRodLength2, double trapezeLength)
        {
            long sizeId;
            // An exact match on .375 uses size id 2 directly, without asking table.sizes.
            if (diameter == .375)
            {
                sizeId = 2;
            }
            else
            {
                sizeId = table.sizes.getSizeIdFromRevitDiameter(diameter, 0);
            }

            string lineGid = sqlText(gid);
            string ss = "begin transaction;\n";

            ss += "update HangerParts set diameter_id='" + sizeId.ToString() + "' where  d_code='D1' " +
                "and hanger_line_gid='" + lineGid + "'; \n";

            ss += "update HangerParts set length='" + length.ToString() + "' where  l_code = 'L1' " +
                " and hanger_line_gid='" + lineGid + "'\n;";

            ss += "update HangerParts set length='" + trapezeRodLength1.ToString() + "' where  l_code = 'TR1' " +
             " and hanger_line_gid='" + lineGid + "';\n";

            ss += "update HangerParts set length='" + trapezeRodLength2.ToString() + "' where  l_code = 'TR2' " +
             " and hanger_line_gid='" + lineGid + "';\n";

            ss += "update HangerParts set length='" + trapezeLength.ToString() + "' where  l_code = 'T' " +
             " and hanger_line_gid='" + lineGid + "';\n";


            ss += "update HangerParts set diameter_id = \n" +
                "COALESCE((select d1 from components_parts where gid = HangerParts.part_gid), (select size_id from components_pipe where gid = HangerParts.part_gid)) \n" +
                "  where hanger_line_gid='" + lineGid + "' and (d_code is null or d_code='') and part_gid is not null and part_gid!=''; ";

            ss += " commit;";

            SqlUtils.executeNonQuery(ss);

            // Rows are read back after the commit so fixSubordinates works on the stored values;
            // it still gets sizeId passed in.
            ss = " select * from hangerParts where hanger_line_gid ='" + lineGid + "' and  d_Code='D1' ;";
            var dd = SqlUtils.read(ss);
            foreach (DataRow row in dd.Rows)
            {
                fixSubordinates(row, sizeId);
            }


            // Only the D1 code is handled. The first part linked to a components_parts row with
            // length > 0 gives the takeout: length when not tight to pipe, length2 when tight.
            // Parts whose takeout_a (or takeout_b) is 'D1' get length minus takeout. Example: 30 -
            // 1.5 is stored as "28.50". When the result would be 0 or less, nothing changes.
            if (fromRevit)
            {
                int n = 1;
                string takeoutSql = " select cp.gid,cp.length,cp.length2 from components_parts cp " +
                    "join hangerParts hp on hp.part_gid=cp.gid " +
                    "where hanger_line_gid ='" + lineGid + "' and d_code ='D" + (n).ToString() + "' and" +
                    " (cp.length>0 );";
                var takeoutParts = SqlUtils.read(takeoutSql);
                foreach (DataRow row in takeoutParts.Rows)
                {
                    try
                    {
                        if (!tightToPipe)
                        {
                            double takeout = (double)row["length"];
                            if (length - takeout > 0)
                            {
                                takeoutSql = "update hangerParts set length='" + (length - takeout).ToString("N2") + "' " +
                                    "where hanger_line_gid ='" + lineGid + "' and takeout_a='D" + (n).ToString() + "';";
                                SqlUtils.executeNonQuery(takeoutSql);
                            }

                        }
                        else
                        {
                            double takeout = (double)row["length2"];
                            if (length - takeout > 0)
                            {
                                takeoutSql = "update hangerParts set length='" + (length - takeout).ToString("N2") + "' " +
                                    "where hanger_line_gid ='" + lineGid + "' and takeout_b='D" + (n).ToString() + "';";
                                SqlUtils.executeNonQuery(takeoutSql);
                            }
                        }
                        // Returns after the first row, so any further takeout rows are not used;
                        // an exception also ends the method without any message.
                        return;
                    }
                    catch
                    {
                        return;
                    }
                }
            }

        }


        /// <summary>
        /// For each part marked equate '?', copies the qty of the line's D1 part when both parts
        /// share the same d2, and sets 0 otherwise. Example: D1 has qty 2 and d2 5; a '?' part with
        /// d2 5 gets 2, and one with d2 7 gets 0. Nothing changes unless exactly one D1 part
        /// exists.
        /// </summary>
        private void processEquate(string hangerLineGid)
        {
            string ss = " select cp.d1,cp.d2,hangerParts.gid,qty  from hangerParts " +
                    "join components_parts  cp on cp.gid=part_gid " +
                    "where hanger_line_gid ='" + sqlText(hangerLineGid) + "' and equate='?' ;";

            DataTable dt = SqlUtils.read(ss);
            foreach (DataRow row in dt.Rows)
            {
                {
                    long d2 = (long)row["d2"];

                    string d1Sql = " select cp.d2,qty from hangerParts " +
                        "join components_parts  cp on cp.gid=part_gid " +
                        "where hanger_line_gid ='" + sqlText(hangerLineGid) + "' and d_code='D1' ;";
                    DataTable dt2 = SqlUtils.read(d1Sql);
                    if (dt2.Rows.Count == 1)    //just in case
                    {
                        {
                            DataRow row2 = dt2.Rows[0];
                            long d1Qty = (long)row2["qty"];
                            long d1D2 = (long)row2["d2"];
                            var qty = d2 == d1D2 ? d1Qty : 0;
                            Update.saveNowProject(TableNameParts, "qty", qty, " where gid='" + sqlText((string)row["gid"]) + "'");
                        }
                    }
                }

            }
        }


        /// <summary>
        /// dr is the driving part; with no diameterId given, its stored diameter_id is used. Rows
        /// with a blank d_code or component_gid return at once. Every exception is logged as a
        /// warning rather than thrown.
        /// </summary>
        internal void fixSubordinates(DataRow dr, long diameterId = -1)
        {
            try
            {
                if (diameterId == -1)
                {
                    diameterId = (long)dr["diameter_id"];
                }
                //this method fixes the child rods when the diameter of a row changes.

                table.sizes.getValue(diameterId);

                string dcode = (string)dr["d_code"];

                if (dcode.Trim().Length == 0) return;

                string component_gid = (string)dr["component_gid"];
                if (component_gid.Trim().Length == 0) return;

                string hanger_line_gid = (string)dr["hanger_line_gid"];

                //we need to delete the mismatched diameter message if there is one

                SqlUtils.executeNonQuery("delete from " + table.messages.TableName + "  where line_gid='" + sqlText(hanger_line_gid) + "' and eid='" + (long)Messages.eNumber.eInvalidHangerDiameter + "'");


                DataTable dt = SqlUtils.read("select * from " + this.TableNameParts + " where hanger_line_gid='" + sqlText(hanger_line_gid) + "';");
                // Example: driver code D1 gives the prefix "=D1.", so dependent rows carry codes
                // like "=D1.D2".
                string s = "=" + dcode.Trim() + ".";
                foreach (DataRow row in dt.Rows)
                {
                    string subcode = (string)row["d_code"];
                    string strLaborWhere = (row["labor_where"] is DBNull) ? "" : (string)row["labor_where"];

                    // Labor rows: the text after the prefix names a components_parts column. It is
                    // read for the driver's component at the driver's diameter, and the result
                    // selects both the labor row (labor_where plus d1) and the diameter.
                    if (strLaborWhere.Trim().Length > 0 && subcode.Trim().StartsWith(s))
                    {
                        // label code is "diam" labels for hangers. "category='Insert' and subcategory='NPS' and finish='Medium Door' and schedule='0' and diam='D2'"
                        // The subcode will be the 'D2' or another attribute to send to the laborWhere filter
                        string keyVal = subcode.Trim().Substring(s.Length);
                        long newDiameterId = diameterId;
                        // A key of D1 keeps the driver's diameter and skips the lookup; when the
                        // lookup finds no part at that diameter, the row is skipped.
                        if (!keyVal.Equals("D1", StringComparison.OrdinalIgnoreCase))
                        {
                            // attribute applies to the component 
                            var obDiamTest = SqlUtils.executeScalar("select " + sqlName(keyVal) + " from " + table.componentParts.TableName + " where component_gid='" + sqlText(component_gid) + "' and d1='" + diameterId + "';");
                            if (obDiamTest == null) continue;
                            newDiameterId = (long)obDiamTest;
                        }
                        string selectedLaborGid = table.componentHangerKits.findLaborGid(strLaborWhere + " and d1=" + newDiameterId);
                        var ss = "update " + this.TableNameParts + " set labor_gid='" + sqlText(selectedLaborGid) + "', diameter_id='" + newDiameterId + "' where gid='" + sqlText(row["gid"].ToString()) + "';";
                        SqlUtils.executeScalar(ss);
                        continue;
                    }



                    if (subcode.Trim().StartsWith(s))
                    {
                        string d1 = subcode.Substring(s.Length);
                        var ob = SqlUtils.executeScalar("select " + sqlName(d1.Trim()) + " from " + table.componentParts.TableName + " where component_gid='" + sqlText(component_gid) + "' and d1='" + diameterId.ToString() + "';");
                        // When no part of the driver's component exists at this diameter, the
                        // whole method returns, so rows after this one are not processed; a fatal
                        // log is written only if the line itself cannot be found.
                        if (ob == null)
                        {
                            DataTable dx = SqlUtils.read("Select * from '" + this.TableName + "' where gid='" + sqlText(hanger_line_gid) + "';");
                            if (dx.Rows.Count == 0)
                            {
                                log.fatal(log.eApp.vListAll, "hanger.fixSubordinates() hanger line was not found:" + hanger_line_gid, true);
                            }
                            return;
                        }
                        long nextDiameterId = (long)ob;
                        var name = table.components.getName(component_gid) ?? "Unknown";
                        string partGid = table.componentParts.getPartGid((string)row["component_gid"], nextDiameterId);
                        // The dependent component has no part at the derived diameter, so an
                        // invalid-diameter message naming the component and code is logged against
                        // the line.
                        if (partGid == "")   //partGid is empty because the next part or label was not found.
                                             //this means that D1 cannot be used on this component to set the length.
                        {
                            DataTable dtx = SqlUtils.read("Select * from " + this.TableName + " where gid='" + sqlText(hanger_line_gid) + "';");
                            if (dtx.Rows.Count == 0)
                            {
                                log.fatal(log.eApp.vListAll, "hanger.fixSubordinates() 2 hanger line was not found:" + hanger_line_gid, true);
                                return;
                            }
                            table.messages.log(Messages.eNumber.eInvalidPartDiameter, (string)dtx.Rows[0]["line_name"], string.Format(Messages.MessageText[Messages.eNumber.eInvalidPartDiameter].Msg, name, d1), (long)dtx.Rows[0]["element_id"], (string)dr["hanger_line_gid"], "diameter_str", this.TableNameParts);
                        }
                        else
                        {
                            SqlUtils.executeScalar("update " + this.TableNameParts + " set part_gid='" + sqlText(partGid) + "',diameter_id='" + nextDiameterId.ToString() + "' where gid='" + sqlText(row["gid"].ToString()) + "';");
                        }
                        continue;
                    }
                    else if (dcode.Trim() == subcode)
                    {
                        string partGid = table.componentParts.getPartGid((string)row["component_gid"], diameterId);
                        SqlUtils.executeScalar("update " + this.TableNameParts + " set part_gid='" + sqlText(partGid) + "' where gid='" + sqlText(row["gid"].ToString()) + "';");
                        processEquate((string)row["hanger_line_gid"]);
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListAll, ex.Message);
            }
        }

        /// <summary>
        /// Lets other classes raise the static LineChanged event.
        /// </summary>
        internal void LineChangedEx(string action)
        {
            LineChanged?.Invoke(action);
        }

        /// <summary>
        /// Deletes every line tied to the element through table.hangers.delete, each of which
        /// raises "delete", then raises one "update". Failures are logged as warnings.
        /// </summary>
        internal void deleteElement(long e)
        {
            try
            {
                var dtl = SqlUtils.getList("select gid from " + this.TableName + " where element_id='" + e.ToString() + "';");
                if (dtl.Count > 0)
                {
                    foreach (string row in dtl)
                    {
                        table.hangers.delete(row);
                    }
                    LineChanged?.Invoke("update");
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListAll, "frame weldLine.BtnDelete_MouseDown() ex:" + ex.Message);
            }
        }

        /// <summary>
        /// Maps a part gid to its line gid. When no part matches, or the part's line gid is empty,
        /// the input comes back unchanged, so passing a line gid returns it as is.
        /// </summary>
        internal string getLineGid(string gid)
        {

            var row = SqlUtils.executeScalar("select hanger_line_gid from " + this.TableNameParts + " where gid='" + sqlText(gid) + "';");
            if (row == null) return gid; //maybe it is already is hanger_gid

            if ((string)row != "")
            {
                return (string)row;
            }
            return gid;  //it might already be a hanger_gid

        }
    }
}
