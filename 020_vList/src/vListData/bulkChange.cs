/*
 * Applies one edited grid value to every matching row of a project table, and supplies the
 * gid-to-name dictionaries used to pick replacement values. The BulkChange constructor maps the
 * edited field to a match column, an old value and a new value. It then either calls a specialised
 * Update method or falls through to one generic Update.bulkChangeProject call at the end. Every
 * call made for one change passes the same GUID string. Afterwards it runs any SQL left in sql,
 * revalidates the line set that owns the table, and raises the "bulkchange" event.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data;

using BelsaVia;
using FenmeRia;

namespace vListData;

internal class BulkChange:UtilityFunctions {

    /// <summary>
    /// Returns the categories whose subcategories share both type_code and category e_type with the
    /// row's component. Grouping by cat.gid gives one entry per category, so ToDictionary sees no
    /// duplicate key, and the order follows sort_order.
    /// </summary>
    internal static Dictionary<string, string> getMatchingFittingCategory(DataRow dr) {

        string component_gid = SqlUtils.fixText((string)dr["component_gid"]);

        string sql = @"select cat.gid,cat.name from category cat 
 join subcategory s on s.category_gid=cat.gid 
  where s.type_code in ( select s.type_code from subcategory s 
  join components c on c.subcategory_gid= s.gid 
  join category cat on cat.gid=s.category_gid 
  where  c.gid='" + component_gid + @"' ) AND cat.e_type in( select e_type from subcategory s 
  join components c on c.subcategory_gid= s.gid 
  join category cat on cat.gid=s.category_gid 
  where  c.gid='" + component_gid + @"' ) group by cat.gid order by cat.sort_order";

        return SqlUtils.read(sql).AsEnumerable().ToDictionary(
            row => row.Field<string>(0),
            row => row.Field<string>(1)
        );
    }

    /// <summary>
    /// Each key is a component gid and a part gid joined by a tab, which the common_name case
    /// splits again. The query lists the other components in the row's subcategory that have a part
    /// whose D1 equals the row's diameter_id; the row's own component is excluded.
    /// </summary>
    internal static Dictionary<string, string> getMatchingHanger(DataRow dr) {

        string component_gid = SqlUtils.fixText((string)dr["component_gid"]);
        long diameter_id = (long)dr["diameter_id"];
        string sql = @"select cc.gid||char(9)||cp.gid,cp.name||' '||cc.name from components cc 
 join components_parts cp on cp.component_gid=cc.gid and cp.D1='" + diameter_id.ToString() + @"' 
 join subcategory sc on sc.gid=cc.subcategory_gid 
 where subcategory_gid =
          (select subcategory_gid from components c where  c.gid='" + component_gid + @"')
and cc.gid!='" + component_gid + "';";

        return SqlUtils.getDict(sql);
    }

    /// <summary>
    /// The enum values are written into the SQL as integers. The query selects subcategories that
    /// have the weld-outlet type_code and whose category has the weld-outlet e_type.
    /// </summary>
    internal static Dictionary<string, string> getWeldOutletSubCategorys() {

        string sql = @"select sc.gid,sc.name from subcategory sc 
join category cat on cat.gid=sc.category_gid and e_type='" + ((long)eExtendedType.WeldOutlets).ToString() + @"'" + @"where sc.type_code  ='" + ((long)eTypeCode.WeldOutlets).ToString() + @"'; ";

        return SqlUtils.getDict(sql);
    }

    internal static Dictionary<string, string> getWeldOutletComponents(string subcat_gid) {

        string sql = @"select c.gid,c.name from components c 
join subcategory sc on sc.gid=c.subcategory_gid 
where sc.gid  ='" + SqlUtils.fixText(subcat_gid) + @"'; ";

        return SqlUtils.getDict(sql);
    }

    /// <summary>
    /// Resolves a part gid to its component gid and then delegates to getPartSubCategories. Returns
    /// null when no part with that gid exists.
    /// </summary>
    internal static Dictionary<string, string> getPartSubCategoriesFromPart(string categoryGid, string partComponentGid) {

        object response = SqlUtils.executeScalar("select component_gid from components_parts where components_parts.gid='" + SqlUtils.fixText(partComponentGid) + @"';", true);
        return response == null ? null : getPartSubCategories(categoryGid, (string)response);
    }

    /// <summary>
    /// Lists the components that share fitting_id and type_code with the given component, limited
    /// to one category. Each value is the subcategory short name, '-', and the component name.
    /// </summary>
    internal static Dictionary<string, string> getPartSubCategories(string categoryGid, string currentComponentGid) {


        return SqlUtils.read(@"select c.gid,s.short_name||'-'||c.name from components c 
 join subcategory s on s.gid=subcategory_gid 
 join category cat on cat.gid=category_gid 
 where fitting_id= (select fitting_id from components where gid='" + SqlUtils.fixText(currentComponentGid) + @"') 
 and s.type_code= (select s.type_code from subcategory s join components c on c.subcategory_gid=s.gid where c.gid='" + SqlUtils.fixText(currentComponentGid) + @"') 
 and cat.gid='" + SqlUtils.fixText(categoryGid) + @"'; ").AsEnumerable().ToDictionary(
      row => row.Field<string>(0),
      row => row.Field<string>(1)
  );

    }
    /// <summary>
    /// Works like getPartSubCategories, but the reference component is the row's pipe_type_gid and
    /// each label starts with the category type.
    /// </summary>
    internal static Dictionary<string, string> getPipeComponents(string categoryGid, DataRow dr) {

        string pipe_type_gid = SqlUtils.fixText((string)dr["pipe_type_gid"]);


        return SqlUtils.read(@"select c.gid,cat.type||'- '||c.name from components c
 join subcategory s on s.gid=subcategory_gid 
 join category cat on cat.gid=category_gid 
 where fitting_id= (select fitting_id from components where gid='" + pipe_type_gid + @"') 
 and s.type_code= (select s.type_code from subcategory s join components c on c.subcategory_gid=s.gid where c.gid='" + pipe_type_gid + @"') 
 and cat.gid='" + SqlUtils.fixText(categoryGid) + @"'; ").AsEnumerable().ToDictionary(
      row => row.Field<string>(0),
      row => row.Field<string>(1)
  );

    }

    /// <summary>
    /// sourceValue is the old value matched in whereField, and sourceGid is the value written.
    /// whereValue and destValue add an optional second match column. A case sets bDone when it has
    /// already written its change, which skips the generic update. uid is passed to every Update
    /// call made here.
    /// </summary>
    public BulkChange(BulkChangeInfo bulkChange) {

        string sourceValue = "";
        string destValue = "";
        string sourceGid = "";
        string newValue;
        string whereField = "";
        string whereValue = "";
        string sql = "";
        var uuid = System.Guid.NewGuid();
        string uid = uuid.ToString();
        bool bDone = false;


        switch (bulkChange.field) {
            case "qty":
                whereField = "qty";
                sourceValue = bulkChange.row[whereField].ToString();
                // The new quantity arrives in newGid, not newValue.
                sourceGid = bulkChange.newGid;
                break;

            case "pipe_name":
                whereField = "pipe_type_gid";
                sourceValue = bulkChange.row[whereField].ToString();
                sourceGid = bulkChange.newComponentGid;

                // When the pipe is edited together with its diameter, the generic update also
                // matches the diameter_id whose display text equals currentValue2.
                if (bulkChange.field2 == "diameter_str") {
                    whereValue = "diameter_id";
                    destValue = table.sizes.AllDiameter.FirstOrDefault(x => x.Value == bulkChange.currentValue2).Key.ToString();
                }


                break;

            case "fitting":
                // Replaces the component and also moves each row to the part of the new component
                // that has the same four dimensions.
                if (bulkChange.field2 == "fittingAndSize") {
                    whereField = "component_gid";
                    sourceValue = bulkChange.row[whereField].ToString();
                    sourceGid = bulkChange.newComponentGid;
                    whereValue = "component_part_gid";
                    destValue = bulkChange.row[whereValue].ToString();

                    // Reads d1..d4 of the current part. If the part is missing, a message is shown
                    // and the constructor returns before any update, validation or event.
                    sql = "select d1,d2,d3,d4 from components_parts  where gid='" + SqlUtils.fixText(destValue) + @"';";
                    var reader = SqlUtils.reader(sql);
                    if (reader == null || !reader.Read()) {
                        reader?.Close();
                        MsgBox.Show("No sizes for gid " + destValue, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                        return;
                    }
                    // The casts require d1..d4 to be non-null integers. The lookup needs all four
                    // to match exactly.
                    sql = "select gid from components_parts  where component_gid='" + SqlUtils.fixText(sourceGid) + "' and d1='" + ((long)reader[0]).ToString() + "' and d2='" + ((long)reader[1]).ToString() + "'  and d3='" + ((long)reader[2]).ToString() + "' and d4='" + ((long)reader[3]).ToString() + @"';";
                    reader.Close();
                    object oDestValue = SqlUtils.executeScalar(sql, true);
                    if (oDestValue == null) {
                        MsgBox.Show("No matching sizes for " + table.components.getFittingName(sourceGid), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                        return;
                    }
                    string newGid = oDestValue.ToString();

                    // Both calls carry the same uid. The first passes the component change along
                    // with the old part as the second match value. The second replaces the old
                    // part gid with the matched one.
                    Update.bulkChangeProject(bulkChange.tableName, whereField, sourceValue, whereValue, destValue, sourceGid, uid);
                    Update.bulkChangeProject(bulkChange.tableName, whereValue, destValue, "", "", newGid, uid);
                    bDone = true;

                } else {
                    // With "None", sourceGid stays empty, so the generic call at the end writes an
                    // empty value for rows that match both the old component and the old part.
                    if (bulkChange.newGid == "None") {
                        whereField = "component_gid";
                        sourceValue = bulkChange.row[whereField].ToString();
                        newValue = bulkChange.newGid;
                        sourceGid = "";

                        whereValue = "component_part_gid";
                        destValue = bulkChange.row[whereValue].ToString();

                    } else {
                        whereField = "component_gid";
                        sourceValue = bulkChange.row[whereField].ToString();
                        newValue = bulkChange.newGid;
                        sourceGid = bulkChange.newComponentGid;

                        // Changes the component on rows with the old component. For ISP drop
                        // pieces, the part gid is then handled by a separate clearing call.
                        Update.bulkChangeProjectComponent(bulkChange.tableName, whereField, sourceValue, sourceGid, uid);
                        if (bulkChange.tableName == table.ispDropPieces.TableName) {
                            string current_component_part_gid = bulkChange.row["component_part_gid"].ToString();
                            Update.bulkChangeClearComponentPartProject(bulkChange.tableName, sourceValue, current_component_part_gid, uid);
                        }
                        bDone = true;
                    }
                }
                break;

            case "start_fitting_name":
            case "second_fitting_name":
                // The same code serves both end-fitting columns; only the column name differs.
                whereField = bulkChange.field == "start_fitting_name" ? "component_part_gid_start" : "component_part_gid_second";
                // "None" leaves sourceGid empty for the generic update at the end.
                if (bulkChange.newGid == "None") {
                    sourceValue = bulkChange.row[whereField].ToString();
                    newValue = bulkChange.newGid;
                    sourceGid = "";

                } else {
                    sourceGid = bulkChange.newComponentGid;
                    sourceValue = bulkChange.row[whereField].ToString(); // gid of fitting we're looking for mate
                    sql = "select d1,d2,d3,d4 from components_parts  where gid='" + SqlUtils.fixText(sourceValue) + @"';";
                    var reader = SqlUtils.reader(sql);
                    if (reader == null || !reader.Read()) {
                        reader?.Close();
                        MsgBox.Show("No sizes for gid " + sourceValue, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                        return;
                    }
                    sql = "select gid from components_parts  where component_gid='" + SqlUtils.fixText(sourceGid) + "' and d1='" + ((long)reader[0]).ToString() + "' and d2='" + ((long)reader[1]).ToString() + "'  and d3='" + ((long)reader[2]).ToString() + "' and d4='" + ((long)reader[3]).ToString() + @"';";
                    reader.Close();
                    object oDestValue = SqlUtils.executeScalar(sql, true);
                    if (oDestValue == null) {
                        // The message shows newValue, the display text of the chosen fitting.
                        MsgBox.Show("No matching parts for " + bulkChange.newValue, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                        return;
                    }
                    // matchingPartGid is the gid of fitting we're replacing it with
                    string matchingPartGid = oDestValue.ToString();


                    Update.bulkChangeProject(bulkChange.tableName, whereField, sourceValue, "", "", matchingPartGid, uid);


                    bDone = true;
                }

                break;

            case "fitting_sizes":

                whereField = "component_part_gid";
                sourceValue = bulkChange.row[whereField].ToString();
                // newGid holds a key pad description. getGid resolves it to the part gid of the
                // new size, and make_on is passed along with it.
                newValue = bulkChange.newGid; // desc
                sourceGid = table.componentKeyPad.getGid(newValue); // gid for new size

                string old_component_part_gid = bulkChange.row[whereField].ToString();
                string make_on = bulkChange.row["make_on"].ToString();

                Update.bulkChangeComponentPartProject(bulkChange.tableName, old_component_part_gid, sourceGid, make_on, uid);
                bDone = true;

                break;

            case "color_name":
                whereField = "color_name";
                sourceValue = bulkChange.row[whereField].ToString();
                newValue = bulkChange.newGid;
                // The value written is the colour name returned by getDesc, not a gid.
                sourceGid = table.componentKeyPad.getDesc(newValue); // name of new color
                break;

            case "length_str":
                // The display column length_str maps to the numeric length column; the new value
                // arrives in newGid.
                whereField = "length";
                sourceValue = bulkChange.row[whereField].ToString();
                sourceGid = bulkChange.newGid;
                break;

            case "center_length_str":
                whereField = "center_length";

                // Matches on the row's current double value and writes bulkChange.length. The weld
                // outlet run lengths for this uid are then recomputed from the new center lengths.
                double cval = (double)bulkChange.row[whereField];
                double lv = bulkChange.length;
                Update.bulkChangeProject(bulkChange.tableName, whereField, cval, "", "", lv, uid);

                table.weldOutlet.setAllRunLengths(uid);

                break;
            case "run_length_str":
                whereField = "run_length";

                double val = (double)bulkChange.row[whereField];
                double lval = bulkChange.length;
                // Mirrors the center_length case: after the run lengths change, the center lengths
                // are recomputed.
                Update.bulkChangeProject(bulkChange.tableName, whereField, val, "", "", lval, uid);

                table.weldOutlet.setAllCenterLengths(uid);
                // A single space trims to empty, so the SQL step after the switch is skipped.
                sql = " ";

                break;
            case "fabricate":
                whereField = "fabricate";
                // Toggles the flag, and any stored value other than "0" counts as 1. A row holding
                // 0 matches "0" and writes "1"; a row holding 1 matches "1" and writes "0".
                sourceValue = (bulkChange.row[whereField].ToString() == "0" ? "0" : "1");
                sourceGid = (bulkChange.row[whereField].ToString() == "0" ? "1" : "0");
                break;

            case "fabricate_hanger":
                whereField = "fabricate_hanger";
                sourceValue = (bulkChange.row[whereField].ToString() == "0" ? "0" : "1");
                sourceGid = (bulkChange.row[whereField].ToString() == "0" ? "1" : "0");

                break;
            case "line_name":  // Special for revit push back;
                whereField = "line_name";
                // Both names come from currentValue and newValue, and bulkChangeLineName performs
                // the update.
                sourceValue = bulkChange.currentValue;
                sourceGid = bulkChange.newValue;

                Update.bulkChangeLineName(bulkChange.tableName, whereField, sourceValue, sourceGid, uid);
                bDone = true;

                break;

            case "diameter_str":
                whereField = "diameter_id";
                // Display texts are mapped to diameter keys through AllDiameter. bDone stays
                // false, so the generic update at the end also runs with the same keys.
                sourceValue = table.sizes.AllDiameter.FirstOrDefault(x => x.Value == bulkChange.currentValue).Key.ToString();
                sourceGid = table.sizes.AllDiameter.FirstOrDefault(x => x.Value == bulkChange.newValue).Key.ToString();

                Update.bulkChangePipeDiameterProject(bulkChange.tableName, sourceValue, sourceGid, uid);
                break;

            case "make_on":
                whereField = bulkChange.field;
                // Only the first character is stored, so "No" becomes "N". An empty string throws
                // here.
                sourceValue = bulkChange.currentValue.Substring(0, 1);
                sourceGid = bulkChange.newValue.Substring(0, 1);
                break;

            case "fitting_pos":
                whereField = bulkChange.field;
                // The where column is fitting_pos, but the old value is read from fitting_pos_key.
                // The new key pad entry is resolved to a gid.
                sourceValue = bulkChange.row["fitting_pos_key"].ToString();
                newValue = bulkChange.newGid;
                sourceGid = table.componentKeyPad.getGid(newValue);
                break;

            case "common_name":

                // newGid comes from a getMatchingHanger key, so it holds a component gid and a
                // part gid split on the tab. Input without a tab throws when index 1 is read.
                string[] newValues = bulkChange.newGid.Split('\t');

                whereField = "component_gid";
                sourceValue = bulkChange.row[whereField].ToString();
                sourceGid = newValues[0];

                whereValue = "part_gid";
                destValue = bulkChange.row[whereValue].ToString();
                string newValue2 = newValues[1];

                Update.bulkChangeProject(bulkChange.tableName, whereField, sourceValue, whereValue, destValue, sourceGid, uid);
                Update.bulkChangeProject(bulkChange.tableName, whereValue, destValue, "", "", newValue2, uid);
                bDone = true;
                break;

            case "hanger_kit_name":

                // With field2 "all", every undeleted hanger line that shares this row's kit is
                // updated; otherwise only this row's line is.
                bool allHangerKits = (bulkChange.field2 == "all");
                List<string> hlgids = new List<string>();
                if (!allHangerKits) {
                    hlgids.Add((string)bulkChange.row["gid"]);
                } else {
                    sql = "select gid from hangerLines where hanger_kit_gid='" + SqlUtils.fixText((string)bulkChange.row["hanger_kit_gid"]) + "' and deleted_at is null;";
                    hlgids = SqlUtils.getList(sql);

                }
                Update.bulkChangHangerKit(hlgids, bulkChange.newComponentGid);

                bDone = true;
                break;

            case "notes_thread":
            case "notes":
            case "end_prep":
                // These plain text fields replace currentValue with newValue in the generic
                // update.
                whereField = bulkChange.field;
                sourceValue = bulkChange.currentValue;
                sourceGid = bulkChange.newValue;
                break;

            default:
                // An unknown field throws before any update has run.
                throw new Exception("Unknown field in bulkChange.field:" + bulkChange.field);

        }

        if (!bDone) {
            Update.bulkChangeProject(bulkChange.tableName, whereField, sourceValue, whereValue, destValue, sourceGid, uid);
        }

        // Executes sql only if it still holds non-blank text after the switch.
        if (sql.Trim().Length > 0)
            SqlUtils.executeNonQuery(sql);

        // Revalidates only the line family that owns the changed table; both weld outlet tables
        // count as weld lines.
        if (bulkChange.tableName == table.threadPieces.TableName || bulkChange.tableName == table.threadLines.TableName) {
            Validate.validateThreadLines();
        }

        if (bulkChange.tableName == table.weldLines.TableName || bulkChange.tableName == table.weldOutlet.TableName || bulkChange.tableName == table.weldOutlet.TableNameOutlets) {
            Validate.validateWeldLines();
        }

        if (bulkChange.tableName == table.ispDropPieces.TableName || bulkChange.tableName == table.ispDropLines.TableName) {
            Validate.validateISPDropLines();
        }
        if (bulkChange.tableName == table.hangers.TableName || bulkChange.tableName == table.hangers.TableNameParts) {
            Validate.validateHangerLines();
        }

        // Reached only when no case returned early.
        utilityFunctionsEvent("bulkchange");

    }

    /// <summary>
    /// Carries the context of one edit from the grid. newGid, newComponentGid and length are filled
    /// in by other code in this assembly after construction.
    /// </summary>
    public class BulkChangeInfo {



        public DataRow row { get; set; }
        public string field { get; set; }
        public string field2 { get; set; }
        public string currentValue { get; set; }// For fittings we need to know the size info as well
        public string currentValue2 { get; set; }// For fittings we need to know the size info as well
        public string newValue { get; set; }
        public string newGid { get; internal set; }
        public string newComponentGid { get; internal set; }
        public double length { get; internal set; }
        public bool isWeldOutlet { get; internal set; }
        public string tableName { get; set; }

        public BulkChangeInfo(DataRow row, string field, string field2, string tableName) {
            this.row = row;
            // ispdrop_name is renamed to pipe_name so that the constructor's pipe case handles ISP
            // drops.
            if (field == "ispdrop_name") {
                field = "pipe_name";
            }
            this.field = field;
            this.field2 = field2;
            this.tableName = tableName;

            // For a pipe edited with its diameter, a pipe "Std" with diameter 2 gives currentValue
            // "Std 2\"" and currentValue2 "2".
            if (field == "pipe_name" && field2 == "diameter_str") {
                this.currentValue = row[field].ToString() + " " + row[field2].ToString() + "\"";
                this.currentValue2 = row[field2].ToString();
            } else {
                this.currentValue = row[field].ToString();
            }
            // True only for the outlets table when a make_on column exists and holds "No".
            this.isWeldOutlet = (tableName == table.weldOutlet.TableNameOutlets) && row.Table.Columns.Contains("make_on") && ((string)row["make_on"] == "No");

        }
    }
}
