/*
 * Turns one frame and a print profile into a plan (sheet, scale and, for exact-frame output, a
 * crop window) or into a message saying why the frame is skipped. PaperFor and EffectiveMode are
 * shared by Describe, which labels a frame, and Make, which plans it, so the label and the plan
 * always use the same paper and mode. A null scale in a plan means the print is fitted to the
 * sheet.
 */
namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>
/// Quyết định khổ giấy, khổ in, tỉ lệ và vùng crop cho từng khung. Tỉ lệ là <b>mm giấy
/// trên MỘT đơn vị toạ độ bản vẽ</b> (mmPerUnit), không phải mẫu số tỉ lệ.
/// </summary>
public static class PagePlanner
{
    /// <summary>
    /// Giá trị PrintProfile.Paper nghĩa là chọn khổ theo khung.
    /// </summary>
    public const string AutoPaper = "auto";

    /// <summary>Cấu hình có chọn khổ giấy theo khung không.</summary>
    public static bool IsAutoPaper(PrintProfile profile) =>
        string.Equals(profile.Paper, AutoPaper, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Khổ giấy cho một khung.
    /// </summary>
    /// <remarks>
    /// Chế độ Auto lấy khổ của khung. Khổ "auto" lấy khổ của khung, trừ khi khổ đó
    /// không chắc chắn. Còn lại tìm khổ theo tên trong cấu hình.
    /// </remarks>
    public static PaperSize PaperFor(PlotFrame frame, PrintProfile profile)
    {
        // Khổ dự phòng khi khổ của khung không chắc chắn hoặc tên khổ không có trong danh sách.
        var fallback = PaperSizes.Find("A3")!;
        // In Auto mode the frame's own paper is used even when uncertain; only Describe marks that
        // with " ?".
        if (profile.PaperMode == PaperMode.Auto)
            return frame.Paper;
        // Outside Auto mode an "auto" paper name still follows the frame, but an uncertain frame
        // paper falls back to A3.
        if (IsAutoPaper(profile))
            return frame.PaperUncertain ? fallback : frame.Paper;
        
        // An unknown paper name also falls back to A3 instead of failing.
        return PaperSizes.Find(profile.Paper) ?? fallback;
    }

    /// <summary>
    /// Chế độ trang HIỆU DỤNG: "Đúng khung" chỉ áp khi xuất ra file,
    /// in giấy thì dùng khổ cố định.
    /// </summary>
    public static PaperMode EffectiveMode(PrintProfile profile, bool toFile) =>
        profile.PaperMode == PaperMode.ExactFrame && !toFile ? PaperMode.Fixed : profile.PaperMode;

    /// <summary>
    /// Như <see cref="EffectiveMode(PrintProfile,bool)"/>, thêm nhánh khung toàn bố cục:
    /// khung toàn bố cục dùng pagesetup của bố cục thì không in "Đúng khung" mà dùng khổ cố định.
    /// </summary>
    public static PaperMode EffectiveMode(PlotFrame frame, PrintProfile profile, bool toFile) =>
        EffectiveMode(profile, toFile) == PaperMode.ExactFrame
            && frame.IsWholeLayout && profile.UseLayoutPageSetup
            ? PaperMode.Fixed
            : EffectiveMode(profile, toFile);

    /// <summary>
    /// Chuỗi mô tả khổ giấy của một khung theo chế độ trang hiệu dụng.
    /// </summary>
    /// <remarks>
    /// Chế độ Auto thêm " ?" khi khổ của khung không chắc chắn.
    /// </remarks>
    public static string Describe(PlotFrame frame, PrintProfile profile, bool toFile)
    {
        var paper = PaperFor(frame, profile);
        // The exact-frame label computes the page size again and rounds it to whole millimetres; a
        // frame with a non-positive side makes it throw.
        return EffectiveMode(frame, profile, toFile) switch
        {
            PaperMode.ExactFrame => $"Đúng khung {PageLayout.ExactPage(frame.Bounds.Width, frame.Bounds.Height, paper.ShortMm).Width:0} x {PageLayout.ExactPage(frame.Bounds.Width, frame.Bounds.Height, paper.ShortMm).Height:0} mm",
            PaperMode.Auto => paper.Name + (frame.PaperUncertain ? " ?" : ""),
            _ => paper.Name,
        };
    }

    /// <summary>
    /// Sheet to use, mm-per-unit scale or null to fit the sheet, crop window only for exact-frame
    /// output, and the paper name to show.
    /// </summary>
    public sealed record Plan(MediaInfo Media, double? MmPerUnit, CropBox? Crop, string PaperName);

    /// <summary>
    /// Lập kế hoạch in cho một khung.
    /// </summary>
    /// <remarks>
    /// "Đúng khung": trang bằng khung, chọn khổ in nhỏ nhất chứa được trang và crop căn giữa.
    /// Còn lại: khổ in khớp khổ giấy; tỉ lệ cố định (nếu có) phải cho bản in lọt khổ in.
    /// Trả lý do bỏ qua khi không in được.
    /// </remarks>
    public static (Plan? Plan, string? Skip) Make(
        PlotFrame frame, PrintProfile profile, IReadOnlyList<MediaInfo> media, bool toFile)
    {
        var paper = PaperFor(frame, profile);
        // Exact-frame mode gets here only for file output, and never for a whole-layout frame that
        // uses the layout's page setup.
        if (EffectiveMode(frame, profile, toFile) == PaperMode.ExactFrame)
        {
            var (pageWidth, pageHeight, exactMmPerUnit) = PageLayout.ExactPage(
                frame.Bounds.Width, frame.Bounds.Height, paper.ShortMm);
            // Here the page size picks the sheet, not the paper name; a 594 x 297 page takes the
            // smallest sheet whose printable area holds it.
            var m = PageLayout.ChooseContaining(media, pageWidth, pageHeight);
            if (m is null)
            {
                var tag = $"{pageWidth:0} x {pageHeight:0} mm";
                return (null, $"tờ #{frame.Number}: trang {tag} lớn hơn mọi khổ giấy của máy in");
            }
            // The paper name becomes the page size, such as "594x297", and the exact scale is kept
            // so that the frame fills the page.
            return (new Plan(m, exactMmPerUnit, PageLayout.CenteredCrop(m, pageWidth, pageHeight), $"{pageWidth:0}x{pageHeight:0}"), null);
        }

        // The other modes need a sheet of the paper's own size, preferring the forced orientation
        // or else the frame's.
        var chosen = PageLayout.FindMedia(
            media, paper, PageLayout.WantLandscape(frame.IsLandscape, profile.Orientation));
        // The frame is skipped when no sheet matches the paper within the size tolerance.
        if (chosen is null)
            return (null, $"tờ #{frame.Number}: máy in không có khổ {paper.Name}");

        // Khung toàn bố cục luôn in vừa khổ; tỉ lệ cố định chỉ áp cho khung thường.
        double? mmPerUnit = profile.ScaleMode == ScaleMode.Fixed && !frame.IsWholeLayout
            ? profile.FixedScaleMmPerUnit
            : null;
        // Only a fixed scale is checked; a plan without a scale fits the sheet by itself. The
        // check uses the frame's own orientation, not the forced one.
        if (mmPerUnit is double scale
            && !PageLayout.FitsAtScale(chosen, frame.Bounds.Width, frame.Bounds.Height,
                frame.IsLandscape, scale, out var wMm, out var hMm))
        {
            // The message quotes the profile's scale denominator, while the check itself used
            // FixedScaleMmPerUnit.
            var why = $"ở tỉ lệ 1:{profile.ScaleDenominator:0.##} bản in {wMm:0} x {hMm:0} mm vượt khổ {paper.Name} " +
                      $"(in được {chosen.PrintableWidth:0} x {chosen.PrintableHeight:0} mm)"
                      + " — chọn khổ to hơn, tỉ lệ nhỏ hơn hoặc \"Vừa khổ giấy\"";
            return (null, $"tờ #{frame.Number}: {why}");
        }
        // The crop is null here, so the whole sheet is used.
        return (new Plan(chosen, mmPerUnit, null, paper.Name), null);
    }
}
