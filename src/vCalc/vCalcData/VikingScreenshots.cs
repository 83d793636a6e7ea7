/*
 * Manages the screenshot images saved for each design area in the vikingScreenshots table. read
 * loads the current design area's rows and adds a delete_image column for display. insert refuses
 * a name already used in that design area before storing the image. deleteImage removes one named
 * entry from the current area, while delete clears every entry across all areas.
 */
using System.Data;
using System.Data.SQLite;
using BelsaVia;

namespace vCalcData
{
    /// <summary>
    /// Part of schema 2.5
    /// </summary>
    public class VikingScreenshots
    {
        public DataTable dt;
        
        public VikingScreenshots()
        {
        }
        public void read()
        {
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                try
                {
                    // The delete icon value is repeated as a constant column on every row. If the
                    // query fails, dt keeps whatever it held before and the error is only logged
                    // at info level.
                    command.CommandText = "select *,'" + configNameSpace.configCommon.delPng + "' as delete_image from vikingScreenshots where designarea_id = " + table.designAreas.Id;
                    SQLiteDataReader rdr = command.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(rdr);
                }
                catch (Exception ex)
                {
                    log.info(log.eApp.vCalcRevit, "VikingScreenshots read  " + ex.Message);
                }
            }
        }

        public void delete()
        {
            // There is no design area filter, so this clears the screenshots of every design area.
            SqlUtils.executeNonQuery("delete from vikingScreenshots;");
        }
        public void deleteImage(string name)
        {
            SqlUtils.executeNonQuery("delete from vikingScreenshots where designarea_id='"+table.designAreas.Id+"' and name='"+SqlUtils.fixText(name)+"' ;");
        }
        public bool insert(string name, string image)
        {
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                try
                {
                    // Names must be unique within a design area; the check compares against the
                    // name as it is stored.
                    command.CommandText = "select name from vikingScreenshots where designarea_id='" + table.designAreas.Id + "' and name='"+ SqlUtils.fixText(name) + "' ;";
                    

                    // ExecuteScalar returns null when no row matches, so any row found means the
                    // name is already taken.
                    if (command.ExecuteScalar() != null)
                    {
                        MsgBox.Show(ZenbeRel.res.Str("Screenshot names must be unique within each design area. Please try again."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                        return false;
                    }

                    command.CommandText = "insert into vikingScreenshots ( designarea_id, name, image, selected) VALUES(:designarea_id, :name, :image, 0 )";
                    command.Parameters.Add("designarea_id", System.Data.DbType.Int64).Value = table.designAreas.Id;
                    command.Parameters.Add("name", System.Data.DbType.String).Value = name.Trim();
                    // The image string is stored exactly as given, and each new entry starts with
                    // selected set to 0.
                    command.Parameters.Add("image", System.Data.DbType.String).Value = image;
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Any database error returns false without showing the user a message; only a
                    // duplicate name gets one.
                    log.info(log.eApp.vCalcRevit, "VikingScreenshots inser  " + ex.Message);
                    return false;
                }

                return true;
            }

        }

    }
}
