using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using BelsaVia;
using vListReports.optimizer;
using vListReports.reports.common;

namespace PDFCommon
{
    /// <summary>
    /// The data of the report pages: each member is a query of the open project database, on the
    /// cut lists that the optimizer wrote (opt_*) or on the project's own lines. The colour "None"
    /// means every colour. Lengths are in inches; the *_str columns give them in feet and inches.
    /// </summary>
    public static class ReportData
    {
        /// <summary>
        /// The raw material groups, in the order the Fab Materials pages print them; the number is
        /// the grp of opt_raw_materials (the optimizer files rod couplings under 8, plugs and caps
        /// under 11).
        /// </summary>
        public enum eMaterialType
        {
            Pipe = 1,
            WeldedFittings,
            WeldedOutlets,
            ThreadedFittings,
            Nipples,
            InstaDrop,
            InstaFittings,
            Hangers,
            Rod,
            Studs,
            Loose,
            LooseISP,
            AngleIron,
            Strut,
            TrapezePipe,
        }

        /// <summary>
        /// The part number of a material: the project location's, else the configured location's
        /// (joined as pn and pnV).
        /// </summary>
        public static string partNumberMaterial = "ifnull(nullif(pn.part_number, ''), pnV.part_number) as part_number_material";

        // The orgs that writeRawMaterials writes; the optimizer's own rows (rod couplings, plugs
        // and caps) have other orgs and stay when the materials are written again.
        static readonly string[] writtenOrgs = { "Pipe", "Welded Fittings", "Welded Outlets", "Threaded Fittings", "Nipples", "InstaDrop", "InstaFittings", "Hanger Parts", "Rod", "Studs", "Loose Parts", "Loose ISP", "AngleIron", "Strut", "Trapeze Pipe" };

        const string pipeSchedule = "cat.type || '-' || sub.name";
        const string threadPieces = " from ThreadPieces tp join ThreadLines tl on tl.gid = tp.line_gid and tl.deleted_at is null" +
            " left join sizes2 s on s.id = tp.diameter_id left join components pipe on pipe.gid = tp.pipe_type_gid" +
            " left join subcategory sub on sub.gid = pipe.subcategory_gid left join category cat on cat.gid = sub.category_gid where tp.deleted_at is null";
        const string nipple = " and tp.length <= 12 and tp.end_prep = 'TT'";
        const string hangerParts = " from HangerParts hp join HangerLines hl on hl.gid = hp.hanger_line_gid and hl.deleted_at is null" +
            " left join components_parts p on p.gid = hp.part_gid left join components_pipe pp on pp.gid = hp.part_gid" +
            " left join components c on c.gid = ifnull(p.component_gid, ifnull(pp.component_gid, hp.component_gid))" +
            " left join subcategory sc on sc.gid = c.subcategory_gid left join sizes2 s on s.id = hp.diameter_id" +
            " left join part_numbers pn on pn.component_part_gid = hp.part_gid and pn.location_gid = (select location_gid from project)" +
            " where hp.deleted_at is null";
        const string hangerName = "trim(ifnull(p.name, '') || ' ' || ifnull(sc.short_name || '-', '') || ifnull(c.name, ''))";
        const string ispPieces = " from ISPDropPieces t join ISPDropLines l on l.gid = t.line_gid and l.deleted_at is null" +
            " left join sizes2 s on s.id = t.diameter_id left join components pipe on pipe.gid = t.pipe_type_gid" +
            " left join components_parts cp on cp.gid = t.component_part_gid left join components fit on fit.gid = cp.component_gid" +
            " left join subcategory fsc on fsc.gid = fit.subcategory_gid" +
            " left join part_numbers pn on pn.component_part_gid = t.component_part_gid and pn.location_gid = (select location_gid from project)" +
            " where t.deleted_at is null";

        /// <summary>
        /// Runs a query with its values as parameters (@color for the colour, @a, @b ... for the
        /// rest) and adds the *_str column of each named length column. A failing query is logged
        /// and gives an empty table.
        /// </summary>
        static DataTable read(string sql, string color = null, object[] values = null, params string[] lengths)
        {
            var dt = new DataTable();
            try
            {
                using (var command = new SQLiteCommand(sql, table.vListComponentSqlConnections[0]))
                {
                    command.Parameters.AddWithValue("@color", color ?? "None");
                    for (int i = 0; values != null && i < values.Length; i++)
                        command.Parameters.AddWithValue("@" + (char)('a' + i), values[i]);
                    // The rows of one piece's fittings share the piece's key.
                    new DataSet { EnforceConstraints = false }.Tables.Add(dt);
                    using (var reader = command.ExecuteReader())
                        dt.Load(reader);
                }
                foreach (var length in lengths)
                {
                    dt.Columns.Add(length + "_str", typeof(string));
                    foreach (DataRow row in dt.Rows)
                        row[length + "_str"] = row[length] == DBNull.Value ? "" : convert.DoubleToFeetString(Convert.ToDouble(row[length]));
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListReports, "ReportData " + sql + " error:" + ex.Message);
            }
            return dt;
        }

