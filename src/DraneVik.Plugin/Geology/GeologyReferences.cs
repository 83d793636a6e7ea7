/*
 * Supplies the geology reference material as fixed data. Clauses() builds the method clauses: the
 * borehole text-file layout, curved-hole trajectory, projection onto the section line, reading
 * sections that are already drawn, and seam hits. Topics() builds the topics that group steps,
 * clause keys and command names. A topic points to a clause only through the key strings in its
 * Clauses array, so a clause key and every topic that lists it must be renamed together. Both
 * methods build new arrays on every call and keep no state.
 */
namespace DraneVik.Plugin.Features.Geology;

using System.Collections.Generic;
using DraneVik.Plugin.Core.Reference;

/// <summary>
/// Địa chất: mặt cắt địa chất theo tuyến và nội suy vỉa từ số liệu lỗ khoan TXT.
/// </summary>
public static class GeologyReferences
{
    /// <summary>
    /// Domain label shared by every topic below, so all of them group under one heading value;
    /// changing it moves all three topics together.
    /// </summary>
    private const string D = "Địa chất";

    /// <summary>
    /// Returns a fresh array of clauses on each call; the first string of each entry ("dc.section"
    /// and the others) matches the keys that topics quote. In the trajectory clause, a 10 m depth
    /// step with mean inclination 30° and mean azimuth 90° gives ΔX = 10·0.5·cos 90° = 0, ΔY = 5
    /// and ΔZ = −8.66, so the point moves east and 8.66 m down. In the section clause, A = (0, 0),
    /// B = (100, 0) and P = (30, 10) give t = 0.3, S = Σ l_j + 30 and d = 10, positive because P
    /// lies left of the line direction.
    /// </summary>
    public static IEnumerable<RefClause> Clauses() => new[]
    {
        R.Practice("dc.lkfile", "Định dạng tệp lỗ khoan txt của phòng (theo số liệu lỗ khoan mẫu)",
            "Tệp số liệu lỗ khoan",
            "Mỗi tệp một lỗ khoan. Dòng 1: tên · X (Bắc) · Y (Đông) · cao độ miệng. Các dòng lớp: "
            + "chiều sâu nóc lớp · độ lệch · phương vị lệch · mã nham thạch · tên vỉa. Dòng số liệu cuối là "
            + "đáy lỗ khoan. Sau dòng #: các cặp góc dốc · chiều sâu đo.",
            table: new[] { new[] { "Cột", "Dòng 1", "Dòng lớp", "Sau dòng #" },
                new[] { "1", "Tên lỗ khoan", "Chiều sâu nóc lớp (m)", "Góc dốc (°)" },
                new[] { "2", "X (Bắc)", "Độ lệch (°)", "Chiều sâu đo (m)" },
                new[] { "3", "Y (Đông)", "Phương vị lệch (°)", "" },
                new[] { "4", "Cao độ miệng (m)", "Mã nham thạch", "" },
                new[] { "5", "", "Tên vỉa (nếu thuộc vỉa)", "" } },
            note: "Thứ tự X / Y và đáy = dòng cuối theo anh chốt 22/10/2026; có ô đổi X ↔ Y khi nhập. "
                + "Đơn vị độ lệch / phương vị (độ) theo số liệu mẫu — chờ phòng xác nhận."),
        R.Practice("dc.trajectory", "Thông lệ khảo sát quỹ đạo lỗ khoan — phương pháp góc trung bình",
            "Toạ độ thân lỗ khoan cong",
            "Giữa hai dòng số liệu liền nhau lấy trung bình độ lệch và phương vị (phương vị trung bình "
            + "theo vectơ, đúng khi qua 0° / 360°), cộng dồn từ miệng lỗ khoan.",
            formulas: new[] { R.F("ΔX = ΔL · sin Ī · cos Ā", "", ("ΔL", "hiệu chiều sâu hai dòng liền nhau (m)"), ("Ī", "độ lệch trung bình (so với phương thẳng đứng, °)"), ("Ā", "phương vị trung bình (°)")),
                R.F("ΔY = ΔL · sin Ī · sin Ā"),
                R.F("ΔZ = −ΔL · cos Ī", "", ("X, Y, Z", "Bắc, Đông, cao độ")) },
            note: "Bỏ tick \"Tính lỗ khoan cong\" thì coi lỗ khoan thẳng đứng: Z = Z miệng − chiều sâu."),
        R.Practice("dc.section", "Bố cục mặt cắt địa chất theo bản vẽ của phòng (nghiên cứu 05: V11, bảng chỉ dẫn)",
            "Chiếu lỗ khoan lên tuyến, nối vỉa, diện tích",
            "Điểm thân lỗ khoan chiếu vuông góc lên đoạn tuyến gần nhất; thước cao độ hai bên bước 20 m. "
            + "Nối vỉa giữa các lỗ khoan là nội suy địa chất: người làm tự vẽ SPLINE vách / trụ (như bản vẽ "
            + "của phòng); ZALDELIA tô vùng bấm và tính diện tích.",
            formulas: new[] { R.F("S = Σ l_j + t · l_i,   t = ((P − A)·(B − A)) / |B − A|²  (kẹp 0…1)", "",
                    ("A, B", "hai đầu đoạn tuyến gần điểm P nhất"), ("Σ l_j", "chiều dài các đoạn trước")),
                R.F("d = |P − (A + t(B − A))|,   dấu dương khi P bên trái hướng tuyến"),
                R.F("S_vùng = A_bản vẽ / k", "", ("A_bản vẽ", "diện tích mảng tô trên bản vẽ (đơn vị bản vẽ = m)"), ("k", "hệ số phóng đứng của mặt cắt")) },
            note: "Tự nối vỉa (tùy chọn, mặc định tắt) chỉ là bản nháp: SPLINE qua điểm gặp vỉa ở lỗ khoan, "
                + "người làm uốn lại."),
        R.Practice("dc.mcsan", "Nhận mặt cắt địa chất vẽ sẵn (kế hoạch 22 mục 8.4, bản vẽ V11)",
            "Thước cao độ, hệ tuyến, lý trình",
            "Số thước cao độ ở mép khung hồi quy theo bình phương nhỏ nhất sau khi bỏ điểm lạc (thử mọi "
            + "cặp điểm, giữ đường có nhiều điểm khớp nhất); phóng đứng lệch ≤ 3 % so với 1 / 2 / 2,5 / 4 / "
            + "5 / 10 thì lấy tròn. Tuyến cùng tên trên bình đồ gom theo họ tên (C, XB, Z, số La Mã…) và "
            + "hướng (lệch ≤ 15°).",
            formulas: new[] { R.F("y = A + k·z", "", ("y", "tung độ chữ số thước trên bản vẽ"), ("z", "cao độ ghi trên thước (m)"), ("k", "phóng đứng")),
                R.F("L_i = (M_{i+1} − M_i) · n", "", ("M", "trung điểm tuyến trên bình đồ"), ("n", "pháp tuyến đơn vị của hướng chung hệ tuyến")) },
            note: "Vị trí chữ số thước lệch vạch nửa cỡ chữ chỉ làm lệch cao độ tuyệt đối (A), không ảnh hưởng "
                + "diện tích / khối lượng. Tuyến không song song: lý trình đo tại trung điểm."),
        R.Practice("dc.seamhit", "Thông lệ: vỉa gặp trong lỗ khoan", "Chiều dày vỉa theo thân lỗ khoan",
            "Các lớp liền nhau cùng tên vỉa gộp thành một lần gặp vỉa (kể cả lớp kẹp). Chiều dày than là "
            + "tổng các lớp có mã đánh dấu THAN trong bảng mã.",
            formulas: new[] { R.F("m_lỗ = H_trụ − H_vách", "", ("H_vách, H_trụ", "chiều sâu (theo thân lỗ) gặp vách, trụ vỉa (m)")),
                R.F("m_than = Σ m_i (lớp mã than)") },
            note: "Chưa quy về chiều dày thật theo góc dốc vỉa và độ lệch lỗ khoan — làm ở kế hoạch 22 đợt C."),
    };

