/*
 * Loads the pipes_simple rows of the current design area into dt, joined with node names, schedule
 * and size descriptions and resolved endpoint elevations, and can convert them to metric in place.
 * The typed properties read and write one current DataRow chosen by setRow or setRowId, and
 * buildMap, convert and updateNodeNames move that cursor as they loop. createPrintout needs read()
 * to have filled dt first. It indexes pipes by endpoint, then walks from each sprinkler node and
 * each fixed-flow node toward the supply node, following the unused pipe with the largest absolute
 * flow, and stores each walk as a numbered list in paths. Property setters and convert change only
 * the DataTable; resetResults is the only write to the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using configNameSpace;
using System.Data;
using System.Data.SQLite;
using BelsaVia;

namespace vCalcDataReports
{
    public class SimplePipes
    {
        /// <summary>
        /// Every property casts a column of this row directly, so a missing column or a DBNull
        /// value throws, and setters change only the DataTable.
        /// </summary>
        private DataRow row;

        public DataTable dt = null;
        /// <summary>
        /// Row count after read, or -1 when the design area is invalid, the query fails or convert
        /// fails.
        /// </summary>
        public long Count = 0;

        public long Id { get { return (long)row["id"]; } }

        public long StartId { get { return (long)row["start"]; } }

        public long EndId { get { return (long)row["end"]; } }

        public string StartNodeName { get { return (string)row["startNodeName"]; } set { row["startNodeName"] = value; } }

        public string EndNodeName { get { return (string)row["endNodeName"]; } set { row["endNodeName"] = value; } }

        public double PipeLength { get { return (double)row["pipe_length"]; } set { row["pipe_length"] = value; } }

        public double EQL { get { return (double)row["eql"]; } set { row["eql"] = value; } }

        public double Length { get { return (double)row["length"]; } set { row["length"] = value; } }

        public double StartElevation { get { return (double)row["start_elevation"]; } set { row["start_elevation"] = value; } }

        public double EndElevation { get { return (double)row["end_elevation"]; } set { row["end_elevation"] = value; } }

        public string ScheduleGID { get { return (string)row["schedule_gid"]; } }

        public string Components { get { return (string)row["components"]; } }

        public string ScheduleName { get { return (string)row["schedule"]; } set { row["schedule"] = value; } }

        public string DiameterName { get { return (string)row["diameter"]; } set { row["diameter"] = value; } }

        public long SizeId { get { return (long)row["size_id"]; } }

        public long DesignAreaId { get { return (long)row["design_area_id"]; } }

        public double Flow { get { return (double)row["flow"]; } set { row["flow"] = value; } }

        public double pf { get { return (double)row["pf"]; } set { row["pf"] = value; } }

        public double pe { get { return (double)row["pe"]; } set { row["pe"] = value; } }

        public double StartPressure { get { return (double)row["start_pressure"]; } set { row["start_pressure"] = value; } }

        public double EndPRessure { get { return (double)row["end_pressure"]; } set { row["end_pressure"] = value; } }

        public double Velocity { get { return (double)row["velocity"]; } set { row["velocity"] = value; } }

        public double PumpEffect { get { return (double)row["pump_effect"]; } set { row["pump_effect"] = value; } }

        public double CurveEffect { get { return (double)row["curve_effect"]; } set { row["curve_effect"] = value; } }

        public double Reynolds { get { return (double)row["re"]; } set { row["re"] = value; } }

        public double dw_f { get { return (double)row["dw_f"]; } }

        /// <summary>
        /// Node id to the pipe rows that start at it (start_map) or end at it (end_map); rebuilt by
        /// buildMap from dt.
        /// </summary>
        Dictionary<long, List<DataRow>> start_map = new Dictionary<long, List<DataRow>>();
        Dictionary<long, List<DataRow>> end_map = new Dictionary<long, List<DataRow>>();
        /// <summary>
        /// Path number to its pipe rows in walking order, beginning at a sprinkler or fixed-flow
        /// node.
        /// </summary>
        public Dictionary<long, List<DataRow>> paths = new Dictionary<long, List<DataRow>>();
        /// <summary>
        /// Ids of pipes already taken by any walk, so no pipe appears on two paths.
        /// </summary>
        HashSet<long> seen = new HashSet<long>();
        /// <summary>
        /// Ids of pipes on walks that reached the supply node; a later walk stops as soon as it
        /// reaches a node touching one of them.
        /// </summary>
        HashSet<long> seenPathToSource = new HashSet<long>();

        public readonly string TableName = "pipes_simple";

        /// <summary>
        /// Every node id found at either end of a loaded pipe; the value is always true.
        /// </summary>
        public Dictionary<long, Boolean> significantNodes = new Dictionary<long, Boolean>();

        public void setRow(DataRow r)
        {
            row = r;
        }

        public void setRow(long id)
        {
            // Linear scan; an id that matches no row leaves the current row unchanged.
            foreach (DataRow dr in dt.Rows)
            {
                if (id == (long)dr["id"])
                {
                    row = dr;
                    return;
                }
            }
        }

        public void resetResults()
        {
            try
            {
                if (SqlUtils.Exists(TableName))
                {
                    // Deletes every row of the table, not only those of the current design area;
                    // errors are logged and swallowed.
                    SqlUtils.executeNonQuery("delete from " + TableName);
                }
            } catch (Exception e)
            {
                log.warn(log.eApp.REPORTS, TableName + " resetResults() error:" + e.Message);
            }
        }

        public long read()
        {
            Count = 0;
            // Returns -1 without querying when no valid design area is set.
            if (DesignAreas.isValidDesignArea == false)
            {
                Count = -1;
                return -1;
            }

            try
            {

                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // Inner joins drop pipes lacking a node name, schedule component or size row.
                    // Each elevation subquery takes, by priority, a start_elevation from any pipe
                    // starting at the node, then an end_elevation from a pipe ending there, then
                    // the node_names elevation. The diameter column starts as an empty string that
                    // convert fills.
                    cmd.CommandText = @"
                    SELECT ps.id,ps.start,ps.end,ns.node_name AS startNodeName, ne.node_name AS endNodeName, c.name AS schedule, 
                    '' AS diameter, s.imperial_desc AS imperialName, s.metric_desc AS metricName,
                    start_pressure, end_pressure, length, pipe_length, eql, curve_effect, pump_effect, 
                    velocity, flow, re, dw_f, pf, pe, ps.diameter AS internal_diameter, ps.c_factor, ps.components,
                    ps.schedule_gid, ps.size_id, ps.design_area_id,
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
                    cmd.Parameters.Add("design_area_id", DbType.String).Value = table.designAreas.Id;
                    SQLiteDataReader reader = cmd.ExecuteReader();

                    // Clearing and reloading the existing table keeps the same DataTable object,
                    // so code holding dt sees the new rows.
                    if (dt == null) { dt = new DataTable(); }
                    else { dt.Clear(); }

                    dt.Load(reader);
                }
            } catch
            {
                // Any query error is swallowed and reported only through Count and the return
                // value of -1.
                Count = -1;
                return -1;
            }

            convert();
            // convert signals failure by setting Count to -1, which must be checked before Count
            // is overwritten with the row count.
            if (Count == -1) { return -1; }
            Count = dt.Rows.Count;

            return Count;
        }

        public void updateNodeNames()
        {
            foreach (DataRow r in dt.Rows)
            {
                setRow(r);
                // Names come from table.nodeNames by node id and are stored only in dt; the loop
                // leaves the current row on the last row.
                StartNodeName = table.nodeNames.getNodeName(StartId);
                EndNodeName = table.nodeNames.getNodeName(EndId);
            }
        }

        /// <summary>
        /// Gathers the pipes at the node from both maps. If any of them lies on an earlier
        /// supply-reaching path, the node is a junction and the method returns null, ending the
        /// current walk there. Otherwise it returns the not-yet-seen pipe with the largest absolute
        /// flow, the first one on a tie, and marks it seen. Null also means every pipe at the node
        /// is already taken.
        /// </summary>
        private DataRow getSignificantRow(long node)
        {
            DataRow max = null;
            List<DataRow> dl = new List<DataRow>();
            if (start_map.ContainsKey(node))
            {
                dl.AddRange(start_map[node]);
            }
            if (end_map.ContainsKey(node))
            {
                dl.AddRange(end_map[node]);
            }

            bool inLoop = false;

            foreach (DataRow r in dl)
            {
                if (seenPathToSource.Contains((long)r["id"]))
                {
                    inLoop = true;
                }

                if (!seen.Contains((long)r["id"]))
                {
                    if (max == null)
                    {
                        max = r;
                    }
                    else if (Math.Abs((double)r["flow"]) > Math.Abs((double)max["flow"]))
                    {
                        max = r;
                    }
                }
            }

            if (max != null && !inLoop)
            {
                seen.Add((long)max["id"]);
            }

            if (max != null && inLoop)
            {
                max = null;
            }

            return max;
        }

        /// <summary>
        /// Resets all walk state along with the maps, so each createPrintout starts with no pipe
        /// seen. Each pipe goes into start_map under its start node and into end_map under its end
        /// node.
        /// </summary>
        private void buildMap()
        {
            start_map.Clear();
            end_map.Clear();
            paths.Clear();
            seen.Clear();
            seenPathToSource.Clear();

            foreach (DataRow r in dt.Rows)
            {
                setRow(r);
                long start = (long)r["start"];
                long end = (long)r["end"];

                if (!start_map.ContainsKey(start))
                {
                    start_map[start] = new List<DataRow>() { r };
                }
                else
                {
                    start_map[start].Add(r);
                }

                if (!end_map.ContainsKey(end))
                {
                    end_map[end] = new List<DataRow>() { r };
                }
                else
                {
                    end_map[end].Add(r);
                }
            }
        }

        public void createPrintout(long designAreaId = long.MinValue)
        {
            // long.MinValue marks that no argument was given and selects the current design area.
            if (designAreaId == long.MinValue)
            {
                designAreaId = table.designAreas.Id;
            }
            // This local table holds node lists only; buildMap indexes the field dt, which read
            // must have filled beforehand.
            DataTable dt = new DataTable();
            buildMap();

            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                // Sprinkler nodes are walked in ascending real_flow order, so the lowest-flow
                // sprinkler claims its pipes first.
                cmd.CommandText = "select node,real_flow,design_area_id  from sprinklers where design_area_id=:design_area_id order by real_flow ASC ";
                cmd.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                SQLiteDataReader r = cmd.ExecuteReader();

                dt.Load(r);

                if (dt.Rows.Count == 0)
                {
                    log.warn(log.eApp.REPORTS, "orderDataTable() No results from sprinklers");
                }

                long pathCount = 0;

                pathCount = processRows(dt, pathCount);

                // Fixed-flow nodes come from pipe result pressures at either end of a pipe,
                // grouped by node and pressure and walked in ascending pressure. They continue the
                // same path numbering and seen sets as the sprinklers.
                cmd.CommandText = "SELECT node FROM \r\n                                    (SELECT p.start as node, start_pressure as pressure FROM pipes_results pr JOIN pipes p on p.id = pr.pipes_id WHERE design_area_id = :design_area_id AND p.start IN(select node from fixed_flows)\r\n                                    UNION ALL\r\n                                    SELECT p.end as node, end_pressure as pressure FROM pipes_results pr JOIN pipes p on p.id = pr.pipes_id WHERE design_area_id = :design_area_id AND p.end IN(select node from fixed_flows))\r\n                                    GROUP BY node,pressure ORDER BY pressure ASC;";
                cmd.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                r = cmd.ExecuteReader();

                dt.Clear();
                dt.Load(r);

                if (dt.Rows.Count == 0)
                {
                    log.warn(log.eApp.REPORTS, "orderDataTable() No results from fixed_flows");
                }

                pathCount = processRows(dt, pathCount);

                // When the last walk found no pipe, processRows leaves an empty list under the
                // next number; that trailing entry is removed here.
                if (paths.ContainsKey(pathCount) && paths[pathCount].Count == 0)
                {
                    paths.Remove(pathCount);
                }

            }
        }

        /// <summary>
        /// Worked case: sprinkler A walks A-B then B-supply, and both pipes join seenPathToSource.
        /// Sprinkler C, with a pipe C-B, takes that pipe, then at B finds a supply-path pipe and
        /// stops, giving path [C-B] with reachedSupply false. A walk that finds no pipe at all does
        /// not advance the number, so the next node overwrites its empty list.
        /// </summary>
        private long processRows(DataTable dts, long path)
        {
            foreach (DataRow r in dts.Rows)
            {

                paths[path] = new List<DataRow>();
                long s_node = (long)r["node"];
                DataRow row = null;
                bool reachedSupply = true;
                // Each step either takes a new pipe into seen or gets null and breaks, so a walk
                // ends within as many steps as dt has rows.
                do
                {
                    row = getSignificantRow(s_node);
                    if (row == null) { reachedSupply = false; break; }
                    long start = (long)row["start"];
                    long end = (long)row["end"];
                    // The next node is whichever end of the pipe the walk did not arrive at, since
                    // pipes may point either way along the walk.
                    if (start == s_node)
                    {
                        s_node = end;
                    }
                    else
                    {
                        s_node = start;
                    }
                    paths[path].Add(row);
                } while (s_node != table.supply.NodeId);

                if (reachedSupply)
                {
                    // Only complete walks to the supply become stopping points for later walks;
                    // pipes of a walk that stopped early stay only in seen.
                    seenPathToSource.UnionWith(paths[path].Select(x => (long)x["id"]));
                }

                if (paths[path].Count > 0)
                {
                    path++;
                }
            }

            return path;
        }


        private void convert()
        {
            significantNodes.Clear();

            try
            {
                foreach (DataRow r in dt.Rows)
                {
                    setRow(r);
                    long start = (long)r["start"];
                    long end = (long)r["end"];

                    if (significantNodes.ContainsKey(start) == false)
                    {
                        significantNodes[start] = true;
                    }

                    if (significantNodes.ContainsKey(end) == false)
                    {
                        significantNodes[end] = true;
                    }

                    // When ConvertMetricImperial.convert is false, only the diameter name is set,
                    // from imperialName, and the numeric values stay as loaded. Otherwise
                    // metricName is used and each value goes through its converter.
                    if (ConvertMetricImperial.convert)
                    {
                        DiameterName = r["metricName"].ToString();
                    }
                    else
                    {
                        DiameterName = r["imperialName"].ToString();
                        continue;
                    }

                    // These conversions change only the DataTable, so totals read straight from
                    // the database, such as GetTotalPumpEffect, stay in the stored units.
                    PipeLength = ConvertMetricImperial.FtoM(PipeLength, false);
                    EQL = ConvertMetricImperial.FtoM(EQL, false);
                    Length = ConvertMetricImperial.FtoM(Length, false);
                    StartElevation = ConvertMetricImperial.FtoM(StartElevation, false);
                    EndElevation = ConvertMetricImperial.FtoM(EndElevation, false);
                    Flow = ConvertMetricImperial.gpmToLpm(Flow, true);
                    pf = ConvertMetricImperial.psiToBar(pf);
                    pe = ConvertMetricImperial.psiToBar(pe);
                    StartPressure = ConvertMetricImperial.psiToBar(StartPressure);
                    EndPRessure = ConvertMetricImperial.psiToBar(EndPRessure);
                    Velocity = ConvertMetricImperial.FtoM(Velocity, false);
                    PumpEffect = ConvertMetricImperial.psiToBar(PumpEffect);
                    CurveEffect = ConvertMetricImperial.psiToBar(CurveEffect);
                }
            } catch (Exception e)
            {
                // A failure leaves the rows handled before it converted and the rest untouched,
                // and makes read return -1.
                log.warn(log.eApp.REPORTS, TableName + " convert() error:" + e.Message);
                Count = -1;
            }
        }

        public double getElevationOfNode(long node_id)
        {
            foreach (DataRow r in dt.Rows)
            {
                // Per row the start end is checked first; if it matches but its elevation is
                // DBNull, the end side of that row is not tried.
                if (r["start"].GetType() != typeof(System.DBNull) && (long)r["start"] == node_id)
                {
                    if (r["start_elevation"].GetType() != typeof(System.DBNull))
                    {
                        return (double)r["start_elevation"];
                    }

                }
                else if (r["end"].GetType() != typeof(System.DBNull) && (long)r["end"] == node_id)
                {
                    if (r["end_elevation"].GetType() != typeof(System.DBNull))
                    {
                        return (double)r["end_elevation"];
                    }
                }

            }
            // Also returned when every matching elevation is DBNull, so 0.0 cannot be told apart
            // from a real zero elevation.
            return 0.0;
        }

        public bool findNode(long nodeId)
        {
            foreach (DataRow r in dt.Rows)
            {
                if (nodeId == (long)r["end"] || nodeId == (long)r["start"])
                {
                    return true;
                }
            }

            return false;
        }

        public void setRowId(long id)
        {
            foreach (DataRow r in dt.Rows)
            {
                row = r;

                if (Id == id) { return; }
            }

            // An id with no matching row leaves the cursor on the first row; on an empty dt this
            // indexing throws.
            row = dt.Rows[0];
        }

        public double GetTotalPumpEffect(long designAreaId)
        {
            double pe = 0;

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // SUM over no rows gives DBNull, which returns 0 here, as does any exception.
                    cmd.CommandText = "select SUM(pump_effect) from pipes_simple where design_area_id = :design_area_id";
                    cmd.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                    object o = cmd.ExecuteScalar();

                    if (o == null) { return pe; }

                    if (o.GetType() != typeof(System.DBNull) && o != null)
                    {
                        pe = (double)o;
                    }
                }
            }
            catch { }

            return pe;
        }
    }
}
