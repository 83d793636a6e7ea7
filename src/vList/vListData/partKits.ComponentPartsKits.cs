using System;
using System.Data;
using System.Windows;
using BelsaVia;
using configNameSpace;
using vCalcData;
using vList;
using vListUtils;

namespace vListData
{
    /// <summary>
    /// Reads and edits the parts listed in a kit, stored in components_parts_kits and keyed by
    /// kit_gid. Insert methods attach new rows to the kit currently selected in `table.components`
    /// and stamp them with the current owner. Edits of existing rows go through
    /// `Update.saveNowComponent` or through SQL prefixed with `SqlUtils.updateChangeSql()`. Row
    /// editability is worked out in SQL by comparing the row owner with the current owner.
    /// </summary>
    public class ComponentPartsKits
    {
        public readonly string TableName = "components_parts_kits";

        public DataView dv;
        public DataTable dt { get; set; }

        internal DataView read(string kitGid)
        {

            // disable_row is 0 when the row's owner equals the current owner or the current owner
            // is 'V', else 1. The delete and add image columns follow the same test and are null
            // when the row is not editable.
            string disableRow = " , IIF( ((owner='" + config_vList.CurrentOwner + "') or ('" + config_vList.CurrentOwner + "' = 'V')) , 0,1)  as disable_row";
            string del_image = " , IIF(((owner = '" + config_vList.CurrentOwner + "') or('" + config_vList.CurrentOwner + "' = 'V')),'" + configCommon.delPng + "' , null)  as del_image ";
            string add_image = " , IIF(((owner = '" + config_vList.CurrentOwner + "') or('" + config_vList.CurrentOwner + "' = 'V')),'" + configCommon.addPng + "' , null)  as add_image ";

            DataTable d = SqlUtils.read("select *,'' length_str,'0' as hideRow,'0' as DisableRow " + disableRow + del_image +add_image+" \nfrom " + TableName + " hp " + 
            " where kit_gid= '" + SqlUtils.fixText(kitGid) + "';");


            // length_str is display text: a positive length is formatted in feet, and zero or
            // negative shows blank.
            foreach (DataRow dr in d.Rows)
            {
                double l = (double)dr["length"];
                dr["length_str"] = l>0 ? convert.DoubleToFeetString(l, false):"";
            }

            // Returns the view of a fresh table; the dv field is not assigned here.
            return d.DefaultView;
        }

        /// <summary>
        /// Adds the given fitting to the current kit under a new gid, so repeating the call adds
        /// another row. The description and part number are looked up from the fitting gid.
        /// </summary>
        internal void insertSelectedPart(string partGid, string source)
        {
            string owner = config_vList.CurrentOwner;
            string gid = System.Guid.NewGuid().ToString();
            string kit_gid = table.components.GID;
            string desc = table.componentParts.getFittingDesc(partGid);
            string part_number = table.partNumbers.getPartNumber(partGid);

            SqlUtils.execute(SqlUtils.updateChangeSql() +
                "replace into " + TableName + "('gid', 'kit_gid', 'component_part_gid','desc','part_number','owner','source') values " +
                "('" + gid + "','" + kit_gid + "','" + SqlUtils.fixText(partGid) + "','" + ComponentCommon.fixText(desc) + "','" + SqlUtils.fixText(part_number) + "','" + owner + "','" + SqlUtils.fixText(source) + "'); ");

        }
        /// <summary>
        /// Same as insertSelectedPart, but the description comes from the pipe table.
        /// </summary>
        internal void insertSelectedPipe(string partGid, string source)
        {
            string owner = config_vList.CurrentOwner;
            string gid = System.Guid.NewGuid().ToString();
            string kit_gid = table.components.GID;
            string desc = table.componentPipe.getPipeDesc(partGid);
            string part_number = table.partNumbers.getPartNumber(partGid);

            SqlUtils.execute(SqlUtils.updateChangeSql() +
                "replace into " + TableName + "('gid', 'kit_gid', 'component_part_gid','desc','part_number','owner','source') values " +
                "('" + gid + "','" + kit_gid + "','" + SqlUtils.fixText(partGid) + "','" + ComponentCommon.fixText(desc) + "','" + SqlUtils.fixText(part_number) + "','" + owner + "','" + SqlUtils.fixText(source) + "'); ");

        }








