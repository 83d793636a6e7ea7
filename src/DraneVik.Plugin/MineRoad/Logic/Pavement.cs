/*
 * Computes the pavement layers of one cross-section and corrects its cut and fill for them and for
 * topsoil stripping, then builds the basis text lines for a template. Apply expects Cut and Fill
 * to be already computed against the finished design line. It keeps those values as raw copies. It
 * then walks the section in segments between breakpoints, where the design, the ground and the
 * layer coverage are each linear or constant. On each segment it swaps the raw contribution for
 * the one measured against the subgrade and the stripped ground, using DesignZ and PosPart.
 * HalfWidths sets how far each layer reaches.
 */
namespace DraneVik.Plugin.Features.MineRoad.Logic;

public static class Pavement
{
    public const string Cite = "theo hồ sơ thiết kế được duyệt (TCVN 4054:2005 / 22TCN 211-06 nếu áp dụng)";

    /// <summary>
    /// Takes half of Width when Width is positive, otherwise the lane edge, then adds Extend. The
    /// result is capped at the wider of the lane and shoulder edges and floored at 0. Example:
    /// Width 7 and Extend 0.5 give 4.0, which a lane edge of 3.5 and a shoulder edge of 3.75 cap to
    /// 3.75.
    /// </summary>
    public static (double L, double R) HalfWidths(PavementLayer layer, CrossResult x)
    {
        double carL = Math.Abs(x.Left.LaneEdge), carR = Math.Abs(x.Right.LaneEdge);
        double hCapL = Math.Max(carL, Math.Abs(x.Left.ShoulderEdge)), hCapR = Math.Max(carR, Math.Abs(x.Right.ShoulderEdge));
        double L = (layer.Width > 0 ? layer.Width / 2 : carL) + layer.Extend;
        double R = (layer.Width > 0 ? layer.Width / 2 : carR) + layer.Extend;
        return (Math.Max(0, Math.Min(L, hCapL)), Math.Max(0, Math.Min(R, hCapR)));
    }

    /// <summary>Design elevation at any off — piecewise-linear on the sorted station.</summary>
    public static double DesignZ(IReadOnlyList<OZ> d, double o)
    {
        if (o <= d[0].O)
        {
            return d[0].Z;
        }

        for (int i = 1; i < d.Count; i++)
        {
            if (o <= d[i].O)
            {
                double span = d[i].O - d[i - 1].O;
                return span < 1e-12 ? d[i].Z : d[i - 1].Z + (d[i].Z - d[i - 1].Z) * (o - d[i - 1].O) / span;
            }
        }

        return d[^1].Z;
    }

    /// <summary>∫max(f,0) over a segment of width w where f is linear between fa and fb;
    /// 0 when w ≤ 0.</summary>
    public static double PosPart(double fa, double fb, double w)
    {
        if (w <= 0)
        {
            return 0;
        }

        if (fa >= 0 && fb >= 0)
        {
            return (fa + fb) / 2 * w;
        }

        if (fa <= 0 && fb <= 0)
        {
            return 0;
        }

        // Example: fa = 2, fb = −2, w = 4 give zc = 0.5, so the positive triangle is 2 · 0.5 · 4 /
        // 2 = 2.
        double zc = fa / (fa - fb); // zero at fraction zc; triangle either side
        return fa > 0 ? fa * zc * w / 2 : fb * (1 - zc) * w / 2;
    }

