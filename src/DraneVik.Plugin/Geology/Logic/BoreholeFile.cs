using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Geology.Logic;

/// <summary>
/// Borehole text files: one hole per file, columns split by tabs or blanks. Line 1 holds the name,
/// X (north), Y (east) and the collar level; each following line a layer top depth, deviation,
/// azimuth, rock code and seam name, the last one being the bottom; after a line starting with
/// '#', pairs of dip and measured depth.
/// </summary>
public static class BoreholeFile
{
    /// <summary>A depth or coordinate as written in the files and messages: up to three decimals, invariant.</summary>
    public static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The hole of a file (null when its first line cannot be read) and the problems found;
    /// <paramref name="swapXY"/> reads the first line's coordinates as Y, X.
    /// </summary>
    public static (Borehole? Hole, List<BoreProblem> Problems) Parse(byte[] file, string fileName, bool swapXY)
    {
        var problems = new List<BoreProblem>();
        string[] lines = Survey.Logic.AdjustFile.DecodeText(file).Replace("\r", "").Split('\n');
        Borehole? hole = null;
        bool dips = false;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("#")) { dips = true; continue; }
            string[] f = line.Split(new[] { '\t', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            double N(int k) => k < f.Length && Numbers.TryParse(f[k], out double v) ? v : double.NaN;
            if (hole == null)
            {
                if (f.Length < 4 || double.IsNaN(N(1)) || double.IsNaN(N(2)) || double.IsNaN(N(3)))
                {
                    problems.Add(new BoreProblem(fileName, i + 1, "dòng đầu phải là: tên · X (Bắc) · Y (Đông) · cao độ miệng", true));
                    return (null, problems);
                }
                hole = new Borehole { Name = f[0], X = swapXY ? N(2) : N(1), Y = swapXY ? N(1) : N(2), Z = N(3), Source = fileName };
                continue;
            }
            if (dips)
            {
                if (double.IsNaN(N(0)) || double.IsNaN(N(1))) { problems.Add(new BoreProblem(fileName, i + 1, "góc dốc · chiều sâu đo không đọc được — bỏ dòng", false)); continue; }
                hole.Dips.Add(new DipReading { Dip = N(0), Depth = N(1) });
                continue;
            }
            if (double.IsNaN(N(0))) { problems.Add(new BoreProblem(fileName, i + 1, "chiều sâu không đọc được — bỏ dòng", false)); continue; }
            if (f.Length < 4) problems.Add(new BoreProblem(fileName, i + 1, "thiếu mã nham thạch — đọc là mã 0", false));
            hole.Rows.Add(new BoreRow
            {
                Depth = N(0),
                Deviation = double.IsNaN(N(1)) ? 0 : N(1),
                Azimuth = double.IsNaN(N(2)) ? 0 : N(2),
                Code = f.Length > 3 && int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int code) ? code : 0,
                Seam = f.Length > 4 ? string.Join(" ", f.Skip(4)) : "",
            });
        }
        if (hole == null) problems.Add(new BoreProblem(fileName, 0, "tệp trống", true));
        else if (hole.Rows.Count < 2) problems.Add(new BoreProblem(fileName, 0, "cần ít nhất một lớp và dòng đáy", true));
        return (hole, problems);
    }

    /// <summary>The file text of a hole, in the format Parse reads.</summary>
    public static string Write(Borehole h, bool swapXY)
    {
        var sb = new StringBuilder();
        sb.Append(h.Name).Append('\t').Append(Fmt(swapXY ? h.Y : h.X)).Append('\t').Append(Fmt(swapXY ? h.X : h.Y))
          .Append('\t').Append(Fmt(h.Z)).Append("\r\n");
        foreach (BoreRow r in h.Rows)
            sb.Append(Fmt(r.Depth)).Append('\t').Append(Fmt(r.Deviation)).Append('\t').Append(Fmt(r.Azimuth)).Append('\t')
              .Append(r.Code.ToString(CultureInfo.InvariantCulture)).Append(r.Seam.Length > 0 ? "\t" + r.Seam : "").Append("\r\n");
        if (h.Dips.Count > 0)
        {
            sb.Append("#Độ dốc / chiều sâu đo\r\n");
            foreach (DipReading d in h.Dips) sb.Append(Fmt(d.Dip)).Append('\t').Append(Fmt(d.Depth)).Append("\r\n");
        }
        return sb.ToString();
    }
}
