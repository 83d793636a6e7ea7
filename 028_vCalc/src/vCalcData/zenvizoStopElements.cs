/*
 * Manages the list of element ids marked as stop elements in the project database. read() loads
 * all rows into dt with two constant image columns, and getStopElements() returns just the ids as
 * a set. insert, deleteElement and delete each change the table and then call read(), so dt
 * matches the database. setEnabled() does not reload, so dt shows the old enabled value until the
 * next read().
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using BelsaVia;

namespace vCalcData
{
    public class ZenvizoStopElements
    {
        public DataTable dt;
        public ZenvizoStopElements()
        {
        }
        public void read()
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                try
                {
                    // delete_image and loc_image repeat the configured delPng and showMePng values
                    // on every row; there is no filter by design area.
                    cmd.CommandText = "select *,'" + configNameSpace.configCommon.delPng + "' as delete_image, '" 
                                    + configNameSpace.configCommon.showMePng + "' as loc_image from zenvizoStopElements";

                    SQLiteDataReader reader = cmd.ExecuteReader();
                    // The existing DataTable is cleared and refilled rather than replaced, so
                    // anything holding a reference to dt sees the new rows.
                    if (dt == null)
                    {
                        dt = new DataTable();
                    }
                    else
                    {
                        dt.Clear();
                    }
                    dt.Load(reader);
                }
                catch (Exception ex)
                {
                    log.info(log.eApp.ZenvizoCalc, "zenvizoStopElements read  " + ex.Message);
                }
            }
        }
        public HashSet<long> getStopElements()
        {
            // Duplicate ids collapse in the set; on a query error the error is logged and the ids
            // read so far are returned, or an empty set if none were read.
            HashSet<long> ids = new HashSet<long>();
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                try
                {
                    cmd.CommandText = "select element_id from zenvizoStopElements";

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ids.Add(reader.GetInt64(0));
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.info(log.eApp.ZenvizoCalc, "zenvizoStopElements getStopElements  " + ex.Message);
                }
            }
            return ids;
        }

        public void delete()
        {
            SqlUtils.executeNonQuery("delete from zenvizoStopElements;");
            read();
        }
        public void deleteElement(long eid)
        {
            SqlUtils.executeNonQuery("delete from zenvizoStopElements where element_id='" + eid+ "'");
            read();
        }
        public void setEnabled(long eid, bool enabled)
        {
            // Every row with this element_id is updated.
            SqlUtils.executeNonQuery("update zenvizoStopElements set enabled=" + (enabled ? "1" : "0") + " where element_id='" + eid + "'");
        }
        public bool insert(string name, long eid)
        {
            using (var cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                try
                {

                    cmd.CommandText = "insert into zenvizoStopElements ( element_id, name) VALUES(:element_id, :name)";
                    // The element id is bound as Int64, matching the long it is held as.
                    SQLiteParameter m_idParam = cmd.Parameters.Add("element_id", DbType.Int64);
                    m_idParam.Value = eid;

                    m_idParam = cmd.Parameters.Add("name", DbType.String);
                    m_idParam.Value = name;

                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    log.info(log.eApp.ZenvizoCalc, "zenvizoStopElements insert  " + ex.Message);
                    return false;
                }
            }
            // The reload runs only after a successful insert; a failed insert returns false and
            // leaves dt unchanged.
            read();
            return true;
        }

    }
}
