/*
 * Saves drawing parameters on an entity as ZALDELIA XData and reads them back, and groups symbol
 * ids by tag in memory.
 */
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Cartography;

/// <summary>Ghi / đọc tham số vẽ trong XData (ApplicationName "ZALDELIA"): mục đầu là tag, chuỗi tham số
/// chia thành các đoạn 240 ký tự.</summary>
static class CartoXData
{
    /// <summary>
    /// A 500-character string is written as pieces of 240, 240 and 20.
    /// </summary>
    private const int Chunk = 240;

    public static void Write(Entity e, string tag, string parms)
    {
        ResultBuffer rb = new(new TypedValue(1001, "ZALDELIA"), new TypedValue(1000, tag));
        if (!string.IsNullOrEmpty(parms))
        {
            for (int i = 0; i < parms.Length; i += Chunk)
            {
                rb.Add(new TypedValue(1000, parms.Substring(i, Math.Min(Chunk, parms.Length - i))));
            }
        }

        // Assigning this buffer replaces the entity's existing ZALDELIA XData, so a shorter
        // rewrite leaves none of the old pieces behind.
        e.XData = rb;
    }

    // Ghép các đoạn chuỗi sau tag lại thành chuỗi tham số; null nếu không có.
    public static string? Params(Entity e)
    {
        TypedValue[]? data = Xd.Get(e, "ZALDELIA");
        if (data == null) return null;
        // Skip(1) drops the tag, so a tag written with empty parameters reads back as null.
        List<string> parts = [.. data.Where(t => t.TypeCode == 1000).Select(t => (string)t.Value).Skip(1)];
        return parts.Count == 0 ? null : string.Concat(parts);
    }
}

/// <summary>Chỉ số các đối tượng ký hiệu theo nhóm (tag), kèm danh sách các lần vẽ.</summary>
public sealed class CartoIndex
{
    private readonly Dictionary<string, List<ObjectId>> _groups = new(StringComparer.Ordinal);

    internal void Add(string tag, ObjectId id)
    {
        // Creates the list for a tag the first time that tag is seen; ids keep their insertion
        // order, including duplicates.
        if (!_groups.TryGetValue(tag, out List<ObjectId>? list)) _groups[tag] = list = [];
        list.Add(id);
    }

    public IReadOnlyList<ObjectId> Of(string tag) => _groups.TryGetValue(tag, out List<ObjectId>? l) ? l : [];

    public List<CartoService.Instance> Instances { get; } = [];
}
