using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using BelsaVia;

namespace vCalcData
{
    /// <summary>
    /// This class takes data from the results database, pipes_simple table, and 
    /// allows data to be extracted from the table as well as modified and updated.
    /// 
    /// The field names in the database only use common characters a-z, underscore and 
    /// integers, we convert these names to more useful name for the form that follow 
    /// the C# coding standards. 
    /// </summary>
    public class SimplePipes
    {
        /// <summary>
        /// Every property below reads or writes this row, so setRow or setRowId must be called
        /// first or the accessors throw on a null row.
        /// </summary>
        private DataRow row;

        /// <summary>
        /// The results read from the table
        /// </summary>
        public DataTable dt;
        /// <summary>
        /// The number of rows in this class's table
        /// </summary>
        public long Count = 0;

        /// <summary>
        /// Automatically generated identifier field
        /// </summary>
        public long Id
        {
            get { return (long)row["id"]; }
        }
        /// <summary>
        /// Pipe start node
        /// </summary>
        public long StartId { get { return (long)row["start"]; } }
        /// <summary>
        /// Pipe end node
        /// </summary>
        public long EndId { get { return (long)row["end"]; } }
        /// <summary>
        /// Name of the starting node
        /// </summary>
        public string StartNodeName { get { return (string)row["startNodeName"]; } set { row["startNodeName"] = value; } }
        /// <summary>
        /// Name of the ending node
        /// </summary>
        public string EndNodeName { get { return (string)row["endNodeName"]; } set { row["endNodeName"] = value; } }
        /// <summary>
        /// Static pipe length before calculation
        /// </summary>
        public double PipeLength { get { return (double)row["pipe_length"]; } set { row["pipe_length"] = value; } }
        /// <summary>
        /// Equivalent length is the same as length when pumps exist, after calculation
        /// </summary>
        public double EQL { get { return (double)row["eql"]; } set { row["eql"] = value; } }
        /// <summary>
        /// The length of the pipe results after calculation
        /// </summary>
        public double Length { get { return (double)row["length"]; } set { row["length"] = value; } }
        /// <summary>
        /// The elevation of the start node in the model
        /// </summary>
        public double StartElevation { get { return (double)row["start_elevation"]; } set { row["start_elevation"] = value; } }
        /// <summary>
        /// The elevation of the end node in the model
        /// </summary>
        public double EndElevation { get { return (double)row["end_elevation"]; } set { row["end_elevation"] = value; } }
        /// <summary>
        /// The shedule id
        /// </summary>
        public string ScheduleGID { get { return (string)row["schedule_gid"]; } }
        /// <summary>
        /// The text list of components without seperators
        /// </summary>
        public string Components { get { return (string)row["components"]; } }
        /// <summary>
        /// The name of the schedule to be used
        /// </summary>
        public string ScheduleName { get { return (string)row["schedule"]; } set { row["schedule"] = value; } }
        /// <summary>
        /// The name of the pipe size, depending on the metric setting this can be in mm or inches
        /// </summary>
        public string DiameterName { get { return (string)row["diameter"]; } set { row["diameter"] = value; } }
        /// <summary>
        /// The id of the diameter name used in the conversion table
        /// </summary>
        public long SizeId { get { return (long)row["size_id"]; } }
        /// <summary>
        /// A link to the design area that this result belongs to
        /// </summary>
        public long DesignAreaId { get { return (long)row["design_area_id"]; } }
        /// <summary>
        /// The flow rate in gallons per minute
        /// </summary>
        public double Flow { get { return (double)row["flow"]; } set { row["flow"] = value; } }
        /// <summary>
        /// Friction loss expressed in psi
        /// </summary>
        public double pf { get { return (double)row["pf"]; } set { row["pf"] = value; } }
        /// <summary>
        /// The static pressure difference between different elevations.
        /// </summary>
        public double pe { get { return (double)row["pe"]; } set { row["pe"] = value; } }
        /// <summary>
        /// The pressure at the beginning of the pipe result
        /// </summary>
        public double StartPressure { get { return (double)row["start_pressure"]; } set { row["start_pressure"] = value; } }
        /// <summary>
        /// The pressure at the end of the pipe result
        /// </summary>
        public double EndPRessure { get { return (double)row["end_pressure"]; } set { row["end_pressure"] = value; } }
        /// <summary>
        /// The velocity of the flow through the pipe in feet/s
        /// </summary>
        public double Velocity { get { return (double)row["velocity"]; } set { row["velocity"] = value; } }
        /// <summary>
        /// If there is a pump in the result, this entry will set the psi intake value
        /// </summary>
        public double PumpEffect { get { return (double)row["pump_effect"]; } set { row["pump_effect"] = value; } }
        /// <summary>
        /// The curving affect of the pipe
        /// </summary>
        public double CurveEffect { get { return (double)row["curve_effect"]; } set { row["curve_effect"] = value; } }
        /// <summary>
        /// The Reynolds number of the pipe
        /// </summary>
        public double Reynolds { get { return (double)row["re"]; } set { row["re"] = value; } }
        /// <summary>
        /// Exposed as read only and, unlike the pressures and flow, left untouched by the metric
        /// conversion in convert().
        /// </summary>
        public double dw_f { get { return (double)row["dw_f"]; } }

