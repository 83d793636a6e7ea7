using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Kết quả tính burden cho một lỗ.</summary>
public sealed record BurdenResult(
    BurdenHole Hole,
    /// <summary>True = lỗ trước.</summary>
    bool Front,
    double? C,
    /// <summary>W tâm→chân tại điểm Wgeo (trùng kích thước bàn; informational).</summary>
    double? Wct,
    /// <summary>Z chân (m) tại Wgeo.</summary>
    double? ToeZ,
    /// <summary>Chiều cao cột cho viz: trước = Z miệng − Z chân; trong = ĐỘ DÀI DỌC LỖ (H/sin α) — cùng hàm NHoColumn với KL nổ.</summary>
    double? H,
    double? FaceAngle,
    /// <summary>Bề rộng Wgeo (m): ngưỡng giới hạn = Wmax (đã đồng thuận phòng nổ).</summary>
    double? WGeo,
    /// <summary>Bề rộng đi lên/xuống mặt Wface tại Z chân (m) = C/cosα; giới hạn = FaceRefWidth: trước 2·W, trong W.</summary>
    double? WFace,
    /// <summary>Bề rộng Wface tại Z mặt trước (m).</summary>
    double? WFaceZ,
    (double X, double Y)? ToePoint,
    /// <summary>Hướng đọc Wgeo tại chân (đỉnh cuối hàng trước) — informational.</summary>
    (double X, double Y) AxisAtToe,
    /// <summary>Đạt nếu HAI giới hạn đều qua (Wbase&gt;Wlimit vi phạm):
    /// Wgeo ≤ Wmax  VÀ  Wface ≤ FaceRefWidth (trước = 2·W, trong = W).</summary>
    bool? Pass,
    List<string> Issues)
{
    /// <summary>Verdict hiển thị (report + UI): null = lỗ trong "Hàng trong (không kiểm)" (quy tắc đồng thuận phòng nổ); có giới hạn nhưng thiếu số liệu = lý do không có số.</summary>
    public string Verdict => Pass is { } ok
        ? (ok ? "Đạt" : string.Join("; ", Issues))
        : (Front ? "Chưa nhập khoảng cho phép" : "Hàng trong (không kiểm)");
}
