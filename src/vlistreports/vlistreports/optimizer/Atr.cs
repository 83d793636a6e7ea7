/*
 * Builds a cutting plan for threaded rod hanger parts from the project's SQLite data and writes it
 * back into the opt_atr tables. The load methods fill the static lists: loadJobRods reads the rod
 * pieces each hanger line needs, splits any piece longer than its stock rod and counts couplings
 * for the joins; loadStockRods seeds one empty stock rod per distinct stock row; loadStuds reads
 * stud parts. optimizeRods then places each piece on a matching stud, into a stock rod with room
 * left, or on new stock rods. The write methods run last and persist the rods, their pieces, the
 * studs and the couplings, each in one transaction.
 */
using Atalasoft.PdfDoc;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Documents;
using vListReports.reports.common;
using static vListReports.reports.common.table;

namespace vListReports.optimizer
{
    /// <summary>
    /// All state lives in static lists shared by the load, optimize and write methods, so one run
    /// must load before it optimizes and optimize before it writes; a second run replaces the lists
    /// as each load method rebuilds them.
    /// </summary>
    internal class Atr
    {
        /// <summary>
        /// One coupling that joins two rod pieces; it is loaded as a catalog row by
        /// loadAvailableRodCouplings and cloned into used_rod_couplings, with a count, once per
        /// diameter.
        /// </summary>
        public class RodCoupling
        {
            public string cat_name { get; set; }
            public int e_type { get; set; }
            public string type { get; set; }
            public string component_name { get; set; }
            public int component_type { get; set; }
            public string subcat_name { get; set; }
            public string category_gid { get; set; }
            public string component_part_name { get; set; }
            /// <summary>
            /// Matched against a rod piece's diameter_id in AddRodCouplings.
            /// </summary>
            public int d1 { get; set; }
            public string location_gid { get; set; }
            public string part_number { get; set; }
            /// <summary>
            /// Starts at zero, goes to 1 when the entry is cloned into used_rod_couplings and rises
            /// by one for each later join of the same diameter.
            /// </summary>
            public int qty_needed { get; set; }
            /// <summary>
            /// Assigned only on the clones in used_rod_couplings, from the first piece that needed
            /// that coupling.
            /// </summary>
            public string color_name { get; set; }
            /// <summary>
            /// Joins the component part name and the component name with a space; writeRodCouplings
            /// stores it as the raw material description.
            /// </summary>
            public string description
            {
                get
                {
                    return component_part_name + " " + component_name;
                }
            }
        }



        /// <summary>
        /// One stock rod that pieces are cut from; stock_length is its full length and
        /// hanger_rod_pieces holds the pieces assigned to it.
        /// </summary>
        public class AtrFabRod
        {
            public string hanger_name { get; set; }
            public Guid fab_rod_gid { get; set; }
            public int component_type { get; set; }
            public string component_name { get; set; }
            public string common_name { get; set; }
            public string description { get; set; }
            public string diameter_str { get; set; }
            public string part_number { get; set; }
            public int diameter_id { get; set; }
            public double stock_length { get; set; }
            public string color { get; set; }
            /// <summary>
            /// Stays null until init runs, and the length properties below read it, so every rod
            /// must pass through init before use.
            /// </summary>
            public List<AtrHangerRod> hanger_rod_pieces { get; set; }

            /// <summary>
            /// Gives the rod a fresh id and an empty piece list; it has no failing path and always
            /// returns 0, which its callers check for.
            /// </summary>
            public int init()
            {
                fab_rod_gid = Guid.NewGuid();
                hanger_rod_pieces = new List<AtrHangerRod>();
                return 0;
            }

            /// <summary>
            /// Recomputed on every read by summing the pieces: stock 120 with pieces of 70 and 40
            /// gives 120 - 110 = 10 left.
            /// </summary>
            public double available_len
            {
                get
                {
                    double used_length = 0;
                    foreach (var hanger_rod in hanger_rod_pieces)
                    {
                        used_length += hanger_rod.hanger_len;
                    }
                    return stock_length - used_length;
                }
            }

            /// <summary>
            /// Same sum as available_len without the subtraction; writeAtr skips rods where it is
            /// zero, that is, rods with no pieces.
            /// </summary>
            public double used_length
            {
                get
                {
                    double used_length = 0;
                    foreach (var hanger_rod in hanger_rod_pieces)
                    {
                        used_length += hanger_rod.hanger_len;
                    }
                    return used_length;
                }
            }

            /// <summary>
            /// Only writeAtrPieces increases this, by one for each piece shorter than the stock
            /// length.
            /// </summary>
            public int cuts { get; set; }
        }

        /// <summary>
        /// One rod piece a hanger line needs, made by loadJobRods as one object per unit of
        /// quantity and, for long rods, per stock-length segment.
        /// </summary>
        public class AtrHangerRod
        {
            public string line_name { get; set; }
            public Guid line_gid { get; set; }
            /// <summary>
            /// Holds the row's whole quantity (line qty times hanger qty), not this piece's share;
            /// each unit already has its own object.
            /// </summary>
            public int qty { get; set; }
            public string part_number { get; set; }
            public string part_name { get; set; }
            public int diameter_id { get; set; }
            public string diameter_str { get; set; }
            public double stock_len { get; set; }
            /// <summary>
            /// Length of this single piece; loadJobRods keeps it at or below stock_len by splitting
            /// longer rods.
            /// </summary>
            public double hanger_len { get; set; }
            public string hanger_len_str { get; set; }
            public int component_type { get; set; }
            public string common_name { get; set; }
            public string color_name { get; set; }
            /// <summary>
            /// Set once a piece lands on a stud or a stock rod; optimizeFabRods skips pieces
            /// already set, so a repeated run does not place them twice.
            /// </summary>
            public bool is_fabricated { get; set; }
            public string description { get; set; }
            public string hanger_name { get; set; }

        }

        /// <summary>
        /// A stud part; entries in stud_parts come from the catalog, entries in atr_job_studs are
        /// copies tied to the hanger line that used them.
        /// </summary>
        public class AtrStud
        {
            public Guid line_gid { get; set; }
            public string line_name { get; set; }
            public string part_number { get; set; }
            public string comp_name { get; set; }
            public Guid component_part_gid { get; set; }
            public string stud_name { get; set; }
            public int diameter_id { get; set; }
            /// <summary>
            /// loadStuds never assigns this field, so it stays 0 on catalog studs and on the copies
            /// made from them.
            /// </summary>
            public int d1 { get; set; }
            public double length { get; set; }
            /// <summary>
            /// loadStuds never assigns this either; writeAtrStuds formats its own length text from
            /// length.
            /// </summary>
            public string length_str { get; set; }
            public string color_name { get; set; }
        }

        /// <summary>
        /// Set by writeAtr and writeAtrPieces to the number of rows they inserted;
        /// fab_stud_pieces_count below is set the same way by writeAtrStuds.
        /// </summary>
        public static int fab_rods_count { get; set; }
        public static int fab_rod_pieces_count { get; set; }

        public static int fab_stud_pieces_count { get; set; }

        /// <summary>
        /// Filled by loadJobRods with pieces ordered longest first, then walked by optimizeFabRods
        /// in that order.
        /// </summary>
        public static List<AtrHangerRod> atr_job_rods;
        /// <summary>
        /// Starts with the unused stock rods from loadStockRods; CreateNewFabricatedRods appends to
        /// it while optimizing.
        /// </summary>
        public static List<AtrFabRod> fab_rods;