        /// <summary>
        /// Map between a start node and a row in the results. 
        /// Used to create a path and graph of the results.
        /// Contains more than one row only if a junction.
        /// </summary>
        private Dictionary<long, List<DataRow>> start_map = new Dictionary<long, List<DataRow>>();


        /// <summary>
        /// Map between an end node and a row in the results. 
        /// Used to create a path and graph of the results.
        /// Contains more than one row only if a junction.
        /// </summary>
        private Dictionary<long, List<DataRow>> end_map = new Dictionary<long, List<DataRow>>();
        /// <summary>
        /// Table of sections between sprinklers on the path back to the supply
        /// Key is the section of the path
        /// Value contains the section results between nodes.
        /// A section is the total path between two sprinklers or the upstream sprinkler
        /// and the branch of the network.
        /// </summary>
        public Dictionary<long, List<DataRow>> paths = new Dictionary<long, List<DataRow>>();

        /// <summary>
        /// Result rows that have a flow path already added to a section of paths
        /// </summary>
        private HashSet<long> seen = new HashSet<long>();

        /// <summary>
        /// Node on path to the supply
        /// </summary>
        private HashSet<long> seenPathToSource = new HashSet<long>();

        /// <summary>
        /// The name of the table to retrieve results.
        /// </summary>
        public readonly string TableName = "pipes_simple"; //simple results

        /// <summary>
        /// Holds true for every node that appears as a start or end of any loaded row; rebuilt from
        /// scratch on each convert().
        /// </summary>
        public Dictionary<long, bool> significantNodes = new Dictionary<long, bool>();
        public SimplePipes()
        {
            //nothing
        }

        public void setRow(DataRow r)
        {
            row = r;
        }

        public void setRow(long id)
        {
            // Leaves the current row unchanged when no row has this id.
            foreach (DataRow row in dt.Rows)
            {
                if (id == (long)row["id"])
                {
                    this.row = row;
                    break;
                }
            }
        }
        internal bool setFieldValue(string fieldName, object value)
        {
            if (row == null) { return false; }
            // Only the two node name columns may be written back through this path; any other
            // field is refused with false.
            if (fieldName != "startNodeName" && fieldName != "endNodeName") { return false; }
            // A value equal to the one already held is treated as success without touching the
            // database.
            if( row[fieldName] .Equals(value)) { return true; }

            // The database row is keyed by the start and end node pair rather than by the row id.
            return table.pipes.setSimpleSectionFieldValue(fieldName, value, StartId, EndId);
        }


