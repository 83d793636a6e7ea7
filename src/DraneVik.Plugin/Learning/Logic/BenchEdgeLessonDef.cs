/*
 * Holds the fixed data of lesson TK3: names, bench parameters, a 36-entry table of outer-edge
 * radii around Center, and the step list built into Lesson. The radius table drives two views of
 * the same pit. Ring turns it into drawable vertices for each nested edge, and OuterAt
 * interpolates it at any angle so DesignZ can give the design elevation along a ray. EstimateCut
 * walks a polar grid round Center, asks the caller's terrain function for ground height, and sums
 * the ground lying above DesignZ as the reference cut volume. Everything is const, static readonly
 * or computed on access, so no call order is needed.
 */
using System;
using System.Collections.Generic;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Learning.Logic;

/// <summary>
/// Bài TK3 — THIẾT KẾ MỎ: bờ tầng kế hoạch năm 2027 từ 5 mép tầng kín vẽ sẵn.
///
/// <para>Người học bấm 5 mép tầng kế hoạch (cos −100 … −140, lồng nhau trong lòng moong);
/// tool <c>ZALDELIA_LT_BOTANG</c> lùi chân tầng H / tan α, kéo sườn trên cùng lên gặp địa hình,
/// lấp đáy moong ở cos −150 và báo khối lượng đào. Lớp này giữ hình học tham chiếu của bài
/// (các vòng mép tầng, cao độ thiết kế theo bán kính) và ước tính khối lượng đào để đối chiếu.</para>
/// </summary>
public static class BenchEdgeLessonDef
{
    /// <summary>
    /// Only passed into Lesson; the layer names and step texts spell TK3 literally, so changing
    /// this key does not rename them.
    /// </summary>
    public const string Key = "TK3";
    /// <summary>
    /// The step instructions name DEMO-TK3-MEP and DEMO-TK3-TRUC as literals, so renaming these
    /// layers means editing the text in Lesson too.
    /// </summary>
    public const string EdgeLayer = "DEMO-TK3-MEP";
    public const string AxisLayer = "DEMO-TK3-TRUC";
    /// <summary>
    /// The year is also hard-coded in Lesson's text, in the surface name and in the boundary layer
    /// KH-BIEN_KHAI_THAC-2027.
    /// </summary>
    public const string Period = "2027";
    /// <summary>
    /// Bench height in metres; it is the drop from one edge level to the next, and from −140 down
    /// to the floor at −150.
    /// </summary>
    public const double Height = 10.0;
    /// <summary>
    /// Face angle in degrees; DesignZ converts it to radians and uses tan 65° ≈ 2.1445 as the rise
    /// per horizontal metre.
    /// </summary>
    public const double FaceAngle = 65;
    /// <summary>
    /// Berm width in metres, added to Run to give RingStep, the radial gap between two consecutive
    /// edges.
    /// </summary>
    public const double Berm = 15;
    /// <summary>
    /// These two values match the 20 m section spacing and 3 m hatch step typed into the step
    /// instructions.
    /// </summary>
    public const double SectionSpacing = 20;
    public const double TaluyStep = 3.0;
    /// <summary>
    /// EstimateCut uses this as the upper bound of its angle loop in degrees, so 360 sweeps one
    /// full turn around Center.
    /// </summary>
    public const double SectionHalfWidth = 360;

    /// <summary>Cao độ 5 mép tầng kế hoạch, ngoài → trong.</summary>
    public static readonly IReadOnlyList<double> Levels = [-100, -110, -120, -130, -140];

    /// <summary>Cao độ đáy moong kế hoạch: mép tầng trong cùng trừ một chiều cao tầng (−150).</summary>
    public static double Floor => Levels[^1] - Height;

    /// <summary>Tâm moong demo.</summary>
    public static readonly (double x, double y) Center = (432630, 2315560);

    /// <summary>Bán kính mép tầng ngoài cùng theo 36 hướng cách đều 10°. Tầng k: ring(k) = OuterAt(θ) − k·RingStep.</summary>
    public static readonly IReadOnlyList<double> OuterRadius = [290.6, 279.1, 267.3, 254.8, 242.8, 231.9, 223.5, 218.9, 218.7, 220.6, 223.4, 229.2, 237.4, 244.1, 247.8, 247.1, 243, 237.7, 227.6, 215.6, 206.4, 199.1, 192.6, 194.8, 206.9, 225.8, 251.6, 276.9, 297.3, 313.5, 325.6, 330.5, 327.9, 323.2, 315.5, 304.3];