        static long total(string sql)
        {
            var dt = read(sql);
            return dt.Rows.Count == 0 || dt.Rows[0][0] == DBNull.Value ? 0 : Convert.ToInt64(dt.Rows[0][0]);
        }

        // The filter on a colour column; "None" (no colour chosen) passes every row.
        static string byColor(string column) => " and (@color = 'None' or " + column + " = @color)";

        /// <summary>Makes the tables that the report data writes, where the optimizer did not.</summary>
        public static void create()
        {
            List<string> tables = SqlUtils.tableNames();
            if (!tables.Contains("opt_raw_materials"))
                projOptimizer.genOptRawMaterials();
            if (!tables.Contains("alnenex_material_pipe"))
                SqlUtils.executeNonQuery("create table alnenex_material_pipe (id integer primary key autoincrement, part_number text default '', description text default '', qty integer default 0," +
                    " cut_length_str text default '', cut_length real default 0, scrap_length_str text default '', scrap_length real default 0," +
                    " pipe_length_str text default '', pipe_length real default 0, note text default '');");
        }

        public static DataTable readProject() => read("select * from project limit 1;");

        public static DataTable readErrorMessages() => read("select line_name, message from messages order by line_name;");

        #region welded

        /// <summary>
        /// The welded pieces as cut from stock: those with welds, or with none (no_welds). With
        /// show_flag every piece comes, by diameter and schedule, those without welds flagged as
        /// not fabricated.
        /// </summary>
        public static DataTable readWeldPipes(string color, bool no_welds = false, bool show_flag = false) =>
            read("select pp.gid, pp.line_name, pp.piece_id, pp.section_id, pp.piece_length, pp.piece_length_str, pp.end_prep, pp.color_code," +
                " pp.outlet_count, pp.robot_pipe_code, 1 as qty, sp.pipe_desc as pipe_name, sp.diameter_str, sp.pipe_schedule as sched," +
                " sp.diameter_str || '\" ' || sp.pipe_desc as report_desc, ifnull(wp.notes, '') as notes, iif(pp.outlet_count = 0, 'X', '') as not_fabbed" +
                " from opt_pipe_pieces pp join opt_stock_pipes sp on sp.gid = pp.opt_stock_pipe_gid left join WeldPieces wp on wp.gid = pp.weldPieces_gid" +
                " where pp.piece_type = 'W' and (@b or (pp.outlet_count = 0) = @a)" + byColor("pp.color_code") +
                " order by " + (show_flag ? "sp.diameter_dbl desc, sp.pipe_schedule, " : "") + "pp.line_name, cast(pp.piece_id as integer);",
                color, new object[] { no_welds, show_flag });

        public static DataTable readWeldPipes_field(string color, bool no_welds = false, bool show_flag = false) => readWeldPipes(color, no_welds, show_flag);

        /// <summary>The outlets of one welded piece (the first copy cut of it), along the pipe.</summary>
        public static DataTable readWeldOutlets(string line_name, int piece_id) =>
            read("select po.* from opt_pipe_outlets po where po.opt_pipe_piece_gid = (select gid from opt_pipe_pieces" +
                " where piece_type = 'W' and line_name = @a and piece_id = @b order by id limit 1) order by po.run_length;",
                null, new object[] { line_name, piece_id.ToString() });

        /// <summary>The outlets of a welded piece of the project, by the piece's gid.</summary>
        public static DataTable readWeldOutlets(string weld_piece_gid) =>
            read("select wo.gid, wo.run_length, wo.center_length, wo.notes, c.name as fitting, cp.name as fitting_sizes, ifnull(fp.ldesc, '') as fitting_pos" +
                " from WeldOutLets wo left join components c on c.gid = wo.component_gid left join components_parts cp on cp.gid = wo.component_part_gid" +
                " left join components_fitpos fp on fp.key = wo.fitting_pos where wo.weld_piece_gid = @a and wo.deleted_at is null order by wo.run_length;",
                null, new object[] { weld_piece_gid }, "run_length", "center_length");

        /// <summary>The welded outlets (made on in the shop) or, loose, the fittings made on.</summary>
        public static DataTable readWeldOutlets(bool loose) => readWeldFittings(loose);

