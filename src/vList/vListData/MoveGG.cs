/*
 * Moves grooved thread pieces (end prep containing G, V or X and no T) from
 * ThreadLines/ThreadPieces into WeldLines, WeldPieces and WeldOutlets. count gives preview totals.
 * move builds a forward SQL script and a matching reverse script, stores both through
 * manager.insert, and runs the forward script in one transaction. It then revalidates both line
 * kinds, resets dtLine on both line tables and raises the "MoveGG" event. GroovedPieces moves only
 * the grooved pieces, while GroovedLines moves every live piece of any line that has at least one
 * grooved piece.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BelsaVia;
using configNameSpace;

namespace vListData {

  internal class MoveGG : UtilityFunctions {

    public enum eMoveGG {
      GroovedPieces,
      GroovedLines
    }

    /// <summary>
    /// A null end_prep becomes '' and the value is upper-cased because glob is case-sensitive; for
    /// example "g-t" becomes "G-T", which passes the glob but is rejected by the T test.
    /// </summary>
    private static string groovedSql(string col) {
      // Grooved end-prep letters G, V, X — upper-case, and not threaded (excludes "T").
      return $"(upper(ifnull({col},'')) glob '*[GVX]*' and upper(ifnull({col},'')) not like '%T%')";
    }

    /// <summary>
    /// The join yields one row per piece, so lines are counted with distinct; pieceCount covers
    /// every live piece of qualifying lines in GroovedLines mode and only grooved pieces in
    /// GroovedPieces mode.
    /// </summary>
    public static void count(eMoveGG mode, out int lineCount, out int pieceCount) {
      string pieceFilter = mode == eMoveGG.GroovedPieces
        ? $"and {groovedSql("tp.end_prep")}"
        : "";
      string existsFilter = groovedSql("g.end_prep");

      DataTable dt = SqlUtils.read($@"select count(distinct tl.gid) as line_count, count(tp.gid) as piece_count
                from ThreadLines tl
                join ThreadPieces tp on tp.line_gid = tl.gid and tp.deleted_at is null
                where tl.deleted_at is null
                and exists (select 1 from ThreadPieces g where g.line_gid = tl.gid and g.deleted_at is null and {existsFilter})
                {pieceFilter};");
      // Both outputs are set before the check, so they read zero when the read returns null or no
      // rows.
      lineCount = 0;
      pieceCount = 0;
      if (dt != null && dt.Rows.Count > 0) {
        lineCount = Convert.ToInt32(dt.Rows[0]["line_count"]);
        pieceCount = Convert.ToInt32(dt.Rows[0]["piece_count"]);
      }
    }

    public int move(eMoveGG mode, string transactionId = null) {
      // Every undo entry written by this call shares this id.
      if (string.IsNullOrEmpty(transactionId)) {
        transactionId = Guid.NewGuid().ToString();
      }
      string pieceFilter = groovedSql("tp.end_prep");

      // piece_count counts all live pieces of the line, grooved or not; it later decides whether
      // the line itself is emptied and soft-deleted.
      DataTable lines = SqlUtils.read($@"select tl.gid, tl.line_name,
                (select count(*) from ThreadPieces p where p.line_gid = tl.gid and p.deleted_at is null) as piece_count
                from ThreadLines tl
                where tl.deleted_at is null
                and exists (select 1 from ThreadPieces tp where tp.line_gid = tl.gid and tp.deleted_at is null and {pieceFilter})
                order by tl.line_name;");

      if (lines.Rows.Count == 0) {
        return 0;
      }

      string forwardSql = "";
      string reverseSql = "";
      int movedPieces = 0;
      // line name -> weld line gid target for combining same-named lines
      Dictionary<string, string> weldLineGidByName = new Dictionary<string, string>();

      foreach (DataRow line in lines.Rows) {
        string tlGid = (string)line["gid"];
        string lineName = line["line_name"].ToString();
        long tlPieceCount = Convert.ToInt64(line["piece_count"]);

        // In GroovedLines mode no filter applies, so every live piece of the line is taken.
        string pieceExists = mode == eMoveGG.GroovedPieces ? $"and {groovedSql("end_prep")}" : "";
        DataTable pieces = SqlUtils.read($"select * from ThreadPieces where line_gid = '{tlGid}' and deleted_at is null {pieceExists} order by piece_id;");
        if (pieces.Rows.Count == 0) {
          continue;
        }

        string weldLineGid;
        if (!weldLineGidByName.TryGetValue(lineName, out weldLineGid)) {
          object existing = SqlUtils.executeScalar($"select gid from WeldLines where line_name = '{SqlUtils.fixText(lineName)}' and deleted_at is null limit 1;", true);
          if (existing != null && existing != DBNull.Value) {
            weldLineGid = existing.ToString();
          } else {
            weldLineGid = Guid.NewGuid().ToString();
            // The new weld line copies its columns from the thread line. Its delete is prepended
            // so undo removes it after the weld pieces that are prepended later.
            forwardSql += $@"insert into WeldLines (gid,line_name,qty,notes,element_id,pipe_type,deleted_at)
                            select '{weldLineGid}',line_name,qty,notes,element_id,pipe_type,null from ThreadLines where gid = '{tlGid}';";
            reverseSql = $"delete from WeldLines where gid = '{weldLineGid}';" + reverseSql;
          }
          weldLineGidByName[lineName] = weldLineGid;
        }

        foreach (DataRow piece in pieces.Rows) {
          string tpGid = (string)piece["gid"];
          // If qty is missing, null or below 1, it counts as 1. Each unit becomes its own
          // WeldPiece and WeldOutlet, so qty 3 yields three of each.
          long qty = piece.Table.Columns.Contains("qty") && piece["qty"] != DBNull.Value ? Convert.ToInt64(piece["qty"]) : 1;
          if (qty < 1) {
            qty = 1;
          }

          for (long q = 0; q < qty; q++) {
            string newWpGid = Guid.NewGuid().ToString();
            string newWoGid = Guid.NewGuid().ToString();

            // piece_id is computed when the script runs, so each insert sees the ones before it;
            // with an existing max of 4, successive units get 5, 6 and so on.
            forwardSql += $@"insert into WeldPieces (gid,line_gid,piece_name,section_id,piece_id,diameter_id,color_name,end_prep,notes,length,make_on,element_id,pipe_type,pipe_type_gid,deleted_at)
                            select '{newWpGid}','{weldLineGid}',piece_name,section_id,
                            (select ifnull(max(piece_id),0)+1 from WeldPieces where line_gid = '{weldLineGid}'),
                            diameter_id,color_name,end_prep,notes,length,make_on,element_id,pipe_type,pipe_type_gid,null
                            from ThreadPieces where gid = '{tpGid}';";

            // The outlet reads piece_id from the WeldPiece inserted just above, so this insert
            // must follow it. When the piece has no component part, it gets fitting_pos '0' and
            // the configured no-fitting ids.
            forwardSql += $@"insert into WeldOutlets (gid,weld_piece_gid,piece_id,outlet_id,center_length,run_length,fitting_pos,diameter_id,notes,make_on,element_id,component_gid,component_part_gid,deleted_at)
                            select '{newWoGid}','{newWpGid}',
                            (select piece_id from WeldPieces where gid = '{newWpGid}'),
                            '1',length,length,
                            case when ifnull(component_part_gid,'') = '' then '0' else '-1' end,
                            diameter_id,notes,make_on,element_id,
                            case when ifnull(component_part_gid,'') = '' then '{config_vList.ODINoFitting}' else component_gid end,
                            case when ifnull(component_part_gid,'') = '' then '{config_vList.ODINoFittingPart}' else component_part_gid end,
                            null
                            from ThreadPieces where gid = '{tpGid}';";

            // Prepending puts the outlet delete before its piece delete in the undo script.
            reverseSql = $"delete from WeldOutlets where gid = '{newWoGid}';delete from WeldPieces where gid = '{newWpGid}';" + reverseSql;
          }

          // Restores are appended, so undo removes the new weld rows before un-deleting thread
          // rows.
          forwardSql += $"update ThreadPieces set deleted_at = datetime('now') where gid = '{tpGid}';";
          reverseSql += $"update ThreadPieces set deleted_at = null where gid = '{tpGid}';";
          movedPieces++;
        }

        // The line is retired only when every live piece moved. This always happens in
        // GroovedLines mode, and in GroovedPieces mode only when all of the line's pieces are
        // grooved.
        if (pieces.Rows.Count >= tlPieceCount) {
          forwardSql += $"update ThreadLines set deleted_at = datetime('now') where gid = '{tlGid}';";
          forwardSql += $"delete from messages where line_gid = '{tlGid}';";
          reverseSql += $"update ThreadLines set deleted_at = null where gid = '{tlGid}';";
        }
      }

      if (forwardSql == "") {
        return 0;
      }

      // The undo record is stored before the forward script runs.
      manager.insert("MoveGG", table.threadPieces.TableName, UnDo.CurrentTab, forwardSql, reverseSql, transactionId);
      SqlUtils.executeNonQuery($@"begin transaction;{forwardSql}commit;");

      Validate.validateThreadLines();
      Validate.validateWeldLines();

      table.weldLines.dtLine = null;
      table.threadLines.dtLine = null;

      utilityFunctionsEvent("MoveGG");

      // The result counts thread pieces moved, not weld pieces created; a qty of 3 still counts as
      // one.
      return movedPieces;
    }
  }
}