        /// <summary>
        /// atr_job_studs is rebuilt by optimizeRods on each call; stud_parts is the catalog read by
        /// loadStuds.
        /// </summary>
        public static List<AtrStud> atr_job_studs;
        public static List<AtrStud> stud_parts;

        /// <summary>
        /// available_rod_couplings is the catalog read by loadAvailableRodCouplings;
        /// used_rod_couplings is reset by loadJobRods and counted by AddRodCouplings.
        /// </summary>
        public static List<RodCoupling> available_rod_couplings;
        public static List<RodCoupling> used_rod_couplings;

        /// <summary>
        /// Doubles each single quote so a configured value can sit inside a quoted SQL literal;
        /// null becomes an empty string.
        /// </summary>
        private static string sqlQuote(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Reads every rod piece on fabricated hanger lines and expands it into one AtrHangerRod
        /// per unit and per stock-length segment. It returns the number of pieces, 0 when the
        /// reader is null, or -1 after logging any failure. It also resets used_rod_couplings and
        /// reloads the coupling catalog, so it has to run before anything reads those lists.
        /// </summary>
        public static int loadJobRods()
        {
            // True only for a full stock-length segment cut from a longer rod; such a segment
            // needs a coupling to join it to the next one.
            bool split = false;

            //New query to accommodate different part number location
            string sql = @"WITH project_location AS (
    SELECT location_gid FROM project LIMIT 1
),
part_numbers_lookup AS (
    SELECT 
        pn.component_part_gid,
        pn.part_number,
        CASE 
            WHEN pn.location_gid = (SELECT location_gid FROM project_location) THEN 1
            WHEN pn.location_gid = '" + sqlQuote(config_vList.VikingLocation) + @"' THEN 2
            ELSE 3
        END as priority
    FROM part_numbers pn
    WHERE pn.location_gid IN ((SELECT location_gid FROM project_location), '" + sqlQuote(config_vList.VikingLocation) + @"')
)
select COALESCE(
    (SELECT part_number FROM part_numbers_lookup 
     WHERE component_part_gid = COALESCE(p.gid, pp.gid) 
     ORDER BY priority LIMIT 1), 
    'NoPartNumber') as part_no, h.qty as line_qty, hp.qty as hanger_qty, COALESCE(c.name, ppc.name) as part_name, hp.diameter_id, COALESCE(p.length, ppc.pipe_length) as stock_len, hp.length as hanger_len, hp.length_str as hanger_len_str, COALESCE(c.component_type, ppc.component_type) as component_type, COALESCE(cat.e_type, ppcat.e_type) as e_type, iif(COALESCE(cat.e_type, ppcat.e_type)='1' or COALESCE(cat.e_type, ppcat.e_type)='2' or COALESCE(cat.e_type, ppcat.e_type)='10', COALESCE(p.name, ppc.name)||' '|| COALESCE(sc.short_name, ppsc.short_name)||'-'||COALESCE(c.name, ppc.name), iif(hp.part_gid !='' and (COALESCE(ppcat.e_type, cat.e_type) == '3' or COALESCE(ppcat.e_type, cat.e_type) == '4' or COALESCE(ppcat.e_type, cat.e_type) == '5' or COALESCE(ppcat.e_type, cat.e_type) == '6'), COALESCE(pps.imperial_desc, s.imperial_desc) || ' '||COALESCE(ppcat.type, cat.type)||'-'||COALESCE(ppc.name, c.name), iif(COALESCE(ptCat.e_type, cat.e_type) == '3' or COALESCE(ptCat.e_type, cat.e_type) == '4' or COALESCE(ptCat.e_type, cat.e_type) == '5' or COALESCE(ptCat.e_type, cat.e_type) == '6', COALESCE(ptCat.type, cat.type)||'-'||COALESCE(ptC.name, c.name), COALESCE(ptc.name, p.name, ppc.name)))) as common_name, COALESCE(s.imperial_desc, '') as diameter_str, h.line_name, h.color_name, h.gid as line_gid, hp.takeout_b,  CASE WHEN COALESCE(c.component_type, ppc.component_type) = 0 THEN COALESCE(s.imperial_desc,'') || ' ' ||ppcat.type || '-' || ppc.name WHEN COALESCE(c.component_type, ppc.component_type) = 11  THEN p.name || '-' || ptc.name WHEN COALESCE(c.component_type, ppc.component_type) = 3 THEN COALESCE(s.imperial_desc,'') || '-' || COALESCE(c.name, ppc.name) WHEN COALESCE(c.component_type, ppc.component_type) = 10 THEN  COALESCE(s.imperial_desc,'') || '-' || ptc.name ELSE 'NoDesc' END AS descr, hlc_subcat.name as hanger_name
from HangerParts hp 
left join HangerLines h on h.gid = hp.hanger_line_gid and h.deleted_at is null 
left join components hlc on hlc.gid = h.hanger_kit_gid 
left join subcategory hlc_subcat on hlc.subcategory_gid = hlc_subcat.gid
left join components_parts p on p.gid = hp.part_gid 
left join components c on c.gid = p.component_gid 
left join subcategory sc on sc.gid = c.subcategory_gid 
left join category cat on cat.gid = sc.category_gid 
left join components_pipe pp on pp.gid = hp.part_gid 
left join components ppc on ppc.gid = pp.component_gid 
left join subcategory ppsc on ppsc.gid = ppc.subcategory_gid 
left join category ppcat on ppcat.gid = ppsc.category_gid 
left join sizes2 pps on pp.size_id = pps.id 
left join components ptC on ptC.gid = hp.component_gid 
left join subcategory ptS on ptS.gid = ptC.subcategory_gid 
left join category ptCat on ptCat.gid = ptS.category_gid 
left join sizes2 s on hp.diameter_id = s.id 
where hp.deleted_at is null and h.fabricate_hanger = 1 and (c.component_type in (3,10,11) or pp.gid is not null) 
order by hanger_len desc;
";

            // The query takes each part number from the project's location first and from the
            // configured location second, or 'NoPartNumber' if neither has one. It keeps undeleted
            // parts on lines with fabricate_hanger = 1 whose part is of component type 3, 10 or 11
            // or is a pipe part. A deleted or missing line leaves h null and fails that filter.
            // Rows come longest first, which lets the first-fit placement in optimizeFabRods pack
            // long pieces first.
            System.Data.IDataReader reader = null;
            try
            {
                // A null reader counts as nothing to load, and the lists below are then left as
                // they were.
                reader = SqlUtils.reader(sql);
                if (reader is null)
                {
                    return 0;
                }

                // Both lists are rebuilt here, so pieces and coupling counts from an earlier load
                // are dropped.
                atr_job_rods = new List<AtrHangerRod>();
                used_rod_couplings = new List<RodCoupling>();

                // The catalog must be loaded before the row loop, because AddRodCouplings looks up
                // couplings in it; a count of 0 or -1 turns coupling counting off for this load.
                int rolCnt = loadAvailableRodCouplings();

                while (reader.Read())
                {
                    // Quantities that are null or not numeric fall back to 1 through the empty
                    // catches below.
                    int line_qty = 1;
                    int ske_qty = 1;
                    try
                    {
                        line_qty = int.Parse(reader["line_qty"].ToString());
                    }
                    catch { }

                    try
                    {
                        ske_qty = int.Parse(reader["hanger_qty"].ToString());
                    }
                    catch { }
                    split = false;
                    // Example: a line qty of 3 and a hanger qty of 2 makes 6 passes, each adding
                    // its own piece; a quantity of 0 adds none.
                    int qty = line_qty * ske_qty;
                    string len_str = "0' 0";
                    // Each pass reads the same row again, so every unit gets identical pieces.
                    for (int i = 0; i < qty; i++)
                    {
                        // The casts unbox the column values, so a value that is not a boxed double
                        // throws, and the outer catch returns -1.
                        if ((double)reader["hanger_len"] <= (double)reader["stock_len"])
                        {
                            try
                            {
                                // If formatting fails, the text from the previous pass or the "0'
                                // 0" default stays in place.
                                len_str = ((double)reader["hanger_len"]).DoubleToFeetString();
                            }
                            catch { }
                            try
                            {
                                // Unlike the split branch below, this branch parses line_gid,
                                // diameter_id and component_type directly, so a null there throws
                                // and ends the load with -1; common_name here takes the descr
                                // column.
                                var rod = new AtrHangerRod
                                {
                                    line_name = reader["line_name"].ToString(),
                                    line_gid = Guid.Parse(reader["line_gid"].ToString()),
                                    qty = qty,
                                    part_number = reader["part_no"].ToString(),
                                    part_name = reader["part_name"].ToString(),
                                    diameter_id = int.Parse(reader["diameter_id"].ToString()),
                                    diameter_str = reader["diameter_str"].ToString(),
                                    stock_len = (double)reader["stock_len"],
                                    hanger_len = (double)reader["hanger_len"],
                                    hanger_len_str = len_str,
                                    component_type = int.Parse(reader["component_type"].ToString()),
                                    common_name = reader["descr"].ToString(),
                                    color_name = reader["color_name"].ToString(),
                                    description = reader["descr"].ToString(),
                                    hanger_name = reader["hanger_name"].ToString()
                                };
                                atr_job_rods.Add(rod);
                            }
                            catch (Exception ex)
                            {
                                // The reader is closed before returning, because this return skips
                                // the close at the end of the method.
                                projOptimizer.opt_log("Load ATR Rods error - " + ex.ToString(), "ERR");
                                reader.Close();
                                return -1;
                            }
                        }
                        else
                        {
                            // The remaining length to cut and the length of the current segment;
                            // both start at the full rod length.
                            double hanger_rod_len = (double)reader["hanger_len"];
                            double hanger_rod_len2 = (double)reader["hanger_len"];
                            // Example: a 25 rod with stock 10 gives segments of 10 (split), 10
                            // (split) and 5 (not split), so two couplings. A 20 rod gives 10
                            // (split) and 10 (not split, since 10 is not greater than 10), so one
                            // coupling: n segments need n - 1 couplings.
                            while (hanger_rod_len > 0)
                            {
                                try
                                {
                                    // The comparison uses stock_len as a double cast; a stock_len
                                    // of zero or less with a positive hanger length gives an empty
                                    // piece, which ends the load with -1 below.
                                    if (hanger_rod_len > (double)reader["stock_len"])
                                    {
                                        len_str = ((double)reader["stock_len"]).DoubleToFeetString();
                                        // A full stock length is cut and more rod remains, so this
                                        // segment must be joined to the next.
                                        hanger_rod_len2 = (double)reader["stock_len"];
                                        split = true;
                                    }
                                    else
                                    {
                                        len_str = hanger_rod_len.DoubleToFeetString();
                                        hanger_rod_len2 = hanger_rod_len;
                                        split = false;
                                    }
                                }
                                catch { }

                                try
                                {
                                    var hanger_rod = new AtrHangerRod 
                                    {
                                        line_name = reader["line_name"]?.ToString() ?? string.Empty,
                                        line_gid = reader["line_gid"] != DBNull.Value ? Guid.Parse(reader["line_gid"].ToString()) : Guid.Empty,
                                        qty = qty,
                                        part_number = reader["part_no"]?.ToString() ?? string.Empty,
                                        part_name = reader["part_name"]?.ToString() ?? string.Empty,
                                        diameter_id = reader["diameter_id"] != DBNull.Value ? Convert.ToInt32(reader["diameter_id"]) : 0,
                                        diameter_str = reader["diameter_str"]?.ToString() ?? string.Empty,
                                        stock_len = reader["stock_len"] != DBNull.Value ? Convert.ToDouble(reader["stock_len"]) : 0,
                                        hanger_len = hanger_rod_len2,
                                        hanger_len_str = len_str,
                                        component_type = reader["component_type"] != DBNull.Value ? Convert.ToInt32(reader["component_type"]) : 0,
                                        common_name = reader["common_name"]?.ToString() ?? string.Empty,
                                        color_name = reader["color_name"]?.ToString() ?? string.Empty,
                                        description = reader["descr"]?.ToString() ?? string.Empty,
                                        hanger_name = reader["hanger_name"]?.ToString() ?? string.Empty
                                    };
                                    // The check runs after the object is built but before it is
                                    // added, so a non-positive segment is never stored and the
                                    // outer while loop cannot spin on it.
                                    if (hanger_rod_len2 <= 0)
                                    {
                                        throw new InvalidOperationException("Stock length must be greater than zero");
                                    }
                                    atr_job_rods.Add(hanger_rod);
                                    // Couplings are counted only while the catalog holds entries;
                                    // AddRodCouplings is called without byColor, so it counts one
                                    // entry per diameter.
                                    if (split && rolCnt > 0)
                                    {
                                        AddRodCouplings(hanger_rod.diameter_id, hanger_rod.color_name);
                                    }
                                    // Subtracts the segment just stored; the while loop stops once
                                    // nothing remains.
                                    hanger_rod_len += -hanger_rod_len2;
                                }
                                catch (Exception ex)
                                {
                                    projOptimizer.opt_log("Load ATR Rods error - " + ex.ToString(), "ERR");
                                    reader.Close();
                                    return -1;
                                }
                            }
                        }
                    }
                }
                reader.Close();
                // Returns the number of pieces after expansion, not the number of query rows.
                return atr_job_rods.Count;

            }
            catch (Exception ex)
            {
                // This catch handles failures outside the per-piece handlers, such as a failing
                // query or a cast in the row loop.
                projOptimizer.opt_log("Load Threaded Pipes(2) error - " + ex.ToString(), "ERR");
                reader?.Close();
                return -1;
            }
        }

