/*
 * Holds the simplified pipe sections of the current design area, converts them for display and
 * traces flow paths through them back to the supply node. read() loads pipes_simple into dt with
 * derived elevations, then convert() switches units and fills significantNodes. The properties
 * read and write whichever row the cursor points at, as set by setRow or setRowId.
 * createPrintout() rebuilds the node-to-pipe maps from dt, walks from each sprinkler and
 * fixed-flow node toward the supply, and stores each walk in paths. It depends on dt having been
 * loaded by read() first, and its maps and visit sets are shared state reset by buildMap().
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using BelsaVia;
using ZenbeRel;

namespace vCalcData
{
    public class SimplePipes
    {
        private DataRow row;
        public DataTable dt;
        /// <summary>
        /// Number of rows loaded by the last read(), or -1 when the design area is invalid or the
        /// query failed.
        /// </summary>
        public long Count;
        /// <summary>
        /// Every property goes through the cursor row; setting one changes the DataRow in dt, and
        /// nothing in this class writes dt back to the database.
        /// </summary>
        public long Id { get => (long)row["id"]; }
        public long StartId { get => (long)row["start"]; }
        public long EndId { get => (long)row["end"]; }
        public string StartNodeName { get => (string)row["startNodeName"]; set => row["startNodeName"] = value; }
        public string EndNodeName { get => (string)row["endNodeName"]; set => row["endNodeName"] = value; }
        public double PipeLength { get => (double)row["pipe_length"]; set => row["pipe_length"] = value; }
        public double EQL { get => (double)row["eql"]; set => row["eql"] = value; }
        public double Length { get => (double)row["length"]; set => row["length"] = value; }
        public double StartElevation { get => (double)row["start_elevation"]; set => row["start_elevation"] = value; }
        public double EndElevation { get => (double)row["end_elevation"]; set => row["end_elevation"] = value; }
        public string ScheduleGID { get => (string)row["schedule_gid"]; }
        public string Components { get => (string)row["components"]; }
        public string ScheduleName { get => (string)row["schedule"]; set => row["schedule"] = value; }
        public string DiameterName { get => (string)row["diameter"]; set => row["diameter"] = value; }
        public long SizeId { get => (long)row["size_id"]; }
        public long DesignAreaId { get => (long)row["design_area_id"]; }
        public double Flow { get => (double)row["flow"]; set => row["flow"] = value; }
        public double pf { get => (double)row["pf"]; set => row["pf"] = value; }
        public double pe { get => (double)row["pe"]; set => row["pe"] = value; }
        public double StartPressure { get => (double)row["start_pressure"]; set => row["start_pressure"] = value; }
        public double EndPRessure { get => (double)row["end_pressure"]; set => row["end_pressure"] = value; }
        public double Velocity { get => (double)row["velocity"]; set => row["velocity"] = value; }
        public double PumpEffect { get => (double)row["pump_effect"]; set => row["pump_effect"] = value; }
        public double CurveEffect { get => (double)row["curve_effect"]; set => row["curve_effect"] = value; }
        public double Reynolds { get => (double)row["re"]; set => row["re"] = value; }
        public double dw_f { get => (double)row["dw_f"]; }
        /// <summary>
        /// start_map and end_map index dt rows by their start and end node; a node shared by
        /// several pipes lists all of them.
        /// </summary>
        private Dictionary<long, List<DataRow>> start_map = new Dictionary<long, List<DataRow>>();
        private Dictionary<long, List<DataRow>> end_map = new Dictionary<long, List<DataRow>>();
        /// <summary>
        /// Keys are consecutive path numbers from createPrintout(); each list runs from the traced
        /// node toward the supply in walk order.
        /// </summary>
        public Dictionary<long, List<DataRow>> paths = new Dictionary<long, List<DataRow>>();
        /// <summary>
        /// Pipe ids already taken by a walk; a pipe in this set is not picked again.
        /// </summary>
        private HashSet<long> seen = new HashSet<long>();
        /// <summary>
        /// Pipe ids of walks that reached the supply; a later walk that touches one of them stops
        /// there.
        /// </summary>
        private HashSet<long> seenPathToSource = new HashSet<long>();

        public readonly string TableName = "pipes_simple";
        /// <summary>
        /// Every start and end node of the loaded rows maps to true, so only the set of keys
        /// carries information.
        /// </summary>
        public Dictionary<long, bool> significantNodes = new Dictionary<long, bool>();
        public SimplePipes()
        {
        }

        public void setRow(DataRow r)
        {
            row = r;
        }
        /// <summary>
        /// Leaves the cursor unchanged when no row has this id.
        /// </summary>
        public void setRow(long id)
        {
            foreach (DataRow d in dt.Rows)
            {
                if (id == (long)d["id"])
                {
                    row = d;
                    break;
                }
            }
        }
        /// <summary>
        /// Only the two node-name fields are handled. A changed name is passed to table.pipes with
        /// this row's start and end ids, and that call's result is returned. An unchanged name
        /// returns true without a call, and any other field or an unset cursor returns false. The
        /// row itself is not updated here.
        /// </summary>
        internal bool setFieldValue(string fieldName, object value)
        {
            if (row != null && (fieldName == "startNodeName" || fieldName == "endNodeName"))
            {
                if (!row[fieldName].Equals(value))
                {
                    return table.pipes.setSimpleSectionFieldValue(fieldName, value, StartId, EndId);
                }
                return true;
            }
            return false;
        }
        public void resetResults()
        {
            try
            {
                if (SqlUtils.Exists(this.TableName))
                {
                    // Removes rows of every design area, not only the current one.
                    SqlUtils.executeNonQuery("delete from pipes_simple");
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.ZenvizoCalc, "pipes_simple resetResults() error:" + ex.Message);
            }
        }

        public long read()
        {
            Count = 0;
            if (DesignAreas.isValidDesignArea == false)
            {
                Count = -1;
                return Count;
            }
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // Each elevation subquery prefers a pipe starting at the node, then a pipe
                    // ending there, then the node_names elevation, and ORDER BY priority LIMIT 1
                    // keeps the first found. diameter is an empty placeholder that convert() fills
                    // from metricName or imperialName. Inner joins leave out sections without a
                    // node name, component or size row.
                    cmd.CommandText = @"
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
                    SQLiteParameter m_idParam = cmd.Parameters.Add("design_area_id", DbType.String);
                    m_idParam.Value = table.designAreas.Id;

                    SQLiteDataReader reader = cmd.ExecuteReader();
                    // dt is cleared and refilled rather than replaced, so existing references to
                    // it stay valid.
                    if (dt == null)
                    {
                        dt = new DataTable();
                    }
                    else
                    {
                        dt.Clear();
                    }
                    dt.Load(reader);
                }
            }
            catch
            {
                Count = -1;
                return Count;
            }
            // After this call dt holds display units, not the stored ones; convert() runs only
            // here, right after a fresh load, so no row is converted twice.
            convert();
            Count = dt.Rows.Count;
            return Count;
        }

        public void updateNodeNames()
        {
            // Names come from table.nodeNames rather than the database join, and the loop leaves
            // the cursor on the last row.
            foreach (DataRow row in dt.Rows)
            {
                setRow(row);
                StartNodeName = table.nodeNames.getNodeName(StartId);
                EndNodeName = table.nodeNames.getNodeName(EndId);
            }
        }
        /// <summary>
        /// Picks the next pipe for a walk at this node: among unvisited pipes touching it, the one
        /// with the largest absolute flow, with ties going to the first found. If any touching pipe
        /// belongs to a walk that already reached the supply, it returns null and marks nothing,
        /// ending the walk where it joins. Example: node 3 touches pipe A (flow -30) and pipe B
        /// (flow 20), neither seen nor traced; A wins since 30 &gt; 20, and A is added to seen.
        /// </summary>
        private DataRow getSignificantRow(long node)
        {
            DataRow retRow = null;
            List<DataRow> rows = new List<DataRow>();
            if (this.start_map.ContainsKey(node))
            {
                rows.AddRange(this.start_map[node]);
            }
            if (this.end_map.ContainsKey(node))
            {
                rows.AddRange(this.end_map[node]);
            }
            bool downstreamOfNode = false;
            foreach (DataRow row in rows)
            {
                if (seenPathToSource.Contains((long)row["id"]))
                {
                    downstreamOfNode = true;
                }
                if (!seen.Contains((long)row["id"]))
                {
                    if (retRow == null)
                    {
                        retRow = row;
                    }
                    else
                    {
                        if (Math.Abs((double)row["flow"]) > Math.Abs((double)retRow["flow"]))
                        {
                            retRow = row;
                        }
                    }
                }
            }
            if ((retRow != null) && !downstreamOfNode)
            {
                seen.Add((long)retRow["id"]);
            }
            if (retRow != null && downstreamOfNode)
            {
                retRow = null;
            }
            return retRow;
        }
        /// <summary>
        /// Resets all walk state, so every createPrintout() starts fresh; it also leaves the cursor
        /// on the last row of dt.
        /// </summary>
        private void buildMap()
        {
            start_map.Clear();
            end_map.Clear();
            paths.Clear();
            seen.Clear();
            seenPathToSource.Clear();

            foreach (DataRow row in dt.Rows)
            {
                setRow(row);

                long start = (long)row["start"];
                long end = (long)row["end"];
                if (!start_map.ContainsKey(start))
                {
                    start_map[start] = new List<DataRow> { row };
                }
                else
                {
                    start_map[start].Add(row);
                }

                if (!end_map.ContainsKey(end))
                {
                    end_map[end] = new List<DataRow> { row };
                }
                else
                {
                    end_map[end].Add(row);
                }
            }
        }
        /// <summary>
        /// Int64.MinValue means the current design area. Sprinkler nodes are traced first in
        /// ascending real_flow, then fixed-flow nodes in ascending pressure, and the path counter
        /// carries over so numbering is continuous across both.
        /// </summary>
        public void createPrintout(long designAreaId = Int64.MinValue)
        {
            if (designAreaId == Int64.MinValue)
            {
                designAreaId = table.designAreas.Id;
            }
            // The second query loads into a fresh table, so only the fixed-flow rows are traced
            // by it.
            DataTable tmp = new DataTable();

            buildMap();
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {

                cmd.CommandText = "select node,real_flow,design_area_id  from sprinklers where design_area_id=:design_area_id order by real_flow ASC ";
                SQLiteParameter m_idParam = cmd.Parameters.Add("design_area_id", DbType.Int32);
                m_idParam.Value = designAreaId;

                SQLiteDataReader reader = cmd.ExecuteReader();

                tmp.Load(reader);
                if (tmp.Rows.Count == 0)
                {
                    log.warn(log.eApp.ZenvizoCalc, "orderDataTable() No results from sprinklers");
                }
                long path = 0;
                path = processRows(tmp, path);

                // Fixed-flow nodes are taken where they are a pipe endpoint with results in this
                // design area; GROUP BY drops repeated node and pressure pairs, but a node with
                // two different pressures is listed twice.
                cmd.CommandText = @"SELECT node FROM 
                                    (SELECT p.start as node, start_pressure as pressure FROM pipes_results pr JOIN pipes p on p.id = pr.pipes_id WHERE design_area_id = :design_area_id AND p.start IN(select node from fixed_flows)
                                    UNION ALL
                                    SELECT p.end as node, end_pressure as pressure FROM pipes_results pr JOIN pipes p on p.id = pr.pipes_id WHERE design_area_id = :design_area_id AND p.end IN(select node from fixed_flows))
                                    GROUP BY node,pressure ORDER BY pressure ASC;";
                // The parameter above still holds the designAreaId argument.
                reader = cmd.ExecuteReader();

                tmp = new DataTable();
                tmp.Load(reader);
                if (tmp.Rows.Count == 0)
                {
                    log.warn(log.eApp.ZenvizoCalc, "orderDataTable() No results from fixed_flows");
                }
                path = processRows(tmp, path);
                // processRows creates an empty list for each node before walking it and advances
                // the number only after a non-empty walk, so the last key can hold an empty list;
                // it is removed here.
                if (paths.ContainsKey(path)){
                    if (paths[path].Count == 0)
                    {
                        paths.Remove(path);
                    }
                }
            }

        }

        /// <summary>
        /// Returns the next unused path number. Example with supply node 1: a sprinkler at node 7
        /// with pipes A (7 to 3) and B (3 to 1) takes A, then B, reaches node 1 and stores path 0 =
        /// [A, B], with both marked as traced. A second sprinkler at node 8 with pipe C (8 to 3)
        /// takes C, then at node 3 finds traced A, stops, and stores path 1 = [C] without marking
        /// it.
        /// </summary>
        private long processRows(DataTable dts, long path)
        {
            foreach (DataRow row in dts.Rows)
            {
                paths[path] = new List<DataRow>();
                long with_node = (long)row["node"];
                DataRow r = null;
                do
                {
                    r = getSignificantRow(with_node);
                    if (r == null)
                    {
                        break;
                    }
                    long start = (long)r["start"];
                    long end = (long)r["end"];
                    // Moves to the far end of the chosen pipe, whichever way the pipe is oriented.
                    if (start == with_node)
                    {
                        with_node = end;
                    }
                    else
                    {
                        with_node = start;
                    }
                    paths[path].Add(r);
                } while (with_node != table.supply.NodeId);
                // r is non-null only when the loop ended by reaching the supply, so walks that end
                // at a dead end or a join are not marked as traced.
                if (r != null)
                {
                    seenPathToSource.UnionWith(paths[path].Select(x => (long)x["id"]));
                }
                if (paths[path].Count > 0)
                {
                    path += 1;
                }
            }
            return path;
        }
        /// <summary>
        /// Stored values are imperial. When metric display is on, lengths, elevations and velocity
        /// go to metres, flow to L/min, and pressures to bar, and an empty value stays empty;
        /// otherwise only the imperial diameter name is set.
        /// </summary>
        private void convert()
        {
            // Rebuilt on each read from the rows as loaded.
            significantNodes.Clear();
            try
            {
                foreach (DataRow row in dt.Rows)
                {
                    setRow(row);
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
                    {
                        if (ConvertMetricImperial.convert)
                        {
                            DiameterName = row["metricName"] as string;
                        }
                        else
                        {
                            DiameterName = row["imperialName"] as string;
                            continue;
                        }

                        if (row["pipe_length"] != DBNull.Value) PipeLength = ConvertMetricImperial.FtoM(PipeLength, false);
                        if (row["eql"] != DBNull.Value) EQL = ConvertMetricImperial.FtoM(EQL, false);
                        if (row["length"] != DBNull.Value) Length = ConvertMetricImperial.FtoM(Length, false);
                        if (row["start_elevation"] != DBNull.Value) StartElevation = ConvertMetricImperial.FtoM(StartElevation, false);
                        if (row["end_elevation"] != DBNull.Value) EndElevation = ConvertMetricImperial.FtoM(EndElevation, false);
                        if (row["flow"] != DBNull.Value) Flow = ConvertMetricImperial.gpmToLpm(Flow, true);
                        if (row["pf"] != DBNull.Value) pf = ConvertMetricImperial.psiToBar(pf);
                        if (row["pe"] != DBNull.Value) pe = ConvertMetricImperial.psiToBar(pe);
                        if (row["start_pressure"] != DBNull.Value) StartPressure = ConvertMetricImperial.psiToBar(StartPressure);
                        if (row["end_pressure"] != DBNull.Value) EndPRessure = ConvertMetricImperial.psiToBar(EndPRessure);
                        if (row["velocity"] != DBNull.Value) Velocity = ConvertMetricImperial.FtoM(Velocity, false);
                        if (row["pump_effect"] != DBNull.Value) PumpEffect = ConvertMetricImperial.psiToBar(PumpEffect);
                        if (row["curve_effect"] != DBNull.Value) CurveEffect = ConvertMetricImperial.psiToBar(CurveEffect);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first matching elevation in row order, in display units after convert(). A
        /// row whose start matches but has no start elevation is skipped without checking its end.
        /// A result of 0 means no elevation was found and cannot be told apart from an elevation of
        /// zero.
        /// </summary>
        public double getElevationOfNode(long node_id)
        {
            foreach (DataRow row in dt.Rows)
            {
                if (row["start"].GetType() != typeof(System.DBNull) && (long)row["start"] == node_id)
                {
                    if (row["start_elevation"].GetType() != typeof(System.DBNull))
                    {
                        return (double)row["start_elevation"];
                    }
                }
                else
                {
                    if (row["end"].GetType() != typeof(System.DBNull) && (long)row["end"] == node_id)
                    {
                        if (row["end_elevation"].GetType() != typeof(System.DBNull))
                        {
                            return (double)row["end_elevation"];
                        }
                    }
                }
            }
            return 0;
        }
        /// <summary>
        /// True when any loaded row starts or ends at the node.
        /// </summary>
        public bool findNode(long nodeId)
        {
            foreach (DataRow row in dt.Rows)
            {
                if (nodeId == (long)row["end"] || nodeId == (long)row["start"])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Leaves the cursor on the matching row, or on the first row when none matches, so dt must
        /// hold at least one row.
        /// </summary>
        public void setRowId(long id)
        {
            foreach (DataRow row in dt.Rows)
            {
                this.row = row;
                if (Id == id)
                {
                    return;
                }
            }
            this.row = dt.Rows[0];
        }
        /// <summary>
        /// Sums pump_effect from the database for the given area, so the result is in stored units
        /// even when dt holds converted values. SUM over no rows gives NULL, which arrives as
        /// DBNull and leaves 0; any error also returns 0.
        /// </summary>
        public Double GetTotalPumpEffect(long designAreaId)
        {
            double val = 0;
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "select SUM(pump_effect) from pipes_simple where design_area_id = :design_area_id";
                    SQLiteParameter m_idParam = cmd.Parameters.Add("design_area_id", DbType.Int32);
                    m_idParam.Value = designAreaId;

                    {
                        var ret = cmd.ExecuteScalar();
                        if (ret == null)
                        {
                            return val;
                        }
                        if (ret.GetType() != typeof(System.DBNull) && ret!=null)
                        {
                            val = (double)ret;
                        }
                    }
                }
            }
            catch
            {
            }
            return val;
        }

    }
}
