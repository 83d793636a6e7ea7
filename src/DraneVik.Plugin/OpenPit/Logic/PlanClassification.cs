/*
 * Sorts excavated material into annual-plan classes on a raster and turns the result into drawable
 * rectangles. LimitGrid samples a limit surface at cell centres, then MinFilter, driving
 * SlidingMin row by row, takes the lowest value within the tolerance radius, and a fixed drop is
 * subtracted. Split divides one column between a lower and an upper level into class thicknesses
 * against a plan level and a design level. CellClass reduces a cell's thicknesses to one class,
 * and Strips merges a grid of class bytes into runs. ToleranceWarnings reports how much of each
 * toe tolerance the cell size leaves in force.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Inputs of the annual-plan classification: the plan and design surfaces, the
/// bench-toe tolerances applied against each, and the slide and temporary-dump outlines.
/// </summary>
public sealed class PlanClassOptions
{
    /// <summary>
    /// The null! initialiser only quiets the nullable check; ToleranceWarnings still tests Plan and
    /// Design for null.
    /// </summary>
    public TinModel Plan { get; set; } = null!;
    public TinModel Design { get; set; } = null!;

    /// <summary>
    /// Used as a radius in metres; the filter rounds it down to whole cells.
    /// </summary>
    public double PlanToe { get; set; } = 5;
    public double PlanHeight { get; set; } = 1.5;

    public double DesignToe { get; set; } = 2;

    public List<IReadOnlyList<(double X, double Y)>> Slides { get; set; } = new();
    public List<IReadOnlyList<(double X, double Y)>> TempDumps { get; set; } = new();
}

/// <summary>
/// A raster of classes: cell (x, y) holds <c>Cls[y * Nx + x]</c>, or <see cref="None"/>
/// where nothing was classified.
/// </summary>
public sealed class PlanClassGrid
{
    public const byte None = 255;

    /// <summary>
    /// Lower-left corner of cell (0, 0); StripsAt places cell x at X0 + x * Cell.
    /// </summary>
    public double X0 { get; init; }
    public double Y0 { get; init; }
    public double Cell { get; init; }
    public int Nx { get; init; }
    public int Ny { get; init; }
    /// <summary>
    /// Length Nx * Ny; StripsAt uses each byte other than None directly as an index into its tally.
    /// </summary>
    public byte[] Cls { get; init; } = Array.Empty<byte>();
}

public static class PlanClassification
{
    /// <summary>
    /// A class at least this thick in a cell takes the cell by priority
    /// (<see cref="CellClass"/>); below it, the thickest class wins.
    /// </summary>
    public const double MarkThickness = 0.3;

    /// <summary>
    /// Its length sizes the tally in StripsAt, which is indexed by class byte, so class values must
    /// run from 0 to All.Length - 1.
    /// </summary>
    public static readonly PlanClass[] All =
    {
        PlanClass.InPlan, PlanClass.Slide, PlanClass.OutPlanInDesign,
        PlanClass.OutDesign, PlanClass.TempDump, PlanClass.NoPlan,
    };

    public static string Name(PlanClass c) => c switch
    {
        PlanClass.InPlan => "Trong kế hoạch năm",
        PlanClass.Slide => "Trượt lở bắt buộc bốc (tính trong KH)",
        PlanClass.OutPlanInDesign => "Ngoài KH năm, trong thiết kế",
        PlanClass.OutDesign => "Ngoài ranh giới thiết kế",
        PlanClass.TempDump => "Đổ tạm chuyển ra bãi thải",
        _ => "Ngoài phạm vi bề mặt KH năm",
    };

    public static string Rule(PlanClass c) => c switch
    {
        PlanClass.InPlan => "Nghiệm thu (Điều 4.1a)",
        PlanClass.Slide => "Nghiệm thu, tính trong KH năm (Điều 4.1b)",
        PlanClass.OutPlanInDesign => "Không nghiệm thu năm nay; tính năm sau nếu KH năm sau cho bóc tới (Điều 4.2)",
        PlanClass.OutDesign => "Không nghiệm thu, không tính hệ số bóc; lập phương án riêng (Điều 4.1b)",
        PlanClass.TempDump => "Thống kê riêng, không tính hệ số bóc; chỉ tính chi phí xúc bốc, vận chuyển (Điều 4.3)",
        _ => "Chưa phân loại — bề mặt KH năm không phủ tới; mở rộng bề mặt KH hoặc thu hẹp ranh giới tính",
    };

    /// <summary>4.1.a / 4.1.b. Everything else is unaccepted.</summary>
    public static bool Accepted(PlanClass c) => c is PlanClass.InPlan or PlanClass.Slide;

    // --- Grid form --------------------------------------------------------

    /// <summary>
    /// The order in which a class at least <see cref="MarkThickness"/> thick takes a cell:
    /// the first such class in this list wins.
    /// </summary>
    static readonly PlanClass[] MapPriority =
    {
        PlanClass.OutDesign, PlanClass.OutPlanInDesign, PlanClass.TempDump, PlanClass.Slide,
        PlanClass.NoPlan, PlanClass.InPlan,
    };

    /// <summary>
    /// A cell's class from its per-class thicknesses: the first class in priority order
    /// that reaches <see cref="MarkThickness"/>, otherwise the thickest one; null when
    /// nothing has any thickness.
    /// </summary>
    public static int? CellClass(double[] thickness)
    {
        // Indexing by (int)h needs a slot for every class value in the array.
        foreach (var h in MapPriority)
            if (thickness[(int)h] >= MarkThickness)
                return (int)h;
        // Fallback to the thickest class, with ties going to the lower class value. For example,
        // InPlan 0.2 and NoPlan 0.1 with nothing reaching 0.3 gives InPlan, whereas InPlan 2.0
        // with OutDesign 0.4 gives OutDesign above.
        int cls = 0;
        for (int m = 1; m < thickness.Length; m++)
            if (thickness[m] > thickness[cls])
                cls = m;
        // The negated comparison makes NaN count as no thickness, like zero.
        if (!(thickness[cls] > 0))
            return null;
        return cls;
    }

    public static short Color(PlanClass c) => c switch
    {
        PlanClass.InPlan => 3,
        PlanClass.Slide => 6,
        PlanClass.OutPlanInDesign => 2,
        PlanClass.OutDesign => 1,
        PlanClass.TempDump => 40,
        _ => 8,
    };

    /// <summary>
    /// The surface sampled at the cell centres (NaN outside it), min-filtered over
    /// <paramref name="radius"/> and then lowered by <paramref name="drop"/>.
    /// </summary>
    public static float[] LimitGrid(TinModel tin, double x0, double y0, double cs,
                                    int nx, int ny, double radius, double drop)
    {
        // Row-major like PlanClassGrid.Cls, with each sample taken at (x + 0.5) * cs from the
        // origin.
        var samples = new float[nx * ny];
        for (int y = 0; y < ny; y++)
        {
            double py = y0 + (y + 0.5) * cs;
            for (int x = 0; x < nx; x++)
                samples[y * nx + x] = tin.TryGetZ(x0 + (x + 0.5) * cs, py, out var z) ? (float)z : float.NaN;
        }
        // Each cell drops to the lowest sampled surface within the radius; a NaN cell takes a
        // value if any sampled cell is in reach.
        var grid = MinFilter(samples, nx, ny, cs, radius);
        // NaN minus the drop stays NaN.
        if (drop != 0)
            for (int i = 0; i < grid.Length; i++)
                grid[i] -= (float)drop;
        return grid;
    }

    /// <summary>The filter's half-width <c>floor(r/cs)</c> in metres — the tolerance the area
    /// is effectively classified at (<paramref name="cs"/> is the raster cell size).</summary>
    public static double AppliedRadius(double r, double cs) =>
        !(r > 0) || !(cs > 0) ? 0 : Math.Floor(r / cs + 1e-9) * cs;

    /// <summary>
    /// Tolerance (dung sai) warnings. The min filter rounds every tolerance <b>down</b> to whole
    /// cells, so a tolerance that is not an even multiple of the raster cell size is applied
    /// only partially, or not at all. Returns one note per affected tolerance (the value applied,
    /// and which cell size fixes it exactly); an even multiple, or an unused/zero tolerance,
    /// yields none. <paramref name="cs"/> is the raster cell size.
    /// </summary>
    public static List<string> ToleranceWarnings(PlanClassOptions pc, double cs)
    {
        var res = new List<string>();
        void Check(bool used, double r, string what)
        {
            if (!used || !(r > 0))
                return;
            // For example, r = 5 and cs = 2 give floor(2.5) * 2 = 4 m applied, short of 5, so a
            // note follows. The 1e-6 slack stops rounding noise from flagging a tolerance that
            // divides evenly.
            double applied = AppliedRadius(r, cs);
            if (applied >= r - 1e-6)
                return;
            // The largest cell not above cs that divides r exactly is r over the next whole cell
            // count: 5 / ceil(2.5) = 5 / 3 ≈ 1.67 m, and for r = 2, cs = 3 it is 2 / 1 = 2 m.
            double cell = r / Math.Ceiling(r / cs - 1e-9);
            // When nothing is applied, the first message says the tolerance is dropped entirely;
            // otherwise the partial amount is given. Invariant formatting keeps a dot decimal
            // separator under any culture.
            res.Add(applied <= 0
                ? System.FormattableString.Invariant($"Dung sai {what} {r:0.##} m (TT 34/2018 Điều 5) nhỏ hơn ô lưới {cs:0.##} m — KHÔNG được áp dụng khi phân loại. Nhập ô lưới ≤ {cell:0.##} m để áp đủ dung sai.")
                : System.FormattableString.Invariant($"Dung sai {what} {r:0.##} m (TT 34/2018 Điều 5) chỉ áp được {applied:0.##} m vì ô lưới {cs:0.##} m (dung sai làm tròn xuống bội số ô). Nhập ô lưới {cell:0.##} m (chia hết dung sai) để áp đủ."));
        }
        // With a zero cell, r / cs is infinite and the suggested cell would come out as 0 m.
        if (cs <= 0)
            return res;
        Check(pc.Plan != null, pc.PlanToe, "chân tầng so với KH năm");
        Check(pc.Design != null, pc.DesignToe, "tầng cuối bờ mỏ so với ranh giới thiết kế");
        return res;
    }

    /// <summary>Sliding minimum over a disc of radius <paramref name="r"/> metres:
    /// each row of the disc is a sliding minimum along x, O(rows·cells) against the
    /// naive r²·cells. NaN neither pulls the min down nor survives where a neighbour
    /// within reach has a value; a cell with none within reach stays NaN.
    /// </summary>
    public static float[] MinFilter(float[] src, int nx, int ny, double cs, double r)
    {
        // Same rounding as AppliedRadius, so the filter and the warnings agree.
        int half = r > 0 ? (int)Math.Floor(r / cs + 1e-9) : 0;
        // A new array, so LimitGrid's in-place drop never touches the input.
        if (half == 0)
            return (float[])src.Clone();
        float[] dst = new float[src.Length];
        // +Infinity is neutral for min, so the first chord pass reaching a cell sets it.
        for (int i = 0; i < dst.Length; i++)
            dst[i] = float.PositiveInfinity;
        var inS = new float[nx];
        var outR = new float[nx];
        var dq = new int[nx];
        for (int dy = -half; dy <= half; dy++)
        {
            // Half-width in cells of the disc's chord at this row offset. With r = 5 and cs = 2,
            // dy 0 and ±1 give 2 (sqrt 21 ≈ 4.58 m), and dy ±2 gives sqrt 9 / 2 = 1.5, so 1.
            int w = (int)Math.Floor(Math.Sqrt(Math.Max(0, r * r - (dy * cs) * (dy * cs))) / cs + 1e-9);
            for (int row = 0; row < ny; row++)
            {
                int sr = row + dy;
                // Rows past the edge add nothing, so edge cells see a clipped disc.
                if (sr < 0 || sr >= ny)
                    continue;
                for (int x = 0; x < nx; x++)
                {
                    var v = src[sr * nx + x];
                    // NaN is read as +Infinity so it never wins.
                    inS[x] = double.IsNaN(v) ? float.PositiveInfinity : v;
                }

                // outR[x] is now the minimum of source row sr over columns x - w to x + w, the
                // chord centred on output cell (x, row).
                SlidingMin(inS, outR, w, dq);
                int drow = row * nx;
                for (int x = 0; x < nx; x++)
                    if (outR[x] < dst[drow + x])
                        dst[drow + x] = outR[x];
            }
        }

        // Cells still at +Infinity had no sampled cell in reach.
        for (int i = 0; i < dst.Length; i++)
            if (float.IsPositiveInfinity(dst[i]))
                dst[i] = float.NaN;
        return dst;
    }

    /// <summary>Sliding window minimum via a monotonic deque: the front is the
    /// window's minimum; values the incoming one is not above are dropped from the back.</summary>
    static void SlidingMin(float[] row, float[] outp, int half, int[] dq)
    {
        int n = row.Length;
        int head = 0, tail = 0, r = 0;
        for (int x = 0; x < n; x++)
        {
            // The right window edge is clipped to the row end, and a negative left edge is simply
            // never reached.
            int xr = Math.Min(n - 1, x + half);
            while (r <= xr)
            {
                // Back entries not below the newcomer can never be a window minimum again, so the
                // deque stays strictly increasing front to back.
                while (tail > head && row[dq[tail - 1]] >= row[r])
                    tail--;
                dq[tail++] = r++;
            }

            // The pop cannot empty the deque, because the last index pushed is at least x. Each
            // index enters and leaves once, so a row costs O(n) whatever the width.
            while (dq[head] < x - half)
                head++;
            outp[x] = row[dq[head]];
        }
    }

    /// <summary>
    /// Emit the class spans of one column between <paramref name="lo"/> and
    /// <paramref name="hi"/>. A temporary dump takes the whole span. Otherwise the part
    /// below the design limit is OutDesign; above it a slide is Slide, no plan is NoPlan,
    /// and the rest splits at the plan level into InPlan above and OutPlanInDesign below.
    /// </summary>
    public static void Split(double lo, double hi, double planLim, double designLim,
                             bool slide, bool temp, Action<PlanClass, double> add)
    {
        if (hi <= lo)
            return;
        if (temp)
        {
            add(PlanClass.TempDump, hi - lo);
            return;
        }

        // A NaN design level means no design limit, so nothing becomes OutDesign.
        double limit = double.IsNaN(designLim) ? double.NegativeInfinity : designLim;
        // For example, lo 100, hi 110, design 102 and plan 105 give OutDesign 2 m, then from =
        // 102, InPlan 5 m and OutPlanInDesign 3 m; the pieces always sum to hi - lo.
        if (limit > lo)
            add(PlanClass.OutDesign, Math.Min(hi, limit) - lo);
        double from = Math.Max(lo, limit);
        if (hi <= from)
            return;
        if (slide)
        {
            add(PlanClass.Slide, hi - from);
            return;
        }
        if (double.IsNaN(planLim))
        {
            add(PlanClass.NoPlan, hi - from);
            return;
        }
        // A plan level below from sends all of hi - from to InPlan, and one above hi sends it all
        // to OutPlanInDesign.
        if (hi > planLim)
            add(PlanClass.InPlan, hi - Math.Max(from, planLim));
        if (planLim > from)
            add(PlanClass.OutPlanInDesign, Math.Min(hi, planLim) - from);
    }

    /// <summary>
    /// The grid as runs along x of blocks whose majority class agrees. The block size
    /// doubles (up to 64 cells) until the runs fit in <paramref name="maxStrips"/>.
    /// </summary>
    public static List<(PlanClass Cls, double X0, double X1, double Y0, double Y1)> Strips(
        PlanClassGrid g, int maxStrips = 30_000)
    {
        // blk runs 1, 2, 4 up to 64, and the 64-cell result is returned even if it still exceeds
        // maxStrips.
        for (int blk = 1; ; blk *= 2)
        {
            var strips = StripsAt(g, blk);
            if (strips.Count <= maxStrips || blk >= 64)
                return strips;
        }
    }

    private static List<(PlanClass Cls, double X0, double X1, double Y0, double Y1)> StripsAt(PlanClassGrid g, int blk)
    {
        var strips = new List<(PlanClass Cls, double X0, double X1, double Y0, double Y1)>();
        // Ceiling division lets partial blocks cover the ragged right and top edges.
        int nxB = (g.Nx + blk - 1) / blk;
        int nyB = (g.Ny + blk - 1) / blk;
        var tally = new int[All.Length];
        for (int by = 0; by < nyB; by++)
        {
            int run = -1, startBx = 0;
            // bx == nxB is a sentinel of class -1 that closes the row's last run.
            for (int bx = 0; bx <= nxB; bx++)
            {
                int cls = -1;
                if (bx < nxB)
                {
                    Array.Clear(tally, 0, tally.Length);
                    int planned = 0;
                    for (int y = by * blk; y < Math.Min(g.Ny, (by + 1) * blk); y++)
                        for (int x = bx * blk; x < Math.Min(g.Nx, (bx + 1) * blk); x++)
                        {
                            var c = g.Cls[y * g.Nx + x];
                            if (c != PlanClassGrid.None)
                            {
                                tally[c]++;
                                planned++;
                            }
                        }

                    // A block is classed when at least half of its real cells are classified, so a
                    // full 4 by 4 block needs 8, and a smaller edge block needs half of its own
                    // size.
                    if (planned * 2 >= Math.Min(blk, g.Nx - bx * blk) * Math.Min(blk, g.Ny - by * blk)
                        // 1:1 keeps every single occupied cell.
                        || blk == 1 && planned > 0)
                    {
                        // The class held by the most cells takes the block.
                        int winner = 0;
                        // Ties go to the lower class value.
                        for (int c = 1; c < tally.Length; c++)
                            if (tally[c] > tally[winner])
                                winner = c;
                        cls = winner;
                    }
                }

                if (cls != run)
                {
                    // Unclassed stretches end a strip but are never emitted, and the right edge is
                    // clamped to the grid width.
                    if (run >= 0)
                        strips.Add(((PlanClass)run, g.X0 + startBx * blk * g.Cell, g.X0 + Math.Min(g.Nx, bx * blk) * g.Cell,
                            g.Y0 + by * blk * g.Cell, g.Y0 + Math.Min(g.Ny, (by + 1) * blk) * g.Cell));
                    run = cls;
                    startBx = bx;
                }
            }
        }

        return strips;
    }
}
