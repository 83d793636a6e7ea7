/*
 * Holds the fixed data for a bench-layout lesson: a sloping open polyline of surveyed 3D points,
 * the bench parameters, and the six-step lesson definition with its instruction text. Every
 * geometry helper reads the same static base line. Its XY projection feeds the side, length and
 * elevation queries. Profile turns the bench parameters into offset/elevation pairs relative to
 * the base line, and FloorProbe and EstimateCut combine these to produce a check point and an
 * expected cut volume. Nothing is cached, so each call recomputes the projection and the profile
 * from the constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Learning.Logic;

/// <summary>
/// All members are static and derived from the constants below, so the class holds no mutable
/// state.
/// </summary>
public static class BenchRowsLessonDef
{
    public const string Key = "TK2";

    public const string BaseLayer = "DEMO-TK2-MEP";
    public const string Period = "2027";
    /// <summary>
    /// Height is in metres and FaceAngle is in degrees; EstimateCut converts FaceAngle to radians
    /// before taking its tangent (tan 65° ≈ 2.145). The step texts quote these values literally (H
    /// = 10, α = 65, B = 20, 3 tầng), so changing a constant also means editing that text.
    /// </summary>
    public const double Height = 10;
    public const double FaceAngle = 65;
    public const double Berm = 20;
    public const int Count = 3;

    /// <summary>
    /// SectionSpacing and EditShift mirror the 50 m section spacing and the 8–10 m eastward grip
    /// move quoted in the steps. As a zero-based index into BaseLine, EditVertex = 2 is the third
    /// vertex from the south end.
    /// </summary>
    public const double SectionSpacing = 50;
    public const int EditVertex = 2;
    public const double EditShift = 8;
    /// <summary>
    /// Used as a FloorProbe station, 420 m falls on the sixth segment, about 22 m past its start
    /// (see PointAt).
    /// </summary>
    public const double ProbeStation = 420;

    /// <summary>
    /// Vertices run south to north, with elevation rising from +2 to +22. PointAt stations and
    /// EstimateCut segments follow this order, and EstimateCut interpolates Z linearly between
    /// neighbouring vertices.
    /// </summary>
    public static readonly IReadOnlyList<(double X, double Y, double Z)> BaseLine = new[]
    {
        (433177.0, 2315230.0, 2.0),
        (433170.0, 2315300.0, 4.6),
        (433163.0, 2315400.0, 8.3),
        (433162.0, 2315500.0, 12.0),
        (433150.0, 2315550.0, 13.9),
        (433140.0, 2315625.0, 16.7),
        (433127.0, 2315700.0, 19.4),
        (433108.0, 2315770.0, 22.0),
    };

    /// <summary>Điểm mốc moong (lòng dốc xuống về phía tây).</summary>
    public static readonly (double X, double Y) PitSide = (432950.0, 2315500.0);

    /// <summary>
    /// Builds a new list on every access; PointAt and EstimateCut read it once into a local before
    /// indexing.
    /// </summary>
    public static List<(double X, double Y)> BaseXy =>
        BaseLine.Select(p => (p.X, p.Y)).ToList();

    /// <summary>
    /// Takes the fixed PitSide point. The shown code uses the result only as a multiplier on the
    /// segment normal (-dy, dx), so it selects which side of the line the offsets go to.
    /// </summary>
    public static int PitSign =>
        BenchEdge.SideOf(BaseXy, false, PitSide);

    public static double BaseZAt(double x, double y) =>
        BenchEdge.ZAlong(BaseXy, false, BaseLine.Select(p => p.Z).ToList(), (x, y));

    /// <summary>
    /// The segment lengths summed in PointAt total about 546.3 m, which is the range of meaningful
    /// stations.
    /// </summary>
    public static double BaseLength => BenchEdge.Length(BaseXy, false);

    /// <summary>Profile theo đường mép (offset, cao) — 3 tầng xuống.</summary>
    public static List<(double Offset, double Z)> Profile()
    {
        // The leading (0, 0) is the base edge itself, so the list's offsets and elevations are
        // relative to the base line. Interp relies on this first point to cover offsets smaller
        // than the first row's.
        var p = new List<(double, double)> { (0.0, 0.0) };
        foreach (var r in BenchRows.Sequence(BenchEdgeKind.Crest, false, 0.0, Height, FaceAngle, Berm, Count))
            p.Add((r.Offset, r.Z));
        return p;
    }

    /// <summary>
    /// Passes the same Sequence arguments as Profile, so these rows match the profile points after
    /// its leading origin.
    /// </summary>
    public static List<(bool IsToe, double Z)> ExpectedRows() =>
        BenchRows.Sequence(BenchEdgeKind.Crest, false, 0.0, Height, FaceAngle, Berm, Count)
            .Select(r => (r.IsToe, r.Z)).ToList();

    /// <summary>
    /// Finds the point at the station and steps horizontally along the pit-side normal by one face
    /// run plus another Height metres. It then reports the base elevation at the new point lowered
    /// by one bench height.
    /// </summary>
    public static (double X, double Y, double BaseCos) FloorProbe(double station)
    {
        var (p, d) = PointAt(station);
        var sign = PitSign;
        // (s, t) is the segment direction turned a quarter turn and flipped by PitSign, the same
        // normal EstimateCut uses for its profile side.
        var s = -d.Y * sign;
        var t = d.X * sign;
        var run = BenchEdge.Run(Height, FaceAngle) + Height;
        var x = p.X + s * run;
        var y = p.Y + t * run;
        return (x, y, BaseZAt(x, y) - Height);
    }

    /// <summary>
    /// Walks the segments, accumulating length until it reaches the one containing the station; the
    /// last segment is taken for any station beyond it. Clamping f to [0, 1] pins negative or
    /// too-large stations to the start or end point. Example for 420: cumulative length is about
    /// 397.7 m after five segments and the sixth is about 76.1 m long, so f ≈ (420 − 397.7) / 76.1
    /// ≈ 0.29.
    /// </summary>
    private static ((double X, double Y) point, (double X, double Y) dir) PointAt(double station)
    {
        var pts = BaseXy;
        var acc = 0.0;
        for (var i = 1; i < pts.Count; i++)
        {
            var dx = pts[i].X - pts[i - 1].X;
            var dy = pts[i].Y - pts[i - 1].Y;
            var len = Math.Sqrt(dx * dx + dy * dy);
            if (acc + len >= station || i == pts.Count - 1)
            {
                var f = Math.Max(0.0, Math.Min(1.0, (station - acc) / len));
                return ((pts[i - 1].X + f * dx, pts[i - 1].Y + f * dy), (dx / len, dy / len));
            }

            acc += len;
        }

        // Reached only when the line has fewer than two points; it returns the first point and a
        // north-pointing direction.
        return (pts[0], (0.0, 1.0));
    }

    /// <summary>Ước tính khối lượng đào (m³) giữa địa hình và profile 3 tầng.</summary>
    public static double EstimateCut(
        Func<double, double, double?> terrain,
        double ds = 1.0,
        double dd = 0.5)
    {
        // terrain returns null where there is no surface, which ends a scan. ds and dd are the
        // sample spacings along and across the line, and each sample stands for a ds × dd cell.
        // Summing (terrain − design) × ds × dd therefore gives a volume.
        var pts = BaseXy;
        var prof = Profile();
        // maxD is the offset of the last profile point; beyond it Interp keeps the lowest bench
        // elevation.
        var maxD = prof[prof.Count - 1].Offset;
        var t = Math.Tan(FaceAngle * Math.PI / 180.0);
        var sign = PitSign;
        var total = 0.0;
        for (var i = 1; i < pts.Count; i++)
        {
            var dx = pts[i].X - pts[i - 1].X;
            var dy = pts[i].Y - pts[i - 1].Y;
            var len = Math.Sqrt(dx * dx + dy * dy);
            // Unit normal flipped by PitSign, matching FloorProbe; the first inner loop goes along
            // it and the second goes the opposite way.
            var sx = -dy / len * sign;
            var sy = dx / len * sign;
            // Samples start at half a step so each one sits mid-cell; with ds = 1, a 70.35 m
            // segment gets samples at 0.5 … 69.5.
            for (var s = ds / 2.0; s < len; s += ds)
            {
                var gx = pts[i - 1].X + dx * s / len;
                var gy = pts[i - 1].Y + dy * s / len;
                // Base elevation at distance s, interpolated linearly between the segment's two
                // vertices.
                var baseZ = BaseLine[i - 1].Z + (BaseLine[i].Z - BaseLine[i - 1].Z) * s / len;
                // Scans the profile side out to 600 m: the design elevation is baseZ plus the
                // profile value at d, and only terrain above the design adds volume.
                for (var d = dd / 2.0; d < 600.0; d += dd)
                {
                    var tz = terrain(gx + sx * d, gy + sy * d);
                    if (tz is null) break;
                    var z = baseZ + Interp(prof, d);
                    // Inside the profile, a terrain sample below the design is simply skipped.
                    // Past maxD, the first such sample ends the scan, so counting stops where the
                    // terrain meets the bottom bench.
                    if (d > maxD && tz < z) break;
                    if (tz > z) total += (tz.Value - z) * ds * dd;
                }

                // Scans the opposite side out to 300 m against a face rising from baseZ at
                // tan(FaceAngle) per metre; at d = 2 that face is at baseZ + 4.29. The scan ends
                // at the first sample where the face reaches the terrain.
                for (var d = dd / 2.0; d < 300.0; d += dd)
                {
                    var tz = terrain(gx - sx * d, gy - sy * d);
                    if (tz is null) break;
                    var floorZ = baseZ + d * t;
                    if (floorZ >= tz) break;
                    total += (tz.Value - floorZ) * ds * dd;
                }
            }
        }

        return total;
    }

    /// <summary>
    /// Interpolates the profile linearly by offset; offsets at or past the last point return its Z,
    /// giving a flat floor.
    /// </summary>
    private static double Interp(List<(double Offset, double Z)> prof, double d)
    {
        if (d >= prof[prof.Count - 1].Offset) return prof[prof.Count - 1].Z;
        for (var i = 1; i < prof.Count; i++)
        {
            if (d <= prof[i].Offset)
            {
                var span = prof[i].Offset - prof[i - 1].Offset;
                // Points sharing an offset have zero span, so the later point's Z is returned
                // instead of dividing by zero.
                return span < 1e-9
                    ? prof[i].Z
                    : prof[i - 1].Z + (prof[i].Z - prof[i - 1].Z) * (d - prof[i - 1].Offset) / span;
            }
        }

        return prof[prof.Count - 1].Z;
    }

    /// <summary>
    /// The texts below repeat the constants verbatim (10 m, 65°, 20 m, 3 tầng, 2027, DEMO-TK2-MEP,
    /// +2 … +22), so data and wording must change together.
    /// </summary>
    public static readonly LessonDef Lesson = new(
        Key,
        "Thiết kế mỏ",
        2,
        "Rải N tầng một bờ (vỉa xoải)",
            "Bờ công tác phía đông moong demo bám theo vỉa xoải: đường mép tầng trên cùng có sẵn là "
            + "3DPOLY hở, cos tăng dần +2 (đầu nam) → +22 (đầu bắc). Rải 3 tầng xuống phía lòng moong "
            + "(offset + gán cos — mỗi tầng dốc theo đường gốc), dựng bề mặt kế hoạch bằng Bờ tầng KH, "
            + "sửa một mép tầng rồi Cập nhật KH, xem mặt cắt ngang bờ và lập bảng khối lượng kế hoạch. "
            + "Cuối bài so khối lượng đào với đáp số ước tính của bài.",
        25,
        new[]
        {
            new LessonStep(
                Key: "bemat",
                Title: "Tạo bề mặt hiện trạng \"T8-2026\"",
                Command: "ZALDELIA_LT_TAO",
                Instruction:
                    "Bờ tầng KH cần bề mặt địa hình gốc để kéo sườn tầng lên gặp địa hình và tính khối lượng: "
                    + "dựng bề mặt hiện trạng từ điểm đo và đường mép / chân tầng kỳ 1 có sẵn.",
                DialogHint:
                    "Tên bề mặt: T8-2026. Bảng layer — cột ĐIỂM: chỉ tick DEMO-KY1-DIEM; cột ĐƯỜNG GÃY: "
                    + "chỉ tick DEMO-KY1-MEP — bỏ tick DEMO-KY2-MEP (kỳ khác) và DEMO-TK2-MEP (đường kế hoạch, "
                    + "không phải địa hình). BỎ TICK \"Vẽ tam giác (mặt 3D tô màu)\" ở cuối hộp — mặt tam giác "
                    + "che kín bản đồ, các bước sau bấm chọn đường sẽ trúng mặt tam giác (cần xem thì Xem 3D). "
                    + "Mục \"Thông số — khoảng cao đều…\": Khoảng cao đều (m) = 5 → Lưu và dựng bề mặt.",
                RefTopic: "lt.bemat",
                RefStep: 1,
                Cite: "TCVN 10673:2015 mục 4.4"),

            new LessonStep(
                Key: "raitang",
                Title: "Rải 3 tầng xuống từ đường bờ công tác",
                Command: "ZALDELIA_LT_RAITANG",
                Instruction:
                    "Từ đường mép DEMO-TK2-MEP rải 3 tầng xuống phía lòng moong: máy offset lần lượt chân / "
                    + "mép tầng (sườn rộng H / tan α, mặt tầng B) và gán cos. Đường gốc là 3DPOLY dốc nên "
                    + "mỗi đường rải ra cũng là 3DPOLY dốc theo cos từng đỉnh: chân tầng 1 = cos gốc − 10, "
                    + "mép tầng 2 = − 10, chân tầng 2 = − 20…",
                DialogHint:
                    "Phóng to chỗ chữ \"Bờ công tác TK2\" rồi bấm đúng đường cam DEMO-TK2-MEP (nó nằm sát "
                    + "các đường mép tầng xanh kỳ 1 / kỳ 2 — dễ bấm nhầm). Dòng lệnh PHẢI báo \"Đường gốc là "
                    + "polyline 3D dốc (cos +2.00 … +22.00)\"; báo cos khác là đã chọn nhầm đường mép tầng địa "
                    + "hình → Esc, chọn lại. Dòng [ZALDELIA] in thông số đang dùng: chưa đúng \"H = 10 m · α = 65° · "
                    + "mặt tầng B = 20 m · 3 tầng · đi XUỐNG · đường chọn là MÉP tầng · cos gốc … · kỳ 2027\" thì "
                    + "gõ T (Thông số) nhập lại H 10, α 65, B 20, số tầng 3, Xuống, Mép, kỳ 2027. Bấm một điểm "
                    + "phía TÂY đường (lòng moong). Hỏi \"Dựng bề mặt kế hoạch ngay (Bờ tầng KH)?\" → gõ C = Có "
                    + "(hộp Bờ tầng KH mở luôn — làm bước 3) hoặc Enter = Không. Chỉ rải MỘT lần — lỡ chạy lại "
                    + "thì gõ U bỏ lần thừa. Mẹo bấm chọn: phóng to chỗ đường cần chọn; lỡ dựng mặt tam giác "
                    + "che mất thì bảng ZALDELIA → Xóa hình (dữ liệu bề mặt không mất).",
                RefTopic: "lt.thietke",
                RefStep: 7,
                Cite: "H, α, B theo hộ chiếu / thiết kế được duyệt — bài dùng số giả định"),

            new LessonStep(
                Key: "botang",
                Title: "Dựng bề mặt kế hoạch (Bờ tầng KH)",
                Command: "ZALDELIA_LT_BOTANG",
                Instruction:
                    "Từ đường gốc và 2 đường mép vừa rải, Bờ tầng KH lùi chân từng tầng H / tan α (giữ cos "
                    + "dốc từng đỉnh), kéo sườn trên cùng lên gặp địa hình, kéo mặt tầng dưới cùng ra tới chỗ "
                    + "gặp sườn moong, dựng bề mặt kế hoạch \"KH bờ tầng 2027\" ghép với hiện trạng; vẽ mép / "
                    + "chân, biên khai thác, taluy và báo khối lượng đào.",
                DialogHint:
                    "Chọn Có ở bước 2 thì hộp \"Vẽ bờ tầng kế hoạch\" mở sẵn, đã điền H, α, kỳ, phía. Không thì: "
                    + "Thiết kế mỏ › Cách khác › Bờ tầng từ mép / chân vẽ sẵn, chọn 3 đường MÉP — đường cam "
                    + "DEMO-TK2-MEP + 2 đường mép vừa rải (layer TK-MEP_TANG-2027), không chọn đường chân "
                    + "TK-CHAN_TANG. Trong hộp: Bề mặt địa hình gốc = T8-2026; Đường đã chọn là = Mép tầng; "
                    + "H = 10; α = 65; Phía đường còn lại: để như máy điền (hoặc Tự động — chân tầng về phía "
                    + "địa hình thấp, lòng moong); Kiểu = Đào — moong; tick \"Kéo sườn tầng trên cùng … tới "
                    + "gặp địa hình\"; Kỳ 2027 → Vẽ và dựng bề mặt.",
                RefTopic: "lt.thietke",
                RefStep: 6,
                Cite: "H, α theo hộ chiếu / thiết kế được duyệt"),

            new LessonStep(
                Key: "capnhat",
                Title: "Sửa một mép tầng rồi Cập nhật KH",
                Command: "ZALDELIA_LT_CAPNHATKH",
                Instruction:
                    "Kế hoạch đổi thì sửa đường, không vẽ lại từ đầu: kéo grip một đỉnh của đường mép tầng "
                    + "máy vẽ ra (layer KH-MEP_TANG-2027, mép trên cùng) ra phía ngoài (đông) khoảng 8–10 m "
                    + "— vạch taluy của tầng đó vẽ lại ngay. Rồi bấm Cập nhật KH: máy dựng lại cả kỳ không hỏi "
                    + "(chân tầng, bề mặt, biên khai thác, taluy, khối lượng).",
                DialogHint:
                    "Bấm đường mép KH-MEP_TANG-2027 cho hiện grip (đường 3D chỉ có grip ở đỉnh), bấm grip một "
                    + "ĐỈNH giữa đường (đỉnh thứ 3–5 tính từ đầu nam) rồi bấm điểm mới lệch ra phía đông. Sửa "
                    + "đường máy vẽ ra, KHÔNG kéo đường cam gốc nằm đè ngay dưới (bấm thử thấy layer "
                    + "DEMO-TK2-MEP thì Esc, bấm lại) — cos từng đỉnh vẫn lấy theo đường gốc. Xong: Thiết kế mỏ › "
                    + "Thiết kế › Cập nhật KH (bản vẽ một kỳ thì không hỏi gì); dòng lệnh báo \"đã sửa tay — "
                    + "dùng hình đã sửa\".",
                RefTopic: "lt.thietke",
                RefStep: 8),

            new LessonStep(
                Key: "matcat",
                Title: "Mặt cắt ngang bờ công tác",
                Command: "ZALDELIA_LT_TUYEN",
                Instruction:
                    "Xem tầng dốc theo vỉa: lập hệ tuyến vuông góc đường bờ công tác và vẽ mặt cắt hiện trạng "
                    + "↔ kế hoạch — mỗi mặt cắt thấy 3 tầng, cos tầng đổi dần từ nam ra bắc.",
                DialogHint:
                    "Trong hộp Hệ tuyến & mặt cắt, đặt các ô TRƯỚC: 2. BỀ MẶT: Trước = T8-2026, Sau = KH bờ tầng "
                    + "2027 (máy không tự điền bề mặt kế hoạch — phải chọn). 3. TUYẾN: Khoảng cách tuyến 50 m "
                    + "(chỉ để xem dáng tầng; nghiệm thu thì ≤ 20 m); Bề rộng tuyến: Tự động. Bấm \"Chọn trục trên "
                    + "bản vẽ…\" SAU CÙNG: chọn trục xong là máy tạo hệ luôn (không còn quay lại hộp). Bấm \"Chọn "
                    + "trục trên bản vẽ…\" → bấm đường cam DEMO-TK2-MEP → máy tạo hệ, hỏi điểm đặt mặt cắt: bấm "
                    + "ra chỗ trống bên phải tờ bản đồ. (Đã tạo hệ mà chưa vẽ thì vẽ bằng Mặt cắt: Bề mặt trước / "
                    + "sau như trên → Vẽ mặt cắt.)",
                RefTopic: "lt.matcat",
                RefStep: 1,
                Cite: "Diện tích đào / đắp từng mặt cắt là cơ sở tính khối lượng theo mặt cắt"),

            new LessonStep(
                Key: "khoiluong",
                Title: "Bảng khối lượng kế hoạch",
                Command: "ZALDELIA_LT_KHOILUONG",
                Instruction:
                    "Lập bảng khối lượng đào kế hoạch giữa hiện trạng và bề mặt kế hoạch, chèn vào bản vẽ (kèm "
                    + "khối lượng theo mức).",
                DialogHint:
                    "Trước (hiện trạng) = T8-2026, Sau (KH / thiết kế) = KH bờ tầng 2027 (Bờ tầng KH đã chọn "
                    + "sẵn). Ranh giới: để trống (tính hết phần thay đổi). Chia mức: gốc 0, chiều cao mức 10. "
                    + "Đối chiếu theo mặt cắt: chọn hệ tuyến vừa tạo nếu muốn → Tính khối lượng → Chèn bảng vào "
                    + "bản vẽ → bấm điểm đặt bảng.",
                RefTopic: "lt.khoiluong",
                RefStep: 2,
                Cite: "TCVN 10673:2015 mục 5.2.4"),
        },
        new[]
        {
            "Đường bờ công tác DEMO-TK2-MEP (màu cam, bờ đông moong): 3DPOLY hở 8 đỉnh — mép tầng trên "
            + "cùng của kế hoạch, cos +2,00 (đầu nam) → +22,00 (đầu bắc), dốc ≈ 3,7 % theo vỉa",
            "Thông số tầng (giả định của bài): H = 10 m, α = 65°, mặt tầng B = 20 m, rải 3 tầng xuống "
            + "phía lòng moong (phía tây), kỳ 2027",
        });
}
