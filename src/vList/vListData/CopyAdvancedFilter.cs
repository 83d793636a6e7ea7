using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace vListData
{
    /// <summary>
    /// Advanced filter applied when copying lines. Filters may be set per specification
    /// type (Weld, Thread, ISPDrop and Hanger), line name, diameter, colour, end prep,
    /// pipe type and fitting. No filter selections means copy all lines. The grid lists
    /// the lines to be copied, with the specification type each line belongs to.
    /// </summary>
    public class CopyAdvancedFilter
    {
        /// <summary>
        /// Maps each specification type to its line table, piece table and the piece column that
        /// refers to the line. Hanger uses its own table and column names. Every type in AllTypes
        /// must have an entry here, or the lookups throw.
        /// </summary>
        private static readonly Dictionary<string, (string lineTable, string pieceTable, string lineRef)> tabs =
            new Dictionary<string, (string lineTable, string pieceTable, string lineRef)>
            {
                { "Weld", ("WeldLines", "WeldPieces", "line_gid") },
                { "Thread", ("ThreadLines", "ThreadPieces", "line_gid") },
                { "ISPDrop", ("ISPDropLines", "ISPDropPieces", "line_gid") },
                { "Hanger", ("HangerLines", "HangerParts", "hanger_line_gid") }
            };

        /// <summary>All supported specification types, in display order.</summary>
        public static readonly string[] AllTypes = new string[] { "Weld", "Thread", "ISPDrop", "Hanger" };

        /// <summary>Specification types currently selected for copying. Empty means all.</summary>
        public List<string> Types { get; set; } = new List<string>();

        /// <summary>Currently chosen line names to copy. Only lines matching these names are included.</summary>
        public List<string> LineNames { get; set; } = new List<string>();

        /// <summary>Currently chosen diameter ids to copy.</summary>
        public List<long> DiameterIds { get; set; } = new List<long>();

        /// <summary>Currently chosen colour names to copy.</summary>
        public List<string> Colors { get; set; } = new List<string>();

        /// <summary>Currently chosen end preps to copy (Weld and Thread lines only).</summary>
        public List<string> EndPreps { get; set; } = new List<string>();

        /// <summary>Currently chosen pipe types (component names) to copy. Weld, Thread and ISPDrop lines only.</summary>
        public List<string> PipeTypes { get; set; } = new List<string>();

        /// <summary>Currently chosen outlet fitting component gids (Weld tab pieces with outlets). Empty means no constraint.</summary>
        public List<string> OutletComponentGids { get; set; } = new List<string>();

        /// <summary>Currently chosen thread fitting component gids (Thread tab pieces). Empty means no constraint.</summary>
        public List<string> ThreadFittingComponentGids { get; set; } = new List<string>();

        /// <summary>Currently chosen grooved fitting component gids (Weld tab pieces used as Grooved fittings). Empty means no constraint.</summary>
        public List<string> GroovedFittingComponentGids { get; set; } = new List<string>();

        /// <summary>The types the filter considers: the selected <see cref="Types"/>, or all of them when none are selected.</summary>
        private IEnumerable<string> activeTabs
        {
            get
            {
                // A copy is returned, so later changes to Types do not affect a loop that is
                // already running.
                if (this.Types.Count > 0) return this.Types.ToArray();
                return AllTypes;
            }
        }

        /// <summary>
        /// Returns null for an empty list. Callers only call this after checking Count &gt; 0, so
        /// the null never reaches a query.
        /// </summary>
        private string inClauseStr(List<string> vals)
        {
            if (vals.Count == 0) return null;
            return "'" + string.Join("','", vals.Select(v => SqlUtils.fixText(v))) + "'";
        }

        /// <summary>
        /// Specification types that currently have at least one line matching the other
        /// active filters.
        /// </summary>
        public List<string> availableTypes()
        {
            List<string> vals = new List<string>();
            foreach (string t in AllTypes)
            {
                List<string> savedT = this.Types;
                this.Types = new List<string>();
                bool hasLines = countForType(t) > 0;
                // Types is cleared only for the count, so each type is tested against the other
                // filters and not against the type selection itself. The saved list is put back
                // before the next type is tested.
                this.Types = savedT;

                if (hasLines) vals.Add(t);
            }

            return vals;
        }

        /// <summary>
        /// Line names available across the active specification type(s), filtered by
        /// the other active filters, so the Lines filter shows only relevant choices.
        /// </summary>
        public List<string> availableLineNames()
        {
            List<string> vals = new List<string>();
            foreach (string t in this.activeTabs)
            {
                var tab = tabs[t];
                string sql = "select distinct l.line_name from " + tab.lineTable + " l " +
                    " join " + tab.pieceTable + " p on p." + tab.lineRef + "=l.gid " +
                    " where l.deleted_at is null " +
                    whereForPieces(t, "p", true /*excludeLineName*/, false, false, false, false, false);

                foreach (DataRow r in SqlUtils.read(sql).Rows)
                    vals.Add((string)r["line_name"]);
            }

            // One name can exist under several types. Distinct gives each name once, in sorted
            // order.
            return vals.Distinct().OrderBy(n => n).ToList();
        }

        /// <summary>
        /// Pipe types (component names) available across the active specification types,
        /// filtered by the other active filters.
        /// </summary>
        public List<string> availablePipeTypes()
        {
            List<string> vals = new List<string>();
            // pipe type only applies to specs with a pipe type column (Weld / Thread / ISPDrop)
            foreach (string t in this.activeTabs.Where(t => t == "Weld" || t == "Thread" || t == "ISPDrop"))
            {
                var tab = tabs[t];
                string sql = "select distinct c.name as n from " + tab.pieceTable + " p " +
                    " join " + tab.lineTable + " l on p." + tab.lineRef + "=l.gid " +
                    " left join components c on c.gid=p.pipe_type_gid " +
                    " where l.deleted_at is null and c.name is not null and c.name<>'' " +
                    whereForPieces(t, "p", false, false, false, false, false, true);

                foreach (DataRow r in SqlUtils.read(sql).Rows)
                    vals.Add((string)r["n"]);
            }

            return vals.Distinct().OrderBy(n => n).ToList();
        }

        /// <summary>
        /// Diameters available across the active specification types, returned as
        /// (id, display name) pairs, filtered by the other active filters.
        /// </summary>
        public List<(long id, string name)> availableDiameters()
        {
            List<(long id, string name)> vals = new List<(long, string)>();
            foreach (string t in this.activeTabs)
            {
                var tab = tabs[t];
                string diaCol = t == "Hanger" ? "diameter_id" : "diameter_id";
                string sql = "select distinct p." + diaCol + " as d from " + tab.pieceTable + " p " +
                    " join " + tab.lineTable + " l on p." + tab.lineRef + "=l.gid " +
                    " where l.deleted_at is null " +
                    whereForPieces(t, "p", false, true /*excludeDiameter*/, false, false, false, false);

                foreach (DataRow r in SqlUtils.read(sql).Rows)
                {
                    // A null diameter reads as 0 and is skipped along with any non-positive id. An
                    // id already in the list is not added again across tabs.
                    long id = r["d"] is DBNull ? 0 : (long)r["d"];
                    if (id > 0 && !vals.Any(x => x.id == id))
                        vals.Add((id, table.sizes.getName(id)));
                }
            }

            // Sorted by diameter id, not by display name. For example, ids 3, 12, 7 come back as
            // 3, 7, 12.
            return vals.OrderBy(v => v.id).ToList();
        }

        /// <summary>
        /// Colours available across the active specification types (from
        /// WeldPieces / ThreadPieces / HangerParts colour_name), filtered by the other
        /// active filters.
        /// </summary>
        public List<string> availableColors()
        {
            List<string> vals = new List<string>();
            // ISPDrop pieces are skipped because they have no colour column.
            foreach (string t in this.activeTabs.Where(t => t != "ISPDrop"))
            {
                var tab = tabs[t];
                string sql = "select distinct p.color_name as c from " + tab.pieceTable + " p " +
                    " join " + tab.lineTable + " l on p." + tab.lineRef + "=l.gid " +
                    " where l.deleted_at is null and p.color_name is not null and p.color_name<>'' " +
                    whereForPieces(t, "p", false, false, true /*excludeColor*/, false, false, false);

                foreach (DataRow r in SqlUtils.read(sql).Rows)
                    vals.Add((string)r["c"]);
            }

            return vals.Distinct().OrderBy(n => n).ToList();
        }

        /// <summary>
        /// End preps available across the active specification types (Weld and Thread only),
        /// filtered by the other active filters.
        /// </summary>
        public List<string> availableEndPreps()
        {
            List<string> vals = new List<string>();
            // Only Weld and Thread pieces carry end_prep.
            foreach (string t in this.activeTabs.Where(t => t == "Weld" || t == "Thread"))
            {
                var tab = tabs[t];
                string sql = "select distinct p.end_prep as e from " + tab.pieceTable + " p " +
                    " join " + tab.lineTable + " l on p." + tab.lineRef + "=l.gid " +
                    " where l.deleted_at is null and p.end_prep is not null and p.end_prep<>'' " +
                    whereForPieces(t, "p", false, false, false, true /*excludeEndPrep*/, false, false);

                foreach (DataRow r in SqlUtils.read(sql).Rows)
                    vals.Add((string)r["e"]);
            }

            return vals.Distinct().OrderBy(n => n).ToList();
        }

        /// <summary>
        /// Weld fittings that appear as outlet fittings (WeldOutLets.component_gid), filtered
        /// to Weld tab pieces matching the other active filters. Returned as distinct
        /// (gid, display name) pairs.
        /// </summary>
        public List<(string gid, string name)> availableOutletFittings()
        {
            // Grouping by component gid with max(c.name) gives one row per outlet component.
            // Without it, the same gid would come back once for every outlet that uses it.
            string sql = "select wo.component_gid as gid, max(c.name) as name " +
                " from WeldOutLets wo " +
                " join WeldPieces wp on wp.gid=wo.weld_piece_gid " +
                " join WeldLines l on l.gid=wp.line_gid " +
                " join components c on c.gid=wo.component_gid " +
                " join subcategory sc on sc.gid=c.subcategory_gid " +
                " join category cat on cat.gid=sc.category_gid " +
                " where l.deleted_at is null and cat.e_type=" + ((int)Category.eCategoryType.Weld).ToString() +
                whereForPieces("Weld", "wp", false, false, false, false, true /*excludeOutlet*/, false) +
                " group by wo.component_gid";

            return readGidName(sql);
        }

        /// <summary>
        /// Thread fittings, filtered to Thread tab pieces matching the other active filters.
        /// Returned as distinct (gid, display name) pairs.
        /// </summary>
        public List<(string gid, string name)> availableThreadFittings()
        {
            string sql = "select tp.component_gid as gid, max(c.name) as name " +
                " from ThreadPieces tp " +
                " join ThreadLines l on l.gid=tp.line_gid " +
                " join components c on c.gid=tp.component_gid " +
                " join subcategory sc on sc.gid=c.subcategory_gid " +
                " join category cat on cat.gid=sc.category_gid " +
                " where l.deleted_at is null and cat.e_type=" + ((int)Category.eCategoryType.Fittings).ToString() +
                whereForPieces("Thread", "tp", false, false, false, false, false, false, true /*excludeThreadFitting*/) +
                " group by tp.component_gid";

            return readGidName(sql);
        }

        /// <summary>
        /// Grooved fittings, filtered to Weld tab pieces matching the other active filters.
        /// Grooved fittings live in WeldPieces and are identified by their category type.
        /// Returned as distinct (gid, display name) pairs.
        /// </summary>
        public List<(string gid, string name)> availableGroovedFittings()
        {
            string sql = "select wp.component_gid as gid, max(c.name) as name " +
                " from WeldPieces wp " +
                " join WeldLines l on l.gid=wp.line_gid " +
                " join components c on c.gid=wp.component_gid " +
                " join subcategory sc on sc.gid=c.subcategory_gid " +
                " join category cat on cat.gid=sc.category_gid " +
                " where l.deleted_at is null and cat.e_type=" + ((int)Category.eCategoryType.Grooved).ToString() +
                whereForPieces("Weld", "wp", false, false, false, false, false, false, false, true /*excludeGroovedFitting*/) +
                " group by wp.component_gid";

            return readGidName(sql);
        }

        /// <summary>
        /// A gid seen again is skipped, and the first name read for it is kept. The grouped queries
        /// already return one row per gid, so this only protects against repeated rows.
        /// </summary>
        private List<(string gid, string name)> readGidName(string sql)
        {
            List<(string gid, string name)> vals = new List<(string gid, string name)>();
            HashSet<string> seen = new HashSet<string>();
            foreach (DataRow r in SqlUtils.read(sql).Rows)
            {
                string gid = (string)r["gid"];
                if (seen.Add(gid))
                    vals.Add((gid, (string)r["name"]));
            }

            return vals;
        }

        /// <summary>
        /// Counts matching piece rows, not lines. Callers only test the result for &gt; 0.
        /// </summary>
        private int countForType(string t)
        {
            var tab = tabs[t];
            string sql = "select count(*) as c from " + tab.pieceTable + " p " +
                " join " + tab.lineTable + " l on p." + tab.lineRef + "=l.gid " +
                " where l.deleted_at is null " +
                whereForPieces(t, "p");

            // count(*) always returns one row, so Rows[0] exists even when nothing matches.
            return Convert.ToInt32(SqlUtils.read(sql).Rows[0]["c"]);
        }

        /// <summary>
        /// The grid rows the copy will operate on, with the specification type each line
        /// belongs to, filtered by the active filters.
        /// </summary>
        public List<GridRow> buildGrid()
        {
            List<GridRow> rows = new List<GridRow>();
            foreach (string t in this.activeTabs)
            {
                var tab = tabs[t];
                string sql = "select distinct l.line_name from " + tab.lineTable + " l " +
                    " join " + tab.pieceTable + " p on p." + tab.lineRef + "=l.gid " +
                    " where l.deleted_at is null " +
                    whereForPieces(t, "p");
                foreach (DataRow r in SqlUtils.read(sql).Rows)
                    rows.Add(new GridRow { Tab = t, LineName = (string)r["line_name"] });
            }

            // Sorted by the tab name as a string, so rows come in the order Hanger, ISPDrop,
            // Thread, Weld rather than the AllTypes display order.
            return rows.OrderBy(r => r.Tab).ThenBy(r => r.LineName).ToList();
        }

        public class GridRow
        {
            public string Tab { get; set; }
            public string LineName { get; set; }
        }

        /// <summary>Per-tab list of line gids to copy, filtered by the active filters.</summary>
        public Dictionary<string, List<string>> matchingLineGids()
        {
            Dictionary<string, List<string>> vals = new Dictionary<string, List<string>>();
            foreach (string t in this.activeTabs)
            {
                var tab = tabs[t];
                // The join gives one row per piece, so distinct is needed. A line is included when
                // any of its pieces passes the filters.
                string sql = "select distinct l.gid from " + tab.lineTable + " l " +
                    " join " + tab.pieceTable + " p on p." + tab.lineRef + "=l.gid " +
                    " where l.deleted_at is null " +
                    whereForPieces(t, "p");

                List<string> gids = new List<string>();
                foreach (DataRow r in SqlUtils.read(sql).Rows)
                    gids.Add((string)r["gid"]);
                // Every active tab gets an entry, even an empty list, so callers can index by any
                // active type.
                vals[t] = gids;
            }

            return vals;
        }

        /// <summary>
        /// Per-tab list of piece gids to copy, filtered by the active filters. Only pieces on lines
        /// that are not deleted are returned.
        /// </summary>
        public Dictionary<string, List<string>> matchingPieceGids()
        {
            Dictionary<string, List<string>> vals = new Dictionary<string, List<string>>();
            foreach (string t in this.activeTabs)
            {
                var tab = tabs[t];
                string sql = "select distinct p.gid from " + tab.pieceTable + " p " +
                    " join " + tab.lineTable + " l on p." + tab.lineRef + "=l.gid " +
                    " where l.deleted_at is null " +
                    whereForPieces(t, "p");

                List<string> gids = new List<string>();
                foreach (DataRow r in SqlUtils.read(sql).Rows)
                    gids.Add((string)r["gid"]);
                vals[t] = gids;
            }

            return vals;
        }

        /// <summary>
        /// Builds the extra conditions for one tab's piece query. The text begins with " and " so
        /// it can follow an existing where clause, and it is empty when nothing is selected. Each
        /// exclude flag drops that filter's own selection, so its choice list still shows values
        /// the user has not picked. A filter that has no column for a tab, such as colour for
        /// ISPDrop or end prep for Hanger, adds nothing for that tab.
        /// </summary>
        private string whereForPieces(string tab, string alias,
            bool excludeLineName = false, bool excludeDiameter = false,
            bool excludeColor = false, bool excludeEndPrep = false,
            bool excludeOutlet = false, bool excludePipeType = false, bool excludeThreadFitting = false, bool excludeGroovedFitting = false)
        {
            string ret = "";
            if (!excludeLineName && this.LineNames.Count > 0)
            {
                ret += " and l.line_name in (" + inClauseStr(this.LineNames) + ") ";
            }
            if (!excludeDiameter && this.DiameterIds.Count > 0 && tab != "Hanger")
            {
                ret += " and " + alias + ".diameter_id in (" +
                    string.Join(",", this.DiameterIds) + ") ";
            }
            if (!excludeColor && this.Colors.Count > 0)
            {
                if (tab == "Weld" || tab == "Thread" || tab == "Hanger")
                {
                    ret += " and " + alias + ".color_name in (" + inClauseStr(this.Colors) + ") ";
                }
            }
            if (!excludeEndPrep && this.EndPreps.Count > 0)
            {
                if (tab == "Weld" || tab == "Thread")
                {
                    ret += " and " + alias + ".end_prep in (" + inClauseStr(this.EndPreps) + ") ";
                }
            }
            if (!excludePipeType && this.PipeTypes.Count > 0)
            {
                if (tab == "Weld" || tab == "Thread" || tab == "ISPDrop")
                {
                    // Pipe type is picked by component name, but pieces hold pipe_type_gid. The
                    // exists subquery matches by name, so any component that shares one of the
                    // chosen names also matches.
                    ret += " and exists (select 1 from components pc where pc.gid=" + alias +
                        ".pipe_type_gid " +
                        " and pc.name in (" + inClauseStr(this.PipeTypes) + ")) ";
                }
            }
            if (!excludeOutlet && this.OutletComponentGids.Count > 0 && tab == "Weld")
            {
                // A Weld piece matches when at least one of its outlets uses one of the chosen
                // components. A piece with several outlets still counts once.
                ret += " and exists (select 1 from WeldOutLets wo where wo.weld_piece_gid=" +
                    alias + ".gid " +
                    " and wo.component_gid in (" + inClauseStr(this.OutletComponentGids) + ")) ";
            }
            if (!excludeThreadFitting && this.ThreadFittingComponentGids.Count > 0 && tab == "Thread")
            {
                ret += " and " + alias + ".component_gid in (" + inClauseStr(this.ThreadFittingComponentGids) + ") ";
            }
            // Both the outlet and grooved selections apply to Weld. When both are set, a Weld
            // piece must meet both conditions.
            if (!excludeGroovedFitting && this.GroovedFittingComponentGids.Count > 0 && tab == "Weld")
            {
                ret += " and " + alias + ".component_gid in (" + inClauseStr(this.GroovedFittingComponentGids) + ") ";
            }
            return ret;
        }
    }
}
