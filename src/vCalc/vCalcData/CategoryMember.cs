/*
 * Maps rows of category_members through one current DataRow; each row links a category to
 * components. Setting CategoryGID, Name, Owner or Notes persists at once: write changes the row
 * and calls update. update writes the same row to every component connection and can copy the
 * parent category into the user database. Reads use only the first component connection, and each
 * public read replaces dt. Deletes cascade to components through table.components, and the static
 * event and dFittingMember map are shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;
using configNameSpace;
using BelsaVia;
using ZenbeRel;

namespace vCalcData
{
  public class CategoryMember
  {
    public readonly string TableName = "category_members";
    private DataRow row;
    public DataTable dt;

    public CategoryMember()
    {
    }

    public string GID
    {
      get => (string)row[@"gid"];
    }

    public string CategoryGID
    {
      get => (string)row[@"category_gid"];
      set => write(@"category_gid", value);
    }

    public string Name
    {
      get => (string)row[@"name"];
      set => write(@"name", value);
    }

    public string Owner
    {
      get => (string)row[@"owner"];
      set => write(@"owner", value);
    }

    public string Notes
    {
      get => (string)row[@"notes"];
      set => write(@"notes", value);
    }

    /// <summary>
    /// ShortName, CFactor and Roughness are not backed by the row and are never written by
    /// insertUpdate.
    /// </summary>
    public string ShortName { get; set; }

    public string CFactor { get; set; }
    public string Roughness { get; set; }

    public bool isDirty { get; internal set; }

    /// <summary>
    /// Unchanged values return early. A name already used in the same category shows a message and
    /// is dropped, leaving the row untouched. Otherwise the value is saved at once through update,
    /// and isDirty stays true afterward even though the row is already written.
    /// </summary>
    private void write(string index, object newVal)
    {
      if (row[index].Equals(newVal))
        return;

      if (index == @"name")
      {
        if (!validName(CategoryGID, (string)newVal))
          return;
      }
      row[index] = newVal;
      isDirty = true;
      update();
    }

    public void setRow(DataRow r)
    {
      row = r;
    }

    public int read()
    {
      // Thrown outside the try, so a missing connection list reaches the caller instead of
      // returning 0.
      if (table.vCalcComponentSqlConnections == null)
        throw new Exception("categoryMember.cs read() connections not set");

      try
      {
        using (var command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
        {
          command.CommandText = @"select * from " + TableName + " order by name";
          var reader = command.ExecuteReader();
          dt = new DataTable();
          dt.Load(reader);
        }
        // With no rows, row keeps the member that was current before.
        if (dt.Rows.Count > 0)
          row = dt.Rows[0];

        // The fitting map is built here only while it is empty; later changes rebuild it in
        // insertUpdate and delete.
        if (dFittingMember.Count == 0)
          buildFittingMembersList();

        return dt.Rows.Count;
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.Data, "categorymember.cs  read() " + ex.Message);
        return 0;
      }
    }

    public void read(string gid)
    {
      try
      {
        using (var command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
        {
          command.CommandText = @"select * from " + TableName + " where gid =:gid";
          command.Parameters.Add("gid", DbType.String).Value = gid;
          var reader = command.ExecuteReader();
          dt = new DataTable();
          dt.Load(reader);
        }

        if (dt.Rows.Count > 0)
          row = dt.Rows[0];
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.Data, "categoryMember.cs read() " + ex.Message);
      }
    }

    /// <summary>
    /// Counts members with this name in the category, using a local table so dt and row stay as
    /// they are; an error counts as 0, which validName accepts.
    /// </summary>
    private int read(string catgId, string name)
    {
      try
      {
        using (var command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
        {
          command.CommandText = @"select * from " + TableName + " where name =:name and category_gid=:category_gid";
          command.Parameters.Add("name", DbType.String).Value = name;
          command.Parameters.Add("category_gid", DbType.String).Value = catgId;
          var reader = command.ExecuteReader();
          var dt = new DataTable();
          dt.Load(reader);
          return dt.Rows.Count;
        }
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.Data, @"categoryMember.cs read " + ex.Message);
        return 0;
      }
    }

    public void readAllMatchingCategories(string catgId)
    {
      try
      {
        using (var command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
        {
          command.CommandText = @"select * from " + TableName + " where category_gid=:category_gid";
          command.Parameters.Add("category_gid", DbType.String).Value = catgId;
          var reader = command.ExecuteReader();
          dt = new DataTable();
          dt.Load(reader);
        }
        if (dt.Rows.Count > 0)
          row = dt.Rows[0];
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.Data, @"categoryMember.cs readAllMatchingCategories() " + ex.Message);
      }
    }

    /// <summary>
    /// Maps gid to name for each member of the category configHA.fittingCategoryGID.
    /// </summary>
    public static Dictionary<string, string> dFittingMember = new Dictionary<string, string>(); // component_member_gid, name

    private void buildFittingMembersList()
    {
      // A new dictionary replaces the old one before loading, so code holding the previous
      // instance keeps the old map; exceptions here propagate.
      dFittingMember = new Dictionary<string, string>();

      DataTable dt;
      using (var command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
      {
        command.CommandText = @"select * from " + TableName + " where category_gid=:category_gid";
        command.Parameters.Add("category_gid", DbType.String).Value = configHA.fittingCategoryGID;
        var reader = command.ExecuteReader();
        dt = new DataTable();
        dt.Load(reader);
      }
      foreach (DataRow dr in dt.Rows)
      {
        var temp_gid = (string)dr[@"gid"];
        var temp_name = (string)dr[@"name"];

        dFittingMember[temp_gid] = temp_name;
      }
    }

    private bool validName(string catGId, string newName)
    {
      if (read(catGId, newName) > 0)
      {
        MsgBox.Show(res.Str("The category already exists. Category=") + newName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
      }
      return true;
    }

    public void save()
    {
      if (!isDirty)
        return;

      // isDirty is cleared before writing, so a failed write is not retried by a later save.
      isDirty = false;
      insertUpdate(Name, CategoryGID);
    }

    public string update()
    {
      return insertUpdate(Name, CategoryGID);
    }

    public void insert()
    {
      insertUpdate(Name, CategoryGID, false);
    }

    public delegate void categoryMemberChangedEventChangedEventDelegate(string Name, string gid);

    public static event categoryMemberChangedEventChangedEventDelegate categoryMemberChangedEvent;

    /// <summary>
    /// Writes the same row to every component connection. On update the row's Owner is both checked
    /// and stored; on insert the current owner is stored and a fresh Guid becomes the gid.
    /// </summary>
    private string insertUpdate(string name, string categorygId, bool bUpdate = true)
    {
      // On update the ownership check uses the row's Owner; on insert it uses
      // configHA.CurrentOwner. A failed check returns an empty string without writing anywhere.
      var owner = bUpdate ? Owner : configHA.CurrentOwner;
      if (!table.VikingCorporateCheck(TableName, owner, false))
        return "";

      string gid = bUpdate ? GID : Guid.NewGuid().ToString();

      // Writes are not rolled back: if a later connection fails, earlier connections keep the
      // change and "" is returned.
      foreach (var sql in table.vCalcComponentSqlConnections)
      {
        try
        {
          using (var command = new SQLiteCommand(sql))
          {
            string s = @"";
            if (bUpdate)
            {
              s = @"Update " + TableName + " set name =:name,category_gid =:category_gid,owner =:owner,notes =:notes where gid =:gid;";
              command.Parameters.Add("gid", DbType.String).Value = categorygId;
            }
            else
              s = @"Insert into " + TableName + @"(gid,name,category_gid,owner,notes) values (:gid,:name,:category_gid,:owner,:notes); ";

            //write history record
            s += SqlUtils.updateChangeSql(TableName, gid);

            command.CommandText = s;
            command.Parameters.Add("gid", DbType.String).Value = gid;
            command.Parameters.Add("name", DbType.String).Value = name;
            command.Parameters.Add("category_gid", DbType.String).Value = categorygId;
            command.Parameters.Add("owner", DbType.String).Value = owner;
            // Inserts start with empty notes; updates keep the row's Notes.
            command.Parameters.Add("notes", DbType.String).Value = (bUpdate ? Notes : "");
            command.ExecuteNonQuery();

            // Add the parent to the User (if we changed the project table and User doesn't have the parent then add them
            try
            {
              // Only on the user connection: the member's category_gid is read back, and that
              // category row is copied from the project database file attached as c. replace into
              // overwrites any row with the same gid. Failures here are logged as warnings and the
              // loop continues.
              if (sql == table.vCalcUserComponentSqlConnection)
              {
                s = @"select category_gid from category_members where gid=:member_gid;";
                command.Parameters.Add("member_gid", DbType.String).Value = gid;
                command.CommandText = s;
                var parentGID = (string)command.ExecuteScalar();
                if (!string.IsNullOrEmpty(parentGID))
                {
                  log.warn(log.eApp.Data, "categorymember insert adding category that does not exist");

                  // Right now we must have a parent category, so make sure the User has a category then attach the components
                  s = @"ATTACH  :attach_file as c;";
                  s += @"replace into category select * from c.category  as cc  where cc.gid=:parent_gid;";
                  s += @"DETACH  c;";
                  command.Parameters.Add("attach_file", DbType.String).Value = table.vCalcProjectSqlConnection.FileName;
                  command.Parameters.Add("parent_gid", DbType.String).Value = parentGID;
                  command.CommandText = s;
                  command.ExecuteNonQuery();
                }
              }
            }
            catch (Exception ex)
            {
              log.warn(log.eApp.Data, "categorymember insert adding category that does not exist failed:" + ex.Message);
            }
          }
        }
        catch (Exception ex)
        {
          // With exactly two connections, a failure on the user connection is ignored and the loop
          // continues; any other failure stops the loop.
          if (table.vCalcComponentSqlConnections.Count == 2 && sql == table.vCalcUserComponentSqlConnection)
          // ignore if we are trying to write to a Revit document and the USER table isn't connected
          {
          }
          else
          {
            log.fatal(log.eApp.Data, @"Table " + TableName + " insertUpdate error:" + ex.Message);
            return "";
          }
        }
      }
      // dt, row and the fitting map are refreshed only when the event has subscribers; read
      // reloads every member sorted by name.
      if (categoryMemberChangedEvent != null)
      {
        if (bUpdate)
        {
          buildFittingMembersList();
          read();
          // After reloading, row is pointed back at the updated member; after an insert it stays
          // at the first member by name.
          foreach (DataRow r in dt.Rows)
            if ((string)r[@"gid"] == gid)
              row = r;
          categoryMemberChangedEvent(@"update", gid);
        }
        else
        {
          buildFittingMembersList();
          read();
          categoryMemberChangedEvent(@"insert", gid);
        }
      }
      return gid;
    }

    public void delete(string gid)
    {
      // Ownership is checked against the current row's Owner, not the owner of the gid being
      // deleted.
      if (!table.VikingCorporateCheck(TableName, Owner, false)) return;

      // The category gid comes from the shared table.categoryMember instance and is sent with the
      // event.
      var catGId = table.categoryMember.CategoryGID;
      //delete subtree
      table.components.deleteChildrenOfMember(gid);

      var count = SqlUtils.execute($"delete from '{TableName}' where gid='{sqlText(gid)}';");
      // When no row was removed, a deletion record is written using the current row's Owner and
      // Name.
      if (count == 0)
        SqlUtils.updateDeletedGid(gid, TableName, Owner, Name);

      if (categoryMemberChangedEvent != null)
      {
        buildFittingMembersList();
        categoryMemberChangedEvent(@"delete", catGId);
      }
    }

    internal void deleteChildrenOfCategory(string catgId)
    {
      //delete subtree
      readAllMatchingCategories(catgId);
      if (dt.Rows.Count == 0)
        return; // nothing to do

      foreach (DataRow dr in dt.Rows)
      {
        var id = (string)dr[@"gid"];
        table.components.deleteChildrenOfMember(id);
      }

      var count = SqlUtils.execute($"delete from '{TableName}' where category_gid='{sqlText(catgId)}';");
      // If the bulk delete removed nothing, a deletion record is written for each member read
      // above, using its own owner and name.
      if (count == 0)
      {
        foreach (DataRow dr in dt.Rows)
          SqlUtils.updateDeletedGid((string)dr[@"gid"], TableName, (string)dr[@"owner"], (string)dr[@"name"]);
      }
    }

    private static string sqlText(string value)
    {
      return (value ?? "").Replace("'", "''");
    }

    /// <summary>
    /// Returns the new gid, or "" when the name is taken in that category, the ownership check
    /// fails or a write fails.
    /// </summary>
    public string addCategoryMember(string categoryGId, string newName)
    {
      if (!validName(categoryGId, newName))
        return "";

      return insertUpdate(newName, categoryGId, false);
    }

    /// <summary>
    /// The duplicate check uses the member's own category gid. The rename is stored with
    /// owner "U".
    /// </summary>
    public string RenameCategoryMember(string gid, string newName)
    {
      // If read throws, the error is logged and dt keeps its previous contents, so the count check
      // below looks at the old table.
      read(gid);
      if (dt.Rows.Count == 0)
      {
        MsgBox.Show(res.Str("The Subcategory could not be found?. Subcategory=") + gid, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return "";
      }
      if (!validName(CategoryGID, newName))
        return "";

      // Each assignment saves at once through write and update, so Name and Owner are each written
      // before the final update returns the gid; setting Name also repeats the duplicate check.
      Name = newName;
      Owner = @"U";
      return update();
    }
  }
}