        /// <summary>
        /// Seeds fab_rods with one empty stock rod for each distinct row of part number, qty,
        /// names, diameter, stock length, type and color on fabricated hanger lines. It returns the
        /// count, 0 for a null reader, or -1 after logging. Its filter keeps only parts of
        /// component type 3, 10 or 11, so pipe parts get no seed rod here.
        /// </summary>
        public static int loadStockRods()
        {

            //New query to accommodate different part number location
            string sql = "WITH project_location AS ( " +
            "    SELECT location_gid FROM project LIMIT 1 " +
            "), part_numbers_lookup AS ( " +
            "    SELECT  " +
            "        pn.component_part_gid, " +
            "        pn.part_number, " +
            "        pn.location_gid, " +
            "        CASE  " +
            "            WHEN pn.location_gid = (SELECT location_gid FROM project_location) THEN 1 " +
            "            WHEN pn.location_gid = '" + sqlQuote(config_vList.VikingLocation) + "' THEN 2 " +
            "            ELSE 3 " +
            "        END as priority " +
            "    FROM part_numbers pn " +
            "    WHERE pn.location_gid IN ((SELECT location_gid FROM project_location), '" + sqlQuote(config_vList.VikingLocation) + "') " +
            ") " +
            "select distinct  " +
            "    COALESCE( " +
            "        (SELECT part_number  " +
            "         FROM part_numbers_lookup  " +
            "         WHERE component_part_gid = p.gid  " +
            "         ORDER BY priority LIMIT 1), " +
            "         'NoPartNumber' ) as part_no " +
            ", hp.qty, c.name as component_name, hp.diameter_id, p.length as stock_len, c.component_type, cat.e_type, iif(cat.e_type = '1' or cat.e_type = '2' or cat.e_type = '10', p.name || ' ' || sc.short_name || '-' || c.name, iif(hp.part_gid != '' and (ppcat.e_type == '3' or ppcat.e_type == '4' or ppcat.e_type == '5' or ppcat.e_type == '6'), pps.imperial_desc || ' ' || ppcat.type || '-' || ppc.name, iif(ptCat.e_type == '3' or ptCat.e_type == '4' or ptCat.e_type == '5' or ptCat.e_type == '6', ptCat.type || '-' || ptC.name, COALESCE(ptc.name, p.name)))) as common_name, COALESCE(s.imperial_desc, '') as diameter_str, h.color_name from HangerParts hp left join HangerLines h on h.gid = hp.hanger_line_gid and h.deleted_at is null left join components_parts p on p.gid = hp.part_gid left join components c on c.gid = p.component_gid left join subcategory sc on sc.gid = c.subcategory_gid left join category cat on cat.gid = sc.category_gid left join components_pipe pp on pp.gid = hp.part_gid left join components ppc on ppc.gid = pp.component_gid left join subcategory ppsc on ppsc.gid = ppc.subcategory_gid left join category ppcat on ppcat.gid = ppsc.category_gid left join sizes2 pps on pp.size_id = pps.id left join components ptC on ptC.gid = hp.component_gid left join subcategory ptS on ptS.gid = ptC.subcategory_gid left join category ptCat on ptCat.gid = ptS.category_gid left join sizes2 s on hp.diameter_id = s.id where c.component_type in("
                    + 3 + "," + 10 + "," + 11 + ") and h.fabricate_hanger = 1 and hp.deleted_at is null;";

            try
            {
                // Part numbers follow the same location priority as in loadJobRods: the project's
                // location, then the configured location, then 'NoPartNumber'.
                var reader = SqlUtils.reader(sql);

                if (reader is null)
                {
                    return 0;
                }

                // Replacing the list drops every rod from an earlier run, including any made by
                // CreateNewFabricatedRods.
                fab_rods = new List<AtrFabRod>();

                while (reader.Read())
                {
                    try
                    {
                        // stock_len is unboxed as a double, and diameter_id and component_type are
                        // parsed from text, so a null in any of them lands in the catch and
                        // returns -1.
                        var fab_rod = new AtrFabRod
                        {
                            diameter_id = int.Parse(reader["diameter_id"].ToString()),
                            part_number = reader["part_no"].ToString(),
                            stock_length = (double)reader["stock_len"],
                            component_name = reader["component_name"].ToString(),
                            common_name = reader["common_name"].ToString(),
                            diameter_str = reader["diameter_str"].ToString(),
                            color = reader["color_name"].ToString(),
                            component_type = int.Parse(reader["component_type"].ToString())
                        };
                        // init gives the rod its id and its empty piece list; without it the
                        // length properties would fail on a null list.
                        if (fab_rod.init() == 0)
                        {
                            fab_rods.Add(fab_rod);
                        }
                        else
                        {
                            projOptimizer.opt_log("Rod initialize error", "ERR");
                            return -1;
                        }
                    }
                    catch (Exception ex)
                    {
                        projOptimizer.opt_log("Load ATR Stock Rods error - " + ex.ToString(), "ERR");
                        reader.Close();
                        return -1;
                    }
                }
                reader.Close();
                // These rods have no pieces yet; writeAtr only writes the ones that receive pieces
                // during optimization.
                return fab_rods.Count;

            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Load Stock Rods error - " + ex.ToString(), "ERR");
                return -1;
            }
        }

