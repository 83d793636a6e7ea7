/*
 * Builds one DataSet from the shared category, category member and component tables, reading each
 * one first. The relations Master2Detail and Detail2Component link them by gid. Passing false
 * creates no constraints, so rows without a parent are accepted. When the user component
 * connection or table.category is missing, it returns null, though ds has already been replaced by
 * an empty set.
 */
using System.Data;
using System.Windows;
using Microsoft.Win32;

namespace vCalcData
{
    public static class DataSetCreator
    {

        public static DataSet ds { get; set; }
        public static DataSet CreateDataSet()
        {
            ds = new DataSet();
            if ((table.vCalcUserComponentSqlConnection == null) || (table.category == null)) return null;
            table.category.read();
            table.categoryMember.read();
            table.components.read();
            ds.Tables.Add(table.category.dt);
            ds.Tables.Add(table.categoryMember.dt);

            ds.Tables.Add(table.components.dt);
            ds.Relations.Add("Master2Detail"
                        , ds.Tables[table.category.TableName].Columns["gid"]
                        , ds.Tables[table.categoryMember.TableName].Columns["category_gid"]
                        , false);
            ds.Relations.Add("Detail2Component"
                    , ds.Tables[table.categoryMember.TableName].Columns["gid"]
                    , ds.Tables[table.components.TableName].Columns["member_gid"]
                    , false);
            return ds;
        }
    }
}