    /// <summary>
    /// Returns new topic objects on each call. Steps are display text, while Clauses and Commands
    /// are key lists, so renaming a clause key or a command needs matching edits here. The volume
    /// topic picks its formula by area ratio. S1 = 60 and S2 = 100 give 0.6 ≤ 2/3, so with h = 50
    /// the frustum rule gives V = 50/3 · (160 + √6000) ≈ 3957.7. S1 = 80 and S2 = 100 give 0.8, so
    /// V = 50/2 · 180 = 4500. Section areas divide the hatch area by the vertical factor: 200
    /// drawing units at k = 2 give 100 m².
    /// </summary>
    public static IEnumerable<RefTopic> Topics() => new[]
    {
        new RefTopic { Key = "dc.matcat", Domain = D, Title = "Mặt cắt địa chất theo tuyến",
            Summary = "Chiếu lỗ khoan lên tuyến theo quỹ đạo, nối vách / trụ vỉa, diện tích vỉa trên mặt cắt.",
            Steps = new[] {
                "Lấy lỗ khoan có điểm thân lỗ gần tuyến nhất cách tuyến ≤ D; mỗi điểm quỹ đạo chiếu vuông góc lên tuyến (S dọc tuyến, cao độ giữ nguyên).",
                "Người làm địa chất tự vẽ SPLINE vách / trụ qua điểm vách / trụ trên trục lỗ khoan (nội suy theo hiểu biết vỉa); tô nham thạch bằng cách bấm vào trong vùng.",
                "Diện tích vùng trên mặt cắt = diện tích mảng tô chia hệ số phóng đứng.",
            },
            Clauses = new[] { "dc.section", "dc.trajectory", "dc.seamhit" },
            Commands = new[] { "ZALDELIA_DC_MATCAT", "ZALDELIA_DC_TONHAMTHACH", "ZALDELIA_DC_CAPNHATMC" } },
        new RefTopic { Key = "dc.klvia", Domain = D, Title = "Khối lượng vỉa / nham thạch giữa các mặt cắt địa chất",
            Summary = "Diện tích từng vỉa / nhóm đã tô trên các mặt cắt liền nhau → khối lượng (chóp cụt / trung bình cộng), tấn theo tỷ trọng bảng mã.",
            Steps = new[] {
                "Diện tích mỗi vỉa / nhóm trên từng mặt cắt = tổng các vùng tô cùng tên (đã bỏ phóng đứng).",
                "Khoảng cách giữa 2 mặt cắt = hiệu lý trình tuyến của hệ tuyến ZALDELIA.",
                "S nhỏ / S lớn ≤ 2/3 → chóp cụt V = h/3 · (S1 + S2 + √(S1·S2)); > 2/3 → trung bình cộng V = h/2 · (S1 + S2) — cùng quy tắc TT 34/2018/TT-BCT Điều 12.1c (văn bản quy định cho đất đá bóc). Vỉa chỉ có ở một mặt cắt: V = S/3 · h.",
                "Tấn = V × tỷ trọng của mã nham thạch (bảng mã). Căn cứ tính trữ lượng than của phòng: chưa có — chờ anh cung cấp văn bản và mẫu bảng.",
            },
            Clauses = new[] { "tt34.12", "dc.section", "dc.mcsan" },
            Commands = new[] { "ZALDELIA_DC_KLVIA" } },
    new RefTopic {
      Key = "dc.lokhoan", Domain = D, Title = "Lỗ khoan: dự án, tệp txt, bình đồ",
            Summary = "Nhập tệp txt lỗ khoan vào dự án (.thgdc cạnh bản vẽ), kiểm số liệu, lỗ khoan cong, vỉa gặp, vẽ lên bình đồ.",
            Steps = new[] {
                "Đọc tệp txt theo định dạng của phòng; báo từng dòng không đọc được, chiều sâu không tăng, thiếu mã, mã không có trong bảng mã, trùng tên.",
                "Toạ độ thân lỗ khoan cong theo phương pháp góc trung bình; đáy = dòng số liệu cuối.",
                "Vỉa gặp: lớp liền nhau cùng tên vỉa; chiều dày theo lỗ và chiều dày than.",
                "Vẽ lên bình đồ: ký hiệu, POINT ở cao độ miệng, tên, cao độ miệng / đáy, vết lỗ cong, vỉa gặp.",
            },
            Clauses = new[] { "dc.lkfile", "dc.trajectory", "dc.seamhit" },
            Commands = new[] { "ZALDELIA_DC_LOKHOAN", "ZALDELIA_DC_VELK", "ZALDELIA_DC_BANGMA" } },
    };
}
