/*
 * A rectangle picked by the user that may be a sheet frame, and the choice of the frames among
 * such candidates: the outermost rectangles, each a plausible sheet, the rest dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>Một hình chữ nhật trong vùng chọn có thể là khung tờ.</summary>
public sealed record FrameCandidate(Rect2 Rect, FrameSource Source, string Name,
    IReadOnlyDictionary<string, string>? Attributes, long DrawOrder, double SkewDegrees);

/// <summary>Chọn khung tờ trong các ứng viên của vùng bôi đen.</summary>
public static class SelectionFrameDetector
{
    /// <summary>Khổ dài nhất có trong danh sách khổ giấy, tỉ lệ cạnh dài / cạnh ngắn.</summary>
    private static readonly double MaxRatio = PaperSizes.All.Max(p => p.Ratio);

    /// <summary>
    /// Khung là ứng viên không nằm trong ứng viên khác. Hình quá dài so với mọi khổ giấy
    /// (như đường viền bảng, khung tên rời) bị bỏ và đếm vào <paramref name="droppedLong"/>.
    /// </summary>
    public static List<FrameCandidate> Detect(IReadOnlyList<FrameCandidate> candidates, out int droppedLong)
    {
        var plausible = new List<FrameCandidate>();
        droppedLong = 0;
        foreach (FrameCandidate c in candidates)
        {
            double s = Math.Min(c.Rect.Width, c.Rect.Height), l = Math.Max(c.Rect.Width, c.Rect.Height);
            if (s <= 0) continue;
            if (l / s > MaxRatio * (1 + PaperSizeMatcher.WideRatioTolerance)) { droppedLong++; continue; }
            plausible.Add(c);
        }
        return FrameNesting.RemoveNested(plausible, c => c.Rect);
    }
}

/// <summary>Bỏ khung nằm trong khung khác.</summary>
public static class FrameNesting
{
    /// <summary>
    /// Items whose rectangle lies inside a larger one (0.1% of its larger side of slack) are
    /// dropped; of two equal rectangles the first stays. Order is kept.
    /// </summary>
    public static List<T> RemoveNested<T>(IReadOnlyList<T> items, Func<T, Rect2> bounds)
    {
        var result = new List<T>();
        for (int i = 0; i < items.Count; i++)
        {
            Rect2 r = bounds(items[i]);
            bool nested = false;
            for (int j = 0; j < items.Count && !nested; j++)
            {
                if (i == j) continue;
                Rect2 o = bounds(items[j]);
                if (!o.Contains(r, 0.001 * Math.Max(o.Width, o.Height))) continue;
                bool same = o.Contains(r, 1e-9 * Math.Max(1, o.Width)) && r.Contains(o, 0.001 * Math.Max(r.Width, r.Height));
                nested = !same || j < i;
            }
            if (!nested) result.Add(items[i]);
        }
        return result;
    }
}
