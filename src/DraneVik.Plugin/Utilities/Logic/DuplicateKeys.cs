/*
 * Builds grid-rounded string keys from geometry and chooses which duplicate drawing objects to
 * remove. Round, Angle and PointKey snap values to a step tol and print them in invariant culture,
 * so two objects match exactly when their strings match. Polyline combines point keys with arc
 * sag, and its key ignores drawing direction and, for closed shapes, the start vertex. Callers
 * wrap each key in a DupItem and pass the list to ToDelete, which groups equal keys and returns
 * the indices to drop. NextTol cycles the step through TolSteps.
 */
namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>
/// Item sau normalize cho tiện ích "xóa entity lỗi".
///
/// <para>
/// <paramref name="Key"/> = null nghĩa là entity không thuộc nhóm so sánh → không bao giờ bị xóa.
/// <paramref name="Order"/> = handle (DB mode) hoặc index (editor mode) —
/// dùng làm tiebreak xác định, giữ bản gốc nhất quán giữa các lần chạy.
/// </para>
/// </summary>
public readonly record struct DupItem(string? Key, long Order, bool HasData);

/// <summary>
/// Chuẩn hoá geometry thành khoá so sánh để tìm entity trùng.
///
/// <para>
/// Hai entity được coi là trùng nếu khoá bằng nhau. Khoá là hình học đã làm
/// tròn về cùng một lưới bước <c>tol</c>. Không khoá nào chứa <c>Entity.Id</c>
/// hay handle — trùng nghĩa là cùng toạ độ nhưng khác ID.
/// </para>
/// </summary>
public static class DuplicateKeys
{
    /// <summary>Bước lưới mặc định.</summary>
    public const double DefaultTol = 1e-3;

    /// <summary>Bước làm tròn góc (1e-6 rad).</summary>
    private const double AngleTol = 1e-6;

    /// <summary>
    /// Number of steps in a full turn. Angle takes its result modulo this, so an angle that rounds
    /// up to exactly 2π gets the same key as 0.
    /// </summary>
    private static readonly long AngleSteps = (long)Math.Round(2.0 * Math.PI / AngleTol);

