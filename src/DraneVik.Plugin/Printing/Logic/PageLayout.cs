/*
 * Picks and positions the printer sheet for one frame, all in millimetres. FindMedia matches a
 * sheet to a paper size by its long and short sides, however the printer lists its orientation.
 * FitsAtScale checks a fixed-scale print against that sheet's printable area. The exact-frame path
 * runs ExactPage, then ChooseContaining, then CenteredCrop, each taking the page size from the
 * step before. No state is kept, so calls can come in any order.
 */
namespace DraneVik.Plugin.Features.Printing.Logic;

using System.Linq;

/// <summary>
/// Tính khổ in, độ lọt ở tỉ lệ cho trước và vùng crop cho từng khung in.
/// </summary>
public static class PageLayout
{
    /// <summary>
    /// Sai số (mm) cho phép khi so kích thước khổ in với chiều dài/ngắn của khổ giấy.
    /// </summary>
    private const double SizeTolerance = 1.5;

    /// <summary>Hướng giấy của một khung: ép ngang/dọc theo cấu hình, còn lại theo hướng khung.</summary>
    public static bool WantLandscape(bool frameLandscape, PaperOrientation orientation) => orientation switch
    {
        PaperOrientation.Landscape => true,
        PaperOrientation.Portrait => false,
        _ => frameLandscape,
    };

    /// <summary>
    /// Khổ in của máy in trùng cả hai chiều với khổ giấy (trong sai số <see cref="SizeTolerance"/>).
    /// </summary>
    /// <remarks>
    /// Ưu tiên khổ in cùng hướng mong muốn, rồi khổ có tổng lề nhỏ hơn.
    /// Trả null khi máy in không có khổ nào khớp.
    /// </remarks>
    public static MediaInfo FindMedia(IEnumerable<MediaInfo> media, PaperSize paper, bool landscape) =>
        media
            .Where(m => Math.Abs(Math.Max(m.Width, m.Height) - paper.LongMm) <= SizeTolerance
                     && Math.Abs(Math.Min(m.Width, m.Height) - paper.ShortMm) <= SizeTolerance)
            .OrderBy(m => m.IsLandscape == landscape ? 0 : 1)
            .ThenBy(m => Math.Round(m.MarginSum, 1))
            .FirstOrDefault();

    /// <summary>
    /// Khung ở tỉ lệ cho trước có lọt vùng in được của khổ in không. <paramref name="mmPerUnit"/> là
    /// <b>mm giấy trên một đơn vị toạ độ bản vẽ</b>, <b>không</b> phải mẫu số tỉ lệ in.
    /// </summary>
    /// <returns>Có lọt không, và kích thước bản in để nói cho người dùng biết vì sao không lọt.</returns>
    public static bool FitsAtScale(MediaInfo m, double frameWidth, double frameHeight,
        bool frameLandscape, double mmPerUnit, out double printWidth, out double printHeight)
    {
        // Both sides are converted to paper millimetres with the same factor; for example, a 400 x
        // 277 unit frame at 1 mm per unit prints as 400 x 277 mm.
        printWidth = frameWidth * mmPerUnit;
        printHeight = frameHeight * mmPerUnit;
        // Nếu hướng khổ in trùng với hướng khung thì cạnh bản in khớp thẳng với cạnh khổ in, khác nhau thì xoay 2 cạnh
        var width = m.IsLandscape == frameLandscape ? printWidth : printHeight;
        // When the sheet and the frame face different ways, the sides are swapped, so a landscape
        // frame on a portrait sheet has its height compared with the printable width.
        var height = m.IsLandscape == frameLandscape ? printHeight : printWidth;
        // The 0.5 mm slack lets a print equal to the printable area, up to rounding, count as
        // fitting; the out sizes stay unswapped for messages.
        return width <= m.PrintableWidth + 0.5 && height <= m.PrintableHeight + 0.5;
    }

    /// <summary>
    /// Kích thước trang ĐÚNG BẰNG KHUNG: chiều ngắn khung = chiều ngắn khổ giấy,
    /// giữ nguyên tỉ lệ cạnh, đổi ra mm.
    /// </summary>
    /// <returns>Kích thước trang (mm) và số mm giấy trên một đơn vị toạ độ.</returns>
    public static (double Width, double Height, double MmPerUnit) ExactPage(
        double frameWidth, double frameHeight, double shortSideMm)
    {
        var shortSide = Math.Min(frameWidth, frameHeight);
        // A zero or negative side would divide by zero or give a negative scale, so it throws
        // instead; Describe and Make pass this exception on.
        if (shortSide <= 0)
            throw new ArgumentException("Kích thước khung phải lớn hơn 0.");
        // Example: an 800 x 400 frame with a 297 mm short side gives 297 / 400 = 0.7425 mm per
        // unit and a 594 x 297 mm page.
        var scale = shortSideMm / shortSide;
        return (frameWidth * scale, frameHeight * scale, scale);
    }

    /// <summary>
    /// Khổ in có vùng in được chứa trọn trang. Ưu tiên khổ nhỏ nhất, rồi khổ cùng hướng
    /// với trang, rồi khổ có tổng lề nhỏ hơn.
    /// </summary>
    public static MediaInfo ChooseContaining(IEnumerable<MediaInfo> media, double pageWidth, double pageHeight) =>
        media
            .Where(m => m.PrintableWidth + 0.5 >= pageWidth && m.PrintableHeight + 0.5 >= pageHeight)
            .OrderBy(m => m.Width * m.Height)
            .ThenBy(m => m.IsLandscape == (pageWidth >= pageHeight) ? 0 : 1)
            .ThenBy(m => m.MarginSum)
            .FirstOrDefault();

    /// <summary>
    /// Cửa sổ <paramref name="pageWidth"/> x <paramref name="pageHeight"/> căn tâm vào giữa vùng in được
    /// của khổ in. Tâm vùng in được là (lề trái + rộng in được / 2, lề dưới + cao in được / 2)
    /// trong hệ toạ độ của khổ giấy.
    /// </summary>
    public static CropBox CenteredCrop(MediaInfo m, double pageWidth, double pageHeight)
    {
        // Centre of the printable area: with left and bottom margins of 5 and a 410 x 287
        // printable area, this is (210, 148.5).
        var cx = m.MarginLeft + m.PrintableWidth / 2.0;
        var cy = m.MarginBottom + m.PrintableHeight / 2.0;
        // The origin is the centre minus half the page, so a 400 x 277 page starts at (10, 10).
        return new CropBox(cx - pageWidth / 2.0, cy - pageHeight / 2.0, pageWidth, pageHeight);
    }
}

/// <summary>Hình chữ nhật cửa sổ crop trong hệ toạ độ của khổ giấy (mm).</summary>
public readonly record struct CropBox(double X, double Y, double Width, double Height);
