/*
 * Reads the project's pipes table grouped into bulk rows and writes edits from those rows back to
 * every pipe in a group. Each bulk row carries a comma-joined list of pipe ids in its "bulk"
 * column, and every write path runs that list through sanitizeIds before it goes into an SQL IN
 * clause. Lengths and elevations are stored in feet; read converts them to metres for display when
 * metric mode is on, and the write paths pass input through MtoF. After a write, the static
 * bulkPipeChangedEvent fires, and most paths also mark the hydraulic calculation out of date so
 * callers know to re-read and recalculate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using Tables;
using static vCalcData.Pipes;

namespace vCalcData
{   // view of pipes grouped by lengths, components, cfactors
    /// <summary>
    /// Exposes one DataRow at a time through typed properties, plus methods that act on whole
    /// groups of pipe ids.
    /// </summary>
    public class BulkPipes
    {

        /// <summary>
        /// Cursor row for the properties below; convert points it at each row in turn, so after a
        /// read it is left on the last row of dt.
        /// </summary>
        private DataRow row;

        /// <summary>
        /// Pipe length column, in feet as loaded or in metres once convert has run in metric mode.
        /// </summary>
        public double PipeLength
        {
            get { return (double)row["pipe_length"]; }
            set { row["pipe_length"] = value; }
        }

        /// <summary>
        /// Equivalent length column, converted the same way as PipeLength.
        /// </summary>
        public double EQL
        {
            get { return (double)row["eql"]; }
            set { row["eql"] = value; }
        }

        /// <summary>
        /// Length column; the update statements keep it equal to eql plus pipe_length in the
        /// database.
        /// </summary>
        public double Length
        {
            get { return (double)row["length"]; }
            set { row["length"] = value; }
        }

        public double StartElevation
        {
            get { return (double)row["start_elevation"]; }
            set { row["start_elevation"] = value; }
        }
        public double EndElevation
        {
            get { return (double)row["end_elevation"]; }
            set { row["end_elevation"] = value; }
        }

        /// <summary>
        /// Read-only; the schedule id is changed through setSchedule or setBulkSchedule, which
        /// rewrite the dependent columns with it.
        /// </summary>
        public string ScheduleGID
        {
            get { return (string)row["schedule_gid"]; }
        }

        /// <summary>
        /// Read-only; components are rewritten through the schedule and size paths, not set
        /// directly.
        /// </summary>
        public string Components
        {
            get { return (string)row["components"]; }
        }

        public string ScheduleName
        {
            get { return (string)row["schedule_name"]; }
            set { row["schedule_name"] = value; }
        }

        /// <summary>
        /// Backed by the "diameter" column, which read selects as an empty string and convert fills
        /// with the metric or imperial size name.
        /// </summary>
        public string DiameterName
        {
            get { return (string)row["diameter"]; }
            set { row["diameter"] = value; }
        }
        
        /// <summary>
        /// Read-only; changed through setDiameter or setBulkDiameter.
        /// </summary>
        public long SizeId
        {
            get { return (long)row["size_id"]; }
        }

        /// <summary>
        /// Result of the last read; the same instance is cleared and reloaded rather than replaced,
        /// so any holder of this reference sees the new rows.
        /// </summary>
        public DataTable dt;
        bool groupByElevation;
        bool groupByDirection;

        /// <summary>
        /// Static event, so every subscriber is notified of a change made through any instance.
        /// </summary>
        public delegate void bulkPipeChangedEventDelegate();
        public static event bulkPipeChangedEventDelegate bulkPipeChangedEvent;
        /// <summary>
        /// Re-runs read at once, so dt reflects the new grouping before the method returns.
        /// </summary>
        public void setGroupByElevation(bool val)
        {
            groupByElevation = val;
            read();
        }
        /// <summary>
        /// Re-runs read at once with direction added to or removed from the GROUP BY list.
        /// </summary>
        public void setGroupByDirection(bool val)
        {
            groupByDirection = val;
            read(); 
        }
        public BulkPipes()
        {

        }
        /// <summary>
        /// Applies a grid edit to one bulk row and then to all pipes listed in that row's "bulk"
        /// column; only the three numeric columns in the switch reach the database, and other field
        /// names change just the grid row.
        /// </summary>
        public void setValues(DataRow r, string fieldName, string newVal)
        {
            // An unchanged value returns early, so no database write, event or recalculation flag
            // happens.
            if (r[fieldName].ToString().Equals(newVal)) return;

            // Kept so the grid cell can be restored if the new text is rejected.
            object oldVal = r[fieldName];
            r[fieldName] = newVal;

            // A value that fails double.Parse puts the previous value back in the grid row, and
            // the database is left as it was.
            try
            {
                switch (fieldName)
                {
                    case "pipe_length":
                        updatePipeLength((string)r["bulk"], double.Parse(newVal));
                        break;
                    case "start_elevation":
                        updateStartElevation((string)r["bulk"], double.Parse(newVal));
                        break;
                    case "end_elevation":
                        updateEndElevation((string)r["bulk"], double.Parse(newVal));
                        break;

                }
            }
            catch
            {
                r[fieldName] = oldVal;
                return;
            }

            bulkChangedEvent();
            // Any accepted edit makes the previous hydraulic results stale.
            vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;
        }

        /// <summary>
        /// Keeps only the entries that parse as long and rebuilds the list from the parsed numbers,
        /// so only digits, signs and commas reach the SQL text. For example, " 12, x,7" becomes
        /// "12,7". Null or empty input returns an empty string.
        /// </summary>
        private static string sanitizeIds(string ids)
        {
            if (string.IsNullOrEmpty(ids)) return "";

            List<string> list = new List<string>();
            foreach (string s in ids.Split(','))
            {
                if (long.TryParse(s.Trim(), out long id))
                {
                    list.Add(id.ToString());
                }
            }
            return string.Join(",", list);
        }

        /// <summary>
        /// Sets the same pipe length on every listed pipe and recomputes length from each pipe's
        /// own eql in the same statement, so length stays eql plus pipe_length. The input goes
        /// through MtoF before it is stored.
        /// </summary>
        public void updatePipeLength (string pipe_ids, double newVal)
        {
            pipe_ids = sanitizeIds(pipe_ids);
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = "UPDATE pipes SET pipe_length = :newVal, length = eql + :addVal WHERE id IN (" + pipe_ids + "); ";
                    // Both parameters carry the same converted value: one is stored as pipe_length
                    // and the other is added to eql to give length.
                    command.Parameters.Add("newVal", DbType.Double).Value = BelsaVia.ConvertMetricImperial.MtoF(newVal);
                    command.Parameters.Add("addVal", DbType.Double).Value = BelsaVia.ConvertMetricImperial.MtoF(newVal);
                    command.ExecuteNonQuery();
                }
            }
            catch { }

            // Raised even when the update threw, because the catch above swallows the error.
            bulkChangedEvent();
        }
        /// <summary>
        /// Writes the new start elevation to each listed pipe, then copies it to the node_names
        /// rows of those pipes' start nodes, so pipe and node elevations agree.
        /// </summary>
        private void updateStartElevation(string pipe_ids, double newVal)
        {
            pipe_ids = sanitizeIds(pipe_ids);
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = "UPDATE pipes SET start_elevation = :newVal WHERE id IN (" + pipe_ids + "); ";

                    command.Parameters.Add("newVal", DbType.Double).Value = BelsaVia.ConvertMetricImperial.MtoF(newVal);

                    command.ExecuteNonQuery();

                    // The subquery picks the start node of each listed pipe; this runs after the
                    // pipes update but does not depend on it, since it uses the new value
                    // directly.
                    command.CommandText = "UPDATE node_names SET elevation = :newVal WHERE node IN (SELECT start FROM pipes WHERE id IN (" + pipe_ids + "));";

                    command.Parameters.Add("newVal", DbType.Double).Value = BelsaVia.ConvertMetricImperial.MtoF(newVal);

                    command.ExecuteNonQuery();
                }
            }
            catch { }

            bulkChangedEvent();

        }

        /// <summary>
        /// Mirror of updateStartElevation for the end of each pipe and its end node.
        /// </summary>
        private void updateEndElevation(string pipe_ids, double newVal)
        {
            pipe_ids = sanitizeIds(pipe_ids);
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = "UPDATE pipes SET end_elevation = :newVal WHERE id IN (" + pipe_ids + "); ";

                    command.Parameters.Add("newVal", DbType.Double).Value = BelsaVia.ConvertMetricImperial.MtoF(newVal);

                    command.ExecuteNonQuery();

                    // Selects the end node of each listed pipe so that node's elevation matches
                    // the new end_elevation.
                    command.CommandText = "UPDATE node_names SET elevation = :newVal WHERE node IN (SELECT end FROM pipes WHERE id IN (" + pipe_ids + "));";
                    command.Parameters.Add("newVal", DbType.Double).Value = BelsaVia.ConvertMetricImperial.MtoF(newVal);

                    command.ExecuteNonQuery();
                }
            }
            catch { }

            bulkChangedEvent();

        }

        /// <summary>
        /// Deletes every pipe whose id is in the list; the event and the out-of-date flag are set
        /// whether or not the delete succeeded.
        /// </summary>
        public void deleteBulkPipes(string pipe_ids)
        {
            pipe_ids = sanitizeIds(pipe_ids);
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = "DELETE FROM pipes WHERE id IN (" + pipe_ids + "); ";

                    command.ExecuteNonQuery();
                }
            }
            catch { }
            bulkChangedEvent();
            vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;

        }

        /// <summary>
        /// Sets direction and the x, y and z components on every listed pipe and derives
        /// end_elevation from start_elevation and pipe_length. Then it carries the new end
        /// elevations one step downstream to connected pipes and to node elevations. The three
        /// statements must run in this order, because the later two read the end_elevation values
        /// written by the first.
        /// </summary>
        public void setDirection(Pipes.XYZ xyz, string direction, string pipe_ids)
        {
            pipe_ids = sanitizeIds(pipe_ids);
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {

                    // Vertical up: end is above start by the pipe length. For example, a start of
                    // 10 with a pipe_length of 3 gives an end of 13.
                    if (direction == "+Z")
                    {
                        command.CommandText = "UPDATE pipes SET direction = :direction, x = :x, y = :y, z = :z, end_elevation = start_elevation + pipe_length WHERE id IN (" + pipe_ids + "); ";
                        command.Parameters.Add("direction", DbType.String).Value = direction;
                        command.Parameters.Add("x", DbType.Double).Value = xyz.X;
                        command.Parameters.Add("y", DbType.Double).Value = xyz.Y;
                        command.Parameters.Add("z", DbType.Double).Value = xyz.Z;

                    }
                    else if (direction == "-Z")
                    {
                        command.CommandText = "UPDATE pipes SET direction = :direction, x = :x, y = :y, z = :z, end_elevation = start_elevation - pipe_length WHERE id IN (" + pipe_ids + "); ";
                        command.Parameters.Add("direction", DbType.String).Value = direction;
                        command.Parameters.Add("x", DbType.Double).Value = xyz.X;
                        command.Parameters.Add("y", DbType.Double).Value = xyz.Y;
                        command.Parameters.Add("z", DbType.Double).Value = xyz.Z;

                    }
                    else
                    {
                        command.CommandText = "UPDATE pipes SET direction = :direction, x = :x, y = :y, z = :z, end_elevation = start_elevation WHERE id IN (" + pipe_ids + "); ";
                        command.Parameters.Add("direction", DbType.String).Value = direction;
                        command.Parameters.Add("x", DbType.Double).Value = xyz.X;
                        command.Parameters.Add("y", DbType.Double).Value = xyz.Y;
                        command.Parameters.Add("z", DbType.Double).Value = xyz.Z;

                    }


                    command.ExecuteNonQuery();
                    
                    //update start_elevation to previous pipe end_elevation
                    command.CommandText = "UPDATE pipes SET start_elevation = COALESCE((SELECT end_elevation FROM pipes p WHERE p.end = pipes.start AND p.id IN (" + pipe_ids + ")), start_elevation); ";
                    command.ExecuteNonQuery();
                    
                    //update node_names elevation to new end_elevation
                    command.CommandText = "UPDATE node_names SET elevation = COALESCE((SELECT end_elevation FROM pipes p WHERE p.end = node AND p.id IN (" + pipe_ids + ")), elevation); ";
                    command.ExecuteNonQuery();

                }
            }
            catch { }

            bulkChangedEvent();
            vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;
        }

        /// <summary>
        /// Changes only the size: the schedule name and id come from the row, and setFullValues
        /// rewrites the whole group.
        /// </summary>
        public void setDiameter(long sizeId, string diameterName, DataRow r)
        {
            string scheduleName = (string)r["schedule"];
            string schedGID = (string)r["schedule_gid"];

            setFullValues(scheduleName, schedGID, sizeId, diameterName, r);
        }

        /// <summary>
        /// Changes only the schedule: the size id and diameter name come from the row and are
        /// passed on unchanged.
        /// </summary>
        public void setSchedule(string scheduleName, string scheduleGID, DataRow r)
        {
            long sizeId = (long)r["size_id"];
            string diameterName = (string)r["diameter"];

            setFullValues(scheduleName, scheduleGID, sizeId, diameterName, r);
        }

        /// <summary>
        /// Applies one size to many drawn pipes, one pipe id per row, keeping each pipe's own
        /// schedule. Notification and the out-of-date flag happen once, after the loop.
        /// </summary>
        public void setBulkDiameter(long sizeId, List<vCalc.Managers.DrawPipe> rows)
        {
            foreach (vCalc.Managers.DrawPipe p in rows)
            {
                DataRow r = p.r;

                string schedGID = (string)r["schedule_gid"];

                setBulkFullValues(schedGID, sizeId, r);
            }
            
            bulkChangedEvent();
            vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;
        }

        /// <summary>
        /// Applies one schedule to many drawn pipes, keeping each pipe's own size id; it notifies
        /// once after the loop, like setBulkDiameter.
        /// </summary>
        public void setBulkSchedule(string scheduleGID, List<vCalc.Managers.DrawPipe> rows)
        {
            foreach (vCalc.Managers.DrawPipe p in rows)
            {
                DataRow r = p.r;
                long sizeId = (long)r["size_id"];


                setBulkFullValues(scheduleGID, sizeId, r);
            }
            
            bulkChangedEvent();
            vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;

        }
        /// <summary>
        /// Recomputes the schedule- and size-dependent columns for the single pipe whose id is in
        /// the row. It reads the schedule's name, roughness, C-factor and dry-pipe flag from
        /// table.components, then the size entry from table.eqlCurve, then lets table.pipes.setVals
        /// derive components, curves, eql and check valve count before writing one UPDATE. Any
        /// failure skips this pipe silently, and no event is raised here.
        /// </summary>
        private void setBulkFullValues(string scheduleGID, long sizeId, DataRow r)
        {
            try
            {
                string components = (string)r["components"];
                string componentIds = (string)r["components_ids"];
                string curves = (string)r["curves"];
                string flexGidLen = (string)r["flex_gid_len"];
                long id = (long)r["id"];


                // Must come before the property reads below, which take their values from the
                // record this call loads.
                table.components.read(scheduleGID);
                string scheduleName = table.components.Name;
                // Roughness is held in millimetres by the components table and stored in inches on
                // the pipe.
                double roughness = BelsaVia.ConvertMetricImperial.MmToInch(table.components.Roughness);
                long cFactor = table.components.CFactor;
                long dryPipe = table.components.DryPipe;

                double diameter = 0;
                string diameterName = "";

                // With no matching row, diameter stays 0 and the diameter name stays empty.
                table.eqlCurve.read(scheduleGID, sizeId);
                if (table.eqlCurve.dt.Rows.Count > 0)
                {
                    diameter = table.eqlCurve.Eql;
                    diameterName = table.eqlCurve.SizeText;
                }

                double length = 0;
                double eql = 0;
                long checkValveQty = 0;

                // componentIds, components and curves are passed by ref, so the values written
                // below are the ones setVals returns, not the ones read from the row.
                table.pipes.setVals(id, ref componentIds, ref components, sizeId, cFactor, diameter, out length, out eql, ref curves, ref checkValveQty, flexGidLen);
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // length is computed in SQL as the new eql plus the pipe's existing
                    // pipe_length, matching the rule kept by updatePipeLength.
                    command.CommandText = "UPDATE pipes SET length = :eql + pipe_length, diameter = :diameter, cfactor = :cfactor, roughness = :roughness,\r\n" +
                        "                    curves = :curves, eql = :eql, size_id = :size_id, diameter_name = :diameter_name, components = :components, schedule_name = :schedule_name,\r\n" +
                        "                    check_valve = :check_valve, schedule_gid = :schedule_gid, flex_gid_len = :flex_gid_len, dry_pipe = :dry_pipe  \r\n" +
                        "                    WHERE id = :id;";

                    command.Parameters.Add("eql", DbType.Double).Value = eql;
                    command.Parameters.Add("diameter", DbType.Double).Value = diameter;
                    command.Parameters.Add("cfactor", DbType.Int64).Value = cFactor;
                    command.Parameters.Add("roughness", DbType.Double).Value = roughness;
                    command.Parameters.Add("size_id", DbType.Int64).Value = sizeId;
                    command.Parameters.Add("curves", DbType.String).Value = curves;
                    command.Parameters.Add("diameter_name", DbType.String).Value = diameterName;
                    command.Parameters.Add("components", DbType.String).Value = components;
                    command.Parameters.Add("schedule_name", DbType.String).Value = scheduleName;
                    command.Parameters.Add("check_valve", DbType.Int64).Value = checkValveQty;
                    command.Parameters.Add("schedule_gid", DbType.String).Value = scheduleGID;
                    command.Parameters.Add("flex_gid_len", DbType.String).Value = flexGidLen;
                    command.Parameters.Add("dry_pipe", DbType.Int64).Value = dryPipe;
                    command.Parameters.Add("id", DbType.Int64).Value = id;
                    command.ExecuteNonQuery();
                }
            }
            catch { }
        }

        /// <summary>
        /// Group version of setBulkFullValues: values are derived once, from the first pipe id in
        /// the row's "bulk" list, and the same components, curves, eql and check valve count are
        /// written to every pipe in the group. The schedule and diameter names come from the caller
        /// rather than from the lookup tables.
        /// </summary>
        private void setFullValues(string scheduleName, string scheduleGID, long sizeId, string diameterName, DataRow r)
        {
            try
            {
                string pipeIds = (string)r["bulk"];
                string components = (string)r["components"];
                string componentIds = (string)r["components_ids"];
                string curves = (string)r["curves"];
                string flexGidLen = (string)r["flex_gid_len"];

                string[] ids = pipeIds.Split(',');
                // Split always returns at least one element, so a list with no usable ids is
                // handled by the TryParse below, which leaves pipeId at 0.
                if (ids.Length == 0) return;

                table.components.read(scheduleGID);
                double roughness = BelsaVia.ConvertMetricImperial.MmToInch(table.components.Roughness);
                long cFactor = table.components.CFactor;
                long dryPipe = table.components.DryPipe;

                double diameter = 0;
                table.eqlCurve.read(scheduleGID, sizeId);
                if (table.eqlCurve.dt.Rows.Count > 0)
                {
                    diameter = table.eqlCurve.Eql;
                }

                // The first id stands for the whole group, since every pipe in a bulk row shares
                // its schedule, size, components and flex values through the GROUP BY in read.
                long.TryParse(ids[0], out long pipeId); //initial pipe id to read components/curves

                double length = 0;
                double eql = 0;
                long checkValveQty = 0;

                table.pipes.setVals(pipeId, ref componentIds, ref components, sizeId, cFactor, diameter, out length, out eql, ref curves, ref checkValveQty, flexGidLen);
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = "UPDATE pipes SET length = :eql + pipe_length, diameter = :diameter, cfactor = :cfactor, roughness = :roughness,\r\n" +
                        "                    curves = :curves, eql = :eql, size_id = :size_id, diameter_name = :diameter_name, components = :components, schedule_name = :schedule_name,\r\n" +
                        "                    check_valve = :check_valve, schedule_gid = :schedule_gid, flex_gid_len = :flex_gid_len, dry_pipe = :dry_pipe  \r\n" +
                        "                    WHERE id IN (" + sanitizeIds(pipeIds) + ");";

                    command.Parameters.Add("eql", DbType.Double).Value = eql;
                    command.Parameters.Add("diameter", DbType.Double).Value = diameter;
                    command.Parameters.Add("cfactor", DbType.Int64).Value = cFactor;
                    command.Parameters.Add("roughness", DbType.Double).Value = roughness;
                    command.Parameters.Add("size_id", DbType.Int64).Value = sizeId;
                    command.Parameters.Add("curves", DbType.String).Value = curves;
                    command.Parameters.Add("diameter_name", DbType.String).Value = diameterName;
                    command.Parameters.Add("components", DbType.String).Value = components;
                    command.Parameters.Add("schedule_name", DbType.String).Value = scheduleName;
                    command.Parameters.Add("check_valve", DbType.Int64).Value = checkValveQty;
                    command.Parameters.Add("schedule_gid", DbType.String).Value = scheduleGID;
                    command.Parameters.Add("flex_gid_len", DbType.String).Value = flexGidLen;
                    command.Parameters.Add("dry_pipe", DbType.Int64).Value = dryPipe;
                    command.ExecuteNonQuery();
                }
            }
            catch { }

            bulkChangedEvent();
            vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;

        }


        /// <summary>
        /// Null-conditional invoke, so nothing happens when there are no subscribers.
        /// </summary>
        private void bulkChangedEvent()
        {
            bulkPipeChangedEvent?.Invoke();
        }

        /// <summary>
        /// Loads one row per group of pipes that share schedule, size, pipe length rounded to two
        /// places, component ids and flex values, and optionally direction and both elevations. It
        /// returns the row count, or -1 if the query fails, in which case convert is not run. The
        /// non-grouped columns take their values from one pipe in each group, and "bulk" lists all
        /// ids in the group.
        /// </summary>
        public long read()
        {
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = "\r\n" +
                        "                    SELECT count(*) AS qty, c.name AS schedule, '' AS diameter, s.imperial_desc AS imperialName, s.metric_desc AS metricName,\r\n" +
                        "                    length, pipe_length, eql, components, direction, start_elevation, end_elevation, GROUP_CONCAT(p.id) AS bulk, p.schedule_gid, p.size_id,\r\n" +
                        "                    components_ids, curves, p.flex_gid_len\r\n" +
                        "                    FROM pipes p\r\n" +
                        "                    JOIN components c ON c.gid = p.schedule_gid\r\n" +
                        "                    JOIN sizes2 s ON s.id = p.size_id\r\n" +
                        "                    GROUP BY schedule_gid, size_id, ROUND(pipe_length,2), components_ids, p.flex_gid_len";

                    // Appended after the base GROUP BY list, so the clause must stay last in the
                    // base query.
                    if (groupByDirection)
                    {
                        command.CommandText += ", direction";
                    }

                    if (groupByElevation)
                    {
                        command.CommandText += ", start_elevation, end_elevation";
                    }

                    command.CommandText += ";";


                    // The reader is consumed fully by dt.Load below.
                    SQLiteDataReader reader = command.ExecuteReader();

                    if (dt == null)
                    {
                        dt = new DataTable();
                    }
                    else
                    {
                        // Clear keeps the existing columns and removes the rows, so the reload
                        // fits the same schema.
                        dt.Clear();
                    }

                    dt.Load(reader);

                }

            }
            catch { return -1; }

            convert();
            return dt.Rows.Count;
        }

        /// <summary>
        /// Fills the diameter column of each row with the size name for the current unit mode. In
        /// metric mode it also converts the five length and elevation columns from feet to metres
        /// in place. Imperial rows skip the conversion through continue, since stored values are
        /// already in feet. A row that fails the cast is left as it is and the loop goes on.
        /// </summary>
        private void convert()
        {
            try
            {
                foreach (DataRow r in dt.Rows)
                {
                    try
                    {
                    // Points the properties at this row so the assignments below write into it.
                    row = r;

                    if (BelsaVia.ConvertMetricImperial.convert)
                    {
                        DiameterName = (string)r["metricName"];
                    }
                    else
                    {
                        DiameterName = (string)r["imperialName"];
                        continue;
                    }
                    PipeLength = BelsaVia.ConvertMetricImperial.FtoM(PipeLength);
                    EQL = BelsaVia.ConvertMetricImperial.FtoM(EQL);
                    Length = BelsaVia.ConvertMetricImperial.FtoM(Length);

                    StartElevation = BelsaVia.ConvertMetricImperial.FtoM(StartElevation);
                    EndElevation = BelsaVia.ConvertMetricImperial.FtoM(EndElevation);
                    }
                    catch { }


                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes every pipe that has no pipes_results row with an absolute real_flow of at least
        /// 0.005, including pipes that have no results at all. It returns the number of rows
        /// deleted, or 0 if the delete fails.
        /// </summary>
        public long DeleteNonFlowingPipes()
        {
            long rows = 0;
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = "DELETE FROM pipes WHERE id NOT IN (SELECT DISTINCT(pipes_id) FROM pipes_results WHERE ABS(real_flow) >= .005);";

                    rows = command.ExecuteNonQuery();
                }
            }
            catch
            {
                
            }

            bulkChangedEvent();
            vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;

            return rows;
        }

        /// <summary>
        /// Counts the pipes the delete above would remove, using the same 0.005 threshold; it
        /// returns 0 on a null result or an error.
        /// </summary>
        public long GetDistinctNonFlowingPipeCount()
        {
            long rows = 0;
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = "SELECT COUNT(*) FROM pipes p WHERE p.id NOT IN (SELECT DISTINCT(pipes_id) FROM pipes_results WHERE ABS(real_flow) >= .005);";

                    object rowsObj = command.ExecuteScalar();
                    if (rowsObj == null)
                    {
                        return rows;
                    }

                    // COUNT(*) gives a long in SQLite; the DBNull check keeps the cast from
                    // throwing if no value comes back.
                    if (rowsObj.GetType() != typeof(DBNull) && rowsObj != null)
                    {
                        rows = (long)rowsObj;
                    }
                }
            }
            catch
            {

            }


            return rows;
        }

        /// <summary>
        /// Complement of the count above: pipes with at least one result row at or above the
        /// threshold. Together the two counts cover every pipe.
        /// </summary>
        public long GetDistinctFlowingPipeCount()
        {
            long rows = 0;
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = "SELECT COUNT(*) FROM pipes p WHERE p.id IN (SELECT DISTINCT(pipes_id) FROM pipes_results WHERE ABS(real_flow) >= .005);";

                    object rowsObj = command.ExecuteScalar();
                    if (rowsObj == null)
                    {
                        return rows;
                    }

                    if (rowsObj.GetType() != typeof(DBNull) && rowsObj != null)
                    {
                        rows = (long)rowsObj;
                    }
                }
            }
            catch
            {

            }

            return rows;
        }
    }
}
