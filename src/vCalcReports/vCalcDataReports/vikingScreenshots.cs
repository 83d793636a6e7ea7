/*
 * Loads the screenshot rows of the current design area into dt with an added delete_image column,
 * and deletes that area's screenshots by name.
 */
using System;
using configNameSpace;
using System.Data;
using System.Data.SQLite;
using System.Windows.Controls;
using System.Windows;
using BelsaVia;

namespace vCalcDataReports
{
    public class VikingScreenshots
    {
        public DataTable dt;

        public void read()
        {
            try
            {
                string command = "select *,'" + configCommon.delPng + "' as delete_image from vikingScreenshots where designarea_id = " + table.designAreas.Id.ToString();

                // If reading throws, the error is logged at info level and dt keeps whatever it
                // held before the call.
                dt = SqlUtils.read(command);
            }
            catch (Exception e)
            {
                log.info(log.eApp.REPORTS, "VikingScreenshots read  " + e.Message);
            }
        }

        public void deleteImage(string name)
        {
            SqlUtils.executeNonQuery("delete from vikingScreenshots where designarea_id='" + table.designAreas.Id.ToString() + "' and name='" + SqlUtils.fixText(name) + "' ;");
        }
    }
}
