/*
 * Validates values typed into cells and tables, returning either a message for the first problem
 * found or null when the input passes. Cell text becomes a number through TryParseCell and is
 * shown back through FormatCell. Material rows and grade-factor rows are range-checked, and names
 * are compared trimmed and case-insensitively to find clashes. IsClosedRing decides whether a
 * vertex list forms a usable closed ring.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Pure checks on the input boxes. The dialogs and the properties box call these and say what is
/// wrong in place. No AutoCAD references, so they test without one.
/// </summary>
public static class InputChecks
{
    /// <summary>True when the cell text is empty or reads as a finite number. Empty is true, with
    /// the value 0.</summary>
    public static bool TryParseCell(string? text, out double v)
    {
        // A blank cell returns true with v = 0.
        v = 0;
        if (string.IsNullOrWhiteSpace(text)) return true;
        // A value that parses but is NaN or infinite is rejected, so callers can treat any true
        // result as an ordinary number.
        return Core.Numbers.TryParse(text, out v) && !double.IsNaN(v) && !double.IsInfinity(v);
    }

    /// <summary>How a value is shown back in its cell, read invariantly; the default format keeps
    /// up to six decimals and no thousands separator.</summary>
    public static string FormatCell(double v, string? format = null)
        => v.ToString(string.IsNullOrWhiteSpace(format) ? "0.######" : format,
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Null when a rock-material row's own entries are in range (swell 1–3; density
    /// 0.5–5; accepted-before not negative; for coal the dirt percentages, dirt density and
    /// recovery too); otherwise names the material and the value.</summary>
    public static string? CheckMaterial(RockMaterial m)
    {
        // A null Name is quoted as an empty name in the message.
        string name = (m.Name ?? "").Trim();
        // Checks run in order and stop at the first failure, so only one message is shown even
        // when several fields are wrong.
        if (m.Swell < 1 || m.Swell > 3)
            return $"\"{name}\": hệ số nở rời {FormatCell(m.Swell)} — phải từ 1 đến 3 (vd 1,45).";
        if (m.Density < 0.5 || m.Density > 5)
            return $"\"{name}\": tỷ trọng {FormatCell(m.Density)} t/m³ — phải từ 0,5 đến 5 (vd 2,5; than 1,6).";
        if (m.AcceptedBefore < 0) return $"\"{name}\": khối lượng đã nghiệm thu không được âm.";
        // Non-coal rows stop here, and their dirt and recovery fields are never checked.
        if (!m.IsCoal) return null;
        if (m.DirtActual < 0 || m.DirtActual > 100) return $"\"{name}\": D₁ {FormatCell(m.DirtActual)} % — phải từ 0 đến 100 %.";
        if (m.DirtAllowed < 0 || m.DirtAllowed > 100) return $"\"{name}\": D₂ {FormatCell(m.DirtAllowed)} % — phải từ 0 đến 100 %.";
        if (m.DirtDensity < 0 || m.DirtDensity > 5) return $"\"{name}\": γ đá kẹp {FormatCell(m.DirtDensity)} t/m³ — phải từ 0 đến 5 (vd 2,2).";
        // A dirt density of 0 passes the range check above but is refused once DirtAllowed is
        // positive.
        if (m.DirtAllowed > 0 && m.DirtDensity < 0.5)
            return $"\"{name}\": có D₂ = {FormatCell(m.DirtAllowed)} % thì cần γ đá kẹp (t/m³, vd 2,2).";
        // Recovery is a fraction: 0.95 passes and 95 fails. 0 is refused because the lower bound
        // is exclusive.
        if (m.Recovery <= 0 || m.Recovery > 1)
            return $"\"{name}\": K thu hồi {FormatCell(m.Recovery)} — là hệ số từ 0 đến 1 (vd 0,95), không phải %.";
        return null;
    }

    /// <summary>Null when every factor table row with a positive upper grade has its up and down
    /// factors above 0 and below 10; otherwise names the row and the values.</summary>
    public static string? CheckFactors(IEnumerable<GradeFactor> factors)
    {
        // Rows with MaxGrade 0 or below are skipped whatever their factors hold, and only the
        // first bad row is reported.
        foreach (var f in factors.Where(f => f.MaxGrade > 0))
            if (f.Up <= 0 || f.Up >= 10 || f.Down <= 0 || f.Down >= 10)
                return $"Dốc đến {FormatCell(f.MaxGrade)} %: hệ số lên {FormatCell(f.Up)} / xuống {FormatCell(f.Down)} — phải lớn hơn 0 và nhỏ hơn 10 (vd 1,35).";
        return null;
    }

    /// <summary>The existing name the new one clashes with; null when it clashes with none. The
    /// current name does not clash with itself.</summary>
    public static string? NameClash(string newName, string? currentName, IEnumerable<string> existing)
    {
        string n = (newName ?? "").Trim();
        // A blank new name never clashes.
        if (n.Length == 0) return null;
        // Keeping the current name, even with a change of case or surrounding spaces, is not a
        // clash.
        if (currentName != null && Same(n, currentName)) return null;
        // Entries equal to currentName are excluded, so the item being renamed never reports a
        // clash with itself.
        return existing.FirstOrDefault(e => Same(e, n) && (currentName == null || !Same(e, currentName)));
    }

    internal static bool Same(string a, string b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>True when a polyline's vertices close back on themselves — whether the flag says so
    /// or only the last vertex lies on the first — and at least three distinct vertices remain.</summary>
    public static bool IsClosedRing(bool closedFlag, IReadOnlyList<(double X, double Y)> pts, double tol = 1e-6)
    {
        if (pts is null || pts.Count < 3) return false;
        // A ring whose last vertex repeats the first counts as closed even when the flag is off.
        bool coinciding = Math.Abs(pts[0].X - pts[pts.Count - 1].X) < tol && Math.Abs(pts[0].Y - pts[pts.Count - 1].Y) < tol;
        if (!closedFlag && !coinciding) return false;
        // The repeated closing vertex is not counted. Four points with the last on the first give
        // three distinct vertices and pass, while three such points give two and fail.
        return (coinciding ? pts.Count - 1 : pts.Count) >= 3;
    }
}