        /// <summary>The fittings of the welded lines, made on (make_on Y) or welded (N), as a material list.</summary>
        public static DataTable readWeldFittings(bool make_on) =>
            read("select trim(ifnull(cp.name, '') || ' ' || ifnull(sc.short_name || '-', '') || ifnull(c.name, '')) as name, sum(wl.qty) as qty," +
                " ifnull(pn.part_number, '') as part_number, '' as notes from WeldOutLets wo join WeldPieces wp on wp.gid = wo.weld_piece_gid and wp.deleted_at is null" +
                " join WeldLines wl on wl.gid = wp.line_gid and wl.deleted_at is null left join components c on c.gid = wo.component_gid" +
                " left join components_parts cp on cp.gid = wo.component_part_gid left join subcategory sc on sc.gid = c.subcategory_gid" +
                " left join part_numbers pn on pn.component_part_gid = wo.component_part_gid and pn.location_gid = (select location_gid from project)" +
                " where wo.deleted_at is null and wo.make_on = @a group by wo.component_part_gid order by name;",
                null, new object[] { make_on ? "Y" : "N" });

        public static long getWeldFittingsTotal(bool make_on) =>
            total("select sum(wl.qty) from WeldOutLets wo join WeldPieces wp on wp.gid = wo.weld_piece_gid and wp.deleted_at is null" +
                " join WeldLines wl on wl.gid = wp.line_gid and wl.deleted_at is null where wo.deleted_at is null and wo.make_on = '" + (make_on ? "Y" : "N") + "';");

        public static DataTable readWeldLines() => read("select gid, line_name, qty, notes from WeldLines where deleted_at is null order by line_name;");

        public static DataTable readWeldPieces(string line_gid) =>
            read("select wp.gid, wp.piece_id, wp.length, wp.end_prep, wp.notes, wp.color_name as color, pipe.name as pipe_name, s.imperial_desc as diameter_str" +
                " from WeldPieces wp left join components pipe on pipe.gid = wp.pipe_type_gid left join sizes2 s on s.id = wp.diameter_id" +
                " where wp.line_gid = @a and wp.deleted_at is null order by wp.piece_id;", null, new object[] { line_gid }, "length");

        #endregion

        #region threaded

        public static DataTable readThreadLines() =>
            read("select distinct tl.gid, tl.line_name, tl.qty, tl.notes, tp.pipe_type_gid from ThreadLines tl" +
                " join ThreadPieces tp on tp.line_gid = tl.gid and tp.deleted_at is null where tl.deleted_at is null order by tl.line_name;");

        // One row per fitting of a threaded piece: its own (normal), the one at its start and the second.
        static string fittingRows(string select, string from, string where) =>
            string.Join(" union all ", new[] { ("normal", "component_part_gid", "make_on"), ("start", "component_part_gid_start", "makeon_start"), ("second", "component_part_gid_second", "make_on") }
                .Select(f => "select " + select.Replace("{type}", "'" + f.Item1 + "'").Replace("{make_on}", "tp." + f.Item3) +
                    ", trim(ifnull(fsc.short_name || '-', '') || ifnull(fit.name, '')) as fitting, ifnull(fcp.name, '') as fitting_sizes, fcp.gid as fitting_part_gid" +
                    from + " left join components_parts fcp on fcp.gid = tp." + f.Item2 + " left join components fit on fit.gid = fcp.component_gid" +
                    " left join subcategory fsc on fsc.gid = fit.subcategory_gid" + where + (f.Item1 == "normal" ? "" : " and ifnull(tp." + f.Item2 + ", '') <> ''")));

        /// <summary>The pieces of a threaded line of one pipe type, a row for each fitting.</summary>
        public static DataTable readThreadPieces(string line_gid, string pipe_type_gid) =>
            read("select * from (" + fittingRows("tp.gid, tp.gid as tp_gid, {type} as fit_type, {make_on} as make_on, tp.qty, tp.piece_id, s.imperial_desc as diameter_str," +
                " tp.end_prep, tp.length, tp.notes, tp.color_name, pipe.name as pipe_name",
                " from ThreadPieces tp left join sizes2 s on s.id = tp.diameter_id left join components pipe on pipe.gid = tp.pipe_type_gid",
                " where tp.deleted_at is null and tp.line_gid = @a and tp.pipe_type_gid = @b") + ") order by piece_id, fit_type <> 'normal', fit_type;",
                null, new object[] { line_gid, pipe_type_gid });

        /// <summary>The fittings of the threaded lines as a material list.</summary>
        public static DataTable readThreadFittings() =>
            read("select fitting_sizes || ' ' || fitting as name, sum(n) as qty, ifnull(pn.part_number, '') as part_number, '' as notes from (" +
                fittingRows("tp.qty * tl.qty as n", " from ThreadPieces tp join ThreadLines tl on tl.gid = tp.line_gid and tl.deleted_at is null",
                    " where tp.deleted_at is null and ifnull(fcp.gid, '') <> ''") +
                ") left join part_numbers pn on pn.component_part_gid = fitting_part_gid and pn.location_gid = (select location_gid from project)" +
                " group by fitting_part_gid order by name;");

