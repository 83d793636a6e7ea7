namespace DraneVik.Plugin.Features.OpenPit;

// Kết quả dò nguồn polyline → layer xe COS — KHÔNG phụ thuộc AutoCAD.
// HandMoved/TextLayers mặc định 0: code dựng 6 tham số vẫn chạy.
/// <summary>Kết quả dò nguồn polyline → layer xe COS.</summary>
/// <param name="Checked">Tổng polyline đã dò.</param>
/// <param name="Updated">Đã sửa ↔ ghi layer.</param>
/// <param name="NoSource">Không layer/không ánh xạ.</param>
/// <param name="Conflict">Góc mâu thuẫn → KHÔNG chạm.</param>
/// <param name="Synced">Layer xe bị kéo tay đã chép lại cho khớp (Tot/Quan).</param>
/// <param name="Changed">Xe đổi hướng → tuyến con, KHÔNG sửa (chỉ Tot).</param>
/// <param name="HandMoved">Layer xe bị kéo tay khác tên nguồn → chỉ báo.</param>
/// <param name="TextLayers">Text trên layer polyline đi theo (3 lệnh cos).</param>
public readonly record struct CosUpdateResult(
    int Checked,
    int Updated,
    int NoSource,
    int Conflict,
    int Synced,
    int Changed,
    int HandMoved = 0,
    int TextLayers = 0);
