/*
 * Maps pipe-type names found in imported pieces to component gids, with one map_pipeType row per
 * pipe_type, owner and import_type. readPipeTypes lists the names of one import source with their
 * current mapping. setPipeGuid and the second updatePipeTypes write the current owner's or a 'U'
 * choice, and the apply methods copy the chosen component_gid into pipe_type_gid on WeldPieces and
 * ThreadPieces, preferring 'U' rows over other owners. readPipeTypesExport gathers the lanvozo
 * mappings used by those pieces: 'U' rows first, then 'V' rows, then components without a mapping.
 * All SQL is built as text and run through SqlUtils.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace vListData
{
    public class MapPipeType
    {

        public readonly string TableName = "mapPipeType";

        public MapPipeType()
        {

        }


        /// <summary>
        /// Builds one row per pipe type for the given import source, with owner 'U' and an empty
        /// component_gid when no mapping joins, and the edit icon path in every row; duplicate
        /// names are then removed below.
        /// </summary>
        internal DataTable readPipeTypes(string importType)
        {
            string sql;

            // For slic and sprinkcad, names come from both piece tables, and UNION merges a name
            // used in both; the mapping join is limited to the same import_type, so mappings of
            // other sources do not show.
            if (importType == "slic" || importType == "sprinkcad")
            {
                sql = $@"
 select src.pipe_type,
 IIF(m.owner is null,'U',m.owner) as owner,
 IIF(m.component_gid IS NULL, '', m.component_gid) as component_gid,
 IIF(components.gid is null, '', category.type || '- ' || components.name) as pipe_name,
 '{configNameSpace.configCommon.editPng}' as edit_image
 from (
   select distinct pipe_type from WeldPieces
   where pipe_type is not null and pipe_type != ''
   UNION
   select distinct pipe_type from ThreadPieces
   where pipe_type is not null and pipe_type != ''
 ) src
 left join map_pipeType m on m.pipe_type = src.pipe_type
       and m.import_type = '{importType}'
 left join components on components.gid = m.component_gid
 left join subcategory s on s.gid = components.subcategory_gid
 left join category on category.gid = s.category_gid
 order by owner, src.pipe_type;";
            }
            else if (importType == "tyl")
            {
                // tyl reads tyl_piping when tyl_pipefabpipecodesize is reported empty, naming
                // types 'SCH ' plus PipeCode; neither tyl query filters the mapping join by
                // import_type.
                if (SqlUtils.isEmpty("tyl_pipefabpipecodesize"))
                {
                    sql = " select IIF(p.PipeCode is null,'?','SCH '||p.PipeCode) as pipe_type, IIF(m.owner is null,'U',m.owner) as owner, IIF(m.component_gid is NULL, '', m.component_gid) as component_gid,  category.type || '- ' || components.name as pipe_name,  '" + configNameSpace.configCommon.editPng + "' as  edit_image" +
                        "  from tyl_piping p" +
                        "  left join map_pipeType m on m.pipe_type ='SCH '||p.PipeCode" +
                        " left join components on components.gid=m.component_gid" +
                        " left join subCategory s on subcategory_gid = s.gid " +
                        " left join category on category.gid=s.category_gid " +
                        " group by m.owner,p.PipeCode" +
                        " order by owner,pipe_type;";
                }
                else
                {
                    // Here the name also carries the length, e.g. PipeCode 40 and Length 21 give
                    // 'Sch 40  21' with two spaces, and the join rebuilds the same string so a
                    // mapping saved under that name matches.
                    sql = " select IIF(p.PipeCode is null,'?','Sch '||p.PipeCode||'  '||p.Length) as pipe_type, IIF(m.owner is null,'U',m.owner) as owner, IIF(m.component_gid is NULL, '', m.component_gid) as component_gid,  category.type || '- ' || components.name as pipe_name,  '" + configNameSpace.configCommon.editPng + "' as  edit_image" +
                        "  from tyl_pipefabpipecodesize p" +
                        "  left join map_pipeType m on m.pipe_type ='Sch '||p.PipeCode||'  '||p.Length" +
                        " left join components on components.gid=m.component_gid" +
                        " left join subCategory s on subcategory_gid = s.gid " +
                        " left join category on category.gid=s.category_gid " +
                        " group by m.owner,p.PipeCode,p.Length" +
                        " order by owner,pipe_type;";
                }
            }
            else
            {
                // Any other import type reads the lanvozo tables. The pipe type is taken from the
                // source row, so unmapped rows keep their own type; only a missing type shows '?'.
                sql = " select IIF(w.pipe_type is null,'?',w.pipe_type) as pipe_type, IIF(m.owner is null,'U',m.owner) as owner, IIF(m.component_gid is NULL, '', m.component_gid) as component_gid,  category.type || '- ' || components.name as pipe_name,  '" + configNameSpace.configCommon.editPng + "' as  edit_image" +
                    "  from lanvozo_mainData w" +
                    "  left join map_pipeType m on m.pipe_type = w.pipe_type" +
                    " left join components on components.gid=m.component_gid" +
                    " left join subCategory s on subcategory_gid = s.gid " +
                    " left join category on category.gid=s.category_gid " +
                    " union" +
                    " select IIF(w.pipe_type is null,'?',w.pipe_type) as pipe_type, IIF(m.owner is null,'U',m.owner) as owner, IIF(m.component_gid is NULL, '', m.component_gid) as component_gid,  category.type || '- ' || components.name as pipe_name,  '" + configNameSpace.configCommon.editPng + "' as  edit_image" +
                    "  from lanvozo_linedata w" +
                    "  left join map_pipeType m on m.pipe_type = w.pipe_type" +
                    " left join components on components.gid=m.component_gid" +
                    " left join subCategory s on subcategory_gid = s.gid " +
                    " left join category on category.gid=s.category_gid " +
                    " order by owner,pipe_type;";
            }

            DataTable dt = SqlUtils.read(sql);

            //Remove duplicate pipeTypes
            List<string> lTypes = new List<string>();
            // Rows sharing a pipe_type, for example one mapped by 'U' and one by 'V', come back in
            // owner order, so the 'U' row is the one kept; later copies are deleted, and
            // AcceptChanges below removes them from the table.
            foreach (DataRow r in dt.Rows)
            {
                // The cast needs a non-null pipe_type: the slic and sprinkcad query filters nulls
                // out, and the lanvozo and first tyl queries turn a null into '?'.
                string t = (string)r["pipe_type"];

                if (lTypes.Contains(t))
                {
                    r.Delete();
                    continue;
                }
                else
                {
                    lTypes.Add(t);
                }
            }

            // Commits the deletions so the deleted rows leave dt.Rows before the table is
            // returned.
            dt.AcceptChanges();

            return dt;
        }






        /// <summary>
        /// Lists stored mappings of every import_type, for all owners when bShowAll is true or only
        /// the current owner otherwise, without removing duplicates.
        /// </summary>
        internal DataTable readAllPipeTypes(bool bShowAll)
        {
            string sql = " select m.pipe_type,m.owner, IIF(m.component_gid is NULL, '', m.component_gid) as component_gid,  category.type || '- ' || components.name as pipe_name,  '" + configNameSpace.configCommon.editPng + "' as  edit_image" +
                "  from  map_pipeType m" +
             " left join components on components.gid=m.component_gid" +
             " left join subCategory s on subcategory_gid = s.gid " +
             " left join category on category.gid=s.category_gid " +
             (
             bShowAll ? "" : " where m.owner='" + SqlUtils.fixText(configNameSpace.config_vList.CurrentOwner) + "' ")

            + " order by m.pipe_type;";
            DataTable dt = SqlUtils.read(sql);
          

            return dt;
        }

        /// <summary>
        /// Collects each distinct pipe_type_gid used by the pieces and sorts them into three
        /// groups: components with a 'U' lanvozo mapping, components with only a 'V' one, and
        /// components with neither. Example: pieces use A, B and C, A is mapped by 'U' and 'V', and
        /// B only by 'V'; then lUsers is A, lZenvizoMain is B and lMain is C. The result then holds
        /// A's 'U' rows, B's 'V' rows, and one row for C.
        /// </summary>
        internal DataTable readPipeTypesExport()
        {
            string sql;

            //Get pipes that are on the import
            sql = "select pipe_type_gid from (SELECT pipe_type_gid from ThreadPieces UNION SELECT pipe_type_gid from WeldPieces) group by pipe_type_gid";
            List<string> lPipes = SqlUtils.read(sql).AsEnumerable().Select(p => p.Field<string>(0)).ToList();


            if (lPipes.Count == 0)
            {
                // The returned table has no columns in this case.
                return new DataTable();//No pipes returned
            }

            sql = "select component_gid from map_pipeType m where m.component_gid in(" + sqlList(lPipes) + ") and import_type='lanvozo' and owner ='U'";
            List<string> lUsers = SqlUtils.read(sql).AsEnumerable().Select(p => p.Field<string>(0)).ToList();

            sql = "select component_gid from map_pipeType m where m.component_gid in(" + sqlList(lPipes) + ") and import_type='lanvozo' and owner ='V'";
            List<string> lZenvizo = SqlUtils.read(sql).AsEnumerable().Select(p => p.Field<string>(0)).ToList();

            List<string> lZenvizoMain = lZenvizo.Where(v => !lUsers.Contains(v)).ToList();//Zenvizo pipes not overwritten by users(Remove duplicates)
            // These components are used by pieces but have no lanvozo mapping for either owner.
            List<string> lMain = lPipes.Where(item => !lUsers.Contains(item) && !lZenvizo.Contains(item)).ToList();//Remove users and zenvizo pipes
            DataTable dt = new DataTable();
            //order of the rows determines what colors the component is in vList



            if (lUsers.Count > 0)
            {
                //Get the map pipe types for the users view
                sql = "select cat.type||'-'||c.name as name,m.*  from map_pipetype m left join components c on c.gid=m.component_gid " +
                    " left join subcategory s on s.gid=c.subcategory_gid " +
                    " left join category cat on cat.gid=s.category_gid " +
                    " where m.component_gid in (" + sqlList(lUsers) + ") and m.owner ='U' and import_type='lanvozo';";
                dt = SqlUtils.read(sql);
            }
            // Unlike the 'U' query these are inner joins, so a 'V' mapping whose component,
            // subcategory or category is missing yields no row.
            if (lZenvizoMain.Count > 0)
            {

                //Add the zenvizo pipes to the user view. We will not display these on the final lanvozo export unless / the zenvizo rep is opening it.
                sql = "select cat.type||'-'||c.name as name,m.*  from map_pipetype m join components c on c.gid=m.component_gid" +
                    " join subcategory s on s.gid=c.subcategory_gid " +
                    " join category cat on cat.gid=s.category_gid " +
                    " where m.component_gid in (" + sqlList(lZenvizoMain) + ") and m.owner ='V' and import_type='lanvozo';";
                // When rows exist, Load appends the reader's rows to the current table, matching
                // columns by name; otherwise dt is still the column-less table or an empty result,
                // and it is replaced.
                if (dt.Rows.Count > 0)
                {
                    dt.Load(SqlUtils.reader(sql));
                }
                else
                {
                    dt = SqlUtils.read(sql);
                }
            }
            if (lMain.Count > 0)
            {
                //This are components that are anf have been on Pipes but not in the map_pipeType table. We make a line which will prevent
                //a crash when a user view us open then we select all and lines, since the map_pipeTypes is missing component_gid will be empty.
                sql = "select cat.type||'-'||c.name as name, p.pipe_type_gid as gid, null as pipe_type, p.pipe_type_gid as component_gid, null as owner, null as import_type" +
                    " from (SELECT pipe_type_gid from ThreadPieces UNION SELECT pipe_type_gid from WeldPieces) p" +
                    " left join components c on c.gid=p.pipe_type_gid " +
                    " left join subcategory s on s.gid=c.subcategory_gid " +
                    " left join category cat on cat.gid=s.category_gid " +
                    " where p.pipe_type_gid in (" + sqlList(lMain) + ") " +
                    " group by p.pipe_type_gid;";
                if (dt.Rows.Count > 0)
                {
                    dt.Load(SqlUtils.reader(sql));
                }
                else
                {
                    dt = SqlUtils.read(sql);
                }
            }

            return dt;
        }

        /// <summary>
        /// Quotes and joins values for an IN list, escaping each through SqlUtils.fixText and
        /// turning null into an empty string; a and b give 'a','b', and an empty list gives '',
        /// which matches only an empty value.
        /// </summary>
        private static string sqlList(IEnumerable<string> values)
        {
            return "'" + string.Join("','", values.Select(v => SqlUtils.fixText(v ?? ""))) + "'";
        }

        /// <summary>
        /// Saves the component chosen for a grid row under the current owner and importType. If a
        /// row already exists for that pipe_type, owner and import type, the first one found gets
        /// the new component_gid; otherwise a new row with a fresh GUID is inserted. Either
        /// statement is prefixed with SqlUtils.updateChangeSql().
        /// </summary>
        internal void setPipeGuid(DataRowView dr, string gidPipe, string importType = "lanvozo")
        {


            string owner = configNameSpace.config_vList.CurrentOwner;
            // Type is escaped once and used in both the lookup and the write, so a row written
            // here is found again by the same lookup.
            string Type = ComponentCommon.fixText((string)dr["pipe_type"]);


            DataTable dtPipes = SqlUtils.read("select gid,component_gid from map_pipetype where pipe_type='" + Type + "' and owner='" + SqlUtils.fixText(owner ?? "") + "' and import_type='" + SqlUtils.fixText(importType ?? "") + "'; ");
            string sql;
            if (dtPipes.Rows.Count == 0)
            {
                //insert

                string gidInsert = Guid.NewGuid().ToString();
                sql = SqlUtils.updateChangeSql() + "insert INTO map_pipeType (gid,pipe_type,component_gid,owner,import_type) values('" + gidInsert + "','" + Type + "','" + SqlUtils.fixText(gidPipe ?? "") + "','" + SqlUtils.fixText(owner ?? "") + "','" + SqlUtils.fixText(importType ?? "") + "');";
            }
            else
            {
                //update 

                string rowGid = (string)dtPipes.Rows[0][0];
                sql = SqlUtils.updateChangeSql() + "update map_pipeType set  pipe_type='" + Type + "', component_gid='" + SqlUtils.fixText(gidPipe ?? "") + "'  where gid='" + SqlUtils.fixText(rowGid) + "';";


            }
            SqlUtils.execute(sql);

        }

        /// <summary>
        /// Copies each row's pipe_type onto all weld and thread pieces whose pipe_type_gid equals
        /// the row's component_gid, and sends every statement in one batch. If two rows share a
        /// component_gid, the later row's name wins; a row with an empty component_gid targets
        /// pieces whose pipe_type_gid is empty.
        /// </summary>
        public void updatePipeTypes(DataRowCollection Rows)
        {

            string sql = "";

            foreach (DataRow dr in Rows)
            {



                //No match in slic files all the mapping is disregarded and it keeps the names from SLIC
                sql += "Update WeldPieces set pipe_type= '" + SqlUtils.fixText((string)dr["pipe_type"]) + "' where  pipe_type_gid='" + SqlUtils.fixText((string)dr["component_gid"]) + "';" +
                       "Update ThreadPieces set pipe_type= '" + SqlUtils.fixText((string)dr["pipe_type"]) + "' where  pipe_type_gid='" + SqlUtils.fixText((string)dr["component_gid"]) + "';";
            }

            SqlUtils.executeNonQuery(sql);
        }

        /// <summary>
        /// Replaces the user's ('U') lanvozo mapping for this component with one new row. The
        /// deletions are recorded in one transaction first. The insert leaves import_type to its
        /// default, lanvozo.
        /// </summary>
        public void updatePipeTypes(DataRow dr, string pipeType)
        {
            // Finds every existing 'U' lanvozo mapping for this component; there may be several,
            // and all of them are replaced.
            string sql = "select gid from  map_pipeType where component_gid='" + SqlUtils.fixText((string)dr["component_gid"]) + "' and owner='U' and import_type='lanvozo'";
            List<string> lGids = SqlUtils.read(sql).AsEnumerable().Select(p => p.Field<string>("gid")).ToList();
            if (lGids.Count > 0)
            {
                string sGids = sqlList(lGids);
                // Each deletion also gets the statement built by updateDeletedGidSql for that gid,
                // all inside one transaction; the insert below runs separately after the commit,
                // and runs alone when no mapping existed.
                sql = "begin transaction;" +
                    "delete from map_pipeType where gid in (" + sGids + "); ";
                foreach (string rowGid in lGids)
                {
                    sql += table.components.updateDeletedGidSql(rowGid, "map_pipeType", "map_pipeType");
                }
                sql += SqlUtils.updateChangeSql() + "commit;";


                SqlUtils.execute(sql);
            }
            string gidInsert = Guid.NewGuid().ToString();

            sql = SqlUtils.updateChangeSql() + "Insert into map_pipeType(\'gid\', \'pipe_type\', \'component_gid\', \'owner\') " +
                " values('" + gidInsert + "', '" + SqlUtils.fixText(pipeType ?? "") + "','" + SqlUtils.fixText((string)dr["component_gid"]) + "','U');";
            SqlUtils.execute(sql);
        }

        /// <summary>
        /// Updates pipe_type_gid on WeldPieces and ThreadPieces for SLIC files
        /// by looking up the current imported pipe_type name in map_pipeType.
        /// </summary>
        public void applySlicPipeMappings()
        {
            // Each piece with a non-empty pipe_type takes the component_gid of a slic mapping with
            // the same name, owner 'U' first through the CASE ordering and LIMIT 1; when no
            // mapping matches, the subquery gives NULL and pipe_type_gid is set to NULL.
            SqlUtils.executeNonQuery(@"
update WeldPieces
set pipe_type_gid = (
    select component_gid from map_pipeType
    where map_pipeType.pipe_type = WeldPieces.pipe_type
      and map_pipeType.import_type = 'slic'
    order by case owner when 'U' then 0 else 1 end
    limit 1)
where pipe_type is not null and pipe_type != '';

update ThreadPieces
set pipe_type_gid = (
    select component_gid from map_pipeType
    where map_pipeType.pipe_type = ThreadPieces.pipe_type
      and map_pipeType.import_type = 'slic'
    order by case owner when 'U' then 0 else 1 end
    limit 1)
where pipe_type is not null and pipe_type != '';
");
            BelsaVia.log.info(BelsaVia.log.eApp.VLISTEXPORT, "applySlicPipeMappings: WeldPieces + ThreadPieces updated");
        }

        /// <summary>
        /// Same as applySlicPipeMappings, but reads mappings stored with import_type 'sprinkcad'.
        /// </summary>
        public void applySprinkCadPipeMappings()
        {
            SqlUtils.executeNonQuery(@"
update WeldPieces
set pipe_type_gid = (
    select component_gid from map_pipeType
    where map_pipeType.pipe_type = WeldPieces.pipe_type
      and map_pipeType.import_type = 'sprinkcad'
    order by case owner when 'U' then 0 else 1 end
    limit 1)
where pipe_type is not null and pipe_type != '';

update ThreadPieces
set pipe_type_gid = (
    select component_gid from map_pipeType
    where map_pipeType.pipe_type = ThreadPieces.pipe_type
      and map_pipeType.import_type = 'sprinkcad'
    order by case owner when 'U' then 0 else 1 end
    limit 1)
where pipe_type is not null and pipe_type != '';
");
            BelsaVia.log.info(BelsaVia.log.eApp.VLISTEXPORT, "applySprinkCadPipeMappings: WeldPieces + ThreadPieces updated");
        }
    }
}
