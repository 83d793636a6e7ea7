/*
 * Keeps the map table, which links family and type names to component gids for each owner. read
 * lists pipe mappings, keeping for each family and type only the rows of the preferred owner.
 * addPipe seeds a mapping for a new pipe type and can copy a steel schedule default. insert adds a
 * generic mapping and raises mapChangedEvent. getGidKitFromRevitFamilyType looks up a gid,
 * preferring owner U over V. update changes a mapping's component gid. The static typeNames filter
 * and the event are shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace vListData {
    public class Map {
        public readonly string TableName = "map";

        /// <summary>
        /// In the shown code only insert raises this event, passing "insert" and 0.
        /// </summary>
        public static event mapChangedEventDelegate mapChangedEvent;

        public delegate void mapChangedEventDelegate( string actionName, long id);
        /// <summary>
        /// When null or empty, read returns every Pipe type.
        /// </summary>
        public static HashSet<string> typeNames { get; set; }

        public Map() { }

        internal DataTable read( )
        {
            // owner_priority is 0 for owners other than V. For a type mapped by both U and V, only
            // the U row survives. For a type mapped only by V, the V row is kept. Two non-V rows
            // for one type are both returned.
            var sql = @"
                with ranked as (
                    select map.*, ptCat.type||'- '||ptC.name as component_name,
                           case when map.owner!='V' then 0 else 1 end as owner_priority
                    from map
                    left join components ptC on ptC.gid=component_gid
                    left join subcategory ptS on ptS.gid=ptC.subcategory_gid
                    left join category ptCat on ptCat.gid=ptS.category_gid
                    where family_name='Pipe' ";
            if (typeNames != null && typeNames.Count > 0) {
                // Each name goes through fixText before joining, so {"A","B"} gives in ('A','B').
                var inClause = string.Join("','", typeNames.Select(SqlUtils.fixText));
                sql += $"and type_name in ('{inClause}') ";
            }
            sql += @"
                )
                select * from ranked r
                where owner_priority = (
                    select min(owner_priority) from ranked r2
                    where r2.family_name = r.family_name and r2.type_name = r.type_name
                )";
            return SqlUtils.read(sql);
        }
        /// <summary>
        /// Returns false when a mapping already exists or a steel default was copied; true when
        /// the pipe has only a blank mapping, which is inserted once.
        /// </summary>
        internal bool addPipe( string familyName) {
            // Only the current owner's mapping is checked here.
            string selectSql = $"select Ifnull(component_gid,'') as component_gid from {TableName} where family_name='Pipe' and owner='{configNameSpace.config_vList.CurrentOwner}' and type_name='{SqlUtils.fixText(familyName)}';";
            string doesComponentGidExists = SqlUtils.executeScalar(selectSql, true)?.ToString();
            // An existing mapping for this owner is left untouched; a blank one is offered again.
            if( doesComponentGidExists != null ) { return doesComponentGidExists == ""; }  //do not override map value

            // Patterns are tried in this order, and the first default that matches and has a
            // component wins.
            var defaults = new[]
            {
                (Pattern: "sch.*40", TypeName: "PipeDefault40"),
                (Pattern: "sch.*10", TypeName: "PipeDefault10"),
                (Pattern: "sch.*7",  TypeName: "PipeDefault07")
            };

            // For example, "CS-Carbon Steel-Sch 40" splits into three parts. The type is "Carbon
            // Steel", which contains Steel, and the schedule is "Sch 40", which matches sch.*40.
            // The mapping for PipeDefault40 is therefore looked up.
            var parts = familyName.Split('-');
            int len = parts.Count();
            if (parts.Count() >= 3) {
                var classVal = parts[0]; //ignore classVal
                var type = parts[len - 2];
                var schedule = parts[len - 1];

                if (type.IndexOf("Steel", StringComparison.OrdinalIgnoreCase) >= 0) {
                    foreach (var item in defaults) {
                        if (System.Text.RegularExpressions.Regex.IsMatch(schedule, item.Pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
                            // The default mapping is searched for any owner, and its component gid
                            // is copied to the current owner.
                            var isComponentGidExists = SqlUtils.executeScalar($"select Ifnull(component_gid,'') as component_gid from {TableName} where family_name='Pipe' and type_name='{item.TypeName}';",true)?.ToString() ?? "";

                            if (isComponentGidExists != "") {
                                var gid = Guid.NewGuid().ToString();
                                SqlUtils.execute($"insert into {TableName} (gid,family_name,type_name,part_id,component_gid,owner) values ('{gid}','Pipe','{SqlUtils.fixText(familyName)}','0','{isComponentGidExists}','{configNameSpace.config_vList.CurrentOwner}');");
                                return false;
                            }
                        }
                    }                    
                }
            }
            // This point is reached when the name has fewer than three parts, the type is not
            // steel, no pattern matches, or every matching default is blank.
            var sqlGid = Guid.NewGuid().ToString();
            SqlUtils.execute($"insert into {TableName} (gid,family_name,type_name,part_id,component_gid,owner) values ('{sqlGid}','Pipe','{SqlUtils.fixText(familyName)}','0','','{configNameSpace.config_vList.CurrentOwner}'); ");
            return true;
        }        internal void insert(string componentGuid, string familyName = "", string typeName = "")
        {
            // Nothing is inserted if this exact family, type and component already exist. This
            // insert does not set the owner column.
            if (SqlUtils.executeScalar(
                "select family_name from " + TableName +
                " where family_name = '" + SqlUtils.fixText(familyName) +
                "' and type_name = '" + SqlUtils.fixText(typeName) +
                "' and component_gid='" + SqlUtils.fixText(componentGuid ?? "") + "';", true) != null) {

                return;
            }
            SqlUtils.execute("replace into " + TableName + "( gid, family_name,type_name, part_id,component_gid ) values ('" +
                Guid.NewGuid().ToString() + "','" +
                SqlUtils.fixText(familyName) + "','" +
                SqlUtils.fixText(typeName) + "','0','" +
                SqlUtils.fixText(componentGuid ?? "") + "'); ");
            // The event fires only after a row was actually written.
            mapChangedEvent?.Invoke("insert", 0);
        }

        internal string getGidKitFromRevitFamilyType(string familyName, string typeName)
        {

            // Rows owned by anyone other than U or V are ignored. If both exist, U's component gid
            // is returned.
            var val = SqlUtils.executeScalar($@"select component_gid from map
                 where family_name = '{SqlUtils.fixText(familyName)}' and type_name = '{SqlUtils.fixText(typeName)}' and owner in ('U','V')
                 order by case owner when 'U' then 0 else 1 end
                 limit 1;", true);
            return (val != null ) ? (string)val : "";
        }
         

        internal void update( DataRowView dr, string pipeCom)
        {
            var sql = SqlUtils.updateChangeSql();
            // The statement from updateChangeSql is placed before the update, and both run in a
            // single execute call. dr must have a gid column.
            sql += "update map set component_gid='" + SqlUtils.fixText(pipeCom ?? "") + "' where gid='" + (string)dr[ "gid"]+"';";
 
            SqlUtils.execute(sql);
        }
    }
}
