/*
 * Defines a surveying lesson and its expected figures. It cleans the demo T9 points. It then
 * lowers the points and breakline vertices that the start surface still stands more than 0.5 above
 * to make the plan, triangulates the surfaces and computes the plan cut and fill inside the lot
 * boundary. Build and ExpectedPlanVolume each keep their first result in a static field, and
 * ExpectedPlanVolume calls Build, so both rest on the DemoData passed first. The Lesson steps
 * embed the constants in their instructions, so changing a constant changes the text the learner
 * follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Learning.Logic;

// KL2 — "Nghiệm thu cuối kỳ so kế hoạch". The lesson-1 start surface plus a plan surface where
// the cleaned T9 points and breaklines sit a fixed 0,2 m deeper wherever they lie inside the lot
// and the start surface is still more than 0,5 m above them; the expected plan volume is
// computed from those surfaces. The T9 points are cleaned first: the deliberate duplicate is
// dropped and flagged Z values are restored to their true Z.
public static class AcceptanceLessonDef
{
    public const string Key = "KL2";
    /// <summary>
    /// Layer names for the cleaned T9 points and for the plan points and breaklines; in this file
    /// they appear only in the lesson's data notes.
    /// </summary>
    public const string T9Points = "DEMO-KL2-T9-DIEM";
    public const string PlanPoints = "DEMO-KL2-KH-DIEM";
    public const string PlanLines = "DEMO-KL2-KH-MEP";
    /// <summary>
    /// StartName is the "before" surface of both the plan and the actual calculation, so both
    /// volumes share one starting surface.
    /// </summary>
    public const string StartName = "T8-2026";
    public const string EndName = "T9-2026";
    public const string PlanName = "KH T9-2026";
    /// <summary>
    /// The first two steps save periods under these names and the forecast step reads them back, so
    /// the period names written literally into those two steps' hints must stay equal to these.
    /// </summary>
    public const string PlanPeriod = "KH tháng 9/2026";
    public const string ActualPeriod = "TH tháng 9/2026";
    public const string ForecastName = "Tháng 9/2026";
    /// <summary>
    /// Build's depth test writes 0.5 directly rather than reading MinedDepth, so changing
    /// MinedDepth alone does not move that test.
    /// </summary>
    public const double PlanDeeper = 0.2;
    public const double MinedDepth = 0.5;
    /// <summary>
    /// TolerancePercent and ToleranceText carry the same band, one as a number and one as typed
    /// into the forecast step; they must stay equal.
    /// </summary>
    public const double TolerancePercent = 5;
    /// <summary>
    /// The statistic appears in three forms: the number, the space-grouped text in the data notes,
    /// and the bare digits the learner types. The reconciliation step's description also spells it
    /// out literally, so all of them must agree.
    /// </summary>
    public const double Statistic = 117800;
    public const string StatisticText = "117 800";
    public const string StatisticDigits = "117800";
    public const string ToleranceText = "5";
    /// <summary>
    /// Boundary-picking instruction shared by the plan step and the actual step so that both
    /// calculations use the same lot.
    /// </summary>
    private const string Lot =
        "Ranh giới: \"Chọn ranh giới...\" → polyline kín đỏ DEMO-RANHGIOI " +
        "(hộp ghi \"Ranh giới: polyline kín 5 đỉnh, 7,67 ha (lớp DEMO-RANHGIOI)\")";

    /// <summary>
    /// Build's cache: null until the first call, then kept for the rest of the program's run.
    /// </summary>
    private static (List<DemoPoint> Points1, List<DemoPoint> Points2,
        List<List<(double E, double N, double Z)>> Lines2)? _data;

    public static List<DemoPoint> CleanPoints2(DemoData d)
    {
        // ToDictionary throws if two error entries share a name, so the flagged names in
        // Points2Errors must be unique.
        var err = d.Points2Errors.ToDictionary(e => e.Name);
        // the deliberate duplicate is the last point flagged as a repeated position
        var dup = d.Points2Errors.LastOrDefault(e => e.Kind == "Trùng vị trí")?.Name;
        // Every point carrying the duplicate's name is dropped. If no entry has the
        // repeated-position kind, dup is null and no point with a name is dropped. Every other
        // point named in the error list, whatever its kind, gets that entry's TrueZ through a
        // record copy, so d.Points2 itself is left unchanged.
        return d.Points2
            .Where(p => p.Name != dup)
            .Select(p => err.TryGetValue(p.Name, out var e) ? p with { Z = e.TrueZ } : p)
            .ToList(); // flagged-Z repairs restored at their printed true Z
    }

    /// <summary>
    /// The first element holds the cleaned T9 points, the second the plan points and the third the
    /// plan breaklines.
    /// </summary>
    public static (List<DemoPoint> Points1, List<DemoPoint> Points2,
        List<List<(double E, double N, double Z)>> Lines2) Build(DemoData d)
    {
        // After the first call, the cached tuple is returned without reading d, so passing
        // different DemoData later has no effect.
        if (_data is { } cached) return cached;
        // Start surface built from Points1 and Lines1; only Over uses it.
        var t1 = Tin(d.Points1, d.Lines1);
        var lot = d.Boundary.Select(b => (b.X, b.Y)).ToList();
        // True only when (e, n) lies inside the lot polygon, the start surface has a height there,
        // and that height exceeds z by more than 0.5. Example: a start height of 112.40 over a
        // point at 111.80 gives 0.60, so the point drops to 111.600. A start height of 112.20
        // gives 0.40, so the point stays where it is.
        bool Over(double e, double n, double z) =>
            DemoTerrain.PointInPolygon(e, n, lot) && t1.TryGetZ(e, n, out var tz) && tz - z > 0.5;
        var points2 = CleanPoints2(d);
        // the plan drill sits PlanDeeper under the cleaned T9 surface where the start surface
        // still holds more than 0,5 m above it, breaklines riding along
        var plan = points2
            .Select(p => Over(p.East, p.North, p.Z)
                ? p with { Z = Math.Round(p.Z - PlanDeeper, 3) } : p)
            .ToList();
        // Each breakline vertex is tested on its own, so a line that crosses the lot edge or a
        // shallow area is lowered only in part. The number of lines and the order of their
        // vertices stay as in d.Lines2.
        var plines = d.Lines2
            .Select(l => l
                .Select(v => Over(v.X, v.Y, v.Z)
                    ? (v.X, v.Y, Math.Round(v.Z - PlanDeeper, 3)) : v)
                .ToList())
            .ToList();
        // The cache holds these very lists, so a caller that modifies a returned list changes what
        // every later call sees.
        _data = (points2, plan, plines);
        return _data.Value;
    }

    // The plan surface's own mass total, computed once.
    private static (double Cut, double Fill)? _planVolume;

    /// <summary>
    /// Cut and fill between the start surface and the plan surface inside the lot. It triangulates
    /// the start surface again rather than reusing Build's, and after the first call it answers
    /// from its own cache.
    /// </summary>
    public static (double Cut, double Fill) ExpectedPlanVolume(DemoData d)
    {
        if (_planVolume is { } v) return v;
        var (_, plan, plines) = Build(d);
        var r = TinTinVolume.Compute(Tin(d.Points1, d.Lines1), Tin(plan, plines),
            d.Boundary.Select(b => (b.X, b.Y)).ToList());
        // Values are rounded before caching, so every caller sees the same one-decimal figures;
        // for example, 118234.56 becomes 118234.6.
        _planVolume = (Math.Round(r.Cut, 1), Math.Round(r.Fill, 1));
        return _planVolume.Value;
    }

    /// <summary>
    /// Turns demo points and polylines into a surface: each point and each breakline vertex becomes
    /// a P3 of East, North and Z, and TinBuilder triangulates them.
    /// </summary>
    private static TinModel Tin(IEnumerable<DemoPoint> pts,
        List<List<(double E, double N, double Z)>> lines)
    {
        var s = new SurfaceData();
        foreach (var p in pts) s.Points.Add(new P3(p.East, p.North, p.Z));
        foreach (var l in lines)
            s.Breaklines.Add(new Breakline(l.Select(v => new P3(v.E, v.N, v.Z)).ToList(), false));
        return TinBuilder.Build(s, null).Tin;
    }

    // within percent of the expected volume
    public static bool Near(double got, double want, double percent) =>
        want > 0 && Math.Abs(got - want) <= want * percent / 100;

    /// <summary>
    /// The six steps run in order. Two volume calculations are saved as periods, then a forecast
    /// reads both periods, the measured figure is checked against the statistic, a chart draws from
    /// the forecast, and the acceptance table closes the month. The texts are assembled once, when
    /// the class's static fields are initialised.
    /// </summary>
    public static readonly LessonDef Lesson = new(Key, "Khối lượng", 2,
        "Nghiệm thu cuối kỳ so kế hoạch",
        "Cuối tháng 9: có bề mặt đầu kỳ (đo cuối tháng 8), bề mặt kế hoạch tháng 9 và bề mặt đo " +
        "cuối tháng 9 — đã dựng sẵn (cách dựng: bài 1; bề mặt kế hoạch: các bài Thiết kế mỏ). Tính " +
        "khối lượng kế hoạch và khối lượng thực hiện, lưu thành kỳ tính, so dự kiến / thực hiện với " +
        "khoảng sai lệch cho phép, đối chiếu số đo với số thống kê theo TCVN 10673:2015, vẽ biểu đồ " +
        "kế hoạch / thực hiện rồi nghiệm thu tháng 9 theo TT 34/2018/TT-BCT.",
        25,
    [
        new LessonStep("kehoach",
            "Khối lượng kế hoạch tháng 9, lưu thành kỳ tính",
            "ZALDELIA_LT_KHOILUONG",
            $"Tính khối lượng từ đầu kỳ \"{StartName}\" tới bề mặt kế hoạch \"{PlanName}\" " +
            "trong ranh giới lô, rồi lưu lần tính thành kỳ tính — số DỰ KIẾN của tháng.",
            $"Trước (hiện trạng) = {StartName}; Sau (KH / thiết kế) = {PlanName}. {Lot} → Tính khối " +
            "lượng → Đóng. Rồi bấm \"Phép tính theo kỳ\" (ZALDELIA Khối lượng › Khối lượng " +
            "› Hai bề mặt (lưới ô vuông) › nút nhỏ \"Phép tính theo kỳ\"): Tên kỳ \"KH tháng 9/2026\", " +
            "Ngày 30/09/2026 → \"Lưu lần tính gần nhất thành kỳ\" → Đóng.",
            "lt.kytinh", 0,
            "Số dự kiến lấy từ bề mặt kế hoạch (thiết kế khai thác tháng) — TT 34/2018/TT-BCT Điều 4", false),
        new LessonStep("thuchien",
            "Khối lượng thực hiện tháng 9, lưu thành kỳ tính",
            "ZALDELIA_LT_KHOILUONG",
            $"Tính khối lượng từ \"{StartName}\" tới bề mặt đo cuối tháng \"{EndName}\" " +
            "(cùng ranh giới), lưu thành kỳ tính — số THỰC HIỆN của tháng.",
            $"Trước = {StartName}; Sau = {EndName}. {Lot} → Tính khối lượng → Đóng. " +
            "\"Phép tính theo kỳ\": Tên kỳ \"TH tháng 9/2026\", Ngày 30/09/2026 → " +
            "\"Lưu lần tính gần nhất thành kỳ\" → Đóng.",
            "lt.khoiluong", 1,
            "TCVN 10673:2015 mục 5.2.4", false),
        new LessonStep("dukien",
            "So dự kiến / thực hiện, sai lệch cho phép",
            "ZALDELIA_LT_DUKIEN",
            $"Lập kỳ dự kiến tháng 9: số dự kiến lấy từ kỳ \"{PlanPeriod}\", số thực hiện từ kỳ " +
            $"\"{ActualPeriod}\", khoảng sai lệch cho phép ±{ToleranceText} % (giả định của bài).",
            $"Hộp Dự kiến khối lượng mở kỳ mới: ô Kỳ gõ đè \"{ForecastName}\" (mặc định \"Kỳ dự kiến 1\"), " +
            "Ngày cuối kỳ 30/09/2026. \"Lấy số từ kỳ tính khối lượng\": chọn kỳ " +
            $"\"{PlanPeriod}\" → \"→ Dự kiến\"; chọn kỳ \"{ActualPeriod}\" → \"→ Thực hiện\". Dòng Đất " +
            "đá bóc: CÁCH NHẬP NGƯỠNG \"± % của DK\", cột \"− THẤP / CẬN DƯỚI\" = "
            + ToleranceText + ", \"+ CAO / CẬN TRÊN\" = " + ToleranceText
            + " → KẾT LUẬN hiện \"Trong khoảng\" → Lưu và đóng.",
            "lt.dukien", 1,
            "Ngưỡng sai lệch do Công ty / phòng quy định — ghi số, ngày văn bản vào ô Căn cứ", false),
        new LessonStep("doichieu",
            "Đối chiếu số đo với số thống kê",
            "ZALDELIA_LT_DOICHIEU",
            "Số thống kê đất đá bóc tháng 9 theo sổ xe là 117 800 m³ (ghi trong Đề bài). So với số " +
            "đo tính tháng 9 theo TCVN 10673:2015 5.2.4.10 (đất đá ±3,0 %).",
            "HẠNG MỤC: Đất đá bóc tháng 9; SỐ ĐÃ TÍNH m³ = khối lượng đào kỳ " +
            $"\"{ActualPeriod}\" (hoặc mở từ hộp Khối lượng T8-2026 → T9-2026: tính xong bấm " +
            "\"Đối chiếu...\" — số tự điền); SỐ KIỂM TRA / THỐNG KÊ m³ = " + StatisticDigits + "; CÁCH ĐỐI " +
            "CHIẾU: Số thống kê (5.2.4.10) → KẾT LUẬN Đạt. Ghi người tính, người kiểm tra (2 người " +
            "khác nhau) → Lưu và đóng.",
            "lt.doichieu", 1,
            "TCVN 10673:2015 5.2.4.10: chênh cho phép đất đá bóc ±3,0 %, than ±1,5 %", false),
        new LessonStep("bieudo",
            "Biểu đồ kế hoạch / thực hiện theo kỳ",
            "ZALDELIA_LT_BIEUDO",
            "Vẽ biểu đồ cột dự kiến / thực hiện của kỳ tháng 9 vào bản vẽ.",
            "Loại biểu đồ: Khối lượng theo kỳ; Nguồn số liệu: Dự kiến khối lượng " +
            "(ZALDELIA_LT_DUKIEN); Hạng mục (dự kiến): Đất đá bóc (m³) → Vẽ → bấm điểm đặt " +
            "(góc dưới trái khung) ra chỗ trống bên phải tờ bản đồ, dưới khung Đề bài.",
            "lt.bieudo", 2,
            "Lũy kế năm cộng lại từ đầu mỗi năm — TCVN 10673:2015 5.2.1.3", false),
        new LessonStep("nghiemthu",
            "Nghiệm thu đất đá bóc tháng 9 theo TT 34",
            "ZALDELIA_LT_NGHIEMTHU",
            $"Lập bảng nghiệm thu kỳ tháng 9/2026 từ bề mặt đầu kỳ và bề mặt đo cuối kỳ.",
            "Công trường: Demo. Năm 2026, tháng 9, ngày đo 30/09/2026. " +
            $"Bề mặt đầu năm = {StartName} (bài demo lấy đợt đo cuối tháng 8 làm mốc), " +
            $"cuối kỳ = {EndName} → Đo lũy kế → Lưu kỳ.",
            "lt.nghiemthu", 1,
            "TT 34/2018/TT-BCT Điều 11, 13", false),
    ],
    [
        "Điểm đo cuối tháng 9 (đã làm sạch): layer " + T9Points
            + "; đường mép / chân tầng tháng 9: DEMO-KY2-MEP",
        "Điểm + đường mép kế hoạch tháng 9: layer " + PlanPoints + ", " + PlanLines,
        $"3 bề mặt khai báo sẵn (bảng ZALDELIA): \"{StartName}\" đầu kỳ, " +
            $"\"{PlanName}\" kế hoạch, \"{EndName}\" đo cuối kỳ",
        $"Số thống kê đất đá bóc tháng 9 theo sổ xe: {StatisticText} m³",
    ]);
}