        public static long getThreadFittingsTotal() => readThreadFittings().Rows.Cast<DataRow>().Sum(r => Convert.ToInt64(r["qty"]));

        // The threaded pieces as cut, a row for each fitting.
        static string threadedCut(string where) =>
            string.Join(" union all ", new[] { ("normal", ""), ("start", "_start"), ("second", "_second") }
                .Select(f => "select pp.gid, pp.line_name, pp.piece_id, pp.piece_length, pp.piece_length_str, pp.end_prep, pp.color_code, 1 as qty," +
                    " sp.diameter_str, sp.diameter_dbl, sp.pipe_schedule, '" + f.Item1 + "' as type, ifnull(pp.fitting" + f.Item2 + ", '') as fitting," +
                    " ifnull(pp.fitting" + f.Item2 + "_sizes, '') as fitting_sizes, ifnull(pp.fit" + (f.Item1 == "normal" ? "" : "_start") + "_make_on, '') as make_on" +
                    " from opt_pipe_pieces pp join opt_stock_pipes sp on sp.gid = pp.opt_stock_pipe_gid where pp.piece_type = 'T'" + where +
                    (f.Item1 == "normal" ? "" : " and ifnull(pp.fitting" + f.Item2 + ", '') <> ''")));

        public static DataTable readThreadedMakeOnStockList(string color) =>
            read("select * from (" + threadedCut(byColor("pp.color_code")) + ") order by line_name, diameter_dbl desc, pipe_schedule, color_code, cast(piece_id as integer), type <> 'normal', type;", color);

        public static DataTable readThreadedMakeOnStockList_field(string color) => readThreadedMakeOnStockList(color);

        /// <summary>
        /// The nipples (threaded both ends, 12 or shorter), a row for each fitting; by id in line
        /// order, else by schedule, diameter and length.
        /// </summary>
        public static DataTable readNippleMakeOnStockList(string color, bool byId) =>
            read("select * from (" + fittingRows("tp.gid, tl.line_name, tp.piece_id, tp.length as piece_length, tp.qty * tl.qty as qty, " + pipeSchedule + " as pipe_schedule," +
                    " s.imperial_desc as diameter_str, s.imperial_val as diameter_dbl, {type} as type, {make_on} as make_on",
                    threadPieces.Substring(0, threadPieces.IndexOf(" where ")), threadPieces.Substring(threadPieces.IndexOf(" where ")) + nipple + byColor("tp.color_name")) +
                ") order by " + (byId ? "line_name, piece_id" : "pipe_schedule, diameter_dbl desc, piece_length, line_name, piece_id") + ", type <> 'normal', type;", color);

        #endregion

        #region pipe summaries

        /// <summary>The stock pipes cut, by category, schedule and diameter; pipe type 1 welded, 2 threaded.</summary>
        public static DataTable readPipeSummary_totals(int pipe_type, string color) =>
            read("select pipe_cat, pipe_schedule, pipe_type, diameter_str, count(*) as qty, sum(cuts) as cuts, pipe_stock_len_str," +
                " sum(pipe_stock_len) as total_len, sum(cast(used_len as real)) as used_in, sum(scrap) as scrap from opt_stock_pipes" +
                " where pipe_type = @a" + byColor("color_code") + " group by pipe_cat, pipe_schedule, diameter_id, pipe_stock_len" +
                " order by pipe_cat, pipe_schedule, diameter_dbl desc;", color, new object[] { pipe_type == 2 ? "T" : "W" });

        /// <summary>The number of pieces cut for a category and schedule, by diameter.</summary>
        public static DataTable readPipeSummary_pieces(string pipe_cat, string pipe_schedule, string pipe_type, string color) =>
            read("select sp.diameter_str, count(*) as pcs from opt_pipe_pieces pp join opt_stock_pipes sp on sp.gid = pp.opt_stock_pipe_gid" +
                " where sp.pipe_cat = @a and sp.pipe_schedule = @b and sp.pipe_type = @c" + byColor("pp.color_code") +
                " group by sp.diameter_id order by sp.diameter_dbl desc;", color, new object[] { pipe_cat, pipe_schedule, pipe_type });

        /// <summary>The pieces cut, counted by diameter, schedule, length and end preparation.</summary>
        public static DataTable readPipeSketchSummary2(string color) =>
            read("select count(*) as qty, pp.piece_length_str, sp.diameter_str, sp.pipe_schedule, pp.end_prep, iif(max(pp.outlet_count) = 0, 'X', '') as not_fabbed" +
                " from opt_pipe_pieces pp join opt_stock_pipes sp on sp.gid = pp.opt_stock_pipe_gid where 1 = 1" + byColor("pp.color_code") +
                " group by sp.diameter_id, sp.pipe_schedule, pp.piece_length, pp.end_prep order by sp.diameter_dbl desc, sp.pipe_schedule, pp.piece_length desc;", color);

