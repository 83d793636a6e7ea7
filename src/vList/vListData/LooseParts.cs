/*
 * Manages a SQLite table of loose parts: listing it plain or grouped, adding rows from users, a
 * parts tree, kits, a web page or Revit elements, deleting them, filling in part numbers and
 * saving chosen rows as a new kit. Statements are built as SQL text and run through SqlUtils. Most
 * insert and delete methods raise the static partsChanged event afterwards, passing "insert" or
 * "delete" so listeners can refresh. read stores its result in dtLooseParts, and delete calls read
 * before using that table to find rows that share a name. Each instance also listens for
 * configuration changes and reapplies part numbers when the fab location changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Xml.Linq;
using vListUtils;

namespace vListData
{
    public class LooseParts
    {
        /// <summary>
        /// Each instance adds its own handler to the static configurationChangedEvent, so every
        /// instance created reacts to a configuration change.
        /// </summary>
        public LooseParts()
        {
            configNameSpace.config_vList.configurationChangedEvent += new configNameSpace.config_vList.configurationChangedEventDelegate(Config_vList_configurationChangedEvent);
        }

        private void Config_vList_configurationChangedEvent(string config)
        {
            // Only the fabLocationGid key matters here, and it triggers a full reset so every row
            // picks up numbers for the new location.
            if (config == "fabLocationGid") this.updateLoosePartNumbers(true);
        }

        /// <summary>
        /// Static, so one subscription hears changes made through any instance; insertFromRevit and
        /// deleteAll do not raise it.
        /// </summary>
        public static event partsChangedEventDelegate partsChanged;
        public delegate void partsChangedEventDelegate(string action);

        /// <summary>
        /// Writes one column of the row with the given gid through Update.saveNowProject, using the
        /// gid as the where clause.
        /// </summary>
        internal void setLineFieldValue(string gid, string fieldName, string value)
        {
            Update.saveNowProject(TableName, fieldName, value, " where gid='" + gid + "'", "");
        }

        /// <summary>
        /// Used by most statements in this class; read, readRaw and updateLoosePartNumbers name
        /// LooseParts directly, so an override does not reach them.
        /// </summary>
        public virtual string TableName { get; set; } = "LooseParts";

        public System.Data.DataTable dtLooseParts { get; set; }

        public bool isEmpty
        {
            get
            {
                // A query for at most one gid avoids counting the whole table.
                var result = SqlUtils.executeScalar("select gid from " + TableName + " limit 1", true);
                return result == null || result == DBNull.Value;
            }
        }

        internal System.Data.DataTable read(string groupBy = "none")
        {
            // "none" lists each row; "desc" and "line" add a group by and sum qty across the
            // grouped rows.
            var isNone = groupBy == "none";
            var disableQty = "N";

            string sql = "   where description is not null " +
                " order by line_name,id";

            if (groupBy == "desc")
            {
                sql = "  where description is not null " +
                    " group by description " +
                    " order by description  ";
                // Y marks grouped rows so the quantity, being a sum over several rows, is flagged
                // as not editable per row.
                disableQty = "Y";
            }
            else if (groupBy == "line")
            {
                sql = "  where description is not null " +
                    " group by line_name,description" +
                    " order by line_name,description";
                disableQty = "Y";
            }

            // The computed qty, id and length_str columns come before *, and id and length_str are
            // filled after the read; loc_image is set only for rows whose origin is Revit.
            var query = $@"
                 select   {(isNone ? "qty" : "sum(qty)")} as qty,0 as id,'{disableQty}' as disableQty,
               " +
               $@"   iif(origin=='Revit','{configNameSpace.configCommon.showMePng}',null) as  loc_image,
                 '' as length_str, * {configNameSpace.configCommon.del_image}
                 from LooseParts {sql}
              ";

            dtLooseParts = SqlUtils.read(query);

            var id = 1;
            foreach (DataRow dr in dtLooseParts.Rows)
            {
                // The cast requires length to be a non-null real in every returned row; a length
                // of 0 or less gives an empty length_str.
                var length = (double)dr["length"];
                dr["length_str"] = (length > 0) ? vListUtils.convert.DoubleToFeetString(length, false) : "";
                // Overwrites id with the 1-based position in the sort order, so the first row gets
                // 1, the second 2, and so on.
                dr["id"] = id++;
            }

            return dtLooseParts;
        }

        /// <summary>
        /// The cast relies on SQLite returning count() as a 64-bit integer.
        /// </summary>
        public long count => (long)SqlUtils.executeScalar("select count() from " + TableName, true);

        /// <summary>
        /// Prefer the fab location part number by default, or the Viking location as a fallback
        /// If reset, always save off whichever is best, otherwise only save when blank
        /// </summary>
        /// <param name="reset">Should we reset all values in the LooseParts table, or only fill values isNullOrWhitespace</param>
        public void updateLoosePartNumbers(bool reset = true) {
            // An open project's location takes priority over the configured fab location.
            var fabLocationGid = table.project == null ? configNameSpace.config_vList.FabLocationGid : table.project.Location;
            // The Viking location is configured by name and looked up by name; if no row matches,
            // the configured value itself is used as the gid in the queries below.
            var vikingLocationGid = (string)SqlUtils.executeScalar($"SELECT gid FROM locations WHERE name = '{SqlUtils.fixText(configNameSpace.config_vList.VikingLocation)}'", true);
            if (string.IsNullOrEmpty(vikingLocationGid)) vikingLocationGid = configNameSpace.config_vList.VikingLocation;
            // With reset false, rows that already hold a non-empty part number are left untouched
            // by both passes.
            var whereClauseAppend = reset ? "" : "AND (LooseParts.part_number IS NULL OR LooseParts.part_number = '')";
            // First pass: rows whose component has a non-empty part number at the fab location
            // take that number. The EXISTS guard keeps the subquery from writing NULL over rows
            // without one.
            SqlUtils.executeNonQuery(
                $@"
                UPDATE LooseParts
                SET part_number = (
                    SELECT pn.part_number 
                    FROM part_numbers pn
                    WHERE pn.component_part_gid = LooseParts.component_part_gid
                    AND pn.location_gid = '{fabLocationGid}'
                    AND pn.part_number IS NOT NULL
                    AND pn.part_number != ''
                )
                WHERE LooseParts.component_part_gid IS NOT NULL
                AND LooseParts.component_part_gid != ''
                {whereClauseAppend}
                AND EXISTS (
                    SELECT 1 FROM part_numbers pn
                    WHERE pn.component_part_gid = LooseParts.component_part_gid
                    AND pn.location_gid = '{fabLocationGid}'
                    AND pn.part_number IS NOT NULL
                    AND pn.part_number != ''
                );");
            // Second pass: only rows with no fab number, thanks to NOT EXISTS, and with a Viking
            // number take the Viking one. For example, a component with fab "A1" and Viking "V9"
            // gets A1, one with only V9 gets V9, and one with neither keeps its current value.
            SqlUtils.executeNonQuery(
                $@"
                UPDATE LooseParts
                SET part_number = (
                    SELECT pn.part_number 
                    FROM part_numbers pn
                    WHERE pn.component_part_gid = LooseParts.component_part_gid
                    AND pn.location_gid = '{vikingLocationGid}'
                    AND pn.part_number IS NOT NULL
                    AND pn.part_number != ''
                )
                WHERE LooseParts.component_part_gid IS NOT NULL
                AND LooseParts.component_part_gid != ''
                {whereClauseAppend}
                AND NOT EXISTS (
                    SELECT 1 FROM part_numbers pn
                    WHERE pn.component_part_gid = LooseParts.component_part_gid
                    AND pn.location_gid = '{fabLocationGid}'
                    AND pn.part_number IS NOT NULL
                    AND pn.part_number != ''
                )
                AND EXISTS (
                    SELECT 1 FROM part_numbers pn
                    WHERE pn.component_part_gid = LooseParts.component_part_gid
                    AND pn.location_gid = '{vikingLocationGid}'
                    AND pn.part_number IS NOT NULL
                    AND pn.part_number != ''
                );");
        }

        internal void deleteAll()
        {
            SqlUtils.executeNonQuery("delete from " + TableName + ";");
        }

        /// <summary>
        /// bShowHide true deletes just the row's gid. Otherwise every row with the same name is
        /// deleted.
        /// </summary>
        public void delete(bool bShowHide, DataRow dr)
        {
            // remove loose parts row
            string sql;

            if (bShowHide)
            {
                sql = " delete from " + TableName + " where gid='" + (string)dr["gid"] + "'; ";
            }
            else
            {
                // Reloads dtLooseParts ungrouped so the lookup below sees individual rows. This
                // also replaces any grouped table held before the call.
                read("none");

                // Single quotes are doubled because the name is inserted into a DataTable.Select
                // filter string.
                var gidList = dtLooseParts.Select("name = '" + ((string)dr["name"]).Replace("'", "''") + "'")
                    .AsEnumerable()
                    .Select(p => p.Field<string>("gid"))
                    .ToList();

                // An empty match list gives ('') and so deletes nothing. Two gids give ('a','b').
                var gidsForSql = "('" + string.Join("','", gidList) + "')";

                sql = " delete from " + TableName + " where gid in " + gidsForSql + "; ";

            }

            SqlUtils.executeNonQuery(sql);

            partsChanged?.Invoke("delete");
        }

        /// <summary>
        /// With groupBy "line", rows must match both description and line_name. Any other value
        /// deletes every row with that description, mirroring the grouping used by read.
        /// </summary>
        internal void deleteGrouped(DataRow dr, string groupBy)
        {
            // A DBNull cell turns into an empty string through ToString.
            var description = SqlUtils.fixText((dr["description"] != null) ? dr["description"].ToString() : "");
            string sqlWhere = "";
            if (groupBy == "line")
            {
                var line_name = SqlUtils.fixText((dr["line_name"] != null) ? dr["line_name"].ToString() : "");
                sqlWhere = "delete from " + TableName +
                    " where description='" + description + "' and line_name='" + line_name + "';";
            }
            else
            {
                sqlWhere = "delete from " + TableName +
                    " where description='" + description + "';";
            }
            SqlUtils.executeNonQuery(sqlWhere);

            partsChanged?.Invoke("delete");
        }

        /// <summary>
        /// Adds a blank row with qty 1 and origin User for the user to fill in.
        /// </summary>
        public void insertPart()
        {
            var gid = Guid.NewGuid().ToString();

            SqlUtils.executeNonQuery(
                " insert into " + TableName + " (gid,qty,origin) " +
                " values ('" + gid + "',1,'User'); ");

            partsChanged?.Invoke("insert");
        }

        public void insertPart(string partGid)
        {
            var gid = Guid.NewGuid().ToString();

            // Description and part number come from the component tables at the time of insertion,
            // and origin is Tree.
            var desc = vListData.table.componentParts.getFittingDesc(partGid);
            var partNumber = vListData.table.partNumbers.getPartNumber(partGid);

            SqlUtils.executeNonQuery(
                " insert into " + TableName + " (gid,component_part_gid,description,part_number,qty,origin) " +
                " values ('" + gid + "','" + partGid + "','" + SqlUtils.fixText(desc) + "','" + SqlUtils.fixText(partNumber) + "',1,'Tree'); ");

            partsChanged?.Invoke("insert");
        }

        internal void insertFromKit(string kitGid)
        {
            // Copies each member of the kit as a separate row tagged with kit_gid. Its origin is
            // taken from the member's source column.
            var dt = SqlUtils.read("select * from components_parts_kits where kit_gid='" + SqlUtils.fixText(kitGid) + "';");
            foreach (DataRow dr in dt.Rows)
            {
                var gid = Guid.NewGuid().ToString();
                SqlUtils.executeNonQuery(
                    " insert into " + TableName + " (gid,kit_gid,qty,length,component_part_gid,description,origin,part_number) " +
                    " values ('" + gid + "','" + SqlUtils.fixText(kitGid) + "','" + ((long)dr["qty"]).ToString() + "','" + ((double)dr["length"]).ToString() + "','" +
                        SqlUtils.fixText((string)dr["component_part_gid"]) + "','" + SqlUtils.fixText((string)dr["desc"]) + "','" + SqlUtils.fixText((string)dr["source"]) + "','" + SqlUtils.fixText((string)dr["part_number"]) + "'); ");
            }

            partsChanged?.Invoke("insert");
        }

        /// <summary>
        /// Insert from Loose Parts web page
        /// </summary>
        internal void insertPartFromWeb(long quantity, string description, string partNumber)
        {
            // Quantity comes from the caller rather than defaulting to 1, and origin is WebPage.
            Guid gid = Guid.NewGuid();

            SqlUtils.executeNonQuery(                
                " insert into " + TableName + " (gid,qty,description,part_number,origin) " +
                " values ('" + gid + "','" + quantity.ToString() + "','" + SqlUtils.fixText(description) + "','" + SqlUtils.fixText(partNumber) + "','WebPage'); ");

            partsChanged?.Invoke("insert");
        }

        /// <summary>
        /// Returns the SQL rather than running it, so callers can batch several elements. It
        /// returns an empty string for excluded families.
        /// </summary>
        internal string insertFromRevitSql
            (string gidPiece, string lineName, string familyName, string _1, long elementId, string dims, string partNumber = "", int qty = 1, bool deleteElement = true)
        {
            var fam = familyName.ToUpper();

            // The match ignores case because the name is upper-cased. For example "Vpf Welded
            // Outlet" is excluded, while "VPF Tee" is kept.
            if (fam.Contains("GOL") || fam.Contains("POL") || fam.Contains("INSTASEAL") ||
                (fam.Contains("VPF") && fam.Contains("WELDED OUTLET")))
            { return ""; }
            

            var gid = Guid.NewGuid().ToString();
            // The description is the dimensions, a space and the family name.
            var desc = dims + ' ' + familyName;

            var tempPN = partNumber;
            var pn = SqlUtils.fixText(tempPN);

            string sql = "";

            // Deleting the element's existing rows first makes a repeat insert replace them, so
            // one Revit element does not pile up duplicate rows.
            if (deleteElement) { sql = "delete from " + TableName + "  where element_id='" + elementId.ToString() + "';"; }

            sql = sql +
                " insert into " + TableName +
                " (gid,gid_piece,component_part_gid,line_name,description,part_number,element_id,qty,origin) " +
                " values ('" + gid + "','" + gidPiece + "','" + "" + "','" + SqlUtils.fixText(lineName) + "','" + SqlUtils.fixText(desc) + "','" +
                        pn + "','" + elementId.ToString() + "','" + qty.ToString() + "','Revit'); ";

            return sql;
        }

        internal void insertFromRevit(string gidPiece, string lineName, string familyName, string typeName, long elementId, string dims, string partNumber = "", int qty = 1, bool deleteElement = true)
        {
            var sql = insertFromRevitSql(gidPiece, lineName, familyName, typeName, elementId, dims, partNumber, qty, deleteElement);
            // An excluded family yields no SQL and nothing is run; no partsChanged event is raised
            // either way.
            if (sql != "")
                SqlUtils.executeNonQuery(sql);
        }

        internal DataTable readRaw()
        {
            // Drops the gid and timestamp columns so the result holds only the part data.
            var columns = SqlUtils.columnNames("LooseParts");
            columns.Remove("gid");
            columns.Remove("saved_at_utc");
            columns.Remove("created_at_utc");

            return SqlUtils.read("select " + string.Join(", ", columns) + "  from LooseParts");
        }

        internal Dictionary<string, string> getPartsKitSubCategories()
        {
            // Maps subcategory gid to name for PartsKit subcategories in name order.
            var dt = SqlUtils.read($"select gid, name from subcategory where type_code='{(int)SubCategory.eSubCategoryType.PartsKit}' order by name;");

            var result = new Dictionary<string, string>();
            foreach (DataRow dr in dt.Rows)
            {
                result[(string)dr["gid"]] = (string)dr["name"];
            }

            return result;
        }

        /// <summary>
        /// Save Loose Parts as a Kit.
        /// </summary>
        internal bool saveAsKit(string kitName, string subCatGid, string newSubCatName, List<DataRow> rows)
        {
            // Without a subcategory gid, a new PartsKit subcategory named newSubCatName is created
            // under the first Parts category. The method returns false if no such category exists.
            if (String.IsNullOrEmpty(subCatGid))
            {
                var catGid = (string)SqlUtils.executeScalar($"select gid from category where e_type='{(int)Category.eCategoryType.Parts}' limit 1;", true);
                if (String.IsNullOrEmpty(catGid)) { return false; }

                subCatGid = Guid.NewGuid().ToString();

                // The owner is bound as a parameter rather than built into the text.
                SqlUtils.execute($"insert into subcategory (gid, category_gid, name, owner, notes, type_code) " +
                                        $"values ('{subCatGid}','{catGid}','" + SqlUtils.fixText(newSubCatName) + $"',@owner,'','{(int)SubCategory.eSubCategoryType.PartsKit }');", new SQLiteParameter("@owner", configNameSpace.config_vList.CurrentOwner));
            }

            var kitGid = Guid.NewGuid().ToString();

            // The kit row in components and its member rows are built into one SQL string and run
            // in a single call after the loop.
            var sql = SqlUtils.updateChangeSql() + 
                "insert into components (gid, subcategory_gid, name, owner, notes, short_name) values " +
                                        "('" + kitGid + "','" + subCatGid + "','" + SqlUtils.fixText(kitName) + "',@owner,'','');";
            foreach (DataRow dr in rows)
            {
                var gidCpk = Guid.NewGuid().ToString();
                // The cast requires qty to be a 64-bit integer in each row; summed qty from
                // grouped rows also qualifies.
                var qty = (long)dr["qty"];
                var desc = SqlUtils.fixText((dr["description"] != null) ? dr["description"].ToString() : "");
                var part_number = SqlUtils.fixText((dr["part_number"] != null) ? dr["part_number"].ToString() : "");
                var component_part_gid = SqlUtils.fixText((dr["component_part_gid"] != null) ? dr["component_part_gid"].ToString() : "");

                // Each member gets source KitUser. When the kit is later loaded with
                // insertFromKit, that value becomes the row's origin.
                sql = sql + "insert into components_parts_kits " +
                                        " (gid, kit_gid, qty, desc, part_number, component_part_gid, owner, source) values " +
                                        "('" + gidCpk + "','" + kitGid + "','" + qty.ToString() +
                                        "','" + desc + "','" + part_number + "','" + component_part_gid + "',@owner,'KitUser');";
            }

            // The one @owner parameter fills every @owner placeholder in the batch.
            SqlUtils.execute(sql, new SQLiteParameter("@owner", configNameSpace.config_vList.CurrentOwner));
            return true;
        }

    }
}