    /// <summary>
    /// Computes the pavement layer areas and polygons, adjusts the cross's cut/fill to the
    /// bottom of the pavement structure (when PavementToSubgrade) and to the stripped ground,
    /// and computes the stripping area and lines.
    /// </summary>
    public static void Apply(CrossResult x, CrossTemplate t)
    {
        // The raw copies are saved before any early return, so CutRaw and FillRaw are always set
        // even when nothing is adjusted.
        x.CutRaw = x.Cut;
        x.FillRaw = x.Fill;
        int n = t.Pavement.Count;
        x.Layers = new double[n];
        if ((n == 0 && t.StripDepth <= 0) || x.Design.Count < 2)
        {
            return;
        }

        var design = x.Design;
        double dOff = design[0].O, dEnd = design[^1].O;
        var bounds = new List<(double L, double R, double top, double th)>();
        double depth = 0; // accumulated depth
        for (int i = 0; i < n; i++)
        {
            var layer = t.Pavement[i];
            // Layer area is horizontal width times thickness, not slope length. A negative
            // thickness counts as 0.
            double th = Math.Max(0, layer.Thickness);
            var (L, R) = HalfWidths(layer, x);
            double offLo = Math.Max(dOff, -L), offHi = Math.Min(dEnd, R);
            // Bounds are recorded even for empty layers, so their indices stay aligned with
            // t.Pavement. The th > 0 check below skips the empty ones.
            bounds.Add((offLo, offHi, depth, th));
            if (th > 0 && offHi - offLo > 1e-9)
            {
                x.Layers[i] = th * (offHi - offLo);
                // The layer's top edge is the design line lowered by the thickness of the layers
                // above it. Its bottom edge is the same points reversed and lowered by th, which
                // closes the ring.
                var poly = new List<OZ> { new(offLo, DesignZ(design, offLo) - depth) };
                poly.AddRange(design.Where(p => p.O > offLo + 1e-9 && p.O < offHi - 1e-9)
                    .Select(p => new OZ(p.O, p.Z - depth)));
                poly.Add(new OZ(offHi, DesignZ(design, offHi) - depth));
                var sub = poly.ToList();
                for (int k = poly.Count - 1; k >= 0; k--)
                {
                    sub.Add(new OZ(poly[k].O, poly[k].Z - th));
                }

                x.LayerPolygons.Add(sub);
            }
            else
            {
                // An empty polygon keeps LayerPolygons index-aligned with Layers.
                x.LayerPolygons.Add([]);
            }

            depth += th;
        }

        double hs = Math.Max(0, t.StripDepth);
        var ground = x.Ground;
        var offs = new List<double> { dOff, dEnd };
        offs.AddRange(design.Select(p => p.O));
        offs.AddRange(ground.Breaks.Where(o => o > dOff && o < dEnd));
        foreach (var b in bounds)
        {
            offs.Add(b.L);
            offs.Add(b.R);
        }

        // Rounding to 9 decimals merges near-identical breakpoints, so Distinct removes slivers
        // that the w < 1e-9 check would otherwise have to skip.
        offs = offs.Where(o => o >= dOff - 1e-9 && o <= dEnd + 1e-9)
            .Select(o => Math.Round(o, 9)).Distinct().OrderBy(o => o).ToList();

        bool toSubgrade = t.PavementToSubgrade && n > 0;
        double dCut = 0, dFill = 0;
        for (int k = 0; k + 1 < offs.Count; k++)
        {
            double o0 = offs[k], o1 = offs[k + 1];
            double w = o1 - o0, mid = (o0 + o1) / 2;
            // Segments where the ground is undefined at either end or at the midpoint are skipped.
            // This covers a gap between ground parts.
            if (w < 1e-9 || !ground.TryZ(o0, out double g0) || !ground.TryZ(o1, out double g1)
                || !ground.TryZ(mid, out _))
            {
                continue;
            }

            // bottom: deepest layer bottom over this segment; sumTh: layer thicknesses present
            double bottom = 0, sumTh = 0;
            if (toSubgrade)
            {
                foreach (var b in bounds)
                {
                    if (mid >= b.L && mid <= b.R && b.th > 0)
                    {
                        // Where only a lower, wider layer is present, bottom exceeds sumTh. The
                        // unoccupied depth above that layer is added to fill below.
                        bottom = Math.Max(bottom, b.top + b.th);
                        sumTh += b.th;
                    }
                }
            }

            double z0 = DesignZ(design, o0), z1 = DesignZ(design, o1);
            double cutTop = PosPart(g0 - z0, g1 - z1, w);
            double fillTop = PosPart(z0 - g0, z1 - g1, w);
            // Measured against the subgrade (design minus bottom) and the stripped ground (ground
            // minus hs). Example: ground 0.5 above design, bottom 0.3 and hs 0.2 give cutSub 0.6·w
            // against cutTop 0.5·w, so cut grows by 0.1·w.
            double cutSub = PosPart(g0 - hs - (z0 - bottom), g1 - hs - (z1 - bottom), w);
            double fillSub = PosPart(z0 - bottom - (g0 - hs), z1 - bottom - (g1 - hs), w)
                + Math.Max(0, bottom - sumTh) * w;
            dCut += cutSub - cutTop;
            dFill += fillSub - fillTop;
        }

        // Only the difference is applied, so the raw Cut and Fill keep their own integration. The
        // clamp stops a large correction from going negative.
        x.Cut = Math.Max(0, x.Cut + dCut);
        x.Fill = Math.Max(0, x.Fill + dFill);

        if (hs > 0)
        {
            // The strip range is the design extent, meaning the slope toes on the unstripped
            // ground, widened by StripExtend on each side.
            double s0 = dOff - Math.Max(0, t.StripExtend), s1 = dEnd + Math.Max(0, t.StripExtend);
            double stripWidth = 0;
            foreach (var part in ground.Parts)
            {
                var line = part.Where(p => p.S > s0 && p.S < s1).Select(p => new OZ(p.S, p.Z - hs)).ToList();
                // The range is clipped to this ground part, and its clipped width is added to the
                // strip width.
                double a = Math.Max(s0, part[0].S), b = Math.Min(s1, part[^1].S);
                if (b - a < 1e-9)
                {
                    continue;
                }

                stripWidth += b - a;
                if (ground.TryZ(a, out double za))
                {
                    // The end points are interpolated on the ground, so each strip line begins and
                    // ends exactly at the clipped range.
                    line.Insert(0, new OZ(a, za - hs));
                }

                if (ground.TryZ(b, out double zb))
                {
                    line.Add(new OZ(b, zb - hs));
                }

                if (line.Count >= 2)
                {
                    x.StripLines.Add(line.OrderBy(p => p.O).ToList());
                }
            }

            x.Strip = hs * stripWidth;
        }
    }

