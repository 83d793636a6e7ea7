/*
 * Keeps a SQLite table of mappings from Revit family and type names to parts and components, and
 * exposes one loaded row through typed properties. Import adds rows with insert, and the grid
 * binds to the view from readDv. Edits go through the property setters and are written with save,
 * which also updates table.map and reloads the table. The lookup methods mark each matched row
 * in_use after reset has cleared the flag on all rows, and removeNotIn drops rows that are absent
 * from the current trace. Changes are broadcast through the static mapChangedEvent.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace vCalcData
{
  public class Mappings
  {
    public readonly string TableName = "mappings";

    /// <summary>
    /// Handlers get an action name ("insert" or "update") and a row id; insert and save pass 0
    /// because they do not report a specific row.
    /// </summary>
    public delegate void mapChangedEventDelegate(string actionName, long id);
    public static event mapChangedEventDelegate mapChangedEvent;

    /// <summary>
    /// The row the properties read and write; it is null until setRow is called, so any property
    /// access before then fails.
    /// </summary>
    private DataRow row;
    public DataTable dt;
    public DataView dv;
    public long Id => (long)row["id"];
    /// <summary>
    /// Setters go through write, so a change lands only in the in-memory DataRow until save sends
    /// the part and component columns to the database.
    /// </summary>
    public string FamilyName { get => (string)row["family_name"]; set => write("family_name", value); }
    public string TypeName { get => (string)row["type_name"]; set => write("type_name", value); }
    public long PartId { get => (long)row["part_id"]; set => write("part_id", value); }
    public string PartName { get => (string)row["part_name"]; set => write("part_name", value); }
    public string ComponentGid { get => (string)row["component_gid"]; set => write("component_gid", value); }
    public string ComponentName { get => (string)row["component_name"]; set => write("component_name", value); }

    /// <summary>
    /// This is set to true if database was changed.  Needed for another thread to know when this has changed.
    /// </summary>
    public bool isDirty { get; internal set; }

    /// <summary>
    /// Compares with Equals before assigning, so setting FamilyName to the string it already holds
    /// leaves isDirty unchanged; a DBNull cell never equals a string, so writing to a null column
    /// always marks the row dirty.
    /// </summary>
    private void write(string index, object newVal)
    {
      if (row[index].Equals(newVal)) return;
      row[index] = newVal;
      isDirty = true;
    }

    public Mappings()
    {
    }
    public void setRow(DataRow r)
    {
      row = r;
    }

    /// <summary>
    /// Loads rows that are in use or still unmapped (empty component_gid) into a new DataTable and
    /// adds two constant columns whose values come from the config image settings.
    /// </summary>
    public void read()
    {
      using var cmd = new SQLiteCommand(table.vCalcProjectSqlConnection);
      cmd.CommandText = "select  *, :delete_image as delete_image, :loc_image as loc_image from " + TableName + " where in_use = 'Y' or component_gid=''";
      cmd.Parameters.Add("delete_image", DbType.String).Value = configNameSpace.configCommon.delPng;
      cmd.Parameters.Add("loc_image", DbType.String).Value = configNameSpace.configCommon.showMePng;

      SQLiteDataReader reader = cmd.ExecuteReader();
      dt = new DataTable();
      // dt is replaced on every read, so a dv taken earlier keeps pointing at the previous table
      // until readDv is called again.
      dt.Load(reader);
    }
    // for binding on convenient import grid
    public DataView readDv()
    {
      read();
      dv = dt.DefaultView;
      return dv;
    }
    /// <summary>
    /// Skips the insert when a row with the same family, type, part id and fitting standard key
    /// already exists, so repeated imports of one element type add a single mapping.
    /// </summary>
    public void insert(string familyName = "", string typeName = "", int partId = 1, string componentGuid = "", string componentName = "", string elementsIdsJson = "[]")
    {  //only used for the mapping table in import from revit
      try
      {
        using var cmd = new SQLiteCommand(table.vCalcProjectSqlConnection);

        cmd.CommandText = "select id from " + TableName + " where family_name= :family_name and type_name = :type_name and part_id= :part_id  and fitting_standard_member_gid= :fitting_standard_member_gid";
        cmd.Parameters.Add("family_name", DbType.String).Value = familyName ?? "unknown";
        cmd.Parameters.Add("type_name", DbType.String).Value = typeName ?? "unknown";
        cmd.Parameters.Add("part_id", DbType.Int32).Value = partId;
        // Standard fittings are keyed by the project's fitting standard and all other parts by
        // their system component name; getFittingGUIDfromRevitName builds the same key so that
        // lookups find these rows.
        cmd.Parameters.Add("fitting_standard_member_gid", DbType.String).Value =
          BelsaVia.Fittings.isStandardFitting((long)partId) ?
          table.projectInformation.FittingStandard : BelsaVia.Fittings.dSystemComponent[partId];

        // ExecuteScalar returns null only when no row matched, so any existing id ends the method.
        if (cmd.ExecuteScalar() != null)
          return;
        string s = "Insert into " + TableName + "( family_name, type_name,part_id, part_name,component_gid,component_name,fitting_standard_member_gid,in_use,element_ids) values (:family_name, :type_name,:part_id, :part_name,:component_gid,:component_name,:fitting_standard_member_gid,:in_use,:element_ids) ";
        cmd.CommandText = s;
        cmd.Parameters.Add("family_name", DbType.String).Value = familyName ?? "unknown"; ;
        cmd.Parameters.Add("type_name", DbType.String).Value = typeName ?? "unknown";
        cmd.Parameters.Add("part_id", DbType.Int32).Value = partId;
        cmd.Parameters.Add("part_name", DbType.String).Value = BelsaVia.Fittings.dSystemComponent[partId];
        cmd.Parameters.Add("component_gid", DbType.String).Value = componentGuid;
        cmd.Parameters.Add("component_name", DbType.String).Value = componentName;
        cmd.Parameters.Add("fitting_standard_member_gid", DbType.String).Value =
          BelsaVia.Fittings.isStandardFitting((long)partId) ?
          table.projectInformation.FittingStandard : BelsaVia.Fittings.dSystemComponent[partId];
        // New rows start as in use, so read shows them right after import.
        cmd.Parameters.Add("in_use", DbType.String).Value = "Y";
        cmd.Parameters.Add("element_ids", DbType.String).Value = elementsIdsJson ?? "[]";

        cmd.ExecuteNonQuery();
        mapChangedEvent?.Invoke("insert", (long)0);

      }
      catch (Exception e)
      {
        // Errors are logged with fatal and not rethrown, so callers cannot tell from the return
        // whether the row was written.
        BelsaVia.log.fatal(BelsaVia.log.eApp.project, "Table mappings, insert error:" + e.Message, true);
      }
    }
    /// <summary>
    /// Writes only the part and component columns of the current row, matched by its id; changes to
    /// family or type names are not saved here.
    /// </summary>
    public void save()
    {
      try
      {
        using var cmd = new SQLiteCommand(table.vCalcProjectSqlConnection);
        var s = "Update " + TableName + " set part_id =:part_id,part_name =:part_name,component_gid =:component_gid,component_name =:component_name";
        s += " where id =:id";
        cmd.CommandText = s;

        //params match fields for this mapping
        cmd.Parameters.Add("id", DbType.Int32).Value = this.Id;
        cmd.Parameters.Add("part_id", DbType.Int32).Value = this.PartId;
        cmd.Parameters.Add("part_name", DbType.String).Value = this.PartName;
        cmd.Parameters.Add("component_gid", DbType.String).Value = this.ComponentGid;
        cmd.Parameters.Add("component_name", DbType.String).Value = this.ComponentName;
        cmd.ExecuteNonQuery();
        // Mirrors the mapping into table.map using the values held by table.mappings, then reloads
        // dt so the grid sees the saved state.
        table.map.insertOrUpdate(
          table.mappings.FamilyName,
          table.mappings.TypeName,
          table.mappings.PartName,
          table.mappings.PartId,
          table.mappings.ComponentGid,
          table.mappings.ComponentName);

        this.read();
        mapChangedEvent?.Invoke("update", (long)0);

      }
      catch (Exception e)
      {
        BelsaVia.log.fatal(BelsaVia.log.eApp.project, "mappings.cs save()\n" + e.Message, true);

      }
    }

    internal void clearComponentMapping()
    {
      // No-op when no row is set or the part id is 1, the default part id that insert uses.
      if (this.row == null || this.PartId == 1)
        return;
      // Blanking both component fields through the setters marks the row dirty, and save then
      // persists the change.
      this.ComponentGid = "";
      this.ComponentName = "";
      this.save();
    }

    /// <summary>
    /// Removes every row in the table, not only the current one.
    /// </summary>
    public void delete()
    {
      SqlUtils.executeNonQuery("delete from " + TableName);
    }

    /// <summary>
    /// Used for modular components
    /// </summary>
    public int getPipeGUIDfromRevitName(string revitFamilyName, string revitTypeName, out string componentGid, out string componentName)
    {
      componentGid = "";componentName = "";
      if (table.vCalcProjectSqlConnection == null)
        throw new Exception("Component database is not open");
      DataTable dtData = null;

      //only return 1 record. Revit can have multiple rows with same family name that are different systems
      using var cmd = new SQLiteCommand(table.vCalcProjectSqlConnection);
      cmd.CommandText = "select id,component_gid,component_name from " + TableName + " where family_name=:family_name and type_name=:type_name ";
      cmd.Parameters.Add("family_name", DbType.String).Value = revitFamilyName ?? "unknown";
      cmd.Parameters.Add("type_name", DbType.String).Value = revitTypeName ?? "unknown";
      SQLiteDataReader reader = cmd.ExecuteReader();
      dtData = new DataTable();
      dtData.Load(reader);

      if (dtData.Rows.Count == 0)
      {
        //something went wrong
        BelsaVia.log.warn(BelsaVia.log.eApp.project, "Revit element name was not found:" + revitFamilyName + " / " + revitTypeName);
        // The out values stay empty strings in this case.
        return 1; //old ones may have line defined in component database
      }
      // Takes only the first row when several match; this query does not filter on the fitting
      // standard key.
      DataRow r = dtData.Rows[0];//only one map per family/type
      componentGid = (string)r["component_gid"];
      componentName = (string)r["component_name"];
      var id = (long)r["id"];

      if (componentGid == "" || componentGid == "unknown")
        return 1; //use custom 
      // mark as used

      this.update(id, "in_use", "Y"); //less overhead to not load datatable
      return 0;
    }
    /// <summary>
    /// Works like getPipeGUIDfromRevitName, with an added filter on the fitting standard key
    /// derived from partId. It must match the key insert stored, or the lookup returns 1.
    /// </summary>
    public int getFittingGUIDfromRevitName(string revitFamilyName, string revitTypeName, long partId, out string componentGid, out string componentName)
    {
      componentGid = ""; componentName = "";
      if (table.vCalcProjectSqlConnection == null)
        throw new Exception("Component database is not open");
      DataTable dtData = null;

      //only return 1 record. Revit can have multiple rows with same family name that are different systems
      using var cmd = new SQLiteCommand(table.vCalcProjectSqlConnection);
      cmd.CommandText = "select id,component_gid,component_name from " + TableName + " where family_name=:family_name and type_name=:type_name and fitting_standard_member_gid=:fitting_standard_member_gid";
      cmd.Parameters.Add("family_name", DbType.String).Value = revitFamilyName ?? "unknown";
      cmd.Parameters.Add("type_name", DbType.String).Value = revitTypeName ?? "unknown";
      cmd.Parameters.Add("fitting_standard_member_gid", DbType.String).Value =
        BelsaVia.Fittings.isStandardFitting(partId) ?
        table.projectInformation.FittingStandard : BelsaVia.Fittings.dSystemComponent[(int)partId];

      SQLiteDataReader reader = cmd.ExecuteReader();
      dtData = new DataTable();
      dtData.Load(reader);

      if (dtData.Rows.Count == 0)
      {
        //something went wrong
        BelsaVia.log.warn(BelsaVia.log.eApp.project, "Revit element name was not found:" + revitFamilyName + " / " + revitTypeName);
        return 1; //old ones may have line defined in component database
      }
      DataRow r = dtData.Rows[0];//only one map per family/type
      componentGid = (string)r["component_gid"];
      componentName = (string)r["component_name"];
      var id = (long)r["id"];

      if (componentGid == "" || componentGid == "unknown")
        return 1; //use custom 
      // mark as used

      this.update(id, "in_use", "Y"); //less overhead to not load datatable
      return 0;
    }

    /// <summary>
    /// Sets any single column by name on the row with the given id. The value is always bound as a
    /// string, and the event reports that id.
    /// </summary>
    public void update(long id, string fieldName, string value)
    {

      try
      {
        using var cmd = new SQLiteCommand(table.vCalcProjectSqlConnection);
        // The column name is wrapped in square brackets with any "]" doubled, so a name containing
        // "]" still reads as one quoted identifier.
        string s = "Update " + TableName + " set [" + fieldName?.Replace("]", "]]") + "]  =:fvalue where id =:id";
        cmd.CommandText = s;
        cmd.Parameters.Add("id", DbType.String).Value = id;
        cmd.Parameters.Add("fvalue", DbType.String).Value = value;
        cmd.ExecuteNonQuery();

        mapChangedEvent?.Invoke("update", id);
      }
      catch (Exception e)
      {
        BelsaVia.log.fatal(BelsaVia.log.eApp.project, "mappings.cs update()\n" + e.Message, true);
      }
    }

    /// <summary>
    /// Clears in_use on every row; the lookup methods then set it back to Y for each mapping they
    /// resolve, so afterwards only the names that were looked up count as in use.
    /// </summary>
    internal void reset()
    {
      try
      {
        using var cmd = new SQLiteCommand(table.vCalcProjectSqlConnection);
        string s = "Update " + TableName + " set in_use = 'N'";
        cmd.CommandText = s;
        cmd.ExecuteNonQuery();
      }
      catch (Exception e)
      {
        BelsaVia.log.fatal(BelsaVia.log.eApp.project, "mappings.cs reset()\n" + e.Message, true);
      }
    }

    /// <summary>
    /// Used when leaving map of components to make sure user has mapped components correctly.
    /// </summary>
    public bool validate()
    {
      try
      {
        using var cmd = new SQLiteCommand(table.vCalcProjectSqlConnection);
        // An empty result means no pipes came from Revit and fails validation.
        var s = "Select component_gid from " + TableName + " where family_name='Pipe' ";
        cmd.CommandText = s;
        var reader = cmd.ExecuteReader();
        var dtData = new DataTable();
        dtData.Load(reader);
        if (dtData.Rows.Count == 0)
        {
          BelsaVia.log.fatal(BelsaVia.log.eApp.project, ZenbeRel.res.Str("There were no pipes found in the list from Revit. Relocate your source and try again."), true);
          return false;
        }
      }
      catch (Exception e)
      {
        BelsaVia.log.fatal(BelsaVia.log.eApp.project, "no pipes are in revit extraction ex:" + e.Message, false);
        BelsaVia.log.fatal(BelsaVia.log.eApp.project, ZenbeRel.res.Str("There were no pipes found in the list from Revit. Relocate your source and try again."), true);
        return false;
      }

      try
      {
        using var cmd = new SQLiteCommand(table.vCalcProjectSqlConnection);
        var s = "Select component_gid from " + TableName + " where family_name='Pipe' and component_gid=''";
        cmd.CommandText = s;
        var reader = cmd.ExecuteReader();
        var dtData = new DataTable();
        dtData.Load(reader);

        if (dtData.Rows.Count > 0)
        {
          BelsaVia.log.fatal(BelsaVia.log.eApp.project, ZenbeRel.res.Str("You must map all pipes to a component."), true);
          return false;
        }
      }
      catch (Exception e)
      {
        BelsaVia.log.fatal(BelsaVia.log.eApp.project, "Error checking for unmapped pipes. ex:" + e.Message, false);
        BelsaVia.log.fatal(BelsaVia.log.eApp.project, ZenbeRel.res.Str("Error checking for unmapped pipes. Relocate your source and try again."), true);
        return false;
      }
      try
      {
        using var cmd = new SQLiteCommand(table.vCalcProjectSqlConnection);
        var s = "Select component_gid from " + TableName + " where family_name!='Pipe' and component_gid=''";
        cmd.CommandText = s;
        var reader = cmd.ExecuteReader();
        var dtData = new DataTable();
        dtData.Load(reader);

        if (dtData.Rows.Count > 0)
        {
          // The result is the user's choice: Yes returns true and No returns false.
          return BelsaVia.MsgBox.Show(string.Format(ZenbeRel.res.Str("You have unmapped components. Unmapped components will have no EQL. This will affect your calculations.{0}Do you want to continue?"), Environment.NewLine)
            , System.Windows.Forms.MessageBoxButtons.YesNo
            , System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes;
        }

      }
      catch (Exception e)
      {
        BelsaVia.log.fatal(BelsaVia.log.eApp.project, "Error checking for unmapped Revit components. ex:" + e.Message, false);
        BelsaVia.log.fatal(BelsaVia.log.eApp.project, ZenbeRel.res.Str("Error checking for unmapped Revit components."), true);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Deletes mappings whose combined family and type name is not in componentsInTrace, and logs a
    /// warning for each one before deleting it.
    /// </summary>
    internal void removeNotIn(System.Collections.Generic.HashSet<string> componentsInTrace)
    {
      using var cmd = new SQLiteCommand(table.vCalcProjectSqlConnection);
      // An empty set is replaced by a single "" so the IN list is never empty; in that case every
      // row with a non-empty combined name is removed.
      var names = componentsInTrace.Count > 0 ? componentsInTrace.ToList() : new System.Collections.Generic.List<string> { "" };
      // Builds placeholders such as "(:c0,:c1)" for two names, and binds each name to its own
      // parameter in the loop below.
      var l = "(" + string.Join(",", names.Select((n, i) => ":c" + i)) + ")";
      for (int i = 0; i < names.Count; i++)
        cmd.Parameters.Add("c" + i, DbType.String).Value = names[i];
      // Matching is on family name and type name joined with no separator, so "AB"+"C" and
      // "A"+"BC" count as the same entry. The doubled single quotes are turned back into one
      // before comparing, in both the select and the delete below, so the two steps pick out
      // the same rows.
      cmd.CommandText = "select 'No longer in trace: Family Name:' || family_name || ' Type:' || type_name from " + TableName + " where Replace(family_name||type_name,\"''\",\"'\") not in " + l;
      var dtMsgs = new DataTable();
      using (var reader = cmd.ExecuteReader())
        dtMsgs.Load(reader);
      var msgs = dtMsgs.AsEnumerable().Select(p => p.Field<string>(0)).ToList();
      // The delete runs only when the select found rows. It reuses the same parameters and
      // condition, so the rows removed are the rows that were logged.
      if (msgs.Count > 0)
      {
        foreach (var s in msgs)
          BelsaVia.log.warn(BelsaVia.log.eApp.project, s);
        cmd.CommandText = "Delete from " + TableName + " where Replace(family_name||type_name,\"''\",\"'\") not in " + l;
        cmd.ExecuteNonQuery();
      }
    }
  }
}
