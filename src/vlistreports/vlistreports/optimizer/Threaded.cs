/*
 * Plans how threaded pipe pieces are cut from stock pipe lengths and saves the plan to SQLite.
 * loadThreadedStockPipes and loadThreadedPipes fill the shared static lists, and each piece row
 * becomes line quantity times piece quantity objects. loadNipples keeps pieces with end prep TT
 * and a length of 12 or less in a separate list. optimizeThreadFabPipes packs raw pieces first-fit
 * into stock lengths, assignGuids links each piece to its stock length, and the two write methods
 * insert both levels inside transactions. Failures are logged and reported as -1, so callers
 * should check each result and call the methods in this order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using vListReports.reports.common;

namespace vListReports.optimizer
{
    /// <summary>
    /// Static holder for the threaded-pipe state. The load and reset methods replace its lists with
    /// new ones rather than clearing them, so a reference taken earlier keeps the old contents.
    /// </summary>
    class Threaded
    {
        /// <summary>
        /// Every raw piece to be cut, one entry per physical unit. loadThreadedPipes fills it, and
        /// optimizeThreadFabPipes reads it and sets each entry's isFabricated once the piece is
        /// placed.
        /// </summary>
        public static List<TRawPipe> tRawPipes;
        /// <summary>
        /// Optimizer output: each entry is one stock length with the pieces assigned to it.
        /// resetThreadedFabricationList and resetAllThreaded rebuild it empty, and only
        /// optimizeThreadFabPipes appends to it.
        /// </summary>
        public static List<ThreadedFabOptimizedStockPipe> threadedFabricationList;
        /// <summary>
        /// Catalogue of stock pipe definitions by pipe type and diameter. The optimizer takes the
        /// first entry whose diameter and type gid match a piece, so list order decides which
        /// definition wins when several match.
        /// </summary>
        public static List<ThreadedFabStockPipe> threadedStockPipes;
        /// <summary>
        /// Short TT pieces read by loadNipples. They never pass through the cutting optimizer.
        /// </summary>
        public static List<Nipple> nippleList;
        /// <summary>
        /// Number of rows inserted by the last successful writeStockPipesAsync. It keeps its
        /// previous value when that call fails.
        /// </summary>
        public static int stock_pipe_count { get; set; }
        /// <summary>
        /// Number of piece rows inserted by the last successful writePipesPiecesAsync, kept the
        /// same way on failure.
        /// </summary>
        public static int pipe_piece_count { get; set; }

        /// <summary>
        /// One physical nipple piece as read by loadNipples. A row with quantity above one produces
        /// several instances with identical values. The catalogue name fields are empty when no
        /// catalogue nipple matched the piece's length and diameter.
        /// </summary>
        public class Nipple
        {
            public Guid line_gid { get; set; }
            public Guid piece_gid { get; set; }
            public int line_qty { get; set; }
            public int piece_qty { get; set; }
            /// <summary>
            /// Line quantity times piece quantity. With line_qty 2 and piece_qty 3 this is 6, the
            /// same number of copies loadNipples creates from that row.
            /// </summary>
            public int total_qty { get { try { return line_qty * piece_qty; } catch { return 0; } } }
            public string line_name { get; set; }
            public string piece_name { get; set; }
            public int piece_id { get; set; }
            public string section_id { get; set; }
            public string color_name { get; set; }
            public string pipe_cat { get; set; }
            public string pipe_sched { get; set; }
            public string pipe_cat_type { get; set; }
            /// <summary>
            /// Piece length in the unit of the ThreadPieces length column. length_str holds the
            /// same value as the feet string from convert.DoubleToFeetString.
            /// </summary>
            public double length { get; set; }
            public string length_str { get; set; }
            public int diameter_id { get; set; }
            public double diameter { get; set; }
            public string diameter_str { get; set; }
            public string make_on { get; set; }
            public string make_on_start { get; set; }
            /// <summary>
            /// Name and short name of the matched catalogue nipple, empty when the left join found
            /// none.
            /// </summary>
            public string nip_name { get; set; }
            public string nip_short_name { get; set; }
            /// <summary>
            /// Integer flag read from the catalogue nipple, 0 when the column is null.
            /// </summary>
            public int is_close_nipple { get; set; }
            public string fitting { get; set; }
            public string fit_sizes { get; set; }
            /// <summary>
            /// fit_d1 to fit_d4 copy the fitting part's d1 to d4 columns; the query coalesces them
            /// to 0 when the piece has no such fitting.
            /// </summary>
            public int fit_d1 { get; set; }
            public int fit_d2 { get; set; }
            public int fit_d3 { get; set; }
            public int fit_d4 { get; set; }
            public string fitting_start { get; set; }
            public string fit_start_sizes { get; set; }
            /// <summary>
            /// Same four dimensions for the start fitting, with 0 when it is absent.
            /// </summary>
            public int fit_start_d1 { get; set; }
            public int fit_start_d2 { get; set; }
            public int fit_start_d3 { get; set; }
            public int fit_start_d4 { get; set; }
            public string fitting_second { get; set; }
            public string fit_second_sizes { get; set; }
            /// <summary>
            /// Same four dimensions for the second fitting, with 0 when it is absent.
            /// </summary>
            public int fit_second_d1 { get; set; }
            public int fit_second_d2 { get; set; }
            public int fit_second_d3 { get; set; }
            public int fit_second_d4 { get; set; }
        }
        /// <summary>
        /// One stock pipe definition read by loadThreadedStockPipes. Its inherited pipe_length_dbl
        /// holds the stock length, which optimizeThreadFabPipes copies into each new stock length
        /// as that length's capacity.
        /// </summary>
        public class ThreadedFabStockPipe : Pipe
        {
            /// <summary>
            /// The query's stock length divided by 12, kept as text.
            /// </summary>
            public string stock_pipe_length { get; set; }
            /// <summary>
            /// Same value as the inherited pipe_length_dbl, because both are set from the
            /// stock_length column.
            /// </summary>
            public double stock_pipe_length_dbl { get; set; }
            public int stock_pipe_diameter_id { get; set; }
            public string pipe_tab { get; set; }
            public string pipe_cat { get; set; }
            public string pipe_sub_cat { get; set; }
            public string pipe_type { get; set; }
            public string pipe_name { get; set; }
            public string pipe_db_desc { get; set; }
            /// <summary>
            /// True when the pipe component's end prep column reads GG after trimming and
            /// upper-casing.
            /// </summary>
            public bool is_pre_grooved { get; set; }
        }
        /// <summary>
        /// One physical threaded piece to be cut, with the fittings at its main, start and second
        /// positions. loadThreadedPipes builds it, optimizeThreadFabPipes places it and
        /// writePipesPiecesAsync writes it.
        /// </summary>
        public class TRawPipe : Pipe
        {
            public int stock_pipe_id { get; set; }
            /// <summary>
            /// Gid of the stock length this piece was placed on. Only assignGuids sets it, and
            /// writePipesPiecesAsync writes it as opt_stock_pipe_gid.
            /// </summary>
            public Guid stock_pipe_gid { get; set; }
            public Guid thread_lines_gid { get; set; }
            public Guid thread_pieces_gid { get; set; }
            public int diameter_id { get; set; }
            public int line_qty { get; set; }
            public int piece_qty { get; set; }
            /// <summary>
            /// Built by the load query as line name, a dot, then piece id, so line A with piece 3
            /// gives A.3.
            /// </summary>
            public string section_id { get; set; }
            public string line_name { get; set; }
            /// <summary>
            /// Held as text here, although Nipple stores piece_id as an int.
            /// </summary>
            public string piece_id { get; set; }
            public string piece_name { get; set; }
            /// <summary>
            /// Zero-based copy index within the source row, as text. The three copies from a row of
            /// quantity 3 get 0, 1 and 2.
            /// </summary>
            public string ref_num { get; set; }
            public string color_code { get; set; }
            /// <summary>
            /// Compared exactly with TT by is_nipple, so the case of the letters matters.
            /// </summary>
            public string end_prep { get; set; }
            /// <summary>
            /// Set once the optimizer has placed the piece or treated it as a nipple.
            /// resetThreadedFabricationList clears it so the pieces can be placed again.
            /// </summary>
            public bool isFabricated { get; set; }

            /// <summary>
            /// loadThreadedPipes parses these gids only when the column text is non-empty;
            /// otherwise they keep their default value.
            /// </summary>
            public Guid component_gid { get; set; }
            public Guid component_part_gid { get; set; }
            public Guid component_part_gid_start { get; set; }
            public Guid component_part_gid_second { get; set; }
            /// <summary>
            /// The three part-number fields are filled by loadFittingPartNumber with main, start
            /// and second. They hold placeholder or empty text when no number is found.
            /// </summary>
            public string fitting_part_number { get; set; }
            public string fitting { get; set; }
            public string fit_sizes { get; set; }
            public int fit_d1 { get; set; }
            public int fit_d2 { get; set; }
            public int fit_d3 { get; set; }
            public int fit_d4 { get; set; }
            public string fit_name { get; set; }
            public string fit_make_on { get; set; }
            public string fitting_start_part_number { get; set; }
            public string fitting_start { get; set; }
            public string fit_start_sizes { get; set; }
            public int fit_start_d1 { get; set; }
            public int fit_start_d2 { get; set; }
            public int fit_start_d3 { get; set; }
            public int fit_start_d4 { get; set; }
            public string fit_start_name { get; set; }
            public string fit_start_make_on { get; set; }
            public string fitting_second_part_number { get; set; }
            public string fitting_second { get; set; }
            public string fit_second_sizes { get; set; }
            public int fit_second_d1 { get; set; }
            public int fit_second_d2 { get; set; }
            public int fit_second_d3 { get; set; }
            public int fit_second_d4 { get; set; }
            public string fit_second_name { get; set; }
            public string fit_second_make_on { get; set; }

            /// <summary>
            /// Every piece built by loadThreadedPipes gets T here.
            /// </summary>
            public string piece_type { get; set; }
            public string pipe_cat { get; set; }
            public string pipe_sub_cat { get; set; }
            public string notes { get; set; }

            /// <summary>
            /// Same rule the optimizer and both SQL filters use to tell nipples from cut pieces:
            /// length of 12 or less and end prep exactly TT. A 12.0 TT piece is a nipple, while a
            /// 12.5 TT piece or a 6.0 piece with any other end prep is not.
            /// </summary>
            public bool is_nipple {
                get {
                    if(pipe_length_dbl <= 12 && end_prep == "TT") return true;
                    return false;
                }
            }
            /// <summary>
            /// Looks up the part number of one fitting position and stores it in the matching
            /// part-number field. fit_type must be main, start or second; any other value returns
            /// -1 at once and changes nothing. Returns 0 only when a non-blank number was found;
            /// otherwise the field gets placeholder text and the result is -1. Errors, including an
            /// unopened shared connection, are logged and also give -1.
            /// </summary>
            public int loadFittingPartNumber(string fit_type = "main")
            {
                try
                {
                    Guid fitPartGid = Guid.Empty;
                    if (fit_type == "main")
                    {
                        fitPartGid = component_part_gid;
                    } else if (fit_type == "start")
                    {
                        fitPartGid = component_part_gid_start;
                    } else if (fit_type == "second")
                    {
                        fitPartGid = component_part_gid_second;
                    }
                    else
                    {
                        return -1;
                    }

                    // Accepts rows for the project's own location or the configured shared
                    // location and sorts project-location rows first. Only the first row is read,
                    // so when both exist the project's number wins.
                    using (SQLiteCommand cmd = new SQLiteCommand("select pn.part_number as part_number from part_numbers pn where pn.component_part_gid = @component_part_gid and (pn.location_gid = (select location_gid from project)      or pn.location_gid = @viking_location)  order by   case when pn.location_gid = (select location_gid from project) then 0 else 1 end;", vListReports.reports.common.table.vListComponentSqlConnections[0]))
                    {
                        cmd.Parameters.AddWithValue("@component_part_gid", fitPartGid.ToString());
                        cmd.Parameters.AddWithValue("@viking_location", vListReports.reports.common.config_vList.VikingLocation);
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            // A null reader returns -1 before any field is touched.
                            if (reader == null) return -1;
                            string partNumber = "No Part Number Found";
                            bool hasPartNumber = false;
                            // Only the first row is read, and any further rows for the same part
                            // are ignored.
                            if (reader.Read())
                            {
                                // A database null does not trigger the null checks. It becomes
                                // empty text through ToString, so the field is left blank and the
                                // method returns -1.
                                partNumber = reader["part_number"]?.ToString() ?? "No Part Number Found";
                                hasPartNumber = !string.IsNullOrWhiteSpace(partNumber) && partNumber != "No Part Number Found";
                            }
                            // The field written matches the gid chosen above, so a failed lookup
                            // for start never disturbs the main or second number.
                            if (fit_type == "main")
                            {
                                fitting_part_number = partNumber;
                            }
                            else if (fit_type == "start")
                            {
                                fitting_start_part_number = partNumber;
                            }
                            else if (fit_type == "second")
                            {
                                fitting_second_part_number = partNumber;
                            }
                            return hasPartNumber ? 0 : -1;
                        }
                    }
                }
                catch(Exception ex)
                {
                    // An exception is logged and reported as -1, and the target field keeps its
                    // earlier value.
                    projOptimizer.opt_log("loadFittingPartNumber Threaded error - " + ex.ToString(), "ERR");
                    return -1;
                }

            }
            /// <summary>
            /// Finds the stock pipe part number for this piece's pipe type and diameter id, using
            /// the same project-first location ordering as loadFittingPartNumber. The result
            /// replaces pipe_part_no, so it wins over any earlier assignment. 0 means a real number
            /// was found; -1 means placeholder text, empty text or an error.
            /// </summary>
            public int loadPartNumber()
            {
                try
                {
                    // Reaches part_numbers through components_pipe, matching the pipe component
                    // and size id instead of a fitting part gid.
                    using (SQLiteCommand cmd = new SQLiteCommand("select pn.part_number as part_number, pn.owner, pn.location_gid from components_pipe cp inner join part_numbers pn on pn.component_part_gid = cp.gid where cp.component_gid = @pipe_type_gid and cp.size_id = @diameter_id and (pn.location_gid = (select location_gid from project)      or pn.location_gid = @viking_location)  order by   case when pn.location_gid = (select location_gid from project) then 0 else 1 end;", vListReports.reports.common.table.vListComponentSqlConnections[0]))
                    {
                        cmd.Parameters.AddWithValue("@pipe_type_gid", pipe_type_gid.ToString());
                        // diameter_id must be set before this call; loadThreadedPipes assigns it
                        // from the row first.
                        cmd.Parameters.AddWithValue("@diameter_id", diameter_id);
                        cmd.Parameters.AddWithValue("@viking_location", vListReports.reports.common.config_vList.VikingLocation);
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader == null) return -1;
                            string partNumber = "No Part Number Found";
                            bool hasPartNumber = false;
                            if (reader.Read())
                            {
                                partNumber = reader["part_number"]?.ToString() ?? "No Part Number Found";
                                hasPartNumber = !string.IsNullOrWhiteSpace(partNumber) && partNumber != "No Part Number Found";
                            }
                            // Overwrites whatever pipe_part_no held before, including the value
                            // copied from the load query.
                            pipe_part_no = partNumber;
                            return hasPartNumber ? 0 : -1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    projOptimizer.opt_log("loadPartNumber Threaded error - " + ex.ToString(), "ERR");
                    return -1;
                }
            }
        }
        /// <summary>
        /// One stock length chosen by the optimizer, together with the pieces cut from it. The
        /// length figures are recomputed from fabPipePieces on each access, so adding a piece
        /// lowers available_length at once. init must run before any of them is read.
        /// </summary>
        public class ThreadedFabOptimizedStockPipe
        {
            public int id { get; set; }
            /// <summary>
            /// Assigned by assignGuids and written as the stock row's gid, which the pieces refer
            /// back to.
            /// </summary>
            public Guid gid { get; set; }
            public Guid thread_lines_gid { get; set; }
            /// <summary>
            /// Pipe type gid of the stock definition. The optimizer compares it as text with each
            /// piece's pipe_type_gid when looking for room.
            /// </summary>
            public string stock_pipe_type_gid { get; set; }
            public string stock_pipe_sched { get; set; }
            public double stock_diameter_dbl { get; set; }
            /// <summary>
            /// Diameter id copied from the stock definition and written by writeStockPipesAsync.
            /// </summary>
            public int stock_diameter_id { get; set; }
            public string stock_diameter_str { get; set; }
            public double stock_length { get; set; }
            public string pipe_cat { get; set; }
            public string pipe_sub_cat { get; set; }
            public string pipe_type { get; set; }
            public string pipe_name { get; set; }
            /// <summary>
            /// Part number copied from the stock definition at the moment this length was opened.
            /// </summary>
            public string part_no { get; set; }
            public string pipe_tab { get; set; }
            public string pipe_db_desc { get; set; }
            public string pipe_type_gid { get; set; }
            /// <summary>
            /// The stock definition this length was opened from. Every stock length opened from
            /// that definition shares the same object.
            /// </summary>
            public ThreadedFabStockPipe stockPipe { get; set; }
            public List<TRawPipe> fabPipePieces { get; set; }
            /// <summary>
            /// Color of the piece that opened the length. The optimizer compares it only in color
            /// mode; otherwise pieces of other colors can join.
            /// </summary>
            public string colorCode { get; set; }
            /// <summary>
            /// Counts saw cuts. When the pieces use the whole length, there is one cut fewer than
            /// pieces; otherwise there is one cut per piece, which also frees the leftover. Three
            /// pieces with 20 remaining give 3, and two pieces that exactly fill the length give 1.
            /// Returns 0 when the piece list was never created.
            /// </summary>
            public int cuts
            {
                get {
                    try
                    {
                        return scrap == 0 ? fabPipePieces.Count - 1 : fabPipePieces.Count - 1 + 1;
                    } catch
                    {
                        return 0;
                    }
                }
            }
            /// <summary>
            /// Stock length minus the summed lengths of the assigned pieces; for stock 252 holding
            /// pieces of 100 and 90 this is 62. Throws when fabPipePieces is null, which is why new
            /// instances go through init first.
            /// </summary>
            public double available_length
            {
                get
                {
                    double total = 0.0;
                    foreach(TRawPipe rp in fabPipePieces)
                    {
                        total = total + (double)rp.pipe_length_dbl;
                    }
                    return stock_length - total;
                }   
            }

            /// <summary>
            /// Sum of the assigned piece lengths, 190 in the example above. Together with
            /// available_length it adds up to stock_length, apart from floating-point rounding.
            /// </summary>
            public double used_length
            {
                get
                {
                    double total = 0.0;
                    foreach (TRawPipe rp in fabPipePieces)
                    {
                        total = total + (double)rp.pipe_length_dbl;
                    }
                    return total;
                }
            }
            /// <summary>
            /// Creates the empty piece list and always returns 0. The optimizer fills the new stock
            /// length only after seeing that 0.
            /// </summary>
            public int init()
            {
                fabPipePieces = new List<TRawPipe>();
                return 0;
            }
            /// <summary>
            /// available_length clamped at zero. cuts compares it with zero to decide whether the
            /// leftover needs its own cut.
            /// </summary>
            public double scrap
            {
                get
                {
                    return available_length > 0.0 ? available_length : 0.0;
                }
            }
            public bool is_nipple_for_labels { get; set; }
            public int nipple_label_qty { get; set; }
            public int nipple_sort { get; set; }
            public int blank_sort { get; set; }
            public bool is_pre_grooved { get; set; }
        }
        /// <summary>
        /// Plain record for one fitting line. Every value is text except the diameter and the two
        /// takeouts, which are nullable doubles.
        /// </summary>
        public class TFitting
        {
            public Guid vfm_projects_gid { get; set; }
            public Guid fab_thread_pipe_gid { get; set; }
            public string section_id { get; set; }
            public string ref_num { get; set; }
            public string num_dups { get; set; }
            public string quantity { get; set; }
            public string diameter { get; set; }
            public double? diameter_dbl { get; set; }
            public string fitting { get; set; }
            public string fit_sizes { get; set; }
            public string fit_part_no { get; set; }
            public string make_on { get; set; }
            public string fit_vfm_lanvozo_part_type { get; set; }
            public string fit_weight { get; set; }
            public double? takeoutA { get; set; }
            public double? takeoutB { get; set; }
            public string color_code { get; set; }
        }
        /// <summary>
        /// First-fit packing of tRawPipes into stock lengths. Pieces are visited in list order,
        /// which loadThreadedPipes sets through its ORDER BY, so the Standard order gives first-fit
        /// decreasing. Each piece goes onto the earliest open stock length with the same diameter
        /// and pipe type (and color when byColor) that has room for it. Otherwise a new length is
        /// opened from the first matching stock definition. Placed pieces are skipped, so a second
        /// call without a reset only places leftovers.
        /// </summary>
        public static int optimizeThreadFabPipes(bool byColor)
        {
            try
            {
                // Iterates tRawPipes directly; if it was never loaded, the exception is logged and
                // -1 returned.
                foreach(TRawPipe tp in tRawPipes)
                {
                    // The filter in loadThreadedPipes excludes these rows. Any that are present
                    // are marked placed without using stock.
                    if(tp.pipe_length_dbl <= 12 && tp.end_prep == "TT")
                    {
                        tp.isFabricated = true;
                    } else
                    {
                        // Pieces placed by an earlier call are skipped here.
                        if (tp.isFabricated == false)
                        {
                            bool pieceSized = false;
                            // Scans open stock lengths in creation order and stops at the first
                            // that fits. With lengths having 62 and 172 free, a piece of 50 goes
                            // into the one with 62 free, even though the other also has room.
                            foreach (ThreadedFabOptimizedStockPipe fabPipe in threadedFabricationList)
                            {
                                // Diameter is compared as a double with exact equality, and pipe
                                // type by gid text. Both sides of the diameter come from the same
                                // sizes2 imperial_val column in the two load queries.
                                if ((fabPipe.stock_diameter_dbl == tp.pipe_diameter_dbl) && (fabPipe.stock_pipe_type_gid == tp.pipe_type_gid))
                                {
                                    // In color mode a length only accepts pieces whose color name
                                    // text equals the color of the piece that opened it.
                                    if (byColor){
                                        if(fabPipe.colorCode == tp.color_code)
                                        {
                                            // An exact fit is accepted: a piece of 62 fills a
                                            // length with 62 remaining, leaving scrap 0 and one
                                            // fewer cut.
                                            if (fabPipe.available_length >= tp.pipe_length_dbl)
                                            {
                                                fabPipe.fabPipePieces.Add(tp);
                                                tp.isFabricated = true;
                                                pieceSized = true;
                                                break;
                                            }
                                        }
                                    } else
                                    {
                                        if (fabPipe.available_length >= tp.pipe_length_dbl)
                                        {
                                            fabPipe.fabPipePieces.Add(tp);
                                            tp.isFabricated = true;
                                            pieceSized = true;
                                            break;
                                        }
                                    }
                                }

                            }
                            // No open length had room, so a new stock length is opened for this
                            // piece.
                            if (!pieceSized)
                            {
                                ThreadedFabStockPipe tempTFP = null;
                                // Takes the first catalogue entry with the same diameter and type.
                                // loadThreadedStockPipes orders by schedule, diameter and then
                                // stock length descending, so among same-schedule matches the
                                // longest stock length is chosen.
                                foreach (ThreadedFabStockPipe tfp in threadedStockPipes)
                                {
                                    if ((tfp.pipe_diameter_dbl == tp.pipe_diameter_dbl) && (tfp.pipe_type_gid == tp.pipe_type_gid))
                                    {
                                        tempTFP = tfp;
                                        // Writes the piece's part number onto the shared catalogue
                                        // entry. Every later stock length opened from this entry
                                        // starts with the most recently copied number.
                                        tempTFP.pipe_part_no = tp.pipe_part_no;
                                        break;
                                    }
                                }
                                // When no catalogue entry matches, the piece stays unplaced with
                                // isFabricated false and is never written by
                                // writePipesPiecesAsync.
                                if (tempTFP != null)
                                {
                                    ThreadedFabOptimizedStockPipe newFabPipe = new ThreadedFabOptimizedStockPipe();
                                    if (newFabPipe.init() == 0)
                                    {
                                        newFabPipe.part_no = tempTFP.pipe_part_no;
                                        newFabPipe.pipe_type = tempTFP.pipe_type;
                                        newFabPipe.stock_diameter_dbl = (double)tempTFP.pipe_diameter_dbl;
                                        newFabPipe.stock_diameter_str = tempTFP.pipe_diameter_str;
                                        // The catalogue stock length becomes this length's
                                        // capacity. The opening piece is added without a length
                                        // check, so a piece longer than the stock sits alone with
                                        // negative available_length and scrap 0.
                                        newFabPipe.stock_length = (double)tempTFP.pipe_length_dbl;
                                        newFabPipe.stock_pipe_type_gid = tempTFP.pipe_type_gid;
                                        newFabPipe.stockPipe = tempTFP;
                                        newFabPipe.stock_pipe_sched = tempTFP.pipe_schedule;
                                        // Records the color of the piece that opened the length;
                                        // in color mode only pieces of this color join it later.
                                        newFabPipe.colorCode = tp.color_code;
                                        newFabPipe.pipe_cat = tempTFP.pipe_cat;
                                        newFabPipe.pipe_sub_cat = tempTFP.pipe_sub_cat;
                                        newFabPipe.pipe_tab = tempTFP.pipe_tab;
                                        newFabPipe.pipe_type_gid = tempTFP.pipe_type_gid;
                                        newFabPipe.pipe_db_desc = tempTFP.pipe_db_desc;
                                        newFabPipe.stock_diameter_id = tempTFP.stock_pipe_diameter_id;
                                        newFabPipe.is_pre_grooved = tempTFP.is_pre_grooved;

                                        newFabPipe.fabPipePieces.Add(tp);
                                        tp.isFabricated = true;

                                        // Appended at the end, so later pieces check it after all
                                        // earlier lengths.
                                        threadedFabricationList.Add(newFabPipe);
                                    }
                                }

                            }
                        }
                    }
                }
                // Returns 0 on completion even when some pieces could not be matched to a
                // catalogue entry.
                return 0;
            } catch(Exception ex)
            {
                projOptimizer.opt_log("optimizeThreaded error - " + ex.ToString(), "ERR");
                return -1;
            }
        }
        /// <summary>
        /// Discards the current plan and marks every raw piece unplaced. optimizeThreadFabPipes can
        /// then run again, for example with a different byColor, without reloading from the
        /// database. Returns -1 when tRawPipes was never loaded, after the plan list has already
        /// been replaced.
        /// </summary>
        public static int resetThreadedFabricationList()
        {
            try
            {
                threadedFabricationList = new List<ThreadedFabOptimizedStockPipe>();
                foreach (TRawPipe tp in tRawPipes)
                {
                    tp.isFabricated = false;
                }
                return 0;

            } catch (Exception ex)
            {
                projOptimizer.opt_log("Reset Threaded error - " + ex.ToString(), "ERR");
                return -1;
            }
        }
        /// <summary>
        /// Replaces all four shared lists with empty ones, so the load methods must run again
        /// before optimizing. stock_pipe_count and pipe_piece_count keep their values.
        /// </summary>
        public static int resetAllThreaded()
        {
            try
            {
                tRawPipes = new List<TRawPipe>();
                threadedFabricationList = new List<ThreadedFabOptimizedStockPipe>();
                threadedStockPipes = new List<ThreadedFabStockPipe>();
                nippleList = new List<Nipple>();
                return 0;
            } catch (Exception ex)
            {
                projOptimizer.opt_log("resetAllThreaded error - " + ex.ToString(), "ERR");
                return -1;
            }
        }
        /// <summary>
        /// Reads every non-deleted threaded piece that is not a nipple and builds one TRawPipe per
        /// unit of line quantity times piece quantity. It also looks up the pipe and fitting part
        /// numbers for each copy. Returns the number of objects built, 0 when no reader was
        /// created, or -1 on any error or when a piece has no pipe schedule. optimization_type only
        /// chooses the ORDER BY, which sets the order the optimizer packs in.
        /// </summary>
        public static int loadThreadedPipes(projOptimizer.eOptimizationType optimization_type)
        {
            int rw_count = 0;
            // Inner joins drop pieces whose pipe type lacks a component, size row or subcategory,
            // while left joins keep pieces without fittings, category or part number. The WHERE
            // keeps lengths above 12 plus shorter pieces whose end prep is not TT, the complement
            // of the nipple rule. IFNULL turns missing fitting dimensions into 0, so the long
            // casts below never meet a null.
            string sql = "select pipe.gid as pipe_type_gid, pipe_cat.type || '-' || pipe_sub.name as pipe_schedule, tp.length as pipe_length_dbl, pipe_size.imperial_val as pipe_diameter_dbl, pipe_size.imperial_desc as pipe_diameter_str, tp.end_prep, pipe_pn.part_number as pipe_part_no, pipe.name as pipe_name, pipe.pipe_end_prep as mill_run_identifier, pipe_cat.name as pipe_cat, pipe_sub.name as pipe_sub_cat, tl.qty as line_qty, tp.qty as piece_qty, tl.gid as thread_lines_gid, tp.gid as thread_pieces_gid, tl.line_name||'.'||tp.piece_id as section_id, tl.line_name, tp.piece_id, tp.piece_name, tp.color_name, tp.end_prep, tp.component_gid, tp.component_part_gid, tp.component_part_gid_start,tp.component_part_gid_second,fit_sc.short_name || '-' || fit.name as fitting, fit_parts.name as fit_sizes, fit.name as fit_name, IFNULL(fit_parts.d1 ,0) as d1,  IFNULL(fit_parts.d2 ,0) as d2,  IFNULL(fit_parts.d3 ,0) as d3,  IFNULL(fit_parts.d4 ,0) as d4, fit_start_sc.short_name || '-' || fit_start.name as fitting_start, fit_start_parts.name as fit_start_sizes, fit_start.name as fit_start_name, IFNULL(fit_start_parts.d1,0) as fit_start_d1,  IFNULL(fit_start_parts.d2,0) as fit_start_d2,  IFNULL(fit_start_parts.d3,0) as fit_start_d3,  IFNULL(fit_start_parts.d4,0) as fit_start_d4, fit_second_sc.short_name || '-' || fit_second.name as fitting_second, fit_second_parts.name as fit_second_sizes, fit_second.name as fit_second_name, IFNULL(fit_second_parts.d1,0) as fit_second_d1,  IFNULL(fit_second_parts.d2,0) as fit_second_d2,  IFNULL(fit_second_parts.d3,0) as fit_second_d3,  IFNULL(fit_second_parts.d4,0) as fit_second_d4, tp.make_on,tp.makeon_start, tp.diameter_id, tl.notes from ThreadLines tl inner join ThreadPieces tp on tp.line_gid = tl.gid and tp.deleted_at is null left join sizes2 pipe_size on tp.diameter_id = pipe_size.id inner join components pipe on pipe.gid = tp.pipe_type_gid inner join components_pipe pipe_parts on pipe_parts.component_gid = pipe.gid and pipe_parts.size_id = tp.diameter_id left join part_numbers pipe_pn on pipe_pn.component_part_gid = pipe_parts.gid and pipe_pn.location_gid = (select location_gid from project) inner join subcategory pipe_sub on pipe_sub.gid = pipe.subcategory_gid left join category pipe_cat on pipe_cat.gid = pipe_sub.category_gid left join components fit on fit.gid = tp.component_gid left join components_parts fit_parts on fit_parts.gid = tp.component_part_gid left join subcategory fit_sc on fit_sc.gid = fit.subcategory_gid left join category fit_cat on fit_cat.gid = fit_sc.category_gid left join components_parts fit_start_parts on fit_start_parts.gid = tp.component_part_gid_start left join components fit_start on fit_start_parts.component_gid = fit_start.gid left join subcategory fit_start_sc on fit_start_sc.gid = fit_start.subcategory_gid left join category fit_start_cat on fit_start_cat.gid = fit_start_sc.category_gid left join components_parts fit_second_parts on fit_second_parts.gid = tp.component_part_gid_second left join components fit_second on fit_second_parts.component_gid = fit_second.gid left join subcategory fit_second_sc on fit_second_sc.gid = fit_second.subcategory_gid left join category fit_second_cat on fit_second_cat.gid = fit_second_sc.category_gid where tl.deleted_at is null and (tp.length > 12 or (tp.length <= 12 and tp.end_prep <> 'TT')) ";
            if (optimization_type == projOptimizer.eOptimizationType.Standard)
            {
                // Standard: within each schedule, largest diameter and longest piece first, so
                // first-fit places long pieces before short ones fill the gaps.
                sql = sql + "ORDER BY pipe_schedule, pipe_diameter_dbl DESC, pipe_length_dbl DESC, tl.line_name, tp.piece_id;";

            } else if (optimization_type == projOptimizer.eOptimizationType.ById)
            {
                // ById keeps pieces in line and piece order within each schedule, so stock lengths
                // are filled in that order rather than by size.
                sql = sql + "ORDER BY pipe_schedule, tl.line_name, tp.piece_id;";

            } else if (optimization_type == projOptimizer.eOptimizationType.ByColor)
            {
                // ByColor groups by color name first and then sorts as Standard.
                sql = sql + "ORDER BY tp.color_name,pipe_schedule,  pipe_diameter_dbl DESC, pipe_length_dbl DESC, tl.line_name, tp.piece_id;";

            } else if (optimization_type == projOptimizer.eOptimizationType.ByColorById)
            {
                // ByColorById groups by color and then keeps line and piece order. Any other enum
                // value adds no ORDER BY, which leaves SQLite's row order unspecified.
                sql = sql + "ORDER BY tp.color_name, pipe_schedule, tl.line_name, tp.piece_id;";
            }
            try
            {
                // The SQL is run through SqlUtils.reader, not the component connection that the
                // part-number lookups below use.
                SQLiteDataReader reader = SqlUtils.reader(sql);
                // A null reader returns 0 and leaves the previous tRawPipes in place.
                if (reader == null) return 0;
                // The list is replaced only after the reader exists, so a failure partway leaves
                // the pieces read so far in it.
                tRawPipes = new List<TRawPipe>();
                while (reader.Read())
                {
                    int line_qty = int.Parse(reader["line_qty"].ToString());
                    int piece_qty = int.Parse(reader["piece_qty"].ToString());
                    // A row with line_qty 2 and piece_qty 3 yields six pieces with ref_num 0 to 5.
                    // A product of zero or less yields none.
                    int total_qty = line_qty * piece_qty;
                    string len_str = "0' 0";
                    int diameter_id = 0;
                    for (int i = 0; i < total_qty; i++)
                    {
                        try
                        {
                            // Conversion failures are ignored, keeping the string from the
                            // previous copy of this row or the initial default.
                            len_str = convert.DoubleToFeetString((double)reader["pipe_length_dbl"]);
                        }
                        catch { }
                        try
                        {
                            // On a parse failure the id stays 0 for this row, because the variable
                            // is reset for each row.
                            diameter_id = int.Parse(reader["diameter_id"].ToString());
                        }
                        catch { }
                        // Any failure while building a copy is logged, closes the reader and
                        // returns -1, with earlier copies already in tRawPipes.
                        try
                        {
                            TRawPipe tr = new TRawPipe();
                            // Both gids must parse; a malformed value ends the load with -1.
                            tr.thread_lines_gid = Guid.Parse(reader["thread_lines_gid"].ToString());
                            tr.thread_pieces_gid = Guid.Parse(reader["thread_pieces_gid"].ToString());
                            // These direct casts need a stored real value. A piece without a
                            // sizes2 row has a null diameter, so the cast throws and the load
                            // returns -1.
                            tr.pipe_diameter_dbl = (double)reader["pipe_diameter_dbl"];
                            tr.pipe_diameter_str = reader["pipe_diameter_str"].ToString();
                            // pipe_ep and end_prep both receive the piece's end prep.
                            tr.pipe_ep = reader["end_prep"].ToString();
                            tr.pipe_length_dbl = (double)reader["pipe_length_dbl"];
                            tr.pipe_length_str = len_str;
                            tr.pipe_schedule = reader["pipe_schedule"].ToString();
                            tr.pipe_type_gid = reader["pipe_type_gid"].ToString();
                            // pipe_part_no is assigned here, again below, and finally by
                            // loadPartNumber; the value left after loadPartNumber is the one kept.
                            tr.pipe_part_no = reader["pipe_part_no"].ToString();
                            tr.end_prep = reader["end_prep"].ToString();
                            tr.color_code = reader["color_name"].ToString();
                            // ref_num is the copy index, not a database value.
                            tr.ref_num = i.ToString();
                            tr.section_id = reader["section_id"].ToString();
                            tr.line_name = reader["line_name"].ToString();
                            tr.piece_id = reader["piece_id"].ToString();
                            tr.piece_name = reader["piece_name"].ToString();
                            tr.pipe_part_no = reader["line_name"].ToString();
                            tr.fit_name = reader["fit_name"].ToString();
                            tr.fitting = reader["fitting"].ToString();
                            tr.fit_sizes = reader["fit_sizes"].ToString();
                            tr.fit_make_on = reader["make_on"].ToString();
                            // The boxed values are unboxed as long before narrowing to int. IFNULL
                            // in the query guarantees that a value is there.
                            tr.fit_d1 = (int)((long)reader["d1"]);
                            tr.fit_d2 = (int)((long)reader["d2"]);
                            tr.fit_d3 = (int)((long)reader["d3"]);
                            tr.fit_d4 = (int)((long)reader["d4"]);
                            tr.fit_start_name = reader["fit_start_name"].ToString();
                            tr.fitting_start = reader["fitting_start"].ToString();
                            tr.fit_start_sizes = reader["fit_start_sizes"].ToString();
                            tr.fit_start_make_on = reader["makeon_start"].ToString();
                            tr.fit_start_d1 = (int)((long)reader["fit_start_d1"]);
                            tr.fit_start_d2 = (int)((long)reader["fit_start_d2"]);
                            tr.fit_start_d3 = (int)((long)reader["fit_start_d3"]);
                            tr.fit_start_d4 = (int)((long)reader["fit_start_d4"]);
                            tr.fit_second_name = reader["fit_second_name"].ToString();
                            tr.fitting_second = reader["fitting_second"].ToString();
                            tr.fit_second_sizes = reader["fit_second_sizes"].ToString();
                            tr.fit_second_make_on = reader["make_on"].ToString();
                            tr.fit_second_d1 = (int)((long)reader["fit_second_d1"]);
                            tr.fit_second_d2 = (int)((long)reader["fit_second_d2"]);
                            tr.fit_second_d3 = (int)((long)reader["fit_second_d3"]);
                            tr.fit_second_d4 = (int)((long)reader["fit_second_d4"]);
                            tr.piece_type = "T";
                            tr.notes = reader["notes"].ToString();
                            // Takes the id parsed above, or 0 when that parse failed.
                            tr.diameter_id = diameter_id;
                            tr.pipe_cat = reader["pipe_cat"].ToString();
                            tr.pipe_sub_cat = reader["pipe_sub_cat"].ToString();
                            // A null column reads as empty text, so each gid is parsed only when
                            // present and otherwise keeps its default.
                            if (reader["component_gid"].ToString() != "") tr.component_gid = Guid.Parse(reader["component_gid"].ToString());
                            if (reader["component_part_gid"].ToString() != "") tr.component_part_gid = Guid.Parse(reader["component_part_gid"].ToString());
                            if (reader["component_part_gid_start"].ToString() != "") tr.component_part_gid_start = Guid.Parse(reader["component_part_gid_start"].ToString());
                            if (reader["component_part_gid_second"].ToString() != "") tr.component_part_gid_second = Guid.Parse(reader["component_part_gid_second"].ToString());

                            // Four database lookups run for each copy: the pipe part number and
                            // the three fitting part numbers, so a row of quantity 6 runs 24
                            // queries. Their return codes are ignored, and a miss leaves
                            // placeholder or empty text instead of failing the load.
                            tr.loadPartNumber();
                            tr.loadFittingPartNumber("main");
                            tr.loadFittingPartNumber("start");
                            tr.loadFittingPartNumber("second");

                            // The piece is added before the schedule check, so when -1 is returned
                            // below the list already contains it.
                            tRawPipes.Add(tr);

                            // The schedule is the category type joined to the subcategory name.
                            // SQLite concatenation with a null gives null, so a missing category
                            // yields a blank schedule and the whole load returns -1.
                            if (string.IsNullOrWhiteSpace(tr.pipe_schedule))
                            {
                                reader.Close();
                                return -1;
                            }
                            // Counts pieces, not rows, so the return value equals the number of
                            // objects built.
                            rw_count++;
                        }
                        catch (Exception ex)
                        {
                            projOptimizer.opt_log("Load Threaded Pipes(1) error - " + ex.ToString(), "ERR");
                            reader.Close();
                            return -1;
                        }
                    }
                }
                reader.Close();
                return rw_count;

            }
            catch (Exception ex)
            {
                // Errors outside the per-piece block, such as a failing read, are logged here and
                // reported as -1.
                projOptimizer.opt_log("Load Threaded Pipes(2) error - " + ex.ToString(), "ERR");
                return -1;
            }
        }
        /// <summary>
        /// Reads non-deleted pieces with end prep TT and a length above 0 up to 12. Builds one
        /// Nipple per unit of quantity and attaches the catalogue nipple chosen for the pipe type.
        /// Returns the number built, 0 when no reader was created, or -1 after logging an error.
        /// nippleList is replaced only once the reader exists.
        /// </summary>
        public static int loadNipples(projOptimizer.eOptimizationType optimization_type)
        {
            int rw_count = 0;
            // The catalogue nipple comes from the pipe component's nipple_gid. Its d1 must equal
            // the piece's diameter id and its length must run from the piece length up to a
            // quarter more, so a piece of 4 matches catalogue lengths 4 to 4.25. Each extra
            // matching nipple or project-location part number row repeats the piece in the result.
            // COALESCE keeps the fitting dimensions non-null for GetInt32.
            string sql = @"WITH project_location AS (    SELECT location_gid FROM project LIMIT 1) select cat.type || '-' || spipe.name as pipe_sched_1,sc_fit.name as fit_name,sc_fit.short_name || '-' || comp_fit.name as fitting, part_fit.name as fit_sizes, sc_fit_start.name as fit_start_name,sc_fit_start.short_name || '-' || comp_fit_start.name as fitting_start, part_fit_start.name as fit_sizes_start, sc_fit_second.name as fit_second_name,sc_fit_second.short_name || '-' || comp_fit_second.name as fitting_second, part_fit_second.name as fit_sizes_second, tl.gid as line_gid, tp.gid as piece_gid, tl.qty as line_qty,tp.qty as piece_qty, tl.line_name, tp.piece_name, tp.piece_id,tp.section_id,tp.color_name, cat.name as pipe_cat,spipe.name as pipe_sched,cat.type as pipe_cat_type, tp.component_gid,tp.component_part_gid,tp.length,tp.diameter_id, sz.imperial_desc,sz.imperial_val as diameter,tp.make_on,tp.makeon_start,nip.name as nip_name, nip.short_name as nip_short_name, nip.d1, nip.d2, nip.d3, nip.d4, nip.available, nip.owner, nip.length as nip_len, nip.is_close_nipple,pn.part_number,(pn.size ||  ' ' || pn.class_name) as size_class_name, pn.owner, pn.location_gid, COALESCE(part_fit.d1, 0) as fit_d1,COALESCE(part_fit.d2, 0) as fit_d2,COALESCE(part_fit.d3, 0) as fit_d3,COALESCE(part_fit.d4, 0) as fit_d4, COALESCE(part_fit_start.d1, 0) as fit_start_d1,COALESCE(part_fit_start.d2, 0) as fit_start_d2,COALESCE(part_fit_start.d3, 0) as fit_start_d3,COALESCE(part_fit_start.d4, 0) as fit_start_d4, COALESCE(part_fit_second.d1, 0) as fit_second_d1,COALESCE(part_fit_second.d2, 0) as fit_second_d2,COALESCE(part_fit_second.d3, 0) as fit_second_d3,COALESCE(part_fit_second.d4, 0) as fit_second_d4 from ThreadLines tl inner join ThreadPieces tp on tl.gid = tp.line_gid and tp.deleted_at is null left join sizes2 sz on sz.id = tp.diameter_id left join components_pipe compP on compP.component_gid = tp.pipe_type_gid and compP.size_id = tp.diameter_id left join components comp1 on comp1.gid = compP.component_gid left join components comp2 on comp1.nipple_gid = comp2.gid left join components_parts nip on nip.component_gid = comp2.gid and (nip.length between tp.length and tp.length + .25) and nip.d1 = tp.diameter_id left join components_pipe cpipe on cpipe.component_gid = tp.pipe_type_gid and cpipe.size_id = tp.diameter_id left join components pipe on pipe.gid = cpipe.component_gid left join subcategory spipe on spipe.gid = pipe.subcategory_gid left join category cat on cat.gid = spipe.category_gid left join part_numbers pn on nip.gid = pn.component_part_gid and pn.location_gid = (SELECT location_gid FROM project_location) left join components comp_fit on comp_fit.gid = tp.component_gid left join subcategory sc_fit on sc_fit.gid = comp_fit.subcategory_gid left join components_parts part_fit on part_fit.gid = tp.component_part_gid left join components_parts part_fit_start on part_fit_start.gid = tp.component_part_gid_start left join components comp_fit_start on comp_fit_start.gid = part_fit_start.component_gid left join subcategory sc_fit_start on sc_fit_start.gid = comp_fit_start.subcategory_gid left join components_parts part_fit_second on part_fit_second.gid = tp.component_part_gid_second left join components comp_fit_second on comp_fit_second.gid = part_fit_second.component_gid left join subcategory sc_fit_second on sc_fit_second.gid = comp_fit_second.subcategory_gid where tl.deleted_at is null and tp.length <= 12 and tp.length > 0 and tp.end_prep = 'TT' ";
            if (optimization_type == projOptimizer.eOptimizationType.Standard)
            {
                // Standard: by line, then schedule, diameter and catalogue nipple length.
                sql = sql + "ORDER BY tl.line_name, pipe_sched_1, diameter, nip_len;";

            } else if (optimization_type == projOptimizer.eOptimizationType.ById)
            {
                // ById keeps line and piece order only.
                sql = sql + "ORDER BY tl.line_name, tp.piece_id;";

            } else if (optimization_type == projOptimizer.eOptimizationType.ByColor)
            {
                // ByColor puts color name ahead of the Standard keys.
                sql = sql + "ORDER BY tp.color_name, tl.line_name, pipe_sched_1, diameter, nip_len;";

            } else if (optimization_type == projOptimizer.eOptimizationType.ByColorById)
            {
                // ByColorById groups by color, then line and piece order. As in loadThreadedPipes,
                // any other value leaves the order unspecified.
                sql = sql + "ORDER BY tp.color_name, tl.line_name, tp.piece_id;";
            }
            // Declared outside the try so the outer catch can close it.
            SQLiteDataReader reader = null;
            try
            {
                // A null reader returns 0 and leaves the old nippleList untouched.
                reader = SqlUtils.reader(sql);
                if (reader == null) return 0;
                nippleList = new List<Nipple>();
                // Column ordinals are resolved once before the loop. A missing column name throws
                // here and the load returns -1 before any row is read.
                int line_gid_ord = reader.GetOrdinal("line_gid");
                int piece_gid_ord = reader.GetOrdinal("piece_gid");
                int line_qty_ord = reader.GetOrdinal("line_qty");
                int piece_qty_ord = reader.GetOrdinal("piece_qty");
                int line_name_ord = reader.GetOrdinal("line_name");
                int piece_name_ord = reader.GetOrdinal("piece_name");
                int piece_id_ord = reader.GetOrdinal("piece_id");
                int section_id_ord = reader.GetOrdinal("section_id");
                int color_name_ord = reader.GetOrdinal("color_name");
                int pipe_cat_ord = reader.GetOrdinal("pipe_cat");
                int pipe_sched_ord = reader.GetOrdinal("pipe_sched_1");
                int pipe_cat_type_ord = reader.GetOrdinal("pipe_cat_type");
                int length_ord = reader.GetOrdinal("length");
                int diameter_id_ord = reader.GetOrdinal("diameter_id");
                int diameter_ord = reader.GetOrdinal("diameter");
                int imperial_desc_ord = reader.GetOrdinal("imperial_desc");
                int make_on_ord = reader.GetOrdinal("make_on");
                int makeon_start_ord = reader.GetOrdinal("makeon_start");
                int nip_name_ord = reader.GetOrdinal("nip_name");
                int nip_short_name_ord = reader.GetOrdinal("nip_short_name");
                int is_close_nipple_ord = reader.GetOrdinal("is_close_nipple");
                int fitting_ord = reader.GetOrdinal("fitting");
                int fit_sizes_ord = reader.GetOrdinal("fit_sizes");
                int fit_d1_ord = reader.GetOrdinal("fit_d1");
                int fit_d2_ord = reader.GetOrdinal("fit_d2");
                int fit_d3_ord = reader.GetOrdinal("fit_d3");
                int fit_d4_ord = reader.GetOrdinal("fit_d4");
                int fitting_start_ord = reader.GetOrdinal("fitting_start");
                int fit_sizes_start_ord = reader.GetOrdinal("fit_sizes_start");
                int fit_start_d1_ord = reader.GetOrdinal("fit_start_d1");
                int fit_start_d2_ord = reader.GetOrdinal("fit_start_d2");
                int fit_start_d3_ord = reader.GetOrdinal("fit_start_d3");
                int fit_start_d4_ord = reader.GetOrdinal("fit_start_d4");
                int fitting_second_ord = reader.GetOrdinal("fitting_second");
                int fit_sizes_second_ord = reader.GetOrdinal("fit_sizes_second");
                int fit_second_d1_ord = reader.GetOrdinal("fit_second_d1");
                int fit_second_d2_ord = reader.GetOrdinal("fit_second_d2");
                int fit_second_d3_ord = reader.GetOrdinal("fit_second_d3");
                int fit_second_d4_ord = reader.GetOrdinal("fit_second_d4");
                while (reader.Read())
                {
                    // Quantities, length, diameter, ids and fitting dimensions are read without
                    // null checks, so a null there throws and ends the load with -1. Text columns
                    // fall back to empty strings instead.
                    int line_qty = reader.GetInt32(line_qty_ord);
                    int piece_qty = reader.GetInt32(piece_qty_ord);
                    // With line_qty 3 and piece_qty 2, the loop below adds six Nipple objects with
                    // identical values.
                    int total_qty = line_qty * piece_qty;
                    double length = reader.GetDouble(length_ord);
                    // Converted once per row, outside any try, so a conversion error ends the
                    // whole load with -1.
                    string len_str = convert.DoubleToFeetString(length);
                    int diameter_id = reader.GetInt32(diameter_id_ord);
                    Guid line_gid = reader.GetGuid(line_gid_ord);
                    Guid piece_gid = reader.GetGuid(piece_gid_ord);
                    string line_name = reader.IsDBNull(line_name_ord) ? string.Empty : reader.GetString(line_name_ord);
                    string piece_name = reader.IsDBNull(piece_name_ord) ? string.Empty : reader.GetString(piece_name_ord);
                    int piece_id = reader.GetInt32(piece_id_ord);
                    string section_id = reader.IsDBNull(section_id_ord) ? string.Empty : reader.GetString(section_id_ord);
                    string color_name = reader.IsDBNull(color_name_ord) ? string.Empty : reader.GetString(color_name_ord);
                    string pipe_cat = reader.IsDBNull(pipe_cat_ord) ? string.Empty : reader.GetString(pipe_cat_ord);
                    string pipe_sched = reader.IsDBNull(pipe_sched_ord) ? string.Empty : reader.GetString(pipe_sched_ord);
                    string pipe_cat_type = reader.IsDBNull(pipe_cat_type_ord) ? string.Empty : reader.GetString(pipe_cat_type_ord);
                    double diameter = reader.GetDouble(diameter_ord);
                    string diameter_str = reader.IsDBNull(imperial_desc_ord) ? string.Empty : reader.GetString(imperial_desc_ord);
                    string make_on = reader.IsDBNull(make_on_ord) ? string.Empty : reader.GetString(make_on_ord);
                    string makeon_start = reader.IsDBNull(makeon_start_ord) ? string.Empty : reader.GetString(makeon_start_ord);
                    string nip_name = reader.IsDBNull(nip_name_ord) ? string.Empty : reader.GetString(nip_name_ord);
                    string nip_short_name = reader.IsDBNull(nip_short_name_ord) ? string.Empty : reader.GetString(nip_short_name_ord);
                    // is_close_nipple is the only integer here that tolerates null; it becomes 0
                    // when no catalogue nipple matched.
                    int is_close_nipple = reader.IsDBNull(is_close_nipple_ord) ? 0 : reader.GetInt32(is_close_nipple_ord);
                    string fitting = reader.IsDBNull(fitting_ord) ? string.Empty : reader.GetString(fitting_ord);
                    string fit_sizes = reader.IsDBNull(fit_sizes_ord) ? string.Empty : reader.GetString(fit_sizes_ord);
                    int fit_d1 = reader.GetInt32(fit_d1_ord);
                    int fit_d2 = reader.GetInt32(fit_d2_ord);
                    int fit_d3 = reader.GetInt32(fit_d3_ord);
                    int fit_d4 = reader.GetInt32(fit_d4_ord);
                    string fitting_start = reader.IsDBNull(fitting_start_ord) ? string.Empty : reader.GetString(fitting_start_ord);
                    string fit_start_sizes = reader.IsDBNull(fit_sizes_start_ord) ? string.Empty : reader.GetString(fit_sizes_start_ord);
                    int fit_start_d1 = reader.GetInt32(fit_start_d1_ord);
                    int fit_start_d2 = reader.GetInt32(fit_start_d2_ord);
                    int fit_start_d3 = reader.GetInt32(fit_start_d3_ord);
                    int fit_start_d4 = reader.GetInt32(fit_start_d4_ord);
                    string fitting_second = reader.IsDBNull(fitting_second_ord) ? string.Empty : reader.GetString(fitting_second_ord);
                    string fit_second_sizes = reader.IsDBNull(fit_sizes_second_ord) ? string.Empty : reader.GetString(fit_sizes_second_ord);
                    int fit_second_d1 = reader.GetInt32(fit_second_d1_ord);
                    int fit_second_d2 = reader.GetInt32(fit_second_d2_ord);
                    int fit_second_d3 = reader.GetInt32(fit_second_d3_ord);
                    int fit_second_d4 = reader.GetInt32(fit_second_d4_ord);

                    // Each copy is a separate object with the same values; only its position in
                    // nippleList tells copies apart.
                    for (int i = 0; i < total_qty; i++)
                    {
                        try
                        {
                            Nipple nip = new Nipple();
                            nip.line_gid = line_gid;
                            nip.piece_gid = piece_gid;
                            nip.line_qty = line_qty;
                            nip.piece_qty = piece_qty;
                            nip.line_name = line_name;
                            nip.piece_name = piece_name;
                            nip.piece_id = piece_id;
                            nip.section_id = section_id;
                            nip.color_name = color_name;
                            nip.pipe_cat = pipe_cat;
                            nip.pipe_sched = pipe_sched;
                            nip.pipe_cat_type = pipe_cat_type;
                            nip.length = length;
                            nip.length_str = len_str;
                            nip.diameter_id = diameter_id;
                            nip.diameter = diameter;
                            nip.diameter_str = diameter_str;
                            nip.make_on = make_on;
                            nip.make_on_start = makeon_start;
                            nip.nip_name = nip_name;
                            nip.nip_short_name = nip_short_name;
                            nip.is_close_nipple = is_close_nipple;
                            nip.fitting = fitting;
                            nip.fit_sizes = fit_sizes;
                            nip.fit_d1 = fit_d1;
                            nip.fit_d2 = fit_d2;
                            nip.fit_d3 = fit_d3;
                            nip.fit_d4 = fit_d4;
                            nip.fitting_start = fitting_start;
                            nip.fit_start_sizes = fit_start_sizes;
                            nip.fit_start_d1 = fit_start_d1;
                            nip.fit_start_d2 = fit_start_d2;
                            nip.fit_start_d3 = fit_start_d3;
                            nip.fit_start_d4 = fit_start_d4;
                            nip.fitting_second = fitting_second;
                            nip.fit_second_sizes = fit_second_sizes;
                            nip.fit_second_d1 = fit_second_d1;
                            nip.fit_second_d2 = fit_second_d2;
                            nip.fit_second_d3 = fit_second_d3;
                            nip.fit_second_d4 = fit_second_d4;
                            // rw_count counts objects, so it is the sum of total_qty over all rows
                            // read.
                            nippleList.Add(nip);
                            rw_count++;
                        }
                        catch (Exception ex)
                        {
                            projOptimizer.opt_log("Load Nipples error - " + ex.ToString(), "ERR");
                            reader.Close();
                            return -1;
                        }
                    }
                }
                reader.Close();
                return rw_count;

            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Load Nipples error - " + ex.ToString(), "ERR");
                // Closed through the null-conditional operator because the failure may have
                // happened before a reader existed.
                reader?.Close();
                return -1;
            }
        }
        /// <summary>
        /// Same piece selection as loadNipples, but without the location CTE and without COALESCE
        /// on the fitting dimensions. It reads columns by name and parses text, and each failed
        /// parse of a fitting dimension or close-nipple flag becomes 0. Only Standard adds an ORDER
        /// BY. Its results go into the same nippleList, so calling it replaces what loadNipples
        /// built.
        /// </summary>
        public static int loadNipples_bak(projOptimizer.eOptimizationType optimization_type)
        {
            int rw_count = 0;
            string sql = "select cat.type || '-' || spipe.name as pipe_sched_1,sc_fit.name as fit_name,sc_fit.short_name || '-' || comp_fit.name as fitting, part_fit.name as fit_sizes, sc_fit_start.name as fit_start_name,sc_fit_start.short_name || '-' || comp_fit_start.name as fitting_start, part_fit_start.name as fit_sizes_start, sc_fit_second.name as fit_second_name,sc_fit_second.short_name || '-' || comp_fit_second.name as fitting_second, part_fit_second.name as fit_sizes_second, tl.gid as line_gid, tp.gid as piece_gid, tl.qty as line_qty,tp.qty as piece_qty, tl.line_name, tp.piece_name, tp.piece_id,tp.section_id,tp.color_name, cat.name as pipe_cat,spipe.name as pipe_sched,cat.type as pipe_cat_type, tp.component_gid,tp.component_part_gid,tp.length,tp.diameter_id, sz.imperial_desc,sz.imperial_val as diameter,tp.make_on,tp.makeon_start,nip.name as nip_name, nip.short_name as nip_short_name, nip.d1, nip.d2, nip.d3, nip.d4, nip.available, nip.owner,  nip.length as nip_len, nip.is_close_nipple,pn.part_number,(pn.size ||  ' ' || pn.class_name) as size_class_name, pn.owner, pn.location_gid, part_fit.d1 as fit_d1,part_fit.d2 as fit_d2,part_fit.d3 as fit_d3,part_fit.d4 as fit_d4 ,part_fit_start.d1 as fit_start_d1,part_fit_start.d2 as fit_start_d2,part_fit_start.d3 as fit_start_d3,part_fit_start.d4 as fit_start_d4  ,part_fit_second.d1 as fit_second_d1,part_fit_second.d2 as fit_second_d2,part_fit_second.d3 as fit_second_d3,part_fit_second.d4 as fit_second_d4  from ThreadLines tl inner join ThreadPieces tp on tl.gid = tp.line_gid and tp.deleted_at is null left join sizes2 sz on sz.id = tp.diameter_id left join components_pipe compP on compP.component_gid = tp.pipe_type_gid and compP.size_id = tp.diameter_id left join components comp1 on comp1.gid = compP.component_gid left join components comp2 on comp1.nipple_gid = comp2.gid left join components_parts nip on nip.component_gid = comp2.gid and(nip.length between tp.length and tp.length + .25) and nip.d1 = tp.diameter_id left join components_pipe cpipe on cpipe.component_gid = tp.pipe_type_gid and cpipe.size_id = tp.diameter_id left join components pipe on pipe.gid = cpipe.component_gid left join subcategory spipe on spipe.gid = pipe.subcategory_gid left join category cat on cat.gid = spipe.category_gid left join part_numbers pn on nip.gid = pn.component_part_gid and pn.location_gid = (select location_gid from project) left join components comp_fit on comp_fit.gid = tp.component_gid left join subcategory sc_fit on sc_fit.gid = comp_fit.subcategory_gid left join components_parts part_fit on part_fit.gid = tp.component_part_gid left join components_parts part_fit_start on part_fit_start.gid = tp.component_part_gid_start left join components comp_fit_start on comp_fit_start.gid = part_fit_start.component_gid left join subcategory sc_fit_start on sc_fit_start.gid = comp_fit_start.subcategory_gid left join components_parts part_fit_second on part_fit_second.gid = tp.component_part_gid_second left join components comp_fit_second on comp_fit_second.gid = part_fit_second.component_gid left join subcategory sc_fit_second on sc_fit_second.gid = comp_fit_second.subcategory_gid where tl.deleted_at is null and tp.length <= 12 and tp.length > 0 and tp.end_prep = 'TT' ";
            if (optimization_type == projOptimizer.eOptimizationType.Standard)
            {
                // Sorts on the raw subcategory alias pipe_sched rather than the combined
                // pipe_sched_1 used by loadNipples.
                sql = sql + "ORDER BY tl.line_name, pipe_sched, diameter, nip_len;";
            }
            try
            {
                SQLiteDataReader reader = SqlUtils.reader(sql);
                if (reader == null) return 0;
                nippleList = new List<Nipple>();
                while (reader.Read())
                {
                    int line_qty = int.Parse(reader["line_qty"].ToString());
                    int piece_qty = int.Parse(reader["piece_qty"].ToString());
                    int total_qty = line_qty * piece_qty;
                    string len_str = "0' 0";
                    int diameter_id = 0;
                    // Declared per row but assigned per copy, each inside its own try, so a null
                    // or non-numeric dimension becomes 0 instead of failing the row.
                    int fit_d1;
                    int fit_d2;
                    int fit_d3;
                    int fit_d4;
                    int fit_start_d1;
                    int fit_start_d2;
                    int fit_start_d3;
                    int fit_start_d4;
                    int fit_second_d1;
                    int fit_second_d2;
                    int fit_second_d3;
                    int fit_second_d4;
                    int is_close_nipple;
                    for (int i = 0; i < total_qty; i++)
                    {
                        try
                        {
                            len_str = convert.DoubleToFeetString((double)reader["length"]);
                        }
                        catch { }
                        try
                        {
                            diameter_id = int.Parse(reader["diameter_id"].ToString());
                        }
                        catch { }
                        try
                        {
                            // ToString of a database null gives empty text, which int.Parse
                            // rejects, so an absent fitting lands in the catch and becomes 0.
                            fit_d1 = int.Parse(reader["fit_d1"].ToString());
                        }
                        catch
                        {
                            fit_d1 = 0;
                        }
                        try
                        {
                            fit_d2 = int.Parse(reader["fit_d2"].ToString());
                        }
                        catch
                        {
                            fit_d2 = 0;
                        }
                        try
                        {
                            fit_d3 = int.Parse(reader["fit_d3"].ToString());
                        }
                        catch
                        {
                            fit_d3 = 0;
                        }
                        try
                        {
                            fit_d4 = int.Parse(reader["fit_d4"].ToString());
                        }
                        catch
                        {
                            fit_d4 = 0;
                        }
                        try
                        {
                            fit_start_d1 = int.Parse(reader["fit_start_d1"].ToString());
                        }
                        catch
                        {
                            fit_start_d1 = 0;
                        }
                        try
                        {
                            fit_start_d2 = int.Parse(reader["fit_start_d2"].ToString());
                        }
                        catch
                        {
                            fit_start_d2 = 0;
                        }
                        try
                        {
                            fit_start_d3 = int.Parse(reader["fit_start_d3"].ToString());
                        }
                        catch
                        {
                            fit_start_d3 = 0;
                        }
                        try
                        {
                            fit_start_d4 = int.Parse(reader["fit_start_d4"].ToString());
                        }
                        catch
                        {
                            fit_start_d4 = 0;
                        }
                        // is_close_nipple falls back to 0 in the same way.
                        try
                        {
                            is_close_nipple = int.Parse(reader["is_close_nipple"].ToString());
                        }
                        catch
                        {
                            is_close_nipple = 0;
                        }
                        try
                        {
                            Nipple nip = new Nipple();
                            nip.line_gid = Guid.Parse(reader["line_gid"].ToString());
                            nip.piece_gid = Guid.Parse(reader["piece_gid"].ToString());
                            nip.line_qty = line_qty;
                            nip.piece_qty = piece_qty;
                            nip.line_name = reader["line_name"].ToString();
                            nip.piece_name = reader["piece_name"].ToString();
                            // piece_id must parse as an integer; otherwise this copy fails and the
                            // whole load returns -1.
                            nip.piece_id = int.Parse(reader["piece_id"].ToString());
                            nip.section_id = reader["section_id"].ToString();
                            nip.color_name = reader["color_name"].ToString();
                            nip.pipe_cat = reader["pipe_cat"].ToString();
                            nip.pipe_sched = reader["pipe_sched_1"].ToString();
                            nip.pipe_cat_type = reader["pipe_cat_type"].ToString();
                            // Length and diameter are cast directly, so a null diameter from a
                            // missing size row also ends the load with -1.
                            nip.length = (double)reader["length"];
                            nip.length_str = len_str;
                            nip.diameter_id = diameter_id;
                            nip.diameter = (double)reader["diameter"];
                            nip.diameter_str = reader["imperial_desc"].ToString();
                            nip.make_on = reader["make_on"].ToString();
                            nip.make_on_start = reader["makeon_start"].ToString();
                            nip.nip_name = reader["nip_name"].ToString();
                            nip.nip_short_name = reader["nip_short_name"].ToString();
                            nip.is_close_nipple = is_close_nipple;
                            nip.fitting = reader["fitting"].ToString();
                            nip.fit_sizes = reader["fit_sizes"].ToString();
                            nip.fit_d1 = fit_d1;
                            nip.fit_d2 = fit_d2;
                            nip.fit_d3 = fit_d3;
                            nip.fit_d4 = fit_d4;
                            nip.fitting_start = reader["fitting_start"].ToString();
                            nip.fit_start_sizes = reader["fit_sizes_start"].ToString();
                            nip.fit_start_d1 = fit_start_d1;
                            nip.fit_start_d2 = fit_start_d2;
                            nip.fit_start_d3 = fit_start_d3;
                            nip.fit_start_d4 = fit_start_d4;
                            nip.fitting_second = reader["fitting_second"].ToString();
                            nip.fit_second_sizes = reader["fit_sizes_second"].ToString();
                            // TryParse sets the out value to 0 on failure, giving the second
                            // fitting the same fallback without try blocks.
                            int.TryParse(reader["fit_second_d1"].ToString(), out fit_second_d1);
                            int.TryParse(reader["fit_second_d2"].ToString(), out fit_second_d2);
                            int.TryParse(reader["fit_second_d3"].ToString(), out fit_second_d3);
                            int.TryParse(reader["fit_second_d4"].ToString(), out fit_second_d4);
                            nip.fit_second_d1 = fit_second_d1;
                            nip.fit_second_d2 = fit_second_d2;
                            nip.fit_second_d3 = fit_second_d3;
                            nip.fit_second_d4 = fit_second_d4;
                            nippleList.Add(nip);

                            rw_count++;
                        }
                        catch (Exception ex)
                        {
                            projOptimizer.opt_log("Load Nipples error - " + ex.ToString(), "ERR");
                            reader.Close();
                            return -1;
                        }
                    }
                }
                reader.Close();
                return rw_count;

            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Load Nipples error - " + ex.ToString(), "ERR");
                return -1;
            }
        }
        /// <summary>
        /// Builds the stock catalogue: one ThreadedFabStockPipe per distinct combination of pipe
        /// type, schedule, stock length, size, part number and diameter id used by any non-deleted
        /// piece, nipples included. Returns the count, 0 without a reader, or -1 after logging.
        /// threadedStockPipes is replaced once the reader exists.
        /// </summary>
        public static int loadThreadedStockPipes()
        {
            int rw_count = 0;
            // Within a schedule and diameter, the ORDER BY puts longer stock first, and
            // optimizeThreadFabPipes takes the first match. stock_length is the component's
            // pipe_length, and stock_length_ft divides it by 12. More than one project-location
            // part number for the same pipe part gives more than one entry.
            string sql = "select distinct pipe.gid as pipe_type_gid, pipe_cat.type || '-' || pipe_sub.name as pipe_schedule, pipe.pipe_length as stock_length,pipe.pipe_length / 12 as stock_length_ft,pipe_size.imperial_val as pipe_diameter_dbl,pipe_size.imperial_desc as pipe_diameter_str,pipe_pn.part_number as pipe_part_no,pipe.name as pipe_name,pipe_cat.name as pipe_cat, pipe_sub.name as pipe_sub_cat, pipe.pipe_end_prep as mill_run_identifier, (pipe_cat.type || '-' || pipe.name) as pipe_db_desc, tp.diameter_id from ThreadLines tl inner join ThreadPieces tp on tp.line_gid = tl.gid and tp.deleted_at is null left join sizes2 pipe_size on tp.diameter_id = pipe_size.id inner join components pipe on pipe.gid = tp.pipe_type_gid inner join components_pipe pipe_parts on pipe_parts.component_gid = pipe.gid and pipe_parts.size_id = tp.diameter_id left join part_numbers pipe_pn on pipe_pn.component_part_gid = pipe_parts.gid and pipe_pn.location_gid = (select location_gid from project) inner join subcategory pipe_sub on pipe_sub.gid = pipe.subcategory_gid left join category pipe_cat on pipe_cat.gid = pipe_sub.category_gid left join components fit on fit.gid = tp.component_gid left join components_parts fit_parts on fit_parts.gid = tp.component_part_gid where tl.deleted_at is null ORDER BY pipe_schedule, pipe_diameter_dbl DESC, stock_length DESC, tl.line_name, tp.piece_id;";
            try
            {
                // A null reader returns 0 and leaves the previous catalogue untouched.
                SQLiteDataReader reader = SqlUtils.reader(sql);
                if (reader == null) return 0;
                threadedStockPipes = new List<ThreadedFabStockPipe>();
                // Declared outside the row loop, so a failed conversion reuses the previous row's
                // string.
                string len_str = "0'0";
                while (reader.Read())
                {
                    try
                    {
                        ThreadedFabStockPipe tsp = new ThreadedFabStockPipe();
                        try
                        {
                            len_str = convert.DoubleToFeetString((double)reader["stock_length"]);
                        }
                        catch { }
                        // Cast directly, so a missing size row makes this entry fail and the load
                        // return -1.
                        tsp.pipe_diameter_dbl = (double)reader["pipe_diameter_dbl"];
                        tsp.pipe_diameter_str = reader["pipe_diameter_str"].ToString();
                        // pipe_length_dbl and stock_pipe_length_dbl get the same stock length; the
                        // optimizer reads the former as capacity.
                        tsp.pipe_length_dbl = (double)reader["stock_length"];
                        tsp.pipe_length_str = len_str;
                        tsp.pipe_schedule = reader["pipe_schedule"].ToString();
                        tsp.pipe_type_gid = reader["pipe_type_gid"].ToString();
                        tsp.pipe_part_no = reader["pipe_part_no"].ToString();
                        tsp.stock_pipe_length_dbl = (double)reader["stock_length"];
                        tsp.stock_pipe_length = reader["stock_length_ft"].ToString();
                        tsp.pipe_cat = reader["pipe_cat"].ToString();
                        // pipe_tab and pipe_type are both fixed to T for threaded stock.
                        tsp.pipe_tab = "T";
                        tsp.pipe_cat = reader["pipe_cat"].ToString();
                        tsp.pipe_sub_cat = reader["pipe_sub_cat"].ToString();
                        tsp.pipe_type = "T";
                        tsp.pipe_name = reader["pipe_name"].ToString();
                        tsp.pipe_db_desc = reader["pipe_db_desc"].ToString();
                        // diameter_id must parse as an integer, or the load ends with -1.
                        tsp.stock_pipe_diameter_id = int.Parse(reader["diameter_id"].ToString());
                        // Counts as pre-grooved after trimming and upper-casing, so a stored value
                        // of ' gg ' also qualifies.
                        tsp.is_pre_grooved = (reader["mill_run_identifier"].ToString().Trim().ToUpper() == "GG") ? true : false;

                        // Entries keep query order, which is the order the optimizer searches them
                        // in.
                        threadedStockPipes.Add(tsp);
                        rw_count++;
                    }
                    catch (Exception ex)
                    {
                        projOptimizer.opt_log("Load Threaded Stockpipes error - " + ex.ToString(), "ERR");
                        reader.Close();
                        return -1;
                    }
                }
                reader.Close();
                return rw_count;

            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Load Threaded Stockpipes error - " + ex.ToString(), "ERR");
                return -1;
            }
        }
        /// <summary>
        /// Inserts one opt_stock_pipes row per planned stock length in a single transaction on the
        /// shared connection, committing only after every insert succeeds. assignGuids must run
        /// first so each gid matches the opt_stock_pipe_gid of its pieces. On an error the
        /// transaction is disposed without commit, which rolls it back, and -1 is returned with
        /// stock_pipe_count unchanged.
        /// </summary>
        public static async Task<int> writeStockPipesAsync()
        {
            int entryCount = 0;
            string insertStockPipesSql = "insert into opt_stock_pipes(gid, diameter_dbl, diameter_str, pipe_stock_len, pipe_desc, part_no, color_code, cuts, created_at, pipe_schedule, scrap, pipe_stock_len_str, scrap_str, pipe_cat, pipe_sub_cat, pipe_type_gid, pipe_type, pipe_db_desc, used_len, used_len_str, diameter_id, is_pre_grooved) values(:gid, :diameter_dbl, :diameter_str, :pipe_stock_len, :pipe_desc, :part_no, :color_code, :cuts, :created_at, :pipe_schedule, :scrap, :pipe_stock_len_str, :scrap_str, :pipe_cat,:pipe_sub_cat, :pipe_type_gid, :pipe_type, :pipe_db_desc, :used_len, :used_len_str, :diameter_id, :is_pre_grooved)";
            try
            {
                // An empty plan writes nothing but still sets stock_pipe_count to 0. A null plan
                // list throws and returns -1.
                if (threadedFabricationList.Count > 0)
                {
                    using (SQLiteCommand command = new SQLiteCommand(table.vListComponentSqlConnections[0])) {
                        // All inserts below join this transaction, so the shared connection must
                        // already be open.
                        using (SQLiteTransaction insertTransaction = table.vListComponentSqlConnections[0].BeginTransaction())
                        {

                            foreach (ThreadedFabOptimizedStockPipe row in threadedFabricationList)
                            {
                                string stock_len_str = "0'0";
                                string av_len_str = "0'0";
                                string used_len_str = "0'0";
                                // Conversion failures keep the 0'0 defaults for all three strings.
                                try
                                {
                                    stock_len_str = convert.DoubleToFeetString((double)row.stock_length);
                                    av_len_str = convert.DoubleToFeetString((double)row.available_length);
                                    used_len_str = convert.DoubleToFeetString((double)row.used_length);
                                }
                                catch { }
                                // A new command per row, bound to the transaction, so each insert
                                // joins the same unit of work.
                                using (SQLiteCommand insertCommand = table.vListComponentSqlConnections[0].CreateCommand())
                                {
                                    insertCommand.Transaction = insertTransaction;
                                    insertCommand.CommandText = insertStockPipesSql;
                                    insertCommand.Parameters.Add(":gid", DbType.String).Value = row.gid;
                                    insertCommand.Parameters.Add(":diameter_dbl", DbType.String).Value = row.stock_diameter_dbl;
                                    insertCommand.Parameters.Add(":diameter_str", DbType.String).Value = row.stock_diameter_str;
                                    insertCommand.Parameters.Add(":pipe_stock_len", DbType.Double).Value = row.stock_length;
                                    insertCommand.Parameters.Add(":pipe_desc", DbType.String).Value = row.stock_pipe_sched;
                                    insertCommand.Parameters.Add(":part_no", DbType.String).Value = row.part_no;
                                    insertCommand.Parameters.Add(":color_code", DbType.String).Value = row.colorCode;
                                    // cuts, scrap and used length come from the derived properties
                                    // at write time, so the piece lists must not change between
                                    // optimizing and writing.
                                    insertCommand.Parameters.Add(":cuts", DbType.Int32).Value = row.cuts;
                                    // Local time, formatted with the current culture.
                                    insertCommand.Parameters.Add(":created_at", DbType.String).Value = DateTime.Now.ToString();
                                    insertCommand.Parameters.Add(":pipe_schedule", DbType.String).Value = row.stock_pipe_sched;
                                    insertCommand.Parameters.Add(":scrap", DbType.String).Value = row.available_length;
                                    insertCommand.Parameters.Add(":pipe_stock_len_str", DbType.String).Value = stock_len_str;
                                    insertCommand.Parameters.Add(":scrap_str", DbType.String).Value = av_len_str;
                                    insertCommand.Parameters.Add(":pipe_cat", DbType.String).Value = row.pipe_cat;
                                    insertCommand.Parameters.Add(":pipe_sub_cat", DbType.String).Value = row.pipe_sub_cat;
                                    insertCommand.Parameters.Add(":pipe_type", DbType.String).Value = row.pipe_type;
                                    insertCommand.Parameters.Add(":pipe_type_gid", DbType.String).Value = row.pipe_type_gid;
                                    insertCommand.Parameters.Add(":pipe_db_desc", DbType.String).Value = row.pipe_db_desc;
                                    insertCommand.Parameters.Add(":used_len", DbType.String).Value = row.used_length;
                                    insertCommand.Parameters.Add(":used_len_str", DbType.String).Value = used_len_str;
                                    insertCommand.Parameters.Add(":diameter_id", DbType.Int32).Value = row.stock_diameter_id;
                                    insertCommand.Parameters.Add(":is_pre_grooved", DbType.Int32).Value = row.is_pre_grooved ? 1 : 0;
                                    // Awaited one at a time, so inserts never overlap on the
                                    // shared connection.
                                    await insertCommand.ExecuteNonQueryAsync();

                                }
                                entryCount++;
                            }
                            insertTransaction.Commit();
                        }
                    }
                }
                // Set only after the commit, or to 0 when the plan is empty.
                stock_pipe_count = entryCount;
                return 0;


            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Threaded writeStockPipesAsync error - " + ex.ToString(), "ERR");
                return -1;
            }
        }
        /// <summary>
        /// Inserts one opt_pipe_pieces row for every piece placed on a planned stock length, in one
        /// transaction committed after the last insert; unplaced pieces are not written. Each row
        /// gets a new gid and points to its stock length through stock_pipe_gid, which assignGuids
        /// must have set. Returns 0 and sets pipe_piece_count on success, or -1 after logging, with
        /// the uncommitted transaction rolled back on dispose.
        /// </summary>
        public static async Task<int> writePipesPiecesAsync()
        {
            int entryCount = 0;
            string insertPipePiecesSql = "insert into opt_pipe_pieces(gid,opt_stock_pipe_gid,piece_length, piece_length_str, section_id, end_prep, fabricated, color_code, threadlines_gid,threadPieces_gid, created_at, fitting, fitting_sizes,fitting_start, fitting_start_sizes,fitting_second, fitting_second_sizes, fit_make_on,fit_start_make_on, line_name, piece_id, piece_name, piece_type, component_gid, component_part_gid, component_part_gid_start,component_part_gid_second,  fit_d1, fit_d2, fit_d3, fit_d4, fit_name, fit_start_d1, fit_start_d2, fit_start_d3, fit_start_d4, fit_start_name, fit_second_d1, fit_second_d2, fit_second_d3, fit_second_d4, fit_second_name, fitting_part_number, fitting_start_part_number, fitting_second_part_number) values(:gid, :opt_stock_pipe_gid, :piece_length, :piece_length_str, :section_id, :end_prep, :fabricated, :color_code, :threadlines_gid,:threadPieces_gid, :created_at, :fitting, :fitting_sizes,:fitting_start, :fitting_start_sizes,:fitting_second, :fitting_second_sizes, :fit_make_on,:fit_start_make_on, :line_name, :piece_id, :piece_name, :piece_type, :component_gid, :component_part_gid,:component_part_gid_start,:component_part_gid_second, :fit_d1, :fit_d2, :fit_d3, :fit_d4, :fit_name, :fit_start_d1, :fit_start_d2, :fit_start_d3, :fit_start_d4, :fit_start_name, :fit_second_d1, :fit_second_d2, :fit_second_d3, :fit_second_d4, :fit_second_name, :fitting_part_number, :fitting_start_part_number, :fitting_second_part_number);";
            try
            {
                if(threadedFabricationList.Count > 0)
                {
                    using (SQLiteCommand command = new SQLiteCommand(table.vListComponentSqlConnections[0]))
                    {
                        using (SQLiteTransaction insertTransaction = table.vListComponentSqlConnections[0].BeginTransaction())
                        {

                            // Walks stock lengths in plan order and the pieces of each in
                            // placement order.
                            foreach (ThreadedFabOptimizedStockPipe row in threadedFabricationList)
                            {
                                foreach(TRawPipe rp in row.fabPipePieces)
                                {
                                    // A new gid per written row, so calling the method twice
                                    // writes the same pieces again under different gids.
                                    Guid newPipePieceGid = Guid.NewGuid();
                                    string len_prs = "0' 0";
                                    try
                                    {
                                        len_prs = convert.DoubleToFeetString((double)rp.pipe_length_dbl);
                                    }
                                    catch { }
                                    using (SQLiteCommand insertCommand = table.vListComponentSqlConnections[0].CreateCommand())
                                    {
                                        insertCommand.Transaction = insertTransaction;
                                        insertCommand.CommandText = insertPipePiecesSql;
                                        insertCommand.Parameters.Add(":gid", DbType.String).Value = newPipePieceGid.ToString();
                                        // Link to the parent row from writeStockPipesAsync. It is
                                        // only valid when assignGuids ran after the last
                                        // optimization.
                                        insertCommand.Parameters.Add(":opt_stock_pipe_gid", DbType.String).Value = rp.stock_pipe_gid;
                                        insertCommand.Parameters.Add(":piece_length", DbType.Double).Value = rp.pipe_length_dbl;
                                        insertCommand.Parameters.Add(":piece_length_str", DbType.String).Value = len_prs;
                                        insertCommand.Parameters.Add(":section_id", DbType.String).Value = rp.section_id;
                                        insertCommand.Parameters.Add(":end_prep", DbType.String).Value = rp.end_prep;
                                        // Every piece is written as not yet fabricated, because
                                        // isFabricated in memory means placed, not built.
                                        insertCommand.Parameters.Add(":fabricated", DbType.Int32).Value = 0;
                                        insertCommand.Parameters.Add(":color_code", DbType.String).Value = rp.color_code;
                                        insertCommand.Parameters.Add(":threadlines_gid", DbType.String).Value = rp.thread_lines_gid.ToString();
                                        insertCommand.Parameters.Add(":threadPieces_gid", DbType.String).Value = rp.thread_pieces_gid.ToString();
                                        insertCommand.Parameters.Add(":created_at", DbType.String).Value = DateTime.Now.ToString();
                                        insertCommand.Parameters.Add(":fitting", DbType.String).Value = rp.fitting;
                                        insertCommand.Parameters.Add(":fitting_sizes", DbType.String).Value = rp.fit_sizes;
                                        insertCommand.Parameters.Add(":fit_d1", DbType.Int32).Value = rp.fit_d1;
                                        insertCommand.Parameters.Add(":fit_d2", DbType.Int32).Value = rp.fit_d2;
                                        insertCommand.Parameters.Add(":fit_d3", DbType.Int32).Value = rp.fit_d3;
                                        insertCommand.Parameters.Add(":fit_d4", DbType.Int32).Value = rp.fit_d4;
                                        insertCommand.Parameters.Add(":fit_name", DbType.String).Value = rp.fit_name;
                                        insertCommand.Parameters.Add(":fitting_start", DbType.String).Value = rp.fitting_start;
                                        insertCommand.Parameters.Add(":fitting_start_sizes", DbType.String).Value = rp.fit_start_sizes;
                                        insertCommand.Parameters.Add(":fit_start_d1", DbType.Int32).Value = rp.fit_start_d1;
                                        insertCommand.Parameters.Add(":fit_start_d2", DbType.Int32).Value = rp.fit_start_d2;
                                        insertCommand.Parameters.Add(":fit_start_d3", DbType.Int32).Value = rp.fit_start_d3;
                                        insertCommand.Parameters.Add(":fit_start_d4", DbType.Int32).Value = rp.fit_start_d4;
                                        insertCommand.Parameters.Add(":fit_start_name", DbType.String).Value = rp.fit_start_name;
                                        insertCommand.Parameters.Add(":fitting_second", DbType.String).Value = rp.fitting_second;
                                        insertCommand.Parameters.Add(":fitting_second_sizes", DbType.String).Value = rp.fit_second_sizes;
                                        insertCommand.Parameters.Add(":fit_second_d1", DbType.Int32).Value = rp.fit_second_d1;
                                        insertCommand.Parameters.Add(":fit_second_d2", DbType.Int32).Value = rp.fit_second_d2;
                                        insertCommand.Parameters.Add(":fit_second_d3", DbType.Int32).Value = rp.fit_second_d3;
                                        insertCommand.Parameters.Add(":fit_second_d4", DbType.Int32).Value = rp.fit_second_d4;
                                        insertCommand.Parameters.Add(":fit_second_name", DbType.String).Value = rp.fit_second_name;
                                        insertCommand.Parameters.Add(":fit_make_on", DbType.String).Value = rp.fit_make_on;
                                        insertCommand.Parameters.Add(":fit_start_make_on", DbType.String).Value = rp.fit_start_make_on;
                                        insertCommand.Parameters.Add(":line_name", DbType.String).Value = rp.line_name;
                                        insertCommand.Parameters.Add(":piece_id", DbType.String).Value = rp.piece_id;
                                        insertCommand.Parameters.Add(":piece_name", DbType.String).Value = rp.piece_name;
                                        insertCommand.Parameters.Add(":piece_type", DbType.String).Value = rp.piece_type;
                                        insertCommand.Parameters.Add(":component_gid", DbType.String).Value = rp.component_gid.ToString();
                                        insertCommand.Parameters.Add(":component_part_gid", DbType.String).Value = rp.component_part_gid.ToString();
                                        insertCommand.Parameters.Add(":component_part_gid_start", DbType.String).Value = rp.component_part_gid_start.ToString();
                                        insertCommand.Parameters.Add(":component_part_gid_second", DbType.String).Value = rp.component_part_gid_second.ToString();
                                        // Part numbers from loadFittingPartNumber, or the
                                        // placeholder or empty text it left.
                                        insertCommand.Parameters.Add(":fitting_part_number", DbType.String).Value = rp.fitting_part_number;
                                        insertCommand.Parameters.Add(":fitting_start_part_number", DbType.String).Value = rp.fitting_start_part_number;
                                        insertCommand.Parameters.Add(":fitting_second_part_number", DbType.String).Value = rp.fitting_second_part_number;
                                        await insertCommand.ExecuteNonQueryAsync();

                                    }
                                    // Counts piece rows: a plan of 3 stock lengths holding 2, 3
                                    // and 1 pieces gives 6.
                                    entryCount++;



                                }
                            }
                            // Committed only after every piece; an earlier exception leaves no
                            // rows from this call in the table.
                            insertTransaction.Commit();
                        }
                    }
                }

                // Set only on success, after the commit, or to 0 for an empty plan.
                pipe_piece_count = entryCount;
                return 0;


            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Threaded writePipesPiecesAsync error - " + ex.ToString(), "ERR");
                return -1;
            }
        }
        /// <summary>
        /// Builds a comma-separated list of the distinct pipe_sub_cat values in threadedStockPipes,
        /// in first-seen order. Catalogue sub-categories A, B, A give "A, B". Returns an empty
        /// string when the catalogue is null or empty.
        /// </summary>
        public static string getPipeTypes() { 
            string retVal = "";
            int cnt = 0;
            if(threadedStockPipes != null && threadedStockPipes.Count > 0)
            {
                foreach(ThreadedFabStockPipe tfsp in threadedStockPipes)
                {
                    // Each candidate is checked against the string built so far, split on the same
                    // comma-space separator that joins it.
                    if (!retVal.Split(new[] { ", " }, StringSplitOptions.None).Contains(tfsp.pipe_sub_cat))
                    {
                        // cnt only tells whether a separator is needed before the next value.
                        if(cnt == 0)
                        {
                            retVal = tfsp.pipe_sub_cat;
                            cnt++;
                        } else
                        {
                            retVal = retVal + ", " + tfsp.pipe_sub_cat;
                            cnt++;
                        }
                    }
                }
            }
            // Rebuilt from the current catalogue on every call, so it reflects the last
            // loadThreadedStockPipes.
            return retVal;
        }
        /// <summary>
        /// Gives every planned stock length a new gid and copies it to each piece on it as
        /// stock_pipe_gid, which ties together the rows from the two write methods. It must run
        /// after optimizeThreadFabPipes and before either write. Running it again replaces every
        /// gid. Returns -1 after logging when the plan list is null.
        /// </summary>
        public static int assignGuids()
        {
            try
            {
                Guid tempGuid;
                // Visits every stock length in the plan, including lengths already given a gid by
                // an earlier call.
                foreach(ThreadedFabOptimizedStockPipe item in threadedFabricationList)
                {
                    tempGuid = Guid.NewGuid();
                    item.gid = tempGuid;
                    if(tempGuid != Guid.Empty)
                    {
                        foreach(TRawPipe ti in item.fabPipePieces)
                        {
                            // Every piece on this stock length receives the same parent gid.
                            ti.stock_pipe_gid = item.gid;
                            tempGuid = Guid.NewGuid();
                        }
                    }
                }
                return 0;
            } catch(Exception ex)
            {
                projOptimizer.opt_log("Assign Threaded Guids error - " + ex.ToString(), "ERR");
                return -1;
            }
        }
    }
}
