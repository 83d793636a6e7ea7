/*
 * Decides for each terrain triangle whether it is drawn as rock. EdgeNeighbors builds the
 * edge-adjacency table that Classify uses, or the caller supplies it. With minArea at 0 or below,
 * Classify tests each triangle's own slope. Otherwise it tests the summed normal of a triangle and
 * its neighbors, then removes rock patches below minArea, fills enclosed non-rock holes below it,
 * and flips triangles that disagree with two or more neighbors. The free mask limits which
 * triangles are decided and walked, and CountPatches returns the number of connected rock patches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Scene3D.Logic
{
    /// <summary>
    /// Quyet dinh <b>tam giac nao cua dia hinh</b> duoc to mau da, theo do doc
    /// duoc lam tron qua cac tam giac ke canh, bo cac mang nho va cac tam giac le.
    /// </summary>
    public static class RockSmoothing
    {
        /// <summary>Tam giac ke canh: phan tu <c>3*t+e</c> = chi so tam giac ke canh e cua tam giac t, hoac -1.</summary>
        public static int[] EdgeNeighbors(int[] tri)
        {
            // Trailing indices that do not make a whole triangle are ignored.
            int count = tri.Length - tri.Length % 3;
            var key = new long[count];
            var order = new int[count];
            for (int i = 0; i < count; i++)
            {
                // Slot i is the edge from vertex tri[i] to the next corner of the same triangle,
                // wrapping from the third corner back to the first.
                int a = tri[i], b = tri[i % 3 == 2 ? i - 2 : i + 1];
                long lo = Math.Min(a, b), hi = Math.Max(a, b);
                // The key packs the sorted vertex pair, so both directions of an edge give the
                // same key.
                key[i] = (lo << 32) | hi;
                order[i] = i;
            }
            // Sorting the keys together with their slot positions brings identical edges next to
            // each other.
            Array.Sort(key, order);

            var nb = new int[count];
            for (int i = 0; i < count; i++)
                nb[i] = -1;

            for (int i = 0; i < count; )
            {
                int j = i + 1;
                while (j < count && key[j] == key[i])
                    j++;
                if (j - i == 2) // canh dung chung boi dung hai tam giac
                {
                    // Dividing a slot position by 3 gives its triangle index.
                    nb[order[i]] = order[i + 1] / 3;
                    nb[order[i + 1]] = order[i] / 3;
                }
                // Edges used by one triangle or by three or more stay -1, so such edges give no
                // neighbor.
                i = j;
            }
            return nb;
        }

        /// <summary>
        /// Quyet dinh cho tung tam giac: <c>true</c> = to mau da.
        /// </summary>
        /// <param name="x">Toa do theo x</param>
        /// <param name="y">Toa do theo y</param>
        /// <param name="z">Cao do</param>
        /// <param name="tri">Chi so dinh, 3 dinh moi tam giac</param>
        /// <param name="slopeDeg">Nguong do doc</param>
        /// <param name="minArea">Dien tich toi thieu cua mot mang cung trang thai (0 = tat lam tron)</param>
        public static bool[] Classify(
            double[] x, double[] y, double[] z, int[] tri,
            bool[] free, double slopeDeg, double minArea, out int patches,
            bool[] solid = null, int[] neighbors = null)
        {
            int count = tri.Length / 3;
            var rock = new bool[count];
            // The threshold is clamped to [0, 89.999] degrees before taking its tangent, which
            // keeps it finite.
            double tan = Math.Tan(Math.Max(0, Math.Min(89.999, slopeDeg)) * Math.PI / 180.0);

            if (minArea <= 0)
            {
                // Khong lam tron: xet rieng tung tam giac.
                for (int t = 0; t < count; t++)
                {
                    // Triangles outside free stay false.
                    if (!free[t])
                        continue;
                    int a = tri[3 * t], b = tri[3 * t + 1], c = tri[3 * t + 2];
                    // The gradient's length is the tangent of the slope; e.g. a gradient of (0.6,
                    // 0.8) has length 1, which is 45 degrees. A null gradient leaves the triangle
                    // false.
                    if (OpenPit.Logic.SlopeArrows.Gradient(x[a], y[a], z[a], x[b], y[b], z[b], x[c], y[c], z[c]) is ValueTuple<double, double> g)
                        rock[t] = Math.Atan(Math.Sqrt(g.Item1 * g.Item1 + g.Item2 * g.Item2)) * 180.0 / Math.PI > slopeDeg;
                }
                patches = CountPatches(rock, free, neighbors ?? EdgeNeighbors(tri), tri, x, y, null);
                return rock;
            }

            // 1) Do doc theo tong phap tuyen cua tam giac va cac tam giac ke canh.
            int[] nb = neighbors ?? EdgeNeighbors(tri);
            var eX = new double[count];
            var eY = new double[count];
            var eZ = new double[count];
            var area = new double[count];
            for (int t = 0; t < count; t++)
            {
                int i0 = tri[3 * t], i1 = tri[3 * t + 1], i2 = tri[3 * t + 2];
                double ax = x[i1] - x[i0], ay = y[i1] - y[i0], az = z[i1] - z[i0];
                double bx = x[i2] - x[i0], by = y[i2] - y[i0], bz = z[i2] - z[i0];
                // Cross product of two edges, whose length is twice the triangle's area.
                double nx = ay * bz - az * by;
                double ny = az * bx - ax * bz;
                double nz = ax * by - ay * bx;
                if (nz < 0)
                {
                    // Phap tuyen luon huong len.
                    nx = -nx; ny = -ny; nz = -nz;
                }
                eX[t] = nx;
                eY[t] = ny;
                eZ[t] = nz;
                area[t] = nz / 2.0; // = dien tich hinh chieu bang cua tam giac
            }

            for (int t = 0; t < count; t++)
            {
                if (!free[t])
                    continue;
                double sx = eX[t], sy = eY[t], sz = eZ[t];
                // The normals are not normalized, so each neighbor weighs in by its area;
                // neighbors marked false in solid are left out.
                for (int e = 0; e < 3; e++)
                {
                    int n = nb[3 * t + e];
                    if (n < 0)
                        continue;
                    if (solid != null && !solid[n])
                        continue;
                    sx += eX[n];
                    sy += eY[n];
                    sz += eZ[n];
                }
                double sxy = Math.Sqrt(sx * sx + sy * sy);
                // A zero summed normal gives no slope, and the triangle stays false.
                if (sxy == 0 && sz == 0)
                    continue;
                // sxy/sz is the tangent of the averaged slope; e.g. at 30 degrees (tan ≈ 0.577), a
                // summed normal of (1, 0, 1.5) gives 0.667 and is rock.
                rock[t] = sxy > tan * sz; // do doc vuot nguong
            }

            // 2) Bo cac mang nho hon minArea: mang da nho thanh dat, lo dat nho kin giua da thanh da.
            int[] seen = new int[count];
            var stack = new List<int>();
            var patch = new List<int>();
            // Phase 0 handles rock patches and phase 1 non-rock ones, so holes are judged after
            // small rock patches are already gone.
            for (int phase = 0; phase < 2; phase++)
            {
                bool want = phase == 0;
                for (int i = 0; i < count; i++)
                    seen[i] = 0;
                for (int start = 0; start < count; start++)
                {
                    if (!free[start] || rock[start] != want || seen[start] != 0)
                        continue;
                    patch.Clear();
                    stack.Clear();
                    stack.Add(start);
                    seen[start] = 1;
                    double sum = 0;
                    bool touchesFree = false;
                    while (stack.Count > 0)
                    {
                        int t = stack[stack.Count - 1];
                        stack.RemoveAt(stack.Count - 1);
                        patch.Add(t);
                        sum += area[t];
                        for (int e = 0; e < 3; e++)
                        {
                            int n = nb[3 * t + e];
                            if (n < 0 || !free[n])
                            {
                                touchesFree = true; // cham bien luoi hoac tam giac khong xet
                                continue;
                            }
                            if (rock[n] != want || seen[n] != 0)
                                continue;
                            seen[n] = 1;
                            stack.Add(n);
                        }
                    }
                    // Written as !(sum >= minArea), this also catches a NaN sum.
                    if (!(sum >= minArea))
                    {
                        if (want)
                        {
                            foreach (int t in patch)
                                rock[t] = false;
                        }
                        else if (!touchesFree) // chi lap lo nam tron trong da
                        {
                            foreach (int t in patch)
                                rock[t] = true;
                        }
                    }
                }
            }

            // 3) Dao trang thai tam giac co tu hai canh ke khac trang thai.
            var originalRock = (bool[])rock.Clone();
            // Counts read the snapshot, so one flip does not change its neighbors' counts in the
            // same pass.
            for (int t = 0; t < count; t++)
            {
                if (!free[t])
                    continue;
                int opposite = 0;
                for (int e = 0; e < 3; e++)
                {
                    int n = nb[3 * t + e];
                    if (n >= 0 && free[n] && originalRock[n] != originalRock[t])
                        opposite++;
                }
                // Two or three disagreeing neighbors flip the triangle; e.g. a rock triangle with
                // two non-rock neighbors becomes non-rock.
                if (opposite >= 2)
                    rock[t] = !originalRock[t];
            }
            // The seen array is reused as the visit buffer.
            patches = CountPatches(rock, free, nb, tri, x, y, seen);
            return rock;
        }

        /// <summary>Dem so mang da lien canh.</summary>
        private static int CountPatches(bool[] rock, bool[] free, int[] nb, int[] tri, double[] x, double[] y, int[] buffer)
        {
            // Iterative depth-first flood fill over edge neighbors inside free; every rock
            // triangle not yet visited starts a new patch.
            int count = rock.Length;
            var seen = buffer ?? new int[count];
            for (int i = 0; i < count; i++)
                seen[i] = 0;
            var stack = new List<int>();
            int found = 0;
            for (int start = 0; start < count; start++)
            {
                if (!free[start] || !rock[start] || seen[start] != 0)
                    continue;
                found++;
                seen[start] = 1;
                stack.Add(start);
                while (stack.Count > 0)
                {
                    int t = stack[stack.Count - 1];
                    stack.RemoveAt(stack.Count - 1);
                    for (int e = 0; e < 3; e++)
                    {
                        int n = nb[3 * t + e];
                        if (n >= 0 && free[n] && rock[n] && seen[n] == 0)
                        {
                            seen[n] = 1;
                            stack.Add(n);
                        }
                    }
                }
            }
            return found;
        }
    }
}
