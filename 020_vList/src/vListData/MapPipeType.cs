/*
 * Keeps map_pipeType, which ties a pipe-type string from an import, per owner and import type, to
 * a component gid, and carries those mappings onto WeldPieces and ThreadPieces. readPipeTypes
 * builds the mapping list with one row per source pipe type, using a query chosen by import type;
 * setPipeGuid and the second updatePipeTypes store a choice. applySlicPipeMappings and
 * applySprinkCadPipeMappings then copy the mapped gid into each piece's pipe_type_gid, and the
 * first updatePipeTypes writes pipe_type text onto pieces by gid. In the export and in both apply
 * methods, an owner 'U' mapping wins over other owners.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BelsaVia;
using static BelsaVia.log;

using View = Autodesk.Revit.DB.View;

namespace vListData
{
	public class MapPipeType
	{
		#region tableName

		public readonly string TableName = "mapPipeType";
		#endregion tableName


		#region Classes

		/// <summary>
		/// Returns pipe_type, owner ('U' when no mapping exists), component_gid ('' when unmapped),
		/// a category-and-name display text and the edit icon path. A pipe type that matches
		/// several mappings is reduced to its first row by the loop after the query.
		/// </summary>
		internal DataTable readPipeTypes(string importType) 
		{
			string sql;
			// Only "slic", "sprinkcad" and "tyl" have their own queries; any other value,
			// including null, falls through to the lanvozo_mainData/lanvozo_linedata query.
			if (importType == "slic" || importType == "sprinkcad")
			{
				// Slic + SprinkCAD: source the distinct pipe_types straight from the
				// per-piece tables. No work_package_id involved — the pre-mapping
				// screen stays WP-agnostic so the assigned mappings carry over
				// across every WP in the file.
				sql =
@$"
 select src.pipe_type,
 IIF(m.owner is null,'U',m.owner) as owner,
 IIF(m.component_gid IS NULL, '', m.component_gid) as component_gid,
 IIF(components.gid is null, '', category.type || '- ' || components.name)
 as pipe_name,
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
				// The tyl keys come from one of two tables. If tyl_pipefabpipecodesize is empty,
				// the key is 'SCH ' plus PipeCode from tyl_piping. Otherwise it is 'Sch ',
				// PipeCode, two spaces and Length, so PipeCode 40 with Length 21 gives "Sch 40
				// 21". The two forms differ in case, so mappings saved under one form do not match
				// the other.
				if (SqlUtils.isEmpty("tyl_pipefabpipecodesize"))
				{
					sql = 
  @" select  IIF(p.PipeCode is null,'?','SCH '||p.PipeCode) as pipe_type, IIF(m.owner is null,'U',m.owner) as owner,
  IIF(m.component_gid is NULL, '', m.component_gid) as component_gid,
  category.type || '- ' || components.name as pipe_name,
  '" + configNameSpace.configCommon.editPng + @"' as  edit_image
  from tyl_piping p
  left join map_pipeType m on m.pipe_type ='SCH '||p.PipeCode
  left join components on components.gid=m.component_gid
  left join subCategory s on subcategory_gid = s.gid
  left join category on category.gid=s.category_gid
  group by m.owner,p.PipeCode
  order by owner,pipe_type;";
}
				else
				{
					sql =
@" select  IIF(p.PipeCode is null,'?','Sch '||p.PipeCode||'  '||p.Length) as pipe_type, IIF(m.owner is null,'U',m.owner) as owner,
  IIF(m.component_gid is NULL, '', m.component_gid) as component_gid,
  category.type || '- ' || components.name as pipe_name,
  '" + configNameSpace.configCommon.editPng + @"' as  edit_image
  from tyl_pipefabpipecodesize p
  left join map_pipeType m on m.pipe_type ='Sch '||p.PipeCode||'  '||p.Length
  left join components on components.gid=m.component_gid
  left join subCategory s on subcategory_gid = s.gid
  left join category on category.gid=s.category_gid
  group by m.owner,p.PipeCode,p.Length
  order by owner,pipe_type;";
				}
			}
			else
			{
				// The lanvozo source is the union of lanvozo_mainData and lanvozo_linedata, and a
				// null pipe_type is shown as '?'. UNION only removes rows that are identical in
				// every column, so the same pipe type can still come back with different owners.
				sql =
@" select  IIF(w.pipe_type is null,'?',w.pipe_type) as pipe_type, IIF(m.owner is null,'U',m.owner) as owner,
  IIF(m.component_gid is NULL, '', m.component_gid) as component_gid,
  category.type || '- ' || components.name as pipe_name,
  '" + configNameSpace.configCommon.editPng + @"' as  edit_image
  from lanvozo_mainData w
  left join map_pipeType m on m.pipe_type = w.pipe_type
  left join components on components.gid=m.component_gid
  left join subCategory s on subcategory_gid = s.gid
  left join category on category.gid=s.category_gid
  union
  select  IIF(w.pipe_type is null,'?',w.pipe_type) as pipe_type, IIF(m.owner is null,'U',m.owner) as owner,
  IIF(m.component_gid is NULL, '', m.component_gid) as component_gid,
  category.type || '- ' || components.name as pipe_name,
  '" + configNameSpace.configCommon.editPng + @"' as  edit_image
  from lanvozo_linedata w
  left join map_pipeType m on m.pipe_type = w.pipe_type
  left join components on components.gid=m.component_gid
  left join subCategory s on subcategory_gid = s.gid
  left join category on category.gid=s.category_gid
  order by owner,pipe_type;";
			}
			DataTable dataTable = SqlUtils.read(sql);
			// Rows are sorted by owner first, so the row kept for each pipe type has the lowest
			// owner value. For example, a 'U' row is kept ahead of a 'V' row for the same type.
			List<string> added = new List<string>();
			foreach (DataRow dr in dataTable.Rows)
			{
                string pipeType = (string)dr["pipe_type"]; 
				if (added.Contains(pipeType))
				{
					// The duplicate is only marked here. AcceptChanges below removes the marked
					// rows before the table is returned.
					dr.Delete();
					continue;
				}
				added.Add(pipeType);
			}
			dataTable.AcceptChanges();
			return dataTable;
		}

		/// <summary>
		/// Lists stored mappings for every import type. When bShowAll is false, only the current
		/// owner's rows are listed.
		/// </summary>
		internal DataTable readAllPipeTypes(bool bShowAll)
		{
			return SqlUtils.read(
@" select m.pipe_type,m.owner, IIF(m.component_gid is NULL, '', m.component_gid) as component_gid,
  category.type || '- ' || components.name as pipe_name,
  '" + configNameSpace.configCommon.editPng + @"' as  edit_image
  from  map_pipeType m  
  left join components on components.gid=m.component_gid
  left join subCategory s on subcategory_gid = s.gid
  left join category on category.gid=s.category_gid "
					+ (bShowAll ? "" : " where m.owner='" + configNameSpace.config_vList.CurrentOwner + "' ")
					+ " order by m.pipe_type;");
		}

		/// <summary>
		/// Builds an export of the mappings for the component gids used by any weld or thread
		/// piece, lanvozo import type only. A user ('U') mapping takes precedence over a 'V' mapping
		/// for the same component.
		/// </summary>
		internal DataTable readPipeTypesExport()
		{
			// Collects the distinct component gids that any thread or weld piece uses. Only these
			// gids are exported.
			string sql = @"select pipe_type_gid from (SELECT pipe_type_gid from ThreadPieces UNION SELECT pipe_type_gid from WeldPieces) group by pipe_type_gid";
			List<string> gids = SqlUtils.read(sql).AsEnumerable().Select(p => p.Field<string>(0)).ToList();
			// With no pieces, the result is a DataTable with no columns.
			if (gids.Count == 0)
			{
				return new DataTable();
			}
			sql = @"select component_gid from map_pipeType m where m.component_gid in('" + string.Join("','", gids) + "') and import_type='lanvozo' and owner ='U'";
			List<string> lUsers = SqlUtils.read(sql).AsEnumerable().Select(p => p.Field<string>(0)).ToList();

			sql = @"select component_gid from map_pipeType m where m.component_gid in('" + string.Join("','", gids) + "') and import_type='lanvozo' and owner ='V'";
			List<string> lViking = SqlUtils.read(sql).AsEnumerable().Select(p => p.Field<string>(0)).ToList();
			// Keeps only the 'V' mappings whose gid has no 'U' mapping. For example, with gids
			// {A,B,C}, 'U' on A and 'V' on A and B, lViking2 is {B} and lstNotFound is {C}.
			List<string> lViking2 = lViking.Where(v => !lUsers.Contains(v)).ToList();

			List<string> lstNotFound = gids.Where(item => !lUsers.Contains(item) && !lViking.Contains(item)).ToList();
			
			DataTable dtLines = new DataTable();
			if (lUsers.Count > 0)
			{
				sql = @"select cat.type||'-'||c.name as name,m.*  from map_pipetype m left join components c on c.gid=m.component_gid  left join subcategory s on s.gid=c.subcategory_gid  left join category cat on cat.gid=s.category_gid  where m.component_gid in ('" + string.Join("','", lUsers) + "') and m.owner ='U' and import_type='lanvozo';";
				dtLines = SqlUtils.read(sql);
			}
			if (lViking2.Count > 0)

			{
				// Unlike the 'U' query, this one uses inner joins. A 'V' mapping whose component,
				// subcategory or category row is missing produces no row.
				sql = @"select cat.type||'-'||c.name as name,m.*  from map_pipetype m join components c on c.gid=m.component_gid  join subcategory s on s.gid=c.subcategory_gid  join category cat on cat.gid=s.category_gid  where m.component_gid in ('" + string.Join("','", lViking2) + "') and m.owner ='V' and import_type='lanvozo';";
				// If the 'U' query already filled dtLines, these rows are loaded into the same
				// table; otherwise the result replaces the empty table.
				if (dtLines.Rows.Count > 0)
				{
					dtLines.Load(SqlUtils.reader(sql));
				}
				else
				{
					dtLines = SqlUtils.read(sql);

				}

			}
			if (lstNotFound.Count > 0)
			{
				// Components with no lanvozo mapping get a placeholder row whose gid is the component
				// gid and whose pipe_type, owner and import_type are null.
				sql = @"select cat.type||'-'||c.name as name, p.pipe_type_gid as gid, null as pipe_type, p.pipe_type_gid as component_gid, null as owner, null as import_type  from (SELECT pipe_type_gid from ThreadPieces UNION SELECT pipe_type_gid from WeldPieces) p  left join components c on c.gid=p.pipe_type_gid  left join subcategory s on s.gid=c.subcategory_gid  left join category cat on cat.gid=s.category_gid  where p.pipe_type_gid in ('" + string.Join("','", lstNotFound) + "')  group by p.pipe_type_gid;";
				if (dtLines.Rows.Count > 0)
				{
					dtLines.Load(SqlUtils.reader(sql));
				}
				else
				{
					dtLines = SqlUtils.read(sql);
				}
			}
			return dtLines;
		}

		/// <summary>
		/// Stores the mapping from this row's pipe_type to gidPipe for the current owner and
		/// importType. A new row with a fresh Guid is inserted when none exists; otherwise the
		/// first matching row is updated.
		/// </summary>
		internal void setPipeGuid(DataRowView dr, string gidPipe, string importType = "lanvozo")
		{
			string user = configNameSpace.config_vList.CurrentOwner;
			// The pipe type goes through ComponentCommon.fixText before it is used in both the
			// lookup and the write, so both see the same value.
			string pipeType = ComponentCommon.fixText((string)dr["pipe_type"]);

			string sql;
			DataTable dtExist = SqlUtils.read($"select gid,component_gid from map_pipetype where pipe_type='{pipeType}' and owner='{user}' and import_type='{importType}'; ");
			if (dtExist.Rows.Count == 0)
			{
				//insert!
				string guid = System.Guid.NewGuid().ToString();
				// The SQL from SqlUtils.updateChangeSql is placed in front of the insert and sent
				// in the same execute call.
				sql = $"{SqlUtils.updateChangeSql()}insert INTO map_pipeType (gid,pipe_type,component_gid,owner,import_type) values('{guid}','{pipeType}','{gidPipe}','{user}','{importType}');";
			}
			else
			{
				//update!
				string gidExists = (string)dtExist.Rows[0][0];
				// Only the first gid found is updated. Any further rows with the same pipe type,
				// owner and import type stay unchanged.
				sql = $"{SqlUtils.updateChangeSql()}update map_pipeType set  pipe_type='{pipeType}', component_gid='{gidPipe}'  where gid='{gidExists}';";
			}
			SqlUtils.execute(sql);
		}

		public void updatePipeTypes(DataRowCollection Rows)
		{
			//Sets pipe_type on every WeldPiece and ThreadPiece whose pipe_type_gid matches the mapped component.
			string sql = "";
			// Each row adds two UPDATE statements to one batch, and the batch is sent in a single
			// executeNonQuery call. An empty collection leaves the SQL string empty.
			foreach (DataRow data in Rows)
			{
				sql = sql + "Update WeldPieces set pipe_type= '" + SqlUtils.fixText((string)data["pipe_type"]) +
				"' where  pipe_type_gid='" + SqlUtils.fixText((string)data["component_gid"]) +
				"';" +
				"Update ThreadPieces set pipe_type= '" + SqlUtils.fixText((string)data["pipe_type"]) +
				"' where  pipe_type_gid='" + SqlUtils.fixText((string)data["component_gid"]) + "';";
			};
			SqlUtils.executeNonQuery(sql);

		}

		/// <summary>
        /// captured PipeTypes (WeldPiece and ThreadPiece) are updated to pipeType
        /// This takes what's in our working collection (from PipeType) - which gets updated by the user - and updates the database.
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="pipeType"></param>
		public void updatePipeTypes(DataRow dr, string pipeType)
		{
			//select gid from  pipeType
			string sql = "select gid from  map_pipeType where component_gid='" + SqlUtils.fixText((string)dr["component_gid"]) + "' and owner='U' and import_type='lanvozo'";
			// Finds the user's lanvozo mappings for this component. These are removed before the
			// new mapping is inserted.
			List<string> aGid = SqlUtils.read(sql).AsEnumerable().Select(p => p.Field<string>("gid")).ToList();
			if (aGid.Count > 0)
			{
				string lGid = "'" + string.Join("','", aGid) + "'";
				// The delete, the updateDeletedGidSql statement for each removed gid, and
				// updateChangeSql are all wrapped in one transaction.
				sql = "begin transaction;" +
				@"delete from map_pipeType where gid in (" + lGid + "); ";
				foreach (string gid in aGid) {
					sql += table.components.updateDeletedGidSql(gid, "map_pipeType", "map_pipeType");
				}
				sql += SqlUtils.updateChangeSql() + "commit;"; 
				//we only delete user's piece type - not Vikings default ones.
				SqlUtils.execute(sql);
			}
			//insert into
			string guid = System.Guid.NewGuid().ToString();
			// The new row takes the column's default import type, lanvozo.
			sql = SqlUtils.updateChangeSql() + "Insert into map_pipeType('gid', 'pipe_type', 'component_gid', 'owner') " +
				"values('" + guid + "', '" + SqlUtils.fixText(pipeType) + "','" + SqlUtils.fixText((string)dr["component_gid"]) + "','U');";
			// The insert runs whether or not any rows were deleted, and it always uses owner 'U'.
			SqlUtils.execute(sql);

		}

		/// <summary>
		/// Sets pipe_type_gid on every WeldPiece and ThreadPiece from the map_pipeType
		/// rows of import type 'slic', preferring the user's own mapping.
		/// </summary>
		public void applySlicPipeMappings()
		{
			// For each piece with a non-empty pipe_type, a correlated subquery picks a 'slic'
			// mapping, trying owner 'U' first. If no mapping matches, the subquery returns null
			// and pipe_type_gid is set to null. Pieces with an empty pipe_type are left as they
			// are.
			SqlUtils.executeNonQuery(
@"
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
			// This message is logged once both UPDATE statements have returned.
			log.info(eApp.vList, "applySlicPipeMappings: WeldPieces + ThreadPieces updated");
		}

		/// <summary>
		/// SprinkCAD equivalent of applySlicPipeMappings. Same per-piece UPDATE,
		/// but sourced from map_pipeType rows where import_type = 'sprinkcad'.
		/// </summary>
		public void applySprinkCadPipeMappings()
		{
			// The rules match applySlicPipeMappings, including the null result for unmatched pipe
			// types, but only 'sprinkcad' rows are used.
			SqlUtils.executeNonQuery(
@"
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
			// This message is logged once both SprinkCAD UPDATE statements have returned.
			log.info(eApp.vList, "applySprinkCadPipeMappings: WeldPieces + ThreadPieces updated");
		}
		#endregion Classes
	}
}
