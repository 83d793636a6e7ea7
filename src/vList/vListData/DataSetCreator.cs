/*
 * Builds a DataSet of category, subcategory and component tables linked by gid relations. The
 * parts variant adds a component-parts table. DataSetType is a one-shot setting: it is passed to
 * the category read and then reset to Generic. Each call replaces the static ds. A relation is
 * added only once the table it links to has rows; otherwise the DataSet is returned early with
 * fewer relations.
 */
using System.Data;

namespace vListData
{
    public static class DataSetCreator
    {
        public enum eDataSetType
        {
            Generic
            , PipesOnly
            , FittingsOnly
            , OutletsOnly
            ,Parts
        }
        public static DataSet ds { get; set; }
        public static eDataSetType DataSetType { get; set; } = eDataSetType.Generic;

        public static DataSet CreateDataSet( )
        {

            ds = new DataSet();
            // The component connection is opened here on first use if it or the category table is
            // not ready yet.
            if (table.vListUserComponentSqlConnection == null || table.category ==null) {
                table.openComponent();
            }
            table.category.read();
            table.subCategory.read();

            // Only the category read is filtered by the chosen type; subcategories and components
            // are read unfiltered.
            ds.Tables.Add(table.category.readDataSetCreator( DataSetType));
            ds.Tables.Add(table.subCategory.readDataSetCreator());
            ds.Tables.Add(table.components.readDataSetCreator());
            // The type is reset so the next call is Generic unless the caller sets DataSetType
            // again before it.
            DataSetType = eDataSetType.Generic;

            if (ds.Tables[table.subCategory.TableName].Rows.Count == 0) {
                return ds;
            }
            // false turns off constraint creation, so child rows whose parent gid is absent are
            // kept instead of causing an error.
            ds.Relations.Add("Master2Detail"
                , ds.Tables[table.category.TableName].Columns["gid"]
                , ds.Tables[table.subCategory.TableName].Columns["category_gid"]
                , false
                );

            if (ds.Tables[table.components.TableName].Rows.Count == 0) {
                return ds;
            }

            ds.Relations.Add("Detail2Component"
                , ds.Tables[table.subCategory.TableName].Columns["gid"]
                , ds.Tables[table.components.TableName].Columns["subcategory_gid"]
                , false
                );

            return ds;
        }

        public static DataSet CreateDataSetParts()
        {

            ds = new DataSet();
            // Unlike CreateDataSet, this method opens nothing. It returns null when categories are
            // not loaded, leaving ds as a new empty DataSet.
            if (table.category == null) { return null; }
            table.category.read();
            table.subCategory.read();
            ds.Tables.Add(table.category.readDataSetCreator(eDataSetType.Parts));
            ds.Tables.Add(table.subCategory.readDataSetCreator());
            ds.Tables.Add(table.components.readDataSetCreator());
            ds.Tables.Add(table.componentParts.readDataSetCreator());
            // The type is reset here too, even though Parts was passed directly above.
            DataSetType = eDataSetType.Generic;

            if (ds.Tables[table.subCategory.TableName].Rows.Count == 0) {
                return ds;
            }
            ds.Relations.Add("Master2Detail"
                , ds.Tables[table.category.TableName].Columns["gid"]
                , ds.Tables[table.subCategory.TableName].Columns["category_gid"]
                , false
                );

            if (ds.Tables[table.components.TableName].Rows.Count == 0) {
                return ds;
            }

            ds.Relations.Add("Detail2Component"
                , ds.Tables[table.subCategory.TableName].Columns["gid"]
                , ds.Tables[table.components.TableName].Columns["subcategory_gid"]
                , false
                );

            // This relation is added without checking whether the component-parts table has rows.
            ds.Relations.Add("Component2Part"
                , ds.Tables[table.components.TableName].Columns["gid"]
                , ds.Tables[table.componentParts.TableName].Columns["component_gid"]
                , false
                );
            return ds;
        }
    }
}
