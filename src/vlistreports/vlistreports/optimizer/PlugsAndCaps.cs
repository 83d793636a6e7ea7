/*
 * Works out how many loose plugs and caps a fabrication job needs and stores them as raw
 * materials. loadPlugsAndCapParts first fills the static PNCPartList catalog from SQLite.
 * doPlugsAndCaps_w, doPlugsAndCaps_t and doPlugsAndCaps_nip then walk the welded pieces, the
 * threaded pieces and the nipples, choosing caps or plugs by fitting name and size. They pass each
 * choice to the insert_* methods, which merge entries by type and size into the static
 * plugs_and_caps_loose tally. writeLoose stores that tally in opt_raw_materials, and
 * writeDebugOutput turns the per-decision records from doDebugLog into an HTML table with totals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelsaVia;
using configNameSpace;
using vListReports.reports.common;

namespace vListReports.optimizer
{
    /// <summary>
    /// Every instance method reads and writes only static lists, so separate PlugsAndCaps objects
    /// share one catalog, one tally and one debug log. The do* methods return -1 until
    /// loadPlugsAndCapParts has put at least one part into PNCPartList, and the insert methods need
    /// plugs_and_caps_loose to already be a list.
    /// </summary>
    public class PlugsAndCaps
    {
        /// <summary>
        /// One row of the HTML breakdown: a single cap or plug decision. It holds the piece's
        /// section_id, what was added, how many, at which size id, a short note naming the rule
        /// that fired, and a description made of the fitting name and sizes or of the pipe
        /// schedule.
        /// </summary>
        public class DebugRec
        {
            public string section_id { get; set; }
            public string type { get; set; }
            public int qty { get; set; }
            public int size_id { get; set; }
            public string note { get; set; }
            public string desc { get; set; }
            /// <summary>
            /// Looked up from size_id on every read rather than stored. Any exception from
            /// Sizes.getSizeStr_I yields an empty string, so the HTML always gets text.
            /// writeDebugOutput groups its totals on this string while it sorts on size_id.
            /// </summary>
            public string size_str {
                get
                {
                    try
                    {
                        return Sizes.getSizeStr_I(this.size_id);
                    }
                    catch
                    {
                        return "";
                    }
                }
            }       
        }

        /// <summary>
        /// One catalog entry for a plug or a cap at one size, as loaded by loadPlugsAndCapParts,
        /// and also the entry type of the loose tally. qty is 0 as loaded and is set or raised only
        /// by the insert_* methods.
        /// </summary>
        public class PNC_Part
        {
            /// <summary>
            /// Both gids stay Guid.Empty when the query's text for them does not parse, because the
            /// loader uses TryParse.
            /// </summary>
            public Guid component_gid { get; set; }
            public Guid components_parts_gid { get; set; }
            public string component_name { get; set; }
            /// <summary>
            /// Compared with Components.eComponentType.Plug or Cap. This is the only way getPlug,
            /// getCap and the merge loops tell plugs and caps apart.
            /// </summary>
            public int component_type { get; set; }
            public string part_number { get; set; }
            /// <summary>
            /// Imperial description and value from the sizes2 row that the part's d1 points to.
            /// writeLoose appends size_str to the component name to form the stored description.
            /// </summary>
            public string size_str { get; set; }
            public double size_dbl { get; set; }
            /// <summary>
            /// The sizes2 id. The do* methods pass pipe and fitting diameter ids, and these are
            /// matched against this field.
            /// </summary>
            public int size_id { get; set; }
            public int qty { get; set; }
        }

        /// <summary>
        /// Catalog of every plug and cap part at every size, replaced as a whole by
        /// loadPlugsAndCapParts. getPlug and getCap return the objects stored here, not new ones.
        /// </summary>
        public static List<PlugsAndCaps.PNC_Part> PNCPartList { get; set; }

        /// <summary>
        /// Running tally of the loose plugs and caps the job needs, one entry per component type
        /// and size_id. The insert methods read and append to it without creating it, so it has to
        /// be a list before they run. Welded, threaded and nipple results all land here.
        /// </summary>
        public static List<PlugsAndCaps.PNC_Part> plugs_and_caps_loose { get; set; }

        /// <summary>
        /// Per-decision records for writeDebugOutput. doDebugLog fills it only where
        /// configCommon.isFenmenixMachine is set.
        /// </summary>
        public static List<PlugsAndCaps.DebugRec> pnc_debug_log { get; set; }

        /// <summary>
        /// Appends a record for the HTML breakdown, but only on the machine that
        /// configCommon.isFenmenixMachine flags. On other machines it does nothing and returns 0.
        /// The list is created on first use.
        /// </summary>
        public int doDebugLog(string section_id, string type, int qty, int size_id, string note, string desc)
        {
            if (configCommon.isFenmenixMachine)
            {
                try
                {
                    if (pnc_debug_log == null)
                    {
                        pnc_debug_log = new List<PlugsAndCaps.DebugRec>();
                    }
                    // Each call adds its own record and nothing is merged. The HTML therefore
                    // shows one row per decision, even where the tally has folded the quantities
                    // into one entry.
                    PlugsAndCaps.DebugRec newlogline = new PlugsAndCaps.DebugRec() { section_id = section_id, type = type, qty = qty, size_id = size_id, note = note, desc = desc };
                    pnc_debug_log.Add(newlogline);                    
                }
                catch
                {
                    return -1;
                }
            }
            return 0;
        }
      
        /// <summary>
        /// Adds qty threaded plugs of the given size to the loose tally and returns 0. It returns
        /// -1 for a size_id of zero or less, or on any exception, which is logged. If a Plug entry
        /// with the same size_id already exists, only its qty is raised, so calling with (5, 1)
        /// twice leaves one entry with qty 2. Threaded and welded plug inserts share the same list
        /// and match only on type and size, so a threaded and a welded plug of one size end up in
        /// one entry.
        /// </summary>
        public int insert_plug_t(int size_id, int qty)
        {
            int result;
            try
            {
                // A size_id of zero or less gives -1 and leaves the list alone. The do* callers
                // ignore the return value, so such a request is simply dropped.
                if (size_id <= 0)
                {
                    result = -1;
                }
                else
                {
                    // An empty tally has nothing to merge into, so the catalog entry found for
                    // this size is added directly.
                    if (plugs_and_caps_loose.Count == 0)
                    {
                        PlugsAndCaps.PNC_Part newplug = new PlugsAndCaps.PNC_Part();
                        // getPlug returns the catalog object itself. Setting qty here therefore
                        // also changes that object in PNCPartList, and the loose list and the
                        // catalog then hold the same instance.
                        newplug = this.getPlug(size_id);
                        newplug.qty = qty;
                        plugs_and_caps_loose.Add(newplug);
                        result = 0;
                    }
                    else
                    {
                        // Linear search for an entry of the same kind and size. The first match
                        // wins and the method returns at once, so no second entry for that size is
                        // created.
                        foreach (PlugsAndCaps.PNC_Part p in plugs_and_caps_loose)
                        {
                            if (p.component_type == (int)Components.eComponentType.Plug && p.size_id == size_id)
                            {
                                p.qty += qty;
                                return 0;
                            }
                        }
                        PlugsAndCaps.PNC_Part newplug = new PlugsAndCaps.PNC_Part();
                        newplug = this.getPlug(size_id);
                        // If the catalog has no plug at this size, nothing is added and the miss
                        // is logged. The result is still 0, so callers cannot tell a miss from a
                        // success.
                        if (newplug != null)
                        {
                            newplug.qty = qty;
                            plugs_and_caps_loose.Add(newplug);
                        }
                        else
                        {
                            log.info(log.eApp.OPTIMIZER, "Plug not found for diameter_id " + size_id.ToString());
                        }

                        result = 0;
                    }
                }
            }
            catch
            {
                // Any exception, including one from getPlug when PNCPartList is null, ends here.
                // It is logged with the size and qty and turns into -1.
                log.info(log.eApp.OPTIMIZER, "Unexpected error inserting threaded plug Size:" + size_id.ToString() +" Qty:" + qty.ToString());
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Applies the same merge-by-type-and-size steps as insert_plug_t; only the logged error
        /// text differs. Both methods add to the one shared tally, so a welded plug and a threaded
        /// plug at the same size_id are counted together.
        /// </summary>
        public int insert_plug_w(int size_id, int qty)
        {
            int result;
            try
            {
                if (size_id <= 0)
                {
                    result = -1;
                }
                else
                {
                    if (plugs_and_caps_loose.Count == 0)
                    {
                        PlugsAndCaps.PNC_Part newplug = new PlugsAndCaps.PNC_Part();
                        newplug = this.getPlug(size_id);
                        newplug.qty = qty;
                        plugs_and_caps_loose.Add(newplug);
                        result = 0;
                    }
                    else
                    {
                        foreach (PlugsAndCaps.PNC_Part p in plugs_and_caps_loose)
                        {
                            if (p.component_type == (int)Components.eComponentType.Plug && p.size_id == size_id)
                            {
                                p.qty += qty;
                                return 0;
                            }
                        }
                        PlugsAndCaps.PNC_Part newplug = new PlugsAndCaps.PNC_Part();
                        newplug = this.getPlug(size_id);
                        if (newplug != null)
                        {
                            newplug.qty = qty;
                            plugs_and_caps_loose.Add(newplug);
                        }
                        else
                        {
                            log.info(log.eApp.OPTIMIZER, "Plug not found for diameter_id " + size_id.ToString());
                        }
                        result = 0;
                    }
                }
            }
            catch
            {
                log.info(log.eApp.OPTIMIZER, "Unexpected error inserting welded plug Size:" + size_id.ToString() + " Qty:" + qty.ToString());

                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Cap counterpart of insert_plug_t. It matches entries whose component_type is Cap and
        /// looks sizes up through getCap. It has the same return values, and a size the catalog
        /// lacks is logged and still returns 0.
        /// </summary>
        public int insert_cap_t(int size_id, int qty)
        {
            int result;
            try
            {
                if (size_id <= 0)
                {
                    result = -1;
                }
                else
                {
                    if (plugs_and_caps_loose.Count == 0)
                    {
                        PlugsAndCaps.PNC_Part newcap = new PlugsAndCaps.PNC_Part();
                        newcap = this.getCap(size_id);
                        newcap.qty = qty;
                        plugs_and_caps_loose.Add(newcap);
                        result = 0;
                    }
                    else
                    {
                        foreach (PlugsAndCaps.PNC_Part p in plugs_and_caps_loose)
                        {
                            // Only Cap entries match here, so a plug and a cap at the same size
                            // stay in separate entries.
                            if (p.component_type == (int)Components.eComponentType.Cap && p.size_id == size_id)
                            {
                                p.qty += qty;
                                return 0;
                            }
                        }
                        PlugsAndCaps.PNC_Part newcap = new PlugsAndCaps.PNC_Part();
                        newcap = this.getCap(size_id);
                        if (newcap != null)
                        {
                            newcap.qty = qty;
                            plugs_and_caps_loose.Add(newcap);
                        }
                        else
                        {
                            log.info(log.eApp.OPTIMIZER, "Cap not found for diameter_id " + size_id.ToString());
                        }
                        result = 0;
                    }
                }
            }
            catch
            {
                log.info(log.eApp.OPTIMIZER, "Unexpected error inserting threaded cap Size:" + size_id.ToString() + " Qty:" + qty.ToString());
                result = -1;
            }
            return result;
        }
        /// <summary>
        /// Applies the same steps as insert_cap_t with a different error message. Welded and
        /// threaded caps of one size merge into one entry.
        /// </summary>
        public int insert_cap_w(int size_id, int qty)
        {
            int result;
            try
            {
                if (size_id <= 0)
                {
                    result = -1;
                }
                else
                {
                    if (plugs_and_caps_loose.Count == 0)
                    {
                        PlugsAndCaps.PNC_Part newcap = new PlugsAndCaps.PNC_Part();
                        newcap = this.getCap(size_id);
                        newcap.qty = qty;
                        plugs_and_caps_loose.Add(newcap);
                        result = 0;
                    }
                    else
                    {
                        foreach (PlugsAndCaps.PNC_Part p in plugs_and_caps_loose)
                        {
                            if (p.component_type == (int)Components.eComponentType.Cap && p.size_id == size_id)
                            {
                                p.qty += qty;
                                return 0;
                            }
                        }
                        PlugsAndCaps.PNC_Part newcap = new PlugsAndCaps.PNC_Part();
                        newcap = this.getCap(size_id);
                        if (newcap != null)
                        {
                            newcap.qty = qty;
                            plugs_and_caps_loose.Add(newcap);
                        }
                        else
                        {
                            log.info(log.eApp.OPTIMIZER, "Cap not found for diameter_id " + size_id.ToString());
                        }
                        result = 0;
                    }
                }
            }
            catch
            {
                log.info(log.eApp.OPTIMIZER, "Unexpected error inserting welded cap Size:" + size_id.ToString() + " Qty:" + qty.ToString());
                result = -1;
            }
            return result;
        }
        /// <summary>
        /// Rebuilds PNCPartList from the components, components_parts and sizes2 tables for the two
        /// component gids named in the query. It returns the number of rows loaded, 0 when
        /// SqlUtils.reader gives null, and -1 when anything outside the row loop throws. Rows that
        /// fail to parse are skipped without logging, so the count can be lower than the number of
        /// rows returned.
        /// </summary>
        public int loadPlugsAndCapParts()
        {
            int cnt = 0;
            // Concatenating with an empty string turns a null VikingLocation into an empty one.
            // Doubling single quotes keeps the value inside its SQL string literal.
            string location = (config_vList.VikingLocation + "").Replace("'", "''");
            // project_location takes the location of the first project row. For each component
            // part, a part number at that project location is preferred (priority 1), then one at
            // the configured location (priority 2). If neither exists, COALESCE gives
            // NoPartNumber. The inner join on sz.id = cp.d1 leaves out any part whose d1 has no
            // sizes2 row.
            string sql = @"WITH project_location AS (
    SELECT location_gid FROM project LIMIT 1),
part_numbers_lookup AS (
    SELECT 
        pn.component_part_gid,
        pn.part_number,
        CASE 
            WHEN pn.location_gid = (SELECT location_gid FROM project_location) THEN 1
            WHEN pn.location_gid = '" + location + @"' THEN 2
            ELSE 3
        END as priority
    FROM part_numbers pn
    WHERE pn.location_gid IN ((SELECT location_gid FROM project_location), '" + location + @"')
)
select 
    c.gid as component_gid,
    c.name as component_name,
    c.component_type,
    cp.gid as components_parts_gid,
    COALESCE(
        (SELECT part_number 
         FROM part_numbers_lookup 
         WHERE component_part_gid = cp.gid 
         ORDER BY priority 
         LIMIT 1), 
        'NoPartNumber') as part_no,
    sz.imperial_desc as size_str,
    sz.imperial_val as size_dbl,
    sz.id as size_id
from components c
inner join components_parts cp on c.gid = cp.component_gid
inner join sizes2 sz on sz.id = cp.d1
where c.gid in('d26faf2e-3f85-499d-b3eb-5d4a2c7ba42a','c2fd3de8-1587-4e13-9f94-ec49fb694cfe');";
            try
            {
                // A null reader returns 0 before the list is replaced, so any PNCPartList from an
                // earlier call stays in place.
                SQLiteDataReader reader = SqlUtils.reader(sql);
                if (reader == null)
                {
                    return 0;
                }
                // The catalog is replaced, not merged, so calling this method twice does not
                // duplicate parts.
                PlugsAndCaps.PNCPartList = new List<PlugsAndCaps.PNC_Part>();
                while (reader.Read())
                {
                    try
                    {
                        PlugsAndCaps.PNC_Part pc = new PlugsAndCaps.PNC_Part();
                        Guid u = Guid.Empty;
                        Guid c2g = Guid.Empty;
                        // TryParse leaves Guid.Empty when the text is not a valid GUID, so a bad
                        // gid does not drop the row.
                        Guid.TryParse(reader["components_parts_gid"].ToString(), out u);
                        Guid.TryParse(reader["component_gid"].ToString(), out c2g);
                        pc.component_gid = c2g;
                        pc.components_parts_gid = u;
                        pc.part_number = reader["part_no"].ToString();
                        // int.Parse throws on empty or non-numeric text. The inner catch then
                        // skips only this row and the loop goes on.
                        pc.size_id = int.Parse(reader["size_id"].ToString());
                        pc.component_name = reader["component_name"].ToString();
                        pc.component_type = int.Parse(reader["component_type"].ToString());
                        // This is an unboxing cast, so it succeeds only when the reader hands back
                        // the value as a double. Any other type throws, and the row is skipped.
                        pc.size_dbl = (double)reader["size_dbl"];
                        pc.size_str = reader["size_str"].ToString();
                        PlugsAndCaps.PNCPartList.Add(pc);
                        cnt = cnt + 1;
                    }
                    catch
                    {
                        continue;
                    }
                }
                reader.Close();
                return cnt;
            }
            catch (Exception e) 
            {
                // Errors here go to the optimizer log as ERR, and the caller gets -1, which is
                // distinct from the 0 of an empty or unreadable result.
                projOptimizer.opt_log("loadPlugsAndCapsParts - " + e.ToString(), "ERR");
                return -1;
            }
        }

        /// <summary>
        /// Returns the first catalog entry of type Plug with the given size_id, or null. The object
        /// returned is the one stored in PNCPartList. The foreach needs PNCPartList to be non-null,
        /// so loadPlugsAndCapParts must have run.
        /// </summary>
        public PlugsAndCaps.PNC_Part getPlug(int size_id)
        {
            foreach (PlugsAndCaps.PNC_Part pc in PlugsAndCaps.PNCPartList)
            {
                if (pc.component_type == (int)Components.eComponentType.Plug && pc.size_id == size_id)
                {
                    return pc;
                }
            }
            return null;
        }

        /// <summary>
        /// Cap version of getPlug. It returns the first Cap entry with that size_id, or null, and
        /// has the same precondition on PNCPartList.
        /// </summary>
        public PlugsAndCaps.PNC_Part getCap(int size_id)
        {
            foreach (PlugsAndCaps.PNC_Part pc in PlugsAndCaps.PNCPartList)
            {
                if (pc.component_type == (int)Components.eComponentType.Cap && pc.size_id == size_id)
                {
                    return pc;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts caps and plugs for welded fabrication pieces and adds them to the loose tally. It
        /// returns -1 if the catalog is empty or on any exception, and 0 otherwise. Each piece at
        /// or above the caps minimum length gets caps and plugs derived from its outlets, and
        /// shorter pieces get none. The insert_* return values are ignored, so unknown sizes show
        /// up only in the log.
        /// </summary>
        public int doPlugsAndCaps_w()
        {
            try
            {
                // Without a catalog every insert would find nothing, so the method stops before
                // touching any piece.
                if (PlugsAndCaps.PNCPartList == null || PlugsAndCaps.PNCPartList.Count == 0)
                {
                    return -1;
                }
                // The minimum length comes from Options when running as VFab and from the project
                // table otherwise. The same rule is used by the threaded and nipple methods.
                double capsMinLen = 0;
                if (Options.opt.isVFab)
                {
                    capsMinLen = Options.opt.caps_min_length;
                }
                else
                {
                    capsMinLen = table.project.CapsMinLen;
                }


                foreach (Welded.WeldedFabOptimizedStockPipe fpiece in Welded.weldedFabricationList)
                {
                    List<Welded.WRawPipe> pieces = fpiece.fabPipePieces;
                    for (int i = 0, j = pieces.Count; i < j; i++)
                    {
                        Welded.WRawPipe g = pieces[i];
                        // The test is strictly less-than, so a piece exactly at capsMinLen is
                        // still processed. Example: with capsMinLen 12, a 12.0 piece is handled
                        // and an 11.9 piece is skipped.
                        if (g.pipe_length_dbl < capsMinLen)
                        {
                            continue;
                        }
                        // Diameter, section and schedule are read once per piece. The section id
                        // and schedule feed only the debug records, while the diameter also sizes
                        // caps.
                        int pipe_diameter_id = g.diameter_id;
                        string pipe_section_id = g.section_id;
                        string pipe_schedule = g.pipe_schedule;
                        List<Welded.PipeOutlet> outlets = g.Outlets;
                        // A piece with no outlets gets exactly one cap at its own diameter, logged
                        // as PIPE-W.
                        if (outlets == null || outlets.Count == 0)
                        {
                            this.insert_cap_w(pipe_diameter_id, 1);
                            this.doDebugLog(pipe_section_id, "Cap", 1, pipe_diameter_id, "PIPE-W", pipe_schedule);
                        }
                        else
                        {                            
                            // When the first outlet sits at run_length 0 or less, that end already
                            // carries an outlet, so the cap added after the outlet loop is left
                            // out. Only outlets[0] is checked, so the order of the outlet list
                            // matters.
                            bool addoneCapAtEndofPipeLen = outlets.Count > 0 && outlets[0].run_length <= 0;
                            foreach (Welded.PipeOutlet o in outlets)
                            {
                                // Fitting names are matched by substring on a lower-cased copy,
                                // and the first matching branch wins, so the order of these tests
                                // decides the outcome. The Insta and No Fitting tests below use
                                // o.fitting itself, so those two matches are case-sensitive.
                                string fit_global_lower = o.fitting.ToLower();
                                string make_on = o.make_on;
                                // Substring tests: a name containing atr, hole or drill anywhere
                                // adds nothing for this outlet.
                                if (fit_global_lower.Contains("atr") || fit_global_lower.Contains("hole") || fit_global_lower.Contains("drill"))
                                {
                                    continue;
                                }
                                else if (fit_global_lower.Contains("grv") && fit_global_lower.Contains("mt"))
                                {
                                    // Names containing both grv and mt, or both thr and mt, add
                                    // nothing.
                                    continue;
                                }
                                else if (fit_global_lower.Contains("thr") && fit_global_lower.Contains("mt"))
                                {
                                    continue;
                                }
                                else if (fit_global_lower.Contains("cap"))
                                {
                                    //skipping caps made at the other end at the other pipe becasue we get them elsewhere
                                    continue;
                                }
                                else if (fit_global_lower.Contains("pol"))
                                {
                                    // Names containing pol get one plug at the outlet's d2. Names
                                    // containing gol, tested next, get one cap at d2, so a name
                                    // containing both is treated as pol.
                                    this.insert_plug_w(o.d2, 1);
                                    this.doDebugLog(pipe_section_id, "Plug", 1, o.d2, "POL", o.fitting + " " + o.fitting_sizes_str);
                                }
                                else if (fit_global_lower.Contains("gol"))
                                {
                                    this.insert_cap_w(o.d2, 1);
                                    this.doDebugLog(pipe_section_id, "Cap", 1, o.d2, "GOL", o.fitting + " " + o.fitting_sizes_str);
                                }
                                else if (o.fitting.Contains("Insta") || fit_global_lower.Contains("igs"))
                                {
                                    // Insta is tested on the original text and is case-sensitive,
                                    // while igs is tested lower-cased. Either one gives one cap at
                                    // d2.
                                    this.insert_cap_w(o.d2, 1);
                                    this.doDebugLog(pipe_section_id, "Cap", 1, o.d2, "IGS", o.fitting + " " + o.fitting_sizes_str);
                                }
                                else if (o.fitting.Contains("No Fitting"))
                                {
                                    //capping the "hidden outlet on the pipe ends
                                    this.insert_cap_w(pipe_diameter_id, 1);
                                    // As in the no-outlet case, this cap uses the pipe's own
                                    // diameter rather than an outlet size.
                                    this.doDebugLog(pipe_section_id, "Cap", 1, pipe_diameter_id, "PIPE-W", pipe_schedule);
                                }
                                else if (make_on == "Y" || make_on == "B" || o.fitting_pos == "W" || o.fitting_pos == "M")
                                {
                                    // The remaining outlets count only when make_on is Y or B or
                                    // fitting_pos is W or M; otherwise nothing is added for them.
                                    // Within this group the reducing test comes first, so a name
                                    // such as reducing tee takes one plug at d1 here and never
                                    // reaches the tee branch.
                                    if (fit_global_lower.Contains("elbow") || fit_global_lower.Contains("companion") || fit_global_lower.Contains("flange") || fit_global_lower.Contains("flng") ||
                                        fit_global_lower.Contains("slip on") || fit_global_lower.Contains("neck") || fit_global_lower.Contains("reducing")) //do not forget reducing
                                    {
                                        // Both branches insert the same plug at d1 and differ only
                                        // in the note written to the debug log.
                                        if (fit_global_lower.Contains("reducing"))
                                        {
                                            this.insert_plug_w(o.d1, 1);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d1, "Reducing", o.fitting + " " + o.fitting_sizes_str);
                                        }
                                        else
                                        {
                                            this.insert_plug_w(o.d1, 1);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d1, "Flange/Elbow/Companion", o.fitting + " " + o.fitting_sizes_str);
                                        }

                                    }
                                    else if (fit_global_lower.Contains("tee"))
                                    {
                                        // A tee with make_on B gets plugs at d1 and d2. Any other
                                        // qualifying tee gets plugs at d2 and d3.
                                        if (make_on == "B")
                                        {
                                            this.insert_plug_w(o.d1, 1);
                                            this.insert_plug_w(o.d2, 1);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d1, "tee", o.fitting + " " + o.fitting_sizes_str);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d2, "tee", o.fitting + " " + o.fitting_sizes_str);
                                        }
                                        else
                                        {
                                            this.insert_plug_w(o.d2, 1);
                                            this.insert_plug_w(o.d3, 1);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d2, "tee", o.fitting + " " + o.fitting_sizes_str);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d3, "tee", o.fitting + " " + o.fitting_sizes_str);
                                        }
                                    }
                                    else if (fit_global_lower.Contains("cross"))
                                    {
                                        // The cross branch finds the first of d1..d4 equal to the
                                        // pipe's diameter and plugs the other three. Example: pipe
                                        // diameter 6 with d1=4, d2=6, d3=4, d4=2 fails the d1
                                        // test, matches d2, and adds plugs at 4, 4 and 2. Those
                                        // merge into one size-4 entry with qty 2 and one size-2
                                        // entry. If no diameter equals the pipe's, nothing is
                                        // added.
                                        if (o.d1 == pipe_diameter_id)
                                        {
                                            this.insert_plug_w(o.d2, 1);
                                            this.insert_plug_w(o.d3, 1);
                                            this.insert_plug_w(o.d4, 1);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d2, "PIPE-CROSS", o.fitting + " " + o.fitting_sizes_str);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d3, "PIPE-CROSS", o.fitting + " " + o.fitting_sizes_str);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d4, "PIPE-CROSS", o.fitting + " " + o.fitting_sizes_str);
                                        }
                                        else if (o.d2 == pipe_diameter_id)
                                        {
                                            this.insert_plug_w(o.d1, 1);
                                            this.insert_plug_w(o.d3, 1);
                                            this.insert_plug_w(o.d4, 1);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d1, "PIPE-CROSS", o.fitting + " " + o.fitting_sizes_str);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d3, "PIPE-CROSS", o.fitting + " " + o.fitting_sizes_str);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d4, "PIPE-CROSS", o.fitting + " " + o.fitting_sizes_str);
                                        }
                                        else if (o.d3 == pipe_diameter_id)
                                        {
                                            this.insert_plug_w(o.d1, 1);
                                            this.insert_plug_w(o.d2, 1);
                                            this.insert_plug_w(o.d4, 1);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d1, "PIPE-CROSS", o.fitting + " " + o.fitting_sizes_str);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d2, "PIPE-CROSS", o.fitting + " " + o.fitting_sizes_str);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d4, "PIPE-CROSS", o.fitting + " " + o.fitting_sizes_str);
                                        }
                                        else if (o.d4 == pipe_diameter_id)
                                        {
                                            this.insert_plug_w(o.d1, 1);
                                            this.insert_plug_w(o.d2, 1);
                                            this.insert_plug_w(o.d3, 1);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d1, "PIPE-CROSS", o.fitting + " " + o.fitting_sizes_str);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d2, "PIPE-CROSS", o.fitting + " " + o.fitting_sizes_str);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, o.d3, "PIPE-CROSS", o.fitting + " " + o.fitting_sizes_str);
                                        }
                                    }
                                    else if (fit_global_lower.Contains("bush") || fit_global_lower.Contains("coup") || fit_global_lower.Contains("union") || fit_global_lower.Contains("reducer"))
                                    {
                                        // Names containing bush, coup, union or reducer get one
                                        // plug at d2.
                                        this.insert_plug_w(o.d2, 1);
                                        this.doDebugLog(pipe_section_id, "Plug", 1, o.d2, "PIPE-BUSH/COUP/UNION", o.fitting + " " + o.fitting_sizes_str);
                                    }
                                }
                            }
                            // Added after all outlets: one extra cap at the pipe diameter, logged
                            // as Start Cap, unless the first outlet sits at the start of the run.
                            if (!addoneCapAtEndofPipeLen)
                            {
                                this.insert_cap_w(pipe_diameter_id, 1);
                                this.doDebugLog(pipe_section_id, "Start Cap", 1, pipe_diameter_id, "PIPE-W", pipe_schedule);
                            }


                        }
                    }
                }
                // On the machine that configCommon.isFenmenixMachine flags, the whole loose tally
                // is printed to the console, including entries from earlier calls.
                if (configCommon.isFenmenixMachine)
                {
                    foreach (PlugsAndCaps.PNC_Part p1 in PlugsAndCaps.plugs_and_caps_loose)
                    {
                        Console.WriteLine(p1.part_number + "  " + p1.qty.ToString() + "  " + p1.component_name);
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                // Any exception stops the remaining pieces. Entries already added to the tally
                // stay there.
                log.info(log.eApp.OPTIMIZER, "Unexpected error generating welded caps and plugs: " + e.ToString());
                return -1;
            }
        }
        

        /// <summary>
        /// Threaded counterpart of doPlugsAndCaps_w. It returns -1 without a catalog, 0 when there
        /// are no threaded pieces, and -1 on any exception. Each piece has an end fitting, a start
        /// fitting and a second fitting, each with its own diameters, size text and make_on flag.
        /// An end or start without a fitting gets a cap, and fittings made on the piece get plugs
        /// chosen by name over three passes.
        /// </summary>
        public int doPlugsAndCaps_t()
        {
            try
            {
                if (PlugsAndCaps.PNCPartList == null || PlugsAndCaps.PNCPartList.Count == 0)
                {
                    return -1;
                }
                // A null or empty list is a normal case here and returns 0, not -1.
                List<Threaded.ThreadedFabOptimizedStockPipe> tf = Threaded.threadedFabricationList;
                if (tf == null || tf.Count == 0)
                {
                    return 0;
                }

                double capsMinLen = 0;
                if (Options.opt.isVFab)
                {
                    capsMinLen = Options.opt.caps_min_length;
                } 
                else
                {
                    capsMinLen = table.project.CapsMinLen;
                }
                foreach (Threaded.ThreadedFabOptimizedStockPipe fpiece in Threaded.threadedFabricationList)
                {
                    List<Threaded.TRawPipe> pieces = fpiece.fabPipePieces;
                    // Stock pipes without pieces are skipped rather than treated as errors.
                    if (pieces == null || pieces.Count == 0)
                    {
                        continue;
                    }
                    for (int i = 0, j = pieces.Count; i < j; i++)
                    {
                        Threaded.TRawPipe g = pieces[i];
                        // Strict less-than, as in the welded method: a piece exactly at capsMinLen
                        // is processed.
                        if (g.pipe_length_dbl < capsMinLen)
                        {
                            continue;
                        }
                        int pipe_diameter_id = g.diameter_id;
                        string pipe_section_id = g.section_id;
                        string pipe_schedule = g.pipe_schedule;
                        string fit_global = g.fitting;
                        string fit_global_start = g.fitting_start;
                        string fit_global_second = g.fitting_second;
                        // Both end tests can fire, so a piece with no fitting at either end gets
                        // two caps. The test is case-insensitive, and a null or empty name counts
                        // as no fitting.
                        if (string.IsNullOrEmpty(fit_global) || fit_global.ToLower().Contains("no fitting")) //if no END fitting,then no cut 
                        {
                            this.insert_cap_t(pipe_diameter_id, 1);
                            this.doDebugLog(pipe_section_id, "End Cap", 1, pipe_diameter_id, "PIPE-T", pipe_schedule);
                        }
                        if (string.IsNullOrEmpty(fit_global_start) || fit_global_start.ToLower().Contains("no fitting"))
                        {
                            this.insert_cap_t(pipe_diameter_id, 1);
                            this.doDebugLog(pipe_section_id, "Start Cap", 1, pipe_diameter_id, "PIPE-T", pipe_schedule);
                        }
                        //might have to have an outlet cut, so no caps, but need to test all outlets
                        if ((!string.IsNullOrEmpty(fit_global) && !fit_global.ToLower().Contains("no fitting")) ||
                            (!string.IsNullOrEmpty(fit_global_start) && !fit_global_start.ToLower().Contains("no fitting"))) 
                        {

                            // Fitting passes run only when the end or start fitting is made on the
                            // piece, meaning make_on is Y or B. fit_second_make_on is not part of
                            // this gate and is read only in the tee branch.
                            string outlet_make_one_1 = g.fit_make_on;
                            string outlet_make_one_2 = g.fit_start_make_on;
                            string outlet_make_one_3 = g.fit_second_make_on;
                            if (outlet_make_one_1 == "Y" || outlet_make_one_1 == "B" ||
                               outlet_make_one_2 == "Y" || outlet_make_one_2 == "B")
                            {
                                // tCount is fixed at 3, so all three passes run each time. A pass
                                // whose fitting name is empty or contains no fitting matches none
                                // of the keywords below and adds nothing.
                                int tCount = 3;
                                bool want_tsec = false;

                                // want_tsec is true when a real second fitting follows. In the
                                // primary pass it turns off the conditional plugs below and, for
                                // crosses, sends the choice to the nfd5 comparisons.
                                if (!string.IsNullOrEmpty(fit_global_second) && !fit_global_second.ToLower().Contains("no fitting"))
                                {
                                    want_tsec = true;
                                }

                                for (int jloop = 0; jloop < tCount; jloop++)
                                {
                                    //set up data for each pass over 3 fitting sections(primary, start outlet, second outlet)
                                    int nfd1 = 0, nfd2 = 0, nfd3 = 0, nfd4 = 0, nfd5 = 0;
                                    string fit_global_lower = "", fit_sizes = "", fit_diams = "";
                                    bool primaryPass = false, startPass = false, secondPass = false;
                                    // Pass 0 reads the end fitting's diameters, pass 1 the start
                                    // fitting's and pass 2 the second fitting's. Exactly one of
                                    // the three pass flags is true in each pass.
                                    if (jloop == 0)  //primary outlet
                                    {
                                        nfd1 = g.fit_d1;
                                        nfd2 = g.fit_d2;
                                        nfd3 = g.fit_d3;
                                        nfd4 = g.fit_d4;
                                        // nfd5 is set only in the primary pass, to the second
                                        // fitting's d1. In the start and second passes it stays 0,
                                        // so their cross comparisons against nfd5 match only a
                                        // diameter of 0.
                                        nfd5 = g.fit_second_d1;
                                        // The null-conditional call with ?? turns a null name into
                                        // an empty string, so the Contains tests below never meet
                                        // null.
                                        fit_global_lower = fit_global?.ToLower() ?? "";
                                        fit_sizes = g.fit_sizes;
                                        fit_diams = fit_global + " " + fit_sizes;
                                        primaryPass = true;
                                        startPass = false;
                                        secondPass = false;
                                    }
                                    else if (jloop == 1) //start outlet
                                    {
                                        nfd1 = g.fit_start_d1;
                                        nfd2 = g.fit_start_d2;
                                        nfd3 = g.fit_start_d3;
                                        nfd4 = g.fit_start_d4;
                                        fit_global_lower = fit_global_start?.ToLower() ?? "";
                                        fit_sizes = g.fit_start_sizes;
                                        fit_diams = fit_global_start + " " + fit_sizes;
                                        primaryPass = false;
                                        startPass = true;
                                        secondPass = false;
                                    }
                                    else if (jloop == 2)
                                    {
                                        nfd1 = g.fit_second_d1;
                                        nfd2 = g.fit_second_d2;
                                        nfd3 = g.fit_second_d3;
                                        nfd4 = g.fit_second_d4;
                                        fit_global_lower = fit_global_second?.ToLower() ?? "";
                                        fit_sizes = g.fit_second_sizes;
                                        fit_diams = fit_global_second + " " + fit_sizes;
                                        primaryPass = false;
                                        startPass = false;
                                        secondPass = true;
                                    }
                                    // Elbow, companion, flange and flng names get one plug at
                                    // nfd2, but only in the primary pass with no second fitting or
                                    // in the start pass. The second pass adds nothing for these
                                    // names.
                                    if (fit_global_lower.Contains("elbow") || fit_global_lower.Contains("companion") || fit_global_lower.Contains("flange") || fit_global_lower.Contains("flng"))
                                    {

                                        if ((primaryPass && !want_tsec) || startPass)  //always use the 2nd fitting diameter if it is there
                                        {
                                            this.insert_plug_t(nfd2, 1);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, nfd2, "PIPE-ELL/Flange", fit_diams);
                                        }
                                    }
                                    else if (fit_global_lower.Contains("bush") || fit_global_lower.Contains("coup") || fit_global_lower.Contains("union") || fit_global_lower.Contains("reducer"))
                                    {
                                        // Unlike the elbow group, bush, coup, union and reducer
                                        // names also plug nfd2 in the second pass.
                                        if ((primaryPass && !want_tsec) || startPass || secondPass)  //always use the 2nd fitting diameter if it is there
                                        {
                                            this.insert_plug_t(nfd2, 1);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, nfd2, "PIPE-BUSH/COUP/UNION", fit_diams);
                                        }
                                    }
                                    else if (fit_global_lower.Contains("tee"))
                                    {
                                        // The make_on flag is chosen per pass: fit_start_make_on
                                        // for the start pass, fit_second_make_on for the second
                                        // and fit_make_on for the primary. B adds a plug at nfd1
                                        // and any other value a plug at nfd2, unconditionally. The
                                        // second plug, at nfd2 or nfd3, follows only in the
                                        // primary pass without a second fitting or in the start
                                        // pass.
                                        if ((startPass ? outlet_make_one_2 : secondPass ? outlet_make_one_3 : outlet_make_one_1) == "B") //if boss on main pipe, its one plug, if boss on tee, its 2 plugs
                                        {
                                            this.insert_plug_t(nfd1, 1);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, nfd1, "PIPE-TEE", fit_diams);
                                            if ((primaryPass && !want_tsec) || startPass)  //always use the 2nd fitting diameter if it is there
                                            {
                                                this.insert_plug_t(nfd2, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd2, "PIPE-TEE", fit_diams);
                                            }
                                        }
                                        else
                                        {
                                            // With a flag other than B, a tee in the second pass,
                                            // or in the primary pass with want_tsec set, adds just
                                            // this single plug.
                                            this.insert_plug_t(nfd2, 1);
                                            this.doDebugLog(pipe_section_id, "Plug", 1, nfd2, "PIPE-TEE", fit_diams);
                                            if ((primaryPass && !want_tsec) || startPass)  //always use the 2nd fitting diameter if it is there
                                            {
                                                this.insert_plug_t(nfd3, 1); //base of tee to side of pipe piece
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd3, "PIPE-TEE", fit_diams);
                                            }
                                        }

                                    }

                                    else if (fit_global_lower.Contains("cross"))
                                    {
                                        // Cross handling looks for the pipe diameter among
                                        // nfd1..nfd4 in that order. In the primary pass without a
                                        // second fitting, or in the start pass, the other three
                                        // sizes are plugged; otherwise the code checks which other
                                        // diameter equals nfd5. Example: pipe 7 with nfd1=7,
                                        // nfd2=5, nfd3=4, nfd4=4 and a second fitting whose d1 is
                                        // 5, in the primary pass: nfd2 equals nfd5, so the plugs
                                        // at 4 and 4 merge into one size-4 entry with qty 2.
                                        if (nfd1 == pipe_diameter_id)
                                        {
                                            if ((primaryPass && !want_tsec) || startPass)  //always use the 2nd fitting diameter if it is there
                                            {
                                                this.insert_plug_t(nfd2, 1);
                                                this.insert_plug_t(nfd3, 1);
                                                this.insert_plug_t(nfd4, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd2, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd3, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd4, "PIPE-CROSS", fit_diams);
                                            }
                                            else if (nfd2 == nfd5)
                                            {
                                                this.insert_plug_t(nfd3, 1);
                                                this.insert_plug_t(nfd4, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd3, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd4, "PIPE-CROSS", fit_diams);
                                            }
                                            else if (nfd3 == nfd5)
                                            {
                                                this.insert_plug_t(nfd2, 1);
                                                this.insert_plug_t(nfd4, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd2, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd4, "PIPE-CROSS", fit_diams);
                                            }
                                            else if (nfd4 == nfd5)
                                            {
                                                this.insert_plug_t(nfd2, 1);
                                                this.insert_plug_t(nfd3, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd2, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd3, "PIPE-CROSS", fit_diams);
                                            }
                                        }
                                        else if (nfd2 == pipe_diameter_id)
                                        {
                                            if ((primaryPass && !want_tsec) || startPass)  //always use the 2nd fitting diameter if it is there
                                            {
                                                this.insert_plug_t(nfd1, 1);
                                                this.insert_plug_t(nfd3, 1);
                                                this.insert_plug_t(nfd4, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd1, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd3, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd4, "PIPE-CROSS", fit_diams);
                                            }
                                            else if (nfd1 == nfd5)
                                            {
                                                // When the pipe is on nfd1 or nfd2, each nfd5 match
                                                // inserts two plugs.
                                                this.insert_plug_t(nfd3, 1);
                                                this.insert_plug_t(nfd4, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd3, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd4, "PIPE-CROSS", fit_diams);
                                            }
                                            else if (nfd3 == nfd5)
                                            {
                                                this.insert_plug_t(nfd1, 1);
                                                this.insert_plug_t(nfd4, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd1, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd4, "PIPE-CROSS", fit_diams);
                                            }
                                            else if (nfd4 == nfd5)
                                            {
                                                this.insert_plug_t(nfd1, 1);
                                                this.insert_plug_t(nfd3, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd1, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd3, "PIPE-CROSS", fit_diams);
                                            }
                                        }
                                        else if (nfd3 == pipe_diameter_id)
                                        {
                                            if ((primaryPass && !want_tsec) || startPass)  //always use the 2nd fitting diameter if it is there
                                            {
                                                this.insert_plug_t(nfd1, 1);
                                                this.insert_plug_t(nfd2, 1);
                                                this.insert_plug_t(nfd4, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd1, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd2, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd4, "PIPE-CROSS", fit_diams);
                                            }
                                            else if (nfd1 == nfd5)
                                            {
                                                // When the pipe is on nfd3 or nfd4, each nfd5 match
                                                // inserts three plugs, exactly the sizes listed in
                                                // that branch.
                                                this.insert_plug_t(nfd2, 1);
                                                this.insert_plug_t(nfd3, 1);
                                                this.insert_plug_t(nfd4, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd2, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd3, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd4, "PIPE-CROSS", fit_diams);
                                            }
                                            else if (nfd2 == nfd5)
                                            {
                                                this.insert_plug_t(nfd1, 1);
                                                this.insert_plug_t(nfd3, 1);
                                                this.insert_plug_t(nfd4, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd1, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd3, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd4, "PIPE-CROSS", fit_diams);
                                            }
                                            else if (nfd4 == nfd5)
                                            {
                                                this.insert_plug_t(nfd1, 1);
                                                this.insert_plug_t(nfd2, 1);
                                                this.insert_plug_t(nfd3, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd1, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd2, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd3, "PIPE-CROSS", fit_diams);
                                            }
                                        }
                                        else if (nfd4 == pipe_diameter_id)
                                        {
                                            if ((primaryPass && !want_tsec) || startPass)  //always use the 2nd fitting diameter if it is there
                                            {
                                                this.insert_plug_t(nfd1, 1);
                                                this.insert_plug_t(nfd2, 1);
                                                this.insert_plug_t(nfd3, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd1, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd2, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd3, "PIPE-CROSS", fit_diams);
                                            }
                                            else if (nfd1 == nfd5)
                                            {
                                                this.insert_plug_t(nfd2, 1);
                                                this.insert_plug_t(nfd3, 1);
                                                this.insert_plug_t(nfd4, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd2, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd3, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd4, "PIPE-CROSS", fit_diams);
                                            }
                                            else if (nfd2 == nfd5)
                                            {
                                                this.insert_plug_t(nfd1, 1);
                                                this.insert_plug_t(nfd3, 1);
                                                this.insert_plug_t(nfd4, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd1, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd3, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd4, "PIPE-CROSS", fit_diams);
                                            }
                                            else if (nfd3 == nfd5)
                                            {
                                                this.insert_plug_t(nfd1, 1);
                                                this.insert_plug_t(nfd2, 1);
                                                this.insert_plug_t(nfd4, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd1, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd2, "PIPE-CROSS", fit_diams);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, nfd4, "PIPE-CROSS", fit_diams);
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Console dump of the whole tally on the flagged machine, as in the welded method.
                if (configCommon.isFenmenixMachine)
                {
                    foreach (PlugsAndCaps.PNC_Part p1 in PlugsAndCaps.plugs_and_caps_loose)
                    {
                        Console.WriteLine(p1.part_number + "  " + p1.qty.ToString() + "  " + p1.component_name);
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                // Any exception stops the remaining pieces and returns -1. Plugs and caps already
                // inserted stay in the tally.
                log.info(log.eApp.OPTIMIZER, "Unexpected error generating threaded caps and plugs: " + e.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Nipple counterpart of doPlugsAndCaps_t, walking Threaded.nippleList instead of
        /// fabrication pieces. It returns -1 without a catalog, 0 when there are no nipples, and -1
        /// on any exception. It uses the same three fitting passes, with drillholes,
        /// easiertoburyacap and easiertocutacap in the roles of the end, start and second passes.
        /// The differences lie in the keyword sets and in which make_on flag the tee reads.
        /// </summary>
        public int doPlugsAndCaps_nip()
        {
            try
            {
                if (PlugsAndCaps.PNCPartList == null || PlugsAndCaps.PNCPartList.Count == 0)
                {
                    return -1;
                }
                List<Threaded.Nipple> nf = Threaded.nippleList;
                if (nf == null || nf.Count == 0)
                {
                    return 0;
                }

                double capsMinLen = 0;
                if (Options.opt.isVFab)
                {
                    capsMinLen = Options.opt.caps_min_length;
                }
                else
                {
                    capsMinLen = table.project.CapsMinLen;
                }
                for (int i = 0, icnt = nf.Count; i < icnt; i++)
                {
                    Threaded.Nipple g = nf[i];
                    // Written as !(length < min), so a nipple exactly at capsMinLen is processed,
                    // as with the other piece types.
                    if (!(g.length < capsMinLen))
                    {
                        int pipe_diameter_id = g.diameter_id;
                        string pipe_section_id = g.section_id;
                        string pipe_schedule = g.pipe_sched;
                        string fit_global = g.fitting;
                        string fit_global_start = g.fitting_start; //check if there is anything on the start/beginning of the pipe
                        string fit_global_second = g.fitting_second; //check if there is any fitting past the first fitting on the end of the pipe

                        // End and start caps follow the same rules as for threaded pieces. They
                        // use the nipple's diameter and are logged with the note NIPPLE.
                        if (string.IsNullOrEmpty(fit_global) || fit_global.ToLower().Contains("no fitting")) //if no END fitting,then no cut 
                        {
                            this.insert_cap_t(pipe_diameter_id, 1);
                            this.doDebugLog(pipe_section_id, "End Cap", 1, pipe_diameter_id, "NIPPLE", pipe_schedule);

                        }
                        if (string.IsNullOrEmpty(fit_global_start) || fit_global_start.ToLower().Contains("no fitting"))
                        {
                            this.insert_cap_t(pipe_diameter_id, 1);
                            this.doDebugLog(pipe_section_id, "Start Cap", 1, pipe_diameter_id, "NIPPLE", pipe_schedule);
                        }
                        //might have to have an outlet cut, so no caps, but need to test all outlets
                        if ((!string.IsNullOrEmpty(fit_global) && !fit_global.ToLower().Contains("no fitting")) ||
                            (!string.IsNullOrEmpty(fit_global_start) && !fit_global_start.ToLower().Contains("no fitting"))) //Have to test for cut ends anywhere else
                        {
                            string make_on_1 = g.make_on;
                            string make_on_2 = g.make_on_start;
                            // Only make_on and make_on_start gate the passes; no make_on flag for
                            // the second fitting is read anywhere in this method.
                            if (make_on_1 == "Y" || make_on_1 == "B" ||
                               make_on_2 == "Y" || make_on_2 == "B")
                            {
                                int maxfits = 0;
                                bool need_second_fit = false;
                                if (!string.IsNullOrEmpty(fit_global_second) && !fit_global_second.ToLower().Contains("no fitting"))
                                {
                                    need_second_fit = true;
                                }
                                // maxfits is set to 3 unconditionally, so all three passes run for
                                // every nipple that reaches this point.
                                maxfits = 3;
                                
                                if (maxfits > 0)
                                {
                                    // The three flags mark which pass is running: drillholes for
                                    // the end fitting, easiertoburyacap for the start fitting and
                                    // easiertocutacap for the second fitting. Each pass sets all
                                    // three, so only one is true at a time.
                                    bool drillholes = false;
                                    bool easiertoburyacap = false;
                                    bool easiertocutacap = false;
                                    //loop here by fitting points to add caps or plugs
                                    for (int friter = 0; friter < maxfits; friter++)  //0 head fitting, 1 tail fitting...but not if cp published
                                    {
                                        int rfd1 = 0, rfd2 = 0, rfd3 = 0, rfd4 = 0, rfd5 = 0;
                                        string fittingName = "";
                                        string fit_sizes = "";
                                        string fit_diameters = "";
                                        if (friter == 0)
                                        {
                                            rfd1 = g.fit_d1;
                                            rfd2 = g.fit_d2;
                                            rfd3 = g.fit_d3;
                                            rfd4 = g.fit_d4;
                                            // rfd5 holds the second fitting's d1 only in the first
                                            // pass and stays 0 in the others, as nfd5 does in
                                            // doPlugsAndCaps_t.
                                            rfd5 = g.fit_second_d1;
                                            fittingName = fit_global?.ToLower() ?? "";
                                            fit_sizes = g.fit_sizes;
                                            fit_diameters = fit_global + " " + fit_sizes;
                                            drillholes = true;
                                            easiertoburyacap = false;
                                            easiertocutacap = false;
                                        }
                                        else if (friter == 1)
                                        {
                                            rfd1 = g.fit_start_d1;
                                            rfd2 = g.fit_start_d2;
                                            rfd3 = g.fit_start_d3;
                                            rfd4 = g.fit_start_d4;
                                            fittingName = fit_global_start?.ToLower() ?? "";
                                            fit_sizes = g.fit_start_sizes;
                                            fit_diameters = fit_global_start + " " + fit_sizes;
                                            drillholes = false;
                                            easiertoburyacap = true;
                                            easiertocutacap = false;
                                        }
                                        else if (friter == 2)
                                        {
                                            rfd1 = g.fit_second_d1;
                                            rfd2 = g.fit_second_d2;
                                            rfd3 = g.fit_second_d3;
                                            rfd4 = g.fit_second_d4;
                                            fittingName = fit_global_second?.ToLower() ?? "";
                                            fit_sizes = g.fit_second_sizes;
                                            fit_diameters = fit_global_second + " " + fit_sizes;
                                            drillholes = false;
                                            easiertoburyacap = false;
                                            easiertocutacap = true;
                                        }
                                        // Elbow, companion and flange names plug rfd2 only in the
                                        // end-fitting pass without a second fitting, or in the
                                        // start-fitting pass.
                                        if (fittingName.Contains("elbow") || fittingName.Contains("companion") || fittingName.Contains("flange"))
                                        {
                                            if ((drillholes && !need_second_fit) || easiertoburyacap) //only look at the drilled holes fittings if not cut, or we are easier to bury it
                                            {
                                                this.insert_plug_t(rfd2, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, rfd2, "NIP-ELL", fit_diameters);
                                            }
                                        }
                                        else if (fittingName.Contains("bush") || fittingName.Contains("coup") || fittingName.Contains("union") || fittingName.Contains("reducer"))
                                        {
                                            // Bush, coup, union and reducer names plug rfd2 in
                                            // every pass except the end-fitting pass when a second
                                            // fitting follows.
                                            if ((drillholes && !need_second_fit) || easiertoburyacap || easiertocutacap) //only look at the drilled holes fittings if not cut, or we are easier to bury it
                                            {
                                                this.insert_plug_t(rfd2, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, rfd2, "NIP-BUSH/COUP/UNION", fit_diameters);
                                            }
                                        }
                                        else if (fittingName.Contains("tee"))
                                        {
                                            // The tee choice reads make_on_1, the end fitting's
                                            // flag, in all three passes, while the threaded method
                                            // switches flag per pass. B plugs rfd1 and any other
                                            // value plugs rfd2; the second plug follows only in
                                            // the end pass without a second fitting or in the
                                            // start pass.
                                            if (make_on_1 == "B")
                                            {
                                                this.insert_plug_t(rfd1, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, rfd1, "NIP-TEE", fit_diameters);
                                                if ((drillholes && !need_second_fit) || easiertoburyacap) //always use the 2nd fitting diameter if it is there
                                                {
                                                    this.insert_plug_t(rfd2, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd2, "NIP-TEE", fit_diameters);
                                                }
                                            }
                                            else
                                            {
                                                this.insert_plug_t(rfd2, 1);
                                                this.doDebugLog(pipe_section_id, "Plug", 1, rfd2, "NIP-TEE", fit_diameters);
                                                if ((drillholes && !need_second_fit) || easiertoburyacap) //always use the 2nd fitting diameter if it is there
                                                {
                                                    this.insert_plug_t(rfd3, 1); //base of tee to side of pipe piece
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd3, "NIP-TEE", fit_diameters);
                                                }
                                            }
                                        }
                                        else if (fittingName.Contains("cross"))
                                        {
                                            // Crosses follow the same search as in
                                            // doPlugsAndCaps_t: find the nipple's diameter among
                                            // rfd1..rfd4, plug the other three in the
                                            // unconditional case, and otherwise use the rfd5
                                            // match. If no diameter equals the nipple's, nothing
                                            // is added.
                                            if (rfd1 == pipe_diameter_id)
                                            {
                                                if ((drillholes && !need_second_fit) || easiertoburyacap) //only look at the drilled holes fittings if not cut, or we are easier to bury it
                                                {
                                                    this.insert_plug_t(rfd2, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd2, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd3, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd3, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd4, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd4, "NIP-CROSS", fit_diameters);
                                                }
                                                else if (rfd2 == rfd5)
                                                {
                                                    this.insert_plug_t(rfd3, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd3, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd4, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd4, "NIP-CROSS", fit_diameters);
                                                }
                                                else if (rfd3 == rfd5)
                                                {
                                                    this.insert_plug_t(rfd2, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd2, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd4, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd4, "NIP-CROSS", fit_diameters);
                                                }
                                                else if (rfd4 == rfd5)
                                                {
                                                    this.insert_plug_t(rfd2, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd2, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd3, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd3, "NIP-CROSS", fit_diameters);
                                                }
                                            }
                                            else if (rfd2 == pipe_diameter_id)
                                            {
                                                if ((drillholes && !need_second_fit) || easiertoburyacap) //only look at the drilled holes fittings if not cut, or we are easier to bury it
                                                {
                                                    this.insert_plug_t(rfd1, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd1, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd3, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd3, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd4, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd4, "NIP-CROSS", fit_diameters);
                                                }
                                                else if (rfd1 == rfd5)
                                                {
                                                    // In this branch and in the rfd3 and rfd4 branches,
                                                    // each rfd5 match inserts three plugs. In the rfd1
                                                    // branch it inserts two.
                                                    this.insert_plug_t(rfd2, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd2, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd3, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd3, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd4, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd4, "NIP-CROSS", fit_diameters);
                                                }
                                                else if (rfd2 == rfd5)
                                                {
                                                    this.insert_plug_t(rfd1, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd1, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd3, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd3, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd4, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd4, "NIP-CROSS", fit_diameters);
                                                }
                                                else if (rfd4 == rfd5)
                                                {
                                                    this.insert_plug_t(rfd1, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd1, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd2, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd2, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd3, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd3, "NIP-CROSS", fit_diameters);
                                                }
                                            }
                                            else if (rfd3 == pipe_diameter_id)
                                            {
                                                if ((drillholes && !need_second_fit) || easiertoburyacap) //only look at the drilled holes fittings if not cut, or we are easier to bury it
                                                {
                                                    this.insert_plug_t(rfd1, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd1, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd2, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd2, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd4, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd4, "NIP-CROSS", fit_diameters);
                                                }
                                                else if (rfd1 == rfd5)
                                                {
                                                    this.insert_plug_t(rfd2, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd2, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd3, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd3, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd4, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd4, "NIP-CROSS", fit_diameters);
                                                }
                                                else if (rfd2 == rfd5)
                                                {
                                                    this.insert_plug_t(rfd1, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd1, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd3, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd3, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd4, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd4, "NIP-CROSS", fit_diameters);
                                                }
                                                else if (rfd4 == rfd5)
                                                {
                                                    this.insert_plug_t(rfd1, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd1, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd2, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd2, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd3, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd3, "NIP-CROSS", fit_diameters);
                                                }
                                            }
                                            else if (rfd4 == pipe_diameter_id)
                                            {
                                                if ((drillholes && !need_second_fit) || easiertoburyacap) //only look at the drilled holes fittings if not cut, or we are easier to bury it
                                                {
                                                    this.insert_plug_t(rfd1, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd1, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd2, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd2, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd3, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd3, "NIP-CROSS", fit_diameters);
                                                }
                                                else if (rfd1 == rfd5)
                                                {
                                                    this.insert_plug_t(rfd2, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd2, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd3, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd3, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd4, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd4, "NIP-CROSS", fit_diameters);
                                                }
                                                else if (rfd2 == rfd5)
                                                {
                                                    this.insert_plug_t(rfd1, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd1, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd3, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd3, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd4, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd4, "NIP-CROSS", fit_diameters);
                                                }
                                                else if (rfd3 == rfd5)
                                                {
                                                    this.insert_plug_t(rfd1, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd1, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd2, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd2, "NIP-CROSS", fit_diameters);
                                                    this.insert_plug_t(rfd3, 1);
                                                    this.doDebugLog(pipe_section_id, "Plug", 1, rfd3, "NIP-CROSS", fit_diameters);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
               
                // Console dump of the whole tally on the flagged machine, as in the other two
                // methods.
                if (configCommon.isFenmenixMachine)
                {
                    foreach (PlugsAndCaps.PNC_Part p1 in PlugsAndCaps.plugs_and_caps_loose)
                    {
                        Console.WriteLine(p1.part_number + "  " + p1.qty.ToString() + "  " + p1.component_name);
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                // Any exception stops the remaining nipples. Entries already added to the tally
                // stay there, and -1 is returned.
                log.info(log.eApp.OPTIMIZER, "Unexpected error generating nipple caps and plugs: " + e.ToString());
                return -1;
            }
        }

        public int doPlugsAndCaps_Trapeze()
        {
            return 0;
        }

        public int clearLoose()
        {
            return 0;
        }

        /// <summary>
        /// Writes each tally entry as one row of opt_raw_materials through the first connection in
        /// table.vListComponentSqlConnections. All rows go in one transaction, committed after the
        /// loop. It returns 0 once the loop finishes, even when some rows failed, and -1 if
        /// anything outside the per-row handler throws. An empty tally writes nothing and returns
        /// 0.
        /// </summary>
        public async Task<int> writeLoose()
        {
            int cnt = 0;
            try
            {
                // plugs_and_caps_loose must exist. A null list throws here, is reported to both
                // logs and gives -1.
                if (plugs_and_caps_loose.Count > 0)
                {
                    using (SQLiteCommand sqlite_cmd = new SQLiteCommand(table.vListComponentSqlConnections[0]))
                    {
                        // All inserts share one transaction. If an error escapes the per-row
                        // catch, the transaction is disposed without a commit, which rolls back
                        // every row inserted so far.
                        using (System.Data.SQLite.SQLiteTransaction insertTransaction = table.vListComponentSqlConnections[0].BeginTransaction()) 
                        {
                            foreach (PlugsAndCaps.PNC_Part p in PlugsAndCaps.plugs_and_caps_loose)
                            {
                                try
                                {
                                    // A fresh command per row keeps parameters from piling up, and
                                    // each command is bound to the shared transaction before it
                                    // runs.
                                    using (SQLiteCommand insertCommand = table.vListComponentSqlConnections[0].CreateCommand()) 
                                    {
                                        insertCommand.Transaction = insertTransaction; // Assign the transaction to the command
                                        insertCommand.CommandText = "insert into opt_raw_materials(org, grp, cat, qty, descr, part_no, component_part_gid, d1, color_code) values(:org, :grp, :cat, :qty, :descr, :part_no, :component_part_gid, :d1, :color_code)";
                                        // Every row gets the same fixed org, grp and cat values
                                        // and an empty color_code. Only qty, description, part
                                        // number, part gid and d1 vary by entry.
                                        insertCommand.Parameters.Add(":org", DbType.String).Value = "Loose Materials";
                                        insertCommand.Parameters.Add(":grp", DbType.Int32).Value = 11;
                                        insertCommand.Parameters.Add(":cat", DbType.String).Value = "Caps & Plugs";
                                        insertCommand.Parameters.Add(":qty", DbType.Int32).Value = p.qty;
                                        // descr joins the component name and size_str with a
                                        // space, and the part gid is stored in its text form.
                                        insertCommand.Parameters.Add(":descr", DbType.String).Value = p.component_name + " " + p.size_str;
                                        insertCommand.Parameters.Add(":part_no", DbType.String).Value = p.part_number;
                                        insertCommand.Parameters.Add(":component_part_gid", DbType.String).Value = p.components_parts_gid.ToString();
                                        insertCommand.Parameters.Add(":d1", DbType.Int32).Value = p.size_id;
                                        insertCommand.Parameters.Add(":color_code", DbType.String).Value = "";
                                        // Each insert is awaited before the next starts, so rows
                                        // are written one at a time in tally order.
                                        await insertCommand.ExecuteNonQueryAsync();
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failing row is logged and skipped. The loop continues, and
                                    // the other rows still commit with the transaction.
                                    projOptimizer.opt_log("Writing PlugsAndCaps to opt_raw_materials error - " + e.ToString(), "ERR");
                                }
                                cnt = cnt + 1;
                            }
                            insertTransaction.Commit();
                        }
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                log.info(log.eApp.OPTIMIZER, "Unexpected error writing welded caps and plugs in Loose: " + e.ToString());
                projOptimizer.opt_log("Writing Plugs and Caps in Loose error - " + e.ToString(), "ERR");
                return -1;
            }
        }


        /// <summary>
        /// Writes pnc_debug_log as an HTML table to output_folder plus project_name plus
        /// _plugs_n_caps.html. Rows are sorted by type, then size_id, then section_id, with a grey
        /// Total row after each run of the same type and size text. The method always returns 0.
        /// The file is deleted first and then opened in append mode for the header and again for
        /// each record, so the finished file holds only this run.
        /// </summary>
        public int writeDebugOutput()
        {
            // The path is plain concatenation, so output_folder has to end with a directory
            // separator for the file to land inside that folder.
            string debuglog_filename = projOptimizer.output_folder + projOptimizer.project_name + "_plugs_n_caps.html";
            // unprint opens the document and the table. endofprint closes them and is written only
            // after the last record.
            string unprint = "<!DOCTYPE html><head><meta charset=\"utf-8\">\r\n" +
                "    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\r\n" +
                "    <meta http-equiv=\"X-UA-Compatible\" content=\"ie=edge\">    \r\n" +
                "    <meta http-equiv=\"cache-control\" content=\"no-cache\"> <!-- tells browser not to cache -->\r\n" +
                "    <meta http-equiv=\"expires\" content=\"0\"> <!-- says that the cache expires 'now' -->\r\n" +
                "    <meta http-equiv=\"pragma\" content=\"no-cache\"> <!-- says not to use cached stuff, if there is any --></head><body><table width='90%' style='font-family:arial;margin-left:auto; margin-right:auto;' cellspacing='0'>";
            string endofprint = "</TABLE></body></ html> ";
            // cntor is 1-based and equals the current record's position in sorted order, so it
            // matches pnc_debug_log.Count on the last record.
            int cntor = 1;
            string cur_type = "";
            string cur_size = "";
            int cur_size_qty = 0;
            // Deleting first matters because every writer below appends to the file.
            if (File.Exists(debuglog_filename))
            {
                File.Delete(debuglog_filename);
            }
            // pnc_debug_log is only filled on the machine that configCommon.isFenmenixMachine
            // flags. On other machines it stays null unless something else creates it.
            if (pnc_debug_log.Count > 0)
            {
                // The header row is written through its own writer, which is closed before the
                // record loop opens the file again.
                using (StreamWriter sw_debug = new StreamWriter(debuglog_filename, true, System.Text.Encoding.UTF8, 65536))
                {
                    sw_debug.WriteLine(unprint);
                    sw_debug.WriteLine("<tr style='background:silver;'>");
                    sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' align = 'center' ><b>LineID</b></td>");
                    sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' align = 'center' ><b>Qty</b></td>");
                    sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' align = 'center' ><b>Type</b></td>");
                    sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' align = 'center' ><b>Size</b></td>");
                    sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;'><b>Note</b></td>");
                    sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;'><b>Desc</b></td>");
                    sw_debug.WriteLine("</tr>");
                }
                // Records sharing a type and size sit next to each other after this sort, and the
                // running total below relies on that.
                foreach (PlugsAndCaps.DebugRec pnc in pnc_debug_log.OrderBy(p => p.type).ThenBy(p => p.size_id).ThenBy(p => p.section_id))
                {
                    using (StreamWriter sw_debug = new StreamWriter(debuglog_filename, true, System.Text.Encoding.UTF8, 65536))
                    {
                        // A change of type or size text closes the previous group with a Total row
                        // and resets the count. The cntor > 1 check keeps a Total from being
                        // written before the first record. Example: Cap A qty 1, Cap A qty 1, Plug
                        // B qty 1 gives the rows Cap A, Cap A, Total 2 Cap A, Plug B, and then the
                        // final Total 1 Plug B.
                        if (cur_type != pnc.type || cur_size != pnc.size_str)
                        {
                            if (cntor > 1)
                            {
                                sw_debug.WriteLine("<tr style='background:silver;'>");
                                sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' align = 'center' ><b>Total</b></td>");
                                sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' align = 'center' > <b>" + cur_size_qty.ToString() + "</b></td>");
                                sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' align = 'center' > <b>" + cur_type.ToString() + "</b></td>");
                                sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' align = 'center' > <b>" + cur_size.ToString() + "</b></td>");
                                sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' > </td>");
                                sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' > </td>");
                                sw_debug.WriteLine("</tr>");
                                cur_size_qty = 0;
                            }
                        }
                        sw_debug.WriteLine("<tr>");
                        sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' align = 'center' > " + pnc.section_id.ToString() + " </td>");
                        sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' align = 'center' > " + pnc.qty.ToString() + " </td>");
                        sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' align = 'center' > " + pnc.type.ToString() + " </td>");
                        sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' align = 'center' > " + pnc.size_str.ToString() + " </td>");
                        sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;'> " + pnc.note.ToString() + " </td>");
                        sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;'> " + pnc.desc.ToString() + " </td>");
                        sw_debug.WriteLine("</tr>");
                        // On the last record, its own qty is added before the final Total row,
                        // because the normal update below comes too late for that row. The closing
                        // tags follow.
                        if (cntor == pnc_debug_log.Count)
                        {
                            cur_size_qty = cur_size_qty + pnc.qty;
                            cur_type = pnc.type;
                            cur_size = pnc.size_str;

                            sw_debug.WriteLine("<tr style='background:silver;'>");
                            sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' align = 'center' ><b>Total</b></td>");
                            sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' align = 'center' > <b>" + cur_size_qty.ToString() + "</b></td>");
                            sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' align = 'center' > <b>" + cur_type.ToString() + "</b></td>");
                            sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' align = 'center' > <b>" + cur_size.ToString() + "</b></td>");
                            sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' > </td>");
                            sw_debug.WriteLine("<td style = 'border-bottom:solid 1px silver;' > </td>");
                            sw_debug.WriteLine("</tr>");

                            sw_debug.WriteLine(endofprint);
                        }
                        // Running state for the next record: the group's quantity so far and the
                        // type and size text it belongs to.
                        cur_size_qty = cur_size_qty + pnc.qty;
                        cur_type = pnc.type;
                        cur_size = pnc.size_str;
                        cntor = cntor + 1;
                    }
                }
            }
            return 0;
        }
    }
}
