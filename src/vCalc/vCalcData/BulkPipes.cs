/*
 * Shows the project's pipes grouped into bulk rows, so that many matching pipes can be edited at
 * once, and writes those edits back to the SQLite project database. read builds a grouped query
 * and loads it into dt. convert then fills the diameter text and, in metric mode, converts lengths
 * in place; the row-backed properties act on whichever row convert last visited. Each edit method
 * rewrites the pipes table (and for elevations node_names) for the comma-separated ids in a row's
 * bulk column, then raises the static change event. Edits made through setValues, the schedule,
 * diameter, direction and delete methods also mark the hydraulic calculation out of date. Database
 * errors are swallowed throughout.
 */
using System;
using System.Data;
using System.Data.SQLite;
using BelsaVia;
using vCalc.Calculations;
using vCalc.Managers;

namespace vCalcData
{
    public class BulkPipes
    {
        public delegate void bulkPipeChangedEventDelegate();
        /// <summary>
        /// Static, so one subscription hears changes made through any BulkPipes instance.
        /// </summary>
        public static event bulkPipeChangedEventDelegate bulkPipeChangedEvent;
        /// <summary>
        /// Cursor row behind the properties below. convert sets it while walking dt, so it stays
        /// null until read has loaded at least one row, and the properties throw before then.
        /// </summary>
        private DataRow row;
        /// <summary>
        /// After the first call, read clears and refills this same instance instead of creating a
        /// new one.
        /// </summary>
        public DataTable dt; // the datatable execute query puts the results in.
        /// <summary>
        /// Optional extra GROUP BY keys used by read. When set, pipes that differ in elevation or
        /// direction fall into separate bulk rows.
        /// </summary>
        private bool groupByElevation;
        private bool groupByDirection;
        /// <summary>
        /// These properties read and write columns of the cursor row only, not the database. The
        /// casts throw if a column holds DBNull.
        /// </summary>
        public double PipeLength
        {
            get
            {
                return (double)this.row["pipe_length"];
            }
            set
            {
                this.row["pipe_length"] = value;
            }
        }

        public double EQL
        {
            get
            {
                return (double)this.row["eql"];
            }
            set
            {
                this.row["eql"] = value;
            }
        }

        public double Length
        {
            get
            {
                return (double)this.row["length"];
            }
            set
            {
                this.row["length"] = value;
            }
        }

        public double StartElevation
        {
            get
            {
                return (double)this.row["start_elevation"];
            }
            set
            {
                this.row["start_elevation"] = value;
            }
        }

        public double EndElevation
        {
            get
            {
                return (double)this.row["end_elevation"];
            }
            set
            {
                this.row["end_elevation"] = value;
            }
        }

        /// <summary>
        /// Read-only. Schedule and size are changed through setSchedule or setDiameter, which also
        /// recompute the columns that depend on them.
        /// </summary>
        public string ScheduleGID
        {
            get
            {
                return (string)this.row["schedule_gid"];
            }
        }

        public string Components
        {
            get
            {
                return (string)this.row["components"];
            }
        }

        public string ScheduleName
        {
            get
            {
                return (string)this.row["schedule_name"];
            }
            set
            {
                this.row["schedule_name"] = value;
            }
        }
        public string DiameterName
        {
            get
            {
                return (string)this.row["diameter"];
            }
            set
            {
                this.row["diameter"] = value;
            }
        }

        public long SizeId
        {
            get
            {
                return (long)this.row["size_id"];
            }
        }

        /// <summary>
        /// Changes the grouping and re-queries at once, so dt reflects the new grouping
        /// immediately. The count returned by read is discarded.
        /// </summary>
        public void setGroupByElevation(bool val)
        {
            groupByElevation = val;
            read();
        }

        public void setGroupByDirection(bool val)
        {
            groupByDirection = val;
            read();
        }

        public BulkPipes() { } // default contructor

