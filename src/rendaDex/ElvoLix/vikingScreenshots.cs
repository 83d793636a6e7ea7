/*
 * Reads the vikingScreenshots table into dt ordered by id, and sets a screenshot's
 * selected_for_print flag by id. A failed read is logged and leaves the previous dt in place.
 */
using System;
using System.Data;
using System.Data.SQLite;
using BelsaVia;

namespace ElvoLix
{
    public class VikingScreenshots
    {
        public DataTable dt;

        public void read()
        {
            try
            {
                string cmd = $"SELECT * FROM vikingScreenshots ORDER BY id";
                dt = SqlUtils.read(cmd);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VikingReportsGui, $"VikingScreenshots.read error:" + ex.Message, true);
            }
        }

        public void set(string id, bool? isChecked)
        {
            try
            {
                // A null or false isChecked stores 0; only true stores 1.
                var value = (isChecked == true) ? "1" : "0" ;
                // The id goes through SqlUtils.fixText before it is quoted. An unknown id updates
                // no row and raises no error here.
                var cmd = $@"UPDATE vikingScreenshots SET selected_for_print={value} WHERE id='{SqlUtils.fixText(id)}';";
                SqlUtils.executeNonQuery(cmd);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VikingReportsGui, $"VikingScreenshots.set error:" + ex.Message, true);
            }
        }

    }

}
