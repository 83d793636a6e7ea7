/*
 * Compares a value with what a table column currently holds and writes it back only when it
 * differs, then raises a static event with the table, column and new value.
 */
using System;
using System.Linq;

using System.Windows;

namespace vListData
{ 
    class Update
    {

        public delegate void propertyChangedDelegate(string tableName, string columnName,object newValue) ;
        public static event propertyChangedDelegate propertyChangedEvent;

        public static void saveNowComponent( ) {
        }

        public static void saveNowProject(string tableName, string column, object value ,string where=""   ) {

            // The same where clause picks the row that the later update writes.
            object value1 = vCalcData.SqlUtils.executeScalar("select "+column +" from "+tableName +  " "+where);

            if(value==null &&value1==null) {
                return;
            }

            if (value != null && value.Equals(value1)) {
                return ;
            }
                

            // Invariant culture keeps the written text the same in every locale, so 1.5 is stored
            // as "1.5", not "1,5".
            vCalcData.SqlUtils.executeScalar("update " + tableName + " set " + column + "='" + vCalcData.SqlUtils.fixText(string.Format( System.Globalization.CultureInfo.InvariantCulture,  "{0}",value) )+ "' " + where +";");
            if (propertyChangedEvent!=null) {
                propertyChangedEvent( tableName, column,  value) ;

            }
        }

    }
}
