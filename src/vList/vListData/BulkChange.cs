/*
 * Applies one bulk edit, described by a BulkChangeInfo built from a grid row, to a project table
 * through the Update calls. BulkChangeInfo turns the displayed field into the stored field and
 * current value. The BulkChange constructor then picks the column, old value and new value for
 * each field and issues the updates under one fresh GUID. It then revalidates the affected line
 * family and raises the bulkchange event. The static get helpers query the component tables and
 * return gid-to-label dictionaries of categories, components and parts related to a given row or
 * gid.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Windows.Forms;


using System.Linq;
using System.Data.SQLite;
using BelsaVia;

using vListData;
using static vListData.SqlUtils;

namespace vListData
{
    //==============
    class BulkChange : UtilityFunctions
    {
        /// <summary>
        /// Carries one bulk edit: the clicked row, the displayed field, an optional second field
        /// and the current value read from the row. The new value and gids are filled in by other
        /// code after construction, through the setters.
        /// </summary>
        public class BulkChangeInfo
        {
            public DataRow row { get; set; }
            public string field { get; set; }
            public string field2 { get; set; }
            public string currentValue { get; set; }
            public string currentValue2 { get; set; }
            public string newValue { get; set; }
            public string tableName { get; set; }
            /// <summary>
            /// Raw selection text, read differently by field: a quantity, a keypad key, None to
            /// clear, a tab-joined component and part pair, or a length string.
            /// </summary>
            public string newGid { get; internal set; }
            public string newComponentGid { get; internal set; }
            /// <summary>
            /// Numeric value used by the center_length_str and run_length_str cases in place of a
            /// string.
            /// </summary>
            public double length { get; internal set; }
            public bool isWeldOutlet { get; internal set; }

            public BulkChangeInfo(DataRow row, string field, string field2, string tableName)
            {
                this.row = row;
                // ispdrop_name edits are treated exactly as pipe_name, both here and in the
                // BulkChange switch.
                if (field == "ispdrop_name") field = "pipe_name";
                this.field = field;
                this.field2 = field2;
                this.tableName = tableName;

                if (field == "pipe_name" && field2 == "diameter_str")
                {
                    // Builds display text with an inch mark, e.g. pipe name STD and diameter 2
                    // give STD 2 followed by a double-quote; the bare diameter is kept in
                    // currentValue2 for the later id lookup.
                    currentValue = row[field] + " " + row[field2] + "\"";
                    currentValue2 = row[field2].ToString();

                }
                else
                {
                    // The DataRow indexer throws ArgumentException if the row has no column of
                    // this name.
                    currentValue = row[field].ToString();

                }

                // True only for rows of the weld outlets table that have a make_on column holding
                // No; the short-circuit means make_on is never read for other tables or when the
                // column is missing.
                isWeldOutlet = tableName == table.weldOutlet.TableNameOutlets && row.Table.Columns.Contains("make_on") && (string)row["make_on"] == "No";

            }



        }

        //===========
        public BulkChange(BulkChangeInfo bulkChange)
        {
            // componentGidField and currentValue name the column and value to match, and
            // compPartGidField and currentCompValue give an optional second column and value.
            // newValue is the replacement. All of these feed the shared update after the switch.
            string currentValue = "";
            string currentCompValue = "";
            string newValue = "";

            string newGid;
            string componentGidField = "";
            string compPartGidField = "";
            string sql = "";
            // A fresh GUID for each bulk change, handed to every Update and length recalculation
            // call below so they share one identifier.
            string guidStr = Guid.NewGuid().ToString();
            // Cases that issue their own updates set this, so the generic update after the switch
            // is skipped.
            bool isSetFinished = false;



            // let the update logs to use bulk update GUID
            switch (bulkChange.field)
            {
                // common
                case "qty":
                    componentGidField = "qty";
                    currentValue = bulkChange.row[componentGidField].ToString();
                    // The quantity arrives as text in newGid, not in newValue.
                    newValue = bulkChange.newGid;
                    break;
                //---piecelines

                // threadPiece pipe name
                case "pipe_name":

                    componentGidField = "pipe_type_gid";
                    // Pipe names are matched and replaced by pipe_type_gid, with the replacement
                    // gid taken from newComponentGid.
                    currentValue = bulkChange.row[componentGidField].ToString();
                    newValue = bulkChange.newComponentGid;

                    if (bulkChange.field2 == "diameter_str")
                    {
                        compPartGidField = "diameter_id";
                        // Maps the displayed diameter back to its id by value, so the shared
                        // update gets diameter_id and that id as a second column and value pair.
                        currentCompValue = table.sizes.AllDiameter.FirstOrDefault(x => x.Value == bulkChange.currentValue2).Key.ToString();




                    }

                    break;

                // threadpiece fitting name
                case "fitting":
                    if (bulkChange.field2 == "fittingAndSize")
                    {
                        componentGidField = "component_gid";
                        currentValue = bulkChange.row[componentGidField].ToString();
                        newValue = bulkChange.newComponentGid;
                        compPartGidField = "component_part_gid";
                        currentCompValue= bulkChange.row[compPartGidField].ToString();

                        // Reads the four size dimensions of the row's current part, so that the
                        // same size can be found under the new component.
                        sql = "select d1,d2,d3,d4 from components_parts  where gid='" + SqlUtils.fixText(currentCompValue) + "';";
                        SQLiteDataReader rdr = SqlUtils.reader(sql);
                        // With no reader, or no row for the part, the change is abandoned before
                        // any update; no validation or bulkchange event follows.
                        if (rdr == null || !rdr.Read())
                        {
                            rdr?.Close();
                            MsgBox.Show("No sizes for gid " + currentCompValue, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                        // The try/finally closes the reader even when a (long) cast throws, for
                        // example on a NULL dimension.
                        try
                        {
                            // The replacement part must belong to the new component and match d1
                            // to d4 exactly.
                            sql = "select gid from components_parts  where component_gid='" +
                                SqlUtils.fixText(newValue)+"' and d1='" + ((long)rdr[0]).ToString() + "' and d2='" +
                                ((long)rdr[1]).ToString() + "'  and d3='" + ((long)rdr[2]).ToString() + "' and d4='" + 
                                ((long)rdr[3]).ToString() + "';";
                        }
                        finally
                        {
                            rdr.Close();
                        }

                        object oGid = SqlUtils.executeScalar(sql,true);

                        // If the new component has no part of the same size, the change is
                        // abandoned with nothing written.
                        if (oGid == null)
                        {
                            MsgBox.Show("No matching sizes for " + table.components.getFittingName(newValue), MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;

                        }
                        // Two updates follow. The component swap runs first, while rows still hold
                        // currentCompValue, which it receives as its second pair. The second call
                        // then replaces the part gid itself.
                        string newPartGid = oGid.ToString();
                        // do update here since this setfield has two fields
                        Update.bulkChangeProject(bulkChange.tableName,
                            componentGidField, currentValue, 
                            compPartGidField, currentCompValue, newValue, guidStr);
                        Update.bulkChangeProject(bulkChange.tableName,
                            compPartGidField, currentCompValue, "", "", newPartGid, guidStr);
                        isSetFinished=true;

                    }
                    else if (bulkChange.newGid == "None")
                    {
                        // None clears the component; the row's part gid goes to the shared update
                        // after the switch as the second column and value pair.
                        componentGidField = "component_gid";
                        currentValue = bulkChange.row[componentGidField].ToString();
                        newValue = string.Empty;


                        compPartGidField = "component_part_gid";
                        currentCompValue = bulkChange.row[compPartGidField].ToString();

                    }
                    else
                    {
                        componentGidField = "component_gid";
                        currentValue = bulkChange.row[componentGidField].ToString();
                        newValue = bulkChange.newComponentGid;
                        // Any other fitting choice swaps only the component gid through its own
                        // update method.
                        Update.bulkChangeProjectComponent(bulkChange.tableName,
                                componentGidField, currentValue, newValue,
                                guidStr);
                        // On ISP drop pieces the old part gid is also cleared for the replaced
                        // component, under the same GUID.
                        if (bulkChange.tableName==table.ispDropPieces.TableName)
                            {
                            string currentCompPartGid = bulkChange.row["component_part_gid"].ToString();
                            Update.bulkChangeClearComponentPartProject(bulkChange.tableName,
                                       currentValue,currentCompPartGid,guidStr);
                        }
                        isSetFinished = true;

                    }
                    break;

                //threadPiece fitting sizes
                case "start_fitting_name":
                case "second_fitting_name":
                    // Start and second fittings store only a part gid, each in its own column,
                    // chosen by which field was edited.
                    componentGidField = (bulkChange.field=="start_fitting_name")?
                        "component_part_gid_start":"component_part_gid_second";
                    // None writes an empty part gid through the shared update.
                    if (bulkChange.newGid == "None")
                    {
                        currentValue = bulkChange.row[componentGidField].ToString();

                        newValue = "";

                    }
                    else
                    {
                        // Same size match as the fittingAndSize case, but here the row's current
                        // value is already the part gid whose d1 to d4 are copied.
                        newValue= bulkChange.newComponentGid;
                        currentValue = bulkChange.row[componentGidField].ToString();
                        sql = "select d1,d2,d3,d4 from components_parts  where gid='" + SqlUtils.fixText(currentValue) + "';";
                        SQLiteDataReader rdr = SqlUtils.reader(sql);
                        if (rdr == null || !rdr.Read())
                        {
                            rdr?.Close();
                            MsgBox.Show("No sizes for gid " + currentValue, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                        try
                        {
                            sql = "select gid from components_parts  where component_gid='" +
                                SqlUtils.fixText(newValue) + "' and d1='" + ((long)rdr[0]).ToString() + "' and d2='" +
                                ((long)rdr[1]).ToString() + "'  and d3='" + ((long)rdr[2]).ToString() + "' and d4='" +
                                ((long)rdr[3]).ToString() + "';";
                        }
                        finally
                        {
                            rdr.Close();
                        }

                        object oGid = SqlUtils.executeScalar(sql, true);

                        if (oGid == null)
                        {
                            MsgBox.Show("No matching parts for " + bulkChange.newValue, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                        string newPartGid = oGid.ToString();
                        // do update here since this setfield has two fields
                        Update.bulkChangeProject(bulkChange.tableName,
                            componentGidField, currentValue,
                            "", "", newPartGid, guidStr);
                        isSetFinished = true;

                    }
                    break;

                // hangerline all same for sizes, fittings changed by field
                case "fitting_sizes":
                    componentGidField = "component_part_gid";
                    currentValue = bulkChange.row[componentGidField].ToString();
                    // The keypad key in newGid becomes a part gid. The row's make_on value is
                    // passed along, so a row without that column throws.
                    newGid = bulkChange.newGid;
                    newValue = table.componentKeyPad.getGid(newGid);
                    string gid = bulkChange.row["component_part_gid"].ToString();
                    string make_on = bulkChange.row[ "make_on" ].ToString();
                    Update.bulkChangeComponentPartProject(bulkChange.tableName, gid , newValue,make_on, guidStr);
                    isSetFinished = true;

                    break;

                case "color_name":
                    componentGidField = "color_name";
                    currentValue = bulkChange.row[componentGidField].ToString();
                    newGid = bulkChange.newGid;
                    // Unlike the gid fields, color_name is replaced with the keypad's description
                    // text.
                    newValue = table.componentKeyPad.getDesc(newGid);

                    break;

                case "length_str": // displayfields are the same, but could be diff
                    // The displayed length_str is matched and written through the stored length
                    // column, using the text in newGid.
                    componentGidField = "length";
                    currentValue = bulkChange.row[componentGidField].ToString();
                    newValue = bulkChange.newGid;
                    break;

                case "center_length_str":
                    componentGidField = "center_length";
                    // The (double) cast requires center_length to hold a double; the new value
                    // comes from BulkChangeInfo.length.
                    double currentCenterLength = (double)bulkChange.row[componentGidField];
                    double newCenterLength = bulkChange.length;
                    Update.bulkChangeProject(bulkChange.tableName, componentGidField,currentCenterLength,
                        "", "", 
                        newCenterLength, guidStr);
                    // Recomputes all run lengths under the same GUID after the center lengths
                    // change.
                    table.weldOutlet.setAllRunLengths(guidStr);
                    break;

                case "run_length_str": // all ports
                    componentGidField = "run_length";
                    // Reuses the locals declared in the center_length_str section, because switch
                    // sections share one scope; removing that case, or moving it below this one,
                    // stops this code from compiling.
                    currentCenterLength = (double)bulkChange.row[componentGidField];
                    newCenterLength = bulkChange.length;
                    Update.bulkChangeProject(bulkChange.tableName, componentGidField, currentCenterLength,
                        "", "",
                        newCenterLength, guidStr);
                    // Center lengths are recomputed to follow the new run lengths.
                    table.weldOutlet.setAllCenterLengths(guidStr);
                    // A single space is blank after Trim, so the raw-SQL step after the switch is
                    // skipped.
                    sql = " ";// no update statment needed unless we get some shared values as above
                    break;

                case "fabricate":
                    componentGidField = "fabricate";
                    // Toggles from the clicked row: 0 becomes 1, and any other value, including 1
                    // or empty, is read as 1 and becomes 0. The caller's newValue is not used.
                    currentValue = bulkChange.row[componentGidField].ToString() == "0" ? "0" : "1";
                    newValue = bulkChange.row[componentGidField].ToString() == "0" ? "1" : "0";
                    break;

                case "fabricate_hanger":
                    componentGidField = "fabricate_hanger";
                    currentValue = bulkChange.row[componentGidField].ToString() == "0" ? "0" : "1";
                    // Same toggle rule as fabricate.
                    newValue = bulkChange.row[componentGidField].ToString() == "0" ? "1" : "0";
                    break;

                case "line_name":
                    componentGidField = "line_name";
                    // Line names use the texts carried in BulkChangeInfo and their own update
                    // method.
                    currentValue = bulkChange.currentValue;
                    newValue = bulkChange.newValue;
                    Update.bulkChangeLineName(bulkChange.tableName, componentGidField, currentValue,
                        newValue, guidStr);
                    isSetFinished = true;
                    break;

                case "diameter_str":
                    componentGidField = "diameter_id";
                    // Both display strings are mapped to diameter ids by value before the pipe
                    // diameter update.
                    currentValue = table.sizes.AllDiameter.FirstOrDefault(x => x.Value == bulkChange.currentValue).Key.ToString();
                    newValue = table.sizes.AllDiameter.FirstOrDefault(x => x.Value == bulkChange.newValue).Key.ToString();
                    Update.bulkChangePipeDiameterProject(bulkChange.tableName, currentValue, newValue, guidStr);
                    break;

                //port
                case "make_on":
                    componentGidField = bulkChange.field;
                    // Only the first letter is passed on, e.g. Yes becomes Y and No becomes N; an
                    // empty string throws ArgumentOutOfRangeException.
                    currentValue = bulkChange.currentValue.Substring(0, 1);
                    newValue = bulkChange.newValue.Substring(0, 1);

                    break;

                // port fitting name
                case "fitting_pos":
                    componentGidField = bulkChange.field;
                    // The current value is read from fitting_pos_key rather than fitting_pos, and
                    // the keypad key is turned into a gid.
                    currentValue = bulkChange.row["fitting_pos_key"].ToString();
                    newGid = bulkChange.newGid;
                    newValue = table.componentKeyPad.getGid(newGid);

                    break;



                //  location outlets fittings
                case "common_name":
                    // newGid must be a component gid, a tab, then a part gid, the key form built
                    // by getMatchingHanger; without a tab, aGids[1] throws
                    // IndexOutOfRangeException.
                    string[] aGids = bulkChange.newGid.Split('\t');
                    componentGidField = "component_gid";
                    currentValue = bulkChange.row[componentGidField].ToString();
                    newValue = aGids[0];
                    compPartGidField = "part_gid";
                    currentCompValue = bulkChange.row[compPartGidField].ToString();
                    // Same two-step order as the fittingAndSize case: the component first, matched
                    // together with the old part gid, then the part column.
                    string newCompValue = aGids[1];
                    // do update here since this setfield has two fields
                    Update.bulkChangeProject(bulkChange.tableName,
                        componentGidField, currentValue,
                        compPartGidField, currentCompValue, newValue, guidStr);
                    Update.bulkChangeProject(bulkChange.tableName,
                        compPartGidField, currentCompValue, "", "", newCompValue, guidStr);
                    isSetFinished = true;

                    break;

 

                case "hanger_kit_name":
                    // When field2 is all, the change covers every non-deleted hanger line sharing
                    // this row's hanger kit; otherwise only the row's own gid is changed.
                    bool all = bulkChange.field2 == "all";
                    List<string> list = new List<string>();
                    if (!all)
                    {
                        list.Add((string)bulkChange.row["gid"]);

                    }
                    else
                    {
                        sql = "select gid from hangerLines where hanger_kit_gid='" + SqlUtils.fixText((string)bulkChange.row["hanger_kit_gid"]) + "' and deleted_at is null;";
                        list = getList(sql);

                    }
                    Update.bulkChangHangerKit(list, bulkChange.newComponentGid);
                    isSetFinished = true;



                    break;

                //all lines
                // text
                case "notes":
                case "end_prep":
                case "notes_thread":
                    // Free-text columns are matched and replaced with the texts from
                    // BulkChangeInfo as given.
                    componentGidField = bulkChange.field;
                    currentValue = bulkChange.currentValue;
                    newValue = bulkChange.newValue;
                    break;

                default:
                    // An unmapped field stops the change before any update, validation or event.
                    throw new Exception("Unknown field in bulkChange.field:" + bulkChange.field);
            }

            // Fields not finished above get one update from the column, values and optional second
            // pair collected in the switch; color_name, length_str, qty and the text fields depend
            // on it.
            if (!isSetFinished)
            {
                Update.bulkChangeProject(bulkChange.tableName,
                    componentGidField, currentValue,
                    compPartGidField, currentCompValue,
                    newValue, guidStr);
            }
            // Runs sql as a non-query whenever it holds any non-blank text after the switch.
            if (sql.Trim().Length > 0)
            {
                SqlUtils.executeNonQuery(sql); //do our own update
            }

            // refill sizes
            if (bulkChange.tableName == table.threadPieces.TableName ||
                     bulkChange.tableName == table.threadLines.TableName)
            {
                // Each table family revalidates its own lines; a table name found in none of these
                // checks is not revalidated.
                Validate.validateThreadLines();
            }

            // refill sizes
            if (bulkChange.tableName == table.weldLines.TableName ||
                    bulkChange.tableName==table.weldOutlet.TableName||
                      bulkChange.tableName == table.weldOutlet.TableNameOutlets)
            {
                // Both weld outlet table names revalidate weld lines.
                Validate.validateWeldLines();
            }

            // refill sizes
            if (bulkChange.tableName == table.ispDropPieces.TableName ||
                     bulkChange.tableName == table.ispDropLines.TableName)
            {
                Validate.validateISPDropLines();
            }

            // refill sizes
            if (bulkChange.tableName == table.hangers.TableName ||
                     bulkChange.tableName == table.hangers.TableNameParts)
            {
                Validate.validateHangerLines();
            }

            // updateBOM does not need to be called
            utilityFunctionsEvent("bulkchange");
        }


        /// <summary>
        /// Returns categories, gid to name, whose subcategories share the type_code of the row's
        /// component and whose e_type equals that component's category e_type. GROUP BY keeps one
        /// row per category gid, so ToDictionary never meets a duplicate key, and the rows come
        /// back ordered by sort_order.
        /// </summary>
        internal static Dictionary<string,string> getMatchingFittingCategory(DataRow dr)
        {

            string compGid = (string)dr["component_gid"];
            // for export in our current collection
            Dictionary<string, string> dict = read("select cat.gid,cat.name from category cat " +
                    " join subcategory s on s.category_gid=cat.gid " +
                    "  where s.type_code in ( select s.type_code from subcategory s " +
                        "  join components c on c.subcategory_gid= s.gid " +
                        "  join category cat on cat.gid=s.category_gid " +
                        "  where  c.gid='" + SqlUtils.fixText(compGid) +
                    "' ) AND cat.e_type in( select e_type from subcategory s " +
                        "  join components c on c.subcategory_gid= s.gid " +
                        "  join category cat on cat.gid=s.category_gid " +
                        "  where  c.gid='" + SqlUtils.fixText(compGid) +
                    "' ) group by cat.gid order by cat.sort_order")
                .AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));


            return dict;

        }



        /// <summary>
        /// Lists the other components in the row component's subcategory that have a part whose D1
        /// equals the row's diameter_id. Each key is the component gid, a tab (char 9), then the
        /// part gid. Each label is the part name followed by the component name.
        /// </summary>
        internal static Dictionary<string, string>  getMatchingHanger(DataRow dr)
        {
            string compGid = (string)dr["component_gid"];
            // The (long) cast needs diameter_id stored as an integer; a DBNull value throws
            // InvalidCastException.
            long diameterId = (long)dr["diameter_id"];
            // for export in our current collection
            Dictionary<string, string> dict = getDict(
                "select cc.gid||char(9)||cp.gid,cp.name||' '||cc.name from components cc \n" +
                " join components_parts cp on cp.component_gid=cc.gid and cp.D1='"+ diameterId.ToString()+"' \n"+
                " join subcategory sc on sc.gid=cc.subcategory_gid \n"+
                " where subcategory_gid =\n          (select subcategory_gid from components c where  c.gid='"+ SqlUtils.fixText(compGid) + "')\n"+
                " and cc.gid!='"+ SqlUtils.fixText(compGid) + "';");


            return dict;

        }




        /// <summary>
        /// Returns subcategories, gid to name, that have type_code 14 and belong to categories with
        /// e_type 9.
        /// </summary>
        internal static Dictionary<string, string> getWeldOutletSubCategorys()
        {

            // for export in our current collection

            Dictionary<string, string> dict = getDict("select sc.gid,sc.name from subcategory sc " +
                "\njoin category cat on cat.gid=sc.category_gid and e_type='9'" +
                "where sc.type_code  ='14'; ");

            return dict;

        }

        /// <summary>
        /// Returns the gid and name of every component in the given subcategory gid.
        /// </summary>
        internal static Dictionary<string, string> getWeldOutletComponents(string subcat_gid)
        {

            // for export in our current collection
            Dictionary<string, string> dict = getDict("select c.gid,c.name from components c " +
                "\njoin subcategory sc on sc.gid=c.subcategory_gid " +
             "\nwhere sc.gid  ='"+ SqlUtils.fixText(subcat_gid)+"'; ");

            return dict;
        }



        internal static Dictionary<string, string> getPartSubCategoriesFromPart(string categoryGid,string partComponentGid)
        {
            // The scalar read here is the part's component_gid, which is passed on to
            // getPartSubCategories as the current component; an unknown part gid returns null
            // rather than an empty dictionary.
            object oColumnSubcatGid = executeScalar("select component_gid from components_parts where components_parts.gid='" +
                            SqlUtils.fixText(partComponentGid) + "';", true);
            if (oColumnSubcatGid != null)
            {
                string subCatGid = (string)oColumnSubcatGid;

                return getPartSubCategories(categoryGid, subCatGid);

            }
            return null;

        }
        internal static Dictionary<string, string> getPartSubCategories(string categoryGid,  string currentComponentGid)
        {
            // All parts from subCategories of the same with the same Cat & Fitting TypeCode & FittingID & Line Class
            Dictionary<string, string> allParts = read("select c.gid,s.short_name||'-'||c.name from components c " +
                "join subcategory s on s.gid=subcategory_gid " +
                " join category cat on cat.gid=category_gid" +
                " where fitting_id= (select fitting_id from components where gid='" + SqlUtils.fixText(currentComponentGid) +
                "') and s.type_code= (select s.type_code from subcategory s join components c on c.subcategory_gid=s.gid where c.gid='" + SqlUtils.fixText(currentComponentGid) +
                "') and cat.gid='" +
                SqlUtils.fixText(categoryGid) + "'; ")
               .AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));

            return allParts;
        }



        /// <summary>
        /// Same filter as getPartSubCategories, keyed off the row's pipe_type_gid, with labels made
        /// of the category type, a dash and the component name.
        /// </summary>
        internal static Dictionary<string, string> getPipeComponents(string categoryGid, DataRow dr)
        {
            string compGid = (string)dr["pipe_type_gid"];

            Dictionary<string, string> allComponents = read("select c.gid,cat.type||'- '||c.name from components c " +
                "join subcategory s on s.gid=subcategory_gid " +
                " join category cat on cat.gid=category_gid" +
                " where fitting_id= (select fitting_id from components where gid='" + SqlUtils.fixText(compGid) +
                "') and s.type_code= (select s.type_code from subcategory s join components c on c.subcategory_gid=s.gid where c.gid='" + SqlUtils.fixText(compGid) +
                "') and cat.gid='" +
                SqlUtils.fixText(categoryGid) + "'; ")
                .AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));

            return allComponents;
        }


    }
}
