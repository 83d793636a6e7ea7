/*
 * Copies chosen nipple pieces and outlets into a new project file and can also cut them from the
 * current project. The public lookups read nipple subcategories, their components, a component's
 * diameter and length range, and WeldPieces, WeldOutLets and ThreadPieces rows with end_prep TT
 * whose size matches a nipple part. They return NameGid, PartRange and NippleCandidate objects.
 * process passes only the subcategory list to the xCopyNipples dialog and takes the chosen
 * candidates, the cut flag and the path back from it. split copies the file, prunes the attached
 * copy down to the selection and, on a cut, prunes the selection out of the unprefixed tables,
 * matching candidates by gid and source table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using BelsaVia;
using ZenbeRel;

namespace vListData
{
    public class CopyNipples : UtilityFunctions
    {

        //********************************************************************************

        public CopyNipples()
        {

            // The event is raised after process returns, whether it copied anything or stopped
            // early.
            process();

            UtilityFunctions.utilityFunctionsEvent("SplitNipples");

        } //CopyNipples

        //********************************************************************************

        public static void process()
        {

            List<NameGid> nippleSubs = nippleSubCategories();
            if (nippleSubs.Count == 0)
            {
                MsgBox.Show(res.Str("No nipple subcategories were found."));
                return;
            }

            xCopyNipples x = new xCopyNipples(nippleSubs);
            if (!(x.ShowDialog() ?? false))
            {
                return;
            }

            // prune uses each chosen candidate's TableName and Gid to decide what is kept or
            // removed.
            split(x.SelectedCandidates, x.IsCut, x.NewProjectPath);

        } //process

        //********************************************************************************

        internal static void split(List<NippleCandidate> selected, bool isCut, string newProjectPath)
        {

            // Source file for the copy.
            string parentProjectPath = table.project.ProjectFilePath;

            try
            {
                // Overwrites any existing target; on failure, neither project is pruned.
                File.Copy(parentProjectPath, newProjectPath, true);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.revit, "SplitNipples copy " + newProjectPath + " error:" + ex.Message);
                MsgBox.Show(res.Str("Unable to create ") + newProjectPath + Environment.NewLine + ex.Message);
                return;
            }

            // The copy is pruned through its alias before any cut, so it already holds the
            // selection when the cut runs.
            using (attachedProject db = new attachedProject(newProjectPath))
            {

                //copying a formula sheet to a SplitNipples to modify it is weird, not going to do it
                if (SqlUtils.Exists("LooseParts"))
                {
                    SqlUtils.executeNonQuery("delete from " + db.Alias + ".LooseParts;");
                }

                //isCut is false because we're editing a new project, we don't want to delete real project stuff right away
                prune(db, selected, keepSelected: true);

            }

            if (isCut)
            {
                // A null db gives an empty prefix, so these deletes act on the unprefixed tables.
                prune(null, selected, keepSelected: false);
            }

            MsgBox.Show(res.Str("Copy complete.") + Environment.NewLine + newProjectPath);

        } //split

        //********************************************************************************

        private static void prune(attachedProject db, List<NippleCandidate> selected, bool keepSelected)
        {

            // An empty prefix addresses the unprefixed tables; otherwise every table is qualified
            // with the copy's alias.
            string prefix = db == null ? "" : db.Alias + ".";
            // With "not", the deletes below keep the selection and remove everything else; without
            // it, they remove the selection.
            string not = keepSelected ? "not " : "";

            // Each list holds only the gids chosen from that table; for example, a chosen outlet
            // goes into outletGids alone.
            string weldGids   = gidList(selected, "WeldPieces");
            string outletGids = gidList(selected, "WeldOutLets");
            string threadGids = gidList(selected, "ThreadPieces");

            //first delete outlets that are on the selected weld pieces
            //second delete outlets that are the selected nipple outlets
            string onSelectedPipe = $@"(select gid from {prefix}WeldPieces where gid in ({weldGids}) union select weld_piece_gid from {prefix}WeldOutLets where gid in ({outletGids}))";
            // The weld-piece set is the chosen pieces plus the host pieces of chosen outlets. This
            // outlet set is the chosen outlets plus every outlet on a chosen piece. Both are
            // subqueries, evaluated when each statement runs.
            string selectedNipOut = $@"(select gid from {prefix}WeldOutLets where gid in ({outletGids}) union select gid from {prefix}WeldOutLets where weld_piece_gid in ({weldGids}))";

            // When cutting, only lines that held the removed pieces are candidates for removal.
            string weldLineScope   = keepSelected ? "" : $" and gid in {lineGidList($"select distinct line_gid from {prefix}WeldPieces where gid in {onSelectedPipe};")}";
            // Both scopes call lineGidList while the strings are built, so the line gids are read
            // before any delete below, while the host pieces of chosen outlets are still present.
            string threadLineScope = keepSelected ? "" : $" and gid in {lineGidList($"select distinct line_gid from {prefix}ThreadPieces where gid in ({threadGids});")}";

            // Outlets go first. In a copy, the kept outlets are still there when the next
            // statement looks up their host pieces, so those pieces are kept as well and no kept
            // outlet loses its piece.
            exec($"delete from {prefix}WeldOutLets  where gid {not}in {selectedNipOut};");
            exec($"delete from {prefix}WeldPieces   where gid {not}in {onSelectedPipe};");
            // Thread pieces are matched only by their own chosen gids.
            exec($"delete from {prefix}ThreadPieces where gid {not}in ({threadGids});");

            //delete any lines with no pieces; a cut only removes lines it emptied
            exec($"delete from {prefix}WeldLines   where gid not in (select line_gid from {prefix}WeldPieces){weldLineScope};");
            // In a copy this removes every line left without pieces. On a cut it removes only
            // lines from the scopes read above, so lines that were already empty stay.
            exec($"delete from {prefix}ThreadLines where gid not in (select line_gid from {prefix}ThreadPieces){threadLineScope};");

            // Only the copy loses all ISPDrop and hanger data; a cut leaves those tables
            // untouched.
            if (keepSelected)
            {

                //NOTE - keep these commands at the end, if keeping the nipple on the account created here
                //no matter what is selected, anything from these deletions might be on the nipple

                exec($"delete from {prefix}ISPDropPieces;");
                exec($"delete from {prefix}ISPDropLines;");
                exec($"delete from {prefix}HangerParts;");
                exec($"delete from {prefix}HangerLines;");

            }

        } //prune

        //********************************************************************************

        private static string gidList(List<NippleCandidate> selected, string tableName)
        {

            //e.g. 'gid1','gid2'
            List<string> gids = selected
               .Where(c => c.TableName == tableName)
               .Select(c => "'" + SqlUtils.fixText(c.Gid) + "'")
               .ToList();
            // With no gids for the table, a single quoted empty literal is returned, so each "in
            // (...)" built from the list always has one value.
            return gids.Count == 0 ? "''" : string.Join(",", gids);

        } //gidList

        //********************************************************************************

        private static string lineGidList(string strSql)
        {

            // Runs the query at once and turns its line_gid column into the text placed after "gid
            // in".
            return Update.inClause(SqlUtils.read(strSql).AsEnumerable().Select(r => r["line_gid"].ToString()));

        } //lineGidList

        //********************************************************************************

        private static void exec(string strSql)
        {
            // The prefix inside the SQL text decides which database's tables are hit.
            SqlUtils.executeNonQuery(strSql);
        }

        //********************************************************************************
        // candidate piping

        public class NippleCandidate
        {
            public bool Selected { get; set; }
            public string Type { get; set; }
            public string Name { get; set; }
            public string DiameterStr { get; set; }
            public double Length { get; set; }
            /// <summary>
            /// Formats with up to two decimals plus an inch mark; for example, 3.5 gives 3.5" and 4
            /// gives 4".
            /// </summary>
            public string LengthStr { get { return Length.ToString("0.##") + "\""; } }
            public string Gid { get; set; }
            /// <summary>
            /// One of WeldPieces, WeldOutLets or ThreadPieces, as set by add; gidList filters on it
            /// to sort gids by table.
            /// </summary>
            public string TableName { get; set; }
        }

        public class PartRange
        {

            /// <summary>
            /// Minimum and maximum of components_parts.d1 over the component's parts; range looks
            /// these ids up in sizes2 for labels and inch values.
            /// </summary>
            public long   MinDiameterId  { get; set; }
            public long   MaxDiameterId  { get; set; }
            /// <summary>
            /// Nominal diameter in inches, e.g. 0.5
            /// </summary>
            public double MinDiameter    { get; set; }
            public double MaxDiameter    { get; set; }
            /// <summary>
            /// Overall nipple length in inches.
            /// </summary>
            public double MinLength      { get; set; }
            public double MaxLength      { get; set; }
            public string MinDiameterStr { get; set; } = "";
            public string MaxDiameterStr { get; set; } = "";

            public bool IsValid
            {
                // A default instance has MaxDiameterId 0, so the empty range returned when no part
                // has d1 > 0 is invalid.
                get { return MaxDiameterId > 0; }
            }

            public override string ToString()
            {
                if (!IsValid) { return ""; }

                // For example, lengths 2 and 6.5 give "<min label> x 2" to <max label> by 6.5"",
                // where the labels are sizes2 imperial_desc values.
                return MinDiameterStr + " x " + len(MinLength) + " to " + MaxDiameterStr + " by " + len(MaxLength);
            }

            static string len(double v)
            {
                return v.ToString("0.##") + "\"";
            }

        }

        public class NameGid
        {
            public string Gid { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Returning Name makes a bound list display the subcategory or component name.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }

        //********************************************************************************
        // get data

        /// <summary>
        /// Subcategories whose type is nipple.
        /// </summary>
        public static List<NameGid> nippleSubCategories()
        {

            // Matched against subcategory.type_code; results come back ordered by sort_order, then
            // name.
            long function = 12;

            return SqlUtils.read($@"select gid, name from subcategory 
                                 where type_code = {function}
                                 order by sort_order, name;")
               .AsEnumerable()
                    .Select(
                        r => new NameGid
                        {
                            Gid = r["gid"].ToString(),
                            Name = r["name"].ToString()
                        })
               .ToList();

        } //nippleSubCategories

        //********************************************************************************

        public static List<NameGid> components(string subCategoryGid)
        {

            // The gid is escaped with fixText before it is embedded in the SQL text.
            return SqlUtils.read($@"select gid, name from components 
                                 where subcategory_gid = '{SqlUtils.fixText(subCategoryGid)}'
                                 order by sort_order, name;")
               .AsEnumerable()
                    .Select(
                        r => new NameGid
                        {
                            Gid = r["gid"].ToString(),
                            Name = r["name"].ToString()
                        })
               .ToList();

        } //components

        //********************************************************************************
        //selected nipple's range
        public static PartRange range(string componentGid)
        {

            // An ungrouped aggregate returns one row; when no part has d1 > 0, max_d comes back
            // null.
            DataTable dt = SqlUtils.read($@"select min(cp.d1) as min_d, max(cp.d1) as max_d,
                                         min(cp.length) as min_len, max(cp.length) as max_len
                                    from components_parts cp
                                   where cp.component_gid = '{SqlUtils.fixText(componentGid)}'   
                                         and cp.d1 > 0;");

            // The empty PartRange is invalid, so candidates(pr, ...) returns an empty list for it.
            if (dt == null || dt.Rows.Count == 0 || (dt.Rows[0]["max_d"] == DBNull.Value))
            {
                return new PartRange();
            }

            DataRow r = dt.Rows[0];
            PartRange pr = new PartRange
            {
                MinDiameterId = Convert.ToInt64(r["min_d"]),
                MaxDiameterId = Convert.ToInt64(r["max_d"]),
                MinLength     = Convert.ToDouble(r["min_len"]),
                MaxLength     = Convert.ToDouble(r["max_len"])
            };

            // Both ids are fetched at once. When min and max are the same id, one row fills both
            // sides; an id with no row leaves its label empty and its diameter 0.
            DataTable labels = SqlUtils.read($@"select id, imperial_desc, imperial_val from sizes2 
                                            where id in ({pr.MinDiameterId}, {pr.MaxDiameterId});");

            foreach (DataRow l in labels.Rows)
            {

                long id = Convert.ToInt64(l["id"]);

                if (id == pr.MinDiameterId) { pr.MinDiameterStr = l["imperial_desc"].ToString(); pr.MinDiameter = Convert.ToDouble(l["imperial_val"]); }
                if (id == pr.MaxDiameterId) { pr.MaxDiameterStr = l["imperial_desc"].ToString(); pr.MaxDiameter = Convert.ToDouble(l["imperial_val"]); }

            }

            return pr;

        } //range

        //********************************************************************************
        //any TT piece whose diameter and length match a part of the component
        public static List<NippleCandidate> candidates(PartRange pr, string componentGid)
        {

            // A row qualifies when some part of the component has d1 equal to its diameter id and
            // a length within 1/16 inch; for example, a 4.03 piece matches a 4 part, but 4.07 does
            // not.
            string partMatch(string diaCol, string lenCol)
            {
                return $@" and exists (select 1 from components_parts cp
                                where cp.component_gid = '{SqlUtils.fixText(componentGid)}'
                                  and cp.d1 = {diaCol}
                                  and abs(cp.length - {lenCol}) < 0.0625)";
            }

            List<NippleCandidate> list = new List<NippleCandidate>();
            // The range only gates the search; partMatch does the diameter and length filtering.
            if (!pr.IsValid)
            {
                return list;
            }

            // Takes only non-deleted TT pieces on non-deleted lines; upper makes the end_prep test
            // ignore case. Names read line.piece.
            string strSql = $@"select p.gid, l.line_name || '.' || p.piece_id as name, s.imperial_desc as diameter_str, p.length as length
                                 from WeldPieces p
                                 join WeldLines l on l.gid = p.line_gid
                                 left join sizes2 s on s.id = p.diameter_id
                                where (p.deleted_at is null) and (l.deleted_at is null)
                                  and upper(p.end_prep) = 'TT'
                                  {partMatch("p.diameter_id", "p.length")}
                                order by l.line_name, p.piece_id;";
            add(list, strSql, "Weld", "WeldPieces");

            // Outlets are checked on their own diameter and run_length but take end_prep from the
            // host piece; names read line.piece.outlet.
            strSql = $@"select o.gid, l.line_name || '.' || p.piece_id || '.' || o.outlet_id as name, s.imperial_desc as diameter_str, o.run_length as length
                          from WeldOutLets o
                          join WeldPieces p on p.gid = o.weld_piece_gid
                          join WeldLines l on l.gid = p.line_gid
                          left join sizes2 s on s.id = o.diameter_id
                         where (o.deleted_at is null) and (p.deleted_at is null) and (l.deleted_at is null)
                           and upper(p.end_prep) = 'TT'
                           {partMatch("o.diameter_id", "o.run_length")}
                         order by l.line_name, p.piece_id, o.outlet_id;";
            add(list, strSql, "Weld Outlet", "WeldOutLets");

            strSql = $@"select p.gid, l.line_name || '.' || p.piece_id as name, s.imperial_desc as diameter_str, p.length as length
                          from ThreadPieces p
                          join ThreadLines l on l.gid = p.line_gid
                          left join sizes2 s on s.id = p.diameter_id
                         where (p.deleted_at is null) and (l.deleted_at is null)
                           and upper(p.end_prep) = 'TT'
                           {partMatch("p.diameter_id", "p.length")}
                         order by l.line_name, p.piece_id;";
            add(list, strSql, "Thread", "ThreadPieces");

            // The result lists weld pieces, then weld outlets, then thread pieces, each sorted by
            // line and piece.
            return list;

        } //candidates

        //********************************************************************************
        //specific nipple selected - filtered by the actual nipple, true matching to the piece
        public static List<NippleCandidate> candidates(string nippleComponentGid)
        {

            List<NippleCandidate> list = new List<NippleCandidate>();
            if (string.IsNullOrEmpty(nippleComponentGid))
            {
                // When no nipple is chosen, the result is an empty list.
                return list;
            }

            string ngid = SqlUtils.fixText(nippleComponentGid);

            //a pipe matches when its pipe type's nipple is the selected nipple component
            //and that nipple has a part of the pipe's diameter and length.
            string nippleMatch(string pipeGid, string dia, string len)
            {
                // The row's pipe type component must name this nipple as its nipple_gid. The
                // nipple also needs a part with the same diameter id whose length runs from the
                // row's length up to a quarter inch more; for example, a 3.9 piece matches a 4
                // part but not a 4.2 one.
                return $@" and exists (select 1
                          from components pc
                          join components_parts nip on nip.component_gid = pc.nipple_gid
                         where pc.gid = {pipeGid}
                           and pc.nipple_gid = '{ngid}'
                           and nip.d1 = {dia}
                           and nip.length between {len} and {len} + .25)";
            }

            string strSql = $@"select p.gid, l.line_name || '.' || p.piece_id as name,
                                      s.imperial_desc as diameter_str, p.length as length
                                 from WeldPieces p
                                 join WeldLines l on l.gid = p.line_gid
                                 left join sizes2 s on s.id = p.diameter_id
                                where (p.deleted_at is null) and (l.deleted_at is null)
                                  and upper(p.end_prep) = 'TT'
                                  {nippleMatch("p.pipe_type_gid", "p.diameter_id", "p.length")}
                                order by l.line_name, p.piece_id;";
            add(list, strSql, "Weld", "WeldPieces");

            strSql = $@"select o.gid, l.line_name || '.' || p.piece_id || '.' || o.outlet_id as name,
                               s.imperial_desc as diameter_str, o.run_length as length
                          from WeldOutLets o
                          join WeldPieces p on p.gid = o.weld_piece_gid
                          join WeldLines l on l.gid = p.line_gid
                          left join sizes2 s on s.id = o.diameter_id
                         where (o.deleted_at is null) and (p.deleted_at is null) and (l.deleted_at is null)
                           and upper(p.end_prep) = 'TT'
                           {nippleMatch("p.pipe_type_gid", "o.diameter_id", "o.run_length")}
                         order by l.line_name, p.piece_id, o.outlet_id;";
            // Outlets use the host piece's pipe type together with the outlet's own diameter and
            // run length.
            add(list, strSql, "Weld Outlet", "WeldOutLets");

            strSql = $@"select p.gid, l.line_name || '.' || p.piece_id as name,
                               s.imperial_desc as diameter_str, p.length as length
                          from ThreadPieces p
                          join ThreadLines l on l.gid = p.line_gid
                          left join sizes2 s on s.id = p.diameter_id
                         where (p.deleted_at is null) and (l.deleted_at is null)
                           and upper(p.end_prep) = 'TT'
                           {nippleMatch("p.pipe_type_gid", "p.diameter_id", "p.length")}
                         order by l.line_name, p.piece_id;";
            add(list, strSql, "Thread", "ThreadPieces");

            return list;

        } //candidates

        //********************************************************************************

        private static void add(List<NippleCandidate> list, string strSql, string type, string tableName)
        {

            // A missing table is skipped before its query runs, so it adds no candidates.
            if (!SqlUtils.Exists(tableName))
            {
                return;
            }

            foreach (DataRow row in SqlUtils.read(strSql).Rows)
            {

                // A null diameter label becomes empty and a null length becomes 0, so LengthStr
                // still formats.
                list.Add(new NippleCandidate
                {
                    Type = type,
                    TableName = tableName,
                    Gid = row["gid"].ToString(),
                    Name = row["name"].ToString(),
                    DiameterStr = row["diameter_str"] == DBNull.Value ? "" : row["diameter_str"].ToString(),
                    Length = row["length"] == DBNull.Value ? 0 : Convert.ToDouble(row["length"])
                });

            }

        } //add

        //********************************************************************************

    } //CopyNipples
} //vListData