        /// <summary>The pipe used, by stock (filled from the cut stock pipes on each read).</summary>
        public static DataTable read_material_pipe()
        {
            create();
            SqlUtils.executeNonQuery("delete from alnenex_material_pipe;");
            ALNENEX.ALNENEX_MaterialPipe.build();
            return read("select * from alnenex_material_pipe order by description;");
        }

        #endregion

        #region rods

        public static DataTable readAtrCuts(string color) =>
            read("select count(*) as qty, hanger_len_str as len, ifnull(common_name, part_name) as descr, color_name as color_code from opt_atr_pieces" +
                " where 1 = 1" + byColor("color_name") + " group by diameter_id, common_name, hanger_len, color_name order by diameter_id, common_name, hanger_len desc;", color);

        public static DataTable readAtrSummary_totals(string color) =>
            read("select common_name, diameter_str, count(*) as qty, sum(cuts) as cuts, sum(piece_count) as pcs, stock_length as stock_len," +
                " sum(cast(used_len as real)) as used, sum(stock_length) as required, sum(scrap) as scrap from opt_atr" +
                " where 1 = 1" + byColor("color") + " group by common_name, diameter_id, stock_length order by common_name, diameter_id;", color);

        #endregion

        #region hangers

        /// <summary>
        /// The hanger material: as every caller reads it, true gives the hangers fabricated in the
        /// shop, false those shipped loose.
        /// </summary>
        public static DataTable readHangers(bool loose) =>
            read("select " + hangerName + " as common_name, ifnull(s.imperial_desc, '') as diameter_str, hp.length, sum(hp.qty * hl.qty) as qty" + hangerParts +
                " and hl.fabricate_hanger = @a group by hp.part_gid, hp.component_gid, hp.diameter_id, hp.length order by common_name, hp.diameter_id, hp.length;",
                null, new object[] { loose ? 1 : 0 }, "length");

        /// <summary>The hanger lines (only the fabricated ones with fab) with the picture of their kit.</summary>
        public static DataTable readHangers2(bool fab, string color) =>
            read("select hl.gid, hl.line_name, hl.qty, c.name, hl.user_modified, hl.notes, @a || iif(ifnull(k.png_defined, '') <> '', k.png_defined, k.png_default) as png" +
                " from HangerLines hl join components c on c.gid = hl.hanger_kit_gid left join components_keypad k on k.component_gid = c.gid" +
                " where hl.deleted_at is null" + (fab ? " and hl.fabricate_hanger = 1" : "") + byColor("hl.color_name") + " order by hl.line_name;",
                color, new object[] { config_vList.vikingStockListingData + "\\images\\hangers\\" });

        public static DataTable readFabricatedHangerParts(string color) =>
            read("select hp.hanger_line_gid as line_gid, hp.qty, " + hangerName + " as common_name, ifnull(s.imperial_desc, '') as diameter_str, hp.length, ifnull(hp.notes, '') as notes" +
                hangerParts + " and hl.fabricate_hanger = 1" + byColor("hl.color_name") + " order by hp.hanger_line_gid, hp.rowid;", color, null, "length");

        public static Dictionary<string, List<DataRow>> getHangerPartsByLineGid(DataTable parts) =>
            parts.Rows.Cast<DataRow>().GroupBy(r => r["line_gid"].ToString()).ToDictionary(g => g.Key, g => g.ToList());

        public static DataTable readHangerMaterialList(string color) =>
            read("select 'Hanger Material' as category, '1' as grp, sum(hp.qty * hl.qty) as qty, " + hangerName + " || ifnull(' ' || s.imperial_desc || '\"', '') as descr," +
                " ifnull(pn.part_number, '') as part_no" + hangerParts + " and hl.fabricate_hanger = 1" + byColor("hl.color_name") +
                " group by hp.part_gid, hp.component_gid, hp.diameter_id order by descr;", color);

        public static DataTable readHangerTotal_master() =>
            read("select sum(qty) as tot_hangers from HangerLines where deleted_at is null and fabricate_hanger = 1;");

        #endregion

        #region insta drops

        public static DataTable readISPDropLines() => read("select gid, line_name, qty, notes from ISPDropLines where deleted_at is null order by line_name;");

        public static DataTable readISPDropLines2(bool loose) =>
            read("select gid, line_name, qty, notes from ISPDropLines where deleted_at is null and fabricate = @a order by line_name;", null, new object[] { loose ? 0 : 1 });

