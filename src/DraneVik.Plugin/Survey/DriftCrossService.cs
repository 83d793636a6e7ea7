/*
 * Manages drift cross-section projects stored in the drawing, from picking or creating one to
 * drawing it or exporting it. Run is the entry point: it resolves a project from a clicked
 * entity's tag (an earlier cross-section, or a long profile whose stations are copied in), shows
 * the dialog, saves both the project and its design/style as a template, then draws or exports.
 * Draw lays the computed sections out on a grid of equal cells and hands each one to DrawCell.
 * WriteExcel recomputes the same results into four worksheets. Tag plus the project name links
 * drawn entities back to their stored project.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace DraneVik.Plugin.Features.Survey
{
    /// <summary>TRẮC NGANG LÒ — so sánh đường bao đo với tiết diện thiết kế (hình thang,
    /// chữ nhật, vòm); cọc lấy từ trắc dọc lò hoặc nhập bảng</summary>
    public static class DriftCrossService
    {
        /// <summary>
        /// Key under which projects are stored in the drawing; Tag followed by a project name is
        /// the tag given to every entity drawn for that project, and Run reads it back to find the
        /// project.
        /// </summary>
        public const string Dict = "ZALDELIA_TD_TRACNGANG";
        public const string Tag = "TRACNGANG:";
        public const string GridLayer = "MC-TRACNGANG_LUOI";
        public const string MeasuredLayer = "MC-TRACNGANG_DO";
        public const string DesignLayer = "MC-TRACNGANG_TK";
        public const string RailLayer = "MC-TRACNGANG_RAY";
        public const string TextLayer = "MC-TRACNGANG_CHU";
        public const string OverLayer = "MC-TRACNGANG_LEM";
        public const string UnderLayer = "MC-TRACNGANG_LAN";
        /// <summary>
        /// Settings key for the last used design and style, written by Run after every save and
        /// read by NewProject.
        /// </summary>
        public const string TemplateName = "tracngang-mau";

        /// <summary>
        /// Shorthand for the shared controller instance, used here only to set the status text.
        /// </summary>
        private static SurveyController C => SurveyController.Instance;

        /// <summary>
        /// Holds only the design and style, so a new project starts with the dimensions and drawing
        /// style of the last one saved.
        /// </summary>
        public sealed class CrossTemplate
        {
            public CrossDesign Design { get; set; } = new CrossDesign();
            public DriftCrossStyle Style { get; set; } = new DriftCrossStyle();
        }

        /// <summary>
        /// Ordered with NaturalComparer, so a numbered series of names sorts by number rather than
        /// character by character.
        /// </summary>
        public static List<DriftCrossProject> List(Database db) =>
            DwgJsonStore.List<DriftCrossProject>(db, Dict).OrderBy(p => p.Name, NaturalComparer.Instance).ToList();

        /// <summary>
        /// oldName is passed on when the project is being renamed, alongside the new p.Name.
        /// </summary>
        public static void Save(Database db, DriftCrossProject p, string oldName = null) =>
            DwgJsonStore.Save(db, Dict, p.Name, p, oldName);

        // ------------------------------------------------------------------ Run

        public static void Run(Document doc)
        {
            var db = doc.Database;
            var ed = doc.Editor;
            var existing = List(db);
            var drainage = SurveyStore.ListProfiles(db);
            DriftCrossProject p = null;
            // The prompt appears only when there is something to pick; in an empty drawing a new
            // project is created straight away.
            if (existing.Count > 0 || drainage.Count > 0)
            {
                string kinds = (existing.Count > 0 ? "trắc ngang lò đã vẽ (sửa)" : "")
                             + (existing.Count > 0 && drainage.Count > 0 ? " hoặc " : "")
                             + (drainage.Count > 0 ? "trắc dọc lò ZALDELIA (lấy cọc)" : "");
                var pe = new PromptEntityOptions("\nBấm vào " + kinds + " (Enter = nhập bảng mới): ") { AllowNone = true };
                var pr = ed.GetEntity(pe);
                // Cancel aborts the command, while Enter (status None) skips both branches below
                // and falls through to a new project.
                if (pr.Status == PromptStatus.Cancel) return;
                if (pr.Status == PromptStatus.OK)
                {
                    string tag;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // Only the tag is read, so the transaction is committed at once without
                        // changing anything.
                        tag = tr.GetObject(pr.ObjectId, OpenMode.ForRead) is Entity ent ? DrawHelper.TagOf(ent) : null;
                        tr.Commit();
                    }
                    // A tag with this command's prefix means the user clicked an earlier
                    // cross-section drawing; its project is edited in place, and a missing project
                    // is reported rather than replaced.
                    if (tag != null && tag.StartsWith(Tag, StringComparison.Ordinal))
                        p = existing.FirstOrDefault(x => x.Name == tag.Substring(Tag.Length)) ??
                            throw new UserException("Không tìm thấy hồ sơ của trắc ngang này.");
                    else
                    {
                        // Long profiles are recognised by either of two tag prefixes; any other
                        // tag, or none, leaves name null and ends in the error below.
                        var name = tag != null && tag.StartsWith("TRACDOC:", StringComparison.Ordinal)
                                       ? tag.Substring("TRACDOC:".Length)
                                       : tag != null && tag.StartsWith("TRACDOCBD:", StringComparison.Ordinal)
                                           ? tag.Substring("TRACDOCBD:".Length) : null;
                        var lp = drainage.FirstOrDefault(x => x.Name == name) ??
                                 throw new UserException("Đối tượng này không thuộc trắc ngang / trắc dọc lò nào do ZALDELIA CAD vẽ.");
                        // The new project takes its stations from that long profile and gets a
                        // name that does not clash with existing projects.
                        p = FromProfile(lp, existing);
                    }
                }
            }
            if (p == null) p = NewProject("Trắc ngang lò", existing);
            // oldName is set only when the project was already stored, so new projects and
            // projects built from a long profile save without replacing anything.
            var oldName = existing.Any(x => x.Name == p.Name) ? p.Name : null;

            var r = DriftCrossDialog.Show(p);
            if (r == null) return;
            p = r.Value.Item1;
            // Draw only collects entities under the new name's tag, so a renamed project's earlier
            // drawing has to be cleared here or it would stay behind.
            if (oldName != null && oldName != p.Name)
                DrawHelper.Clear(db, Tag + oldName);

            p.Saved = DateTime.Now;
            SettingsStore.Save(TemplateName, new CrossTemplate { Design = p.Design, Style = p.Style });
            Save(db, p, oldName);

            switch (r.Value.Item2)
            {
                case DriftCrossAction.Draw:
                    // The insertion point is asked for when none is stored yet or when the
                    // dialog's third value requests a new one; it is saved right away so later
                    // redraws reuse it.
                    if (p.Insert == null || r.Value.Item3)
                    {
                        var pr = ed.GetPoint("\nGóc trên trái lưới mặt cắt ngang: ");
                        if (pr.Status != PromptStatus.OK) return;
                        // The picked point is in the current UCS and is converted to world
                        // coordinates, which Draw uses directly.
                        var pt = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                        p.Insert = new[] { pt.X, pt.Y };
                        Save(db, p);
                    }
                    var notes = new List<string>();
                    var results = p.Compute(notes);
                    // Stations that cannot be computed only add notes; drawing fails only when
                    // none can be computed, and at most eight of those notes are shown.
                    if (results.Count == 0)
                        throw new UserException("Chưa có mặt cắt nào tính được:\n  " + string.Join("\n  ", notes.Take(8)));
                    var n = Draw(db, p, results);
                    C.Status = $"Đã vẽ trắc ngang lò \"{p.Name}\": {results.Count} mặt cắt ({n} đối tượng).";
                    ed.WriteMessage("\n[ZALDELIA] " + C.Status);
                    // Computation notes come first, then per-section warnings, with at most twelve
                    // lines in total so the command line stays readable.
                    foreach (var w in notes.Concat(results.SelectMany(x => x.Warnings)).Take(12))
                        ed.WriteMessage("\n  " + w);
                    ed.WriteMessage("\n");
                    break;
                case DriftCrossAction.Excel:
                    SaveExcel(p);
                    break;
                default:
                    C.Status = "Đã lưu trắc ngang lò \"" + p.Name + "\".";
                    break;
            }
        }

        // ------------------------------------------------------------- Project

        static string UniqueName(string baseName, IEnumerable<DriftCrossProject> existing)
        {
            // The comparison ignores case, so "a" and "A" count as the same name. Example: with
            // "A" and "A (2)" taken, the loop tries "A" and then "A (2)", and returns "A (3)".
            var names = existing.Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var name = baseName;
            for (int i = 2; names.Contains(name); i++) name = $"{baseName} ({i})";
            return name;
        }

        public static DriftCrossProject NewProject(string baseName, IEnumerable<DriftCrossProject> existing)
        {
            // Dimensions and style come from the saved template; the title is left empty only when
            // the default base name is used.
            var t = SettingsStore.Load<CrossTemplate>(TemplateName);
            return new DriftCrossProject
            {
                Name = UniqueName(baseName, existing),
                Title = baseName == "Trắc ngang lò" ? "" : baseName,
                Design = t.Design,
                Style = t.Style
            };
        }

        /// <summary>Dựng hồ sơ trắc ngang từ các cọc của trắc dọc lò</summary>
        public static DriftCrossProject FromProfile(LongProfileProject lp, IEnumerable<DriftCrossProject> existing)
        {
            var p = NewProject("Trắc ngang " + lp.Name, existing);
            p.Title = lp.Title;
            p.Profile = lp.Name;
            // Stations come from computing the long profile; the project also keeps the profile's
            // name in p.Profile.
            p.Stations = FromStations(lp.Compute(null).Stations);
            return p;
        }

        /// <summary>Chuyển cọc trắc dọc thành cọc trắc ngang (làm tròn 3 số lẻ).</summary>
        public static List<CrossStation> FromStations(IEnumerable<ProfileStation> sts) =>
            sts.Select(s => new CrossStation
            {
                Name = s.Name, Chain = Math.Round(s.Chain, 3), Floor = s.Floor, Roof = s.Roof,
                Left = s.WidthLeft is double a ? Math.Round(a, 3) : (double?)null,
                Right = s.WidthRight is double b ? Math.Round(b, 3) : (double?)null,
                DesignFloor = s.Design is double c ? Math.Round(c, 3) : (double?)null,
                Note = s.Note
            }).ToList();

        // ----------------------------------------------------------------- Draw

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Mỗi mặt cắt trên một ô lưới: đường bao đo, thiết kế, gạch lẹm/lấn,
        /// ray, rãnh nước và các dòng kết luận</summary>
        public static int Draw(Database db, DriftCrossProject p, IReadOnlyList<CrossResult> results)
        {
            // Existing entities with this tag are collected before any new ones are added;
            // collecting afterwards would include the new entities too, which would then be erased
            // at the end.
            var tag = Tag + p.Name;
            var old = DrawHelper.Collect(db, t => t == tag);
            if (p.Insert == null || results.Count == 0) return 0;
            var st = p.Style;
            var k = st.K;
            double txt = st.TextMm * k, num = txt * 0.85;
            int cols = Math.Max(1, st.Columns);

            // The cell size comes from the widest, highest and lowest of all sections, so every
            // cell in the grid is the same size and the sections share a common scale.
            double halfMax = results.Max(r =>
                Math.Max(r.Measured.Max(q => Math.Abs(q.D)), r.Design.Max(q => Math.Abs(q.D))));
            double upMax = results.Max(r => Math.Max(r.Measured.Max(q => q.H), r.Design.Max(q => q.H)));
            // The lowest level is design floor or zero, minus the drain depth, minus 0.1. Example:
            // design minimum z 0, drain 0.4 gives lowMin −0.5, and with upMax 3.2 the span is 3.7.
            double lowMin = Math.Min(0, results.Min(r => r.Design.Min(q => q.H))) - Math.Max(0, p.Design.DrainDepth) - 0.1;
            double cellW = Math.Max(2 * halfMax + 2.5 + 30 * k, 6);
            const double reserveH = 6.0;                // số dòng kết luận
            double spanH = upMax - lowMin;
            // Height is a header band of 3.2 text heights, the section span plus 1, six conclusion
            // lines at 1.8 text heights each, and a margin of two text heights.
            double cellH = 3.2 * txt + spanH + 1 + reserveH * txt * 1.8 + 2 * txt;
            double gapX = 8 * k, gapY = 10 * k;

            int c = 0;
            using var h = new DrawHelper(db, tag);
            bool meters = db.Measurement == MeasurementValue.Metric;
            // Hatch scale divides 1.5·k by 3.175 in metric drawings and by 0.125 otherwise.
            // Example: k = 1 in a metric drawing gives about 0.472.
            double tick = 1.5 * k / (meters ? 3.175 : 0.125);
            var title = "TRẮC NGANG LÒ" + (p.Title.Trim().Length > 0 ? " " + p.Title.Trim().ToUpperInvariant() : "") +
                        (p.Date.Trim().Length > 0 ? " (Ngày " + p.Date.Trim() + ")" : "");
            double stackX = p.Insert[0], stackY = p.Insert[1];
            h.Text(title, stackX, stackY + 2.2 * txt, 1.6 * txt, TextLayer);
            h.Text("Tỷ lệ 1:" + st.Scale.ToString("0", Inv) +
                   " · tiết diện thiết kế: " + p.Design.Describe() +
                   (p.Design.DigArea is double da ? ", Sđ = " + da.ToString("0.00", Inv) + " m² (theo hộ chiếu)" : "") +
                   " · nét liền: đường bao đo · nét đứt: thiết kế" +
                   (st.HatchOverUnder ? " · gạch đỏ: lẹm · gạch xanh: lấn" : ""),
                   stackX, stackY + 0.6 * txt, num, TextLayer);
            // Counts the title and the legend line.
            c += 2;
            for (int i = 0; i < results.Count; i++)
            {
                var r = results[i];
                // Cells fill row by row. Example: with 3 columns, result 4 goes to column 1, row
                // 1.
                int col = i % cols, row = i / cols;
                var cx0 = stackX + col * (cellW + gapX);
                var cy0 = stackY - row * (cellH + gapY);
                // The section origin is the cell centre horizontally, and vertically sits below
                // the header band by upMax, so the highest point of any section just meets the
                // band and z = 0 (the measured floor) is at oy.
                var ox = cx0 + cellW / 2.0;
                var oy = cy0 - 3.2 * txt - upMax;
                c += DrawCell(h, p, r, cx0, cy0, cellW, cellH, ox, oy, txt, num, k, tick, st);
            }
            // The old drawing is erased only after the new entities are committed.
            h.Commit();
            DrawHelper.Erase(db, old);
            return c;
        }

        static int DrawCell(DrawHelper h, DriftCrossProject p, CrossResult r,
                            double cx0, double cy0, double cellW, double cellH,
                            double ox, double oy, double th, double tv, double k, double hatchScale, DriftCrossStyle st)
        {
            int n = 0;
            (double X, double Z) P((double X, double Z) q) => (ox + q.X, oy + q.Z);
            void Ln(double ax, double ay, double bx, double by, string layer, short? color = null)
            {
                h.Add(new Line(new Point3d(ax, ay, 0), new Point3d(bx, by, 0)), layer, color);
                n++;
            }
            DBText T(string text, double x, double y, double ht,
                     TextHorizontalMode hm = TextHorizontalMode.TextLeft,
                     TextVerticalMode vm = TextVerticalMode.TextBase, short? color = null)
            {
                var t = h.Text(text, x, y, ht, TextLayer, hm, vm, 0, color);
                // Texts made only of ASCII characters (numbers, "H=" labels) are also passed to
                // h.AsNumber; texts containing Vietnamese letters are not.
                if (text.All(c => c < 128)) h.AsNumber(t);
                n++;
                return t;
            }
            var s = r.Station;
            var d = p.Design;

            // khung ô + nhan mặt cắt
            h.Poly(new List<(double X, double Z)>
            {
                (cx0, cy0), (cx0 + cellW, cy0), (cx0 + cellW, cy0 - cellH), (cx0, cy0 - cellH)
            }, GridLayer, closed: true);
            n++;
            T("MẶT CẮT " + s.Name + (s.Chain is double ch
                ? " — lý trình " + DriftCross.ChainText(ch, st.KmChain) : ""),
              cx0 + cellW / 2, cy0 - 1.6 * th, th * 1.15,
              TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);

            if (st.HatchOverUnder)
            {
                foreach (var ring in r.OverRings)
                    if (ring.Count >= 3 && h.Hatch(ring.Select(P).ToList(), OverLayer, "ANSI31", hatchScale, 1) != null) n++;
                foreach (var ring in r.UnderRings)
                    if (ring.Count >= 3 && h.Hatch(ring.Select(P).ToList(), UnderLayer, "ANSI37", hatchScale, 5) != null) n++;
            }
            h.Poly(r.Design.Select(P), DesignLayer, closed: true);
            h.Poly(r.Measured.Select(P), MeasuredLayer, closed: true);
            n += 2;

            // đường nền đo
            double bw = cellW / 2 - 0.4;
            Ln(ox - bw, oy, ox + bw, oy, GridLayer);
            // trục tim
            Ln(ox, oy - 0.3, ox, oy + r.Height + 0.4, GridLayer);

            // ray và rãnh nước
            double railY = oy - r.FloorDiff;           // nền thiết kế so với nền đo
            if (d.RailGauge > 0 && d.RailHeight > 0)
            {
                double cx = ox + d.RailOffset;
                // Example with rail height 0.3: visH = min(0.14, 0.135) = 0.135 and tieH =
                // min(0.13, 0.165) = 0.13, so the tie spans 0.035 to 0.17 above the design floor
                // and the rails run from 0.17 to 0.3.
                double visH = Math.Min(0.14, d.RailHeight * 0.45);       // tà vẹt
                double tieH = Math.Min(0.13, d.RailHeight - visH);
                // The tie extends 0.35 beyond each rail. Example: gauge 0.9 gives a half-length of
                // 0.8.
                double tieW = d.RailGauge / 2.0 + 0.35;
                h.Poly(new List<(double, double)>
                {
                    (cx - tieW, railY + d.RailHeight - tieH - visH), (cx + tieW, railY + d.RailHeight - tieH - visH),
                    (cx + tieW, railY + d.RailHeight - tieH), (cx - tieW, railY + d.RailHeight - tieH)
                }, RailLayer, closed: true);
                n++;
                foreach (int side in new[] { -1, 1 })
                {
                    // Each rail is a 0.07-wide rectangle centred on gauge/2 either side of the
                    // offset track centre, standing on top of the tie.
                    double rx = cx + side * d.RailGauge / 2.0;
                    h.Poly(new List<(double, double)>
                    {
                        (rx - 0.035, railY + d.RailHeight - tieH), (rx + 0.035, railY + d.RailHeight - tieH),
                        (rx + 0.035, railY + d.RailHeight), (rx - 0.035, railY + d.RailHeight)
                    }, RailLayer, closed: true);
                    n++;
                }
            }
            if (d.DrainWidth > 0 && d.DrainDepth > 0 && d.DrainSide != 0)
            {
                // The drain starts at the design wall foot on the side given by the sign of
                // DrainSide and reaches DrainWidth back toward the centre. Example: half-width
                // 1.6, side negative, width 0.4 gives x from −1.6 to −1.2.
                double xIn = d.HalfWidth * Math.Sign(d.DrainSide);
                double xOut = xIn - Math.Sign(d.DrainSide) * d.DrainWidth;
                double by = oy - r.FloorDiff;
                // Left open so the drain shows as a channel with no line across its top.
                h.Poly(new List<(double, double)>
                {
                    (ox + xIn, by), (ox + xIn, by - d.DrainDepth), (ox + xOut, by - d.DrainDepth), (ox + xOut, by)
                }, RailLayer, closed: false);
                n++;
            }

            // dòng rộng đo ở cao đo thành
            double wallAt = s.WallAt is double w && w > 0 ? w : Math.Min(1.5, d.WallHeight * 0.6);
            double y = oy + wallAt, o = 1.2 * k;
            (double left, double right) = DriftCross.HalfWidthsAt(r.Measured, wallAt);
            Ln(ox - left, y, ox + right, y, TextLayer);
            foreach (double x in new[] { ox - left, ox, ox + right })
                Ln(x - o, y - o, x + o, y + o, TextLayer);
            T(F(left), ox - left / 2, y + 0.6 * k, tv, TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom);
            T(F(right), ox + right / 2, y + 0.6 * k, tv, TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom);
            T("H=" + F(r.Height), ox + 0.8 * k, oy + r.Height - 1.2 * th, tv);
            if (s.Roof != null) T(s.Roof.Value.ToString("0.00", Inv), ox + 0.8 * k, oy + r.Height + 0.6 * k, tv, vm: TextVerticalMode.TextBottom);
            if (s.Floor != null) T(s.Floor.Value.ToString("0.00", Inv), ox + 0.8 * k, oy - 0.6 * k, tv, vm: TextVerticalMode.TextTop);
            // kết luận
            double lowZ = Math.Min(0, r.Design.Min(q => q.H)) - Math.Max(0, d.DrainDepth) - 0.1;
            double textY = oy + lowZ - 0.3;
            double lh = th * 1.8;
            // Up to six lines, which matches the six lines reserved in the cell height; an empty
            // note is dropped by the Where filter.
            foreach (var line in new[]
            {
                "Rộng đo " + F(r.Width) + " m (T " + F(left) + " + P " + F(right) + " ở cao " + F(wallAt) + " m) · cao " + F(r.Height) + " m",
                "S đào thực = " + F(r.AreaMeasured) + " m²" + (r.FromPoints ? " (nối điểm đo)" : " (ước lượng theo dáng TK)"),
                "S thiết kế = " + F(r.AreaDesign) + " m² · chênh " + r.AreaDiffPercent.ToString("+0.0;-0.0;0.0", Inv) + " %",
                "Lẹm = " + F(r.Over) + " m² (max " + F(r.MaxOver) + " m) · Lấn = " + F(r.Under) + " m² (max " + F(r.MaxUnder) + " m)",
                "Nền đo − nền TK = " + r.FloorDiff.ToString("+0.00;-0.00;0.00", Inv) + " m",
                s.Note.Trim()
            }.Where(x => x.Length > 0))
            {
                T(line, cx0 + 1.5 * k, textY, tv, TextHorizontalMode.TextLeft, TextVerticalMode.TextTop,
                  line.StartsWith("Lẹm", StringComparison.Ordinal) && (r.MaxOver > 0.2 || r.MaxUnder > 0.1) ? (short?)1 : null);
                textY -= lh;
            }
            return n;
        }

        /// <summary>
        /// Two decimals with invariant culture, so a decimal point is used whatever the Windows
        /// locale.
        /// </summary>
        static string F(double v) => v.ToString("0.00", Inv);

        // ----------------------------------------------------------------- Xuất

        public static void SaveExcel(DriftCrossProject p)
        {
            // Slashes are replaced in the suggested name because they are not allowed in file
            // names.
            var dlg = new SaveFileDialog
            {
                Title = "Xuất trắc ngang lò",
                FileName = "Trắc ngang " + p.Name.Replace("/", "-"),
                Filter = "Excel (*.xlsx)|*.xlsx"
            };
            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as no export.
            if (dlg.ShowDialog() != true) return;
            try { WriteExcel(dlg.FileName, p); }
            catch (IOException e) { throw new UserException("Không ghi được file (đang mở trong Excel?): " + e.Message); }
            C.Status = "Đã xuất " + Path.GetFileName(dlg.FileName);
        }

        public static readonly string[] ExcelHeader =
        {
            "Tên cọc", "Lý trình (m)", "Cos nền (m)", "Cos nóc (m)", "Cao đo thành (m)", "Trái (m)", "Phải (m)",
            "Rộng đo (m)", "Cao đo (m)", "Cos nền TK (m)",
            "S đào thực (m²)", "S thiết kế (m²)", "Chênh (%)", "Lẹm (m²)", "Lấn (m²)",
            "Lẹm max (m)", "Lấn max (m)", "Đường bao", "Ghi chú"
        };

        public static void WriteExcel(string path, DriftCrossProject p)
        {
            var notes = new List<string>();
            // Results are recomputed here, so the report shows the current project even when it
            // has not been drawn; notes on stations that failed go to the last sheet.
            var results = p.Compute(notes);
            using var XLWb = new XLWorkbook();
            {
                var ws = XLWb.AddWorksheet("Trắc ngang");
                int cols = ExcelHeader.Length;
                ws.Cell(1, 1).Value = "TRẮC NGANG LÒ " + p.Title.Trim().ToUpperInvariant() +
                                      (p.Date.Trim().Length > 0 ? " (Ngày " + p.Date.Trim() + ")" : "");
                ws.Range(1, 1, 1, cols).Merge().Style.Font.SetBold().Font.SetFontSize(13)
                  .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
                ws.Cell(2, 1).Value = "Tiết diện thiết kế: " + p.Design.Describe() +
                                      (p.Design.DigArea is double da ? "; Sđ theo hộ chiếu = " + da.ToString("0.00", Inv) + " m²" : "");
                // Row 3 is left empty; headers go in row 4 and data starts in row 5, which the
                // average formulas below depend on.
                for (int c = 0; c < cols; c++) ws.Cell(4, c + 1).Value = ExcelHeader[c];
                ws.Range(4, 1, 4, cols).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.LightGray)
                  .Alignment.SetWrapText(true).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left)
                  .Alignment.SetVertical(XLAlignmentVerticalValues.Top);
                ws.Row(4).Height = 32;
                int r = 5;
                foreach (var q in results)
                {
                    var s = q.Station;
                    ws.Cell(r, 1).Value = s.Name;
                    if (s.Chain is double ch) ws.Cell(r, 2).Value = ch;
                    // Floor and roof are written as plain values, and column 9's height formula is
                    // derived from them.
                    ws.Cell(r, 3).Value = s.Floor.Value;
                    ws.Cell(r, 4).Value = s.Roof.Value;
                    ws.Cell(r, 5).Value = s.WallAt is double w && w > 0 ? w : Math.Min(1.5, p.Design.WallHeight * 0.6);
                    if (s.Left is double a) ws.Cell(r, 6).Value = a;
                    if (s.Right is double b) ws.Cell(r, 7).Value = b;
                    // Width is a live sum of columns F and G when both side widths were entered;
                    // otherwise the computed width is written as a value.
                    if (s.Left != null && s.Right != null) ws.Cell(r, 8).FormulaA1 = $"F{r}+G{r}";
                    else ws.Cell(r, 8).Value = Math.Round(q.Width, 3);
                    ws.Cell(r, 9).FormulaA1 = $"D{r}-C{r}";
                    if (s.DesignFloor is double df) ws.Cell(r, 10).Value = df;
                    ws.Cell(r, 11).Value = Math.Round(q.AreaMeasured, 3);
                    ws.Cell(r, 12).Value = Math.Round(q.AreaDesign, 3);
                    // The difference is (measured − design) / design × 100, rounded to 1 decimal.
                    // Example: K = 12.6 and L = 12.0 give 5.0.
                    ws.Cell(r, 13).FormulaA1 = $"ROUND((K{r}-L{r})/L{r}*100,1)";
                    ws.Cell(r, 14).Value = Math.Round(q.Over, 3);
                    ws.Cell(r, 15).Value = Math.Round(q.Under, 3);
                    ws.Cell(r, 16).Value = Math.Round(q.MaxOver, 3);
                    ws.Cell(r, 17).Value = Math.Round(q.MaxUnder, 3);
                    ws.Cell(r, 18).Value = q.FromPoints ? "Nối điểm đo" : "Ước lượng theo dáng TK";
                    ws.Cell(r, 19).Value = string.Join("; ", new[] { s.Note.Trim() }.Concat(q.Warnings).Where(x => x.Length > 0));
                    r++;
                }
                if (results.Count > 0)
                {
                    ws.Cell(r, 1).Value = "Trung bình";
                    ws.Cell(r, 1).Style.Font.SetBold();
                    // One average row covers width, height, both areas, overbreak and underbreak,
                    // averaged from row 5 down to the last data row; the percentage and maximum
                    // columns are not averaged.
                    foreach (int c in new[] { 8, 9, 11, 12, 14, 15 })
                        ws.Cell(r, c).FormulaA1 = "ROUND(AVERAGE(" + ws.Cell(5, c).Address.ToStringRelative()
                                                  + ":" + ws.Cell(r - 1, c).Address.ToStringRelative() + "),3)";
                }
                // Widths are fitted to rows 4 to r only, so the long merged title in row 1 does
                // not stretch the first column.
                ws.Columns().AdjustToContents(4, r);

                var ds = XLWb.AddWorksheet("Thiết kế");
                var d = p.Design;
                // Every value on this sheet is text formatted by F, and fields that do not apply
                // to the chosen shape are left empty.
                var rows = new[]
                {
                    ("Dạng tiết diện", d.Shape == CrossShape.Trapezoid ? "Hình thang" : d.Shape == CrossShape.Rectangle ? "Chữ nhật" : "Vòm (tường đứng + cung tròn)"),
                    ("Rộng nền B (m)", F(d.Width)),
                    (d.Shape == CrossShape.Arch ? "Chiều cao tường h (m)" : "Chiều cao H (m)", F(d.WallHeight)),
                    ("Bán kính vòm R (m)", d.Shape == CrossShape.Arch ? F(d.ArchOf().R) : ""),
                    ("Rộng nóc b (m)", d.Shape == CrossShape.Trapezoid ? F(d.TopWidth) : ""),
                    ("Chiều cao toàn bộ (m)", F(d.TotalHeight)),
                    ("S đào theo hình (m²)", F(DriftCross.Area(d.Outline(48)))),
                    ("S đào theo hộ chiếu (m²)", d.DigArea is double da2 ? F(da2) : "(không nhập — dùng S theo hình)"),
                    ("Khổ ray / cao đỉnh ray / lệch tim ray (m)", d.RailGauge > 0 ? F(d.RailGauge) + " / " + F(d.RailHeight) + " / " + F(d.RailOffset) : "không vẽ ray"),
                    ("Rãnh nước rộng × sâu (m), phía", d.DrainWidth > 0 && d.DrainSide != 0 ? F(d.DrainWidth) + " × " + F(d.DrainDepth) + ", " + (d.DrainSide < 0 ? "trái" : "phải") : "không vẽ rãnh"),
                    ("Ghi chú", "Kích thước, ray, rãnh theo hộ chiếu / thiết kế được duyệt — số mặc định trong hộp thoại chỉ là đề xuất ZALDELIA.")
                };
                for (int i = 0; i < rows.Length; i++)
                {
                    ds.Cell(i + 1, 1).Value = rows[i].Item1;
                    ds.Cell(i + 1, 2).Value = rows[i].Item2;
                }
                ds.Column(1).Style.Font.SetBold();
                ds.Columns().AdjustToContents();

                var dz = XLWb.AddWorksheet("Đường bao");
                dz.Cell(1, 1).Value = "Tên cọc";
                dz.Cell(1, 2).Value = "Loại";
                dz.Cell(1, 3).Value = "d (m, trái âm)";
                dz.Cell(1, 4).Value = "z (m trên nền đo)";
                dz.Range(1, 1, 1, 4).Style.Font.SetBold();
                int dr = 2;
                // One row per outline vertex, measured ring first and then design ring, for each
                // section, with 4 decimals.
                foreach (var q in results)
                    foreach (var (kind, ring) in new[] { ("Đo", q.Measured), ("Thiết kế", q.Design) })
                        foreach (var pt in ring)
                        {
                            dz.Cell(dr, 1).Value = q.Station.Name;
                            dz.Cell(dr, 2).Value = kind;
                            dz.Cell(dr, 3).Value = Math.Round(pt.D, 4);
                            dz.Cell(dr, 4).Value = Math.Round(pt.H, 4);
                            dr++;
                        }

                var co = XLWb.AddWorksheet("Căn cứ");
                co.Cell(1, 1).Value = "CĂN CỨ / CÔNG THỨC";
                co.Cell(1, 1).Style.Font.SetBold();
                for (int i = 0; i < DriftCross.Basis.Length; i++)
                    co.Cell(i + 2, 1).Value = DriftCross.Basis[i];
                // Basis lines fill rows 2 to Length+1; one row is left blank, the failed-station
                // header goes on the row after it, and each note is written below that header.
                int coRow = DriftCross.Basis.Length + 3;
                if (notes.Count > 0)
                {
                    co.Cell(coRow, 1).Value = "Cọc không tính được:";
                    foreach (var note in notes) co.Cell(++coRow, 1).Value = note;
                }
                co.Column(1).Width = 150;

                DraneVik.Plugin.Core.Excel.XlKit.Save(XLWb, path);
            }
        }
    }
}
