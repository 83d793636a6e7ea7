/*
 * Wraps the SQLite "mappings" table, which links a family/type name pair and a part id to a
 * component gid and name. A caller loads rows with read or readDv, points the instance at one
 * DataRow with setRow, edits it through the property setters (which mark isDirty), then calls save
 * to write the row back, copy it into table.map and reload. The lookup methods resolve a
 * family/type pair to a component and flag the matched row in_use 'Y'. reset sets every row to
 * 'N', and removeNotIn deletes rows whose family+type is missing from a given set. insert, save
 * and update raise the static mapChangedEvent so listeners can refresh, and most writers log
 * exceptions with log.fatal instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using BelsaVia;
using ZenbeRel;

namespace vCalcData
{
    /// <summary>
    /// Holds at most one current row; the property getters throw if setRow has not been called, or
    /// if a column holds DBNull, because they cast the cell directly.
    /// </summary>
    public class Mappings
    {
        // Data row for the table, set to the current row
        DataRow row;

        /// <summary>
        /// Replaced by a new DataTable on every read, so views and rows taken earlier keep pointing
        /// at the old table.
        /// </summary>
        public DataTable dt;
        /// <summary>
        /// Assigned only by readDv; calling read alone leaves this view on the previous table.
        /// </summary>
        public DataView dv;

        /// <summary>
        /// Has no setter because save uses it as the key in its where clause.
        /// </summary>
        public long Id { get { return (long)row["id"]; } }

        /// <summary>
        /// The setter changes only the in-memory row; save's update statement does not write
        /// family_name or type_name back to the table.
        /// </summary>
        public string FamilyName
        {
            get { return (string)row["family_name"]; }
            set { write("family_name", value); }
        }

        public string TypeName
        {
            get { return (string)row["type_name"]; }
            set { write("type_name", value); }
        }

        public long PartId
        {
            get { return (long)row["part_id"]; }
            set { write("part_id", value); }
        }

        public string PartName
        {
            get { return (string)row["part_name"]; }
            set { write("part_name", value); }
        }

        public string ComponentGid
        {
            get { return (string)row["component_gid"]; }
            set { write("component_gid", value); }
        }

        public string ComponentName
        {
            get { return (string)row["component_name"]; }
            set { write("component_name", value); }
        }

        /// <summary>
        /// Concatenated into every SQL statement below, so it must stay a plain table name.
        /// </summary>
        public readonly string TableName = "mappings";

        /// <summary>
        /// actionName is "insert" or "update"; id is 0 from insert and save, and the row id from
        /// update.
        /// </summary>
        public delegate void mapChangedEventDelegate(string actionName, long id);

        /// <summary>
        /// Static, so one subscription receives changes made through any instance.
        /// </summary>
        public static event mapChangedEventDelegate mapChangedEvent;

        /// <summary>
        /// Set by write when a value really changes; nothing in this class sets it back to false.
        /// </summary>
        public bool isDirty { get; internal set; }

        public Mappings()
        {}

        public void setRow(DataRow r)
        {
            this.row = r;
        }

        /// <summary>
        /// Compares with Equals against the boxed cell value, so setting FamilyName "Pipe" on a row
        /// already holding "Pipe" leaves both the cell and isDirty untouched.
        /// </summary>
        private void write(string index, object newVal)
        {
            if (row[index].Equals(newVal))
            {
                return;
            }
            this.row[index] = newVal;
            isDirty = true;
        }

        public void read()
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                // Returns rows in use plus rows with an empty component_gid, so unmapped rows stay
                // listed even when in_use is 'N'. The two extra columns carry the same
                // configCommon value on every row.
                cmd.CommandText = "select  *, :delete_image as delete_image, :loc_image as loc_image from " + this.TableName + " where in_use = 'Y' or component_gid=''";
                cmd.Parameters.Add("delete_image", DbType.String).Value = configNameSpace.configCommon.delPng;
                cmd.Parameters.Add("loc_image", DbType.String).Value = configNameSpace.configCommon.showMePng;
                var reader = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(reader);
            }
        }


        public DataView readDv()
        {
            // Reloads first, so the returned view always reflects the current table contents.
            read();
            dv = this.dt.DefaultView;
            return dv;
        }

        /// <summary>
        /// Adds a row only when no row already has the same family name, type name, part id and
        /// fitting_standard_member_gid; null names are stored as "unknown", and new rows start with
        /// in_use 'Y'.
        /// </summary>
        public void insert(string familyName = "", string typeName = "", int partId = 1, string componentGuid = "", string componentName = "", string elementsIdsJson = "[]")
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "select id from " + this.TableName + " where family_name= :family_name and type_name = :type_name and part_id= :part_id  and fitting_standard_member_gid= :fitting_standard_member_gid";
                    cmd.Parameters.Add("family_name", DbType.String).Value = familyName ?? "unknown";
                    cmd.Parameters.Add("type_name", DbType.String).Value = typeName ?? "unknown";
                    cmd.Parameters.Add("part_id", DbType.Int32).Value = partId;
                    // A standard fitting uses the project's FittingStandard here, and any other
                    // part uses its dSystemComponent entry; getFittingGUIDfromRevitName looks rows
                    // up by the same rule.
                    cmd.Parameters.Add("fitting_standard_member_gid", DbType.String).Value = Fittings.isStandardFitting(partId) ? table.projectInformation.FittingStandard : Fittings.dSystemComponent[partId];

                    var val = cmd.ExecuteScalar();
                    // An existing row ends the call silently: nothing is written and no event is
                    // raised.
                    if (val != null)
                    {
                        return;
                    }

                    string insertTxt = "Insert into " + this.TableName + "( family_name, type_name,part_id, part_name,component_gid,component_name,fitting_standard_member_gid,in_use,element_ids) values (:family_name, :type_name,:part_id, :part_name,:component_gid,:component_name,:fitting_standard_member_gid,:in_use,:element_ids) ";

                    cmd.CommandText = insertTxt;
                    cmd.Parameters.Add("family_name", DbType.String).Value = familyName ?? "unknown";
                    cmd.Parameters.Add("type_name", DbType.String).Value = typeName ?? "unknown";
                    cmd.Parameters.Add("part_id", DbType.Int32).Value = partId;
                    // part_name always comes from dSystemComponent, even when the member gid used
                    // the project standard.
                    cmd.Parameters.Add("part_name", DbType.String).Value = Fittings.dSystemComponent[partId];
                    cmd.Parameters.Add("component_gid", DbType.String).Value = componentGuid;
                    cmd.Parameters.Add("component_name", DbType.String).Value = componentName;
                    cmd.Parameters.Add("fitting_standard_member_gid", DbType.String).Value = Fittings.isStandardFitting(partId) ? table.projectInformation.FittingStandard : Fittings.dSystemComponent[partId];
                    cmd.Parameters.Add("in_use", DbType.String).Value = "Y";
                    cmd.Parameters.Add("element_ids", DbType.String).Value = elementsIdsJson ?? "[]";
                    cmd.ExecuteNonQuery();

                    // raise event that map has changed
                    mapChangedEvent?.Invoke("insert", 0);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the duplicate check, ends here, so callers cannot tell
                // whether a row was added.
                log.fatal(log.eApp.vCalc, "Table mappings, insert error:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Writes only part_id, part_name, component_gid and component_name for the current row's
        /// Id. It then copies the mapping to table.map, reloads dt and raises "update" with id 0.
        /// </summary>
        public void save()
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string saveTxt = "Update " + TableName + " set part_id =:part_id,part_name =:part_name,component_gid =:component_gid,component_name =:component_name";
                    saveTxt += " where id =:id";
                    cmd.CommandText = saveTxt;
                    cmd.Parameters.Add("id", DbType.Int32).Value = Id;
                    cmd.Parameters.Add("part_id", DbType.Int32).Value = PartId;
                    cmd.Parameters.Add("part_name", DbType.String).Value = PartName;
                    cmd.Parameters.Add("component_gid", DbType.String).Value = ComponentGid;
                    cmd.Parameters.Add("component_name", DbType.String).Value = ComponentName;
                    cmd.ExecuteNonQuery();

                    // save the mapping to the map table so it can be used for other projects
                    table.map.insertOrUpdate(table.mappings.FamilyName, table.mappings.TypeName, table.mappings.PartName, table.mappings.PartId, table.mappings.ComponentGid, table.mappings.ComponentName);

                    // After this reload the field row still references the previous DataTable, so
                    // later edits go to a detached copy until setRow is called again.
                    this.read();

                    // raise event that map has changed
                    mapChangedEvent?.Invoke("update", 0);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, "mappings.cs save()\n" + ex.Message, true);
            }
        }

        /// <summary>
        /// Does nothing without a current row or when PartId is 1. Otherwise it empties the
        /// component fields and saves, even if they were already empty.
        /// </summary>
        internal void clearComponentMapping()
        {
            if (this.row == null || PartId == 1) return;
            ComponentGid = "";
            ComponentName = "";
            save();
        }

        public void delete()
        {
            // Removes every row in the table, not just the current one.
            SqlUtils.executeNonQuery("delete from " + this.TableName);
        }

        /// <summary>
        /// Returns 0 when the pair maps to a component and 1 when it is missing or unmapped.
        /// Matching ignores part id, and the first row wins if several match. A closed connection
        /// throws instead of returning.
        /// </summary>
        public int getPipeGUIDfromRevitName(string revitFamilyName, string revitTypeName, out string componentGid, out string componentName)
        {
            componentGid = "";
            componentName = "";
            if (table.vCalcProjectSqlConnection == null)
                throw new Exception("Component database is not open");
            DataTable dt = null;
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                cmd.CommandText = "select id,component_gid,component_name from " + TableName + " where family_name=:family_name and type_name=:type_name ";
                cmd.Parameters.Add("family_name", DbType.String).Value = revitFamilyName ?? "unknown";
                cmd.Parameters.Add("type_name", DbType.String).Value = revitTypeName ?? "unknown";

                var reader = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(reader);
            }
            if (dt.Rows.Count == 0)
            {
                log.warn(log.eApp.vCalc, "Revit element name was not found:" + revitFamilyName + " / " + revitTypeName);
                return 1;
            }
            DataRow r = dt.Rows[0];
            componentGid = (string)r["component_gid"];
            componentName = (string)r["component_name"];
            long id = (long)r["id"];
            // An "unknown" gid counts as unmapped; the out values still carry the row's values in
            // that case, and in_use is left unchanged.
            if (componentGid == "" || componentGid == "unknown")
                return 1;
            // Only a successful match marks the row in use, which also raises mapChangedEvent with
            // this id.
            this.update(id, "in_use", "Y");
            return 0;
        }

        // The transitions to fitting have to be done per mapping. Usually the part is mapped to a component and the fitting is mapped to another component. 
        public int getFittingGUIDfromRevitName(string revitFamilyName, string revitTypeName, long partId, out string componentGid, out string componentName)
        {
            // Differs from the pipe lookup only by also filtering on fitting_standard_member_gid,
            // so one family/type pair can resolve to a different component for each member gid.
            componentGid = "";
            componentName = "";
            if (table.vCalcProjectSqlConnection == null)
                throw new Exception("Component database is not open");
            DataTable dt = null;
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                cmd.CommandText = "select id,component_gid,component_name from " + TableName + " where family_name=:family_name and type_name=:type_name and fitting_standard_member_gid=:fitting_standard_member_gid";
                cmd.Parameters.Add("family_name", DbType.String).Value = revitFamilyName ?? "unknown";
                cmd.Parameters.Add("type_name", DbType.String).Value = revitTypeName ?? "unknown";
                cmd.Parameters.Add("fitting_standard_member_gid", DbType.String).Value = Fittings.isStandardFitting(partId) ? table.projectInformation.FittingStandard : Fittings.dSystemComponent[(int)partId];

                var reader = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(reader);
            }
            if (dt.Rows.Count == 0)
            {
                log.warn(log.eApp.vCalc, "Revit element name was not found:" + revitFamilyName + " / " + revitTypeName);
                return 1;
            }
            DataRow row = dt.Rows[0];
            componentGid = (string)row["component_gid"];
            componentName = (string)row["component_name"];
            long id = (long)row["id"];
            if (componentGid == "" || componentGid == "unknown")
                return 1;
            this.update(id, "in_use", "Y");
            return 0;
        }

        /// <summary>
        /// fieldName is placed in the SQL inside brackets rather than bound, so callers must pass
        /// an existing column name. The event fires only after the update succeeds.
        /// </summary>
        public void update(long id, string fieldName, string value)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string updateTxt = "Update " + TableName + " set [" + fieldName + "]  =:fvalue where id =:id";
                    cmd.CommandText = updateTxt;
                    cmd.Parameters.Add("id", DbType.String).Value = id;
                    cmd.Parameters.Add("fvalue", DbType.String).Value = value;
                    cmd.ExecuteNonQuery();
                }

                // raise event that map has changed
                mapChangedEvent?.Invoke("update", id);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, "mappings.cs update()\n" + ex.Message, true);
            }
        }

        /// <summary>
        /// Marks every row not in use. Because the lookup methods set 'Y' on the rows they resolve,
        /// a reset before a lookup pass leaves 'Y' only on the rows matched during that pass.
        /// </summary>
        internal void reset()
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string updateTxt = "Update " + TableName + " set in_use = 'N'";
                    cmd.CommandText = updateTxt;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, "mappings.cs reset()\n" + ex.Message, true);
            }
        }

        /// <summary>
        /// Runs three checks in order and stops at the first failure. There must be at least one
        /// Pipe row, no Pipe row may have an empty gid, and unmapped non-pipe rows trigger a Yes/No
        /// prompt whose answer is returned. Unlike the lookups, "unknown" counts as mapped here.
        /// </summary>
        public bool validate()
        {
            try
            {
                // check that the pipes can be read
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // An empty result means no pipes came from Revit and fails validation.
                    string selectTxt = "Select component_gid from " + TableName + " where family_name='Pipe' ";
                    cmd.CommandText = selectTxt;
                    var reader = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(reader);
                    if (dt.Rows.Count == 0)
                    {
                        log.fatal(log.eApp.vCalc, res.Str("There were no pipes found in the list from Revit. Relocate your source and try again."), true);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, "no pipes are in revit extraction ex:" + ex.Message, false);
                log.fatal(log.eApp.vCalc, res.Str("There were no pipes found in the list from Revit. Relocate your source and try again."), true);
                return false;
            }

            try
            {
                // check that component_gid exists for pipes
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // Matches only an empty gid, so a Pipe row holding "unknown" passes this
                    // check.
                    string selectTxt = "Select component_gid from " + TableName + " where family_name='Pipe' and component_gid=''";
                    cmd.CommandText = selectTxt;
                    var reader = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(reader);
                    if (dt.Rows.Count > 0)
                    {
                        log.fatal(log.eApp.vCalc, res.Str("You must map all pipes to a component."), true);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, "Error checking for unmapped pipes. ex:" + ex.Message, false);
                log.fatal(log.eApp.vCalc, res.Str("Error checking for unmapped pipes. Relocate your source and try again."), true);
                return false;
            }

            try
            {
                // check that component_gid exists for non-pipes
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string upTxt = "Select component_gid from ";
                    upTxt += TableName + " where family_name!='Pipe' and component_gid=''";
                    cmd.CommandText = upTxt;
                    var reader = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(reader);
                    if (dt.Rows.Count > 0)
                    {
                        // The placeholder puts the question on its own line.
                        string msg = string.Format(res.Str("You have unmapped components. Unmapped components will have no EQL. This will affect your calculations.{0}Do you want to continue?"), Environment.NewLine);
                        var dg = MsgBox.Show(msg, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk);
                        return dg == System.Windows.Forms.DialogResult.Yes;
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, "Error checking for unmapped Revit components. ex:" + ex.Message, false);
                log.fatal(log.eApp.vCalc, res.Str("Error checking for unmapped Revit components."), true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes every row whose family+type key is absent from componentsInTrace, logging each
        /// one as a warning first.
        /// </summary>
        internal void removeNotIn(HashSet<string> componentsInTrace)
        {
            // An empty set becomes a single "" entry so the IN list always has a value; then every
            // row with a non-empty family+type key is removed.
            List<string> names = componentsInTrace.Count > 0 ? componentsInTrace.ToList() : new List<string> { "" };
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    var paramNames = new List<string>();
                    for (int i = 0; i < names.Count; i++)
                    {
                        // Each name is bound as its own parameter (fam_type0, fam_type1 and so on)
                        // rather than spliced into the SQL.
                        string paramName = "fam_type" + i;
                        paramNames.Add(":" + paramName);
                        cmd.Parameters.Add(paramName, DbType.String).Value = names[i];
                    }
                    string familyAndType = "(" + string.Join(",", paramNames) + ")";
                    /* family,type components that are not in the list from Revit will be deleted.
                     * we do this for the following situation - let's say you replace a ball valve with a gate valve - the ball valve would remain in the list because you touched it and you chose a mapping to a ball valve
                     */
                    cmd.CommandText = "select 'No longer in trace: Family Name:' || family_name || ' Type:' || type_name from " + this.TableName + " where Replace(family_name||type_name,\"''\",\"'\") not in " + familyAndType;
                    DataTable logTable = new DataTable();
                    using (var reader = cmd.ExecuteReader())
                    {
                        logTable.Load(reader);
                    }
                    // This local named log hides the log class, which is why the calls below use
                    // BelsaVia.log in full.
                    var log = logTable.AsEnumerable().Select(p => p.Field<string>(0)).ToList();
                    // The delete runs only when the select found rows, and it reuses the same
                    // bound parameters and key expression as the select.
                    if (log.Count > 0)
                    {
                        foreach (string s in log)
                        {
                            BelsaVia.log.warn(BelsaVia.log.eApp.vCalc, s);
                        }
                        cmd.CommandText = "Delete from " + this.TableName + " where Replace(family_name||type_name,\"''\",\"'\") not in " + familyAndType;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vCalc, "mappings.cs removeNotIn()\n" + ex.Message, true);
            }
        }
    }
}
