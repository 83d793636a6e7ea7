/*
 * Indexes segments by id in a uniform grid: Add records an id in every cell its padded segment
 * touches, and the queries gather ids from a box or from a padded segment's cells. A stamp array
 * removes duplicates across cells without a set, and the columns seen by Add bound box queries.
 */
namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>Uniform grid mapping cells to segment ids for fast box and segment
/// queries. Box queries are clipped to the occupied column range.</summary>
internal sealed class SegGrid
{
    /// <summary>
    /// Holds, per segment id, the stamp of the last query that returned it; Add grows it when an id
    /// exceeds the count.
    /// </summary>
    private int[] _mark;
    private int _stamp;

    public double CellSize { get; }
    public int MinI { get; private set; } = int.MaxValue;
    public int MaxI { get; private set; } = int.MinValue;

    private readonly Dictionary<long, List<int>> _cells = [];

    public SegGrid(double cell, int count)
    {
        CellSize = cell > 0 ? cell : 1.0;
        _mark = new int[Math.Max(count, 1)];
    }

    /// <summary>
    /// Floor keeps negative coordinates in the right cell: -0.5 with size 1 gives column -1, where
    /// truncation would give 0.
    /// </summary>
    public int Col(double v) => (int)Math.Floor(v / CellSize);

    public List<int>? Cell(int i, int j) => _cells.TryGetValue(PlanarGraph.Key(i, j), out var l) ? l : null;

    public void Add(int id, double ax, double ay, double bx, double by, double margin)
    {
        if (id >= _mark.Length) Array.Resize(ref _mark, Math.Max(id + 1, _mark.Length * 2));
        Cover(ax, ay, bx, by, margin,
            (i, j) =>
            {
                long k = PlanarGraph.Key(i, j);
                if (!_cells.TryGetValue(k, out var l)) _cells[k] = l = [];
                // Comparing with the last entry stops the same id being stored twice when it is
                // added again right after itself.
                if (l.Count == 0 || l[^1] != id) l.Add(id);
                MinI = Math.Min(MinI, i); MaxI = Math.Max(MaxI, i);
            });
    }

    public void Query(double x0, double y0, double x1, double y1, List<int> result)
    {
        result.Clear();
        NextStamp();
        // Only columns are clipped; on an empty grid MinI exceeds MaxI, so nothing is visited.
        int i0 = Math.Max(Col(x0), MinI), i1 = Math.Min(Col(x1), MaxI);
        int j0 = Col(y0), j1 = Col(y1);
        for (int i = i0; i <= i1; i++)
        for (int j = j0; j <= j1; j++)
            Collect(i, j, result);
    }

    public void QuerySegment(double ax, double ay, double bx, double by,
        double margin, List<int> result)
    {
        result.Clear();
        NextStamp();
        Cover(ax, ay, bx, by, margin, (i, j) => Collect(i, j, result));
    }

    private void Collect(int i, int j, List<int> result)
    {
        if (!_cells.TryGetValue(PlanarGraph.Key(i, j), out var l)) return;
        foreach (int id in l)
        {
            if (_mark[id] == _stamp) continue;
            _mark[id] = _stamp;
            result.Add(id);
        }
    }

    private void NextStamp()
    {
        // Marks start at zero and stamps at one, so a fresh array matches nothing; at overflow the
        // marks are cleared so old values can't equal a reused stamp.
        if (++_stamp == int.MaxValue) { Array.Clear(_mark, 0, _mark.Length); _stamp = 1; }
    }

    /// <summary>Visit the cells a padded segment passes through, column by column.</summary>
    private void Cover(double ax, double ay, double bx, double by, double margin, Action<int, int> visit)
    {
        if (ax > bx) { (ax, bx) = (bx, ax); (ay, by) = (by, ay); }
        double cs = CellSize;
        double dx = bx - ax;
        int i0 = Col(ax - margin), i1 = Col(bx + margin);
        for (int i = i0; i <= i1; i++)
        {
            double lo, hi;
            // A near-vertical segment spans its full y range in every column.
            if (dx <= 1e-12) { lo = Math.Min(ay, by); hi = Math.Max(ay, by); }
            else
            {
                double segLo = Math.Max(ax, i * cs - margin);
                double segHi = Math.Min(bx, (i + 1) * cs + margin);
                if (segLo > segHi) segHi = segLo;
                // For size 1, no margin and segment (0.5,0)-(2.5,2), column 1 clips x to 1..2,
                // giving y 0.5..1.5 and rows 0 and 1.
                double yLo = ay + (segLo - ax) / dx * (by - ay);
                double yHi = ay + (segHi - ax) / dx * (by - ay);
                (lo, hi) = (Math.Min(yLo, yHi), Math.Max(yLo, yHi));
            }
            int j0 = Col(lo - margin), j1 = Col(hi + margin);
            for (int j = j0; j <= j1; j++) visit(i, j);
        }
    }
}
