/*
 * Draws a blasting site into the current drawing. Every drawing routine builds a tag from the
 * trimmed, upper-cased site name and attaches it to everything it draws through a DrawHelper bound
 * to that tag. That tag is how earlier output is found and removed. DrawLabels and DrawTiming
 * clear their tag before drawing. DrawDiagram and InsertTables first collect the old ids and erase
 * them only after the new output exists. All sizes are scaled by k = Scale / 1000. Links serves
 * both DrawTiming and DrawDiagram, and an optional mapping takes world points to diagram points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Blasting.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace DraneVik.Plugin.Features.Blasting
{
    /// <summary>
    /// Vẽ bãi nổ vào bản vẽ: nhãn lỗ khoan, thời điểm nổ + dây nối kíp, sơ đồ bố trí lỗ khoan
    /// (chú giải, thông số, khung ký) và bảng tổng hợp. Mỗi lớp hình gắn tag riêng theo tên bãi;
    /// vẽ lại thì xóa bản cũ cùng tag.
    /// </summary>
    public static class BlastDrawer
    {
        /// <summary>
        /// Layer names shared by the drawing routines. DrawLabels and DrawDiagram create the hole
        /// and label layers with their default colours before adding to them.
        /// </summary>
        public const string HoleLayer = "TK-NO_MIN_LO";
        public const string LabelLayer = "TK-NO_MIN_NHAN";
        public const string LinkLayer = "TK-NO_MIN_KIP";

        /// <summary>Lớp của sơ đồ bố trí lỗ khoan.</summary>
        public const string DiagramLayer = "TK-NO_MIN_SODO";
        /// <summary>
        /// Layer passed to VolumeService.InsertTable for every summary table.
        /// </summary>
        public const string TableLayer = "TK-NO_MIN_BANG";

        /// <summary>
        /// All numbers in text and style names are formatted with the invariant culture, so
        /// decimals use a point whatever the system locale is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Palette indexed by a delay's position in the site's delay list; DelayColor wraps the
        /// index, so the 13th delay reuses the first entry.
        /// </summary>
        private static readonly short[] DelayColors = { 3, 1, 5, 6, 30, 4, 2, 140, 210, 40, 92, 172 };

        /// <summary>
        /// Trimming and upper-casing make " b1 " and "B1" produce the same key, so every tag
        /// ignores case and surrounding spaces in the site name.
        /// </summary>
        public static string Key(BlastSite s)
        {
            return s.Name.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// For a site named "b1" this gives "NM:LO:B1"; each drawing kind has its own prefix, so
        /// clearing one kind leaves the others in place.
        /// </summary>
        public static string LabelTag(BlastSite s)
        {
            return "NM:LO:" + Key(s);
        }

        public static string LinkTag(BlastSite s)
        {
            return "NM:KIP:" + Key(s);
        }

        public static string DiagramTag(BlastSite s)
        {
            return "NM:SODO:" + Key(s);
        }

        /// <summary>
        /// The kind goes before the key, so separate table sets of the same site (kind "X" gives
        /// "NM:BANG:X:B1") are replaced independently.
        /// </summary>
        public static string TableTag(BlastSite s, string kind)
        {
            return "NM:BANG:" + kind + ":" + Key(s);
        }

        /// <summary>Đổi tag của các hình đã vẽ khi bãi nổ đổi tên; trả về số hình đã sửa.</summary>
        public static int Retag(Database db, string oldName, string newName)
        {
            // When the rename leaves the tags the same, nothing is opened and the result is 0.
            if (!BlastNames.TagsChange(oldName, newName))
                return 0;

            // Only entities whose tag BlastNames.RenameTag can map are gathered; a null from it
            // means the tag does not belong to the old site.
            List<ObjectId> ids = DrawHelper.Collect(db, t => BlastNames.RenameTag(t, oldName, newName) != null);
            if (ids.Count == 0)
                return 0;

            int count = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    if (id.IsErased)
                        continue;
                    // The last two arguments skip erased objects and force the open on locked
                    // layers, so tagged entities on a locked layer are still renamed.
                    if (!(tr.GetObject(id, OpenMode.ForWrite, false, true) is Entity ent))
                        continue;

                    using (ResultBuffer rb = ent.GetXDataForApplication("ZALDELIA"))
                    {
                        if (rb == null)
                            continue;

                        // The whole xdata list is copied, edited and written back, because a
                        // single value in a ResultBuffer cannot be replaced in place.
                        TypedValue[] values = rb.AsArray();
                        for (int i = 0; i < values.Length; i++)
                        {
                            // Only the first string value (type code 1000) is treated as the tag;
                            // the loop stops there whether it was renamed or not, so later strings
                            // are never touched.
                            if (values[i].TypeCode != 1000)
                                continue;
                            string renamed = BlastNames.RenameTag((string)values[i].Value, oldName, newName);
                            if (renamed != null)
                                values[i] = new TypedValue(1000, renamed);
                            break;
                        }

                        using (ResultBuffer updated = new ResultBuffer(values))
                        {
                            ent.XData = updated;
                        }
                        // Counts every entity whose ZALDELIA xdata was rewritten during this pass.
                        count++;
                    }
                }
                tr.Commit();
            }
            return count;
        }

        /// <summary>Màu của dây nối theo thứ tự loại kíp trong danh sách; không có thì màu 7.</summary>
        public static short DelayColor(BlastSite s, string delay)
        {
            // Matching trims both names and ignores case, so a link delay " ms25 " still finds the
            // list entry "MS25".
            int index = s.Delays.FindIndex(d => string.Equals(d.Name.Trim(), delay.Trim(), StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                return DelayColors[index % DelayColors.Length];
            // A delay missing from the site's list falls back to colour index 7.
            return 7;
        }

        private static string F(double? v, string fmt = "0.0")
        {
            // A null value gives an empty string, which callers use to skip or blank a field; for
            // example 7.25 with "0.0" formats as "7.3".
            return v.HasValue ? v.Value.ToString(fmt, Inv) : "";
        }

        private static List<(double, double)> Ring(double cx, double cy, double r, int n = 16)
        {
            // Builds an n-sided polygon at equal angles (16 sides by default) to serve as the
            // hatch boundary, because Hatch takes a point list rather than a circle.
            return Enumerable.Range(0, n)
                .Select(i => (cx + r * Math.Cos(2 * Math.PI * i / n), cy + r * Math.Sin(2 * Math.PI * i / n)))
                .ToList();
        }

        private static void HoleSymbol(DrawHelper d, BlastSite s, BlastHoleRec h, double x, double y, double r, string layer, short? fill = null)
        {
            d.Add(new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, r), layer, null);
            // An explicit fill wins, which the legend relies on. Otherwise, a hole with water
            // above 1e-9 gets one of two fills depending on NeedsWaterExplosive, and a dry hole
            // gets only the outline circle.
            short? color = fill ?? (h.Water > 1e-9 ? (s.NeedsWaterExplosive(h) ? (short)5 : (short)4) : (short?)null);
            if (color.HasValue)
                d.Hatch(Ring(x, y, r * 0.85), layer, "SOLID", 1, color);
        }

        /// <summary>Nhãn lỗ tại tọa độ thật: điểm, ký hiệu lỗ, tên lỗ, chiều sâu thiết kế/thực tế, mực nước.</summary>
        public static DrawCount DrawLabels(Database db, BlastSite s)
        {
            string tag = LabelTag(s);
            // The old labels are erased before drawing, so if drawing fails the site is left with
            // no labels.
            DrawHelper.Clear(db, tag);

            // At scale 500, k = 0.5: the hole radius is 0.5 and the text height 0.8 drawing units,
            // so symbols keep the same printed size at any scale.
            double k = s.Scale / 1000d;
            double r = 1 * k;
            double th = 1.6 * k;
            int texts = 0;

            using (DrawHelper d = new DrawHelper(db, tag))
            {
                d.Layer(HoleLayer, 30, LineWeight.ByLineWeightDefault);
                d.Layer(LabelLayer, 7, LineWeight.ByLineWeightDefault);

                foreach (BlastHoleRec h in s.Holes)
                {
                    // The point carries the hole's real elevation (0 when Z is null), while the
                    // symbol and texts stay at Z = 0.
                    d.Add(new DBPoint(new Point3d(h.X, h.Y, h.Z.GetValueOrDefault())), HoleLayer, null);
                    HoleSymbol(d, s, h, h.X, h.Y, r, HoleLayer);

                    // The hole name sits right of and slightly above the symbol; Extra holes get
                    // colour 1 to set them apart.
                    d.Text(h.Name, h.X + r * 1.3, h.Y + r * 0.3, th, LabelLayer,
                        TextHorizontalMode.TextLeft, TextVerticalMode.TextBase, 0, h.Extra ? (short?)1 : null);
                    texts++;

                    // Shows "design/actual" when an actual depth exists, e.g. "8.0/7.5". If the
                    // design depth is null this reads "/7.5", and with neither depth the string is
                    // empty and skipped.
                    string depth = h.DepthActual.HasValue
                        ? F(h.DepthDesign) + "/" + F(h.DepthActual)
                        : F(h.DepthDesign);
                    if (depth.Length > 0)
                    {
                        d.AsNumber(d.Text(depth, h.X + r * 1.3, h.Y - r * 0.3 - th, th * 0.85, LabelLayer,
                            TextHorizontalMode.TextLeft, TextVerticalMode.TextBase, 0, null));
                        texts++;
                    }

                    if (h.Water is double water && water > 1e-9)
                    {
                        // The water depth goes on the left, below the symbol, with an "n" prefix;
                        // with "0.0#", 1.25 prints "n1.25" and 2 prints "n2.0".
                        d.AsNumber(d.Text("n" + F(water, "0.0#"), h.X - r * 1.3, h.Y - r * 0.3 - th, th * 0.85, LabelLayer,
                            TextHorizontalMode.TextRight, TextVerticalMode.TextBase, 0, (short)5));
                        texts++;
                    }
                }

                d.Commit();
                // The first count is every hole; the second counts only the texts actually
                // written.
                return new DrawCount(s.Holes.Count, texts, 0, 0, 0);
            }
        }

        /// <summary>Thời điểm nổ theo màu, dây nối kíp, lỗ khởi nổ và cảnh báo cặp lỗ nổ gần nhau.</summary>
        public static DrawCount DrawTiming(Database db, BlastSite s, TimingResult t)
        {
            string tag = LinkTag(s);
            // Clears only this site's link-tagged output, leaving labels and diagram untouched.
            DrawHelper.Clear(db, tag);

            double k = s.Scale / 1000d;
            double r = 1 * k;
            double th = 1.5 * k;

            using (DrawHelper d = new DrawHelper(db, tag))
            {
                d.Layer(LinkLayer, 1, LineWeight.ByLineWeightDefault);

                // Hole names are keys compared without case; two holes whose names differ only by
                // case make ToDictionary throw before anything is drawn.
                Dictionary<string, (double, double)> pos = s.Holes.ToDictionary(h => h.Name, h => (h.X, h.Y), StringComparer.OrdinalIgnoreCase);
                int links = Links(d, s, pos, r, th, LinkLayer, null);

                int timed = 0;
                int marks = 0;
                // Clamped to at least 1, so a site where every time is 0 does not divide by zero;
                // for example fire 50 with MaxTime 200 gives 0.25 on the colour ramp.
                double maxTime = Math.Max(1, t.MaxTime);

                foreach (HoleTime ht in t.Holes)
                {
                    BlastHoleRec h = ht.Hole;
                    if (ht.Fire is double fire)
                    {
                        var (red, green, blue) = ColorRamp.At(fire / maxTime);
                        Hatch hatch = d.Hatch(Ring(h.X, h.Y, r * 0.8), LinkLayer, "SOLID", 1, null);
                        // Hatch can return null (an empty result), so the true-colour fill is
                        // applied only when a hatch was created.
                        if (hatch != null)
                            hatch.Color = Color.FromRgb(red, green, blue);
                        d.AsNumber(d.Text(BlastTiming.Ms(fire), h.X - r * 1.2, h.Y + r * 1.1, th, LinkLayer,
                            TextHorizontalMode.TextRight, TextVerticalMode.TextBase, 0, (short)1));
                    }
                    else
                    {
                        // Holes with no computed firing time are marked "?" in the same spot, so
                        // gaps in the timing are visible.
                        d.Text("?", h.X - r * 1.2, h.Y + r * 1.1, th, LinkLayer,
                            TextHorizontalMode.TextRight, TextVerticalMode.TextBase, 0, (short)1);
                    }
                    // Counts every hole in the timing result, timed or not.
                    timed++;
                }

                foreach (string name in s.Starts)
                {
                    // Start names that match no hole are silently skipped and add no mark.
                    BlastHoleRec h = s.FindHole(name);
                    if (h != null)
                    {
                        StartMark(d, h.X, h.Y, r, th, LinkLayer);
                        marks++;
                    }
                }

                foreach (NearWarning w in t.Near)
                {
                    // Each close-firing pair gets a thick connecting line and a circle of 1.8 r
                    // around both holes, and counts as one mark.
                    d.Poly(new[] { (w.A.X, w.A.Y), (w.B.X, w.B.Y) }, LinkLayer, false, (short)1, r * 0.25);
                    d.Add(new Circle(new Point3d(w.A.X, w.A.Y, 0), Vector3d.ZAxis, r * 1.8), LinkLayer, (short)1);
                    d.Add(new Circle(new Point3d(w.B.X, w.B.Y, 0), Vector3d.ZAxis, r * 1.8), LinkLayer, (short)1);
                    marks++;
                }

                d.Commit();
                return new DrawCount(t.Holes.Count, timed, links, 0, marks);
            }
        }

        /// <summary>
        /// Draws each delay link as a shortened line, a chevron arrowhead and a delay label, and
        /// returns how many links were drawn. When map is given, endpoints are converted from world
        /// to diagram coordinates first.
        /// </summary>
        private static int Links(DrawHelper d, BlastSite s, Dictionary<string, (double, double)> pos, double r, double th, string layer, Func<double, double, (double, double)> map = null)
        {
            int count = 0;
            foreach (BlastLink link in s.Links)
            {
                // Links naming a hole that does not exist are skipped without error.
                if (!pos.TryGetValue(link.From, out (double, double) from) || !pos.TryGetValue(link.To, out (double, double) to))
                    continue;

                (double, double) a = map != null ? map(from.Item1, from.Item2) : from;
                (double, double) b = map != null ? map(to.Item1, to.Item2) : to;
                double dx = b.Item1 - a.Item1;
                double dy = b.Item2 - a.Item2;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Links shorter than 2.5 r are skipped (1.25 units when r = 0.5), because trimming
                // 1.2 r from each end would leave almost nothing to draw.
                if (len < 2.5 * r)
                    continue;

                double ux = dx / len;
                double uy = dy / len;
                short color = DelayColor(s, link.Delay);

                // The line is trimmed by 1.2 r at both ends so it stops just outside the hole
                // circles of radius r.
                d.Poly(new[]
                {
                    (a.Item1 + ux * r * 1.2, a.Item2 + uy * r * 1.2),
                    (b.Item1 - ux * r * 1.2, b.Item2 - uy * r * 1.2)
                }, layer, false, color, 0);

                // The arrowhead tip sits 60 % of the way along. Its two arms reach 1.4 r back and
                // 0.6 r to either side along the perpendicular (uy, -ux).
                double tipX = a.Item1 + dx * 0.6;
                double tipY = a.Item2 + dy * 0.6;
                double back = r * 1.4;
                double half = r * 0.6;
                d.Poly(new[]
                {
                    (tipX - ux * back + uy * half, tipY - uy * back - ux * half),
                    (tipX, tipY),
                    (tipX - ux * back - uy * half, tipY - uy * back + ux * half)
                }, layer, false, color, 0);

                DelayItem item = s.FindDelay(link.Delay);
                // The label shows the delay's milliseconds when the site lists that delay;
                // otherwise it shows the raw delay name from the link.
                string label = item != null ? BlastTiming.Ms(item.Ms) : link.Delay;
                double angle = Math.Atan2(uy, ux);
                // Links pointing left are turned by 180°, so the label always reads left to right.
                // A link along -x gives angle π, which becomes 2π and draws like angle 0.
                if (angle > Math.PI / 2 || angle < -Math.PI / 2)
                    angle += Math.PI;
                // The label sits at 35 % of the length, shifted 0.4 text heights to the left of
                // the direction of travel, so it clears the line and the arrow at 60 %.
                double offX = -uy * th * 0.4;
                double offY = ux * th * 0.4;
                d.AsNumber(d.Text(label, a.Item1 + dx * 0.35 + offX, a.Item2 + dy * 0.35 + offY, th * 0.8, layer,
                    TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom, angle, color));
                count++;
            }
            return count;
        }

        private static void StartMark(DrawHelper d, double x, double y, double r, double th, string layer)
        {
            // Draws a closed triangle whose corners lie 2.4 r from the hole centre (0.87 ≈ sin
            // 60°, so it is equilateral), with the caption just below its base.
            double size = r * 2.4;
            d.Poly(new[]
            {
                (x, y + size),
                (x - size * 0.87, y - size * 0.5),
                (x + size * 0.87, y - size * 0.5)
            }, layer, true, (short)1, r * 0.15);
            d.Text("KHỞI NỔ", x, y - size * 0.5 - th * 1.4, th, layer,
                TextHorizontalMode.TextCenter, TextVerticalMode.TextBase, 0, (short)1);
        }

        /// <summary>
        /// Sơ đồ bố trí lỗ khoan và đấu nối vi sai, góc trái-trên tại <paramref name="topLeft"/>:
        /// lỗ khoan (xoay theo mặt tự do nếu chọn), kích thước a/b/W, chú giải, thông số bãi nổ và khung ký.
        /// </summary>
        public static DrawCount DrawDiagram(Database db, BlastSite s, DiagramOptions o, Point3d topLeft, TimingResult timing, ChargeResult charge)
        {
            // A site with no holes is rejected before anything is read or drawn, because the
            // bounding box below needs at least one hole.
            if (s.Holes.Count == 0)
                throw new UserException("Bãi nổ \"" + s.Name + "\" chưa có lỗ khoan.");

            string tag = DiagramTag(s);
            // Old diagram ids are collected now but erased only after the new diagram is
            // committed, so a failure leaves the previous diagram in place.
            List<ObjectId> old = DrawHelper.Collect(db, t => t == tag);

            // Row numbers are reassigned on the site's holes before Frame and Rows read them, so
            // this call must come first.
            BlastLayout.AssignRows(s, true, 0);
            BlastFrame frame = BlastLayout.Frame(s);

            double k = s.Scale / 1000d;
            double r = 1 * k;
            double small = 1.5 * k;
            // The hole centroid is the origin of the local frame, keeping coordinates small before
            // they are offset onto the page.
            double cx = s.Holes.Average(h => h.X);
            double cy = s.Holes.Average(h => h.Y);

            (double, double) Local(double x, double y)
            {
                // Without rotation, coordinates are only shifted to the centroid. With rotation, x
                // becomes the projection on frame R and y the negated projection on frame F, so
                // rows line up horizontally.
                if (!o.Rotate)
                    return (x - cx, y - cy);
                return ((x - cx) * frame.Rx + (y - cy) * frame.Ry, -((x - cx) * frame.Fx + (y - cy) * frame.Fy));
            }

            // Duplicate hole names that differ only by case make ToDictionary throw here; every
            // later lookup by name uses this map.
            Dictionary<string, (double, double)> loc = s.Holes.ToDictionary(h => h.Name, h => Local(h.X, h.Y), StringComparer.OrdinalIgnoreCase);
            double minX = loc.Values.Min(p => p.Item1);
            double maxX = loc.Values.Max(p => p.Item1);
            double minY = loc.Values.Min(p => p.Item2);
            double maxY = loc.Values.Max(p => p.Item2);

            SortedDictionary<int, List<BlastHoleRec>> rows = BlastLayout.Rows(s);
            // The front burden is the mean WOf of row 1 holes, or s.W when row 1 is empty.
            double frontBurden = s.Holes.Where(h => h.Row == 1).Select(h => s.WOf(h)).DefaultIfEmpty(s.W).Average();
            // The free face is drawn one burden below the first row's average local y. Without
            // rotation the row lines up with minY, and faceY is used only when rotating.
            double faceY = (rows.Count > 0 && o.Rotate ? rows.First().Value.Average(h => loc[h.Name].Item2) : minY) - frontBurden;

            // Margins around the hole extent. The bottom margin reaches past the face line when
            // rotating, and the left and top margins grow when dimensions are drawn, to make room
            // for the dimension text and row captions.
            double bottom = o.Rotate ? Math.Min(minY, faceY) - 18 * k : minY - 10 * k;
            double left = minX - (o.Dims ? 30 : 18) * k;
            double right = maxX + 12 * k;
            double top = maxY + (o.Dims ? 16 : 10) * k;
            double sideW = o.Legend || o.Params ? 78 * k : 0;
            double headH = 22 * k;
            double pad = 6 * k;
            double planW = right - left;
            double planH = top - bottom;

            List<string> delays = s.Links.Select(l => l.Delay.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Five fixed legend rows, plus one for start holes and one per distinct delay; this
            // must match the LegendRow calls below, or the side panel will be sized wrong.
            int legendRows = 5 + (o.Timing && s.Starts.Count > 0 ? 1 : 0) + (o.Timing ? delays.Count : 0);
            bool hasFire = timing != null && timing.Holes.Any(x => x.Fire.HasValue);
            // Six base lines (five site lines plus the basis line), two more with a charge result,
            // and one each for total firing time and close-pair warnings; this matches the info
            // list built under o.Params.
            int paramRows = 6 + (charge != null ? 2 : 0) + (hasFire ? 1 : 0) + (timing != null && timing.Near.Count > 0 ? 1 : 0);
            double sideH = (o.Legend ? 12 + 7 * legendRows : 0) * k + (o.Params ? (9 + 6.5 * paramRows) * k : 0) + 6 * k;
            double bodyH = Math.Max(planH, sideH);
            double footH = 16 * k;

            string title = s.Title.Trim().Length > 0 ? s.Title.Trim() : "SƠ ĐỒ BỐ TRÍ LỖ KHOAN VÀ ĐẤU NỐI VI SAI";
            // The frame is wide enough for the plan and side panel, or for the title estimated at
            // 0.62 of the text height per character. With a 40-character title and k = 0.5 that is
            // 43.4 + 12 = 55.4.
            double width = Math.Max(pad * 2 + planW + (sideW > 0 ? sideW + pad : 0), title.Length * 3.5 * k * 0.62 + 4 * pad);
            double height = headH + bodyH + pad * 2 + footH;
            double x0 = topLeft.X;
            double y0 = topLeft.Y;
            // These offsets place the local left edge at x0 + pad and the local top just under the
            // header, so ToPage maps a world point and Shift maps an already-local point onto the
            // page.
            double ox = x0 + pad - left;
            double oy = y0 - headH - pad - top;

            (double, double) ToPage(double x, double y)
            {
                (double, double) p = Local(x, y);
                return (p.Item1 + ox, p.Item2 + oy);
            }

            (double, double) Shift(double u, double v)
            {
                return (u + ox, v + oy);
            }

            int holes = 0;
            int nt = 0;
            int dims = 0;
            int lines = 0;
            int links = 0;
            // lx and ly are captured by LegendRow and set only after the plan is drawn; LegendRow
            // places its symbol at lx + 4k, its text at lx + 10k, and moves down 7k each row.
            double lx = 0;
            double ly = 0;

            using (DrawHelper d = new DrawHelper(db, tag))
            {
                void LegendRow(string text, Action<double, double> symbol)
                {
                    symbol(lx + 4 * k, ly);
                    d.Text(text, lx + 10 * k, ly, small, DiagramLayer,
                        TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid, 0, null);
                    nt++;
                    ly -= 7 * k;
                }

                d.Layer(DiagramLayer, 7, LineWeight.ByLineWeightDefault);
                d.Layer(HoleLayer, 30, LineWeight.ByLineWeightDefault);

                // Outer frame, header separator, title and a subtitle with the site name, scale
                // and today's date; the counters count these as two texts and two lines.
                d.Poly(new[]
                {
                    (x0, y0),
                    (x0 + width, y0),
                    (x0 + width, y0 - height),
                    (x0, y0 - height)
                }, DiagramLayer, true, null, 0.5 * k);
                d.Poly(new[] { (x0, y0 - headH), (x0 + width, y0 - headH) }, DiagramLayer, false, null, 0);
                d.Text(title.ToUpperInvariant(), x0 + width / 2, y0 - headH * 0.42, 3.5 * k, DiagramLayer,
                    TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, 0, null);
                d.Text(string.Format("Bãi nổ: {0} · Tỷ lệ 1:{1} · Ngày {2:dd.MM.yyyy}", s.Name, s.Scale, DateTime.Today),
                    x0 + width / 2, y0 - headH * 0.8, 2.2 * k, DiagramLayer,
                    TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, 0, null);
                nt += 2;
                lines += 2;

                foreach (BlastHoleRec h in s.Holes)
                {
                    (double, double) p = ToPage(h.X, h.Y);
                    HoleSymbol(d, s, h, p.Item1, p.Item2, r, HoleLayer);
                    // The hole name goes above the symbol and the depth below, using the actual
                    // depth when known and the design depth otherwise.
                    d.Text(h.Name, p.Item1, p.Item2 + r * 1.4, small, DiagramLayer,
                        TextHorizontalMode.TextCenter, TextVerticalMode.TextBase, 0, h.Extra ? (short?)1 : null);
                    holes++;
                    nt++;

                    if (o.Depth)
                    {
                        double? depth = h.DepthActual ?? h.DepthDesign;
                        if (depth.HasValue)
                        {
                            d.AsNumber(d.Text(F(depth), p.Item1, p.Item2 - r * 1.4 - small, small * 0.9, DiagramLayer,
                                TextHorizontalMode.TextCenter, TextVerticalMode.TextBase, 0, null));
                            nt++;
                        }
                    }

                    if (o.Timing)
                    {
                        // A null timing result, an unknown hole or a missing time all print
                        // nothing.
                        double? fire = timing?.Of(h.Name)?.Fire;
                        if (fire.HasValue)
                        {
                            d.AsNumber(d.Text(BlastTiming.Ms(fire.Value), p.Item1 + r * 1.3, p.Item2 - r * 0.2, small, DiagramLayer,
                                TextHorizontalMode.TextLeft, TextVerticalMode.TextBase, 0, (short)1));
                            nt++;
                        }
                    }
                }

                if (o.Rotate)
                {
                    foreach (KeyValuePair<int, List<BlastHoleRec>> row in rows)
                    {
                        // Each row caption is placed at the row's average local y, left of the
                        // leftmost hole; the offset is larger when dimensions take the space next
                        // to the holes.
                        double rowY = row.Value.Average(h => loc[h.Name].Item2);
                        (double, double) p = Shift(minX, rowY);
                        d.Text(string.Format("Hàng {0}", row.Key), p.Item1 - (o.Dims ? 22 : 12) * k, p.Item2, small, DiagramLayer,
                            TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid, 0, null);
                        nt++;
                    }
                }

                if (o.Rotate && rows.Count > 0)
                {
                    (double, double) faceStart = Shift(minX - 6 * k, faceY);
                    (double, double) faceEnd = Shift(maxX + 6 * k, faceY);
                    d.Poly(new[] { faceStart, faceEnd }, DiagramLayer, false, null, 0.35 * k);
                    lines++;
                    d.Text("MẶT TỰ DO (MÉP TẦNG)", faceEnd.Item1, faceEnd.Item2 + 1.2 * k, small, DiagramLayer,
                        TextHorizontalMode.TextRight, TextVerticalMode.TextBase, 0, null);

                    (double, double) arrowAt = Shift((minX + maxX) / 2, faceY);
                    // Arrow built from polyline widths: a 0.4k-wide shaft from 2k to 9k below the
                    // face, then a head tapering from 2.2k to 0 over the last 4k, pointing away
                    // from the holes.
                    Polyline arrow = new Polyline();
                    arrow.AddVertexAt(0, new Point2d(arrowAt.Item1, arrowAt.Item2 - 2 * k), 0, 0.4 * k, 0.4 * k);
                    arrow.AddVertexAt(1, new Point2d(arrowAt.Item1, arrowAt.Item2 - 9 * k), 0, 2.2 * k, 0);
                    arrow.AddVertexAt(2, new Point2d(arrowAt.Item1, arrowAt.Item2 - 13 * k), 0, 0, 0);
                    d.Add(arrow, DiagramLayer, null);
                    d.Text("Hướng mặt tự do", arrowAt.Item1 + 3 * k, arrowAt.Item2 - 9 * k, small, DiagramLayer,
                        TextHorizontalMode.TextLeft, TextVerticalMode.TextBase, 0, null);
                    nt += 2;
                    lines++;
                }

                if (o.Timing && s.Links.Count > 0)
                {
                    // Links receives world positions and ToPage as its mapping; its 2.5 r length
                    // test still holds, because this transform neither stretches nor shrinks
                    // distances.
                    Dictionary<string, (double, double)> pos = s.Holes.ToDictionary(h => h.Name, h => (h.X, h.Y), StringComparer.OrdinalIgnoreCase);
                    links = Links(d, s, pos, r, small, DiagramLayer, ToPage);

                    foreach (string name in s.Starts)
                    {
                        BlastHoleRec h = s.FindHole(name);
                        if (h != null)
                        {
                            (double, double) p = ToPage(h.X, h.Y);
                            StartMark(d, p.Item1, p.Item2, r, small, DiagramLayer);
                            lines++;
                        }
                    }
                }

                if (o.Dims && rows.Count > 0)
                {
                    // Created once per scale and reused afterwards.
                    ObjectId style = DimStyle(d, s.Scale);

                    // Rows are keyed in ascending order, so Last is the highest row number; the a
                    // spacing is measured between its first two holes, 8k above the higher one.
                    List<BlastHoleRec> lastRow = rows.Last().Value;
                    if (lastRow.Count >= 2)
                    {
                        (double, double) p1 = loc[lastRow[0].Name];
                        (double, double) p2 = loc[lastRow[1].Name];
                        double dimY = Math.Max(p1.Item2, p2.Item2) + 8 * k;
                        AlignedDimension spacing = new AlignedDimension(
                            P(Shift(p1.Item1, p1.Item2)),
                            P(Shift(p2.Item1, p2.Item2)),
                            P(Shift((p1.Item1 + p2.Item1) / 2, dimY)),
                            "a=<>", style);
                        d.Add(spacing, DiagramLayer, null);
                        dims++;
                    }

                    if (o.Rotate && rows.Count >= 2)
                    {
                        List<BlastHoleRec> firstRow = rows.First().Value;
                        List<BlastHoleRec> secondRow = rows.ElementAt(1).Value;
                        (double, double) q1 = loc[firstRow[0].Name];
                        (double, double) q2 = loc[secondRow.OrderBy(h => Math.Abs(loc[h.Name].Item1 - q1.Item1)).First().Name];
                        double dimX = minX - 8 * k;
                        d.Add(new RotatedDimension(Math.PI / 2,
                            P(Shift(q1.Item1, q1.Item2)),
                            P(Shift(q2.Item1, q2.Item2)),
                            P(Shift(dimX, (q1.Item2 + q2.Item2) / 2)),
                            "b=<>", style), DiagramLayer, null);
                        dims++;
                    }

                    // W runs vertically from the face line to the first hole of the first row; it
                    // shares b's dimension column at minX - 8k.
                    if (o.Rotate && frontBurden > 0)
                    {
                        (double, double) q = loc[rows.First().Value[0].Name];
                        double dimX = minX - 8 * k;
                        d.Add(new RotatedDimension(Math.PI / 2,
                            P(Shift(q.Item1, faceY)),
                            P(Shift(q.Item1, q.Item2)),
                            P(Shift(dimX, (faceY + q.Item2) / 2)),
                            "W=<>", style), DiagramLayer, null);
                        dims++;
                    }
                }

                // The side panel starts at the right edge of the frame minus its width and
                // padding, just below the header.
                lx = x0 + width - sideW - pad;
                ly = y0 - headH - pad;
                if (sideW > 0)
                {
                    // The separator runs from the header down to the frame bottom, crossing the
                    // footer strip too.
                    d.Poly(new[] { (lx - pad * 0.5, y0 - headH), (lx - pad * 0.5, y0 - height) }, DiagramLayer, false, null, 0);
                    lines++;
                }

                if (o.Legend)
                {
                    d.Text("CHÚ GIẢI", lx + sideW / 2 - pad / 2, ly - 3 * k, 2.2 * k, DiagramLayer,
                        TextHorizontalMode.TextCenter, TextVerticalMode.TextBase, 0, null);
                    ly -= 10 * k;

                    LegendRow("Lỗ khoan khô",
                        (x, y) => d.Add(new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, r), HoleLayer, null));
                    LegendRow("Lỗ có nước ≤ " + F(s.PumpLimit, "0.0#") + " m — bơm khô",
                        (x, y) => HoleSymbol(d, s, new BlastHoleRec(), x, y, r, HoleLayer, (short)4));
                    LegendRow("Lỗ có nước — thuốc chịu nước",
                        (x, y) => HoleSymbol(d, s, new BlastHoleRec(), x, y, r, HoleLayer, (short)5));
                    LegendRow("Tên lỗ (trên) / chiều sâu lỗ, m (dưới)",
                        (x, y) => d.Text("S-01", x, y, small * 0.8, DiagramLayer,
                            TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, 0, null));
                    LegendRow("Thời điểm nổ, ms",
                        (x, y) => d.AsNumber(d.Text("125", x, y, small, DiagramLayer,
                            TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, 0, (short)1)));

                    if (o.Timing && s.Starts.Count > 0)
                    {
                        LegendRow("Lỗ khởi nổ",
                            (x, y) => d.Poly(new[]
                            {
                                (x, y + r * 1.6),
                                (x - r * 1.4, y - r * 0.8),
                                (x + r * 1.4, y - r * 0.8)
                            }, DiagramLayer, true, (short)1, 0));
                    }

                    if (o.Timing)
                    {
                        foreach (string delay in delays)
                        {
                            // Closes over its own copy of color for each delay, so every legend
                            // swatch keeps its own link colour.
                            short color = DelayColor(s, delay);
                            LegendRow("Dây nối kíp " + delay,
                                (x, y) => d.Poly(new[] { (x - 3 * k, y), (x + 3 * k, y) }, DiagramLayer, false, color, 0.3 * k));
                        }
                    }

                    lines += 3;
                    ly -= 2 * k;
                }

                if (o.Params)
                {
                    d.Text("THÔNG SỐ BÃI NỔ", lx + sideW / 2 - pad / 2, ly - 3 * k, 2.2 * k, DiagramLayer,
                        TextHorizontalMode.TextCenter, TextVerticalMode.TextBase, 0, null);
                    ly -= 9 * k;

                    // Each hole contributes its actual depth, falling back to design depth and
                    // then to 0.
                    double totalDepth = s.Holes.Sum(h => h.DepthActual ?? h.DepthDesign.GetValueOrDefault());
                    List<string> info = new List<string>
                    {
                        string.Format("Số lỗ: {0} ({1} hàng); tổng mét khoan {2} m", s.Holes.Count, rows.Count, F(totalDepth)),
                        "d = " + F(s.D, "0") + " mm; H = " + F(s.H, "0.0#") + " m",
                        "a × b = " + F(s.A, "0.0#") + " × " + F(s.B, "0.0#") + " m; W = " + F(s.W, "0.0#") + " m",
                        "Độ cứng f = " + (s.F > 0 ? F(s.F, "0.#") : "—"),
                        "q = " + F(s.Q, "0.00#") + " kg/m³; bua ≥ " + F(s.StemMin, "0.0#") + " m"
                    };
                    if (charge != null)
                    {
                        info.Add("Tổng thuốc nổ: " + F(charge.TotalLoad) + " kg; đá nổ ≈ " + F(charge.TotalVolume, "0") + " m³");
                        info.Add(string.Format("Tổng kíp: {0} cái", charge.TotalDetonators));
                    }
                    if (hasFire)
                        info.Add("Thời gian nổ cả bãi: " + BlastTiming.Ms(timing.MaxTime) + " ms");
                    if (timing != null && timing.Near.Count > 0)
                        info.Add(string.Format("Cảnh báo: {0} cặp lỗ gần nổ cách < {1} ms", timing.Near.Count, BlastTiming.Ms(s.MinGapMs)));
                    info.Add("Theo hộ chiếu nổ mìn được duyệt; QCVN 01:2019/BCT" + (s.Basis.Trim().Length > 0 ? " — " + s.Basis.Trim() : ""));

                    foreach (string line in info)
                    {
                        d.Text(line, lx, ly, small * 0.95, DiagramLayer,
                            TextHorizontalMode.TextLeft, TextVerticalMode.TextBase, 0, null);
                        nt++;
                        ly -= 6.5 * k;
                    }
                }

                d.Poly(new[] { (x0, y0 - height + footH), (x0 + width, y0 - height + footH) }, DiagramLayer, false, null, 0);
                string[] signers = { "NGƯỜI LẬP", "KIỂM TRA", "DUYỆT" };
                for (int i = 0; i < signers.Length; i++)
                {
                    // Divides the footer into three equal columns and centres each sign-off
                    // caption in its column, at (i + 0.5) / 3 of the width.
                    d.Text(signers[i], x0 + width / 3 * (i + 0.5), y0 - height + footH * 0.6, 2 * k, DiagramLayer,
                        TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, 0, null);
                    nt++;
                }
                lines++;

                d.Commit();
                // Erasing after Commit removes only ids collected before drawing, so the new
                // diagram, which carries the same tag, survives.
                DrawHelper.Erase(db, old);
                return new DrawCount(holes, nt, links, dims, lines);
            }
        }

        private static Point3d P((double, double) p)
        {
            return new Point3d(p.Item1, p.Item2, 0);
        }

        private static ObjectId DimStyle(DrawHelper h, int scale)
        {
            // One style per scale, e.g. "ZALDELIA_NM500". An existing style is returned unchanged,
            // so edits to the settings below do not reach drawings that already have it.
            string name = "ZALDELIA_NM" + scale.ToString(Inv);
            DimStyleTable table = (DimStyleTable)h.Tr.GetObject(h.Db.DimStyleTableId, OpenMode.ForRead);
            if (table.Has(name))
                return table[name];

            DimStyleTableRecord style = new DimStyleTableRecord { Name = name };
            // Dimscale matches k, so the 1.8 text and 1.5 arrow sizes come out the same printed
            // size as the rest of the diagram.
            style.Dimscale = scale / 1000d;
            style.Dimtxt = 1.8;
            style.Dimtxsty = h.TextStyle;
            style.Dimasz = 1.5;
            style.Dimexo = 1;
            style.Dimexe = 1;
            style.Dimgap = 0.6;
            style.Dimtad = 1;
            style.Dimtih = false;
            style.Dimtoh = false;
            style.Dimtix = true;
            style.Dimdec = 2;
            style.Dimzin = 8;
            // Dimension values use a comma as decimal separator with two decimals, while the other
            // diagram texts use the invariant point.
            style.Dimdsep = ',';
            style.Dimlunit = 2;
            style.Dimatfit = 3;
            style.Dimtmove = 1;

            // The table is opened only for reading above; it must be upgraded before Add, and the
            // new record registered with the transaction so it is committed with the drawing.
            table.UpgradeOpen();
            ObjectId id = table.Add(style);
            h.Tr.AddNewlyCreatedDBObject(style, true);
            return id;
        }

        /// <summary>Chèn các bảng có dữ liệu xếp chồng từ điểm <paramref name="at"/> xuống; xóa bảng cũ cùng tag.</summary>
        public static int InsertTables(Document doc, BlastSite s, string kind, Point3d at, IReadOnlyList<BlastTable> tables)
        {
            Database db = doc.Database;
            string tag = TableTag(s, kind);
            // Old tables are gathered before inserting, so the new tables, tagged the same, are
            // not erased along with them.
            List<ObjectId> old = DrawHelper.Collect(db, t => t == tag);

            // Text height 2.5k, e.g. 1.25 at scale 500.
            double th = 2.5 * s.Scale / 1000d;
            double y = at.Y;
            int count = 0;
            foreach (BlastTable table in tables.Where(t => t.Rows.Count > 0))
            {
                // Tables stack downward from the given point: each step subtracts the inserted
                // table's returned height plus a gap of two text heights. Empty tables are skipped
                // and not counted.
                y -= VolumeService.InsertTable(doc, new Point3d(at.X, y, 0), table.Title, table.Header, table.Rows, th,
                    TableLayer, table.Note, tag, null, false, null) + th * 2;
                count++;
            }

            using (doc.LockDocument())
            {
                // The erase of the old tables happens only after every new table is inserted,
                // inside a document lock.
                DrawHelper.Erase(db, old);
            }
            return count;
        }
    }
}
