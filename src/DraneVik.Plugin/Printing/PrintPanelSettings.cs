/*
 * Mutable property bag that PrintSession loads once and writes back through SaveSettings;
 * initializers give the starting values, and SharedProfileFolder only takes effect when the
 * profile store is rebuilt.
 */
namespace DraneVik.Plugin.Features.Printing;

using Logic;

/// <summary>Cấu hình nhập danh sách & lựa chọn bảng in (nhớ giữa các phiên).</summary>
public sealed class PrintPanelSettings
{
    /// <summary>
    /// No initializer, so it starts at the enum's default; PrintSession.ScanOptions passes it on as
    /// the scan order.
    /// </summary>
    public SheetOrder Order { get; set; }
    /// <summary>Cộng thêm các tờ vừa chọn vào danh sách, không xóa danh sách cũ.</summary>
    public bool AppendSelection { get; set; }
    /// <summary>Hồ sơ đang dùng.</summary>
    public string SelectedProfile { get; set; } = "PDF đúng khung (A3)";
    /// <summary>Quy tắc nhận khung học từ khung mẫu.</summary>
    public List<FrameRule> Rules { get; set; } = new();
    /// <summary>
    /// Both flags default to true and go unchanged into ScanOptions, so a scan covers Model and
    /// layouts unless turned off.
    /// </summary>
    public bool IncludeModel { get; set; } = true;
    public bool IncludeLayouts { get; set; } = true;
    public string PrinterDevice { get; set; } = "";
    /// <summary>Thư mục hồ sơ dùng chung cả phòng: mọi *.json trong đó hiện thành hồ sơ mẫu trên máy này.</summary>
    public string SharedProfileFolder { get; set; } = "";

    /// <summary>
    /// Chỉnh sửa nhanh chưa lưu, nhớ riêng cho từng hồ sơ.
    /// </summary>
    public Dictionary<string, PrintProfile> Overrides { get; set; } = new();
}