    /// <summary>Làm tròn một scalar theo bước lưới. <c>-0</c> được ép về <c>0</c>.</summary>
    public static string Round(double v, double tol)
    {
        var r = Math.Round(v / tol);
        // Negative zero compares equal to 0, so the literal 0 replaces it and a negative zero
        // never reaches the string. With tol 1e-3, -0.0001 and 0.0001 then share one key.
        return (r == 0 ? 0 : r).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Góc lưới 1e-6 rad, wrap về [0, 2π) trước khi làm tròn.</summary>
    public static string Angle(double rad)
    {
        // The % operator keeps the sign of rad, so negative angles are shifted into [0, 2π). For
        // example, -π/2 becomes 3π/2.
        var x = rad % (2 * Math.PI);
        if (x < 0) x += 2 * Math.PI;
        return ((long)Math.Round(x / AngleTol) % AngleSteps).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Khoá 3D của một điểm.</summary>
    public static string PointKey(Logic.P3 p, double tol) =>
        Round(p.X, tol) + "," + Round(p.Y, tol) + "," + Round(p.Z, tol);

    /// <summary>Các bước lưới lần lượt; vòng về đầu khi hết.</summary>
    public static readonly double[] TolSteps = [1e-3, 1e-2, 1e-1];

    /// <summary>
    /// Bước lưới TIẾP THEO trong cấp số <see cref="TolSteps"/> (1e-3 → 1e-2 → 1e-1 → 1e-3…).
    /// Bước không nằm trong <see cref="TolSteps"/> thì trả về bước đầu tiên.
    /// </summary>
    public static double NextTol(double tol)
    {
        // The step is matched within a small tolerance. An unknown tol gives i = -1, and (-1 + 1)
        // % 3 = 0 picks the first step.
        var i = Array.FindIndex(TolSteps, t => Math.Abs(t - tol) < 1e-12);
        return TolSteps[(i + 1) % TolSteps.Length];
    }

    /// <summary>
    /// Khoá polyline. Gồm cờ closed và chuỗi <c>tọa độ~sag</c> của các đỉnh sau
    /// khi lược đỉnh trùng liên tiếp. Polyline hở lấy chuỗi nhỏ hơn giữa chiều
    /// thuận và chiều ngược; polyline kín thử mọi đỉnh có toạ độ nhỏ nhất làm
    /// điểm xuất phát, theo cả hai chiều, và lấy chuỗi nhỏ nhất.
    /// </summary>
    public static string Polyline(IReadOnlyList<Logic.P3> pts, IReadOnlyList<double>? bulges, bool closed, double tol)
    {
        // Dedup: lược đỉnh trùng liên tiếp và đỉnh cuối lặp lại đỉnh đầu của
        // polyline kín. `idx` mang chỉ số GỐC của mỗi đỉnh sống sót.
        var idx = new List<int>();
        for (var i = 0; i < pts.Count; i++)
        {
            var key = PointKey(pts[i], tol);
            // A run of coincident vertices collapses by overwriting the kept index rather than
            // skipping. The run therefore keeps its last member's index, whose bulge belongs to
            // the segment that actually leaves the run.
            if (idx.Count > 0 && PointKey(pts[idx[^1]], tol) == key)
                idx[^1] = i;            // trùng điểm liền kề → bỏ bớt
            else
                idx.Add(i);
        }
        if (closed && idx.Count > 1 && PointKey(pts[idx[^1]], tol) == PointKey(pts[idx[0]], tol))
            idx.RemoveAt(idx.Count - 1); // đỉnh cuối trùng đỉnh đầu

        var n = idx.Count;
        if (n == 0) return $"{closed}|"; // polyline không có vertex — 1 key độc lập theo `closed`

        var pk = idx.Select(i => PointKey(pts[i], tol)).ToArray();

        // Độ võng (sag) của segment idx[g] → idx[(g+1)%n]: tính từ bulge của
        // đỉnh gốc idx[g] và dây cung giữa hai đỉnh sống sót.
        var segCount = closed ? n : n - 1;
        // sag stays 0 wherever no bulge applies: when there is no bulge list, for vertices past
        // its end, and for the last vertex of an open polyline.
        var sag = new double[n];
        if (bulges != null)
        {
            for (var g = 0; g < segCount; g++)
            {
                var i = idx[g];
                if (i >= bulges.Count) continue;
                var a = pts[i];
                var b = pts[idx[(g + 1) % n]];
                var chord = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                // Bulge times half the XY chord gives the sagitta, a length that can be rounded on
                // the same grid as coordinates. For example, bulge 1 over a chord of 10 gives sag
                // 5.
                sag[g] = bulges[i] * chord / 2.0;
            }
        }

        string result;
        if (!closed)
        {
            // Polyline hở: quét cả hai chiều để hai polyline cùng tuyến nhưng
            // vẽ ngược nhau vẫn cho cùng khoá.
            result = Min(Forward(0), Reverse(n - 1));
        }
        else
        {
            // Polyline kín: đỉnh xuất phát không cố định — thử mọi đỉnh có
            // toạ độ nhỏ nhất, cả hai chiều, giữ chuỗi nhỏ nhất.
            var minKey = pk.Aggregate((x, y) => string.CompareOrdinal(x, y) <= 0 ? x : y);
            result = "";
            for (var i = 0; i < n; i++)
            {
                if (pk[i] != minKey) continue;
                var one = Min(Forward(i), Reverse(i));
                if (result.Length == 0 || string.CompareOrdinal(one, result) < 0) result = one;
            }
        }
        return $"{closed}|{result}";

        string Vertex(int i, double s) => pk[i] + "~" + Round(s, tol);

        string Forward(int start) =>
            string.Join(";", Enumerable.Range(0, n).Select(j =>
            {
                var i = (start + j) % n;
                return Vertex(i, closed || i < n - 1 ? sag[i] : 0); // segment rời đỉnh i theo chiều thuận
            }));

        string Reverse(int start) =>
            string.Join(";", Enumerable.Range(0, n).Select(j =>
            {
                var i = ((start - j) % n + n) % n;
                // đảo chiều: segment đến đỉnh i trong chiều thuận, đổi dấu sag
                var oriented = closed ? -sag[(i - 1 + n) % n] : i > 0 ? -sag[i - 1] : 0;
                return Vertex(i, oriented);
            }));
    }

    private static string Min(string a, string b) => string.CompareOrdinal(a, b) > 0 ? b : a;

    /// <summary>
    /// Trong mỗi nhóm cùng khoá, giữ một entity (ưu tiên entity có dữ liệu,
    /// rồi đến Order nhỏ hơn). Trả về các index bị loại, sắp theo thứ tự tăng
    /// của index đầu vào để caller xóa tuần tự ổn định.
    /// </summary>
    public static List<int> ToDelete(IReadOnlyList<DupItem> items)
    {
        var delete = new List<int>();
        // Items with a null Key never enter a group, so they are never deleted. Keys are grouped
        // ordinally, so the comparison is case-sensitive.
        foreach (var g in Enumerable.Range(0, items.Count)
                                    .Where(i => items[i].Key != null)
                                    .GroupBy(i => items[i].Key!, StringComparer.Ordinal))
        {
            if (!g.Skip(1).Any()) continue;
            // HasData trước, Order sau: tiebreak bằng Order (handle ở DB mode,
            // index ở editor mode) để kết quả xác định.
            var keep = g.OrderByDescending(i => items[i].HasData)
                        .ThenBy(i => items[i].Order)
                        .First();
            // Example: three items share a key, with HasData false, true, true and Order 5, 9, 3.
            // Index 2 is kept, and 0 and 1 are returned for deletion.
            delete.AddRange(g.Where(i => i != keep));
        }
        delete.Sort(); // giữ thứ tự tăng để xóa/khôi phục tuần tự ổn định
        return delete;
    }
}
