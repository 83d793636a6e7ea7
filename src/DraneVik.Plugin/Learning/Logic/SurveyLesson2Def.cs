/*
 * Declares the second surveying lesson as one static LessonDef. Its six ordered steps take a
 * total-station traverse from a Leica GSI field book through the angle and distance checks, into a
 * rigorous 3D adjustment, then out to an Excel report, a network diagram and new benchmark
 * entries. Each step pairs a ZALDELIA_ identifier with Vietnamese instructions and a cited clause.
 * Later steps use what earlier ones produced, so the array order is the order the learner must
 * follow. Nothing is computed; the object is built once by the static initializer.
 */
namespace DraneVik.Plugin.Features.Learning.Logic;

/// <summary>
/// Stateless holder: both members are static, so the lesson is reachable without an instance.
/// </summary>
public static class SurveyLesson2Def
{
    /// <summary>
    /// Passed as the first LessonDef argument, so the constant and the built lesson always agree on
    /// the key.
    /// </summary>
    public const string Key = "TD2";

    /// <summary>
    /// Point names M1, DC1–DC3 and M2, the "So do DC.gsi" suffix and the Documents\ZALDELIA CAD
    /// Demo folder are repeated as literals across the description, the steps and the
    /// prerequisites. Renaming any of them means editing every string that mentions it. Steps
    /// binhsai, baocao and danhmuc share the ZALDELIA_TD_BINHSAI identifier. Only baocao sets
    /// validatesResult, and its text says a report saved outside the demo folder is not accepted.
    /// </summary>
    public static readonly LessonDef Lesson = new LessonDef(
        Key,
        "Trắc địa",
        2,
        "Sổ đo → bình sai đường chuyền",
        "Đội đo vừa đo đường chuyền kinh vĩ M1 – DC1 – DC2 – DC3 – M2 dọc bờ nam moong demo bằng máy toàn đạc (2 lần đo, thuận – đảo, cạnh đo đi – về; hai đầu định hướng theo cạnh gốc M1 – M2). Mở sổ đo máy, kiểm theo Bảng 7 TCVN 10673:2015, đưa sang bình sai chặt chẽ 3D theo cấp đường chuyền kinh vĩ lộ thiên, xuất báo cáo, vẽ sơ đồ lưới và đưa 3 điểm mới vào danh mục mốc. Cuối bài so toạ độ anh/chị tính với đáp số của bộ số liệu.",
        25,
        new LessonStep[]
        {
            new("sodo", "Mở sổ đo GSI, kiểm Bảng 7", "ZALDELIA_TD_SODO",
                "Mở tệp sổ đo máy toàn đạc (Leica GSI) cạnh tệp demo, xem kết quả kiểm tra góc, cạnh theo TCVN 10673:2015.",
                "Hộp Sổ đo: \"Mở tệp sổ đo…\" → thư mục Documents\\ZALDELIA CAD Demo, tệp đuôi \"So do DC.gsi\" (5 trạm, 60 lần ngắm). Thẻ \"Kiểm tra (Bảng 7, đi – về)\": mọi dòng Đạt (2C, nửa lần đo, khép về hướng mở đầu, hướng quy \"0\", cạnh và chênh cao đo đi – về). Thẻ Định hướng trạm: M1, M2 định hướng theo mốc đã biết; DC1–DC3 hiện ω \"—\" / \"chưa định hướng\" là đúng (dòng báo dưới hộp: \"Trạm DC1: chưa có toạ độ trạm…\") — bình sai mới tính ra.",
                "td.sodo", 1,
                "TCVN 10673:2015 Bảng 7: chênh góc giữa các nửa lần đo, giữa các lần đo, khép về hướng mở đầu ≤ 8\"; dao động 2C ≤ 12\""),
            new("chuyenbs", "Đưa trị đo sang bình sai", "ZALDELIA_TD_SODO",
                "Từ sổ đo tạo hồ sơ bình sai: hướng, cạnh nghiêng – góc thiên đỉnh của các trạm; điểm gốc M1, M2 lấy từ danh mục mốc.",
                "Trong hộp Sổ đo: để tick \"Bình sai 3D kết hợp (cạnh nghiêng + góc thiên đỉnh)\" → \"Đưa sang bình sai…\" — hộp Bình sai mở với hồ sơ mới (thẻ Điểm gốc có M1, M2 đủ X, Y, H).",
                "td.sodo", 3, "TCVN 10673:2015 điều 13.1: tính từ tệp số liệu gốc của máy, không gõ lại tay"),
            new("binhsai", "Chọn cấp hạng lộ thiên, bình sai chặt", "ZALDELIA_TD_BINHSAI",
                "Chọn cấp hạng đúng loại lưới rồi Tính: bình sai chặt chẽ, đánh giá độ chính xác theo hạn sai của cấp.",
                "Thẻ Thiết lập: Cấp hạng lưới mặt bằng = \"Đường chuyền kinh vĩ lộ thiên (đo vẽ 1:1000)\", Cấp hạng độ cao = \"Độ cao lượng giác lộ thiên\" (mặc định là hầm lò — phải đổi) → Tính. Thẻ Kết quả: f_β ≤ 45\"·√n, f_S/[S] ≤ 1/2000, kiểm định χ² — các dòng Đạt.",
                "td.binhsai", 2,
                "TCVN 10673:2015 điều 5.1.2: đường chuyền kinh vĩ lộ thiên cạnh 100–400 m, f_β ≤ 45\"·√n; độ cao lượng giác theo điều 5.1.3.8"),
            new("baocao", "Xuất báo cáo bình sai Excel", "ZALDELIA_TD_BINHSAI",
                "Xuất báo cáo bình sai (số liệu gốc, trị đo, số hiệu chỉnh, toạ độ, đánh giá hạn sai kèm căn cứ) ra Excel để ký duyệt.",
                "Hộp Bình sai → thẻ Kết quả → \"Xuất báo cáo Excel…\" → PHẢI lưu vào thư mục Documents\\ZALDELIA CAD Demo (cạnh tệp demo; hộp lưu có thể mở thư mục khác) — lưu chỗ khác thì bước không được nhận.",
                "td.binhsai", 3, "TCVN 10673:2015 điều 13.1: tài liệu tính toán có chữ ký người làm, người kiểm tra và trắc địa trưởng"),
            new("veluoi", "Vẽ sơ đồ lưới", "ZALDELIA_TD_VELUOI",
                "Vẽ sơ đồ lưới của hồ sơ vừa bình sai: cạnh đo, điểm gốc (tam giác), điểm mới (vòng tròn), elip sai số phóng đại.",
                "Gõ lệnh (hoặc nút \"Vẽ sơ đồ lưới\" trong thẻ Kết quả) → có nhiều hồ sơ thì Enter chọn hồ sơ mới nhất → Phóng đại elip: Enter (1000).",
                "td.binhsai", 3, "TCVN 10673:2015 điều 13.1: sơ đồ lưới lưu trữ cùng danh mục toạ độ"),
            new("danhmuc", "Ghi điểm mới vào danh mục mốc", "ZALDELIA_TD_BINHSAI",
                "Đưa toạ độ, độ cao DC1, DC2, DC3 sau bình sai vào danh mục mốc của bản vẽ (và vẽ ký hiệu mốc) — các lệnh Trắc địa sau dùng được ngay.",
                "Hộp Bình sai (lệnh mở lại hồ sơ gần nhất) → Tính → thẻ Kết quả → \"Ghi vào danh mục mốc\". Bảng ZALDELIA (Danh mục mốc) có thêm DC1–DC3.",
                "td.binhsai", 3, "Chỉ ghi khi mọi chỉ tiêu đạt hạn sai (TCVN 10673:2015 điều 4.2.1.12: vượt thì đo lại)"),
        },
        new[]
        {
            "Danh mục mốc M1–M4 (đủ X, Y, H) đã có sẵn trong bản vẽ",
            "Sổ đo máy toàn đạc \"<tên tệp demo>" + " So do DC.gsi\" (Leica GSI-16) cùng thư mục: đường chuyền M1 – DC1 – DC2 – DC3 – M2",
        });
}