        /// <summary>
        /// Loads every part of one fixed coupling component into available_rod_couplings and
        /// returns the count, 0 for a null reader, or -1 after logging. loadJobRods calls it and
        /// uses the count to decide whether couplings are counted at all.
        /// </summary>
        public static int loadAvailableRodCouplings()
        {
            //New query to accommodate different part number location

            string sql = "WITH project_location AS ( " +
            "    SELECT location_gid FROM project LIMIT 1 " +
            "), part_numbers_lookup AS ( " +
            "    SELECT  " +
            "        pn.component_part_gid, " +
            "        pn.part_number, " +
            "        CASE  " +
            "            WHEN pn.location_gid = (SELECT location_gid FROM project_location) THEN 1 " +
            "            WHEN pn.location_gid = '" + sqlQuote(config_vList.VikingLocation) + "' THEN 2 " +
            "            ELSE 3 " +
            "        END as priority " +
            "    FROM part_numbers pn " +
            "    WHERE pn.location_gid IN ((SELECT location_gid FROM project_location), '" + sqlQuote(config_vList.VikingLocation) + "') " +
            ") " +
            "select cat.name as cat_name, cat.e_type, cat.type, c.name as component_name, c.component_type, sc.name as subcat_name, sc.category_gid, cp.name as component_part_name, cp.d1, pn.location_gid, " +
            "COALESCE( " +
            "    (SELECT part_number " +
            "     FROM part_numbers_lookup " +
            "     WHERE component_part_gid = cp.gid " +
            "     ORDER BY priority LIMIT 1), " +
            "     'NoPartNumber' " +
            ") as part_number " +
            "from components c inner join subcategory sc on sc.gid = c.subcategory_gid inner join category cat on cat.gid = sc.category_gid left join components_parts cp on cp.component_gid = c.gid left join part_numbers pn on pn.component_part_gid = cp.gid where c.gid = 'c94744e5-ec35-48c9-9a3c-2355566148c8';";
            try
            {
                // The left join to part_numbers gives one row per part number record, so a part
                // listed at several locations appears once per record, each with the part number
                // picked by location priority.
                var reader = SqlUtils.reader(sql);

                if (reader is null)
                {
                    return 0;
                }

                // Rebuilt on every call; AddRodCouplings scans it in this order and takes the
                // first match on diameter.
                available_rod_couplings = new List<RodCoupling>();

                while (reader.Read())
                {
                    try
                    {
                        var rol = new RodCoupling();
                        rol.cat_name = reader["cat_name"].ToString();
                        rol.e_type = int.Parse(reader["e_type"].ToString());
                        rol.type = reader["type"].ToString();
                        rol.component_name = reader["component_name"].ToString();
                        rol.component_type = int.Parse(reader["component_type"].ToString());
                        rol.subcat_name = reader["subcat_name"].ToString();
                        rol.category_gid = reader["category_gid"].ToString();
                        rol.component_part_name = reader["component_part_name"].ToString();
                        // A null d1 fails int.Parse, which logs and ends the load with -1, and
                        // loadJobRods then counts no couplings.
                        rol.d1 = int.Parse(reader["d1"].ToString());
                        rol.location_gid = reader["location_gid"].ToString();
                        rol.part_number = reader["part_number"].ToString();
                        available_rod_couplings.Add(rol);
                    }
                    catch (Exception ex)
                    {
                        projOptimizer.opt_log("Load ATR Available Rod Couplings error - " + ex.ToString(), "ERR");
                        reader.Close();
                        return -1;
                    }
                }
                reader.Close();
                // The count only tells loadJobRods whether couplings exist; no diameter check
                // happens here.
                return available_rod_couplings.Count;
            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Load ATR Available Rod Couplings error - " + ex.ToString(), "ERR");
                return -1;
            }
        }

