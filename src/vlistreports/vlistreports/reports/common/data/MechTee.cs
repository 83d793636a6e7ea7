/*
 * Converts mechanical tee outlets on weld pieces into drill-hole outlets after the user confirms.
 * ProcessOnLoad selects every undeleted outlet whose component has the MechTee type and copies
 * each outlet's existing part into LooseParts. It then points the outlet at a drill-hole part
 * whose d1 matches the tee's d3 and marks the outlet as not made on. Each row's statements run
 * separately through SqlUtils. Once the loop ends, subscribers to events are notified and a
 * message box reports how many outlets changed.
 */
using System;
using System.Data;
using System.Windows.Forms;
using BelsaVia;

namespace vListReports.reports.common.data
{
    public static class MechTee
    {
        /// <summary>
        /// The string names the pass that ran; ProcessOnLoad passes MechTee.
        /// </summary>
        public delegate void mechTeeDelegate(string action);
        public static event mechTeeDelegate events;

        public static void ProcessOnLoad()
        {
            try
            {
                // line_name joins the line name, piece id and outlet id with dots (line L1, piece
                // 3, outlet 2 gives L1.3.2) and labels the copied loose part. The left join keeps
                // outlets that have no part row, returning a null part_gid and sizes of 0.
                string sql =
                    "select wo.gid as weld_outlet_gid, " +
                    "       wo.component_part_gid as part_gid, " +
                    "       IFNULL(cp.d1,0) as d1, IFNULL(cp.d2,0) as d2, IFNULL(cp.d3,0) as d3, IFNULL(cp.d4,0) as d4, " +
                    "       wo.component_gid as comp_gid, " +
                    "       wl.gid as line_gid, " +
                    "       wl.line_name||'.'||wp.piece_id||'.'||wo.outlet_id as line_name " +
                    "  from WeldOutLets wo " +
                    "  join WeldPieces wp on wp.gid = wo.weld_piece_gid " +
                    "  join WeldLines wl on wl.gid = wp.line_gid " +
                    "  join components c on c.gid = wo.component_gid " +
                    "  left join components_parts cp on cp.gid = wo.component_part_gid " +
                    " where c.component_type = " + (int)Components.eComponentType.MechTee + " and wo.deleted_at is null;";

                var dt = SqlUtils.read(sql);
                // A null result or no matching outlets ends the method without prompting.
                if (dt == null || dt.Rows.Count == 0) return;

                int count = dt.Rows.Count;
                // Cancelling the prompt leaves the database untouched.
                if (MsgBox.Show("Found " + count.ToString() + " Mech Tee outlet(s)." + Environment.NewLine +
                    "Copy existing part(s) to Loose Parts and replace outlets with drill-hole parts (branch size)?", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                {
                    return;
                }

                int converted = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    string weld_outlet_gid = dr["weld_outlet_gid"]?.ToString() ?? "";
                    string partGid = dr["part_gid"]?.ToString() ?? "";
                    int d3;
                    // A d3 that does not parse as an integer leaves d3 at 0, which then searches
                    // for a drill-hole part with d1 = 0.
                    int.TryParse(dr["d3"]?.ToString() ?? "0", out d3);
                    string linename = dr["line_name"].ToString();

                    // Only outlets with a part get a LooseParts copy, with quantity 1. A null
                    // description or part number becomes empty text, and the part number is the
                    // first one found for the project's location.
                    if (!string.IsNullOrWhiteSpace(partGid))
                    {
                        // Any failure while copying is swallowed, so the outlet is still
                        // converted. The copy is made before the drill-hole lookup, so an outlet
                        // left unchanged below still gets its LooseParts row.
                        try
                        {
                            object descObj = SqlUtils.executeScalar("select p.name || ' ' || iif(sc.short_name = '', c.name, sc.short_name || '-' || c.name) from components_parts p left join components c on p.component_gid = c.gid left join subcategory sc on sc.gid = c.subcategory_gid where p.gid = '" + SqlUtils.fixText(partGid) + "';", true);
                            string desc = descObj != null ? descObj.ToString() : "";
                            object pnObj = SqlUtils.executeScalar("select pn.part_number from part_numbers pn where pn.component_part_gid = '" + SqlUtils.fixText(partGid) + "' and pn.location_gid = (select location_gid from project) limit 1;", true);
                            string pn = pnObj != null ? pnObj.ToString() : "";

                            string newgid = System.Guid.NewGuid().ToString();
                            SqlUtils.executeNonQuery("insert into LooseParts (gid,component_part_gid,line_name,description,part_number,qty,origin) values ('" +
                                newgid + "','" + SqlUtils.fixText(partGid) + "','" + SqlUtils.fixText(linename) + "','" + SqlUtils.fixText(desc) + "','" + SqlUtils.fixText(pn) + "',1,'MechTee');");
                        }
                        catch
                        {
                        }
                    }

                    // The drill-hole part is chosen by matching its d1 to the tee's d3, the branch
                    // size. When several parts match, the first one returned is used.
                    object outletPartObj = SqlUtils.executeScalar("select cp.gid from components_parts cp " +
                        " join components c on c.gid = cp.component_gid " +
                        " where c.component_type = " + (int)Components.eComponentType.DrillHole + " and cp.d1 = " + d3.ToString() + " limit 1;", true);

                    // Outlets without a matching drill-hole part are logged and left unchanged.
                    // They are not counted in the final message.
                    if (outletPartObj == null)
                    {
                        log.warn(log.eApp.fab, "MechTee.ProcessOnLoad: no drill-hole part found for size id d1=" + d3.ToString());
                        continue;
                    }

                    string drillPartGid = outletPartObj.ToString();
                    object drillCompObj = SqlUtils.executeScalar("select component_gid from components_parts where gid = '" + SqlUtils.fixText(drillPartGid) + "';", true);
                    if (drillCompObj == null)
                    {
                        log.warn(log.eApp.fab, "MechTee.ProcessOnLoad: drill part found but component_gid missing for part " + drillPartGid);
                        continue;
                    }

                    string drillCompGid = drillCompObj.ToString();

                    // Once repointed, the outlet's component is a drill hole, so a later run's
                    // MechTee query no longer finds it.
                    SqlUtils.executeNonQuery("update WeldOutLets set component_part_gid = '" + SqlUtils.fixText(drillPartGid) + "', component_gid = '" + SqlUtils.fixText(drillCompGid) + "', make_on='N', notes='Moved to Loose'  where gid = '" + SqlUtils.fixText(weld_outlet_gid) + "';");
                    converted++;
                }

                // The event is raised whenever the user confirmed, even if no outlet was
                // converted.
                events?.Invoke("MechTee");
                MsgBox.Show(converted.ToString() + " of " + count.ToString() + " Mech Tee outlet(s) converted to drill holes and original part(s) copied to Loose Parts.", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                // An unexpected error stops the loop. Outlets already updated keep their changes,
                // and neither the event nor the summary message follows.
                log.fatal(log.eApp.fab, "MechTee.ProcessOnLoad unexpected error: " + ex.Message, true);
            }
        }
    }
}
