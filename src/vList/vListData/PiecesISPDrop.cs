/*
 * Reads, copies and updates rows of the ISPDropPieces table through SqlUtils. It builds SQL by
 * string concatenation, passing interpolated values through sqlText to escape quotes.
 * read(lineGid) returns one line's pieces and indexes those rows by gid in rowMap, and the
 * parameterless read stores that table in dtPieces for the line currently selected in
 * table.ispDropLines. insert and duplicate copy an existing row inside the database under a new
 * Guid gid and a chosen piece_id. resetFittingSizes re-picks a component part for a new diameter,
 * and getFittingsTotal and readMaterials total piece quantity times line quantity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using vListUtils;
using static BelsaVia.log;

namespace vListData
{
    /// <summary>
    /// Specializes Pieces for drop pieces; the TableName override supplies the from clause, while
    /// column references in the SQL still name ISPDropPieces directly.
    /// </summary>
    public class PiecesISPDrop : Pieces
    {

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal, e.g. a'b
        /// becomes a''b; null stays null and concatenates as empty text.
        /// </summary>
        private static string sqlText(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Returns the listed raw columns of every row in the table, with no line or deleted_at
        /// filter.
        /// </summary>
        public DataTable readPiecesRaw()
        {
            return SqlUtils.read("select piece_name,section_id,piece_id,diameter_id,pipe_type,color_name,end_prep,notes,length,diameter_id,qty,make_on,element_id,import_size_class_name,import_size_class_name_nobull from " + TableName + ";");

        }
        /// <summary>
        /// The new modifier hides the inherited member with this signature, so a call through a
        /// Pieces reference does not reach this version.
        /// </summary>
        public new DataTable read(string lineGid)
        {
            // Returns non-deleted pieces of one line ordered by piece_id; piece_name is line name,
            // a dot and piece id (line A, piece 3 gives A.3), make_on maps Y to Yes, B to BH and
            // anything else to No, and fitting uses the part's component with an optional
            // subcategory short-name prefix, else the piece's own component name, else empty.
            DataTable dt = SqlUtils.read(
                " select ISPDropPieces.gid,ISPDropLines.gid as line_gid,ISPDropLines.line_name||'.'||piece_id as piece_name , ISPDropLines.line_name as line_name , ISPDropPieces.component_gid," +
                "  cp.d1, ISPDropPieces.qty, cp.d2,cp.d3,cp.d4,imperial_desc as diameter_str,imperial_val,sizes2.id as diameter_id,piece_id,'T' as piece_type,   end_prep,color_name,ISPDropPieces.length,'' as length_str,cp.name as fitting_sizes,component_part_gid, " +
                PipeNameSql("pipe_name") + ", CASE ISPDropPieces.make_on     WHEN 'Y' THEN 'Yes'     WHEN 'B' THEN 'BH'     ELSE 'No' END as make_on, " +
                "IIF(c.name is null,IIF(cX.name is null,'',cX.name),\n" +
                "  IIF(s.short_name is null,c.name,s.short_name||'-'||c.name)) as fitting,\n" +
                " ISPDropPieces.notes as notes, '' error_text, '' as error_column_name , 0 as error_number ,ISPDropPieces.element_id" + configNameSpace.configCommon.add_image + configNameSpace.configCommon.del_image + configNameSpace.configCommon.loc_image +
                " from " + TableName + "   left join components_parts cp on cp.gid=ISPDropPieces.component_part_gid " +
                " left join components c on c.gid=cp.component_gid " +
                " left join subcategory s on s.gid=c.subcategory_gid " +
                " left join sizes2 on diameter_id = sizes2.id " +
                " left join components cX on cX.gid=ISPDropPieces.component_gid " +
                "\n left join subcategory sX on sX.gid=cX.subcategory_gid \n " + PipeNameJoinSql +
                " join ISPDropLines on ISPDropLines.gid=ISPDropPieces.line_gid " +
                " where ISPDropPieces.deleted_at is null and ISPDropPieces.line_gid = '" + sqlText(lineGid) + "' " +
                " order by piece_id");
            dt.TableName = TableName;
            // rowMap is replaced on every call, so it indexes only the rows of the latest table;
            // edits made through a looked-up row show in the returned DataTable.
            rowMap = new Dictionary<string, DataRow>();
            foreach (DataRow dr in dt.Rows)
            {
                rowMap[(string)dr["gid"]] = dr;
                // length_str is selected as an empty placeholder and filled here; a null length
                // would be DBNull and the double cast would throw InvalidCastException.
                dr["length_str"] = convert.DoubleToFeetString((double)dr["length"], false);
            }
            return dt;
        }

        /// <summary>
        /// Loads the current line's pieces into dtPieces and, as a side effect, rebuilds rowMap for
        /// them.
        /// </summary>
        public override void read()
        {
            dtPieces = this.read(table.ispDropLines.CurrentLineIdGid);
        }
        /// <summary>
        /// Feeds the from clause of the readers and of getPieces; insert, duplicate and the
        /// aggregate queries name the table directly.
        /// </summary>
        public override string TableName { get; set; } = "ISPDropPieces";
        /// <summary>
        /// Returns rows across all lines with no deleted_at filter; each true flag appends its own
        /// group by clause and adds a cnt column, and the loop below then blanks the columns not
        /// being grouped so only the grouping attribute stays visible.
        /// </summary>
        public DataTable readForBulkEdit(bool byPipeType, bool byDiameter, bool byEndPrep, bool byColor, bool byLength)
        {
            string sql = "select ";
            if (byPipeType || byColor || byDiameter || byEndPrep || byPipeType || byLength)
            {
                // The count column exists only when at least one grouping flag is set.
                sql += " count(ISPDropPieces.gid) as cnt, ";
            }
            sql +=
                " ISPDropPieces.gid,ISPDropLines.gid as line_gid,ISPDropLines.line_name||'.'||piece_id as piece_name , ISPDropLines.line_name||'.'||piece_id as line_name , component_gid,  cp.d1,  cp.d2,cp.d3,cp.d4,imperial_desc as diameter_str,imperial_val,sizes2.id as diameter_id,piece_id,'T' as piece_type,   end_prep,color_name,ISPDropPieces.length,ISPDropPieces.length_str,cp.name as fitting_sizes,component_part_gid,  catL.type||'- '||cL.name as pipe_name, '' as make_on,  IIF(c.name is null,'', IIF(s.short_name is null,c.name,s.short_name||'-'||c.name)) as fitting, ISPDropPieces.notes as notes, '' error_text, '' as error_column_name , 0 as error_number ,ISPDropPieces.element_id" + configNameSpace.configCommon.add_image + configNameSpace.configCommon.del_image + configNameSpace.configCommon.loc_image +

                " from " + TableName + "   left join sizes2 on diameter_id = sizes2.id " +
                " left join components c on c.gid=component_gid " +
                " left join subcategory s on s.gid=c.subcategory_gid " +
                " left join components_parts cp on cp.gid=component_part_gid " +
                " join ISPDropLines on ISPDropLines.gid=ISPDropPieces.line_gid " +
                " left join components cL on cL.gid=ISPDropLines.pipe_type_gid  " +
                " join subcategory sL on cL.subcategory_gid=sL.gid " +
                " join category catL on catL.gid=sL.category_gid ";
            if (byPipeType)
            {
                sql += " group by pipe_name ";
            }
            if (byDiameter)
            {
                sql += " group by diameter_id ";
            }
            if (byEndPrep)
            {
                sql += " group by end_prep ";

            }
            if (byColor)
            {
                sql += " group by color_name ";
            }
            if (byLength)
            {
                sql += " group by length ";
            }

            DataTable dt = SqlUtils.read(sql);
            foreach (DataRow dr in dt.Rows)
            {
                // length_str is formatted for every row first, then blanked again by any flag
                // other than byLength.
                dr["length_str"] = convert.DoubleToFeetString((double)dr["length"], false);
                if (byLength)
                {
                    // Grouping by length keeps length_str and clears the pipe, diameter, end prep
                    // and color text.
                    dr["pipe_name"] = dr["diameter_str"] = dr["end_prep"] = dr["color_name"] = "";
                }
                if (byColor)
                {
                    // Grouping by color keeps color_name, e.g. a row for red shows its count and
                    // red with the other attributes empty.
                    dr["pipe_name"] = dr["diameter_str"] = dr["end_prep"] = dr["length_str"] = "";
                }
                if (byEndPrep)
                {
                    dr["pipe_name"] = dr["diameter_str"] = dr["color_name"] = dr["length_str"] = "";
                }
                if (byDiameter)
                {
                    dr["pipe_name"] = dr["color_name"] = dr["end_prep"] = dr["length_str"] = "";
                }
                if (byPipeType)
                {
                    dr["color_name"] = dr["diameter_str"] = dr["end_prep"] = dr["length_str"] = "";
                }
            }
            return dt;
        }

        /// <summary>
        /// Returns every column of one line's pieces plus pipe data; the inner join on components c
        /// drops pieces whose pipe_type_gid matches no component, null diameters and fitting ids
        /// become 0, and pipe_part_number_gid comes from the components_pipe row matching pipe type
        /// and diameter.
        /// </summary>
        internal DataTable getPieces(string gidLine)
        {
            return SqlUtils.read("select tp.*,c.pipe_length as pipe_length,c.name,s.pipe_code ,tp.length as run_length, " +
            " IIF( sizes2.imperial_val  is null,0, sizes2.imperial_val ) as pipe_diameter , " +
            "IIF(c2.fitting_id is null, 0,c2.fitting_id) as fitting_id," +
             "'' as pipe_end_prep, " +
            " p2.d1 as fitting_d1, tl.line_name || '.' || piece_name as line_name, line_gid, " +
            "cp.gid as  pipe_part_number_gid " +
            " from " + TableName + " tp join ISPDropLines tl on tl.gid=tp.line_gid " +
            "  left join components_parts p2 on p2.gid=tp.component_part_gid " +
            " left join sizes2 on diameter_id=sizes2.id " +
            " join components c on c.gid=pipe_type_gid  " +
            " left join components c2 on c2.gid=tp.component_gid " +
            " left join subcategory s on s.gid=c.subcategory_gid " +
            " left join components_pipe cp on cp.component_gid=pipe_type_gid and cp.size_id = diameter_id " +
            " where line_gid='" + sqlText(gidLine) + "' " +
            " order by piece_id");
        }

        /// <summary>
        /// Copies the row whose gid is dr["gid"] into a new row numbered after the highest piece_id
        /// of its line, returning the new gid, or an empty string after logging a fatal error on
        /// any exception.
        /// </summary>
        internal string insert(DataRow dr = null)
        {
            try
            {
                // gid, id and piece_id are removed for the copied column list, then piece_id and
                // gid are put back at the front for the target list, so the target order gid,
                // piece_id, rest matches the select order of two literals and then the copied
                // columns; id appears in neither list and is not copied.
                List<string> colNames = SqlUtils.columnNames("ISPDropPieces");
                colNames.Remove("gid");
                colNames.Remove("id");
                colNames.Remove("piece_id");
                string colNamesStr = String.Join(",", colNames);
                colNames.Insert(0, "piece_id");
                colNames.Insert(0, "gid");
                string colNamesStrWithGids = String.Join(",", colNames);

                String gidNew = Guid.NewGuid().ToString();
                // For a line whose highest piece_id is 4 this yields 4, and the increment gives
                // the copy 5.
                Int64 maxPieceId = (Int64)SqlUtils.executeScalar("select IIF(piece_id is null, 1,max(piece_id) )  from ISPDropPieces where line_gid='" + sqlText((string)dr["line_gid"]) + "'", true);
                maxPieceId++;
                // A single insert-select copies every remaining column from the source row, so no
                // values pass through the DataRow.
                SqlUtils.executeScalar("insert into ISPDropPieces (" + colNamesStrWithGids + ") " +
                     " select '" + gidNew + "','" + maxPieceId.ToString() + "'," + colNamesStr + " from ISPDropPieces where gid ='" + sqlText((string)dr["gid"]) + "';", true);
                return gidNew;
            }
            catch (Exception e)
            {

                BelsaVia.log.fatal(eApp.vListRevit, "PieceThread insert() error:" + e.Message, true);
                return "";
            }
        }

        /// <summary>
        /// Inserts a copy of dr directly after it in its line and returns the new gid, or an empty
        /// string after logging on failure; line_gid is written from dr instead of being copied.
        /// </summary>
        public override string duplicate(DataRow dr, string pieceType = "")
        {
            try
            {
                String gidNew = Guid.NewGuid().ToString();
                String gidLine = (string)dr["line_gid"];
                List<string> colNames = SqlUtils.columnNames("ISPDropPieces");
                colNames.Remove("gid");
                colNames.Remove("id");
                colNames.Remove("piece_id");
                colNames.Remove("line_gid");
                string colNamesStr = String.Join(",", colNames);
                colNames.Insert(0, "line_gid");
                colNames.Insert(0, "piece_id");
                colNames.Insert(0, "gid");
                string colNamesStrWithGids = String.Join(",", colNames);

                Int64 maxPieceId = (Int64)dr["piece_id"];
                // Unless pieceType is h, later pieces are renumbered to make room: copying piece 3
                // in a line of 1 to 5 moves 4 and 5 to 5 and 6 and gives the copy 4; with h the
                // copy keeps the source's piece_id and nothing moves.
                if (pieceType != "h")
                {
                    // The shift has to run before the insert, or the new row at source id plus one
                    // would be shifted too.
                    SqlUtils.executeScalar("update ISPDropPieces " +
                 "set piece_id=piece_id+1 where line_gid='" + sqlText(gidLine) + "' and piece_id>'" + maxPieceId.ToString() + "';", true);
                    maxPieceId++;
                }
                SqlUtils.executeScalar("insert into ISPDropPieces (" + colNamesStrWithGids + ") " +
                    " select '" + gidNew + "','" + maxPieceId.ToString() + "','" + sqlText(gidLine) + "'," + colNamesStr + " from ISPDropPieces where gid ='" + sqlText((string)dr["gid"]) + "';", true);
                return gidNew;
            }
            catch (Exception e)
            {
                BelsaVia.log.fatal(eApp.vListRevit, "piecesThread duplicate() error:" + e.Message, true);
                return "";
            }
        }
        /// <summary>
        /// Looks for the part of the same component whose sizes match the current part with d1
        /// replaced by diameterId; any of d2 to d4 that equalled the old d1 follows it to the new
        /// diameter and each positive size becomes a filter, so old sizes 5,5,2,0 with new diameter
        /// 7 search for d1=7, d2=7, d3=2 and leave d4 open.
        /// </summary>
        public void resetFittingSizes(DataRow dr, string diameterId)
        {
            string sql = "select d1,d2,d3,d4 " +
                "from '" + table.componentParts.TableName + "' where gid='" + sqlText((string)dr["component_part_gid"]) + "' ;";
            DataTable dtsizes = SqlUtils.read(sql);
            // If the current part is not found as exactly one row, nothing in the database or in
            // dr changes.
            if (dtsizes.Rows.Count == 1)
            {
                DataRow drsizes = dtsizes.Rows[0];
                sql = "select gid,name from '" + table.componentParts.TableName + "' " +
                    " where component_gid='" + sqlText((string)dr["component_gid"]) + "' " +
                    " and d1='" + sqlText(diameterId) + "' ";
                // A non-numeric diameterId parses as 0, so sizes that followed d1 drop out of the
                // filter.
                Int64.TryParse(diameterId, out Int64 diameterIdNum);
                Int64 d1 = (Int64)drsizes["d1"];
                Int64 d2 = (Int64)drsizes["d2"];
                if (d2 == d1)
                {
                    d2 = diameterIdNum;
                }
                if (d2 > 0)
                {
                    sql += " and d2='" + d2.ToString() + "' ";
                }
                Int64 d3 = (Int64)drsizes["d3"];
                if (d3 == d1)
                {
                    d3 = diameterIdNum;
                }
                if (d3 > 0)
                {
                    sql += " and d3='" + d3.ToString() + "' ";
                }
                // d4 follows d1 in the same way as d2 and d3.
                Int64 d4 = (Int64)drsizes["d4"];
                if (d4 == d1)
                {
                    d4 = diameterIdNum;
                }
                if (d4 > 0)
                {
                    sql += " and d4='" + d4.ToString() + "' ";
                }
                DataTable dtparts = SqlUtils.read(sql);
                string fittingSizes = "";
                string gidCompParts = "";
                // The database is updated only for a single unique match; otherwise dr still gets
                // empty fitting_sizes and component_part_gid while the stored part stays
                // unchanged.
                if (dtparts.Rows.Count == 1)
                {
                    gidCompParts = (string)dtparts.Rows[0]["gid"];
                    fittingSizes = (string)dtparts.Rows[0]["name"];
                    sql = "update ISPDropPieces set component_part_gid='" + sqlText((string)dtparts.Rows[0]["gid"]) + "' where gid='" + sqlText((string)dr["gid"]) + "';";
                    SqlUtils.executeScalar(sql, true);
                }
                dr["fitting_sizes"] = fittingSizes;
                dr["component_part_gid"] = gidCompParts;
            }
        }
        /// <summary>
        /// Sums piece qty times line qty over non-deleted pieces in all lines with a non-empty
        /// component_gid whose part, component and subcategory all resolve; a piece of qty 2 on a
        /// line of qty 3 adds 6, and no matching rows give 0 through the IIF.
        /// </summary>
        public Int64 getFittingsTotal()
        {
            object count = SqlUtils.executeScalar(
               "select IIF(sum(t.qty*l.qty) is null,0,sum(t.qty*l.qty) ) as qty " +
               "  from ispDropPieces t join ISPDropLines l on t.line_gid = l.gid join components_parts cp on t.component_part_gid=cp.gid join components c on cp.component_gid=c.gid " +
               " join subcategory s on s.gid=c.subcategory_gid " +
 " where t.deleted_at is null and  t.component_gid!='' ;", true);
            // A null scalar result also returns 0 instead of failing the cast.
            if (count != null)
            {
                return ((Int64)count);
            }
            return 0;
        }

        /// <summary>
        /// Unions two totals filtered by the fabricate flag: fittings grouped by component part
        /// with a 0 length, and pipe grouped by pipe_type_gid with the piece length; UNION also
        /// removes rows that come out identical.
        /// </summary>
        internal DataTable readMaterials(bool fab)
        {
            string sql = "select s.short_name||'-'||cp.name ||' '||c.name as common_name," +
                "sum(t.qty*l.qty) as qty, imperial_desc as diameter_str , 0.0 as length, '' as length_str " +
                " from ISPDropPieces t join ISPDropLines l on t.line_gid = l.gid " +
                "join components_parts cp on t.component_part_gid=cp.gid join components c on cp.component_gid=c.gid " +
                "join subcategory s on s.gid=c.subcategory_gid " +
                " join sizes2 s on s.id=t.diameter_id " +

                " where t.deleted_at is null and fabricate='" + (fab ? "1" : "0") + "' " +
                " group by component_part_gid" +
                " union " +
                "select c.name as common_name," +
                "sum(t.qty*l.qty) as qty, imperial_desc as diameter_str , t.length, '' as length_str " +
                " from ISPDropPieces t join ISPDropLines l on t.line_gid = l.gid " +
                "join components_pipe cp on t.pipe_type_gid=cp.component_gid and t.diameter_id=cp.size_id " +
                    " join components c on cp.component_gid=c.gid " +
                "join subcategory s on s.gid=c.subcategory_gid " +
                " join sizes2 s on s.id=t.diameter_id " +
                " where t.deleted_at is null and  fabricate='" + (fab ? "1" : "0") + "' " +
                " group by pipe_type_gid";

            DataTable dt = SqlUtils.read(sql);
            foreach (DataRow dr in dt.Rows)
            {
                // Fitting rows carry 0.0, so they show an empty length instead of a zero feet
                // value.
                if ((double)dr["length"] == 0)
                {
                    dr["length_str"] = "";
                }
                else
                {
                    dr["length_str"] = convert.DoubleToFeetString((double)dr["length"], false);
                }
            }
            return dt;
        }

        /// <summary>
        /// Forwards v unchanged as the fabricate flag of readMaterials.
        /// </summary>
        internal DataTable getFittings(bool v)
        {
            return readMaterials(v);
        }
    }
}