    /// <summary>Chiều rộng hình chiếu sườn tầng: H / tan α.</summary>
    public static double Run => BenchEdge.Run(Height, FaceAngle);

    /// <summary>Bước co vào giữa hai mép tầng liên tiếp = Run + Berm.</summary>
    public static double RingStep => Run + Berm;

    /// <summary>Các đỉnh mép tầng k: bán kính mép ngoài cùng co vào k · RingStep theo từng hướng.</summary>
    public static List<(double x, double y)> Ring(int k)
    {
        var rho = new List<(double x, double y)>();
        for (var i = 0; i < OuterRadius.Count; i++)
        {
            // Vertex i lies at i·10° counterclockwise from the +x axis; for k = 0 and i = 0 that
            // is (432630 + 290.6, 2315560) = (432920.6, 2315560).
            var t = 2 * Math.PI * i / OuterRadius.Count;
            // Every direction shrinks by the same radial amount, so the rings keep the outer
            // edge's shape and the gap between edges is RingStep measured along each ray.
            var r = OuterRadius[i] - k * RingStep;
            rho.Add((Math.Round(Center.x + r * Math.Cos(t), 2), Math.Round(Center.y + r * Math.Sin(t), 2)));
        }
        // The 36 points come back in order, without the first one repeated at the end.
        return rho;
    }

    /// <summary>Bán kính mép ngoài cùng theo góc — nội suy tuyến tính giữa hai hướng kề nhau.</summary>
    public static double OuterAt(double angle)
    {
        const int n = 36;
        // Converts radians to a fractional index in 10° units; 15° gives 1.5.
        var q = angle / (2 * Math.PI) * n;
        // Wraps any angle, whether negative or above a full turn, into [0, 36); −5° gives q = −0.5
        // and qq = 35.5.
        var qq = q - Math.Floor(q / n) * n; // đưa về [0, n)
        var i = (int)Math.Floor(qq) % n;
        var f = qq - Math.Floor(qq);
        // Interpolates linearly toward the next direction and wraps from index 35 to 0: 15° gives
        // 279.1 + (267.3 − 279.1)·0.5 = 273.2, and −5° gives 304.3 + (290.6 − 304.3)·0.5 = 297.45.
        return OuterRadius[i] + (OuterRadius[(i + 1) % n] - OuterRadius[i]) * f;
    }

    /// <summary>Cao độ thiết kế tại bán kính ρ, với r0 là bán kính mép tầng ngoài cùng:
    /// ngoài mép ngoài cùng sườn dốc theo α lên từ −100; trong moong lần lượt sườn và mặt tầng, sâu hơn là đáy.</summary>
    public static double DesignZ(double rho, double r0)
    {
        var taluy = Math.Tan(FaceAngle * Math.PI / 180.0);
        // Outside the outer edge the top face climbs from −100 with no upper limit; 4 m outside
        // gives −100 + 4·2.1445 ≈ −91.42, and EstimateCut stops where this rise reaches the
        // ground.
        if (rho >= r0) return Levels[0] + (rho - r0) * taluy;   // sườn trên cùng kéo lên gặp địa hình
        // Bands are tested from the outside in and the first match wins, so the face test must
        // come before the berm test of the same bench.
        for (var k = 0; k < Levels.Count; k++)                   // trong moong: từng tầng, ngoài → trong
        {
            var rk = r0 - k * RingStep;                          // bán kính mép tầng k
            // The face of bench k spans inward from its edge rk by Run and drops from Levels[k]; 2
            // m inside the outer edge gives −100 − 2·2.1445 ≈ −104.29.
            if (rho >= rk - Run) return Levels[k] - (rk - rho) * taluy; // sườn tầng k
            var rk1 = r0 - (k + 1) * RingStep;                   // bán kính mép tầng k+1
            // Between the foot of bench k and the next edge lies the berm at Levels[k] − Height,
            // which is the next edge's level (−110 under the −100 edge). The last bench has no
            // berm, so past its face the loop ends.
            if (k + 1 < Levels.Count && rho >= rk1) return Levels[k] - Height; // mặt tầng dưới chân tầng k
        }
        // Anything inside the innermost face is the flat floor at −150.
        return Floor; // đáy moong
    }

