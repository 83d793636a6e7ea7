/*
 * Builds the data and text for survey lesson TD1: the control-mark list, the tab-separated mark
 * file, the 22 road-edge detail points and their comma file, and the LessonDef with its six steps.
 * Marks and DetailPoints compute values from DemoData. Each *FileText method calls its list
 * builder again and formats numbers through F, so the file text always matches the computed lists.
 * Heights of the extra marks and detail points come from SurveyLesson2Data.GroundZ, so both
 * lessons read the same demo ground points. The methods keep no state and can be called in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Learning.Logic;

/// <summary>
/// Bài Trắc địa kỳ 1. Các bước: nhập tệp mốc khống chế vào danh mục mốc và bổ sung cao độ còn
/// thiếu. Sau đó phun điểm chi tiết từ tệp XYZ, ghi toạ độ có đánh số, lập bảng toạ độ và xuất
/// danh mục mốc ra tệp. Nội dung tệp mốc và tệp điểm chi tiết được sinh từ bộ số liệu demo.
/// </summary>
public static class SurveyLesson1Def
{
    public const string Key = "TD1";

    /// <summary>Hậu tố tệp mốc cạnh tệp demo — ghép <c>TenTepDemo + " Moc.txt"</c>.</summary>
    public const string MarkFileSuffix = " Moc.txt";

    /// <summary>Hậu tố tệp điểm chi tiết XYZ cạnh tệp demo.</summary>
    public const string DetailFileSuffix = " Diem chi tiet.txt";

    /// <summary>Mốc để trống cao độ trong tệp mốc — bài tập đối chiếu với bản vẽ.</summary>
    public const string MissingHeightMark = "M4";

    public const int MinNumbered = 4;
    public const string TableTagHead = "KL_BANG|BẢNG TOẠ ĐỘ";

    /// <summary>Mốc khống chế của bộ số liệu demo cùng hai điểm GPS-1 và TC1. Cao độ hai điểm
    /// này bằng mặt đất tại đó + 0.2, làm tròn mm.</summary>
    public static List<ControlPoint> Marks(DemoData d)
    {
        // The demo control marks come first, in DemoData order, and keep their own Z as H. That
        // order becomes the row order of the mark file.
        var marks = d.Control.Select(c => new ControlPoint
        {
            Name = c.Name, N = c.North, E = c.East, H = c.Z,
            Kind = "Đường chuyền", Note = "Mốc bê tông",
        }).ToList();
        // GroundZ takes (east, north), so the easting is passed first here even though the mark
        // stores N before E.
        marks.Add(new ControlPoint
        {
            Name = "GPS-1", N = 2316195.000, E = 432680.000,
            H = Math.Round(SurveyLesson2Data.GroundZ(d, 432680.000, 2316195.000) + 0.2, 3),
            Kind = "Nhà nước", Note = "Điểm GNSS",
        });
        marks.Add(new ControlPoint
        {
            Name = "TC1", N = 2315620.000, E = 433245.000,
            H = Math.Round(SurveyLesson2Data.GroundZ(d, 433245.000, 2315620.000) + 0.2, 3),
            Kind = "Thủy chuẩn", Note = "Mốc thủy chuẩn",
        });
        return marks;
    }

    /// <summary>Nội dung tệp mốc (phân cách tab): dòng chú giải, dòng tiêu đề, rồi mỗi mốc một
    /// dòng. Mốc <see cref="MissingHeightMark"/> để trống cao độ.</summary>
    public static string MarkFileText(DemoData d)
    {
        // The mark file has one comment line, then a header, then one row per mark. Each row ends
        // in CRLF.
        var sb = new StringBuilder();
        sb.Append("# ZALDELIA CAD - SO LIEU DE HOC (DA AN DANH, KHONG PHAI TOA DO THAT). "
            + "Danh muc moc khong che moong demo, VN-2000 gia: X = Bac, Y = Dong\r\n");
        sb.Append("Ten\tX\tY\tH\tLoai\tGhiChu\r\n");
        foreach (var c in Marks(d))
        {
            // Columns are name, N, E, H, kind, note, so file X is northing and Y is easting. H is
            // written empty for MissingHeightMark, even when that mark has a height, and for any
            // mark whose H is null.
            sb.Append(c.Name).Append('\t').Append(F(c.N)).Append('\t').Append(F(c.E)).Append('\t')
                .Append(c.Name == MissingHeightMark || c.H == null ? "" : F(c.H.Value)).Append('\t')
                .Append(c.Kind).Append('\t').Append(c.Note).Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>Điểm chi tiết hai mép tuyến đường: 11 vị trí dọc trục tuyến, mỗi vị trí một điểm
    /// lệch 4 m về mỗi phía. H = mặt đất + 0.15, làm tròn mm.</summary>
    public static List<DemoPoint> DetailPoints(DemoData d)
    {
        // L is the length of the vector (300, 90), so (ux, uy) is a unit vector along the road
        // axis.
        double L = Math.Sqrt(98100.0);
        double ux = 300.0 / L, uy = 90.0 / L;
        var pts = new List<DemoPoint>();
        int set = 0;
        // i runs from 0 to 10 inclusive, giving 11 stations at s = 0, L/10, …, L, both axis ends
        // included. That yields 22 points, the count quoted in the lesson text.
        for (int i = 0; i <= 10; i++)
        {
            double s = L * i / 10.0;
            // ex is the easting and er the northing on the axis. The axis runs from (E 432180, N
            // 2315240) to (E 432480, N 2315330).
            double ex = 432180.0 + ux * s, er = 2315240.0 + uy * s;
            // (-uy, ux) is the unit normal to the axis. sd = -1 and sd = +1 place points 4 m to
            // either side, so odd-numbered CT points lie on one edge and even-numbered ones on the
            // other.
            foreach (int sd in new[] { -1, 1 })
            {
                double e = Math.Round(ex - uy * 4.0 * sd, 3);
                double r = Math.Round(er + ux * 4.0 * sd, 3);
                // The pre-increment numbers the points CT1 to CT22 in generation order. Every
                // point gets code "MD".
                pts.Add(new DemoPoint($"CT{++set}", e, r,
                    Math.Round(SurveyLesson2Data.GroundZ(d, e, r) + 0.15, 3), "MD"));
            }
        }
        return pts;
    }

    public static string DetailFileText(DemoData d)
    {
        var sb = new StringBuilder();
        sb.Append("# ZALDELIA CAD - SO LIEU DE HOC (DA AN DANH, KHONG PHAI TOA DO THAT). "
            + "Diem do chi tiet 2 mep tuyen duong, VN-2000 gia: X = Bac, Y = Dong\r\n");
        // Columns are name, N, E, Z, code. This order matches the column mapping c1 to c5 given in
        // the "phundiem" step text.
        sb.Append("STT,X,Y,Z,Ma\r\n");
        foreach (var p in DetailPoints(d))
            sb.Append(p.Name).Append(',').Append(F(p.North)).Append(',').Append(F(p.East))
              .Append(',').Append(F(p.Z)).Append(',').Append(p.Code).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Always three decimals with the invariant culture. A comma-decimal locale would otherwise
    /// change the numbers written into both files.
    /// </summary>
    static string F(double v) => v.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The step texts hard-code counts that must stay in step with the data. "6 mốc" holds only
    /// while DemoData has four control marks plus GPS-1 and TC1, and "22 điểm" equals 11 stations ×
    /// 2 sides. The M4 height 7.92 is also literal in the text, while the mark name comes from
    /// MissingHeightMark.
    /// </summary>
    public static readonly LessonDef Lesson = new(Key, "Trắc địa", 1,
        "Mốc khống chế, phun điểm, toạ độ",
        "Trên moong demo có 4 mốc khống chế vẽ sẵn (chỉ ký hiệu, CHƯA có trong danh mục mốc của bản vẽ). "
        + "Nhập tệp mốc vào danh mục mốc, đối chiếu và bổ sung cao độ còn thiếu, phun điểm đo chi tiết từ tệp XYZ, "
        + "ghi toạ độ có đánh số, lập bảng toạ độ rồi xuất danh mục ra tệp cho máy đo. "
        + "Cuối bài so số mốc, số điểm, toạ độ với đáp số của bộ số liệu.",
        20,
        new LessonStep[]
        {
            new("nhapmoc", "Nhập tệp mốc vào danh mục mốc", "ZALDELIA_TD_NHAPMOC",
                "Nhập 6 mốc khống chế (M1–M4, GPS-1, TC1) từ tệp mốc cạnh tệp demo vào danh mục mốc — danh mục lưu "
                + "ngay trong bản vẽ, các lệnh Trắc địa khác lấy mốc từ đây.",
                $"Hộp chọn tệp: vào thư mục Documents\\ZALDELIA CAD Demo, chọn tệp cùng tên tệp demo, đuôi \"{MarkFileSuffix.Trim()}\""
                + " → hộp hỏi báo \"Đọc được 6 mốc…\" → Có / Yes (nhập vào danh mục và vẽ ký hiệu mốc). Bảng ZALDELIA bên trái hiện danh mục 6 mốc.",
                "td.moc", 1,
                Cite: "TCVN 10673:2015 điều 3.3: công tác trắc địa mỏ dùng hệ toạ độ quốc gia VN-2000 — tệp mốc ghi X = Bắc, Y = Đông"),
            new("danhmuc", $"Đối chiếu danh mục, bổ sung cao độ mốc {SurveyLesson1Def.MissingHeightMark}", "ZALDELIA_TD_MOC",
                $"Tệp mốc ghi thiếu cao độ mốc {SurveyLesson1Def.MissingHeightMark}. Đối chiếu với sơ đồ mốc trên bản vẽ (chữ \"{SurveyLesson1Def.MissingHeightMark}  +7.92\" cạnh tam giác mốc góc tây bắc tờ) rồi sửa mốc {SurveyLesson1Def.MissingHeightMark} trong danh mục.",
                $"Bảng ZALDELIA (Danh mục mốc): chọn dòng {SurveyLesson1Def.MissingHeightMark} (cột H trống) → nút Sửa → ô \"H (m, có thể trống)\" gõ 7.92 → Lưu.",
                "td.moc", 3,
                Cite: "TCVN 10673:2015 điều 13.1: danh mục toạ độ là tài liệu gốc, có người lập, người kiểm tra — mốc thiếu số phải bổ sung từ hồ sơ gốc, không đoán"),
            new("phundiem", "Phun điểm đo chi tiết XYZ", "ZALDELIA_LT_NHAPDIEM",
                "Phun 22 điểm đo chi tiết hai mép tuyến đường (tệp XYZ của máy đo) lên bản vẽ thành điểm cos có cao độ.",
                $"Hộp chọn tệp mở sẵn thư mục demo → chọn tệp đuôi \"{SurveyLesson1Def.DetailFileSuffix.Trim()}\""
                + " (KHÔNG chọn tệp .txt cùng tên tệp demo — đó là điểm kỳ 2 của bài Khối lượng) → hộp \"Nhập điểm máy đo\" báo 22 điểm, "
                + "Cột: Tên=c1, X (Bắc)=c2, Y (Đông)=c3, Z=c4, Mã=c5 → Không (chỉ vẽ, không tạo bề mặt).",
                "lt.bemat",
                Cite: "TCVN 10673:2015 điều 5.2.2.2: sai số trung phương độ cao điểm mia ≤ ±0,2 m"),
            new("ghitoado", "Ghi toạ độ 4 mốc có đánh số", "ZALDELIA_TD_GHITOADO",
                "Ghi toạ độ (X, Y, H có đường dẫn) cho 4 mốc M1–M4, mỗi điểm có số thứ tự khoanh tròn để lập bảng toạ độ.",
                "Gõ Danhso → Co → tiền tố: - (không tiền tố) → số bắt đầu: Enter → Nhan. Rồi gõ tên mốc M1 → Enter (tự đặt chữ chéo lên phải); "
                + "lặp lại M2, M3, M4; Enter để kết thúc → hỏi \"Chèn bảng toạ độ…?\" → Khong (bước 5 lập bảng từ danh mục).",
                "td.moc", 2,
                Cite: "Bản đồ mỏ thể hiện mốc trắc địa kèm toạ độ (TCVN 10673:2015 điều 5.2.4.3)"),
            new("bangtoado", "Lập bảng toạ độ danh mục mốc", "ZALDELIA_TD_BANGTOADO",
                "Chèn bảng toạ độ (STT, tên điểm, X, Y, H) của cả danh mục mốc vào bản vẽ.",
                "Lấy điểm từ: Danhmuc (Enter) → bấm điểm chèn bảng (góc trên trái) vào chỗ trống dưới khung Đề bài, bên phải tờ bản đồ.",
                "td.moc", 2,
                Cite: "TCVN 10673:2015 điều 13.1: danh mục toạ độ lưu trữ suốt quá trình hoạt động của mỏ"),
            new("xuatmoc", "Xuất danh mục mốc ra tệp cho máy đo", "ZALDELIA_TD_XUATMOC",
                "Xuất danh mục mốc ra tệp TXT / CSV (nạp vào máy toàn đạc làm điểm trạm, điểm định hướng) — hoặc KML để xem trên Google Earth.",
                "Hộp lưu tệp: PHẢI vào thư mục Documents\\ZALDELIA CAD Demo (cạnh tệp demo — lưu chỗ khác thì bước không được nhận), tên tùy ý (vd \"Danh mục mốc\"), kiểu Văn bản tab (*.txt) → Save.",
                "td.moc", 2,
                Cite: "TCVN 10673:2015 điều 13.1: số liệu gốc không sửa — chuyển cho máy đo bằng tệp xuất từ danh mục, không gõ lại tay"),
        },
        Given: new[] { "Tệp mốc \"<tên tệp demo> Moc.txt\" (6 mốc: Tên, X, Y, H, Loại, Ghi chú — X = Bắc) cùng thư mục",
            "Tệp điểm đo chi tiết \"<tên tệp demo> Diem chi tiet.txt\" (22 điểm STT, X, Y, Z, mã) cùng thư mục" });
}
