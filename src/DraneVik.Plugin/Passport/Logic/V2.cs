/*
 * Supplies plane geometry for paths. V2 does point and vector arithmetic. PathSeg is a straight
 * segment or a DXF-bulge arc whose radius, centre, length, points and tangents all come from its
 * two ends and bulge, so Center, StartAngle and PointAt recompute Radius on every call.
 */
using System;

namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>Точка / вектор на плоскости.</summary>
public readonly record struct V2(double X, double Y)
{
    public static V2 operator +(V2 a, V2 b) => new(a.X + b.X, a.Y + b.Y);
    public static V2 operator -(V2 a, V2 b) => new(a.X - b.X, a.Y - b.Y);
    public static V2 operator *(V2 a, double k) => new(a.X * k, a.Y * k);
    public static V2 operator *(double k, V2 a) => new(a.X * k, a.Y * k);
    public double Len => Math.Sqrt(X * X + Y * Y);
    public V2 Unit => Len < 1e-12 ? new(0, 0) : this * (1 / Len);
    public V2 Left => new(-Y, X);
    public double Dot(V2 o) => X * o.X + Y * o.Y;
    public double Cross(V2 o) => X * o.Y - Y * o.X;
    public double Angle => Math.Atan2(Y, X);
    public V2 Rotate(double a) => new(X * Math.Cos(a) - Y * Math.Sin(a), X * Math.Sin(a) + Y * Math.Cos(a));
    public static V2 Polar(V2 c, double r, double a) => new(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
    public override string ToString() => $"({X:0.#}, {Y:0.#})";
}

/// <summary>
/// Отрезок пути, возможно дуга. Bulge как в DXF: положительный bulge = дуга CCW.
/// </summary>
public readonly record struct PathSeg(V2 A, V2 B, double Bulge = 0)
{
    public bool IsArc => Math.Abs(Bulge) > 1e-9;
    /// <summary>
    /// Bulge is the tangent of a quarter of the sweep, so bulge 1 gives π, a semicircle, and its
    /// sign gives the direction.
    /// </summary>
    public double Sweep => 4 * Math.Atan(Bulge);
    public double Chord => (B - A).Len;
    /// <summary>
    /// With chord 10 and bulge 1, sin(π/2) is 1 and the radius is 5.
    /// </summary>
    public double Radius => IsArc ? Chord / (2 * Math.Abs(Math.Sin(Sweep / 2))) : double.PositiveInfinity;
    public V2 Center
    {
        get
        {
            if (!IsArc) return (A + B) * 0.5;
            var m = (A + B) * 0.5;
            var u = (B - A).Unit;
            // This is the distance from the chord midpoint to the centre along the left normal.
            // The cosine turns negative past a semicircle, which moves the centre to the other
            // side.
            double d = Radius * Math.Cos(Sweep / 2);
            return m + u.Left * (d * Math.Sign(Bulge));
        }
    }

    public double Length => IsArc ? Radius * Math.Abs(Sweep) : Chord;
    public double StartAngle => (A - Center).Angle;
    public V2 PointAt(double t) => IsArc ? V2.Polar(Center, Radius, StartAngle + Sweep * t) : A + (B - A) * t;
    public V2 TangentAt(double t)
    {
        if (!IsArc) return (B - A).Unit;
        var radial = (PointAt(t) - Center).Unit;
        // Counterclockwise travel runs along the radial turned left, and clockwise travel runs the
        // opposite way.
        return Bulge > 0 ? radial.Left : radial.Left * -1;
    }

    /// <summary>Сдвиг влево на d (для CCW-дуги — к центру); null, если радиус вырождается.</summary>
    public PathSeg? Offset(double d)
    {
        if (!IsArc)
        {
            var nrm = (B - A).Unit.Left * d;
            return new PathSeg(A + nrm, B + nrm, 0);
        }
        // Left of a CCW arc points to the centre, so the radius shrinks, while for a CW arc it
        // grows.
        double r = Radius - d * Math.Sign(Bulge);
        if (r <= 1e-6) return null;
        var c = Center;
        double k = r / Radius;
        // Scaling both ends about the centre keeps the sweep, so the bulge stays the same.
        return new PathSeg(c + (A - c) * k, c + (B - c) * k, Bulge);
    }

    /// <summary>Преобразует концы отрезка; bulge сохраняется.</summary>
    public PathSeg Transform(Func<V2, V2> f) => new PathSeg(f(A), f(B), Bulge);
}