        /// <summary>
        /// Loads the stud parts of one fixed component into stud_parts and returns 0 on success,
        /// even when no rows come back, or -1 after logging. Only parts with a part number at the
        /// project's location or at the configured location are kept, and a part with both appears
        /// twice.
        /// </summary>
        public static int loadStuds()
        {
            // Sorting by diameter and then length makes TryUseStud, which takes the first exact
            // match, pick the earliest row.
            string sql3 = "select comp.name as comp_name, c.name as stud_name, p.part_number,c.length, c.d1 as diameter_id, c.gid as components_parts_gid from components_parts c left join components comp on comp.gid = c.component_gid left join subcategory sc on sc.gid = comp.subcategory_gid left join category cat on cat.gid = sc.category_gid left join part_numbers p on p.component_part_gid = c.gid where c.component_gid = 'c0da5ed0-e998-4c35-ae10-dfb6479823c4' and(p.location_gid = (select location_gid from project) or p.location_gid = '" + sqlQuote(config_vList.VikingLocation) + "') order by diameter_id, c.length;";

            try
            {
                var reader = SqlUtils.reader(sql3);

                if (reader is null)
                {
                    return 0;
                }
                // Replaces the catalog, so studs from an earlier load are dropped.
                stud_parts = new List<AtrStud>();

                while (reader.Read())
                {
                    try
                    {
                        // This block only formats text that is never stored, so a failure here is
                        // ignored and the row is still read below.
                        double hlen = (double)reader["length"];
                        string len_str = hlen.DoubleToFeetString();
                    }
                    catch { }
                    try
                    {
                        // stud_name and the other text columns go through ToString; length must
                        // unbox as a double and the gid must parse, or the load returns -1.
                        var stud = new AtrStud
                        {
                            stud_name = reader["stud_name"].ToString(),
                            comp_name = reader["comp_name"].ToString(),
                            part_number = reader["part_number"].ToString(),
                            length = (double)reader["length"],
                            diameter_id = int.Parse(reader["diameter_id"].ToString()),
                            component_part_gid = Guid.Parse(reader["components_parts_gid"].ToString())
                        };
                        stud_parts.Add(stud);
                    }
                    catch (Exception ex)
                    {
                        projOptimizer.opt_log("Load ATR Studs error - " + ex.ToString(), "ERR");
                        reader.Close();
                        return -1;
                    }
                }
                reader.Close();
                // Callers get 0 here on success, not the number of studs loaded.
                return 0;
            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Load Atr Studs error - " + ex.ToString(), "ERR");
                return -1;
            }
        }
       
        /// <summary>
        /// Entry point of the optimization: it clears the stud assignments and runs
        /// optimizeFabRods, or returns 0 with a message when there are no pieces or no seeded stock
        /// rods.
        /// </summary>
        public static int optimizeRods(bool byColor)
        {
            // Reset before the empty check, so even a run with nothing to optimize leaves an empty
            // stud list for writeAtrStuds.
            atr_job_studs = new List<AtrStud>();
            // Needs loadJobRods and loadStockRods to have run and found rows; with no seeded stock
            // rods nothing is placed, even though new rods could be made.
            if (atr_job_rods == null || atr_job_rods.Count == 0 || fab_rods == null || fab_rods.Count == 0)
            {
                projOptimizer.opt_log("No rods to optimize", "MSG");
                return 0;
            }

            // Returns 0 on success or -1 if placement threw.
            return optimizeFabRods(byColor);
        }

        /// <summary>
        /// Places every unplaced piece in list order (longest first after loadJobRods): on a
        /// matching stud when studs are enabled and the piece is of the ATR component type, else
        /// into the first stock rod with room, else onto new stock rods. It returns 0, or -1 after
        /// logging an exception, which leaves the pieces handled so far placed.
        /// </summary>
        public static int optimizeFabRods(bool byColor)
        {
            try
            {
                foreach (var hanger_rod in atr_job_rods)
                {
                    // Pieces placed by an earlier call stay where they were.
                    if (hanger_rod.is_fabricated) continue;

                    // Try to use studs first
                    if (projOptimizer.doStuds && hanger_rod.component_type == (int)Components.eComponentType.ATR)
                    {
                        // A stud replaces the piece entirely, so the piece is not added to any
                        // stock rod.
                        if (TryUseStud(hanger_rod))
                            continue;
                    }

                    // Try to fit into existing rods
                    if (TryFitIntoExistingRod(hanger_rod, byColor))
                        continue;

                    // If we couldn't use a stud or fit into an existing rod, create a new one(s)
                    CreateNewFabricatedRods(hanger_rod);
                }
                // 0 means every piece went through placement; it does not mean every piece was
                // placed.
                return 0;
            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("optimizeATR error - " + ex.ToString(), "ERR");
                return -1;
            }
        }

