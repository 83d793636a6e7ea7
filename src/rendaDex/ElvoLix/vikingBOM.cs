using ConvertMetricImperialCAA;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using BelsaVia;
using ZenbeRel;

namespace ElvoLix
{
    /// <summary>
    /// This class is a service to place the BOM in one window through dataset tablebinding
    /// </summary>
    public class VikingBOM
    {
        public DataTable dt { get; private set; }

        public DataTable read()
        {
            try
            {
                var cmd = @"SELECT partnumber, quantity FROM vikingBOM";
                dt = SqlUtils.read(cmd);
                if (dt == null)
                    dt = new DataTable();
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.VikingReportsGui, $"VikingBOM.read error: {ex.Message}");
                dt = new DataTable();
            }
            return dt;
        }
    }
}
