/*
 * Loads welded pipe pieces and their outlets from the project's SQLite database, packs the pieces
 * onto stock lengths of matching pipe, and writes the packed result to the opt_stock_pipes,
 * opt_pipe_pieces and opt_pipe_outlets tables. All state lives in three static lists:
 * loadWeldedStockPipes fills weldedStockPipes with stock templates, loadWeldedPipes fills
 * wRawPipes with one entry per physical piece, and optimizeWeldFabPipes builds
 * weldedFabricationList by first-fit placement. The fabrication list must exist before optimizing,
 * assignGuids must run before the stock and piece writers, and writePipesPiecesAsync must run
 * before writeOutletsAsync, which reads the piece gids it stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Data.SQLite;
using System.Data;


namespace vListReports.optimizer
{
    /// <summary>
    /// Holds the welded optimization state in static members, so one run's lists and counters are
    /// shared by every caller until a reset method replaces them.
    /// </summary>
    class Welded
    {
        /// <summary>
        /// Every physical piece to be cut, one entry per unit of quantity, in the order set by the
        /// ORDER BY that loadWeldedPipes picks; that order is the order first-fit placement sees.
        /// </summary>
        public static List<WRawPipe> wRawPipes;
        /// <summary>
        /// Stock lengths opened by optimizeWeldFabPipes, in the order they were opened; the three
        /// write methods walk this list and all of them treat a null list as an error.
        /// </summary>
        public static List<WeldedFabOptimizedStockPipe> weldedFabricationList;
        /// <summary>
        /// Stock templates from loadWeldedStockPipes; optimizeWeldFabPipes takes the first entry
        /// whose diameter and pipe type gid match a piece.
        /// </summary>
        public static List<WeldedFabStockPipe> weldedStockPipes;

        /// <summary>
        /// Rows inserted into opt_stock_pipes by the last successful writeStockPipesAsync; it is
        /// left unchanged when that write fails.
        /// </summary>
        public static int stock_pipe_count { get; set; }
        /// <summary>
        /// Rows inserted into opt_pipe_pieces by the last successful writePipesPiecesAsync.
        /// </summary>
        public static int pipe_piece_count { get; set; }
        /// <summary>
        /// Rows inserted into opt_pipe_outlets by the last successful writeOutletsAsync; the four
        /// counters below are set in the same step.
        /// </summary>
        public static int outlet_count { get; set; }
        /// <summary>
        /// POL or GOL outlets on stock smaller than 4, or on 4 when the outlet's d2_val is below 4.
        /// </summary>
        public static int auto_weld_count { get; set; }
        /// <summary>
        /// POL or GOL outlets on stock above 4, or on 4 when d2_val is at least 4, plus any other
        /// fitting whose fitting_pos is "W".
        /// </summary>
        public static int manual_weld_count { get; set; }
        /// <summary>
        /// Outlets whose fitting name contains "hole" or "drill" in any case.
        /// </summary>
        public static int hole_count { get; set; }
        public static int sz_on_sz_count { get; set; }

        /// <summary>
        /// One outlet or fitting on a weld piece, read by getOutlets and later written as one
        /// opt_pipe_outlets row.
        /// </summary>
        public class PipeOutlet
        {
            /// <summary>
            /// Set by assignGuids to one new gid shared by all outlets of the same piece.
            /// </summary>
            public Nullable<System.Guid> opt_pipe_piece_gid { get; set; }
            public Nullable<System.Guid> weld_line_gid { get; set; }
            public Nullable<System.Guid> weld_piece_gid { get; set; }
            public Nullable<System.Guid> weld_outlet_gid { get; set; }
            public Nullable<System.Guid> component_gid { get; set; }
            public Nullable<System.Guid> component_part_gid { get; set; }
            public string rpt_fit_desc { get; set; }
            public string fitting { get; set; }
            public string fitting_sizes_str { get; set; }
            public string fitting_pos { get; set; }
            public string fitting_pos_str { get; set; }
            public int outlet_id { get; set; }
            public double center_length { get; set; }
            public double run_length { get; set; }
            public string center_length_str { get; set; }
            public string run_length_str { get; set; }
            public int diameter_id { get; set; }
            public double diameter_dbl { get; set; }
            public string diameter_str { get; set; }
            /// <summary>
            /// d1 to d4 hold size ids from components_parts (0 when the column is null); the
            /// matching *_val fields hold the sizes that Sizes.getSizeVal_I returns for those ids.
            /// </summary>
            public int d1 { get; set; }
            public int d2 { get; set; }
            public int d3 { get; set; }
            public int d4 { get; set; }
            public double d1_val { get; set; }
            public double d2_val { get; set; }
            public double d3_val { get; set; }
            public double d4_val { get; set; }
            /// <summary>
            /// Read from the make_on column, trimmed, or empty when the column is null.
            /// </summary>
            public string make_on { get; set; }
            /// <summary>
            /// Filled by getOutlets from the project-location part number, then overwritten by
            /// loadOutletsPartNumbers; holes get "N/A - HOLE" in both places.
            /// </summary>
            public string part_number { get; set; }
            public string owner { get; set; }
        }

        /// <summary>
        /// A stock pipe template built by loadWeldedStockPipes for one pipe type, schedule and
        /// diameter; optimizeWeldFabPipes copies its fields into each new stock length it opens.
        /// </summary>
        public class WeldedFabStockPipe : Pipe
        {
            /// <summary>
            /// Text form of the stock length in feet, taken from the stock_length_ft column as
            /// written by the query.
            /// </summary>
            public string stock_pipe_length { get; set; }
            public double stock_pipe_length_dbl { get; set; }
            public int stock_pipe_diameter_id { get; set; }
            public string pipe_tab { get; set; }
            public string pipe_cat { get; set; }
            public string pipe_sub_cat { get; set; }
            public string pipe_name { get; set; }
            public string pipe_type { get; set; }
            public string pipe_db_desc { get; set; }
            /// <summary>
            /// True when the pipe's end prep column, trimmed and upper-cased, equals "GG".
            /// </summary>
            public bool is_pre_grooved { get; set; }
        }

        /// <summary>
        /// One physical piece to be cut from stock, carrying its weld line and piece identity, its
        /// outlets, and the placement flag used by the optimizer.
        /// </summary>
        public class WRawPipe : Pipe
        {
            /// <summary>
            /// Set by writePipesPiecesAsync to the gid of the inserted opt_pipe_pieces row;
            /// writeOutletsAsync reads it as the parent key for each outlet row.
            /// </summary>
            public System.Guid opt_pipe_piece_gid { get; set; }
            /// <summary>
            /// Set by assignGuids to the gid of the stock length this piece was placed on.
            /// </summary>
            public System.Guid stock_pipe_gid { get; set; }
            public System.Guid weld_lines_gid { get; set; }
            public System.Guid weld_pieces_gid { get; set; }
            public int diameter_id { get; set; }
            public string pipe_cat { get; set; }
            public string pipe_sub_cat { get; set; }
            public string pipe_type { get; set; }
            public string section_id { get; set; }
            public string line_name { get; set; }
            public string piece_name { get; set; }
            public string piece_type { get; set; }
            /// <summary>
            /// piece_id from WeldPieces; section_id joins it to the line name with a dot.
            /// </summary>
            public int piece_id { get; set; }
            /// <summary>
            /// Copies section_id with every whitespace character removed, so "L1. 3" becomes
            /// "L1.3". section_id must not be null, because the loop reads its Length.
            /// </summary>
            public string section_id_stripped
            {
                get
                {
                    if (section_id != "")
                    {
                        string _newsectionid = "";
                        string _sectionid = section_id;

                        for (int i = 0; i < _sectionid.Length; i++)
                        {
                            char val = (char)_sectionid[i];
                            // Trim on a one-character string gives "" exactly when that character
                            // is whitespace, so this test drops spaces, tabs and line breaks.
                            if (val.ToString().Trim() != "")
                            {
                                _newsectionid += val.ToString();
                            }
                        }
                        return _newsectionid;
                    }
                    else
                    {
                        return "";
                    }
                }               
            }
            public string full_section_id { get; set; }
            /// <summary>
            /// Prefers full_section_id with whitespace removed, falls back to section_id_stripped
            /// when full_section_id is empty, and returns "" when both are empty.
            /// </summary>
            public string full_section_id_stripped
            {
                get
                {
                    if (full_section_id != "")
                    {
                        string _newsectionid = "";
                        string _sectionid = full_section_id;

                        for (int i = 0; i < _sectionid.Length; i++)
                        {
                            char val = (char)_sectionid[i];
                            if (val.ToString().Trim() != "")
                            {
                                _newsectionid += val.ToString();
                            }
                        }
                        return _newsectionid;
                    }
                    else if (section_id_stripped != "")
                    {
                        // The fallback applies only when full_section_id is exactly ""; a
                        // non-empty value consisting only of spaces strips down to "" and is
                        // returned as is.
                        return section_id_stripped;
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            public string ref_num { get; set; }
            public string color_code { get; set; }
            public string end_prep { get; set; }
            /// <summary>
            /// Count of outlets with make_on 'N' outside three fixed component gids, computed in
            /// the loadWeldedPipes query; it feeds the robot pipe barcode.
            /// </summary>
            public int outletCount { get; set; }
            /// <summary>
            /// Cleared by resetWeldedFabricationList and set when optimizeWeldFabPipes places the
            /// piece; placed pieces are skipped on later passes.
            /// </summary>
            public bool isFabricated { set; get; }
            public string NumberXProc { get; set; }
            public string section_disp { get; set; }
            public int input_center { get; set; }
            public string notes { get; set; }
            /// <summary>
            /// Filled by getOutlets when the piece is loaded; loadOutletsPartNumbers and the outlet
            /// writer both expect it to be non-null.
            /// </summary>
            public List<PipeOutlet> Outlets { get; set; }
            /// <summary>
            /// True only when NumberXProc, trimmed, equals "1" or "0 11"; NumberXProc must be set,
            /// since Trim is called on it directly.
            /// </summary>
            public bool run_dim_checked
            {
                get
                {
                    if (NumberXProc.Trim() == "1" || NumberXProc.Trim() == "0 11")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            /// <summary>
            /// Looks up a part number for each outlet's component_part_gid, preferring the
            /// project's location. Returns 0 when every lookup succeeds or the list is empty, and
            /// -1 on the first failure, which leaves the remaining outlets untouched.
            /// </summary>
            public int loadOutletsPartNumbers()
            {
                try
                {
                    if (Outlets.Count > 0)
                    {

                        foreach (PipeOutlet outlet in Outlets)
                        {

                            try
                            {
                                // Accepts part numbers at either the project location or the
                                // configured location, and the CASE in ORDER BY puts
                                // project-location rows first, so the first row read is the
                                // preferred one.
                                string sql = "select pn.part_number as part_number, pn.owner, pn.location_gid from part_numbers pn where pn.component_part_gid = @component_part_gid" +
                                      " and(pn.location_gid = (select location_gid from project)" +
                                      " or pn.location_gid = @viking_location)" +
                                      " order by " +
                                      " case when pn.location_gid = (select location_gid from project) then 0 else 1 end; ";
                                using (SQLiteCommand command = new SQLiteCommand(sql, vListReports.reports.common.table.vListComponentSqlConnections[0]))
                                {
                                    // A null component_part_gid becomes an empty string here,
                                    // which matches no rows, so the outlet gets the not-found
                                    // text.
                                    command.Parameters.AddWithValue("@component_part_gid", outlet.component_part_gid.ToString());
                                    command.Parameters.AddWithValue("@viking_location", vListReports.reports.common.config_vList.VikingLocation);

                                    using (SQLiteDataReader reader = command.ExecuteReader())
                                    {
                                        if (reader == null)
                                        {

                                            return -1;
                                        }

                                        // Default when no row matches or the column is null; it
                                        // replaces whatever part number getOutlets had read.
                                        string _part_number = "No Part Number Found";

                                        if (reader.Read() == true)
                                        {
                                            _part_number = reader["part_number"]?.ToString() ?? "No Part Number Found";

                                            bool _part_number_found = !string.IsNullOrWhiteSpace(_part_number) && _part_number != "No Part Number Found";
                                        }

                                        // Holes keep the fixed "N/A - HOLE" text no matter what
                                        // the lookup found; fitting must not be null here.
                                        if (outlet.fitting.Trim().ToUpper() == "HOLES")
                                        {
                                            outlet.part_number = "N/A - HOLE";
                                        }
                                        else
                                        {
                                            outlet.part_number = _part_number;
                                        }
                                    }


                                }
                            }
                            catch (Exception ex)
                            {
                                projOptimizer.opt_log("loadPartNumber Welded error - " + ex.ToString(), "ERR");
                                // Returning here stops the loop, so outlets after the failing one
                                // keep the part number from getOutlets.
                                return -1;
                            }
                        }



                    }
                    return 0;
                }
                catch (Exception ex)
                {
                    projOptimizer.opt_log("loadPartNumber Welded error - " + ex.ToString(), "ERR");
                    return -1;
                }



            }

            /// <summary>
            /// Finds the pipe's own part number from components_pipe by pipe type gid and size id,
            /// project location first. Always writes pipe_part_no, using the not-found text when no
            /// row matches, and returns 0 only when a real part number was found.
            /// </summary>
            public int loadPartNumber()
            {
                try
                {
                    string sql = "SELECT pn.part_number as part_number, pn.owner, pn.location_gid" +
                                 " FROM components_pipe cp" +
                                 " INNER JOIN part_numbers pn on pn.component_part_gid = cp.gid" +
                                 " WHERE cp.component_gid = @pipe_type_gid" +
                                 " AND cp.size_id = @diameter_id" +
                                 " AND (pn.location_gid = (SELECT location_gid FROM project)" +
                                 " OR pn.location_gid = @viking_location)" +
                                 " ORDER BY " +
                                 " CASE WHEN pn.location_gid = (SELECT location_gid FROM project) THEN 0 ELSE 1 END;";

                    using (SQLiteCommand command = new SQLiteCommand(sql, vListReports.reports.common.table.vListComponentSqlConnections[0]))
                    {
                        // pipe_type_gid is bound as text; in a piece built by loadWeldedPipes it
                        // holds the components gid from the pipe_type_gid column.
                        command.Parameters.AddWithValue("@pipe_type_gid", pipe_type_gid.ToString());
                        command.Parameters.AddWithValue("@diameter_id", diameter_id);
                        command.Parameters.AddWithValue("@viking_location", vListReports.reports.common.config_vList.VikingLocation);

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            if (reader == null)
                            {
                                return -1;
                            }

                            string _part_number = "No Part Number Found";
                            bool _part_number_found = false;

                            if (reader.Read() == true)
                            {
                                // Only the first row is read; the ORDER BY makes it the
                                // project-location row when one exists.
                                _part_number = reader["part_number"]?.ToString() ?? "No Part Number Found";

                                _part_number_found = !string.IsNullOrWhiteSpace(_part_number) && _part_number != "No Part Number Found";
                            }

                            pipe_part_no = _part_number;
                            // A -1 here does not stop loadWeldedPipes, which ignores this result
                            // and keeps the placeholder text.
                            return _part_number_found ? 0 : -1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    projOptimizer.opt_log("loadPartNumber Welded error - " + ex.ToString(), "ERR");
                    return -1;
                }
            }

        }

        /// <summary>
        /// One stock length opened by the optimizer, holding the pieces placed on it; length,
        /// usage, scrap and cut figures are all derived from stock_length and fabPipePieces.
        /// </summary>
        public class WeldedFabOptimizedStockPipe
        {
            public Guid gid { get; set; }
            /// <summary>
            /// Not set by any method in this class; the written row key is gid, assigned by
            /// assignGuids.
            /// </summary>
            public int id { get; set; }
            public System.Guid weld_lines_gid { get; set; }
            /// <summary>
            /// Holds the components gid copied from the template; the writer stores it as
            /// pipe_type_gid.
            /// </summary>
            public string stock_pipe_type_gid { get; set; }
            /// <summary>
            /// The field optimizeWeldFabPipes compares against each piece's pipe_type_gid; it holds
            /// the same template gid as stock_pipe_type_gid.
            /// </summary>
            public string stock_pipe_type { get; set; }
            public string stock_pipe_sched { get; set; }
            public double stock_diameter_dbl { get; set; }
            public int stock_diameter_id { get; set; }
            public string stock_diameter_str { get; set; }
            public double stock_length { get; set; }
            public string pipe_cat { get; set; }
            public string pipe_sub_cat { get; set; }
            public string pipe_type { get; set; }
            public string pipe_name { get; set; }
            public string part_no { get; set; }
            public string pipe_tab { get; set; }
            public string pipe_db_desc { get; set; }
            public string pipe_type_gid { get; set; }
            /// <summary>
            /// Reference to the shared template from weldedStockPipes, not a copy, so every stock
            /// length of that type points at the same object.
            /// </summary>
            public WeldedFabStockPipe stockPipe { get; set; }
            /// <summary>
            /// Created by init; every derived length property iterates it and so needs init to have
            /// run.
            /// </summary>
            public List<WRawPipe> fabPipePieces { get; set; }
            /// <summary>
            /// The colour of the piece that opened this stock length; with colour splitting on,
            /// only pieces of that colour are added later.
            /// </summary>
            public string colorCode { get; set; }
            /// <summary>
            /// One cut between each pair of adjacent pieces, plus one more to cut off leftover
            /// scrap. Example: 3 pieces with scrap 12 give 2 + 1 = 3 cuts; with scrap 0 they give
            /// 2. Returns 0 if the pieces list is null, since the scrap getter then throws.
            /// </summary>
            public int cuts
            {
                get
                {
                    try
                    {
                        if (scrap == 0)
                        {

                            return fabPipePieces.Count - 1;
                        }
                        else
                        {
                            return (fabPipePieces.Count - 1) + 1;
                        }
                    }
                    catch
                    {
                        return 0;
                    }
                }
            }
            /// <summary>
            /// Sum of the lengths of all placed pieces, in the same units as stock_length.
            /// </summary>
            public double used_length
            {
                get
                {
                    double _used_length = 0.0;
                    foreach (WRawPipe p in fabPipePieces)
                    {
                        _used_length = _used_length + (double)p.pipe_length_dbl;
                    }

                    return _used_length;
                }
            }
            /// <summary>
            /// Stock length minus used length. It goes negative when a single piece longer than the
            /// stock was placed on a new stock length. Example: 252 - (150 + 90) = 12.
            /// </summary>
            public double available_length
            {
                get
                {
                    double _used_length = 0.0;
                    foreach (WRawPipe p in fabPipePieces)
                    {
                        _used_length = _used_length + (double)p.pipe_length_dbl;
                    }

                    return stock_length - _used_length;
                }
            }
            /// <summary>
            /// available_length clamped at zero, so an overfilled stock length reports no scrap.
            /// </summary>
            public double scrap
            {
                get
                {
                    if (available_length > 0)
                    {
                        return available_length;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
            /// <summary>
            /// Copied from the template when optimizeWeldFabPipes opens the stock length.
            /// </summary>
            public bool is_pre_grooved { get;  internal set; }

            /// <summary>
            /// Must run before any piece is added or any length property is read; always returns 0.
            /// </summary>
            public int init()
            {
                fabPipePieces = new List<WRawPipe>();
                return 0;
            }
        }

        /// <summary>
        /// Reads every live outlet of one weld piece, converting lengths to feet strings and size
        /// ids to size values. Returns an empty list when nothing matches; on an error it logs and
        /// returns the outlets read before the failure.
        /// </summary>
        public static List<PipeOutlet> getOutlets(WRawPipe pipe)
        {
            List<PipeOutlet> rslt_outlets = new List<PipeOutlet>();

            // Filters out deleted lines, pieces and outlets and one fixed component gid; part
            // numbers are joined for the project location only, and the later lookup in
            // loadOutletsPartNumbers replaces them.
            string sql = "select components.name as fitting,cp.name as fitting_sizes_str,wl.gid as weld_line_gid,wp.gid,wo.gid as weld_outlet_gid, subcategory.short_name || '-' || components.name as rpt_fit_desc, wo.component_gid,wo.component_part_gid,outlet_id,center_length,run_length, wo.diameter_id,s2.imperial_desc as diameter_str, IFNULL(cp.d1 ,0) as d1,  IFNULL(cp.d2 ,0) as d2,  IFNULL(cp.d3 ,0) as d3,  IFNULL(cp.d4 ,0) as d4, wo.make_on, wo.fitting_pos, pn.part_number, pn.owner, fpos.ldesc as fitting_pos_str from WeldLines wl inner join WeldPieces wp on wl.gid = wp.line_gid  and wp.deleted_at is null inner join WeldOutLets wo on wo.weld_piece_gid = wp.gid and wo.deleted_at is null left join components on components.gid = wo.component_gid left join components_parts cp on cp.gid = wo.component_part_gid left join subcategory on subcategory.gid = components.subcategory_gid left join sizes2 s2 on s2.id = wo.diameter_id left join components_fitpos fpos on fpos.key = wo.fitting_pos left join part_numbers pn on pn.component_part_gid = cp.gid and pn.location_gid = (select location_gid from project) where wl.deleted_at is null and wo.component_gid <> '00f48461-81ab-4e18-86f3-DoNotFab' and wl.gid = :weld_line_gid and wp.gid = :weld_piece_gid;";

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(vListReports.reports.common.table.vListComponentSqlConnections[0]))
                {
                    command.CommandText = sql;
                    // The Guid values are bound with DbType.String, so they are matched as their
                    // text form against the stored gid columns.
                    command.Parameters.Add(":weld_line_gid", DbType.String).Value = pipe.weld_lines_gid;
                    command.Parameters.Add(":weld_piece_gid", DbType.String).Value = pipe.weld_pieces_gid;

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                    if (reader == null)
                    {
                        return rslt_outlets;
                    }

                    while (reader.Read() == true)
                    {
                        // center_length and run_length are cast straight to double, so a null or
                        // non-real value throws and ends the read through the catch below.
                        string _l_val = vListReports.reports.common.convert.DoubleToFeetString((double)reader["center_length"]);
                        string _r_val = vListReports.reports.common.convert.DoubleToFeetString((double)reader["run_length"]);



                        PipeOutlet p = new PipeOutlet();
                        // Unparseable or null component gids fall back to Guid.Empty instead of
                        // throwing.
                        Guid _comp_part_gid = Guid.Empty;
                        Guid _comp_gid = Guid.Empty;
                        System.Guid.TryParse(reader["component_part_gid"].ToString(), out _comp_part_gid);
                        System.Guid.TryParse(reader["component_gid"].ToString(), out _comp_gid);
                        p.weld_line_gid = pipe.weld_lines_gid;
                        p.weld_piece_gid = pipe.weld_pieces_gid;
                        // Unlike the component gids, the outlet gid is parsed with the Guid
                        // constructor, so a malformed value throws and ends the read.
                        p.weld_outlet_gid = new Guid(reader["weld_outlet_gid"].ToString());
                        p.component_gid = _comp_gid;
                        p.fitting = reader["fitting"].ToString();
                        p.component_part_gid = _comp_part_gid;
                        p.fitting_sizes_str = reader["fitting_sizes_str"].ToString();
                        p.fitting_pos = reader["fitting_pos"].ToString();
                        p.fitting_pos_str = reader["fitting_pos_str"].ToString();
                        p.outlet_id = vListReports.reports.common.SqlUtils.ReadInt32(reader, "outlet_id", 0);
                        p.center_length = (double)reader["center_length"];
                        p.run_length = (double)reader["run_length"];
                        p.center_length_str = _l_val;
                        p.run_length_str = _r_val;
                        p.diameter_id = vListReports.reports.common.SqlUtils.ReadInt32(reader, "diameter_id", 0);
                        p.diameter_str = reader["diameter_str"].ToString();
                        int _d1_i = vListReports.reports.common.SqlUtils.ReadInt32(reader, "d1", 0);
                        int _d2_i = vListReports.reports.common.SqlUtils.ReadInt32(reader, "d2", 0);
                        int _d3_i = vListReports.reports.common.SqlUtils.ReadInt32(reader, "d3", 0);
                        int _d4_i = vListReports.reports.common.SqlUtils.ReadInt32(reader, "d4", 0);
                        p.d1 = _d1_i;
                        p.d2 = _d2_i;
                        p.d3 = _d3_i;
                        p.d4 = _d4_i;
                        // Sizes are resolved from the ids before the hole branch below, so a hole
                        // keeps these values even after its ids are zeroed.
                        p.d1_val = Sizes.getSizeVal_I(_d1_i);
                        p.d2_val = Sizes.getSizeVal_I(_d2_i);
                        p.d3_val = Sizes.getSizeVal_I(_d3_i);
                        p.d4_val = Sizes.getSizeVal_I(_d4_i);

                        // make_on is read with a null check because GetString would throw on a
                        // null column; the other text columns go through ToString, which gives ""
                        // for DBNull.
                        int ordmakeon = reader.GetOrdinal("make_on");
                        p.make_on = reader.IsDBNull(ordmakeon) ? String.Empty : reader.GetString(ordmakeon).Trim();
                        p.part_number = reader["part_number"].ToString().Trim();
                        p.owner = reader["owner"].ToString().Trim();
                        p.rpt_fit_desc = reader["rpt_fit_desc"].ToString().Trim();

                        // A hole gets a fixed part number, a description built from the pipe's
                        // diameter text, and size ids of 0.
                        if (p.fitting.Trim().ToUpper() == "HOLES")
                        {
                            p.part_number = "N/A - HOLE";
                            p.rpt_fit_desc = "Drill-Hole  " + pipe.pipe_diameter_str + "\"";
                            p.d1 = 0;
                            p.d2 = 0;
                            p.d3 = 0;
                            p.d4 = 0;
                        }

                        rslt_outlets.Add(p);
                    }


                    reader.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; callers receive the partial list and cannot tell it from
                // a complete one.
                projOptimizer.opt_log("getOutlets error - " + ex.ToString(), "ERR");
            }

            return rslt_outlets;
        }

        /// <summary>
        /// Builds wRawPipes from the weld tables, expanding each row into qty separate pieces and
        /// loading outlets and part numbers for each. Returns the number of pieces added, 0 when
        /// the reader is null, and -1 on an error or a piece without a schedule.
        /// </summary>
        public static int loadWeldedPipes(projOptimizer.eOptimizationType optimization_type)
        {
            int _rf = 0;
            // A piece with length 0 or less takes the longest run_length of its outlets, and the
            // filter on piece_length applies to that computed value. The schedule is category type
            // and subcategory name joined by a dash.
            string weldedSql = "select distinct pipe.gid as pipe_type_gid, pipe_cat.type || '-' || pipe_sub.name as pipe_schedule, pipe.pipe_length as stock_length, pipe.pipe_length / 12 as stock_length_ft, pipe_size.imperial_val as pipe_diameter_dbl, pipe_size.imperial_desc as pipe_diameter_str, pipe_pn.part_number as pipe_part_no, pipe.name as pipe_name, pipe_cat.name as pipe_cat, pipe_sub.name as pipe_sub_cat, 'W' as pipe_type, tl.line_name, tp.piece_name, tp.color_name, tl.qty, CASE WHEN tp.length <= 0 THEN (select max(run_length) from WeldOutLets where weld_piece_gid = tp.gid) ELSE tp.length END as piece_length, tp.piece_id, tl.line_name ||'.'||tp.piece_id as section_id, tp.end_prep, tp.gid as weld_pieces_gid, tl.gid as weld_lines_gid, tp.diameter_id, (select count(*) from WeldOutLets where make_on = 'N' and weld_piece_gid = tp.gid and component_gid not in('00f48461-81ab-4e18-86f3-DoNotFab','00f48461-81ab-4e18-86f3-84c8e30b41c7','759af78c-2c05-43c0-b815-3cc9a9b170e6')) as outlet_count, (select input_center from project) as input_center from WeldLines tl inner join WeldPieces tp on tp.line_gid = tl.gid and tp.deleted_at is null left join sizes2 pipe_size on tp.diameter_id = pipe_size.id inner join components pipe on pipe.gid = tp.pipe_type_gid inner join components_pipe pipe_parts on pipe_parts.component_gid = pipe.gid and pipe_parts.size_id = tp.diameter_id left join part_numbers pipe_pn on pipe_pn.component_part_gid = pipe_parts.gid and pipe_pn.location_gid = (select location_gid from project) inner join subcategory pipe_sub on pipe_sub.gid = pipe.subcategory_gid left join category pipe_cat on pipe_cat.gid = pipe_sub.category_gid where tl.deleted_at is null and piece_length > 0 and tp.gid not in(select weld_piece_gid from WeldOutLets where component_gid = '00f48461-81ab-4e18-86f3-DoNotFab') ";
            // The sort picks the order first-fit placement sees. Standard and ByColor sort longer
            // pieces first inside each schedule and diameter, ById and ByColorById keep section
            // order, and the colour variants group by colour first. Any other value appends no
            // ORDER BY.
            if (optimization_type == projOptimizer.eOptimizationType.Standard)
            {
                weldedSql += "ORDER BY pipe_schedule, pipe_diameter_dbl DESC, piece_length DESC, section_id;";
            }
            else if (optimization_type == projOptimizer.eOptimizationType.ById)
            {
                weldedSql += "ORDER BY pipe_schedule, pipe_diameter_dbl DESC, section_id;";
            }
            else if (optimization_type == projOptimizer.eOptimizationType.ByColor)
            {
                weldedSql += "ORDER BY color_name, pipe_schedule, pipe_diameter_dbl DESC, piece_length DESC, section_id;";
            }
            else if (optimization_type == projOptimizer.eOptimizationType.ByColorById)
            {
                weldedSql += "ORDER BY color_name, pipe_schedule, pipe_diameter_dbl DESC, section_id;";
            }
            SQLiteDataReader reader = null;
            try
            {
                // The reader is created outside a using block, so each exit path below closes it
                // explicitly.
                reader = vListReports.reports.common.SqlUtils.reader(weldedSql);

                if (reader == null)
                {
                    return 0;
                }

                // The list is replaced only after a reader is obtained; a null reader returns 0
                // and leaves the previous list in place.
                wRawPipes = new List<WRawPipe>();

                // Column ordinals are looked up once so the per-row reads below avoid name
                // lookups; a missing column throws here and is caught by the outer handler.
                int ord0 = reader.GetOrdinal("qty");
                int ord1 = reader.GetOrdinal("piece_length");
                int ord2 = reader.GetOrdinal("diameter_id");
                int ord3 = reader.GetOrdinal("pipe_diameter_dbl");
                int ord3a = reader.GetOrdinal("pipe_diameter_str");
                int ord4 = reader.GetOrdinal("end_prep");
                int ord5 = reader.GetOrdinal("pipe_schedule");
                int ord6 = reader.GetOrdinal("pipe_type_gid");
                int ord7 = reader.GetOrdinal("weld_pieces_gid");
                int ord8 = reader.GetOrdinal("weld_lines_gid");
                int ord9 = reader.GetOrdinal("color_name");
                int ord10 = reader.GetOrdinal("section_id");
                int ord12 = reader.GetOrdinal("line_name");
                int ord13 = reader.GetOrdinal("piece_name");
                int ord13a = reader.GetOrdinal("piece_id");
                int ord13b = reader.GetOrdinal("pipe_type");
                int ord15 = reader.GetOrdinal("outlet_count");
                int ord16 = reader.GetOrdinal("input_center");
                int ord17 = reader.GetOrdinal("pipe_cat");
                int ord18 = reader.GetOrdinal("pipe_sub_cat");



                while (reader.Read() == true)
                {
                    // A null qty gives 0, so that row adds no pieces at all.
                    int cnt = reader.IsDBNull(ord0) ? 0 : Convert.ToInt32(reader.GetValue(ord0));

                    // A null piece length keeps 0 and the text "0' 0".
                    double lengthDbl = 0.00;
                    string lengthStr = "0' 0";
                    if (!reader.IsDBNull(ord1))
                    {
                        lengthDbl = Convert.ToDouble(reader.GetValue(ord1));
                        lengthStr = vListReports.reports.common.convert.DoubleToFeetString(lengthDbl);
                    }

                    int _diameter_id = reader.IsDBNull(ord2) ? 0 : Convert.ToInt32(reader.GetValue(ord2));
                    double diameterDbl = reader.IsDBNull(ord3) ? 0.0 : reader.GetDouble(ord3);
                    string diameterStr = reader.IsDBNull(ord3a) ? string.Empty : reader.GetString(ord3a);
                    string EPStr = reader.IsDBNull(ord4) ? string.Empty : reader.GetString(ord4);
                    string pieceScheduleStr = reader.IsDBNull(ord5) ? string.Empty : reader.GetString(ord5);
                    string pipeType = reader.IsDBNull(ord6) ? string.Empty : reader.GetString(ord6);

                    System.Guid _weld_pieces_gid = Guid.Empty;
                    if (!reader.IsDBNull(ord7))
                    {
                        // Gid columns are parsed from text; anything that is not a valid Guid
                        // becomes Guid.Empty.
                        _weld_pieces_gid = System.Guid.TryParse(reader.GetValue(ord7)?.ToString(), out Guid outguid) ? outguid : Guid.Empty;
                    }

                    System.Guid _weld_lines_gid = Guid.Empty;
                    if (!reader.IsDBNull(ord8))
                    {
                        _weld_lines_gid = System.Guid.TryParse(reader.GetValue(ord8)?.ToString(), out Guid outguid) ? outguid : Guid.Empty;

                    }

                    string _color_name = reader.IsDBNull(ord9) ? string.Empty : reader.GetString(ord9);
                    string _section_id = reader.IsDBNull(ord10) ? string.Empty : reader.GetString(ord10);
                    string _line_name = reader.IsDBNull(ord12) ? string.Empty : reader.GetString(ord12);
                    string _piece_name = reader.IsDBNull(ord13) ? string.Empty : reader.GetString(ord13);
                    string _piece_type = reader.IsDBNull(ord13b) ? string.Empty : reader.GetString(ord13b);

                    string _pipe_cat = reader.IsDBNull(ord17) ? string.Empty : reader.GetString(ord17);
                    string _pipe_sub_cat = reader.IsDBNull(ord18) ? string.Empty : reader.GetString(ord18);
                    // _piece_type and _pipe_type both come from the literal 'W' pipe_type column.
                    string _pipe_type = reader.IsDBNull(ord13b) ? string.Empty : reader.GetString(ord13b);

                    int _piece_id = reader.IsDBNull(ord13a) ? 0 : Convert.ToInt32(reader.GetValue(ord13a));
                    int _outlet_count = reader.IsDBNull(ord15) ? 0 : Convert.ToInt32(reader.GetValue(ord15));
                    int _input_center = reader.IsDBNull(ord16) ? 0 : Convert.ToInt32(reader.GetValue(ord16));

                    // Each unit of quantity becomes its own piece, numbered 0 to qty-1 in ref_num,
                    // and each runs its own outlet and part-number queries.
                    for (int x = 0; x < cnt; x++)
                    {
                        try
                        {
                            WRawPipe p = new WRawPipe
                            {
                                diameter_id = _diameter_id,
                                pipe_diameter_dbl = diameterDbl,
                                pipe_diameter_str = diameterStr,
                                pipe_ep = EPStr,
                                pipe_length_dbl = lengthDbl,
                                pipe_length_str = lengthStr,
                                pipe_schedule = pieceScheduleStr,
                                pipe_type_gid = pipeType,
                                weld_pieces_gid = _weld_pieces_gid,
                                weld_lines_gid = _weld_lines_gid,
                                end_prep = EPStr,
                                color_code = _color_name,
                                ref_num = x.ToString(),
                                section_id = _section_id,
                                line_name = _line_name,
                                piece_name = _piece_name,
                                piece_id = _piece_id,
                                piece_type = _piece_type,
                                outletCount = _outlet_count,
                                pipe_cat = _pipe_cat,
                                pipe_sub_cat = _pipe_sub_cat,
                                pipe_type = _pipe_type,
                                input_center = _input_center,
                            };

                            // Outlets are loaded before the part-number lookups because
                            // loadOutletsPartNumbers walks p.Outlets. The return codes of both
                            // lookups are ignored.
                            p.Outlets = getOutlets(p);
                            p.loadPartNumber();
                            p.loadOutletsPartNumbers();
                            wRawPipes.Add(p);

                            // The piece is already in wRawPipes when this check fails, so the list
                            // holds it even though the method returns -1.
                            if (string.IsNullOrWhiteSpace(p.pipe_schedule))
                            {
                                reader.Close();
                                return -1;
                            }
                            else
                            {
                                _rf++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure while building one piece aborts the whole load with -1,
                            // leaving the pieces added so far in wRawPipes.
                            projOptimizer.opt_log("Load Welded Pipes(1) error - " + ex.ToString(), "ERR");
                            reader.Close();
                            return -1;
                        }
                    }
                }

                reader.Close();
                return _rf;
            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Loading Welded Pipes(2) - " + ex.ToString(), "ERR");
                reader?.Close();
                return -1;
            }
        }

        /// <summary>
        /// Builds weldedStockPipes with one template per distinct row of pipe type, schedule,
        /// diameter and stock length. Returns the count added, 0 when the reader is null, and -1
        /// when the query itself fails.
        /// </summary>
        public static int loadWeldedStockPipes()
        {
            int _rtn_val = 0;
            // Stock templates come only from pipe types and diameters used by live weld pieces
            // with a positive stored length, so every entry matches at least one piece.
            string weldStockSql = "select distinct pipe.gid as pipe_type_gid, pipe_cat.type || '-' || pipe_sub.name as pipe_schedule, pipe.pipe_length as stock_length, pipe.pipe_length / 12 as stock_length_ft, pipe_size.imperial_val as pipe_diameter_dbl, pipe_size.imperial_desc as pipe_diameter_str, pipe_pn.part_number as pipe_part_no, pipe.name as pipe_name, pipe_cat.name as pipe_cat, pipe.pipe_end_prep as mill_run_identifier, pipe_sub.name as pipe_sub_cat, 'W' as pipe_type, (pipe_cat.type || '-' || pipe.name) as pipe_db_desc, wp.diameter_id from WeldLines wl inner join WeldPieces wp on wp.line_gid = wl.gid and wp.deleted_at is null left join sizes2 pipe_size on wp.diameter_id = pipe_size.id inner join components pipe on pipe.gid = wp.pipe_type_gid inner join components_pipe pipe_parts on pipe_parts.component_gid = pipe.gid and pipe_parts.size_id = wp.diameter_id left join part_numbers pipe_pn on pipe_pn.component_part_gid = pipe_parts.gid and pipe_pn.location_gid = (select location_gid from project) inner join subcategory pipe_sub on pipe_sub.gid = pipe.subcategory_gid left join category pipe_cat on pipe_cat.gid = pipe_sub.category_gid where wl.deleted_at is null  and wp.deleted_at is NULL and wp.length > 0 and wp.gid not in(select weld_piece_gid from WeldOutLets where component_gid = '00f48461-81ab-4e18-86f3-DoNotFab') ORDER BY pipe_schedule, pipe_diameter_dbl DESC, stock_length DESC, wl.line_name, wp.piece_id;";

            try
            {
                SQLiteDataReader reader = vListReports.reports.common.SqlUtils.reader(weldStockSql);

                if (reader == null)
                {
                    return 0;
                }

                // Replaced only after a reader is obtained, as in loadWeldedPipes.
                weldedStockPipes = new List<WeldedFabStockPipe>();


                while (reader.Read() == true)
                {
                    try
                    {
                        // The (double) casts throw for null or non-real columns; such a row is
                        // skipped by the catch below.
                        WeldedFabStockPipe p = new WeldedFabStockPipe
                        {
                            pipe_part_no = reader["pipe_part_no"].ToString(),
                            pipe_diameter_dbl = (double)reader["pipe_diameter_dbl"],
                            pipe_diameter_str = reader["pipe_diameter_str"].ToString(),
                            pipe_length_dbl = (double)reader["stock_length"],
                            stock_pipe_length_dbl = (double)reader["stock_length"],
                            pipe_length_str = reader["stock_length_ft"].ToString(),
                            pipe_schedule = reader["pipe_schedule"].ToString(),
                            pipe_type_gid = reader["pipe_type_gid"].ToString(),
                            stock_pipe_length = reader["stock_length_ft"].ToString(),
                            pipe_tab = "W",
                            pipe_cat = reader["pipe_cat"].ToString(),
                            pipe_sub_cat = reader["pipe_sub_cat"].ToString(),
                            pipe_name = reader["pipe_name"].ToString(),
                            pipe_type = reader["pipe_type"].ToString(),
                            pipe_db_desc = reader["pipe_db_desc"].ToString(),
                            is_pre_grooved = reader["mill_run_identifier"].ToString().Trim().ToUpper() == "GG" ? true : false,
                            stock_pipe_diameter_id = vListReports.reports.common.SqlUtils.ReadInt32(reader, "diameter_id", 0)
                        };

                        // The counter counts only rows that converted without error.
                        weldedStockPipes.Add(p);
                        _rtn_val++;


                    }
                    catch
                    {
                        // A row that fails conversion is dropped silently, so a piece of that pipe
                        // type and diameter may find no template during optimization and stay
                        // unplaced.
                        continue;
                    }
                }

                reader.Close();
                return _rtn_val;
            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("LoadWeldedStockPipes1 - " + ex.ToString(), "ERR");
                return -1;
            }
        }
        /// <summary>
        /// Replaces all three lists with empty ones and returns 0; run it before a new load so the
        /// optimizer starts from an empty fabrication list.
        /// </summary>
        public static int resetAllWelded()
        {
            try
            {
                wRawPipes = new List<WRawPipe>();
                weldedFabricationList = new List<WeldedFabOptimizedStockPipe>();
                weldedStockPipes = new List<WeldedFabStockPipe>();
            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("resetAllWelded Error - " + ex.ToString(), "ERR");
                return -1;
            }

            return 0;
        }
        /// <summary>
        /// Clears the placements so optimizeWeldFabPipes can run again on the same pieces, for
        /// example with a different colour setting; wRawPipes must not be null.
        /// </summary>
        public static int resetWeldedFabricationList()
        {
            weldedFabricationList = new List<WeldedFabOptimizedStockPipe>();
            foreach (WRawPipe p in wRawPipes)
            {
                p.isFabricated = false;
            }
            return 0;
        }

        /// <summary>
        /// First-fit packing: each unplaced piece goes onto the first open stock length of the same
        /// diameter and pipe type (and colour, when byColor) with enough room, otherwise a new
        /// stock length is opened. Example with 252-inch stock and pieces 150, 120, 90: 150 opens A
        /// (102 left), 120 opens B (132 left), 90 goes to A (12 left). Returns 0, or -1 on an
        /// error.
        /// </summary>
        public static int optimizeWeldFabPipes(bool byColor)
        {

            /* Welded Optimization Logic */


            try
            {

                foreach (WRawPipe p in wRawPipes)
                {
                    if (p.isFabricated == false)
                    {
                        bool _process_next_welded = false;
                        // Open stock lengths are checked in the order they were opened, so earlier
                        // ones fill up first.
                        foreach (WeldedFabOptimizedStockPipe i in weldedFabricationList)
                        {
                            // Diameters are compared as doubles with exact equality, so the piece
                            // and the template must carry the same stored value.
                            if (i.stock_diameter_dbl == p.pipe_diameter_dbl
                                && i.stock_pipe_type == p.pipe_type_gid)
                            {
                                // With byColor false every stock length of the right type is a
                                // candidate; with it true only those opened by a piece of the same
                                // colour are.
                                if (byColor == false || i.colorCode == p.color_code)   //------  color split
                                {
                                    // A piece that exactly fills the remaining length fits,
                                    // leaving 0 available.
                                    if (i.available_length >= p.pipe_length_dbl)
                                    {
                                        i.fabPipePieces.Add(p);
                                        p.isFabricated = true;
                                        _process_next_welded = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (_process_next_welded == false)
                        {
                            WeldedFabStockPipe swp = null;

                            // Only the first matching template is used, so duplicate templates
                            // differing only in stock length never supply a second length.
                            foreach (WeldedFabStockPipe w in weldedStockPipes)
                            {
                                if (w.pipe_diameter_dbl == p.pipe_diameter_dbl
                                    && w.pipe_type_gid == p.pipe_type_gid)
                                {
                                    swp = w;
                                    // Writes the piece's part number onto the shared template, so
                                    // the stock length opened here and any later one from this
                                    // template carry the most recent piece's number.
                                    swp.pipe_part_no = p.pipe_part_no;
                                    break;
                                }
                            }

                            // When no template matches, the piece stays unplaced and is missing
                            // from every written table.
                            if (swp != null)
                            {
                                WeldedFabOptimizedStockPipe nowPipe = new WeldedFabOptimizedStockPipe();
                                if (nowPipe.init() == 0)
                                {
                                    nowPipe.part_no = swp.pipe_part_no;
                                    nowPipe.pipe_tab = swp.pipe_tab;
                                    nowPipe.stock_diameter_dbl = (double)swp.pipe_diameter_dbl;
                                    nowPipe.stock_diameter_str = swp.pipe_diameter_str;
                                    nowPipe.stock_length = (double)swp.pipe_length_dbl;

                                    nowPipe.stock_pipe_type = swp.pipe_type_gid;
                                    nowPipe.stock_pipe_sched = swp.pipe_schedule;
                                    nowPipe.stockPipe = swp;
                                    // The new stock length takes its colour from the piece that
                                    // opens it; later colour matching compares against this value.
                                    nowPipe.colorCode = p.color_code;

                                    nowPipe.pipe_cat = swp.pipe_cat;
                                    nowPipe.pipe_sub_cat = swp.pipe_sub_cat;
                                    nowPipe.pipe_db_desc = swp.pipe_db_desc;
                                    nowPipe.stock_diameter_id = swp.stock_pipe_diameter_id;
                                    nowPipe.pipe_type = swp.pipe_type;
                                    nowPipe.stock_pipe_type_gid = swp.pipe_type_gid;
                                    nowPipe.is_pre_grooved = swp.is_pre_grooved;

                                    // A new stock length always accepts its first piece, even one
                                    // longer than the stock, which drives available_length below
                                    // zero.
                                    nowPipe.fabPipePieces.Add(p);
                                    p.isFabricated = true;
                                    weldedFabricationList.Add(nowPipe);
                                }
                            }
                        }
                    }

                }

                // Returns 0 even when some pieces stayed unplaced.
                return 0;
            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Welded Optimization Error - " + ex.ToString(), "ERR");
                return -1;
            }
        }


        /// <summary>
        /// A variant of the packing loop that returns 1 as soon as it places one piece, so each
        /// call places at most one piece. When the fabrication list is empty it opens a stock
        /// length from the first matching template; otherwise it tries open stock lengths and then
        /// opens a new one.
        /// </summary>
        public static int optimizeWeldFabPipes_bak(bool byColor)
        {

            /* Welded Optimization Logic */


            try
            {

                foreach (WRawPipe p in wRawPipes)
                {
                    if (p.isFabricated == false)
                    {
                        bool _process_next_welded = false;
                        // With an empty list, this branch opens the first stock length and returns
                        // without trying the fallback below.
                        if (weldedFabricationList.Count > 0)
                        {
                            foreach (WeldedFabOptimizedStockPipe i in weldedFabricationList)
                            {
                                if (byColor == false)
                                {
                                    if (i.stock_diameter_dbl == p.pipe_diameter_dbl && i.stock_pipe_type == p.pipe_type_gid)
                                    {

                                        if (i.available_length >= p.pipe_length_dbl)
                                        {
                                            i.fabPipePieces.Add(p);
                                            p.isFabricated = true;
                                            _process_next_welded = true;
                                            // Returning here ends the whole call after one
                                            // placement.
                                            return 1;
                                        }
                                    }
                                }
                                else
                                {
                                    if (i.colorCode == p.color_code)   //------  color split
                                    {
                                        if (i.stock_diameter_dbl == p.pipe_diameter_dbl && i.stock_pipe_type == p.pipe_type_gid)
                                        {


                                            if (i.available_length >= p.pipe_length_dbl)
                                            {
                                                i.fabPipePieces.Add(p);
                                                p.isFabricated = true;
                                                _process_next_welded = true;
                                                return 1;
                                            }
                                        }
                                    }
                                }

                            }
                        }
                        else
                        {
                            foreach (WeldedFabStockPipe w in weldedStockPipes)
                            {
                                if (w.pipe_diameter_dbl == p.pipe_diameter_dbl && w.pipe_type_gid == p.pipe_type_gid)
                                {
                                    WeldedFabOptimizedStockPipe nowPipe = new WeldedFabOptimizedStockPipe();
                                    if (nowPipe.init() == 0)
                                    {
                                        nowPipe.part_no = w.pipe_part_no;
                                        nowPipe.pipe_tab = w.pipe_tab;
                                        nowPipe.stock_diameter_dbl = (double)w.pipe_diameter_dbl;
                                        nowPipe.stock_diameter_str = w.pipe_diameter_str;
                                        nowPipe.stock_length = (double)w.pipe_length_dbl;

                                        nowPipe.stock_pipe_type = w.pipe_type_gid;
                                        nowPipe.stockPipe = w;
                                        nowPipe.stock_pipe_sched = w.pipe_schedule;
                                        nowPipe.colorCode = p.color_code;

                                        nowPipe.pipe_cat = w.pipe_cat;
                                        nowPipe.pipe_sub_cat = w.pipe_sub_cat;
                                        nowPipe.pipe_db_desc = w.pipe_db_desc;
                                        nowPipe.stock_diameter_id = w.stock_pipe_diameter_id;
                                        nowPipe.pipe_type = w.pipe_type;
                                        nowPipe.stock_pipe_type_gid = w.pipe_type_gid;


                                        nowPipe.fabPipePieces.Add(p);
                                        p.isFabricated = true;
                                        weldedFabricationList.Add(nowPipe);
                                        _process_next_welded = true;
                                        return 1;
                                    }
                                }
                            }
                        }


                        // Reached only when open stock lengths exist but none had room or matched
                        // colour and type.
                        if (_process_next_welded == false)
                        {
                            foreach (WeldedFabStockPipe w in weldedStockPipes)
                            {

                                if (w.pipe_diameter_dbl == p.pipe_diameter_dbl && w.pipe_type_gid == p.pipe_type_gid)
                                {
                                    WeldedFabOptimizedStockPipe nowPipe = new WeldedFabOptimizedStockPipe();
                                    if (nowPipe.init() == 0)
                                    {
                                        nowPipe.part_no = w.pipe_part_no;
                                        nowPipe.pipe_tab = w.pipe_tab;
                                        nowPipe.stock_diameter_dbl = (double)w.pipe_diameter_dbl;
                                        nowPipe.stock_diameter_str = w.pipe_diameter_str;
                                        nowPipe.stock_length = (double)w.pipe_length_dbl;

                                        nowPipe.stock_pipe_type = w.pipe_type_gid;
                                        nowPipe.stock_pipe_sched = w.pipe_schedule;
                                        nowPipe.stockPipe = w;
                                        nowPipe.colorCode = p.color_code;

                                        nowPipe.pipe_cat = w.pipe_cat;
                                        nowPipe.pipe_sub_cat = w.pipe_sub_cat;
                                        nowPipe.pipe_db_desc = w.pipe_db_desc;
                                        nowPipe.stock_diameter_id = w.stock_pipe_diameter_id;
                                        nowPipe.pipe_type = w.pipe_type;
                                        nowPipe.stock_pipe_type_gid = w.pipe_type_gid;

                                        nowPipe.fabPipePieces.Add(p);
                                        p.isFabricated = true;
                                        weldedFabricationList.Add(nowPipe);
                                        return 1;
                                    }
                                }
                            }
                        }

                    }
                }


                return 0;
            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Welded Optimization Error - " + ex.ToString(), "ERR");
                return -1;
            }
        }


        /// <summary>
        /// Gives each stock length a new gid and copies it onto its pieces, and gives all outlets
        /// of each piece one shared new gid. Must run after optimization and before the stock and
        /// piece writers, which insert these gids.
        /// </summary>
        public static int assignGuids()
        {
            try
            {
                foreach (WeldedFabOptimizedStockPipe s in weldedFabricationList)
                {
                    // Guid.NewGuid does not return Guid.Empty in practice, so the branch below is
                    // entered for every stock length.
                    Guid _gid = Guid.NewGuid();
                    s.gid = _gid;

                    if (_gid != Guid.Empty)
                    {
                        foreach (WRawPipe pc in s.fabPipePieces)
                        {
                            pc.stock_pipe_gid = s.gid;
                            // One gid per piece, shared by all of that piece's outlets.
                            System.Guid _opt_pipe_piece_gid = Guid.NewGuid();


                            foreach (PipeOutlet outlet in pc.Outlets)
                            {
                                outlet.opt_pipe_piece_gid = _opt_pipe_piece_gid;
                            }
                        }
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Assign Welded Guids error - " + ex.ToString(), "ERR");
                return -1;
            }

        }

        /* WELDED Data Master Write Functions */

        public static async Task<int> writeStockPipesAsync()
        {
            // Inserts one opt_stock_pipes row per stock length inside a single transaction,
            // reusing one prepared command with rebound parameter values. Returns 0 on success or
            // on an empty list, and -1 on any error, in which case the transaction is disposed
            // without commit and no rows are kept.
            int cnt = 0;

            string sql = "insert into opt_stock_pipes(gid, diameter_dbl, diameter_str, pipe_stock_len, pipe_desc, part_no, color_code, cuts, created_at, pipe_schedule, scrap, pipe_stock_len_str, scrap_str, pipe_cat, pipe_sub_cat, pipe_type, pipe_type_gid, pipe_db_desc, used_len, used_len_str, diameter_id, is_pre_grooved) values(:gid, :diameter_dbl, :diameter_str, :pipe_stock_len, :pipe_desc, :part_no, :color_code, :cuts, :created_at, :pipe_schedule, :scrap, :pipe_stock_len_str, :scrap_str, :pipe_cat, :pipe_sub_cat, :pipe_type, :pipe_type_gid, :pipe_db_desc, :used_len, :used_len_str, :diameter_id, :is_pre_grooved)";


            try
            {
                // Null and empty are treated the same: nothing is written and the count is reset
                // to 0.
                if (weldedFabricationList == null || weldedFabricationList.Count == 0)
                {
                    stock_pipe_count = 0;
                    return 0;
                }

                SQLiteConnection conn = vListReports.reports.common.table.vListComponentSqlConnections[0];



                // One transaction for all rows makes the batch all-or-nothing and avoids a
                // separate commit per insert.
                using (SQLiteTransaction insertTransaction = conn.BeginTransaction())
                {
                    using (SQLiteCommand insertCommand = conn.CreateCommand())
                    {
                        insertCommand.Transaction = insertTransaction;
                        insertCommand.CommandText = sql;

                        insertCommand.Parameters.Add(new SQLiteParameter(":gid", DbType.String));
                        insertCommand.Parameters.Add(new SQLiteParameter(":diameter_dbl", DbType.Double));
                        insertCommand.Parameters.Add(new SQLiteParameter(":diameter_str", DbType.String));
                        insertCommand.Parameters.Add(new SQLiteParameter(":pipe_stock_len", DbType.Double));
                        insertCommand.Parameters.Add(new SQLiteParameter(":pipe_desc", DbType.String));
                        insertCommand.Parameters.Add(new SQLiteParameter(":part_no", DbType.String));
                        insertCommand.Parameters.Add(new SQLiteParameter(":color_code", DbType.String));
                        insertCommand.Parameters.Add(new SQLiteParameter(":cuts", DbType.Int32));
                        insertCommand.Parameters.Add(new SQLiteParameter(":created_at", DbType.String));
                        insertCommand.Parameters.Add(new SQLiteParameter(":pipe_schedule", DbType.String));
                        insertCommand.Parameters.Add(new SQLiteParameter(":scrap", DbType.Double));
                        insertCommand.Parameters.Add(new SQLiteParameter(":pipe_stock_len_str", DbType.String));
                        insertCommand.Parameters.Add(new SQLiteParameter(":scrap_str", DbType.String));
                        insertCommand.Parameters.Add(new SQLiteParameter(":pipe_cat", DbType.String));
                        insertCommand.Parameters.Add(new SQLiteParameter(":pipe_sub_cat", DbType.String));
                        insertCommand.Parameters.Add(new SQLiteParameter(":pipe_type", DbType.String));
                        insertCommand.Parameters.Add(new SQLiteParameter(":pipe_type_gid", DbType.String));
                        insertCommand.Parameters.Add(new SQLiteParameter(":pipe_db_desc", DbType.String));
                        insertCommand.Parameters.Add(new SQLiteParameter(":used_len", DbType.Double));
                        insertCommand.Parameters.Add(new SQLiteParameter(":used_len_str", DbType.String));
                        insertCommand.Parameters.Add(new SQLiteParameter(":diameter_id", DbType.Int32));
                        insertCommand.Parameters.Add(new SQLiteParameter(":is_pre_grooved", DbType.Boolean));


                        try
                        {
                            // A Prepare failure is ignored; the command still runs unprepared.
                            insertCommand.Prepare();
                        }
                        catch { }

                        // All rows of one batch share this timestamp text, formatted with the
                        // current culture.
                        string _created_at = DateTime.Now.ToString();
                        foreach (WeldedFabOptimizedStockPipe p in weldedFabricationList)
                        {
                            // These texts stay "0'0" if the feet conversion throws.
                            string stock_pipe_length_str = "0'0";
                            string scrap_str = "0'0";
                            string used_len_str = "0'0";
                            try
                            {
                                stock_pipe_length_str = vListReports.reports.common.convert.DoubleToFeetString((double)p.stock_length);
                                scrap_str = vListReports.reports.common.convert.DoubleToFeetString((double)p.available_length);
                                used_len_str = vListReports.reports.common.convert.DoubleToFeetString((double)p.used_length);
                            }
                            catch { }


                            insertCommand.Parameters[":gid"].Value = p.gid.ToString();
                            insertCommand.Parameters[":diameter_dbl"].Value = p.stock_diameter_dbl;
                            insertCommand.Parameters[":diameter_str"].Value = p.stock_diameter_str ?? string.Empty;
                            insertCommand.Parameters[":pipe_stock_len"].Value = p.stock_length;
                            insertCommand.Parameters[":pipe_desc"].Value = p.stock_pipe_sched ?? string.Empty;
                            insertCommand.Parameters[":part_no"].Value = p.part_no ?? string.Empty;
                            insertCommand.Parameters[":color_code"].Value = p.colorCode ?? string.Empty;
                            insertCommand.Parameters[":cuts"].Value = p.cuts;
                            insertCommand.Parameters[":created_at"].Value = _created_at;
                            insertCommand.Parameters[":pipe_schedule"].Value = p.stock_pipe_sched ?? string.Empty;
                            // The scrap column receives available_length, which can be negative
                            // for an overfilled stock length, not the zero-clamped scrap property.
                            insertCommand.Parameters[":scrap"].Value = p.available_length;
                            insertCommand.Parameters[":pipe_stock_len_str"].Value = stock_pipe_length_str;
                            insertCommand.Parameters[":scrap_str"].Value = scrap_str;
                            insertCommand.Parameters[":pipe_cat"].Value = p.pipe_cat ?? string.Empty;
                            insertCommand.Parameters[":pipe_sub_cat"].Value = p.pipe_sub_cat ?? string.Empty;
                            insertCommand.Parameters[":pipe_type"].Value = p.pipe_type ?? string.Empty;
                            insertCommand.Parameters[":pipe_type_gid"].Value = p.stock_pipe_type_gid ?? string.Empty;
                            insertCommand.Parameters[":pipe_db_desc"].Value = p.pipe_db_desc ?? string.Empty;
                            insertCommand.Parameters[":used_len"].Value = p.used_length;
                            insertCommand.Parameters[":used_len_str"].Value = used_len_str;
                            insertCommand.Parameters[":diameter_id"].Value = p.stock_diameter_id;
                            insertCommand.Parameters[":is_pre_grooved"].Value = p.is_pre_grooved;


                            // ConfigureAwait(false) lets the loop continue without returning to
                            // the caller's synchronization context.
                            await insertCommand.ExecuteNonQueryAsync().ConfigureAwait(false);

                            cnt++;
                        }
                        // Commit runs only after every row inserted; an exception before it skips
                        // the commit.
                        insertTransaction.Commit();
                    }



                }


                // The count is set only after a successful commit.
                stock_pipe_count = cnt;
                return 0;
            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Write Welded Stock Pipes error - " + ex.ToString(), "ERR");
                return -1;
            }
        }

        /// <summary>
        /// Inserts one opt_pipe_pieces row per placed piece in a single transaction, giving each
        /// piece a new gid and a robot pipe code. Returns 0 on success, including an empty list,
        /// and -1 on an error; the fabrication list must not be null.
        /// </summary>
        public static async Task<int> writePipesPiecesAsync()
        {
            int cnt = 0;
            string sql = "insert into opt_pipe_pieces(gid,opt_stock_pipe_gid,piece_length, piece_length_str, section_id, end_prep, fabricated, color_code, weldlines_gid,weldPieces_gid, created_at, line_name, piece_id, piece_name, piece_type, outlet_count, robot_pipe_code, input_center) values(:gid, :opt_stock_pipe_gid, :piece_length, :piece_length_str, :section_id, :end_prep, :fabricated, :color_code, :weldlines_gid,:weldPieces_gid, :created_at, :line_name, :piece_id, :piece_name, :piece_type, :outlet_count, :robot_pipe_code, :input_center);";

            try
            {
                if (weldedFabricationList.Count > 0)
                {
                    using (SQLiteCommand insertCommand = new SQLiteCommand(vListReports.reports.common.table.vListComponentSqlConnections[0]))
                    {
                        using (SQLiteTransaction insertTransaction = vListReports.reports.common.table.vListComponentSqlConnections[0].BeginTransaction())
                        {

                            foreach (WeldedFabOptimizedStockPipe p in weldedFabricationList)
                            {
                                foreach (WRawPipe pc in p.fabPipePieces)
                                {
                                    var _cur_piece_length_str = "0' 0";
                                    // A fresh gid per row; it replaces any earlier value on the
                                    // piece, so writeOutletsAsync must run after this method to
                                    // pick up these gids.
                                    System.Guid _opt_pipe_piece_gid = Guid.NewGuid();
                                    pc.opt_pipe_piece_gid = _opt_pipe_piece_gid;
                                    try
                                    {
                                        _cur_piece_length_str = vListReports.reports.common.convert.DoubleToFeetString((double)pc.pipe_length_dbl);
                                    }
                                    catch { }

                                    // If barcode generation throws, the error is logged and this
                                    // default is written so the row is still inserted.
                                    string _robot_pipe_code = "0000000000";
                                    try
                                    {
                                      
                                        Barcode_Generator bar_code = new Barcode_Generator();
                                        bar_code.input_center = pc.input_center;
                                        Barcode_Generator.robot_pipe bar = new Barcode_Generator.robot_pipe();
                                        bar.set_pipe_diameter((double)pc.pipe_diameter_dbl);
                                        bar.set_pipe_type(pc.pipe_schedule);
                                        bar.set_pipe_length((double)pc.pipe_length_dbl);
                                        bar.set_number_of_outlets(pc.outletCount);

                                        // The robot pipe code is built from the piece's new gid,
                                        // so it must be generated after that gid is set above.
                                        bar.assign_pipe_qr_code(pc.opt_pipe_piece_gid);

                                        _robot_pipe_code = bar.robot_pipe_code;
                                    }
                                    catch(Exception ex)
                                    {
                                        projOptimizer.opt_log("Error generating robot pipe code: " + ex.ToString(), "ERR");
                                    }

                                    using (SQLiteCommand insertCommand1 = new SQLiteCommand(insertTransaction.Connection))
                                    {
                                        insertCommand1.Transaction = insertTransaction;
                                        insertCommand1.CommandText = sql;

                                        insertCommand1.Parameters.Add(":gid", DbType.String).Value = _opt_pipe_piece_gid.ToString();
                                        // Comes from assignGuids; without that call every piece
                                        // points at Guid.Empty.
                                        insertCommand1.Parameters.Add(":opt_stock_pipe_gid", DbType.String).Value = pc.stock_pipe_gid;
                                        insertCommand1.Parameters.Add(":piece_length", DbType.Double).Value = pc.pipe_length_dbl;
                                        insertCommand1.Parameters.Add(":piece_length_str", DbType.String).Value = _cur_piece_length_str;
                                        insertCommand1.Parameters.Add(":section_id", DbType.String).Value = pc.section_id;
                                        insertCommand1.Parameters.Add(":end_prep", DbType.String).Value = pc.end_prep;
                                        // Every piece starts as not fabricated.
                                        insertCommand1.Parameters.Add(":fabricated", DbType.Int32).Value = 0;
                                        insertCommand1.Parameters.Add(":color_code", DbType.String).Value = pc.color_code;
                                        insertCommand1.Parameters.Add(":weldlines_gid", DbType.String).Value = pc.weld_lines_gid.ToString();
                                        insertCommand1.Parameters.Add(":weldPieces_gid", DbType.String).Value = pc.weld_pieces_gid.ToString();
                                        insertCommand1.Parameters.Add(":created_at", DbType.String).Value = DateTime.Now.ToString();
                                        insertCommand1.Parameters.Add(":line_name", DbType.String).Value = pc.line_name;
                                        insertCommand1.Parameters.Add(":piece_id", DbType.String).Value = pc.piece_id;
                                        insertCommand1.Parameters.Add(":piece_name", DbType.String).Value = pc.piece_name;
                                        insertCommand1.Parameters.Add(":piece_type", DbType.String).Value = pc.piece_type;
                                        insertCommand1.Parameters.Add(":outlet_count", DbType.String).Value = pc.outletCount;
                                        insertCommand1.Parameters.Add(":robot_pipe_code", DbType.String).Value = _robot_pipe_code;
                                        insertCommand1.Parameters.Add(":input_center", DbType.Int32).Value = pc.input_center;



                                        // Each row uses its own command bound to the transaction,
                                        // so parameters are not carried from one row to the next.
                                        await insertCommand1.ExecuteNonQueryAsync();
                                    }
                                    cnt++;


                                }
                            }
                            insertTransaction.Commit();
                        }

                    }
                }

                // Also set to 0 when the list is empty; on an error it keeps its previous value.
                pipe_piece_count = cnt;
                return 0;
            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Write Welded Pieces error - " + ex.ToString(), "ERR");
                return -1;
            }
        }



        /// <summary>
        /// Inserts one opt_pipe_outlets row per outlet of every placed piece in a single
        /// transaction, with robot and nap barcodes, and tallies outlet, weld, hole and
        /// size-on-size counts. Returns 0 on success and -1 on an error, in which case the counters
        /// keep their previous values.
        /// </summary>
        public static async Task<int> writeOutletsAsync()
        {

            int cnt = 0;
            int auto_weld = 0;
            int manual_weld = 0;
            int sz_on_sz = 0;
            int hole = 0;

            string sql = "insert into opt_pipe_outlets(opt_pipe_piece_gid, fitting,fitting_sizes_str,weld_line_gid,weld_piece_gid,weld_outlet_gid,component_gid,component_part_gid,outlet_id,center_length,run_length,diameter_id,d1_val,d2_val,d3_val,d4_val,make_on,center_length_str, run_length_str, diameter_str,fitting_pos, fitting_pos_str, part_number, owner, rpt_fit_desc,d1,d2,d3,d4, robot_bar_code,nap_bar_code ) values(:opt_pipe_piece_gid,:fitting,:fitting_sizes_str,:weld_line_gid,:weld_piece_gid,:weld_outlet_gid,:component_gid,:component_part_gid,:outlet_id,:center_length,:run_length,:diameter_id,:d1_val,:d2_val,:d3_val,:d4_val,:make_on,:center_length_str, :run_length_str, :diameter_str, :fitting_pos, :fitting_pos_str, :part_number, :owner, :rpt_fit_desc,:d1,:d2,:d3,:d4, :robot_bar_code, :nap_bar_code); ";

            try
            {
                if (weldedFabricationList.Count > 0)
                {


                    using (SQLiteCommand insertCommand = new SQLiteCommand(vListReports.reports.common.table.vListComponentSqlConnections[0]))
                    {
                        using (SQLiteTransaction insertTransaction = vListReports.reports.common.table.vListComponentSqlConnections[0].BeginTransaction())
                        {
                            foreach (WeldedFabOptimizedStockPipe p in weldedFabricationList)
                            {
                                foreach (WRawPipe pc in p.fabPipePieces)
                                {
                                    // Outlets must not be null; a piece with no outlets adds no
                                    // rows.
                                    if (pc.Outlets.Count > 0)
                                    {
                                        foreach (PipeOutlet outlet in pc.Outlets)
                                        {
                                            // Zero defaults are written for fittings named "no
                                            // fitting" and whenever a generator throws.
                                            string gmsp_robot_bar_code = "000000000";
                                            string gmsp_nap_bar_code = "00000000";

                                            // The match is case-insensitive, so any fitting name
                                            // containing "no fitting" skips both barcode
                                            // generators.
                                            if (!outlet.fitting.ToLower().Contains("no fitting"))
                                            {
                                                try
                                                {
                                                    Barcode_Generator.robot_outlet bar = new Barcode_Generator.robot_outlet();

                                                    // The robot code uses the outlet's d2_val size
                                                    // value, while the nap code below uses the d2 size
                                                    // id.
                                                    bar.set_location_feet(outlet.run_length);
                                                    bar.set_outlet_diameter(outlet.d2_val);
                                                    bar.set_outlet_type(outlet.fitting);
                                                    bar.set_outlet_position(outlet.fitting_pos_str);
                                                    gmsp_robot_bar_code = bar.robot_outlet_code;
                                                }
                                                catch(Exception ex) 
                                                { 
                                                    projOptimizer.opt_log("Error generating robot outlet code: " + ex.ToString(), "ERR");
                                                }

                                                try
                                                {
                                                    Barcode_Generator.nap_outlet com = new Barcode_Generator.nap_outlet();

                                                    com.set_location(outlet.run_length);
                                                    com.set_outlet_diameter_vlist(outlet.d2);
                                                    com.set_outlet_type_vlist(outlet.fitting);
                                                    com.set_outlet_position(outlet.fitting_pos_str);
                                                    gmsp_nap_bar_code = com.nap_outlet_code;
                                                }
                                                catch(Exception ex) 
                                                { 
                                                    projOptimizer.opt_log("Error generating robot outlet code: " + ex.ToString(), "ERR");
                                                }
                                            }



                                            using (SQLiteCommand insertCommand1 = new SQLiteCommand(insertTransaction.Connection))
                                            {
                                                insertCommand1.Transaction = insertTransaction;
                                                insertCommand1.CommandText = sql;

                                                // Links the outlet to the piece row through the gid
                                                // written by writePipesPiecesAsync, not the one
                                                // assignGuids stored on the outlet.
                                                insertCommand1.Parameters.Add(":opt_pipe_piece_gid", DbType.String).Value = pc.opt_pipe_piece_gid;
                                                insertCommand1.Parameters.Add(":fitting", DbType.String).Value = outlet.fitting;
                                                insertCommand1.Parameters.Add(":fitting_sizes_str", DbType.String).Value = outlet.fitting_sizes_str;
                                                insertCommand1.Parameters.Add(":weld_line_gid", DbType.String).Value = outlet.weld_line_gid;
                                                insertCommand1.Parameters.Add(":weld_piece_gid", DbType.String).Value = outlet.weld_piece_gid;
                                                insertCommand1.Parameters.Add(":weld_outlet_gid", DbType.String).Value = outlet.weld_outlet_gid;
                                                insertCommand1.Parameters.Add(":component_gid", DbType.String).Value = outlet.component_gid;
                                                insertCommand1.Parameters.Add(":component_part_gid", DbType.String).Value = outlet.component_part_gid;

                                                insertCommand1.Parameters.Add(":fitting_pos", DbType.String).Value = outlet.fitting_pos;
                                                insertCommand1.Parameters.Add(":fitting_pos_str", DbType.String).Value = outlet.fitting_pos_str;
                                                insertCommand1.Parameters.Add(":outlet_id", DbType.String).Value = outlet.outlet_id;
                                                insertCommand1.Parameters.Add(":center_length", DbType.String).Value = outlet.center_length;
                                                insertCommand1.Parameters.Add(":run_length", DbType.String).Value = outlet.run_length;
                                                insertCommand1.Parameters.Add(":diameter_id", DbType.String).Value = outlet.diameter_id;
                                                insertCommand1.Parameters.Add(":d1_val", DbType.Double).Value = outlet.d1_val;
                                                insertCommand1.Parameters.Add(":d2_val", DbType.Double).Value = outlet.d2_val;
                                                insertCommand1.Parameters.Add(":d3_val", DbType.Double).Value = outlet.d3_val;
                                                insertCommand1.Parameters.Add(":d4_val", DbType.Double).Value = outlet.d4_val;
                                                insertCommand1.Parameters.Add(":d1", DbType.Int32).Value = outlet.d1;
                                                insertCommand1.Parameters.Add(":d2", DbType.Int32).Value = outlet.d2;
                                                insertCommand1.Parameters.Add(":d3", DbType.Int32).Value = outlet.d3;
                                                insertCommand1.Parameters.Add(":d4", DbType.Int32).Value = outlet.d4;
                                                insertCommand1.Parameters.Add(":robot_bar_code", DbType.String).Value = gmsp_robot_bar_code;
                                                insertCommand1.Parameters.Add(":nap_bar_code", DbType.String).Value = gmsp_nap_bar_code;
                                                insertCommand1.Parameters.Add(":make_on", DbType.String).Value = outlet.make_on;
                                                insertCommand1.Parameters.Add(":center_length_str", DbType.String).Value = outlet.center_length_str;
                                                insertCommand1.Parameters.Add(":run_length_str", DbType.String).Value = outlet.run_length_str;
                                                insertCommand1.Parameters.Add(":diameter_str", DbType.String).Value = outlet.diameter_str;
                                                insertCommand1.Parameters.Add(":part_number", DbType.String).Value = outlet.part_number;
                                                insertCommand1.Parameters.Add(":owner", DbType.String).Value = outlet.owner;
                                                insertCommand1.Parameters.Add(":rpt_fit_desc", DbType.String).Value = outlet.rpt_fit_desc;



                                                await insertCommand1.ExecuteNonQueryAsync();
                                            }
                                            // Each inserted outlet is counted, including holes and
                                            // "no fitting" entries.
                                            cnt++;
                                            // Only the exact names "POL" and "GOL" reach this
                                            // branch. Example: stock 4 with d2_val 4 counts as
                                            // size-on-size and manual; stock 3 with d2_val 1
                                            // counts as automatic.
                                            if (outlet.fitting == "POL" || outlet.fitting == "GOL")
                                            {
                                                // Size-on-size is counted independently of the weld
                                                // type chosen below.
                                                if (outlet.d2_val == p.stock_diameter_dbl)
                                                {
                                                    sz_on_sz++;
                                                }

                                                // Above 4 is always manual; exactly 4 is manual only
                                                // when the outlet is at least as large as the stock;
                                                // anything else is automatic.
                                                if (p.stock_diameter_dbl > 4)
                                                {
                                                    manual_weld++;
                                                }
                                                else if (p.stock_diameter_dbl == 4 && outlet.d2_val >= p.stock_diameter_dbl)
                                                {
                                                    manual_weld++;
                                                }
                                                else
                                                {
                                                    auto_weld++;
                                                }
                                            }
                                            else if (outlet.fitting.ToLower().Contains("hole") || outlet.fitting.ToLower().Contains("drill"))
                                            {
                                                hole++;
                                            }
                                            else
                                            {
                                                // Other fittings count as manual welds only when
                                                // their position key is "W"; the rest add to no weld
                                                // counter.
                                                if (outlet.fitting_pos == "W")
                                                {
                                                    manual_weld++;
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                            insertTransaction.Commit();
                        }

                    }
                }
                // All counters are published together after the commit.
                outlet_count = cnt;
                auto_weld_count = auto_weld;
                manual_weld_count = manual_weld;
                hole_count = hole;
                sz_on_sz_count = sz_on_sz;
                return 0;
            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Write Welded Outlets error - " + ex.ToString(), "ERR");
                return -1;
            }
        }

        /// <summary>
        /// Builds one 40-character barcode section for a stock length from the codes of its
        /// outlets, in piece order. bar_code_index 1 to 3 chooses the section; any other index
        /// returns 40 zeros. Returns "ERROR" if anything throws, such as a non-numeric fitting_pos.
        /// </summary>
        public static string getFullBarcode(WeldedFabOptimizedStockPipe fabPipe, int bar_code_index)
        {
            // Returned unchanged when bar_code_index is not 1, 2 or 3.
            string _barcode = "0000000000000000000000000000000000000000";
            int fit_pos;
            string fitting;
            string fit_sizes;
            double lengthDbl;
            int _cnt = 0;
            string _bar_code = "";
            string _bar_code1 = "";
            string _bar_code2 = "";
            // Stays 1, so every outlet is coded with its own run_length.
            int _ri = 1;
            double _r_val = 0.00;

            try
            {
                // Outlets of all pieces on the stock length are numbered in one running sequence.
                foreach (WRawPipe p in fabPipe.fabPipePieces)
                {
                    

                    foreach (PipeOutlet outlet in p.Outlets)
                    {
                        // int.Parse throws on a non-numeric position; the catch turns that into
                        // the "ERROR" result.
                        fit_pos = int.Parse(outlet.fitting_pos);
                        fitting = outlet.fitting;
                        fit_sizes = outlet.fitting_sizes_str;
                        lengthDbl = outlet.run_length;

                        if (lengthDbl == 0)
                        {
                            _r_val = 0;
                        }
                        else
                        {
                            _r_val = _r_val + lengthDbl;
                        }

                        _cnt++;


                        // A normal outlet code is 8 characters, so four codes make 32.
                        string _bc;
                        if (_ri == 1)
                            _bc = getOutletBarCode(fit_pos, fitting, fit_sizes, lengthDbl);
                        else
                            _bc = getOutletBarCode(fit_pos, fitting, fit_sizes, _r_val);

                        // Outlets 1 to 4 fill section 1, 6 to 9 extend section 2, and 11 extends
                        // section 3. Outlets after the 12th are not coded.
                        if (_cnt < 5)
                        {
                            _bar_code += _bc;
                        }
                        else if (_cnt > 5 && _cnt < 10)
                        {
                            _bar_code1 += _bc;
                        }
                        else if (_cnt > 10 && _cnt < 12)
                        {
                            _bar_code2 += _bc;
                        }
                        else if (_cnt == 5)
                        {
                            // The fifth outlet closes section 1 with eight zeros, so four
                            // 8-character codes make exactly 40, and starts section 2.
                            _bar_code += "00000000";
                            _bar_code1 = _bc;
                        }
                        else if (_cnt == 10)
                        {
                            // The tenth outlet closes section 2 at 40 characters and starts
                            // section 3.
                            _bar_code1 = _bar_code1.PadRight(40, '0');
                            _bar_code2 = _bc;
                        }
                        else if (_cnt == 12)
                        {
                            // The 12th outlet completes section 3.
                            _bar_code2 += _bc;
                        }
                    }
                }

                // Each section is padded with zeros on the right to 40 characters; PadRight does
                // not shorten a longer string.
                if (bar_code_index == 1)
                {
                    _bar_code = _bar_code.PadRight(40, '0');
                    _barcode = _bar_code;
                }

                if (bar_code_index == 2)
                {
                    _bar_code1 = _bar_code1.PadRight(40, '0');
                    _barcode = _bar_code1;
                }

                if (bar_code_index == 3)
                {
                    _bar_code2 = _bar_code2.PadRight(40, '0');
                    _barcode = _bar_code2;
                }

                return _barcode;
            }
            catch
            {
                // Any exception during the walk gives this text instead of a partial barcode.
                _barcode = "ERROR";
                return _barcode;
            }
        }

        /// <summary>
        /// Lists the distinct pipe_sub_cat values of weldedStockPipes in first-seen order, joined
        /// by ", ". Example: Sch10, Sch40, Sch10 gives "Sch10, Sch40". Returns "" when the list is
        /// null or empty.
        /// </summary>
        public static string getPipeTypes()
        {
            string _pipe_types = "";
            int cnt = 0;
            // cnt tracks whether a name has been written yet, so the separator is placed only
            // between names.
            if (weldedStockPipes != null && weldedStockPipes.Count > 0)
            {
                foreach (WeldedFabStockPipe wp in weldedStockPipes)
                {
                    // Duplicates are detected by comparing against each name already listed.
                    if (!_pipe_types.Split(new[] { ", " }, StringSplitOptions.None).Contains(wp.pipe_sub_cat))
                    {
                        if (cnt == 0)
                        {
                            _pipe_types = wp.pipe_sub_cat;
                            cnt++;
                        }
                        else
                        {
                            _pipe_types = _pipe_types + ", " + wp.pipe_sub_cat;
                            cnt++;
                        }
                    }
                }
            }

            return _pipe_types;
        }

        /// <summary>
        /// Encodes one outlet as feet (two digits), inches (two digits), an inch fraction, a size
        /// digit, a fitting digit and a position digit. Example: 125.6 inches, sizes "2 x 1",
        /// fitting "G.O.L", position 1 gives "10" "05" "3" "3" "2" "1", that is "10053321".
        /// </summary>
        public static string getOutletBarCode(int fit_pos, string fitting, string fit_sizes, double lengthDbl)
        {
            string _digit_3a = "00";
            string _digit_3b = "00";
            int _digit_4 = 0;
            int _digit_6 = 0;

            // Drilled holes, holes and flanges get no code at all, so they add nothing to a
            // barcode section.
            if (fitting.Contains("Drill") || fitting.Contains("Hole") || fitting.Contains("Flange") || fitting.Contains("SLP FLG"))
            {
                return "";
            }

            // Zero or negative lengths keep "00", "00" and a fraction digit of 0.
            if (lengthDbl > 0)
            {
                // Splits inches into whole feet, whole inches and the leftover fraction. Example:
                // 125.6 gives 10 feet, 5 inches and about 0.6.
                double bal = Math.Floor(lengthDbl / 12);
                double rem = Math.Floor(((lengthDbl / 12) - bal) * 12);
                double hd = ((((lengthDbl / 12) - bal) * 12 - rem));



                // Feet of 100 or more give three digits here and lengthen the code past 8
                // characters.
                if (bal >= 10)
                {
                    _digit_3a = bal.ToString();
                }
                else
                {
                    _digit_3a = bal.ToString().PadLeft(2, '0');
                }

                if (rem >= 10)
                {
                    _digit_3b = rem.ToString();
                }
                else
                {
                    _digit_3b = rem.ToString().PadLeft(2, '0');
                }

                // A fraction up to .25 gives 1, up to .5 gives 2, and up to .75 gives 3. A
                // fraction above .75 rounds up to the next whole inch, carrying into feet.
                if (hd > 0)
                {
                    // Example of the carry: 35.9 inches gives 2 feet 11 inches with fraction 0.9,
                    // so inches become 12, roll over to 0, and feet become 3, coding "03" "00"
                    // "0".
                    if (hd > 0 && hd <= .25)
                    {
                        _digit_4 = 1;
                    }
                    if (hd > .25 && hd <= .5)
                    {
                        _digit_4 = 2;
                    }
                    if (hd > .5 && hd <= .75)
                    {
                        _digit_4 = 3;
                    }
                    if (hd > .75)
                    {
                        _digit_4 = 0;
                        rem = rem + 1;
                        if (rem >= 12)
                        {
                            rem = 0;
                            bal = bal + 1;
                            _digit_3a = bal >= 10 ? bal.ToString() : bal.ToString().PadLeft(2, '0');
                        }
                    }
                    // Inches are re-formatted here because the carry above may have changed them.
                    if (rem < 10)
                    {
                        _digit_3b = rem.ToString().PadLeft(2, '0');
                    }
                    else
                    {
                        _digit_3b = rem.ToString();
                    }
                }
                else
                {
                    _digit_4 = 0;
                }
            }

            // IndexOf > 0 means an "x" appears after the first character, as in a reducing size
            // string; the port size is the part after the last "x".
            if (fit_sizes.IndexOf("x") > 0)
            {
                // Maps the port size after the last "x" to a digit: 1 gives 3, 2 gives 6, 3 gives
                // 8, 4 gives 9; any other port size keeps 0.
                string port_size = fit_sizes.Substring(fit_sizes.LastIndexOf("x") + 1).Trim();
                if (port_size == "1")
                {
                    _digit_6 = 3;
                }
                if (port_size == "2")
                {
                    _digit_6 = 6;
                }
                if (port_size == "3")
                {
                    _digit_6 = 8;
                }
                if (port_size == "4")
                {
                    _digit_6 = 9;
                }
            }
            else
            {
                // The ½ and ¼ characters are turned into text fractions so one set of Contains
                // checks covers both spellings.
                string fitsize = fit_sizes.Replace("½", "1/2").Replace("¼", "1/4");

                // The checks run from the most specific string down, because "2 1/2" and "1 1/2"
                // also contain "1/2" and would otherwise match the plain half-inch case.
                if (fitsize.Contains("2 1/2"))
                {
                    _digit_6 = 7;
                }
                else if (fitsize.Contains("1 1/2"))
                {
                    _digit_6 = 5;
                }
                else if (fitsize.Contains("1 1/4"))
                {
                    _digit_6 = 4;
                }
                else if (fitsize.Contains("1/2"))
                {
                    _digit_6 = 1;
                }
                else if (fitsize.Contains("3/4"))
                {
                    _digit_6 = 2;
                }
                else if (fitsize.Trim() == "1")
                {
                    _digit_6 = 3;
                }
                else if (fitsize.Trim() == "2")
                {
                    _digit_6 = 6;
                }
                else if (fitsize.Trim() == "3")
                {
                    _digit_6 = 8;
                }
                else if (fitsize.Trim() == "4")
                {
                    _digit_6 = 9;
                }
            }

            // Fitting type digit; the first matching branch wins, and names matching none keep 0.
            int _digit_8 = 0;

            // Matching is case-sensitive and substring-based, so "Insta" anywhere in the name
            // takes precedence over the later tests.
            if (fitting.Contains("Insta"))
            {
                _digit_8 = 3;
            }
            else if (fitting.Contains("GR") && fitting.Contains("P.O.L"))
            {
                _digit_8 = 2;
            }
            else if (fitting.Contains("DOM") && fitting.Contains("WELD") && fitting.Contains("THD"))
            {
                _digit_8 = 1;
            }
            else if (fitting.Contains("GR") && fitting.Contains("P.O.L"))
            {
                _digit_8 = 1;
            }
            else if (fitting.Contains("G.O.L"))
            {
                _digit_8 = 2;
            }
            else if (fitting.Contains("HOLE"))
            {
                _digit_8 = 0;
            }

            // Position digit: 1 gives 1, 2 gives 3, 3 gives 4; every other position gives 0.
            int _digit_9 = 0;

            if (fit_pos == 1)
            {
                _digit_9 = 1;
            }
            if (fit_pos == 2)
            {
                _digit_9 = 3;
            }
            if (fit_pos == 3)
            {
                _digit_9 = 4;
            }
            if (fit_pos == 5)
            {
                _digit_9 = 0;
            }
            if (fit_pos == 6)
            {
                _digit_9 = 0;
            }
            if (fit_pos == 7)
            {
                _digit_9 = 0;
            }
            if (fit_pos == 8)
            {
                _digit_9 = 0;
            }

            // Concatenates the six parts; with feet and inches both below 100 the result is 8
            // characters, the width getFullBarcode counts on.
            return _digit_3a.ToString() + _digit_3b.ToString() + _digit_4.ToString() + _digit_6.ToString() + _digit_8.ToString() + _digit_9.ToString();



        }



    }
}
