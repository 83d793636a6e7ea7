/*
 * Writes a single project value to a table column only when it differs from what is stored, then
 * raises propertyChangedEvent with the table, column and new value so listeners can react.
 */
#region Namespaces

using System;
using System.Data.SQLite;
using vCalcData;

#endregion Namespaces

namespace vListData
{
  internal class Update
  {
    public delegate void propertyChangedDelegate(string tableName, string columnName, object newValue);
    public static event propertyChangedDelegate propertyChangedEvent;
    public static void saveNowComponent()
    {

    }

    public static void saveNowProject(string tableName, string column, object value, string where = "")
    {
      object result = SqlUtils.executeScalar($"select {column} from {tableName} {where}");

      // A null value with a stored non-null result goes on to the write below.
      if (value == null && result == null)
        return;

      // Equals also compares types, so an Int32 value against a stored Int64 of the same number
      // counts as a change and is written.
      if (Equals(value, result))
        return;


      // The value is formatted with the invariant culture, so 1.5 is stored as "1.5" even when the
      // Windows culture uses a decimal comma.
      SqlUtils.executeScalar($"update {tableName} set {column}='{SqlUtils.fixText(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}",value))}' {where};");
      propertyChangedEvent?.Invoke(tableName, column, value);
    }
  }
}