        public void resetResults()
        {
            try
            {
                if (SqlUtils.Exists(TableName))
                {
                    // Failures are logged as warnings and never rethrown, so callers cannot tell
                    // whether the rows were removed.
                    SqlUtils.executeNonQuery("delete from pipes_simple");
                }
            }catch (Exception ex)
            {
                log.warn(log.eApp.vCalcRevit, "pipes_simple resetResults() error:" + ex.Message);
            }
        }
        /// <summary>
        /// Get the simple pipe results from the database
        /// 
        /// We update the variables for node names and and pressures
        /// if the setting for this has changed.
        /// 
        /// </summary>
        public long read()
        {
            this.Count = 0;
            // Count is set to -1 and returned so callers can tell an invalid design area from a
            // result set that is merely empty.
            if(DesignAreas.isValidDesignArea == false)
            {
                Count = -1;
                return -1;
            }
                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                    {
                        // Each elevation is looked up with a priority order: a pipe starting at
                        // the node first, then a pipe ending there, then node_names, taking only
                        // the first hit. The diameter column is returned empty and filled in by
                        // convert() from the metric or imperial name.
                        command.CommandText = @"
                    SELECT ps.id,ps.start,ps.end,ns.node_name AS startNodeName, ne.node_name AS endNodeName, c.name AS schedule, 
                    '' AS diameter, s.imperial_desc AS imperialName, s.metric_desc AS metricName,
                    start_pressure, end_pressure, length, pipe_length, eql, curve_effect, pump_effect, 
                    velocity, flow, re, dw_f, pf, pe, ps.diameter AS internal_diameter, ps.c_factor, ps.components,
                    (SELECT elevation FROM
                                (SELECT start_elevation AS elevation, 1 AS priority FROM pipes WHERE start = ps.start
                                UNION SELECT end_elevation AS elevation, 2 AS priority FROM pipes WHERE end = ps.start
                                UNION SELECT elevation, 3 AS priority FROM node_names WHERE node = ps.start) 
                        ORDER BY priority LIMIT 1) AS start_elevation,
                    (SELECT elevation FROM
                                (SELECT start_elevation AS elevation, 1 AS priority FROM pipes WHERE start = ps.end 
                                UNION SELECT end_elevation AS elevation, 2 AS priority FROM pipes WHERE end = ps.end 
                                UNION SELECT elevation, 3 AS priority FROM node_names WHERE node = ps.end ) 
                        ORDER BY priority LIMIT 1) AS end_elevation
                    FROM pipes_simple ps
                    JOIN node_names ns ON ns.node = ps.start
                    JOIN node_names ne ON ne.node = ps.end
                    JOIN components c ON c.gid = ps.schedule_gid
                    JOIN sizes2 s ON s.id = ps.size_id
                    WHERE ps.design_area_id = :design_area_id
                    ";
                        // The parameter is declared as a string although the design area id is a
                        // long.
                        command.Parameters.Add("design_area_id", System.Data.DbType.String).Value = table.designAreas.Id;
                        {
                            SQLiteDataReader rdr = command.ExecuteReader();
                        // The existing table is reused and cleared so any binding that already
                        // holds this DataTable sees the new rows.
                        if(dt == null)
                        {
                            dt = new DataTable();
                        }
                        else
                        {
                            this.dt.Clear();
                        }
                            
                            this.dt.Load(rdr);
                        }
                    }
                }
                catch
                {
                    // Any read failure gives -1 and skips convert(), leaving dt as it was before
                    // the load started.
                    Count = -1;
                    return -1;
                }


            // Conversion must run after the load and before Count is taken, since it rewrites the
            // unit values held in each row.
            convert();

