using System.Collections.Generic;
using System.Data;
using System.Linq;
using BelsaVia;
using static BelsaVia.log;

namespace vListData
{
	/// <summary>
	/// Labor part numbers keyed by category, subcategory, schedule, finish and
	/// pipe size (d1, joined to sizes2).
	/// </summary>
	public class PartsNumberLabor
	{
		public string Schedule { get; set; } = "All";
		public string Finish { get; set; } = "All";

		#region fields

		public Dictionary<string, string> dSchedule
		{
			get
			{
				// The catalog schedules are merged after the "All" entry; Union followed by
				// ToDictionary throws if a schedule key is also "All" with a different value.
				return new Dictionary<string, string>(dAll)
					.Union(table.subCategory.dsPipeSchedule)
					.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
			}
		}

		public Dictionary<string, string> dAll = new Dictionary<string, string> { { "All", "All" } };
		public Dictionary<string, string> dFinish { get; set; } = new Dictionary<string, string> { { "All", "All" }, { "B", "Black" }, { "G", "Galvanized" } };

		public string ScheduleP { get; set; } = "-1";
		public string FinishP { get; set; } = "B";

		public Dictionary<string, string> dFinishP { get; set; } = new Dictionary<string, string> { { "B", "Black" }, { "G", "Galvanized" } };
		public Dictionary<string, string> dScheduleP
		{
			get
			{
				// The same merged list, without "All", is used for the add dialog.
				return dSchedule.Where(kvp => kvp.Key != "All").ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
			}
		}
		public Dictionary<long, string> dPipeDiameters
		{
			get
			{
				return table.sizes.readForPopupPickALaborCharge();
			}
		}

		/// <summary>
		/// Outlet size choices for the Add dialog.
		/// </summary>
		public Dictionary<long, string> dOutletSizeP
		{
			get
			{
				return table.sizes.readForPopup();
			}
		}

		public long DiameterId { get; set; } = 10;
		public long OutletSizeP { get; set; } = 10;

		public readonly string TableName = "part_numbers_labor";
		#endregion fields

		#region classes
        internal DataView readAll(string name)
		{
			// Each branch supplies the SQL fragments for the edit flags and the images; the order
			// of the checks matters, because the owner check 'V' wins before the location checks.
			string param_part_number, param_disable_row, del_image, add_image;
            // Viking Mode can edit part_numbers_labor data always.
            if (configNameSpace.config_vList.CurrentOwner == "V")
            {
				param_part_number = " , 1 as enable_part_number \n";
                param_disable_row = " , 1 as disable_row \n";
                add_image = " , '" + configNameSpace.configCommon.addPng + "' add_image ";
                del_image = " , '" + configNameSpace.configCommon.delPng + "' as del_image ";
            }
            // CSR Mode can edit if masterlocation not the same as distrubtor - aka location is someone else,
            // or if the row is owned by Viking.
            else if (configNameSpace.config_vList.isCSRMode && (configNameSpace.config_vList.VikingLocation != configNameSpace.config_vList.FabLocationGid))
            {
				param_part_number = " , IIF(cp.owner='U', 1, 0) as enable_part_number \n";
				param_disable_row = " , IIF(cp.owner='U', 1, 0) as disable_row \n";
				add_image = " , '" + configNameSpace.configCommon.addPng + "' add_image ";
                del_image = " , IIF(cp.owner='U', '" + configNameSpace.configCommon.delPng + "', null) as del_image ";
            }

            // Viking distributor can't edit part_numbers_labor rows.
            else if (configNameSpace.config_vList.VikingLocation == configNameSpace.config_vList.FabLocationGid)
			{
				param_part_number = " , 0 as enable_part_number \n";
				param_disable_row = " , 0 as disable_row \n";
				add_image = " , null add_image ";
				del_image = " , null as del_image ";
			}
			// Customer Mode, shows shaded out labors if ownded by viking, editable for customer owned part numbers.
			else
			{
				param_part_number = " , IIF(cp.owner='U', 1, 0) as enable_part_number \n";
				param_disable_row = " , IIF(cp.owner='U', 1, 0) as disable_row \n";
				add_image = " , '" + configNameSpace.configCommon.addPng + "' add_image ";
				del_image = " , IIF(cp.owner='U', '" + configNameSpace.configCommon.delPng + "', null) as del_image ";
			}

			// The inner join drops labor rows whose d1 has no sizes2 id. For example, Black Sch 40
			// at 2 becomes "… B Sch 40   2\"".
			string sql = "SELECT gid, category||' '||subcategory||' '||finish||' Sch '||schedule||'   '||imperial_desc||'\"' as full_name,\n" +
				"imperial_desc as d1str, subcategory, schedule, finish, part_number,\n" +
				"'0' as hideRow\n" + param_part_number + param_disable_row + del_image + add_image +
				"FROM " + TableName + " cp join sizes2 on d1=sizes2.id " +
				"WHERE category='" + SqlUtils.fixText(name) + "'\n" +
				"Order by subcategory, schedule,finish,d1";
			return SqlUtils.read(sql).DefaultView;
		}

