/*
 * Holds pipe rows from the project's SQLite database in a DataTable. Typed properties read and
 * write the columns of one current row, which setRow chooses. read() loads every pipe, left-joined
 * with its results for the active design area. It then calls convert(), which builds pipeRowMap
 * from id to row and, for metric projects, rewrites lengths, elevations and result values in
 * place. setRow(long), setRowId and isValidRow look ids up in that map, so read must run first.
 * readResults later refreshes only the result columns of the loaded rows, and the remaining
 * methods run their own queries for pump, flow and pressure figures.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;

using BelsaVia;
using ZenbeRel;
using configNameSpace;

namespace vCalcDataReports
{
    public class Pipes
    {
        /// <summary>
        /// Table name used by GetSystemPressure's query.
        /// </summary>
        public readonly string TableName = "pipes";
        /// <summary>
        /// Results table that readResults queries, filtered by the current design area.
        /// </summary>
        private readonly string TableNameResults = "pipes_results";

        /// <summary>
        /// Current row that every property reads and writes. It stays null until setRow or
        /// validResults assigns it, and any property access while it is null throws
        /// NullReferenceException.
        /// </summary>
        DataRow row = null;
        /// <summary>
        /// Filled by read(). On later reads it is cleared and reloaded rather than replaced, so
        /// other holders of this reference keep seeing the current rows.
        /// </summary>
        public DataTable dt = null;
        public DataTable dtResults = null;
        /// <summary>
        /// Maps pipe id to its row in dt. It is replaced on every read() call and filled row by row
        /// in convert().
        /// </summary>
        public Dictionary<long, DataRow> pipeRowMap = null;

        /// <summary>
        /// Direct unboxing casts: the column must hold exactly a long, so a DBNull or another
        /// numeric type throws InvalidCastException. The same applies to every cast getter below.
        /// </summary>
        public long Id { get { return (long)row["id"]; } }
        public long StartId { get { return (long)row["start"]; } }
        public long EndId { get { return (long)row["end"]; } }

        /// <summary>
        /// The query substitutes configHA.unassigned for the name when the start or end id is
        /// negative.
        /// </summary>
        public string StartNodeName { get { return (string)row["startNodeName"]; } }
        public string EndNodeName { get { return (string)row["endNodeName"]; } }

        /// <summary>
        /// After convert() this holds metres on metric projects and the stored value otherwise.
        /// </summary>
        public double PipeLength { get { return (double)row["pipe_length"]; }
            set { row["pipe_length"] = value; }
        }

        public double PipeLengthW { get { return (double)row["pipe_length"]; } }

        public string Direction { get { return (string)row["direction"]; }
            set { row["direction"] = value; }
        }

        public double X { get { return (double)row["X"]; }
            set { row["X"] = value; }
        }
        public double Y { get { return (double)row["Y"]; }
            set { row["Y"] = value; }
        }
        public double Z { get { return (double)row["Z"]; }
            set { row["Z"] = value; }
        }

        /// <summary>
        /// read() selects eqlraw as the constant 0.0. The setter, like EQL, Length and the NW
        /// elevation setters, rounds to ConvertMetricImperial.decimalPts_ft decimals.
        /// </summary>
        public double EQLR { get { return (double)row["eqlraw"]; }
            set { row["eqlraw"] = Math.Round(value, ConvertMetricImperial.decimalPts_ft); }
        }

        public double EQL { get { return (double)row["eql"]; }
            set { row["eql"] = Math.Round(value, ConvertMetricImperial.decimalPts_ft); }
        }

        public double Length { get { return (double)row["length"]; }
            set { row["length"] = Math.Round(value, ConvertMetricImperial.decimalPts_ft); }
        }

        /// <summary>
        /// The query rounds diameter to 4 decimals, and convert() does not change it, so it stays
        /// in stored units.
        /// </summary>
        public double Diameter { get { return (double)row["diameter"]; }
            set { row["diameter"] = value; }
        }

        public double DiameterW { get { return (double)row["diameter"]; } }


        /// <summary>
        /// On metric projects convert() has already rewritten these columns in metres through the
        /// NW setters.
        /// </summary>
        public double StartElevation { get { return (double)row["start_elevation"]; } }
        public double EndElevation { get { return (double)row["end_elevation"]; } }

        /// <summary>
        /// Returns end minus start elevation, negated when ReverseInput is 1. Example: start 10,
        /// end 14 gives 4, or -4 with ReverseInput 1.
        /// </summary>
        public double Elevation {
            get {
                return (table.projectInformation.ReverseInput == 1 ? -1 : 1) * (EndElevation - StartElevation);
            }
        }

        public double StartElevationNW { get { return (double)row["start_elevation"]; }
            set { row["start_elevation"] = Math.Round(value, ConvertMetricImperial.decimalPts_ft); }
        }

        public double EndElevationNW { get { return (double)row["end_elevation"]; }
            set { row["end_elevation"] = Math.Round(value, ConvertMetricImperial.decimalPts_ft); }
        }


        /// <summary>
        /// Returns the same value as Elevation, including its ReverseInput sign flip.
        /// </summary>
        public double ElevationNW {
            get {
                return Elevation;
            }
        }



        public long Cfactor { get { return (long)row["cfactor"]; }
            set { row["cfactor"] = value; }
        }
        public double Roughness { get { return (double)row["roughness"]; }
            set { row["roughness"] = value; }
        }
        public string Curves { get { return (string)row["curves"]; }
            set { row["curves"] = value; }
        }

        public string ComponentStr { get { return (string)row["components"]; }
            set { row["components"] = value; }
        }

        public string ComponentIds { get { return (string)row["components_ids"]; } }

        public string ComponentIdsNW { get { return (string)row["components_ids"]; }
            set { row["components_ids"] = value; }
        }

        public long CheckValve { get { return (long)row["check_valve"]; }
            set { row["check_valve"] = value; }
        }
        public string ScheduleGID { get { return (string)row["schedule_gid"]; }
            set { row["schedule_gid"] = value; }
        }

        public string ScheduleName { get { return (string)row["schedule_name"]; }
            set { row["schedule_name"] = value; }
        }
        public string DiameterName { get { return (string)row["diameter_name"]; }
            set { row["diameter_name"] = value; }
        }

        public string DiameterNameW { get { return (string)row["diameter_name"]; } }

        public long SizeId { get { return (long)row["size_id"]; }
            set { row["size_id"] = value; }
        }
        public string FlexGidLen { get { return (string)row["flex_gid_len"]; } }

        public string FlexGidLenNW { get { return (string)row["flex_gid_len"]; }
            set { row["flex_gid_len"] = value; }
        }
        public long DesignAreaId { get { return (long)row["design_area_id"]; } }
        public long FlowDir { get { return (long)row["flowdir"]; } }

        /// <summary>
        /// Result columns come from a LEFT JOIN, so pipes without a result row hold DBNull and
        /// these getters throw.
        /// </summary>
        public double RealFlow { get { return (double)row["real_flow"]; }
            set { row["real_flow"] = value; }
        }
        public double pf { get { return (double)row["pf"]; }
            set { row["pf"] = value; }
        }
        public double pe { get { return (double)row["pe"]; }
            set { row["pe"] = value; }
        }
        public double StartPressure { get { return (double)row["start_pressure"]; }
            set { row["start_pressure"] = value; }
        }
        public double EndPRessure { get { return (double)row["end_pressure"]; }
            set { row["end_pressure"] = value; }
        }
        public double Velocity { get { return (double)row["velocity"]; }
            set { row["velocity"] = value; }
        }
        public double PumpEffect { get { return (double)row["pump_effect"]; }
            set { row["pump_effect"] = value; }
        }
        public double CurveEffect { get { return (double)row["curve_effect"]; }
            set { row["curve_effect"] = value; }
        }
        public double Reynolds { get { return (double)row["reynolds"]; }
            set { row["reynolds"] = value; }
        }
        public double dw_f { get { return (double)row["dw_f"]; } }


        /// <summary>
        /// Re-entry guard for read(): while it is set, a nested read() returns 0 without querying.
        /// </summary>
        bool bInRead = false;

        public Pipes() { }

        /// <summary>
        /// Returns a set of start-end node sections that are flowing
        /// </summary>
        /// <returns></returns>
        public HashSet<string> getFlowingSections() {
            // Each key is "start-end", for example "12-37". The pair is directional, so "37-12" is
            // a different key, and duplicate pairs collapse to one entry.
            DataTable dt = table.pipes.readFlowingNodes();
            HashSet<string> sections = new HashSet<string>();
            foreach (DataRow dr in dt.Rows) {
                long start = (long)dr["start"];
                long end = (long)dr["end"];
                sections.Add(start + "-" + end);
            }
            return sections;
        }

        internal void readResults()
        {
            // With no design area rows loaded, dtResults and the pipe rows are left as they are.
            if (table.designAreas.dt.Rows.Count == 0)
                return;

            using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                command.CommandText = "select * from " + TableNameResults + " where design_area_id=:design_area_id";
                // Only results stored for the current design area id are loaded.
                command.Parameters.Add("design_area_id", DbType.String).Value = table.designAreas.Id;
                SQLiteDataReader rdr = command.ExecuteReader();
                dtResults = new DataTable();
                dtResults.Load(rdr);
            }

            // Maps pipes_id to its result row. If several rows share a pipes_id, the later row
            // wins.
            Dictionary<long, DataRow> d = new Dictionary<long, DataRow>();
            foreach (DataRow dr in dtResults.Rows)
            {
                long id = (long) dr["pipes_id"];
                d[id] = dr;
            }

            // Every result column is zeroed first, so pipes with no result row show 0 instead of
            // values from an earlier load.
            foreach (DataRow r in dt.Rows)
            {
                r["flowdir"] = 0;
                r["real_flow"] = 0;
                r["pf"] = 0;
                r["pe"] = 0;
                r["start_pressure"] = 0;
                r["end_pressure"] = 0;
                r["velocity"] = 0;
                r["pump_effect"] = 0;
                r["curve_effect"] = 0;
                r["reynolds"] = 0;
                r["dw_f"] = 0;

                long id = (long)r["id"];
                if (d.ContainsKey(id))
                {
                    DataRow dr = d[id];
                    // If a cast fails, for example on a DBNull value, the columns already assigned
                    // keep their new values and the rest stay 0.
                    try
                    {
                        r["flowdir"] = dr["flowdir"];
                        // Each converter changes the value only when the project is metric.
                        r["real_flow"] = ConvertMetricImperial.gpmToLpm( (double)dr["real_flow"],true);
                        r["pf"] = ConvertMetricImperial.psiToBar( (double)dr["pf"]);
                        r["pe"] = ConvertMetricImperial.psiToBar((double)dr["pe"]);
                        r["start_pressure"] = ConvertMetricImperial.psiToBar((double)dr["start_pressure"]);
                        r["end_pressure"] = ConvertMetricImperial.psiToBar((double)dr["end_pressure"]);
                        r["velocity"] = ConvertMetricImperial.FtoM((double)dr["velocity"],false);
                        r["pump_effect"] = ConvertMetricImperial.psiToBar((double)dr["pump_effect"]);
                        r["curve_effect"] = ConvertMetricImperial.psiToBar((double)dr["curve_effect"]);
                        // Reynolds number and dw_f are copied without unit conversion.
                        r["reynolds"] = dr["reynolds"];
                        r["dw_f"] = dr["dw_f"];
                    } catch {
                    }

                }
            }

        }


        /// <summary>
        /// Does not check that the row belongs to dt. Property setters then write into whatever row
        /// is given.
        /// </summary>
        public void setRow(DataRow r) {
            row = r;
        }
        /// <summary>
        /// An unknown id leaves the current row unchanged. pipeRowMap must have been built by
        /// read() first.
        /// </summary>
        public void setRow(long id) {
            if (pipeRowMap.ContainsKey(id)) {
                row = pipeRowMap[id];
            }
        }

        public DataRow getRow() {
            return row;
        }

        /// <summary>
        /// Returns 1 when the id is in pipeRowMap and 0 otherwise.
        /// </summary>
        public int isValidRow(long id) {
            return pipeRowMap.ContainsKey(id) ? 1 : 0;
        }

        /// <summary>
        /// Reads all rows and setup map
        /// </summary>
        /// <returns></returns>
        public int read() {
            // Runs before the re-entry check. convert() fills whichever map this field holds when
            // it runs.
            pipeRowMap = new Dictionary<long, DataRow>();

            if (bInRead)
                return 0;

            // Saves the id of the current pipe so the same pipe can be reselected after reload. It
            // stays -1 when there is no row or its id cannot be read.
            long Id = -1;
            try {
                if (row != null)
                    Id = this.Id;
            } catch { }
            bInRead = true;


            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // The LEFT JOINs keep every pipe: missing results give NULL result columns,
                    // and missing names or sizes give NULL joined values. imperialName and
                    // metricName are both fetched so convert() can pick one, and the image,
                    // hideRow and seq columns are the same constant in every row.
                    command.CommandText = "select " + 
                        " ps.id,ps.start,ps.end,"  +
                        " IIF(ps.start < 0,:unassigned,ns.node_name) AS startNodeName," +
                        " IIF(ps.end < 0 ,:unassigned,ne.node_name) AS endNodeName," +
                        " length,Round(diameter,4) AS diameter,direction,"+
                        "X,Y,Z,"+
                        " ps.elevation,"+
                        " start_elevation, end_elevation,"+
                        " pipetype,ps.cfactor,ps.roughness,ps.curves,pipe_length,0.0 AS eqlraw,eql,"+
                        " schedule_gid,size_id, components,components_ids"+
                        ", IIF(ps.schedule_gid IS NULL OR ps.schedule_gid = 'none' OR ps.schedule_gid = ''" +
                        ",'',c.name) AS schedule_name" +
                        ", '' AS diameter_name"+
                        ", IIF(ps.size_id <= 0 OR ps.size_id IS NULL,'',s.imperial_desc) AS imperialName" +
                        ", IIF(ps.size_id <= 0 OR ps.size_id IS NULL,'',s.metric_desc) AS metricName"+
                        ",flowdir,real_flow,pf,pe,start_pressure,end_pressure,velocity,"+
                        "pump_effect,curve_effect,reynolds,dw_f,ps.check_valve,ps.flex_gid_len,ps.dry_pipe," +
                        " 0 as hideRow, '' as seq " +
                        " , :loc as loc_image"+
                        ",:del as delete_image"+
                        ",:dup as dup_image" +
                        ",:add as add_image" +
                        " from pipes as ps"+
                        " LEFT join pipes_results on ps.id=pipes_results.pipes_id "+
                        " and pipes_results.design_area_id=:design_area_id "+
                        " LEFT JOIN node_names ns ON ns.node = ps.start " +
                        " LEFT JOIN node_names ne ON ne.node = ps.end "+
                        " LEFT JOIN sizes2 s ON s.id = ps.size_id" +
                        " LEFT JOIN components c ON c.gid = ps.schedule_gid ";
                    command.Parameters.Add("add", DbType.String).Value = configCommon.copyPng;
                    command.Parameters.Add("del", DbType.String).Value = configCommon.delPng;
                    command.Parameters.Add("loc", DbType.String).Value = configCommon.showMePng;
                    command.Parameters.Add("dup", DbType.String).Value = configCommon.dupPng;
                    command.Parameters.Add("unassigned", DbType.String).Value = configHA.unassigned;

                    // With no valid design area, -1 is bound, so result columns come back NULL
                    // unless results are stored under -1.
                    if (DesignAreas.isValidDesignArea)
                        command.Parameters.Add("design_area_id", DbType.String).Value = table.designAreas.Id;
                    else
                        command.Parameters.Add("design_area_id", DbType.String).Value = -1;
                        
                    SQLiteDataReader rdr = command.ExecuteReader();
                    
                    // The table is reused rather than replaced, so references to dt held elsewhere
                    // keep pointing at the reloaded rows.
                    if (dt == null)
                        dt = new DataTable();
                    else
                        dt.Clear();

                    dt.Load(rdr);            
                }
            }
            catch (Exception ex) {
                // A failed query is only logged, and read() continues with whatever dt holds.
                log.info(log.eApp.SIM,"Read failed "+ex);
            }

            // convert() also builds pipeRowMap, so it has to run before setRow(Id) below.
            convert();

            bInRead = false;

            // Reselects the pipe saved above. If that id was -1 or is missing, row stays where
            // convert() left it, which is the last row of dt.
            setRow(Id);
            return dt.Rows.Count;
        }

        /// <summary>
        /// Get pipes where flow is > 0
        /// </summary>
        /// <returns></returns>
        public DataTable readFlowingNodes() {
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // Keeps only pipes whose flow magnitude exceeds 0.001, so 0.0005 is excluded.
                    // Pipes without a result row have NULL real_flow, which fails the comparison.
                    command.CommandText = @"select ps.start,ps.end 
                        FROM pipes as ps 
                        LEFT join pipes_results on ps.id=pipes_results.pipes_id 
                            and pipes_results.design_area_id=:design_area_id
                        WHERE abs(real_flow) > .001";
                    if (DesignAreas.isValidDesignArea)
                        command.Parameters.Add("design_area_id", DbType.String).Value = table.designAreas.Id;
                    else
                        command.Parameters.Add("design_area_id", DbType.String).Value = -1;
                    
                    SQLiteDataReader rdr = command.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(rdr);
                    return dt;
                }
            }
            catch (Exception ex) {
                log.info(log.eApp.SIM,"readFlowingNodes failed "+ex);
            }
            // Reached only when the query threw: the failure is logged and null is returned.
            return null;
        }

        private void convert() {

            // An exception outside the inner result block, such as a DBNull length, ends the loop.
            // Later rows then stay in stored units and never enter pipeRowMap.
            try{
 
                // The wait cursor is shown for the whole conversion. normalCursor after the catch
                // restores it on success and after a caught failure.
                res.waitCursor();

                bool bOkConvert = true;

                foreach (DataRow r in dt.Rows) {
                    // Makes r the current row so the property setters below write into it. This
                    // also leaves row on the last row when the loop ends.
                    setRow(r);
                    // The result flag is reset for each row, so a failure on one row does not skip
                    // conversion of the next.
                    bOkConvert = true;

                    // pipe convert to metric
                    pipeRowMap[Id] = r;

                    // On imperial projects only the diameter label is set, and all numbers keep
                    // their stored units.
                    if (ConvertMetricImperial.isImperial) {
                        DiameterName = r["imperialName"].ToString();
                    }
                    else
                    {
                        DiameterName = r["metricName"].ToString();

                        // Each line reads a column through a getter and writes it back converted.
                        // Because read() loads fresh rows every time, each value is converted
                        // exactly once; running convert() twice on the same rows would convert
                        // them twice.
                        PipeLength = ConvertMetricImperial.FtoM(PipeLength);
                        EQL = ConvertMetricImperial.FtoM(EQL);
                        EQLR = ConvertMetricImperial.FtoM(EQLR);
                        Length = ConvertMetricImperial.FtoM(Length);
                        // Roughness is converted from inches to millimetres.
                        Roughness = ConvertMetricImperial.InchtoMm(Roughness);
                        // Reads the stored elevation through the plain getter and writes the metre
                        // value through the rounding NW setter.
                        StartElevationNW = ConvertMetricImperial.FtoM(StartElevation);
                        EndElevationNW = ConvertMetricImperial.FtoM(EndElevation);

                        // Result columns are NULL for pipes without results, so a cast failure
                        // stops result conversion for the rest of that row only.
                        if (bOkConvert){
                            try {
                                RealFlow = ConvertMetricImperial.gpmToLpm(RealFlow, true);
                                pf = ConvertMetricImperial.psiToBar(pf);
                                pe = ConvertMetricImperial.psiToBar(pe);
                                StartPressure = ConvertMetricImperial.psiToBar(StartPressure);
                                EndPRessure = ConvertMetricImperial.psiToBar(EndPRessure);
                                Velocity = ConvertMetricImperial.FtoM(Velocity, false);
                                PumpEffect = ConvertMetricImperial.psiToBar(PumpEffect);
                                CurveEffect = ConvertMetricImperial.psiToBar(CurveEffect);
                            }catch{
                                bOkConvert = false;
                            }
                        }
                    }
                }
            }
            catch {

            }
            res.normalCursor(true);
        }

        /// <summary>
        /// Returns the start_pressure of a pipe starting at the supply node for the given design
        /// area, straight from the database without unit conversion. ExecuteScalar takes the first
        /// row if several pipes start there.
        /// </summary>
        public double GetSystemPressure(long designAreaId) {
            double d = 0;
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                command.CommandText = "select  pipes_results.start_pressure from "+TableName+
                    " left join pipes_results on pipes.id=pipes_results.pipes_id and pipes_results.design_area_id=:design_area_id"+
                    " where pipes.start=:id";
                command.Parameters.Add("id", DbType.Int32).Value = table.supply.NodeId;
                command.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                object r = command.ExecuteScalar();
                // The LEFT JOIN yields DBNull when that pipe has no result row, and no row at all
                // gives null. Either way the method returns 0.
                if (r!= null && r.GetType() != typeof(DBNull)) {
                    d = (double) r; 
                }
            }
            return d;
        }

        /// <summary>
        /// Unlike setRow(long), an unknown id falls back to the first row. This throws when dt is
        /// empty.
        /// </summary>
        public void setRowId(long id)
        {
            if (pipeRowMap.ContainsKey(id))
            {
                row = pipeRowMap[id];
            }
            else
            {
                row = dt.Rows[0];
            }
        }

        /// <summary>
        /// True when there is a row and its real_flow is not DBNull. As a side effect, a null
        /// current row is set to the first row of dt.
        /// </summary>
        public bool validResults()
        {
            try
            {
                if (dt == null) return false;
                if (dt.Rows.Count == 0) return false;

                if (row == null)
                    row = dt.Rows[0];

                if (row["real_flow"].GetType() == typeof(DBNull))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses a 0.010 threshold on dt's values, which convert() has put in L/min on metric
        /// projects. A flow of 0.005 does not count, while -0.02 does.
        /// </summary>
        internal bool isflowing(long nId)
        {
            if (!validResults()) return false;

            foreach (DataRow r in dt.Rows)
            {
                // Every pipe touching the node is checked; any flowing one marks the node as flowing.
                if ((long)r["start"] == nId || (long)r["end"] == nId)
                {
                    if (Math.Abs((double)r["real_flow"]) >= .010)
                        return true;
                }
            }
            return false;
        }

        public void updateDryPipe()
        {
            // Copies dry_pipe from the component matched by schedule_gid into every pipe. Where no
            // component matches, the subquery sets NULL.
            string CmdString = "update pipes set dry_pipe = (select dry_pipe from components where components.gid = pipes.schedule_gid)";
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                try
                {
                    cmd.CommandText = CmdString;
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    // The error is logged and not rethrown, so callers continue without an updated
                    // column.
                    log.fatal(log.eApp.SIM, "Update dry pipe column : " + e.Message);
                }
            }

        }

        /// <summary>
        /// Used to create schedule lists
        /// </summary>
        /// <param name="componentGids"></param>
        /// <param name="curveGids"></param>
        internal void getComponents(ref List<string> componentGids, ref List<string> curveGids, ref List<string> flexGids)
        {

            // components_ids holds entries separated by pairSeperator. Each entry is a
            // quantity/index and a gid separated by qtyIdxSeperator.
            string[] colonSep = new string[] { configHA.pairSeperator };
            string[] commaSep = new string[] { configHA.qtyIdxSeperator };

            foreach (DataRow dr in dt.Rows)
            {
                string[] componentsIds = dr["components_ids"].ToString().Split(colonSep, StringSplitOptions.RemoveEmptyEntries);
                string[] flexGidLens = dr["flex_gid_len"].ToString().Split(colonSep, StringSplitOptions.RemoveEmptyEntries);


                foreach (string strA in componentsIds)
                {
                    // qty_index, guid
                    string[] stringSeparators = strA.Split(commaSep, StringSplitOptions.RemoveEmptyEntries);
                    // RemoveEmptyEntries drops empty parts, so an entry with a blank gid has one
                    // part and is logged and skipped.
                    if (stringSeparators.Length != 2)
                    {
                        log.warn(log.eApp.SIM, string.Format(res.Str("Pipes Id= {0}"), dr["id"]?.ToString() + " has invalid quantity/guid format. ignoring "));
                        continue;
                    }

                    string strType = stringSeparators[1];
                    // Loads the component so that ComponentType below describes this gid.
                    table.components.read(strType);
                    // skip Pipe(0), couIn(3), undef(-1)
                    if (table.components.ComponentType == -1 || table.components.ComponentType == 3 || table.components.ComponentType == 0)
                    {

                    }
                    else if (table.components.ComponentType == 4)
                    {
                        // curve generator
                        string generate = "0" + configHA.qtyIdxSeperator + strType;
                        // Type 4 curves are keyed with size 0, giving one entry per gid whatever
                        // the pipe size.
                        if (!curveGids.Contains(generate))
                            curveGids.Add(generate);
                    }
                    else if (table.components.ComponentType == 2)
                    {
                        // curve use pipe size
                        string generate = ((long)dr["size_id"]).ToString() + configHA.qtyIdxSeperator + strType;
                        // Type 2 curves are keyed by the pipe's size_id. The same gid on pipes of
                        // size 5 and size 7 therefore adds two entries.
                        if (!curveGids.Contains(generate))
                            curveGids.Add(generate);
                    }
                    else if (table.components.ComponentType == 1 ||  // hyd component
                             table.components.ComponentType == 5)  // couOut
                    {
                        // The lists act as ordered sets: a value is added only if absent, and
                        // Contains scans the whole list.
                        if (!componentGids.Contains(strType))
                            componentGids.Add(strType);
                    }
                }
                foreach (string strA in flexGidLens)
                {
                    string[] stringSeparators = strA.Split(commaSep, StringSplitOptions.RemoveEmptyEntries);

                    if (stringSeparators.Length != 2)
                    {
                        log.warn(log.eApp.SIM, string.Format(res.Str("Pipes Id= {0}"), dr["id"]?.ToString() + " has invalid flex quantity/guid format. ignoring "));
                        continue;
                    }

                    // In flex_gid_len the gid is the first part of each entry, the reverse of
                    // components_ids. The component is read, but its type is not checked.
                    string strType = stringSeparators[0];
                    table.components.read(strType);

                    if (!flexGids.Contains(strType))
                        flexGids.Add(strType);
                }
            }
        }


        /// <summary>
        /// Get pipes where pump and flow difference is > 0
        /// </summary>
        public long DivergentPumpFlowCount(long designAreaId)
        {

            // Counts pump result rows (pump_effect > 0) in the design area whose flow, rounded to
            // 2 decimals, differs from the rounded total absolute flow of pipes starting at src
            // nodes. Example: a source total of 100.004 gives 100.00, so a pump pipe at 99.5 is
            // counted.
            long Num = 0;
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                command.CommandText = @"SELECT COUNT(*) 
                                            FROM pipes_results 
                                            WHERE design_area_id = :design_area_id AND pump_effect > 0 
                                            AND ROUND(real_flow,2) != (SELECT ROUND(SUM(ABS(real_flow)),2) 
                                                                        FROM pipes_results 
                                                                        JOIN pipes ON pipes.id = pipes_results.pipes_id 
                                                                        JOIN src ON src.node = pipes.start 
                                                                        WHERE design_area_id = :design_area_id);";
                command.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                object r = command.ExecuteScalar();
                if (r.GetType() != typeof(DBNull) && r != null)
                {
                    Num = (long)r;
                }
            }
            return Num;
        }


        /// <summary>
        /// Get pipes where pump flow is distinct (ignores round off)
        /// </summary>
        public long DistictPumpFlowCount(long designAreaId)
        {
            long Num = 0;
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                // Groups pump rows by flow rounded to 2 decimals and counts the groups. Flows
                // 50.001, 50.004 and 60 give the groups 50.00 and 60.00, so the result is 2.
                command.CommandText = @"SELECT COUNT(*) FROM 
                                            (SELECT * FROM pipes_results 
                                            WHERE design_area_id = :design_area_id AND pump_effect > 0 
                                            GROUP BY ROUND(real_flow,2)
                                            )";
                command.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                object r = command.ExecuteScalar();
                if (r.GetType() != typeof(DBNull) && r != null)
                {
                    Num = (long)r;
                }
            }
            return Num;
        }

        /// <summary>
        /// Returns a dict of pump GUID's to number of times it appears in data provided by design area id
        /// </summary>
        public Dictionary<string, int> GetPumps(long designAreaId)
        {
            // A design area id of 0 returns an empty dictionary without querying.
            Dictionary<string, int> Pumps = new Dictionary<string, int>();
            
            // data table of all pump curves in design area provided at top
            if (designAreaId == 0) return Pumps;

            DataTable dt = new DataTable();

            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                cmd.CommandText = @"SELECT p.curves FROM pipes_results pr
                                JOIN pipes p ON p.id = pr.pipes_id
                                WHERE pr.design_area_id = :design_area_id
                                AND pr.pump_effect > 0";
                cmd.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                SQLiteDataReader rdr = cmd.ExecuteReader();
                dt.Load(rdr);
            }

            if (dt.Rows.Count == 0)
                return Pumps;

            // Process datatable for pump data
            foreach (DataRow r in dt.Rows)
            {
                // The curves text is split on commas, and only entries starting with "-" are
                // counted, with the dash removed. Across rows "A,-P1" and "-P1" give P1 a count of
                // 2.
                string[] Components = ((string)r["curves"]).Split(',');
                foreach (string Comp in Components)
                {
                    if (Comp.StartsWith("-")) {
                        string result = Comp.Remove(0, 1);
                        if (Pumps.ContainsKey(result))
                        {
                            Pumps[result]++;
                        }
                        else
                        {
                            Pumps[result] = 1;
                        }
                    }
                }
            }

            return Pumps;
        }

        // xyz    
        public class XYZ
        {
            /// <summary>
            /// Pairs a direction label with its unit vector.
            /// </summary>
            public XYZ(string strDirection, double x, double y, double z)
            {
                Direction = strDirection;
                X = x; Y = y; Z = z;
            }
            public string Direction { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }
        }
        /// <summary>
        /// Maps each of the six axis labels to its unit vector, for example "-Y" to (0,-1,0). The
        /// dictionary is static and shared by all instances.
        /// </summary>
        public static Dictionary<string, XYZ> dDirection = new Dictionary<string, XYZ> {
            { "+X", new XYZ("+X",1,0,0) },
            { "-X", new XYZ("-X",-1,0,0) },
            { "+Y", new XYZ("+Y",0,1,0) },
            { "-Y", new XYZ("-Y",0,-1,0) },
            { "+Z", new XYZ("+Z",0,0,1) },
            { "-Z", new XYZ("-Z",0,0,-1) }
        };

        /// <summary>
        /// Maps each axis label to itself, using the same six keys as dDirection.
        /// </summary>
        public static Dictionary<string, string> kvpDirection = new Dictionary<string, string>{
            { "+X", "+X" },
            { "-X", "-X" },
            { "+Y", "+Y" },
            { "-Y", "-Y" },
            { "+Z", "+Z" },
            { "-Z", "-Z" }
        };

    }
}
