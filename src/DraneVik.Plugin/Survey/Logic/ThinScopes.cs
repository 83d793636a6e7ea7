/*
 * Display names and scope filtering for point thinning. Apply runs a thinning function supplied by
 * the caller only on the points in the chosen scope and maps its mask back onto the full list.
 */
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Survey.Logic;

// Phạm vi áp dụng bộ lọc thưa: "mọi điểm" / "chỉ điểm trên đường 3D" / "chỉ điểm cos ngoài đường 3D".
public static class ThinScopes
{
    /// <summary>
    /// Every value other than OnLines and OffLines, All included, gets the all-points label.
    /// </summary>
    public static string Name(ThinScope s) => s switch
    {
        ThinScope.OnLines => "chỉ điểm trên đường 3D",
        ThinScope.OffLines => "chỉ điểm cos ngoài đường 3D",
        _ => "mọi điểm",
    };

    // Áp bộ lọc keep theo scope: keep(sublist) trả mask theo sublist; kết quả gộp về mask cho toàn bộ pts.
    public static bool[] Apply(IReadOnlyList<ThinPoint> pts, ThinScope scope, Func<IReadOnlyList<ThinPoint>, bool[]> keep)
    {
        if (scope == ThinScope.All) return keep(pts);
        var idx = Enumerable.Range(0, pts.Count).Where(i => scope == ThinScope.OnLines ? pts[i].OnLine : !pts[i].OnLine).ToList();
        var mask = Enumerable.Repeat(true, pts.Count).ToArray(); // ngoài scope: giữ nguyên
        // An empty scope never calls keep and keeps every point.
        if (idx.Count == 0) return mask;
        // keep must return one flag per sublist item, in order. Example: OnLine flags [T, F, T]
        // with OnLines give idx [0, 2], and subKeep [false, true] yields mask [false, true, true].
        var subKeep = keep(idx.Select(i => pts[i]).ToList());
        for (var k = 0; k < idx.Count; k++) mask[idx[k]] = subKeep[k];
        return mask;
    }
}
