/*
 * Handles the points of a curve stored in the curves table, where each row is an x,y pair linked
 * to its parent by eqlcurve_gid. read loads a curve's points ordered by x then y and converts each
 * value in place with ConvertMetricImperial. update and insertOnly apply the reverse conversions
 * before writing through SqlUtils, so stored values and in-memory values differ in unit. The X and
 * Y setters only change the loaded row and mark it dirty. Changes raise the static
 * curvesChangedEvent, and validate_CurveIds and GetDistinctX read points for checks and for a
 * shared x axis.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using BelsaVia;
using System.Globalization;
using System.ComponentModel;

namespace vCalcData
{
    public class Curves
    {
        private DataRow row;
        /// <summary>
        /// Replaced by each read(). Its rows hold converted values plus the delete_image and
        /// add_image columns.
        /// </summary>
        public DataTable dt { get; set; }
        public DataTable dtCategories { get; set; }

        private readonly string TableName = "curves";
        public Curves()
        {

        }

        public delegate void curvesChangedEventChangedEventDelegate(string actionName, string gid);

        public static event curvesChangedEventChangedEventDelegate curvesChangedEvent;

        public bool isDirty { get; internal set; }

        /// <summary>
        /// False before any point is loaded, and after reading a curve that has no points.
        /// </summary>
        public bool IsValidRow { get { return row != null; } } 
        public string GID
        {
            get
            {
                return (string)row["gid"];
            }
        }
        public string EqlCurveGID
        {
            get
            {
                return (string)row["eqlcurve_gid"];
            }
            set
            {
                write("eqlcurve_gid", value);
            }
        }
        public double X
        {
            get
            {
                return (double)row["x"];
            }
            set
            {
                write("x", value);
            }
        }

        /// <summary>
        /// Sets the column directly instead of going through write, so isDirty stays unchanged.
        /// read uses this for the in-place conversion.
        /// </summary>
        public double XNW
        {
            get
            {
                return (double)row["x"];
            }
            set
            {
                row["x"] = value;
            }
        }
        public double Y
        {
            get
            {
                return (double)row["y"];
            }
            set
            {
                write("y", value);
            }
        }

        /// <summary>
        /// Same as XNW, for the y column.
        /// </summary>
        public double YNW
        {
            get
            {
                return (double)row["y"];
            }
            set
            {
                row["y"] = value;
            }
        }
        /// <summary>
        /// Only changes the in-memory row; update() must be called to store the value.
        /// </summary>
        private void write(string index , object newVal)
        {
            if (row[index].Equals(newVal) ) return;
            row[index] = newVal;
            isDirty = true;
        }

        public void setRow(DataRow r)
        {
            row = r;
        }
        public DataRow getRow()
        {
            return row;
        }

        /// <summary>
        /// dt is replaced first, so an empty id leaves an empty table and returns before row is
        /// reset, keeping the previous row. The two constant columns carry the configured add and
        /// delete image values on every row. After the conversion loop, row points at the last
        /// point, or is null when there are none.
        /// </summary>
        public void read(string eqlcurvegId)
        {
            dt = new DataTable();
            if (eqlcurvegId == "") return;
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                command.CommandText = "select *,:del as delete_image,:add as add_image  from " + this.TableName + " where eqlcurve_gid =:eqlcurve_gid order by x,y ASC";
                command.Parameters.Add("eqlcurve_gid", System.Data.DbType.String).Value = eqlcurvegId;
                command.Parameters.Add("add", System.Data.DbType.String).Value = configNameSpace.configCommon.addPng;
                command.Parameters.Add("del", System.Data.DbType.String).Value = configNameSpace.configCommon.delPng;

                SQLiteDataReader my_reader = command.ExecuteReader();
                dt.Load(my_reader);
            }

            //  convert to metric to USE
            this.row = null;
            foreach (DataRow r in dt.Rows) 
            {
                this.setRow(r);
                XNW = ConvertMetricImperial.gpmToLpm(XNW, true);
                YNW = ConvertMetricImperial.psiToBar(YNW);
            }
 
        }

        /// <summary>
        /// Writes the current row back after the reverse unit conversion. Values are formatted with
        /// the invariant culture, so the decimal separator is always a dot: 12.5 is written as
        /// 12.5, never 12,5. The event carries the GID of the shared table.eqlCurve, not this row's
        /// EqlCurveGID.
        /// </summary>
        public void update(bool bPump = false )
        {
            SqlUtils.execute("Update curves set eqlcurve_gid ='" + sqlText(this.EqlCurveGID) + "',x ='" + ConvertMetricImperial.lpmToGpm( this.X, false).ToString(CultureInfo.InvariantCulture) + "',y ='" + ConvertMetricImperial.barToPsi(this.Y, false).ToString(CultureInfo.InvariantCulture) + "'  where gid ='" + sqlText(GID) + "';");
            SqlUtils.updateChangeGid(this.TableName, this.GID);
            if (null != curvesChangedEvent) curvesChangedEvent(bPump ? "updatepump" : "update", table.eqlCurve.GID);
        }
        /// <summary>
        /// gId is the parent curve's id; it becomes the new point's eqlcurve_gid and is also passed
        /// to the event. Errors are logged rather than thrown, and in that case no event is raised.
        /// </summary>
        public void insert(string gId, double xx = 0, double yy = 0, bool bPump = false)
        {
            try
            {
                insertOnly(gId, xx, yy);
                if (null != curvesChangedEvent) curvesChangedEvent(bPump ?"insertpump" : "insert" , gId);
            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.APP_EQUATION, "Table " + this.TableName + ", insert error:" + exc.Message, true);
            }
        }
        /// <summary>
        /// Adds one point under a fresh Guid without raising the event. xx and yy are given in the
        /// in-memory unit and converted before they are stored.
        /// </summary>
        public void insertOnly(string curvegId, double xx = 0, double yy = 0)
        {
            var gid = Guid.NewGuid().ToString();
            SqlUtils.execute("Insert into " + TableName + "(gid,eqlcurve_gid,x,y) values ('" + gid + "','" + sqlText(curvegId) + "','" + ConvertMetricImperial.lpmToGpm(xx, false).ToString(CultureInfo.InvariantCulture) + "','" + ConvertMetricImperial.barToPsi(yy, false).ToString(CultureInfo.InvariantCulture) + "') ;");
            SqlUtils.updateChangeGid(this.TableName, gid);
        }
        /// <summary>
        /// The event reports the EqlCurveGID of the current row of the shared table.curves
        /// instance, not of the deleted point.
        /// </summary>
        public void delete( string gid, bool bPump)
        {

            SqlUtils.execute($"delete from {TableName} where gid='{sqlText(gid)}'");
            SqlUtils.updateChangeGid(this.TableName, gid);
            if (null != curvesChangedEvent) curvesChangedEvent(bPump ? "deletepump" : "delete", table.curves.EqlCurveGID);
        }

        /// <summary>
        /// The inner joins find only points whose eqlcurve and component rows exist, so other
        /// points are not deleted here. Each point's delete and its deletion record run in one
        /// execute. The description uses the stored, unconverted values, for example Valve
        /// size_id=3 x=12.50 y=4.00, in the current culture's format. The method always returns 0.
        /// </summary>
        internal int deleteChildrenOfEqlCurve(string eqlcurve_gid)
        {
            // First, query the rows that will be deleted
            var query = $@"SELECT c.gid, c.x, c.y, e.size_id, comp.name as component_name, comp.owner
                FROM {this.TableName} c
                JOIN eqlcurve e ON c.eqlcurve_gid = e.gid
                JOIN components comp ON e.component_gid = comp.gid
                WHERE c.eqlcurve_gid = '{sqlText(eqlcurve_gid)}';";
            DataTable dtCurves = SqlUtils.read(query);
            foreach (DataRow r in dtCurves.Rows)
            {
                string gid = (string)r["gid"];
                double x = (double)r["x"];
                double y = (double)r["y"];
                long size_id = (long)r["size_id"];
                string componentName = (string)r["component_name"];
                string owner = (string)r["owner"];
                string curveDescription = $"{componentName} size_id={size_id} x={x.ToString("F2")} y={y.ToString("F2")}";
                //  delete each one tracking
                string delete = $@"DELETE FROM {this.TableName} WHERE gid = '{sqlText(gid)}';
                    {SqlUtils.updateDeletedGidSql(gid, TableName, owner, curveDescription)}";
                SqlUtils.execute(delete );
            }

            return 0;
        }

        private static string sqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Builds an x axis shared by several curves, keyed by converted x values. Only the keys of
        /// pumps are used, and every value is 0, so the dictionary acts as a set.
        /// </summary>
        public Dictionary<double, double> GetDistinctX( Dictionary<string, int> pumps)
        {
            Dictionary<double, double> xvals = new Dictionary<double, double>();

            DataTable dt = new DataTable();
            List<string> listGIds = new List<string>();
            if (pumps.Count == 0) return xvals;   
            foreach (var kvp in pumps)
            {
                // Placeholders :gid0, :gid1 and so on are numbered in the same order in which the
                // loop below binds the keys.
                listGIds.Add(":gid" + listGIds.Count);
            }

            using (SQLiteCommand command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                string gids = string.Join( ",", listGIds);
                // Besides every distinct x, each curve adds its largest stored x plus 0.1, a point
                // just past its end. That sum is taken before unit conversion.
                command.CommandText = $@"SELECT DISTINCT(x) FROM
                                        (
                                            SELECT DISTINCT(x) FROM curves WHERE eqlcurve_gid IN ({gids}) UNION SELECT x FROM (SELECT max(x+.1) AS x FROM curves WHERE eqlcurve_gid IN({gids}) GROUP BY eqlcurve_gid)) ORDER BY x ASC";
                int index = 0;
                foreach (var kvp in pumps)
                {
                    command.Parameters.Add("gid" + index, System.Data.DbType.String).Value = kvp.Key;
                    index++;
                }

                SQLiteDataReader my_reader = command.ExecuteReader();
                dt.Load(my_reader);
            }
            //  add the 100%
            double dPrior = 0;
            foreach (DataRow r in dt.Rows)
            {
                double cx = ConvertMetricImperial.gpmToLpm((double)r["x"], true);
                // A demand that falls between the previous x and this one is added as its own key.
                // For example, with converted x values 0, 50 and 100 and an activeDemand of 60: at
                // 100 the previous x is 50, so 60 is added, giving keys 0, 50, 60 and 100. Because
                // dPrior starts at 0, a demand between 0 and the first x is added at the first
                // row.
                if ((cx >= table.results.activeDemand) && (dPrior <= table.results.activeDemand)) xvals[table.results.activeDemand ] =0;      // 100% marker
                if ((cx >= table.results.totalDemand) && (dPrior <= table.results.totalDemand)) xvals[table.results.totalDemand] = 0;      // 100% marker
                xvals[cx] = 0;
                dPrior = cx;
            }

            return xvals;
        }

        /// <summary>
        /// Returns "" for a usable curve. Otherwise it returns a message naming the pipe and
        /// component when the eqlcurve row is missing, there are fewer than two points, a point has
        /// a negative x or y, or two points share an x. Any exception is logged and becomes a
        /// generic message.
        /// </summary>
        public string validate_CurveIds(long pipeId, string curvegId)
        {
            try
            {
                this.read(curvegId);
                table.eqlCurve.readId(curvegId);
                if (table.eqlCurve.dt.Rows.Count == 0)
                {
                    table.components.read(table.eqlCurve.ComponentGID);
                    return string.Format(ZenbeRel.res.Str("Pipes ID:{0} Component {1} was must have at least 2 points. Please edit the component."), pipeId, table.components.Name);
                }
                if (this.dt.Rows.Count < 2)
                {
                    table.components.read(table.eqlCurve.ComponentGID);
                    return string.Format(ZenbeRel.res.Str("Pipes ID:{0} Component {1} was must have at least 2 points. Please edit the component."), pipeId, table.components.Name);
                }
                else
                {
                    //  chek >0 and no ties
                    double x_prev = -1;
                    foreach (DataRow r in this.dt.Rows)
                    {
                        this.setRow(r);
                        if (this.X < 0 || this.Y < 0)
                        {
                            table.components.read(table.eqlCurve.ComponentGID);
                            return string.Format(ZenbeRel.res.Str("Pipes ID:{0} Component {1} points must be >0. Please edit the component."), pipeId, table.components.Name);
                        }
                        // Rows come sorted by x, so equal x values sit next to each other and one
                        // comparison with the previous point finds them. The start value -1 can
                        // never match, because negative x is rejected first. An x or y of zero
                        // passes.
                        if (x_prev == this.X)
                        {
                            table.components.read(table.eqlCurve.ComponentGID);
                            return string.Format(ZenbeRel.res.Str("Pipes ID:{0} Component {1} has 2 points with the same X. Please edit the component."), pipeId, table.components.Name);
                        }
                        x_prev = this.X;  
                        double yp = this.Y;
                    }

                    
                }
            }
            catch (Exception exc)
            {
                log.info(log.eApp.APP_EQUATION, "validate_CurveIds Ignoring unexpected error " + exc.Message);
                string s = string.Format(ZenbeRel.res.Str("Pipes ID:{0}  Component {1}. Has invalid curve information. Please delete / add the component."), pipeId, table.components.Name);
                log.info(log.eApp.APP_EQUATION, "validate_CurveIds Ignoring unexpected error " + exc.Message);
                return s;
            }
            return "";
        }

        /// <summary>
        /// Removes points that have no parent curve id.
        /// </summary>
        internal void noNulls()
        {
            SqlUtils.execute("delete from curves where eqlcurve_gid is null;");

        }
    }
}
