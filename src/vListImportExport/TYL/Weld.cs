/*
 * Turns imported weld data into weldLines, weldPieces and WeldOutLets rows, resolving pipe types,
 * sizes and fitting parts through the map and size tables. The statements run in a fixed order
 * because each one reads what the previous one wrote: lines, then pieces joined to lines, then
 * outlets joined to pieces, then corrections, renumbering and center length checks. Lengths arrive
 * in feet and are stored in inches, multiplied by 12 and rounded to three places. isEmpty tests
 * the tyl_piping_weld table named by TableName, while processWeld's own guard tests tyl_piping.
 */
using System;
using System.Data;
using vListData;
using BelsaVia;
using static configNameSpace.config_vList;
using static BelsaVia.log;

namespace TYL
{
    class Weld
    {
        #region public

        public bool isEmpty()
        {
            return vListData.SqlUtils.isEmpty(TableName);
        }

        #endregion
        #region private

        /// <summary>
        /// Rebuilds weldLines, weldPieces and WeldOutLets, then renumbers pieces and outlets and
        /// corrects center lengths. Returns 0, or 1 after an error, which is shown.
        /// </summary>
        internal int processWeld()
        {
            if (vListData.SqlUtils.isEmpty("tyl_piping"))
                return 0;
            try
            {
                // Grouping by lineNo makes one weldLines row per line; Qty is taken from one of
                // the grouped rows.
                var sql = @$"delete  from weldLines;insert into weldLines (line_name, qty,gid) " +
                $"  select LineNo,Qty, {SqlUtils.SqlGid} from tyl_piping_weld group by lineNo;";
                vListData.SqlUtils.executeNonQuery(sql);
                // One piece is made per ItemNo and linked to its line through the name. A Length
                // of 2.5 becomes 30.000, and 0.0004 rounds to 0.000 and is stored as 0.0.
                // pipe_type_gid prefers the owner 'U' mapping over 'V' and falls back to '??'.
                // piece_id holds ItemNo here and is replaced by a per-line number further down.
                sql = @$"delete from weldPieces;insert into weldPieces (gid,line_gid,piece_name,piece_id,color_name,end_prep,length,notes,pipe_type_gid,diameter_id,section_id) 
select {SqlUtils.SqlGid} as gid,tl.gid as line_gid, 
 '' as piece_name, ItemNo as piece_id, 
 Color as color_name,EndPrep1||EndPrep2 as end_prep,
 IIF(ROUND(p.Length,3)<=0.0,0.0,ROUND(p.Length*12,3)) as length,p.Note,
 iif(mu.component_gid is null,iif(mv.component_gid is null,'??',mv.component_gid),mu.component_gid) as pipe_type_gid, 
 s.id as diameter_id, p.ItemNo as section_id
from tyl_piping_weld p " +
$"\n left join weldLines tl on tl.line_name=p.LineNo  " +
$"\n left join map_pipeType mu on mu.import_type='tyl' and mu.owner='U' and ( mu.pipe_type ='SCH '||p.PipeCode or  mu.pipe_type = 'Sch ' || p.PipeCode||'  '||pipe_length ) " +
$"\n left join map_pipeType mv on mv.import_type='tyl' and mv.owner='V' and ( mv.pipe_type ='SCH '||p.PipeCode or  mv.pipe_type = 'Sch ' || p.PipeCode||'  '||pipe_length ) " +
$"\n left join sizes2 s on p.Size=s.imperial_val " +
$"\n left join map_parts pn on pn.tyl_desc=p.FitDescr1" +
$"\n  left join components_parts cp on cp.gid=pn.component_part_gid" +
$"\n   group by p.ItemNo  order by p.LineNo,p.ItemNo";
                vListData.SqlUtils.executeNonQuery(sql);

                // Each tyl_outlets row becomes one outlet on the piece with the same ItemNo; the
                // inner joins drop outlets that have no piece. Orient maps T, R, B, L to 1 to 4
                // and anything else to '?'. make_on is 'N' when no part mapping exists for either
                // owner, 'B' when FitMO1 is 'BH', and 'Y' otherwise. The fitting description is
                // kept in import_size_class_name.
                sql =
@$"delete  from WeldOutLets; insert into WeldOutLets (  section_id,outlet_id,notes, gid,weld_piece_gid,center_length,  run_length, fitting_pos, diameter_id, make_on,component_gid,component_part_gid,import_size_class_name) 
  select tw.LineNo,OutletNo,'',
{SqlUtils.SqlGid},
wp.gid as weld_piece_gid,
iif(Round(CutDim,3)<=0.0,0.0,Round(CutDim*12,3)) as center_length,
iif(Round(RunDim,3)<=0,0.0,Round(RunDim*12,3)) as run_length,
 iif(Orient='T','1',  iif(Orient='R','2',  iif(Orient='B','3',  iif(Orient='L','4','?'))))    as fit_pos, 
  s.id as diameter_id,
  iif(cpu.component_gid is null and cpv.component_gid is null ,'N',iif(tw.FitMO1='BH','B','Y')) as make_on, 
 iif(cpu.component_gid is null,    iif(cpv.component_gid is null,'',cpv.component_gid),cpu.component_gid) as component_gid, 
 iif(cpu.gid is null,iif(cpv.gid is null,'',cpv.gid ),cpu.gid) as component_part_gid, 
 o.FitDescr 
 from tyl_outlets o
 join tyl_piping_weld tw on tw.ItemNo =o.ItemNo 
 join WeldPieces wp on wp.piece_id=tw.ItemNo 
 join WeldLines wl on wl.gid=wp.line_gid 
  left join map_parts pnu on pnu.tyl_desc=FitDescr and pnu.owner='U' 
 left join map_parts pnv on pnv.tyl_desc=FitDescr and pnv.owner='V' 
 left join sizes2 s on tw.Size=s.imperial_val 
 left join components_parts cpu on cpu.gid=pnu.component_part_gid left join components_parts cpv on cpv.gid=pnv.component_part_gid";
                vListData.SqlUtils.executeNonQuery(sql);


                // Adds one extra outlet per piece with outlet_id 9999 and center_length 0. Its
                // run_length is the full piece length in inches, and it is matched on FitDescr1.
                // If neither owner has a mapping, the OINoFitting and OINoFittingPart values are
                // stored and fitting_pos is left empty.
                sql =
@$" insert into WeldOutLets (  section_id,outlet_id, gid,weld_piece_gid,center_length,  run_length, fitting_pos, diameter_id,make_on, component_gid,component_part_gid) 
  select tw.LineNo,9999,
{SqlUtils.SqlGid},
 wp.gid as weld_piece_gid,0 as center_length, iif(ROUND(tw.Length,3)<=0,0.0,ROUND(tw.Length*12,3)) as run_length, iif(cpu.component_gid is null and cpv.component_gid is null ,'','M') as fit_pos, 
  s.id as diameter_id,
  iif(cpu.component_gid is null and cpv.component_gid is null ,'N',iif(tw.FitMO1='BH','B','Y')) as make_on, 
 iif(cpu.component_gid is null,    iif(cpv.component_gid is null,'{OINoFitting}',cpv.component_gid),cpu.component_gid) as component_gid, 
 iif(cpu.gid is null,iif(cpv.gid is null,'{OINoFittingPart}',cpv.gid ),cpu.gid) as component_part_gid 
  from tyl_piping_weld tw 
 join WeldPieces wp on wp.piece_id=tw.ItemNo 
 join WeldLines wl on wl.gid=wp.line_gid 
  left join map_parts pnu on pnu.tyl_desc=FitDescr1 and pnu.owner='U' 
 left join map_parts pnv on pnv.tyl_desc=FitDescr1 and pnv.owner='V' 
 left join sizes2 s on tw.Size=s.imperial_val 
 left join components_parts cpu on cpu.gid=pnu.component_part_gid left join components_parts cpv on cpv.gid=pnv.component_part_gid";
                vListData.SqlUtils.executeNonQuery(sql);
                // These updates run after both inserts, so they cover real outlets and the 9999
                // rows alike. Outlets whose component subcategory is valves or couplings get
                // make_on 'N' and fitting_pos 'W'; bolts and Victaulic couplings get only make_on
                // 'N'.
                sql = " update weldOutlets set make_on='N',fitting_pos='W' where gid in (select wo.gid from weldOutlets wo join components c on c.gid=wo.component_gid join subcategory s on s.gid=c.subcategory_gid where s.type_code='" + (long)eSubCatType.eValves + "' or s.type_code='" + (long)eSubCatType.eCouplings + "');";

                sql += " update weldOutlets set make_on='N' where gid in (select wo.gid from weldOutlets wo join components c on c.gid=wo.component_gid join subcategory s on s.gid=c.subcategory_gid where s.type_code='" + (long)eSubCatType.eBolts + "');";
                sql+= " update weldOutlets set make_on='N' where gid in (select wo.gid from weldOutlets wo join components c on c.gid=wo.component_gid join subcategory s on s.gid=c.subcategory_gid where s.type_code='" + (long)eSubCatType.eVictaulic_Couplings + "');";
                // This runs last in the batch, so fitting_pos 0 replaces any value given to rows
                // that carry the no-fitting part.
                sql += "update weldoutlets set fitting_pos=0 where component_part_gid= '" + OINoFittingPart + "';\n";
                vListData.SqlUtils.executeNonQuery(sql);
                // When the outlet's diameter matches none of the part's D1 to D4 and the
                // description does not contain 'Drill', the part link is cleared and the
                // description is moved into notes.
                sql = "update weldOutlets set notes=import_size_class_name,component_part_gid=''  where gid in (\nselect wo.gid from weldOutlets wo join components_parts cp on cp.gid=wo.component_part_gid  where ((wo.diameter_id!=cp.D1 and wo.diameter_id!=cp.D2 and wo.diameter_id!=cp.D3 and wo.diameter_id!=cp.D4) and import_size_class_name not like '%Drill%') \n\n)";
            

                vListData.SqlUtils.executeNonQuery(sql);
                //Renumbering


                sql = "select gid,line_gid from weldPieces order by line_gid,rowid";
                // Piece ids are renumbered from 1 within each line_gid in rowid order, so a line
                // with three pieces gets 1, 2 and 3.
                var dt = vListData.SqlUtils.read(sql);
                string v1 = "";
                int counter = 0;
                // All updates are joined into one string between Begin transaction and commit, and
                // nothing is written until the single execute call below.
                sql = "Begin transaction;";
                foreach (DataRow row in dt.Rows)
                {
                    string lineName1 = (string)row["line_gid"];
                    if (lineName1 != v1)
                    {
                        v1 = lineName1;
                        counter = 0;
                    }
                    counter++;

                    sql += "update weldPieces set piece_id =" + counter + " where gid='" + (string)row["gid"] + "';";


                }
                sql += "commit;";
                vListData.SqlUtils.executeNonQuery(sql);

                //WeldOutlets
                sql = $@"select weldOutlets.section_id,weldOutlets.gid,weld_piece_gid,line_gid,outlet_id,run_length,center_length   
                                from weldOutlets 
                                join weldPieces on weldPieces.gid=weldOutlets.weld_piece_gid
                                order by weld_piece_gid,run_length asc";
                // Outlets come sorted by piece and then by ascending run_length, and the 9999 rows
                // are sorted among them by their run_length.
                dt = vListData.SqlUtils.read(sql);
                v1 = "";
                counter = 1;
                double runPrevious;
                sql = "Begin transaction;";
                double dif = 0;
                double runNew = 0;
                double centerNew = 0;
                string message = "";
                foreach (DataRow row in dt.Rows)
                {
                    string pieceGid = (string)row["weld_piece_gid"];
                    // runPrevious holds the run_length of the previous row and is reset to 0 at
                    // each new piece. For runs of 10, 25 and 40, dif is 10, 15 and 15.
                    runPrevious = runNew;
                    if (pieceGid != v1)
                    {
                        runPrevious = 0;
                        v1 = pieceGid;
                        counter = 0;
                    }
                    runNew = (double)row["run_length"];
                    centerNew = (double)row["center_length"];
                    dif = runNew - runPrevious;

                   // The 9999 marker is read before the outlet_id update is queued, because that
                   // update replaces it with an ordinary running number.
                   long outlet = (long)row["outlet_id"];
                    counter++;
                    sql += "update weldOutlets set outlet_id =" + counter + " where gid='" + (string)row["gid"] + "';";
                    if (outlet != 9999)
                    {

                        // A stored center length that differs from dif by more than 0.01 is
                        // replaced with dif. The outlet also gets a note and a messages row naming
                        // it as section_id.counter, for example 12.3, with single quotes doubled
                        // for the SQL text.
                        if (Math.Abs(centerNew - dif) > 0.01)
                        {
                            // InvariantCulture keeps a period as the decimal separator in the SQL
                            // text whatever the machine's culture is.
                            sql += "update weldOutlets set center_length =" + dif.ToString(System.Globalization.CultureInfo.InvariantCulture) + " where gid='" + (string)row["gid"] + "';";
                            message = $"Center length updated from {centerNew} to {dif} on line {row["section_id"]}.{counter}";
                            string messageSql = message.Replace("'", "''");
                            string lineNameSql = $"{row["section_id"]}.{counter}".Replace("'", "''");
                            sql += "update weldOutlets set notes ='"+ messageSql + "' where gid='" + (string)row["gid"] + "';";
                            sql += $"insert into messages (gid, message, eid, element_id, level, line_name, can_ignore, line_gid, table_name, column)\r\n                            values ({SqlUtils.SqlGid},'{messageSql}', 'E', '0', '2', '{lineNameSql}', 0,'{row["line_gid"]}','WeldPieces', 'center_length');";
                        }
                    }
                    else
                    {
                        // The 9999 row always takes dif, the distance from the previous row's run
                        // to its own run.
                        sql += "update weldOutlets set center_length =" + dif.ToString(System.Globalization.CultureInfo.InvariantCulture) + " where gid='" + (string)row["gid"] + "';";
                    }

                    
               }
                sql += "commit;";
                vListData.SqlUtils.executeNonQuery(sql);


            }
            catch (Exception e)
            {   log.fatal(log.eApp.vList, "ThreadedPiping.Process error:" + e.Message,true);
                return 1;
            }

            return 0;

        }
        #endregion

        #region fields

        /// <summary>
        /// Only isEmpty reads this name.
        /// </summary>
        readonly string TableName = "tyl_piping_weld";
        #endregion
    }
}
