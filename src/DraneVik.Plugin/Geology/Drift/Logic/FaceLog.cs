/*
 * Records one drift face and turns it into drawing geometry in face coordinates, with the origin
 * at the floor centre, x across the face and y upward. Normal and Offsets both take their angle
 * from ApparentDip, and together they put each layer boundary on a line nx·x + ny·y = offset.
 * Cells cuts the Ring outline along every fault and gives each piece an accumulated throw. Bands
 * and Boundaries then redraw the layer lines inside each piece, lowered by that throw. Check and
 * CheckCodes only collect messages, and no geometry method calls them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.Geology.Drift.Logic;

/// <summary>Dữ liệu nhật trình địa chất một mặt gương lò: hình mặt gương, thế nằm vỉa, các lớp và đứt gãy.</summary>
public sealed class FaceLog
{
    public int? FaceIndex { get; set; }            // số mặt gương trên bản vẽ
    public double Station { get; set; }            // khoảng cách từ cửa lò đến gương [m]
    public FaceShape Shape { get; set; }
    public double DriftAzimuth { get; set; }       // phương vị chuyển lò [°]
    public double DipAzimuth { get; set; }         // phương vị hướng dốc của mặt vỉa [°]
    public double Dip { get; set; }                // độ dốc thực của mặt vỉa [°]
    public bool ManualApparent { get; set; }       // đo tay góc dốc biểu kiến — không cần phương vị chuyển lò
    public double Apparent { get; set; }           // dip biểu kiến tay [°], −90…90
    public FaceThickness Mode { get; set; } = FaceThickness.Normal; // kiểu tính chiều dày lớp
    public string? DrawnName { get; set; }
    /// <summary>Toạ độ gương [m].</summary>
    public double? X { get; set; }
    public double? Y { get; set; }
    public string Name { get; set; } = "";         // vd "GX-01"
    public string DriftName { get; set; } = "";    // tên lò
    public string FaceDate { get; set; } = "";     // ngày ghi mặt gương
    public double Scale { get; set; } = 50;
    public double Width { get; set; } = 4.5;       // rộng đáy gương [m]
    public double Height { get; set; } = 3.5;      // chiều cao gương [m]; cao = rộng/2 thì vòm là nửa cung tròn
    public double TopWidth { get; set; } = 3.5;    // rộng nóc [m] (mặt hình thang, đáy = Width)
    public List<double[]> Outline { get; set; } = new();  // biên polyline khép kín lấy từ bản vẽ [m, mốc tại tâm đáy]
    public double OutlineUnit { get; set; } = 1;   // đơn vị bản vẽ → mét khi lấy Outline
    public List<FaceLayer> Layers { get; set; } = new(); // từ nền lên trên; chỉ lớp trên cùng có thể để 0 (tới hết gương)
    public List<FaceFault> Faults { get; set; } = new();
    public string Note { get; set; } = "";

    /// <summary>Dip biểu kiến trên mặt gương và bên nghiêng.</summary>
    public FaceApparent ApparentDip() => ManualApparent
        ? new FaceApparent(Math.Min(90, Math.Abs(Apparent)), Math.Abs(Apparent) < 1e-9 ? 0 : Math.Sign(Apparent))
        : FaceMath.Apparent(Dip, DipAzimuth, DriftAzimuth);

    /// <summary>
    /// An empty list means the record passed. The engineering warnings run only when there is no
    /// hard error and at least two layers, since a single layer has no boundary to misplace.
    /// </summary>
    public List<string> Check()
    {
        var issues = new List<string>();
        if (Name.Trim().Length == 0) issues.Add("Chưa có tên gương.");
        if (Scale <= 0) issues.Add("Tỷ lệ phải > 0.");
        switch (Shape)
        {
            case FaceShape.Trapezoid:
                if (Width <= 0 || Height <= 0 || TopWidth <= 0) issues.Add("Rộng nền, rộng nóc, chiều cao gương phải > 0.");
                break;
            case FaceShape.Polyline:
                if (Outline.Count < 3) issues.Add("Chưa chọn polyline kín làm biên gương (cần ≥ 3 đỉnh).");
                break;
            default:
                if (Width <= 0 || Height <= 0) issues.Add("Chiều rộng, chiều cao gương phải > 0.");
                break;
        }
        if (Layers.Count == 0) issues.Add("Chưa có lớp nào (ghi từ nền lên).");
        // Offsets never reads the top layer's thickness, so zero does no harm there. Every layer
        // below it needs a positive gap to its boundary.
        for (var i = 0; i < Layers.Count; i++)
            if (Layers[i].Thickness < 0 || (Layers[i].Thickness <= 0 && i < Layers.Count - 1))
                issues.Add($"Lớp {i + 1}: chiều dày phải > 0 (chỉ lớp trên cùng được để 0 = tới hết gương).");
        // Dip and both azimuths feed only the computed apparent dip, so a hand-measured apparent
        // dip leaves them unchecked.
        if (!ManualApparent)
        {
            if (Dip < 0 || Dip > 90) issues.Add("Góc dốc vỉa phải trong 0–90°.");
            if (DipAzimuth < 0 || DipAzimuth > 360 || DriftAzimuth < 0 || DriftAzimuth > 360)
                issues.Add("Phương vị phải trong 0–360°.");
        }
        else if (Math.Abs(Apparent) > 90) issues.Add("Góc dốc biểu kiến phải trong −90…90°.");
        // Cảnh báo kỹ thuật: lớp gần dựng đứng trên gương (β > 85°) hoặc mặt lớp gần song song với gương.
        if (issues.Count == 0 && Layers.Count > 1)
        {
            var app = ApparentDip();
            // Above 85°, the cos β factor in Offsets drops under about 0.087, which squeezes every
            // vertical-thickness boundary toward the line through the floor centre.
            if (Mode == FaceThickness.Normal && app.Beta > 85)
                issues.Add($"Lớp gần dựng đứng trên gương (β = {app.Beta:0.#}°) — không đo được chiều dày theo phương đứng; chọn chiều dày thật (vuông góc mặt lớp).");
            // A NormalFactor below 0.02 means the bedding and face planes meet at less than about
            // 1.15°.
            if (!ManualApparent && FaceMath.NormalFactor(Dip, DipAzimuth, DriftAzimuth) < 0.02)
                issues.Add("Mặt lớp gần song song với mặt gương — cả gương nằm trong một lớp; các lớp nối tiếp nhau theo trục lò (dùng Cột địa tầng).");
        }
        foreach (var f in Faults)
        {
            if (f.Angle <= 0 || f.Angle > 90) issues.Add($"Đứt gãy {f.Name}: góc phải trong (0, 90]°.");
            if (f.Throw < 0) issues.Add($"Đứt gãy {f.Name}: biên độ phải ≥ 0.");
        }
        return issues;
    }

    /// <summary>Mã lớp phải có trong bảng mã nham thạch.</summary>
    public List<string> CheckCodes(Func<int, bool> exists)
        => Layers.Select((l, i) => (l, i)).Where(x => !exists(x.l.Code))
            .Select(x => $"Lớp {x.i + 1}: mã {x.l.Code} không có trong bảng mã nham thạch.").ToList();

    /// <summary>Vòng mặt gương (ngược chiều kim đồng hồ, mốc tại tâm đáy) theo hình mặt.</summary>
    public List<(double x, double y)> Ring()
    {
        // Every shape uses the floor-centre frame. Polyline expects Outline to be in it already,
        // as OutlineFrom produces, and skips entries with fewer than two numbers. Any other shape
        // becomes a 24-segment arch.
        var halfW = Width / 2;
        var ring = Shape switch
        {
            FaceShape.Rectangle => new List<(double x, double y)>(4) { (-halfW, 0), (halfW, 0), (halfW, Height), (-halfW, Height) },
            FaceShape.Trapezoid => new List<(double x, double y)>(4) { (-halfW, 0), (halfW, 0), (TopWidth / 2, Height), (-TopWidth / 2, Height) },
            FaceShape.Polyline => Outline.Where(p => p.Length >= 2).Select(p => (p[0], p[1])).ToList(),
            _ => FaceMath.Arch(Width, Height, 24)
        };
        // Reversing a ring with negative signed area gives a polyline drawn in either direction
        // the same winding as the built-in shapes.
        return FaceMath.SignedArea(ring) < 0 ? ring.AsEnumerable().Reverse().ToList() : ring;
    }

    /// <summary>Offset cộng dồn của các ranh giới lớp (từ nền lên), đo dọc pháp tuyến mặt lớp.</summary>
    public List<double> Offsets()
    {
        var app = ApparentDip();
        // along converts a thickness into a distance along the boundary normal.
        // FaceThickness.Normal uses cos β, so each boundary crosses x = 0 at the summed thickness.
        // Other modes divide by NormalFactor, or use 1 for a hand-measured apparent dip. Example:
        // β = 60° with thicknesses 1 and 2 below the top layer gives offsets 0.5 and 1.5, which
        // cross x = 0 at y = 1 and y = 3.
        var along = Mode == FaceThickness.Normal ? Math.Cos(app.Beta * Math.PI / 180)
            : ManualApparent ? 1 : 1 / Math.Max(1e-9, FaceMath.NormalFactor(Dip, DipAzimuth, DriftAzimuth));
        var offs = new List<double>();
        double c = 0;
        for (var i = 0; i < Layers.Count - 1; i++) { c += Layers[i].Thickness * along; offs.Add(c); }
        return offs;
    }

    /// <summary>Pháp tuyến mặt lớp trên mặt gương.</summary>
    public (double nx, double ny) Normal()
    {
        // Returns the unit normal (Dir·sin β, cos β). β = 0 gives (0, 1) and level boundaries, and
        // Dir = +1 makes boundaries descend toward positive x.
        var app = ApparentDip();
        var rad = app.Beta * Math.PI / 180;
        return (app.Dir * Math.Sin(rad), Math.Cos(rad));
    }

    /// <summary>Các mảnh mặt gương sau khi cắt bởi từng đứt gãy; mỗi mảnh có độ dịch cộng dồn theo biên độ.
    /// Không có đứt gãy ⇒ 1 mảnh nguyên.</summary>
    public List<(List<(double x, double y)> ring, double zShift)> Cells()
    {
        // Each fault splits every current cell into its two sides. Zero-area pieces are dropped,
        // so a fault that misses a cell leaves it whole, and throws add up across successive
        // faults.
        var cells = new List<(List<(double x, double y)> ring, double zShift)> { (Ring(), 0) };
        foreach (var f in Faults)
        {
            var (nx, ny, c) = FaceMath.FaultLine(f);
            var next = new List<(List<(double x, double y)> ring, double zShift)>();
            foreach (var (ring, z) in cells)
            {
                // nx = sin a is always positive, so the ≥ c half r is the side toward larger x,
                // and DownRight decides which half receives the throw.
                var r = FaceMath.ClipHalf(ring, nx, ny, c, true);
                var l = FaceMath.ClipHalf(ring, nx, ny, c, false);
                if (FaceMath.Area(r) > 1e-9) next.Add((r, z + (f.DownRight ? f.Throw : 0)));
                if (FaceMath.Area(l) > 1e-9) next.Add((l, z + (f.DownRight ? 0 : f.Throw)));
            }
            cells = next;
        }
        return cells;
    }

    /// <summary>Dải của từng lớp trên từng mảnh mặt gương đã cắt bởi đứt gãy: (chỉ số lớp, mã lớp, vòng dải).</summary>
    public List<(int layer, int code, List<(double x, double y)> ring)> Bands()
    {
        var bands = new List<(int layer, int code, List<(double x, double y)> ring)>();
        if (Layers.Count == 0) return bands;
        var (nx, ny) = Normal();
        var offs = Offsets();
        foreach (var (cell, zShift) in Cells())
        {
            for (var i = 0; i < Layers.Count; i++)
            {
                var dip = cell;
                // Layer i lies between boundaries i − 1 and i; the bottom and top layers stay open
                // on one side and the cell edge closes them. Subtracting zShift·ny lowers the line
                // n·p = o by zShift. Example: β = 0, offset 1.5 and throw 0.5 put that boundary at
                // y = 1.0 in the down-thrown cell.
                if (i > 0) dip = FaceMath.ClipHalf(dip, nx, ny, offs[i - 1] - zShift * ny, true);
                if (i < Layers.Count - 1) dip = FaceMath.ClipHalf(dip, nx, ny, offs[i] - zShift * ny, false);
                if (dip.Count >= 3 && FaceMath.Area(dip) > 1e-9)
                    bands.Add((i, Layers[i].Code, dip));
            }
        }
        return bands;
    }

    /// <summary>Đường ranh giới giữa các lớp trên từng mảnh mặt gương (đã cắt theo đứt gãy).</summary>
    public List<((double, double) p0, (double, double) p1)> Boundaries()
    {
        var segs = new List<((double, double) p0, (double, double) p1)>();
        var (nx, ny) = Normal();
        var offs = Offsets();
        foreach (var (cell, zShift) in Cells())
            foreach (var o in offs) segs.AddRange(FaceMath.LineInPolygon(cell, nx, ny, o - zShift * ny));
        return segs;
    }

    /// <summary>Vết đứt gãy trên mặt gương (các đoạn nằm trong gương).</summary>
    public List<(FaceFault fault, (double x, double y) p0, (double x, double y) p1)> FaultTraces()
    {
        // Fault traces use the uncut Ring, and fault lines are never shifted by other faults'
        // throws, here or in Cells.
        var ring = Ring();
        var list = new List<(FaceFault, (double, double), (double, double))>();
        foreach (var f in Faults)
        {
            var (nx, ny, c) = FaceMath.FaultLine(f);
            foreach (var (p0, p1) in FaceMath.LineInPolygon(ring, nx, ny, c)) list.Add((f, p0, p1));
        }
        return list;
    }
}

/// <summary>Toán chiều dày/hình học mặt gương (mốc đo tại tâm đáy gương).</summary>
public static class FaceMath
{
    private const double D2R = Math.PI / 180;

    /// <summary>Dip biểu kiến trên mặt gương từ dip thực, phương vị hướng dốc và phương vị lò.</summary>
    public static FaceApparent Apparent(double dip, double dipAzimuth, double driftAzimuth)
    {
        // The face runs across the drift, so tan(apparent) = tan(dip)·|s|, where s is the sine of
        // the dip azimuth measured from the drift azimuth; the sign of s becomes Dir. Example: dip
        // 45°, dip azimuth 30° and drift 0° give s = 0.5 and about 26.6°.
        var s = Math.Sin((dipAzimuth - driftAzimuth) * D2R);
        // A level seam, or one dipping straight along the drift, shows level layers on the face.
        // This test runs first, so even a 90° dip returns 0 when s is zero.
        if (dip <= 0 || Math.Abs(s) < 1e-12) return new FaceApparent(0, 0);
        var sign = Math.Sign(s);
        if (dip >= 90) return new FaceApparent(90, sign);
        var a = Math.Atan(Math.Tan(dip * D2R) * Math.Abs(s)) / D2R;
        return new FaceApparent(a, a < 1e-9 ? 0 : sign);
    }

    /// <summary>Hệ số đổi chiều dày theo mặt lớp sang mặt gương.
    /// 0 = mặt vỉa song song mặt gương.</summary>
    public static double NormalFactor(double dip, double dipAzimuth, double driftAzimuth)
    {
        // Computes sqrt(1 − (sin dip·cos θ)²), with θ the azimuth difference, which is the sine of
        // the angle between bedding and face. Example: a dip of 60° straight along the drift gives
        // 0.5, so outside FaceThickness.Normal a 1 m layer spans 2 m on the face.
        var a = Math.Sin(dip * D2R);
        var b = Math.Cos((dipAzimuth - driftAzimuth) * D2R);
        return Math.Sqrt(Math.Max(0, 1 - (a * a) * (b * b)));
    }

    public static List<(double x, double y)> Arch(double width, double height, int segments)
    {
        // Arc points exclude both ends, because those ends coincide with the wall tops or the
        // floor corners, so no vertex repeats.
        var r = width / 2;
        var ring = new List<(double x, double y)> { (-r, 0), (r, 0) };
        // Example: width 4.5 and height 3.5 give r = 2.25, walls 1.25 m high and a semicircle
        // centred at (0, 1.25). The walls are skipped when height equals r.
        if (height >= r)
        {
            // vòm nửa tròn trên sườn thẳng
            var baseY = height - r;
            if (baseY > 1e-9) ring.Add((r, baseY));
            for (var i = 1; i < segments; i++)
            {
                var t = Math.PI * i / segments;
                ring.Add((r * Math.Cos(t), baseY + r * Math.Sin(t)));
            }
            if (baseY > 1e-9) ring.Add((-r, baseY));
        }
        else
        {
            // cung tròn thấp hơn nửa đáy: tâm cung nằm dưới đáy
            var rr = (r * r + height * height) / (2 * height);
            // The low arc lies on a circle through (±r, 0) and (0, height), with its centre below
            // the floor; phi0 is the angle of (r, 0) seen from that centre. Example: width 4 and
            // height 1 give radius 2.5, centre y −1.5 and phi0 ≈ 36.9°, and phi = 90° reaches y =
            // 1.
            var baseY = height - rr;
            var phi0 = Math.Atan2(-baseY, r);
            for (var i = 1; i < segments; i++)
            {
                var phi = phi0 + (Math.PI - 2 * phi0) * i / segments;
                ring.Add((rr * Math.Cos(phi), baseY + rr * Math.Sin(phi)));
            }
        }
        return ring;
    }

    /// <summary>Vết đứt gãy trên mặt gương dạng nx·x+ny·y=c.</summary>
    public static (double nx, double ny, double c) FaultLine(FaceFault f)
    {
        // Clamping keeps a in (0, 90°], so the normal (sin a, ±cos a) has unit length and a
        // positive x part. c = sin a·X puts the trace through (X, 0) on the floor.
        var a = Math.Max(1e-6, Math.Min(90, f.Angle)) * D2R;
        var sinA = Math.Sin(a);
        var signNx = f.DipRight ? Math.Cos(a) : -Math.Cos(a);
        return (sinA, signNx, sinA * f.X);
    }

    /// <summary>Cắt polygon theo nửa mặt phẳng (keepAbove: giữ phần nx·x+ny·y&gt;=c).</summary>
    public static List<(double x, double y)> ClipHalf(List<(double x, double y)> poly, double nx, double ny, double c, bool keepAbove)
    {
        // Runs one Sutherland–Hodgman pass: vertices on the kept side, including those on the
        // line, stay, and each crossing edge adds its intersection point. keepAbove false flips
        // the sign to keep the ≤ c side. Results may be empty or degenerate, so callers test Area.
        var res = new List<(double x, double y)>();
        var sign = keepAbove ? 1 : -1;
        for (var i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Count];
            var da = sign * (a.x * nx + a.y * ny - c);
            var db = sign * (b.x * nx + b.y * ny - c);
            if (da >= 0) res.Add(a);
            if ((da >= 0) != (db >= 0) && Math.Abs(da - db) > 1e-15)
            {
                var t = da / (da - db);
                res.Add((a.x + t * (b.x - a.x), a.y + t * (b.y - a.y)));
            }
        }
        return res;
    }

    /// <summary>Các đoạn của đường thẳng nx·x+ny·y=c nằm trong polygon.</summary>
    public static List<((double x, double y) p0, (double x, double y) p1)> LineInPolygon(List<(double x, double y)> poly, double nx, double ny, double c)
    {
        // At(s) starts from c·n, which lies on the line only for a unit normal, as Normal and
        // FaultLine provide.
        var tx = -ny; var ty = nx; // tiếp tuyến dọc theo đường
        (double x, double y) At(double s) => (c * nx + s * tx, c * ny + s * ty);
        var ss = new List<double>();
        for (var i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Count];
            var da = a.x * nx + a.y * ny - c;
            var db = b.x * nx + b.y * ny - c;
            // Using strict > 0 on both ends puts a vertex that lies on the line on one side only,
            // so it is never counted twice.
            if ((da > 0) != (db > 0))
            {
                var t = da / (da - db);
                var x = a.x + t * (b.x - a.x);
                var y = a.y + t * (b.y - a.y);
                ss.Add(x * tx + y * ty);
            }
        }
        // Sorted crossings of a simple polygon alternate between entry and exit, so the pairs
        // (0,1), (2,3) and so on are the inside pieces; zero-length pairs are dropped.
        ss.Sort();
        var segs = new List<((double x, double y) p0, (double x, double y) p1)>();
        for (var i = 0; i + 1 < ss.Count; i += 2)
            if (ss[i + 1] - ss[i] > 1e-9) segs.Add((At(ss[i]), At(ss[i + 1])));
        return segs;
    }

    public static double SignedArea(List<(double x, double y)> p)
        => Polygon2D.SignedArea(p);

    public static double Area(List<(double x, double y)> p)
        => p.Count < 3 ? 0 : Math.Abs(SignedArea(p));

    /// <summary>Đổi các đỉnh polyline từ bản vẽ thành biên gương: tọa độ [m] mốc tại tâm đáy gương;
    /// bỏ điểm cuối trùng điểm đầu.</summary>
    public static List<double[]> OutlineFrom(IReadOnlyList<(double x, double y)> pts, double metersPerUnit)
    {
        // Centres x on the bounding-box midpoint and puts the lowest vertex at y = 0 before
        // scaling. Example: x spanning 10–14 and y spanning 5–8 with metersPerUnit 1 turn (14, 8)
        // into (2, 3).
        if (pts.Count == 0) return new List<double[]>();
        var x0 = (pts.Min(p => p.x) + pts.Max(p => p.x)) / 2; // mốc giữa đáy
        var y0 = pts.Min(p => p.y);                            // đáy tại 0
        var list = pts.Select(p => new[] { (p.x - x0) * metersPerUnit, (p.y - y0) * metersPerUnit }).ToList();
        if (list.Count > 1 && Math.Abs(list[0][0] - list[^1][0]) < 1e-9 && Math.Abs(list[0][1] - list[^1][1]) < 1e-9)
            list.RemoveAt(list.Count - 1);
        return list;
    }

    /// <summary>Đọc số đo góc từ chuỗi ghi tay. Nếu có số đứng trước '∠': dip = số sát trước '∠',
    /// phương vị = số đầu tiên sau '∠'; không thì lấy hai số đầu có ký hiệu độ (hoặc hai số đầu).</summary>
    public static (double? Angle, double? Azimuth)? ParseAngles(string? text)
    {
        // Numbers are read as unsigned decimals with . or , as separator, so minus signs are
        // ignored and '30,45' reads as 30.45. A number directly after a letter is skipped, and one
        // followed by spaces and ° is flagged as degrees.
        var s = text ?? "";
        var nums = new List<(int idx, int end, double val, bool deg)>();
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(s, @"\d+(?:[.,]\d+)?"))
        {
            if (m.Index > 0 && char.IsLetter(s[m.Index - 1])) continue; // bỏ số dính sau chữ (vd "Dg1")
            var j = m.Index + m.Length;
            while (j < s.Length && s[j] == ' ') j++;
            nums.Add((m.Index, m.Index + m.Length, double.Parse(m.Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture), j < s.Length && s[j] == '°'));
        }
        if (nums.Count == 0) return null;
        // When ∠ is present with a number before it, dip is the nearest number before it and
        // azimuth the first number after it; the default from FirstOrDefault has end 0, which
        // means none was found. Example: '35° ∠ 120°' gives (35, 120), while '∠ 45' has nothing
        // before and falls through to (45, null).
        var angle = s.IndexOf('∠');
        if (angle >= 0)
        {
            var before = nums.Where(n => n.end <= angle).ToList();
            var inline = nums.FirstOrDefault(n => n.idx > angle);
            if (before.Count > 0) return (before[^1].val, inline.end > 0 ? inline.val : null);
        }
        // Otherwise degree-marked numbers take priority: 'Dg1 30° az 210°' gives (30, 210).
        var degs = nums.Where(n => n.deg).ToList();
        var pick = degs.Count > 0 ? degs : nums;
        return (pick[0].val, pick.Count > 1 ? pick[1].val : null);
    }
}
