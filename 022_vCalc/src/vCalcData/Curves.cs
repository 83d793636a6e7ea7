/*
 * Wraps rows of the curves table, where each row is an x/y point of one eqlcurve gid, around a
 * single current DataRow. read and validate_CurveIds set that row, and so does setRow. read loads
 * a curve's points from the first component connection and converts them in memory with gpmToLpm
 * and psiToBar. update and insertOnly convert back with lpmToGpm and barToPsi before writing, and
 * each of them records a change through SqlUtils. The static curvesChangedEvent is shared by every
 * instance and gets a "pump" suffix on its action name when bPump is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Data;
using System.Data.SQLite;
using configNameSpace;
using BelsaVia;

namespace vCalcData
{
  public class Curves
  {
    /// <summary>
    /// Current point; null until setRow or read supplies one, and every property below casts
    /// straight from it.
    /// </summary>
    private DataRow row;
    public DataTable dt { get; set; }
    public DataTable dtCategories { get; set; }

    public bool IsValidRow
    {
      get => row != null;
    }

    public string GID
    {
      get => (string)row["gid"];
    }

    public string EqlCurveGID
    {
      get => (string)row["eqlcurve_gid"];
      set => write("eqlcurve_gid", value);
    }

    public double X
    {
      get => (double)row["x"];
      set => write("x", value);
    }

    /// <summary>
    /// Same column as X, but written without going through write, so isDirty is left unchanged;
    /// read uses it to convert loaded values in place.
    /// </summary>
    public double XNW
    {
      get => (double)row["x"];
      set => row["x"] = value;
    }

    public double Y
    {
      get => (double)row["y"];
      set => write("y", value);
    }

    public double YNW
    {
      get => (double)row["y"];
      set => row["y"] = value;
    }

    public bool isDirty { get; internal set; }

    /// <summary>
    /// Compares the boxed old and new values with Equals, so setting X to the value it already
    /// holds leaves isDirty false; a DBNull cell never equals the new value and is overwritten.
    /// Only the DataRow changes here; nothing reaches the database until update.
    /// </summary>
    private void write(string index, object newVal)
    {
      if (row[index].Equals(newVal))
        return;

      row[index] = newVal;
      isDirty = true;
      return;
    }

    private readonly string TableName = "curves";

    public Curves()
    {
    }

    public void setRow(DataRow r)
    {
      row = r;
    }

    public DataRow getRow()
    {
      return row;
    }

    public void read(string eqlcurvegId)
    {
      dt = new DataTable();
      // An empty id leaves dt empty but keeps whatever row was current before.
      if (eqlcurvegId == "")
        return;

      using (var command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
      {
        // Every row also carries the configured add and delete image values as add_image and
        // delete_image columns, and points come back sorted by x, then y.
        command.CommandText = "select *,:del as delete_image,:add as add_image  from " + TableName + " where eqlcurve_gid =:eqlcurve_gid order by x,y ASC";
        command.Parameters.Add("eqlcurve_gid", DbType.String).Value = eqlcurvegId;
        command.Parameters.Add("add", DbType.String).Value = configCommon.addPng;
        command.Parameters.Add("del", DbType.String).Value = configCommon.delPng;
        var reader = command.ExecuteReader();
        dt.Load(reader);
      }
      row = null;// This is so EditCurveViewModel doesn't have a current row set if there are no curves

      // After this loop row points at the last loaded point, not the first.
      foreach (DataRow dr in dt.Rows)
      {
        // Really  ugly patch of the day to covert
        setRow(dr);// force write to row
        XNW = ConvertMetricImperial.gpmToLpm(XNW, true);
        YNW = ConvertMetricImperial.psiToBar(YNW);
      }
    }

    public void update(bool bPump = false)
    {
      // Values are converted back and formatted with the invariant culture so a decimal comma
      // never reaches the SQL text; quoted strings go through sqlText.
      string s = @"Update curves set eqlcurve_gid ='" + sqlText(EqlCurveGID) +
                       @"',x ='" + (ConvertMetricImperial.lpmToGpm(X, false)).ToString(CultureInfo.InvariantCulture) +
                       @"',y ='" + (ConvertMetricImperial.barToPsi(Y, false)).ToString(CultureInfo.InvariantCulture) + "'" +
                       @"  where gid ='" + sqlText(GID) + @"';";
      SqlUtils.execute(s);
      SqlUtils.updateChangeGid(TableName, GID);

      // The gid sent is the one held by table.eqlCurve, not this point's EqlCurveGID.
      curvesChangedEvent?.Invoke(bPump ? "updatepump" : "update", table.eqlCurve.GID);

      return;
    }

    private static string sqlText(string value)
    {
      // Null becomes an empty string and each single quote is doubled, so O'Brien is written as
      // O''Brien.
      return (value ?? "").Replace("'", "''");
    }

    public delegate void curvesChangedEventChangedEventDelegate(string actionName, string gid);

    public static event curvesChangedEventChangedEventDelegate curvesChangedEvent;

    public void insert(string gId, double xx = 0, double yy = 0, bool bPump = false)
    {
      try
      {
        // If insertOnly throws, the event is skipped and the error is only logged.
        insertOnly(gId, xx, yy);

        curvesChangedEvent?.Invoke(bPump ? "insertpump" : "insert", gId);
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.Data, "Table " + TableName + ", insert error:" + ex.Message);
      }
    }

    public void insertOnly(string curvegId, double xx = 0, double yy = 0)
    {
      // Each point gets a new Guid as its gid; curvegId is the owning eqlcurve gid.
      string gid = Guid.NewGuid().ToString();
      SqlUtils.execute("Insert into " + TableName + "(gid,eqlcurve_gid,x,y) values ('" + sqlText(gid) +
                        @"','" + sqlText(curvegId) +
                        @"','" + (ConvertMetricImperial.lpmToGpm(xx, false)).ToString(CultureInfo.InvariantCulture) +
                        @"','" + (ConvertMetricImperial.barToPsi(yy, false)).ToString(CultureInfo.InvariantCulture) + @"') ;");
      SqlUtils.updateChangeGid(TableName, gid);
    }

    public void delete(string gid, bool bPump)
    {
      SqlUtils.execute($"delete from {TableName} where gid='{sqlText(gid)}'");
      // The change record uses the gid that was deleted.
      SqlUtils.updateChangeGid(TableName, gid);

      // The event carries the EqlCurveGID of the current row of the shared table.curves instance.
      curvesChangedEvent?.Invoke(bPump ? "deletepump" : "delete", table.curves.EqlCurveGID);
    }

    internal int deleteChildrenOfEqlCurve(string eqlcurve_gid)
    {
      // The inner joins mean points whose eqlcurve or component row is missing are not returned
      // and so are not deleted here.
      var context =
      $@"SELECT c.gid, c.x, c.y, e.size_id, comp.name as component_name, comp.owner
                FROM {TableName} c
                JOIN eqlcurve e ON c.eqlcurve_gid = e.gid
                JOIN components comp ON e.component_gid = comp.gid
                WHERE c.eqlcurve_gid = '{sqlText(eqlcurve_gid)}';";

      var dt = SqlUtils.read(context);
      foreach (DataRow dr in dt.Rows)
      {
        var gid = (string)dr["gid"];
        var x = (double)dr["x"];
        var y = (double)dr["y"];
        var size_id = (long)dr["size_id"];
        var component_name = (string)dr["component_name"];
        var owner = (string)dr["owner"];

        // Label stored with the deletion record, e.g. "Pump size_id=3 x=12.50 y=4.00", built from
        // the unconverted stored x and y.
        var name = $"{component_name} size_id={size_id} x={x.ToString("F2")} y={y.ToString("F2")}";

        var sql = $@"DELETE FROM {TableName} WHERE gid = '{sqlText(gid)}';
                    {SqlUtils.updateDeletedGidSql(gid, TableName, owner, name)}";

        SqlUtils.execute(sql);
      }
      // Returns 0 whatever number of points was deleted.
      return 0;
    }

    // pumps = id,curve_id
    public Dictionary<double, double> GetDistinctX(Dictionary<string, int> pumps)
    {
      // The keys of pumps are eqlcurve gids; their int values are not read. The result is used as
      // a set of x values, each mapped to 0.
      Dictionary<double, double> dict = new Dictionary<double, double>();
      DataTable dt = new DataTable();
      List<string> listString = new List<string>();
      if (pumps.Count == 0)
        return dict;

      // One numbered placeholder per curve, e.g. three curves give :p0,:p1,:p2, bound below in the
      // same enumeration order.
      foreach (var d in pumps)
        listString.Add(":p" + listString.Count);

      using (var command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
      {
        string eqlcruvegId = String.Join(",", listString);
        // Besides every distinct x, each curve adds its largest x plus 0.1 in stored units, a
        // point just past the end of that curve.
        command.CommandText = @"SELECT DISTINCT(x) FROM
                                        (
                                            SELECT DISTINCT(x) FROM curves WHERE eqlcurve_gid IN (" + eqlcruvegId + ") UNION SELECT x FROM (SELECT max(x+.1) AS x FROM curves WHERE eqlcurve_gid IN(" + eqlcruvegId + ") GROUP BY eqlcurve_gid)) ORDER BY x ASC";
        int index = 0;
        foreach (var d in pumps)
          command.Parameters.Add("p" + index++, DbType.String).Value = d.Key;
        var reader = command.ExecuteReader();
        dt.Load(reader);
      }
      // A demand is added when it lies between the previous and the current x. With points 0, 50
      // and 100 and activeDemand 70, the step from 50 to 100 adds key 70. A demand equal to a
      // point maps to that same key. Because last starts at 0, a demand of 0 is added at the first
      // point.
      double last = 0;
      foreach (DataRow dr in dt.Rows)
      {
        var x = ConvertMetricImperial.gpmToLpm((double)dr["x"], true);
        if (x >= table.results.activeDemand && last <= table.results.activeDemand)
          dict[table.results.activeDemand] = 0;
        if (x >= table.results.totalDemand && last <= table.results.totalDemand)
          dict[table.results.totalDemand] = 0;
        dict[x] = 0;
        last = x;
      }
      return dict;
    }

    /// <summary>
    /// Returns an empty string when the curve passes, otherwise a localized message naming the pipe
    /// id and the component found through table.eqlCurve.ComponentGID. Leaves this instance,
    /// table.eqlCurve and table.components loaded with the checked curve.
    /// </summary>
    public string validate_CurveIds(long pipeId, string curvegId)
    {
      try
      {
        read(curvegId);
        table.eqlCurve.readId(curvegId);

        if (table.eqlCurve.dt.Rows.Count == 0)
        {
          table.components.read(table.eqlCurve.ComponentGID);
          return string.Format(ZenbeRel.res.Str("Pipes ID:{0} Component {1} was must have at least 2 points. Please edit the component."), pipeId, table.components.Name);
        }

        // Checked after the eqlcurve lookup, so a missing eqlcurve row gives the same two-point
        // message.
        if (dt.Rows.Count < 2)
        {
          table.components.read(table.eqlCurve.ComponentGID);
          return string.Format(ZenbeRel.res.Str("Pipes ID:{0} Component {1} was must have at least 2 points. Please edit the component."), pipeId, table.components.Name);
        }
        double prevX = -1;
        // Points arrive sorted by x, so equal x values sit next to each other and comparing with
        // the previous point finds every duplicate; X and Y are the converted values from read.
        foreach (DataRow dr in dt.Rows)
        {
          setRow(dr);
          // Zero passes; only negative coordinates are rejected. prevX starts at -1 and can never
          // match, because a negative X has already returned.
          if (X < 0 || Y < 0)
          {
            table.components.read(table.eqlCurve.ComponentGID);
            return string.Format(ZenbeRel.res.Str("Pipes ID:{0} Component {1} points must be >0. Please edit the component."), pipeId, table.components.Name);
          }
          if (prevX == X)
          {
            table.components.read(table.eqlCurve.ComponentGID);
            return string.Format(ZenbeRel.res.Str("Pipes ID:{0} Component {1} has 2 points with the same X. Please edit the component."), pipeId, table.components.Name);
          }
          prevX = X;
          var prevY = Y;
        }
      }
      catch (Exception ex)
      {
        log.info(log.eApp.Data, "validate_CurveIds Ignoring unexpected error " + ex.Message);
        // Any exception yields a generic message naming whatever component table.components last
        // held.
        var errorMessage1 = string.Format(ZenbeRel.res.Str("Pipes ID:{0}  Component {1}. Has invalid curve information. Please delete / add the component."), pipeId, table.components.Name);
        log.info(log.eApp.Data, "validate_CurveIds Ignoring unexpected error " + ex.Message);
        return errorMessage1;
      }
      return "";
    }

    internal void noNulls()
    {
      // Removes points not attached to any eqlcurve.
      SqlUtils.execute("delete from curves where eqlcurve_gid is null;");

      return;
    }
  }
}
