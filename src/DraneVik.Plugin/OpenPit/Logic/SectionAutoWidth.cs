/*
 * Measures how far a section must reach on each side of its trace to cover where a before surface
 * and an after surface differ. It steps along the normal in both directions and reads both
 * surfaces through ZAt callbacks. Side reports where the last confirmed change ends and how far
 * data exists, Extents turns the two sides into widths, and Common reduces many sections' widths
 * to one.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Độ rộng tự động của mặt cắt: dò dọc pháp tuyến hai phía vết cắt, so cao độ hai bề mặt
/// (trước/sau) để tìm vùng thay đổi. Logic thuần — đọc bề mặt qua ZAt.
/// </summary>
public static class SectionAutoWidth
{
    public delegate bool ZAt(double x, double y, out double z);

    /// <summary>Phạm vi dò từ vết (m).</summary>
    public const double Reach = 2000;

    /// <summary>Bước dò (m).</summary>
    public const double Step = 1;

    /// <summary>Khoảng dò thêm tối đa kể từ vùng thay đổi cuối (hoặc từ vết) trước khi dừng (m).</summary>
    public const double Gap = 30;

    /// <summary>Lề thêm ngoài vùng thay đổi (m), không vượt điểm có dữ liệu xa nhất.</summary>
    public const double Margin = 10;

    /// <summary>Chênh cao độ tối thiểu coi là thay đổi (mét) — bỏ chênh nhỏ do lưới/sai số.</summary>
    public const double MinDz = 1;

    /// <summary>Số bước thay đổi liên tiếp mới chấp nhận — bỏ gờ TIN đơn lẻ.</summary>
    public const int MinRun = 2;

    /// <summary>
    /// Độ rộng hai phía mặt cắt (m). Phía có thay đổi: tới hết vùng thay đổi cộng Margin
    /// (không vượt điểm có dữ liệu xa nhất); phía không có: Margin (không vượt dữ liệu).
    /// null = không phía nào có thay đổi.
    /// </summary>
    public static (double Left, double Right)? Extents(
        double cx, double cy, double nx, double ny, ZAt before, ZAt after)
    {
        // Example: a change ending at 40 with data to 45 gives max(40, min(50, 45)) = 45, and with
        // data to 100 it gives 50. No change with data to 3 gives 3.
        static double W(double change, double data) => change < 0
            ? Math.Min(Margin, data)
            : Math.Max(change, Math.Min(change + Margin, data));
        (double hereF, double dataF) = Side(cx, cy, nx, ny, before, after);
        (double hereR, double dataR) = Side(cx, cy, -nx, -ny, before, after);
        if (hereF < 0 && hereR < 0) return null;
        return (W(hereF, dataF), W(hereR, dataR));
    }

    /// <summary>Quét một phía: (Change, Data) — khoảng đến cuối vùng thay đổi (−1 nếu không có),
    /// và đến điểm xa nhất có dữ liệu.</summary>
    private static (double Change, double Data) Side(double cx, double cy, double nx, double ny,
                                                 ZAt before, ZAt after)
    {
        double hereF = -1, dataF = 0;
        double candidate = -1;
        int run = 0;
        for (double dist = 0; dist <= Reach + 1e-9; dist += Step)
        {
            double px = cx + nx * dist, py = cy + ny * dist;
            bool okB = before(px, py, out double za);
            bool okA = after(px, py, out double zc);
            // Xa nhất có dữ liệu ở ít nhất một bề mặt.
            if (okB || okA) dataF = dist;
            if (okB && okA && Math.Abs(za - zc) > MinDz)
            {
                // candidate marks where the current run began. A change is confirmed from the
                // run's second step, and hereF then follows the run to its end.
                if (run++ == 0) candidate = dist;
                if (run >= MinRun) hereF = dist;
            }
            else run = 0;
            // Quá Gap kể từ vùng thay đổi cuối (hoặc từ vết) mà không còn dãy đang chạy → dừng.
            double anchor = hereF >= 0 ? hereF : 0;
            // With no confirmed change the anchor is the trace, so a side with no differing steps
            // stops at 31 m. A run still awaiting its second step keeps the scan going.
            if (dist - anchor > Gap && (run == 0 || dist - candidate > Gap)) break;
        }
        return (hereF, dataF);
    }

    /// <summary>
    /// Độ rộng chung cho cả loạt mặt cắt (m): lớn nhất sau khi bỏ các giá trị vượt quá
    /// max(1,5 × phân vị 80, phân vị 80 + Margin).
    /// </summary>
    public static double Common(IReadOnlyList<double> widths)
    {
        if (widths.Count == 0) return 0;
        var sorted = widths.OrderBy(w => w).ToList();
        // Example: widths 10, 12, 14, 15 and 100 give index ⌊3.2⌋ = 3 and p80 = 15, so the limit
        // is max(22.5, 25) = 25 and the result is 15. p80 always passes its own limit.
        double p80 = sorted[(int)Math.Floor((sorted.Count - 1) * 0.8)];
        return sorted.Where(w => w <= Math.Max(p80 * 1.5, p80 + Margin)).DefaultIfEmpty(sorted[0]).Max();
    }
}
