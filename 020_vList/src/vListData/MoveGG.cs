/*
 * Moves threaded pieces whose end preparation reads as grooved into the weld tables. count
 * previews how many lines and pieces a move would touch. move builds one forward SQL batch and a
 * matching undo batch, records them under one transaction id, and runs the forward batch inside a
 * transaction. It then revalidates both line sets and drops the cached line tables. Both methods
 * select a line as soon as any of its live pieces is grooved, and the mode decides whether all of
 * its pieces move or only the grooved ones.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace vListData
{
  class MoveGG : UtilityFunctions
  {
    public enum eMoveGG { GroovedPieces, GroovedLines };

    /// <summary>
    /// Matches an end_prep that, once upper-cased, contains G, V or X and no T. A null is read as
    /// an empty string and never matches. For example, "gv" matches, while "GT" and "" do not.
    /// </summary>
    private static string groovedSql(string col) =>
      "(upper(ifnull(" + col + ",'')) glob '*[GVX]*' and upper(ifnull(" + col + ",'')) not like '%T%')";

    public static void count(eMoveGG mode, out int lineCount, out int pieceCount)
    {
      // In GroovedLines mode every live piece of a qualifying line is counted; in GroovedPieces
      // mode only the grooved pieces are.
      string pieceWhere = mode == eMoveGG.GroovedPieces ? "and " + groovedSql("tp.end_prep") : "";
      string hasGroovedPiece = groovedSql("g.end_prep");
      DataTable dt = SqlUtils.read(
        $@"select count(distinct tl.gid) as line_count, count(tp.gid) as piece_count
                from ThreadLines tl
                join ThreadPieces tp on tp.line_gid = tl.gid and tp.deleted_at is null
                where tl.deleted_at is null
                and exists (select 1 from ThreadPieces g where g.line_gid = tl.gid and g.deleted_at is null and {hasGroovedPiece})
                {pieceWhere};");
      // Both counts stay zero when the query returns no table or no row.
      lineCount = 0;
      pieceCount = 0;
      if (dt != null && dt.Rows.Count > 0)
      {
        lineCount = Convert.ToInt32(dt.Rows[0]["line_count"]);
        pieceCount = Convert.ToInt32(dt.Rows[0]["piece_count"]);
      }
    }

    public int move(eMoveGG mode, string transactionId = null)
    {
      if (string.IsNullOrEmpty(transactionId))
        transactionId = System.Guid.NewGuid().ToString();

      // Selects live thread lines that have at least one live grooved piece, in line_name order,
      // together with each line's total live piece count.
      string hasGroovedPiece = groovedSql("tp.end_prep");
      DataTable dt = SqlUtils.read(
        @"select tl.gid, tl.line_name,
                (select count(*) from ThreadPieces p where p.line_gid = tl.gid and p.deleted_at is null) as piece_count
                from ThreadLines tl
                where tl.deleted_at is null
                and exists (select 1 from ThreadPieces tp where tp.line_gid = tl.gid and tp.deleted_at is null and " + hasGroovedPiece + @")
                order by tl.line_name;");
      if (dt.Rows.Count == 0)
        return 0;

      string strSQL = "", undoSQL = "";
      int totalMoved = 0;
      // Caches the weld line gid per line name, so thread lines sharing a name in one run reuse
      // one weld line, even one whose insert still sits only in the pending batch.
      Dictionary<string, string> weldLineGidFor = new Dictionary<string, string>();

      foreach (DataRow tl in dt.Rows)
      {
        string threadLineGid = (string)tl["gid"];
        string lineName = tl["line_name"].ToString();
        // count vs total piece count to mark a line fully moved
        long totalPieceCount = Convert.ToInt64(tl["piece_count"]);

        // GroovedLines moves every live piece of the line; GroovedPieces moves only the grooved
        // ones.
        string pieceFilter = mode == eMoveGG.GroovedPieces ? "and " + groovedSql("end_prep") : "";
        DataTable tpDt = SqlUtils.read(
          $"select * from ThreadPieces where line_gid = '{threadLineGid}' and deleted_at is null {pieceFilter} order by piece_id;");
        if (tpDt.Rows.Count == 0)
          continue;

        if (!weldLineGidFor.TryGetValue(lineName, out string weldLineGid))
        {
          // The first live weld line with the same name is reused; otherwise a new weld line is
          // copied from the thread line's columns.
          object existing = SqlUtils.executeScalar(
            "select gid from WeldLines where line_name = '" + SqlUtils.fixText(lineName) + "' and deleted_at is null limit 1;", showErr: true);
          if (existing != null && existing != System.DBNull.Value)
          {
            weldLineGid = existing.ToString();
          }
          else
          {
            weldLineGid = System.Guid.NewGuid().ToString();
            strSQL += $@"insert into WeldLines (gid,line_name,qty,notes,element_id,pipe_type,deleted_at)
                            select '{weldLineGid}',line_name,qty,notes,element_id,pipe_type,null from ThreadLines where gid = '{threadLineGid}';";
            // Undo statements for inserts are prepended, so undo deletes the newest rows first and
            // removes a weld line only after its pieces.
            undoSQL = "delete from WeldLines where gid = '" + weldLineGid + "';" + undoSQL;
          }
          weldLineGidFor[lineName] = weldLineGid;
        }

        foreach (DataRow tp in tpDt.Rows)
        {
          string threadPieceGid = (string)tp["gid"];
          // Quantity defaults to 1 when the column is missing or null, and any value below 1 is
          // raised to 1.
          long pieceQty = tp.Table.Columns.Contains("qty") && tp["qty"] != System.DBNull.Value ? Convert.ToInt64(tp["qty"]) : 1;
          if (pieceQty < 1) pieceQty = 1;

          // one weld piece per quantity unit moved
          for (long i = 0; i < pieceQty; i++)
          {
            // Each unit of quantity becomes its own weld piece with exactly one outlet, so a piece
            // of qty 3 yields three weld pieces.
            string newWeldPieceGid = System.Guid.NewGuid().ToString();
            string newWeldOutletGid = System.Guid.NewGuid().ToString();

            // piece_id is computed as max plus one within the target weld line when the statement
            // runs, so earlier inserts in the same batch count. With a current maximum of 4 and
            // qty 2, the new pieces get 5 and 6.
            strSQL += $@"insert into WeldPieces (gid,line_gid,piece_name,section_id,piece_id,diameter_id,color_name,end_prep,notes,length,make_on,element_id,pipe_type,pipe_type_gid,deleted_at)
                            select '{newWeldPieceGid}','{weldLineGid}',piece_name,section_id,
                            (select ifnull(max(piece_id),0)+1 from WeldPieces where line_gid = '{weldLineGid}'),
                            diameter_id,color_name,end_prep,notes,length,make_on,element_id,pipe_type,pipe_type_gid,null
                            from ThreadPieces where gid = '{threadPieceGid}';";
            // The outlet copies its piece_id from the new weld piece, uses outlet 1, and takes
            // both center and run length from the thread piece length. A thread piece without a
            // component part gets fitting_pos '0' and the configured no-fitting component and
            // part; otherwise it gets '-1' and its own component ids.
            strSQL += $@"insert into WeldOutlets (gid,weld_piece_gid,piece_id,outlet_id,center_length,run_length,fitting_pos,diameter_id,notes,make_on,element_id,component_gid,component_part_gid,deleted_at)
                            select '{newWeldOutletGid}','{newWeldPieceGid}',
                            (select piece_id from WeldPieces where gid = '{newWeldPieceGid}'),
                            '1',length,length,
                            case when ifnull(component_part_gid,'') = '' then '0' else '-1' end,
                            diameter_id,notes,make_on,element_id,
                            case when ifnull(component_part_gid,'') = '' then '{configNameSpace.config_vList.ODINoFitting}' else component_gid end,
                            case when ifnull(component_part_gid,'') = '' then '{configNameSpace.config_vList.ODINoFittingPart}' else component_part_gid end,
                            null
                            from ThreadPieces where gid = '{threadPieceGid}';";
            undoSQL = $"delete from WeldOutlets where gid = '{newWeldOutletGid}';delete from WeldPieces where gid = '{newWeldPieceGid}';" + undoSQL;
          }
          // The thread piece is soft-deleted rather than removed, so its undo only has to clear
          // deleted_at.
          strSQL += "update ThreadPieces set deleted_at = datetime('now') where gid = '" + threadPieceGid + "';";
          undoSQL += "update ThreadPieces set deleted_at = null where gid = '" + threadPieceGid + "';";
          // totalMoved counts thread pieces, not the weld pieces created from them.
          totalMoved++;
        }

        // When every live piece of the line was moved, the thread line is soft-deleted and its
        // messages are removed. This always holds in GroovedLines mode, because both queries use
        // the same filters.
        if (tpDt.Rows.Count >= totalPieceCount)
        {
          strSQL += "update ThreadLines set deleted_at = datetime('now') where gid = '" + threadLineGid + "';";
          strSQL += "delete from messages where line_gid = '" + threadLineGid + "';";
          undoSQL += "update ThreadLines set deleted_at = null where gid = '" + threadLineGid + "';";
        }
      }

      if (strSQL == "")
        return 0;

      // The undo record is stored before the batch executes.
      UtilityFunctions.manager.insert("MoveGG", table.threadPieces.TableName, UnDo.CurrentTab, strSQL, undoSQL, transactionId);
      SqlUtils.executeNonQuery("begin transaction;" + strSQL + "commit;");
      // Both line sets are revalidated because pieces left one and joined the other.
      Validate.validateThreadLines();
      Validate.validateWeldLines();
      table.weldLines.dtLine = null;   // force re-initialization on next reference
      table.threadLines.dtLine = null;
      UtilityFunctions.utilityFunctionsEvent("MoveGG");
      return totalMoved;
    }
  }
}
