/*
 * Dense symmetric matrix for building and solving least-squares normal equations. Observations go
 * in through AddOuter. Cholesky then factors the matrix, or reports the first failing pivot
 * instead of throwing. The static Solve and Inverse work only from the factor that Cholesky
 * returned, not from the matrix itself.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Ma trận vuông đối xứng dày + Cholesky + nghịch đảo — dựng & giải phương pháp bình phương nhỏ nhất không cần ngoại lệ.</summary>
public sealed class SymMatrix
{
    private readonly double[,] _a;

    public SymMatrix(int n)
    {
        N = n;
        _a = new double[n, n];
    }

    public int N { get; }

    public double this[int i, int j]
    {
        get => _a[i, j];
        set => _a[i, j] = value;
    }

    /// <summary>Cộng w·aaᵀ (a: các thành phần ma trận thiết kế có chỉ số).</summary>
    public void AddOuter(IReadOnlyList<(int Index, double Val)> a, double w)
    {
        // Both loops run over every pair, so (i, j) and (j, i) are both filled and repeated
        // indices add up. Example: a = [(0, 1), (2, −1)] with w = 2 adds 2 at [0,0] and [2,2], and
        // −2 at [0,2] and [2,0].
        foreach (var (i, vi) in a)
            foreach (var (j, vj) in a)
                _a[i, j] += w * vi * vj;
    }

    /// <summary>Phân rã Cholesky L (A = L·Lᵀ). Nếu gặp ô chéo không dương đáng kể ⇒ trả null, badIndex là chỉ số (0-based) của ô đó.</summary>
    public double[,]? Cholesky(out int badIndex)
    {
        badIndex = -1;
        var l = new double[N, N];
        double maxDiag = 0;
        for (var i = 0; i < N; i++) maxDiag = Math.Max(maxDiag, Math.Abs(_a[i, i]));
        // The pivot threshold scales with the largest diagonal entry; an all-zero matrix gives eps
        // 0 and fails at index 0. Only the lower triangle of _a is read.
        var eps = maxDiag * 1e-13;
        for (var j = 0; j < N; j++)
        {
            var d = _a[j, j];
            for (var k = 0; k < j; k++) d -= l[j, k] * l[j, k];
            // A pivot at or below eps means the matrix is not positive definite at working
            // precision, so factoring stops at column j.
            if (d <= eps)
            {
                badIndex = j;
                return null;
            }
            l[j, j] = Math.Sqrt(d);
            for (var i = j + 1; i < N; i++)
            {
                var s = _a[i, j];
                for (var k = 0; k < j; k++) s -= l[i, k] * l[j, k];
                l[i, j] = s / l[j, j];
            }
        }
        return l;
    }

    /// <summary>A·x = b từ phân rã Cholesky.</summary>
    public static double[] Solve(double[,] l, double[] b)
    {
        var n = b.Length;
        var y = new double[n];
        // Forward substitution solves L·y = b, then back substitution solves Lᵀ·x = y by reading
        // l[k, i] transposed; b must have length N.
        for (var i = 0; i < n; i++)
        {
            var s = b[i];
            for (var k = 0; k < i; k++) s -= l[i, k] * y[k];
            y[i] = s / l[i, i];
        }
        var x = new double[n];
        for (var i = n - 1; i >= 0; i--)
        {
            var s = y[i];
            for (var k = i + 1; k < n; k++) s -= l[k, i] * x[k];
            x[i] = s / l[i, i];
        }
        return x;
    }

    /// <summary>A⁻¹ từ phân rã Cholesky (giải A·xⱼ = eⱼ cho từng cột).</summary>
    public static double[,] Inverse(double[,] l)
    {
        var n = l.GetLength(0);
        var inv = new double[n, n];
        var e = new double[n];
        // Column j of the inverse is the solution for unit vector eⱼ; e can be reused because
        // Solve returns new arrays.
        for (var j = 0; j < n; j++)
        {
            Array.Clear(e, 0, e.Length);
            e[j] = 1;
            var x = Solve(l, e);
            for (var i = 0; i < n; i++) inv[i, j] = x[i];
        }
        return inv;
    }
}
