/*
 * Loads the whole vikingRevitElements table into dt. A null result or a failed query, which is
 * logged as a warning, leaves dt as an empty table, so dt is not null after read.
 */
using System;
using System.Data;
using BelsaVia;

namespace ElvoLix
{
    public class VikingRevitElements
    {
        public DataTable dt { get; private set; }
        
        public void read()
        {
            try
            {
                var cmd = @"SELECT * FROM vikingRevitElements";
                dt = SqlUtils.read(cmd);
                if (dt == null)
                    dt = new DataTable();
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.VikingReportsGui, $"VikingRevitElements.read error: {ex.Message}");
                dt = new DataTable();
            }
        }
    }
}