            Count = dt.Rows.Count;
            return Count;
        }
        public void updateNodeNames()
        {
            foreach(DataRow row in dt.Rows)
            {
                this.setRow(row);
                // Overwrites the names in memory only; the database is not changed here.
                StartNodeName = table.nodeNames.getNodeName(StartId);
                EndNodeName = table.nodeNames.getNodeName(EndId);
            }
        }
        /// <summary>
        /// Find the next row by traversing the network back toward
        /// the supply.
        /// </summary>
        /// <param name="node"></param>
        /// <returns>The row with the largest flow to the destination of the node</returns>
        private DataRow getSignificantRow(long node)
        {
            // Candidate rows are every result touching the node at either end, since flow
            // direction does not follow the start and end order.
            DataRow selectedRow = null;
            List<DataRow> rows = new List<DataRow>();
            if (start_map.ContainsKey(node))
            {
                rows.AddRange(start_map[node]);
            }
            if (end_map.ContainsKey(node))
            {
                rows.AddRange(end_map[node]);
            }
            //if we've seen entry already, this is a dead end so skip.

            bool pathToSourceExists = false;
            foreach (DataRow row in rows)
            {
                // If any touching row is already on a traced path to the supply, this branch joins
                // that path and tracing stops here.
                if (seenPathToSource.Contains((long)row["id"]))
                {
                    pathToSourceExists = true;
                }
                if (!seen.Contains((long)row["id"]))
                {
                    if (selectedRow == null)
                    {
                        selectedRow = row;
                    }
                    else if (Math.Abs((double)row["flow"]) > Math.Abs((double)selectedRow["flow"]))
                    {
                        selectedRow = row;
                    }
                }
            }
            // A row is marked as visited only when it will be followed, so a join onto a known
            // path does not mark it.
            if (selectedRow != null && !pathToSourceExists)
            {
                seen.Add((long)selectedRow["id"]);
            }
            // Returning null at a join ends the current path; processRows then treats it as not
            // having reached the supply.
            if (selectedRow != null & pathToSourceExists)
            {
                selectedRow = null;
            }
            return selectedRow;
        }
        /// <summary>
        /// Greate a map between start and end nodes with all results included by
        /// looping over the dataset.
        /// </summary>
        private void buildMap()
        {
            // All traversal state is cleared, so each printout starts with no visited rows and no
            // paths.
            start_map.Clear();
            end_map.Clear();
            paths.Clear();
            seen.Clear();
            seenPathToSource.Clear();

            foreach (DataRow row in dt.Rows)
            {
                this.setRow(row);
                long start = (long)row["start"];
                long end = (long)row["end"];
                if (!start_map.ContainsKey(start))
                {
                    // A node shared by several results is a junction and gets a list with more
                    // than one row.
                    start_map[start] = new List<DataRow>() { row };
                }
                else
                {
                    start_map[start].Add(row);
                }
                if (!end_map.ContainsKey(end))
                {
                    end_map[end] = new List<DataRow>() { row };
                }
                else
                {
                    end_map[end].Add(row);
                }
            }

        }