        /// <summary>
        /// Returns without deleting when the owner check on the row's owner fails. The row delete
        /// and the deleted-gid bookkeeping run in a single transaction.
        /// </summary>
        internal void delete(DataRow dr)
        {

            if (!table.VikingCorporateCheck(TableName, (string)dr["owner"], false))
            {
                return;
            }


            // A "name" column, when present, overrides "desc" as the label recorded for the
            // deleted row.
            string desc = "";
            if (dr.Table.Columns.Contains("desc"))
            {
                desc = (string)dr["desc"];
            }
            if (dr.Table.Columns.Contains("name"))
            {
                desc = (string)dr["name"];
            }


            SqlUtils.execute("begin transaction;" +
                "delete from components_parts_kits where gid='" + SqlUtils.fixText((string)dr["gid"]) + "';" +
                table.components.updateDeletedGidSql((string)dr["gid"], TableName, desc) +
                "commit;");
        }

        /// <summary>
        /// Copies every kit field to a new gid, but stamps the copy with the current owner rather
        /// than the source row's owner.
        /// </summary>
        internal void duplicate(DataRow dr)
        {
            string newGid = System.Guid.NewGuid().ToString();


            SqlUtils.execute(SqlUtils.updateChangeSql() +
            "replace into " + TableName + "('gid', 'kit_gid', 'qty','part_number', 'component_part_gid', 'd_code', 'l_code','length','desc','source','owner') values " +
            "('" + newGid + "','" + SqlUtils.fixText((string)dr["kit_gid"]) +
            "','" + ((Int64)dr["qty"]).ToString() +
            "','" + ComponentCommon.fixText((string)dr["part_number"]) +
            "','" + SqlUtils.fixText((string)dr["component_part_gid"]) +
             "','" + ComponentCommon.fixText((string)dr["d_code"]) +
             "','" + ComponentCommon.fixText((string)dr["l_code"]) +
             "','" + ComponentCommon.fixText(dr["length"].ToString()) +
            "','" + ComponentCommon.fixText((string)dr["desc"]) +
            "','" + SqlUtils.fixText((string)dr["source"]) +
            "','" + config_vList.CurrentOwner + "'); ");




        }

        /// <summary>
        /// Only "length_str" and "qty" are handled; other field names are ignored. For length,
        /// value must be a double, and the row and database change only when it differs from the
        /// stored length.
        /// </summary>
        internal void setLineFieldValue(DataRow r1, string fieldName, object value)
        {

            string gid = (string)r1["gid"];

            if (fieldName == "length_str")
            {
                double length1 = (double)value;
                string s = convert.DoubleToFeetString(length1, false);


                r1.BeginEdit();
                if ((double)r1["length"] != length1)
                {
                    r1["length"] = length1;
                    Update.saveNowComponent(TableName, "length", value.ToString(), " where gid='" + SqlUtils.fixText(gid) + "'");
                    // A zero length displays as blank, matching read.
                    r1["length_str"] = length1 == 0 ? "" : s;
                }

                r1.EndEdit();
                return;
            }
            if (fieldName == "qty")
            {
                // qty is saved to the database only; the in-memory row is not changed here.
                Update.saveNowComponent(TableName, "qty", value.ToString(), " where gid='" + SqlUtils.fixText(gid) + "'");
                return;
            }
        }

        /// <summary>
        /// Creates a free-text kit row with empty component_part_gid and part_number. Plain insert
        /// is used because the gid is new.
        /// </summary>
        internal void insertPart(string newName, string source)
        {
            string owner = config_vList.CurrentOwner;
            string gid = System.Guid.NewGuid().ToString();
            string kit_gid = table.components.GID;

            SqlUtils.execute(SqlUtils.updateChangeSql() +
                "insert into " + TableName + "('gid','kit_gid', 'desc','component_part_gid','part_number','owner','source') values " +
                "('" + gid + "','" + kit_gid + "','" + ComponentCommon.fixText(newName) + "','','','" + owner + "','" + SqlUtils.fixText(source) + "'); ");

        }

        /// <summary>
        /// Rows added from the web page carry a fixed source of 'KitWebPage' and no linked
        /// component part.
        /// </summary>
        internal void insertPartFromWeb(Int64 qty, string name, string partNumber)
        {
            string owner = config_vList.CurrentOwner;
            string gid = System.Guid.NewGuid().ToString();
            string kit_gid = table.components.GID;

            SqlUtils.execute(SqlUtils.updateChangeSql() +
                "insert into " + TableName + "('gid','kit_gid', 'desc','qty','component_part_gid','part_number','owner','source') values " +
                "('" + gid + "','" + kit_gid + "','" + ComponentCommon.fixText(name) + "','" + qty.ToString()+ "','','" 
                + SqlUtils.fixText(partNumber) + "','" + owner + "','KitWebPage'); ");

        }


    }
}