    /// <summary>Ước tính khối lượng đào: tích phân trên lưới cực quanh tâm moong phần địa hình cao hơn mặt thiết kế.</summary>
    public static double EstimateCut(Func<double, double, double?> terrain, double dTheta = 0.5, double dRho = 0.5)
    {
        double cut = 0;
        // dTheta is in degrees and dRho in metres; the angle step is converted to radians for the
        // polar area element.
        var dt = dTheta * Math.PI / 180.0;
        // Samples sit at cell midpoints: with the default 0.5° step, th runs 0.25°, 0.75° …
        // 359.75°, which is 720 rays in all.
        for (double th = dTheta / 2; th < SectionHalfWidth; th += dTheta)
        {
            var a = th * Math.PI / 180;
            var cos = Math.Cos(a);
            var sin = Math.Sin(a);
            var outer = OuterAt(a);
            // One interpolated outer radius serves the whole ray, and the ray reaches at most 400
            // m past that edge.
            for (var rho = dRho / 2; rho < outer + 400; rho += dRho)
            {
                // A null height from terrain ends the ray, so nothing beyond a gap in the ground
                // data is counted.
                if (terrain(Center.x + rho * cos, Center.y + rho * sin) is not { } z) break;
                var zd = DesignZ(rho, outer);
                // Past the outer edge, once the rising top face reaches the ground the cut
                // boundary is crossed and the ray ends. Inside the edge, cells below design are
                // skipped but the ray goes on.
                if (rho > outer && zd >= z) break; // sườn trên cùng đã gặp địa hình
                // Only ground above design is added, multiplied by the cell area ρ·dρ·dθ. At ρ =
                // 100 with default steps the area is 100·0.5·0.008727 ≈ 0.436 m², so 50 m of
                // ground above design adds ≈ 21.8 m³. Fill is never summed.
                if (z > zd) cut += (z - zd) * rho * dRho * dt;
            }
        }
        return cut;
    }

    /// <summary>
    /// Both points share Center.x, so the axis runs north–south through the pit centre, from 360 m
    /// south of it to 280 m north of it.
    /// </summary>
    public static readonly IReadOnlyList<(double x, double y)> Axis =
    [
        (432630, 2315200), (432630, 2315840) // đường tím đi qua moong
    ];

