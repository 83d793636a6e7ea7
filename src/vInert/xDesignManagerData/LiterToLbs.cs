/*
 * Converts a whole-liter quantity of the current agent to pounds using the LiterZuLbs table,
 * returning the input unchanged when the configured mass system is metric. read loads the agent's
 * rows and skips the query while the agent name stays the same; getLbs then scans those rows for
 * an exact liter match. The cache key lives in static fields shared by all instances, while the
 * loaded rows and the current row belong to each instance.
 */
using System.Data;
using System.Data.SQLite;

namespace xDesignManagerData
{
    public class LiterToLbs
    {
        /// <summary>
        /// Moves during getLbs: after a scan it rests on the matched row or on the last row
        /// scanned.
        /// </summary>
        DataRow row;
        public Int64 Liter { get { return (Int64)row["Liter"]; } set { row["Liter"] = value; } }
        public string Loeschmittel { get { return (string)row["Loeschmittel"]; } set { row["Loeschmittel"] = value; } }
        public Int64 Lbs { get { return (Int64)row["Lbs"]; } set { row["Lbs"] = value; } }
        public double CubicFeet { get { return (double)row["CubicFeet"]; } set { row["CubicFeet"] = value; } }

        DataTable dtLiterZuLbs = new DataTable();

        /// <summary>
        /// Static, so constructing any instance resets the cache key for every instance.
        /// </summary>
        static string lastLoeschmittel = "";
        static Int64 lastLiter = -1;
        public LiterToLbs()
        {
            lastLoeschmittel = "";
            lastLiter = -1;
        }
        /// <summary>
        /// Example: for 30.0 with a row whose Liter is 30, returns that row's Lbs; 30.5 matches no
        /// integer Liter and yields 0, as does an agent with no rows.
        /// </summary>
        public double getLbs(double liter)
        {
            if (table.config.massSystem == (long)ConvertMetricImperialCAA.convertMetricImperialCAA.eMassSystemType.Metric)
                return liter;

            read();
            if (row == null)
                return 0;
            if (lastLiter == Liter)
                return Lbs;
            foreach (DataRow r in dtLiterZuLbs.Rows)
            {
                setRow(r);
                if ((double)liter == Liter)
                {
                    return Lbs;
                }
            }
            return 0;
        }

        public void setRow(DataRow r)
        {
            row = r;
        }

        private void read()
        {
            // If the peviously read agent is the same as the requested agent return the previously returned results
            if (table.systemConfig.agentName == lastLoeschmittel && row != null && Loeschmittel == lastLoeschmittel)
                return;
            lastLoeschmittel = table.systemConfig.agentName;
            lastLiter = -1;

            using (SQLiteCommand c = new SQLiteCommand(table.dbDesignManager))

            {
                c.CommandText = @"select * from LiterZuLbs where Loeschmittel=:Loeschmittel";
                c.Parameters.Add("Loeschmittel", DbType.String).Value = table.systemConfig.agentName;
                SQLiteDataReader sqlDr = c.ExecuteReader();

                // Cleared first, because Load would otherwise add the new agent's rows to the old
                // ones.
                dtLiterZuLbs.Clear();
                dtLiterZuLbs.Load(sqlDr);

                // row points at the first conversion row (null if the agent has none) until getLbs moves it while scanning.
                row = dtLiterZuLbs.Rows.Count > 0 ? dtLiterZuLbs.Rows[0] : null;
            }
        }

        public void write()
        {
            throw new System.InvalidOperationException("Can't write LiterZuLbs");
        }

    }
}
