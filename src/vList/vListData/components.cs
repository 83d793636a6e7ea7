/*
 * Keeps one current row of the components table and the DataTable it came from. It also loads and
 * filters component lists and answers lookup queries that return component gids and display names.
 * Property setters all go through writeNow, which validates names and pipe lengths, writes the
 * value into the current row, saves that column by gid and raises the static
 * componentChangedEvent, so read or setRow must choose a row first. The read overloads replace dt
 * and reposition row, while insert, duplicate, delete and the paste methods change the database
 * and then reload or raise events. Copying takes two steps: copyComponentGid names the source,
 * then paste copies the row itself and pasteParts copies its child rows into a target of the same
 * subcategory type. Some lookups are cached in instance or static fields, and cacheReset, run on a
 * market change or any project change other than close, rebuilds only the color cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using configNameSpace;
using vList.helpers;
using vListData;
using vListUtils;
using BelsaVia;
using ZenbeRel;

namespace vListData
{
    public partial class Components
    {
        /// <summary>
        /// Every component joined with its subcategory and category, with a combined search column.
        /// createList fills it and filter copies it for each search, so createList must run before
        /// filter.
        /// </summary>
        public DataTable dtAllList;
        /// <summary>
        /// Static cache of component id to name for the configured hidden diameters subcategory,
        /// shared by all instances and loaded once by getDPipeDiameters.
        /// </summary>
        public static Dictionary<long, string> dPipeDiameters;
        /// <summary>
        /// Static cache for getNoFittingGID: null means not looked up yet, and an empty string
        /// means the lookup found no match.
        /// </summary>
        private static string noFittingGid;
        /// <summary>
        /// Static cache built by getISPDropDiameters mapping size id to its imperial description;
        /// once filled it is not rebuilt in this class.
        /// </summary>
        public static Dictionary<long, string> dISPDropDiameters;

        /// <summary>
        /// The current component row that every property getter reads and writeNow writes. It may
        /// belong to dt, or to dtFilteredList after filter, and it stays unchanged when a read by
        /// gid finds no match.
        /// </summary>
        public DataRow row
        {
            get;
            set;
        }

        /// <summary>
        /// Result of filter: the rows of dtAllList that contain every search word, or an empty
        /// table when the search text has no words.
        /// </summary>
        public DataTable dtFilteredList
        {
            get;
            set;
        }

        public DataTable dtAllSchedules
        {
            get;
            set;
        }

        /// <summary>
        /// Table behind the current row. Each read overload and readAllMatchingMember replace it
        /// wholesale, so a row taken from it earlier still points into the old table after a
        /// reload.
        /// </summary>
        public DataTable dt
        {
            get;
            set;
        }

        /// <summary>
        /// This getter and the other string getters like it return null when no row is selected;
        /// the setters pass the column name to writeNow, which needs a selected row.
        /// </summary>
        public string Name
        {
            get { return (string)row?["name"]; }
            set { writeNow("name", value); }
        }

        public string Owner
        {
            get { return (string)row?["owner"]; }
            set { writeNow("owner", value); }
        }

        public string Notes
        {
            get { return (string)row?["notes"]; }
            set { writeNow("notes", value); }
        }

        public string ShortName
        {
            get { return (string)row?["short_name"]; }
            set { writeNow("short_name", value); }
        }

        public string NippleGid
        {
            get { return (string)row?["nipple_gid"]; }
            set { writeNow("nipple_gid", value); }
        }

        /// <summary>
        /// No setter: the gid is the key writeNow puts in the where clause of each save, and
        /// read(), setRow(string) and the event arguments find rows by it.
        /// </summary>
        public string GID
        {
            get
            {
                return (string)row?["gid"];
            }
        }

        /// <summary>
        /// The getter formats the stored numeric pipe_length and returns an empty string when no
        /// row is set. The setter sends text under the name pipe_length_str, which writeNow parses
        /// and saves as a number in pipe_length.
        /// </summary>
        public string PipeLengthStr
        {
            get
            {
                if (row == null)
                {
                    return "";
                }
                return convert.DoubleToFeetString((double)row?["pipe_length"], true);
            }
            set { writeNow("pipe_length_str", value); }
        }

        /// <summary>
        /// Subcategory gid of the component; writeNow passes it to validName, so the duplicate-name
        /// check covers only this subcategory.
        /// </summary>
        public string MemberGID
        {
            get { return (string)row?["subcategory_gid"]; }
            set { writeNow("subcategory_gid", value); }
        }

        /// <summary>
        /// Returns 0 when no row is selected. The setter passes a long, so writeNow's Equals check
        /// can match the long read from the row.
        /// </summary>
        public long FitttingId
        {
            get { return row == null ? 0 : (long)row["fitting_id"]; }
            set { writeNow("fitting_id", value); }
        }

        /// <summary>
        /// Stored as the enum's numeric value in component_type, so the enum numbers must stay
        /// fixed; with no row the getter gives UnKnown.
        /// </summary>
        public eComponentType ComponentType
        {
            get { return row == null ? eComponentType.UnKnown : (eComponentType)(long)row["component_type"]; }
            set { writeNow("component_type", (long)value); }
        }

        public string MillGrove
        {
            get { return (string)row?["pipe_end_prep"]; }
            set { writeNow("pipe_end_prep", value); }
        }

        /// <summary>
        /// Name of the table that most queries here target. Several query strings write components
        /// literally, so renaming this field alone does not move them all.
        /// </summary>
        public readonly string TableName = "components";

        /// <summary>
        /// Static, so subscribers hear changes from every Components instance. The first argument
        /// is update, delete, insert, duplicate or InsertInTooPipeTable, and the second is a
        /// component gid except for delete, which passes the subcategory gid.
        /// </summary>
        public static event componentChangedEventChangedEventDelegate componentChangedEvent;

        public delegate void componentChangedEventChangedEventDelegate(string actionName, string gid);

        /// <summary>
        /// Writes a value of the current row and saves it at once
        /// </summary>
        /// <param name="index"></param>
        /// <param name="newVal"></param>
        public void writeNow(string index, object newVal)
        {
            // An unchanged value ends here with no save and no event. For the name, this also lets
            // a component keep its own name without failing the duplicate check.
            if (row[index].Equals(newVal))
            {
                return;
            }
            // A new name is rejected, with a message box, when it is blank, already used in the
            // same subcategory, or longer than 8 characters in a color subcategory. A rejected
            // value leaves both the row and the database untouched.
            if (index == "name")
            {
                if (!validName(MemberGID, (string)newVal)) { return; }
                if (!colorCheck((string)newVal)) { return; }
            }
            else if (index == "pipe_length_str")
            {
                // The text must parse as a number, and any result other than eNone drops the
                // value. On success the display column gets the re-formatted text and the parsed
                // double is saved in pipe_length, so pipe_length_str itself is never saved.
                if (convert.checkString((string)newVal, out double d, true) != Messages.eNumber.eNone)
                {
                    return;
                }
                row["pipe_length_str"] = convert.DoubleToFeetString(d, true);
                newVal = d;
                index = "pipe_length";
            }
            // The in-memory row is updated before the save, and the save's result is not checked
            // here.
            row[index] = newVal;
            // Saves only this one column for the row's gid; a null gid becomes an empty string in
            // the where clause.
            Update.saveNowComponent(TableName, index, newVal, " where gid='" + SqlUtils.fixText((string)row["gid"] ?? "") + "'", true);
            // Listeners get the action update and the component gid after each change that reached
            // the save.
            componentChangedEvent?.Invoke("update", (string)row["gid"]);
        }

        /// <summary>
        /// Uses the type of table.subCategory, the subcategory held by the shared table object.
        /// Example: in a color subcategory, Burgundy (8 characters) passes and Turquoise (9) is
        /// rejected with a message.
        /// </summary>
        private bool colorCheck(string newVal)
        {
            if (table.subCategory.Type == SubCategory.eSubCategoryType.Color && newVal.Length > 8)
            {
                MsgBox.Show("In order to fit on a label, color names are limited to 8 characters.", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gid of the component to copy from. duplicate sets it here, and paste and pasteParts read
        /// it, so it must name an existing component before either runs.
        /// </summary>
        public string copyComponentGid
        {
            get; internal set;
        }

        /// <summary>
        /// Display text for each component type; several entries differ from the member name, such
        /// as DoubleRing shown as Treat as double ring and Strut as Uni-Strut.
        /// </summary>
        public Dictionary<eComponentType, string> dComponentTypes = new Dictionary<eComponentType, string>()
                                                                  {{eComponentType.UnKnown,"UnKnown"},
                                                                  {eComponentType.Fitting,"Fitting"},
                                                                  { eComponentType.Outlet,"Outlet"},
                                                                  { eComponentType.ATR, "ATR"},
                                                                  {eComponentType.DrillHole,"DrillHole"},
                                                                  {eComponentType.Cap,"Cap"},
                                                                  {eComponentType.Plug,"Plug"},
                                                                  {eComponentType.Nipple,"Nipple"},
                                                                  {eComponentType.DoubleRing,"Treat as double ring"},
                                                                  {eComponentType.Strut,"Uni-Strut"},
                                                                  {eComponentType.AngleIron,"Angle Iron"},
                                                                  {eComponentType.RodCoupling,"Rod Coupling"},
                                                                  {eComponentType.MechTee,"Mech Tee"},
                                                                  {eComponentType.LaborCharge,"Labor Charge"}
                                                                  };

        /// <summary>
        /// Values run from 0 for UnKnown to 7 for Nipple, then 9 to 13 for DoubleRing through
        /// MechTee, and 20 for LaborCharge. No member has 8, and these numbers are what
        /// component_type holds.
        /// </summary>
        public enum eComponentType
        { UnKnown, Fitting, Outlet, ATR, DrillHole, Cap, Plug, Nipple, DoubleRing = 9, Strut, AngleIron, RodCoupling, MechTee, LaborCharge = 20 };
        /// <summary>
        /// Per-instance caches: cacheReset empties AllColors, the two end-prep caches stay filled
        /// once loaded, and each getComponentsPipes call replaces dComponentsPipes.
        /// </summary>
        private Dictionary<string, string> AllColors = new Dictionary<string, string>();
        private Dictionary<string, string> dComponentsPipes = new Dictionary<string, string>();
        private Dictionary<string, string> AllEndPrepWeld = new Dictionary<string, string>();
        private Dictionary<string, string> AllEndPrepThread = new Dictionary<string, string>();

        /// <summary>
        /// Each instance subscribes to the project and configuration events, so its color cache is
        /// rebuilt when either reports a relevant change.
        /// </summary>
        public Components()
        {
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
        }

        /// <summary>
        /// Only the Market action resets; other configuration changes keep the caches.
        /// </summary>
        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            if (actionName == "Market")
            {
                cacheReset();
            }
        }

        /// <summary>
        /// Closing a project leaves the caches alone; any other project action reloads the colors.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close")
            {
                return;
            }
            cacheReset();
        }

        /// <summary>
        /// Set the Current Current Row
        /// </summary>
        /// <param name="r"></param>
        public void setRow(DataRow r)
        {
            row = r;
        }

        /// <summary>
        /// returns the current row
        /// </summary>
        /// <returns></returns>
        public DataRow getRow()
        {
            return row;
        }

        /// <summary>
        /// Looks for a row by gid, an empty gid selects the first row
        /// </summary>
        /// <param name="gid"></param>
        public void setRow(string gid)
        {
            // An empty gid selects the first row of dt, or leaves row as it was when dt has no
            // rows.
            if (gid == "")
            {
                if (dt.Rows.Count > 0)
                {
                    setRow(dt.Rows[0]);
                }
                return;
            }

            // Each row is made current in turn so GID can be compared; on a match the loop stops
            // with that row selected.
            foreach (DataRow r in dt.Rows)
            {
                setRow(r);
                if (GID == gid)
                {
                    //we found what we're looking for
                    return;
                }
            }
            read(GID);
        }
        
        /// <summary>
        /// Reads all components
        /// </summary>
        /// <returns></returns>
        public int read()
        {
            // Opens the component connection on first use, before any query runs.
            if (table.vListComponentSqlConnections == null)
            {
                table.openComponent();
            }
            // Remembers the current gid so setRow can reselect the same component in the reloaded
            // table. With no previous rows the gid stays empty, so the first row is selected.
            string gid = "";
            if (dt != null && dt.Rows.Count > 0)
            {
                gid = GID;
            }

            // Selects every column plus an empty pipe_length_str column for the PipeLengthStr
            // setter, and appends the two select-list fragments from configCommon.
            string query = "select *" +
                         ",'' as pipe_length_str " +
                         configCommon.add_image +
                         configCommon.del_image +
                         " from " + TableName + ";";

            dt = SqlUtils.read(query);
            setRow(gid);
            return dt.Rows.Count;
        }

        /// <summary>
        /// Reads the whole table into a new table, ordered by sort_order, pipe length and name. It
        /// does not touch dt or row, and it opens the connection first if needed.
        /// </summary>
        public DataTable readDataSetCreator()
        {
            if (table.vListComponentSqlConnections == null)
            {
                table.openComponent();
            }

            return SqlUtils.read($@"select components.* 
                    from components 
                    order by components.sort_order, pipe_length, components.name;");
        }

        /// <summary>
        /// Replaces dt with the rows for one gid and selects the first. When nothing matches, dt is
        /// empty but row keeps its previous value, so callers test dt.Rows.Count as renameComponent
        /// and duplicateComponent do. A null gid is searched as an empty string.
        /// </summary>
        public int read(string gid)
        {
            string q ="select *" +
                      ",'' as pipe_length_str " +
                      configCommon.add_image +
                      configCommon.del_image +
                      " from " + TableName + " where gid ='" + SqlUtils.fixText(gid ?? "") + "'";
            dt = SqlUtils.read(q);
            if (dt.Rows.Count > 0)
            {
                row = dt.Rows[0];
            }
            return dt.Rows.Count;
        }

        /// <summary>
        /// A new dictionary replaces the old one before getColors refills it, because getColors
        /// only queries while its cache is empty. Callers holding the previous dictionary keep its
        /// old contents.
        /// </summary>
        public void cacheReset()
        {
            AllColors = new Dictionary<string, string>();
            getColors();
        }

        /// <summary>
        /// Counts components with exactly this name in one subcategory; a null result counts as 0.
        /// </summary>
        private int read(string memgId, string name)
        {
            string query = $@"select count(1) from {TableName} 
                               where name = '{SqlUtils.fixText(name)}' 
                               and subcategory_gid = '{SqlUtils.fixText(memgId)}';";
            var retval = SqlUtils.executeScalar(query);
            return retval == null ? 0 : Convert.ToInt32(retval);
        }

        /// <summary>
        /// Loads only the subcategory's components, without the pipe_length_str and configCommon
        /// columns that read() adds, and selects the first one if there are any.
        /// </summary>
        public void readAllMatchingMember(string mgId)
        {
            string q = $@"select * from {TableName} where subcategory_gid = '{SqlUtils.fixText(mgId)}';";
            dt = SqlUtils.read(q);
            if (dt.Rows.Count > 0)
            {
                row = dt.Rows[0];
            }
        }

        /// <summary>
        /// Both checks show a message box and return false. The duplicate check counts existing
        /// rows through read(memgId, name), so it would also reject the component's current name;
        /// writeNow avoids that by returning early on unchanged values.
        /// </summary>
        private bool validName(string membergId, string newName)
        {
            //check for a valid name
            if (newName.Trim() == "")
            {
                MsgBox.Show(res.Str("The component name may not be blank"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }

            //Don't allow duplications
            if (read(membergId, newName) > 0)
            {
                MsgBox.Show(string.Format(res.Str("The component name already exists (in this member/category). name={0}"), newName), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes the current component and records it in deleted_gids in the same batch.
        /// </summary>
        public void delete()
        {
            res.waitCursor();
            // The gid and subcategory are captured before anything reloads dt and moves row.
            var gid = GID;
            var memberGid = MemberGID;
            // When the owner check fails, the method returns before any SQL runs.
            if (!table.VikingCorporateCheck(TableName, Owner, false)) { return; }
            var catGid = table.subCategory.CategoryGID;
            string q = "";

            // The deleted_gids record and the delete statement are joined into one string and sent
            // in a single execute call.
            q += table.components.updateDeletedGidSql(gid, TableName, Name);

            q += "delete from " + TableName + " where gid='" + SqlUtils.fixText(gid ?? "") + "';";

            int n = SqlUtils.execute(q);
            // Only a zero result from execute leads to the reload and the delete event. That event
            // carries the subcategory gid rather than the deleted gid.
            if (n == 0)
            {
                read();
                componentChangedEvent?.Invoke("delete", memberGid);
            }
            res.normalCursor();
        }

        /// <summary>
        /// Runs the statement built by SqlUtils.updateChangeSql on its own.
        /// </summary>
        internal void updateChange()
        {
            SqlUtils.executeNonQuery(SqlUtils.updateChangeSql());
        }

        /// <summary>
        /// Runs updateDeletedGidSql at once, not batched with a delete.
        /// </summary>
        internal void updateDeletedGid(string gid, string table, string description)
        {
            SqlUtils.executeNonQuery(updateDeletedGidSql(gid, table, description));
        }

        /// <summary>
        /// Builds a replace into deleted_gids statement followed by the updateChangeSql statement.
        /// The time is local and uses the sortable s format: year-month-day, then T, then
        /// hours:minutes:seconds.
        /// </summary>
        public string updateDeletedGidSql(string gid, string table, string description)
        {
            return $@"replace into deleted_gids ('gid','table_name','owner','description','date_time') values ( '{SqlUtils.fixText(gid ?? "")}','{SqlUtils.fixText(table ?? "")}','{config_vList.CurrentOwner}','{ComponentCommon.fixText(description)}','{DateTime.Now.ToString("s")}');" + SqlUtils.updateChangeSql();
        }

        /// <summary>
        /// Inserts a bare component with a new gid, the current owner and an empty notes and short
        /// name. It runs no name check; addComponent does the checks first.
        /// </summary>
        public string insert(string membergId, string name)
        {
            string gid = Guid.NewGuid().ToString();
            SqlUtils.execute(SqlUtils.updateChangeSql() + "Insert into " + TableName + "(gid,subcategory_gid,name,owner,notes,short_name) values ('"
                  + gid + "','" + SqlUtils.fixText(membergId ?? "") + "','" + SqlUtils.fixText(name) + "','"
                  + config_vList.CurrentOwner + "','','');");
            // The reload keeps the previously current row selected, not the new one. The new gid
            // is returned and sent with the insert event.
            read();
            componentChangedEvent?.Invoke("insert", gid);
            return gid;
        }

        /// <summary>
        /// Creates the new row with the given type, then copies the source component's child rows
        /// into it.
        /// </summary>
        public string duplicate(string membergId, string name, string currgId, long componentType)
        {
            string gid = Guid.NewGuid().ToString();
            SqlUtils.execute(SqlUtils.updateChangeSql() + "Insert into " + TableName + "(gid,subcategory_gid,name,component_type,owner,notes,short_name) values ('"
                  + gid + "','" + SqlUtils.fixText(membergId ?? "") + "','" + ComponentCommon.fixText(name) + "','" + componentType.ToString() + "','"
                  + config_vList.CurrentOwner + "','','');");
            // pasteParts reads the source from copyComponentGid, so it must be set before the
            // call, and it stays set afterwards.
            copyComponentGid = currgId;
            pasteParts(gid);
            read();
            componentChangedEvent?.Invoke("insert", gid);
            return gid;
        }

        /// <summary>
        /// Returns an empty string, after a message box, when the name is blank, already used in
        /// the subcategory or too long for a color; otherwise returns the new gid.
        /// </summary>
        public string addComponent(string memgId, string newName)
        {
            if (!validName(memgId, newName)) { return ""; }
            if (!colorCheck(newName)) { return ""; }

            return insert(memgId, newName);
        }

        #region User Interface Updates

        /// <summary>
        /// Loads the component by gid first because writeNow acts on the current row. Returns an
        /// empty string when the gid is missing, and the gid otherwise, including when writeNow
        /// rejects the name.
        /// </summary>
        public string renameComponent(string gid, string newName)
        {
            //get the current row
            read(gid);
            if (dt.Rows.Count == 0)
            {
                MsgBox.Show(res.Str("The category could not be found?. Subcategory=") + Name, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return "";
            }
            writeNow("name", newName);
            return GID;
        }

        /// <summary>
        /// Checks the new name before any database work, then confirms the source exists with
        /// read(currgId) before copying.
        /// </summary>
        public string duplicateComponent(string currgId, string membergId, string newName, long componentType)
        {
            if (!validName(membergId, newName)) { return ""; }
            if (!colorCheck(newName)) { return ""; }

            Cursor.Current = Cursors.WaitCursor;

            //get the current row
            read(currgId);
            if (dt.Rows.Count == 0)
            {
                MsgBox.Show(res.Str("The category could not be found?. Subcategory=") + Name, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return "";
            }

            // duplicate already reloads and raises insert, so listeners then hear a second event,
            // duplicate, for the same new gid.
            string gid = duplicate(membergId, newName, currgId, componentType);
            read();
            componentChangedEvent?.Invoke("duplicate", gid);
            Cursor.Current = Cursors.Default;
            return gid;
        }

        /// <summary>
        /// The search column joins the category, subcategory and component names with ' - '. The
        /// inner joins leave out components without a matching subcategory and category.
        /// </summary>
        public void createList()
        {
            string q = @"select components.* ,
                               category.name || ' - ' || subcategory.name || ' - ' || components.name as search
                               from category
                               inner join subcategory on subcategory.category_gid = category.gid
                               inner join components on components.subcategory_gid = subcategory.gid";
            dtAllList = SqlUtils.read(q);
            // The filtered list starts as a full copy until filter runs.
            dtFilteredList = dtAllList.Copy();
        }

        /// <summary>
        /// Keeps rows whose search text contains every space-separated word, ignoring case.
        /// Example: tee 2 keeps Fittings - Tees - 2 inch Tee but drops Fittings - Tees - 3 inch
        /// Tee.
        /// </summary>
        public void filter(string text)
        {
            char[] seps = new char[] { ' ' };
            string[] filters = text.Split(seps, StringSplitOptions.RemoveEmptyEntries);
            // No words gives an empty table, not the full list, and row is left as it was.
            if (filters.Length == 0)
            {
                dtFilteredList = new DataTable();
                return;
            }
            dtFilteredList = dtAllList.Copy();

            // Each word narrows the copy further, so all the words must match.
            foreach (string filter in filters)
            {
                string fl = filter.ToLower();
                foreach (DataRow r in dtFilteredList.Rows)
                {
                    if (!((string)r["search"]).ToLower().Contains(fl))
                    {
                        // Rows are deleted inside the loop, and AcceptChanges after each word
                        // commits the removal, so the next word tests only the rows that are left.
                        r.Delete();
                    }
                }
                dtFilteredList.AcceptChanges();
            }
            if (dtFilteredList.Rows.Count > 0)
            {
                setRow(dtFilteredList.Rows[0]);
            }
            else
            {
                // With no matches, the row of the shared table.components instance is cleared.
                table.components.row = null;
            }
        }

        #endregion User Interface Updates

        /// <summary>
        /// Refreshes the current row, records it as recently used and raises InsertInTooPipeTable
        /// with its gid. The second read reloads the row after the handlers have run.
        /// </summary>
        public void insertCurrentComponent()
        {
            read(GID);
            insertIntoLastUsed();
            componentChangedEvent?.Invoke("InsertInTooPipeTable", GID);
            read(GID);
        }

        /// <summary>Keeps the component at the top of the user's recently used components.</summary>
        private void insertIntoLastUsed()
        {
            // The list is stored under config_vList.title followed by \LastUsedComponents and
            // receives the current gid.
            LastFilesUsed.set(config_vList.title + "\\LastUsedComponents", GID);
        }

        /// <summary>
        /// Both outputs are cleared first and stay empty unless a component in the given
        /// subcategory has this fitting id; with several matches the first row wins.
        /// </summary>
        public void getComponentForFitting(long fittingId, string fittingStandardMemberGid, ref string newName, ref string componentgId)
        {
            newName = "";
            componentgId = "";

            var q = $@"select name,gid from {TableName} 
                                   where subcategory_gid = '{SqlUtils.fixText(fittingStandardMemberGid)}' 
                                   and fitting_id = {fittingId};";

            DataTable dt = SqlUtils.read(q);
            try
            {
                // An empty result makes Rows[0] throw, and the catch turns that into a logged
                // message and empty outputs.
                newName = (string)dt.Rows[0]["name"];
                componentgId = (string)dt.Rows[0]["gid"];
            }
            catch
            {
                log.fatal(log.eApp.vList, "Component fitting is not defined properly or defined as Unknown."+ Environment.NewLine +"Open parts manager, and browse to the component and fitting then change the 'Fitting Name'.");
                newName = "";
                componentgId = "";
            }
        }

        /// <summary>
        /// Maps component gid to name for every component in a color-type subcategory, cached in
        /// AllColors.
        /// </summary>
        internal Dictionary<string, string> getColors()
        {

            // Only a non-empty cache is returned directly, so a color list that comes back empty
            // is queried again on the next call.
            if (AllColors.Count != 0)
            {
                return AllColors;
            }
            try
            {
                AllColors.Clear();
                string q = $@"select components.gid,components.name from components 
                                   join subcategory on subcategory.gid=components.subcategory_gid 
                                   where subcategory.type_code='{(long)SubCategory.eSubCategoryType.Color}';";
                // If the query throws, the error is logged and the emptied dictionary is returned.
                AllColors = SqlUtils.getDict(q);
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vList, "comonents.getColors:" + e.Message);
            }
            return AllColors;
        }

        /// <summary>
        /// Maps gid to name for the components of one subcategory, in name order in the query; a
        /// null subcategory is searched as an empty string.
        /// </summary>
        internal Dictionary<string, string> getHangerKits(string subCat)
        {
            var dt = SqlUtils.read(@"select c.gid,c.name from " + TableName + @" c 
                                        join subcategory s on c.subcategory_gid=s.gid
                                        where s.gid='" + SqlUtils.fixText(subCat ?? "") + "' order by c.name;");
            return dt.AsEnumerable().ToDictionary<DataRow, string, string>(row => row.Field<string>(0),
                                        row => row.Field<string>(1));
        }

        /// <summary>
        /// Fills the dComponentsPipes field for one subcategory and returns that field. Clear
        /// empties the dictionary handed out by the previous call before it is replaced, and a
        /// failed query logs the error and returns the emptied field.
        /// </summary>
        internal Dictionary<string, string> getComponentsPipes(string subCat)
        {
            try
            {
                dComponentsPipes.Clear();
                string q = "select gid,name from components where subcategory_gid='" + SqlUtils.fixText(subCat ?? "") + "' order by name;";
                dComponentsPipes = SqlUtils.getDict(q);
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vList, "getComponentsPipes:" + e.Message);
            }
            return dComponentsPipes;
        }

        /// <summary>
        /// Returns the component name, or an empty string when the gid is not found.
        /// </summary>
        internal string getName(string gid)
        {
            var b = SqlUtils.executeScalar("select name from components where gid='" + SqlUtils.fixText(gid ?? "") + "';");
            return (b != null) ? (string)b : "";
        }

        /// <summary>
        /// Returns the subcategory short name and the component name joined by a hyphen (short name
        /// SC and name Tee give SC-Tee), or an empty string when the gid is not found.
        /// </summary>
        internal string getFittingName(string gid)
        {
            var b = SqlUtils.executeScalar(@"select s.short_name||'-'||c.name 
                                               from components c 
                                               join subcategory s on s.gid=c.subcategory_gid
                                               where c.gid='" + SqlUtils.fixText(gid ?? "") + "';");
            return (b != null) ? (string)b : "";
        }

        /// <summary>
        /// Returns the category type, a hyphen and a space, then the component name; an unknown gid
        /// gives null here, not an empty string.
        /// </summary>
        internal string getPipeName(string gid)
        {
            return (string)
                    SqlUtils.executeScalar(@"select category.type||'- '||components.name as name from components join subCategory s on subcategory_gid = s.gid 
                                               join category on category.gid=s.category_gid
                                               where components.gid='" + SqlUtils.fixText(gid ?? "") + "';");
        }

        /// <summary>
        /// The outputs start as an empty string and 0 and keep those values, with a logged message,
        /// when the gid is not found.
        /// </summary>
        internal void getPipeLength(string gid, out string pipeLengthStr, out double pipeLength)
        {
            pipeLengthStr = "";
            pipeLength = 0;
            var b = SqlUtils.executeScalar("select pipe_length from components where gid='" + SqlUtils.fixText(gid ?? "") + "';");
            if (b == null)
            {
                log.fatal(log.eApp.vList, "getPipeLength no such componenent:" + gid);
                return;
            }
            // The stored number is also returned formatted by convert.DoubleToFeetString, called
            // here with false where PipeLengthStr passes true.
            pipeLength = (double)b;
            pipeLengthStr = convert.DoubleToFeetString(pipeLength, false);
        }

        /// <summary>
        /// Maps gid to a Category Component label for every component of one category.
        /// </summary>
        internal Dictionary<string, string> getComponents(string catGid)
        {
            var dt = SqlUtils.read(@"select components.gid,category.name||' '||components.name from components join subcategory on subcategory_gid=subcategory.gid
                           join category on category_gid=category.gid
                           where category_gid='" + SqlUtils.fixText(catGid ?? "") + "';");
            return dt.AsEnumerable().ToDictionary<DataRow, string, string>(row => row.Field<string>(0),
                                        row => row.Field<string>(1));
        }

        /// <summary>
        /// Same as getComponents(catGid) but leaves out components whose subcategory has the
        /// ISPDrop type.
        /// </summary>
        internal Dictionary<string, string> getComponentsPipe(string catGid)
        {
            var dt = SqlUtils.read(@"select components.gid,category.name||' '||components.name from components join subcategory on subcategory_gid=subcategory.gid
                           join category on category_gid=category.gid
                           where category_gid='" + SqlUtils.fixText(catGid ?? "") + "' and subcategory.type_code!='" + (long)SubCategory.eSubCategoryType.ISPDrop + "';");
            return dt.AsEnumerable().ToDictionary<DataRow, string, string>(row => row.Field<string>(0),
                                        row => row.Field<string>(1));
        }

        /// <summary>
        /// Components of ISPDrop subcategories in any category, labelled with the category name.
        /// </summary>
        internal Dictionary<string, string> getComponentsISPDrop()
        {
            var dt = SqlUtils.read(@"select components.gid,category.name||' '||components.name from components join subcategory on subcategory_gid=subcategory.gid
                           join category on category_gid=category.gid
                           where subcategory.type_code='" + (long)SubCategory.eSubCategoryType.ISPDrop + "';");
            return dt.AsEnumerable().ToDictionary<DataRow, string, string>(row => row.Field<string>(0),
                                        row => row.Field<string>(1));
        }

        /// <summary>
        /// Components of ISPDropFitting subcategories, labelled with the subcategory short name;
        /// the category join keeps only components whose category exists.
        /// </summary>
        internal Dictionary<string, string> getComponentsISPDropFittings()
        {
            var dt = SqlUtils.read(@"select components.gid,subcategory.short_name||' '||components.name from components join subcategory on subcategory_gid=subcategory.gid
                           join category on category_gid=category.gid
                           where subcategory.type_code='" + (long)SubCategory.eSubCategoryType.ISPDropFitting + "';");
            return dt.AsEnumerable().ToDictionary<DataRow, string, string>(row => row.Field<string>(0),
                                        row => row.Field<string>(1));
        }

        /// <summary>
        /// The argument is matched against subcategory.gid, not a category gid, and the label uses
        /// the category name.
        /// </summary>
        internal Dictionary<string, string> getComponentsFit(string catGid)
        {
            var dt = SqlUtils.read(@"select components.gid,category.name||' '||components.name from components join subcategory on subcategory_gid=subcategory.gid
                           join category on category_gid=category.gid
                           where subcategory.gid='" + SqlUtils.fixText(catGid ?? "") + "';");
            return dt.AsEnumerable().ToDictionary<DataRow, string, string>(row => row.Field<string>(0),
                                        row => row.Field<string>(1));
        }

        /// <summary>
        /// The argument is matched against subcategory.gid, and the label uses the subcategory
        /// short name.
        /// </summary>
        internal Dictionary<string, string> getComponentsSub(string typCode)
        {
            var dt = SqlUtils.read(@"select components.gid,subcategory.short_name||' '||components.name from components join subcategory on subcategory_gid=subcategory.gid
                                    where subcategory.gid='" + SqlUtils.fixText(typCode ?? "") + "';");
            return dt.AsEnumerable().ToDictionary<DataRow, string, string>(row => row.Field<string>(0),
                                        row => row.Field<string>(1));
        }

        /// <summary>
        /// Maps gid to name for every component whose subcategory has the given type; an error is
        /// logged as a warning and gives an empty dictionary.
        /// </summary>
        internal Dictionary<string, string> getComponents(SubCategory.eSubCategoryType currentType)
        {
            var retVal = new Dictionary<string, string>();
            try
            {
                string q = $@"select components.gid,components.name from components 
                                   join subcategory on subcategory_gid=subcategory.gid 
                                   where subcategory.type_code='{(int)currentType}';";
                retVal = SqlUtils.getDict(q);
            }
            catch (Exception e)
            {
                log.warn(log.eApp.vList, "components.getComponents() error:" + e.Message);
            }
            return retVal;
        }

        /// <summary>
        /// Loaded once per process into the static field and keyed by component id; later calls
        /// return the same dictionary.
        /// </summary>
        internal Dictionary<long, string> getDPipeDiameters()
        {
            if (dPipeDiameters==null)
            {
                // The field is set to an empty dictionary before the query, so if the query
                // throws, later calls get that empty, non-null cache.
                dPipeDiameters = new Dictionary<long, string>();
                var q = $@"select id,name from {TableName} where subcategory_gid='{config_vList.HiddenDiametersSubCat}';";
                dPipeDiameters = SqlUtils.read(q)
                            .AsEnumerable()
                            .ToDictionary<DataRow, long, string>(row => row.Field<long>(0),
                                        row => row.Field<string>(1));
            }

            return dPipeDiameters;
        }

        /// <summary>
        /// Finds the gid of the component whose name matches config_vList.NoFitting using like, so
        /// wildcards in that setting apply; the first row is used and the result is cached.
        /// </summary>
        internal string getNoFittingGID()
        {
            if (noFittingGid == null)
            {
                // Marking the lookup as done before querying means a missing match is cached as an
                // empty string and not searched again.
                noFittingGid = "";
                var dt = SqlUtils.read("select gid from components where name like '" + config_vList.NoFitting+"';");
                if (dt != null && dt.Rows.Count > 0)
                {
                    noFittingGid = (string)dt.Rows[0][0];
                }
            }
            return noFittingGid;
        }

        /// <summary>
        /// Finds the components_parts row of a component whose size columns match the given
        /// diameters. An empty list logs and returns an empty string, and no match returns null.
        /// </summary>
        internal string getPart(string componentGid, List<double> d)
        {
            if (d.Count == 0)
            {
                log.fatal(log.eApp.vList, "components getPart() no dimensions for part " + componentGid);
                return "";
            }

            // Each value is multiplied by 12 and turned into a size id. The first fills d1 in the
            // opening clause and the loop adds d2, d3 and so on for the rest; for example, two
            // values a and b give d1 = size(a) and d2 = size(b).
            int n = 1;
            var w = " where component_gid='" + SqlUtils.fixText(componentGid ?? "") + "'  and (  (d1= '" + table.sizes.getSizeIdFromRevitDiameter(d[0] * 12, 0).ToString() + "' ";
            // The loop starts again at the first value, so the n > 1 test skips it: n is 1 for
            // d[0], which the opening clause already covers.
            foreach (var n2 in d)
            {
                if (n>1)
                {
                    w +=" and d"+n.ToString() + " = '" + table.sizes.getSizeIdFromRevitDiameter(n2 * 12, 0).ToString() + "' ";
                }
                n++;
            }

            // Closes both the bracket around the size tests and the outer group.
            w += "))";


            // The first matching gid is returned.
            var o = SqlUtils.executeScalar("select gid from components_parts " + w);

            return (string)o;
        }

        /// <summary>
        /// Maps each component name to itself for end-prep subcategories, cached for this instance
        /// once it is non-empty.
        /// </summary>
        internal Dictionary<string, string> getEndPrepWeld()
        {
            if (AllEndPrepWeld.Count != 0)
            {
                return AllEndPrepWeld;
            }
            var q = @"select c.name,c.name from components c join subcategory s on s.gid=c.subcategory_gid where s.type_code='" + (long)SubCategory.eSubCategoryType.EndPrep + "'";
            AllEndPrepWeld = SqlUtils.read(q).AsEnumerable()
                            .ToDictionary<DataRow, string, string>(row => row.Field<string>(0), row => row.Field<string>(1));

            return AllEndPrepWeld;
        }

        /// <summary>
        /// Collects the distinct first and second characters of the weld end-prep names, in the
        /// order first met. Example: AB and CD give A, B, C, D; AA and AC give A, C.
        /// </summary>
        internal List<string> getEndPrepWeldSingle()
        {
            var retVal = new List<string>();
            
            foreach (var key in getEndPrepWeld().Keys)
            {
                var s = key.Substring(0, 1);
                if (!retVal.Contains(s))
                {
                    retVal.Add(s);
                }
                // Only the first two characters count; a one-character name adds only its first.
                if (key.Length>1)
                {
                    s = key.Substring(1, 1);
                    if (!retVal.Contains(s))
                    {
                        retVal.Add(s);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Same as getEndPrepWeld for the EndPrepThread subcategory type, with its own cache.
        /// </summary>
        internal Dictionary<string, string> getEndPrepThread()
        {
            if (AllEndPrepThread.Count != 0)
            {
                return AllEndPrepThread;
            }
            var q = "select c.name,c.name from components c join subcategory s on s.gid=c.subcategory_gid where s.type_code='" + (long)SubCategory.eSubCategoryType.EndPrepThread + "'";
            AllEndPrepThread = SqlUtils.read(q).AsEnumerable()
                            .ToDictionary<DataRow, string, string>(row => row.Field<string>(0), row => row.Field<string>(1));

            return AllEndPrepThread;
        }

        /// <summary>
        /// Weld outlet components, labelled short name-name or just the name when the short name is
        /// empty. Names containing 'No ' are left out, the query orders by sort_order, and the
        /// result is not cached.
        /// </summary>
        internal Dictionary<string, string> getWeldOLets()
        {
            var q = "select c.gid,IIF(s.short_name='',c.name,s.short_name||'-'||c.name) as name from components c join subcategory s on s.gid=c.subcategory_gid where s.type_code='" + (long)SubCategory.eSubCategoryType.WeldOutlet + "' and c.name not like '%No %' order by c.sort_order";
            return SqlUtils.read(q).AsEnumerable()
                            .ToDictionary<DataRow, string, string>(row => row.Field<string>(0), row => row.Field<string>(1));

        }

        /// <summary>
        /// Finds the component for a fitting type in one subcategory and its outlet count; the
        /// outputs stay an empty string and 0 when nothing matches.
        /// </summary>
        internal void getComponent(BelsaVia.FabFittings.eFittings component, string fittingSubCategory, out string gid, out long outletCount)
        {
            gid = "";
            outletCount = 0;
            // Weld and thread olets are looked up as TEE, so they get the tee component of the
            // subcategory.
            if (component == BelsaVia.FabFittings.eFittings.weldOlet || component == BelsaVia.FabFittings.eFittings.threadOlet)
            {
                component = BelsaVia.FabFittings.eFittings.TEE;
            }

            var dt = SqlUtils.read("select c.gid,c.name,number_of_outlets as n from components c join subcategory s on s.gid=c.subcategory_gid where c.fitting_id='" + (int)component + "' and s.gid='" + SqlUtils.fixText(fittingSubCategory ?? "") + "';");
            if (dt.Rows.Count > 0)
            {
                gid = (string)dt.Rows[0]["gid"];
                outletCount =(long)dt.Rows[0]["n"];
            }
        }

        /// <summary>
        /// Copies the whole copyComponentGid row into the given subcategory under a new gid. The
        /// id, part numbers and every other listed column come along unchanged, but child rows are
        /// not copied here.
        /// </summary>
        public void paste(string subCategory_gid)
        {
            string subGID = Guid.NewGuid().ToString();
            SqlUtils.execute(@"insert into components ('gid','subcategory_gid','name',
                                'owner', 'notes', 'short_name', 'component_type', 'fitting_id', 'changed_gid', 'id', 'part_number', 'alt_part_number', 'encoded_part_number', 'type_code', 'pipe_length', 'image', 'nipple_gid', 'sort_order', 'takeout_a', 'takeout_b', 'number_of_outlets', 'group_code') " +
                                "select '" + subGID + "','" + SqlUtils.fixText(subCategory_gid ?? "") + "',   " +
                                "c2.name,c2.owner,c2.notes,c2.short_name,c2.component_type,c2.fitting_id,c2.changed_gid,c2.id,c2.part_number,c2.alt_part_number,c2.encoded_part_number,c2.type_code,c2.pipe_length,c2.image,c2.nipple_gid,c2.sort_order,c2.takeout_a,c2.takeout_b,c2.number_of_outlets,c2.group_code " +
                                " from components c2 where c2.gid='" + SqlUtils.fixText(copyComponentGid ?? "") + "';");
            // The insert event is raised with the new gid even when copyComponentGid matched no
            // row and nothing was inserted.
            componentChangedEvent?.Invoke("insert", subGID);
        }

        /// <summary>
        /// pasteComponentGid the one to overwrite
        /// </summary>
        /// <param name="pasteComponentGid"></param>
        public void pasteParts(string pasteComponentGid)
        {
            // Both components must exist and sit in subcategories with the same type code; each
            // failure shows a message box and stops before any copying.
            string q = "select s.type_code from components c join subcategory s on s.gid=subcategory_gid where c.gid='" + SqlUtils.fixText(pasteComponentGid ?? "") + "';";
            object o = SqlUtils.executeScalar(q);
            if (o == null)
            {
                MsgBox.Show("Invalid paste component", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            q = "select s.type_code from components c join subcategory s on s.gid=subcategory_gid where c.gid='" + SqlUtils.fixText(copyComponentGid ?? "") + "';";
            object o2 = SqlUtils.executeScalar(q);
            if (o2 == null)
            {
                MsgBox.Show("Invalid copy component", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // Type codes come back as longs, so they are compared after unboxing.
            if ((long)o!=(long)o2)
            {
                MsgBox.Show("Invalid copy and paste components types do not match", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // Hangers copy their components_hanger_kits rows. This branch does not return, so
            // hangers also reach the final else and get their components_parts rows copied too.
            if ((long)o == (long)SubCategory.eSubCategoryType.Hangers)
            {

                //hanger kits
                q = "select gid from components_hanger_kits where component_gid='" + SqlUtils.fixText(copyComponentGid) + "';";

                //read all the gid's for components_hanger_kits that belong to copyComponentGid
                DataTable dt = SqlUtils.read(q);

                q = "";

                //create a new guid for each one and copy all the records from components_hanger_kits connected to the old one
                foreach (DataRow r in dt.Rows)
                {
                    // Each copied row gets a fresh gid, the paste component as component_gid and
                    // the current owner; the other columns come from the source row.
                    var newGid = Guid.NewGuid().ToString();

                    q += SqlUtils.updateChangeSql() + @"replace into " + "components_hanger_kits " + "  ('gid', 'component_gid', 'part_component_gid', 'component_part_gid', 'd_code', 'l_code','equate', 'owner', 'qty','takeout_a','takeout_b') " +
                        " select '" + newGid + "','" + SqlUtils.fixText(pasteComponentGid) + "',  p.part_component_gid, p.component_part_gid, p.d_code, p.l_code,p.equate,'" +
                        config_vList.CurrentOwner + "', p.qty,takeout_a,takeout_b  from " + "components_hanger_kits" +
                        " p where p.gid='" + (string)r["gid"] + "';";
                }

                SqlUtils.execute(q);
            }

            // Parts kits copy their components_parts_kits rows and return, so no later branch runs
            // for them.
            if ((long)o == (long)SubCategory.eSubCategoryType.PartsKit)
            {
                q = "select gid from components_parts_kits where kit_gid='" + SqlUtils.fixText(copyComponentGid) + "';";
                DataTable dt = SqlUtils.read(q);

                // The column list is read from the table itself, so every column the table has is
                // copied.
                List<string> cn = SqlUtils.columnNames("components_parts_kits");

                cn.Remove("gid");
                cn.Remove("kit_gid");
                cn.Remove("owner");

                // colList holds the copied columns. gid, kit_gid and owner go back to the front of
                // cn in that order, so the insert column list lines up with the select values: new
                // gid, paste gid, owner, then colList.
                var colList = string.Join(",", cn);
                cn.Insert(0, "owner");
                cn.Insert(0, "kit_gid");
                cn.Insert(0, "gid");

                q = SqlUtils.updateChangeSql();
                foreach (DataRow r in dt.Rows)
                {
                    var newGid = Guid.NewGuid().ToString();

                    q += "insert into components_parts_kits (" + string.Join(",", cn) + ") " +
                        "select '" + newGid + "','" + SqlUtils.fixText(pasteComponentGid) + "','" + config_vList.CurrentOwner+"',"+
                        colList + "  from components_parts_kits where gid ='" + (string)r["gid"] + "';";
                }
                SqlUtils.execute(q);
                return;
            }

            // Thread and weld pipes copy their components_pipe rows, then the part_numbers rows
            // that point at them.
            if ((long)o == (long)SubCategory.eSubCategoryType.ThreadPipe || (long)o == (long)SubCategory.eSubCategoryType.WeldPipe)
            {
                q = "select gid from components_pipe where component_gid='" + SqlUtils.fixText(copyComponentGid) + "';";
                DataTable dt = SqlUtils.read(q);

                //build a quick read list 
                List<string> cn = SqlUtils.columnNames("components_pipe");

                cn.Remove("gid");
                cn.Remove("component_gid");
                cn.Remove("owner");

                var colList = string.Join(",", cn);
                cn.Insert(0, "owner");
                cn.Insert(0, "component_gid");
                cn.Insert(0, "gid");

                var cn1 = SqlUtils.columnNames("part_numbers");
                cn1.Remove("gid");
                cn1.Remove("component_gid");
                cn1.Remove("owner");
                cn1.Insert(0, "owner");
                cn1.Insert(0, "component_gid");
                cn1.Insert(0, "gid");

                // Maps each old components_pipe gid to its copy's gid. Example: old pipe row A
                // copied as A2 means a part number with component_part_gid A is copied with A2.
                var dkvCompPipes = new Dictionary<string, string>();

                q = SqlUtils.updateChangeSql();
                foreach (DataRow r in dt.Rows)
                {
                    //save off the old gid
                    var oldGid = (string)r["gid"];
                    //create a new gid for the pipe
                    var newGid = Guid.NewGuid().ToString();

                    //map the old to the new
                    dkvCompPipes[oldGid] = newGid;

                    q += "insert into components_pipe (" + string.Join(",", cn) + ") " +
                        "select '" + newGid + "','"  + SqlUtils.fixText(pasteComponentGid) + "','" + config_vList.CurrentOwner+"'," + colList + "  from components_pipe where gid ='" + (string)r["gid"] + "';\n";
                }
                SqlUtils.execute(q);

                // With no pipe rows there are no part numbers to copy.
                if (dkvCompPipes.Count == 0)
                {
                    return;
                }

                //read all the old part numbers for the old components pipe
                var inList = string.Join(",",dkvCompPipes.Keys.Select(k=>"'"+k+"'"));

                // Reads every part number tied to any of the old pipe rows, using the map keys as
                // a quoted in-list.
                var dt1 = SqlUtils.read($@"select * from part_numbers where component_part_gid in ({inList});");

                q = SqlUtils.updateChangeSql();
                //create new part numbers for the new pipes
                foreach (DataRow r in dt1.Rows)
                {
                    var oldComponentPartGid = (string)r["component_part_gid"];

                    if (dkvCompPipes.ContainsKey(oldComponentPartGid))
                    {
                        //create a new gid for the pipe
                        var newGid = Guid.NewGuid().ToString();

                        var newComponentPartGid = dkvCompPipes[oldComponentPartGid];
                        var newComponentGid = pasteComponentGid;

                        // The first three values fill gid, component_gid and owner, matching the
                        // first three names in cn1; the remaining columns follow in cn1 order.
                        List<string> l = new List<string>() {"'"+newGid+"'","'"+SqlUtils.fixText(newComponentGid)+"'","'"+SqlUtils.fixText(config_vList.CurrentOwner)+"'"};

                        foreach (var item in cn1.Skip(3))
                        {
                            // component_part_gid is switched to the new pipe row's gid. The other
                            // columns are copied as quoted text from ToString, so a null becomes
                            // an empty string.
                            if (item == "component_part_gid")
                            {
                                l.Add($@"'{newComponentPartGid}'");
                            }
                            else
                            {
                                l.Add($@"'{SqlUtils.fixText(r[item].ToString())}'");
                            }
                        }

                        q += "insert into part_numbers (" + string.Join(",", cn1) + ") " +
                        " values (" + string.Join(",", l) + ");\n";
                    }
                }
                if (!string.IsNullOrWhiteSpace(q))
                {
                    SqlUtils.execute(q);
                }
            }
            else
            {
                // Every other type copies its components_parts rows: the name and the d1 to d4
                // size columns, with a new gid and the current owner.
                q = "select gid from components_parts where component_gid='" + SqlUtils.fixText(copyComponentGid) + "';";
                DataTable dt = SqlUtils.read(q);

                q = "";
                foreach (DataRow r in dt.Rows)
                {
                    string newGid = Guid.NewGuid().ToString();

                    q += SqlUtils.updateChangeSql() + @" replace into " + "components_parts " + " ('gid', 'component_gid',name,d1,d2,d3,d4,owner) " +
                        " select '" + newGid + "','" + SqlUtils.fixText(pasteComponentGid) + "',  p.name,p.d1,p.d2,p.d3,p.d4,'" + 
                        config_vList.CurrentOwner + "' from " + "components_parts" +
                        " p where p.gid='" + (string)r["gid"] + "';";
                }

                SqlUtils.execute(q);
            }
        }

        /// <summary>
        /// list of components
        /// </summary>
        /// <param name="sub"></param>
        /// <returns></returns>
        internal Dictionary<string, string> getList(string sub)
        {
            // Starts with an All entry, so the result is never empty.
            var d = new Dictionary<string, string>() { { "All", "All" } };
            string where;
            // All lists every component in a Weld or Fittings category; any other value is matched
            // as a subcategory gid.
            if (sub == "All")
            {
                where = "  where (e_type='" + (long)Category.eCategoryType.Weld + "' or e_type='" + (long)Category.eCategoryType.Fittings + "') ";
            }
            else
            {
                where = " where s.gid='" + SqlUtils.fixText(sub ?? "") + "'";
            }
            var q = @"select c.gid, c.name from components c join subcategory s on s.gid=c.subcategory_gid " +
                    " join category cat on cat.gid=s.category_gid " + where;

            var v = SqlUtils.getDict(q);
            foreach (var z in v)
            {
               d.Add(z.Key, z.Value);
            }
            return d;
        }

        /// <summary>
        /// Thread olet components of one subcategory. Only the empty string switches to searching
        /// every ThreadFlanges subcategory, while null is searched as an empty gid.
        /// </summary>
        internal Dictionary<string, string> getFlanges(string threadSubCategoryGid)
        {
            var q = "select gid,name from components where subcategory_gid='" + SqlUtils.fixText(threadSubCategoryGid ?? "") + "'  and fitting_id='" + ((long)BelsaVia.FabFittings.eFittings.threadOlet) + "';";
            if (threadSubCategoryGid == "")
            {
                q = "select c.gid,c.name from components c " +
                    " join subcategory s on subcategory_gid=s.gid " +
                    " where s.type_code='" + (long)SubCategory.eSubCategoryType.ThreadFlanges + "'  and fitting_id='" + ((long)BelsaVia.FabFittings.eFittings.threadOlet) + "';";
            }

            return SqlUtils.read(q)
                            .AsEnumerable()
                            .ToDictionary<DataRow, string, string>(row => row.Field<string>(0),
                                        row => row.Field<string>(1));
        }

        /// <summary>
        /// Maps size id to imperial description for the sizes used by ISPDrop pipe rows, one row
        /// per size through group by, cached in the static field once filled.
        /// </summary>
        internal Dictionary<long, string> getISPDropDiameters()
        {
            if (dISPDropDiameters == null)
            {
                // size_id is read as a string and parsed by getLong, so a value that does not
                // parse becomes key 0.
                dISPDropDiameters = SqlUtils.read(@"select imperial_desc,size_id from components_pipe cp 
                            join components c on c.gid=cp.component_gid
                            join subcategory s on s.gid=c.subcategory_gid
                            join sizes2 si on si.id=size_id
                        where s.type_code='" + (long)SubCategory.eSubCategoryType.ISPDrop + @"'
                        group by size_id;")
                    .AsEnumerable()
                    .ToDictionary<DataRow, long, string>(row => this.getLong(row.Field<string>(1)),
                                  row => row.Field<string>(0));
            }
            return dISPDropDiameters;
        }

        /// <summary>
        /// Returns 0 when the text does not parse, since TryParse sets the output to 0 on failure.
        /// </summary>
        private long getLong(string v)
        {
            long.TryParse(v, out long d);
            return d;
        }

        /// <summary>
        /// True when the gid exists with the bushingPlug fitting id.
        /// </summary>
        internal bool isBushing(string gid)
        {
            var o = SqlUtils.executeScalar("Select gid from components where gid='" + SqlUtils.fixText(gid ?? "") + "' and fitting_id = '" + ((long)BelsaVia.FabFittings.eFittings.bushingPlug) + "';");
            return o != null;
        }

        /// <summary>
        /// True when the component's fitting id is bushingPlug, PLUG or REDUCER.
        /// </summary>
        internal bool isBushingPlugReducer(string gid)
        {
            return SqlUtils.executeScalar($@"Select gid from components where gid='{SqlUtils.fixText(gid ?? "")}' 
                                             and fitting_id in ('{(long)BelsaVia.FabFittings.eFittings.bushingPlug}' , '{(long)BelsaVia.FabFittings.eFittings.PLUG}' , '{(long)BelsaVia.FabFittings.eFittings.REDUCER}');") != null;
            
        }

        /// <summary>
        /// Same as isBushingPlugReducer without REDUCER.
        /// </summary>
        internal bool isBushingPlug(string gid)
        {
            return SqlUtils.executeScalar($@"Select gid from components where gid='{SqlUtils.fixText(gid ?? "")}' 
                                             and fitting_id in ('{(long)BelsaVia.FabFittings.eFittings.bushingPlug}' , '{(long)BelsaVia.FabFittings.eFittings.PLUG}');") != null;
        }

        /// <summary>
        /// True for TEE or REDTEE; isReducingTee checks REDTEE alone.
        /// </summary>
        internal bool isTee(string gid)
        {
            return SqlUtils.executeScalar($@"Select gid from components where gid='{SqlUtils.fixText(gid ?? "")}' 
                                             and ( fitting_id ='{(long)BelsaVia.FabFittings.eFittings.REDTEE}' or fitting_id ='{(long)BelsaVia.FabFittings.eFittings.TEE}');") != null;
        }

        internal bool isReducingTee(string gid)
        {
            return SqlUtils.executeScalar($@"Select gid from components where gid='{SqlUtils.fixText(gid ?? "")}' 
                                             and fitting_id ='{(long)BelsaVia.FabFittings.eFittings.REDTEE}';") != null;
        }

        /// <summary>
        /// Subcategories of one category that hold at least one couplingWeldBoth or couplingWeldEnd
        /// component, excluding ISPDropFitting subcategories. group by lists each subcategory once,
        /// in name order.
        /// </summary>
        internal Dictionary<string, string> getGetCouplings(string fitCat)
        {
            var q = $@"select s.gid,s.name 
                from subcategory s 
                join category cat on cat.gid=category_gid
                join components c on s.gid=subcategory_gid
                where cat.gid='{SqlUtils.fixText(fitCat ?? "")}' 
                 and (fitting_id='{(long)BelsaVia.FabFittings.eFittings.couplingWeldBoth}' or fitting_id='{(long)BelsaVia.FabFittings.eFittings.couplingWeldEnd}' )
                  and s.type_code!='{(long)SubCategory.eSubCategoryType.ISPDropFitting}' 
                group by s.gid  order by s.name";
            return SqlUtils.getDict(q);
        }

        /// <summary>
        /// Categories that hold couplings: Weld and Fittings categories count either coupling kind,
        /// and Grooved ones count only couplingWeldEnd. Each category appears once, in sort_order.
        /// </summary>
        internal Dictionary<string, string> getCategoriesCouplings()
        {
            var q = $@"select cat.gid,cat.name from category cat
                join subcategory s on cat.gid=s.category_gid
                join components c on s.gid=subcategory_gid 
                where ((( e_type='{(int)Category.eCategoryType.Weld}' or e_type='{(int)Category.eCategoryType.Fittings}')
                                    and ( fitting_id='{(long)BelsaVia.FabFittings.eFittings.couplingWeldBoth}' or fitting_id='{(long)BelsaVia.FabFittings.eFittings.couplingWeldEnd}')) or 
                      ( e_type='{(int)Category.eCategoryType.Grooved}'  and fitting_id='{(long)BelsaVia.FabFittings.eFittings.couplingWeldEnd}') )
                group by cat.gid order by cat.sort_order ";

            return SqlUtils.getDict(q);
        }

        /// <summary>
        /// Returns a coupling component gid from one subcategory, or an empty string. The group by
        /// on the subcategory leaves one row, so the database decides which of several couplings
        /// comes back.
        /// </summary>
        internal string getCouplingComponentForSubCategory(string sCatGid)
        {
            var q = $@"select c.gid from components c
                join subcategory s on s.gid=c.subcategory_gid
                where s.gid='{SqlUtils.fixText(sCatGid ?? "")}'  and (fitting_id='{(long)BelsaVia.FabFittings.eFittings.couplingWeldBoth}' or fitting_id='{(long)BelsaVia.FabFittings.eFittings.couplingWeldEnd}' )
                  and s.type_code!='{(long)SubCategory.eSubCategoryType.ISPDropFitting}' 
                group by s.gid  order by s.name limit 1";

            var retval = SqlUtils.executeScalar(q);
            return retval == null ? "" : (string)retval;
        }
    }
}
