/*
 * Map sheet frames: the name a sheet's layout may carry, and the tag on the entities of an area
 * frame of that name.
 */
using System.Linq;

namespace DraneVik.Plugin.Features.Survey;

public class MapFrameCommands
{
    private static readonly char[] NotInLayoutName = { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' };

    /// <summary>
    /// A name AutoCAD accepts for a layout: the characters it refuses become '_', blanks at the
    /// ends go and the name is cut to 255 characters; an empty name becomes "Tờ".
    /// </summary>
    public static string LayoutName(string name)
    {
        string s = new string((name ?? "").Select(c => NotInLayoutName.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim();
        if (s.Length > 255) s = s.Substring(0, 255).TrimEnd();
        return s.Length == 0 ? "Tờ" : s;
    }

    /// <summary>Tag (XData) của các phần tử thuộc khung vùng tên <paramref name="name"/>.</summary>
    public static string Tag(string name) => "TD:KHUNGVUNG:" + name;
}