		// Generic helper used by the Add Row dialog: distinct non-empty values for
		// a given tab + column (subcategory, schedule, or finish).
		public List<string> getValidValues(string category, string column)
		{
			List<string> result = new List<string>();
			// The column is put into SQL unquoted, so only these three names are accepted;
			// anything else gives an empty list.
			if (column != "subcategory" && column != "schedule" && column != "finish")
			{
				return result;
			}
			string sql = $"SELECT DISTINCT {column} FROM {TableName} WHERE category='{SqlUtils.fixText(category)}' AND {column} IS NOT NULL AND {column}<>'' ORDER BY {column}";
			DataTable dt = SqlUtils.read(sql);
			foreach (DataRow dr in dt.Rows)
			{
				result.Add(dr[0].ToString());
			}
			return result;
		}

		/// <summary>
		/// Duplicate key is category, subcategory, schedule, finish and d1.
		/// </summary>
		public bool exists(string category, string subcategory, string schedule, string finish, long d1)
		{
				string sql = $"SELECT count(*) FROM {TableName} WHERE category='{SqlUtils.fixText(category)}' " +
					$"AND subcategory='{SqlUtils.fixText(subcategory)}' " +
					$"AND schedule='{SqlUtils.fixText(schedule)}' " +
					$"AND finish='{SqlUtils.fixText(finish)}' " +
					$"AND d1={d1}";
				return System.Convert.ToInt64(SqlUtils.read(sql).Rows[0][0]) > 0;
		}

		public bool insert(string category, string subcategory, string schedule, string finish, long d1)
		{
			if (exists(category, subcategory, schedule, finish, d1))
			{
				return false;
			}
			// The location comes from the open project when there is one, otherwise from the
			// fabricator location.
			string f = (table.project != null ? table.project.Location : configNameSpace.config_vList.FabLocationGid);
			string sql = $"INSERT INTO {TableName} (gid,category,subcategory,schedule,finish,d1,location_gid,user) VALUES " +
				$"({SqlUtils.SqlGid},'{SqlUtils.fixText(category)}','{SqlUtils.fixText(subcategory)}','{SqlUtils.fixText(schedule)}'," +
				$"'{SqlUtils.fixText(finish)}',{d1},'{SqlUtils.fixText(f)}','{SqlUtils.fixText(configNameSpace.config_vList.CurrentOwner)}')";
			SqlUtils.execute(sql);
			return true;
		}
		internal void delete(string gid)
		{
			string sql = $"DELETE FROM {TableName} WHERE gid='{SqlUtils.fixText(gid)}';";
			SqlUtils.execute(sql);
		}

		internal bool setLineFieldValue(DataRow dr, string fieldName, string value)
		{
			// Only part_number can be edited; other names throw.
			if (fieldName != "part_number")
			{
				throw new System.Exception("part_numbers_labor setLineFieldValue unknown fieldName= " + fieldName);
			}

			// Get pk
			string gid = dr["gid"].ToString();
			Update.saveNowComponent(TableName, "part_number", value, " where gid='" + gid + "'; ", true);
			return true;
		}
		#endregion classes

		/// <summary>
		/// Distinct subcategory values in part_numbers_labor, keyed 1..N.
		/// </summary>
		public Dictionary<long, string> getSubcategoryList()
		{
			return getDistinctList("subcategory");
		}

		/// <summary>
		/// Distinct schedule values in part_numbers_labor, keyed 1..N.
		/// </summary>
		public Dictionary<long, string> getScheduleList()
		{
			return getDistinctList("schedule");
		}

		/// <summary>
		/// Distinct finish values in part_numbers_labor, keyed 1..N.
		/// </summary>
		public Dictionary<long, string> getFinishList()
		{
			return getDistinctList("finish");
		}

		// column must be one of: subcategory, schedule, finish
		private Dictionary<long, string> getDistinctList(string column)
		{
			// Callers must pass one of the three column names, since the name is inserted into SQL
			// as written. Keys start at 1 in sorted order, e.g. "B","G" become 1 and 2.
			string sql = $"SELECT DISTINCT {column} FROM {TableName} WHERE {column} IS NOT NULL AND {column}<>'' ORDER BY {column}";
			Dictionary<long, string> result = new Dictionary<long, string>();
			long i = 1;
			foreach (DataRow dr in SqlUtils.read(sql).Rows)
			{
				result[i++] = dr[0].ToString();
			}
			return result;
		}
	}
}
