/*
 * Holds the points of flow curves from the SQLite "curves" table, keyed by an eqlcurve gid, in a
 * DataTable with one current row that the property accessors read and write. read loads and
 * converts a curve's points, and validate_CurveIds and duplicateCurve both call it before walking
 * the rows through setRow. GetDistinctX builds the x axis for several curves at once, and
 * insertSql and duplicateCurve return SQL text for the caller to run. The current row is shared
 * state, so any call that loops with setRow leaves it on the last row it visited.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using BelsaVia;

namespace vCalcDataReports
{
    public class Curves
    {
        private readonly string TableName = "curves";


        public bool IsValidRow { get { return row != null; } }
        public string GID { get { return (string) row["gid"]; } }
        /// <summary>
        /// Setters that go through write only mark the object dirty when the value really changes.
        /// </summary>
        public string EqlCurveGID { get { return (string) row["eqlcurve_gid"]; } set { write("eqlcurve_gid", value); } }
        public double X { get { return (double) row["x"];} set { write("x", value); } }
        /// <summary>
        /// XNW and YNW write the column directly and never set isDirty, so read can convert units
        /// in place without the loaded data counting as edited.
        /// </summary>
        public double XNW { get { return 	(double)row["x"];} set { row["x"] = value; } }
        public double Y { get { return (double) row["y"];} set { write("y", value); } }
        public double YNW { get { return 	(double)row["y"];} set { row["y"] = value; } }

 
        public bool  isDirty { get; internal set; }

        public Curves()
        {
        }

        /// <summary>
        /// Compares with Equals on the boxed values, so a double column set to an equal double is a
        /// no-op and isDirty stays as it was.
        /// </summary>
        void write(string index, object newVal)
        {
            if (row[index].Equals(newVal))
                return;

            row[index] = newVal;

            isDirty = true;

        }
        public DataTable dt { get; set; }
        public DataTable dtCategories { get; set; }
        private DataRow row;

        public void setRow(DataRow r)
        {
            row = r;
        }
        public DataRow getRow() { return row; }
        /// <summary>
        /// Replaces dt even for an empty id, so an empty id leaves a table with no columns and no
        /// rows rather than the previous curve's data.
        /// </summary>
        public void read(string eqlcurvegId)
        {

            dt = new DataTable();

            if (eqlcurvegId == "")
            {
                return;
            }

            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))

            {
                // The two extra columns copy the add and delete image values into every row.
                // Ordering by x then y puts equal x values next to each other, which
                // validate_CurveIds depends on.
                cmd.CommandText = "select *,:del as delete_image,:add as add_image  from " + TableName + " where eqlcurve_gid =:eqlcurve_gid order by x,y ASC";
                cmd.Parameters.Add("eqlcurve_gid", DbType.String).Value = eqlcurvegId;

                cmd.Parameters.Add("add", DbType.String).Value = configNameSpace.configCommon.addPng;
                cmd.Parameters.Add("del", DbType.String).Value = configNameSpace.configCommon.delPng;

                SQLiteDataReader r = cmd.ExecuteReader();
                dt.Load(r);

            }

            // After the loop the current row is the last point, or null when the curve has no
            // points.
            row = null;
            foreach (DataRow r in dt.Rows)
            {
                setRow(r);

                // Stored values are converted once at load, so X and Y read back from dt are in
                // the converted units, not as stored.
                XNW = ConvertMetricImperial.gpmToLpm(XNW, false);
                YNW = ConvertMetricImperial.psiToBar(YNW);
            }
        }

        public void update(bool skipValueConversion = false)
        {
           
        }

        public void insert(string pumpgID, double xx = 0, double yy = 0, bool skipValueConversion = false)
        {
        
        }

        public string insertSql(string curvegId, double xx = 0, double yy = 0, bool skipValueConversion = false)
        {
            string newgid = System.Guid.NewGuid().ToString();
            
            
            // Every value is quoted as text. Single quotes in the curve id are doubled, and the
            // numbers use the invariant culture, so 1.5 is written with a dot under any locale. A
            // null id is written as an empty string.
            return "Insert into " + TableName + "(gid,eqlcurve_gid,x,y) values ('" +
                             newgid + "','" +
                             (curvegId ?? "").Replace("'", "''") + "','" +
                             xx.ToString(System.Globalization.CultureInfo.InvariantCulture) + "','" +
                             yy.ToString(System.Globalization.CultureInfo.InvariantCulture) + "') ;";
        }


        public void insertOnly(string pumpgID, double xx = 0, double yy = 0, bool skipValueConversion = false)
        {
          
        }
        public void delete(string eqlcurvegid,bool deleteSingleRow)
        {
           
        }

        internal int deleteChildrenOfEqlCurve(string eqlcurvegid)
        {

            return 0;
        }


        public Dictionary<double, double> GetDistinctX(Dictionary<string, int> pumps)
        {


            Dictionary<double, double> lst = new Dictionary<double, double>();
            DataTable dist = new DataTable();

            List<string> gidList = new List<string>();

            if (pumps.Count == 0)
            {
                return lst;
            }   

            // Makes one placeholder per pump, for example :gid0,:gid1 for two pumps. The
            // parameters added below use the same index order.
            foreach (var pump in pumps)
                gidList.Add(":gid" + gidList.Count);

            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                //The union statement with the max x gives a curve past the intersection point of two pumps. This stops the spline go (bad) off into the distance when all points are above zero on the chart, 
                string pumpan = string.Join(",", gidList);
                // The UNION adds each curve's largest x plus 0.1 as an extra point. DISTINCT on
                // the outer select drops x values shared by several curves.
                cmd.CommandText = "SELECT DISTINCT(x) FROM\r\n                                        (\r\n                                            SELECT DISTINCT(x) FROM curves WHERE eqlcurve_gid IN (" + pumpan + ") UNION SELECT x FROM (SELECT max(x+.1) AS x FROM curves WHERE eqlcurve_gid IN(" + pumpan + ") GROUP BY eqlcurve_gid)) ORDER BY x ASC";

                int i = 0;
                foreach (var pump in pumps)
                    cmd.Parameters.Add("gid" + i++, DbType.String).Value = pump.Key;

                SQLiteDataReader r = cmd.ExecuteReader();
                dist.Load(r);
            }

            // Starts at 0, so a demand of 0 or less is inserted as soon as the first x is at least
            // that demand.
            double xlast = 0;
            foreach (DataRow x in dist.Rows)
            {
                double xval = ConvertMetricImperial.gpmToLpm((double)x["x"], true);

                // A demand is added when it falls between the previous and the current x. With x
                // values 0, 50 and 100 and activeDemand 70, it is added when xval is 100 and xlast
                // is 50. Keys are unique, so a demand equal to an existing x collapses into one
                // entry.
                if ((xval >= table.results.activeDemand) && (xlast <= table.results.activeDemand))
                    lst[table.results.activeDemand] = 0;
               
                if ((xval >= table.results.totalDemand) && (xlast <= table.results.totalDemand))
                    lst[table.results.totalDemand] = 0;

                // Only the keys carry meaning; every value stored is 0.
                lst[xval] = 0;
                xlast = xval;
            }
            return lst;
        }

        /// <summary>
        /// Returns an empty string when the curve is valid, otherwise the first problem found as a
        /// message naming the pipe and component.
        /// </summary>
        public string validate_CurveIds(long pipeId,string curvegId)
        {
            
            try
            {

                read(curvegId);
                table.eqlCurve.readId(curvegId);

                // This check covers a missing eqlCurve row. The next one covers a curve with fewer
                // than two points; both return the same message.
                if (table.eqlCurve.dt.Rows.Count == 0)
                {
                    table.components.read(table.eqlCurve.ComponentGID);
                        
                    return string.Format(ZenbeRel.res.Str("Pipes ID:{0} Component {1} was must have at least 2 points. Please edit the component."), pipeId, table.components.Name );
                    
                }
                if (dt.Rows.Count < 2)
                {
                    table.components.read(table.eqlCurve.ComponentGID);
   
                    return string.Format(ZenbeRel.res.Str("Pipes ID:{0} Component {1} was must have at least 2 points. Please edit the component."), pipeId, table.components.Name );
                }
    

                // Starts at -1, so the first point never matches. Since the rows are sorted by x,
                // checking only the previous point finds every repeated X.
                double xlast = -1;
                foreach (DataRow r in dt.Rows)
                {
                    setRow(r);
                    // Tests the converted values that read left in the row.
                    if (X < 0 || Y < 0)
                    {
                        table.components.read(table.eqlCurve.ComponentGID);
                        return string.Format(ZenbeRel.res.Str("Pipes ID:{0} Component {1} points must be >0. Please edit the component."), pipeId, table.components.Name);
                    }

                    if (xlast == X)
                    {
                        table.components.read(table.eqlCurve.ComponentGID);
                        return string.Format(ZenbeRel.res.Str("Pipes ID:{0} Component {1} has 2 points with the same X. Please edit the component."), pipeId, table.components.Name);
                    }
    
                    xlast = X;
                }

            }
            catch (Exception e)
            {
                BelsaVia.log.info(BelsaVia.log.eApp.vDataRpt, "validate_CurveIds Ignoring unexpected error " + e.Message);
                string msg = string.Format(ZenbeRel.res.Str("Pipes ID:{0}  Component {1}. Has invalid curve information. Please delete / add the component."), pipeId, table.components.Name);
                BelsaVia.log.info(BelsaVia.log.eApp.vDataRpt, "validate_CurveIds Ignoring unexpected error " + e.Message);
                return msg;
            }

            return "";
        }

        internal string duplicateCurve(string currEqlId, string newEqlId)
        {
            read(currEqlId);
            string sqlStatement = "";

            foreach (DataRow r in dt.Rows)
            {
                // read converted the points, so they are converted back here before building the
                // inserts. All the statements are joined into one string, which is empty when the
                // source curve has no points.
                sqlStatement += insertSql(newEqlId, ConvertMetricImperial.lpmToGpm((double)r["x"], true), ConvertMetricImperial.barToPsi((double)r["y"], true), false);
            }
            return sqlStatement;
        }

        internal void noNulls()
        {
            // Removes points that belong to no curve, which read and GetDistinctX could never
            // select by gid.
            SqlUtils.execute("delete from curves where eqlcurve_gid is null;");
        }
    }
}
