/*
 * Lists and edits the rows of components_fitpos, keyed by key. `readDv` adds constant DisableRow
 * and hideRow columns for the grid. `update` writes one field and then raises the static `Event`
 * with "update" and id 0.
 */
using System.Data;
using System.Windows;
using BelsaVia;
using configNameSpace;
using vList.helpers;

namespace vListData
{
    public class ComponentsFitPos
    {
        public readonly string TableName = "components_fitpos";


        public static event eventEventDelegate Event;
        public delegate void eventEventDelegate(string actionName, long id);

        public System.Data.DataView readDv()
        {
            DataTable d_parts = SqlUtils.read("select  * ,0 as DisableRow, '0' as hideRow  from " +
                                TableName + "  order by key;");

            return d_parts.DefaultView;
        }

        internal void update(DataRow dr, string fieldName, string value)
        {
            string key = (string)dr["key"];

            // The column name is double-quoted with embedded quotes doubled, e.g. a"b becomes
            // "a""b", so it is treated as an identifier.
            SqlUtils.execute(SqlUtils.updateChangeSql() +
                "Update components_fitpos set \"" + fieldName.Replace("\"", "\"\"") + "\" ='" + SqlUtils.fixText(value) + "' where key ='" + SqlUtils.fixText(key) + "';");



            Event?.Invoke("update", 0);
        }
    }
}
