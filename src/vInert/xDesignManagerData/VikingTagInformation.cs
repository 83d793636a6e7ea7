/*
 * Stores pairs of view id and element id in the vikingTagInformation table of table.dbProject. add
 * inserts one pair, getTags returns the distinct positive element ids recorded for a view, and
 * delete removes every pair whose element id is in a list.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace xDesignManagerData
{
    public class VikingTagInformation
    {
        /// <summary>
        /// getTags runs this before its query, so the table exists even in a project database where
        /// nothing has been added yet.
        /// </summary>
        public string createSql = "CREATE TABLE IF NOT EXISTS  vikingTagInformation('viewId' LONG,'elementId' LONG);";
        
        public VikingTagInformation()
        {
        }
        public void init()
        {
            
        }
        public void add(long vId,long eId)
        {
            using (var command = new SQLiteCommand(table.dbProject))
            {

                // The two ids are written as literals in column order, viewId then elementId;
                // errors are not caught here.
                command.CommandText = " INSERT INTO vikingTagInformation Values(" + vId.ToString() + ","+ eId.ToString()+");";

               command.ExecuteNonQuery();
            }

        }
        public List<long> getTags(long viewId)
        {
            List<long> x = new();
            try
            {
                using (var command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = createSql;
                    command.CommandText += "select DISTINCT  ElementId from vikingTagInformation where ElementId>0 and ViewId='" + viewId.ToString()+"';";
                    
                    SQLiteDataReader sqlite_datareader = command.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(sqlite_datareader);

                    x= dt.AsEnumerable().Select(p => p.Field<long>("ElementId")).ToList();
                        
                }
            }
            catch (System.Exception e)
            {
                // On failure the error is logged through fatal, and the list created at the start
                // is returned, empty.
                BelsaVia.log.fatal(BelsaVia.log.eApp.VkRevit, "VikingRevitElements getElements " + e.Message, true);
            }
            return x;
        }

        internal void delete(List<long> tags)
        {
            try
            {
                using (var command = new SQLiteCommand(table.dbProject))
                {
                    // For example, tags 4 and 9 give "in (4,9)". A failure only logs a warning.
                    command.CommandText  = "delete from vikingTagInformation where elementId in (" + string.Join(",",tags) +");";
                    command.ExecuteNonQuery(); 
                }
            }
            catch(System.Exception e)
            {
                BelsaVia.log.warn(BelsaVia.log.eApp.VkRevit, "VikingRevitElements delete " + e.Message);
            }
        }
    }
}