        public static DataTable readISPDropPieces(string line_gid) =>
            read("select t.gid, t.piece_id, t.qty, t.length, t.make_on, t.color_name, t.end_prep, t.notes, pipe.name as pipe_name, ifnull(s.imperial_desc, '') as diameter_str," +
                " trim(ifnull(fsc.short_name || '-', '') || ifnull(fit.name, '')) as fitting, ifnull(cp.name, '') as fitting_sizes" + ispPieces +
                " and t.line_gid = @a order by t.piece_id;", null, new object[] { line_gid }, "length");

        public static DataTable readISPFittings(bool loose) =>
            read("select trim(cp.name || ' ' || ifnull(fsc.short_name || '-', '') || ifnull(fit.name, '')) as name, sum(t.qty * l.qty) as qty, ifnull(pn.part_number, '') as part_number," +
                " '' as notes" + ispPieces + " and ifnull(t.component_part_gid, '') <> '' and l.fabricate = @a group by t.component_part_gid order by name;",
                null, new object[] { loose ? 0 : 1 });

        public static long getISPFittingsTotal() => total("select sum(t.qty * l.qty)" + ispPieces + " and ifnull(t.component_part_gid, '') <> '';");

        /// <summary>The insta drop material, fabricated or loose: the fittings, and the pipe by length.</summary>
        public static DataTable readISPMaterials(bool fab) =>
            read("select trim(cp.name || ' ' || ifnull(fsc.short_name || '-', '') || ifnull(fit.name, '')) as common_name, sum(t.qty * l.qty) as qty, ifnull(s.imperial_desc, '') as diameter_str" +
                ispPieces + " and ifnull(t.component_part_gid, '') <> '' and l.fabricate = @a group by t.component_part_gid" +
                " union all select pipe.name, sum(t.qty * l.qty), ifnull(s.imperial_desc, '')" + ispPieces + " and t.length > 0 and l.fabricate = @a group by t.pipe_type_gid, t.diameter_id;",
                null, new object[] { fab ? 1 : 0 });

        public static DataTable readInstaMaterialList(string color) =>
            read("select 'InstaSeal Pipe' as category, '0' as grp, round(sum(t.length * t.qty * l.qty) / 12.0, 1) as qty, pipe.name || ' ' || ifnull(s.imperial_desc, '') || '\"' as descr, '' as part_no" +
                ispPieces + " and t.length > 0" + byColor("t.color_name") + " group by t.pipe_type_gid, t.diameter_id" +
                " union all select 'InstaSeal Fittings', '1', sum(t.qty * l.qty), trim(cp.name || ' ' || ifnull(fsc.short_name || '-', '') || ifnull(fit.name, '')), ifnull(pn.part_number, '')" +
                ispPieces + " and ifnull(t.component_part_gid, '') <> ''" + byColor("t.color_name") + " group by t.component_part_gid order by 1, 4;", color);

        #endregion

        #region loose

        public static DataTable readLoose() =>
            read("select description as name, sum(qty) as qty, part_number, group_concat(distinct nullif(notes, '')) as notes from LooseParts group by description, part_number order by description;");

        public static long getTotalLoose() => total("select sum(qty) from LooseParts;");

        #endregion

        #region material check lists

        public static DataTable readWeldedMaterialList(string color) =>
            read("select iif(po.make_on = 'N', 'Welded Outlets', 'Welded Fittings') as category, '1' as grp, count(*) as qty, po.fitting_sizes_str || ' ' || po.rpt_fit_desc as descr," +
                " ifnull(po.part_number, '') as part_no from opt_pipe_outlets po join opt_pipe_pieces pp on pp.gid = po.opt_pipe_piece_gid where 1 = 1" + byColor("pp.color_code") +
                " group by po.make_on = 'N', po.component_part_gid order by category, descr;", color);

        public static DataTable readThreadedMaterialList(string color) =>
            read("select 'Threaded Fittings' as category, '1' as grp, count(*) as qty, fitting_sizes || ' ' || fitting as descr, part_no from (" +
                string.Join(" union all ", new[] { "", "_start", "_second" }.Select(f => "select pp.fitting" + f + " as fitting, pp.fitting" + f + "_sizes as fitting_sizes," +
                    " ifnull(pp.fitting" + f + "_part_number, '') as part_no from opt_pipe_pieces pp where pp.piece_type = 'T' and ifnull(pp.fitting" + f + ", '') <> ''" + byColor("pp.color_code"))) +
                ") group by fitting, fitting_sizes, part_no order by descr;", color);

