/*
 * Rebuilds threadLines and threadPieces from the staged TYL tables, then clears part links whose
 * diameters don't fit and renumbers piece_id inside each line. Both tyl_threadedpiping and
 * tyl_piping must hold rows; otherwise it returns 0 and leaves the existing lines and pieces
 * alone. Any SQL failure is logged and returns 1.
 */
using System;
using System.Data;
using System.Linq;
using DalsaVia;
using BelsaVia;
using vListData;
using static BelsaVia.log;

namespace TYL
{
    internal class Thread
    {
        internal int processThread()
        {
            if (SqlUtils.isEmpty("tyl_threadedpiping"))
            {
                return 0;
            }
            if (SqlUtils.isEmpty("tyl_piping"))
            {
                return 0;
            }

            try
            {
                string ddl = $"delete  from threadLines;"
                + $"insert into threadLines (line_name, qty,gid)"
                    + $"   select LineNo,Qty, {SqlUtils.SqlGid} from tyl_threadedpiping;";
                SqlUtils.executeNonQuery(ddl);
                // Columns fill the insert list by position, not by alias, so the value aliased gid
                // in the middle fills component_part_gid and the trailing FitDescr1 fills
                // import_size_class_name. Length is feet times 12 rounded to 3 places, so 2.5
                // gives 30.0, and it is 0 when the rounded length is zero or less. pipe_type_gid
                // prefers the U-owner mapping, then V, else '??'. make_on is N with no first
                // fitting, B when FitMO1 is BH, and otherwise Y. Grouping by ItemNo keeps one row
                // per item when joins match several rows.
                ddl = @$"delete from threadPieces;
insert into threadPieces (gid,line_gid,piece_name,piece_id,color_name,end_prep,length,notes,pipe_type_gid,component_gid,component_part_gid,component_part_gid_second,diameter_id,qty,make_on,import_size_class_name) 
select {SqlUtils.SqlGid} as gid,tl.gid as line_gid, 
 1 as piece_name, 1 as piece_id, 
 t.Color as color_name,EndPrep1||EndPrep2 as end_prep,
 iif(ROUND(p.Length,3)<=0.0,0.0,ROUND(p.Length*12,3)) as length ,p.Note,
 iif(mu.component_gid is null,iif(mv.component_gid is null,'??',mv.component_gid),mu.component_gid) as pipe_type_gid, 
 iif(cp.component_gid is null,'',cp.component_gid) as component_gid,
 iif(cp.gid is null,'',cp.gid) as gid,
 iif(cp2.gid is null,'',cp2.gid) as component_part_gid_second,
 s.id as diameter_id,
 p.Qty as qty,
 iif(p.FitDescr1 is null,'N',iif(p.FitMO1='BH','B','Y'))  as make_on, FitDescr1 
from tyl_piping p 
 join tyl_threadedpiping t on  p.ThreadedNo=t.ThreadedNo  
 left join ThreadLines tl on tl.line_name=t.LineNo  
 left join map_pipeType mu on mu.import_type='tyl' and mu.owner='U' and ( mu.pipe_type ='SCH '||p.PipeCode or  mu.pipe_type = 'Sch ' || p.PipeCode||'  '||pipe_length ) 
 left join map_pipeType mv on mv.import_type='tyl' and mv.owner='V' and ( mv.pipe_type ='SCH '||p.PipeCode or  mv.pipe_type = 'Sch ' || p.PipeCode||'  '||pipe_length ) 
 left join sizes2 s on p.Size=s.imperial_val 
 left join map_parts pn on pn.tyl_desc=p.FitDescr1
  left join components_parts cp on cp.gid=pn.component_part_gid
 left join map_parts pn2 on pn2.tyl_desc=p.FitDescr2
  left join components_parts cp2 on cp2.gid=pn2.component_part_gid
   group by p.ItemNo
 order by p.LineNo,p.ItemNo";
                SqlUtils.executeNonQuery(ddl);

                // drop parts whose sizes don't fit the piece, keeping the size class in the notes
                ddl = @"update threadPieces set notes=notes||' '||import_size_class_name,component_part_gid=''  where gid in (
 select wo.gid from threadPieces wo join components_parts cp on cp.gid=wo.component_part_gid 
 where wo.diameter_id!=cp.D1 and wo.diameter_id!=cp.D2 and wo.diameter_id!=cp.D3 and wo.diameter_id!=cp.D4

)";
                SqlUtils.executeNonQuery(ddl);

                // Pieces are ordered by rowid within each line. The first piece of a line keeps
                // the piece_id 1 set at insert, and each later piece gets 2, 3 and so on, so three
                // pieces on one line become 1, 2, 3. All updates go out as one batched
                // transaction.
                ddl = "select gid,line_gid from threadPieces order by line_gid,rowid";
                DataTable dt = SqlUtils.read(ddl);
                string last = "";
                int piece = 1;
                ddl = "Begin transaction;";
                foreach (DataRow row in dt.Rows)
                {
                    string l = (string)row["line_gid"];
                    if (l != last)
                    {
                        last = l;
                        piece = 1;
                    }
                    else
                    {
                        piece++;
                        ddl += "update threadPieces set piece_id =" + piece.ToString() + " where gid='" + (string)row["gid"] + "';";
                    }
                }
                ddl += "commit;";
                SqlUtils.executeNonQuery(ddl);
            }
            catch (Exception e)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "ThreadedPiping.Process error:" + e.Message, true);
                return 1;
            }
            return 0;
        }
    }
}
