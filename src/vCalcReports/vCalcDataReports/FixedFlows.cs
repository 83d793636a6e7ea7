/*
 * Loads the fixed_flows rows, each with the name of its node or 'unassigned', and exposes one
 * current row through typed properties; it also sums all fixed flows directly in the database.
 * read fills dt and points the cursor at the first row, setRow moves it, and isValidRow searches
 * the loaded rows by id.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Windows;
using BelsaVia;
using ZenbeRel;

namespace vCalcDataReports
{
    public class FixedFlows
    {
        /// <summary>
        /// Stays null until read finds rows or setRow is called, so the property getters need one
        /// of these first.
        /// </summary>
        DataRow row = null;

        // this class contains all data from the tableName file
        public DataTable dt = new DataTable();

        public readonly string TableName = "fixed_flows";

        public long Id
        {
            get { return (long)row["id"]; }
        }

        public long NodeId
        {
            get { return (long)row["node"]; }
        }

        public string NodeName
        {
            get { return (string)row["nodeName"]; }
        }

        public double Flow
        {
            get { return (double)row["flow"]; }
        }

        public double Pressure
        {
            get { return (double)row["pressure"]; }
        }

        public FixedFlows()
        {

        }

        public void setRow(DataRow r)
        {
            row = r;
        }

        /// <summary>
        /// checks whether a row with the given id exists in dt.
        /// </summary>
        /// <returns>0 if the id exists, 1 otherwise</returns>

        public int isValidRow(long id)
        {
            // Before read runs, dt is the empty table created at construction, so every id is
            // reported as missing.
            foreach (DataRow r1 in dt.Rows)
            {
                if (id == (long)r1["id"])
                {
                    return 0;
                }
            }
            return 1;
        }

        public void read()
        {
            try
            {
                // The left join keeps flows whose node has no name, labelling them 'unassigned';
                // the two configured image paths are added as constant columns so each row carries
                // them.
                string s = "select f.*, iif(node_name is null,'unassigned',node_name) as nodeName, '"
                + configNameSpace.configCommon.showMePng + "' as locate_image, '" + configNameSpace.configCommon.delPng
                + "' as delete_image from "
                + TableName + " f left join node_names n on f.node = n.node"
                ;

                dt = SqlUtils.read(s);

                if (dt == null)
                {
                    dt = new DataTable();
                    return;
                }

                // With no rows, row keeps whatever it held before.
                if (dt.Rows.Count > 0)
                {
                    row = dt.Rows[0];
                }

            }
            catch
            {
                throw;
            }
        }

         
        /// <summary>
        /// Gets the total fixed flow
        /// </summary>
        /// <returns></returns>
        public double GetTotalFixedFlow()
        {
            double totalFixfedFlow = 0.0;
            
            try
            {
                // Query to get the sum of flow from the fixed_flows table
                string query = $"SELECT SUM(flow) FROM {TableName}";
                
                // SUM over an empty table yields NULL, which arrives as DBNull and leaves the
                // total at 0.0; the invariant culture keeps the conversion independent of local
                // number formats.
                object result = SqlUtils.executeScalar(query, true);
                
                if (result != null && result.GetType() != typeof(DBNull))
                {
                    totalFixfedFlow = Convert.ToDouble(result, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                throw;
            }
            
            return totalFixfedFlow;
        }
    }
}
