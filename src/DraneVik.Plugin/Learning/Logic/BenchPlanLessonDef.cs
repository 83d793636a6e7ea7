/*
 * Defines the fixed data for a bench-design lesson and its answer key: two design points A and B,
 * the bench width, the cut and fill slope settings, and the lesson steps shown to the student.
 * Options turns these constants into the settings the student is expected to enter, and Expected
 * computes the answer once from the demo terrain and keeps it. Compute cuts the first-period
 * survey to a window around A→B and builds a TIN. It then densifies the line, derives bench levels
 * and the hill side, and builds up and down slope lines. These are stitched onto the terrain in
 * order, and the volume is measured against the untouched terrain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Learning.Logic;

/// <summary>
/// Bài TK1 — "Thiết kế tầng từ một đường" với bộ số liệu tự sinh.
/// <para>
/// Trên sườn đồi bờ nam moong dựng 2 điểm cos:
/// <para><c>A = (432 175, 2 315 150, 22,00)</c> — đầu (phía núi)</para>
/// <para><c>B = (432 375, 2 315 150, 26,00)</c> — cuối (phía moong)</para>
/// đánh dấu mép tầng kế hoạch dài <b>200 m</b> (dốc <c>i = 20 ‰</c>). Đường nối thẳng A→B
/// là mép mặt tầng.
/// </para>
/// <para>Tầng thiết kế: rộng <c>B = 10 m</c>.</para>
/// <para>
/// Thông số hai phía:
/// <list type="bullet">
/// <item>Phía núi (đào): <c>H = 15 m</c>, <c>α đào = 60°</c>, <c>đai bảo vệ 10 m</c>.</item>
/// <item>Phía moong (đắp): <c>H = 15 m</c>, <c>α đắp = 35°</c>, <c>đai bảo vệ 0 m</c>.</item>
/// </list>
/// Đáp số tính với kiểu <b>"Đào + đắp"</b>: bên đào sườn đi lên tới địa hình, bên đắp sườn đi
/// xuống tới địa hình.
/// </para>
/// <para>Tính mẫu: cửa sổ 160 m quanh đường + nội suy 5 m, kỳ <c>TK1</c>.</para>
/// <para>
/// 1. Chọn đường A→B, dựng "Thiết kế tầng" với kiểu <b>"Chỉ đào"</b>:
/// bề rộng 10, sườn đào 60°, đai bảo vệ 10 → Dựng tầng.
/// 2. Chạy lại "Thiết kế tầng" trên cùng đường, đổi kiểu sang <b>"Đào + đắp (theo địa hình)"</b>,
/// thêm "sườn đắp 35° và đai bảo vệ 0" → Dựng tầng.
/// 3. "Bảng khối lượng đào, đắp" giữa địa hình đầu kỳ và "KH tầng &lt;kỳ&gt;"
/// cho ra khối lượng đào, đắp.
/// </para>
/// </summary>
public static class BenchPlanLessonDef
{
    // ---- Đầu tầng phía núi (cos 22) và cuối tầng phía moong (cos 26) ----
    public static readonly (double X, double Y, double Z) A = (432175.0, 2315150.0, 22.0);
    /// <summary>
    /// A and B share one northing, so the bench runs due east and Length reduces to the easting
    /// difference of 200 m.
    /// </summary>
    public static readonly (double X, double Y, double Z) B = (432375.0, 2315150.0, 26.0);

    /// <summary>Chiều dài A→B: √(200² + 0) = 200 m.</summary>
    public static double Length => Math.Sqrt(
        (B.X - A.X) * (B.X - A.X) + (B.Y - A.Y) * (B.Y - A.Y));

    /// <summary>Dốc theo mm mỗi m: (26 − 22) / 200 × 1000 = 20 ‰.</summary>
    public static double Grade => TrenchDesign.GradeOf(A.Z, B.Z, Length);

    // ---- Thông số tầng ----
    public const string Key = "TK1";
    /// <summary>
    /// Layer that holds the A and B points; the first step tells the student to leave it out of the
    /// terrain, because A and B are design levels and not survey points.
    /// </summary>
    public const string PointLayer = "DEMO-TK1-DIEM";
    public const double Width = 10.0;
    /// <summary>
    /// The cut and fill settings are copied unchanged into Options, so the answer key uses exactly
    /// the values the steps tell the student to type.
    /// </summary>
    public const double CutHeight = 15.0;
    public const double CutAngle = 60.0;   // sườn taluy đào 60°
    public const double CutBerm = 10.0;     // đai bảo vệ phía đào 10 m
    public const double FillHeight = 15.0;
    public const double FillAngle = 35.0;   // sườn taluy đắp 35°
    public const double FillBerm = 0.0;    // phía moong: không đai bảo vệ

    /// <summary>
    /// Surface name written into Options; Compute does not look this surface up but builds its own
    /// TIN from DemoData.
    /// </summary>
    public const string TerrainName = "T8-2026";
    /// <summary>
    /// Margin in metres added on every side of the A→B bounding box, giving easting 432015 to
    /// 432535 and northing 2314990 to 2315310.
    /// </summary>
    private const double Window = 160.0;

    /// <summary>
    /// The step and data texts spell out the numbers literally, so changing Width, a slope or a
    /// point here does not update them; they have to be edited alongside.
    /// </summary>
    public static readonly LessonDef Lesson = new LessonDef(
        Key, "Thiết kế mỏ", 1, "Thiết kế tầng từ một đường",
        "Ở sườn đồi bờ nam moong demo có 2 điểm cos A (+22,00) và B (+26,00) đánh dấu mép một tầng kế hoạch dài 200 m. Nối A → B bằng polyline 3D rồi dùng Thiết kế tầng dựng mặt tầng rộng 10 m: phía núi đào, sườn taluy đi lên tới địa hình (biên trên); phía trũng đắp, sườn đi xuống tới địa hình (biên dưới). ZALDELIA dựng bề mặt kế hoạch \"KH tầng <kỳ>\" ghép trên địa hình và tính khối lượng đào, đắp — cuối bài so với đáp số của bộ số liệu.",
        20,
        new[]
        {
            new LessonStep("bemat", "Tạo bề mặt hiện trạng \"T8-2026\"", "ZALDELIA_LT_TAO",
                "Thiết kế tầng cần bề mặt địa hình đầu kỳ để biết chỗ nào đào, chỗ nào đắp: dựng bề mặt từ điểm đo và đường mép / chân tầng kỳ 1.",
                "Tên bề mặt: T8-2026. Bảng layer — cột ĐIỂM: chỉ tick DEMO-KY1-DIEM — KHÔNG tick DEMO-TK1-DIEM (A, B là cos thiết kế, không phải điểm đo). Cột ĐƯỜNG GÃY: chỉ tick DEMO-KY1-MEP. BỎ TICK \"Vẽ tam giác (mặt 3D tô màu)\" ở cuối hộp — mặt tam giác che kín bản đồ, các bước sau bấm chọn đường sẽ trúng mặt tam giác (cần xem thì Xem 3D). Mục \"Thông số — khoảng cao đều…\": Khoảng cao đều (m) = 5 → Lưu và dựng bề mặt.",
                "lt.bemat", 1, "Địa hình đầu kỳ là nền để ghép bề mặt kế hoạch và tính khối lượng", false),
            new LessonStep("duong", "Nối A → B thành polyline 3D (mép mặt tầng)", "ZALDELIA_TD_POLYDIEM",
                "Đường mặt tầng là polyline 3D đi qua 2 điểm cos A (+22,00) → B (+26,00) ở sườn đồi bờ nam moong (chữ đỏ \"A\", \"B\"): mép mặt tầng phía moong, mặt tầng dốc đều 20 ‰ lên về phía B.",
                "Dòng lệnh: Enter (nối theo thứ tự bấm) → bấm điểm cos A rồi điểm cos B (layer DEMO-TK1-DIEM) → Enter → Enter (Ho = đường hở) → Enter (giữ layer). Cách khác: gõ 3DPOLY, bắt điểm Insert vào A rồi B — chữ \"Z = …\" cạnh con trỏ (Gợi ý cao độ) phải báo 22 và 26; vẽ ở cao độ 0 là sai.",
                "lt.thietke", 6, "", false),
            new LessonStep("dao", "Thiết kế tầng phía đào (biên trên)", "ZALDELIA_LT_TANGKH",
                "Chọn đường A → B vừa vẽ. Lần đầu chỉ dựng phía đào để thấy sườn taluy đi LÊN tới địa hình — giao tuyến với địa hình là biên trên.",
                "Mặt tầng — Bề mặt địa hình đầu kỳ: T8-2026; Đường đã chọn là: Mép mặt tầng — B lùi về phía núi; Bề rộng mặt tầng B: 10; Cos mặt tầng: Theo cos sẵn của đường (dòng dưới báo đầu 22 → cuối 26 m, dốc i = 20 ‰). Đào / đắp — Kiểu: Chỉ đào; phía đào H 15, α 60, đai bảo vệ 10. Kỳ: để mặc định → Dựng tầng. Dòng lệnh báo đoạn mặt tầng cao hơn địa hình chưa đắp — bước sau thêm phía đắp.",
                "lt.thietke", 6, "H, α, đai theo thiết kế / hộ chiếu được duyệt — ZALDELIA không tự đặt", false),
            new LessonStep("dap", "Thêm phía đắp: chạy lại kiểu Đào + đắp (biên dưới)", "ZALDELIA_LT_TANGKH",
                "Chạy lại Thiết kế tầng, chọn đúng đường A → B — hộp thoại mở lại số liệu cũ của tầng. Đổi sang đào + đắp: chỗ mặt tầng cao hơn địa hình ZALDELIA đắp, sườn đi XUỐNG tới địa hình — giao tuyến là biên dưới.",
                "Kiểu: Đào + đắp (theo địa hình); phía đắp H 15, α 35, đai bảo vệ 0; giữ nguyên các ô khác, cùng kỳ → Dựng tầng (thay bộ cũ, không vẽ chồng). Biên trên ở layer KH-BIEN_KHAI_THAC-<kỳ>, biên dưới ở KH-BIEN_DAP-<kỳ>; bề mặt kế hoạch \"KH tầng <kỳ>\".",
                "lt.thietke", 6, "", false),
            new LessonStep("khoiluong", "Bảng khối lượng đào, đắp của tầng", "ZALDELIA_LT_KHOILUONG",
                "Lập bảng khối lượng giữa địa hình đầu kỳ và bề mặt kế hoạch của tầng, chèn vào bản vẽ.",
                "Trước (hiện trạng) = T8-2026, Sau (KH / thiết kế) = KH tầng <kỳ> (Thiết kế tầng đã chọn sẵn). Phạm vi: không cần ranh giới (Bỏ) → Tính khối lượng → Chèn bảng vào bản vẽ → bấm chỗ trống bên phải tờ bản đồ.",
                "lt.khoiluong", 2, "TCVN 10673:2015 mục 5.2.4", false),
        },
        new[]
        {
            "Điểm cos A (+22,00) và B (+26,00) — mép tầng kế hoạch ở sườn đồi bờ nam moong: layer DEMO-TK1-DIEM (E 432 175 → 432 375, N 2 315 150)",
            "Thông số tầng: B = 10 m; phía đào H 15 m, α 60°, đai 10 m; phía đắp H 15 m, α 35°, đai 0",
        });

    /// <summary>Options học viên dùng: cos theo đường, kiểu đào/đắp truyền vào.</summary>
    public static BenchPlanOptions Options(string terrain, string period, BenchPlanKind kind) =>
        new BenchPlanOptions
        {
            Terrain = terrain,
            Period = period,
            Role = BenchLineRole.Edge,
            CosMode = BenchCosMode.Existing,
            StartZ = A.Z,
            EndZ = B.Z,
            Reverse = false,
            Width = Width,
            Kind = kind,
            CutHeight = CutHeight, CutAngle = CutAngle, CutBerm = CutBerm,
            FillHeight = FillHeight, FillAngle = FillAngle, FillBerm = FillBerm,
            Taluy = true,
            Labels = true, TextHeight = 2.0,
        };

    /// <summary>
    /// Cached answer, null until Expected first runs.
    /// </summary>
    static BenchPlanAnswer? _answer;

    /// <summary>
    /// Compute runs only on the first call; every later call returns that first result, whatever
    /// DemoData it passes.
    /// </summary>
    public static BenchPlanAnswer Expected(DemoData d) => _answer ??= Compute(d);

    private static BenchPlanAnswer Compute(DemoData d)
    {
        // Cửa sổ 160 m quanh đường, TIN địa hình, nội suy 5 m.
        TinModel terrain = TerrainAround(d,
            Math.Min(A.X, B.X) - Window, Math.Min(A.Y, B.Y) - Window,
            Math.Max(A.X, B.X) + Window, Math.Max(A.Y, B.Y) + Window,
            out var lines);

        // Both is used so the key matches the final cut-plus-fill run of the lesson, not the
        // cut-only step.
        var o = Options(TerrainName, Key, BenchPlanKind.Both);
        var nodes = new[] { new P3(A.X, A.Y, A.Z), new P3(B.X, B.Y, B.Z) };
        // Only the two end nodes exist, so densifying with 5.0 adds stations between them; levels,
        // hill side and slope lines are then sampled along the line and not just at A and B.
        var densified = TrenchDesign.Densify(nodes, 5.0);
        var pts = densified.Select(p => (p.X, p.Y)).ToList();
        // These plan distances go to Levels, which with CosMode Existing works from the node
        // heights 22 and 26 carried in the densified points.
        double[] dist = TrenchDesign.Chainage(pts);

        // Cao độ mặt tầng tại từng điểm nội suy.
        double[] z = BenchPlan.Levels(dist, o, densified.Select(p => p.Z).ToList());

        // Rebuilds each station with its bench level as Z; pts and z are matched index by index.
        var us = pts.Select((p, i) => new P3(p.Item1, p.Item2, z[i])).ToList();

        // Phía núi theo địa hình; không xác định được thì lấy 1.
        Func<double, double, double?> distOf = (x, y) => terrain.TryGetZ(x, y, out var t) ? t : (double?)null;
        // distOf returns the terrain height at a point, or null off the TIN; the sampling distance
        // is Math.Max(o.Width, 20.0), which is 20 m here because Width is 10.
        int side = BenchPlan.HillSide(pts, distOf, Math.Max(o.Width, 20.0));
        // A side of 0 means HillSide could not decide, so 1 is used instead; Shift is passed in as
        // the routine that offsets a line sideways.
        var shape = BenchPlan.Build(us, o, side == 0 ? 1 : side, Shift, distOf);

        // Chiều dài đoạn đào / đoạn đắp dọc đường.
        var (dig, fill) = BenchPlan.CutFillLength(us, distOf, 0.01);

        // Ghép lần lượt đường đào rồi đường đắp lên mặt hiện trạng.
        TinModel tin = terrain;
        // Starts from the terrain breaklines and is replaced after each pass, so the second pass
        // keeps the lines already stitched in by the first.
        IReadOnlyList<Breakline> lns = lines;
        // Cut lines go first, then fill lines, so the fill pass composites onto a surface that
        // already carries the cut.
        foreach (var (grp, mode) in new[]
        {
            (shape.UpLines, ComposeMode.Cut),
            (shape.DownLines, ComposeMode.Fill),
        })
        {
            // A group with no lines, for example no fill where the whole bench stays below ground,
            // is skipped and leaves tin unchanged.
            if (grp.Count == 0) continue;
            // The design TIN is built from this group's lines alone.
            var des = TinBuilder.Build(BenchPlan.Data(grp), null).Tin;
            var res = SurfaceComposite.Build(tin, des, lns, grp, mode, 0.0, false);
            tin = res.Tin;
            lns = res.Data.Breaklines;
        }

        // Measured from the untouched terrain to the final composite, so the cut and fill from
        // both passes are counted once each.
        var vol = TinTinVolume.Compute(terrain, tin, null);

        // Values are rounded to 0.1 for comparison with the student's table; Warnings keeps only
        // the number of shape warnings.
        return new BenchPlanAnswer(
            Math.Round(vol.Cut, 1), Math.Round(vol.Fill, 1),
            HillSide: side,
            CutLength: Math.Round(dig, 1), FillLength: Math.Round(fill, 1),
            Warnings: shape.Warnings.Count);
    }

    /// <summary>
    /// Moves every vertex by one common vector worked out from the first and last vertex only. For
    /// A→B the direction is (200, 0) and len is 200; with dist 10 and sign 1, nx = 0 and ny = 10, a
    /// 10 m shift north, while sign −1 shifts south.
    /// </summary>
    private static List<(double, double)>? Shift(IReadOnlyList<(double E, double N)> line, double dist, int sign)
    {
        var a = line[0]; var b = line[line.Count - 1];
        double len = Math.Sqrt((b.E - a.E) * (b.E - a.E) + (b.N - a.N) * (b.N - a.N));
        // When the end points coincide the line has no direction, so null is returned instead of
        // dividing by zero.
        if (len < 1e-9) return null;
        // Hai phía vuông góc với phương đường: n = (-Δy, Δx)/len × dist × sign.
        double nx = -(b.N - a.N) / len * dist * sign;
        double ny = (b.E - a.E) / len * dist * sign;
        return line.Select(p => (p.E + nx, p.N + ny)).ToList();
    }

    /// <summary>
    /// Bề mặt hiện trạng từ điểm đo và đường gãy kỳ 1 nằm trong cửa sổ cho trước.
    /// </summary>
    public static TinModel TerrainAround(DemoData d, double minE, double minN,
                                         double maxE, double maxN, out List<Breakline> lines)
    {
        // Bounds are inclusive, so points lying exactly on the window edge are kept.
        bool In(double e, double n) => e >= minE && e <= maxE && n >= minN && n <= maxN;

        var sd = new SurfaceData();
        // Only survey points inside the window are used, with their heights unchanged.
        foreach (var p in d.Points1) if (In(p.East, p.North)) sd.Points.Add(new P3(p.East, p.North, p.Z));
        foreach (var line in d.Lines1)            // đứt khoảng khi vượt cửa sổ
        {
            var acc = new List<P3>();
            // The loop runs one step past the last vertex, so the final pass always reaches the
            // else branch and flushes the last run.
            for (int i = 0; i <= line.Count; i++)
            {
                // A vertex outside the window ends the current run. A 5-vertex line whose vertex 2
                // lies outside gives the runs 0–1 and 3–4, and no segment bridges the gap.
                if (i < line.Count && In(line[i].Item1, line[i].Item2))
                    acc.Add(new P3(line[i].Item1, line[i].Item2, line[i].Item3));
                else
                {
                    // A run shorter than 2 points cannot form a breakline and is dropped.
                    if (acc.Count >= 2) sd.Breaklines.Add(new Breakline(acc, false));
                    acc = new List<P3>();
                }
            }
        }

        // The same breakline list is handed back so that Compute can feed it into the first
        // composite pass.
        lines = sd.Breaklines;
        return TinBuilder.Build(sd, null).Tin;
    }
}