        /// <summary>
        /// Looks for a catalog stud with the same diameter and exactly the same length as the
        /// piece. On a match it records a line-specific copy in atr_job_studs, marks the piece
        /// placed and returns true.
        /// </summary>
        private static bool TryUseStud(AtrHangerRod hanger_rod)
        {
            if (stud_parts == null || stud_parts.Count == 0)
                return false;

            foreach (var stud in stud_parts)
            {
                // The lengths are compared as doubles with ==, so only an exact match counts: a
                // stud of 12 will not take a piece of 11.999.
                if (stud.diameter_id == hanger_rod.diameter_id && hanger_rod.hanger_len == stud.length)
                {
                    // length_str and d1 are copied from catalog fields that loadStuds never
                    // assigns, so the copy carries their defaults.
                    var new_stud = new AtrStud
                    {
                        line_gid = hanger_rod.line_gid,
                        line_name = hanger_rod.line_name,
                        color_name = hanger_rod.color_name,
                        comp_name = stud.comp_name,
                        stud_name = stud.stud_name,
                        part_number = stud.part_number,
                        length = stud.length,
                        length_str = stud.length_str,
                        diameter_id = stud.diameter_id,
                        d1 = stud.d1,
                        component_part_gid = stud.component_part_gid
                    };

                    atr_job_studs.Add(new_stud);
                    // Marking the piece placed keeps the later steps in optimizeFabRods from also
                    // giving it a stock rod.
                    hanger_rod.is_fabricated = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds the piece to the first stock rod that matches on part number, diameter and, when
        /// byColor is set, color regardless of case, and has enough free length. Example: stock 120
        /// holding 70 takes a 40 (50 free), but then refuses a 30 (10 free), which goes to another
        /// rod.
        /// </summary>
        private static bool TryFitIntoExistingRod(AtrHangerRod hanger_rod, bool byColor)
        {
            if (fab_rods == null || fab_rods.Count == 0)
                return false;

            // First fit: the first rod with the same part number and diameter, color when required,
            // and enough free length takes the piece, even if a tighter fit exists later in the list.
            foreach (var raw_rod in fab_rods)
            {
                if (raw_rod.part_number == hanger_rod.part_number &&
                    raw_rod.diameter_id == hanger_rod.diameter_id &&
                    (!byColor || string.Equals(raw_rod.color, hanger_rod.color_name, StringComparison.OrdinalIgnoreCase)) &&
                    raw_rod.available_len >= hanger_rod.hanger_len)
                {
                    // Adding the piece lowers available_len at once, since that property sums the
                    // pieces on every read.
                    raw_rod.hanger_rod_pieces.Add(hanger_rod);
                    // Each new piece overwrites the rod's description, so the rod keeps the
                    // description of the last piece placed on it.
                    raw_rod.description = hanger_rod.description;
                    hanger_rod.is_fabricated = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Starts new stock rods for a piece that found no stud or room. A piece that fits the
        /// stock goes onto one new rod. A longer piece is cut into stock-length segments, each on
        /// its own new rod. No couplings are counted for these segments.
        /// </summary>
        private static void CreateNewFabricatedRods(AtrHangerRod hanger_rod)
        {
            // Create rods based on stock length and piece length
            double aLen = hanger_rod.hanger_len;
            // The stock length comes from the piece itself, so the new rod takes the stock length
            // of that piece's part.
            double sLen = hanger_rod.stock_len;
            // Pieces from loadJobRods are never longer than their stock, so they always go through
            // this branch.
            if (aLen <= sLen)
            {
                // The hanger rod fits into one stock rod, use the full length of the hanger rod
                AtrFabRod raw_rod = CreateFabRod(hanger_rod);
                if (raw_rod != null)
                {
                    // The new rod holds only this piece, so its leftover length is open to later
                    // pieces through TryFitIntoExistingRod.
                    raw_rod.hanger_rod_pieces.Add(hanger_rod);
                    raw_rod.description = hanger_rod.description;
                    fab_rods.Add(raw_rod);
                    hanger_rod.is_fabricated = true;
                }
            }
            else
            {
                // Each pass takes min(aLen, sLen), so a positive stock length is needed for aLen
                // to shrink. Example: 25 with stock 10 makes new rods holding 10, 10 and 5.
                while(aLen > 0)
                {
                    // The hanger rod will not fit into one stock rod, so we need to cut stock rods to fit
                    double remainingPieceLen = Math.Min(aLen, sLen);
                    // The segment is a new piece object; the original piece goes on no rod and
                    // only gets marked placed below.
                    AtrHangerRod hanger_rod2 = new AtrHangerRod
                    {
                        line_name = hanger_rod.line_name,
                        line_gid = hanger_rod.line_gid,
                        qty = hanger_rod.qty,
                        part_number = hanger_rod.part_number,
                        part_name = hanger_rod.part_name,
                        diameter_id = hanger_rod.diameter_id,
                        diameter_str = hanger_rod.diameter_str,
                        stock_len = hanger_rod.stock_len,
                        hanger_len = remainingPieceLen,
                        hanger_len_str = remainingPieceLen.DoubleToFeetString(),
                        component_type = hanger_rod.component_type,
                        common_name = hanger_rod.common_name,
                        color_name = hanger_rod.color_name,
                        description = hanger_rod.description,
                        is_fabricated = false
                    };

                    AtrFabRod new_rod = CreateFabRod(hanger_rod2);
                    if (new_rod != null)
                    {
                        new_rod.hanger_rod_pieces.Add(hanger_rod2);
                        fab_rods.Add(new_rod);
                    }
                    // Subtracting the segment length is what ends the loop once the whole piece is
                    // covered.
                    aLen -= remainingPieceLen;
                }
                // The original piece is marked placed even if a CreateFabRod call returned null
                // and a segment was dropped.
                hanger_rod.is_fabricated = true; // All required pieces have been created
            }
        }

        /// <summary>
        /// Makes a new stock rod with the piece's part, stock length, diameter, color and names;
        /// the piece's part_name becomes the rod's component_name. It returns the rod after init,
        /// or null if init reports a failure.
        /// </summary>
        private static AtrFabRod CreateFabRod(AtrHangerRod hanger_rod)
        {
            var new_fab_rod = new AtrFabRod
            {
                part_number = hanger_rod.part_number,
                stock_length = hanger_rod.stock_len,
                diameter_id = hanger_rod.diameter_id,
                color = hanger_rod.color_name,
                common_name = hanger_rod.common_name,
                diameter_str = hanger_rod.diameter_str,
                component_name = hanger_rod.part_name,
                component_type = hanger_rod.component_type,
                description = hanger_rod.description,
                hanger_name = hanger_rod.hanger_name
            };

            // Without init the rod would have an empty id and a null piece list.
            if (new_fab_rod.init() == 0)
            {
                return new_fab_rod;
            }

            return null;
        }


        /// <summary>
        /// Adds one coupling for a joint of the given diameter. An entry in used_rod_couplings with
        /// that diameter, and the same color when byColor is set, gets its count raised; otherwise
        /// the first catalog coupling with that diameter is cloned with a count of 1. A diameter
        /// with no catalog coupling is only logged. It returns 0, or -1 after logging an exception.
        /// </summary>
        public static int AddRodCouplings(int diameter_id, string color, bool byColor = false)
        {
            bool color_chk = false;
            try
            {
                // With byColor left false, as loadJobRods calls it, joints of diameter 5 in red
                // and then blue share one entry with qty_needed 2 and color red, the first color
                // seen.
                foreach (var rc in used_rod_couplings)
                {

                    if (rc.d1 == diameter_id)
                    {
                        // Color is compared regardless of case, and only when byColor is true.
                        if (!byColor || (String.Equals(rc.color_name, color, StringComparison.OrdinalIgnoreCase)))
                        {
                            rc.qty_needed++;
                            color_chk = true;
                            break;
                        }
                    }
                }

                if (!color_chk)
                {
                    // Only the first catalog row with the diameter is used, even if more rows
                    // match.
                    foreach (var arc in available_rod_couplings)
                    {
                        if (arc.d1 == diameter_id)
                        {
                            var rc = new RodCoupling();
                            rc.cat_name = arc.cat_name;
                            rc.e_type = arc.e_type;
                            rc.type = arc.type;
                            rc.component_name = arc.component_name;
                            rc.component_type = arc.component_type;
                            rc.component_part_name = arc.component_part_name;
                            rc.d1 = arc.d1;
                            rc.category_gid = arc.category_gid;
                            rc.part_number = arc.part_number;
                            rc.location_gid = arc.location_gid;
                            rc.subcat_name = arc.subcat_name;
                            // A new clone starts at zero, so this makes its count 1 for the joint
                            // that created it.
                            rc.qty_needed++;
                            rc.color_name = color;
                            used_rod_couplings.Add(rc);
                            color_chk = true;
                            break;
                        }
                    }
                }
                // A missing coupling is logged but still returns 0, so loadJobRods carries on.
                if (!color_chk) { projOptimizer.opt_log("Unable to find rod coupling for diameter_id " + diameter_id, "ERR"); }
                return 0;
            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("AddRodCouplings error - " + ex.ToString(), "ERR");
                return -1;
            }

        }

        /// <summary>
        /// Writes one opt_atr row per stock rod holding at least one piece, all in a single
        /// transaction on the first component connection. It returns 0 and sets fab_rods_count, or
        /// logs and returns -1; on a failure the using block disposes the uncommitted transaction.
        /// </summary>
        public async static Task<int> writeAtr()
        {
            int cnt = 0;
            string sql = "insert into opt_atr(fab_rod_gid, component_name, common_name, component_type, diameter_str, part_number, diameter_id, stock_length, color, piece_count, available_len, cuts, scrap,scrap_str, used_len, used_len_str, created_at)" +
                " values(:fab_rod_gid, :component_name, :common_name, :component_type, :diameter_str, :part_number, :diameter_id, :stock_length, :color, :piece_count, :available_len, :cuts, :scrap,:scrap_str, :used_len, :used_len_str, :created_at)";
            try
            {
                // Only the commands made with CreateCommand below join the transaction; each row
                // gets a fresh command with its own parameters.
                using (var insertCommand = new SQLiteCommand(vListComponentSqlConnections[0]))
                using (var insertTransaction = vListComponentSqlConnections[0].BeginTransaction())
                {

                    foreach (var fr in fab_rods)
                    {
                        // Seeded stock rods that got no pieces are skipped, so only rods in use
                        // are written.
                        if (fr.used_length <= (double)0)
                        {
                            continue;
                        }
                        string len_str = "0'0";
                        string len_str2 = "0'0";

                        // The number of pieces cut from this rod, which is what piece_count
                        // records.
                        int piece_cnt = fr.hanger_rod_pieces.Count();

                        try
                        {
                            // The stock length text is replaced on the next line, so len_str ends
                            // up as the leftover length; if formatting throws, the default text
                            // stays.
                            len_str = fr.stock_length.DoubleToFeetString();
                            len_str = ((double)fr.available_len).DoubleToFeetString();
                            len_str2 = ((double)fr.used_length).DoubleToFeetString();
                        }
                        catch { }
                        using (var insertCommand2 = vListComponentSqlConnections[0].CreateCommand())
                        {
                            insertCommand2.Transaction = insertTransaction;
                            insertCommand2.CommandText = sql;
                            insertCommand2.Parameters.Add(":fab_rod_gid", System.Data.DbType.String).Value = fr.fab_rod_gid;
                            insertCommand2.Parameters.Add(":component_name", System.Data.DbType.String).Value = fr.component_name;
                            // The common_name column receives the rod's description, which is the
                            // description of the last piece placed on it.
                            insertCommand2.Parameters.Add(":common_name", System.Data.DbType.String).Value = fr.description;
                            insertCommand2.Parameters.Add(":component_type", System.Data.DbType.Int32).Value = fr.component_type;
                            insertCommand2.Parameters.Add(":diameter_str", System.Data.DbType.String).Value = fr.diameter_str;
                            insertCommand2.Parameters.Add(":part_number", System.Data.DbType.String).Value = fr.part_number;
                            insertCommand2.Parameters.Add(":diameter_id", System.Data.DbType.Int32).Value = fr.diameter_id;
                            insertCommand2.Parameters.Add(":stock_length", System.Data.DbType.Double).Value = fr.stock_length;
                            insertCommand2.Parameters.Add(":color", System.Data.DbType.String).Value = fr.color;
                            insertCommand2.Parameters.Add(":piece_count", System.Data.DbType.Int32).Value = piece_cnt;
                            insertCommand2.Parameters.Add(":available_len", System.Data.DbType.String).Value = fr.available_len;
                            // The cut count is set only by writeAtrPieces, so it reaches this
                            // table only if writeAtrPieces ran before this method.
                            insertCommand2.Parameters.Add(":cuts", System.Data.DbType.Int32).Value = fr.cuts;
                            // Scrap is the unused length left on the rod: stock 120 with pieces of
                            // 70 and 40 stores 10.
                            insertCommand2.Parameters.Add(":scrap", System.Data.DbType.String).Value = (double)fr.available_len;
                            insertCommand2.Parameters.Add(":scrap_str", System.Data.DbType.String).Value = len_str;
                            insertCommand2.Parameters.Add(":used_len", System.Data.DbType.String).Value = (double)fr.used_length;
                            insertCommand2.Parameters.Add(":used_len_str", System.Data.DbType.String).Value = len_str2;
                            insertCommand2.Parameters.Add(":created_at", System.Data.DbType.String).Value = DateTime.Now.ToString();
                            await insertCommand2.ExecuteNonQueryAsync();
                        }
                        cnt += 1;
                    }


                    // The commit happens only after every rod row is added, so the rows land all
                    // together or, on an error, not at all.
                    insertTransaction.Commit();
                }
                // Counts the rows written, which excludes rods with no pieces.
                fab_rods_count = cnt;
                return 0;
            }

            catch (Exception ex)
            {
                projOptimizer.opt_log("writeAtr writeAsync error - " + ex.ToString(), "ERR");
                return -1;
            }
        }

        /// <summary>
        /// Writes one opt_atr_pieces row per piece on every stock rod, tagged with the rod's id,
        /// and counts the cuts on each rod along the way. It returns 0 and sets
        /// fab_rod_pieces_count, or logs and returns -1.
        /// </summary>
        public async static Task<int> writeAtrPieces()
        {

            int cnt = 0;

            string sql = @"insert into opt_atr_pieces(fab_rod_gid, line_gid, line_name, part_number, part_name, diameter_id, diameter_str, stock_len, hanger_len, hanger_len_str, component_type, common_name, color_name, created_at) 
                    values(:fab_rod_gid, :line_gid, :line_name, :part_number, :part_name, :diameter_id, :diameter_str, :stock_len, :hanger_len, :hanger_len_str, :component_type, :common_name, :color_name, :created_at)";

            try
            {
                // With no stock rods no transaction is opened, and the count below becomes 0.
                if (fab_rods.Count > 0)
                {
                    using (var insertCommand = new SQLiteCommand(vListComponentSqlConnections[0]))
                    using (var insertTransaction = vListComponentSqlConnections[0].BeginTransaction())
                    {
                        foreach (var fr in fab_rods)
                        {

                            foreach (var hr in fr.hanger_rod_pieces)
                            {
                                string len_str = "0'0";
                                // A piece as long as the stock uses the whole rod and needs no
                                // cut; a shorter one needs one. Stock 120 with pieces of 70 and 40
                                // gets 2 cuts. The count adds to what is already there, so each
                                // call raises it again.
                                if (hr.hanger_len < hr.stock_len)
                                {
                                    fr.cuts++;
                                }
                                try
                                {
                                    len_str = hr.hanger_len.DoubleToFeetString();
                                }
                                catch { }
                                using (var insertCommand2 = vListComponentSqlConnections[0].CreateCommand())
                                {
                                    insertCommand2.Transaction = insertTransaction;
                                    insertCommand2.CommandText = sql;
                                    // The rod id ties each piece row to its opt_atr row written by
                                    // writeAtr.
                                    insertCommand2.Parameters.Add(":fab_rod_gid", System.Data.DbType.String).Value = fr.fab_rod_gid;
                                    insertCommand2.Parameters.Add(":line_gid", System.Data.DbType.String).Value = hr.line_gid;
                                    insertCommand2.Parameters.Add(":line_name", System.Data.DbType.String).Value = hr.line_name;
                                    insertCommand2.Parameters.Add(":part_number", System.Data.DbType.String).Value = hr.part_number;
                                    insertCommand2.Parameters.Add(":part_name", System.Data.DbType.String).Value = hr.part_name;
                                    insertCommand2.Parameters.Add(":diameter_id", System.Data.DbType.Int32).Value = hr.diameter_id;
                                    insertCommand2.Parameters.Add(":diameter_str", System.Data.DbType.String).Value = hr.diameter_str;
                                    insertCommand2.Parameters.Add(":stock_len", System.Data.DbType.Double).Value = hr.stock_len;
                                    insertCommand2.Parameters.Add(":hanger_len", System.Data.DbType.Double).Value = hr.hanger_len;
                                    insertCommand2.Parameters.Add(":hanger_len_str", System.Data.DbType.String).Value = len_str;
                                    insertCommand2.Parameters.Add(":component_type", System.Data.DbType.Int32).Value = hr.component_type;
                                    insertCommand2.Parameters.Add(":common_name", System.Data.DbType.String).Value = hr.description;
                                    insertCommand2.Parameters.Add(":color_name", System.Data.DbType.String).Value = hr.color_name;
                                    insertCommand2.Parameters.Add(":created_at", System.Data.DbType.String).Value = DateTime.Now.ToString();
                                    await insertCommand2.ExecuteNonQueryAsync();

                                }
                                // Counts every piece written, across all rods.
                                cnt += 1;
                            }
                        }
                        // Every piece row in the loop commits together here.
                        insertTransaction.Commit();
                    }
                }
                // Rods skipped by writeAtr still have no pieces, so they add nothing to this
                // count.
                fab_rod_pieces_count = cnt;
                return 0;
            }

            catch (Exception ex)
            {
                projOptimizer.opt_log("writeAtr writeAsync error - " + ex.ToString(), "ERR");
                return -1;
            }
        }


        /// <summary>
        /// Writes one opt_atr_studs row for each stud placed by TryUseStud, in one transaction, and
        /// sets fab_stud_pieces_count. It returns 0, or logs and returns -1. It needs optimizeRods
        /// to have created atr_job_studs.
        /// </summary>
        public async static Task<int> writeAtrStuds()
        {

            int cnt = 0;

            string sql = @"insert into opt_atr_studs(line_gid, line_name, part_number, comp_name, component_part_gid, stud_name, diameter_id, d1, color, length, length_str, created_at) 
                    values(:line_gid, :line_name, :part_number, :comp_name, :component_part_gid, :stud_name, :diameter_id, :d1, :color, :length, :length_str, :created_at)";

            try
            {
                // An empty list opens no transaction, and the count becomes 0.
                if (atr_job_studs.Count > 0)
                {
                    using (var insertCommand = new SQLiteCommand(vListComponentSqlConnections[0]))
                    using (var insertTransaction = vListComponentSqlConnections[0].BeginTransaction())
                    {
                        foreach (var fs in atr_job_studs)
                        {
                            string len_str = "0'0";
                            try
                            {
                                // The length text is formatted here because the stud copies carry
                                // no length_str of their own; on failure the "0'0" default is
                                // written.
                                len_str = fs.length.DoubleToFeetString();
                            }
                            catch { }
                            using (var insertCommand2 = vListComponentSqlConnections[0].CreateCommand())
                            {
                                insertCommand2.Transaction = insertTransaction;
                                insertCommand2.CommandText = sql;
                                insertCommand2.Parameters.Add(":line_gid", System.Data.DbType.String).Value = fs.line_gid;
                                insertCommand2.Parameters.Add(":line_name", System.Data.DbType.String).Value = fs.line_name;
                                insertCommand2.Parameters.Add(":part_number", System.Data.DbType.String).Value = fs.part_number;
                                insertCommand2.Parameters.Add(":comp_name", System.Data.DbType.String).Value = fs.comp_name;
                                insertCommand2.Parameters.Add(":component_part_gid", System.Data.DbType.String).Value = fs.component_part_gid;
                                insertCommand2.Parameters.Add(":stud_name", System.Data.DbType.String).Value = fs.stud_name;
                                insertCommand2.Parameters.Add(":diameter_id", System.Data.DbType.Int32).Value = fs.diameter_id;
                                insertCommand2.Parameters.Add(":d1", System.Data.DbType.Int32).Value = fs.d1;
                                insertCommand2.Parameters.Add(":color", System.Data.DbType.String).Value = fs.color_name;
                                insertCommand2.Parameters.Add(":length", System.Data.DbType.Double).Value = fs.length;
                                insertCommand2.Parameters.Add(":length_str", System.Data.DbType.String).Value = len_str;
                                insertCommand2.Parameters.Add(":created_at", System.Data.DbType.String).Value = DateTime.Now.ToString();
                                await insertCommand2.ExecuteNonQueryAsync();
                            }
                            cnt += 1;
                        }
                        insertTransaction.Commit();
                    }
                }
                // The count equals the number of studs written.
                fab_stud_pieces_count = cnt;
                return 0;
            }

            catch (Exception ex)
            {
                projOptimizer.opt_log("writeAtr writeAsync error - " + ex.ToString(), "ERR");
                return -1;
            }
        }
        /// <summary>
        /// Writes one opt_raw_materials row per counted coupling, with a fixed org, group and
        /// category, in one transaction. It returns 0, or logs and returns -1. Unlike the other
        /// writers it sets no count field.
        /// </summary>
        public async static Task<int> writeRodCouplings()
        {

            int cnt = 0;


            // The color_code column takes the color recorded by AddRodCouplings, that is, the
            // first color seen for that diameter.
            string sql = @"insert into opt_raw_materials(org,grp, cat,qty,descr,part_no, d1,color_code) values(:org,:grp,:cat,:qty,:descr,:part_no,:d1,:color_code)";

            try
            {
                if (used_rod_couplings.Count > 0)
                {
                    using (var insertCommand = new SQLiteCommand(vListComponentSqlConnections[0]))
                    using (var insertTransaction = vListComponentSqlConnections[0].BeginTransaction())
                    {
                        foreach (var rc in used_rod_couplings)
                        {
                            // Every entry AddRodCouplings creates starts at 1, so this check
                            // passes for all of them.
                            if (rc.qty_needed > 0)
                            {
                                using (var insertCommand2 = vListComponentSqlConnections[0].CreateCommand())
                                {
                                    insertCommand2.Transaction = insertTransaction;
                                    insertCommand2.CommandText = sql;
                                    // These constant values are the same on every coupling row.
                                    string org = "Hangers";
                                    int grp = 8;
                                    string cat = "Hanger Material";
                                    insertCommand2.Parameters.Add(":org", System.Data.DbType.String).Value = org;
                                    insertCommand2.Parameters.Add(":grp", System.Data.DbType.Int32).Value = grp;
                                    insertCommand2.Parameters.Add(":cat", System.Data.DbType.String).Value = cat;
                                    insertCommand2.Parameters.Add(":qty", System.Data.DbType.Int32).Value = rc.qty_needed;
                                    insertCommand2.Parameters.Add(":descr", System.Data.DbType.String).Value = rc.description;
                                    insertCommand2.Parameters.Add(":part_no", System.Data.DbType.String).Value = rc.part_number;
                                    insertCommand2.Parameters.Add(":d1", System.Data.DbType.Int32).Value = rc.d1;
                                    insertCommand2.Parameters.Add(":color_code", System.Data.DbType.String).Value = rc.color_name;
                                    await insertCommand2.ExecuteNonQueryAsync();
                                }
                                cnt += 1;
                            }
                        }
                        // All coupling rows commit together here.
                        insertTransaction.Commit();
                    }
                }
                // The local count is not returned or stored; callers only see 0 or -1.
                return 0;
            }

            catch (Exception ex)
            {
                projOptimizer.opt_log("writeRodCouplings writeAsync error - " + ex.ToString(), "ERR");
                return -1;
            }
        }
    }
}