    /// <summary>
    /// Returns one line describing the layers (or their absence), one for the cut/fill reference
    /// mode, one for stripping, and a closing line saying fill carries no compaction factor.
    /// </summary>
    public static List<string> Basis(CrossTemplate t)
    {
        var L = new List<string>();
        if (t.Pavement.Count > 0)
        {
            string desc = string.Join("; ", t.Pavement.Select((l, i) =>
                $"{i + 1}. {l.Name}{(l.Material.Length > 0 ? " (" + l.Material + ")" : "")} dày {Comma(l.Thickness)} m, " +
                $"rộng {(l.Width > 0 ? Comma(l.Width) + " m" : "theo phần xe chạy")}" +
                (Math.Abs(l.Extend) > 1e-9 ? $" {(l.Extend > 0 ? "+" : "−")} {Comma(Math.Abs(l.Extend))} m mỗi bên" : "")));
            L.Add($"Kết cấu áo đường theo hồ sơ thiết kế được duyệt (TCVN 4054:2005 / 22TCN 211-06 nếu áp dụng): {desc}. " +
                  "F lớp = h · (B trái + B phải) — lớp song song mặt đường hoàn thiện, không vượt mép lề; " +
                  "V lớp cùng công thức giữa 2 cọc.");
            L.Add(t.PavementToSubgrade
                ? "Đào / đắp nền tính tới đáy kết cấu áo đường (khuôn đường); phần hở dưới lề giữa các lớp hẹp tính vào đắp."
                : "Đào / đắp nền tính tới mặt đường hoàn thiện — khối lượng lớp áo đường chỉ để thống kê " +
                  "(không trừ vào đào / đắp).");
        }
        else
        {
            L.Add("Chưa có kết cấu áo đường (đào / đắp tới mặt đường hoàn thiện).");
        }

        if (t.StripDepth > 0)
        {
            L.Add($"{t.StripName} theo hồ sơ thiết kế được duyệt (TCVN 4054:2005 / 22TCN 211-06 nếu áp dụng): " +
                  $"dày h_b = {Comma(t.StripDepth)} m trong phạm vi chiếm đất (giữa 2 điểm chạm taluy" +
                  (t.StripExtend > 0 ? $", rộng thêm {Comma(t.StripExtend)} m mỗi bên" : "") + "); " +
                  "F bóc = h_b · B; khối lượng bóc tính riêng, đào / đắp nền tính từ mặt đất sau bóc " +
                  "(điểm chạm taluy lấy theo mặt đất trước khi bóc).");
        }
        else
        {
            L.Add("Chưa tính bóc lớp hữu cơ / phong hoá.");
        }

        L.Add("Đắp chưa nhân hệ số đầm nén / tơi xốp.");
        return L;
    }

    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Formats with at most three decimals and a comma separator. Example: 0.25 gives "0,25".
    /// </summary>
    internal static string Comma(double v) => v.ToString("0.###", Inv).Replace('.', ',');
}