        /// <summary>
        /// Generate the path lists that trace the flow from all 
        /// active sprinklers onto the water supply
        /// </summary>
        /// <param name="designAreaId">Should always pass in the id</param>
        public void createPrintout(long designAreaId = long.MinValue)
        {
            // The long.MinValue default stands for the current design area.
            if(designAreaId == long.MinValue) { designAreaId = table.designAreas.Id; }

            DataTable sqlDt = new DataTable();
           
            // The maps must be built before tracing, since getSignificantRow looks up only these
            // maps.
            buildMap();
            
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                // Sprinklers are traced from lowest flow upward, so later traces stop where they
                // join a path already found.
                command.CommandText = "select node,real_flow,design_area_id  from sprinklers where design_area_id=:design_area_id order by real_flow ASC ";
                command.Parameters.Add("design_area_id", System.Data.DbType.Int64).Value = designAreaId;
                SQLiteDataReader rdr = command.ExecuteReader();
                sqlDt.Load(rdr);

                if (sqlDt.Rows.Count == 0)
                {
                    log.warn(log.eApp.vCalcRevit, "orderDataTable() No results from sprinklers");
                }
                
                        // Path numbering goes on across both passes, so fixed flow paths follow
                        // the sprinkler paths without reusing keys.
                        long path = 0;

                        path = processRows(sqlDt, path);

                command.CommandText = @"SELECT node FROM 
                                    (SELECT p.start as node, start_pressure as pressure FROM pipes_results pr JOIN pipes p on p.id = pr.pipes_id WHERE design_area_id = :design_area_id AND p.start IN(select node from fixed_flows)
                                    UNION ALL
                                    SELECT p.end as node, end_pressure as pressure FROM pipes_results pr JOIN pipes p on p.id = pr.pipes_id WHERE design_area_id = :design_area_id AND p.end IN(select node from fixed_flows))
                                    GROUP BY node,pressure ORDER BY pressure ASC;";
                // The parameter above still holds the requested design area.
                rdr = command.ExecuteReader();
                // A fresh table holds only the fixed flow nodes, so sprinkler rows are not traced again.
                sqlDt = new DataTable();
                sqlDt.Load(rdr);
                if (sqlDt.Rows.Count == 0)
                {
                    log.warn(log.eApp.vCalcRevit, "orderDataTable() No results from fixed_flows");
                }

                path = processRows(sqlDt,path);
                // processRows always leaves an entry under the next key; an empty final entry is
                // removed here.
                if (paths.ContainsKey(path))
                {
                    if(paths[path].Count == 0)
                    {
                        paths.Remove(path);
                    }
                }
            }
        }

        /// <summary>
        /// Used to either generate a path from each sprinkler back to the supply or
        /// a path from a fixed value back to the supply
        /// </summary>
        private long processRows(DataTable dts, long path)
        {
            foreach (DataRow row in dts.Rows)
            {
                // Each start node opens a list under the current key, overwriting an empty list
                // left by a previous node that found nothing.
                paths[path] = new List<DataRow>();
                long node = (long)row["node"];
                DataRow nextRow = null;
                bool reachedSupply = true;
                do
                {
                    //find the next row by traversing the network back towards
                    //the supply.
                    nextRow = getSignificantRow(node);

                    if (nextRow == null)
                    { reachedSupply = false; break; }

                    long nextRowStart = (long)nextRow["start"];
                    long nextRowEnd = (long)nextRow["end"];
                    // The walk moves to the far end of the chosen row, whichever way the row is
                    // stored.
                    if (nextRowStart == node)
                    {
                        node = nextRowEnd;
                    }
                    else
                    {
                        node = nextRowStart;
                    }
                    //add the last row to the path
                    paths[path].Add(nextRow);
                } while (node != table.supply.NodeId);// loop until we get to the supply point
                
                // Only paths that reached the supply are recorded as joinable; paths ending at a
                // join are kept in paths but not added.
                if (reachedSupply)
                {
                    seenPathToSource.UnionWith( paths[path].Select(x => (long)x["id"]));
                }
                
                // The key only moves on when rows were added, so an empty trace reuses its key.
                if (paths[path].Count > 0)
                {
                    path++;
                }
            }
            return path;
        }

        private void convert()
        {
            this.significantNodes.Clear();

            try
            {
                foreach (DataRow row in dt.Rows)
                {
                    this.setRow(row);
                    //field for db users convenience, track which nodes in this table are
                    //significant and which are automatically generated structural nodes
                    long start = (long)row["start"];
                    long end = (long)row["end"];
                    if (!significantNodes.ContainsKey(start))
                    {
                        significantNodes[start] = true;
                    }
                    if (!significantNodes.ContainsKey(end))
                    {
                        significantNodes[end] = true;
                    }
                    // With the metric setting off the imperial size name is used and the row keeps
                    // its stored units, which is why the loop continues.
                    if (ConvertMetricImperial.convert)
                    {
                        this.DiameterName = row["metricName"] as string;
                    }
                    else
                    {
                        this.DiameterName = row["imperialName"] as string;
                        continue;
                    }

                    if (ConvertMetricImperial.convert)
                    {
                        // Lengths, elevations and velocity use the same feet to metres conversion;
                        // flow goes from gpm to lpm and every pressure term from psi to bar. An
                        // empty value stays empty.
                        if (row["pipe_length"] != DBNull.Value) this.PipeLength = ConvertMetricImperial.FtoM(this.PipeLength, false);
                        if (row["eql"] != DBNull.Value) this.EQL = ConvertMetricImperial.FtoM(this.EQL, false);
                        if (row["length"] != DBNull.Value) this.Length = ConvertMetricImperial.FtoM(this.Length, false);
                        if (row["start_elevation"] != DBNull.Value) this.StartElevation = ConvertMetricImperial.FtoM(this.StartElevation, false);
                        if (row["end_elevation"] != DBNull.Value) this.EndElevation = ConvertMetricImperial.FtoM(this.EndElevation, false);
                        if (row["flow"] != DBNull.Value) this.Flow = ConvertMetricImperial.gpmToLpm(this.Flow, true);
                        if (row["pf"] != DBNull.Value) this.pf = ConvertMetricImperial.psiToBar(this.pf);
                        if (row["pe"] != DBNull.Value) this.pe = ConvertMetricImperial.psiToBar(this.pe);
                        if (row["start_pressure"] != DBNull.Value) this.StartPressure = ConvertMetricImperial.psiToBar(this.StartPressure);
                        if (row["end_pressure"] != DBNull.Value) this.EndPRessure = ConvertMetricImperial.psiToBar(this.EndPRessure);
                        if (row["velocity"] != DBNull.Value) this.Velocity = ConvertMetricImperial.FtoM(this.Velocity, false);
                        if (row["pump_effect"] != DBNull.Value) this.PumpEffect = ConvertMetricImperial.psiToBar(this.PumpEffect);
                        if (row["curve_effect"] != DBNull.Value) this.CurveEffect = ConvertMetricImperial.psiToBar(this.CurveEffect);
                    }
                }
            }
            catch
            {
                //Do nothing
            }
        }

        /// <summary>
        /// Look through the section list for a node whose start or end node id matches
        /// the input parameter, return the start or end elevation for the
        /// </summary>
        public double getElevationOfNode(long node_id)
        {
            foreach (DataRow row in dt.Rows)
            {
                // A node matching the start column with a null start elevation does not go on to
                // check the end column of that row, but later rows are still searched.
                if (row["start"].GetType() != typeof(DBNull) && (long)row["start"] == node_id)
                {
                    if (row["start_elevation"].GetType() != typeof(DBNull))
                    {
                        return (double)row["start_elevation"];
                    }
                }
                else if (row["end"].GetType() != typeof(DBNull) && (long)row["end"] == node_id)
                {
                    if (row["end_elevation"].GetType() != typeof(DBNull))
                    {
                        return (double)row["end_elevation"];
                    }
                }
            }
            // Zero is returned when the node is not found, so an elevation of zero cannot be told
            // apart from a missing node.
            return 0;
        }

        /// <summary>
        /// Search the pipe section list for a node matching the input value
        /// </summary>
        /// <param name="nodeId">The node to search for</param>
        /// <returns>true if it exists in the section list, false if not found</returns>
        public bool findNode(long nodeId)
        {
            foreach (DataRow row in dt.Rows)
            {
                if (nodeId == (long)row["end"])
                {
                    return true;
                }
                else if (nodeId == (long)row["start"])
                {
                    return true;
                }
            }

            return false;
        }

        public void setRowId(long id)
        {
            foreach (DataRow row in dt.Rows)
            {
                this.row = row;
                if (this.Id == id)
                {
                    return;
                }
            }

            // Falls back to the first row when no id matches, and throws if the table is empty.
            this.row = dt.Rows[0];
        }

        public double GetTotalPumpEffect(long designAreaId)
        {
            double totalPumpEffect = 0.0;
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = "select SUM(pump_effect) from pipes_simple where design_area_id = :design_area_id";
                    command.Parameters.Add("design_area_id", System.Data.DbType.Int64).Value = designAreaId;
                    object sum = command.ExecuteScalar();
                    // SUM gives DBNull when no rows match, so both null and DBNull leave the total
                    // at zero.
                    if (sum == null) { return totalPumpEffect; }
                    if (sum.GetType() != typeof(DBNull))
                    {
                        // Failures are swallowed and give zero, the same as having no pump.
                        totalPumpEffect = (double)sum;
                    }
                }
            }
            catch
            {

            }
            
            return totalPumpEffect;    
        }
    }
}
