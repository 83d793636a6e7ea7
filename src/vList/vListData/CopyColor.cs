/*
 * Copies chosen colors of pipe and hanger data into a new project file and can also cut them from
 * the current project. gatherColors reads each discipline's line and piece tables, groups the rows
 * by color and builds a summary for each color. process shows those colors in a dialog and passes
 * the checked names, the cut flag and the target path to split. split copies the project file,
 * attaches the copy and prunes it down to the chosen colors; on a cut it then prunes those colors
 * out of the unprefixed tables. Both passes use the static disciplines list and the "(none)" label
 * for uncolored rows.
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
    public class CopyColor : UtilityFunctions
    {

        //********************************************************************************
        // one piece table per diciple

        internal class Discipline
        {
            public string Name;
            public string LineTable;
            public string PieceTable;
            //color for hanger is on the hangerlines, not parts
            public bool ColorOnLine;
            /// <summary>
            /// Table whose color_name column both gatherColors and prune filter on; both skip a
            /// discipline whose color table is missing.
            /// </summary>
            public string ColorTable { get { return ColorOnLine ? LineTable : PieceTable; } }
            public string OutletTable;
            /// <summary>
            /// Column in the outlet table that holds a piece gid; when OutletTable is null
            /// (ISPDrop, Hanger), prune deletes no outlets.
            /// </summary>
            public string OutletPieceKey;
            /// <summary>
            /// Column in the piece table that holds the owning line's gid; only Hanger overrides
            /// the default.
            /// </summary>
            public string PieceLineKey = "line_gid";
        }
        /// <summary>
        /// gatherColors and prune both walk this list in order, so each color's summary lists
        /// disciplines in this order.
        /// </summary>
        internal static readonly List<Discipline> disciplines = new List<Discipline>{
            new Discipline { Name = "Weld", LineTable = "WeldLines", PieceTable = "WeldPieces", OutletTable = "WeldOutLets", OutletPieceKey = "weld_piece_gid", ColorOnLine=false,  PieceLineKey="line_gid"},
            new Discipline { Name = "Thread", LineTable = "ThreadLines", PieceTable = "ThreadPieces", OutletTable = "ThreadOutLets", OutletPieceKey = "thread_piece_gid", ColorOnLine=false, PieceLineKey="line_gid"},
            new Discipline { Name = "ISPDrop", LineTable = "ISPDropLines", PieceTable = "ISPDropPieces", OutletTable = null, OutletPieceKey = null, ColorOnLine=false, PieceLineKey="line_gid" },
            new Discipline { Name = "Hanger", LineTable = "HangerLines", PieceTable = "HangerParts", OutletTable = null, OutletPieceKey = null, ColorOnLine=true, PieceLineKey="hanger_line_gid" }
        };

        //********************************************************************************
        // colors found in the disciplines, empty ones are not wanted

        public class ColorInfo
        {
            public bool Selected { get; set; }
            public string ColorName { get; set; }
            //lines and pieces per discipline
            public string Affected { get; set; } = "";
            /// <summary>
            /// A color whose summary stayed blank, such as one found only on hanger lines with no
            /// parts, is dropped before the dialog.
            /// </summary>
            public bool IsEmpty { get { return string.IsNullOrEmpty(Affected); } }
        }

        //********************************************************************************

        public CopyColor()
        {

            // The event is raised after process returns, even when it stopped early because
            // nothing was found, selected or confirmed.
            process();

            UtilityFunctions.utilityFunctionsEvent("SplitColor");

        } //CopyColor

        //********************************************************************************

        public static void process()
        {

            List<ColorInfo> colors = gatherColors();
            if (colors.Count == 0)
            {
                MsgBox.Show(res.Str("No colors were found in this project."));
                return;
            }

            // The dialog receives this list itself, so Selected is read from these same objects
            // after it closes; a false or null result cancels.
            xCopyColor x = new xCopyColor(colors);
            if (!(x.ShowDialog() ?? false))
            {
                return;
            }

            List<string> selected = colors
                .Where(c => c.Selected)
                .Select(c => c.ColorName)
                .ToList();

            if (selected.Count == 0)
            {
                MsgBox.Show(res.Str("No colors were selected."));
                return;
            }

            // The names may include the literal (none), which prune matches against an empty
            // color.
            split(selected, x.IsCut, x.NewProjectPath);

        } //process

        //********************************************************************************

        public static List<ColorInfo> gatherColors()
        {

            // Both maps ignore case, so Red and RED merge under whichever spelling is met first;
            // info holds the result objects and bits holds each color's summary lines.
            Dictionary<string, ColorInfo> info = new Dictionary<string, ColorInfo>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<string>> bits = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (Discipline d in disciplines)
            {

                // The queries below read both tables, so a discipline missing either one is
                // skipped.
                if (!SqlUtils.Exists(d.ColorTable) || !SqlUtils.Exists(d.LineTable))
                {
                    continue;
                }

                string strTest;

                if (d.ColorOnLine)
                {

                    // One row per hanger line with the line's color; piece_id is -1, and both
                    // counts equal the line's part count, so the line's sum is its whole part
                    // total.
                    strTest = $@"select IIF(l.color_name is null,'',l.color_name) as color_name, l.gid as line_gid, l.line_name,
                                    -1 as piece_id,
                                    (select count(1) from {d.PieceTable} t where t.{d.PieceLineKey} = l.gid) as line_piece_count,                                    
                                    (select count(1) from {d.PieceTable} t where t.{d.PieceLineKey} = l.gid) as sel_piece_count
                               from {d.LineTable} l
                                 {deletedFilter(d.LineTable, "where", "l.")}
                             order by l.line_name;";

                }
                else
                {

                    // One row per non-deleted piece, each with sel_piece_count 1 and the count of
                    // the line's non-deleted pieces; deletedAnd adds the deleted_at test only
                    // where the table has that column.
                    strTest = $@"select IIF(p.color_name is null,'',p.color_name) as color_name, l.gid as line_gid, l.line_name, p.piece_id,
                                    (select count(1) from {d.PieceTable} t where t.{d.PieceLineKey} = l.gid {deletedAnd(d.PieceTable, "t.")}) as line_piece_count, 
                                    1 as sel_piece_count
                               from {d.PieceTable} p
                               join {d.LineTable} l on l.gid = p.{d.PieceLineKey}
                              where 1=1 {deletedAnd(d.PieceTable, "p.")} {deletedAnd(d.LineTable, "l.")}
                           order by l.line_name, p.piece_id;";

                }

                DataTable dt = SqlUtils.read(strTest);

                // The SQL already maps null to an empty name; normalize then turns blank names
                // into (none).
                foreach (var byColor in dt.AsEnumerable().GroupBy(r => normalize(r["color_name"])))
                {

                    string color = byColor.Key;
                    if (!info.ContainsKey(color))
                    {
                        info.Add(color, new ColorInfo { ColorName = color });
                        bits.Add(color, new List<string>());
                    }

                    List<string> pieces = new List<string>();

                    int lines = 0;
                    int total = 0;

                    // Rows of one color are grouped by line, so each line is reported once.
                    foreach (var byLine in byColor.GroupBy(r => r["line_gid"].ToString()))
                    {

                        DataRow firstRow = byLine.First();
                        string lineName  = firstRow["line_name"].ToString();
                        int    linePieceCount =  Convert.ToInt32(firstRow["line_piece_count"]);
                        // For pieces this is the number of rows of this color on the line; for a
                        // hanger line it is the line's part count.
                        int    selPieceCount =  byLine.Sum(r => Convert.ToInt32(r["sel_piece_count"]));

                        //the whole line or only some of the pieces
                        lines += 1;
                        total += selPieceCount;

                        // Example: line A has 3 pieces, all Red; line B has 4, with pieces 1 and 3
                        // Red. A sums 3 >= 3 and is listed whole. B sums 2 < 4, so it is listed as
                        // B.1, B.3.
                        if (d.ColorOnLine || selPieceCount >= linePieceCount)
                        {
                            pieces.Add(lineName);
                        }
                        else
                        {
                            foreach (DataRow r in byLine)
                            {
                                pieces.Add(lineName + "." + r["piece_id"]);
                            }
                        }

                    }

                    // Hanger lines with no parts add 0, so a color with nothing countable adds no
                    // summary line for this discipline.
                    if (total != 0)
                    {
                        bits[color].Add(d.Name + " Pieces " + lines + "/"  +  total + " - " + string.Join(", ", pieces));
                    }

                }

            }

            foreach (var kv in info)
            {
                // Each contributing discipline gives one summary line; the lines are joined with
                // newlines.
                kv.Value.Affected = string.Join(Environment.NewLine, bits[kv.Key]);
            }

            // Colors that got an entry in info but no summary line are removed here.
            return info.Values
                       .Where(c => !c.IsEmpty)
                       .OrderBy(c => c.ColorName)
                       .ToList();

        } //gatherColors

        //********************************************************************************

        private static string normalize(object colorName)
        {
            //pieces without a color are grouped as (none)
            string s = (colorName ?? "").ToString();
            // Whitespace-only names also count as blank.
            return String.IsNullOrWhiteSpace(s) ? "(none)" : s;
        }

        //********************************************************************************

        private static string deletedAnd(string tableName, string alias)
        {

            //prevents a 'not a column' error
            return SqlUtils.columnNames(tableName).Contains("deleted_at")
                   ? " and " + alias + "deleted_at is null "
                   : "";

        }

        //********************************************************************************
        // SplitColor

        internal static void split(List<string> colors, bool isCut, string newProjectPath)
        {

            // Source file for the copy.
            string parentProjectPath = table.project.ProjectFilePath;

            try
            {

                // Overwrites any file already at the target; on failure it logs, tells the user
                // and stops before anything is deleted.
                File.Copy(parentProjectPath, newProjectPath, true);

            }
            catch (Exception ex)
            {

                log.fatal(log.eApp.revit, "SplitColor copy " + newProjectPath + " error:" + ex.Message);
                MsgBox.Show(res.Str("Unable to create ") + newProjectPath + Environment.NewLine + ex.Message);
                return;

            }

            // Tables in the copy are reached through db.Alias. The copy is pruned first, so it
            // holds the selected colors before a cut can remove them.
            using (attachedProject db = new attachedProject(newProjectPath))
            {

                //copying a formula sheet to a SplitColor to modify it is weird, not going to do it
                if (SqlUtils.Exists("LooseParts"))
                {
                    SqlUtils.executeNonQuery("delete from " + db.Alias + ".LooseParts;");
                }

                //isCut is false because we're editing a new project, we don't want to accidentally delete the real project away with this route
                prune(db, colors, keepSelected: true);

            }

            if (isCut)
            {
                // With no attached project the prefix is empty, so these deletes act on the
                // unprefixed tables and remove the selected colors there.
                prune(null, colors, keepSelected: false);
            }

            MsgBox.Show(res.Str("Copy complete.") + Environment.NewLine + newProjectPath);

        } //split

        //********************************************************************************

        private static void prune(attachedProject db, List<string> colors, bool keepSelected)
        {

            //colors into a string for the sql in( statement

            string colorsSql = string.Join(",", colors.Select(c => "'" + SqlUtils.fixText(c == "(none)" ? "" : c) + "'"));

            // An empty prefix addresses the unprefixed tables; otherwise each table name is
            // qualified with the attached copy's alias.
            string prefix = db == null ? "" : db.Alias + ".";
            // Keeping deletes every color not in the list; cutting deletes only the listed colors.
            string not    = keepSelected ? "not " : "";

            foreach (Discipline d in disciplines)
            {

                if (!SqlUtils.Exists(d.ColorTable))
                {
                    continue;
                }

                // Uses the same null-to-empty mapping as the read query, so null colors match the
                // (none) entry; there is no alias, so the clause fits both line and piece tables.
                string strWhere = $" where IIF(color_name is null,'',color_name) {not}in ({colorsSql})";

                if (d.ColorOnLine)
                {

                    string strSql = $"select gid from {prefix}{d.LineTable}{strWhere}";
                    // Parts go before their lines because the subquery finds lines by color; if
                    // the lines went first, it would match nothing and leave their parts behind.
                    exec(db, $"delete from {prefix}{d.PieceTable} where {d.PieceLineKey} in ({strSql});");
                    exec(db, $"delete from {prefix}{d.LineTable}{strWhere};");

                }
                else
                {

                    //the pieceTable has direct color data, but there is no problem deleting the whole outlet and piece
                    //we need pieces of this color to be gone (whether we want them or not), the other discipline(s) take care of the rest

                    // On a cut, only the lines that hold the pieces about to be removed may become
                    // empty and go; they are read before the pieces are deleted.
                    string lineScope = keepSelected ? "" : " and gid in " + Update.inClause(
                        SqlUtils.read($"select distinct {d.PieceLineKey} from {prefix}{d.PieceTable}{strWhere};").AsEnumerable()
                            .Select(r => r[0].ToString()));

                    // Outlets are deleted while their pieces still exist, because the subquery
                    // finds the owning pieces by color.
                    if (!string.IsNullOrEmpty(d.OutletTable) && SqlUtils.Exists(d.OutletTable))
                    {
                        exec(db, $"delete from {prefix}{d.OutletTable} where {d.OutletPieceKey} in (select gid from {prefix}{d.PieceTable}{strWhere});");
                    }
                    exec(db, $"delete from {prefix}{d.PieceTable}{strWhere};");

                    //delete the line only if it's become completely empty
                    if (SqlUtils.Exists(d.LineTable))
                    {
                        // Removes lines left with no pieces. In the copy this means every empty
                        // line; on a cut, only the lines listed in lineScope.
                        exec(db, $"delete from {prefix}{d.LineTable} where gid not in (select {d.PieceLineKey} from {prefix}{d.PieceTable}){lineScope};");
                    }

                }

            }

        } //prune

        //********************************************************************************

        private static void exec(attachedProject db, string strSql)
        {
            // The table prefix is already in the SQL text, so every statement goes through
            // SqlUtils.executeNonQuery whatever db is.
            SqlUtils.executeNonQuery(strSql);
        }

        //********************************************************************************

        private static string deletedFilter(string tableName, string joiner, string alias = "")
        {
            // Returns the joiner and alias test only when the table has deleted_at; for example,
            // ('HangerLines', "where", "l.") gives "where l.deleted_at is null ". Otherwise it
            // returns an empty string.
            return SqlUtils.columnNames(tableName).Contains("deleted_at")  ? joiner + " " + alias + "deleted_at is null " : "";
        }

        //********************************************************************************

    } //CopyColor
} //vListData
