/*
 * Fixes the set of point-type names and maps free input onto them. Matching ignores case and
 * surrounding spaces. Anything unmatched becomes Traverse.
 */
using System;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Loại điểm trên lưới.</summary>
public static class PointKinds
{
    /// <summary>
    /// The exact spellings are returned by Normalize. A decomposed Unicode spelling does not match
    /// ordinally, so it falls back to Traverse.
    /// </summary>
    public const string State = "Nhà nước";
    public const string Traverse = "Đường chuyền";
    public const string Station = "Trạm máy";
    public const string Level = "Thủy chuẩn";
    public const string Underground = "Trong lò";

    /// <summary>Mọi loại điểm.</summary>
    public static readonly string[] All = { State, Traverse, Station, Level, Underground };

    /// <summary>Tên loại chuẩn, không phân biệt hoa thường; loại lạ hoặc trống thành "Đường chuyền".</summary>
    public static string Normalize(string kind)
        => All.FirstOrDefault(k => string.Equals(k, kind?.Trim(), StringComparison.OrdinalIgnoreCase))
           ?? Traverse;
}
