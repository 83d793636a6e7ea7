/*
 * Builds a DataSet from the category, category member and component tables, linked category gid to
 * category_gid and member gid to member_gid. The relations are added without constraints, so child
 * rows lacking a parent still load. ds is replaced before the null check, so a null return leaves
 * it empty.
 */
using System.Data;

namespace vCalcData
{
  public static class DataSetCreator
  {
    public static DataSet ds { get; set; }

    public static DataSet CreateDataSet()
    {
      ds = new DataSet();
      if (table.vCalcUserComponentSqlConnection == null || table.category == null)
        return null;

      table.category.read();
      table.categoryMember.read();
      table.components.read();

      ds.Tables.Add(table.category.dt);
      ds.Tables.Add(table.categoryMember.dt);
      ds.Tables.Add(table.components.dt);

      ds.Relations.Add("Master2Detail",
      ds.Tables[table.category.TableName].Columns["gid"],
      ds.Tables[table.categoryMember.TableName].Columns["category_gid"], false);
      ds.Relations.Add("Detail2Component",
      ds.Tables[table.categoryMember.TableName].Columns["gid"],
      ds.Tables[table.components.TableName].Columns["member_gid"], false);
      return ds;
    }
  }
}
