/*
 * Wraps the rows of the category table behind typed properties, keeping a loaded table in dt and a
 * current row in row that every property reads and writes. The read methods, setRow and getFirstId
 * fill dt or move row, and must run before any property is touched. Each setter goes through
 * write, which saves the one column to the database at once and raises the static
 * categoryChangedEvent. Insert, delete and rename raise the same event with their own action
 * names. Static helpers and the lookup methods build SQL filters from the numeric codes of
 * eCategoryType.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BelsaVia;

namespace vListData
{
    public class Category
    {
        /// <summary>
        /// Current record behind every property; it stays null until one of the read methods,
        /// setRow or getFirstId sets it, and property access before that throws
        /// NullReferenceException.
        /// </summary>
        private DataRow row;
        /// <summary>
        /// Replaced wholesale by read(), read(gid) and getFirstId, so its contents depend on
        /// whichever of them ran last; setRow(string) only searches this table.
        /// </summary>
        public DataTable dt;
        public readonly string TableName = "category";

        /// <summary>
        /// Display text for each category type, one dictionary per instance; it covers every member
        /// of eCategoryType.
        /// </summary>
        public Dictionary<eCategoryType, string> dCategoryTypes = new Dictionary<eCategoryType, string>()
        {
            { eCategoryType.Misc, "Misc"},
            { eCategoryType.Fittings, "Fittings"},
            { eCategoryType.Grooved, "Grooved Fittings"},
            { eCategoryType.PDB, "Pipe Domestic Black"},
            { eCategoryType.PDG, "Pipe Domestic Galv"},
            { eCategoryType.PIB, "Pipe Imported Black"},
            { eCategoryType.PIG, "Pipe Imported Galv"},
            { eCategoryType.HangerKits, "Hanger Kits"},
            { eCategoryType.Weld, "Weld"},
            { eCategoryType.Hidden, "Hidden"},
            { eCategoryType.Parts, "Parts"},
            { eCategoryType.PartKits, "Part Kits"},
        };

        /// <summary>
        /// Static labels for the source codes B, D and I, where B also allows both sources; dSource
        /// below offers only D and I.
        /// </summary>
        public static Dictionary<string, string> dSourceBoth = new Dictionary<string, string>()
        {
            { "B", "Both "},
            { "D", "Domestic only"},
            { "I", "Imported only"},
        };
        public Dictionary<string, string> dSource = new Dictionary<string, string>()
        {
            { "D", "Domestic"},
            { "I", "Imported"},
        };
        public DataTable dtSizeDiameter { get; set; }
        /// <summary>
        /// Pressure rating labels keyed by numeric rating; 0 shows as N/A.
        /// </summary>
        public Dictionary<long, string> dPressureRating = new Dictionary<long, string>()
        {
            { 0, "N/A"},
            { 300, "300#"},
        };

        public Category()
        {
            ConfigData.configChangedEvent += new ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);
        }

        public string GID
        {
            get
            {
                // Each getter casts the column directly, so a DBNull value throws
                // InvalidCastException instead of returning null.
                return (string)row["gid"];
            }
        }

        public string Name
        {
            get
            {
                return (string)row["name"];
            }
            set
            {
                write("name", value);
            }
        }

        public string Owner
        {
            get
            {
                return (string)row["owner"];
            }
            set
            {
                write("owner", value);
            }
        }

        public string Notes
        {
            get
            {
                return (string)row["notes"];
            }
            set
            {
                write("notes", value);
            }
        }

        public eCategoryType ECategoryType
        {
            get
            {
                // Unboxing needs the column to hold a boxed long exactly; a stored 3 unboxes to 3L
                // and casts to PDB.
                return (eCategoryType)(long)row["e_type"];
            }
            set
            {
                // Stored as long so that write's Equals check against the boxed column value can
                // match and skip an unchanged save.
                write("e_type", (long)value);
            }
        }

        public string EncodedPartNumber
        {
            get
            {
                return (string)row["encoded_part_number"];
            }
            set
            {
                write("encoded_part_number", value);
            }
        }

        public string ShortName
        {
            get
            {
                return (string)row["short_name"];
            }
            set
            {
                write("short_name", value);
            }
        }

        public string SortOrder
        {
            get
            {
                return (string)row["sort_order"];
            }
            set
            {
                write("sort_order", value);
            }
        }

        public string Source
        {
            get
            {
                return (string)row["source"];
            }
            set
            {
                write("source", value);
            }
        }

        private void ConfigData_configChangedEvent(string actionName, string id)
        {
        }

        public void setRow(DataRow r)
        {
            row = r;
        }

        public void setRow(string gid)
        {
            // Linear scan that moves row on every step, so row already sits on the match when the
            // loop returns.
            foreach (DataRow r in dt.Rows)
            {
                row = r;
                if (gid == GID)
                    return;
            }

            // Falls back to the first row when no gid matches; an empty dt makes this throw.
            row = dt.Rows[0];
        }

        public int read()
        {
            // Opens the component connection lazily before the first query.
            if (table.vListComponentSqlConnections == null)
                table.openComponent();
            string sql = "select * from " + TableName + " order by name";
            dt = SqlUtils.read(sql);
            // Rows are ordered by name, so row lands on the alphabetically first category; on an
            // empty result row keeps its previous value.
            if (dt.Rows.Count > 0)
                row = dt.Rows[0];
            return dt.Rows.Count;
        }

        public void read(string gidx)
        {
            string sql = "select *  from " + TableName + " where gid ='" + SqlUtils.fixText(gidx) + "'";
            dt = SqlUtils.read(sql);
            // When nothing matches, dt is empty but row still points at the earlier record, so
            // callers test dt.Rows.Count, as rename does.
            if (dt.Rows.Count > 0)
                row = dt.Rows[0];
        }

        private bool validName(string newName)
        {
            // The count covers the whole table, so any existing row with that name blocks it,
            // including the record being renamed. Writing a name back unchanged never reaches
            // here, because write returns on equality first.
            if (readCategoryName(newName) > 0)
            {
                MsgBox.Show(ZenbeRel.res.Str("The category already exists. Category=") + newName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The steps run in a fixed order: an unchanged value returns before any save or event,
        /// then a duplicate name, then the corporate check on this row's gid. Only after these does
        /// the in-memory row change, then the database, then listeners get update.
        /// </summary>
        private void write(string index, object newVal)
        {
            if (row[index].Equals(newVal))
                return;
            if( index == "name")
                if (validName( (string) newVal) == false)  return;

            if (!table.VikingCorporateCheck(TableName, (string)row["gid"]))
                return;

            row[index] = newVal;
            Update.saveNowComponent(TableName, index, newVal, " where gid='" + (string)row["gid"] + "'");
            categoryChangedEvent?.Invoke("update", (string)row["gid"]);
        }

        #region insert

        private string Insert(string name)
        {
            // New rows take the owner currently set in the configuration.
            string owner = configNameSpace.config_vList.CurrentOwner;
            string gidX = Guid.NewGuid().ToString();

            // notes, sort_order and type are written as empty strings and e_type is not set.
            string sql = SqlUtils.updateChangeSql()
              + $"replace into {TableName} (gid,name,owner,notes,sort_order,type) " + Environment.NewLine +
              "                   values ('" + gidX + "'" +
                $",'{SqlUtils.fixText(name)}'" +
                $",'{SqlUtils.fixText(owner)}','','',''); ";
            SqlUtils.execute(sql);
            // Reloads the full table and then points row at the new gid, so properties refer to
            // the inserted record when the insert event fires.
            read();
            setRow(gidX);
            categoryChangedEvent?.Invoke("insert", gidX);
            return gidX;
        }

        #endregion insert

        public void delete(string gid)
        {
            // Uses the current row's Owner here and its Name in the deleted-gid SQL, not values
            // looked up from gid, so row must point at the category being deleted.
            if (!table.VikingCorporateCheck(TableName, Owner))
                return;
            string sql = table.components.updateDeletedGidSql(gid, TableName, Name);
            sql += "delete from " + TableName + " where gid='" + SqlUtils.fixText(gid) + "';";
            // The delete event is raised only when execute returns 0. Neither dt nor row is
            // refreshed, so the deleted record can remain as the current row.
            if (SqlUtils.execute(sql) == 0)
                categoryChangedEvent?.Invoke("delete", gid);
        }

        public int readCategoryName(string category)
        {
            object o;
            string sql = $"select count(1) from {TableName} where name = '{SqlUtils.fixText(category)}';";
            o = SqlUtils.executeScalar(sql, true);
            // A null scalar is read as a count of zero.
            if (o != null)
                return Convert.ToInt32(o);
            return 0;
        }

        public string getFirstId()
        {
            // is used to select the first of the dataSet...
            string sql;

            // Orders by sort_order and then name, unlike read(), which orders by name only. An
            // empty table returns "" and leaves row untouched.
            sql = "select * from " + TableName + " order by sort_order,name";
            dt = SqlUtils.read(sql);
            if (dt.Rows.Count > 0)
            {
                row = dt.Rows[0];
                return GID;
            }
            return "";
        }

        public string AddCategory(string newCategoryName)
        {
            // A duplicate name returns "" after the message box; otherwise the result is the new
            // gid.
            if (!validName(newCategoryName))
                return "";
            return Insert(newCategoryName);
        }

        /// <summary>
        /// Returns "done" or an empty string. When the name is rejected, "rename" is not raised and
        /// an empty string is returned.
        /// </summary>
        public string rename(string gid, string newName)
        {
            // Narrows dt to the single requested category so write acts on that row.
            read(gid);
            if (dt.Rows.Count == 0)
            {
                MsgBox.Show(ZenbeRel.res.Str("The component could not be found?. component=") + gid);
                return "";
            }
            write("name", newName);
            // write can leave the name unchanged when the name is taken or the corporate check
            // fails, and this comparison detects that. On success listeners receive update from
            // write and then rename.
            if (Name != newName)
                return "";
            categoryChangedEvent?.Invoke("rename", gid);
            return "done";
        }

        public static string pipeEtypeSql(string x)
        {
            string sql;
            // The enum codes follow declaration order, so for alias "c" this builds "c.e_type ==
            // '3' or ... c.e_type == '6'". The result has no outer parentheses, so callers must
            // wrap it before combining it with AND.
            sql = x + ".e_type == '" + ((int)eCategoryType.PDB).ToString() + "' or ";
            sql += x + ".e_type == '" + ((int)eCategoryType.PDG).ToString() + "' or ";
            sql += x + ".e_type == '" + ((int)eCategoryType.PIB).ToString() + "' or ";
            sql += x + ".e_type == '" + ((int)eCategoryType.PIG).ToString() + "'";
            return sql;
        }

        public static string fittingSql(string x)
        {
            string sql;
            // Yields codes 1, 2, 9 and 10, e.g. "c.e_type='1' or c.e_type='2' or c.e_type='9' or
            // c.e_type='10'", again without outer parentheses.
            sql = x + ".e_type='" + ((int)eCategoryType.Fittings).ToString() + "' or " + x + ".e_type='" + ((int)eCategoryType.Grooved).ToString() + "'" +
                    " or " + x + ".e_type='" + ((int)eCategoryType.Weld).ToString() + "'" +
                    " or " + x + ".e_type='" + ((int)eCategoryType.Parts).ToString() + "'";

            return sql;
        }

        public static string fittingSqlWeld(string x)
        {
            // for the parsing extract the weld
            string sql;
            sql = x + ".e_type='" + ((int)eCategoryType.Weld).ToString() + "'";

            return sql;
        }

        public DataTable readDataSetCreator(DataSetCreator.eDataSetType dataSetType = DataSetCreator.eDataSetType.Generic)
        {
            if (table.vListComponentSqlConnections == null)
                table.openComponent();
            string sql = "";
            switch (dataSetType)
            {
                case DataSetCreator.eDataSetType.Generic:
                    sql = "select * from category where e_type not in ('" + ((int)eCategoryType.Hidden).ToString() + "') ";
                    break;

                case DataSetCreator.eDataSetType.Parts:
                    // Matches PartKits (11), Fittings (1) or Grooved (2).
                    sql = "select * from category where " +
                        "  e_type ='" + ((int)eCategoryType.PartKits).ToString() + "' or " +
                        " (e_type ='" + ((int)eCategoryType.Fittings).ToString() +
                        "' or  e_type ='" + ((int)eCategoryType.Grooved).ToString() + "' ) ";

                    break;

                case DataSetCreator.eDataSetType.PipesOnly:
                    // This case and FittingsOnly filter on the type column rather than e_type,
                    // using the same numeric codes.
                    sql = "select * from category where " +
                        "type ='" + ((int)eCategoryType.PDB).ToString() +
                        "' or  type ='" + ((int)eCategoryType.PDG).ToString() +
                    "' or  type ='" + ((int)eCategoryType.PIB).ToString() +
                    "' or  type ='" + ((int)eCategoryType.PIG).ToString() +
                    "'  ";
                    break;

                case DataSetCreator.eDataSetType.FittingsOnly:
                    sql = "select * from category where " +
                        "type ='" + ((int)eCategoryType.Fittings).ToString() +
                        "' or  type ='" + ((int)eCategoryType.Grooved).ToString() +
                        "'  ";
                    break;

                case DataSetCreator.eDataSetType.OutletsOnly:
                    sql = "select * from category where e_type = '" + ((int)eCategoryType.Weld).ToString() + "'";
                    break;

                // After logging, sql is still empty, so the query that runs is only the order
                // clause appended below.
                default:
                    log.fatal(log.eApp.vListBase, "category readDataSetCreator unknown type");
                    break;
            }
            sql += " order by sort_order;";
            return SqlUtils.read(sql);
        }

        /// <summary>
        /// Stored codes are the implicit values 0 through 11 in this order; reordering members
        /// changes the meaning of existing e_type data.
        /// </summary>
        public enum eCategoryType
        {
            Misc, Fittings, Grooved, PDB, PDG, PIB, PIG, HangerKits, Hidden, Weld, Parts, PartKits
        }

        public delegate void categoryChangedEventChangedEventDelegate(string action, string gid);

        /// <summary>
        /// Static, so every subscriber hears the changes of every instance; the actions raised are
        /// update, insert, delete and rename.
        /// </summary>
        public static event categoryChangedEventChangedEventDelegate categoryChangedEvent;

        internal Dictionary<string, string> getCategoryPipes()
        {
            // Matches letter codes in the type column, unlike getCategory, which matches numeric
            // e_type codes.
            return SqlUtils.getDict("select gid,name from category " +
                "where type in ('PDB','PDG','PIB','PIG') " +
                "order by sort_order;");
        }

        internal Dictionary<string, string> getCategoryThreadFittings()
        {
            return getCategory(eCategoryType.Fittings);
        }

        internal Dictionary<string, string> getCategoryHangersKits()
        {
            return getCategory(eCategoryType.HangerKits);
        }

        internal Dictionary<string, string> getCategoryPartsKits()
        {
            return getCategory(eCategoryType.PartKits);
        }

        internal Dictionary<string, string> getCategory(eCategoryType e)
        {
            // For example, HangerKits becomes e_type='7'.
            return SqlUtils.getDict("select gid,name from category where e_type='" +
                ((int)e).ToString() + "' " +
                "order by sort_order;");
        }

        internal Dictionary<string, string> getList()
        {
            var m = new Dictionary<string, string>();
            // All is added first, so a category whose gid equals All would make the later Add
            // throw ArgumentException.
            m.Add("All", "All");
            foreach (KeyValuePair<string, string> dItem in SqlUtils.getDict("select gid, name from category \r\n" +
                "                               where ( e_type='" + ((int)eCategoryType.Fittings).ToString() + "' \r\n" +
                $"                                    or e_type='{((int)eCategoryType.Weld).ToString()}' ) \r\n" +
                "                               order by sort_order;"))
            {
                m.Add(dItem.Key, dItem.Value);
            }
            return m;
        }
    }
}
