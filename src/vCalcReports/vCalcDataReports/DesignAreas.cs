using System.Data;

namespace vCalcDataReports
{
    public class DesignAreas
    {
        DataRow row = null;
        public DataTable dt;
        public DataTable dtPeaked;

        /// <summary>
        /// check to see if any design areas have been defined
        /// </summary>
        /// <returns></returns>
        public static bool isValidDesignArea { get { return table.designAreas != null && table.designAreas.dt != null && table.designAreas.dt.Rows.Count > 0; } }

        public long Id
        {
            get { return (long)row["id"]; }
        }
        public string Name
        {
            get { return (string)row["name"]; }
        }

        public void setRow(DataRow r)
        {
            row = r;
        }
        public void setRow(long idx)
        {
            // Scans for the id, leaving row on each visited row. If none matches, it falls back to
            // the first row, and throws when the table is empty.
            foreach (DataRow r in dt.Rows)
            {
                row = r;
                if (idx == Id)
                {
                    return;
                }
            }
            row = dt.Rows[0];
        }

        /// <summary>
        /// reads the design area with the given id. It expects that idx exists in the current table.
        /// </summary>
        /// <param name="idx">value to assign to dt.Row</param>
        /// <returns></returns>
        public int read(long idx)
        {
            string s = $"select id,name from design_areas where id='{idx}'";
            dt = SqlUtils.read(s);

            // Throws if idx is not in design_areas, because Rows[0] of an empty table does not
            // exist.
            row = dt.Rows[0];
            // Results are recalculated on every read, so a read also refreshes table.results for
            // the selected area.
            table.results.recalc();
            return 0;
        }

        /// <summary>
        /// this reads the design areas db table, and sets this.row to the dt.Rows[0] 
        /// </summary>
        /// <returns></returns>
        public int read()
        {
            string s = "select id,name from design_areas ";
            dt = SqlUtils.read(s);

            // Same empty-table throw as above when no design areas exist.
            row = dt.Rows[0];
            table.results.recalc();
            return 0;
        }
    }
}
