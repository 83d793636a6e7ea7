/*
 * Works on polylines as vertex lists, where seg+t is a continuous position along the vertices: 2.5
 * means halfway between vertex 2 and vertex 3. Nearest turns a cursor point into such a position.
 * Cut takes two positions, inserts the cut points and marks as pinned every vertex outside the
 * span between them. Edit then smooths and simplifies that vertex list while passing the pins to
 * MapTools, and Free counts the vertices left editable.
 */
using DraneVik.Plugin.Features.OpenPit.Logic;
using Linq = System.Linq.Enumerable;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Một nhãn con số đồng mức: tọa độ, tầm vươn (Reach), giá trị.</summary>
public readonly record struct ContourLabel(double X, double Y, double Reach, double Value);

/// <summary>
/// GIAO DIỆN SỬA ĐƯỜNG ĐỒNG MỨC (SPEC-009 §F-006).
/// Chỉ sửa HÌNH (đỉnh): chọn đoạn, cắt, làm mượt và giản lược; đỉnh pin được giữ.
/// Thuần toán, không AutoCAD.
/// </summary>
public static class ContourEdit
{
    /// <summary>Đoạn trên vòng gần chuột nhất + tham số trên đoạn. Với đường HỞ chỉ xét các
    /// ĐOẠN THẬT (i..i+1 với i &lt; n-1), không để đoạn ảo nối cuối-về-đầu. Trả (seg, t, dist).</summary>
    public static (int seg, double t, double dist) Nearest(
        IReadOnlyList<(double X, double Y)> pts, bool closed, double x, double y)
    {
        // With fewer than two points on an open line, no segment is tested and the result is (0,
        // 0, MaxValue).
        int n = pts.Count;
        int segs = closed ? n : n - 1;                          // đóng: n đoạn; hở: n-1 đoạn
        var best = (seg: 0, t: 0.0, dist: double.MaxValue);
        for (int i = 0; i < segs; i++)
        {
            var a = pts[i]; var b = pts[(i + 1) % n];
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // t is the projection clamped to [0,1], and a zero-length segment uses its start. For
            // a=(0,0), b=(10,0) and cursor (3,4): t=0.3, foot (3,0), dist 4.
            double t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1,
                ((x - a.X) * dx + (y - a.Y) * dy) / len2));
            double px = a.X + dx * t, py = a.Y + dy * t;
            double d = Math.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
            // Strict < keeps the earliest segment when distances tie.
            if (d < best.dist) best = (i, t, d);
        }
        return best;
    }

    /// <summary>Cắt đường tại hai vị trí: chèn hai điểm cắt vào danh sách đỉnh.
    /// Trả pts + pin: phần <b>giữa</b> hai điểm cắt bỏ pin (được sửa), phần ngoài và hai điểm cắt pin.</summary>
    public static (List<(double X, double Y)> Pts, bool[] Pin) Cut(
        IReadOnlyList<(double X, double Y)> pts, bool closed,
        (int seg, double t) a, (int seg, double t) b)
    {
        int n = pts.Count;
        double c1 = a.seg + a.t, c2 = b.seg + b.t;
        // On a closed line the order is kept, because c1 > c2 means the span wraps through vertex
        // 0.
        if (!closed && c1 > c2) (c1, c2) = (c2, c1);

        // --- vị trí cắt trên hình (nội suy trên đoạn) + v (không chèn thêm ở đỉnh cũ) ---
        var list = new List<(double X, double Y, double V)>();
        for (int i = 0; i < n; i++) list.Add((pts[i].X, pts[i].Y, (double)i));
        void Insert(double v)
        {
            int i0 = (int)Math.Floor(v); double s = v - i0;
            // A cut within 1e-6 of an existing vertex reuses that vertex instead of adding a
            // duplicate.
            if (s < 1e-6 || s > 1 - 1e-6) return;     // ngay đỉnh cũ: để đỉnh dọn lấy
            var p0 = pts[i0]; var p1 = pts[(i0 + 1) % n];
            list.Add((p0.X + (p1.X - p0.X) * s, p0.Y + (p1.Y - p0.Y) * s, v));
        }
        Insert(c1); Insert(c2);
        // Sorting by V puts each cut point between its segment's end vertices; a cut on the
        // closing segment sorts last, between the last and first vertex.
        list.Sort((u, v) => u.V.CompareTo(v.V));
        var pos = list.Select(p => (p.X, p.Y)).ToList();

        // --- pin: điểm cắt gần đỉnh cũ hơn 1e-6 lấy đúng đỉnh đó. Đường đóng có thể
        //     vắt qua đầu vòng (c1 > c2): thân giữa là phần từ c1 qua cuối vòng tới c2.
        var r1 = (double)(int)Math.Round(c1); var r2 = (double)(int)Math.Round(c2);
        // Snapping to the nearby vertex index makes that vertex itself count as a cut point in the
        // range tests below.
        double s1 = Math.Abs(c1 - r1) < 1e-6 ? r1 : c1;        // v thực hiệu lực của điểm cắt
        double s2 = Math.Abs(c2 - r2) < 1e-6 ? r2 : c2;
        var pin = new bool[pos.Count];
        for (int k = 0; k < pos.Count; k++)
        {
            double v = list[k].V;
            // Open, s1=1.5, s2=3.5: vertices 0, 1, 1.5, 3.5 and 4 are pinned, while 2 and 3 are
            // free. Closed, s1=3.5, s2=1.5: 1.5 through 3.5 are pinned, while 4, 0 and 1 are free.
            bool keep = closed
                ? (s1 <= s2 ? v <= s1 + 1e-9 || v >= s2 - 1e-9 : v <= s1 + 1e-9 && v >= s2 - 1e-9)
                : v <= s1 + 1e-9 || v >= s2 - 1e-9;
            pin[k] = keep;
        }
        return (pos, pin);
    }

    /// <summary>Sửa một đoạn: làm mượt (iterations lần) rồi giản lược theo tolerance;
    /// các đỉnh pin được giữ.</summary>
    public static List<(double X, double Y)> Edit(
        IReadOnlyList<(double X, double Y)> pts, bool closed, bool[] pinned,
        int iterations, double tolerance)
    {
        var cur = pts.ToList();
        var pins = pinned.ToList();
        if (iterations > 0)
        {
            // Pins are remembered by exact coordinates, so after smoothing a vertex is pinned only
            // if its coordinates exactly equal a vertex that was pinned before.
            var keepSet = new HashSet<(double X, double Y)>(
                Linq.Where(Linq.Range(0, cur.Count), i => pins[i]).Select(i => cur[i]));
            cur = MapTools.Smooth(cur, closed, iterations, pins);
            pins = cur.Select(p => keepSet.Contains(p)).ToList();
        }
        // Zero or negative iterations or tolerance skip that step; a new list is still returned.
        if (tolerance > 0)
            cur = MapTools.Simplify(cur, closed, tolerance, pins);
        return cur;
    }

    /// <summary>Số đỉnh còn lại được sửa.</summary>
    public static int Free(bool[] pinned) => Linq.Count(pinned, p => !p);
}
