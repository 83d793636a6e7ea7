/*
 * Keeps the list of stop elements in the vikingStopElements table, each identified by its element
 * id and holding a name and an enabled flag. read refreshes the public DataTable and adds two icon
 * columns for display. delete, deleteElement and insert each call read afterwards so that dt
 * matches the database, but setEnabled does not. getStopElements reads only the ids into a set and
 * does not depend on dt.
 */
using System.Data;
using System.Data.SQLite;
using BelsaVia;

namespace vCalcData
{
    public class VikingStopElements
    {
        public DataTable dt;
        
        public VikingStopElements()
        {
        }
        public void read()
        {
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                try
                {
                    // Both icon values are repeated as constant columns on each row.
                    command.CommandText = "select *,'" + configNameSpace.configCommon.delPng + "' as delete_image, '" + configNameSpace.configCommon.showMePng + "' as loc_image from vikingStopElements";
                    SQLiteDataReader rdr = command.ExecuteReader();
                    // Clearing the table instead of replacing it keeps the same DataTable
                    // instance, so existing references to dt stay valid across reloads.
                    if (dt == null)
                    {
                        dt = new DataTable();
                    }
                    else
                    {
                        dt.Clear();
                    }
                    dt.Load(rdr);
                }
                catch (Exception ex)
                {
                    log.info(log.eApp.vCalcRevit, "vikingStopElements read  " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns an empty set if the query fails, because errors are only logged. Disabled
        /// entries are included, since there is no filter on enabled, and duplicate ids collapse
        /// into one entry in the HashSet.
        /// </summary>
        public HashSet<long> getStopElements()
        {
            HashSet<long> elements = new HashSet<long>();
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                try
                {
                    command.CommandText = "select element_id from vikingStopElements";
                    using (SQLiteDataReader rdr = command.ExecuteReader())
                    {
                        while(rdr.Read())
                        {
                            elements.Add( rdr.GetInt64(0));
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.info(log.eApp.vCalcRevit, "vikingStopElements getStopElements  " + ex.Message);
                }
            }
            return elements;
        }
        public void delete()
        {
            SqlUtils.executeNonQuery("delete from vikingStopElements;");
            read();
        }
        public void deleteElement(long eid)
        {
            SqlUtils.executeNonQuery("delete from vikingStopElements where element_id='" + eid.ToString() + "'" );
            read();
        }
        public void setEnabled(long eid, bool enabled)
        {
            // Unlike the other writers, this does not call read, so dt keeps the old enabled value
            // until the next read.
            SqlUtils.executeNonQuery("update vikingStopElements set enabled=" + (enabled ? "1" : "0") + " where element_id='" + eid.ToString() + "'" );
        }
        public bool insert(string name, long eid)
        {
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                try
                {
                    command.CommandText = "insert into vikingStopElements ( element_id, name) VALUES(:element_id, :name)";
                    command.Parameters.Add("element_id", System.Data.DbType.Int64).Value = eid;
                    command.Parameters.Add("name", System.Data.DbType.String).Value = name;
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    log.info(log.eApp.vCalcRevit, "vikingStopElements insert  " + ex.Message);
                    return false;
                }
                // Reached only after a successful insert; a failed insert returns false without
                // refreshing dt.
                read();
                return true;
            }

        }
    }
}
