/*
 * Keeps named screenshot images per design area in the project database. read() loads the current
 * design area's rows into dt with an extra constant delete_image column. insert() stores a new
 * image only when its name is not yet used in that design area. deleteImage() removes one image by
 * area and name, while delete() clears every area. All calls use the design area held in
 * table.designAreas at the time of the call.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using BelsaVia;

namespace vCalcData
{
    public class ZenvizoScreenshots
    {
        public DataTable dt;
        public ZenvizoScreenshots()
        {
        }

        public void read()
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                try
                {
                    // Every returned row carries the configured delPng value as delete_image; if
                    // the query fails, the error is logged and dt keeps its previous contents.
                    cmd.CommandText = "select *,'" + configNameSpace.configCommon.delPng + "' as delete_image from zenvizoScreenshots where designarea_id = " + table.designAreas.Id;

                    SQLiteDataReader reader = cmd.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(reader);
                }
                catch (Exception ex)
                {
                    log.info(log.eApp.ZenvizoCalc, "ZenvizoScreenshots read  " + ex.Message);
                }
            }
        }
        public void delete()
        {
            // There is no design area filter, so rows of all design areas are removed.
            SqlUtils.executeNonQuery("delete from zenvizoScreenshots;");
        }
        public void deleteImage(string name)
        {
            SqlUtils.executeNonQuery("delete from zenvizoScreenshots where designarea_id='"
                + table.designAreas.Id + "' and name='" + SqlUtils.fixText(name) + "' ;");
        }
        public bool insert(string name, string image)
        {
            using (var cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                try
                {
                    cmd.CommandText = "select name from zenvizoScreenshots where designarea_id='"
                    + table.designAreas.Id + "' and name='" + SqlUtils.fixText(name) + "' ;";

                    // ExecuteScalar yields null only when no row matches, so any non-null result
                    // means the name is already taken in this design area.
                    var ret = cmd.ExecuteScalar();
                    if (ret != null) 
                    {
                        MsgBox.Show(ZenbeRel.res.Str("Screenshot names must be unique within each design area. Please try again."),
                            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                        return false;
                    }
                    // The same command is reused; the lookup added no parameters, so only the
                    // three below are bound, and selected always starts at 0.
                    cmd.CommandText = "insert into zenvizoScreenshots ( designarea_id, name, image, selected) VALUES(:designarea_id, :name, :image, 0 )";
                    SQLiteParameter m_idParam = cmd.Parameters.Add("designarea_id", DbType.Int32);
                    m_idParam.Value = table.designAreas.Id;

                    m_idParam = cmd.Parameters.Add("name", DbType.String);
                    // The name is stored as given; the lookup above escapes it only for the SQL
                    // literal, so both refer to the same stored value.
                    m_idParam.Value = name;

                    m_idParam = cmd.Parameters.Add("image", DbType.String);
                    m_idParam.Value = image;

                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    log.info(log.eApp.ZenvizoCalc, "ZenvizoScreenshots inser  " + ex.Message);
                    return false;
                }
            }
            return true;
        }

    }
}