    /// <summary>
    /// The step texts repeat H = 10, α = 65, the levels −100 … −140, the floor −150, spacing 20 and
    /// hatch 3 m as literals rather than reading the constants above, so changing a constant needs
    /// the matching text edit. The botang and taluy steps both run ZALDELIA_LT_BOTANG on the same
    /// five edges.
    /// </summary>
    public static readonly LessonDef Lesson = new(
        Key, "Thiết kế mỏ", 3, "Bờ tầng từ mép vẽ sẵn (moong kín)",
        "Kế hoạch năm 2027 hạ sâu moong demo: người thiết kế đã vẽ sẵn 5 mép tầng KÍN lồng nhau "
          + "ở đúng cos (−100 … −140). Dựng bờ tầng kế hoạch từ các mép đó (chân tự lùi H / tan α, "
          + "sườn trên cùng kéo lên gặp địa hình, biên khai thác là giao tuyến), chỉnh ký hiệu taluy, "
          + "lập hệ tuyến tới biên khai thác, vẽ mặt cắt kế hoạch ↔ hiện trạng và bảng khối lượng. "
          + "Cuối bài so khối lượng đào với đáp số ước tính của bài.",
        25,
        [
            new("bemat", "Tạo bề mặt hiện trạng \"T8-2026\"", "ZALDELIA_LT_TAO",
                "Bờ tầng KH cần bề mặt địa hình gốc để kéo sườn tầng lên gặp địa hình và tính khối "
                  + "lượng: dựng bề mặt hiện trạng từ điểm đo và đường mép / chân tầng kỳ 1 có sẵn.",
                "Tên bề mặt: T8-2026. Bảng layer — cột ĐIỂM: chỉ tick DEMO-KY1-DIEM; cột ĐƯỜNG GÃY: "
                  + "chỉ tick DEMO-KY1-MEP — bỏ tick DEMO-KY2-MEP (kỳ khác) và DEMO-TK3-MEP (mép tầng "
                  + "kế hoạch, không phải địa hình). BỎ TICK \"Vẽ tam giác (mặt 3D tô màu)\" ở cuối hộp — "
                  + "mặt tam giác che kín bản đồ, các bước sau bấm chọn đường sẽ trúng mặt tam giác "
                  + "(cần xem thì Xem 3D). Mục \"Thông số — khoảng cao đều…\": Khoảng cao đều (m) = 5 "
                  + "→ Lưu và dựng bề mặt.",
                "lt.bemat", 1, "TCVN 10673:2015 mục 4.4", false),
            new("botang", "Bờ tầng KH từ 5 mép tầng kín",
                "ZALDELIA_LT_BOTANG",
                "Chọn cả 5 mép tầng kế hoạch: máy lùi chân từng tầng H / tan α vào phía lòng moong, kéo "
                  + "sườn trên cùng (mép −100) lên gặp địa hình, lấp đáy moong ở cos −150, dựng bề mặt "
                  + "kế hoạch \"KH bờ tầng 2027\" ghép với hiện trạng; vẽ mép / chân phần thực có, "
                  + "biên khai thác (KH-BIEN_KHAI_THAC-2027), taluy, nhãn cos; báo khối lượng đào.",
                "Thiết kế mỏ › Cách khác › Bờ tầng từ mép / chân vẽ sẵn, bấm lần lượt đủ 5 vòng xanh "
                  + "DEMO-TK3-MEP (mỗi vòng đã có cao độ riêng −100 … −140) rồi Enter — đừng quét cửa sổ "
                  + "(lẫn trục tím, đường kỳ 1). Trong hộp: Bề mặt địa hình gốc = T8-2026; Đường đã chọn là "
                  + "= Mép tầng; H = 10; α = 65; Phía đường còn lại = Tự động (chân tầng về phía địa hình "
                  + "thấp — lòng moong); Kiểu = Đào — moong; tick \"Kéo sườn tầng trên cùng … tới gặp địa "
                  + "hình\"; Kỳ: gõ 2027 (mặc định có thể là năm khác) → Vẽ và dựng bề mặt.",
                "lt.thietke", 6, "H, α theo hộ chiếu / thiết kế được duyệt — bài dùng số giả định", false),
            new("taluy", "Thiết lập taluy: vạch cách 3 m", "ZALDELIA_LT_BOTANG",
                "Ký hiệu taluy chỉnh trong hộp Bờ tầng KH (nút \"Thiết lập taluy…\") và lưu cùng kỳ: "
                  + "chạy lại Bờ tầng KH với chính 5 mép đó, đổi khoảng cách vạch thành 3 m (vạch dày hơn, "
                  + "bản đồ 1:1000 dễ đọc sườn tầng) rồi vẽ lại — bộ cũ của kỳ 2027 được thay. "
                  + "Làm thật thì theo mẫu ký hiệu của phòng.",
                "Bấm lại đủ 5 vòng DEMO-TK3-MEP (Enter) → hộp \"Vẽ bờ tầng kế hoạch\" giữ thông số lần "
                  + "trước → bấm \"Thiết lập taluy…\": Khoảng cách vạch (m) = 3 (Số vạch dài liên tiếp 1, "
                  + "Số vạch ngắn xen giữa 1, Tỷ lệ vạch ngắn / dài 0.5) → OK → tick \"Vẽ ký hiệu taluy "
                  + "giữa mép và chân\" → Vẽ và dựng bề mặt.",
                "lt.thietke", 3, "", false),
            new("hetuyen", "Hệ tuyến cắt qua moong, tới biên khai thác", "ZALDELIA_LT_TUYEN",
                "Biên khai thác kế hoạch (giao tuyến thiết kế – địa hình, layer "
                  + "KH-BIEN_KHAI_THAC-2027) bao hết phần đào: lập hệ tuyến vuông góc trục Bắc – Nam "
                  + "qua moong, tuyến dài tới biên khai thác, cách 20 m.",
                "Trong hộp Hệ tuyến & mặt cắt, đặt các ô TRƯỚC: 2. BỀ MẶT: Trước = T8-2026, Sau = KH bờ "
                  + "tầng 2027 (phải chọn). 3. TUYẾN: Khoảng cách tuyến 20; Bề rộng tuyến: \"Tới biên tính…\" "
                  + "→ Chọn biên… → bấm đường biên khai thác ngoài cùng (KH-BIEN_KHAI_THAC-2027) — hộp báo "
                  + "\"Đã chọn biên tính (… lớp KH-BIEN_KHAI_THAC-2027)\" (hoặc Tự động — máy tự kéo tuyến "
                  + "phủ vùng đào). Bấm \"Chọn trục trên bản vẽ…\" SAU CÙNG: chọn trục xong là máy tạo hệ "
                  + "luôn (không còn quay lại hộp). Bấm \"Chọn trục trên bản vẽ…\" → bấm đường tím "
                  + "DEMO-TK3-TRUC (giữa moong) → máy tạo hệ và hỏi điểm đặt mặt cắt: bấm ra chỗ trống bên "
                  + "phải tờ bản đồ (bước 6 xong luôn), hoặc Esc để vẽ ở bước 6.",
                "lt.matcat", 0, "TT 34/2018/TT-BCT Điều 12.1: mặt cắt cách ≤ 20 m với bản đồ 1:1000", false),
            new("matcat", "Mặt cắt kế hoạch ↔ hiện trạng", "ZALDELIA_LT_MATCAT",
                "Vẽ mặt cắt của hệ tuyến vừa tạo với hiện trạng và bề mặt kế hoạch: thấy từng tầng, "
                  + "đáy moong −150 và phần đào tô màu.",
                "Đã vẽ mặt cắt ở bước 5 thì bước này tự xong. Chưa thì: Hệ tuyến = hệ vừa tạo; Bề mặt "
                  + "trước = T8-2026, Bề mặt sau = KH bờ tầng 2027 (để tô đào / đắp) → Vẽ mặt cắt → bấm "
                  + "điểm đặt mặt cắt ra chỗ trống bên phải tờ bản đồ.",
                "lt.matcat", 1, "Diện tích đào / đắp từng mặt cắt là cơ sở tính khối lượng theo mặt cắt", false),
            new("khoiluong", "Bảng khối lượng kế hoạch, đối chiếu mặt cắt", "ZALDELIA_LT_KHOILUONG",
                "Tính khối lượng đào kế hoạch (TIN) và đối chiếu với khối lượng theo mặt cắt của hệ "
                  + "tuyến; chèn bảng vào bản vẽ.",
                "Trước (hiện trạng) = T8-2026, Sau (KH / thiết kế) = KH bờ tầng 2027 (Bờ tầng KH đã chọn "
                  + "sẵn). Phạm vi: để nguyên (máy lấy theo biên tính của hệ tuyến). Chia mức: gốc 0, "
                  + "chiều cao mức 10. Đối chiếu theo mặt cắt: chọn hệ tuyến vừa tạo → Tính khối lượng "
                  + "→ Chèn bảng vào bản vẽ → bấm điểm đặt bảng.",
                "lt.khoiluong", 2, "TCVN 10673:2015 mục 5.2.4", false),
        ],
        Given:
        [
            "5 mép tầng kế hoạch KÍN DEMO-TK3-MEP (LWPOLYLINE có cao độ) lồng nhau trong lòng moong: "
              + "−100, −110, −120, −130, −140 (ngoài → trong); đáy moong kế hoạch −150",
            "Trục DEMO-TK3-TRUC (Bắc – Nam qua giữa moong) để lập hệ tuyến",
            "Thông số tầng (giả định của bài): H = 10 m, α = 65°, mặt tầng ≈ 15 m, kỳ 2027",
        ]);
}

/// <summary>Kết quả bờ tầng kế hoạch: khối lượng đào / đắp, phía sườn đồi, chiều dài đào / đắp và số cảnh báo.</summary>
public sealed record BenchPlanAnswer(double Cut, double Fill, int HillSide,
    double CutLength, double FillLength, int Warnings);