        /// <summary>
        /// Rebuilds a comma-separated id list, keeping only the parts that parse as long, so only
        /// integers and commas reach the SQL text that the update and delete methods splice into
        /// their IN lists. For example " 3, x,12" becomes "3,12". Null or empty input gives an
        /// empty string, and so does a list in which nothing parses.
        /// </summary>
        private static string sanitizeIds(string ids)
        {
            if (string.IsNullOrEmpty(ids))
            {
                return "";
            }
            System.Collections.Generic.List<string> parsed = new System.Collections.Generic.List<string>();
            foreach (string part in ids.Split(','))
            {
                long id;
                if (long.TryParse(part.Trim(), out id))
                {
                    parsed.Add(id.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            return string.Join(",", parsed);
        }

        /// <summary>
        /// Applies an edit from a grouped row. The comparison is on string form, so an unchanged
        /// value returns before any write and no event fires. For the three numeric fields, newVal
        /// is parsed with double.Parse in the current culture and written to every id in the row's
        /// bulk list. A parse or database error is swallowed and the event still fires. The update
        /// helpers raise the event too, so those fields notify subscribers twice.
        /// </summary>
        public void setValues(DataRow r, string fieldName, string newVal)
        {
            if (r[fieldName].ToString().Equals(newVal))
            {
                return;
            }
            // This assignment sits outside the try, so if the column rejects the value the
            // exception leaves setValues before any database write.
            r[fieldName] = newVal;
            try
            {
                if (fieldName == "pipe_length")
                {
                    updatePipeLength((string)r["bulk"], double.Parse(newVal));
                }
                else if (fieldName == "start_elevation")
                {
                    updateStartElevation((string)r["bulk"], double.Parse(newVal));
                }
                else if (fieldName == "end_elevation")
                {
                    updateEndElevation((string)r["bulk"], double.Parse(newVal));
                }
            }
            catch
            {
            }
            bulkChangedEvent();
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
        }

        /// <summary>
        /// Sets pipe_length for every listed id and recomputes length as each pipe's own stored eql
        /// plus the new value. The value after ConvertMetricImperial.MtoF is bound to both
        /// parameters. For example, if MtoF yields 10 and a pipe's eql is 4, its length becomes 14.
        /// calcState is not changed here.
        /// </summary>
        public void updatePipeLength(string pipe_ids, double newVal)
        {
            pipe_ids = sanitizeIds(pipe_ids);
            try
            {
                using (var c = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    c.CommandText = "UPDATE pipes SET pipe_length = :newVal, length = eql + :addVal WHERE id IN (" + pipe_ids + "); ";
                    c.Parameters.Add("newVal", DbType.Double).Value = ConvertMetricImperial.MtoF(newVal);
                    c.Parameters.Add("addVal", DbType.Double).Value = ConvertMetricImperial.MtoF(newVal);
                    c.ExecuteNonQuery();
                }
            }
            catch
            {
            }
            bulkChangedEvent();
        }

        /// <summary>
        /// Writes the new start elevation to the listed pipes, then to the node_names rows of their
        /// start nodes. Other pipes that share those nodes are not updated here.
        /// </summary>
        private void updateStartElevation(string pipe_ids, double newVal)
        {
            pipe_ids = sanitizeIds(pipe_ids);
            try
            {
                using (var c = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    c.CommandText = "UPDATE pipes SET start_elevation = :newVal WHERE id IN (" + pipe_ids + "); ";
                    c.Parameters.Add("newVal", DbType.Double).Value = ConvertMetricImperial.MtoF(newVal);
                    c.ExecuteNonQuery();
                    c.CommandText = "UPDATE node_names SET elevation = :newVal WHERE node IN (SELECT start FROM pipes WHERE id IN (" + pipe_ids + "));";
                    c.Parameters.Add("newVal", DbType.Double).Value = ConvertMetricImperial.MtoF(newVal);
                    c.ExecuteNonQuery();
                }
            }
            catch
            {
            }
            bulkChangedEvent();
        }
        
        /// <summary>
        /// Mirror of updateStartElevation for the end node. "end" in the subquery is the pipes
        /// column of that name.
        /// </summary>
        private void updateEndElevation(string pipe_ids, double newVal)
        {
            pipe_ids = sanitizeIds(pipe_ids);
            try
            {
                using (var c = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    c.CommandText = "UPDATE pipes SET end_elevation = :newVal WHERE id IN ("+pipe_ids+"); ";
                    c.Parameters.Add("newVal", DbType.Double).Value = ConvertMetricImperial.MtoF(newVal);
                    c.ExecuteNonQuery();
                    c.CommandText = "UPDATE node_names SET elevation = :newVal WHERE node IN (SELECT end FROM pipes WHERE id IN (" + pipe_ids + "));";
                    c.Parameters.Add("newVal", DbType.Double).Value = ConvertMetricImperial.MtoF(newVal);
                    c.ExecuteNonQuery();
                }
            }
            catch
            {
            }
            bulkChangedEvent();
        }

        /// <summary>
        /// Removes every pipe whose id is in the list; only the pipes table is touched. calcState
        /// is marked out of date even if the delete threw.
        /// </summary>
        public void deleteBulkPipes(string pipe_ids)
        {
            pipe_ids = sanitizeIds(pipe_ids);
            try
            {
                using (var c = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    c.CommandText = "DELETE FROM pipes WHERE id IN (" + pipe_ids + "); ";
                    c.ExecuteNonQuery();
                }
            }
            catch
            {
            }
            bulkChangedEvent();
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
        }

        /// <summary>
        /// Stores the direction and its vector on the listed pipes and derives each end elevation
        /// from its start and pipe_length. "+Z" rises, "-Z" falls, and any other direction stays
        /// level. For example, start 10 with pipe_length 3 gives end 13 for "+Z", 7 for "-Z" and 10
        /// otherwise. Two follow-up statements then carry the new end elevations to the pipes that
        /// start there and to node_names.
        /// </summary>
        public void setDirection(Pipes.XYZ xyz, string direction, string pipe_ids)
        {
            pipe_ids = sanitizeIds(pipe_ids);
            try
            {
                using (var c = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    if (direction == "+Z")
                    {
                        c.CommandText = "UPDATE pipes SET direction = :direction, x = :x, y = :y, z = :z, end_elevation = start_elevation + pipe_length WHERE id IN (" + pipe_ids + "); ";
                        c.Parameters.Add("direction", DbType.String).Value = direction;
                        c.Parameters.Add("x", DbType.Double).Value = xyz.X;
                        c.Parameters.Add("y", DbType.Double).Value = xyz.Y;
                        c.Parameters.Add("z", DbType.Double).Value = xyz.Z;
                    }
                    else if (direction == "-Z")
                    {
                        c.CommandText = "UPDATE pipes SET direction = :direction, x = :x, y = :y, z = :z, end_elevation = start_elevation - pipe_length WHERE id IN (" + pipe_ids + "); ";
                        c.Parameters.Add("direction", DbType.String).Value = direction;
                        c.Parameters.Add("x", DbType.Double).Value = xyz.X;
                        c.Parameters.Add("y", DbType.Double).Value = xyz.Y;
                        c.Parameters.Add("z", DbType.Double).Value = xyz.Z;
                    }
                    else
                    {
                        c.CommandText = "UPDATE pipes SET direction = :direction, x = :x, y = :y, z = :z, end_elevation = start_elevation WHERE id IN (" + pipe_ids + "); "; 
                        c.Parameters.Add("direction", DbType.String).Value = direction;
                        c.Parameters.Add("x", DbType.Double).Value = xyz.X;
                        c.Parameters.Add("y", DbType.Double).Value = xyz.Y;
                        c.Parameters.Add("z", DbType.Double).Value = xyz.Z;
                    }
                    // The direction parameters stay bound on c, but the next two statements use
                    // none of them.
                    c.ExecuteNonQuery();
                    // Each pipe whose start node is the end of a selected pipe takes that pipe's
                    // end elevation. COALESCE keeps the old start elevation when no selected pipe
                    // ends there. This runs once, so a selected pipe whose start moves here keeps
                    // the end elevation computed above.
                    c.CommandText = "UPDATE pipes SET start_elevation = COALESCE((SELECT end_elevation FROM pipes p WHERE p.end = pipes.start AND p.id IN (" + pipe_ids + ")), start_elevation); ";
                    c.ExecuteNonQuery();
                    // Same COALESCE pattern for nodes: only nodes that are ends of selected pipes
                    // change.
                    c.CommandText = "UPDATE node_names SET elevation = COALESCE((SELECT end_elevation FROM pipes p WHERE p.end = node AND p.id IN (" + pipe_ids + ")), elevation); "; 
                    c.ExecuteNonQuery();
                }
            }
            catch
            {
            }
            bulkChangedEvent();
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
        }

        /// <summary>
        /// Changes the size but keeps the row's current schedule. "schedule" is the alias read
        /// gives the component name, so r must be a row from dt.
        /// </summary>
        public void setDiameter(long sizeId, string diameterName, DataRow r)
        {
            string scheduleName = (string)r["schedule"];
            string scheduleGID = (string)r["schedule_gid"];
            setFullValues(scheduleName, scheduleGID, sizeId, diameterName, r);
        }

        /// <summary>
        /// Changes the schedule but keeps the row's size_id and diameter text.
        /// </summary>
        public void setSchedule(string scheduleName, string scheduleGID, DataRow r)
        {
            long sizeId = (long)r["size_id"];
            string diameterName = (string)r["diameter"];
            setFullValues(scheduleName, scheduleGID, sizeId, diameterName, r);
        }

        /// <summary>
        /// Per-pipe variant. Each DrawPipe row carries its own id and schedule, so each pipe keeps
        /// its schedule and gets the new size. The event and the calcState change happen once,
        /// after the loop, even if some pipes failed.
        /// </summary>
        public void setBulkDiameter(long sizeId, System.Collections.Generic.List<DrawPipe> rows)
        {
            foreach (DrawPipe d in rows)
            {
                string scheduleGID = (string)d.r["schedule_gid"];
                setBulkFullValues(scheduleGID, sizeId, d.r);
            }
            bulkChangedEvent();
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
        }

        /// <summary>
        /// Counterpart that gives every pipe the new schedule while each keeps its own size_id.
        /// </summary>
        public void setBulkSchedule(string scheduleGID, System.Collections.Generic.List<DrawPipe> rows)
        {
            foreach (DrawPipe d in rows)
            {
                long sizeId = (long)d.r["size_id"];
                setBulkFullValues(scheduleGID, sizeId, d.r);
            }
            bulkChangedEvent();
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
        }

        /// <summary>
        /// Recomputes everything that depends on schedule and size for one pipe, then updates that
        /// pipe by id. Roughness (passed through MmToInch), C-factor and the dry-pipe flag come
        /// from the component record, and a value and size text come from the eql curve lookup.
        /// table.pipes.setVals then reworks components, curves, the check valve and the resulting
        /// eql through its ref and out arguments. If the curve lookup finds no row, eql stays 0 and
        /// sizeText stays empty. Any error skips the update silently and raises no event; the
        /// callers raise it.
        /// </summary>
        private void setBulkFullValues(string scheduleGID, long sizeId, DataRow r)
        {
            try
            {
                string components = (string)r["components"];
                string components_ids = (string)r["components_ids"];
                string curves = (string)r["curves"];
                string flex_gid_len = (string)r["flex_gid_len"];
                long pipeId = (long)r["id"];
                // table.components and table.eqlCurve are shared readers. Each read loads the
                // record whose properties are used next, so it must come before those property
                // accesses.
                table.components.read(scheduleGID);
                string scheduleName = table.components.Name;
                double roughness = table.components.Roughness;
                roughness = ConvertMetricImperial.MmToInch(roughness);
                long cfactor = table.components.CFactor;
                long dry_pipe = table.components.DryPipe;
                double eql = 0;
                string sizeText = "";
                table.eqlCurve.read(scheduleGID, sizeId);
                if (table.eqlCurve.dt.Rows.Count > 0)
                {
                    eql = table.eqlCurve.Eql;
                    sizeText = table.eqlCurve.SizeText;
                }

                double outPipeLength;
                double outEql;
                long outCheckValve = 0;
                table.pipes.setVals(pipeId, ref components_ids, ref components, sizeId, cfactor, eql, out outPipeLength, out outEql, ref curves, ref outCheckValve, flex_gid_len);

                using (var c = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // length is recomputed in SQL as the new eql plus the stored pipe_length, so
                    // pipe_length itself is left unchanged.
                    c.CommandText = @"UPDATE pipes SET length = :eql + pipe_length, diameter = :diameter, cfactor = :cfactor, roughness = :roughness,
                    curves = :curves, eql = :eql, size_id = :size_id, diameter_name = :diameter_name, components = :components, schedule_name = :schedule_name,
                    check_valve = :check_valve, schedule_gid = :schedule_gid, flex_gid_len = :flex_gid_len, dry_pipe = :dry_pipe  
                    WHERE id = :id;";
                    c.Parameters.Add("eql", DbType.Double).Value = outEql;
                    c.Parameters.Add("diameter", DbType.Double).Value = eql;
                    c.Parameters.Add("cfactor", DbType.Int64).Value = cfactor;
                    c.Parameters.Add("roughness", DbType.Double).Value = roughness;
                    c.Parameters.Add("size_id", DbType.Int64).Value = sizeId;
                    c.Parameters.Add("curves", DbType.String).Value = curves;
                    c.Parameters.Add("diameter_name", DbType.String).Value = sizeText;
                    c.Parameters.Add("components", DbType.String).Value = components;
                    c.Parameters.Add("schedule_name", DbType.String).Value = scheduleName;
                    c.Parameters.Add("check_valve", DbType.Int64).Value = outCheckValve;
                    c.Parameters.Add("schedule_gid", DbType.String).Value = scheduleGID;
                    c.Parameters.Add("flex_gid_len", DbType.String).Value = flex_gid_len;
                    c.Parameters.Add("dry_pipe", DbType.Int64).Value = dry_pipe;
                    c.Parameters.Add("id", DbType.Int64).Value = pipeId;
                    c.ExecuteNonQuery();
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Grouped-row variant. It runs the same recomputation as setBulkFullValues once, for the
        /// first id in the row's bulk list, and writes the result to every id in that list. This
        /// relies on the pipes in one bulk row sharing schedule, size, components_ids and
        /// flex_gid_len, which are GROUP BY keys in read. Unlike the per-pipe variant, the caller
        /// supplies scheduleName and diameterName.
        /// </summary>
        private void setFullValues(string scheduleName, string scheduleGID, long sizeId, string diameterName, DataRow r)
        {
            try
            {
                string bulks = (string)r["bulk"];
                string components = (string)r["components"];
                string components_ids = (string)r["components_ids"];
                string curves = (string)r["curves"];
                string flex_gid_len = (string)r["flex_gid_len"];
                string[] bulksArray = bulks.Split(',');
                if (bulksArray.Length == 0)
                {
                    return;
                }
                table.components.read(scheduleGID);
                double roughness = table.components.Roughness;
                roughness = ConvertMetricImperial.MmToInch(roughness);
                long cfactor = table.components.CFactor;
                long dry_pipe = table.components.DryPipe;
                double eql = 0;
                table.eqlCurve.read(scheduleGID, sizeId);
                if (table.eqlCurve.dt.Rows.Count > 0)
                {
                    eql = table.eqlCurve.Eql;
                }
                long singleBulk;
                // If the first entry does not parse, singleBulk is 0 and setVals is called with
                // that id.
                long.TryParse(bulksArray[0], out singleBulk);

                double outPipeLength;
                double outEql;
                long outCheckValve = 0;
                table.pipes.setVals(singleBulk, ref components_ids, ref components, sizeId, cfactor, eql, out outPipeLength, out outEql, ref curves, ref outCheckValve, flex_gid_len);

                using (var c = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    c.CommandText = @"UPDATE pipes SET length = :eql + pipe_length, diameter = :diameter, cfactor = :cfactor, roughness = :roughness,
                    curves = :curves, eql = :eql, size_id = :size_id, diameter_name = :diameter_name, components = :components, schedule_name = :schedule_name,
                    check_valve = :check_valve, schedule_gid = :schedule_gid, flex_gid_len = :flex_gid_len, dry_pipe = :dry_pipe  
                    WHERE id IN (" + sanitizeIds(bulks) + ");";
                    c.Parameters.Add("eql", DbType.Double).Value = outEql;
                    c.Parameters.Add("diameter", DbType.Double).Value = eql;
                    c.Parameters.Add("cfactor", DbType.Int64).Value = cfactor;
                    c.Parameters.Add("roughness", DbType.Double).Value = roughness;
                    c.Parameters.Add("size_id", DbType.Int64).Value = sizeId;
                    c.Parameters.Add("curves", DbType.String).Value = curves;
                    c.Parameters.Add("diameter_name", DbType.String).Value = diameterName;
                    c.Parameters.Add("components", DbType.String).Value = components;
                    c.Parameters.Add("schedule_name", DbType.String).Value = scheduleName;
                    c.Parameters.Add("check_valve", DbType.Int64).Value = outCheckValve;
                    c.Parameters.Add("schedule_gid", DbType.String).Value = scheduleGID;
                    c.Parameters.Add("flex_gid_len", DbType.String).Value = flex_gid_len;
                    c.Parameters.Add("dry_pipe", DbType.Int64).Value = dry_pipe;
                    c.ExecuteNonQuery();
                }
            }
            catch
            {
            }
            // Fires the event and marks the calculation out of date even when the try block
            // failed.
            bulkChangedEvent();
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
        }

        /// <summary>
        /// Null-conditional invoke, so raising the event with no subscribers does nothing.
        /// </summary>
        private void bulkChangedEvent()
        {
            bulkPipeChangedEvent?.Invoke();
        }

      
        /// <summary>
        /// Loads one row per group of pipes sharing schedule, size, pipe length rounded to 2
        /// decimals, components_ids and flex_gid_len. Direction and elevations become extra keys
        /// when those flags are set. qty counts the pipes and bulk lists their ids. For example,
        /// otherwise equal pipes 5 and 9 with lengths 10.004 and 10.001 both round to 10.0, giving
        /// qty 2 and bulk "5,9". Other selected columns, such as length or direction, come from one
        /// of the grouped rows. Returns the row count, or -1 if the query or load throws, in which
        /// case convert is skipped.
        /// </summary>
        public long read()
        {
            try
            {
                using (var c = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // diameter is selected empty here and filled by convert from the metric or
                    // imperial size text.
                    c.CommandText = @"
                    SELECT count(*) AS qty, c.name AS schedule, '' AS diameter, s.imperial_desc AS imperialName, s.metric_desc AS metricName,
                    length, pipe_length, eql, components, direction, start_elevation, end_elevation, GROUP_CONCAT(p.id) AS bulk, p.schedule_gid, p.size_id,
                    components_ids, curves, p.flex_gid_len
                    FROM pipes p
                    JOIN components c ON c.gid = p.schedule_gid
                    JOIN sizes2 s ON s.id = p.size_id
                    GROUP BY schedule_gid, size_id, ROUND(pipe_length,2), components_ids, p.flex_gid_len";
                    // Extra keys are appended after the fixed GROUP BY list, so the closing
                    // semicolon is added only after them.
                    if (groupByDirection)
                    {
                        c.CommandText += ", direction";
                    }
                    if (groupByElevation)
                    {
                        c.CommandText += ", start_elevation, end_elevation";
                    }
                    c.CommandText += ";";
                    SQLiteDataReader rdr = c.ExecuteReader();
                    // Clear drops only the rows, and Load then refills the same table.
                    if (dt == null)
                    {
                        dt = new DataTable();
                    }
                    else
                    {
                        dt.Clear();
                    }
                    dt.Load(rdr);
                }
            }
            catch
            {
                return -1;
            }
            convert();
            return this.dt.Rows.Count;
        }

        /// <summary>
        /// Walks every loaded row and points the row cursor at it, so the properties act on that
        /// row. In imperial mode only the diameter text is set. In metric mode the metric text is
        /// set and the five length and elevation columns are overwritten with their FtoM values.
        /// Because the values are overwritten, convert must run once per load, as read does. A row
        /// that throws, for example on a DBNull cast, is skipped and the rest continue.
        /// </summary>
        private void convert()
        {
            try
            {
                foreach (DataRow r in this.dt.Rows)
                {
                    try
                    {
                    this.row = r;
                    if (ConvertMetricImperial.convert)
                    {
                        this.DiameterName = (string)r["metricName"];
                    } else
                    {
                        this.DiameterName = (string)r["imperialName"];
                        continue; // no conversion specified skip 
                    }
                    this.PipeLength = ConvertMetricImperial.FtoM(this.PipeLength);
                    this.EQL = ConvertMetricImperial.FtoM(this.EQL);
                    this.Length = ConvertMetricImperial.FtoM(this.Length);
                    this.StartElevation = ConvertMetricImperial.FtoM(this.StartElevation);
                    this.EndElevation = ConvertMetricImperial.FtoM(this.EndElevation);
                    }
                    catch { }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes every pipe that has no pipes_results row with an absolute real_flow of at least
        /// 0.005, which includes pipes with no results at all. For example, a pipe whose results
        /// show flows of 0.003 and -0.004 is removed. Returns the affected-row count from
        /// ExecuteNonQuery, or 0 if the delete throws.
        /// </summary>
        public long DeleteNonFlowingPipes()
        {
            long count = 0;
            try
            {
                using (var c = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    c.CommandText = "DELETE FROM pipes WHERE id NOT IN (SELECT DISTINCT(pipes_id) FROM pipes_results WHERE ABS(real_flow) >= .005);";
                    count = c.ExecuteNonQuery();
                }
            }
            catch
            {
            }
            bulkChangedEvent();
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
            return count;
        }

        /// <summary>
        /// Counts the pipes that DeleteNonFlowingPipes would remove, using the same 0.005
        /// threshold. Returns 0 on error, or when the scalar is null or DBNull.
        /// </summary>
        public long GetDistinctNonFlowingPipeCount()
        {
            long count = 0;
            try
            {
                using (var c = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    c.CommandText = "SELECT COUNT(*) FROM pipes p WHERE p.id NOT IN (SELECT DISTINCT(pipes_id) FROM pipes_results WHERE ABS(real_flow) >= .005);";
                    var value = c.ExecuteScalar();
                    if (value == null)
                    {
                        return count;
                    }
                    else if (value.GetType() != typeof(System.DBNull))
                    {
                        count = (long)value;
                    }
                }
            }
            catch
            {
            }
            return count;
        }

        /// <summary>
        /// Same count for the pipes that have at least one result at or above the threshold.
        /// </summary>
        public long GetDistinctFlowingPipeCount()
        {
            long count = 0;
            try
            {
                using (var c = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    c.CommandText = "SELECT COUNT(*) FROM pipes p WHERE p.id IN (SELECT DISTINCT(pipes_id) FROM pipes_results WHERE ABS(real_flow) >= .005);";
                    var value = c.ExecuteScalar();
                    if (value == null)
                    {
                        return count;
                    }
                    else if (value.GetType() != typeof(System.DBNull))
                    {
                        count = (long)value;
                    }
                }
            }
            catch
            {
            }
            return count;
        }
    }
}
