/*
 * Immutable axis-aligned rectangle on a sheet, stored by its corners, with helpers to build it,
 * grow it, shift it horizontally, and test overlap or fit within a tolerance.
 */
using System;
using System.Drawing;
using System.Numerics;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

internal readonly record struct SheetRect(double X0, double Y0, double X1, double Y1) : System.IEquatable<SheetRect>
{
    public static SheetRect At(double x, double y, double w, double h) => new(x, y, x + w, y + h);

    /// <summary>
    /// Shared edges do not count: [0,1] against [1,2] fails at 1 &lt; 1 - eps.
    /// </summary>
    public bool Overlaps(SheetRect o, double eps = 1e-9) =>
        X0 < o.X1 - eps && o.X0 < X1 - eps && Y0 < o.Y1 - eps && o.Y0 < Y1 - eps;

    public SheetRect Inflate(double dx, double dy) => new(X0 - dx, Y0 - dy, X1 + dx, Y1 + dy);
    public SheetRect Shift(double dx) => new(X0 + dx, Y0, X1 + dx, Y1);

    /// <summary>
    /// Corners may stray up to eps past the sheet.
    /// </summary>
    public bool Inside(double w, double h, double eps = 1e-9) =>
        X0 >= -eps && Y0 >= -eps && X1 <= w + eps && Y1 <= h + eps;
}
