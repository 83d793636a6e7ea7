/*
 * Reads and edits part_numbers_labor rows, each made of a category, subcategory, schedule, finish
 * and size id d1, with a part_number, location_gid and user. The properties hold filter and popup
 * selections plus the dictionaries that fill their dropdowns. readAll builds the grid for one
 * category with per-row edit and delete flags, insert refuses exact duplicates found by exists,
 * and setLineFieldValue saves only part_number.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace vListData
{
    public class PartsNumberLabor
    {
        public readonly string TableName = "part_numbers_labor";

        /// <summary>
        /// Built anew on each read by merging the single 'All' entry with the subcategory pipe
        /// schedules; Union compares whole key-value pairs, so a key 'All' in dsPipeSchedule with
        /// another value would make ToDictionary throw.
        /// </summary>
        public Dictionary<string, string> dSchedule { get { return dAll.Union(table.subCategory.dsPipeSchedule).ToDictionary(kvp => kvp.Key, kvp => kvp.Value); } }
        public Dictionary<string, string> dScheduleP { get { return this.dSchedule; } }

        /// <summary>
        /// Both size dictionaries query again on every access.
        /// </summary>
        public Dictionary<long, string> dPipeDiameters { get { return table.sizes.readForPopupPickALaborCharge(); } }
        public Dictionary<long, string> dOutletSizeP { get { return table.sizes.readForPopup(); } }
        /// <summary>
        /// filter
        /// </summary>
        public string Schedule { get; set; } = "All";
        public Dictionary<string, string> dAll = new Dictionary<string, string> { { "All", "All" } };        
        /// <summary>
        /// filter
        /// </summary>
        public string Finish { get; set; } = "All";
        /// <summary>
        /// The filter offers All besides the finish codes B and G; the popup list below drops All,
        /// so the popup offers only the two codes.
        /// </summary>
        public Dictionary<string, string> dFinish { get; set; } = new Dictionary<string, string> { { "All", "All" }, { "B", "Black" }, { "G", "Galvanized" } };
        /// <summary>
        /// popup
        /// </summary>
        public string ScheduleP { get; set; } = "-1";
        /// <summary>
        /// popup
        /// </summary>
        public string FinishP { get; set; } = "B";
        public Dictionary<string, string> dFinishP { get; set; } = new Dictionary<string, string> { { "B", "Black" }, { "G", "Galvanized" } };

        /// <summary>
        /// popup row
        /// </summary>
        public long DiameterId { get; set; } = 10;
        /// <summary>
        /// popup
        /// </summary>
        public long OutletSizeP { get; set; } = 10;
        /// <summary>
        /// Builds the grid for one category. Owner 'V' may edit and delete every row. Any other
        /// owner may edit and delete only rows whose user is 'U', except when the configured
        /// location equals FabLocationGid, where nothing is editable and no icons appear. The add
        /// icon is present in every case but that one.
        /// </summary>
        internal DataView readAll(string name)
        {

            string enable_part_number;
            string disable_row;
            string del_image;
            string add_image;
           
            if (configNameSpace.config_vList.CurrentOwner == "V")
            {
                enable_part_number = " , 1 as enable_part_number \n";
                disable_row = " , 1 as disable_row \n";
                add_image = " , '" + configNameSpace.configCommon.addPng + "' add_image ";
                del_image = " , '" + configNameSpace.configCommon.delPng + "' as del_image ";
            }
            else if (configNameSpace.config_vList.isCSRMode && (
                configNameSpace.config_vList.VikingLocation != configNameSpace.config_vList.FabLocationGid ))
            {
                enable_part_number = " , IIF(user='U', 1, 0) as enable_part_number \n";
                disable_row = " , IIF(user='U', 1, 0) as disable_row \n";
                add_image = " , '" + configNameSpace.configCommon.addPng + "' add_image ";
                del_image = " , IIF(user='U', '" + configNameSpace.configCommon.delPng + "', null) as del_image ";
            }
            else if (configNameSpace.config_vList.VikingLocation == configNameSpace.config_vList.FabLocationGid)
            {
                enable_part_number = " , 0 as enable_part_number \n";
                disable_row = " , 0 as disable_row \n";
                add_image = " , null add_image ";
                del_image = " , null as del_image ";

            }
            else
            {
                enable_part_number = " , IIF(user='U', 1, 0) as enable_part_number \n";
                disable_row = " , IIF(user='U', 1, 0) as disable_row \n";
                add_image = " , '" + configNameSpace.configCommon.addPng + "' add_image ";
                del_image = " , IIF(user='U', '" + configNameSpace.configCommon.delPng + "', null) as del_image ";
            }

            // full_name joins category, subcategory, finish, 'Sch' with the schedule, and the size
            // text, ending in a double-quote character; e.g. Pipe, Grooved, B, 10 and 2 give Pipe
            // Grooved B Sch 10   2 followed by that quote. The inner join on sizes2 leaves out
            // rows whose d1 has no size.
            string sql = $@"SELECT gid, category||' '||subcategory||' '||finish||' Sch '||schedule||'   '||imperial_desc||'""' as full_name,
                imperial_desc as d1str, subcategory, schedule, finish, part_number,
                '0' as hideRow
                {enable_part_number}{disable_row}{del_image}{add_image}
                FROM {TableName} join sizes2 on d1=sizes2.id WHERE category='{SqlUtils.fixText(name)}'
                Order by subcategory, schedule,finish,d1";

            return SqlUtils.read(sql).DefaultView;
        }

        /// <summary>
        /// Returns distinct non-empty values for a given column, filtered by category. Used for dropdown population.
        /// </summary>
        public List<string> getValidValues(string category, string column)
        {
            // column is written into the SQL unquoted, so it must be a column name of
            // part_numbers_labor; only category is escaped.
            string sql = $"SELECT DISTINCT {column} FROM {TableName} WHERE category='{SqlUtils.fixText(category)}' AND {column} IS NOT NULL AND {column}<>'' ORDER BY {column}";
            DataTable dt = SqlUtils.read(sql);
            List<string> list = new List<string>();
            foreach (DataRow dr in dt.Rows)
                list.Add(dr[0].ToString());
            return list;
        }

        /// <summary>
        /// Returns true if an exact duplicate (all fields equal) already exists in the table.
        /// </summary>
        public bool exists(string category, string subcategory, string schedule,
            string finish, long d1)
        {
            // Compares the five key fields only; part_number, location and user are not checked,
            // so rows that differ only in those fields count as duplicates.
            string sql = $"SELECT count(*) FROM {TableName} WHERE category='{SqlUtils.fixText(category)}'" +
                $" AND subcategory='{SqlUtils.fixText(subcategory)}' AND schedule='{SqlUtils.fixText(schedule)}'" +
                $" AND finish='{SqlUtils.fixText(finish)}' AND d1={d1}";
            return Convert.ToInt64(SqlUtils.read(sql).Rows[0][0]) > 0;
        }

        /// <summary>
        /// Inserts a new row. Returns false if an exact duplicate already exists.
        /// </summary>
        public bool insert(string category, string subcategory, string schedule,
            string finish, long d1)
        {
            if (exists(category, subcategory, schedule, finish, d1))
                return false;
            // A new row takes the open project's location, or FabLocationGid when there is no
            // project, and the current owner as user, the value readAll later compares with 'U';
            // part_number is left unset.
            string location = table.project == null ? configNameSpace.config_vList.FabLocationGid : table.project.Location;
            string sql = $"INSERT INTO {TableName} (gid,category,subcategory,schedule,finish,d1,location_gid,user)" +
                         $" VALUES ({SqlUtils.SqlGid},'{SqlUtils.fixText(category)}','{SqlUtils.fixText(subcategory)}'," +
                         $"'{SqlUtils.fixText(schedule)}','{SqlUtils.fixText(finish)}',{d1}," +
                         $"'{SqlUtils.fixText(location)}','{SqlUtils.fixText(configNameSpace.config_vList.CurrentOwner)}')";
            SqlUtils.execute(sql);
            return true;
        }

        internal void delete(string gid)
        {
            string sql = $"DELETE FROM {TableName} WHERE gid='{SqlUtils.fixText(gid ?? "")}';";
            SqlUtils.execute(sql);
        }

        internal bool setLineFieldValue(DataRow dr, string fieldName, string value)
        {
            // Only part_number can be saved here; any other field name throws, and a successful
            // save returns true.
            if (fieldName != "part_number")
                throw new Exception("part_numbers_labor setLineFieldValue unknown fieldName= " + fieldName);
            string gid = dr["gid"].ToString();
            Update.saveNowComponent(TableName, "part_number", value, " where gid='" + SqlUtils.fixText(gid) + "'; ", true);
            return true;
        }

        /// <summary>
        /// Returns a dictionary of distinct values for the subcategory column, for dropdown population.
        /// </summary>
        public Dictionary<long, string> getSubcategoryList() { return getDistinctList("subcategory"); }

        /// <summary>
        /// Returns a dictionary of distinct values for the schedule column, for dropdown population.
        /// </summary>
        public Dictionary<long, string> getScheduleList() { return getDistinctList("schedule"); }

        /// <summary>
        /// Returns a dictionary of distinct values for the finish column, for dropdown population.
        /// </summary>
        public Dictionary<long, string> getFinishList() { return getDistinctList("finish"); }

        /// <summary>
        /// Numbers the distinct non-empty values across all categories from 1 in sort order, e.g.
        /// finishes B and G give 1 to B and 2 to G; the keys are positions, so they shift when
        /// values are added or removed.
        /// </summary>
        private Dictionary<long, string> getDistinctList(string column)
        {
            string sql = $"SELECT DISTINCT {column} FROM {TableName} WHERE {column} IS NOT NULL AND {column}<>'' ORDER BY {column}";
            DataTable dt = SqlUtils.read(sql);
            Dictionary<long, string> dict = new Dictionary<long, string>();
            long key = 1;
            foreach (DataRow dr in dt.Rows)
                dict[key++] = dr[0].ToString();
            return dict;
        }
    }
}
