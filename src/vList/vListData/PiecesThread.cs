/*
 * Reads and edits threaded pieces stored in ThreadPieces, where each piece is a numbered entry on
 * a ThreadLines line that can carry a main fitting part plus optional start and second fitting
 * parts. Queries are assembled as SQL text with values escaped by sqlText, and results come back
 * as DataTables whose display columns (feet-inch length, fitting names, make-on labels) are filled
 * either in SQL or in a pass over the rows. read(lineGid) also rebuilds rowMap and the two
 * has-fitting flags, so these reflect only the last line read. Resizing, second-fitting updates,
 * copying and renumbering write straight to the table through update and SqlUtils, and fitting
 * totals multiply piece quantity by line quantity.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using vListUtils;
using BelsaVia;
using configNameSpace;
using static configNameSpace.configCommon;
using static configNameSpace.config_vList;
using static vListData.Lines;
using static vListUtils.convert;
using Autodesk.Revit.UI;
using System.CodeDom;

namespace vListData
{
    /// <summary>
    /// Thread-specific Pieces whose queries join ThreadLines through line_gid and build piece names
    /// as line_name.piece_id.
    /// </summary>
    public class PiecesThread : Pieces
    {
        public override string TableName { get; set; } = "ThreadPieces";

        /// <summary>
        /// Set by read(lineGid) when any row on that line has a start fitting name; every such read
        /// resets it to false first, including a read that finds no rows.
        /// </summary>
        public bool hasComponentPartGidStart = false;
        /// <summary>
        /// Set by read(lineGid) when any row on that line has a second fitting name, with the same
        /// reset on every read.
        /// </summary>
        public bool hasComponentPartGidSecond = false;

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, e.g. a'b becomes
        /// a''b; null stays null, and a null string concatenates as empty text.
        /// </summary>
        private static string sqlText(string value)
        {
            return value?.Replace("'", "''");
        }


        /// <summary>
        /// Returns the listed columns for every row in the table, with no line filter and no
        /// deleted_at check, and does no formatting of lengths or names.
        /// </summary>
        public DataTable readPiecesRaw()
        {


            string sql = "select piece_name,section_id,piece_id,diameter_id,pipe_type,color_name,end_prep,notes,length,diameter_id,qty,make_on,element_id,import_size_class_name,import_size_class_name_nobull " +
                         "from " + TableName + ";";

            DataTable dt = SqlUtils.read(sql);
            return dt;
        }



        /// <summary>
        /// Loads the non-deleted pieces of one line for display, ordered by piece_id; fitting, pipe
        /// and make-on labels are resolved through left joins so a piece missing any lookup still
        /// appears.
        /// </summary>
        public DataTable read(string lineGid)
        {
            string sql ="";

            // make_on codes map Y to Yes and B to BH, anything else to No; the start fitting name
            // is '' when no start part is set and gets a Bull Head prefix when makeon_start is B;
            // fitting falls back to the component named by component_gid when the part's component
            // has no name.
            sql = $" select threadPieces.gid,ThreadLines.gid as line_gid,ThreadLines.line_name||'.'||piece_id as piece_name " +
                $" , ThreadLines.line_name as line_name , threadPieces.component_gid, threadPieces.qty, cp.d1, cp.d2,cp.d3,cp.d4,imperial_desc as diameter_str,imperial_val" +
                $",sizes2.id as diameter_id,piece_id" +

                $",'T' as piece_type, " +
                 $"   end_prep,color_name,threadPieces.length,'' as length_str,cp.name as fitting_sizes,component_part_gid, " +
                 $"{PipeNameSql("pipe_name")}" +

               $", CASE threadPieces.make_on " +
               $"    WHEN 'Y' THEN 'Yes' " +
               $"    WHEN 'B' THEN 'BH' " +
               $"    ELSE 'No' " +
               $"    END as make_on, " +




                $"  iif(cStart.name is null, '',  " +
          $"           iif(makeon_start =='B','Bull Head ','')|| " +
          $"              sStart.short_name||'-'||cStart.name ||'-'||pStart.name) as start_fitting_name,\n " +
      $"    component_part_gid_start,\n " +
      $"  iif(cSecond.name is null,'' ,sSecond.short_name||'-'|| cSecond.name ||'-'||pSecond.name) as second_fitting_name,\n " +
      $"    component_part_gid_second,\n " +                
                $" IIF(c.name is null,IIF(cX.name is null,'',cX.name), " +
                $"  IIF(s.short_name is null,c.name,s.short_name||'-'||c.name)) as fitting," +

                 $" threadPieces.notes as notes, '' error_text, '' as error_column_name , 0 as error_number ," +
                 $"threadPieces.element_id" +
                $"{configCommon.add_image}{configCommon.del_image}" +
                $"{configCommon.loc_image}" +
                $" from {TableName} " +
               $"  left join sizes2 on diameter_id = sizes2.id " +

                $"  left join components_parts cp on cp.gid=threadPieces.component_part_gid " +
                $"  left join components c on c.gid=cp.component_gid " +
                $"  left join subcategory s on s.gid=c.subcategory_gid " +

                $"  left join components cX on cX.gid=threadPieces.component_gid \n " +
                $" left join subcategory sX on sX.gid=cX.subcategory_gid \n " +
              $"  left join components_parts pSecond on pSecond.gid=threadPieces.component_part_gid_second \n"
                + $"  {PipeNameJoinSql} " +
              $" left join components_parts pStart on pStart.gid=threadPieces.component_part_gid_start \n " +
              $" left join components cStart on cStart.gid=pStart.component_gid \n " +
              $" left join subcategory sStart on sStart.gid=cStart.subcategory_gid \n " +

              $" left join components cSecond on cSecond.gid=pSecond.component_gid \n " +
              $" left join subcategory sSecond on sSecond.gid=cSecond.subcategory_gid \n " +

                $" join ThreadLines on ThreadLines.gid=threadPieces.line_gid" +
                $" where threadPieces.deleted_at is null and  threadPieces.line_gid = '" + sqlText(lineGid) + "' " +
                $" order by piece_id";


            DataTable dt = SqlUtils.read(sql);
            // rowMap is replaced on every call and keyed by piece gid, so lookups after this see
            // only the current line.
            rowMap = new Dictionary<string, DataRow>(dt.Rows.Count);

            // The flags are cleared before the empty check so an empty line reports no start or
            // second fittings.
            hasComponentPartGidStart = false;
            hasComponentPartGidSecond = false;

            if (dt.Rows.Count == 0)
            {
                return dt;
            }

            // Column ordinals are looked up once so the row loop can index by position.
            int i_gid = dt.Columns["gid"].Ordinal;
            int i_len = dt.Columns["length"].Ordinal;
            int i_len_str = dt.Columns["length_str"].Ordinal;

            int startFittingName = dt.Columns["start_fitting_name"].Ordinal;
            int secondFittingName = dt.Columns["second_fitting_name"].Ordinal;

            foreach (DataRow dr in dt.Rows)
            {
                string gid = (string)dr[i_gid];
                rowMap[gid] = dr;
                // length_str arrives as an empty placeholder from the query and is filled here
                // from the numeric length.
                dr[i_len_str] = DoubleToFeetString((double)dr[i_len]);

                // A single row with a start or second fitting is enough to set the matching flag;
                // the loop never clears a flag once set.
                if ((string)dr[startFittingName] != "")
                {
                    hasComponentPartGidStart = true;
                }

                if ((string)dr[secondFittingName] != "")
                {
                    hasComponentPartGidSecond = true;
                }
            }

            return dt;
        }

        public override void read()
        {
            // Reloads dtPieces for the line currently selected in table.threadLines.
            dtPieces = read(table.threadLines.CurrentLineIdGid);
        }

        /// <summary>
        /// resets the fitting, start fitting and second fitting part numbers of a piece to match a new diameter
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="diameterId"></param>
        public void resetFittingSizes(DataRow dr, string diameterId, string transactionId = "")
        {
            // The piece's current main part supplies the d1..d4 pattern to keep; the whole
            // main-fitting step is skipped unless that part is found exactly once.
            string sql = "select d1,d2,d3,d4,component_gid from '" + table.componentParts.TableName + "' " +
                         "where gid='" + sqlText((string)dr["component_part_gid"]) + "' ;";

            DataTable dtPart = SqlUtils.read(sql);

            if (dtPart.Rows.Count == 1)
            {
                DataRow part = dtPart.Rows[0];

                // A make_on value starting with B (the stored code B or the display label BH)
                // marks a bull-head piece.
                bool isBullHead = ((string)dr["make_on"]).StartsWith("B");
                bool isReducingTee = table.components.isReducingTee((string)dr["component_gid"]);

                // Candidates come from the same component as the piece, so only the sizes change,
                // never the fitting itself.
                sql = "select gid,name from '" + table.componentParts.TableName + "' " +
                      " where component_gid='" + sqlText((string)dr["component_gid"]) + "'   ";

                // For a bull-head reducing tee the run sizes d1 and d2 are kept and only d3 takes
                // the new diameter.
                if (isReducingTee && isBullHead)
                {
                    sql = sql + " and d3='" + sqlText(diameterId) + "' and d2='" + ((long)part["d2"]).ToString() +
                          "' and d1='" + ((long)part["d1"]).ToString() + "'";
                }
                else
                {
                    // Otherwise d1 becomes the new diameter, each of d2..d4 that equalled the old
                    // d1 follows it, and zero dimensions add no filter; e.g. an old part with
                    // d1=4, d2=4, d3=2, d4=0 resized to 6 searches d1=6, d2=6, d3=2.
                    long d1 = (long)part["d1"];
                    long d2 = (long)part["d2"];
                    long d3 = (long)part["d3"];
                    long d4 = (long)part["d4"];

                    long newDiameter;
                    // If diameterId does not parse, newDiameter stays 0, so dimensions that
                    // matched d1 drop out of the filter while d1 still uses the raw string.
                    long.TryParse(diameterId, out newDiameter);

                    sql = sql + " and d1='" + sqlText(diameterId) + "'";

                    if (d2 == d1)
                    {
                        d2 = newDiameter;
                    }
                    if (d2 > 0)
                    {
                        sql = sql + " and d2='" + d2.ToString() + "' ";
                    }

                    if (d3 == d1)
                    {
                        d3 = newDiameter;
                    }
                    if (d3 > 0)
                    {
                        sql = sql + " and d3='" + d3.ToString() + "' ";
                    }

                    if (d4 == d1)
                    {
                        d4 = newDiameter;
                    }
                    if (d4 > 0)
                    {
                        sql = sql + " and d4='" + d4.ToString() + "' ";
                    }
                }

                DataTable dtMatch = SqlUtils.read(sql);

                string newPartGid = "";
                string newPartName = "";

                // Only a unique match is stored; with no match or several matches, the row's part
                // gid and name are set to empty here while the stored part is left as it was.
                if (dtMatch.Rows.Count == 1)
                {
                    newPartGid = (string)dtMatch.Rows[0]["gid"];
                    newPartName = (string)dtMatch.Rows[0]["name"];

                    update("ThreadPieces", (string)dr["gid"], "component_part_gid", newPartGid, transactionId);
                }

                dr["fitting_sizes"] = newPartName;
                dr["component_part_gid"] = newPartGid;
            }

            // Start fitting: its component is kept, and getComponentPartGid picks that component's
            // part for the new diameter; nothing changes when no different part comes back.
            string startPartGid = dr["component_part_gid_start"]?.ToString();

            if (!string.IsNullOrEmpty(startPartGid))
            {
                sql = "select component_gid from components_parts where gid='" + sqlText(startPartGid) + "'";
                // A start part gid that is not found in components_parts leaves the start fitting
                // unchanged.
                object startComponentGid = SqlUtils.executeScalar(sql, true);

                if (startComponentGid != null)
                {
                    string newStartPartGid = table.componentParts.getComponentPartGid((string)startComponentGid, startPartGid, diameterId);

                    if (!string.IsNullOrEmpty(newStartPartGid) && newStartPartGid != startPartGid)
                    {
                        update("ThreadPieces", (string)dr["gid"], "component_part_gid_start", newStartPartGid, transactionId);
                        dr["component_part_gid_start"] = newStartPartGid;

                        // The display name is refreshed only when the row came from a query that
                        // has this column.
                        if (dr.Table.Columns.Contains("start_fitting_name"))
                        {
                            sql = "select iif(c.name is null, '',    s.short_name||'-'||c.name ||'-'||p.name) as start_fitting_name " +
                                  " from components_parts p" +
                                  " left join components c on c.gid=p.component_gid" +
                                  " left join subcategory s on s.gid=c.subcategory_gid" +
                                  " where p.gid='" + sqlText(newStartPartGid) + "'";

                            object startFittingName = SqlUtils.executeScalar(sql, true);
                            if (startFittingName != null)
                            {
                                dr["start_fitting_name"] = startFittingName;
                            }
                        }
                    }
                }
            }

            // The second fitting is sized from d2 of the main part now held in the row, so this
            // step must run after the main part has been reset above.
            string secondPartGid = dr["component_part_gid_second"]?.ToString();

            if (!string.IsNullOrEmpty(secondPartGid))
            {
                sql = "select cp.component_gid, cp.d1, cp.d2 from components_parts cp where cp.gid='" + sqlText(secondPartGid) + "'";
                DataTable dtSecond = SqlUtils.read(sql);

                if (dtSecond.Rows.Count > 0)
                {
                    string secondComponentGid = dtSecond.Rows[0]["component_gid"].ToString();

                    sql = "select d2 from components_parts where gid='" + sqlText((string)dr["component_part_gid"]) + "'";
                    // If the main part was cleared above, this lookup finds nothing and the piece
                    // diameter is used instead.
                    object fittingD2 = SqlUtils.executeScalar(sql, true);

                    long secondDiameter = 0;
                    if (fittingD2 != null)
                    {
                        secondDiameter = (long)fittingD2;
                    }

                    // A zero or missing d2 falls back to the piece diameter; e.g. a new main part
                    // with d1=6, d2=2 sizes the second fitting to 2.
                    string secondDiameterId = secondDiameter > 0 ? secondDiameter.ToString() : diameterId;

                    string newSecondPartGid = table.componentParts.getComponentPartGid(secondComponentGid, secondPartGid, secondDiameterId);

                    if (!string.IsNullOrEmpty(newSecondPartGid) && newSecondPartGid != secondPartGid)
                    {
                        update("ThreadPieces", (string)dr["gid"], "component_part_gid_second", newSecondPartGid, transactionId);
                        dr["component_part_gid_second"] = newSecondPartGid;

                        if (dr.Table.Columns.Contains("second_fitting_name"))
                        {
                            sql = "select iif(c.name is null, '', s.short_name||'-'||c.name ||'-'||p.name) as second_fitting_name " +
                                  " from components_parts p" +
                                  " left join components c on c.gid=p.component_gid" +
                                  " left join subcategory s on s.gid=c.subcategory_gid" +
                                  " where p.gid='" + sqlText(newSecondPartGid) + "'";

                            object secondFittingName = SqlUtils.executeScalar(sql, true);
                            if (secondFittingName != null)
                            {
                                dr["second_fitting_name"] = secondFittingName;
                            }
                        }
                    }
                }
            }

        }


        /// <summary>
        /// Lists non-deleted pieces across all lines for bulk editing; each set flag appends its
        /// own group by clause, and a cnt column is added when any flag is set.
        /// </summary>
        public DataTable readForBulkEdit(bool byPipeType, bool byDiameter, bool byEndPrep, bool byColor, bool byLength)
        {
            string sql = "select ";

            if (byPipeType || byColor || byDiameter || byEndPrep || byPipeType || byLength)
            {

                sql = sql + " count(threadPieces.gid) as cnt, ";
            }

            // The inner joins to the subcategory and category of the line's pipe type drop any
            // piece whose pipe type lacks that chain.
            sql = sql +
                  $" threadPieces.gid,ThreadLines.gid as line_gid,ThreadLines.line_name||'.'||piece_id as piece_name " +
                $" , ThreadLines.line_name||'.'||piece_id as line_name " +
                $" , component_gid, " +
                 $"  cp.d1," +
                $"  cp.d2,cp.d3,cp.d4,imperial_desc as diameter_str,imperial_val" +
                $",sizes2.id as diameter_id,piece_id" +

                $",'T' as piece_type, " +
                 $"   end_prep,color_name,threadPieces.length,threadPieces.length_str,cp.name as fitting_sizes,component_part_gid, " +

                 $" catL.type||'- '||cL.name as pipe_name, " +

               $" CASE threadPieces.make_on " +
               $"    WHEN 'Y' THEN 'Yes' " +
               $"    WHEN 'B' THEN 'BH' " +
               $"    ELSE 'No' " +
               $"    END as make_on, " +
                $" IIF(c.name is null,'', " +
                $"  IIF(s.short_name is null,c.name,s.short_name||'-'||c.name)) as fitting," +

                 $" threadPieces.notes as notes, '' error_text, '' as error_column_name , 0 as error_number ," +
                 $"threadPieces.element_id" +
                $"{configCommon.add_image}{configCommon.del_image}" +
                $"{configCommon.loc_image}" +
                $" from {TableName} " +
               $"  left join sizes2 on diameter_id = sizes2.id " +
                $"  left join components c on c.gid=component_gid " +
                $"  left join subcategory s on s.gid=c.subcategory_gid " +

                $"  left join components_parts cp on cp.gid=component_part_gid " +

                $" join ThreadLines on ThreadLines.gid=threadPieces.line_gid " +
              $"  left join components cL on cL.gid=ThreadLines.pipe_type_gid " +
                 $" join subcategory sL on cL.subcategory_gid=sL.gid " +
                   $" join category catL on catL.gid=sL.category_gid " +
                $" where threadPieces.deleted_at is null ";


            DataTable dtResult = new DataTable();

            // Grouping keys are pipe_name, diameter_id, end_prep, color_name and length, appended
            // in that order.
            if (byPipeType)
            {
       
                sql = sql + $" group by pipe_name ";
            }

            if (byDiameter)
            {
                sql = sql + $" group by diameter_id ";
            }

            if (byEndPrep)
            {
                sql = sql + $" group by end_prep ";
            }

            if (byColor)
            {
                sql = sql + $" group by color_name ";
            }

            if (byLength)
            {
                sql = sql + $" group by length ";
            }

            dtResult = SqlUtils.read(sql);

            // In a grouped row, columns that are not grouped hold values from only one member of
            // the group; the blocks below clear them so each row shows only the shared value.
            foreach (DataRow dr in dtResult.Rows)
            {

                // length_str is recomputed from length for every row, even when a flag clears it
                // next.
                dr["length_str"] = DoubleToFeetString((double)dr["length"]);

                // With byLength, length_str stays and the other value columns are cleared; each
                // other flag keeps only its own column in the same way, e.g. byColor keeps
                // color_name.
                if (byLength)
                {
                    dr["pipe_name"] = dr["diameter_str"] = dr["end_prep"] = dr["color_name"] = "";
                }
                if (byColor)
                {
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


            return dtResult;
        }

        /// <summary>
        /// Returns every stored column of the line's non-deleted pieces, ordered by piece_id, plus
        /// lookups: element types of the main and start fittings, pipe length and code, diameter,
        /// the main fitting's sizes, the pipe part and a matching nipple part. Missing lookups
        /// default to 0, 0.0 or ''.
        /// </summary>
        internal DataTable getPieces(string gidLine)
        {
            // The nipple part must belong to the pipe type's nipple component, match the diameter
            // in d1, and have the piece length rounded to the nearest half, e.g. 3.3 gives
            // ROUND(6.6)/2.0 = 3.5; line_name here joins the line name with piece_name, not
            // piece_id.
            string sql = $@"select tp.*,
                IFNULL(cat2.e_type, 0) as e_type,
                IFNULL(cat3.e_type, 0) as e_type_start_fitting,
                IFNULL(c.pipe_length,0.0) as pipe_length,c.name,
                IFNULL(s.pipe_code,0) as pipe_code ,tp.length as run_length,
                IFNULL(sizes2.imperial_val,0.0) as pipe_diameter ,
                IFNULL(cpNip.gid,'') as nipple_gid,
                 IFNULL(c2.fitting_id, 0) as fitting_id, 
                
                 p2.d1 as fitting_d1,
                 p2.d2 as fitting_d2,
                 p2.d3 as fitting_d3,
                 p2.d4 as fitting_d4,
                 tl.line_name || '.' || piece_name as line_name, line_gid, cp.gid as  pipe_part_number_gid, 
                    IFNULL(c.gid, '') as pipe_gid,                 
                    IFNULL(cp.gid, '') as pipe_part_gid,  
                    IFNULL(c.pipe_end_prep,'') as pipe_end_prep 
                 from {TableName} tp 
                 join threadLines tl on tl.gid=tp.line_gid  
                 left join sizes2 on diameter_id=sizes2.id  
                 left join components c on c.gid=pipe_type_gid 
                 left join subcategory s on s.gid=c.subcategory_gid  
                 left join components_pipe cp on cp.component_gid=pipe_type_gid and cp.size_id = diameter_id 

                 left join components_parts cpNip on  cpNip.component_gid=c.nipple_gid  and cpNip.length=ROUND(tp.length * 2.0) / 2.0 and diameter_id=cpNip.d1

                 left join components_parts p2 on p2.gid=tp.component_part_gid 
                 left join components c2 on c2.gid=p2.component_gid 
                 left join subcategory s2 on c2.subcategory_gid=s2.gid 
                 left join category cat2 on s2.category_gid=cat2.gid 


                 left join components_parts p3 on p3.gid=tp.component_part_gid_start 
                 left join components c3 on c3.gid=p3.component_gid 
                 left join subcategory s3 on c3.subcategory_gid=s3.gid 
                 left join category cat3 on s3.category_gid=cat3.gid 
                 where  tp.deleted_at is null and line_gid='{sqlText(gidLine)}' 
                 order by piece_id";


            DataTable dt = SqlUtils.read(sql);
            return dt;
        }

        /// <summary>
        /// duplicate a thread piece
        /// </summary>
        /// <param name="dr">row to duplicate</param>
        /// <returns>gid of duplicate record</returns>
        internal string insert(DataRow dr=null)
        {
            // Any failure, including a call with the default null dr, is logged through log.fatal
            // and returns an empty gid.
            try
            {

                // Columns are read from the table itself so the copy follows its schema; gid and
                // piece_id are moved to the front to line up with the two literal values in the
                // select, and id is left out of the copy.
                List<string> columnNames = SqlUtils.columnNames("threadPieces");

                columnNames.Remove("gid");
                columnNames.Remove("id");
                columnNames.Remove("piece_id");

                string columnNamewithslice = string.Join(",", columnNames);

                columnNames.Insert(0, "piece_id");
                columnNames.Insert(0, "gid");

                string columnNamewithsliceWithGid = string.Join(",", columnNames);

                string newGid = Guid.NewGuid().ToString();


                // The new piece number is one past the highest piece_id on the source row's line,
                // e.g. pieces up to 7 give 8, so the copy is placed at the end of the line rather
                // than next to its source.
                object count = SqlUtils.executeScalar("select IIF(piece_id is null, 1,max(piece_id) )  " +
                     "from threadPieces where line_gid='" + sqlText((string)dr["line_gid"]) + "'", true);

                long newPieceId = (long)count + 1;

                //insert the record with the new gid and piece id
                SqlUtils.executeScalar("insert into threadPieces (" + columnNamewithsliceWithGid + ")  " +
                    "select '" + newGid + "','" + newPieceId.ToString() + "'," + columnNamewithslice +
                    " from threadPieces where gid ='" + sqlText((string)dr["gid"]) + "';", true);



                return newGid;

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "PieceThread insert() error:" + ex.Message, true);

                return "";
            }
        }

        /// <summary>
        /// Copies a piece into the same line and returns the new gid, or '' after logging a
        /// failure. Unless pieceType is h, later pieces move up by one and the copy takes the slot
        /// right after its source; with h the copy shares the source's piece_id.
        /// </summary>
        public override string duplicate(DataRow dr, string pieceType = "")
        {

            try
            {

                //COPY paste all the fields

                string newGid = Guid.NewGuid().ToString();

                // line_gid is written from dr rather than copied from the stored row, so the copy
                // lands on the line that the row reports.
                string line_gid = (string)dr["line_gid"];

                List<string> columnNames = SqlUtils.columnNames("threadPieces");

                columnNames.Remove("gid");
                columnNames.Remove("id");
                columnNames.Remove("piece_id");
                columnNames.Remove("line_gid");

                string columnNamewithslice = string.Join(",", columnNames);

                columnNames.Insert(0, "line_gid");
                columnNames.Insert(0, "piece_id");
                columnNames.Insert(0, "gid");

                string columnNamewithsliceWithGid = string.Join(",", columnNames);



                long source_piece_id = (long)dr["piece_id"];

                // E.g. copying piece 3 on a line numbered 1..5 renumbers pieces 4 and 5 to 5 and 6
                // and gives the copy number 4.
                if (pieceType != "h")
                {
                    //shift the next records 
                    SqlUtils.executeScalar("update threadPieces set piece_id=piece_id+1 " +
                        "where line_gid='" + sqlText(line_gid) + "' and piece_id>'" + source_piece_id.ToString() + "';", true);

                    // The shift and the insert run as separate statements, so if the insert fails
                    // the later pieces are already renumbered.
                    source_piece_id++;
                }
                //insert the record with the new gid and piece id
                SqlUtils.executeScalar("insert into threadPieces (" + columnNamewithsliceWithGid + ")  " +
                    "select '" + newGid + "','" + source_piece_id.ToString() + "','" + sqlText(line_gid) + "'," + columnNamewithslice +
                    " from threadPieces where gid ='" + sqlText((string)dr["gid"]) + "';", true);



                return newGid;

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "piecesThread duplicate() error:" + ex.Message, true);

                return "";
            }
        }

        /// <summary>
        /// Bill of fittings across all lines, with one row per main fitting part named
        /// short_name-part name component name. Quantity is summed as piece qty times line qty,
        /// e.g. qty 2 on a line of qty 3 counts 6. Pieces whose component is empty or one of the
        /// two no-fitting components are left out, and the inner joins drop pieces without a
        /// resolvable part.
        /// </summary>
        public DataTable getFittings()
        {
            string sql = "select s.short_name||'-'||cp.name ||' '||c.name as name,sum(t.qty*l.qty) as qty " +
                         " from threadPieces t join threadLines l on t.line_gid = l.gid" +
                         " join components_parts cp on t.component_part_gid=cp.gid" +
                         " join components c on cp.component_gid=c.gid" +
                         " join subcategory s on s.gid=c.subcategory_gid " +
                         " where  (t.component_gid !='" + config_vList.OINoFitting + "' and t.component_gid != '" +
                         config_vList.ODINoFitting + "' and t.component_gid!='')" +
                         " group by component_part_gid";

            return SqlUtils.read(sql);
        }

        /// <summary>
        /// Returns a single total using the same qty product and exclusions, counting only
        /// non-deleted pieces; an empty sum becomes 0 in SQL, and a null scalar becomes 0 here.
        /// </summary>
        public long getFittingsTotal()
        {
            string sql = "select IIF(sum(t.qty*l.qty) is null,0,sum(t.qty*l.qty) ) as qty " +
                         "  from threadPieces t join threadLines l on t.line_gid = l.gid" +
                         " join components_parts cp on t.component_part_gid=cp.gid" +
                         " join components c on cp.component_gid=c.gid " +
                         " join subcategory s on s.gid=c.subcategory_gid " +
                         " where  (t.component_gid !='" + config_vList.OINoFitting + "' and t.component_gid != '" +
                         config_vList.ODINoFitting + "' and t.component_gid!='' and t.deleted_at is null );";

            object total = SqlUtils.executeScalar(sql, true);

            if (total != null)
            {
                return (long)total;
            }

            return 0;
        }

        /// <summary>
        /// Returns the names (line_name.piece_id) of non-deleted pieces with positive length that
        /// are tied to the given element id; the list is empty when there are none.
        /// </summary>
        internal List<string> getDups(long elementId)
        {

            string sql = " select line_name||'.'||piece_id as name   from ThreadPieces tp " +
                          " join ThreadLines tl on tl.gid=line_gid where tp.deleted_at is null and tp.element_id='" +
                          elementId.ToString() + "' and length>0;";

            DataTable dt = SqlUtils.read(sql);
            var names = dt.AsEnumerable().Select(p => p.Field<string>("name")).ToList();


            return names;

        }

        /// <summary>
        /// calculates and updates the second component part gid given the first component part gid
        /// </summary>
        internal string updateSecondFitting(string tableName, string lineGid, string transactionId)
        {
           // The piece is found by its own gid, matched against lineGid, and must have a main
           // part; no row returns ''.
           string  sql = $@"select t.component_part_gid_second,cp.d1,cp.d2 from {tableName} t
            join components_parts cp on cp.gid=t.component_part_gid
            where t.gid='{sqlText(lineGid)}' 
            and deleted_at is null";

            DataTable dt = SqlUtils.read(sql);

            if (dt.Rows.Count == 0)
            {
                return "";
            }

            DataRow row = dt.Rows[0];


            // Missing sizes count as 0, so a part with neither d1 nor d2 takes the d1==d2 exit.
            long d1 = row["d1"] != DBNull.Value ? (long) row["d1"] : 0;
            long d2 = row["d2"] != DBNull.Value ? (long) row["d2"] : 0;

            // When d1 equals d2, the second fitting is left unchanged.
            if(d1==d2)
            { 
              return "";
            }

            string component_part_gid_second = row["component_part_gid_second"]?.ToString()??"";


            // No component gid is passed, so getComponentPartGid works from the current second
            // part and the size d2; e.g. a main part with d1=4, d2=2 asks for a size-2 second
            // fitting.
            string new_component_part_gid_second = table.componentParts.getComponentPartGid("",component_part_gid_second , d2.ToString());

            // '' is returned both when no part is found and when the part is unchanged, so the
            // return value cannot tell these cases apart.
            if (string.IsNullOrEmpty(new_component_part_gid_second)||new_component_part_gid_second==component_part_gid_second)
            {
                return "";
            }

             update(tableName, lineGid, "component_part_gid_second", new_component_part_gid_second,transactionId);


            // The name is read after the update, so a null result here returns '' even though the
            // new part is already stored.
            object start_fitting_name = SqlUtils.executeScalar("select  sSecond.short_name||'-'|| cSecond.name ||'-'||pSecond.name" +
                     " as second_fitting_name " +
                     " from components_parts pSecond" +
                     " left join components cSecond on cSecond.gid=pSecond.component_gid" +
                     " left join subcategory sSecond on sSecond.gid=cSecond.subcategory_gid" +
                     $" where pSecond.gid='{sqlText(new_component_part_gid_second)}'", true);

            if (start_fitting_name == null) {
                return "";
            }

            return start_fitting_name.ToString()??"";


        }

    }
}
