/*
 * Turns a typed list into a DataTable by reflection. It adds one column for each property that
 * TypeDescriptor reports for T, then copies each item's property values into one row. An empty
 * list yields the columns with no rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;

namespace utilsNameSpace
{
    public static class ToDataTable
    {
        /// <summary>
        ///     Converts a List<T> to a datatable using Reflection.
        /// </summary>
        public static DataTable toDataTable<T>(IList<T> data)
        {
            // Columns come from the static type T, so extra properties on derived item types are
            // not included.
            PropertyDescriptorCollection properties =
                TypeDescriptor.GetProperties(typeof(T));
            DataTable table = new DataTable();
            for (int i = 0; i < properties.Count; i++)
            {
                PropertyDescriptor property = properties[i];
                // A Nullable property is unwrapped to its underlying type for the column, so an
                // int? property becomes an int column.
                table.Columns.Add(property.Name, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
            }
            // One buffer is reused for every item; Rows.Add copies the values into a new row, so
            // overwriting the buffer does not alter earlier rows.
            object[] values = new object[properties.Count];
            foreach (T item in data)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = properties[i].GetValue(item);
                }
                table.Rows.Add(values);
            }
            return table;
        }
    }
}
