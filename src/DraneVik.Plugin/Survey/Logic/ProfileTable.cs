using System;
using System.Collections.Generic;
using System.Globalization;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>First stake of a table profile: name, easting, northing, floor level, starting azimuth
/// (degrees), drift height (0 = no roof) and whether table distances are slope distances.</summary>
public sealed record ProfileTableStart(string Name, double E, double N, double Z, double Azimuth, double Height, bool Slope);

/// <summary>Long profiles entered as a table of stakes.</summary>
public static class ProfileTable
{
    /// <summary>
    /// A grade (rise over horizontal run) from a slope cell: "450‰" or "4.5%", or an angle in degrees
    /// ("25", "25.30.00", "25°30'"); the sign is kept.
    /// </summary>
    public static bool TryGrade(string? text, out double grade)
    {
        grade = 0;
        var t = (text ?? "").Trim().Replace(',', '.');
        if (t.EndsWith("‰", StringComparison.Ordinal) || t.EndsWith("%", StringComparison.Ordinal))
        {
            bool mille = t.EndsWith("‰", StringComparison.Ordinal);
            if (!double.TryParse(t.Substring(0, t.Length - 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                || !DoubleCompat.IsFinite(v)) return false;
            grade = v / (mille ? 1000.0 : 100.0);
            return true;
        }
        if (!Angle.TryParse(t, out var deg) || Math.Abs(deg) >= 90) return false;
        grade = Math.Tan(Angle.ToRad(deg));
        return true;
    }

    /// <summary>
    /// Floor points (and roof points where the height is above 0) from the start stake and the rows;
    /// each row goes its distance from the stake before along the azimuth. A floor level in the row
    /// wins over the grade; blank grade, azimuth and height cells keep the row above. Problems go to
    /// log, one line per row.
    /// </summary>
    public static List<ProfilePoint> Build(ProfileTableStart start, IReadOnlyList<ProfileTableRow> rows, List<string> log)
    {
        var pts = new List<ProfilePoint>();
        double e = start.E, n = start.N, z = start.Z, az = start.Azimuth, h = start.Height, grade = 0;
        Add(start.Name.Length > 0 ? start.Name : "0");
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            if (r.IsEmpty) continue;
            string at = $"Dòng {i + 1}" + (r.Name.Trim().Length > 0 ? $" ({r.Name.Trim()})" : "");
            int before = log.Count;
            if (!Num(r.Distance, out var d) || d <= 0) log.Add($"{at}: khoảng cách phải là số > 0.");
            if (r.Grade.Trim().Length > 0 && !TryGrade(r.Grade, out grade)) log.Add($"{at}: độ dốc \"{r.Grade}\" không đọc được.");
            double? floor = null;
            if (r.Floor.Trim().Length > 0) { if (Num(r.Floor, out var f)) floor = f; else log.Add($"{at}: cao độ nền không phải số."); }
            if (r.Azimuth.Trim().Length > 0 && !Angle.TryParse(r.Azimuth, out az)) log.Add($"{at}: phương vị không đọc được.");
            if (r.Height.Trim().Length > 0 && (!Num(r.Height, out h) || h < 0)) log.Add($"{at}: chiều cao lò phải là số ≥ 0.");
            if (log.Count > before) continue;
            double hd, dz;
            if (floor is { } fz)
            {
                dz = fz - z;
                if (start.Slope && Math.Abs(dz) > d) { log.Add($"{at}: chênh cao lớn hơn khoảng cách nghiêng."); continue; }
                hd = start.Slope ? Math.Sqrt(d * d - dz * dz) : d;
            }
            else
            {
                hd = start.Slope ? d / Math.Sqrt(1 + grade * grade) : d;
                dz = grade * hd;
            }
            double a = Angle.ToRad(az);
            e += hd * Math.Sin(a);
            n += hd * Math.Cos(a);
            z += dz;
            Add(r.Name.Trim().Length > 0 ? r.Name.Trim() : (i + 1).ToString(CultureInfo.InvariantCulture));
        }
        return pts;

        void Add(string name)
        {
            pts.Add(new ProfilePoint { Name = name, E = e, N = n, H = z, Role = PointRole.Floor, RoleSet = true });
            if (h > 0) pts.Add(new ProfilePoint { Name = name, E = e, N = n, H = z + h, Role = PointRole.Roof, RoleSet = true });
        }
    }

    private static bool Num(string text, out double v) =>
        double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && DoubleCompat.IsFinite(v);
}
