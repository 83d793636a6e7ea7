/*
 * Loads every node_names row into dt and picks one elevation per node: the start elevation of a
 * pipe first, then an end elevation, then the node's own value. It adds boolean sprinkler and
 * significant columns, converts each elevation and caches one dNodes per node number in
 * currentNodeNames, which GetAllNodeData turns into two-way id and name maps. The typed properties
 * all read a single row cursor, so setRow must choose a row before any of them is read.
 * getNodeName finds rows in the loaded dt, while nodeAnalysis and checkForExisting query the
 * database directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace vCalcDataReports
{
    public class NodeNames
    {
        /// <summary>
        /// Cursor for every property getter below; it is null until setRow runs. Unboxing a DBNull
        /// cell to long or double throws InvalidCastException.
        /// </summary>
        private DataRow row;
        /// <summary>
        /// Filled by read. Before that it is null, so setRow(long) fails inside its try, logs a
        /// warning and returns false.
        /// </summary>
        public DataTable dt;

        public long Id { get { return (long)row["id"]; } }
        public long Node { get { return (long)row["node"]; } }
        public string NodeName { get { return (string)row["node_name"]; } }
        public long Sprinkler { get { return (long)row["sprinkler"]; } }
        public double Elevation { get { return (double)row["elevation"]; } }
        /// <summary>
        /// Writable twin of Elevation over the same column; processRows writes the converted value
        /// back into the row through it.
        /// </summary>
        public double ElevationNW { get { return (double)row["elevation"]; } set { row["elevation"] = value; } }
        public long Significant { get { return (long)row["significant"]; } }

        /// <summary>
        /// Keyed by node number and replaced on every read, so it mirrors only the most recent
        /// load.
        /// </summary>
        public Dictionary<long, dNodes> currentNodeNames = new Dictionary<long, dNodes>();

        public NodeNames()
        {
            
        }

        public void setRow(DataRow r)
        {
            row = r;
        }
        /// <summary>
        /// Builds a filter such as "node = 42" and keeps the first matching row. Further matches
        /// are ignored, and false is returned when nothing matches.
        /// </summary>
        public bool setRow(long node)
        {
            string filterExpression = "node = " + node.ToString();
            try
            {
                DataRow[] findData = dt.Select(filterExpression);
                if (findData.Length >= 1)
                {
                    row = findData[0];
                    return true;
                }
            }
            catch (Exception e)
            {
                BelsaVia.log.warn(BelsaVia.log.eApp.generic, "nodeName could not set row. Error:" + e.Message);
            }

            return false;
        }


        public void read()
        {

            currentNodeNames = new Dictionary<long, dNodes>();

            // Priority 1 is a pipe start elevation, 2 a pipe end elevation, 3 the node_names
            // value; ORDER BY priority LIMIT 1 keeps one. For example, a node that starts a pipe
            // at 10 and stores 3 in node_names gets 10. The three image columns are config values
            // inlined as constant string columns.
            string sql =
               @"SELECT n.id, n.node,n.node_name, n.sprinkler, n.significant, 
                (SELECT elevation FROM
                        (SELECT start_elevation AS elevation, 1 as priority FROM pipes WHERE start = n.node 
                UNION SELECT end_elevation AS elevation, 2 as priority FROM pipes WHERE end = n.node 
                UNION SELECT elevation, 3 as priority FROM node_names WHERE node = n.node) 
                ORDER BY priority LIMIT 1) AS elevation,"+
                "'"+configNameSpace.configCommon.delPng+"' as delete_image, "+
                "'"+configNameSpace.configCommon.addPng+"' as add_image, "+
                "'"+configNameSpace.configCommon.showMePng+"' as loc_image"+
                @"
                FROM node_names n;";

            dt = SqlUtils.read(sql);

            // An empty table lets Columns.Add and processRows still run, leaving currentNodeNames
            // empty.
            if (dt == null)
            {
                dt = new DataTable();
            }
            // These columns start as DBNull and are filled row by row in processRows.
            dt.Columns.Add("is_sprinkler", typeof(bool));
            dt.Columns.Add("is_significant", typeof(bool));
            processRows();


        }

        private void processRows()
        {
            foreach (DataRow r in dt.Rows)
            {

                // Moves the cursor so the property getters on the next lines read r.
                setRow(r);

                r["is_sprinkler"] = Sprinkler == 1;
                r["is_significant"] = Significant == 1;

                // The converted value replaces the elevation stored in dt, so the table and the
                // cache hold the same number.
                ElevationNW = BelsaVia.ConvertMetricImperial.FtoM(ElevationNW, false);

                // A later row with the same node number replaces the earlier entry.
                currentNodeNames[Node] = new dNodes( Node, NodeName, Sprinkler,ElevationNW,Significant);

            }


        }

        /// <summary>
        /// Snapshot of one row; the sprinkler and significant flags stay raw long values rather
        /// than bools.
        /// </summary>
        public class dNodes
        {
            public long Node { get; set; }
            public string NodeName { get; set; }
            public long isSprinkler { get; set; }
            public long isSignificant { get; set; }
            public double Elevation { get; set; }

            public dNodes(long node, string nodeName, long isSprinkler, double elevation,long significant)
            {
                this.isSprinkler = isSprinkler;
                this.Node = node;
                this.NodeName = nodeName;
                this.Elevation = elevation;
                this.isSignificant = significant;
            }


        }


        public class AllNodeData
        {
            public Dictionary<long, string> IdToName { get; set; } = new Dictionary<long, string>();
            public Dictionary<string, long> NameToId { get; set; } = new Dictionary<string, long>();

            public AllNodeData()
            {
            }

        }

        /// <summary>
        /// Looks up the stored name of node eid straight from the database; null when the scalar
        /// comes back null.
        /// </summary>
        public string checkForExisting(int eid)
        {

            object c = SqlUtils.executeScalar("SELECT node_name FROM node_names WHERE node='" + eid.ToString() + "';", true);
            if (c == null)
                return null;
            else
                return (string)c;
        }

        /// <summary>
        /// Built from the cache left by the last read. With duplicate names, a later assignment
        /// overwrites the earlier one, so NameToId keeps one node per name.
        /// </summary>
        public AllNodeData GetAllNodeData()
        {
            AllNodeData allData = new AllNodeData();

            foreach (var value in currentNodeNames.Values)
            {
                allData.IdToName[value.Node] = value.NodeName;
                allData.NameToId[value.NodeName] = value.Node;
            }

            return allData;

        }


        /// <summary>
        /// Uses the current design area id for sprinkler and pressure joins, and IIF turns missing
        /// kfactor, max pressure and flow into 0.0. Only nodes used as a pipe start or end are
        /// listed, sprinklers first, then by name length and name, so "N2" sorts before "N10".
        /// </summary>
        public DataTable nodeAnalysis()
        {
            string sql = "SELECT n.node,n.node_name,n.sprinkler,s.real_flow, IIF(s.kfactor IS NULL, 0.0, s.kfactor) as kfactor," +
                "(SELECT elevation FROM " +
                "(SELECT start_elevation AS elevation FROM pipes WHERE start = n.node UNION SELECT end_elevation AS elevation FROM pipes WHERE end = n.node) LIMIT 1) AS elevation," +
                "(SELECT pressure FROM (SELECT start_pressure AS pressure FROM pipes JOIN pipes_results ON pipes.id = pipes_results.pipes_id AND pipes_results.design_area_id = " +
                vCalcDataReports.table.designAreas.Id.ToString() +
                " WHERE pipes.start = n.node UNION SELECT end_pressure AS pressure FROM pipes JOIN pipes_results ON pipes.id = pipes_results.pipes_id AND pipes_results.design_area_id = " +
                vCalcDataReports.table.designAreas.Id.ToString() +
                " WHERE end = n.node) LIMIT 1) AS pressure," +
                "IIF(prv.max_pressure IS NULL, 0.0, prv.max_pressure) as maxpressure," +
                "IIF(fixed_flows.flow IS NULL, 0.0, fixed_flows.flow) as flow" +
                " FROM node_names n" +
                " LEFT JOIN sprinklers s on s.node=n.node AND s.design_area_id = " + vCalcDataReports.table.designAreas.Id.ToString() +
                " LEFT JOIN prv ON prv.node = n.node" +
                " LEFT JOIN fixed_flows ON fixed_flows.node = n.node" +
                " WHERE n.node IN (SELECT distinct(start) FROM pipes UNION SELECT DISTINCT(end) from pipes) order by n.sprinkler DESC ,length(n.node_name), n.node_name ";

            return SqlUtils.read(sql) ?? new DataTable();
        }

        public string getNodeName(long node)
        {
            // Numbers of -1 or less mean no node and get the configured unassigned label.
            if (node <= -1)
                return configNameSpace.configHA.unassigned;
            // When no row matches, the node is named by its number, as vCalc names a new node.
            if (!setRow(node))
                return node.ToString();
            // Reads the row setRow just selected.
            return NodeName;
        }
    }
}
