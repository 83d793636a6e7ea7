/*
 * Defines the fifth mine-design lesson and the fixed geometry it is checked against: a four-vertex
 * 3D road centreline that climbs then descends, a two-vertex trench toe line with floor
 * elevations, and a point inside the trench. The LessonDef walks six steps: build the existing
 * surface, draw the trench, set the alignment, draw the profile, build the 3D road, then compute
 * cut and fill. Road is the single source for expected values. RoadStations turns it into
 * station–elevation pairs through VerticalAlignment, and ExpectedPvis, RoadZAt and RoadGrades all
 * derive from those pairs, rebuilding them on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.MineRoad.Logic;

namespace DraneVik.Plugin.Features.Learning.Logic;

/// <summary>
/// Bài "Hào kế hoạch + đường mỏ 3D lên rồi xuống".
/// Tim đường 4 đỉnh mang đủ chiều 3D: đi lên rồi đi xuống qua đồi phía Nam.
/// Hào ăn vào sườn đồi phía Tây Bắc; đường chân hào là một mép đáy hào.
/// </summary>
public static class TrenchRoadLessonDef
{
    public const string Key = "TK5";
    /// <summary>
    /// These layer names are also written literally inside the step and prerequisite text, so
    /// changing a constant does not change what the learner is told to pick.
    /// </summary>
    public const string RoadLayer = "DEMO-TK5-TIM";
    public const string TrenchLayer = "DEMO-TK5-HAO";
    /// <summary>
    /// Must match the surface name that the bemat and khoiluong instructions spell out as a
    /// literal.
    /// </summary>
    public const string TerrainName = "Hiện trạng";
    /// <summary>
    /// Interpolated into the hao instructions with format 0, so 8.0 shows as 8. A fractional width
    /// would appear rounded in the text while the constant keeps its full value.
    /// </summary>
    public const double TrenchWidth = 8.0;
    /// <summary>
    /// Formatted the same way as TrenchWidth, so 60.0 appears as 60 in the hao step.
    /// </summary>
    public const double TrenchAngle = 60.0;

    /// <summary>Tim 3D (x, y, cao độ thiết kế) — nguồn duy nhất; trạm và cos lấy từ đây.</summary>
    public static readonly IReadOnlyList<(double E, double N, double Z)> Road = new[]
    {
        (432100.000, 2315155.000, 14.5),
        (432240.000, 2315150.000, 24.0),
        (432420.000, 2315145.000, 33.0),
        (432500.000, 2315140.000, 27.5),
    };

    /// <summary>Đường chân hào (x, y, cos đáy hào).</summary>
    public static readonly IReadOnlyList<(double E, double N, double Z)> Trench = new[]
    {
        (432215.000, 2316070.000, 3.5),
        (432280.000, 2316075.000, 6.0),
    };

    /// <summary>Điểm trong lòng hào, phía Bắc đường chân hào.</summary>
    public static readonly (double E, double N) TrenchInside = (432250.000, 2316090.000);

    /// <summary>
    /// The tuyen step spells out the centreline elevations 14,5 · 24 · 33 · 27,5, and the
    /// prerequisites give the trench floor as 3,5 → 6,0, both with comma decimals. These must be
    /// kept equal to Road and Trench by hand. The hao step is the only one given an empty string
    /// and -1 in the positions the other steps fill with an identifier and a number.
    /// </summary>
    public static readonly LessonDef Lesson = new LessonDef(
        Key,
        "Thiết kế mỏ",
        5,
        "Hào KH + đường mỏ 3D lên rồi xuống",
        "Trên moong demo có sẵn đường chân hào (3DPOLY có cos) ở sườn đồi phía Tây Bắc và tim đường mỏ 3DPOLY đi lên rồi đi xuống qua đồi phía Nam. Dựng bề mặt hiện trạng, vẽ hào kế hoạch, lập tuyến đường từ tim 3D (đường đỏ tự theo cos đỉnh), vẽ trắc dọc, đưa đường ra 3D ghép lên bề mặt hào thành một bề mặt kế hoạch chung, rồi tính khối lượng hiện trạng → kế hoạch. Cuối bài so cos đường đỏ với cos tim và khối lượng tổng với hào + đường.",
        25,
        new LessonStep[]
        {
            new("bemat", "Tạo bề mặt hiện trạng", "ZALDELIA_LT_TAO",
                "Dựng mô hình địa hình hiện trạng từ đợt đo kỳ 1 có sẵn trong tệp — nền để vẽ hào và đường.",
                "Tên bề mặt: Hiện trạng. Bảng layer — cột ĐIỂM: chỉ tick DEMO-KY1-DIEM; cột ĐƯỜNG GÃY: chỉ tick DEMO-KY1-MEP. BỎ TICK \"Vẽ tam giác (mặt 3D tô màu)\" ở cuối hộp — mặt tam giác che kín bản đồ, các bước sau bấm chọn đường sẽ trúng mặt tam giác (cần xem thì Xem 3D). Mục \"Thông số — khoảng cao đều…\": Khoảng cao đều (m) = 5 → Lưu và dựng bề mặt.",
                "lt.bemat", 1, "TCVN 10673:2015 mục 4.4"),
            new("hao", "Vẽ hào kế hoạch từ đường chân hào", "ZALDELIA_LT_HAO",
                "Hào kế hoạch ăn vào sườn đồi phía Tây Bắc: đường chân hào màu cam (layer DEMO-TK5-HAO, chữ \"Đầu hào\") là MỘT mép đáy hào, cos đáy ghi sẵn ở 2 đỉnh.",
                "Chọn đường chân hào — bấm lên chính đường cam, ở đầu phía Tây (phía có chữ \"Đầu hào\"); bấm một điểm về phía chữ \"Lòng hào\" (phía Bắc). Trong hộp Hào kế hoạch: Bề mặt địa hình đầu kỳ: Hiện trạng. Cách lấy cos: \"Cos đầu + cos cuối (nội suy đều theo chiều dài)\" — cos đầu 3.5, cos cuối 6 đã tự điền từ đường. "
                + $"Chiều rộng lòng hào B: {TrenchWidth:0}; góc sườn hào α: {TrenchAngle:0}; Kỳ: giữ mặc định → \"Vẽ hào và dựng bề mặt\".",
                "", -1,
                "Hào kế hoạch: đáy theo cos đầu / cuối, sườn hai bên góc α kéo lên tới mặt địa hình → giao tuyến (biên khai thác); B, α lấy theo thiết kế / hộ chiếu được duyệt — số của bài là giả định"),
            new("tuyen", "Lập tuyến đường từ tim 3DPOLY", "ZALDELIA_DM_TUYEN",
                "Tim đường màu đỏ (layer DEMO-TK5-TIM) là 3DPOLY có cos ở 4 đỉnh, đi lên rồi đi xuống qua đồi phía Nam. Chọn tim → tuyến mới, đường đỏ ZALDELIA tự lấy theo cos đỉnh.",
                "Chọn polyline tim (đường đỏ, chữ \"Tim đường\"). Dòng lệnh báo \"Đường đỏ lấy từ cos 4 đỉnh của tim 3D\". Thẻ Tuyến & tiêu chuẩn: địa hình = Bề mặt ZALDELIA \"Hiện trạng\". Thẻ Đường đỏ: 4 đỉnh, cos 14,5 · 24 · 33 · 27,5 (đã sửa tay thì bấm \"Lấy từ cos tim 3D\") → Tính lại → Đóng.",
                "dm.tracdoc", 2, "Đường đi lên rồi đi xuống: đường đỏ nhiều đỉnh đổi dốc theo cos tim 3D"),
            new("tracdoc", "Vẽ trắc dọc tuyến", "ZALDELIA_DM_TRACDOC",
                "Vẽ trắc dọc tự nhiên + đường đỏ của tuyến vừa lập để xem đoạn đào (qua đỉnh đồi) và đoạn đắp.",
                "Chọn tim tuyến (hoặc Enter nếu bản vẽ chỉ có 1 tuyến) → Enter (Ve) → bấm điểm đặt ra chỗ trống bên phải tờ bản đồ, dưới khung Đề bài (điểm đặt là góc trên trái bảng dưới trắc dọc, trắc dọc vẽ lên phía trên).",
                "dm.tracdoc", 0, "TCVN 4054:2005 mục 5.7, 5.8 (dốc dọc, cong đứng)"),
            new("duong3d", "Đưa đường ra 3D, ghép lên bề mặt hào", "ZALDELIA_DM_3D",
                "Đường 3D vẽ tim, mép, rãnh, chân / đỉnh taluy bằng polyline 3D và dựng bề mặt mới = bề mặt nền ghép mặt đường. Chọn nền là bề mặt hào kế hoạch để được MỘT bề mặt kế hoạch chung hào + đường.",
                "Chọn tuyến (Enter = tuyến duy nhất). Hộp Đường 3D: Bề mặt nền = \"KH hào <kỳ>\" (bề mặt bước 2 tạo, vd KH hào 2027 — KHÔNG chọn Hiện trạng). Tên bề mặt kết quả: để tự đặt; Bước rải 5 → Vẽ 3D.",
                "dm.3d", 2, "Bề mặt kết quả: trong dải đường lấy mặt đường, ngoài dải giữ nền (ở đây nền đã có hào)"),
            new("khoiluong", "Khối lượng hiện trạng → kế hoạch (hào + đường)", "ZALDELIA_LT_KHOILUONG",
                "Tính khối lượng đào / đắp giữa bề mặt hiện trạng và bề mặt kế hoạch chung (hào + đường) — một lần ra cả hai hạng mục.",
                "Trước (hiện trạng) = Hiện trạng; Sau (KH / thiết kế) = bề mặt Đường 3D vừa tạo (vd \"KH hào 2027 + Tuyến 1\" — KHÔNG để Sau = KH hào). Phạm vi: Bỏ ranh giới (tính cả vùng chung 2 bề mặt) → Tính khối lượng. Đào ≈ đào hào + đào đường; đắp = phần đắp nền đường.",
                "lt.khoiluong", 2, "TCVN 10673:2015 mục 5.2.4"),
        },
        new[]
        {
            "Tim đường mỏ 3DPOLY có cos 4 đỉnh, lên rồi xuống qua đồi phía Nam: layer DEMO-TK5-TIM (đỏ)",
            "Đường chân hào 3DPOLY có cos đáy 2 đầu (3,5 → 6,0), sườn đồi phía Tây Bắc: layer DEMO-TK5-HAO (cam)",
            "Bề mặt hiện trạng chưa dựng — bước 1 dựng từ điểm đo kỳ 1",
        });

    /// <summary>Stationing (m) và cao độ thiết kế của từng đỉnh tim theo thứ tự.</summary>
    public static List<(double Station, double Z)> RoadStations() =>
        VerticalAlignment.Stations(Road, 0.0);

    /// <summary>PVI đường đỏ kỳ vọng lấy từ các đỉnh tim.</summary>
    public static List<RoadPvi> ExpectedPvis()
        => VerticalAlignment.FromPoints(RoadStations(), 0.001);

    /// <summary>Cao độ tim tại một trạm trên chính tim (nội suy tuyến tính giữa 2 đỉnh).</summary>
    public static double RoadZAt(double station)
    {
        // Stations are rebuilt from Road on every call. Road always has four vertices, so index 0
        // exists.
        var stations = RoadStations();
        // Stations at or before the first vertex clamp to its elevation, 14.5, instead of
        // extrapolating.
        if (station <= stations[0].Station) return stations[0].Z;
        for (var i = 1; i < stations.Count; i++)
        {
            // Reaching index i means station is greater than stations[i-1].Station, because
            // otherwise the clamp above or an earlier iteration would already have returned. So
            // when this test passes, the segment length is strictly positive and the division
            // cannot be by zero. Example: a station halfway between the second and third vertices
            // gives 24 + (33 − 24)·0.5 = 28.5.
            if (station <= stations[i].Station)
                return stations[i - 1].Z
                    + (stations[i].Z - stations[i - 1].Z)
                    * (station - stations[i - 1].Station)
                    / (stations[i].Station - stations[i - 1].Station);
        }
        // Past the last vertex the elevation clamps to 27.5 rather than continuing the final
        // descent.
        return stations[stations.Count - 1].Z;
    }

    /// <summary>Dốc dọc (%) của từng đoạn D_i→D_{i+1}.</summary>
    public static List<double> RoadGrades()
    {
        // One grade per segment between consecutive vertices, so the four vertices give three
        // values.
        var stations = RoadStations();
        // Each grade is rise over run times 100. The rises are +9.5, +9.0 and −5.5 m, so with
        // increasing stations the list is two positive grades followed by a negative one: the
        // up-then-down shape the lesson expects. Example: if the first run were 140 m, its grade
        // would be 9.5 / 140 · 100 ≈ 6.79 %.
        return Enumerable.Range(1, stations.Count - 1).Select(i =>
            (stations[i].Z - stations[i - 1].Z)
            / (stations[i].Station - stations[i - 1].Station) * 100.0).ToList();
    }
}
