/*
 * Reads and writes hanger-kit rows that attach parts, components, pipe or labor entries to a
 * parent component. It also builds the gid-to-name lookup dictionaries used to choose those
 * entries. The lookups narrow step by step: categories, then subcategories in a category, then
 * components in a subcategory, then parts of a component. Labor is narrowed by distinct column
 * values and sizes under a caller-built where clause, and findLaborGid then resolves a single gid.
 * The insert methods read the parent gid from table.components.GID, so it must be set before they
 * are called; read then returns each row with a display name, and setLineFieldValue, duplicate and
 * delete act on those rows by gid.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.Window;
using configNameSpace;

namespace vListData
{
    public class ComponentHangerKits
    {
        /// <summary>
        /// Table name used in every insert, update and owner check here; delete names the table
        /// literally instead, so a rename must change both.
        /// </summary>
        public readonly string TableName = "components_hanger_kits";
        public DataView dv;
        public DataTable dt { get; set; }

        /// <summary>
        /// Returns category gid to name, ordered by sort_order: rows with e_type '1' and a
        /// non-empty type, plus, when includeWeld is true, every e_type '9' row, because that OR
        /// sits outside the parentheses. A duplicate gid makes ToDictionary throw.
        /// </summary>
        internal Dictionary<string, string> getPartCategories(bool bIncludeNone = false, bool includeWeld = true)
        {
            var where = "select gid,name from category where ( e_type='1'  and e_type!='2'   and type != '' ) ";
            if (includeWeld == true)
                where += " or e_type = '9' ";

            where += " order by sort_order ";

            Dictionary<string, string> dict = SqlUtils.read(where).AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));

            // Builds a new dictionary with a "None" entry added ahead of the queried rows; a
            // category whose gid is the text "None" would make ToDictionary throw here.
            if (bIncludeNone)
            {
                var cc = new Dictionary<string, string>() { { "None", "None" } }.Concat(dict);
                dict = cc.ToDictionary(g => g.Key, g => g.Value);
            }

            return dict;

        }

        /// <summary>
        /// Same shape as getPartCategories, but it accepts e_type '1' or '2' and both kinds must
        /// have a non-empty type.
        /// </summary>
        internal Dictionary<string, string> getPartCategoriesForCoupling()
        {
            Dictionary<string, string> dict;
            dict = SqlUtils.read("select gid,name from category where ( e_type='1'  or e_type='2' )  and type != ''  order by sort_order ").AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));
            return dict;
        }
        /// <summary>
        /// Returns components in the subcategory with fitting_id 19 or 26 whose names contain
        /// neither "Redu" nor "Floor", ordered by name.
        /// </summary>
        internal Dictionary<string, string> getCouplingsForSubCategory(string subCatGid)
        {
            var where = " and fitting_id in ('19', '26') " +
                 "AND components.name not like '%Redu%' and components.name not like '%Floor%'";
            var dict = new Dictionary<string, string>();
            // An empty gid returns an empty dictionary without querying.
            if (subCatGid == "")
            {
                return dict;
            }
            dict = SqlUtils.getDict("select components.gid,components.name from components where subcategory_gid='" + ComponentCommon.fixText(subCatGid) + "'" + where + " order by name");

            return dict;

        }

        /// <summary>
        /// Returns the subcategories of one category, gid to name, ordered by name; the empty where
        /// string adds no filter.
        /// </summary>
        internal Dictionary<string, string> getPartSubCategories(string gid)
        {
            var where = "";
            var dict = SqlUtils.read("select s.gid,s.name from subcategory s join category cat on cat.gid=category_gid where cat.gid='" + ComponentCommon.fixText(gid) + "' " + where + " order by s.name").AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));
            return dict;
        }
        /// <summary>
        /// Returns every subcategory whose category type equals the enum member name, so for Parts
        /// it compares against the text "Parts".
        /// </summary>
        internal Dictionary<string, string> getPartSubCategories()
        {
            var dict = new Dictionary<string, string>();
            dict = SqlUtils.read("select subcategory.gid,subcategory.name from subcategory join category on category.gid=category_gid where category.type='" + Category.eCategoryType.Parts.ToString() + "' order by subcategory.name").AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));
            return dict;
        }

        /// <summary>
        /// Returns components of one subcategory. A subcategory with type_code '400' is limited to
        /// one fixed component gid, and either flag then replaces that filter.
        /// </summary>
        internal Dictionary<string, string> getPartsForSubCategory(string subCatGid, bool includeOnlyPlugBushing = false, bool excludePlugBushing = false)
        {
            var where = " ";
            if (SqlUtils.executeScalar("select gid from subcategory " +
                " where gid='" + ComponentCommon.fixText(subCatGid) + "' and type_code = '400'", true) != null)
            { //if user selects the kit subcategory
                where = " and gid='5bb72f4c-9b42-40b6-ac2d-f7944e25c95c' ";
            }
            // The flags run after the type_code check, so they override it; includeOnlyPlugBushing
            // wins when both flags are true.
            if (includeOnlyPlugBushing)
            {
                where = " and ( fitting_id='16' or fitting_id='21' ) ";
            }
            else if (excludePlugBushing)
            {
                where = " and ( fitting_id!='16' and fitting_id!='21' ) ";
            }
            var dict = new Dictionary<string, string>();
            // The empty check comes after the type_code query, so that query still runs for an
            // empty gid.
            if (subCatGid == "")
            {
                return dict;
            }
            dict = SqlUtils.read("select components.gid,components.name from components where subcategory_gid='" + ComponentCommon.fixText(subCatGid) + "'" + where + " order by name").AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));

            return dict;
        }

        /// <summary>
        /// Returns parts of a component ordered by the imperial values of up to four sizes, then by
        /// name. d1 = -1 means no size filter; isBullTee replaces the filter with d3 equal to d1,
        /// so d1 = 5 gives " and d3='5'".
        /// </summary>
        internal Dictionary<string, string> getPartsForComponent(string componentGid, long d1 = -1, bool isBullTee = false)
        {
            string where = "";
            if (d1 != -1)
                where = "and  d1='" + d1.ToString() + "'";
            if (isBullTee)
                where = " and d3='" + d1.ToString() + "'";
            var dict = SqlUtils.read("select gid,name from components_parts \n " +
                                                    "left join sizes2 s1 on s1.id=d1 \n " +
                                                    "left join sizes2 s2 on s2.id=d2 \n " +
                                                    "left join sizes2 s3 on s3.id=d3 \n " +
                                                    "left join sizes2 s4 on s4.id=d4 \n " +
                                                    "where component_gid='" + ComponentCommon.fixText(componentGid) + "' " + where + "\n " +
                                                    " order by s1.imperial_val,s2.imperial_val, s3.imperial_val,s4.imperial_val, name").AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));
            return dict;
        }

        /// <summary>
        /// Returns every hanger-kit row of one component with a computed display name, q_code, and
        /// owner-based disable and image columns.
        /// </summary>
        internal DataView read(string componentgid)
        {
            // disable_row is 0 when the parent component's owner is the current owner or the
            // current owner is 'V', and 1 otherwise; del_image and add_image follow the same test
            // and are null when it fails.
            var where = " , IIF( ((ccc.owner='" + config_vList.CurrentOwner + "') or ('" + config_vList.CurrentOwner + "' = 'V')) , 0,1)  as disable_row";
            var del = " , IIF(((ccc.owner = '" + config_vList.CurrentOwner + "') or('" + config_vList.CurrentOwner + "' = 'V')),'" + configNameSpace.configCommon.delPng + "' , null)  as del_image ";
            var add = " , IIF(((ccc.owner = '" + config_vList.CurrentOwner + "') or('" + config_vList.CurrentOwner + "' = 'V')),'" + configNameSpace.configCommon.addPng + "' , null)  as add_image ";

            // Helper: extracts a column value from hp.labor_where, assuming format: category='XP' and subcategory='1000-Soil/Settlement'
            // returns the content inside the quotes after key (e.g. category='XP' -> 'XP')
            string lw(string key)
            {
                var where = "(' '||hp.labor_where)"; // leading space so instr finds ' key='

                // Searching for " key='" with the leading space keeps key "category" from matching
                // inside "subcategory='", because there the character before it is "b".
                var instrFound = $"instr({where},' {key}=''')";
                // For labor_where "category='XP' and x='1'", the search finds position 1, the
                // substr starts at 1+11 on "XP' and…", the next quote is at 3, and the length 3-1
                // yields "XP"; a missing key yields ''.
                int offset = key.Length + 3;  // e.g. " category='" is 1 + length + 2

                return $@"iif({instrFound}>0,
                substr({where},{instrFound}+{offset},
                       instr(substr({where},{instrFound}+{offset}),'''')-1),'')";
            }

            // The name uses the first matching case: labor by gid, labor by where clause, a
            // fitting category part, pipe with no part component, a part component in a pipe
            // category, then a fallback. q_code shows equate when it is non-empty, otherwise qty
            // as text.
            string sql = $@"select
    iif(pl.gid is not null,
        -- labor picked by gid
        pl.category||' '||pl.subcategory||' '||pl.finish
            ||iif(cast(pl.schedule as text) in ('0',''),'',' Sch '||pl.schedule)
            ||'   '||iif(hp.d_code='',pls.imperial_desc||'""',''),
    iif(ifnull(hp.labor_where,'')<>'',
        -- labor described by a where clause
        {lw("category")}||' '||{lw("subcategory")}||' '||{lw("finish")}
            ||iif({lw("schedule")} in ('0',''),'',' Sch '||{lw("schedule")}),
    iif({Category.fittingSql("cat")},p.name||' '||sc.short_name||'-'||c.name,
    iif(hp.part_component_gid ='' and ({Category.pipeEtypeSql("ppcat")}),pps.imperial_desc||' '||ppcat.type||'-'||ppc.name,
    iif({Category.pipeEtypeSql("ptcat")},ptCat.type||'-'||ptC.name,
    iif(ptc.name is null,sc.short_name||'-'||p.name,ptc.name)))))) as name,
    iif(equate!='', equate, qty||'') as q_code,
    hp.*,
    '0' as isPart,
    '0' as hideRow,'0' as DisableRow
    {where}{del}{add}
    from components_hanger_kits hp
    left join components_parts p on p.gid=hp.component_part_gid
    left join components c on p.component_gid=c.gid
    left join subcategory sc on sc.gid=c.subcategory_gid
    left join category cat on cat.gid=sc.category_gid
    left join sizes2 s on s.id=p.d1
    left join components_pipe pp on pp.gid=hp.component_part_gid
    left join components ppc on ppc.gid=pp.component_gid
    left join subcategory ppsc on ppsc.gid=ppc.subcategory_gid
    left join category ppcat on ppcat.gid=ppsc.category_gid
    left join sizes2 pps on pp.size_id=pps.id
    left join components ptC on ptC.gid=hp.part_component_gid
    left join subcategory ptS on ptS.gid=ptC.subcategory_gid
    left join category ptCat on ptCat.gid=ptS.category_gid
    left join part_numbers_labor pl on pl.gid=hp.labor_gid and hp.labor_gid<>''
    left join sizes2 pls on pls.id=pl.d1
    left join components ccc on ccc.gid=hp.component_gid
    where hp.component_gid='{ComponentCommon.fixText(componentgid)}';";

            // The DataView wraps the newly read table, so edits go through setLineFieldValue
            // rather than the view.
            return SqlUtils.read(sql).DefaultView;
        }

        /// <summary>
        /// Returns distinct values of one labor column, each keyed by itself. column and where are
        /// inserted into the SQL as given, so callers supply valid SQL; a null value becomes the
        /// key "".
        /// </summary>
        internal Dictionary<string, string> getLaborValues(string column, string where = "1=1")
        {
            string sql = $"select distinct {column} from part_numbers_labor where {where} order by {column}";
            Dictionary<string, string> labor = new Dictionary<string, string>();
            var rows = SqlUtils.read(sql).Rows;
            foreach (DataRow row in rows)
            {
                labor[row[0].ToString()] = row[0].ToString();
            }

            return labor;
        }

        /// <summary>
        /// Returns labor size id to imperial description for rows matching the caller's where
        /// clause, ordered by imperial_val; a repeated id keeps the description read last.
        /// </summary>
        internal Dictionary<string, string> getLaborSizes(string where)
        {
            var where2 = "select distinct d1, imperial_desc, imperial_val from part_numbers_labor join sizes2 on d1=sizes2.id where " + where + " order by imperial_val";

            Dictionary<string, string> labor = new Dictionary<string, string>();
            var dt = SqlUtils.read(where2);
            foreach (DataRow row in dt.Rows)
            {
                labor[row[0].ToString()] = row[1].ToString();
            }

            return labor;
        }

        /// <summary>
        /// Returns the matching labor gid with the lowest d1, or "" when nothing matches.
        /// </summary>
        internal string findLaborGid(string where)
        {
            var sql = "select gid from part_numbers_labor where " + where + " order by d1 limit 1";
            return SqlUtils.executeScalar(sql, true)?.ToString() ?? "";

        }

        /// <summary>
        /// Adds a row that links the picked component through part_component_gid;
        /// component_part_gid, d_code, l_code and equate are left blank. The change SQL and the
        /// insert run in one execute call.
        /// </summary>
        internal void insertSelectedComponent(string pickedComponentGid)
        {
            string owner = configNameSpace.config_vList.CurrentOwner;
            string gid = Guid.NewGuid().ToString();

            string component_gid = table.components.GID;

            SqlUtils.execute(SqlUtils.updateChangeSql() +
            "replace into " + TableName + "('gid', 'component_gid', 'part_component_gid', 'component_part_gid', 'd_code', 'l_code','equate','owner') values ('" + gid + "','" + component_gid + "','" + ComponentCommon.fixText(pickedComponentGid) + "','','','','','" + owner + "'); ");
        }

        /// <summary>
        /// Adds a row that links a part through component_part_gid with the given d_code;
        /// part_component_gid is left blank.
        /// </summary>
        internal void insertSelectedPart(string pickedPartGid, string dCode = "")
        {
            string owner = configNameSpace.config_vList.CurrentOwner;
            string gid = Guid.NewGuid().ToString();

            string component_gid = table.components.GID;

            SqlUtils.execute(SqlUtils.updateChangeSql() +
            "replace into " + TableName + "('gid', 'component_gid', 'part_component_gid', 'component_part_gid', 'd_code', 'l_code','equate','owner') values ('" + gid + "','" + component_gid + "','','" + ComponentCommon.fixText(pickedPartGid) + "','" + ComponentCommon.fixText(dCode) + "','','','" + owner + "'); ");
        }

        /// <summary>
        /// Adds a labor row chosen by gid; read builds its name from part_numbers_labor through
        /// labor_gid.
        /// </summary>
        internal void insertSelectedLabor(string laborGid, string dCode = "")
        {
            string gid = Guid.NewGuid().ToString();

            string component_gid = table.components.GID;

            SqlUtils.execute(SqlUtils.updateChangeSql() +
            $@"replace into {TableName} (gid,component_gid, part_component_gid, component_part_gid, labor_gid,labor_where, d_code, l_code, equate, owner)
                   values ('{gid}', '{component_gid}', '', '', '{ComponentCommon.fixText(laborGid)}','', '{ComponentCommon.fixText(dCode)}', '', '', '{configNameSpace.config_vList.CurrentOwner}');");
        }
        /// <summary>
        /// Adds a labor row described only by its where text; read parses it with lw, so the text
        /// must take the form key='value' joined by " and ".
        /// </summary>
        internal void insertSelectedLaborWhere(string laborWhere, string dCode = "")
        {
            string gid = Guid.NewGuid().ToString();

            string component_gid = table.components.GID;


            SqlUtils.execute(SqlUtils.updateChangeSql() +
            $@"replace into {TableName} (gid,component_gid, part_component_gid, component_part_gid, labor_gid,labor_where, d_code, l_code, equate, owner)
                   values ('{gid}', '{component_gid}', '', '','', '{ComponentCommon.fixText(laborWhere)}', '{ComponentCommon.fixText(dCode)}', '', '', '{configNameSpace.config_vList.CurrentOwner}');");
        }
        /// <summary>
        /// dr must come from read, because the name column used for the deleted-gid record exists
        /// only there.
        /// </summary>
        internal void delete(DataRow dr)
        {
            // A row that fails the owner check is left untouched, with no error.
            if (!table.VikingCorporateCheck(TableName, (string)dr["owner"], false)) { return; }

            // The delete and the deleted-gid record share one transaction, so both apply or
            // neither does.
            var cs = "begin transaction;" +
                     "delete from components_hanger_kits where gid='" + ComponentCommon.fixText((string)dr["gid"]) + "';" +
                        table.components.updateDeletedGidSql((string)dr["gid"], TableName, dr["name"].ToString()) +
                     "commit;";

            SqlUtils.execute(cs);
        }

        /// <summary>
        /// Copies every content column of a row under a new gid and gives the copy to the current
        /// owner, not the source row's owner.
        /// </summary>
        internal void duplicate(DataRow dr)
        {
            string gid = Guid.NewGuid().ToString();
            // A null qty stays SQL NULL, while other null fields read through ToString become ''.
            // Columns read with a (string) cast must not be DBNull, or the cast throws.
            SqlUtils.execute(SqlUtils.updateChangeSql() +
            "replace into " + TableName + "('gid', 'component_gid', 'part_component_gid', 'component_part_gid', 'labor_gid', 'labor_where', 'd_code', 'l_code','equate','qty','takeout_a','takeout_b','owner') values ('" + gid + "','" + ComponentCommon.fixText((string)dr["component_gid"]) + "','" + ComponentCommon.fixText((string)dr["part_component_gid"]) + "','" + ComponentCommon.fixText((string)dr["component_part_gid"]) + "','" + ComponentCommon.fixText(dr["labor_gid"].ToString()) + "','" + ComponentCommon.fixText(dr["labor_where"].ToString()) + "','" + ComponentCommon.fixText((string)dr["d_code"]) + "','" + ComponentCommon.fixText((string)dr["l_code"]) + "','" + ComponentCommon.fixText(dr["equate"].ToString()) + "'," + (dr["qty"] == DBNull.Value ? "NULL" : "'" + ComponentCommon.fixText(dr["qty"].ToString()) + "'") + ",'" + ComponentCommon.fixText(dr["takeout_a"].ToString()) + "','" + ComponentCommon.fixText(dr["takeout_b"].ToString()) + "','" + config_vList.CurrentOwner + "'); ");
        }
        /// <summary>
        /// q_code exists only in read, so it is split into the real columns equate and qty.
        /// </summary>
        internal void setLineFieldValue(string gid, string fieldName, string value)
        {
            if (fieldName == "q_code")
            {
                // "?" sets qty to 0 and stores "?" in equate, so read shows "?". Any other value,
                // for example "3", clears equate and stores 3 in qty.
                if (value == "?")
                {
                    Update.saveNowComponent(TableName, "qty", "0", " where gid='" + ComponentCommon.fixText(gid) + "'", true);
                    fieldName = "equate";
                }
                else
                {
                    Update.saveNowComponent(TableName, "equate", "", " where gid='" + ComponentCommon.fixText(gid) + "'", true);
                    fieldName = "qty";
                }
            }
            // Field names other than q_code are saved as given.
            Update.saveNowComponent(TableName, fieldName, value, " where gid='" + ComponentCommon.fixText(gid) + "'", true);
        }

        /// <summary>
        /// Returns parts of a component whose size matches a size of the last fitting, so the part
        /// fits onto that fitting.
        /// </summary>
        internal Dictionary<string, string> getPartsForComponentBushing(string componentGid, long _1, string lastFittingGid, string makeOn, bool isBushing)
        {
            var where = "";
            var fittingGid = ComponentCommon.fixText(lastFittingGid);
            // Collects the fitting's sizes d1 to d4, turns a null d1 into 0, skips null d2 to d4,
            // and drops zeros.
            var list = SqlUtils.read("select IFNULL(d1,0) as d from components_parts where gid='" + fittingGid + "' union all " +
                "select  d2 as d from components_parts where gid='" + fittingGid + "' and d2 is not null  union all " +
                "select  d3 as d from components_parts where gid='" + fittingGid + "' and d3 is not null union all " +
                "select  d4 as d from components_parts where gid='" + fittingGid + "' and d4 is not null ;").AsEnumerable().Select(row => row.Field<long>(0)).Where(val => val != 0).ToList();
            if (list.Count > 0)
            {
                // For a bushing, one size is removed by position before filtering on d1: the first
                // size unless makeOn starts with "B", else the third. Sizes [4,2,3] with makeOn
                // "A" give d1 IN(2, 3).
                if (isBushing == true)
                {
                    if (makeOn.StartsWith("B") == false)
                    {
                        list.RemoveAt(0);
                        string in1 = " IN(" + string.Join(", ", list) + ")";

                        where = " and  d1 " + in1 + " ";
                    }
                    else
                    {
                        list.RemoveAt(2);
                        string in1 = " IN(" + string.Join(", ", list) + ")";

                        where = " and  d1 " + in1 + " ";
                    }
                }
                else
                {
                    // For other parts the positions are swapped: makeOn starting with "B" drops
                    // the third size, otherwise the first. The filter tests d2, or d1 when d2 is
                    // 0.
                    if (makeOn.StartsWith("B") == true)
                    {
                        list.RemoveAt(2);
                        string in1 = " IN(" + string.Join(", ", list) + ")";

                        where = " and        iif(d2==0, d1 " + in1 + ", d2 " + in1 + " )";
                    }
                    else
                    {
                        list.RemoveAt(0);
                        string in1 = " IN(" + string.Join(", ", list) + ")";

                        where = " and        iif(d2==0, d1 " + in1 + ", d2 " + in1 + " )";
                    }
                }
            }
            // With an empty size list there is no filter, so every part of the component is
            // returned.
            var dict = SqlUtils.read("select gid,name from components_parts \n " +
                                                    "left join sizes2 s1 on s1.id=d1 \n " +
                                                    "left join sizes2 s2 on s2.id=d2 \n " +
                                                    "where component_gid='" + ComponentCommon.fixText(componentGid) + "' " + where + "\n " +
                                                    " order by s1.imperial_val,s2.imperial_val, name").AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));
            return dict;
        }
    }
}
