using System.IO;
using System.Linq;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>File names of the plotted sheets.</summary>
public static class FileNameBuilder
{
    private static readonly char[] Bad = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).Distinct().ToArray();

    /// <summary>A name Windows accepts: forbidden characters become '_', and trailing dots and blanks go; "_" when nothing is left.</summary>
    public static string Sanitize(string? name)
    {
        var s = new string((name ?? "").Select(c => Bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        return s.Length == 0 ? "_" : s;
    }
}
