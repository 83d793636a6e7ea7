/*
 * Stores part numbers per location for component parts and builds the parts grid. readAllParts
 * combines the active location's own numbers with the reference location's
 * (config_vList.VikingLocation) numbers for parts the active location has not numbered.
 * setLineFieldValue writes grid edits back, copying a reference value into a local row rather than
 * changing it. The active location follows the same project-or-config rule as Locations. The
 * picker methods return lists that begin with "All", and readAllParts takes "All" in table.config
 * FitCat, FitSub or FitCom to mean no filter at that level. Deletes raise the static
 * partNumberChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BelsaVia;

namespace vListData {
    public class PartNumbers {
        internal readonly string TableName = "part_numbers";

        public static event partNumberChangedEventDelegate partNumberChangedEvent;    //define the event

        public PartNumbers () {
        }

        public delegate void partNumberChangedEventDelegate (string actionName);

        internal DataTable read () {
            throw new NotImplementedException("part number read");
        }

        internal void update () {
            throw new NotImplementedException("part number update");
        }

        internal void delete (string gid) {
            // The updateDeletedGidSql statements and the delete run in one execute, and then the
            // event fires.
            SqlUtils.execute(table.components.updateDeletedGidSql(gid, TableName, "delete") + "delete from " + TableName + " where gid='" + gid + "';");
            partNumberChangedEvent?.Invoke("delete");
        }

        internal void insert (string newName) {
            throw new NotImplementedException("part number insert");
        }


        /// <summary>
        /// Accepts only "part_number"; any other field name throws. Returns false when a new row
        /// was inserted and true after an update or delete. Example: the active location is L (not
        /// the reference location), and the row is owned by "V" with gid G. gid is cleared, so a
        /// new L row is inserted instead of changing G, and the method returns false. A grid row
        /// without a number also has an empty part_number_gid, so it takes the insert path too.
        /// </summary>
        internal bool setLineFieldValue (DataRow dr, string fieldName, string value) {
            string gid = dr["part_number_gid"].ToString();
            string locationgid = table.project == null ? configNameSpace.config_vList.FabLocationGid : table.project.Location;

            if (fieldName == "part_number") {
                if (locationgid != configNameSpace.config_vList.VikingLocation && (string)dr["owner"] == "V") {
                    gid = "";
                }

                if (gid == "") {
                    // The new row's owner is the active location's owner from
                    // table.locations.getCurrentOwner, not config_vList.CurrentOwner.
                    SqlUtils.executeNonQuery(SqlUtils.updateChangeSql() + "insert into part_numbers (gid,component_gid,component_part_gid,location_gid,owner,part_number) " +
                        "values (" + SqlUtils.SqlGid + ",'" + (string)dr["component_gid"] + "','" + (string)dr["component_part_gid"] + "','" +
                        locationgid + "','" + table.locations.getCurrentOwner() + "','" + ComponentCommon.fixText(value) + "');");
                    return false;
                }

                // Clearing an existing number deletes its row, so the grid falls back to the
                // reference value where there is one.
                if (value == "") {
                    this.delete(gid);
                    return true;
                }

                Update.saveNowComponent(TableName, fieldName, value, " where gid='" + gid + "'; ", true);
            } else {
                throw new Exception("part_numbers setLineFieldValue unknown fieldName= " + fieldName);
            }
            return true;
        }

        /// <summary>
        /// vlistName and partNumber are each split on spaces. Every word becomes a LIKE '%word%'
        /// test with single quotes stripped, and all tests are joined with "and". Example: "tee 2"
        /// gives vlist_name like '%tee%' and vlist_name like '%2%'.
        /// </summary>
        internal DataTable readAllParts (string vlistName, string partNumber, bool isPipe = false) {
            string locationgid = table.project == null ? configNameSpace.config_vList.FabLocationGid : table.project.Location;
            List<string> filterList = new List<string>();

            if (vlistName.Length > 0) {
                char[] delims = { ' ' };
                var filters = vlistName.Split(delims, StringSplitOptions.RemoveEmptyEntries);
                foreach (string filter in filters) {
                    if (filter.Length > 0) {
                        if (filter.Contains("/")) {
                            // A word containing '/' is also passed through threeToOneCharAny; when
                            // that changes it, either form may match.
                            string filterOneChar = vListUtils.convert.threeToOneCharAny(filter);
                            if (filterOneChar == filter) {
                                filterList.Add(" vlist_name like '%" + filter.Replace("'", "") + "%' ");
                            } else {
                                filterList.Add(" (vlist_name like '%" + filterOneChar.Replace("'", "") + "%' or  vlist_name like '%" + filter.Replace("'", "") + "%') ");

                            }
                        } else {
                            filterList.Add(" vlist_name like '%" + filter.Replace("'", "") + "%' ");
                        }
                    }
                }
            }
            if (partNumber.Length > 0) {
                char[] delims = { ' ' };
                var filters = partNumber.Split(delims, StringSplitOptions.RemoveEmptyEntries);
                foreach (string filter in filters) {
                    if (filter.Length > 0) {
                        filterList.Add(" p.part_number like '%" + filter.Replace("'", "") + "%' ");
                    }
                }
            }

            // The filters nest: a subcategory applies only under a chosen category, and a
            // component only under a chosen subcategory.
            if (table.config.FitCat != "All") {
                filterList.Add(" cat.gid='" + table.config.FitCat + "' ");
                if (table.config.FitSub != "All") {
                    filterList.Add(" s.gid='" + table.config.FitSub + "' ");
                    if (table.config.FitCom != "All") {
                        filterList.Add(" c.gid='" + table.config.FitCom + "' ");
                    }
                }
            }


            // The same where clause is used by both halves of the union, so both are filtered
            // alike.
            string filterLine = "  ";
            if (filterList.Count > 0) {
                filterLine = filterLine + " where " + string.Join(" and ", filterList);
            }

            string vlistNameFld = "";
            string tableName = "";
            string partNumberJoin = "";
            string partNumberJoinZenvizo = "";
            // Pipe rows come from components_pipe joined to sizes2, named from the imperial size,
            // a double quote, the category type and the component name. Other rows come from
            // components_parts, named from the subcategory short name (or its name when that is
            // empty), the component name, and the part name (or the component name when the part
            // name is NULL).
            if (isPipe) {
                vlistNameFld = "siz.imperial_desc||'\"  '|| cat.type||' '||c.name as vlist_name,";
                tableName = " from components_pipe cp \n" +
                    " join sizes2 siz on cp.size_id=siz.id";

                partNumberJoin = "  left join part_numbers p on cp.gid=p.component_part_gid and p.location_gid='" + locationgid + "' \n";
                partNumberJoinZenvizo = "  left join part_numbers p on cp.gid=p.component_part_gid" +
                    " and p.location_gid='" + configNameSpace.config_vList.VikingLocation + "' \n";

            } else {
                vlistNameFld = " IIF(s.short_name is null or s.short_name='',s.name, s.short_name) ||' '||c.name ||' '||  "+
                    "IIF(cp.name is NULL,c.name,cp.name)   as vlist_name, \n";
                tableName = " from components_parts cp \n";
                partNumberJoin = "  left join part_numbers p on cp.gid=p.component_part_gid and p.location_gid='" + locationgid + "' \n";
                partNumberJoinZenvizo = "  left join part_numbers p on cp.gid=p.component_part_gid and p.location_gid='" + configNameSpace.config_vList.VikingLocation + "' \n";
            }

            // The user half exists only when the active location is not the reference location.
            // Its inner join on locations keeps only parts that have a number at that location.
            string sqlStrUser = "";
            string notIn = "";
            if (locationgid != configNameSpace.config_vList.VikingLocation) {
                sqlStrUser = "select 'parts_user' as table_type,\n " +
                    vlistNameFld +
                    " p.gid as part_number_gid,\n" +
                     " p.part_number as part_number,\n" +
                    " 'U' as owner,\n " +
                    " IFNULL(c.gid,'') as component_gid,\n" +
                    " IFNULL(cp.gid,'') as component_part_gid,\n" +
                    " loc.gid as location_gid, \n" +
                    " '1' as disable_row,\n" + 
                    " 0 as hideRow \n" +
                    tableName +
                    partNumberJoin +
                    "  left join components c on cp.component_gid=c.gid \n" +
                    "  left join subcategory s on c.subcategory_gid=s.gid\n" +
                    "  left join category cat  on s.category_gid=cat.gid\n" +
                    "   join locations loc on  loc.gid= p.location_gid\n" +
                    filterLine +
                    "\nunion \n\n";
                // Appended to the reference half's locations join, this drops reference rows for
                // parts the active location has numbered, so each part appears once. Example: part
                // P numbered at both places shows only its 'parts_user' row, and part Q numbered
                // only at the reference location shows its 'parts_zenvizo' row.
                notIn = "   and component_part_gid not in (select component_part_gid from part_numbers where  location_gid='" + locationgid + "' )\n ";
            }
            // User rows always carry disable_row '1'. Reference rows carry '0' only when the
            // reference location itself is active and CurrentOwner is not "V".
            string editlock = "1";
            if (locationgid == configNameSpace.config_vList.VikingLocation && configNameSpace.config_vList.CurrentOwner != "V") {
                editlock = "0";
            }
            // Ordering by owner then vlist_name puts the 'U' rows ahead of the 'V' rows.
            sqlStrUser = sqlStrUser + "select 'parts_zenvizo' as table_type,\n" +
                    vlistNameFld +
                    " p.gid as part_number_gid,\n" +
                    " p.part_number as part_number,\n" +
                    " 'V' as owner,\n " +
                    " IFNULL(c.gid,'') as component_gid,\n" +
                    " IFNULL(cp.gid,'') as component_part_gid,\n" +
                    " loc.gid as location_gid, \n" +
                    " '" + editlock + "' as disable_row, " +
                    " 0 as hideRow \n" +
                    tableName +
                    partNumberJoinZenvizo +
                    "  left join components c on cp.component_gid=c.gid \n" +
                    "  left join subcategory s on c.subcategory_gid=s.gid   \n" +
                    "  left join category cat  on s.category_gid=cat.gid   \n" +
                    "  join locations loc on loc.gid= p.location_gid " +
                    notIn +
                    " \n" +
                  filterLine +
                 " order by owner,vlist_name\n ";
            return SqlUtils.read(sqlStrUser);
        }

        /// <summary>
        /// Selects categories whose e_type is the integer value of Piping, FabMaterial, Ductwrap or
        /// EquipmentCategory, ordered by sort_order. Concat places "All" ahead of them, and
        /// rebuilding with ToDictionary would throw if any gid equalled "All".
        /// </summary>
        internal Dictionary<string, string> getPartCategories () {
            Dictionary<string, string> dict = SqlUtils.read(
                "select gid,name from category" +
                "             where e_type = '" + ((int)configNameSpace.configCommon.ElementType.Piping).ToString() + "' or " +
                " e_type = '" + ((int)configNameSpace.configCommon.ElementType.FabMaterial).ToString() + "'" +
                " or  e_type = '" + ((int)configNameSpace.configCommon.ElementType.Ductwrap).ToString() + "'" +
                " or  e_type = '" + ((int)configNameSpace.configCommon.ElementType.EquipmentCategory).ToString() + "'" +
                " order by sort_order; ").AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));
            var tmpR = new Dictionary<string, string> { { "All", "All" } }.Concat(dict);
            dict = tmpR.ToDictionary(g => g.Key, g => g.Value);
            return dict;
        }

        /// <summary>
        /// Same shape as getPartCategories, over the Pipe, FabPipe, Insulation and Jacket element
        /// types.
        /// </summary>
        internal Dictionary<string, string> getPipeCategories () {
            Dictionary<string, string> dict = SqlUtils.read(
                "select gid,name from category" +
                "             where e_type = '" + ((int)configNameSpace.configCommon.ElementType.Pipe).ToString() + "' or " +
                " e_type = '" + ((int)configNameSpace.configCommon.ElementType.FabPipe).ToString() + "'" +
                " or  e_type = '" + ((int)configNameSpace.configCommon.ElementType.Insulation).ToString() + "'" +
                " or  e_type = '" + ((int)configNameSpace.configCommon.ElementType.Jacket).ToString() + "'" +
                "  order by sort_order; ").AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));
            var tmpR = new Dictionary<string, string> { { "All", "All" } }.Concat(dict);
            dict = tmpR.ToDictionary(g => g.Key, g => g.Value);
            return dict;
        }

        /// <summary>
        /// Subcategories of one category, after "All". Passing "All" as gid normally matches no
        /// category, leaving only the "All" entry.
        /// </summary>
        internal Dictionary<string, string> getPartSubCategories (string gid) {
            Dictionary<string, string> dict = SqlUtils.read(
                "select s.gid,s.name from subcategory s join category cat on cat.gid=category_gid" +
                " where cat.gid='" + gid + "' ;").AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));
            var tmpR = new Dictionary<string, string> { { "All", "All" } }.Concat(dict);
            dict = tmpR.ToDictionary(g => g.Key, g => g.Value);
            return dict;
        }

        /// <summary>
        /// Components in one subcategory, listed after "All", with no ordering applied.
        /// </summary>
        internal Dictionary<string, string> getPartsForSubCategory (string subCatGid) {
            Dictionary<string, string> dict = SqlUtils.read("select components.gid,components.name from components where subcategory_gid='" + subCatGid + "';").AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));
            var tmpR = new Dictionary<string, string> { { "All", "All" } }.Concat(dict);
            dict = tmpR.ToDictionary(g => g.Key, g => g.Value);
            return dict;
        }


        /// <summary>
        /// Parts of one component, listed after "All"; readAllParts does not use this level.
        /// </summary>
        internal Dictionary<string, string> getPartsForComponent (string componentGid) {
            Dictionary<string, string> dict = SqlUtils.read(
                "select gid,name from components_parts where component_gid='" + componentGid + "';").AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));
            var tmpR = new Dictionary<string, string> { { "All", "All" } }.Concat(dict);
            dict = tmpR.ToDictionary(g => g.Key, g => g.Value);
            return dict;
        }

        /// <summary>
        /// Reads the number stored for this part at the active location only, with no fallback to
        /// the reference location; returns "" when there is none.
        /// </summary>
        internal string getPartNumber (string partGid) {
            string locationgid = table.project == null ? configNameSpace.config_vList.FabLocationGid : table.project.Location;


            object ret = SqlUtils.executeScalar("select part_number from part_numbers \n where component_part_gid='" + partGid + "' and location_gid='" + locationgid + "';", true);
            if (ret != null) {
                return (string)ret;
            }

            return "";
        }

        /// <summary>
        /// Deletes part_numbers rows whose component_part_gid matches no gid in components_parts or
        /// components_pipe. It raises no partNumberChangedEvent.
        /// </summary>
        internal void CleanUp () {
            SqlUtils.execute("delete from part_numbers where gid \n" +
                " in (select p.gid from part_numbers p where p.component_part_gid \n" +
                "   not in(select gid from components_parts)"+
                "and p.component_part_gid not in(select gid from components_pipe))");
        }
    }
}
