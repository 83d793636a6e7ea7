/*
 * Draws a roadway wall log as plain CAD entities and stores the log itself in a drawing
 * dictionary, so it can be listed, saved and redrawn. Draw first collects every entity tagged with
 * the log's current or previously drawn name. It then builds the new picture under the current
 * tag, commits it, and only afterwards erases the collected set, so the old drawing is replaced in
 * place. The layout runs top to bottom through a shared y cursor: title, left wall band, bearing,
 * dip, cross-section and description rows, then the optional right wall band and an outer frame.
 * After drawing, the origin and the drawn name are written back to the store.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.Geology;

/// <summary>DH thành lò: nhật ký trong <c>ZALDELIA_DIACHAT_TL</c>; bản vẽ thuần CAD, nhớ toạ độ.</summary>
public static class WallLogService
{
    /// <summary>
    /// Prefix of the tag on every entity of a log. TagOf appends the sanitized name, and sub-parts
    /// use that tag plus "|" and a suffix, which is the form Draw's erase filter matches.
    /// </summary>
    public const string Tag = "DCTL|";
    public const string FrameLayer = "DC-TL_KHUNG";
    public const string RockLayer = "DC-TL_NHAM_THACH";
    public const string LineLayer = "DC-TL_RANH_GIOI";
    public const string TextLayer = "DC-TL_CHU";
    public const string PointLayer = "DC-TL_DIEM";
    /// <summary>
    /// Name of the drawing dictionary that holds the logs; Save stores each log under w.Name.
    /// </summary>
    const string Dict = "ZALDELIA_DIACHAT_TL";

    public static List<WallLog> List(Database db) => DwgJsonStore.List<WallLog>(db, Dict);

    public static void Save(Database db, WallLog w, string? oldName = null) =>
        DwgJsonStore.Save(db, Dict, w.Name, w, oldName);

    /// <summary>
    /// Two logs whose names sanitize to the same string get the same tag, so drawing one also
    /// erases the other's entities.
    /// </summary>
    public static string TagOf(string name) => Tag + GeologySectionService.SafeName(name);

    /// <summary>Vẽ một thành lò tại <paramref name="origin"/> (góc trái trên).</summary>
    public static (int Hatches, List<string> Notes) Draw(Document doc, WallLog w, RockTable rocks,
        Point3d origin, string? oldName = null)
    {
        using var dl = doc.LockDocument();
        var db = doc.Database;
        var tag = TagOf(w.Name);
        // DrawnName is checked first, so after a rename the entities drawn under the previous name
        // are still found; oldName only matters when no DrawnName has been recorded.
        var oldTag = TagOf(w.DrawnName ?? oldName ?? w.Name);
        // The set is collected before anything is drawn, so it holds only old entities. Matching
        // the exact tag or the tag plus "|" keeps a log named "A" from catching entities of a log
        // named "AB".
        var erase = DrawHelper.Collect(db, t =>
            t == tag || t.StartsWith(tag + "|", StringComparison.Ordinal)
            || t == oldTag || t.StartsWith(oldTag + "|", StringComparison.Ordinal));
        // Collects the names of hatch patterns that HatchRing replaced, across all calls. The
        // case-insensitive set reports each name once.
        var subst = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var hatches = 0;
        using (var d = new DrawHelper(db, tag))
        {
            foreach (var (l, c) in new[] { (FrameLayer, (short)7), (RockLayer, (short)8), (LineLayer, (short)7),
                                           (TextLayer, (short)7), (PointLayer, (short)5) })
                d.Layer(l, c);
            // k converts metres to drawing units at the log's scale. At 1:200, k = 5, so the
            // sample's 60–130 span is 350 units long and its 2.8 m height is 14 units.
            var k = 1000.0 / w.Scale;
            var len = (w.To - w.From) * k;
            var hs = w.Height * k;
            var x0 = origin.X;
            var y = origin.Y;
            var labelX = x0 + len + 12;
            // The small tolerance keeps items lying exactly on From or To from being dropped by
            // rounding.
            bool Inside(double s) => s >= w.From - 1e-9 && s <= w.To + 1e-9;
            // With Reverse set, the To station sits at x0 and stations grow leftward. In the
            // sample, Map(130) = x0 and Map(60) = x0 + 350.
            double Map(double s) => x0 + ((w.Reverse ? w.To - s : s - w.From) * k);

            d.Text(w.Name.ToUpperInvariant(), x0 + len / 2, y - 6, 5, TextLayer,
                TextHorizontalMode.TextCenter, TextVerticalMode.TextTop);
            d.Text($"Tỷ lệ 1:{w.Scale:0}", x0 + len / 2, y - 13, 3, TextLayer,
                TextHorizontalMode.TextCenter, TextVerticalMode.TextTop);
            // y is a shared cursor that each band and row moves downward; the nested functions
            // read and update it, so the order of their calls sets the layout.
            y -= 22;

            // vẽ một dải xuyên tường trái và tường phải (chung cách vẽ)
            void Band(string label, IReadOnlyList<WallBoundary> bounds, int first)
            {
                const double LegH = 9; // khoảng chừa phía trên dải cho điểm đo
                var top = y - LegH;      // đỉnh tường
                var bot = top - hs;      // đáy tường
                // điểm đo trên đỉnh tường
                foreach (var p in w.Points.Where(p => Inside(p.Station)))
                {
                    var X = Map(p.Station);
                    d.Add(new Line(new Point3d(X, top, 0), new Point3d(X, top + 3, 0)), PointLayer);
                    d.AsNumber(d.Text($"{p.Name} {p.Z:0.000}".Trim(), X, top + 3.5, 2, PointLayer,
                        TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom));
                }
                // nham thạch: vòng khép kín tương tự mặt cắt
                foreach (var (type, ring) in w.Bands(bounds, first))
                {
                    // Ring points are in station and metres above the floor and are mapped to
                    // drawing units here. A hatch is counted only when the rock code is in the
                    // table and HatchRing reports that it drew; unknown codes leave the area
                    // unhatched.
                    var rock = rocks.Find(type);
                    if (rock is not null && GeologySectionService.HatchRing(
                        d, ring.Select(q => (Map(q.S), bot + (q.H * k))).ToList(),
                        RockLayer, rock, 1000, subst))
                        hatches++;
                }
                // ranh giới nham thạch
                foreach (var bd in bounds)
                {
                    // phần nằm trong [From, To]: Floor+u·t (u = Roof-Floor), t trong [0,1]
                    double from = 0, to = 1;
                    // A boundary runs from its Floor station at the wall bottom to its Roof
                    // station at the top, and t is clipped to the part inside [From, To]. Example:
                    // Floor 125, Roof 135 and To 130 give t1 = 0.5, so the line stops at station
                    // 130 halfway up. A near-zero du means a vertical boundary, which is drawn
                    // only if its station is in range.
                    var du = bd.Roof - bd.Floor;
                    if (Math.Abs(du) < 1e-12) { if (!Inside(bd.Floor)) continue; }
                    else
                    {
                        var t0 = (w.From - bd.Floor) / du;
                        var t1 = (w.To - bd.Floor) / du;
                        var a0 = Math.Min(t0, t1);
                        var a1 = Math.Max(t0, t1);
                        from = Math.Max(0, a0);
                        to = Math.Min(1, a1);
                        // Skips boundaries lying wholly outside the range.
                        if (to <= from) continue;
                    }
                    d.Add(new Line(
                        new Point3d(Map(bd.Floor + (du * from)), bot + (hs * from), 0),
                        new Point3d(Map(bd.Floor + (du * to)), bot + (hs * to), 0)),
                        LineLayer);
                }
                // khung
                d.Poly([(x0, bot), (x0 + len, bot), (x0 + len, top), (x0, top)], FrameLayer);
                // thước ngang dưới đáy tường: số lý trình theo bước w.Tick (mặc định 10)
                var step = w.Tick > 0 ? w.Tick : 10;
                // Starts at the first multiple of step that is not below From. The -1e-9 keeps
                // From = 60 with step 10 starting at 60 rather than 70 when 60/10 comes out a hair
                // above 6.
                for (var s = Math.Ceiling(w.From / step - 1e-9) * step; s <= w.To + 1e-9; s += step)
                {
                    var X = Map(s);
                    d.Add(new Line(new Point3d(X, bot, 0), new Point3d(X, bot - 2, 0)), FrameLayer);
                    d.AsNumber(d.Text(s.ToString("0.#", CultureInfo.InvariantCulture), X, bot - 2.5, 2,
                        TextLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextTop));
                }
                Text(label, top, bot);
                // Leaves an 8-unit gap before the next row.
                y = bot - 8;
            }

            // tên hàng ở cột bên phải dải, tại labelX
            void Text(string text, double top, double bot) =>
                d.Text(text, labelX, (top + bot) / 2, 3.5, TextLayer,
                    TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid);

            Band("Thành lò trái", w.Left, w.LeftFirst);

            // hàng ghi chú dưới dải: thân vẽ trong [bot, top], kẻ đường đáy và ghi tên hàng
            void HeaderRow(string label, double height, Action<double, double> body)
            {
                // Rows stack from the current y downward by their height. The bottom rule runs
                // past the label column, out to labelX + 40.
                var top = y;
                var bot = y - height;
                body(top, bot);
                d.Add(new Line(new Point3d(x0, bot, 0), new Point3d(labelX + 40, bot, 0)), FrameLayer);
                Text(label, top, bot);
                y = bot;
            }
            void Bearings(IEnumerable<WallMark> marks, double top, double bot)
            {
                foreach (var m in marks.Where(m => Inside(m.Station) && m.Text.Trim().Length > 0))
                {
                    var t = m.Text.Trim();
                    // Marks without ∠ are drawn as plain text. With ∠, MText is used so a symbol
                    // font can be switched in for that character. Braces are escaped before ∠ is
                    // replaced, because the replacement inserts its own format braces, which must
                    // stay unescaped.
                    if (t.IndexOf('∠') < 0)
                    {
                        d.Text(t, Map(m.Station), (top + bot) / 2, 2.5, TextLayer,
                            TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);
                        continue;
                    }
                    // ký tự ∠ vẽ bằng font Segoe UI Symbol trong MText; ngoặc nhọn được escape
                    var ent = new MText
                    {
                        Location = new Point3d(Map(m.Station), (top + bot) / 2, 0),
                        TextHeight = 2.5, Attachment = AttachmentPoint.MiddleCenter,
                        TextStyleId = d.TextStyle,
                        Contents = t.Replace("{", "\\{").Replace("}", "\\}")
                            .Replace("∠", "{\\fSegoe UI Symbol|b0|i0|c0|p0;\\U+2220}")
                    };
                    d.Add(ent, TextLayer);
                }
            }
            HeaderRow("Phương vị lò", 8, (t, b) => Bearings(w.Bearings, t, b));
            HeaderRow("Thế nằm", 8, (t, b) => Bearings(w.Dips, t, b));

            HeaderRow("Mặt cắt ngang", hs + 10, (t, b) =>
            {
                // The cross-section is a straight-walled arch whose radius is half the width; the
                // straight wall height is Height minus that radius, clamped at zero. Sample: ra =
                // 9 and roofH = 5, so the profile is 14 units tall and fits the 24-unit row. base_
                // sits 4 units above the row bottom to clear the note text at b + 1.
                var ra = w.Width / 2 * k;
                var roofH = Math.Max(0, w.Height - (w.Width / 2)) * k;
                var base_ = b + 4;
                foreach (var m in w.Sections.Where(m => Inside(m.Station)))
                {
                    var X = Map(m.Station);
                    var ring = new List<(double X, double Y)>
                    {
                        (X - ra, base_), (X + ra, base_), (X + ra, base_ + roofH)
                    };
                    // Arc points for angles π/16 to 15π/16 run from right to left. The end angles
                    // 0 and π coincide with the wall tops already in the ring, so they are left
                    // out.
                    for (var i = 1; i < 16; i++)
                    {
                        var a = Math.PI * i / 16;
                        ring.Add((X + (ra * Math.Cos(a)), base_ + roofH + (ra * Math.Sin(a))));
                    }
                    ring.Add((X - ra, base_ + roofH));
                    // The section is filled with the left-wall rock found at mid-height at that
                    // station.
                    var rock = rocks.Find(w.RockAt(w.Left, w.LeftFirst, m.Station, w.Height / 2));
                    if (rock is not null && GeologySectionService.HatchRing(
                        d, ring, RockLayer, rock, 1000, subst))
                        hatches++;
                    d.Poly(ring, FrameLayer);
                    // A mark with empty text is labelled with its station instead.
                    var note = m.Text.Trim().Length > 0 ? m.Text.Trim() : $"Lý trình {m.Station:0.#}";
                    d.Text(note, X, b + 1, 2, TextLayer,
                        TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom);
                }
            });

            HeaderRow("Mô tả sơ lược", 36, (t, b) =>
            {
                foreach (var n in w.Notes.Where(n => n.Text.Trim().Length > 0))
                {
                    // Note ends are put in order and clipped to the log range, and notes lying
                    // wholly outside are skipped. The left edge takes the smaller mapped X because
                    // Reverse flips the direction.
                    var from = Math.Max(w.From, Math.Min(n.From, n.To));
                    var to = Math.Min(w.To, Math.Max(n.From, n.To));
                    if (to <= from) continue;
                    var left = Math.Min(Map(from), Map(to));
                    var width = Math.Abs(Map(to) - Map(from));
                    // CRLF is replaced before LF so no carriage return is left behind, and \P is
                    // the MText paragraph break. The width keeps a 1-unit margin on each side but
                    // is at least 10.
                    var ent = new MText
                    {
                        Location = new Point3d(left + 1, t - 2, 0),
                        Contents = n.Text.Trim().Replace("\r\n", "\\P").Replace("\n", "\\P"),
                        TextHeight = 2.2, Width = Math.Max(10, width - 2),
                        Attachment = AttachmentPoint.TopLeft, TextStyleId = d.TextStyle
                    };
                    d.Add(ent, TextLayer);
                    // The divider is drawn at the note's lower station, which becomes its right
                    // edge when Reverse is set.
                    d.Add(new Line(new Point3d(Map(from), t, 0), new Point3d(Map(from), b, 0)),
                        FrameLayer);
                }
            });

            // The right band is drawn below the header rows, starting from the y where they
            // stopped.
            if (w.DrawRight) Band("Thành lò phải", w.Right, w.RightFirst);
            // The outer frame encloses everything: from 10 units left of x0 to labelX + 45, and
            // from 4 units above the origin to 6 units below the final y.
            d.Poly([(x0 - 10, y - 6), (labelX + 45, y - 6), (labelX + 45, origin.Y + 4), (x0 - 10, origin.Y + 4)],
                   FrameLayer);
            d.Commit();
        }
        // Erasing runs after the commit and only on the set collected before drawing, so the new
        // entities that carry the same tag are kept.
        DrawHelper.Erase(db, erase);
        w.X = origin.X;
        // The drawn name and origin are recorded before saving, so the next Draw can find these
        // entities and replace them in place.
        w.DrawnName = w.Name; // chốt DH đã vẽ
        w.Y = origin.Y;
        Save(db, w);
        // Builds one message for each substituted pattern name.
        var notes = subst.Select(x => "Máy chưa có mẫu tô " + x + " (tệp " + x + ".pat) — đã dùng mẫu "
            + "AutoCAD thay; lấy mẫu của phòng bằng ZALDELIA_DC_LAYMAUTO.").ToList();
        return (hatches, notes);
    }

    /// <summary>Mẫu thành lò dọc vỉa 11 mức -50 — dựng lên để thử nhanh.</summary>
    public static WallLog Example() => new()
    {
        Name = "Thành lò dọc vỉa mức -50 - vỉa 11 (mẫu)", Scale = 200, Height = 2.8, Width = 3.6,
        From = 60, To = 130, Reverse = true, Tick = 10, LeftFirst = 5,
        Left = [new WallBoundary { Floor = 72, Roof = 80, Code = 10 },
                new WallBoundary { Floor = 95, Roof = 88, Code = 3 },
                new WallBoundary { Floor = 104, Roof = 101, Code = 4 },
                new WallBoundary { Floor = 118, Roof = 121, Code = 10 }],
        RightFirst = 5,
        Right = [new WallBoundary { Floor = 70, Roof = 77, Code = 10 },
                 new WallBoundary { Floor = 97, Roof = 91, Code = 4 },
                 new WallBoundary { Floor = 120, Roof = 124, Code = 10 }],
        Points = [new WallPoint { Name = "A24", Station = 66, Z = -38.776 },
                  new WallPoint { Name = "A25", Station = 100, Z = -38.512 },
                  new WallPoint { Name = "A26", Station = 126, Z = -38.25 }],
        Bearings = [new WallMark { Station = 75, Text = "62°" }, new WallMark { Station = 115, Text = "64°" }],
        Dips = [new WallMark { Station = 70, Text = "152°∠35°" }, new WallMark { Station = 110, Text = "150°∠38°" }],
        Sections = [new WallMark { Station = 66 }, new WallMark { Station = 85 },
                    new WallMark { Station = 100 }, new WallMark { Station = 125 }],
        Notes = [new WallNote { From = 60, To = 80, Text = "Than phân lớp mỏng màu đen, ánh kim, f = 1÷2; bột kết màu xám, phân lớp trung bình, f = 2÷4" },
                 new WallNote { From = 88, To = 104, Text = "Sạn kết màu xám sáng, cấu tạo phân lớp trung bình, nhiều khe nứt nhỏ, thấm nước, f = 6÷8" },
                 new WallNote { From = 104, To = 130, Text = "Cát kết màu xám sáng, phân lớp trung bình, f = 6÷8; than phân lớp mỏng" }]
    };
}
