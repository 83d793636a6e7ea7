/*
 * Reads and changes component-part rows (the table named by TableName, components_parts by
 * default) and the map_parts and part_numbers rows tied to them, using SQL text built here and run
 * through SqlUtils. Single-row properties read and write whichever DataRow was last passed to
 * setRow, so setRow must come first. The query methods return DataTables, dictionaries or strings
 * for grids and pickers, and fill dtFilteredList for name search. insert, delete and
 * setLineFieldValue send their changes straight to the database and then raise the static
 * changedEvent so listeners can reload. Text arguments go through sqlText before they are placed
 * inside quoted SQL literals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows.Forms;
using BelsaVia;
using configNameSpace;
using vListUtils;

namespace vListData
    {
   
    public class ComponentParts
        {
        public DataTable dt { get; set; }
        /// <summary>
        /// The current row that the SizeId, GID, ComponentGID, SizeText, SizeValue and Length
        /// properties read and write; it stays null until setRow is called.
        /// </summary>
        DataRow   row;
        public DataView dv;
        /// <summary>
        /// Filled by filter() with gid, component_gid and part_name; a search with no words leaves
        /// the previous contents in place.
        /// </summary>
        public DataTable dtFilteredList ;
        public long SizeId
            {
            // The direct cast requires a long in size_id; a DBNull value makes it throw
            // InvalidCastException.
            get { return (long)row["size_id"]; }
            set { write("size_id", value); }
            }
        public string GID
            {
            get { return (string)row["gid"]; }
            }

        public string ComponentGID
            {
            get { return (string)row["component_gid"]; }
            set { write("component_gid", value); }
            }

        public string SizeText
            {
            get { return (string)row["size_text"]; }
            // This setter assigns directly and skips the equality check that write performs.
            set { row["size_text"] = value; }
            }

        public double SizeValue
            {
            get { return (double)row["size_value"]; }
            set { row["size_value"] = value; }
            }

        public string  Length
            {
            // The null-conditional index returns null when no row has been set, instead of
            // throwing.
            get { return (string)row?["length"]; }
            set { write("length", value); }
            }
        public long SelectedId { get; internal set; }

        /// <summary>
        /// Every query that concatenates TableName follows an override of this property, but
        /// several methods below name components_parts directly and ignore it.
        /// </summary>
        public  virtual string TableName {
            get;
            set;
            }
            = "components_parts";
        public ComponentParts() {
            vList.helpers.fileManager.projectChangedEvent += fileManager_projectChangedEvent;
            }
        private  void fileManager_projectChangedEvent(string action, bool bInitial) {
            }
        /// <summary>
        /// Assigns only when the stored value differs. For example, if row["length"] already equals
        /// 10.0, write("length", 10.0) returns without touching the row. A DBNull cell is never
        /// Equal to a non-null value, so it is always overwritten.
        /// </summary>
        private void write(string index, object newVal) {
            if (row[index].Equals(newVal)) {
                return;
                }
            row[index] = newVal;
            }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal, e.g. O'Brien
        /// becomes O''Brien; a null input returns null, which concatenates as empty text.
        /// </summary>
        static string sqlText(string value)
            {
            return value?.Replace("'", "''");
            }

        public  void setRow(DataRow r)
            {
            row = r ;
            }

        /// <summary>
        /// Returns the grid rows for one component. First it picks four extra computed columns:
        /// enable_part_number, disable_row, del_image and add_image. Then it joins the part to its
        /// sizes, component, subcategory and part numbers, and fills the two length display
        /// strings.
        /// </summary>
        public virtual DataTable readAll(string componentgId)
            {
            string showHideRows;
            string sDisable_part_number;
            string sDeleteIcon;
            string addIcon;
            // Uses the open project's location when a project is loaded, otherwise the configured
            // fabrication location.
            string FabLocationGid = table.project== null ? config_vList.FabLocationGid : table.project.Location ;
            string ZenvizoLocationGid = config_vList.VikingLocation;

            // Owner "V": every row is enabled and shows both icons. The CSR branch and the final
            // else branch build identical text, enabling and showing the delete icon only for rows
            // whose cp.owner is 'U'. When the two configured locations are equal, everything is
            // disabled and no icons are shown.
            if (config_vList.CurrentOwner == "V")
                {
                sDisable_part_number = " , 1 as " + "enable_part_number \n";
                showHideRows = " , 1 as " + "disable_row \n";
                addIcon      = " , '" + configCommon.addPng + "' add_image ";
                sDeleteIcon  = " , '" + configCommon.delPng + "' as " + "del_image ";
                }
            else if (config_vList.isCSRMode && config_vList.VikingLocation != config_vList.FabLocationGid) {
                sDisable_part_number = " , IIF(cp.owner='U', 1, 0) as " + "enable_part_number \n";
                showHideRows         = " , IIF(cp.owner='U', 1, 0) as " + "disable_row \n";
                addIcon              = " , '" + configCommon.addPng + "' add_image ";
                sDeleteIcon          = " , IIF(cp.owner='U', '" + configCommon.delPng + "', null) as " + "del_image ";
                }
            else if (config_vList.VikingLocation== config_vList.FabLocationGid )
                {
                sDisable_part_number = " , 0 as " + "enable_part_number \n";
                showHideRows         = " , 0 as " + "disable_row \n";
                addIcon              = " , null add_image ";
                sDeleteIcon          = " , null as " + "del_image ";
                }
            else
                {
                sDisable_part_number = " , IIF(cp.owner='U', 1, 0) as " + "enable_part_number \n";
                showHideRows         = " , IIF(cp.owner='U', 1, 0) as " + "disable_row \n";
                addIcon              = " , '" + configCommon.addPng + "' add_image ";
                sDeleteIcon          = " , IIF(cp.owner='U', '" + configCommon.delPng + "', null) as " + "del_image ";
                }

            // pn is the part number at the fabrication location and pnv the one at the other
            // configured location; COALESCE prefers pn, so a fab-location number hides the other.
            // Rows are kept only if owned by 'V' or if they have a fab-location part number.
            // length_str and length_str2 start empty and are filled by the loop below.
            DataTable parts = SqlUtils.read(" select '" + config_vList.CurrentOwner + "' as current_user, '' as length_str, '' as length_str2,\n COALESCE(pn.gid, pnv.gid) as part_number_gid,\n cp.gid as component_part_gid,\n COALESCE(pn.owner, pnv.owner, cp.owner) as owner,\ncp.*,\n COALESCE(pn.part_number, pnv.part_number, '') as part_number,\n IFNULL(s1.imperial_desc, '') as d1str, \n IFNULL(s2.imperial_desc, '') as d2str, \n IFNULL(s3.imperial_desc, '') as d3str, \n IFNULL(s4.imperial_desc, '') as d4str, \n cp.gid as cp_gid,\n sc.short_name||' '||c.name||' '||cp.name as full_name,\n'0' as hideRow \n" +
                sDisable_part_number +
                showHideRows +
                sDeleteIcon +
                addIcon + 
                " from '" + TableName + "' cp " +
                " left join sizes2 as s1 on s1.id=d1 \n" +
                " left join sizes2 as s2 on s2.id=d2 \n" +
                " left join sizes2 as s3 on s3.id=d3 \n" +
                " left join sizes2 as s4 on s4.id=d4 \n" +

                " left join components c on c.gid=cp.component_gid \n" +
                " left join subcategory sc on sc.gid=c.subcategory_gid \n"+
                " left join part_numbers pn  on pn.component_part_gid=cp.gid  and pn.location_gid='" + FabLocationGid + "' \n" +
                " left join part_numbers pnv on pnv.component_part_gid=cp.gid and pnv.location_gid='" + ZenvizoLocationGid + "' \n" +
                " left join locations loc on loc.gid='" + FabLocationGid + "' \n" +
                " where cp.component_gid= '" + sqlText(componentgId) + "' \n" +
                " AND (cp.owner = 'V' OR pn.gid IS NOT NULL) \n" +
                " order by s1.imperial_val, s2.imperial_val, s3.imperial_val, s4.imperial_val, length;" );
                
            // Casts length and length2 to double, so a DBNull in either column throws here.
            foreach (DataRow r in parts.Rows)
                {
                r["length_str"] = convert.DoubleToFeetString((double)r["length"], false);
                r["length_str2"] = convert.DoubleToFeetString((double)r["length2"], false);
                }

            return parts;
            }
        /// <summary>
        /// Saves one edited grid cell. The display columns length_str and length_str2 map to the
        /// stored length and length2. Any text starting with "-" is stored as -1, so "-3" saves -1.
        /// Other text must pass convert.checkString; on failure the message is shown and false is
        /// returned with nothing saved. part_number goes to partNumbers. Every other field is
        /// written as-is under its own column name.
        /// </summary>
        internal  bool setLineFieldValue(DataRow dr, string fieldName, string value)
            {
            string gid = dr["gid"].ToString();
            if (fieldName == "length_str")
                {
                if (value.StartsWith("-"))
                    {
                    value = "-1";
                    }
                else
                    {
                    Messages.eNumber rc;
                    double d;
                    rc = convert.checkString(value, out d);
                    if (rc != Messages.eNumber.eNone)
                        {
                        MsgBox.Show(Messages.MessageText[rc].Msg, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return false;
                        }

                    // double.ToString uses the current culture, so the saved text follows the
                    // machine's number format.
                    value = d.ToString();
                    }
                fieldName = "length";
                }
            else if (fieldName == "length_str2")
                {
                if (value.StartsWith("-"))
                    {
                    value = "-1";
                    }
                else
                    {
                    Messages.eNumber rc;
                    double d;
                    rc = convert.checkString(value, out d);
                    if (rc != Messages.eNumber.eNone)
                        {
                        MsgBox.Show(Messages.MessageText[rc].Msg, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return false;
                        }

                    value = d.ToString();
                    }
                fieldName = "length2";
                }
            else if (fieldName == "part_number")
                {
                // Returns true without raising changedEvent here; whether partNumbers raises
                // anything is up to that class.
                table.partNumbers.setLineFieldValue(dr, fieldName, value);
                return true;
                }

            // Writes to the row whose gid matches, then notifies listeners; the in-memory DataRow
            // is not updated by this method.
            Update.saveNowComponent(TableName, fieldName, value, " where gid='" + sqlText(gid) + "'");
            changedEvent?.Invoke("setLineFieldValue");
            return true ;
            }

        /// <summary>
        /// Maps size id to imperial description for every d1 used by this component's parts plus
        /// every size_id used by its pipe rows. UNION merges identical (id, description) pairs from
        /// both tables. This query always reads components_parts, whatever TableName is.
        /// </summary>
        internal  Dictionary<long, string> getDiametersForComponent(string componentGid)
            {
            try
                {
                return  SqlUtils
                    .read(   "select d1,sizes2.imperial_desc from 'components_parts'    join sizes2 on d1=sizes2.id where component_gid='" + sqlText(componentGid) + "' group by d1" +
                        " UNION" +
                        " select size_id as d1,sizes2.imperial_desc from 'components_pipe'  join sizes2 on size_id=sizes2.id where component_gid='" + sqlText(componentGid) + "' group by d1;")
                        .AsEnumerable()
                    .ToDictionary(row => row.Field<long>(0),
                                  row => row.Field<String>(1));
                }
            catch(Exception ex ) {
                // Any failure, including a duplicate key from ToDictionary, is logged and yields
                // an empty dictionary instead of an exception.
                BelsaVia.log.fatal(BelsaVia.log.eApp.eVList, "getDiametersForComponent enexpected error:" + ex.Message, true);
                return new Dictionary<long, string>();
                }
            
            }

        /// <summary>
        /// Looks up by d1 in TableName first, then falls back to components_pipe by size_id. It
        /// returns the first gid found, or "" when neither table matches.
        /// </summary>
        internal  string getPartGid(string componentGid, long diameter)
            {
            object o = SqlUtils.executeScalar("select gid from '" + TableName + "'  where component_gid='" + sqlText(componentGid) + "'  and d1='" + diameter.ToString() + "';");
            if (o== null) {
                o = SqlUtils.executeScalar("select gid from components_pipe  where component_gid='" + sqlText(componentGid) + "'  and size_id='" + diameter.ToString() + "';");
                }
            if (o != null) {
                return (string)o ;
                }
            return "";
            }
        internal  string getPartGidName(string componentGid, long diameter, out string partName)
            {
            partName = "";
            string sSQL = "select gid,name from '" + TableName + "'  where component_gid='" + sqlText(componentGid) + "' ";
            // A diameter of 0 drops the size condition, so the first part of the component is
            // returned, whatever its size.
            if (diameter != 0)
                {
                sSQL +="  and d1='" + diameter.ToString() + "';";
                }
            DataTable parts = SqlUtils.read(sSQL);
            if (parts.Rows.Count == 0)
                {
                return "";
                }

            // On no match the method returns "" and partName stays "".
            partName = (string)parts.Rows[0][1];
            return  (string)parts.Rows[0][0];
           
            }
        internal  string getName(string componentGid)
            {

            // The argument is compared with cp.gid, so it has to be a component-part gid; the
            // result is the component name and part name joined by a space.
            object o = SqlUtils.executeScalar("select c.name||' '||cp.name  from components_parts cp join components c on  c.gid =component_gid  where cp.gid='" + sqlText(componentGid) + "' ");
            if (o == null)
                {
                return "";
                }
            return o.ToString() ;
     
            }
        public DataTable readDataSetCreator()
            {
            // Opens the component database on first use so that SqlUtils.reader has a connection.
            if (table.vListComponentSqlConnections == null)
                {
                table.openComponent();
                }
            // This local dt hides the dt property; the loaded table is returned and not stored.
            DataTable dt = new DataTable(this.TableName);
            string cmdText = "select c.gid,c.name as name,c.component_gid from " + TableName + " c order by name";
            dt.Load(SqlUtils.reader(cmdText));
            return dt;
            }
        /// <summary>
        /// Builds an AND search on part_name from the space-separated words after removing %. For
        /// example, "tee 2" gives where part_name Like '%tee%' and part_name Like '%2%'.
        /// </summary>
        public void filter(string text)
            {
            char[] tokens = new[] { ' ' };
            text = text.Replace("%", "");
            var filters = text.Split(tokens, StringSplitOptions.RemoveEmptyEntries)
                .Where(f => (f.Length > 0));

            string where = "where ";
            foreach (var a in filters)
                {
                where += " part_name  Like '%" + sqlText(a) + "%' and ";
                }

            // Cutting four characters removes "and " from the trailing " and ", leaving a space
            // before "order by".
            if (where.Length > 0 && where.EndsWith(" and "))
                where = where.Substring(0, where.Length - 4);
            if (where == "where ")
                return;//no reason to filter
            // When the subcategory short_name is null or empty, its full name is used in the label
            // instead.
            string sSQL = "select cp.gid,cp.component_gid,   IIF(s.short_name is null or s.short_name = '',s.name||'-'||c.name,s.short_name||'-'||c.name)||' '||cp.name as part_name from components_parts cp "+
                         " left join components c on c.gid=cp.component_gid "+
                         "  left join subcategory s on s.gid=subcategory_gid " + where + "order by part_name";
            this.dtFilteredList = SqlUtils.read(sSQL);
            }

        /// <summary>
        /// Returns the parts of a component that fit one diameter. The size column is D3 when
        /// make_on starts with 'B' or 'b', otherwise D1. A fitting containing
        /// config_vList.NoFitting returns an empty table at once.
        /// </summary>
        public DataTable readAllSizesForFitting(string componentgId, string fitting, long diameterId, string make_on)
            {
            DataTable dtSizes = new DataTable();
            string diameter_str = (make_on.ToUpper()[0] == 'B') ? "D3" : "D1";
            if (fitting.Contains(config_vList.NoFitting))
                return dtSizes;

            // The {0} placeholder is replaced with the size column by string.Format below. For
            // components whose type is UnKnown or ATR, the iif yields D1=D1, which matches every
            // row with a non-null D1, so the diameter is not used. Other types must have {0} equal
            // to diameterId.
            string where = " where component_gid= '" + sqlText(componentgId) + "'" +
                " " + "and " + "iif(c.component_type in(" + (int)Components.eComponentType.UnKnown + "," + (int)Components.eComponentType.ATR + ")," + "D1" + "=" + "D1" + "," + "{0}" + "=" + "'" + diameterId + "')" + "\n";

            string sSql = " select components_parts.*,\n IFNULL(s1.imperial_desc, '') as d1str,\n IFNULL(s2.imperial_desc, '') as d2str,\n IFNULL(s3.imperial_desc, '') as d3str,\n IFNULL(s4.imperial_desc, '') as d4str\n from components_parts \n left join components c on c.gid=component_gid \n left join sizes2 as s1 on s1.id=d1 \n left join sizes2 as s2 on s2.id=d2 \n left join sizes2 as s3 on s3.id=d3 \n left join sizes2 as s4 on s4.id=d4 \n" + where + " order by s1.imperial_val,s2.imperial_val";
            try
                {
                dtSizes = SqlUtils.read(string.Format(sSql, diameter_str));
                // try D1 when D3 isn't found
                if (diameter_str == "D3" && dtSizes.Rows.Count == 0)
                    {
                    // With make_on "B" and no D3 match, the query is repeated on D1, so a part
                    // stored only by d1 is still found.
                    dtSizes = SqlUtils.read(string.Format(sSql, "D1"));
                    }
                if (dtSizes.Rows.Count == 0)
                    {
                    BelsaVia.log.warn(BelsaVia.log.eApp.eQuote, "readAllSizesForFitting nothing found for componentgId:" + componentgId + " sizeId:" + diameterId);
                    // An empty result sends the no-fittings text as a warning; otherwise the same
                    // text is sent with severity -1.
                    BelsaVia.MessageEvent.Send(Messages.MessageText[Messages.eNumber.eNoFittingsFound].Msg, (int)MessageEvent.eMessageSeverity.Warn);
                    }
                else
                    BelsaVia.MessageEvent.Send(Messages.MessageText[Messages.eNumber.eNoFittingsFound].Msg, -1);
                }
            catch (Exception ex)
                {
                // On failure the error is logged and the table is returned as it stood, empty or
                // holding the first query's rows.
                BelsaVia.log.fatal(BelsaVia.log.eApp.eQuote, "readAllSizesForFitting componentgId:" + componentgId + " sizeId:" + this.SizeId + " ex:" + ex.Message);
                }
            return dtSizes;
            }
        /// <summary>
        /// Builds size labels from a part's d1–d4. fitSize joins all present sizes with " x ".
        /// fitSizeReduced holds the single size only when every size is the same and fewer than
        /// four are present. For example, 2,2,2 gives "2 x 2 x 2" and "2", while 2,1 gives "2 x 1"
        /// and "". Both outputs stay "" when there is no part or on error.
        /// </summary>
        public void getFittingSizes(DataRow dr,out string fitSizeReduced , out string fitSize)
            {
            fitSizeReduced = "";
            fitSize = "";
            // The cast throws if component_part_gid is DBNull; only an empty string is treated as
            // no fitting.
            string componentPartGId = (string)dr["component_part_gid"];
            if (componentPartGId == "")
                return;//no fitting defined

            // Each SELECT joins on one size column, so a null d column adds no row and the list
            // holds only the sizes that are set.
            string sSql = "  select s1.imperial_desc  from sizes2 as s1   join components_parts on s1.id=d1 where "+
                "gid='"+ sqlText(componentPartGId) + "' " +
                "Union all " +
                    "select s1.imperial_desc  from sizes2 as s1   join components_parts on s1.id=d2 where " +
                "gid='" + sqlText(componentPartGId) + "' " +
                "Union all "+
                    "select s1.imperial_desc  from sizes2 as s1   join components_parts on s1.id=d3 where " +
                "gid='" + sqlText(componentPartGId) + "' " +
                "Union all " +
                    "select s1.imperial_desc  from sizes2 as s1   join components_parts on s1.id=d4 where " +
                "gid='" + sqlText(componentPartGId) + "' ";

            try
                {
                List<string> sizes = SqlUtils.read(sSql)
                .AsEnumerable()
                .Select(p => p.Field<string>("imperial_desc"))
                .ToList();

                if (sizes.Count == 0)
                    return;

                sizes = sizes.Select(s => convert.oneToThreeChar(s)).ToList();

                fitSize = string.Join(" x ", sizes);

                if (sizes.Any(o=> o != sizes[0]) || sizes.Count==4 ) {
                    fitSizeReduced = "";
                    }
                else {
                    fitSizeReduced = sizes[0];
                    }
                }
            catch (Exception ex)
                {
                BelsaVia.log.fatal(BelsaVia.log.eApp.eQuote, "getFittingSizes componentgId:" + componentPartGId + " ex:" + ex.Message);
                }
            }

        /// <summary>
        /// Returns false for any non-blank name, so only blank-name parts are counted. A match
        /// needs the current component, the current owner, a blank or null name, the same four
        /// sizes with nulls counted as 0, and a part number at fabLocation. insert calls it with
        /// all sizes 0.
        /// </summary>
        bool componentPartIsDuplicate(string name, long d1, long d2, long d3, long d4, string fabLocation) {
            if (!string.IsNullOrWhiteSpace(name)) {
                return false;
                }
            long result = (long)SqlUtils.executeScalar(
                          "select count(*) from " + TableName + " cp " +
                          "join part_numbers pn on pn.component_part_gid = cp.gid " +
                          "where cp.component_gid = '" + table.components.GID + "' " +
                          "and cp.owner           = '" + config_vList.CurrentOwner + "' " +
                          "and TRIM(IFNULL(cp.name,'')) = '' " +
                          "and IFNULL(cp.d1,0) = " + d1 + " " +
                          "and IFNULL(cp.d2,0) = " + d2 + " " +
                          "and IFNULL(cp.d3,0) = " + d3 + " " +
                          "and IFNULL(cp.d4,0) = " + d4 + " " +
                          "and pn.location_gid    = '" + fabLocation + "';");
            return result > 0;
            }

        /// <summary>
        /// Counts part_numbers rows for the part at the given location; any count above zero
        /// returns true.
        /// </summary>
        bool partNumberExistsForLocation(string componentPartGid, string fabLocation) {
            long result = (long)SqlUtils.executeScalar(
                          "select count(*) from part_numbers " +
                          "where component_part_gid = '" + componentPartGid + "' " +
                          "and location_gid         = '" + fabLocation + "';");
            return result > 0;
        }

        /// <summary>
        /// Adds a blank part to the current component, refusing when a blank one with a part number
        /// already exists at this location.
        /// </summary>
        public void insert()
            {
            string FabLocationGid = table.project == null ? config_vList.FabLocationGid : table.project.Location;
            if (componentPartIsDuplicate("", 0, 0, 0, 0, FabLocationGid)) {
                MsgBox.Show("A blank component part already exists for this component at the current location. Fill in the existing row before adding another.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
                }
            string componentPartGid = System.Guid.NewGuid().ToString();
            table.locations.getCurrentOwner();

            string sSql = "begin transaction;";

            // Runs as one transaction: the part row, a map_parts row, and an empty part_numbers
            // row at the fabrication location. The map_parts and part_numbers rows share newMapGid
            // as their gid. updateChangeSql is added before commit, so the change record is
            // written in the same transaction.
            sSql += "insert into " + TableName + "(gid,component_gid,owner) values " +
              "('" + componentPartGid + "','" + table.components.GID + "','" + config_vList.CurrentOwner + "'); ";
            string newMapGid = System.Guid.NewGuid().ToString();
            sSql += "insert into map_parts  "+
                    "(gid, component_part_gid,size,class_name,tyl_desc,owner) "+
                    "values "+
                    "('"+ newMapGid + "','" + componentPartGid + "','','','','" + config_vList.CurrentOwner + "' ); ";

            sSql += "insert into part_numbers  " +
                    "(gid,component_gid, component_part_gid,location_gid,part_number,owner) " +
                    "values " +
                    "('" + newMapGid + "','" + table.components.GID + "','" + componentPartGid + "','" + FabLocationGid + "','','" + config_vList.CurrentOwner + "' ); ";
            sSql += SqlUtils.updateChangeSql()
                + "commit;";
            SqlUtils.execute(sSql);
            changedEvent?.Invoke("insert");
            }
        public delegate void changeEventDelegate(string actionName);
        /// <summary>
        /// Static, so a handler attached once hears every instance; it is raised with "insert",
        /// "delete" or "setLineFieldValue".
        /// </summary>
        public static event changeEventDelegate changedEvent;
        public void delete(DataRow dr)
            {
            // When the current owner is not "V" and the two configured locations are equal,
            // nothing is deleted and no event is raised.
            if (config_vList.CurrentOwner != "V" && config_vList.VikingLocation== config_vList.FabLocationGid)
                {
                return;
                }
            // A row with an owner must pass VikingCorporateCheck, except in CSR mode with the two
            // locations different, where the check is skipped.
            if (dr["owner"].ToString() != "")
                {
                if (!config_vList.isCSRMode || !(config_vList.VikingLocation != config_vList.FabLocationGid)) {
                    if (!table.VikingCorporateCheck(TableName, (string)dr["owner"], false))
                        {
                        return;//no can do
                        }
                    }
                }
            string componentPartGid ;
             string sSql;
            componentPartGid = (string)dr["gid"];
            // The map_parts lookup runs before the transaction is built, because its result
            // decides whether a map_parts delete is added. Only the current owner's map row is
            // found.
            sSql= "select gid from map_parts where component_part_gid='" + componentPartGid + "' and owner='"+ config_vList.CurrentOwner + "';";
            object o = SqlUtils.executeScalar(sSql);
          
            sSql = "begin transaction;";
            sSql += "delete from components_parts where gid ='" + componentPartGid + "';";
            // Each delete is paired with updateDeletedGidSql so the removal is recorded; the cast
            // of dr["name"] throws if the name is DBNull.
            sSql += table.components.updateDeletedGidSql(componentPartGid, this.TableName, (string)dr["name"]);

            if (o != null)
                {
                string newMapGid = (string)o;
                sSql += "delete from map_parts where gid ='" + newMapGid + "';";
                sSql += table.components.updateDeletedGidSql(newMapGid, "map_parts", (string)dr["name"]);
                }
            // Removes only the part numbers owned by the current owner; other owners' numbers for
            // this part stay.
            sSql += "delete from part_numbers where component_part_gid='" + componentPartGid + "' and owner='" + table.locations.getCurrentOwner() +"';";
            sSql += "commit;";
            SqlUtils.execute(sSql);
            
            changedEvent?.Invoke("delete");
            }

        /// <summary>
        /// Returns gid to label for every Nipple component, plus a first entry whose key and label
        /// are both 'None'.
        /// </summary>
        internal  Dictionary<string, string> getNipples()
            {
            return SqlUtils
                .read("select 'None' as cgid,'None' as nam  union select c.gid as cgid,s.short_name||'-'||c.name as nam from components c " +
                " join subcategory s on s.gid=c.subcategory_gid " +
                "where c.component_type='" + (int)Components.eComponentType.Nipple + "' order by nam;")
                .AsEnumerable()
                .ToDictionary(row => row.Field<String>(0),
                              row => row.Field<String>(1));
            }

        /// <summary>
        /// Finds the part of targetComponentGid that matches the sizes of the given part. When
        /// newPipeDiameterId parses as a number, it replaces d1 and every other port that had d1's
        /// size. For example, a tee with d1=5, d2=5, d3=3 and new id 7 searches d1=7, d2=7, d3=3.
        /// It returns "" when the source part or the match is missing.
        /// </summary>
        internal  string getComponentPartGid(string newComponentGid, string componentPartGid, string newPipeDiameterId = "")
            {
            if (componentPartGid == "" )
                {
                object oComponentPartGid = SqlUtils.executeScalar("select component_gid from components_parts where gid='" + sqlText(componentPartGid) + "';");
                if (oComponentPartGid == null) {
                    return "";
                    }
                newComponentGid = (string)oComponentPartGid;
                }


            DataTable dt = SqlUtils.read("select d1,d2,d3,d4,components.component_type,component_gid\n from components_parts c \njoin components on c.component_gid = components.gid \nwhere c.gid='" + sqlText(componentPartGid) + "';");
            if (dt.Rows.Count == 0)
                {
                return "";
                }

            DataRow dr = dt.Rows[0];
            long component_type = (long)dr["component_type"];
            // Null sizes become 0, so ports with no size are left out of the search below.
            long d1 = dr.Field<long?>("d1") ?? 0;
            long d2 = dr.Field<long?>("d2") ?? 0;
            long d3 = dr.Field<long?>("d3") ?? 0;
            long d4 = dr.Field<long?>("d4") ?? 0;
            string current_component_gid = (string)dr["component_gid"];

            long d1Param;
            if (!long.TryParse(newPipeDiameterId, out d1Param))
                {
                d1Param = d1;
                }

            string targetComponentGid = string.IsNullOrEmpty(newComponentGid)
                ? current_component_gid
                : newComponentGid;

            var whereClauses = new List<string>
                {
                "component_gid='" + sqlText(targetComponentGid) + "'",
                "d1='" + d1Param + "'"
                };

            // Caps always compare d2 with the stored d2, 0 included, and d2 does not follow the
            // new diameter.
            if (component_type == (long)Components.eComponentType.Cap)
                {
                whereClauses.Add("d2='" + d2 + "'");
                }
            else
                {
                if (d2 > 0)
                    {
                    long d2Param = (d2 == d1) ? d1Param : d2;
                    whereClauses.Add("d2='" + d2Param + "'");
                    }
                if (d3 > 0)
                    {
                    long d3Param = (d3 == d1) ? d1Param : d3;
                    whereClauses.Add("d3='" + d3Param + "'");
                    }
                if (d4 > 0)
                    {
                    long d4Param = (d4 == d1) ? d1Param : d4;
                    whereClauses.Add("d4='" + d4Param + "'");
                    }
                }

            string sSql = "select gid, name from components_parts where " + string.Join(" and ", whereClauses);
            // executeScalar gives the gid column of the first row that matches; the name column is
            // not read.
            object o = SqlUtils.executeScalar(sSql);
            if (o == null)
                {
                return "";
                }

            return (string)o;
            }

        /// <summary>
        /// Returns the name of the component that owns the given part gid, or "" when none is
        /// found.
        /// </summary>
        internal  string getComponentName(string cpGid)
            {
            object o = SqlUtils.executeScalar("select c.name from components c join components_parts cp on cp.component_gid=c.gid where cp.gid='" + sqlText(cpGid) + "';");
            if (o== null)
                {
                return "";
                }
            return (string)o ;
            }
        public string getFittingDesc(string partGid)
            {
            // Builds the label as part name, a space, then subcategory short name, '-' and
            // component name. The category join adds no column.
            object o = SqlUtils.executeScalar("select p.name||' '||  sc.short_name||'-'||c.name \n from components_parts p   \n  left join  components c on p.component_gid = c.gid \n  left join subcategory sc on sc.gid=c.subcategory_gid \n  left join category cat on cat.gid=sc.category_gid \n where p.gid='"+ sqlText(partGid) + "';");
            if (o == null)
                {
                return  "";
                }
            return (string)o;
            }
        }
    }