        public static DataTable readNippleMaterialList(string color) =>
            read("select 'Nipples' as category, '1' as grp, sum(tp.qty * tl.qty) as qty, s.imperial_desc || '\" x ' || tp.length || '\" ' || pipe.name || ' nipple' as descr, '' as part_no" +
                threadPieces + nipple + byColor("tp.color_name") + " group by tp.pipe_type_gid, tp.diameter_id, tp.length order by s.imperial_val, tp.length;", color);

        #endregion

        #region raw materials

        /// <summary>Deletes the written raw materials (not the optimizer's); 0 when done.</summary>
        public static int clearRawMaterials()
        {
            try
            {
                using (var command = new SQLiteCommand("delete from opt_raw_materials where org in (" + string.Join(",", writtenOrgs.Select((o, i) => "@o" + i)) + ");",
                    table.vListComponentSqlConnections[0]))
                {
                    for (int i = 0; i < writtenOrgs.Length; i++)
                        command.Parameters.AddWithValue("@o" + i, writtenOrgs[i]);
                    command.ExecuteNonQuery();
                }
                return 0;
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListReports, "clearRawMaterials error:" + ex.Message);
                return -1;
            }
        }

        /// <summary>Writes the raw materials of every group afresh, for the optimizer's welded, threaded and hanger choices.</summary>
        public static int createRawMaterials(string color)
        {
            int ret = clearRawMaterials();
            foreach (eMaterialType type in Enum.GetValues(typeof(eMaterialType)))
                ret |= writeRawMaterials(type, color, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
            return ret;
        }

        /// <summary>
        /// Writes the raw materials of one group to opt_raw_materials: the pipe, angle iron, strut,
        /// trapeze pipe and rod as lengths, everything else as counts. Welded, threaded and hanger
        /// material only when chosen (1). Returns 0, or -1 when the write failed.
        /// </summary>
        public static int writeRawMaterials(eMaterialType type, string color, int doWelded, int doThreaded, int doHangers)
        {
            string rows = null;
            string pipeTypes = (doWelded == 1 ? "'W'" : "''") + "," + (doThreaded == 1 ? "'T'" : "''");
            string partType(int componentType) => hangerParts + " and hl.fabricate_hanger = 1 and c.component_type = " + componentType + byColor("hl.color_name");
            switch (type)
            {
                case eMaterialType.Pipe:
                    rows = "select 'Pipe', pipe_cat, sum(cast(used_len as real)), diameter_str || '\" ' || pipe_desc, part_no, diameter_id, null, null from opt_stock_pipes" +
                        " where pipe_type in (" + pipeTypes + ")" + byColor("color_code") + " group by pipe_type_gid, diameter_id";
                    break;
                case eMaterialType.WeldedFittings:
                case eMaterialType.WeldedOutlets:
                    if (doWelded == 1)
                        rows = "select '" + (type == eMaterialType.WeldedOutlets ? "Welded Outlets" : "Welded Fittings") + "', 'Welded', count(*), po.fitting_sizes_str || ' ' || po.rpt_fit_desc," +
                            " po.part_number, po.d1, null, po.component_part_gid from opt_pipe_outlets po join opt_pipe_pieces pp on pp.gid = po.opt_pipe_piece_gid" +
                            " where po.make_on " + (type == eMaterialType.WeldedOutlets ? "= 'N'" : "<> 'N'") + byColor("pp.color_code") + " group by po.component_part_gid";
                    break;
                case eMaterialType.ThreadedFittings:
                    if (doThreaded == 1)
                        rows = "select 'Threaded Fittings', 'Threaded', count(*), fitting_sizes || ' ' || fitting, part_no, d1, null, part_gid from (" +
                            string.Join(" union all ", new[] { ("", "component_part_gid", "fit_d1"), ("_start", "component_part_gid_start", "fit_start_d1"), ("_second", "component_part_gid_second", "fit_second_d1") }
                                .Select(f => "select pp.fitting" + f.Item1 + " as fitting, pp.fitting" + f.Item1 + "_sizes as fitting_sizes, pp.fitting" + f.Item1 + "_part_number as part_no, pp." + f.Item3 +
                                    " as d1, pp." + f.Item2 + " as part_gid from opt_pipe_pieces pp where pp.piece_type = 'T' and ifnull(pp.fitting" + f.Item1 + ", '') <> ''" + byColor("pp.color_code"))) +
                            ") group by part_gid";
                    break;
                case eMaterialType.Nipples:
                    if (doThreaded == 1)
                        rows = "select 'Nipples', 'Threaded', sum(tp.qty * tl.qty), s.imperial_desc || '\" x ' || tp.length || '\" ' || pipe.name || ' nipple', '', tp.diameter_id, tp.length, null" +
                            threadPieces + nipple + byColor("tp.color_name") + " group by tp.pipe_type_gid, tp.diameter_id, tp.length";
                    break;
                case eMaterialType.InstaDrop:
                case eMaterialType.InstaFittings:
                case eMaterialType.LooseISP:
                    string fabricate = " and l.fabricate = " + (type == eMaterialType.LooseISP ? "0" : "1") + byColor("t.color_name");
                    rows = type == eMaterialType.InstaDrop
                        ? "select 'InstaDrop', 'InstaSeal', sum(t.qty * l.qty), pipe.name || ' ' || ifnull(s.imperial_desc, '') || '\" x ' || t.length || '\"', '', t.diameter_id, t.length, null" +
                            ispPieces + " and t.length > 0" + fabricate + " group by t.pipe_type_gid, t.diameter_id, t.length"
                        : "select '" + (type == eMaterialType.LooseISP ? "Loose ISP" : "InstaFittings") + "', 'InstaSeal', sum(t.qty * l.qty), trim(cp.name || ' ' || ifnull(fsc.short_name || '-', '') || ifnull(fit.name, ''))," +
                            " ifnull(pn.part_number, ''), cp.d1, null, t.component_part_gid" + ispPieces + " and ifnull(t.component_part_gid, '') <> ''" + fabricate + " group by t.component_part_gid";
                    break;
                case eMaterialType.Hangers:
                    if (doHangers == 1)
                        rows = "select 'Hanger Parts', 'Hanger Material', sum(hp.qty * hl.qty), " + hangerName + " || ifnull(' ' || s.imperial_desc || '\"', ''), ifnull(pn.part_number, ''), hp.diameter_id, null, hp.part_gid" +
                            hangerParts + " and hl.fabricate_hanger = 1 and ifnull(c.component_type, 0) not in (3, 10, 11) and pp.gid is null" + byColor("hl.color_name") +
                            " group by hp.part_gid, hp.component_gid, hp.diameter_id";
                    break;
                case eMaterialType.AngleIron:
                case eMaterialType.Strut:
                    if (doHangers == 1)
                        rows = "select '" + type + "', 'Hanger Material', sum(hp.length * hp.qty * hl.qty), " + hangerName + ", ifnull(pn.part_number, ''), hp.diameter_id, null, hp.part_gid" +
                            partType(type == eMaterialType.Strut ? 10 : 11) + " group by hp.part_gid, hp.component_gid";
                    break;
                case eMaterialType.TrapezePipe:
                    if (doHangers == 1)
                        rows = "select 'Trapeze Pipe', 'Hanger Material', sum(hp.length * hp.qty * hl.qty), c.name || ' ' || ifnull(s.imperial_desc, '') || '\"', ifnull(pn.part_number, ''), hp.diameter_id, null, hp.part_gid" +
                            hangerParts + " and hl.fabricate_hanger = 1 and pp.gid is not null" + byColor("hl.color_name") + " group by hp.part_gid";
                    break;
                case eMaterialType.Rod:
                    if (doHangers == 1)
                        rows = "select 'Rod', 'Hanger Material', sum(stock_length), ifnull(common_name, component_name), part_number, diameter_id, stock_length, null from opt_atr" +
                            " where 1 = 1" + byColor("color") + " group by component_name, diameter_id";
                    break;
                case eMaterialType.Studs:
                    if (doHangers == 1)
                        rows = "select 'Studs', 'Hanger Material', count(*), stud_name || ' ' || length_str, part_number, d1, length, component_part_gid from opt_atr_studs" +
                            " where 1 = 1" + byColor("color") + " group by component_part_gid, length";
                    break;
                case eMaterialType.Loose:
                    rows = "select 'Loose Parts', 'Loose Parts', sum(qty), description, part_number, null, null, component_part_gid from LooseParts group by description, part_number";
                    break;
            }
            if (rows == null)
                return 0;
            try
            {
                using (var command = new SQLiteCommand("insert into opt_raw_materials (org, cat, qty, descr, part_no, d1, len, component_part_gid, grp, color_code) select *, @grp, @color from (" + rows + ");",
                    table.vListComponentSqlConnections[0]))
                {
                    command.Parameters.AddWithValue("@grp", (int)type);
                    command.Parameters.AddWithValue("@color", color ?? "None");
                    command.ExecuteNonQuery();
                }
                return 0;
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListReports, "writeRawMaterials " + type + " error:" + ex.Message);
                return -1;
            }
        }

        /// <summary>The raw materials of one group (and colour), added up by description and part number.</summary>
        public static DataTable readRawMaterials_local(eMaterialType type, string color) =>
            read("select org, grp, cat, sum(qty) as qty, descr, part_no from opt_raw_materials where grp = @a" + byColor("color_code") +
                " group by org, cat, descr, part_no order by cat, descr;", color, new object[] { (int)type });

        #endregion
    }
}
